/*
 * Loads the ÇiçekSepeti rows of kategori_listesi from SQLite into an id-keyed map of category
 * nodes, then builds a readable ancestor path for a category by walking parent links in that map.
 * LoadAllAsync must run first. BuildFullPath is static and only reads the map it is given, so one
 * loaded map can serve many path lookups.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class CiceksepetiCategoryPathService
    {
        private readonly string _connStr;

        public CiceksepetiCategoryPathService(string ciceksepetiSqliteConnectionString)
        {
            _connStr = ciceksepetiSqliteConnectionString;
        }

        public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
        {
            // Keys compare ignoring case, and a later row with the same id overwrites the earlier
            // one.
            var dict = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);

                // is_leaf: 1/true yaprak kategoriyi gösterir.
                var sql = @"
SELECT category_id, category_name, parent_id, is_leaf
FROM kategori_listesi
WHERE platform='ÇiçekSepeti';";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rd.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var id = rd["category_id"];
                        // Rows without a usable id are skipped, because the id is both the map key
                        // and what other rows point to through parent_id.
                        if (id == null || id == DBNull.Value) continue;
                        var key = id.ToString();
                        if (string.IsNullOrWhiteSpace(key)) continue;

                        // A null parent_id means no parent. A null name becomes an empty string,
                        // which BuildFullPath leaves out of the path.
                        dict[key] = new Node
                        {
                            Id = key,
                            ParentId = rd["parent_id"] == DBNull.Value ? null : rd["parent_id"].ToString(),
                            Name = rd["category_name"] == DBNull.Value ? "" : rd["category_name"].ToString(),
                            IsLeaf = IsTrueLeaf(rd["is_leaf"])
                        };
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns null for a blank id, a null map, an id not in the map, or a chain whose names
        /// are all blank.
        /// </summary>
        public static string BuildFullPath(string leafId, Dictionary<string, Node> nodes)
        {
            if (string.IsNullOrWhiteSpace(leafId)) return null;
            if (nodes == null) return null;
            if (!nodes.TryGetValue(leafId, out var cur)) return null;

            var parts = new List<string>();
            // Caps the walk at 60 nodes, so a parent chain that loops back on itself still ends.
            int guard = 0;

            while (cur != null && guard++ < 60)
            {
                if (!string.IsNullOrWhiteSpace(cur.Name))
                    parts.Add(cur.Name);

                // A blank or "0" parent marks a root. A parent id that is absent from the map also
                // ends the walk, keeping the names gathered so far.
                if (string.IsNullOrWhiteSpace(cur.ParentId) || cur.ParentId == "0")
                    break;

                if (!nodes.TryGetValue(cur.ParentId, out cur))
                    break;
            }

            // Names were collected leaf-first, so reversing puts the root first. For example, leaf
            // "12" named Roses has parent "5" named Flowers, whose parent is "0"; the result is
            // "Flowers > Roses".
            parts.Reverse();
            return parts.Count == 0 ? null : string.Join(" > ", parts);
        }

        private static bool IsTrueLeaf(object isLeaf)
        {
            // Only "1" or "true" in any case counts as a leaf, so 0, null or any other value gives
            // false.
            if (isLeaf == null || isLeaf == DBNull.Value) return false;
            var s = isLeaf.ToString();
            return s.Equals("1", StringComparison.OrdinalIgnoreCase)
                || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public sealed class Node
        {
            public string Id { get; set; }
            public string ParentId { get; set; }
            public string Name { get; set; }
            public bool IsLeaf { get; set; }
        }
    }
}
