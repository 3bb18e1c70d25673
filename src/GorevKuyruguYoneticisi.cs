/*
 * Runs a background polling loop over the SQLite TaskQueue table. It claims one queued XmlKontrol
 * or XmlGuncelleme task at a time, marks it İşleniyor, runs it, and then records Tamamlandı, or
 * Hata Oluştu with the exception message. Before each claim, the loop fails tasks stuck in
 * İşleniyor for over 60 minutes and deletes completed rows. XmlKontrol adds to guncelleme_listesi
 * every active, non-manual source whose cron_job time equals the current HH:mm. XmlGuncelleme
 * drains that list one source at a time: it downloads, verifies and parses the XML, optionally
 * converts currency, saves products in blocks, zeroes stock the feed no longer lists, and logs
 * start and end times in urun_kaynaklari_guncelleme_bilgileri. GorevIslemeyiDurdur relies on the
 * token source that GorevIslemeyiBaslat creates.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        // SQLite için bağlantı dizesi
        private readonly string _connectionString;

        // Görev döngüsünü iptal edebilmek için
        private CancellationTokenSource _cts;

        // Zamanaşımına uğrayan görev kontrolü, GC sayacı vb.:
        private int _loopsSinceLastGCCall = 0;

        // Log gösterimi için RichTextBox
        private readonly RichTextBox _richTextBox;

        /// <summary>
        /// Builds the queue connection string from the given path; the task handlers below open
        /// opencartdb.sqlite by relative path with their own strings instead. Pooling=False makes
        /// every using block open a fresh physical connection, WAL lets readers continue while one
        /// writer commits, and BusyTimeout=60000 waits up to 60 seconds on a locked database before
        /// failing.
        /// </summary>
        public GorevKuyruguYoneticisi(string veritabaniYolu, RichTextBox richTextBox)
        {
            // SQLite bağlantı dizesi (WAL modu ve BusyTimeout ile)
            _connectionString = $"Data Source={veritabaniYolu};Version=3;Journal Mode=WAL;BusyTimeout=60000;Pooling=False;";
            // The loop runs on a thread-pool thread, so every write to this box in this class goes
            // through UIThreadHelper.AppendTextSafe rather than touching the control directly.
            _richTextBox = richTextBox;
        }

        /// <summary>
        /// Görev kuyruğu döngüsünü başlatır.
        /// </summary>
        public void GorevIslemeyiBaslat()
        {
            // Each call creates a new token source and overwrites the field, so
            // GorevIslemeyiDurdur cancels only the loop started most recently.
            _cts = new CancellationTokenSource();
            // The returned Task is not kept or awaited, so an exception that escapes the loop ends
            // it without reaching the caller.
            Task.Run(() => ProcessTaskQueueAsync(_cts.Token));
        }

        /// <summary>
        /// Görev kuyruğu döngüsünü durdurur.
        /// </summary>
        public void GorevIslemeyiDurdur()
        {
            // Cancellation is seen at the while check or at a cancellable await in the loop; a
            // task handler already running is not interrupted, because neither handler receives
            // the token.
            _cts.Cancel();
        }

        /// <summary>
        /// Görev kuyruğundaki 'Sıraya Alındı' görevleri periyodik olarak işleyen ana döngü.
        /// SADECE XmlKontrol ve XmlGuncelleme tiplerini çeker.
        /// </summary>
        private async Task ProcessTaskQueueAsync(CancellationToken cancellationToken)
        {
            // One iteration claims at most one task. When the queue is empty it waits a second and
            // re-checks; after a task it pauses a second before the next claim.
            while (!cancellationToken.IsCancellationRequested)
            {
                // 1) Görev al
                int taskId = -1;
                // These values carry the claimed task out of the first connection's scope into the
                // execution and status-update steps; taskId stays -1 only on paths that continue
                // before using it.
                string taskType = null, payload = null;

                // This connection is used only to claim the task and is disposed before the task
                // runs, so a long XML update holds no queue connection.
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    await conn.OpenAsync(cancellationToken);

                    using (var pragma = conn.CreateCommand())
                    {
                        // Sets the lock wait explicitly on this connection, matching the 60000 ms
                        // in the connection string.
                        pragma.CommandText = "PRAGMA busy_timeout = 60000;";
                        await pragma.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Housekeeping runs before each selection on the same connection: first stuck
                    // İşleniyor rows become Hata Oluştu, then Tamamlandı rows, including the one
                    // finished in the previous iteration, are deleted.
                    await CheckAndFixStuckTasksAsync(conn);
                    await DeleteCompletedTasksAsync(conn);

                    // SADECE bu tiplere bak: XmlKontrol ve XmlGuncelleme
                    using (var select = conn.CreateCommand())
                    {
                        // Picks the single oldest queued row by CreatedAt among the two handled
                        // types; rows of any other type are left in the table untouched.
                        select.CommandText = @"
                    SELECT Id, TaskType, Payload
                      FROM TaskQueue
                     WHERE Status = 'Sıraya Alındı'
                       AND TaskType IN ('XmlKontrol','XmlGuncelleme')  -- sadece bu tipler
                  ORDER BY CreatedAt
                     LIMIT 1";

                        using (var reader = await select.ExecuteReaderAsync(cancellationToken))
                        {
                            // With no matching row, the loop waits one second and restarts,
                            // skipping the GC counter and the trailing delay. A cancellation
                            // during this wait throws TaskCanceledException out of the method and
                            // ends the loop.
                            if (!await reader.ReadAsync(cancellationToken))
                            {
                                // şu an uygun görev yok
                                await Task.Delay(1000, cancellationToken);
                                continue;
                            }

                            // Column indexes follow the SELECT list: 0 Id, 1 TaskType, 2 Payload.
                            taskId = reader.GetInt32(0);
                            taskType = reader.GetString(1);
                            payload = reader.GetString(2);
                        }
                    }

                    // Görevi İŞLENİYOR yap
                    using (var tx = conn.BeginTransaction())
                    {
                        // The claim is written inside a transaction, so a failed status update
                        // leaves the row exactly as it was.
                        try
                        {
                            // A busy database is retried: with maxRetries 3 the update runs at
                            // most four times, 200 ms apart, and only then throws into the catch
                            // below.
                            await ExecuteWithRetryAsync(
                                async () => await SetTaskStatusAsync(conn, taskId, "İşleniyor", tx),
                                maxRetries: 3,
                                delayMs: 200
                            );
                            // After the commit, the row is İşleniyor with ProcessedAt set to now,
                            // which is the start time the stuck-task check measures from.
                            tx.Commit();
                        }
                        catch
                        {
                            // On any failure the claim is undone and the row stays Sıraya Alındı;
                            // continue skips the one-second pause, so the same row is selected
                            // again at once.
                            tx.Rollback();
                            continue;
                        }
                    }
                }

                // 2) Görevi çalıştır (XmlKontrol veya XmlGuncelleme)
                Exception taskEx = null;
                try
                {
                    // Only the two types filtered by the SELECT can arrive here.
                    switch (taskType)
                    {
                        case "XmlKontrol":
                            // XmlKontrol enqueues the sources whose cron time matches the current
                            // minute.
                            await ProcessTimer3TaskAsync(payload);
                            break;
                        case "XmlGuncelleme":
                            // XmlGuncelleme processes everything currently in guncelleme_listesi.
                            // Both handlers catch exceptions inside their own try blocks, so
                            // failures raised there are only logged and the task is still marked
                            // Tamamlandı.
                            await ProcessTimer2TaskAsync(payload);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is kept, not rethrown, so the status step below can record its
                    // message and the loop continues.
                    taskEx = ex;
                }

                // 3) Görev tamamlandı / hata
                using (var conn2 = new SQLiteConnection(_connectionString))
                {
                    // A second connection is opened after the handler returns, because the claim
                    // connection was disposed before execution.
                    await conn2.OpenAsync(cancellationToken);

                    using (var pragma = conn2.CreateCommand())
                    {
                        pragma.CommandText = "PRAGMA busy_timeout = 60000;";
                        await pragma.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // A successful task becomes Tamamlandı; DeleteCompletedTasksAsync removes it
                    // at the start of the next iteration.
                    if (taskEx == null)
                    {
                        await ExecuteWithRetryAsync(
                            async () => await SetTaskStatusAsync(conn2, taskId, "Tamamlandı"),
                            maxRetries: 3,
                            delayMs: 200
                        );
                    }
                    else
                    {
                        // If this update, or the one above, keeps failing after the retries or
                        // fails with a non-busy error, the exception leaves the loop and the row
                        // stays İşleniyor until the 60-minute check on a later run marks it
                        // failed.
                        await ExecuteWithRetryAsync(
                            async () => await SetTaskFailedAsync(conn2, taskId, taskEx.Message),
                            maxRetries: 3,
                            delayMs: 200
                        );
                    }
                }

                // GC (opsiyonel)
                _loopsSinceLastGCCall++;
                // Counts only iterations that actually claimed and ran a task. Every 100th such
                // task forces a full collection; the second Collect reclaims objects released by
                // the finalizers that WaitForPendingFinalizers just ran.
                if (_loopsSinceLastGCCall >= 100)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    _loopsSinceLastGCCall = 0;
                }

                try
                {
                    // One-second pause between tasks. Unlike the other cancellable awaits, a
                    // cancellation here is caught and exits the loop without an exception.
                    await Task.Delay(1000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Veritabanı işlemini çalıştırır; “database is locked” hatasi alırsa (5) bekleyip yeniden dener.
        /// </summary>
        private async Task ExecuteWithRetryAsync(Func<Task> dbAction, int maxRetries = 3, int delayMs = 200)
        {
            // attempts counts retries, not runs. With maxRetries 3, Busy errors on runs 1–3 each
            // add a 200 ms wait; a fourth Busy error fails the filter (attempts is 3) and
            // propagates. Any other exception propagates on the first run, and the delay itself
            // ignores cancellation.
            int attempts = 0;
            while (true)
            {
                try
                {
                    await dbAction();
                    break; // Başarılı
                }
                catch (SQLiteException sx) when (sx.ResultCode == SQLiteErrorCode.Busy && attempts < maxRetries)
                {
                    // Worst case before giving up: 3 × 200 = 600 ms of waiting plus the time of
                    // four attempts.
                    attempts++;
                    await Task.Delay(delayMs);
                }
            }
        }

        /// <summary>
        /// İşleniyor'da 60 dkdan uzun takili kalan tasklari Hata Olustu'ya çeker.
        /// </summary>
        private async Task CheckAndFixStuckTasksAsync(SQLiteConnection conn)
        {
            // datetime('now') is UTC, as is CURRENT_TIMESTAMP, which sets ProcessedAt, so both
            // sides of the comparison use the same clock. This catches rows left İşleniyor, for
            // example by a loop that stopped before writing a final status.
            string sql = @"
        SELECT Id 
        FROM TaskQueue 
        WHERE Status = 'İşleniyor' 
        AND datetime(ProcessedAt) < datetime('now', '-60 minutes')
    ";

            // Each stuck id is updated on the same connection while this reader is still open.
            using (var cmd = new SQLiteCommand(sql, conn))
            using (var reader = await cmd.ExecuteReaderAsync()) // disposes automatically
            {
                while (await reader.ReadAsync())
                {
                    int stuckTaskId = reader.GetInt32(0);
                    // The fixed message goes into ErrorMessage, and ProcessedAt is restamped, so a
                    // row fixed here is not matched again.
                    await SetTaskFailedAsync(conn, stuckTaskId,
                        "Görev zaman aşımına uğradı (60 dakikadan fazla sürdü)");
                }
            }
        }

        /// <summary>
        /// Tamamlandi olanları siler.
        /// </summary>
        private async Task DeleteCompletedTasksAsync(SQLiteConnection conn)
        {
            // Removes every Tamamlandı row whatever its TaskType; Hata Oluştu rows are kept along
            // with their ErrorMessage.
            string sql = @"
        DELETE FROM TaskQueue 
        WHERE Status = 'Tamamlandı'
    ";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The optional transaction lets the claim step run inside its own transaction; later calls
        /// pass none. ProcessedAt is restamped on every status change.
        /// </summary>
        private async Task SetTaskStatusAsync(SQLiteConnection conn, int taskId, string status, SQLiteTransaction transaction = null)
        {
            const string sql = @"
        UPDATE TaskQueue 
        SET Status = @status, ProcessedAt = CURRENT_TIMESTAMP 
        WHERE Id = @id
    ";

            using (var cmd = new SQLiteCommand(sql, conn, transaction))
            {
                cmd.Parameters.AddWithValue("@id", taskId);
                cmd.Parameters.AddWithValue("@status", status);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Has no transaction parameter, so a call inside an open transaction on this connection
        /// takes part in it only as far as SQLite itself decides.
        /// </summary>
        private async Task SetTaskFailedAsync(SQLiteConnection conn, int taskId, string error)
        {
            string sql = @"
        UPDATE TaskQueue 
        SET Status = 'Hata Oluştu', ProcessedAt = CURRENT_TIMESTAMP, ErrorMessage = @error 
        WHERE Id = @id
    ";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", taskId);
                cmd.Parameters.AddWithValue("@error", error);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ======================================================
        // Timer2Task => guncelleme_listesi tablosundaki en eski kaydı alır
        // ======================================================
        private async Task ProcessTimer2TaskAsync(string payload)
        {
            // Processes guncelleme_listesi until it is empty. Each row is deleted after one
            // attempt, whatever the outcome, so a failed source is not retried in this run.
            // Because the table is re-queried on each pass, rows added before it empties are
            // handled in the same run. The payload argument is not read.
            try
            {
                // The main drain connection waits up to 60 seconds on locks, the logging
                // connections up to 15 seconds; both open opencartdb.sqlite relative to the
                // working directory.
                var connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";
                var connStrLog = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                // This connection lives for the whole drain and serves the source selection, the
                // field-mapping lookup and the final row delete.
                using (var conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();

                    // Sırayla birer birer tüm kaynakları işlemeye devam ediyoruz
                    while (true)
                    {
                        // 1) guncelleme_listesi'den rowid en küçük olanı al
                        string sqlSelect = @"
                    SELECT rowid, kaynak_adi, kaynak_linki
                    FROM guncelleme_listesi
                    ORDER BY rowid
                    LIMIT 1
                ";
                        // rowId is kept after the reader closes so that step 7 can delete exactly
                        // this row.
                        long rowId = -1;
                        string kaynakAdi, kaynakLinki;

                        using (var selectCmd = new SQLiteCommand(sqlSelect, conn))
                        using (var reader = await selectCmd.ExecuteReaderAsync())
                        {
                            // An empty table ends the drain normally, and the queue task is then
                            // marked Tamamlandı.
                            if (!await reader.ReadAsync())
                            {
                                // Tablo boşsa => bitti
                                break;
                            }
                            // Column order follows the SELECT: rowid, kaynak_adi, kaynak_linki.
                            rowId = reader.GetInt64(0);
                            kaynakAdi = reader.GetString(1);
                            kaynakLinki = reader.GetString(2);
                        }

                        // 2) urun_kaynaklari_guncelleme_bilgileri tablosuna kayıt aç
                        string baslangicZamani = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // Log tablosuna açılış kaydı ekleyen ayrı bir bağlantı (veya aynı conn'u kullanabilirsiniz):
                        using (var connLog = new SQLiteConnection(connStrLog))
                        {
                            // The log row is opened before any work. The name, link and local
                            // start string written here are the key that the later end-time
                            // updates match on.
                            await connLog.OpenAsync();
                            string insertSql = @"
                        INSERT INTO urun_kaynaklari_guncelleme_bilgileri
                        (kaynak_adi, kaynak_linki, guncelleme_baslangic)
                        VALUES
                        (@kaynakAdi, @kaynakLinki, @baslangic)
                    ";
                            using (var insertCmd = new SQLiteCommand(insertSql, connLog))
                            {
                                insertCmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);
                                insertCmd.Parameters.AddWithValue("@kaynakLinki", kaynakLinki);
                                insertCmd.Parameters.AddWithValue("@baslangic", baslangicZamani);
                                await insertCmd.ExecuteNonQueryAsync();
                            }
                        }

                        // The same start string is shown so the screen log can be matched with the
                        // table row.
                        UIThreadHelper.AppendTextSafe(_richTextBox, $"Başladı: {kaynakAdi} ({baslangicZamani})\n");

                        // isSuccess starts true and any failing branch below clears it.
                        // allProducts stays null unless parsing returns a list, and the step-3.5
                        // check tests both.
                        bool isSuccess = true;
                        List<ProductDto> allProducts = null;
                        string dovizDurumu = null; // loglanacak kur sonucu ozeti

                        // 3) İndirip parse => DB kaydet
                        try
                        {
                            // Manual sources skip the mapping lookup; for others a null result
                            // means no mapping exists for this source name.
                            var xmlAlanEslestirme = ManuelUrunServisi.ManuelMi(kaynakLinki)
                                ? null
                                : await GetXmlAlanEslestirmeByKaynakAdiAsync(conn, kaynakAdi);

                            // Manual sources are logged and treated as failed here, so their log
                            // row ends with Başarısız; the XmlKontrol handler does not enqueue
                            // them in the first place.
                            if (ManuelUrunServisi.ManuelMi(kaynakLinki))
                            {
                                UIThreadHelper.AppendTextSafe(_richTextBox, $"[{kaynakAdi}] manuel tedarikçi; XML aktarımı yapılmaz.\n");
                                isSuccess = false;
                            }
                            else if (xmlAlanEslestirme == null)
                            {
                                UIThreadHelper.AppendTextSafe(_richTextBox, $"xml_alan_eslestirme yok: {kaynakAdi}\n");
                                isSuccess = false;
                            }
                            else if (string.IsNullOrEmpty(xmlAlanEslestirme.UrunDugum))
                            {
                                // UrunDugum is passed as the expected root element to both
                                // download verification and verification after download, so
                                // nothing can proceed without it.
                                UIThreadHelper.AppendTextSafe(_richTextBox, "UrunDugum boş, işlem yapılamadı.\n");
                                isSuccess = false;
                            }
                            else
                            {
                                // Declared outside the try so the finally block can delete the
                                // file whatever happens after the download.
                                string tempXmlPath = null;

                                try
                                {
                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] START => {kaynakAdi}\n");
                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] URL   => {kaynakLinki}\n");

                                    // ===== (ANTI-STUCK) HARD TIMEOUT =====
                                    // Download zaten InnerTimeout=300 (5 dk)
                                    // 320 sn dış güvenlik: inner timeout'lar takılırsa bile
                                    // döngü ilerler, görev Hata Olustu'ya düşer, kuyruk devam eder.
                                    var downloadTask = SafeXmlHelpers.DownloadXmlToTempFileWithVerificationAsync(
                                        url: kaynakLinki,
                                        expectedRootElementName: xmlAlanEslestirme.UrunDugum,
                                        maxRetries: 3,
                                        timeoutSeconds: 300
                                    );

                                    // Races the download against a 320-second delay: 300 s inner
                                    // timeout plus a 20 s margin. WhenAny does not cancel the
                                    // loser, so on timeout the download keeps running in the
                                    // background while this source is abandoned.
                                    var winner = await Task.WhenAny(downloadTask, Task.Delay(TimeSpan.FromSeconds(320)));
                                    if (winner != downloadTask)
                                    {
                                        // Takıldı: bu kaynağı bu turda geç, döngüyü bloke etme
                                        throw new TimeoutException("XML indirme hard-timeout: 320 sn aşıldı.");
                                    }

                                    // The download has already finished here; awaiting it returns
                                    // the temp path or rethrows its exception into the catch
                                    // below.
                                    tempXmlPath = await downloadTask;

                                    // Dosya boyutu (debug için)
                                    long fileLen = 0;
                                    try
                                    {
                                        // The size is only for the log; a missing file or an I/O
                                        // error leaves it at 0 without stopping the flow.
                                        if (!string.IsNullOrEmpty(tempXmlPath) && System.IO.File.Exists(tempXmlPath))
                                            fileLen = new System.IO.FileInfo(tempXmlPath).Length;
                                    }
                                    catch { /* ignore */ }

                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] END   => {kaynakAdi} | bytes={fileLen}\n");
                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] FILE  => {tempXmlPath}\n");

                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] VERIFY START => {kaynakAdi}\n");
                                    // The result is not used; only an exception from this call
                                    // stops processing of this source.
                                    SafeXmlHelpers.VerifyXmlComplete(tempXmlPath, xmlAlanEslestirme.UrunDugum);
                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[DL] VERIFY END   => {kaynakAdi}\n");

                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[PARSE] START => {kaynakAdi}\n");
                                    // Loaded once per source and handed to the parser together
                                    // with the source name.
                                    var dovizloncesitablo = LoadKdvCorrectionsOnce(kaynakAdi);
                                    // okumaTamam comes back false when the parser reports an
                                    // incomplete read, and the check below treats that as failure.
                                    allProducts = ReadXmlWith3LoopsOptional(tempXmlPath, xmlAlanEslestirme, dovizloncesitablo, kaynakAdi, out bool okumaTamam);
                                    UIThreadHelper.AppendTextSafe(_richTextBox, $"[PARSE] END   => {kaynakAdi} | okumaTamam={okumaTamam}\n");

                                    // An empty or incomplete feed is a failure, so the
                                    // stock-zeroing step never runs for it and cannot set a
                                    // source's stock to 0 because of a bad download.
                                    if (allProducts == null || allProducts.Count == 0 || !okumaTamam)
                                    {
                                        UIThreadHelper.AppendTextSafe(_richTextBox, $"Boş/eksik XML => işlem iptal: {kaynakAdi}\n");
                                        isSuccess = false;
                                    }
                                    else
                                    {
                                        UIThreadHelper.AppendTextSafe(_richTextBox, $"{allProducts.Count} ürün XML’den okundu.\n");

                                        // Currency conversion runs only when a currency mapping is
                                        // configured. Its day-by-day messages are logged and its
                                        // Durum summary is kept for the log row. On failure the
                                        // products are not saved; on success the converted list
                                        // replaces the parsed one.
                                        if (!string.IsNullOrWhiteSpace(xmlAlanEslestirme.DovizEslesmesi))
                                        {
                                            var kurSonuc = await DovizKuruServisi.CevirAsync(
                                                allProducts,
                                                xmlAlanEslestirme.DovizAlani,
                                                xmlAlanEslestirme.DovizEslesmesi);

                                            foreach (var satir in kurSonuc.Gunluk)
                                                UIThreadHelper.AppendTextSafe(_richTextBox, $"[{kaynakAdi}] {satir}\n");

                                            dovizDurumu = kurSonuc.Durum;

                                            if (!kurSonuc.Basarili)
                                            {
                                                isSuccess = false;
                                            }
                                            else
                                            {
                                                allProducts = kurSonuc.Urunler;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Temp dosyayı temizle (idempotent)
                                    try
                                    {
                                        // Runs on success, failure and timeout alike; on a hard
                                        // timeout tempXmlPath is still null, so nothing is deleted
                                        // here.
                                        if (!string.IsNullOrEmpty(tempXmlPath) && System.IO.File.Exists(tempXmlPath))
                                            System.IO.File.Delete(tempXmlPath);
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the steps above lands here, including the hard
                            // timeout, download, verification and parse errors and a failed
                            // conversion call, and marks the source as failed.
                            UIThreadHelper.AppendTextSafe(_richTextBox, $"XML indirme/parse hatası: {ex.Message}\n");
                            isSuccess = false;
                        }

                        // 3.5) Başarısız veya ürün null ise, guncelleme_bitis='Başarısız' yaz => sonraki kaynağa geç
                        if (!isSuccess || allProducts == null)
                        {
                            // With a currency summary the end value becomes "Başarısız: " followed
                            // by that summary; without one it is just "Başarısız".
                            string bitisBasarisiz = "Başarısız" + (string.IsNullOrEmpty(dovizDurumu) ? "" : ": " + dovizDurumu);
                            using (var connLog = new SQLiteConnection(connStrLog))
                            {
                                await connLog.OpenAsync();

                                // Matches the row opened at the start by name, link and start
                                // string, and fills in its end column.
                                string updateLog = @"
            UPDATE urun_kaynaklari_guncelleme_bilgileri
            SET guncelleme_bitis = @bitis
            WHERE kaynak_adi = @kaynakAdi
              AND kaynak_linki = @kaynakLinki
              AND guncelleme_baslangic = @baslangic
        ";
                                using (var updateCmd = new SQLiteCommand(updateLog, connLog))
                                {
                                    updateCmd.Parameters.AddWithValue("@bitis", bitisBasarisiz);
                                    updateCmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);
                                    updateCmd.Parameters.AddWithValue("@kaynakLinki", kaynakLinki);
                                    updateCmd.Parameters.AddWithValue("@baslangic", baslangicZamani);
                                    await updateCmd.ExecuteNonQueryAsync();
                                }
                            }

                            UIThreadHelper.AppendTextSafe(_richTextBox, $"[{kaynakAdi}] => Başarısız.\n");
                        }
                        else
                        {
                            // 4) Ürünleri stokta varsa ekle, yoksa güncelle
                            int totalCountProducts = allProducts.Count;
                            // Products are saved in blocks of at most 1000. For example, 2500
                            // products give blocks of 1000, 1000 and 500, logged as 1000/2500,
                            // 2000/2500 and 2500/2500.
                            int startIndex = 0;
                            var connStrForUrunSaving = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                            try
                            {
                                while (startIndex < totalCountProducts)
                                {
                                    int kalanUrun = totalCountProducts - startIndex;
                                    int blokBoyut = Math.Min(1000, kalanUrun);
                                    var omg = allProducts.GetRange(startIndex, blokBoyut);

                                    // Each block is passed with its own connection string and the
                                    // source name.
                                    await SaveOrUpdateProductsAndVariantsAsync(connStrForUrunSaving, kaynakAdi, omg);

                                    startIndex += blokBoyut;
                                    UIThreadHelper.AppendTextSafe(_richTextBox,
                                        $"[{kaynakAdi}] => {blokBoyut} ürün kaydedildi. ({startIndex}/{totalCountProducts})\n");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure stops the remaining blocks; blocks already saved stay
                                // saved. isSuccess turns false, so stock zeroing is skipped, but
                                // step 6 still writes an end time rather than Başarısız.
                                UIThreadHelper.AppendTextSafe(_richTextBox,
                                    $"[{kaynakAdi}] => Kayıt hatası: {ex.Message}\n");
                                isSuccess = false;
                            }

                            // 5) Stokları sıfırla
                            if (isSuccess)
                            {
                                // Rows of this source whose guncellenme_tarihi is earlier than
                                // this run's start string are treated as missing from the feed and
                                // set to stock 0. The zero-padded yyyy-MM-dd HH:mm:ss format makes
                                // text order match time order when stored values use the same
                                // format. stok <> 0 leaves rows that are already zero alone, so
                                // the affected count shows only real changes.
                                string sifirZaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                                using (var connLog = new SQLiteConnection(connStrForUrunSaving))
                                {
                                    await connLog.OpenAsync();

                                    // urun_tablosu
                                    string updateUrunStok = @"
                                        UPDATE urun_tablosu
                                        SET stok = 0,
                                            guncellenme_tarihi = @sifirZaman
                                        WHERE kaynak_adi = @kAdi
                                          AND guncellenme_tarihi < @startTime
                                          AND stok <> 0
                                    ";
                                    using (var cmd = new SQLiteCommand(updateUrunStok, connLog))
                                    {
                                        cmd.Parameters.AddWithValue("@kAdi", kaynakAdi);
                                        cmd.Parameters.AddWithValue("@startTime", baslangicZamani);
                                        cmd.Parameters.AddWithValue("@sifirZaman", sifirZaman);

                                        // The number of products zeroed in this run is logged.
                                        int affected = await cmd.ExecuteNonQueryAsync();
                                        UIThreadHelper.AppendTextSafe(_richTextBox,
                                            $"[{kaynakAdi}] => {affected} eski ürün sıfırlandı."
                                            + "\n");
                                    }

                                    // urun_varyantlari
                                    string updateVarStok = @"
                                        UPDATE urun_varyantlari
                                        SET varyant_stok = 0,
                                            guncellenme_tarihi = @sifirZaman
                                        WHERE kaynak_adi = @kAdi
                                          AND guncellenme_tarihi < @startTime
                                          AND varyant_stok <> 0
                                    ";
                                    // Same rule for variants, on varyant_stok, with the same start
                                    // and reset strings.
                                    using (var cmd = new SQLiteCommand(updateVarStok, connLog))
                                    {
                                        cmd.Parameters.AddWithValue("@kAdi", kaynakAdi);
                                        cmd.Parameters.AddWithValue("@startTime", baslangicZamani);
                                        cmd.Parameters.AddWithValue("@sifirZaman", sifirZaman);

                                        int affected = await cmd.ExecuteNonQueryAsync();
                                        UIThreadHelper.AppendTextSafe(_richTextBox,
                                            $"[{kaynakAdi}] => {affected} varyant sıfırlandı."
                                            + "\n");
                                    }
                                }
                            }

                            // 6) Bitiş zamanını güncelle (urun_kaynaklari_guncelleme_bilgileri)
                            string bitisZamani = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                            // The end time is written even when saving failed part-way. A currency
                            // summary, if present, is appended as "time | summary".
                            using (var connLog = new SQLiteConnection(connStrForUrunSaving))
                            {
                                await connLog.OpenAsync();
                                string updateLog = @"
                            UPDATE urun_kaynaklari_guncelleme_bilgileri
                            SET guncelleme_bitis = @bitis
                            WHERE kaynak_adi = @kaynakAdi
                              AND kaynak_linki = @kaynakLinki
                              AND guncelleme_baslangic = @baslangic
                        ";
                                using (var updateCmd = new SQLiteCommand(updateLog, connLog))
                                {
                                    // Başarılı bitişte, varsa kur özetini de ekle; yoksa sadece bitiş zamanı
                                    updateCmd.Parameters.AddWithValue("@bitis", string.IsNullOrEmpty(dovizDurumu)
                                        ? bitisZamani
                                        : bitisZamani + " | " + dovizDurumu);
                                    updateCmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);
                                    updateCmd.Parameters.AddWithValue("@kaynakLinki", kaynakLinki);
                                    updateCmd.Parameters.AddWithValue("@baslangic", baslangicZamani);
                                    await updateCmd.ExecuteNonQueryAsync();
                                }
                            }

                            // The end time logged here matches the one written to the table.
                            UIThreadHelper.AppendTextSafe(_richTextBox, $"[{kaynakAdi}] => Tamamlandı. Bitiş: {bitisZamani}\n");
                        }

                        // 7) guncelleme_listesi kaynagini sil (başarılı/başarısız fark etmeksizin)
                        string sqlDel = "DELETE FROM guncelleme_listesi WHERE rowid = @rid";
                        // Deleting the row after success or failure means each queued source is
                        // attempted once per entry. An exception before this point skips the
                        // delete and ends the drain through the outer catch, so the row is
                        // selected again by the next XmlGuncelleme task.
                        using (var delCmd = new SQLiteCommand(sqlDel, conn))
                        {
                            delCmd.Parameters.AddWithValue("@rid", rowId);
                            await delCmd.ExecuteNonQueryAsync();
                        }

                        // Drops the product list before the next source so it can be collected
                        // while the next feed downloads.
                        allProducts = null;

                        // Sıradaki kaynak => döngü devam eder
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a source ends the whole drain; remaining rows stay in
                // guncelleme_listesi for the next XmlGuncelleme task.
                UIThreadHelper.AppendTextSafe(_richTextBox, $"Hata: {ex.Message}\n");
            }
        }


        /// <summary>
        /// Adds to guncelleme_listesi each active, non-manual source that has a cron_job row equal
        /// to the current hour and minute. The match is exact to the minute, so a source is queued
        /// only if an XmlKontrol task runs during that minute. Each matching cron row inserts one
        /// row, and nothing checks for an existing entry. The payload argument is not read.
        /// </summary>
        private async Task ProcessTimer3TaskAsync(string payload)
        {
            try
            {
                // The current time is formatted zero-padded, for example hour 9 and minute 5 give
                // "09:05", so cron values must use the same HH:mm form to match; "9:05" would
                // never match.
                string saat = DateTime.Now.Hour.ToString("00");
                string dakika = DateTime.Now.Minute.ToString("00");
                string currentTime = saat + ":" + dakika;

                // SQLite bağlantı dizesi
                string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                // guncelleme_listesi tablosuna eklenecek satır
                string insertSql = @"
            INSERT INTO guncelleme_listesi (kaynak_adi, kaynak_linki)
            VALUES (@kaynakAdi, @kaynakLinki)
        ";

                // One connection serves the active-source reader, the cron lookups and the
                // inserts, all while the outer reader is still open.
                using (var conn = new SQLiteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // 1) Aktif kaynakları al
                    string sqlAktif = @"
                SELECT kaynak_adi, kaynak_linki 
                FROM urun_kaynaklari 
                WHERE aktif_pasif = 'Aktif'
            ";
                    // Only rows whose aktif_pasif is exactly 'Aktif' are considered.
                    using (var cmdAktif = new SQLiteCommand(sqlAktif, conn))
                    using (var readerAktif = await cmdAktif.ExecuteReaderAsync())
                    {
                        while (await readerAktif.ReadAsync())
                        {
                            // Values are read by column name and converted with ToString, so a
                            // NULL column becomes an empty string rather than throwing.
                            string kaynakAdi = readerAktif["kaynak_adi"].ToString();
                            string kaynakLinki = readerAktif["kaynak_linki"].ToString();

                            // manuel tedarikçiler timer cron akışına alınmaz
                            if (ManuelUrunServisi.ManuelMi(kaynakLinki)) continue;

                            // 2) Cron tablosunu kontrol et => saat_dakika == currentTime mı?
                            string sqlCron = @"
                        SELECT saat_dakika
                        FROM cron_job
                        WHERE kaynak_adi = @ka
                          AND kaynak_linki = @kl
                    ";
                            // A source may have several cron rows; each one is compared with the
                            // current minute.
                            using (var cmdCron = new SQLiteCommand(sqlCron, conn))
                            {
                                cmdCron.Parameters.AddWithValue("@ka", kaynakAdi);
                                cmdCron.Parameters.AddWithValue("@kl", kaynakLinki);

                                using (var readerCron = await cmdCron.ExecuteReaderAsync())
                                {
                                    while (await readerCron.ReadAsync())
                                    {
                                        string cronSaat = readerCron["saat_dakika"].ToString();
                                        // Plain string equality, so the stored value must match
                                        // the "HH:mm" text exactly.
                                        if (cronSaat == currentTime)
                                        {
                                            // Eşleşti => guncelleme_listesi'ne kaydet
                                            using (var insertCmd = new SQLiteCommand(insertSql, conn))
                                            {
                                                insertCmd.Parameters.AddWithValue("@kaynakAdi", kaynakAdi);
                                                insertCmd.Parameters.AddWithValue("@kaynakLinki", kaynakLinki);
                                                // Each match adds one row for the XmlGuncelleme
                                                // handler to pick up and process by rowid order.
                                                await insertCmd.ExecuteNonQueryAsync();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the scan for this run; sources after the failing one are not
                // checked until the next XmlKontrol task.
                string logError = $"[Timer3 Kontrol Hatası] {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}\n\n";
            }
        }
    }
}
