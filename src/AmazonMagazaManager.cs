/*
 * Sends POST requests to three fixed central endpoints and returns each raw response body as a
 * string. Every request carries a bearer header built from GlobalSettings.Token. The two instance
 * methods return store lists. The static AccessTokenAlAsync gets one store's access token and
 * caches it by trimmed store id in a process-wide dictionary that all instances share. Later calls
 * with yenile false then return the cached token without a request.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Amazon mağazalarının merkezdeki kaydı: aboneliği süren mağazalar ve mağazanın
    /// SP-API access token'ı (refresh token merkezde tutulur, LWA değişimini merkez yapar).
    /// </summary>
    public sealed class AmazonMagazaManager
    {
        private const string AboneliksizUrl = "https://marketplace-api.example/amazon/amazon_aboneligi_bitmemis_magazalar.php";
        private const string MagazaListesiUrl = "https://panel.example/amazon/fetch_amazon_magaza.php";
        private const string TokenUrl = "https://panel.example/amazon/amazon_access_token.php";

        // Mağaza başına son alınan token; yenile=false iken yeniden kullanılır.
        private static readonly ConcurrentDictionary<string, string> _tokenlar = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The client is supplied by the caller and is never disposed here.
        /// </summary>
        private readonly HttpClient _http;

        public AmazonMagazaManager(HttpClient http)
        {
            _http = http;
        }

        public Task<string> FetchNonExpiredAmazonMagazaDetailsAsync()
        {
            // Passing null json sends the POST with no content at all.
            return PostAsync(_http, AboneliksizUrl, null);
        }

        // Kayıtlı tüm Amazon mağazaları (bağlantı durumu "durum" alanında), abonelik süzgeci olmadan.
        public Task<string> FetchRawAmazonMagazaDetailsAsync()
        {
            return PostAsync(_http, MagazaListesiUrl, null);
        }

        /// <summary>
        /// Null or padded ids are trimmed to one cache key, so " A1 " and "A1" share an entry. A
        /// null id becomes the empty key.
        /// </summary>
        public static async Task<string> AccessTokenAlAsync(HttpClient http, string magazaId, bool yenile = false)
        {
            string id = (magazaId ?? "").Trim();
            // With yenile true the cache is skipped, and the flag is also sent to the server in
            // the request body.
            if (!yenile && _tokenlar.TryGetValue(id, out string eski)) return eski;
            // JObject.Parse throws if the body is not JSON, for example an HTML error page, and
            // that exception reaches the caller.
            JObject yanit = JObject.Parse(await PostAsync(http, TokenUrl, new JObject { ["magaza_id"] = id, ["yenile"] = yenile }.ToString()).ConfigureAwait(false));
            string token = yanit["access_token"]?.ToString();
            // Success needs the success field to be true and a non-blank token; a missing field
            // counts as failure.
            if (yanit["success"]?.Value<bool>() != true || string.IsNullOrWhiteSpace(token))
                throw new Exception("Amazon access token alınamadı: " + (yanit["message"]?.ToString() ?? "bilinmeyen hata"));
            // The cache is written only after a successful response, so a failed refresh leaves
            // any earlier token in place.
            _tokenlar[id] = token;
            return token;
        }

        private static async Task<string> PostAsync(HttpClient http, string url, string json)
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, url))
            {
                istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? "");
                if (json != null) istek.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // The HTTP status is not checked; an error body is returned just like a normal
                // one.
                using (var yanit = await http.SendAsync(istek).ConfigureAwait(false))
                    return await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
