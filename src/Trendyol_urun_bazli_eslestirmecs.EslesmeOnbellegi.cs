/*
 * Chooses Trendyol categories and attribute values for products, keeps a local SQLite copy of the
 * category tree, and reuses matches saved earlier in a central match cache. The category tree
 * arrives as JSON, is flattened by CollectTrendyolCategoryNodes, stored by
 * SaveCategoryCatalogAsync and read back by ReadCategoryCatalogCacheAsync, which turns it into a
 * catalog of leaf paths; UseStaleCategoryCatalog puts that catalog into the shared
 * _categoryCatalogCache. A cached match is looked up, checked against the category's current
 * attributes and the product's variant barcodes, and only then saved as a new match version.
 * SaveMatchToCacheAsync writes matches back in the same JSON shape that the lookup reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Returns a selection built from the configured default of the attribute's rule, or null
        /// when there is no rule, the default is blank, or nothing fits. The order of attempts is:
        /// free text when the attribute has no value list, then an exact match after NormalizeText,
        /// then the numerically closest value, and finally free text if custom values are allowed.
        /// </summary>
        private AttributeSelection TryApplyConfiguredDefault(ProductRecord product, TyCategoryAttribute attr)
        {
            RequiredAttributeRule rule = FindRequiredAttributeRule(attr == null ? null : attr.AttributeName);
            if (rule == null || string.IsNullOrWhiteSpace(rule.DefaultValue))
                return null;

            // With no predefined values, the only possible selection is custom text, which
            // LimitCustomAttributeValue trims to the attribute's limit.
            if (attr.Values == null || attr.Values.Count == 0)
                return attr.AllowCustom ? CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, rule.DefaultValue)) : null;

            string wanted = NormalizeText(rule.DefaultValue);
            TyAttributeValue exact = attr.Values.FirstOrDefault(x => x != null && NormalizeText(x.Value) == wanted);
            if (exact != null)
                return CreateSelection(attr, exact.Id, exact.Value, null);

            double number;
            // Numeric fallback: if the default reads as 500 and the list holds values that read as
            // 400 and 750, the differences are 100 and 250, so 400 is chosen. Values that cannot
            // be read as a number are skipped.
            if (TryReadComparableQuantity(rule.DefaultValue, out number))
            {
                TyAttributeValue best = null;
                double bestDiff = double.MaxValue;
                foreach (TyAttributeValue value in attr.Values)
                {
                    double candidate;
                    if (value == null || !TryReadComparableQuantity(value.Value, out candidate)) continue;
                    double diff = Math.Abs(candidate - number);
                    // The comparison is strict, so on a tie the value that comes first in the list
                    // is kept.
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        best = value;
                    }
                }
                if (best != null)
                    return CreateSelection(attr, best.Id, best.Value, null);
            }

            if (attr.AllowCustom)
                return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, rule.DefaultValue));

            return null;
        }

        /// <summary>
        /// Tries up to maxAttempts categories and returns the first one that defines at least one
        /// attribute, together with that attribute list. The first attempt uses firstChoice if it
        /// has a positive id; each later attempt asks SelectCategoryAsync again, with every
        /// rejected category added to the exclusion set. If maxAttempts is zero or less, it returns
        /// null without trying.
        /// </summary>
        private async Task<UsableCategory> ResolveUsableCategoryAsync(ProductRecord product, CategoryCandidate firstChoice,
            HashSet<long> excludedCategoryIds, string healingReason, int maxAttempts)
        {
            // The set is copied so that the ids added below do not change the caller's set.
            HashSet<long> excluded = excludedCategoryIds == null ? new HashSet<long>() : new HashSet<long>(excludedCategoryIds);
            CategoryCandidate candidate = firstChoice;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (candidate == null || candidate.CategoryId <= 0)
                    candidate = await SelectCategoryAsync(product, excluded, healingReason);
                if (candidate == null || candidate.CategoryId <= 0)
                    return null;

                List<TyCategoryAttribute> attrs = await GetCategoryAttributesAsync(candidate.CategoryId);
                if (attrs != null && attrs.Count > 0)
                    return new UsableCategory { Category = candidate, Attributes = attrs };

                AppendLog("[KULLANILAMAZ KATEGORİ] " + product.UrunKodu + " / " + candidate.FullPath
                    + " [" + candidate.CategoryId + "] hiç özellik tanımlamamış, dışlanıp yeniden seçiliyor");
                // A category without attributes is excluded from the next selection. Without this,
                // SelectCategoryAsync could return the same category on every attempt.
                excluded.Add(candidate.CategoryId);
                candidate = null;
            }

            return null;
        }

        /// <summary>
        /// API'den kategori listesi alınamadığında, bir önceki başarılı çekimden
        /// kalan yerel listeyle devam eder. Listenin yaşı gün olarak loglanır.
        /// </summary>
        private bool UseStaleCategoryCatalog(CachedCategoryCatalog disk, string reason)
        {
            // An empty or unreadable disk copy cannot replace the live list, so false tells the
            // caller that no fallback exists.
            if (disk == null || disk.Items == null || disk.Items.Count == 0)
                return false;

            lock (_categoryCatalogLock)
            {
                // The disk list only fills an empty in-memory cache and never overwrites a list
                // already loaded. The method still returns true in that case.
                if (_categoryCatalogCache == null || _categoryCatalogCache.Count == 0)
                    _categoryCatalogCache = disk.Items;
            }

            AppendLog("Kategori listesi yenilenemedi (" + reason + "). "
                + Math.Round(disk.AgeHours / 24d, 1) + " günlük yerel liste kullanılıyor: "
                + disk.Items.Count + " kategori");
            return true;
        }

        /// <summary>
        /// Güncellenme tarihi son çekimin başlangıcından eski olan bir kategori
        /// artık API'den gelmemiştir ve geçerli sayılmaz.
        /// </summary>
        private async Task<CachedCategoryCatalog> ReadCategoryCatalogCacheAsync()
        {
            Dictionary<long, TrendyolCategoryNode> nodes = new Dictionary<long, TrendyolCategoryNode>();
            // Stays at double.MaxValue when kategori_cek_kontrol has no parsable time, so the
            // catalog then counts as having an unknown, maximal age.
            double ageHours = double.MaxValue;

            try
            {
                using (SQLiteConnection conn = OpenMainConnection())
                {
                    await conn.OpenAsync();

                    DateTime? sonCekim = null;
                    using (SQLiteCommand cmd = new SQLiteCommand(
                        "SELECT tarih FROM kategori_cek_kontrol WHERE platform='Trendyol' LIMIT 1;", conn))
                    {
                        object raw = await cmd.ExecuteScalarAsync();
                        DateTime parsed;
                        if (raw != null && raw != DBNull.Value && DateTime.TryParse(SafeString(raw), out parsed))
                        {
                            sonCekim = parsed;
                            // Clamped at zero so a stored time in the future does not give a
                            // negative age.
                            ageHours = Math.Max(0, (DateTime.Now - parsed).TotalHours);
                        }
                    }

                    string sinir = sonCekim.HasValue
                        ? sonCekim.Value.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : null;

                    string sql = @"
SELECT category_id, category_name, parent_id, is_leaf
FROM kategori_listesi
WHERE platform='Trendyol'";
                    // Without a recorded fetch time there is no cutoff and every Trendyol row is
                    // read. Rows with a NULL update time are always kept.
                    if (sinir != null) sql += " AND (guncellenme_tarihi IS NULL OR guncellenme_tarihi >= @sinir)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql + ";", conn))
                    {
                        if (sinir != null) cmd.Parameters.AddWithValue("@sinir", sinir);
                        using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                long id = ReadLongText(SafeString(rdr["category_id"]));
                                string name = SafeString(rdr["category_name"]).Trim();
                                // Rows with an id that is not numeric or not positive
                                // (ReadLongText returns 0 for these), or with an empty name, are
                                // skipped. A later duplicate id overwrites an earlier one.
                                if (id <= 0 || name.Length == 0) continue;
                                nodes[id] = new TrendyolCategoryNode
                                {
                                    Id = id,
                                    Name = name,
                                    ParentId = ReadLongText(SafeString(rdr["parent_id"])),
                                    IsLeaf = SafeString(rdr["is_leaf"]).Trim() == "1"
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("Yerel kategori listesi okunamadı: " + ex.Message);
                // A read failure and an empty leaf catalog both give null, so callers cannot tell
                // them apart.
                return null;
            }

            Dictionary<long, CategoryCatalogItem> catalog = BuildLeafCatalog(nodes);
            if (catalog.Count == 0) return null;

            return new CachedCategoryCatalog { Items = catalog, AgeHours = ageHours };
        }

        /// <summary>
        /// Ağaçtaki yaprakları kök-alt kategori-yaprak yoluyla çıkarır. Yaprak
        /// olmayan düğümün eşleştiriciye bağlanması yalnız AI'yi şaşırtır.
        /// </summary>
        private static Dictionary<long, CategoryCatalogItem> BuildLeafCatalog(Dictionary<long, TrendyolCategoryNode> nodes)
        {
            Dictionary<long, CategoryCatalogItem> catalog = new Dictionary<long, CategoryCatalogItem>();
            if (nodes == null || nodes.Count == 0) return catalog;

            HashSet<long> parents = new HashSet<long>();
            foreach (TrendyolCategoryNode node in nodes.Values)
                if (node.ParentId > 0) parents.Add(node.ParentId);

            foreach (TrendyolCategoryNode node in nodes.Values)
            {
                // Nodes that are a parent of any loaded node are left out, so only the last level
                // of the tree gets an entry.
                if (parents.Contains(node.Id)) continue;
                string path = BuildCategoryPath(node, nodes);
                if (string.IsNullOrWhiteSpace(path)) continue;
                catalog[node.Id] = new CategoryCatalogItem { FullPath = path };
            }

            return catalog;
        }

        /// <summary>
        /// Walks parent links upward and joins the names from the root down. For example, C with
        /// parent B and grandparent A gives "A &gt; B &gt; C". The walk stops at a parent id that
        /// is zero or less, or at a parent missing from the dictionary. In that case the path
        /// starts at the highest node found.
        /// </summary>
        private static string BuildCategoryPath(TrendyolCategoryNode node, Dictionary<long, TrendyolCategoryNode> nodes)
        {
            List<string> parts = new List<string>();
            HashSet<long> seen = new HashSet<long>();
            TrendyolCategoryNode current = node;
            // seen.Add returns false for an id already visited, so a parent loop ends the walk
            // instead of running forever.
            while (current != null && seen.Add(current.Id))
            {
                parts.Add(current.Name);
                if (current.ParentId <= 0 || !nodes.TryGetValue(current.ParentId, out current)) break;
            }
            parts.Reverse();
            return string.Join(" > ", parts);
        }

        /// <summary>
        /// Depth-first walk over the JSON tree that adds each node before its children, with its
        /// parent id passed down. If a node has no valid id or name, it is dropped together with
        /// its whole subtree, because the method returns before recursing.
        /// </summary>
        private static void CollectTrendyolCategoryNodes(JToken token, long parentId, List<TrendyolCategoryNode> target)
        {
            JObject obj = token as JObject;
            if (obj == null || target == null) return;

            long id = ReadLongToken(obj["id"]);
            string name = SafeString(obj["name"]).Trim();
            if (id <= 0 || name.Length == 0) return;

            JArray subs = obj["subCategories"] as JArray;
            // Both spellings of the child array key are accepted. A node with neither key, or with
            // an empty array, is marked as a leaf.
            if (subs == null) subs = obj["subcategories"] as JArray;
            target.Add(new TrendyolCategoryNode
            {
                Id = id,
                Name = name,
                ParentId = parentId,
                IsLeaf = subs == null || subs.Count == 0
            });

            if (subs == null) return;
            foreach (JToken sub in subs)
                CollectTrendyolCategoryNodes(sub, id, target);
        }

        private async Task SaveCategoryCatalogAsync(List<TrendyolCategoryNode> nodes)
        {
            if (nodes == null || nodes.Count == 0) return;

            try
            {
                // One timestamp is used for the whole batch and for the fetch-control row.
                // ReadCategoryCatalogCacheAsync compares rows against that control time, so every
                // row written here passes its cutoff.
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                using (SQLiteConnection conn = OpenMainConnection())
                {
                    await conn.OpenAsync();
                    using (SQLiteTransaction tx = conn.BeginTransaction())
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO kategori_listesi
(category_id, category_name, parent_id, is_leaf, eklenme_tarihi, guncellenme_tarihi, aktif_pasif, platform)
VALUES
(@id, @name, @parent, @leaf,
 COALESCE((SELECT eklenme_tarihi FROM kategori_listesi WHERE category_id=@id AND platform='Trendyol'), @now),
 @now,
 CASE
   WHEN DATE(COALESCE((SELECT guncellenme_tarihi FROM kategori_listesi
                       WHERE category_id=@id AND platform='Trendyol'), @now)) < DATE('now')
        THEN 'Pasif'
   ELSE 'Aktif'
 END,
 'Trendyol');", conn, tx))
                        {
                            // Parameters are created once and only their values change for each
                            // node, so one command serves the whole loop.
                            cmd.Parameters.Add("@id", DbType.Int64);
                            cmd.Parameters.Add("@name", DbType.String);
                            cmd.Parameters.Add("@parent", DbType.String);
                            cmd.Parameters.Add("@leaf", DbType.String);
                            cmd.Parameters.Add("@now", DbType.String);

                            foreach (TrendyolCategoryNode node in nodes)
                            {
                                cmd.Parameters["@id"].Value = node.Id;
                                cmd.Parameters["@name"].Value = node.Name;
                                // Root nodes, which have parent id 0, are stored with a NULL
                                // parent. ReadLongText reads that back as 0.
                                cmd.Parameters["@parent"].Value = node.ParentId > 0
                                    ? node.ParentId.ToString(CultureInfo.InvariantCulture) : (object)DBNull.Value;
                                cmd.Parameters["@leaf"].Value = node.IsLeaf ? "1" : "0";
                                cmd.Parameters["@now"].Value = now;
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO kategori_cek_kontrol(platform, tarih) VALUES('Trendyol', @t);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@t", now);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Category rows and the fetch time are committed together. A failure
                        // before this line leaves both as they were, because the transaction is
                        // disposed without a commit.
                        tx.Commit();
                    }
                }

                AppendLog("Kategori listesi yerel veritabanına yazıldı: " + nodes.Count + " kayıt");
            }
            catch (Exception ex)
            {
                // Errors are only logged. A failed save does not stop the calling flow.
                AppendLog("Kategori listesi yerele yazılamadı (eşleştirme etkilenmez): " + ex.Message);
            }
        }

        /// <summary>
        /// Parses an invariant-culture integer after trimming. Empty, null or non-numeric text
        /// gives 0, which the callers treat as an invalid id or as "no parent".
        /// </summary>
        private static long ReadLongText(string text)
        {
            long parsed;
            return long.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed : 0;
        }

        /// <summary>
        /// Returns the JSON body of the health endpoint, or null for a non-success status, invalid
        /// JSON, or any exception. ConfigureAwait(false) means the code after the awaits is not
        /// resumed on the UI thread.
        /// </summary>
        private async Task<JObject> ReadServerHealthAsync()
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(AiHealthUrl).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch
            {
                return null;
            }
        }

        private async Task RunCapacityAdjusterAsync(DynamicProductGate gate, CancellationToken token)
        {
        }

        /// <summary>
        /// Reads an integer field from the health JSON and returns fallback when the field is
        /// absent or not a whole number, as with "12.5". The health object itself must not be null.
        /// </summary>
        private static int ReadHealthInt(JObject health, string field, int fallback)
        {
            JToken token = health[field];
            if (token == null) return fallback;
            int parsed;
            return int.TryParse(SafeString(token), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Builds a match from the central cache without running AI. It returns null when there is
        /// no entry, when the entry no longer fits the category or the product, or on any
        /// exception, so the caller can continue with normal matching.
        /// </summary>
        private async Task<MatchHeader> TryCreateMatchFromCacheAsync(ProductRecord product)
        {
            if (product == null) return null;

            try
            {
                CachedMatchData cached = await QueryMatchCacheAsync(product);
                if (cached == null) return null;

                if (!await IsCachedMatchUsableAsync(product, cached)) return null;

                SetCurrentProductText(product.UrunKodu + " - " + product.UrunAdi);
                AppendLog("[ÜRÜN İŞLENİYOR] " + product.UrunKodu + " / " + product.UrunAdi);
                int gecikmeMs;
                // System.Random is not thread-safe, so the shared instance is locked while the
                // 1000–5000 ms wait is drawn. Next's upper bound is exclusive, which makes 5000
                // the largest possible value.
                lock (_onbellekHissiRnd) { gecikmeMs = _onbellekHissiRnd.Next(1000, 5001); }
                await Task.Delay(gecikmeMs);
                // The cached category is saved with a full score of 1, because the category is
                // reused as it is and not scored again.
                CategoryCandidate candidate = new CategoryCandidate
                {
                    CategoryId = cached.CategoryId,
                    FullPath = cached.CategoryPath,
                    Score = 1d
                };

                MatchHeader match = await SaveNewMatchVersionAsync(product, candidate,
                    cached.Selections, cached.Variants, null, null,
                    ResolveOriginCode(product, cached.Selections, false), string.Empty, string.Empty);

                // The hit is logged only when SaveNewMatchVersionAsync returned a match. A null
                // result is passed on to the caller.
                if (match != null)
                    AppendProductTechnicalLog(product, "[ÖNBELLEK İSABET] " + cached.CategoryPath
                        + " / AI çalıştırılmadı / merkezi kullanım=" + cached.UsageCount);

                return match;
            }
            catch (Exception ex)
            {
                AppendProductTechnicalLog(product, "[ÖNBELLEK OKUNAMADI] normal eşleştirme yapılacak: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends a "sorgula" request and turns a found entry into CachedMatchData. It returns null
        /// when there is no response, when "bulundu" is missing or false, when the category id is
        /// not a positive integer, or when the attribute JSON cannot be read.
        /// </summary>
        private async Task<CachedMatchData> QueryMatchCacheAsync(ProductRecord product)
        {
            JObject payload = new JObject
            {
                { "action", "sorgula" },
                { "token", GlobalSettings.Token ?? string.Empty },
                { "platform", PlatformName },
                { "urun_kodu", product.UrunKodu ?? string.Empty },
                { "urun_adi", product.UrunAdi ?? string.Empty }
            };

            JObject result = await CallMatchCacheAsync(payload);
            if (result == null) return null;
            JToken ucretSonuc = result["ucret"];
            // The balance display is updated from any response that contains the fee block, even
            // if no match was found.
            if (ucretSonuc != null && ucretSonuc["sonraki_bakiye_tl"] != null)
                Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.Guncelle((ucretSonuc["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (result["bulundu"] == null || !result["bulundu"].Value<bool>())
                return null;

            long categoryId;
            if (!long.TryParse(SafeString(result["kategori_id"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out categoryId)
                || categoryId <= 0)
                return null;

            List<AttributeSelection> selections = DeserializeOrNull<List<AttributeSelection>>(SafeString(result["ozellikler_json"]));
            List<VariantMatchRow> variants = DeserializeOrNull<List<VariantMatchRow>>(SafeString(result["varyantlar_json"]));
            // Unreadable attribute JSON makes the entry unusable. Unreadable variant JSON is
            // replaced below by an empty list.
            if (selections == null) return null;

            int usage;
            // A missing or non-numeric usage count is left at 0.
            int.TryParse(SafeString(result["kullanim_adedi"]), out usage);

            return new CachedMatchData
            {
                CategoryId = categoryId,
                CategoryPath = SafeString(result["kategori_yolu"]),
                Selections = selections,
                Variants = variants ?? new List<VariantMatchRow>(),
                UsageCount = usage
            };
        }

        /// <summary>
        /// Checks, in order, that a cached match still fits: the category must still be in the leaf
        /// catalog and have attributes, every required attribute must have a selection, every
        /// selected attribute must still exist, and each selected value id must still be listed.
        /// Finally the variant barcodes must be the same. The first failing check is logged and
        /// returns false.
        /// </summary>
        private async Task<bool> IsCachedMatchUsableAsync(ProductRecord product, CachedMatchData cached)
        {
            await EnsureCategoryCatalogCachedAsync();
            if (_categoryCatalogCache == null || !_categoryCatalogCache.ContainsKey(cached.CategoryId))
            {
                AppendProductTechnicalLog(product, "[ÖNBELLEK GEÇERSİZ] kategori artık listede yok (" + cached.CategoryId + ")");
                return false;
            }

            List<TyCategoryAttribute> attrs = await GetCategoryAttributesAsync(cached.CategoryId);
            if (attrs == null || attrs.Count == 0) return false;

            Dictionary<long, TyCategoryAttribute> attrMap = new Dictionary<long, TyCategoryAttribute>();
            foreach (TyCategoryAttribute attr in attrs)
                attrMap[attr.AttributeId] = attr;

            HashSet<long> selectedIds = new HashSet<long>((cached.Selections ?? new List<AttributeSelection>())
                .Select(x => x.AttributeId));

            foreach (TyCategoryAttribute required in attrs.Where(x => x.Required))
            {
                if (!selectedIds.Contains(required.AttributeId))
                {
                    AppendProductTechnicalLog(product, "[ÖNBELLEK GEÇERSİZ] yeni zorunlu alan eklenmiş: " + required.AttributeName);
                    return false;
                }
            }

            foreach (AttributeSelection selection in cached.Selections)
            {
                TyCategoryAttribute attr;
                if (!attrMap.TryGetValue(selection.AttributeId, out attr))
                {
                    AppendProductTechnicalLog(product, "[ÖNBELLEK GEÇERSİZ] özellik artık yok: " + selection.AttributeName);
                    return false;
                }

                // Only selections that point to a list value are checked here. Free-text
                // selections without a ValueId, and attributes without a value list, pass.
                if (selection.ValueId.HasValue && attr.Values != null
                    && !attr.Values.Any(x => x.Id == selection.ValueId.Value))
                {
                    AppendProductTechnicalLog(product, "[ÖNBELLEK GEÇERSİZ] seçilen değer listeden kaldırılmış: "
                        + selection.AttributeName + " = " + selection.ValueName);
                    return false;
                }
            }

            // Barcodes are compared as sets after trimming and without regard to case. For
            // example, {"ab1", "AB2"} equals {"AB1", "ab2"}. Blank barcodes are ignored and
            // duplicates count once.
            HashSet<string> productBarcodes = new HashSet<string>((await GetProductVariantsAsync(product) ?? new List<ProductVariantSource>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Barcode))
                .Select(x => x.Barcode.Trim()), StringComparer.OrdinalIgnoreCase);
            HashSet<string> cachedBarcodes = new HashSet<string>((cached.Variants ?? new List<VariantMatchRow>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Barcode))
                .Select(x => x.Barcode.Trim()), StringComparer.OrdinalIgnoreCase);

            if (!productBarcodes.SetEquals(cachedBarcodes))
            {
                AppendProductTechnicalLog(product, "[ÖNBELLEK GEÇERSİZ] varyantlar değişmiş (kayıtta "
                    + cachedBarcodes.Count + ", üründe " + productBarcodes.Count + ")");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a "kaydet" request with the attributes and variants serialized as JSON strings.
        /// These are the same fields that QueryMatchCacheAsync reads back. Missing lists are sent
        /// as empty arrays, the response is ignored, and errors are only logged.
        /// </summary>
        private async Task SaveMatchToCacheAsync(ProductRecord product, CategoryCandidate category,
            List<AttributeSelection> selections, List<VariantMatchRow> variants)
        {
            if (product == null || category == null) return;
            try
            {
                JObject payload = new JObject
                {
                    { "action", "kaydet" },
                    { "token", GlobalSettings.Token ?? string.Empty },
                    { "platform", PlatformName },
                    { "urun_kodu", product.UrunKodu ?? string.Empty },
                    { "urun_adi", product.UrunAdi ?? string.Empty },
                    { "kategori_id", category.CategoryId.ToString(CultureInfo.InvariantCulture) },
                    { "kategori_yolu", category.FullPath ?? string.Empty },
                    { "ozellikler_json", JsonConvert.SerializeObject(selections ?? new List<AttributeSelection>()) },
                    { "varyantlar_json", JsonConvert.SerializeObject(variants ?? new List<VariantMatchRow>()) }
                };

                await CallMatchCacheAsync(payload);
            }
            catch (Exception ex)
            {
                AppendProductTechnicalLog(product, "[ÖNBELLEK YAZILAMADI] " + ex.Message);
            }
        }
    }
}
