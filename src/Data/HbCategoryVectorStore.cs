/*
 * Keeps one embedding per Hepsiburada category in the SQLite table hepsiburada_category_vectors,
 * keyed by category id, with the vector stored as a JSON array next to the category's full path
 * and a UTC timestamp. On a new database, EnsureTableAsync has to run before UpsertAsync, because
 * the upsert relies on the table and its primary key existing. Each call opens and disposes its
 * own connection, so the only state the instance holds is the connection string.
 */
using System;
using System.Data.SQLite;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Data;

public sealed class HbCategoryVectorStore
{
    private readonly string _connectionString;

    public HbCategoryVectorStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task EnsureTableAsync(CancellationToken ct)
    {
        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Both statements use IF NOT EXISTS, so running this on every start leaves an existing
        // table and its rows untouched; the full_path index is separate from the primary key on
        // category_id.
        const string sql = @"
CREATE TABLE IF NOT EXISTS hepsiburada_category_vectors (
    category_id  TEXT PRIMARY KEY,
    full_path    TEXT NOT NULL,
    vector_json  TEXT NOT NULL,
    updated_utc  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_hbcv_path ON hepsiburada_category_vectors(full_path);";

        using var cmd = new SQLiteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task UpsertAsync(string categoryId, string fullPath, float[] vector, CancellationToken ct)
    {
        // System.Text.Json writes a float array as a plain JSON array; a vector {0.5f, -1f}
        // becomes "[0.5,-1]".
        var json = JsonSerializer.Serialize(vector);

        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // ON CONFLICT depends on category_id being the primary key. A second call with the same id
        // overwrites the path, vector and timestamp rather than adding a row.
        const string sql = @"
INSERT INTO hepsiburada_category_vectors (category_id, full_path, vector_json, updated_utc)
VALUES (@id, @path, @vec, @utc)
ON CONFLICT(category_id) DO UPDATE SET
  full_path   = excluded.full_path,
  vector_json = excluded.vector_json,
  updated_utc = excluded.updated_utc;";

        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", categoryId);
        cmd.Parameters.AddWithValue("@path", fullPath);
        cmd.Parameters.AddWithValue("@vec", json);
        // The "o" round-trip format gives an ISO 8601 string, so the TEXT column sorts in time
        // order.
        cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
