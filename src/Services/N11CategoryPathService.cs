using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// N11 kategori ağacını SQLite'daki `categories` tablosundan ağaç olarak okur ve
    /// kategorilerin TAM YOLUNU üretir: "Giyim > Kadın > Elbise".
    /// </summary>
    public sealed class N11CategoryPathService
    {
        /// <summary>Basitleştirilmiş düğüm.</summary>
        public sealed class Node
        {
            public string Id { get; set; }          // category_id (N11 numara, string)
            public string Name { get; set; }        // name
            public string ParentId { get; set; }    // parent_id
            public bool IsLeaf { get; set; }        // is_leaf
            public bool IsActive { get; set; }      // is_active
        }

        private readonly string _connStr;

        /// <summary>SQLite connection string ile kurucu (zorunlu parametre).</summary>
        public N11CategoryPathService(string sqliteConnectionString)
        {
            _connStr = sqliteConnectionString;
        }

        /// <summary>
        /// Tüm kategori düğümlerini okur ve dictionary olarak döndürür.
        /// </summary>
        public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
        {
            // Ids are matched case-sensitively. A repeated category_id replaces the earlier node.
            var dict = new Dictionary<string, Node>(StringComparer.Ordinal);

            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct);

                const string sql = @"
SELECT category_id, name, parent_id, is_leaf, is_active
FROM categories;";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var rdr = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        var n = new Node
                        {
                            Id = (rdr["category_id"] == DBNull.Value) ? null : rdr["category_id"].ToString(),
                            Name = (rdr["name"] == DBNull.Value) ? null : rdr["name"].ToString(),
                            ParentId = (rdr["parent_id"] == DBNull.Value) ? null : rdr["parent_id"].ToString(),
                            IsLeaf = (rdr["is_leaf"] != DBNull.Value) && (Convert.ToInt32(rdr["is_leaf"]) == 1),
                            IsActive = (rdr["is_active"] != DBNull.Value) && (Convert.ToInt32(rdr["is_active"]) == 1)
                        };

                        // Rows without an id are dropped, so they can never be found as a parent.
                        if (!string.IsNullOrWhiteSpace(n.Id))
                            dict[n.Id] = n;
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Verilen kategori için ROOT'a kadar yürür ve " > " ile birleştirilmiş tam yolu döndürür.
        /// Ebeveyn bulunamazsa o ana kadar biriken parçalar döndürülür.
        /// </summary>
        public static string BuildFullPath(string id, IReadOnlyDictionary<string, Node> nodes)
        {
            if (string.IsNullOrWhiteSpace(id) || nodes == null || nodes.Count == 0)
                return string.Empty;

            // Names are collected leaf-to-root and the stack reverses them. Elbise → Kadın → Giyim
            // pops out as "Giyim > Kadın > Elbise".
            var parts = new Stack<string>();
            var cur = id;

            // The walk ends at a null parent or at an id not in the dictionary. A node with a null
            // name still adds an empty segment.
            while (!string.IsNullOrWhiteSpace(cur) && nodes.ContainsKey(cur))
            {
                var n = nodes[cur];
                parts.Push(n.Name ?? string.Empty);
                cur = n.ParentId;
            }

            var sb = new StringBuilder();
            bool first = true;
            while (parts.Count > 0)
            {
                if (!first) sb.Append(" > ");
                sb.Append(parts.Pop());
                first = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Aktif VE yaprak ilk N11 kategorisini (id + TAM YOL) döndürür; yoksa null.
        /// </summary>
        public async Task<Tuple<string, string>> GetAnyLeafFullPathAsync(CancellationToken ct)
        {
            var nodes = await LoadAllAsync(ct);

            // "First" follows dictionary enumeration order, not any sort by id or name. The result
            // is null when no node is both active and a leaf.
            foreach (var kv in nodes)
            {
                var n = kv.Value;
                if (n.IsActive && n.IsLeaf)
                {
                    var path = BuildFullPath(kv.Key, nodes);
                    return Tuple.Create(kv.Key, path);
                }
            }
            return null;
        }
    }
}
