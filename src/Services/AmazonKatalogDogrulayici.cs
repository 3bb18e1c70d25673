/*
 * Decides whether a catalog card (name and type) matches a local product, and checks barcode and
 * ISBN-10 check digits. DogrulaAsync runs a fixed sequence of checks: pack-count conflict, then
 * type compatibility, then token-overlap similarity of the names. Only names scoring strictly
 * between 0.15 and 0.90 reach the embedding comparison, and only when aiKullan is set. Parcala and
 * AdetleriAyikla both lowercase the text, fold Turkish letters to ASCII and split on every
 * non-letter, non-digit character.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class AmazonKatalogDogrulayici
    {
        public const string KararKabul = "kabul";
        public const string KararRed = "red";
        public const string KararKararsiz = "kararsiz";

        /// <summary>
        /// Karar holds one of the three Karar constants, and Skor is 0, a name-overlap ratio or a
        /// cosine value depending on which check decided.
        /// </summary>
        public sealed class Sonuc
        {
            public string Karar;
            public double Skor;
            public string Sebep;
        }

        /// <summary>
        /// Returns true when either side is blank or both match case-insensitively. Otherwise the
        /// shared tokens are divided by the smaller token count. For example, "Erkek Tişört"
        /// against "Tişört" gives {erkek, tisort} and {tisort}: 1 shared / 1 = 1.0, so compatible.
        /// If one side yields no tokens of two or more characters, en is 0 and the result is false.
        /// </summary>
        public static bool TipUyumluMu(string beklenenTip, string kartTipi)
        {
            string b1 = (beklenenTip ?? "").Trim();
            string b2 = (kartTipi ?? "").Trim();
            if (b1.Length == 0 || b2.Length == 0) return true;
            if (string.Equals(b1, b2, StringComparison.OrdinalIgnoreCase)) return true;
            var a = Parcala(b1);
            var kart = Parcala(b2);
            int ort = 0;
            foreach (string k in a) if (kart.Contains(k)) ort++;
            int en = Math.Min(a.Count, kart.Count);
            return en > 0 && (double)ort / en >= 0.5;
        }

        /// <summary>
        /// Jaccard index of the two token sets. For example, "Mavi Kalem 10lu" against "Mavi Kalem"
        /// shares 2 tokens out of a union of 3, giving 0.667. An empty set on either side returns
        /// 0.
        /// </summary>
        public static double AdBenzerligi(string a, string b)
        {
            var ka = Parcala(a);
            var kb = Parcala(b);
            if (ka.Count == 0 || kb.Count == 0) return 0;
            int ort = 0;
            foreach (string k in ka) if (kb.Contains(k)) ort++;
            int birlesim = ka.Count + kb.Count - ort;
            return birlesim <= 0 ? 0 : (double)ort / birlesim;
        }

        /// <summary>
        /// Returns the share of type tokens (three characters or longer) that match some query
        /// token. A match is exact, or the shorter token has at least four characters and prefixes
        /// the longer one: "kalem" matches "kalemler". The break counts each type token at most
        /// once, so the result stays within 0..1.
        /// </summary>
        public static double KokBenzerligi(string sorgu, string tipAdi)
        {
            var pSorgu = Parcala(sorgu);
            var pTip = Parcala(tipAdi);
            pSorgu.RemoveWhere(p => p.Length < 3);
            pTip.RemoveWhere(p => p.Length < 3);
            if (pTip.Count == 0 || pSorgu.Count == 0) return 0;
            int esles = 0;
            foreach (string t in pTip)
                foreach (string s in pSorgu)
                {
                    if (t == s) { esles++; break; }
                    string kisa = t.Length <= s.Length ? t : s;
                    string uzun = t.Length <= s.Length ? s : t;
                    if (kisa.Length >= 4 && uzun.StartsWith(kisa, StringComparison.Ordinal)) { esles++; break; }
                }
            return (double)esles / pTip.Count;
        }

        /// <summary>
        /// Entries are stored already folded and lowercased, because BirimMi compares them against
        /// tokens produced by the same folding.
        /// </summary>
        private static readonly HashSet<string> AdetBirimleri = new HashSet<string>(StringComparer.Ordinal)
        { "adet","cift","paket","parca","takim","kitap","set","pack","pcs" };

        private static HashSet<string> Parcala(string metin)
        {
            var r = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(metin)) return r;
            var sb = new StringBuilder(metin.Length);
            foreach (char ch0 in metin)
            {
                char ch = char.ToLowerInvariant(ch0);
                switch (ch)
                {
                    case 'ç': ch = 'c'; break;
                    case 'ğ': ch = 'g'; break;
                    case 'ı': ch = 'i'; break;
                    case 'i': ch = 'i'; break;
                    case 'ö': ch = 'o'; break;
                    case 'ş': ch = 's'; break;
                    case 'ü': ch = 'u'; break;
                    default: ch = char.ToLowerInvariant(ch); break;
                }
                // Punctuation turns into a space, so "10-lu" or "6'lı" split into separate number
                // and suffix tokens.
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
            foreach (string p in sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.Length >= 2) r.Add(p);
            return r;
        }

        /// <summary>
        /// Accepts only 8, 12, 13 or 14 plain digits; hyphens or spaces inside make it fail.
        /// Weights 3 and 1 alternate leftward, starting at the digit just before the check digit.
        /// For "96385074" the sum is 86 and (10 − 6) % 10 = 4, which matches the last digit.
        /// </summary>
        public static bool GecerliGtinMi(string barkod)
        {
            string k = (barkod ?? "").Trim();
            if (k.Length != 8 && k.Length != 12 && k.Length != 13 && k.Length != 14) return false;
            foreach (char ch in k) if (ch < '0' || ch > '9') return false;
            int toplam = 0, katsayi = 3;
            for (int i = k.Length - 2; i >= 0; i--)
            {
                toplam += (k[i] - '0') * katsayi;
                katsayi = katsayi == 3 ? 1 : 3;
            }
            // The outer % 10 makes a sum ending in 0 require a check digit of 0 rather than 10.
            return (10 - toplam % 10) % 10 == (k[k.Length - 1] - '0');
        }

        public static async Task<Sonuc> DogrulaAsync(string urunAdi, string beklenenTip, string kartAdi, string kartTipi,
                                                     bool aiKullan, CancellationToken ct)
        {
            var urunAdetleri = AdetleriAyikla(urunAdi);
            var kartAdetleri = AdetleriAyikla(kartAdi);
            // Counts conflict only when both names state counts and none coincide. A name without
            // any count never blocks a match here, and a conflict yields undecided, not reject.
            if (urunAdetleri.Count > 0 && kartAdetleri.Count > 0 && !urunAdetleri.Overlaps(kartAdetleri))
                return new Sonuc { Karar = KararKararsiz, Skor = 0,
                    Sebep = "adet celiskisi: urunde " + string.Join("/", urunAdetleri)
                            + ", kartta " + string.Join("/", kartAdetleri) };
            if (!TipUyumluMu(beklenenTip, kartTipi))
                return new Sonuc { Karar = KararRed, Skor = 0,
                    Sebep = "tip uyusmazligi (beklenen: " + (beklenenTip ?? "-") + ", kart: " + (kartTipi ?? "-") + ")" };

            double skor = AdBenzerligi(urunAdi, kartAdi);
            // Above 0.90 the names alone accept, and at or below 0.15 they alone reject, without
            // calling the vector service.
            if (skor >= 0.90) return new Sonuc { Karar = KararKabul, Skor = skor, Sebep = "ad orusmesi yeterli" };
            if (skor <= 0.15) return new Sonuc { Karar = KararRed, Skor = skor, Sebep = "ad orusmesi yetersiz (barkod cakismasi olabilir)" };

            if (!aiKullan)
                return new Sonuc { Karar = KararKararsiz, Skor = skor, Sebep = "gri bolge (AI kapali)" };

            try
            {
                // Both vectors are fetched with urunAdi as urunAnahtari, so each KesAsync call is
                // keyed by the product name, not the card name.
                float[] v1 = await VektorAlAsync(urunAdi ?? "", urunAdi, ct).ConfigureAwait(false);
                float[] v2 = await VektorAlAsync(kartAdi ?? "", urunAdi, ct).ConfigureAwait(false);
                double kos = Kosinus(v1, v2);
                // A Kosinus result of −1 (mismatched or zero vectors) also lands in the undecided
                // branch.
                if (kos >= 0.90) return new Sonuc { Karar = KararKabul, Skor = kos, Sebep = "AI hakemligi: ayni urun" };
                return new Sonuc { Karar = KararKararsiz, Skor = kos, Sebep = "AI hakemligi de kesin degil" };
            }
            catch (Exception ex)
            {
                // Any exception, including a cancelled token, becomes an undecided result carrying
                // the name-overlap score.
                return new Sonuc { Karar = KararKararsiz, Skor = skor, Sebep = "gri bolge (AI hatasi: " + ex.Message + ")" };
            }
        }

        /// <summary>
        /// Returns −1 both when the request throws and when Kosinus rejects the vectors, so callers
        /// cannot tell those cases apart.
        /// </summary>
        public static async Task<double> AiTeyitSkoruAsync(string urunAdi, string kartAdi, CancellationToken ct)
        {
            try
            {
                float[] v1 = await VektorAlAsync(urunAdi ?? "", urunAdi, ct).ConfigureAwait(false);
                float[] v2 = await VektorAlAsync(kartAdi ?? "", urunAdi, ct).ConfigureAwait(false);
                return Kosinus(v1, v2);
            }
            catch
            {
                return -1;
            }
        }

        private static async Task<float[]> VektorAlAsync(string metin, string urunAnahtari, CancellationToken ct)
        {
            // AmazonUrunUcreti.KesAsync is awaited before every single-text vector request.
            await AmazonUrunUcreti.KesAsync(urunAnahtari, ct).ConfigureAwait(false);
            var liste = new List<string> { metin ?? string.Empty };
            var vektorler = await QwenVektorServisi.VektorleriAlAsync(liste, "Amazon", "KATEGORI_SORGU", ct, null).ConfigureAwait(false);
            // An empty or missing vector becomes an exception, so callers see one failure path.
            if (vektorler == null || vektorler.Count == 0 || vektorler[0] == null || vektorler[0].Length == 0)
                throw new Exception("AI sunucusundan vektor alinamadi.");
            return vektorler[0];
        }

        /// <summary>
        /// Sums in double to limit float rounding over long vectors. Returns −1 for null, empty,
        /// different-length or zero-norm inputs, and otherwise a value in −1..1.
        /// </summary>
        private static double Kosinus(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length == 0 || a.Length != b.Length) return -1;
            double nokta = 0, n1 = 0, n2 = 0;
            for (int i = 0; i < a.Length; i++)
            {
                nokta += (double)a[i] * b[i];
                n1 += (double)a[i] * a[i];
                n2 += (double)b[i] * b[i];
            }
            if (n1 <= 0 || n2 <= 0) return -1;
            return nokta / (Math.Sqrt(n1) * Math.Sqrt(n2));
        }

        private static bool BirimMi(string kelime)
        {
            foreach (string b in AdetBirimleri)
            {
                if (kelime == b) return true;
                // Also accepts a unit followed by up to three more letters, so "paketi", "adetlik"
                // and "setler" count as units.
                if (kelime.Length > b.Length && kelime.Length <= b.Length + 3 &&
                    kelime.StartsWith(b, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects pack counts from 1 to 500 in two forms. The first is a fused token such as
        /// "12li" or "6lu". The second is a number of up to three characters followed by "li", "lu"
        /// or a unit word. For example, "Bardak 6'lı 12 adet" yields {6, 12}.
        /// </summary>
        private static HashSet<int> AdetleriAyikla(string metin)
        {
            var r = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(metin)) return r;
            var sb = new StringBuilder(metin.Length);
            foreach (char ch0 in metin)
            {
                char ch = char.ToLowerInvariant(ch0);
                switch (ch)
                {
                    case 'ç': ch = 'c'; break;
                    case 'ğ': ch = 'g'; break;
                    case 'ı': ch = 'i'; break;
                    case 'ö': ch = 'o'; break;
                    case 'ş': ch = 's'; break;
                    case 'ü': ch = 'u'; break;
                    default: ch = char.ToLowerInvariant(ch); break;
                }
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
            var parcalar = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parcalar.Length; i++)
            {
                string p = parcalar[i];
                // Length 3–5 limits the number before the suffix to one to three characters, so
                // "1000li" is ignored.
                if (p.Length >= 3 && p.Length <= 5 &&
                    (p.EndsWith("li", StringComparison.Ordinal) || p.EndsWith("lu", StringComparison.Ordinal)))
                {
                    // continue stops a fused token from being parsed again as a bare number.
                    if (int.TryParse(p.Substring(0, p.Length - 2), out int sayi) && sayi >= 1 && sayi <= 500)
                    { r.Add(sayi); continue; }
                }
                if (p.Length <= 3 && int.TryParse(p, out int sayi2) && sayi2 >= 1 && sayi2 <= 500 && i + 1 < parcalar.Length)
                {
                    string birim = parcalar[i + 1];
                    if (birim == "li" || birim == "lu" || BirimMi(birim)) r.Add(sayi2);
                }
            }
            return r;
        }

        public static bool Isbn10GecerliMi(string kod)
        {
            // Hyphens are removed here, unlike in GecerliGtinMi.
            string k = (kod ?? "").Trim().Replace("-", "");
            if (k.Length != 10) return false;
            int toplam = 0;
            for (int i = 0; i < 9; i++)
            {
                if (k[i] < '0' || k[i] > '9') return false;
                // Weights run from 10 down to 2. For "0306406152" the sum is 130; adding check
                // digit 2 gives 132, which is divisible by 11.
                toplam += (k[i] - '0') * (10 - i);
            }
            char son = char.ToUpperInvariant(k[9]);
            int kontrol;
            if (son == 'X') kontrol = 10;
            else if (son >= '0' && son <= '9') kontrol = son - '0';
            else return false;
            return (toplam + kontrol) % 11 == 0;
        }

        /// <summary>
        /// Because only ISBN-10 strips hyphens, a hyphenated 13-digit ISBN fails both checks.
        /// </summary>
        public static bool KatalogKimligiGecerliMi(string kod)
        {
            return GecerliGtinMi(kod) || Isbn10GecerliMi(kod);
        }

        /// <summary>
        /// Classifies by length and prefix only, without validating digits. Lengths 8, 14 and any
        /// other length fall through to "EAN".
        /// </summary>
        public static string GtinTipi(string barkod)
        {
            string k = (barkod ?? "").Trim();
            if (k.Length == 13) return (k.StartsWith("978") || k.StartsWith("979")) ? "ISBN" : "EAN";
            if (k.Length == 12) return "UPC";
            if (k.Length == 10) return "ISBN";
            return "EAN";
        }
    }
}
