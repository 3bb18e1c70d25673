/*
 * Masks secret values such as passwords, tokens and API keys in text before it is logged. Maskele
 * collects each hit of the name hints and the authorization-scheme hints as a candidate, sorts
 * them by position, and for each one asks AlanDegeriBul or BaslikDegeriBul for the range to
 * replace. Values are recognized in escaped or plain JSON, form or query strings, XML elements and
 * "Bearer"/"Basic" headers. A hint only marks where to look: GizliAdMi, applied to the whole
 * surrounding name, decides whether it is secret. MagazaListesiOzeti uses Maskele to summarize a
 * store-list response for the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;


namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Günlüğe yazılacak satırlardaki API anahtarı, parola, şifre, token gibi gizli değerleri maskeler.
    /// </summary>
    public static class GunlukMaskesi
    {
        /// <summary>
        /// Written in place of a masked value; only the value is replaced, while the name and its
        /// delimiters stay in the output.
        /// </summary>
        public const string Maske = "***";

        /// <summary>Gizli alan adlarını bulmak için aranan ipuçları.</summary>
        static readonly string[] AdIpuclari =
        {
            "secret", "ifre", "İFRE", "passw", "parola", "anahtar",
            "token",
            "key", "authorization",
        };

        /// <summary>Yetkilendirme şemaları; değer şemadan sonra gelir.</summary>
        static readonly string[] BaslikIpuclari = { "bearer ", "basic " };

        /// <summary>
        /// Names are scanned at most this far from the hint in each direction, and a name longer
        /// than this is not treated as a field name at all.
        /// </summary>
        private const int AzamiAdUzunlugu = 64;     // ipucunu içeren adın azami uzunluğu
        private const int AsgariBaslikDegeri = 16;  // bundan kısa şema değerleri maskelenmez

        /// <summary>Metindeki gizli değerleri maskeyle değiştirir; metnin geri kalanı aynen kalır.</summary>
        public static string Maskele(string metin)
        {
            if (string.IsNullOrEmpty(metin)) { return metin; }
            try
            {
                // Name hints match case-insensitively, so "ifre" finds "şifre" and "Şifre". The
                // upper-case "İFRE" is listed separately because ordinal case-insensitive
                // comparison does not fold "İ" to "i".
                List<long> adaylar = null;
                AdayTopla(metin, AdIpuclari, 0, ref adaylar);       // ad ve değeri
                AdayTopla(metin, BaslikIpuclari, 1, ref adaylar);   // "Authorization: Bearer ..."
                if (adaylar == null) { return metin; }              // çok yaygın yol — fazladan nesne yaratma
                // Each candidate is the hit position shifted left one bit, with the flag in the
                // low bit. Sorting the longs therefore orders them by position, with a name hit
                // before a header hit at the same position.
                adaylar.Sort();

                StringBuilder sonuc = null;
                // kopyalanan is the index up to which the input has already gone to the output.
                // sonBakilanAd is the start of the last name examined, so several hints inside one
                // name, such as "secret" and "token" in "secrettoken", are handled once.
                int kopyalanan = 0, sonBakilanAd = -1;
                // For "password=abc&x=1" the only candidate is position 0. AlanDegeriBul reads the
                // name "password", sees "=" and returns the range 9..12, so the output is
                // "password=***&x=1".
                for (int k = 0; k < adaylar.Count; k++)
                {
                    int konum = (int)(adaylar[k] >> 1);
                    bool baslik = (adaylar[k] & 1L) == 1L;
                    if (konum < kopyalanan) { continue; }           // zaten çıktıda olan bir değerin içi

                    int degerBas, degerSon;
                    string yerine;
                    bool bulundu = baslik
                        ? BaslikDegeriBul(metin, konum, out degerBas, out degerSon, out yerine)
                        : AlanDegeriBul(metin, konum, ref sonBakilanAd, out degerBas, out degerSon, out yerine);
                    if (!bulundu || degerBas < kopyalanan) { continue; }

                    // The builder is created only when the first value is masked; until then
                    // nothing has been copied.
                    if (sonuc == null) { sonuc = new StringBuilder(metin.Length); }
                    sonuc.Append(metin, kopyalanan, degerBas - kopyalanan);
                    sonuc.Append(yerine);
                    kopyalanan = degerSon;
                }
                if (sonuc == null) { return metin; }                // maskelenecek değer yok — metni aynen döndür
                sonuc.Append(metin, kopyalanan, metin.Length - kopyalanan);
                return sonuc.ToString();
            }
            catch
            {
                // Any exception yields a placeholder that carries only the length, so this path
                // never returns the unmasked line.
                return "(günlük satırı maskelenemedi; güvenlik için gizlendi — " + metin.Length + " karakter)";
            }
        }

        /// <summary>
        /// Metinde ipuçlarının geçtiği her konumu, <paramref name="bayrak"/> ile birlikte aday listesine ekler.
        /// </summary>
        static void AdayTopla(string metin, string[] ipuclari, int bayrak, ref List<long> adaylar)
        {
            // Each hint is searched on its own, so candidates arrive unsorted. Because the search
            // resumes after the whole hint, the hits of one hint never overlap.
            for (int k = 0; k < ipuclari.Length; k++)
            {
                string ipucu = ipuclari[k];
                int arama = 0, bulundu;
                while (arama < metin.Length &&
                       (bulundu = metin.IndexOf(ipucu, arama, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    if (adaylar == null) { adaylar = new List<long>(); }
                    adaylar.Add((((long)bulundu) << 1) | (long)bayrak);
                    arama = bulundu + ipucu.Length;
                }
            }
        }

        /// <summary>
        /// Handles a "bearer "/"basic " hit by skipping the scheme word and the spaces or tabs
        /// after it, then taking the run of token characters. For "Bearer abc" the run is 3
        /// characters, which is below 16, so nothing is masked.
        /// </summary>
        static bool BaslikDegeriBul(string s, int konum, out int degerBas, out int degerSon, out string yerine)
        {
            degerBas = degerSon = 0;
            yerine = Maske;
            if (konum > 0 && AdKarakteriMi(s[konum - 1])) { return false; } // "my_basic" gibi bir adın parçası
            int i = konum;
            while (i < s.Length && s[i] != ' ') { i++; }                    // şema adını geç
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) { i++; }
            int bas = i;
            while (i < s.Length && BelirtecKarakteriMi(s[i])) { i++; }       // belirteç değeri
            if (i - bas < AsgariBaslikDegeri) { return false; }             // kısa değerler maskelenmez
            degerBas = bas;
            degerSon = i;
            return true;
        }

        /// <summary>
        /// İpucunu içeren adı bulur; ad gizliyse değerinin aralığını <paramref name="degerBas"/>/<paramref name="degerSon"/>
        /// ile, yerine yazılacak metni <c>yerine</c> ile döndürür.
        /// </summary>
        static bool AlanDegeriBul(string s, int konum, ref int sonBakilanAd, out int degerBas, out int degerSon, out string yerine)
        {
            degerBas = degerSon = 0;
            yerine = Maske;
            int uz = s.Length;

            int ad = konum;
            while (ad > 0 && konum - ad <= AzamiAdUzunlugu && AdKarakteriMi(s[ad - 1])) { ad--; }
            int adSon = konum;
            while (adSon < uz && adSon - konum <= AzamiAdUzunlugu && AdKarakteriMi(s[adSon])) { adSon++; }
            if (adSon - ad > AzamiAdUzunlugu) { return false; } // ad çok uzun
            if (ad == sonBakilanAd) { return false; }       // aynı ad birden çok ipucunda bulundu — bir kez yeterli
            // The name is recorded before GizliAdMi runs, so an ordinary name hit by several hints
            // is also examined only once.
            sonBakilanAd = ad;
            if (!GizliAdMi(s, ad, adSon)) { return false; }     // sıradan bir ad

            // The characters around the name select the format handled below; '\0' stands for the
            // start or end of the text.
            char once = ad > 0 ? s[ad - 1] : '\0';
            char sonra = adSon < uz ? s[adSon] : '\0';

            // Kaçışlı iç JSON: \"ad\":\"değer\"
            if (once == '"' && ad >= 2 && s[ad - 2] == '\\' && sonra == '\\' && adSon + 1 < uz && s[adSon + 1] == '"')
            {
                // This branch handles inner JSON carried as an escaped string, for example
                // {\"apiKey\":\"v\"} inside a quoted log field. The value starts after \" and ends
                // at the next \" that is not part of an escape.
                int v = BosluguGec(s, adSon + 2);
                if (v >= uz || s[v] != ':') { return false; }
                v = BosluguGec(s, v + 1);
                if (v + 1 >= uz || s[v] != '\\' || s[v + 1] != '"') { return false; }
                int bas = v + 2, son = bas;
                while (son < uz)
                {
                    if (s[son] != '\\') { son++; continue; }
                    if (son + 1 < uz && s[son + 1] == '"') { break; }                 // değerin kapanış tırnağı
                    // A doubled backslash followed by another escape, such as \\\" (an escaped
                    // quote inside the inner value), is stepped over as one unit so it does not
                    // end the value. Any other backslash pair is skipped two characters at a time.
                    if (son + 1 < uz && s[son + 1] == '\\') { son += 2; if (son < uz) { son += s[son] == '\\' ? 2 : 1; } }
                    else { son += 2; }
                }
                // Skipping escapes can step past the end when the text ends in a backslash, so the
                // range is clamped to the text.
                if (son > uz) { son = uz; }
                if (son == bas) { return false; }
                degerBas = bas;
                degerSon = son;
                return true;
            }

            // Düz JSON: "ad": "değer" veya "ad": sayı
            if (once == '"' && sonra == '"')
            {
                int v = BosluguGec(s, adSon + 1);
                if (v >= uz || s[v] != ':') { return false; }
                v = BosluguGec(s, v + 1);
                if (v >= uz) { return false; }
                if (s[v] == '"')
                {
                    // Tırnaklı değer
                    int bas = v + 1, son = bas;
                    // Backslash escapes are skipped in pairs, so an escaped quote inside the value
                    // does not end it. An empty string is left unmasked.
                    while (son < uz && s[son] != '"') { son += s[son] == '\\' ? 2 : 1; }
                    if (son > uz) { son = uz; }
                    if (son == bas) { return false; }
                    degerBas = bas;
                    degerSon = son;
                    return true;
                }
                // For {"api_key": 12345} the name normalizes to "apikey", and the digits are
                // replaced with "***" in quotes, giving {"api_key": "***"}.
                if (s[v] == '-' || (s[v] >= '0' && s[v] <= '9'))
                {
                    // Sayı değeri tırnaklı maskeyle değiştirilir; JSON geçerli kalır.
                    int bas = v, son = bas + 1;
                    while (son < uz && (char.IsDigit(s[son]) || s[son] == '.' || s[son] == 'e' || s[son] == 'E' || s[son] == '+' || s[son] == '-')) { son++; }
                    degerBas = bas;
                    degerSon = son;

                    yerine = "\"***\"";
                    return true;
                }
                return false;
            }

            // Form / sorgu dizgesi: ad=değer
            if (sonra == '=')
            {
                // For "token=abc; x" the value stops at ';', so only "abc" is replaced.
                int bas = adSon + 1, son = bas;
                while (son < uz && !FormSinirlayiciMi(s[son])) { son++; }
                if (son == bas) { return false; }
                degerBas = bas;
                degerSon = son;
                return true;
            }

            // XML: <ad>değer</ad> veya <önek:ad>değer</önek:ad>
            if (sonra == '>')
            {
                // kapanis is true when the name starts a tag. In a closing tag such as </ad>, '/'
                // comes before the name, so that hit is rejected and the element's value is masked
                // only once.
                bool kapanis = once == '<';
                if (!kapanis && once == ':')
                {
                    // önekli ad
                    int i = ad - 1;
                    // For <ns:Password> the scan walks back over "ns" and requires a '<' before
                    // it.
                    while (i > 0 && AdKarakteriMi(s[i - 1])) { i--; }
                    kapanis = i > 0 && s[i - 1] == '<';
                }
                if (!kapanis) { return false; }
                int bas = adSon + 1, son = bas;
                while (son < uz && s[son] != '<') { son++; }
                if (son == bas) { return false; }
                degerBas = bas;
                degerSon = son;
                return true;
            }

            return false;
        }

        /// <summary>Adı '_' ve '-' atılmış, küçük harfe çevrilmiş haliyle gizli ad kalıplarına karşı sınar.</summary>
        static bool GizliAdMi(string s, int bas, int son)
        {
            var ad = new StringBuilder(son - bas);
            for (int i = bas; i < son; i++)
            {
                char c = s[i];
                if (c == '_' || c == '-') { continue; }
                // The Turkish capital and dotless forms are folded explicitly, so "ŞİFRE", "Şifre"
                // and "sifre" all normalize to "sifre".
                if (c == '\u0130' || c == 'I' || c == '\u0131') { c = 'i'; } // "İ", "I", "ı" → "i"
                else if (c == '\u015E' || c == '\u015F') { c = 's'; }       // "Ş", "ş" → "s"
                else { c = char.ToLowerInvariant(c); }
                ad.Append(c);
            }
            string x = ad.ToString();
            if (x.Length == 0) { return false; }
            // "X-Api-Key" normalizes to "xapikey", which contains "apikey" and so is secret.
            // "tokenExpiry" becomes "tokenexpiry", which does not end in "token", so its value is
            // kept.
            if (x.EndsWith("token", StringComparison.Ordinal)) { return true; }
            return x.IndexOf("secret", StringComparison.Ordinal) >= 0
                || x.IndexOf("sifre", StringComparison.Ordinal) >= 0
                || x.IndexOf("passw", StringComparison.Ordinal) >= 0
                || x.IndexOf("parola", StringComparison.Ordinal) >= 0
                || x.IndexOf("authorization", StringComparison.Ordinal) >= 0
                || x.IndexOf("apikey", StringComparison.Ordinal) >= 0
                || x.IndexOf("appkey", StringComparison.Ordinal) >= 0
                || x.IndexOf("servisanahtar", StringComparison.Ordinal) >= 0
                || x.IndexOf("gizlianahtar", StringComparison.Ordinal) >= 0
                || x.IndexOf("apianahtar", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Letters and digits include non-ASCII letters, so Turkish names are scanned as one whole
        /// name.
        /// </summary>
        static bool AdKarakteriMi(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-';

        /// <summary>Base64 / belirteç karakteri mi.</summary>
        static bool BelirtecKarakteriMi(char c) =>
            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
            || c == '+' || c == '/' || c == '=' || c == '_' || c == '-' || c == '.';

        /// <summary>Form değerini bitiren karakter mi.</summary>
        static bool FormSinirlayiciMi(char c) =>
            c == '&' || c == '"' || c == '\'' || c == '<' || c == '>' || c == ',' || c == ';' || char.IsWhiteSpace(c);

        /// <summary>
        /// Returns the first non-whitespace index at or after i, or the text length if none
        /// remains.
        /// </summary>
        static int BosluguGec(string s, int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) { i++; }
            return i;
        }

        /// <summary>
        /// Cuts the text to azami characters and marks the cut with an ellipsis; null or short text
        /// is returned unchanged.
        /// </summary>
        static string Kisalt(string s, int azami) =>
            string.IsNullOrEmpty(s) || s.Length <= azami ? s : s.Substring(0, azami) + "…";

        /// <summary>
        /// Mağaza listesi yanıtının özetini döndürür: <c>magazalar</c> dizisi varsa yalnız mağaza sayısını,
        /// yoksa maskelenmiş ve kısaltılmış yanıtı verir.
        /// </summary>
        public static string MagazaListesiOzeti(string etiket, string hamJson)
        {
            if (string.IsNullOrWhiteSpace(hamJson)) { return etiket + ": mağaza listesi yanıtı boş."; }
            try
            {
                // JObject.Parse throws on invalid text or on a top-level array, and the catch
                // sends that case to the fallback line below.
                JArray m = JObject.Parse(hamJson)["magazalar"] as JArray;
                if (m != null) { return etiket + ": " + m.Count + " mağaza alındı."; }
            }
            catch { }
            // Masking runs on the full text before it is cut to 400 characters, so a value that
            // straddles the cut is still recognized.
            return etiket + ": mağaza listesi beklenen biçimde değil → " + Kisalt(Maskele(hamJson), 400);
        }
    }
}
