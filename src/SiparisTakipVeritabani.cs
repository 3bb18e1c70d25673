/*
 * Keeps a local SQLite record of per-order flags and notes, one row per (platform, order number)
 * pair. TablolariOlustur has to run before the other methods, because each of them assumes the
 * siparis_detaylari table already exists. The three Getir methods take a batch of order numbers
 * and return only the ones that meet a condition. The three Guncelle methods write one order at a
 * time with an insert-then-update pair that works whether or not the row exists yet. Every method
 * opens and closes its own connection, so calls share only the database file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.IO;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// All members are static and no connection is cached; the only state shared between calls is
    /// the database file location below.
    /// </summary>
    internal static class SiparisTakipVeritabani
    {
        /// <summary>
        /// A relative path, so the file is created and opened in the process's current working
        /// directory; if that directory changes, later calls use a different file.
        /// </summary>
        private static readonly string DbPath = "siparis_takip.sqlite";
        /// <summary>
        /// Rebuilt from DbPath on every access; Version=3 selects the SQLite 3 file format.
        /// </summary>
        private static string ConnectionString => "Data Source=" + DbPath + ";Version=3;";

        /// <summary>
        /// Creates the file when it is missing, then the table when it is missing, and leaves
        /// existing rows untouched, so it can run at every start-up.
        /// </summary>
        public static void TablolariOlustur()
        {
            if (!File.Exists(DbPath))
            {
                SQLiteConnection.CreateFile(DbPath);
            }

            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                // UNIQUE(platform, siparis_no) is what makes the INSERT OR IGNORE statements in
                // the update methods skip orders that already have a row. The same order number
                // can still appear once per platform. Flags are 0/1 integers that default to 0, so
                // a row created by one update method starts with every other flag off.
                string sql = @"CREATE TABLE IF NOT EXISTS siparis_detaylari (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    platform TEXT NOT NULL,
                    magaza TEXT,
                    siparis_no TEXT NOT NULL,
                    siparis_notu TEXT,
                    goruldu INTEGER DEFAULT 0,
                    yazdirildi INTEGER DEFAULT 0,
                    fatura_kesildi INTEGER DEFAULT 0,
                    etiket_basildi INTEGER DEFAULT 0,
                    islem_tarihi DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UNIQUE(platform, siparis_no)
                );";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the subset of siparisNolar marked as seen (goruldu = 1) for the given platform;
        /// numbers with no row, or with goruldu 0, are absent. Example: input [A, B, C] where only
        /// B has goruldu 1 gives {B}. Duplicate input numbers collapse into one set entry.
        /// </summary>
        public static HashSet<string> GorulenSiparisleriGetir(string platform, List<string> siparisNolar)
        {
            var gorulenler = new HashSet<string>();
            // An empty input returns an empty set without opening a connection.
            if (siparisNolar.Count == 0) return gorulenler;

            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                // Builds one named placeholder per input item, so three numbers give
                // "@p0,@p1,@p2". The numbers are then bound as parameters instead of being pasted
                // into the SQL, and the loop below must use the same @p{i} naming.
                string parametreler = string.Join(",", siparisNolar.Select((s, i) => $"@p{i}"));
                string sql = $"SELECT siparis_no FROM siparis_detaylari WHERE platform = @platform AND goruldu = 1 AND siparis_no IN ({parametreler})";
                
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    for (int i = 0; i < siparisNolar.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@p{i}", siparisNolar[i]);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only order numbers are collected, not the platform, so the result
                            // only makes sense together with the platform that was passed in.
                            gorulenler.Add(reader["siparis_no"].ToString());
                        }
                    }
                }
            }
            return gorulenler;
        }

        /// <summary>
        /// Upserts the seen flag. INSERT OR IGNORE creates the row with the flag when the
        /// (platform, siparisNo) pair is new, and the UPDATE then sets the flag and timestamp in
        /// every case. magaza is written only when the row is first created, so later calls with a
        /// different store name leave the stored one unchanged. Passing false clears the flag.
        /// </summary>
        public static void GorulduDurumunuGuncelle(string platform, string magaza, string siparisNo, bool goruldu)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                
                string insertSql = @"INSERT OR IGNORE INTO siparis_detaylari (platform, magaza, siparis_no, goruldu, islem_tarihi) 
                                     VALUES (@p, @m, @s, @g, CURRENT_TIMESTAMP);";
                string updateSql = @"UPDATE siparis_detaylari SET goruldu = @g, islem_tarihi = CURRENT_TIMESTAMP 
                                     WHERE platform = @p AND siparis_no = @s;";

                // On an existing pair this insert does nothing, which is why the update below must
                // still run.
                using (var cmd = new SQLiteCommand(insertSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.Parameters.AddWithValue("@g", goruldu ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }

                // Touches only goruldu and islem_tarihi, so the note and other flags on an
                // existing row survive.
                using (var cmd = new SQLiteCommand(updateSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.Parameters.AddWithValue("@g", goruldu ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns stored notes for the given order numbers, keyed by order number. Orders with no
        /// row, a NULL note or an empty note are left out, so a missing key means no usable note.
        /// Because the pair is unique, each key is read at most once.
        /// </summary>
        public static Dictionary<string, string> SiparisNotlariniGetir(string platform, List<string> siparisNolar)
        {
            var notlar = new Dictionary<string, string>();
            // An empty input returns an empty dictionary without opening a connection.
            if (siparisNolar.Count == 0) return notlar;

            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                string parametreler = string.Join(",", siparisNolar.Select((s, i) => $"@p{i}"));
                string sql = $"SELECT siparis_no, siparis_notu FROM siparis_detaylari WHERE platform = @platform AND siparis_no IN ({parametreler}) AND siparis_notu IS NOT NULL AND siparis_notu != ''";
                
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    for (int i = 0; i < siparisNolar.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@p{i}", siparisNolar[i]);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            notlar[reader["siparis_no"].ToString()] = reader["siparis_notu"].ToString();
                        }
                    }
                }
            }
            return notlar;
        }

        /// <summary>
        /// The same insert-then-update upsert as GorulduDurumunuGuncelle, applied to the note
        /// column; flags on an existing row are not touched. Storing an empty string makes
        /// SiparisNotlariniGetir skip that order from then on.
        /// </summary>
        public static void SiparisNotuGuncelle(string platform, string magaza, string siparisNo, string yeniNot)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                
                string insertSql = @"INSERT OR IGNORE INTO siparis_detaylari (platform, magaza, siparis_no, siparis_notu, islem_tarihi) 
                                     VALUES (@p, @m, @s, @n, CURRENT_TIMESTAMP);";
                string updateSql = @"UPDATE siparis_detaylari SET siparis_notu = @n, islem_tarihi = CURRENT_TIMESTAMP 
                                     WHERE platform = @p AND siparis_no = @s;";

                using (var cmd = new SQLiteCommand(insertSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.Parameters.AddWithValue("@n", yeniNot);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand(updateSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.Parameters.AddWithValue("@n", yeniNot);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same batch pattern as GorulenSiparisleriGetir, but it filters on etiket_basildi = 1
        /// instead of the seen flag.
        /// </summary>
        public static HashSet<string> EtiketBasilanSiparisleriGetir(string platform, List<string> siparisNolar)
        {
            var basilanlar = new HashSet<string>();
            if (siparisNolar.Count == 0) return basilanlar;

            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                string parametreler = string.Join(",", siparisNolar.Select((s, i) => $"@p{i}"));
                string sql = $"SELECT siparis_no FROM siparis_detaylari WHERE platform = @platform AND etiket_basildi = 1 AND siparis_no IN ({parametreler})";
                
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    for (int i = 0; i < siparisNolar.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@p{i}", siparisNolar[i]);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            basilanlar.Add(reader["siparis_no"].ToString());
                        }
                    }
                }
            }
            return basilanlar;
        }

        /// <summary>
        /// Sets etiket_basildi to 1 through the insert-then-update pair; there is no parameter here
        /// for clearing the flag.
        /// </summary>
        public static void EtiketBasildiDurumunuGuncelle(string platform, string magaza, string siparisNo)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                
                // The flag value is the literal 1 in both statements, so neither command binds a
                // flag parameter.
                string insertSql = @"INSERT OR IGNORE INTO siparis_detaylari (platform, magaza, siparis_no, etiket_basildi, islem_tarihi) 
                                     VALUES (@p, @m, @s, 1, CURRENT_TIMESTAMP);";
                string updateSql = @"UPDATE siparis_detaylari SET etiket_basildi = 1, islem_tarihi = CURRENT_TIMESTAMP 
                                     WHERE platform = @p AND siparis_no = @s;";

                using (var cmd = new SQLiteCommand(insertSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand(updateSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@s", siparisNo);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
