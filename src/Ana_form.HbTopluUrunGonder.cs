/*
 * Runs a manual bulk product upload to Hepsiburada from a menu click. It fetches the non-expired
 * stores as JSON and reads each store's selected suppliers from the local SQLite table
 * magaza_tedarikci_secimi. It then calls HepsiburadaUrunGonder once per store and supplier pair,
 * each on a pool thread. A single-slot semaphore keeps those calls one at a time without blocking
 * the UI thread. Progress and errors are appended to richTextBox1.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SQLite;
using Newtonsoft.Json;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async void hepsiburadaTopluÜrünGönderManuelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Disabling the item stops a second click from starting an overlapping run; the
            // finally block re-enables it after an early return or an exception as well.
            if (sender is ToolStripMenuItem menuItem) menuItem.Enabled = false;
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Toplu ürün gönderimi başlıyor...\n");
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Her mağazada ZATEN AÇIK olan ürünler atlanacak; mağazanın ürün listesi yoksa önce Hepsiburada'dan indirilecek.\n");
                HbEnvanterKapisiOnbelleginiTemizle();

                using (HttpClient httpClient = new HttpClient())
                {
                    var magazaManager = new HepsiburadaMagazaManager(httpClient);
                    string fetchRes = await magazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();
                    var data = JsonConvert.DeserializeObject<dynamic>(fetchRes);
                    // The run stops here if the JSON is null, success is not true, or the store
                    // list is missing or empty.
                    if (data == null || data.success != true || data.magazalar == null || data.magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Aktif mağaza bulunamadı.\n");
                        return;
                    }

                    // WAL mode and a 15-second busy timeout let this reader wait for a lock
                    // instead of failing at once while another connection writes.
                    string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                    // With one slot, at most one upload is in flight. It is taken before each
                    // Task.Run and given back in that task's continuation.
                    var throttler = new SemaphoreSlim(initialCount: 1, maxCount: 1);
                    List<Task> tasks = new List<Task>();

                    foreach (var magaza in (IEnumerable<dynamic>)data.magazalar)
                    {
                        string merchantId = magaza.magaza_id?.ToString();
                        string servisAnahtari = magaza.servis_anahtari?.ToString();
                        string magazaAdi = magaza.magaza_adi?.ToString();
                        // A store without an id or a service key cannot be called, so it is logged
                        // and skipped.
                        if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari))
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Eksik mağaza kimliği/anahtarı, atlandı.\n");
                            continue;
                        }

                        // Supplier rows are matched by this exact label: store "Abc" with id 123
                        // gives "[Abc, 123]".
                        string magazaEtiketi = "[" + magazaAdi + ", " + merchantId + "]";
                        List<string> tedarikciler = new List<string>();
                        try
                        {
                            using (var conn = new SQLiteConnection(connectionString))
                            {
                                conn.Open();
                                string cmdText = @"
                            SELECT tedarikci
                            FROM magaza_tedarikci_secimi
                            WHERE platform = 'Hepsiburada' AND magaza = @magaza";

                                using (var cmd = new SQLiteCommand(cmdText, conn))
                                {
                                    cmd.Parameters.AddWithValue("@magaza", magazaEtiketi);
                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            // Values are trimmed, and blank or null ones are
                                            // dropped.
                                            string t = reader["tedarikci"]?.ToString()?.Trim();
                                            if (!string.IsNullOrWhiteSpace(t)) tedarikciler.Add(t);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Tedarikçi okuma hatası (" + magazaAdi + "): " + ex.Message + "\n");
                            // A read failure skips only this store; the loop goes on with the next
                            // one.
                            continue;
                        }

                        if (tedarikciler.Count == 0)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Mağaza için tedarikçi yok: " + magazaAdi + "\n");
                            continue;
                        }

                        foreach (string tedarikci in tedarikciler)
                        {
                            // The loop waits here until the previous upload's continuation
                            // releases the slot, so uploads run in list order.
                            await throttler.WaitAsync();
                            var task = Task.Run(() => HepsiburadaUrunGonder(
                                merchantId,
                                servisAnahtari,
                                magazaAdi,
                                tedarikci,
                                null,
                                null,
                                null,
                                true,
                                null,
                                null,
                                null
                            ))
                            .ContinueWith((System.Threading.Tasks.Task t) => {
                                // The fault is logged rather than rethrown, so the continuation
                                // completes normally and one failed upload does not make WhenAll
                                // throw or stop the batch.
                                if (t.IsFaulted)
                                {
                                    string hataMsg = t.Exception?.GetBaseException()?.Message ?? "bilinmeyen hata";
                                    UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Gönderim hatası (" + magazaAdi + " / " + tedarikci + "): " + hataMsg + "\n");
                                }
                                // Released on success and on fault alike; without it the next
                                // WaitAsync would wait forever and the run would hang.
                                throttler.Release();
                            });
                            tasks.Add(task);
                        }
                    }

                    // The list holds the continuation tasks, so this waits until every upload has
                    // finished and released its slot.
                    await Task.WhenAll(tasks);
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Toplu ürün gönderimi tamamlandı.\n");
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-upload tasks, such as a failed store fetch or bad JSON,
                // end the whole run here.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Toplu gönderimde beklenmeyen hata: " + ex.Message + "\n");
            }
            finally
            {
                if (sender is ToolStripMenuItem menuItemFinally) menuItemFinally.Enabled = true;
            }
        }
    }
}
