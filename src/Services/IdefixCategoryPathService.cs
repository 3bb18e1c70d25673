/*
 * Reads İdefix category rows from the kategori_listesi table of an SQLite database into an
 * id-keyed node map, then turns any category id into a name path by following parent links up to
 * the root. LoadAllAsync must run first, because BuildFullPath is static and works only on the map
 * it is given.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // Mevcut staging tablosundan (kategori_listesi, platform='İdefix') ADI ADI TAM YAPRAK YOLU üretir.
    public sealed class IdefixCategoryPathService
    {
        public sealed class Node
        {
            public string Id { get; set; }
            public string ParentId { get; set; }
            public string Name { get; set; }
            public bool IsLeaf { get; set; }
        }

        private readonly string _connStr;   // idefix.sqlite connection string

        public IdefixCategoryPathService(string idefixSqliteConnectionString)
        {
            _connStr = idefixSqliteConnectionString;
        }

        /// <summary>
        /// Keys are compared case-insensitively, so a row with a null or blank id is skipped and a
        /// later row with the same id replaces the earlier one. A null name becomes an empty
        /// string, which BuildFullPath leaves out of the path.
        /// </summary>
        public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
        {
            var dict = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
SELECT category_id, category_name, parent_id, is_leaf
FROM kategori_listesi
WHERE platform='İdefix';", conn))
                using (var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rd.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var cid = rd["category_id"];
                        if (cid == null || cid == DBNull.Value) continue;
                        var idStr = cid.ToString();
                        if (string.IsNullOrWhiteSpace(idStr)) continue;
                        dict[idStr] = new Node
                        {
                            Id = idStr,
                            ParentId = rd["parent_id"] == DBNull.Value ? null : rd["parent_id"].ToString(),
                            Name = rd["category_name"] == DBNull.Value ? "" : rd["category_name"].ToString(),
                            IsLeaf = IsTrueLeaf(rd["is_leaf"])
                        };
                    }
                }
            }
            return dict;
        }

        // category_id verilince ADI ADI "Üst > ... > Kategori" path zincirini üretir. Boş veya "0" parent kök sayılır.
        public static string BuildFullPath(string leafId, Dictionary<string, Node> nodes)
        {
            // Returns null for a blank id, a null map, an unknown id or a chain that has no names.
            if (string.IsNullOrWhiteSpace(leafId) || nodes == null) return null;
            if (!nodes.TryGetValue(leafId, out var leaf)) return null;

            var parts = new List<string>();
            int guard = 0;
            var cur = leaf;
            // Walks upward collecting names for at most 60 nodes, which also bounds a parent
            // cycle, and then reverses the list. Example: 3 "Kalem" with parent 2 "Kırtasiye",
            // whose parent is "0", gives "Kırtasiye > Kalem".
            while (cur != null && guard++ < 60)
            {
                if (!string.IsNullOrWhiteSpace(cur.Name)) parts.Add(cur.Name);
                if (string.IsNullOrWhiteSpace(cur.ParentId) || cur.ParentId == "0") break; // kök
                if (!nodes.TryGetValue(cur.ParentId, out cur)) break;                  // bilinmeyen parent: dur
            }
            parts.Reverse();
            return parts.Count > 0 ? string.Join(" > ", parts) : null;
        }

        /// <summary>
        /// Only "1" or "true", in any case, counts as a leaf, and the value is not trimmed first.
        /// Null, DBNull, "0" and any other text do not count.
        /// </summary>
        private static bool IsTrueLeaf(object isLeaf)
        {
            if (isLeaf == null || isLeaf == DBNull.Value) return false;
            var s = isLeaf.ToString();
            return string.Equals(s, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
