/*
 * Three marketplace adapters built on SfPlatform (N11, Amazon and PttAVM) feed one per-product
 * workflow. CalistirAsync hands the single-product hook to an existing updater class, and OkuAsync
 * reads each code's current stock, price and status into an SfPyDeger entry. N11 and PttAVM also
 * override YanitlariIsle, which turns recorded send responses into field rejections, and
 * SonucSorgulaAsync, which polls the hook's tracking ids until the marketplace reports a final
 * state. Each of those two keeps a per-instance _biten set, so a finished id is reported once and
 * skipped on later polls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// N11, Amazon ve PttAVM için tek ürün gönderimi, pazaryerinden geri okuma
    /// ve gönderim sonuçlarının sorgulanması.
    /// </summary>

    public sealed class SfN11 : SfPlatform
    {
        public override string Ad { get { return "N11"; } }
        /// <summary>
        /// Forwards store name, id, both keys, supplier and the stok/fiyat flags to the N11
        /// updater, with the hook and log box attached.
        /// </summary>
        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
            => new N11_stok_ve_fiyat_guncelleme { OutputRichTextBox = log, TekUrun = kanca }
                .TekUrunCalistirAsync(MagazaAdi, MagazaId, K1, K2, Tedarikci, stok, fiyat);

        /// <summary>
        /// Every N11 request carries K1 as appkey and K2 as appsecret; TryAddWithoutValidation
        /// skips header format checks. A body is attached as UTF-8 JSON only when govde is
        /// non-null, and the caller disposes the message.
        /// </summary>
        private HttpRequestMessage Istek(HttpMethod m, string url, string govde = null)
        {
            var r = new HttpRequestMessage(m, url);
            r.Headers.TryAddWithoutValidation("appkey", K1);
            r.Headers.TryAddWithoutValidation("appsecret", K2);
            if (govde != null) r.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            return r;
        }

        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, CancellationToken ct)
        {
            // Lookups by code ignore case; if kodlar holds the same code twice, the later
            // attempt's entry replaces the earlier one.
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                // The entry is stored before any request, so every requested code appears in the
                // result even when its read fails. Cancellation of ct is rethrown, while any other
                // exception becomes an Hata trimmed to 160 characters.
                var d = new SfPyDeger(); sonuc[kod] = d;
                try
                {
                    // Only the first page of 20 matches is fetched, so a code whose exact match
                    // falls outside that page is reported as not returned.
                    string url = "https://api.n11.com/ms/product-query?stockCode=" + Uri.EscapeDataString(kod) + "&page=0&size=20";
                    int http; string govde;
                    using (var req = Istek(HttpMethod.Get, url))
                    using (var res = await Http.SendAsync(req, ct).ConfigureAwait(false))
                    { http = (int)res.StatusCode; govde = await res.Content.ReadAsStringAsync().ConfigureAwait(false); }
                    // A non-2xx reply leaves Okundu false and records only the status, e.g. "HTTP
                    // 429".
                    if (http < 200 || http >= 300) { d.Hata = "HTTP " + http; continue; }

                    // Yanıttaki ilk eleman değil, stockCode'u sorulan kodla eşleşen eleman alınır.
                    var liste = Dizi(JsonOku(govde), "content");
                    if (liste == null) { d.Hata = "yanıt biçimi tanınmadı"; continue; }
                    var bu = liste.FirstOrDefault(x => string.Equals(x["stockCode"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase));
                    // An empty list counts as a successful read of an unlisted product (Okundu
                    // true, Bulundu false); a non-empty list without the exact code is treated as
                    // an error.
                    if (bu == null) { if (liste.Count == 0) d.Okundu = true; else d.Hata = "N11 sorgusu bu kodu döndürmedi"; continue; }
                    d.Okundu = true; d.Bulundu = true;
                    d.Stok = Tam(bu["quantity"]);
                    d.Fiyat = Ondalik(bu["salePrice"]);  // SATIŞ fiyatı
                    d.Liste = Ondalik(bu["listPrice"]);  // İNDİRİMSİZ fiyat
                    string durum = bu["status"]?.ToString(), satis = bu["saleStatus"]?.ToString();
                    // Blank parts are dropped, so status "Active" with an empty saleStatus gives
                    // "Active" with no separator.
                    d.Durum = string.Join(" / ", new[] { durum, satis }.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { d.Hata = Kisa(ex.Message, 160); }
            }
            return sonuc;
        }

        // HTTP 2xx dışındaki yanıtlar, ilgili alanın reddi olarak işlenir.
        public override void YanitlariIsle(TekUrunKancasi kanca)
        {
            // Each non-2xx response rejects the field that AlanBul maps from its label, e.g. HTTP
            // 400 gives "N11 kabul etmedi (HTTP 400): " plus up to 300 characters of the body.
            foreach (var y in kanca.Yanitlar.ToList())
                if (y.Http < 200 || y.Http >= 300)
                    AlanReddet(kanca, AlanBul(y.Etiket), "N11 kabul etmedi (HTTP " + y.Http + "): " + Kisa(y.Govde, 300));
        }

        /// <summary>
        /// Tracking ids that need no further polling on this instance, compared case-sensitively.
        /// </summary>
        private readonly HashSet<string> _biten = new HashSet<string>(StringComparer.Ordinal);
        public override async Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(TekUrunKancasi kanca, CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
            foreach (var takipKodu in kanca.Kimlikler.ToList())
            {
                if (_biten.Contains(takipKodu)) continue;
                long taskId;
                // Ids that are not numeric cannot be queried as a taskId, so they are marked
                // finished at once and never retried.
                if (!long.TryParse(takipKodu, out taskId)) { _biten.Add(takipKodu); continue; }
                // Produces e.g. {"taskId":123,"pageable":{"page":0,"size":1000}}; only this first
                // page of up to 1000 SKU rows is examined.
                string govde = new JObject { ["taskId"] = taskId, ["pageable"] = new JObject { ["page"] = 0, ["size"] = 1000 } }.ToString(Formatting.None);
                string yanit;
                // A non-success reply skips the id without marking it finished, so the next call
                // asks again.
                using (var req = Istek(HttpMethod.Post, "https://api.n11.com/ms/product/task-details/page-query", govde))
                using (var res = await Http.SendAsync(req, ct).ConfigureAwait(false))
                { if (!res.IsSuccessStatusCode) continue; yanit = await res.Content.ReadAsStringAsync().ConfigureAwait(false); }
                var jo = JsonOku(yanit);
                string status = (jo?["status"]?.ToString() ?? "").ToUpperInvariant();
                // Only PROCESSED and REJECT are final; any other value, including a missing status
                // or an unparsable body, leaves the id for a later poll.
                if (status != "PROCESSED" && status != "REJECT") continue;   // hâlâ beklemede
                _biten.Add(takipKodu);

                JArray satirlar = Dizi(jo, "skus.content");
                // A final task without skus.content is still marked finished but contributes
                // nothing to the result.
                if (satirlar == null) continue;
                foreach (var sk in satirlar)
                {
                    string skuCode = sk["itemCode"]?.ToString();
                    string skuStatus = (sk["status"]?.ToString() ?? "").ToUpperInvariant();
                    var nedenler = new List<string>();
                    // Reasons are gathered from both the row itself and its nested sku object.
                    foreach (var yol in new[] { "reasons", "sku.reasons" })
                    {
                        var n = sk.SelectToken(yol) as JArray;
                        if (n != null) nedenler.AddRange(n.Select(x => x.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                    // Görev PROCESSED olsa da SKU satırı başarısız diyorsa sonuç başarısızdır.
                    bool iyi = skuStatus == "SUCCESS";
                    // Duplicate reasons are collapsed; a row with status "FAIL" and reasons
                    // ["x","x"] yields "N11: FAIL — x", and an empty status is shown as FAIL.
                    // Birlestir merges the verdict under the SKU's itemCode.
                    Birlestir(sonuc, skuCode, iyi, iyi ? "N11 işledi" : "N11: " + (skuStatus.Length > 0 ? skuStatus : "FAIL") + (nedenler.Count > 0 ? " — " + string.Join(" | ", nedenler.Distinct()) : ""));
                }
            }
            return sonuc;
        }
    }

    public sealed class SfAmazon : SfPlatform
    {
        public override string Ad { get { return "Amazon"; } }
        /// <summary>
        /// Amazon's updater receives no keys here, only store name, id, supplier and the flags.
        /// </summary>
        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
            => new AmazonOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = log, TekUrun = kanca }
                .TekUrunCalistirAsync(MagazaAdi, MagazaId, Tedarikci, stok, fiyat);

        private Services.AmazonApiClient _api;
        /// <summary>
        /// The client is created once per instance: the first token is fetched with false, while
        /// the refresh delegate it receives requests one with true, using the captured store id.
        /// </summary>
        private async Task<Services.AmazonApiClient> ApiAsync()
        {
            if (_api != null) return _api;
            string token = await Opencart_Pazaryeri_Entegrasyonu.AmazonMagazaManager.AccessTokenAlAsync(Http, MagazaId, false).ConfigureAwait(false);
            string mid = MagazaId;
            _api = new Services.AmazonApiClient(token, MagazaId, ct => AmazonMagazaManager.AccessTokenAlAsync(Http, mid, true));
            return _api;
        }

        /// <summary>
        /// Her kod sözlüğe girer. Amazon'un 404 döndürdüğü kod hata değil:
        /// okunmuş ama bulunamamış sayılır.
        /// </summary>
        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, CancellationToken ct)
        {
            // A failure to obtain the client or token happens outside the per-code try, so it
            // propagates before any entry is added.
            var api = await ApiAsync().ConfigureAwait(false);
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                var d = new SfPyDeger(); sonuc[kod] = d;
                try
                {
                    JObject jo = await api.ListingGetirAsync(kod, ct, "summaries,offers,fulfillmentAvailability").ConfigureAwait(false);
                    // Any successful listing response marks the code both read and found, even if
                    // the fields below are absent.
                    d.Okundu = true; d.Bulundu = true;
                    // Stok: DEFAULT kanalı, yoksa ilk kayıt.
                    var av = jo["fulfillmentAvailability"] as JArray;
                    // E.g. channels [AMAZON_NA, DEFAULT] pick DEFAULT's quantity; with only
                    // [AMAZON_NA] the first entry is used, and with no array Stok comes from a
                    // null token.
                    var def = av?.FirstOrDefault(x => string.Equals(x["fulfillmentChannelCode"]?.ToString(), "DEFAULT", StringComparison.OrdinalIgnoreCase)) ?? av?.FirstOrDefault();
                    d.Stok = Tam(def?["quantity"]);
                    // Fiyat: B2C teklifinin price.amount değeri, yoksa ilk teklif.
                    var offers = jo["offers"] as JArray;
                    var teklif = offers?.FirstOrDefault(x => string.Equals(x["offerType"]?.ToString(), "B2C", StringComparison.OrdinalIgnoreCase)) ?? offers?.FirstOrDefault();
                    d.Fiyat = Ondalik(teklif?.SelectToken("price.amount"));
                    var dur = jo["summaries"] as JArray; var st = dur?.FirstOrDefault()?["status"];
                    // Durum is set only when the first summary's status is an array, joined with
                    // ", ".
                    if (st is JArray sa) d.Durum = string.Join(", ", sa.Select(x => x.ToString()));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // A 404 is recognised from the exception text, so a listing that does not
                    // exist becomes read but not found instead of an error.
                    if (ex.Message.IndexOf("Amazon API 404", StringComparison.OrdinalIgnoreCase) >= 0) { d.Okundu = true; continue; }
                    d.Hata = Kisa(ex.Message, 160);
                }
            }
            return sonuc;
        }
    }

    public sealed class SfPtt : SfPlatform
    {
        public override string Ad { get { return "Ptt Avm"; } }
        /// <summary>
        /// Stock and price are always sent together for this marketplace, as Notu explains to the
        /// user.
        /// </summary>
        public override bool HepsiBirlikte { get { return true; } }
        public override string Notu
        {
            get { return "PttAVM stok ve fiyatı tek istekte birlikte günceller; otomatik güncelleme de ikisini birlikte gönderir. Bu yüzden ürünün iki değeri de gönderiliyor."; }
        }

        /// <summary>
        /// Store id 5 with name "X" gives "[5, X]", used as the key when building PttavmUrunGonder.
        /// </summary>
        private string MagazaKey { get { return "[" + MagazaId + ", " + MagazaAdi + "]"; } }

        public override Task<bool> TedarikciEkliMiAsync()
            => Services.MagazaTedarikciBagi.EkliMiAsync(Ad, MagazaId, MagazaAdi, Tedarikci);

        /// <summary>
        /// The stok and fiyat flags are ignored; GonderChangedAllAsync sends both values for the
        /// supplier.
        /// </summary>
        public override Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log)
            => new PttavmUrunGonder(MagazaKey, MagazaId, K1) { OutputRichTextBox = log, TekUrun = kanca }
                .GonderChangedAllAsync(Tedarikci);

        private PttavmUrunGonder _okuyucu;
        /// <summary>
        /// Created lazily on first use and shared by reading and tracking queries.
        /// </summary>
        private PttavmUrunGonder Okuyucu { get { return _okuyucu ?? (_okuyucu = new PttavmUrunGonder(MagazaKey, MagazaId, K1)); } }

        public override async Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfPyDeger>(StringComparer.OrdinalIgnoreCase);
            foreach (var kod in kodlar)
            {
                var d = new SfPyDeger(); sonuc[kod] = d;
                // Only codes found in AnaKodlar are queried; any other code gets an error entry
                // without a request.
                if (!AnaKodlar.Contains(kod)) { d.Hata = "PttAVM varyant değerini ayrı okutmuyor"; continue; }
                try
                {
                    // The token is not passed to this call, so cancellation is only observed
                    // through the catch and between codes.
                    var det = await Okuyucu.BarkodKontrolAsync(kod).ConfigureAwait(false);
                    d.Okundu = true;
                    // A null result or a blank barcode means the code was read but the product was
                    // not found.
                    if (det == null || string.IsNullOrWhiteSpace(det.Barkod)) continue;
                    d.Bulundu = true;
                    d.Stok = det.Miktar;
                    d.Fiyat = det.KDVli;
                    d.Durum = det.Aktif ? "aktif" : "pasif";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { d.Hata = Kisa(ex.Message, 160); }
            }
            return sonuc;
        }

        public override void YanitlariIsle(TekUrunKancasi kanca)
        {
            foreach (var y in kanca.Yanitlar.ToList())
            {
                // Only responses with Http 0 count as not accepted here, and they reject both Stok
                // and Fiyat because the two are sent in one request.
                if (y.Http == 0)
                {
                    AlanReddet(kanca, "Stok", "PttAVM işleme almadı: " + Kisa(y.Govde, 300));
                    AlanReddet(kanca, "Fiyat", "PttAVM işleme almadı: " + Kisa(y.Govde, 300));
                }
            }
        }

        private readonly HashSet<string> _biten = new HashSet<string>(StringComparer.Ordinal);
        public override async Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(TekUrunKancasi kanca, CancellationToken ct)
        {
            var sonuc = new Dictionary<string, SfIslemSonucu>(StringComparer.OrdinalIgnoreCase);
            foreach (var takip in kanca.Kimlikler.ToList())
            {
                if (_biten.Contains(takip)) continue;
                PttavmService.ProductsTrackingResult tr;
                // Any exception, including cancellation, just skips the id so a later poll retries
                // it.
                try { tr = await Okuyucu.TakipSonucuAsync(takip).ConfigureAwait(false); }
                catch (Exception) { continue; }
                // Özet yoksa ya da işlenmekte/bekleyen ürün varsa sonra tekrar sorulur.
                var ozet = tr?.ProductsSubTrackingResult;
                // A summary is final only when no products are in progress or waiting.
                if (ozet == null || ozet.CountOfInProgressProducts > 0 || ozet.CountOfWaitingProducts > 0) continue;
                _biten.Add(takip);
                var sorunlar = new List<string>();
                bool hepsiTamam = true;
                if (ozet.ProductBasedInfos != null)
                    foreach (var u in ozet.ProductBasedInfos)
                    {
                        if (u == null) continue;
                        // "Completed" or "Success" (any case) count as done; a done product with
                        // failure reasons is still listed as an issue but does not clear
                        // hepsiTamam.
                        bool tamam = !string.IsNullOrWhiteSpace(u.Status) && (u.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase) || u.Status.Equals("Success", StringComparison.OrdinalIgnoreCase));
                        bool neden = u.FailureReasons != null && u.FailureReasons.Length > 0;
                        if (!tamam || neden)
                        {
                            if (!tamam) hepsiTamam = false;
                            // E.g. barcode 123 with status Failed and reasons r1, r2 gives "123 →
                            // Failed: r1 | r2"; without reasons the message, if any, is appended.
                            sorunlar.Add(u.Barcode + " → " + (u.Status ?? "?") + (neden ? ": " + string.Join(" | ", u.FailureReasons) : (string.IsNullOrWhiteSpace(u.Message) ? "" : ": " + u.Message)));
                        }
                    }
                // Both branches write one verdict through GidenlereYaz with a null code. Without
                // per-product issues, success needs no cancellations and at least one completion
                // (total 2, completed 1, cancelled 1 fails); with issues, success needs every
                // listed status to be done.
                if (sorunlar.Count == 0)
                {
                    // Ürün bazında sorun yoksa karar özet sayılarına göre verilir.
                    bool akt = ozet.CountOfCancelledProducts == 0 && ozet.CountOfCompletedProducts > 0;
                    GidenlereYaz(kanca, null, sonuc, akt ? (bool?)true : false,
                        akt ? "PttAVM işledi" : "PttAVM: toplam=" + ozet.CountOfTotalProducts + ", tamamlanan=" + ozet.CountOfCompletedProducts + ", iptal=" + ozet.CountOfCancelledProducts);
                }
                else
                    GidenlereYaz(kanca, null, sonuc, hepsiTamam ? (bool?)true : false, (hepsiTamam ? "PttAVM işledi, uyarı: " : "PttAVM reddetti: ") + string.Join(" | ", sorunlar));
            }
            return sonuc;
        }
    }
}
