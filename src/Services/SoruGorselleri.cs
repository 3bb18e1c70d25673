/*
 * Cleans up, removes duplicates from and limits lists of image URLs. A list is a single string
 * with entries separated by line breaks or semicolons. Bol splits such a string and passes each
 * entry through Normallestir, which forces https, fills a size placeholder with 1500, escapes
 * spaces and rejects anything that is not an absolute https URL with a dotted host. Birlestir
 * merges marketplace images with a second source, up to six in total, giving the marketplace first
 * claim. It then trims the result to a character budget on whole-URL boundaries with
 * SatirSinirindaSec, which Kirp also uses for lists that are already joined. All URL comparisons
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class SoruGorselleri
    {
        /// <summary>
        /// EnFazla caps the merged list. PazaryerineAyrilan slots are kept for marketplace images
        /// first. AzamiKarakter is the budget for the joined text, counting the "\n" separators.
        /// </summary>
        public const int EnFazla = 6;

        public const int PazaryerineAyrilan = 3;

        public const int AzamiKarakter = 3000;

        private static readonly string[] Ayiraclar = new[] { "\r\n", "\n", "\r", ";" };

        /// <summary>
        /// Worked counts. With 5 marketplace and 4 other URLs: 3 are reserved, the other source
        /// gets min(4,3)=3, and the marketplace fills 3, giving 3+3. With 5 and 1: 3 reserved, the
        /// other gets 1, and the marketplace fills the 5 free slots, giving 5+1. With 0 and 8: the
        /// other source gets all 6. Marketplace URLs always come first in the output.
        /// </summary>
        public static void Birlestir(IEnumerable<string> pazaryeriGorselleri, IEnumerable<string> normeRexGorselleri,
            bool kesinEslesme, out string birlesik, out string yalnizPazaryeri)
        {
            var pazar = Topla(pazaryeriGorselleri, null);
            // The second source is used only when kesinEslesme is true. Its URLs that repeat a
            // marketplace URL are dropped.
            var api = kesinEslesme ? Topla(normeRexGorselleri, pazar) : new List<string>();

            var pazardan = Math.Min(pazar.Count, PazaryerineAyrilan);
            var apidan = Math.Min(api.Count, EnFazla - pazardan);
            var kalan = EnFazla - apidan;
            var pazardan2 = Math.Min(pazar.Count, kalan);

            var sirali = new List<string>(pazardan2 + apidan);
            // Records which kept URLs came from the marketplace, so yalnizPazaryeri can list that
            // subset in the same order.
            var pazardanKume = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < pazardan2; i++)
            {
                sirali.Add(pazar[i]);
                pazardanKume.Add(pazar[i]);
            }
            for (var i = 0; i < apidan; i++)
                sirali.Add(api[i]);

            // The character budget is applied after the count limits, so it can drop URLs from the
            // end of either source.
            var birinci = SatirSinirindaSec(sirali, AzamiKarakter);
            birlesik = string.Join("\n", birinci);

            var yalnizPazar = new List<string>();
            foreach (var url in birinci)
                if (pazardanKume.Contains(url))
                    yalnizPazar.Add(url);
            yalnizPazaryeri = string.Join("\n", yalnizPazar);
        }

        public static string Normallestir(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;
            var u = url.Trim();

            if (u.StartsWith("//", StringComparison.Ordinal))
                u = "https:" + u;
            else if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u.Substring(7);

            // Replaces both the plain and the percent-encoded form of the placeholder, ignoring
            // case.
            u = DegistirHarfDuyarsiz(u, "{size}", "1500");
            u = DegistirHarfDuyarsiz(u, "%7Bsize%7D", "1500");

            if (u.IndexOf(' ') >= 0)
                u = u.Replace(" ", "%20");

            if (!u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            Uri parca;
            if (!Uri.TryCreate(u, UriKind.Absolute, out parca))
                return null;
            if (!string.Equals(parca.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.IsNullOrWhiteSpace(parca.Host) || parca.Host.IndexOf('.') < 0)
                return null;
            // Any brace left at this point means an unfilled placeholder, so the URL is rejected.
            if (u.IndexOf('{') >= 0 || u.IndexOf('}') >= 0)
                return null;
            return u;
        }

        /// <summary>
        /// Splits on CRLF, LF, CR and ';', then cleans each entry. Invalid entries are dropped, and
        /// only the first of any duplicates is kept, ignoring case.
        /// </summary>
        public static List<string> Bol(string satirSonluListe)
        {
            var cikti = new List<string>();
            if (string.IsNullOrWhiteSpace(satirSonluListe))
                return cikti;
            foreach (var parca in satirSonluListe.Split(Ayiraclar, StringSplitOptions.RemoveEmptyEntries))
            {
                var url = Normallestir(parca);
                if (url == null)
                    continue;
                if (IcerirMi(cikti, url))
                    continue;
                cikti.Add(url);
            }
            return cikti;
        }

        /// <summary>
        /// A null input gives "". Whitespace-only input, or input within the budget, is returned
        /// unchanged with its original separators. Longer input is split on line breaks only (not
        /// ';'), each line is trimmed, and the lines are joined with "\n" under the budget. Nothing
        /// is normalized or removed as a duplicate.
        /// </summary>
        public static string Kirp(string satirSonluListe, int azami = AzamiKarakter)
        {
            if (string.IsNullOrWhiteSpace(satirSonluListe))
                return satirSonluListe ?? "";
            if (satirSonluListe.Length <= azami)
                return satirSonluListe;

            var sirali = new List<string>();
            foreach (var parca in satirSonluListe.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var temiz = parca.Trim();
                if (temiz.Length > 0)
                    sirali.Add(temiz);
            }
            return string.Join("\n", SatirSinirindaSec(sirali, azami));
        }

        /// <summary>
        /// Flattens many list strings into one list of unique URLs, leaving out any URL already in
        /// haric.
        /// </summary>
        private static List<string> Topla(IEnumerable<string> kaynak, List<string> haric)
        {
            var cikti = new List<string>();
            if (kaynak == null)
                return cikti;
            foreach (var metin in kaynak)
            {
                if (string.IsNullOrWhiteSpace(metin))
                    continue;
                foreach (var url in Bol(metin))
                {
                    if (haric != null && IcerirMi(haric, url))
                        continue;
                    if (!IcerirMi(cikti, url))
                        cikti.Add(url);
                }
            }
            return cikti;
        }

        /// <summary>
        /// Each URL costs its length, plus 1 for the separator unless it comes first. A URL that
        /// does not fit stops the selection if it could fit on its own, so later, shorter URLs are
        /// not packed in out of order. A URL longer than the whole budget is skipped instead.
        /// Example with a budget of 3000 and URLs of 1200, 1200 and 700 characters: the totals run
        /// 1200, then 2401, then 3102, which is too much, so the result holds two URLs and 2401
        /// characters.
        /// </summary>
        private static List<string> SatirSinirindaSec(List<string> sirali, int azami)
        {
            var cikti = new List<string>();
            var toplam = 0;
            foreach (var url in sirali)
            {
                var artis = (cikti.Count > 0 ? 1 : 0) + url.Length;
                if (toplam + artis > azami)
                {
                    if (url.Length <= azami)
                        break;
                    continue;
                }
                cikti.Add(url);
                toplam += artis;
            }
            return cikti;
        }

        private static bool IcerirMi(List<string> liste, string u)
        {
            for (var i = 0; i < liste.Count; i++)
                if (string.Equals(liste[i], u, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Replaces every match found while ignoring case, so "{SIZE}" matches too. Each search
        /// starts after the last match in the original text, so the replacement text is never
        /// searched again.
        /// </summary>
        private static string DegistirHarfDuyarsiz(string metin, string aranan, string yerine)
        {
            var sira = metin.IndexOf(aranan, StringComparison.OrdinalIgnoreCase);
            if (sira < 0)
                return metin;

            var cikti = new StringBuilder(metin.Length);
            var son = 0;
            while (sira >= 0)
            {
                cikti.Append(metin, son, sira - son).Append(yerine);
                son = sira + aranan.Length;
                sira = metin.IndexOf(aranan, son, StringComparison.OrdinalIgnoreCase);
            }
            cikti.Append(metin, son, metin.Length - son);
            return cikti.ToString();
        }
    }
}
