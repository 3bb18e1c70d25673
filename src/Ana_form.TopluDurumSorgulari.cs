/*
 * Polls and parses marketplace status reports, pushes one product's stock and price to Trendyol,
 * and formats amounts, counts and batch summaries. HbTopluDurumBekleAsync fetches a Hepsiburada
 * batch report through HbDurumSayfasiOkuAsync and turns each page into TopluKalem rows with
 * HbDurumKalemleri and HbToplamSayfa. It retries on the TopluSorguMerdiveni wait ladder until the
 * report is complete or TopluAzamiBekleme runs out. TekUrunTrendyolStokFiyatAsync checks the
 * store–supplier link, builds targets from the local SQLite database, reads live values and
 * restriction flags from Trendyol, decides what each barcode needs, submits the changes and maps
 * the awaited results onto SfSatir rows. HbSkuDegerleriniOkuAsync reads current Hepsiburada
 * listing values for SKUs in batches of twenty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>Hepsiburada toplu gönderim raporunu hazır olana kadar bekler. Rapor birden çok sayfaysa
        /// tüm sayfalar okunur; herhangi bir satır hâlâ bekliyorsa (WAITING/IN_PROGRESS) rapor hazır sayılmaz
        /// ve bekleme merdiveniyle tekrar sorgulanır. Azami süre dolarsa null döner.</summary>
        private async Task<List<TopluKalem>> HbTopluDurumBekleAsync(HttpClient http,
            string trackingId, string etiket, RichTextBox log, CancellationToken ct)
        {
            // The tracking id is escaped so that any special character stays inside the path
            // segment; requests for later pages add their query string to this root.
            string kokUrl = "https://mpop.hepsiburada.com/product/api/products/status/" +
                            Uri.EscapeDataString(trackingId);
            // The deadline is checked only after an attempt, so at least one query is made even
            // when TopluAzamiBekleme is zero.
            DateTime bitis = DateTime.Now + TopluAzamiBekleme;
            // adim counts attempts and picks the wait from the ladder.
            for (int adim = 0; ; adim++)
            {
                ct.ThrowIfCancellationRequested();
                // sayfa is reset every round. It stays null when the request fails or throws, and
                // that leads to another wait and retry.
                List<TopluKalem> sayfa = null; bool islemde = false;
                int toplamSayfa = 1;
                try
                {
                    JToken birinci = await HbDurumSayfasiOkuAsync(http, kokUrl, ct)
                                            .ConfigureAwait(false);
                    if (birinci != null)
                    {
                        // islemde from the first page decides whether the remaining pages are
                        // fetched at all.
                        sayfa = HbDurumKalemleri(birinci, out islemde);
                        toplamSayfa = HbToplamSayfa(birinci);
                        // Hepsiburada toplu sorgusu varsayılan olarak TÜM satırları dönmeyebilir:
                        // rapor hazır ise (WAITING/IN_PROGRESS yoksa) kalan sayfalar da okunur.
                        if (sayfa != null && !islemde && toplamSayfa > 1)
                        {
                            // Later pages use the first page's row count as size, at least 1. The
                            // loop starts at p = 1, so the first response, which had no page
                            // parameter, counts as page index 0. Example: 50 rows and totalPages 3
                            // request page=1&size=50 and page=2&size=50.
                            int boyut = Math.Max(1, sayfa.Count);
                            // No more than 100 pages are read in one round, whatever totalPages
                            // reports.
                            for (int p = 1; p < toplamSayfa && p < 100; p++)
                            {
                                JToken diger = await HbDurumSayfasiOkuAsync(http,
                                    kokUrl + "?page=" + p + "&size=" + boyut, ct)
                                    .ConfigureAwait(false);
                                // A missing page marks the whole round as not ready, so a partial
                                // row list is never returned.
                                if (diger == null) { islemde = true; break; }
                                bool digerIslemde; var digerSayfa = HbDurumKalemleri(diger, out digerIslemde);
                                // Okunamayan ya da hâlâ bekleyen bir sayfa varsa rapor henüz hazır değil.
                                if (digerSayfa == null || digerIslemde) { islemde = true; break; }
                                // Rows are appended in page order after the first page's rows.
                                sayfa.AddRange(digerSayfa);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any failure other than cancellation is only logged, with the message cut to
                    // 160 characters. The loop then goes on to the deadline check and the wait.
                    EsitlemeLog(log, etiket + " Rapor sorgusu hata verdi (" + HbKisalt(ex.Message, 160) + "); tekrar denenecek.");
                }

                // Only a non-empty report with no pending rows counts as ready. An empty list is
                // treated as not ready yet.
                if (sayfa != null && sayfa.Count > 0 && !islemde)
                {
                    // Rows are split by TopluBasariliMi on Durum. Pending rows cannot appear here
                    // because their presence blocks this branch.
                    EsitlemeLog(log, etiket + " Parti " + trackingId + " raporu geldi: " + sayfa.Count(x => TopluBasariliMi(x.Durum)) + " başarılı, " + sayfa.Count(x => !TopluBasariliMi(x.Durum)) + " hatalı satır.");
                    return sayfa;
                }
                if (DateTime.Now >= bitis)
                {
                    EsitlemeLog(log, etiket + " Parti " + trackingId + " için Hepsiburada raporu " + (int)TopluAzamiBekleme.TotalMinutes + " dakikada hazır olmadı.");
                    // Null means the wait timed out, which callers can tell apart from a returned
                    // report.
                    return null;
                }
                // Ladder entries are seconds. The index is clamped, so once the attempts run past
                // the ladder the last wait repeats; with four entries, attempt 6 uses entry 3.
                int bekle = TopluSorguMerdiveni[Math.Min(adim, TopluSorguMerdiveni.Length - 1)];
                // The delay honours cancellation, so a cancelled wait ends the poll with
                // OperationCanceledException.
                await Task.Delay(bekle * 1000, ct).ConfigureAwait(false);
            }
        }

        /// <summary>Rapor sayfasını okur; başarısız yanıt ya da çözülemeyen JSON için null döner.</summary>
        private static async Task<JToken> HbDurumSayfasiOkuAsync(HttpClient http, string url, CancellationToken ct)
        {
            using (HttpResponseMessage yanit = await http.GetAsync(url, ct).ConfigureAwait(false))
            {
                // A non-success status gives null, which the poller treats as a report that is not
                // ready.
                if (!yanit.IsSuccessStatusCode) { return null; }
                string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is not valid JSON also gives null instead of throwing.
                try { return JToken.Parse(govde); }
                catch { return null; }
            }
        }

        /// <summary>Rapordaki toplam sayfa sayısı; bulunamazsa 1.</summary>
        private static int HbToplamSayfa(JToken kok)
        {
            // The three paths are tried in order and the first positive integer wins. The value is
            // parsed from its text, so "3" and 3 both work; for {"data":{"totalPages":3}} the
            // result is 3.
            foreach (string yol in new[] { "totalPages", "data.totalPages", "page.totalPages" })
            {
                JToken t = kok.SelectToken(yol);
                int n;
                if (t != null && int.TryParse(t.ToString(), out n) && n > 0) { return n; }
            }
            return 1;
        }

        /// <summary>Rapor satırlarını ayıklar. Satır listesi yoksa ya da bekleyen satır varsa islemde = true.</summary>
        private static List<TopluKalem> HbDurumKalemleri(JToken kok, out bool islemde)
        {
            islemde = false;
            JArray kalemler = null;
            // The first non-empty array among these paths is used. Empty arrays, and a "data" that
            // is an object, are skipped so the later paths get a chance.
            foreach (string yol in new[] { "data.items", "items", "data", "data.content", "content" })
            {
                kalemler = kok.SelectToken(yol) as JArray;
                if (kalemler != null && kalemler.Count > 0) { break; }
                kalemler = null;
            }
            if (kalemler == null)
            {
                // A report with no rows counts as still processing, so the poller retries instead
                // of returning an empty result.
                islemde = true;
                return null;
            }

            var liste = new List<TopluKalem>();
            foreach (JToken k in kalemler)
            {
                string importDurum = (k.SelectToken("importStatus")?.ToString() ?? "").Trim();
                string urunDurum = (k.SelectToken("productStatus")?.ToString() ?? "").Trim();
                string genelDurum = (k.SelectToken("status")?.ToString() ?? "").Trim();
                string durum; bool bekliyor;
                // The status source is chosen in this order: importStatus, then productStatus,
                // then status.
                if (importDurum.Length > 0)
                {
                    durum = importDurum;
                    // A row is waiting when TopluBekliyorMu says so or the text contains WAIT in
                    // any case.
                    bekliyor = TopluBekliyorMu(importDurum) || importDurum.ToUpperInvariant().Contains("WAIT");
                }
                else if (urunDurum.Length > 0)
                {
                    durum = urunDurum;
                    // productStatus never marks a row as waiting, so a value such as WAITING is
                    // kept as the row's final status.
                    bekliyor = false;
                }
                else
                {
                    durum = genelDurum;
                    bekliyor = TopluBekliyorMu(genelDurum) || genelDurum.ToUpperInvariant().Contains("WAIT");
                }
                if (bekliyor)
                {
                    islemde = true;
                    // Waiting rows are normalised to IN_PROGRESS, and a single one keeps the whole
                    // report pending.
                    durum = "IN_PROGRESS";
                }

                var mesajlar = new List<string>();
                // Messages come from three arrays. String items are taken as they are, and objects
                // give their "message" field or, without one, their compact JSON.
                foreach (string alan in new[] { "validationResults", "importMessages", "errors" })
                {
                    var dizi = k.SelectToken(alan) as JArray;
                    if (dizi == null) { continue; }
                    foreach (JToken m in dizi)
                    {
                        mesajlar.Add(m.Type == JTokenType.String
                            ? m.ToString()
                            : (m.SelectToken("message")?.ToString() ?? m.ToString(Newtonsoft.Json.Formatting.None)));
                    }
                }
                // rejectReasonsMessages may be an array or a single value. A JSON null adds
                // nothing.
                JToken red = k.SelectToken("rejectReasonsMessages");
                if (red != null && red.Type != JTokenType.Null)
                {
                    if (red is JArray redler)
                    {
                        foreach (JToken r in redler) { mesajlar.Add(r.ToString()); }
                    }
                    else
                    {
                        mesajlar.Add(red.ToString());
                    }
                }

                // Blank messages are dropped and duplicates removed (case-sensitive) before
                // joining with " | ".
                string sebep = string.Join(" | ", mesajlar.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
                // A failed row that has no message but does have a productStatus gets a readable
                // reason. For example, MISSING_INFO becomes "Hepsiburada durumu: Eksik bilgi".
                if (!TopluBasariliMi(durum) && sebep.Length == 0 && urunDurum.Length > 0)
                {
                    sebep = "Hepsiburada durumu: " + HbUrunDurumuAdi(urunDurum);
                }
                // Kod prefers merchantSku, then barcode, and is an empty string when neither is
                // present.
                liste.Add(new TopluKalem
                {
                    Kod = (k.SelectToken("merchantSku")?.ToString() ?? k.SelectToken("barcode")?.ToString() ?? "").Trim(),
                    Durum = durum,
                    Sebep = sebep
                });
            }
            return liste;
        }

        /// <summary>Hepsiburada ürün durum kodunun ekranda gösterilecek adı.</summary>
        private static string HbUrunDurumuAdi(string d)
        {
            // The match ignores case. Unknown codes are returned unchanged, and a null input stays
            // null.
            switch ((d ?? "").ToUpperInvariant())
            {
                case "WAITING": return "İncelenecek";
                case "MISSING_INFO": return "Eksik bilgi";
                case "PRE_MATCHED": return "Eşleşen";
                case "REJECTED": return "Reddedilen eşleşme";
                case "MATCHED_WITH_STAGED": return "Ön katalog eşleşen";
                case "MATCHED": return "Satışa hazır";
                case "CREATED": return "Yaratıldı";
                default: return d;
            }
        }

        /// <summary>Toplu gönderim sonuçlarını duruma göre sayıp en kalabalıktan başlayarak özetler.</summary>
        public static string TopluOzet(IEnumerable<TopluGonderimSonucu> sonuclar)
        {
            // Null results are skipped and the rest are grouped by Durum, largest group first.
            // Equal counts keep their first-appearance order. Keys are lowercased with Turkish
            // casing. Example: three "Güncellendi" and one "Reddedildi" give "3 güncellendi, 1
            // reddedildi".
            string ozet = string.Join(", ", sonuclar
                .Where(x => x != null)
                .GroupBy(x => x.Durum)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Count().ToString("N0") + " " + (g.Key ?? "").ToLower(new CultureInfo("tr-TR"))));
            // Empty or all-null input gives the "işlem yapılmadı" text instead of an empty string.
            return ozet.Length > 0 ? ozet : "işlem yapılmadı";
        }

        /// <summary>Ekranda tutar ve adet gösterimi (tr-TR); değer yoksa tire.</summary>
        public static string SfTutar(decimal? d) =>
            d.HasValue ? d.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL" : "—";
        /// <summary>
        /// Counts use tr-TR grouping, so 1234 becomes "1.234 adet"; null gives a dash.
        /// </summary>
        public static string SfAdet(int? i) =>
            i.HasValue ? i.Value.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) + " adet" : "—";

        // ------------------------------------------------------------------
        // Tek ürün — Trendyol stok/fiyat
        // ------------------------------------------------------------------

        /// <summary>
        /// Barkodların Trendyol onaylı ürün listesindeki kısıt durumunu okur (archived / blacklisted / locked).
        /// Kısıtı olmayan ya da okunamayan barkodlar sözlükte yer almaz.
        /// </summary>
        private async Task<Dictionary<string, string>> TyUrunDurumlariniOkuAsync(HttpClient http,
            string sellerId, List<string> barkodlar, CancellationToken ct)
        {
            // Keys ignore case, so lookups by differently cased barcodes still hit.
            var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string barkod in barkodlar)
            {
                ct.ThrowIfCancellationRequested();
                // One request is made per barcode, with seller id and barcode trimmed and escaped
                // into TyOnayliUrunUcu.
                string url = string.Format(TyOnayliUrunUcu,
                    Uri.EscapeDataString(sellerId.Trim()), Uri.EscapeDataString(barkod.Trim()));
                TyGetCevabi yanit = await TyKapiliGetAsync(http, sellerId, url, "[TY]", ct).ConfigureAwait(false);
                // A barcode with no response body, or with unparsable JSON, is skipped, so it
                // looks the same as a barcode with no restriction.
                if (yanit.Govde == null) { continue; }
                JObject kok;
                try { kok = TyJsonOku(yanit.Govde); } catch { continue; }
                if (kok["content"] is JArray urunler)
                {
                    foreach (JToken urun in urunler)
                    {
                        var varyantlar = urun["variants"] as JArray;
                        // When a product has variants, each variant is checked; otherwise the
                        // product itself is the only candidate.
                        foreach (JToken v in varyantlar != null && varyantlar.Count > 0
                            ? (IEnumerable<JToken>)varyantlar : new[] { urun })
                        {
                            // Barcodes are compared trimmed and case-insensitively.
                            if (!string.Equals(v["barcode"]?.ToString()?.Trim(), barkod.Trim(),
                                    StringComparison.OrdinalIgnoreCase)) { continue; }
                            // En ağır kısıt önce: arşiv > satış engeli > kilit.
                            // Ürün VEYA varyant üzerinde işaretli olması yeter.
                            if (TyMantik(v["archived"]) || TyMantik(urun["archived"])) { sonuc[barkod] = "archived"; }
                            else if (TyMantik(v["blacklisted"]) || TyMantik(urun["blacklisted"])) { sonuc[barkod] = "blacklisted"; }
                            else if (TyMantik(v["locked"]) || TyMantik(urun["locked"])) { sonuc[barkod] = "locked"; }
                        }
                    }
                }
            }
            return sonuc;
        }



        /// <summary>Trendyol ürün yanıtındaki archived/blacklisted/locked alanı: bool veya "true"/"false" metni gelebilir.</summary>
        private static bool TyMantik(JToken t)
        {
            // A missing or JSON-null field counts as false.
            if (t == null || t.Type == JTokenType.Null) { return false; }
            if (t.Type == JTokenType.Boolean) { return t.Value<bool>(); }
            bool v;
            // Text is parsed with bool.TryParse, so "True" or "true" give true, and anything else,
            // numbers included, gives false.
            return bool.TryParse(t.ToString(), out v) && v;
        }

        /// <summary>
        /// Pushes one product's stock and/or price to Trendyol. An early stop sets Hata and
        /// returns; otherwise the result holds one SfSatir for each distinct barcode.
        /// </summary>
        public async Task<SfSonuc> TekUrunTrendyolStokFiyatAsync(
            string magazaAdi, string sellerId, string apiKey, string apiSecret,
            string tedarikci, string urunKodu,
            bool stok, bool fiyat, RichTextBox log, IProgress<string> ilerleme, CancellationToken ct)
        {
            _tyEkGunluk.Value = log;
            var sonuc = new SfSonuc();
            string etiket = "[TY][" + magazaAdi + "][Tek Ürün]";
            // This store identity is used for the database lookups of targets.
            string magazaForDb = FormatMagazaForDb(magazaAdi, sellerId);

            // Bir tedarikçi malı yalnız ekli mağazalara gönderilir.
            if (!await Opencart_Pazaryeri_Entegrasyonu.Services.MagazaTedarikciBagi
                     .EkliMiAsync("Trendyol", magazaAdi, sellerId, tedarikci).ConfigureAwait(false))
            {
                // Stopping here means neither the database nor Trendyol is contacted.
                sonuc.Hata = "'" + tedarikci + "' bu mağazanın çalışılacak tedarikçileri arasında yok; stok/fiyat gönderilmez.";
                return sonuc;
            }

            // Bizdeki stok ve fiyat — HEDEF (stok, fiyat, liste)
            ilerleme?.Report("Bizdeki stok ve fiyat hesaplanıyor...");
            List<TyHedef> hedefler;
            // The connection lives only while targets are computed and is closed before any
            // network call.
            using (var conn = new System.Data.SQLite.SQLiteConnection(HbOpencartBaglanti))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // Passing urunKodu limits the targets to this single product.
                hedefler = await TyTedarikciHedefleriAsync(conn, magazaForDb, tedarikci, etiket, ct, urunKodu)
                                  .ConfigureAwait(false);
            }
            // Barkodu olmayan satır pazaryerinde eşleştirilemez — gönderilecek bir şey yok.
            hedefler = hedefler.Where(h => !string.IsNullOrWhiteSpace(h.Barkod)).ToList();
            // This check runs after barcode-less rows are removed, so a product with only such
            // rows also ends here.
            if (hedefler.Count == 0)
            {
                sonuc.Hata = "Ürün yerel veritabanında bulunamadı ya da gönderilecek barkodu yok.";
                return sonuc;
            }

            var magazaKaydi = new TyMagazaKaydi { Adi = magazaAdi, SellerId = sellerId, ApiKey = apiKey, ApiSecret = apiSecret };
            // Barkodlar büyük/küçük harf farkı gözetmeden tekilleştirilir.
            // Karşılaştırma öncesi Trendyol'daki güncel değer ZORUNLU okunur; okuma hatasında gönderim yapılmaz.
            var carpismasiz = hedefler.Select(h => h.Barkod).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri> tyDegerler;
            ilerleme?.Report("Trendyol'daki stok ve fiyat okunuyor...");
            Dictionary<string, string> tyDurumlari;
            using (var http = TyHttpIstemcisi(sellerId, apiKey, apiSecret))
            {
                tyDegerler = await TyBarkodDegerleriniOkuAsync(http, sellerId, carpismasiz, ct)
                                   .ConfigureAwait(false);
                // When the live read fails, nothing is sent at all, not even for barcodes that
                // might have been readable.
                if (tyDegerler == null)
                {
                    sonuc.Hata = "Trendyol'dan ürünün güncel stok ve fiyatı okunamadı; gönderim yapılmadı.";
                    return sonuc;
                }
                // Restriction flags are fetched only for barcodes Trendyol returned values for.
                tyDurumlari = await TyUrunDurumlariniOkuAsync(http, sellerId,
                    carpismasiz.Where(b => tyDegerler.ContainsKey(b)).ToList(), ct).ConfigureAwait(false);
            }
            var gidecekler = new List<TyEnvanterSatiri>();
            var satirHaritasi = new Dictionary<string, SfSatir>(StringComparer.OrdinalIgnoreCase);

            foreach (TyHedef h in hedefler)
            {
                // The first target for a barcode wins, and later ones differing only in case are
                // skipped, in line with the deduplication above.
                if (satirHaritasi.ContainsKey(h.Barkod)) { continue; }
                var satir = new SfSatir { Kod = h.Barkod, Varyant = h.Varyant, BizNot = h.SifirlamaSebebi };
                satirHaritasi[h.Barkod] = satir;
                sonuc.Satirlar.Add(satir);
                TrendyolEsitlemeDb.EnvanterSatiri drm;
                if (!tyDegerler.TryGetValue(h.Barkod, out drm))
                {
                    int hedefStokYok; bool stokFarkYok, fiyatFarkYok;
                    // For a barcode missing on Trendyol, the difference is computed against an
                    // empty row only to get the target stock for display; the flags are ignored.
                    TyFarkHesapla(h, new TrendyolEsitlemeDb.EnvanterSatiri(), out hedefStokYok, out stokFarkYok, out fiyatFarkYok);
                    satir.BizStok = hedefStokYok; satir.BizFiyat = h.HedefFiyat; satir.BizListe = h.HedefListe;
                    satir.Sonuc = SfGonderilmedi;
                    satir.Mesaj = "Trendyol'da bu barkodla onaylı ürün yok (ürün hiç açılmamış, onay bekliyor ya da reddedilmiş).";
                    continue;
                }
                string tyDurum;
                // A restriction found earlier replaces TyDurum on the read row before status and
                // difference checks.
                if (tyDurumlari.TryGetValue(h.Barkod, out tyDurum)) { drm.TyDurum = tyDurum; }
                satir.PyBulundu = true; satir.PyKaynak = "Trendyol (şimdi okundu)";
                satir.PyStok = drm.Stok; satir.PyFiyat = drm.SatisFiyati; satir.PyListe = drm.ListeFiyati;
                satir.PyDurum = string.IsNullOrEmpty(drm.TyDurum) ? "" : TyDurumAdi(drm.TyDurum);
                int hedefStok; bool stokFark, fiyatFark;
                TyFarkHesapla(h, drm, out hedefStok, out stokFark, out fiyatFark);
                satir.BizStok = hedefStok; satir.BizFiyat = h.HedefFiyat; satir.BizListe = h.HedefListe;

                // When both sides have a main product code and the codes differ, the barcode
                // belongs to another listing and is skipped.
                string tyAna = (drm.ProductMainId ?? "").Trim();
                if (tyAna.Length > 0 && !string.IsNullOrWhiteSpace(h.AnaKod)
                    && !string.Equals(tyAna, h.AnaKod.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    satir.Sonuc = SfGonderilmedi;
                    satir.Mesaj = "Bu barkodun Trendyol ilanı başka bir ürüne ait (ilan ana kodu: "
                        + tyAna + ", bu ürünün: " + h.AnaKod + "). Yanlış ürünün stok/fiyatı değişmesin diye gönderilmedi.";
                    continue;
                }
                // Rows whose Trendyol status makes TyGonderimeKapali true are reported as not
                // sent.
                if (TyGonderimeKapali(drm.TyDurum))
                {
                    satir.Sonuc = SfGonderilmedi;
                    satir.Mesaj = "Ürün Trendyol'da arşivde; arşivdeki ürünlere stok/fiyat gönderilmez.";
                    continue;
                }
                // Stock goes out only when it was requested and differs.
                bool sGiden = stok && stokFark;
                // Price goes out when it differs and either price was requested or positive stock
                // is being sent. Example: stock only, 0 to 5, with a different price sends both; 5
                // to 0 sends only stock.
                bool fGiden = fiyatFark && (fiyat || sGiden && hedefStok > 0);
                satir.StokGidecek = sGiden; satir.FiyatGidecek = fGiden;
                if (!sGiden && !fGiden)
                {
                    // With price requested, no price difference, and a zero target stock or no
                    // target price, the row is reported as not sent instead of up to date.
                    bool eksikVeri = fiyat && !fiyatFark && (hedefStok == 0 || !h.HedefFiyat.HasValue);
                    satir.Sonuc = eksikVeri ? SfGonderilmedi : SfZatenGuncel;
                    satir.Mesaj = eksikVeri ? ((hedefStok == 0 ? "Stoğu 0 gidecek ürüne fiyat gönderilmez." : "Fiyat hesaplanamadı.") + (string.IsNullOrWhiteSpace(h.SifirlamaSebebi) ? "" : " " + h.SifirlamaSebebi)) : "Trendyol'daki değer bizimkiyle aynı; gönderim gerekmedi.";
                    continue;
                }
                gidecekler.Add(new TyEnvanterSatiri
                {
                    Barkod = h.Barkod, ContentId = drm.ContentId, ProductMainId = drm.ProductMainId, StockCode = drm.StockCode,
                    TyStok = drm.Stok, TyFiyat = drm.SatisFiyati, TyListe = drm.ListeFiyati, TyDurum = drm.TyDurum, Bagli = true,
                    Tedarikci = h.Tedarikci, UrunKodu = h.UrunKodu, Ad = h.Ad, HedefStok = hedefStok, HedefFiyat = h.HedefFiyat,
                    HedefListe = h.HedefListe,
                    SifirlamaSebebi = h.SifirlamaSebebi,
                    StokFarkli = stokFark, FiyatFarkli = fiyatFark, Hedef = h, Ty = drm
                });
            }
            // With nothing to send, the rows already hold their final status.
            if (gidecekler.Count == 0) { return sonuc; }

            ilerleme?.Report("Trendyol'a gönderiliyor...");
            // The returned sets tell which barcodes actually had stock or price submitted, and
            // they replace the planned flags below.
            TyEkranGonderimi gonderim = await TyEnvanterEkranindanGonderAsync(magazaKaydi, gidecekler,
                stok, fiyat, log, ct).ConfigureAwait(false);
            foreach (TyEnvanterSatiri satir in gidecekler)
            {
                var sonucSatiri = satirHaritasi[satir.Barkod];
                sonucSatiri.StokGidecek = gonderim.StokGidenler.Contains(satir.Barkod);
                sonucSatiri.FiyatGidecek = gonderim.FiyatGidenler.Contains(satir.Barkod);
                sonucSatiri.Sonuc = SfBekleniyor;
                sonucSatiri.Mesaj = "Trendyol'a iletildi; sonuç bekleniyor.";
            }
            // Results are keyed by barcode, each with a status text and message.
            var sonuclar = await TyEkranSonuclariniBekleAsync(magazaKaydi, gonderim.Calistirma, log, ilerleme, ct)
                .ConfigureAwait(false);
            foreach (var sn in sonuclar)
            {
                // Unknown barcodes are ignored. Rows with no result keep the SfBekleniyor status
                // set above.
                SfSatir s; if (!satirHaritasi.TryGetValue(sn.Key, out s)) { continue; }
                string d = sn.Value.Key ?? ""; string m = sn.Value.Value ?? "";
                // Only "Güncellendi" counts as success, and the two waiting texts stay pending.
                // Every other status is a rejection.
                if (d == "Güncellendi") { s.Sonuc = SfGuncellendi; s.Mesaj = m; }
                else if (d == "Sonuç bekleniyor" || d == "Kontrol bekleniyor") { s.Sonuc = SfBekleniyor; s.Mesaj = d + (m.Length > 0 ? ": " + m : ""); }
                else { s.Sonuc = SfReddedildi; s.Mesaj = d + (m.Length > 0 ? ": " + m : ""); }
            }
            return sonuc;
        }

        /// <summary>
        /// Reads current Hepsiburada listing values for the given SKUs. It returns null on any
        /// failure, never a partial dictionary.
        /// </summary>
        private async Task<Dictionary<string, HepsiburadaEsitlemeDb.EnvanterSatiri>> HbSkuDegerleriniOkuAsync(
            string merchantId, string servisAnahtari, List<string> skular, CancellationToken ct)
        {
            // Keys use SkuKarsilastirici, the same comparison used for the requested set.
            var sonuc = new Dictionary<string, HepsiburadaEsitlemeDb.EnvanterSatiri>(HepsiburadaGrupKodu.SkuKarsilastirici);
            var istenen = new HashSet<string>(skular, HepsiburadaGrupKodu.SkuKarsilastirici);
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                // Basic authentication is built from the trimmed merchant id and key, joined by a
                // colon and Base64-encoded from UTF-8.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim())));
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("pazarapi_dev");
                // SKUs go in batches of 20; 45 SKUs make three requests of 20, 20 and 5.
                for (int oncebekle = 0; oncebekle < skular.Count; oncebekle += 20)
                {
                    var pil = skular.Skip(oncebekle).Take(20).ToList();
                    // Each SKU is escaped on its own and the SKUs are joined with commas, with
                    // offset 0 and a limit of 50 rows.
                    string url = "https://listing-external.hepsiburada.com/listings/merchantid/"
                        + merchantId.Trim() + "?offset=0&limit=50&merchantSkuList="
                        + string.Join(",", pil.Select(Uri.EscapeDataString));
                    // Caller cancellation is rethrown, while any other error, a client timeout
                    // included, makes the whole read return null.
                    try
                    {
                        using (var resp = await http.GetAsync(url, ct).ConfigureAwait(false))
                        {
                            // A single failed batch drops the results of the batches already read.
                            if (!resp.IsSuccessStatusCode) { return null; }
                            int toplam; bool okundu;
                            var deger = HbListingAyikla(await resp.Content.ReadAsStringAsync()
                                .ConfigureAwait(false), out toplam, out okundu);
                            // If the response cannot be parsed or holds any SKU that was not
                            // requested, the whole result is treated as unusable.
                            if (!okundu || deger.Any(x => !istenen.Contains(x.Sku))) { return null; }
                            foreach (var x in deger) { sonuc[x.Sku] = x; }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { return null; }
                }
            }
            // SKUs that Hepsiburada did not return are simply missing from the dictionary.
            return sonuc;
        }

    }
}
