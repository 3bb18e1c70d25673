/*
 * Keeps one float vector per PTTAVM category id in the SQLite table pttavm_category_vectors, and
 * each call opens and disposes its own connection from the connection string given at
 * construction. EnsureTable and EnsureTableAsync create the BLOB layout (vector, dim, updated_at)
 * when the table is absent. Upsert stores bytes that are already packed, UpsertAsync packs a
 * float[] through Pack first, and ReadAll returns every row with its bytes unchanged.
 * UpsertJsonAsync reads the live column list and then writes either a JSON text array or packed
 * bytes. Every write is an INSERT OR REPLACE on category_id, so writing the same id again replaces
 * the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Data
{
    /// <summary>
    /// pttavm_category_vectors — integer ID'ler kullanan PTTAVM kategori
    /// vektör deposu.
    /// </summary>
    public sealed class PttavmCategoryVectorStore
    {
        /// <summary>
        /// No connection is held between calls, so the methods share no state other than this
        /// string.
        /// </summary>
        private readonly string _storeConnStr;

        public PttavmCategoryVectorStore(string storeConnStr) { _storeConnStr = storeConnStr; }

        /// <summary>DB init'te çağır — yoksa tabloyu oluşturur.</summary>
        public void EnsureTable()
        {
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Because category_id is the INTEGER PRIMARY KEY, the INSERT OR REPLACE
                    // statements below match and replace rows by category id.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS pttavm_category_vectors (
  category_id INTEGER PRIMARY KEY,
  full_path   TEXT    NOT NULL,
  vector      BLOB    NOT NULL,
  dim         INTEGER NOT NULL,
  updated_at  TEXT    NOT NULL
);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <param name="vec">float32 küçük-endian serileştirilmiş vektör.</param>
        public void Upsert(int categoryId, string fullPath, byte[] vec, int dim)
        {
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR REPLACE INTO pttavm_category_vectors
(category_id, full_path, vector, dim, updated_at)
VALUES (@id, @path, @vec, @dim, @ts)";
                    cmd.Parameters.AddWithValue("@id",   categoryId);
                    // A null path is stored as an empty string so that the NOT NULL constraint on
                    // full_path is met.
                    cmd.Parameters.AddWithValue("@path", fullPath ?? "");
                    // A null vec is bound as DBNull, and the NOT NULL constraint on vector makes
                    // the insert throw.
                    cmd.Parameters.Add("@vec", DbType.Binary).Value = (object)vec ?? DBNull.Value;
                    // dim is stored exactly as passed and is not compared with vec's length, and
                    // ReadAll hands it back unchanged.
                    cmd.Parameters.AddWithValue("@dim",  dim);
                    // Local time at second precision; this fixed-width format sorts as text in
                    // time order.
                    cmd.Parameters.AddWithValue("@ts",   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Tüm vektörleri PackedVectorRow listesi olarak döner.</summary>
        public List<PackedVectorRow> ReadAll()
        {
            var list = new List<PackedVectorRow>();
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // ReadAll reads columns by position (0, 1, 3) and the vector by name, so
                    // changing this select list means changing the reads below.
                    cmd.CommandText = "SELECT category_id, full_path, vector, dim FROM pttavm_category_vectors;";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new PackedVectorRow
                            {
                                CategoryId = r.GetInt32(0),
                                FullPath   = r.GetString(1),
                                Vector     = (byte[])r["vector"],
                                Dim        = r.GetInt32(3),
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>Ham satır.</summary>
        public sealed class PackedVectorRow
        {
            /// <summary>
            /// Vector holds Dim floats of 4 bytes each, so a 3-float row has 12 bytes; nothing here
            /// unpacks them.
            /// </summary>
            public int    CategoryId;
            public string FullPath;
            public byte[] Vector;
            public int    Dim;
        }

        /// <summary>
        /// Uses the same DDL as EnsureTable, so a table made by either method has the same layout.
        /// </summary>
        public async Task EnsureTableAsync(CancellationToken ct)
        {
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS pttavm_category_vectors (
  category_id INTEGER PRIMARY KEY,
  full_path   TEXT    NOT NULL,
  vector      BLOB    NOT NULL,
  dim         INTEGER NOT NULL,
  updated_at  TEXT    NOT NULL
);";
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }


        /// <summary>
        /// Vektörü BLOB olarak yaz: IEEE754 little-endian float (4 bayt × dim).
        /// </summary>
        public async Task UpsertAsync(int categoryId, string fullPath, float[] vector, CancellationToken ct)
        {
            // Pack turns a null or empty vector into a zero-length array, and the dim written
            // below is then 0.
            byte[] bytes = Pack(vector);

            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR REPLACE INTO pttavm_category_vectors
(category_id, full_path, vector, dim, updated_at)
VALUES (@id, @path, @vec, @dim, @ts)";
                    cmd.Parameters.AddWithValue("@id",   categoryId);
                    cmd.Parameters.AddWithValue("@path", fullPath ?? "");
                    cmd.Parameters.Add("@vec", System.Data.DbType.Binary).Value = (object)bytes ?? System.DBNull.Value;
                    cmd.Parameters.AddWithValue("@dim",  vector == null ? 0 : vector.Length);
                    cmd.Parameters.AddWithValue("@ts",   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }

        /// <summary>float[] → byte[] IEEE754 little-endian, dim×4 bayt.</summary>
        private static byte[] Pack(float[] v)
        {
            // Returns an empty array rather than null, so callers can always bind the result as a
            // BLOB.
            if (v == null || v.Length == 0) return new byte[0];
            // Four bytes per float: a vector of 3 floats gives 12 bytes.
            var bytes = new byte[v.Length * 4];
            // The MemoryStream writes straight into the fixed-size array, and BinaryWriter writes
            // each float as 4 little-endian IEEE 754 bytes, so the array is exactly full when the
            // loop ends and stays valid after the streams are disposed.
            using (var ms = new System.IO.MemoryStream(bytes))
            using (var bw = new System.IO.BinaryWriter(ms))
                for (int i = 0; i < v.Length; i++) bw.Write(v[i]);
            return bytes;
        }

        /// <summary>
        /// Vektörü JSON metni olarak vector_json / updated_utc kolonlarına yazar; tablo
        /// EnsureTable ile kurulmuşsa (vector_json yok) BLOB olarak vector / dim / updated_at kolonlarına yazar.
        /// </summary>
        public async Task UpsertJsonAsync(int categoryId, string fullPath, float[] vector, CancellationToken ct)
        {
            // vector must not be null: vector.Length here throws before any connection is opened.
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < vector.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Invariant culture keeps '.' as the decimal mark, so under a Turkish culture 0.5
                // is not written as "0,5", which would split one element into two; [0.5, -1.25]
                // becomes "[0.5,-1.25]".
                sb.Append(vector[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            string json = sb.ToString();

            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);
                // The central vector sync keeps this table with vector_json / updated_utc; a table
                // made by EnsureTable has vector / dim / updated_at instead.
                bool hasJson = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(pttavm_category_vectors);";
                    using (var rdr = await cmd.ExecuteReaderAsync(ct))
                        while (await rdr.ReadAsync(ct))
                            if (string.Equals(Convert.ToString(rdr["name"]), "vector_json", StringComparison.OrdinalIgnoreCase)) hasJson = true;
                }
                using (var cmd = conn.CreateCommand())
                {
                    if (hasJson)
                    {
                        // The JSON layout has no dim column, so the length is carried only by the
                        // JSON array.
                        cmd.CommandText = @"INSERT OR REPLACE INTO pttavm_category_vectors
(category_id, full_path, vector_json, updated_utc)
VALUES (@id, @path, @vec, @ts)";
                        cmd.Parameters.AddWithValue("@id",   categoryId);
                        cmd.Parameters.AddWithValue("@path", fullPath ?? "");
                        cmd.Parameters.AddWithValue("@vec",  json);
                        // This layout's timestamp is UTC in round-trip ISO 8601 form ending in Z,
                        // unlike the local updated_at format.
                        cmd.Parameters.AddWithValue("@ts",   DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));
                        await cmd.ExecuteNonQueryAsync(ct);
                        // Returning here keeps the BLOB insert below from running against a table
                        // without vector or dim columns.
                        return;
                    }
                    cmd.CommandText = @"INSERT OR REPLACE INTO pttavm_category_vectors
(category_id, full_path, vector, dim, updated_at)
VALUES (@id, @path, @vec, @dim, @ts)";
                    cmd.Parameters.AddWithValue("@id",   categoryId);
                    cmd.Parameters.AddWithValue("@path", fullPath ?? "");
                    // The same packing as UpsertAsync: an empty vector gives a zero-length blob
                    // and a dim of 0.
                    cmd.Parameters.Add("@vec", System.Data.DbType.Binary).Value = Pack(vector);
                    cmd.Parameters.AddWithValue("@dim",  vector.Length);
                    // This is local time at second precision, matching the other updated_at values.
                    cmd.Parameters.AddWithValue("@ts",   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }
    }
}
