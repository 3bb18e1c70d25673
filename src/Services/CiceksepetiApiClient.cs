/*
 * Wraps a marketplace REST API at a fixed base address. Each public method builds a path and an
 * optional compact JSON body, then sends it on one HttpClient shared by every instance and parses
 * the reply with Newtonsoft. All calls go through Istek, which adds the headers, and GonderAsync,
 * which throws on a non-success status. KimlikGecerliMiAsync is the exception: it sends directly
 * and reads only the status. The API key and seller id are fixed once the constructor has run.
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

    public sealed class CiceksepetiApiClient
    {
        /// <summary>
        /// Static and created once per type, so the 100-second timeout and the TLS setting in
        /// OlusturHttp apply to every call from every instance.
        /// </summary>
        private static readonly HttpClient _http = OlusturHttp();

        private static HttpClient OlusturHttp()
        {
            // ServicePointManager.SecurityProtocol is process-wide; the OR adds TLS 1.2 only when
            // it is missing and keeps any protocols already enabled.
            if ((System.Net.ServicePointManager.SecurityProtocol & System.Net.SecurityProtocolType.Tls12) == 0)
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(100)
            };
        }

        /// <summary>
        /// Paths are concatenated straight onto this, so each path passed to Istek must begin with
        /// "/".
        /// </summary>
        public const string TabanAdres = "https://apis.ciceksepeti.com/api/v1";

        private readonly string _apiKey;
        private readonly string _saticiId;

        /// <summary>
        /// A blank or null key throws ArgumentException; a null seller id is stored as an empty
        /// string.
        /// </summary>
        public CiceksepetiApiClient(string apiKey, string saticiId)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("CicekSepeti API Key bos olamaz.");

            _apiKey = apiKey.Trim();
            _saticiId = (saticiId ?? string.Empty).Trim();
        }
        public string SaticiId { get { return _saticiId; } }

        /// <summary>
        /// When the seller id is blank the user-agent header falls back to the fixed "PazarApi". A
        /// null body leaves the request without content, which is how the GET calls are sent.
        /// </summary>
        private HttpRequestMessage Istek(HttpMethod metod, string yol, string govde = null)
        {
            var istek = new HttpRequestMessage(metod, TabanAdres + yol);
            istek.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
            if (!string.IsNullOrWhiteSpace(_saticiId))
                istek.Headers.TryAddWithoutValidation("user-agent", _saticiId);
            else
                istek.Headers.TryAddWithoutValidation("user-agent", "PazarApi");
            if (govde != null)
                istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            return istek;
        }

        /// <summary>
        /// The body is read before the status is checked so the thrown HttpRequestException carries
        /// the server's text, numeric status and path. A null body is returned as an empty string.
        /// </summary>
        private async Task<string> GonderAsync(HttpMethod metod, string yol, string govde, CancellationToken ct)
        {
            using (var req = Istek(metod, yol, govde))
            using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException("CicekSepeti API " + (int)resp.StatusCode + " (" + yol + "): " + (txt ?? string.Empty));
                return txt ?? string.Empty;
            }
        }
        /// <summary>
        /// ResponseHeadersRead avoids buffering the category list. A rejected key, a network
        /// failure and a cancellation all end in false rather than an exception.
        /// </summary>
        public async Task<bool> KimlikGecerliMiAsync(CancellationToken ct)
        {
            try
            {
                using (var req = Istek(HttpMethod.Get, "/Categories"))
                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Three reply shapes are tried in order: a bare array, an object with a "categories"
        /// array, then one with a "data" array. Any other shape throws with at most the first 200
        /// characters of the reply.
        /// </summary>
        public async Task<JArray> KategoriAgaciAsync(CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/Categories", null, ct).ConfigureAwait(false);
            var kok = JToken.Parse(txt);
            if (kok is JArray) return (JArray)kok;
            var cats = kok["categories"] as JArray;
            if (cats != null) return cats;
            var data = kok["data"] as JArray;
            if (data != null) return data;
            throw new Exception("CicekSepeti kategori yaniti beklenen bicimde degil: " + txt.Substring(0, Math.Min(200, txt.Length)));
        }

        public async Task<JObject> KategoriOzellikleriAsync(long categoryId, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get, "/Categories/" + categoryId + "/attributes", null, ct)
                .ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// The array is wrapped as {"products": [...]} and POSTed; UrunGuncelleAsync sends the same
        /// wrapper with PUT.
        /// </summary>
        public async Task<JObject> UrunYukleAsync(JArray products, CancellationToken ct)
        {
            var govde = new JObject { ["products"] = products };
            var txt = await GonderAsync(HttpMethod.Post, "/Products",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        public async Task<JObject> UrunGuncelleAsync(JArray products, CancellationToken ct)
        {
            var govde = new JObject { ["products"] = products };
            var txt = await GonderAsync(HttpMethod.Put, "/Products",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// Here the wrapper key is "items", not "products".
        /// </summary>
        public async Task<JObject> StokFiyatGuncelleAsync(JArray items, CancellationToken ct)
        {
            var govde = new JObject { ["items"] = items };
            var txt = await GonderAsync(HttpMethod.Put, "/Products/price-and-stock",
                govde.ToString(Formatting.None), ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        /// <summary>
        /// A null id becomes an empty string, so the path then ends in "batch-status/".
        /// </summary>
        public async Task<JObject> BatchDurumAsync(string batchId, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get,
                "/Products/batch-status/" + Uri.EscapeDataString(batchId ?? ""), null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }
        /// <summary>
        /// Only the first page of at most 20 matches is requested.
        /// </summary>
        public async Task<JObject> StokKoduylaAraAsync(string stockCode, CancellationToken ct)
        {
            var txt = await GonderAsync(HttpMethod.Get,
                "/Products?StockCode=" + Uri.EscapeDataString(stockCode ?? "") + "&Page=1&PageSize=20",
                null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

        public async Task<JObject> UrunleriListeleAsync(int page, int pageSize, CancellationToken ct)
        {
            // Values above 60 are clamped, so 100 becomes 60; zero, negative values and page are
            // passed through unchanged.
            if (pageSize > 60) pageSize = 60; // belge ust limiti
            var txt = await GonderAsync(HttpMethod.Get,
                "/Products?Page=" + page + "&PageSize=" + pageSize, null, ct).ConfigureAwait(false);
            return JObject.Parse(txt);
        }

    }
}
