/*
 * Works out Trendyol category attribute values from a product's own text. The age path runs
 * ApplyDeterministicAgeSelection → TryExtractExplicitMinimumAgeMonths →
 * TryResolveAgeAttributeDirectly → FindBestAgeEnumValue, which uses TryParseAgeValueMinimumMonths.
 * The result is written into the caller's selections list through AddOrReplaceAttributeSelection
 * and then drives the age-group attribute. The other methods sort attributes by name into colour,
 * gender, battery, package, language and set kinds, and decide whether image or text evidence is
 * strong enough for a value. The patterns are written in lowercase unaccented forms such as "yas"
 * and "renk", so they only match text after NormalizeText has brought it to that form.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Linq;
using FuzzySharp;
using Google.Apis.Services;
using LinearGradientBrush = System.Drawing.Drawing2D.LinearGradientBrush;
using DataFormats = System.Windows.Forms.DataFormats;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Clipboard = System.Windows.Forms.Clipboard;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using XmlNodeList = System.Xml.XmlNodeList;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns null when the product text states no minimum age. Attributes that allow custom
        /// values get generated text. Otherwise the closest enum value at or above the age is
        /// chosen, and null is returned when none fits.
        /// </summary>
        private Trendyol_urun_bazli_eslestirmecs.AttributeSelection TryResolveAgeAttributeDirectly(Trendyol_urun_bazli_eslestirmecs.ProductRecord product, Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute attr)
		{
			int? minimumAgeMonths = TryExtractExplicitMinimumAgeMonths(product);
			if (!minimumAgeMonths.HasValue)
			{
				return null;
			}
			Trendyol_urun_bazli_eslestirmecs.TyAttributeValue bestValue;
			if (attr.AllowCustom)
			{
				// Whole years are written in years, anything else in months: 36 months gives "3+
				// Yaş", and 18 months gives "18+ Ay".
				string ageText = ((minimumAgeMonths.Value % 12 == 0) ? (minimumAgeMonths.Value / 12).ToString(CultureInfo.InvariantCulture) + "+ Yaş" : minimumAgeMonths.Value.ToString(CultureInfo.InvariantCulture) + "+ Ay");
				return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, ageText));
			}
			bestValue = Trendyol_urun_bazli_eslestirmecs.FindBestAgeEnumValue(minimumAgeMonths.Value, attr.Values);
			if (bestValue != null)
			{
				return CreateSelection(attr, new long?(bestValue.Id), bestValue.Value, null);
			}
			return null;
		}

		/// <summary>
		/// The patterns run in a fixed order, and the first one that matches wins: a year range,
		/// then the labelled year forms, then the month forms. Years are turned into months. Null
		/// is returned for a null product or when nothing matches within range.
		/// </summary>
		private static int? TryExtractExplicitMinimumAgeMonths(Trendyol_urun_bazli_eslestirmecs.ProductRecord product)
		{
			if (product == null)
			{
				return null;
			}
			string sourceText = NormalizeText(CleanAiText((product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty), 30000));
			// In a range only the lower bound is kept, so "3-6 yas" gives 36 months.
			Match match = Regex.Match(sourceText, "(?<n>\\d{1,2})\\s*[-–]\\s*\\d{1,2}\\s*yas", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			int rangeStartYears;
			if (match.Success && int.TryParse(match.Groups["n"].Value, out rangeStartYears) && rangeStartYears >= 0 && rangeStartYears <= 25)
			{
				return rangeStartYears * 12;
			}
			// Matches a labelled group such as "yas grubu: 4 yas ve uzeri" and captures 4.
			match = Regex.Match(sourceText, "yas\\s+grubu\\s*[:\\-]?\\s*(?<n>\\d{1,2})\\s*yas\\s*(?:(?:ve\\s*)?(?:uzeri|ustu)|\\+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success)
			{
				// The leading start-of-text or whitespace stops "yas" from matching as the tail of
				// a longer word, as in "yas: 5+".
				match = Regex.Match(sourceText, "(?:^|\\s)yas\\s*[:\\-]?\\s*(?<n>\\d{1,2})\\s*\\+?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			if (!match.Success)
			{
				match = Regex.Match(sourceText, "(?<n>\\d{1,2})\\s*yas\\s*(?:ve\\s*)?(?:uzeri|ustu)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			if (!match.Success)
			{
				match = Regex.Match(sourceText, "(?<n>\\d{1,2})\\s*\\+\\s*yas", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			int years;
			// If a year pattern matched but its number is outside 0–25, no other year pattern is
			// tried and the month patterns run next. The month patterns use a separate 0–300
			// limit.
			if (match.Success && int.TryParse(match.Groups["n"].Value, out years) && years >= 0 && years <= 25)
			{
				return years * 12;
			}
			// Examples: "6 ay ve uzeri" gives 6, and "18+ ay" gives 18, both through the fallback.
			match = Regex.Match(sourceText, "(?<n>\\d{1,3})\\s*ay\\s*(?:ve\\s*)?(?:uzeri|ustu)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success)
			{
				match = Regex.Match(sourceText, "(?<n>\\d{1,3})\\s*\\+\\s*ay", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			int months;
			if (match.Success && int.TryParse(match.Groups["n"].Value, out months) && months >= 0 && months <= 300)
			{
				return months;
			}
			return null;
		}

		/// <summary>
		/// An exact month match wins. Otherwise the smallest value above the source age is chosen,
		/// and a lower value is never picked. For example, with 30 months and values 24, 36 and 48,
		/// the result is 36. With 60 months the result is null. Values whose text cannot be parsed
		/// are skipped.
		/// </summary>
		private static Trendyol_urun_bazli_eslestirmecs.TyAttributeValue FindBestAgeEnumValue(int sourceMonths, List<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue> values)
		{
			if (values == null || values.Count == 0)
			{
				return null;
			}
			List<Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int>> parsedValues = new List<Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int>>();
			foreach (Trendyol_urun_bazli_eslestirmecs.TyAttributeValue value in values)
			{
				int valueMonths;
				if (TryParseAgeValueMinimumMonths(value.Value, out valueMonths))
				{
					parsedValues.Add(Tuple.Create(value, valueMonths));
				}
			}
			// When several values parse to the same month count, the first one in list order is
			// returned.
			Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int> exactMatch = parsedValues.FirstOrDefault((Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int> x) => x.Item2 == sourceMonths);
			if (exactMatch != null)
			{
				return exactMatch.Item1;
			}
			Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int> nextHigher = parsedValues.Where((Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int> x) => x.Item2 > sourceMonths).OrderBy((Tuple<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue, int> x) => x.Item2).FirstOrDefault();
			if (nextHigher != null)
			{
				return nextHigher.Item1;
			}
			return null;
		}

		/// <summary>
		/// A range is tried before a single number, and the unit after the range applies to its
		/// start. For example, "3-6 Yaş" gives 36, "0-6 Ay" gives 0 and "12+ Ay" gives 12. Numbers
		/// have at most three digits, so the multiplication cannot overflow.
		/// </summary>
		private static bool TryParseAgeValueMinimumMonths(string value, out int months)
		{
			months = 0;
			string normalized = NormalizeText(value);
			Match match = Regex.Match(normalized, "(?<n>\\d{1,3})\\s*[-–]\\s*\\d{1,3}\\s*(?<unit>yas|ay)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success)
			{
				match = Regex.Match(normalized, "(?<n>\\d{1,3})\\s*(?:\\+\\s*)?(?<unit>yas|ay)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			if (!match.Success)
			{
				return false;
			}
			int number;
			if (!int.TryParse(match.Groups["n"].Value, out number))
			{
				return false;
			}
			months = string.Equals(match.Groups["unit"].Value, "yas", StringComparison.OrdinalIgnoreCase) ? number * 12 : number;
			return true;
		}

		/// <summary>
		/// Changes selections in place in two stages. First, the first attribute that
		/// IsNumericAgeAttribute accepts is set from the age in the text. Then the first age-group
		/// attribute is set from that age. If the text had none, the already selected age value is
		/// used instead. A log line is written only when a stored selection actually changes.
		/// </summary>
		private void ApplyDeterministicAgeSelection(Trendyol_urun_bazli_eslestirmecs.ProductRecord product, List<Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute> categoryAttributes, List<Trendyol_urun_bazli_eslestirmecs.AttributeSelection> selections)
		{
			int? explicitMonths = TryExtractExplicitMinimumAgeMonths(product);
			if (selections == null || categoryAttributes == null)
			{
				return;
			}
			Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute ageAttribute = categoryAttributes.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute x) => IsNumericAgeAttribute(x.AttributeName));
			if (ageAttribute != null && explicitMonths.HasValue)
			{
				Trendyol_urun_bazli_eslestirmecs.AttributeSelection ageSelection = TryResolveAgeAttributeDirectly(product, ageAttribute);
				if (ageSelection != null)
				{
					Trendyol_urun_bazli_eslestirmecs.AttributeSelection existingAge = selections.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.AttributeSelection x) => x.AttributeId == ageAttribute.AttributeId);
					// The new selection always replaces the old one. This comparison only decides
					// whether the change is logged, using the value id or the custom text compared
					// case-insensitively.
					bool ageChanged = existingAge == null || existingAge.ValueId != ageSelection.ValueId || !string.Equals(existingAge.CustomValue, ageSelection.CustomValue, StringComparison.OrdinalIgnoreCase);
					AddOrReplaceAttributeSelection(selections, ageSelection);
					if (ageChanged)
					{
						AppendLog("[KAYNAK YAŞ] " + product.UrunKodu + " / " + ageAttribute.AttributeName + " = " + FirstNonEmpty(new string[] { ageSelection.ValueName, ageSelection.CustomValue }));
					}
				}
			}
			// Falls back to the existing age selection, which may have come from an earlier step,
			// so the age group can still be set when the text gave no age.
			int? ageMonths = explicitMonths;
			if (!ageMonths.HasValue && ageAttribute != null)
			{
				Trendyol_urun_bazli_eslestirmecs.AttributeSelection currentAge = selections.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.AttributeSelection x) => x.AttributeId == ageAttribute.AttributeId);
				int parsedMonths;
				if (currentAge != null && TryParseAgeValueMinimumMonths(FirstNonEmpty(new string[] { currentAge.ValueName, currentAge.CustomValue }), out parsedMonths))
				{
					ageMonths = parsedMonths;
				}
			}
			Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute ageGroupAttribute = categoryAttributes.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute x) => IsAgeGroupAttributeName(x.AttributeName));
			if (ageGroupAttribute != null && ageMonths.HasValue)
			{
				// Mapping the month count to an age-group value is left to
				// TryResolveAgeGroupAttributeForMonths. A null result leaves selections unchanged.
				Trendyol_urun_bazli_eslestirmecs.AttributeSelection groupSelection = TryResolveAgeGroupAttributeForMonths(ageMonths.Value, ageGroupAttribute);
				if (groupSelection != null)
				{
					Trendyol_urun_bazli_eslestirmecs.AttributeSelection existingGroup = selections.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.AttributeSelection x) => x.AttributeId == ageGroupAttribute.AttributeId);
					bool groupChanged = existingGroup == null || existingGroup.ValueId != groupSelection.ValueId || !string.Equals(existingGroup.CustomValue, groupSelection.CustomValue, StringComparison.OrdinalIgnoreCase);
					AddOrReplaceAttributeSelection(selections, groupSelection);
					if (groupChanged)
					{
						AppendLog("[KAYNAK YAŞ GRUBU] " + product.UrunKodu + " / " + ageGroupAttribute.AttributeName + " = " + FirstNonEmpty(new string[] { groupSelection.ValueName, groupSelection.CustomValue }));
					}
				}
			}
		}

		/// <summary>
		/// The checks run in order, so a name containing both "beden" and "uzunluk" returns Beden.
		/// "en" and "boy" must match the whole name, while the other words only need to appear
		/// somewhere in it. Unknown names give an empty string.
		/// </summary>
		private string GetLikelyProductValueForAttribute(Trendyol_urun_bazli_eslestirmecs.ProductRecord product, string attributeName)
		{
			string name = NormalizeText(attributeName);
			if (name == "renk" || name == "color" || name == "urun rengi")
			{
				return product.Renk;
			}
			if (name.Contains("beden") || name.Contains("numara"))
			{
				return product.Beden;
			}
			if (name == "en" || name.Contains("genislik") || name.Contains("genişlik"))
			{
				return product.En;
			}
			if (name == "boy" || name.Contains("uzunluk"))
			{
				return product.Boy;
			}
			if (name.Contains("yukseklik") || name.Contains("yükseklik"))
			{
				return product.Yukseklik;
			}
			return string.Empty;
		}

		/// <summary>
		/// This is a broad substring test, so it also accepts colour-temperature names such as
		/// "renk sicakligi", which IsColorTemperatureAttributeName picks out separately.
		/// </summary>
		private static bool IsColorAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name.Contains("renk") || name.Contains("color");
		}

		private static bool IsColorTemperatureAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name.Contains("renk sicakligi") || name.Contains("isik rengi") || name.Contains("color temperature");
		}

		/// <summary>
		/// Requires an exact name match, so "web renk" or "renk sicakligi" are not treated as the
		/// main colour.
		/// </summary>
		private static bool IsPrimaryColorAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name == "renk" || name == "urun rengi" || name == "color" || name == "product color";
		}

		/// <summary>
		/// Returns true either for an explicit multicolour phrase or for a count of colours such as
		/// "3 renkli" or "iki farkli renk". The non-alphanumeric boundaries stop these phrases from
		/// matching inside longer words.
		/// </summary>
		private static bool ProductClearlyHasMultipleColors(Trendyol_urun_bazli_eslestirmecs.ProductRecord product)
		{
			if (product == null)
			{
				return false;
			}
			string sourceText = NormalizeText(CleanAiText((product.Renk ?? string.Empty) + " " + (product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty), 12000));
			if (string.IsNullOrWhiteSpace(sourceText))
			{
				return false;
			}
			if (Regex.IsMatch(sourceText, "(^|[^a-z0-9])(?:cok\\s+renkli|multicolor|multi\\s+color|karisik\\s+renk(?:li)?|farkli\\s+renk(?:ler)?|degisik\\s+renk(?:ler)?)([^a-z0-9]|$)", RegexOptions.CultureInvariant))
			{
				return true;
			}
			return Regex.IsMatch(sourceText, "(^|[^a-z0-9])(?:\\d+|iki|uc|dort|bes|alti|yedi|sekiz|dokuz|on)\\s*(?:farkli\\s+|degisik\\s+)?renk(?:li|ler)?([^a-z0-9]|$)", RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// Attribute kinds that may be decided from a picture alone: colour, gender, package
		/// contents, pattern and shape.
		/// </summary>
		private static bool IsSafeImageOnlyAttribute(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return IsColorAttributeName(attributeName) || IsGenderAttributeName(attributeName) || IsPackageContentsAttributeName(attributeName) || name.Contains("desen") || name.Contains("pattern") || name == "sekil" || name.Contains("sekli");
		}

		private static bool IsImageEvidenceSource(string evidenceSource)
		{
			string source = NormalizeText(evidenceSource);
			return source == "image" || source == "image text" || source == "image_text" || source == "image visual" || source == "image_visual";
		}

		/// <summary>
		/// Only OCR-style "image text" evidence can support an origin claim, never purely visual
		/// evidence.
		/// </summary>
		private static bool HasExplicitOriginImageTextEvidence(string evidenceSource, string evidence, string extractedCountryCode)
		{
			string source = NormalizeText(evidenceSource);
			return (source == "image text" || source == "image_text") && HasExplicitOriginEvidence(evidenceSource, evidence, extractedCountryCode);
		}

		/// <summary>
		/// Requires a non-empty country code, a text-like evidence source, and one of three
		/// explicit phrasings. Examples are "made in turkey", "mensei: turkiye" and "turkiye'de
		/// uretilmistir".
		/// </summary>
		private static bool HasExplicitOriginEvidence(string evidenceSource, string evidence, string extractedCountryCode)
		{
			if (string.IsNullOrWhiteSpace(NormalizeCountryCode(extractedCountryCode)))
			{
				return false;
			}
			string source = NormalizeText(evidenceSource);
			if (!(source == "text" || source == "source field" || source == "source_field" || source == "image text" || source == "image_text"))
			{
				return false;
			}
			return Regex.IsMatch(NormalizeText(CleanAiText(evidence, 500)), "(^|[^a-z0-9])(?:(?:made|manufactured|produced)\\s+in\\s+[a-z]{2,}(?:\\s+[a-z]{2,}){0,4}|(?:country\\s+of\\s+origin|origin|mensei|uretim\\s+(?:yeri|ulkesi))\\s*[:\\-]\\s*[a-z]{2,}(?:\\s+[a-z]{2,}){0,4}|[a-z]{2,}(?:'|’)?(?:da|de)\\s+uretil(?:mistir|mis|mektedir|di)?)([^a-z0-9]|$)", RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// Non-image sources always return false here. Origin is the only other attribute allowed,
		/// and only with explicit printed origin text.
		/// </summary>
		private static bool IsSafeImageEvidenceForAttribute(string attributeName, string evidenceSource, string evidence, string extractedValue)
		{
			if (!IsImageEvidenceSource(evidenceSource))
			{
				return false;
			}
			if (IsSafeImageOnlyAttribute(attributeName))
			{
				return true;
			}
			return IsOriginAttributeName(attributeName) && HasExplicitOriginImageTextEvidence(evidenceSource, evidence, extractedValue);
		}

		/// <summary>
		/// The claim is supported when the evidence or the value appears as a substring of the
		/// combined product fields. Strings shorter than four characters never count, so a value
		/// like "XL" alone cannot support a claim.
		/// </summary>
		private static bool ProductTextSupportsClaim(Trendyol_urun_bazli_eslestirmecs.ProductRecord product, string evidence, string extractedValue)
		{
			if (product == null)
			{
				return false;
			}
			string sourceText = NormalizeText(CleanAiText((product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty) + " " + (product.KategoriYolu ?? string.Empty) + " " + (product.Renk ?? string.Empty) + " " + (product.Beden ?? string.Empty) + " " + (product.WebEvidence ?? string.Empty), 30000));
			if (sourceText.Length == 0)
			{
				return false;
			}
			string normalizedEvidence = NormalizeText(evidence);
			if (normalizedEvidence.Length >= 4 && sourceText.Contains(normalizedEvidence))
			{
				return true;
			}
			string normalizedValue = NormalizeText(extractedValue);
			return normalizedValue.Length >= 4 && sourceText.Contains(normalizedValue);
		}

		/// <summary>
		/// Returns true when the full attribute name appears in the title or description. Otherwise
		/// every significant word of the name must appear. For a normalized name "parca sayisi",
		/// "sayisi" is generic, so only "parca" must be present.
		/// </summary>
		private static bool ProductTextExplicitlyLabelsAttribute(Trendyol_urun_bazli_eslestirmecs.ProductRecord product, string attributeName)
		{
			if (product == null)
			{
				return false;
			}
			string source = NormalizeText(CleanAiText((product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty), 16000));
			string name = NormalizeText(attributeName);
			if (source.Length == 0 || name.Length == 0)
			{
				return false;
			}
			if (source.Contains(name))
			{
				return true;
			}
			// Filler words that are too common in attribute names to count as evidence on their
			// own.
			HashSet<string> generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sayisi", "degeri", "bilgisi", "ozelligi", "tipi", "turu", "urun" };
			string[] significantWords = name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where((string x) => x.Length >= 4 && !generic.Contains(x)).ToArray();
			return significantWords.Length != 0 && significantWords.All((string x) => source.Contains(x));
		}

		private static bool IsPublicationLanguageAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name.Contains("basim dili") || name.Contains("yayin dili") || name.Contains("kitap dili") || name.Contains("eser dili");
		}

		private static bool IsAnyLanguageAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			// Matches a bare "dil", any name ending in " dili", and the publication-language
			// names.
			return name == "dil" || name.EndsWith(" dili") || IsPublicationLanguageAttributeName(attributeName);
		}

		private static bool IsGenderAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name == "cinsiyet" || name.Contains("cinsiyet") || name == "gender" || name.EndsWith(" gender");
		}

		/// <summary>
		/// Both a battery word and an inclusion phrase are required, so this is told apart from
		/// IsBatteryPoweredAttributeName.
		/// </summary>
		private static bool IsBatteriesIncludedAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			if (!(name.Contains("pil") || name.Contains("batarya") || name.Contains("battery")))
			{
				return false;
			}
			return name.Contains("kutuya dahil") || name.Contains("piller dahil") || name.Contains("pil dahil") || name.Contains("dahil mi") || name.Contains("included");
		}

		private static bool IsBatteryPoweredAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return (name.Contains("pil") || name.Contains("batarya") || name.Contains("battery")) && (name.Contains("calisir") || name.Contains("powered"));
		}

		private static bool IsPackageContentsAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name == "paket icerigi" || name.Contains("paket icerigi") || name == "package contents" || name.Contains("package content");
		}

		/// <summary>
		/// Returns the Turkish instruction for the first matching kind, in the order shown. For
		/// example, a name that counts both as batteries-included and battery-powered gets the
		/// batteries-included rule. Attributes with no rule get an empty string.
		/// </summary>
		private static string GetRequiredBusinessRulePrompt(string attributeName)
		{
			if (IsPrimaryColorAttributeName(attributeName))
			{
				return "Önce açık kaynak/metin rengini, sonra görseli kullan. Ürün birden çok renk içeriyorsa Çok Renkli/Multicolor/Karışık karşılığını seç. Tek renk görünüyorsa candidateValues içinden o rengi seç. Görsel de belirsizse Belirtilmemiş; o yoksa Diğer seç. Işık rengi ürünün rengi değildir: '6500K Beyaz Işık' veya 'Gün Işığı' ifadelerini bu alana yazma; ürünün rengi gövde/kasa rengidir ('Siyah Kasa' -> Siyah).";
			}
			if (IsGenderAttributeName(attributeName))
			{
				return "Önce açık metin/kaynak kanıtı, sonra görsel çıkarımı kullan. Unisex sunuluyorsa belirsizlikte Unisex seç. Unisex yoksa ürün bilgileri ve görsele göre candidateValues içinden en olası değeri seç; hiçbiri savunulamıyorsa Belirtilmemiş sunuluyorsa onu seç.";
			}
			if (IsBatteriesIncludedAttributeName(attributeName))
			{
				return "Açık kanıt yoksa Dahil Değildir; o yoksa Belirtilmemiş seç.";
			}
			if (IsBatteryPoweredAttributeName(attributeName))
			{
				return "Açık kanıt yoksa Belirtilmemiş; o yoksa Hayır seç.";
			}
			if (IsPackageContentsAttributeName(attributeName))
			{
				return "Açık kanıt yoksa Belirtilmemiş; o yoksa Diğer; o da yoksa sayısal olarak en düşük paket değerini seç.";
			}
			if (IsAnyLanguageAttributeName(attributeName))
			{
				return "Açıkça başka bir dil yazmıyorsa Türkçe/TR seç.";
			}
			return string.Empty;
		}

		/// <summary>
		/// Checks the raw title for any Turkish-specific letter. A Turkish title written only in
		/// ASCII letters returns false.
		/// </summary>
		private static bool ProductTitleClearlyTurkish(Trendyol_urun_bazli_eslestirmecs.ProductRecord product)
		{
			if (product == null || string.IsNullOrWhiteSpace(product.UrunAdi))
			{
				return false;
			}
			return Regex.IsMatch(product.UrunAdi, "[çÇğĞıİöÖşŞüÜ]", RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// Alias order sets the priority: each alias is searched across all values before the next
		/// alias is tried, and the first hit is returned.
		/// </summary>
		private static Trendyol_urun_bazli_eslestirmecs.TyAttributeValue FindEnumValueByAliases(List<Trendyol_urun_bazli_eslestirmecs.TyAttributeValue> values, params string[] aliases)
		{
			if (values == null || aliases == null)
			{
				return null;
			}
			foreach (string alias in aliases)
			{
				string wanted = NormalizeText(alias);
				Trendyol_urun_bazli_eslestirmecs.TyAttributeValue found = values.FirstOrDefault((Trendyol_urun_bazli_eslestirmecs.TyAttributeValue x) => x != null && NormalizeText(x.Value) == wanted);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// True only when the enum offers both a set option and a single option, found through the
		/// alias lists.
		/// </summary>
		private static bool HasSetSingleChoice(Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute attr)
		{
			if (attr == null || attr.Values == null || attr.Values.Count == 0)
			{
				return false;
			}
			return FindEnumValueByAliases(attr.Values, "Setli", "Set") != null && FindEnumValueByAliases(attr.Values, "Tekli", "Tek", "1'li", "1 li") != null;
		}

		private static bool ProductTextExplicitlyIndicatesSet(Trendyol_urun_bazli_eslestirmecs.ProductRecord product)
		{
			if (product == null)
			{
				return false;
			}
			string sourceText = NormalizeText(CleanAiText((product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty), 6000));
			if (sourceText.Length == 0)
			{
				return false;
			}
			// Matches the words "set" or "takim", or a number followed by a count word, such as
			// "2li", "5 adet" or "3 parca".
			return Regex.IsMatch(sourceText, "(^|[^a-z0-9])(set|takim)([^a-z0-9]|$)", RegexOptions.CultureInvariant) || Regex.IsMatch(sourceText, "(^|[^0-9])\\d+\\s*(li|lik|adet|parca|kitap)([^a-z0-9]|$)", RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// Identity and language attributes are always strict. Set/single choices are strict unless
		/// they are package-contents attributes. Every other attribute is left to
		/// RequiresExplicitOptionalEvidence.
		/// </summary>
		private static bool RequiresStrictTextualAttributeEvidence(Trendyol_urun_bazli_eslestirmecs.TyCategoryAttribute attr)
		{
			if (attr == null)
			{
				return false;
			}
			if (!IsIdentityAttributeName(attr.AttributeName) && !IsAnyLanguageAttributeName(attr.AttributeName))
			{
				if (!HasSetSingleChoice(attr) || IsPackageContentsAttributeName(attr.AttributeName))
				{
					return RequiresExplicitOptionalEvidence(attr.AttributeName);
				}
			}
			return true;
		}

		/// <summary>
		/// Same as IsPrimaryColorAttributeName except that "product color" is not accepted.
		/// </summary>
		private static bool IsMainColorAttributeName(string attributeName)
		{
			string name = NormalizeText(attributeName);
			return name == "renk" || name == "color" || name == "urun rengi";
		}

		private static bool IsWebColorAttributeName(string attributeName)
		{
			// Underscores and hyphens become spaces and runs of whitespace are collapsed, so
			// "Web_Color" and "web-renk" reach the comparison as "web color" and "web renk".
			string name = NormalizeText(attributeName).Replace("_", " ").Replace("-", " ");
			name = Regex.Replace(name, "\\s+", " ").Trim();
			return name == "web color" || name == "web renk" || name == "web rengi";
		}
	}

}
