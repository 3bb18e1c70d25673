/*
 * Loads Trendyol category attributes and their allowed values through three layers: an in-memory
 * dictionary, a SQLite snapshot table, and the Trendyol API, which is retried on timeouts,
 * throttling and server errors. A stale snapshot is kept aside so it can still be returned when
 * the API cannot be reached. It also copies one store's approved and unapproved product listings
 * into a SQLite table, one page at a time, and flattens product variants into per-barcode rows.
 * Each page is parsed, reduced to one row per key and written in its own transaction before the
 * next page is requested, so only one page is held in memory.
 */
using FuzzySharp;
using global::System;
using global::System.Collections.Generic;
using global::System.Data;
using global::System.Data.SQLite;
using global::System.Drawing;
using global::System.Drawing.Drawing2D;
using global::System.Globalization;
using global::System.IO;
using global::System.Linq;
using global::System.Net;
using global::System.Net.Http;
using global::System.Net.Http.Headers;
using global::System.Reflection;
using global::System.Text;
using global::System.Text.RegularExpressions;
using global::System.Threading;
using global::System.Threading.Tasks;
using global::System.Windows.Forms;
using Google.Apis.Drive.v3;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs
    {
        /// <summary>
        /// Looks in the memory dictionary first, then in the SQLite snapshot if it is fresh, and
        /// otherwise asks the API, making up to three attempts. If the API fetch fails and any
        /// snapshot exists, that snapshot is returned even when stale. Only a successful fetch
        /// rewrites both caches, and it does so after every attribute's value list has been loaded.
        /// </summary>
        private async Task<List<TyCategoryAttribute>>
            GetCategoryAttributesAsync(long categoryId)
        {
            // The dictionary is shared between calls, so every access takes this lock. The lock is
            // released before any await, because C# does not allow an await inside a lock block.
            lock (_attributeMemoryCache)
            {
                if (_attributeMemoryCache.TryGetValue(
                        categoryId,
                        out List<TyCategoryAttribute> memoryCached))
                    return memoryCached;
            }

            // The snapshot is read outside the lock. Two concurrent calls for the same category
            // can therefore both miss and both fetch, and the later write wins.
            CachedAttributeSnapshot cached =
                await ReadAttributeCacheAsync(categoryId);
            if (cached != null && cached.IsFresh)
            {
                lock (_attributeMemoryCache)
                    _attributeMemoryCache[categoryId] = cached.Attributes;
                return cached.Attributes;
            }
            // A stale snapshot stays in `cached` so the catch block below can fall back to it. The
            // age is logged in days, for example AgeHours 36 gives 1.5.
            if (cached != null)
                AppendLog(
                    "[KATEGORİ ÖZELLİK TAZELEME] kategori="
                    + categoryId + " / önbellek "
                    + Math.Round(cached.AgeHours / 24d, 1)
                    + " günlük, API'den yenileniyor");

            List<TyCategoryAttribute> result =
                new List<TyCategoryAttribute>();
            string url =
                "https://apigw.trendyol.com/integration/product/categories/"
                + categoryId + "/attributes";

            // Both values live outside the loop so the check after it and the error messages can
            // see the last response.
            string attributesJson = null;
            int lastStatus = 0;
            try
            {
                // There are three attempts at most, with delays of 600 ms and then 1200 ms between
                // them.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        using (HttpResponseMessage response =
                               await _httpClient.GetAsync(url))
                        {
                            attributesJson =
                                await response.Content.ReadAsStringAsync();
                            lastStatus = (int)response.StatusCode;
                            // This break sits inside a try and a using, but it still leaves the
                            // for loop.
                            if (response.IsSuccessStatusCode)
                                break;
                            // Client errors other than 408 and 429 throw on the first attempt. A
                            // 408, 429 or 5xx falls through to the delay and is retried, and it
                            // throws only on attempt 3. This is a plain Exception, so the filter
                            // below does not catch it and it goes straight to the outer catch.
                            if ((lastStatus != 408 && lastStatus != 429
                                 && lastStatus < 500) || attempt == 3)
                            {
                                throw new Exception(
                                    "Trendyol kategori özellikleri "
                                    + "alınamadı. HTTP " + lastStatus + " "
                                    + attributesJson);
                            }
                        }
                    }
                    catch (Exception ex) when (
                        (ex is HttpRequestException
                         || ex is TaskCanceledException) && attempt < 3)
                    {
                        // Network errors and timeouts are logged and retried on attempts 1 and 2.
                        // On attempt 3 they fail the filter and reach the outer catch.
                        AppendLog(
                            "[KATEGORİ ÖZELLİK RETRY] kategori="
                            + categoryId + " / deneme " + attempt + "/3"
                            + " / " + ex.Message);
                    }
                    // After a retryable status the body is an error text, not a success. It has to
                    // be cleared so the check after the loop does not parse it.
                    if (attributesJson != null && lastStatus >= 200
                        && lastStatus < 300)
                        break;
                    attributesJson = null;
                    // The delay grows linearly with the attempt number: 600 ms, then 1200 ms.
                    await Task.Delay(attempt * 600);
                }
                if (attributesJson == null)
                {
                    throw new Exception(
                        "Trendyol kategori özellikleri alınamadı "
                        + "(yanıt yok). kategori=" + categoryId);
                }
            }
            catch (Exception fetchEx)
            {
                // The stale snapshot is also put into the memory dictionary. Later calls in this
                // process then return it without trying the API again.
                if (cached != null)
                {
                    AppendLog(
                        "[KATEGORİ ÖZELLİK] kategori=" + categoryId
                        + " tazelenemedi (" + fetchEx.Message + "). "
                        + Math.Round(cached.AgeHours / 24d, 1)
                        + " günlük önbellek kullanılıyor.");
                    lock (_attributeMemoryCache)
                        _attributeMemoryCache[categoryId] = cached.Attributes;
                    return cached.Attributes;
                }
                // A bare rethrow keeps the original stack trace when there is no snapshot to fall
                // back to.
                throw;
            }

            JObject root = JObject.Parse(attributesJson);
            JArray attributes = root["categoryAttributes"] as JArray;
            // A response without a categoryAttributes array returns an empty list and writes
            // neither cache. The next call will ask the API again.
            if (attributes == null) return result;

            foreach (JToken item in attributes)
            {
                // Entries with no positive attribute id are skipped.
                long attributeId = item["attribute"] == null
                    || item["attribute"]["id"] == null
                    ? 0
                    : item["attribute"]["id"].Value<long>();
                if (attributeId <= 0) continue;

                // Any flag missing from the JSON counts as false.
                TyCategoryAttribute attr = new TyCategoryAttribute
                {
                    AttributeId = attributeId,
                    AttributeName = SafeString(item["attribute"]["name"]),
                    Required = item["required"] != null
                               && item["required"].Value<bool>(),
                    AllowCustom = item["allowCustom"] != null
                               && item["allowCustom"].Value<bool>(),
                    AllowMultiple = item["allowMultipleAttributeValues"] != null
                               && item["allowMultipleAttributeValues"].Value<bool>(),
                    Slicer = item["slicer"] != null
                               && item["slicer"].Value<bool>(),
                    Varianter = item["varianter"] != null
                               && item["varianter"].Value<bool>(),
                };

                // Only attributes with a closed value list load their values, one request series
                // per attribute, in order. This call is outside the try above, so a failure here
                // goes to the caller without the stale-snapshot fallback.
                if (!attr.AllowCustom)
                    attr.Values = await GetAllAttributeValuesAsync(
                        _httpClient, categoryId, attributeId);

                result.Add(attr);
            }

            // The cache is written only after every value list has been loaded, so a stored
            // snapshot never holds a partial list.
            await WriteAttributeCacheAsync(categoryId, result);
            lock (_attributeMemoryCache)
                _attributeMemoryCache[categoryId] = result;
            return result;
        }

        /// <summary>
        /// Reads every page of an attribute's values at 1000 per page. The page count comes from
        /// the first response. Each page gets up to three attempts, and any page that still fails
        /// throws, so a partial list is never returned.
        /// </summary>
        private async Task<List<TyAttributeValue>>
            GetAllAttributeValuesAsync(HttpClient client, long categoryId,
                                        long attributeId)
        {
            List<TyAttributeValue> result =
                new List<TyAttributeValue>();
            // totalPages starts at 1 so the do-while runs at least once. Page 0 then replaces it.
            int page = 0, totalPages = 1;

            do
            {
                string url =
                    "https://apigw.trendyol.com/integration/product/categories/"
                    + categoryId + "/attributes/"
                    + attributeId + "/values?page=" + page
                    + "&size=1000";

                string json = null;
                // Retries for a single page. A success breaks out before the delay.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        using (HttpResponseMessage response =
                               await client.GetAsync(url))
                        {
                            string body =
                                await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode)
                            {
                                json = body;
                                break;
                            }
                            int status = (int)response.StatusCode;
                            // Client errors other than 408 and 429 throw at once, and the catch
                            // filter does not take them. Retryable statuses go to the delay. After
                            // the third attempt the loop ends with json still null.
                            if (!(status == 408 || status == 429
                                  || status >= 500))
                            {
                                throw new Exception(
                                    "Özellik değerleri alınamadı. HTTP "
                                    + status + " kategori=" + categoryId
                                    + " ozellik=" + attributeId);
                            }
                        }
                    }
                    catch (Exception networkEx) when (
                        (networkEx is HttpRequestException
                         || networkEx is TaskCanceledException)
                        && attempt < 3)
                    {
                        // Network errors on attempts 1 and 2 are logged and retried. On attempt 3
                        // the filter fails and the exception escapes.
                        AppendLog(
                            "[ÖZELLİK DEĞER RETRY] kategori=" + categoryId
                            + " ozellik=" + attributeId
                            + " sayfa=" + page + " deneme=" + attempt
                            + " / " + networkEx.Message);
                    }
                    // The delay also runs after the last failed attempt. A status that fails every
                    // time waits 600, 1200 and 1800 ms before the throw below.
                    await Task.Delay(attempt * 600);
                }
                if (json == null)
                {
                    throw new Exception(
                        "Özellik değer listesi eksik kaldı; yarım liste "
                        + "önbelleğe yazılmadı. kategori=" + categoryId
                        + " ozellik=" + attributeId
                        + " sayfa=" + page + "/" + totalPages);
                }

                JObject root = JObject.Parse(json);
                // The page count is read only from page 0 and clamped to at least 1. For example,
                // totalPages 3 gives requests for pages 0, 1 and 2, and totalPages 0 gives page 0
                // only.
                if (page == 0 && root["totalPages"] != null)
                    totalPages = Math.Max(1,
                        root["totalPages"].Value<int>());

                JArray content = root["content"] as JArray;
                if (content != null)
                {
                    foreach (JToken c in content)
                    {
                        // Values without a positive id are dropped. Values with an empty text are
                        // kept.
                        long valueId = c["attributeValueId"] == null
                            ? 0 : c["attributeValueId"].Value<long>();
                        string val = SafeString(c["attributeValue"]);
                        if (valueId > 0)
                            result.Add(new TyAttributeValue
                            { Id = valueId, Value = val });
                    }
                }

                page++;
                json = null;
            }
            while (page < totalPages);

            return result;
        }

        /// <summary>
        /// Returns null when there is no row, the timestamp does not parse, the JSON does not
        /// deserialize, or the list is empty. The caller treats all four cases as "no snapshot", so
        /// none of them can serve as a fallback.
        /// </summary>
        private async Task<CachedAttributeSnapshot> ReadAttributeCacheAsync(
            long categoryId)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT raw_json, updated_utc
FROM trendyol_category_attribute_cache
WHERE category_id=@id LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    using (System.Data.Common.DbDataReader rdr =
                        await cmd.ExecuteReaderAsync())
                    {
                        if (!await rdr.ReadAsync()) return null;
                        DateTime updated;
                        // The timestamp is written in round-trip "o" format by
                        // WriteAttributeCacheAsync. AssumeUniversal together with
                        // AdjustToUniversal keeps the parsed value in UTC so the age subtraction
                        // is correct.
                        if (!DateTime.TryParse(
                                SafeString(rdr["updated_utc"]),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal
                                | DateTimeStyles.AssumeUniversal,
                                out updated))
                            return null;
                        List<TyCategoryAttribute> attributes;
                        try
                        {
                            attributes = global::Newtonsoft.Json
                                .JsonConvert.DeserializeObject
                                <List<TyCategoryAttribute>>(
                                    SafeString(rdr["raw_json"]));
                        }
                        catch { return null; }
                        // An empty stored list counts as a miss. A category that really has no
                        // attributes is written as an empty list and then read back as absent.
                        if (attributes == null || attributes.Count == 0)
                            return null;
                        // The age is clamped at 0, so a timestamp in the future gives an age of 0
                        // hours.
                        return new CachedAttributeSnapshot
                        {
                            Attributes = attributes,
                            AgeHours = Math.Max(0,
                                (DateTime.UtcNow - updated).TotalHours)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a category's serialized attribute list, or replaces it, together with the
        /// current UTC time. ON CONFLICT(category_id) needs a unique constraint or key on that
        /// column.
        /// </summary>
        private async Task WriteAttributeCacheAsync(long categoryId,
            List<TyCategoryAttribute> attrs)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_category_attribute_cache(category_id,raw_json,updated_utc)
VALUES(@id,@j,@u)
ON CONFLICT(category_id) DO UPDATE SET raw_json=excluded.raw_json,updated_utc=excluded.updated_utc;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    cmd.Parameters.AddWithValue("@j", JsonConvert.SerializeObject(attrs));
                    cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }


        /// <summary>
        /// Deletes the store's rows, then saves approved listings and then unapproved listings page
        /// by page, and returns the row count. The delete and the page inserts run in separate
        /// transactions. If a fetch throws, the table keeps only the pages saved up to that point.
        /// </summary>
        private async Task<int> SyncTrendyolStoreProductsToDbLowMemoryAsync(TrendyolStoreInfo store)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand clear = new SQLiteCommand(
                    "DELETE FROM trendyol_magaza_urunleri WHERE magaza_id=@m;", conn))
                {
                    clear.Parameters.AddWithValue("@m", store.MagazaId);
                    await clear.ExecuteNonQueryAsync();
                }

                using (HttpClient client = CreateTrendyolApiClient(store))
                {
                    // Approved listings go first. The upsert in SaveStoreSnapshotPageAsync refuses
                    // to overwrite an approved row with a non-approved one, so a barcode found in
                    // both passes stays approved.
                    await FetchStoreProductPagesToDbAsync(client, store, true, conn);
                    // A stop between the passes leaves only the approved rows.
                    if (!_stopRequested)
                        await FetchStoreProductPagesToDbAsync(client, store, false, conn);
                }

                using (SQLiteCommand count = new SQLiteCommand(
                    "SELECT COUNT(*) FROM trendyol_magaza_urunleri WHERE magaza_id=@m;", conn))
                {
                    count.Parameters.AddWithValue("@m", store.MagazaId);
                    // The count is per store after the upserts, so a barcode seen in both passes
                    // is counted once.
                    int total = Convert.ToInt32(await count.ExecuteScalarAsync());
                    AppendLog("[DURUM DB] " + store.MagazaAdi + ": " + total
                              + " Trendyol barkodu SQLite'a kaydedildi; tam mağaza RAM snapshot'ı oluşturulmadı.");
                    return total;
                }
            }
        }

        /// <summary>
        /// Pages through one listing kind using page numbers. It switches to nextPageToken mode
        /// once the next page would go past 10000 items. Each page is saved before the next
        /// request. A stop request is checked only before each request.
        /// </summary>
        private async Task FetchStoreProductPagesToDbAsync(
            HttpClient client,
            TrendyolStoreInfo store,
            bool approved,
            SQLiteConnection conn)
        {
            int page = 0;
            // Approved pages use 100 items and unapproved pages use 1000, which changes where the
            // 10000-item switch happens.
            int size = approved ? 100 : 1000;
            string route = approved ? "approved" : "unapproved";
            string nextPageToken = string.Empty;
            bool tokenMode = false;
            // Holds the tokens already sent, so that a token the server repeats ends the loop.
            HashSet<string> usedTokens = new HashSet<string>(StringComparer.Ordinal);

            while (!_stopRequested)
            {
                string url =
                    "https://apigw.trendyol.com/integration/product/sellers/" +
                    Uri.EscapeDataString(store.MagazaId) + "/products/" + route +
                    "?size=" + size.ToString(CultureInfo.InvariantCulture);
                if (tokenMode)
                    url += "&nextPageToken=" + Uri.EscapeDataString(nextPageToken);
                else
                    url += "&page=" + page.ToString(CultureInfo.InvariantCulture);

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    string result = await response.Content.ReadAsStringAsync();
                    // A non-success status throws on the first try. This path has no retry.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(route + " ürün listesi alınamadı. HTTP "
                            + (int)response.StatusCode + " "
                            + ShortText(PazaryeriHataMetni
                                .Sadelestir(result), 700));
                    }

                    // A blank body is handled as an empty page.
                    JObject root = string.IsNullOrWhiteSpace(result) ? new JObject() : JObject.Parse(result);
                    // Items are taken from "content", or from "items" when "content" is absent.
                    JArray content = root["content"] as JArray ?? root["items"] as JArray ?? new JArray();
                    StoreProductSnapshot pageSnapshot = new StoreProductSnapshot();
                    foreach (JToken item in content)
                        AddMarketplaceStateFromToken(item, approved, pageSnapshot);
                    await SaveStoreSnapshotPageAsync(conn, store.MagazaId, pageSnapshot);

                    int totalPages = ReadIntToken(root["totalPages"]);
                    string responseToken = TokenText(root["nextPageToken"]);
                    // In token mode, paging continues only when the page had items and a new token
                    // came back. In page mode, a positive totalPages decides. Without it, a full
                    // page means more may follow: with size 100, 100 items continues and 60 items
                    // stops.
                    bool hasMore = tokenMode
                        ? content.Count > 0 && !string.IsNullOrWhiteSpace(responseToken)
                        : (totalPages > 0 ? page + 1 < totalPages : content.Count >= size);
                    if (!hasMore) break;

                    if (tokenMode)
                    {
                        // A token that repeats the current one or was already used ends paging, so
                        // the loop cannot cycle.
                        if (string.Equals(responseToken, nextPageToken, StringComparison.Ordinal)
                            || usedTokens.Contains(responseToken))
                            break;
                        // The token just sent is recorded, and the response token becomes the next
                        // request.
                        usedTokens.Add(nextPageToken);
                        nextPageToken = responseToken;
                    }
                    else
                    {
                        int nextPage = page + 1;
                        // The long cast keeps the product from overflowing. With size 100,
                        // nextPage 100 gives 10000, which is not over the limit, so page 100 is
                        // still requested. nextPage 101 gives 10100 and switches to token mode.
                        // With size 1000 the switch comes at nextPage 11.
                        if ((long)nextPage * size > 10000L)
                        {
                            // Without a token there is no way past the limit, so paging stops.
                            if (string.IsNullOrWhiteSpace(responseToken)) break;
                            tokenMode = true;
                            nextPageToken = responseToken;
                        }
                        else
                        {
                            page = nextPage;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges the page's barcode-keyed and stock-code-keyed entries. It groups them
        /// case-insensitively by barcode, or by stock code when the barcode is empty, and keeps an
        /// approved entry where there is one. Each group becomes one row, and the whole page is
        /// written in one transaction.
        /// </summary>
        private async Task SaveStoreSnapshotPageAsync(
            SQLiteConnection conn, string storeId, StoreProductSnapshot pageSnapshot)
        {
            List<MarketplaceProductState> items = pageSnapshot.ByBarcode.Values
                .Concat(pageSnapshot.ByStockCode.Values)
                .Where(x => x != null)
                .GroupBy(x => FirstNonEmpty(x.Barcode, x.StockCode), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.OrderByDescending(v => v.IsApproved ? 1 : 0).First())
                .ToList();
            // An empty page opens no transaction.
            if (items.Count == 0) return;

            // The WHERE on the upsert leaves an existing row alone when it is approved and the
            // incoming one is not. Anything else overwrites it, including approved over
            // non-approved. The update time comes from SQLite's local clock.
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO trendyol_magaza_urunleri
(magaza_id,barkod,stock_code,product_main_id,content_id,status,on_sale,brand_id,category_id,reject_info,guncelleme_tarihi)
VALUES(@m,@b,@s,@p,@c,@st,@on,@brand,@cat,@r,datetime('now','localtime'))
ON CONFLICT(magaza_id,barkod) DO UPDATE SET
    stock_code=excluded.stock_code,
    product_main_id=excluded.product_main_id,
    content_id=excluded.content_id,
    status=excluded.status,
    on_sale=excluded.on_sale,
    brand_id=excluded.brand_id,
    category_id=excluded.category_id,
    reject_info=excluded.reject_info,
    guncelleme_tarihi=excluded.guncelleme_tarihi
WHERE NOT (trendyol_magaza_urunleri.status LIKE 'approved/%'
           AND excluded.status NOT LIKE 'approved/%');",
                conn, tx))
            {
                foreach (MarketplaceProductState value in items)
                {
                    // The same command is reused, and its parameters are cleared and rebuilt for
                    // every row.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@m", storeId);
                    // The stored key uses the same barcode-then-stock-code choice as the grouping
                    // above. That keeps the (magaza_id, barkod) conflict target consistent with
                    // the deduplication.
                    cmd.Parameters.AddWithValue("@b", FirstNonEmpty(value.Barcode, value.StockCode));
                    cmd.Parameters.AddWithValue("@s", value.StockCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@p", value.ProductMainId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@c", value.ContentId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@st", value.Status ?? string.Empty);
                    cmd.Parameters.AddWithValue("@on", value.OnSale ? 1 : 0);
                    // Non-positive brand and category ids are stored as NULL, not 0.
                    cmd.Parameters.AddWithValue("@brand", value.BrandId > 0 ? (object)value.BrandId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@cat", value.CategoryId > 0 ? (object)value.CategoryId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@r", value.RejectInfo ?? string.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }
                // The commit comes after all rows. If an insert throws first, the transaction is
                // disposed uncommitted and the page's rows are rolled back.
                tx.Commit();
            }
        }

        /// <summary>
        /// Reads parent-level fields, using the alternative key names as fallbacks. It then adds
        /// one state per variant, or one for the item itself when it has no variants.
        /// </summary>
        private void AddMarketplaceStateFromToken(JToken item, bool approved, StoreProductSnapshot snapshot)
        {
            if (item == null) return;
            string parentMainId = FirstNonEmpty(TokenText(item["productMainId"]), TokenText(item["productMainIdValue"]));
            long parentBrand = ReadLongToken(item["brandId"]);
            // The top-level brandId wins. The nested brand.id is used only when brandId is missing
            // or not positive. The category is read the same way.
            if (parentBrand <= 0) parentBrand = ReadLongToken(item.SelectToken("brand.id"));
            long parentCategory = ReadLongToken(item["categoryId"]);
            if (parentCategory <= 0) parentCategory = ReadLongToken(item.SelectToken("category.id"));
            // The content id falls back to the item's own "id".
            string parentContentId = FirstNonEmpty(TokenText(item["contentId"]), TokenText(item["id"]));
            string parentStatus = TokenText(item["status"]);
            string parentReject = ExtractRejectInfo(item);

            JArray variants = item["variants"] as JArray;
            // When there are variants, the parent item gets no entry of its own.
            if (variants != null && variants.Count > 0)
            {
                foreach (JToken variant in variants)
                {
                    MarketplaceProductState state = BuildMarketplaceState(
                        variant, approved, parentMainId, parentContentId, parentStatus,
                        parentBrand, parentCategory, parentReject);
                    snapshot.Add(state);
                }
                return;
            }

            MarketplaceProductState productState = BuildMarketplaceState(
                item, approved, parentMainId, parentContentId, parentStatus,
                parentBrand, parentCategory, parentReject);
            snapshot.Add(productState);
        }

        /// <summary>
        /// The variant's own values win over the parent's. Returns null when neither a barcode (or
        /// gtin) nor a stock code (or merchantSku) is present.
        /// </summary>
        private MarketplaceProductState BuildMarketplaceState(
            JToken token,
            bool approved,
            string parentMainId,
            string parentContentId,
            string parentStatus,
            long parentBrand,
            long parentCategory,
            string parentReject)
        {
            string barcode = FirstNonEmpty(TokenText(token["barcode"]), TokenText(token["gtin"]));
            string stockCode = FirstNonEmpty(TokenText(token["stockCode"]), TokenText(token["merchantSku"]));
            if (string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(stockCode))
                return null;

            long brand = ReadLongToken(token["brandId"]);
            if (brand <= 0) brand = parentBrand;
            long category = ReadLongToken(token["categoryId"]);
            if (category <= 0) category = parentCategory;
            bool onSale = ReadBoolToken(token["onSale"]);
            string status;
            // The approved status is "approved/" plus one state. Archived wins over blacklisted,
            // blacklisted over locked, and locked over the sale flag. For example, archived and
            // onSale gives "approved/archived". The upsert's WHERE clause matches on this prefix.
            if (approved)
            {
                string saleState = onSale ? "onSale" : "notOnSale";
                if (ReadBoolToken(token["archived"])) saleState = "archived";
                else if (ReadBoolToken(token["blacklisted"])) saleState = "blacklisted";
                else if (ReadBoolToken(token["locked"])) saleState = "locked";
                status = "approved/" + saleState;
            }
            else
            {
                // The unapproved status is the variant's own, then the parent's, and otherwise
                // "pendingApproval".
                status = FirstNonEmpty(TokenText(token["status"]), parentStatus);
                if (string.IsNullOrWhiteSpace(status)) status = "pendingApproval";
            }
            // Reject reasons on the variant win over the parent's.
            string reject = FirstNonEmpty(ExtractRejectInfo(token), parentReject);

            return new MarketplaceProductState
            {
                Barcode = barcode,
                StockCode = stockCode,
                ProductMainId = FirstNonEmpty(TokenText(token["productMainId"]), parentMainId),
                ContentId = FirstNonEmpty(TokenText(token["contentId"]), parentContentId),
                Status = status,
                OnSale = onSale,
                BrandId = brand,
                CategoryId = category,
                RejectInfo = reject
            };
        }

        /// <summary>
        /// Takes the first of several reject-reason keys that is present. It collects a reason and
        /// a detail from an array of objects or strings, from a single string, or from a single
        /// object. The parts are trimmed, duplicates are dropped ignoring case, and the rest are
        /// joined with " | ". For example,
        /// [{"rejectReason":"A","rejectReasonDetail":"B"},{"reason":"a"}] gives "A | B".
        /// </summary>
        private static string ExtractRejectInfo(JToken token)
        {
            if (token == null) return string.Empty;
            // A key missing from the object yields null, so the chain moves on to the next key
            // name.
            JToken rejectToken = token["rejectReasonDetails"]
                ?? token["rejectReasonDetailsFlat"]
                ?? token["RejectReasonDetailsFlat"]
                ?? token["failureReasons"]
                ?? token["rejectReasons"];
            if (rejectToken == null) return string.Empty;

            List<string> parts = new List<string>();
            if (rejectToken.Type == JTokenType.Array)
            {
                foreach (JToken item in rejectToken.Children())
                {
                    string reason = item.Type == JTokenType.Object
                        ? FirstNonEmpty(
                            TokenText(item["rejectReason"]),
                            TokenText(item["reason"]),
                            TokenText(item["message"]))
                        : item.Type == JTokenType.String ? item.ToString() : string.Empty;
                    string detail = item.Type == JTokenType.Object
                        ? TokenText(item["rejectReasonDetail"])
                        : string.Empty;
                    if (!string.IsNullOrWhiteSpace(reason)) parts.Add(reason.Trim());
                    if (!string.IsNullOrWhiteSpace(detail)) parts.Add(detail.Trim());
                }
            }
            else
            {
                // A non-array token is read as a plain string when it is one. Otherwise it is read
                // through its reason fields, looked up in the same order as for array entries.
                string reason = rejectToken.Type == JTokenType.String
                    ? rejectToken.ToString()
                    : FirstNonEmpty(TokenText(rejectToken["rejectReason"]), TokenText(rejectToken["reason"]), TokenText(rejectToken["message"]));
                string detail = rejectToken.Type == JTokenType.Object
                    ? TokenText(rejectToken["rejectReasonDetail"])
                    : string.Empty;
                if (!string.IsNullOrWhiteSpace(reason)) parts.Add(reason.Trim());
                if (!string.IsNullOrWhiteSpace(detail)) parts.Add(detail.Trim());
            }
            return string.Join(" | ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }
}
