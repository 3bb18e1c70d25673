/*
 * Runs AI image jobs on the image server, using the session token as a bearer credential. A job is
 * started with source images and an instruction, and its state is polled by id. A watermarked
 * preview of the result is downloaded, and approval returns the final image address; each later
 * call takes the id that the start call returned. Every JSON call goes through one helper, which
 * rejects a blank session, an unreadable body or a reply without a true success flag, and passes
 * any reported balance to the balance display. ResimTalimatCevirici sends the seller's Turkish
 * instruction through the AI proxy and returns either one English instruction or a refusal reason.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Resim sunucusundaki yapay zekâ resim işleri: talimatlı üretim/düzenleme işi başlatılır,
    /// durumu yoklanır, filigranlı önizlemesi alınır ve onaylanınca kalıcı resim adresi döner.
    /// </summary>
    public static class YapayZekaResimServisi
    {
        /// <summary>
        /// Base of every job call: the status, preview and approval requests append "/" plus the
        /// escaped job id, and the last two also add a suffix.
        /// </summary>
        private const string IsUrl = "https://ai.resim-servisi.example/v1/resim/jobs";

        /// <summary>
        /// One client is shared by every call of this class, and each request is limited to 150
        /// seconds; when that runs out, HttpClient throws TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };

        /// <summary>Yeni çekim sahneleri (anahtar, ekranda görünen ad); ilk dördü karışık seçimde sırayla kullanılır.</summary>
        public static readonly KeyValuePair<string, string>[] Sahneler =
            new[] { "oda", "dogal", "ahsap", "gri", "beyaz", "mermer", "pastel" }
            .Select(k => new KeyValuePair<string, string>(k, TopluUretimPlanlayici.SahneAdi(k))).ToArray();

        /// <summary>
        /// Parsed snapshot of one status reply; a nullable field stays null when the server leaves
        /// it out or sends it as the wrong JSON type.
        /// </summary>
        public sealed class IsDurumu
        {
            /// <summary>bekliyor | calisiyor | bitti | hata</summary>
            public string Durum;
            /// <summary>
            /// Set only when the token is a JSON integer, so a string "3" or a float 3.0 gives
            /// null.
            /// </summary>
            public int? KuyrukSirasi;
            /// <summary>
            /// Accepts any non-null token that converts to double, unlike the integer-only fields.
            /// </summary>
            public double? SureSn;
            /// <summary>Yeni çekimde sonucun orijinalden farklılık puanı.</summary>
            public int? Fark;
            /// <summary>Otomatik ürün kontrolü için sonucun adresi.</summary>
            public string KontrolAdresi;
            /// <summary>
            /// Raw text of the server's "hata" field, or null when the field is missing.
            /// </summary>
            public string Hata;
        }

        /// <summary>Ürünün yapay zekâya kaynak olabilecek resimleri (http(s), tekrarsız, özgün sırayla).</summary>
        public static List<string> KaynakResimleri(ManuelUrunServisi.ManuelUrun u) => TopluUretimPlanlayici.AnaResimler(u);

        /// <summary>
        /// Talimatlı işi başlatır ve iş kimliğini döndürür. kaynaklar: resim adresleri ya da
        /// "is:&lt;kimlik&gt;" ile önceki bir işin sonucu.
        /// </summary>
        public static async Task<string> TalimatliUretAsync(List<string> kaynaklar, string talimat, bool duzenle, string sahne,
            string sonuctanDevam, string maske, CancellationToken ct, bool oneriDuzenle = false)
        {
            // Every key is always sent: a null instruction, scene, continuation id or mask becomes
            // "", and mod is "duzenle" or "yeniden" depending on duzenle. kaynaklar must not be
            // null, because Cast would throw.
            var cevap = await IstekAsync(HttpMethod.Post, IsUrl, new JObject
            {
                ["kaynaklar"] = new JArray(kaynaklar.Cast<object>().ToArray()),
                ["talimat"] = talimat ?? "",
                ["mod"] = duzenle ? "duzenle" : "yeniden",
                ["sahne"] = sahne ?? "",
                ["devam_is_id"] = sonuctanDevam ?? "",
                ["maske"] = maske ?? "",
                ["oneri_duzenle"] = oneriDuzenle
            }, ct).ConfigureAwait(false);
            // A successful reply with a missing or blank is_id is turned into an error, so callers
            // never receive an empty id.
            string id = cevap["is_id"]?.ToString();
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Resim sunucusu iş kimliği vermedi.");
            return id;
        }

        /// <summary>
        /// Builds an IsDurumu from one GET; Durum becomes "" when the server omits it, so callers
        /// can compare strings without a null check.
        /// </summary>
        public static async Task<IsDurumu> DurumAsync(string id, CancellationToken ct)
        {
            // Escaping keeps an id that contains "/" or spaces inside a single path segment.
            var c = await IstekAsync(HttpMethod.Get, IsUrl + "/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false);
            return new IsDurumu
            {
                Durum = c["durum"]?.ToString() ?? "",
                KuyrukSirasi = c["kuyruk_sirasi"]?.Type == JTokenType.Integer ? c["kuyruk_sirasi"].Value<int>() : (int?)null,
                SureSn = c["sure_sn"] != null && c["sure_sn"].Type != JTokenType.Null ? c["sure_sn"].Value<double>() : (double?)null,
                Fark = c["fark"]?.Type == JTokenType.Integer ? c["fark"].Value<int>() : (int?)null,
                KontrolAdresi = c["kontrol_adresi"]?.ToString(),
                Hata = c["hata"]?.ToString()
            };
        }

        /// <summary>Bitmiş işin filigranlı önizlemesi.</summary>
        public static async Task<Image> OnizlemeAsync(string id, CancellationToken ct)
        {
            // Goes around IstekAsync because the reply is image bytes, not JSON; it also skips the
            // blank-session check that IstekAsync makes first.
            using (var istek = new HttpRequestMessage(HttpMethod.Get, IsUrl + "/" + Uri.EscapeDataString(id) + "/onizleme"))
            {
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // A non-2xx status throws HttpRequestException before any bytes are read.
                    yanit.EnsureSuccessStatusCode();
                    // A null result from ResimYukleyici.Coz becomes an exception, so a returned
                    // Image is never null; the caller owns it and must dispose it.
                    return ResimYukleyici.Coz(await yanit.Content.ReadAsByteArrayAsync().ConfigureAwait(false))
                        ?? throw new InvalidOperationException("Önizleme açılamadı.");
                }
            }
        }

        /// <summary>Sonucu onaylar (ücret düşülür) ve filigransız resmin kalıcı adresini döndürür.</summary>
        public static async Task<string> OnaylaAsync(string id, CancellationToken ct)
        {
            // The request carries an empty JSON object as its body; per the summary the fee is
            // charged here, so a reply without a url still throws after the server has accepted
            // the approval.
            var c = await IstekAsync(HttpMethod.Post, IsUrl + "/" + Uri.EscapeDataString(id) + "/onayla", new JObject(), ct).ConfigureAwait(false);
            string url = c["url"]?.ToString();
            if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("Resim sunucusu onaylanan resmin adresini vermedi.");
            return url;
        }

        /// <summary>
        /// Shared JSON round trip used by start, status and approval; it returns the whole root
        /// object once it has been checked.
        /// </summary>
        private static async Task<JObject> IstekAsync(HttpMethod yontem, string url, JObject govde, CancellationToken ct)
        {
            // A blank session fails before any network traffic.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new InvalidOperationException("Oturum bulunamadı; yeniden giriş yapın.");
            using (var istek = new HttpRequestMessage(yontem, url))
            {
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // GET calls pass null and send no body.
                if (govde != null)
                    istek.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // The body is read whatever the status is, so the server's own message can be
                    // shown for a failed request.
                    string ham = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject kok;
                    // A non-JSON body, such as an HTML error page, becomes an HttpRequestException
                    // that carries the status code, for example "HTTP 502".
                    try { kok = JObject.Parse(ham); }
                    catch { throw new HttpRequestException("Resim sunucusundan okunamayan cevap (HTTP " + (int)yanit.StatusCode + ")."); }
                    // Success needs all three: a 2xx status, a boolean "success" token, and that
                    // token being true. A string "true" is rejected, and the server's message is
                    // preferred over the fallback text.
                    if (!yanit.IsSuccessStatusCode || kok["success"]?.Type != JTokenType.Boolean || !kok["success"].Value<bool>())
                        throw new InvalidOperationException(kok["message"]?.ToString() ?? "Resim isteği reddedildi.");
                    // The balance is optional. When present, it is formatted with the invariant
                    // culture, so 12.5 arrives as "12.5" and not "12,5" under Turkish settings; a
                    // non-value token is passed on as null.
                    var bakiye = kok["billed"]?["sonraki_bakiye_tl"];
                    if (bakiye != null) BakiyeGosterimi.Guncelle((bakiye as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return kok;
                }
            }
        }
    }

    /// <summary>
    /// Kullanıcının Türkçe resim talimatını yapay zekâ proxy'siyle resim modeline gidecek
    /// İngilizceye çevirir; uygulanamaz ya da uygunsuz talimatı nedeniyle geri çevirir.
    /// </summary>
    public static class ResimTalimatCevirici
    {
        private const string ProxyUrl = "https://ai.resim-servisi.example/v1/proxy";

        /// <summary>
        /// This class has its own client, also with a 150-second limit.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };

        /// <summary>
        /// The model is told to answer with a JSON object whose keys uygun, neden and ingilizce are
        /// the ones parsed after the proxy call.
        /// </summary>
        private const string Sistem =
            "You turn a Turkish seller's instruction for editing an e-commerce product photo into one clear English instruction for an image model. " +
            "Keep exactly what the seller asks, add nothing. Refuse (uygun=false, give the reason in Turkish in 'neden') when the instruction is not about the photo, " +
            "asks to change the product itself into another product, or asks for people, logos of other brands or unsafe content. " +
            "Reply with JSON only: {\"uygun\": true|false, \"neden\": \"...\", \"ingilizce\": \"...\"}";

        /// <summary>
        /// Outcome of one translation; Ingilizce is always trimmed and never null.
        /// </summary>
        public sealed class Sonuc
        {
            public bool Uygun;
            public string Neden;
            public string Ingilizce;
        }

        /// <summary>
        /// Builds a chat request with temperature 0 and JSON-object output, posts it through the
        /// proxy, and reads the model's JSON answer into a Sonuc.
        /// </summary>
        public static async Task<Sonuc> CevirAsync(string talimat, bool yeniCekim, string resimUrl, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new InvalidOperationException("Oturum bulunamadı; yeniden giriş yapın.");
            // The user message is itself compact JSON, holding the instruction and a tur value of
            // "yeni_cekim" or "duzenleme".
            var metin = new JObject { ["talimat"] = talimat ?? "", ["tur"] = yeniCekim ? "yeni_cekim" : "duzenleme" }.ToString(Formatting.None);
            JToken icerik = metin;
            // With an image address, the content becomes a two-part array of text plus a
            // low-detail image; otherwise it stays a plain string.
            if (!string.IsNullOrWhiteSpace(resimUrl))
                icerik = new JArray
                {
                    new JObject { ["type"] = "text", ["text"] = metin },
                    new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = resimUrl, ["detail"] = "low" } }
                };
            // Proxy envelope; referans_id is a new Guid in "N" form (32 hex digits, no hyphens) on
            // every call.
            var govde = new JObject
            {
                ["endpoint"] = "chat/completions",
                ["islem_tipi"] = "RESIM_TALIMAT_CEVIRI",
                ["platform"] = "NormeRex",
                ["urun_kodu"] = "",
                ["aciklama"] = "Resim talimatı çevirisi",
                ["referans_id"] = Guid.NewGuid().ToString("N"),
                ["product_turn_id"] = "",
                ["ai_payload"] = new JObject
                {
                    ["model"] = "qwen3.5:9b",
                    ["max_tokens"] = 400,
                    ["temperature"] = 0,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "system", ["content"] = Sistem },
                        new JObject { ["role"] = "user", ["content"] = icerik }
                    }
                }
            };
            using (var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl))
            {
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                istek.Content = new StringContent(govde.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // Unlike IstekAsync, a non-JSON proxy body throws the parser's exception
                    // directly.
                    var kok = JObject.Parse(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!yanit.IsSuccessStatusCode || kok["success"]?.Type != JTokenType.Boolean || !kok["success"].Value<bool>())
                        throw new InvalidOperationException(kok["message"]?.ToString() ?? "Yapay zekâ isteği reddedildi.");
                    // The model's text is parsed as JSON a second time; a missing path becomes
                    // "{}", so every field reads as absent, while non-JSON text throws.
                    var c = JObject.Parse(kok.SelectToken("ai_response.choices[0].message.content")?.ToString() ?? "{}");
                    var ingilizce = (c["ingilizce"]?.ToString() ?? "").Trim();
                    // When uygun is a boolean it must be true and the English must be non-empty;
                    // otherwise the English alone decides. For example,
                    // {"uygun":true,"ingilizce":"  "} gives false, and {"ingilizce":"White
                    // background"} gives true.
                    return new Sonuc
                    {
                        Uygun = c["uygun"]?.Type == JTokenType.Boolean ? c["uygun"].Value<bool>() && ingilizce.Length > 0 : ingilizce.Length > 0,
                        Neden = c["neden"]?.ToString(),
                        Ingilizce = ingilizce
                    };
                }
            }
        }
    }
}
