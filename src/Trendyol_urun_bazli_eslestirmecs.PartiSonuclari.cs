/*
 * Sends product batches to the Trendyol product API, records them in a local SQLite database, and
 * polls until each sent barcode has a result. PostTrendyolBatchAsync posts a payload and returns
 * the batchRequestId. SaveBatchStartedAsync stores the batch, its items and history rows as
 * IN_PROGRESS in one transaction and returns the local batch row id. PollBatchResultAsync uses
 * that id and the remote id to write each item's outcome, record rejections, update the in-memory
 * snapshot, and then delete the batch rows. The shared flags _stopRequested, _isRunning and
 * _gonderimCalisiyor let a single send from the button pause the running loop and stop early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenAI;
using OpenAI.Images;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Makes at most three POST attempts. An HTTP 429 on attempt 1 or 2 waits and retries. A
        /// Cloudflare block page on a failed response waits 60 s and retries, unless a stop was
        /// requested. On attempt 3 neither retry branch can apply, so that response is returned as
        /// it is. A 429 waits 3×attempt seconds, raised to the Retry-After delta if that is larger,
        /// and the actual delay is capped at 30 s. For example, on attempt 1 with Retry-After 45 s,
        /// the log says 45 but the delay is Math.Min(30, 45) = 30 s.
        /// </summary>
        private async Task<ApiSendResult> PostTrendyolBatchAsync(
            TrendyolStoreInfo store,
            string endpoint,
            JObject payload)
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // A fresh client, content and response are created on every attempt and disposed
                // at the end of the using block, so nothing from a failed attempt is reused by the
                // retry.
                using (HttpClient client = CreateTrendyolApiClient(store))
                using (StringContent content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(endpoint, content))
                {
                    // The body is read before any status checks because the Cloudflare check and
                    // the returned result both need it.
                    string body = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == (HttpStatusCode)429 && attempt < 3)
                    {
                        // Default backoff grows with the attempt: 3 s after the first 429, 6 s
                        // after the second.
                        int waitSeconds = 3 * attempt;
                        if (response.Headers.RetryAfter != null && response.Headers.RetryAfter.Delta.HasValue)
                        {
                            waitSeconds = Math.Max(waitSeconds, (int)Math.Ceiling(response.Headers.RetryAfter.Delta.Value.TotalSeconds));
                        }
                        AppendLog("[RATE LIMIT] " + store.MagazaAdi + " " + waitSeconds + " sn sonra tekrar denenecek.");
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, waitSeconds)));
                        continue;
                    }
                    // When _stopRequested is set, a blocked response is not retried and falls
                    // through to be returned as a failed result.
                    if (!response.IsSuccessStatusCode && CloudflareEngeliMi(body) && attempt < 3 && !_stopRequested)
                    {
                        AppendLog("[ERİŞİM ENGELİ] " + store.MagazaAdi + " / Trendyol erişimi geçici olarak engelledi (Cloudflare güvenlik sayfası döndü); ürün hatası değildir. 60 sn bekleyip yeniden denenecek (" + attempt + "/2).");
                        await Task.Delay(TimeSpan.FromSeconds(60));
                        continue;
                    }

                    ApiSendResult result = new ApiSendResult
                    {
                        Success = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        Body = body
                    };
                    // The batch id is looked for at the top level and then under data, passed to
                    // FirstNonEmpty in that order. A body that does not parse is swallowed, so the
                    // result stays Success with no BatchRequestId set.
                    if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body))
                    {
                        try
                        {
                            JObject root = JObject.Parse(body);
                            result.BatchRequestId = FirstNonEmpty(
                                TokenText(root["batchRequestId"]),
                                TokenText(root.SelectToken("data.batchRequestId")));
                        }
                        catch
                        {
                        }
                    }
                    return result;
                }
            }

            return new ApiSendResult { Success = false, StatusCode = 429, Body = "Rate limit" };
        }

        /// <summary>
        /// Everything runs in one transaction. If any insert throws before Commit, disposing the
        /// transaction rolls back the request row, the item rows and the status changes together.
        /// </summary>
        private async Task<long> SaveBatchStartedAsync(
            TrendyolStoreInfo store,
            string supplier,
            string operation,
            string batchRequestId,
            List<PendingSendItem> items)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    // INSERT OR IGNORE skips the row when it would break a table constraint. The
                    // following SELECT therefore finds the id by store and remote batch id,
                    // instead of relying on the last inserted row.
                    using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT OR IGNORE INTO trendyol_batch_requests
(magaza_id,magaza_adi,tedarikci,batch_request_id,operation,status)
VALUES(@m,@ma,@t,@b,@o,'IN_PROGRESS');", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@m", store.MagazaId);
                        cmd.Parameters.AddWithValue("@ma", store.MagazaAdi ?? string.Empty);
                        cmd.Parameters.AddWithValue("@t", supplier);
                        cmd.Parameters.AddWithValue("@b", batchRequestId);
                        cmd.Parameters.AddWithValue("@o", operation);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    long batchDbId;
                    using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT id FROM trendyol_batch_requests WHERE magaza_id=@m AND batch_request_id=@b LIMIT 1;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@m", store.MagazaId);
                        cmd.Parameters.AddWithValue("@b", batchRequestId);
                        batchDbId = Convert.ToInt64(await cmd.ExecuteScalarAsync());
                    }

                    // Each item gets a trendyol_batch_items row under the local batch id and a
                    // history row keyed by store and remote batch id. UpdateBatchItemResultAsync
                    // later finds them by these same keys plus the barcode.
                    foreach (PendingSendItem item in items)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_batch_items
(batch_id,tedarikci,urun_kodu,eslestirme_id,versiyon,barkod,status)
VALUES(@bid,@t,@u,@e,@v,@b,'IN_PROGRESS');", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@bid", batchDbId);
                            cmd.Parameters.AddWithValue("@t", supplier);
                            cmd.Parameters.AddWithValue("@u", item.Product.UrunKodu);
                            cmd.Parameters.AddWithValue("@e", item.Match.Id);
                            cmd.Parameters.AddWithValue("@v", item.Match.Version);
                            cmd.Parameters.AddWithValue("@b", item.Barcode);
                            await cmd.ExecuteNonQueryAsync();
                        }
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_magaza_gonderim_gecmisi
(magaza_id,tedarikci,urun_kodu,barkod,eslestirme_id,versiyon,operation,batch_request_id,status)
VALUES(@m,@t,@u,@b,@e,@v,@o,@br,'IN_PROGRESS');", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@m", store.MagazaId);
                            cmd.Parameters.AddWithValue("@t", supplier);
                            cmd.Parameters.AddWithValue("@u", item.Product.UrunKodu);
                            cmd.Parameters.AddWithValue("@b", item.Barcode);
                            cmd.Parameters.AddWithValue("@e", item.Match.Id);
                            cmd.Parameters.AddWithValue("@v", item.Match.Version);
                            cmd.Parameters.AddWithValue("@o", operation);
                            cmd.Parameters.AddWithValue("@br", batchRequestId);
                            await cmd.ExecuteNonQueryAsync();
                        }
                        // Only non-DELETE items that carry a HealingStoreId move their match from
                        // TEDAVI_HAZIR to TEDAVI_GONDERILDI. A match in any other state is left
                        // unchanged by the WHERE clause.
                        if (!string.Equals(operation, "DELETE", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(item.Match.HealingStoreId))
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE trendyol_urun_eslestirme
SET durum='TEDAVI_GONDERILDI',guncelleme_tarihi=datetime('now','localtime')
WHERE id=@id AND durum='TEDAVI_HAZIR';", conn, tx))
                            {
                                cmd.Parameters.AddWithValue("@id", item.Match.Id);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    tx.Commit();
                    return batchDbId;
                }
            }
        }

        /// <summary>
        /// Returns true only when the batch finished and at least one item failed with an issue
        /// that HasAutomaticallyHealableRejectIssue accepts. Every other ending returns false. One
        /// round makes up to nine GETs, for attempts 0 to 8. Any unfinished reply waits the next
        /// entry of beklemeSaniye, except after attempt 8. The stop flag is rechecked before each
        /// GET. When a round runs out, TekUrunModu starts another round after 300 s; otherwise
        /// control breaks out, the batch request row is deleted and false is returned.
        /// </summary>
        private async Task<bool> PollBatchResultAsync(
            TrendyolStoreInfo store,
            string supplier,
            long batchDbId,
            string batchRequestId,
            List<PendingSendItem> pending,
            StoreProductSnapshot snapshot,
            bool finishEvenIfStopRequested = false)
        {
            // Both the store id and the batch id are URL-escaped because they are placed directly
            // into the path.
            string endpoint = "https://apigw.trendyol.com/integration/product/sellers/" + Uri.EscapeDataString(store.MagazaId) + "/products/batch-requests/" + Uri.EscapeDataString(batchRequestId);
            using (HttpClient client = CreateTrendyolApiClient(store))
            {
                // Waits total 10+20+40+5×60 = 370 s, spread over the nine GETs of one round.
                int[] beklemeSaniye = new int[] { 10, 20, 40, 60, 60, 60, 60, 60 };
                for (; ; )
                {
                    // finishEvenIfStopRequested verildiyse durdurma istense bile gönderilen batch'in sonucu beklenir.
                    for (int attempt = 0; attempt <= beklemeSaniye.Length && (!_stopRequested || finishEvenIfStopRequested); attempt++)
                    {
                        using (HttpResponseMessage response = await client.GetAsync(endpoint))
                        {
                            string body = await response.Content.ReadAsStringAsync();
                            if (TekUrunHamLog)
                            {
                                AppendLog("[HAM YANIT] batch sorgusu (sorgulanan id: " + batchRequestId + "):" + Environment.NewLine + body + Environment.NewLine + "[HAM-SON]");
                            }
                            // Non-success responses are logged with a simplified, shortened error
                            // text and treated like an unfinished batch rather than a final
                            // failure.
                            if (!response.IsSuccessStatusCode)
                            {
                                AppendLog("[BATCH OKUMA] " + store.MagazaAdi + " HTTP " + (int)response.StatusCode + " " + ShortText(Opencart_Pazaryeri_Entegrasyonu.Services.PazaryeriHataMetni.Sadelestir(body), 500));
                                if (attempt < beklemeSaniye.Length) await Task.Delay(beklemeSaniye[attempt] * 1000);
                                continue;
                            }

                            JObject root;
                            // A body that is not valid JSON is retried after the same backoff
                            // instead of aborting the poll.
                            try { root = JObject.Parse(body); }
                            catch { if (attempt < beklemeSaniye.Length) await Task.Delay(beklemeSaniye[attempt] * 1000); continue; }
                            string batchStatus = TokenText(root["status"]);
                            // A missing status counts as still running, just like IN_PROGRESS and
                            // PROCESSING.
                            if (string.Equals(batchStatus, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(batchStatus, "PROCESSING", StringComparison.OrdinalIgnoreCase)
                                || string.IsNullOrWhiteSpace(batchStatus))
                            {
                                if (attempt < beklemeSaniye.Length) await Task.Delay(beklemeSaniye[attempt] * 1000);
                                continue;
                            }

                            JArray items = ExtractBatchResultItems(root);
                            // A batch can report a final status before its item details arrive, so
                            // an empty item list keeps waiting while barcodes are pending. With no
                            // pending items, it goes on and completes with false.
                            if (items.Count == 0 && pending.Count > 0)
                            {
                                AppendLog("[BATCH BEKLE] " + store.MagazaAdi + " / " + batchRequestId + " / batch=" + FirstNonEmpty(batchStatus, "UNKNOWN") + " fakat item detaylari henuz gelmedi. Bekleniyor.");
                                if (attempt < beklemeSaniye.Length) await Task.Delay(beklemeSaniye[attempt] * 1000);
                                continue;
                            }
                            Dictionary<string, JToken> matchedResults = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                            bool missing = false;
                            // The batch is handled only when every pending barcode has a result. A
                            // single missing barcode stops matching and the whole batch waits for
                            // the next poll.
                            foreach (PendingSendItem item in pending)
                            {
                                JToken found = FindBatchResultItem(items, item.Barcode);
                                if (found == null)
                                {
                                    missing = true;
                                    break;
                                }
                                matchedResults[item.Barcode] = found;
                            }
                            if (missing)
                            {
                                AppendLog("[BATCH BEKLE] " + store.MagazaAdi + " / " + batchRequestId + " / " + items.Count + "/" + pending.Count + " sonuc eslesti; eksik item detaylari bekleniyor.");
                                if (attempt < beklemeSaniye.Length) await Task.Delay(beklemeSaniye[attempt] * 1000);
                                continue;
                            }

                            bool healableFailure = false;
                            for (int i = 0; i < pending.Count; i++)
                            {
                                PendingSendItem sentItem = pending[i];
                                JToken itemResult = matchedResults[sentItem.Barcode];
                                string itemStatus = TokenText(itemResult["status"]);
                                string failure = ExtractBatchFailureReasons(itemResult);
                                // Only the status SUCCESS counts as success. Any other status with
                                // no reasons gets a synthetic failure text, for example "Batch
                                // item durumu: UNKNOWN" when status is absent.
                                bool success = string.Equals(itemStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                                if (!success && string.IsNullOrWhiteSpace(failure))
                                {
                                    failure = "Batch item durumu: " + FirstNonEmpty(itemStatus, "UNKNOWN");
                                }

                                // The outcome is stored before the success and failure handling,
                                // so the database rows reflect it even if later steps throw.
                                await UpdateBatchItemResultAsync(batchDbId, store.MagazaId, batchRequestId, sentItem.Barcode, success ? "SUCCESS" : "FAILED", failure);
                                if (success)
                                {
                                    if (!string.IsNullOrWhiteSpace(sentItem.Match.HealingStoreId))
                                    {
                                        await MarkTreatmentBatchSuccessAsync(sentItem.Match.Id);
                                    }
                                }
                                else
                                {
                                    int engelDk;
                                    // A non-null reason from MagazaDuzeyiSorun sends the failure
                                    // to MagazaDuzeyiEngelKoy with the minutes returned in
                                    // engelDk. Nothing is then written for the product, the
                                    // snapshot or the healable flag.
                                    string engelSebebi = MagazaDuzeyiSorun(failure, out engelDk);
                                    if (engelSebebi != null)
                                    {
                                        // Mağaza-geneli sorun (Trendyol downtime vb.):
                                        // ürün bağlamına yazılmaz — ürünle ilgisi yok, tedavi de alakasız ürünlere uygulanırdı.
                                        MagazaDuzeyiEngelKoy(store, engelSebebi, engelDk);
                                    }
                                    else
                                    {
                                        // For product-level failures, the reasons are classified
                                        // into flags and recorded against the product. The
                                        // version, category and the brandId from the sent payload
                                        // are recorded too. The snapshot is marked rejected as
                                        // well.
                                        RejectIssueFlags issues = AnalyzeRejectIssues(failure);
                                        await RecordStoreRejectIssuesAsync(
                                            store,
                                            sentItem.Product,
                                            sentItem.Match.Version,
                                            sentItem.Match.CategoryId,
                                            ReadLongToken(sentItem.Payload["brandId"]),
                                            sentItem.Barcode,
                                            failure,
                                            issues);
                                        UpdateSnapshotAfterBatchFailure(snapshot, sentItem, failure);
                                        if (HasAutomaticallyHealableRejectIssue(issues))
                                        {
                                            healableFailure = true;
                                        }
                                    }
                                }
                            }

                            // After all items are processed, the batch request and its item rows
                            // are removed so the batch is not polled again.
                            await MarkBatchRequestCompletedAsync(batchDbId, healableFailure ? "COMPLETED_WITH_FAILURES" : "COMPLETED");
                            return healableFailure;
                        }
                    }

                    // Tek ürün modunda değilse ya da durdurulduysa sonuç beklemekten vazgeçilir ve kayıt silinir;
                    // tek ürün modunda 5 dakikada bir yeniden sorgulanır.
                    if (!TekUrunModu || (_stopRequested && !finishEvenIfStopRequested))
                    {
                        break;
                    }

                    AppendLog("[BATCH] " + batchRequestId + " Trendyol'a İLETİLDİ, pazaryerinden sonuç BEKLENİYOR — 5 dk sonra tekrar sorgulanacak (kart kapanana ya da yeni gönderim başlayana kadar).");
                    await Task.Delay(300000);
                }
            }

            // Reached only through the break above, that is after a finished round outside
            // TekUrunModu or after a stop.
            await DeleteBatchRequestAsync(batchDbId);
            AppendLog("[BATCH VAZGEÇ] " + store.MagazaAdi + " / " + batchRequestId + " sonuçlanmadan bırakıldı (3 deneme doldu veya durduruldu); kayıt silindi, ürünlerin gerçek durumu sonraki koşunun çekiminde görülecek.");
            return false;
        }

        /// <summary>
        /// Returns the first items array found at root.items, data.items or result.items, with keys
        /// matched case-insensitively. If none is an array, it returns an empty JArray, never null,
        /// so callers can safely read Count.
        /// </summary>
        private static JArray ExtractBatchResultItems(JObject root)
        {
            if (root == null) return new JArray();

            JArray items = root.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
            if (items != null) return items;

            JObject data = root.GetValue("data", StringComparison.OrdinalIgnoreCase) as JObject;
            if (data != null)
            {
                items = data.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
                if (items != null) return items;
            }

            JObject result = root.GetValue("result", StringComparison.OrdinalIgnoreCase) as JObject;
            if (result != null)
            {
                items = result.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
                if (items != null) return items;
            }

            return new JArray();
        }

        /// <summary>
        /// The candidate barcode is taken from whichever of four response paths FirstNonEmpty
        /// yields. Both sides are trimmed and compared case-insensitively, so " abc1 " matches
        /// "ABC1". A null barcode is compared as an empty string. The first matching item wins.
        /// </summary>
        private static JToken FindBatchResultItem(JArray items, string barcode)
        {
            string target = (barcode ?? string.Empty).Trim();
            foreach (JToken item in items)
            {
                string candidate = (FirstNonEmpty(
                    TokenText(item["barcode"]),
                    TokenText(item.SelectToken("requestItem.barcode")),
                    TokenText(item.SelectToken("requestItem.product.barcode")),
                    TokenText(item.SelectToken("item.barcode"))) ?? string.Empty).Trim();
                if (string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads failureReasons, and falls back to errors only when failureReasons is absent. Array
        /// entries may be plain strings or objects carrying message, reason or errorMessage. A
        /// non-array value is used as its string or as compact JSON.
        /// </summary>
        private static string ExtractBatchFailureReasons(JToken item)
        {
            JToken reasons = item == null ? null : item["failureReasons"];
            if (reasons == null) reasons = item == null ? null : item["errors"];
            if (reasons == null) return string.Empty;

            List<string> parts = new List<string>();
            if (reasons.Type == JTokenType.Array)
            {
                foreach (JToken reason in reasons.Children())
                {
                    string text = reason.Type == JTokenType.String
                        ? reason.ToString()
                        : FirstNonEmpty(
                            TokenText(reason["message"]),
                            TokenText(reason["reason"]),
                            TokenText(reason["errorMessage"]));
                    if (!string.IsNullOrWhiteSpace(text)) parts.Add(text.Trim());
                }
            }
            else
            {
                string text = reasons.Type == JTokenType.String ? reasons.ToString() : reasons.ToString(Formatting.None);
                if (!string.IsNullOrWhiteSpace(text)) parts.Add(text.Trim());
            }

            // Blank parts are dropped, and duplicates differing only in case keep their first
            // form. For example, ["Brand invalid", {"message":"brand invalid"}] becomes "Brand
            // invalid".
            return string.Join(" | ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private static bool IsAiHealable(RejectTreatmentType type)
        {
            // True for exactly four treatment types; every other RejectTreatmentType returns
            // false.
            return type == RejectTreatmentType.CategoryOrAttribute ||
                type == RejectTreatmentType.Origin ||
                type == RejectTreatmentType.Text ||
                type == RejectTreatmentType.ForbiddenWord;
        }

        /// <summary>
        /// Builds a rejected state from the sent payload, using the barcode as the stock code as
        /// well. ContentId comes from the existing snapshot entry if there is one. Otherwise a
        /// CREATE gets "LOCAL_CREATE_FAILED" (compared case-sensitively), and any other operation
        /// gets an empty string.
        /// </summary>
        private void UpdateSnapshotAfterBatchFailure(StoreProductSnapshot snapshot, PendingSendItem item, string failure)
        {
            MarketplaceProductState old = snapshot.Find(item.Barcode);
            MarketplaceProductState updated = new MarketplaceProductState
            {
                Barcode = item.Barcode,
                StockCode = item.Barcode,
                ProductMainId = TokenText(item.Payload["productMainId"]),
                ContentId = old != null ? old.ContentId : (item.Operation == "CREATE" ? "LOCAL_CREATE_FAILED" : string.Empty),
                Status = "rejected",
                BrandId = ReadLongToken(item.Payload["brandId"]),
                CategoryId = ReadLongToken(item.Payload["categoryId"]),
                RejectInfo = failure ?? string.Empty
            };
            snapshot.Add(updated);
        }

        /// <summary>
        /// Both updates commit together. The batch item update touches every row with this batch id
        /// and barcode. The history update touches only the newest row for this store, remote batch
        /// and barcode, chosen by highest id, so older history rows keep their status.
        /// </summary>
        private async Task UpdateBatchItemResultAsync(long batchDbId, string storeId, string batchRequestId, string barcode, string status, string failure)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE trendyol_batch_items SET status=@s,failure_reasons=@f
WHERE batch_id=@bid AND barkod=@b;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@s", status);
                        cmd.Parameters.AddWithValue("@f", failure ?? string.Empty);
                        cmd.Parameters.AddWithValue("@bid", batchDbId);
                        cmd.Parameters.AddWithValue("@b", barcode);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE trendyol_magaza_gonderim_gecmisi
SET status=@s,failure_reasons=@f
WHERE id=(SELECT id FROM trendyol_magaza_gonderim_gecmisi
          WHERE magaza_id=@m AND batch_request_id=@br AND barkod=@b
          ORDER BY id DESC LIMIT 1);", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@s", status);
                        cmd.Parameters.AddWithValue("@f", failure ?? string.Empty);
                        cmd.Parameters.AddWithValue("@m", storeId);
                        cmd.Parameters.AddWithValue("@br", batchRequestId);
                        cmd.Parameters.AddWithValue("@b", barcode);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// The match is set to BATCH_SUCCESS only when it is inactive (aktif=0) and not in state
        /// RED. Otherwise the update changes no rows.
        /// </summary>
        private async Task MarkTreatmentBatchSuccessAsync(long matchId)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE trendyol_urun_eslestirme
SET durum='BATCH_SUCCESS',guncelleme_tarihi=datetime('now','localtime')
WHERE id=@id AND aktif=0 AND durum<>'RED';", conn))
                {
                    cmd.Parameters.AddWithValue("@id", matchId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// The two deletes run without a transaction, so a failure between them can leave item rows
        /// whose batch row is already gone.
        /// </summary>
        private async Task MarkBatchRequestCompletedAsync(long batchDbId, string status)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // Biten batch artık sorgulanmayacak; batch kaydı ve kalemleri silinir.
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM trendyol_batch_requests WHERE id=@id;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", batchDbId);
                    await cmd.ExecuteNonQueryAsync();
                }
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM trendyol_batch_items WHERE batch_id=@id;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", batchDbId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Removes only the batch request row when polling gives up, so the batch is no longer
        /// picked up as pending.
        /// </summary>
        private async Task DeleteBatchRequestAsync(long batchDbId)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM trendyol_batch_requests WHERE id=@id;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", batchDbId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Writes one FAILED history row per item, with no batch_request_id. The failure text is
        /// shortened to 3000 characters by ShortText. All rows commit in one transaction.
        /// </summary>
        private async Task SaveDirectSendFailureAsync(TrendyolStoreInfo store, string supplier, string operation, List<PendingSendItem> items, string failure)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    foreach (PendingSendItem item in items)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_magaza_gonderim_gecmisi
(magaza_id,tedarikci,urun_kodu,barkod,eslestirme_id,versiyon,operation,status,failure_reasons)
VALUES(@m,@t,@u,@b,@e,@v,@o,'FAILED',@f);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@m", store.MagazaId);
                            cmd.Parameters.AddWithValue("@t", supplier);
                            cmd.Parameters.AddWithValue("@u", item.Product.UrunKodu);
                            cmd.Parameters.AddWithValue("@b", item.Barcode);
                            cmd.Parameters.AddWithValue("@e", item.Match.Id);
                            cmd.Parameters.AddWithValue("@v", item.Match.Version);
                            cmd.Parameters.AddWithValue("@o", operation);
                            cmd.Parameters.AddWithValue("@f", ShortText(failure, 3000));
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    tx.Commit();
                }
            }
        }
        // ÜRÜN BAZLI GÖNDERİM: seçili ürünleri seçili mağazalara gönderir.
        private async void btnSeciliMagazalaraGonder_Click(object sender, EventArgs e)
        {
            // The flag is set before any await, so a second click while the loop is pausing
            // returns at once instead of starting a parallel send.
            if (_gonderimCalisiyor) return;
            _gonderimCalisiyor = true;
            // Döngü koşarken pazaryerine tek gönderim: önce koşu duraklatılır, sonra gönderilir;
            // iş bitince koşu kaldığı yerden devam eder.
            bool duraklattim = false;
            // A running loop is paused first, so the loop and this send do not reach the
            // marketplace at the same time. If a stop was requested during the pause, the loop is
            // resumed so it can handle the stop, and nothing is sent.
            if (_isRunning)
            {
                await KosuyuDuraklatAsync();
                duraklattim = true;
                if (_stopRequested) { _gonderimCalisiyor = false; KosuyuDevamEttir(); return; } // durdurma istendiyse gönderim başlatılmaz
            }
            _gonderimCalisiyor = true;
            try
            {
                await SeciliMagazalaraGonderCekirdekAsync();
            }
            finally
            {
                // The finally block clears the flag even when the send throws. It resumes the loop
                // only if this handler paused it, so a loop that was idle is not started.
                _gonderimCalisiyor = false;
                if (duraklattim) KosuyuDevamEttir();
            }
        }
    }
}
