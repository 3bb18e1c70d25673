/*
 * Chooses a Trendyol category for a product and works out the country-of-origin code to send with
 * it. SelectCategoryAsync runs the category steps in order: vector candidates, a final model pick
 * over the top five, an audit of that pick, a product-identity fallback, a wider pick over up to
 * twenty candidates, and finally a full catalog scan. The first step that yields a category wins,
 * and null means none was accepted. The audit only confirms or rejects the proposed category and
 * never swaps it. The origin helpers look first for an explicit code in the product name and
 * description, then at attribute selections or a verified match, and otherwise fall back to
 * StoreFrontCode.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Properties;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Matches whole words by padding both sides with spaces, ignoring case. For example, text
        /// "cam bardak seti" and phrase "bardak" match because " cam bardak seti " contains "
        /// bardak ", while "bardaklar" would not match. Only spaces act as word boundaries, so
        /// punctuation touching a word blocks a match. Empty or whitespace input on either side
        /// returns false.
        /// </summary>
        private static bool ContainsCategoryEvidencePhrase(string text, string phrase)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(phrase)) { return false; }
            return (" " + text + " ").IndexOf(" " + phrase + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// If the whole leaf is not found, splits it on " ve ", " veya ", "&amp;" or "/" and
        /// accepts any part of at least 5 characters found as a whole phrase. For example, "Tabak
        /// ve Kase" tests only "Tabak", because "Kase" is under 5 characters.
        /// </summary>
        private static bool TextSupportsCategoryLeaf(string text, string leaf)
        {
            if (ContainsCategoryEvidencePhrase(text, leaf)) { return true; }
            return Regex.Split(leaf, @"\s+(?:ve|veya)\s+|\s*&\s*|\s*/\s*").Select(x => x.Trim()).Where(x => x.Length >= 5).ToArray().Any(x => ContainsCategoryEvidencePhrase(text, x));
        }

        /// <summary>
        /// Returns true only when the proposal already has confidence of at least 90 and the leaf
        /// category name is backed by both the title and the description. It tries three tests in
        /// turn: an exact phrase match, fuzzy token-set scores, and then all meaningful leaf
        /// tokens.
        /// </summary>
        private static bool HasStrongTextEvidenceForCategory(ProductRecord product, CategoryCandidate proposed)
        {
            if (product == null || proposed == null || proposed.Confidence < 90) { return false; }
            string leaf = NormalizeCategoryEvidenceText(GetCategoryListName(proposed.FullPath));
            string title = NormalizeCategoryEvidenceText(CleanAiText(product.UrunAdi, 500));
            string description = NormalizeCategoryEvidenceText(CleanAiText(product.Aciklama, 4000));
            // Both the title and the description must be non-empty after normalizing, so a product
            // with no description can never get strong evidence.
            if (leaf.Length < 3 || title.Length == 0 || description.Length == 0) { return false; }
            string[] leafTokens = leaf.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A single-word leaf shorter than 6 characters, such as "tabak", counts as too
            // ambiguous to prove anything from text alone.
            if (leafTokens.Length == 1 && leafTokens[0].Length < 6) { return false; }
            if (ContainsCategoryEvidencePhrase(title, leaf) && ContainsCategoryEvidencePhrase(description, leaf)) { return true; }

            // FuzzySharp TokenSetRatio returns 0–100, and both scores must reach 90, so a match in
            // the title alone is not enough.
            int titleScore = FuzzySharp.Fuzz.TokenSetRatio(title, leaf);
            int descriptionScore = FuzzySharp.Fuzz.TokenSetRatio(description, leaf);
            if (titleScore >= 90 && descriptionScore >= 90) { return true; }

            // These generic words are removed before the token test so that words like "set" or
            // "oyuncak" cannot satisfy the evidence rule by themselves.
            HashSet<string> genericTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "urun", "urunler", "urunleri", "diger", "genel", "model", "modelleri", "set", "seti", "takim", "takimi", "aksesuar", "oyuncak", "ekipman" };
            // Keeps distinct tokens of at least 4 characters that are not generic. For example,
            // "pelus oyuncak seti" leaves only "pelus".
            string[] meaningfulTokens = leaf.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length >= 4 && !genericTokens.Contains(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (meaningfulTokens.Length == 0) { return false; }
            // Continuing that example, the single token "pelus" has 5 characters, which is under
            // 6, so the result is false.
            if (meaningfulTokens.Length == 1 && meaningfulTokens[0].Length < 6) { return false; }
            return meaningfulTokens.All(x => ContainsCategoryEvidencePhrase(title, x)) && meaningfulTokens.All(x => ContainsCategoryEvidencePhrase(description, x));
        }

        /// <summary>
        /// Asks the chat model to confirm or reject the proposed category. It returns the same
        /// proposed object with its Confidence replaced by the audit confidence when the model
        /// confirms with at least 75. Every other outcome returns null, except
        /// TransientAiException, which propagates to the caller.
        /// </summary>
        private async Task<CategoryCandidate> AuditFinalCategoryAsync(ProductRecord product, List<CategoryCandidate> candidates, CategoryCandidate proposed, string healingReason)
        {
            if (proposed == null || candidates == null || candidates.Count == 0) { return null; }
            // When the scan-attempt check fails, the audit is skipped and null is returned without
            // calling the model.
            if (!TryConsumeCategoryScanAttempt(product, "yaprak denetimi")) { return null; }
            bool strongTextEvidence = HasStrongTextEvidenceForCategory(product, proposed);

            // Option ids are 1-based list positions, which leaves 0 free to mean rejection.
            Dictionary<int, CategoryCandidate> byOption = new Dictionary<int, CategoryCandidate>();
            JArray options = new JArray();
            int proposedOptionId = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                int optionId = i + 1;
                CategoryCandidate candidate = candidates[i];
                byOption[optionId] = candidate;
                // If no candidate has the proposed CategoryId, proposedOptionId stays 0. The model
                // can then only return 0 or another id, and both are rejected below, so the audit
                // returns null.
                if (candidate.CategoryId == proposed.CategoryId) { proposedOptionId = optionId; }
                // Scores are rounded to 4 decimals and the path is trimmed to 500 characters to
                // keep the prompt compact.
                options.Add(new JObject { ["optionId"] = optionId, ["vectorRank"] = candidate.VectorRank, ["semanticScore"] = Math.Round(candidate.ProductScore, 4), ["sourceCategorySupport"] = Math.Round(candidate.SourceCategoryScore, 4), ["categoryPath"] = CleanAiText(candidate.FullPath, 500) });
            }

            // The strong-text flag is passed only as a hint. The prompt tells the model not to
            // treat it as automatic approval.
            JObject input = new JObject
            {
                ["proposedOptionId"] = proposedOptionId,
                ["proposedCategoryName"] = CleanAiText(proposed.FullPath, 500),
                ["productName"] = CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength),
                ["sourceCategory"] = CleanAiText(product.KategoriYolu, ProductTechnicalLineMaxLength),
                ["description"] = CleanAiText(product.Aciklama, 2600),
                ["color"] = CleanAiText(product.Renk, 120),
                ["size"] = CleanAiText(product.Beden, 120),
                ["verifiedWebEvidence"] = CleanAiText(product.WebEvidence, 5000),
                ["previousRejectReason"] = healingReason ?? string.Empty,
                ["strongTextEvidenceForProposedCategory"] = strongTextEvidence,
                ["candidates"] = options
            };

            // Temperature 0 and the json_object response format aim for a repeatable, parseable
            // answer, and max_tokens caps its length at 600.
            JObject auditRequest = new JObject
            {
                ["model"] = AiChatModel,
                ["temperature"] = 0,
                ["max_tokens"] = 600,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        // The Turkish system prompt limits the answer to the proposed option id or
                        // 0 plus a confidence value, asks the model to judge the full category
                        // path against the physical product, and gives examples of shared words
                        // that must not count as proof.
                        ["role"] = "system",
                        ["content"] = "Önceki kategori kararını bağımsız denetle. Bu çağrı kategori SEÇME çağrısı değildir; yalnız önerilen kategoriyi ONAYLA veya REDDET. Önerilen kategori doğruysa yalnız proposedOptionId döndür. Yanlışsa veya şüpheliyse optionId=0 döndür. Başka bir optionId döndürmek yasaktır; alternatif kategori sonraki ayrı seçim turunda belirlenecektir. Adayların vectorRank sırası embedding yakınlığını gösterir fakat bu yalnız zayıf bir retrieval ipucudur. Her adayın TAM categoryPath yolunu kontrol et; yalnız son kategori adına bakma. Ara productType/fingerprint sonucu kullanma. Ürün adı, açıklama ve kaynak kategoriden fiziksel ürünü yeniden belirle; görsel gönderilmişse yalnız destekleyici kanıt say. Ürün adı/açıklamadaki açık ürün türü ve işlevi, yalnız görsel benzerliğinden daha güçlü kanıttır. strongTextEvidenceForProposedCategory yalnız yardımcı bir sinyaldir, otomatik onay değildir. Kategori yaprağındaki ortak kelime başlıkta/açıklamada geçse bile tam isim farklı fiziksel ürün söylüyorsa reddet; örneğin 'Bardak Oyunu' içindeki bardak kelimesi Bardak kategorisini doğrulamaz. Somut sourceCategory bunlarla çelişmiyorsa güçlü ürün ailesi kanıtıdır. verifiedWebEvidence varsa destekleyici kanit olarak kullan; web sonucu acik urun adiyla celisiyorsa webi zorla kabul etme. Daha spesifik bir alt türü ancak ham kanıtta o alt türü destekleyen pozitif işaret varsa onayla; yoksa daha genel doğru adayı tercih et. Fiziksel urun tipi kategorinin fiziksel tipiyle ayni degilse ortak kelime, karakter, renk, tema veya kullanim yeri yeterli degildir. Ornek: figur sirt cantasi degildir; sirt cantasi esofman degildir; biberon emzigi ana kucagi degildir. Türkçe birleşik ürün adında asıl fiziksel ürün türünü belirleyen ifadeyi esas al: örneğin 'Bardak Oyunu' bardak değil oyundur; model/karakter/parça adındaki Claw, Knight, Helm, Scythe gibi sözcükleri fiziksel ürün türü sanma. Yalnız proposedOptionId veya 0 kullanılabilir. Önerilen kategori satılan fiziksel ürünle uyumlu değilse optionId=0 döndür. Tek candidate varsa bu bir zorunlu secim DEGILDIR: tam yol urune acikca uymuyorsa optionId=0 dondur. Açıklama/reason yazma. Sadece JSON: {\"optionId\":1,\"confidence\":0-100}."
                    },
                    new JObject { ["role"] = "user", ["content"] = BuildQwenVisionContent(product, input, true) }
                }
            };

            AppendLog("[KATEGORİ DENETİM KANIT] " + product.UrunKodu + " / aday=" + proposed.FullPath + " / final_güven=" + proposed.Confidence + " / güçlü_metinsel_destek=" + strongTextEvidence + " / görsel_denetimde_kullanıldı=true");
            try
            {
                const string auditTurnType = "TY_CATEGORY_AUDIT";
                // ParseChatJson pulls the JSON object out of the first choice's message content.
                // An empty reply becomes an empty object, which then reads as optionId 0 and
                // confidence 0.
                JObject auditResult = ParseChatJson(await CallQwenWithTransientRetryAsync("chat/completions", auditTurnType, auditRequest, product.UrunKodu, "Trendyol kategori ikinci kontrol"));
                // Missing fields become 0. A value that cannot be converted to int throws, and the
                // general catch below turns that into a rejection.
                int optionId = auditResult["optionId"] == null ? 0 : (int)auditResult["optionId"];
                int confidence = auditResult["confidence"] == null ? 0 : (int)auditResult["confidence"];
                // An id outside 1..candidates.Count, or 0, gives null and is treated as a
                // rejection.
                CategoryCandidate verifiedCandidate = optionId != 0 && byOption.TryGetValue(optionId, out CategoryCandidate auditedCandidate) ? auditedCandidate : null;
                AppendLog("[KATEGORİ DENETİM KARARI] " + product.UrunKodu + " / önerilen_categoryId=" + proposed.CategoryId + " / önerilen_yol=" + TruncateDetailedLogText(proposed.FullPath, 700) + " / cevap_optionId=" + optionId + " / sonuç_categoryId=" + (verifiedCandidate == null ? 0 : verifiedCandidate.CategoryId) + " / güven=" + confidence + " / sonuç_yol=" + TruncateDetailedLogText(verifiedCandidate == null ? "HİÇBİRİ UYGUN DEĞİL" : verifiedCandidate.FullPath, 700));

                // A confirmation below 75 confidence is rejected, and the category is not kept on
                // the strength of the earlier pick.
                if (verifiedCandidate == null || confidence < 75)
                {
                    AppendLog("[KATEGORİ DENETİM RED] " + product.UrunKodu + " / aday=" + proposed.FullPath + " / denetim=" + confidence + " / kategori zorla korunmadi.");
                    return null;
                }

                // The auditor cannot change the category. A different valid option id counts as a
                // rejection, so the next selection step runs instead.
                if (verifiedCandidate.CategoryId != proposed.CategoryId)
                {
                    AppendLog("[KATEGORİ DENETİM ALTERNATİF RED] " + product.UrunKodu + " / denetçi önerilen kategori yerine " + verifiedCandidate.FullPath + " döndürdü; denetçi kategori değiştiremez, yeni seçim turu çalışacak.");
                    return null;
                }

                // Overwrites Confidence on the shared candidate object, so any list holding it
                // also sees the audited value.
                proposed.Confidence = confidence;
                return proposed;
            }
            catch (TransientAiException)
            {
                // Transient failures are rethrown so retry handling above can react. Other errors
                // are logged and treated as "not confirmed".
                throw;
            }
            catch (Exception ex)
            {
                AppendExceptionLog("KATEGORİ İKİNCİ KONTROL / " + product.UrunKodu, ex);
                AppendLog("Kategori ikinci kontrol hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the multimodal user message. One text part carries the data as compact JSON,
        /// followed by one low-detail image_url part per image URL when includeImages is true.
        /// </summary>
        private JArray BuildQwenVisionContent(ProductRecord product, JObject data, bool includeImages)
        {
            JArray content = new JArray
            {
                new JObject
                {
                    ["type"] = "text",
                    ["text"] = data.ToString(Newtonsoft.Json.Formatting.None)
                }
            };
            if (includeImages)
            {
                foreach (string imageUrl in GetDynamicAiImageUrls(product))
                {
                    content.Add(new JObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JObject { ["url"] = imageUrl, ["detail"] = "low" }
                    });
                }
            }
            return content;
        }

        /// <summary>
        /// Returns the first category that survives this cascade, or null. excludedCategoryIds is
        /// passed to every candidate source, and healingReason is forwarded to every model call.
        /// </summary>
        private async Task<CategoryCandidate> SelectCategoryAsync(ProductRecord product, HashSet<long> excludedCategoryIds, string healingReason)
        {
            // Per-run stats may be absent, so the null-conditional call skips counting in that
            // case.
            _currentPerfStats.Value?.AddCategoryAttempt();

            System.DateTime vectorCatalogStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / kategori vektör kataloğu hazırlanıyor veya önbellekten okunuyor");
            await EnsureQwenCategoryVectorsAsync();
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / kategori vektör kataloğu / " + (DateTime.UtcNow - vectorCatalogStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");

            DateTime candidateStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / ürün embedding'i ve kategori kurtarma havuzu hesaplanıyor");
            // Requests up to 20 vector-ranked candidates. The first five feed the main pick, and
            // all twenty feed the wider fallback.
            List<CategoryCandidate> vectorCandidates = await GetQwenVectorCategoryCandidatesAsync(product, excludedCategoryIds, 20);
            AppendCategoryCandidateListLog(product, "VEKTÖR_TOP5", vectorCandidates.Take(5).ToList());
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / ürün embedding'i ve kategori adayları / " + (DateTime.UtcNow - candidateStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / aday=" + vectorCandidates.Count);

            // With no vector candidates, only the full catalog scan can produce a result.
            if (vectorCandidates.Count == 0)
            {
                AppendLog("[KATEGORİ TAM AĞ KURTARMA] " + product.UrunKodu + " / embedding adayı üretilemedi; gerçek Trendyol kategori ağacı taranıyor.");
                CategoryCandidate catalogOnly = await SelectCategoryFromCatalogAsync(product, excludedCategoryIds, healingReason);
                if (catalogOnly != null)
                {
                    return catalogOnly;
                }
                AppendLog("[KATEGORİ GÜVENLİ SONUÇ YOK] " + product.UrunKodu + " / hem vektör hem gerçek Trendyol katalog havuzu boş kaldı.");
                return null;
            }

            List<CategoryCandidate> primary = vectorCandidates.Take(5).ToList();
            AppendLog("[VEKTÖR TOP5] " + product.UrunKodu + " / " + primary.Count + " gerçek Trendyol kategori Qwen 9B finaline veriliyor.");

            CategoryCandidate vectorSelected = await AskFinalCategoryAsync(product, primary, healingReason);
            CategoryCandidate vectorAudited;
            if (vectorSelected == null)
            {
                vectorAudited = null;
            }
            else if (vectorSelected.Confidence >= 90 && vectorSelected.VectorRank == 1)
            {
                vectorAudited = vectorSelected;
                AppendLog("[KATEGORİ DENETİM ATLANDI] " + product.UrunKodu + " / vektör 1. sırası ile model kararı aynı ve güven=" + vectorSelected.Confidence + " (>= 90)");
            }
            else
            {
                vectorAudited = await AuditFinalCategoryAsync(product, primary, vectorSelected, healingReason);
            }
            if (vectorAudited != null)
            {
                AppendLog("[VEKTÖR KATEGORİ ONAY] " + product.UrunKodu + " / " + vectorAudited.FullPath + " / güven=" + vectorAudited.Confidence);
                return vectorAudited;
            }

            // Only writes a log entry, and the flow continues to the identity fallback either way.
            if (vectorSelected != null && vectorSelected.Confidence < CategoryDecisionMinimumConfidence)
            {
                AppendLog("[KATEGORİ DÜŞÜK GÜVEN RED] " + product.UrunKodu + " / vektör_sırası=" + vectorSelected.VectorRank + " / güven=" + vectorSelected.Confidence);
            }

            // Tried with the same top-five list before the wider search.
            CategoryCandidate identityCandidate = await TryCategoryByProductIdentityAsync(product, primary, excludedCategoryIds, healingReason);
            if (identityCandidate != null)
            {
                return identityCandidate;
            }

            List<CategoryCandidate> expanded = vectorCandidates.Take(20).ToList();
            // The wider pass runs only when the vector search returned more than five candidates.
            // With exactly five, it goes straight to the catalog scan.
            if (expanded.Count > primary.Count)
            {
                AppendLog("[KATEGORİ GENİŞ ADAY KURTARMA] " + product.UrunKodu + " / Top-5 sonuç vermedi; ilk " + expanded.Count + " gerçek Trendyol adayı değerlendiriliyor.");
                // An extra instruction is appended to the healing reason, steering the model
                // toward a more general category that fits the physical product.
                CategoryCandidate expandedSelected = await AskFinalCategoryAsync(product, expanded, (healingReason ?? string.Empty) + " Top-5 kesin sonuç vermedi. Kelime benzerliğine değil fiziksel ürüne uyan daha genel gerçek kategoriye öncelik ver.");
                // The audit is given the expanded list, so the proposed id is looked up among all
                // of those candidates.
                CategoryCandidate expandedAudited = expandedSelected == null ? null : await AuditFinalCategoryAsync(product, expanded, expandedSelected, healingReason);
                if (expandedAudited != null)
                {
                    AppendLog("[KATEGORİ GENİŞ ADAY KURTARILDI] " + product.UrunKodu + " / " + expandedAudited.FullPath + " / güven=" + expandedAudited.Confidence);
                    return expandedAudited;
                }
            }

            AppendLog("[KATEGORİ TAM AĞ KURTARMA] " + product.UrunKodu + " / hızlı adaylar sonuç vermedi; gerçek Trendyol kategori ağacı taranıyor.");
            // The full catalog scan is the last resort. Its result is returned without going
            // through AuditFinalCategoryAsync here.
            CategoryCandidate catalogSelected = await SelectCategoryFromCatalogAsync(product, excludedCategoryIds, healingReason);
            if (catalogSelected != null)
            {
                AppendLog("[KATEGORİ TAM AĞ KURTARILDI] " + product.UrunKodu + " / " + catalogSelected.FullPath + " / güven=" + catalogSelected.Confidence);
                return catalogSelected;
            }

            AppendLog("[KATEGORİ GÜVENLİ SONUÇ YOK] " + product.UrunKodu + " / seçim ve denetim aynı kategoride birleşmedi; yanlış aday zorla kaydedilmedi.");
            return null;
        }

        /// <summary>
        /// Returns empty when origin is not required. Otherwise it tries an explicit code from the
        /// product text, then the first selection with an origin attribute name, and falls back to
        /// StoreFrontCode in every remaining case.
        /// </summary>
        private string ResolveOriginCode(ProductRecord product, List<AttributeSelection> selections, bool originRequired)
        {
            if (!originRequired) { return string.Empty; }
            string explicitCode = TryResolveExplicitOriginCode(product);
            if (!string.IsNullOrWhiteSpace(explicitCode)) { AppendLog("[KAYNAK MENŞEİ] " + (product == null ? string.Empty : product.UrunKodu) + " = " + explicitCode); return explicitCode; }
            AttributeSelection originSelection = selections == null ? null : selections.FirstOrDefault(x => IsOriginAttributeName(x.AttributeName));
            if (originSelection != null)
            {
                // CustomValue takes priority over ValueName when it is non-empty.
                string value = FirstNonEmpty(originSelection.CustomValue, originSelection.ValueName).Trim();
                // Takes a leading two-letter code followed by whitespace, the end, "-" or "(". For
                // example, "CN (Çin)" gives "CN", while "Turkiye" gives no match because "Tu" is
                // followed by a letter.
                Match m = Regex.Match(value, @"^\s*(?<code>[A-Za-z]{2})(?:\s|$|[-(])");
                if (m.Success)
                {
                    string code = NormalizeCountryCode(m.Groups["code"].Value);
                    if (!string.IsNullOrWhiteSpace(code)) { return code; }
                }
                string normalized = NormalizeText(value);
                if (normalized.Contains("turkiye") || normalized.Contains("turkey")) { return StoreFrontCode; }
                // Mensei zorunluysa varsayilan Turkiye (StoreFrontCode).
                return StoreFrontCode;
            }
            return StoreFrontCode;
        }

        /// <summary>
        /// Same priority as ResolveOriginCode, but the second source is the saved match. Its
        /// OriginCode is used only if OriginVerified is set and the code is two letters.
        /// </summary>
        private string ResolveOriginForSend(ProductRecord product, MatchHeader match, bool originRequired)
        {
            if (!originRequired) { return string.Empty; }
            string explicitCode = TryResolveExplicitOriginCode(product);
            if (!string.IsNullOrWhiteSpace(explicitCode)) { return explicitCode; }
            if (match != null && match.OriginVerified)
            {
                string code = NormalizeCountryCode(match.OriginCode);
                if (!string.IsNullOrWhiteSpace(code)) { return code; }
            }
            return StoreFrontCode;
        }

        /// <summary>
        /// A null list or no required origin-named attribute means origin is not required, and the
        /// resolvers then return empty.
        /// </summary>
        private static bool IsOriginRequiredForCategory(List<TyCategoryAttribute> attributes)
        {
            if (attributes == null) { return false; }
            return attributes.Any(x => x.Required && IsOriginAttributeName(x.AttributeName));
        }

        private static bool IsOriginAttributeName(string attributeName)
        {
            string normalized = NormalizeText(attributeName);
            // Compared after NormalizeText. "mensei" may appear anywhere in the name, but "origin"
            // must be the entire normalized name.
            return normalized == "mensei" || normalized == "origin" || normalized.Contains("mensei");
        }

        /// <summary>
        /// Scans the name plus description, capped at 30000 characters. An explicit
        /// "mensei:"/"origin:" code wins. Otherwise, a Turkish-production phrase yields
        /// StoreFrontCode, and anything else returns empty.
        /// </summary>
        private static string TryResolveExplicitOriginCode(ProductRecord product)
        {
            if (product == null) { return string.Empty; }
            string text = NormalizeText(CleanAiText((product.UrunAdi ?? string.Empty) + " " + (product.Aciklama ?? string.Empty), 30000));
            // The word boundary after two letters means "mensei: turkiye" gives no code, since
            // "tu" is followed by "r". That text still reaches the check below, where "mensei"
            // plus "turkiye" returns StoreFrontCode.
            Match explicitMatch = Regex.Match(text, @"(?:mensei|origin)\s*[:\-]\s*(?<code>[a-z]{2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (explicitMatch.Success)
            {
                string code = NormalizeCountryCode(explicitMatch.Groups["code"].Value);
                if (!string.IsNullOrWhiteSpace(code)) { return code; }
            }
            bool turkishProduction = text.Contains("turkiye'de uretil") || text.Contains("turkiye’de uretil") || text.Contains("turkiyede uretil") || text.Contains("turkiye de uretil") || text.Contains("made in turkey") || text.Contains("made in turkiye") ||
                (text.Contains("mensei") && text.Contains("turkiye")) || (text.Contains("uretim yeri") && text.Contains("turkiye"));
            return turkishProduction ? StoreFrontCode : string.Empty;
        }

        /// <summary>
        /// Trims and uppercases the value, then accepts exactly two ASCII letters. For example, "
        /// cn " gives "CN", while "TUR" or null gives an empty string.
        /// </summary>
        private static string NormalizeCountryCode(string value)
        {
            string code = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (!Regex.IsMatch(code, @"^[A-Z]{2}$")) { return string.Empty; }
            return code;
        }

        /// <summary>
        /// Reads choices[0].message.content. Missing or blank content gives an empty JObject rather
        /// than an exception.
        /// </summary>
        private static JObject ParseChatJson(JObject root)
        {
            string content = SafeString(root.SelectToken("choices[0].message.content"));
            if (string.IsNullOrWhiteSpace(content)) { return new JObject(); }
            content = content.Trim();
            // Removes a Markdown code fence by keeping the text between the first newline and the
            // last fence. For example, "```json\n{\"optionId\":1}\n```" becomes {"optionId":1}.
            if (content.StartsWith("```", StringComparison.Ordinal))
            {
                int firstNewLine = content.IndexOf('\n');
                int lastFence = content.LastIndexOf("```", StringComparison.Ordinal);
                if (firstNewLine >= 0 && lastFence > firstNewLine) { content = content.Substring(firstNewLine + 1, lastFence - firstNewLine - 1).Trim(); }
            }
            // Throws if the remaining text is not a valid JSON object. Callers such as the audit
            // catch this and treat it as a rejection.
            return JObject.Parse(content);
        }
    }
}
