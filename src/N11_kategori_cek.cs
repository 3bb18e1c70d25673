/*
 * Downloads the N11 category tree and stores it in a local SQLite file, with a check that decides
 * whether a download is due. KategoriCekmeGerekliMi reads the last fetch time from
 * kategori_cek_kontrol. FetchAndSaveCategoriesAsync calls the categories endpoint, builds a node
 * tree through ParseCategoryResponse and the recursive ParseNode, and passes the tree to
 * SaveCategoriesToSqlite. That method uses one transaction to deactivate every stored category,
 * upsert the fetched ones through UpsertRecursive, and write the fetch time that the check later
 * reads.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    internal class N11_kategori_cek
    {


        /// <summary>
        /// One client shared by every call. A request that runs longer than 120 seconds is
        /// cancelled and the await throws.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };


        /// <summary>
        /// Returns true when no fetch time is stored, when it cannot be parsed, or when it is at
        /// least 7 days old. For example, a time stored 8 days ago gives true and one stored 6 days
        /// ago gives false.
        /// </summary>
        public static bool KategoriCekmeGerekliMi()
        {
            using (var conn = new SQLiteConnection(
                "Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                conn.Open();

                // Creating the table first lets the query below run on a fresh database instead of
                // failing on a missing table.
                using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS kategori_cek_kontrol (
    platform TEXT UNIQUE,
    tarih TEXT
)", conn))
                {
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand(@"
SELECT tarih
FROM kategori_cek_kontrol
WHERE platform = @platform
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@platform", "N11");

                    object result = cmd.ExecuteScalar();

                    if (result == null || result == DBNull.Value)
                        return true;

                    DateTime lastUpdate;
                    // SaveCategoriesToSqlite writes this text as yyyy-MM-dd HH:mm:ss in local
                    // time. It is parsed here with the current culture and compared with local
                    // DateTime.Now.
                    if (!DateTime.TryParse(result.ToString(), out lastUpdate))
                        return true;

                    return (DateTime.Now - lastUpdate).TotalDays >= 7;
                }
            }
        }

        public static async System.Threading.Tasks.Task FetchAndSaveCategoriesAsync(
      string appKey,
      string appSecret)
        {
            if (string.IsNullOrWhiteSpace(appKey))
                throw new Exception("N11 appKey boş olamaz.");

            if (string.IsNullOrWhiteSpace(appSecret))
                throw new Exception("N11 appSecret boş olamaz.");

            using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.n11.com/cdn/categories"))
            {
                request.Headers.Clear();
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                request.Headers.Add("appkey", appKey);
                request.Headers.Add("appsecret", appSecret);

                using (var response = await _httpClient.SendAsync(request))
                {
                    // The body is read before the status check so that the text of an error
                    // response ends up in the exception message.
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            "N11 kategori servisi hatası. HTTP " +
                            (int)response.StatusCode + " - " +
                            response.ReasonPhrase + "\r\n" +
                            body);
                    }

                    var categories = ParseCategoryResponse(body);

                    // An empty result throws before saving, so a response with nothing usable
                    // cannot mark all stored categories inactive.
                    if (categories == null || categories.Count == 0)
                        throw new Exception("N11 kategori servisi boş veri döndürdü.");

                    SaveCategoriesToSqlite(categories);
                }
            }
        }

        /// <summary>
        /// Accepts a top-level array, an object holding the array under categories, data or
        /// content, or a single category object. Because ?? takes the first key that exists, a
        /// categories key that is not an array hides data and content, and the root is then parsed
        /// as one node. Any other root type yields an empty list.
        /// </summary>
        private static List<N11CategoryNode> ParseCategoryResponse(string json)
        {
            var result = new List<N11CategoryNode>();
            JToken root = JToken.Parse(json);

            if (root.Type == JTokenType.Array)
            {
                foreach (JToken item in (JArray)root)
                {
                    var node = ParseNode(item);
                    if (node != null) result.Add(node);
                }

                return result;
            }

            if (root.Type == JTokenType.Object)
            {
                var arrayProp =
                    root["categories"] ??
                    root["data"] ??
                    root["content"];

                if (arrayProp != null && arrayProp.Type == JTokenType.Array)
                {
                    foreach (JToken item in (JArray)arrayProp)
                    {
                        var node = ParseNode(item);
                        if (node != null) result.Add(node);
                    }

                    return result;
                }

                var single = ParseNode(root);
                if (single != null)
                    result.Add(single);
            }

            return result;
        }

        /// <summary>
        /// Returns null for non-objects and for ids that are missing, non-numeric or not positive,
        /// which drops that node along with its whole subtree. An id key that is present but holds
        /// a bad value is not retried under categoryId.
        /// </summary>
        private static N11CategoryNode ParseNode(JToken token)
        {
            if (token == null || token.Type != JTokenType.Object)
                return null;

            long id = 0;

            var idToken = token["id"] ?? token["categoryId"];
            if (idToken != null)
                long.TryParse(idToken.ToString(), out id);

            if (id <= 0)
                return null;

            string name =
                token["name"]?.ToString() ??
                token["categoryName"]?.ToString() ??
                string.Empty;

            var node = new N11CategoryNode
            {
                Id = id,
                Name = name
            };

            var sub = token["subCategories"];
            if (sub != null && sub.Type == JTokenType.Array)
            {
                foreach (JToken child in (JArray)sub)
                {
                    var childNode = ParseNode(child);
                    if (childNode != null)
                        node.SubCategories.Add(childNode);
                }
            }

            return node;
        }


        /// <summary>
        /// SubCategories starts as an empty list, so parsed nodes never carry a null child list.
        /// </summary>
        private sealed class N11CategoryNode
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public List<N11CategoryNode> SubCategories { get; set; } = new List<N11CategoryNode>();
        }

        /// <summary>
        /// If any statement throws before Commit, disposing the transaction rolls it back, so the
        /// deactivation never persists without the new rows. The categories table is not created
        /// here; it must exist with a unique key on category_id for ON CONFLICT to work.
        /// </summary>
        private static void SaveCategoriesToSqlite(List<N11CategoryNode> categories)
        {
            using (var conn = new SQLiteConnection(
                "Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                conn.Open();

                using (var tx = conn.BeginTransaction())
                {
                    using (var cmdMeta = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS kategori_cek_kontrol (
    platform TEXT UNIQUE,
    tarih TEXT
)", conn, tx))
                    {
                        cmdMeta.ExecuteNonQuery();
                    }

                    // Every row is marked inactive first. The upserts then set is_active back to 1
                    // only for ids in the response, so categories that are no longer returned stay
                    // stored but inactive.
                    using (var cmdDeactivate = new SQLiteCommand("UPDATE categories SET is_active = 0", conn, tx))
                    {
                        cmdDeactivate.ExecuteNonQuery();
                    }

                    using (var cmdUpsert = new SQLiteCommand(@"
INSERT INTO categories
(category_id, name, parent_id, is_leaf, is_active)
VALUES
(@category_id, @name, @parent_id, @is_leaf, @is_active)
ON CONFLICT(category_id) DO UPDATE SET
    name = excluded.name,
    parent_id = excluded.parent_id,
    is_leaf = excluded.is_leaf,
    is_active = excluded.is_active
", conn, tx))
                    {
                        UpsertRecursive(categories, null, cmdUpsert);
                    }

                    using (var cmdMeta = new SQLiteCommand(@"
INSERT INTO kategori_cek_kontrol (platform, tarih)
VALUES (@platform, @tarih)
ON CONFLICT(platform) DO UPDATE SET
    tarih = excluded.tarih
", conn, tx))
                    {
                        cmdMeta.Parameters.AddWithValue("@platform", "N11");
                        cmdMeta.Parameters.AddWithValue("@tarih", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmdMeta.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Writes depth first, each parent before its children, and reuses one command by clearing
        /// and re-adding its parameters for every row. For root 10 with child 20 it writes (10,
        /// null parent, is_leaf 0) and then (20, parent 10, is_leaf 1). A repeated id is updated in
        /// place, so its last occurrence wins.
        /// </summary>
        private static void UpsertRecursive(
     List<N11CategoryNode> categories,
     long? parentId,
     SQLiteCommand cmdUpsert)
        {
            if (categories == null || categories.Count == 0)
                return;

            foreach (var cat in categories)
            {
                bool isLeaf = cat.SubCategories == null || cat.SubCategories.Count == 0;

                cmdUpsert.Parameters.Clear();
                cmdUpsert.Parameters.AddWithValue("@category_id", cat.Id);
                cmdUpsert.Parameters.AddWithValue("@name", cat.Name ?? string.Empty);

                if (parentId.HasValue)
                    cmdUpsert.Parameters.AddWithValue("@parent_id", parentId.Value);
                else
                    cmdUpsert.Parameters.AddWithValue("@parent_id", DBNull.Value);

                cmdUpsert.Parameters.AddWithValue("@is_leaf", isLeaf ? 1 : 0);
                cmdUpsert.Parameters.AddWithValue("@is_active", 1);

                cmdUpsert.ExecuteNonQuery();

                if (!isLeaf)
                    UpsertRecursive(cat.SubCategories, cat.Id, cmdUpsert);
            }
        }


    }
}
