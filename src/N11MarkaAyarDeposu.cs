/*
 * Keeps n11 brand settings in a SQLite file beside the executable: one per store and supplier
 * pair, plus a single general setting shared by all stores. Each public method opens its own
 * connection, builds the tables it needs with idempotent SQL, runs one statement and closes the
 * connection, so callers need no setup call and no call order. Reads return a (mode, custom brand)
 * pair, or null when there is no row or the stored mode is blank. Oku falls back from a
 * supplier-specific row to the store's row with an empty supplier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public static class N11MarkaAyarDeposu
    {
        /// <summary>
        /// WAL journaling and BusyTimeout let a connection wait on a locked database instead of
        /// failing at once, because every method opens its own connection to the same file.
        /// </summary>
        private static string BaglantiMetni()
        {
            string yol = System.IO.Path.Combine(Application.StartupPath, "urun_bazli_kategori_eslestirme.sqlite");
            return $"Data Source={yol};Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        }

        /// <summary>
        /// Runs on every connection open and is idempotent. Both CREATE statements are IF NOT
        /// EXISTS, and INSERT OR IGNORE copies each n11_magaza_marka_ayarlari row into v2 with an
        /// empty tedarikci without overwriting v2 rows that already have that key. Because the copy
        /// repeats on every call, a v2 row with an empty tedarikci that is removed by Sil comes
        /// back on the next call if n11_magaza_marka_ayarlari still holds that magaza_id.
        /// </summary>
        private static void TabloyuKur(SQLiteConnection conn)
        {
            string sql = @"
CREATE TABLE IF NOT EXISTS n11_magaza_marka_ayarlari (
    magaza_id TEXT PRIMARY KEY,
    magaza_adi TEXT,
    marka_modu TEXT NOT NULL,
    ozel_marka TEXT,
    guncelleme_tarihi TEXT
);
CREATE TABLE IF NOT EXISTS n11_marka_ayarlari_v2 (
    magaza_id TEXT NOT NULL,
    tedarikci TEXT NOT NULL DEFAULT '',
    magaza_adi TEXT,
    marka_modu TEXT NOT NULL,
    ozel_marka TEXT,
    guncelleme_tarihi TEXT,
    PRIMARY KEY (magaza_id, tedarikci)
);
INSERT OR IGNORE INTO n11_marka_ayarlari_v2
    (magaza_id, tedarikci, magaza_adi, marka_modu, ozel_marka, guncelleme_tarihi)
SELECT magaza_id, '', magaza_adi, marka_modu, ozel_marka, guncelleme_tarihi
FROM n11_magaza_marka_ayarlari;";
            using (var komut = new SQLiteCommand(sql, conn))
            {
                komut.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Once magaza+tedarikci ile bakar, bulamazsa tedarikcisiz (varsayilan) kayda duser.
        /// Geriye uyumlu: eski cagrilar Oku(magazaId) hala calisir.
        /// </summary>
        public static Tuple<string, string> Oku(string magazaId, string tedarikci)
        {
            // A null supplier is looked up as "", the same key that Yaz and Sil store for null.
            var tam = OkuTam(magazaId, tedarikci ?? "");
            if (tam != null) return tam;
            // The fallback runs only for a non-empty supplier. For example, Oku("5", "X") with no
            // usable ("5", "X") row retries ("5", ""). Oku("5", null) or Oku("5", "") already
            // queried ("5", ""), so it returns null straight away.
            if (!string.IsNullOrEmpty(tedarikci)) return OkuTam(magazaId, "");
            return null;
        }

        public static Tuple<string, string> Oku(string magazaId)
        {
            return Oku(magazaId, "");
        }

        /// <summary>
        /// Exact-key lookup with no fallback. A blank or whitespace magazaId returns null without
        /// opening the database.
        /// </summary>
        public static Tuple<string, string> OkuTam(string magazaId, string tedarikci)
        {
            if (string.IsNullOrWhiteSpace(magazaId)) return null;
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                TabloyuKur(conn);
                using (var komut = new SQLiteCommand(
                    "SELECT marka_modu, ozel_marka FROM n11_marka_ayarlari_v2 WHERE magaza_id=@m AND tedarikci=@t LIMIT 1;", conn))
                {
                    komut.Parameters.AddWithValue("@m", magazaId);
                    komut.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var r = komut.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            string mod = r["marka_modu"] == DBNull.Value ? "" : r["marka_modu"].ToString();
                            string ozel = r["ozel_marka"] == DBNull.Value ? "" : r["ozel_marka"].ToString();
                            // A row whose mode is blank is treated like a missing row, which lets
                            // Oku go on to the store-wide row.
                            if (string.IsNullOrWhiteSpace(mod)) return null; // Bos kayit = eslestirme yok say (varsayilana duss)
                            return Tuple.Create(mod, ozel);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Upsert keyed on (magaza_id, tedarikci). A second call with the same pair replaces the
        /// store name, mode, custom brand and timestamp instead of adding a row. The timestamp is
        /// taken from SQLite's local time.
        /// </summary>
        public static void Yaz(string magazaId, string tedarikci, string magazaAdi, string mod, string ozelMarka)
        {
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                TabloyuKur(conn);
                using (var komut = new SQLiteCommand(@"
INSERT INTO n11_marka_ayarlari_v2 (magaza_id, tedarikci, magaza_adi, marka_modu, ozel_marka, guncelleme_tarihi)
VALUES (@m, @t, @a, @mod, @o, datetime('now','localtime'))
ON CONFLICT(magaza_id, tedarikci) DO UPDATE SET
    magaza_adi = excluded.magaza_adi,
    marka_modu = excluded.marka_modu,
    ozel_marka = excluded.ozel_marka,
    guncelleme_tarihi = excluded.guncelleme_tarihi;", conn))
                {
                    komut.Parameters.AddWithValue("@m", magazaId);
                    komut.Parameters.AddWithValue("@t", tedarikci ?? "");
                    komut.Parameters.AddWithValue("@a", magazaAdi ?? "");
                    // Unlike the other values, mod is passed without a null fallback, and
                    // marka_modu is NOT NULL in the table.
                    komut.Parameters.AddWithValue("@mod", mod);
                    komut.Parameters.AddWithValue("@o", ozelMarka ?? "");
                    komut.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes only the exact pair. A null supplier deletes the ("", store) row that Oku uses
        /// as the fallback.
        /// </summary>
        public static void Sil(string magazaId, string tedarikci)
        {
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                TabloyuKur(conn);
                using (var komut = new SQLiteCommand(
                    "DELETE FROM n11_marka_ayarlari_v2 WHERE magaza_id=@m AND tedarikci=@t;", conn))
                {
                    komut.Parameters.AddWithValue("@m", magazaId);
                    komut.Parameters.AddWithValue("@t", tedarikci ?? "");
                    komut.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// {magazaId, magazaAdi, tedarikci, marka_modu, ozel_marka}
        /// </summary>
        public static List<Tuple<string, string, string, string, string>> TumunuOku()
        {
            var liste = new List<Tuple<string, string, string, string, string>>();
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                TabloyuKur(conn);
                using (var komut = new SQLiteCommand(
                    "SELECT magaza_id, magaza_adi, tedarikci, marka_modu, ozel_marka FROM n11_marka_ayarlari_v2 ORDER BY magaza_adi, tedarikci;", conn))
                using (var r = komut.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string mid = r["magaza_id"] == DBNull.Value ? "" : r["magaza_id"].ToString();
                        string aid = r["magaza_adi"] == DBNull.Value ? "" : r["magaza_adi"].ToString();
                        string ted = r["tedarikci"] == DBNull.Value ? "" : r["tedarikci"].ToString();
                        string mod = r["marka_modu"] == DBNull.Value ? "" : r["marka_modu"].ToString();
                        string ozel = r["ozel_marka"] == DBNull.Value ? "" : r["ozel_marka"].ToString();
                        liste.Add(Tuple.Create(mid, aid, ted, mod, ozel));
                    }
                }
            }
            return liste;
        }

        /// <summary>
        /// Reads the single general row with id 1. It returns null when that row is missing or its
        /// mode is blank, which matches the per-store readers.
        /// </summary>
        public static Tuple<string, string> GenelOku()
        {
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                GenelTabloyuKur(conn);
                using (var komut = new SQLiteCommand(
                    "SELECT marka_modu, ozel_marka FROM urun_bazli_kategori_eslestirme_ayar WHERE id=1 LIMIT 1;", conn))
                using (var r = komut.ExecuteReader())
                {
                    if (r.Read())
                    {
                        string mod = r["marka_modu"] == DBNull.Value ? "" : r["marka_modu"].ToString();
                        string ozel = r["ozel_marka"] == DBNull.Value ? "" : r["ozel_marka"].ToString();
                        if (!string.IsNullOrWhiteSpace(mod))
                            return Tuple.Create(mod, ozel);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the general mode and brand into row id 1 and leaves that row's other columns
        /// untouched.
        /// </summary>
        public static void GenelYaz(string mod, string ozelMarka)
        {
            using (var conn = new SQLiteConnection(BaglantiMetni()))
            {
                conn.Open();
                GenelTabloyuKur(conn);
                using (var komut = new SQLiteCommand(@"
UPDATE urun_bazli_kategori_eslestirme_ayar SET marka_modu=@m, ozel_marka=@o WHERE id=1;", conn))
                {
                    komut.Parameters.AddWithValue("@m", mod);
                    komut.Parameters.AddWithValue("@o", ozelMarka ?? "");
                    // ExecuteNonQuery returns the affected row count. A count of 0 means row 1
                    // does not exist yet, so it is created with gorsel_sayisi and
                    // paralel_urun_sayisi set to 1.
                    if (komut.ExecuteNonQuery() == 0)
                    {
                        // Tablo bos ise INSERT yap (UPDATE 0 satir etkilediyse)
                        using (var komut2 = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme_ayar (id, gorsel_sayisi, marka_modu, ozel_marka, paralel_urun_sayisi)
VALUES (1, 1, @m, @o, 1);", conn))
                        {
                            komut2.Parameters.AddWithValue("@m", mod);
                            komut2.Parameters.AddWithValue("@o", ozelMarka ?? "");
                            komut2.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The general table lives in the same file but is created separately, so GenelOku and
        /// GenelYaz never trigger the v2 copy step.
        /// </summary>
        private static void GenelTabloyuKur(SQLiteConnection conn)
        {
            using (var komut = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS urun_bazli_kategori_eslestirme_ayar (
    id INTEGER PRIMARY KEY,
    gorsel_sayisi INTEGER,
    marka_modu TEXT,
    ozel_marka TEXT,
    paralel_urun_sayisi INTEGER
);", conn))
            {
                komut.ExecuteNonQuery();
            }
        }
    }
}
