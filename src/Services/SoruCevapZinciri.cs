/*
 * Runs one round of the question-answering automation: mobile answer sending, draft generation,
 * then the Trendyol and other marketplace automatics, in that order. An interlocked flag skips any
 * call that arrives while a round is running, and TurBitti fires after every round that started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Soru otomatiğinin adımlarını sırayla çalıştırır: önce mobil gönderim ve taslak üretimi, sonra pazaryeri otomatikleri.
    /// Aynı anda tek tur çalışır.
    /// </summary>
    public static class SoruCevapZinciri
    {
        private const string AyarAnahtari = "oto_soru_cevap";
        /// <summary>
        /// Holds 1 while a round runs and 0 otherwise; it is changed only through Interlocked.
        /// </summary>
        private static int _calisiyor;

        public static bool Calisiyor => Volatile.Read(ref _calisiyor) == 1;

        public static void AyariYukle()
        {
            // If reading the stored setting fails, the automation stays on.
            try { TrendyolOtomatikSoruCevap.Acik = TrendyolSorularDb.GenelAyarOku(AyarAnahtari, true); }
            catch { TrendyolOtomatikSoruCevap.Acik = true; }
        }

        public static void AcikAyarla(bool acik)
        {
            TrendyolOtomatikSoruCevap.Acik = acik;
            // The in-memory switch changes even if saving the setting fails.
            try { TrendyolSorularDb.GenelAyarYaz(AyarAnahtari, acik); } catch { }
        }

        public static void AraliklariSifirla()
        {
            TrendyolOtomatikSoruCevap.AraligiSifirla();
            PazaryeriOtomatikSoruCevap.AraligiSifirla();
        }

        public static string DurumMetni()
        {
            if (!TrendyolOtomatikSoruCevap.Acik) return "kapalı: yeni soru iletilmiyor, gönderilenler izleniyor";
            string pz = PazaryeriOtomatikSoruCevap.Durum;
            return TrendyolOtomatikSoruCevap.Durum + (string.IsNullOrWhiteSpace(pz) ? "" : "  ·  " + pz);
        }

        /// <summary>False: çalışıyor, bu tur atlandı.</summary>
        public static async Task<bool> CalistirAsync()
        {
            // Exchange sets the flag and returns the previous value atomically, so two concurrent
            // callers cannot both start a round.
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1) return false;
            try
            {
                // Each step has its own catch, so a failure in one still lets the later steps run.
                try { await MobilCevapGondericisi.TurCalistirAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                try { await MobilTaslakUretici.TurCalistirAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                try { await TrendyolOtomatikSoruCevap.TurCalistirAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                try { await PazaryeriOtomatikSoruCevap.TurCalistirAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                return true;
            }
            finally
            {
                // The flag is cleared before TurBitti fires, so handlers already see Calisiyor as
                // false; an exception thrown by a handler is swallowed.
                Interlocked.Exchange(ref _calisiyor, 0);
                try { TurBitti?.Invoke(); } catch { }
            }
        }

        public static event Action TurBitti;
    }
}
