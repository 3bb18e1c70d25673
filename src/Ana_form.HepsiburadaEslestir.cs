/*
 * Part of the main form that sends manual, comparison-based stock or price updates to Hepsiburada
 * for one store and supplier, and follows up on batches whose results have not yet arrived.
 * HbHedefFiyatAsync picks a target price by trying price rules in a fixed order, and YeniKayit
 * turns our product and the Hepsiburada inventory row into one comparison-table row. The manual
 * update refuses to start during the full update or while a run of the same store and type holds
 * its key in _hbElleCalisanlar. It then runs the sync off the UI thread, polls the stored status
 * counts of the run with growing delays and prints a summary. HbBekleyenleriOtomatikCozAsync
 * re-queries pending results on a minute-based schedule, and TedarikcisiOlanMagazalar lists the
 * stores that have a supplier selected for a platform.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // Bu ürün için Hepsiburada'ya gönderilecek satış fiyatı: önce kategori, sonra marka, sonra aralıklı ve sabit kurallar denenir.
        private async Task<decimal?> HbHedefFiyatAsync(SQLiteConnection conn, string magaza, string tedarikci, HbUrun u)
        {
            // A zero or negative list price returns null before any rule is looked up.
            if (u.Fiyat <= 0m) return null; // Liste fiyatı 0 olanı yollamıyoruz.
            // The ?? chain short-circuits, so each lookup runs only when the previous one returned
            // null and the first matching rule wins; if all four return null, the result is null.
            return await GetAdjustedPriceAsync(conn, "Hepsiburada", magaza, tedarikci, "kategori", u.KategoriYolu, u.Fiyat).ConfigureAwait(false)
                ?? await GetAdjustedPriceAsync(conn, "Hepsiburada", magaza, tedarikci, "marka", u.Marka, u.Fiyat).ConfigureAwait(false)
                ?? await GetAdjustedPriceAsync(conn, "Hepsiburada", magaza, tedarikci, "tip", "Aralıklı", u.Fiyat).ConfigureAwait(false)
                ?? await GetAdjustedPriceAsync(conn, "Hepsiburada", magaza, tedarikci, "tip", "Sabit", u.Fiyat).ConfigureAwait(false);
        }

        // ============================================================================
        //  Bir SKU'nun sonucunu karşılaştırma tablosu satırına dönüştürür —
        //  "gönderdiği" / "Hepsiburada'da olan" / "durum" hesabı her zaman aynı şekilde yapılsın diye tek bir yerde.
        // ============================================================================
        private static Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.SonucSatiri YeniKayit(
            long kosuId, string magaza, string tedarikci, string sku, HbUrun u,
            Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.EnvanterSatiri hb,
            string durum, string hataKodu, string mesaj)
        {
            // Both u and hb may be null; the null-conditional reads then leave those fields null,
            // so a SKU with no Hepsiburada inventory row gets null HbSku, UrunAdi, HbStok and
            // HbFiyat.
            var s = new Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.SonucSatiri
            {
                KosuId = kosuId, Magaza = magaza, Tedarikci = tedarikci, Sku = sku,
                HbSku = hb?.HbSku, UrunAdi = hb?.UrunAdi,
                BizdekiStok = u?.Stok, HbStok = hb?.Stok, HbFiyat = hb?.SatisFiyati
            };
            s.Durum = durum; s.HataKodu = hataKodu; s.HataMesaji = mesaj;
            return s;
        }

        // ============================================================================
        //  "Hepsiburada Stok Güncelleme" / "Hepsiburada Fiyat Güncelleme" düğmeleri — tek bir mağaza ve tedarikçi için
        //  karşılaştırmalı güncelleme yapar, ardından Hepsiburada'nın sonuçlarını bekleyip özetini yazar.
        // ============================================================================
        private async Task HbElleKarsilastirmaliGuncelleAsync(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci, bool stok)
        {
            // tur goes into the log label and into the lock key, so a stock run and a price run
            // for the same store can overlap, but two runs of the same kind cannot.
            string tur = stok ? "STOK" : "FİYAT";
            string baslik = "Hepsiburada " + (stok ? "Stok" : "Fiyat") + " Güncelleme";
            string etiket = "[HB][ELLE-" + tur + "][" + (magazaAdi ?? "").Trim() + "]";

            // While the full stock-and-price update runs, manual updates are refused; the progress
            // text is shown only when it is set.
            if (_hbTamGuncellemeCalisiyor)
            {
                string ilerleme = string.IsNullOrWhiteSpace(_hbIlerleme) ? "" : " (" + _hbIlerleme + ")";
                MessageBox.Show(this, "Hepsiburada Tam Stok + Fiyat Güncelleme sürüyor" + ilerleme + "." + Environment.NewLine +
                    "Bittikten sonra tekrar deneyin.", baslik, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // All four values are required; a missing one is only logged, with no dialog.
            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari) || string.IsNullOrWhiteSpace(tedarikci))
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Mağaza ya da tedarikçi bilgisi eksik; işlem yapılmadı.\r\n");
                return;
            }

            // Example: store "A", merchant "M", stock mode gives "[A, M]|STOK"; TryAdd fails while
            // that key exists, so a second click of the same kind is refused.
            string anahtar = HbMagazaAnahtari(magazaAdi, merchantId) + "|" + tur;
            if (!_hbElleCalisanlar.TryAdd(anahtar, 0))
            {
                MessageBox.Show(this, magazaAdi + " mağazasının elle " + (stok ? "stok" : "fiyat") + " güncellemesi zaten sürüyor." + Environment.NewLine +
                    "Bitince tekrar deneyin.", baslik, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Records whether the inner task already released the key, so that finally releases it
            // only when that step was never reached, for example when the sync throws.
            bool birakildi = false;
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "\r\n=== [HB] " + tur + " GÜNCELLEME (karşılaştırmalı) — " + magazaAdi + " / " + tedarikci + " ===\r\n" +
                    etiket + " Hepsiburada'daki ilanlar okunacak; yalnız " + tedarikci + " tedarikçisine ait, " +
                    (stok ? "stoğu" : "fiyatı") + " farklı olanlar gönderilecek.\r\n");

                // Task.Run moves the whole sync and wait off the UI thread; log output goes
                // through UIThreadHelper.
                await Task.Run(async () =>
                {
                    // StrongBox lets HbMagazayiEsitleAsync write back the run id; if it stays at 0
                    // or below, no result wait or summary follows.
                    var kosu = new StrongBox<long>(0);
                    // stok and !stok set exactly one of the stock or price flags; no cancellation
                    // token is passed.
                    await HbMagazayiEsitleAsync(magazaAdi, merchantId, servisAnahtari, CancellationToken.None, tedarikci, stok, !stok, kosu, false).ConfigureAwait(false);
                    // The key is released as soon as the sync ends and before the long result
                    // wait, so a new manual run of the same kind may start while this one is still
                    // polling.
                    _hbElleCalisanlar.TryRemove(anahtar, out byte _);
                    birakildi = true;
                    // Cleanup errors are swallowed so that they cannot stop the wait and summary.
                    try { HepsiburadaEsitlemeDb.EskiKayitlariTemizle(); } catch { }
                    if (kosu.Value <= 0)
                        return;

                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Hepsiburada'nın sonuçları toplanıyor...\r\n");
                    // Delays in seconds, 3090 s (about 51.5 minutes) in total if results never
                    // arrive.
                    int[] beklemeSn = { 30, 60, 120, 180, 300, 300, 600, 600, 900 };
                    foreach (int b in beklemeSn)
                    {
                        // Before each wait the count of "Sonuç bekleniyor" rows is checked; a
                        // missing key or zero ends the polling early.
                        if (!HepsiburadaEsitlemeDb.KosuDurumSayilari(kosu.Value).TryGetValue("Sonuç bekleniyor", out int beklenen) || beklenen == 0)
                            break;
                        await Task.Delay(TimeSpan.FromSeconds(b)).ConfigureAwait(false);
                        // A failed query is logged, and the loop moves on to the next wait.
                        try { await HbBekleyenleriCozAsync(richTextBox1, CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception ex) { UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Sonuç sorgulanamadı: " + Services.GunlukMaskesi.Maskele(ex.Message) + "\r\n"); }
                    }

                    // Counts are read again after polling so that the summary reflects the latest
                    // statuses.
                    var dagilim = HepsiburadaEsitlemeDb.KosuDurumSayilari(kosu.Value);
                    int guncellendi = dagilim.TryGetValue("Güncellendi", out int g) ? g : 0;
                    int bekleyen = dagilim.TryGetValue("Sonuç bekleniyor", out int b2) ? b2 : 0;
                    int kampanya = dagilim.TryGetValue("Kampanya", out int k2) ? k2 : 0;
                    int gonderilemedi = dagilim.TryGetValue("Gönderilemedi", out int gm) ? gm : 0;
                    int gonderilen = dagilim.Values.Sum() - gonderilemedi; // "Gönderilemedi" Hepsiburada'ya hiç ulaşmayanlar — bunlar "bizden gitti" sayısından ayırt edilsin
                    // Example: Güncellendi 8, Sonuç bekleniyor 1, Kampanya 2, Gönderilemedi 3 and
                    // 4 rows in another status give a total of 18, gonderilen 15 and hata 15-8-1-2
                    // = 4, so every sent row in a status other than these counts as an error.
                    int hata = gonderilen - guncellendi - bekleyen - kampanya;
                    // The lines for unsent and still-pending rows appear only when their counts
                    // are above zero.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        "=== [HB] " + tur + " GÜNCELLEME BİTTİ — " + magazaAdi + " / " + tedarikci + " ===\r\n" +
                        "   Gönderilen: " + gonderilen + "\r\n" +
                        (gonderilemedi > 0 ? "   Gönderilemeyen (Hepsiburada'ya ulaşmadı): " + gonderilemedi + "\r\n" : "") +
                        "   Hepsiburada'nın uyguladığı: " + guncellendi + "\r\n" +
                        "   Kampanya nedeniyle güncellenmeyen: " + kampanya + "\r\n" +
                        "   Hata alan: " + hata + "\r\n" +
                        (bekleyen > 0 ? "   Sonucu henüz gelmeyen: " + bekleyen + " (sonraki Tam güncellemenin başında sorulacak)\r\n" : "") +
                        "   Ayrıntı: Hepsiburada > Envanter ekranındaki \"Güncellenemeyen Ürünler\" düğmesi\r\n");
                });
            }
            catch (Exception ex) { UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[HATA] " + Services.GunlukMaskesi.Maskele(ex.Message) + "\r\n"); }
            finally { if (!birakildi) _hbElleCalisanlar.TryRemove(anahtar, out byte _); }
        }

        // Mağaza adı ve merchant kimliğinden elle güncelleme kilidi için anahtar üretir.
        private static string HbMagazaAnahtari(string magazaAdi, string merchantId) { return "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]"; }

        // Belirtilen platformda tedarikçisi dolu en az bir magaza_tedarikci_secimi kaydı olan mağazaların listesi;
        // okuma hatasında null döner.
        private static HashSet<string> TedarikcisiOlanMagazalar(string platform)
        {
            // Any exception, from opening the connection or from the query, returns null, which
            // differs from an empty set meaning no store qualifies.
            try
            {
                // Ordinal comparison means store names match only exactly, case included.
                var set = new HashSet<string>(StringComparer.Ordinal);
                using (var conn = new SQLiteConnection(HbOpencartBaglanti))
                {
                    conn.Open();
                    // TRIM(IFNULL(...)) drops rows whose supplier is NULL, empty or only spaces,
                    // and DISTINCT yields one row per store.
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT magaza FROM magaza_tedarikci_secimi WHERE platform=@p AND TRIM(IFNULL(tedarikci,'')) <> '';",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform);
                        // A NULL store value comes back as DBNull, whose ToString is an empty
                        // string, so it is added as "".
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) set.Add(r.GetValue(0)?.ToString() ?? "");
                    }
                }
                return set;
            }
            catch { return null; }
        }

        // ============================================================================
        //  Sonucu henüz gelmemiş Hepsiburada partilerini artan aralıklarla yeniden sorar.
        // ============================================================================
        public async Task HbBekleyenleriOtomatikCozAsync(CancellationToken ct)
        {
            // Waits in minutes, at most eight rounds and 51 minutes in total.
            int[] beklemeDk = { 1, 2, 3, 5, 5, 10, 10, 15 };
            int tur = 0;
            while (tur < beklemeDk.Length)
            {
                // Cancellation is checked before each query and ends the method quietly.
                if (ct.IsCancellationRequested) return;
                Tuple<int, int> sonuc;
                // Cancellation returns quietly; any other error is logged and stops further
                // retries.
                try { sonuc = await HbBekleyenleriCozAsync(richTextBox1, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Bekleyen sonuçlar sorgulanırken hata: " + ex.Message + "\r\n"); return; }
                // The log texts treat Item2 as batches still processing and Item1 as resolved
                // batches; zero pending ends the loop, with a message only if something was
                // resolved.
                if (sonuc.Item2 == 0)
                {
                    if (sonuc.Item1 > 0) UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Bekleyen gönderimlerin hepsinin sonucu alındı (" + sonuc.Item1 + " parti).\r\n");
                    return;
                }
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] " + sonuc.Item2 + " parti Hepsiburada'da hâlâ işleniyor; " + beklemeDk[tur] + " dk sonra tekrar sorulacak.\r\n");
                // This delay is outside the try, so cancelling during a wait throws
                // OperationCanceledException to the caller.
                await Task.Delay(TimeSpan.FromMinutes(beklemeDk[tur]), ct).ConfigureAwait(false);
                tur++;
            }
            // Reached after the eighth wait; the loop ends there without querying again.
            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Bazı gönderimlerin sonucu hâlâ gelmedi; bir sonraki koşunun başında otomatik olarak yeniden sorulacak.\r\n");
        } // HbBekleyenleriOtomatikCozAsync
    }
}
