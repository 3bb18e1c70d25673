/*
 * Talks to a single remote endpoint for the mobile bridge. Each call posts a JSON body with an
 * "action" field through OturumServisi.TokenluPostAsync, CagirAsync parses the reply, and only a
 * boolean "success" of true counts as success. The calls cover access keys (create, list, revoke),
 * sending questions with cleaned product descriptions, fetching pending answers and draft
 * requests, writing drafts back, closing questions, and reporting results. Replies are read
 * leniently: missing fields fall back to defaults or null, so older server replies still parse.
 * Two pieces of static state are shared: the last successful key list, and a one-hour breaker that
 * SorulariGonderAsync trips when the server answers "silent" questions without advertising that
 * capability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Stateless apart from the key-list cache and the silent-send breaker, both guarded by their
    /// own lock objects.
    /// </summary>
    public static class MobilKopruServisi
    {
        public const string Kok = "https://www.bookshop.example/opencart_pazaryeri_entegrasyonu/pazarapiapp/";
        /// <summary>
        /// Every request in this class goes to this one endpoint; the "action" field in the body
        /// selects the operation.
        /// </summary>
        private const string Uc = Kok + "pazarapi_mobil.php";

        /// <summary>
        /// One access key as the server reports it. Kapsam is "magaza" for a single store, or
        /// "uyelik" for a membership-wide key whose Pazaryeri and MagazaId are "*". OtoOnayEtkin
        /// stays null when the server left the field out or sent null.
        /// </summary>
        public sealed class Anahtar
        {
            public int Id;
            public string ApiKey;
            public string ApiSecret;
            public string Pazaryeri;
            public string MagazaId;
            public string MagazaAdi;
            public string SahipAdi;
            public bool Aktif;
            public string Olusturma;
            public string SonKullanim;
            public int CihazSayisi;
            public int Bekleyen;
            public bool? OtoOnayEtkin;
            public string OtoOnayKaynak;
            public int BekleyenEski;
            public string Kapsam = "magaza";
        }

        /// <summary>
        /// One auto-approval setting row; Seviye comes from the server, or from SeviyeTuret when
        /// the server omits it.
        /// </summary>
        public sealed class OtoOnayAyari
        {
            public string Pazaryeri;
            public string MagazaId;
            public bool Aktif;
            public string Seviye;
            public string Degisim;
        }

        /// <summary>
        /// SunucuYeni is true only when the reply contained an "oto_onay" array, even an empty one,
        /// so callers can tell a newer server from an older one.
        /// </summary>
        public sealed class AnahtarListesi
        {
            public List<Anahtar> Anahtarlar = new List<Anahtar>();
            public bool SunucuYeni;
            public List<OtoOnayAyari> OtoOnay = new List<OtoOnayAyari>();
            public HashSet<string> Yetenekler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Silent and old-group sending needs both capabilities; either one alone is not
            /// enough.
            /// </summary>
            public bool EskiSorularBilir
            {
                get { return Yetenekler.Contains(YetenekSessiz) && Yetenekler.Contains(YetenekEskiGrup); }
            }
            public bool OtoOnaySeviyeli
            {
                get { return Yetenekler.Contains(YetenekOtoOnaySeviye); }
            }
        }

        /// <summary>
        /// These names double as JSON field names: "sessiz" and "eski_grup" are per-question flags
        /// in soru_gonder, and "soru_sonuclari" is the reply key for per-question results.
        /// </summary>
        public const string YetenekSessiz = "sessiz";
        public const string YetenekEskiGrup = "eski_grup";
        public const string YetenekSoruSonuclari = "soru_sonuclari";
        public const string YetenekOtoOnaySeviye = "oto_onay_seviye";

        /// <summary>
        /// The description limit that SorulariGonderAsync uses. The raw limit caps input before any
        /// regex runs. The two-second timeout throws RegexMatchTimeoutException, which
        /// UrunAciklamasiTemizle catches to switch to the regex-free cleaner.
        /// </summary>
        public const int UrunAciklamasiEnFazla = 1500;
        private const int AciklamaHamSinir = 200000;
        private const RegexOptions AciklamaSecenek = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
        private static readonly TimeSpan AciklamaRegexSure = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Removes whole blocks together with their content. The \1 backreference makes the closing
        /// tag match the opening name, and the lazy, Singleline .*? stops at the first such closing
        /// tag, across lines.
        /// </summary>
        private static readonly Regex _aciklamaBlok = new Regex(@"<(script|style|head|title|noscript|iframe|object|svg)\b[^>]*>.*?</\s*\1\s*>", AciklamaSecenek | RegexOptions.Singleline, AciklamaRegexSure);
        private static readonly Regex _aciklamaYorum = new Regex(@"<!--.*?-->", AciklamaSecenek | RegexOptions.Singleline, AciklamaRegexSure);
        /// <summary>
        /// A br or the closing tag of a block element becomes a newline, so the paragraph and row
        /// structure of the HTML survives as plain lines.
        /// </summary>
        private static readonly Regex _aciklamaSatirSonu = new Regex(@"<br\b[^>]*>|</\s*(?:p|div|li|h[1-6]|tr|ul|ol|table|blockquote|section|article|dd|dt)\s*>", AciklamaSecenek, AciklamaRegexSure);
        /// <summary>
        /// An opening li becomes a newline plus a bullet; its closing tag then becomes a newline
        /// via the pattern above.
        /// </summary>
        private static readonly Regex _aciklamaMadde = new Regex(@"<li\b[^>]*>", AciklamaSecenek, AciklamaRegexSure);
        /// <summary>
        /// Inline formatting tags are removed with no space, so "&lt;b&gt;Ka&lt;/b&gt;lem" stays
        /// the single word "Kalem".
        /// </summary>
        private static readonly Regex _aciklamaSatirIci = new Regex(@"</?\s*(?:b|i|u|s|em|strong|span|font|a|small|big|sup|sub|mark|strike|abbr|code|label)\b[^>]*>", AciklamaSecenek, AciklamaRegexSure);
        private static readonly Regex _aciklamaEtiket = new Regex(@"<[/!]?[a-z][^<>]*>|<![^<>]*>", AciklamaSecenek, AciklamaRegexSure);
        /// <summary>
        /// Matches a tag cut off at the very end of the text with no closing '&gt;', such as a
        /// trailing "&lt;img src=x". Without Multiline, $ anchors at the end of the string or
        /// before its final newline.
        /// </summary>
        private static readonly Regex _aciklamaYarimEtiket = new Regex(@"</?(?:img|a|p|div|span|br|b|i|u|strong|em|font|table|tr|td|th|ul|ol|li|h[1-6]|iframe|style|script)\b(?:\s*|\s+[a-z][\w:-]*(?:\s*=[^<>]*)?)$", AciklamaSecenek, AciklamaRegexSure);

        /// <summary>
        /// One question sent to the server. EskiGrup implies Sessiz, clears the draft and disables
        /// auto-approval when sent. PazarApiUrunu is sent only when it is known.
        /// </summary>
        public sealed class MobilSoru
        {
            public string Pazaryeri = "trendyol";
            public string MagazaId, MagazaAdi, SoruId, Soru, SoruTarihi;
            public string MusteriAdi, UrunAdi, UrunKodu;
            public string UrunResim, UrunLink, UrunAciklama, UrunKategori, UrunStok, Taslak;
            public string PazaryeriResim;
            public bool? PazarApiUrunu;
            public bool OtoOnayUygun;
            public DateTime? SonCevap;
            public bool Sessiz;
            public bool EskiGrup;
        }

        /// <summary>
        /// Per-question outcome from the server's "soru_sonuclari" array; Sonuc is stored trimmed
        /// and lowercased.
        /// </summary>
        public sealed class SoruSonucu
        {
            public string Pazaryeri;
            public string MagazaId;
            public string SoruId;
            public string Sonuc;
        }

        /// <summary>
        /// Classification that SoruSonucunuBul gives to a single question after a send.
        /// </summary>
        public enum SoruSonucTuru
        {
            Yazildi = 0,
            Anahtarsiz = 1,
            BaskaUyelik = 2,
            Gecersiz = 3,
            Yazilamadi = 4
        }

        public sealed class BekleyenCevap
        {
            public int Id;
            public string Pazaryeri;
            public string MagazaId, MagazaAdi, SoruId, Cevap;
            public int Deneme;
        }

        /// <summary>
        /// YazilanVar separates a missing "yazilan" field from a zero count. SoruSonuclari stays
        /// null when the server sent no per-question list, which puts SoruSonucunuBul into
        /// aggregate-count mode. Yetenekler is null when the reply had no capability array.
        /// </summary>
        public sealed class GonderimSonucu
        {
            public bool Basarili;
            public string Mesaj;
            public int Yazilan;
            public int Atlanan;
            public int? YenidenAcilan;
            public List<string> AnahtarsizMagazalar = new List<string>();
            public List<string> BaskaUyelik = new List<string>();
            public bool YazilanVar;
            public int SessizYazilan;
            public int OzetBildirim;
            public List<SoruSonucu> SoruSonuclari;
            public HashSet<string> Yetenekler;
        }

        /// <summary>
        /// Outcome of delivering one pending answer, reported back by SonuclariBildirAsync; Sonuc
        /// is optional.
        /// </summary>
        public sealed class GonderimBildirimi
        {
            public int Id;
            public bool Basarili;
            public string Hata;
            public string Sonuc;
        }

        /// <summary>
        /// PazarApiUrunu is normalised to 1, 0, or null when the server did not say.
        /// </summary>
        public sealed class TaslakIstegi
        {
            public int Id;
            public string Pazaryeri;
            public string MagazaId, MagazaAdi, SoruId, Soru, UrunKodu, UrunAdi, SahipNotu, SahipTalimat;
            public int? PazarApiUrunu;
        }

        public sealed class TaslakSonucuBildirimi
        {
            public int Id;
            public string Taslak, Hata;
        }

        /// <summary>
        /// Returns null for an empty or whitespace reply. A reply that is not a JSON object, such
        /// as an HTML error page or a bare array, becomes a failure object carrying its first 300
        /// characters, so Mesaj shows that text to the user. Exceptions from the POST itself are
        /// not caught here.
        /// </summary>
        private static async Task<JObject> CagirAsync(JObject govde, CancellationToken ct)
        {
            string c = await OturumServisi.TokenluPostAsync(Uc, govde.ToString(),
                ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(c)) return null;
            try { return JObject.Parse(c); }
            catch { return new JObject { ["success"] = false,
                ["message"] = "Sunucu beklenmeyen cevap verdi: " +
                    (c.Length > 300 ? c.Substring(0, 300) : c) }; }
        }

        /// <summary>
        /// Islendi says whether the server accepted the close request. SunucuEski marks a reply
        /// without "kapananlar", in which case every requested number is treated as closed.
        /// Yoldakiler holds the ids the server listed under "yoldakiler".
        /// </summary>
        public sealed class KapanisSonucu
        {
            public bool Islendi;
            public bool SunucuEski;
            public HashSet<string> Kapananlar = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> Yoldakiler = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Strict check: "success" must be a JSON boolean true, so a string "true" or the number 1
        /// counts as failure.
        /// </summary>
        private static bool Basarili(JObject j) { return j != null && j["success"] != null && j["success"].Type == JTokenType.Boolean && j["success"].Value<bool>(); }
        private static string Mesaj(JObject j, string varsayilan) { if (j == null) return varsayilan; string m = (j["message"] == null ? null : j["message"].ToString()); return string.IsNullOrWhiteSpace(m) ? varsayilan : m; }

        /// <summary>
        /// Lenient boolean: JSON booleans, non-zero integers, and the trimmed strings
        /// "1"/"0"/"true"/"false" in any case; anything else, such as "yes", gives the default.
        /// </summary>
        private static bool Mantiksal(JToken t, bool varsayilan = false)
        {
            if (t == null || t.Type == JTokenType.Null) return varsayilan;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            if (t.Type == JTokenType.Integer) return t.Value<long>() != 0;
            string s = t.ToString().Trim();
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return varsayilan;
        }

        /// <summary>
        /// Parses the token text with invariant culture, so 12 and "12" both give 12; "12.5", an
        /// overflowing value or a boolean gives the default.
        /// </summary>
        private static int Tamsayi(JToken t, int varsayilan = 0)
        {
            if (t == null || t.Type == JTokenType.Null) return varsayilan;
            int n;
            return int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : varsayilan;
        }

        /// <summary>
        /// Turns HTML product text into plain text: blank input gives "". Longer input is cut to
        /// 200000 characters, entities are decoded, tags are stripped, entities exposed by the
        /// stripping are decoded again, then whitespace is collapsed and the text is cut to
        /// enFazla. Any exception, including a regex timeout, falls back to the character-scanning
        /// cleaner on the original input, and if that also fails the result is "".
        /// </summary>
        public static string UrunAciklamasiTemizle(string ham, int enFazla = 1500)
        {
            if (string.IsNullOrWhiteSpace(ham)) return "";
            try
            {
                string s = ham.Length > AciklamaHamSinir ? ham.Substring(0, AciklamaHamSinir) : ham;

                // «Çift kodlanmış varlık» (`&amp;nbsp;`, `&amp;lt;b&amp;gt;`) asla serbest kalmayacaktı.
                for (int i = 0; i < 3; i++)
                {
                    // The loop stops as soon as a decode changes nothing. With three rounds,
                    // "&amp;lt;b&amp;gt;" becomes "&lt;b&gt;", then "<b>", and the third round
                    // sees no change.
                    string c = WebUtility.HtmlDecode(s);
                    if (c == s) break;
                    s = c;
                }

                // Tags are stripped only after decoding, so markup that arrived entity-encoded
                // (&lt;b&gt;) has become real tags and is removed too.
                s = AciklamaEtiketleriniAyikla(s);

                // Stripping can expose entities that decoding did not reach, for example text
                // encoded more than three times. One more decode is done, and the tags it produces
                // are stripped again.
                string d = WebUtility.HtmlDecode(s);
                if (d != s) s = AciklamaEtiketleriniAyikla(d);

                return AciklamaBosluklariniTopla(s, enFazla);
            }
            catch
            {
                try { return AciklamaKabaTemizle(ham, enFazla); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// The order of the replacements matters. Script and style blocks and comments go first, so
        /// their contents never become visible text. li is handled before the closing-block rule so
        /// each item gets a bullet, then its own newline. Inline tags are removed before the
        /// generic rule, which would otherwise split words with a space. The half-tag rule runs
        /// last, on whatever is left.
        /// </summary>
        private static string AciklamaEtiketleriniAyikla(string s)
        {
            // With no '<' there can be no tag, so the text is returned untouched and its own line
            // breaks are kept.
            if (s.IndexOf('<') < 0) return s;

            if (_aciklamaEtiket.IsMatch(s))
            {
                // In real HTML source, raw line breaks carry no meaning, so they become spaces and
                // only br and block tags produce newlines. Example:
                // "<ul><li>A</li><li>B</li></ul>" becomes " \n• A\n\n• B\n\n", which
                // AciklamaBosluklariniTopla turns into "• A\n• B".
                s = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            }
            s = _aciklamaBlok.Replace(s, " ");
            s = _aciklamaYorum.Replace(s, " ");
            s = _aciklamaMadde.Replace(s, "\n• ");
            s = _aciklamaSatirSonu.Replace(s, "\n");
            s = _aciklamaSatirIci.Replace(s, "");
            s = _aciklamaEtiket.Replace(s, " ");
            s = _aciklamaYarimEtiket.Replace(s, " ");
            return s;
        }

        private static string AciklamaBosluklariniTopla(string s, int enFazla)
        {
            // Maps these entity spellings to Turkish letters when they are still present after
            // decoding.
            s = s.Replace("&scedil;", "ş").Replace("&Scedil;", "Ş")
                 .Replace("&gbreve;", "ğ").Replace("&Gbreve;", "Ğ")
                 .Replace("&imath;", "ı").Replace("&inodot;", "ı").Replace("&Idot;", "İ");
            s = s.Replace("\r\n", "\n").Replace('\r', '\n');
            // Zero-width characters and the byte-order mark are removed, so they cannot hide
            // between words or stop the space rules below from matching.
            s = s.Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", "").Replace("\uFEFF", "");
            // Each run of whitespace other than a newline, such as tabs or decoded no-break
            // spaces, becomes one space.
            s = Regex.Replace(s, @"[^\S\n]+", " ");
            s = Regex.Replace(s, @" *\n *", "\n");
            // Drops bullet lines with nothing after the bullet, which come from empty list items.
            s = Regex.Replace(s, @"(^|\n)•[ ]*(?=\n|$)", "$1");
            s = Regex.Replace(s, @"\n{3,}", "\n\n");
            // Blank lines before a bullet are removed, so consecutive list items stay on adjacent
            // lines.
            s = Regex.Replace(s, @"\n\n(?=• )", "\n");
            s = s.Trim();

            // Truncation: bitis is enFazla-1, and the loop looks backward for whitespace down to
            // just above two-thirds of that. With enFazla 1500 it scans positions 1499 to 1000; a
            // space at 1480 cuts the text to 1480 characters, trailing separators are trimmed, and
            // "…" is appended, so the result stays within 1500. With no space in that range it
            // cuts hard at bitis.
            if (enFazla > 0 && s.Length > enFazla)
            {
                int bitis = Math.Max(1, enFazla - 1);
                int kesim = -1;
                for (int i = bitis; i > bitis * 2 / 3; i--)
                {
                    if (char.IsWhiteSpace(s[i])) { kesim = i; break; }
                }
                if (kesim <= 0)
                {
                    kesim = bitis;
                    // If the last kept character is a high surrogate, its low half would be cut
                    // off, so the cut moves back one and the whole pair is dropped.
                    if (kesim > 1 && char.IsHighSurrogate(s[kesim - 1])) kesim--;
                }
                s = s.Substring(0, kesim).TrimEnd(' ', '\n', ',', ';', ':', '-', '•', '(') + "…";
            }
            return s;
        }

        /// <summary>
        /// Regex-free fallback. After up to three decodes, everything from '&lt;' to the next
        /// '&gt;' becomes a single space. An unclosed '&lt;' drops the rest of the text, while a
        /// stray '&gt;' outside a tag is kept. It then decodes once more and folds all whitespace,
        /// newlines included, into single spaces. The result is cut hard to enFazla-1 characters
        /// plus "…".
        /// </summary>
        private static string AciklamaKabaTemizle(string ham, int enFazla)
        {
            string s = ham.Length > AciklamaHamSinir ? ham.Substring(0, AciklamaHamSinir) : ham;
            for (int i = 0; i < 3; i++)
            {
                string d = WebUtility.HtmlDecode(s);
                if (d == s) break;
                s = d;
            }
            var etbB = new StringBuilder(s.Length);
            bool et = false;
            foreach (char c in s)
            {
                if (c == '<') et = true;
                else if (et) { if (c == '>') { et = false; etbB.Append(' '); } }
                else etbB.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            string d2 = WebUtility.HtmlDecode(etbB.ToString());
            var tb = new StringBuilder(d2.Length);
            bool bosluk = false;
            foreach (char c in d2)
            {
                if (char.IsWhiteSpace(c))
                { if (!bosluk && tb.Length > 0) tb.Append(' '); bosluk = true; }
                else { tb.Append(c); bosluk = false; }
            }
            string r = tb.ToString().Trim();
            if (enFazla > 0 && r.Length > enFazla)
                r = r.Substring(0, Math.Max(0, enFazla - 1)).TrimEnd() + "…";
            return r;
        }

        /// <summary>
        /// kapsam "uyelik" (trimmed, any case) requests a membership-wide key and sends "*" for
        /// marketplace and store; any other value requests a key for one store with the marketplace
        /// lowercased. Failure throws with the server's message. The returned key is built locally
        /// from the inputs plus the key and secret in the reply; Id is not read, so it stays 0.
        /// </summary>
        public static async Task<Anahtar> AnahtarUretAsync(string pazaryeri, string magazaId, string magazaAdi, string sahipAdi, string aciklama = null, bool yenile = false, CancellationToken ct = default(CancellationToken), string kapsam = "magaza")
        {
            bool uyelik = string.Equals((kapsam ?? "").Trim(), "uyelik", StringComparison.OrdinalIgnoreCase);
            JObject j = new JObject { { "action", "anahtar_uret" } };
            j.Add("pazaryeri", uyelik ? "*" : (pazaryeri ?? "").ToLowerInvariant());
            j.Add("magaza_id", uyelik ? "*" : (magazaId ?? ""));
            j.Add("magaza_adi", magazaAdi ?? ""); j.Add("sahip_adi", sahipAdi ?? "");
            j.Add("aciklama", aciklama ?? "");
            j.Add("yenile", yenile);
            j.Add("kapsam", uyelik ? "uyelik" : "magaza");
            JObject j2 = await CagirAsync(j, ct).ConfigureAwait(false);
            if (!Basarili(j2)) throw new Exception(Mesaj(j2, "Anahtar üretilemedi."));
            string sunucuKapsami = (j2["kapsam"] == null ? null : j2["kapsam"].ToString());

            // If a membership-wide key was requested but the reply does not echo "uyelik", the
            // server created an ordinary key. The exception tells the user that key opens no store
            // and can be revoked.
            if (uyelik && !string.Equals((sunucuKapsami ?? "").Trim(),
                "uyelik", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Sunucu \"tüm mağazalar\" anahtarını henüz tanımıyor; "
                    + "sunucu güncellendikten sonra yeniden deneyin. "
                    + "(Oluşan anahtar hiçbir mağazayı açmaz; listeden iptal edebilirsiniz.)");

            return new Anahtar { ApiKey = (j2["api_key"] == null ? null : j2["api_key"].ToString()), ApiSecret = (j2["api_secret"] == null ? null : j2["api_secret"].ToString()), Pazaryeri = uyelik ? "*" : pazaryeri, MagazaId = uyelik ? "*" : magazaId, MagazaAdi = string.IsNullOrWhiteSpace(magazaAdi) && uyelik ? "Tüm mağazalar" : magazaAdi, SahipAdi = sahipAdi, Aktif = true, Kapsam = (uyelik ? "uyelik" : "magaza") };
        }

        public static async Task<List<Anahtar>> AnahtarlariGetirAsync(CancellationToken ct = default(CancellationToken))
        {
            return (await AnahtarListesiGetirAsync(ct).ConfigureAwait(false)).Anahtarlar;
        }

        /// <summary>
        /// Last successful key list and the local time it arrived. It is written only by
        /// AnahtarListesiGetirAsync and read through SonAnahtarListesi, both under _sonListeKilidi.
        /// </summary>
        private static AnahtarListesi _sonListe;
        private static DateTime _sonListeZaman = DateTime.MinValue;
        private static readonly object _sonListeKilidi = new object();

        public static async Task<AnahtarListesi> AnahtarListesiGetirAsync(CancellationToken ct = default(CancellationToken))
        {
            JObject j = await CagirAsync(new JObject { { "action", "anahtar_liste" } }, ct).ConfigureAwait(false);
            if (!Basarili(j)) throw new Exception(Mesaj(j, "Anahtarlar alınamadı."));
            AnahtarListesi sonuc = AnahtarListesiniOku(j);
            // The cache is updated only after a successful reply, so a failed call leaves the
            // previous list in place.
            lock (_sonListeKilidi) { _sonListe = sonuc; _sonListeZaman = DateTime.Now; }
            return sonuc;
        }

        /// <summary>
        /// Before the first successful fetch this returns null with DateTime.MinValue.
        /// </summary>
        public static AnahtarListesi SonAnahtarListesi(out DateTime zaman)
        {
            lock (_sonListeKilidi) { zaman = _sonListe == null ? DateTime.MinValue : _sonListeZaman; return _sonListe; }
        }

        /// <summary>
        /// Builds the list leniently: non-object entries are skipped and missing fields stay null
        /// or 0. Aktif is true only for a JSON boolean true, unlike the lenient Mantiksal used for
        /// OtoOnayEtkin. A blank Kapsam becomes "magaza". A reply with no capability array gives an
        /// empty set rather than null.
        /// </summary>
        internal static AnahtarListesi AnahtarListesiniOku(JObject j)
        {
            AnahtarListesi sonuc = new AnahtarListesi();
            if (j == null) return sonuc;
            JArray dizi = j["anahtarlar"] as JArray;
            if (dizi != null)
            {
                foreach (JToken o in dizi)
                {
                    if (!(o is JObject)) continue;
                    string kapsam0 = (o["kapsam"] == null ? null : o["kapsam"].ToString());
                    JToken otoToken = o["oto_onay_etkin"];
                    string otoKaynak = (o["oto_onay_kaynak"] == null ? null : o["oto_onay_kaynak"].ToString());
                    sonuc.Anahtarlar.Add(new Anahtar { Id = Tamsayi(o["id"]), ApiKey = (o["api_key"] == null ? null : o["api_key"].ToString()), ApiSecret = (o["api_secret"] == null ? null : o["api_secret"].ToString()), Pazaryeri = (o["pazaryeri"] == null ? null : o["pazaryeri"].ToString()), MagazaId = (o["magaza_id"] == null ? null : o["magaza_id"].ToString()), MagazaAdi = (o["magaza_adi"] == null ? null : o["magaza_adi"].ToString()), SahipAdi = (o["sahip_adi"] == null ? null : o["sahip_adi"].ToString()), Aktif = (o["aktif"] != null && o["aktif"].Type == JTokenType.Boolean && o["aktif"].Value<bool>()), Olusturma = (o["olusturma"] == null ? null : o["olusturma"].ToString()), SonKullanim = (o["son_kullanim"] == null ? null : o["son_kullanim"].ToString()), CihazSayisi = Tamsayi(o["cihaz_sayisi"]), Bekleyen = Tamsayi(o["bekleyen"]), Kapsam = (string.IsNullOrWhiteSpace(kapsam0) ? "magaza" : kapsam0.Trim().ToLowerInvariant()), OtoOnayEtkin = (otoToken != null && otoToken.Type != JTokenType.Null ? (bool?)Mantiksal(otoToken) : null), OtoOnayKaynak = (string.IsNullOrWhiteSpace(otoKaynak) ? null : otoKaynak.Trim().ToLowerInvariant()), BekleyenEski = Tamsayi(o["bekleyen_eski"]) });
                }
            }

            JArray otoDizi = j["oto_onay"] as JArray;
            sonuc.SunucuYeni = (otoDizi != null);

            if (otoDizi != null)
            {
                foreach (JToken o in otoDizi)
                {
                    if (!(o is JObject)) continue;
                    string seviye0 = (o["seviye"] == null ? null : o["seviye"].ToString());
                    string degisim = (o["degisim"] == null ? null : o["degisim"].ToString());
                    OtoOnayAyari demet = new OtoOnayAyari { Pazaryeri = (o["pazaryeri"] == null ? null : o["pazaryeri"].ToString()), MagazaId = (o["magaza_id"] == null ? null : o["magaza_id"].ToString()), Aktif = Mantiksal(o["aktif"]), Degisim = (string.IsNullOrWhiteSpace(degisim) ? null : degisim.Trim()) };
                    demet.Seviye = (string.IsNullOrWhiteSpace(seviye0) ? SeviyeTuret(demet.Pazaryeri, demet.MagazaId) : seviye0.Trim().ToLowerInvariant());
                    sonuc.OtoOnay.Add(demet);
                }
            }
            sonuc.Yetenekler = YetenekleriOku(j["yetenekler"]) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return sonuc;
        }

        /// <summary>
        /// Marketplace "*" is checked first, so ("*", "123") gives "hepsi", ("trendyol", "*") gives
        /// "pazaryeri", and any other pair gives "magaza".
        /// </summary>
        public static string SeviyeTuret(string pazaryeri, string magazaId)
        {
            if (string.Equals((pazaryeri ?? "").Trim(), "*", StringComparison.Ordinal)) return "hepsi";
            if (string.Equals((magazaId ?? "").Trim(), "*", StringComparison.Ordinal)) return "pazaryeri";
            return "magaza";
        }

        /// <summary>
        /// Returns null when the token is not an array, so callers can tell an absent capability
        /// list from an empty one; blank entries are skipped and lookups ignore case.
        /// </summary>
        private static HashSet<string> YetenekleriOku(JToken t)
        {
            JArray a = t as JArray;
            if (a == null) return null;
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken o in a)
            {
                if (o == null || o.Type == JTokenType.Null) continue;
                string deger = o.ToString().Trim();
                if (deger.Length > 0) s.Add(deger);
            }
            return s;
        }

        private static readonly object _kesiciKilidi = new object();
        /// <summary>
        /// End of the current silent-send pause, in local time; DateTime.MinValue means it has
        /// never been tripped.
        /// </summary>
        private static DateTime _sessizKesiciBitis = DateTime.MinValue;

        public static bool SessizKesildi
        {
            get { lock (_kesiciKilidi) { return DateTime.Now < _sessizKesiciBitis; } }
        }

        public static readonly TimeSpan SessizKesiciSuresi = TimeSpan.FromHours(1);

        /// <summary>
        /// Silent sending needs a loaded list, both capabilities "sessiz" and "eski_grup", and no
        /// active pause; a null list gives false.
        /// </summary>
        public static bool SessizGonderimAcik(AnahtarListesi l)
        {
            return l != null && l.EskiSorularBilir && !SessizKesildi;
        }

        /// <summary>
        /// Trips the breaker only when the batch held silent questions, the call succeeded, and the
        /// reply's capabilities lack "sessiz" (an absent list counts as lacking it). Each trip
        /// pushes the end to now plus one hour.
        /// </summary>
        internal static void SessizYanitiDenetle(GonderimSonucu s, bool sessizVardi)
        {
            if (!sessizVardi || s == null || !s.Basarili) return;
            if (s.Yetenekler != null && s.Yetenekler.Contains(YetenekSessiz)) return;
            bool yeni;
            lock (_kesiciKilidi)
            {
                yeni = DateTime.Now >= _sessizKesiciBitis;
                _sessizKesiciBitis = DateTime.Now.Add(SessizKesiciSuresi);
            }
            // The log line is written only when the previous pause had already ended, so repeated
            // trips inside one hour extend the pause without repeating the log.
            if (yeni)
                GelistiriciGunlugu.Yaz("[MOBIL] Sunucu bildirimsiz soru isteğini \"sessiz\" "
                    + "yeteneği olmadan yanıtladı; önceden gelmiş ve eski soruların gönderimi "
                    + ((int)SessizKesiciSuresi.TotalMinutes)
                    + " dakika durduruldu.");
        }

        /// <summary>
        /// Inactive keys are skipped. Any active membership-wide key matches every store, whatever
        /// the marketplace. Otherwise marketplace and store must match, trimmed and ignoring case,
        /// with a blank marketplace read as "trendyol" on both sides. A blank store id gives false.
        /// </summary>
        public static bool KapsamdaMi(IEnumerable<Anahtar> anahtarlar, string pazaryeri, string magazaId)
        {
            if (anahtarlar == null || string.IsNullOrWhiteSpace(magazaId)) return false;
            string pz = string.IsNullOrWhiteSpace(pazaryeri) ? "trendyol" : pazaryeri.Trim();
            string mg = magazaId.Trim();
            foreach (Anahtar a in anahtarlar)
            {
                if (a == null || !a.Aktif) continue;
                if (string.Equals((a.Kapsam ?? "").Trim(), "uyelik", StringComparison.OrdinalIgnoreCase))
                    return true;
                string ap = string.IsNullOrWhiteSpace(a.Pazaryeri) ? "trendyol" : a.Pazaryeri.Trim();
                if (!string.Equals(ap, pz, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals((a.MagazaId ?? "").Trim(), mg, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static async Task AnahtarIptalAsync(int id, CancellationToken ct = default(CancellationToken))
        {
            JObject j = await CagirAsync(new JObject { { "action", "anahtar_iptal" }, { "id", id } }, ct).ConfigureAwait(false);
            if (!Basarili(j)) throw new Exception(Mesaj(j, "Anahtar iptal edilemedi."));
        }

        /// <summary>
        /// An empty or null list returns a non-successful result with a message and makes no call.
        /// Server failures are returned in the result rather than thrown. "sonuc_ayrinti" 1 asks
        /// for per-question results, and the reply is checked against the silent-send breaker after
        /// parsing.
        /// </summary>
        public static async Task<GonderimSonucu> SorulariGonderAsync(List<MobilSoru> sorular, CancellationToken ct = default(CancellationToken))
        {
            GonderimSonucu bos = new GonderimSonucu();
            if (sorular == null || sorular.Count == 0)
            {
                bos.Mesaj = "Gönderilecek soru yok.";
                return bos;
            }
            JArray dizi = new JArray();
            bool sessizVardi = false;
            foreach (MobilSoru s in sorular)
            {
                bool eskiGrup = s.EskiGrup;
                // An old-group question is always sent as silent, and silent questions are sent
                // with auto-approval turned off.
                bool sessiz = s.Sessiz || eskiGrup;
                if (sessiz) sessizVardi = true;
                JObject o = new JObject { { "pazaryeri", (s.Pazaryeri ?? "trendyol").ToLowerInvariant() }, { "magaza_id", (s.MagazaId ?? "") }, { "magaza_adi", (s.MagazaAdi ?? "") }, { "soru_id", (s.SoruId ?? "") }, { "soru", (s.Soru ?? "") }, { "soru_tarihi", (s.SoruTarihi ?? "") }, { "musteri_adi", (s.MusteriAdi ?? "") }, { "urun_adi", (s.UrunAdi ?? "") }, { "urun_kodu", (s.UrunKodu ?? "") }, { "urun_resim", SoruGorselleri.Kirp(s.UrunResim ?? "", 3000) }, { "urun_link", (s.UrunLink ?? "") }, { "urun_aciklama", UrunAciklamasiTemizle(s.UrunAciklama, UrunAciklamasiEnFazla) }, { "urun_kategori", (s.UrunKategori ?? "") }, { "urun_stok", (s.UrunStok ?? "") }, { "taslak", (eskiGrup ? "" : (s.Taslak ?? "")) } };
                o.Add("pazaryeri_resim", SoruGorselleri.Kirp(s.PazaryeriResim ?? "", 3000));
                o.Add("oto_onay_uygun", (s.OtoOnayUygun && !sessiz) ? 1 : 0);
                // The last-answer time is sent in invariant "yyyy-MM-dd HH:mm:ss" format, or ""
                // when unknown.
                o.Add("son_cevap", (s.SonCevap.HasValue ? s.SonCevap.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : ""));
                o.Add(YetenekSessiz, sessiz ? 1 : 0);
                o.Add(YetenekEskiGrup, eskiGrup ? 1 : 0);
                // The field is added only when the value is known, so the server can tell
                // "unknown" from "no".
                if (s.PazarApiUrunu.HasValue) o["pazarapi_urunu"] = s.PazarApiUrunu.Value ? 1 : 0;
                dizi.Add(o);
            }
            JObject j = await CagirAsync(new JObject { { "action", "soru_gonder" }, { "sonuc_ayrinti", 1 }, { "sorular", dizi } }, ct).ConfigureAwait(false);
            GonderimSonucu sonuc = GonderimYanitiniOku(j);
            SessizYanitiDenetle(sonuc, sessizVardi);
            return sonuc;
        }

        /// <summary>
        /// A null reply gives Basarili false with the default message and nothing else set.
        /// YenidenAcilan stays null unless the field parses as an integer. SoruSonuclari is created
        /// only when the per-question array is present.
        /// </summary>
        internal static GonderimSonucu GonderimYanitiniOku(JObject j)
        {
            GonderimSonucu sonuc = new GonderimSonucu();
            sonuc.Basarili = Basarili(j);
            sonuc.Mesaj = Mesaj(j, (sonuc.Basarili ? "Gönderildi." : "Gönderilemedi."));
            if (j == null) return sonuc;
            sonuc.YazilanVar = (j.Property("yazilan") != null);
            sonuc.Yazilan = Tamsayi(j["yazilan"]);
            sonuc.Atlanan = Tamsayi(j["atlanan"]);
            sonuc.SessizYazilan = Tamsayi(j["sessiz_yazilan"]);
            sonuc.OzetBildirim = Tamsayi(j["ozet_bildirim"]);
            JToken acilanToken = j["yeniden_acilan"];
            int acilan;
            if (acilanToken != null && acilanToken.Type != JTokenType.Null && int.TryParse(acilanToken.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out acilan))
                sonuc.YenidenAcilan = acilan;
            JArray dizi2 = j["anahtarsiz_magazalar"] as JArray;
            if (dizi2 != null)
                foreach (JToken o in dizi2)
                    if (o != null && o.Type != JTokenType.Null)
                        sonuc.AnahtarsizMagazalar.Add(o.ToString());
            JArray dizi3 = j["baska_uyelik"] as JArray;
            if (dizi3 != null)
                foreach (JToken o in dizi3)
                    if (o != null && o.Type != JTokenType.Null)
                        sonuc.BaskaUyelik.Add(o.ToString());

            JArray dizi4 = j[YetenekSoruSonuclari] as JArray;
            if (dizi4 != null)
            {
                sonuc.SoruSonuclari = new List<SoruSonucu>();
                foreach (JToken o in dizi4)
                {
                    JObject k = o as JObject;
                    if (k == null) continue;
                    sonuc.SoruSonuclari.Add(new SoruSonucu
                    {
                        Pazaryeri = ((k["pazaryeri"] == null ? null : k["pazaryeri"].ToString()) ?? "").Trim(),
                        MagazaId = ((k["magaza_id"] == null ? null : k["magaza_id"].ToString()) ?? "").Trim(),
                        SoruId = ((k["soru_id"] == null ? null : k["soru_id"].ToString()) ?? "").Trim(),
                        Sonuc = ((k["sonuc"] == null ? null : k["sonuc"].ToString()) ?? "").Trim().ToLowerInvariant()
                    });
                }
            }
            sonuc.Yetenekler = YetenekleriOku(j["yetenekler"]);
            return sonuc;
        }

        /// <summary>
        /// Per-question mode: the first entry matching marketplace (blank read as "trendyol"),
        /// store and question id, ignoring case, decides the result. "yeni", "guncellendi",
        /// "yeniden_acildi" and "oto_onaylandi" count as written, an unknown status counts as not
        /// written, and no match also means not written. Without the per-question list, the result
        /// is inferred from aggregate counts below.
        /// </summary>
        public static SoruSonucTuru SoruSonucunuBul(GonderimSonucu s, string pazaryeri, string magazaId, string soruId, int partiBoyu)
        {
            if (s == null) return SoruSonucTuru.Yazilamadi;
            string pz = string.IsNullOrWhiteSpace(pazaryeri) ? "trendyol" : pazaryeri.Trim().ToLowerInvariant();
            string mg = (magazaId ?? "").Trim();
            string sid = (soruId ?? "").Trim();

            if (s.SoruSonuclari != null)
            {
                foreach (SoruSonucu o in s.SoruSonuclari)
                {
                    if (o == null) continue;
                    if (!string.Equals(string.IsNullOrWhiteSpace(o.Pazaryeri) ? "trendyol" : o.Pazaryeri.Trim(), pz, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals((o.MagazaId ?? "").Trim(), mg, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals((o.SoruId ?? "").Trim(), sid, StringComparison.OrdinalIgnoreCase)) continue;
                    switch ((o.Sonuc ?? "").Trim().ToLowerInvariant())
                    {
                        case "yeni": case "guncellendi": case "yeniden_acildi": case "oto_onaylandi":
                            return SoruSonucTuru.Yazildi;
                        case "anahtarsiz": return SoruSonucTuru.Anahtarsiz;
                        case "baska_uyelik": return SoruSonucTuru.BaskaUyelik;
                        case "gecersiz": return SoruSonucTuru.Gecersiz;
                        default: return SoruSonucTuru.Yazilamadi;
                    }
                }
                return SoruSonucTuru.Yazilamadi;
            }

            // Keyless stores are listed as "marketplace|store", and banned-membership questions as
            // "marketplace|store|question".
            string mgKey = pz + "|" + mg;
            foreach (string ap in s.AnahtarsizMagazalar ?? new List<string>())
                if (string.Equals((ap ?? "").Trim(), mgKey, StringComparison.OrdinalIgnoreCase)) return SoruSonucTuru.Anahtarsiz;

            // A reply that carries no "yazilan" count at all is taken as written.
            if (!s.YazilanVar) return SoruSonucTuru.Yazildi;

            bool baska = false;
            string soruKey = mgKey + "|" + sid;
            foreach (string ad in s.BaskaUyelik ?? new List<string>())
                if (string.Equals((ad ?? "").Trim(), soruKey, StringComparison.OrdinalIgnoreCase)) { baska = true; break; }

            // For a one-question batch, a write count of 1 or more means written; otherwise it is
            // BaskaUyelik if listed there, and not written if not.
            if (partiBoyu <= 1)
            {
                if (s.Yazilan >= 1) return SoruSonucTuru.Yazildi;
                if (!baska) return SoruSonucTuru.Yazilamadi;
                return SoruSonucTuru.BaskaUyelik;
            }
            if (baska) return SoruSonucTuru.BaskaUyelik;
            // In a larger batch, success is credited only when every item is accounted for. With 5
            // questions, 4 written and 1 listed for another membership, 4+1=5 gives Yazildi; with
            // 3 written, the failed ones cannot be identified, so the result is Yazilamadi.
            if (s.Yazilan == partiBoyu || ((s.BaskaUyelik == null ? 0 : s.BaskaUyelik.Count) > 0 && s.Yazilan + (s.BaskaUyelik == null ? 0 : s.BaskaUyelik.Count) == partiBoyu))
                return SoruSonucTuru.Yazildi;
            return SoruSonucTuru.Yazilamadi;
        }

        /// <summary>
        /// A failed call returns the same empty list as "nothing pending"; it does not throw.
        /// </summary>
        public static async Task<List<BekleyenCevap>> BekleyenleriAlAsync(int adet = 50, CancellationToken ct = default(CancellationToken))
        {
            JObject j = await CagirAsync(new JObject { { "action", "bekleyenler" }, { "adet", adet } }, ct).ConfigureAwait(false);
            List<BekleyenCevap> liste = new List<BekleyenCevap>();
            if (!Basarili(j)) return liste;
            JArray dizi = j["cevaplar"] as JArray;
            if (dizi != null)
                foreach (JToken t in dizi)
                    liste.Add(new BekleyenCevap { Id = Tamsayi(t["id"]), Pazaryeri = (t["pazaryeri"] == null ? null : t["pazaryeri"].ToString()), MagazaId = (t["magaza_id"] == null ? null : t["magaza_id"].ToString()), MagazaAdi = (t["magaza_adi"] == null ? null : t["magaza_adi"].ToString()), SoruId = (t["soru_id"] == null ? null : t["soru_id"].ToString()), Cevap = (t["cevap"] == null ? null : t["cevap"].ToString()), Deneme = Tamsayi(t["deneme"]) });
            return liste;
        }

        /// <summary>
        /// Unlike BekleyenleriAlAsync, a failed call throws. PazarApiUrunu is null when the field
        /// is missing or null, 1 only when it parses to 1, and 0 for anything else, including
        /// unparseable text (Tamsayi returns -1).
        /// </summary>
        public static async Task<List<TaslakIstegi>> TaslakIsteyenleriAlAsync(int adet = 10, CancellationToken ct = default(CancellationToken))
        {
            JObject j = await CagirAsync(new JObject { { "action", "taslak_isteyenler" }, { "adet", adet } }, ct).ConfigureAwait(false);
            List<TaslakIstegi> liste = new List<TaslakIstegi>();
            if (!Basarili(j)) throw new Exception(Mesaj(j, "Taslak istekleri alınamadı."));
            JArray dizi = j["istekler"] as JArray;
            if (dizi != null)
                foreach (JToken t in dizi)
                    liste.Add(new TaslakIstegi { Id = (t["id"] == null ? 0 : (int)t["id"]), Pazaryeri = (t["pazaryeri"] == null ? null : t["pazaryeri"].ToString()), MagazaId = (t["magaza_id"] == null ? null : t["magaza_id"].ToString()), MagazaAdi = (t["magaza_adi"] == null ? null : t["magaza_adi"].ToString()), SoruId = (t["soru_id"] == null ? null : t["soru_id"].ToString()), Soru = (t["soru"] == null ? null : t["soru"].ToString()), UrunKodu = (t["urun_kodu"] == null ? null : t["urun_kodu"].ToString()), UrunAdi = (t["urun_adi"] == null ? null : t["urun_adi"].ToString()), SahipNotu = (t["sahip_notu"] == null ? null : t["sahip_notu"].ToString()), SahipTalimat = (t["sahip_talimat"] == null ? null : t["sahip_talimat"].ToString()), PazarApiUrunu = (t["pazarapi_urunu"] != null && t["pazarapi_urunu"].Type != JTokenType.Null ? (int?)(Tamsayi(t["pazarapi_urunu"], -1) == 1 ? 1 : 0) : null) });
            return liste;
        }

        /// <summary>
        /// Does nothing for an empty list; null drafts and errors are sent as "" and a failed reply
        /// throws.
        /// </summary>
        public static async Task TaslaklariYazAsync(List<TaslakSonucuBildirimi> sonuclar, CancellationToken ct = default(CancellationToken))
        {
            if (sonuclar == null || sonuclar.Count == 0) return;
            JArray dizi = new JArray();
            foreach (TaslakSonucuBildirimi s in sonuclar) dizi.Add(new JObject { { "id", s.Id }, { "taslak", (s.Taslak ?? "") }, { "hata", (s.Hata ?? "") } });
            JObject j = await CagirAsync(new JObject { { "action", "taslak_yaz" }, { "sonuclar", dizi } }, ct).ConfigureAwait(false);
            if (!Basarili(j)) throw new Exception(Mesaj(j, "Taslaklar merkeze yazılamadı."));
        }

        /// <summary>
        /// Returns the server's "kapanan" count (0 when absent). It returns -1 on a failed reply or
        /// any exception, except cancellation requested through ct, which is rethrown. Empty input
        /// returns 0 without a call.
        /// </summary>
        public static async Task<int> SorulariKapatAsync(string pazaryeri, string magazaId, ICollection<string> soruNumaralari, CancellationToken ct = default(CancellationToken))
        {
            if (soruNumaralari == null || soruNumaralari.Count == 0) return 0;
            JArray dizi = new JArray();
            foreach (string no in soruNumaralari) dizi.Add(new JObject { { "pazaryeri", (pazaryeri ?? "").ToLowerInvariant() }, { "magaza_id", magazaId ?? "" }, { "soru_id", no ?? "" } });
            try
            {
                JObject j = await CagirAsync(new JObject { { "action", "soru_kapat" }, { "sorular", dizi } }, ct).ConfigureAwait(false);
                if (!Basarili(j)) return -1;
                return j["kapanan"] == null ? 0 : (int)j["kapanan"];
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return -1; }
        }

        /// <summary>
        /// Empty input counts as processed with empty sets, and a failed reply leaves Islendi
        /// false. A reply without a "kapananlar" array is taken to close every requested non-blank
        /// number, trimmed. Exceptions other than caller cancellation also give Islendi false.
        /// </summary>
        public static async Task<KapanisSonucu> SorulariKapatDetayliAsync(string pazaryeri, string magazaId, ICollection<string> soruNumaralari, CancellationToken ct = default(CancellationToken))
        {
            KapanisSonucu sonuc = new KapanisSonucu();
            if (soruNumaralari == null || soruNumaralari.Count == 0) { sonuc.Islendi = true; return sonuc; }
            JArray dizi = new JArray();
            foreach (string no in soruNumaralari) dizi.Add(new JObject { { "pazaryeri", (pazaryeri ?? "").ToLowerInvariant() }, { "magaza_id", magazaId ?? "" }, { "soru_id", no ?? "" } });
            try
            {
                JObject j = await CagirAsync(new JObject { { "action", "soru_kapat" }, { "sorular", dizi } }, ct).ConfigureAwait(false);
                if (!Basarili(j)) return sonuc;
                sonuc.Islendi = true;
                JArray otokap = j["kapananlar"] as JArray;
                if (otokap == null)
                {
                    sonuc.SunucuEski = true;
                    foreach (string no in soruNumaralari) if (!string.IsNullOrWhiteSpace(no)) sonuc.Kapananlar.Add(no.Trim());
                    return sonuc;
                }
                foreach (JToken o in otokap)
                {
                    string no = (o == null ? null : o.ToString());
                    if (!string.IsNullOrWhiteSpace(no)) sonuc.Kapananlar.Add(no.Trim());
                }
                JArray yol = j["yoldakiler"] as JArray;
                if (yol != null)
                    foreach (JToken o in yol)
                    {
                        string no = (o == null ? null : o.ToString());
                        if (!string.IsNullOrWhiteSpace(no)) sonuc.Yoldakiler.Add(no.Trim());
                    }
                return sonuc;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { sonuc.Islendi = false; return sonuc; }
        }

        /// <summary>
        /// Sends one entry per delivery result, including "sonuc" only when it is non-blank,
        /// trimmed and lowercased; a failed reply throws with the server's message.
        /// </summary>
        public static async Task SonuclariBildirAsync(List<GonderimBildirimi> sonuclar, CancellationToken ct = default(CancellationToken))
        {
            if (sonuclar == null || sonuclar.Count == 0) return;
            JArray dizi = new JArray();
            foreach (GonderimBildirimi s in sonuclar)
            {
                JObject o = new JObject { { "id", s.Id }, { "basarili", s.Basarili }, { "hata", (s.Hata ?? "") } };
                if (!string.IsNullOrWhiteSpace(s.Sonuc)) o["sonuc"] = s.Sonuc.Trim().ToLowerInvariant();
                dizi.Add(o);
            }
            JObject j = await CagirAsync(new JObject { { "action", "sonuc_bildir" }, { "sonuclar", dizi } }, ct).ConfigureAwait(false);
            if (!Basarili(j)) throw new Exception(Mesaj(j, "Sonuçlar merkeze yazılamadı."));
        }
    }
}
