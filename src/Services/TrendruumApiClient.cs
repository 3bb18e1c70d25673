/*
 * Wraps the Trendruum seller integration HTTP API. Every request goes through GonderAsync, which
 * checks the path against the fixed base and attaches a bearer token from TokenAlAsync. It then
 * sends through GonderHamAsync, retrying once after a 401 and up to three times after a 429.
 * Whenever a response arrives, GonderHamAsync turns its body into a JObject envelope with data,
 * meta and an added __http code, even for HTTP errors or HTML, so callers judge failures with
 * BasariliMi, HttpKodu and HataMesaji. Read helpers go through OkuAsync, which throws on a failed
 * envelope, while the bulk write methods return the envelope as is. Tokens are cached in a static
 * dictionary per Client ID shared by all instances, and a semaphore lets only one login run at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Trendruum satıcı entegrasyonu için doğrudan HTTP istemcisi.
    /// <para>
    /// Base: https://api.trendruum.com/api/v1/integration
    /// Auth: POST /auth/login ile token alınır, Bearer olarak kullanılır.
    /// Sarmalama: data / meta / errors. HTTP hatası gelse bile gövde çözülür.
    /// </para>
    /// </summary>
    public sealed class TrendruumApiClient
    {
        /// <summary>
        /// Base that every request path is appended to; AdresOlustur rejects any built URL that
        /// does not stay under it.
        /// </summary>
        public const string TabanAdres = "https://api.trendruum.com/api/v1/integration";
        /// <summary>
        /// Sent as User-Agent on every request and quoted in the 403 message so the rejected
        /// request can be reported together with it.
        /// </summary>
        public const string KullaniciAjani = "NormeRex/2.3";
        /// <summary>
        /// Item cap for one bulk-create request; UrunListesiAsync also uses it as the largest page
        /// size.
        /// </summary>
        public const int TopluOlusturmaSiniri = 100;
        /// <summary>
        /// Row cap shared by the full, stock and price bulk updates, enforced by TemizKopya before
        /// any token is requested.
        /// </summary>
        public const int TopluGuncellemeSiniri = 1000;

        // 429 yanıtında en fazla bu kadar beklenir; daha uzun bekleme istenirse yanıt olduğu gibi döner.
        private static readonly TimeSpan En429Bekleme = TimeSpan.FromSeconds(120);

        // expires_in gelmezse varsayılan token süresi: 365 gün (31 536 000 sn).
        private const long VarsayilanTokenSuresi = 31536000;
        /// <summary>
        /// Compared case-insensitively against the built URL's host in AdresOlustur.
        /// </summary>
        private const string TabanHost = "api.trendruum.com";
        /// <summary>
        /// Ends with a slash, so the prefix check also requires a segment boundary after
        /// "integration".
        /// </summary>
        private const string TabanYol = "/api/v1/integration/";
        /// <summary>
        /// Counted separately in GonderAsync and in GirisIstegiAsync, so a login made during a
        /// request can add its own three waits.
        /// </summary>
        private const int En429Deneme = 3;

        // Sayfalama döngülerinin üst sınırları.
        private const int EnFazlaKategoriSayfasi = 50;
        /// <summary>
        /// Together with the page sizes used (5000 categories, 1000 values per page), these caps
        /// bound how long the paging loops can run; reaching a cap throws instead of returning a
        /// partial list.
        /// </summary>
        private const int EnFazlaDegerSayfasi = 500;

        // Düzleştirmede üzerine yazılmayan zarf anahtarları.
        private static readonly HashSet<string> _zarfAlanlari = new HashSet<string>(StringComparer.Ordinal)
        {
            "meta", "data", "__http"
        };

        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Hex SHA-256 of the trimmed secret, stored with each token so a token obtained with
        /// another secret for the same Client ID is not reused.
        /// </summary>
        private readonly string _sirOzeti;

        // ----- HTTP -----
        private static HttpClient OlusturHttp()
        {
            // OR-ing adds TLS 1.2 to the process-wide ServicePointManager setting without removing
            // protocols already enabled; it runs when the static client below is created.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // When this 100-second timeout fires, HttpClient raises a TaskCanceledException, which
            // GonderHamAsync reports as a timeout.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>
        /// One HttpClient shared by every instance and thread; all per-request headers go on each
        /// HttpRequestMessage, never on the client itself.
        /// </summary>
        private static readonly HttpClient _http = OlusturHttp();

        // Aynı Client ID'nin eşzamanlı akışları tek token kaydını paylaşır.
        private static readonly ConcurrentDictionary<string, TokenKaydi> _tokenlar =
            new ConcurrentDictionary<string, TokenKaydi>(StringComparer.Ordinal);

        /// <summary>
        /// Accepts 1 to 64 ASCII letters, digits, underscores or hyphens; the \A and \z anchors
        /// make a trailing newline fail too. For example "ab_12" passes and "ab 12" does not.
        /// </summary>
        private static readonly Regex _kimlikDeseni =
            new Regex(@"\A[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Tried in this order by SaticiKimliginiBul. Explicit seller fields come before the
        /// generic id and _id, so the account's own id is used only when no seller field yields a
        /// valid value.
        /// </summary>
        private static readonly string[][] _saticiKimligiYollari =
        {
            new[] { "seller_id" },
            new[] { "seller", "id" },
            new[] { "seller", "_id" },
            new[] { "user", "seller_id" },
            new[] { "user", "seller", "id" },
            new[] { "user", "seller", "_id" },
            new[] { "id" },
            new[] { "_id" }
        };

        /// <summary>
        /// Immutable result of one login. TokenKaydi replaces whole instances, so a reader never
        /// pairs one token with another token's expiry or secret digest.
        /// </summary>
        private sealed class TokenBilgisi
        {
            public readonly string Token;
            /// <summary>
            /// Already shortened by the safety margin computed in GirisIstegiAsync.
            /// </summary>
            public readonly DateTime BitisUtc;
            public readonly string SirOzeti;

            public TokenBilgisi(string token, DateTime bitisUtc, string sirOzeti)
            {
                Token = token;
                BitisUtc = bitisUtc;
                SirOzeti = sirOzeti;
            }
        }

        /// <summary>
        /// One per Client ID. Kapi lets only one login run at a time, and Bilgi is volatile so the
        /// lock-free read in TokenAlAsync sees the most recently published token.
        /// </summary>
        private sealed class TokenKaydi
        {
            public readonly SemaphoreSlim Kapi = new SemaphoreSlim(1, 1);
            public volatile TokenBilgisi Bilgi;
        }

        /// <summary>
        /// Raw outcome of one send: status code, envelope built from the body, the Retry-After wait
        /// (filled only for 429) and the CF-RAY header quoted in 403 messages.
        /// </summary>
        private sealed class HttpSonucu
        {
            public int Kod;
            public JObject Zarf;
            public TimeSpan? Bekleme;
            public string CfRay;
        }

        public TrendruumApiClient(string clientId, string clientSecret)
        {
            // Whitespace-only values are rejected as well; both values are stored trimmed, and the
            // digest is computed from the trimmed secret.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
                throw new ArgumentException("Trendruum Client ID / Client Secret boş olamaz.");
            _clientId = clientId.Trim();
            _clientSecret = clientSecret.Trim();
            // Paylaşılan token kaydının hangi sırla alındığını ayırt etmek için sırrın özeti tutulur.
            _sirOzeti = SirOzetiHesapla(_clientSecret);
        }

        // client_secret dışarı verilmez; yalnız ID döner.
        public string ClientId { get { return _clientId; } }

        // ----- Genel okuma / yazma -----
        public Task<JObject> GetAsync(string yol, CancellationToken ct = default(CancellationToken))
        { return GonderAsync(HttpMethod.Get, yol, null, false, ct); }
        /// <summary>
        /// Like GetAsync, these generic helpers return the envelope without checking it, so callers
        /// must test BasariliMi. Post, Put and Delete pass yazma = true, so a transport failure
        /// warns that the write may already have taken effect.
        /// </summary>
        public Task<JObject> PostAsync(string yol, JToken govde, CancellationToken ct = default(CancellationToken))
        { return GonderAsync(HttpMethod.Post, yol, govde, true, ct); }
        public Task<JObject> PutAsync(string yol, JToken govde, CancellationToken ct = default(CancellationToken))
        { return GonderAsync(HttpMethod.Put, yol, govde, true, ct); }
        public Task<JObject> DeleteAsync(string yol, JToken govde = null, CancellationToken ct = default(CancellationToken))
        { return GonderAsync(HttpMethod.Delete, yol, govde, true, ct); }

        /// <summary>Client ID ve Client Secret ile token alır. Hatada mesajı çözüp fırlatır.</summary>
        public async Task GirisDogrulaAsync(CancellationToken ct = default(CancellationToken))
        {
            // zorla = true logs in even when a cached token is still valid, unless another caller
            // replaced the token while this one waited for the lock. A rejected login throws with
            // the decoded server message.
            await TokenAlAsync(true, null, ct).ConfigureAwait(false);
        }

        /// <summary>Kimlik bilgilerini doğrular; geçersiz kimlikte <c>false</c> döndürür.</summary>
        public async Task<bool> KimlikGecerliMiAsync(CancellationToken ct = default(CancellationToken))
        {
            // Any exception maps to false, including network failures, timeouts and cancellation,
            // not only rejected credentials.
            try { await MeAsync(ct).ConfigureAwait(false); return true; }
            catch { return false; }
        }

        /// <summary>GET /auth/me — satıcı hesap özeti.</summary>
        public async Task<JObject> MeAsync(CancellationToken ct = default(CancellationToken))
        {
            // OkuAsync throws on a failed envelope; Duzlestir then copies fields from data to the
            // top level so callers can read them directly.
            return Duzlestir(await OkuAsync("/auth/me", ct).ConfigureAwait(false));
        }

        /// <summary>
        /// Kimlik eşleşmesinde kullanılan satıcı kimliği. Birkaç bilinen alan denenir; hiçbiri yoksa
        /// istek başarılı olsa bile istisna fırlatılır.
        /// </summary>
        public async Task<string> SaticiKimligiAsync(CancellationToken ct = default(CancellationToken))
        {
            JObject me = await MeAsync(ct).ConfigureAwait(false);
            // MeAsync has already copied data's fields to the root, so some fields appear twice;
            // SaticiKimliginiBul still searches data first.
            string ad = SaticiKimliginiBul(me);
            // The code passed is that of the successful /auth/me call (2xx, or 0 if absent), which
            // keeps this case distinct from transport failures, which use code 0 with an inner
            // exception.
            if (ad == null)
                throw new TrendruumApiException(
                    "Trendruum giriş bilgileri kabul edildi, ancak /auth/me yanıtında satıcı kimliği bulunamadı. " +
                    "Mağaza eklenmedi; bu durumu NormeRex destek ekibine bildirin.", HttpKodu(me), null);
            return ad;
        }

        /// <summary>
        /// <c>/auth/me</c> gövdesinden satıcı kimliğini çıkarır; yoksa <c>null</c>. Birkaç bilinen şekli dener ve
        /// sarmalanmamış yanıtı da kabul eder; gövde <c>"data"</c> altındaysa iç nesne ilk sırada taranır.
        /// </summary>
        public static string SaticiKimliginiBul(JObject zarf)
        {
            // A null envelope yields null without throwing.
            if (zarf == null)
                return null;
            // Every path is tried on data before any on the root. For example {data:{id:7},
            // seller_id:"s1"} returns "7", because data's id is reached before the root's
            // seller_id.
            List<JObject> kokler = new List<JObject>();
            JObject data = zarf["data"] as JObject;
            if (data != null)
                kokler.Add(data);
            kokler.Add(zarf);

            foreach (JObject kok in kokler)
            {
                foreach (string[] yol in _saticiKimligiYollari)
                {
                    // KimlikMetni returns null for malformed values, so a bad field falls through
                    // to the next path instead of ending the search.
                    string deger = KimlikMetni(Yol(kok, yol));
                    if (deger != null)
                        return deger;
                }
            }
            return null;
        }

        /// <summary>
        /// Kategori ağacı. Tüm sayfalar birleştirilir; liste eksik ya da sınırdan uzun gelirse istisna fırlatılır.
        /// </summary>
        public async Task<JArray> KategoriAgaciAsync(CancellationToken ct = default(CancellationToken))
        {
            // The first page's array becomes the accumulator; later pages are moved into it.
            JArray tum = null;
            int sayfa = 1;
            // sonSayfa starts at 1, so a response without pagination ends after the first page.
            // toplam = -1 skips the completeness check when no total is reported.
            int sonSayfa = 1;
            long toplam = -1;
            do
            {
                JObject zarf = await OkuAsync("/categories?limit=5000&page=" + sayfa, ct).ConfigureAwait(false);
                JArray dizi = zarf["data"] as JArray;
                if (dizi == null)
                    throw new TrendruumApiException("Trendruum kategori yanıtı beklenen biçimde değil.", HttpKodu(zarf), null);
                // ToList takes a snapshot because Remove changes the page array while the loop is
                // moving its items.
                if (tum == null)
                    tum = dizi;
                else
                    foreach (JToken oge in dizi.ToList())
                    {
                        oge.Remove();      // aynı token'ı aynı anda iki dizide tutma
                        tum.Add(oge);
                    }

                // Pagination is accepted either at the root or under meta.
                JObject pg = zarf["pagination"] as JObject ?? Yol(zarf, "meta", "pagination") as JObject;
                if (pg != null)
                {
                    // Uzun keeps the previous value when the field is missing or unparsable, and
                    // it also accepts numeric strings such as "3".
                    sonSayfa = (int)Uzun(pg["last_page"], sonSayfa);
                    toplam = Uzun(pg["total"], toplam);
                }

                // Example: with last_page 3, pages 1, 2 and 3 are requested and the loop breaks
                // after page 3. An empty page stops the loop earlier.
                if (dizi.Count == 0 || sayfa >= sonSayfa)
                    break;
            } while (++sayfa <= EnFazlaKategoriSayfasi);

            // Only reached when page 50 finished without a stop condition, so ++sayfa made it 51.
            // A loop that stops exactly on page 50 leaves sayfa at 50 and does not throw.
            if (sayfa > EnFazlaKategoriSayfasi)
                throw new TrendruumApiException(
                    "Trendruum kategori ağacı beklenenden fazla sayfa döndürdü; liste yarım kalmasın diye işlem durduruldu.",
                    0, null);

            // Example: total 120 with 118 merged items throws "(118/120)". Receiving more items
            // than the total passes.
            if (toplam >= 0 && tum.Count < toplam)
                throw new TrendruumApiException(
                    "Trendruum kategori ağacı eksik geldi (" + tum.Count + "/" + toplam + "); liste yarım kalmasın diye işlem durduruldu.",
                    0, null);
            return tum;
        }

        /// <summary>Seçili kategorinin şeması.</summary>
        public async Task<JObject> KategoriSemasiAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            // Segment escapes the id, so "a/b" is sent as the single segment "a%2Fb".
            return Duzlestir(await OkuAsync("/categories/" + Segment(id), ct).ConfigureAwait(false));
        }

        /// <summary>Seçili kategorinin özellikleri.</summary>
        public async Task<JObject> KategoriOzellikleriAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            return Duzlestir(await OkuAsync("/categories/" + Segment(id) + "/attributes", ct).ConfigureAwait(false));
        }

        /// <summary>
        /// Bir özelliğin değerleri (ör. Marka). Tüm sayfalar birleştirilir; isteğe bağlı arama metniyle süzülür.
        /// </summary>
        public async Task<JArray> OzellikDegerleriAsync(string kategoriId, string ozellikIdVeyaSlug,
                                                        string ara = null, CancellationToken ct = default(CancellationToken))
        {
            // The search text is trimmed and escaped; size asks for 1000 values per page.
            string taban = "/categories/" + Segment(kategoriId) + "/attributes/" + Segment(ozellikIdVeyaSlug) + "/values?size=1000";
            if (!string.IsNullOrWhiteSpace(ara))
                taban += "&search=" + Uri.EscapeDataString(ara.Trim());

            JArray tum = new JArray();
            int sayfa = 1;
            int toplamSayfa = 1;
            long toplam = -1;
            do
            {
                JObject zarf = await OkuAsync(taban + "&page=" + sayfa, ct).ConfigureAwait(false);
                JObject data = zarf["data"] as JObject;
                // Values are read from data.values, or from data itself when it is a plain array.
                JArray dizi = (data != null ? data["values"] as JArray : null) ?? zarf["data"] as JArray;
                if (dizi == null)
                    throw new TrendruumApiException("Trendruum özellik değerleri yanıtı beklenen biçimde değil (" + ozellikIdVeyaSlug + ").", HttpKodu(zarf), null);
                // Counted before the move, because the loop below empties dizi.
                int alinan = dizi.Count;
                foreach (JToken oge in dizi.ToList())
                {
                    oge.Remove();
                    tum.Add(oge);
                }
                if (data != null)
                {
                    // total_pages and total are read only when data is an object, so a plain-array
                    // response stops after the first page with toplamSayfa still 1.
                    toplamSayfa = (int)Uzun(data["total_pages"], toplamSayfa);
                    toplam = Uzun(data["total"], toplam);
                }

                if (alinan == 0 || sayfa >= toplamSayfa)
                    break;
            } while (++sayfa <= EnFazlaDegerSayfasi);

            // As in KategoriAgaciAsync, only finishing page 500 without a stop condition leaves
            // sayfa at 501.
            if (sayfa > EnFazlaDegerSayfasi)
                throw new TrendruumApiException(
                    "Trendruum özellik değerleri beklenenden fazla sayfa döndürdü (" + ozellikIdVeyaSlug + "); liste yarım kalmasın diye işlem durduruldu.",
                    0, null);

            // Incomplete merges throw with the attribute id and the counts, e.g. "Marka:
            // 990/1000".
            if (toplam >= 0 && tum.Count < toplam)
                throw new TrendruumApiException(
                    "Trendruum özellik değerleri eksik geldi (" + ozellikIdVeyaSlug + ": " + tum.Count + "/" + toplam + "); liste yarım kalmasın diye işlem durduruldu.",
                    0, null);
            return tum;
        }

        /// <summary>Marka adıyla arar. En fazla 100 sonuç.</summary>
        public async Task<JArray> MarkaAraAsync(string metin, CancellationToken ct = default(CancellationToken))
        {
            // Blank search text returns an empty array without sending a request.
            if (string.IsNullOrWhiteSpace(metin))
                return new JArray();
            JObject zarf = await OkuAsync("/brands?search=" + Uri.EscapeDataString(metin.Trim()) + "&limit=100", ct).ConfigureAwait(false);
            // Accepts data as an array or a nested data.data array.
            JArray dizi = zarf["data"] as JArray ?? (Yol(zarf, "data", "data") as JArray);
            if (dizi == null)
                throw new TrendruumApiException("Trendruum marka yanıtı beklenen biçimde değil.", HttpKodu(zarf), null);
            return dizi;
        }

        /// <summary>
        /// Toplu ürün oluştur: POST /api/v1/integration/products/bulk. Max 100/istek.
        /// </summary>
        public async Task<JObject> TopluUrunOlusturAsync(JArray urunler, CancellationToken ct = default(CancellationToken))
        {
            // TemizKopya throws ArgumentException for a null or empty list, more than 100 items or
            // non-object items, before any token is requested; the caller's array is left
            // unchanged.
            JArray temiz = TemizKopya(urunler, TopluOlusturmaSiniri, "ürün", false);
            JObject govde = new JObject { ["products"] = temiz };
            // GonderAsync is used instead of OkuAsync, so a failed envelope is returned rather
            // than thrown; callers check BasariliMi and HataMesaji.
            return Duzlestir(await GonderAsync(HttpMethod.Post, "/products/bulk", govde, true, ct).ConfigureAwait(false));
        }

        /// <summary>Toplu istek sonucunu sorgular.</summary>
        public async Task<JObject> TopluIstekSonucuAsync(string batchRequestId, CancellationToken ct = default(CancellationToken))
        {
            // Also returns error envelopes rather than throwing, since it bypasses OkuAsync.
            return Duzlestir(await GonderAsync(HttpMethod.Get,
                "/products/batch-requests/" + Segment(batchRequestId), null, false, ct).ConfigureAwait(false));
        }

        /// <summary>Tam ürün toplu güncelleme: POST /products/bulk-update. Max 1000.</summary>
        public async Task<JObject> TopluGuncelleAsync(JArray satirlar, CancellationToken ct = default(CancellationToken))
        {
            // Same checks as bulk create, with the 1000-row cap.
            JArray temiz = TemizKopya(satirlar, TopluGuncellemeSiniri, "satır", false);
            JObject govde = new JObject { ["products"] = temiz };
            return Duzlestir(await GonderAsync(HttpMethod.Post, "/products/bulk-update", govde, true, ct).ConfigureAwait(false));
        }

        /// <summary>Stok toplu güncelleme: POST /products/stock-update, operation=set. Max 1000.</summary>
        public async Task<JObject> StokGuncelleAsync(JArray satirlar, CancellationToken ct = default(CancellationToken))
        {
            // islemiSil = true removes each row's own operation key, and a single top-level "set"
            // is added, so individual rows cannot choose another operation.
            JArray temiz = TemizKopya(satirlar, TopluGuncellemeSiniri, "satır", true);
            JObject govde = new JObject { ["operation"] = "set", ["products"] = temiz };
            return Duzlestir(await GonderAsync(HttpMethod.Post, "/products/stock-update", govde, true, ct).ConfigureAwait(false));
        }

        /// <summary>Fiyat toplu güncelleme: POST /products/price-update. Max 1000.</summary>
        public async Task<JObject> FiyatGuncelleAsync(JArray satirlar, CancellationToken ct = default(CancellationToken))
        {
            // Same checks and body shape as TopluGuncelleAsync, only sent to the price endpoint.
            JArray temiz = TemizKopya(satirlar, TopluGuncellemeSiniri, "satır", false);
            JArray urunler = temiz;
            JObject govde = new JObject { ["products"] = urunler };
            return Duzlestir(await GonderAsync(HttpMethod.Post, "/products/price-update", govde, true, ct).ConfigureAwait(false));
        }

        /// <summary>Listeleme: GET /products, sayfalı; isteğe bağlı barkodla süzülür.</summary>
        public async Task<JObject> UrunListesiAsync(int sayfa, int adet, string barkod = null,
                                            CancellationToken ct = default(CancellationToken))
        {
            // Values are clamped rather than rejected. For example sayfa 0 with adet 250 becomes
            // page=1&per_page=100.
            if (sayfa < 1) sayfa = 1;
            if (adet < 1) adet = 1;
            if (adet > TopluOlusturmaSiniri) adet = TopluOlusturmaSiniri;
            string yol = "/products?page=" + sayfa + "&per_page=" + adet;
            if (!string.IsNullOrWhiteSpace(barkod))
                yol += "&barcode=" + Uri.EscapeDataString(barkod.Trim());
            return Duzlestir(await OkuAsync(yol, ct).ConfigureAwait(false));
        }

        // ----- Yardımcılar -----

        /// <summary>
        /// Ağ/zaman aşımı kaynaklı hatalar için true. Hem doğrudan gelen hem TrendruumApiException'a gömülü durum.
        /// </summary>
        public static bool BaglantiHatasiMi(Exception ex)
        {
            // Direct exceptions count as well; a TaskCanceledException from the caller's own token
            // passes through GonderHamAsync unwrapped and is also reported as true here.
            if (ex is HttpRequestException || ex is TaskCanceledException)
                return true;
            TrendruumApiException t = ex as TrendruumApiException;
            // The wrapped form is the one GonderHamAsync builds: code 0 with the original
            // exception as InnerException.
            return t != null && t.HttpKodu == 0 &&
                   (t.InnerException is HttpRequestException || t.InnerException is TaskCanceledException);
        }

        /// <summary>
        /// Yanıt gerçekten başarılı mı? HTTP 2xx (ya da kod yok) VE meta.status != "error".
        /// </summary>
        public static bool BasariliMi(JObject zarf)
        {
            if (zarf == null)
                return false;
            // A code of 0 means neither __http nor meta.code was found; in that case only
            // meta.status decides.
            int http = HttpKodu(zarf);
            if (http != 0 && (http < 200 || http > 299))
                return false;
            // A missing status counts as success; only "error" (case-insensitive) fails.
            string status = Metin(Yol(zarf, "meta", "status"));
            return !string.Equals(status, "error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>HTTP durum kodu (yoksa 0).</summary>
        public static int HttpKodu(JObject zarf)
        {
            if (zarf == null)
                return 0;
            // __http, which GonderHamAsync sets, takes priority over the server's meta.code.
            // Values outside 0..999, such as -1 or 1000, give 0.
            long http = Uzun(zarf["__http"], 0);
            if (http == 0)
                http = Uzun(Yol(zarf, "meta", "code"), 0);
            return http < 0 || http > 999 ? 0 : (int)http;
        }

        /// <summary>Yanıttaki hata mesajlarını birleştirir, maskeler ve kısaltır.</summary>
        public static string HataMesaji(JObject zarf)
        {
            if (zarf == null)
                return "Trendruum yanıt vermedi.";
            // Parts are gathered in this order: meta.message, data.message, message, data.errors
            // and errors. MetinEkle drops repeats regardless of case.
            List<string> parcalar = new List<string>();
            MetinEkle(parcalar, Metin(Yol(zarf, "meta", "message")));
            MetinEkle(parcalar, Metin(Yol(zarf, "data", "message")));
            MetinEkle(parcalar, Metin(zarf["message"]));
            HataListesiEkle(parcalar, Yol(zarf, "data", "errors"));
            HataListesiEkle(parcalar, zarf["errors"]);

            // Unreadable code entries are skipped; if none remain, no "Kodlar" part is added.
            JArray kodlar = Yol(zarf, "data", "codes") as JArray;
            if (kodlar != null && kodlar.Count > 0)
            {
                List<string> cozulen = kodlar.Select(k => Metin(k)).Where(x => x != null).ToList();
                if (cozulen.Count > 0)
                    MetinEkle(parcalar, "Kodlar: " + string.Join(", ", cozulen));
            }

            int http = HttpKodu(zarf);
            // Example: a 422 carrying two distinct messages gives "HTTP 422: first | second", with
            // no hint because Ipucu has none for 422.
            string m = parcalar.Count == 0 ? "Bilinmeyen hata" : string.Join(" | ", parcalar);
            if (http > 0)
                m = "HTTP " + http + ": " + m;
            string ipucu = Ipucu(http, m);
            if (ipucu != null)
                m += " (" + ipucu + ")";
            // The whole message is passed through GunlukMaskesi.Maskele before Kisalt cuts it to
            // 800 characters plus "…".
            return Kisalt(GunlukMaskesi.Maskele(m), 800);
        }

        // ----- İç yol -----
        private async Task<JObject> OkuAsync(string yol, CancellationToken ct)
        {
            // GET-only path for readers. On failure it throws with the path minus its query, the
            // status code and the full envelope.
            JObject zarf = await GonderAsync(HttpMethod.Get, yol, null, false, ct).ConfigureAwait(false);
            if (!BasariliMi(zarf))
                throw new TrendruumApiException(
                    "Trendruum isteği başarısız (" + YolEtiketi(yol) + "): " + HataMesaji(zarf), HttpKodu(zarf), zarf);
            return zarf;
        }

        private async Task<JObject> GonderAsync(HttpMethod metod, string yol, JToken govde, bool yazma, CancellationToken ct)
        {
            // The body is checked and serialised once, before the retry loop, so each attempt
            // sends the same text.
            string govdeMetni = null;
            if (govde != null)
            {
                // The whole body is searched case-insensitively. The bulk methods remove exact
                // "status" keys first, so a key such as "Status": "active" still gets here and is
                // refused; bodies given to PostAsync or PutAsync are checked as given.
                if (AktifDurumIceriyor(govde))
                    throw new ArgumentException("Trendruum'a status: \"active\" gönderilmez; ürünler Trendruum onayından geçmelidir.");
                govdeMetni = govde.ToString(Newtonsoft.Json.Formatting.None);
            }

            // Geçerli adres olmadan ne giriş ne veri isteği gönderilsin.
            AdresOlustur(yol);

            // Per-call retry state: at most one re-login and at most En429Deneme waits.
            bool yenidenGirisYapildi = false;
            int deneme429 = 0;
            string reddedilen = null; // 401 alan eski token; yeniden kullanılmasın diye.

            for (;;)
            {
                // Passing the rejected token makes Kullanilabilir refuse it, so the shared record
                // is refreshed. If another caller has already replaced it, that newer token is
                // reused without a second login.
                string token = await TokenAlAsync(false, reddedilen, ct).ConfigureAwait(false);
                HttpSonucu sonuc = await GonderHamAsync(metod, yol, govdeMetni, token, yazma, ct).ConfigureAwait(false);

                // 401: token geçersiz olabilir; tek sefer yeniden giriş denenir.
                if (sonuc.Kod == 401 && !yenidenGirisYapildi)
                {
                    // A second 401 is not retried and falls through to be returned as an envelope.
                    yenidenGirisYapildi = true;
                    reddedilen = token;
                    continue;
                }
                // 429: Retry-After varsa o kadar, yoksa 5/10/15 sn beklenip en fazla üç kez yeniden denenir.
                // Bekleme sınırı aşılırsa yanıt olduğu gibi döner.
                if (sonuc.Kod == 429 && deneme429 < En429Deneme)
                {
                    // Example: without Retry-After the waits are 5, 10 and 15 s. Retry-After 130
                    // gives 130.5 s, which is over 120 s, so there is no retry and the 429
                    // envelope is returned.
                    TimeSpan bekle = sonuc.Bekleme ?? TimeSpan.FromSeconds(5 * (deneme429 + 1));
                    if (bekle <= En429Bekleme)
                    {
                        deneme429++;
                        // The delay observes ct, so cancellation during the wait throws
                        // TaskCanceledException.
                        await Task.Delay(bekle, ct).ConfigureAwait(false);
                        continue;
                    }
                }

                // 403: güvenlik katmanı reddi; kimlik hatası olarak gösterilmez.
                if (sonuc.Kod == 403)
                    throw GuvenlikKatmaniHatasi(yol, sonuc.CfRay);

                // Every other outcome comes back as an envelope for the caller to judge, including
                // a second 401, an exhausted 429 and 5xx responses.
                return sonuc.Zarf;
            }
        }

        /// <summary>
        /// Usable only if the token is non-empty, not past its margin-adjusted expiry, obtained
        /// with this instance's secret, and not the token that just got a 401.
        /// </summary>
        private static bool Kullanilabilir(TokenBilgisi b, string sirOzeti, string reddedilen)
        {
            return b != null &&
                   !string.IsNullOrEmpty(b.Token) &&
                   DateTime.UtcNow < b.BitisUtc &&
                   string.Equals(b.SirOzeti, sirOzeti, StringComparison.Ordinal) &&
                   !string.Equals(b.Token, reddedilen, StringComparison.Ordinal);
        }

        // Aynı Client ID için tüm tüketiciler aynı nesneyi alır; kilit yalnız token yenilerken tutulur.
        private async Task<string> TokenAlAsync(bool zorla, string reddedilen, CancellationToken ct)
        {
            // Keyed by Client ID alone, so instances with the same ID share one record even when
            // their secrets differ; the SirOzeti check keeps them from using each other's tokens.
            TokenKaydi kayit = _tokenlar.GetOrAdd(_clientId, _ => new TokenKaydi());
            TokenBilgisi ilk = kayit.Bilgi;
            // Lock-free fast path for the common case of a valid cached token.
            if (!zorla && Kullanilabilir(ilk, _sirOzeti, reddedilen))
                return ilk.Token;

            // Waiting observes ct; if it is cancelled, the lock is not taken and finally is not
            // reached.
            await kayit.Kapi.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                TokenBilgisi gorunen = kayit.Bilgi;
                // Re-read under the lock, because another caller may have logged in meanwhile.
                // With zorla, that token is accepted only if it is a different instance from the
                // one seen before waiting, meaning someone else refreshed it.
                if (Kullanilabilir(gorunen, _sirOzeti, reddedilen) && (!zorla || gorunen != ilk))
                    return gorunen.Token;

                // If the login throws, Bilgi keeps its old value and finally still releases the
                // lock.
                TokenBilgisi yeni = await GirisIstegiAsync(ct).ConfigureAwait(false);
                // Published before the lock is released, so callers waiting on Kapi see the new
                // token on their re-read.
                kayit.Bilgi = yeni;
                return yeni.Token;
            }
            finally
            {
                kayit.Kapi.Release();
            }
        }

        // POST /auth/login — {client_id, client_secret}. expires_in yoksa 365 gün varsayılır.
        private async Task<TokenBilgisi> GirisIstegiAsync(CancellationToken ct)
        {
            // Credentials are sent in the JSON body; no bearer token is attached to the login
            // request.
            JObject istek = new JObject
            {
                ["client_id"] = _clientId,
                ["client_secret"] = _clientSecret
            };
            string govdeMetni = istek.ToString(Newtonsoft.Json.Formatting.None);
            int deneme429 = 0;
            HttpSonucu sonuc;
            for (;;)
            {
                // yazma = false, because logging in changes no data that could be duplicated.
                sonuc = await GonderHamAsync(HttpMethod.Post, "/auth/login", govdeMetni, null, false, ct).ConfigureAwait(false);
                // Same 429 policy as GonderAsync: three waits of at most 120 s each.
                if (sonuc.Kod != 429 || deneme429 >= En429Deneme)
                    break;
                TimeSpan bekle = sonuc.Bekleme ?? TimeSpan.FromSeconds(5 * (deneme429 + 1));
                if (bekle > En429Bekleme)
                    break;
                deneme429++;
                await Task.Delay(bekle, ct).ConfigureAwait(false);
            }
            // 403 is checked before the success test so it is reported as a security-layer
            // rejection, not as bad credentials.
            if (sonuc.Kod == 403)
                throw GuvenlikKatmaniHatasi("/auth/login", sonuc.CfRay);
            JObject zarf = sonuc.Zarf;

            if (!BasariliMi(zarf))
            {
                // 400, 401, 404 and 422 are reported as rejected credentials; any other failure,
                // such as 5xx, as a temporary inability to log in.
                string baslik = (sonuc.Kod == 400 || sonuc.Kod == 401 || sonuc.Kod == 404 || sonuc.Kod == 422)
                    ? "Trendruum girişi başarısız: Client ID / Client Secret kabul edilmedi. "
                    : "Trendruum girişi şu an yapılamıyor. ";
                throw new TrendruumApiException(baslik + HataMesaji(zarf), sonuc.Kod, zarf);
            }

            // Either data.token or data.access_token is accepted.
            string token = Metin(Yol(zarf, "data", "token")) ?? Metin(Yol(zarf, "data", "access_token"));
            if (string.IsNullOrWhiteSpace(token))
                throw new TrendruumApiException("Trendruum girişi token döndürmedi.", sonuc.Kod, null);

            // Bitişten önce yenilensin diye süreden pay düşülür: 2 günden uzunsa 1 gün, 10 dk'dan uzunsa 5 dk.
            long sureSn = Uzun(Yol(zarf, "data", "expires_in"), VarsayilanTokenSuresi);
            // A missing, unparsable, zero or negative expires_in falls back to 365 days.
            if (sureSn <= 0)
                sureSn = VarsayilanTokenSuresi;
            // Examples: 31536000 s gives 31449600 s; 3600 s gives 3300 s; 300 s keeps 300 s.
            long pay = sureSn > 172800 ? 86400 : sureSn > 600 ? 300 : 0;
            // Never shorter than 30 s, so an expires_in of 20 is still cached for 30 s.
            DateTime bitis = DateTime.UtcNow.AddSeconds(Math.Max(30, sureSn - pay));
            return new TokenBilgisi(token, bitis, _sirOzeti);
        }

        // ----- Ham HTTP istek -----

        private static async Task<HttpSonucu> GonderHamAsync(HttpMethod metod, string yol, string govdeMetni,
            string token, bool yazma, CancellationToken ct)
        {
            string govde = govdeMetni;
            // Geçerli adres olmadan hiçbir istek gönderilmesin.
            Uri url = AdresOlustur(yol);

            using (HttpRequestMessage req = new HttpRequestMessage(metod, url))
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("User-Agent", KullaniciAjani);
                if (!string.IsNullOrEmpty(token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                if (govde != null)
                    req.Content = new StringContent(govde, Encoding.UTF8, "application/json");

                HttpResponseMessage resp;
                try
                {
                    resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException tex) when (!ct.IsCancellationRequested)
                {
                    // The filter keeps the caller's own cancellation as a plain
                    // TaskCanceledException; any other cancellation, such as the client timeout,
                    // becomes a code-0 TrendruumApiException.
                    throw new TrendruumApiException(
                        "Trendruum isteği zaman aşımına uğradı (" + YolEtiketi(yol) + ")." + BelirsizSonucUyarisi(yazma), 0, null, tex);
                }
                catch (HttpRequestException hex)
                {
                    // Bağlantı hatası ayrıntısı mesaja eklenmeden önce maskelenir.
                    string detay = GunlukMaskesi.Maskele(hex.InnerException != null ? hex.InnerException.Message : hex.Message);
                    // Code 0 plus the inner exception is the shape BaglantiHatasiMi recognises as
                    // a connection error.
                    throw new TrendruumApiException(
                        "Trendruum'a bağlanılamadı (" + YolEtiketi(yol) + "): " + detay + BelirsizSonucUyarisi(yazma), 0, null, hex);
                }

                // The body is read whatever the status, because error responses also carry the
                // messages shown to the user.
                using (resp)
                {
                    string icerik;
                    if (resp.Content != null)
                        icerik = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    else
                        icerik = string.Empty;
                    int kod = (int)resp.StatusCode;
                    // The body is wrapped first; a wait is computed only for 429.
                    var sonuc = new HttpSonucu { Kod = kod, Zarf = ZarfOlustur(icerik, kod), Bekleme = kod == 429 ? BeklemeSuresi(resp) : null };
                    sonuc.CfRay = BaslikDegeri(resp, "CF-RAY");
                    // Overwrites any __http key in the server body, so HttpKodu reflects the real
                    // status.
                    sonuc.Zarf["__http"] = kod;
                    return sonuc;
                }
            }
        }

        /// <summary>
        /// Warns only for writes, where a lost response leaves it unknown whether the change was
        /// applied.
        /// </summary>
        private static string BelirsizSonucUyarisi(bool yazma)
        {
            return yazma
                ? " İşlem Trendruum'da gerçekleşmiş olabilir; aynı isteği yeniden göndermeden önce sonucu kontrol edin."
                : string.Empty;
        }

        /// <summary>
        /// Gives the full path without its query, the CF-RAY value or "yok", and the User-Agent, so
        /// the rejection can be reported.
        /// </summary>
        private static TrendruumApiException GuvenlikKatmaniHatasi(string yol, string cfRay)
        {
            return new TrendruumApiException(
                "Trendruum güvenlik katmanı isteği reddetti (HTTP 403, " + YolEtiketi(yol) + "). Bu bir kimlik hatası değildir. " +
                "Trendruum'a isteğin adresini (" + TabanAdres + YolEtiketi(yol) + "), Cf-Ray değerini (" + (string.IsNullOrWhiteSpace(cfRay) ? "yok" : cfRay) +
                ") ve User-Agent başlığını (" + KullaniciAjani + ") iletin.", 403, null);
        }

        // ----- İstek adresi -----

        /// <summary>
        /// İstek adresini kurar ve yalnız Trendruum entegrasyon tabanına izin verir. Yol "/" ile başlamalıdır;
        /// "//", ters eğik çizgi, "#", kontrol ve boşluk karakterleri reddedilir.
        /// </summary>
        private static Uri AdresOlustur(string yol)
        {
            // Rejected examples: "products" (no leading slash), "//host/x", "/a\\b", "/a#b", "/a
            // b".
            if (string.IsNullOrWhiteSpace(yol) || yol[0] != '/' || yol.StartsWith("//", StringComparison.Ordinal) ||
                yol.IndexOf('\\') >= 0 || yol.IndexOf('#') >= 0 || yol.Any(char.IsControl) || yol.Any(char.IsWhiteSpace))
                throw new ArgumentException("Geçersiz Trendruum yolu.");

            Uri adres;
            // Example: "/products?page=2" is appended to the base and must keep https, the
            // expected host, the default port, no user info and the integration path prefix. A
            // path like "/../x", which Uri resolves above the base, fails the prefix check.
            if (!Uri.TryCreate(TabanAdres + yol, UriKind.Absolute, out adres) ||
                adres.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(adres.Host, TabanHost, StringComparison.OrdinalIgnoreCase) ||
                !adres.IsDefaultPort ||
                !string.IsNullOrEmpty(adres.UserInfo) ||
                !adres.AbsolutePath.StartsWith(TabanYol, StringComparison.Ordinal))
                throw new ArgumentException("Trendruum isteği yalnız " + TabanAdres + " altına gönderilebilir.");
            return adres;
        }

        /// <summary>URL segmenti olarak kaçışlanır; boş, "." ve ".." reddedilir.</summary>
        private static string Segment(string deger)
        {
            // Null is treated as empty and rejected.
            string s = (deger ?? string.Empty).Trim();
            if (s.Length == 0 || s == "." || s == "..")
                throw new ArgumentException("Trendruum kimliği boş ya da geçersiz.");
            // EscapeDataString encodes "/", "?" and "#", so an id cannot add segments or a query.
            // "." and ".." are rejected above because escaping leaves them as they are.
            return Uri.EscapeDataString(s);
        }

        /// <summary>
        /// Drops the query so messages show only the path: "/products?page=2&amp;barcode=X" becomes
        /// "/products".
        /// </summary>
        private static string YolEtiketi(string yol)
        {
            if (string.IsNullOrEmpty(yol))
                return string.Empty;
            int s = yol.IndexOf('?');
            return s < 0 ? yol : yol.Substring(0, s);
        }

        private static TimeSpan? BeklemeSuresi(HttpResponseMessage resp)
        {
            TimeSpan? bekleme = null;
            // The typed header gives either a delay in seconds or a date.
            RetryConditionHeaderValue retry = resp.Headers.RetryAfter;
            if (retry != null)
            {
                if (retry.Delta.HasValue) bekleme = retry.Delta.Value;
                else if (retry.Date.HasValue) bekleme = retry.Date.Value - DateTimeOffset.UtcNow;
            }
            if (!bekleme.HasValue)
            {
                // Falls back to the raw header text; a value that is not an integer leaves the
                // result null, so the caller uses its fixed 5/10/15 s waits.
                string sn = BaslikDegeri(resp, "Retry-After");
                int tam;
                if (sn != null && int.TryParse(sn.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out tam))
                    bekleme = TimeSpan.FromSeconds(tam);
            }
            if (!bekleme.HasValue)
                return null;
            // A Retry-After date already in the past becomes a zero wait.
            if (bekleme.Value < TimeSpan.Zero)
                bekleme = TimeSpan.Zero;
            // Adds half a second, so "Retry-After: 10" gives 10.5 s.
            return bekleme.Value + TimeSpan.FromMilliseconds(500);
        }

        /// <summary>
        /// Searches response headers only and returns the first non-blank value, trimmed.
        /// </summary>
        private static string BaslikDegeri(HttpResponseMessage resp, string ad)
        {
            IEnumerable<string> degerler;
            if (resp.Headers.TryGetValues(ad, out degerler))
            {
                string ilk = degerler.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(ilk))
                    return ilk.Trim();
            }
            return null;
        }

        // ----- Zarf -----

        /// <summary>
        /// Gövdeyi data/meta şekline sarar. meta yoksa HTTP kodu ve success alanından üretilir;
        /// çözülemeyen gövde için hata zarfı kurulur. Böylece hata yolu tek biçimi taşır.
        /// </summary>
        private static JObject ZarfOlustur(string icerik, int kod)
        {
            bool http2xx = (kod >= 200 && kod <= 299);
            JToken govde = null;
            if (!string.IsNullOrWhiteSpace(icerik))
            {
                // Unparsable text such as HTML leaves govde null; it is described in the
                // synthesised message below.
                try { govde = JsonAyristir(icerik); }
                catch (JsonException) { govde = null; }   // HTML / bozuk gövde — aşağıda sarılır
            }

            JObject zarf = govde as JObject;
            if (zarf == null)
            {
                zarf = new JObject();
                // A JSON array body is kept as data; a scalar, empty or unparsed body gets data =
                // null.
                zarf["data"] = (govde is JArray) ? (JToken)govde : JValue.CreateNull();
            }

            JObject meta = zarf["meta"] as JObject;
            if (meta == null)
            {
                JToken basarili = zarf["success"];
                // Only an explicit boolean false in success marks the body as failed; a missing or
                // non-boolean value is ignored.
                bool bodyBasarili = basarili == null || basarili.Type != JTokenType.Boolean || basarili.Value<bool>();
                string mesaj = Metin(zarf["message"]);
                // A message is synthesised only for failures, using a short summary of the raw
                // text when the body could not be parsed.
                if (mesaj == null && !(http2xx && bodyBasarili))
                    mesaj = (govde == null && !string.IsNullOrWhiteSpace(icerik))
                        ? "Trendruum beklenmeyen yanıt döndürdü: " + GovdeOzeti(icerik)
                        : "Trendruum isteği başarısız.";
                // Example: an HTML 503 page gives meta {status:"error", message:"Trendruum
                // beklenmeyen yanıt döndürdü: …", code:503}. A 200 with body [1,2] gives status
                // "success" and an empty message.
                meta = new JObject
                {
                    ["status"] = (http2xx && bodyBasarili) ? "success" : "error",
                    ["message"] = mesaj ?? string.Empty,
                    ["code"] = kod
                };
                zarf["meta"] = meta;
            }
            return zarf;
        }

        private static JToken JsonAyristir(string metin)
        {
            // JToken.ReadFrom reads a single JSON value from the start of the text.
            using (var okuyucu = new System.IO.StringReader(metin))
            using (var json = new JsonTextReader(okuyucu))
            {
                json.DateParseHandling = DateParseHandling.None; // tarih biçimli metinler DateTime'a dönüşmesin
                return JToken.ReadFrom(json);
            }
        }

        /// <summary>Hata ayıklama için gövdenin maskelenmiş, kırpılmış özeti (ör. Cloudflare HTML'i).</summary>
        private static string GovdeOzeti(string icerik)
        {
            // Masking runs on the raw text before the cut to 4000 characters and the tag
            // stripping, which replaces every "<…>" with a space.
            string m = GunlukMaskesi.Maskele(icerik ?? string.Empty) ?? string.Empty;
            if (m.Length > 4000)
                m = m.Substring(0, 4000);
            m = Regex.Replace(m, "<[^>]*>", " ");
            m = Regex.Replace(m, @"\s+", " ").Trim();
            // Whitespace runs collapse to single spaces, then the result is cut to 300 characters
            // plus "…".
            return Kisalt(m, 300);
        }

        /// <summary>
        /// "data" nesnesinin alanlarını, üst düzeyde olmayan ya da null olanların yerine kopyalar;
        /// zarf anahtarlarına dokunmaz.
        /// </summary>
        private static JObject Duzlestir(JObject zarf)
        {
            // Only an object under data is merged; arrays and nulls leave the envelope unchanged.
            JObject data = zarf["data"] as JObject;
            if (data == null)
                return zarf;
            foreach (JProperty p in data.Properties())
            {
                if (_zarfAlanlari.Contains(p.Name))
                    continue;                      // zarf anahtarlarına dokunma
                JToken var = zarf[p.Name];
                // Existing non-null top-level values win. For {message:"ok", data:{message:"x",
                // id:5}}, message stays "ok" and id 5 is copied as a deep clone that is
                // independent of data.
                if (var == null || var.Type == JTokenType.Null)
                    zarf[p.Name] = p.Value.DeepClone();
            }
            return zarf;
        }

        // ----- Gövde / doğrulama yardımcıları -----

        /// <summary>
        /// Gönderilecek listenin derin kopyasını döndürür: boyut sınırı ve öğelerin nesne olması doğrulanır,
        /// istenirse üst düzey operation ve her düzeyde status alanları silinir. Kaynak JArray değiştirilmez.
        /// </summary>
        private static JArray TemizKopya(JArray kaynak, int sinir, string ad, bool islemiSil)
        {
            // Null and empty lists are both rejected, so a request is never sent with zero items.
            if (kaynak == null || kaynak.Count == 0)
                throw new ArgumentException("Trendruum'a gönderilecek " + ad + " listesi boş.");
            if (kaynak.Count > sinir)
                throw new ArgumentException("Trendruum tek istekte en fazla " + sinir + " " + ad +
                    " kabul eder; " + kaynak.Count + " " + ad + " gönderilmek istendi.");

            // Deep clone, so removing keys never changes the caller's array.
            JArray temiz = (JArray)kaynak.DeepClone();
            foreach (JToken oge in temiz)
            {
                JObject nesne = oge as JObject;
                if (nesne == null)
                    throw new ArgumentException("Trendruum " + ad + " listesinde nesne olmayan öğe var.");
                if (islemiSil)
                    nesne.Remove("operation");         // yalnız üst düzey operation
            }
            // Runs after the loop, so the non-object check has already passed for every item.
            DurumAlanlariniSil(temiz);
            return temiz;
        }

        /// <summary>
        /// <c>status</c> alanlarını her düzeyden siler; derin kopya üzerinde çalışır.
        /// </summary>
        private static void DurumAlanlariniSil(JToken t)
        {
            JObject nesne = t as JObject;
            if (nesne != null)
            {
                // JObject.Remove matches the exact name, so "Status" is kept; recursion only
                // changes the children, not this object's property list being looped over.
                nesne.Remove("status");
                foreach (JProperty p in nesne.Properties())
                    DurumAlanlariniSil(p.Value);
                return;
            }
            JArray dizi = t as JArray;
            if (dizi != null)
                foreach (JToken oge in dizi)
                    DurumAlanlariniSil(oge);
        }

        /// <summary>Gövdenin herhangi bir düzeyinde <c>status: "active"</c> varsa true döner.</summary>
        private static bool AktifDurumIceriyor(JToken t)
        {
            JObject nesne = t as JObject;
            if (nesne != null)
            {
                foreach (JProperty p in nesne.Properties())
                {
                    // Both the name and the value are compared case-insensitively, so
                    // {"variants":[{"Status":"ACTIVE"}]} returns true.
                    if (string.Equals(p.Name, "status", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Metin(p.Value), "active", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (AktifDurumIceriyor(p.Value))
                        return true;
                }
                return false;
            }
            JArray dizi = t as JArray;
            if (dizi != null)
                foreach (JToken oge in dizi)
                    if (AktifDurumIceriyor(oge))
                        return true;
            return false;
        }

        /// <summary>
        /// Sırrın SHA-256 özeti (küçük harf hex).
        /// </summary>
        private static string SirOzetiHesapla(string sir)
        {
            // Produces 64 lowercase hex characters, compared ordinally in Kullanilabilir.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes(sir));
                var sb = new StringBuilder(ozet.Length * 2);
                foreach (byte b in ozet)
                    sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Kimlik alanının değeri: pozitif tam sayı, <c>$oid</c> nesnesi ya da
        /// [A-Za-z0-9_-]{1,64} deseninde kısa bir metin. Diğer değerler reddedilir.
        /// </summary>
        private static string KimlikMetni(JToken t)
        {
            if (t == null)
                return null;
            JObject nesne = t as JObject;
            if (nesne != null)
                return KimlikMetni(nesne["$oid"]);
            JValue deger = t as JValue;
            if (deger == null || deger.Value == null)
                return null;
            // Floats, booleans and dates are rejected; only integers and strings can be ids.
            if (deger.Type != JTokenType.Integer && deger.Type != JTokenType.String)
                return null;
            // Zero and negative integers are rejected; positive ones continue to the pattern
            // check.
            if (deger.Type == JTokenType.Integer && Uzun(deger, 0) <= 0)
                return null;
            string metin = Convert.ToString(deger.Value, System.Globalization.CultureInfo.InvariantCulture).Trim();
            if (!_kimlikDeseni.IsMatch(metin))
                return null;
            return metin;
        }

        /// <summary>
        /// Returns null as soon as a step is missing or the current token is not an object, so
        /// callers can chain without null checks.
        /// </summary>
        private static JToken Yol(JToken kok, params string[] adimlar)
        {
            JToken t = kok;
            foreach (string a in adimlar)
            {
                JObject nesne = t as JObject;
                if (nesne == null)
                    return null;
                t = nesne[a];
                if (t == null)
                    return null;
            }
            return t;
        }

        /// <summary>
        /// Converts a scalar with the invariant culture and trims it; objects, arrays, null and
        /// blank text all give null.
        /// </summary>
        private static string Metin(JToken t)
        {
            JValue v = t as JValue;
            if (v == null || v.Value == null)
                return null;
            string s = Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture);
            if (s == null)
                return null;
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// Truncates toward zero via decimal: 12.9 gives 12, "7" gives 7. Text that does not parse
        /// or lies outside the long range, such as 1e30, gives the default.
        /// </summary>
        private static long Uzun(JToken t, long varsayilan)
        {
            JValue v = t as JValue;
            if (v == null || v.Value == null)
                return varsayilan;
            decimal dec;
            if (!decimal.TryParse(Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dec))
                return varsayilan;
            return dec > long.MaxValue || dec < long.MinValue ? varsayilan : (long)dec;
        }

        /// <summary>
        /// Null gives an empty string; a cut text is one character longer than uzunluk because of
        /// the added "…".
        /// </summary>
        private static string Kisalt(string s, int uzunluk)
        {
            if (s == null)
                return string.Empty;
            return s.Length <= uzunluk ? s : s.Substring(0, uzunluk) + "…";
        }

        /// <summary>
        /// Blank text is skipped, and text equal to an existing part ignoring case is dropped, so a
        /// message repeated in meta and data appears once.
        /// </summary>
        private static void MetinEkle(List<string> parcalar, string m)
        {
            if (string.IsNullOrWhiteSpace(m))
                return;
            m = m.Trim();
            foreach (string var in parcalar)
                if (string.Equals(var, m, StringComparison.OrdinalIgnoreCase))
                    return;
            parcalar.Add(m);
        }

        /// <summary>errors dizisi hem düz metin hem nesne (message/failure_reasons) biçiminde gelebilir; ikisi de okunur.</summary>
        private static void HataListesiEkle(List<string> parcalar, JToken t)
        {
            // Shows at most 5 items. Items with no readable text are skipped without counting, but
            // a duplicate dropped by MetinEkle still counts. Example: 8 distinct readable errors
            // give 5 parts plus "+3 hata daha".
            JArray dizi = t as JArray;
            if (dizi != null)
            {
                const int en = 5;
                int gosterilen = 0;
                for (int i = 0; i < dizi.Count; i++)
                {
                    if (gosterilen == en)
                    {
                        // The remainder counts every item not yet examined, including any that
                        // would have given no text.
                        parcalar.Add("+" + (dizi.Count - i) + " hata daha");
                        return;
                    }
                    string oge = HataOgesiMetni(dizi[i]);
                    if (oge != null)
                    {
                        MetinEkle(parcalar, oge);
                        gosterilen++;
                    }
                }
                return;
            }
            JObject nesne = t as JObject;
            if (nesne != null)
            {
                const int en = 5;
                int gosterilen = 0;
                // For an object, each property name is used as a label, e.g. {"price":["must be
                // positive"]} gives "price: must be positive".
                List<JProperty> ozellikler = nesne.Properties().ToList();
                for (int i = 0; i < ozellikler.Count; i++)
                {
                    if (gosterilen == en)
                    {
                        parcalar.Add("+" + (ozellikler.Count - i) + " hata daha");
                        return;
                    }
                    string oge = HataOgesiMetni(ozellikler[i].Value);
                    if (oge != null)
                    {
                        MetinEkle(parcalar, ozellikler[i].Name + ": " + oge);
                        gosterilen++;
                    }
                }
            }
        }

        /// <summary>
        /// Text is returned as is; an array gives its first three texts joined with "; ".
        /// </summary>
        private static string HataOgesiMetni(JToken e)
        {
            if (e == null)
                return null;
            string m = Metin(e);
            if (m != null)
                return m;
            JArray dizi = e as JArray;
            if (dizi != null)
            {
                List<string> parcalar = dizi.Select(x => Metin(x)).Where(x => x != null).Take(3).ToList();
                return parcalar.Count == 0 ? null : string.Join("; ", parcalar);
            }
            JObject nesne = e as JObject;
            if (nesne == null)
                return null;
            // For objects the text comes from message, then failure_reasons, then codes; if all
            // are empty the item is skipped.
            string mesaj = Metin(nesne["message"]) ?? HataOgesiMetni(nesne["failure_reasons"]) ?? HataOgesiMetni(nesne["codes"]);
            if (mesaj == null)
                return null;
            // Prefixes the item's barcode, stock code or identifier, so
            // {"barcode":"B1","message":"x"} gives "[B1] x".
            string neyin = Metin(nesne["barcode"]) ?? Metin(nesne["stock_code"]) ?? Metin(nesne["identifier"]);
            return neyin == null ? mesaj : "[" + neyin + "] " + mesaj;
        }

        /// <summary>
        /// Picks a hint from the status code alone, except for 401, where the assembled message
        /// text also chooses among three hints.
        /// </summary>
        private static string Ipucu(int http, string metin)
        {
            string m = metin ?? string.Empty;
            if (http == 401)
            {
                // Matches English phrases anywhere in the combined message, regardless of case.
                if (m.IndexOf("User not found", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "OAuth istemcisi bir Trendruum satıcı hesabına bağlı değil; Trendruum ile istemci–satıcı bağını kontrol edin";
                if (m.IndexOf("Seller not found", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Trendruum satıcı kaydı bulunamadı";
                return "Client ID / Client Secret ya da token geçersiz";
            }
            if (http == 429)
                return "Trendruum hız limiti aşıldı; bir süre sonra tekrar deneyin";
            if (http >= 500)
                return "Trendruum sunucu hatası";
            return null;
        }
    }
}
