/*
 * Resolves a product's category attributes in up to three stages. First, one batch resolver call
 * covers all unresolved attributes. Second, an optional batch call covers only the required
 * attributes the first call left unanswered. Third, a web-research pass asks about each remaining
 * required attribute one at a time. Both later stages merge answers into the same resolved list,
 * every return of the first method passes through FillMissingRequiredAttributesFromWebAsync, and
 * unanswered second-round questions are remembered in UnansweredAttributeAsks so a later call with
 * the same category and evidence state skips them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs
    {
        /// <summary>
        /// healingReason and requiredRepair are passed unchanged to every resolver call this method
        /// makes.
        /// </summary>
        private async Task<List<AttributeSelection>> ResolveAttributesWithPerAttributeFallbackAsync(ProductRecord product,
            CategoryCandidate category,
            List<TyCategoryAttribute> unresolved,
            string healingReason,
            bool requiredRepair)
        {
            if (_currentPerfStats.Value != null) _currentPerfStats.Value.AddAttributeRound();
            // 1) Toplu çağrı — hızlı yol.
            List<AttributeSelection> resolved = await ResolveAttributeBatchWithAiAsync(product, category, unresolved, healingReason, requiredRepair);

            // With the setting off, or with zero or one unresolved attribute, a second round adds
            // nothing, since a single attribute was already asked alone; control goes straight to
            // the web stage.
            if (!TrendyolMatchTuning.AskEachAttributeIndividually || unresolved == null || unresolved.Count <= 1)
                return await FillMissingRequiredAttributesFromWebAsync(product, category, unresolved, healingReason, requiredRepair, resolved);

            // 2) Toplu çağrı her ZORUNLU özelliği cevaplamadıysa, cevapsız kalan zorunlu özellikler tek çağrıda yeniden sorulur.
            HashSet<long> answered = new HashSet<long>((resolved ?? new List<AttributeSelection>()).Select(x => x.AttributeId));
            // Only required attributes are retried, because empty optional fields do not block the
            // product.
            List<TyCategoryAttribute> stillMissing = (unresolved ?? new List<TyCategoryAttribute>()).Where(x => x != null && x.Required && !answered.Contains(x.AttributeId)).ToList();
            if (stillMissing.Count == 0)
                return await FillMissingRequiredAttributesFromWebAsync(product, category, unresolved, healingReason, requiredRepair, resolved);
            AppendLog("[ÖZELLİK İKİNCİ TUR] " + product.UrunKodu + " / toplu soruda " + stillMissing.Count.ToString(CultureInfo.InvariantCulture) + " ZORUNLU özellik cevapsız kaldı; hepsi TEK çağrıda birlikte soruluyor. (Opsiyonel boş alanlar ürünü engellemediği için sorulmuyor.)");

            int recovered = 0;
            int skippedRepeat = 0;

            // Sadece bu ürün/kategori kanıtı altında daha önce CEVAPSIZ kalmamış sorular tekrar sorulur — aynı başarısız
            // (kanıt, kategori) kombinasyonu ikinci kez sorulmasının hiçbir yeni bilgi getirmeyeceğini biliyoruz.
            List<TyCategoryAttribute> toAsk = new List<TyCategoryAttribute>();
            // Maps each attribute id to its ask key so the key can be recorded later if that
            // attribute stays unanswered.
            Dictionary<long, string> askKeys = new Dictionary<long, string>();
            foreach (TyCategoryAttribute attr in stillMissing)
            {
                // Key is category id, attribute id and whether web evidence exists; for example,
                // category 123 and attribute 47 with evidence give "123|47|1", and a null category
                // uses 0. Because the evidence flag is part of the key, a question that failed
                // without evidence becomes askable again once WebEvidence is filled.
                string askKey = (category == null ? 0L : category.CategoryId).ToString(CultureInfo.InvariantCulture) + "|" + attr.AttributeId.ToString(CultureInfo.InvariantCulture) + "|" + (string.IsNullOrWhiteSpace(product.WebEvidence) ? "0" : "1");
                if (product.UnansweredAttributeAsks.Contains(askKey))
                {
                    skippedRepeat++;
                    continue;
                }
                askKeys[attr.AttributeId] = askKey;
                toAsk.Add(attr);
            }
            if (toAsk.Count > 0)
            {
                // Stops before spending a resolver call if the run was cancelled.
                GetRunCancellationToken().ThrowIfCancellationRequested();
                if (_currentPerfStats.Value != null) _currentPerfStats.Value.AddSingleAttributeAsk();
                // All non-repeated missing attributes go into one call, so this round costs at
                // most one resolver call.
                List<AttributeSelection> batchAnswers = await ResolveAttributeBatchWithAiAsync(product, category, toAsk, healingReason, requiredRepair);
                HashSet<long> answeredAttrIds = new HashSet<long>();
                foreach (AttributeSelection selection in (batchAnswers ?? new List<AttributeSelection>()))
                {
                    // Answers are merged into the first-round list, so the web stage sees them as
                    // already answered.
                    AddOrReplaceAttributeSelection(resolved, selection);
                    answeredAttrIds.Add(selection.AttributeId);
                    recovered++;
                    AppendLog("[ÖZELLİK İKİNCİ TUR ÇÖZÜLDÜ] " + product.UrunKodu + " / " + selection.AttributeName + " -> " + FirstNonEmpty(selection.ValueName, selection.CustomValue));
                }
                // Bu gruptaki CEVAPSIZ sorular ürüne kaydedilir — aynı kanıt ve kategori altında
                // aynı soru tekrar sorulmasın diye.
                foreach (TyCategoryAttribute attr in toAsk)
                {
                    string askKey;
                    // Only attributes left unanswered in this round are recorded; TryGetValue
                    // guards against an id absent from askKeys.
                    if (!answeredAttrIds.Contains(attr.AttributeId) && askKeys.TryGetValue(attr.AttributeId, out askKey))
                        product.UnansweredAttributeAsks.Add(askKey);
                }
            }
            if (skippedRepeat > 0)
                AppendLog("[ÖZELLİK TEKRAR ATLANDI] " + product.UrunKodu + " / " + skippedRepeat.ToString(CultureInfo.InvariantCulture) + " soru aynı kategori ve aynı kanıt durumunda daha önce cevapsız kalmıştı; yeniden sorulmadı.");

            // The remaining count includes skipped repeats: with 3 still missing, 1 skipped, 2
            // asked and 1 recovered, the log shows sorulan=2, kurtarılan=1, hâlâ boş=2.
            AppendLog("[ÖZELLİK İKİNCİ TUR SONUÇ] " + product.UrunKodu + " / sorulan=" + toAsk.Count.ToString(CultureInfo.InvariantCulture) + " / kurtarılan=" + recovered.ToString(CultureInfo.InvariantCulture) + " / hâlâ boş=" + (stillMissing.Count - recovered).ToString(CultureInfo.InvariantCulture) + " / ai_çağrısı=" + ((toAsk.Count > 0) ? "1" : "0"));
            return await FillMissingRequiredAttributesFromWebAsync(product, category, unresolved, healingReason, requiredRepair, resolved);
        }
        /// <summary>
        /// Returns resolved unchanged unless web research is enabled, unresolved is not null, and
        /// some required attribute is still unanswered.
        /// </summary>
        private async Task<List<AttributeSelection>> FillMissingRequiredAttributesFromWebAsync(ProductRecord product,
            CategoryCandidate category,
            List<TyCategoryAttribute> unresolved,
            string healingReason,
            bool requiredRepair,
            List<AttributeSelection> resolved)
        {
            if (!TrendyolMatchTuning.UseWebResearchForMissingAttributes || unresolved == null)
                return resolved;

            HashSet<long> answered = new HashSet<long>((resolved ?? new List<AttributeSelection>()).Select(x => x.AttributeId));
            // Recomputed from resolved, so answers from the second round are excluded.
            List<TyCategoryAttribute> missingRequired = (unresolved ?? new List<TyCategoryAttribute>()).Where(x => x != null && x.Required && !answered.Contains(x.AttributeId)).ToList();
            if (missingRequired.Count == 0)
                return resolved;

            AppendLog("[ÖZELLİK WEB ARAŞTIRMA] " + product.UrunKodu + " / " + missingRequired.Count.ToString(CultureInfo.InvariantCulture) + " zorunlu alan ürün verisinde bulunamadı: " + string.Join(", ", missingRequired.Select(x => x.AttributeName)) + " / web araştırması çalıştırılıyor.");
            try
            {
                // The evidence is stored on the product, which also flips the evidence flag in
                // later ask keys.
                product.WebEvidence = await ResearchProductOnWebAsync(product, healingReason);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch below does not turn a stopped run
                // into a logged, continuing one.
                throw;
            }
            catch (Exception ex)
            {
                AppendExceptionLog("ÖZELLİK WEB ARAŞTIRMA", ex);
                AppendLog("[ÖZELLİK WEB ARAŞTIRMA YAPILAMADI] " + product.UrunKodu + " / " + ex.Message + " / sunucuda WEB_RESEARCH_ENABLED ve SEARXNG_URL ayarlı olmalı. Eşleştirme web kanıtı olmadan devam ediyor.");
                // A research failure keeps the earlier selections, and matching continues without
                // web evidence.
                return resolved;
            }

            // Empty or whitespace evidence ends the stage with no resolver calls, so this stage
            // adds nothing without evidence.
            if (string.IsNullOrWhiteSpace(product.WebEvidence))
            {
                AppendLog("[ÖZELLİK WEB ARAŞTIRMA SONUÇSUZ] " + product.UrunKodu + " / doğrulanmış kanıt bulunamadı; uydurma yapılmayacak.");
                return resolved;
            }

            int recovered = 0;
            // Each missing required attribute gets its own resolver call here, unlike the batched
            // second round, and UnansweredAttributeAsks is neither consulted nor updated.
            foreach (TyCategoryAttribute attr in missingRequired)
            {
                GetRunCancellationToken().ThrowIfCancellationRequested();
                List<AttributeSelection> answers = await ResolveAttributeBatchWithAiAsync(product, category, new List<TyCategoryAttribute> { attr }, healingReason, requiredRepair);
                foreach (AttributeSelection selection in (answers ?? new List<AttributeSelection>()))
                {
                    AddOrReplaceAttributeSelection(resolved, selection);
                    recovered++;
                    AppendLog("[ÖZELLİK WEB İLE ÇÖZÜLDÜ] " + product.UrunKodu + " / " + attr.AttributeName + " -> " + FirstNonEmpty(selection.ValueName, selection.CustomValue));
                }
            }
            // recovered counts the returned selections; for example, 2 missing and 1 answered log
            // kurtarılan=1, hâlâ boş=1.
            AppendLog("[ÖZELLİK WEB ARAŞTIRMA SONUÇ] " + product.UrunKodu + " / kurtarılan=" + recovered.ToString(CultureInfo.InvariantCulture) + " / hâlâ boş=" + (missingRequired.Count - recovered).ToString(CultureInfo.InvariantCulture));
            return resolved;
        }
    }
}
