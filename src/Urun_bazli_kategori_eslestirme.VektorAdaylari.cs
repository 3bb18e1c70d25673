/*
 * Ranks marketplace categories for a product by embedding similarity, parses category attribute
 * JSON, and stores a product's category match in SQLite. GetRankedN11CategoriesAsync gets a query
 * vector from GetEmbeddingAsync and passes it to GetVectorCandidatesAsync. That method scores each
 * cached category vector with CosineSimilarity, and the caller then trims the merged list to topK.
 * SaveProductBasedMatchAsync runs SaveHeaderVersionAsync, the detail rewrite and the variant save
 * inside one transaction on _targetDbPath, and DeleteMatchRowAsync removes those same three kinds
 * of rows together. The remaining helpers read a key from the _openCartDbPath database, clean or
 * shorten text, and map English color names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Globalization;
using Image = System.Drawing.Image;
using OfficeOpenXml;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Returns at most topK candidates, best score first. GetVectorCandidatesAsync already caps
        /// its list at 100, so a topK above 100 still yields at most 100. When no embedding comes
        /// back, this logs it and returns an empty list. An exception thrown by
        /// GetVectorCandidatesAsync for mismatched dimensions still reaches the caller.
        /// </summary>
        private async Task<List<CategoryCandidate>> GetRankedN11CategoriesAsync(string queryText, ProductRecord product, VisionHint hint, int topK)
        {
            // Keyed by category id, so a category seen twice keeps the first candidate added and
            // the later one is dropped, not combined.
            var merged = new Dictionary<long, CategoryCandidate>();

            AppendLog("Kategori sorgu metni: " + queryText);

            // An empty product code is passed when product is null, so the lookup still runs
            // without a product.
            float[] queryVector = await GetEmbeddingAsync(queryText, product != null ? product.UrunKodu : "");

            AppendLog("Query vector null mı: " + (queryVector == null ? "Evet" : "Hayır"));
            AppendLog("Query vector length: " + (queryVector != null ? queryVector.Length.ToString() : "null"));

            if (queryVector != null && queryVector.Length > 0)
            {
                // Guards the three sample logs below, which would throw IndexOutOfRangeException
                // on a shorter vector. Invariant culture makes decimals log with a dot whatever
                // the UI culture is.
                if (queryVector.Length >= 3)
                {
                    AppendLog("Query vector örnek[0]: " + queryVector[0].ToString(CultureInfo.InvariantCulture));
                    AppendLog("Query vector örnek[1]: " + queryVector[1].ToString(CultureInfo.InvariantCulture));
                    AppendLog("Query vector örnek[2]: " + queryVector[2].ToString(CultureInfo.InvariantCulture));
                }

                var vectorCandidates = await GetVectorCandidatesAsync(
                    queryText,
                    queryVector,
                    product,
                    hint
                );

                AppendLog("Vector candidate sayısı: " + (vectorCandidates != null ? vectorCandidates.Count.ToString() : "null"));

                if (vectorCandidates != null)
                {
                    foreach (var candidate in vectorCandidates)
                    {
                        if (!merged.ContainsKey(candidate.CategoryId))
                            merged.Add(candidate.CategoryId, candidate);
                    }

                    // Log preview only: the five best scores go to the log and do not change the
                    // returned list.
                    var previewVector = vectorCandidates
                        .OrderByDescending(x => x.Score)
                        .Take(5)
                        .ToList();

                    for (int i = 0; i < previewVector.Count; i++)
                    {
                        AppendLog(
                            "Önizleme #" + (i + 1).ToString() +
                            " | ID=" + previewVector[i].CategoryId +
                            " | Score=" + previewVector[i].Score.ToString(CultureInfo.InvariantCulture) +
                            " | Path=" + previewVector[i].FullPath
                        );
                    }
                }
            }
            else
            {
                AppendLog("Query embedding alınamadı, vector candidate üretilemedi.");
            }

            // Sorting again is needed because enumerating a Dictionary does not promise any score
            // order.
            var result = merged.Values
                .OrderByDescending(x => x.Score)
                .Take(topK)
                .ToList();

            AppendLog("Dönen aday sayısı: " + result.Count);

            return result;
        }

        /// <summary>
        /// Requests one embedding through the server call and copies the first data item's
        /// embedding array into a float array. Only exceptions are retried, up to three attempts,
        /// and the third failure is logged and yields null. A reply with no data, no embedding or
        /// any null element returns null at once without a retry, so callers must treat null as "no
        /// vector".
        /// </summary>
        private async Task<float[]> GetEmbeddingAsync(string text, string urunKodu)
        {
            var payload = new JObject
            {
                ["model"] = "text-embedding-3-small",
                ["input"] = text
            };

            const int maxDeneme = 3;

            for (int deneme = 1; deneme <= maxDeneme; deneme++)
            {
                try
                {
                    var serverResponse = await CallOpenAiViaServerAsync("embeddings", "EMBEDDING", payload, urunKodu, "Kategori embedding");

                    var data = serverResponse["data"] as JArray;
                    if (data == null || data.Count == 0)
                        return null;

                    var embeddingArr = data[0]["embedding"] as JArray;
                    if (embeddingArr == null || embeddingArr.Count == 0)
                        return null;

                    var result = new float[embeddingArr.Count];
                    for (int i = 0; i < embeddingArr.Count; i++)
                    {
                        var tok = embeddingArr[i];
                        if (tok == null || tok.Type == JTokenType.Null)
                            return null;

                        result[i] = tok.Value<float>();
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    if (deneme == maxDeneme)
                    {
                        AppendLog("Embedding sunucu hatası: " + ex.Message);
                        return null;
                    }
                    // Linear backoff: attempt 1 waits 1000 ms and attempt 2 waits 2000 ms. Because
                    // of ConfigureAwait(false), the next attempt may resume on a thread-pool
                    // thread rather than the UI thread.
                    await Task.Delay(1000 * deneme).ConfigureAwait(false);
                }
            }
            return null;
        }

        /// <summary>
        /// Scores the query against each entry of _categoryVectorCache and returns the 100 highest,
        /// best first. The scan runs inside Task.Run, so the caller's thread is not held while the
        /// cache loads and each vector is compared.
        /// </summary>
        private async Task<List<CategoryCandidate>> GetVectorCandidatesAsync(
            string queryText,
            float[] queryVector,
            ProductRecord product,
            VisionHint hint
        )
        {
            var result = new List<CategoryCandidate>();

            await Task.Run(() =>
            {
                // The cache must be filled before the foreach below reads it. Blocking with
                // GetResult inside Task.Run keeps that wait off the calling thread.
                EnsureCategoryVectorsCachedAsync().GetAwaiter().GetResult();

                int mismatchCount = 0;
                int queryDim = queryVector == null ? 0 : queryVector.Length;

                foreach (var kvp in _categoryVectorCache)
                {
                    // A stop request ends the scan early, and whatever was scored so far is still
                    // sorted and returned.
                    if (_stopRequested)
                        break;

                    long categoryId = kvp.Key;
                    VectorCacheItem item = kvp.Value;

                    // Vectors whose length differs from the query's are counted and skipped
                    // instead of scored. An entry with a null vector is not skipped here;
                    // CosineSimilarity gives it -1, so it sinks to the bottom.
                    if (item.Vector != null && queryDim > 0 && item.Vector.Length != queryDim)
                    {
                        mismatchCount++;
                        continue;
                    }

                    double score = CosineSimilarity(queryVector, item.Vector);

                    result.Add(new CategoryCandidate
                    {
                        CategoryId = categoryId,
                        FullPath = item.FullPath,
                        Score = score
                    });
                }

                // Throws only when nothing was scored and at least one entry was rejected for its
                // length, which means the stored vectors cannot be compared with this query. The
                // message asks the user to regenerate them. A cache with only some mismatched
                // entries returns the matching ones without an error. The exception resurfaces at
                // the await.
                if (result.Count == 0 && mismatchCount > 0)
                {
                    throw new Exception(
                        "N11 kategori vektorleri eski modelden uretilmis (kayitli boyut sorgu boyutuyla uyusmuyor: sorgu=" + queryDim +
                        "). Kategori Eslestirme ekranindan N11 vektorlerini yeniden uretin. Uyusmayan kayit: " + mismatchCount);
                }
            });

            return result
                .OrderByDescending(x => x.Score)
                .Take(100)
                .ToList();
        }
        /// <summary>
        /// Returns the cosine of the angle between a and b, from -1 to 1. -1 is also the result for
        /// null, empty, different-length or all-zero input, so such failures rank with the least
        /// similar. Example: a = [1, 0] and b = [1, 1] give dot 1 and norms 1 and about 1.414, so
        /// the score is about 0.707.
        /// </summary>
        private double CosineSimilarity(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length == 0 || a.Length != b.Length)
                return -1;

            double dot = 0;
            double sumA = 0;
            double sumB = 0;

            for (int i = 0; i < a.Length; i++)
            {
                // Each product is formed in float and then widened to double when added to the
                // running sums.
                dot += a[i] * b[i];
                sumA += a[i] * a[i];
                sumB += b[i] * b[i];
            }

            // A zero norm would divide by zero, so it is treated the same as invalid input.
            if (sumA <= 0 || sumB <= 0)
                return -1;

            return dot / (Math.Sqrt(sumA) * Math.Sqrt(sumB));
        }

        /// <summary>
        /// Turns the category attributes JSON into attribute objects with their allowed values,
        /// each stamped with categoryId. A blank body or a missing categoryAttributes array yields
        /// an empty list, while malformed JSON throws from JObject.Parse. Missing numeric fields
        /// become 0 and missing flags become false.
        /// </summary>
        private List<N11CategoryAttribute> ParseN11CategoryAttributesFromJson(string body, long categoryId)
        {
            var result = new List<N11CategoryAttribute>();

            if (string.IsNullOrWhiteSpace(body))
                return result;

            JObject root = JObject.Parse(body);
            JArray attrs = root["categoryAttributes"] as JArray;

            if (attrs == null)
                return result;

            foreach (JToken attrToken in attrs)
            {
                var at = new N11CategoryAttribute
                {
                    CategoryId = categoryId,
                    AttributeId = attrToken["attributeId"] != null ? attrToken["attributeId"].Value<long>() : 0,
                    AttributeName = SafeString(attrToken["attributeName"]),
                    IsMandatory = attrToken["isMandatory"] != null && attrToken["isMandatory"].Value<bool>(),
                    IsVariant = attrToken["isVariant"] != null && attrToken["isVariant"].Value<bool>(),
                    IsSlicer = attrToken["isSlicer"] != null && attrToken["isSlicer"].Value<bool>(),
                    IsCustomValue = attrToken["isCustomValue"] != null && attrToken["isCustomValue"].Value<bool>(),
                    AttributeOrder = attrToken["attributeOrder"] != null ? attrToken["attributeOrder"].Value<int>() : 0,
                    Values = new List<N11AttributeValue>()
                };

                JArray values = attrToken["attributeValues"] as JArray;
                if (values != null)
                {
                    foreach (JToken valToken in values)
                    {
                        at.Values.Add(new N11AttributeValue
                        {
                            Id = valToken["id"] != null ? valToken["id"].Value<long>() : 0,
                            Value = SafeString(valToken["value"])
                        });
                    }
                }

                result.Add(at);
            }

            // Mandatory attributes come first, because true sorts above false in descending order.
            // Then come attributeOrder ascending and then name, so attributes sharing an order
            // still come out in a fixed sequence.
            return result
                .OrderByDescending(x => x.IsMandatory)
                .ThenBy(x => x.AttributeOrder)
                .ThenBy(x => x.AttributeName)
                .ToList();
        }

        /// <summary>
        /// Stores one product's category match: the header row, attribute detail rows and variant
        /// rows. All are written in one transaction, so an exception before Commit leaves the
        /// database as it was once the transaction is disposed. Returns the stored version, the
        /// header id and whether a new header row was inserted. selections must not be null.
        /// </summary>
        private async Task<Tuple<int, long, bool>> SaveProductBasedMatchAsync(
            ProductRecord product,
            CategoryCandidate category,
            List<ProductAttributeSelection> selections,
            List<ProductBasedVariantMatchRow> variantRows,
            bool createNewVersion)
        {
            // Rows with neither a value id nor a custom value are dropped, so attributes left
            // empty are not stored.
            selections = selections
                    .Where(x =>
                        !string.IsNullOrWhiteSpace(x.AttrValueId) ||
                        !string.IsNullOrWhiteSpace(x.CustomValue)
                    )
                    .ToList();

            // WAL journal mode and a 15000 ms busy timeout let this write wait for other
            // connections instead of failing at once on a locked database.
            using (var conn = new SQLiteConnection(
                "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"
            ))
            {
                await conn.OpenAsync();

                using (var tx = conn.BeginTransaction())
                {
                    var baslikKaydi = await SaveHeaderVersionAsync(conn, tx, product, category, createNewVersion);
                    long eslestirmeId = baslikKaydi.Item1;

                    // Existing detail rows for this header are deleted and rewritten, so the
                    // stored set always equals the filtered selections. When a new header row was
                    // just inserted, this delete finds nothing.
                    using (var delCmd = new SQLiteCommand(@"
DELETE FROM urun_bazli_kategori_eslestirme_detay
WHERE eslestirme_id = @id;
", conn, tx))
                    {
                        delCmd.Parameters.AddWithValue("@id", eslestirmeId);
                        await delCmd.ExecuteNonQueryAsync();
                    }

                    foreach (var s in selections)
                    {
                        using (var cmd = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme_detay
(eslestirme_id, attribute_name, required, allow_custom, custom_value, attribute_values_name, attribute_id, attr_value_id, is_variant, is_slicer, attribute_order)
VALUES (@eid, @an, @req, @ac, @cv, @avn, @aid, @avid, @iv, @is, @ao);
", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@eid", eslestirmeId);
                            cmd.Parameters.AddWithValue("@an", s.AttributeName ?? "");
                            cmd.Parameters.AddWithValue("@req", s.Required ?? "");
                            cmd.Parameters.AddWithValue("@ac", s.AllowCustom ?? "");
                            cmd.Parameters.AddWithValue("@cv", s.CustomValue ?? "");
                            cmd.Parameters.AddWithValue("@avn", s.AttributeValuesName ?? "");
                            cmd.Parameters.AddWithValue("@aid", s.AttributeId ?? "");
                            cmd.Parameters.AddWithValue("@avid", s.AttrValueId ?? "");
                            // The two flag columns default to "0" when unset, unlike the other
                            // columns, which default to an empty string.
                            cmd.Parameters.AddWithValue("@iv", s.IsVariant ?? "0");
                            cmd.Parameters.AddWithValue("@is", s.IsSlicer ?? "0");
                            cmd.Parameters.AddWithValue("@ao", s.AttributeOrder ?? "");

                            await cmd.ExecuteNonQueryAsync();
                        }
                    }

                    // Shares conn and tx, so variant rows commit or roll back together with the
                    // header and details.
                    await SaveProductBasedVariantMatchesAsync(conn, tx, eslestirmeId, variantRows);

                    // The version is read back because SaveHeaderVersionAsync returns only the id,
                    // and an updated row keeps its existing version. It stays 1 if the read
                    // returns nothing.
                    int savedVersion = 1;
                    using (var versionCmd = new SQLiteCommand(@"SELECT versiyon FROM urun_bazli_kategori_eslestirme WHERE id = @id LIMIT 1;", conn, tx))
                    {
                        versionCmd.Parameters.AddWithValue("@id", eslestirmeId);
                        object scalar = await versionCmd.ExecuteScalarAsync();
                        if (scalar != null && scalar != DBNull.Value)
                            savedVersion = Convert.ToInt32(scalar);
                    }

                    tx.Commit();
                    return Tuple.Create(savedVersion, eslestirmeId, baslikKaydi.Item2);
                }
            }
        }

        /// <summary>
        /// Removes a match completely: detail rows, then variant rows, then the header row. All
        /// three deletes share one transaction, so a failure part way leaves every row in place.
        /// Child rows go before the header they refer to.
        /// </summary>
        private async Task DeleteMatchRowAsync(long eslestirmeId)
        {
            using (var conn = new SQLiteConnection(
                "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"
            ))
            {
                await conn.OpenAsync();

                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand(@"
DELETE FROM urun_bazli_kategori_eslestirme_detay
WHERE eslestirme_id = @id;
", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", eslestirmeId);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    using (var cmd = new SQLiteCommand(@"
DELETE FROM urun_bazli_varyant_eslestirme
WHERE eslestirme_id = @id;
", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", eslestirmeId);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    using (var cmd = new SQLiteCommand(@"
DELETE FROM urun_bazli_kategori_eslestirme
WHERE id = @id;
", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", eslestirmeId);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Picks the header row for the save and returns its id, with true for an inserted row and
        /// false for an updated one. With createNewVersion, a new row always gets the next version
        /// for this supplier and product code. Otherwise the highest-version row is updated in
        /// place, or version 1 is inserted when none exists. Must run on the caller's connection
        /// and transaction.
        /// </summary>
        private async Task<Tuple<long, bool>> SaveHeaderVersionAsync(
            SQLiteConnection conn,
            SQLiteTransaction tx,
            ProductRecord product,
            CategoryCandidate category,
            bool createNewVersion)
        {
            // Keeps only the last segment of the category path, so "A > B > C" becomes "C". An
            // empty or null path gives an empty string.
            string pcat = (category.FullPath ?? "").Split('>').LastOrDefault()?.Trim() ?? "";

            if (createNewVersion)
            {
                int nextVersion = 1;

                // IFNULL covers the first save: with no rows MAX is NULL, so the next version is 0
                // + 1 = 1. With versions 1 to 3 stored, it is 4. The read and the insert share the
                // transaction passed in.
                using (var versionCmd = new SQLiteCommand(@"
SELECT IFNULL(MAX(versiyon), 0) + 1
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11'
  AND tedarikci = @t
  AND urun_kodu = @u;", conn, tx))
                {
                    versionCmd.Parameters.AddWithValue("@t", product.KaynakAdi ?? "");
                    versionCmd.Parameters.AddWithValue("@u", product.UrunKodu ?? "");

                    object scalar = await versionCmd.ExecuteScalarAsync();
                    if (scalar != null && scalar != DBNull.Value)
                        nextVersion = Convert.ToInt32(scalar);
                }

                using (var versionCmd = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme
(platform, magaza, tedarikci, urun_kodu, versiyon, urun_adi, sizin_kategoriniz, pazaryeri_kategorisi, pazaryeri_kategori_tam_yolu, pazaryeri_kategori_id)
VALUES ('N11', '', @t, @u, @v, @ua, @sk, @pk, @pty, @pid);", conn, tx))
                {
                    versionCmd.Parameters.AddWithValue("@t", product.KaynakAdi ?? "");
                    versionCmd.Parameters.AddWithValue("@u", product.UrunKodu ?? "");
                    versionCmd.Parameters.AddWithValue("@v", nextVersion);
                    versionCmd.Parameters.AddWithValue("@ua", product.UrunAdi ?? "");
                    versionCmd.Parameters.AddWithValue("@sk", product.KategoriYolu ?? "");
                    versionCmd.Parameters.AddWithValue("@pk", pcat);
                    versionCmd.Parameters.AddWithValue("@pty", category.FullPath ?? "");
                    versionCmd.Parameters.AddWithValue("@pid", category.CategoryId.ToString());

                    await versionCmd.ExecuteNonQueryAsync();
                }

                // last_insert_rowid is tracked per connection, so it must run on conn right after
                // the insert to return the new header's id.
                using (var lastIdCmd = new SQLiteCommand("SELECT last_insert_rowid();", conn, tx))
                {
                    long newId = Convert.ToInt64(await lastIdCmd.ExecuteScalarAsync());
                    return Tuple.Create(newId, true);
                }
            }
            else
            {
                object existingId;
                using (var findCmd = new SQLiteCommand(@"
SELECT id
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11'
  AND tedarikci = @t
  AND urun_kodu = @u
ORDER BY versiyon DESC
LIMIT 1;", conn, tx))
                {
                    findCmd.Parameters.AddWithValue("@t", product.KaynakAdi ?? "");
                    findCmd.Parameters.AddWithValue("@u", product.UrunKodu ?? "");
                    existingId = await findCmd.ExecuteScalarAsync();
                }

                // Only the newest version is updated, and older versions keep their stored
                // category. This update also sets guncelleme_tarihi to the local time, which the
                // inserts here do not set.
                if (existingId != null && existingId != DBNull.Value)
                {
                    using (var varCmd = new SQLiteCommand(@"
UPDATE urun_bazli_kategori_eslestirme
SET magaza = '',
    urun_adi = @ua,
    sizin_kategoriniz = @sk,
    pazaryeri_kategorisi = @pk,
    pazaryeri_kategori_tam_yolu = @pty,
    pazaryeri_kategori_id = @pid,
    guncelleme_tarihi = datetime('now','localtime')
WHERE id = @id;", conn, tx))
                    {
                        varCmd.Parameters.AddWithValue("@ua", product.UrunAdi ?? "");
                        varCmd.Parameters.AddWithValue("@sk", product.KategoriYolu ?? "");
                        varCmd.Parameters.AddWithValue("@pk", pcat);
                        varCmd.Parameters.AddWithValue("@pty", category.FullPath ?? "");
                        varCmd.Parameters.AddWithValue("@pid", category.CategoryId.ToString());
                        varCmd.Parameters.AddWithValue("@id", existingId);

                        await varCmd.ExecuteNonQueryAsync();
                    }

                    return Tuple.Create(Convert.ToInt64(existingId), false);
                }

                // No row exists yet for this supplier and product code, so the first header starts
                // at version 1.
                using (var varCmd = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme
(platform, magaza, tedarikci, urun_kodu, versiyon, urun_adi, sizin_kategoriniz, pazaryeri_kategorisi, pazaryeri_kategori_tam_yolu, pazaryeri_kategori_id)
VALUES ('N11', '', @t, @u, 1, @ua, @sk, @pk, @pty, @pid);", conn, tx))
                {
                    varCmd.Parameters.AddWithValue("@t", product.KaynakAdi ?? "");
                    varCmd.Parameters.AddWithValue("@u", product.UrunKodu ?? "");
                    varCmd.Parameters.AddWithValue("@ua", product.UrunAdi ?? "");
                    varCmd.Parameters.AddWithValue("@sk", product.KategoriYolu ?? "");
                    varCmd.Parameters.AddWithValue("@pk", pcat);
                    varCmd.Parameters.AddWithValue("@pty", category.FullPath ?? "");
                    varCmd.Parameters.AddWithValue("@pid", category.CategoryId.ToString());

                    await varCmd.ExecuteNonQueryAsync();
                }

                using (var lastIdCmd = new SQLiteCommand("SELECT last_insert_rowid();", conn, tx))
                {
                    long newId = Convert.ToInt64(await lastIdCmd.ExecuteScalarAsync());
                    return Tuple.Create(newId, true);
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank key from the yapay_zeka table, trimmed. It returns an empty
        /// string when the database file is missing or no such row exists. The connection and query
        /// run synchronously and block the calling thread.
        /// </summary>
        private string GetOpenAiApiKey()
        {
            if (!File.Exists(_openCartDbPath))
                return "";

            using (var conn = new SQLiteConnection(
                "Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"
            ))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
SELECT key
FROM yapay_zeka
WHERE key IS NOT NULL AND TRIM(key) <> ''
LIMIT 1;", conn))
                {
                    object result = cmd.ExecuteScalar();
                    return result != null
                        ? (result.ToString() ?? "").Trim()
                        : "";
                }
            }
        }

        /// <summary>
        /// Turns HTML into one line of plain text. Entities are decoded first, so encoded tags such
        /// as &amp;lt;br&amp;gt; become real tags and are stripped as well. Example:
        /// "&lt;p&gt;İyi&amp;nbsp;&lt;b&gt;ürün&lt;/b&gt;&lt;/p&gt;" is decoded, loses its tags and
        /// has its spaces collapsed, giving "İyi ürün".
        /// </summary>
        private string CleanText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string result = WebUtility.HtmlDecode(text);

            result = result.Replace("<br />", " ")
                           .Replace("<br/>", " ")
                           .Replace("<br>", " ")
                           .Replace("</p>", " ")
                           .Replace("<p>", " ")
                           .Replace("&nbsp;", " ");

            // Any remaining tag, not only those listed above, becomes a space so the words on
            // either side do not run together. The lazy .*? stops at the first > so text between
            // two tags is kept.
            result = System.Text.RegularExpressions.Regex.Replace(result, "<.*?>", " ");
            // \s also matches the non-breaking space produced by decoding &nbsp;, so it collapses
            // along with ordinary whitespace before the final trim.
            result = System.Text.RegularExpressions.Regex.Replace(result, "\\s+", " ").Trim();
            return result;
        }

        private string CleanDescriptionForAi(string text)
        {
            return CleanText(text);
        }

        /// <summary>
        /// Trims the text and cuts it to at most maxLength characters, preferring a word boundary.
        /// The last space at or before index maxLength is used only when it lies past half of
        /// maxLength; otherwise the cut is hard. Example: with maxLength 10 and a space at index 7,
        /// the first 7 characters are kept. If the only space is at index 3 (not above 5), the
        /// first 10 are kept.
        /// </summary>
        private string LimitText(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var s = text.Trim();
            if (s.Length <= maxLength)
                return s;

            int lastSpace = s.LastIndexOf(' ', Math.Min(maxLength, s.Length - 1));
            if (lastSpace > maxLength / 2)
                return s.Substring(0, lastSpace).Trim();

            return s.Substring(0, maxLength).Trim();
        }

        /// <summary>
        /// Maps a few English color names to Turkish, compared case-insensitively after trimming,
        /// and both "gray" and "grey" give "Gri". Any other value, including one already in
        /// Turkish, comes back trimmed with its original casing. Blank input gives an empty string.
        /// </summary>
        private string NormalizeColorToTurkish(string color)
        {
            if (string.IsNullOrWhiteSpace(color))
                return "";

            var c = color.Trim().ToLowerInvariant();

            switch (c)
            {
                case "black": return "Siyah";
                case "white": return "Beyaz";
                case "blue": return "Mavi";
                case "red": return "Kırmızı";
                case "green": return "Yeşil";
                case "yellow": return "Sarı";
                case "brown": return "Kahverengi";
                case "grey":
                case "gray": return "Gri";
                case "multicolor": return "Çok Renkli";
                default: return color.Trim();
            }
        }
    }
}
