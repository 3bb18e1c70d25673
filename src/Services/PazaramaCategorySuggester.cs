/*
 * Ranks stored Pazarama category vectors against a query text. The query is turned into a vector
 * by QwenVektorServisi, and every row of pazarama_category_vectors is decoded and scored by cosine
 * similarity. The topK best rows are returned, highest first. Rows whose vector length differs
 * from the query's are counted instead of scored, and that count goes to
 * QwenVektorServisi.BoyutKontrol after the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysMath = System.Math;
using SysLinq = System.Linq.Enumerable;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class PazaramaCategorySuggester
    {
        /// <summary>
        /// The same database is passed to the vector-preparation call and read for candidates.
        /// </summary>
        private readonly string _connStr;
        private readonly string _apiKey;

        public PazaramaCategorySuggester(string sqliteConnectionString, string openAiApiKey)
        {
            _connStr = sqliteConnectionString;
            _apiKey = openAiApiKey;
        }

        public async Task<List<Suggestion>> SuggestAsync(string queryText, int topK, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(queryText))
                return new List<Suggestion>();

            // Yerel vektör tablosu hazırlanır; sorgu vektörü aynı servisle üretilir.
            await QwenVektorServisi.YerelVektorleriHazirlaAsync(_connStr, "pazarama_category_vectors", "Pazarama", ct);
            float[] queryVec = await QwenVektorServisi.SorguVektoruAlAsync(queryText, "Pazarama", ct, null);
            // Counts rows skipped because their vector length does not match the query's.
            int uyumsuzBoyut = 0;
            // An empty or null query vector returns an empty list before any row is read.
            if (queryVec == null || queryVec.Length == 0) return new List<Suggestion>();

            // Aday vektörleri tablodan oku ve kosinüs benzerliğiyle skorla.
            var candidates = new List<Suggestion>(256);

            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct);
                const string sql = "SELECT category_id, full_path, vector_json FROM pazarama_category_vectors;";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var rdr = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        string id = rdr["category_id"].ToString();
                        string fullPath = rdr["full_path"].ToString();
                        string vecJson = rdr["vector_json"].ToString();

                        float[] v = QwenVektorServisi.VektorCoz(vecJson);
                        if (v == null || v.Length == 0) continue;
                        // Cosine similarity needs equal lengths, so mismatched rows are counted
                        // but not scored.
                        if (v.Length != queryVec.Length) { uyumsuzBoyut++; continue; }

                        double cos = CosineSimilarity(queryVec, v);
                        candidates.Add(new Suggestion { CategoryId = id, FullPath = fullPath, Score = cos });
                    }
                }
            }

            // Boyutu uyuşmayan vektör sayısı servise bildirilir.
            QwenVektorServisi.BoyutKontrol(candidates.Count, uyumsuzBoyut, "Pazarama");

            // Every candidate is sorted, not only the best ones. A topK of 0 or less still returns
            // one result when there is any candidate.
            return candidates
                .OrderByDescending(x => x.Score)
                .Take(SysMath.Max(1, topK))
                .ToList();
        }

        /// <summary>
        /// Example: a=[1,0] and b=[1,1] give dot 1 and norms 1 and √2, so the score is about 0.707.
        /// Results fall between -1 and 1.
        /// </summary>
        private static double CosineSimilarity(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0) return 0;
            if (a.Length != b.Length) return 0;

            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < a.Length; i++)
            {
                double x = a[i], y = b[i];
                dot += x * y;
                na += x * x;
                nb += y * y;
            }

            double denom = SysMath.Sqrt(na) * SysMath.Sqrt(nb);
            // A zero norm (an all-zero vector) or a NaN denominator scores 0 instead of dividing
            // by zero.
            if (!(denom > 0)) return 0;
            return dot / denom;
        }

        /// <summary>
        /// One ranked result; Score is its cosine similarity to the query vector.
        /// </summary>
        public sealed class Suggestion
        {
            public string CategoryId { get; set; }
            public string FullPath { get; set; }
            public double Score { get; set; }
        }
    }
}
