/*
 * Narrows a category attribute's value list to the values that fit a product's own text. It also
 * maps a free-form string back to one real id/value pair from such a list, and builds or stores
 * the resulting attribute selections. ShortlistAttributeValues joins the product's name,
 * description, colour, size and dimension fields into one normalized text and ranks values against
 * it with ValueTextScore. FindBestEnumValue then resolves a raw answer against a list through
 * steps that go from strict to loose. The file also returns up to ten distinct http(s) image
 * addresses and a web research step that only logs and returns any earlier evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Kategori enum değer kümesini ürün metnine göre filtreler.
        /// </summary>
        private List<TyAttributeValue> ShortlistAttributeValues(ProductRecord product, TyCategoryAttribute attr, int max)
        {
            // Small lists are returned whole, as a new list, so the caller can change it without
            // touching attr.Values; a null value set yields an empty list.
            if (attr.Values == null || attr.Values.Count <= max)
                return attr.Values != null ? new List<TyAttributeValue>(attr.Values) : new List<TyAttributeValue>();

            // Each field is cut to its own length cap before joining, and the joined text is
            // normalized once so every value is compared in the same NormalizeText form.
            string haystack = NormalizeText(
                CleanAiText(product.UrunAdi, 500) + " "
                + CleanAiText(product.Aciklama, 5000) + " "
                + CleanAiText(product.Renk, 100) + " " + CleanAiText(product.Beden, 100) + " "
                + CleanAiText(product.En, 100) + " " + CleanAiText(product.Boy, 100) + " " + CleanAiText(product.Yukseklik, 100));

            // Zorunlu alanlarda kullanılabilir genel yedek değerler listede korunur.
            var rewardPool = attr.Required && !IsIdentityAttributeName(attr.AttributeName)
                ? attr.Values.Where(x => LooksGenericFallbackCandidate(x.Value)).Take(20).ToList()
                : new List<TyAttributeValue>();
            // Above 5000 values the scoring pass is skipped. Only values whose normalized form has
            // at least 4 characters and appears whole in the text are kept, longest first, and
            // neither the top-up nor the fallback pool below is applied.
            if (attr.Values.Count > 5000)
            {
                return attr.Values
                    .Where(x => { string n = NormalizeText(x.Value); return n.Length >= 4 && haystack.Contains(n); })
                    .OrderByDescending(x => (x.Value ?? string.Empty).Length)
                    .Take(max)
                    .ToList();
            }

            // Each value is scored once, zero scores are dropped, and ties are broken by value
            // text so the order is stable between runs.
            var selected = attr.Values
                .Select(x => new { Value = x, Score = ValueTextScore(haystack, NormalizeText(x.Value)) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Value.Value)
                .Take(max)
                .Select(x => x.Value)
                .ToList();

            // When the limit is at least AttributeValueTopUpMinimumMax, unmatched values fill the
            // free slots in their original list order. Null entries, ids of zero or less and ids
            // already chosen are skipped.
            if (max >= AttributeValueTopUpMinimumMax && selected.Count < max)
                foreach (TyAttributeValue item in attr.Values)
                {
                    if (selected.Count >= max) break;
                    if (item != null && item.Id > 0 && !selected.Any(x => x.Id == item.Id))
                        selected.Add(item);
                }

            // Fallback values are forced in even when the list is full. With max 3 and selected A,
            // B, C, a fallback G evicts C, giving A, B, G; a second fallback H then evicts G, so
            // on a full list each later fallback replaces the previous one.
            foreach (TyAttributeValue item in rewardPool)
            {
                if (selected.Any(x => x.Id == item.Id)) continue;
                if (selected.Count >= max)
                    selected.RemoveAt(selected.Count - 1);
                selected.Add(item);
            }

            return selected;
        }

        /// <summary>Normalize edilmiş değerin ürün metnindeki puanı. Önce tam içerme puanlanır,
        /// ardından kelime bazlı içerme kabul edilir.</summary>
        private static int ValueTextScore(string haystack, string needle)
        {
            if (string.IsNullOrWhiteSpace(needle)) return 0;
            // A whole-phrase hit earns 1000 plus its length, e.g. "pamuk" found in the text scores
            // 1000 + 5 = 1005.
            if (haystack.Contains(needle)) return 1000 + needle.Length;
            // Otherwise each space-separated word of two or more characters found in the text adds
            // 10 plus its length; for "koyu mavi" with only "mavi" present the score is 14.
            string[] words = needle.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int score = 0;
            foreach (string word in words)
                if (word.Length >= 2 && haystack.Contains(word)) score += 10 + word.Length;
            return score;
        }

        /// <summary>AI/user string’inden, liste içinde normalize eşleşen gerçek id/değer çiftini bulur.</summary>
        private static TyAttributeValue FindBestEnumValue(string raw, List<TyAttributeValue> values)
        {
            if (values == null || values.Count == 0 || string.IsNullOrWhiteSpace(raw)) return null;
            var wanted = NormalizeText(raw);
            // An exact match on the normalized form wins before any looser rule is tried.
            var exact = values.FirstOrDefault(x => NormalizeText(x.Value) == wanted);
            if (exact != null) return exact;
            // For 5000 or more values only two-way containment with values of at least 4
            // characters is tried. Take(2) is enough to tell a unique hit from an ambiguous one,
            // and an ambiguous result returns null.
            if (values.Count >= 5000)
            {
                var large = values.Where(x =>
                {
                    string n = NormalizeText(x.Value);
                    return n.Length >= 4 && (wanted.Contains(n) || n.Contains(wanted));
                }).Take(2).ToList();
                return large.Count == 1 ? large[0] : null;
            }
            var fuzzy = values.FirstOrDefault(x =>
            {
                string n = NormalizeText(x.Value);
                // Only purely numeric values, such as "42" or "38,5", take part in this step.
                if (!Regex.IsMatch(n, @"^\d+(?:[\.,]\d+)?$")) return false;
                // The number must stand alone in the wanted text, so "42" matches "beden 42" but
                // not "142"; the first such value in list order wins.
                return Regex.IsMatch(wanted, @"(^|[^\d])" + Regex.Escape(n) + @"([^\d]|$)", RegexOptions.CultureInvariant);
            });
            if (fuzzy != null) return fuzzy;
            // As a last resort, containment either way is tried for values of at least 3
            // characters, accepted only when exactly one value qualifies.
            var prefix = values.Where(x =>
            {
                string n = NormalizeText(x.Value);
                return n.Length >= 3 && (wanted.Contains(n) || n.Contains(wanted));
            }).Take(2).ToList();
            return prefix.Count == 1 ? prefix[0] : null;
        }

        /// <summary>Değerlerin en az %70'i sayıdan oluşuyorsa true.</summary>
        private static bool IsPredominantlyNumericEnum(List<TyAttributeValue> values)
        {
            if (values == null || values.Count == 0) return false;
            // With 3 values the threshold is ceil(2.1) = 3, so all three must be numeric.
            return values.Count(x => Regex.IsMatch(NormalizeText(x.Value), @"^\d+(?:[\.,]\d+)?$", RegexOptions.CultureInvariant))
                   >= Math.Max(1, (int)Math.Ceiling(values.Count * 0.7));
        }

        /// <summary>Selection seçimlerini ekleme sırası bozulmadan değiştirir.</summary>
        private static void AddOrReplaceAttributeSelection(List<AttributeSelection> list, AttributeSelection value)
        {
            // Matching is by AttributeId only, so a replaced selection keeps its original position
            // in the list.
            int index = list.FindIndex(x => x.AttributeId == value.AttributeId);
            if (index >= 0) list[index] = value;
            else list.Add(value);
        }

        /// <summary>
        /// Ürünün http/https resim adreslerinden tekrarsız en fazla 10 tanesini döndürür.
        /// </summary>
        private List<string> GetDynamicAiImageUrls(ProductRecord product)
        {
            if (product == null || product.Images == null) return new List<string>();
            const int maxSuggested = 10;
            // The scheme check runs before trimming, so an address with leading spaces is dropped.
            // Duplicates are compared case-insensitively after trimming, and the first ten
            // distinct addresses are kept.
            return product.Images
                .Where(x => !string.IsNullOrWhiteSpace(x) && (x.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || x.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(maxSuggested)
                .ToList();
        }

        /// <summary>
        /// Devre dışı bırakılan web araştırması. Hiç HTTP isteği yapmadan boş kanıt döndürür;
        /// önceki sonuç varsa onu verir.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ResearchProductOnWebAsync(ProductRecord product, string healingReason)
        {
            if (product == null) return string.Empty;
            // The attempt flag makes the log line appear once per product; later calls return any
            // stored WebEvidence, or an empty string.
            if (product.WebResearchAttempted) return product.WebEvidence ?? string.Empty;
            product.WebResearchAttempted = true;
            AppendLog("[WEB ARAŞTIRMA KAPALI] " + product.UrunKodu + " / ölçümde 17 çağrının tamamı sonuçsuzdu (113 sn, kurtarılan=0); açmak için WebResearchEnabled = true.");
            return string.Empty;
        }

        /// <summary>Atribüt bilgileri ve seçilen değerle seçim nesnesi üretir.</summary>
        private static AttributeSelection CreateSelection(TyCategoryAttribute attr, long? valueId, string valueName, string custom)
        {
            // Copies the attribute's flags onto the selection and turns null value and custom
            // names into empty strings, while valueId may stay null.
            return new AttributeSelection
            {
                AttributeId = attr.AttributeId,
                AttributeName = attr.AttributeName,
                Required = attr.Required,
                AllowCustom = attr.AllowCustom,
                Slicer = attr.Slicer,
                Varianter = attr.Varianter,
                ValueId = valueId,
                ValueName = valueName ?? string.Empty,
                CustomValue = custom ?? string.Empty
            };
        }
    }
}
