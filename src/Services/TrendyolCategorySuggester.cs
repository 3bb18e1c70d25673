/*
 * Ranks Trendyol categories for a query text by cosine similarity against every vector in
 * trendyol_category_vectors. SuggestAsync has QwenVektorServisi prepare the local vectors and
 * produce a query vector, then streams every row from SQLite, parses each JSON vector and scores
 * those whose length equals the query's. It passes the scored and mismatched counts to
 * BoyutKontrol and returns the best matches. Only the vector_json column is read, so unlike the
 * Ptt Avm suggester, blob-stored vectors are not handled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services;

public sealed class TrendyolCategorySuggester
{
    public sealed class Suggestion
    {
        public string? CategoryId { get; set; }
        public string? FullPath { get; set; }
        public double Score { get; set; }
    }

    private readonly string _connStr; // "Data Source=my.db"
    private readonly string _apiKey; // OpenAI

    public TrendyolCategorySuggester(string sqliteConnectionString, string openAiApiKey)
    {
        _connStr = sqliteConnectionString;
        _apiKey = openAiApiKey;
    }

    public async Task<List<Suggestion>> SuggestAsync(string queryText, int topK, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(queryText))
            return new List<Suggestion>();

        // Yerel vektörleri hazırla
        await QwenVektorServisi.YerelVektorleriHazirlaAsync(_connStr, "trendyol_category_vectors", "Trendyol", ct);

        // Sorgu vektörünü al
        var queryVec = await QwenVektorServisi.SorguVektoruAlAsync(queryText, "Trendyol", ct);
        int uyumsuzBoyut = 0;
        // A missing or empty query vector returns an empty list before the table is read.
        if (queryVec == null || queryVec.Length == 0)
            return new List<Suggestion>();

        // SQLite'tan tüm kategori vektörlerini oku
        var candidates = new List<Suggestion>(256);

        using (var conn = new SQLiteConnection(_connStr))
        {
            await conn.OpenAsync(ct);

            const string sql = "SELECT category_id, full_path, vector_json FROM trendyol_category_vectors;";

            using (var cmd = new SQLiteCommand(sql, conn))
            using (var rdr = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rdr.ReadAsync(ct))
                {
                    // ToString on a DBNull value gives an empty string, so null columns arrive as
                    // "" rather than null.
                    var categoryId = rdr["category_id"].ToString();
                    var fullPath = rdr["full_path"].ToString();
                    var vecJson = rdr["vector_json"].ToString();

                    var vec = QwenVektorServisi.VektorCoz(vecJson);
                    // Vectors that fail to parse or are empty are skipped without being counted;
                    // only length mismatches go into uyumsuzBoyut.
                    if (vec == null || vec.Length == 0) continue;

                    if (vec.Length != queryVec.Length) { uyumsuzBoyut++; continue; }

                    double sim = CosineSimilarity(queryVec, vec);

                    candidates.Add(new Suggestion
                    {
                        CategoryId = categoryId,
                        FullPath = fullPath,
                        Score = sim
                    });
                }
            }
        }

        // Boyut uyumsuzluğu kontrolü
        QwenVektorServisi.BoyutKontrol(candidates.Count, uyumsuzBoyut, "Trendyol");

        // Math.Max(1, topK) keeps at least one result whenever candidates exist, so a topK of 0 or
        // a negative topK still returns the single best match. Ties keep the order in which rows
        // were read, because OrderByDescending is stable.
        return candidates
            .OrderByDescending(s => s.Score)
            .Take(Math.Max(1, topK))
            .ToList();
    }

    /// <summary>
    /// Example: a=[3,4], b=[4,3] gives dot 24 and norms 5 and 5, so the score is 24/25 = 0.96.
    /// </summary>
    private static double CosineSimilarity(float[] a, float[] b)
    {
        if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            return 0.0;

        double dot = 0, na = 0, nb = 0;

        for (int i = 0; i < a.Length; i++)
        {
            double x = a[i];
            double y = b[i];
            dot += x * y;
            na += x * x;
            nb += y * y;
        }

        // The denominator is zero only when a vector is all zeros, and 0 is returned in that case
        // instead of NaN.
        double denominator = Math.Sqrt(na) * Math.Sqrt(nb);
        
        if (denominator <= 0) 
            return 0.0;
        
        return dot / denominator;
        
    }
}
