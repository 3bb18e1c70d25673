/*
 * Builds Trendyol variant selections for a product's in-stock variant rows. The rows are first
 * reduced to at most two source columns of distinct values, and each column is tied to one
 * category attribute. Each distinct value is then resolved in stages: direct matching, learned
 * memory, a 9B AI stage and an optional 27B stage. Every stage writes into one shared value map
 * keyed by column index and value. Each row is then merged against that map, and rows with
 * conflicts or unresolved values are recorded in the product's skipped summaries.
 */
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Returns an empty list when there are no in-stock rows or no variant values, so the
        /// product goes on without variants. Returns null when the category has no variant
        /// attribute, when a column finds no target attribute, or when no row ends up ready. Sets
        /// product.InStockVariantCount and refills product.SkippedVariantSummaries as side effects.
        /// </summary>
        private async Task<List<VariantMatchRow>> BuildVariantMatchesAsync(ProductRecord product, long categoryId, string categoryPath, List<TyCategoryAttribute> attributes, string healingReason)
        {
            List<ProductVariantSource> variants = await GetProductVariantsAsync(product);
            // Only rows with Stock above zero take part, so rows with zero or negative stock are
            // neither matched nor reported as skipped.
            List<ProductVariantSource> inStockVariants = variants.Where((ProductVariantSource x) => x.Stock > 0).ToList();
            product.InStockVariantCount = inStockVariants.Count;
            // Cleared here so the summaries hold only this run's skipped rows, which the row loop
            // below adds.
            product.SkippedVariantSummaries.Clear();
            if (inStockVariants.Count == 0)
            {
                return new List<VariantMatchRow>();
            }
            List<VariantSourceColumn> sourceColumns = BuildVariantSourceColumns(inStockVariants);
            if (sourceColumns.Count == 0)
            {
                AppendLog("[VARYANT YOK] " + product.UrunKodu + " / kaynak satırlarda varyant değeri yok; ürün varyantsız işlenecek.");
                return new List<VariantMatchRow>();
            }
            // Varianter attributes sort before Slicer ones, and this order also sorts each row's
            // selections later. For example, with a Varianter size and a Slicer color, the size
            // lands in Slot1.
            List<TyCategoryAttribute> variantAttrs = (from x in attributes
                                                      where x.Slicer || x.Varianter
                                                      orderby x.Varianter descending, x.Slicer descending
                                                      select x).ToList();
            if (variantAttrs.Count == 0)
            {
                AppendLog(product.UrunKodu + " için Trendyol kategorisinde varyant özelliği bulunamadı.");
                return null;
            }
            // Sets TargetAttribute on each source column. A single column left without a target
            // makes the whole product return null below.
            await ResolveVariantColumnTargetsAsync(product.UrunKodu, sourceColumns, variantAttrs);
            List<VariantSourceColumn> unresolvedHeaderColumns = sourceColumns.Where((VariantSourceColumn x) => x.TargetAttribute == null).ToList();
            if (unresolvedHeaderColumns.Count > 0)
            {
                AppendLog("[VARYANT BAŞLIK EŞLEŞME YOK] " + product.UrunKodu + " / " + string.Join(", ", unresolvedHeaderColumns.Select((VariantSourceColumn x) => "Varyant " + x.Index.ToString(CultureInfo.InvariantCulture))));
                return null;
            }
            // Keys come from BuildVariantColumnValueKey(column index, value), so the same text in
            // column 1 and column 2 stays apart. Each entry holds exactly one selection, and
            // lookups ignore case.
            Dictionary<string, List<AttributeSelection>> valueMap = new Dictionary<string, List<AttributeSelection>>(StringComparer.OrdinalIgnoreCase);
            foreach (VariantSourceColumn column in sourceColumns)
            {
                AppendLog("[VARYANT BAŞLIK] " + product.UrunKodu + " / Varyant " + column.Index.ToString(CultureInfo.InvariantCulture) + ((!string.IsNullOrWhiteSpace(column.SourceHeader)) ? (" (" + column.SourceHeader + ")") : string.Empty) + " -> " + column.TargetAttribute.AttributeName);
                foreach (string sourceValue in column.Values)
                {
                    bool enforcedRange;
                    // enforcedRange reports that the value was matched to a range option rather
                    // than an exact one. In that case the full option list is logged after the
                    // match.
                    AttributeSelection exactSelection = TryResolveVariantValueForKnownAttributeDirectly(sourceValue, column.TargetAttribute, out enforcedRange);
                    if (exactSelection == null)
                    {
                        // This branch only logs. The value stays out of valueMap, so the memory
                        // and AI stages further down pick it up as unresolved.
                        string sourceKeyForLog = NormalizeVariantMemoryKey(sourceValue);
                        List<TyAttributeValue> allowedValues = column.TargetAttribute.Values ?? new List<TyAttributeValue>();
                        int exactNormalizedCount = allowedValues.Count((TyAttributeValue x) => NormalizeVariantMemoryKey(x.Value) == sourceKeyForLog);
                        AppendLog("[VARYANT KESİN BAŞARISIZ] " + product.UrunKodu + " / alan=" + column.TargetAttribute.AttributeName + " / kaynak='" + sourceValue + "' / normalize='" + sourceKeyForLog + "' / seçenek_sayısı=" + allowedValues.Count + " / allowCustom=" + column.TargetAttribute.AllowCustom + " / normalize_birebir_eşleşme=" + exactNormalizedCount);
                        continue;
                    }
                    string key = BuildVariantColumnValueKey(column.Index, sourceValue);
                    valueMap[key] = new List<AttributeSelection>
                    {
                        exactSelection
                    };
                    AppendLog((enforcedRange ? "[VARYANT ARALIK] " : "[VARYANT KESİN] ") + product.UrunKodu + " / " + column.TargetAttribute.AttributeName + ": " + sourceValue + " -> " + FormatVariantSelections(valueMap[key]));
                    if (enforcedRange)
                    {
                        LogVariantChoiceAlternatives(product, column.TargetAttribute, sourceValue);
                    }
                }
                // Recomputed from valueMap, so only values the direct step could not place go on
                // to the slower stages.
                List<string> unresolvedValues = (from x in column.Values
                                                 where !valueMap.ContainsKey(BuildVariantColumnValueKey(column.Index, x))
                                                 select x).ToList();
                if (unresolvedValues.Count == 0)
                {
                    continue;
                }
                // Receives the shared valueMap and returns the values still unresolved. Only those
                // values are sent to the AI stage.
                unresolvedValues = await ApplyVariantMemoryToUnresolvedValuesAsync(product.UrunKodu, categoryId, column, unresolvedValues, valueMap);
                if (unresolvedValues.Count == 0)
                {
                    continue;
                }
                // The 9B stage returns a dictionary keyed by source value, holding only the
                // assignments that met Variant9BMinimumConfidence. Each assignment overwrites any
                // earlier map entry for the same column and value.
                Dictionary<string, AttributeSelection> aiAssigned = await ResolveVariantColumnValuesWithAiStageAsync(product.UrunKodu, column, unresolvedValues, Variant9BOperation, AiChatModel, Variant9BMinimumConfidence, "9B");
                foreach (KeyValuePair<string, AttributeSelection> item in aiAssigned)
                {
                    string key2 = BuildVariantColumnValueKey(column.Index, item.Key);
                    valueMap[key2] = new List<AttributeSelection>
                    {
                        item.Value
                    };
                }
                // Stores the 9B assignments for this category under the same confidence threshold,
                // so later products can resolve them from memory.
                await LearnResolvedVariantValuesAsync(categoryId, column, aiAssigned, Variant9BMinimumConfidence);

                if (TrendyolMatchTuning.EscalateUnresolvedVariantsTo27B)
                {
                    // Values still missing from valueMap after the 9B stage. Only these are sent
                    // to the 27B model.
                    List<string> lostValues = (from x in unresolvedValues
                                               where !valueMap.ContainsKey(BuildVariantColumnValueKey(column.Index, x))
                                               select x).ToList();
                    if (lostValues.Count > 0)
                    {
                        AppendLog("[VARYANT 27B YÜKSELTME] " + product.UrunKodu + " / " + column.TargetAttribute.AttributeName + " / " + lostValues.Count.ToString(CultureInfo.InvariantCulture) + " değer 9B ile çözülemedi; kaybedilmeden önce 27B deneniyor.");
                        // The 27B stage and its learning step use a fixed confidence threshold of
                        // 90 instead of the 9B setting.
                        Dictionary<string, AttributeSelection> qualityResolved = await ResolveVariantColumnValuesWithAiStageAsync(product.UrunKodu, column, lostValues, Variant27BOperation, AiVariantQualityModel, 90, "27B");
                        foreach (KeyValuePair<string, AttributeSelection> item in qualityResolved)
                        {
                            string key2 = BuildVariantColumnValueKey(column.Index, item.Key);
                            valueMap[key2] = new List<AttributeSelection>
                            {
                                item.Value
                            };
                        }
                        await LearnResolvedVariantValuesAsync(categoryId, column, qualityResolved, 90);
                        // The waiting count is lost values minus recovered values. For example, 5
                        // lost values with 3 recovered logs 2 still waiting.
                        AppendLog("[VARYANT 27B SONUÇ] " + product.UrunKodu + " / " + column.TargetAttribute.AttributeName + " / kurtarılan=" + qualityResolved.Count.ToString(CultureInfo.InvariantCulture) + " / hâlâ bekletilen=" + (lostValues.Count - qualityResolved.Count).ToString(CultureInfo.InvariantCulture));
                    }
                }

                // Logs a diagnostic only when some value of this column is still missing from
                // valueMap after every stage.
                LogUnresolvedVariantColumnDiagnostics(product, column, valueMap);
            }
            List<VariantMatchRow> ready = new List<VariantMatchRow>();
            foreach (ProductVariantSource variantRow in inStockVariants)
            {
                List<AttributeSelection> selections = new List<AttributeSelection>();
                List<string> unresolved = new List<string>();
                // The second call runs only if the first succeeded, so error always comes from the
                // column that failed. A conflicting row is recorded in the skipped summaries and
                // left out of the result.
                if (!TryMergeKnownVariantColumn(selections, 1, variantRow.Header1, variantRow.Value1, valueMap, unresolved, out string error) || !TryMergeKnownVariantColumn(selections, 2, variantRow.Header2, variantRow.Value2, valueMap, unresolved, out error))
                {
                    product.SkippedVariantSummaries.Add(variantRow.Barcode + " / " + error);
                    AppendLog("[VARYANT QWEN ÇAKIŞMA] " + product.UrunKodu + " / " + variantRow.Barcode + " / " + error);
                    continue;
                }
                // A row with any value left unmatched is skipped as a whole instead of being sent
                // with a partial selection.
                if (unresolved.Count > 0)
                {
                    string unresolvedText = string.Join(", ", unresolved);
                    product.SkippedVariantSummaries.Add(variantRow.Barcode + " / eşleşmeyen değer: " + unresolvedText);
                    AppendLog("[VARYANT SATIR BEKLİYOR] " + product.UrunKodu + " / " + variantRow.Barcode + " / " + unresolvedText);
                    continue;
                }
                // A row that yields no selections is dropped without a skipped summary. It still
                // counts toward the waiting total in the flow log.
                if (selections.Count != 0)
                {
                    // Sorts by position in variantAttrs. FindIndex gives -1 for an attribute not
                    // in that list, so such a selection would sort first. OrderBy is stable, so
                    // ties keep their merge order.
                    selections = selections.OrderBy((AttributeSelection x) => variantAttrs.FindIndex((TyCategoryAttribute a) => a.AttributeId == x.AttributeId)).ToList();
                    // Slot1 and Slot2 come from ElementAtOrDefault, so Slot2 is null when the row
                    // resolved only one attribute.
                    ready.Add(new VariantMatchRow
                    {
                        Barcode = variantRow.Barcode,
                        SourceValue1 = variantRow.Value1,
                        SourceValue2 = variantRow.Value2,
                        Slot1 = selections.ElementAtOrDefault(0),
                        Slot2 = selections.ElementAtOrDefault(1)
                    });
                }
            }
            // Waiting equals in-stock rows minus ready rows, floored at zero. It covers
            // conflicting rows, unresolved rows and rows with no selections.
            AppendLog("[VARYANT AKIŞI] " + product.UrunKodu + " / başlık+değer akışı / hazır=" + ready.Count + " / bekleyen=" + Math.Max(0, inStockVariants.Count - ready.Count));
            if (ready.Count != 0)
            {
                return ready;
            }
            // Null here, unlike the empty list returned earlier, tells the caller that variant
            // values existed but none could be matched.
            return null;
        }

        /// <summary>
        /// Logs every non-blank allowed value of the attribute after a range match. The source
        /// value is cut to 100 characters and the joined options to 2000. Logs nothing when the
        /// product or attribute is null or the attribute has no options.
        /// </summary>
        private void LogVariantChoiceAlternatives(ProductRecord product, TyCategoryAttribute attr, string sourceValue)
        {
            if (product == null || attr == null)
            {
                return;
            }
            List<string> options = (from x in attr.Values ?? new List<TyAttributeValue>()
                                    where x != null && !string.IsNullOrWhiteSpace(x.Value)
                                    select x.Value).ToList();
            if (options.Count == 0)
            {
                return;
            }
            AppendLog("[VARYANT YAKLAŞIK SEÇİM ALTERNATİFLERİ] " + product.UrunKodu + " / alan=" + attr.AttributeName + " / kaynak=" + TruncateDetailedLogText(sourceValue, 100) + " / seçenek_sayısı=" + options.Count.ToString(CultureInfo.InvariantCulture) + " / tüm_seçenekler=" + TruncateDetailedLogText(string.Join(" | ", options), 2000));
        }

        private void LogUnresolvedVariantColumnDiagnostics(ProductRecord product, VariantSourceColumn column, Dictionary<string, List<AttributeSelection>> valueMap)
        {
            if (product == null || column == null || column.TargetAttribute == null)
            {
                return;
            }
            // Uses the same key rule as BuildVariantMatchesAsync, so it lists exactly the values
            // that no stage put into valueMap.
            List<string> unresolvedValues = (from x in column.Values
                                             where !valueMap.ContainsKey(BuildVariantColumnValueKey(column.Index, x))
                                             select x).ToList();
            if (unresolvedValues.Count == 0)
            {
                return;
            }
            TyCategoryAttribute attr = column.TargetAttribute;
            List<string> options = (from x in attr.Values ?? new List<TyAttributeValue>()
                                    where x != null && !string.IsNullOrWhiteSpace(x.Value)
                                    select x.Value).ToList();
            // Shows at most the first 40 options, within 1200 characters, and adds " ..." when
            // there are more than 40.
            AppendLog("[VARYANT ÇÖZÜLEMEDİ TANI] " + product.UrunKodu + " / alan=" + attr.AttributeName + " / serbest_metin=" + (attr.AllowCustom ? "var" : "yok") + " / çözülemeyen_kaynak=" + TruncateDetailedLogText(string.Join(" | ", unresolvedValues), ProductTechnicalLineMaxLength) + " / trendyol_seçenek_sayısı=" + options.Count.ToString(CultureInfo.InvariantCulture) + " / trendyol_seçenekleri=" + TruncateDetailedLogText(string.Join(" | ", options.Take(40)), 1200) + ((options.Count > 40) ? " ..." : string.Empty));
        }
        /// <summary>
        /// Column 1 is built from Value1 and column 2 from Value2. Values are trimmed, blanks are
        /// dropped, and duplicates are removed ignoring case, keeping the first spelling: "M", " m
        /// " and "" give ["M"]. A column with no values is left out, so the list can hold only an
        /// Index 2 column.
        /// </summary>
        private static List<VariantSourceColumn> BuildVariantSourceColumns(List<ProductVariantSource> variants)
        {
            List<VariantSourceColumn> columns = new List<VariantSourceColumn>();
            List<string> values1 = (from x in variants.Select(delegate (ProductVariantSource x)
            {
                string value = x.Value1 ?? string.Empty;
                return value.Trim();
            })
                                    where x.Length > 0
                                    select x).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values1.Count > 0)
            {
                // The header is the one most rows carry, taken from all passed rows, not only
                // those with a value in this column.
                columns.Add(new VariantSourceColumn
                {
                    Index = 1,
                    SourceHeader = MostCommonNonEmpty(variants.Select((ProductVariantSource x) => x.Header1)),
                    Values = values1
                });
            }
            List<string> values = (from x in variants.Select(delegate (ProductVariantSource x)
            {
                string value = x.Value2 ?? string.Empty;
                return value.Trim();
            })
                                   where x.Length > 0
                                   select x).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count > 0)
            {
                columns.Add(new VariantSourceColumn
                {
                    Index = 2,
                    SourceHeader = MostCommonNonEmpty(variants.Select((ProductVariantSource x) => x.Header2)),
                    Values = values
                });
            }
            return columns;
        }
        /// <summary>
        /// Trims the values, drops blanks and groups them by NormalizeText ignoring case, then
        /// returns the first original spelling from the largest group. OrderByDescending is stable,
        /// so a tie goes to the group seen first. For example, "Beden", "beden", "Renk" gives
        /// "Beden". An empty or null input gives an empty string.
        /// </summary>
        private static string MostCommonNonEmpty(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>()).Select((string x) => (x ?? string.Empty).Trim()).Where((string x) => x.Length > 0).GroupBy((string x) => NormalizeText(x), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending((IGrouping<string, string> x) => x.Count())
                .Select((IGrouping<string, string> x) => x.First())
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
