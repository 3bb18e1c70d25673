/*
 * Sends supplier prices from the local SQLite product table to the Hepsiburada fast-listing
 * endpoint in batches of 1000. It also bulk-deletes Hepsiburada listings that the marketplace
 * reports as MISSING_INFO (and optionally WAITING), but only when they match SKUs recorded locally
 * for the same store and supplier. The delete path runs on a worker thread and works in order:
 * build the local SKU map, fetch the remote status sets, intersect them, send 50-SKU delete
 * requests and wait on each returned tracking id, logging every step to logincele.txt on the
 * desktop. Menu handlers open the Google Drive backup window, sign in and seed a 'Google' row in
 * yedekleme_hizmeti, and switch that row between 'Aktif' and 'Pasif'. A timer tick guarded by a
 * busy flag runs scheduled checks. The closing handler warns before interrupting a running
 * Hepsiburada delete, then stops timers, cancels the shared token and releases UI and database
 * resources before exiting.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OpenAI.Chat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Reads every urun_tablosu row whose kaynak_adi equals the supplier and maps each row to a
        /// fast-listing item. The items are posted in groups of 1000 with Basic auth built from the
        /// merchant id and service key. Progress and each batch result go to richTextBox1 through
        /// UIThreadHelper, and exceptions raised in the body are written there instead of being
        /// rethrown to the caller.
        /// </summary>
        private async Task SendHepsiburadaProductsAsync(
    string merchantId, string servisAnahtari,
    string magazaAdi, string tedarikci)
        {
            try
            {
                // One builder is reused for every log block and cleared after each append, so a
                // batch's text is never repeated in the next block.
                var logSb = new System.Text.StringBuilder();
                logSb.AppendLine($"[Hepsiburada] [FİYAT GÜNCELLEME] Mağaza: {magazaAdi} (ID: {merchantId})");
                logSb.AppendLine($"   -> Tedarikçi: {tedarikci}");
                UIThreadHelper.AppendTextSafe(richTextBox1, logSb.ToString());
                logSb.Clear();

                // WAL journal mode and a 15-second busy timeout let this read wait for a
                // concurrent writer on the same file instead of failing at once.
                string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                List<FastListingProduct> allProducts = new List<FastListingProduct>();

                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    // The supplier name is bound as a parameter, and every matching row is loaded
                    // into memory before any request is sent.
                    string query = "SELECT urun_kodu, urun_adi, fiyat FROM urun_tablosu WHERE kaynak_adi = @tedarikci";
                    using (var cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL urun_kodu or urun_adi becomes an empty string through
                                // ToString, while a NULL fiyat makes Convert.ToDecimal throw,
                                // which ends the whole run in the outer catch.
                                string urunKodu = reader["urun_kodu"].ToString();
                                string urunAdi = reader["urun_adi"].ToString();
                                decimal fiyat = Convert.ToDecimal(reader["fiyat"]);
                                // urun_kodu fills both merchantSku and barcode, and every item
                                // carries the same merchant id.
                                var product = new FastListingProduct
                                {
                                    merchant = merchantId,
                                    merchantSku = urunKodu,
                                    productName = urunAdi,
                                    barcode = urunKodu,
                                    price = fiyat
                                };

                                allProducts.Add(product);
                            }
                        }

                    }
                }

                // When the supplier has no rows, nothing is sent and no separator line is written.
                if (allProducts.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        "   -> Bu tedarikçiye ait ürün (fiyat) kaydı bulunamadı.\r\n");
                    return;
                }

                const int batchSize = 1000;
                // Example: 2500 products give Ceiling(2500 / 1000.0) = Ceiling(2.5) = 3 batches.
                // The double division keeps the remainder that integer division would drop.
                int totalBatches = (int)Math.Ceiling(allProducts.Count / (double)batchSize);

                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    // Slices the in-memory list. With 2500 products, batch index 2 skips 2000
                    // items and takes the remaining 500.
                    var batchProducts = allProducts.Skip(batchIndex * batchSize)
                                                   .Take(batchSize)
                                                   .ToList();

                    string url = "https://mpop.hepsiburada.com/product/api/products/fastlisting";
                    string jsonBody = JsonConvert.SerializeObject(batchProducts);
                    // The Basic credential is Base64 of the UTF-8 bytes of
                    // "merchantId:servisAnahtari".
                    string authInfo = $"{merchantId}:{servisAnahtari}";
                    string authHeaderValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));

                    // A new HttpClient with a 30-second timeout is created and disposed for each
                    // batch.
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(30);

                        var request = new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                        };

                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authHeaderValue);
                        request.Headers.Add("User-Agent", "normerex_dev");

                        try
                        {
                            var response = await client.SendAsync(request);
                            string responseContent = await response.Content.ReadAsStringAsync();

                            // A non-success status is logged with the batch number, item count,
                            // status and response body. The loop then moves to the next batch
                            // without a retry, and this path also skips the 2-second pause at the
                            // end of the loop.
                            if (!response.IsSuccessStatusCode)
                            {
                                logSb.AppendLine($"Batch {batchIndex + 1}/{totalBatches} - Ürün Sayısı: {batchProducts.Count}");
                                logSb.AppendLine($"StatusCode: {response.StatusCode} - {response.ReasonPhrase}");
                                logSb.AppendLine($"Yanıt: {responseContent}");
                                UIThreadHelper.AppendTextSafe(richTextBox1, logSb.ToString());
                                logSb.Clear();
                                continue;
                            }

                            // A success block records the same batch counter and the raw response
                            // body, so each batch's reply can be read in order in the text box.
                            logSb.AppendLine($"Batch {batchIndex + 1}/{totalBatches} - Ürün Sayısı: {batchProducts.Count}");
                            logSb.AppendLine($"Ürün gönderme işlemi başarılı.");
                            logSb.AppendLine($"Yanıt: {responseContent}");
                            UIThreadHelper.AppendTextSafe(richTextBox1, logSb.ToString());
                            logSb.Clear();
                        }
                        catch (Exception httpEx)
                        {
                            // A transport error or timeout affects only this batch: it is
                            // reported, and the loop continues after the pause.
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"İstek sırasında hata oluştu: {httpEx.Message}\r\n");
                        }
                    }

                    // Two-second gap between consecutive requests, reached after a success or a
                    // caught exception.
                    await Task.Delay(2000);
                }

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "-----------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                // Failures outside the per-request try, such as a database or conversion error,
                // stop all remaining batches and are reported here.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"Hepsiburada fiyat güncellemesi sırasında hata oluştu: {ex.Message}\r\n");
            }
        }




        /// <summary>
        /// Shows contextMenuStrip4 anchored at the bottom-left corner of pictureBox10, so the menu
        /// drops down just below the picture.
        /// </summary>
        private void pictureBox10_Click(object sender, EventArgs e)
        {
            contextMenuStrip4.Show(pictureBox10, new Point(0, pictureBox10.Height));
        }

        private void toolStripMenuItem16_Click(object sender, EventArgs e)
        {
            // “Google Drive Hizmeti” yönetim sayfasını aç
            if (GoogleDriveYedeklemeHizmeti == null || GoogleDriveYedeklemeHizmeti.IsDisposed)
            {
                // The field holds at most one window. A new one is created only when none exists
                // or the previous one was closed and disposed; otherwise the open window is
                // brought forward.
                GoogleDriveYedeklemeHizmeti = new GoogleDriveYedeklemeHizmeti();
                GoogleDriveYedeklemeHizmeti.Show();
            }
            else
            {
                GoogleDriveYedeklemeHizmeti.BringToFront();
            }
        }

        /// <summary>
        /// After a successful Google sign-in, makes sure a 'Google' row exists in
        /// yedekleme_hizmeti. It inserts one as 'Aktif' only when the count is zero, so repeated
        /// sign-ins do not add more rows and do not change an existing row's state.
        /// </summary>
        private async void toolStripMenuItem14_Click(object sender, EventArgs e)
        {
            // Google hesabıyla giriş yapıp kimlik doğrulama işlemini başlat
            var service = await GoogleDriveHelper.AuthenticateUserAsync();

            // A null service from AuthenticateUserAsync is treated as a failed sign-in and only
            // the failure message is shown.
            if (service != null)
            {
                MessageBox.Show("Google hesabına başarıyla bağlandı!");

                string dbFilePath = "opencartdb.sqlite";

                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={dbFilePath};Version=3;"))
                {
                    conn.Open();

                    // Var olan Google yedekleme hizmeti kaydı var mı diye kontrol edelim
                    string checkQuery = "SELECT COUNT(*) FROM yedekleme_hizmeti WHERE hizmet_platformu = @platform";
                    using (var checkCmd = new System.Data.SQLite.SQLiteCommand(checkQuery, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@platform", "Google");
                        // ExecuteScalar returns the COUNT as a boxed integer, which
                        // Convert.ToInt32 turns into an int for the zero check.
                        int existingRecords = Convert.ToInt32(checkCmd.ExecuteScalar());

                        // Eğer daha önce hiç Google yedekleme hizmeti kaydı yoksa ekle
                        if (existingRecords == 0)
                        {
                            // A new row starts as 'Aktif', which the two toggle handlers below
                            // later switch.
                            string insertQuery = "INSERT INTO yedekleme_hizmeti (hizmet_platformu, aktif_pasif) VALUES (@platform, 'Aktif')";
                            using (var insertCmd = new System.Data.SQLite.SQLiteCommand(insertQuery, conn))
                            {
                                insertCmd.Parameters.AddWithValue("@platform", "Google");
                                insertCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Google hesabına bağlanılamadı!");
            }
        }

        /// <summary>
        /// Runs timerIslemleri's periodic checks with the shared cancellation token. timerCalisiyor
        /// prevents overlapping runs: while a previous tick's await is pending, new ticks return at
        /// once. The finally block clears the flag even when the work throws or is cancelled.
        /// </summary>
        private async void Timer1_Tick(object sender, EventArgs e)
        {
            // Once the closing handler has cancelled _cts, ticks that are still queued do nothing.
            if (_cts.IsCancellationRequested)
                return;

            if (timerCalisiyor) return;
            timerCalisiyor = true;

            try
            {
                await timerIslemleri.IslemleriKontrolEtAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Normal: Timer durdurulduğunda
            }
            catch (Exception ex)
            {
                // Other errors are handed to LogHata so they do not escape this async void
                // handler.
                LogHata($"Timer1_Tick hata: {ex.Message}");
            }
            finally
            {
                timerCalisiyor = false;
            }
        }

        private void LogHata(string mesaj)
        {
        }

        /// <summary>
        /// Switches the Google backup row from 'Pasif' to 'Aktif'. ExecuteScalar returns null when
        /// no row matches, which is taken to mean the user has not signed in yet. A value that is
        /// already 'Aktif', or any other text, leaves the table unchanged and shows no message.
        /// </summary>
        private void açıkToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string dbFilePath = "opencartdb.sqlite";

            using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={dbFilePath};Version=3;"))
            {
                conn.Open();

                // Önce kaydın varlığını ve durumunu kontrol edelim
                string checkQuery = "SELECT aktif_pasif FROM yedekleme_hizmeti WHERE hizmet_platformu = @platform";
                using (var checkCmd = new System.Data.SQLite.SQLiteCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@platform", "Google");
                    // If several Google rows exist, only the first row's value is read here, but
                    // the UPDATE below changes every Google row.
                    var durum = checkCmd.ExecuteScalar();

                    if (durum == null)
                    {
                        MessageBox.Show("Lütfen önce Google Drive hesabına giriş yapın!", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Eğer durum "Pasif" ise "Aktif"e çeviriyoruz
                    if (durum.ToString() == "Pasif")
                    {
                        // The WHERE clause matches on platform only, so the update affects all
                        // 'Google' rows.
                        string updateQuery = "UPDATE yedekleme_hizmeti SET aktif_pasif='Aktif' WHERE hizmet_platformu=@platform";
                        using (var updateCmd = new System.Data.SQLite.SQLiteCommand(updateQuery, conn))
                        {
                            updateCmd.Parameters.AddWithValue("@platform", "Google");
                            updateCmd.ExecuteNonQuery();
                            MessageBox.Show("Google Drive yedekleme hizmeti aktif edildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of the handler above: switches the Google backup row from 'Aktif' to 'Pasif',
        /// with the same null check for a missing row and no action for any other value.
        /// </summary>
        private void kapalıToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string dbFilePath = "opencartdb.sqlite";

            using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={dbFilePath};Version=3;"))
            {
                conn.Open();

                // Önce kaydın varlığını kontrol edelim
                string checkQuery = "SELECT aktif_pasif FROM yedekleme_hizmeti WHERE hizmet_platformu = @platform";
                using (var checkCmd = new System.Data.SQLite.SQLiteCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@platform", "Google");
                    // Null means no Google row exists, since the column is read only from matching
                    // rows.
                    var durum = checkCmd.ExecuteScalar();

                    if (durum == null)
                    {
                        MessageBox.Show("Lütfen önce Google Drive hesabına giriş yapın!", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Eğer durum "Aktif" ise "Pasif"e çeviriyoruz
                    if (durum.ToString() == "Aktif")
                    {
                        // Only an exact 'Aktif' value reaches this update; the comparison is
                        // case-sensitive ordinal string equality.
                        string updateQuery = "UPDATE yedekleme_hizmeti SET aktif_pasif='Pasif' WHERE hizmet_platformu=@platform";
                        using (var updateCmd = new System.Data.SQLite.SQLiteCommand(updateQuery, conn))
                        {
                            updateCmd.Parameters.AddWithValue("@platform", "Google");
                            updateCmd.ExecuteNonQuery();
                            MessageBox.Show("Google Drive yedekleme hizmeti pasif edildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first close request is cancelled so this async void handler can finish cleanup and
        /// await TokeniSil before calling Application.Exit. _isClosing makes any later close event
        /// return at once without setting Cancel, which lets the form close at that point.
        /// </summary>
        private async void Ana_form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Zaten işlem yapılıyorsa çık
            if (_isClosing)
                return;

            // Hepsiburada silme işlemi sürüyorsa kullanıcıya sor
            if (e.CloseReason == CloseReason.UserClosing && HbKapatSilSuruyor())
            {
                // The warning appears only for user-initiated closes while HbKapatSilSuruyor
                // reports a running delete. The second button (No) is the default, and choosing it
                // keeps the form open with _isClosing still false.
                var result = MessageBox.Show(this,
                    "Hepsiburada ilan silme işlemi sürüyor (Satışa Kapat / Sil ya da Mağaza Sıfırlama). Kapatırsanız işlem yarıda kalır ve rapor yazılmaz.\r\n\r\nYine de kapatılsın mı?",
                    "NormeRex",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Devam edilirse kapanış akışı mevcut temizlik ile devam eder.
            }

            // İlk kez kapanıyorsa kapanışı iptal et
            e.Cancel = true;
            // The flag is set before any await so that re-entrant closes during teardown skip
            // straight through.
            _isClosing = true;

            // Timer'ları durdur
            Timer1.Stop();
            // Both timers stop before the token is cancelled, so no new tick starts work during
            // teardown.
            _stockPriceTimer.Stop();
            _stockPriceTimer.Dispose();

            // İptal tokenini kullan
            _cts?.Cancel();

            // Kuyruk işleyicisini durdur
            gorevKuyrugu?.GorevIslemeyiDurdur();

            // WPF animasyonunu durdur
            kayanYaziControl?.StopAnimation();
            // The field is cleared so later code sees no control to animate.
            kayanYaziControl = null;

            // ElementHost dispose
            if (elementHost1 != null && !elementHost1.IsDisposed)
            {
                // The hosted child is detached before the host is disposed.
                if (elementHost1.Child != null)
                {
                    elementHost1.Child = null;
                }
                elementHost1.Dispose();
                elementHost1 = null;
            }

            // Veritabanı bağlantısını kapat
            GlobalConnection.CloseConnection();

            // The form stays alive during this await because the close was cancelled earlier.
            await TokeniSil();
            // Uygulamayı kapat
            Application.Exit();
        }


        /// <summary>
        /// Deletes listings that are in MISSING_INFO, or also in WAITING when
        /// incelenecekleriDeDahilEt is true, but only when their merchantSku appears in the local
        /// sent-SKU map for this store and supplier. The whole run is on a thread-pool task and
        /// reports only to logincele.txt on the desktop, never to the form. Errors are logged there
        /// and not rethrown, so the awaiting caller always completes normally.
        /// </summary>
        private async Task HepsiburadaAksiyonBekleyenleriTopluSil(
        string merchantId,
        string servisAnahtari,
        string magazaAdi,
        string tedarikci,
        bool incelenecekleriDeDahilEt = false)
        {
            await Task.Run(async () =>
            {
                // Same desktop path that GetHepsiburadaDesktopLogPath builds.
                string logFilePath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "logincele.txt");

                // Local writer that appends without taking _hepsiburadaLogLock and discards any IO
                // error, so a locked or missing file cannot stop the deletion.
                void Log(string text)
                {
                    try
                    {
                        System.IO.File.AppendAllText(logFilePath, text, Encoding.UTF8);
                    }
                    catch
                    {
                    }
                }

                Log(Environment.NewLine +
                    "==================================================" + Environment.NewLine +
                    "Tarih: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "HepsiburadaAksiyonBekleyenleriTopluSil başladı" + Environment.NewLine +
                    "Mağaza: " + magazaAdi + Environment.NewLine +
                    "MerchantId: " + merchantId + Environment.NewLine +
                    "Tedarikçi: " + tedarikci + Environment.NewLine +
                    "İncelenecekleri dahil et: " + incelenecekleriDeDahilEt + Environment.NewLine);

                // Blank credentials end the run before any database or network access, leaving
                // only the header and this error in the log.
                if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari))
                {
                    Log("[HATA] Merchant ID veya Servis Anahtarı boş." + Environment.NewLine);
                    return;
                }

                // Example: magazaAdi " Shop " and merchantId "m1" give "[Shop, m1]". A null name
                // or id becomes an empty part instead of throwing.
                string storeTag = $"[{(magazaAdi ?? string.Empty).Trim()}, {(merchantId ?? string.Empty).Trim()}]";

                string sqLiteView = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                // The second database is opened with a 60-second busy timeout, longer than the
                // main database's 15 seconds.
                string sqLiteViewCek = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";
                string hbBaseUrl = "https://mpop.hepsiburada.com";

                var swAll = Stopwatch.StartNew();

                try
                {
                    // 1) Yerel gönderim haritası: merchantSku -> rootProduct (parentProductCode)
                    Dictionary<string, string> localSentSkuToRootProductMap =
                        await BuildLocalHepsiburadaSentSkuMapAsync(
                            sqLiteView,
                            sqLiteViewCek,
                            storeTag,
                            tedarikci,
                            Log).ConfigureAwait(false);

                    // An empty map means nothing can match, so the remote status calls are
                    // skipped.
                    if (localSentSkuToRootProductMap.Count == 0)
                    {
                        Log("[BİLGİ] Yerel tarafta silme için uygun SKU bulunamadı." + Environment.NewLine);
                        return;
                    }

                    Log("[BİLGİ] Yerel gönderim haritası hazırlandı. Adet: " +
                        localSentSkuToRootProductMap.Count.ToString(CultureInfo.InvariantCulture) +
                        Environment.NewLine);

                    // 2) Hepsiburada tarafında problemli statüdeki SKU'ları getir
                    HashSet<string> remoteProblemSkus =
                        await GetMerchantSkusByStatusAsync(
                            hbBaseUrl,
                            merchantId,
                            servisAnahtari,
                            "MISSING_INFO",
                            false,
                            Log).ConfigureAwait(false);

                    if (incelenecekleriDeDahilEt)
                    {
                        HashSet<string> waitingSkus =
                            await GetMerchantSkusByStatusAsync(
                                hbBaseUrl,
                                merchantId,
                                servisAnahtari,
                                "WAITING",
                                false,
                                Log).ConfigureAwait(false);

                        // UnionWith merges WAITING into the MISSING_INFO set, so a SKU listed in
                        // both statuses is kept once.
                        remoteProblemSkus.UnionWith(waitingSkus);
                    }

                    Log("[BİLGİ] HB problemli statüde bulunan toplam SKU: " +
                        remoteProblemSkus.Count.ToString(CultureInfo.InvariantCulture) +
                        Environment.NewLine);

                    // 3) Yerelde gönderdiğimiz SKU'larla kesiştir
                    var silinecekMerchantSkular = new List<string>();

                    // Only SKUs that are both in the local map and in the remote problem set are
                    // queued; remote problem listings absent from the local map are left alone.
                    foreach (var kv in localSentSkuToRootProductMap)
                    {
                        if (remoteProblemSkus.Contains(kv.Key))
                        {
                            silinecekMerchantSkular.Add(kv.Key);
                        }
                    }

                    if (silinecekMerchantSkular.Count == 0)
                    {
                        Log("[BİLGİ] Yerel ürünlerle eşleşen MISSING_INFO / WAITING SKU bulunamadı." + Environment.NewLine);
                        return;
                    }

                    Log("[BİLGİ] Silinecek eşleşen merchantSku sayısı: " +
                        silinecekMerchantSkular.Count.ToString(CultureInfo.InvariantCulture) +
                        Environment.NewLine);

                    int basariliSilinenSkuSayisi = 0;
                    int basarisizChunkSayisi = 0;
                    int chunkNo = 0;

                    // 4) SKU listesini parçalara böl ve tek batch delete ile söküp at
                    foreach (var chunk in SplitList(silinecekMerchantSkular, 50))
                    {
                        // chunkNo counts from 1 and appears in every chunk line, so each request,
                        // response and result can be matched in the log.
                        chunkNo++;
                        Log("[CHUNK] No=" +
                            chunkNo.ToString(CultureInfo.InvariantCulture) +
                            " | SKU adedi=" +
                            chunk.Count.ToString(CultureInfo.InvariantCulture) +
                            Environment.NewLine);

                        HbDeleteBatchResult deleteResult =
                            await DeleteActionPendingProductsByMerchantSkuBatchAsync(
                                hbBaseUrl,
                                merchantId,
                                servisAnahtari,
                                chunk,
                                Log).ConfigureAwait(false);

                        // A failed chunk is counted and skipped, and later chunks are still
                        // attempted.
                        if (!deleteResult.Success)
                        {
                            basarisizChunkSayisi++;

                            Log("[UYARI] Chunk silinemedi. " +
                                "ChunkNo=" + chunkNo.ToString(CultureInfo.InvariantCulture) +
                                " | SKU adedi=" + chunk.Count.ToString(CultureInfo.InvariantCulture) +
                                " | Message=" + (deleteResult.Message ?? string.Empty) +
                                Environment.NewLine);
                            continue;
                        }

                        // A confirmed chunk adds its full SKU count to the success total.
                        basariliSilinenSkuSayisi += chunk.Count;

                        Log("[OK] Chunk silindi. " +
                            "ChunkNo=" + chunkNo.ToString(CultureInfo.InvariantCulture) +
                            " | TrackingId=" + (deleteResult.TrackingId ?? string.Empty) +
                            " | Silinen SKU adedi=" + chunk.Count.ToString(CultureInfo.InvariantCulture) +
                            Environment.NewLine);
                    }

                    // The stopwatch covers map building, status fetches and all chunks. Runs that
                    // return early never reach the summary.
                    swAll.Stop();

                    Log("--------------- ÖZET ---------------" + Environment.NewLine +
                        "Toplam eşleşen SKU: " + silinecekMerchantSkular.Count.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                        "Başarıyla silinen SKU: " + basariliSilinenSkuSayisi.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                        "Başarısız chunk sayısı: " + basarisizChunkSayisi.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                        "Toplam süre: " + swAll.Elapsed.ToString() + Environment.NewLine +
                        "====================================" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // Inner message and stack trace follow so a failure can be traced from the log
                    // file alone.
                    Log("[HATA] Beklenmeyen hata: " + ex.Message + Environment.NewLine);

                    if (ex.InnerException != null)
                        Log("[HATA][INNER] " + ex.InnerException.Message + Environment.NewLine);

                    Log("[HATA][STACK] " + ex.StackTrace + Environment.NewLine);
                }
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// Posts one delete-process request for the given SKUs and then waits on its tracking id.
        /// Success is true only when the POST returns a success status, a trackingId is found in
        /// the JSON response and WaitDeleteProcessAsync confirms it. Every other path returns
        /// Success false with the reason in Message and no exception.
        /// </summary>
        private async Task<HbDeleteBatchResult> DeleteActionPendingProductsByMerchantSkuBatchAsync(
        string hbBaseUrl,
        string merchantId,
        string servisAnahtari,
        List<string> merchantSkus,
        Action<string> log)
        {
            var result = new HbDeleteBatchResult
            {
                Success = false,
                TrackingId = null,
                Message = null
            };

            // Null or empty input returns the default failed result without building a client.
            if (merchantSkus == null || merchantSkus.Count == 0)
            {
                result.Message = "merchantSku listesi boş.";
                return result;
            }

            string deleteUrl = hbBaseUrl.TrimEnd('/') + "/product/api/products/delete-process";

            var deleteList = new List<object>();

            // Blank entries are dropped and the rest are trimmed. For [" A1 ", "", "B2"], the body
            // holds two objects with merchantSku "A1" and "B2", both carrying the same merchantId.
            foreach (string msku in merchantSkus)
            {
                if (string.IsNullOrWhiteSpace(msku))
                    continue;

                deleteList.Add(new
                {
                    merchantId = merchantId,
                    merchantSku = msku.Trim()
                });
            }

            if (deleteList.Count == 0)
            {
                result.Message = "Gönderilecek geçerli merchantSku yok.";
                return result;
            }

            string requestBodyJson = JsonConvert.SerializeObject(deleteList);

            // CreateHbClient receives the merchant id and key to prepare the client. Both the
            // client and the request content are disposed when this block ends.
            using (HttpClient client = CreateHbClient(merchantId, servisAnahtari))
            using (StringContent content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json"))
            {
                // URL and full body are logged before sending, so a failed chunk's exact payload
                // stays in the file.
                log("[DELETE REQUEST] Url=" + deleteUrl + Environment.NewLine);
                log("[DELETE REQUEST] Body=" + requestBodyJson + Environment.NewLine);

                string responseBody = string.Empty;
                HttpResponseMessage response;

                try
                {
                    response = await client.PostAsync(deleteUrl, content).ConfigureAwait(false);
                    // The body is read through ReadResponseBodyForLogAsync, and a read failure is
                    // caught by the same handler as a send failure.
                    responseBody = await ReadResponseBodyForLogAsync(response).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    result.Message = "Delete request exception: " + ex.Message;
                    log("[DELETE EXCEPTION] " + result.Message + Environment.NewLine);
                    return result;
                }

                // The numeric status code is logged, whether the call succeeded or not.
                log("[DELETE RESPONSE] HTTP=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) +
                    " Body=" + responseBody + Environment.NewLine);

                if (!response.IsSuccessStatusCode)
                {
                    // On a non-success status, the raw response body becomes the failure message
                    // that the caller logs per chunk.
                    result.Message = responseBody;
                    return result;
                }

                string trackingId;

                try
                {
                    JToken root = JToken.Parse(responseBody);
                    // Both spellings of the key are passed to FindFirstValueIgnoreCase, so the id
                    // can be read from the parsed JSON even when its key uses either casing.
                    trackingId = FindFirstValueIgnoreCase(root, new string[] { "trackingId", "TrackingId" });
                }
                catch (Exception ex)
                {
                    result.Message = "trackingId parse edilemedi: " + ex.Message + " | Body=" + responseBody;
                    return result;
                }

                // A parsed response without a usable tracking id counts as failure, because
                // completion cannot be confirmed without it.
                if (string.IsNullOrWhiteSpace(trackingId))
                {
                    result.Message = "trackingId okunamadı. Body=" + responseBody;
                    return result;
                }

                bool success =
                    await WaitDeleteProcessAsync(
                        hbBaseUrl,
                        merchantId,
                        servisAnahtari,
                        trackingId,
                        log).ConfigureAwait(false);

                // TrackingId is stored even when waiting fails, so the caller's log can still
                // point to that process.
                result.Success = success;
                result.TrackingId = trackingId;
                result.Message = success ? "Toplu silme başarılı." : "Toplu silme takip sorgusunda başarı teyit edilemedi.";

                return result;
            }
        }



        /// <summary>
        /// Depth-first search returning the first JSON object that has a merchantSku property equal
        /// to the given value, ignoring case. An object's own properties are checked before its
        /// children, and arrays are scanned in order. A null token, a blank SKU or no match returns
        /// null.
        /// </summary>
        private JToken FindObjectContainingMerchantSku(JToken token, string merchantSku)
        {
            if (token == null || string.IsNullOrWhiteSpace(merchantSku))
                return null;

            if (token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;

                foreach (JProperty prop in obj.Properties())
                {
                    if (prop.Name.Equals("merchantSku", StringComparison.OrdinalIgnoreCase))
                    {
                        // A JSON null value converts to an empty string here, which the blank
                        // check below rejects.
                        string value = prop.Value == null ? null : prop.Value.ToString();

                        if (!string.IsNullOrWhiteSpace(value) &&
                            value.Equals(merchantSku, StringComparison.OrdinalIgnoreCase))
                        {
                            return obj;
                        }
                    }
                }

                // Children are searched only after none of this object's own merchantSku
                // properties matched, so an outer matching object wins over nested ones.
                foreach (JProperty prop in obj.Properties())
                {
                    JToken found = FindObjectContainingMerchantSku(prop.Value, merchantSku);

                    if (found != null)
                        return found;
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (JToken child in token.Children())
                {
                    JToken found = FindObjectContainingMerchantSku(child, merchantSku);

                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Hepsiburada silme logları için sabit log dosyası yolu.
        /// </summary>
        private string GetHepsiburadaDesktopLogPath()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "logincele.txt");
        }

        /// <summary>
        /// Hepsiburada silme logu tek merkezden dosyaya yazılır.
        /// </summary>
        private void AppendHepsiburadaLogToFile(string text)
        {
            try
            {
                // All writers share _hepsiburadaLogLock, so concurrent appends from different
                // tasks cannot interleave within one file write. Any IO failure is swallowed, so
                // logging never throws to the caller.
                string logFilePath = GetHepsiburadaDesktopLogPath();

                lock (_hepsiburadaLogLock)
                {
                    System.IO.File.AppendAllText(logFilePath, text, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
