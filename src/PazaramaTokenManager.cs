/*
 * Obtains Pazarama access tokens with the client-credentials grant and keeps them in a
 * process-wide concurrent cache. The cache key joins client id and secret. GetTokenAsync serves a
 * cached token while its stored expiry is still ahead of the current UTC time. Otherwise it posts
 * to the token endpoint, stores the new token with an earlier expiry and returns it. Invalidate
 * deletes an entry so that the next request fetches again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Pazarama access tokens (client credentials), cached per client id and secret until shortly
    /// before they expire. Invalidate drops a token the API refused (401).
    /// </summary>
    public static class PazaramaTokenManager
    {
        private const string TokenUrl = "https://isortagimgiris.pazarama.com/connect/token";
        /// <summary>
        /// One client is shared by all token requests. A request that takes longer than 60 seconds
        /// fails with an exception to the caller.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Each value holds the token and the UTC moment after which it is no longer served from
        /// the cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> _tokenlar =
            new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        public static async Task<string> GetTokenAsync(string clientId, string clientSecret)
        {
            // Id and secret together form the key, so the same id with a changed secret gets its
            // own entry.
            string anahtar = clientId + "|" + clientSecret;
            if (_tokenlar.TryGetValue(anahtar, out var kayit) && kayit.Item2 > DateTime.UtcNow)
                return kayit.Item1;

            using (var req = new HttpRequestMessage(HttpMethod.Post, TokenUrl))
            {
                // Credentials go as HTTP Basic: the Base64 of "id:secret" encoded in UTF-8.
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
                req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "scope", "merchantgatewayapi.fullaccess" }
                });
                using (var res = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    string govde = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A refused request throws with the numeric status and the response body, and
                    // nothing is cached.
                    if (!res.IsSuccessStatusCode)
                        throw new Exception("Pazarama token alınamadı (HTTP " + (int)res.StatusCode + "): " + govde);
                    JToken data = JObject.Parse(govde)["data"];
                    // If "data" is missing, the token is null and the check below throws. So data
                    // is non-null when expiresIn is read.
                    string token = data?["accessToken"]?.ToString();
                    if (string.IsNullOrWhiteSpace(token))
                        throw new Exception("Pazarama token yanıtında accessToken yok: " + govde);
                    // A missing expiresIn falls back to 3600 seconds.
                    int sure = data["expiresIn"]?.Value<int>() ?? 3600;
                    // Expiry is stored 60 seconds early, so expiresIn 3600 is cached for 3540
                    // seconds. With 60 or less the stored expiry is the current time, so this
                    // caller gets the token but the next call fetches again.
                    _tokenlar[anahtar] = Tuple.Create(token, DateTime.UtcNow.AddSeconds(Math.Max(0, sure - 60)));
                    return token;
                }
            }
        }

        /// <summary>
        /// Removes the cached entry for this id and secret pair; nothing happens if none exists.
        /// </summary>
        public static void Invalidate(string clientId, string clientSecret)
        {
            _tokenlar.TryRemove(clientId + "|" + clientSecret, out _);
        }
    }
}
