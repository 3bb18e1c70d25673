/*
 * Reads Trendyol categories from kategori_listesi into a dictionary keyed by id, and builds a
 * readable path for any id by following parent links upward. LoadAllAsync is the only method that
 * touches the database. BuildFullPath is static and works on any loaded dictionary, and
 * GetAnyLeafFullPathAsync combines the two to return one leaf together with its path.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services;

public sealed class TrendyolCategoryPathService
{
    public sealed class Node
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ParentId { get; set; }
        public bool IsLeaf { get; set; }
    }

    private readonly string _connStr; 

    public TrendyolCategoryPathService(string sqliteConnectionString)
    {
        _connStr = sqliteConnectionString;
    }

    public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
    {
        // The ordinal comparer makes id lookups exact and case-sensitive.
        var dict = new Dictionary<string, Node>(StringComparer.Ordinal);

        using var conn = new SQLiteConnection(_connStr);
        
        await conn.OpenAsync(ct);

        const string sql = @"
SELECT category_id, category_name, parent_id, is_leaf
FROM kategori_listesi
WHERE platform = 'Trendyol';";

        using var cmd = new SQLiteCommand(sql, conn);
        using var rdr = await cmd.ExecuteReaderAsync(ct);

        while (await rdr.ReadAsync(ct))
        {
            // Null columns become null properties. IsLeaf is true only when is_leaf converts to 1,
            // so null, 0 or any other number gives false.
            var n = new Node
            {
                Id = rdr["category_id"] == DBNull.Value ? null : rdr["category_id"].ToString(),
                Name = rdr["category_name"] == DBNull.Value ? null : rdr["category_name"].ToString(),
                ParentId = rdr["parent_id"] == DBNull.Value ? null : rdr["parent_id"].ToString(),
                IsLeaf = rdr["is_leaf"] != DBNull.Value && Convert.ToInt32(rdr["is_leaf"]) == 1
            };

            // Rows with a blank id are dropped, and for a duplicate id the last row read wins.
            if (!string.IsNullOrWhiteSpace(n.Id))
                dict[n.Id] = n;
        }

        return dict;
    }

    /// <summary>
    /// Example: "3" (name C, parent "2"), "2" (name B, parent "1"), "1" (name A, no parent) gives
    /// "A &gt; B &gt; C". The walk stops at a parent that is not in the dictionary, so the path
    /// begins at the highest known ancestor; an unknown id gives "".
    /// </summary>
    public static string BuildFullPath(string id, IReadOnlyDictionary<string, Node> nodes)
    {
        if (string.IsNullOrWhiteSpace(id) || nodes == null || nodes.Count == 0)
            return string.Empty;

        var stack = new Stack<string>();
        
        var cur = id;

        while (!string.IsNullOrWhiteSpace(cur) && nodes.ContainsKey(cur))
        {
            var n = nodes[cur];
            // A null name is pushed as an empty segment, so that level stays in the path, for
            // example "A >  > C".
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
    
    public async Task<(string Id, string FullPath)?> GetAnyLeafFullPathAsync(CancellationToken ct)
    {
        var nodes = await LoadAllAsync(ct);
        
        // The leaf returned is whichever one the dictionary enumerates first; if there is no leaf,
        // the result is null.
        foreach (var kv in nodes)
        {
            if (kv.Value.IsLeaf)
            {
                var path = TrendyolCategoryPathService.BuildFullPath(kv.Key, nodes);
                return (kv.Key, path);
            }
        }
        
        return null;
    }

}
