/*
 * Runs a full stock update for every store whose subscription has not expired, handling up to two
 * stores at a time. It fetches the store list as JSON through the store manager. For each store it
 * waits for a free semaphore slot, then starts a background task that processes that store and
 * frees the slot when done. A start line and an end line are written to richTextBox1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async System.Threading.Tasks.Task StartTamStokGuncellemeParallelAsync()
        {
            UIThreadHelper.AppendTextSafe(richTextBox1, "=== [HB] TAM STOK GÜNCELLEME (MAĞAZALAR PARALEL) BAŞLADI ===\r\n");
            
            using (var http = new System.Net.Http.HttpClient())
            {
                var manager = new HepsiburadaMagazaManager(http);
                
                // API'den mağaza kullanıcı bilgilerini çek
                dynamic resultJson = JsonConvert.DeserializeObject(await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync());
                // A null result, a success flag other than true, or a missing or empty store list
                // logs one line and returns before any store work starts.
                if (resultJson == null || resultJson.success != true || resultJson.magazalar == null || resultJson.magazalar.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Aboneliği bitmemiş mağaza bulunamadı.\r\n");
                    return;
                }
                
                // SQLite connection string (aynı normal sistem gibi)
                string sqliteConnectionString = @"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                
                // Adjustable concurrency limit
                const int maxConcurrency = 2;
                var gate = new System.Threading.SemaphoreSlim(maxConcurrency);
                
                try
                {
                    var tasks = new List<System.Threading.Tasks.Task>();
                    
                    // Her mağaza için paralel olarak çalıştır (throttled)
                    foreach (var m in resultJson.magazalar)
                    {
                        string merchantId = m.magaza_id.ToString();
                        string servisAnahtari = m.servis_anahtari.ToString();
                        string magazaAdi = m.magaza_adi.ToString();
                        
                        // New composite storage value: [MagazaAdi, merchantId]
                        string compositeValue = $"[{magazaAdi}, {merchantId}]";
                        
                        // Throttle acquire
                        await gate.WaitAsync();
                        // The loop waits for a slot before starting each task, so with five stores
                        // the third does not start until one of the first two finishes.
                        var t = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                await ProcessStoreSequentialSuppliersAsync(sqliteConnectionString, merchantId, servisAnahtari, magazaAdi, compositeValue);
                            }
                            finally
                            {
                                // Releasing in finally frees the slot even when a store throws, so
                                // the loop cannot wait forever for the next slot.
                                gate.Release();
                            }
                        });
                        tasks.Add(t);
                    }
                    
                    // If any store task throws, WhenAll rethrows only after every task has
                    // finished, and the closing log line below is then skipped.
                    await System.Threading.Tasks.Task.WhenAll(tasks);
                }
                finally
                {
                    gate.Dispose();
                }
            }
            
            UIThreadHelper.AppendTextSafe(richTextBox1, "=== [HB] TAM STOK GÜNCELLEME (MAĞAZALAR PARALEL) BİTTİ ===\r\n");
        }
    }
}
