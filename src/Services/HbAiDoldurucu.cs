/*
 * Asks a chat model, through an authenticated proxy, to fill the fields that Hepsiburada rejects
 * when blank, and returns a dictionary from field name to value. OnerAlAsync first charges once
 * per product key through UcretKesAsync, which records charged keys in a process-wide set guarded
 * by a lock. It then describes the product and the requested fields (reusing
 * AmazonAiDoldurucu.AlanIstek) in JSON and posts that inside a proxy envelope with a shared
 * HttpClient. The model's reply is filtered down to the requested names. Failures other than
 * cancellation are logged and give an empty dictionary.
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
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Hepsiburada eksik bilgi düzeltme - Hepsiburada'nin "boş bırakılamaz" dediği alanları
    /// yapay zekâ ile doldurur.
    /// </summary>
    public static class HbAiDoldurucu
    {
        private const string ProxyUrl = "https://ai.proxy.example/v1/proxy";
        private const string ChatModel = "qwen3.5:9b";
        /// <summary>
        /// Used both as the envelope's islem_tipi and as the operation type passed to the charge.
        /// </summary>
        private const string IslemTipi = "HB_EKSIK_BILGI_DUZELTME";
        private static readonly HttpClient _http = YeniHttp();
        /// <summary>
        /// Holds the keys already charged in this process, compared case-insensitively; it lives
        /// only in memory and entries are never removed, so a restart permits a new charge for the
        /// same key.
        /// </summary>
        private static readonly HashSet<string> _ucretKesilen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _ucretKesilen; it is held only around the set check and the add, never across an
        /// await.
        /// </summary>
        private static readonly object _kilit = new object();
        private static HttpClient YeniHttp()
        {
            // TLS 1.2 is added to the process-wide protocol flags without removing any that are
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            return new HttpClient { Timeout = TimeSpan.FromSeconds(180) };
        }
        /// <summary>Aynı ürüne yapay zekâ isteği tekrar yapıldığında ücretin ikinci kez kesilmesini önler.</summary>
        private static async Task UcretKesAsync(string urunAnahtari, CancellationToken ct)
        {
            // A null or whitespace key charges nothing.
            string anahtar = (urunAnahtari ?? "").Trim();
            if (anahtar.Length == 0) return;
            // A key that was already charged returns at once, with no call.
            lock (_kilit) { if (_ucretKesilen.Contains(anahtar)) return; }
            try
            {
                // Aynı ürün bir kez ücretlenir; hata olursa kısa bir beklemeden sonra bir kez daha denenir
                await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_urun", "Hepsiburada", anahtar,
                    IslemTipi, ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { throw; }
            catch
            {
                // One retry follows after 750 ms; if the retry also throws, the exception leaves
                // this method before the key is recorded, OnerAlAsync's outer catch logs it, and a
                // later call for the same key tries to charge again.
                await Task.Delay(750, ct).ConfigureAwait(false);
                await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_urun", "Hepsiburada", anahtar,
                    IslemTipi, ct).ConfigureAwait(false);
            }
            // The key is recorded only after a charge call returned without throwing.
            lock (_kilit) { _ucretKesilen.Add(anahtar); }
        }
        /// <summary>Hepsiburada'nin "boş bırakılamaz" dediği alanları doldururur.</summary>
        public static async Task<Dictionary<string, string>> OnerAlAsync(
            string urunAnahtari, string urunAdi, string kategoriAdi, string aciklama,
            List<AmazonAiDoldurucu.AlanIstek> alanlar, Action<string> log, CancellationToken ct)
        {
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            if (alanlar == null || alanlar.Count == 0) return sonuc;
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return sonuc;
            try
            {
                // The charge happens before the request is built, so it is spent even if the model
                // call later fails; repeat calls for the same key skip it.
                await UcretKesAsync(urunAnahtari, ct).ConfigureAwait(false);
                var istenenAdlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var alanlarDizi = new JArray();
                foreach (var a in alanlar)
                {
                    if (a == null || string.IsNullOrWhiteSpace(a.Ad)) continue;
                    // The name map is built only from entries that are actually sent, and unlike
                    // the Amazon filler, this loop has no cap on field count.
                    istenenAdlar[a.Ad] = a.Ad;
                    var o = new JObject { ["alan"] = a.Ad, ["baslik"] = a.Baslik ?? "" };
                    // Option lists of 1 to 500 entries are sent; an empty or longer list leaves
                    // the field as free text.
                    if (a.Secenekler != null && a.Secenekler.Count > 0 && a.Secenekler.Count <= 500)
                        o["secenekler"] = new JArray(a.Secenekler);
                    alanlarDizi.Add(o);
                }
                if (alanlarDizi.Count == 0) return sonuc;
                var urunJson = new JObject
                {
                    ["urun_adi"] = urunAdi ?? "",
                    ["hepsiburada_kategorisi"] = kategoriAdi ?? "",
                    ["alanlar"] = alanlarDizi
                };
                if (!string.IsNullOrWhiteSpace(aciklama))
                {
                    // Tags become spaces, entities are decoded, whitespace collapses, and the
                    // result is capped at 600 characters, so "<b>X</b>&nbsp;Y" ends as "X Y".
                    var od = WebUtility.HtmlDecode(Regex.Replace(aciklama, "<[^>]+>", " "));
                    od = Regex.Replace(od, "\\s+", " ").Trim();
                    if (od.Length > 600) od = od.Substring(0, 600);
                    if (od.Length > 0) urunJson["aciklama_ozeti"] = od;
                }
                // max_tokens is 600 here, compared with 1600 for the Amazon card; the prompt asks
                // for values chosen exactly as written in the given lists and for no field to be
                // left empty.
                var aiPayload = new JObject
                {
                    ["model"] = ChatModel,
                    ["max_tokens"] = 600,
                    ["temperature"] = 0,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray {
                        new JObject { ["role"] = "system", ["content"] =
                            "Sen Hepsiburada pazaryeri icin urun bilgisini tamamlayan bir uzmansin. Sana urun adi, " +
                            "varsa aciklama ozeti, Hepsiburada kategorisi ve Hepsiburada'nin 'bos birakilamaz' " +
                            "dedigi alanlar verilecek. SADECE su bicimde JSON dondur: " +
                            "{\"alanlar\":{\"alan_adi\":\"deger\"}}. KURALLAR: 1) 'secenekler' listesi verilen " +
                            "alanda YALNIZCA o listeden, listede yazildigi gibi bir deger sec. 2) Renk alaninda " +
                            "urun adinda ya da aciklamasinda gecen rengi sec. Renk yazmiyorsa o urun turunde en " +
                            "yaygin rengi sec (ornegin akilli saat, sarj cihazi, kablo icin Siyah ya da Beyaz). " +
                            "'Cok Renkli' gibi bir secenegi yalniz urun gercekten cok renkliyse sec. 3) Beden " +
                            "alaninda urun adinda beden geciyorsa onu sec; urun tek beden ya da ayarlanabilir ise " +
                            "listedeki 'Standart', 'Tek Ebat', 'Tek Beden' gibi secenegi sec. 4) Secenek listesi " +
                            "olmayan alana urune uygun kisa bir deger yaz. 5) Verilen hicbir alani bos birakma."
                        },
                        new JObject { ["role"] = "user", ["content"] = urunJson.ToString(Formatting.None) }
                    }
                };
                // urun_kodu carries urunAnahtari, the same key used for charging, not the product
                // name.
                var istekGovdesi = new JObject
                {
                    ["endpoint"] = "chat/completions",
                    ["islem_tipi"] = IslemTipi,
                    ["platform"] = "Hepsiburada",
                    ["urun_kodu"] = urunAnahtari ?? "",
                    ["aciklama"] = "Hepsiburada eksik bilgi duzeltme",
                    ["referans_id"] = Guid.NewGuid().ToString("N"),
                    ["product_turn_id"] = "",
                    ["ai_payload"] = aiPayload
                };
                using var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl);
                istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                istek.Content = new StringContent(istekGovdesi.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // The status is checked only after the body is parsed, so a rejection message in
                // the body can be logged.
                using var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false);
                var yanitJson = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject gov;
                try { gov = JObject.Parse(yanitJson); }
                catch { log?.Invoke("yapay zekâ geçersiz yanıt verdi (HTTP " + (int)yanit.StatusCode + ")"); return sonuc; }
                // Success needs a 2xx status and a true success field; message is preferred over
                // detail in the log.
                if (!yanit.IsSuccessStatusCode || gov["success"] == null || !gov["success"].Value<bool>())
                {
                    log?.Invoke("yapay zekâ sunucusu reddetti: " + (gov["message"]?.ToString() ?? gov["detail"]?.ToString() ?? ""));
                    return sonuc;
                }
                var bil = gov["billed"];
                // The next balance, when present, is passed on in invariant culture.
                if (bil != null && bil["sonraki_bakiye_tl"] != null)
                    BakiyeGosterimi.Guncelle((bil["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var icerik = gov.SelectToken("ai_response.choices[0].message.content")?.ToString();
                if (string.IsNullOrWhiteSpace(icerik)) return sonuc;
                JObject ai;
                try { ai = JObject.Parse(icerik); } catch { return sonuc; }
                // Accepts either the {"alanlar":{...}} wrapper or a flat object of names.
                var alanObj = ai["alanlar"] as JObject ?? ai;
                foreach (var p in alanObj.Properties())
                {
                    var deger = p.Value?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(deger)) continue;
                    // Names match case-insensitively and are written back with the caller's
                    // spelling; unrequested names and blank values are dropped.
                    if (!istenenAdlar.TryGetValue(p.Name, out var gercekAd)) continue;
                    sonuc[gercekAd] = deger;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log?.Invoke("yapay zekâya ulaşılamadı: " + GunlukMaskesi.Maskele(ex.Message)); }
            // Returns empty on every failure path, or the matched values on success.
            return sonuc;
        }
    }
}
