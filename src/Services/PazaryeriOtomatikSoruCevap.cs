/*
 * Reads pending customer questions from every question source and stores them locally, then
 * forwards unsent ones to the store owner. CekVeYazAsync fetches one store's questions, fills in
 * their details and writes them to PazaryeriSorularDb. TurCalistirAsync runs it for each source
 * and each store covered by a key, then passes up to five unsent questions per store to
 * GonderAsync when the store's setting allows it. The round, screen drafts and manual sends all
 * share one semaphore. A busy round makes the timer's call return at once, while screen calls wait
 * for it. _sonCekim, Durum and Gunluk are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Trendyol dışındaki pazaryerlerinin (PazaryeriSoruKaynaklari.Hepsi) soru akışı: bekleyen
    /// soruları çekip PazaryeriSorularDb'ye yazar, anahtarı olan mağazaların henüz gitmemiş
    /// sorularını (ayar açıksa taslakla) mağaza sahibine iletir. Ekrandan taslak ve elle gönderim de
    /// buradan geçer; tur ile aynı anda yürümez.
    /// </summary>
    public static class PazaryeriOtomatikSoruCevap
    {
        // Tur en az bu aralıkla çalışır.
        private static readonly TimeSpan CekimAralik = TimeSpan.FromMinutes(10);
        // Bir turda mağaza başına mağaza sahibine iletilen en çok soru.
        private const int TurBasinaEnFazlaSoru = 5;
        /// <summary>
        /// Start time of the last round. DateTime.MinValue lets the first round run at once. The
        /// time is set when a round starts, so a failed round also waits the full interval.
        /// </summary>
        private static DateTime _sonCekim = DateTime.MinValue;
        // Tur, ekran taslağı ve elle gönderim aynı anda yürümez.
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        /// <summary>Akışın günlük satırlarını alan dinleyici.</summary>
        public static Action<string> Gunluk;

        /// <summary>Canlı durum satırı.</summary>
        public static string Durum = "";

        /// <summary>Tur (ya da başka bir gönderim) şu an çalışıyor mu.</summary>
        public static bool Mesgul { get { return _kilit.CurrentCount == 0; } }

        /// <summary>
        /// Only clears the interval check; the next round still needs a token and a free lock.
        /// </summary>
        public static void AraligiSifirla() { _sonCekim = DateTime.MinValue; }

        /// <summary>
        /// Basarili stays false unless GonderAsync sees the question written by the server.
        /// </summary>
        public sealed class ElleGonderimSonucu
        {
            public bool Basarili;
            public string Mesaj;
        }

        /// <summary>
        /// Listener exceptions are swallowed, so a faulty subscriber cannot abort a round or a
        /// send.
        /// </summary>
        private static void Yaz(string m)
        {
            try { Gunluk?.Invoke("[PZ-SORU] " + m); } catch { }
        }

        /// <summary>
        /// Mağazanın bekleyen sorularını kaynaktan çeker, ayrıntı ve ürün bilgisini doldurup yerel
        /// kayda yazar. Tam çekimde gelmeyen bekleyen sorular kapandı sayılır.
        /// </summary>
        public static async Task<SoruCekimSonucu> CekVeYazAsync(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, CancellationToken ct, bool turdan)
        {
            // A null answer from the source becomes a result carrying an error text, so the rest
            // of the method still has an object to read.
            SoruCekimSonucu sonuc = await kaynak.BekleyenSorulariGetirAsync(magaza, ct).ConfigureAwait(false) ?? new SoruCekimSonucu { Hata = "boş cevap" };
            foreach (PazaryeriSorusu s in sonuc.Sorular)
            {
                // Fills in missing platform and store fields from the source and the store, so
                // stored rows always carry these keys.
                if (string.IsNullOrWhiteSpace(s.Pazaryeri)) s.Pazaryeri = kaynak.Pazaryeri;
                if (string.IsNullOrWhiteSpace(s.MagazaId)) s.MagazaId = magaza.MagazaId;
                if (string.IsNullOrWhiteSpace(s.MagazaAdi)) s.MagazaAdi = magaza.MagazaAdi;
                // A failed detail or product lookup is only logged, and the question is still
                // written. Cancellation rethrows only when this token was actually cancelled.
                try
                {
                    await kaynak.DetayDoldurAsync(magaza, s, ct).ConfigureAwait(false);
                    await kaynak.UrunBilgisiDoldurAsync(magaza, s, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { GelistiriciGunlugu.Yaz("[PZ-SORU] " + kaynak.GorunenAd + " soru " + s.SoruId + " ayrıntısı okunamadı: " + ex.Message); }
            }
            // Partial results are written too; the Tam flag tells the database whether missing
            // pending questions may be closed.
            PazaryeriSorularDb.SorulariYaz(magaza, sonuc.Sorular, sonuc.Tam);
            // Only the round logs a failed fetch here; screen callers read the error from the
            // returned result.
            if (turdan && !sonuc.Tam) Yaz(kaynak.GorunenAd + " / " + magaza + ": " + sonuc.Hata);
            return sonuc;
        }

        /// <summary>Zamanlayıcının turu: çek, yaz, anahtarı olan mağazaların yeni sorularını ilet.</summary>
        public static async Task TurCalistirAsync(CancellationToken ct = default(CancellationToken))
        {
            // No token, interval not yet passed, or lock already held: each case returns without
            // any log or status change.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return;
            if (DateTime.Now - _sonCekim < CekimAralik) return;
            // A zero timeout tries the lock without waiting, so a timer call never queues behind a
            // screen action.
            if (!await _kilit.WaitAsync(0).ConfigureAwait(false)) return;
            int okunan = 0, iletilen = 0;
            try
            {
                _sonCekim = DateTime.Now;
                Durum = "pazaryerleri: anahtarlar okunuyor";
                List<MobilKopruServisi.Anahtar> anahtarlar = await MobilKopruServisi.AnahtarlariGetirAsync(ct).ConfigureAwait(false);
                foreach (IPazaryeriSoruKaynagi kaynak in PazaryeriSoruKaynaklari.Hepsi)
                {
                    List<SoruMagazasi> magazalar;
                    try { magazalar = await kaynak.MagazalariGetirAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { Yaz(kaynak.GorunenAd + ": mağazalar alınamadı: " + ex.Message); continue; }
                    foreach (SoruMagazasi m in magazalar ?? new List<SoruMagazasi>())
                    {
                        // Null stores and stores not covered by the fetched keys are skipped
                        // entirely, so nothing of theirs is read.
                        if (m == null || !MobilKopruServisi.KapsamdaMi(anahtarlar, kaynak.Pazaryeri, m.MagazaId)) continue;
                        Durum = "pazaryerleri: " + kaynak.GorunenAd + " / " + m + " okunuyor";
                        try
                        {
                            okunan += (await CekVeYazAsync(kaynak, m, ct, true).ConfigureAwait(false)).Sorular.Count;
                            TrendyolSorularDb.MagazaAyar ayar = TrendyolSorularDb.AyarOku(PazaryeriSoruKaynaklari.AyarAnahtari(kaynak.Pazaryeri, m.MagazaId));
                            // With automatic forwarding off, the store's questions are still
                            // fetched and stored but none are sent.
                            if (!ayar.OtomatikOnayaGonder) continue;
                            foreach (PazaryeriSorularDb.ListeSatiri r in PazaryeriSorularDb.MobileGonderilmemisler(kaynak.Pazaryeri, m.MagazaId, TurBasinaEnFazlaSoru))
                            {
                                // GonderAsync is called directly because this round already holds
                                // _kilit. ElleGonderAsync would wait on the same non-reentrant
                                // semaphore and never return.
                                ElleGonderimSonucu g = await GonderAsync(kaynak, m, r.Soru, ayar.OtomatikUret, null, ct).ConfigureAwait(false);
                                // Failures are recorded with their message, and the question stays
                                // unsent for later rounds.
                                if (g.Basarili) iletilen++;
                                else PazaryeriSorularDb.MobilDenemeYaz(kaynak.Pazaryeri, m.MagazaId, r.Soru.SoruId, g.Mesaj);
                            }
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex) { Yaz(kaynak.GorunenAd + " / " + m + ": " + ex.Message); }
                    }
                }
                // Shows how many pending questions were read and how many were forwarded in this
                // round, e.g. "12 bekleyen soru, 3 iletildi".
                Durum = "pazaryerleri: " + okunan + " bekleyen soru, " + iletilen + " iletildi (" + DateTime.Now.ToString("HH:mm") + ")";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Durum = "pazaryerleri: tur tamamlanamadı";
                Yaz("Tur tamamlanamadı: " + ex.Message);
            }
            finally { _kilit.Release(); }
        }

        /// <summary>Ekrandan istenen taslak; tur çalışıyorsa bitmesi beklenir. Üretilemezse istisna.</summary>
        public static async Task<string> EkranTaslagiUretAsync(IPazaryeriSoruKaynagi kaynak, string magazaId, string soruId,
            TrendyolSoruCevapAi.UrunBilgisi urun, string soru, string urunAdi, string urunKodu, CancellationToken ct)
        {
            // Unlike the round, this waits for the lock, so a screen request queues behind a
            // running round. Cancellation while waiting throws before the try, so nothing is
            // released.
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Errors propagate to the screen; only the draft's length is logged.
                string taslak = await TrendyolOtomatikSoruCevap.TaslakUretOrtakAsync(urun, soru, urunAdi, urunKodu, ct, kaynak.GorunenAd).ConfigureAwait(false);
                GelistiriciGunlugu.Yaz("[EKRAN-TASLAK] " + kaynak.Pazaryeri + " " + magazaId + "/" + soruId + ": " + taslak.Length + " karakter");
                return taslak;
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// Soruyu ekrandan mağaza sahibine iletir: verilen taslakla, yoksa istenirse yapay zekâ
        /// taslağıyla. Tur çalışıyorsa bitmesi beklenir.
        /// </summary>
        public static async Task<ElleGonderimSonucu> ElleGonderAsync(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, PazaryeriSorusu soru,
            bool taslakUret, bool dahaOnceGitti, CancellationToken ct, string taslak = null)
        {
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ElleGonderimSonucu s = await GonderAsync(kaynak, magaza, soru, taslakUret, taslak, ct).ConfigureAwait(false);
                // The resend note is added only to a successful result.
                if (s.Basarili && dahaOnceGitti) s.Mesaj += " (yeniden gönderildi)";
                return s;
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// Expects the caller to hold _kilit; it takes no lock itself.
        /// </summary>
        private static async Task<ElleGonderimSonucu> GonderAsync(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, PazaryeriSorusu soru,
            bool taslakUret, string taslak, CancellationToken ct)
        {
            TrendyolSoruCevapAi.UrunBilgisi urun = null;
            // Any lookup exception leaves urun null, so the send continues with the question's own
            // data.
            try { urun = TrendyolSoruCevapAi.UrunuBulKesin(soru.UrunKodu, soru.UrunAdi, kaynak.KodPlatformu, magaza.MagazaId); } catch { }
            // Site product data replaces question data only when a product was found and the match
            // was exact.
            bool kesin = urun != null && urun.Bulundu && urun.KesinEslesme;
            // A draft is generated only when none was given, one was requested and the question is
            // not about an order. A failed generation falls back to sending without a draft.
            if (string.IsNullOrWhiteSpace(taslak) && taslakUret && !soru.SiparisleIlgili)
            {
                try { taslak = await TrendyolOtomatikSoruCevap.TaslakUretOrtakAsync(urun, soru.SoruMetni, soru.UrunAdi, soru.UrunKodu, ct, kaynak.GorunenAd).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Yaz(kaynak.GorunenAd + " soru " + soru.SoruId + ": taslak hazırlanamadı, taslaksız iletiliyor (" + ex.Message + ")"); }
            }
            string siteResmi, pazarResmi;
            SoruGorselleri.Birlestir(soru.PazaryeriGorselleri, urun == null ? null : urun.Resimler, kesin, out siteResmi, out pazarResmi);
            // With an exact match, stock 3 becomes "3 adet" and 0 or less becomes "stokta yok".
            // PazarApiUrunu is null when no product came back, otherwise it equals kesin.
            var mobil = new MobilKopruServisi.MobilSoru
            {
                Pazaryeri = kaynak.Pazaryeri,
                MagazaId = magaza.MagazaId,
                MagazaAdi = string.IsNullOrWhiteSpace(soru.MagazaAdi) ? magaza.MagazaAdi : soru.MagazaAdi,
                SoruId = soru.SoruId,
                Soru = soru.SoruMetni,
                SoruTarihi = soru.OlusmaTarihi.HasValue ? soru.OlusmaTarihi.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null,
                MusteriAdi = soru.Musteri,
                UrunAdi = kesin && !string.IsNullOrWhiteSpace(urun.UrunAdi) ? urun.UrunAdi : soru.UrunAdi,
                UrunKodu = kesin ? urun.UrunKodu : soru.UrunKodu,
                UrunResim = siteResmi,
                PazaryeriResim = pazarResmi,
                UrunLink = soru.WebUrl,
                UrunAciklama = kesin ? urun.Aciklama : soru.UrunBilgisiNotu,
                UrunKategori = kesin ? urun.KategoriYolu : null,
                UrunStok = kesin ? (urun.Stok > 0 ? urun.Stok + " adet" : "stokta yok") : null,
                PazarApiUrunu = urun == null ? (bool?)null : kesin,
                SonCevap = soru.SonCevapTarihi,
                Taslak = string.IsNullOrWhiteSpace(taslak) ? null : taslak,
            };
            MobilKopruServisi.GonderimSonucu sonuc = await MobilKopruServisi.SorulariGonderAsync(new List<MobilKopruServisi.MobilSoru> { mobil }, ct).ConfigureAwait(false);
            // A null response or a failed call reports the server's message, or a fixed text when
            // there is none.
            if (sonuc == null || !sonuc.Basarili)
                return new ElleGonderimSonucu { Mesaj = "Gönderilemedi: " + (sonuc?.Mesaj ?? "merkezden cevap alınamadı") };
            switch (MobilKopruServisi.SoruSonucunuBul(sonuc, kaynak.Pazaryeri, magaza.MagazaId, soru.SoruId, 1))
            {
                case MobilKopruServisi.SoruSonucTuru.Yazildi:
                    // Only a question the server confirms as written is marked sent. Every other
                    // outcome leaves it unsent, so the next round picks it up again.
                    PazaryeriSorularDb.MobilGonderildiIsaretle(kaynak.Pazaryeri, magaza.MagazaId, soru.SoruId, "yeni");
                    Yaz(kaynak.GorunenAd + " / " + magaza + " soru " + soru.SoruId + " → mağaza sahibi" + (mobil.Taslak == null ? " (taslaksız)" : " (taslakla)"));
                    return new ElleGonderimSonucu { Basarili = true, Mesaj = "Soru mağaza sahibine iletildi" + (mobil.Taslak == null ? "." : " (taslakla).") };
                case MobilKopruServisi.SoruSonucTuru.Anahtarsiz:
                    return new ElleGonderimSonucu { Mesaj = "Bu mağazanın anahtarı yok; soru gönderilmedi." };
                case MobilKopruServisi.SoruSonucTuru.BaskaUyelik:
                    return new ElleGonderimSonucu { Mesaj = "Soru başka bir üyeliğe kayıtlı; gönderilmedi." };
                default:
                    return new ElleGonderimSonucu { Mesaj = "Merkez soruyu kaydetmedi: " + sonuc.Mesaj };
            }
        }
    }
}
