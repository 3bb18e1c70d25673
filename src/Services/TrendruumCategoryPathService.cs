/*
 * Loads Trendruum category rows from kategori_listesi in an SQLite database, creating the table
 * first if it is absent, and turns leaf categories into name paths. YaprakYollariAsync ties the
 * steps together: it loads the id-keyed node map, then asks BuildFullPath for each leaf.
 * BuildFullPath prefers a stored full_path and otherwise follows parent links with a cycle check.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // Mevcut staging tablosundan (kategori_listesi) ADI ADI path üretir. Döngü korumalı.
    public sealed class TrendruumCategoryPathService
    {
        // category_id -> (parent_id, name, full_path, is_leaf). Null-safe.
        public sealed class Node
        {
            public string Id { get; set; }
            public string ParentId { get; set; }
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsLeaf { get; set; }
        }

        private readonly string _connStr;             // trendruum.sqlite bağlantı dizesi

        public TrendruumCategoryPathService(string trendruumSqliteConnectionString)
        {
            _connStr = trendruumSqliteConnectionString;
        }

        // kategori_listesi'ni tek seferlik dict olarak getirir.
        public async Task<Dictionary<string, Node>> LoadAllAsync(CancellationToken ct)
        {
            // Ids and parent ids are trimmed and keys ignore case, so " 12 " and "12" become one
            // key. A later row with the same id replaces the earlier one.
            var dict = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(_connStr))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // Creating the table if it is absent means a new or empty file yields an empty map
                // instead of a query error. This statement runs synchronously on the open
                // connection.
                using (var ensure = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS kategori_listesi (
    category_id TEXT PRIMARY KEY,
    name TEXT,
    parent_id TEXT,
    full_path TEXT,
    is_leaf INTEGER);", conn)) ensure.ExecuteNonQuery();

                using (var cmd = new SQLiteCommand(@"
SELECT category_id, name, parent_id, full_path, is_leaf
FROM kategori_listesi;", conn))
                using (var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    while (await rd.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var cid = rd["category_id"];
                        if (cid == null || cid == DBNull.Value) continue;
                        var idStr = cid.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(idStr)) continue;
                        dict[idStr] = new Node
                        {
                            Id = idStr,
                            ParentId = rd["parent_id"] == DBNull.Value ? null : rd["parent_id"].ToString().Trim(),
                            Name = rd["name"] == DBNull.Value ? "" : rd["name"].ToString(),
                            FullPath = rd["full_path"] == DBNull.Value ? null : rd["full_path"].ToString(),
                            IsLeaf = IsTrueLeaf(rd["is_leaf"])
                        };
                    }
                }
            }
            return dict;
        }

        // category_id verilince ADI ADI tam yol üretir.
        // Önce full_path hazır gelirse onu kullanır; yoksa parent zincirini birleştirerek üretir.
        public static string BuildFullPath(string leafId, Dictionary<string, Node> nodes)
        {
            if (string.IsNullOrWhiteSpace(leafId) || nodes == null) return null;
            if (!nodes.TryGetValue(leafId, out var leaf)) return null;

            // A stored full_path wins and is returned trimmed, without being checked against the
            // parent chain.
            if (!string.IsNullOrWhiteSpace(leaf.FullPath))
                return leaf.FullPath.Trim();                                   // hazır path varsa direkt kullan

            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int guard = 0;
            var cur = leaf;
            // The walk stops on a revisited id, after 60 nodes, at a blank parent, or at a parent
            // id not in the map. Unlike the İdefix service, a parent of "0" is not a root marker
            // but is looked up like any other id. Example: A with parent B, and B with parent A,
            // gives "B > A", since A is seen twice.
            while (cur != null && guard++ < 60 && seen.Add(cur.Id ?? ""))
            {
                if (!string.IsNullOrWhiteSpace(cur.Name)) parts.Add(cur.Name.Trim());
                if (string.IsNullOrWhiteSpace(cur.ParentId)) break;
                if (!nodes.TryGetValue(cur.ParentId, out cur)) break;
            }
            parts.Reverse();
            return parts.Count > 0 ? string.Join(" > ", parts) : null;
        }

        // YAPRAK olan tüm kategori_id -> "Üst > ... > Yaprak" sözlüğü üretir.
        public async Task<Dictionary<string, string>> YaprakYollariAsync(CancellationToken ct)
        {
            // Each call reloads the whole table. Leaves with no usable path are left out, and
            // result keys compare ordinally.
            var nodes = await LoadAllAsync(ct).ConfigureAwait(false);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf) continue;
                var yol = BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        /// <summary>
        /// Trims before comparing, so " 1 " or "TRUE" counts as a leaf, while "0", "yes" and other
        /// values do not.
        /// </summary>
        private static bool IsTrueLeaf(object isLeaf)
        {
            // Yaprak = is_leaf 1/true. Null/DBNull'da leaf SAYMA.
            if (isLeaf == null || isLeaf == DBNull.Value) return false;
            var s = isLeaf.ToString().Trim();
            return string.Equals(s, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
