using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Birden fazla Amazon SP client'ı arasında round-robin yük dağıtıcı.
    /// </summary>
    public sealed class AmazonApiHavuzu
    {
        private readonly List<AmazonApiClient> _istemciler;
        /// <summary>
        /// Starts at -1 so the first Increment yields 0 and the first call returns the first
        /// client.
        /// </summary>
        private int _sira = -1;

        private AmazonApiHavuzu(List<AmazonApiClient> istemciler)
        {
            _istemciler = istemciler;
        }

        public int AktifSayisi => _istemciler.Count;

        /// <summary>
        /// Süresi dolmamış Amazon mağazalarını çeker, her biri için token üretir,
        /// GetAuthorization ile doğrular. Geçerli olanlardan oluşan havuz döner;
        /// hiç geçerli bulunamazsa null döner (fallback: tek client).
        /// </summary>
        public static async Task<AmazonApiHavuzu> KurAsync(HttpClient http, CancellationToken ct)
        {
            var istemciler = new List<AmazonApiClient>();

            var magazaManager = new AmazonMagazaManager(http);
            string json = await magazaManager.FetchNonExpiredAmazonMagazaDetailsAsync().ConfigureAwait(false);

            JObject root;
            try { root = JObject.Parse(json); }
            catch { return null; }

            if (root["success"] == null || !root["success"].Value<bool>())
                return null;

            var magazalar = root["magazalar"] as JArray;
            if (magazalar == null) return null;

            foreach (var magaza in magazalar)
            {
                // Checked outside the try, so cancellation propagates instead of being swallowed
                // as a skipped store.
                ct.ThrowIfCancellationRequested();

                string magazaId = magaza["magaza_id"]?.ToString();
                if (string.IsNullOrWhiteSpace(magazaId)) continue;

                try
                {
                    string accessToken = await AmazonMagazaManager
                        .AccessTokenAlAsync(http, magazaId, false)
                        .ConfigureAwait(false);

                    string effectiveMagazaId = magazaId;

                    var aday = new AmazonApiClient(
                        accessToken,
                        magazaId,
                        (innerCt) =>
                            AmazonMagazaManager.AccessTokenAlAsync(http, effectiveMagazaId, true));

                    // Only stores whose credentials pass this check enter the pool.
                    bool gecerli = await aday.KimlikGecerliMiAsync(ct).ConfigureAwait(false);
                    if (gecerli)
                        istemciler.Add(aday);
                }
                catch
                {
                    // token alınamadı veya API hata verdi — bu mağazayı atla
                }
            }

            // Returning null instead of an empty pool guarantees Siradaki never takes a modulo by
            // zero.
            if (istemciler.Count == 0) return null;
            return new AmazonApiHavuzu(istemciler);
        }

        /// <summary>
        /// Round-robin: her çağrı bir sonraki client'ı döner.
        /// Interlocked.Increment ile thread-safe; mod AktifSayisi ile sınırla.
        /// </summary>
        public AmazonApiClient Siradaki()
        {
            int idx = Interlocked.Increment(ref _sira);
            int len = _istemciler.Count;
            // Interlocked.Increment wraps to int.MinValue after int.MaxValue, and C# % keeps the
            // sign, so idx can go negative; e.g. idx -7, len 3: -7 % 3 = -1, +3 = 2, % 3 = 2,
            // always within 0..len-1.
            return _istemciler[((idx % len) + len) % len];
        }
    }
}
