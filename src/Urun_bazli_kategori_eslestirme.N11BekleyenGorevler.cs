/*
 * Sends product batches to N11, keeps the returned task IDs in a local SQLite table, and later
 * polls those tasks to act on rejected items. GonderimiYapAsync strips stored forbidden words from
 * each item's title and description, posts the batch, and on success saves the task ID with the
 * exact JSON it sent. ProcessPendingN11TasksAsync reads those rows back and checks each one
 * through CheckSingleTaskAsync, deleting a row once its task is finished. For failed items it adds
 * caught words to n11_yasakli_kelimeler, so later sends strip them, and records store rejections.
 * The methods share the database at _targetDbPath and the _stopRequested flag;
 * EnsurePendingTasksTable creates the table that the save and read calls depend on.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Deletes one N11 product through the SOAP product service and reports success as a bool.
        /// The HTTP status is not checked; only the response body is inspected. Any exception
        /// returns false, so a network error and a rejected delete look the same to the caller.
        /// </summary>
        private async Task<bool> DeleteN11ProductSilentlyAsync(string appKey, string appSecret, string n11ProductId)
        {
            // Key, secret and product ID pass through SecurityElement.Escape, so characters such
            // as &, < or quotes inside them cannot break the XML envelope.
            string soapBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:sch=""http://www.n11.com/ws/schemas"">
  <soapenv:Header/>
  <soapenv:Body>
    <sch:DeleteProductByIdRequest>
      <auth>
        <appKey>{System.Security.SecurityElement.Escape(appKey)}</appKey>
        <appSecret>{System.Security.SecurityElement.Escape(appSecret)}</appSecret>
      </auth>
      <productId>{System.Security.SecurityElement.Escape(n11ProductId)}</productId>
    </sch:DeleteProductByIdRequest>
  </soapenv:Body>
</soapenv:Envelope>";
            try
            {
                using (var httpClient = new HttpClient())
                {
                    using (var content = new StringContent(soapBody, Encoding.UTF8, "text/xml"))
                    {
                        // The content type is replaced with bare text/xml and then given an
                        // explicit charset, so the header goes out as text/xml; charset=utf-8.
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                        content.Headers.ContentType.CharSet = "utf-8";
                        var req = new HttpRequestMessage(HttpMethod.Post, "https://api.n11.com/ws/ProductService.wsdl") { Content = content };
                        // SOAPAction is sent as a quoted empty string rather than left out.
                        req.Headers.Add("SOAPAction", "\"\"");

                        HttpResponseMessage response = await httpClient.SendAsync(req);
                        string text = await response.Content.ReadAsStringAsync();
                        // Both checks are plain case-sensitive substring searches of the raw body.
                        return text.Contains("success") && !text.Contains("faultstring");
                    }
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Sends one batch with up to 8 counted attempts. Rate-limit waits do not use up an
        /// attempt, while 502/503 or "yoğunluk" busy replies do. An auth failure throws
        /// UnauthorizedAccessException out of the method, and any other error is logged and ends
        /// the batch with no retry. For example, if the server reports busy every time, there are 8
        /// sends and 8 waits of 30 s each, and the 9th pass logs the cancel message.
        /// </summary>
        private async Task GonderimiYapAsync(
    List<PbN11SkuItem> batchToSend,
    N11StoreInfo store,
    int batchNo,
    int retryDelayWhenRateLimitMs,
    int delayBetweenSuccessfulItemsMs)
        {
            // N11 yasaklı kelime listesini sadece 1 kez çekeriz
            var yasakliKelimeler = await GetYasakliKelimelerAsync();

            int maxDeneme = 8;
            int suAnkiDeneme = 0;

            while (true)
            {
                // Checked at the top of every pass, so a stop request takes effect before the next
                // send, including right after a rate-limit or busy wait.
                if (_stopRequested) return;
                suAnkiDeneme++;
                if (suAnkiDeneme > maxDeneme)
                {
                    AppendLog($"[İPTAL] Paket {batchNo} {maxDeneme} kez denendi. Atlanıyor!");
                    break;
                }

                // --- Pre-Cleanse ---
                if (yasakliKelimeler.Count > 0)
                {
                    // The items in the caller's list are changed in place, so the caller also sees
                    // the cleaned titles and descriptions.
                    foreach (var sku in batchToSend)
                    {
                        sku.Title = CleanTextFromForbiddenWords(sku.Title, yasakliKelimeler, sku.StockCode);
                        sku.Description = CleanTextFromForbiddenWords(sku.Description, yasakliKelimeler, sku.StockCode);
                    }
                }

                // The JSON is rebuilt on every attempt from the current items, and this same
                // string is stored with the task so the later harvest can map item errors back to
                // SKUs.
                string jsonPayload = CreatePbN11ProductCreateJson(batchToSend);
                AppendLog($"[GÖNDERİM] Paket {batchNo} (Adet: {batchToSend.Count}) N11'e fırlatılıyor...");

                var result = await TrySendPbJsonToN11Async(jsonPayload, store.AppKey, store.AppSecret);

                if (result.IsSuccess)
                {
                    // Only a TaskId that parses as a long is saved; CheckSingleTaskAsync later
                    // runs long.Parse on it, so an unparsable ID would make that call throw.
                    if (!string.IsNullOrWhiteSpace(result.TaskId) && long.TryParse(result.TaskId, out long localTaskId))
                    {
                        AppendLog($"[TASK-KAYIT] İşlem N11'e ulaştı. TaskID: {result.TaskId} veritabanına kaydedildi.");

                        // Task ID'yi ve o anki paket JSON'ını veritabanına kaydet
                        await SavePendingTaskAsync(store, result.TaskId, jsonPayload);
                    }
                    else
                    {
                        AppendLog("[UYARI] Geçerli bir TaskId dönmedi.");
                    }
                    // The pause between items applies only after a successful send, never after an
                    // error.
                    await Task.Delay(delayBetweenSuccessfulItemsMs);
                    break;
                }

                // Auth Fail kontrolü
                if (result.StatusCode == 401 || result.StatusCode == 403 || (result.ResponseContent != null && result.ResponseContent.Contains("Authentication failed")))
                {
                    AppendLog($"[KRİTİK HATA] {store.MagazaAdi} API yetkisi geçersiz veya pasif (HTTP {result.StatusCode}). Bu mağazanın gönderimi tamamen durduruluyor!");
                    throw new UnauthorizedAccessException("AUTH_FAILED");
                }

                // Saatlik limit kontrolü
                if (result.StatusCode == 429 || (result.ResponseContent != null && (
                    result.ResponseContent.Contains("LimitExceeded") ||
                    result.ResponseContent.Contains("TASK_ERR_010") ||
                    result.ResponseContent.Contains("Saatlik talep limitiniz dolmuştur"))))
                {
                    AppendLog("[LİMİT-AŞILDI] N11 Saatlik API Limiti doldu! Süre bekleniyor...");
                    // Undoing the increment keeps rate-limit waits outside the 8-attempt cap, so
                    // this loop keeps waiting for as long as the limit persists, until a stop is
                    // requested.
                    suAnkiDeneme--;
                    await Task.Delay(retryDelayWhenRateLimitMs);
                    continue;
                }

                // Sistem meşgul kontrolü
                bool sistemMesgul = (result.StatusCode == 503 || result.StatusCode == 502);
                // The body is parsed only to look for "yoğunluk" in errorMessage or message. A
                // body that is not JSON is ignored here and falls through as an ordinary error.
                if (!sistemMesgul && !string.IsNullOrWhiteSpace(result.ResponseContent))
                {
                    try
                    {
                        var errJson = JObject.Parse(result.ResponseContent);
                        var errMsg = errJson["errorMessage"]?.ToString() ?? errJson["message"]?.ToString() ?? "";
                        if (errMsg.ToLowerInvariant().Contains("yoğunluk")) sistemMesgul = true;
                    }
                    catch { }
                }

                if (sistemMesgul)
                {
                    AppendLog("[SİSTEM-MEŞGUL] N11 sunucuları yoğun, 30 sn beklenip tekrar fırlatılacak...");
                    // This is a fixed 30 s wait, separate from retryDelayWhenRateLimitMs, and
                    // unlike the rate-limit case the attempt still counts.
                    await Task.Delay(30000);
                    continue;
                }

                // Any failure not matched above ends this batch after a single log line.
                AppendLog($"[HATA] Paket {batchNo} HTTP {result.StatusCode} - {result.ResponseContent}");
                break;
            }
        }
        /// <summary>
        /// Returns the stored forbidden words, trimmed, with blank rows skipped. It creates the
        /// table first, so on a fresh database it returns an empty list instead of failing.
        /// </summary>
        private async Task<List<string>> GetYasakliKelimelerAsync()
        {
            var yasakliKelimeler = new List<string>();
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var setupCmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS n11_yasakli_kelimeler (kelime TEXT PRIMARY KEY, eklenme_tarihi TEXT DEFAULT (datetime('now', 'localtime')));", conn))
                {
                    setupCmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand("SELECT kelime FROM n11_yasakli_kelimeler", conn))
                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string k = rdr["kelime"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(k)) yasakliKelimeler.Add(k.Trim());
                    }
                }
            }
            return yasakliKelimeler;
        }
        /// <summary>
        /// Adds one trimmed word and does nothing for blank input. INSERT OR IGNORE uses the
        /// PRIMARY KEY on kelime, so re-adding an existing word does nothing. SQLite's default
        /// binary collation means "Word" and "word" are stored as separate rows. The table must
        /// already exist; GetYasakliKelimelerAsync creates it.
        /// </summary>
        private async Task AddYasakliKelimeAsync(string kelime)
        {
            if (string.IsNullOrWhiteSpace(kelime)) return;
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO n11_yasakli_kelimeler (kelime) VALUES (@k)", conn))
                {
                    cmd.Parameters.AddWithValue("@k", kelime.Trim());
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Removes each forbidden word where it appears as a whole word, ignoring case. Example:
        /// "Orijinal Kılıf  Siyah" with the word "orijinal" becomes " Kılıf  Siyah", and collapsing
        /// whitespace gives "Kılıf Siyah". When no word matches, the text is returned unchanged,
        /// including any extra spaces it already had.
        /// </summary>
        private string CleanTextFromForbiddenWords(string text, List<string> yasakliKelimeler, string urunKodu)
        {
            if (string.IsNullOrWhiteSpace(text) || yasakliKelimeler == null || yasakliKelimeler.Count == 0) return text;

            bool found = false;
            foreach (var kelime in yasakliKelimeler)
            {
                // Büyük küçük harf duyarsız clean
                if (Regex.IsMatch(text, $@"\b{Regex.Escape(kelime)}\b", RegexOptions.IgnoreCase))
                {
                    text = Regex.Replace(text, $@"\b{Regex.Escape(kelime)}\b", "", RegexOptions.IgnoreCase);
                    found = true;
                }
            }

            if (!found) return text;
            // Collapses runs of whitespace left behind by removed words and trims the ends.
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Creates the pending-task table synchronously. Each row stores the store's key and
        /// secret, so the harvest can query a task with the right credentials without looking the
        /// store up again.
        /// </summary>
        private void EnsurePendingTasksTable()
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                conn.Open();
                string sql = @"CREATE TABLE IF NOT EXISTS n11_bekleyen_tasklar (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            magaza_adi TEXT,
            magaza_id TEXT,
            app_key TEXT,
            app_secret TEXT,
            task_id TEXT,
            json_payload TEXT,
            olusturma_tarihi TEXT DEFAULT (datetime('now','localtime'))
        );";
                new SQLiteCommand(sql, conn).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Deletes every pending row for all stores, not just one store's rows.
        /// </summary>
        private async Task ClearPendingTasksTableAsync()
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("DELETE FROM n11_bekleyen_tasklar", conn))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // 2. Task'ı ve o anki paket JSON'ını kaydet
        private async Task SavePendingTaskAsync(N11StoreInfo store, string taskId, string jsonPayload)
        {
            // Null store fields are stored as empty strings; taskId and jsonPayload are bound as
            // given.
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"INSERT INTO n11_bekleyen_tasklar 
            (magaza_adi, magaza_id, app_key, app_secret, task_id, json_payload) 
            VALUES (@ma, @mid, @ak, @as, @tid, @jp)", conn))
                {
                    cmd.Parameters.AddWithValue("@ma", store.MagazaAdi ?? "");
                    cmd.Parameters.AddWithValue("@mid", store.MagazaId ?? "");
                    cmd.Parameters.AddWithValue("@ak", store.AppKey ?? "");
                    cmd.Parameters.AddWithValue("@as", store.AppSecret ?? "");
                    cmd.Parameters.AddWithValue("@tid", taskId);
                    cmd.Parameters.AddWithValue("@jp", jsonPayload);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        // 2. Yardımcı Metodlar (Silme, Listeleme, Kaydetme)
        private async Task DeletePendingTaskAsync(long id)
        {
            // Deletes by the local autoincrement id, not by the N11 task ID.
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("DELETE FROM n11_bekleyen_tasklar WHERE id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Loads all pending rows oldest first and rebuilds an N11StoreInfo for each one.
        /// MagazaDisplay is formatted like "[ShopA, 123]", and the harvest passes it to the
        /// product-record lookup.
        /// </summary>
        private async Task<List<PendingTaskRow>> GetPendingTasksAsync()
        {
            var list = new List<PendingTaskRow>();
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("SELECT * FROM n11_bekleyen_tasklar ORDER BY id ASC", conn))
                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string adi = rdr["magaza_adi"]?.ToString() ?? "";
                        string mid = rdr["magaza_id"]?.ToString() ?? "";
                        list.Add(new PendingTaskRow
                        {
                            Id = Convert.ToInt64(rdr["id"]),
                            TaskId = rdr["task_id"]?.ToString(),
                            JsonPayload = rdr["json_payload"]?.ToString(),
                            Store = new N11StoreInfo
                            {
                                MagazaAdi = adi,
                                MagazaId = mid,
                                AppKey = rdr["app_key"]?.ToString(),
                                AppSecret = rdr["app_secret"]?.ToString(),
                                MagazaDisplay = $"[{adi}, {mid}]"
                            }
                        });
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Deserializes a stored payload back into its SKU list. A null, malformed or SKU-less
        /// payload gives an empty list, and any error without a matching SKU is then skipped.
        /// </summary>
        private List<PbN11SkuItem> ExtractSkusFromJson(string json)
        {
            try { return JsonConvert.DeserializeObject<PbN11CreateProductRequest>(json)?.Payload?.Skus ?? new List<PbN11SkuItem>(); }
            catch { return new List<PbN11SkuItem>(); }
        }
        /// <summary>
        /// Queries N11 for a task's status. IsChecked is true only when the task has reached a
        /// terminal status. Rate limiting, a non-success HTTP code or a still-running status all
        /// give false. long.Parse on taskId and JObject.Parse on a success body can throw, and
        /// nothing here catches those exceptions.
        /// </summary>
        private async Task<(bool IsChecked, PbN11TaskProcessResult Result, List<N11ItemError> ItemErrors)> CheckSingleTaskAsync(string taskId, string appKey, string appSecret)
        {
            var result = new PbN11TaskProcessResult();
            var itemErrors = new List<N11ItemError>();
            string url = "https://api.n11.com/ms/product/task-details/page-query";

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                // Only the first page of item results is requested, holding up to 1000 items.
                var postData = new { batchRequestId = long.Parse(taskId), pageable = new { page = 0, size = 1000 } };
                using (var content = new StringContent(JsonConvert.SerializeObject(postData), Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await httpClient.PostAsync(url, content);
                    string respStr = await response.Content.ReadAsStringAsync();

                    // The body text is matched for limit markers whatever the HTTP code, and this
                    // check runs before the success check.
                    if ((int)response.StatusCode == 429 ||
                        respStr.Contains("LimitExceeded") ||
                        respStr.Contains("TASK_ERR_010") ||
                        respStr.Contains("Saatlik talep limitiniz dolmuştur"))
                    {
                        result.IsRateLimitExceeded = true;
                        return (false, result, itemErrors);
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        JObject parsedObj = JObject.Parse(respStr);
                        string status = parsedObj["status"]?.ToString()?.ToUpperInvariant() ?? "";

                        // Sadece işlem BİTMİŞSE (başarılı ya da reddedilmiş) hataları getir
                        if (status == "PROCESSED" || status == "SUCCESS" || status == "COMPLETED" || status == "DONE" || status == "REJECT" || status == "FAILED" || status == "FAIL")
                        {
                            result.IsCompleted = true;
                            result.ItemStatus = status;
                            var skusArray = parsedObj["skus"]?["content"] as JArray;
                            if (skusArray != null)
                            {
                                foreach (var skuTok in skusArray)
                                {
                                    string skuStatus = skuTok["status"]?.ToString()?.ToUpperInvariant() ?? "";
                                    // Any item status other than SUCCESS, PROCESSED or DONE is
                                    // treated as an error, including a missing status.
                                    if (skuStatus != "SUCCESS" && skuStatus != "PROCESSED" && skuStatus != "DONE")
                                    {
                                        string stokKodu = skuTok["itemCode"]?.ToString();
                                        List<string> rawReasons = new List<string>();
                                        var reasonsList = skuTok["reasons"] as JArray;
                                        // Reasons from the item and from its nested sku object are
                                        // merged in that order, joined with " | ".
                                        if (reasonsList != null) foreach (var r in reasonsList) rawReasons.Add(r.ToString());
                                        var skuReasonsList = skuTok["sku"]?["reasons"] as JArray;
                                        if (skuReasonsList != null) foreach (var r in skuReasonsList) rawReasons.Add(r.ToString());

                                        string fullErrMsg = string.Join(" | ", rawReasons);
                                        string errLower = fullErrMsg.ToLowerInvariant();

                                        var err = new N11ItemError { StockCode = stokKodu ?? "", RawErrorMessage = fullErrMsg };
                                        // Only one flag is set, and the first matching branch
                                        // wins. A message containing both "yasaklı" and "uyumlu
                                        // değil" is classed only as a forbidden-word error.
                                        if (errLower.Contains("yasaklı") || errLower.Contains("kelimeler :"))
                                        {
                                            err.IsYasakliKelime = true;
                                            // Captures the first run of letters after "kelimeler
                                            // :" or after "yasaklı kelime" plus any non-word
                                            // characters. Example: "Yasaklı kelime: replika" gives
                                            // "replika".
                                            var kelimeMatch = Regex.Match(fullErrMsg, @"(?:kelimeler\s*:|yasakl[ıi]\s+kelime[^\w]*)\s*([a-zA-ZçğıöşüÇĞİÖŞÜ]+)", RegexOptions.IgnoreCase);
                                            if (kelimeMatch.Success && kelimeMatch.Groups.Count > 1) err.YakalananKelime = kelimeMatch.Groups[1].Value.Trim();
                                        }
                                        else if (errLower.Contains("yoğunluk")) err.IsYogunluk = true;
                                        else if (errLower.Contains("catalogrejected") || errLower.Contains("cannot update product"))
                                            err.IsCatalogRejected = true;
                                        else if (errLower.Contains("ürün grubu bilgisiyle uyumlu değil") || errLower.Contains("kataloğa ürün önerme başarısız") || errLower.Contains("uyumlu değil"))
                                        {
                                            err.IsKategoriUyusmazligi = true;
                                        }
                                        itemErrors.Add(err);
                                    }
                                }
                            }
                            // Success requires no item errors and no REJECT/FAILED/FAIL status, so
                            // a rejected task with zero listed items still counts as failed.
                            result.IsSuccessful = itemErrors.Count == 0 && (status != "REJECT" && status != "FAILED" && status != "FAIL");
                            return (true, result, itemErrors);
                        }
                    }
                }
            }
            // Reached on a non-success HTTP code or a status that is not terminal.
            return (false, result, itemErrors);
        }
        /// <summary>
        /// Harvests stored tasks in rounds until the table is empty or a stop is requested. In each
        /// round every row is checked once; finished rows are deleted and their item errors
        /// handled. An unfinished row is counted per local id, and on its 3rd unfinished check it
        /// is dropped. A round that leaves unfinished rows is followed by a 2-minute wait.
        /// </summary>
        private async Task ProcessPendingN11TasksAsync(int retryDelayWhenRateLimitMs, int delayBetweenSuccessfulItemsMs, string tedarikci)
        {
            AppendLog("[HASAT] Arka planda biriken Task'lar sorgulanıyor ve hatalı olanlar Sicile işleniyor...");
            // The result is discarded; the call runs so that the forbidden-word table exists
            // before AddYasakliKelimeAsync inserts into it.
            await GetYasakliKelimelerAsync();

            // Görev ID bazlı kaç kez denendiğini takip eden hafıza bloğu
            var taskDenemeSayaci = new Dictionary<long, int>();

            while (!_stopRequested)
            {
                var pendingTasks = await GetPendingTasksAsync();
                if (pendingTasks.Count == 0)
                {
                    AppendLog("[HASAT-BİTTİ] Bekleyen hiçbir N11 Task'ı kalmadı.");
                    break;
                }

                AppendLog($"[HASAT] Kontrol edilecek {pendingTasks.Count} adet Task paketi var...");
                int pendingCount = 0;

                foreach (var task in pendingTasks)
                {
                    await DuraklatmaKapisiAsync();
                    if (_stopRequested) break;

                    var (isChecked, result, itemErrors) = await CheckSingleTaskAsync(task.TaskId, task.Store.AppKey, task.Store.AppSecret);

                    // A rate-limited task is skipped for this round without counting an attempt
                    // and without adding to pendingCount.
                    if (result.IsRateLimitExceeded)
                    {
                        AppendLog("[LİMİT-AŞILDI] Hasat motoru limite takıldı. 10 dk bekleniyor...");
                        await Task.Delay(retryDelayWhenRateLimitMs);
                        continue;
                    }

                    if (!isChecked)
                    {
                        // N11 henüz işlemi bitiremedi. Denemeyi artır.
                        int suAnkiDeneme = 0;
                        // The counter lives only for this call and is keyed by the local row id.
                        // Example: the 1st and 2nd unfinished checks add to pendingCount, and the
                        // 3rd deletes the row.
                        taskDenemeSayaci.TryGetValue(task.Id, out suAnkiDeneme);
                        suAnkiDeneme++;
                        taskDenemeSayaci[task.Id] = suAnkiDeneme;

                        int maxDeneme = 3;
                        if (suAnkiDeneme >= maxDeneme)
                        {
                            // Sonuçlanmayan Task — DB'den düşür, ürünlerin gerçek durumu
                            // sonraki koşunun çekiminde yeniden görülecek.
                            await DeletePendingTaskAsync(task.Id);
                            AppendLog($"[HASAT-VAZGEÇ] Task {task.TaskId} {maxDeneme} denemede sonuçlanmadı; id silindi, ürünlerin gerçek durumu sonraki koşunun çekiminde görülecek.");
                        }
                        else
                        {
                            pendingCount++;
                        }
                    }
                    else
                    {
                        // ✅ İşlem N11 tarafından BİTİRİLDİĞİ onaylandı!
                        await DeletePendingTaskAsync(task.Id);

                        // The row has already been removed at this point, so a finished task's
                        // errors are handled only once, even if later steps throw.
                        if (result.IsSuccessful)
                        {
                            AppendLog($"[OK] Task {task.TaskId} başarıyla onaylandı.");
                        }
                        else
                        {
                            // Hatalı satırları Sicil'e işle
                            var originalSkus = ExtractSkusFromJson(task.JsonPayload);
                            // Each error is matched by StockCode against the SKUs from the stored
                            // payload; errors with no matching SKU are skipped entirely.
                            foreach (var err in itemErrors)
                            {
                                var sku = originalSkus.FirstOrDefault(x => x.StockCode == err.StockCode);
                                if (sku != null)
                                {
                                    // Only the word is stored here; the matching product is
                                    // cleaned when a later GonderimiYapAsync call reads the list.
                                    if (err.IsYasakliKelime && !string.IsNullOrWhiteSpace(err.YakalananKelime))
                                    {
                                        await AddYasakliKelimeAsync(err.YakalananKelime);
                                        AppendLog($"[YASAKLI KELİME] '{err.YakalananKelime}' listeye eklendi, bundan sonraki gönderimlerde temizlenecek.");
                                    }

                                    // KategoriUyusmazligi, CatalogRejected veya yetersiz veri hatalı satırları sicile yaz
                                    if (err.IsKategoriUyusmazligi || err.IsCatalogRejected || err.RawErrorMessage.Contains("yetersiz"))
                                    {
                                        // Rejections are written only for category mismatch,
                                        // catalog rejection, or a message containing "yetersiz".
                                        // The record is looked up by stock code, store display
                                        // string and tedarikci, and the rejection uses the
                                        // record's own product code and source name. No record
                                        // found means nothing is written.
                                        string urunKodu = sku.StockCode;
                                        var realRecord = await GetProductRecordByCodeStoreAndSupplierAsync(urunKodu, task.Store.MagazaDisplay, tedarikci);
                                        if (realRecord != null)
                                        {
                                            string gercekUrunKodu = realRecord.UrunKodu;
                                            string gercekTedarikci = realRecord.KaynakAdi;
                                            await RecordStoreRejectionAsync(task.Store.MagazaId, gercekTedarikci, gercekUrunKodu, err.RawErrorMessage);
                                            AppendLog($"[SİCİL] '{gercekUrunKodu}' için {task.Store.MagazaAdi} mağazasına red sicili işlendi.");
                                            await ApplyRejectionTreatmentAsync(gercekTedarikci, gercekUrunKodu, err.RawErrorMessage);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The wait happens only when some task is still unfinished. If every row was
                // finished or dropped, the next round finds the table empty and ends.
                if (pendingCount > 0)
                {
                    AppendLog($"[HASAT-BEKLEME] N11'de hala işlem gören {pendingCount} paket var. 2 dakika sonra tekrar bakılacak...");
                    await Task.Delay(120000);
                }
            }
        }
    }
}
