/*
 * Asks a chat model, through an authenticated HTTP proxy, to suggest values for required Amazon
 * product fields, and returns them as a dictionary from field name to value. OnerAlAsync is the
 * only entry point. It first charges through AmazonUrunUcreti.KesAsync, then builds a JSON
 * description of the product and the requested fields and wraps it in a chat-completions payload
 * inside a proxy envelope. It posts that with the shared static HttpClient and filters the model's
 * JSON reply down to the requested names. Failures other than cancellation end with an empty
 * dictionary rather than an exception, so callers must treat a missing key as no suggestion.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Amazon'un "yeni ürün kartı" akışında, Amazon'un zorunlu dediği ama tedarikçi verisiyle
    /// asla dolmayan alanları (malzeme yüzdesi, ebat, yaş grubu gibi) YAPAY ZEKÂ ile doldurur.
    /// </summary>
    public static class AmazonAiDoldurucu
    {
        /// <summary>
        /// Every request is posted to this one address; the route to call is carried in the body's
        /// endpoint field.
        /// </summary>
        private const string ProxyUrl = "https://ai.proxy.example/v1/proxy";
        private const string ChatModel = "qwen3.5:9b";
        /// <summary>
        /// Identifies this operation in the envelope's islem_tipi field.
        /// </summary>
        private const string IslemTipi = "AMZ_YENI_KART_OZELLIK";
        /// <summary>
        /// One HttpClient is created once and shared by every call, so connections are reused; the
        /// 180-second timeout bounds each request.
        /// </summary>
        private static readonly HttpClient _http = YeniHttp();
        private static HttpClient YeniHttp()
        {
            // Tls12 is OR-ed into the process-wide flags, so TLS 1.2 is added without removing
            // protocols that are already allowed; this affects every ServicePointManager
            // connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            return new HttpClient { Timeout = TimeSpan.FromSeconds(180) };
        }
        /// <summary>
        /// Describes one field to fill: Ad is sent as alan and is used to match the reply, Baslik
        /// is an optional label, and Secenekler is an optional list of allowed values.
        /// </summary>
        public sealed class AlanIstek
        {
            public string Ad;
            public string Baslik;
            public List<string> Secenekler;
        }
        /// <summary>
        /// Result keys use the exact Ad spelling the caller passed, although names in the reply are
        /// matched case-insensitively; aciklamaOzet adds optional context, and a null log
        /// suppresses messages.
        /// </summary>
        public static async Task<Dictionary<string, string>> OnerAlAsync(
            string urunAdi, string productType, List<AlanIstek> alanlar,
            Action<string> log, CancellationToken ct, string aciklamaOzet = null)
        {
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            // With no fields or no token, it returns before any charge or network call.
            if (alanlar == null || alanlar.Count == 0) return sonuc;
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return sonuc;
            try
            {
                // The charge comes before the request is built, so it is spent even when the later
                // call fails or returns nothing usable; if the charge itself throws (other than
                // cancellation), the outer catch logs the error and returns empty.
                await AmazonUrunUcreti.KesAsync(urunAdi, ct).ConfigureAwait(false);
                var alanlarDizi = new JArray();
                int say = 0;
                foreach (var a in alanlar)
                {
                    if (a == null || string.IsNullOrWhiteSpace(a.Ad)) continue;
                    // The counter counts only usable entries, so at most 40 fields are sent: with
                    // 45 valid fields, the 41st stops the loop and the first 40 go out.
                    if (++say > 40) break;
                    var o = new JObject { ["alan"] = a.Ad, ["baslik"] = a.Baslik ?? "" };
                    // An option list is attached only when it holds 1 to 60 items; a 61-item list
                    // is dropped and that field goes out as free text.
                    if (a.Secenekler != null && a.Secenekler.Count > 0 && a.Secenekler.Count <= 60)
                    {
                        var sd = new JArray();
                        foreach (var s in a.Secenekler) sd.Add(s);
                        o["secenekler"] = sd;
                    }
                    alanlarDizi.Add(o);
                }
                // If every entry was null or had no name, nothing is sent.
                if (alanlarDizi.Count == 0) return sonuc;
                var urunJson = new JObject { ["urun_adi"] = urunAdi ?? "", ["amazon_urun_tipi"] = productType ?? "", ["alanlar"] = alanlarDizi };
                if (!string.IsNullOrWhiteSpace(aciklamaOzet))
                {
                    // HTML/byte eksi + uzunluk siniri: prompt sismesin, token israf olmasın
                    var od = WebUtility.HtmlDecode(Regex.Replace(aciklamaOzet, "<[^>]+>", " "));
                    // Tags become spaces before entities are decoded, then whitespace runs
                    // collapse; for example "<p>A&amp;B</p>" becomes " A&amp;B ", then " A&B ",
                    // and finally "A&B".
                    od = Regex.Replace(od, "\\s+", " ").Trim();
                    // The text is capped at 600 characters after cleanup; a description that is
                    // all markup trims to empty, and the key is left out.
                    if (od.Length > 600) od = od.Substring(0, 600);
                    if (od.Length > 0) urunJson["aciklama_ozeti"] = od;
                }
                // Temperature 0 with a json_object response format asks for steady JSON output;
                // the system prompt fixes the {"alanlar":{...}} shape that the parsing below
                // expects.
                var aiPayload = new JObject
                {
                    ["model"] = ChatModel,
                    ["max_tokens"] = 1600,
                    ["temperature"] = 0,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray {
                        new JObject { ["role"] = "system", ["content"] =
                            "Sen Amazon pazaryeri icin urun karti dolduran bir uzmansin. Sana urun adi, " +
                            "varsa aciklama ozeti, Amazon urun tipi ve doldurulmasi gereken zorunlu alanlar " +
                            "verilecek. SADECE su bicimde JSON dondur: {\"alanlar\":{\"alan_adi\":\"deger\"}}. " +
                            "KURALLAR: 1) 'secenekler' listesi verilen alanda YALNIZCA o listeden bir deger sec. " +
                            "Urune uygun deger bulamiyorsan listede 'belirtilmemis', 'diger', 'yok', 'unknown', " +
                            "'not_applicable', 'other' gibi GENEL/notr bir secenek varsa ONU sec; oyle bir secenek " +
                            "de yoksa alani HIC yazma. 2) Serbest metin alaninda degeri urun adindan/aciklamadan cikar " +
                            "ya da URUNE UYGUN KISA bir deger uret: bullet_point icin urunun one cikan ozelligini anlatan " +
                            "tek cumle; item_type_name icin urun turunun Turkce kisa adi (ornegin 'Corap'); model_name/" +
                            "model_number icin urun kodu verilmisse o, yoksa addan kisa bir tanim; care_instructions icin " +
                            "kumas urunlerde yaygin guvenli ifade (ornegin 'Makinede 30 derecede yikanabilir'). " +
                            "3) Olcu/boyut alanlarinda (item_dimensions gibi) urunun turune gore GERCEKCI tahmini " +
                            "deger ver ve 'uzunluk x genislik x yukseklik birim' biciminde yaz (ornegin defter icin " +
                            "'27 x 20 x 1 cm'); agirlik icin '350 g' gibi. Malzeme yuzdesi gibi hicbir ipucuyla " +
                            "bilinemeyecek degerleri uydurma, bos gec. Guvenlik/uyari secimlerinde urun icin en " +
                            "temkinli (en kotu duruma uygun) secenegi tercih et. " +
                            "4) Cinsiyet/departman/yas alanlarini urun adindan cikar (Kadin/Erkek/Unisex, Yetiskin/Cocuk). " +
                            "Dil alanlarinda urun adinin dilini esas al ve degeri Amazon'un Ingilizce kucuk harf koduyla " +
                            "yaz (ornegin 'turkish'). " +
                            "5) KITAP katki alanlari (author, composer, editor, illustrator, narrator): urun adinda/" +
                            "aciklamada gercek kisi adi yoksa yayincilik geleneginde oldugu gibi 'Kolektif' yaz. " +
                            "6) Kitap konu kodu (subject_code) icin urunun konusuna uygun GERCEK bir BISAC kodu yaz " +
                            "(ornegin cocuk aktivite/boyama kitabi icin JNF054000). " +
                            "7) Tarih alanlarina (publication_date gibi) SADECE YYYY-AA-GG bicimi yaz (ornegin " +
                            "2015-01-01); sayfa sayisi gibi sayisal alanlara SADECE sayi yaz (birim veya kelime ekleme)."
                        },
                        new JObject { ["role"] = "user", ["content"] = urunJson.ToString(Formatting.None) }
                    }
                };
                // This is the proxy envelope: the chat payload sits in ai_payload, and referans_id
                // is a new 32-hex-digit GUID on each call, so repeat requests for the same product
                // get different references.
                var istekGovdesi = new JObject
                {
                    ["endpoint"] = "chat/completions",
                    ["islem_tipi"] = IslemTipi,
                    ["platform"] = "Amazon",
                    ["urun_kodu"] = urunAdi ?? "",
                    ["aciklama"] = "Amazon yeni kart zorunlu alan doldurma",
                    ["referans_id"] = Guid.NewGuid().ToString("N"),
                    ["product_turn_id"] = "",
                    ["ai_payload"] = aiPayload
                };
                using var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl);
                istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                istek.Content = new StringContent(istekGovdesi.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // A non-success status does not throw here; the body is read first so that any
                // error text in it can be logged.
                using var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false);
                var yanitJson = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject gov;
                // A body that is not JSON, such as an HTML error page, is logged with its status
                // code and gives an empty result.
                try { gov = JObject.Parse(yanitJson); }
                catch { log?.Invoke("[AMZ-AI] geçersiz yanıt (HTTP " + (int)yanit.StatusCode + ")"); return sonuc; }
                // Success needs both a 2xx status and a true success field; for the log text,
                // message is preferred over detail.
                if (!yanit.IsSuccessStatusCode || gov["success"] == null || !gov["success"].Value<bool>())
                {
                    var msg = gov["message"]?.ToString() ?? gov["detail"]?.ToString() ?? "";
                    log?.Invoke("[AMZ-AI] sunucu reddetti: " + msg);
                    return sonuc;
                }
                var bil = gov["billed"];
                // When the envelope reports billing, the next balance goes to BakiyeGosterimi
                // formatted in invariant culture, so a value like 12.5 keeps its dot.
                if (bil != null && bil["sonraki_bakiye_tl"] != null)
                    BakiyeGosterimi.Guncelle((bil["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A missing path anywhere along ai_response.choices[0].message.content gives null,
                // and the method returns empty.
                var icerik = gov.SelectToken("ai_response.choices[0].message.content")?.ToString();
                if (string.IsNullOrWhiteSpace(icerik)) return sonuc;
                JObject ai;
                // The model's text must itself parse as a JSON object, or nothing is returned.
                try { ai = JObject.Parse(icerik); } catch { return sonuc; }
                // Accepts either the {"alanlar":{...}} wrapper or a flat object of field names.
                var alanObj = ai["alanlar"] as JObject ?? ai;
                // Maps any casing of a requested name back to the caller's spelling; if two names
                // differ only in case, the one listed last wins.
                var istenenAdlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in alanlar)
                    if (!string.IsNullOrWhiteSpace(a?.Ad)) istenenAdlar[a.Ad] = a.Ad;
                foreach (var p in alanObj.Properties())
                {
                    var deger = p.Value?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(deger)) continue;
                    // Names that were not requested and blank values are skipped; a non-string
                    // value becomes its JSON text, so 3 becomes "3".
                    if (!istenenAdlar.TryGetValue(p.Name, out var gercekAd)) continue;
                    sonuc[gercekAd] = deger;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log?.Invoke("[AMZ-AI] ulaşılamadı: " + ex.Message); }
            // Cancellation is rethrown; any other exception is logged with its message, and
            // whatever sonuc holds is returned.
            return sonuc;
        }
    }
}
