/*
 * Asks a chat model to choose Trendyol category attribute values for one product, then screens
 * every proposed value against the product's own evidence before accepting it. The method builds a
 * JSON prompt from the product's text fields and the unresolved attributes, including a shortlist
 * of candidate values for each attribute. It sends that prompt with the product images and one of
 * two system instructions: a normal resolution round or a required-attribute repair round. If the
 * reply is not valid JSON, it retries once with a larger output budget. Each returned selection
 * must then pass confidence floors, evidence-source rules, image and text grounding checks and
 * origin-specific checks, and it must map to a real enum value or a custom value. Any exception is
 * logged, and the selections gathered up to that point are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Linq;
using System.Data.SQLite;
using WinF = System.Windows.Forms;
using Drw = System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Apis.Auth.OAuth2;
using System.ClientModel;
using OpenAI.Chat;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        private const int SelectedStoreProductProcessBatchSize = 100;
        /// <summary>
        /// Model identifier placed in the "model" field of the chat payload built below.
        /// </summary>
        private const string AiChatModel = "qwen3.5:9b";
        /// <summary>
        /// Returns only the selections that survive every filter. The list is empty when the reply
        /// has no selections array, when nothing passes the filters, or when the call fails before
        /// any selection is added. requiredRepair switches both the system instruction and several
        /// of the acceptance thresholds.
        /// </summary>
        private async Task<List<AttributeSelection>> ResolveAttributeBatchWithAiAsync(
            ProductRecord product,
            CategoryCandidate category,
            List<TyCategoryAttribute> unresolved,
            string healingReason,
            bool requiredRepair)
        {
            var result = new List<AttributeSelection>();
            var attributePromptItems = new JArray();
            // Records exactly which shortlisted values were shown to the model for each attribute,
            // so that a returned valueId is accepted only if it was among them. Origin attributes,
            // custom-allowed attributes and attributes with no values never get an entry here, so
            // an id returned for them matches nothing.
            var presentedAttributeValues = new Dictionary<long, List<TyAttributeValue>>();
            foreach (TyCategoryAttribute attribute in unresolved)
            {
                var item = new JObject
                {
                    ["attributeId"] = attribute.AttributeId,
                    ["name"] = attribute.AttributeName,
                    ["required"] = attribute.Required,
                    ["allowCustom"] = attribute.AllowCustom,
                    ["slicer"] = attribute.Slicer,
                    ["varianter"] = attribute.Varianter
                };
                // Only required attributes carry the fallback-policy text, which the repair
                // instruction tells the model to apply when explicit evidence is missing.
                if (attribute.Required)
                {
                    string requiredRulePrompt = GetRequiredBusinessRulePrompt(attribute.AttributeName);
                    if (!string.IsNullOrWhiteSpace(requiredRulePrompt))
                        item["requiredFallbackPolicy"] = requiredRulePrompt;
                }
                string attributeRulePrompt = GetConfiguredAttributeRuleText(attribute.AttributeName);
                if (!string.IsNullOrWhiteSpace(attributeRulePrompt))
                    item["isKurali"] = attributeRulePrompt;
                // Origin attributes get a format hint instead of candidate values. Their answers
                // are resolved later through country-code normalization, not through a valueId.
                if (IsOriginAttributeName(attribute.AttributeName))
                    item["expectedValueFormat"] = "ISO-2 country code; explicit evidence required";
                else if (!attribute.AllowCustom && attribute.Values != null && attribute.Values.Count > 0)
                {
                    // The shortlist is stored even when it is empty, and an empty stored list
                    // makes every returned valueId for that attribute fail the presented-value
                    // lookup further down.
                    List<TyAttributeValue> values = ShortlistAttributeValues(product, attribute, TrendyolMatchTuning.AttributeValueCandidateMax);
                    presentedAttributeValues[attribute.AttributeId] = values;
                    if (values.Count > 0)
                    {
                        var candidateValues = new JArray();
                        foreach (TyAttributeValue value in values)
                            candidateValues.Add(new JObject { ["id"] = value.Id, ["value"] = value.Value });
                        item["candidateValues"] = candidateValues;
                    }
                    else
                        item["candidateValuesOmitted"] = "no evidence-ranked option; return extractedValue only when product evidence is explicit";
                    // Tells the model the list was cut short; for example, an attribute with 300
                    // values of which 40 were shortlisted sends true.
                    item["hasMoreValues"] = attribute.Values.Count > values.Count;
                }
                attributePromptItems.Add(item);
            }
            // Product fields are passed through CleanAiText with per-field length limits, such as
            // 4000 for the description and 5000 for the web evidence. A null category sends an
            // empty path rather than failing.
            var prompt = new JObject
            {
                ["productName"] = CleanAiText(product.UrunAdi, SourceCategoryEvidenceDescriptionLength),
                ["sourceCategory"] = CleanAiText(product.KategoriYolu, SourceCategoryEvidenceDescriptionLength),
                ["trendyolCategory"] = category == null ? string.Empty : CleanAiText(category.FullPath, 500),
                ["description"] = CleanAiText(product.Aciklama, 4000),
                ["sourceColor"] = CleanAiText(product.Renk, 100),
                ["sourceSize"] = CleanAiText(product.Beden, 100),
                ["sourceWidth"] = CleanAiText(product.En, 100),
                ["sourceLength"] = CleanAiText(product.Boy, 100),
                ["sourceHeight"] = CleanAiText(product.Yukseklik, 100),
                ["verifiedWebEvidence"] = CleanAiText(product.WebEvidence, 5000),
                ["previousRejectReason"] = healingReason ?? string.Empty,
                ["attributes"] = attributePromptItems
            };
            // The repair instruction resolves only missing required fields, permits a generic
            // value marked required_general, and tells the model to leave out any attribute with
            // no usable general candidate. The normal instruction forbids required_general and
            // demands explicit evidence even for required fields. Both ask for the same compact
            // selections JSON that the loop below parses.
            string systemMsg = requiredRepair
                ? "Sen Trendyol zorunlu özellik hakemisin. Yalnız input.attributes içindeki EKSİK ZORUNLU alanları çöz. Sabit ürün şeması veya ürün türüne özel kural kullanma. Her alanı ürün adı, açıklama, kaynak alanlar, görsel ve o alanın candidateValues listesini birlikte değerlendirerek çöz. candidateValues varsa yalnız o listedeki gerçek valueId'yi seç. Bir attribute requiredFallbackPolicy taşıyorsa açık kanıt bulunamadığında o sırayı aynen uygula; bu politika kullanıcının genel iş kuralıdır. Açık kanıt yoksa yalnız Belirtilmemiş/Diğer/Yok/Standart/Tek Ebat gibi anlamı açık genel bir aday seçilebilir ve evidenceSource=required_general yazılır. Genel aday da yoksa attribute'u cevapta hiç döndürme; uygulama bunu kategori uyumsuzluğu sayıp başka kategori arayacaktır. En yakın, ilk veya en küçük değeri seçme. Paket İçeriği; renk/çeşit/model sayısı değildir. Yalnız 'X adet/X parça/X'li paket' gibi açık paket adedi kanıtıdır. Menşei için marka ülkesi, barkod/GTIN öneki, dil, bayrak veya şirket merkezi kanıt değildir. Rastgele ID üretme ve liste dışına çıkma. Ürün kanıtında değer açık fakat adaylarda yoksa valueId=0 ve extractedValue döndür. candidateValues hiç verilmemişse açık ürün kanıtı yokken değer uydurma; uygulama tam Trendyol listesinden son kurtarmayı kendisi yapacaktır. Ambalaj veya ürün üzerinde açıkça okunan yazı için evidenceSource=image_text ve evidence alanında okunan kısa ifadeyi kullan; yalnız fiziksel görünüşten çıkarım için image_visual kullan. Menşei ancak metinde ya da görsel yazıda 'Made in ...', 'Menşei: ...' veya eşdeğer açık ülke etiketi varsa ISO-2 extractedValue ile dönebilir; bayrak, marka veya görünüşten ülke tahmin etme. verifiedWebEvidence doğrulanmış web araştırması sonucudur; ürün metninde bulunmayan bir bilgi orada açıkça geçiyorsa bu geçerli kanıttır ve evidenceSource=web yazılır. Boşsa yok say, ondan çıkarım uydurma. Marka eşleştirmesi YAPMA. Sadece kompakt JSON döndür: {\"selections\":[{\"attributeId\":1,\"valueId\":2,\"confidence\":90,\"evidenceSource\":\"text\",\"evidence\":\"kısa dayanak\"}]}."
                : "Sen kategoriye özel dinamik Trendyol ürün özellik çözücüsüsün. Sabit bir ürün şeması kullanma; yalnız input.attributes içinde o ürün için verilen gerçek attribute'ları çöz. Marka eşleştirmesi YAPMA. Ürün adı, TEMİZLENMİŞ açıklama, kaynak alanlar ve eklenen ürün görsellerini birlikte değerlendir. Görselden parça/adet, ürün tipi, materyal, renk, desen ve input'taki başka bir attribute açıkça anlaşılabiliyorsa kullanabilirsin. HTML/CSS font-size, px, stil sayıları, URL parçaları veya bir ölçünün içindeki sayıyı başka bir sayısal attribute'a kanıt sayma. Örneğin 12px ifadesi Parça Sayısı=12 kanıtı DEĞİLDİR. Ölçü 28x28 ise bu da Parça Sayısı=28 anlamına gelmez. Paket İçeriği; renk sayısı, farklı çeşit/model sayısı, yaş, ölçü veya ağırlık değildir. Yalnız açıkça pakette kaç adet/parça satıldığını söyleyen kanıt kullanılabilir. Örneğin '3 farklı renk' Paket İçeriği=3'lü anlamına gelmez. Her seçimde evidenceSource/evidence ile gerçek dayanağı belirt. evidence en fazla 8 kelime olsun. Ambalaj veya ürün üzerinde açıkça OKUNAN yazı için evidenceSource=image_text kullan ve evidence alanına okunan kısa ifadeyi aynen yaz; yalnız fiziksel görünüşten çıkarım için evidenceSource=image_visual kullan. sourceColor yalnız ürünün genel renk alanıdır; Kasa Renk, Kordon Renk ve Web Color'a otomatik kopyalama. Bu alt renk alanlarını yalnız ürün adı/açıklama/görsel açıkça destekliyorsa o renkle doldur. AYDINLATMA ÜRÜNLERİNDE IŞIK RENGİ İLE ÜRÜN RENGİ AYRI ŞEYLERDİR. '6500K Beyaz Işık', '3200K Gün Işığı', 'Sıcak Beyaz', 'Soğuk Beyaz' ifadeleri ışığın rengidir ve yalnız Renk Sıcaklığı alanına yazılır; Renk veya Web Color alanına ASLA yazılmaz. Ürünün Renk değeri gövde/kasa rengidir: 'Siyah Kasa', 'Kasa Rengi: Siyah' ifadesi Renk=Siyah demektir. Başlıkta iki renk birden geçiyorsa hangisinin gövdeye hangisinin ışığa ait olduğunu ayırt et. verifiedWebEvidence doğrulanmış web araştırması sonucudur; ürün metninde bulunmayan bir bilgi orada açıkça geçiyorsa bu geçerli kanıttır ve evidenceSource=web yazılır. Boşsa yok say, ondan çıkarım uydurma. Boş veya gereksiz JSON alanlarını hiç yazma. valueId kullanıyorsan boş extractedValue/customValue yazma; customValue kullanıyorsan valueId yazma. allowCustom=false ve candidateValues varsa doğru karşılığın gerçek valueId'sini mutlaka o listeden seç. İlk değeri, en küçük sayıyı veya rastgele bir seçeneği asla seçme. Adaylarda karşılık yok ama ürün değeri açıkça biliniyorsa valueId=0 bırak ve extractedValue döndür; uygulama yalnız güvenli tam eşleşmeyi doğrulayacak. allowCustom=true ise valueId=0 bırak ve customValue'ı gerçek ürün bilgisine göre doldur. Bir alan belirsizse ZORUNLU OLSA BİLE bu normal özellik turunda hiç döndürme. Bu turda evidenceSource=required_general KULLANMA; zorunlu genel değerleri uygulama daha sonra ayrı tamamlayacaktır. ÖNEMLİ: required=true olması genel değere otomatik gitme sebebi DEĞİLDİR. Önce ürün adı, açıklama, kaynak alanlar ve görselde her attribute için açık kanıt ara. Örneğin başlıkta Kırmızı yazıyorsa Renk/Kasa Renk/Kordon Renk/Web Color için uygun gerçek Kırmızı adayı varken Çok Renkli/Altın gibi genel veya rastgele değer seçme. Ürün kanıtı yoksa Belirtilmemiş/Standart/Evrensel/Diğer/Yok/Tek Ebat gibi bir değeri de sırf zorunlu diye seçme. Menşei için ürün metninde veya görsel üzerindeki yazıda 'Made in ...', 'Menşei: ...', 'Country of origin: ...' gibi açık ülke kanıtı varsa ISO-2 extractedValue döndür. Bayrak, marka veya ürün görünüşünden ülke tahmin etme; barkod/GTIN ülke öneki, marka kökeni, internet alan adı ve şirket merkezi de menşei kanıtı değildir; açık kanıt yoksa bu turda hiç döndürme. Yaş gibi açık kaynak ifadelerinde anlamı koru; '3 yaş üzeri' değerini daha küçük yaşa indirme. Sadece kompakt JSON döndür: {\"selections\":[{\"attributeId\":1,\"valueId\":2,\"confidence\":90,\"evidenceSource\":\"text\",\"evidence\":\"kısa dayanak\"}]}.";

            // The operation code and label are passed to the server call together with the product
            // code; the retry reuses the code and adds a suffix to the label.
            string operation = requiredRepair ? "TY_REQUIRED_REPAIR" : "TY_ATTRIBUTES";
            string operationLabel = requiredRepair ? "Trendyol eksik zorunlu özellik hakemi" : "Trendyol özellik eşleştirme";
            // Multimodal user message: one text part holding the serialized prompt, then one
            // image_url part for each URL that GetDynamicAiImageUrls yields.
            var userContent = new JArray();
            userContent.Add(new JObject { ["type"] = "text", ["text"] = prompt.ToString(Formatting.None) });
            foreach (string imageUrl in GetDynamicAiImageUrls(product))
                userContent.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = imageUrl, ["detail"] = "auto" } });

            // Temperature 0 and the json_object response format ask for a deterministic, JSON-only
            // reply; the first attempt allows 2000 tokens.
            var payload = new JObject
            {
                ["model"] = AiChatModel,
                ["max_tokens"] = 2000,
                ["temperature"] = 0,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = systemMsg },
                    new JObject { ["role"] = "user", ["content"] = userContent }
                }
            };
            try
            {
                JObject data = await CallQwenViaServerAsync("chat/completions", operation, payload, product.UrunKodu, operationLabel);
                JObject answer;
                try
                {
                    answer = ParseChatJson(data);
                }
                catch (JsonReaderException)
                {
                    // A longer attribute answer can be truncated before valid JSON closes.
                    // Retry the same attribute request once with a larger budget.
                    AppendLog("[AI JSON TEKRAR] " + product.UrunKodu + " / özellik cevabı yarım kaldı; daha geniş çıkışla tekrar deneniyor.");
                    // The payload is changed in place, so the retry sends the same prompt with
                    // 3500 tokens and an extra compactness sentence added to the system message.
                    // Only one retry is made; a second parse failure falls through to the outer
                    // catch.
                    payload["max_tokens"] = 3500;
                    var messages = payload["messages"] as JArray;
                    if (messages != null && messages.Count > 0 && messages[0]["content"] != null)
                        messages[0]["content"] = SafeString(messages[0]["content"]) + " Cevabı kompakt tut; yalnız gerekli seçimleri yaz ve JSON'u mutlaka tamamla.";
                    data = await CallQwenViaServerAsync("chat/completions", operation, payload, product.UrunKodu, operationLabel + " JSON tekrar");
                    answer = ParseChatJson(data);
                }
                // A reply without a selections array yields an empty result rather than an error.
                JArray selections = answer["selections"] as JArray;
                if (selections == null)
                    return result;

                foreach (JToken s in selections)
                {
                    // A missing attributeId reads as 0. Ids that are not in the unresolved list
                    // are skipped, so the model cannot add attributes it was not asked about.
                    long attrId = s["attributeId"] == null ? 0 : s["attributeId"].Value<long>();
                    TyCategoryAttribute attr = unresolved.FirstOrDefault(x => x.AttributeId == attrId);
                    if (attr == null)
                        continue;

                    // Confidence floors: the normal round requires at least 60, and optional
                    // attributes require at least 75 in either mode. A required attribute in
                    // repair mode has no floor, so a confidence of 55 passes there but is dropped
                    // in a normal round, while an optional attribute at 70 is dropped in both.
                    int aiConfidence = s["confidence"] == null ? 0 : s["confidence"].Value<int>();
                    if (!requiredRepair && aiConfidence < 60)
                        continue;

                    // Optional attributes need higher confidence than required ones.
                    if (!attr.Required && aiConfidence < 75)
                        continue;

                    // When both are present, valueName takes extractedValue before customValue.
                    long valueId = s["valueId"] == null ? 0 : s["valueId"].Value<long>();
                    string customValue = SafeString(s["customValue"]).Trim();
                    string valueName = FirstNonEmpty(new[] { SafeString(s["extractedValue"]).Trim(), customValue }).Trim();
                    string evidenceSource = NormalizeText(SafeString(s["evidenceSource"]));
                    string evidence = SafeString(s["evidence"]).Trim();
                    // A general required value needs a required attribute and the required_general
                    // source. It bypasses the empty-evidence check and the source whitelist below,
                    // whichever mode is active.
                    bool generalRequiredValue = attr.Required && evidenceSource == "required_general";
                    if (!generalRequiredValue && string.IsNullOrWhiteSpace(evidence))
                        continue;
                    // Apart from general required values, only text, image, source-field and web
                    // sources pass. These are compared after NormalizeText.
                    if (!generalRequiredValue && evidenceSource != "text" && !IsImageEvidenceSource(evidenceSource) && evidenceSource != "source field" && evidenceSource != "source_field" && evidenceSource != "web")
                        continue;
                    // In repair mode, image-based picks for required non-origin attributes skip
                    // the image safety guard, and that acceptance is logged. Otherwise image
                    // evidence must pass either the per-attribute image check or a product-text
                    // check.
                    bool skipStrictOptionalImageGuard = requiredRepair && attr.Required && !IsOriginAttributeName(attr.AttributeName);
                    if (IsImageEvidenceSource(evidenceSource) && !skipStrictOptionalImageGuard && !IsSafeImageEvidenceForAttribute(attr.AttributeName, evidenceSource, evidence, valueName)
                        && !ProductTextSupportsClaim(product, evidence, valueName))
                    {
                        AppendLog("[GÖRSEL KANIT RED] " + product.UrunKodu + " / " + attr.AttributeName + " / yalnız görselden güvenle çıkarılamaz.");
                        continue;
                    }
                    if (IsImageEvidenceSource(evidenceSource) && skipStrictOptionalImageGuard)
                        AppendLog("[ZORUNLU GÖRSEL KABUL] " + product.UrunKodu + " / " + attr.AttributeName + " / zorunlu hakemin gerçek Trendyol seçimi korunuyor.");
                    // Optional attributes must be grounded in the product itself.
                    if (!attr.Required && !IsSafeImageEvidenceForAttribute(attr.AttributeName, evidenceSource, evidence, valueName))
                    {
                        // When the model gave only a valueId, the value name is looked up in the
                        // full attr.Values list so the text check has something to compare
                        // against.
                        string proposedValue = valueName;
                        if (string.IsNullOrWhiteSpace(proposedValue) && valueId > 0)
                        {
                            TyAttributeValue matched = attr.Values == null ? null : attr.Values.FirstOrDefault(x => x.Id == valueId);
                            if (matched != null) proposedValue = matched.Value;
                        }
                        if (!ProductTextSupportsClaim(product, evidence, proposedValue))
                        {
                            AppendLog("[OPSİYONEL KANIT RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + proposedValue + " / ürün metni veya kaynak alan doğrulamıyor.");
                            continue;
                        }
                    }
                    // Attributes flagged for strict textual evidence must be confirmed by the
                    // product text, apart from the two defaults computed next.
                    if (!generalRequiredValue && RequiresStrictTextualAttributeEvidence(attr))
                    {
                        string proposedValue = valueName;
                        if (string.IsNullOrWhiteSpace(proposedValue) && valueId > 0)
                        {
                            TyAttributeValue matched = attr.Values == null ? null : attr.Values.FirstOrDefault(x => x.Id == valueId);
                            if (matched != null) proposedValue = matched.Value;
                        }
                        // Türkçe is accepted for a publication-language attribute without textual
                        // proof when the product title is clearly Turkish.
                        bool turkishPublicationLanguage = IsPublicationLanguageAttributeName(attr.AttributeName)
                            && ProductTitleClearlyTurkish(product)
                            && NormalizeText(proposedValue) == NormalizeText("Türkçe");
                        // A required set/single choice may stay "Tekli" when the product
                        // text does not explicitly indicate a set.
                        bool setSingleChoiceDefault = HasSetSingleChoice(attr)
                            && attr.Required
                            && !ProductTextExplicitlyIndicatesSet(product)
                            && NormalizeText(proposedValue) == NormalizeText("Tekli");
                        // If neither default applies, the claim must be supported by the product
                        // text, or the selection is logged and dropped.
                        if (!turkishPublicationLanguage && !setSingleChoiceDefault && !ProductTextSupportsClaim(product, evidence, proposedValue))
                        {
                            AppendLog("[METİN KANIT RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + proposedValue + " / ürün metninde doğrulanamadı.");
                            continue;
                        }
                    }
                    // Origin handling: it needs confidence of at least 90 in both modes, explicit
                    // origin evidence, and a value that normalizes to a country code. The branch
                    // always ends with continue, so the generic custom and enum branches never see
                    // origin attributes.
                    if (IsOriginAttributeName(attr.AttributeName))
                    {
                        if (aiConfidence < 90)
                            continue;
                        if (!HasExplicitOriginEvidence(evidenceSource, evidence, valueName))
                        {
                            AppendLog("[MENŞEİ KANIT RED] " + product.UrunKodu + " / " + valueName + " / marka, barkod veya ülke tahmini menşei sayılmadı.");
                            continue;
                        }

                        string countryCode = NormalizeCountryCode(valueName);
                        if (string.IsNullOrWhiteSpace(countryCode))
                            continue;

                        // With custom values allowed, the normalized country code itself is
                        // stored. Otherwise an enum match is required, and without one nothing is
                        // added for this attribute.
                        TyAttributeValue enumValue = FindOriginEnumValue(countryCode, attr.Values);
                        if (attr.AllowCustom)
                        {
                            AttributeSelection selection = CreateSelection(attr, null, null, countryCode);
                            result.Add(selection);
                            if (!generalRequiredValue)
                                AppendLog("[AI ÖZELLİK] " + product.UrunKodu + " / " + attr.AttributeName + " = " + FirstNonEmpty(new[] { selection.ValueName, selection.CustomValue }) + " / kaynak=" + evidenceSource);
                        }
                        else if (enumValue != null)
                        {
                            AttributeSelection selection = CreateSelection(attr, enumValue.Id, enumValue.Value, null);
                            result.Add(selection);
                            if (!generalRequiredValue)
                                AppendLog("[AI ÖZELLİK] " + product.UrunKodu + " / " + attr.AttributeName + " = " + selection.ValueName + " / kaynak=" + evidenceSource);
                        }
                        continue;
                    }

                    // For custom-allowed attributes, customValue is preferred over extractedValue.
                    // A required_general answer must look like a generic fallback such as those
                    // listed in the repair instruction, and the kept value passes through
                    // LimitCustomAttributeValue.
                    if (attr.AllowCustom)
                    {
                        string custom = FirstNonEmpty(new[] { customValue, valueName }).Trim();
                        if (generalRequiredValue && !LooksGenericFallbackCandidate(custom))
                        {
                            AppendLog("[ZORUNLU GENEL RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + custom + " / kanıtsız özel değer kabul edilmedi.");
                            continue;
                        }
                        if (!string.IsNullOrWhiteSpace(custom))
                        {
                            AttributeSelection selection = CreateSelection(attr, null, null, LimitCustomAttributeValue(attr, custom));
                            result.Add(selection);
                            if (!generalRequiredValue)
                                AppendLog("[AI ÖZELLİK] " + product.UrunKodu + " / " + attr.AttributeName + " = " + selection.CustomValue + " / kaynak=" + evidenceSource);
                        }
                    }
                    else
                    {
                        // An id match is looked up only among the presented values. A non-empty
                        // name then overrides it through FindBestEnumValue over the full value
                        // list. For example, valueId 5 with extractedValue "Kırmızı" uses the name
                        // match when one exists and keeps the id match otherwise.
                        TyAttributeValue matched = null;
                        if (valueId > 0)
                        {
                            List<TyAttributeValue> presentedValues;
                            if (!presentedAttributeValues.TryGetValue(attr.AttributeId, out presentedValues))
                                presentedValues = new List<TyAttributeValue>();
                            matched = presentedValues.FirstOrDefault(x => x.Id == valueId);
                        }
                        if (!string.IsNullOrWhiteSpace(valueName))
                        {
                            TyAttributeValue nameMatch = FindBestEnumValue(valueName, attr.Values);
                            if (nameMatch != null) matched = nameMatch;
                        }
                        if (matched != null)
                        {
                            // Even a real enum value is rejected when its meaning is not backed by
                            // the evidence; for generic required values, the flag is passed
                            // through to that check.
                            if (!IsAiEnumSelectionSemanticallySupported(attr, matched, evidence, generalRequiredValue))
                            {
                                AppendLog("[ÖZELLİK ANLAM RED] " + product.UrunKodu + " / " + attr.AttributeName + " = " + matched.Value + " / kanıt seçilen değerin anlamını desteklemiyor: " + TruncateDetailedLogText(evidence, SourceCategoryEvidenceDescriptionLength));
                                continue;
                            }
                            AttributeSelection selection = CreateSelection(attr, matched.Id, matched.Value, null);
                            result.Add(selection);
                            // Accepted values are logged only when they come from real evidence;
                            // generic required fallbacks are added silently in every branch.
                            if (!generalRequiredValue)
                                AppendLog("[AI ÖZELLİK] " + product.UrunKodu + " / " + attr.AttributeName + " = " + matched.Value + " / kaynak=" + evidenceSource);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, parse and conversion failures all end here. The exception is logged in
                // detail and also as a short message, and the selections collected before the
                // failure are still returned.
                AppendExceptionLog("ÖZELLİK AI / " + product.UrunKodu, ex);
                AppendLog("Özellik AI hatası: " + ex.Message);
            }
            return result;
        }
    }
}
