/*
 * Runs a full price update for Hepsiburada stores: it fetches the stores whose subscription has
 * not expired, logs and stops if there are none, then hands each store to
 * ProcessStoreSequentialSuppliersForPriceAsync with at most two stores running at once. Start and
 * end lines are written to richTextBox1 through UIThreadHelper.
 */
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using Control = System.Windows.Forms.Control;
using Label = System.Windows.Forms.Label;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async Task StartTamFiyatGuncellemeParallelAsync()
        {
            UIThreadHelper.AppendTextSafe(richTextBox1, "=== [HB] TAM FİYAT GÜNCELLEME (MAĞAZALAR PARALEL) BAŞLADI ===\r\n");

            using (var http = new HttpClient())
            {
                var manager = new HepsiburadaMagazaManager(http);
                dynamic allMerchantsJson = JsonConvert.DeserializeObject(
                    await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync());

                // A null response, a success that is not true, or a missing or empty magazalar
                // list all count as having no stores, and the early return skips the finished
                // line.
                if (allMerchantsJson == null || allMerchantsJson.success != true || allMerchantsJson.magazalar == null || allMerchantsJson.magazalar.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Aboneliği bitmemiş mağaza bulunamadı.\r\n");
                    return;
                }

                // The store tasks run at the same time on one SQLite file, so the busy timeout
                // makes a blocked command wait up to 15000 ms for the lock before it fails.
                string sqliteConnectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                using (var gate = new System.Threading.SemaphoreSlim(2))
                {
                    var tasks = new List<Task>();
                    foreach (var m in allMerchantsJson.magazalar)
                    {
                        // These are locals declared inside the loop, so each task's lambda
                        // captures its own store's values.
                        string merchantId = m.magaza_id.ToString();
                        string servisAnahtari = m.servis_anahtari.ToString();
                        string magazaAdi = m.magaza_adi.ToString();
                        string compositeValue = "[" + magazaAdi + ", " + merchantId + "]";

                        // Waiting here pauses the loop itself: with five stores, the third starts
                        // only after one of the first two releases its slot.
                        await gate.WaitAsync();
                        var t = Task.Run(async () =>
                        {
                            try
                            {
                                await ProcessStoreSequentialSuppliersForPriceAsync(
                                    sqliteConnectionString,
                                    merchantId,
                                    servisAnahtari,
                                    magazaAdi,
                                    compositeValue);
                            }
                            finally
                            {
                                // Releasing in finally frees the slot even when a store throws, so
                                // later stores are not left waiting.
                                gate.Release();
                            }
                        });
                        tasks.Add(t);
                    }

                    // Awaiting inside the using block keeps the semaphore alive until every task
                    // has released it. A faulted store rethrows here, so the finished line is
                    // skipped.
                    await Task.WhenAll(tasks);
                }
            }

            UIThreadHelper.AppendTextSafe(richTextBox1, "=== [HB] TAM FİYAT GÜNCELLEME (MAĞAZALAR PARALEL) BİTTİ ===\r\n");
        }
    }
}
