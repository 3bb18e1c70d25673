/*
 * Builds the N11 marketplace part of the main form: it reads the subscribed stores and their
 * suppliers into menu items, and sends a supplier's products to N11 in batches. A supplier menu
 * item carries the store, supplier and API key data in its Tag. Its click handler reads that data
 * back and starts a background send. The send converts each batch to JSON, posts it, then polls
 * the returned task until it finishes, retrying the same batch after a wait when the hourly limit
 * is hit. All progress is written to a rich text box through UIThreadHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// Fetches the N11 store list with a bearer-token GET. It throws when the HTTP status is
        /// not a success code, or when "success" is missing or not true. If "magazalar" is absent
        /// or is not an array, it returns an empty JArray instead of null.
        /// </summary>
        private async Task<JArray> FetchN11MagazalarAsync()
        {
            string url = "https://api.pazar.example/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php";

            string bearerToken = GlobalSettings.Token;

            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage response = await client.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"N11 mağaza bilgisi çekilemedi. Status={response.StatusCode}");
                }

                string jsonBody = await response.Content.ReadAsStringAsync();
                JObject jsonObj = JObject.Parse(jsonBody);

                // A missing "success" gives null and an explicit false gives false; both differ
                // from true, so both throw.
                if (jsonObj["success"]?.Value<bool>() != true)
                {
                    throw new Exception("N11 mağaza listesi success=false döndü.");
                }

                return jsonObj["magazalar"] as JArray ?? new JArray();
            }
        }
        /// <summary>
        /// Returns one menu item per store, each with a drop-down of its suppliers. It never throws
        /// for a failed store fetch, because that failure becomes an empty list. The caller is left
        /// to attach the returned items to a menu.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadN11MagazalarAndTedarikcilerAsync()
        {
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();
            string url = "https://api.pazar.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";

            string bearerToken = GlobalSettings.Token;
            // Any exception from the fetch is swallowed and turned into null, so a network or
            // parse failure looks the same as having no stores.
            JArray magazalarArray = await Task.Run(async () =>
            {
                try
                {
                    return await FetchMagazalarAsync(url, bearerToken);
                }
                catch
                {
                    return null;
                }
            });

            if (magazalarArray == null || magazalarArray.Count == 0)
            {
                return itemsToAdd;
            }

            await Task.Run(async () =>
            {
                // Stores are processed one after another, and each one awaits its own supplier
                // lookup before the next store starts.
                foreach (JToken magazaToken in magazalarArray)
                {
                    string magazaAdi = magazaToken["magaza_adi"]?.ToString();
                    string magazaId = magazaToken["magaza_id"]?.ToString();
                    string appKey = magazaToken["app_key"]?.ToString();
                    string appSecret = magazaToken["app_secret"]?.ToString();
                    string formattedMagazaCode = FormatMagazaForDb(magazaAdi, magazaId);

                    // The anonymous Tag on a store item has no Tedarikci property, and store items
                    // get no click handler, so only supplier items reach N11TedarikciItem_Click.
                    ToolStripMenuItem magazaItem = new ToolStripMenuItem($"Mağaza: {magazaAdi} (ID={magazaId})")
                    {
                        Tag = new
                        {
                            Pazaryeri = "N11",
                            MagazaAdi = magazaAdi,
                            MagazaId = magazaId,
                            AppKey = appKey,
                            AppSecret = appSecret
                        }
                    };

                    // The supplier list comes back as text. Only lines starting with three spaces,
                    // a dash and a space count as suppliers; header or other lines are ignored.
                    string tedarikciListesi = await GetTedarikcilerListAsync(formattedMagazaCode);
                    string[] tedarikciler = tedarikciListesi.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    bool hasSupplier = false;
                    foreach (string tedarikciLine in tedarikciler)
                    {
                        if (tedarikciLine.StartsWith("   - "))
                        {
                            hasSupplier = true;
                            // Substring(5) drops exactly that five-character prefix, then Trim
                            // removes padding. For example, "   - ABC " becomes "ABC".
                            string tedarikci = tedarikciLine.Substring(5).Trim();

                            // The property names in this Tag must match the names
                            // N11TedarikciItem_Click reads through dynamic. A renamed property
                            // would only fail at run time, when the item is clicked.
                            ToolStripMenuItem tedarikciItem = new ToolStripMenuItem($"Tedarikçi: {tedarikci}")
                            {
                                Tag = new
                                {
                                    Pazaryeri = "N11",
                                    MagazaAdi = magazaAdi,
                                    MagazaId = magazaId,
                                    Tedarikci = tedarikci,
                                    AppKey = appKey,
                                    AppSecret = appSecret
                                }
                            };

                            tedarikciItem.Click += N11TedarikciItem_Click;
                            magazaItem.DropDownItems.Add(tedarikciItem);
                        }
                    }

                    // A store with no supplier lines still appears, with an unclickable
                    // placeholder entry, rather than being left out.
                    if (!hasSupplier)
                    {
                        ToolStripMenuItem bosItem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                        magazaItem.DropDownItems.Add(bosItem);
                    }

                    itemsToAdd.Add(magazaItem);
                }
            });

            return itemsToAdd;
        }
        /// <summary>
        /// Handles a click on a supplier item. It validates the keys, checks that suppliers are
        /// still recorded for the store, and then starts the product send without awaiting it, so
        /// the menu returns at once.
        /// </summary>
        private async void N11TedarikciItem_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem clickedItem = sender as ToolStripMenuItem;
                if (clickedItem == null || clickedItem.Tag == null)
                {
                    return;
                }

                // dynamic is needed because the Tag holds an anonymous type; the values are read
                // by name at run time.
                dynamic data = clickedItem.Tag;
                string magazaAdi = data.MagazaAdi;
                string magazaId = data.MagazaId;
                string tedarikci = data.Tedarikci;
                string appKey = data.AppKey;
                string appSecret = data.AppSecret;

                UIThreadHelper.AppendTextSafe(
                    richTextBox1,
                    $"[N11] Seçilen mağaza: {magazaAdi} (ID={magazaId}) / Tedarikçi: {tedarikci}\n");

                if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
                {
                    UIThreadHelper.AppendTextSafe(
                        richTextBox1,
                        $"[N11][HATA] {magazaAdi}/{tedarikci} için appKey veya appSecret boş.\n");
                    return;
                }

                // The supplier list is fetched again here. If the store now has no supplier text
                // at all, the send is skipped.
                string formattedMagazaCode = FormatMagazaForDb(magazaAdi, magazaId);
                string tedarikcilerList = await GetTedarikcilerListAsync(formattedMagazaCode);

                if (string.IsNullOrWhiteSpace(tedarikcilerList))
                {
                    UIThreadHelper.AppendTextSafe(
                        richTextBox1,
                        $"[N11][UYARI] {magazaAdi} için tedarikçi kaydı bulunamadı.\n");
                    return;
                }

                UIThreadHelper.AppendTextSafe(
                    richTextBox1,
                    $"[N11][BAŞLADI] {magazaAdi}/{tedarikci} için ürün gönderim hazırlığı başlatılıyor.\n");

                // The send runs as a fire-and-forget task. Its exceptions are never seen by the
                // outer catch, so they are logged by this inner catch instead. It uses the default
                // arguments: no single product code, no task id collector, and logging to
                // richTextBox1.
                Task.Run(async () =>
                {
                    try
                    {
                        await SendN11ProductsForSupplierAsync(
                            magazaAdi,
                            magazaId,
                            tedarikci,
                            appKey,
                            appSecret);
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"[N11][HATA] Arka plan gönderim hatası: {ex.Message}\n");
                    }
                });
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(
                    richTextBox1,
                    $"[N11][HATA] Menü tıklama işleminde hata: {ex.Message}\n");
            }
        }
        /// <summary>
        /// Sends all SKUs built for one supplier in batches of 100, waiting for each batch to
        /// finish before the next one. A non-empty tekUrunKodu is passed on to the SKU builder,
        /// turns on logging of the raw request and response, and skips task polling.
        /// taskIdToplayici, when given, collects every returned task id once. logKutusu replaces
        /// richTextBox1 as the log target.
        /// </summary>
        private async Task SendN11ProductsForSupplierAsync(string magazaAdi, string magazaId, string tedarikci, string appKey, string appSecret, string tekUrunKodu = null, List<string> taskIdToplayici = null, RichTextBox logKutusu = null)
        {
            RichTextBox rtbN11Log = logKutusu ?? richTextBox1;
            List<N11SkuItem> allSkus = await BuildN11SkuListForTedarikciAsync(magazaAdi, magazaId, tedarikci, tekUrunKodu, rtbN11Log);

            if (allSkus == null || allSkus.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(
                    rtbN11Log,
                    $"[N11][UYARI] {magazaAdi}/{tedarikci} için gönderilecek uygun ürün bulunamadı.\n");
                return;
            }

            int totalCount = allSkus.Count;
            int batchSize = 100;
            // The batch count is rounded up. For example, 250 SKUs give ceil(2.5) = 3 batches of
            // 100, 100 and 50.
            int totalBatch = (int)Math.Ceiling(totalCount / (double)batchSize);

            UIThreadHelper.AppendTextSafe(
                rtbN11Log,
                $"[N11][ÖZET] {magazaAdi}/{tedarikci} için toplam {totalCount} ürün gönderilecek. BatchSize={batchSize}\n");

            for (int i = 0; i < totalCount; i += batchSize)
            {
                List<N11SkuItem> currentBatch = allSkus.Skip(i).Take(batchSize).ToList();
                // Batch numbers start at 1: offsets 0, 100 and 200 give batches 1, 2 and 3.
                int batchNo = i / batchSize + 1;
                // Only the first SKU of the batch is used, and only to name the batch in log
                // lines.
                N11SkuItem currentSku = currentBatch[0];
                bool itemCompleted = false;

                // Each batch stays in this loop until itemCompleted is set. A rate limit, either
                // from the send response or from the task result, leaves it false, so after the
                // wait the same batch is serialized and sent again.
                while (!itemCompleted)
                {
                    string productJson = CreateN11ProductCreateJson(currentBatch);

                    if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                    {
                        UIThreadHelper.AppendTextSafe(rtbN11Log, "[HAM İSTEK] product-create:\n" + productJson + "\n[HAM-SON]\n");
                    }

                    UIThreadHelper.AppendTextSafe(
                        rtbN11Log,
                        $"[N11][GÖNDERİM] {magazaAdi}/{tedarikci} → Ürün {batchNo}/{totalBatch} gönderiliyor. StockCode: {currentSku.StockCode}\n");

                    N11SendResult sendResult = await TrySendJsonToN11Async(productJson, appKey, appSecret);

                    if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                    {
                        UIThreadHelper.AppendTextSafe(rtbN11Log, "[HAM YANIT] HTTP " + sendResult.StatusCode + ":\n" + (sendResult.ResponseContent ?? "(boş)") + "\n[HAM-SON]\n");
                    }

                    // Task ids are collected whether or not the send succeeded, and Contains keeps
                    // duplicates out when a batch is retried.
                    if (taskIdToplayici != null && !string.IsNullOrWhiteSpace(sendResult.TaskId) && !taskIdToplayici.Contains(sendResult.TaskId))
                    {
                        taskIdToplayici.Add(sendResult.TaskId);
                    }

                    if (!sendResult.IsSuccess)
                    {
                        UIThreadHelper.AppendTextSafe(
                            rtbN11Log,
                            $"[N11][HATA] {magazaAdi}/{tedarikci} → Ürün {batchNo}/{totalBatch} gönderilemedi. HTTP {sendResult.StatusCode}\n");

                        if (!string.IsNullOrWhiteSpace(sendResult.ResponseContent))
                        {
                            UIThreadHelper.AppendTextSafe(
                                rtbN11Log,
                                $"[N11][YANIT] {sendResult.ResponseContent}\n");
                        }

                        // Only the TASK_ERR_010 text in the response counts as the hourly limit;
                        // it triggers a wait and a resend. Any other failure ends this batch and
                        // moves on to the next one.
                        if (!string.IsNullOrWhiteSpace(sendResult.ResponseContent) && sendResult.ResponseContent.Contains("TASK_ERR_010"))
                        {
                            UIThreadHelper.AppendTextSafe(
                                rtbN11Log,
                                $"[N11][LİMİT] {magazaAdi}/{tedarikci} → Saatlik limit dolmuş. 10 dakika sonra aynı ürün tekrar denenecek. StockCode: {currentSku.StockCode}\n");
                            // N11LimitBeklemeMs controls the wait length; the log message above
                            // states it as ten minutes.
                            await Task.Delay(N11LimitBeklemeMs);
                        }
                        else
                        {
                            itemCompleted = true;
                        }
                    }
                    else
                    {
                        UIThreadHelper.AppendTextSafe(
                            rtbN11Log,
                            $"[N11][OK] {magazaAdi}/{tedarikci} → Ürün {batchNo}/{totalBatch} gönderildi. Adet: {currentBatch.Count}\n");

                        if (!string.IsNullOrWhiteSpace(sendResult.TaskId))
                        {
                            UIThreadHelper.AppendTextSafe(
                                rtbN11Log,
                                $"[N11][TASK-ID] {magazaAdi}/{tedarikci} → Ürün {batchNo}/{totalBatch} TaskId: {sendResult.TaskId}\n");

                            // In single-product mode the task is not polled here. Setting
                            // itemCompleted and using continue leaves the while loop at once.
                            if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                            {
                                UIThreadHelper.AppendTextSafe(rtbN11Log, "[N11] Task " + sendResult.TaskId + " kuyruğa alındı; sonuç kartın izleyicisiyle sorgulanacak.\n");
                                itemCompleted = true;
                                continue;
                            }

                            // The task id arrives as a string, but polling needs a long. An id
                            // that cannot be parsed ends the batch without polling.
                            if (!long.TryParse(sendResult.TaskId, out long taskId))
                            {
                                UIThreadHelper.AppendTextSafe(
                                    rtbN11Log,
                                    $"[N11][UYARI] TaskId parse edilemedi: {sendResult.TaskId}\n");
                                itemCompleted = true;
                            }
                            else
                            {
                                // This blocks the batch loop for up to about a minute of polling,
                                // so batches are never sent while an earlier task is still
                                // pending.
                                N11TaskProcessResult taskResult = await WaitForN11TaskResultAsync(
                                    taskId,
                                    appKey,
                                    appSecret);

                                // The rate limit is checked before completion, matching the order
                                // in WaitForN11TaskResultAsync, so a limited task always leads to
                                // a wait and a resend.
                                if (taskResult.IsRateLimitExceeded)
                                {
                                    UIThreadHelper.AppendTextSafe(
                                        rtbN11Log,
                                        $"[N11][LİMİT] {magazaAdi}/{tedarikci} → Saatlik limit dolmuş. 10 dakika sonra aynı ürün tekrar denenecek. StockCode: {currentSku.StockCode}\n");

                                    if (!string.IsNullOrWhiteSpace(taskResult.ErrorText))
                                    {
                                        UIThreadHelper.AppendTextSafe(
                                            rtbN11Log,
                                            $"[N11][LİMİT-DETAY] {taskResult.ErrorText}\n");
                                    }

                                    await Task.Delay(N11LimitBeklemeMs);
                                }
                                else if (!taskResult.IsCompleted)
                                {
                                    UIThreadHelper.AppendTextSafe(
                                        rtbN11Log,
                                        $"[N11][UYARI] {magazaAdi}/{tedarikci} → Task zamanında tamamlanmadı. StockCode: {currentSku.StockCode}\n");

                                    if (!string.IsNullOrWhiteSpace(taskResult.ErrorText))
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbN11Log, "[N11][TASK-UYARI] " + taskResult.ErrorText + "\n");
                                    }

                                    itemCompleted = true;
                                }
                                else
                                {
                                    // Success is judged only from the first SKU's status in the
                                    // task, even when the batch held up to 100 SKUs.
                                    if (taskResult.IsSuccessful)
                                    {
                                        UIThreadHelper.AppendTextSafe(
                                            rtbN11Log,
                                            $"[N11][BAŞARILI] {magazaAdi}/{tedarikci} → StockCode: {currentSku.StockCode} başarıyla işlendi.\n");
                                    }
                                    else
                                    {
                                        UIThreadHelper.AppendTextSafe(
                                            rtbN11Log,
                                            $"[N11][BAŞARISIZ] {magazaAdi}/{tedarikci} → StockCode: {currentSku.StockCode}\n");

                                        if (!string.IsNullOrWhiteSpace(taskResult.ItemStatus))
                                        {
                                            UIThreadHelper.AppendTextSafe(rtbN11Log, $"[N11][SKU-STATUS] {taskResult.ItemStatus}\n");
                                        }

                                        if (!string.IsNullOrWhiteSpace(taskResult.ErrorText))
                                        {
                                            UIThreadHelper.AppendTextSafe(rtbN11Log, "[N11][HATA-DETAY] " + taskResult.ErrorText + "\n");
                                        }
                                    }

                                    itemCompleted = true;

                                    // A one-second pause separates finished batches; it is skipped
                                    // after the last batch.
                                    if (batchNo < totalBatch)
                                    {
                                        await Task.Delay(1000);
                                    }
                                }
                            }
                        }
                        else
                        {
                            UIThreadHelper.AppendTextSafe(
                                rtbN11Log,
                                $"[N11][UYARI] {magazaAdi}/{tedarikci} → TaskId dönmedi. StockCode: {currentSku.StockCode}\n");
                            itemCompleted = true;
                        }
                    }
                }
            }

            // This message is logged even when some batches failed or timed out, because every
            // path out of the while loop leads here.
            UIThreadHelper.AppendTextSafe(
                rtbN11Log,
                $"[N11][BİTTİ] {magazaAdi}/{tedarikci} için tüm ürün gönderimleri tamamlandı.\n");
        }
        /// <summary>
        /// Turns one task-detail query into an N11TaskProcessResult. Any HTTP failure, parse error,
        /// null body or exception is reported as completed and unsuccessful, so the polling loop
        /// stops instead of retrying. For a readable task, completion comes from the task status,
        /// and success and reasons come from the first SKU entry only.
        /// </summary>
        private async Task<N11TaskProcessResult> GetN11TaskProcessResultAsync(long taskId, string appKey, string appSecret)
        {
            try
            {
                (bool isHttpSuccessful, int statusCode, string body) = await GetN11TaskDetailsRawAsync(taskId, appKey, appSecret);

                if (!isHttpSuccessful)
                {
                    return new N11TaskProcessResult
                    {
                        IsCompleted = true,
                        IsSuccessful = false,
                        ErrorText = $"HTTP {statusCode}",
                        RawBody = body
                    };
                }

                // Parsing has its own try so that its error text starts with a clear prefix;
                // RawBody keeps the response for inspection.
                N11TaskDetailsResponse task = null;
                try
                {
                    task = JsonConvert.DeserializeObject<N11TaskDetailsResponse>(body);
                }
                catch (Exception parseEx)
                {
                    return new N11TaskProcessResult
                    {
                        IsCompleted = true,
                        IsSuccessful = false,
                        ErrorText = "Task detail parse hatası: " + parseEx.Message,
                        RawBody = body
                    };
                }

                if (task == null)
                {
                    return new N11TaskProcessResult
                    {
                        IsCompleted = true,
                        IsSuccessful = false,
                        ErrorText = "Task detail boş döndü.",
                        RawBody = body
                    };
                }

                // A null status becomes empty, which matches neither PROCESSED nor REJECT. The
                // task then counts as not completed, and polling goes on.
                string taskStatus = task.Status ?? string.Empty;

                N11TaskSkuContent firstSku = null;
                if (task.Skus != null && task.Skus.Content != null && task.Skus.Content.Count > 0)
                {
                    firstSku = task.Skus.Content[0];
                }

                string itemStatus = firstSku?.Status ?? string.Empty;

                List<string> reasonTexts = new List<string>();

                // Reasons are gathered from two places, the SKU entry and its nested Sku object.
                // Blank entries are dropped.
                if (firstSku != null)
                {
                    if (firstSku.Reasons != null && firstSku.Reasons.Count > 0)
                    {
                        reasonTexts.AddRange(firstSku.Reasons.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }

                    if (firstSku.Sku != null && firstSku.Sku.Reasons != null && firstSku.Sku.Reasons.Count > 0)
                    {
                        reasonTexts.AddRange(firstSku.Sku.Reasons.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                }

                // Distinct removes a reason that appears in both lists. For example, ["A","B"] and
                // ["B"] merge to "A | B".
                string mergedReason = string.Join(" | ", reasonTexts.Distinct());

                // The hourly limit is found by searching the merged reason text for a fixed
                // Turkish phrase, ignoring case, so a change in the wording of that message would
                // stop it from being detected.
                bool isRateLimitExceeded =
                    mergedReason.IndexOf("Saatlik talep limitiniz dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0;

                // A task counts as finished when its status is PROCESSED or REJECT. Any other
                // status keeps the caller polling.
                bool isCompleted =
                    string.Equals(taskStatus, "PROCESSED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(taskStatus, "REJECT", StringComparison.OrdinalIgnoreCase);

                // Success depends only on the first SKU status being SUCCESS. A PROCESSED task
                // whose SKU has another status is completed but not successful.
                bool isSuccessful =
                    string.Equals(itemStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase);

                return new N11TaskProcessResult
                {
                    IsCompleted = isCompleted,
                    IsSuccessful = isSuccessful,
                    IsRateLimitExceeded = isRateLimitExceeded,
                    TaskStatus = taskStatus,
                    ItemStatus = itemStatus,
                    ErrorText = mergedReason,
                    RawBody = body
                };
            }
            catch (Exception ex)
            {
                // In this fallback RawBody holds the full exception text rather than a response
                // body.
                return new N11TaskProcessResult
                {
                    IsCompleted = true,
                    IsSuccessful = false,
                    ErrorText = ex.Message,
                    RawBody = ex.ToString()
                };
            }
        }
        /// <summary>
        /// Polls at most 30 times with 2000 ms between attempts. It returns as soon
        /// as the task finishes or a rate limit appears. After the 30th attempt it reports
        /// IsCompleted = false, which the caller logs as not finished in time.
        /// </summary>
        private async Task<N11TaskProcessResult> WaitForN11TaskResultAsync(long taskId, string appKey, string appSecret)
        {
            // The delay also runs after the thirtieth attempt, so the loop waits about 30 × 2000
            // ms = 60 s in total, plus request time, before giving up.
            for (int i = 0; i < 30; i++)
            {
                N11TaskProcessResult result = await GetN11TaskProcessResultAsync(taskId, appKey, appSecret);

                if (result.IsRateLimitExceeded)
                {
                    return result; // limit durumu bekleme değil, erken dönüş
                }

                if (result.IsCompleted)
                {
                    return result;
                }

                await Task.Delay(2000);
            }

            // This result has no rate-limit flag or task status, so the caller only logs that the
            // task did not finish in time, with this text as the detail.
            return new N11TaskProcessResult
            {
                IsCompleted = false,
                IsSuccessful = false,
                ErrorText = "Task sonucu zamanında tamamlanmadı."
            };
        }
        /// <summary>
        /// Wraps the batch in the request and payload objects with a fixed integrator name and
        /// serializes it without indentation. The SKU list is used as it is, so its serialized
        /// shape depends on the N11SkuItem mapping.
        /// </summary>
        private string CreateN11ProductCreateJson(List<N11SkuItem> skus)
        {
            N11CreateProductRequest request = new N11CreateProductRequest
            {
                Payload = new N11CreateProductPayload
                {
                    Integrator = "PazarApi",
                    Skus = skus
                }
            };

            return JsonConvert.SerializeObject(request, Formatting.None);
        }
    }
}
