/*
 * Creates embedding vectors for leaf categories. It loads every category once through
 * HbCategoryPathService and keeps only the leaves. For each leaf that has no row yet in
 * hepsiburada_category_vectors, it builds the "A > B > C" path and sends it to the OpenAI
 * text-embedding-3-small model. The path and the vector are then stored through
 * HbCategoryVectorStore. Stored leaves are skipped on the next run, so a run stopped by maxCount,
 * cancellation or an API error can be resumed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Data;
using OpenAI.Embeddings;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class HbCategoryIndexer
    {
        private readonly string _hbConnStr;
        private readonly string _storeConnStr;

        public HbCategoryIndexer(string hbSqliteConnStr, string storeSqliteConnStr)
        {
            _hbConnStr = hbSqliteConnStr;
            _storeConnStr = storeSqliteConnStr;
        }

        /// <summary>
        /// Returns how many vectors were newly stored. Leaves that were skipped do not count toward
        /// maxCount, and a maxCount of zero or less stores nothing. Cancellation inside the loop
        /// ends it early and returns the partial count. An embedding or store error that is not
        /// cancellation goes up to the caller, but vectors stored before it stay.
        /// </summary>
        public async Task<int> BuildLeafEmbeddingsAsync(string apiKey, int maxCount, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API anahtarı boş.", nameof(apiKey));

            var pathSvc = new HbCategoryPathService(_hbConnStr);
            var nodes = await pathSvc.LoadAllAsync(ct);

            var leafIds = new List<string>();
            foreach (var kv in nodes)
                if (kv.Value.IsLeaf) leafIds.Add(kv.Key);

            var store = new HbCategoryVectorStore(_storeConnStr);
            // Runs before the loop because VectorExistsAsync queries hepsiburada_category_vectors
            // directly.
            await store.EnsureTableAsync(ct);

            var client = new EmbeddingClient("text-embedding-3-small", apiKey);

            int done = 0;
            foreach (var catId in leafIds)
            {
                if (ct.IsCancellationRequested) break;
                if (done >= maxCount) break;

                // Opens its own connection to the store for each leaf.
                if (await VectorExistsAsync(catId, ct))
                    continue;

                var fullPath = HbCategoryPathService.BuildFullPath(catId, nodes);
                // A leaf whose whole path is blank is skipped without counting.
                if (string.IsNullOrWhiteSpace(fullPath))
                    continue;

                try
                {
                    // Passing null options uses the model's default settings.
                    EmbeddingGenerationOptions opt = null;
                    var resp = await client.GenerateEmbeddingAsync(fullPath, opt, ct);
                    var vec = resp.Value.ToFloats().ToArray();

                    await store.UpsertAsync(catId, fullPath, vec, ct);

                    done++;
                    // Pauses 100 ms after each stored vector. The delay observes ct, so a
                    // cancellation during the pause ends up in the catch below.
                    await Task.Delay(100, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
            }

            return done;
        }

        /// <summary>
        /// Reports whether the store already holds a row for categoryId. A non-null scalar means
        /// the row exists.
        /// </summary>
        private async Task<bool> VectorExistsAsync(string categoryId, CancellationToken ct)
        {
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SQLiteCommand(
                    "SELECT 1 FROM hepsiburada_category_vectors WHERE category_id=@id LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    var x = await cmd.ExecuteScalarAsync(ct);
                    return x != null;
                }
            }
        }
    }
}
