/*
 * Derives new catalogue products from a product of an existing supplier and keeps them tied to
 * that source in a local SQLite database. Kaydet validates a request, builds the product through
 * ManuelUrunServisi and, in the same save call, records product and variant links in
 * yz_urun_baglari and yz_varyant_baglari. SemaHazirla creates those tables and the triggers that
 * copy later price and stock changes from source rows to linked rows, and that zero stock when a
 * source is deleted. The listing methods UrunleriListele and TumKodlar share ListeKosulu and
 * ListeParametreleri, and derive produced and skipped status from the link table and from the
 * records AtlamaYaz writes. Methods that query on their own open a fresh connection from Baglanti,
 * and SemaGuncelle upgrades an existing schema once per process, guarded by _semaGuncel and
 * SemaKilidi.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Başka bir tedarikçideki bir ürün üzerinden, yapay zekâ ile yeni bir ürün/ilan
    /// üretir. Üretilen ürün ana katalogda tıpkı normal bir ürün gibi durur
    /// (urun_tablosu + varyantlar); fiyat ve stok kaynak ürünle SQLite
    /// tetikleyicileriyle canlı eşlenir.
    /// <para>
    /// Üretilen ürünler adı <see cref="TedarikciEki"/> ile biten bir hedef tedarikçiye
    /// yazılır. Bir üründen birden fazla yapay zekâ ürünü türetilebilir; ancak türetilen
    /// ürün (eki taşıyan tedarikçideki ürün) yeniden üretmenin kaynağı olamaz.
    /// </para>
    /// </summary>
    public static class YapayZekaUrunServisi
    {
        /// <summary>Hedef tedarikçi adına sonradan eklenen parça.</summary>
        public const string TedarikciEki = " - Yapay Zeka";

        /// <summary>Ana ürün listesinde en fazla gösterilen ürün satırı sayısı.</summary>
        public const int ListeTavani = 500;

        /// <summary>
        /// Each helper that opens its own connection uses this string. The relative file name
        /// resolves against the process working directory. WAL journaling lets readers run while a
        /// writer commits, and BusyTimeout makes a command on a locked database wait up to 15000 ms
        /// before it fails.
        /// </summary>
        private const string Baglanti = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        /// <summary>Adı <see cref="TedarikciEki"/> ile biten tedarikçileri seçen alt sorgu.</summary>
        internal const string TuretilmisTedarikciler = "SELECT kaynak_adi FROM urun_kaynaklari WHERE kaynak_adi LIKE '% - Yapay Zeka'";

        /// <summary>
        /// Turkish culture used to sort supplier and category names and to format counts and dates
        /// in DurumMetni, so letters such as İ and Ş take their Turkish alphabetical place instead
        /// of sorting by code point.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Tr =
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Bağ ve atlama tablolarını kuran komutlar; <see cref="SemaHazirla"/> sırayla çalıştırır.
        /// </summary>
        private static readonly string[] TabloKomutlari = new[]
        {
            @"CREATE TABLE IF NOT EXISTS yz_urun_baglari (
    yz_urun_kodu TEXT NOT NULL PRIMARY KEY,
    kaynak_adi TEXT NOT NULL,
    kaynak_urun_kodu TEXT NOT NULL,
    olusturma_tarihi TEXT,
    yz_tedarikci TEXT);",
            @"CREATE INDEX IF NOT EXISTS idx_yz_urun_baglari_kaynak ON yz_urun_baglari (kaynak_adi, kaynak_urun_kodu);",
            // Hedef tedarikçi için bir kaynak ürünün bilerek üretilmeden atlandığı kayıtlar.
            @"CREATE TABLE IF NOT EXISTS yz_uretim_atlananlar (
    hedef_tedarikci TEXT NOT NULL,
    kaynak_adi TEXT NOT NULL,
    kaynak_urun_kodu TEXT NOT NULL,
    sebep TEXT,
    tarih TEXT,
    PRIMARY KEY (hedef_tedarikci, kaynak_adi, kaynak_urun_kodu));",
            @"CREATE TABLE IF NOT EXISTS yz_varyant_baglari (
    yz_urun_kodu TEXT NOT NULL,
    yz_varyant_barkod TEXT NOT NULL,
    kaynak_adi TEXT NOT NULL,
    kaynak_urun_kodu TEXT NOT NULL,
    kaynak_varyant_barkod TEXT NOT NULL,
    PRIMARY KEY (yz_urun_kodu, yz_varyant_barkod));",
            @"CREATE INDEX IF NOT EXISTS idx_yz_varyant_baglari_kaynak ON yz_varyant_baglari (kaynak_adi, kaynak_urun_kodu, kaynak_varyant_barkod);",
        };

        /// <summary>Kaynak tedarikçiden türetilen varsayılan hedef tedarikçi adı.</summary>
        public static string TedarikciAdi(string kaynakTedarikci)
        {
            // Null becomes empty and surrounding spaces are trimmed before the suffix is appended,
            // so " Depo " gives "Depo - Yapay Zeka". Kaydet uses this when no target is given, and
            // BosMarkalariDoldur uses it to find generated rows.
            return (kaynakTedarikci ?? "").Trim() + TedarikciEki;
        }

        /// <summary>Kullanıcının yazdığı hedef tedarikçi adı için uzunluk tavanı (ek hariç).</summary>
        public const int HedefAdiAzamiUzunluk = 80;

        /// <summary>Listede bir kaynak ürün için hedefte üretilmiş ürün sayısını taşıyan gizli sütun; durum metni bundan üretilir.</summary>
        public const string UretilenSutunu = "_uretilen";

        /// <summary>Listede ürün kimliğini (urun_id) taşıyan gizli sütun; ekrana yazılmaz.</summary>
        public const string KimlikSutunu = "_id";

        private const string Simdi = "strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')";

        // Atlama kaydı yazılmadan önce tablonun var olduğundan emin olmak için.
        private const string AtlamaTablosuKomutu =
@"CREATE TABLE IF NOT EXISTS yz_uretim_atlananlar (
    hedef_tedarikci TEXT NOT NULL,
    kaynak_adi TEXT NOT NULL,
    kaynak_urun_kodu TEXT NOT NULL,
    sebep TEXT,
    tarih TEXT,
    PRIMARY KEY (hedef_tedarikci, kaynak_adi, kaynak_urun_kodu));";

        /// Boş marka doldurma oturumda bir kez çalışır.
        private static int _bosMarkaDolduruldu;

        /// <summary>Şema yeterliliği süreç başına bir kez kontrol edilir; form her açıldığında PRAGMA table_info gitmez.</summary>
        private static volatile bool _semaGuncel;

        /// <summary>
        /// Serialises the first schema check in SemaGuncelle so that concurrent callers do not run
        /// SemaHazirla at the same time.
        /// </summary>
        private static readonly object SemaKilidi = new object();

        /// <summary>
        /// Kullanıcının yazdığı hedef tedarikçi adını düzenler: boşluklar sadeleştirilir,
        /// kontrol karakterleri ve dosya/veritabanı için sorunlu işaretler ayıklanır,
        /// ek iki kez eklenmez. Boş kalırsa null döner.
        /// </summary>
        public static string HedefAdiOlustur(string girilen)
        {
            // Removes ASCII control characters and the characters \ / : * ? " < > | before any
            // other step, so none of them can reach the stored supplier name.
            string s = Regex.Replace(girilen ?? "", @"[\x00-\x1F\\/:*?""<>|]", "");
            // Collapses runs of whitespace to one space before the suffix test, so "X  -  Yapay
            // Zeka" becomes "X - Yapay Zeka" and the test below can match it.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // Compares against the suffix without its leading space and ignores case, so a user
            // who already typed the suffix does not get it twice. For example, "Depo - yapay zeka"
            // is cut back to "Depo ".
            if (s.EndsWith(TedarikciEki.Trim(), StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - TedarikciEki.Trim().Length);
            // Drops the trailing space and any dashes left by the cut, so "Depo " becomes "Depo",
            // and an input of only "- Yapay Zeka" becomes empty.
            s = s.TrimEnd(' ', '-').Trim();
            // Null input, blank input, and input made only of the suffix all end here with null.
            if (s.Length == 0)
                return null;
            // The 80-character cap applies before the suffix is added, so the result is at most 80
            // + 13 = 93 characters. The Trim removes a space exposed by the cut.
            if (s.Length > HedefAdiAzamiUzunluk)
                s = s.Substring(0, HedefAdiAzamiUzunluk).Trim();
            // The suffix is added exactly once to a non-empty name, so every non-null result
            // passes TuretilmisTedarikciMi.
            return s + TedarikciEki;
        }

        /// <summary>Bir tedarikçi adının bizim eki taşıyıp taşımadığı (yalnız bu formun oluşturduğu tedarikçiler).</summary>
        public static bool TuretilmisTedarikciMi(string tedarikci)
        {
            // The input is trimmed and the suffix is matched with its leading space, ignoring
            // case. "A - Yapay Zeka" qualifies, while a bare "- Yapay Zeka" or "A-Yapay Zeka" does
            // not.
            return (tedarikci ?? "").Trim().EndsWith(TedarikciEki, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Mevcut hedef tedarikçiler ve ürün sayıları; seçim listesi için.</summary>
        public static List<KeyValuePair<string, int>> HedefTedarikciler()
        {
            var sonuc = new List<KeyValuePair<string, int>>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // The IN subquery filters by SQL LIKE, which SQLite compares case-insensitively
                // for ASCII letters only, so the C# check below repeats the test. The correlated
                // COUNT gives the number of products stored under each supplier, which is 0 for a
                // target defined by HedefOlustur but not yet used.
                using (var cmd = new SQLiteCommand(
                    "SELECT k.kaynak_adi, (SELECT COUNT(*) FROM urun_tablosu u WHERE u.kaynak_adi = k.kaynak_adi) FROM urun_kaynaklari k WHERE k.kaynak_adi IN (" + TuretilmisTedarikciler + ");", conn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // Names are trimmed, and rows whose name is blank or fails
                        // TuretilmisTedarikciMi are skipped.
                        string ad = Convert.ToString(rd.GetValue(0)).Trim();
                        if (ad.Length == 0 || !TuretilmisTedarikciMi(ad))
                            continue;
                        // Names that differ only in case are kept once: the first row read wins,
                        // and its product count is the one kept.
                        if (sonuc.Any(x => string.Equals(x.Key, ad, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        sonuc.Add(new KeyValuePair<string, int>(ad, Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture)));
                    }
            }
            // Sorting uses Turkish rules and ignores case, the same ordering that
            // KaynakTedarikciler and Kategoriler use.
            var karsilastir = StringComparer.Create(Tr, ignoreCase: true);
            sonuc.Sort((a, b) => karsilastir.Compare(a.Key, b.Key));
            return sonuc;
        }

        /// <summary>
        /// Boş hedef tedarikçiyi önceden tanımlar; henüz üretilmiş ürün olmasa bile
        /// seçilebilir.
        /// </summary>
        public static void HedefOlustur(string hedef)
        {
            // The name is trimmed, then rejected if it lacks the suffix or is no longer than the
            // suffix itself, so at least one character must precede " - Yapay Zeka". A non-null
            // result of HedefAdiOlustur always passes.
            hedef = (hedef ?? "").Trim();
            if (!TuretilmisTedarikciMi(hedef) || hedef.Length <= TedarikciEki.Length)
                throw new InvalidOperationException("Hedef tedarikçinin adı geçersiz.");
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
@"
INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif)
SELECT @a, @l, 'Aktif' WHERE NOT EXISTS (SELECT 1 FROM urun_kaynaklari WHERE kaynak_adi = @a);", conn))
                {
                    cmd.Parameters.AddWithValue("@a", hedef);
                    cmd.Parameters.AddWithValue("@l", "manuel://" + hedef);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Üretimin kaynağı olabilecek gerçek tedarikçiler; türetilmiş (eki taşıyan)
        /// tedarikçiler listede yer almaz.
        /// </summary>
        public static List<string> KaynakTedarikciler()
        {
            // Reads every supplier row and keeps each trimmed, non-blank name without the suffix.
            // Contains removes exact duplicates only, so two names that differ in case both stay.
            var sonuc = new List<string>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT kaynak_adi FROM urun_kaynaklari;", conn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        string ad = Convert.ToString(rd.GetValue(0)).Trim();
                        if (ad.Length > 0 && !TuretilmisTedarikciMi(ad) && !sonuc.Contains(ad))
                            sonuc.Add(ad);
                    }
            }
            // Türkçeye göre sıralanır; böylece İ/Ş/Ö gibi harfler kendi sırasına yerleşir.
            sonuc.Sort(StringComparer.Create(Tr, ignoreCase: true));
            return sonuc;
        }

        /// <summary>
        /// Returns the distinct category paths of one supplier's products that are not blank after
        /// trimming, sorted by Turkish rules ignoring case. A null supplier is queried as empty,
        /// and the paths are returned as stored, without trimming.
        /// </summary>
        public static List<string> Kategoriler(string tedarikci)
        {
            var sonuc = new List<string>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT DISTINCT kategori_yolu FROM urun_tablosu WHERE kaynak_adi = @t AND TRIM(IFNULL(kategori_yolu, '')) <> '';", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            sonuc.Add(Convert.ToString(rd.GetValue(0)));
                }
            }
            sonuc.Sort(StringComparer.Create(Tr, ignoreCase: true));
            return sonuc;
        }

        /// <summary>Ana ürün listesinin üretim durumuna göre filtresi.</summary>
        public enum DurumFiltresi { Tumu, Uretilmeyenler, Uretilenler, Atlananlar }

        /// <summary>
        /// Tedarikçi, kategori, arama, stok ve durum filtresine göre listenin WHERE koşulu.
        /// Üretildi/atlandı durumu bağ ve atlama tablolarından türetilir.
        /// </summary>
        private static string ListeKosulu(SQLiteConnection conn, string kategori, string filtre,
            DurumFiltresi durum, bool sifirStokDahil)
        {
            // A source product counts as produced when a link row exists for it and target @h, and
            // the generated product still exists in urun_tablosu. Because of the JOIN, a link
            // whose product was deleted counts as not produced.
            string bagKosulu = "FROM yz_urun_baglari b JOIN urun_tablosu y ON y.kaynak_adi = b.yz_tedarikci AND y.urun_kodu = b.yz_urun_kodu " +
                        "WHERE b.kaynak_adi = u.kaynak_adi AND b.kaynak_urun_kodu = u.urun_kodu AND b.yz_tedarikci = @h";
            string atlamaKosulu = "FROM yz_uretim_atlananlar a WHERE a.hedef_tedarikci = @h AND a.kaynak_adi = u.kaynak_adi AND a.kaynak_urun_kodu = u.urun_kodu";
            // When a table does not exist yet, its expression becomes the constant 0. The SQL
            // stays valid, and every product reads as neither produced nor skipped.
            string uretilmisIfade = BagTablosuVar(conn) ? "EXISTS (SELECT 1 " + bagKosulu + ")" : "0";
            string atlanmisIfade = AtlamaTablosuVar(conn) ? "EXISTS (SELECT 1 " + atlamaKosulu + ")" : "0";

            // The clause always filters on the source supplier @t, and the category, search and
            // stock conditions are added only when needed. ListeParametreleri binds the matching
            // parameters using the same tests, so these two methods must change together. filtre
            // must not be null, and both callers guarantee that by trimming a null-coalesced
            // value. Without sifirStokDahil, a product is listed when its own stock or any
            // variant's stock casts to a number above 0. Empty or non-numeric text casts to 0 and
            // so counts as out of stock.
            string kosul = " WHERE u.kaynak_adi = @t" +
                (string.IsNullOrEmpty(kategori) ? "" : " AND u.kategori_yolu = @kat") +
                (filtre.Length > 0
                    ? " AND (u.urun_kodu LIKE @f OR u.urun_adi LIKE @f OR u.barkod LIKE @f OR u.marka LIKE @f)"
                    : "") +
                (sifirStokDahil ? ""
                    : " AND (CAST(IFNULL(u.stok, '') AS REAL) > 0 OR EXISTS (SELECT 1 FROM urun_varyantlari sv WHERE sv.kaynak_adi = u.kaynak_adi AND sv.urun_kodu = u.urun_kodu AND CAST(IFNULL(sv.varyant_stok, '') AS REAL) > 0))");

            // The Uretilmeyenler filter excludes both produced and skipped products, and
            // Atlananlar hides a skipped product once it has been produced. Tumu adds no status
            // condition, which leaves @h out of the clause.
            if (durum == DurumFiltresi.Uretilmeyenler)
                kosul += " AND NOT " + uretilmisIfade + " AND NOT " + atlanmisIfade;
            else if (durum == DurumFiltresi.Uretilenler)
                kosul += " AND " + uretilmisIfade;
            else if (durum == DurumFiltresi.Atlananlar)
                kosul += " AND NOT " + uretilmisIfade + " AND " + atlanmisIfade;
            return kosul;
        }

        private static void ListeParametreleri(SQLiteCommand cmd, string tedarikci, string hedef, string kategori, string filtre)
        {
            cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
            if (!string.IsNullOrEmpty(kategori))
                cmd.Parameters.AddWithValue("@kat", kategori);
            // The search text is wrapped as %text%, so "ab" matches any value containing ab. % and
            // _ typed by the user are passed through and act as LIKE wildcards.
            if (filtre.Length > 0)
                cmd.Parameters.AddWithValue("@f", "%" + filtre + "%");
            if (cmd.CommandText.Contains("@h"))
                cmd.Parameters.AddWithValue("@h", hedef ?? "");
        }

        /// <summary>
        /// Filtreye uyan tüm ürün kodları (en yeni urun_id sırasıyla); toplu üretim bunlarla yürür.
        /// </summary>
        public static List<string> TumKodlar(string tedarikci, string hedef, string kategori, string arama, DurumFiltresi durum, bool sifirStokDahil)
        {
            // Brings an existing link table up to the current columns and triggers before the
            // query reads yz_tedarikci.
            SemaGuncelle();
            var sonuc = new List<string>();
            string filtre = (arama ?? "").Trim();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // Unlike UrunleriListele, this query has no LIMIT, so bulk production sees every
                // matching product, newest urun_id first.
                using (var cmd = new SQLiteCommand(
                    @"SELECT u.urun_kodu FROM urun_tablosu u" + ListeKosulu(conn, kategori, filtre, durum, sifirStokDahil) + " ORDER BY u.urun_id DESC;", conn))
                {
                    ListeParametreleri(cmd, tedarikci, hedef, kategori, filtre);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            // Codes are trimmed and blank ones are dropped.
                            string k = Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture).Trim();
                            if (k.Length > 0)
                                sonuc.Add(k);
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Ana ürün listesinin gösterdiği tablo: filtreye uyan ürünlerin en fazla
        /// <see cref="ListeTavani"/> satırı, en yeni urun_id sırasıyla. Resim ve varyant
        /// sayıları ile üretildi/atlandı durumu tek sorguda çıkarılır. <paramref name="sonUrunId"/>
        /// verilirse ondan eski satırlar getirilir; verilmezse <paramref name="toplam"/> da sayılır.
        /// </summary>
        public static DataTable UrunleriListele(string tedarikci, string hedef, string kategori, string arama,
            DurumFiltresi durum, bool sifirStokDahil, long? sonUrunId, out int toplam)
        {
            SemaGuncelle();
            // -1 means no total was counted, and it stays -1 when paging with sonUrunId.
            toplam = -1;
            var tablo = new DataTable();
            string filtre = (arama ?? "").Trim();
            // Each comparison yields 1 or 0 in SQLite, so the sum counts the filled image columns
            // resim_1 to resim_10. With resim_1 and resim_4 set and the rest blank or NULL, the
            // result is 2.
            string resimSayisi = string.Join(" + ", Enumerable.Range(1, 10).Select(i => "(TRIM(IFNULL(u.resim_" + i + ", '')) <> '')"));
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // Missing tables turn the status columns into constants (0 or NULL), so the query
                // still runs before any product has been produced or skipped.
                bool bagVar = BagTablosuVar(conn);
                bool atlamaVar = AtlamaTablosuVar(conn);
                string bagKosulu = "FROM yz_urun_baglari b JOIN urun_tablosu y ON y.kaynak_adi = b.yz_tedarikci AND y.urun_kodu = b.yz_urun_kodu " +
                                   "WHERE b.kaynak_adi = u.kaynak_adi AND b.kaynak_urun_kodu = u.urun_kodu AND b.yz_tedarikci = @h";
                string atlamaKosulu = "FROM yz_uretim_atlananlar a WHERE a.hedef_tedarikci = @h AND a.kaynak_adi = u.kaynak_adi AND a.kaynak_urun_kodu = u.urun_kodu";
                string uretildiIfade = bagVar ? "(SELECT COUNT(*) " + bagKosulu + ")" : "0";
                // The skip reason and date come from scalar subqueries. The skip table's primary
                // key on target, supplier and code means each subquery returns at most one row.
                string neden = atlamaVar ? "(SELECT a.sebep " + atlamaKosulu + ")" : "NULL";
                string giris = atlamaVar ? "(SELECT a.tarih " + atlamaKosulu + ")" : "NULL";
                string kosul = ListeKosulu(conn, kategori, filtre, durum, sifirStokDahil);
                // The total is counted only for the first page. Later pages pass the smallest
                // urun_id already shown and skip this extra query.
                if (!sonUrunId.HasValue)
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_tablosu u" + kosul + ";", conn))
                    {
                        ListeParametreleri(cmd, tedarikci, hedef, kategori, filtre);
                        toplam = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                // Keyset paging: with sonUrunId, only rows with a smaller id are read, and ORDER
                // BY urun_id DESC with LIMIT ListeTavani returns the next 500. For example, if the
                // first page ended at id 9000, the next call passes 9000 and starts at 8999 or
                // below.
                using (var cmd = new SQLiteCommand(
@"
SELECT u.urun_kodu AS ""Ürün Kodu"", u.urun_adi AS ""Ürün Adı"", u.marka AS ""Marka"",
       u.kategori_yolu AS ""Kategori"", u.stok AS ""Stok"", u.fiyat AS ""Fiyat"", u.barkod AS ""Barkod"",
       (" + resimSayisi + @") AS ""Resim"",
       (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.kaynak_adi = u.kaynak_adi AND v.urun_kodu = u.urun_kodu) AS ""Varyant"",
       " + uretildiIfade + " AS \"" + UretilenSutunu + "\",\n" +
@"       " + neden + @" AS ""_sebep"",
       " + giris + @" AS ""_tarih"",
       u.urun_id AS """ + KimlikSutunu + @"""
FROM urun_tablosu u" + kosul + (sonUrunId.HasValue ? " AND u.urun_id < @son" : "") + @"
ORDER BY u.urun_id DESC
LIMIT " + ListeTavani + ";", conn))
                {
                    ListeParametreleri(cmd, tedarikci, hedef, kategori, filtre);
                    if (sonUrunId.HasValue)
                        cmd.Parameters.AddWithValue("@son", sonUrunId.Value);
                    using (var rd = cmd.ExecuteReader())
                    {
                        // Columns take their names from the SQL aliases. The image, variant and
                        // produced counts and the id are typed long so they hold numbers, and
                        // every other column is text.
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            string ad = rd.GetName(i);
                            tablo.Columns.Add(ad, (ad == "Resim" || ad == "Varyant" || ad == UretilenSutunu || ad == KimlikSutunu) ? typeof(long) : typeof(string));
                        }
                        while (rd.Read())
                        {
                            DataRow satir = tablo.NewRow();
                            for (int i = 0; i < rd.FieldCount; i++)
                                if (!rd.IsDBNull(i))
                                    satir[i] = tablo.Columns[i].DataType == typeof(long)
                                        ? (object)Convert.ToInt64(rd.GetValue(i), CultureInfo.InvariantCulture)
                                        : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture);
                            tablo.Rows.Add(satir);
                        }
                    }
                }
            }
            // Durum metni saklanmaz; üretim sayısı ve atlama kaydından türetilir.
            tablo.Columns.Add("Durum", typeof(string)).SetOrdinal(1);
            // The status text is built for each row after reading. Then the helper columns _sebep
            // and _tarih are removed, while _uretilen and _id stay in the returned table.
            foreach (DataRow s in tablo.Rows)
            {
                // A DBNull count reads as 0, and "as string" likewise turns a DBNull reason or
                // date into null.
                long u = s[UretilenSutunu] is long l ? l : 0;
                s["Durum"] = DurumMetni(u, s["_sebep"] as string, s["_tarih"] as string);
            }
            tablo.Columns.Remove("_sebep");
            tablo.Columns.Remove("_tarih");
            return tablo;
        }

        /// <summary>
        /// Listede gösterilen durum metni: üretildiyse üretim sayısı, atlandıysa sebep
        /// ve tarih; ikisi de yoksa boş.
        /// </summary>
        public static string DurumMetni(long uretilen, string sebep, string tarih)
        {
            // Produced takes precedence over a skip record. One product gives "✓ Üretildi", and
            // three give "✓ Üretildi (3)", with the count formatted in Turkish culture.
            if (uretilen > 0)
                return uretilen == 1 ? "✓ Üretildi" : "✓ Üretildi (" + uretilen.ToString(Tr) + ")";
            // A product that is neither produced nor skipped with a reason gets an empty text.
            if (string.IsNullOrWhiteSpace(sebep))
                return "";
            // The date is parsed in the yyyy-MM-dd HH:mm:ss form that AtlamaYaz stores and is
            // appended as " · dd.MM.yyyy". A missing or differently formatted value leaves the
            // date part out.
            string ek = DateTime.TryParseExact(tarih ?? "", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime t) ? " · " + t.ToString("dd.MM.yyyy", Tr) : "";
            return sebep.Trim() + ek;
        }

        /// <summary>
        /// Hedef tedarikçi için bir kaynak ürünün neden atlandığını kaydeder; üretilmeyenler
        /// filtresi bu ürünü bir daha göstermez. Kayıt zaten varsa sebep ve tarih güncellenir.
        /// </summary>
        public static void AtlamaYaz(string hedef, string kaynakTedarikci, string kaynakUrunKodu, string sebep)
        {
            // A blank target or product code does nothing and raises no error. The source supplier
            // may be null and is then stored as empty.
            if (string.IsNullOrWhiteSpace(hedef) || string.IsNullOrWhiteSpace(kaynakUrunKodu))
                return;
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // Creates the skip table if needed, so a skip can be recorded before SemaHazirla
                // has ever run.
                using (var sema = new SQLiteCommand(AtlamaTablosuKomutu, conn))
                    sema.ExecuteNonQuery();
                // Upsert on the composite key: there is one record per target, source supplier and
                // product, and its reason and time are overwritten on each new skip. Kaydet
                // deletes this record when the product is later produced.
                using (var cmd = new SQLiteCommand(
@"
INSERT INTO yz_uretim_atlananlar (hedef_tedarikci, kaynak_adi, kaynak_urun_kodu, sebep, tarih)
VALUES (@h, @t, @k, @s, strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime'))
ON CONFLICT(hedef_tedarikci, kaynak_adi, kaynak_urun_kodu) DO UPDATE SET sebep = excluded.sebep, tarih = excluded.tarih;", conn))
                {
                    cmd.Parameters.AddWithValue("@h", hedef.Trim());
                    cmd.Parameters.AddWithValue("@t", kaynakTedarikci ?? "");
                    cmd.Parameters.AddWithValue("@k", kaynakUrunKodu.Trim());
                    cmd.Parameters.AddWithValue("@s", (sebep ?? "").Trim());
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Bu kaynak tedarikçiden hedef tedarikçiye bugüne dek üretilmiş kaynak ürün kodları; üretildi/üretilmeyenler filtresi için.</summary>
        public static HashSet<string> UretilmisKodlar(string kaynakTedarikci, string hedef)
        {
            SemaGuncelle();
            var sonuc = new HashSet<string>(StringComparer.Ordinal);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // No link table means nothing has been produced yet, so an empty set is returned
                // without creating any schema.
                if (!BagTablosuVar(conn))
                    return sonuc;
                // Only links whose generated product still exists count, and DISTINCT collapses
                // several products made from one source. The set uses an ordinal comparer, so
                // lookups are case-sensitive.
                using (var cmd = new SQLiteCommand(
@"
SELECT DISTINCT b.kaynak_urun_kodu FROM yz_urun_baglari b
JOIN urun_tablosu y ON y.kaynak_adi = b.yz_tedarikci AND y.urun_kodu = b.yz_urun_kodu
WHERE b.kaynak_adi = @t AND b.yz_tedarikci = @h;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", kaynakTedarikci ?? "");
                    cmd.Parameters.AddWithValue("@h", hedef ?? "");
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            sonuc.Add(Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture).Trim());
                }
            }
            return sonuc;
        }

        /// <summary>Ürünün ve tüm varyantlarının stoğu tükenmişse true.</summary>
        public static bool StokYok(ManuelUrunServisi.ManuelUrun u)
        {
            // Null counts as not out of stock. A product without variants depends only on its own
            // stock, because All over an empty list is true.
            return u != null && u.Stok <= 0 && u.Varyantlar.All(v => v.Stok <= 0);
        }

        /// <summary>
        /// Kaynak ürün veya varyant değişince bağlı üretilmiş ürünlere fiyat/stok (ve
        /// piyasa_fiyati) yansıtan, kaynak silinince üretilmiş ürünlerin stoğunu sıfırlayan
        /// tetikleyiciler.
        /// </summary>
        private static List<System.Collections.Generic.KeyValuePair<string, string>> TetikleyiciKomutlari()
        {
            // Each template takes {0} as NEW or OLD. The first finds the generated product codes
            // linked to a source row, the second the generated variant barcodes linked to a source
            // variant, and the third the target suppliers of those links.
            string uretilenIdiList = "SELECT b.yz_urun_kodu FROM yz_urun_baglari b WHERE b.kaynak_adi = {0}.kaynak_adi AND b.kaynak_urun_kodu = {0}.urun_kodu";
            string yzVaryantList = "SELECT b.yz_varyant_barkod FROM yz_varyant_baglari b WHERE b.kaynak_adi = {0}.kaynak_adi AND b.kaynak_urun_kodu = {0}.urun_kodu AND b.kaynak_varyant_barkod = {0}.varyant_barkod";
            string yzHedefList =
                "SELECT b.yz_tedarikci FROM yz_urun_baglari b WHERE b.kaynak_adi = {0}.kaynak_adi AND b.kaynak_urun_kodu = {0}.urun_kodu";

            // These IN lists limit the trigger updates to target suppliers that have links from
            // this source product.
            string yeniBagli = "IN (" + string.Format(yzHedefList, "NEW") + ")";
            string eskiBagli = "IN (" + string.Format(yzHedefList, "OLD") + ")";

            var sonuc = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Fires only when one of the three mirrored columns really changed (IS NOT compares
            // NULLs safely) and the row is a linked source. It then copies price, stock and market
            // price onto every row whose supplier is a linked target and whose code is a linked
            // generated code. Kaydet refuses derived suppliers as sources, so a generated row has
            // no link of its own, and this WHEN stays false when the copy updates it.
            sonuc.Add(new System.Collections.Generic.KeyValuePair<string, string>("trg_yz_urun_bagi",
@"CREATE TRIGGER trg_yz_urun_bagi
AFTER UPDATE OF fiyat, stok, piyasa_fiyati ON urun_tablosu
FOR EACH ROW
WHEN (OLD.fiyat IS NOT NEW.fiyat OR OLD.stok IS NOT NEW.stok OR OLD.piyasa_fiyati IS NOT NEW.piyasa_fiyati)
 AND EXISTS (" + string.Format(uretilenIdiList, "NEW") + @")
BEGIN
    UPDATE urun_tablosu
    SET fiyat = NEW.fiyat, stok = NEW.stok, piyasa_fiyati = NEW.piyasa_fiyati, guncellenme_tarihi = strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')
    WHERE kaynak_adi " + yeniBagli + " AND urun_kodu IN (" + string.Format(uretilenIdiList, "NEW") + @");
END"));
            // Deleting a source product keeps its generated products but sets their stock and
            // their variants' stock to '0'. The <> '0' conditions skip rows already at zero, so
            // their update time is not touched.
            sonuc.Add(new System.Collections.Generic.KeyValuePair<string, string>("trg_yz_urun_bagi_silme",
@"CREATE TRIGGER trg_yz_urun_bagi_silme
AFTER DELETE ON urun_tablosu
FOR EACH ROW
WHEN EXISTS (" + string.Format(uretilenIdiList, "OLD") + @")
BEGIN
    UPDATE urun_varyantlari SET varyant_stok = '0', guncellenme_tarihi = strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')
    WHERE kaynak_adi " + eskiBagli + @" AND varyant_stok <> '0' AND urun_kodu IN (" + string.Format(uretilenIdiList, "OLD") + @");
    UPDATE urun_tablosu SET stok = '0', guncellenme_tarihi = strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')
    WHERE kaynak_adi " + eskiBagli + @" AND stok <> '0' AND urun_kodu IN (" + string.Format(uretilenIdiList, "OLD") + @");
END"));
            // Copies variant price and stock from a source variant to the generated variant
            // barcodes mapped to it in yz_varyant_baglari, limited to the linked target suppliers.
            // Here NEW.kaynak_adi and NEW.urun_kodu identify the parent product of the variant
            // row.
            sonuc.Add(new System.Collections.Generic.KeyValuePair<string, string>("trg_yz_varyant_bagi",
@"CREATE TRIGGER trg_yz_varyant_bagi
AFTER UPDATE OF varyant_fiyat, varyant_stok ON urun_varyantlari
FOR EACH ROW
WHEN (OLD.varyant_fiyat IS NOT NEW.varyant_fiyat OR OLD.varyant_stok IS NOT NEW.varyant_stok)
 AND EXISTS (" + string.Format(yzVaryantList, "NEW") + @")
BEGIN
    UPDATE urun_varyantlari
    SET varyant_fiyat = NEW.varyant_fiyat, varyant_stok = NEW.varyant_stok, guncellenme_tarihi = strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')
    WHERE kaynak_adi " + yeniBagli + " AND varyant_barkod IN (" + string.Format(yzVaryantList, "NEW") + @");
END"));
            // Deleting a source variant zeroes the stock of its mapped generated variants and
            // leaves those variants in place.
            sonuc.Add(new System.Collections.Generic.KeyValuePair<string, string>("trg_yz_varyant_bagi_silme",
@"CREATE TRIGGER trg_yz_varyant_bagi_silme
AFTER DELETE ON urun_varyantlari
FOR EACH ROW
WHEN EXISTS (" + string.Format(yzVaryantList, "OLD") + @")
BEGIN
    UPDATE urun_varyantlari SET varyant_stok = '0', guncellenme_tarihi = strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')
    WHERE kaynak_adi " + eskiBagli + @" AND varyant_stok <> '0' AND varyant_barkod IN (" + string.Format(yzVaryantList, "OLD") + @");
END"));
            return sonuc;
        }

        /// <summary>
        /// Normalises trigger SQL for comparison: it trims, drops trailing semicolons and collapses
        /// whitespace. The text SQLite keeps in sqlite_master then matches the generated text
        /// despite differences in spacing or line breaks; for example, "CREATE  TRIGGER x\n...;"
        /// and "CREATE TRIGGER x ..." compare equal.
        /// </summary>
        private static string BoslukSadelestir(string s)
        {
            return Regex.Replace((s ?? "").Trim().TrimEnd(';'), @"\s+", " ");
        }

        /// <summary>
        /// Marka alanı boş kalmış üretilmiş ürünlere kaynağın markası yazılır. Yalnız boş
        /// olan satırlara dokunur; daha önce girilmiş markalara hiçbir zaman dokunmaz.
        /// Şema henüz kurulmamışsa veya kimse üretmemişse sessizce biter, hata fırlatmaz.
        /// </summary>
        public static void BosMarkalariDoldur()
        {
            // Exchange sets the flag to 1 and returns the old value, so only the first call in the
            // process gets past this point, even if that run later fails inside the try.
            if (System.Threading.Interlocked.Exchange(ref _bosMarkaDolduruldu, 1) == 1)
                return; // oturumda tek sefer yeterli
            try
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // Returns when the link table is absent, so this method never creates schema.
                    using (var kontrol = new SQLiteCommand("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'yz_urun_baglari'", conn))
                        if (kontrol.ExecuteScalar() == null)
                            return; // henüz hiç üretim yapılmamış
                    // All links are read into memory first, so the reader is closed before the
                    // transaction and its prepared commands start.
                    var baglar = new List<string[]>(); // [üretilen kod, kaynak tedarikçi, kaynak ürün kodu]
                    using (var cmd = new SQLiteCommand("SELECT yz_urun_kodu, kaynak_adi, kaynak_urun_kodu FROM yz_urun_baglari", conn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            baglar.Add(new[] { Convert.ToString(rd.GetValue(0)), Convert.ToString(rd.GetValue(1)), Convert.ToString(rd.GetValue(2)) });
                    if (baglar.Count == 0)
                        return;
                    // Both commands are created once with reusable parameters and run inside one
                    // transaction. The loop issues one lookup and at most one update per link, and
                    // everything is committed once.
                    using (var tx = conn.BeginTransaction())
                    using (var kaynakAra = new SQLiteCommand("SELECT marka FROM urun_tablosu WHERE urun_kodu = @u AND kaynak_adi = @k LIMIT 1", conn, tx))
                    using (var yaz = new SQLiteCommand("UPDATE urun_tablosu SET marka = @m WHERE urun_kodu = @u AND kaynak_adi = @k AND IFNULL(TRIM(marka), '') = ''", conn, tx))
                    {
                        var kaU = kaynakAra.Parameters.Add("@u", DbType.String);
                        var kaK = kaynakAra.Parameters.Add("@k", DbType.String);
                        var yzM = yaz.Parameters.Add("@m", DbType.String);
                        var yzU = yaz.Parameters.Add("@u", DbType.String);
                        var yzK = yaz.Parameters.Add("@k", DbType.String);
                        foreach (var bag in baglar)
                        {
                            kaU.Value = bag[2];
                            kaK.Value = bag[1];
                            // When there is no source row or its brand is blank, an empty string
                            // results and that link is skipped.
                            string marka = (Convert.ToString(kaynakAra.ExecuteScalar()) ?? "").Trim();
                            if (marka.Length == 0)
                                continue;
                            yzM.Value = marka;
                            yzU.Value = bag[0];
                            // The generated row is looked up under the default target name derived
                            // from the source supplier. The UPDATE writes only where the brand is
                            // NULL or blank, so brands already set are kept.
                            yzK.Value = TedarikciAdi(bag[1]);
                            yaz.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            }
            catch
            {
                // Sessiz arka plan düzeltmesi: şema yoksa/başka sebeple başarısız olursa ürün listesi yine de açılabilsin.
            }
        }

        /// <summary>
        /// Bağ tablosu varsa şemayı süreç başına bir kez <see cref="SemaHazirla"/> ile günceller.
        /// </summary>
        private static void SemaGuncelle()
        {
            // Fast path without locking once the check has run. volatile makes the flag written
            // inside the lock visible to other threads.
            if (_semaGuncel)
                return;
            lock (SemaKilidi)
            {
                // Checked again under the lock, because another thread may have finished the setup
                // while this one waited.
                if (_semaGuncel)
                    return;
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // The schema upgrade runs only when the link table already exists; a fresh
                    // database gets its tables when Kaydet calls SemaHazirla. The flag is set
                    // either way, so this check is not repeated in the process.
                    if (BagTablosuVar(conn))
                        using (var tx = conn.BeginTransaction())
                        {
                            SemaHazirla(conn, tx);
                            tx.Commit();
                        }
                }
                _semaGuncel = true;
            }
        }

        private static bool SutunVar(SQLiteConnection conn, SQLiteTransaction tx, string tablo, string sutun)
        {
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + tablo + ");", conn, tx)) // sabit tablo adı
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    if (string.Equals(Convert.ToString(rd["name"]), sutun, StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        /// <summary>
        /// Bağ ve atlama tablolarını kurar, eksik yz_tedarikci sütununu ekleyip eski
        /// kayıtlar için doldurur ve uyum tetikleyicilerini kurar. Metni değişmiş bir
        /// tetikleyici silinip yeniden oluşturulur; aynı olanlara dokunulmaz.
        /// </summary>
        public static void SemaHazirla(SQLiteConnection conn, SQLiteTransaction tx)
        {
            // Order matters: tables and indexes are created first. The column check, the backfill
            // and the triggers come after, because they all need yz_urun_baglari with its
            // yz_tedarikci column.
            foreach (string ddl in TabloKomutlari)
            {
                using (var cmd = new SQLiteCommand(ddl, conn, tx)) // DDL: SQL enjeksiyonu kapsamı dışı
                    cmd.ExecuteNonQuery();
            }
            // CREATE TABLE IF NOT EXISTS leaves an older link table without yz_tedarikci as it is,
            // so the column is added here when it is missing.
            if (!SutunVar(conn, tx, "yz_urun_baglari", "yz_tedarikci"))
            {
                using (var cmd = new SQLiteCommand("ALTER TABLE yz_urun_baglari ADD COLUMN yz_tedarikci TEXT;", conn, tx))
                    cmd.ExecuteNonQuery();
            }
            // Links without a target get the default one, source supplier plus suffix. The listing
            // joins and triggers that filter on yz_tedarikci then also match these links.
            using (var cmd = new SQLiteCommand("UPDATE yz_urun_baglari SET yz_tedarikci = kaynak_adi || @ek WHERE IFNULL(yz_tedarikci, '') = '';", conn, tx))
            {
                cmd.Parameters.AddWithValue("@ek", TedarikciEki); // eski kayıtlar için varsayılan hedef
                cmd.ExecuteNonQuery();
            }
            foreach (var td in TetikleyiciKomutlari())
            {
                string mevcut;
                // Looks up the stored SQL of a trigger with this name; null means the trigger does
                // not exist.
                using (var cmd = new SQLiteCommand("SELECT sql FROM sqlite_master WHERE type = 'trigger' AND name = @n;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@n", td.Key);
                    mevcut = cmd.ExecuteScalar() as string;
                }
                // Unchanged triggers are left alone, so repeated calls run no DDL for them.
                if (mevcut != null && BoslukSadelestir(mevcut) == BoslukSadelestir(td.Value))
                    continue;
                // A trigger whose text differs is dropped and recreated from the current
                // definition, and a missing one is simply created.
                if (mevcut != null)
                    using (var cmd = new SQLiteCommand("DROP TRIGGER IF EXISTS " + td.Key + ";", conn, tx)) // sabit tanımlayıcı
                        cmd.ExecuteNonQuery();
                using (var cmd = new SQLiteCommand(td.Value + ";", conn, tx)) // CREATE TRIGGER: enjeksiyon kapsamı dışı
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when yz_urun_baglari exists in sqlite_master. Callers use it to avoid querying a
        /// table that has never been created.
        /// </summary>
        private static bool BagTablosuVar(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'yz_urun_baglari';", conn))
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Same check for yz_uretim_atlananlar, which decides whether the listing can reference
        /// skip records.
        /// </summary>
        private static bool AtlamaTablosuVar(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'yz_uretim_atlananlar';", conn))
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>Bu kaynak üründen hedef tedarikçi için üretilmiş ve hâlâ katalogda duran ürün kodları, oluşturma sırasıyla.</summary>
        public static List<string> Turetilenler(string kaynakTedarikci, string kaynakUrunKodu, string hedef)
        {
            SemaGuncelle();
            var sonuc = new List<string>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                if (!BagTablosuVar(conn))
                    return sonuc;
                // Only links whose generated product still exists are returned. olusturma_tarihi
                // is text in yyyy-MM-dd HH:mm:ss form, so text ordering is chronological. The
                // upsert in Kaydet never rewrites this value, so an updated product keeps its
                // first position.
                using (var cmd = new SQLiteCommand(
@"
SELECT b.yz_urun_kodu FROM yz_urun_baglari b
JOIN urun_tablosu u ON u.kaynak_adi = b.yz_tedarikci AND u.urun_kodu = b.yz_urun_kodu
WHERE b.kaynak_adi = @t AND b.kaynak_urun_kodu = @k AND b.yz_tedarikci = @yz
ORDER BY b.olusturma_tarihi;", conn))
                {
                    cmd.Parameters.AddWithValue("@yz", hedef ?? "");
                    cmd.Parameters.AddWithValue("@t", kaynakTedarikci ?? "");
                    cmd.Parameters.AddWithValue("@k", kaynakUrunKodu ?? "");
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            sonuc.Add(Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture));
                }
            }
            return sonuc;
        }

        /// <summary>Üretilen ürünü kaydetmek için gerekenler. <see cref="MevcutKod"/> boşsa yeni ürün oluşturulur, doluysa o ürün güncellenir; <see cref="HedefTedarikci"/> boşsa varsayılan hedef kullanılır.</summary>
        public sealed class KayitIstegi
        {
            /// <summary>
            /// Text inputs of a save. Kaydet trims or normalises them and rejects an empty title,
            /// barcode or description.
            /// </summary>
            public string KaynakTedarikci, HedefTedarikci, KaynakUrunKodu, MevcutKod, Ad, AciklamaHtml, Marka, Barkod;
            /// <summary>Kaynak varyant barkodu → yeni ürüne yazılacak barkod; üretim ekranı her varyantı doğrulayıp doldurur.</summary>
            public Dictionary<string, string> VaryantBarkodlari = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The first ten non-blank entries at most become the new product's images, and an
            /// empty list keeps the source's images.
            /// </summary>
            public List<string> Resimler = new List<string>();
        }

        /// <summary>
        /// Validates the request and builds a product that copies price, stock, category and size
        /// fields from the source. Title, description and barcodes come from the request, and brand
        /// and images do too when given. The product is saved under the target supplier together
        /// with its links. Returns the product code: the main barcode for a new product, or
        /// MevcutKod for an update. Every validation failure throws InvalidOperationException
        /// before ManuelUrunServisi.Kaydet is called.
        /// </summary>
        public static string Kaydet(KayitIstegi k)
        {
            // Whitespace runs collapse to one space before the length check, so "Red   Mug" counts
            // 7 characters against the limit of 100.
            var baslik = Regex.Replace(k.Ad ?? "", @"\s+", " ").Trim();
            var barkod = (k.Barkod ?? "").Trim();
            if (baslik.Length == 0) throw new InvalidOperationException("Yeni ürün adı boş olamaz.");
            if (baslik.Length > 100) throw new InvalidOperationException("Yeni ürün adı en fazla 100 karakter olabilir.");
            if (barkod.Length == 0) throw new InvalidOperationException("Yeni barkod boş olamaz.");
            if (string.IsNullOrWhiteSpace(k.AciklamaHtml)) throw new InvalidOperationException("Yeni açıklama boş olamaz.");
            // A product under a derived supplier cannot be a source. This also keeps the mirroring
            // triggers from chaining from one generated product to another.
            if (TuretilmisTedarikciMi(k.KaynakTedarikci))
                throw new InvalidOperationException("Yapay zekâ ile üretilmiş bir üründen yeniden ürün üretilemez; asıl tedarikçideki üründen üretin.");
            // An empty target falls back to the default name. A given target is only trimmed and
            // must still end with the suffix.
            string yzTedarikci = string.IsNullOrWhiteSpace(k.HedefTedarikci)
                ? TedarikciAdi(k.KaynakTedarikci)
                : k.HedefTedarikci.Trim();
            if (!TuretilmisTedarikciMi(yzTedarikci))
                throw new InvalidOperationException("Hedef tedarikçinin adı \"" + TedarikciEki.Trim() + "\" ile bitmeli.");

            // The source is reloaded at save time, so the variant check below sees the source's
            // current variants.
            var kaynak = ManuelUrunServisi.Getir(k.KaynakTedarikci, k.KaynakUrunKodu);
            if (kaynak == null)
                throw new InvalidOperationException("Kaynak ürün bulunamadı; silinmiş olabilir.");

            string[] resimDizisi = null;
            // Blank entries are removed, the rest are trimmed, at most ten are kept, and the list
            // is padded with empty strings to exactly ten slots. For example, three URLs fill
            // slots 0 to 2 and leave 3 to 9 empty. With no images, resimDizisi stays null and the
            // source images are cloned instead.
            var resimler = (k.Resimler ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Take(10).ToList();
            if (resimler.Count > 0)
            {
                resimDizisi = new string[10];
                for (int i = 0; i < 10; i++)
                    resimDizisi[i] = i < resimler.Count ? resimler[i] : "";
            }

            var varyantlar = new List<ManuelUrunServisi.ManuelVaryant>();
            var varyantBaglari = new List<KeyValuePair<string, string>>();
            // Every current source variant must have a new barcode in the request, so a variant
            // added after the request was built is missing from the map and aborts the save. Map
            // keys for variants no longer present are ignored.
            foreach (var kaynakV in kaynak.Varyantlar)
            {
                string eski = (kaynakV.Barkod ?? "").Trim();
                if (!k.VaryantBarkodlari.TryGetValue(eski, out string yeni))
                    throw new InvalidOperationException("Kaynak ürünün varyantları bu pencere açıldıktan sonra değişmiş; pencereyi kapatıp yeniden açın.");
                yeni = (yeni ?? "").Trim();
                if (yeni.Length == 0)
                    throw new InvalidOperationException("Varyant " + eski + " için yeni barkod boş olamaz.");
                varyantlar.Add(new ManuelUrunServisi.ManuelVaryant
                {
                    Barkod = yeni,
                    Baslik1 = kaynakV.Baslik1,
                    Deger1 = kaynakV.Deger1,
                    Baslik2 = kaynakV.Baslik2,
                    Deger2 = kaynakV.Deger2,
                    Stok = kaynakV.Stok,
                    Fiyat = kaynakV.Fiyat,
                    // Yeni resim verilmediyse kaynak varyantın resimleri kopyalanır.
                    Resimler = resimDizisi ?? (string[])kaynakV.Resimler.Clone()
                });
                // Pairs of new and source variant barcodes, written to yz_varyant_baglari later so
                // the variant triggers can find each other's rows.
                varyantBaglari.Add(new KeyValuePair<string, string>(yeni, eski));
            }

            // Main and variant barcodes must be distinct from each other, ignoring case. For
            // example, "AB1" and "ab1" collide, and the spelling seen first is reported.
            var kullanilacaklar = new List<string> { barkod };
            kullanilacaklar.AddRange(varyantlar.Select(v => v.Barkod));
            string ayniIc = kullanilacaklar.GroupBy(b => b, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).FirstOrDefault();
            if (ayniIc != null)
                throw new InvalidOperationException("Aynı barkod birden fazla kez kullanılmış: " + ayniIc);

            // Yeni barkodlar kaynak ürünün barkod, ürün kodu ve varyant barkodlarından farklı olmalı.
            var eskiBarkodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { (kaynak.Barkod ?? "").Trim(), (kaynak.UrunKodu ?? "").Trim() };
            // Blank source values may end up in this set, but they never match, because every new
            // barcode has already been checked to be non-empty.
            foreach (var v in kaynak.Varyantlar)
                eskiBarkodlar.Add((v.Barkod ?? "").Trim());
            string ayniKaynak = kullanilacaklar.FirstOrDefault(eskiBarkodlar.Contains);
            if (ayniKaynak != null)
                throw new InvalidOperationException("Yeni barkod, kaynak ürünün barkoduyla aynı olamaz: " + ayniKaynak);

            // An empty MevcutKod means a new product whose code is its main barcode. Otherwise the
            // existing product's code is kept, even if its barcode changes.
            bool yeniUrun = string.IsNullOrWhiteSpace(k.MevcutKod);
            string kod = yeniUrun ? barkod : k.MevcutKod.Trim();

            // Checks every new barcode against the database on a separate connection before
            // saving. For an update, the product's own code is passed so that its own rows are
            // excluded; for a new product, an empty code is passed.
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                foreach (string b in kullanilacaklar)
                    if (BarkodBaskasinda(conn, b, yzTedarikci, yeniUrun ? "" : kod))
                        throw new InvalidOperationException("Bu barkod başka bir üründe kullanılıyor: " + b);
            }

            // Stock, price, market price, KdvOrani, category and size fields come from the source,
            // so price and stock start equal to the values the triggers will keep copying. The
            // brand falls back to the source brand when the request leaves it blank.
            var urun = new ManuelUrunServisi.ManuelUrun
            {
                UrunKodu = kod,
                UrunAdi = baslik,
                Marka = string.IsNullOrWhiteSpace(k.Marka) ? (kaynak.Marka ?? "").Trim() : k.Marka.Trim(),
                KategoriYolu = kaynak.KategoriYolu,
                Fiyat = kaynak.Fiyat,
                PiyasaFiyati = kaynak.PiyasaFiyati,
                Stok = kaynak.Stok,
                KdvOrani = kaynak.KdvOrani,
                Barkod = barkod,
                Desi = kaynak.Desi,
                Renk = kaynak.Renk,
                Beden = kaynak.Beden,
                En = kaynak.En,
                Boy = kaynak.Boy,
                Yukseklik = kaynak.Yukseklik,
                GarantiSuresi = kaynak.GarantiSuresi,
                GarantiTipi = kaynak.GarantiTipi,
                Aciklama = k.AciklamaHtml,
                Resimler = resimDizisi ?? (string[])kaynak.Resimler.Clone(),
                Varyantlar = varyantlar
            };
            // ManuelUrunServisi.Dogrula returns messages, and any message aborts the save with all
            // of them joined by spaces.
            var hatalar = ManuelUrunServisi.Dogrula(urun);
            if (hatalar.Count > 0)
                throw new InvalidOperationException(string.Join(" ", hatalar));

            // The callback runs its commands on the connection and transaction that
            // ManuelUrunServisi.Kaydet passes in. Schema, target supplier, links and skip cleanup
            // are therefore written on the same transaction as the product.
            ManuelUrunServisi.Kaydet(yzTedarikci, urun, true, (conn, tx) =>
            {
                // The schema is set up here so the link tables and triggers exist before the first
                // link is inserted, even on a fresh database where SemaGuncelle did nothing.
                SemaHazirla(conn, tx);
                // Hedef tedarikçi yoksa manuel bir kaynak olarak eklenir.
                using (var cmd = new SQLiteCommand(
@"
INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif)
SELECT @a, @l, 'Aktif' WHERE NOT EXISTS (SELECT 1 FROM urun_kaynaklari WHERE kaynak_adi = @a);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", yzTedarikci);
                    cmd.Parameters.AddWithValue("@l", "manuel://" + yzTedarikci);
                    cmd.ExecuteNonQuery();
                }
                // Upsert keyed by generated code: saving a product again rewrites its source and
                // target but keeps olusturma_tarihi, which Turetilenler sorts on.
                using (var cmd = new SQLiteCommand(
@"
INSERT INTO yz_urun_baglari (yz_urun_kodu, kaynak_adi, kaynak_urun_kodu, olusturma_tarihi, yz_tedarikci)
VALUES (@k, @t, @u, strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime'), @yz)
ON CONFLICT(yz_urun_kodu) DO UPDATE SET kaynak_adi = excluded.kaynak_adi, kaynak_urun_kodu = excluded.kaynak_urun_kodu, yz_tedarikci = excluded.yz_tedarikci;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@k", kod);
                    cmd.Parameters.AddWithValue("@t", k.KaynakTedarikci);
                    cmd.Parameters.AddWithValue("@u", kaynak.UrunKodu);
                    cmd.Parameters.AddWithValue("@yz", yzTedarikci);
                    cmd.ExecuteNonQuery();
                }
                // Üretilen ürün için "neden atlandı" kaydı kalmasın.
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM yz_uretim_atlananlar WHERE hedef_tedarikci = @yz AND kaynak_adi = @t AND kaynak_urun_kodu = @u;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@yz", yzTedarikci);
                    cmd.Parameters.AddWithValue("@t", k.KaynakTedarikci);
                    cmd.Parameters.AddWithValue("@u", kaynak.UrunKodu);
                    cmd.ExecuteNonQuery();
                }
                // The product's old variant links are deleted and all current pairs re-inserted,
                // so variants removed since the last save leave no mapping behind.
                using (var del = new SQLiteCommand("DELETE FROM yz_varyant_baglari WHERE yz_urun_kodu = @k;", conn, tx))
                {
                    del.Parameters.AddWithValue("@k", kod);
                    del.ExecuteNonQuery();
                }
                using (var vcmd = new SQLiteCommand(
@"
INSERT INTO yz_varyant_baglari (yz_urun_kodu, yz_varyant_barkod, kaynak_adi, kaynak_urun_kodu, kaynak_varyant_barkod)
VALUES (@k, @y, @t, @u, @kb);", conn, tx))
                {
                    vcmd.Parameters.AddWithValue("@k", kod);
                    vcmd.Parameters.AddWithValue("@t", k.KaynakTedarikci);
                    vcmd.Parameters.AddWithValue("@u", kaynak.UrunKodu);
                    // Both barcode parameters are created once, and only their values change for
                    // each variant.
                    var pY = vcmd.Parameters.Add("@y", System.Data.DbType.String);
                    var pK = vcmd.Parameters.Add("@kb", System.Data.DbType.String);
                    foreach (var vb in varyantBaglari)
                    {
                        pY.Value = vb.Key;
                        pK.Value = vb.Value;
                        vcmd.ExecuteNonQuery();
                    }
                }
            });
            return kod;
        }

        /// <summary>Barkod, kaydedilen ürün dışında bir üretilmiş ürünün barkodunda, herhangi bir ürün kodunda veya bir varyant barkodunda kullanılıyor mu.</summary>
        private static bool BarkodBaskasinda(SQLiteConnection conn, string barkod, string yzTedarikci, string kod)
        {
            // Three lookups, each excluding rows saved under this target with this code. They
            // check for the barcode as a main barcode of any derived supplier's product, as a
            // product code under any supplier, and as a variant barcode under any supplier. The
            // exclusion keeps the product's own variants from counting as conflicts on an update.
            string[] kosullar =
            {
                "SELECT 1 FROM urun_tablosu WHERE kaynak_adi IN (SELECT kaynak_adi FROM urun_kaynaklari WHERE kaynak_adi LIKE '% - Yapay Zeka') AND barkod = @b AND NOT (kaynak_adi = @yz AND urun_kodu = @k) LIMIT 1;",
                "SELECT 1 FROM urun_tablosu WHERE urun_kodu = @b AND NOT (kaynak_adi = @yz AND urun_kodu = @k) LIMIT 1;",
                "SELECT 1 FROM urun_varyantlari WHERE varyant_barkod = @b AND NOT (kaynak_adi = @yz AND urun_kodu = @k) LIMIT 1;"
            };
            // Each query uses LIMIT 1 with ExecuteScalar, so a non-null result means a match, and
            // the first match returns true without running the remaining queries.
            foreach (string sql in kosullar)
            {
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@yz", yzTedarikci);
                    cmd.Parameters.AddWithValue("@b", barkod);
                    cmd.Parameters.AddWithValue("@k", kod);
                    if (cmd.ExecuteScalar() != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Yapay zekâya gönderilecek açıklama girdisi - HTML etiketleri çıkarılır, liste öğeleri
        /// madde imlerine, bloklar satır sonlarına dönüştürülür.
        /// </summary>
        public static string DuzMetin(string html)
        {
            // Null or whitespace-only input gives an empty string.
            if (string.IsNullOrWhiteSpace(html))
                return "";
            // Line breaks and closing block tags become newlines first, so paragraph and list
            // structure survive the general tag removal below.
            string s = Regex.Replace(html, @"<\s*(br|/p|/li|/div|/h[1-6]|/tr)\s*/?\s*>", "\n",
                RegexOptions.IgnoreCase);
            // Opening li tags become bullets. For example, "<p>A</p><ul><li>B</li></ul>" ends up,
            // after the steps below, as "A" and "• B" on two lines.
            s = Regex.Replace(s, @"<\s*li[^>]*>", "• ", RegexOptions.IgnoreCase);
            // Any remaining tag becomes a space, so words from adjacent elements do not run
            // together.
            s = Regex.Replace(s, @"<[^>]+>", " ");
            // Decoding runs after tags are removed, so an encoded "&lt;b&gt;" stays as text
            // instead of being stripped as a tag.
            s = WebUtility.HtmlDecode(s);
            // Spaces, tabs and no-break spaces, including those produced by decoding &nbsp;,
            // collapse to one space.
            s = Regex.Replace(s, @"[ \t\u00A0]+", " ");
            // Spaces around newlines are removed, and the next step shrinks three or more newlines
            // to one blank line.
            s = Regex.Replace(s, @" *\n *", "\n");
            s = Regex.Replace(s, @"\n{3,}", "\n\n");
            // Outer whitespace is trimmed, and newlines are converted to the platform line ending.
            return s.Trim().Replace("\n", Environment.NewLine);
        }
    }
}
