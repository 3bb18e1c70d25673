/*
 * Maps a product's source variant columns to Trendyol category attributes, and single raw variant
 * values to values of an already chosen attribute. Column targets are found in two stages. A
 * conservative local pass uses header names, color and size keywords, fuzzy header scores and
 * value overlap. Only columns still unmatched, together with attributes not yet taken, are then
 * sent to a chat completion whose mappings are accepted at confidence 90 or more. Within one call
 * the usedAttributeIds set is shared by both stages, so no attribute is given to two columns.
 * Value resolution tries custom text, then normalized key equality, then numeric range
 * approximation for size attributes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FuzzySharp;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Sets column.TargetAttribute in place and leaves it null where neither stage finds a
        /// target. Direct matches are taken in column order, so an earlier column can claim the
        /// only color attribute. A later color column then has to be matched by weaker evidence or
        /// by the AI stage.
        /// </summary>
        private async Task ResolveVariantColumnTargetsAsync(
            string productCode,
            List<VariantSourceColumn> columns,
            List<TyCategoryAttribute> targetAttributes)
        {
            // Directly verifiable matches first. AI is never asked about the
            // same column/target again if conservative evidence is enough.
            HashSet<long> usedAttributeIds = new HashSet<long>();
            foreach (VariantSourceColumn column in columns)
            {
                TyCategoryAttribute directMatch = TryResolveVariantColumnTargetDirectly(column, targetAttributes, usedAttributeIds);
                if (directMatch != null)
                {
                    column.TargetAttribute = directMatch;
                    usedAttributeIds.Add(directMatch.AttributeId);
                }
            }

            // If every column was matched directly, no request is made.
            List<VariantSourceColumn> unresolved = columns.Where(x => x.TargetAttribute == null).ToList();
            if (unresolved.Count == 0)
            {
                return;
            }

            // Columns are identified by Index, which the model echoes back in "column". A null
            // header is sent as an empty string, so the prompt's rule of falling back to the
            // values applies.
            JArray sourceColumns = new JArray();
            foreach (VariantSourceColumn column in unresolved)
            {
                sourceColumns.Add(new JObject
                {
                    ["column"] = column.Index,
                    ["sourceHeader"] = column.SourceHeader ?? string.Empty,
                    ["sourceValues"] = new JArray(column.Values.Select(x => (JToken)x))
                });
            }

            JArray useful = new JArray();
            // Only attributes not yet claimed are offered. When none remain there is nothing for
            // the model to choose, so the call is skipped.
            foreach (TyCategoryAttribute attr in targetAttributes.Where(x => !usedAttributeIds.Contains(x.AttributeId)))
            {
                useful.Add(new JObject
                {
                    ["attributeId"] = attr.AttributeId,
                    ["attributeName"] = attr.AttributeName,
                    ["allowCustom"] = attr.AllowCustom
                });
            }
            if (useful.Count == 0)
            {
                return;
            }

            // Temperature 0 and the json_object response format ask for a repeatable, parseable
            // reply. The system text states the one-target-per-column rule and the
            // {"mappings":[...]} shape that the loop below reads.
            JObject body = new JObject
            {
                ["model"] = AiChatModel,
                ["temperature"] = 0,
                ["max_tokens"] = 1000,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "system",
                        ["content"] = "Yalnız kaynak varyant SÜTUNLARINI Trendyol varyant BAŞLIKLARINA eşleştir. Ürün bilgisi yoktur ve gerekli değildir. Her kaynak sütun en fazla bir targetAttribute alır; aynı targetAttribute iki farklı sütuna verilmez. sourceHeader doluysa ana kanıttır; boşsa yalnız sourceValues değerlerinin türüne bak. Renk değerlerini Renk/Color alanına, beden-numara-ebat değerlerini ilgili Beden/Numara/Ebat alanına bağla. Değer eşleştirmesi yapma. Yalnız JSON döndür: {\"mappings\":[{\"column\":1,\"attributeId\":2,\"confidence\":95}]}"
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = new JObject
                        {
                            ["sourceColumns"] = sourceColumns,
                            ["targetAttributes"] = useful
                        }.ToString(Formatting.None)
                    }
                }
            };

            try
            {
                JObject content = await CallQwenViaServerAsync(
                    "chat/completions",
                    "TY_VARIANT_COLUMNS",
                    body,
                    productCode,
                    "Trendyol varyant başlık eşleştirme");
                // A reply without a "mappings" array leaves the unresolved columns untouched.
                JArray mappings = ParseChatJson(content)["mappings"] as JArray;
                if (mappings == null)
                {
                    return;
                }

                foreach (JToken item in mappings)
                {
                    // A missing field reads as 0. A missing confidence is therefore below 90 and
                    // the entry is dropped.
                    int index = item["column"] == null ? 0 : item["column"].Value<int>();
                    long attributeId = item["attributeId"] == null ? 0 : item["attributeId"].Value<long>();
                    int confidence = item["confidence"] == null ? 0 : item["confidence"].Value<int>();
                    // The model's one-to-one promise is checked, not trusted. If two entries name
                    // attribute 7 at confidence 95, the first is assigned and the second is
                    // skipped because 7 is then in usedAttributeIds.
                    if (confidence < 90 || usedAttributeIds.Contains(attributeId))
                    {
                        continue;
                    }

                    // The column must still be unresolved, so a second mapping for the same column
                    // is ignored. An unknown column index or attributeId yields null and the entry
                    // is skipped.
                    VariantSourceColumn column = unresolved.FirstOrDefault(x => x.Index == index && x.TargetAttribute == null);
                    TyCategoryAttribute target = targetAttributes.FirstOrDefault(x => x.AttributeId == attributeId);
                    if (column != null && target != null)
                    {
                        column.TargetAttribute = target;
                        usedAttributeIds.Add(target.AttributeId);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller. Any other failure is logged, and assignments
                // made before the exception stay in place.
                throw;
            }
            catch (Exception ex)
            {
                AppendExceptionLog("VARYANT BAŞLIK ANALİZİ / " + productCode, ex);
                AppendLog("[VARYANT BAŞLIK UYARISI] " + productCode + " / " + ex.Message);
            }
        }

        /// <summary>
        /// Tries a fixed sequence of checks, and the first check that produces exactly one
        /// candidate wins. Ambiguity at every step returns null, leaving the column to the AI
        /// stage. Header checks run only when the normalized header is non-empty.
        /// </summary>
        private static TyCategoryAttribute TryResolveVariantColumnTargetDirectly(
            VariantSourceColumn column,
            List<TyCategoryAttribute> attrs,
            HashSet<long> usedAttributeIds)
        {
            List<TyCategoryAttribute> available = attrs.Where(x => !usedAttributeIds.Contains(x.AttributeId)).ToList();
            if (available.Count == 0) return null;
            string header = NormalizeText(column.SourceHeader);
            if (header.Length > 0)
            {
                List<TyCategoryAttribute> exact = available.Where(x => NormalizeText(x.AttributeName) == header).ToList();
                // Several attributes with the same normalized name are ambiguous and fall through
                // to the keyword checks.
                if (exact.Count == 1) return exact[0];
                if (IsColorAttributeName(column.SourceHeader))
                {
                    List<TyCategoryAttribute> colors = available.Where(x => IsColorAttributeName(x.AttributeName)).ToList();
                    if (colors.Count == 1) return colors[0];
                }
                if (IsSizeVariantAttributeName(column.SourceHeader))
                {
                    List<TyCategoryAttribute> sizes = available.Where(x => IsSizeVariantAttributeName(x.AttributeName)).ToList();
                    if (sizes.Count == 1) return sizes[0];
                }
                // The fuzzy fallback needs a best TokenSetRatio of at least 90 and a lead of at
                // least 8 over the runner-up. Scores of 94 vs 85 are accepted (gap 9), while 94 vs
                // 88 are rejected.
                List<Tuple<TyCategoryAttribute, int>> scored = available
                    .Select(x => Tuple.Create(x, Fuzz.TokenSetRatio(column.SourceHeader, x.AttributeName)))
                    .OrderByDescending(x => x.Item2)
                    .ToList();
                if (scored.Count > 0 && scored[0].Item2 >= 90 && (scored.Count == 1 || scored[0].Item2 - scored[1].Item2 >= 8))
                {
                    return scored[0].Item1;
                }
            }
            // Value evidence is still used when a header exists but proved inconclusive. Every
            // value must yield a known color, so one unrecognized value disables this check.
            if (column.Values.Count > 0)
            {
                bool allColors = column.Values.All(x => !string.IsNullOrWhiteSpace(ExtractKnownColor(x)));
                if (allColors)
                {
                    List<TyCategoryAttribute> colors = available.Where(x => IsColorAttributeName(x.AttributeName)).ToList();
                    if (colors.Count == 1) return colors[0];
                }
            }
            // Every value must have size meaning according to RawVariantContainsSizeMeaning.
            if (column.Values.Count > 0 && column.Values.All(RawVariantContainsSizeMeaning))
            {
                List<TyCategoryAttribute> sizes = available.Where(x => IsSizeVariantAttributeName(x.AttributeName)).ToList();
                if (sizes.Count == 1) return sizes[0];
            }
            // Each attribute's score is how many source values equal, by
            // NormalizeVariantMemoryKey, some value in its list. An attribute with null Values
            // scores 0.
            List<Tuple<TyCategoryAttribute, int>> valueScored = available
                .Select(attr => Tuple.Create(
                    attr,
                    column.Values.Count(raw => (attr.Values ?? new List<TyAttributeValue>()).Any(value => NormalizeVariantMemoryKey(value.Value) == NormalizeVariantMemoryKey(raw)))))
                .OrderByDescending(x => x.Item2)
                .ToList();
            // The winner needs a positive score strictly above the runner-up. A 3 vs 3 tie returns
            // null.
            if (valueScored.Count > 0 && valueScored[0].Item2 > 0 && (valueScored.Count == 1 || valueScored[0].Item2 > valueScored[1].Item2))
            {
                return valueScored[0].Item1;
            }
            return null;
        }

        /// <summary>
        /// numericRangeMatch tells the caller whether the selection came from numeric range
        /// approximation rather than from exact key equality.
        /// </summary>
        private static AttributeSelection TryResolveVariantValueForKnownAttributeDirectly(string raw, TyCategoryAttribute attr, out bool numericRangeMatch)
        {
            numericRangeMatch = false;
            if (attr == null || string.IsNullOrWhiteSpace(raw)) return null;
            // Custom-allowed attributes skip the value list entirely. The cleaned raw text, passed
            // through LimitCustomAttributeValue, becomes the custom value, and text that cleans to
            // blank gives null.
            if (attr.AllowCustom)
            {
                string custom = CleanKnownCustomVariantValue(raw, attr);
                return string.IsNullOrWhiteSpace(custom)
                    ? null
                    : CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, custom));
            }

            string sourceKey = NormalizeVariantMemoryKey(raw);
            // Values are compared by normalized key and de-duplicated by Id, keeping the first
            // entry for each Id.
            List<TyAttributeValue> values = (attr.Values ?? new List<TyAttributeValue>())
                .Where(x => NormalizeVariantMemoryKey(x.Value) == sourceKey)
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .ToList();
            if (values.Count == 1)
            {
                return CreateSelection(attr, values[0].Id, values[0].Value, null);
            }
            // When several distinct ids share the same key, the lowest Id is chosen so the result
            // does not depend on list order.
            if (values.Count > 1)
            {
                TyAttributeValue chosen = values.OrderBy(x => x.Id).First();
                return CreateSelection(attr, chosen.Id, chosen.Value, null);
            }
            // Only size-named attributes reach the numeric fallbacks. Range-to-range matching is
            // tried first, then a range against a one-size value or plain numbers.
            if (IsSizeVariantAttributeName(attr.AttributeName) && TryResolveNearestNumericVariantRange(raw, attr.Values, out TyAttributeValue exactRange))
            {
                numericRangeMatch = true;
                return CreateSelection(attr, exactRange.Id, exactRange.Value, null);
            }
            if (IsSizeVariantAttributeName(attr.AttributeName) && TryResolveRangeAgainstNonRangeValues(raw, attr.Values, out TyAttributeValue oneSize))
            {
                numericRangeMatch = true;
                return CreateSelection(attr, oneSize.Id, oneSize.Value, null);
            }
            return null;
        }

        private static bool TryResolveRangeAgainstNonRangeValues(string raw, List<TyAttributeValue> values, out TyAttributeValue selected)
        {
            selected = null;
            if (!TryParseSingleNumericVariantRange(raw, out double min, out double max)) return false;
            // The parser already rejects equal endpoints. An absent or empty value list ends the
            // search.
            if (max <= min || values == null || values.Count == 0) return false;

            // A one-size alias with a positive Id is preferred over any numeric value.
            TyAttributeValue oneSize = FindEnumValueByAliases(values, "Tek Ebat", "Tek Beden", "Standart", "Standard", "One Size", "Universal");
            if (oneSize != null && oneSize.Id > 0)
            {
                selected = oneSize;
                return true;
            }

            // Otherwise the plain number inside [min, max] that is closest to the midpoint is
            // picked. For raw "36-40" with values 36, 38 and 42, the midpoint is 38: 42 is outside
            // the range and 38 has distance 0, so 38 wins. Because the comparison is strict, a tie
            // keeps the earlier value.
            double middle = (min + max) / 2d;
            TyAttributeValue nearest = null;
            double best = double.MaxValue;
            foreach (TyAttributeValue value in values)
            {
                // Values that are not a single plain number, such as "S" or "36-38", fail the
                // parse and are skipped.
                if (value == null || value.Id <= 0 || !double.TryParse((value.Value ?? string.Empty).Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out double targetMin) || targetMin < min || targetMin > max) continue;
                double distance = Math.Abs(targetMin - middle);
                if (distance < best)
                {
                    best = distance;
                    nearest = value;
                }
            }
            if (nearest == null) return false;
            selected = nearest;
            return true;
        }

        /// <summary>
        /// Picks the target range that best fits the raw range. A value is considered only if it
        /// also parses as exactly one range with positive width and a positive Id.
        /// </summary>
        private static bool TryResolveNearestNumericVariantRange(string raw, List<TyAttributeValue> values, out TyAttributeValue selected)
        {
            selected = null;
            if (!TryParseSingleNumericVariantRange(raw, out double min, out double max)) return false;
            double width = max - min;
            if (width <= 0) return false;

            List<RangeCandidate> candidates = new List<RangeCandidate>();
            foreach (TyAttributeValue value in values ?? new List<TyAttributeValue>())
            {
                if (value == null || value.Id <= 0 || !TryParseSingleNumericVariantRange(value.Value, out double targetMin, out double targetMax)) continue;
                double targetWidth = targetMax - targetMin;
                if (targetWidth <= 0) continue;
                double overlap = Math.Max(0, Math.Min(max, targetMax) - Math.Max(min, targetMin));
                // Contains means the target covers the source within 0.0001. Excess measures how
                // far the target extends beyond the source. EndpointDistance sums the offsets of
                // both ends. OverlapRatio is the overlap divided by the narrower width.
                candidates.Add(new RangeCandidate
                {
                    Value = value,
                    Contains = targetMin <= min + 0.0001 && targetMax >= max - 0.0001,
                    Excess = Math.Max(0, min - targetMin) + Math.Max(0, targetMax - max),
                    EndpointDistance = Math.Abs(min - targetMin) + Math.Abs(max - targetMax),
                    CenterDistance = Math.Abs((min + max) / 2d - (targetMin + targetMax) / 2d),
                    OverlapRatio = overlap / Math.Min(width, targetWidth)
                });
            }
            // Containing ranges rank first, the tightest container (least excess) leading among
            // them. Among non-containing ranges the nearest endpoints lead, then the nearest
            // centers, then the larger overlap.
            List<RangeCandidate> ordered = candidates
                .OrderByDescending(x => x.Contains)
                .ThenBy(x => x.Contains ? x.Excess : x.EndpointDistance)
                .ThenBy(x => x.EndpointDistance)
                .ThenBy(x => x.CenterDistance)
                .ThenByDescending(x => x.OverlapRatio)
                .ToList();
            if (ordered.Count == 0) return false;
            RangeCandidate best = ordered[0];
            // A non-containing best is accepted only with an overlap ratio of at least 0.5 and
            // endpoints within max(2, half the width). For raw 36-40, tolerance is 2: target 37-41
            // has ratio 0.75 and distance 2, so it is accepted. Target 38-42 has distance 4 and is
            // rejected.
            double tolerance = Math.Max(2, width * 0.5);
            if (!best.Contains && (best.OverlapRatio < 0.5 || best.EndpointDistance > tolerance)) return false;
            // If the top two candidates are equal on containment, excess, endpoint and center
            // distance, the choice is ambiguous and nothing is returned. OverlapRatio is not part
            // of this tie check.
            if (ordered.Count > 1)
            {
                RangeCandidate second = ordered[1];
                bool tieContains = best.Contains == second.Contains;
                bool tieExcess = Math.Abs(best.Excess - second.Excess) < 0.0001;
                bool tieEndpoint = Math.Abs(best.EndpointDistance - second.EndpointDistance) < 0.0001;
                bool tieCenter = Math.Abs(best.CenterDistance - second.CenterDistance) < 0.0001;
                if (tieContains && tieExcess && tieEndpoint && tieCenter) return false;
            }
            selected = best.Value;
            return true;
        }

        /// <summary>
        /// Accepts exactly one pair of numbers separated by a hyphen, an en or em dash, a slash or
        /// "ile". Each side has 1 to 3 digits with an optional decimal part using a dot or comma.
        /// The digit lookarounds stop a match inside longer numbers, so "1234-5" does not match.
        /// </summary>
        private static bool TryParseSingleNumericVariantRange(string value, out double minimum, out double maximum)
        {
            minimum = 0;
            maximum = 0;
            MatchCollection matches = Regex.Matches(
                value ?? string.Empty,
                @"(?<!\d)(\d{1,3}(?:[\.,]\d+)?)\s*(?:-|–|—|/|ile)\s*(\d{1,3}(?:[\.,]\d+)?)(?!\d)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Zero matches, or several matches as in "36-38 / 40-42", mean the text is not a
            // single range.
            if (matches.Count != 1) return false;
            // Commas become dots so "36,5-40" parses. Equal endpoints are rejected, and reversed
            // input such as "40-36" is returned as 36..40.
            if (!double.TryParse(matches[0].Groups[1].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double leftValue)
                || !double.TryParse(matches[0].Groups[2].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double rightValue)
                || leftValue == rightValue)
            {
                return false;
            }
            minimum = Math.Min(leftValue, rightValue);
            maximum = Math.Max(leftValue, rightValue);
            return true;
        }
    }
}
