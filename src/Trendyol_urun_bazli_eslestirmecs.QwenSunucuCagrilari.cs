/*
 * Sends AI model requests through a remote proxy server, coordinating a per-product turn ticket, a
 * server-side queue whose status feeds the UI, and retries on transient failures.
 * CallQwenViaServerAsync is the entry point: it takes a turn through BeginAiCallTurnAsync and
 * starts CallQwenViaServerCoreAsync without awaiting it. While that task runs, it polls queue
 * status through RefreshAiQueueUiStatusAsync. Its finally block removes its UI queue entry and
 * ends the turn. The core method hands long-running chat completions to a job route, or posts
 * synchronously up to three times, renewing the turn on a ticket conflict and backing off on
 * gateway errors. WaitForAiProductTurnRunningAsync and FinishAiProductTurnAsync poll and release a
 * ticket, sharing _httpClient, GlobalSettings.Token and the queue UI entries keyed by ticket or
 * reference id.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.ServiceModel.Syndication;
using System.Text.Json;
using System.Globalization;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Polls queue status for a ticket until the server reports it running. It returns normally
        /// only on "running". It throws on run cancellation, on any status other than queued or
        /// running, after 10 consecutive failed polls, or once AiProductTurnMaximumQueueWaitSeconds
        /// have passed.
        /// </summary>
        private async Task WaitForAiProductTurnRunningAsync(string productTurnId, string productCode, CancellationToken cancellationToken) {
            DateTime waitingStartedAt = DateTime.UtcNow;
            DateTime lastProgressLogAt = waitingStartedAt;
            // -1 means no queue position has been seen yet; the timeout log at the end reports
            // this value if no queued poll ever succeeded.
            int lastPosition = -1;
            int consecutiveErrors = 0;

            while ((DateTime.UtcNow - waitingStartedAt).TotalSeconds < AiProductTurnMaximumQueueWaitSeconds) {
                cancellationToken.ThrowIfCancellationRequested();
                // The delay comes before every poll, including the first, and sits outside the
                // try, so cancellation during the wait leaves the method directly instead of
                // counting as a poll error.
                await Task.Delay(750, cancellationToken);
                try {
                    // The linked source caps each poll at 5 seconds without cancelling the run; a
                    // poll that times out raises OperationCanceledException while the run token is
                    // still unset, and is counted as an error below.
                    using (CancellationTokenSource pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                        pollCancellation.CancelAfter(TimeSpan.FromSeconds(5));
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, AiQueueStatusUrl)) {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            JObject body = new JObject { { "referans_id", productTurnId } };
                            request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                            using (HttpResponseMessage response = await _httpClient.SendAsync(request, pollCancellation.Token)) {
                                string rawBody = await response.Content.ReadAsStringAsync();
                                JObject payload = null;
                                // A body that is not JSON leaves payload null, which the next
                                // check turns into HttpRequestException, so it counts as a failed
                                // poll just like a bad status code or success=false.
                                try { payload = JObject.Parse(rawBody); } catch { }
                                if (!response.IsSuccessStatusCode || payload == null || payload["success"] == null || !payload["success"].Value<bool>()) {
                                    throw new HttpRequestException("Ürün AI sıra durumu alınamadı. HTTP " + ((int)response.StatusCode));
                                }
                                // The counter is reset only after a good response, so the limit of
                                // 10 applies to consecutive failures, not total ones.
                                consecutiveErrors = 0;
                                string status = SafeString(payload["status"]).Trim().ToLowerInvariant();
                                // A missing position reads as 0.
                                int position = payload["position"] == null ? 0 : payload["position"].Value<int>();
                                // The UI is updated before the status is judged, so even an
                                // unexpected status is shown before the method throws.
                                UpdateAiQueueUiRequest(productTurnId, status, position);
                                if (status == "running") {
                                    AppendLog("[ÜRÜN AI BİLETİ ÇALIŞIYOR] " + productCode + " / kuyruk_bekleme_sn=" + (DateTime.UtcNow - waitingStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture));
                                    return;
                                }
                                // Any other status, such as not_found, failed or an empty string,
                                // throws a plain Exception that neither catch below handles, so
                                // the wait ends at once rather than retrying.
                                if (status != "queued") {
                                    throw new Exception("Ürün AI sırası beklenmeyen duruma geçti: " + FirstNonEmpty(status, "bilinmiyor"));
                                }
                                if (position != lastPosition || (DateTime.UtcNow - lastProgressLogAt).TotalSeconds >= 15) {
                                    lastPosition = position;
                                    lastProgressLogAt = DateTime.UtcNow;
                                }
                            }
                        }
                    }
                } catch (OperationCanceledException) {
                    // A set run token means the user cancelled, so the exception is rethrown;
                    // otherwise it was the 5-second poll limit, which is counted but not logged.
                    if (cancellationToken.IsCancellationRequested) {
                        throw;
                    }
                    consecutiveErrors++;
                } catch (HttpRequestException exception) {
                    consecutiveErrors++;
                    // Failures are logged on the 1st, 3rd, 6th and 9th consecutive error, which
                    // keeps a long outage from flooding the log.
                    if (consecutiveErrors == 1 || consecutiveErrors % 3 == 0) {
                        AppendLog("[ÜRÜN AI SIRA SORGU RETRY] " + productCode + " / hata=" + CleanAiText(exception.Message, 300) + " / ardışık=" + consecutiveErrors);
                    }
                }

                // With about 750 ms between polls plus up to 5 s per request, ten straight
                // failures take roughly 8 to 58 seconds before this throws.
                if (consecutiveErrors >= 10) {
                    throw new Exception("Ürün AI sıra durumuna uzun süre ulaşılamadı; GPU isteği başlatılmadı.");
                }
            }

            // This point is reached only when the loop's time budget ran out while the ticket was
            // still queued.
            double waitedSeconds = (DateTime.UtcNow - waitingStartedAt).TotalSeconds;
            AppendLog("[ÜRÜN AI SIRASI ZAMAN AŞIMI] " + productCode + " / bilet=" + productTurnId + " / " + waitedSeconds.ToString("0", CultureInfo.InvariantCulture) + " sn boyunca " + lastPosition + ". sıradan ilerlemedi; bilet bırakılıyor. Kuyruğun başındaki iş takılmış olabilir.");
            throw new Exception("Ürün AI sırası " + AiProductTurnMaximumQueueWaitSeconds.ToString(CultureInfo.InvariantCulture) + " saniyede çalışmaya geçmedi; kuyruk tıkalı görünüyor.");
        }

        /// <summary>
        /// Releases a ticket on the server. A blank id returns before the try, so no UI entry is
        /// removed. A missing token returns inside the try, so the finally still removes the UI
        /// entry. HTTP and network failures are logged and never thrown, so callers' cleanup can
        /// continue.
        /// </summary>
        private async Task FinishAiProductTurnAsync(string productTurnId, string productCode) {
            if (string.IsNullOrWhiteSpace(productTurnId)) {
                return;
            }
            string lastError = string.Empty;
            try {
                if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) {
                    return;
                }
                // The ticket id is escaped so it stays a single path segment of the release URL.
                string url = "https://ai.normerex.example/v1/product-turns/" + Uri.EscapeDataString(productTurnId) + "/finish";
                for (int attempt = 1; attempt <= 3; attempt++) {
                    try {
                        // This 8-second timeout is not linked to the run token, so the release is
                        // still attempted after the run has been cancelled.
                        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8))) {
                            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)) {
                                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                                using (HttpResponseMessage response = await _httpClient.SendAsync(request, timeout.Token)) {
                                    string body = await response.Content.ReadAsStringAsync();
                                    if (response.IsSuccessStatusCode) {
                                        AppendLog("[ÜRÜN AI BİLETİ BIRAKILDI] " + productCode);
                                        return;
                                    }
                                    // A non-success reply keeps its status code and trimmed body
                                    // so the final log can show why the release failed.
                                    lastError = "HTTP " + ((int)response.StatusCode) + " / " + CleanAiText(body, 200);
                                }
                            }
                        }
                    } catch (Exception exception) {
                        // Each exception is logged in full and only its message is kept; the loop
                        // then moves on to the next attempt.
                        AppendExceptionLog("ÜRÜN AI BİLETİ BIRAKMA / " + productCode, exception);
                        lastError = exception.Message;
                    }
                    if (attempt < 3) {
                        // The backoff grows linearly: 400 ms after attempt 1, 800 ms after attempt
                        // 2, and no wait after the third.
                        await Task.Delay(attempt * 400);
                    }
                }
                // After three failed attempts the problem is only logged; the ticket is left on
                // the server.
                AppendLog("[ÜRÜN AI BİLETİ BIRAKILAMADI] " + productCode + " / " + FirstNonEmpty(lastError, "bilinmeyen hata") + " / sunucu güvenlik süresi sonunda otomatik bırakacak");
            } finally {
                // The UI queue entry is removed whether or not the release succeeded.
                RemoveAiQueueUiRequest(productTurnId);
            }
        }

        /// <summary>
        /// Adds AiDeterministicSeed only to payloads that have "messages" and no "seed"; an
        /// existing seed is kept. The caller's object is changed in place, so the seed also appears
        /// in the logged hash and in the request body later.
        /// </summary>
        private static void ApplyDeterministicSampling(JObject aiPayload)
        {
            if (aiPayload == null) return;
            if (aiPayload["messages"] == null) return;
            if (aiPayload["seed"] == null)
                aiPayload["seed"] = AiDeterministicSeed;
        }

        /// <summary>
        /// Wraps one AI call with turn handling, queue status polling, progress logging and a final
        /// summary. Failures and cancellations are logged and rethrown unchanged. The turn is ended
        /// in the finally block only if BeginAiCallTurnAsync returned.
        /// </summary>
        private async Task<JObject> CallQwenViaServerAsync(string endpoint, string operationType, JObject aiPayload, string productCode, string description) {
            ApplyDeterministicSampling(aiPayload);
            DateTime startedAt = DateTime.UtcNow;
            bool longRunningJob = IsLongRunningQwenJobOperation(endpoint, operationType);
            // Calls without a product code are logged under "GENEL".
            string code = string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode;
            string stage = FirstNonEmpty(description, operationType) + " [" + operationType + "]";
            // The reference id joins the operation type, the code and local time down to
            // milliseconds. For example, operation TY_VARIANT_SEMANTICS with no product code gives
            // "TY_VARIANT_SEMANTICS_GENEL_" followed by 17 digits.
            string referenceId = operationType + "_" + code + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            bool ownsQueueUiState = false;
            // turnAcquired becomes true only after BeginAiCallTurnAsync succeeds, so a failure
            // inside it skips EndAiCallTurnAsync in the finally block.
            bool turnAcquired = false;
            try {
                string productTurnId = await BeginAiCallTurnAsync();
                turnAcquired = true;
                // When a turn id comes back, queue status is looked up by that id and its UI entry
                // is not owned here. This method registers and removes its own referenceId entry
                // only when the turn id is blank.
                string queueStatusReferenceId = string.IsNullOrWhiteSpace(productTurnId) ? referenceId : productTurnId;
                ownsQueueUiState = string.IsNullOrWhiteSpace(productTurnId);
                // The snapshot is taken after the seed is applied; its length and hash are logged
                // so identical payloads can be matched in the log without printing the full text.
                string payloadSnapshot = aiPayload == null ? string.Empty : aiPayload.ToString(Newtonsoft.Json.Formatting.None);
                AppendLog("[AI İSTEK DETAYI] " + code + " / " + stage
                    + " | endpoint=" + TruncateDetailedLogText(endpoint, 300)
                    + " | model=" + TruncateDetailedLogText(aiPayload == null ? string.Empty : SafeString(aiPayload["model"]), 150)
                    + " | payload_karakter=" + payloadSnapshot.Length
                    + " | payload_sha256=" + ComputeQwenEmbeddingSourceHash(payloadSnapshot)
                    + " | açıklama=" + TruncateDetailedLogText(description, 1000));
                AppendLog("[AI İZLEME BAŞLADI] " + code + " / " + stage + " / yöntem=" + (longRunningJob ? "job" : "senkron HTTP"));
                if (ownsQueueUiState) {
                    RegisterAiQueueUiRequest(referenceId);
                }
                CancellationToken cancellationToken = GetRunCancellationToken();
                // The core task is started but not awaited yet, so the loop below can poll queue
                // status while the request is in flight.
                Task<JObject> aiTask = CallQwenViaServerCoreAsync(endpoint, operationType, aiPayload, productCode, description, referenceId, productTurnId);
                DateTime lastWaitLogAt = startedAt;
                int queuePollCount = 0;
                while (!aiTask.IsCompleted) {
                    // The first wait is 200 ms and later ones are 750 ms. If the run is cancelled,
                    // WhenAny still returns the cancelled delay without throwing, and the
                    // ThrowIfCancellationRequested below raises it.
                    Task delayTask = Task.Delay(queuePollCount == 0 ? 200 : 750, cancellationToken);
                    Task completedTask = await Task.WhenAny(aiTask, delayTask);
                    // Once the AI task finishes, the loop stops; any exception it holds surfaces
                    // at the await after the loop.
                    if (completedTask == aiTask) {
                        break;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // A status refresh that fails or times out is swallowed inside
                    // RefreshAiQueueUiStatusAsync, so it cannot break this loop except on run
                    // cancellation.
                    await RefreshAiQueueUiStatusAsync(queueStatusReferenceId, cancellationToken);
                    queuePollCount++;
                    // Waiting messages are written only for synchronous calls, at most once every
                    // 15 seconds; for example, after 31 s only two have been written.
                    if (!longRunningJob) {
                        double waitingSeconds = (DateTime.UtcNow - startedAt).TotalSeconds;
                        if ((DateTime.UtcNow - lastWaitLogAt).TotalSeconds >= 15) {
                            AppendLog("[AI İZLEME BEKLİYOR] " + code + " / " + stage + " / " + waitingSeconds.ToString("0", CultureInfo.InvariantCulture) + " sn / yöntem=senkron HTTP");
                            lastWaitLogAt = DateTime.UtcNow;
                        }
                    }
                }
                // Awaiting the finished task returns its result or rethrows its exception into the
                // catch blocks below.
                JObject result = await aiTask;
                if (!ownsQueueUiState) {
                    // When a turn id exists, its UI entry is shown as running at position 1 once
                    // the result is in.
                    UpdateAiQueueUiRequest(productTurnId, "running", 1);
                }
                AppendLog("[AI İZLEME TAMAMLANDI] " + code + " / " + stage + " / " + (DateTime.UtcNow - startedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
                JObject usage = result == null ? null : result["usage"] as JObject;
                JObject serverTiming = result == null ? null : result["server_timing"] as JObject;
                AppendLog("[AI ÇAĞRI ÖZETİ] " + code + " / " + operationType
                    + " | model=" + TruncateDetailedLogText(result == null ? string.Empty : SafeString(result["model"]), 120)
                    + " | süre_sn=" + ((DateTime.UtcNow - startedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture))
                    + " | prompt_token=" + (usage == null ? string.Empty : SafeString(usage["prompt_tokens"]))
                    + " | cevap_token=" + (usage == null ? string.Empty : SafeString(usage["completion_tokens"]))
                    + " | sunucu_ms=" + (serverTiming == null ? string.Empty : SafeString(serverTiming["total_ms"])));
                return result;
            } catch (OperationCanceledException) {
                AppendLog("[AI İZLEME HATA] " + code + " / " + stage + " / " + (DateTime.UtcNow - startedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / işlem iptal edildi");
                throw;
            } catch (Exception exception) {
                AppendExceptionLog("AI ÇAĞRISI / " + code + " / " + stage, exception);
                AppendLog("[AI İZLEME HATA] " + code + " / " + stage + " / " + (DateTime.UtcNow - startedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / " + BuildDiagnosticExceptionText(exception));
                throw;
            } finally {
                if (ownsQueueUiState) {
                    RemoveAiQueueUiRequest(referenceId);
                }
                if (turnAcquired) {
                    await EndAiCallTurnAsync();
                }
            }
        }

        /// <summary>
        /// A best-effort queue status refresh for the UI, limited to 3 seconds. A non-success
        /// status, bad JSON, success=false or any other exception returns silently. Only
        /// cancellation of the run token is rethrown.
        /// </summary>
        private async Task RefreshAiQueueUiStatusAsync(string referenceId, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(referenceId) || string.IsNullOrWhiteSpace(GlobalSettings.Token)) {
                return;
            }
            try {
                using (CancellationTokenSource pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                    pollCancellation.CancelAfter(TimeSpan.FromSeconds(3));
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, AiQueueStatusUrl)) {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                        JObject body = new JObject {
                            { "referans_id", referenceId }
                        };
                        request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                        using (HttpResponseMessage response = await _httpClient.SendAsync(request, pollCancellation.Token)) {
                            if (!response.IsSuccessStatusCode) {
                                return;
                            }
                            string rawBody = await response.Content.ReadAsStringAsync();
                            JObject payload = null;
                            try {
                                payload = JObject.Parse(rawBody);
                            } catch {
                                return;
                            }
                            if (payload["success"] == null || !payload["success"].Value<bool>()) {
                                return;
                            }
                            string status = SafeString(payload["status"]).Trim().ToLowerInvariant();
                            int position = payload["position"] == null ? 0 : payload["position"].Value<int>();
                            // A not_found status leaves the existing UI entry unchanged instead of
                            // overwriting it.
                            if (status != "not_found") {
                                UpdateAiQueueUiRequest(referenceId, status, position);
                            }
                            return;
                        }
                    }
                }
            } catch (OperationCanceledException) {
                if (cancellationToken.IsCancellationRequested) {
                    throw;
                }
            } catch {
            }
        }

        /// <summary>
        /// Performs the actual proxy call. A missing token fails first. Long-running job operations
        /// go to PostQwenRequestViaJobAsync once, with no retry loop here. Other calls get up to
        /// three synchronous attempts and return only the inner ai_response object.
        /// </summary>
        private async Task<JObject> CallQwenViaServerCoreAsync(string endpoint, string operationType, JObject aiPayload, string productCode, string description, string referenceId, string productTurnId) {
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) {
                throw new Exception("Kullanıcı token bulunamadı.");
            }
            // The stopwatch starts before any attempt, so the recorded duration covers all retries
            // and backoff waits.
            System.Diagnostics.Stopwatch perfWatch = System.Diagnostics.Stopwatch.StartNew();
            CancellationToken cancellationToken = GetRunCancellationToken();
            cancellationToken.ThrowIfCancellationRequested();
            // A null turn id is sent as an empty string.
            string activeTurnId = productTurnId ?? string.Empty;
            // The lambda reads activeTurnId when it is called, and the body is rebuilt on every
            // attempt, so a turn id renewed after a 409 reply is sent on the next try.
            Func<JObject> buildRequestBody = () => new JObject {
                { "endpoint", endpoint },
                { "islem_tipi", operationType },
                { "platform", PlatformName },
                { "urun_kodu", productCode ?? string.Empty },
                { "aciklama", description ?? string.Empty },
                { "referans_id", referenceId },
                { "product_turn_id", activeTurnId },
                { "ai_payload", aiPayload }
            };
            if (IsLongRunningQwenJobOperation(endpoint, operationType)) {
                return await PostQwenRequestViaJobAsync(productCode, operationType, buildRequestBody(), cancellationToken);
            }
            for (int attempt = 1; attempt <= 3; attempt++) {
                cancellationToken.ThrowIfCancellationRequested();
                JObject requestBody = buildRequestBody();
                try {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, AiProxyUrl)) {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                        request.Content = new StringContent(requestBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                        // Only the run token is passed here; a TaskCanceledException while that
                        // token is unset is treated as a timeout in the catch below.
                        using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken)) {
                            string responseBody = await response.Content.ReadAsStringAsync();
                            int statusCode = (int)response.StatusCode;
                            AppendLog("[AI HTTP YANIT] " + productCode + " / " + operationType + " | deneme=" + attempt + "/" + 3 + " | HTTP=" + statusCode + " | başarılı=" + response.IsSuccessStatusCode + " | yanıt_karakter=" + responseBody.Length);
                            // These gateway and timeout statuses are the only ones retried with
                            // backoff.
                            bool retryableGatewayStatus = statusCode == 408 || statusCode == 502 || statusCode == 503 || statusCode == 504 || statusCode == 520 || statusCode == 521 || statusCode == 522 || statusCode == 523 || statusCode == 524;
                            JObject payload = null;
                            try {
                                payload = JObject.Parse(responseBody);
                            } catch {
                            }
                            if (payload == null) {
                                AppendLog("[AI HTTP GEÇERSİZ JSON] " + productCode + " / " + operationType + " | HTTP=" + statusCode + " | gövde=" + TruncateDetailedLogText(responseBody, 4000));
                                // A body that is not JSON is retried only for a gateway status.
                                // For example, HTTP 502 with an HTML page on attempt 1 waits 750
                                // ms and tries again; on attempt 3, or for any other status, it
                                // throws.
                                if (retryableGatewayStatus && attempt < 3) {
                                    AppendLog("[AI AĞ RETRY] " + productCode + " / HTTP " + statusCode + " / deneme " + attempt + "/" + 3);
                                    await Task.Delay(attempt * 750, cancellationToken);
                                    continue;
                                }
                                throw new Exception("Qwen sunucusu geçersiz yanıt döndürdü. HTTP " + statusCode);
                            }
                            // A call counts as failed on a non-2xx status, a missing success
                            // field, or success=false, even when the HTTP status is 200.
                            if (!response.IsSuccessStatusCode || payload["success"] == null || !payload["success"].Value<bool>()) {
                                // The error text comes from "message", or from "detail" when that
                                // is empty; it is lowercased for the keyword checks below.
                                string message = FirstNonEmpty(SafeString(payload["message"]), SafeString(payload["detail"]));
                                string normalizedMessage = message.ToLowerInvariant();
                                AppendLog("[AI HTTP BAŞARISIZ] " + productCode + " / " + operationType + " | HTTP=" + statusCode + " | gövde=" + TruncateDetailedLogText(responseBody, 4000));
                                // A 409 whose message mentions the ticket or the product queue,
                                // while a turn is active, gets a fresh turn and an immediate retry
                                // with no delay. The retry still uses up one of the three
                                // attempts.
                                if (statusCode == 409 && !string.IsNullOrWhiteSpace(activeTurnId)
                                    && (normalizedMessage.Contains("bilet") || normalizedMessage.Contains("urun sirasi") || normalizedMessage.Contains("ürün sırası"))
                                    && attempt < 3) {
                                    AppendLog("[ÜRÜN AI BİLETİ YENİLENİYOR] " + productCode + " / sunucu bileti kayboldu; yeni bir ürün sırası alınıyor.");
                                    string replacementTurnId = await RestartAiCallTurnAsync();
                                    activeTurnId = replacementTurnId;
                                    AppendLog("[ÜRÜN AI BİLETİ YENİLENDİ] " + productCode + " / AI adımı güvenli biçimde yeniden deneniyor.");
                                    continue;
                                }
                                if (retryableGatewayStatus && attempt < 3) {
                                    AppendLog("[AI AĞ RETRY] " + productCode + " / HTTP " + statusCode + " / " + CleanAiText(message, 180) + " / deneme " + attempt + "/" + 3);
                                    await Task.Delay(attempt * 750, cancellationToken);
                                    continue;
                                }
                                // HTTP 402 or balance, quota or limit wording sets _stopRequested,
                                // but this attempt still throws below.
                                if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired || normalizedMessage.Contains("bakiye") || normalizedMessage.Contains("quota") || normalizedMessage.Contains("limit") || normalizedMessage.Contains("insufficient")) {
                                    _stopRequested = true;
                                }
                                // For 401, the server's message is used when present; otherwise a
                                // fixed invalid-token message is thrown.
                                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                                    throw new Exception(FirstNonEmpty(message, "NormeRex kullanıcı tokenı geçersiz."));
                                }
                                throw new Exception(FirstNonEmpty(message, "Qwen sunucu işlemi başarısız. HTTP " + statusCode));
                            }
                            if (attempt > 1) {
                                AppendLog("[AI AĞ DÜZELDİ] " + productCode + " / deneme " + attempt);
                            }
                            // When the reply carries a "billed" object, its charge is added to the
                            // current run's perf stats and the balance label is rewritten.
                            JObject billed = payload["billed"] as JObject;
                            if (billed != null && _currentPerfStats.Value != null) {
                                _currentPerfStats.Value.AddCharge(ParseDoubleText(SafeString(billed["tl_tutar"])));
                            }
                            if (billed != null && lblBakiye != null) {
                                // The balance is formatted with the invariant culture, so its
                                // decimal separator does not depend on the machine's settings.
                                string newBalanceText = SafeString((billed["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                Services.BakiyeGosterimi.YazHamMetin(lblBakiye, newBalanceText, "", 2, Services.BakiyeGosterimi.SonEkGetir(lblBakiye, "  |  Ürün başına: 1 kuruş"));
                            }
                            // Only the ai_response object is returned; the wrapper fields such as
                            // billed and success are dropped.
                            JObject aiResponse = payload["ai_response"] as JObject;
                            if (aiResponse == null) {
                                throw new Exception("Qwen yanıt gövdesi bulunamadı.");
                            }
                            // The perf record uses the active turn id, which may be the renewed
                            // one, and the elapsed time across all attempts.
                            RecordAiCallPerf(operationType, productCode, aiResponse, perfWatch.Elapsed, activeTurnId);
                            return aiResponse;
                        }
                    }
                } catch (HttpRequestException exception) {
                    // Connection errors are retried after 750 ms and then 1500 ms; on the third
                    // failure the original exception is wrapped and thrown.
                    if (attempt >= 3) {
                        throw new Exception("Qwen ağına ulaşılamadı: " + exception.Message, exception);
                    }
                    AppendLog("[AI AĞ RETRY] " + productCode + " / bağlantı hatası / deneme " + attempt + "/" + 3);
                    await Task.Delay(attempt * 750, cancellationToken);
                } catch (TaskCanceledException exception) {
                    // TaskCanceledException is rethrown when the run token is set. Otherwise it is
                    // treated as a timeout and retried with the same 750 and 1500 ms waits.
                    if (cancellationToken.IsCancellationRequested) {
                        throw;
                    }
                    if (attempt >= 3) {
                        throw new Exception("Qwen isteği zaman aşımına uğradı.", exception);
                    }
                    AppendLog("[AI AĞ RETRY] " + productCode + " / zaman aşımı / deneme " + attempt + "/" + 3);
                    await Task.Delay(attempt * 750, cancellationToken);
                }
            }
            throw new Exception("Qwen isteği geçici ağ hataları nedeniyle tamamlanamadı.");
        }

        /// <summary>
        /// Returns true only for the chat/completions endpoint together with Variant27BOperation or
        /// TY_VARIANT_SEMANTICS, compared without regard to case. Both the monitoring wrapper and
        /// the core use it, so their logging and dispatch choices match.
        /// </summary>
        private static bool IsLongRunningQwenJobOperation(string endpoint, string operationType) {
            if (!string.Equals(endpoint, "chat/completions", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            return string.Equals(operationType, Variant27BOperation, StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationType, "TY_VARIANT_SEMANTICS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the known job states to log text, ignoring case; any other non-blank status is
        /// returned unchanged, and a null or blank status gets the unknown-status text.
        /// </summary>
        private static string DescribeAiJobStatus(string status) {
            if (string.Equals(status, "queued", StringComparison.OrdinalIgnoreCase)) {
                return "queued: NormeRex job kuyruğunda";
            }
            if (string.Equals(status, "running", StringComparison.OrdinalIgnoreCase)) {
                return "running: sunucu işlemi başlattı; Ollama/GPU cevabı bekleniyor olabilir";
            }
            if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase)) {
                return "completed: tamamlandı";
            }
            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)) {
                return "failed: başarısız";
            }
            if (string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)) {
                return "cancelled: iptal edildi";
            }
            if (!string.IsNullOrWhiteSpace(status)) {
                return status;
            }
            return "durum bilinmiyor";
        }

        /// <summary>
        /// A best-effort request to cancel a server job with its own 5-second timeout. The reply
        /// body is read and discarded and its status is not checked; any exception is logged and
        /// swallowed.
        /// </summary>
        private async Task TryCancelQwenJobAsync(string jobId) {
            if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(GlobalSettings.Token)) return;
            try {
                string url = "https://ai.normerex.example/v1/jobs/" + Uri.EscapeDataString(jobId) + "/cancel";
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request, timeout.Token)) {
                        await response.Content.ReadAsStringAsync();
                    }
                }
            } catch (Exception exception) {
                AppendExceptionLog("QWEN JOB İPTAL BİLDİRİMİ / " + jobId, exception);
                AppendLog("[AI JOB İPTAL UYARISI] job_id=" + jobId + " | " + BuildDiagnosticExceptionText(exception));
            }
        }

        /// <summary>
        /// Derives the billing URL from AiProxyUrl. A URL ending in "/v1/proxy" has that suffix
        /// replaced by "/v1/billing/charge". Otherwise trailing slashes are trimmed and
        /// "/billing/charge" is appended, so ".../api/" becomes ".../api/billing/charge".
        /// </summary>
        private static string GetAiBillingUrl() {
            if (AiProxyUrl.EndsWith("/v1/proxy", StringComparison.OrdinalIgnoreCase)) {
                return AiProxyUrl.Substring(0, AiProxyUrl.Length - "/v1/proxy".Length) + "/v1/billing/charge";
            }
            return AiProxyUrl.TrimEnd('/') + "/billing/charge";
        }
    }
}
