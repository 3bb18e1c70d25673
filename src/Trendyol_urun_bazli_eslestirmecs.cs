/*
 * Provides the AI-call plumbing and learned memories behind the product-level category and variant
 * matching form. Category candidates are ranked by reciprocal-rank fusion, and AI calls go through
 * a retry wrapper that backs off on failures classed as transient and finally throws
 * TransientAiException so the product counts as an error. Variant value choices are stored in
 * SQLite keyed by category, attribute and normalized source value, and category decisions by
 * supplier and normalized source path; lookups run before the model is asked, and writes happen
 * after a decision. Each product's AI calls share one turn held by an AiTurnLease in
 * `_currentAiTurnLease`. The expected order is BeginAiTurnScope, then
 * BeginAiCallTurnAsync/EndAiCallTurnAsync around each call, then EndAiTurnScopeAsync. A
 * per-context budget caps how many category-tree AI attempts a product may use.
 */
using Google.Apis.Drive.v3;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Adds one ranked list's reciprocal-rank-fusion share to `fused`: the item at zero-based
        /// index r gains 1/(k + r + 1). Calling it once per channel sums the shares, so an ID
        /// ranked high in several channels beats one ranked high in a single channel. Example with
        /// k = 60: index 0 adds 1/61 ≈ 0.0164 and index 2 adds 1/63 ≈ 0.0159. An ID repeated within
        /// one channel is counted once per occurrence.
        /// </summary>
        private static void AccumulateRrfChannel(List<long> channel, Dictionary<long, double> fused, Dictionary<long, CategoryCandidate> byId, double k)
        {
            if (channel == null || channel.Count == 0)
            {
                return;
            }

            for (int rank = 0; rank < channel.Count; rank++)
            {
                long id = channel[rank];
                // Only IDs present in the candidate map are scored, so `fused` never gains keys
                // that cannot be resolved back to a CategoryCandidate.
                if (!byId.ContainsKey(id))
                {
                    continue;
                }

                double prev;
                // When the ID is not yet present, TryGetValue leaves `prev` at 0, so the first
                // contribution starts from zero.
                fused.TryGetValue(id, out prev);
                fused[id] = prev + (1.0 / (k + (rank + 1)));
            }
        }
        /// <summary>
        /// Decides whether an AI failure is worth retrying. Network, timeout, IO and cancellation
        /// exception types count at once. Otherwise the lowercased message is searched for English
        /// and Turkish keywords, with and without diacritics, and gateway status codes. If none
        /// match, the check recurses into the inner exception. A null exception is not transient.
        /// </summary>
        private static bool IsTransientAiFailure(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is HttpRequestException)
            {
                return true;
            }

            if (ex is System.Net.WebException)
            {
                return true;
            }

            if (ex is TimeoutException)
            {
                return true;
            }

            if (ex is System.IO.IOException)
            {
                return true;
            }

            if (ex is OperationCanceledException)
            {
                return true;
            }
            // A null message becomes empty, so only the type checks and the inner-exception
            // recursion can still return true.
            string detail = (ex.Message ?? string.Empty).ToLowerInvariant();

            // These are plain substring checks, so "502", "503" or "504" anywhere in the text
            // counts, for example inside a longer number.
            if (detail.Contains("timeout") ||
                detail.Contains("timed out") ||
                detail.Contains("zaman asimi") ||
                detail.Contains("zaman aşımı") ||
                detail.Contains("temporarily") ||
                detail.Contains("gecici") ||
                detail.Contains("geçici") ||
                detail.Contains("connection") ||
                detail.Contains("baglant") ||
                detail.Contains("bağlant") ||
                detail.Contains("502") ||
                detail.Contains("503") ||
                detail.Contains("504") ||
                detail.Contains("kuyruk dolu") ||
                detail.Contains("unavailable") ||
                detail.Contains("reset"))
            {
                return true;
            }

            // Walking the inner chain makes a wrapper exception count as transient when any
            // exception inside it does.
            return ex.InnerException != null && IsTransientAiFailure(ex.InnerException);
        }
        /// <summary>
        /// Runs the server AI call up to three times. A non-transient failure is rethrown at once.
        /// A transient one is logged and waited out with doubling delays of 1.5 s and then 3 s.
        /// After the third transient failure it logs and throws TransientAiException carrying the
        /// last failure as its inner exception. A successful attempt returns its JObject directly.
        /// </summary>
        private async Task<JObject> CallQwenWithTransientRetryAsync(
            string endpoint,
            string operationType,
            JObject aiPayload,
            string productCode,
            string description)
        {
            const int maxTransientAiAttempts = 3;
            const int baseTransientRetryDelayMs = 1500;

            Exception lastTransient = null;
            for (int attempt = 1; attempt <= maxTransientAiAttempts; attempt++)
            {
                try
                {
                    return await CallQwenViaServerAsync(endpoint, operationType, aiPayload, productCode, description);
                }
                catch (OperationCanceledException) when (_stopRequested || GetRunCancellationToken().IsCancellationRequested)
                {
                    // Kullanıcı iptali: yeniden deneme anlamsız.
                    throw;
                }
                catch (Exception exception)
                {
                    // A non-transient failure skips all remaining attempts; `throw;` keeps the
                    // original stack trace.
                    if (!IsTransientAiFailure(exception))
                    {
                        throw;
                    }

                    lastTransient = exception;
                    // There is no wait after the final attempt; control falls through to the
                    // permanent-failure path.
                    if (attempt >= maxTransientAiAttempts)
                    {
                        break;
                    }

                    // The delay is base × 2^(attempt−1): attempt 1 gives 1500 ms and attempt 2
                    // gives 3000 ms.
                    int delayMs = baseTransientRetryDelayMs * (int)Math.Pow(2, attempt - 1);
                    AppendLog(
                        "[AI GEÇİCİ ARIZA] " +
                        (string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode) +
                        " / " + operationType +
                        " / deneme " + attempt.ToString(CultureInfo.InvariantCulture) +
                        "/" + maxTransientAiAttempts.ToString(CultureInfo.InvariantCulture) +
                        " başarısız; " + (delayMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
                        " sn sonra yeniden denenecek | " + exception.Message);
                    // The wait uses the run token, so a stop during back-off ends the loop with
                    // OperationCanceledException instead of making another attempt.
                    await Task.Delay(delayMs, GetRunCancellationToken());
                }
            }

            // Kalıcı hata "bulunamadı" sonucuna çevrilmez; ürün hatalı kalır,
            // kategori önerisi kaydedilmez ve bir sonraki çalışmada tekrar denenir.
            string reason = lastTransient == null ? "bilinmeyen" : lastTransient.Message;
            AppendLog(
                "[AI GEÇİCİ ARIZA KALICI] " +
                (string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode) +
                " / " + operationType +
                " / " + maxTransientAiAttempts.ToString(CultureInfo.InvariantCulture) +
                " deneme de başarısız. Bu ürün 'eşleştirilemedi' değil, 'hata' sayılır ve sonraki çalışmada yeniden denenir.");

            throw new TransientAiException(
                "AI servisine " + maxTransientAiAttempts.ToString(CultureInfo.InvariantCulture) +
                " denemede ulaşılamadı (" + operationType + "): " + reason,
                lastTransient);
        }
        /// <summary>
        /// Looks up a remembered mapping for this category, attribute ID and normalized raw value.
        /// It returns null when the category or attribute is invalid, the key is empty, no row
        /// exists, the stored value ID is no longer among the attribute's values, the row has
        /// neither an ID nor a custom value, or reading fails. The returned selection takes its
        /// attribute flags from the current attribute, not from storage.
        /// </summary>
        private async Task<AttributeSelection> TryResolveVariantValueFromMemoryAsync(long categoryId, TyCategoryAttribute attribute, string rawValue)
        {
            if (categoryId <= 0 || attribute == null)
            {
                return null;
            }

            string key = NormalizeVariantMemoryKey(rawValue);
            // A value that normalizes to nothing cannot be matched, so no query is made.
            if (key.Length == 0)
            {
                return null;
            }

            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT value_id, value_name, custom_value
FROM trendyol_varyant_deger_hafizasi
WHERE kategori_id=@c AND attribute_id=@a AND kaynak_deger_norm=@k
LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@c", categoryId);
                        cmd.Parameters.AddWithValue("@a", attribute.AttributeId);
                        cmd.Parameters.AddWithValue("@k", key);

                        using (SQLiteDataReader rdr = (SQLiteDataReader)(await cmd.ExecuteReaderAsync()))
                        {
                            if (!(await rdr.ReadAsync()))
                            {
                                return null;
                            }

                            // ReadLongValue maps a NULL column to 0, so rows saved with only a
                            // custom value arrive here with `storedValueId` 0.
                            long storedValueId = ReadLongValue(rdr["value_id"]);
                            string storedValueName = SafeString(rdr["value_name"]);
                            string storedCustomValue = SafeString(rdr["custom_value"]);

                            // Ezberdeki değer artık kategoride yoksa geçersizdir;
                            // atlanır ve model yeniden değerlendirir.
                            if (storedValueId > 0 && !CategoryAttributeContainsValueId(attribute, storedValueId))
                            {
                                AppendLog("[VARYANT HAFIZA GEÇERSİZ] " + attribute.AttributeName + " / " + rawValue +
                                          " -> değer artık kategoride yok, atlandı.");
                                return null;
                            }
                            // A row with no ID and a blank custom value cannot produce a
                            // selection.
                            if (storedValueId <= 0 && string.IsNullOrWhiteSpace(storedCustomValue))
                            {
                                return null;
                            }

                            // A stored ID of 0 becomes a null ValueId, giving a custom-value-only
                            // selection.
                            return new AttributeSelection
                            {
                                AttributeId = attribute.AttributeId,
                                AttributeName = attribute.AttributeName,
                                Required = attribute.Required,
                                AllowCustom = attribute.AllowCustom,
                                Slicer = attribute.Slicer,
                                Varianter = attribute.Varianter,
                                ValueId = storedValueId > 0 ? (long?)storedValueId : null,
                                ValueName = storedValueName,
                                CustomValue = storedCustomValue
                            };
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure is treated as "not remembered", so the caller falls back to the model
                // instead of failing the product.
                AppendExceptionLog("VARYANT HAFIZA OKUMA", exception);
                return null;
            }
        }
        /// <summary>
        /// Converts a database cell to long through its invariant string form. Null, DBNull and
        /// unparseable text give 0; for example a double 12.0 formats as "12" and parses to 12, but
        /// 12.5 gives "12.5" and returns 0.
        /// </summary>
        private static long ReadLongValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            long parsed;
            if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return 0;
            }

            return parsed;
        }
        /// <summary>
        /// Linear scan of the attribute's allowed values. A missing value list returns false, so
        /// any remembered positive ID is treated as stale for such an attribute.
        /// </summary>
        private static bool CategoryAttributeContainsValueId(TyCategoryAttribute attribute, long valueId)
        {
            if (attribute == null || attribute.Values == null)
            {
                return false;
            }

            foreach (TyAttributeValue value in attribute.Values)
            {
                if (value != null && value.Id == valueId)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Upserts a learned mapping. A new row starts with confirmation count 1. On conflict the
        /// value fields are overwritten, confidence keeps the higher of the old and new values, the
        /// count is incremented and the update time is refreshed. Nothing is written for invalid
        /// inputs, an empty key, or a selection with neither a positive ID nor a custom value.
        /// Write errors are logged and swallowed.
        /// </summary>
        private async Task LearnVariantValueToMemoryAsync(long categoryId, TyCategoryAttribute attribute, string rawValue, AttributeSelection selection, int confidence)
        {
            if (categoryId <= 0 || attribute == null || selection == null)
            {
                return;
            }

            string key = NormalizeVariantMemoryKey(rawValue);
            if (key.Length == 0)
            {
                return;
            }

            // Only a positive ID counts as a real value; 0 or negative is treated like no ID.
            bool hasValue = selection.ValueId.HasValue && selection.ValueId.Value > 0;
            if (!hasValue && string.IsNullOrWhiteSpace(selection.CustomValue))
            {
                return;
            }

            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_varyant_deger_hafizasi
(kategori_id, attribute_id, kaynak_deger_norm, value_id, value_name, custom_value, guven, onay_sayisi)
VALUES (@c, @a, @k, @vid, @vname, @custom, @conf, 1)
ON CONFLICT(kategori_id, attribute_id, kaynak_deger_norm) DO UPDATE SET
    value_id = excluded.value_id,
    value_name = excluded.value_name,
    custom_value = excluded.custom_value,
    guven = MAX(trendyol_varyant_deger_hafizasi.guven, excluded.guven),
    onay_sayisi = trendyol_varyant_deger_hafizasi.onay_sayisi + 1,
    guncelleme_tarihi = datetime('now','localtime');", conn))
                    {
                        cmd.Parameters.AddWithValue("@c", categoryId);
                        cmd.Parameters.AddWithValue("@a", attribute.AttributeId);
                        cmd.Parameters.AddWithValue("@k", key);
                        // A custom-only choice stores NULL for the ID, which the read side turns
                        // back into 0 and then into a null ValueId.
                        cmd.Parameters.AddWithValue("@vid", hasValue ? (object)selection.ValueId.Value : DBNull.Value);
                        // Null name and custom value are stored as empty strings, which the read
                        // side treats as blank.
                        cmd.Parameters.AddWithValue("@vname", selection.ValueName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@custom", selection.CustomValue ?? string.Empty);
                        cmd.Parameters.AddWithValue("@conf", confidence);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception exception)
            {
                AppendExceptionLog("VARYANT HAFIZA YAZMA", exception);
            }
        }
        /// <summary>
        /// Resolves unresolved raw values from memory before the model is asked. Each hit is
        /// written into `valueMap` under the column-indexed key as a single-item list, replacing
        /// any entry already there. Misses are returned in their original order for the model to
        /// handle. A null column or target attribute sends every value on unchanged. Lookups run
        /// one after another, one connection per value.
        /// </summary>
        private async Task<List<string>> ApplyVariantMemoryToUnresolvedValuesAsync(
            string productCode,
            long categoryId,
            VariantSourceColumn column,
            List<string> unresolvedValues,
            Dictionary<string, List<AttributeSelection>> valueMap)
        {
            List<string> stillUnresolved = new List<string>();

            if (unresolvedValues == null || unresolvedValues.Count == 0)
            {
                return stillUnresolved;
            }

            if (column == null || column.TargetAttribute == null)
            {
                stillUnresolved.AddRange(unresolvedValues);
                return stillUnresolved;
            }

            int recovered = 0;

            foreach (string raw in unresolvedValues)
            {
                AttributeSelection memorySelection = await TryResolveVariantValueFromMemoryAsync(categoryId, column.TargetAttribute, raw);

                if (memorySelection == null)
                {
                    stillUnresolved.Add(raw);
                    continue;
                }

                string key = BuildVariantColumnValueKey(column.Index, raw);
                // Assigning by key overwrites rather than merges, so a memory hit replaces any
                // earlier selections for that column value.
                valueMap[key] = new List<AttributeSelection> { memorySelection };
                recovered++;

                AppendLog("[VARYANT HAFIZA] " + productCode + " / " + column.TargetAttribute.AttributeName + ": " +
                          raw + " -> " + FormatVariantSelections(valueMap[key]) + " (hafızadan, modele sorulmadı)");
            }

            // The summary line appears only when at least one value came from memory.
            if (recovered > 0)
            {
                AppendLog("[VARYANT HAFIZA ÖZET] " + productCode + " / " + column.TargetAttribute.AttributeName +
                          " / hafızadan çözülen=" + recovered.ToString(CultureInfo.InvariantCulture) +
                          " / modele gidecek=" + stillUnresolved.Count.ToString(CultureInfo.InvariantCulture));
            }

            return stillUnresolved;
        }
        /// <summary>
        /// Stores every resolved value with the same confidence. The dictionary keys are the raw
        /// source values, so they become the memory keys after normalization. Writes are awaited
        /// one at a time, and each write swallows its own errors.
        /// </summary>
        private async Task LearnResolvedVariantValuesAsync(long categoryId, VariantSourceColumn column, Dictionary<string, AttributeSelection> resolved, int confidence)
        {
            if (resolved == null || resolved.Count == 0)
            {
                return;
            }

            if (column == null || column.TargetAttribute == null)
            {
                return;
            }

            foreach (KeyValuePair<string, AttributeSelection> pair in resolved)
            {
                await LearnVariantValueToMemoryAsync(categoryId, column.TargetAttribute, pair.Key, pair.Value, confidence);
            }
        }
        /// <summary>
        /// Builds the category-memory key from a source category path. An empty result means "do
        /// not use memory", and both the load and save paths stop on it. Paths rejected by
        /// IsUsefulSourceCategoryAnchor, and multi-segment paths whose segments all normalize the
        /// same, for example "Shoes &gt; Shoes", give empty. A single segment such as "Shoes" is
        /// kept.
        /// </summary>
        private static string BuildCategoryMemoryKey(string sourceCategory)
        {
            if (!IsUsefulSourceCategoryAnchor(sourceCategory))
            {
                return string.Empty;
            }

            // Segments are split on '>', '/' and '\', and empty pieces are dropped, so "A//B"
            // gives two parts.
            string[] parts = (sourceCategory ?? string.Empty)
                .Split(new[] { '>', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => NormalizeText(x).Trim())
                .Where(x => x.Length > 0)
                .ToArray();

            // "A > A"/"A/A"/"A\A" gibi tüm segmentleri aynı olan yollar
            // gerçek kategori yolu değildir; hafızaya anahtar olarak yazılmaz.
            if (parts.Length > 1 && parts.Distinct(StringComparer.Ordinal).Count() == 1)
            {
                return string.Empty;
            }

            return NormalizeVariantMemoryKey(sourceCategory);
        }
        /// <summary>
        /// Returns up to five remembered category IDs for the product's supplier and normalized
        /// path. They are ordered by confirmation count, then by last confidence, so the most
        /// confirmed decision comes first. The result is empty for a null product, an unusable key,
        /// a blank supplier or a read error. Non-positive IDs are dropped.
        /// </summary>
        private async Task<List<long>> LoadRememberedCategoryIdsAsync(ProductRecord product)
        {
            List<long> remembered = new List<long>();

            if (product == null)
            {
                return remembered;
            }

            string key = BuildCategoryMemoryKey(product.KategoriYolu);
            if (key.Length == 0)
            {
                return remembered;
            }

            // The supplier is part of the lookup, so the same path from two suppliers keeps
            // separate memories.
            if (string.IsNullOrWhiteSpace(product.KaynakAdi))
            {
                return remembered;
            }

            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT trendyol_kategori_id
FROM trendyol_kategori_karar_hafizasi
WHERE tedarikci=@t AND kaynak_kategori_norm=@k
ORDER BY onay_sayisi DESC, son_guven DESC
LIMIT @lim;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                        cmd.Parameters.AddWithValue("@k", key);
                        cmd.Parameters.AddWithValue("@lim", 5);

                        using (SQLiteDataReader rdr = (SQLiteDataReader)(await cmd.ExecuteReaderAsync()))
                        {
                            while (await rdr.ReadAsync())
                            {
                                long catId = ReadLongValue(rdr["trendyol_kategori_id"]);
                                if (catId > 0)
                                {
                                    remembered.Add(catId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                AppendExceptionLog("KATEGORİ HAFIZA OKUMA", exception);
            }

            return remembered;
        }
        /// <summary>
        /// Upserts one row per supplier, normalized path and chosen category. A new row gets count
        /// 1 and confidence 0. A repeat refreshes the stored path text and increments the count.
        /// Different categories for one path live as separate rows that compete by count when
        /// loaded. Recall queries by `product.KaynakAdi`, so `supplier` must equal that value for
        /// the decision to be found again.
        /// </summary>
        private async Task RememberCategoryDecisionAsync(string supplier, ProductRecord product, long categoryId, string categoryPath)
        {
            if (string.IsNullOrWhiteSpace(supplier) || product == null || categoryId <= 0)
            {
                return;
            }

            string key = BuildCategoryMemoryKey(product.KategoriYolu);
            if (key.Length == 0)
            {
                return;
            }

            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_kategori_karar_hafizasi
(tedarikci, kaynak_kategori_norm, trendyol_kategori_id, trendyol_kategori_yolu, onay_sayisi, son_guven)
VALUES (@t, @k, @c, @p, 1, 0)
ON CONFLICT(tedarikci, kaynak_kategori_norm, trendyol_kategori_id) DO UPDATE SET
    trendyol_kategori_yolu = excluded.trendyol_kategori_yolu,
    onay_sayisi = trendyol_kategori_karar_hafizasi.onay_sayisi + 1,
    guncelleme_tarihi = datetime('now','localtime');", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", supplier);
                        cmd.Parameters.AddWithValue("@k", key);
                        cmd.Parameters.AddWithValue("@c", categoryId);
                        cmd.Parameters.AddWithValue("@p", categoryPath ?? string.Empty);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception exception)
            {
                AppendExceptionLog("KATEGORİ HAFIZA YAZMA", exception);
            }
        }
        /// <summary>
        /// The per-product statistics for the current flow; can be null when none were set, and
        /// RecordAiCallPerf checks for that.
        /// </summary>
        private ProductPerfStats CurrentPerf => _currentPerfStats.Value;
        /// <summary>
        /// Pulls the model name, token counts and server timings out of the AI response JSON.
        /// Missing or unparseable fields become 0 and a blank model becomes "?". It then records
        /// the call in the current per-product stats, if any, and writes one log line. Calls of
        /// type TY_LOCAL_EMBEDDING, compared case-insensitively, are recorded as embedding calls.
        /// </summary>
        private void RecordAiCallPerf(string operationType, string productCode, JObject aiResponse, TimeSpan elapsed, string turnId)
        {
            string model = "?";
            long promptTokens = 0;
            long completionTokens = 0;
            double queueWaitMs = 0;
            double generationMs = 0;
            double modelLoadMs = 0;
            if (aiResponse != null)
            {
                model = SafeString(aiResponse["model"]);
                JObject usage = aiResponse["usage"] as JObject;
                if (usage != null)
                {
                    promptTokens = ParseLongText(SafeString(usage["prompt_tokens"]));
                    completionTokens = ParseLongText(SafeString(usage["completion_tokens"]));
                }
                else
                {
                    // Without a `usage` object only a top-level prompt_tokens is read; completion
                    // tokens stay 0.
                    promptTokens = ParseLongText(SafeString(aiResponse["prompt_tokens"]));
                }

                JObject timing = aiResponse["server_timing"] as JObject;
                if (timing != null)
                {
                    queueWaitMs = ParseDoubleText(SafeString(timing["queue_wait_ms"]));
                    generationMs = ParseDoubleText(SafeString(timing["generation_ms"]));
                    modelLoadMs = ParseDoubleText(SafeString(timing["model_load_ms"]));
                }
            }

            bool isEmbedding = string.Equals(operationType, "TY_LOCAL_EMBEDDING", StringComparison.OrdinalIgnoreCase);
            ProductPerfStats stats = _currentPerfStats.Value;
            if (stats != null)
            {
                stats.AddAiCall(elapsed, isEmbedding);
                // Queue wait is reported in whole milliseconds, truncated; 1234.9 becomes 1234.
                stats.ReportQueueWaitMs(turnId, (long)queueWaitMs);
            }

            AppendLog("[AI ÇAĞRI] " +
                (string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode) +
                " | islem=" + operationType +
                " | model=" + (string.IsNullOrWhiteSpace(model) ? "?" : model) +
                " | sure=" + Sec(elapsed.TotalSeconds) +
                " | kuyruk=" + Sec(queueWaitMs / 1000.0) +
                " | uretim=" + Sec(generationMs / 1000.0) +
                " | model_yukleme=" + Sec(modelLoadMs / 1000.0) +
                " | prompt_token=" + promptTokens.ToString(CultureInfo.InvariantCulture) +
                " | cevap_token=" + completionTokens.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Formats seconds with one decimal and an "sn" suffix; 2.36 gives "2.4sn".
        /// </summary>
        private static string Sec(double seconds)
        {
            return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "sn";
        }
        /// <summary>
        /// Accepts a decimal comma by turning commas into dots, so "12,5" gives 12.5. Text with
        /// both separators, such as "1,234.5", becomes "1.234.5", fails to parse and returns 0.
        /// </summary>
        private static double ParseDoubleText(string text)
        {
            double d;
            return double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                ? d
                : 0;
        }
        /// <summary>
        /// Integer text only: "12.0" or a blank returns 0.
        /// </summary>
        private static long ParseLongText(string text)
        {
            long l;
            return long.TryParse(text ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)
                ? l
                : 0;
        }
        /// <summary>
        /// Empty when there is no lease or when the lease currently holds no turn.
        /// </summary>
        private string CurrentAiTurnId
        {
            get
            {
                AiTurnLease l = _currentAiTurnLease.Value;
                return l == null ? string.Empty : (l.ActiveTurnId ?? string.Empty);
            }
        }
        /// <summary>
        /// True between BeginAiTurnScope and EndAiTurnScopeAsync for the current flow.
        /// </summary>
        private bool HasAiTurnScope => _currentAiTurnLease.Value != null;
        /// <summary>
        /// Creates and installs the lease for one product and points the vector service's active
        /// ticket box at the lease's box. No server turn starts here; BeginAiCallTurnAsync opens
        /// one on the first AI call. Keep the returned lease and the lease that was current before,
        /// and pass both to EndAiTurnScopeAsync.
        /// </summary>
        private AiTurnLease BeginAiTurnScope(string productCode)
        {
            AiTurnLease lease = new AiTurnLease(productCode);
            // Qwen vektör hattı ÜRÜNÜN KENDİ BİLETİNE yaptırır (atanan asistanların
            // hangi ürünü aradığı vektör logunda görünmüyordu).
            lease.VektorKutusu = new Services.QwenVektorServisi.UrunBiletKutusu();
            _currentAiTurnLease.Value = lease;
            Services.QwenVektorServisi.AktifUrunBileti.Value = lease.VektorKutusu;
            return lease;
        }
        /// <summary>
        /// Marks the start of one AI call. Under the lease gate it cancels any pending idle
        /// release, opens a server turn only if none is active, and counts the call in ActiveCalls.
        /// It returns the turn ID, or empty when there is no scope. Each call must be matched by
        /// EndAiCallTurnAsync; while ActiveCalls is above zero, ReleaseAiTurnAsync refuses to
        /// release.
        /// </summary>
        private async Task<string> BeginAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
            {
                return string.Empty;
            }

            await lease.Gate.WaitAsync(GetRunCancellationToken());
            try
            {
                // Cancelling first stops an idle timer from releasing the turn this call is about
                // to reuse.
                CancelPendingIdleRelease(lease);
                if (string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                {
                    string turnId = "TY_TURN_" + Guid.NewGuid().ToString("N");
                    // The ID is stored only after the start call completes, so if it throws the
                    // lease stays turn-less and the next call tries again.
                    await StartAiProductTurnAsync(turnId, lease.ProductCode);
                    lease.ActiveTurnId = turnId;
                    lease.HeldSinceUtc = DateTime.UtcNow;
                    lease.AcquireCount++;
                }

                lease.ActiveCalls++;
                return lease.ActiveTurnId;
            }
            finally
            {
                lease.Gate.Release();
            }
        }
        /// <summary>
        /// Forces a fresh turn. It adds the hold time of the current turn, if one is active, to the
        /// total, clears it, then always starts and stores a new turn ID and counts it as an
        /// acquisition. ActiveCalls and ReleaseCount are left as they are.
        /// </summary>
        private async Task<string> RestartAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
            {
                return string.Empty;
            }

            await lease.Gate.WaitAsync(GetRunCancellationToken());
            try
            {
                CancelPendingIdleRelease(lease);
                if (!string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                {
                    lease.TotalHeldSeconds += (DateTime.UtcNow - lease.HeldSinceUtc).TotalSeconds;
                    lease.ActiveTurnId = string.Empty;
                }

                string turnId = "TY_TURN_" + Guid.NewGuid().ToString("N");
                await StartAiProductTurnAsync(turnId, lease.ProductCode);
                lease.ActiveTurnId = turnId;
                lease.HeldSinceUtc = DateTime.UtcNow;
                lease.AcquireCount++;
                return turnId;
            }
            finally
            {
                lease.Gate.Release();
            }
        }
        /// <summary>
        /// Ends one call by decrementing ActiveCalls, never below zero. The turn itself stays open
        /// until ReleaseAiTurnAsync runs with no active calls. The gate wait takes no token, so a
        /// stop cannot skip the decrement.
        /// </summary>
        private async Task EndAiCallTurnAsync()
        {
            AiTurnLease lease = _currentAiTurnLease.Value;
            if (lease == null)
            {
                return;
            }

            await lease.Gate.WaitAsync();
            try
            {
                if (lease.ActiveCalls > 0)
                {
                    lease.ActiveCalls--;
                }
            }
            finally
            {
                lease.Gate.Release();
            }
        }
        /// <summary>
        /// Closes a product's scope. The previous lease is restored first so nested scopes unwind
        /// correctly. ActiveCalls is then forced to zero so the release happens even if some calls
        /// were never ended. After the turn is released, a summary is logged if any turn was ever
        /// acquired.
        /// </summary>
        private async Task EndAiTurnScopeAsync(AiTurnLease lease, AiTurnLease restoreTo)
        {
            // This is set before any await, so the caller's flow sees the restored lease straight
            // away.
            _currentAiTurnLease.Value = restoreTo;

            if (lease == null)
            {
                return;
            }

            await lease.Gate.WaitAsync();
            try
            {
                CancelPendingIdleRelease(lease);
                // Zeroing the count is what lets ReleaseAiTurnAsync pass its active-call check
                // below.
                lease.ActiveCalls = 0;
            }
            finally
            {
                lease.Gate.Release();
            }

            await ReleaseAiTurnAsync(lease, "ürün tamamlandı");
            if (lease.AcquireCount > 0)
            {
                AppendLog("[ÜRÜN AI BİLET ÖZETİ] " + lease.ProductCode +
                    " | bilet_alma=" + lease.AcquireCount.ToString(CultureInfo.InvariantCulture) +
                    " | bilet_birakma=" + lease.ReleaseCount.ToString(CultureInfo.InvariantCulture) +
                    " | gpu_tutulan_sn=" + lease.TotalHeldSeconds.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// Cancels and forgets the pending idle-release timer. Every caller shown holds the lease
        /// gate while calling it. If the source has already been disposed, the exception is ignored
        /// and the field is still cleared.
        /// </summary>
        private static void CancelPendingIdleRelease(AiTurnLease lease)
        {
            if (lease.IdleCancellation == null)
            {
                return;
            }

            try
            {
                lease.IdleCancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            lease.IdleCancellation = null;
        }
        /// <summary>
        /// Schedules a background release of the turn after 1.5 s of no AI activity. The new token
        /// source is stored on the lease. Cancelling it through CancelPendingIdleRelease ends the
        /// timer quietly, and passing it to ReleaseAiTurnAsync makes a timer that was replaced or
        /// cleared do nothing.
        /// </summary>
        private void ArmIdleRelease(AiTurnLease lease)
        {
            CancellationTokenSource registration = new CancellationTokenSource();
            lease.IdleCancellation = registration;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500, registration.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    // The registration lets the release check that this timer is still the lease's
                    // current one.
                    await ReleaseAiTurnAsync(lease, "AI dışı işlem", registration);
                }
                catch (Exception exception)
                {
                    // The task is not awaited, so failures are logged here instead of being lost.
                    AppendLog("[ÜRÜN AI BİLETİ BOŞTA BIRAKILAMADI] " + lease.ProductCode + " / " + CleanAiText(exception.Message, 200));
                }
            });
        }
        /// <summary>
        /// Releases the lease's turn if possible. Under the gate it gives up when an expected idle
        /// registration no longer matches, when calls are still active, or when no turn is held.
        /// Otherwise it clears the turn, adds the hold time to the total and counts the release.
        /// The server-side finish runs after the gate is released, so other lease operations are
        /// not blocked during it.
        /// </summary>
        private async Task ReleaseAiTurnAsync(AiTurnLease lease, string reason, CancellationTokenSource expectedIdleRegistration = null)
        {
            string turnId = string.Empty;
            double held = 0;

            await lease.Gate.WaitAsync();
            try
            {
                // Only idle-timer releases pass a registration; a direct release skips this check.
                if (expectedIdleRegistration != null && !ReferenceEquals(lease.IdleCancellation, expectedIdleRegistration))
                {
                    return;
                }

                if (lease.ActiveCalls > 0)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(lease.ActiveTurnId))
                {
                    return;
                }

                lease.IdleCancellation = null;
                turnId = lease.ActiveTurnId;
                held = (DateTime.UtcNow - lease.HeldSinceUtc).TotalSeconds;
                lease.TotalHeldSeconds += held;
                lease.ActiveTurnId = string.Empty;
                lease.ReleaseCount++;
            }
            finally
            {
                lease.Gate.Release();
            }

            // An empty ID means one of the guards above returned early and nothing was released.
            if (turnId.Length == 0)
            {
                return;
            }

            AppendLog("[ÜRÜN AI BİLETİ SERBEST] " + lease.ProductCode +
                " / neden=" + reason +
                " / bu_bilette_tutulan_sn=" + held.ToString("0.0", CultureInfo.InvariantCulture));
            await FinishAiProductTurnAsync(turnId, lease.ProductCode);
        }
        /// <summary>
        /// Installs a fresh budget as the current one; TryConsumeCategoryScanAttempt and
        /// IsCategoryScanBudgetExhausted read it.
        /// </summary>
        private CategoryCatalogScanBudget BeginCategoryScanBudget()
        {
            CategoryCatalogScanBudget budget = new CategoryCatalogScanBudget();
            _currentCategoryScanBudget.Value = budget;
            return budget;
        }
        /// <summary>
        /// Returns true when there is no budget, when it is inactive (no limit), or while
        /// TryConsume succeeds. Once the budget is used up it logs the first failure only and
        /// returns false from then on, so the caller stops scanning the category tree.
        /// </summary>
        private bool TryConsumeCategoryScanAttempt(ProductRecord product, string stage)
        {
            CategoryCatalogScanBudget budget = _currentCategoryScanBudget.Value;
            if (budget == null || !budget.Active)
            {
                return true;
            }

            if (budget.TryConsume())
            {
                return true;
            }

            // The flag is on the budget, so each new budget set by BeginCategoryScanBudget logs
            // its exhaustion once.
            if (!budget.ExhaustionLogged)
            {
                budget.ExhaustionLogged = true;
                AppendLog("[KATEGORİ AĞAÇ BÜTÇESİ DOLDU] " +
                    (product == null ? "GENEL" : product.UrunKodu) +
                    " / kategori ağacı taraması " +
                    20.ToString(CultureInfo.InvariantCulture) +
                    " AI denemesinde sonuç vermedi; tarama kesildi (kesildiği adım: " + (stage ?? string.Empty) +
                    "). Sınırsız gezinme yerine ürün eşleştirilemedi sayılır.");
            }

            return false;
        }
        /// <summary>
        /// True only when a budget exists and Remaining is at or below zero; the Active flag is not
        /// consulted.
        /// </summary>
        private bool IsCategoryScanBudgetExhausted
        {
            get
            {
                CategoryCatalogScanBudget budget = _currentCategoryScanBudget.Value;
                return budget != null && budget.Remaining <= 0;
            }
        }
    }
}
