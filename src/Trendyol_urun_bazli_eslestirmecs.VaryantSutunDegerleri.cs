/*
 * Maps raw variant column text from a product sheet onto a marketplace category's attribute
 * values. Color text is cleaned of pack counts, and raw values are keyed per column. Selections
 * already resolved are merged into each row, and a clash on one attribute is reported as a
 * conflict. Values with no known mapping are sent in one AI chat request per column, which must
 * choose among fuzzy-ranked candidate ids. NormalizeText and NormalizeVariantMemoryKey sit under
 * nearly every key and comparison, so a lookup only matches when the stored key and the probe key
 * went through the same normalization. The file also queues a product for an AI turn over HTTP,
 * retrying up to three times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using FuzzySharp;
using FuzzySharp.SimilarityRatio;
using FuzzySharp.SimilarityRatio.Scorer.StrategySensitive;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI.Chat;
using Opencart_Pazaryeri_Entegrasyonu;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Only color attributes are cleaned; for any other attribute the trimmed text is returned
        /// unchanged. attr is dereferenced, so it must not be null. Example: "Siyah - 3 adet" loses
        /// " 3 adet", collapses to "Siyah - ", is edge-trimmed to "Siyah", and if
        /// TryExtractStandaloneVariantColor accepts it, the extracted color is returned instead.
        /// </summary>
        private static string CleanKnownCustomVariantValue(string raw, TyCategoryAttribute attr)
        {
            var value = (raw ?? string.Empty).Trim();
            if (!IsColorAttributeName(attr.AttributeName))
                return value;

            // A count suffix such as 2'li, 3 adet or 2 çift is removed only when it starts the
            // text or follows a separator, so digits inside a word stay. The apostrophe may be
            // straight or typographic.
            value = Regex.Replace(value,
                @"(?:^|[\s,;/\-])\d+\s*['’]?\s*(?:li|lı|lu|lü|adet|paket|çift|cift)\b",
                " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The removal can leave dangling separators, e.g. "Kırmızı / " from "Kırmızı / 2li".
            // Trimming space, dash, slash, comma and semicolon from both ends turns that into
            // "Kırmızı".
            value = Regex.Replace(value, @"\s+", " ").Trim(' ', '-', '/', ',', ';');
            string color;
            if (TryExtractStandaloneVariantColor(value, out color))
                return color;

            return value;
        }

        /// <summary>
        /// The key is "column|normalized text", e.g. column 2 and "Kırmızı / XL" give "2|kirmizi
        /// xl". Values that differ only in case, Turkish letters or punctuation therefore share one
        /// entry, and the same text in two columns stays separate.
        /// </summary>
        private static string BuildVariantColumnValueKey(int columnIndex, string raw)
        {
            return columnIndex.ToString(CultureInfo.InvariantCulture) + "|" +
                NormalizeVariantMemoryKey(raw);
        }

        /// <summary>
        /// Returns false only on a conflict. Blank input and unknown values both return true, the
        /// unknown ones being added to unresolved as "header = value" for the caller. Selections
        /// added to rowSelections before a conflict is found stay there. Entries are cloned before
        /// adding, so later edits to the row never change the shared valueMap lists.
        /// </summary>
        private static bool TryMergeKnownVariantColumn(
            List<AttributeSelection> rowSelections,
            int columnIndex,
            string sourceHeader,
            string raw,
            Dictionary<string, List<AttributeSelection>> valueMap,
            List<string> unresolved,
            out string conflict)
        {
            conflict = string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
                return true;

            var key = BuildVariantColumnValueKey(columnIndex, raw);
            List<AttributeSelection> resolved;
            if (!valueMap.TryGetValue(key, out resolved) || resolved == null || resolved.Count == 0)
            {
                // A blank header is replaced by "Varyant " plus the column index, so the
                // unresolved list still says which column the value came from.
                unresolved.Add((string.IsNullOrWhiteSpace(sourceHeader)
                    ? "Varyant " + columnIndex.ToString(CultureInfo.InvariantCulture)
                    : sourceHeader) + " = " + raw.Trim());
                return true;
            }

            foreach (var incoming in resolved)
            {
                var existing = rowSelections.FirstOrDefault(function => function.AttributeId == incoming.AttributeId);
                // An attribute not yet on the row is added. One already present is accepted only
                // if it points at the same value, as decided by SameVariantTarget.
                if (existing == null)
                {
                    rowSelections.Add(CloneAttributeSelection(incoming));
                }
                else if (!SameVariantTarget(existing, incoming))
                {
                    conflict = incoming.AttributeName + " için iki farklı değer bulundu";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends every raw value of one column in a single request. Each value is keyed "v" plus
        /// its row index, and the result is keyed by the raw text. An empty result means no target
        /// attribute, no values, no usable reply, or an error that was logged. Cancellation is the
        /// only exception that escapes.
        /// </summary>
        private async Task<Dictionary<string, AttributeSelection>>
            ResolveVariantColumnValuesWithAiStageAsync(
                string productCode,
                VariantSourceColumn column,
                List<string> rawValues,
                string operationType,
                string modelName,
                int minimumConfidence,
                string stageName)
        {
            // Case-insensitive keys mean raw values differing only in case share one result entry,
            // and the last accepted mapping wins.
            var result = new Dictionary<string, AttributeSelection>(StringComparer.OrdinalIgnoreCase);
            var attr = column.TargetAttribute;
            if (attr == null || rawValues == null || rawValues.Count == 0 ||
                attr.Values == null || attr.Values.Count == 0)
            {
                return result;
            }

            var items = new JArray();
            // Records which value ids were shown for each key. An answer is accepted only if the
            // model chose from that key's own list, not from another row's list or the full
            // attribute.
            var presentedIds = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
            for (var rowIndex = 0; rowIndex < rawValues.Count; rowIndex++)
            {
                var key = "v" + rowIndex.ToString(CultureInfo.InvariantCulture);
                var raw = rawValues[rowIndex];
                // Candidates are deduplicated by Id, keeping the first, then ranked by FuzzySharp
                // token-set similarity to the raw text and cut to 160. OrderByDescending is
                // stable, so tied scores keep the attribute's original order.
                var candidates = attr.Values
                    .Where(function => function != null)
                    .GroupBy(function => function.Id)
                    .Select(function => function.First())
                    .OrderByDescending(function => Fuzz.TokenSetRatio(raw, function.Value))
                    .Take(160)
                    .ToList();
                presentedIds[key] = new HashSet<long>(candidates.Select(function => function.Id));
                items.Add(new JObject
                {
                    ["key"] = key,
                    ["sourceValue"] = raw,
                    ["candidateValues"] = new JArray(candidates.Select(function => (JToken)new JObject
                    {
                        ["valueId"] = function.Id,
                        ["value"] = function.Value
                    }))
                });
            }

            // Temperature 0 and a json_object response format ask for a repeatable, strictly JSON
            // reply. max_tokens caps how many mappings fit in one answer.
            var request = new JObject
            {
                ["model"] = modelName,
                ["temperature"] = 0,
                ["max_tokens"] = 1600,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        // The system prompt, in Turkish, pins the model to the already chosen
                        // attribute. It must pick real ids only from each value's own candidates,
                        // prefer exact spelling, judge numeric size ranges by coverage and centre,
                        // and leave out keys with no reasonable match.
                        ["role"] = "system",
                        ["content"] =
                            "Yalnız tek bir Trendyol varyant başlığının değerlerini eşleştiriyorsun. " +
                            "Başlık daha önce kesin seçildi; başka attribute seçme ve ürün bilgisi arama. " +
                            "Her sourceValue için yalnız kendi candidateValues listesinden gerçek valueId seç. " +
                            "Birebir yazım/büyük-küçük harf karşılığını önceliklendir. " +
                            "Birebir yoksa aynı anlamı en az bozan semantik olarak en yakın gerçek değeri seç. " +
                            "Sayısal beden aralıklarında kapsama ve merkez yakınlığını birlikte değerlendir; " +
                            "örneğin 39-44, 35-40 ve 40-45 arasında 40-45'e daha yakındır. " +
                            "Makul karşılık yoksa o key'i döndürme. " +
                            "Yalnız JSON: {\"mappings\":[{\"key\":\"v0\",\"valueId\":123,\"confidence\":95}]}"
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = (new JObject
                        {
                            ["sourceColumn"] = column.Index,
                            ["sourceHeader"] = column.SourceHeader ?? string.Empty,
                            ["targetAttributeId"] = attr.AttributeId,
                            ["targetAttributeName"] = attr.AttributeName,
                            ["values"] = items
                        }).ToString(Newtonsoft.Json.Formatting.None)
                    }
                }
            };

            try
            {
                // The log label includes the attribute and stage name, so calls from different
                // stages can be told apart in the logs.
                var response = await CallQwenViaServerAsync(
                    "chat/completions", operationType, request, productCode,
                    "Trendyol varyant " + attr.AttributeName + " " + stageName + " değer kararı");
                var content = ParseChatJson(response);
                // A reply without a "mappings" array, or with some other shape, yields an empty
                // result and no error.
                var mappings = content["mappings"] as JArray;
                if (mappings == null)
                    return result;

                foreach (var mapping in mappings)
                {
                    var key = SafeString(mapping["key"]);
                    int rowIndex;
                    // The key must be "v" plus an in-range row index. With five raw values, "v4"
                    // maps to the last row, while "v5", "x1" or "v" are skipped.
                    if (!key.StartsWith("v", StringComparison.OrdinalIgnoreCase) ||
                        !int.TryParse(key.Substring(1), out rowIndex) ||
                        rowIndex < 0 || rowIndex >= rawValues.Count)
                    {
                        continue;
                    }

                    // A missing confidence counts as 0 and a missing valueId as 0. A non-numeric
                    // token makes Value<T> throw, which ends the loop in the catch below.
                    var confidence = mapping["confidence"] == null
                        ? 0 : mapping["confidence"].Value<int>();
                    var valueId = mapping["valueId"] == null
                        ? 0L : mapping["valueId"].Value<long>();
                    HashSet<long> allowed;
                    // Example: with minimumConfidence 80, a mapping at 75 is dropped, and so is
                    // one at 95 whose valueId was not among that key's 160 presented candidates.
                    if (confidence < minimumConfidence || valueId <= 0L ||
                        !presentedIds.TryGetValue(key, out allowed) || !allowed.Contains(valueId))
                    {
                        continue;
                    }

                    var selected = attr.Values.FirstOrDefault(function => function.Id == valueId);
                    if (selected == null)
                        continue;

                    // The selection is built from the attribute's own value record, so the stored
                    // name comes from the category data, not from the model's text.
                    result[rawValues[rowIndex]] = CreateSelection(attr, selected.Id, selected.Value, null);
                    AppendLog("[VARYANT " + stageName + " KABUL] " + productCode + " / " +
                        attr.AttributeName + ": " + rawValues[rowIndex] + " -> " +
                        selected.Value + " / güven=" + confidence.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so stopping a run is not turned into a logged warning.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged. Mappings accepted before the failure stay in the
                // returned dictionary.
                AppendExceptionLog("VARYANT " + stageName + " / " + productCode, ex);
                AppendLog("[VARYANT " + stageName + " UYARISI] " + productCode + " / " +
                    attr.AttributeName + " / " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// True only when nothing but the detected color and pack or set words remains. Example:
        /// "Siyah 2li" becomes "siyah 2li", loses "siyah" and then "2li", and ends empty, so true.
        /// "Siyah Kalem" leaves "kalem", so false. color keeps the detected value even when false
        /// is returned.
        /// </summary>
        private static bool TryExtractStandaloneVariantColor(string raw, out string color)
        {
            color = ExtractKnownColor(raw);
            if (string.IsNullOrWhiteSpace(color))
                return false;

            var normalized = NormalizeVariantMemoryKey(raw);
            // Longer aliases go first, so an alias that contains a shorter one is removed whole
            // rather than leaving a fragment behind.
            foreach (var alias in GetKnownColorAliases(color).OrderByDescending(function => function.Length))
            {
                // Aliases are normalized like the raw text, so "kırmızı" is compared as "kirmizi".
                var aliasText = NormalizeVariantMemoryKey(alias);
                if (aliasText.Length == 0)
                    continue;

                // Padding with spaces and matching only between non-alphanumerics removes whole
                // words only. For example, "red" is not cut out of "kredi".
                normalized = Regex.Replace(
                    " " + normalized + " ",
                    @"(?<![a-z0-9])" + Regex.Escape(aliasText) + @"(?![a-z0-9])",
                    " ", RegexOptions.CultureInvariant).Trim();
            }

            // The suffixes are ASCII because normalization has already turned lı, lü and çift into
            // li, lu and cift. The apostrophe in "2'li" has become a space, which \s* allows.
            normalized = Regex.Replace(normalized,
                @"(?<![a-z0-9])\d+\s*(?:li|lu|adet|paket|parca|cift)(?![a-z0-9])",
                " ", RegexOptions.CultureInvariant);
            normalized = Regex.Replace(normalized,
                @"(?<![a-z0-9])(?:paket|set|setli|tekli|cift|ciftli)(?![a-z0-9])",
                " ", RegexOptions.CultureInvariant);
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            return normalized.Length == 0;
        }

        private static IEnumerable<string> GetKnownColorAliases(string canonicalColor)
        {
            // Switching on the normalized name lets "Kırmızı", "KIRMIZI" and "kirmizi" all reach
            // the same case. An unknown color returns only itself as its alias.
            switch (NormalizeText(canonicalColor))
            {
                case "rose gold":
                    return new[] { "rose gold" };
                case "kirmizi":
                    return new[] { "kırmızı", "kirmizi", "red" };
                case "siyah":
                    return new[] { "siyah", "black" };
                case "beyaz":
                    return new[] { "beyaz", "white" };
                case "lacivert":
                    return new[] { "lacivert", "navy" };
                case "mavi":
                    return new[] { "mavi", "blue" };
                case "yesil":
                    return new[] { "yeşil", "yesil", "green" };
                case "sari":
                    return new[] { "sarı", "sari", "yellow" };
                case "turuncu":
                    return new[] { "turuncu", "orange" };
                case "mor":
                    return new[] { "mor", "purple" };
                case "pembe":
                    return new[] { "pembe", "pink" };
                case "gri":
                    return new[] { "gri", "gray", "grey" };
                case "kahverengi":
                    return new[] { "kahverengi", "brown" };
                case "bej":
                    return new[] { "bej", "beige" };
                case "bordo":
                    return new[] { "bordo", "burgundy" };
                case "fume":
                    return new[] { "füme", "fume" };
                case "haki":
                    return new[] { "haki", "khaki" };
                case "gumus":
                    return new[] { "gümüş", "gumus", "silver" };
                case "altin":
                    return new[] { "altın", "altin", "gold" };
                default:
                    return new[] { canonicalColor };
            }
        }

        private static bool IsSizeVariantAttributeName(string attributeName)
        {
            var key = NormalizeText(attributeName);
            // These are substring tests on the normalized name, so "Beden", "Ayakkabı Numarası"
            // and "Ölçü" all qualify. "size" must match the whole name.
            return key.Contains("beden") || key.Contains("ebat") || key.Contains("boyut") ||
                key.Contains("olcu") || key.Contains("numara") || key == "size";
        }

        private static bool SameVariantTarget(AttributeSelection left, AttributeSelection right)
        {
            // Different attributes, or a null on either side, never count as the same target.
            if (left == null || right == null || left.AttributeId != right.AttributeId)
                return false;

            // When either side has a ValueId, the ids decide alone. One set and one null are
            // therefore different.
            if (left.ValueId.HasValue || right.ValueId.HasValue)
                return left.ValueId == right.ValueId;

            // With custom values on both sides, "Açık Mavi" and "acik-mavi" both normalize to
            // "acik mavi" and count as equal.
            return string.Equals(NormalizeVariantMemoryKey(left.CustomValue),
                NormalizeVariantMemoryKey(right.CustomValue),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A property-by-property copy, so changing the copy's fields leaves the source selection
        /// unchanged. Null input gives null.
        /// </summary>
        private static AttributeSelection CloneAttributeSelection(AttributeSelection value)
        {
            if (value == null)
                return null;

            return new AttributeSelection
            {
                AttributeId = value.AttributeId,
                AttributeName = value.AttributeName,
                Required = value.Required,
                AllowCustom = value.AllowCustom,
                Slicer = value.Slicer,
                Varianter = value.Varianter,
                ValueId = value.ValueId,
                ValueName = value.ValueName,
                CustomValue = value.CustomValue
            };
        }

        private static List<AttributeSelection> CloneAttributeSelections(IEnumerable<AttributeSelection> values)
        {
            // Null input gives an empty list, and null elements are dropped, so the result never
            // holds null.
            return (values ?? Enumerable.Empty<AttributeSelection>())
                .Where(function => function != null)
                .Select(CloneAttributeSelection)
                .ToList();
        }

        private static string FormatVariantSelections(IEnumerable<AttributeSelection> values)
        {
            // Produces text like "Renk = Kırmızı + Beden = M". ValueName is preferred over
            // CustomValue, and when both are blank the part ends after "= ".
            return string.Join(" + ", (values ?? Enumerable.Empty<AttributeSelection>())
                .Where(function => function != null)
                .Select(function => function.AttributeName + " = " +
                    FirstNonEmpty(function.ValueName, function.CustomValue)));
        }

        private static string BuildVariantMemoryCacheKey(long categoryId, string normalized)
        {
            // Prefixing the category id keeps the same text in two categories as separate entries,
            // e.g. "411|siyah".
            return categoryId.ToString(CultureInfo.InvariantCulture) + "|" + normalized;
        }

        private static bool IsIdentityAttributeName(string attributeName)
        {
            // Substring tests on the normalized name, so "Model Kodu" matches through "model kod".
            var key = NormalizeText(attributeName);
            return key.Contains("yazar") || key.Contains("author") || key.Contains("isbn") ||
                key.Contains("barkod") || key.Contains("barcode") || key.Contains("model kod") ||
                key.Contains("urun model");
        }

        private static bool LooksGenericFallbackCandidate(string value)
        {
            // An empty or null value is never generic.
            var key = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            // A word counts only as a whole phrase: equal to the key, at its start or end, or
            // between spaces. "Tek Beden" and "Diğer Renk" match, while "yoksul" does not match
            // "yok".
            return new[]
            {
                "evrensel", "universal", "genel", "standart", "standard", "belirtilmemis", "diger",
                "other", "uygulanamaz", "fark etmez", "farketmez", "tumu", "tum ",
                "tek ebat", "tek beden", "cok renkli", "multicolor", "karisik", "unisex", "yok", "none"
            }.Any(function => key == function || key.StartsWith(function + " ") ||
                key.EndsWith(" " + function) || key.Contains(" " + function + " "));
        }

        private static bool ContainsWholeVariantPhrase(string source, string phrase)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(phrase))
                return false;

            // The word boundaries count only a-z and 0-9, and the match is case-sensitive, so both
            // arguments are expected already normalized.
            return Regex.IsMatch(" " + source + " ",
                @"(?<![a-z0-9])" + Regex.Escape(phrase) + @"(?![a-z0-9])",
                RegexOptions.CultureInvariant);
        }

        private static bool RawVariantContainsSizeMeaning(string raw)
        {
            // Normalizing first turns "36-38" into "36 38" and "2'li" into "2 li", which the
            // patterns below rely on.
            var key = NormalizeVariantMemoryKey(raw);
            if (key.Length == 0)
                return false;

            // Pack counts are removed first, so "3 adet" is not taken for a bare size number.
            key = Regex.Replace(key,
                @"(?<![a-z0-9])\d+\s*(?:li|lu|adet|paket|parca|cift)(?![a-z0-9])",
                " ", RegexOptions.CultureInvariant);
            key = Regex.Replace(key, @"\s+", " ").Trim();
            // Letter sizes count only as whole words: "m" in "siyah m" matches, but the "s" inside
            // "set" does not.
            if (Regex.IsMatch(key, @"(?<![a-z0-9])(?:xxxs|xxs|xs|s|m|l|xl|xxl|xxxl|xxxxl)(?![a-z0-9])",
                RegexOptions.CultureInvariant))
                return true;
            // Two numbers of up to three digits, e.g. a shoe range "39 44", count as a size.
            if (Regex.IsMatch(key, @"(?<![a-z0-9])\d{1,3}\s+\d{1,3}(?![a-z0-9])",
                RegexOptions.CultureInvariant))
                return true;
            if (Regex.IsMatch(key, @"(?<![a-z0-9])(?:tek\s+ebat|tek\s+beden|standart|standard)(?![a-z0-9])",
                RegexOptions.CultureInvariant))
                return true;

            // A lone number of one to three digits, e.g. "42", counts as a size, and "2024" does
            // not.
            return Regex.IsMatch(key, @"^\d{1,3}$", RegexOptions.CultureInvariant);
        }

        private static string NormalizeText(string value)
        {
            // 'İ' and 'I' are replaced with 'i' before lower-casing, so Turkish capitals do not
            // depend on casing rules. The other Turkish letters are then folded to ASCII, e.g.
            // "Ölçü" becomes "olcu".
            var text = (value ?? string.Empty).Trim().Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant()
                .Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
            return Regex.Replace(text, @"\s+", " ");
        }

        private static string NormalizeVariantMemoryKey(string value)
        {
            var text = NormalizeText(value);
            // Every run of non-alphanumerics becomes one space, so "Açık/Mavi" and "açık - mavi"
            // both give "acik mavi".
            text = Regex.Replace(text, @"[^a-z0-9]+", " ", RegexOptions.CultureInvariant);
            text = Regex.Replace(text, @"\s+", " ").Trim();
            // Keys are capped at 160 characters, so two long values that share their first 160
            // characters get the same key.
            return text.Length > 160 ? text.Substring(0, 160) : text;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (var value in values)
            {
                // The first value that is not blank is returned trimmed, and a null array or
                // all-blank input gives "".
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        private static string LimitCustomAttributeValue(TyCategoryAttribute attr, string value)
        {
            var text = (value ?? string.Empty).Trim();
            var attributeKey = NormalizeText(attr == null ? string.Empty : attr.AttributeName);
            // Attributes whose normalized name contains "renk" or "color" get 50 characters, and
            // all others, including a null attr, get 100.
            var maxLength = attributeKey.Contains("renk") || attributeKey.Contains("color")
                ? 50
                : 100;
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Needs a token. It registers a UI queue entry and then posts the ticket up to three
        /// times. Success needs a 2xx reply whose JSON has success true. If the returned status is
        /// not "running", it then waits for the turn to start. Every failure, including
        /// cancellation, ends in FinishAiProductTurnAsync before the exception is rethrown.
        /// </summary>
        private async Task StartAiProductTurnAsync(string productTurnId, string productCode)
        {
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new Exception("Kullanıcı token bulunamadı.");

            var cancellationToken = GetRunCancellationToken();
            RegisterAiQueueUiRequest(productTurnId);
            var body = new JObject
            {
                ["product_turn_id"] = productTurnId,
                ["platform"] = PlatformName,
                ["urun_kodu"] = productCode ?? string.Empty
            };

            try
            {
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Post, AiProductTurnUrl))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                            request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                            using (var response = await _httpClient.SendAsync(request, cancellationToken))
                            {
                                var responseText = await response.Content.ReadAsStringAsync();
                                JObject payload = null;
                                // A body that is not JSON leaves payload null, and the error
                                // message falls back to "HTTP " plus the status code.
                                try { payload = JObject.Parse(responseText); } catch { }
                                if (response.IsSuccessStatusCode && payload != null &&
                                    payload["success"] != null && payload["success"].Value<bool>())
                                {
                                    // A missing position counts as 0. The status is trimmed and
                                    // lower-cased before it is compared with "running".
                                    var aiStatus = SafeString(payload["status"]).Trim().ToLowerInvariant();
                                    var aiPosition = payload["position"] == null ? 0 : payload["position"].Value<int>();
                                    UpdateAiQueueUiRequest(productTurnId, aiStatus, aiPosition);
                                    if (aiStatus != "running")
                                        await WaitForAiProductTurnRunningAsync(productTurnId, productCode, cancellationToken);
                                    return;
                                }
                                var statusCode = (int)response.StatusCode;
                                var message = payload == null
                                    ? "HTTP " + statusCode
                                    : FirstNonEmpty(SafeString(payload["message"]), SafeString(payload["detail"]));
                                // Only 408, 502, 503, 504 and 520 to 524 are retried. Any other
                                // failure status, such as 400 or 401, throws on the first attempt.
                                var retryable = statusCode == 408 ||
                                    statusCode == 502 ||
                                    statusCode == 503 || statusCode == 504 ||
                                    statusCode == 520 || statusCode == 521 || statusCode == 522 || statusCode == 523 || statusCode == 524;
                                if (!retryable || attempt >= 3)
                                    throw new Exception("Ürün AI sırası alınamadı: " + message);
                                AppendLog("[ÜRÜN AI BİLET RETRY] " + productCode + " | HTTP=" + statusCode +
                                    " | deneme=" + attempt + "/" + 3 + " | yanıt=" + TruncateDetailedLogText(responseText, 2000));
                            }
                        }
                    }
                    catch (HttpRequestException communicationException)
                    {
                        if (attempt >= 3)
                            throw new Exception("Ürün AI sırasına ulaşılamadı: " + communicationException.Message, communicationException);
                        AppendLog("[ÜRÜN AI BİLET RETRY] " + productCode + " | bağlantı_hatası | deneme=" + attempt + "/" + 3 + " | " + BuildDiagnosticExceptionText(communicationException));
                    }
                    catch (TaskCanceledException timeoutException)
                    {
                        // HttpClient reports its own timeout as TaskCanceledException. The run
                        // token tells a real stop, which is rethrown unchanged, from a timeout,
                        // which is retried.
                        if (cancellationToken.IsCancellationRequested)
                            throw;
                        if (attempt >= 3)
                            throw new Exception("Ürün AI sırası isteği zaman aşımına uğradı.", timeoutException);
                        AppendLog("[ÜRÜN AI BİLET RETRY] " + productCode + " | zaman_aşımı | deneme=" + attempt + "/" + 3);
                    }
                    // Back-off grows linearly in milliseconds: the first wait is
                    // 500 ms and the second is twice that. The wait stops early if
                    // the run is cancelled.
                    await Task.Delay(attempt * 500, cancellationToken);
                }
                throw new Exception("Ürün AI sırası alınamadı.");
            }
            catch
            {
                // The bare throw keeps the original exception and stack trace after the turn is
                // finished.
                await FinishAiProductTurnAsync(productTurnId, productCode);
                throw;
            }
        }

    }
}
