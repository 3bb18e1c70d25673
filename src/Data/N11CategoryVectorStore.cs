/*
 * Keeps one embedding per N11 category in the SQLite table n11_category_vectors, keyed by category
 * id, with the vector as a JSON array beside the category's full path and a UTC timestamp.
 * EnsureTableAsync has to run before UpsertAsync on a new database, because the upsert needs the
 * table and its primary key. Every call opens and disposes its own connection; the instance holds
 * only the connection string.
 */
using System;
using System.Data.SQLite;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Data;

public sealed class N11CategoryVectorStore
{
    private readonly string _connectionString;

    public N11CategoryVectorStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task EnsureTableAsync(CancellationToken ct)
    {
        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // IF NOT EXISTS on both statements lets this run on every start without touching existing
        // rows; full_path gets its own index apart from the category_id primary key.
        const string sql = @"
CREATE TABLE IF NOT EXISTS n11_category_vectors (
    category_id  TEXT PRIMARY KEY,
    full_path    TEXT NOT NULL,
    vector_json  TEXT NOT NULL,
    updated_utc  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_n11cv_path ON n11_category_vectors(full_path);";

        using var cmd = new SQLiteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task UpsertAsync(string categoryId, string fullPath, float[] vector, CancellationToken ct)
    {
        // A float array serializes to a plain JSON array, for example {0.5f, -1f} to "[0.5,-1]".
        var json = JsonSerializer.Serialize(vector);

        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // The conflict target is the primary key, so an existing category_id has its path, vector
        // and timestamp replaced instead of being duplicated.
        const string sql = @"
INSERT INTO n11_category_vectors (category_id, full_path, vector_json, updated_utc)
VALUES (@id, @path, @vec, @utc)
ON CONFLICT(category_id) DO UPDATE SET
  full_path   = excluded.full_path,
  vector_json = excluded.vector_json,
  updated_utc = excluded.updated_utc;";

        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", categoryId);
        cmd.Parameters.AddWithValue("@path", fullPath);
        cmd.Parameters.AddWithValue("@vec", json);
        // The round-trip "o" format stores ISO 8601 text that sorts chronologically.
        cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
