/*
 * Fills N11 category attributes for one product in stages. Values are first derived from product
 * fields and the image-analysis hint for attributes that accept free text. Whatever is still empty
 * goes into a single chat-completions prompt sent through the server. The JSON reply is mapped
 * onto allowed values by exact match, then by a fuzzy match. All results are merged by attribute
 * id so that the first filled entry is kept. Separate helpers build a fallback free-text value or
 * pick an enum value from the attribute's list, and the string helpers lowercase names and clean
 * values. The prompt also reads the form's shared `_bestCategory` field.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using Opencart_Pazaryeri_Entegrasyonu;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        #region Helpers - AI Fallback
        /// <summary>
        /// Returns a free-text value for an attribute. A value derived by
        /// BuildManualCustomValueForAttribute wins. Otherwise the lowercased name is tested against
        /// keyword groups in a fixed order, and each group ends in a generic literal. Example: for
        /// "Kumaş Tipi" with no hint material, the materyal group returns "Diğer". Order matters:
        /// "Genişlik Ölçüsü" hits the "ölçü" check before the width check and yields BuildOlcuText.
        /// </summary>
        private string BuildMandatoryFallbackCustomValue(ProductRecord product, VisionHint hint, N11CategoryAttribute attr)
        {
            string manual = BuildManualCustomValueForAttribute(attr, product, hint);
            if (!string.IsNullOrWhiteSpace(manual))
                return manual;

            string attrName = SafeLower(attr.AttributeName);

            if (attrName.Contains("marka"))
                return GetEffectiveBrand(product) ?? "Diğer";

            // The product's own color comes before the image's dominant color, and both are
            // normalized to Turkish. "Çok Renkli" is returned only when both normalize to blank.
            if (attrName.Contains("renk"))
                return FirstNotEmpty(NormalizeColorToTurkish(product?.Renk), NormalizeColorToTurkish(hint?.DominantColor), "Çok Renkli");

            if (attrName.Contains("beden") || attrName.Contains("numara"))
                return "Standart";

            if (attrName.Contains("materyal") || attrName.Contains("malzeme") || attrName.Contains("kumaş"))
                return FirstNotEmpty(hint?.Material, "Diğer");

            if (attrName.Contains("ürün tipi") || attrName.Contains("urun tipi") || attrName.Contains("cins"))
                return FirstNotEmpty(hint?.ProductType, GetLastCategorySegment(product?.KategoriYolu), "Diğer");

            if (attrName.Contains("ölçü") || attrName.Contains("olcu") || attrName.Contains("ebat"))
                return FirstNotEmpty(BuildOlcuText(product), "Standart");

            // "en" and "boy" are compared exactly rather than by substring. A Contains("en") test
            // would also match names such as "beden" or "renk".
            if (attrName == "en" || attrName.Contains("genişlik") || attrName.Contains("genislik"))
                return FirstNotEmpty(product?.En, "Standart");

            if (attrName == "boy" || attrName.Contains("uzunluk"))
                return FirstNotEmpty(product?.Boy, "Standart");

            if (attrName.Contains("yükseklik") || attrName.Contains("yukseklik"))
                return FirstNotEmpty(product?.Yukseklik, "Standart");

            return "Diğer";
        }

        /// <summary>
        /// Chooses a default from the attribute name only and needs no product data. A null
        /// attribute is tolerated through attr?. The result is always one of "Diğer", "Çok Renkli"
        /// or "Standart".
        /// </summary>
        private string GetUltimateGenericCustomValue(N11CategoryAttribute attr)
        {
            string attrName = SafeLower(attr?.AttributeName);

            if (attrName.Contains("marka")) return "Diğer";
            if (attrName.Contains("renk")) return "Çok Renkli";
            if (attrName.Contains("beden") || attrName.Contains("numara")) return "Standart";
            if (attrName.Contains("materyal") || attrName.Contains("malzeme") || attrName.Contains("kumaş")) return "Diğer";
            if (attrName.Contains("ürün tipi") || attrName.Contains("urun tipi") || attrName.Contains("cins")) return "Diğer";

            return "Diğer";
        }

        /// <summary>
        /// Picks one allowed value for a closed-list attribute. It builds an ordered candidate list
        /// from the name keyword, then runs three passes: exact trimmed case-insensitive match for
        /// each candidate in order, then a value containing a candidate, then a fixed list of
        /// generic labels. If all three fail, it returns the first value in the list. It returns
        /// null only when the attribute or its value list is missing or empty. Example: candidate
        /// "Standart" against a list holding "Standart Beden" succeeds in the second pass.
        /// </summary>
        private N11AttributeValue FindBestEnumFallbackValue(ProductRecord product, VisionHint hint, N11CategoryAttribute attr)
        {
            if (attr == null || attr.Values == null || attr.Values.Count == 0)
                return null;

            string attrName = SafeLower(attr.AttributeName);
            List<string> candidates = new List<string>();

            if (attrName.Contains("marka"))
            {
                candidates.Add(GetEffectiveBrand(product));
                candidates.Add("Diğer");
                candidates.Add("Markasız");
            }
            else if (attrName.Contains("renk"))
            {
                candidates.Add(NormalizeColorToTurkish(product?.Renk));
                candidates.Add(NormalizeColorToTurkish(hint?.DominantColor));
                candidates.Add("Çok Renkli");
                candidates.Add("Karışık");
                candidates.Add("Diğer");
            }
            else if (attrName.Contains("beden") || attrName.Contains("numara"))
            {
                candidates.Add(product?.Beden);
                candidates.Add("Standart");
                candidates.Add("Tek Ebat");
                candidates.Add("Tek Boy");
                candidates.Add("STD");
                candidates.Add("One Size");
            }
            else if (attrName.Contains("materyal") || attrName.Contains("malzeme") || attrName.Contains("kumaş"))
            {
                candidates.Add(hint?.Material);
                candidates.Add("Diğer");
                candidates.Add("Karışık");
            }
            else if (attrName.Contains("ürün tipi") || attrName.Contains("urun tipi") || attrName.Contains("cins"))
            {
                candidates.Add(hint?.ProductType);
                candidates.Add(GetLastCategorySegment(product?.KategoriYolu));
                candidates.Add("Diğer");
            }
            else
            {
                candidates.Add("Diğer");
                candidates.Add("Genel");
                candidates.Add("Standart");
            }

            // Candidates can be null or blank when product fields or hints are missing, so they
            // are dropped here. Only then does a single candidate's exact match count.
            var exactTry = candidates.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            foreach (string candidate in exactTry)
            {
                N11AttributeValue exact = attr.Values.FirstOrDefault(v =>
                    string.Equals((v.Value ?? "").Trim(), candidate.Trim(), StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }

            // Reached only when no candidate matched exactly. Earlier candidates still beat later
            // ones, and within one candidate the first value in list order wins.
            foreach (string candidate in candidates)
            {
                // A blank candidate must be skipped because IndexOf with an empty string returns
                // 0. That would match every value.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                N11AttributeValue containsMatch = attr.Values.FirstOrDefault(v =>
                    (v.Value ?? "").IndexOf(candidate.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (containsMatch != null) return containsMatch;
            }

            // Kesin generic bir eşleşmeyi dene
            string[] generics = new[] { "Diğer", "Çok Renkli", "Karışık", "Standart", "Tek Ebat", "Tek Boy", "Unisex", "Düz" };
            // The generic labels are tried in this order for every attribute type. Example: a
            // color attribute whose list has "Düz" but none of its candidates returns "Düz".
            foreach (string generic in generics)
            {
                N11AttributeValue bestGeneric = attr.Values.FirstOrDefault(v =>
                    string.Equals((v.Value ?? "").Trim(), generic, StringComparison.OrdinalIgnoreCase));
                if (bestGeneric != null) return bestGeneric;
            }

            // Bulunamazsa direkt ilk geçerli değer
            return attr.Values[0];
        }

        /// <summary>
        /// Merges a selection into the list by AttributeId using plain string equality. An unknown
        /// id is appended. A known id is updated only when the existing entry has no value and the
        /// new one has one. A filled entry is therefore never overwritten, and a second empty one
        /// is dropped. Fields are copied into the existing object, so its list position is kept. A
        /// null list, a null selection or a blank id is ignored.
        /// </summary>
        private void AddOrReplaceSelection(List<ProductAttributeSelection> selections, ProductAttributeSelection newSelection)
        {
            if (selections == null || newSelection == null || string.IsNullOrWhiteSpace(newSelection.AttributeId))
                return;

            ProductAttributeSelection existing = selections.FirstOrDefault(x => x.AttributeId == newSelection.AttributeId);
            if (existing == null)
            {
                selections.Add(newSelection);
                return;
            }

            // An entry "has a value" when AttrValueId or CustomValue is non-blank. A display name
            // in AttributeValuesName alone does not count.
            bool existingHasValue = !string.IsNullOrWhiteSpace(existing.AttrValueId) || !string.IsNullOrWhiteSpace(existing.CustomValue);
            bool newHasValue = !string.IsNullOrWhiteSpace(newSelection.AttrValueId) || !string.IsNullOrWhiteSpace(newSelection.CustomValue);

            if (!existingHasValue && newHasValue)
            {
                existing.AttrValueId = newSelection.AttrValueId;
                existing.AttributeValuesName = newSelection.AttributeValuesName;
                existing.CustomValue = newSelection.CustomValue;
                existing.AttributeName = newSelection.AttributeName;
                existing.Required = newSelection.Required;
                existing.AllowCustom = newSelection.AllowCustom;
                existing.IsVariant = newSelection.IsVariant;
                existing.IsSlicer = newSelection.IsSlicer;
                existing.AttributeOrder = newSelection.AttributeOrder;
            }
        }

        /// <summary>
        /// Builds the selection list for one product. Manual free-text values come first. The
        /// remaining attributes are sent to the model, and its answers are mapped to custom values
        /// or list ids. Network failures and unreadable replies are logged and leave only the
        /// manual selections. Attributes the model does not answer, or whose answer matches
        /// nothing, stay absent from the result.
        /// </summary>
        private async Task<List<ProductAttributeSelection>> FillAttributesWithAiAsync(
            ProductRecord product,
            VisionHint hint,
            List<N11CategoryAttribute> attributes)
        {
            List<ProductAttributeSelection> selections = new List<ProductAttributeSelection>();

            if (attributes == null || attributes.Count == 0)
                return selections;

            // Manual values are merged first. Because AddOrReplaceSelection keeps the first filled
            // entry, a later AI answer for the same attribute cannot replace them.
            List<ProductAttributeSelection> manualSelections = BuildManualCustomSelections(product, hint, attributes);
            foreach (ProductAttributeSelection manualSelection in manualSelections)
                AddOrReplaceSelection(selections, manualSelection);

            // Ids are compared as strings via ToString(), the same form used when selections are
            // created. Only these attributes are listed in the prompt and accepted from the reply.
            List<N11CategoryAttribute> eksikOzellikler = attributes
                .Where(a => a != null)
                .Where(a => !selections.Any(x => x.AttributeId == a.AttributeId.ToString() &&
                                               (!string.IsNullOrWhiteSpace(x.AttrValueId) || !string.IsNullOrWhiteSpace(x.CustomValue))))
                .ToList();

            if (eksikOzellikler.Count == 0)
                return selections;

            // The prompt asks for JSON keys that equal the attribute names exactly. The reply keys
            // are later looked up by name among these attributes.
            StringBuilder prompt = new StringBuilder();
            prompt.AppendLine("Aşağıda ürün detayları ve seçilmiş N11 attribute listesi vardır.");
            prompt.AppendLine("Her attribute için mümkünse kısa ve doğal bir değer çıkar.");
            prompt.AppendLine("JSON anahtarları attribute isimleriyle birebir aynı olsun.");
            prompt.AppendLine("Bulamazsan boş string ver.");
            prompt.AppendLine("ValueId yazma, sadece insanın okuyacağı kısa değer yaz.");
            prompt.AppendLine();

            // `_bestCategory` is form-level state. When it is null, the category section is left
            // out of the prompt.
            if (_bestCategory != null)
            {
                prompt.AppendLine("SEÇİLEN N11 KATEGORİSİ:");
                prompt.AppendLine((_bestCategory.FullPath ?? "").Trim());
                prompt.AppendLine();
            }

            prompt.AppendLine("ÜRÜN BİLGİLERİ:");
            prompt.AppendLine("Ürün Adı: " + CleanText(product?.UrunAdi));
            prompt.AppendLine("Kategori: " + CleanText(product?.KategoriYolu));
            // Only the description is shortened, via LimitText with 500, after
            // CleanDescriptionForAi.
            prompt.AppendLine("Açıklama: " + LimitText(CleanDescriptionForAi(product?.Aciklama), 500));
            prompt.AppendLine("Marka: " + CleanText(GetEffectiveBrand(product)));
            prompt.AppendLine("Renk: " + CleanText(product?.Renk));
            prompt.AppendLine("Beden: " + CleanText(product?.Beden));
            prompt.AppendLine("Ölçüler: " + BuildOlcuText(product));

            if (hint != null)
            {
                prompt.AppendLine("Görsel Analiz Ürün Tipi: " + CleanText(hint.ProductType));
                prompt.AppendLine("Görsel Analiz Materyal: " + CleanText(hint.Material));
                prompt.AppendLine("Görsel Analiz Baskın Renk: " + CleanText(hint.DominantColor));
            }

            prompt.AppendLine();
            prompt.AppendLine("ATTRIBUTE LİSTESİ:");

            // Each attribute line carries its flags: mandatory, free text allowed or not, variant,
            // slicer. For closed lists the model is asked for a short readable text, not an id.
            // The id is resolved locally afterwards.
            foreach (N11CategoryAttribute attr in eksikOzellikler)
            {
                prompt.Append("- " + attr.AttributeName);

                if (attr.IsMandatory)
                    prompt.Append(" | Zorunlu");

                if (attr.IsCustomValue)
                {
                    prompt.Append(" | Serbest metin kabul eder");
                }
                else
                {
                    prompt.Append(" | Serbest metin yasak, N11 listesindeki uygun değere benzeyen kısa bir metin yaz");
                }

                if (attr.IsVariant)
                    prompt.Append(" | Variant");

                if (attr.IsSlicer)
                    prompt.Append(" | Slicer");

                prompt.AppendLine();
            }

            prompt.AppendLine();
            prompt.AppendLine("Örnek çıktı:");
            prompt.AppendLine("{");
            prompt.AppendLine("  \"Renk\": \"Siyah\",");
            prompt.AppendLine("  \"Materyal\": \"Pamuk\",");
            prompt.AppendLine("  \"Ürün Tipi\": \"Sweatshirt\"");
            prompt.AppendLine("}");

            // response_format json_object and the system message both ask for a bare JSON object.
            // That object is parsed from the message content below.
            JObject payload = new JObject
            {
                ["model"] = "gpt-4o-mini",
                ["max_tokens"] = 3500,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "system",
                        ["content"] = "Sadece geçerli JSON döndüren bir asistan. Sadece ürün metninde ve görsel analiz ipuçlarında desteklenen değerleri çıkar."
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = prompt.ToString()
                    }
                }
            };

            // Up to three attempts. The wait is 2000 ms after the first failure and 4000 ms after
            // the second, and only the third failure is logged. A successful call leaves the loop
            // at once. If every attempt throws, root stays null.
            JObject root = null;
            int maxDeneme = 3;
            for (int deneme = 1; deneme <= maxDeneme; deneme++)
            {
                try
                {
                    // When product is null, an empty product code is passed.
                    root = await CallOpenAiViaServerAsync("chat/completions", "ATTRIBUTE", payload, product != null ? product.UrunKodu : "", "N11 attribute çıkarımı (Fuzzy Extract)").ConfigureAwait(false);
                    break;
                }
                catch (Exception hata)
                {
                    if (deneme == maxDeneme)
                        AppendLog("AI enum eşleştirme sunucu hatası (" + deneme + ". deneme): " + hata.Message);
                    else
                        await Task.Delay(2000 * deneme).ConfigureAwait(false);
                }
            }

            if (root == null)
                return selections;

            try
            {
                // The reply is read in chat-completions shape, choices[0].message.content. The
                // content is itself a JSON string and is parsed separately.
                JToken choices = root["choices"];
                if (choices == null || !choices.HasValues)
                    return selections;

                string content = choices[0]["message"]["content"].ToString();
                JObject contentJson = null;

                // Content that is not a JSON object is logged, and only the manual selections are
                // returned.
                try
                {
                    contentJson = JObject.Parse(content);
                }
                catch (Exception hata)
                {
                    AppendLog("[ÖZNİTELİK] AI yanıtı JSON olarak okunamadı: " + hata.Message);
                    return selections;
                }

                // Flattens the reply into name→text. Null values and nested objects are skipped.
                // An array keeps only its first element, so ["Siyah","Beyaz"] becomes "Siyah".
                // Other scalars use ToString(), and blank results are dropped.
                Dictionary<string, string> extractedData = new Dictionary<string, string>();
                foreach (JProperty prop in contentJson.Properties())
                {
                    JToken value = prop.Value;
                    if (value == null || value.Type == JTokenType.Null)
                        continue;

                    string strVal;
                    if (value.Type == JTokenType.Array)
                    {
                        var firstChild = value.Children().FirstOrDefault();
                        strVal = firstChild != null ? firstChild.ToString() : string.Empty;
                    }
                    else if (value.Type == JTokenType.Object)
                    {
                        continue;
                    }
                    else
                    {
                        strVal = value.ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(strVal))
                        extractedData[prop.Name] = strVal;
                }

                if (extractedData != null)
                {
                    foreach (KeyValuePair<string, string> kvp in extractedData)
                    {
                        string attrName = kvp.Key;
                        string extractedValue = kvp.Value;

                        if (string.IsNullOrWhiteSpace(attrName) || string.IsNullOrWhiteSpace(extractedValue))
                            continue;

                        // Keys are matched case-insensitively against the still-missing attributes
                        // only. Keys for unknown or already filled attributes are ignored.
                        N11CategoryAttribute attr = eksikOzellikler.FirstOrDefault(a => string.Equals(a.AttributeName, attrName, StringComparison.OrdinalIgnoreCase));

                        if (attr != null)
                        {
                            // Free-text attributes take the trimmed answer directly as
                            // CustomValue, with no list lookup.
                            if (attr.IsCustomValue)
                            {
                                AddOrReplaceSelection(selections, new ProductAttributeSelection
                                {
                                    AttributeId = attr.AttributeId.ToString(),
                                    AttributeName = attr.AttributeName,
                                    Required = attr.IsMandatory ? "Evet" : "Hayır",
                                    AllowCustom = "Evet",
                                    CustomValue = extractedValue.Trim(),
                                    AttrValueId = string.Empty,
                                    AttributeValuesName = string.Empty,
                                    IsVariant = attr.IsVariant ? "1" : "0",
                                    IsSlicer = attr.IsSlicer ? "1" : "0",
                                    AttributeOrder = attr.AttributeOrder.ToString()
                                });
                            }
                            else if (attr.Values != null && attr.Values.Count > 0)
                            {
                                // For closed lists, a trimmed case-insensitive exact match is
                                // tried first.
                                N11AttributeValue exactMatch = attr.Values.FirstOrDefault(v => string.Equals((v.Value ?? "").Trim(), extractedValue.Trim(), StringComparison.OrdinalIgnoreCase));
                                if (exactMatch != null)
                                {
                                    AddOrReplaceSelection(selections, new ProductAttributeSelection
                                    {
                                        AttributeId = attr.AttributeId.ToString(),
                                        AttributeName = attr.AttributeName,
                                        Required = attr.IsMandatory ? "Evet" : "Hayır",
                                        AllowCustom = "Hayır",
                                        CustomValue = string.Empty,
                                        AttrValueId = exactMatch.Id.ToString(),
                                        AttributeValuesName = exactMatch.Value,
                                        IsVariant = attr.IsVariant ? "1" : "0",
                                        IsSlicer = attr.IsSlicer ? "1" : "0",
                                        AttributeOrder = attr.AttributeOrder.ToString()
                                    });
                                    continue;
                                }

                                // KESİN TAMÜYENDERSE FUZZY LOGIC ÇALIŞSIN
                                var strValues = attr.Values.Where(v => !string.IsNullOrWhiteSpace(v.Value)).Select(v => v.Value).ToList();
                                if (strValues.Count > 0)
                                {
                                    FuzzySharp.Extractor.ExtractedResult<string> fuzzyMatch = FuzzySharp.Process.ExtractOne(extractedValue, strValues);
                                    if (fuzzyMatch != null && fuzzyMatch.Score > 60)
                                    {
                                        // Maps the matched text back to its value by ordinal
                                        // equality. With duplicate texts, the first value in the
                                        // list supplies the id.
                                        N11AttributeValue matched = attr.Values.FirstOrDefault(v => string.Equals(v.Value, fuzzyMatch.Value, StringComparison.Ordinal));
                                        if (matched != null)
                                        {
                                            AddOrReplaceSelection(selections, new ProductAttributeSelection
                                            {
                                                AttributeId = attr.AttributeId.ToString(),
                                                AttributeName = attr.AttributeName,
                                                Required = attr.IsMandatory ? "Evet" : "Hayır",
                                                AllowCustom = "Hayır",
                                                CustomValue = string.Empty,
                                                AttrValueId = matched.Id.ToString(),
                                                AttributeValuesName = matched.Value,
                                                IsVariant = attr.IsVariant ? "1" : "0",
                                                IsSlicer = attr.IsSlicer ? "1" : "0",
                                                AttributeOrder = attr.AttributeOrder.ToString()
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception hata)
            {
                AppendLog("AI enum (Fuzzy) işleme hatası: " + hata.Message);
            }

            return selections;
        }

        /// <summary>
        /// Creates custom selections only for attributes that accept free text and get a non-blank
        /// derived value. Closed-list attributes are never filled here. Duplicate attributes in the
        /// input produce duplicate entries, which AddOrReplaceSelection later collapses.
        /// </summary>
        private List<ProductAttributeSelection> BuildManualCustomSelections(
            ProductRecord product,
            VisionHint hint,
            List<N11CategoryAttribute> attributes)
        {
            List<ProductAttributeSelection> result = new List<ProductAttributeSelection>();

            foreach (N11CategoryAttribute attr in attributes)
            {
                if (attr == null || !attr.IsCustomValue)
                    continue;

                string customValue = BuildManualCustomValueForAttribute(attr, product, hint);
                if (string.IsNullOrWhiteSpace(customValue))
                    continue;

                result.Add(new ProductAttributeSelection
                {
                    AttributeId = attr.AttributeId.ToString(),
                    AttributeName = attr.AttributeName,
                    Required = attr.IsMandatory ? "Evet" : "Hayır",
                    AllowCustom = "Evet",
                    AttrValueId = string.Empty,
                    AttributeValuesName = string.Empty,
                    CustomValue = customValue,
                    IsVariant = attr.IsVariant ? "1" : "0",
                    IsSlicer = attr.IsSlicer ? "1" : "0",
                    AttributeOrder = attr.AttributeOrder.ToString()
                });
            }

            return result;
        }

        /// <summary>
        /// Derives a value from product fields and the hint alone and returns empty when no keyword
        /// applies, so callers can fall through. Unlike the mandatory fallback, it does not
        /// normalize colors or add generic defaults. It also checks width, length and height before
        /// the general measure keywords, so "Genişlik Ölçüsü" yields product.En here.
        /// </summary>
        private string BuildManualCustomValueForAttribute(N11CategoryAttribute attr, ProductRecord product, VisionHint hint)
        {
            string attrName = SafeLower(attr.AttributeName);
            if (string.IsNullOrWhiteSpace(attrName))
                return string.Empty;

            if (attrName.Contains("marka"))
                return NormalizeManualCustomValue(GetEffectiveBrand(product));

            if (attrName.Contains("renk"))
            {
                // The product color is preferred over the image color, and neither is normalized
                // here.
                string renk = FirstNotEmpty(product.Renk, hint?.DominantColor);
                return NormalizeManualCustomValue(renk);
            }

            if (attrName.Contains("beden") || attrName.Contains("numara"))
                return NormalizeManualCustomValue(product.Beden);

            if (attrName.Contains("materyal") || attrName.Contains("malzeme") || attrName.Contains("kumaş"))
            {
                string materyal = hint != null ? hint.Material : null;
                return NormalizeManualCustomValue(materyal);
            }

            if (attrName.Contains("ürün tipi") || attrName.Contains("urun tipi") || attrName.Contains("cins"))
            {
                // The hint's product type comes first. The last segment of the product's category
                // path is used only when that type is blank.
                string urunTipi = FirstNotEmpty(hint != null ? hint.ProductType : null, GetLastCategorySegment(product.KategoriYolu));
                return NormalizeManualCustomValue(urunTipi);
            }

            if (attrName == "en" || attrName.Contains("genişlik") || attrName.Contains("genislik"))
                return NormalizeManualCustomValue(product.En);

            if (attrName == "boy" || attrName.Contains("uzunluk"))
                return NormalizeManualCustomValue(product.Boy);

            if (attrName.Contains("yükseklik") || attrName.Contains("yukseklik"))
                return NormalizeManualCustomValue(product.Yukseklik);

            if (attrName.Contains("ölçü") || attrName.Contains("olcu") || attrName.Contains("ebat"))
                return NormalizeManualCustomValue(BuildOlcuText(product));

            return string.Empty;
        }
        #endregion

        #region String Helpers
        /// <summary>
        /// Trims the value and turns a literal "null" in any case into empty. Runs of whitespace
        /// collapse to one space, so "  Koyu   Mavi \n" becomes "Koyu Mavi".
        /// </summary>
        private string NormalizeManualCustomValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string result = value.Trim();
            if (string.Equals(result, "null", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return Regex.Replace(result, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Lowercases culture-independently and returns "" for blank input. The Contains checks on
        /// names therefore never receive null.
        /// </summary>
        private string SafeLower(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, or "" when there is none. Callers put a
        /// literal last to get a default.
        /// </summary>
        private string FirstNotEmpty(params string[] values)
        {
            if (values == null)
                return string.Empty;

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits on '&gt;', '/', '|' and '\' and returns the last piece, trimmed. Example: "Giyim
        /// &gt; Üst Giyim &gt; Sweatshirt" gives "Sweatshirt". A path ending in a separator plus
        /// spaces, such as "Giyim &gt; ", yields "" because the last piece is whitespace.
        /// </summary>
        private string GetLastCategorySegment(string kategoriYolu)
        {
            if (string.IsNullOrWhiteSpace(kategoriYolu))
                return string.Empty;

            string[] parts = kategoriYolu.Split(new[] { '>', '/', '|', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Input made only of separators leaves no parts, so the trimmed original string is
            // returned.
            if (parts.Length == 0)
                return kategoriYolu.Trim();

            return parts[parts.Length - 1].Trim();
        }
        #endregion
    }

}
