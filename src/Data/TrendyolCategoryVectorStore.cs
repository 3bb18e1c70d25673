/*
 * Keeps one embedding per Trendyol category in the SQLite table trendyol_category_vectors, keyed
 * by category id, with the vector as a JSON array beside the full path and a UTC timestamp.
 * EnsureTableAsync has to run before UpsertAsync on a new database, since the upsert relies on the
 * table and its primary key. Each call uses its own short-lived connection, so the only state held
 * is the connection string.
 */
using System;
using System.Data.SQLite;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Data;

public sealed class TrendyolCategoryVectorStore
{
    private readonly string _connectionString;

    public TrendyolCategoryVectorStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task EnsureTableAsync(CancellationToken ct)
    {
        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Because of IF NOT EXISTS, repeated calls leave the table and its rows in place;
        // full_path is indexed separately from the category_id primary key.
        const string sql = @"
CREATE TABLE IF NOT EXISTS trendyol_category_vectors (
    category_id  TEXT PRIMARY KEY,
    full_path    TEXT NOT NULL,
    vector_json  TEXT NOT NULL,
    updated_utc  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_tcv_path ON trendyol_category_vectors(full_path);";

        using var cmd = new SQLiteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task UpsertAsync(string categoryId, string fullPath, float[] vector, CancellationToken ct)
    {
        // The vector is stored as a JSON array; {0.5f, -1f} becomes "[0.5,-1]".
        var json = JsonSerializer.Serialize(vector);

        using var conn = new SQLiteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // An existing category_id hits the primary-key conflict, and its path, vector and
        // timestamp are overwritten, so each category has at most one row.
        const string sql = @"
INSERT INTO trendyol_category_vectors (category_id, full_path, vector_json, updated_utc)
VALUES (@id, @path, @vec, @utc)
ON CONFLICT(category_id) DO UPDATE SET
  full_path   = excluded.full_path,
  vector_json = excluded.vector_json,
  updated_utc = excluded.updated_utc;";

        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", categoryId);
        cmd.Parameters.AddWithValue("@path", fullPath);
        cmd.Parameters.AddWithValue("@vec", json);
        // ISO 8601 round-trip text keeps the timestamp column sortable by time.
        cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));

        await cmd.ExecuteNonQueryAsync(ct);
    }
}
