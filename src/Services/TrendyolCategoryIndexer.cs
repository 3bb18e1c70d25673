/*
 * Builds embeddings for Trendyol leaf categories and stores them in trendyol_category_vectors. It
 * loads the category tree through TrendyolCategoryPathService, keeps only the leaf ids, makes sure
 * the vector table exists, and then, for each leaf that has no stored vector yet, embeds its " >
 * "-joined full path with the OpenAI text-embedding-3-small model and upserts the result. A run
 * stops after maxCount new vectors or on cancellation and returns how many it wrote, so a later
 * call picks up where the earlier one stopped.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Embeddings;
using Opencart_Pazaryeri_Entegrasyonu.Data;

namespace Opencart_Pazaryeri_Entegrasyonu.Services;

public sealed class TrendyolCategoryIndexer
{
    private readonly string _connStr;

    public TrendyolCategoryIndexer(string sqliteConnectionString)
    {
        _connStr = sqliteConnectionString;
    }

    public async Task<int> BuildLeafEmbeddingsAsync(string apiKey, int maxCount, CancellationToken ct)
    {
        // An empty key is rejected before any database work starts.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("API anahtarı boş.", nameof(apiKey));

        var pathService = new TrendyolCategoryPathService(_connStr);
        var nodes = await pathService.LoadAllAsync(ct);

        var leafIds = new List<string>();

        foreach (var kv in nodes)
        {
            if (kv.Value.IsLeaf)
                leafIds.Add(kv.Key);
        }

        var vecStore = new TrendyolCategoryVectorStore(_connStr);
        // The table has to exist before VectorExistsAsync queries it below.
        await vecStore.EnsureTableAsync(ct);

        var client = new EmbeddingClient(model: "text-embedding-3-small", apiKey: apiKey);

        int done = 0;

        foreach (var id in leafIds)
        {
            if (ct.IsCancellationRequested) break;
            // maxCount limits only newly written vectors, and leaves skipped because they already
            // have a vector do not count toward it; a maxCount of 0 or less writes nothing.
            if (done >= maxCount) break;

            if (await VectorExistsAsync(id, ct)) continue;

            var fullPath = TrendyolCategoryPathService.BuildFullPath(id, nodes);
            // Leaves whose path comes out empty are skipped without calling the API.
            if (string.IsNullOrWhiteSpace(fullPath)) continue;

            try
            {
                var r = await client.GenerateEmbeddingAsync(fullPath, cancellationToken: ct);
                float[] vec = r.Value.ToFloats().ToArray();
                await vecStore.UpsertAsync(id, fullPath, vec, ct);
                done++;

                // A 100 ms pause follows each successful write. If cancellation happens during the
                // pause, it throws and is caught below.
                await Task.Delay(100, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation ends the loop and returns the count so far. Any other exception
                // leaves the method, while vectors already written stay stored.
                break;
            }
        }

        return done;
    }

    /// <summary>
    /// Opens a connection for each check. ExecuteScalar returns null when no row matches, so the
    /// result is true only if a row for the id exists.
    /// </summary>
    private async Task<bool> VectorExistsAsync(string categoryId, CancellationToken ct)
    {
        using var conn = new SQLiteConnection(_connStr);

        await conn.OpenAsync(ct);

        using var cmd = new SQLiteCommand(
            "SELECT 1 FROM trendyol_category_vectors WHERE category_id=@id LIMIT 1;",
            conn);

        cmd.Parameters.AddWithValue("@id", categoryId);

        var x = await cmd.ExecuteScalarAsync(ct);
        return x != null;
    }
}
