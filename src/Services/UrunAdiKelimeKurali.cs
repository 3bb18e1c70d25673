/*
 * Rewrites product names for each platform, store and supplier combination. It deletes or replaces
 * whole words, then adds text at the start or end of the name, and a rule can be limited to
 * products matching a category, brand, price range or included/excluded phrases. Rules live in
 * three SQLite tables: plain word rules, conditional word rules, and start/end rules. Kaydet,
 * EkKurallariniKaydet and Sil rewrite those tables and bump a per-key generation counter, which
 * drops the 60-second in-memory rule cache. Uygula and UygulaVaryantli take rules through
 * AyarlariAl and read product info from urun_tablosu only when a rule needs it. AdUret then runs
 * the word rules through Isle/KuraliUygula and the first matching start/end rule through
 * EkleriUygula. All shared caches are guarded by _kilit, and matching treats case and Turkish
 * I/İ/ı as equal.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Ürün adı ayarı: kelime silme/değiştirme ve ada başa/sona ek ekleme.
    /// Kurallar tedarikçi + platform + mağaza çiftine göre saklanır.
    /// Koşullu kurallar eşleşen ürünün kategorisine/markasına fiyat aralığına, içerdiği/içermediği
    /// kelimelere göre çalışır. Eski koşulsuz tabloda ve önbellekte aynı yol korunur.
    /// </summary>
    public static class UrunAdiKelimeKurali
    {
        // ---------------- Koşullu kural ----------------

        /// <summary>
        /// Bir kuralın "yalnız bu ürüne" bölümü. Boş bırakılan alan koşul olarak sayılmaz:
        /// Boş bir koşul eski davranışa, yani her ürüne uygulanır.
        /// </summary>
        public sealed class Kosul
        {
            /// <summary>
            /// Each entry must equal the product's whole stored category path after trimming,
            /// whitespace collapsing and Katla folding, because KosulUyar compares KatK against
            /// UrunBilgisi.KategoriN; a single path segment will not match.
            /// </summary>
            public List<string> Kategoriler = new List<string>();
            public List<string> Markalar = new List<string>();

            /// <summary>Virgülle ayrılmış bu ifadelerden en az biri adda geçmeli (büyük/küçük harf duyarsız).</summary>
            public string Icerir = "";

            /// <summary>Bu ifadelerden biri bile adda geçerse ürüne dokunulmaz.</summary>
            public string Icermez = "";

            /// <summary>Fiyat aralığının sınırları; boş bırakılan sınır koşul sayılmaz.</summary>
            public decimal? FiyatEnAz;
            public decimal? FiyatEnCok;

            /// <summary>
            /// Icerir and Icermez are counted through Parcalar, so a box holding only commas or
            /// spaces (", ,") still leaves the condition empty and the rule applies to every
            /// product.
            /// </summary>
            public bool Bos
            {
                get
                {
                    return (Kategoriler == null || Kategoriler.Count == 0)
                        && (Markalar == null || Markalar.Count == 0)
                        && Parcalar(Icerir).Count == 0
                        && Parcalar(Icermez).Count == 0
                        && !FiyatEnAz.HasValue && !FiyatEnCok.HasValue;
                }
            }

            /// <summary>Ürün bilgisi olmadan bu koşul hiçbir ürüne uyamaz.</summary>
            public bool BilgiGerekir
            {
                // Icerir and Icermez are left out because they are tested against the name itself.
                // A condition that uses only them can be evaluated with no product info, so
                // AyarlariAl does not need to load urun_tablosu for it.
                get
                {
                    return (Kategoriler != null && Kategoriler.Count > 0)
                        || (Markalar != null && Markalar.Count > 0)
                        || FiyatEnAz.HasValue || FiyatEnCok.HasValue;
                }
            }

            /// <summary>
            /// Builds new lists so editing the copy leaves the source intact; the lazily built
            /// comparison sets below are not carried over, so the copy builds its own from its own
            /// fields.
            /// </summary>
            public Kosul Kopya()
            {
                return new Kosul
                {
                    Kategoriler = new List<string>(Kategoriler ?? new List<string>()),
                    Markalar = new List<string>(Markalar ?? new List<string>()),
                    Icerir = Icerir ?? "",
                    Icermez = Icermez ?? "",
                    FiyatEnAz = FiyatEnAz,
                    FiyatEnCok = FiyatEnCok
                };
            }

            // Karşılaştırmada kullanılan, büyük/küçük harf-Türkçe-boşluk duyarsız hâlleri (önbellekte hesaplanır)
            private HashSet<string> _katK;
            private HashSet<string> _markaK;
            private string[] _icerirK;
            private string[] _icermezK;
            /// <summary>
            /// Each set or array is built on first use and then kept for the object's lifetime;
            /// nothing resets it, so a Kosul should not be edited after it has been matched once.
            /// KosulTemizle always returns a fresh object, which is how cleaned conditions get
            /// fresh caches.
            /// </summary>
            internal HashSet<string> KatK { get { return _katK ?? (_katK = new HashSet<string>((Kategoriler ?? new List<string>()).Select(Normal), StringComparer.Ordinal)); } }
            internal HashSet<string> MarkaK { get { return _markaK ?? (_markaK = new HashSet<string>((Markalar ?? new List<string>()).Select(Normal), StringComparer.Ordinal)); } }
            /// <summary>
            /// Parcalar has already trimmed and collapsed the spaces, so only Katla is needed here;
            /// the results are searched for inside KatlaVeSikistir(ad) by ordinal IndexOf.
            /// </summary>
            internal string[] IcerirK { get { return _icerirK ?? (_icerirK = Parcalar(Icerir).Select(Katla).ToArray()); } }
            internal string[] IcermezK { get { return _icermezK ?? (_icermezK = Parcalar(Icermez).Select(Katla).ToArray()); } }
        }

        /// <summary>
        /// Bağımsız çalışan kelime kuralı: "bul → yerine koy". Koşulluysa yalnız uyan ürünlerde denenir,
        /// koşulsuzsa (Koşul null veya <see cref="Kosul.Bos"/>) her ürüne uygulanır — eskiyle aynı.
        /// </summary>
        public sealed class Kural
        {
            public string Kelime;
            public string Yerine;                     // boşsa bulunan her yer silinir
            /// <summary>
            /// Defaults to an empty condition, which KosulUyar treats as matching every product;
            /// Kaydet writes rules with an empty condition to the plain table and the rest to the
            /// conditional one.
            /// </summary>
            public Kosul Kosul = new Kosul();
        }

        /// <summary>
        /// Ada başa/sona eklenecek metin. Koşul boşsa her ürüne aynı ek gider, doluysa yalnız eşleşen ürüne gider.
        /// İkisi birden dolu olabilir, hangisi doluysa o kadarı uygulanır.
        /// </summary>
        public sealed class EkKurali
        {
            /// <summary>
            /// Only the first EkKurali whose condition matches is used by AdUret, so list order
            /// decides which start/end text a product gets.
            /// </summary>
            public Kosul Kosul = new Kosul();
            public string Basa = "";
            public string Sona = "";
        }

        /// <summary>Koşul değerlendirmesi ve değişkenler için ürün bilgisi.</summary>
        public sealed class UrunBilgisi
        {
            /// <summary>
            /// Null when the stored price could not be parsed; such a product never matches a
            /// condition that has either price bound.
            /// </summary>
            public decimal? Fiyat;
            public string UrunKodu = "";
            public string Kategori = "";
            public string Marka = "";
            public string Barkod = "";
            /// <summary>
            /// Folded copies of Kategori and Marka, filled once per product by BilgiOlustur, so
            /// KosulUyar can test membership in KatK/MarkaK without folding again for every rule.
            /// </summary>
            internal string KategoriN = "";
            internal string MarkaN = "";
        }

        /// <summary>Ayar ekranındaki ön izleme için ürün satırı.</summary>
        public sealed class OnizlemeUrunu
        {
            public string Ad;
            public string Resim;
            public UrunBilgisi Bilgi;
        }

        /// <summary>
        /// Zaman is the UTC read time checked against _omur. BilgiGerekir is worked out once per
        /// read, so Uygula knows whether any rule needs product info before looking it up.
        /// </summary>
        private sealed class OnbellekKaydi
        {
            public DateTime Zaman;
            public List<Kural> Kurallar;
            public List<EkKurali> EkKurallari;
            public bool BilgiGerekir;
        }

        /// <summary>
        /// Urunler maps the trimmed product code to its info for one supplier; Zaman is compared
        /// against _bilgiOmur.
        /// </summary>
        private sealed class BilgiOnbellegi
        {
            public DateTime Zaman;
            public Dictionary<string, UrunBilgisi> Urunler;
        }

        /// <summary>
        /// Set by EkleriUygula. KuralYok is only the default in AdUret, when no start/end rule
        /// matched the product at all.
        /// </summary>
        public enum EkDurumu
        {
            KuralYok = 0,
            Eklendi = 1,
            ZatenVar = 2,
            SinirAsildi = 3,
            MetinBos = 4
        }

        /// <summary>
        /// Each flag is set only after its CREATE statements succeed, so a failed attempt is
        /// retried on the next call; once set, later calls in the process skip the schema work.
        /// </summary>
        private static bool _tabloHazir;
        private static bool _kosulluTabloHazir;
        private static bool _ekTabloHazir;

        // Boş kalan değişkenin yerini geçici olarak tutan işaret
        private const char BosDegisken = '\u0001';

        /// <summary>
        /// Guards _onbellek, _nesil, _bilgiOnbellek, _bilgiEk and _bilgiYukKilitleri; database
        /// reads happen outside it so one slow read does not block cache hits for other keys.
        /// </summary>
        private static readonly object _kilit = new object();
        private static readonly Dictionary<string, OnbellekKaydi> _onbellek = new Dictionary<string, OnbellekKaydi>(StringComparer.Ordinal);
        // Aynı tedarikçinin ürün bilgisi aynı anda birden çok kez okunmasın diye yükleme kilitleri.
        private static readonly Dictionary<string, object> _bilgiYukKilitleri = new Dictionary<string, object>(StringComparer.Ordinal);
        // Tedarikçi başına tam ürün bilgisi önbelleği ve tek tek okunan ürünler.
        private static readonly Dictionary<string, BilgiOnbellegi> _bilgiOnbellek = new Dictionary<string, BilgiOnbellegi>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Dictionary<string, UrunBilgisi>> _bilgiEk = new Dictionary<string, Dictionary<string, UrunBilgisi>>(StringComparer.Ordinal);
        /// <summary>
        /// Per-key generation counter, increased by NesliArtir after every save or delete.
        /// AyarlariAl compares the value before and after its database read, so a read that
        /// overlapped a save never lands in the cache.
        /// </summary>
        private static readonly Dictionary<string, long> _nesil = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Rules are re-read at most once a minute per key unless a save or delete drops the entry
        /// sooner.
        /// </summary>
        private static readonly TimeSpan _omur = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan _bilgiOmur = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Stripped from both ends of a name after Isle changed it, so a deletion at the edge does
        /// not leave "- Elbise" or "Elbise /".
        /// </summary>
        private static readonly char[] _ucAyiraclari = " -–—|/,;:_".ToCharArray();

        // Ürün adındaki {marka} {urun_kodu} {barkod} {kategori} işaretleri
        private static readonly Regex _degiskenDeseni = new Regex(@"\{([^{}\r\n]{1,40})\}", RegexOptions.Compiled);

        // Koşul kutularındaki virgüllü ayraç: "S,M" iki ifade demektir; iki rakam arasındaki virgül
        // ondalık ayırıcı sayılır ve bölünmez.
        private static readonly Regex _parcaAyirici = new Regex(@"(?<!\d),|,(?!\d)", RegexOptions.Compiled);

        /// <summary>
        /// Used only by FiyatYazi, so summaries show prices with '.' for thousands and ',' for
        /// decimals.
        /// </summary>
        private static readonly CultureInfo _tr = new CultureInfo("tr-TR");

        /// <summary>Ek metinlerinde kullanılabilen değişkenler.</summary>
        public static readonly string[] Degiskenler = { "{marka}", "{urun_kodu}", "{barkod}", "{kategori}" };

        /// <summary>Kuralın geçerli sayılması için en kısa kelime uzunluğu.</summary>
        public const int EnKisaKelime = 2;

        /// <summary>Listede koşulsuz demek.</summary>
        public const string TumUrunler = "Tüm ürünler";

        /// <summary>
        /// WAL journaling plus a 15-second busy timeout lets readers and the writer share the file;
        /// the trailing semicolon lets read-only callers append "Read Only=True;" directly.
        /// </summary>
        private static string Baglanti
        {
            get { return "Data Source=" + Path.Combine(Application.StartupPath, "opencartdb.sqlite") + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"; }
        }

        /// <summary>
        /// Parts are trimmed and null becomes "", then joined with \x1, so " Trendyol" and
        /// "Trendyol" share a cache entry and generation.
        /// </summary>
        private static string Anahtar(string platform, string magaza, string tedarikci)
        {
            return (platform ?? "").Trim() + "\x1" + (magaza ?? "").Trim() + "\x1" + (tedarikci ?? "").Trim();
        }

        // =====================================================================
        //  Şema, normalizasyon, fiyat ayrıştırma, koşul değerlendirme
        // =====================================================================

        /// <summary>Ayar ekranı açılırken bir kez çağrılır: üç tablo da hazır dursun.</summary>
        public static void TablolariHazirla()
        {
            // Each Hazirla method returns at once after its first success in the process, so
            // calling this again costs only the connection open.
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TabloHazirla(conn);
                KosulluTabloHazirla(conn);
                EkTabloHazirla(conn);
            }
        }

        /// <summary>
        /// Table for word rules with no condition; the index on the three key columns serves the
        /// per-key SELECT and DELETE statements.
        /// </summary>
        static void TabloHazirla(SQLiteConnection conn)
        {
            if (_tabloHazir) return;
            using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS urun_adi_kelime_kurali (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT NOT NULL,
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    kelime TEXT NOT NULL,
    yerine TEXT,
    sira INTEGER DEFAULT 0,
    eklenme_tarihi TEXT
);
CREATE INDEX IF NOT EXISTS ix_urun_adi_kelime_kurali ON urun_adi_kelime_kurali(platform, magaza, tedarikci);", conn))
            {
                cmd.ExecuteNonQuery();
            }
            _tabloHazir = true;
        }

        /// <summary>
        /// Same layout as the plain table plus six condition columns, read by KosulOku in the order
        /// kategoriler, markalar, icerir, icermez, fiyat_en_az, fiyat_en_cok.
        /// </summary>
        static void KosulluTabloHazirla(SQLiteConnection conn)
        {
            if (_kosulluTabloHazir) return;
            using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS urun_adi_kosullu_kelime_kurali (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT NOT NULL,
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    kelime TEXT NOT NULL,
    yerine TEXT,
    sira INTEGER DEFAULT 0,
    kategoriler TEXT,
    markalar TEXT,
    icerir TEXT,
    icermez TEXT,
    fiyat_en_az REAL,
    fiyat_en_cok REAL,
    eklenme_tarihi TEXT
);
CREATE INDEX IF NOT EXISTS ix_urun_adi_kosullu_kelime_kurali ON urun_adi_kosullu_kelime_kurali(platform, magaza, tedarikci);", conn))
            {
                cmd.ExecuteNonQuery();
            }
            _kosulluTabloHazir = true;
        }

        // Eski kurulumlardaki tabloya eksik sütunlar sonradan eklenir.
        static void EkTabloHazirla(SQLiteConnection conn)
        {
            // The CREATE TABLE already lists every column, so on a new database the ALTER loop
            // below finds nothing to add.
            if (_ekTabloHazir) return;
            using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS urun_adi_ek_kurali (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT NOT NULL,
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    basa TEXT,
    sona TEXT,
    eklenme_tarihi TEXT,
    sira INTEGER DEFAULT 0,
    kategoriler TEXT,
    markalar TEXT,
    icerir TEXT,
    icermez TEXT,
    fiyat_en_az REAL,
    fiyat_en_cok REAL
);
CREATE INDEX IF NOT EXISTS ix_urun_adi_ek_kurali ON urun_adi_ek_kurali(platform, magaza, tedarikci);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            HashSet<string> sutunlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(urun_adi_ek_kurali);", conn))
            using (SQLiteDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read()) sutunlar.Add(Convert.ToString(rdr["name"]));
            }
            // Columns that a table created without them must receive; each entry is name plus SQL
            // type, and SQLite appends added columns at the end, which is harmless because every
            // query names its columns.
            string[][] ekSutunlar = new string[][]
            {
                new[] { "sira", "INTEGER DEFAULT 0" },
                new[] { "kategoriler", "TEXT" },
                new[] { "markalar", "TEXT" },
                new[] { "icerir", "TEXT" },
                new[] { "icermez", "TEXT" },
                new[] { "fiyat_en_az", "REAL" },
                new[] { "fiyat_en_cok", "REAL" }
            };
            foreach (string[] s in ekSutunlar)
            {
                if (sutunlar.Contains(s[0])) continue;
                // Name and type come only from the fixed array above, which is why they are
                // concatenated rather than passed as parameters (SQLite cannot bind identifiers).
                using (SQLiteCommand cmd = new SQLiteCommand("ALTER TABLE urun_adi_ek_kurali ADD COLUMN " + s[0] + " " + s[1] + ";", conn))
                    cmd.ExecuteNonQuery();
            }
            _ekTabloHazir = true;
        }

        // Uçlardaki boşluklar atılır, her boşluk dizisi tek boşluğa indirilir.
        private static string EkTemizle(string metin)
        {
            // Used for start/end texts and for the final name: " Yeni   Sezon " becomes "Yeni
            // Sezon".
            return Regex.Replace((metin ?? "").Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Trim, collapse whitespace, then fold: "  Kadın   Giyim " becomes "kadin giyim". KatK,
        /// MarkaK and KosulImzasi all use this form.
        /// </summary>
        private static string Normal(string metin)
        {
            return Katla(Regex.Replace((metin ?? "").Trim(), @"\s+", " "));
        }

        /// <summary>Metni koşul karşılaştırmasında kullanılan anahtara indirir.</summary>
        public static string KarsilastirmaAnahtari(string metin)
        {
            // Exposes the same key KatK and MarkaK hold, so any code comparing category or brand
            // text gets exactly the value KosulUyar will test.
            return Normal(metin);
        }

        /// <summary>Koşul ve ad karşılaştırması için: büyük/küçük harf, Türkçe i'ler, her boşluk tek boşlukla.</summary>
        private static string KatlaVeSikistir(string s)
        {
            // Leading whitespace is dropped because beklenen is set only once sb has content, and
            // trailing whitespace is dropped because the space is written only before a following
            // character: " Su  Şişesi\t" becomes "su şişesi".
            if (string.IsNullOrEmpty(s)) return "";
            // \s+ gibi bir regex her çağrıda çalışmasın diye tamamı elle yürütülür
            StringBuilder sb = new StringBuilder(s.Length);
            bool beklenen = false;
            foreach (char ch in s)
            {
                if (char.IsWhiteSpace(ch)) { beklenen = sb.Length > 0; continue; }
                if (beklenen) { sb.Append(' '); beklenen = false; }
                sb.Append(Katla(ch));
            }
            return sb.ToString();
        }

        /// <summary>Koşul kutusundaki metni virgülden ayırır: "S,M" → ["S", "M"]. İki rakam arasındaki virgül
        /// bölünmez; "1.005,30" tek parça kalır. Boş ve tekrarlanan parçalar atılır.</summary>
        public static List<string> Parcalar(string metin)
        {
            // Example: "S, M,s" gives ["S", "M"], because "s" folds to the same key as "S"; "1,5
            // L, 2 L" gives ["1,5 L", "2 L"], because the first comma has digits on both sides and
            // neither regex alternative matches it.
            List<string> liste = new List<string>();
            if (string.IsNullOrWhiteSpace(metin)) return liste;
            HashSet<string> gorulen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string ham in _parcaAyirici.Split(metin))
            {
                string temiz = Regex.Replace(ham.Trim(), @"\s+", " ");
                if (temiz.Length == 0) continue;
                // Duplicates are detected on the folded form but the first spelling is what is
                // kept and shown.
                if (!gorulen.Add(Katla(temiz))) continue;
                liste.Add(temiz);
            }
            return liste;
        }

        static List<string> ListeTemizle(IEnumerable<string> liste)
        {
            // List counterpart of Parcalar with no comma splitting: null items and blanks are
            // dropped, whitespace collapsed, and case/Turkish-i duplicates keep their first
            // spelling.
            List<string> cikti = new List<string>();
            if (liste == null) return cikti;
            HashSet<string> gorulen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string ham in liste)
            {
                string temiz = Regex.Replace((ham ?? "").Trim(), @"\s+", " ");
                if (temiz.Length == 0) continue;
                if (!gorulen.Add(Katla(temiz))) continue;
                cikti.Add(temiz);
            }
            return cikti;
        }

        /// <summary>Koşulu diske yazmadan önce düzleştirir; ters girilmiş fiyat aralığının sınırları yer değiştirir.</summary>
        public static Kosul KosulTemizle(Kosul k)
        {
            // Always returns a new Kosul, even for null input, so callers can store the result
            // without sharing lists or cached sets. Phrases are re-joined with ", "; the space
            // after each comma keeps a later Parcalar from merging pieces that end and start with
            // digits.
            Kosul temiz = new Kosul();
            if (k == null) return temiz;
            temiz.Kategoriler = ListeTemizle(k.Kategoriler);
            temiz.Markalar = ListeTemizle(k.Markalar);
            temiz.Icerir = string.Join(", ", Parcalar(k.Icerir));
            temiz.Icermez = string.Join(", ", Parcalar(k.Icermez));
            decimal? az = k.FiyatEnAz, cok = k.FiyatEnCok;
            // Swapped bounds: FiyatEnAz 500 and FiyatEnCok 100 are stored as 100 and 500, so the
            // range still matches prices in between.
            if (az.HasValue && cok.HasValue && az.Value > cok.Value) { decimal h = az.Value; az = cok; cok = h; }
            temiz.FiyatEnAz = az;
            temiz.FiyatEnCok = cok;
            return temiz;
        }

        /// <summary>Aynı koşulun farklı yazımları aynı imzayı versin diye karşılaştırma imzası.</summary>
        public static string KosulImzasi(Kosul k)
        {
            // Null and empty conditions both give "", so Temizle treats all unconditional copies
            // of a word as duplicates of each other.
            if (k == null) return "";
            k = KosulTemizle(k);
            if (k.Bos) return "";
            // Lists and phrases are sorted, so ["Etek","Elbise"] and ["elbise","ETEK"] give the
            // same text. Fields are separated by \x2 and items by \x3. Prices use "0.##"
            // invariant, so 100 and 100.00 both become "100".
            return string.Join("\x3", (k.Kategoriler ?? new List<string>()).Select(Normal).OrderBy(x => x, StringComparer.Ordinal)) + "\x2" +
                   string.Join("\x3", (k.Markalar ?? new List<string>()).Select(Normal).OrderBy(x => x, StringComparer.Ordinal)) + "\x2" +
                   // IcerirK/IcermezK karşılaştırmada Katla ile kullanıldığı için bunlar da öyle imzaya alınır.
                   string.Join("\x3", Parcalar(k.Icerir).Select(Katla).OrderBy(x => x, StringComparer.Ordinal)) + "\x2" +
                   string.Join("\x3", Parcalar(k.Icermez).Select(Katla).OrderBy(x => x, StringComparer.Ordinal)) + "\x2" +
                   (k.FiyatEnAz.HasValue ? k.FiyatEnAz.Value.ToString("0.##", CultureInfo.InvariantCulture) : "") + "\x2" +
                   (k.FiyatEnCok.HasValue ? k.FiyatEnCok.Value.ToString("0.##", CultureInfo.InvariantCulture) : "");
        }

        private static string ListeYaz(List<string> liste)
        {
            // One entry per line in a TEXT column; an empty list is stored as "" rather than NULL,
            // and ListeOku reads both back as an empty list.
            return liste == null || liste.Count == 0 ? "" : string.Join("\n", liste);
        }

        /// <summary>Kategori/marka listeleri her biri ayrı satırda saklanır.</summary>
        private static List<string> ListeOku(SQLiteDataReader rdr, int i)
        {
            // Splits on '\n' and runs ListeTemizle, so stray blank lines or repeated entries in
            // the column are dropped on read.
            return rdr.IsDBNull(i) ? new List<string>() : ListeTemizle(Convert.ToString(rdr.GetValue(i)).Split('\n'));
        }

        private static object FiyatYaz(decimal? d)
        {
            // Stored as double in the REAL column. Readers select it with CAST AS TEXT and parse
            // it through FiyatCozDb, which rounds back to two decimals.
            return d.HasValue ? (object)(double)d.Value : DBNull.Value;
        }

        /// <summary>Okunamayan fiyat kaydı hatalı sayılır; çağıran o koşulu atar. Sessizce boş sayılsa
        /// kural her ürüne uygulanırdı.</summary>
        private static decimal? FiyatOku(SQLiteDataReader rdr, int i, ref bool hatali)
        {
            // NULL and blank text mean "no bound" and do not mark the row faulty; only a value
            // that fails to parse or throws sets hatali.
            if (rdr.IsDBNull(i)) return null;
            object deger = rdr.GetValue(i);
            decimal? d;
            try
            {
                if (deger is string)
                {
                    if (string.IsNullOrWhiteSpace((string)deger)) return null;
                    // Text values come from the CAST AS TEXT in the SELECTs and are parsed
                    // invariant first, e.g. "1734.64" becomes 1734.64.
                    d = FiyatCozDb((string)deger);
                }
                else d = Math.Round(Convert.ToDecimal(deger, CultureInfo.InvariantCulture), 2);
            }
            catch { d = null; }
            if (!d.HasValue) hatali = true;
            return d;
        }

        private static string MetinOku(SQLiteDataReader rdr, int i)
        {
            // NULL becomes "", so the string fields of Kural and Kosul start out non-null.
            return rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i));
        }

        private static long SiraOku(SQLiteDataReader rdr, int i)
        {
            if (rdr.IsDBNull(i)) return 0;
            long sira;
            // sira is selected as text; anything that is not a whole number, or NULL, counts as 0
            // and sorts first.
            return long.TryParse(Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out sira) ? sira : 0;
        }

        /// <summary>
        /// Reads six consecutive columns from bas onward: kategoriler, markalar, icerir, icermez,
        /// fiyat_en_az, fiyat_en_cok. Every SELECT passing a start index must list them in that
        /// order.
        /// </summary>
        private static Kosul KosulOku(SQLiteDataReader rdr, int bas)
        {
            bool hatali = false;
            Kosul k = new Kosul
            {
                Kategoriler = ListeOku(rdr, bas),
                Markalar = ListeOku(rdr, bas + 1),
                Icerir = MetinOku(rdr, bas + 2),
                Icermez = MetinOku(rdr, bas + 3),
                FiyatEnAz = FiyatOku(rdr, bas + 4, ref hatali),
                FiyatEnCok = FiyatOku(rdr, bas + 5, ref hatali)
            };
            // Null tells the caller to skip the row; a readable row is cleaned, so bounds are
            // ordered and phrases deduplicated.
            return hatali ? null : KosulTemizle(k);
        }

        private static void KosulParametreleri(SQLiteCommand cmd, Kosul k)
        {
            // The six parameters must already exist on the command via KosulParametreleriniEkle;
            // this only sets their values for the current row.
            cmd.Parameters["@kat"].Value = ListeYaz(k.Kategoriler);
            cmd.Parameters["@mar"].Value = ListeYaz(k.Markalar);
            cmd.Parameters["@ice"].Value = k.Icerir ?? "";
            cmd.Parameters["@icm"].Value = k.Icermez ?? "";
            cmd.Parameters["@faz"].Value = FiyatYaz(k.FiyatEnAz);
            cmd.Parameters["@fco"].Value = FiyatYaz(k.FiyatEnCok);
        }

        private static void KosulParametreleriniEkle(SQLiteCommand cmd)
        {
            cmd.Parameters.Add("@kat", DbType.String);
            cmd.Parameters.Add("@mar", DbType.String);
            cmd.Parameters.Add("@ice", DbType.String);
            cmd.Parameters.Add("@icm", DbType.String);
            // Price parameters are typed Double to match FiyatYaz, which sends either a double or
            // DBNull.
            cmd.Parameters.Add("@faz", DbType.Double);
            cmd.Parameters.Add("@fco", DbType.Double);
        }

        // =====================================================================
        //  Fiyat ayrıştırma
        // =====================================================================

        /// <summary>
        /// "1.234,56 ₺", "1234.56 TRY", "1,234.56" ve saf sayıyı aynı sonuca çeker. Rakam, nokta, virgül ve eksi
        /// dışındaki karakterler atılır. İki ayırıcı birden varsa sondaki ondalıktır; yalnız virgül varsa ondalık
        /// sayılır; yalnız nokta varsa ve gruplar üçer haneliyse binlik ayırıcı sayılır ("4.500 TL" → 4500).
        /// </summary>
        public static decimal? FiyatCoz(string metin)
        {
            // Worked cases: "1.234,56 ₺" keeps "1.234,56", the comma is last, so the dots go and
            // the comma becomes a point, giving 1234.56. "1,234.56" drops its commas, giving
            // 1234.56. "12.50" stays 12.50 because its last group has two digits.
            if (string.IsNullOrWhiteSpace(metin)) return null;
            StringBuilder sb = new StringBuilder(metin.Length);
            foreach (char ch in metin)
                if (char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-') sb.Append(ch);
            string ham = sb.ToString();
            if (ham.Length == 0) return null;

            int sonNokta = ham.LastIndexOf('.'), sonVirgul = ham.LastIndexOf(',');
            if (sonVirgul >= 0 && sonNokta >= 0)
            {
                if (sonVirgul > sonNokta) ham = ham.Replace(".", "").Replace(',', '.');
                else ham = ham.Replace(",", "");
            }
            else if (sonVirgul >= 0)
            {
                // Yalnız virgül varsa ondalık ayırıcı sayılır
                ham = ham.Replace(',', '.');
            }
            else
            {
                // Yalnız nokta varsa: gruplar üçer haneliyse binlik ayırıcıdır ("1.234.567", "1.500").
                if (sonNokta >= 0 && BinlikNoktalariMi(ham)) ham = ham.Replace(".", "");
            }
            // İşlenmiş metinde en fazla bir ondalık nokta kalmalıdır (önde eksi işareti olabilir).
            if (ham.IndexOf('.') != ham.LastIndexOf('.'))
            {
                // Only the last point survives as the decimal point: "1.234.5" fails the thousands
                // check (last group has one digit) and becomes "1234.5".
                int son = ham.LastIndexOf('.');
                ham = ham.Substring(0, son).Replace(".", "") + ham.Substring(son);
            }

            decimal d;
            // Math.Round with no mode rounds halves to even, so 2.345 becomes 2.34 and 2.355
            // becomes 2.36.
            return decimal.TryParse(ham, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)
                ? Math.Round(d, 2) : (decimal?)null;
        }

        /// <summary>
        /// Veritabanındaki değer önce değişmez kültürle ("1734.64") okunur; okunamazsa <see cref="FiyatCoz"/> denenir.
        /// </summary>
        public static decimal? FiyatCozDb(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            decimal turkceDegeri;
            // Invariant parsing is tried first, so a stored "1.500" reads as 1.5, not 1500; only
            // text it rejects, such as "1.234,56", falls through to FiyatCoz.
            if (decimal.TryParse(metin.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out turkceDegeri))
                return Math.Round(turkceDegeri, 2);
            return FiyatCoz(metin);
        }

        private static bool BinlikNoktalariMi(string s)
        {
            // True when the first group has one to three digits and is not "0" and every later
            // group has exactly three: "1.234.567" passes, "1234.567" and "12.50" do not.
            string[] p = s.TrimStart('-').Split('.');
            if (p.Length < 2 || p[0].Length == 0 || p[0].Length > 3 || p[0] == "0") return false;
            for (int i = 1; i < p.Length; i++)
                if (p[i].Length != 3) return false;
            return true;
        }

        /// <summary>Fiyatı Türkçe biçimde yazar: 5933 → "5.933".</summary>
        public static string FiyatYazi(decimal d)
        {
            // tr-TR groups with '.' and uses ',' for decimals: 1234.5 becomes "1.234,5", and "##"
            // prints no trailing zeros.
            return d.ToString("#,0.##", _tr);
        }

        /// <summary>Koşulun listede gösterilen kısa özeti.</summary>
        public static string KosulOzeti(Kosul k)
        {
            // Emptiness is checked on the raw condition before cleaning; Bos already ignores blank
            // phrase boxes, so the result is the same as checking after cleaning.
            if (k == null || k.Bos) return TumUrunler;
            k = KosulTemizle(k);
            List<string> parcalar = new List<string>();
            // Only the first entry is named and the rest are counted: ["Elbise","Etek","Bluz"]
            // with FiyatEnAz 100 becomes "Kategori: Elbise (+2) · Fiyat ≥ 100 TL".
            if (k.Kategoriler.Count > 0) parcalar.Add("Kategori: " + k.Kategoriler[0] + (k.Kategoriler.Count > 1 ? " (+" + (k.Kategoriler.Count - 1) + ")" : ""));
            if (k.Markalar.Count > 0) parcalar.Add("Marka: " + k.Markalar[0] + (k.Markalar.Count > 1 ? " (+" + (k.Markalar.Count - 1) + ")" : ""));
            List<string> ice = Parcalar(k.Icerir);
            if (ice.Count > 0) parcalar.Add("İçerir: " + string.Join(", ", ice));
            List<string> icm = Parcalar(k.Icermez);
            if (icm.Count > 0) parcalar.Add("İçermez: " + string.Join(", ", icm));
            if (k.FiyatEnAz.HasValue && k.FiyatEnCok.HasValue) parcalar.Add("Fiyat: " + FiyatYazi(k.FiyatEnAz.Value) + " – " + FiyatYazi(k.FiyatEnCok.Value) + " TL");
            else if (k.FiyatEnAz.HasValue) parcalar.Add("Fiyat ≥ " + FiyatYazi(k.FiyatEnAz.Value) + " TL");
            else if (k.FiyatEnCok.HasValue) parcalar.Add("Fiyat ≤ " + FiyatYazi(k.FiyatEnCok.Value) + " TL");
            return string.Join(" · ", parcalar);
        }

        // =====================================================================
        //  Ek kuralları (başa/sona ek ekleme)
        // =====================================================================

        /// <summary>Ek kuralları kayıt sırasıyla okunur; boş veya koşulu okunamayan satırlar atlanır.</summary>
        public static List<EkKurali> EkKurallariniOku(string platform, string magaza, string tedarikci)
        {
            List<EkKurali> liste = new List<EkKurali>();
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                EkTabloHazirla(conn);
                // Rows come out by sira, then id, so EkKurallariniKaydet's order is reproduced.
                // Prices are cast to text so FiyatOku parses them through FiyatCozDb.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT basa, sona, kategoriler, markalar, icerir, icermez, CAST(fiyat_en_az AS TEXT), CAST(fiyat_en_cok AS TEXT) FROM urun_adi_ek_kurali WHERE platform=@p AND magaza=@m AND tedarikci=@t ORDER BY IFNULL(sira, 0), id;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", (platform ?? "").Trim());
                    cmd.Parameters.AddWithValue("@m", (magaza ?? "").Trim());
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            EkKurali k = new EkKurali { Basa = EkTemizle(MetinOku(rdr, 0)), Sona = EkTemizle(MetinOku(rdr, 1)), Kosul = KosulOku(rdr, 2) };
                            // A row is kept only when its condition is readable and at least one
                            // of Basa or Sona is non-empty after whitespace cleanup.
                            if (k.Kosul != null && (k.Basa.Length > 0 || k.Sona.Length > 0)) liste.Add(k);
                        }
                }
            }
            return liste;
        }

        public static List<EkKurali> EkKurallariniTemizle(IEnumerable<EkKurali> kurallar)
        {
            // Cleans each rule into a new EkKurali. A null condition becomes an empty one through
            // KosulTemizle. Unlike Temizle for word rules, repeated start/end rules are kept.
            List<EkKurali> liste = new List<EkKurali>();
            if (kurallar == null) return liste;
            foreach (EkKurali k in kurallar)
            {
                if (k == null) continue;
                string basa = EkTemizle(k.Basa), sona = EkTemizle(k.Sona);
                if (basa.Length == 0 && sona.Length == 0) continue;
                liste.Add(new EkKurali { Basa = basa, Sona = sona, Kosul = KosulTemizle(k.Kosul) });
            }
            return liste;
        }

        /// <summary>Satırlar kullanıcının belirlediği sırayla tek işlemde yazılır.</summary>
        public static void EkKurallariniKaydet(string platform, string magaza, string tedarikci, IEnumerable<EkKurali> kurallar)
        {
            string p = (platform ?? "").Trim(), m = (magaza ?? "").Trim(), t = (tedarikci ?? "").Trim();
            // All three key parts are required, so rules are never saved under an incomplete key
            // that Oku could not select again.
            if (p.Length == 0 || m.Length == 0 || t.Length == 0)
                throw new ArgumentException("Platform, mağaza ve tedarikçi seçili olmalı.");

            List<EkKurali> liste = EkKurallariniTemizle(kurallar);
            // Local time as text, written only to eklenme_tarihi and never read back here.
            string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                EkTabloHazirla(conn);
                // Delete and insert share one transaction: if an insert fails, disposing the
                // uncommitted transaction rolls back and the previous rules stay.
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM urun_adi_ek_kurali WHERE platform=@p AND magaza=@m AND tedarikci=@t;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@p", p);
                        cmd.Parameters.AddWithValue("@m", m);
                        cmd.Parameters.AddWithValue("@t", t);
                        cmd.ExecuteNonQuery();
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO urun_adi_ek_kurali (platform, magaza, tedarikci, basa, sona, eklenme_tarihi, sira, kategoriler, markalar, icerir, icermez, fiyat_en_az, fiyat_en_cok) VALUES (@p, @m, @t, @b, @s, @z, @sira, @kat, @mar, @ice, @icm, @faz, @fco);", conn, tx))
                    {
                        cmd.Parameters.Add("@p", DbType.String); cmd.Parameters.Add("@m", DbType.String); cmd.Parameters.Add("@t", DbType.String);
                        cmd.Parameters.Add("@b", DbType.String); cmd.Parameters.Add("@s", DbType.String); cmd.Parameters.Add("@z", DbType.String);
                        cmd.Parameters.Add("@sira", DbType.Int32);
                        KosulParametreleriniEkle(cmd);
                        for (int i = 0; i < liste.Count; i++)
                        {
                            cmd.Parameters["@p"].Value = p; cmd.Parameters["@m"].Value = m; cmd.Parameters["@t"].Value = t;
                            cmd.Parameters["@b"].Value = liste[i].Basa; cmd.Parameters["@s"].Value = liste[i].Sona; cmd.Parameters["@z"].Value = simdi;
                            // sira is the index in the cleaned list, so reading by sira returns
                            // rules in the order the caller supplied.
                            cmd.Parameters["@sira"].Value = i;
                            KosulParametreleri(cmd, liste[i].Kosul);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            // Runs after the commit, so the cache entry is dropped and any AyarlariAl read that
            // overlapped the save does not cache the old rules.
            lock (_kilit) { NesliArtir(Anahtar(p, m, t)); }
        }

        /// <summary>Platformun ürün adı uzunluk sınırı; 0 sınır yok demektir.</summary>
        public static int AdSiniri(string platform)
        {
            // Limits are counted in UTF-16 characters (string.Length), and any platform not listed
            // gets 0, meaning no check.
            switch ((platform ?? "").Trim())
            {
                case "Trendyol": case "Pazarama": case "İdefix": case "ÇiçekSepeti": return 100;
                case "N11": case "Trendruum": return 255;
                default: return 0; // sınır yok
            }
        }

        // Ek adın başında zaten varsa tekrar eklenmez; kelimenin ortasında bitiyorsa var sayılmaz.
        private static bool KatlanmisBaslar(string metin, string on)
        {
            // Letters are compared after Katla, and a hit counts only when it ends at a word
            // boundary. For the name "Nike Ayakkabı", the prefix "nike" counts as present. For
            // "Nikelodeon Çanta" it does not, because 'l' follows and the prefix ends in a letter.
            if (on.Length == 0 || metin.Length < on.Length) return false;
            for (int i = 0; i < on.Length; i++)
                if (Katla(metin[i]) != Katla(on[i])) return false;
            return metin.Length == on.Length || !char.IsLetterOrDigit(metin[on.Length]) || !char.IsLetterOrDigit(on[on.Length - 1]);
        }

        // Ek adın sonunda zaten varsa tekrar eklenmez; kelimenin ortasında başlıyorsa var sayılmaz.
        private static bool KatlanmisBiter(string metin, string son)
        {
            // Mirror of KatlanmisBaslar: "Elbise Mavi" already ends with "mavi", but "Elbise
            // Lacivert" does not end with "vert" as a word, because 'i' comes before it.
            if (son.Length == 0 || metin.Length < son.Length) return false;
            int bas = metin.Length - son.Length;
            for (int i = 0; i < son.Length; i++)
                if (Katla(metin[bas + i]) != Katla(son[i])) return false;
            return bas == 0 || !char.IsLetterOrDigit(metin[bas - 1]) || !char.IsLetterOrDigit(son[0]);
        }

        private static bool AnlamliMi(string metin)
        {
            // A start or end text made only of punctuation or spaces, such as "-", counts as
            // empty.
            if (string.IsNullOrEmpty(metin)) return false;
            foreach (char c in metin) if (char.IsLetterOrDigit(c)) return true;
            return false;
        }

        /// <summary>
        /// Metni adın başına/sonuna ekler. Ek zaten varsa veya platform sınırı aşılırsa ad değişmez.
        /// </summary>
        public static string EkleriUygula(string ad, string basa, string sona, string platform, out EkDurumu durum)
        {
            // MetinBos is what the caller sees when the name is blank or both texts are
            // meaningless.
            durum = EkDurumu.MetinBos;
            if (string.IsNullOrWhiteSpace(ad)) return ad;
            string basParcasi = EkTemizle(basa), sonParcasi = EkTemizle(sona);
            if (!AnlamliMi(basParcasi)) basParcasi = "";
            if (!AnlamliMi(sonParcasi)) sonParcasi = "";
            if (basParcasi.Length == 0 && sonParcasi.Length == 0) return ad;

            // Only the returned new name has its whitespace collapsed; on ZatenVar and SinirAsildi
            // the caller gets ad exactly as passed in.
            string sonuc = EkTemizle(ad);
            bool eklendi = false;
            // The start text is added first, and the end check runs on the already-prefixed text;
            // if either one is added the result counts as Eklendi.
            if (basParcasi.Length > 0 && !KatlanmisBaslar(sonuc, basParcasi)) { sonuc = basParcasi + " " + sonuc; eklendi = true; }
            if (sonParcasi.Length > 0 && !KatlanmisBiter(sonuc, sonParcasi)) { sonuc = sonuc + " " + sonParcasi; eklendi = true; }
            if (!eklendi) { durum = EkDurumu.ZatenVar; return ad; }

            int sinir = AdSiniri(platform);
            // All or nothing: on Trendyol (limit 100), a 95-character name plus " Yeni Sezon" is
            // 106 characters, so neither text is added and SinirAsildi is reported.
            if (sinir > 0 && sonuc.Length > sinir) { durum = EkDurumu.SinirAsildi; return ad; }
            durum = EkDurumu.Eklendi;
            return sonuc;
        }

        // =====================================================================
        //  Ürün adı değişkenleri: {marka} {urun_kodu} {barkod} {kategori}
        // =====================================================================

        /// <summary>{ Boşluk Marka Boşluk } yazılırsa da anlaşılsın diye büyük/küçük harf, Türkçe harfler ve boşluklar yok sayılır.</summary>
        private static string DegiskenAnahtari(string ic)
        {
            // Keeps letters and digits only, after Katla and mapping ü/ö/ş/ç/ğ to plain letters:
            // "{ Ürün Kodu }" and "{urun_kodu}" both give "urunkodu", and "{MARKA}" gives "marka".
            StringBuilder sb = new StringBuilder();
            foreach (char ch in ic ?? "")
            {
                char k = Katla(ch);
                switch (k) { case 'ü': k = 'u'; break; case 'ö': k = 'o'; break; case 'ş': k = 's'; break; case 'ç': k = 'c'; break; case 'ğ': k = 'g'; break; }
                if (char.IsLetterOrDigit(k)) sb.Append(k);
            }
            return sb.ToString();
        }

        private static bool BilinenDegisken(string anahtar)
        {
            // The only four keys DegiskenleriDoldur replaces; any other {…} text stays in the
            // name.
            return anahtar == "marka" || anahtar == "urunkodu" || anahtar == "barkod" || anahtar == "kategori";
        }

        /// <summary>Bilinmeyen {xxx} metinde kalır: "{35-40}" yazıldı diye silinmesin.</summary>
        public static bool DegiskenVarMi(string metin)
        {
            // Only known placeholders count: "{35-40}" gives key "3540", which is unknown, so a
            // text containing only that is left alone.
            if (string.IsNullOrEmpty(metin) || metin.IndexOf('{') < 0) return false;
            foreach (Match m in _degiskenDeseni.Matches(metin))
                if (BilinenDegisken(DegiskenAnahtari(m.Groups[1].Value))) return true;
            return false;
        }

        /// <summary>Metindeki tanınmayan {xxx} işaretleri, yazıldığı gibi.</summary>
        public static List<string> TaninmayanDegiskenler(string metin)
        {
            // Each distinct raw match is listed once, with its original spelling and braces, e.g.
            // ["{renk}"].
            List<string> cikti = new List<string>();
            if (string.IsNullOrEmpty(metin) || metin.IndexOf('{') < 0) return cikti;
            foreach (Match m in _degiskenDeseni.Matches(metin))
                if (!BilinenDegisken(DegiskenAnahtari(m.Groups[1].Value)) && !cikti.Contains(m.Value)) cikti.Add(m.Value);
            return cikti;
        }

        private static string SonKategori(string yol)
        {
            // Keeps only the last non-blank segment of a path split on '>' or '»': "Giyim > Kadın
            // » Elbise" gives "Elbise".
            if (string.IsNullOrWhiteSpace(yol)) return "";
            string[] parcalar = yol.Split(new[] { '>', '»' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = parcalar.Length - 1; i >= 0; i--)
                if (parcalar[i].Trim().Length > 0) return parcalar[i].Trim();
            return "";
        }

        /// <summary>
        /// İşaretler ürüne göre değiştirilir. Değeri boş kalan işaretin yanındaki ayraçlar da kaldırılır;
        /// metnin geri kalanına dokunulmaz.
        /// </summary>
        public static string DegiskenleriDoldur(string metin, string urunKodu, UrunBilgisi bilgi)
        {
            // Text with no '{' is returned as it is, with null turned into "", so most start/end
            // texts skip the regex work.
            if (string.IsNullOrEmpty(metin) || metin.IndexOf('{') < 0) return metin ?? "";
            bool bosVar = false;
            string sonuc = _degiskenDeseni.Replace(metin, delegate(Match m)
            {
                string deger;
                switch (DegiskenAnahtari(m.Groups[1].Value))
                {
                    case "marka": deger = bilgi == null ? "" : bilgi.Marka; break;
                    // The product-info code wins; the urunKodu argument is used only when info is
                    // missing or its code is blank.
                    case "urunkodu": deger = bilgi != null && !string.IsNullOrWhiteSpace(bilgi.UrunKodu) ? bilgi.UrunKodu : (urunKodu ?? ""); break;
                    case "barkod": deger = bilgi == null ? "" : bilgi.Barkod; break;
                    case "kategori": deger = SonKategori(bilgi == null ? "" : bilgi.Kategori); break;
                    // Unknown placeholders return the matched text, so "{35-40}" survives
                    // unchanged.
                    default: return m.Value;
                }
                deger = Regex.Replace((deger ?? "").Replace(BosDegisken, ' ').Trim(), @"\s+", " ");
                if (deger.Length == 0) { bosVar = true; return BosDegisken.ToString(); }
                return deger;
            });
            if (bosVar)
            {
                // Ayraçları art arda biriktirmeden temizle: "Bebek - - W100"
                sonuc = Regex.Replace(sonuc, @"[\(\[]\s*" + BosDegisken + @"\s*[\)\]]", BosDegisken.ToString());
                sonuc = Regex.Replace(sonuc, @"\s*[\-–—|/,;:&+]\s*" + BosDegisken, BosDegisken.ToString());
                sonuc = Regex.Replace(sonuc, @"^\s*" + BosDegisken + @"\s*[\-–—|/,;:&+]", BosDegisken.ToString());
                sonuc = sonuc.Replace(BosDegisken.ToString(), " ");
            }
            // Collapses the spaces that replaced markers and trims the ends.
            return EkTemizle(sonuc);
        }

        /// <summary>Boş koşul her ürüne uyar; doluysa dolu alanların hepsi uymalı.</summary>
        public static bool KosulUyar(Kosul k, string ad, UrunBilgisi bilgi)
        {
            // Null matches every product. An empty Kosul also matches, because BilgiGerekir is
            // false and both phrase arrays are empty.
            if (k == null) return true;
            if (k.BilgiGerekir)
            {
                // A condition on category, brand or price never matches a product whose info could
                // not be found, for example a blank product code or a code absent from
                // urun_tablosu.
                if (bilgi == null) return false;
                // Exact equality on the folded full text: a product with no category has KategoriN
                // "", which is never in a set built from non-empty entries.
                if (k.KatK.Count > 0 && !k.KatK.Contains(bilgi.KategoriN)) return false;
                if (k.MarkaK.Count > 0 && !k.MarkaK.Contains(bilgi.MarkaN)) return false;
                if (k.FiyatEnAz.HasValue || k.FiyatEnCok.HasValue)
                {
                    // Both bounds are inclusive: with 100–200, prices 100 and 200 match and 200.01
                    // does not; an unparsed price fails.
                    if (!bilgi.Fiyat.HasValue) return false;
                    if (k.FiyatEnAz.HasValue && bilgi.Fiyat.Value < k.FiyatEnAz.Value) return false;
                    if (k.FiyatEnCok.HasValue && bilgi.Fiyat.Value > k.FiyatEnCok.Value) return false;
                }
            }
            string[] ice = k.IcerirK, icm = k.IcermezK;
            if (ice.Length > 0 || icm.Length > 0)
            {
                // Phrases are found as substrings, not whole words: "etek" matches inside
                // "Eteklik". The name is folded and space-collapsed like the phrases.
                string hedef = KatlaVeSikistir(ad);
                if (ice.Length > 0)
                {
                    bool var = false;
                    foreach (string par in ice)
                        if (hedef.IndexOf(par, StringComparison.Ordinal) >= 0) { var = true; break; }
                    if (!var) return false;
                }
                // Exclusion is checked after inclusion, and any hit rejects the product even if an
                // Icerir phrase also matched.
                foreach (string par in icm)
                    if (hedef.IndexOf(par, StringComparison.Ordinal) >= 0) return false;
            }
            return true;
        }

        /// <summary>Ad üretiminin sonucu.</summary>
        public sealed class AdSonucu
        {
            public string Ad;
            /// <summary>
            /// One-based index of the start/end rule that matched, or 0 when none did; it is set
            /// even when that rule then changed nothing.
            /// </summary>
            public int EkKuraliNo;
            public EkDurumu EkDurumu;
            public bool SilDegistirdi;
        }

        /// <summary>
        /// Önce uyan silme/değiştirme kuralları, sonra ilk uyan ek kuralı uygulanır. Koşullar özgün ada göre denenir:
        /// "Bebek - - W100" -> silme -> "Bebek W100" -> son ek.
        /// </summary>
        public static AdSonucu AdUret(string ad, string urunKodu, UrunBilgisi bilgi, IList<Kural> kurallar, IList<EkKurali> ekKurallari, string platform)
        {
            // Defaults describe "nothing done", returned as-is for a blank name.
            AdSonucu sonuc = new AdSonucu { Ad = ad, EkDurumu = EkDurumu.KuralYok };
            if (string.IsNullOrWhiteSpace(ad)) return sonuc;
            string gecerli = ad;

            if (kurallar != null && kurallar.Count > 0)
            {
                List<Kural> uyanlar = null;
                // Every word rule's condition is tested on the original ad, so one rule's edit
                // cannot make another rule match or stop matching; all matching rules then run
                // together in Isle.
                foreach (Kural k in kurallar)
                    if (k != null && KosulUyar(k.Kosul, ad, bilgi))
                    {
                        if (uyanlar == null) uyanlar = new List<Kural>();
                        uyanlar.Add(k);
                    }
                if (uyanlar != null)
                {
                    string temiz = Isle(ad, uyanlar);
                    // An empty result, for example when rules deleted the whole name, is discarded
                    // and the original name carries on to the start/end step.
                    if (!string.IsNullOrWhiteSpace(temiz) && !string.Equals(temiz, ad, StringComparison.Ordinal))
                    {
                        gecerli = temiz;
                        sonuc.SilDegistirdi = true;
                    }
                }
            }

            // Start/end conditions also see the original ad. Only the first matching rule is
            // applied, and the loop stops even if that rule returned ZatenVar or SinirAsildi.
            if (ekKurallari != null)
                for (int i = 0; i < ekKurallari.Count; i++)
                {
                    EkKurali ek = ekKurallari[i];
                    if (ek == null || !KosulUyar(ek.Kosul, ad, bilgi)) continue;
                    sonuc.EkKuraliNo = i + 1;
                    string temiz = ek.Basa ?? "", son = ek.Sona ?? "";
                    // Placeholders are filled for this product first; if they all come out empty
                    // the text may become empty or punctuation-only, and EkleriUygula then ignores
                    // it.
                    if (DegiskenVarMi(temiz)) temiz = DegiskenleriDoldur(temiz, urunKodu, bilgi);
                    if (DegiskenVarMi(son)) son = DegiskenleriDoldur(son, urunKodu, bilgi);
                    EkDurumu durum;
                    gecerli = EkleriUygula(gecerli, temiz, son, platform, out durum);
                    sonuc.EkDurumu = durum;
                    break;
                }

            // Guards against a blank result, so a caller never receives an empty name for a
            // non-empty input.
            sonuc.Ad = string.IsNullOrWhiteSpace(gecerli) ? ad : gecerli;
            return sonuc;
        }

        /// <summary>
        /// Koşulsuz ve koşullu kuralları tek okuma işleminde okur ve sıra numarasına göre birleştirir.
        /// Koşulu okunamayan satırlar atlanır.
        /// </summary>
        public static List<Kural> Oku(string platform, string magaza, string tedarikci)
        {
            // Each tuple holds sira, the source table (0 plain, 1 conditional), read order and the
            // rule; sorting on all three keeps equal sira values stable, with plain rules first.
            List<Tuple<long, int, int, Kural>> satirlar = new List<Tuple<long, int, int, Kural>>();
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TabloHazirla(conn);
                KosulluTabloHazirla(conn);
                int siraNo = 0;
                // Both SELECTs run in one read transaction, so a save committed between them
                // cannot produce a mix of old and new rules.
                using (SQLiteTransaction okuma = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT kelime, yerine, CAST(sira AS TEXT) FROM urun_adi_kelime_kurali WHERE platform=@p AND magaza=@m AND tedarikci=@t ORDER BY sira, id;", conn, okuma))
                {
                    cmd.Parameters.AddWithValue("@p", (platform ?? "").Trim());
                    cmd.Parameters.AddWithValue("@m", (magaza ?? "").Trim());
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string ifade = MetinOku(rdr, 0);
                            // Rows from the plain table always get an empty condition, matching
                            // every product.
                            if (!string.IsNullOrWhiteSpace(ifade)) satirlar.Add(Tuple.Create(SiraOku(rdr, 2), 0, siraNo++, new Kural { Kelime = ifade, Yerine = MetinOku(rdr, 1), Kosul = new Kosul() }));
                        }
                }
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT kelime, yerine, CAST(sira AS TEXT), kategoriler, markalar, icerir, icermez, CAST(fiyat_en_az AS TEXT), CAST(fiyat_en_cok AS TEXT) FROM urun_adi_kosullu_kelime_kurali WHERE platform=@p AND magaza=@m AND tedarikci=@t ORDER BY sira, id;", conn, okuma))
                {
                    cmd.Parameters.AddWithValue("@p", (platform ?? "").Trim());
                    cmd.Parameters.AddWithValue("@m", (magaza ?? "").Trim());
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string ifade = MetinOku(rdr, 0);
                            if (string.IsNullOrWhiteSpace(ifade)) continue;
                            Kosul k = KosulOku(rdr, 3);
                            // Conditional rows whose condition cannot be read or turns out empty
                            // are skipped; Kaydet never writes an empty condition into this table.
                            if (k == null || k.Bos) continue;
                            satirlar.Add(Tuple.Create(SiraOku(rdr, 2), 1, siraNo++, new Kural { Kelime = ifade, Yerine = MetinOku(rdr, 1), Kosul = k }));
                        }
                }
                okuma.Commit();
                }
            }
            return satirlar.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3).Select(x => x.Item4).ToList();
        }

        public static void Kaydet(string platform, string magaza, string tedarikci, IEnumerable<Kural> kurallar)
        {
            // Same key rules as EkKurallariniKaydet: all three parts are trimmed and required.
            string p = (platform ?? "").Trim(), m = (magaza ?? "").Trim(), t = (tedarikci ?? "").Trim();
            if (p.Length == 0 || m.Length == 0 || t.Length == 0)
                throw new ArgumentException("Platform, mağaza ve tedarikçi seçili olmalı.");

            // The cleaned list is what gets written, and its index becomes sira in both tables, so
            // Oku can merge the two tables back into this exact order.
            List<Kural> liste = Temizle(kurallar);
            string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TabloHazirla(conn);
                KosulluTabloHazirla(conn);
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    // Both tables are cleared for the key, because a rule may move between them
                    // when its condition is added or removed.
                    foreach (string tablo in new[] { "urun_adi_kelime_kurali", "urun_adi_kosullu_kelime_kurali" })
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM " + tablo + " WHERE platform=@p AND magaza=@m AND tedarikci=@t;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@p", p);
                        cmd.Parameters.AddWithValue("@m", m);
                        cmd.Parameters.AddWithValue("@t", t);
                        cmd.ExecuteNonQuery();
                    }
                    using (SQLiteCommand duz = new SQLiteCommand("INSERT INTO urun_adi_kelime_kurali (platform, magaza, tedarikci, kelime, yerine, sira, eklenme_tarihi) VALUES (@p, @m, @t, @k, @y, @s, @z);", conn, tx))
                    using (SQLiteCommand kosullu = new SQLiteCommand("INSERT INTO urun_adi_kosullu_kelime_kurali (platform, magaza, tedarikci, kelime, yerine, sira, kategoriler, markalar, icerir, icermez, fiyat_en_az, fiyat_en_cok, eklenme_tarihi) VALUES (@p, @m, @t, @k, @y, @s, @kat, @mar, @ice, @icm, @faz, @fco, @z);", conn, tx))
                    {
                        // The seven shared parameters go on both commands; only the conditional
                        // command also gets the six condition parameters.
                        foreach (SQLiteCommand cmd in new[] { duz, kosullu })
                        {
                            cmd.Parameters.Add("@p", DbType.String);
                            cmd.Parameters.Add("@m", DbType.String);
                            cmd.Parameters.Add("@t", DbType.String);
                            cmd.Parameters.Add("@k", DbType.String);
                            cmd.Parameters.Add("@y", DbType.String);
                            cmd.Parameters.Add("@s", DbType.Int32);
                            cmd.Parameters.Add("@z", DbType.String);
                        }
                        KosulParametreleriniEkle(kosullu);
                        for (int i = 0; i < liste.Count; i++)
                        {
                            // A rule with an empty condition goes to the plain table, so Oku gives
                            // it back with an empty Kosul.
                            bool kosulluMu = liste[i].Kosul != null && !liste[i].Kosul.Bos;
                            SQLiteCommand cmd = kosulluMu ? kosullu : duz;
                            cmd.Parameters["@p"].Value = p;
                            cmd.Parameters["@m"].Value = m;
                            cmd.Parameters["@t"].Value = t;
                            cmd.Parameters["@k"].Value = liste[i].Kelime;
                            cmd.Parameters["@y"].Value = liste[i].Yerine ?? "";
                            cmd.Parameters["@s"].Value = i;
                            cmd.Parameters["@z"].Value = simdi;
                            if (kosulluMu) KosulParametreleri(cmd, liste[i].Kosul);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            // Same post-commit invalidation as EkKurallariniKaydet.
            lock (_kilit) { NesliArtir(Anahtar(p, m, t)); }
        }

        /// <summary>Seçili platform/mağaza/tedarikçinin tüm kelime ve ek kurallarını siler.</summary>
        public static void Sil(string platform, string magaza, string tedarikci)
        {
            string p = (platform ?? "").Trim(), m = (magaza ?? "").Trim(), t = (tedarikci ?? "").Trim();
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                TabloHazirla(conn);
                KosulluTabloHazirla(conn);
                EkTabloHazirla(conn);
                // All three tables are cleared for the key, each DELETE in autocommit rather than
                // in one shared transaction.
                foreach (string tablo in new[] { "urun_adi_kelime_kurali", "urun_adi_kosullu_kelime_kurali", "urun_adi_ek_kurali" })
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM " + tablo + " WHERE platform=@p AND magaza=@m AND tedarikci=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", p);
                    cmd.Parameters.AddWithValue("@m", m);
                    cmd.Parameters.AddWithValue("@t", t);
                    cmd.ExecuteNonQuery();
                }
            }
            // Drops the cached rules for the key so the next Uygula reads the now-empty tables.
            lock (_kilit) { NesliArtir(Anahtar(p, m, t)); }
        }

        /// <summary>Kaydedilecek ve uygulanacak listeyi temizler. Boş/kısa ifadeler ve aynı koşullu kopyalar düşer.</summary>
        public static List<Kural> Temizle(IEnumerable<Kural> kurallar)
        {
            List<Kural> liste = new List<Kural>();
            HashSet<string> gorulen = new HashSet<string>(StringComparer.Ordinal);
            // Null input gives an empty list, which Kaydet writes as "no rules" after clearing the
            // key.
            if (kurallar == null) return liste;
            foreach (Kural k in kurallar)
            {
                if (k == null) continue;
                // Whitespace is collapsed before the length check, so "  a  " counts as one
                // character and is dropped.
                string kelime = Regex.Replace((k.Kelime ?? "").Trim(), @"\s+", " ");
                if (kelime.Length < 2) continue;
                // Yerine is cleaned the same way; an empty value means matches are deleted rather
                // than replaced.
                string yerine = Regex.Replace((k.Yerine ?? "").Trim(), @"\s+", " ");
                Kosul kosul = KosulTemizle(k.Kosul);
                // Duplicates are detected by folded word plus condition signature: "Beden" and
                // "BEDEN" with no condition collapse into the first; the same word with two
                // different conditions keeps both.
                if (!gorulen.Add(Katla(kelime) + "\x1" + KosulImzasi(kosul))) continue;
                liste.Add(new Kural { Kelime = kelime, Yerine = yerine, Kosul = kosul });
            }
            return liste;
        }

        /// <summary>Ürün adına kayıtlı kuralları uygular; kural yoksa veya hata olursa özgün ad kalır.</summary>
        public static string Uygula(string platform, string magaza, string tedarikci, string ad, string urunKodu)
        {
            // A blank name is returned as passed; the catch below also keeps the original name
            // when rules or product info cannot be read.
            if (string.IsNullOrWhiteSpace(ad)) return ad;
            // Veritabanı/dosya hatasında işlem durmasın, özgün ad kalsın.
            try
            {
                OnbellekKaydi kayit = AyarlariAl(platform, magaza, tedarikci);
                // Ürün bilgisi yalnız bir kural ona ihtiyaç duyuyorsa okunur.
                if (kayit.Kurallar.Count == 0 && kayit.EkKurallari.Count == 0) return ad;
                // Product info is looked up by urunKodu only when some cached rule needs it, so
                // purely textual rules never touch urun_tablosu.
                UrunBilgisi bilgi = kayit.BilgiGerekir ? UrunBilgisiBul(tedarikci, urunKodu) : null;
                AdSonucu sonuc = AdUret(ad, urunKodu, bilgi, kayit.Kurallar, kayit.EkKurallari, platform);
                return string.IsNullOrWhiteSpace(sonuc.Ad) ? ad : sonuc.Ad;
            }
            catch { return ad; }
        }

        /// <summary>Varyant adı ana ürün adıyla başlıyorsa kurallar yalnız ana ada uygulanır ve varyant bilgisi
        /// sonuna geri eklenir; aksi halde tam ad işlenir.</summary>
        public static string UygulaVaryantli(string platform, string magaza, string tedarikci, string tamAd, string anaKod)
        {
            // Example: parent name "Basic Tişört", full name "Basic Tişört Kırmızı XL". Rules run
            // on "Basic Tişört", say giving "Basic Tişört Pamuk", and " Kırmızı XL" is added back,
            // so an end text lands before the variant part.
            if (string.IsNullOrWhiteSpace(tamAd)) return tamAd;
            try
            {
                OnbellekKaydi kayit = AyarlariAl(platform, magaza, tedarikci);
                if (kayit.Kurallar.Count == 0 && kayit.EkKurallari.Count == 0) return tamAd;
                string anaAd = AnaAdOku(tedarikci, anaKod);
                string anaNormal = (anaAd ?? "").Trim(), tamNormal = tamAd.Trim();
                // Ana ad bulunamazsa veya tam ad onunla ve ardından bir boşlukla başlamıyorsa tam ad işlenir.
                if (anaNormal.Length == 0 || tamNormal.Length <= anaNormal.Length || !tamNormal.StartsWith(anaNormal, StringComparison.Ordinal) || !char.IsWhiteSpace(tamNormal[anaNormal.Length]))
                    return Uygula(platform, magaza, tedarikci, tamAd, anaKod);
                // The parent code is passed as urunKodu, so conditions and {…} values come from
                // the parent product.
                string islenmis = Uygula(platform, magaza, tedarikci, anaNormal, anaKod);
                // If processing the parent name came back blank, the trimmed parent name is used,
                // so the variant part is never returned alone.
                return (string.IsNullOrWhiteSpace(islenmis) ? anaNormal : islenmis.TrimEnd()) + " " + tamNormal.Substring(anaNormal.Length).Trim();
            }
            catch { return tamAd; }
        }

        public static void BilgiOnbelleginiBosalt(string tedarikci)
        {
            // Drops both the full map and the single lookups for the supplier, so the next lookup
            // reloads from urun_tablosu; the supplier's load lock stays.
            string t = (tedarikci ?? "").Trim();
            lock (_kilit)
            {
                _bilgiOnbellek.Remove(t);
                _bilgiEk.Remove(t);
            }
        }

        private static void NesliArtir(string anahtar)
        {
            // The caller must hold _kilit. A missing key starts at 0, so the first save sets
            // generation 1, and the cached rules are removed in the same step.
            long nesil;
            _nesil.TryGetValue(anahtar, out nesil);
            _nesil[anahtar] = nesil + 1;
            _onbellek.Remove(anahtar);
        }

        /// <summary>Kuralları önbellekten verir; süresi dolmuşsa veritabanından yeniden okur.</summary>
        private static OnbellekKaydi AyarlariAl(string platform, string magaza, string tedarikci)
        {
            // Three phases: under the lock, check the cache and note the generation; without it,
            // read the database; under the lock again, store the result only if the generation is
            // unchanged.
            string anahtar = Anahtar(platform, magaza, tedarikci);
            OnbellekKaydi eski = null;
            long basladiNesil;
            lock (_kilit)
            {
                OnbellekKaydi gecici;
                if (_onbellek.TryGetValue(anahtar, out gecici))
                {
                    // An entry younger than 60 seconds is returned as is; an older one is kept
                    // only as a fallback if the re-read fails.
                    if (DateTime.UtcNow - gecici.Zaman < _omur) return gecici;
                    eski = gecici;
                }
                _nesil.TryGetValue(anahtar, out basladiNesil);
            }

            List<Kural> kurallar;
            List<EkKurali> ekKurallari;
            try
            {
                // Both lists are cleaned again after reading, so cached rules follow the same
                // rules as freshly saved ones.
                kurallar = Temizle(Oku(platform, magaza, tedarikci));
                ekKurallari = EkKurallariniTemizle(EkKurallariniOku(platform, magaza, tedarikci));
            }
            catch
            {
                // Ayarlar okunamazsa önceki kurallar kısa bir süre daha kullanılır.
                if (eski == null) throw;
                // Zaman is set to now − 60 s + 10 s, so the fallback entry looks 50 seconds old
                // and the read is retried after about 10 seconds.
                OnbellekKaydi gecici = new OnbellekKaydi { Zaman = DateTime.UtcNow - _omur + TimeSpan.FromSeconds(10), Kurallar = eski.Kurallar, EkKurallari = eski.EkKurallari, BilgiGerekir = eski.BilgiGerekir };
                lock (_kilit)
                {
                    long varilsNesil;
                    _nesil.TryGetValue(anahtar, out varilsNesil);
                    // If a save or delete happened during the failed read, the old rules are not
                    // cached again; the error goes up instead.
                    if (varilsNesil != basladiNesil) throw;
                    _onbellek[anahtar] = gecici;
                }
                return gecici;
            }
            // Info is needed when any word or start/end condition uses category, brand or price,
            // or when any start/end text holds a known placeholder.
            bool bilgiGerekir = kurallar.Any(k => k.Kosul.BilgiGerekir) || ekKurallari.Any(e => e.Kosul.BilgiGerekir || DegiskenVarMi(e.Basa) || DegiskenVarMi(e.Sona));
            OnbellekKaydi sonuc = new OnbellekKaydi { Zaman = DateTime.UtcNow, Kurallar = kurallar, EkKurallari = ekKurallari, BilgiGerekir = bilgiGerekir };
            lock (_kilit)
            {
                long varilsNesil;
                _nesil.TryGetValue(anahtar, out varilsNesil);
                // Okuma sırasında ayar değiştiyse eski okumanın sonucu önbelleğe yazılmaz.
                if (varilsNesil == basladiNesil) _onbellek[anahtar] = sonuc;
            }
            return sonuc;
        }

        /// <summary>
        /// ortak is a per-load table of strings, so repeated category and brand texts (and their
        /// folded keys) share one instance across thousands of products.
        /// </summary>
        private static UrunBilgisi BilgiOlustur(string kod, string kategori, string marka, string fiyat, string barkod, Dictionary<string, string> ortak)
        {
            // Tekrarlanan kategori/marka metinleri ve anahtarları tek örneğe çekilir; barkod/ürün kodu çoğu zaman
            // benzersizdir, onlara dokunulmaz.
            Func<string, string> ortaklastir = delegate(string s)
            {
                s = Regex.Replace((s ?? "").Trim(), @"\s+", " ");
                string mevcut;
                if (ortak.TryGetValue(s, out mevcut)) return mevcut;
                ortak[s] = s;
                return s;
            };
            UrunBilgisi b = new UrunBilgisi
            {
                UrunKodu = (kod ?? "").Trim(),
                Kategori = ortaklastir(kategori), Marka = ortaklastir(marka), Barkod = (barkod ?? "").Trim(), Fiyat = FiyatCozDb(fiyat)
            };
            // Keys are folded from the already-collapsed Kategori and Marka, giving the same form
            // Normal makes for KatK and MarkaK.
            b.KategoriN = ortaklastir(Katla(b.Kategori)); b.MarkaN = ortaklastir(Katla(b.Marka));
            return b;
        }

        private static string OkuMetin(SQLiteDataReader rdr, int i)
        {
            // Invariant conversion makes a numeric fiyat column come out as "1734.64", which
            // FiyatCozDb parses on its first try.
            return rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>Tedarikçinin tüm ürünlerinin bilgisini ürün koduna göre okur.</summary>
        private static Dictionary<string, UrunBilgisi> UrunBilgileriniOku(string tedarikci)
        {
            Dictionary<string, UrunBilgisi> sonuc = new Dictionary<string, UrunBilgisi>(StringComparer.Ordinal);
            Dictionary<string, string> ortak = new Dictionary<string, string>(StringComparer.Ordinal);
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti + "Read Only=True;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_kodu, kategori_yolu, marka, fiyat, barkod FROM urun_tablosu WHERE kaynak_adi=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            UrunBilgisi b = BilgiOlustur(OkuMetin(rdr, 0), OkuMetin(rdr, 1), OkuMetin(rdr, 2), OkuMetin(rdr, 3), OkuMetin(rdr, 4), ortak);
                            // Rows with a blank code are skipped, and for a repeated code the
                            // first row read wins.
                            if (b.UrunKodu.Length > 0 && !sonuc.ContainsKey(b.UrunKodu)) sonuc[b.UrunKodu] = b;
                        }
                }
            }
            return sonuc;
        }

        /// <summary>Ayar ekranındaki ön izleme için tedarikçinin ürünlerini okur.</summary>
        public static List<OnizlemeUrunu> UrunleriOku(string tedarikci)
        {
            // Unlike UrunBilgileriniOku, every row is kept, including blank and repeated codes, in
            // rowid order, each with its name and first image.
            List<OnizlemeUrunu> sonuc = new List<OnizlemeUrunu>();
            Dictionary<string, string> ortak = new Dictionary<string, string>(StringComparer.Ordinal);
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti + "Read Only=True;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_kodu, kategori_yolu, marka, fiyat, barkod, urun_adi, resim_1 FROM urun_tablosu WHERE kaynak_adi=@t ORDER BY rowid;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            sonuc.Add(new OnizlemeUrunu
                            {
                                Bilgi = BilgiOlustur(OkuMetin(rdr, 0), OkuMetin(rdr, 1), OkuMetin(rdr, 2), OkuMetin(rdr, 3), OkuMetin(rdr, 4), ortak),
                                Ad = OkuMetin(rdr, 5), Resim = OkuMetin(rdr, 6).Trim()
                            });
                }
            }
            return sonuc;
        }

        /// <summary>Önce tedarikçinin tam bilgi önbelleğine, sonra tek tek okunmuş ürünlere bakar; bulunamazsa ürünü
        /// veritabanından tek başına okur ve sınırlı sayıda saklar.</summary>
        private static UrunBilgisi UrunBilgisiBul(string tedarikci, string urunKodu)
        {
            string tedarikciTemiz = (tedarikci ?? "").Trim(), kod = (urunKodu ?? "").Trim();
            // A blank supplier or code gives null, so conditions that need info fail for that
            // product.
            if (tedarikciTemiz.Length == 0 || kod.Length == 0) return null;

            UrunBilgisi hazir;
            // BilgiHaritasi loads or returns the supplier's full map; the single-lookup path below
            // serves only codes missing from it.
            if (BilgiHaritasi(tedarikciTemiz).TryGetValue(kod, out hazir)) return hazir;

            Dictionary<string, UrunBilgisi> olanDilim;
            lock (_kilit) { if (_bilgiEk.TryGetValue(tedarikciTemiz, out olanDilim) && olanDilim.TryGetValue(kod, out hazir)) return hazir; }

            // The database is read outside _kilit, so two threads may both read the same missing
            // code; the later write simply replaces the earlier one.
            hazir = TekUrunBilgisiOku(tedarikciTemiz, kod);
            lock (_kilit)
            {
                if (!_bilgiEk.TryGetValue(tedarikciTemiz, out olanDilim)) { olanDilim = new Dictionary<string, UrunBilgisi>(StringComparer.Ordinal); _bilgiEk[tedarikciTemiz] = olanDilim; }
                // Null results are stored too, so a code absent from urun_tablosu is not queried
                // again until the full map reloads. Once 5000 entries exist for a supplier, new
                // results are no longer stored.
                if (olanDilim.Count < 5000) olanDilim[kod] = hazir;
            }
            return hazir;
        }

        private static UrunBilgisi TekUrunBilgisiOku(string tedarikci, string kod)
        {
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti + "Read Only=True;"))
            {
                conn.Open();
                // LIMIT 1 returns a single row for a repeated code, without an ORDER BY to pick
                // which one.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_kodu, kategori_yolu, marka, fiyat, barkod FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@k LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@k", kod);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        return rdr.Read() ? BilgiOlustur(OkuMetin(rdr, 0), OkuMetin(rdr, 1), OkuMetin(rdr, 2), OkuMetin(rdr, 3), OkuMetin(rdr, 4), new Dictionary<string, string>(StringComparer.Ordinal)) : null;
                }
            }
        }

        // Ana ürün kodunun adını okur; kod tam eşleşmelidir.
        private static string AnaAdOku(string tedarikci, string kod)
        {
            string tedarikciTemiz = (tedarikci ?? "").Trim(), anaKod = (kod ?? "").Trim();
            // Null for a blank supplier or code, which makes UygulaVaryantli process the full
            // name.
            if (tedarikciTemiz.Length == 0 || anaKod.Length == 0) return null;
            using (SQLiteConnection conn = new SQLiteConnection(Baglanti + "Read Only=True;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_adi FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@k LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikciTemiz);
                    cmd.Parameters.AddWithValue("@k", anaKod);
                    object sonuc = cmd.ExecuteScalar();
                    // A missing row or NULL name gives null rather than "".
                    return sonuc == null || sonuc == DBNull.Value ? null : Convert.ToString(sonuc);
                }
            }
        }

        /// <summary>
        /// Double-checked loading: a fresh map is returned under _kilit; otherwise the caller takes
        /// the supplier's own load lock, so only one thread reads a given supplier while others
        /// wait and then find the new map.
        /// </summary>
        private static Dictionary<string, UrunBilgisi> BilgiHaritasi(string tedarikci)
        {
            BilgiOnbellegi eski = null;
            object yuklemeKilidi;
            lock (_kilit)
            {
                BilgiOnbellegi gecici;
                if (_bilgiOnbellek.TryGetValue(tedarikci, out gecici))
                {
                    if (DateTime.UtcNow - gecici.Zaman < _bilgiOmur) return gecici.Urunler;
                    eski = gecici;
                }
                // Load locks are created on demand and never removed, so each supplier keeps one
                // lock object for the process lifetime.
                if (!_bilgiYukKilitleri.TryGetValue(tedarikci, out yuklemeKilidi))
                {
                    yuklemeKilidi = new object();
                    _bilgiYukKilitleri[tedarikci] = yuklemeKilidi;
                }
            }

            lock (yuklemeKilidi)
            {
                // Kilidi beklerken başka bir iş aynı tabloyu zaten okumuş olabilir.
                lock (_kilit)
                {
                    BilgiOnbellegi gecici;
                    if (_bilgiOnbellek.TryGetValue(tedarikci, out gecici))
                    {
                        if (DateTime.UtcNow - gecici.Zaman < _bilgiOmur) return gecici.Urunler;
                        eski = gecici;
                    }
                }

                Dictionary<string, UrunBilgisi> urunler;
                // The whole supplier table is read while the load lock is held, but _kilit is
                // free, so rule lookups and other suppliers are not blocked.
                try { urunler = UrunBilgileriniOku(tedarikci); }
                catch
                {
                    // Okuma başarısız olursa eski bilgi kısa bir süre daha kullanılır.
                    if (eski == null) throw;
                    // Same 10-second extension as in AyarlariAl: the old map is stamped 50 seconds
                    // old and the load is retried after about 10 seconds.
                    lock (_kilit) { _bilgiOnbellek[tedarikci] = new BilgiOnbellegi { Zaman = DateTime.UtcNow - _bilgiOmur + TimeSpan.FromSeconds(10), Urunler = eski.Urunler }; }
                    return eski.Urunler;
                }

                lock (_kilit)
                {
                    DateTime simdi = DateTime.UtcNow;
                    // When a new map is stored, other suppliers' maps older than 60 seconds are
                    // evicted with their single lookups, so memory is not held for suppliers no
                    // longer in use.
                    foreach (string anahtar in _bilgiOnbellek.Where(x => x.Key != tedarikci && simdi - x.Value.Zaman > _bilgiOmur).Select(x => x.Key).ToList())
                    {
                        _bilgiOnbellek.Remove(anahtar); _bilgiEk.Remove(anahtar);
                    }
                    _bilgiOnbellek[tedarikci] = new BilgiOnbellegi { Zaman = simdi, Urunler = urunler };
                    // Yeni tam harita tek tek okunmuş ürünleri gereksiz kılar.
                    _bilgiEk.Remove(tedarikci);
                }
                return urunler;
            }
        }

        /// <summary>
        /// Kuralları uzun kelimeden kısaya doğru, büyük/küçük ve Türkçe harfe duyarsız uygular; bir değişiklik olduysa
        /// boş kalan parantezler, tekrarlanan ayraçlar ve fazla boşluklar temizlenir.
        /// </summary>
        public static string Isle(string ad, IEnumerable<Kural> kurallar)
        {
            // Rules run longest word first, so "Kısa Kollu" is handled before "Kısa" and is not
            // split by it; ties keep list order because OrderByDescending is stable.
            if (string.IsNullOrEmpty(ad) || kurallar == null) return ad;
            string sonuc = ad;
            bool degisti = false;
            foreach (Kural kural in kurallar.OrderByDescending(x => (x.Kelime ?? "").Length))
            {
                string kelime = Regex.Replace((kural.Kelime ?? "").Trim(), @"\s+", " ");
                // Repeats Temizle's minimum length because Isle is public and may get uncleaned
                // rules; an empty Yerine means delete.
                if (kelime.Length < 2) continue;
                string yerine = (kural.Yerine ?? "").Trim();
                string denenen = KuraliUygula(sonuc, kelime, yerine);
                // KuraliUygula returns the same string object when nothing matched, so a reference
                // check is enough to detect a change.
                if ((object)denenen != (object)sonuc) { sonuc = denenen; degisti = true; }
            }
            // With no match, the original instance is returned untouched, so AdUret's ordinal
            // comparison reports no change.
            if (!degisti) return ad;
            // Cleanup trace for deleting "Yeni" from "Elbise (Yeni) - - Mavi": the deletion leaves
            // "Elbise ( ) - - Mavi"; empty brackets go, spaces collapse to "Elbise - - Mavi", and
            // the repeated-separator pass gives "Elbise - Mavi".
            sonuc = Regex.Replace(sonuc, @"\(\s*\)|\[\s*\]|\{\s*\}", " ");
            sonuc = Regex.Replace(sonuc, @"\s+", " ");
            sonuc = Regex.Replace(sonuc, @"([\-–—|/,;:])(?:\s+\1)+", "$1");
            // Removes spaces left before punctuation, so "Elbise , Mavi" becomes "Elbise, Mavi".
            sonuc = Regex.Replace(sonuc, @"\s+([,;:.!?])", "$1");
            sonuc = Regex.Replace(sonuc, @"\s+", " ");
            // Trims spaces and separators from both ends, so a deleted first word does not leave
            // "- Elbise".
            sonuc = sonuc.Trim(_ucAyiraclari);
            return sonuc;
        }

        // Kelimeyi yalnız tam kelime olarak (önü ve arkası harf/rakam değilken) bulup değiştirir.
        private static string KuraliUygula(string metin, string kelime, string yerine)
        {
            // A match counts only as a whole word: the text before it must not end in a letter or
            // digit, and the text after it must not start with one. The builder is created at the
            // first match, so an unchanged text is returned as the same instance, which Isle
            // relies on.
            StringBuilder sb = null;
            int i = 0;
            while (i < metin.Length)
            {
                // The boundary test uses the original text, so a match directly after a letter or
                // digit, including one ending a previous match, is never attempted.
                if (i != 0 && char.IsLetterOrDigit(metin[i - 1])) { if (sb != null) sb.Append(metin[i]); i++; continue; }
                int bitis;
                if (!Eslesir(metin, i, kelime, out bitis) || (bitis < metin.Length && char.IsLetterOrDigit(metin[bitis])))
                { if (sb != null) sb.Append(metin[i]); i++; continue; }
                if (sb == null) { sb = new StringBuilder(metin.Length); sb.Append(metin, 0, i); }
                // Replacing "siyah" with "Kara" in "Siyah Tişört" gives "Kara Tişört". With an
                // empty Yerine, a single space is left instead, so "Su-Siyah-Kap" becomes "Su-
                // -Kap" and neighbours never merge; Isle cleans that up.
                if (yerine.Length > 0)
                {
                    // A space is added only when the output so far ends in a letter or digit, so
                    // the replacement does not fuse with the word before it.
                    if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]) && char.IsLetterOrDigit(sb[sb.Length - 1])) sb.Append(' ');
                    sb.Append(yerine);
                    if (bitis < metin.Length && char.IsLetterOrDigit(metin[bitis])) sb.Append(' ');
                }
                else sb.Append(' ');
                // Scanning resumes after the match, so replacement text is never searched again by
                // the same rule.
                i = bitis;
            }
            return sb != null ? sb.ToString() : metin;
        }

        // Kelimedeki boşluk metindeki her boşluk dizisine (boşluk/CR/LF/tab) uyar.
        private static bool Eslesir(string metin, int bas, string kelime, out int bitis)
        {
            // A space in the word matches one or more whitespace characters in the text, including
            // tabs and line breaks; other characters match after Katla. "kısa kollu" matches
            // "KISA\tKOLLU".
            int i = bas;
            for (int k = 0; k < kelime.Length; k++)
            {
                char c = kelime[k];
                if (c == ' ')
                {
                    if (i >= metin.Length || !char.IsWhiteSpace(metin[i])) { bitis = -1; return false; }
                    while (i < metin.Length && char.IsWhiteSpace(metin[i])) i++;
                }
                else
                {
                    if (i >= metin.Length || Katla(metin[i]) != Katla(c)) { bitis = -1; return false; }
                    i++;
                }
            }
            bitis = i;
            // An empty match returns false, so a word that consumed nothing can never loop
            // KuraliUygula in place.
            return i > bas;
        }

        // Türkçe I/İ/ı harflerini i'ye indirir, kalanları küçük harfe çevirir.
        private static char Katla(char c)
        {
            // I, İ and ı all become i, so "KIRMIZI" and "kırmızı" both give "kirmizi"; other
            // letters, such as ş, are only lowercased.
            switch (c) { case 'I': case 'İ': case 'ı': return 'i'; default: return char.ToLowerInvariant(c); }
        }

        private static string Katla(string s)
        {
            // Character-by-character Katla; callers pass non-null strings, having replaced null
            // with "" beforehand.
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(Katla(c));
            return sb.ToString();
        }
    }
}
