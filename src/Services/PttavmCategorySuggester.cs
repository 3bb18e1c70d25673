/*
 * Ranks Ptt Avm categories by cosine similarity between a query embedding and every category
 * vector stored in pttavm_category_vectors. SuggestAsync first has QwenVektorServisi prepare the
 * local vectors, then loads every row, gets the query vector, scores the rows whose length matches
 * it, reports how many did not match, and returns the results sorted from the highest score down.
 * LoadAllVectorsAsync checks the table schema on every call and reads either JSON-text vectors or
 * packed float32 blobs with a dim column. The whole table is read into memory on each request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Ptt Avm kategorileri için yerel vektör tablosundan benzerlik araması.
    /// Tablo: <c>pttavm_category_vectors</c> — sütunlar: category_id (INTEGER), full_path ve
    /// vector_json ya da vector (BLOB, little-endian float32) ile dim.
    /// </summary>
    public sealed class PttavmCategorySuggester
    {
        /// <summary>
        /// The SQLite connection string serves both the preparation step and the loader.
        /// </summary>
        private readonly string _storeConnStr;
        private readonly string _apiKey;

        public PttavmCategorySuggester(string storeConnStr, string apiKey)
        {
            _storeConnStr = storeConnStr;
            _apiKey = apiKey;
        }

        /// <summary>Sorgu (ör. ürün başlığı) için en benzer kategorileri döndürür.</summary>
        public async Task<List<Suggestion>> SuggestAsync(string queryText, int topK, CancellationToken ct)
        {
            var list = new List<Suggestion>();
            // A blank or whitespace query returns an empty list before any database or embedding
            // work.
            if (string.IsNullOrWhiteSpace(queryText)) return list;

            // Preparation runs before loading, so the read below sees the rows that the
            // preparation step leaves in the table.
            await QwenVektorServisi.YerelVektorleriHazirlaAsync(_storeConnStr, "pttavm_category_vectors", "Ptt Avm", ct);
            var rows = await LoadAllVectorsAsync(ct);
            // With no stored rows, the method returns early and no query vector is requested.
            if (rows.Count == 0) return list;

            var qVec = await QwenVektorServisi.SorguVektoruAlAsync(queryText, "Ptt Avm", ct);
            int uyumsuzBoyut = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Vectors that failed to parse or unpack arrive as empty arrays and are skipped
                // without being counted. Vectors whose length differs from the query's are counted
                // in uyumsuzBoyut instead of scored, because cosine needs equal lengths.
                if (row.Vector == null || row.Vector.Length == 0) continue;
                if (row.Vector.Length != qVec.Length) { uyumsuzBoyut++; continue; }
                
                double score = Cosine(qVec, row.Vector);
                list.Add(new Suggestion
                {
                    CategoryId = row.Id.ToString(),
                    FullPath = row.FullPath ?? "",
                    Score = score
                });
            }

            QwenVektorServisi.BoyutKontrol(list.Count, uyumsuzBoyut, "Ptt Avm");

            // Comparing b to a sorts in descending order, so the highest score comes first.
            list.Sort((a, b) => b.Score.CompareTo(a.Score));
            // A topK of zero or less returns every scored row; with 50 scored rows and topK 5,
            // only the first five after sorting remain.
            if (topK > 0 && list.Count > topK) list = list.GetRange(0, topK); 
            return list;
        }

        private async Task<List<Row>> LoadAllVectorsAsync(CancellationToken ct)
        {
            var result = new List<Row>();
            using (var conn = new SQLiteConnection(_storeConnStr))
            {
                await conn.OpenAsync(ct);

                // Tablo şemasını denetle: yeni ayırt edici "vector_json" sütunu var mı?
                bool hasJson = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(pttavm_category_vectors);";
                    using (var rdr = await cmd.ExecuteReaderAsync(ct))
                    {
                        while (await rdr.ReadAsync(ct))
                        {
                            var colName = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                            if (string.Equals(colName, "vector_json", StringComparison.OrdinalIgnoreCase))
                            {
                                hasJson = true;
                                break;
                            }
                        }
                    }
                }

                if (hasJson)
                {
                    // JSON Text vektörler
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT category_id, full_path, vector_json FROM pttavm_category_vectors;";
                        using (var rdr = await cmd.ExecuteReaderAsync(ct))
                        {
                            while (await rdr.ReadAsync(ct))
                            {
                                var r = new Row();
                                // category_id is read as a 32-bit integer and later turned into a
                                // string in each Suggestion.
                                r.Id = rdr.GetInt32(0);
                                r.FullPath = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                                var json = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                                r.Vector = ParseJsonVector(json);
                                result.Add(r);
                            }
                        }
                    }
                }
                else
                {
                    // BLOB vektörler (geriye dönük uyumluluk)
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT category_id, full_path, vector, dim FROM pttavm_category_vectors;";
                        using (var rdr = await cmd.ExecuteReaderAsync(ct))
                        {
                            while (await rdr.ReadAsync(ct))
                            {
                                var r = new Row();
                                r.Id = rdr.GetInt32(0);
                                r.FullPath = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                                var blob = rdr.IsDBNull(2) ? null : (byte[])rdr["vector"];
                                // A null dim becomes 0, which makes UnpackBlobVector return an
                                // empty array, so the row is skipped during scoring.
                                int dim = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3);
                                r.Vector = UnpackBlobVector(blob, dim);
                                result.Add(r);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static float[] ParseJsonVector(string json)
        {
            // A null result from VektorCoz becomes an empty array, so callers only need to test
            // the length.
            return QwenVektorServisi.VektorCoz(json) ?? new float[0];
        }

        private static float[] UnpackBlobVector(byte[] bytes, int dim)
        {
            // The blob must hold at least dim * 4 bytes, and any extra bytes are ignored. With dim
            // 3, 12 bytes are required, and a 16-byte blob yields its first three floats.
            if (bytes == null || dim <= 0 || bytes.Length < dim * 4) return new float[0];
            float[] result = new float[dim];
            using (var ms = new MemoryStream(bytes))
            using (var br = new BinaryReader(ms))
            {
                // BinaryReader.ReadSingle reads 4-byte little-endian floats, which matches the
                // layout the class summary describes.
                for (int i = 0; i < dim; i++) result[i] = br.ReadSingle();
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for unequal or empty lengths and whenever either vector has zero norm, which
        /// avoids dividing by zero. Example: a=[1,0], b=[1,1] gives dot 1, na 1, nb 2, so 1/√2 ≈
        /// 0.707.
        /// </summary>
        private static double Cosine(float[] a, float[] b)
        {
            int n = a.Length;
            if (n != b.Length || n == 0) return 0.0;
            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < n; i++)
            {
                // Sums accumulate in double so rounding error builds up less over long vectors.
                double x = a[i], y = b[i];
                dot += x * y;
                na += x * x;
                nb += y * y;
            }
            if (na <= 0.0 || nb <= 0.0) return 0.0;
            return dot / (Math.Sqrt(na) * Math.Sqrt(nb));
        }

        public sealed class Suggestion
        {
            public string CategoryId;   // category_id int'i string olarak taşırız
            public string FullPath;
            public double Score;
        }

        /// <summary>
        /// Holds one table row in memory between loading and scoring.
        /// </summary>
        private sealed class Row
        {
            public int Id;
            public string FullPath;
            public float[] Vector;
        }
    }
}
