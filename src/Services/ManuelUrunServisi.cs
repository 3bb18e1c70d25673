/*
 * Manages products for suppliers marked as manual. These products are kept in the SQLite tables
 * urun_tablosu and urun_varyantlari rather than being fetched from the web. Supplier creation,
 * listing, loading, validation, saving and deleting each open their own connection to the same
 * database file. Every save goes through UrunYaz, which upserts the product row and then its
 * variants, keyed by barcode, inside a transaction supplied by the caller. Excel import groups
 * rows by product code, applies the same Dogrula rules the form uses, and writes every valid
 * product in one transaction. Export and the sample workbook use the same headers the import looks
 * up, and Sayi is the shared parser for number text coming from the form, the database and Excel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Manuel Ürünler: kaynak linki "manuel://" ile başlayan tedarikçilere
    /// internetten ürün çekilmez; ürünler bu ekrandan veya Excel'le girilir
    /// ve urun_tablosu / urun_varyantlari tablolarına yazılır.
    /// Ekstra ürün alanları: açıklama, desi, marka, 10 resim, varyantlar;
    /// piyasa_fiyati (üstü çizili fiyat) boşsa fiyat ile aynı yazılır.
    /// </summary>
    public static class ManuelUrunServisi
    {
        /// <summary>
        /// Prefix that marks a supplier as manual. TedarikciOlustur stores it followed by the
        /// cleaned name as kaynak_linki, and both the LIKE pattern in ManuelTedarikciler and
        /// ManuelMi match on it, so all three must stay in step.
        /// </summary>
        public const string LinkOnEki = "manuel://";

        /// <summary>
        /// All numbers and timestamps are formatted with the invariant culture, so stored text
        /// always uses '.' as the decimal separator whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Every method opens a fresh connection from this string. The file name is relative, so it
        /// is resolved from the process's working directory. WAL mode plus the busy timeout lets a
        /// reader and a writer share the file and makes a locked database wait before an error is
        /// raised.
        /// </summary>
        private const string Baglanti =
            "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        public static bool ManuelMi(string kaynakLinki) =>
            (kaynakLinki ?? "").Trim().StartsWith(LinkOnEki, StringComparison.OrdinalIgnoreCase);

        // ---------------- Tedarikçi işlemleri ----------------

        public static List<string> ManuelTedarikciler()
        {
            var liste = new List<string>();
            using var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            // SQLite's LIKE ignores ASCII case by default, which keeps this list consistent with
            // the case-insensitive check in ManuelMi; names come back sorted alphabetically.
            using var cmd = new SQLiteCommand(
                "SELECT kaynak_adi FROM urun_kaynaklari WHERE kaynak_linki LIKE 'manuel://%' ORDER BY kaynak_adi;", conn);
            using var r = cmd.ExecuteReader();
            while (r.Read()) liste.Add(r.GetValue(0).ToString());
            return liste;
        }

        /// <summary>Hata mesajı dönerse oluşturulamadı demektir; null dönerse başarılı.</summary>
        public static string TedarikciOlustur(string ad)
        {
            // Runs of whitespace collapse to one space before the checks, so "  Ana   Depo "
            // becomes "Ana Depo", and the 100-character limit applies to that cleaned form.
            string temiz = Regex.Replace((ad ?? "").Trim(), @"\s+", " ");
            if (temiz.Length == 0) return "Tedarikçi adı boş olamaz.";
            if (temiz.Length > 100) return "Tedarikçi adı en fazla 100 karakter olabilir.";

            using var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            // The duplicate check walks every supplier, manual or web, comparing trimmed names
            // with current-culture case folding. A new manual supplier therefore cannot reuse any
            // existing supplier's name, and the message quotes the existing spelling.
            using (var kontrol = new SQLiteCommand("SELECT kaynak_adi FROM urun_kaynaklari;", conn))
            using (var okuyucu = kontrol.ExecuteReader())
                while (okuyucu.Read())
                    if (string.Equals(okuyucu.GetValue(0).ToString().Trim(), temiz, StringComparison.CurrentCultureIgnoreCase))
                        return "Bu adla bir tedarikçi zaten var: " + okuyucu.GetValue(0);

            // The link is the prefix plus the cleaned name, which is what makes ManuelTedarikciler
            // and ManuelMi recognise the supplier afterwards. The row starts as 'Aktif', and
            // returning null signals success to the caller.
            using var cmd = new SQLiteCommand(
                "INSERT INTO urun_kaynaklari (kaynak_adi, kaynak_linki, aktif_pasif) VALUES (@a, @l, 'Aktif');", conn);
            cmd.Parameters.AddWithValue("@a", temiz);
            cmd.Parameters.AddWithValue("@l", LinkOnEki + temiz);
            cmd.ExecuteNonQuery();
            return null;
        }

        public static DataTable UrunleriListele(string tedarikci, string arama)
        {
            var dt = new DataTable();
            // A blank search leaves the filter clause out of the SQL entirely. Otherwise the
            // single @f parameter, wrapped in %, is matched against code, name, barcode and brand,
            // e.g. "tis" finds "Pamuklu Basic Tişört" through its name.
            string f = (arama ?? "").Trim();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // Column aliases become the grid captions. Varyant is a correlated count of
                // variant rows with the same supplier and code, and rows are ordered by urun_id
                // descending so the newest products come first.
                using var cmd = new SQLiteCommand(@"
SELECT u.urun_kodu AS ""Ürün Kodu"", u.urun_adi AS ""Ürün Adı"", u.marka AS ""Marka"",
       u.kategori_yolu AS ""Kategori Yolu"", u.fiyat AS ""Fiyat"", u.piyasa_fiyati AS ""Piyasa Fiyatı"",
       u.stok AS ""Stok"", u.kdv_orani AS ""KDV"", u.barkod AS ""Barkod"",
       (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.kaynak_adi = u.kaynak_adi AND v.urun_kodu = u.urun_kodu) AS ""Varyant"",
       u.guncellenme_tarihi AS ""Güncelleme""
FROM urun_tablosu u
WHERE u.kaynak_adi = @t" + (f.Length > 0 ? @" AND (u.urun_kodu LIKE @f OR u.urun_adi LIKE @f OR u.barkod LIKE @f OR u.marka LIKE @f)" : "") + @"
ORDER BY u.urun_id DESC;", conn);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                if (f.Length > 0) cmd.Parameters.AddWithValue("@f", "%" + f + "%");
                using var r = cmd.ExecuteReader();
                // Columns are built from the reader so the aliases survive. Only Varyant is typed
                // as long; price, stock and every other value is kept as invariant-culture text.
                for (int i = 0; i < r.FieldCount; i++)
                    dt.Columns.Add(r.GetName(i), r.GetName(i) == "Varyant" ? typeof(long) : typeof(string));
                while (r.Read())
                {
                    var sat = dt.NewRow();
                    // NULL database values are skipped, which leaves DBNull in that cell of the
                    // DataTable row.
                    for (int i = 0; i < r.FieldCount; i++)
                        if (!r.IsDBNull(i)) sat[i] = dt.Columns[i].DataType == typeof(long)
                            ? (object)Convert.ToInt64(r.GetValue(i), Inv) : Convert.ToString(r.GetValue(i), Inv);
                    dt.Rows.Add(sat);
                }
            }
            return dt;
        }

        // ---------------- Form modeli ----------------

        public sealed class ManuelUrun
        {
            /// <summary>
            /// Text fields default to empty instead of null, so the save code can call Trim on
            /// UrunKodu and UrunAdi without a null check.
            /// </summary>
            public string UrunKodu = "", UrunAdi = "", Marka = "", KategoriYolu = "";
            /// <summary>
            /// Fiyat holds the VAT-inclusive selling price, while PiyasaFiyati is the
            /// struck-through list price; a null PiyasaFiyati is saved equal to Fiyat.
            /// </summary>
            public decimal Fiyat;            // KDV dahil satış fiyatı
            public decimal? PiyasaFiyati;    // üstü çizili liste fiyatı (boşsa Fiyat)
            /// <summary>
            /// Ten fixed slots map to resim_1..resim_10. Slots left null are written as empty text.
            /// </summary>
            public string[] Resimler = new string[10];
            public int Stok;
            /// <summary>
            /// The defaults of "20" for VAT and "1" for desi are the same fallbacks that UrunYaz
            /// and the Excel reader apply to blank values.
            /// </summary>
            public string KdvOrani = "20", Barkod = "", Desi = "1", Renk = "", Beden = "";
            public string En = "", Boy = "", Yukseklik = "", GarantiSuresi = "", GarantiTipi = "", Aciklama = "";
            /// <summary>
            /// When this list is non-empty, UrunYaz replaces Stok with the sum of the variant
            /// stocks.
            /// </summary>
            public List<ManuelVaryant> Varyantlar = new List<ManuelVaryant>();
        }

        /// <summary>
        /// A product option row. Barkod identifies the variant within its product, and the
        /// Baslik/Deger pairs hold an option name and value such as Beden / M.
        /// </summary>
        public sealed class ManuelVaryant
        {
            public string Barkod = "";
            public string Baslik1 = "", Deger1 = "", Baslik2 = "", Deger2 = "";
            public int Stok;
            public decimal Fiyat;
            /// <summary>
            /// Ten image slots that map to varyant_resim_1..varyant_resim_10.
            /// </summary>
            public string[] Resimler = new string[10];
        }

        // ---------------- Oku ----------------

        public static ManuelUrun Getir(string tedarikci, string urunKodu)
        {
            // Rebuilds the form model from the stored text. Metin turns NULL into "" and Sayi
            // parses numbers; an empty or unparsable fiyat becomes 0 while piyasa_fiyati stays
            // null. Stock is cast from decimal to int, which truncates, so "12.7" loads as 12.
            using var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            ManuelUrun u = null;
            using (var cmd = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @k LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@k", urunKodu);
                using var r = cmd.ExecuteReader();
                // The method returns before the variant query, so when no product row exists the
                // result is null even if variant rows with that code remain.
                if (!r.Read()) return null;
                u = new ManuelUrun
                {
                    UrunKodu = Metin(r["urun_kodu"]), UrunAdi = Metin(r["urun_adi"]), Marka = Metin(r["marka"]),
                    KategoriYolu = Metin(r["kategori_yolu"]), Fiyat = Sayi(Metin(r["fiyat"])) ?? 0,
                    PiyasaFiyati = Sayi(Metin(r["piyasa_fiyati"])), Stok = (int)(Sayi(Metin(r["stok"])) ?? 0),
                    KdvOrani = Metin(r["kdv_orani"]), Barkod = Metin(r["barkod"]), Desi = Metin(r["desi"]),
                    Renk = Metin(r["renk"]), Beden = Metin(r["beden"]), En = Metin(r["en"]), Boy = Metin(r["boy"]),
                    Yukseklik = Metin(r["yukseklik"]), GarantiSuresi = Metin(r["garanti_suresi"]), GarantiTipi = Metin(r["garanti_tipi"]),
                    Aciklama = Metin(r["aciklama"])
                };
                // Reading by column name requires all ten resim_N columns to exist in
                // urun_tablosu; indexing a missing name throws.
                for (int i = 0; i < 10; i++) u.Resimler[i] = Metin(r["resim_" + (i + 1)]);
            }
            // Variants load in insertion order by urun_varyant_id, and that is the order
            // ExceleAktar writes them.
            using (var cmd = new SQLiteCommand(
                "SELECT * FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @k ORDER BY urun_varyant_id;", conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@k", urunKodu);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var v = new ManuelVaryant
                    {
                        Barkod = Metin(r["varyant_barkod"]), Baslik1 = Metin(r["varyant_basligi_1"]), Deger1 = Metin(r["varyant_degeri_1"]),
                        Baslik2 = Metin(r["varyant_basligi_2"]), Deger2 = Metin(r["varyant_degeri_2"]),
                        Stok = (int)(Sayi(Metin(r["varyant_stok"])) ?? 0), Fiyat = Sayi(Metin(r["varyant_fiyat"])) ?? 0
                    };
                    for (int i = 0; i < 10; i++) v.Resimler[i] = Metin(r["varyant_resim_" + (i + 1)]);
                    u.Varyantlar.Add(v);
                }
            }
            return u;
        }

        // ---------------- Doğrula / kaydet ----------------

        /// <summary>Boş liste dönerse kayda hazır; aksi halde uyarı metinleri.</summary>
        public static List<string> Dogrula(ManuelUrun u)
        {
            // Collects every problem rather than stopping at the first one. A blank VAT passes
            // because UrunYaz later stores 20. A comma is accepted as the decimal separator, so
            // "8,5" passes as 8.5, while "120" or "abc" fails.
            var h = new List<string>();
            if (string.IsNullOrWhiteSpace(u.UrunKodu)) h.Add("Ürün kodu boş olamaz.");
            if (string.IsNullOrWhiteSpace(u.UrunAdi)) h.Add("Ürün adı boş olamaz.");
            if (u.Fiyat <= 0) h.Add("Fiyat sıfırdan büyük olmalı.");
            if (u.Stok < 0) h.Add("Stok negatif olamaz.");
            if (!string.IsNullOrWhiteSpace(u.KdvOrani) && (!decimal.TryParse(u.KdvOrani.Replace(',', '.'),
                NumberStyles.Number, Inv, out var kdv) || kdv < 0 || kdv > 100))
                h.Add("KDV oranı 0 ile 100 arasında bir sayı olmalı.");
            // Barcodes are compared after trimming and ignoring case. A blank barcode is reported
            // but never added to the set, so two blank variants produce two "empty" messages and
            // no duplicate message.
            var barkodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < u.Varyantlar.Count; i++)
            {
                var v = u.Varyantlar[i];
                // The label prefixes each message, e.g. "Varyant 2 (TSH-200-M-BYZ): fiyat sıfırdan
                // büyük olmalı."
                string etiket = "Varyant " + (i + 1) + (string.IsNullOrWhiteSpace(v.Barkod) ? "" : " (" + v.Barkod + ")");
                if (string.IsNullOrWhiteSpace(v.Barkod)) h.Add(etiket + ": barkod boş olamaz.");
                else if (!barkodlar.Add(v.Barkod.Trim())) h.Add(etiket + ": aynı barkod birden fazla kez girilmiş.");
                if (string.IsNullOrWhiteSpace(v.Baslik1) || string.IsNullOrWhiteSpace(v.Deger1))
                    h.Add(etiket + ": 1. varyant başlığı ve değeri boş olamaz (örn. Beden / M).");
                // Comparing the two blank checks flags the case where exactly one of the second
                // title or value is filled; both empty or both filled pass.
                if (string.IsNullOrWhiteSpace(v.Baslik2) != string.IsNullOrWhiteSpace(v.Deger2))
                    h.Add(etiket + ": 2. varyantın başlığı ve değeri birlikte girilmeli.");
                if (v.Fiyat <= 0) h.Add(etiket + ": fiyat sıfırdan büyük olmalı.");
                if (v.Stok < 0) h.Add(etiket + ": stok negatif olamaz.");
            }
            return h;
        }

        /// <summary>Kayıtlı üründe, yeni varyant listesinde OLMAYAN barkodlar (kaydedince silinecekler).</summary>
        public static List<string> SilinecekVaryantlar(string tedarikci, ManuelUrun u)
        {
            // Lets the caller warn about deletions before saving. If the product has never been
            // saved, nothing can be deleted. Barcodes are matched after trimming and ignoring
            // case, and the returned entries keep the stored spelling.
            var mevcut = Getir(tedarikci, u.UrunKodu);
            if (mevcut == null) return new List<string>();
            var yeni = new HashSet<string>(u.Varyantlar.Select(v => v.Barkod.Trim()), StringComparer.OrdinalIgnoreCase);
            return mevcut.Varyantlar.Where(v => !yeni.Contains(v.Barkod.Trim())).Select(v => v.Barkod).ToList();
        }

        /// <summary>
        /// Convenience overload for saves that need no extra work inside the transaction.
        /// </summary>
        public static void Kaydet(string tedarikci, ManuelUrun u, bool eksikVaryantlariSil) =>
            Kaydet(tedarikci, u, eksikVaryantlariSil, null);

        /// <summary>ayniIslemde verilirse ürünle aynı işlem (transaction) içinde çalıştırılır;
        /// böylece yarıda kesilirse hiçbiri yazılmaz.</summary>
        public static void Kaydet(string tedarikci, ManuelUrun u, bool eksikVaryantlariSil,
            Action<SQLiteConnection, SQLiteTransaction> ayniIslemde)
        {
            // The product write, the optional callback and the commit run in that order on one
            // transaction. If UrunYaz or the callback throws, disposing the uncommitted
            // transaction rolls it back, so neither the product nor the callback's changes are
            // stored.
            using var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            using var tx = conn.BeginTransaction();
            UrunYaz(conn, tx, tedarikci, u, eksikVaryantlariSil, out _, out _);
            ayniIslemde?.Invoke(conn, tx);
            tx.Commit();
            // The supplier's cache in UrunAdiKelimeKurali is cleared only after a successful
            // commit, never for a rolled-back save.
            UrunAdiKelimeKurali.BilgiOnbelleginiBosalt(tedarikci);
        }

        // ---------------- Sil ----------------

        /// <summary>Seçilen ürünleri (varyantlarıyla birlikte) veritabanından kalıcı olarak siler.</summary>
        public static int Sil(string tedarikci, IEnumerable<string> urunKodlari)
        {
            // Variants are deleted before their product row for each code, all inside one
            // transaction. The returned count covers product rows only, so unknown codes, or codes
            // that had only variant rows, add 0. An empty code list commits nothing and returns 0.
            int sayi = 0;
            using var conn = new SQLiteConnection(Baglanti);
            conn.Open();
            using var tx = conn.BeginTransaction();
            using (var v = new SQLiteCommand(
                "DELETE FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @k;", conn, tx))
            using (var u = new SQLiteCommand(
                "DELETE FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @k;", conn, tx))
            {
                v.Parameters.AddWithValue("@t", tedarikci);
                u.Parameters.AddWithValue("@t", tedarikci);
                // Each @k parameter is created once, and only its Value changes per code, so the
                // two commands are reused on every loop pass.
                var pk = v.Parameters.Add("@k", DbType.String);
                var pu = u.Parameters.Add("@k", DbType.String);
                foreach (var kod in urunKodlari)
                {
                    pk.Value = kod;
                    v.ExecuteNonQuery();
                    pu.Value = kod;
                    sayi += u.ExecuteNonQuery();
                }
            }
            tx.Commit();
            return sayi;
        }

        // ---------------- Kaydetme çekirdeği ----------------

        static bool UrunYaz(SQLiteConnection conn, SQLiteTransaction tx, string tedarikci, ManuelUrun u,
            bool eksikVaryantlariSil, out int varyantEklenen, out int varyantGuncellenen)
        {
            // Returns true when the product row already existed and was updated, and false when it
            // was inserted; ExceldenYukle counts these. One local timestamp in a fixed format is
            // stamped on the product and on every variant written in this call.
            varyantEklenen = varyantGuncellenen = 0;
            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
            // The code is trimmed, so " ABC" and "ABC" address the same row. For a variant product
            // the caller's Stok is then overwritten: stocks of 10, -3 and 15 give 25, because
            // negative values count as zero.
            string kod = u.UrunKodu.Trim();

            // Varyantlı üründe stok OTOMATİK: varyant stoklarının toplamı.
            if (u.Varyantlar.Count > 0)
                u.Stok = u.Varyantlar.Sum(v => Math.Max(0, v.Stok));

            // Chooses between UPDATE and INSERT. The check runs inside tx, so it sees rows written
            // earlier in the same transaction.
            bool varMi;
            using (var c = new SQLiteCommand(
                "SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @k;", conn, tx))
            {
                c.Parameters.AddWithValue("@t", tedarikci);
                c.Parameters.AddWithValue("@k", kod);
                varMi = Convert.ToInt64(c.ExecuteScalar()) > 0;
            }

            // A single field list drives both statements. UPDATE becomes "kdv_orani = @kdv_orani,
            // ...", and INSERT puts kaynak_adi and urun_kodu in front. Every name needs a matching
            // @ parameter below, and an update never changes the supplier or the code.
            string[] alanlar = {"kdv_orani", "urun_adi", "aciklama", "kategori_yolu", "fiyat", "stok",
                "resim_1", "resim_2", "resim_3", "resim_4", "resim_5", "resim_6", "resim_7", "resim_8", "resim_9", "resim_10",
                "piyasa_fiyati", "barkod", "desi", "renk", "beden", "en", "boy", "yukseklik", "garanti_suresi", "garanti_tipi",
                "guncellenme_tarihi", "marka"};

            using (var cmd = new SQLiteCommand(varMi
                ? "UPDATE urun_tablosu SET " + string.Join(", ", alanlar.Select(a => a + " = @" + a)) +
                  " WHERE kaynak_adi = @kaynak_adi AND urun_kodu = @urun_kodu;"
                : "INSERT INTO urun_tablosu (kaynak_adi, urun_kodu, " + string.Join(", ", alanlar) +
                  ") VALUES (@kaynak_adi, @urun_kodu, " + string.Join(", ", alanlar.Select(a => "@" + a)) + ");", conn, tx))
            {
                cmd.Parameters.AddWithValue("@kaynak_adi", tedarikci);
                cmd.Parameters.AddWithValue("@urun_kodu", kod);
                // A blank VAT becomes "20", and a comma becomes a dot, so "8,5" is stored as
                // "8.5".
                cmd.Parameters.AddWithValue("@kdv_orani", BosIse(u.KdvOrani, "20").Replace(',', '.'));
                cmd.Parameters.AddWithValue("@urun_adi", u.UrunAdi.Trim());
                // The description is the only text stored untrimmed, which keeps its line breaks
                // and edge whitespace.
                cmd.Parameters.AddWithValue("@aciklama", u.Aciklama ?? "");
                cmd.Parameters.AddWithValue("@kategori_yolu", KategoriTemizle(u.KategoriYolu));
                // Prices are stored as two-decimal text, e.g. 249.9m becomes "249.90". Stock is
                // clamped at zero.
                cmd.Parameters.AddWithValue("@fiyat", u.Fiyat.ToString("0.00", Inv));
                cmd.Parameters.AddWithValue("@stok", Math.Max(0, u.Stok).ToString(Inv));
                for (int i = 0; i < 10; i++) cmd.Parameters.AddWithValue("@resim_" + (i + 1), (u.Resimler[i] ?? "").Trim());
                // A missing list price is stored equal to the price: Fiyat 120.50 with no
                // PiyasaFiyati writes "120.50" to both columns.
                cmd.Parameters.AddWithValue("@piyasa_fiyati", (u.PiyasaFiyati ?? u.Fiyat).ToString("0.00", Inv));
                // A blank product barcode falls back to the trimmed product code.
                cmd.Parameters.AddWithValue("@barkod", BosIse(u.Barkod, kod));
                cmd.Parameters.AddWithValue("@desi", BosIse(u.Desi, "1").Replace(',', '.'));
                cmd.Parameters.AddWithValue("@renk", (u.Renk ?? "").Trim());
                cmd.Parameters.AddWithValue("@beden", (u.Beden ?? "").Trim());
                cmd.Parameters.AddWithValue("@en", (u.En ?? "").Trim());
                cmd.Parameters.AddWithValue("@boy", (u.Boy ?? "").Trim());
                cmd.Parameters.AddWithValue("@yukseklik", (u.Yukseklik ?? "").Trim());
                cmd.Parameters.AddWithValue("@garanti_suresi", (u.GarantiSuresi ?? "").Trim());
                cmd.Parameters.AddWithValue("@garanti_tipi", (u.GarantiTipi ?? "").Trim());
                cmd.Parameters.AddWithValue("@guncellenme_tarihi", zaman);
                cmd.Parameters.AddWithValue("@marka", (u.Marka ?? "").Trim());
                cmd.ExecuteNonQuery();
            }

            // Varyantlar: barkod anahtarıyla ekle/güncelle
            var mevcut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The barcodes already stored for this product are read once, before any variant is
            // written. This set decides update versus insert for each variant, and it is reused
            // later as the only source of deletion candidates.
            using (var c = new SQLiteCommand(
                "SELECT varyant_barkod FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @k;", conn, tx))
            {
                c.Parameters.AddWithValue("@t", tedarikci);
                c.Parameters.AddWithValue("@k", kod);
                using var r = c.ExecuteReader();
                while (r.Read()) mevcut.Add(r.GetValue(0).ToString());
            }
            // The cleaned category path is copied onto every variant row written, so variants
            // follow the product's path on each save.
            string kategori = KategoriTemizle(u.KategoriYolu);
            foreach (var v in u.Varyantlar)
            {
                // Dogrula requires each barcode to be non-blank and unique within the list, and
                // the trimmed barcode is the key matched against the stored ones.
                string vb = v.Barkod.Trim();
                bool varyantMevcut = mevcut.Contains(vb);
                using (var cmd = new SQLiteCommand(varyantMevcut
                    ? @"UPDATE urun_varyantlari SET varyant_basligi_1 = @b1, varyant_degeri_1 = @d1, varyant_basligi_2 = @b2,
                        varyant_degeri_2 = @d2, varyant_stok = @s, varyant_fiyat = @f,
                        varyant_resim_1 = @r1, varyant_resim_2 = @r2, varyant_resim_3 = @r3, varyant_resim_4 = @r4, varyant_resim_5 = @r5,
                        varyant_resim_6 = @r6, varyant_resim_7 = @r7, varyant_resim_8 = @r8, varyant_resim_9 = @r9, varyant_resim_10 = @r10,
                        guncellenme_tarihi = @z, kategori_yolu = @kat
                        WHERE kaynak_adi = @t AND urun_kodu = @k AND varyant_barkod = @vb;"
                    : @"INSERT INTO urun_varyantlari (urun_kodu, kaynak_adi, varyant_basligi_1, varyant_degeri_1, varyant_basligi_2,
                        varyant_degeri_2, varyant_stok, varyant_barkod, varyant_fiyat,
                        varyant_resim_1, varyant_resim_2, varyant_resim_3, varyant_resim_4, varyant_resim_5,
                        varyant_resim_6, varyant_resim_7, varyant_resim_8, varyant_resim_9, varyant_resim_10,
                        guncellenme_tarihi, kategori_yolu)
                        VALUES (@k, @t, @b1, @d1, @b2, @d2, @s, @vb, @f, @r1, @r2, @r3, @r4, @r5, @r6, @r7, @r8, @r9, @r10, @z, @kat);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@k", kod);
                    cmd.Parameters.AddWithValue("@vb", vb);
                    cmd.Parameters.AddWithValue("@b1", v.Baslik1.Trim());
                    cmd.Parameters.AddWithValue("@d1", v.Deger1.Trim());
                    cmd.Parameters.AddWithValue("@b2", (v.Baslik2 ?? "").Trim());
                    cmd.Parameters.AddWithValue("@d2", (v.Deger2 ?? "").Trim());
                    // Variant stock is clamped at zero and the price is stored as two-decimal
                    // invariant text, the same way as the product.
                    cmd.Parameters.AddWithValue("@s", Math.Max(0, v.Stok).ToString(Inv));
                    cmd.Parameters.AddWithValue("@f", v.Fiyat.ToString("0.00", Inv));
                    for (int i = 0; i < 10; i++) cmd.Parameters.AddWithValue("@r" + (i + 1), (v.Resimler[i] ?? "").Trim());
                    cmd.Parameters.AddWithValue("@z", zaman);
                    cmd.Parameters.AddWithValue("@kat", kategori);
                    cmd.ExecuteNonQuery();
                }
                // These counters feed the variant totals in the Excel import report.
                if (varyantMevcut) varyantGuncellenen++; else varyantEklenen++;
            }
            // Runs after the upserts and uses the barcodes read before this save, so newly
            // inserted variants are never candidates. With stored A, B, C and a new list B, D,
            // rows A and C are deleted. The Excel import always passes false here.
            if (eksikVaryantlariSil)
            {
                var yeni = new HashSet<string>(u.Varyantlar.Select(v => v.Barkod.Trim()), StringComparer.OrdinalIgnoreCase);
                using var cmd = new SQLiteCommand(
                    "DELETE FROM urun_varyantlari WHERE kaynak_adi = @t AND urun_kodu = @k AND varyant_barkod = @vb;", conn, tx);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@k", kod);
                var p = cmd.Parameters.Add("@vb", DbType.String);
                foreach (var b in mevcut.Where(b => !yeni.Contains(b)))
                {
                    p.Value = b;
                    cmd.ExecuteNonQuery();
                }
            }
            // True means the product already existed, so the caller counts an update; false means
            // an insert.
            return varMi;
        }

        // ---------------- Excel ----------------

        static readonly string[] UrunSutunlari = {"Ürün Kodu*", "Ürün Adı*", "Marka", "Kategori Yolu", "Fiyat*", "Piyasa Fiyatı", "Stok*",
            "KDV Oranı", "Barkod", "Desi", "Renk", "Beden", "En", "Boy", "Yükseklik", "Garanti Süresi", "Garanti Tipi", "Açıklama",
            "Resim 1", "Resim 2", "Resim 3", "Resim 4", "Resim 5", "Resim 6", "Resim 7", "Resim 8", "Resim 9", "Resim 10"};

        /// <summary>
        /// Column order in these two arrays is the sheet layout. UrunHucreleri and VaryantHucreleri
        /// write cells by position in this order, while the import locates columns by header text
        /// with '*' removed.
        /// </summary>
        static readonly string[] VaryantSutunlari = {"Varyant Barkod", "Varyant Başlık 1", "Varyant Değer 1", "Varyant Başlık 2", "Varyant Değer 2",
            "Varyant Stok", "Varyant Fiyat", "Varyant Resim 1", "Varyant Resim 2", "Varyant Resim 3", "Varyant Resim 4", "Varyant Resim 5",
            "Varyant Resim 6", "Varyant Resim 7", "Varyant Resim 8", "Varyant Resim 9", "Varyant Resim 10"};

        /// <summary>
        /// The full header row: 28 product columns (18 fields plus 10 images) followed by 17
        /// variant columns, 45 in all.
        /// </summary>
        static string[] TumSutunlar() => UrunSutunlari.Concat(VaryantSutunlari).ToArray();

        /// <summary>
        /// Writes a sample workbook with one plain product and one product spread over three rows
        /// that share a code, one row per variant. Each array maps by position onto TumSutunlar,
        /// and shorter arrays simply leave the trailing columns blank. The variant product leaves
        /// Stok empty because the import and UrunYaz derive it from the variants.
        /// </summary>
        public static void OrnekExcelOlustur(string yol)
        {
            using var paket = new ExcelPackage();
            var ws = UrunSayfasiHazirla(paket);
            object[][] ornek =
            {
                new object[] {"KTP-1001", "Küçük Prens", "Can Yayınları", "Kitap>Çocuk Kitapları", 120.50m, 145m, 25, "0", "9789750724794",
                    "1", "", "", "", "", "", "", "", "Antoine de Saint-Exupéry'nin klasik eseri.",
                    "https://www.ornek.com/resim/kucuk-prens-1.jpg", "https://www.ornek.com/resim/kucuk-prens-2.jpg"},
                new object[] {"TSH-200", "Pamuklu Basic Tişört", "Örnek Marka", "Giyim>Erkek>Tişört", 249.90m, 299.90m, "", "20", "",
                    "1", "", "", "", "", "", "24", "Üretici garantisi", "%100 pamuk, bisiklet yaka.",
                    "https://www.ornek.com/resim/tisort-1.jpg", "",
                    "", "", "", "", "", "", "", "",
                    "TSH-200-S-BYZ", "Beden", "S", "Renk", "Beyaz", 10, 249.90m, "https://www.ornek.com/resim/tisort-beyaz.jpg"},
                new object[] {"TSH-200", "", "", "", "", "", "", "", "",
                    "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                    "TSH-200-M-BYZ", "Beden", "M", "Renk", "Beyaz", 15, 249.90m, "https://www.ornek.com/resim/tisort-beyaz.jpg"},
                new object[] {"TSH-200", "", "", "", "", "", "", "", "",
                    "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                    "TSH-200-L-SYH", "Beden", "L", "Renk", "Siyah", 8, 259.90m, "https://www.ornek.com/resim/tisort-siyah.jpg"}
            };
            // Array index c maps to column c+1, and row r maps to sheet row r+2, under the header.
            // Nulls and empty strings are skipped so those cells stay truly empty.
            for (int r = 0; r < ornek.Length; r++)
                for (int c = 0; c < ornek[r].Length; c++)
                    if (ornek[r][c] != null && !(ornek[r][c] is string s0 && s0.Length == 0))
                        ws.Cells[r + 2, c + 1].Value = ornek[r][c];
            // The notes sheet is added after "Ürünler", so the product sheet stays first, which
            // ExceldenYukle relies on when it falls back to the first sheet.
            AciklamaSayfasi(paket);
            // Column widths are fitted over the header and sample rows, with each width kept
            // between 10 and 45.
            ws.Cells[1, 1, ornek.Length + 1, TumSutunlar().Length].AutoFitColumns(10, 45);
            paket.SaveAs(new FileInfo(yol));
        }

        /// <summary>Seçili tedarikçideki tüm ürünleri (varyantlarıyla) Excel'e yazar.</summary>
        public static int ExceleAktar(string tedarikci, string yol)
        {
            // Codes are collected first and the connection is closed before each product is
            // reloaded with Getir. A code whose product is gone by then is skipped but still
            // counted in the returned total.
            var kodlar = new List<string>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using var cmd = new SQLiteCommand(
                    "SELECT urun_kodu FROM urun_tablosu WHERE kaynak_adi = @t ORDER BY urun_id;", conn);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                using var r = cmd.ExecuteReader();
                while (r.Read()) kodlar.Add(r.GetValue(0).ToString());
            }
            using var paket = new ExcelPackage();
            var ws = UrunSayfasiHazirla(paket);
            {
                // Row 1 holds the headers. A product without variants takes one row. A variant
                // product puts its first variant on the product row and each later variant on its
                // own row, which is exactly the grouped shape ExceldenYukle reads back.
                int r = 2;
                foreach (var kod in kodlar)
                {
                    var u = Getir(tedarikci, kod);
                    if (u == null) continue;
                    UrunHucreleri(ws, r, u);
                    if (u.Varyantlar.Count == 0) { r++; continue; }
                    for (int i = 0; i < u.Varyantlar.Count; i++)
                    {
                        // Later variant rows repeat only the code in column 1, so the importer
                        // attaches them to the same product.
                        if (i > 0) ws.Cells[r, 1].Value = u.UrunKodu;
                        VaryantHucreleri(ws, r, u.Varyantlar[i]);
                        r++;
                    }
                }
                AciklamaSayfasi(paket);
                // The range extends to at least row 2, so an empty supplier still yields a valid
                // autofit range.
                ws.Cells[1, 1, Math.Max(2, r - 1), TumSutunlar().Length].AutoFitColumns(10, 45);
            }
            paket.SaveAs(new FileInfo(yol));
            return kodlar.Count;
        }

        /// <summary>
        /// Holds counts of inserted and updated products and variants plus row-tagged messages.
        /// Hatalar can contain entries even when valid products were written.
        /// </summary>
        public sealed class YuklemeSonucu
        {
            public int Eklenen, Guncellenen, VaryantEklenen, VaryantGuncellenen;
            public List<string> Hatalar = new List<string>();
        }

        /// <summary>Excel'den ürün yükler. Aynı Ürün Kodu satırları bir ürünün varyantları sayılır
        /// (sonraki satırlarda yalnızca varyant sütunları okunur). Geçersiz ürünler atlanır ve raporlanır;
        /// geçerliler tek işlemde yazılır.</summary>
        public static YuklemeSonucu ExceldenYukle(string tedarikci, string yol)
        {
            var sonuc = new YuklemeSonucu();
            var urunler = new List<ManuelUrun>();
            var kaynakSatir = new Dictionary<ManuelUrun, int>();
            using (var paket = new ExcelPackage(new FileInfo(yol)))
            {
                // The sheet named "Ürünler" is preferred; otherwise the first sheet is used. A
                // sheet with no used cells counts as missing.
                var ws = paket.Workbook.Worksheets.FirstOrDefault(w => w.Name == "Ürünler") ?? paket.Workbook.Worksheets.FirstOrDefault();
                if (ws == null || ws.Dimension == null)
                { sonuc.Hatalar.Add("Excel dosyasında okunacak sayfa bulunamadı."); return sonuc; }
                // The header map strips '*', trims and ignores case, so "Fiyat*" and "fiyat" both
                // map to Fiyat. For a repeated header the first column wins, and column order does
                // not matter.
                var sutun = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int c = 1; c <= ws.Dimension.End.Column; c++)
                {
                    string baslik = (ws.Cells[1, c].Text ?? "").Replace("*", "").Trim();
                    if (baslik.Length > 0 && !sutun.ContainsKey(baslik)) sutun[baslik] = c;
                }
                // Each of the four required headers is checked. If any is missing, the method
                // returns before reading rows or touching the database.
                foreach (var zorunlu in new[] { "Ürün Kodu", "Ürün Adı", "Fiyat", "Stok" })
                    if (!sutun.ContainsKey(zorunlu))
                        sonuc.Hatalar.Add("Başlık satırında '" + zorunlu + "' sütunu yok. Örnek Excel'deki başlıkları kullanın.");
                if (sonuc.Hatalar.Count > 0) return sonuc;

                // Optional columns that are absent from the header read as "", so they behave like
                // blank cells.
                string Oku(int row, string ad) => sutun.TryGetValue(ad, out int c) ? HucreMetni(ws.Cells[row, c]) : "";
                // Rows are grouped by code ignoring case. Any error on any row adds the code to
                // hataliKodlar, which excludes every row of that product from the write.
                var kod2Urun = new Dictionary<string, ManuelUrun>(StringComparer.OrdinalIgnoreCase);
                var hataliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int r = 2; r <= ws.Dimension.End.Row; r++)
                {
                    string kod = Oku(r, "Ürün Kodu");
                    // A row is skipped silently only when every cell up to the last used column is
                    // blank. A row that has data but no code is reported instead.
                    if (kod.Length == 0 && Enumerable.Range(1, ws.Dimension.End.Column).All(c => HucreMetni(ws.Cells[r, c]).Length == 0))
                        continue;   // tamamen boş satır
                    if (kod.Length == 0) { sonuc.Hatalar.Add("Satır " + r + ": Ürün Kodu boş; satır atlandı."); continue; }
                    // Only the first row of a code fills the product fields; product columns on
                    // later rows are ignored even if filled. A product with a parse error is still
                    // registered, so its later variant rows attach to it instead of starting a new
                    // product.
                    if (!kod2Urun.TryGetValue(kod, out var u))
                    {
                        u = new ManuelUrun { UrunKodu = kod };
                        string h = UrunAlanlariniDoldur(u, k => Oku(r, k));
                        if (h != null) { sonuc.Hatalar.Add("Satır " + r + " (" + kod + "): " + h); hataliKodlar.Add(kod); }
                        kod2Urun[kod] = u; urunler.Add(u); kaynakSatir[u] = r;
                    }
                    string varyantBarkod = Oku(r, "Varyant Barkod");
                    if (varyantBarkod.Length > 0)
                    {
                        var v = new ManuelVaryant
                        {
                            Barkod = varyantBarkod, Baslik1 = Oku(r, "Varyant Başlık 1"),
                            Deger1 = Oku(r, "Varyant Değer 1"), Baslik2 = Oku(r, "Varyant Başlık 2"), Deger2 = Oku(r, "Varyant Değer 2")
                        };
                        // Variant stock must be a non-negative whole number: "3" passes, while
                        // "2.5", "-1" or a blank cell is rejected.
                        decimal? vs = Sayi(Oku(r, "Varyant Stok"));
                        decimal? vf = Sayi(Oku(r, "Varyant Fiyat"));
                        if (vs == null || vs < 0 || vs != Math.Floor(vs.Value)) { sonuc.Hatalar.Add("Satır " + r + " (" + kod + "): Varyant Stok tam sayı olmalı."); hataliKodlar.Add(kod); }
                        // A blank variant price inherits the product price when that is above
                        // zero, e.g. 249.90; otherwise the row is an error.
                        if (vf == null) { if (u.Fiyat > 0) vf = u.Fiyat; else { sonuc.Hatalar.Add("Satır " + r + " (" + kod + "): Varyant Fiyat sayı olmalı."); hataliKodlar.Add(kod); } }
                        // After an error the values fall back to 0. This is harmless because the
                        // product is already marked invalid and will not be written.
                        v.Stok = (int)(vs ?? 0); v.Fiyat = vf ?? 0;
                        for (int i = 0; i < 10; i++) v.Resimler[i] = Oku(r, "Varyant Resim " + (i + 1));
                        u.Varyantlar.Add(v);
                    }
                }
                foreach (var u in urunler)
                {
                    if (hataliKodlar.Contains(u.UrunKodu)) continue;
                    // A variant product with no usable product price takes its cheapest variant
                    // price, e.g. 259.90 and 249.90 give 249.90. This happens before Dogrula,
                    // which would otherwise reject the price.
                    if (u.Varyantlar.Count > 0 && u.Fiyat <= 0) u.Fiyat = u.Varyantlar.Min(v => v.Fiyat);
                    // Warnings are tagged with the product's first row, because that row supplied
                    // the product fields.
                    foreach (var uyari in Dogrula(u))
                    { sonuc.Hatalar.Add("Satır " + kaynakSatir[u] + " (" + u.UrunKodu + "): " + uyari); hataliKodlar.Add(u.UrunKodu); }
                }
                var gecerliler = urunler.Where(u => !hataliKodlar.Contains(u.UrunKodu)).ToList();
                // When nothing is valid, no database connection is opened and only the messages
                // are returned.
                if (gecerliler.Count == 0) return sonuc;
                using var conn = new SQLiteConnection(Baglanti);
                conn.Open();
                // All valid products are written on one transaction; an exception leaves it
                // uncommitted, so nothing from the file is stored. Passing false means the import
                // never deletes existing variants.
                using var tx = conn.BeginTransaction();
                foreach (var u in gecerliler)
                {
                    if (UrunYaz(conn, tx, tedarikci, u, false, out int ve, out int vg)) sonuc.Guncellenen++; else sonuc.Eklenen++;
                    sonuc.VaryantEklenen += ve; sonuc.VaryantGuncellenen += vg;
                }
                tx.Commit();
                // The supplier's cache is cleared only after the commit succeeds.
                UrunAdiKelimeKurali.BilgiOnbelleginiBosalt(tedarikci);
            }

            return sonuc;
        }

        /// <summary>Excel'deki ürün sütunlarını ürün nesnesine işler; fiyat/stok okunamazsa hata döner.</summary>
        static string UrunAlanlariniDoldur(ManuelUrun u, Func<string, string> oku)
        {
            // Text fields are copied as read, with blank VAT and desi defaulted. Parsing stops at
            // the first bad number and returns its message, leaving earlier fields already set.
            u.UrunAdi = oku("Ürün Adı"); u.Marka = oku("Marka"); u.KategoriYolu = oku("Kategori Yolu");
            u.KdvOrani = BosIse(oku("KDV Oranı"), "20"); u.Barkod = oku("Barkod"); u.Desi = BosIse(oku("Desi"), "1");
            u.Renk = oku("Renk"); u.Beden = oku("Beden"); u.En = oku("En"); u.Boy = oku("Boy"); u.Yukseklik = oku("Yükseklik");
            u.GarantiSuresi = oku("Garanti Süresi"); u.GarantiTipi = oku("Garanti Tipi"); u.Aciklama = oku("Açıklama");
            for (int i = 0; i < 10; i++) u.Resimler[i] = oku("Resim " + (i + 1));
            // A blank price is not an error here; it becomes 0 and is either replaced by the
            // cheapest variant price or rejected by Dogrula.
            string fs = oku("Fiyat"); decimal? fiyat = Sayi(fs);
            if (fs.Length > 0 && fiyat == null) return "Fiyat sayı olmalı ('" + fs + "').";
            u.Fiyat = fiyat ?? 0;
            string pf = oku("Piyasa Fiyatı"); u.PiyasaFiyati = Sayi(pf);
            if (pf.Length > 0 && u.PiyasaFiyati == null) return "Piyasa Fiyatı sayı olmalı ('" + pf + "').";
            string ss = oku("Stok"); decimal? stok = Sayi(ss);
            // Stock must be whole: "12" and "12.0" pass, "12.5" fails. A negative value passes
            // here and is rejected later by Dogrula.
            if (ss.Length > 0 && (stok == null || stok != Math.Floor(stok.Value))) return "Stok tam sayı olmalı ('" + ss + "').";
            u.Stok = (int)(stok ?? 0);
            return null;
        }

        static ExcelWorksheet UrunSayfasiHazirla(ExcelPackage paket)
        {
            // Required product headers, marked with '*', get one fill colour, the other product
            // headers a second, and the variant headers a third.
            var ws = paket.Workbook.Worksheets.Add("Ürünler");
            var sutunlar = TumSutunlar();
            for (int i = 0; i < sutunlar.Length; i++)
            {
                ws.Cells[1, i + 1].Value = sutunlar[i];
                ws.Cells[1, i + 1].Style.Font.Bold = true;
                ws.Cells[1, i + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                ws.Cells[1, i + 1].Style.Fill.BackgroundColor.SetColor(i < UrunSutunlari.Length
                    ? (sutunlar[i].EndsWith("*") ? Color.FromArgb(255, 230, 153) : Color.FromArgb(221, 235, 247))
                    : Color.FromArgb(226, 239, 218));
            }
            // Excel's text format "@" on the code and barcode columns keeps typed values such as
            // barcodes with leading zeros as text. Array.IndexOf must find each of these header
            // names, so they must match the arrays exactly.
            foreach (var kolon in new[] { "Ürün Kodu*", "Barkod", "Varyant Barkod" })
            { int i = Array.IndexOf(sutunlar, kolon) + 1; ws.Column(i).Style.Numberformat.Format = "@"; }
            // Freezes the header row and the first two columns, code and name, so they stay
            // visible while scrolling.
            ws.View.FreezePanes(2, 3);
            return ws;
        }

        static void UrunHucreleri(ExcelWorksheet ws, int r, ManuelUrun u)
        {
            // Eighteen fields are written in UrunSutunlari order, followed by images in columns 19
            // to 28. Nulls and empty strings are skipped, so a null PiyasaFiyati leaves its cell
            // blank, while numbers are written as numeric cells.
            object[] d = { u.UrunKodu, u.UrunAdi, u.Marka, u.KategoriYolu, u.Fiyat, u.PiyasaFiyati, u.Stok, u.KdvOrani, u.Barkod,
                u.Desi, u.Renk, u.Beden, u.En, u.Boy, u.Yukseklik, u.GarantiSuresi, u.GarantiTipi, u.Aciklama };
            for (int i = 0; i < d.Length; i++)
                if (d[i] != null && !(d[i] is string s && s.Length == 0)) ws.Cells[r, i + 1].Value = d[i];
            for (int i = 0; i < 10; i++)
                if (!string.IsNullOrWhiteSpace(u.Resimler[i])) ws.Cells[r, d.Length + 1 + i].Value = u.Resimler[i];
        }

        static void VaryantHucreleri(ExcelWorksheet ws, int r, ManuelVaryant v)
        {
            // The offset of 29 is the first variant column. Stock and price are not strings, so
            // they are always written, even when they are 0.
            int ofset = UrunSutunlari.Length + 1;
            object[] d = { v.Barkod, v.Baslik1, v.Deger1, v.Baslik2, v.Deger2, v.Stok, v.Fiyat };
            for (int i = 0; i < d.Length; i++)
                if (d[i] != null && !(d[i] is string s && s.Length == 0)) ws.Cells[r, ofset + i].Value = d[i];
            for (int i = 0; i < 10; i++)
                if (!string.IsNullOrWhiteSpace(v.Resimler[i])) ws.Cells[r, ofset + d.Length + i].Value = v.Resimler[i];
        }

        static void AciklamaSayfasi(ExcelPackage paket)
        {
            var ws = paket.Workbook.Worksheets.Add("Açıklama");
            string[,] notlar =
            {
                {"Sütun", "Açıklama"},
                {"Genel", "Her satır bir ürün ya da bir varyanttır. Sarı başlıklı (*) sütunlar zorunludur. Başlıkları değiştirmeyin."},
                {"Varyantlı ürün", "Aynı Ürün Kodu'nu her varyant için ayrı satıra yazın. Ürün bilgileri (ad, marka, fiyat...) ilk satırdan alınır; sonraki satırlarda yalnız varyant sütunlarını doldurmanız yeterli."},
                {"Güncelleme", "Seçili tedarikçide aynı Ürün Kodu varsa ürün güncellenir, yoksa eklenir. Excel'de olmayan ürün ve varyantlara dokunulmaz (silinmez). Silmek için ekrandaki Sil düğmesini kullanın."},
                {"Ürün Kodu*", "Tedarikçi içinde benzersiz kod. Pazaryerlerine bu kod (ve kod ayarlarınız) üzerinden gönderilir; sonradan değiştirmeyin."},
                {"Ürün Adı*", "Ürünün adı."},
                {"Marka", "Marka adı. Pazaryerine göndermeden önce Marka Eşleştirme yapılmalıdır."},
                {"Kategori Yolu", "Kategorileri > ile ayırın. Örnek: Giyim>Erkek>Tişört"},
                {"Fiyat*", "Satış fiyatı (KDV dahil). Kâr oranları bu fiyatın üzerine uygulanır. Ondalık için virgül ya da nokta kullanılabilir."},
                {"Piyasa Fiyatı", "Liste (üstü çizili) fiyat. Boşsa Fiyat ile aynı kabul edilir."},
                {"Stok*", "Tam sayı. Varyantlı üründe ürün stoğu, varyant stoklarının toplamı olarak hesaplanır."},
                {"KDV Oranı", "0, 1, 10, 20 gibi. Boşsa 20."},
                {"Barkod", "Ürünün barkodu (EAN/ISBN). Boşsa Ürün Kodu kullanılır."},
                {"Desi", "Boşsa 1."},
                {"Resim 1 - Resim 10", "https:// ile başlayan, herkese açık resim adresleri. En az 1 resim önerilir."},
                {"Varyant Barkod", "Varyantın benzersiz barkodu. Doluysa satır bir varyanttır."},
                {"Varyant Başlık 1 / Değer 1", "Zorunlu (varyantlı üründe). Örnek: Beden / M"},
                {"Varyant Başlık 2 / Değer 2", "İsteğe bağlı. Örnek: Renk / Beyaz"},
                {"Varyant Stok / Fiyat", "Varyantın stoğu (tam sayı) ve fiyatı. Fiyat boşsa ürün fiyatı kullanılır."},
                {"Stok ve fiyat değişince", "Mevcut ürünün stoğu ya da fiyatı değiştiğinde, otomatik stok/fiyat güncellemesi bu değişikliği pazaryerlerine gönderir."}
            };
            // One sheet row is written per note, with the label in column A and the text in column
            // B.
            for (int r = 0; r < notlar.GetLength(0); r++) { ws.Cells[r + 1, 1].Value = notlar[r, 0]; ws.Cells[r + 1, 2].Value = notlar[r, 1]; }
            ws.Cells[1, 1, 1, 2].Style.Font.Bold = true;
            ws.Column(1).Width = 30; ws.Column(2).Width = 120; ws.Column(2).Style.WrapText = true;
        }

        // ---------------- Yardımcılar ----------------

        static string HucreMetni(ExcelRange hucre)
        {
            // Excel hands numbers back as double. Whole values below 1e15 print without decimals,
            // so a barcode stored as 1234567890123 reads as "1234567890123" rather than in
            // exponent form. Fractions keep up to 12 digits, so 120.5 becomes "120.5", and dates
            // become yyyy-MM-dd.
            var deger = hucre.Value;
            if (deger == null) return "";
            if (deger is double d) return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", Inv) : d.ToString("0.############", Inv);
            if (deger is decimal dec) return dec.ToString(Inv);
            if (deger is DateTime dt) return dt.ToString("yyyy-MM-dd", Inv);
            return deger.ToString().Trim();
        }

        /// <summary>Sayı metnini okur: "1.250,90", "1250.90" ve "1,250.90" biçimlerinin hepsini anlar.</summary>
        public static decimal? Sayi(string metin)
        {
            // Spaces and the "₺" and "TL" markers are removed first. When both separators appear,
            // the last one is the decimal: "1.250,90" and "1,250.90" both become 1250.90.
            string s = (metin ?? "").Trim().Replace(" ", "").Replace("₺", "").Replace("TL", "");
            if (s.Length == 0) return null;
            bool noktali = s.Contains('.'), virgullu = s.Contains(',');
            if (noktali && virgullu) s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            else if (virgullu) s = s.Replace(',', '.');
            else if (noktali && Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$")) s = s.Replace(".", ""); // binlik ayırıcı
            // Text that still fails to parse, such as "abc", yields null, and callers treat null
            // as blank or invalid.
            return decimal.TryParse(s, NumberStyles.Number, Inv, out var d) ? d : (decimal?)null;
        }

        static string KategoriTemizle(string yol)
        {
            // Splits the path on '>', trims each part and drops empty parts, so " Giyim > >Erkek "
            // becomes "Giyim>Erkek" and null becomes "".
            var parcalar = (yol ?? "").Split('>').Select(p => p.Trim()).Where(p => p.Length > 0);
            return string.Join(">", parcalar);
        }

        /// <summary>
        /// Null, empty and whitespace-only values take the default; any other value is returned
        /// trimmed.
        /// </summary>
        static string BosIse(string deger, string varsayilan) => string.IsNullOrWhiteSpace(deger) ? varsayilan : deger.Trim();
        /// <summary>
        /// Both null and database NULL become "", so Sayi sees blank text and returns null for
        /// them.
        /// </summary>
        static string Metin(object o) => o == null || o == DBNull.Value ? "" : o.ToString();
    }
}
