/*
 * Stores, per marketplace, which sales categories and brands are selected for each store and
 * supplier pair, in a SQLite file picked by platform name. A save replaces the pair's whole list
 * in one transaction, creating the file and tables first. A read never creates anything and
 * returns an empty case-insensitive set when the file, table or rows are missing or any error
 * occurs. The four public one-line wrappers bind the shared GetirAsync and KaydetAsync to fixed
 * table and column names.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // SATIŞ KATEGORİLERİ VE SATIŞ MARKALARI
    // Platform (Trendyol/N11) + mağaza + tedarikçi bazında kategori ve marka listelerini
    // platformun SQLite veritabanında (satis_kategorileri, satis_markalari) tutar;
    // platform tipi parametre olarak verilir.
    public static class PazaryeriSatisFiltreleri
    {
        private static string DbYolu(string platform)
        {
            // Only "N11" in any letter case selects the N11 file; every other value, null
            // included, uses the Trendyol file.
            string dosya = string.Equals(platform, "N11", StringComparison.OrdinalIgnoreCase) ? "urun_bazli_kategori_eslestirme.sqlite" : "trendyol_urun_bazli_eslestirme.sqlite";
            return Path.Combine(Application.StartupPath, dosya);
        }

        private static string Baglanti(string platform)
        {
            // WAL journaling lets reads run while a save is in progress, and BusyTimeout waits up
            // to 15000 ms for a lock instead of failing at once.
            return "Data Source=" + DbYolu(platform) + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        }

        public static async Task EnsureTablolarAsync(string platform)
        {
            string yol = DbYolu(platform);
            // The empty file is created explicitly first; CREATE TABLE IF NOT EXISTS makes
            // repeated calls harmless.
            if (!File.Exists(yol)) SQLiteConnection.CreateFile(yol);
            using (var conn = new SQLiteConnection(Baglanti(platform)))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS satis_kategorileri (
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    kategori_yolu TEXT NOT NULL,
    PRIMARY KEY (magaza, tedarikci, kategori_yolu)
);", conn)) { await cmd.ExecuteNonQueryAsync(); }
                using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS satis_markalari (
    magaza TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    marka TEXT NOT NULL,
    PRIMARY KEY (magaza, tedarikci, marka)
);", conn)) { await cmd.ExecuteNonQueryAsync(); }
            }
        }

        private static async Task<HashSet<string>> GetirAsync(string platform, string tablo, string kolon, string magazaId, string tedarikci)
        {
            var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any failure, such as the tables not yet existing in a file created elsewhere,
            // discards partial rows and yields an empty set instead of throwing.
            try
            {
                if (!File.Exists(DbYolu(platform))) return sonuc;
                using (var conn = new SQLiteConnection(Baglanti(platform)))
                {
                    await conn.OpenAsync();
                    // Table and column names are placed into the SQL text, while store and
                    // supplier are bound parameters; a null store or supplier becomes an empty
                    // string here just as in KaydetAsync, so reads match saved rows.
                    using (var cmd = new SQLiteCommand($"SELECT {kolon} FROM {tablo} WHERE magaza = @m AND tedarikci = @t;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                string d = rdr[0]?.ToString();
                                // The set ignores case, so rows "Nike" and "nike" become one
                                // entry.
                                if (!string.IsNullOrWhiteSpace(d)) sonuc.Add(d);
                            }
                    }
                }
            }
            catch { sonuc.Clear(); }
            return sonuc;
        }

        private static async Task KaydetAsync(string platform, string tablo, string kolon, string magazaId, string tedarikci, IEnumerable<string> degerler)
        {
            await EnsureTablolarAsync(platform);
            using (var conn = new SQLiteConnection(Baglanti(platform)))
            {
                await conn.OpenAsync();
                using (var tx = conn.BeginTransaction())
                {
                    // Delete-then-insert inside one transaction: if any insert throws, disposing
                    // the uncommitted transaction rolls everything back and the previous list
                    // stays intact.
                    using (var cmd = new SQLiteCommand($"DELETE FROM {tablo} WHERE magaza = @m AND tedarikci = @t;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // A null list just clears the pair; blank entries are skipped.
                    foreach (var d in degerler ?? new List<string>())
                    {
                        if (string.IsNullOrWhiteSpace(d)) continue;
                        // INSERT OR IGNORE drops input duplicates on the primary key quietly; the
                        // key compares exactly, so values that differ only in letter case are kept
                        // as separate rows.
                        using (var cmd = new SQLiteCommand($"INSERT OR IGNORE INTO {tablo} (magaza, tedarikci, {kolon}) VALUES (@m, @t, @d);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                            cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                            cmd.Parameters.AddWithValue("@d", d);
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    tx.Commit();
                }
            }
        }

        public static Task<HashSet<string>> KategorileriGetirAsync(string platform, string magazaId, string tedarikci) { return GetirAsync(platform, "satis_kategorileri", "kategori_yolu", magazaId, tedarikci); }
        public static Task KategorileriKaydetAsync(string platform, string magazaId, string tedarikci, IEnumerable<string> kategoriler) { return KaydetAsync(platform, "satis_kategorileri", "kategori_yolu", magazaId, tedarikci, kategoriler); }
        public static Task<HashSet<string>> MarkalariGetirAsync(string platform, string magazaId, string tedarikci) { return GetirAsync(platform, "satis_markalari", "marka", magazaId, tedarikci); }
        public static Task MarkalariKaydetAsync(string platform, string magazaId, string tedarikci, IEnumerable<string> markalar) { return KaydetAsync(platform, "satis_markalari", "marka", magazaId, tedarikci, markalar); }
    }
}
