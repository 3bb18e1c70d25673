using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Ürün eşleştirme onay defteri — platformlar arası KALICI tamamlandı kaydı.
    ///
    /// Onay/red kararları `eslestirme_kayitlari.sqlite` içine KALICI yazılır ve
    /// platform bazında sözlük olarak geri okunur.
    ///
    /// Tablo adı: urun_onay_defteri.
    /// Her satır: (platform, anahtar, karar, kaynak, skor, tarih).
    /// Skorlar ayrıca urun_skorlari tablosunda (platform, anahtar, skor, tarih) tutulur.
    /// </summary>
    public static class UrunOnayDefteri
    {
        /// <summary>
        /// Every call opens its own connection to one file beside the executable, so approvals and
        /// scores from all platforms share that file.
        /// </summary>
        private static string BaglantiMetni()
        {
            string dosya = Path.Combine(Application.StartupPath, "eslestirme_kayitlari.sqlite");
            // WAL lets reads proceed while a write is in progress. BusyTimeout makes a locked
            // database wait up to 15000 ms (15 s) before the command fails.
            return $"Data Source={dosya};Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        }

        /// <summary>Tabloyu yoksa oluşturur. Idempotent — her yazma/okuma öncesi çağrılabilir.</summary>
        private static void TabloyuKur(SQLiteConnection conn)
        {
            // The primary key on (platform, anahtar) is what the ON CONFLICT upsert in Yaz relies
            // on. It compares text case-sensitively, so keys that differ only in case are separate
            // rows.
            const string sql = @"
CREATE TABLE IF NOT EXISTS urun_onay_defteri (
    platform TEXT NOT NULL,
    anahtar  TEXT NOT NULL,
    karar    TEXT NOT NULL,          -- 'onay' | 'red'
    kaynak   TEXT,                   -- 'elle' | 'ai_esik' | 'defter'
    skor     INTEGER,
    tarih    TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY (platform, anahtar)
);";
            using (var cmd = new SQLiteCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Kararı yazar/günceller. Aynı (platform, anahtar) önceki satırın üzerine yazar (karar değişebilir).
        /// kaynak: 'elle' | 'ai_esik' | 'defter'. skor: anlamı olmayan kaynaklara null gönderilir.
        /// </summary>
        public static void Yaz(string platform, string anahtar, bool onay, string kaynak, int? skor)
        {
            // A blank platform or key is ignored and nothing is written.
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(anahtar)) return;
            try
            {
                using (var conn = new SQLiteConnection(BaglantiMetni()))
                {
                    conn.Open();
                    TabloyuKur(conn);
                    const string sql = @"
INSERT INTO urun_onay_defteri (platform, anahtar, karar, kaynak, skor, tarih)
VALUES (@p, @a, @k, @kay, @s, datetime('now','localtime'))
ON CONFLICT(platform, anahtar) DO UPDATE SET
    karar = excluded.karar,
    kaynak = excluded.kaynak,
    skor = excluded.skor,
    tarih = excluded.tarih;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform);
                        // The key is trimmed before storing, but the platform is stored as given.
                        // Reads filter on the exact platform text.
                        cmd.Parameters.AddWithValue("@a", anahtar.Trim());
                        cmd.Parameters.AddWithValue("@k", onay ? "onay" : "red");
                        // A null source is stored as an empty string, not NULL.
                        cmd.Parameters.AddWithValue("@kay", kaynak ?? "");
                        // A null score is stored as SQL NULL, which the column allows.
                        cmd.Parameters.AddWithValue("@s", (object)skor ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* defter yazma hatası sessiz — eşleştirme akışını bozmasın */ }
        }

        /// <summary>Skor tablosunu yoksa oluşturur. Idempotent.</summary>
        private static void SkorTablosunuKur(SQLiteConnection conn)
        {
            const string sql = @"
CREATE TABLE IF NOT EXISTS urun_skorlari (
    platform TEXT NOT NULL,
    anahtar  TEXT NOT NULL,
    skor     INTEGER NOT NULL,
    tarih    TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY (platform, anahtar)
);";
            using (var cmd = new SQLiteCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Yalnızca skor kaydı yazar — onay/red kararına DOKUNMAZ; skor ayrı urun_skorlari
        /// tablosuna yazılır, aynı (platform, anahtar) için önceki skorun üzerine yazar.
        /// </summary>
        public static void SkorYaz(string platform, string anahtar, int skor)
        {
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(anahtar)) return;
            try
            {
                using (var conn = new SQLiteConnection(BaglantiMetni()))
                {
                    conn.Open();
                    // Scores live in a separate table, so writing a score never changes an
                    // approve/reject row, and the reverse also holds.
                    SkorTablosunuKur(conn);
                    const string sql = @"
INSERT INTO urun_skorlari (platform, anahtar, skor, tarih)
VALUES (@p, @a, @s, datetime('now','localtime'))
ON CONFLICT(platform, anahtar) DO UPDATE SET
    skor = excluded.skor, tarih = excluded.tarih;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform);
                        cmd.Parameters.AddWithValue("@a", anahtar.Trim());
                        cmd.Parameters.AddWithValue("@s", skor);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { /* sessiz */ }
        }

        /// <summary>Platforma ait tüm skor kayıtları [anahtar → son hesaplanan skor] (büyük/küçük harf duyarsız).</summary>
        public static Dictionary<string, int> SkorlariOku(string platform)
        {
            // Rows that differ only in key case collapse to one entry here. Whichever row is read
            // last wins.
            var sozluk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var conn = new SQLiteConnection(BaglantiMetni()))
                {
                    conn.Open();
                    SkorTablosunuKur(conn);
                    const string sql = "SELECT anahtar, skor FROM urun_skorlari WHERE platform = @p;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // A null platform queries for the empty string. That matches nothing
                        // written by SkorYaz, because blank platforms are never written.
                        cmd.Parameters.AddWithValue("@p", platform ?? "");
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string anahtar = rd["anahtar"]?.ToString();
                                if (string.IsNullOrWhiteSpace(anahtar)) continue;
                                // Values that do not parse as int are skipped rather than stored
                                // as zero.
                                if (int.TryParse(rd["skor"]?.ToString(), out int skor))
                                    sozluk[anahtar.Trim()] = skor;
                            }
                        }
                    }
                }
            }
            catch { }
            // On any error this returns an empty or partly filled dictionary, just as if no rows
            // existed.
            return sozluk;
        }


        /// <summary>
        /// Platforma ait tüm kayıtları [anahtar → onay?] sözlüğüne döndürür (lookup için hızlı okuma).
        /// Anahtar değeri büyük/küçük harf duyarsız (OrdinalIgnoreCase) — kullanıcı küçük harfli model
        /// girse dahi eşleşme sağlanır.
        /// </summary>
        public static Dictionary<string, bool> TumunuOku(string platform)
        {
            var sozluk = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var conn = new SQLiteConnection(BaglantiMetni()))
                {
                    conn.Open();
                    TabloyuKur(conn);
                    const string sql = "SELECT anahtar, karar FROM urun_onay_defteri WHERE platform = @p;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform ?? "");
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string anahtar = rd["anahtar"]?.ToString();
                                if (string.IsNullOrWhiteSpace(anahtar)) continue;
                                // Only the exact text "onay" reads as approved. Any other value,
                                // including "Onay", reads as rejected.
                                bool onay = rd["karar"]?.ToString() == "onay";
                                sozluk[anahtar.Trim()] = onay;
                            }
                        }
                    }
                }
            }
            catch { }
            return sozluk;
        }
    }
}
