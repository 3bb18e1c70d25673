/*
 * Runs one embedded SQL script against each of six SQLite files in turn, executing each script as
 * a single command on a connection to the file of the same name.
 */
using System.Data.SQLite;
using System.IO;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Programın yerel veritabanlarında (opencartdb, gorevler, kara_liste, ozel_ayarlar, trendyol_kontrol .sqlite) kodun okuyup hiç
    /// oluşturmadığı tabloları, programla gelen Sema/*.sql dosyalarından, eksikse oluşturur.
    /// </summary>
    public static class VeritabaniSemasi
    {
        public static void Olustur(string klasor = "")
        {
            foreach (string ad in new[] { "opencartdb", "gorevler", "kara_liste", "ozel_ayarlar", "trendyol_kontrol", "n11" })
            {
                string sql;
                // A name with no matching embedded resource gives a null stream, which
                // StreamReader rejects with an exception, so the remaining databases are skipped.
                using (var akis = typeof(VeritabaniSemasi).Assembly.GetManifestResourceStream("Opencart_Pazaryeri_Entegrasyonu.Sema." + ad + ".sql"))
                using (var okuyucu = new StreamReader(akis))
                    sql = okuyucu.ReadToEnd();
                // With the default empty folder, the path is relative to the working directory,
                // such as "gorevler.sqlite".
                using (var conn = new SQLiteConnection($"Data Source={Path.Combine(klasor, ad + ".sqlite")};Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                        cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
