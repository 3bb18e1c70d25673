/*
 * Ranks stored category vectors against a query text by cosine similarity. First it asks
 * QwenVektorServisi to prepare the local vectors for the same store and table. It then gets the
 * query vector from QwenVektorServisi.SorguVektoruAlAsync. Each row of
 * hepsiburada_category_vectors is decoded with VektorCoz and scored when its length matches the
 * query vector. Rows of another length are counted and passed to BoyutKontrol. The highest scores
 * are returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Embeddings;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class HbCategorySuggester
    {
        private readonly string _storeConnStr;
        private readonly string _apiKey;

        public HbCategorySuggester(string storeSqliteConnStr, string openAiApiKey)
        {
            _storeConnStr = storeSqliteConnStr;
            _apiKey = openAiApiKey;
        }

        /// <summary>
        /// Returns an empty list when the query is blank or no query vector comes back. A topK
        /// below 1 is treated as 1. siraDurumu is passed through to SorguVektoruAlAsync unchanged.
        /// </summary>
        public async Task<List<Suggestion>> SuggestAsync(
            string queryText,
            int topK,
            CancellationToken ct,
            IProgress<string> siraDurumu = null)
        {
            if (string.IsNullOrWhiteSpace(queryText))
                return new List<Suggestion>();

            await QwenVektorServisi.YerelVektorleriHazirlaAsync(
                _storeConnStr, "hepsiburada_category_vectors", "Hepsiburada", ct);
            var queryVec = await QwenVektorServisi.SorguVektoruAlAsync(queryText, "Hepsiburada", ct,
                siraDurumu);

            // Counts stored vectors whose length differs from the query vector's length.
            int uyumsuzBoyut = 0;
            if (queryVec == null || queryVec.Length == 0)
                return new List<Suggestion>();

            var all = new List<Suggestion>(256);

            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SQLiteCommand(
                    "SELECT category_id, full_path, vector_json FROM hepsiburada_category_vectors;", conn))
                using (var rdr = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        var cid = rdr["category_id"]?.ToString();
                        var path = rdr["full_path"]?.ToString();
                        var json = rdr["vector_json"]?.ToString();

                        // A NULL column reads as DBNull, whose ToString is empty, so rows without
                        // an id or a vector are skipped here. They are not counted as mismatched.
                        if (string.IsNullOrEmpty(cid) || string.IsNullOrEmpty(json))
                            continue;

                        var v = QwenVektorServisi.VektorCoz(json);
                        if (v == null || v.Length == 0) continue;

                        // Cosine similarity needs vectors of equal length, so mismatched rows are
                        // left out of the ranking.
                        if (v.Length != queryVec.Length)
                        {
                            uyumsuzBoyut++;
                            continue;
                        }

                        double score = CosineSimilarity(queryVec, v);

                        all.Add(new Suggestion
                        {
                            CategoryId = cid,
                            FullPath = path,
                            Score = score
                        });
                    }
                }
            }

            // Called only after every row has been read, with the number of scored rows and the
            // number of mismatched rows.
            QwenVektorServisi.BoyutKontrol(all.Count, uyumsuzBoyut, "Hepsiburada");

            // The whole table is scored in memory before sorting. OrderByDescending is stable, so
            // equal scores keep the order in which rows were read.
            return all.OrderByDescending(s => s.Score).Take(Math.Max(1, topK)).ToList();
        }

        /// <summary>
        /// Computes dot(a,b) / (|a|·|b|), summed in double, which gives a value from -1 to 1. For
        /// a=[1,0] and b=[1,1], the dot product is 1 and the norms are 1 and √2, giving about
        /// 0.707. Returns 0 for empty or unequal inputs and for an all-zero vector.
        /// </summary>
        private static double CosineSimilarity(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
                return 0;

            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < a.Length; i++)
            {
                var x = (double)a[i];
                var y = (double)b[i];
                dot += x * y;
                na += x * x;
                nb += y * y;
            }

            var denom = Math.Sqrt(na) * Math.Sqrt(nb);
            if (denom <= 0) return 0;

            return dot / denom;
        }

        /// <summary>
        /// FullPath is an empty string when the stored path is NULL.
        /// </summary>
        public sealed class Suggestion
        {
            public string CategoryId { get; set; }
            public string FullPath { get; set; }
            public double Score { get; set; }
        }
    }
}
