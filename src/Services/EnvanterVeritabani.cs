using System;
using System.Data.SQLite;
using System.IO;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Envanter (_EnvanterData_SQLite.sqlite) veritabanı bakımı.
    /// </summary>
    public static class EnvanterVeritabani
    {
        // Sıkıştırmanın devreye girmesi için gereken boş alanın mutlak tabanı
        private const long EnAzBosluk = 256L * 1024 * 1024;

        /// <summary>
        /// Sadece gerektiğinde çalışır; sağlıklı bir dosyanın boyu değiştirilmez.
        /// Hata durumunda istisna fırlatmaz, açıklayıcı bir mesaj döndürür.
        /// </summary>
        public static string GerekirseSikistir(string dbYolu, string baglanti)
        {
            // Every outcome is returned as a message rather than thrown. Null means there was
            // nothing to do.
            try
            {
                // A missing database is not an error here, so no message is produced.
                if (!File.Exists(dbYolu)) { return null; }
                long dosyaBoyu = new FileInfo(dbYolu).Length;

                // Compaction runs when free pages reach 256 MB or a quarter of the file. A 100 MB
                // file with 30 MB free runs (120 ≥ 100), but a 1 GB file with 200 MB free is
                // skipped.
                long bosBayt;
                using (var conn = new SQLiteConnection(baglanti))
                {
                    conn.Open();
                    // freelist_count tam şişkinlik değil ama eşik kararı için yeterli ve
                    // tüm tabloyu tarayan SUM'dan ucuz
                    bosBayt = Sayi(conn, "PRAGMA page_size;") * Sayi(conn, "PRAGMA freelist_count;");

                    // Hem mutlak taban hem de göreli eşik: küçük dosyalarda gereksiz VACUUM yapma,
                    // zaten şişmemiş büyük dosyaları da sıkıştırma
                    if (bosBayt < EnAzBosluk && bosBayt * 4 < dosyaBoyu) { return null; }

                    // VACUUM geçici bir kopya açar; yer yoksa başlatmak bile mümkün değildir
                    long gerekenYer = 2 * (dosyaBoyu - bosBayt) + EnAzBosluk;
                    // GetFullPath resolves a relative path first so GetPathRoot yields a drive
                    // root for DriveInfo.
                    long bosYer = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dbYolu))).AvailableFreeSpace;
                    // For a 1000 MB file with 300 MB free, this requires 2 × 700 + 256 = 1656 MB
                    // on the drive.
                    if (bosYer < gerekenYer)
                    {
                        return Path.GetFileName(dbYolu) + " içinde " + Mb(bosBayt) + " boş alan var ama diskte yeterli yer olmadığı için " +
                               "sıkıştırılmadı (gereken " + Mb(gerekenYer) + ", boş " + Mb(bosYer) + ").";
                    }

                    // Kuyruktaki işlemleri ana dosyaya yazıp -wal/-shm yan dosyalarını sıfırlar
                    Calistir(conn, "PRAGMA wal_checkpoint(TRUNCATE);");
                    Calistir(conn, "VACUUM;");
                    // In WAL mode VACUUM writes through the WAL, so this second checkpoint lets
                    // the size read below reflect the compacted file.
                    Calistir(conn, "PRAGMA wal_checkpoint(TRUNCATE);");
                }

                long sonBoy = new FileInfo(dbYolu).Length;
                return Path.GetFileName(dbYolu) + " sıkıştırıldı: " + Mb(dosyaBoyu) + " → " + Mb(sonBoy) + ".";
            }
            catch (Exception ex)
            {
                // Sıkıştırma bir bakım işlemidir; başarısızlığı uygulamayı çökertmemeli
                return Path.GetFileName(dbYolu) + " sıkıştırılamadı (sonraki güncellemede yeniden denenecek): " + ex.Message;
            }
        }

        private static long Sayi(SQLiteConnection conn, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        private static void Calistir(SQLiteConnection conn, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // The timeout is in seconds (one hour), since VACUUM on a large file can run long.
                cmd.CommandTimeout = 3600;
                cmd.ExecuteNonQuery();
            }
        }

        private static string Mb(long bayt)
        {
            // Integer division truncates, so 1.9 MB shows as "1 MB" and anything under 1 MB as "0
            // MB".
            return (bayt / 1024 / 1024).ToString("N0") + " MB";
        }
    }
}
