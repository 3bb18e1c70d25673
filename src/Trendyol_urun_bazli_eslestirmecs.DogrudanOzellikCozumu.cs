/*
 * Picks Trendyol attribute values for a single product once its category is settled, using the
 * product's own data and a chat-model audit. FinalAuditSelectionsWith4BAsync sends the product
 * text, up to 24 current selections with candidate values, and the product images to the model. It
 * accepts a returned correction only after a chain of confidence, evidence-source and text-support
 * gates, writes accepted ones into the caller's selections list, and logs every rejection.
 * TryResolveAttributeDirectly and the origin and age helpers settle single attributes from product
 * evidence without any model call, and return null when they find nothing. Closed attributes are
 * matched against the attribute's Values list, while AllowCustom attributes get free text through
 * CreateSelection.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Upload;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System;
using System.ClientModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using MessageBox = System.Windows.Forms.MessageBox;
using DrawingImage = System.Drawing.Image;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Ürün bazlı Trendyol eşleştirme ekranı.
    ///
    /// Bu ekran kategori eşleştirmesini değil, doğrudan ürünü Trendyol'a otomatik eşleştirir.
    /// Amaç: tek ürün seçildiğinde elimizdeki ürün verileriyle en uygun Trendyol kategorisini ve özellik değerlerini bulmaktır.
    /// </summary>
    public partial class Trendyol_urun_bazli_eslestirmecs : System.Windows.Forms.Form
    {
        /// <summary>
        /// Kategori DOĞRULANDIKTAN SONRA özellik seçimlerini dinamik AI ile son kez denetler.
        /// Burada categoryOk daima güvenlik nedeniyle true kabul edilir; AI kategori seçimini
        /// değiştirmez. Bu kontrol, 4B ile ürün/öznitelik anlaşmazlığını yakalayan geniş denetimdir.
        /// </summary>
        private async Task<bool> FinalAuditSelectionsWith4BAsync(
            ProductRecord product,
            CategoryCandidate category,
            List<TyCategoryAttribute> attributes,
            List<AttributeSelection> selections)
        {
            // Missing input or an empty selection list counts as a pass, so the method returns
            // true without calling the model.
            if (product == null || category == null || attributes == null || selections == null || selections.Count == 0)
                return true;

            JArray selectedAttrsForAi = new JArray();
            // Only the first 24 selections are sent. A selection whose AttributeId is not found in
            // attributes is skipped, so the model never sees it and cannot correct it.
            foreach (AttributeSelection selection in selections.Take(24))
            {
                TyCategoryAttribute attr = attributes.FirstOrDefault(x => x.AttributeId == selection.AttributeId);
                if (attr == null)
                    continue;

                // selectedValue shows whichever of ValueName or CustomValue is non-empty first, so
                // enum and free-text selections look the same to the model.
                JObject attrJson = new JObject
                {
                    { "attributeId", attr.AttributeId },
                    { "name", attr.AttributeName },
                    { "required", attr.Required },
                    { "allowCustom", attr.AllowCustom },
                    { "selectedValue", FirstNonEmpty(selection.ValueName, selection.CustomValue) }
                };

                // Candidate values are attached only to closed attributes that have values.
                // AllowCustom attributes get none, and the prompt tells the model to answer them
                // with customValue.
                if (!attr.AllowCustom && attr.Values != null && attr.Values.Count > 0)
                {
                    List<TyAttributeValue> shortlist = ShortlistAttributeValues(product, attr, 8);
                    // When the current value is missing from the shortlist, it is added so the
                    // model can see and keep it. If the shortlist already holds 8, its last entry
                    // is dropped first: 8 shortlisted plus the current value gives the first 7
                    // plus the current one.
                    if (selection.ValueId.HasValue && !shortlist.Any(x => x.Id == selection.ValueId.Value))
                    {
                        TyAttributeValue current = attr.Values.FirstOrDefault(x => x.Id == selection.ValueId.Value);
                        if (current != null)
                        {
                            if (shortlist.Count >= 8)
                                shortlist.RemoveAt(shortlist.Count - 1);
                            shortlist.Add(current);
                        }
                    }

                    JArray valsForAi = new JArray();
                    // Take(8) keeps the candidate list at no more than 8 entries whatever the
                    // shortlist holds.
                    foreach (TyAttributeValue val in shortlist.Take(8))
                    {
                        valsForAi.Add(new JObject { { "id", val.Id }, { "value", val.Value } });
                    }
                    attrJson["candidateValues"] = valsForAi;
                }

                selectedAttrsForAi.Add(attrJson);
            }

            // Each product field is cut by CleanAiText to a fixed length (3000 for the
            // description, 5000 for web evidence, 100 for color and size, 500 for the category
            // path), which keeps the request size bounded.
            JObject productForAi = new JObject
            {
                { "productName", CleanAiText(product.UrunAdi, SourceCategoryEvidenceDescriptionLength) },
                { "description", CleanAiText(product.Aciklama, 3000) },
                { "sourceCategory", CleanAiText(product.KategoriYolu, SourceCategoryEvidenceDescriptionLength) },
                { "verifiedWebEvidence", CleanAiText(product.WebEvidence, 5000) },
                { "sourceColor", CleanAiText(product.Renk, 100) },
                { "sourceSize", CleanAiText(product.Beden, 100) },
                { "selectedCategory", CleanAiText(category.FullPath, 500) },
                { "selectedAttributes", selectedAttrsForAi }
            };

            // The prompt defines the reply contract read below: a corrections array whose items
            // carry attributeId, confidence, evidenceSource, evidence and one of valueId,
            // extractedValue or customValue. categoryOk is requested but never read in this
            // method.
            string systemPrompt = @"Sen Trendyol eşleştirmesinin SON ÖZELLİK KONTROLÜSÜN. Kategori daha önce ayrı bağımsız kontrolden geçti; selectedCategory'yi DEĞİŞTİRME veya yeniden sınıflandırma. Şema gereği categoryOk her zaman true döndür. Ürün adı, açıklama, kaynak alanlar ve görseller ile selectedAttributes sonuçlarını karşılaştır. Doğru seçimlere DOKUNMA. Yalnız ürün kanıtıyla açıkça çelişen seçimleri corrections içinde düzelt. Başlıkta açık renk varsa en güçlü renk kanıtıdır. Renk ve Web Color aynı gerçek renk ailesinde olmalıdır; örneğin başlık Kırmızı iken Çok Renkli veya Altın seçimini onaylama. AYDINLATMA ÜRÜNLERİNDE İKİ AYRI RENK VARDIR: ışığın rengi ve ürünün gövde rengi. '6500K Beyaz Işık', '3200K Gün Işığı', 'Sıcak Beyaz' gibi ifadeler ışığın rengidir ve yalnız Renk Sıcaklığı alanına yazılır; Renk/Web Color alanına ASLA yazılmaz. Ürünün Renk değeri gövde/kasa rengidir: 'Siyah Kasa', 'Kasa Rengi: Siyah' gibi ifadeler Renk=Siyah demektir. Kasa çapı, kapasite, garanti, GPS gibi ürün bilgisinde kanıtı olmayan teknik alanlarda yeni teknik değer UYDURMA; mevcut zorunlu fallback'i sırf daha farklı olsun diye değiştirme. Özellikleri birbirleriyle de kontrol et: örneğin Yaş=10+ Yaş iken Yaş Grubu=Bebek açık çelişkidir. Dil, yaş, pil/pil dahil, garanti, kapasite, GPS ve benzeri görünmeyen/teknik gerçekleri ürün görünüşünden çıkarma. Görsel tek başına renk/desen/şekil gibi doğrudan görülebilir alanlarda kanıt olabilir. Ambalaj veya ürün üzerinde açıkça okunan yazı görsel tahmini değildir: evidenceSource=image_text kullan ve evidence alanına okunan kısa ifadeyi aynen yaz. Özellikle 'Made in ...', 'Menşei: ...' veya 'Country of origin: ...' gibi açık bir yazı varsa Menşei seçimini ISO-2 extractedValue ile düzelt; bayrak, marka, barkod/GTIN ülke öneki, şirket merkezi, dil veya ürün görünüşünden ülke tahmin etme. Quercetti gibi bir markanın İtalyan olması, ürün üzerinde açık üretim ülkesi yazmıyorsa Menşei=IT kanıtı değildir. Sırf fiziksel görünüşten çıkarımda evidenceSource=image_visual kullan. allowCustom=false düzeltmelerde candidateValues içinden valueId seç. allowCustom=true ise customValue kullan. Her düzeltmede evidenceSource text/image_text/image_visual/source_field ve kısa gerçek evidence zorunludur. En fazla 6 açık düzeltme döndür. categoryOk=true, confidence=100 yap. Sadece JSON döndür.";

            // The user message has several parts: one text part holding the serialized product
            // JSON, then one image_url part at low detail for each URL returned by
            // GetDynamicAiImageUrls.
            JArray contentItems = new JArray { new JObject { { "type", "text" }, { "text", productForAi.ToString(Formatting.None) } } };
            foreach (string imageUrl in GetDynamicAiImageUrls(product))
            {
                contentItems.Add(new JObject
                {
                    { "type", "image_url" },
                    { "image_url", new JObject { { "url", imageUrl }, { "detail", "low" } } }
                });
            }

            // temperature 0 keeps replies as repeatable as the model allows, json_object asks for
            // a parseable JSON reply, and max_tokens 800 limits the reply length.
            JObject payload = new JObject
            {
                { "model", AiChatModel },
                { "max_tokens", 800 },
                { "temperature", 0 },
                { "response_format", new JObject { { "type", "json_object" } } },
                { "messages", new JArray
                    {
                        new JObject { { "role", "system" }, { "content", systemPrompt } },
                        new JObject { { "role", "user" }, { "content", contentItems } }
                    }
                }
            };

            try
            {
                // The reply goes through ParseChatJson before use. Any failure in the call or the
                // parsing is handled by the catch blocks at the end.
                JObject rawAi = await CallQwenViaServerAsync("chat/completions", "TY_FINAL_AUDIT", payload, product.UrunKodu, "4B final kontrol");
                JObject result = ParseChatJson(rawAi);

                // A reply without a corrections array counts as zero corrections. Web Color is
                // still synchronized and the method still returns true.
                JArray jCorrections = result["corrections"] as JArray;
                int correctionCount = 0;

                if (jCorrections != null)
                {
                    foreach (JToken jC in jCorrections)
                    {
                        // A missing attributeId or confidence becomes 0, which the next check
                        // rejects.
                        long attrId = jC["attributeId"] == null ? 0L : jC["attributeId"].Value<long>();
                        int conf = jC["confidence"] == null ? 0 : jC["confidence"].Value<int>();
                        string evidenceSource = NormalizeText(SafeString(jC["evidenceSource"]));
                        string evidence = SafeString(jC["evidence"]).Trim();
                        // First gate: a correction is dropped when its confidence is below 85, its
                        // evidence text is blank, or its source is none of text, an image source,
                        // "source field" or "source_field".
                        if (attrId <= 0L || conf < 85 || string.IsNullOrWhiteSpace(evidence) ||
                            (evidenceSource != "text" && !IsImageEvidenceSource(evidenceSource) && evidenceSource != "source field" && evidenceSource != "source_field"))
                            continue;

                        TyCategoryAttribute attr = attributes.FirstOrDefault(x => x.AttributeId == attrId);
                        if (attr == null)
                            continue;
                        // For closed attributes whose values are mostly numeric, a number is taken
                        // only if the product text names the attribute itself. Otherwise the
                        // correction is logged and dropped.
                        if (!attr.AllowCustom && IsPredominantlyNumericEnum(attr.Values) && !ProductTextExplicitlyLabelsAttribute(product, attr.AttributeName))
                        {
                            AppendLog("[SAYISAL FINAL RED] " + product.UrunKodu + " / " + attr.AttributeName + " / ürün metninde alan etiketi olmadığı için sayı taşınmadı.");
                            continue;
                        }

                        // proposedValue prefers extractedValue over customValue and feeds the
                        // image and origin checks below.
                        string proposedValue = FirstNonEmpty(SafeString(jC["extractedValue"]), SafeString(jC["customValue"]));
                        // An image-based correction must either pass
                        // IsSafeImageEvidenceForAttribute for this attribute or be backed by
                        // product text. If it does neither, it is dropped.
                        if (IsImageEvidenceSource(evidenceSource) && !IsSafeImageEvidenceForAttribute(attr.AttributeName, evidenceSource, evidence, proposedValue) && !ProductTextSupportsClaim(product, evidence, proposedValue))
                        {
                            AppendLog("[GÖRSEL FINAL RED] " + product.UrunKodu + " / " + attr.AttributeName + " / yalnız görsel kanıtıyla değiştirilemez.");
                            continue;
                        }

                        // replacement stays null unless one of the three branches below builds a
                        // selection, and a null replacement makes the correction be skipped.
                        AttributeSelection replacement = null;

                        // Menşei özniteliği Trendyol'da ülke/country enum'ıdır.
                        // Menşeide yalnız ürün kanıtında açık üretim ülkesi yazısı varsa ISO-2 koduyla
                        // mevcut Trendyol değer listesindeki ülke değeri seçilir.
                        if (IsOriginAttributeName(attr.AttributeName))
                        {
                            // Origin needs confidence of at least 90, stricter than the general
                            // 85.
                            if (conf < 90)
                                continue;
                            if (!HasExplicitOriginEvidence(evidenceSource, evidence, proposedValue))
                            {
                                AppendLog("[MENŞEİ FINAL RED] " + product.UrunKodu + " / " + proposedValue + " / açık üretim ülkesi yazısı bulunmadı.");
                                continue;
                            }

                            // NormalizeCountryCode turns the proposed value into a code, and an
                            // empty result drops the correction. Image-based origin must also pass
                            // HasExplicitOriginImageTextEvidence with that code.
                            string originCode = NormalizeCountryCode(proposedValue);
                            if (string.IsNullOrWhiteSpace(originCode) || (IsImageEvidenceSource(evidenceSource) && !HasExplicitOriginImageTextEvidence(evidenceSource, evidence, originCode)))
                                continue;

                            // A free-text origin stores the code itself. A closed origin needs a
                            // matching entry from FindOriginEnumValue, otherwise replacement stays
                            // null.
                            if (attr.AllowCustom)
                                replacement = CreateSelection(attr, null, null, originCode);
                            else
                            {
                                TyAttributeValue originValue = FindOriginEnumValue(originCode, attr.Values);
                                if (originValue != null)
                                    replacement = CreateSelection(attr, originValue.Id, originValue.Value, null);
                            }
                        }
                        else if (attr.AllowCustom)
                        {
                            // For free-text attributes the order is reversed: customValue is tried
                            // before extractedValue. The trimmed result is shortened by
                            // LimitCustomAttributeValue.
                            string safeC = FirstNonEmpty(SafeString(jC["customValue"]), SafeString(jC["extractedValue"])).Trim();
                            if (!string.IsNullOrWhiteSpace(safeC))
                                replacement = CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, safeC));
                        }
                        else
                        {
                            // A missing valueId becomes 0, which turns off the id fallback below.
                            long valueId = jC["valueId"] == null ? 0L : jC["valueId"].Value<long>();
                            // The shortlist is rebuilt here, so the id fallback matches the same
                            // candidates the model was shown, give or take the current value.
                            List<TyAttributeValue> shortlist = ShortlistAttributeValues(product, attr, 8);

                            // Özellikle ürünün mevcut seçimi kısa-listeden taşarsa onu koru
                            AttributeSelection currentSelection = selections.FirstOrDefault(x => x.AttributeId == attr.AttributeId);
                            // As when building the request, the current value is appended when it
                            // is missing from the shortlist, so a valueId naming it can still
                            // resolve. Here no entry is removed first.
                            if (currentSelection != null && currentSelection.ValueId.HasValue && !shortlist.Any(x => x.Id == currentSelection.ValueId.Value))
                            {
                                TyAttributeValue currentVal = attr.Values == null ? null : attr.Values.FirstOrDefault(x => x.Id == currentSelection.ValueId.Value);
                                if (currentVal != null)
                                    shortlist.Add(currentVal);
                            }

                            string modelVal = SafeString(jC["extractedValue"]).Trim();
                            TyAttributeValue matchedVal = null;
                            // extractedValue is matched against the full attr.Values list. Only
                            // the valueId fallback is limited to the shortlist.
                            if (!string.IsNullOrWhiteSpace(modelVal))
                                matchedVal = FindBestEnumValue(modelVal, attr.Values);

                            // Model adı tam yazmadıysa ValueId'ye fallback dene
                            if (matchedVal == null && valueId > 0L)
                                matchedVal = shortlist.FirstOrDefault(x => x.Id == valueId);

                            // Son kez kapı: semantik uyumsuzluk varsa kabul etme
                            if (matchedVal != null && IsAiEnumSelectionSemanticallySupported(attr, matchedVal, evidence, false))
                                replacement = CreateSelection(attr, matchedVal.Id, matchedVal.Value, null);
                            else if (matchedVal != null)
                                AppendLog("[ÖZELLİK FINAL ANLAM RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + matchedVal.Value + " / kanıt seçilen değerin anlamını desteklemiyor.");
                        }

                        // Reached when no branch produced a value, for example an unmatched enum
                        // text, an unknown origin code or a semantic rejection.
                        if (replacement == null)
                            continue;

                        // oldText is empty when the attribute had no selection, so any non-empty
                        // replacement counts as a change.
                        AttributeSelection existing = selections.FirstOrDefault(x => x.AttributeId == attr.AttributeId);
                        string oldText = existing == null ? string.Empty : FirstNonEmpty(existing.ValueName, existing.CustomValue);
                        string newText = FirstNonEmpty(replacement.ValueName, replacement.CustomValue);

                        // Opsiyonel alanlarda final AI yalnız güvenli görsel kanıtıyla veya ürün metni desteğiyle değiştirilebilir.
                        if (!attr.Required &&
                            !IsSafeImageEvidenceForAttribute(attr.AttributeName, evidenceSource, evidence, proposedValue) &&
                            !ProductTextSupportsClaim(product, evidence, newText))
                        {
                            // The text-support check for optional attributes uses newText, the
                            // final value name, not the model's raw proposedValue.
                            AppendLog("[OPSİYONEL FINAL RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + newText + " / ürün metni veya kaynak alan doğrulamıyor.");
                            continue;
                        }

                        // Attributes flagged by RequiresStrictTextualAttributeEvidence need
                        // product-text support for newText. There are two exceptions, computed
                        // next.
                        if (RequiresStrictTextualAttributeEvidence(attr))
                        {
                            string normalizedNew = NormalizeText(newText);
                            // Exception one: a publication-language attribute may be set to
                            // Turkish without text support, but only when the product title is
                            // clearly Turkish.
                            bool allowedLanguageTurkish =
                                IsPublicationLanguageAttributeName(attr.AttributeName) &&
                                ProductTitleClearlyTurkish(product) &&
                                (normalizedNew == NormalizeText("Türkçe") ||
                                 normalizedNew == NormalizeText("Turkce") ||
                                 normalizedNew == NormalizeText("Turkish"));
                            // Exception two: a required set/single attribute may be set to a
                            // single-item value when the product text does not indicate a set.
                            // This mirrors the Tekli rule in TryResolveAttributeDirectly.
                            bool allowedSingleSet =
                                attr.Required &&
                                HasSetSingleChoice(attr) &&
                                !ProductTextExplicitlyIndicatesSet(product) &&
                                (normalizedNew == NormalizeText("Tekli") ||
                                 normalizedNew == NormalizeText("Tek") ||
                                 normalizedNew == NormalizeText("1'li") ||
                                 normalizedNew == NormalizeText("1 li"));

                            if (!allowedLanguageTurkish && !allowedSingleSet && !ProductTextSupportsClaim(product, evidence, newText))
                            {
                                AppendLog("[METİN FINAL RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + newText + " / ürün metni veya doğrulanmış web kanıtı desteklemiyor.");
                                continue;
                            }
                        }

                        // The comparison ignores case, so a correction whose text differs only in
                        // case, such as "siyah" to "Siyah", is neither applied nor counted, even
                        // if its value id differs.
                        if (!string.Equals(oldText, newText, StringComparison.OrdinalIgnoreCase))
                        {
                            // AddOrReplaceAttributeSelection writes into the caller's list, so
                            // later corrections in this loop and the Web Color step below see the
                            // updated selections.
                            AddOrReplaceAttributeSelection(selections, replacement);
                            correctionCount++;
                            AppendLog("[4B FINAL DÜZELTME] " + product.UrunKodu + " / " + attr.AttributeName + " : " + oldText + " -> " + newText + " / kaynak=" + evidenceSource);
                        }
                    }
                }

                // Düzeltmelerden sonra Web Color alanı ana Renk seçimiyle aynı renk ailesine getirilir.
                SynchronizeWebColorFromMainColor(product, attributes, selections);

                // The OK line is logged only when nothing changed. The return value is the same
                // either way.
                if (correctionCount == 0)
                {
                    AppendLog("[4B FINAL OK] " + product.UrunKodu + " / seçili özelliklerde açık çelişki yok.");
                }

                // Every path that does not throw returns true, so failures show up as exceptions,
                // never as false.
                return true;
            }
            catch (OperationCanceledException) when (_stopRequested || GetRunCancellationToken().IsCancellationRequested)
            {
                // Cancellation is rethrown unchanged only when a stop was requested or the run
                // token is cancelled. Any other OperationCanceledException falls through to the
                // general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a failed call or an unexpected reply shape, is logged
                // twice: first with full exception detail, then as a short warning line.
                AppendExceptionLog("4B FINAL KATEGORİ/ÖZELLİK KONTROLÜ / " + product.UrunKodu, ex);
                AppendLog("[4B FINAL KONTROL UYARISI] " + product.UrunKodu + " / " + ex.Message);
                // The wrapped exception keeps the original as its inner exception, and its message
                // states that the product was not saved.
                throw new Exception("Son özellik denetimi tamamlanamadı; ürün kaydedilmedi.", ex);
            }
        }

        /// <summary>
        /// Zorunlu enum alanını, direkt alan kanıtı varsa AI'ye bırakmadan çözer.
        /// </summary>
        private AttributeSelection TryResolveAttributeDirectly(ProductRecord product, TyCategoryAttribute attr)
        {
            // Renk alanında önce Trendyol renk değerleriyle açık renk, yoksa ürün metnindeki açık renk kanıtı aranır.
            if (IsColorAttributeName(attr.AttributeName))
            {
                // Color is looked for first among the Trendyol color values found in the product,
                // then as an explicit color in the product text.
                string colorValue = FindExplicitColorFromTrendyolValues(product, attr.Values);
                if (string.IsNullOrWhiteSpace(colorValue))
                    colorValue = ExtractExplicitColorFromProductText(product);

                if (!string.IsNullOrWhiteSpace(colorValue))
                {
                    // A free-text color attribute takes the found text directly, shortened by
                    // LimitCustomAttributeValue.
                    if (attr.AllowCustom)
                        return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, colorValue));

                    // If no closed value matches the color, the method does not return here but
                    // goes on to the later checks.
                    TyAttributeValue c = FindBestEnumValue(colorValue, attr.Values);
                    if (c != null)
                        return CreateSelection(attr, c.Id, c.Value, null);
                }
            }

            // Setli/Tekli seçenekli alanlarda ürün metni açıkça set belirtiyorsa Setli,
            // belirtmiyorsa ve alan zorunluysa Tekli değeri seçilir.
            if (HasSetSingleChoice(attr) && !IsPackageContentsAttributeName(attr.AttributeName))
            {
                // Package-contents attributes are excluded from the set/single rule even when they
                // offer those choices.
                if (ProductTextExplicitlyIndicatesSet(product))
                {
                    // The set value is looked up by the aliases "Setli" and "Set". With no
                    // matching value, resolution continues below.
                    TyAttributeValue setVal = FindEnumValueByAliases(attr.Values, new string[] { "Setli", "Set" });
                    if (setVal != null)
                        return CreateSelection(attr, setVal.Id, setVal.Value, null);
                }
                else if (attr.Required)
                {
                    // Single is chosen only for required attributes. An optional attribute without
                    // set evidence falls through to the generic steps.
                    TyAttributeValue singleVal = FindEnumValueByAliases(attr.Values, new string[] { "Tekli", "Tek", "1'li", "1 li" });
                    if (singleVal != null)
                        return CreateSelection(attr, singleVal.Id, singleVal.Value, null);
                }
            }

            // Sayısal yaş alanları ürünün kendi verisinden çözülür.
            if (IsNumericAgeAttribute(attr.AttributeName))
            {
                // A null result from the age resolver lets resolution continue to the later steps.
                AttributeSelection ageSelection = TryResolveAgeAttributeDirectly(product, attr);
                if (ageSelection != null)
                    return ageSelection;
            }

            // Yaş Grubu yalnız ürünün kendi metnindeki açık "X ay/yaş" kanıtından türetilir.
            if (IsAgeGroupAttributeName(attr.AttributeName))
            {
                // Age group is derived from the smallest explicit age in the product text, through
                // TryResolveAgeGroupAttributeForMonths.
                AttributeSelection ageGroupSelection = TryResolveAgeGroupAttributeDirectly(product, attr);
                if (ageGroupSelection != null)
                    return ageGroupSelection;
            }

            // Steps run in a fixed order and the first one that succeeds wins. A labeled
            // description line therefore overrides the generic value lookup below.
            AttributeSelection labeledSelection = TryResolveAttributeFromLabeledDescription(product, attr);
            if (labeledSelection != null)
                return labeledSelection;

            // With no likely product value, the method returns null, meaning no direct evidence
            // was found for this attribute.
            string productValue = GetLikelyProductValueForAttribute(product, attr.AttributeName);
            if (string.IsNullOrWhiteSpace(productValue))
                return null;

            if (attr.AllowCustom)
                return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, productValue));

            // FindBestEnumValue maps the free product text to a closed value. With no match, null
            // is returned.
            TyAttributeValue value = FindBestEnumValue(productValue, attr.Values);
            if (value != null)
                return CreateSelection(attr, value.Id, value.Value, null);

            return null;
        }

        /// <summary>
        /// The name is normalized and checked for fragments written both with plain ASCII letters
        /// and with Turkish letters, so the check holds whichever form NormalizeText produces.
        /// </summary>
        private static bool RequiresExplicitOptionalEvidence(string attributeName)
        {
            string n = NormalizeText(attributeName);
            return n.Contains("ithalatci") || n.Contains("ithalatçı") ||
                   n.Contains("uretici adi") || n.Contains("üretici adı") ||
                   n.Contains("uretici adres") || n.Contains("üretici adres") ||
                   n.Contains("tedarikci adres") || n.Contains("tedarikçi adres") ||
                   n.Contains("yetkili temsilci") ||
                   n.Contains("bakim talimat") || n.Contains("bakım talimat");
        }

        /// <summary>
        /// Menşei zorunlu alanı için açık üretim ülkesi kanıtı varsa model tahmini yerine o ülkeyi seçer.
        /// Zorunlu olmayan alanlara ülke atanmaz.
        /// </summary>
        private AttributeSelection TryResolveOriginAttributeDirectly(ProductRecord product, TyCategoryAttribute attr)
        {
            // Optional origin attributes are never filled here, and a null attr returns null.
            if (attr == null || !attr.Required)
                return null;

            // The origin code comes only from TryResolveExplicitOriginCode, and an empty result
            // means there is no explicit origin evidence.
            string code = TryResolveExplicitOriginCode(product);
            if (string.IsNullOrWhiteSpace(code))
                return null;

            // A free-text origin stores the code itself. A closed origin needs a value found by
            // FindOriginEnumValue, otherwise null is returned.
            if (attr.AllowCustom)
                return CreateSelection(attr, null, null, code);

            TyAttributeValue originValue = FindOriginEnumValue(code, attr.Values);
            if (originValue != null)
                return CreateSelection(attr, originValue.Id, originValue.Value, null);

            return null;
        }

        private static TyAttributeValue FindOriginEnumValue(string countryCode, List<TyAttributeValue> values)
        {
            if (values == null || values.Count == 0)
                return null;

            // Only two-character codes are looked up. A longer or empty value returns null before
            // any search.
            string code = NormalizeText(countryCode);
            if (code.Length != 2)
                return null;

            // Trendyol Menşei değerleri genelde "TR (Türkiye)" gibi kodla başlayan formattadır.
            TyAttributeValue byCode = values.FirstOrDefault(x =>
            {
                string v = NormalizeText(x.Value);
                // Accepted forms are an exact code or the code followed by a space, " -", "(" or
                // "-(". The first value in list order that matches wins.
                return v == code || v.StartsWith(code + " ") || v.StartsWith(code + " -") || v.StartsWith(code + "(") || v.StartsWith(code + "-(");
            });
            if (byCode != null)
                return byCode;

            // Türkiye için ülke adı fallback'i.
            if (code == "tr")
                return values.FirstOrDefault(x => NormalizeText(x.Value).Contains("turkiye") || NormalizeText(x.Value).Contains("turkey"));

            // Countries other than the Turkish special case have no name fallback, so an unmatched
            // code returns null.
            return null;
        }

        private static bool IsNumericAgeAttribute(string attributeName)
        {
            // Only exact names "yas" and "urun yasi" or names containing "yas araligi" count after
            // normalization, so a name like "yas grubu" is not treated as numeric.
            string n = NormalizeText(attributeName);
            // "Yaş Grubu" burada kategorik bir alan olduğu için numeric direct resolve'a alınmıyor.
            // Sadece sayısal/aralık yaş alanları (Yaş, Ürün Yaşı, Yaş Aralığı) için çalışır.
            return n == "yas" || n == "urun yasi" || n.Contains("yas araligi");
        }

        private static bool IsAgeGroupAttributeName(string attributeName)
        {
            // Any attribute name that contains "yas grubu" after normalization qualifies.
            return NormalizeText(attributeName).Contains("yas grubu");
        }

        /// <summary>
        /// Trendyol'un "Yaş Grubu" özniteliği (Bebek/Çocuk/Yetişkin) için ürün metnindeki
        /// açık en küçük yaşı (ay) yaş grubuna çevirir.
        /// </summary>
        private AttributeSelection TryResolveAgeGroupAttributeDirectly(ProductRecord product, TyCategoryAttribute attr)
        {
            // No explicit minimum age in the product, or a null attr, gives null.
            int? minMonths = TryExtractExplicitMinimumAgeMonths(product);
            if (!minMonths.HasValue || attr == null)
                return null;
            return TryResolveAgeGroupAttributeForMonths(minMonths.Value, attr);
        }

        /// <summary>
        /// Ay cinsinden yaşı Bebek (36 ay altı), Çocuk (216 ay altı) veya Yetişkin grubuna eşler.
        /// </summary>
        private AttributeSelection TryResolveAgeGroupAttributeForMonths(int sourceMonths, TyCategoryAttribute attr)
        {
            if (attr == null)
                return null;

            // The thresholds are exclusive: 24 months gives bebek, 36 months gives cocuk, 120
            // months gives cocuk, and 216 months gives yetiskin.
            string wanted = sourceMonths < 36 ? "bebek" : sourceMonths < 216 ? "cocuk" : "yetiskin";

            if (attr.AllowCustom)
            {
                // Free-text attributes get the display form with Turkish letters rather than the
                // ASCII key used for matching.
                return CreateSelection(attr, null, null, LimitCustomAttributeValue(attr,
                    wanted == "bebek" ? "Bebek" :
                    wanted == "cocuk" ? "Çocuk" : "Yetişkin"));
            }

            TyAttributeValue value = null;
            if (attr.Values != null)
                value = attr.Values.FirstOrDefault(x => NormalizeText(x.Value).Contains(wanted));
            if (value == null)
                return null;

            return CreateSelection(attr, value.Id, value.Value, null);
        }
    }
}
