/*
 * Wraps a second marketplace REST API whose API key and secret are combined once into a Base64
 * token and sent as the X-API-KEY header on each request. Every request goes through Istek and
 * GonderAsync on a static HttpClient shared by all instances, except the KimlikGecerliMiAsync
 * probe, which sends directly and reads only the status. Category, brand and cargo calls need only
 * the token. The other calls place the vendor id in the path and call VendorIdGerekli first, so a
 * blank id fails before any request is sent. List replies are read leniently and fall back to an
 * empty array, while other replies are returned as parsed JSON.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class IdefixApiClient
    {
        /// <summary>
        /// Shared by all instances; unlike the other client, its factory leaves ServicePointManager
        /// protocols untouched.
        /// </summary>
        private static readonly HttpClient _http = OlusturHttp();

        private static HttpClient OlusturHttp()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(100)
            };
        }

        public const string TabanAdres = "https://merchantapi.idefix.com";

        private readonly string _vendorToken;
        private readonly string _vendorId;

        /// <summary>
        /// Both key and secret must be non-blank. Only the derived token is kept, not the raw key
        /// or secret. The vendor id may be empty here and is checked later, call by call.
        /// </summary>
        public IdefixApiClient(string apiKey, string apiSecret, string vendorId)
        {

            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
                throw new ArgumentException("Idefix API Key / Secret bos olamaz.");

            _vendorToken = TokenUret(apiKey, apiSecret);
            _vendorId = (vendorId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Both parts are trimmed, null counts as empty, and they are joined with a colon and
        /// Base64-encoded from UTF-8. For example, key "a" and secret "b" give "a:b", whose bytes
        /// 0x61 0x3A 0x62 encode to "YTpi". It is public and static, so a token can be computed
        /// without an instance.
        /// </summary>
        public static string TokenUret(string apiKey, string apiSecret)
        {
            return Convert.ToBase64String(
                Encoding.UTF8.GetBytes((apiKey ?? "").Trim() + ":" + (apiSecret ?? "").Trim()));
        }

        public string VendorId { get { return _vendorId; } }

        /// <summary>
        /// The token is the only header added; a null body leaves the request without content.
        /// </summary>
        private HttpRequestMessage Istek(HttpMethod metod, string yol, string govde = null)
        {
            var istek = new HttpRequestMessage(metod, TabanAdres + yol);
            istek.Headers.TryAddWithoutValidation("X-API-KEY", _vendorToken);
            if (govde != null)
                istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            return istek;
        }

        /// <summary>
        /// Reads the body before checking the status so the HttpRequestException message includes
        /// the server's reply and the path; a null body is returned as an empty string.
        /// </summary>
        private async Task<string> GonderAsync(HttpMethod metod, string yol, string govde, CancellationToken ct)
        {
            using (var req = Istek(metod, yol, govde))
            using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("Idefix API " + (int)resp.StatusCode + " (" + yol + "): " + (txt ?? string.Empty));
                return txt ?? string.Empty;
            }
        }

        /// <summary>
        /// Any exception, including cancellation, turns into false, so an unreachable host and a
        /// rejected token look the same.
        /// </summary>
        public async Task<bool> KimlikGecerliMiAsync(CancellationToken ct)
        {
            try
            {
                using (var req = Istek(HttpMethod.Get, "/pim/product-category"))
                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts a bare array or an object with a "data" array; anything else throws with at most
        /// 200 characters of the reply.
        /// </summary>
        public async Task<JArray> KategoriAgaciAsync(CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/pim/product-category", null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            if (kok is JArray) return (JArray)kok;
            var data = kok["data"] as JArray;
            if (data != null) return data;
            throw new Exception("Idefix kategori yaniti beklenen bicimde degil: " + txt.Substring(0, Math.Min(200, txt.Length)));
        }

        public async Task<JObject> KategoriOzellikleriAsync(long categoryId, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/pim/category-attribute/" + categoryId, null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// page and size are sent unchecked. Unlike KategoriAgaciAsync, an unrecognised shape
        /// yields an empty array instead of throwing; "content" is preferred over "data".
        /// </summary>
        public async Task<JArray> MarkaListesiAsync(int sayfa, int boyut, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/pim/brand?page=" + sayfa + "&size=" + boyut, null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            if (kok is JArray) return (JArray)kok;
            return (kok["content"] as JArray) ?? (kok["data"] as JArray) ?? new JArray();
        }

        /// <summary>
        /// A single object that has an "id" is wrapped in a one-element array, so callers always
        /// get an array, and an empty array when nothing matches.
        /// </summary>
        public async Task<JArray> MarkaAraAsync(string ad, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get,
                "/pim/brand/search-by-name?title=" + Uri.EscapeDataString(ad ?? ""), null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            if (kok is JArray) return (JArray)kok;
            if (kok is JObject && kok["id"] != null) return new JArray(kok); // tek sonuc donuldu
            return (kok["content"] as JArray) ?? (kok["data"] as JArray) ?? new JArray();
        }

        /// <summary>
        /// The "as" binds before "??", so a bare array is returned as is, then a "data" array, else
        /// an empty array.
        /// </summary>
        public async Task<JArray> KargoFirmalariAsync(CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/pim/cargo-company", null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            return kok as JArray ?? (kok["data"] as JArray) ?? new JArray();
        }

        public async Task<JArray> AdresListesiAsync(CancellationToken ct)
        {
            // The vendor id is inserted into the path as stored, without escaping.
            VendorIdGerekli();
            var txt = await GonderAsync(HttpMethod.Get,
                "/pim/vendor/" + _vendorId + "/address", null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            return kok as JArray ?? (kok["data"] as JArray) ?? new JArray();
        }

        /// <summary>
        /// POSTs {"products": [...]} to the vendor's pool create endpoint.
        /// </summary>
        public async Task<JObject> UrunOlusturAsync(JArray products, CancellationToken ct)
        {
            VendorIdGerekli();
            var govde = new JObject { ["products"] = products };
            var txt = await GonderAsync(HttpMethod.Post,
                "/pim/pool/" + _vendorId + "/create",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        public async Task<JObject> BatchDurumAsync(string batchRequestId, CancellationToken ct)
        {
            // A null batch id is sent as an empty path segment after escaping.
            VendorIdGerekli();
            var txt = await GonderAsync(HttpMethod.Get,
                "/pim/pool/" + _vendorId + "/batch-result/" + Uri.EscapeDataString(batchRequestId ?? ""),
                null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// state and barcode are added only when non-blank and are escaped. For example, page 1,
        /// limit 50 and barcode "X 1" give ".../list?page=1&amp;limit=50&amp;barcode=X%201".
        /// </summary>
        public async Task<JObject> UrunlerimAsync(int page, int limit, string state, string barcode, CancellationToken ct)
        {
            VendorIdGerekli();
            var yol = "/pim/pool/" + _vendorId + "/list?page=" + page + "&limit=" + limit;
            if (!string.IsNullOrWhiteSpace(state)) yol += "&state=" + Uri.EscapeDataString(state);
            if (!string.IsNullOrWhiteSpace(barcode)) yol += "&barcode=" + Uri.EscapeDataString(barcode);
            var txt = await GonderAsync(HttpMethod.Get, yol, null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// Returns JToken rather than JObject, so the caller must handle an array or an object
        /// reply.
        /// </summary>
        public async Task<JToken> EnvanterListesiAsync(int page, int limit, CancellationToken ct)
        {
            VendorIdGerekli();
            var txt = await GonderAsync(HttpMethod.Get,
                "/pim/catalog/" + _vendorId + "/inventory/list?page=" + page + "&limit=" + limit, null, ct).ConfigureAwait(false);
            return JToken.Parse(txt);
        }

        public async Task<JObject> HizliEklemeSonucAsync(string batchRequestId, CancellationToken ct)
        {
            VendorIdGerekli();
            var txt = await GonderAsync(HttpMethod.Get,
                "/pim/catalog/" + _vendorId + "/fast-listing-result/" + Uri.EscapeDataString(batchRequestId ?? ""),
                null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        public async Task<JObject> EslesmeOnaylaAsync(System.Collections.Generic.IEnumerable<string> barkodlar, CancellationToken ct)
        {
            // Thin wrapper whose only difference from EslesmeReddetAsync is the endpoint suffix.
            return await EslesmeKararAsync("approve-item", barkodlar, ct).ConfigureAwait(false);
        }

        public async Task<JObject> EslesmeReddetAsync(System.Collections.Generic.IEnumerable<string> barkodlar, CancellationToken ct)
        {
            return await EslesmeKararAsync("decline-item", barkodlar, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Blank and null barcodes are dropped and the rest are trimmed. For example, [" A1 ", "",
        /// null] gives {"items":[{"barcode":"A1"}]}. A null collection still sends a request with
        /// an empty items array.
        /// </summary>
        private async Task<JObject> EslesmeKararAsync(string uc,
            System.Collections.Generic.IEnumerable<string> barkodlar, CancellationToken ct)
        {
            VendorIdGerekli();
            var items = new JArray();
            if (barkodlar != null)
                foreach (var b in barkodlar)
                    if (!string.IsNullOrWhiteSpace(b))
                        items.Add(new JObject { ["barcode"] = b.Trim() });

            var govde = new JObject { ["items"] = items };
            var txt = await GonderAsync(HttpMethod.Post,
                "/pim/pool/" + _vendorId + "/" + uc,
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// Results are fetched separately by batch request id through HizliEklemeSonucAsync under
        /// the same catalog path.
        /// </summary>
        public async Task<JObject> HizliUrunEkleAsync(JArray items, CancellationToken ct)
        {
            VendorIdGerekli();
            var govde = new JObject { ["items"] = items };
            var txt = await GonderAsync(HttpMethod.Post,
                "/pim/catalog/" + _vendorId + "/fast-listing",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// Uses POST to inventory-upload, with the items array wrapped under "items".
        /// </summary>
        public async Task<JObject> StokFiyatGonderAsync(JArray items, CancellationToken ct)
        {
            VendorIdGerekli();
            var govde = new JObject { ["items"] = items };
            var txt = await GonderAsync(HttpMethod.Post,
                "/pim/catalog/" + _vendorId + "/inventory-upload",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// Called first by every vendor-scoped method, so a blank id throws
        /// InvalidOperationException before any network call.
        /// </summary>
        private void VendorIdGerekli()
        {
            if (string.IsNullOrWhiteSpace(_vendorId))
                throw new InvalidOperationException("Bu islem icin Idefix Satici ID (vendorId) gerekli ama bos.");
        }
    }
}
