/*
 * Adds tasks to a TaskQueue table in a SQLite database whose path is given at construction,
 * skipping any task with the same type and payload that is still queued or being processed. The
 * duplicate check and the insert run on one connection while the shared
 * GlobalLocks.SQLiteSemaphore is held, so callers that wait on that semaphore cannot interleave
 * between them. Failures are appended to a text log and never reach the caller.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class XmlServisi
    {
        /// <summary>
        /// Built once in the constructor from the database path; each call opens its own connection
        /// with it.
        /// </summary>
        public readonly string gorevlerConnectionString;

        public XmlServisi(string gorevlerDbYolu)
        {
            gorevlerConnectionString = $"Data Source={gorevlerDbYolu};Version=3;";
        }

        public async Task EnqueueTaskAsync(string taskType, string payload)
        {
            // Waited on outside the try so that the finally only releases a slot this call
            // actually acquired.
            await GlobalLocks.SQLiteSemaphore.WaitAsync();
            try
            {
                using (var conn = new SQLiteConnection(gorevlerConnectionString))
                {
                    await conn.OpenAsync();

                    // 1. ADIM: Aynı görev tipinde ve aynı payload'a (XML yolu) sahip bir 
                    // görev zaten varsa tekrar eklenmesini engelliyoruz.
                    string checkQuery = @"
                SELECT COUNT(*)
                FROM TaskQueue
                WHERE TaskType = @taskType
                  AND Payload = @payload
                  AND Status IN ('Sıraya Alındı', 'İşleniyor');
            ";

                    using (var checkCmd = new SQLiteCommand(checkQuery, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@taskType", taskType);
                        checkCmd.Parameters.AddWithValue("@payload", payload);

                        // SQLite returns COUNT(*) as a 64-bit integer, so the scalar unboxes to
                        // long and not int.
                        long mevcutSayi = (long)await checkCmd.ExecuteScalarAsync();
                        // Tasks in any status other than the two listed do not block a new
                        // identical task, so the same work can be queued again after that.
                        if (mevcutSayi > 0)
                        {
                            // AKTİF GÖREV FAZLALIKLARI ENGELLENDİ: Zaten aynı görev sırada bekliyor, yeni görev eklenmemeli.
                            return;
                        }
                    }

                    // 2. ADIM: Sıraya yeni görev ekle
                    string insertQuery = @"
                INSERT INTO TaskQueue (TaskType, Payload, Status)
                VALUES (@taskType, @payload, 'Sıraya Alındı');
            ";

                    // The status written here is one of the two the check above looks for, so this
                    // new row blocks further duplicates until its status changes.
                    using (var checkCmd = new SQLiteCommand(insertQuery, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@taskType", taskType);
                        checkCmd.Parameters.AddWithValue("@payload", payload);

                        await checkCmd.ExecuteNonQueryAsync();
                    }
                }
            }

            catch (SQLiteException sqlEx) when (sqlEx.Message.Contains("database is locked"))
            {
                // A locked database is logged and the task is not queued; the caller still sees a
                // normal completion.
                LogHata("XmlServisi - Database is locked hatası: " + sqlEx.Message);
            }
            
            catch (Exception ex)
            {
                LogHata("XmlServisi - Diğer hata: " + ex.Message);
            }
            finally
            {
                GlobalLocks.SQLiteSemaphore.Release();
            }
        }

        // Hata log fonksiyonu
        private void LogHata(string mesaj)
        {
            try
            {
                // A relative name, so the log lands in the process's current working directory.
                string hataDosyasi = "hatalar.txt";
                System.IO.File.AppendAllText(hataDosyasi, $"[{DateTime.Now}] {mesaj}{Environment.NewLine}");
            }
            catch
            {
                // Log yazma hatası olursa sessiz kal
            }
        }


    }

}
