/*
 * Fills required marketplace category attributes that still have no value, using fixed fallback
 * rules for each kind of attribute: origin, numeric age, age group, primary color, gender,
 * batteries, package contents and language. It also checks whether an AI-picked enum value is
 * backed by evidence. ApplyConfiguredRequiredBusinessRules walks the required attributes and picks
 * a rule for each unfilled one. It writes the result into the caller's selections list through
 * AddOrReplaceAttributeSelection and logs it. Most rules go through CreateConfiguredEnumSelection,
 * which prefers an existing enum value matching an alias and uses custom text only when the
 * attribute allows it. The package-content helpers parse a count from value text, both to choose
 * the smallest package and to verify evidence.
 */
using System;
using System.Collections.Generic;
using System.IO; // Dosya ve klasör işlemleri için gerekli
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json; // Newtonsoft.Json kütüphanesini ekleyin (NuGet'ten)
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using FuzzySharp;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// When beforeRequiredJudge is true, only the conservative rules run: origin, multicolor
        /// for clearly multicolored products, age group from gender, Unisex, the battery rules and
        /// language. The numeric age, sibling color, later color fallbacks, configured age-group
        /// default and package-contents rules wait until it is false. The selections list is
        /// changed in place.
        /// </summary>
        private void ApplyConfiguredRequiredBusinessRules(ProductRecord product, List<TyCategoryAttribute> attributes, List<AttributeSelection> selections, bool beforeRequiredJudge)
        {
            // A null attributes or selections list means nothing is changed and nothing is logged.
            if (attributes == null || selections == null)
            {
                return;
            }

            foreach (var attr in attributes.Where(x => x.Required))
            {
                // An attribute counts as filled only if a matching selection has a value id or
                // non-blank custom text; an empty selection for the same id does not block the
                // rules.
                bool hasSelection = selections.Any(x => x.AttributeId == attr.AttributeId && (x.ValueId.HasValue || !string.IsNullOrWhiteSpace(x.CustomValue)));
                if (hasSelection)
                {
                    continue;
                }

                AttributeSelection rule = null;

                // For origin, the storefront code goes in as custom text when custom values are
                // allowed; otherwise the matching enum value is used, and if none is found the
                // attribute stays empty.
                if (IsOriginAttributeName(attr.AttributeName))
                {
                    if (attr.AllowCustom)
                    {
                        rule = CreateSelection(attr, null, null, StoreFrontCode);
                    }
                    else
                    {
                        TyAttributeValue origin = FindOriginEnumValue(StoreFrontCode, attr.Values);
                        if (origin != null)
                        {
                            rule = CreateSelection(attr, origin.Id, origin.Value, null);
                        }
                    }
                }
                else if (!beforeRequiredJudge && IsNumericAgeAttribute(attr.AttributeName) && attr.Values != null)
                {
                    // Only values from which a minimum age in months can be parsed become
                    // candidates; other values are ignored.
                    var candidates = new List<Tuple<TyAttributeValue, int>>();
                    foreach (var v in attr.Values)
                    {
                        int months;
                        if (v != null && TryParseAgeValueMinimumMonths(v.Value, out months))
                        {
                            candidates.Add(Tuple.Create(v, months));
                        }
                    }

                    // Takes the smallest minimum age of at least 36 months. For values parsed as
                    // 24, 36 and 48 months, 36 is chosen; if every value is below 36, no rule is
                    // set.
                    var picked = candidates.Where(x => x.Item2 >= 36).OrderBy(x => x.Item2).FirstOrDefault();
                    if (picked != null)
                    {
                        rule = CreateSelection(attr, picked.Item1.Id, picked.Item1.Value, null);
                    }
                }
                else if (IsAgeGroupAttributeName(attr.AttributeName) && attr.Values != null)
                {
                    // The age group is inferred from the gender already selected; the configured
                    // default is tried only in the later pass.
                    rule = InferAgeGroupFromGenderSelection(attr, selections);
                    if (rule == null && !beforeRequiredJudge)
                        rule = TryApplyConfiguredDefault(product, attr);
                }
                else if (IsPrimaryColorAttributeName(attr.AttributeName))
                {
                    // Multicolor is chosen first, even before the judge, but only when the product
                    // clearly shows several colors.
                    if (ProductClearlyHasMultipleColors(product))
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Çok Renkli" : null,
                            "Çok Renkli", "Cok Renkli", "Multicolor", "Multi Color", "Karışık", "Karisik", "Karışık Renk", "Karisik Renk");

                    if (rule == null && !beforeRequiredJudge)
                    {
                        // Reuses a color already resolved for a sibling color attribute, matched
                        // as an alias or written as custom text.
                        string siblingColorAliasColor = FindResolvedSiblingColorValue(selections, attr);
                        if (!string.IsNullOrWhiteSpace(siblingColorAliasColor))
                        {
                            rule = CreateConfiguredEnumSelection(
                                attr,
                                attr.AllowCustom ? siblingColorAliasColor : null,
                                siblingColorAliasColor);
                        }
                    }

                    // The remaining fallbacks run in order and the first hit wins: single color,
                    // then multicolor, then unspecified or other.
                    if (rule == null && !beforeRequiredJudge)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Tek Renk" : null,
                            "Tek Renk", "Tek Renkli", "Düz", "Duz", "Solid");

                    if (rule == null && !beforeRequiredJudge)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Çok Renkli" : null,
                            "Çok Renkli", "Cok Renkli", "Multicolor", "Multi Color", "Karışık", "Karisik", "Karışık Renk", "Karisik Renk");

                    if (rule == null && !beforeRequiredJudge)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Belirtilmemiş" : null,
                            "Belirtilmemiş", "Belirtilmemis", "Unspecified", "Diğer", "Diger", "Other");
                }
                else if (IsGenderAttributeName(attr.AttributeName))
                {
                    // The customFallback is null, so Unisex can only come from an existing enum
                    // value, never from custom text.
                    rule = CreateConfiguredEnumSelection(
                        attr,
                        null,
                        "Unisex");

                    if (rule == null && !beforeRequiredJudge)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Belirtilmemiş" : null,
                            "Belirtilmemiş", "Belirtilmemis", "Unspecified");
                }
                else if (IsBatteriesIncludedAttributeName(attr.AttributeName))
                {
                    rule = CreateConfiguredEnumSelection(
                        attr,
                        attr.AllowCustom ? "Dahil Değildir" : null,
                        "Dahil Değildir", "Dahil Degildir",
                        "Piller Dahil Değildir", "Piller Dahil Degildir",
                        "Piller Kutuya Dahil Değildir", "Piller Kutuya Dahil Degildir",
                        "Hayır", "Hayir", "No", "Not Included");

                    // The battery rules run in both passes, whatever the value of
                    // beforeRequiredJudge.
                    if (rule == null)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Belirtilmemiş" : null,
                            "Belirtilmemiş", "Belirtilmemis", "Unspecified");
                }
                else if (IsBatteryPoweredAttributeName(attr.AttributeName))
                {
                    // Unspecified is tried before No, so "No" is used only when the list has no
                    // unspecified-style value.
                    rule = CreateConfiguredEnumSelection(
                        attr,
                        attr.AllowCustom ? "Belirtilmemiş" : null,
                        "Belirtilmemiş", "Belirtilmemis", "Unspecified");

                    if (rule == null)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Hayır" : null,
                            "Hayır", "Hayir", "No", "Çalışmaz", "Calismaz");
                }
                else if (!beforeRequiredJudge && IsPackageContentsAttributeName(attr.AttributeName))
                {
                    rule = CreateConfiguredEnumSelection(
                        attr,
                        attr.AllowCustom ? "Belirtilmemiş" : null,
                        "Belirtilmemiş", "Belirtilmemis", "Unspecified");

                    if (rule == null)
                        rule = CreateConfiguredEnumSelection(
                            attr,
                            attr.AllowCustom ? "Diğer" : null,
                            "Diğer", "Diger", "Other");

                    if (rule == null)
                    {
                        // This is the last resort: the value with the smallest parsed package
                        // count.
                        TyAttributeValue lowest = FindLowestPackageContentValue(attr.Values);
                        if (lowest != null)
                        {
                            rule = CreateSelection(attr, lowest.Id, lowest.Value, null);
                        }
                    }
                }
                else if (IsAnyLanguageAttributeName(attr.AttributeName))
                {
                    // The storefront code is tried as the first alias; when custom values are
                    // allowed and nothing matches, the custom text is "Türkçe".
                    rule = CreateConfiguredEnumSelection(
                        attr,
                        attr.AllowCustom ? "Türkçe" : null,
                        StoreFrontCode, "Türkçe", "Turkce", "Turkish");
                }

                // The log shows the enum value name or, failing that, the custom text.
                if (rule != null)
                {
                    AddOrReplaceAttributeSelection(selections, rule);
                    AppendLog("[PROJE İŞ KURALI] " + product.UrunKodu + " / " + attr.AttributeName + " = " + FirstNonEmpty(rule.ValueName, rule.CustomValue));
                }
            }
        }

        /// <summary>
        /// Returns a selection for the first enum value matching any alias. Otherwise it returns
        /// custom text, cut by LimitCustomAttributeValue, but only if the attribute allows custom
        /// values and a fallback is given. In every other case, including a null attr, it returns
        /// null.
        /// </summary>
        private AttributeSelection CreateConfiguredEnumSelection(TyCategoryAttribute attr, string customFallback, params string[] aliases)
        {
            if (attr == null) return null;
            TyAttributeValue existing = FindEnumValueByAliases(attr.Values, aliases);
            if (existing != null) return CreateSelection(attr, existing.Id, existing.Value, null);
            if (attr.AllowCustom && !string.IsNullOrWhiteSpace(customFallback))
            {
                return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, customFallback));
            }
            return null;
        }

        /// <summary>
        /// Null entries and values without a parseable count are skipped. Ties on count are broken
        /// by normalized text, so the result does not depend on list order.
        /// </summary>
        private static TyAttributeValue FindLowestPackageContentValue(List<TyAttributeValue> values)
        {
            if (values == null || values.Count == 0) return null;
            return values
                .Select(x => new { Value = x, Count = TryGetPackageContentCount(x == null ? null : x.Value) })
                .Where(x => x.Value != null && x.Count.HasValue)
                .OrderBy(x => x.Count.Value)
                .ThenBy(x => NormalizeText(x.Value.Value))
                .Select(x => x.Value)
                .FirstOrDefault();
        }

        private static decimal? TryGetPackageContentCount(string value)
        {
            string text = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The words tek, tekli or bir standing alone count as 1 before any digit is read. The
            // letter-only boundaries keep "bir" inside a longer word such as "birlikte" from
            // matching.
            if (Regex.IsMatch(text, @"(^|[^a-z])(?:tek|tekli|bir)([^a-z]|$)")) return 1M;
            // Only the first number is used: "2 li paket 10 adet" gives 2. A comma counts as a
            // decimal point, so "1,5" gives 1.5.
            Match match = Regex.Match(text, @"(?<n>\d+(?:[\.,]\d+)?)");
            if (!match.Success) return null;
            decimal result;
            if (!decimal.TryParse(match.Groups["n"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result)) return null;
            return result;
        }

        private static List<decimal> ExtractEvidenceNumbers(string value)
        {
            var result = new List<decimal>();
            string text = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(text)) return result;
            // The lookarounds keep each run of digits whole, and every number in the text is
            // collected, not just the first.
            foreach (Match match in Regex.Matches(text, @"(?<!\d)(?<n>\d+(?:[\.,]\d+)?)(?!\d)"))
            {
                decimal n;
                if (decimal.TryParse(match.Groups["n"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out n))
                    result.Add(n);
            }
            return result;
        }

        /// <summary>
        /// A generic fallback value is always accepted. Any other value needs a parseable count. In
        /// the requiredGeneral case it must be exactly the smallest-count value of the attribute.
        /// </summary>
        private static bool EvidenceSupportsPackageContent(TyCategoryAttribute attr, TyAttributeValue selected, string evidence, bool requiredGeneral)
        {
            if (attr == null || selected == null) return false;
            if (LooksGenericFallbackCandidate(selected.Value)) return true;
            decimal? selectedCount = TryGetPackageContentCount(selected.Value);
            if (!selectedCount.HasValue) return false;

            if (requiredGeneral)
            {
                TyAttributeValue lowest = FindLowestPackageContentValue(attr.Values);
                return lowest != null && lowest.Id == selected.Id;
            }

            // The evidence is cleaned through CleanAiText with a limit of 600 before it is
            // normalized; empty evidence rejects the value.
            string text = NormalizeText(CleanAiText(evidence, 600));
            if (string.IsNullOrWhiteSpace(text)) return false;

            // The evidence must show a number joined to a unit word such as adet, parca, pcs, li
            // or paket, or a label such as "paket icerigi" followed by a number. "300 ml" fails
            // here.
            if (!Regex.IsMatch(text, @"(?:^|[^a-z0-9])\d+(?:[\.,]\d+)?\s*['’\-]?\s*(?:adet|parca|piece|pcs|li|lu|kutu|paket)(?:[^a-z0-9]|$)|\b(?:adet|parca|paket\s+icerigi|kutu\s+icerigi|set\s+icerigi)\s*[:\-]?\s*\d+"))
                return false;
            // Any number in the evidence may match, not only the one next to the unit. For a
            // selected "3 Adet", the evidence "3 adet" passes, while "5 adet" fails.
            return ExtractEvidenceNumbers(text).Any(x => x == selectedCount.Value);
        }

        private static bool IsAiEnumSelectionSemanticallySupported(TyCategoryAttribute attr, TyAttributeValue selected, string evidence, bool requiredGeneral)
        {
            if (attr == null || selected == null) return false;
            // Package-content attributes are judged against the evidence text.
            if (IsPackageContentsAttributeName(attr.AttributeName))
                return EvidenceSupportsPackageContent(attr, selected, evidence, requiredGeneral);
            // For every other attribute, a general required fill accepts only generic fallback
            // values; otherwise the AI choice is accepted as it stands.
            return !requiredGeneral || LooksGenericFallbackCandidate(selected.Value);
        }
    }
}
