/*
 * Builds embeddings for active Pazarama leaf categories. It reads their ids and path names from
 * the Pazarama SQLite database and normalizes the separators. For each category that has no stored
 * vector yet, it requests an OpenAI embedding and upserts it through PazaramaCategoryVectorStore
 * into the OpenCart-side database. Because ids that are already stored are skipped, repeated runs
 * continue where earlier ones stopped, and maxCount caps only the new embeddings made in one run.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Embeddings;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class PazaramaCategoryIndexer
    {
        /// <summary>
        /// Source database holding kategori_listesi; category rows are only read from it.
        /// </summary>
        private readonly string _pazaramaConnStr;
        /// <summary>
        /// Target database where PazaramaCategoryVectorStore keeps the vectors.
        /// </summary>
        private readonly string _opencartConnStr;

        /// <summary>
        /// SQLite connection string parametreleri ile kurucu.
        /// </summary>
        public PazaramaCategoryIndexer(string pazaramaSqliteConnectionString, string opencartSqliteConnectionString)
        {
            _pazaramaConnStr = pazaramaSqliteConnectionString;
            _opencartConnStr = opencartSqliteConnectionString;
        }

        public async Task<int> BuildLeafEmbeddingsAsync(string apiKey, int maxCount, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API anahtarı boş.", nameof(apiKey));

            // ✅ PAZARAMA: kategori_listesi platform='Pazarama', is_leaf='1' string'i (Pazarama'ya özgü)
            var leafCategories = new List<(string Id, string FullPath)>();

            using (var conn = new SQLiteConnection(_pazaramaConnStr))
            {
                await conn.OpenAsync(ct);

                // The flags are compared as the text '1', so rows that store them in another form
                // are not picked up. category_name already holds the whole path and is embedded as
                // it is, without walking parent ids.
                const string sql = @"
SELECT category_id, category_name
FROM kategori_listesi
WHERE platform = 'Pazarama'
  AND is_leaf = '1'
  AND aktif_pasif = '1';";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var rd = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rd.ReadAsync(ct))
                    {
                        string id = rd["category_id"]?.ToString();
                        string fullPath = rd["category_name"]?.ToString();

                        // Rows with a blank id or name are dropped before Normalize, so Normalize
                        // never gets blank input here.
                        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(fullPath))
                            leafCategories.Add((id, Normalize(fullPath)));
                    }
                }
            }

            var store = new PazaramaCategoryVectorStore(_opencartConnStr);
            // The table has to exist before VectorExistsAsync queries it inside the loop.
            await store.EnsureTableAsync(ct);

            var client = new OpenAI.Embeddings.EmbeddingClient("text-embedding-3-small", apiKey);

            int done = 0;

            foreach (var item in leafCategories)
            {
                if (ct.IsCancellationRequested) break;
                // A maxCount of zero or less returns 0 without any API call.
                if (done >= maxCount) break;
                if (await store.VectorExistsAsync(item.Id, ct)) continue;

                // Only cancellation is caught; any other API or database error leaves the method
                // and reaches the caller.
                try
                {
                    var res = await client.GenerateEmbeddingAsync(item.FullPath, cancellationToken: ct);
                    float[] v = res.Value.ToFloats().ToArray();

                    await store.UpsertAsync(item.Id, item.FullPath, v, ct);

                    done++;
                    // Short pause after each successful request. A cancelled delay lands in the
                    // catch below, and the next iteration's cancellation check ends the loop.
                    await Task.Delay(100, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // sessiz atla
                }
            }

            return done;
        }

        /// <summary>
        /// Puts one space on each side of every '&gt;' and collapses repeated spaces, so
        /// "Giyim&gt;Kadın  &gt; Elbise" becomes "Giyim &gt; Kadın &gt; Elbise". Blank input
        /// returns null.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            s = s.Replace(">", " > ");
            while (s.Contains("  ")) s = s.Replace("  ", " ");

            return s.Trim();
        }
    }
}
