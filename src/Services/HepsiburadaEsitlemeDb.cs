/*
 * Keeps the local SQLite store for marketplace stock and price synchronisation. It holds an
 * inventory snapshot and catalog status keyed by store and SKU, a run header table, and a
 * per-record result table. A second, disposable SQLite file serves as scratch space during
 * comparison. TablolariHazirla has to run first because the other methods assume its tables and
 * columns exist. Most methods open a short-lived connection from Baglanti, so the shared state is
 * the database files and the comparison reference count. Most writes retry on busy or locked
 * errors through KilideDayanikliYap; reads either run once or fall back to a default value.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Hepsiburada stok/fiyat eşitleme işleminin kalıcı veri tabanı.
    ///
    /// Üç akış vardır ve her biri burada ayrı bir yere kaydolur:
    ///   1) ENVANTER ÇEKİMİ   -> hb_envanter    (Hepsiburada'daki anlık stok/fiyat/kilit notu)
    ///   2) EŞİTLEME KOŞUSU   -> hb_esitleme_kosu (bir koşunun özet sayaçları)
    ///   3) PARTİ SONUCU      -> hb_esitleme_sonuc (her kayıt + HB'nin cevabı)
    /// </summary>
    public static class HepsiburadaEsitlemeDb
    {
        // -----------------------------------------------------------------
        // yol / baglanti
        // -----------------------------------------------------------------

        // EXE'nin yanındaki klasörde tutulur.
        private static string DbYolu
        {
            // The path is rebuilt from the startup folder on every access, so the process needs
            // write access to the folder holding the executable.
            get { return Path.Combine(System.Windows.Forms.Application.StartupPath, "hb_envanter.sqlite"); }
        }

        public static string Baglanti
        {
            // WAL journal mode lets readers continue while one writer commits. BusyTimeout is in
            // milliseconds, so SQLite waits up to 30 seconds for a lock before it reports Busy;
            // KilideDayanikliYap can then retry on top of that wait.
            get { return "Data Source=" + DbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=30000;"; }
        }

        // -----------------------------------------------------------------
        // tablo hazırlığı
        // -----------------------------------------------------------------

        /// <summary>
        /// Tabloları oluşturur; varsa dokunmaz. Eski kurulumlarda eksik sütunları ekler.
        /// </summary>
        public static void TablolariHazirla()
        {
            // CreateFile writes an empty database. It is skipped when the file already exists, so
            // existing data is never replaced here.
            if (!File.Exists(DbYolu))
                SQLiteConnection.CreateFile(DbYolu);

            // All DDL runs on one connection with no transaction, so each CREATE or ALTER takes
            // effect on its own. If a CREATE throws partway, the earlier statements stay applied
            // and the rest wait for the next call.
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();

                // --- HB'deki envanter (anlık durum) ------------------------
                // Satır başına tek kayıt: aynı SKU iki kez çekilirse basitçe ezilir.
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS hb_envanter (
    magaza          TEXT NOT NULL,   -- ""[Ad, MerchantId]""
    sku             TEXT NOT NULL,   -- merchantSku (bizim ürün kodumuz)
    hbsku           TEXT,            -- HepsiburadaSku
    urun_adi        TEXT,
    liste_fiyati    REAL,
    satis_fiyati    REAL,
    stok            INTEGER,
    satista         INTEGER DEFAULT 1,  -- IsSalable
    kilitli         INTEGER DEFAULT 0,  -- IsLocked
    dondurulmus     INTEGER DEFAULT 0,  -- IsFrozen
    askida          INTEGER DEFAULT 0,  -- IsSuspended
    kilit_sebebi    TEXT,
    son_goruldu     TEXT,               -- bu tarihli çekimde HB'de vardı
    PRIMARY KEY (magaza, sku)
);");
                // hb_envanter's (magaza, sku) primary key is the conflict target of the upsert in
                // EnvanterYazIc. son_goruldu is compared for exact string equality by
                // EskiEnvanteriTemizleIc. These indexes serve the per-store selects and deletes
                // and the stale-stamp delete.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_env_magaza ON hb_envanter(magaza);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_env_gorulme ON hb_envanter(son_goruldu);");

                // --- HB katalog durumu (onay bekliyor, red vb.) ------------
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS hb_katalog (
    magaza      TEXT NOT NULL,
    sku         TEXT NOT NULL,   -- merchantSku
    hbsku       TEXT,
    urun_adi    TEXT,
    durum       TEXT,            -- HB'nin ürün statüsü (onay bekliyor, red vb.)
    aciklama    TEXT,            -- red/eksik bilgi açıklaması
    son_goruldu TEXT,
    PRIMARY KEY (magaza, sku)
);");
                // hb_katalog uses the same (magaza, sku) keying and fetch-stamp rule as
                // hb_envanter, so KatalogYazIc upserts on that pair and EskiKatalogTemizleIc
                // prunes by stamp.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_kat_magaza ON hb_katalog(magaza);");

                // --- Her eşitleme koşusunun kimlik kartı -------------------
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS hb_esitleme_kosu (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza          TEXT NOT NULL,
    tedarikci       TEXT,
    baslangic       TEXT,
    bitis           TEXT,
    durum           TEXT,            -- SÜRÜYOR / TAMAMLANDI / DURDURULDU / HATA
    sadece_kontrol        INTEGER DEFAULT 1,
    okunan_listing  INTEGER DEFAULT 0,
    guncel          INTEGER DEFAULT 0,
    farkli          INTEGER DEFAULT 0,
    gonderilen      INTEGER DEFAULT 0,
    basarili        INTEGER DEFAULT 0,
    hatali          INTEGER DEFAULT 0,
    kilitli         INTEGER DEFAULT 0,
    onay_bekleyen   INTEGER DEFAULT 0,
    bizde_yok       INTEGER DEFAULT 0,
    hb_de_yok       INTEGER DEFAULT 0,
    not_metni       TEXT
);");
                // A row here is created by KosuBaslatIc with durum SÜRÜYOR and closed by
                // KosuBitirIc. KosuBitirIc writes the counter columns by name from its dictionary,
                // so dictionary keys must match these column names exactly. The index orders each
                // store's runs by start time.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_kosu_magaza ON hb_esitleme_kosu(magaza, baslangic);");

                // --- Partiler: HB'NİN CEVABINA göre ayrıntılı sonuç kaydı --
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS hb_esitleme_sonuc (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    kosu_id         INTEGER,
    magaza          TEXT NOT NULL,
    tedarikci       TEXT,
    sku             TEXT NOT NULL,
    hbsku           TEXT,
    urun_adi        TEXT,
    islem           TEXT,            -- STOK / FİYAT / STOK+FİYAT / STOK SIFIRLA
    bizdeki_stok    INTEGER,
    bizdeki_fiyat   REAL,
    hb_stok         INTEGER,
    hb_fiyat        REAL,
    durum           TEXT,            -- GÖNDERİLDİ / BAŞARILI / HATA / KİLİTLİ /
                                     -- KAMPANYA / FİYAT KİLİDİ / ONAY BEKLİYOR /
                                     -- HB'DE YOK / BİZDE YOK / SADECE KONTROL
    hata_kodu       TEXT,
    hata_mesaji     TEXT,
    upload_id       TEXT,            -- HB'nin döndürdüğü yükleme numarası
    tarih           TEXT NOT NULL
);");
                // kosu_id is a plain integer with no foreign key, so deleting a run leaves its
                // result rows in place. These indexes back lookups by run, by store and time, and
                // by SKU, plus the status grouping in DurumSayilari.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_sonuc_kosu ON hb_esitleme_sonuc(kosu_id);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_sonuc_magaza ON hb_esitleme_sonuc(magaza, tarih);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_sonuc_sku ON hb_esitleme_sonuc(sku);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_hb_sonuc_durum ON hb_esitleme_sonuc(durum, tarih);");

                // --- Eklenen sütunlar: mevcut (eski) tabloları yeniden oluşturmadan yükselt ---
                // (CREATE IF NOT EXISTS eski tabloyu dokunmadan geçtiği için eksik sütunlar ALTER ile eklenir.)
                SutunGarantile(conn, "hb_esitleme_kosu", "sadece_kontrol", "INTEGER DEFAULT 1");
                // Each call checks for one column and adds it only if it is absent, so repeated
                // calls on a current database change nothing. On an older file, existing rows read
                // the column's DEFAULT, or NULL where no default is given.
                SutunGarantile(conn, "hb_esitleme_kosu", "okunan_listing", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "guncel", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "farkli", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "gonderilen", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "basarili", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "hatali", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "kilitli", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "onay_bekleyen", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "bizde_yok", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "hb_de_yok", "INTEGER DEFAULT 0");
                SutunGarantile(conn, "hb_esitleme_kosu", "not_metni", "TEXT");

                // Result-table columns missing from older files are appended here; existing rows
                // read NULL in them.
                SutunGarantile(conn, "hb_esitleme_sonuc", "hbsku", "TEXT");
                SutunGarantile(conn, "hb_esitleme_sonuc", "urun_adi", "TEXT");
                SutunGarantile(conn, "hb_esitleme_sonuc", "islem", "TEXT");
                SutunGarantile(conn, "hb_esitleme_sonuc", "upload_id", "TEXT");

                // termin_suresi: NULL = gösterilmedi, sayı = gösterildi (0 dahil)
                SutunGarantile(conn, "hb_envanter", "kilit_sebebi", "TEXT");
                // termin_suresi has no DEFAULT, so rows written before the column existed stay
                // NULL until EnvanterYazIc or TerminYaz sets a value.
                SutunGarantile(conn, "hb_envanter", "termin_suresi", "INTEGER");
                SutunGarantile(conn, "hb_katalog", "aciklama", "TEXT");
            }
        }

        /// <summary>Tablo zaten varsa ve sütun eksikse sadece o sütunu ekler (veri kaybı yok, tekrar güvenli).</summary>
        private static void SutunGarantile(SQLiteConnection conn, string tablo, string sutun, string tanim)
        {
            try
            {
                bool var = false;
                using (var cmd = new SQLiteCommand("PRAGMA table_info(" + tablo + ");", conn))
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // The name comparison ignores case, as SQLite does for identifiers, so a
                        // column spelled in another case counts as present and is not added again.
                        if (string.Equals(rdr["name"]?.ToString(), sutun, StringComparison.OrdinalIgnoreCase))
                        {
                            var = true;
                            break;
                        }
                    }
                }
                if (!var)
                    Calistir(conn, "ALTER TABLE " + tablo + " ADD COLUMN " + sutun + " " + tanim + ";");
            }
            catch
            {
                // sütun ekleme başarısız olsa bile programın ana akışını kesmiyoruz
            }
        }

        /// <summary>
        /// Runs one statement with no parameters and ignores the affected-row count; here it only
        /// carries DDL.
        /// </summary>
        private static void Calistir(SQLiteConnection conn, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        // -----------------------------------------------------------------
        //  1) ENVANTER ÇEKİMİ
        // -----------------------------------------------------------------

        public sealed class EnvanterSatiri
        {
            /// <summary>
            /// The store-side code and the row key. Writers trim it and skip any row where it is
            /// null or whitespace.
            /// </summary>
            public string Sku;
            public string HbSku;
            public string UrunAdi;
            /// <summary>
            /// Prices are decimal in memory but REAL in the table, so they pass through double on
            /// write and through Convert.ToDecimal on read.
            /// </summary>
            public decimal? ListeFiyati;
            public decimal? SatisFiyati;
            /// <summary>
            /// A null stock means unknown and is stored as NULL, not 0.
            /// </summary>
            public int? Stok;
            /// <summary>
            /// Satista defaults to true, like the satista column default, so a row built without
            /// setting it is written as on sale. The three other flags default to false.
            /// </summary>
            public bool Satista = true;
            public bool Kilitli;
            public bool Dondurulmus;
            public bool Askida;
            public string KilitSebebi;
            /// <summary>HB'nin gösterdiği termin süresi.
            /// NULL = gösterilmedi; sayı = gösterildi (0 dahil).</summary>
            public int? TerminSuresi;
        }

        /// <summary>Bir mağazanın tüm SKU'larını tek bir SQLite transaction içinde yazar.</summary>
        public static void EnvanterYaz(string magaza, IEnumerable<EnvanterSatiri> satirlar, string cekimZamani)
        {
            // The whole batch is retried as a unit. A failed attempt's transaction is rolled back
            // when it is disposed uncommitted, so the retry rewrites every row instead of
            // resuming, and satirlar is enumerated again on each attempt.
            KilideDayanikliYap(() => EnvanterYazIc(magaza, satirlar, cekimZamani));
        }

        private static void EnvanterYazIc(string magaza, IEnumerable<EnvanterSatiri> satirlar, string cekimZamani)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // A single transaction commits all upserts at once, and a failure rolls back the
                // batch, so the table never holds a half-written snapshot.
                using (var trans = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(@"
INSERT INTO hb_envanter
    (magaza, sku, hbsku, urun_adi, liste_fiyati, satis_fiyati, stok,
     satista, kilitli, dondurulmus, askida, kilit_sebebi, termin_suresi, son_goruldu)
VALUES
    (@magaza, @sku, @hbsku, @ad, @liste, @satis, @stok,
     @satista, @kilitli, @donuk, @askida, @kilitSebep, @termin, @gorulme)
ON CONFLICT(magaza, sku) DO UPDATE SET
     hbsku        = excluded.hbsku,
     urun_adi     = excluded.urun_adi,
     liste_fiyati = excluded.liste_fiyati,
     satis_fiyati = excluded.satis_fiyati,
     stok         = excluded.stok,
     satista      = excluded.satista,
     kilitli      = excluded.kilitli,
     dondurulmus  = excluded.dondurulmus,
     askida       = excluded.askida,
     kilit_sebebi = excluded.kilit_sebebi,
     termin_suresi = excluded.termin_suresi,
     son_goruldu  = excluded.son_goruldu;", conn, trans))
                {
                    // Parameters are declared once with fixed types; the loop reuses the same
                    // command object and only changes values.
                    cmd.Parameters.Add("@magaza", System.Data.DbType.String);
                    cmd.Parameters.Add("@sku", System.Data.DbType.String);
                    cmd.Parameters.Add("@hbsku", System.Data.DbType.String);
                    cmd.Parameters.Add("@ad", System.Data.DbType.String);
                    cmd.Parameters.Add("@liste", System.Data.DbType.Double);
                    cmd.Parameters.Add("@satis", System.Data.DbType.Double);
                    cmd.Parameters.Add("@stok", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@satista", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@kilitli", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@donuk", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@askida", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@kilitSebep", System.Data.DbType.String);
                    cmd.Parameters.Add("@termin", System.Data.DbType.Int32);
                    cmd.Parameters.Add("@gorulme", System.Data.DbType.String);

                    foreach (var s in satirlar)
                    {
                        // Null rows and blank SKUs are skipped. With no valid rows the transaction
                        // still commits and nothing changes.
                        if (s == null || string.IsNullOrWhiteSpace(s.Sku)) continue;

                        cmd.Parameters["@magaza"].Value = magaza;
                        // Trimming puts " ABC1 " and "ABC1" on the same key. EnvanterOku, by
                        // contrast, matches its sku argument exactly as passed.
                        cmd.Parameters["@sku"].Value = s.Sku.Trim();
                        cmd.Parameters["@hbsku"].Value = (object)s.HbSku ?? DBNull.Value;
                        cmd.Parameters["@ad"].Value = (object)s.UrunAdi ?? DBNull.Value;
                        // The decimal is cast to double for the REAL column; for example, 129.90m
                        // is stored as the double 129.9.
                        cmd.Parameters["@liste"].Value = s.ListeFiyati.HasValue ? (object)(double)s.ListeFiyati.Value : DBNull.Value;
                        cmd.Parameters["@satis"].Value = s.SatisFiyati.HasValue ? (object)(double)s.SatisFiyati.Value : DBNull.Value;
                        cmd.Parameters["@stok"].Value = s.Stok.HasValue ? (object)s.Stok.Value : DBNull.Value;
                        cmd.Parameters["@satista"].Value = s.Satista ? 1 : 0;
                        cmd.Parameters["@kilitli"].Value = s.Kilitli ? 1 : 0;
                        cmd.Parameters["@donuk"].Value = s.Dondurulmus ? 1 : 0;
                        cmd.Parameters["@askida"].Value = s.Askida ? 1 : 0;
                        cmd.Parameters["@kilitSebep"].Value = (object)s.KilitSebebi ?? DBNull.Value;
                        cmd.Parameters["@termin"].Value = s.TerminSuresi.HasValue ? (object)s.TerminSuresi.Value : DBNull.Value;
                        // Every row in one call gets the same stamp. EskiEnvanteriTemizle later
                        // deletes this store's rows whose stamp differs, so both calls need the
                        // identical string.
                        cmd.Parameters["@gorulme"].Value = cekimZamani;

                        // For an existing (magaza, sku), every non-key column is replaced, so a
                        // field that is null in the new row overwrites an older value with NULL.
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>Tek SKU için Hepsiburada'daki son bilinen değerler. Veri yoksa null döner.</summary>
        public static EnvanterSatiri EnvanterOku(string magaza, string sku)
        {
            // Runs once without lock retry, so a busy database reaches the caller as an exception.
            // The sku match is exact and, under SQLite's default BINARY collation, case-sensitive.
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT * FROM hb_envanter WHERE magaza=@m AND sku=@s LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@s", sku);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (!rdr.Read()) return null;
                        return SatirOku(rdr);
                    }
                }
            }
        }

        /// <summary>Mağazanın tüm envanterini tek seferde belleğe yükler.</summary>
        public static Dictionary<string, EnvanterSatiri> EnvanterSozlugu(string magaza)
        {
            // OrdinalIgnoreCase keys let a lookup of "abc1" find a row stored as "ABC1". If two
            // stored SKUs differ only in case, the one read later replaces the earlier entry. Not
            // retried on lock errors.
            var sonuc = new Dictionary<string, EnvanterSatiri>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT * FROM hb_envanter WHERE magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var s = SatirOku(rdr);
                            if (!string.IsNullOrWhiteSpace(s.Sku))
                                sonuc[s.Sku] = s;
                        }
                    }
                }
            }
            return sonuc;
        }

        /// <summary>Bu mağaza için kayıtlı SKU sayısı.</summary>
        public static int EnvanterSayisi(string magaza)
        {
            // Wrapped in KilideDayanikli with fallback 0, so a lock that lasts through four
            // attempts, or any other error, yields 0 instead of an exception. A failed read and a
            // store with no rows both return 0.
            return KilideDayanikli(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM hb_envanter WHERE magaza=@m;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        object sonuc = cmd.ExecuteScalar();
                        return sonuc == null || sonuc == DBNull.Value ? 0 : Convert.ToInt32(sonuc);
                    }
                }
            }, 0);
        }

        /// <summary>
        /// Returns the store's SKUs trimmed, in a case-insensitive set. On failure it returns an
        /// empty set rather than throwing, which looks the same as a store with no rows.
        /// </summary>
        public static HashSet<string> EnvanterSkuKumesi(string magaza)
        {
            return KilideDayanikli(() =>
            {
                var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT sku FROM hb_envanter WHERE magaza=@m;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                var sku = rdr[0]?.ToString();
                                if (!string.IsNullOrWhiteSpace(sku)) sonuc.Add(sku.Trim());
                            }
                        }
                    }
                }
                return sonuc;
            }, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Makes up to four attempts. After lock-type failures it sleeps 750, 1500 and 2250 ms (750
        /// × attempt), adding at most 4.5 seconds beyond each attempt's own BusyTimeout wait. Any
        /// other SQLiteException, or a lock error on the fourth attempt, is rethrown. Exceptions of
        /// other types are not caught, so they pass straight out on the first attempt.
        /// </summary>
        private static void KilideDayanikliYap(Action is_)
        {
            for (int deneme = 1; deneme <= 4; deneme++)
            {
                try { is_(); return; }
                catch (SQLiteException ex)
                {
                    // Besides the Busy and Locked result codes, any SQLiteException whose message
                    // contains "locked" in any case counts as a lock, whatever its code.
                    bool kilit = ex.ResultCode == SQLiteErrorCode.Busy
                                 || ex.ResultCode == SQLiteErrorCode.Locked
                                 || (ex.Message ?? "").IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!kilit || deneme == 4) throw;
                    Thread.Sleep(750 * deneme);
                }
            }
        }

        /// <summary>
        /// Read-side counterpart: also four attempts, but with shorter waits of 500, 1000 and 1500
        /// ms. It never throws. It returns basarisizDeger on a non-lock SQLite error, on the last
        /// lock failure, or on any exception of another type.
        /// </summary>
        private static T KilideDayanikli<T>(Func<T> is_, T basarisizDeger)
        {
            for (int deneme = 1; deneme <= 4; deneme++)
            {
                try { return is_(); }
                catch (SQLiteException ex)
                {
                    bool kilit = ex.ResultCode == SQLiteErrorCode.Busy
                                 || ex.ResultCode == SQLiteErrorCode.Locked
                                 || (ex.Message ?? "").IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!kilit || deneme == 4) return basarisizDeger;
                    Thread.Sleep(500 * deneme);
                }
                catch { return basarisizDeger; }
            }
            // Every path inside the loop returns by the fourth pass; this final return only closes
            // the method.
            return basarisizDeger;
        }

        /// <summary>
        /// Maps one hb_envanter row, and KarsilastirmaIlanlariniYaz also uses it. DBNull.ToString()
        /// gives an empty string, so NULL text columns come back as "" rather than null. A NULL or
        /// non-1 flag reads as false, so a NULL satista gives Satista = false even though the class
        /// default is true.
        /// </summary>
        private static EnvanterSatiri SatirOku(SQLiteDataReader rdr)
        {
            var s = new EnvanterSatiri
            {
                Sku = rdr["sku"]?.ToString(),
                HbSku = rdr["hbsku"]?.ToString(),
                UrunAdi = rdr["urun_adi"]?.ToString(),
                ListeFiyati = rdr["liste_fiyati"] != DBNull.Value ? Convert.ToDecimal(rdr["liste_fiyati"]) : (decimal?)null,
                SatisFiyati = rdr["satis_fiyati"] != DBNull.Value ? Convert.ToDecimal(rdr["satis_fiyati"]) : (decimal?)null,
                Stok = rdr["stok"] != DBNull.Value ? Convert.ToInt32(rdr["stok"]) : (int?)null,
                Satista = rdr["satista"] != DBNull.Value && Convert.ToInt32(rdr["satista"]) == 1,
                Kilitli = rdr["kilitli"] != DBNull.Value && Convert.ToInt32(rdr["kilitli"]) == 1,
                Dondurulmus = rdr["dondurulmus"] != DBNull.Value && Convert.ToInt32(rdr["dondurulmus"]) == 1,
                Askida = rdr["askida"] != DBNull.Value && Convert.ToInt32(rdr["askida"]) == 1,
                KilitSebebi = rdr["kilit_sebebi"]?.ToString()
            };
            // Kolon yoksa (eski şema) NULL (= gösterilmedi) döner
            s.TerminSuresi = TerminOku(rdr);
            return s;
        }

        /// <summary>Termin süresini okur.
        /// Kolon yoksa ya da değer NULL ise null döner ("gösterilmedi"); sayı ise her zaman döner (0 dahil).</summary>
        private static int? TerminOku(SQLiteDataReader rdr)
        {
            // Searches the field names because indexing rdr by "termin_suresi" throws when an
            // older file lacks that column; a missing column therefore ends as null instead of an
            // exception.
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                if (string.Equals(rdr.GetName(i), "termin_suresi", StringComparison.OrdinalIgnoreCase))
                    return rdr.IsDBNull(i) ? (int?)null : Convert.ToInt32(rdr.GetValue(i));
            }
            return null; // kolon yok
        }

        /// <summary>
        /// Verilen SKU'ların termin süresini seçili mağaza için tek bir transaction içinde günceller.
        /// Boş SKU'lar atlanır.
        /// </summary>
        public static void TerminYaz(string magaza, IEnumerable<KeyValuePair<string, int>> satirlar)
        {
            // Updates only rows that already exist. An SKU not yet in hb_envanter for this store
            // is ignored without error, because this is an UPDATE, not an upsert. Values are
            // non-null ints, so this path cannot reset a term back to NULL.
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(
                        "UPDATE hb_envanter SET termin_suresi=@t WHERE magaza=@m AND sku=@s;", conn, trans))
                    {
                        cmd.Parameters.Add("@t", System.Data.DbType.Int32);
                        cmd.Parameters.Add("@m", System.Data.DbType.String);
                        cmd.Parameters.Add("@s", System.Data.DbType.String);
                        foreach (var satir in satirlar)
                        {
                            // Blank keys are skipped and the rest are trimmed, the same way
                            // EnvanterYazIc stores SKUs, so the keys match the stored rows.
                            if (string.IsNullOrWhiteSpace(satir.Key)) continue;
                            cmd.Parameters["@t"].Value = satir.Value;
                            cmd.Parameters["@m"].Value = magaza;
                            cmd.Parameters["@s"].Value = satir.Key.Trim();
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
            });
        }

        // ---- Katalog durumu (onay/red) ----------------------------------

        public sealed class KatalogSatiri
        {
            /// <summary>
            /// Trimmed and required on write; rows with a blank Sku are skipped.
            /// </summary>
            public string Sku;
            public string HbSku;
            public string UrunAdi;
            /// <summary>
            /// Holds the product status text as received. Nothing here checks it against a fixed
            /// set of values.
            /// </summary>
            public string Durum;
            public string Aciklama;
        }

        public static void KatalogYaz(string magaza, IEnumerable<KatalogSatiri> satirlar, string cekimZamani)
        {
            // Retried as a whole batch on lock errors, like EnvanterYaz. satirlar is enumerated
            // again on each attempt.
            KilideDayanikliYap(() => KatalogYazIc(magaza, satirlar, cekimZamani));
        }

        private static void KatalogYazIc(string magaza, IEnumerable<KatalogSatiri> satirlar, string cekimZamani)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(@"
INSERT INTO hb_katalog (magaza, sku, hbsku, urun_adi, durum, aciklama, son_goruldu)
VALUES (@magaza, @sku, @hbsku, @ad, @durum, @aciklama, @gorulme)
ON CONFLICT(magaza, sku) DO UPDATE SET
     hbsku       = excluded.hbsku,
     urun_adi    = excluded.urun_adi,
     durum       = excluded.durum,
     aciklama    = excluded.aciklama,
     son_goruldu = excluded.son_goruldu;", conn, trans))
                {
                    foreach (var s in satirlar)
                    {
                        if (s == null || string.IsNullOrWhiteSpace(s.Sku)) continue;
                        // The parameters are cleared and re-added for every row, with AddWithValue
                        // inferring types from the values. The effect per row is the same as the
                        // typed, reused parameters in EnvanterYazIc.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@magaza", magaza);
                        cmd.Parameters.AddWithValue("@sku", s.Sku.Trim());
                        cmd.Parameters.AddWithValue("@hbsku", (object)s.HbSku ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ad", (object)s.UrunAdi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@durum", (object)s.Durum ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@aciklama", (object)s.Aciklama ?? DBNull.Value);
                        // Every row of one call gets the same stamp. EskiKatalogTemizle relies on
                        // that stamp to find rows missing from the latest fetch.
                        cmd.Parameters.AddWithValue("@gorulme", cekimZamani);
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>Bir mağazanın katalog satırlarını SKU'ya göre sözlük olarak döner.</summary>
        public static Dictionary<string, KatalogSatiri> KatalogSozlugu(string magaza)
        {
            // Not retried, so a lock error propagates. Keys are case-insensitive and the last row
            // wins among SKUs differing only in case; NULL text columns come back as "".
            var sonuc = new Dictionary<string, KatalogSatiri>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT * FROM hb_katalog WHERE magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var sku = rdr["sku"]?.ToString();
                            if (string.IsNullOrWhiteSpace(sku)) continue;
                            sonuc[sku] = new KatalogSatiri
                            {
                                Sku = sku,
                                HbSku = rdr["hbsku"]?.ToString(),
                                UrunAdi = rdr["urun_adi"]?.ToString(),
                                Durum = rdr["durum"]?.ToString(),
                                Aciklama = rdr["aciklama"]?.ToString()
                            };
                        }
                    }
                }
            }
            return sonuc;
        }

        public static int EskiKatalogTemizle(string magaza, string cekimZamani)
        {
            int sonuc = 0;
            // The lambda writes into a captured local because KilideDayanikliYap takes an Action.
            // A retry overwrites the value, so the method returns the count from the attempt that
            // succeeded.
            KilideDayanikliYap(() => { sonuc = EskiKatalogTemizleIc(magaza, cekimZamani); });
            return sonuc;
        }

        private static int EskiKatalogTemizleIc(string magaza, string cekimZamani)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM hb_katalog WHERE magaza=@m AND (son_goruldu IS NULL OR son_goruldu <> @z);", conn))
                {
                    // Removes this store's rows whose son_goruldu is NULL or differs from the
                    // stamp. For example, if the latest KatalogYaz wrote stamp T to 900 of 1,000
                    // rows, the other 100 are deleted and 100 is returned. Called with a stamp
                    // that was never written, it empties the store's catalog rows.
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@z", cekimZamani);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public static int EskiEnvanteriTemizle(string magaza, string cekimZamani)
        {
            int sonuc = 0;
            // Same rule for hb_envanter: run it after EnvanterYaz with the same stamp, so only
            // listings missing from that fetch are removed.
            KilideDayanikliYap(() => { sonuc = EskiEnvanteriTemizleIc(magaza, cekimZamani); });
            return sonuc;
        }

        private static int EskiEnvanteriTemizleIc(string magaza, string cekimZamani)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM hb_envanter WHERE magaza=@m AND (son_goruldu IS NULL OR son_goruldu <> @z);", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@z", cekimZamani);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes every store not listed in kalacakMagazalar from hb_envanter and hb_katalog, in
        /// two phases. First it gathers distinct store names from both tables; then it deletes each
        /// (store, table) pair in its own retried statement, so a failure midway leaves earlier
        /// stores already removed. Returns the deleted row count and sets magazaSayisi to the
        /// number of stores removed.
        /// </summary>
        public static int BaskaMagazalariTemizle(ICollection<string> kalacakMagazalar, out int magazaSayisi)
        {
            // Names match exactly (Ordinal), so a differently cased name counts as a different
            // store. An empty collection keeps nothing, so every store's rows are deleted.
            var kalacak = new HashSet<string>(kalacakMagazalar, StringComparer.Ordinal);
            var silinecek = new List<string>();
            string[] tablolar = { "hb_envanter", "hb_katalog" };
            KilideDayanikliYap(() =>
            {
                // Cleared at the start of each attempt, so a retry after a partial read does not
                // carry names over.
                silinecek.Clear();
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    foreach (string tablo in tablolar)
                    {
                        using (var cmd = new SQLiteCommand("SELECT DISTINCT magaza FROM " + tablo + ";", conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                string magaza = rdr.GetValue(0)?.ToString() ?? "";
                                // A store present in both tables is queued only once.
                                if (!kalacak.Contains(magaza) && !silinecek.Contains(magaza)) silinecek.Add(magaza);
                            }
                    }
                }
            });
            int toplam = 0;
            foreach (string magaza in silinecek)
                foreach (string tablo in tablolar)
                    KilideDayanikliYap(() =>
                    {
                        using (var conn = new SQLiteConnection(Baglanti))
                        {
                            conn.Open();
                            // Table names come from the fixed tablolar array; only the store name
                            // is bound as a parameter.
                            using (var cmd = new SQLiteCommand("DELETE FROM " + tablo + " WHERE magaza=@m;", conn))
                            {
                                cmd.Parameters.AddWithValue("@m", magaza);
                                // toplam is increased only after ExecuteNonQuery returns, so an
                                // attempt that fails and is retried is not counted twice.
                                toplam += cmd.ExecuteNonQuery();
                            }
                        }
                    });
            magazaSayisi = silinecek.Count;
            return toplam;
        }

        /// <summary>
        /// Passes this database's path and connection string to
        /// EnvanterVeritabani.GerekirseSikistir and returns its string result.
        /// </summary>
        public static string GerekirseSikistir() { return EnvanterVeritabani.GerekirseSikistir(DbYolu, Baglanti); }

        // -----------------------------------------------------------------
        //  Karşılaştırma ara deposu (ayrı SQLite dosyası)
        // -----------------------------------------------------------------

        private static string KarsilastirmaDbYolu
        {
            // A separate file from hb_envanter.sqlite, so its bulk scratch inserts and deletes
            // take that file's locks and space, not the main store's.
            get { return Path.Combine(System.Windows.Forms.Application.StartupPath, "hb_karsilastirma.sqlite"); }
        }

        public static string KarsilastirmaBaglanti
        {
            // Synchronous=Off skips syncing to disk, so a crash can lose or damage recent writes.
            // KarsilastirmaHazirla deletes and rebuilds this file when no preparation is active.
            // BusyTimeout waits up to 120 seconds for a lock.
            get { return "Data Source=" + KarsilastirmaDbYolu + ";Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;"; }
        }

        // Kaç hazırlığın etkin olduğu sayılır; yalnız son bırakan dosyayı siler.
        private static int _karsilastirmaAktif;
        /// <summary>
        /// Guards _karsilastirmaAktif and the delete-then-create sequence, so one thread cannot
        /// delete the file while another is creating its tables.
        /// </summary>
        private static readonly object _karsilastirmaHazirlikKilidi = new object();

        /// <summary>Bağlantıyı açar ve journal boyutu, önbellek ve geçici depolama ayarlarını uygular.</summary>
        public static SQLiteConnection KarsilastirmaAc()
        {
            var conn = new SQLiteConnection(KarsilastirmaBaglanti);
            try
            {
                conn.Open();
                using (var pragma = new SQLiteCommand(
                    "PRAGMA journal_size_limit = 67108864; PRAGMA cache_size = -65536; PRAGMA temp_store = MEMORY;", conn))
                    pragma.ExecuteNonQuery();
                return conn;
            }
            catch { conn.Dispose(); throw; }
        }

        /// <summary>
        /// KarsilastirmaTemizle deletes a store's rows from each table listed here, so cleanup
        /// covers exactly the tables named in this array.
        /// </summary>
        private static readonly string[] KarsilastirmaTablolari = { "hb_ilan", "hb_hedef", "hb_grup", "hb_varyant", "hb_yenikod" };

        /// <summary>
        /// Deletes the database and its -wal and -shm side files. Returns false as soon as any
        /// File.Delete throws, which can leave some of the files already gone.
        /// </summary>
        private static bool KarsilastirmaDosyasiniSil()
        {
            try
            {
                foreach (string son in new[] { "", "-wal", "-shm" })
                {
                    string yol = KarsilastirmaDbYolu + son;
                    if (File.Exists(yol)) File.Delete(yol);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reference-counted setup. When the count is 0, the first caller tries to delete the old
        /// file, dropping scratch data left from earlier use. Every call then creates any missing
        /// tables and raises the count, so each call needs one matching KarsilastirmaBirak. If the
        /// delete fails, the existing file is reused and its tables are left as they are.
        /// </summary>
        public static void KarsilastirmaHazirla()
        {
            lock (_karsilastirmaHazirlikKilidi)
            {
                if (_karsilastirmaAktif == 0) KarsilastirmaDosyasiniSil();
                // Tüm tablolar tek komutla oluşturulur.
                if (!File.Exists(KarsilastirmaDbYolu)) SQLiteConnection.CreateFile(KarsilastirmaDbYolu);
                using (var conn = KarsilastirmaAc())
                using (var cmd = conn.CreateCommand())
                {
                    // System.Data.SQLite runs the statements in this CommandText one after
                    // another. In hb_ilan, sira is read order, ikey the upper-cased SKU, nkey the
                    // value from HepsiburadaGrupKodu.Norm, and satis the price as
                    // invariant-culture text. WITHOUT ROWID stores each table in primary-key
                    // order.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS hb_ilan (
    magaza      TEXT NOT NULL,
    sira        INTEGER NOT NULL,
    ikey        TEXT NOT NULL,
    nkey        TEXT NOT NULL,
    sku         TEXT NOT NULL,
    stok        INTEGER,
    satis       TEXT,
    kilitli     INTEGER NOT NULL,
    dondurulmus INTEGER NOT NULL,
    askida      INTEGER NOT NULL,
    PRIMARY KEY (magaza, sira)
) WITHOUT ROWID;
CREATE UNIQUE INDEX IF NOT EXISTS ux_hb_ilan_ikey ON hb_ilan (magaza, ikey);
CREATE INDEX IF NOT EXISTS ix_hb_ilan_nkey ON hb_ilan (magaza, nkey, sira);
CREATE TABLE IF NOT EXISTS hb_hedef (
    magaza          TEXT NOT NULL,
    sira            INTEGER NOT NULL,
    nkey            TEXT NOT NULL,
    tedarikci       TEXT,
    urun_kodu       TEXT,
    sku             TEXT,
    ad              TEXT,
    hedef_stok      INTEGER NOT NULL,
    hedef_fiyat     TEXT,
    varyant         INTEGER NOT NULL,
    ana_kod         TEXT,
    varyant_barkodu TEXT,
    PRIMARY KEY (magaza, sira)
) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS ix_hb_hedef_nkey ON hb_hedef (magaza, nkey, sira);
CREATE TABLE IF NOT EXISTS hb_grup (
    magaza      TEXT NOT NULL,
    nkey        TEXT NOT NULL,
    ikinci      INTEGER NOT NULL,
    ilanda      INTEGER NOT NULL,
    varyantli   INTEGER NOT NULL,
    secilen     INTEGER,
    sentinel    INTEGER NOT NULL DEFAULT 0,
    tek_aday    INTEGER NOT NULL DEFAULT 0,
    s_tedarikci TEXT,
    s_urun_kodu TEXT,
    s_sku       TEXT,
    s_ad        TEXT,
    s_varyant   INTEGER,
    s_ana_kod   TEXT,
    s_not       TEXT,
    PRIMARY KEY (magaza, nkey)
) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS ix_hb_grup_ikinci ON hb_grup (magaza, ikinci);
CREATE TABLE IF NOT EXISTS hb_varyant (
    magaza TEXT NOT NULL,
    kod    TEXT NOT NULL,
    sira   INTEGER NOT NULL,
    barkod TEXT,
    stok   INTEGER NOT NULL,
    fiyat  TEXT NOT NULL,
    PRIMARY KEY (magaza, kod, sira)
) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS hb_yenikod (
    magaza TEXT NOT NULL,
    kod    TEXT NOT NULL,
    yeni   TEXT,
    PRIMARY KEY (magaza, kod)
) WITHOUT ROWID;";
                    cmd.ExecuteNonQuery();
                }
                // The count rises only after the tables exist, so a preparation that throws does
                // not need a release.
                _karsilastirmaAktif++;
            }
        }

        /// <summary>Karşılaştırma bitince çağrılır: son bırakan dosyayı siler; silinemezse ya da başka
        /// hazırlık hâlâ etkinse yalnız bu mağazanın satırları silinir.</summary>
        public static void KarsilastirmaBirak(string magaza)
        {
            // The decrement stops at zero, so an extra release does not drive the count negative.
            // When the count reaches zero and the file deletes, nothing is left to clean.
            // Otherwise, the row cleanup runs after the lock is released, so it does not block
            // other threads that are preparing, and it touches only this store's rows.
            lock (_karsilastirmaHazirlikKilidi)
            {
                if (_karsilastirmaAktif > 0) _karsilastirmaAktif--;
                if (_karsilastirmaAktif == 0 && KarsilastirmaDosyasiniSil()) return;
            }
            KarsilastirmaTemizle(magaza);
        }

        public static void KarsilastirmaTemizle(string magaza)
        {
            // One transaction removes this store from every scratch table together, and it is
            // retried as a whole on lock errors. The @m parameter is bound once and reused while
            // CommandText changes per table.
            KilideDayanikliYap(() =>
            {
                using (var conn = KarsilastirmaAc())
                using (var trans = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    foreach (string tablo in KarsilastirmaTablolari)
                    {
                        cmd.CommandText = "DELETE FROM " + tablo + " WHERE magaza = @m;";
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            });
        }

        /// <summary>Mağaza envanterini belleğe almadan hb_ilan'a aktarır; sira, okuma sırasıdır.
        /// Dönüş: kaç ilan satırı yazıldı.</summary>
        public static int KarsilastirmaIlanlariniYaz(string magaza, CancellationToken ct)
        {
            // sira starts at 1 and rises once per row read with a non-blank SKU; it sets hb_ilan's
            // key order and is returned. It restarts at 1 on every call, and the ON CONFLICT
            // clause covers only (magaza, ikey). A clash on (magaza, sira) therefore raises an
            // error, so this store should have no hb_ilan rows beforehand.
            int sira = 0;
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            using (var okuma = new SQLiteConnection(Baglanti))
            using (var conn = KarsilastirmaAc())
            {
                // The reading connection streams rows from the main file while the scratch
                // connection writes them, so the whole snapshot is never held in memory at once.
                okuma.Open();
                using (var reader = new SQLiteCommand("SELECT * FROM hb_envanter WHERE magaza=@m;", okuma))
                using (var ekle = new SQLiteCommand(@"
INSERT INTO hb_ilan (magaza, sira, ikey, nkey, sku, stok, satis, kilitli, dondurulmus, askida)
VALUES (@m, @sira, @ikey, @nkey, @sku, @stok, @satis, @kilitli, @donuk, @askida)
ON CONFLICT(magaza, ikey) DO UPDATE SET
     stok        = excluded.stok,
     satis       = excluded.satis,
     kilitli     = excluded.kilitli,
     dondurulmus = excluded.dondurulmus,
     askida      = excluded.askida;", conn))
                {
                    reader.Parameters.AddWithValue("@m", magaza);
                    // @m stays fixed for the run. The other parameters are kept in locals, so each
                    // row only sets their values.
                    ekle.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    var pSira = ekle.Parameters.Add("@sira", System.Data.DbType.Int64);
                    var pIkey = ekle.Parameters.Add("@ikey", System.Data.DbType.String);
                    var pNkey = ekle.Parameters.Add("@nkey", System.Data.DbType.String);
                    var pSku = ekle.Parameters.Add("@sku", System.Data.DbType.String);
                    var pStok = ekle.Parameters.Add("@stok", System.Data.DbType.Int32);
                    var pSatis = ekle.Parameters.Add("@satis", System.Data.DbType.String);
                    var pKilit = ekle.Parameters.Add("@kilitli", System.Data.DbType.Int32);
                    var pDonuk = ekle.Parameters.Add("@donuk", System.Data.DbType.Int32);
                    var pAskida = ekle.Parameters.Add("@askida", System.Data.DbType.Int32);

                    // trans is a plain variable, not a using, because it is replaced after every
                    // 5,000-row commit.
                    var trans = conn.BeginTransaction();
                    try
                    {
                        ekle.Transaction = trans;
                        int sayac = 0;
                        using (var rdr = reader.ExecuteReader())
                            while (rdr.Read())
                            {
                                EnvanterSatiri s = SatirOku(rdr);
                                if (string.IsNullOrWhiteSpace(s.Sku)) continue;
                                sira++;
                                pSira.Value = (long)sira;
                                // Because ikey is upper-cased, "abc1" and "ABC1" clash on
                                // ux_hb_ilan_ikey. The upsert then updates stock, price and flags
                                // but keeps the first row's sira, nkey and sku. The counter has
                                // already advanced, so the returned count includes the clashing
                                // row.
                                pIkey.Value = s.Sku.ToUpperInvariant();
                                pNkey.Value = HepsiburadaGrupKodu.Norm(s.Sku);
                                pSku.Value = s.Sku;
                                pStok.Value = s.Stok.HasValue ? (object)s.Stok.Value : DBNull.Value;
                                // The price becomes invariant-culture text; for example, 129.90m
                                // is stored as "129.90", keeping the decimal's digits and a dot
                                // separator whatever the machine's culture.
                                pSatis.Value = s.SatisFiyati.HasValue ? (object)s.SatisFiyati.Value.ToString(ic) : DBNull.Value;
                                pKilit.Value = s.Kilitli ? 1 : 0;
                                pDonuk.Value = s.Dondurulmus ? 1 : 0;
                                pAskida.Value = s.Askida ? 1 : 0;
                                ekle.ExecuteNonQuery();
                                // Every 5,000 rows the batch commits, and cancellation is checked
                                // between transactions. A cancel therefore keeps the rows
                                // committed so far and throws OperationCanceledException. trans is
                                // set to null first, so the finally block does not dispose an
                                // already disposed transaction.
                                if (++sayac >= 5000)
                                {
                                    trans.Commit();
                                    trans.Dispose();
                                    trans = null;
                                    ct.ThrowIfCancellationRequested();
                                    trans = conn.BeginTransaction();
                                    ekle.Transaction = trans;
                                    sayac = 0;
                                }
                            }
                        // Commits the last partial batch. If an exception occurs before this
                        // point, finally disposes the open transaction, rolling back only rows not
                        // yet committed.
                        trans.Commit();
                    }
                    finally
                    {
                        // The command is detached from the transaction before disposal, so it does
                        // not keep a reference to a disposed transaction.
                        ekle.Transaction = null;
                        if (trans != null) trans.Dispose();
                    }
                }
            }
            return sira;
        }

        // -----------------------------------------------------------------
        //  2) EŞİTLEME KOŞUSU
        // -----------------------------------------------------------------

        public static long KosuBaslat(string magaza, string tedarikci, bool sadeceKontrol)
        {
            long kosuId = 0;
            // If every attempt fails, KilideDayanikliYap throws, so a normal return always carries
            // the new row's id, never the initial 0.
            KilideDayanikliYap(() => { kosuId = KosuBaslatIc(magaza, tedarikci, sadeceKontrol); });
            return kosuId;
        }

        private static long KosuBaslatIc(string magaza, string tedarikci, bool sadeceKontrol)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
INSERT INTO hb_esitleme_kosu (magaza, tedarikci, baslangic, durum, sadece_kontrol)
VALUES (@m, @t, @b, 'SÜRÜYOR', @k);", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    // A null supplier is stored as "", not NULL.
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    // Local time in the sortable yyyy-MM-dd HH:mm:ss layout. The text comparisons
                    // in EskiKayitlariTemizleIc and DurumSayilari depend on this fixed-width form
                    // sorting in the same order as the times.
                    cmd.Parameters.AddWithValue("@b", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@k", sadeceKontrol ? 1 : 0);
                    cmd.ExecuteNonQuery();
                    // LastInsertRowId is tracked per connection, so reading it right after the
                    // insert on the same connection gives this row's id.
                    return conn.LastInsertRowId;
                }
            }
        }

        public static void KosuBitir(long kosuId, string durum, Dictionary<string, int> sayaclar, string notMetni)
        {
            KilideDayanikliYap(() => KosuBitirIc(kosuId, durum, sayaclar, notMetni));
        }

        private static void KosuBitirIc(long kosuId, string durum, Dictionary<string, int> sayaclar, string notMetni)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                var sutunlar = new List<string>
                {
                    "bitis=@bitis", "durum=@durum", "not_metni=@not"
                };
                if (sayaclar != null)
                    foreach (var kv in sayaclar)
                        sutunlar.Add(kv.Key + "=@" + kv.Key);

                using (var cmd = new SQLiteCommand("UPDATE hb_esitleme_kosu SET " +
                        string.Join(", ", sutunlar) + " WHERE id=@id;", conn))
                {
                    cmd.Parameters.AddWithValue("@bitis", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@durum", durum);
                    cmd.Parameters.AddWithValue("@not", (object)notMetni ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", kosuId);
                    if (sayaclar != null)
                        foreach (var kv in sayaclar)
                            cmd.Parameters.AddWithValue("@" + kv.Key, kv.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // -----------------------------------------------------------------
        //  3) PARTİ SONUCU (kayıt + HB'nin gerçek cevabı)
        // -----------------------------------------------------------------

        public sealed class SonucSatiri
        {
            /// <summary>
            /// The id returned by KosuBaslat; it is stored as given, without checking that the run
            /// exists.
            /// </summary>
            public long KosuId;
            public string Magaza;
            public string Tedarikci;
            public string Sku;
            public string HbSku;
            public string UrunAdi;
            public string Islem;
            public int? BizdekiStok;
            public decimal? BizdekiFiyat;
            public int? HbStok;
            public decimal? HbFiyat;
            /// <summary>
            /// Stored as given. PartiSonucuYaz later matches the exact text "Sonuç bekleniyor", so
            /// rows waiting for a batch outcome must be written with that value and with UploadId
            /// set.
            /// </summary>
            public string Durum;
            public string HataKodu;
            public string HataMesaji;
            public string UploadId;
        }

        public static void SonucYaz(IEnumerable<SonucSatiri> satirlar)
        {
            // Retried as a whole on lock errors, which inserts the entire batch again inside a
            // fresh transaction; satirlar is enumerated again on each attempt.
            KilideDayanikliYap(() => SonucYazIc(satirlar));
        }

        private static void SonucYazIc(IEnumerable<SonucSatiri> satirlar)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(@"
INSERT INTO hb_esitleme_sonuc
   (kosu_id, magaza, tedarikci, sku, hbsku, urun_adi, islem,
    bizdeki_stok, bizdeki_fiyat, hb_stok, hb_fiyat,
    durum, hata_kodu, hata_mesaji, upload_id, tarih)
VALUES
   (@kosu, @magaza, @tedarikci, @sku, @hbsku, @ad, @islem,
    @bStok, @bFiyat, @hStok, @hFiyat,
    @durum, @kod, @mesaj, @upload, @tarih);", conn, trans))
                {
                    foreach (var s in satirlar)
                    {
                        // Null entries are skipped; with no rows left, the transaction commits an
                        // empty batch.
                        if (s == null) continue;
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@kosu", s.KosuId);
                        // Magaza, Sku and Durum fall back to "" because magaza and sku are NOT
                        // NULL in the table; the other text fields keep NULL.
                        cmd.Parameters.AddWithValue("@magaza", s.Magaza ?? "");
                        cmd.Parameters.AddWithValue("@tedarikci", (object)s.Tedarikci ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@sku", s.Sku ?? "");
                        cmd.Parameters.AddWithValue("@hbsku", (object)s.HbSku ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ad", (object)s.UrunAdi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@islem", (object)s.Islem ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@bStok", s.BizdekiStok.HasValue ? (object)s.BizdekiStok.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@bFiyat", s.BizdekiFiyat.HasValue ? (object)(double)s.BizdekiFiyat.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@hStok", s.HbStok.HasValue ? (object)s.HbStok.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@hFiyat", s.HbFiyat.HasValue ? (object)(double)s.HbFiyat.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@durum", s.Durum ?? "");
                        cmd.Parameters.AddWithValue("@kod", (object)s.HataKodu ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@mesaj", (object)s.HataMesaji ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@upload", (object)s.UploadId ?? DBNull.Value);
                        // tarih is stamped at insert time rather than taken from the input.
                        // EskiKayitlariTemizleIc ages rows by this value, and DurumSayilari
                        // filters on it.
                        cmd.Parameters.AddWithValue("@tarih", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>Bir SKU'nun sonuç durumunu günceller; kosuId 0 ise tüm koşulardaki kayıtlar güncellenir.</summary>
        public static void SonucDurumGuncelle(long kosuId, string magaza, string sku, string durum,
                                              string hataKodu, string hataMesaji)
        {
            KilideDayanikliYap(() => SonucDurumGuncelleIc(kosuId, magaza, sku, durum, hataKodu, hataMesaji));
        }

        private static void SonucDurumGuncelleIc(long kosuId, string magaza, string sku, string durum,
                                              string hataKodu, string hataMesaji)
        {
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                // (@kosu = 0 OR kosu_id=@kosu) makes 0 a wildcard; for example, kosuId 0 with
                // store S and SKU X rewrites X's rows in every run for S. SKUs match exactly as
                // passed, without trimming. A null hataKodu or hataMesaji clears any earlier value
                // to NULL.
                using (var cmd = new SQLiteCommand(@"
UPDATE hb_esitleme_sonuc
   SET durum=@durum, hata_kodu=@kod, hata_mesaji=@mesaj
 WHERE magaza=@magaza AND sku=@sku AND (@kosu = 0 OR kosu_id=@kosu);", conn))
                {
                    cmd.Parameters.AddWithValue("@durum", durum);
                    cmd.Parameters.AddWithValue("@kod", (object)hataKodu ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@mesaj", (object)hataMesaji ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@kosu", kosuId);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@sku", sku);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Bir yükleme partisinin sonucunu, o partide "Sonuç bekleniyor" durumundaki
        /// SKU'lara yazar.</summary>
        public static void PartiSonucuYaz(string magaza, string uploadId,
                                          IEnumerable<KeyValuePair<string, KeyValuePair<string, string>>> skuDurumMesaj)
        {
            // Copies the input into a list first, so a retry replays the same rows even when the
            // source can only be enumerated once.
            var liste = new List<KeyValuePair<string, KeyValuePair<string, string>>>(skuDurumMesaj);
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
UPDATE hb_esitleme_sonuc
   SET durum=@durum, hata_mesaji=@mesaj
 WHERE magaza=@magaza AND sku=@sku AND upload_id=@upload AND durum='Sonuç bekleniyor';", conn, trans))
                    {
                        // Only rows still marked "Sonuç bekleniyor" for this store, SKU and upload
                        // id change. Applying the same batch result twice therefore changes
                        // nothing the second time, and SKUs that were not in that upload are
                        // ignored.
                        cmd.Parameters.Add("@durum", System.Data.DbType.String);
                        cmd.Parameters.Add("@mesaj", System.Data.DbType.String);
                        cmd.Parameters.Add("@magaza", System.Data.DbType.String).Value = magaza;
                        cmd.Parameters.Add("@sku", System.Data.DbType.String);
                        cmd.Parameters.Add("@upload", System.Data.DbType.String).Value = uploadId;
                        foreach (var satir in liste)
                        {
                            // Each pair's Key is the SKU, Value.Key the new status, and
                            // Value.Value the message, which is stored as NULL when null.
                            cmd.Parameters["@sku"].Value = satir.Key;
                            cmd.Parameters["@durum"].Value = satir.Value.Key;
                            cmd.Parameters["@mesaj"].Value = (object)satir.Value.Value ?? DBNull.Value;
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
            });
        }

        // ---- Okuma ------------------------------------------------------

        /// <summary>Verilen tarihten bu yana durum → sayı dağılımı.</summary>
        public static Dictionary<string, int> DurumSayilari(string baslangic)
        {
            // Not retried. baslangic is compared as text with tarih, so it must use the same
            // yyyy-MM-dd HH:mm:ss layout; a date-only yyyy-MM-dd value sorts before every time on
            // that day and so counts from midnight. GROUP BY is case-sensitive but the dictionary
            // is not, so for statuses differing only in case, the later count replaces the earlier
            // one.
            var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT durum, COUNT(*) FROM hb_esitleme_sonuc WHERE tarih >= @t GROUP BY durum;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", baslangic);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            sonuc[rdr.GetValue(0)?.ToString() ?? ""] = Convert.ToInt32(rdr.GetValue(1));
                }
            }
            return sonuc;
        }

        public static Dictionary<string, int> KosuDurumSayilari(long kosuId)
        {
            // Status counts for one run only; an unknown id returns an empty dictionary. Same
            // case-merging rule as DurumSayilari.
            var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT durum, COUNT(*) FROM hb_esitleme_sonuc WHERE kosu_id = @k GROUP BY durum;", conn))
                {
                    cmd.Parameters.AddWithValue("@k", kosuId);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            sonuc[rdr.GetValue(0)?.ToString() ?? ""] = Convert.ToInt32(rdr.GetValue(1));
                }
            }
            return sonuc;
        }

        /// <summary>Bakım: 10 günden eski sonuç ve bitmiş koşu kayıtlarını siler.</summary>
        public static int EskiKayitlariTemizle()
        {
            int sonuc = 0;
            // Returns only the number of result rows removed; deleted run rows are not counted.
            KilideDayanikliYap(() => { sonuc = EskiKayitlariTemizleIc(); });
            return sonuc;
        }

        private static int EskiKayitlariTemizleIc()
        {
            // The cutoff is now minus ten days in the stored text format. Run at 12:00 on day 20,
            // it removes results stamped before 12:00 on day 10.
            string eskiTarih = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                int silinen;
                using (var cmd = new SQLiteCommand("DELETE FROM hb_esitleme_sonuc WHERE tarih < @s;", conn))
                {
                    cmd.Parameters.AddWithValue("@s", eskiTarih);
                    silinen = cmd.ExecuteNonQuery();
                }
                // Runs with no bitis, meaning still running or never closed, are kept whatever
                // their age. Finished runs older than the cutoff are removed on their own, whether
                // or not their result rows remain.
                using (var cmd2 = new SQLiteCommand("DELETE FROM hb_esitleme_kosu WHERE bitis IS NOT NULL AND bitis < @s;", conn))
                {
                    cmd2.Parameters.AddWithValue("@s", eskiTarih);
                    cmd2.ExecuteNonQuery();
                }
                return silinen;
            }
        }
    }
}
