/*
 * Keeps one embedding row per Pazarama category in the pazarama_category_vectors table of the
 * OpenCart-side SQLite database. The vector is stored as a JSON array of floats, next to a UTC
 * timestamp. EnsureTableAsync has to run before the other calls, and each call opens and closes
 * its own connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class PazaramaCategoryVectorStore
    {
        private readonly string _opencartConnStr;

        public PazaramaCategoryVectorStore(string opencartSqliteConnectionString)
        {
            _opencartConnStr = opencartSqliteConnectionString;
        }

        /// <summary>pazarama_category_vectors tablosunu yoksa oluşturur.</summary>
        public async Task EnsureTableAsync(CancellationToken ct)
        {
            using (var conn = new System.Data.SQLite.SQLiteConnection(_opencartConnStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                // The primary key on category_id is what the upsert's ON CONFLICT clause depends
                // on.
                const string sql = @"
CREATE TABLE IF NOT EXISTS pazarama_category_vectors (
  category_id TEXT PRIMARY KEY,
  full_path TEXT NOT NULL,
  vector_json TEXT NOT NULL,
  updated_utc TEXT NOT NULL
);";

                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                {
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Inserts a new row or, when the id already exists, replaces its path, vector and
        /// timestamp in place, so re-indexing a category never adds a second row.
        /// </summary>
        public async Task UpsertAsync(string categoryId, string fullPath, float[] vector, CancellationToken ct)
        {
            // For example, the array [0.5, -1.25] is stored as the text "[0.5,-1.25]".
            string vecJson = JsonConvert.SerializeObject(vector);
            // The round-trip "o" format writes ISO 8601 text that keeps the UTC kind and full
            // precision.
            string utc = DateTime.UtcNow.ToString("o");

            using (var conn = new System.Data.SQLite.SQLiteConnection(_opencartConnStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                const string sql = @"
INSERT INTO pazarama_category_vectors(category_id, full_path, vector_json, updated_utc)
VALUES(@id, @path, @vec, @utc)
ON CONFLICT(category_id) DO UPDATE SET
  full_path=excluded.full_path,
  vector_json=excluded.vector_json,
  updated_utc=excluded.updated_utc;";

                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    cmd.Parameters.AddWithValue("@path", fullPath);
                    cmd.Parameters.AddWithValue("@vec", vecJson);
                    cmd.Parameters.AddWithValue("@utc", utc);

                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Kategori için vektör kaydı olup olmadığını döndürür.</summary>
        public async Task<bool> VectorExistsAsync(string categoryId, CancellationToken ct)
        {
            using (var conn = new System.Data.SQLite.SQLiteConnection(_opencartConnStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                using (var cmd = new System.Data.SQLite.SQLiteCommand(
                    "SELECT 1 FROM pazarama_category_vectors WHERE category_id=@id LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", categoryId);
                    // ExecuteScalar returns null when the query finds no row, so any matching row
                    // gives true.
                    object result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    return result != null;
                }
            }
        }
    }
}
