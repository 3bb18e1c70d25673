/*
 * Loads the Pazarama rows of kategori_listesi into a map keyed by id. A category's path is rebuilt
 * by walking parent ids from the leaf upward and joining the names root-first with " > ".
 * LoadAllAsync has to run first, because BuildFullPath is static and works only on the map it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class PazaramaCategoryPathService
    {
        private readonly string _pazaramaConnStr;

        public sealed class Node
        {
            public string Id { get; set; }
            public string ParentId { get; set; }
            public string Name { get; set; }
            public bool IsLeaf { get; set; }
        }

        public PazaramaCategoryPathService(string pazaramaSqliteConnectionString)
        {
            _pazaramaConnStr = pazaramaSqliteConnectionString;
        }

        public async Task<Dictionary<string, Node>> LoadAllAsync(System.Threading.CancellationToken ct)
        {
            // Ids match regardless of letter case; when an id repeats, the last row read wins.
            var dict = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(_pazaramaConnStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                const string sql = @"
SELECT category_id, category_name, parent_id, is_leaf
FROM kategori_listesi
WHERE platform='Pazarama';";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rd.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var oId = rd["category_id"];
                        // Rows without a usable id cannot be reached through a parent link, so
                        // they are skipped.
                        if (oId == null || oId == DBNull.Value) continue;

                        string id = oId.ToString();
                        if (string.IsNullOrWhiteSpace(id)) continue;

                        dict[id] = new Node
                        {
                            Id = id,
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
        /// Example: leaf "30" Elbise, whose parent is "20" Kadın, whose parent is "10" Giyim with
        /// no parent, gives "Giyim &gt; Kadın &gt; Elbise".
        /// </summary>
        public static string BuildFullPath(string leafId, Dictionary<string, Node> nodes)
        {
            if (string.IsNullOrWhiteSpace(leafId) || nodes == null) return null;

            // An unknown leaf id yields null, not an empty string.
            if (!nodes.TryGetValue(leafId, out var cur)) return null;

            var parts = new List<string>();
            // Caps the walk at 60 steps so a parent cycle cannot loop forever. A deeper chain is
            // cut, keeping the 60 nodes nearest the leaf.
            int guard = 0;

            while (cur != null && guard++ < 60)
            {
                if (!string.IsNullOrWhiteSpace(cur.Name))
                    parts.Add(cur.Name);

                if (string.IsNullOrWhiteSpace(cur.ParentId)) break;
                // A parent id that is not in the map ends the walk, so the path starts at the
                // highest node found.
                if (!nodes.TryGetValue(cur.ParentId, out cur)) break;
            }

            parts.Reverse();
            // Parts were collected leaf-first, so reversing them puts the root first. The result
            // is null when every name on the chain was blank.
            return parts.Count == 0 ? null : string.Join(" > ", parts);
        }

        /// <summary>
        /// Accepts "1" or "true" in any letter case. Null, DBNull, "0" and every other value count
        /// as not a leaf.
        /// </summary>
        private static bool IsTrueLeaf(object isLeaf)
        {
            if (isLeaf == null || isLeaf == DBNull.Value) return false;
            var s = isLeaf.ToString();
            return string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
