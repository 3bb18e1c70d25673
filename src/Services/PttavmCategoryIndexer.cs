/*
 * Builds embeddings for active Pttavm leaf categories. It first loads every category's name and
 * parent id from the Pttavm database, then the ids flagged is_leaf=1 and is_active=1. For each
 * leaf without a stored vector, it rebuilds the path by walking the parent map, requests an OpenAI
 * embedding of that path and writes it through PttavmCategoryVectorStore into the store database.
 * Stored ids are skipped so reruns resume, and maxCount limits only the new embeddings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Embeddings;
using Opencart_Pazaryeri_Entegrasyonu.Data;
using System.Data.SQLite;
using System.Data.Common;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class PttavmCategoryIndexer
    {
        private readonly string _pttConnStr;        // categories kaynağı (Pttavm connection string)
        private readonly string _storeConnStr;      // store tablo connection string

        /// <summary>
        /// SQLite connection string parametreleri ile kurucu.
        /// </summary>
        public PttavmCategoryIndexer(string pttConnStr, string storeConnStr)
        {
            _pttConnStr = pttConnStr;
            _storeConnStr = storeConnStr;
        }

        public async Task<int> BuildLeafEmbeddingsAsync(string apiKey, int maxCount, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API anahtarı boş.", nameof(apiKey));

            var leafIds = new List<int>();
            var names = new Dictionary<int, string>();
            var parents = new Dictionary<int, int?>();

            // Both queries share one connection, and the whole tree is held in memory so building
            // paths needs no further queries.
            using (var conn = new SQLiteConnection(_pttConnStr))
            {
                await conn.OpenAsync(ct);

                using (var cmdAll = new SQLiteCommand("SELECT category_id,name,parent_id FROM categories;", conn))
                using (var dr = await cmdAll.ExecuteReaderAsync(ct))
                {
                    while (await dr.ReadAsync(ct))
                    {
                        int cid = dr.GetInt32(0);
                        string nm = dr.GetString(1);
                        // A NULL parent_id marks a root and ends the path walk there.
                        int? pid = dr.IsDBNull(2) ? (int?)null : dr.GetInt32(2);

                        // A repeated category_id keeps the name and parent of the last row read.
                        names[cid] = nm;
                        parents[cid] = pid;
                    }
                }

                using (var cmdAll = new SQLiteCommand("SELECT category_id FROM categories WHERE is_leaf=1 AND is_active=1;", conn))
                using (var dr = await cmdAll.ExecuteReaderAsync(ct))
                {
                    while (await dr.ReadAsync(ct))
                    {
                        leafIds.Add(dr.GetInt32(0));
                    }
                }
            }

            // ✅ Store tablosunu en başta bir kez hazırlıyoruz
            var store = new Opencart_Pazaryeri_Entegrasyonu.Data.PttavmCategoryVectorStore(_storeConnStr);
            // Prepared once before the loop, ahead of the existence checks and upserts against the
            // store database.
            await store.EnsureTableAsync(ct);

            // ✅ Embedding client
            var client = new OpenAI.Embeddings.EmbeddingClient("text-embedding-3-small", apiKey);

            int done = 0;

            // ✅ Leaf'lerden vektör üret
            foreach (int id in leafIds)
            {
                if (ct.IsCancellationRequested) break;
                // A maxCount of zero or less returns 0 without any API call.
                if (done >= maxCount) break;

                // Zaten varsa üretme
                if (await VectorExistsAsync(id, ct)) continue;

                // Ağaç yolu bul
                string fullPath = BuildFullPath(id, names, parents);
                // A blank path means no names were found for the leaf, so it is skipped and not
                // counted.
                if (string.IsNullOrWhiteSpace(fullPath)) continue;

                // Only cancellation is caught; other API or database errors reach the caller, and
                // no count is returned.
                try
                {
                    var res = await client.GenerateEmbeddingAsync(fullPath, cancellationToken: ct);
                    float[] v = res.Value.ToFloats().ToArray();

                    await store.UpsertJsonAsync(id, fullPath, v, ct);

                    // done counts only the embeddings written in this run, not the skipped ones.
                    done++;
                    await Task.Delay(100, ct); // rate limit koruması
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // a cancelled wait ends the loop on the next check
                }
            }

            return done;
        }

        // -------------------------
        // Helpers
        // -------------------------
        private static string BuildFullPath(
            int leafId,
            Dictionary<int, string> names,
            Dictionary<int, int?> parents)
        {
            // Example: names {10:"Giyim", 20:"Kadın", 30:"Elbise"} and parents {30:20, 20:10,
            // 10:null}, starting from leaf 30, give "Giyim > Kadın > Elbise".
            var parts = new List<string>();
            int? cur = leafId;

            // The walk stops at a null parent or at an id that is not in names, keeping the parts
            // built so far. A leaf that is not in names yields "".
            while (cur.HasValue && names.ContainsKey(cur.Value))
            {
                parts.Add(names[cur.Value]);
                cur = parents.ContainsKey(cur.Value) ? parents[cur.Value] : (int?)null;
            }

            parts.Reverse();
            return string.Join(" > ", parts.ToArray());
        }

        /// <summary>
        /// Queries the store database directly, not through the store object. Returns true when at
        /// least one row exists for the id.
        /// </summary>
        private async Task<bool> VectorExistsAsync(int categoryId, CancellationToken ct)
        {
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);

                using (var cmd = new SQLiteCommand(
                    "SELECT 1 FROM pttavm_category_vectors WHERE category_id=@id LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    object result = await cmd.ExecuteScalarAsync(ct);
                    return result != null;
                }
            }
        }
    }
}
