/*
 * Builds and saves a new Trendyol match version for one product, or returns null when a stage
 * cannot be completed. The main path runs in order: category choice (forced or selected), a usable
 * category with attributes, attribute selections (with a same-category retry, then one category
 * re-pick), variant matching, slot filling, a final audit, optional text cleanup, origin
 * resolution and saving. The run cancellation token is checked between stages, so a cancel
 * surfaces as an exception rather than a null result. A second path changes only the title and
 * description of an existing match. It keeps that match's category, selections and variants, and
 * can use the AI helper at the end for a JSON title and description rewrite.
 */
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// An empty or whitespace healingStoreId means first-match mode; any other value means
        /// treatment mode. Treatment mode changes logging and skips the match cache. Each early
        /// return is logged before it happens, so a null result always has a log line explaining
        /// which stage stopped it.
        /// </summary>
        private async Task<MatchHeader> CreateMatchVersionWithinProductTurnAsync(ProductRecord product, string healingStoreId, string healingReason, long? forcedCategoryId, HashSet<long> excludedCategories)
        {
            // A null product returns before the cancellation token is read or anything is logged.
            if (product == null) return null;
            CancellationToken runToken = GetRunCancellationToken();
            runToken.ThrowIfCancellationRequested();
            DateTime productStartedAt = DateTime.UtcNow;
            SetCurrentProductText(product.UrunKodu + " - " + product.UrunAdi);
            AppendLog("[ÜRÜN İŞLENİYOR] " + product.UrunKodu + " / " + product.UrunAdi);
            AppendProductSourceSnapshot(product);
            // Null text arguments are handed to TruncateDetailedLogText as they are. A null
            // exclusion set is logged as zero exclusions.
            AppendLog("[ÜRÜN İŞLEM MODU] " + (string.IsNullOrWhiteSpace(healingStoreId) ? "İLK_EŞLEŞTİRME" : "TEDAVİ") + " | mağaza_id=" + TruncateDetailedLogText(healingStoreId, 200) + " | zorunlu_kategori_id=" + (forcedCategoryId.HasValue ? forcedCategoryId.Value.ToString(CultureInfo.InvariantCulture) : "yok") + " | hariç_kategori_sayısı=" + (excludedCategories == null ? 0 : excludedCategories.Count) + " | tedavi_nedeni=" + TruncateDetailedLogText(healingReason, 2000));
            DateTime categoryStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / kategori eşleştirme / ürün embedding'i -> Top-5 kategori seçimi -> bağımsız kategori denetimi");
            CategoryCandidate category = null;
            // A forced category is honoured only when its id is positive and present in the cached
            // catalog. Otherwise category stays null and normal selection below runs, so a stale
            // forced id falls back silently instead of failing.
            if (forcedCategoryId.HasValue && forcedCategoryId.Value > 0L)
            {
                // The catalog cache must be filled before the lookup below, because the lookup
                // reads _categoryCatalogCache directly.
                await EnsureCategoryCatalogCachedAsync();
                CategoryCatalogItem forcedCatalog;
                if (_categoryCatalogCache.TryGetValue(forcedCategoryId.Value, out forcedCatalog))
                {
                    // The forced category gets a full score of 1.0 and takes its path from the
                    // catalog entry.
                    category = new CategoryCandidate
                    {
                        CategoryId = forcedCategoryId.Value,
                        FullPath = forcedCatalog.FullPath,
                        Score = 1.0
                    };
                }
            }
            if (category == null)
            {
                category = await SelectCategoryAsync(product, excludedCategories, healingReason);
            }
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / kategori eşleştirme / " + (DateTime.UtcNow - categoryStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / sonuç=" + (category == null || category.CategoryId <= 0L ? "kategori bulunamadı" : category.FullPath));
            // A candidate with CategoryId zero or negative is treated the same as no candidate at
            // all.
            if (category == null || category.CategoryId <= 0)
            {
                AppendLog(product.UrunKodu + " için Trendyol kategori bulunamadı.");
                return null;
            }
            AppendLog(product.UrunKodu + " kategori: " + category.FullPath + " [" + category.CategoryId + "]");
            AppendLog("[SÜRE] " + product.UrunKodu + " / kategori " + (DateTime.UtcNow - categoryStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");

            DateTime categoryAttributesStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / Trendyol kategori özellikleri alınıyor / kategoriId=" + category.CategoryId);
            // The resolved result can name a different category than the one just selected, which
            // is why category is replaced below. Later stages must use usable.Category, not the
            // earlier candidate.
            UsableCategory usable = await ResolveUsableCategoryAsync(product, category, excludedCategories, healingReason, 3);
            if (usable == null)
            {
                AppendLog(product.UrunKodu + " kullanılabilir kategori bulunamadı (seçilen kategoriler hiç özellik tanımlamamış). son deneme=" + category.CategoryId + " (" + category.FullPath + ")");
                return null;
            }
            category = usable.Category;
            List<TyCategoryAttribute> attributes = usable.Attributes;
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / Trendyol kategori özellikleri / " + (DateTime.UtcNow - categoryAttributesStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / özellik=" + attributes.Count);

            // 4) Attribute selections (zorunlular + ürün özellikleri)
            DateTime attributeStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / ürün özellikleri eşleştiriliyor");
            // A null list means the category's required attributes were rejected; an empty list is
            // still a success and continues.
            List<AttributeSelection> selections = await BuildAttributeSelectionsAsync(product, category, attributes, healingReason);
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / ürün özellikleri / " + (DateTime.UtcNow - attributeStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / seçim=" + (selections == null ? 0 : selections.Count));
            if (selections == null)
            {
                AppendLog("[ZORUNLU ÖZELLİK İKİNCİ GÖRÜŞ] " + product.UrunKodu + " / " + category.FullPath + " reddedildi, kategori değiştirmeden bir kez daha deneniyor");
                // The identical call is repeated once with the same category and attributes. A
                // non-null second result keeps the category.
                selections = await BuildAttributeSelectionsAsync(product, category, attributes, healingReason);
                runToken.ThrowIfCancellationRequested();
                if (selections != null)
                {
                    AppendLog("[İKİNCİ GÖRÜŞ ONAYLADI] " + product.UrunKodu + " / " + category.FullPath + " korundu; ilk ret kararsızlıktan kaynaklanmış.");
                }
            }
            if (selections == null)
            {
                // The caller's exclusion set is copied rather than changed, so the rejected
                // category is excluded only for this product turn.
                HashSet<long> strictCategoryExclusions = excludedCategories == null ? new HashSet<long>() : new HashSet<long>(excludedCategories);
                strictCategoryExclusions.Add(category.CategoryId);
                AppendLog("[ZORUNLU ÖZELLİK KATEGORİ REDDİ] " + product.UrunKodu + " / kategori zorunlu alanları kanıtla doldurulamadı; rastgele değer yazmak yerine kategori yeniden seçilecek: " + category.FullPath);
                // A null category is passed so a fresh one is chosen. The reason text is extended
                // so the selector knows the previous category failed on required attributes.
                UsableCategory strictCategory = await ResolveUsableCategoryAsync(product, null, strictCategoryExclusions, (healingReason ?? string.Empty) + " Önceki kategori zorunlu özellikleri ürün kanıtıyla doldurulamadığı için kategori uyumsuz sayıldı.", 3);
                runToken.ThrowIfCancellationRequested();
                if (strictCategory == null)
                {
                    AppendLog("[ATLANDI] " + product.UrunKodu + " / zorunlu özellik uyumsuzluğu sonrası güvenli kategori bulunamadı.");
                    return null;
                }
                category = strictCategory.Category;
                attributes = strictCategory.Attributes;
                AppendLog("[ZORUNLU ÖZELLİK SONRASI KATEGORİ] " + product.UrunKodu + " / " + category.FullPath + " [" + category.CategoryId + "]");
                // The second category gets a single attempt only; a second null result skips the
                // product instead of trying a third category.
                selections = await BuildAttributeSelectionsAsync(product, category, attributes, healingReason);
                if (selections == null)
                {
                    AppendLog("[ATLANDI] " + product.UrunKodu + " / ikinci kategorinin zorunlu özellikleri de kanıtla tamamlanamadı.");
                    return null;
                }
            }
            runToken.ThrowIfCancellationRequested();

            // 5) Variants
            DateTime variantStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / varyant eşleştirme");
            // The category id, path and attributes passed here are the final ones after any
            // re-pick. Variant values therefore match the category that will be saved.
            List<VariantMatchRow> variants = await BuildVariantMatchesAsync(product, category.CategoryId, category.FullPath, attributes, healingReason);
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / varyant eşleştirme / " + (DateTime.UtcNow - variantStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn / sonuç=" + (variants == null ? "başarısız" : variants.Count + " satır"));
            // A null variant list skips the whole product; an empty list continues to saving.
            if (variants == null)
            {
                AppendLog("[ATLANDI] " + product.UrunKodu + " / varyant değerleri otomatik eşleştirilemedi; yanlış veri gönderilmeyecek.");
                return null;
            }
            // Runs after both selections and variant rows exist, and before the final audit, so
            // the audit sees the filled slots.
            FillEmptyVariantSlotsWithCommonAttributes(product, attributes, selections, variants);
            DateTime finalAuditStartedAt = DateTime.UtcNow;
            AppendLog("[AKIŞ BAŞLADI] " + product.UrunKodu + " / son kategori ve özellik denetimi");
            // No return value is read here; the flow continues to saving whatever the audit does.
            // Any effect reaches this method only through the passed lists.
            await FinalAuditSelectionsWith4BAsync(product, category, attributes, selections);
            AppendLog("[AKIŞ TAMAMLANDI] " + product.UrunKodu + " / son özellik denetimi / " + (DateTime.UtcNow - finalAuditStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
            runToken.ThrowIfCancellationRequested();
            AppendLog("[SÜRE] " + product.UrunKodu + " / 4B final kontrol " + (DateTime.UtcNow - finalAuditStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
            // This total is measured from attributeStartedAt, so it covers attribute matching,
            // variant matching, slot filling and the final audit together.
            AppendLog("[SÜRE] " + product.UrunKodu + " / özellik+varyant " + (DateTime.UtcNow - attributeStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
            runToken.ThrowIfCancellationRequested();

            // 6) Save as new version
            string treatedTitle = string.Empty;
            string treatedDescription = string.Empty;
            RejectIssueFlags healingIssues = AnalyzeRejectIssues(healingReason);
            if (HasRejectIssue(healingIssues, RejectIssueFlags.Text) || HasRejectIssue(healingIssues, RejectIssueFlags.ForbiddenWord))
            {
                string treatmentTitle = product.UrunAdi ?? string.Empty;
                string treatmentDescription = product.Aciklama ?? string.Empty;
                // The AI rewrite runs only for the Text flag. FirstNonEmpty keeps the product's
                // own text when the AI returns an empty part, which is also what its error path
                // returns.
                if (HasRejectIssue(healingIssues, RejectIssueFlags.Text))
                {
                    Tuple<string, string> aiText = await GenerateTextTreatmentAsync(product, healingReason);
                    treatmentTitle = FirstNonEmpty(aiText.Item1, treatmentTitle);
                    treatmentDescription = FirstNonEmpty(aiText.Item2, treatmentDescription);
                }
                // Forbidden-word cleanup runs for either flag, and the description also passes the
                // description policy filter after word removal.
                List<string> cleanupWords = GetTrendyolForbiddenWordsSnapshot();
                treatedTitle = CleanTextFromTrendyolForbiddenWords(treatmentTitle, cleanupWords);
                treatedDescription = CleanTextForTrendyolDescriptionPolicy(CleanTextFromTrendyolForbiddenWords(treatmentDescription, cleanupWords));
            }
            // Origin counts as required if the category's attributes demand it or the reject
            // reason flags origin. Either one is enough.
            bool originRequired = IsOriginRequiredForCategory(attributes) || HasRejectIssue(healingIssues, RejectIssueFlags.Origin);
            string automaticOriginCode = ResolveOriginCode(product, selections, originRequired);
            runToken.ThrowIfCancellationRequested();
            // The token is checked just before saving, so a cancel after this point does not stop
            // a save already started.
            MatchHeader saved = await SaveNewMatchVersionAsync(product, category, selections, variants, healingStoreId, healingReason, automaticOriginCode, treatedTitle, treatedDescription);
            if (saved != null)
            {
                AppendCompletedProductMatchLog(product, category, attributes, selections, variants);
                // Only first-match results go to the match cache; treatment versions are saved as
                // versions but not cached.
                if (string.IsNullOrWhiteSpace(healingStoreId))
                {
                    await SaveMatchToCacheAsync(product, category, selections, variants);
                }
                AppendLog(product.UrunKodu + " eşleştirme V" + saved.Version + " kaydedildi." + (string.IsNullOrWhiteSpace(healingStoreId) ? string.Empty : " [TEDAVİ]"));
                AppendLog("[SÜRE] " + product.UrunKodu + " / toplam " + (DateTime.UtcNow - productStartedAt).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " sn");
            }
            else
            {
                AppendLog("[ATLANDI] " + product.UrunKodu + " / eşleştirme veritabanına kaydedilemedi; kayıt sonucu boş döndü.");
            }
            return saved;
        }
        /// <summary>
        /// Writes the per-product completion log: category, required and optional attributes, each
        /// matched variant, held-back variant summaries and a count summary. It changes no data.
        /// </summary>
        private void AppendCompletedProductMatchLog(ProductRecord product, CategoryCandidate category, List<TyCategoryAttribute> categoryAttributes, List<AttributeSelection> selections, List<VariantMatchRow> variants)
        {
            if (product == null || category == null) return;
            AppendLog("[KATEGORİ SEÇİLDİ] " + product.UrunKodu + " / " + category.FullPath);

            // Trendyol için varyant eksenlerini de tüketici özelliği gibi göstermiyoruz.
            bool hasSourceVariants = product.InStockVariantCount > 0;
            HashSet<long> variantAttributeIds = new HashSet<long>((categoryAttributes ?? new List<TyCategoryAttribute>())
                .Where(x => x.Slicer || x.Varianter)
                .Select(x => x.AttributeId));

            // A selection is listed only if it has a value id or a non-blank custom value. The
            // list is sorted by attribute name before being split into required and optional
            // groups.
            List<AttributeSelection> allSelections = (selections ?? new List<AttributeSelection>())
                .Where(x => x != null && (x.ValueId.HasValue || !string.IsNullOrWhiteSpace(x.CustomValue))
                            && (!hasSourceVariants || !variantAttributeIds.Contains(x.AttributeId)))
                .OrderBy(x => x.AttributeName)
                .ToList();
            List<AttributeSelection> requiredSelections = allSelections.Where(x => x.Required).ToList();
            List<AttributeSelection> optionalSelections = allSelections.Where(x => !x.Required).ToList();
            AppendLog("[ZORUNLU ÖZELLİKLER] " + product.UrunKodu + " / " + FormatProductAttributeSelections(requiredSelections));
            AppendLog("[İSTEĞE BAĞLI ÖZELLİKLER] " + product.UrunKodu + " / " + FormatProductAttributeSelections(optionalSelections));

            List<VariantMatchRow> normalizedVariants = variants ?? new List<VariantMatchRow>();
            foreach (VariantMatchRow variant in normalizedVariants)
            {
                string sourceValues = FormatSourceVariantValues(variant.SourceValue1, variant.SourceValue2);
                // Null slots are dropped, so a one-axis variant shows just its single selection.
                string selectedValues = FormatVariantSelections(new[] { variant.Slot1, variant.Slot2 }.Where(x => x != null));
                AppendLog("[VARYANT EŞLEŞTİ] " + product.UrunKodu + " / " + variant.Barcode + " / kaynak: " + sourceValues + " / seçilen: " + selectedValues);
            }

            // A null summary list is treated as empty, so nothing is logged for it.
            foreach (string skippedSummary in product.SkippedVariantSummaries ?? new List<string>())
            {
                AppendLog("[VARYANT BEKLETİLDİ] " + product.UrunKodu + " / " + skippedSummary);
            }
            if (product.InStockVariantCount > 0)
            {
                // Math.Max clamps the held-back count at zero. For example, 5 in stock and 3
                // matched gives 2 held back, but 3 in stock and 4 matched gives 0 rather than -1.
                int skippedVariantCount = Math.Max(0, product.InStockVariantCount - normalizedVariants.Count);
                AppendLog("[VARYANT ÖZET] " + product.UrunKodu + " / stokta " + product.InStockVariantCount + " varyant var; " + normalizedVariants.Count + " tanesi eşleşti, " + skippedVariantCount + " tanesi bekletildi.");
            }
            else
            {
                AppendLog("[VARYANT ÖZET] " + product.UrunKodu + " / ürün varyantsız işlendi.");
            }
        }
        /// <summary>
        /// Each entry reads "name = value", preferring ValueName and falling back to CustomValue.
        /// An empty or null input yields "Yok".
        /// </summary>
        private static string FormatProductAttributeSelections(IEnumerable<AttributeSelection> selections)
        {
            List<string> values = (selections ?? Enumerable.Empty<AttributeSelection>())
                .Where(x => x != null)
                .Select(x => x.AttributeName + " = " + FirstNonEmpty(x.ValueName, x.CustomValue))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            return values.Count == 0 ? "Yok" : string.Join("; ", values);
        }
        /// <summary>
        /// Blanks are dropped, values trimmed and duplicates removed ignoring case. For example,
        /// ("Red", " red ") gives "Red", ("S", "M") gives "S + M", and two blanks give "Kaynak
        /// değer yok".
        /// </summary>
        private static string FormatSourceVariantValues(string value1, string value2)
        {
            List<string> values = new[] { value1, value2 }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return values.Count == 0 ? "Kaynak değer yok" : string.Join(" + ", values);
        }

        /// <summary>
        /// Builds a text-only treatment version from an existing match. Category, selections and
        /// variants are reloaded from baseMatch, and only the title and description change. Returns
        /// null if the texts end up unchanged or outside length limits.
        /// </summary>
        private async Task<MatchHeader> CreateTextPolicyTreatmentVersionAsync(ProductRecord product, string healingStoreId, string rejectReason, MatchHeader baseMatch, RejectIssueFlags issues)
        {
            if (product == null || baseMatch == null) return null;

            // Explicit words from the reject text are added to the global pool one by one before
            // the pool snapshot is taken. The cleanup below therefore already removes the newly
            // learned words.
            List<string> detectedWords = ExtractExplicitTrendyolForbiddenWords(rejectReason);
            // When the reject is flagged as a forbidden-word issue but names no word, nothing is
            // added to the pool; only a log line records it.
            if (HasRejectIssue(issues, RejectIssueFlags.ForbiddenWord) && detectedWords.Count == 0)
            {
                AppendLog("[YASAKLI KELİME] " + product.UrunKodu + " red detayında açık kelime bulunamadı; global havuza tahmin yazılmadı.");
            }
            foreach (string word in detectedWords)
            {
                await AddTrendyolForbiddenWordAsync(word, rejectReason);
            }
            List<string> pool = GetTrendyolForbiddenWordsSnapshot();
            // The base match's override title wins over the product name. The title is trimmed
            // before comparison so whitespace alone never counts as a change; the description is
            // not trimmed.
            string oldTitle = FirstNonEmpty(baseMatch.OverrideTitle, product.UrunAdi).Trim();
            string oldDescription = FirstNonEmpty(baseMatch.OverrideDescription, product.Aciklama);
            string newTitle = CleanTextFromTrendyolForbiddenWords(oldTitle, pool);
            string newDescription = CleanTextForTrendyolDescriptionPolicy(CleanTextFromTrendyolForbiddenWords(oldDescription, pool));
            if (detectedWords.Count > 0)
            {
                AppendLog("[YASAKLI KELİME ÖĞRENİLDİ] " + product.UrunKodu + " / " + string.Join(", ", detectedWords.Distinct(StringComparer.OrdinalIgnoreCase)));
            }
            // The AI rewrite is tried only for a Text issue and only when word cleanup changed
            // neither text. Its output is cleaned with the same pool and description filter.
            if (HasRejectIssue(issues, RejectIssueFlags.Text)
                && string.Equals(oldTitle, newTitle, StringComparison.Ordinal)
                && string.Equals(oldDescription, newDescription, StringComparison.Ordinal))
            {
                Tuple<string, string> aiText = await GenerateTextTreatmentAsync(product, rejectReason);
                newTitle = CleanTextFromTrendyolForbiddenWords(FirstNonEmpty(aiText.Item1, oldTitle), pool);
                newDescription = CleanTextForTrendyolDescriptionPolicy(CleanTextFromTrendyolForbiddenWords(FirstNonEmpty(aiText.Item2, oldDescription), pool));
            }
            // Ordinal equality on both texts means no treatment took effect, so no version is
            // saved.
            if (string.Equals(oldTitle, newTitle, StringComparison.Ordinal)
                && string.Equals(oldDescription, newDescription, StringComparison.Ordinal))
            {
                AppendLog("[METİN TEDAVİ] " + product.UrunKodu + " yasaklı kelime/açıklama filtresi uygulanmasına rağmen değişiklik oluşmadı.");
                return null;
            }
            // Accepted lengths are 3–100 characters for the title and 1–30000 for the description.
            // For example, a title reduced to "Ab" by cleanup is rejected, as is an empty
            // description.
            if (newTitle.Length < 3 || newTitle.Length > 100 || newDescription.Length == 0 || newDescription.Length > 30000)
            {
                AppendLog("[METİN TEDAVİ] " + product.UrunKodu + " temizleme sonrası başlık/açıklama Trendyol uzunluk kuralını sağlamıyor; otomatik güncelleme yapılmadı.");
                return null;
            }

            // Selections and variant rows come from the base match id, while attributes are read
            // by its category id.
            List<AttributeSelection> selections = await GetMatchSelectionsAsync(baseMatch.Id);
            List<TyCategoryAttribute> categoryAttributes = await GetCategoryAttributesAsync(baseMatch.CategoryId);
            // The deterministic age step runs on the reloaded selections before they are saved
            // with the new text.
            ApplyDeterministicAgeSelection(product, categoryAttributes, selections);
            List<VariantMatchRow> variantRows = await GetMatchVariantRowsAsync(baseMatch.Id);
            // The category is rebuilt from the base match with score 1.0, so the saved version
            // keeps the same category.
            CategoryCandidate category = new CategoryCandidate
            {
                CategoryId = baseMatch.CategoryId,
                FullPath = baseMatch.CategoryPath,
                Score = 1.0
            };
            // Origin requirement here depends only on the category attributes; unlike the main
            // flow, no reject flag is checked.
            MatchHeader treated = await SaveNewMatchVersionAsync(product, category, selections, variantRows, healingStoreId, rejectReason, ResolveOriginCode(product, selections, IsOriginRequiredForCategory(categoryAttributes)), newTitle, newDescription);
            if (treated != null)
            {
                AppendLog("[METİN TEDAVİ] " + product.UrunKodu + " V" + treated.Version + " hazırlandı; kategori/özellik/marka değiştirilmedi.");
            }
            return treated;
        }
        #region Trendyol Text Treatment AI

        /// <summary>
        /// Asks the chat model for a corrected title and description as a JSON object, using the
        /// reject reason, current texts, source category and any web evidence. On any failure it
        /// returns two empty strings, and callers then fall back to the existing text.
        /// </summary>
        private async Task<Tuple<string, string>> GenerateTextTreatmentAsync(ProductRecord product, string rejectReason)
        {
            // The system prompt forbids invented features or brands and contact or sales details.
            // It demands the 100 and 30000 character limits and JSON-only output with title and
            // description keys.
            const string sys = "Trendyol'da reddedilen ürün başlık/açıklamasını yalnız verilen gerçek ürün bilgisini kullanarak düzelt. verifiedWebEvidence varsa yalnız doğrulanmış gerçekleri ek kanıt olarak kullan. Yeni özellik veya marka uydurma. Telefon, e-posta, adres, harici web bağlantısı, mağazaya yönlendirme, sipariş notu, kargo, satış, iade veya değişim koşulu yazma. Açıklamada yalnız ürünün doğrulanmış özellikleri kalsın. Başlık en fazla 100 karakter, açıklama en fazla 30000 karakter. Sadece JSON: {\"title\":\"\",\"description\":\"\"}.";
            JObject payload = new JObject
            {
                ["rejectReason"] = rejectReason ?? string.Empty, ["title"] = product.UrunAdi ?? string.Empty, ["description"] = product.Aciklama ?? string.Empty,
                ["sourceCategory"] = product.KategoriYolu ?? string.Empty, ["verifiedWebEvidence"] = product.WebEvidence ?? string.Empty
            };
            // Temperature 0 and a json_object response format are requested so the reply can be
            // parsed as one JSON object by ParseChatJson.
            JObject body = new JObject
            {
                { "model", AiChatModel }, { "max_tokens", 2400 }, { "temperature", 0 },
                { "response_format", new JObject { { "type", "json_object" } } },
                { "messages", new JArray { new JObject { { "role", "system" }, { "content", sys } }, new JObject { { "role", "user" }, { "content", payload.ToString(Formatting.None) } } } }
            };
            // Any exception from the call, parsing or field access is caught below. It is logged
            // twice, once with full details and once as a short message, and an empty pair is
            // returned instead of rethrowing.
            try
            {
                JObject obj = ParseChatJson(await CallQwenViaServerAsync("chat/completions", "TY_TEXT_HEAL", body, product.UrunKodu, "Trendyol metin tedavisi"));
                string title = SafeString(obj["title"]).Trim();
                string desc = SafeString(obj["description"]).Trim();
                // The limits are enforced locally as well, whatever the model returns. A
                // 120-character title is cut to 100 and then trimmed, so it may end shorter; the
                // description is cut at 30000 without trimming.
                if (title.Length > 100) title = title.Substring(0, 100).Trim();
                if (desc.Length > 30000) desc = desc.Substring(0, 30000);
                return Tuple.Create(title, desc);
            }
            catch (Exception ex) { AppendExceptionLog("METİN TEDAVİSİ AI / " + product.UrunKodu, ex); AppendLog("Metin tedavisi AI hatası: " + ex.Message); return Tuple.Create(string.Empty, string.Empty); }
        }
        #endregion
    }
}
