/*
 * Loads the categories table from a SQLite database into a dictionary keyed by category id. It
 * turns a category into its name path from root to leaf by following ParentId links. LoadAllAsync
 * reads every row once. BuildFullPath works only on the dictionary it is given, so callers load
 * once and build many paths. GetAnyLeafFullPathAsync does both to return one sample leaf with its
 * path.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class HbCategoryPathService
    {
        private readonly string _connStr;

        public HbCategoryPathService(string sqliteConnectionString)
        {
            _connStr = sqliteConnectionString;
        }

        /// <summary>
        /// Ids are compared by ordinal. Rows with a blank id are dropped, and if an id repeats, the
        /// last row read wins. is_leaf and is_active are true only when the column is not NULL and
        /// converts to exactly 1.
        /// </summary>
        public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
        {
            var dict = new Dictionary<string, Node>(StringComparer.Ordinal);
            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SQLiteCommand(@"
SELECT category_id, name, parent_id, is_leaf, is_active
FROM categories;", conn))
                using (var rdr = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        var n = new Node
                        {
                            Id = rdr["category_id"] == DBNull.Value ? null : rdr["category_id"].ToString(),
                            Name = rdr["name"] == DBNull.Value ? null : rdr["name"].ToString(),
                            ParentId = rdr["parent_id"] == DBNull.Value ? null : rdr["parent_id"].ToString(),
                            IsLeaf = rdr["is_leaf"] != DBNull.Value && Convert.ToInt32(rdr["is_leaf"]) == 1,
                            IsActive = rdr["is_active"] != DBNull.Value && Convert.ToInt32(rdr["is_active"]) == 1
                        };
                        if (!string.IsNullOrWhiteSpace(n.Id)) dict[n.Id] = n;
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Climbs from id through each parent and pushes every name onto a stack. It then pops the
        /// names, so the root comes first. For example, node 3 "Sneakers" has parent 2 "Men", which
        /// has parent 1 "Shoes" with no parent; the result is "Shoes &gt; Men &gt; Sneakers". The
        /// walk stops at a blank ParentId or a parent that is not in the dictionary, so a missing
        /// ancestor cuts the path short. An unknown id gives an empty string, and a null name gives
        /// an empty segment.
        /// </summary>
        public static string BuildFullPath(string id, IReadOnlyDictionary<string, Node> nodes)
        {
            if (string.IsNullOrWhiteSpace(id) || nodes == null || nodes.Count == 0) return string.Empty;

            // 16 is only the starting capacity; deeper trees make the stack grow.
            var stack = new Stack<string>(16);
            var cur = id;

            while (!string.IsNullOrWhiteSpace(cur) && nodes.ContainsKey(cur))
            {
                var n = nodes[cur];
                stack.Push(n.Name ?? string.Empty);
                cur = n.ParentId;
            }

            var sb = new StringBuilder();
            bool first = true;
            while (stack.Count > 0)
            {
                if (!first) sb.Append(" > ");
                sb.Append(stack.Pop());
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first leaf the dictionary enumerates, with its path. Returns null when no
        /// loaded category is a leaf.
        /// </summary>
        public async Task<(string id, string fullPath)?> GetAnyLeafFullPathAsync(CancellationToken ct)
        {
            var nodes = await LoadAllAsync(ct);
            foreach (var kv in nodes)
            {
                if (kv.Value.IsLeaf)
                {
                    var fullPath = BuildFullPath(kv.Key, nodes);
                    return (kv.Key, fullPath);
                }
            }
            return null;
        }

        /// <summary>
        /// One row of the categories table as read by LoadAllAsync.
        /// </summary>
        public sealed class Node
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string ParentId { get; set; }
            public bool IsLeaf { get; set; }
            public bool IsActive { get; set; }
        }
    }
}
