/*
 * Talks to Trendyol's seller API to archive products by barcode, confirm whether the archive took
 * effect, and read live price, stock and status values back for comparison with what was sent.
 * TyArsivIstegiAsync sends one PUT for a set of barcodes. TyKaydiylaDogrulaAsync later asks,
 * through TyArsivdeMiAsync, whether each barcode is archived and writes the outcome to the local
 * database. TyBarkodDegerleriniOkuAsync and TyDegerFarki check sent stock and prices against what
 * Trendyol reports. Reads go through TyGetAsync, which retries on rate limits and server errors.
 * The remaining helpers classify Trendyol's messages and statuses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ------------------------------------------------------------------ çekirdek arşiv işlemi (gönderim + Trendyol doğrulaması)

        private async Task<Tuple<int, int>> TyArsivKaydiylaDogrulaAsync(HttpClient http, string sellerId,
            List<TrendyolEsitlemeDb.ArsivSatiri> satirlar, string etiket, CancellationToken ct)
        {
            // The two counters count barcode groups, not database rows: several rows sharing one
            // barcode add at most one.
            int alindi = 0, olmadi = 0;
            if (satirlar == null || satirlar.Count == 0) return Tuple.Create(0, 0);
            // One timestamp is taken for the whole run, so every row's age is measured against the
            // same moment.
            DateTime simdi = DateTime.Now;
            // Rows are grouped by trimmed barcode, ignoring case, so "ABC " and "abc" make a
            // single Trendyol query. Each group's rows are then updated together.
            IEnumerable<IGrouping<string, TrendyolEsitlemeDb.ArsivSatiri>> grup =
                satirlar.GroupBy(x => x.Barkod.Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (var g in grup)
            {
                // On cancellation the loop stops and returns the counts reached so far. Groups not
                // yet visited are left untouched.
                if (ct.IsCancellationRequested) break;
                // The answer has three states: true means archived, false means Trendyol lists the
                // barcode but not as archived, and null means the answer could not be obtained.
                bool? arsivde = await TyArsivdeMiAsync(http, sellerId, g.Key, etiket, ct).ConfigureAwait(false);
                if (arsivde == true)
                {
                    // Every distinct row id in the group is marked as archived. The two status
                    // texts appear to be the expected current state and the new state;
                    // ArsivDurumuYaz's code is not shown.
                    TrendyolEsitlemeDb.ArsivDurumuYaz(g.Select(x => x.Id).Distinct().ToList(),
                        "KDV eksik: arşive gönderildi", "KDV eksik: arşive alındı",
                        "Trendyol'daki ürün kaydı okundu: ilan arşivde, satışta değil. " +
                        "KDV düzeltilince panelden arşivden çıkarılabilir.", null);
                    alindi++;
                    continue;
                }
                // Rows that are still too young are skipped, so a later run can check them again.
                // A definite "not archived" waits TyArsivDogrulamaSonSure, and an unknown answer
                // waits the separate TyKimliksizSonSure. The age runs from ArsivTarih, or from
                // Tarih when ArsivTarih is null.
                var belirsiz = g.Where(x =>
                    {
                        if (arsivde == false) { return (simdi - (x.ArsivTarih ?? x.Tarih)) >= TyArsivDogrulamaSonSure; }
                        return (simdi - (x.ArsivTarih ?? x.Tarih)) >= TyKimliksizSonSure;
                    })
                    .Select(x => x.Id).Distinct().ToList();
                if (belirsiz.Count > 0)
                {
                    // The message shown depends on whether Trendyol clearly reported "not
                    // archived" or never gave an answer.
                    TrendyolEsitlemeDb.ArsivDurumuYaz(belirsiz,
                        "KDV eksik: arşive gönderildi", "KDV eksik: arşivlenemedi",
                        arsivde == false
                            ? "Arşiv isteğinden 60 dk sonra ürün Trendyol'da hâlâ arşivde değil — " +
                              "ÜRÜN TRENDYOL'DA SATIŞTA KALDI; panelden elle kapatın."
                            : "Arşiv sonucu 24 saattir alınamıyor; ürün satışta olabilir — Trendyol panelinden kontrol edin.", null);
                    // This counts once per group that had at least one row old enough to be marked
                    // failed.
                    olmadi++;
                }
            }
            return Tuple.Create(alindi, olmadi);
        }

        private async Task<bool?> TyArsivdeMiAsync(HttpClient http, string sellerId, string barkod, string etiket, CancellationToken ct)
        {
            // Both seller id and barcode are trimmed and escaped before they go into the
            // approved-products URL template.
            string url = string.Format(TyOnayliUrunUcu, Uri.EscapeDataString(sellerId.Trim()), Uri.EscapeDataString(barkod.Trim()));
            // The plain query is tried first, then the same query with status=archived, so a
            // barcode missing from the first result still gets a second chance.
            foreach (string sorgu in new[] { url, url + "&status=archived" })
            {
                TyGetCevabi cevap = await TyGetAsync(http, sorgu, etiket, ct).ConfigureAwait(false);
                // A failed GET ends the search at once, and the method returns null without trying
                // the second query.
                if (cevap.Govde == null) break;
                try
                {
                    JObject o = TyJsonOku(cevap.Govde);
                    JArray content = o["content"] as JArray ?? new JArray();
                    foreach (JToken c in content)
                    {
                        JArray variants = c["variants"] as JArray ?? new JArray();
                        foreach (JToken v in variants)
                        {
                            // Only the variant whose barcode matches exactly, after trimming and
                            // ignoring case, decides the answer. Other variants of the same
                            // product are ignored.
                            if (!string.Equals(v["barcode"]?.ToString()?.Trim(), barkod.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            JToken a = v["archived"];
                            // The first matching variant settles the answer. If its "archived"
                            // field is missing or not a JSON boolean, the answer is null rather
                            // than false.
                            return a != null && a.Type == JTokenType.Boolean ? (bool?)(bool)a : null;
                        }
                    }
                }
                catch { return null; }
            }
            // Null is returned when neither query contained the barcode.
            return null;
        }

        /// <summary>
        /// Sends a single archive request for all the given barcodes and reports what is known
        /// about its outcome. Kesin marks a definite rejection, Yetki an authorization failure,
        /// TakipYok an accepted or possibly accepted request that cannot be tracked, and
        /// OncekiBelirsiz that an earlier attempt may have reached Trendyol.
        /// </summary>
        private async Task<TyArsivCevabi> TyArsivIstegiAsync(HttpClient http, string sellerId, IList<string> barkodlar,
            string etiket, CancellationToken ct)
        {
            TyArsivCevabi sonuc = new TyArsivCevabi();
            bool oncekiBelirsiz = false;  // önceki deneme kesin ulaşmadıysa bu deneme tekrarsız sayılamaz
            string url = string.Format(TyArsivUcu, Uri.EscapeDataString(sellerId.Trim()));
            JArray items = new JArray();
            // Every barcode is sent with archived=true, and the body is built once so every retry
            // sends identical JSON.
            foreach (string barkod in barkodlar) items.Add(new JObject { ["barcode"] = barkod, ["archived"] = true });
            string json = new JObject { ["items"] = items }.ToString(Newtonsoft.Json.Formatting.None);

            // At most three attempts are made. The default wait between them is 10 s after the
            // first and 20 s after the second, unless a 429 or 5xx reply sets the wait through
            // TyBeklemeSuresi.
            int deneme = 1;
            while (deneme <= 3)
            {
                int bekle = 10 * deneme;
                try
                {
                    using (var istek = new HttpRequestMessage(HttpMethod.Put, url))
                    {
                        // UTF-8 is used without a byte order mark.
                        istek.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
                        // The send uses CancellationToken.None, so ct does not interrupt a request
                        // in flight. Cancellation only takes effect during the wait between
                        // attempts.
                        using (HttpResponseMessage resp = await http.SendAsync(istek, CancellationToken.None).ConfigureAwait(false))
                        {
                            string govde = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            int kod = (int)resp.StatusCode;
                            if (resp.IsSuccessStatusCode)
                            {
                                // A successful reply is only fully usable when it carries a
                                // non-blank batchRequestId. An unparsable body leaves BatchId
                                // null.
                                try { sonuc.BatchId = TyJsonOku(govde)["batchRequestId"]?.ToString(); } catch { sonuc.BatchId = null; }
                                if (string.IsNullOrWhiteSpace(sonuc.BatchId))
                                {
                                    // Takip numarası dönmeyen başarılı yanıt kesin sonuç sayılmaz.
                                    sonuc.BatchId = null;
                                    sonuc.TakipYok = true;
                                    sonuc.Hata = "takip numarası dönmedi (" + TyKisalt(govde, 200) + ")";
                                }
                                else
                                {
                                    sonuc.Hata = null;
                                }
                                return sonuc;
                            }
                            sonuc.Hata = "HTTP " + kod + ": " + TyKisalt(govde, 400);
                            // This records the state from attempts before this one; the current
                            // reply's effect is applied further down.
                            sonuc.OncekiBelirsiz = oncekiBelirsiz;
                            // A duplicate-request rejection is checked before the status code, so
                            // it wins over any code handling. Example: attempt 1 gets a 502, which
                            // sets oncekiBelirsiz. Attempt 2 is then rejected as a duplicate and
                            // ends as TakipYok with the "previous attempt arrived" text, instead
                            // of as Kesin.
                            if (TyAyniIstekReddiMi(govde))
                            {
                                // Aynı istek reddi: önceki deneme kesin ulaşmadıysa istek Trendyol'a
                                // ulaşmış olabilir; bu durumda sonuç takip edilemez sayılır.
                                if (!oncekiBelirsiz && barkodlar.Count > 1)
                                {
                                    // A clean history with more than one barcode is treated as a
                                    // definite rejection. A single barcode, or a doubtful earlier
                                    // attempt, is treated as untrackable.
                                    sonuc.Kesin = true;
                                }
                                else
                                {
                                    sonuc.TakipYok = true;
                                    sonuc.Hata = (oncekiBelirsiz ? "önceki deneme ulaşmış; " : "aynı istek az önce gönderilmiş; ")
                                        + "tekrarı reddedildi (" + TyKisalt(govde, 200) + ")";
                                }
                                return sonuc;
                            }
                            if (kod == 401 || kod == 403) { sonuc.Yetki = true; return sonuc; }
                            if (kod == 429 || kod >= 500)
                            {
                                // 429 and 503 are taken as not having processed the request. Other
                                // 5xx codes mark the attempt as possibly delivered, which later
                                // turns a duplicate rejection into TakipYok.
                                if (kod != 429 && kod != 503) oncekiBelirsiz = true;
                                bekle = TyBeklemeSuresi(resp, deneme);
                            }
                            else
                            {
                                // Any other non-success code, such as 400 or 404, ends the
                                // attempts as a definite failure.
                                sonuc.Kesin = true;
                                return sonuc;
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // A timeout or connection error may have reached Trendyol, so it also marks
                    // the request as possibly delivered.
                    oncekiBelirsiz = true;
                    sonuc.Hata = "İstek zaman aşımına uğradı";
                }
                catch (Exception ex) { oncekiBelirsiz = true; sonuc.Hata = "Bağlantı hatası: " + ex.Message; }
                // No wait follows the third attempt. A cancelled wait leaves the loop with the
                // last error kept.
                if (deneme < 3)
                {
                    TyLog(etiket + " Arşiv isteği tamamlanamadı (" + sonuc.Hata + "); " + bekle +
                          " sn sonra tekrar denenecek (" + deneme + "/3).");
                    try { await Task.Delay(bekle * 1000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                deneme++;
            }
            // The final OncekiBelirsiz reflects every attempt made, including the last one.
            sonuc.OncekiBelirsiz = oncekiBelirsiz;
            return sonuc;
        }

        /// <summary>
        /// Barkod başına gerçek satış fiyatı / liste fiyatı / stok. Önce toplu
        /// sorguyla (50'şer barkod) okunur; bulunamayanlar için tekil sorgu
        /// yapılır. Geri dönüş: barkod → değerler; null = sorgu başarısız.
        /// </summary>
        private async Task<Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri>> TyBarkodDegerleriniOkuAsync(
            HttpClient http, string sellerId, List<string> barkodlar, CancellationToken ct)
        {
            // Keys are trimmed barcodes taken from Trendyol's reply and matched
            // case-insensitively. A barcode absent from the result was not found.
            Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri> sonuc =
                new Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri>(StringComparer.OrdinalIgnoreCase);
            string kok = string.Format(TyEnvanterUcu, Uri.EscapeDataString(sellerId.Trim()));
            // Once a batch query answers with HTTP 400, batch queries are dropped for all
            // later chunks and every barcode is read singly.
            bool grupSorgusuCalisiyor = true;
            // Barcodes are handled in chunks of 50. For example, 120 barcodes give chunks of 50,
            // 50 and 20.
            int bas = 0;
            while (bas < barkodlar.Count)
            {
                // Cancellation here throws instead of returning null, so callers must catch it.
                ct.ThrowIfCancellationRequested();
                List<string> grup = barkodlar.GetRange(bas, Math.Min(50, barkodlar.Count - bas));
                if (grupSorgusuCalisiyor)
                {
                    // The chunk's barcodes are sent as repeated barcodes= parameters, with page
                    // size 100.
                    StringBuilder sorgu = new StringBuilder(kok + "?size=100&page=0");
                    foreach (string barkod in grup) sorgu.Append("&barcodes=").Append(Uri.EscapeDataString(barkod));
                    TyGetCevabi cevap = await TyGetAsync(http, sorgu.ToString(), "[TY]", ct).ConfigureAwait(false);
                    if (cevap.Govde != null)
                    {
                        // An unparsable batch reply fails the whole read with null, even if
                        // earlier chunks succeeded.
                        try { TyIcerikDegerleriniEkle(TyJsonOku(cevap.Govde), sonuc); }
                        catch { return null; }
                    }
                    else if (cevap.Kod == 400)
                    {
                        grupSorgusuCalisiyor = false;
                    }
                    else
                    {
                        // Any batch failure other than 400 makes the whole read fail with null.
                        return null;
                    }
                }
                // This runs after a successful batch query too, but only for barcodes the batch
                // did not return, and for every barcode once batch queries are off.
                foreach (string barkod in grup)
                {
                    if (sonuc.ContainsKey(barkod.Trim())) continue;
                    string sorgu = kok + "?size=100&page=0&barcode=" + Uri.EscapeDataString(barkod.Trim());
                    TyGetCevabi cevap = await TyGetAsync(http, sorgu, "[TY]", ct).ConfigureAwait(false);
                    if (cevap.Govde == null)
                    {
                        // A 400 or 404 for a single barcode means Trendyol does not have it. The
                        // barcode is skipped and stays absent from the result.
                        if (cevap.Kod == 400 || cevap.Kod == 404) continue;   // ürün gerçekten yok
                        return null;
                    }
                    try { TyIcerikDegerleriniEkle(TyJsonOku(cevap.Govde), sonuc); } catch { return null; }
                }
                bas += grup.Count;
            }
            return sonuc;
        }

        /// <summary>
        /// Adds one entry per variant barcode found in the reply to hedef. A barcode seen again
        /// overwrites its earlier entry. A missing content array or variants array adds nothing.
        /// </summary>
        private static void TyIcerikDegerleriniEkle(JObject o, Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri> hedef)
        {
            JArray content = o["content"] as JArray;
            if (content == null) return;
            foreach (JToken c in content)
            {
                JArray variants = c["variants"] as JArray;
                if (variants == null) continue;
                foreach (JToken v in variants)
                {
                    string barkod = v["barcode"]?.ToString()?.Trim();
                    if (string.IsNullOrEmpty(barkod)) continue;
                    // Product-level fields (contentId, productMainId) come from the parent item,
                    // and stock and price come from the variant. The values go through TyOndalik
                    // and TyTamsayi as read.
                    hedef[barkod] = new TrendyolEsitlemeDb.EnvanterSatiri
                    {
                        Barkod = barkod,
                        ContentId = c["contentId"]?.ToString(),
                        ProductMainId = c["productMainId"]?.ToString(),
                        StockCode = v["stockCode"]?.ToString(),
                        SatisFiyati = TyOndalik(v["salePrice"]),
                        ListeFiyati = TyOndalik(v["listPrice"]),
                        Stok = TyTamsayi(v["quantity"]),
                    };
                }
            }
        }

        /// <summary>
        /// The check passes when TyDegerFarki finds no difference at all; fark carries the
        /// difference text for display.
        /// </summary>
        private static bool TyDegerTutuyor(TrendyolEsitlemeDb.DogrulamaSatiri d, TrendyolEsitlemeDb.EnvanterSatiri ty, out string fark)
        {
            fark = TyDegerFarki(d, ty);
            return fark.Length == 0;
        }

        /// <summary>
        /// Gönderilen stok Trendyol'da uygulanmış mı? Değer hedefe eşitse ya da
        /// önceki değerden hedef yönünde değiştiyse uygulanmış sayılır.
        /// </summary>
        private static bool TyStokUygulanmis(int? onceki, int hedef, int? simdiki)
        {
            // An unknown current stock never counts as applied.
            if (simdiki == null) return false;
            if (simdiki.Value == hedef) return true;
            // Without a known previous value, only an exact match counts.
            if (onceki == null || onceki.Value == hedef) return false;
            // For a planned rise, any rise counts: previous 10, target 15, current 12 gives true.
            // For a planned fall, the stock must reach the target or go below it: previous 10,
            // target 5, current 7 gives false, current 4 gives true.
            return hedef >= onceki.Value ? simdiki.Value > onceki.Value : simdiki.Value <= hedef;
        }

        private static string TyDegerFarki(TrendyolEsitlemeDb.DogrulamaSatiri d, TrendyolEsitlemeDb.EnvanterSatiri ty)
        {
            // Which values are checked depends on whether the operation text contains "STOK"
            // and/or "FİYAT", compared ordinally ignoring case. A null operation checks nothing
            // and returns "".
            string islem = d.Islem ?? "";
            bool stokGidiyor = islem.IndexOf("STOK", StringComparison.OrdinalIgnoreCase) >= 0;
            bool fiyatGidiyor = islem.IndexOf("FİYAT", StringComparison.OrdinalIgnoreCase) >= 0;
            List<string> farklar = new List<string>();
            // Stock uses the lenient direction check above. A null target stock skips the check.
            if (stokGidiyor && d.HedefStok != null && !TyStokUygulanmis(d.OncekiTyStok, d.HedefStok.Value, ty.Stok))
            {
                farklar.Add("stok Trendyol'da " + (ty.Stok == null ? "?" : ty.Stok.Value.ToString()) +
                            ", gönderilen " + d.HedefStok.Value);
            }
            // Sale and list prices must match after the same conversion on both sides. A price
            // missing on Trendyol's side is always a difference and is shown as "?".
            if (fiyatGidiyor && d.HedefFiyat != null &&
                (ty.SatisFiyati == null || Y2(ty.SatisFiyati.Value) != Y2(d.HedefFiyat.Value)))
            {
                farklar.Add("fiyat Trendyol'da " + (ty.SatisFiyati == null ? "?" : TyPara(ty.SatisFiyati.Value)) +
                            ", gönderilen " + TyPara(d.HedefFiyat.Value));
            }
            if (fiyatGidiyor && d.HedefListe != null &&
                (ty.ListeFiyati == null || Y2(ty.ListeFiyati.Value) != Y2(d.HedefListe.Value)))
            {
                farklar.Add("liste fiyatı Trendyol'da " + (ty.ListeFiyati == null ? "?" : TyPara(ty.ListeFiyati.Value)) +
                            ", gönderilen " + TyPara(d.HedefListe.Value));
            }
            // Each difference becomes one phrase, joined with "; ". An empty string means
            // everything checked matched.
            return string.Join("; ", farklar);
        }

        // ------------------------------------------------------------------ yardımcılar

        private static KeyValuePair<string, KeyValuePair<string, string>> TyDurumSatiri(string barkod, string durum, string mesaj)
        {
            // This packs a barcode with its status and message into one nested pair.
            return new KeyValuePair<string, KeyValuePair<string, string>>(barkod, new KeyValuePair<string, string>(durum, mesaj));
        }

        /// <summary>
        /// Toplu istek sonucunu barkoda göre ayıklar: "items" dizisindeki her
        /// öğe için requestItem.barcode, status ve failureReasons okunur.
        /// failureReasons hata nesnesi listesi, dize listesi veya tekil değer
        /// olabilir; tüm mesajlar birleştirilir.
        /// </summary>
        private static Dictionary<string, Tuple<string, string>> TyPartiSonucunuAyikla(string govde)
        {
            // The result is keyed by trimmed request barcode, ignoring case. Each entry holds the
            // upper-cased status and the combined failure text.
            Dictionary<string, Tuple<string, string>> sonuc =
                new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
            JObject o = TyJsonOku(govde);
            JArray dizi = o["items"] as JArray;
            // A reply without an items array gives an empty result, not null.
            if (dizi == null) return sonuc;
            foreach (JToken satir in dizi)
            {
                string barkod = satir.SelectToken("requestItem.barcode")?.ToString()?.Trim();
                if (string.IsNullOrEmpty(barkod)) continue;
                string durum = (satir["status"]?.ToString() ?? "").Trim().ToUpperInvariant();
                List<string> parcalar = new List<string>();
                JToken neden = satir["failureReasons"];
                if (neden is JArray neddiz)
                {
                    foreach (JToken e in neddiz)
                    {
                        // A string reason is used as is. An object reason gives its message,
                        // reason or errorMessage field, in that order, and otherwise its whole
                        // compact JSON.
                        string m = e.Type == JTokenType.String
                            ? (string)e
                            : (e["message"] ?? e["reason"] ?? e["errorMessage"] ?? e)?.ToString(Newtonsoft.Json.Formatting.None);
                        if (!string.IsNullOrWhiteSpace(m)) parcalar.Add(m.Trim());
                    }
                }
                else if (neden != null && neden.Type != JTokenType.Null)
                {
                    parcalar.Add(neden.ToString(Newtonsoft.Json.Formatting.None));
                }
                // Duplicate reasons are dropped and the rest are joined with " | ", the separator
                // TyKdvEksikReddiMi splits on. A barcode repeated in the items array keeps its
                // last entry.
                sonuc[barkod] = Tuple.Create(durum, string.Join(" | ", parcalar.Distinct()));
            }
            return sonuc;
        }

        /// <summary>
        /// Maps a failure text to a short label. The checks run in order and the first match wins,
        /// so a text that mentions both VAT and a campaign is labelled "KDV eksik". Null or
        /// unmatched text gives "Hata".
        /// </summary>
        private static string TyDurumEtiketi(string sebep)
        {
            string s = sebep ?? "";
            string low = s.ToLowerInvariant();
            string tr = s.ToLower(new System.Globalization.CultureInfo("tr-TR"));
            Func<string[], bool> iceriyor = anahtarlar => anahtarlar.Any(x => low.Contains(x) || tr.Contains(x));
            if (TyKdvEksikReddiMi(sebep)) return "KDV eksik";
            if (iceriyor(new[] { "kampanya", "campaign", "promosyon", "promotion" })) return "Kampanya";
            if (iceriyor(new[] { "15 dakika", "aynı isteği", "same request" })) return "Tekrar (15 dk)";
            if (iceriyor(new[] { "kilit", "locked" })) return "Kilitli";
            if (iceriyor(new[] { "arşiv", "archiv" })) return "Arşivde";
            if (iceriyor(new[] { "kara liste", "blacklist" })) return "Kara listede";
            return "Hata";
        }

        /// <summary>Trendyol'un KDV reddi mi? (" | " ile ayrılmış parçalardan birinde "kdv" ve "girmeniz" geçer.)</summary>
        private static bool TyKdvEksikReddiMi(string sebep)
        {
            if (string.IsNullOrWhiteSpace(sebep)) return false;
            System.Globalization.CultureInfo tr = new System.Globalization.CultureInfo("tr-TR");
            // Each part is tested separately, so "kdv" and "girmeniz" must appear in the same
            // part. For "kdv yok | girmeniz gerekir" the answer is false.
            foreach (string parca in sebep.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string low = parca.ToLowerInvariant();
                string tr2 = parca.ToLower(tr);
                if ((low.Contains("kdv") || tr2.Contains("kdv")) && (low.Contains("girmeniz") || tr2.Contains("girmeniz")))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trendyol'daki ürün durumu gönderimi engelliyor mu? Yalnızca arşivdeki
        /// ('archived') ürünlere stok/fiyat gönderilmez.
        /// </summary>
        internal static bool TyGonderimeKapali(string tyDurum)
        {
            // The comparison ignores case, and a null status gives false.
            return string.Equals(tyDurum, "archived", StringComparison.OrdinalIgnoreCase);
        }

        private static string TyDurumAdi(string durum)
        {
            // The match is case-sensitive: "Archived" falls through to the default and comes back
            // unchanged. Null gives "".
            switch (durum)
            {
                case "locked": return "Kilitli";
                case "archived": return "Arşivde";
                case "blacklisted": return "Kara listede";
                default: return durum ?? "";
            }
        }

        // ------------------------------------------------------------------ Trendyol canlı durum okuma

        private static HttpClient TyHttpIstemcisi(string sellerId, string apiKey, string apiSecret)
        {
            // The caller owns the returned client and its 120-second timeout. Each request is
            // authorized with Basic credentials built from "key:secret" after trimming both parts.
            HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            string jeton = Convert.ToBase64String(Encoding.ASCII.GetBytes(apiKey.Trim() + ":" + apiSecret.Trim()));
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", jeton);
            http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // The User-Agent is the trimmed seller id followed by " - SelfIntegration", and is
            // added without header validation.
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", sellerId.Trim() + " - SelfIntegration");
            return http;
        }

        /// <summary>
        /// Govde is set only on success, so callers treat a null Govde as failure and read Kod to
        /// tell, for example, 400 or 404 from other errors. Kod keeps the status of the last reply
        /// received.
        /// </summary>
        private async Task<TyGetCevabi> TyGetAsync(HttpClient http, string url, string etiket, CancellationToken ct)
        {
            TyGetCevabi sonuc = new TyGetCevabi();
            // Up to five attempts are made. Only rate limits, 5xx replies and connection errors
            // are retried.
            for (int deneme = 1; deneme <= 5; deneme++)
            {
                try
                {
                    using (HttpResponseMessage resp = await http.GetAsync(url, ct).ConfigureAwait(false))
                    {
                        string govde = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sonuc.Kod = (int)resp.StatusCode;
                        if (resp.IsSuccessStatusCode)
                        {
                            sonuc.Govde = govde;
                            sonuc.Hata = null;
                            return sonuc;
                        }
                        // Authorization failures return at once, since a retry would get the same
                        // answer.
                        if (sonuc.Kod == 401 || sonuc.Kod == 403)
                        {
                            sonuc.Hata = "HTTP " + sonuc.Kod;
                            return sonuc;
                        }
                        if (sonuc.Kod == 429 || sonuc.Kod >= 500)
                        {
                            sonuc.Hata = "HTTP " + sonuc.Kod;
                            // On the fifth attempt no wait follows, and the last code is returned.
                            if (deneme == 5) return sonuc;
                            int bekle = TyBeklemeSuresi(resp, deneme);
                            TyLog(etiket + " Trendyol HTTP " + sonuc.Kod + " döndü; " + bekle + " sn sonra tekrar denenecek (" + deneme + "/5).");
                            await Task.Delay(bekle * 1000, ct).ConfigureAwait(false);
                            continue;
                        }
                        // Other codes, such as 400 or 404, return at once with part of the body in
                        // Hata for diagnosis.
                        sonuc.Hata = "HTTP " + sonuc.Kod + ": " + TyKisalt(govde, 300);
                        return sonuc;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    sonuc.Hata = "bağlantı hatası: " + ex.Message;
                    if (deneme == 5) return sonuc;
                    // Connection errors wait 5, 10, 15 and then 20 seconds. A cancellation during
                    // this wait leaves the method as an exception.
                    await Task.Delay(5000 * deneme, ct).ConfigureAwait(false);
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Yanıt, Trendyol'un aynı isteğin kısa süre içinde tekrarlanmasını
        /// reddettiği yanıt mı?
        /// </summary>
        private static bool TyAyniIstekReddiMi(string govde)
        {
            // Turkish phrases are matched after Turkish lowercasing and English phrases after
            // invariant lowercasing. A null body counts as not a rejection.
            string low = (govde ?? "").ToLower(new System.Globalization.CultureInfo("tr-TR"));
            string dusuk = (govde ?? "").ToLowerInvariant();
            return low.Contains("15 dakika") || low.Contains("aynı isteği") || low.Contains("tekrarlı olarak") ||
                   dusuk.Contains("same request") || dusuk.Contains("duplicate request");
        }
    }
}
