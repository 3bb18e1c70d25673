/*
 * A product's category attribute list is turned into a list of Trendyol attribute selections, and
 * four help buttons show fixed information messages. BuildAttributeSelectionsAsync works in
 * stages. It first tries evidence read straight from the product, then one AI pass for whatever is
 * unresolved, then a judge pass limited to required fields that are still empty. After that come
 * configured rules, an age rule and a last-chance fallback cascade. The static helpers pick a
 * neutral, smallest or median listed value when there is no evidence. TryReadComparableQuantity
 * makes values such as durations comparable by scaling them to a common unit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;
using FuzzySharp;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Shows an information box explaining which supplier to choose; no form state is read or
        /// changed.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "Ürün bazlı Trendyol eşleştirmesi yapılacak tedarikçiyi seçiniz.",
                "Tedarikçi",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows an information box describing what the start action does.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "Başlat: ürün bazlı AI eşleştirmesini yapar; ardından magaza_tedarikci_secimi tablosunda bu tedarikçiye bağlı Trendyol mağazalarında otomatik gönderim/tedavi turunu çalıştırır.",
                "Başlat",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows an information box describing sending only to the stores ticked in the upper list.
        /// </summary>
        private void button11_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "Yalnız üst listede işaretlediğiniz Trendyol mağazalarında gönderim ve red tedavi turunu çalıştırır.",
                "Seçili Mağazalara Gönder",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows an information box summarising the autopilot rules for approved, pending and
        /// rejected products.
        /// </summary>
        private void button12_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "Onaylı/satıştaki ürüne dokunulmaz. Onay bekleyen ürün beklenir. Red ürün hata sebebine göre tedavi edilir; olmayan ürün gönderilir. Marka yalnız manuel eşleştirme tablosundan okunur.",
                "Trendyol Otopilot",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the filled selections, or null when any required non-variant attribute is still
        /// empty after every stage, so callers must handle null. Later stages add or replace by
        /// AttributeId, so an AI or judge result overrides an earlier selection for the same
        /// attribute.
        /// </summary>
        private async Task<List<AttributeSelection>> BuildAttributeSelectionsAsync(ProductRecord product, CategoryCandidate category, List<TyCategoryAttribute> attributes, string healingReason)
        {
            var selections = new List<AttributeSelection>();
            var unresolved = new List<TyCategoryAttribute>();

            // The source product's variants decide whether slicer/varianter attributes are handled
            // per variant instead of at product level.
            var productVariants = await GetProductVariantsAsync(product);
            var hasSourceVariants = productVariants.Count > 0;
            // Holds slicer/varianter attribute ids whose values the source variants already
            // supply; these are left out of product-level resolution.
            var variantedAttributeIds = new HashSet<long>();

            if (hasSourceVariants)
            {
                // Only slicer or varianter attributes are checked against the variants; plain
                // attributes are never added to the covered set.
                foreach (var attribute in attributes.Where(x => x.Slicer || x.Varianter))
                {
                    if (IsAttributeCoveredBySourceVariants(attribute, productVariants))
                        variantedAttributeIds.Add(attribute.AttributeId);
                }

                // The log lists covered variant fields and the variant fields that still need a
                // product-level value, marked required or optional, with a placeholder when none
                // remain.
                AppendLog("[VARYANT ALANLARI] " + product.UrunKodu + " / kaynaktan_gelen=" + (variantedAttributeIds.Count == 0 ? "yok" : string.Join(", ", attributes.Where(x => variantedAttributeIds.Contains(x.AttributeId)).Select(x => x.AttributeName))) + " / ürün_seviyesinde_çözülecek=" + string.Join(", ", attributes.Where(x => (x.Slicer || x.Varianter) && !variantedAttributeIds.Contains(x.AttributeId)).Select(x => x.AttributeName + (x.Required ? " (zorunlu)" : " (opsiyonel)")).DefaultIfEmpty("yok")));
            }

            foreach (var attribute in attributes)
            {
                // Optional attributes whose name calls for explicit evidence are skipped before
                // any resolution, so neither direct evidence nor AI can fill them here.
                if (!attribute.Required && RequiresExplicitOptionalEvidence(attribute.AttributeName))
                    continue;

                // Origin attributes have their own path: optional ones are dropped, and required
                // ones are tried directly and otherwise sent to AI.
                if (IsOriginAttributeName(attribute.AttributeName))
                {
                    if (!attribute.Required)
                    {
                        continue;
                    }

                    var originSelection = TryResolveOriginAttributeDirectly(product, attribute);
                    if (originSelection != null)
                    {
                        selections.Add(originSelection);
                        continue;
                    }

                    unresolved.Add(attribute);
                    continue;
                }

                // With source variants, a direct product-level value for a variant field is still
                // used even if the variants cover it. Only when there is no direct value are
                // covered fields left to the variants.
                if (hasSourceVariants && (attribute.Slicer || attribute.Varianter))
                {
                    var directOptionalVariant = TryResolveAttributeDirectly(product, attribute);
                    if (directOptionalVariant != null)
                    {
                        selections.Add(directOptionalVariant);
                        continue;
                    }

                    if (variantedAttributeIds.Contains(attribute.AttributeId))
                        continue;

                    unresolved.Add(attribute);
                    continue;
                }

                // Attributes that are neither origin nor variant fields are tried directly first;
                // each hit is logged as product evidence.
                var directSelection = TryResolveAttributeDirectly(product, attribute);
                if (directSelection != null)
                {
                    selections.Add(directSelection);
                    AppendLog("[ÜRÜN KANITI] " + product.UrunKodu + " / " + attribute.AttributeName + " = " + FirstNonEmpty(directSelection.ValueName, directSelection.CustomValue));
                    continue;
                }

                unresolved.Add(attribute);
            }

            // All unresolved attributes go to AI in a single call, and AI is skipped entirely when
            // everything resolved directly.
            if (unresolved.Count > 0)
            {
                foreach (var selection in await ResolveAttributesWithAiAsync(product, category, unresolved, healingReason))
                    AddOrReplaceAttributeSelection(selections, selection);
            }

            // The web colour is synchronised from the main colour before the first pass of
            // configured rules. That pass gets true and the later pass gets false.
            SynchronizeWebColorFromMainColor(product, attributes, selections);
            ApplyConfiguredRequiredBusinessRules(product, attributes, selections, true);

            // A selection counts as filled only if it has a ValueId or non-blank CustomValue. When
            // the product has variants, every slicer/varianter attribute is excluded here, covered
            // or not.
            var requiredMissing = attributes
                .Where(x => x.Required && (!hasSourceVariants || (!x.Slicer && !x.Varianter)) && !selections.Any(s => s.AttributeId == x.AttributeId && (s.ValueId.HasValue || !string.IsNullOrWhiteSpace(s.CustomValue))))
                .ToList();

            if (requiredMissing.Count > 0)
            {
                AppendLog("[4B ZORUNLU] " + product.UrunKodu + " / yalnız " + requiredMissing.Count + " eksik zorunlu alan kontrol ediliyor.");
                // The judge pass only sees required fields that are still empty, so it cannot
                // override values already chosen.
                foreach (var selection in await ResolveRequiredAttributesWithJudgeAsync(product, category, requiredMissing, healingReason))
                    AddOrReplaceAttributeSelection(selections, selection);
            }

            // The order matters here: the age rule and the second rules pass run before the
            // last-chance cascade, so that cascade only fills what they left empty.
            ApplyDeterministicAgeSelection(product, attributes, selections);
            ApplyConfiguredRequiredBusinessRules(product, attributes, selections, false);
            ApplyLastChanceRequiredSelections(product, attributes, selections, variantedAttributeIds);

            // Completeness uses the same scope as the required check above: with variants, all
            // slicer/varianter attributes are left out of the counts.
            var attributesForCompleteness = attributes
                .Where(x => !hasSourceVariants || (!x.Slicer && !x.Varianter))
                .ToList();

            var completeCount = attributesForCompleteness.Count(a => selections.Any(s => s.AttributeId == a.AttributeId && (s.ValueId.HasValue || !string.IsNullOrWhiteSpace(s.CustomValue))));
            var requiredCount = attributesForCompleteness.Count(x => x.Required);
            var requiredCompleteCount = attributesForCompleteness.Count(a => a.Required && selections.Any(s => s.AttributeId == a.AttributeId && (s.ValueId.HasValue || !string.IsNullOrWhiteSpace(s.CustomValue))));
            AppendLog("[ÖZELLİK DOLULUK] " + product.UrunKodu + " / tüm alanlar " + completeCount + "/" + attributesForCompleteness.Count + " / zorunlu " + requiredCompleteCount + "/" + requiredCount);

            // Example: 5 required attributes in scope with 4 filled gives 4 < 5, so the missing
            // names are logged and null is returned instead of a partial list.
            if (requiredCompleteCount < requiredCount)
            {
                var missing = string.Join(", ", attributesForCompleteness.Where(a => a.Required && !selections.Any(s => s.AttributeId == a.AttributeId && (s.ValueId.HasValue || !string.IsNullOrWhiteSpace(s.CustomValue)))).Select(a => a.AttributeName));
                AppendLog("[TRENDYOL DEĞER LİSTESİ BOŞ] " + product.UrunKodu + " / Trendyol hiç değer döndürmediği için doldurulamayan zorunlu alan: " + missing);
                return null;
            }

            return selections;
        }


        /// <summary>
        /// Fills each still-empty required attribute, and each slicer/varianter not covered by
        /// source variants, through a fixed cascade. The first step that yields a selection wins.
        /// The cascade runs colour defaults, a generic listed value, custom "unspecified" text, a
        /// measurement from the product text, a configured default, and finally a median or
        /// conservative listed value. Null inputs make it return without changes.
        /// </summary>
        private void ApplyLastChanceRequiredSelections(ProductRecord product, List<TyCategoryAttribute> attributes, List<AttributeSelection> selections, HashSet<long> variantedAttributeIds)
        {
            if (product == null || attributes == null || selections == null)
                return;

            foreach (var attr in attributes.Where(x => x.Required || ((x.Slicer || x.Varianter) && (variantedAttributeIds == null || !variantedAttributeIds.Contains(x.AttributeId)))).ToList())
            {
                if (variantedAttributeIds != null && variantedAttributeIds.Contains(attr.AttributeId))
                    continue;

                // Attributes already holding a ValueId or non-blank custom value are left
                // untouched.
                bool exists = selections.Any(x => x.AttributeId == attr.AttributeId && (x.ValueId.HasValue || !string.IsNullOrWhiteSpace(x.CustomValue)));
                if (exists)
                    continue;

                AttributeSelection last = null;
                string reason = string.Empty;

                // Renk için "Çok Renkli" yalnız ürün metninde açık çok renk kanıtı varsa
                // öncelikli aranır; aksi halde Tek Renk tercih edilir.
                if (IsColorAttributeName(attr.AttributeName) && !IsColorTemperatureAttributeName(attr.AttributeName))
                {
                    if (attr.Values != null && attr.Values.Count > 0)
                    {
                        // Whether the product text clearly shows several colours decides which
                        // alias list is used. The two lists differ in whether the multi-colour or
                        // single-colour term leads, and each also contains the other as a later
                        // option.
                        TyAttributeValue colorChoice = ProductClearlyHasMultipleColors(product)
                            ? FindEnumValueByAliases(attr.Values, new[] { "Çok Renkli", "Cok Renkli", "Çok Renk", "Multicolor", "Multi Color", "Karışık", "Karisik", "Karma", "Tek Renk" })
                            : FindEnumValueByAliases(attr.Values, new[] { "Tek Renk", "Tek Renkli", "Düz", "Duz", "Solid", "Çok Renkli", "Cok Renkli", "Multicolor", "Karışık", "Karisik" });

                        if (colorChoice != null)
                        {
                            last = CreateSelection(attr, colorChoice.Id, colorChoice.Value, null);
                            reason = "renk kanıtı yok; renk anlamı taşıyan genel değer";
                        }
                    }

                    // Custom colour text is used only when no listed value matched.
                    if (last == null && attr.AllowCustom)
                    {
                        var customText = ProductClearlyHasMultipleColors(product) ? "Çok Renkli" : "Tek Renk";
                        last = CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, customText));
                        reason = "renk kanıtı yok; serbest metin genel renk değeri";
                    }
                }

                // Liste varsa en güvenli "olmayan/genel" seçenek.
                if (last == null && attr.Values != null && attr.Values.Count > 0)
                {
                    // When a value list exists, a generic "unspecified/other/standard/none" style
                    // value is looked for among the listed values.
                    var nonCommitmentChoice = FindEnumValueByAliases(attr.Values,
                        "Belirtilmemiş", "Belirtilmemis", "Belirtilmedi", "Unspecified",
                        "Bilinmiyor", "Belirsiz", "Diğer", "Diger", "Other", "Uygulanamaz", "Not Applicable",
                        "Kolektif", "Anonim", "Standart", "Standard", "Tek Ebat", "Tek Beden", "One Size",
                        "Universal", "Evrensel",
                        "Çok Renkli", "Cok Renkli", "Çok Renk", "Multicolor", "Multi Color", "Karışık", "Karisik", "Karma", "Tek Renk",
                        "Yok", "None", "Hayır", "Hayir", "Bulunmuyor");

                    if (nonCommitmentChoice != null)
                    {
                        last = CreateSelection(attr, nonCommitmentChoice.Id, nonCommitmentChoice.Value, null);
                        reason = "genel Trendyol seçeneği";
                    }
                }

                // Serbest metin kategorilerinde zorunlu alanı boş bırakmamak için belirsizlik metni.
                if (last == null && attr.AllowCustom)
                {
                    // For any attribute that allows custom text and is still empty, this step
                    // always succeeds. The measurement, configured-default and median steps below
                    // are therefore reached only for attributes without custom text.
                    last = CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, "Belirtilmemiş"));
                    reason = "atlamamak için özel değer";
                }

                // Ürün metninde açık bir ölçü kanıtı varsa, gerekirse birim çevrilerek liste değerine eşlenir.
                if (last == null)
                {
                    // A measurement found in the product text is mapped to a listed value.
                    var measurementChoice = TryMatchMeasurementFromProductText(product, attr);
                    if (measurementChoice != null)
                    {
                        last = CreateSelection(attr, measurementChoice.Id, measurementChoice.Value, null);
                        reason = "ürün metnindeki ölçü birim çevrilerek eşlendi";
                    }
                }

                // Hâlâ yoksa: ayar tablosunda yapılandırılmış iş kuralı uygulanır.
                if (last == null)
                {
                    // A default configured in the settings table is tried next.
                    var configuredDefault = TryApplyConfiguredDefault(product, attr);
                    if (configuredDefault != null)
                    {
                        last = configuredDefault;
                        reason = "yapılandırılmış iş kuralı (ayar tablosundan)";
                    }
                }

                // Hâlâ hiç değer yoksa: ölçü alanında listenin ortanca değeri, diğer alanlarda
                // listedeki en az iddialı gerçek değer seçilir.
                if (last == null)
                {
                    TyAttributeValue fallbackValue;
                    // Measurement-like lists get the median value, and other lists get the least
                    // assertive value.
                    if (IsMeasurementAttributeValues(attr))
                    {
                        fallbackValue = PickMedianAttributeValue(attr);
                        if (fallbackValue != null)
                        {
                            last = CreateSelection(attr, fallbackValue.Id, fallbackValue.Value, null);
                            reason = "TAHMİN / ölçü kanıtı yok; listenin ortanca değeri";
                        }
                    }
                    else
                    {
                        fallbackValue = PickMostConservativeAttributeValue(attr);
                        if (fallbackValue != null)
                        {
                            last = CreateSelection(attr, fallbackValue.Id, fallbackValue.Value, null);
                            reason = "kanıt yok; listedeki en az iddialı gerçek değer";
                        }
                    }
                }

                if (last == null)
                {
                    // When nothing applies, the attribute stays empty and is only logged. A
                    // required one will then make BuildAttributeSelectionsAsync return null.
                    AppendLog("[ZORUNLU SON ÇARE YOK] " + product.UrunKodu + " / " + attr.AttributeName + " / değer listesi boş ve serbest metne izin yok");
                    continue;
                }

                // The chosen selection is stored by AttributeId and logged with its reason.
                AddOrReplaceAttributeSelection(selections, last);
                AppendLog("[ZORUNLU SON ÇARE] " + product.UrunKodu + " / " + attr.AttributeName + " = " + FirstNonEmpty(last.ValueName, last.CustomValue) + " / " + reason);
            }
        }

        /// <summary>
        /// Returns null for a null attribute or an empty list; blank values are ignored. For
        /// non-colour attributes a neutral listed value such as Unisex or Unspecified is preferred
        /// first. Otherwise the smallest readable quantity is used, and after that the shortest
        /// normalised text.
        /// </summary>
        private static TyAttributeValue PickMostConservativeAttributeValue(TyCategoryAttribute attr)
        {
            if (attr == null || attr.Values == null || attr.Values.Count == 0)
                return null;

            var values = attr.Values
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Value))
                .ToList();
            if (values.Count == 0)
                return null;

            // Renk dışındaki alanlarda (ör. Cinsiyet) kanıtsız iddialı değer yerine
            // Unisex gibi tarafsız bir değeri kullan.
            if (!(IsColorAttributeName(attr.AttributeName) && !IsColorTemperatureAttributeName(attr.AttributeName)))
            {
                var unisexChoice = FindEnumValueByAliases(values, "Unisex", "Belirtilmemiş", "Belirtilmemis", "Unspecified", "Bilinmiyor", "Bilinmemektedir", "Unknown", "Diğer", "Diger", "Other", "Anonim", "Anonymous", "Anonymouse", "Kolektif", "Collective", "Komisyon", "Karışık", "Karisik", "Standart");
                if (unisexChoice != null)
                    return unisexChoice;
            }

            // En küçük sayısal değer en az iddialı kabul edilir.
            TyAttributeValue numeric = null;
            // best starting at 0 does not matter because the first numeric value is always taken
            // while numeric is null.
            double best = 0;
            foreach (var value in values)
            {
                double parsed;
                if (!TryReadComparableQuantity(value.Value, out parsed))
                    continue;

                // Strict less-than keeps the earliest value among equal quantities. Example:
                // normalised "1 year" reads 12 and "10 week" reads 2.5, so the week value is
                // chosen.
                if (numeric == null || parsed < best)
                {
                    numeric = value;
                    best = parsed;
                }
            }

            if (numeric != null)
                return numeric;

            // With no numbers, the shortest normalised text wins and ties are broken by ordinal
            // comparison, so the result does not depend on list order.
            return values.OrderBy(x => NormalizeText(x.Value).Length).ThenBy(x => NormalizeText(x.Value), StringComparer.Ordinal).First();
        }

        /// <summary>
        /// Listedeki sayısal okunabilen değerlerin ortancasını (median) döndürür;
        /// sayısal değer yoksa en az iddialı gerçek değere düşer.
        /// </summary>
        private static TyAttributeValue PickMedianAttributeValue(TyCategoryAttribute attr)
        {
            if (attr == null || attr.Values == null || attr.Values.Count == 0)
                return null;

            // Values without a readable number are dropped before sorting by quantity.
            var parsed = attr.Values
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Value))
                .Select(x =>
                {
                    double size;
                    bool numeric = TryReadComparableQuantity(x.Value, out size);
                    return new { Value = x, Size = size, Numeric = numeric };
                })
                .Where(x => x.Numeric)
                .OrderBy(x => x.Size)
                .Select(x => x.Value)
                .ToList();

            if (parsed.Count == 0)
                return PickMostConservativeAttributeValue(attr);

            // For an even count the upper middle is taken: with four sorted values, index 4/2 = 2,
            // the third one.
            return parsed[parsed.Count / 2];
        }

        /// <summary>
        /// Reads the first number in the normalised text and scales duration words to one unit.
        /// Year words multiply by 12, day words divide by 30 and week words divide by 4, which
        /// gives months for those words. Any other text keeps the raw number. Returns false when no
        /// number is found or parsing fails.
        /// </summary>
        private static bool TryReadComparableQuantity(string value, out double quantity)
        {
            quantity = 0;
            string normalized = NormalizeText(value);
            // Only the first number is used, so a range such as "3-6" reads as 3.
            Match match = Regex.Match(normalized, @"(\d+(?:[.,]\d+)?)", RegexOptions.CultureInvariant);
            if (!match.Success)
                return false;

            // A decimal comma becomes a dot and the number is parsed with invariant culture, so
            // "1,5" reads as 1.5 on any machine locale.
            if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double raw))
                return false;

            // The year check runs first, so text that contains both a year word and a day word is
            // scaled as years. Example: "1,5 yil" gives 1.5 × 12 = 18, and "45 day" gives 45 / 30
            // = 1.5.
            if (Regex.IsMatch(normalized, @"\byil\b|\byillik\b|\byear\b"))
                raw *= 12D;
            else if (Regex.IsMatch(normalized, @"\bgun\b|\bday\b"))
                raw /= 30D;
            else if (Regex.IsMatch(normalized, @"\bhafta\b|\bweek\b"))
                raw /= 4D;

            quantity = raw;
            return true;
        }

    }
}
