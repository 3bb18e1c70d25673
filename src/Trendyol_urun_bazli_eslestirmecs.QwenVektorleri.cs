/*
 * Builds and caches the Trendyol leaf-category catalog, turns each category path into a Qwen
 * embedding stored in SQLite, and loads those vectors into RAM for matching against products.
 * EnsureQwenCategoryVectorsAsync drives the flow: it first calls EnsureCategoryCatalogCachedAsync
 * to fill _categoryCatalogCache from disk or the API. It then embeds only categories whose text
 * hash changed, through GetQwenEmbeddingsAsync, and finally publishes _qwenCategoryVectorCache.
 * Product-side text builders, byte/vector conversion, cosine similarity and a fuzzy
 * source-category score support comparing a product against those cached category vectors. Both
 * caches are shared state, guarded by locks and a build gate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;



namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : System.Windows.Forms.Form
    {
      
        #region Qwen embedding kategori adayı üretimi

        /// <summary>
        /// Fills _categoryCatalogCache with leaf categories keyed by id. A disk copy is used if one
        /// exists and is no older than 168 hours (7 days); otherwise the tree is downloaded from
        /// the Trendyol API. If a store lookup, request, parse or tree check fails,
        /// UseStaleCategoryCatalog may accept an older disk copy instead; when it returns false the
        /// method throws.
        /// </summary>
        private async Task EnsureCategoryCatalogCachedAsync()
        {
            // Fast path without taking the lock; once the cache is non-empty this method never
            // replaces it.
            if (_categoryCatalogCache != null && _categoryCatalogCache.Count > 0)
            {
                return;
            }

            CachedCategoryCatalog diskCache = await ReadCategoryCatalogCacheAsync();
            // Example: AgeHours 100 uses the disk copy, while AgeHours 200 falls through to an API
            // refresh with the old copy kept as a fallback.
            if (diskCache != null && diskCache.AgeHours <= 168.0)
            {
                lock (_categoryCatalogLock)
                {
                    // Checked again under the lock so that a concurrent caller which already
                    // filled the cache keeps its data.
                    if (_categoryCatalogCache == null || _categoryCatalogCache.Count == 0)
                    {
                        _categoryCatalogCache = diskCache.Items;
                    }
                }
                // Age is shown in days to one decimal, e.g. 100 hours is logged as 4.2.
                AppendLog("Trendyol yaprak kategori listesi hazır: " + diskCache.Items.Count.ToString() + " (yerel kayıt, " + Math.Round(diskCache.AgeHours / 24.0, 1).ToString() + " günlük)");
                return;
            }

            // Takes the first store whose id, key and secret are all non-blank; a null _storeCache
            // is treated the same as finding no such store.
            TrendyolStoreInfo store = _storeCache == null
                ? null
                : _storeCache.FirstOrDefault(
                    delegate (TrendyolStoreInfo x)
                    {
                        return x != null &&
                               !string.IsNullOrWhiteSpace(x.MagazaId) &&
                               !string.IsNullOrWhiteSpace(x.ApiKey) &&
                               !string.IsNullOrWhiteSpace(x.ApiSecretKey);
                    });

            if (store == null)
            {
                // Without credentials, a disk copy of any age is still offered as a fallback
                // before giving up.
                if (UseStaleCategoryCatalog(diskCache, "kullanılabilir mağaza bilgisi bulunamadı"))
                {
                    return;
                }

                throw new Exception("Trendyol kategori listesini almak için kullanılabilir mağaza bilgisi bulunamadı.");
            }

            AppendLog(diskCache == null
                ? "Güncel Trendyol kategori ağacı API'den alınıyor..."
                : "Kategori listesi " + Math.Round(diskCache.AgeHours / 24.0, 1).ToString() + " günlük, API'den yenileniyor...");

            string raw;
            try
            {
                using (HttpClient client = CreateTrendyolApiClient(store))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://apigw.trendyol.com/integration/product/product-categories"))
                {
                    // Asks for Turkish category names.
                    request.Headers.TryAddWithoutValidation("Accept-Language", "tr-TR,tr;q=0.9");

                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        // The body is read before the status check so the error message can carry
                        // up to 500 cleaned characters of the server's reply.
                        raw = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception(
                                "Trendyol kategori listesi alınamadı. HTTP " +
                                ((int)response.StatusCode).ToString() + " - " +
                                CleanAiText(raw, 500));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Client creation, transport errors and the non-success status exception thrown
                // above all end up here; `throw;` rethrows with the original stack when no stale
                // copy is accepted.
                if (UseStaleCategoryCatalog(diskCache, ex.Message))
                {
                    return;
                }

                throw;
            }

            JToken root;
            try
            {
                root = JToken.Parse(raw);
            }
            catch (Exception ex)
            {
                if (UseStaleCategoryCatalog(diskCache, "geçersiz JSON: " + ex.Message))
                {
                    return;
                }

                throw new Exception("Trendyol kategori listesi geçersiz JSON döndürdü: " + ex.Message);
            }

            Dictionary<long, CategoryCatalogItem> result = new Dictionary<long, CategoryCatalogItem>();

            // Three response shapes are accepted: a top-level array, an object holding a
            // "categories" array, or a single object with id and name treated as a one-item list.
            // Any other object becomes an empty list; a root that is neither array nor object
            // leaves categories null. Both cases are rejected just below.
            JArray categories = root as JArray;
            if (categories == null)
            {
                JObject obj = root as JObject;
                if (obj != null)
                {
                    categories = obj["categories"] as JArray;
                    if (categories == null)
                    {
                        categories = new JArray();
                        if (obj["id"] != null && obj["name"] != null)
                        {
                            categories.Add(obj);
                        }
                    }
                }
            }

            if (categories == null || categories.Count == 0)
            {
                if (UseStaleCategoryCatalog(diskCache, "API boş kategori ağacı döndürdü"))
                {
                    return;
                }

                throw new Exception("Trendyol kategori ağacında kategori bulunamadı.");
            }

            // Each top-level node is walked twice: once to collect leaves with their full paths
            // into result, once to collect the node tree that is later saved to disk.
            List<TrendyolCategoryNode> categoryTree = new List<TrendyolCategoryNode>();
            foreach (JToken node in categories)
            {
                AddTrendyolLeafCategories(node, string.Empty, result);
                CollectTrendyolCategoryNodes(node, 0, categoryTree);
            }

            if (result.Count == 0)
            {
                if (UseStaleCategoryCatalog(diskCache, "API ağacında yaprak kategori yok"))
                {
                    return;
                }

                throw new Exception("Trendyol API kategori ağacında kullanılabilir en alt kategori bulunamadı.");
            }

            // Same double check as the disk path; if another caller filled the cache meanwhile,
            // this result is dropped, but the tree is still saved below.
            lock (_categoryCatalogLock)
            {
                if (_categoryCatalogCache == null || _categoryCatalogCache.Count == 0)
                {
                    _categoryCatalogCache = result;
                }
            }

            AppendLog("Güncel Trendyol yaprak kategori listesi hazır: " + _categoryCatalogCache.Count.ToString() + " (API'den yenilendi)");
            // Only the API path saves; the disk-cache and stale-fallback paths return before
            // reaching this.
            await SaveCategoryCatalogAsync(categoryTree);
        }

        /// <summary>
        /// Depth-first walk that adds only childless nodes, keyed by id, with the names of their
        /// ancestors joined by " &gt; ". Example: Giyim containing Kadın containing Elbise adds
        /// Elbise's id with "Giyim &gt; Kadın &gt; Elbise". A node that is not an object, has id
        /// &lt;= 0 or has a blank name is skipped together with its whole subtree. A repeated id
        /// overwrites the earlier entry.
        /// </summary>
        private static void AddTrendyolLeafCategories(
            JToken node,
            string parentPath,
            Dictionary<long, CategoryCatalogItem> target)
        {
            JObject obj = node as JObject;
            if (obj == null || target == null)
            {
                return;
            }

            long id = ReadLongToken(obj["id"]);
            string name = SafeString(obj["name"]).Trim();

            if (id <= 0 || name.Length == 0)
            {
                return;
            }

            string fullPath = string.IsNullOrWhiteSpace(parentPath)
                ? name
                : parentPath + " > " + name;

            // Both spellings are accepted, and "subCategories" wins when both are present.
            JArray children = obj["subCategories"] as JArray;
            if (children == null)
            {
                children = obj["subcategories"] as JArray;
            }

            // An empty children array counts as a leaf.
            if (children != null && children.Count > 0)
            {
                foreach (JToken child in children)
                {
                    AddTrendyolLeafCategories(child, fullPath, target);
                }
                return;
            }

            target[id] = new CategoryCatalogItem()
            {
                FullPath = fullPath
            };
        }

        /// <summary>
        /// The returned text is also hashed in EnsureQwenCategoryVectorsAsync, so changing this
        /// wording, or the EnrichCategoryEmbeddingText flag, changes every hash and causes all
        /// categories to be re-embedded.
        /// </summary>
        private static string BuildQwenCategoryEmbeddingText(string fullPath)
        {
            if (TrendyolMatchTuning.EnrichCategoryEmbeddingText)
            {
                return BuildEnrichedCategoryEmbeddingText(fullPath);
            }

            string path = CleanAiText(fullPath, 800);
            string leaf = path;
            int idx = path.LastIndexOf(" > ", StringComparison.Ordinal);
            // The leaf is the text after the last " > ", e.g. "Giyim > Kadın > Elbise" gives
            // "Elbise"; the idx + 3 check keeps the whole path when nothing follows the separator.
            if (idx >= 0 && idx + 3 < path.Length)
            {
                leaf = path.Substring(idx + 3).Trim();
            }

            return
                "Trendyol'da satılan fiziksel ürün kategorisi. " +
                "Kategori yolu: " + path + ". " +
                "Ürün türü: " + leaf + ".";
        }

        /// <summary>
        /// Builds labelled lines describing a product for embedding, or delegates to the distilled
        /// variant when the tuning flag is set. Name and description lines are always written, with
        /// empty text for a null product. Category, colour, size and web evidence lines appear only
        /// when present. Trimming at the end drops the trailing newline.
        /// </summary>
        private static string BuildQwenProductEmbeddingText(ProductRecord product)
        {
            if (TrendyolMatchTuning.DistillProductEmbeddingText)
            {
                return BuildDistilledProductEmbeddingText(product);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ürün adı: " + CleanAiText(product == null ? string.Empty : product.UrunAdi, 500));

            if (IsSourceCategoryTrustworthyForProduct(product))
            {
                // The cap here is twice SourceCategoryEvidenceDescriptionLength plus 100, looser
                // than the distilled variant's single length.
                sb.AppendLine("Kaynak kategori: " + CleanAiText(product.KategoriYolu, SourceCategoryEvidenceDescriptionLength * 2 + 100));
            }

            sb.AppendLine("Ürün açıklaması: " + CleanAiText(product == null ? string.Empty : product.Aciklama, 3000));

            if (product != null && !string.IsNullOrWhiteSpace(product.Renk))
            {
                sb.AppendLine("Kaynak renk: " + CleanAiText(product.Renk, 150));
            }

            if (product != null && !string.IsNullOrWhiteSpace(product.Beden))
            {
                sb.AppendLine("Kaynak beden: " + CleanAiText(product.Beden, 150));
            }

            if (product != null && !string.IsNullOrWhiteSpace(product.WebEvidence))
            {
                sb.AppendLine("Doğrulanmış web kanıtı: " + CleanAiText(product.WebEvidence, 3000));
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Shorter product text: a null product yields an empty string. Name and category are
        /// capped at SourceCategoryEvidenceDescriptionLength, and colour and size at 80.
        /// Description and web evidence pass through StripDescriptionBoilerplate with
        /// ProductTechnicalLineMaxLength, and their lines are left out entirely when nothing
        /// remains.
        /// </summary>
        private static string BuildDistilledProductEmbeddingText(ProductRecord product)
        {
            if (product == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ürün adı: " + CleanAiText(product.UrunAdi, SourceCategoryEvidenceDescriptionLength));

            if (IsSourceCategoryTrustworthyForProduct(product))
            {
                sb.AppendLine("Kaynak kategori: " + CleanAiText(product.KategoriYolu, SourceCategoryEvidenceDescriptionLength));
            }

            string technicalDescription = StripDescriptionBoilerplate(
                product.Aciklama,
                ProductTechnicalLineMaxLength);

            if (technicalDescription.Length > 0)
            {
                sb.AppendLine("Ürün açıklaması: " + technicalDescription);
            }

            if (!string.IsNullOrWhiteSpace(product.Renk))
            {
                sb.AppendLine("Kaynak renk: " + CleanAiText(product.Renk, 80));
            }

            if (!string.IsNullOrWhiteSpace(product.Beden))
            {
                sb.AppendLine("Kaynak beden: " + CleanAiText(product.Beden, 80));
            }

            string webEvidence = StripDescriptionBoilerplate(
                product.WebEvidence,
                ProductTechnicalLineMaxLength);

            if (webEvidence.Length > 0)
            {
                sb.AppendLine("Doğrulanmış web kanıtı: " + webEvidence);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Raw memory copy of the floats, 4 bytes each, in the machine's byte order; e.g. 768
        /// floats become 3072 bytes. Null or empty input gives null.
        /// </summary>
        private static byte[] VectorToBytes(float[] vector)
        {
            if (vector == null || vector.Length == 0)
            {
                return null;
            }

            byte[] bytes = new byte[vector.Length * 4];
            Buffer.BlockCopy(vector, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Inverse of VectorToBytes; a non-byte[] value such as a database null, an empty array or
        /// a length not divisible by 4 yields null, so the caller can fall back to the JSON column.
        /// </summary>
        private static float[] BytesToVector(object value)
        {
            byte[] bytes = value as byte[];
            if (bytes == null || bytes.Length == 0 || bytes.Length % 4 != 0)
            {
                return null;
            }

            float[] vector = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, vector, 0, bytes.Length);
            return vector;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters; null is hashed as the
        /// empty string. Used to detect whether a category's embedding text changed since its
        /// vector was stored.
        /// </summary>
        private static string ComputeQwenEmbeddingSourceHash(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Embeds all texts in one request and returns one float array per text, in the order the
        /// response lists them. An empty or null list returns an empty result without calling the
        /// server. The reply must name the same model, ignoring case, or the call throws, because
        /// category and product vectors are only comparable from one model.
        /// </summary>
        private async Task<List<float[]>> GetQwenEmbeddingsAsync(IList<string> texts, string referenceCode)
        {
            List<float[]> result = new List<float[]>();

            if (texts == null || texts.Count == 0)
            {
                return result;
            }

            JArray input = new JArray();
            foreach (string text in texts)
            {
                // Null entries are sent as empty strings so positions stay aligned with the
                // caller's list.
                input.Add(text ?? string.Empty);
            }

            JObject request = new JObject
            {
                { "model", QwenEmbeddingModel },
                { "input", input }
            };

            JObject response = await CallQwenWithTransientRetryAsync(
                "embeddings",
                "TY_LOCAL_EMBEDDING",
                request,
                referenceCode ?? string.Empty,
                "Yerel Qwen embedding");
            string returnedModel = SafeString(response["model"]);
            if (!string.Equals(returnedModel, QwenEmbeddingModel, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Embedding model uyuşmazlığı. İstemci=" + QwenEmbeddingModel + ", sunucu=" + returnedModel + ". Kategori ve ürün aynı modelle üretilmelidir.");
            }

            // Server timing is optional and only logged.
            JObject serverTiming = response["server_timing"] as JObject;
            if (serverTiming != null)
            {
                AppendLog("[EMBEDDING SÜRELERİ] " + (referenceCode ?? string.Empty) + " / queue_wait_ms=" + SafeString(serverTiming["queue_wait_ms"]) + " / model_load_ms=" + SafeString(serverTiming["model_load_ms"]) + " / embedding_compute_ms=" + SafeString(serverTiming["embedding_compute_ms"]) + " / total_ms=" + SafeString(serverTiming["total_ms"]));
            }

            // Accepts either an "embeddings" array of arrays or a "data" array of objects each
            // holding an "embedding" array.
            JArray embeddingsArray = response["embeddings"] as JArray;
            if (embeddingsArray == null)
            {
                JArray data = response["data"] as JArray;
                if (data != null)
                {
                    embeddingsArray = new JArray();
                    // Items without an embedding array are dropped here, which then fails the
                    // count check below.
                    foreach (JToken item in data)
                    {
                        JObject obj = item as JObject;
                        if (obj != null)
                        {
                            JArray vector = obj["embedding"] as JArray;
                            if (vector != null)
                            {
                                embeddingsArray.Add(vector);
                            }
                        }
                    }
                }
            }

            // The count must equal the number of inputs so callers can pair vectors with texts by
            // index.
            if (embeddingsArray == null || embeddingsArray.Count != texts.Count)
            {
                throw new Exception(
                    "Embedding cevabındaki vektör sayısı beklenenle uyuşmuyor. Beklenen=" +
                    texts.Count.ToString() + ", gelen=" + (embeddingsArray == null ? "yok" : embeddingsArray.Count.ToString()));
            }

            foreach (JToken vectorToken in embeddingsArray)
            {
                JArray vectorArray = vectorToken as JArray;
                if (vectorArray == null || vectorArray.Count == 0)
                {
                    throw new Exception("Yerel Qwen boş embedding vektörü döndürdü.");
                }

                float[] vector = new float[vectorArray.Count];
                for (int i = 0; i < vectorArray.Count; i++)
                {
                    // Each element is converted with Value<float>; a non-numeric element throws.
                    vector[i] = vectorArray[i].Value<float>();
                }

                result.Add(vector);
            }

            return result;
        }

        /// <summary>
        /// Publishes one vector per catalog category in _qwenCategoryVectorCache. It loads stored
        /// hashes for the current model, embeds categories whose hash is missing or changed in
        /// batches of QwenEmbeddingBatchSize, and upserts each batch. It then reloads every row for
        /// the model, keeping those whose hash matches the current text. Cancellation is checked
        /// while waiting for the gate and before each batch.
        /// </summary>
        private async Task EnsureQwenCategoryVectorsAsync()
        {
            if (_qwenCategoryVectorCache != null && _qwenCategoryVectorCache.Count > 0)
            {
                return;
            }

            // The gate lets only one build run at a time; it is released in finally. The check is
            // repeated after acquiring so callers queued behind a finished build return at once.
            await _qwenCategoryVectorBuildGate.WaitAsync(GetRunCancellationToken());
            try
            {
                if (_qwenCategoryVectorCache != null && _qwenCategoryVectorCache.Count > 0)
                {
                    return;
                }

                await EnsureCategoryCatalogCachedAsync();

                Dictionary<long, string> existingHashes = new Dictionary<long, string>();

                using (SQLiteConnection sqlite = OpenTargetConnection())
                {
                    sqlite.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(
                        @"
SELECT category_id, source_hash
FROM trendyol_qwen_category_vectors
WHERE embedding_model=@model;", sqlite))
                    {
                        cmd.Parameters.AddWithValue("@model", QwenEmbeddingModel);
                        using (SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // The column value goes through JToken so ReadLongToken can read
                                // whatever type SQLite returns; ids <= 0 are ignored.
                                long id = ReadLongToken(Newtonsoft.Json.Linq.JToken.FromObject(r["category_id"]));
                                if (id > 0)
                                {
                                    existingHashes[id] = SafeString(r["source_hash"]);
                                }
                            }
                        }
                    }
                }

                List<KeyValuePair<long, CategoryCatalogItem>> pending = new List<KeyValuePair<long, CategoryCatalogItem>>();
                foreach (KeyValuePair<long, CategoryCatalogItem> kv in _categoryCatalogCache)
                {
                    string text = BuildQwenCategoryEmbeddingText(kv.Value.FullPath);
                    string sourceHash = ComputeQwenEmbeddingSourceHash(text);
                    string oldHash;
                    // A category is pending when it has no row for this model or its text hash
                    // differs. Because rows are filtered by model, switching QwenEmbeddingModel
                    // makes every category pending.
                    if (!existingHashes.TryGetValue(kv.Key, out oldHash) ||
                        !string.Equals(oldHash, sourceHash, StringComparison.OrdinalIgnoreCase))
                    {
                        pending.Add(kv);
                    }
                }

                // Ceiling division, e.g. 250 pending with a batch size of 100 gives (250 + 99) /
                // 100 = 3 batches.
                int pendingBatchCount = pending.Count == 0
                    ? 0
                    : (pending.Count + QwenEmbeddingBatchSize - 1) / QwenEmbeddingBatchSize;
                AppendLog("[QWEN EMBEDDING] Trendyol kategori vektörleri / mevcut=" +
                    (_categoryCatalogCache.Count - pending.Count).ToString() +
                    " / üretilecek=" + pending.Count.ToString() +
                    " / paket_boyutu=" + QwenEmbeddingBatchSize.ToString() +
                    " / paket_sayısı=" + pendingBatchCount.ToString() +
                    " / model=" + QwenEmbeddingModel);

                int offset = 0;
                while (offset < pending.Count)
                {
                    GetRunCancellationToken().ThrowIfCancellationRequested();
                    List<KeyValuePair<long, CategoryCatalogItem>> batch = pending
                        .Skip(offset)
                        .Take(QwenEmbeddingBatchSize)
                        .ToList();

                    // Built with the same function used for the hash comparison above, so the
                    // stored hashes match what the reload expects.
                    List<string> texts = batch
                        .Select(delegate (KeyValuePair<long, CategoryCatalogItem> x)
                        {
                            return BuildQwenCategoryEmbeddingText(x.Value.FullPath);
                        })
                        .ToList();

                    // The reference code carries the offset, e.g. "CATEGORY_200" for the third
                    // batch of 100.
                    List<float[]> vectors = await GetQwenEmbeddingsAsync(texts, "CATEGORY_" + offset.ToString());

                    using (SQLiteConnection sqlite = OpenTargetConnection())
                    {
                        sqlite.Open();
                        // Each batch commits on its own, so if a later batch fails, earlier
                        // batches stay saved and a rerun only embeds what is still pending.
                        using (SQLiteTransaction tx = sqlite.BeginTransaction())
                        using (SQLiteCommand insert = new SQLiteCommand(
                            @"
INSERT OR REPLACE INTO trendyol_qwen_category_vectors
(category_id, full_path, embedding_model, source_hash, vector_json, vector_blob, vector_dim, updated_utc)
VALUES(@id,@path,@model,@hash,@vector,@blob,@dim,@utc);", sqlite))
                        {
                            insert.Transaction = tx;
                            SQLiteParameter pId = insert.Parameters.Add("@id", DbType.Int64);
                            SQLiteParameter pPath = insert.Parameters.Add("@path", DbType.String);
                            SQLiteParameter pModel = insert.Parameters.Add("@model", DbType.String);
                            SQLiteParameter pHash = insert.Parameters.Add("@hash", DbType.String);
                            SQLiteParameter pVector = insert.Parameters.Add("@vector", DbType.String);
                            SQLiteParameter pBlob = insert.Parameters.Add("@blob", DbType.Binary);
                            SQLiteParameter pDim = insert.Parameters.Add("@dim", DbType.Int32);
                            SQLiteParameter pUtc = insert.Parameters.Add("@utc", DbType.String);

                            for (int i = 0; i < batch.Count; i++)
                            {
                                float[] vector = vectors[i];
                                // The hash is taken from the exact text that was embedded, which
                                // marks this category as current on the next run.
                                string sourceHash = ComputeQwenEmbeddingSourceHash(texts[i]);

                                pId.Value = batch[i].Key;
                                pPath.Value = batch[i].Value.FullPath ?? string.Empty;
                                pModel.Value = QwenEmbeddingModel;
                                pHash.Value = sourceHash;
                                // The JSON column is written empty and the vector lives only in
                                // the blob; the reload reads the blob first and uses JSON only
                                // when the blob is unusable.
                                pVector.Value = string.Empty;
                                pBlob.Value = VectorToBytes(vector);
                                pDim.Value = vector.Length;
                                // Round-trip "o" format in UTC.
                                pUtc.Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                                insert.ExecuteNonQuery();
                            }

                            tx.Commit();
                        }
                    }

                    // 1-based batch number, e.g. offset 200 with a batch size of 100 gives batch
                    // 3.
                    int displayOffset = offset / QwenEmbeddingBatchSize + 1;
                    // Math.Min keeps the progress count at the pending total on a final partial
                    // batch.
                    AppendLog("[QWEN EMBEDDING] kategori " + Math.Min(offset + batch.Count, pending.Count).ToString() +
                        "/" + pending.Count.ToString() +
                        " / paket=" + displayOffset.ToString() + "/" + pendingBatchCount.ToString() +
                        " / sırayı bırakmadan devam ediyor");
                    offset += QwenEmbeddingBatchSize;
                }

                // Vectors are reloaded from the table instead of kept from the loop, so categories
                // that needed no new embedding are included too.
                Dictionary<long, QwenVectorCacheItem> ram = new Dictionary<long, QwenVectorCacheItem>();

                using (SQLiteConnection sqlite = OpenTargetConnection())
                {
                    sqlite.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(
                        @"
SELECT category_id, full_path, source_hash, vector_json, vector_blob
FROM trendyol_qwen_category_vectors
WHERE embedding_model=@model;", sqlite))
                    {
                        cmd.Parameters.AddWithValue("@model", QwenEmbeddingModel);
                        using (SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                long id;
                                if (!long.TryParse(Convert.ToString(r["category_id"], CultureInfo.InvariantCulture), out id))
                                {
                                    continue;
                                }

                                CategoryCatalogItem cat;
                                // Rows for categories no longer in the catalog are skipped but
                                // left in the table.
                                if (!_categoryCatalogCache.TryGetValue(id, out cat))
                                {
                                    continue;
                                }

                                string expectedHash = ComputeQwenEmbeddingSourceHash(BuildQwenCategoryEmbeddingText(cat.FullPath));
                                string currentHash = SafeString(r["source_hash"]);

                                // Rows embedded from older category text are ignored.
                                if (!string.Equals(expectedHash, currentHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Blob first; if it is missing or malformed, the JSON list is
                                // tried, and a parse error counts as no vector.
                                float[] vector = BytesToVector(r["vector_blob"]);
                                if (vector == null)
                                {
                                    List<float> tempVector = null;
                                    try
                                    {
                                        tempVector = Newtonsoft.Json.JsonConvert.DeserializeObject<List<float>>(SafeString(r["vector_json"]));
                                    }
                                    catch
                                    {
                                        tempVector = null;
                                    }

                                    if (tempVector != null && tempVector.Count > 0)
                                    {
                                        vector = tempVector.ToArray();
                                    }
                                    else
                                    {
                                        vector = null;
                                    }
                                }

                                if (vector == null || vector.Length == 0)
                                {
                                    continue;
                                }

                                ram[id] = new QwenVectorCacheItem()
                                {
                                    FullPath = cat.FullPath,
                                    SourceHash = expectedHash,
                                    Vector = vector
                                };
                            }
                        }
                    }
                }

                // Every catalog category needs a valid vector. On any gap the method throws
                // without setting the cache, so the next call starts the build again.
                if (ram.Count != _categoryCatalogCache.Count)
                {
                    throw new Exception(
                        "Qwen kategori embedding cache eksik. " +
                        "Beklenen=" + _categoryCatalogCache.Count.ToString() +
                        ", bulunan=" + ram.Count.ToString() + ".");
                }

                // The dictionary is swapped as a whole under the lock, so readers see either the
                // previous cache or the complete new one.
                lock (_qwenCategoryVectorCacheLock)
                {
                    _qwenCategoryVectorCache = ram;
                }

                AppendLog("[QWEN EMBEDDING HAZIR] " + ram.Count.ToString() + " Trendyol kategori vektörü RAM'e alındı.");
            }
            finally
            {
                _qwenCategoryVectorBuildGate.Release();
            }
        }
       
        /// <summary>
        /// Cosine similarity, dot / (|left| * |right|), ranging from -1 to 1 and accumulated in
        /// double. Null, empty, different-length or zero-norm inputs return -1, so invalid pairs
        /// rank as least similar. Example: [1,0] and [1,1] give 1 / (1 * 1.414) ≈ 0.707.
        /// </summary>
        private static double QwenCosineSimilarity(float[] left, float[] right)
        {
            if (left == null || right == null || left.Length == 0 || left.Length != right.Length)
            {
                return -1.0;
            }

            double dot = 0;
            double leftNorm = 0;
            double rightNorm = 0;

            for (int i = 0; i < left.Length; i++)
            {
                double l = left[i];
                double r = right[i];
                dot += l * r;
                leftNorm += l * l;
                rightNorm += r * r;
            }

            if (leftNorm <= 0 || rightNorm <= 0)
            {
                return -1.0;
            }

            return dot / (Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm));
        }
        /// <summary>
        /// Scores from 0 to 1 how well the product's own source category supports a Trendyol
        /// category path. The score is 0 when the product or path is missing, the source path is
        /// not a useful anchor, or either normalized text is empty. It is 1.0 when the normalized
        /// source contains the name returned by GetCategoryListName as a phrase.
        /// </summary>
        private static double ComputeSourceCategorySupport(ProductRecord product, string trendyolCategoryPath)
        {
            if (product == null ||
                !IsUsefulSourceCategoryAnchor(product.KategoriYolu) ||
                string.IsNullOrWhiteSpace(trendyolCategoryPath))
            {
                return 0;
            }

            string normalizedSource = NormalizeCategoryEvidenceText(product.KategoriYolu);
            string normalizedTrendyol = NormalizeCategoryEvidenceText(trendyolCategoryPath);
            string normalizedTrendyolLeaf = NormalizeCategoryEvidenceText(GetCategoryListName(trendyolCategoryPath));
            if (normalizedSource.Length == 0 || normalizedTrendyolLeaf.Length == 0)
            {
                return 0;
            }
            if (ContainsCategoryEvidencePhrase(normalizedSource, normalizedTrendyolLeaf))
            {
                return 1.0;
            }

            // Otherwise the best FuzzySharp TokenSetRatio against that name or the full path is
            // scaled to 0..1; e.g. ratios of 82 and 65 give 0.82. The clamp keeps the result
            // within 0..1.
            double leafScore = FuzzySharp.Fuzz.TokenSetRatio(normalizedSource, normalizedTrendyolLeaf) / 100.0;
            double fullPathScore = FuzzySharp.Fuzz.TokenSetRatio(normalizedSource, normalizedTrendyol) / 100.0;
            return Math.Max(0.0, Math.Min(1.0, Math.Max(leafScore, fullPathScore)));
        }
        
        #endregion Qwen embedding kategori adayı üretimi

    }
}
