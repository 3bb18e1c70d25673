/*
 * Wraps the Amazon Selling Partner API for the Turkish marketplace on the European endpoint. It
 * covers catalog search, product type definitions, per-SKU listing writes and reads, and the Feeds
 * upload flow. Every authenticated call is built by Istek and sent through GonderAsync.
 * GonderAsync refreshes a stale token, sends the request, retries once on 401/403 or 429, and
 * throws on any other failure. One static HttpClient is shared by all instances, while each
 * instance owns its token and token timestamp, which a semaphore guards. Feeds are used in a fixed
 * order: FeedBelgesiOlusturAsync, FeedBelgesiYukleAsync, FeedOlusturAsync, repeated
 * FeedGetirAsync, FeedBelgesiGetirAsync, and finally FeedSonucIndirAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Amazon Selling Partner API (SP-API) istemcisi.
    /// Istekler x-amz-access-token başlığıyla gönderilir; token yenileyici verilirse
    /// access token süresi dolunca ya da 401/403 alınınca otomatik yenilenir.
    /// Avrupa bölgesi adresi kullanilir. MarketplaceId: Türkiye = A33AVAJ2PDY3EV.
    /// </summary>
    public sealed class AmazonApiClient
    {
        /// <summary>SP-API tabanı: Avrupa (Türkiye pazar yeri bu bölgede).</summary>
        public const string TabanAdres = "https://sellingpartnerapi-eu.amazon.com";
        /// <summary>Amazon Türkiye pazar yeri kimliği.</summary>
        public const string MarketplaceIdTR = "A33AVAJ2PDY3EV";

        /// <summary>
        /// A single static client is reused by every instance and by the static download and upload
        /// helpers, so its settings apply to all of them.
        /// </summary>
        private static readonly HttpClient _http = OlusturHttp();
        /// <summary>
        /// The SecurityProtocol change is process-wide, and OR-ing it in keeps any protocols that
        /// were already enabled.
        /// </summary>
        private static HttpClient OlusturHttp()
        {
            // TLS 1.2 zorlanır.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // This 100-second timeout covers every request, including large feed uploads and
            // downloads.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>
        /// Not readonly because TokenTazeleAsync replaces it, and Istek reads it each time a
        /// request is built.
        /// </summary>
        private string _accessToken;
        private readonly string _sellerId;
        /// <summary>
        /// Null means the token is never renewed, so a 401/403 is thrown to the caller straight
        /// away.
        /// </summary>
        private readonly Func<CancellationToken, Task<string>> _tokenYenileyici;
        /// <summary>
        /// Marks when the current token was obtained, and the 50-minute age check measures from it.
        /// </summary>
        private DateTime _tokenAlinmaUtc;
        /// <summary>Access token, bu sure dolunca bir sonraki istekte otomatik yenilenir.</summary>
        private static readonly TimeSpan TokenTazelemeYasi = TimeSpan.FromMinutes(50);

        /// <summary>Fiyat+stok feed'inin tip adı.</summary>
        public const string FeedTipiJsonListings = "JSON_LISTINGS_FEED";
        /// <summary>Feed belge içeriğinin MIME tipi.</summary>
        public const string FeedIcerikTipi = "application/json; charset=UTF-8";

        /// <summary>
        /// Without a refresher, the token passed here is used for the whole life of the instance.
        /// </summary>
        public AmazonApiClient(string accessToken, string sellerId)
            : this(accessToken, sellerId, null)
        {
        }

        // Token yenileme, birden fazla istegin ayni anda ayni refresh'i es zamanli tetiklemesini
        // onlemek icin kilitlenip tekrar kontrol edilir.
        private readonly SemaphoreSlim _tokenKilidi = new SemaphoreSlim(1, 1);

        /// <param name="tokenYenileyici">Opsiyonel; verilirse süre dolunca ya da istek 401/403
        /// dönerse yeni bir access token alinir ve istek bir kez tekrarlanir.</param>
        public AmazonApiClient(string accessToken, string sellerId,
            Func<CancellationToken, Task<string>> tokenYenileyici)
        {
            // Blank or whitespace-only values are rejected before any trimming, so a stored token
            // or seller id is never empty.
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new ArgumentException("Amazon access token bos olamaz.");
            if (string.IsNullOrWhiteSpace(sellerId))
                throw new ArgumentException("Amazon Seller ID bos olamaz.");
            _accessToken = accessToken.Trim();
            _sellerId = sellerId.Trim();
            _tokenYenileyici = tokenYenileyici;
            // Because the clock starts at construction, the first automatic refresh comes 50
            // minutes after the object is created, not 50 minutes after the token was issued.
            _tokenAlinmaUtc = DateTime.UtcNow; // zaten az once alindigi varsayilir
        }

        /// <summary>
        /// When zorla is false, the token is renewed only once it is at least 50 minutes old; when
        /// zorla is true, it is renewed right away.
        /// </summary>
        private async Task TokenTazeleAsync(bool zorla, CancellationToken ct)
        {
            // With no refresher, both scheduled and forced refreshes do nothing.
            if (_tokenYenileyici == null) return;
            // This is the fast path without the lock. For example, a token obtained 49 minutes ago
            // returns here, while one obtained 51 minutes ago goes on to the lock.
            if (!zorla && (DateTime.UtcNow - _tokenAlinmaUtc) < TokenTazelemeYasi) return;
            // Only one refresh can run at a time; the wait can be cancelled through ct.
            await _tokenKilidi.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // This is checked again after the lock is taken, so callers that queued while
                // another caller refreshed do not refresh a second time. Forced calls skip this
                // check, so two concurrent 401s cause two refreshes, one after the other.
                if (!zorla && (DateTime.UtcNow - _tokenAlinmaUtc) < TokenTazelemeYasi) return;
                var yeni = await _tokenYenileyici(ct).ConfigureAwait(false);
                // A blank result keeps the old token and its old timestamp, so the next request
                // will try to refresh again.
                if (!string.IsNullOrWhiteSpace(yeni))
                {
                    _accessToken = yeni.Trim();
                    _tokenAlinmaUtc = DateTime.UtcNow;
                }
            }
            finally { _tokenKilidi.Release(); }
        }

        public string SellerId => _sellerId;

        /// <summary>
        /// yolVeSorgu is appended to the base address as it is, so it must start with "/" and its
        /// parts must already be escaped.
        /// </summary>
        private HttpRequestMessage Istek(HttpMethod metod, string yolVeSorgu, string govde = null)
        {
            var req = new HttpRequestMessage(metod, TabanAdres + yolVeSorgu);
            // The token is read when the request is built, which is why GonderAsync rebuilds the
            // request after a refresh.
            req.Headers.TryAddWithoutValidation("x-amz-access-token", _accessToken);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            // Only calls that have a body get JSON content; GET and DELETE go out with no content.
            if (govde != null)
                req.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            return req;
        }

        /// <summary>
        /// Returns the raw response body for any 2xx status. Every public instance method except
        /// KimlikGecerliMiAsync goes through here.
        /// </summary>
        private async Task<string> GonderAsync(HttpMethod metod, string yolVeSorgu, string govde,
            CancellationToken ct)
        {
            // A scheduled refresh runs once, before the first attempt.
            await TokenTazeleAsync(zorla: false, ct).ConfigureAwait(false);
            // Only the first attempt (deneme 0) can trigger a retry, so there are at most two
            // sends. For example, a 401 followed by a 429 throws on the 429.
            for (int deneme = 0; ; deneme++)
            {
                // A new request message is built for each attempt, because HttpClient does not
                // accept the same request message twice and the retry must carry the new token.
                using (var req = Istek(metod, yolVeSorgu, govde))
                using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read before the status is checked, so the error message below
                    // can include Amazon's error text.
                    var icerik = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var kod = (int)resp.StatusCode;
                        // Token sure doldu/iptal: bir kez yeni token alip otomatik tekrarla.
                        if (deneme == 0 && _tokenYenileyici != null && (kod == 401 || kod == 403))
                        {
                            // A forced refresh ignores the token's age. If the refresher returns
                            // blank, the retry goes out with the same token.
                            await TokenTazeleAsync(zorla: true, ct).ConfigureAwait(false);
                            continue;
                        }
                        // Hiz siniri (429): bir kez bekleyip tekrarla.
                        if (deneme == 0 && kod == 429)
                        {
                            // A fixed two-second pause. Cancelling ct during the wait throws
                            // TaskCanceledException instead of retrying.
                            await Task.Delay(2000, ct).ConfigureAwait(false);
                            continue;
                        }
                        // All other non-success statuses, and any second failure, end here with
                        // the status code, the path and the body.
                        throw new HttpRequestException(
                            "Amazon API " + kod + " (" + yolVeSorgu + "): " + (icerik ?? string.Empty));
                    }
                    // A null body becomes an empty string, so callers never get null.
                    return icerik ?? string.Empty;
                }
            }
        }

        /// <summary>Kimlik testi: ürün türü listeleme çağrısı; token + izinler geçerliyse 200 döner.</summary>
        public async Task<bool> KimlikGecerliMiAsync(CancellationToken ct)
        {
            // Any exception, including a network error or cancellation, gives false instead of
            // being thrown.
            try
            {
                // This bypasses GonderAsync, so no refresh or retry happens. ResponseHeadersRead
                // returns as soon as the headers arrive, so the body is never downloaded.
                using (var req = Istek(HttpMethod.Get, "/definitions/2020-09-01/productTypes?marketplaceIds=" + MarketplaceIdTR))
                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>GTIN (EAN/UPC/ISBN-13) ile Catalog Items v2022-04-01 araması.</summary>
        public async Task<JObject> KatalogBarkodlaAraAsync(string identifiersType, string identifier, CancellationToken ct)
        {
            // A null identifier is sent as empty, and a null identifiersType falls back to EAN.
            var yol = "/catalog/2022-04-01/items?identifiers=" + Uri.EscapeDataString(identifier ?? "")
                + "&identifiersType=" + Uri.EscapeDataString(identifiersType ?? "EAN")
                + "&marketplaceIds=" + MarketplaceIdTR
                + "&includedData=summaries,identifiers,productTypes&pageSize=10";
            // JObject.Parse throws if the body is not a JSON object.
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Birden çok barkodu tek aramada (virgüllü liste) arar; en fazla ilk 20 barkod gönderilir.</summary>
        public async Task<JObject> KatalogBarkodlarlaAraAsync(string identifiersType, IList<string> identifiers, CancellationToken ct)
        {
            // With no input, an empty result shaped like a real response is returned without
            // calling the API.
            if (identifiers == null || identifiers.Count == 0)
                return new JObject { ["items"] = new JArray() };
            // Input beyond 20 items is ignored. For example, 25 barcodes send only the first 20,
            // and the caller is not told.
            int adet = Math.Min(identifiers.Count, 20);
            var parcalar = new string[adet];
            // Each barcode is escaped on its own, so the commas that join them stay as separators
            // and are not encoded.
            for (int i = 0; i < adet; i++) parcalar[i] = Uri.EscapeDataString(identifiers[i] ?? "");
            // pageSize matches the 20-item cap, so one page can hold a match for every barcode
            // sent.
            var yol = "/catalog/2022-04-01/items?identifiers=" + string.Join(",", parcalar)
                + "&identifiersType=" + Uri.EscapeDataString(identifiersType ?? "EAN")
                + "&marketplaceIds=" + MarketplaceIdTR
                + "&includedData=summaries,identifiers,productTypes&pageSize=20";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Anahtar kelime ile Catalog Items v2022-04-01 araması; virgül ve noktalı virgül
        /// boşluğa çevrilir.</summary>
        public async Task<JObject> KatalogKelimeyleAraAsync(string keywords, CancellationToken ct)
        {
            // Commas and semicolons are replaced before escaping. For example, "kablo,usb;2m" is
            // sent as "kablo usb 2m".
            var temiz = (keywords ?? "").Replace(',', ' ').Replace(';', ' ');
            var yol = "/catalog/2022-04-01/items?keywords=" + Uri.EscapeDataString(temiz)
                + "&marketplaceIds=" + MarketplaceIdTR
                + "&includedData=summaries,identifiers,productTypes&pageSize=10";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Ürün türlerini Definitions API ile listeler.</summary>
        public async Task<JObject> UrunTipleriniListeleAsync(CancellationToken ct)
        {
            // locale=tr_TR asks for display names in Turkish.
            var yol = "/definitions/2020-09-01/productTypes?marketplaceIds=" + MarketplaceIdTR + "&locale=tr_TR";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Ürün türü adına göre ara (Definitions API, itemName parametresi).</summary>
        public async Task<JObject> UrunTipiAraAsync(string itemName, CancellationToken ct)
        {
            // A null itemName is sent as an empty value.
            var yol = "/definitions/2020-09-01/productTypes?marketplaceIds=" + MarketplaceIdTR
                + "&itemName=" + Uri.EscapeDataString(itemName ?? "") + "&locale=tr_TR";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Tek bir ASIN'e ait katalog kaydı: görseller (images) + başlık/ürün türü (summaries).</summary>
        public async Task<JObject> KatalogUrunGetirAsync(string asin, CancellationToken ct)
        {
            // The ASIN is part of the path, so it is escaped as a path segment.
            var yol = "/catalog/2022-04-01/items/" + Uri.EscapeDataString(asin ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&includedData=images,summaries";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Belirli ürün türünün tanımı (LISTING gereksinimleri); sema adresi buradan
        /// alınıp SemaIndirAsync ile indirilir.</summary>
        public async Task<JObject> UrunTipiTanimAsync(string productType, CancellationToken ct)
        {
            // requirements=LISTING requests the listing requirements; the schema URL in this
            // response is then given to SemaIndirAsync.
            var yol = "/definitions/2020-09-01/productTypes/" + Uri.EscapeDataString(productType ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&requirements=LISTING&locale=tr_TR";
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>JSON Schema adresini kimlik başlığı olmadan indirir.</summary>
        public static async Task<JObject> SemaIndirAsync(string schemaUrl, CancellationToken ct)
        {
            // A blank address is rejected before any network call.
            if (string.IsNullOrWhiteSpace(schemaUrl))
                throw new ArgumentException("Amazon sema adresi bos.");
            // This is static and sends no x-amz-access-token header, so the URL itself must grant
            // access.
            using (var resp = await _http.GetAsync(schemaUrl, ct).ConfigureAwait(false))
            {
                var icerik = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException(
                        "Amazon sema indirme " + (int)resp.StatusCode + ": " + (icerik ?? string.Empty));
                // The schema must be a JSON object, or Parse throws.
                return JObject.Parse(icerik);
            }
        }

        /// <summary>SKU başına tek ürün listing'i oluştur/baştan yaz (Listings API v2021-08-01, PUT).</summary>
        public async Task<JObject> ListingGonderAsync(string sku, JObject govde, CancellationToken ct)
        {
            // The seller id and SKU are both escaped as path segments, so SKUs containing "/" or
            // spaces stay in a single segment.
            var yol = "/listings/2021-08-01/items/" + Uri.EscapeDataString(_sellerId) + "/" + Uri.EscapeDataString(sku ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&issueLocale=tr_TR";
            // govde must not be null, because it is serialised here. PUT replaces the listing's
            // whole content.
            var json = await GonderAsync(HttpMethod.Put, yol, govde.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>SKU başına tek ürün listing'i güncelle (Listings API v2021-08-01, PATCH — parçalı güncelleme).</summary>
        public async Task<JObject> ListingYamaAsync(string sku, JObject govde, CancellationToken ct)
        {
            var yol = "/listings/2021-08-01/items/" + Uri.EscapeDataString(_sellerId) + "/" + Uri.EscapeDataString(sku ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&issueLocale=tr_TR";
            // Uses the same path as the PUT, but PATCH changes only the parts given in the body.
            var json = await GonderAsync(new HttpMethod("PATCH"), yol, govde.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>SKU başına tek ürün listing'i sil (Listings API v2021-08-01, DELETE).</summary>
        public async Task<JObject> ListingSilAsync(string sku, CancellationToken ct)
        {
            // DELETE sends no body; the response body is still parsed as JSON.
            var yol = "/listings/2021-08-01/items/" + Uri.EscapeDataString(_sellerId) + "/" + Uri.EscapeDataString(sku ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&issueLocale=tr_TR";
            var json = await GonderAsync(HttpMethod.Delete, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        // ─── Feeds API v2021-06-30 — feed akışı (create document → PUT yükle → create
        //     feed → poll → sonuç indir).

        /// <summary>Feed belgesi oluşturur (contentType verilir, yükleme adresi döner).</summary>
        public async Task<JObject> FeedBelgesiOlusturAsync(CancellationToken ct)
        {
            // This contentType must match the Content-Type later used by FeedBelgesiYukleAsync, so
            // both use the same constant.
            var govde = new JObject { ["contentType"] = FeedIcerikTipi };
            var json = await GonderAsync(HttpMethod.Post, "/feeds/2021-06-30/documents",
                govde.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Belge içeriğini create document'in döndürdüğü adrese ham olarak PUT eder —
        /// kimlik başlığı yok, yalnız Content-Type + ham bytelar.</summary>
        public static async Task FeedBelgesiYukleAsync(string url, byte[] veri, CancellationToken ct)
        {
            // The URL from document creation is used as it is, with no token header; only the
            // content headers go out.
            using (var req = new HttpRequestMessage(HttpMethod.Put, url))
            {
                // Null data uploads an empty body instead of throwing.
                var icerik = new ByteArrayContent(veri ?? new byte[0]);
                // Added without validation so the exact string, including its charset, is sent
                // just as it was declared when the document was created.
                icerik.Headers.TryAddWithoutValidation("Content-Type", FeedIcerikTipi);
                req.Content = icerik;
                using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // The error body is read only on failure, for the exception message.
                        var hata = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        throw new HttpRequestException("Feed belgesi yuklenemedi: HTTP " + (int)resp.StatusCode + " " + hata);
                    }
                }
            }
        }

        /// <summary>Yüklenen belgeyle feed oluştur (feedType=JSON_LISTINGS_FEED + marketplace) —
        /// döndürülen feedId `FeedGetirAsync` için kullanılır.</summary>
        public async Task<string> FeedOlusturAsync(string inputFeedDocumentId, CancellationToken ct)
        {
            // inputFeedDocumentId is the document id returned by FeedBelgesiOlusturAsync, after
            // its content has been uploaded.
            var govde = new JObject
            {
                ["feedType"] = FeedTipiJsonListings,
                ["marketplaceIds"] = new JArray(MarketplaceIdTR),
                ["inputFeedDocumentId"] = inputFeedDocumentId
            };
            var json = await GonderAsync(HttpMethod.Post, "/feeds/2021-06-30/feeds",
                govde.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
            // Returns null if the response has no feedId field.
            return JObject.Parse(json)?["feedId"]?.ToString();
        }

        /// <summary>Feed'in işleme durumu (feedProcessingStatus + resultFeedDocumentId).</summary>
        public async Task<JObject> FeedGetirAsync(string feedId, CancellationToken ct)
        {
            // Callers poll this until the processing status is final, then take
            // resultFeedDocumentId from it.
            var json = await GonderAsync(HttpMethod.Get, "/feeds/2021-06-30/feeds/" + Uri.EscapeDataString(feedId ?? ""),
                null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Feed belgesi meta verisi (url + compressionAlgorithm).</summary>
        public async Task<JObject> FeedBelgesiGetirAsync(string feedDocumentId, CancellationToken ct)
        {
            // The result gives the download url and compressionAlgorithm, which go straight into
            // FeedSonucIndirAsync.
            var json = await GonderAsync(HttpMethod.Get, "/feeds/2021-06-30/documents/" + Uri.EscapeDataString(feedDocumentId ?? ""),
                null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }

        /// <summary>Sonuç belgesinin kimlik başlığı olmadan indirilmesi + isteğe bağlı GZIP çözme
        /// (compressionAlgorithm=GZIP).</summary>
        public static async Task<string> FeedSonucIndirAsync(string url, string compressionAlgorithm, CancellationToken ct)
        {
            // Static and sent without a token header, like the upload.
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                // The content is read as bytes, because it may be gzip data that is not valid text
                // until it is decompressed.
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("Feed sonucu indirilemedi: HTTP " + (int)resp.StatusCode);
                // The match ignores case, so "gzip" also works. Any other value, including null,
                // leaves the bytes unchanged.
                if (string.Equals(compressionAlgorithm, "GZIP", StringComparison.OrdinalIgnoreCase))
                {
                    using (var ms = new MemoryStream(bytes))
                    using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                    using (var outMs = new MemoryStream())
                    {
                        // The whole result is decompressed in memory, so memory use grows with the
                        // size of the result.
                        gz.CopyTo(outMs);
                        bytes = outMs.ToArray();
                    }
                }
                // The result is always decoded as UTF-8, whether or not it was compressed.
                return Encoding.UTF8.GetString(bytes);
            }
        }

        /// <summary>Bir SKU'nun güncel listing verisini getir; `includedData` varsayılanı summaries.</summary>
        public async Task<JObject> ListingGetirAsync(string sku, CancellationToken ct,
            string includedData = "summaries")
        {
            // includedData is added to the query without escaping, so a caller asking for several
            // sets passes them comma-separated, for example "summaries,issues".
            var yol = "/listings/2021-08-01/items/" + Uri.EscapeDataString(_sellerId) + "/" + Uri.EscapeDataString(sku ?? "")
                + "?marketplaceIds=" + MarketplaceIdTR + "&includedData=" + includedData;
            var json = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(json);
        }
    }
}
