/*
 * Picks supplier products that still need a Trendyol match and ranks Trendyol categories for one
 * product. Product rows come from the main SQLite database, with the target database attached as
 * targetdb. LoadNextUnmatchedProductsAsync pages through in-stock products that have no mapping
 * row, and AnalyzeProductSelectionAsync applies the same stock and mapping rules row by row to
 * count and log why products drop out. ReadProductRecord turns each row into a ProductRecord for
 * all three queries. GetQwenVectorCategoryCandidatesAsync embeds the product text, scores it
 * against a snapshot of the shared category vector cache, and can fuse that ranking with lexical,
 * sibling and remembered channels before trimming to topK.
 */
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Windows.Forms.ListView;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Builds the ranked category list for one product. The dense channel comes from cosine
        /// similarity plus weighted source-category support. Reciprocal rank fusion is used only
        /// when another channel yields ids, and title-named categories are promoted last. A null
        /// product returns an empty list before any vectors are loaded.
        /// </summary>
        private async Task<List<CategoryCandidate>> GetQwenVectorCategoryCandidatesAsync(
            ProductRecord product,
            HashSet<long> excludedCategoryIds,
            int topK)
        {
            List<CategoryCandidate> result = new List<CategoryCandidate>();
            if (product == null)
            {
                return result;
            }

            // The category vectors must be loaded before the snapshot below. Cancellation is
            // checked after this await, so a stop requested while vectors load ends the run before
            // any product embedding call.
            await EnsureQwenCategoryVectorsAsync();
            System.Threading.CancellationToken cancelToken = GetRunCancellationToken();
            cancelToken.ThrowIfCancellationRequested();

            string productText = BuildQwenProductEmbeddingText(product);
            string embeddingHash = ComputeQwenEmbeddingSourceHash(productText);
            float[] productVector;
            // The cached vector is reused only when it is non-empty and the ordinal hash of the
            // current product text matches the stored hash. Any change to the text from
            // BuildQwenProductEmbeddingText therefore forces a new embedding.
            bool productVectorCacheUsed = product.CachedEmbedding != null
                && product.CachedEmbedding.Length > 0
                && string.Equals(product.CachedEmbeddingHash, embeddingHash, StringComparison.Ordinal);

            if (productVectorCacheUsed)
            {
                productVector = product.CachedEmbedding;
                AppendLog("[ÜRÜN EMBEDDING ÖNBELLEK] " + product.UrunKodu + " / ürün metni değişmedi, embedding yeniden üretilmedi.");
            }
            else
            {
                // Exactly one text is sent. Anything other than one non-empty vector throws, so
                // the product gets no candidates instead of being scored against an empty vector.
                List<float[]> productVectors = await GetQwenEmbeddingsAsync(
                    new List<string> { productText },
                    product.UrunKodu);
                if (productVectors.Count != 1 || productVectors[0] == null || productVectors[0].Length == 0)
                {
                    throw new Exception("Ürün için geçici Qwen embedding üretilemedi.");
                }
                productVector = productVectors[0];
                // The vector and hash are kept only on the in-memory record; the log line near the
                // end notes that they are not written to the database.
                product.CachedEmbedding = productVector;
                product.CachedEmbeddingHash = embeddingHash;
            }

            Dictionary<long, QwenVectorCacheItem> cacheSnapshot;
            // The shared cache is copied under its lock so that iterating and scoring do not see
            // concurrent changes. A null cache gives an empty snapshot, and then the dense channel
            // is empty.
            lock (_qwenCategoryVectorCacheLock)
            {
                cacheSnapshot = _qwenCategoryVectorCache == null
                    ? new Dictionary<long, QwenVectorCacheItem>()
                    : new Dictionary<long, QwenVectorCacheItem>(_qwenCategoryVectorCache);
            }

            bool sourceCategoryTrusted = IsSourceCategoryTrustworthyForProduct(product);
            LogSourceCategoryTrust(product, sourceCategoryTrusted);

            foreach (KeyValuePair<long, QwenVectorCacheItem> pair in cacheSnapshot)
            {
                if (excludedCategoryIds != null && excludedCategoryIds.Contains(pair.Key))
                {
                    continue;
                }
                // Cosine similarity needs equal lengths, so category vectors whose dimension
                // differs from the product vector are skipped rather than compared.
                if (pair.Value == null || pair.Value.Vector == null || pair.Value.Vector.Length != productVector.Length)
                {
                    continue;
                }

                double productScore = QwenCosineSimilarity(productVector, pair.Value.Vector);
                // Categories whose product similarity is at or below -0.999 are left out entirely.
                if (productScore <= -0.999)
                {
                    continue;
                }
                double sourceScore = ComputeSourceCategorySupport(product, pair.Value.FullPath);
                // Score adds the weighted source-category support to the cosine. For example,
                // productScore 0.80 with sourceScore 0.5 and a weight of 0.2 gives 0.80 + 0.5 ×
                // 0.2 = 0.90. ProductScore and SourceCategoryScore keep both parts for the
                // candidate log.
                result.Add(new CategoryCandidate
                {
                    CategoryId = pair.Key,
                    FullPath = pair.Value.FullPath,
                    Score = productScore + sourceScore * SourceCategoryScoreWeight,
                    ProductScore = productScore,
                    SourceCategoryScore = sourceScore
                });
            }

            // The dense ranking by combined score is one fusion channel, the whole result when no
            // fusion runs, and the seed list for sibling expansion.
            List<CategoryCandidate> denseOrdered = result.OrderByDescending(x => x.Score).ToList();

            // Only categories with a non-blank path go into this map. The lexical, sibling and
            // title-promotion steps all look paths up here.
            Dictionary<long, string> categoryPaths = new Dictionary<long, string>(cacheSnapshot.Count);
            foreach (KeyValuePair<long, QwenVectorCacheItem> pair in cacheSnapshot)
            {
                if (pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value.FullPath))
                {
                    categoryPaths[pair.Key] = pair.Value.FullPath;
                }
            }

            // A null list means the lexical channel is switched off by tuning, which is different
            // from an empty result.
            List<long> lexicalOrdered = TrendyolMatchTuning.UseHybridLexicalFusion
                ? BuildLexicalCategoryRanking(
                    product,
                    categoryPaths,
                    excludedCategoryIds,
                    TrendyolMatchTuning.LexicalChannelDepth)
                : null;

            List<long> sourceDenseOrdered = await BuildSourceCategoryDenseChannelAsync(
                product,
                cacheSnapshot,
                excludedCategoryIds);
            // Source-category dense ids are added after the lexical ids and duplicates are
            // skipped, so both share one fusion channel and these ids rank behind lexical hits. If
            // lexical was off, a list is created just for them.
            if (sourceDenseOrdered.Count > 0)
            {
                if (lexicalOrdered == null)
                {
                    lexicalOrdered = new List<long>();
                }
                foreach (long sourceDenseId in sourceDenseOrdered)
                {
                    if (!lexicalOrdered.Contains(sourceDenseId))
                    {
                        lexicalOrdered.Add(sourceDenseId);
                    }
                }
            }

            // Sibling expansion grows from the top seeds of the dense ranking, so it depends on
            // denseOrdered being sorted first.
            List<long> siblingOrdered = TrendyolMatchTuning.UseSiblingExpansion
                ? BuildSiblingCategoryRanking(
                    denseOrdered,
                    categoryPaths,
                    excludedCategoryIds,
                    TrendyolMatchTuning.SiblingExpansionSeedCount,
                    TrendyolMatchTuning.SiblingExpansionMaxAdded)
                : null;

            List<long> rememberedOrdered = TrendyolMatchTuning.UseCategoryDecisionMemory
                ? await LoadRememberedCategoryIdsAsync(product)
                : null;
            // The lexical and sibling builders receive the excluded ids directly, but remembered
            // ids come back unfiltered and are cleaned here.
            if (rememberedOrdered != null && excludedCategoryIds != null && rememberedOrdered.Count > 0)
            {
                rememberedOrdered = rememberedOrdered.Where(x => !excludedCategoryIds.Contains(x)).ToList();
            }

            // Fusion runs when at least one auxiliary channel has ids. Otherwise the plain dense
            // top-K is used. In both branches a topK below 1 is treated as 1.
            bool fusionActive =
                (lexicalOrdered != null && lexicalOrdered.Count > 0)
                || (siblingOrdered != null && siblingOrdered.Count > 0)
                || (rememberedOrdered != null && rememberedOrdered.Count > 0);
            if (fusionActive)
            {
                result = FuseCategoryRankingsWithRrf(
                    denseOrdered,
                    lexicalOrdered,
                    siblingOrdered,
                    rememberedOrdered,
                    TrendyolMatchTuning.RrfK,
                    Math.Max(1, topK),
                    200);
            }
            else
            {
                result = denseOrdered.Take(Math.Max(1, topK)).ToList();
            }

            // Title promotion runs after either branch, so it can reorder the final list.
            result = PromoteTitleNamedCategories(product, result, categoryPaths);

            // VectorRank is assigned after promotion, so it records the 1-based final position and
            // not the original dense position.
            for (int i = 0; i < result.Count; i++)
            {
                result[i].VectorRank = i + 1;
            }

            if (fusionActive)
            {
                AppendLog("[ADAY KANALLARI] " + product.UrunKodu
                    + " / sözcüksel=" + (lexicalOrdered == null ? 0 : lexicalOrdered.Count)
                    + " / kardeş=" + (siblingOrdered == null ? 0 : siblingOrdered.Count)
                    + " / hafıza=" + (rememberedOrdered == null ? 0 : rememberedOrdered.Count)
                    + " / füzyon_sonucu=" + result.Count
                    + " / ayar: " + TrendyolMatchTuning.Describe());
            }

            AppendLog("[ÜRÜN EMBEDDING ANLIK] " + product.UrunKodu + " / boyut=" + productVector.Length + " / DB'ye kaydedilmedi.");
            // Up to the first five candidates are logged with their Score value.
            for (int i = 0; i < Math.Min(5, result.Count); i++)
            {
                AppendLog("[EMBEDDING ADAY " + (i + 1) + "] " + product.UrunKodu + " / " + result[i].FullPath + " / cosine=" + result[i].Score.ToString("0.0000", CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// Keyset-paged load of in-stock, not-yet-mapped products for a supplier. A blank supplier
        /// returns an empty list without opening the database. To fetch the next page, the caller
        /// passes the last row's category path and urun_id with hasCursor set.
        /// </summary>
        private async Task<List<ProductRecord>> LoadNextUnmatchedProductsAsync(string supplier, int limit, bool hasCursor, string afterCategory, int afterProductId)
        {
            List<ProductRecord> result = new List<ProductRecord>();
            if (string.IsNullOrWhiteSpace(supplier))
            {
                return result;
            }

            DateTime loadStartUtc = DateTime.UtcNow;
            using (SQLiteConnection conn = OpenMainConnection())
            {
                await conn.OpenAsync();
                // An ATTACH holds only for the connection that runs it, so each call attaches the
                // target database again to reach trendyol_urun_eslestirme as targetdb.
                using (SQLiteCommand attach = new SQLiteCommand("ATTACH DATABASE @db AS targetdb;", conn))
                {
                    attach.Parameters.AddWithValue("@db", _targetDbPath);
                    await attach.ExecuteNonQueryAsync();
                }

                // The row-value comparison uses the same (IFNULL(category,''), urun_id) key as the
                // ORDER BY. Each page therefore starts strictly after the previous page's last
                // row, with no OFFSET. Rows with a null category sort and compare as empty
                // strings.
                string cursorSql = hasCursor
                    ? "\n  AND (IFNULL(u.kategori_yolu,''), u.urun_id) > (@afterCategory, @afterProductId)"
                    : string.Empty;

                // A product without any barcoded variant qualifies by its main stock. A product
                // with at least one barcoded variant qualifies only if some barcoded variant has
                // stock above 0, and its main stock is ignored. Blank or null stock becomes '0'
                // before the REAL cast; for example, a stock of ' ' becomes 0 and is excluded. Any
                // mapping row excludes the product, whatever its status or active flag.
                string sql = @"
SELECT u.*
FROM urun_tablosu u
WHERE u.kaynak_adi=@t
" + cursorSql + @"
  AND (
        (
          NOT EXISTS(
              SELECT 1 FROM urun_varyantlari uv_any
              WHERE uv_any.kaynak_adi=u.kaynak_adi
                AND uv_any.urun_kodu=u.urun_kodu
                AND TRIM(COALESCE(uv_any.varyant_barkod,''))<>''
          )
          AND CAST(COALESCE(NULLIF(TRIM(u.stok),''),'0') AS REAL)>0
        )
        OR EXISTS(
            SELECT 1 FROM urun_varyantlari uv
            WHERE uv.kaynak_adi=u.kaynak_adi
              AND uv.urun_kodu=u.urun_kodu
              AND TRIM(COALESCE(uv.varyant_barkod,''))<>''
              AND CAST(COALESCE(NULLIF(TRIM(uv.varyant_stok),''),'0') AS REAL)>0
        )
      )
  AND NOT EXISTS(
      SELECT 1 FROM targetdb.trendyol_urun_eslestirme m
      WHERE m.tedarikci=u.kaynak_adi AND m.urun_kodu=u.urun_kodu
  )
ORDER BY IFNULL(u.kategori_yolu,''), u.urun_id
LIMIT " + Math.Max(1, limit).ToString(CultureInfo.InvariantCulture) + ";";

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier.Trim());
                    // The cursor parameters are bound only when their placeholders were added to
                    // the SQL. A null category is bound as an empty string to match the IFNULL in
                    // the key.
                    if (hasCursor)
                    {
                        cmd.Parameters.AddWithValue("@afterCategory", afterCategory ?? string.Empty);
                        cmd.Parameters.AddWithValue("@afterProductId", afterProductId);
                    }

                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            result.Add(ReadProductRecord(rdr));
                        }
                    }
                }
            }
            AppendLog("[ÜRÜN DB] " + supplier + " / " + result.Count + " ürün / cursor=" + (hasCursor ? ((afterCategory ?? string.Empty) + "#" + afterProductId) : "BAŞLANGIÇ")
                + " / " + (DateTime.UtcNow - loadStartUtc).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
            foreach (ProductRecord sqlProduct in result)
            {
                AppendProductTechnicalLog(
                    sqlProduct,
                    "[ÜRÜN DB ADAYI] SQL filtresini geçti ve işleme kuyruğuna alınacak | kaynak_kategori=" + TruncateDetailedLogText(sqlProduct.KategoriYolu, 500)
                    + " | ana_stok=" + TruncateDetailedLogText(sqlProduct.Stok, 100));
            }
            return result;
        }

        /// <summary>
        /// Logs a header line with the candidate count for a stage. Per-candidate lines are skipped
        /// when the list is null or when the normalized stage equals QWEN_FINAL_GİRDİ, ignoring
        /// case.
        /// </summary>
        private void AppendCategoryCandidateListLog(
            ProductRecord product,
            string stage,
            IList<CategoryCandidate> candidates)
        {
            string productCode = product == null ? string.Empty : product.UrunKodu;
            int candidateCount = candidates == null ? 0 : candidates.Count;
            AppendLog("[KATEGORİ ADAY LİSTESİ] " + productCode
                + " / aşama=" + NormalizeDetailedLogText(stage)
                + " / aday_sayısı=" + candidateCount);
            if (candidates == null || string.Equals(NormalizeDetailedLogText(stage), "QWEN_FINAL_GİRDİ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                CategoryCandidate candidate = candidates[i];
                // A null entry is skipped but still uses its index, so the logged sıra values
                // follow the list positions.
                if (candidate == null)
                {
                    continue;
                }
                AppendLog("[KATEGORİ ADAY] " + productCode
                    + " / aşama=" + NormalizeDetailedLogText(stage)
                    + " / sıra=" + (i + 1)
                    + " / vektör_sırası=" + candidate.VectorRank
                    + " / categoryId=" + candidate.CategoryId
                    + " / skor=" + candidate.Score.ToString("0.0000", CultureInfo.InvariantCulture)
                    + " / ürün_skoru=" + candidate.ProductScore.ToString("0.0000", CultureInfo.InvariantCulture)
                    + " / kaynak_kategori_skoru=" + candidate.SourceCategoryScore.ToString("0.0000", CultureInfo.InvariantCulture)
                    + " / yol=" + TruncateDetailedLogText(candidate.FullPath, 700));
            }
        }

        /// <summary>
        /// Reads every row for the supplier with no filters and computes the selection flags in
        /// SQL. It then classifies each row in C# in a fixed order: duplicate code, then stock,
        /// then existing mapping. Each stage increments one counter, and the excluded products are
        /// logged when writeExcludedProducts is set. A blank supplier returns zeroed diagnostics.
        /// </summary>
        private async Task<ProductSelectionDiagnostics> AnalyzeProductSelectionAsync(string supplier, bool writeExcludedProducts, string stage)
        {
            ProductSelectionDiagnostics diagnostics = new ProductSelectionDiagnostics();
            if (string.IsNullOrWhiteSpace(supplier))
            {
                return diagnostics;
            }

            DateTime analysisStartUtc = DateTime.UtcNow;
            // Codes are compared case-insensitively. Because of the ORDER BY, the first row in
            // category-path and id order is the one counted, and later rows with the same code
            // only raise DuplicateProductCodeRows. Null codes collapse into the empty string.
            HashSet<string> seenProductCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection conn = OpenMainConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand attach = new SQLiteCommand("ATTACH DATABASE @db AS targetdb;", conn))
                {
                    attach.Parameters.AddWithValue("@db", _targetDbPath);
                    await attach.ExecuteNonQueryAsync();
                }

                // log_stok_uygun repeats the eligibility expression from
                // LoadNextUnmatchedProductsAsync, and the two must change together for these
                // counts to match what is actually selected. log_eslesme_sayisi counts all mapping
                // rows, like the NOT EXISTS there. log_eslesme_detayi joins entries such as
                // V3::aktif=0 with ';'.
                string sql = @"
SELECT u.*,
       CASE WHEN EXISTS(
           SELECT 1 FROM urun_varyantlari uv_any
           WHERE uv_any.kaynak_adi=u.kaynak_adi
             AND uv_any.urun_kodu=u.urun_kodu
             AND TRIM(COALESCE(uv_any.varyant_barkod,''))<>''
       ) THEN 1 ELSE 0 END AS log_barkodlu_varyant_var,
       CASE WHEN EXISTS(
           SELECT 1 FROM urun_varyantlari uv_stock
           WHERE uv_stock.kaynak_adi=u.kaynak_adi
             AND uv_stock.urun_kodu=u.urun_kodu
             AND TRIM(COALESCE(uv_stock.varyant_barkod,''))<>''
             AND CAST(COALESCE(NULLIF(TRIM(uv_stock.varyant_stok),''),'0') AS REAL)>0
       ) THEN 1 ELSE 0 END AS log_stoklu_varyant_var,
       CASE WHEN (
           (
             NOT EXISTS(
                 SELECT 1 FROM urun_varyantlari uv_any
                 WHERE uv_any.kaynak_adi=u.kaynak_adi
                   AND uv_any.urun_kodu=u.urun_kodu
                   AND TRIM(COALESCE(uv_any.varyant_barkod,''))<>''
             )
             AND CAST(COALESCE(NULLIF(TRIM(u.stok),''),'0') AS REAL)>0
           )
           OR EXISTS(
               SELECT 1 FROM urun_varyantlari uv_stock
               WHERE uv_stock.kaynak_adi=u.kaynak_adi
                 AND uv_stock.urun_kodu=u.urun_kodu
                 AND TRIM(COALESCE(uv_stock.varyant_barkod,''))<>''
                 AND CAST(COALESCE(NULLIF(TRIM(uv_stock.varyant_stok),''),'0') AS REAL)>0
           )
       ) THEN 1 ELSE 0 END AS log_stok_uygun,
       (SELECT COUNT(*)
        FROM targetdb.trendyol_urun_eslestirme m
        WHERE m.tedarikci=u.kaynak_adi AND m.urun_kodu=u.urun_kodu) AS log_eslesme_sayisi,
       COALESCE((
           SELECT GROUP_CONCAT('V' || m.versiyon || ':' || COALESCE(m.durum,'') || ':aktif=' || m.aktif, ';')
           FROM targetdb.trendyol_urun_eslestirme m
           WHERE m.tedarikci=u.kaynak_adi AND m.urun_kodu=u.urun_kodu
       ), '') AS log_eslesme_detayi
FROM urun_tablosu u
WHERE u.kaynak_adi=@t
ORDER BY IFNULL(u.kategori_yolu,''), u.urun_id;";

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier.Trim());
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            ProductRecord product = ReadProductRecord(rdr);
                            // Total counts every row, including duplicates. As a result, Total =
                            // DuplicateProductCodeRows + ExcludedByStock + EligibleStock.
                            diagnostics.Total++;

                            string productCode = product.UrunKodu ?? string.Empty;
                            if (!seenProductCodes.Add(productCode))
                            {
                                diagnostics.DuplicateProductCodeRows++;
                                continue;
                            }

                            bool stockMatched = SafeInt(rdr, "log_stok_uygun") == 1;
                            bool hasBarcodedVariant = SafeInt(rdr, "log_barkodlu_varyant_var") == 1;
                            bool hasStockedBarcodedVariant = SafeInt(rdr, "log_stoklu_varyant_var") == 1;
                            int existingMatchCount = SafeInt(rdr, "log_eslesme_sayisi");
                            if (!stockMatched)
                            {
                                diagnostics.ExcludedByStock++;
                                if (writeExcludedProducts)
                                {
                                    // The reason depends on whether barcoded variants exist but
                                    // none has stock. Every other stock failure is reported as a
                                    // main-stock problem.
                                    string stockReason = hasBarcodedVariant && !hasStockedBarcodedVariant
                                        ? "Barkodlu varyant bulundu fakat stok>0 barkodlu varyant yok; ana ürün stoku bu durumda kullanılmıyor"
                                        : "Varyantsız ürünün ana stoku boş, geçersiz, sıfır veya negatif";
                                    AppendProductTechnicalLog(
                                        product,
                                        "[ÜRÜN SQL DIŞLANDI] neden=STOK | " + stockReason
                                        + " | ana_stok=" + TruncateDetailedLogText(product.Stok, 100));
                                }
                                continue;
                            }

                            // EligibleStock is counted before the mapping check, so EligibleStock
                            // = ExcludedByExistingMatch + UnmatchedCandidates.
                            diagnostics.EligibleStock++;
                            if (existingMatchCount > 0)
                            {
                                diagnostics.ExcludedByExistingMatch++;
                                if (writeExcludedProducts)
                                {
                                    AppendProductTechnicalLog(
                                        product,
                                        "[ÜRÜN SQL DIŞLANDI] neden=MEVCUT_EŞLEŞTİRME_KAYDI | kayıt_sayısı=" + existingMatchCount
                                        + " | kayıtlar=" + TruncateDetailedLogText(SafeColumn(rdr, "log_eslesme_detayi"), 1500)
                                        + " | aktif/pasif veya başarılı/başarısız ayrımı yapılmadan NOT EXISTS filtresi ürünü dışlıyor");
                                }
                                continue;
                            }

                            diagnostics.UnmatchedCandidates++;
                            // This warning is written only in logging mode. The product still
                            // counts as an unmatched candidate.
                            if (writeExcludedProducts && string.IsNullOrWhiteSpace(product.UrunKodu))
                            {
                                AppendProductTechnicalLog(product, "[ÜRÜN VERİ UYARISI] Ürün kodu boş olmasına rağmen stok filtresini geçti");
                            }
                        }
                    }
                }
            }

            AppendLog("[SQL SEÇİM ÖZETİ] aşama=" + (stage ?? string.Empty)
                + " | tedarikçi=" + supplier
                + " | kaynak_toplam=" + diagnostics.Total
                + " | stok_uygun=" + diagnostics.EligibleStock
                + " | stok_nedeniyle_dışlanan=" + diagnostics.ExcludedByStock
                + " | mevcut_eşleştirme_nedeniyle_dışlanan=" + diagnostics.ExcludedByExistingMatch
                + " | eşleşmemiş_aday=" + diagnostics.UnmatchedCandidates
                + " | yinelenen_ürün_kodu_satırı=" + diagnostics.DuplicateProductCodeRows
                + " | süre_sn=" + (DateTime.UtcNow - analysisStartUtc).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture));
            return diagnostics;
        }

        /// <summary>
        /// Maps one row onto a ProductRecord by column name. It works for any query whose result
        /// includes these columns, such as the u.* selects above.
        /// </summary>
        private ProductRecord ReadProductRecord(SQLiteDataReader rdr)
        {
            ProductRecord p = new ProductRecord();
            p.UrunId = SafeInt(rdr, "urun_id");
            p.KaynakAdi = SafeColumn(rdr, "kaynak_adi");
            p.UrunKodu = SafeColumn(rdr, "urun_kodu");
            p.UrunAdi = SafeColumn(rdr, "urun_adi");
            p.Aciklama = SafeColumn(rdr, "aciklama");
            p.KategoriYolu = SafeColumn(rdr, "kategori_yolu");
            p.Marka = SafeColumn(rdr, "marka");
            p.KdvOrani = SafeColumn(rdr, "kdv_orani");
            p.Fiyat = SafeColumn(rdr, "fiyat");
            p.PiyasaFiyati = SafeColumn(rdr, "piyasa_fiyati");
            p.Stok = SafeColumn(rdr, "stok");
            p.Desi = SafeColumn(rdr, "desi");
            p.Renk = SafeColumn(rdr, "renk");
            p.Beden = SafeColumn(rdr, "beden");
            p.En = SafeColumn(rdr, "en");
            p.Boy = SafeColumn(rdr, "boy");
            p.Yukseklik = SafeColumn(rdr, "yukseklik");

            // The image columns resim_1 to resim_10 are read in order. Blank values are dropped
            // and the rest trimmed, so Images may hold fewer than ten entries, with no gaps.
            for (int i = 1; i <= 10; i++)
            {
                string img = SafeColumn(rdr, "resim_" + i.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(img))
                {
                    p.Images.Add(img.Trim());
                }
            }
            return p;
        }

        /// <summary>
        /// Returns the row with the highest rowid for an exact supplier and product code, or null
        /// when none exists. Unlike the other queries it does not trim the supplier and does not
        /// attach the target database.
        /// </summary>
        private async Task<ProductRecord> GetProductRecordAsync(string supplier, string productCode)
        {
            using (SQLiteConnection conn = OpenMainConnection())
            {
                await conn.OpenAsync();
                string sql = @"
SELECT * FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY rowid DESC LIMIT 1;";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@u", productCode);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            return ReadProductRecord(rdr);
                        }
                    }
                }
            }
            return null;
        }
    }
}
