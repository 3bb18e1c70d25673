/*
 * Sends one supplier's pending Trendyol rows for one store and records how each batch ends. CREATE
 * rows are first posted batch by batch, collecting each accepted batch request id, and only then
 * is every batch's result polled in order. UPDATE rows are deleted from Trendyol and re-created
 * only after the delete batch confirms them, while DELETE_ONLY rows are deleted and not
 * re-created. A store-level block, checked before the work and before each batch, ends the round
 * for that store without marking rows as rejected. The methods return a flag that is true when an
 * automatically healable rejection was seen, and the flag is passed up to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Runs the three row groups in a fixed order: CREATE, then UPDATE, then DELETE_ONLY. Rows
        /// whose Operation matches none of these strings are never sent. The result is true if any
        /// CREATE batch or re-create step reported a healable rejection.
        /// </summary>
        private async Task<bool> SendPendingItemsAsync(
            TrendyolStoreInfo store,
            string supplier,
            List<PendingSendItem> items,
            StoreProductSnapshot snapshot)
        {
            // Accumulated with OR across all batches, so a single healable batch makes the whole
            // call return true.
            bool hasHealableFailure = false;

            // A supplier that is not attached to the store stops the call before any API request,
            // and every row is only logged as not sent.
            if (!await TedarikciMagazayaEkliMiAsync(store, supplier).ConfigureAwait(false))
            {
                AppendLog("[TEDARİKÇİ EKLİ DEĞİL] " + (store == null ? string.Empty : store.MagazaAdi)
                          + ": '" + supplier + "' bu mağazanın çalışılacak tedarikçileri arasında yok; "
                          + (items == null ? 0 : items.Count) + " satır gönderilmedi.");
                return false;
            }

            // Mağaza düzeyi sorun (kimlik/IP/tarih) bu API'nin herhangi bir ürün bazlı hatası DEĞİLDİR;
            // satırları gönderilemez olarak saymadan bu turu tamamen atla (ürünler süre dolunca yeniden denenir).
            string magazaEngeli = MagazaDuzeyiEngel(store.MagazaId);
            // A non-null value is a description of the block. Null means the store may be called.
            if (magazaEngeli != null)
            {
                AppendLog("[MAĞAZA SORUNU] " + store.MagazaAdi + ": " + magazaEngeli
                          + " " + (items == null ? 0 : items.Count) + " satır bu turda gönderilmedi; süre dolunca yeniden denenecek.");
                return false;
            }

            // The operation match ignores case, so "create" and "CREATE" both land here. For
            // example, if TrendyolSendBatchSize were 100, 250 CREATE rows would be sent as chunks
            // of 100, 100 and 50 at offsets 0, 100 and 200.
            var createItems = items.Where(x => string.Equals(x.Operation, "CREATE", StringComparison.OrdinalIgnoreCase)).ToList();
            // BORU HATTI: bir tedarikçinin partileri önce topluca HTTP ile gönderilir;
            // ardından Trendyol'un sırayla işlediği her parti için sonuç sorgulanır.
            var bekleyenler = new List<BekleyenBatch>();
            // The loop also ends as soon as _stopRequested is set. Batches already posted are
            // still polled below.
            for (int offset = 0; offset < createItems.Count && !_stopRequested; offset += TrendyolSendBatchSize)
            {
                // Checked again for each batch because a failed post can itself place a store
                // block through MagazaDuzeyiEngelKoy. The remaining rows are then left for a later
                // round.
                if (MagazaDuzeyiEngel(store.MagazaId) != null)
                {
                    AppendLog("[MAĞAZA SORUNU] " + store.MagazaAdi + " / kalan " + (createItems.Count - offset) + " ürün bu turda gönderilmedi.");
                    break;
                }

                List<PendingSendItem> chunk = createItems.Skip(offset).Take(TrendyolSendBatchSize).ToList();
                // Item1 is the healable flag and Item2 is the posted batch still waiting for its
                // result, or null when nothing is left to wait for.
                var ateslenen = await SendOneChunkPostAsync(store, supplier, "CREATE", chunk, snapshot);
                hasHealableFailure = hasHealableFailure || ateslenen.Item1;
                if (ateslenen.Item2 != null) bekleyenler.Add(ateslenen.Item2);
            }

            if (bekleyenler.Count > 0)
            {
                AppendLog("[SONUÇ BEKLENİYOR] " + store.MagazaAdi + " / " + bekleyenler.Count + " parti Trendyol'a gönderildi; Trendyol işledikçe sonuçlar sırayla sorgulanacak...");
                // Polling starts only after every chunk has been posted, and the batches are
                // awaited one after another in posting order.
                foreach (var bekleyen in bekleyenler)
                {
                    // Passes false for finishEvenIfStopRequested, unlike the re-create path, which
                    // passes true.
                    bool parti = await PollBatchResultAsync(store, supplier, bekleyen.BatchDbId, bekleyen.BatchRequestId, bekleyen.Chunk, snapshot, false);
                    hasHealableFailure = hasHealableFailure || parti;
                }
            }

            var updateItems = items.Where(x => string.Equals(x.Operation, "UPDATE", StringComparison.OrdinalIgnoreCase)).ToList();
            // UPDATE rows use the same batch size, but each chunk is deleted and re-created before
            // the next chunk starts.
            for (int offset = 0; offset < updateItems.Count && !_stopRequested; offset += TrendyolSendBatchSize)
            {
                if (MagazaDuzeyiEngel(store.MagazaId) != null)
                {
                    AppendLog("[MAĞAZA SORUNU] " + store.MagazaAdi + " / " + (updateItems.Count - offset) + " revize ürün bu turda silinip yeniden açılmadı (ilan kaybı olmasın diye).");
                    break;
                }

                List<PendingSendItem> chunk = updateItems.Skip(offset).Take(TrendyolSendBatchSize).ToList();
                // The value is the healable flag of the re-create send, or false on every path
                // that stops before re-creating.
                bool success = await DeleteAndRecreateChunkAsync(store, supplier, chunk, snapshot);
                hasHealableFailure = hasHealableFailure || success;
            }

            var deleteOnlyItems = items.Where(x => string.Equals(x.Operation, "DELETE_ONLY", StringComparison.OrdinalIgnoreCase)).ToList();
            // DELETE_ONLY chunks are deleted without re-creation. With recreate set to false,
            // DeleteAndRecreateChunkAsync returns false on every path, so its result is not kept.
            for (int offset = 0; offset < deleteOnlyItems.Count && !_stopRequested; offset += TrendyolSendBatchSize)
            {
                // Unlike the other two loops, this one stops on a store block without writing a
                // log line.
                if (MagazaDuzeyiEngel(store.MagazaId) != null)
                    break;

                List<PendingSendItem> chunk = deleteOnlyItems.Skip(offset).Take(TrendyolSendBatchSize).ToList();
                await DeleteAndRecreateChunkAsync(store, supplier, chunk, snapshot, false);
            }

            return hasHealableFailure;
        }

        /// <summary>
        /// Posts one chunk and then polls that same batch at once, for callers that need the final
        /// result before they continue.
        /// </summary>
        private async Task<bool> SendOneChunkAsync(
            TrendyolStoreInfo store,
            string supplier,
            string operation,
            List<PendingSendItem> chunk,
            StoreProductSnapshot snapshot,
            bool finishEvenIfStopRequested = false)
        {
            var ateslenen = await SendOneChunkPostAsync(store, supplier, operation, chunk, snapshot);
            // No pending batch means the post already ended, either by failing or by being
            // skipped, so its healable flag is the final answer.
            if (ateslenen.Item2 == null) return ateslenen.Item1;
            return await PollBatchResultAsync(store, supplier, ateslenen.Item2.BatchDbId, ateslenen.Item2.BatchRequestId, ateslenen.Item2.Chunk, snapshot, finishEvenIfStopRequested);
        }

        // Partiyi Trendyol'a YALNIZCA gönderir ve batchRequestId döndürür; sonuç takibi yapmaz. Her hata yolunda
        // tuple (otomatik tekrar gerekli=true/false, bekleyen) döner: bekleyen=null ise o partiyle işin bitti demektir.
        private async Task<Tuple<bool, BekleyenBatch>> SendOneChunkPostAsync(
            TrendyolStoreInfo store,
            string supplier,
            string operation,
            List<PendingSendItem> chunk,
            StoreProductSnapshot snapshot)
        {
            // An empty or null chunk sends nothing and asks for no retry.
            if (chunk == null || chunk.Count == 0)
                return Tuple.Create(false, (BekleyenBatch)null);

            // Only CREATE is accepted here. Any other operation is logged and dropped without
            // calling the API.
            if (!string.Equals(operation, "CREATE", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog("[GÜVENLİK] " + store.MagazaAdi + " / beklenmeyen gönderim operasyonu: " + operation);
                return Tuple.Create(false, (BekleyenBatch)null);
            }

            // GÖNDERİM ANI SON KAPI: açıklaması boş olan satırlar gönderim anında partiden çıkarılır;
            // boş açıklamalı satır partiyi Trendyol'da reddettirir.
            var bosAciklamalilar = chunk.Where(x => string.IsNullOrWhiteSpace(TokenText(x.Payload["description"]))).ToList();
            if (bosAciklamalilar.Count > 0)
            {
                foreach (var ba in bosAciklamalilar)
                    AppendLog("[BOŞ AÇIKLAMA AYIKLANDI] " + store.MagazaAdi + " / " + ba.Barcode
                              + " gönderim anında açıklaması boş; parti reddedilmesin diye çıkarıldı.");
                // Rows are removed by reference, so only the exact items found above leave the
                // chunk.
                chunk = chunk.Where(x => !bosAciklamalilar.Contains(x)).ToList();
                // If every row had an empty description, no request is made.
                if (chunk.Count == 0)
                    return Tuple.Create(false, (BekleyenBatch)null);
            }

            // CREATE uses the v2 products path. The delete path further down uses the path without
            // v2.
            string endpoint = "https://apigw.trendyol.com/"
                              + "integration/product/sellers/"
                              + Uri.EscapeDataString(store.MagazaId)
                              + "/v2/products";
            
            // Each row's prepared Payload becomes one element of the "items" array, in chunk
            // order.
            JObject payload = new JObject
{
    ["items"] = new JArray(chunk.Select(x => x.Payload))
};

            // Raw logging prints the full request and response bodies between the markers shown.
            if (TekUrunHamLog)
            {
                AppendLog("[HAM İSTEK] POST " + endpoint + Environment.NewLine
                          + payload.ToString(Formatting.Indented) + Environment.NewLine + "[HAM-SON]");
            }

            ApiSendResult send = await PostTrendyolBatchAsync(store, endpoint, payload);

            if (TekUrunHamLog)
            {
                AppendLog("[HAM YANIT] HTTP " + send.StatusCode + Environment.NewLine
                          + (send.Body ?? "(boş)") + Environment.NewLine + "[HAM-SON]");
            }

            if (!send.Success)
            {
                int magazaGuvenlikKodu;
                // Returns a description when the body shows a store-level problem and sets
                // magazaGuvenlikKodu through the out parameter. Otherwise it returns null and the
                // failure is handled per product.
                string magazaOlayi = MagazaDuzeyiSorun(send.Body, out magazaGuvenlikKodu);
                if (magazaOlayi != null)
                {
                    // Bu bir ÜRÜN hatası değil; API denemeyi engelledi. Satırları gönderilemez olarak
                    // işaretleme — o turda süre uzadıkça yeniden denenecek.
                    MagazaDuzeyiEngelKoy(store, magazaOlayi, magazaGuvenlikKodu);
                    // The failure is still saved for the rows. When the body is a Cloudflare block
                    // page, only the short Cloudflare text is stored instead of the page.
                    await SaveDirectSendFailureAsync(
                        store,
                        supplier,
                        operation,
                        chunk,
                        CloudflareEngeliMi(send.Body)
                            ? CloudflareKisaMetin
                            : send.Body);
                    return Tuple.Create(false, (BekleyenBatch)null);
                }

                AppendLog("[HTTP RED] " + store.MagazaAdi + " / " + operation + " / HTTP " + send.StatusCode + " / " + ShortText(PazaryeriHataMetni.Sadelestir(send.Body), 700));
                await SaveDirectSendFailureAsync(store, supplier, operation, chunk, send.Body);

                // Only 4xx codes other than 401, 403 and 429 are treated as product rejections.
                // For example, 400 or 422 are analysed per row, while 401, 429 or any 5xx fall
                // through to the plain false return after the failure has been saved.
                if (send.StatusCode >= 400 && send.StatusCode < 500 && send.StatusCode != 401 && send.StatusCode != 403 && send.StatusCode != 429)
                {
                    bool healable = false;

                    foreach (PendingSendItem item in chunk)
                    {
                        // The analysis reads the same response body for every row, so each row in
                        // the chunk receives the same issue flags.
                        RejectIssueFlags issues = AnalyzeRejectIssues(send.Body);

                        await RecordStoreRejectIssuesAsync(
                            store,
                            item.Product,
                            item.Match.Version,
                            item.Match.CategoryId,
                            ReadLongToken(item.Payload["brandId"]),
                            item.Barcode,
                            send.Body,
                            issues);

                        // Updates the in-memory snapshot so later steps of this round see the row
                        // as failed.
                        UpdateSnapshotAfterBatchFailure(snapshot, item, send.Body);

                        // One healable row is enough to mark the whole chunk as healable.
                        if (HasAutomaticallyHealableRejectIssue(issues))
                            healable = true;
                    }

                    // Trendyol hatası senkron döner; bekleyilecek bir şey yok, döngü üst tarafta yönetilir.
                    return Tuple.Create(healable, (BekleyenBatch)null);
                }

                return Tuple.Create(false, (BekleyenBatch)null);
            }

            // A success status without a batch id cannot be tracked, so the rows are recorded as
            // failed and no automatic retry is requested.
            if (string.IsNullOrWhiteSpace(send.BatchRequestId))
            {
                AppendLog("[BATCH] " + store.MagazaAdi + " başarılı HTTP yanıtında batchRequestId yok; otomatik tekrar gönderilmeyecek.");
                await SaveDirectSendFailureAsync(store, supplier, operation, chunk, "Başarılı HTTP yanıtında batchRequestId yok: " + send.Body);
                return Tuple.Create(false, (BekleyenBatch)null);
            }

            // The batch is stored in the database before it is returned, so the polling step can
            // write item results against batchDbId.
            long batchDbId = await SaveBatchStartedAsync(store, supplier, operation, send.BatchRequestId, chunk);

            AppendLog("[BATCH] " + store.MagazaAdi + " / " + operation + " / " + chunk.Count + " satır / " + send.BatchRequestId + " (sonuç boru hattında sorgulanacak)");
            // A pending batch always comes with a false healable flag. Healability for accepted
            // batches is decided later by PollBatchResultAsync.
            return Tuple.Create(false, new BekleyenBatch { BatchDbId = batchDbId, BatchRequestId = send.BatchRequestId, Chunk = chunk });
        }

        /// <summary>
        /// Deletes the chunk's barcodes on Trendyol, waits for the delete batch, and re-creates
        /// only the rows whose deletion succeeded. With recreate set to false, it only deletes and
        /// marks the snapshot. It returns the re-create send's healable flag, or false on every
        /// other path.
        /// </summary>
        private async Task<bool> DeleteAndRecreateChunkAsync(
            TrendyolStoreInfo store,
            string supplier,
            List<PendingSendItem> chunk,
            StoreProductSnapshot snapshot,
            bool recreate = true)
        {
            if (chunk == null || chunk.Count == 0)
                return false;

            // The empty-description filter runs only before a re-create. Such rows are kept out of
            // the delete as well, because they could not be opened again afterwards. Delete-only
            // mode skips this filter.
            if (recreate)
            {
                var bosAciklamalilar = chunk.Where(x => string.IsNullOrWhiteSpace(TokenText(x.Payload["description"]))).ToList();
                foreach (var ba in bosAciklamalilar)
                    AppendLog("[BOŞ AÇIKLAMA AYIKLANDI] " + store.MagazaAdi + " / " + ba.Barcode
                              + " açıklaması boş; yeniden açılamayacağı için silinmedi.");
                chunk = chunk.Where(x => !bosAciklamalilar.Contains(x)).ToList();
                if (chunk.Count == 0)
                    return false;
            }

            string endpoint = "https://apigw.trendyol.com/integration/product/sellers/"
                              + Uri.EscapeDataString(store.MagazaId)
                              + "/products";

            // The delete body carries only each row's barcode.
            JObject deletePayload = new JObject
            {
                ["items"] = new JArray(chunk.Select(x => new JObject
                {
                    ["barcode"] = x.Barcode
                }))
            };

            AppendLog(recreate
                ? "[SİL+YENİDEN] " + store.MagazaAdi + " / " + chunk.Count + " revize ürün Trendyol'dan silinip yeniden CREATE edilecek."
                : "[ÇÖP TEMİZLİĞİ] " + store.MagazaAdi + " / " + chunk.Count + " tavanı aşan ürünün reddedilmiş ilanı silinecek (yeniden AÇILMAYACAK).");

            ApiSendResult deleteSend = await DeleteTrendyolBatchAsync(store, endpoint, deletePayload);

            // Failure handling mirrors the CREATE post: a store-level problem places a block, and
            // any other HTTP failure is saved under the DELETE operation. Both return false, so no
            // re-create happens.
            if (!deleteSend.Success)
            {
                int magazaGuvenlikKodu;
                string magazaOlayi = MagazaDuzeyiSorun(deleteSend.Body, out magazaGuvenlikKodu);
                if (magazaOlayi != null)
                {
                    MagazaDuzeyiEngelKoy(store, magazaOlayi, magazaGuvenlikKodu);
                    await SaveDirectSendFailureAsync(
                        store,
                        supplier,
                        "DELETE",
                        chunk,
                        CloudflareEngeliMi(deleteSend.Body)
                            ? CloudflareKisaMetin
                            : deleteSend.Body);
                    return false;
                }

                AppendLog("[SİLME HTTP HATA] " + store.MagazaAdi + " / HTTP " + deleteSend.StatusCode + " / " + ShortText(PazaryeriHataMetni.Sadelestir(deleteSend.Body), 700));
                await SaveDirectSendFailureAsync(store, supplier, "DELETE", chunk, deleteSend.Body);
                return false;
            }

            // Without a batch id the deletion cannot be confirmed, so the rows are not re-created.
            if (string.IsNullOrWhiteSpace(deleteSend.BatchRequestId))
            {
                string detail = "Silme HTTP olarak başarılı fakat batchRequestId dönmedi: " + deleteSend.Body;
                AppendLog("[SİLME BATCH] " + store.MagazaAdi + " batchRequestId yok; yeniden CREATE yapılmayacak.");
                await SaveDirectSendFailureAsync(store, supplier, "DELETE", chunk, detail);
                return false;
            }

            // Recorded as a DELETE batch, separate from the CREATE batch that may follow it.
            long deleteBatchDbId = await SaveBatchStartedAsync(
                store,
                supplier,
                "DELETE",
                deleteSend.BatchRequestId,
                chunk);

            AppendLog("[BATCH] " + store.MagazaAdi + " / DELETE / " + chunk.Count + " satır / " + deleteSend.BatchRequestId);

            // Returns only the rows that Trendyol reported as deleted with SUCCESS. The list is
            // empty on timeout.
            List<PendingSendItem> deleted = await PollDeleteBatchResultAsync(
                store,
                deleteBatchDbId,
                deleteSend.BatchRequestId,
                chunk);

            // An empty list covers both timeout and all rows failing. In either case nothing is
            // re-created.
            if (deleted.Count == 0)
            {
                AppendLog("[SİL+YENİDEN] " + store.MagazaAdi + " silme işlemi kesinleşmedi; güvenlik için CREATE yapılmadı.");
                return false;
            }

            if (!recreate)
            {
                foreach (var drop in deleted)
                {
                    var state = snapshot.Find(drop.Barcode);
                    // Rows missing from the snapshot are skipped. The others receive this status
                    // string so they can be told apart from ordinary deletions.
                    if (state != null) state.Status = "deleted_by_red_tavani";
                }
                AppendLog("[ÇÖP TEMİZLİĞİ] " + store.MagazaAdi + " / " + deleted.Count
                          + " ilan silindi; ürünler red tavanını aştığı için yeniden açılmayacak.");
                return false;
            }

            // Rows that failed to delete are dropped here, so only listings that really
            // disappeared are sent again.
            List<PendingSendItem> recreateItems = deleted.Select(CloneAsCreateItem).ToList();
            AppendLog("[YENİDEN CREATE] " + store.MagazaAdi + " / " + recreateItems.Count + " ürün silme sonrası yeniden gönderiliyor.");

            // The re-create is posted and polled immediately with finishEvenIfStopRequested set to
            // true, instead of joining the pipelined CREATE batches.
            return await SendOneChunkAsync(store, supplier, "CREATE", recreateItems, snapshot, true);
        }

        /// <summary>
        /// Copies a row as a CREATE row. The payload is deep-cloned so the new row's JSON is
        /// separate from the original's, while Product and Match still refer to the same objects.
        /// </summary>
        private static PendingSendItem CloneAsCreateItem(PendingSendItem item)
        {
            return new PendingSendItem
            {
                Operation = "CREATE",
                Product = item.Product,
                Match = item.Match,
                Barcode = item.Barcode,
                Payload = (JObject)item.Payload.DeepClone()
            };
        }

        /// <summary>
        /// Sends the DELETE request up to three times, and only a 429 response triggers another
        /// attempt. Any other status, success or failure, is returned at once. A 429 on the third
        /// attempt is also returned as it is.
        /// </summary>
        private async Task<ApiSendResult> DeleteTrendyolBatchAsync(
            TrendyolStoreInfo store,
            string endpoint,
            JObject payload)
        {
            int attempt = 1;

            while (attempt <= 3)
            {
                // A new HttpClient and request are created for each attempt, because a request
                // message cannot be sent twice.
                using (HttpClient client = CreateTrendyolApiClient(store))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, endpoint))
                {
                    // The DELETE request carries a JSON body holding the barcode list.
                    request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");

                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        string body = await response.Content.ReadAsStringAsync();

                        if (response.StatusCode == (HttpStatusCode)429 && attempt < 3)
                        {
                            // The wait grows by 3 seconds per attempt, and a longer Retry-After
                            // delta takes precedence. For example, attempt 1 with Retry-After 10
                            // seconds gives max(3, 10) = 10, and attempt 2 without the header
                            // gives 6. The actual wait is capped at 30 seconds.
                            int delaySeconds = 3 * attempt;

                            if (response.Headers.RetryAfter != null && response.Headers.RetryAfter.Delta.HasValue)
                                delaySeconds = Math.Max(delaySeconds, (int)Math.Ceiling(response.Headers.RetryAfter.Delta.Value.TotalSeconds));

                            AppendLog("[RATE LIMIT] " + store.MagazaAdi + " DELETE " + delaySeconds + " sn sonra tekrar denenecek.");
                            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, delaySeconds)));
                        }
                        else
                        {
                            var result = new ApiSendResult
                            {
                                Success = response.IsSuccessStatusCode,
                                StatusCode = (int)response.StatusCode,
                                Body = body
                            };

                            // The id is taken from the top-level batchRequestId or, failing that,
                            // from data.batchRequestId. If parsing fails, it is left empty, and
                            // the caller treats that as a delete without an id.
                            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
                            {
                                try
                                {
                                    JObject json = JObject.Parse(body);

                                    result.BatchRequestId = FirstNonEmpty(
                                        TokenText(json["batchRequestId"]),
                                        TokenText(json.SelectToken("data.batchRequestId")));
                                }
                                catch
                                {
                                }
                            }

                            return result;
                        }
                    }
                }

                attempt++;
            }

            return new ApiSendResult
            {
                Success = false,
                StatusCode = 429,
                Body = "Rate limit"
            };
        }

        /// <summary>
        /// Polls the delete batch status up to 60 times with 2-second pauses. A batch is finished
        /// only when its status is settled and every pending barcode appears in the result items.
        /// Each item's outcome is written to the database, and the rows reported as SUCCESS are
        /// returned.
        /// </summary>
        private async Task<List<PendingSendItem>> PollDeleteBatchResultAsync(
            TrendyolStoreInfo store,
            long batchDbId,
            string batchRequestId,
            List<PendingSendItem> pending)
        {
            string endpoint = "https://apigw.trendyol.com/integration/product/sellers/"
                              + Uri.EscapeDataString(store.MagazaId)
                              + "/products/batch-requests/"
                              + Uri.EscapeDataString(batchRequestId);

            var deleted = new List<PendingSendItem>();

            using (HttpClient client = CreateTrendyolApiClient(store))
            {
                // Every retry path, including HTTP errors, unreadable JSON, unfinished status and
                // missing items, uses up one of the 60 attempts. That gives about two minutes of
                // waiting plus request time.
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    using (HttpResponseMessage response = await client.GetAsync(endpoint))
                    {
                        string body = await response.Content.ReadAsStringAsync();

                        // A failed status read is logged and retried. It is not treated as a
                        // delete failure.
                        if (!response.IsSuccessStatusCode)
                        {
                            AppendLog("[SİLME BATCH OKUMA] " + store.MagazaAdi + " HTTP " + (int)response.StatusCode + " " + ShortText(PazaryeriHataMetni.Sadelestir(body), 500));
                            await Task.Delay(2000);
                            continue;
                        }

                        JObject root;

                        try
                        {
                            root = JObject.Parse(body);
                        }
                        catch
                        {
                            await Task.Delay(2000);
                            continue;
                        }

                        string status = TokenText(root["status"]);

                        // An empty status is treated as unfinished, like IN_PROGRESS and
                        // PROCESSING. Any other status value moves on to the item check.
                        if (string.Equals(status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(status, "PROCESSING", StringComparison.OrdinalIgnoreCase)
                            || string.IsNullOrWhiteSpace(status))
                        {
                            await Task.Delay(2000);
                            continue;
                        }

                        JArray results = ExtractBatchResultItems(root);

                        // A finished status without item details is not trusted yet. A wait log is
                        // written on attempts 0, 5, 10 and so on.
                        if (results.Count == 0 && pending.Count > 0)
                        {
                            if (attempt == 0 || attempt % 5 == 0)
                                AppendLog("[SİLME BATCH BEKLE] " + store.MagazaAdi + " / " + batchRequestId + " / item detayları henüz gelmedi.");

                            await Task.Delay(2000);
                            continue;
                        }

                        // Keys ignore case. If two rows share a barcode, both read the same result
                        // entry.
                        var matched = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

                        bool missing = false;

                        // A single missing barcode restarts the whole check on the next attempt,
                        // so results are never written for part of a batch.
                        foreach (PendingSendItem item in pending)
                        {
                            JToken hit = FindBatchResultItem(results, item.Barcode);

                            if (hit == null)
                            {
                                missing = true;
                                break;
                            }

                            matched[item.Barcode] = hit;
                        }

                        if (missing)
                        {
                            await Task.Delay(2000);
                            continue;
                        }

                        bool hasFailure = false;

                        foreach (PendingSendItem item in pending)
                        {
                            JToken hit = matched[item.Barcode];
                            string itemStatus = TokenText(hit["status"]);
                            string failure = ExtractBatchFailureReasons(hit);

                            bool success = string.Equals(itemStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase);

                            // A non-SUCCESS item without a reported reason still gets a failure
                            // text naming its status, or UNKNOWN when there is none.
                            if (!success && string.IsNullOrWhiteSpace(failure))
                                failure = "Silme batch item durumu: " + FirstNonEmpty(itemStatus, "UNKNOWN");

                            // Each row's result is stored before it is logged, using the batch and
                            // store ids recorded when the delete was posted.
                            await UpdateBatchItemResultAsync(
                                batchDbId,
                                store.MagazaId,
                                batchRequestId,
                                item.Barcode,
                                success ? "SUCCESS" : "FAILED",
                                failure);

                            if (success)
                            {
                                deleted.Add(item);
                                AppendLog("[SİLİNDİ] " + store.MagazaAdi + " / " + item.Barcode);
                            }
                            else
                            {
                                hasFailure = true;

                                AppendLog("[SİLME RED] " + store.MagazaAdi + " / " + item.Barcode + " / " + ShortText(PazaryeriHataMetni.Sadelestir(failure), 500));
                            }
                        }

                        // The batch is marked COMPLETED only when every row succeeded. Otherwise
                        // it is marked COMPLETED_WITH_FAILURES.
                        await MarkBatchRequestCompletedAsync(
                            batchDbId,
                            hasFailure ? "COMPLETED_WITH_FAILURES" : "COMPLETED");

                        return deleted;
                    }
                }
            }

            // After the last attempt, the tracking record is removed. The returned list is empty
            // here, because rows are added to it only in the completed branch, which returns
            // straight away, so the caller does not re-create anything.
            await DeleteBatchRequestAsync(batchDbId);

            AppendLog("[SİLME BATCH TIMEOUT] " + store.MagazaAdi + " / " + batchRequestId + " sonucu kesinleşmedi; bu turda yeniden CREATE yapılmayacak. Takip kaydı silindi.");
            return deleted;
        }
    }
}
