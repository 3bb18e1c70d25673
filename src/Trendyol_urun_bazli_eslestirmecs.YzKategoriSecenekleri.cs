/*
 * Asks a chat model to choose branches of the marketplace category tree for one product, and runs
 * a server-side AI job from start through polling to its result. The picker builds a JSON payload
 * of clipped product text, the candidate options and any earlier rejection reason, adds the system
 * prompt, and sends it through CallQwenViaServerAsync. It then keeps only returned ids that were
 * actually offered. The job method posts a request body to start a job, retrying listed transient
 * failures, then polls the job until it completes, fails, is cancelled or runs too long.
 * Cancellation tries to cancel the remote job before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Returns at most take option ids in the model's ranking. The result is empty when the
        /// scan budget refuses, when the reply has no optionIds array, or when anything throws.
        /// </summary>
        private async Task<List<int>> AiPickBestCategoryOptionsAsync(ProductRecord product, int depth, string healingReason, JArray options, int take, CancellationToken ct)
        {
            // The budget is consumed before any request is built, so a refusal costs no model
            // call; the label passed along carries the current depth.
            if (!TryConsumeCategoryScanAttempt(product, "dal seçimi / seviye=" + depth)) return new List<int>();
            // CleanAiText clips each text field to its own length limit, and a null healingReason
            // becomes an empty string so the field is always present.
            var payload = new JObject
            {
                ["productName"] = CleanAiText(product.UrunAdi, 350),
                ["sourceCategory"] = CleanAiText(product.KategoriYolu, 350),
                ["description"] = CleanAiText(product.Aciklama, 1600),
                ["color"] = CleanAiText(product.Renk, 80),
                ["size"] = CleanAiText(product.Beden, 80),
                ["verifiedWebEvidence"] = CleanAiText(product.WebEvidence, 5000),
                ["previousRejectReason"] = healingReason ?? string.Empty,
                ["treeDepth"] = depth,
                ["options"] = options
            };
            // The payload and the product go to BuildQwenVisionContent, which produces the user
            // message content.
            var content = BuildQwenVisionContent(product, payload, true);
            // Temperature 0 keeps answers repeatable. The 80-token cap only fits a short id list,
            // and the json_object format matches the prompt's demand for JSON only.
            var req = new JObject
            {
                ["model"] = AiChatModel,
                ["temperature"] = 0,
                ["max_tokens"] = 80,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = "Trendyol kategori ağacında su anda TEK BIR EBEVEYNIN YALNIZ DOGRUDAN COCUKLARINDAN secim yapiyorsun. Yalnız verilen optionId değerlerini kullan. categoryPath kokten bu cocuga kadar yolu gosterir; daha derin kategori tahmin etme. Ara ürün tipi tahmini YOKTUR; satılan fiziksel ürünü ham kanıttan kendin belirle. Öncelik sırası: (1) ürün adındaki açık ürün türü/işlev, (2) açıklamadaki açık kullanım ve ürün türü, (3) tedarikçi sourceCategory, (4) görsel. sourceCategory somut bir ürün ailesi söylüyor ve ürün adı/açıklama bununla çelişmiyorsa o aileyi güçlü kanıt kabul et. Görsel benzerliği açık metni tek başına geçersiz kılamaz. Ortak kelime/tema benzerligi fiziksel urun turu benzerligi DEGILDIR: ornegin 'figür' sirt cantasi, 'sirt cantasi' esofman, 'biberon emzigi' ana kucagi olamaz. Desen/karakter/tema kelimelerini ürün tipi sanma. En uygun en fazla " + take + " dalı önem sırasıyla döndür. Uydurma optionId yasak. Açıklama/reason yazma. Sadece JSON: {\"optionIds\":[1,2]}." },
                    new JObject { ["role"] = "user", ["content"] = content }
                }
            };
            try
            {
                var response = await CallQwenViaServerAsync("chat/completions", "TY_CATEGORY_TREE", req, product.UrunKodu, "Trendyol kategori ağacı");
                var p = ParseChatJson(response);
                var arr = p["optionIds"] as JArray;
                // Only offered options that carry an optionId go into the allowed set. A
                // non-integer id here or in the reply throws inside the try and ends as an empty
                // list.
                var allowed = new HashSet<int>(options.Children<JObject>().Where(x => x["optionId"] != null).Select(x => x["optionId"].Value<int>()));
                // Example: offered ids {4,7,9}, reply [7,12,7,4], take 2. The filter drops 12,
                // giving [7,7,4], Distinct gives [7,4], and Take keeps [7,4].
                return arr == null ? new List<int>() : arr.Select(x => x.Value<int>()).Where(allowed.Contains).Distinct().Take(take).ToList();
            }
            catch (Exception ex)
            {
                // Failures are logged twice, as a full exception entry and as a short message, and
                // callers get an empty list instead of an exception.
                AppendExceptionLog("KATEGORİ AĞACI AI / " + product.UrunKodu, ex);
                AppendLog("Kategori ağacı AI hatası: " + ex.Message);
                return new List<int>();
            }
        }
        /// <summary>
        /// Returns the ai_response object of a completed job. Starting gets up to three attempts,
        /// then the job status is polled about every 1.5 seconds.
        /// </summary>
        private async Task<JObject> PostQwenRequestViaJobAsync(string productCode, string operationType, JObject requestBody, CancellationToken cancellationToken)
        {
            // While jobId is empty there is no remote job to cancel; the outer cancellation
            // handler relies on this.
            string jobId = string.Empty;
            string lastObservedStatus = string.Empty;
            var overallStarted = DateTime.UtcNow;
            var lastStatusLogAt = overallStarted;
            // runningStartedAt times only the running state, so time spent queued does not count
            // toward the run limit.
            DateTime? runningStartedAt = null;
            try
            {
                for (int startAttempt = 1; startAttempt <= 3; startAttempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Post, AiJobUrl))
                        {
                            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            request.Content = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json");
                            using (var response = await _httpClient.SendAsync(request, cancellationToken))
                            {
                                var raw = await response.Content.ReadAsStringAsync();
                                JObject responseBody = null;
                                // A body that is not JSON is ignored here, so the error message
                                // falls back to the HTTP code.
                                try { responseBody = JObject.Parse(raw); } catch { }
                                // A start succeeds only when the HTTP status is a success, success
                                // is true, and a non-blank job_id follows.
                                if (response.IsSuccessStatusCode && responseBody != null && responseBody["success"] != null && responseBody["success"].Value<bool>())
                                {
                                    jobId = SafeString(responseBody["job_id"]);
                                    // A successful reply with a blank job_id falls through to the
                                    // check below. A 2xx code is not in the transient list, so it
                                    // throws.
                                    if (!string.IsNullOrWhiteSpace(jobId))
                                    {
                                        // The reused flag only changes the wording of the log
                                        // line.
                                        bool reused = responseBody["reused"] != null && responseBody["reused"].Value<bool>();
                                        var initialStatus = SafeString(responseBody["status"]).Trim().ToLowerInvariant();
                                        if (initialStatus == "running") runningStartedAt = DateTime.UtcNow;
                                        AppendLog("[AI JOB " + (reused ? "DEVAM" : "BAŞLADI") + "] " + productCode + " / " + operationType + " / " + jobId);
                                        if (initialStatus.Length > 0)
                                        {
                                            AppendLog("[AI JOB DURUM] " + productCode + " / " + operationType + " / " + DescribeAiJobStatus(initialStatus) + " / 0 sn");
                                            lastObservedStatus = initialStatus;
                                        }
                                        break;
                                    }
                                }
                                // Only the listed timeout and gateway codes are retried. Any other
                                // code, or any failure on the third attempt, throws a plain
                                // Exception, which the catches below do not handle, so it leaves
                                // the loop.
                                var httpCode = (int)response.StatusCode;
                                var message = responseBody == null ? "HTTP " + httpCode : FirstNonEmpty(SafeString(responseBody["message"]), SafeString(responseBody["detail"]));
                                bool transientStart = httpCode == 408 || httpCode == 502 || httpCode == 503 || httpCode == 504 || httpCode == 520 || httpCode == 521 || httpCode == 522 || httpCode == 523 || httpCode == 524;
                                if (!transientStart || startAttempt >= 3) throw new Exception("Qwen job başlatılamadı: " + message);
                            }
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        if (startAttempt >= 3)
                            throw new Exception("Qwen job ağına ulaşılamadı: " + ex.Message, ex);
                    }
                    catch (TaskCanceledException ex)
                    {
                        // A TaskCanceledException without a cancellation request is treated as a
                        // request timeout and retried like a network error.
                        if (cancellationToken.IsCancellationRequested) throw;
                        if (startAttempt >= 3)
                            throw new Exception("Qwen job başlatma isteği zaman aşımına uğradı.", ex);
                    }
                    // Only attempts 1 and 2 can reach this point, because attempt 3 always breaks
                    // or throws, so the waits are 750 ms and then 1500 ms.
                    AppendLog("[AI JOB BAŞLAT RETRY] " + productCode + " / deneme " + startAttempt + "/3");
                    await Task.Delay(startAttempt * 750, cancellationToken);
                }
                if (string.IsNullOrWhiteSpace(jobId)) throw new Exception("Qwen jobId alınamadı.");

                // Counts poll failures since the last successful queued or running reply; any such
                // reply resets it to zero.
                int statusFailureCount = 0;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The wait comes before every poll, the first one included, so the job gets
                    // time to progress after starting.
                    await Task.Delay(1500, cancellationToken);
                    try
                    {
                        var statusUrl = "https://ai.normerex.example/v1/jobs/" + Uri.EscapeDataString(jobId);
                        using (var request = new HttpRequestMessage(HttpMethod.Get, statusUrl))
                        {
                            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            using (var response = await _httpClient.SendAsync(request, cancellationToken))
                            {
                                var raw = await response.Content.ReadAsStringAsync();
                                JObject responseBody = null;
                                try { responseBody = JObject.Parse(raw); } catch { }
                                // A status reply that is not JSON is raised as
                                // HttpRequestException so it counts as a retryable poll failure.
                                if (responseBody == null) throw new HttpRequestException("Qwen job durum yanıtı JSON değil. HTTP " + (int)response.StatusCode);
                                var status = SafeString(responseBody["status"]).Trim().ToLowerInvariant();
                                if (status == "running")
                                {
                                    if (!runningStartedAt.HasValue) runningStartedAt = DateTime.UtcNow;
                                    var runningElapsed = (DateTime.UtcNow - runningStartedAt.Value).TotalSeconds;
                                    // The 900-second limit is checked before the HTTP code. It is
                                    // measured from the first time running was seen, which is the
                                    // start reply if that already said running.
                                    if (runningElapsed >= 900)
                                    {
                                        AppendLog("[AI JOB SÜRE SINIRI] " + productCode + " / " + operationType + " / çalışan model " + Math.Round(runningElapsed, 0) + " sn içinde tamamlanamadı; job iptal ediliyor.");
                                        // jobId is cleared first so the outer cancellation handler
                                        // will not try to cancel this job again.
                                        var expiredJobId = jobId;
                                        jobId = string.Empty;
                                        await TryCancelQwenJobAsync(expiredJobId);
                                        throw new TimeoutException("27B varyant kararı " + Variant27BJobMaximumRunningSeconds + " saniyelik çalışma sınırında tamamlanamadı.");
                                    }
                                }
                                var statusHttpCode = (int)response.StatusCode;
                                bool transientStatus = statusHttpCode == 408 || statusHttpCode == 502 || statusHttpCode == 503 || statusHttpCode == 504 || statusHttpCode == 520 || statusHttpCode == 521 || statusHttpCode == 522 || statusHttpCode == 523 || statusHttpCode == 524;
                                // A transient error code becomes a retryable poll failure, not a
                                // final error.
                                if (!response.IsSuccessStatusCode && transientStatus) throw new HttpRequestException("Qwen job durum HTTP " + statusHttpCode);
                                if (response.IsSuccessStatusCode && (status == "queued" || status == "running"))
                                {
                                    statusFailureCount = 0;
                                    // A status line is logged when the status changes, or at least
                                    // every 15 seconds while it stays the same.
                                    if (!string.Equals(lastObservedStatus, status, StringComparison.OrdinalIgnoreCase) || (DateTime.UtcNow - lastStatusLogAt).TotalSeconds >= 15)
                                    {
                                        var waited = (DateTime.UtcNow - overallStarted).TotalSeconds;
                                        AppendLog("[AI JOB DURUM] " + productCode + " / " + operationType + " / " + DescribeAiJobStatus(status) + " / " + Math.Round(waited, 0) + " sn");
                                        lastObservedStatus = status;
                                        lastStatusLogAt = DateTime.UtcNow;
                                    }
                                    // Goes back to the wait at the top of the loop.
                                    continue;
                                }
                                if (response.IsSuccessStatusCode && status == "completed")
                                {
                                    var aiResponse = responseBody["ai_response"] as JObject;
                                    if (aiResponse == null) throw new Exception("Qwen job tamamlandı fakat yanıt gövdesi bulunamadı.");
                                    var elapsed = (DateTime.UtcNow - overallStarted).TotalSeconds;
                                    AppendLog("[AI JOB TAMAMLANDI] " + productCode + " / " + operationType + " / " + Math.Round(elapsed, 1) + " sn");
                                    AppendLog("[AI JOB DURUM] " + productCode + " / " + operationType + " / tamamlandı / " + Math.Round(elapsed, 1) + " sn");
                                    return aiResponse;
                                }
                                // A job cancelled on the server surfaces as
                                // OperationCanceledException. The outer handler then also calls
                                // TryCancelQwenJobAsync with the still-set jobId.
                                if (status == "cancelled") throw new OperationCanceledException("Qwen job iptal edildi.", null, cancellationToken);
                                var message = SafeString(responseBody["message"]);
                                var finalMessage = FirstNonEmpty(message, "Qwen job tamamlanamadı. HTTP " + (int)response.StatusCode);
                                // A failed job or a non-transient HTTP error is final and not
                                // retried, and so is an unknown status on a successful reply.
                                if (status == "failed" || !response.IsSuccessStatusCode) throw new Exception(finalMessage);
                                throw new Exception("Bilinmeyen Qwen job durumu: " + status);
                            }
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        statusFailureCount++;
                        // Ten failures without a successful queued or running reply in between end
                        // the wait.
                        if (statusFailureCount >= 10)
                            throw new Exception("Qwen job durumuna uzun süre ulaşılamadı: " + ex.Message, ex);
                        // Logs on the 1st, 3rd, 6th and 9th failures to keep noise down.
                        if (statusFailureCount == 1 || statusFailureCount % 3 == 0)
                            AppendLog("[AI JOB POLL RETRY] " + productCode + " / " + operationType + " / " + statusFailureCount + "/10");
                        // Together with the wait at the top of the loop, failed polls come about 3
                        // seconds apart.
                        await Task.Delay(1500, cancellationToken);
                    }
                    catch (TaskCanceledException ex)
                    {
                        // ExceptionDispatchInfo rethrows the caller's cancellation with its
                        // original stack trace.
                        if (cancellationToken.IsCancellationRequested)
                            ExceptionDispatchInfo.Capture(ex).Throw();
                        statusFailureCount++;
                        if (statusFailureCount >= 10)
                            throw new Exception("Qwen job durum sorgusu sürekli zaman aşımına uğradı.", ex);
                        await Task.Delay(1500, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Catches cancellation from any phase, including cancelled delays. It asks the
                // server to drop a known job, then rethrows the same exception.
                if (!string.IsNullOrWhiteSpace(jobId)) await TryCancelQwenJobAsync(jobId);
                throw;
            }
        }
    }
}
