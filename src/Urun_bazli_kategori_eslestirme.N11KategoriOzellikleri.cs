/*
 * Fetches N11 category attributes through three layers (an in-memory dictionary, a SQLite cache
 * table and the N11 HTTP endpoint) and picks the next product that has no N11 category match yet.
 * It also builds the text, image lists and search queries that feed AI-assisted matching.
 * Attribute fetches for one category run under a per-category semaphore, so concurrent callers
 * make at most one lookup at a time, and later waiters reuse what the first one put in memory. The
 * store fallback shuffles the store list and tries each store's app key until one yields
 * attributes. The product queries attach the target database to check for existing N11 matches.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System.Text.Json;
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
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Fisher–Yates shuffle over a copy, so the caller's list keeps its order. For three
        /// stores, i=2 swaps slot 2 with a slot in 0..2, then i=1 swaps slot 1 with slot 0 or 1; a
        /// uniform Next gives each of the six orders equal chance.
        /// </summary>
        private List<N11StoreInfo> ShuffleStores(List<N11StoreInfo> stores)
        {
            var shuffled = new List<N11StoreInfo>(stores);
            // System.Random is not thread-safe, so concurrent shuffles must not call Next on the
            // shared instance at the same time.
            lock (_random) // Thread safety için
            {
                for (int i = shuffled.Count - 1; i > 0; i--)
                {
                    int j = _random.Next(i + 1);
                    var temp = shuffled[i];
                    shuffled[i] = shuffled[j];
                    shuffled[j] = temp;
                }
            }
            return shuffled;
        }

        /// <summary>
        /// Lookup order is RAM, then a DB row younger than seven days, then HTTP, with an older DB
        /// row as a fallback when HTTP fails. ErrorText also tags the source: "RAM_CACHE",
        /// "DB_CACHE" or "STALE_CACHE" on cache hits, the response body or "Boş yanıt" on failure,
        /// and empty on a fresh HTTP success. An empty Attributes list means nothing usable was
        /// found.
        /// </summary>
        private async Task<N11CategoryAttributeFetchResult> GetN11CategoryAttributesAsync(string appKey, long categoryId)
        {
            var result = new N11CategoryAttributeFetchResult { Attributes = new List<N11CategoryAttribute>(), IsInvalidCredential = false, ErrorText = "" };

            // 1. RAM Cache kontrolü (Hızlı Çıkış)
            if (_n11CategoryAttributeMemoryCache.ContainsKey(categoryId))
            {
                // This fast path skips the semaphore and returns the cached list instance itself,
                // so every caller shares one list object.
                result.Attributes = _n11CategoryAttributeMemoryCache[categoryId];
                result.ErrorText = "RAM_CACHE";
                return result;
            }

            // Lock objesini al (yoksa oluştur)
            var catLock = _categoryFetchLocks.GetOrAdd(categoryId, _ => new SemaphoreSlim(1, 1));

            // Eğer aynı kategori için zaten bir istek varsa burada bekler, 
            // istek bitince otomatik olarak RAM cache'ten okuyacak.
            await catLock.WaitAsync().ConfigureAwait(false);

            // Callers that waited on the semaphore re-check RAM here, because the previous holder
            // may have filled it. The finally block releases the semaphore even when parsing or
            // the HTTP call throws, so waiters are never stuck.
            try
            {
                // Kilit açılınca tekrar RAM cache veya DB kontrolü yap
                if (_n11CategoryAttributeMemoryCache.ContainsKey(categoryId))
                {
                    result.Attributes = _n11CategoryAttributeMemoryCache[categoryId];
                    result.ErrorText = "RAM_CACHE";
                    return result;
                }

                string cachedRawJson;
                DateTime? cacheUpdatedUtc;
                // The DB row is read even when stale, because its JSON is still needed for the
                // STALE_CACHE fallback below.
                bool hasCache = TryReadN11CategoryAttributeCache(categoryId, out cachedRawJson, out cacheUpdatedUtc);

                if (hasCache && IsN11CategoryAttributeCacheFresh(cacheUpdatedUtc))
                {
                    result.Attributes = ParseN11CategoryAttributesFromRawJson(categoryId, cachedRawJson);
                    result.ErrorText = "DB_CACHE";
                    // Promoting the DB result into RAM lets later calls for this category skip the
                    // database.
                    _n11CategoryAttributeMemoryCache[categoryId] = result.Attributes;
                    AppendLog("N11 attribute veritabanından okunup RAM'e yüklendi. CategoryId=" + categoryId);
                    return result;
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.n11.com/cdn/category/" + categoryId + "/attribute"))
                {
                    // The key is sent per request rather than on the shared client, so each
                    // store's key applies only to its own call.
                    request.Headers.Add("appkey", appKey);

                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check, so a failed response's text
                        // can be classified and returned.
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            result.IsInvalidCredential = IsInvalidN11Credential(response.StatusCode, json);
                            result.ErrorText = json ?? "";

                            // On an HTTP failure, an expired DB copy is used only if it parses to
                            // at least one attribute. IsInvalidCredential keeps the value computed
                            // above.
                            if (hasCache && !string.IsNullOrWhiteSpace(cachedRawJson))
                            {
                                var staleAttrs = ParseN11CategoryAttributesFromRawJson(categoryId, cachedRawJson);
                                if (staleAttrs != null && staleAttrs.Count > 0)
                                {
                                    result.Attributes = staleAttrs;
                                    result.ErrorText = "STALE_CACHE";
                                    _n11CategoryAttributeMemoryCache[categoryId] = result.Attributes;
                                    AppendLog("N11 yanıt vermedi, eski cache RAM'e yüklendi. CategoryId=" + categoryId);
                                    return result;
                                }
                            }

                            // Failure without a usable stale copy returns an empty list, with the
                            // response body as ErrorText.
                            return result;
                        }

                        if (string.IsNullOrWhiteSpace(json))
                        {
                            result.ErrorText = "Boş yanıt";
                            return result;
                        }

                        var parsedAttrs = ParseN11CategoryAttributesFromRawJson(categoryId, json);
                        result.Attributes = parsedAttrs ?? new List<N11CategoryAttribute>();

                        // Only non-empty results are stored in the DB and in RAM, so an empty
                        // reply is requested again on the next call.
                        if (result.Attributes.Count > 0)
                        {
                            SaveN11CategoryAttributeCache(categoryId, json);
                            _n11CategoryAttributeMemoryCache[categoryId] = result.Attributes;
                            AppendLog("N11 attribute cache güncellendi ve RAM'e yüklendi. CategoryId=" + categoryId);
                        }

                        return result;
                    }
                }
            }
            finally
            {
                // İş bitince kilidi aç
                catLock.Release();
            }
        }

        /// <summary>
        /// Returns true only when a row exists and raw_json is not blank. updatedUtc stays null
        /// when the timestamp is missing or unparseable, and the freshness check treats that as
        /// stale. A missing database file gives false without opening a connection.
        /// </summary>
        private bool TryReadN11CategoryAttributeCache(long categoryId, out string rawJson, out DateTime? updatedUtc)
        {
            rawJson = null;
            updatedUtc = null;

            if (!File.Exists(_n11DbPath))
            {
                return false;
            }

            // WAL journaling plus a 15000 ms busy timeout lets concurrent readers and writers wait
            // up to 15 seconds for a lock instead of failing at once.
            using (var conn = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
SELECT raw_json, updated_utc
FROM n11_category_attribute_cache
WHERE category_id = @category_id
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@category_id", categoryId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return false;
                        }

                        rawJson = reader["raw_json"] != DBNull.Value ? reader["raw_json"].ToString() : null;
                        var updatedText = reader["updated_utc"] != DBNull.Value ? reader["updated_utc"].ToString() : null;

                        DateTime parsed;
                        // A timestamp without an offset is read as UTC, and the result is
                        // normalised to UTC. The "o" strings written by the save method round-trip
                        // through this parse.
                        if (!string.IsNullOrWhiteSpace(updatedText) &&
                            DateTime.TryParse(updatedText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                        {
                            updatedUtc = parsed;
                        }

                        return !string.IsNullOrWhiteSpace(rawJson);
                    }
                }
            }
        }

        /// <summary>
        /// Fresh means updated within the last seven days. A row saved two days ago is served from
        /// the DB, while one saved eight days ago triggers an HTTP fetch.
        /// </summary>
        private bool IsN11CategoryAttributeCacheFresh(DateTime? updatedUtc)
        {
            if (!updatedUtc.HasValue)
            {
                return false;
            }

            return updatedUtc.Value >= DateTime.UtcNow.AddDays(-7);
        }

        /// <summary>
        /// Upsert keyed on category_id, which replaces both the JSON and the timestamp. SQLite's ON
        /// CONFLICT(category_id) needs a unique index or primary key on that column.
        /// </summary>
        private void SaveN11CategoryAttributeCache(long categoryId, string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return;
            }

            using (var conn = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
INSERT INTO n11_category_attribute_cache (category_id, raw_json, updated_utc)
VALUES (@category_id, @raw_json, @updated_utc)
ON CONFLICT(category_id)
DO UPDATE SET
    raw_json = excluded.raw_json,
    updated_utc = excluded.updated_utc;", conn))
                {
                    cmd.Parameters.AddWithValue("@category_id", categoryId);
                    cmd.Parameters.AddWithValue("@raw_json", rawJson);
                    // Round-trip ISO 8601 text in UTC, which the read method parses back.
                    cmd.Parameters.AddWithValue("@updated_utc", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Blank input gives an empty list. JObject.Parse throws on malformed JSON, and the
        /// exception propagates to the caller. Missing numeric fields become 0, missing flags
        /// become false, and text goes through SafeString.
        /// </summary>
        private List<N11CategoryAttribute> ParseN11CategoryAttributesFromRawJson(long categoryId, string rawJson)
        {
            var result = new List<N11CategoryAttribute>();

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return result;
            }

            // The JSON root must be an object; if it has no categoryAttributes array, the result
            // is empty.
            var root = JObject.Parse(rawJson);
            var attrs = root["categoryAttributes"] as JArray;

            if (attrs != null)
            {
                foreach (var item in attrs)
                {
                    var attr = new N11CategoryAttribute
                    {
                        CategoryId = categoryId,
                        AttributeId = item["attributeId"] != null ? item["attributeId"].Value<long>() : 0,
                        AttributeName = SafeString(item["attributeName"]),
                        IsMandatory = item["isMandatory"] != null && item["isMandatory"].Value<bool>(),
                        IsVariant = item["isVariant"] != null && item["isVariant"].Value<bool>(),
                        IsSlicer = item["isSlicer"] != null && item["isSlicer"].Value<bool>(),
                        IsCustomValue = item["isCustomValue"] != null && item["isCustomValue"].Value<bool>(),
                        AttributeOrder = item["attributeOrder"] != null ? item["attributeOrder"].Value<int>() : 0,
                        Values = new List<N11AttributeValue>()
                    };

                    var values = item["attributeValues"] as JArray;
                    if (values != null)
                    {
                        foreach (var v in values)
                        {
                            attr.Values.Add(new N11AttributeValue
                            {
                                Id = v["id"] != null ? v["id"].Value<long>() : 0,
                                Value = SafeString(v["value"])
                            });
                        }
                    }

                    result.Add(attr);
                }
            }

            // Ordering by a bool descending puts mandatory attributes first. LINQ ordering is
            // stable, so each group keeps the order N11 sent.
            return result
                .OrderByDescending(x => x.IsMandatory)
                .ToList();
        }

        /// <summary>
        /// Returns the first store whose key yields attributes, or Store null with an empty list
        /// when none does. Each attempt goes through the same cache, so a cached category returns
        /// on the first store tried, whatever its key.
        /// </summary>
        private async Task<StoreAttributeFetchResult> TryGetN11CategoryAttributesWithStoreFallbackAsync(
    List<N11StoreInfo> stores,
    long categoryId)
        {
            // A null or empty store list returns the same empty result as "all stores failed", but
            // without logging.
            if (stores == null || stores.Count == 0)
            {
                return new StoreAttributeFetchResult
                {
                    Store = null,
                    Attributes = new List<N11CategoryAttribute>()
                };
            }

            var randomized = ShuffleStores(stores);

            foreach (var store in randomized)
            {
                AppendLog("N11 sorgusu denenen mağaza: " + store.MagazaDisplay);

                var fetchResult = await GetN11CategoryAttributesAsync(store.AppKey, categoryId);

                // Success is judged only by a non-empty attribute list, so a stale-cache fallback
                // counts as success too.
                if (fetchResult.Attributes != null && fetchResult.Attributes.Count > 0)
                {
                    return new StoreAttributeFetchResult
                    {
                        Store = store,
                        Attributes = fetchResult.Attributes
                    };
                }

                // Invalid credentials only change the log line; in either case the loop moves on
                // to the next store.
                if (fetchResult.IsInvalidCredential)
                {
                    AppendLog("Geçersiz N11 API bilgisi, sonraki mağaza denenecek: " + store.MagazaDisplay);
                    continue;
                }

                AppendLog("Mağazadan attribute alınamadı: " + store.MagazaDisplay + (string.IsNullOrWhiteSpace(fetchResult.ErrorText) ? "" : " | " + fetchResult.ErrorText));
            }

            // Only the final log message depends on the store count; the returned value is the
            // same empty result.
            if (stores.Count == 1)
            {
                AppendLog("Tek mağaza vardı, geçerli N11 yanıtı alınamadı.");
            }
            else
            {
                AppendLog("Tüm mağazalar denendi, geçerli N11 attribute yanıtı alınamadı.");
            }

            return new StoreAttributeFetchResult
            {
                Store = null,
                Attributes = new List<N11CategoryAttribute>()
            };
        }

        /// <summary>
        /// 401 and 403 always count as invalid credentials. Otherwise the trimmed, lower-cased body
        /// is searched for key phrases. Because &amp;&amp; binds tighter than ||, "geçersiz" and
        /// "app" must both appear to match that clause. A blank body can only match through the
        /// status codes.
        /// </summary>
        private bool IsInvalidN11Credential(HttpStatusCode statusCode, string body)
        {
            string b = string.IsNullOrWhiteSpace(body) ? string.Empty : body.Trim().ToLowerInvariant();

            if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden)
            {
                return true;
            }

            if (b.Contains("invalid_api_key") ||
                b.Contains("invalid api key") ||
                (b.Contains("appkey") && b.Contains("invalid")) ||
                b.Contains("geçersiz") && b.Contains("app") ||
                b.Contains("yetkisiz"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the product with the lowest urun_id that has no N11 row in the target database
        /// for the same supplier and product code. Returns null when the source database file is
        /// missing or every product already has a match.
        /// </summary>
        private async Task<ProductRecord> GetNextUnprocessedProductAsync()
        {
            if (!File.Exists(_openCartDbPath))
            {
                return null;
            }

            using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();

                // ATTACH exposes the target database's tables as targetdb.* on this connection, so
                // the NOT EXISTS subquery can join across the two files.
                using (var attachCmd = new SQLiteCommand("ATTACH DATABASE @targetDb AS targetdb;", conn))
                {
                    attachCmd.Parameters.AddWithValue("@targetDb", _targetDbPath);
                    await attachCmd.ExecuteNonQueryAsync();
                }

                string sql = @"
SELECT u.* FROM urun_tablosu u
WHERE NOT EXISTS (
    SELECT 1
    FROM targetdb.urun_bazli_kategori_eslestirme t
    WHERE t.platform = 'N11'
      AND t.tedarikci = u.kaynak_adi
      AND t.urun_kodu = u.urun_kodu
)
ORDER BY u.urun_id ASC
LIMIT 1;";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    if (!await reader.ReadAsync())
                    {
                        return null;
                    }

                    return new ProductRecord
                    {
                        UrunId = ToInt(reader["urun_id"]),
                        KaynakAdi = ToStr(reader["kaynak_adi"]),
                        UrunKodu = ToStr(reader["urun_kodu"]),
                        KdvOrani = ToStr(reader["kdv_orani"]),
                        UrunAdi = ToStr(reader["urun_adi"]),
                        Aciklama = ToStr(reader["aciklama"]),
                        KategoriYolu = ToStr(reader["kategori_yolu"]),
                        Fiyat = ToStr(reader["fiyat"]),
                        Stok = ToStr(reader["stok"]),
                        Resim1 = ToStr(reader["resim_1"]),
                        Resim2 = ToStr(reader["resim_2"]),
                        Resim3 = ToStr(reader["resim_3"]),
                        Resim4 = ToStr(reader["resim_4"]),
                        Marka = ToStr(reader["marka"]),
                        Renk = ToStr(reader["renk"]),
                        Beden = ToStr(reader["beden"]),
                        En = ToStr(reader["en"]),
                        Boy = ToStr(reader["boy"]),
                        Yukseklik = ToStr(reader["yukseklik"])
                    };
                }
            }
        }

        /// <summary>
        /// Narrows the search to one supplier (trimmed, case-insensitive under SQLite NOCASE, which
        /// folds ASCII letters only). It keeps only products with positive stock on the product or
        /// on any variant, and skips codes in islemdekiUrunler. Returns null on a missing database,
        /// a blank supplier or no candidate.
        /// </summary>
        private async Task<ProductRecord> GetNextUnprocessedProductAsync(string selectedSupplier, HashSet<string> islemdekiUrunler)
        {
            if (!File.Exists(_openCartDbPath) || string.IsNullOrWhiteSpace(selectedSupplier))
                return null;

            using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();

                using (var attachCmd = new SQLiteCommand("ATTACH DATABASE @targetDb AS targetdb;", conn))
                {
                    attachCmd.Parameters.AddWithValue("@targetDb", _targetDbPath);
                    await attachCmd.ExecuteNonQueryAsync();
                }

                // Each excluded code gets its own named parameter, bound in the loop below. For
                // two codes the filter becomes "AND u.urun_kodu NOT IN (@lock0,@lock1)", so code
                // values never enter the SQL text.
                string lockFilter = "";
                var lockedCodes = new List<string>();
                if (islemdekiUrunler != null && islemdekiUrunler.Count > 0)
                {
                    lockedCodes = islemdekiUrunler.ToList();
                    var lockParams = lockedCodes.Select((c, i) => "@lock" + i);
                    lockFilter = " AND u.urun_kodu NOT IN (" + string.Join(",", lockParams) + ") ";
                }

                // Stock text is trimmed, and blank or NULL becomes '0' before the cast to REAL.
                // SQLite casts non-numeric text to 0. So a stok of ' ' counts as 0 and the product
                // is kept only if some variant has stock above zero.
                string sql =
@"
SELECT u.*
FROM urun_tablosu u
WHERE TRIM(u.kaynak_adi) = @tedarikci COLLATE NOCASE
  AND
  (
      CAST(COALESCE(NULLIF(TRIM(u.stok), ''), '0') AS REAL) > 0
      OR EXISTS
      (
          SELECT 1
          FROM urun_varyantlari uv
          WHERE TRIM(uv.kaynak_adi) = TRIM(u.kaynak_adi)
            AND TRIM(uv.urun_kodu) = TRIM(u.urun_kodu)
            AND CAST(COALESCE(NULLIF(TRIM(uv.varyant_stok), ''), '0') AS REAL) > 0
      )
  )
  AND NOT EXISTS
  (
      SELECT 1
      FROM targetdb.urun_bazli_kategori_eslestirme t
      WHERE t.platform = 'N11'
        AND t.tedarikci = u.kaynak_adi
        AND t.urun_kodu = u.urun_kodu
  ) " + lockFilter + @"
ORDER BY u.urun_id ASC
LIMIT 1;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    // Trimmed to match the TRIM applied to the column.
                    cmd.Parameters.AddWithValue("@tedarikci", selectedSupplier.Trim());
                    for (int i = 0; i < lockedCodes.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@lock" + i, lockedCodes[i]);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (!await reader.ReadAsync())
                            return null;

                        return new ProductRecord
                        {
                            UrunId = ToInt(reader["urun_id"]),
                            KaynakAdi = ToStr(reader["kaynak_adi"]),
                            UrunKodu = ToStr(reader["urun_kodu"]),
                            KdvOrani = ToStr(reader["kdv_orani"]),
                            UrunAdi = ToStr(reader["urun_adi"]),
                            Aciklama = ToStr(reader["aciklama"]),
                            KategoriYolu = ToStr(reader["kategori_yolu"]),
                            Fiyat = ToStr(reader["fiyat"]),
                            Stok = ToStr(reader["stok"]),
                            Resim1 = ToStr(reader["resim_1"]),
                            Resim2 = ToStr(reader["resim_2"]),
                            Resim3 = ToStr(reader["resim_3"]),
                            Resim4 = ToStr(reader["resim_4"]),
                            Marka = ToStr(reader["marka"]),
                            Renk = ToStr(reader["renk"]),
                            Beden = ToStr(reader["beden"]),
                            En = ToStr(reader["en"]),
                            Boy = ToStr(reader["boy"]),
                            Yukseklik = ToStr(reader["yukseklik"])
                        };
                    }
                }
            }
        }


        /// <summary>
        /// Builds labelled lines for the AI text prompt through AppendLineIfHasValue, in a fixed
        /// order. The cleaned description is passed through LimitText with 1200 as the limit, and
        /// the brand comes from GetEffectiveBrand rather than the raw Marka field.
        /// </summary>
        private string BuildAiProductText(ProductRecord p)
        {
            StringBuilder sb = new StringBuilder();
            AppendLineIfHasValue(sb, "TEDARİKÇİ", p.KaynakAdi);
            AppendLineIfHasValue(sb, "ÜRÜN KODU", p.UrunKodu);
            AppendLineIfHasValue(sb, "ÜRÜN ADI", CleanText(p.UrunAdi));
            AppendLineIfHasValue(sb, "MARKA", CleanText(GetEffectiveBrand(p)));
            AppendLineIfHasValue(sb, "KAYNAK KATEGORİ", CleanText(p.KategoriYolu));
            AppendLineIfHasValue(sb, "AÇIKLAMA", LimitText(CleanDescriptionForAi(p.Aciklama), 1200));
            AppendLineIfHasValue(sb, "RENK", CleanText(p.Renk));
            AppendLineIfHasValue(sb, "BEDEN", CleanText(p.Beden));
            AppendLineIfHasValue(sb, "ÖLÇÜLER", BuildOlcuText(p));
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Prompt for the vision model, asking for JSON with five keys and showing a sample object.
        /// The description limit here is 700, and the name, brand and description lines are added
        /// even when their values are empty.
        /// </summary>
        private string BuildVisionPrompt(ProductRecord p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Bu ürün için N11 kategori seçimine yardımcı olacak kısa JSON üret. Renk adlarını Türkçe yaz.");
            sb.AppendLine("- RootFamily: ürünün en üst ailesi");
            sb.AppendLine("- ProductType: ürün tipi");
            sb.AppendLine("- Material: ana malzeme");          
            sb.AppendLine("- DominantColor: baskın renk");
            sb.AppendLine("- DetectedColors: görülen renkler array");
            sb.AppendLine();
            sb.AppendLine("Ürün Adı: " + CleanText(p.UrunAdi));
            sb.AppendLine("Marka: " + CleanText(GetEffectiveBrand(p)));
            sb.AppendLine("Açıklama: " + LimitText(CleanDescriptionForAi(p.Aciklama), 700));
            sb.AppendLine();
            sb.AppendLine("Sadece şu formatta JSON dön: {\"RootFamily\":\"Ev Dekorasyon\", \"ProductType\":\"Tablo\", \"Material\":\"Ahşap\", \"DominantColor\":\"Siyah\", \"DetectedColors\":[\"Siyah\"]}");
            return sb.ToString();
        }

        /// <summary>
        /// Collects up to four image URLs in Resim1 to Resim4 order; duplicates and non-HTTP values
        /// are dropped by AddVisionImage.
        /// </summary>
        private List<string> GetVisionImages(ProductRecord p)
        {
            List<string> output = new List<string>();
            AddVisionImage(output, p.Resim1);
            AddVisionImage(output, p.Resim2);
            AddVisionImage(output, p.Resim3);
            AddVisionImage(output, p.Resim4);
            return output;
        }

        private void AddVisionImage(List<string> list, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                return;
            }

            string trimmed = url.Trim();
            if (!list.Contains(trimmed))
            {
                list.Add(trimmed);
            }
        }

        /// <summary>
        /// A null hint yields the literal "Boş". Only product type, material and dominant colour
        /// are written; RootFamily, DetectedColors and UsageType are left out.
        /// </summary>
        private string BuildVisionHintText(VisionHint hint)
        {
            if (hint == null) return "Boş";

            StringBuilder sb = new StringBuilder();
            // Sadece bu 3 alan AI'a eklenecek
            sb.AppendLine("Ürün Tipi: " + hint.ProductType);
            sb.AppendLine("Materyal: " + hint.Material);
            sb.AppendLine("Baskın Renk: " + hint.DominantColor);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Query parts are appended through AppendInlineIfHasValue in priority order: name, source
        /// category path, brand, and the description passed through LimitText with 180. Hint fields
        /// come last, including UsageType, which the hint text leaves out.
        /// </summary>
        private string BuildCategoryQuery(ProductRecord p, VisionHint hint)
        {
            StringBuilder sb = new StringBuilder();

            // 1. ÖNCELİK: Ürünün kendi adı
            AppendInlineIfHasValue(sb, CleanText(p.UrunAdi));

            // 2. ÖNCELİK: Kaynak kategoriler (Girdiğimiz ürünün önceden bağlı olduğu)
            AppendInlineIfHasValue(sb, CleanText(p.KategoriYolu));

            // 3. ÖNCELİK: Marka
            AppendInlineIfHasValue(sb, CleanText(GetEffectiveBrand(p)));

            string limitedDescription = LimitText(CleanDescriptionForAi(p.Aciklama), 180);
            AppendInlineIfHasValue(sb, limitedDescription);

            // 4. ÖNCELİK: AI sonuçları
            if (hint != null)
            {
                AppendInlineIfHasValue(sb, CleanText(hint.ProductType));
                AppendInlineIfHasValue(sb, CleanText(hint.UsageType));
                AppendInlineIfHasValue(sb, CleanText(hint.Material));
                AppendInlineIfHasValue(sb, CleanText(hint.DominantColor));
            }

            return sb.ToString().Trim();
        }
    }
}
