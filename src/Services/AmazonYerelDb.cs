/*
 * Keeps a local SQLite database next to the executable and provides the reads and writes the
 * Amazon side of the integration needs: per-store settings, product-type names, sales category and
 * brand filters, new-listing drafts, global key/value settings, type suggestions and listing
 * types. Baglanti builds the connection string that every method uses. EnsureDatabaseAsync creates
 * all tables idempotently, and most public methods await it before opening their own short-lived
 * connection. The UrunTipOnerisi*, ListingTipi* and TipKaydetAsync methods skip that step, so
 * those tables must already exist from an earlier EnsureDatabaseAsync call. No connection is
 * shared between calls: each opens, uses and disposes its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Static facade over the amazon.sqlite file; it holds no fields, and all state lives in the
    /// database.
    /// </summary>
    public static class AmazonYerelDb
    {
        public static string DbYolu()
        {
            // Application.StartupPath ties the file to the folder of the running executable, so
            // every copy of the program keeps its own database.
            return Path.Combine(Application.StartupPath, "amazon.sqlite");
        }

        public static string Baglanti()
        {
            // WAL journaling lets readers proceed while one writer commits, and BusyTimeout makes
            // a locked database wait up to 15000 ms before a call fails, which matters because
            // every method opens a separate connection.
            return "Data Source=" + DbYolu()
                 + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        }

        /// <summary>
        /// Idempotent schema setup: every statement is CREATE TABLE IF NOT EXISTS, so repeated
        /// calls, which most methods here make, leave existing data untouched and only add missing
        /// tables.
        /// </summary>
        public static async Task EnsureDatabaseAsync()
        {
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Statements run in array order on one open connection; none of them references
                // another table, so the order is not load-bearing.
                foreach (string sql in new[]
                {
                    @"CREATE TABLE IF NOT EXISTS kategori_listesi (
                        category_id TEXT PRIMARY KEY,
                        category_name TEXT,
                        parent_id TEXT,
                        is_leaf TEXT,
                        eklenme_tarihi TEXT,
                        guncellenme_tarihi TEXT,
                        aktif_pasif TEXT,
                        platform TEXT)",
                    @"CREATE TABLE IF NOT EXISTS kategori_cek_kontrol (
                        platform TEXT PRIMARY KEY,
                        tarih TEXT)",
                    @"CREATE TABLE IF NOT EXISTS amazon_category_vectors (
                        category_id TEXT PRIMARY KEY,
                        full_path TEXT,
                        vector_json TEXT,
                        updated_utc TEXT)",
                    @"CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
                        platform TEXT, magaza TEXT, tedarikci TEXT,
                        urun_kodu TEXT, yeni_urun_kodu TEXT,
                        PRIMARY KEY (platform, magaza, tedarikci, urun_kodu))",
                    @"CREATE TABLE IF NOT EXISTS katalog_eslesme (
                        tedarikci TEXT NOT NULL,
                        urun_kodu TEXT NOT NULL,
                        barkod TEXT,
                        asin TEXT,
                        product_type TEXT,
                        durum TEXT NOT NULL,
                        skor REAL,
                        kart_adi TEXT,
                        sebep TEXT,
                        tarih TEXT,
                        PRIMARY KEY (tedarikci, urun_kodu))",
                    @"CREATE TABLE IF NOT EXISTS listing_tipleri (
                        magaza TEXT NOT NULL,
                        sku TEXT NOT NULL,
                        product_type TEXT,
                        tarih TEXT,
                        PRIMARY KEY (magaza, sku))",
                    @"CREATE TABLE IF NOT EXISTS ayarlar (
                        magaza TEXT PRIMARY KEY,
                        yeni_kart_acma TEXT NOT NULL DEFAULT '0')",
                    @"CREATE TABLE IF NOT EXISTS urun_tipleri (
                        tip_id TEXT PRIMARY KEY,
                        tip_adi TEXT NOT NULL,
                        gorunen_ad TEXT)",
                    @"CREATE TABLE IF NOT EXISTS satis_kategorileri (
                        magaza TEXT NOT NULL,
                        tedarikci TEXT NOT NULL,
                        kategori_yolu TEXT NOT NULL,
                        PRIMARY KEY (magaza, tedarikci, kategori_yolu))",
                    @"CREATE TABLE IF NOT EXISTS urun_tip_onerileri (
                        tedarikci TEXT NOT NULL,
                        urun_kodu TEXT NOT NULL,
                        tip_adi TEXT NOT NULL,
                        tarih TEXT,
                        PRIMARY KEY (tedarikci, urun_kodu))",
                    @"CREATE TABLE IF NOT EXISTS satis_markalari (
                        magaza TEXT NOT NULL,
                        tedarikci TEXT NOT NULL,
                        marka TEXT NOT NULL,
                        PRIMARY KEY (magaza, tedarikci, marka))",
                    @"CREATE TABLE IF NOT EXISTS genel_ayarlar (
                        anahtar TEXT PRIMARY KEY,
                        deger TEXT)",
                    @"CREATE TABLE IF NOT EXISTS yeni_kart_taslak (
                        magaza TEXT NOT NULL,
                        sku TEXT NOT NULL,
                        magaza_adi TEXT,
                        tedarikci TEXT,
                        urun_adi TEXT,
                        product_type TEXT,
                        govde TEXT,
                        tarih TEXT,
                        PRIMARY KEY (magaza, sku))"
                })
                {
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // Executed synchronously despite the async method, so the calling thread
                        // blocks for each DDL statement after the open completes.
                        cmd.ExecuteNonQuery();
                    }
                }

                // Runs only after all tables exist and receives the still-open connection, so
                // whatever it touches can rely on the schema being complete.
                AmazonTipCeviri.MevcutKayitlaraUygula(conn);
            }
        }

        /// <summary>
        /// Reads the per-store flag; the result is true only when a row exists and its trimmed text
        /// is exactly "1", so a missing store, NULL, "0" or any other text yields false.
        /// </summary>
        public static async Task<bool> YeniKartAcmaGetirAsync(string magazaId)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT yeni_kart_acma FROM ayarlar WHERE magaza = @m LIMIT 1;", conn))
                {
                    // The store id is trimmed here and in the save method, so " 5 " and "5"
                    // address the same row.
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    return obj != null && obj != DBNull.Value && obj.ToString().Trim() == "1";
                }
            }
        }

        /// <summary>
        /// Upserts the flag for one store as the text "1" or "0", matching what
        /// YeniKartAcmaGetirAsync compares against.
        /// </summary>
        public static async Task YeniKartAcmaKaydetAsync(string magazaId, bool acik)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
INSERT INTO ayarlar (magaza, yeni_kart_acma) VALUES (@m, @v)
ON CONFLICT(magaza) DO UPDATE SET yeni_kart_acma = @v;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    cmd.Parameters.AddWithValue("@v", acik ? "1" : "0");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Derives a stable numeric id from a type name: starting from a fixed 64-bit seed, each
        /// UTF-16 char of the trimmed name is XORed in and the result multiplied by a fixed
        /// constant, with unchecked wraparound. The result is deterministic across runs and
        /// machines. It is case-sensitive, so "Shoes" and "shoes" differ, while " Shoes " and
        /// "Shoes" match because of the trim.
        /// </summary>
        public static long TipIdUret(string tipAdi)
        {
            string n = (tipAdi ?? "").Trim();
            unchecked
            {
                ulong hash = 14695981039346656037UL;
                foreach (char c in n) { hash = (hash ^ c) * 1099511628211UL; }
                // Clearing the top bit keeps the result non-negative when cast to long.
                long id = (long)(hash & 0x7FFFFFFFFFFFFFFFUL);
                // Zero is mapped to 1, so the method never returns 0; a hash that lands on 1 and
                // one that lands on 0 therefore share the id 1.
                return id == 0 ? 1 : id;
            }
        }

        /// <summary>
        /// Uses the caller's already-open connection and does not call EnsureDatabaseAsync, so
        /// urun_tipleri must exist beforehand. Because tip_id comes from TipIdUret, saving the same
        /// trimmed name again updates its row, and any two names producing the same id end up
        /// sharing one row, with the later write winning.
        /// </summary>
        public static async Task TipKaydetAsync(SQLiteConnection acikConn,
            string tipAdi, string gorunenAd)
        {
            using (var cmd = new SQLiteCommand(@"
INSERT INTO urun_tipleri (tip_id, tip_adi, gorunen_ad)
VALUES (@id, @ad, @gorunen)
ON CONFLICT(tip_id) DO UPDATE SET tip_adi = @ad, gorunen_ad = @gorunen;", acikConn))
            {
                // The id is stored as decimal text in a TEXT column; TipAdiGetirAsync must be
                // given that same text form to find the row.
                cmd.Parameters.AddWithValue("@id", TipIdUret(tipAdi).ToString());
                cmd.Parameters.AddWithValue("@ad", (tipAdi ?? "").Trim());
                cmd.Parameters.AddWithValue("@gorunen", (gorunenAd ?? "").Trim());
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Looks up a type name by its id text; a missing row, NULL or blank name all return null,
        /// and otherwise the trimmed name is returned.
        /// </summary>
        public static async Task<string> TipAdiGetirAsync(string tipId)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT tip_adi FROM urun_tipleri WHERE tip_id = @id LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", (tipId ?? "").Trim());
                    object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string d = obj == null || obj == DBNull.Value ? null : obj.ToString();
                    return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
                }
            }
        }

        /// <summary>
        /// Returns the saved category paths for one store/supplier pair, compared case-sensitively
        /// (Ordinal). Rows are not trimmed on read because SatisKategorileriKaydetAsync already
        /// stores trimmed values; blank rows are skipped, and no match gives an empty set.
        /// </summary>
        public static async Task<HashSet<string>> SatisKategorileriGetirAsync(string magazaId, string tedarikci)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            var sonuc = new HashSet<string>(StringComparer.Ordinal);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    @"SELECT kategori_yolu FROM satis_kategorileri
                    WHERE magaza = @m AND tedarikci = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string k = rdr["kategori_yolu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) sonuc.Add(k);
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Replaces the whole category set for a store/supplier pair. The delete and all inserts
        /// share one transaction, so readers see either the old set or the new one. An empty
        /// sequence leaves the pair with no categories.
        /// </summary>
        public static async Task SatisKategorileriKaydetAsync(string magazaId, string tedarikci,
            IEnumerable<string> kategoriler)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var tx = conn.BeginTransaction())
                {
                    using (var del = new SQLiteCommand(
                        "DELETE FROM satis_kategorileri WHERE magaza = @m AND tedarikci = @t;", conn, tx))
                    {
                        del.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                        del.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                        // The delete must precede the inserts in the same transaction; otherwise
                        // paths removed by the user would survive alongside the new ones.
                        del.ExecuteNonQuery();
                    }
                    using (var ins = new SQLiteCommand(
                        @"INSERT OR IGNORE INTO satis_kategorileri (magaza, tedarikci, kategori_yolu)
                        VALUES (@m, @t, @k);", conn, tx))
                    {
                        // One command is prepared with fixed store and supplier values and only @k
                        // changes per row, avoiding a new command per item.
                        ins.Parameters.Add(new SQLiteParameter("@m", (magazaId ?? "").Trim()));
                        ins.Parameters.Add(new SQLiteParameter("@t", (tedarikci ?? "").Trim()));
                        ins.Parameters.Add(new SQLiteParameter("@k"));
                        foreach (string k in kategoriler)
                        {
                            // Blank entries are dropped and the rest trimmed, so " A/B " and "A/B"
                            // collapse into one row, with INSERT OR IGNORE absorbing the duplicate
                            // key.
                            if (string.IsNullOrWhiteSpace(k)) continue;
                            ins.Parameters["@k"].Value = k.Trim();
                            ins.ExecuteNonQuery();
                        }
                    }
                    // If enumeration or an insert throws, Commit is never reached and disposing
                    // the transaction rolls back the delete too, leaving the previous set intact;
                    // a null sequence fails this way at the foreach.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Same lookup as the category version, but brands are trimmed on read and collected
        /// case-insensitively. The table's key compares case-sensitively, so "Nike" and "NIKE" can
        /// be two rows yet appear as a single entry in the returned set.
        /// </summary>
        public static async Task<HashSet<string>> SatisMarkalariGetirAsync(string magazaId, string tedarikci)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    @"SELECT marka FROM satis_markalari
                    WHERE magaza = @m AND tedarikci = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string k = rdr["marka"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) sonuc.Add(k.Trim());
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Mirrors SatisKategorileriKaydetAsync for brands: an atomic delete-then-insert of the
        /// whole set for one store/supplier pair, with blank entries skipped, trimmed values and
        /// duplicates ignored.
        /// </summary>
        public static async Task SatisMarkalariKaydetAsync(string magazaId, string tedarikci,
            IEnumerable<string> markalar)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var tx = conn.BeginTransaction())
                {
                    using (var del = new SQLiteCommand(
                        "DELETE FROM satis_markalari WHERE magaza = @m AND tedarikci = @t;", conn, tx))
                    {
                        del.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                        del.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                        del.ExecuteNonQuery();
                    }
                    using (var ins = new SQLiteCommand(
                        @"INSERT OR IGNORE INTO satis_markalari (magaza, tedarikci, marka)
                        VALUES (@m, @t, @k);", conn, tx))
                    {
                        ins.Parameters.Add(new SQLiteParameter("@m", (magazaId ?? "").Trim()));
                        ins.Parameters.Add(new SQLiteParameter("@t", (tedarikci ?? "").Trim()));
                        ins.Parameters.Add(new SQLiteParameter("@k"));
                        foreach (string k in markalar)
                        {
                            if (string.IsNullOrWhiteSpace(k)) continue;
                            ins.Parameters["@k"].Value = k.Trim();
                            ins.ExecuteNonQuery();
                        }
                    }
                    // Until this commit, neither the delete nor any insert is visible; an
                    // exception before it restores the old brand list.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Saves or overwrites the draft keyed by store and SKU. Unlike most methods here, the keys
        /// are not trimmed, so callers must pass exactly the text later used for deletion; null
        /// arguments are stored as empty strings rather than NULL.
        /// </summary>
        public static async Task YeniKartTaslakKaydetAsync(string magazaId, string magazaAdi,
            string sku, string tedarikci, string urunAdi, string productType, string govdeJson)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
INSERT INTO yeni_kart_taslak (magaza, sku, magaza_adi, tedarikci, urun_adi, product_type, govde, tarih)
VALUES (@m, @s, @ma, @t, @u, @p, @g, @tr)
ON CONFLICT(magaza, sku) DO UPDATE SET
    magaza_adi = @ma, tedarikci = @t, urun_adi = @u,
    product_type = @p, govde = @g, tarih = @tr;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                    cmd.Parameters.AddWithValue("@s", sku ?? "");
                    cmd.Parameters.AddWithValue("@ma", magazaAdi ?? "");
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunAdi ?? "");
                    cmd.Parameters.AddWithValue("@p", productType ?? "");
                    cmd.Parameters.AddWithValue("@g", govdeJson ?? "");
                    // Local time in a fixed-width, largest-unit-first layout, so text ordering
                    // matches time order, which YeniKartTaslakListeleAsync relies on for ORDER BY
                    // tarih DESC.
                    cmd.Parameters.AddWithValue("@tr", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Plain data holder for one draft row; Tarih keeps the stored text timestamp rather than a
        /// parsed DateTime.
        /// </summary>
        public sealed class YeniKartTaslak
        {
            public string MagazaId, MagazaAdi, Sku, Tedarikci, UrunAdi, ProductType, GovdeJson, Tarih;
        }

        /// <summary>
        /// Lists every draft across all stores, newest first by the text timestamp; an empty table
        /// yields an empty list.
        /// </summary>
        public static async Task<List<YeniKartTaslak>> YeniKartTaslakListeleAsync()
        {
            var sonuc = new List<YeniKartTaslak>();
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
SELECT magaza, sku, magaza_adi, tedarikci, urun_adi, product_type, govde, tarih
FROM yeni_kart_taslak ORDER BY tarih DESC;", conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        sonuc.Add(new YeniKartTaslak
                        {
                            MagazaId    = r[0]?.ToString(),
                            Sku         = r[1]?.ToString(),
                            MagazaAdi   = r[2]?.ToString(),
                            Tedarikci   = r[3]?.ToString(),
                            UrunAdi     = r[4]?.ToString(),
                            ProductType = r[5]?.ToString(),
                            GovdeJson   = r[6]?.ToString(),
                            Tarih       = r[7]?.ToString(),
                        });
            }
            return sonuc;
        }

        /// <summary>
        /// Deletes one draft by exact, untrimmed store id and SKU; a key with no matching row is
        /// silently a no-op.
        /// </summary>
        public static async Task YeniKartTaslakSilAsync(string magazaId, string sku)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM yeni_kart_taslak WHERE magaza = @m AND sku = @s;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                    cmd.Parameters.AddWithValue("@s", sku ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the stored value unchanged, without trimming, when it is not blank; a missing
        /// key, NULL or whitespace value returns varsayilan. Because GenelAyarYazAsync stores null
        /// as "", writing null or blank makes later reads fall back to the default.
        /// </summary>
        public static async Task<string> GenelAyarOkuAsync(string anahtar, string varsayilan)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT deger FROM genel_ayarlar WHERE anahtar = @a LIMIT 1;", conn))
                {
                    // Keys are not trimmed in either the read or the write method, so " x" and "x"
                    // are different settings.
                    cmd.Parameters.AddWithValue("@a", anahtar ?? "");
                    object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string d = obj == null || obj == DBNull.Value ? null : obj.ToString();
                    return string.IsNullOrWhiteSpace(d) ? varsayilan : d;
                }
            }
        }

        /// <summary>
        /// Upserts one global setting: an insert for a new key, or an overwrite of deger for an
        /// existing one.
        /// </summary>
        public static async Task GenelAyarYazAsync(string anahtar, string deger)
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
INSERT INTO genel_ayarlar (anahtar, deger) VALUES (@a, @d)
ON CONFLICT(anahtar) DO UPDATE SET deger = @d;", conn))
                {
                    cmd.Parameters.AddWithValue("@a", anahtar ?? "");
                    cmd.Parameters.AddWithValue("@d", deger ?? "");
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Looks up the remembered type name for a supplier product; null when absent or blank. It
        /// does not call EnsureDatabaseAsync, so the table must already have been created.
        /// </summary>
        public static async Task<string> UrunTipOnerisiGetirAsync(string tedarikci, string urunKodu)
        {
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    @"SELECT tip_adi FROM urun_tip_onerileri
                    WHERE tedarikci = @t AND urun_kodu = @u LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    cmd.Parameters.AddWithValue("@u", (urunKodu ?? "").Trim());
                    object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string d = obj == null || obj == DBNull.Value ? null : obj.ToString();
                    return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
                }
            }
        }

        /// <summary>
        /// Silently does nothing when the product code or type name is blank; a null supplier is
        /// stored as an empty string, so such suggestions share one supplier key.
        /// </summary>
        public static async Task UrunTipOnerisiKaydetAsync(string tedarikci, string urunKodu, string tipAdi)
        {
            if (string.IsNullOrWhiteSpace(urunKodu) || string.IsNullOrWhiteSpace(tipAdi)) return;
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
INSERT INTO urun_tip_onerileri (tedarikci, urun_kodu, tip_adi, tarih)
VALUES (@t, @u, @a, @ta)
ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET tip_adi = @a, tarih = @ta;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", (tedarikci ?? "").Trim());
                    cmd.Parameters.AddWithValue("@u", urunKodu.Trim());
                    cmd.Parameters.AddWithValue("@a", tipAdi.Trim());
                    cmd.Parameters.AddWithValue("@ta", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the product type recorded for a store's SKU, trimmed, or null when none is
        /// stored; like the suggestion lookup, it assumes the schema exists.
        /// </summary>
        public static async Task<string> ListingTipiGetirAsync(string magazaId, string sku)
        {
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    @"SELECT product_type FROM listing_tipleri
                    WHERE magaza = @m AND sku = @s LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    cmd.Parameters.AddWithValue("@s", (sku ?? "").Trim());
                    object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string d = obj == null || obj == DBNull.Value ? null : obj.ToString();
                    return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
                }
            }
        }

        /// <summary>
        /// Records the product type used for a SKU in a store, replacing any earlier value and
        /// refreshing the timestamp; blank SKU or type makes the call a no-op.
        /// </summary>
        public static async Task ListingTipiKaydetAsync(string magazaId, string sku, string productType)
        {
            if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(productType)) return;
            using (var conn = new SQLiteConnection(Baglanti()))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
INSERT INTO listing_tipleri (magaza, sku, product_type, tarih)
VALUES (@m, @s, @p, @t)
ON CONFLICT(magaza, sku) DO UPDATE SET product_type = @p, tarih = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
                    cmd.Parameters.AddWithValue("@s", sku.Trim());
                    cmd.Parameters.AddWithValue("@p", productType.Trim());
                    cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
