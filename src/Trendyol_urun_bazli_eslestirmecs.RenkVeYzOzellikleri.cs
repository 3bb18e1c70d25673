/*
 * Fills in and reconciles a product's main color and web color attribute selections before they go
 * to Trendyol, and batches attribute resolution through AI helpers. EksikZorunluRenkleriTamamla
 * copies one color into the other when only one of them is required and empty.
 * SynchronizeWebColorFromMainColor goes further: it picks one color and writes it into both
 * attributes. It tries, in order, a multi-color signal, colors named in the product fields and
 * matched against Trendyol values, known color words, and finally a comparison of the two current
 * selections. KategoriOzellikOnbelleginiEskitAsync clears a category from the shared in-memory
 * cache, which is locked, and backdates its SQLite cache row. The Resolve methods split their
 * attribute lists into groups of 40 for ResolveAttributesWithPerAttributeFallbackAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.Win32;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using FuzzySharp;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Modifies selections in place. If both color attributes exist and only one side has a
        /// value, the value is copied to the empty side, but only when that side is required. For
        /// example, if web color is required and empty and Renk holds "Siyah", web color gets
        /// "Siyah". The web side is checked first, so if both sides are empty nothing happens.
        /// </summary>
        private void EksikZorunluRenkleriTamamla(ProductRecord product, List<TyCategoryAttribute> attributes, List<AttributeSelection> selections)
        {
            if (attributes == null || selections == null)
            {
                return;
            }

            // Only the first attribute matching each name test is used, and both must exist in the
            // category.
            var renkAttr = attributes.FirstOrDefault(x => IsMainColorAttributeName(x.AttributeName));
            var webAttr = attributes.FirstOrDefault(x => IsWebColorAttributeName(x.AttributeName));
            if (renkAttr == null || webAttr == null)
            {
                return;
            }

            var selectedMain = selections.FirstOrDefault(x => x.AttributeId == renkAttr.AttributeId);
            var selectedWeb = selections.FirstOrDefault(x => x.AttributeId == webAttr.AttributeId);
            // A selection can carry either an enum ValueName or a free CustomValue. FirstNonEmpty
            // takes whichever is filled, and an absent selection counts as empty.
            var mainValue = selectedMain == null ? string.Empty : FirstNonEmpty(selectedMain.ValueName, selectedMain.CustomValue);
            var webValue = selectedWeb == null ? string.Empty : FirstNonEmpty(selectedWeb.ValueName, selectedWeb.CustomValue);

            TyCategoryAttribute targetAttr = null;
            string sourceValue = null;
            if (webAttr.Required && webValue.Length == 0 && mainValue.Length > 0)
            {
                targetAttr = webAttr;
                sourceValue = mainValue;
            }
            else if (renkAttr.Required && mainValue.Length == 0 && webValue.Length > 0)
            {
                targetAttr = renkAttr;
                sourceValue = webValue;
            }

            if (targetAttr == null)
            {
                return;
            }

            AttributeSelection targetSelection = null;
            // A custom-capable target takes the source text, shortened by
            // LimitCustomAttributeValue. Otherwise the text must map to one of the attribute's
            // enum values.
            if (targetAttr.AllowCustom)
            {
                targetSelection = CreateSelection(targetAttr, null, null, LimitCustomAttributeValue(targetAttr, sourceValue));
            }
            else
            {
                var enumValue = FindBestEnumValue(sourceValue, targetAttr.Values);
                if (enumValue != null)
                {
                    targetSelection = CreateSelection(targetAttr, enumValue.Id, enumValue.Value, null);
                }
            }

            // If the source color has no matching enum value, the required field stays empty and
            // nothing is logged.
            if (targetSelection == null)
            {
                return;
            }

            AddOrReplaceAttributeSelection(selections, targetSelection);
            AppendLog("[ZORUNLU ÖZELLİK TAMAMLANDI] " + (product == null ? string.Empty : product.UrunKodu) +
                " / zorunlu '" + targetAttr.AttributeName + "' boştu; '" + sourceValue + "' değerinden dolduruldu.");
        }

        /// <summary>
        /// Makes a category's attribute list count as stale. The memory entry is removed right
        /// away. The SQLite row gets its updated_utc set to a fixed old timestamp, but only if that
        /// row was last updated more than one hour ago.
        /// </summary>
        private async Task KategoriOzellikOnbelleginiEskitAsync(long categoryId)
        {
            // Zero or negative ids are ignored, so they never touch either cache.
            if (categoryId <= 0L) return;

            // Locking the dictionary itself is what keeps this removal in step with other code
            // that locks _attributeMemoryCache.
            lock (_attributeMemoryCache)
            {
                _attributeMemoryCache.Remove(categoryId);
            }

            try
            {
                using (var conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();
                    const string sql = @"
UPDATE trendyol_category_attribute_cache
SET updated_utc='2000-01-01T00:00:00.0000000Z'
WHERE category_id=@id AND updated_utc < @esik;";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", categoryId);
                        // The threshold is written in round-trip "o" format. If stored values use
                        // the same fixed-width UTC format, a text comparison follows time order.
                        // Example: a row updated 30 minutes ago is not below now minus one hour,
                        // so it is left unchanged.
                        cmd.Parameters.AddWithValue("@esik", DateTime.UtcNow.AddHours(-1).ToString("o", CultureInfo.InvariantCulture));
                        // If the row is missing or was refreshed within the hour, changed is 0 and
                        // no log line is written. Repeated calls inside that window are quiet.
                        int changed = await cmd.ExecuteNonQueryAsync();
                        if (changed > 0)
                        {
                            AppendLog("[KATEGORİ ÖZELLİK TAZELEME] kategori=" + categoryId + " / Trendyol zorunlu özellik eksik dedi; özellik listesi bir sonraki gönderimde Trendyol'dan yenilenecek.");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses one "desired" color and writes it into both the main and web color selections.
        /// If the main color has no selection, it returns right away.
        /// </summary>
        private void SynchronizeWebColorFromMainColor(ProductRecord product, List<TyCategoryAttribute> attributes, List<AttributeSelection> selections)
        {
            if (attributes == null || selections == null)
            {
                return;
            }

            var mainColorAttr = attributes.FirstOrDefault(x => IsMainColorAttributeName(x.AttributeName));
            var webColorAttr = attributes.FirstOrDefault(x => IsWebColorAttributeName(x.AttributeName));
            if (mainColorAttr == null || webColorAttr == null)
            {
                return;
            }

            var mainSelection = selections.FirstOrDefault(x => x.AttributeId == mainColorAttr.AttributeId);
            if (mainSelection == null)
            {
                return;
            }

            var webSelected = selections.FirstOrDefault(x => x.AttributeId == webColorAttr.AttributeId);
            string mainValue = FirstNonEmpty(mainSelection.ValueName, mainSelection.CustomValue).Trim();
            string webValue = webSelected == null ? string.Empty : FirstNonEmpty(webSelected.ValueName, webSelected.CustomValue).Trim();
            string desired = string.Empty;

            // A product that has several colors overrides everything else. An existing multi-color
            // value on the main side is kept; otherwise the literal "Çok Renkli" is used.
            if (ProductClearlyHasMultipleColors(product))
            {
                desired = IsMultipleColorValue(mainValue) ? mainValue : "Çok Renkli";
            }

            // Values from both attributes are pooled, so a color word listed only under web color
            // can still be found in the product text.
            var aliasCandidates = new List<TyAttributeValue>();
            if (mainColorAttr.Values != null) aliasCandidates.AddRange(mainColorAttr.Values);
            if (webColorAttr.Values != null) aliasCandidates.AddRange(webColorAttr.Values);

            // This is the first fallback. Trendyol's own value list is searched in the product
            // fields, then the fixed table of color words.
            if (string.IsNullOrWhiteSpace(desired))
            {
                var explicitColorFromTrendyolValues = FindExplicitColorFromTrendyolValues(product, aliasCandidates);
                if (string.IsNullOrWhiteSpace(explicitColorFromTrendyolValues))
                {
                    explicitColorFromTrendyolValues = ExtractExplicitColorFromProductText(product);
                }

                if (!string.IsNullOrWhiteSpace(explicitColorFromTrendyolValues))
                {
                    desired = explicitColorFromTrendyolValues;
                }
            }

            // Last fallback, comparing the two current selections, where empty or catch-all values
            // count as generic. Main "Çok Renkli" with web "Mavi" gives "Mavi". Main "Mavi" with
            // web "" gives "Mavi". Main "Mavi" with web "Siyah" is a conflict that is left
            // untouched.
            if (string.IsNullOrWhiteSpace(desired))
            {
                bool mainGeneric = IsGenericColorValue(mainValue);
                bool webGeneric = IsGenericColorValue(webValue);
                if (mainGeneric && !webGeneric)
                {
                    desired = webValue;
                }
                else if (!mainGeneric && webGeneric)
                {
                    desired = mainValue;
                }
                else if (string.Equals(mainValue, webValue, StringComparison.OrdinalIgnoreCase))
                {
                    desired = mainValue;
                }
                else if (string.IsNullOrWhiteSpace(webValue))
                {
                    desired = mainValue;
                }
                else
                {
                    return;
                }
            }

            // Both sides empty reaches here: they count as generic and compare equal, so desired
            // is "" and the method exits.
            if (string.IsNullOrWhiteSpace(desired))
            {
                return;
            }

            // Each side is mapped on its own terms, so one side may end up as a custom value and
            // the other as an enum id. A side with no enum match keeps its current selection.
            AttributeSelection mainReplacement = null;
            if (mainColorAttr.AllowCustom)
            {
                mainReplacement = CreateSelection(mainColorAttr, null, null, LimitCustomAttributeValue(mainColorAttr, desired));
            }
            else
            {
                var mainEnumValue = FindBestEnumValue(desired, mainColorAttr.Values);
                if (mainEnumValue != null)
                {
                    mainReplacement = CreateSelection(mainColorAttr, mainEnumValue.Id, mainEnumValue.Value, null);
                }
            }

            AttributeSelection webReplacement = null;
            if (webColorAttr.AllowCustom)
            {
                webReplacement = CreateSelection(webColorAttr, null, null, LimitCustomAttributeValue(webColorAttr, desired));
            }
            else
            {
                var webEnumValue = FindBestEnumValue(desired, webColorAttr.Values);
                if (webEnumValue != null)
                {
                    webReplacement = CreateSelection(webColorAttr, webEnumValue.Id, webEnumValue.Value, null);
                }
            }

            // The change check compares ValueId and CustomValue (ignoring case) against the
            // current selection, not ValueName. Only a real difference triggers the log.
            bool changed = false;
            if (mainReplacement != null)
            {
                var currentMain = selections.FirstOrDefault(x => x.AttributeId == mainColorAttr.AttributeId);
                changed = currentMain == null || currentMain.ValueId != mainReplacement.ValueId || !string.Equals(currentMain.CustomValue, mainReplacement.CustomValue, StringComparison.OrdinalIgnoreCase);
                AddOrReplaceAttributeSelection(selections, mainReplacement);
            }

            if (webReplacement != null)
            {
                var currentWeb = selections.FirstOrDefault(x => x.AttributeId == webColorAttr.AttributeId);
                // The |= keeps a change already found on the main side when the web side is
                // unchanged.
                changed |= currentWeb == null || currentWeb.ValueId != webReplacement.ValueId || !string.Equals(currentWeb.CustomValue, webReplacement.CustomValue, StringComparison.OrdinalIgnoreCase);
                AddOrReplaceAttributeSelection(selections, webReplacement);
            }

            if (changed)
            {
                AppendLog("[RENK SENKRON] " + (product == null ? string.Empty : product.UrunKodu) +
                    " / kanitli renk=" + desired + " / Renk=" + (mainReplacement != null ? FirstNonEmpty(mainReplacement.ValueName, mainReplacement.CustomValue) : mainValue) +
                    " / Web Color=" + (webReplacement != null ? FirstNonEmpty(webReplacement.ValueName, webReplacement.CustomValue) : webValue));
            }
        }

        /// <summary>
        /// Empty text counts as generic too, so a missing selection never beats a real color in the
        /// comparison.
        /// </summary>
        private static bool IsGenericColorValue(string value)
        {
            var n = NormalizeText(value);
            return string.IsNullOrWhiteSpace(n) ||
                   n == "cok renkli" ||
                   n == "multicolor" ||
                   n == "belirtilmemis" ||
                   n == "diger" ||
                   n == "other";
        }

        /// <summary>
        /// Unlike IsGenericColorValue, this also accepts the "karisik" forms and "multi color".
        /// Empty input returns false.
        /// </summary>
        private static bool IsMultipleColorValue(string value)
        {
            var n = NormalizeText(value);
            return n == "cok renkli" || n == "multicolor" || n == "multi color" || n == "karisik" || n == "karisik renk";
        }

        /// <summary>
        /// Sources are tried in order: the Renk field, the body color helper, the title, then the
        /// description (first 1500 characters). The first one that yields a known color word wins.
        /// </summary>
        private static string ExtractExplicitColorFromProductText(ProductRecord product)
        {
            if (product == null)
            {
                return string.Empty;
            }

            var renk = ExtractKnownColor(product.Renk);
            if (!string.IsNullOrWhiteSpace(renk))
            {
                return renk;
            }

            var bodyColor = ExtractBodyColorFromProductText(product);
            if (!string.IsNullOrWhiteSpace(bodyColor))
            {
                return bodyColor;
            }

            // The title goes through CleanAiText, NormalizeText and MaskLightColorMentions before
            // the color-word lookup.
            var title = ExtractKnownColor(MaskLightColorMentions(NormalizeText(CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength))));
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            return ExtractKnownColor(MaskLightColorMentions(NormalizeText(CleanAiText(product.Aciklama, 1500))));
        }

        /// <summary>
        /// Like ExtractExplicitColorFromProductText, but it only returns an actual value from the
        /// supplied Trendyol list. This lets the result map straight to an enum value later.
        /// </summary>
        private static string FindExplicitColorFromTrendyolValues(ProductRecord product, IEnumerable<TyAttributeValue> values)
        {
            if (product == null || values == null)
            {
                return string.Empty;
            }

            // Generic values are dropped, and values that normalize to the same key are merged,
            // keeping the first. For example, "Siyah" and "SİYAH" become a single candidate.
            var known = values
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Value) && !IsGenericColorValue(x.Value))
                .GroupBy(x => NormalizeText(x.Value))
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select(g => g.First())
                .ToList();

            // With no usable values, there is nothing to match, so it returns empty even if the
            // text names a color.
            if (known.Count == 0)
            {
                return string.Empty;
            }

            string rawColor = NormalizeText(product.Renk);

            var fromRaw = FindEarliestColorMention(rawColor, known.Select(x => x.Value));
            if (!string.IsNullOrWhiteSpace(fromRaw))
            {
                return fromRaw;
            }

            // The body color counts only when it equals a listed value after normalization. It
            // returns the list's own spelling, not the helper's text.
            var bodyColor = ExtractBodyColorFromProductText(product);
            if (!string.IsNullOrWhiteSpace(bodyColor))
            {
                string bodyKey = NormalizeText(bodyColor);
                var exactBodyValue = known.FirstOrDefault(x => NormalizeText(x.Value) == bodyKey);
                if (exactBodyValue != null)
                {
                    return exactBodyValue.Value;
                }
            }

            // Title first, then the description (first 2200 characters). A match in the title
            // always wins over one in the description.
            var fieldCandidates = new List<string>();
            fieldCandidates.Add(MaskLightColorMentions(NormalizeText(CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength))));
            fieldCandidates.Add(MaskLightColorMentions(NormalizeText(CleanAiText(product.Aciklama, 2200))));
            var knownValues = known.Select(x => x.Value);

            foreach (var candidate in fieldCandidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var match = FindEarliestColorMention(candidate, knownValues);
                if (!string.IsNullOrWhiteSpace(match))
                {
                    return match;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps free text to a single display color name, using a fixed table of Turkish and
        /// English marker words. Several markers can share one display name.
        /// </summary>
        private static string ExtractKnownColor(string text)
        {
            var n = NormalizeText(text);
            if (string.IsNullOrWhiteSpace(n))
            {
                return string.Empty;
            }

            // Markers are compared against normalized text, so they are written without Turkish
            // diacritics, while Item2 keeps the display spelling.
            var colorMarkers = new List<Tuple<string, string>>
            {
                Tuple.Create("rose gold", "Rose Gold"),
                Tuple.Create("kirmizi", "Kırmızı"), Tuple.Create("red", "Kırmızı"),
                Tuple.Create("siyah", "Siyah"), Tuple.Create("black", "Siyah"),
                Tuple.Create("beyaz", "Beyaz"), Tuple.Create("white", "Beyaz"),
                Tuple.Create("lacivert", "Lacivert"), Tuple.Create("navy", "Lacivert"),
                Tuple.Create("mavi", "Mavi"), Tuple.Create("blue", "Mavi"),
                Tuple.Create("yesil", "Yeşil"), Tuple.Create("green", "Yeşil"),
                Tuple.Create("sari", "Sarı"), Tuple.Create("yellow", "Sarı"),
                Tuple.Create("turuncu", "Turuncu"), Tuple.Create("orange", "Turuncu"),
                Tuple.Create("mor", "Mor"), Tuple.Create("purple", "Mor"),
                Tuple.Create("pembe", "Pembe"), Tuple.Create("pink", "Pembe"),
                Tuple.Create("gri", "Gri"), Tuple.Create("gray", "Gri"), Tuple.Create("grey", "Gri"),
                Tuple.Create("kahverengi", "Kahverengi"), Tuple.Create("brown", "Kahverengi"),
                Tuple.Create("bej", "Bej"), Tuple.Create("beige", "Bej"),
                Tuple.Create("bordo", "Bordo"), Tuple.Create("burgundy", "Bordo"),
                Tuple.Create("fume", "Füme"), Tuple.Create("haki", "Haki"), Tuple.Create("khaki", "Haki"),
                Tuple.Create("gumus", "Gümüş"), Tuple.Create("silver", "Gümüş"),
                Tuple.Create("altin", "Altın"), Tuple.Create("gold", "Altın")
            };

            // The marker that FindEarliestColorMention returns is looked up again by exact ordinal
            // match to get its display name. A value that is not in the table gives an empty
            // result.
            string earliestMarker = FindEarliestColorMention(n, colorMarkers.Select(x => x.Item1));
            if (string.IsNullOrWhiteSpace(earliestMarker))
            {
                return string.Empty;
            }

            var match = colorMarkers.FirstOrDefault(x => string.Equals(x.Item1, earliestMarker, StringComparison.Ordinal));
            return match == null ? string.Empty : match.Item2;
        }

        /// <summary>
        /// Sends all unresolved attributes in groups of 40. For example, 95 attributes go out as
        /// 40, 40 and 15. Each group is passed with false as the last argument.
        /// </summary>
        private async Task<List<AttributeSelection>> ResolveAttributesWithAiAsync(ProductRecord product, CategoryCandidate category, List<TyCategoryAttribute> unresolved, string healingReason)
        {
            var selections = new List<AttributeSelection>();
            if (unresolved == null || unresolved.Count == 0) return selections;

            const int batchSize = 40;
            int offset = 0;
            while (offset < unresolved.Count)
            {
                var batch = unresolved.Skip(offset).Take(batchSize).ToList();
                var batchSelections = await ResolveAttributesWithPerAttributeFallbackAsync(product, category, batch, healingReason, false);
                // Results are merged in group order through AddOrReplaceAttributeSelection, into
                // one list that starts empty for every call.
                foreach (var sel in batchSelections) AddOrReplaceAttributeSelection(selections, sel);
                offset += batchSize;
            }

            return selections;
        }

        /// <summary>
        /// Unlike ResolveAttributesWithAiAsync, this makes a single call with true as the last
        /// argument.
        /// </summary>
        private async Task<List<AttributeSelection>> ResolveRequiredAttributesWithJudgeAsync(ProductRecord product, CategoryCandidate category, List<TyCategoryAttribute> missingRequired, string healingReason)
        {
            if (missingRequired == null || missingRequired.Count == 0)
            {
                return new List<AttributeSelection>();
            }

            // Only the first 40 missing required attributes are sent. Any beyond that get no
            // selection from this method.
            var firstBatch = missingRequired.Take(40).ToList();
            return await ResolveAttributesWithPerAttributeFallbackAsync(product, category, firstBatch, healingReason, true);
        }
    }
}
