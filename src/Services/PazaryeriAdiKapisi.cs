/*
 * Detects and strips mentions of marketplaces other than the selected one, in free text, string
 * lists and JSON. A search folds the text with Sade (Turkish letters to ASCII, lower case,
 * invisible marks dropped) and tests the Adlar entries in order, skipping every entry of the
 * selected marketplace; the first hit is reported. Phrases where a name is part of a product name
 * are first cut out of the text, so that phrase is not taken as a mention. The list, sentence and
 * JSON filters all go through KesinYabanciAd, which ignores entries flagged Belirsiz, while
 * YabanciAd counts them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Metinlerde seçili pazaryeri dışındaki pazaryeri adlarını bulur ve ayıklar.
    /// Yalnızca deterministik, sabit desenler ve <see cref="PazaryeriAdiKapisi.Adlar"/>
    /// listesindeki adlar ele alınır.
    /// </summary>
    public static class PazaryeriAdiKapisi
    {
        /// <summary>
        /// Lookbehind used by A: no lowercase letter or digit may precede a name, which is enough
        /// because A patterns run on lowercased text. So "xtrendyol" does not match but
        /// "trendyol'da" does, since there is no right-hand boundary unless a pattern adds its own.
        /// </summary>
        private const string L = @"(?<![a-z0-9])";
        /// <summary>
        /// Lookbehind for B patterns, which run on case-preserving text and so must also reject an
        /// upper-case letter before the name.
        /// </summary>
        private const string LB = @"(?<![A-Za-z0-9])";
        private const string R = @"(?![a-z0-9])";

        /// <summary>Metinde aranan pazaryeri adları.</summary>
        private static readonly Ad[] Adlar =
        {
            A("trendyol", "Trendyol", "trendyol", false),
            A("hepsiburada", "Hepsiburada", "hepsiburada", false),
            A("hepsiburada", "Hepsiburada", @"hb\s*'?\s*(?:uzerinden|magaza|platform)", false),
            B("hepsiburada", "Hepsiburada", "hepsi", "burada"),
            A("n11", "N11", @"n[\s\-]?11(?!\d)", false),
            A("ciceksepeti", "ÇiçekSepeti", "ciceksepeti", false),
            B("ciceksepeti", "ÇiçekSepeti", "cicek", "sepeti"),
            A("idefix", "İdefix", "idefix", true),
            A("pazarama", "Pazarama", "pazarama", false),
            A("pttavm", "PttAVM", @"e?ptt[\s\-]?avm", false),
            A("amazon", "Amazon", @"amazon(?!it|\s*(?:alexa|echo|kindle|fire|basics|prime\s*video|music|orman|papagan|nehr))", true),
            A("aliexpress", "AliExpress", @"ali[\s\-]?express", false),
            A("temu", "Temu", @"temu(?![a-z0-9])", false),
            A("getir", "Getir", @"getir[\s\-]?(?:carsi|buyuk)(?![a-z0-9])", false),
            A("morhipo", "Morhipo", "morhipo", false),
            A("gittigidiyor", "GittiGidiyor", "gittigidiyor", false),
            B("gittigidiyor", "GittiGidiyor", "gitti", "gidiyor"),
            A("modanisa", "Modanisa", "modanisa", false),
            A("shein", "Shein", @"shein(?![a-z0-9])", false),
            A("ebay", "eBay", @"ebay(?![a-z0-9])", false),
            A("etsy", "Etsy", @"etsy(?![a-z0-9])", false),
        };

        /// <summary>
        /// One searchable spelling of a marketplace; several entries can share a Kimlik (the
        /// hepsiburada spellings), and all of them are skipped when that Kimlik is the selected
        /// marketplace.
        /// </summary>
        private sealed class Ad
        {
            public string Kimlik;       // kanonik kimlik
            public string Gorunen;      // göstereceğimiz biçim
            public Regex Desen;         // metinde aranır
            public Regex UrunDeseni;    // ürün adı katlanmasıyla aynı desen
            public bool Belirsiz;       // kesin aramada sayılmaz; ürün adında geçiyorsa sayılmaz
            public bool BuyukHarfli;    // büyük/küçük harf yapısı korunmuş metinde aranır
        }

        /// <summary>
        /// The entry's pattern is applied to Sade-folded lowercase text, and desen is raw regex, so
        /// entries can add separators and right-hand guards: "n[\s\-]?11(?!\d)" matches "n11", "n
        /// 11" and "n-11" but not "n110". The same Regex serves as UrunDeseni.
        /// </summary>
        private static Ad A(string kimlik, string gorunen, string desen, bool belirsiz)
        {
            var d = new Regex(L + "(?:" + desen + ")", RegexOptions.CultureInvariant);
            return new Ad { Kimlik = kimlik, Gorunen = gorunen, Desen = d, UrunDeseni = d, Belirsiz = belirsiz };
        }

        /// <summary>
        /// Two-word entries are always Belirsiz and searched in BuyukHarfliSade text, so each word
        /// must be capitalised or fully upper case: "Çiçek Sepeti" and "ÇİÇEK SEPETİ" match, "çiçek
        /// sepeti" does not. UrunDeseni is the lowercase form because product names are only
        /// available Sade-folded.
        /// </summary>
        private static Ad B(string kimlik, string gorunen, string ilk, string ikinci)
        {
            var desen = LB + "(?:" + Bas(ilk) + @")[\s\-]+(?:" + Bas(ikinci) + ")";
            return new Ad
            {
                Kimlik = kimlik,
                Gorunen = gorunen,
                Belirsiz = true,
                BuyukHarfli = true,
                Desen = new Regex(desen, RegexOptions.CultureInvariant),
                UrunDeseni = new Regex(L + "(?:" + ilk + @"[\s\-]+" + ikinci + ")", RegexOptions.CultureInvariant)
            };
        }

        /// <summary>Sözcüğü baş harfi büyük ve tamamı büyük iki seçenek olarak verir.</summary>
        private static string Bas(string k) { return char.ToUpperInvariant(k[0]) + k.Substring(1) + "|" + k.ToUpperInvariant(); }

        /// <summary>
        /// Pazaryeri adını kanonik anahtara indirger; boşluk, tire, nokta ve alt çizgi yok sayılır.
        /// </summary>
        public static string Anahtar(string pazaryeri)
        {
            // Folding before stripping separators makes "N11.com", "n-11" and "N 11" reduce to
            // "n11com" or "n11", both mapped to "n11"; null or blank input folds to an empty
            // string and gives null.
            string p = Sade(pazaryeri).Replace(" ", "").Replace("-", "").Replace(".", "").Replace("_", "");
            if (p.Length == 0) return null;
            switch (p)
            {
                case "trendyol": case "trendyolcom": return "trendyol";
                case "hepsiburada": case "hepsiburadacom": case "hb": return "hepsiburada";
                case "n11": case "n11com": return "n11";
                case "idefix": case "idefixcom": return "idefix";
                case "ciceksepeti": case "ciceksepeticom": return "ciceksepeti";
                case "pazarama": case "pazaramacom": return "pazarama";
                case "ptt": case "pttavm": case "pttavmcom": case "epttavm": return "pttavm";
                case "amazontr": case "amazoncomtr": case "amazon": return "amazon";
                // Unrecognised names come back folded and stripped rather than null, so they can
                // still be compared with Ad.Kimlik; only the aliases listed above are merged.
                default: return p;
            }
        }

        /// <summary>
        /// Arayüz ve hata mesajlarına girecek gösterim biçimi.
        /// </summary>
        public static string GorunenAd(string pazaryeri)
        {
            string a = Anahtar(pazaryeri);
            // A null or blank marketplace is shown as Trendyol.
            if (a == null) return "Trendyol";
            switch (a) { case "trendyol": return "Trendyol"; case "hepsiburada": return "Hepsiburada";
                case "n11": return "N11"; case "idefix": return "İdefix"; case "ciceksepeti": return "ÇiçekSepeti";
                case "pazarama": return "Pazarama"; case "pttavm": return "PttAVM"; case "amazon": return "Amazon";
                // Unrecognised names are echoed trimmed; pazaryeri cannot be null here because
                // Anahtar returned a non-null key.
                default: return pazaryeri.Trim(); }
        }

        /// <summary>
        /// Ürün adlarında geçen ifadeler çıkarıldıktan sonra kalan metinde, seçili pazaryerinden
        /// farklı bir pazaryeri adı aranır; belirsiz adlar da sayılır.
        /// </summary>
        public static string YabanciAd(string metin, string pazaryeri, params string[] urunAdlari)
        {
            return YabanciAdIc(metin, pazaryeri, true, urunAdlari);
        }

        /// <summary>
        /// Yalnızca kesin adlar aranır; belirsiz adlara bakılmaz.
        /// </summary>
        public static string KesinYabanciAd(string metin, string pazaryeri, params string[] urunAdlari)
        {
            return YabanciAdIc(metin, pazaryeri, false, urunAdlari);
        }

        /// <summary>
        /// Returns the Gorunen of the first Adlar entry that matches and whose Kimlik differs from
        /// the selected key, else null. With pazaryeri "Hepsiburada", "Trendyol'da da var" folds to
        /// "trendyol'da da var", the trendyol pattern matches and "Trendyol" is returned.
        /// </summary>
        private static string YabanciAdIc(string metin, string pazaryeri, bool belirsizleriSay, string[] urunAdlari)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            string hedef = Anahtar(pazaryeri);
            var urun = new StringBuilder();
            if (urunAdlari != null)
                foreach (string u in urunAdlari)
                    if (!string.IsNullOrWhiteSpace(u)) { urun.Append(' ').Append(Sade(u)).Append(' '); }
            string sade = Sade(metin);
            string urunSade = urun.Length > 0 ? urun.ToString() : null;
            // With product " trendyol ozel kutu ", the phrase "trendyol ozel" is cut from the text
            // before matching, while a lone "trendyol" elsewhere in the text is still found.
            if (urunSade != null) sade = UrunIfadeleriniCikar(sade, urunSade);
            // Computed lazily and at most once, from the original metin, so product phrases cut
            // from sade are still present in it.
            string buyuk = null;
            foreach (Ad ad in Adlar)
            {
                // hedef is null when pazaryeri is blank; then no entry is skipped.
                if (ad.Kimlik == hedef) continue;
                // With belirsizleriSay false, amazon, idefix and every two-word entry are never
                // counted.
                if (!belirsizleriSay && ad.Belirsiz) continue;
                bool eslesti;
                // Büyük harfe duyarlı desenler, harf yapısı korunmuş metinde aranır.
                if (ad.BuyukHarfli) { if (buyuk == null) buyuk = BuyukHarfliSade(metin); eslesti = ad.Desen.IsMatch(buyuk); }
                else eslesti = ad.Desen.IsMatch(sade);
                if (!eslesti) continue;
                // An ambiguous name is ignored when the product names themselves contain it; clear
                // names rely on the phrase removal above instead.
                if (ad.Belirsiz && urunSade != null && ad.UrunDeseni.IsMatch(urunSade)) continue;
                return ad.Gorunen;
            }
            return null;
        }

        /// <summary>
        /// Yabancı pazaryeri adı geçen öğeleri listeden çıkarır.
        /// </summary>
        public static List<string> ListeyiAyikla(IEnumerable<string> liste, string pazaryeri, string[] urunAdlari, out int atilan)
        {
            // Items are checked one by one with KesinYabanciAd; null or blank items are kept, and
            // a null list gives an empty list with atilan 0.
            atilan = 0;
            var sonuc = new List<string>();
            if (liste == null) return sonuc;
            foreach (string s in liste)
            {
                if (KesinYabanciAd(s, pazaryeri, urunAdlari) != null) { atilan++; continue; }
                sonuc.Add(s);
            }
            return sonuc;
        }

        /// <summary>
        /// Yabancı pazaryeri adı geçen cümleleri metinden çıkarır.
        /// </summary>
        public static string CumleleriAyikla(string metin, string pazaryeri, string[] urunAdlari, out int atilan)
        {
            atilan = 0;
            if (string.IsNullOrWhiteSpace(metin)) return metin;
            // The whole-text check avoids splitting when nothing would be removed, so such text is
            // returned exactly as given.
            if (KesinYabanciAd(metin, pazaryeri, urunAdlari) == null) return metin;
            // Parçalara ayırıp ayırıcıyla birlikte koru; yoksa satırlar birleşir.
            var parca = CumleSiniri.Split(metin);
            var cikti = new StringBuilder(metin.Length);
            for (int i = 0; i < parca.Length; i += 2)
            {
                string c = parca[i];
                string kok = i + 1 < parca.Length ? parca[i + 1] : "";
                // Whitespace-only pieces are kept with their separators; a dropped sentence also
                // loses the separator that follows it.
                if (c.Trim().Length > 0 && KesinYabanciAd(c, pazaryeri, urunAdlari) != null)
                {
                    atilan++;
                    continue;
                }
                cikti.Append(c).Append(kok);
            }
            // The final trims remove spacing and a dangling bullet left when the last sentence was
            // dropped.
            return cikti.ToString().Trim().TrimEnd('•').Trim();
        }

        /// <summary>
        /// Metin tek bir JSON değeriyse yalnızca içindeki dize değerleri ayıklanır ve biçim korunur;
        /// değilse metin düz metin olarak cümle cümle ayıklanır.
        /// </summary>
        public static string JsonDegerleriniAyikla(string metin, string pazaryeri, string[] urunAdlari, out int atilan)
        {
            atilan = 0;
            if (string.IsNullOrWhiteSpace(metin)) return metin;
            if (KesinYabanciAd(metin, pazaryeri, urunAdlari) == null) return metin;
            JToken ust = null;
            try
            {
                using (var jr = new JsonTextReader(new StringReader(metin)) { DateParseHandling = DateParseHandling.None })
                {
                    ust = JToken.ReadFrom(jr);
                    // Any token after the first value means the text is not a single JSON value,
                    // so it is filtered as plain text.
                    if (jr.Read())
                        ust = null; // baştan sonuna tek JSON değerden ibaret değil → serbest metin
                }
            }
            catch
            {
                ust = null;
            }
            var kapsayici = ust as JContainer;
            // A bare JSON string or number is not a container and also takes the plain-text path.
            if (kapsayici == null)
                return CumleleriAyikla(metin, pazaryeri, urunAdlari, out atilan);

            int toplam = 0;
            // Only string values are filtered; property names are not JValue tokens, so a name
            // that occurs only in a key is kept and the method returns metin unchanged with atilan
            // 0. ToList fixes the set of leaves before any value is rewritten.
            foreach (JValue yaprak in kapsayici.DescendantsAndSelf().OfType<JValue>().Where(x => x.Type == JTokenType.String).ToList())
            {
                string dizeAyri = CumleleriAyikla((string)yaprak.Value, pazaryeri, urunAdlari, out int n);
                if (n <= 0)
                    continue;
                yaprak.Value = dizeAyri ?? "";
                toplam += n;
            }
            atilan = toplam;
            if (toplam > 0)
                return ust.ToString(Formatting.None);
            return metin;
        }

        /// <summary>
        /// Ürün adlarında pazaryeri adı geçen ifadeleri (adla birlikte komşu sözcüğü) metinden
        /// çıkarır; ürün adının parçası olan ad yönlendirme sayılmaz.
        /// </summary>
        private static string UrunIfadeleriniCikar(string sade, string urunSade)
        {
            // Only clear, non-case-sensitive entries are used, since urunSade is lowercase.
            foreach (Ad ad in Adlar)
            {
                if (ad.Belirsiz || ad.BuyukHarfli) continue;
                foreach (Match m in ad.Desen.Matches(urunSade))
                {
                    // The end is pushed to the end of the matched word, then over the next word;
                    // if none follows, the start is pulled back over the previous word. In "
                    // trendyol ozel kutu " the phrase is "trendyol ozel"; a name that is the last
                    // word takes the word before it instead.
                    int bas = m.Index, son = m.Index + m.Length;
                    while (son < urunSade.Length && !char.IsWhiteSpace(urunSade[son])) son++;
                    int s = son;
                    while (s < urunSade.Length && char.IsWhiteSpace(urunSade[s])) s++;
                    if (s < urunSade.Length)
                    {
                        while (s < urunSade.Length && !char.IsWhiteSpace(urunSade[s])) s++;
                        son = s;
                    }
                    else
                    {
                        int i = bas - 1;
                        while (i >= 0 && char.IsWhiteSpace(urunSade[i])) i--;
                        while (i >= 0 && !char.IsWhiteSpace(urunSade[i])) i--;
                        bas = i + 1;
                    }
                    string bulunan = urunSade.Substring(bas, son - bas).Trim().Trim(IfadeKenarlari);
                    // For a one-word product " trendyol " the phrase is just "trendyol" and is not
                    // removed, so that name is still found in the text.
                    if (bulunan.IndexOf(' ') < 0) continue; // tek kelimelik ifade çıkarılmaz
                    // Replace removes every occurrence with an ordinal comparison, which works
                    // because both strings are Sade-folded.
                    sade = sade.Replace(bulunan, " ");
                }
            }
            return sade;
        }

        /// <summary>
        /// A separator is a bullet with the spaces around it, whitespace after . ! ? … or ;, or a
        /// line break; the capturing group makes Regex.Split return the separators as well.
        /// </summary>
        private static readonly Regex CumleSiniri = new Regex(@"(\s*•\s*|(?<=[\.!\?…;])\s+|\r?\n)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Punctuation trimmed from both ends of a product phrase before it is searched in the
        /// text.
        /// </summary>
        private static readonly char[] IfadeKenarlari = ",.;:!?()[]{}\"'/-|".ToCharArray();

        /// <summary>
        /// Arama için katlama: Türkçe harfler ASCII karşılığına indirilir, metin küçük harfe
        /// çevrilir, görünmez işaretler atılır.
        /// </summary>
        internal static string Sade(string s)
        {
            // Null gives an empty string, not null, so callers can chain Replace.
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            string u = s;
            for (int i = 0; i < u.Length; i++)
            {
                // Characters Katla maps to '\0' are dropped and the rest lowercased invariantly,
                // e.g. "ÇiçekSepeti" becomes "ciceksepeti".
                char c = Katla(u[i]);
                if (c == 0) continue;
                b.Append(char.ToLowerInvariant(c));
            }
            return b.ToString();
        }

        /// <summary>
        /// Büyük/küçük harf yapısını koruyan katlama; yalnızca büyük harfe duyarlı desenlerde kullanılır.
        /// </summary>
        private static string BuyukHarfliSade(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            string u = s;
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                char k;
                // Turkish capitals map to ASCII capitals and ı or î to i; the rest goes through
                // Katla, which leaves plain ASCII case intact, so "ÇİÇEK" becomes "CICEK" and
                // "Çiçek" becomes "Cicek".
                switch (c)
                {
                    case 'I': case 'Î': case 'İ': k = 'I'; break;
                    case 'î': case 'ı': k = 'i'; break;
                    case 'Ç': k = 'C'; break;
                    case 'Ğ': k = 'G'; break;
                    case 'Ö': k = 'O'; break;
                    case 'Ş': k = 'S'; break;
                    case 'Û': case 'Ü': k = 'U'; break;
                    case 'Â': k = 'A'; break;
                    default: k = Katla(c); break;
                }
                if (k == 0) continue;
                b.Append(k);
            }
            return b.ToString();
        }

        private static char Katla(char c)
        {
            switch (c)
            {
                case 'I': return 'i';
                case 'Î': return 'i';
                case 'î': return 'i';
                case 'İ': return 'i';
                case 'ı': return 'i';
                case 'Ç': return 'c';
                case 'ç': return 'c';
                case 'Ğ': return 'g';
                case 'ğ': return 'g';
                case 'Ö': return 'o';
                case 'ö': return 'o';
                case 'Ş': return 's';
                case 'ş': return 's';
                case 'Û': return 'u';
                case 'Ü': return 'u';
                case 'û': return 'u';
                case 'ü': return 'u';
                case 'Â': return 'a';
                case 'â': return 'a';
                // Farklı kesme işaretleri düz kesme işaretine katlanır.
                case '`': case '´': case '‘': case '’': return '\'';
                case '\u00a0': return ' '; // no-break boşluk
                case '\u00AD': case '\u0307': case '\u2060': case '\u200B': case '\u200C': case '\u200D': case '\uFEFF': return '\0'; // görünmez ve birleştirici işaretler
                default: return c;
            }
        }
    }
}
