/*
 * Reads the current state of one question from the Trendyol QnA seller API. It reports whether the
 * question still waits for an answer, along with any answer text and date, a rejection flag and a
 * reason. OkuAsync returns a SoruDurumOkuma for bad input, HTTP errors, unreadable JSON and
 * network failures, with Okundu not set to true and a Turkish Durum saying why. These cases are
 * also logged to GelistiriciGunlugu. Only cancellation by the caller is rethrown. AyniCevap
 * compares two answer texts after HTML decoding, whitespace collapsing and Turkish lowercasing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class TrendyolSoruDurumu
    {
        /// <summary>
        /// Created once through GuvenliHttp.Olustur with 45 seconds and shared by every call.
        /// </summary>
        private static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(45));

        private const string QnaKok = "https://apigw.trendyol.com/integration/qna/sellers/";

        /// <summary>
        /// The only status treated as open.
        /// </summary>
        public const string BEKLIYOR = "WAITING_FOR_ANSWER";

        /// <summary>
        /// Lowercasing with tr-TR turns "I" into "ı" and "İ" into "i".
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        public static async Task<SoruDurumOkuma> OkuAsync(string sellerId, string apiKey, string apiSecret,
            string soruId, CancellationToken ct)
        {
            var sonuc = new SoruDurumOkuma();
            var satici = (sellerId ?? "").Trim();
            var no = (soruId ?? "").Trim();
            long sayi;
            // The seller id must not be blank. The question id must be digits only, since
            // NumberStyles.None rejects signs, spaces and separators, and it must be positive.
            // "00123" is accepted and sent as 123. Invalid input returns without a request.
            if (satici.Length == 0 || !long.TryParse(no, NumberStyles.None, CultureInfo.InvariantCulture, out sayi) || sayi <= 0)
            {
                sonuc.Durum = "geçersiz soru numarası";
                return sonuc;
            }

            try
            {
                // The URL uses the parsed number, not the raw text, and escapes the seller id.
                var url = QnaKok + Uri.EscapeDataString(satici) + "/questions/" +
                          sayi.ToString(CultureInfo.InvariantCulture);
                using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Basic authentication from "key:secret" in ASCII. A missing key or secret
                    // becomes an empty part.
                    var dizge = (apiKey ?? "") + ":" + (apiSecret ?? "");
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.ASCII.GetBytes(dizge)));
                    istek.Headers.TryAddWithoutValidation("User-Agent", "normerex_dev");
                    istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        sonuc.HttpKodu = (int)yanit.StatusCode;
                        // The body is read before the status check so that failures can log up to
                        // 300 characters of it.
                        var icerik = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!yanit.IsSuccessStatusCode)
                        {
                            sonuc.Durum = "HTTP " + sonuc.HttpKodu;
                            GelistiriciGunlugu.Yaz("[TY-DURUM] " + satici + "/" + no + " okunamadı: HTTP " +
                                                   sonuc.HttpKodu + " " + Kisalt(icerik, 300));
                            return sonuc;
                        }

                        JObject kok;
                        try
                        {
                            using (var okuyucu = new JsonTextReader(new StringReader(icerik ?? "")))
                            {
                                // DateParseHandling.None keeps date-like strings as plain strings,
                                // so Metin returns their raw text.
                                okuyucu.DateParseHandling = DateParseHandling.None;
                                kok = JToken.ReadFrom(okuyucu) as JObject;
                            }
                        }
                        catch
                        {
                            kok = null;
                        }

                        // A parse failure or a non-object root leaves kok null, which is reported
                        // as "beklenmeyen yanıt".
                        var durum = kok == null ? null : Metin(kok["status"]);
                        if (string.IsNullOrWhiteSpace(durum))
                        {
                            sonuc.Durum = "beklenmeyen yanıt";
                            GelistiriciGunlugu.Yaz("[TY-DURUM] " + satici + "/" + no + " beklenmeyen yanıt: " +
                                                   Kisalt(icerik, 300));
                            return sonuc;
                        }

                        // Rejects a response for another question. A response with no id is
                        // accepted.
                        var gelenKimlik = Metin(kok["id"]);
                        if (!string.IsNullOrWhiteSpace(gelenKimlik) &&
                            gelenKimlik != sayi.ToString(CultureInfo.InvariantCulture))
                        {
                            sonuc.Durum = "yanıt başka soruya ait";
                            GelistiriciGunlugu.Yaz("[TY-DURUM] " + satici + "/" + no + " yanıtı başka soruya ait: " +
                                                   gelenKimlik);
                            return sonuc;
                        }

                        // The status is compared in upper case, so Acik is true only for exactly
                        // WAITING_FOR_ANSWER.
                        durum = durum.Trim().ToUpperInvariant();
                        sonuc.Okundu = true;
                        sonuc.Durum = durum;
                        sonuc.Acik = durum == BEKLIYOR;

                        // The answer may be an object with text and creationDate, or a plain value
                        // taken as the text. An array yields no text, because Metin ignores
                        // containers.
                        var cevap = kok["answer"];
                        if (cevap != null && cevap.Type != JTokenType.Null)
                        {
                            if (cevap.Type == JTokenType.Object)
                            {
                                sonuc.CevapMetni = Metin(cevap["text"]);
                                sonuc.CevapTarihi = EpochTarih(cevap["creationDate"]);
                            }
                            else
                            {
                                sonuc.CevapMetni = Metin(cevap);
                            }
                        }

                        var reddedilen = kok["rejectedAnswer"];
                        // Counts as rejected when rejectedAnswer is present and not null, and is
                        // either a non-object or an object with at least one property. An empty {}
                        // does not count.
                        sonuc.CevapReddedildi = reddedilen != null && reddedilen.Type != JTokenType.Null &&
                                                (reddedilen.Type != JTokenType.Object || reddedilen.HasValues);
                        // Falls back to reportReason when reason is missing or blank.
                        sonuc.RedSebebi = Metin(kok["reason"]) ?? Metin(kok["reportReason"]);
                        // An explanation is set only for questions that are no longer open.
                        if (!sonuc.Acik)
                            sonuc.Aciklama = NotrAciklama(durum);
                        return sonuc;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller goes up to the caller instead of being turned into a
                // result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other OperationCanceledException, such as the HttpClient timeout, is
                // reported as "zaman aşımı". Every other exception is labeled "ağ hatası" and its
                // message is logged.
                sonuc.Durum = ex is OperationCanceledException ? "zaman aşımı" : "ağ hatası";
                GelistiriciGunlugu.Yaz("[TY-DURUM] " + satici + "/" + no + " okunamadı: " +
                                       (ex is OperationCanceledException ? "zaman aşımı" : ex.Message));
                return sonuc;
            }
        }

        /// <summary>
        /// Returns false when either side is empty after normalizing, even when both are. "Evet
        /// İADE var" and "evet iade var" are equal once spaces are collapsed and İ lowers to i.
        /// </summary>
        public static bool AyniCevap(string a, string b)
        {
            var na = Normal(a);
            var nb = Normal(b);
            if (na.Length == 0 || nb.Length == 0)
                return false;
            return string.Equals(na, nb, StringComparison.Ordinal);
        }

        /// <summary>
        /// Trims and upper-cases first, so matching ignores case. Unknown statuses get the general
        /// text.
        /// </summary>
        internal static string NotrAciklama(string durum)
        {
            switch ((durum ?? "").Trim().ToUpperInvariant())
            {
                case "ANSWERED": return "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.";
                case "UNANSWERED": return "Bu sorunun cevap süresi dolmuş; cevabınız gönderilmedi.";
                case "REPORTED": return "Bu soru pazaryerinde bildirilmiş ve kapatılmış; cevabınız gönderilmedi.";
                case "REJECTED": return "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.";
                default: return "Bu soru pazaryerinde artık cevap beklemiyor; cevabınız gönderilmedi.";
            }
        }

        private static string Normal(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";
            var metin = WebUtility.HtmlDecode(s);
            // A second decode handles text that was encoded twice. For example, "&amp;amp;"
            // becomes "&amp;" and then "&".
            if (metin.IndexOf("&#", StringComparison.Ordinal) >= 0 ||
                metin.IndexOf("&amp;", StringComparison.Ordinal) >= 0)
                metin = WebUtility.HtmlDecode(metin);
            // Collapses every run of whitespace to one space before trimming, so differences in
            // line breaks or spacing do not matter.
            metin = Regex.Replace(metin, @"\s+", " ").Trim();
            return metin.ToLower(Tr);
        }

        /// <summary>
        /// Returns null for a missing token, a JSON null, any object or array, and blank text.
        /// Otherwise it returns the trimmed string form of the value.
        /// </summary>
        private static string Metin(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t is JContainer)
                return null;
            var metin = t.ToString();
            return string.IsNullOrWhiteSpace(metin) ? null : metin.Trim();
        }

        /// <summary>
        /// Reads milliseconds since the Unix epoch and converts them to local time. Zero, negative
        /// or unparsable values give null, as does a value out of range, which is caught.
        /// </summary>
        private static DateTime? EpochTarih(JToken t)
        {
            var metin = Metin(t);
            long ms;
            if (metin != null && long.TryParse(metin, NumberStyles.Any, CultureInfo.InvariantCulture, out ms) && ms > 0)
            {
                try { return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Puts a log excerpt on one line by turning line breaks into spaces. Text longer than
        /// enFazla is cut and ends with "…".
        /// </summary>
        private static string Kisalt(string s, int enFazla)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= enFazla ? s : s.Substring(0, enFazla) + "…";
        }
    }
}
