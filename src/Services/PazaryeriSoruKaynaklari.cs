/*
 * Holds the data used when fetching customer questions from marketplaces and the helpers shared by
 * the question sources. SoruMagazasi names a store to query, PazaryeriSorusu holds one fetched
 * question, and SoruCekimSonucu is a fetch result whose Hata tells a failure apart from an empty
 * list. PazaryeriSoruKaynaklari keeps the source registry looked up by marketplace name, plus
 * settings keys, image and status helpers, order-topic detection and the call that loads store
 * lists from the central server. GuvenliHttp builds clients with TLS 1.2 and strict certificate
 * checks, and SoruJson reads loosely shaped JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Soruları çekilecek bir pazaryeri mağazası.
    /// </summary>
    public sealed class SoruMagazasi
    {
        public string Pazaryeri;   // pazaryeri adı (ör. "Hepsiburada")
        public string MagazaId;    // mağaza/satıcı kimliği
        public string MagazaAdi;   // gösterim
        internal string Kimlik;    // kimlik doğrulama bilgisi — hiçbir yüzeye dökülmez
        internal string Gizli;     // kimlik doğrulama gizli anahtarı

        /// <summary>
        /// Only null triggers each fallback, so an empty MagazaAdi is shown as an empty string.
        /// </summary>
        public override string ToString()
        {
            return MagazaAdi ?? MagazaId ?? "Bilinmeyen Mağaza";
        }
    }

    public sealed class PazaryeriSorusu
    {
        public string Pazaryeri;
        public string MagazaId;
        public string MagazaAdi;
        public string SoruId;
        public string Musteri;
        public string UrunAdi;
        public string UrunKodu;
        public string SoruMetni;
        public DateTime? OlusmaTarihi;
        public DateTime? SoruGunu;
        public DateTime? SonCevapTarihi;
        public bool SiparisleIlgili;
        public string WebUrl;
        public string ResimUrl;       // pazaryeri görsellerinin satır satır birleşimi
        public string UrunBilgisiNotu;
        public List<string> PazaryeriGorselleri = new List<string>();
    }

    public sealed class SoruCekimSonucu
    {
        public List<PazaryeriSorusu> Sorular = new List<PazaryeriSorusu>();
        public string Hata;          // çekim başarısızsa neden — boş liste ile "soru yok" karışmaz
        /// <summary>
        /// Success is the absence of a message, so a failing fetch must set a non-blank Hata for
        /// callers to tell it from an empty question list.
        /// </summary>
        public bool Tam { get { return string.IsNullOrWhiteSpace(Hata); } }
    }

    /// <summary>
    /// Pazaryeri soru kaynaklarının kaydı ve ortak yardımcıları.
    /// </summary>
    public static class PazaryeriSoruKaynaklari
    {
        /// <summary>
        /// Order matters only for Bul, which returns the first source whose Pazaryeri matches.
        /// </summary>
        public static readonly IPazaryeriSoruKaynagi[] Hepsi = new IPazaryeriSoruKaynagi[]
        {
            new HepsiburadaSoruKaynagi(),
            new N11SoruKaynagi(),
            new IdefixSoruKaynagi(),
            new CiceksepetiSoruKaynagi(),
            new PazaramaSoruKaynagi(),
        };

        /// <summary>
        /// The input is trimmed and compared ordinally, ignoring case, so " x " and "X" find the
        /// same source; no alias folding is done, and null means no source matched.
        /// </summary>
        public static IPazaryeriSoruKaynagi Bul(string pazaryeri)
        {
            foreach (IPazaryeriSoruKaynagi k in Hepsi)
                if (string.Equals(k.Pazaryeri, (pazaryeri ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return k;
            return null;
        }

        // Trendyol (ya da pazaryeri boşsa) için anahtar, öneksiz mağaza kimliğidir.
        public static string AyarAnahtari(string pazaryeri, string magazaId)
        {
            string p = (pazaryeri ?? "").Trim().ToLowerInvariant();
            if (p.Length == 0 || p == "trendyol")
                return magazaId;
            // Other marketplaces get a lowercased prefix, e.g. ("Hepsiburada", "123") gives
            // "hepsiburada|123", which keeps them apart from Trendyol's plain ids.
            return p + "|" + magazaId;
        }

        /// <summary>
        /// Soru listesi için pazaryerine özgü gün penceresi; 0 ise pencere uygulanmaz.
        /// </summary>
        internal static int ListePenceresiGun(string pazaryeri)
        {
            // Only the exact lowercased names match, so "Çiçeksepeti" written with Turkish letters
            // lowercases to "çiçeksepeti" and gets no window.
            string p = (pazaryeri ?? "").Trim().ToLowerInvariant();
            if (p == "idefix") return 30;
            if (p == "ciceksepeti") return 30;
            return 0;
        }

        /// <summary>
        /// Adds normalised addresses up to six in total, counting ones already present, skipping
        /// blanks and exact duplicates; ResimUrl is then rebuilt from the whole list, or left as it
        /// was if the list is still empty.
        /// </summary>
        internal static void GorselEkle(PazaryeriSorusu s, IEnumerable<string> adresler)
        {
            if (s == null || adresler == null) return;
            if (s.PazaryeriGorselleri == null) s.PazaryeriGorselleri = new List<string>();
            foreach (string a in adresler)
            {
                if (s.PazaryeriGorselleri.Count >= 6) break;
                string ne = SoruGorselleri.Normallestir(a);
                if (string.IsNullOrWhiteSpace(ne) || s.PazaryeriGorselleri.Contains(ne)) continue;
                s.PazaryeriGorselleri.Add(ne);
            }
            if (s.PazaryeriGorselleri.Count > 0)
                s.ResimUrl = string.Join("\n", s.PazaryeriGorselleri);
        }

        internal static void GorselEkle(PazaryeriSorusu s, string adres)
        {
            if (string.IsNullOrWhiteSpace(adres)) return;
            GorselEkle(s, new[] { adres });
        }

        internal const string AciklamaCevaplanmis = "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.";
        internal const string AciklamaSuresiDolmus = "Bu sorunun cevap süresi dolmuş; cevabınız gönderilmedi.";
        internal const string AciklamaKapatilmis = "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.";
        /// <summary>
        /// Both texts state 60 seconds, the same timeout given to _merkezHttp.
        /// </summary>
        internal const string ZamanAsimiListeHatasi = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı).";
        internal const string ZamanAsimiCevapHatasi = "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.";

        /// <summary>
        /// Logs only when a reason is given; the result has Okundu false and every other field left
        /// at its default.
        /// </summary>
        internal static SoruDurumOkuma DurumBilinmiyor(string gorunenAd, string soruId, string neden)
        {
            if (!string.IsNullOrWhiteSpace(neden))
                GelistiriciGunlugu.Yaz("[PZ-SORU-DURUM] " + gorunenAd + " soru " + soruId + " durumu okunamadı: " + neden);
            // Durum okunamadıysa soru cevaplanmış sayılmaz.
            return new SoruDurumOkuma { Okundu = false };
        }

        internal static SoruDurumOkuma DurumAcik(string hamDurum)
        {
            return new SoruDurumOkuma { Okundu = true, Acik = true, Durum = hamDurum };
        }

        /// <summary>
        /// A blank answer text becomes null and any other is trimmed; the raw status and
        /// explanation are kept as given.
        /// </summary>
        internal static SoruDurumOkuma DurumKapali(string hamDurum, string cevapMetni, string aciklama)
        {
            return new SoruDurumOkuma
            {
                Okundu = true,
                Acik = false,
                Durum = hamDurum,
                CevapMetni = string.IsNullOrWhiteSpace(cevapMetni) ? null : cevapMetni.Trim(),
                Aciklama = aciklama
            };
        }

        // Konusunda bu sözcüklerden biri geçen soru siparişle ilgili sayılır.
        private static readonly string[] SiparisSozcukleri = { "sipariş", "siparis", "kargo", "iade", "fatura", "teslimat", "iptal", "değişim", "degisim" };

        /// <summary>
        /// Lowercases with Turkish rules and checks substrings, so "KARGO" matches and so does any
        /// longer word containing a listed one, such as "iadesi".
        /// </summary>
        internal static bool SiparisKonusuMu(string konu)
        {
            if (string.IsNullOrWhiteSpace(konu)) return false;
            string k = konu.ToLower(new CultureInfo("tr-TR"));
            foreach (string s in SiparisSozcukleri)
                if (k.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// One shared client with a 60 second timeout for every central-server call.
        /// </summary>
        private static readonly HttpClient _merkezHttp = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));

        /// <summary>
        /// POSTs by default or GETs when getIle is set, sending the current token as Bearer, or an
        /// empty one if there is none. The HTTP status is not checked: the body must be a JSON
        /// object with a "magazalar" array and "success" true, otherwise an exception naming
        /// gorunenAd and any "message" is thrown.
        /// </summary>
        internal static async Task<JArray> MerkezdenMagazalarAsync(string url, string gorunenAd, CancellationToken ct, bool getIle = false)
        {
            string govde;
            using (var istek = new HttpRequestMessage(getIle ? HttpMethod.Get : HttpMethod.Post, url))
            {
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? "");
                using (HttpResponseMessage yanit = await _merkezHttp.SendAsync(istek, ct).ConfigureAwait(false))
                    govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            JObject merkez;
            try { merkez = JObject.Parse(govde ?? ""); }
            catch { throw new Exception(gorunenAd + " mağaza listesi okunamadı."); }
            var magazalar = merkez["magazalar"] as JArray;
            // Oku turns a JSON boolean true into "True", so the case-insensitive comparison
            // accepts both a boolean and the string "true".
            if (magazalar == null || !string.Equals(SoruJson.Oku(merkez, "success"), "true", StringComparison.OrdinalIgnoreCase))
                throw new Exception(gorunenAd + " mağaza listesi alınamadı: "
                    + (SoruJson.Oku(merkez, "message") ?? "merkez başarısız cevap verdi."));
            return magazalar;
        }

        /// <summary>
        /// Newlines become spaces and the ends are trimmed before cutting, e.g. ("ab\ncd", 3) gives
        /// "ab " with the trailing space kept; null gives "".
        /// </summary>
        internal static string Kisalt(string s, int enFazla)
        {
            if (s == null) return "";
            s = s.Replace("\n", " ").Replace("\r", " ").Trim();
            return s.Length <= enFazla ? s : s.Substring(0, enFazla);
        }
    }

    /// <summary>
    /// The static constructor ORs TLS 1.2 into the process-wide protocol set, keeping any protocol
    /// already enabled, before the first client is built.
    /// </summary>
    internal static class GuvenliHttp
    {
        // TLS 1.2 süreç genelinde açılır; pazaryeri API'leri eski protokolleri reddeder.
        static GuvenliHttp() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

        /// <summary>
        /// Verilen zaman aşımıyla, yalnızca hatasız doğrulanan sertifikaları kabul eden bir
        /// HttpClient oluşturur.
        /// </summary>
        public static HttpClient Olustur(TimeSpan zamanAsimi)
        {
            // Each call creates a new handler and client, so callers keep the result as
            // _merkezHttp does; the callback rejects any certificate with policy errors, such as a
            // self-signed or name-mismatched one.
            var h = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback =
                    (istek, sertifika, zincir, hatalar) => hatalar == System.Net.Security.SslPolicyErrors.None
            });
            h.Timeout = zamanAsimi;
            return h;
        }
    }

    internal static class SoruJson
    {
        /// <summary>
        /// Property names that may wrap a payload array, tried in this order and matched
        /// case-insensitively.
        /// </summary>
        private static readonly string[] ZarfAdlari =
            { "data", "issues", "items", "content", "result", "results", "questions", "productQuestions" };

        // Önce kök dizi, yoksa bilinen zarfların içindeki dizi aranır.
        public static JArray DiziBul(string govde)
        {
            // Blank or unparsable bodies give null instead of throwing; dates stay as strings so
            // TarihCevir can parse them.
            if (string.IsNullOrWhiteSpace(govde)) return null;
            JToken kok;
            try
            {
                using (var jr = new JsonTextReader(new StringReader(govde))
                    { DateParseHandling = DateParseHandling.None })
                    kok = JToken.ReadFrom(jr);
            }
            catch { return null; }
            return DiziAra(kok, 0);
        }

        public static JObject NesneOku(string govde)
        {
            // Unlike DiziBul, this throws on invalid JSON, on a null or empty body, and with an
            // InvalidCastException when the root is not an object.
            using (var jr = new JsonTextReader(new StringReader(govde ?? "")) { DateParseHandling = DateParseHandling.None })
                return (JObject)JToken.ReadFrom(jr);
        }

        /// <summary>
        /// Searches depth-first through ZarfAdlari: an array up to three envelopes deep is found,
        /// as in {"data":{"items":{"content":[...]}}}, but not one more level down; the first
        /// envelope name in list order that leads to an array wins.
        /// </summary>
        private static JArray DiziAra(JToken t, int derinlik)
        {
            var d = t as JArray;
            if (d != null) return d;
            var o = t as JObject;
            if (o == null || derinlik > 2) return null;
            foreach (string z in ZarfAdlari)
            {
                JToken alt = o.GetValue(z, StringComparison.OrdinalIgnoreCase);
                if (alt == null) continue;
                JArray bulunan = DiziAra(alt, derinlik + 1);
                if (bulunan != null) return bulunan;
            }
            return null;
        }

        // Yol boyunca nesne alanlarını izler; dizi ya da nesne değerlerinde null döner.
        public static string Oku(JToken t, params string[] yol)
        {
            JToken c = t;
            foreach (string ad in yol)
            {
                var o = c as JObject;
                // A path that reaches a non-object before its last name gives null.
                if (o == null) return null;
                c = o.GetValue(ad, StringComparison.OrdinalIgnoreCase);
                if (c == null || c.Type == JTokenType.Null) return null;
            }
            // Objects and arrays give null; other values are stringified and trimmed, and a blank
            // result becomes null.
            if (c is JContainer) return null;
            string d = c.ToString();
            return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
        }

        /// <summary>
        /// HTML varlıklarını çözer; çift kodlanmış metin bir kez daha çözülür.
        /// </summary>
        public static string Temizle(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            // Null or blank input is returned untrimmed; a second pass runs only if "&#" or
            // "&amp;" remains, so "&amp;lt;" ends as "&lt;".
            string d = WebUtility.HtmlDecode(s);
            // At most two passes: "&amp;amp;" becomes "&amp;" and then "&". A third encoding layer
            // stays.
            if (d.IndexOf("&#", StringComparison.Ordinal) >= 0 || d.IndexOf("&amp;", StringComparison.Ordinal) >= 0)
                d = WebUtility.HtmlDecode(d); // çift kodlanmış gövde
            return d.Trim();
        }

        // Saat dilimi bilgisi olan tarih yerel saate çevrilir.
        public static DateTime? TarihCevir(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            DateTimeOffset off;
            // A trailing Z or ±hh:mm / ±hhmm marks an offset; such values are converted to the
            // machine's local time.
            if ((s.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(s, @"[+-]\d{2}:?\d{2}$"))
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out off))
                return off.LocalDateTime;
            // Values without an offset are parsed with the invariant culture and returned
            // unconverted; anything unparsable gives null.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return null;
        }
    }
}
