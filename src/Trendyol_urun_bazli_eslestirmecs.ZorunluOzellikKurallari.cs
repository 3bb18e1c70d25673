/*
 * Holds helper logic for matching a store product to marketplace categories and attribute values,
 * judged from the product's own name and description. The source category path counts only when
 * its words show up in the product text. The category candidate list can be reordered so
 * categories named in the title come first. Measurement, color, age group and sibling-color values
 * are read from the text or from selections already made, to choose enum values. Product-level
 * variant attributes are copied into empty variant slots. Rules for required attributes live in a
 * SQLite table: SeedRequiredAttributeRules adds missing defaults over an open connection, and
 * LoadRequiredAttributeRules reads active rows once into a static cache that
 * FindRequiredAttributeRule and GetConfiguredAttributeRuleText use.
 */
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System.ClientModel;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// How many description characters count as evidence in the trust check, and how far the
        /// source path is cut in the trust log line.
        /// </summary>
        private const int SourceCategoryEvidenceDescriptionLength = 300;
        /// <summary>
        /// Static, so every form instance shares it; null means not loaded yet.
        /// LoadRequiredAttributeRules fills it once and returns it after that.
        /// </summary>
        private static List<RequiredAttributeRule> _requiredRuleCache;

        private const int AiProductTurnMaximumQueueWaitSeconds = 600;

        /// <summary>
        /// Seçilmiş kaynak kategori yolu ürünle örtüşüyor mu?
        /// Örtüşme: ürün adının ya da açıklamasının başı, kaynak yolun sözcüklerinden birini
        /// içeriyor mu. Anlamsız/genel yollar ve bilgi taşıyan sözcüğü olmayan yollar güvenilir sayılmaz.
        /// </summary>
        private static bool IsSourceCategoryTrustworthyForProduct(ProductRecord product)
        {
            // A null product has no text to give evidence, so it is never trusted.
            if (product == null) return false;
            // Önce anlam kontrolü (genel yolu reddet), sonra örtüşme kanıtı ara.
            if (!IsUsefulSourceCategoryAnchor(product.KategoriYolu)) return false; // anlamsız/genel yol güvenilir değil

            // The tokens are distinct normalized words of the path, at least four characters long,
            // with stop words removed, so short or generic words like connectors never count as
            // evidence.
            string[] sourceTokens = TokenizeSourceCategoryPath(product.KategoriYolu);
            // Geçerli bir sözcük yoksa örtüşme kanıt sayılmaz.
            if (sourceTokens.Length == 0) return false;

            // The text is padded with a space at each end so the " token " search below also
            // matches a token at the very start or end.
            string normalized = " " + NormalizeCategoryEvidenceText(
                CleanAiText(product.UrunAdi, 500) + " " +
                CleanAiText(product.Aciklama, SourceCategoryEvidenceDescriptionLength)) + " ";
            // Nothing is left after cleaning (empty name and description), so no token can match.
            if (normalized.Trim().Length == 0) return false;

            foreach (string t in sourceTokens)
            {
                // The exact whole-word match is tried first, since it is cheap and covers most
                // cases.
                if (normalized.IndexOf(" " + t + " ", StringComparison.Ordinal) >= 0) return true;
                // Ek almış biçimleri de kapsa: kaynak tokeni ürün metninde bir kelimenin başıysa
                // ve ardından en fazla 4 harf geliyorsa da eşleşir. Boşluk sınırları kelime
                // ortasındaki alakasız eşleşmeleri dışarıda bırakır.
                if (t.Length >= 5 && Regex.IsMatch(normalized,
                    @"\s" + Regex.Escape(t) + @"[a-z]{0,4}\s", RegexOptions.CultureInvariant))
                    return true;
            }
            // No token matched whole or with a short suffix, so the path is treated as unrelated
            // to this product.
            return false;
        }

        /// <summary>
        /// Splits a category path into evidence tokens. An empty or blank path gives an empty
        /// array, which the trust check treats as not trustworthy.
        /// </summary>
        private static string[] TokenizeSourceCategoryPath(string sourceCategory)
        {
            // The path is cut to 600 characters before normalizing, so very long paths give a
            // bounded token set.
            string normalized = NormalizeCategoryEvidenceText(CleanAiText(sourceCategory, 600));
            if (normalized.Length == 0) return new string[0];
            return normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                             .Where(x => x.Length >= 4 && !_sourceCategoryStopWords.Contains(x))
                             .Distinct(StringComparer.Ordinal)
                             .ToArray();
        }

        /// <summary>
        /// Writes one log line saying whether the source path was trusted and what that means for
        /// embedding text, the lexical channel and scoring.
        /// </summary>
        private void LogSourceCategoryTrust(ProductRecord product, bool trusted)
        {
            if (product == null) return;
            // Products with no source path are not logged, since there was nothing to trust or
            // reject.
            if (string.IsNullOrWhiteSpace(product.KategoriYolu)) return;
            AppendLog("[KAYNAK KATEGORİ GÜVENİ] " + product.UrunKodu + " / "
                + (trusted ? "GÜVENİLİR" : "GÜVENİLMEZ") + " / kaynak="
                + TruncateDetailedLogText(product.KategoriYolu, SourceCategoryEvidenceDescriptionLength)
                + (trusted
                    ? " / ürün metniyle örtüşüyor; embedding metnine ve sözcüksel kanala girer."
                    : " / ürün adı/açıklama başıyla örtüşmüyor; embedding metninden ve sözcüksel kanaldan çıkarıldı. "
                      + "Aday skoruna katkısı (en fazla 0.03) korunur: doğru fakat genel kaynak kategoriler cezalandırılmasın."));
        }

        /// <summary>
        /// Işık kökenli renk ifadelerini ve renk sıcaklığı değerlerini (ör. "5400 K Gün Işığı",
        /// "3200K Sıcak Beyaz") boşlukla maskeler; böylece bunlar gövde rengi olarak tanınmaz.
        /// </summary>
        private static string MaskLightColorMentions(string normalizedText)
        {
            // Blank input returns an empty string, never null, so callers can run regexes on the
            // result directly.
            if (string.IsNullOrWhiteSpace(normalizedText)) return string.Empty;
            // Each match becomes spaces of the same length, so the text keeps its length and the
            // color-temperature pass runs on a string whose positions are unchanged.
            string s = _lightColorMentionPattern.Replace(normalizedText, m => new string(' ', m.Length));
            s = _colorTemperatureValuePattern.Replace(s, m => new string(' ', m.Length));
            // The padding from masking is collapsed to single spaces and trimmed, so later
            // word-boundary color searches see normal spacing.
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Ürün metninden teknik-etiketli gövde rengi: "Renk : Beyaz" gibi alan etiketini taşıyan
        /// satırlardaki renk. Önce ürün adı, sonra açıklama taranır; yakalanan değer renk
        /// sözlüğünde tanınan bir renkse döner.
        /// </summary>
        private static string ExtractBodyColorFromProductText(ProductRecord product)
        {
            // No product gives an empty string instead of null, matching the "no color found"
            // result at the end.
            if (product == null) return string.Empty;
            // The order matters: the title is searched before the description, and the first known
            // color found wins.
            string[] sources = new[]
            {
                NormalizeText(CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength)),
                NormalizeText(CleanAiText(product.Aciklama, 4000))
            };
            foreach (string source in sources)
            {
                if (string.IsNullOrWhiteSpace(source)) continue;
                // In each source, colors written after the label ("Renk : Beyaz") are tried before
                // colors written before it.
                foreach (Match m in _bodyColorAfterLabelPattern.Matches(source))
                {
                    // The captured text can hold extra words, so only a color the color dictionary
                    // recognizes is accepted; otherwise the next match is tried.
                    string color = ExtractKnownColor(m.Groups["color"].Value);
                    if (!string.IsNullOrWhiteSpace(color)) return color;
                }
                foreach (Match m in _bodyColorBeforeLabelPattern.Matches(source))
                {
                    string color = ExtractKnownColor(m.Groups["color"].Value);
                    if (!string.IsNullOrWhiteSpace(color)) return color;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Ürün adı doğrudan bir kategorinin dal adını (en az 5 karakter) içeriyorsa o kategori
        /// aday listesinin başına alınır. Listede olmayan böyle bir kategori, yolundan yeni bir
        /// aday olarak eklenir; kalan adaylar eski sıralarıyla arkadan gelir.
        /// </summary>
        private static List<CategoryCandidate> PromoteTitleNamedCategories(
            ProductRecord product,
            List<CategoryCandidate> ordered,
            Dictionary<long, string> categoryPaths)
        {
            // Without candidates there is nothing to reorder, and the same list object is returned
            // unchanged.
            if (product == null || ordered == null || ordered.Count == 0) return ordered;
            if (categoryPaths == null || categoryPaths.Count == 0) return ordered;
            // The title is normalized the same way as each branch name, so the phrase check
            // compares like with like.
            string title = NormalizeCategoryEvidenceText(CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength));
            if (title.Length == 0) return ordered;

            List<long> promoted = new List<long>();
            // Promotion follows the dictionary's enumeration order, not candidate score, so when
            // several branch names appear in the title their order depends on categoryPaths.
            foreach (KeyValuePair<long, string> kv in categoryPaths)
            {
                string leaf = NormalizeCategoryEvidenceText(GetCategoryListName(kv.Value));
                // Branch names shorter than five characters are skipped, since short names turn up
                // by chance inside titles too easily.
                if (leaf.Length >= 5 && ContainsCategoryEvidencePhrase(title, leaf))
                    promoted.Add(kv.Key);
            }
            if (promoted.Count == 0) return ordered;

            // Candidates are indexed by id; with duplicate ids the last one in the list is kept
            // for promotion.
            var byId = new Dictionary<long, CategoryCandidate>();
            foreach (CategoryCandidate c in ordered) byId[c.CategoryId] = c;
            var result = new List<CategoryCandidate>();
            var taken = new HashSet<long>();
            foreach (long id in promoted)
            {
                // The taken set stops a category from being added twice and later marks it to be
                // skipped in the remaining-candidates pass.
                if (!taken.Add(id)) continue;
                CategoryCandidate c;
                if (byId.TryGetValue(id, out c)) result.Add(c);
                else
                {
                    string path;
                    if (categoryPaths.TryGetValue(id, out path))
                        result.Add(new CategoryCandidate { CategoryId = id, FullPath = path, Score = 0, ProductScore = 0, SourceCategoryScore = 0 });
                }
            }
            // Non-promoted candidates follow in their original relative order.
            foreach (CategoryCandidate c in ordered)
                if (!taken.Contains(c.CategoryId)) result.Add(c);
            return result;
        }

        /// <summary>
        /// Ürün düzeyinde dolmuş varyant-taşıyıcı alanları, bu alanı taşımayan varyant satırlarının
        /// boş slotlarına yazar.
        /// </summary>
        private void FillEmptyVariantSlotsWithCommonAttributes(ProductRecord product, List<TyCategoryAttribute> attributes, List<AttributeSelection> productSelections, List<VariantMatchRow> rows)
        {
            // product is only used for logging below, after at least one slot was filled.
            if (attributes == null || productSelections == null || rows == null) return;
            if (rows.Count == 0) return;
            // Ürün düzeyinde dolmuş "ortak" varyant-taşıyıcı alanları (ör. Yaş Grubu = Yetişkin)
            // o alanın değeri NULL olan bütün varyant satırlarına da yazılır.
            var commonSelections = new List<AttributeSelection>();
            foreach (TyCategoryAttribute attr in attributes)
            {
                if (attr == null) continue;
                // Only slicer or varianter attributes are copied, since only those go into variant
                // slots.
                if (!attr.Slicer && !attr.Varianter) continue;
                // The first selection for the attribute with an enum id or a custom text counts;
                // empty selections are ignored.
                AttributeSelection sel = productSelections.FirstOrDefault(x => x.AttributeId == attr.AttributeId && (x.ValueId.HasValue || !string.IsNullOrWhiteSpace(x.CustomValue)));
                if (sel != null) commonSelections.Add(sel);
            }
            if (commonSelections.Count == 0) return;

            int totalFilled = 0;
            foreach (VariantMatchRow row in rows)
            {
                if (row == null) continue;
                // Slotlar sırayla dolar: önce Slot1, sonra Slot2.
                foreach (AttributeSelection common in commonSelections)
                {
                    // A row that already holds this attribute in either slot keeps its own value,
                    // so per-variant values are never overwritten.
                    if (row.Slot1 != null && row.Slot1.AttributeId == common.AttributeId) continue;
                    if (row.Slot2 != null && row.Slot2.AttributeId == common.AttributeId) continue;
                    // Example: a row with Slot1 = Color and Slot2 = null, plus common Age Group,
                    // gets Age Group in Slot2; a second common attribute then finds both slots
                    // full.
                    if (row.Slot1 == null) { row.Slot1 = common; totalFilled++; continue; }
                    if (row.Slot2 == null) { row.Slot2 = common; totalFilled++; continue; }
                    // İki slot da dolu; bu satır için iş kalmadı, bir sonraki satıra geçilir.
                    break;
                }
            }
            // A log line is written only when at least one slot was actually filled.
            if (totalFilled > 0)
            {
                AppendLog("[VARYANT ORTAK ALAN] " + product.UrunKodu + " / kaynakta sütunu olmayan "
                    + string.Join(", ", commonSelections.Select(x => x.AttributeName + " = " + FirstNonEmpty(new[] { x.ValueName, x.CustomValue })))
                    + " değeri " + totalFilled.ToString(System.Globalization.CultureInfo.InvariantCulture) + " varyant satırına yazıldı.");
            }
        }

        /// <summary>
        /// Decides whether the source variant values mostly belong to this attribute's value list,
        /// that is whether the source variants already carry this attribute.
        /// </summary>
        private static bool IsAttributeCoveredBySourceVariants(TyCategoryAttribute attr, List<ProductVariantSource> variants)
        {
            if (attr == null || attr.Values == null || attr.Values.Count == 0) return false;
            if (variants == null || variants.Count == 0) return false;
            // Enum values and source values both go through NormalizeVariantMemoryKey and are
            // compared ordinally, so matching follows that key form, not the raw text.
            var enumValues = new HashSet<string>(StringComparer.Ordinal);
            foreach (TyAttributeValue v in attr.Values)
            {
                if (v == null || string.IsNullOrWhiteSpace(v.Value)) continue;
                enumValues.Add(NormalizeVariantMemoryKey(v.Value));
            }
            if (enumValues.Count == 0) return false;
            var sourceValues = new List<string>();
            // Both value columns of every variant are pooled, and duplicates are removed so a
            // value repeated across many variants counts once.
            foreach (ProductVariantSource variant in variants)
            {
                if (variant == null) continue;
                foreach (string slotValue in new[] { variant.Value1, variant.Value2 })
                {
                    if (string.IsNullOrWhiteSpace(slotValue)) continue;
                    string key = NormalizeVariantMemoryKey(slotValue);
                    if (key.Length > 0 && !sourceValues.Contains(key, StringComparer.Ordinal)) sourceValues.Add(key);
                }
            }
            if (sourceValues.Count == 0) return false;
            // Kaynak değerlerin yarısından fazlası bu alanın değer listesinde bulunmalı; bir iki
            // tesadüfi çakışma alanı kapsanmış saydırmaz.
            int hits = sourceValues.Count(x => enumValues.Contains(x));
            // A strict majority is needed: with 3 distinct source values, 2 hits gives 4 > 3
            // (covered) and 1 hit gives 2 > 3 (not covered).
            return hits * 2 > sourceValues.Count;
        }

        /// <summary>
        /// Metindeki ilk sayı+birim çiftini standart birime çevirerek okur: uzunluk -> cm, kütle -> gr,
        /// hacim -> ml, güç -> w, gerilim -> v, süre -> ay. Tanınmayan ya da olmayan birimde ham sayı
        /// "sayi" ailesiyle döner.
        /// </summary>
        private static bool TryReadQuantityWithUnit(string text, out double normalized, out string unitFamily)
        {
            // The out values are set first, so on a false return they are 0 and an empty family.
            normalized = 0;
            unitFamily = string.Empty;
            string normalizedText = NormalizeText(text);
            // Only the first number in the text is read; a comma decimal like "2,5" is accepted
            // and turned into "2.5" before parsing.
            Match m = Regex.Match(normalizedText, @"(\d+(?:[.,]\d+)?)\s*([a-z\""']*)", RegexOptions.CultureInvariant);
            if (!m.Success) return false;
            double raw;
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out raw)) return false;
            string unit = m.Groups[2].Value;
            if (unit.Length == 0)
            {
                // Sayının hemen ardından birim gelmediyse, kalan metnin başındaki kelimeyi birim say.
                Match next = Regex.Match(normalizedText.Substring(m.Index + m.Length), @"^\s*([a-z]+)", RegexOptions.CultureInvariant);
                if (next.Success) unit = next.Groups[1].Value;
            }
            // Worked examples: "2,5 kg" gives 2500 in agirlik, "15 mm" gives 1.5 in uzunluk, "2
            // yil" gives 24 in sure, "45 gun" gives 1.5 in sure.
            switch (unit)
            {
                case "mm": normalized = raw / 10.0; unitFamily = "uzunluk"; return true;
                case "cm": case "santim": normalized = raw; unitFamily = "uzunluk"; return true;
                case "metre": case "m": normalized = raw * 100.0; unitFamily = "uzunluk"; return true;
                // An inch mark captured directly after the number is treated the same as the
                // written inch forms.
                case "in": case "inc": case "inch": case "\"": normalized = raw * 2.54; unitFamily = "uzunluk"; return true;
                case "gr": case "gram": normalized = raw; unitFamily = "agirlik"; return true;
                case "kg": normalized = raw * 1000.0; unitFamily = "agirlik"; return true;
                case "ml": normalized = raw; unitFamily = "hacim"; return true;
                case "lt": case "litre": case "l": normalized = raw * 1000.0; unitFamily = "hacim"; return true;
                case "watt": case "w": normalized = raw; unitFamily = "guc"; return true;
                case "volt": case "v": normalized = raw; unitFamily = "gerilim"; return true;
                case "ay": normalized = raw; unitFamily = "sure"; return true;
                case "yillik": case "yil": normalized = raw * 12.0; unitFamily = "sure"; return true;
                case "gun": normalized = raw / 30.0; unitFamily = "sure"; return true;
                default:
                    // Tanınmayan birim: ham sayı "sayi" ailesinde döner; çağıran bu aileyi
                    // ölçü eşleştirmesinde kullanmaz (ör. "6500 K" bir ekran ölçüsüne eşlenmesin).
                    normalized = raw;
                    unitFamily = "sayi";
                    return true;
            }
        }

        /// <summary>
        /// Picks the enum value whose quantity is nearest to a quantity in the product text, in the
        /// same unit family, within 8 percent.
        /// </summary>
        private TyAttributeValue TryMatchMeasurementFromProductText(ProductRecord product, TyCategoryAttribute attr)
        {
            if (product == null || attr == null || attr.Values == null || attr.Values.Count == 0) return null;
            // Enum values are grouped by unit family, so a text quantity is only compared with
            // values of the same kind (lengths with lengths, weights with weights).
            var byUnitFamily = new Dictionary<string, List<KeyValuePair<TyAttributeValue, double>>>(StringComparer.Ordinal);
            foreach (TyAttributeValue v in attr.Values)
            {
                if (v == null || string.IsNullOrWhiteSpace(v.Value)) continue;
                double qty;
                string family;
                // Values with no number at all are dropped; values with an unknown unit land in
                // the "sayi" group, which the text loop never looks up.
                if (!TryReadQuantityWithUnit(v.Value, out qty, out family)) continue;
                List<KeyValuePair<TyAttributeValue, double>> list;
                if (!byUnitFamily.TryGetValue(family, out list))
                {
                    list = new List<KeyValuePair<TyAttributeValue, double>>();
                    byUnitFamily[family] = list;
                }
                list.Add(new KeyValuePair<TyAttributeValue, double>(v, qty));
            }
            if (byUnitFamily.Count == 0) return null;
            // The description is cut to 1500 characters and joined after the title, so quantities
            // in the title are met first.
            string text = NormalizeText(CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength) + " " + CleanAiText(product.Aciklama, 1500));
            if (text.Length == 0) return null;

            TyAttributeValue best = null;
            double bestRatio = double.MaxValue;
            // Every number-plus-unit piece of the text is tried, not only the first, and each is
            // read again on its own by TryReadQuantityWithUnit.
            foreach (Match m in Regex.Matches(text, @"\d+(?:[.,]\d+)?\s*[a-z\""']*", RegexOptions.CultureInvariant))
            {
                double qty;
                string family;
                if (!TryReadQuantityWithUnit(m.Value, out qty, out family)) continue;
                if (family == "sayi") continue;
                List<KeyValuePair<TyAttributeValue, double>> candidates;
                if (!byUnitFamily.TryGetValue(family, out candidates)) continue;
                foreach (KeyValuePair<TyAttributeValue, double> c in candidates)
                {
                    // Zero or negative enum quantities are skipped, since the ratio below divides
                    // by the enum quantity.
                    if (c.Value <= 0) continue;
                    // The relative difference uses the enum value as base: a value of 50 cm and
                    // text of "49 cm" give 1/50 = 0.02, within the 0.08 limit.
                    double ratio = Math.Abs(c.Value - qty) / c.Value;
                    // Only a strictly smaller ratio replaces the best, so on a tie the first
                    // candidate met is kept.
                    if (ratio <= 0.08 && ratio < bestRatio)
                    {
                        bestRatio = ratio;
                        best = c.Key;
                    }
                }
            }
            return best;
        }

        private static bool IsMeasurementAttributeValues(TyCategoryAttribute attr)
        {
            if (attr == null || attr.Values == null || attr.Values.Count == 0) return false;
            // Garanti alanları ölçü alanı sayılmaz.
            string n = NormalizeText(attr.AttributeName);
            if (n.Contains("garanti")) return false;
            // The check only looks for any digit in each value; a unit is not required.
            int hasUnitValue = attr.Values.Count(x => x != null && Regex.IsMatch(NormalizeText(x.Value), @"\d", RegexOptions.CultureInvariant));
            // More than half of the values must contain a digit; null entries add to the total but
            // never to the count, so they make a majority harder to reach.
            return hasUnitValue * 2 > attr.Values.Count;
        }

        /// <summary>
        /// Metinde en erken geçen renk değeri. Eşleşme kelime sınırlarıyla yapılır; aynı konumda
        /// başlayan değerlerden uzun olan seçilir.
        /// </summary>
        private static string FindEarliestColorMention(string normalizedSource, IEnumerable<string> colorValues)
        {
            // Returns the original, non-normalized form of the winning value, so the caller gets
            // the value as written in the list.
            if (string.IsNullOrWhiteSpace(normalizedSource) || colorValues == null) return string.Empty;
            int best = int.MaxValue;
            int bestLen = 0;
            string bestValue = string.Empty;
            foreach (string v in colorValues)
            {
                string norm = NormalizeText(v);
                // Normalized values shorter than two characters are skipped so single letters do
                // not match inside ordinary text.
                if (norm.Length < 2) continue;
                // The match needs a non-alphanumeric character or the text edge on both sides, so
                // a color inside a longer word does not count.
                Match mt = Regex.Match(normalizedSource, @"(^|[^a-z0-9])(" + Regex.Escape(norm) + @")([^a-z0-9]|$)", RegexOptions.CultureInvariant);
                if (!mt.Success) continue;
                // The index of group 2 (the color itself) is used, not the whole match, which may
                // begin with the boundary character.
                int idx = mt.Groups[2].Index;
                // Eşit indekste kısa bir alt-anlamın uzun yerine geçmesini önle (ör. 'inci' değil 'inci mavi').
                if (idx < best || (idx == best && norm.Length > bestLen))
                {
                    best = idx;
                    bestLen = norm.Length;
                    bestValue = v;
                }
            }
            return bestValue;
        }

        /// <summary>
        /// Expects an open connection to a database where the rules table already exists. Each seed
        /// row is pattern, rule text for the AI, default value, then a maintainer note.
        /// </summary>
        private static void SeedRequiredAttributeRules(SQLiteConnection conn)
        {
            var seeds = new List<string[]>
            {
                new[] { "garanti suresi",
                        "Türkiye'de tüketici ürünlerinde yasal asgari garanti süresi 2 yıldır. Ürün metninde açıkça farklı bir garanti süresi yazmıyorsa 2 Yıl seç; listede 2 Yıl yoksa 2 yıla en yakın süreyi seç.",
                        "2 Yıl",
                        "Yasal asgari garanti (6502 sayılı Tüketicinin Korunması Hakkında Kanun). Mevzuat veya kategori değişirse bu satırı düzenleyin." },
                new[] { "garanti tipi",
                        "Ürün metninde açıkça belirtilmemişse Türkiye'de standart olan İthalatçı/Üretici garantisini seç; listede yoksa en genel garanti tipini seç.",
                        string.Empty,
                        "Garanti tipi için varsayılan bilinçli olarak boş bırakıldı; kategoriye göre çok değiştiği için yalnız AI yönlendirmesi yapılır." },
                new[] { "yazar",
                        "Yazar adını YALNIZ ürün metninde açıkça yazıyorsa seç (ör. 'Yazar : Deniz Korkmaz'). Tahmin etme, benzer isim deneme. Kesin çıkarım yapamıyorsan sırasıyla şu genel değerlerden listede olan ilkini seç: Belirtilmemiş, Bilinmiyor, Diğer, Anonim, Kolektif, Anonymous, Komisyon.",
                        string.Empty,
                        "Trendyol yazar listesi 156.000 kayıt. Yanlış yazar seçmek eseri başkasının üstüne kaydeder; bu, alanı boş bırakmaktan daha zararlıdır. Varsayılan bilinçli olarak boş: alan zorunlu değilse doldurulmasın, zorunluysa son çare listesi devreye girer." },
                new[] { "yas grubu",
                        "Yaş Grubu ürünün hedef kitlesidir. Cinsiyet alanı Kadın, Erkek veya Unisex ise Yetişkin seç. Yalnız ürün adında ya da açıklamasında açıkça bebek/çocuk ürünü olduğu yazıyorsa (ör. 'Kız Çocuk', 'Bebek', yaş/beden aralığı 0-14) Çocuk seç. Emin değilsen Yetişkin seç.",
                        "Yetişkin",
                        "Ölçülen hata: kod her ürüne koşulsuz 'Çocuk' yazıyordu; kadın ayakkabıları Bebek & Çocuk yaş grubuna düşüyordu. Çoğunluk yetişkin ürünü olduğu için varsayılan Yetişkin. Katalogunuz ağırlıklı çocuk ürünüyse bu satırı değiştirin." },
                new[] { "renk sicakligi",
                        "Renk sıcaklığı IŞIĞIN rengidir, ürünün gövde rengi değildir. '6500K Beyaz Işık', '3200K Gün Işığı' gibi ifadeler yalnız bu alana yazılır; Renk veya Web Color alanına asla yazılmaz.",
                        string.Empty,
                        "Aydınlatma ürünlerinde ışık rengi ile gövde rengi karışıyordu." }
            };
            // Each seed is inserted with its own parameterized command and marked active (aktif =
            // 1).
            foreach (string[] s in seeds)
            {
                // INSERT OR IGNORE: var olan satırlar (kullanıcı düzenlemeleri dahil) yeniden
                // yazılmaz; yalnız eksik tohum satırları eklenir.
                using (SQLiteCommand ins = new SQLiteCommand(@"INSERT OR IGNORE INTO trendyol_zorunlu_alan_kurallari
                      (alan_deseni, kural_metni, varsayilan_deger, aciklama, aktif)
                      VALUES (@d, @k, @v, @a, 1);", conn))
                {
                    ins.Parameters.AddWithValue("@d", s[0]);
                    ins.Parameters.AddWithValue("@k", s[1]);
                    // Null defaults and notes are stored as empty strings, so readers never see a
                    // null from these columns for seed rows.
                    ins.Parameters.AddWithValue("@v", s[2] ?? string.Empty);
                    ins.Parameters.AddWithValue("@a", s[3] ?? string.Empty);
                    ins.ExecuteNonQuery();
                }
            }
        }

        private List<RequiredAttributeRule> LoadRequiredAttributeRules()
        {
            // The lock is held only to read the cache; the database read below runs outside it,
            // and the result is stored under the lock afterwards.
            lock (_requiredRuleCacheLock)
            {
                if (_requiredRuleCache != null) return _requiredRuleCache;
            }
            var result = new List<RequiredAttributeRule>();
            try
            {
                // A new connection to the target database file is opened for each load; only
                // active rows are read.
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT alan_deseni, kural_metni, varsayilan_deger
                          FROM trendyol_zorunlu_alan_kurallari
                          WHERE aktif = 1;", conn))
                    using (SQLiteDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Patterns are normalized when loaded, so FindRequiredAttributeRule
                            // can compare them directly with a normalized attribute name.
                            string pat = NormalizeText(SafeString(rd["alan_deseni"]));
                            // Rows whose pattern is empty after normalizing are skipped, since an
                            // empty pattern would match every attribute name.
                            if (pat.Length == 0) continue;
                            result.Add(new RequiredAttributeRule
                            {
                                Pattern = pat,
                                RuleText = SafeString(rd["kural_metni"]),
                                DefaultValue = SafeString(rd["varsayilan_deger"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the rows read so far (possibly none) are
                // still cached below, so later calls return them without opening the database
                // again.
                AppendExceptionLog("ZORUNLU ALAN KURALLARI OKUNAMADI", ex);
            }
            lock (_requiredRuleCacheLock) _requiredRuleCache = result;
            return result;
        }

        private RequiredAttributeRule FindRequiredAttributeRule(string attributeName)
        {
            // A blank name returns null without loading the rules.
            string name = NormalizeText(attributeName);
            if (name.Length == 0) return null;
            // A rule applies when its pattern is a substring of the normalized name; the longest
            // matching pattern wins, so a more specific pattern beats a general one that also
            // matches.
            return LoadRequiredAttributeRules()
                .Where(x => name.Contains(x.Pattern))
                .OrderByDescending(x => x.Pattern.Length)
                .FirstOrDefault();
        }

        private string GetConfiguredAttributeRuleText(string attributeName)
        {
            RequiredAttributeRule rule = FindRequiredAttributeRule(attributeName);
            // When no rule matches, an empty string is returned instead of null, so the caller can
            // add it to prompt text directly.
            return rule == null ? string.Empty : (rule.RuleText ?? string.Empty);
        }

        /// <summary>
        /// Seçimlerdeki Cinsiyet değerinden Yaş Grubu çıkarır: çocuk/bebek değerleri Çocuk,
        /// yetişkin değerleri (Kadın/Erkek/Unisex) Yetişkin seçimini verir.
        /// </summary>
        private AttributeSelection InferAgeGroupFromGenderSelection(TyCategoryAttribute ageAttribute, List<AttributeSelection> selections)
        {
            // Returns null, meaning "no inference", when inputs are missing, no gender value is
            // filled, the gender is not recognized, or no fitting age value exists in the list.
            if (ageAttribute == null || ageAttribute.Values == null || selections == null) return null;
            string genderValue = string.Empty;
            // The first gender selection with a non-empty value or custom text is used; later
            // gender selections are ignored.
            foreach (AttributeSelection sel in selections)
            {
                if (sel == null || !IsGenderAttributeName(sel.AttributeName)) continue;
                genderValue = NormalizeText(FirstNonEmpty(new[] { sel.ValueName, sel.CustomValue }));
                if (genderValue.Length > 0) break;
            }
            if (genderValue.Length == 0) return null;
            // Önce çocuk/bebek değerleri, sonra yetişkin değerleri denetlenir.
            if (genderValue.Contains("cocuk") || genderValue.Contains("bebek") || genderValue.Contains("child") || genderValue.Contains("baby") || genderValue.Contains("kids") || genderValue.Contains("infant"))
            {
                // Aliases are tried against the attribute's own value list, so the result is
                // always one of its enum values.
                TyAttributeValue ageKid = FindEnumValueByAliases(ageAttribute.Values,
                    new[] { "Çocuk", "Cocuk", "Child", "Bebek & Çocuk", "Bebek ve Çocuk", "Bebek" });
                return ageKid == null ? null : CreateSelection(ageAttribute, ageKid.Id, ageKid.Value, null);
            }
            // These are substring checks on the normalized value, so any value containing one of
            // these words counts as adult.
            if (!(genderValue.Contains("kadin") || genderValue.Contains("erkek") || genderValue.Contains("unisex") || genderValue.Contains("adult") || genderValue.Contains("yetiskin") || genderValue.Contains("men") || genderValue.Contains("women")))
            {
                return null;
            }
            TyAttributeValue ageAdult = FindEnumValueByAliases(ageAttribute.Values,
                new[] { "Yetişkin", "Yetiskin", "Adult" });
            return ageAdult == null ? null : CreateSelection(ageAttribute, ageAdult.Id, ageAdult.Value, null);
        }

        /// <summary>
        /// Seçimlerde başka bir Renk/Web Color alanının (renk sıcaklığı hariç) dolu değerini bulur.
        /// </summary>
        private static string FindResolvedSiblingColorValue(List<AttributeSelection> selections, TyCategoryAttribute target)
        {
            // Returns the first other color attribute in selection order that has a value name or
            // custom text; color temperature attributes are skipped, since a light color is not a
            // body color.
            if (selections == null || target == null) return null;
            foreach (AttributeSelection source in selections)
            {
                if (source == null) continue;
                // The target's own selection is skipped, so a field is never filled from itself.
                if (source.AttributeId == target.AttributeId) continue;
                if (!IsColorAttributeName(source.AttributeName)) continue;
                if (IsColorTemperatureAttributeName(source.AttributeName)) continue;
                string v = FirstNonEmpty(new[] { source.ValueName, source.CustomValue });
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }
    }
}
