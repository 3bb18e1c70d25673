/*
 * Chooses a marketplace category for a product by walking candidate category paths one
 * '>'-separated level at a time, asking an AI model at each level which child branches to explore,
 * and backtracking when a branch fails. TraverseCategoryHierarchyAsync groups candidates by path
 * prefix and ranks the branches through SelectCategoryBranchOptionsAsync, which splits large
 * option sets into chunks. It then recurses into the top branches, tries untried siblings, and
 * finally makes a flat pick over the whole family through SelectFinalCategoryFromCatalogAsync and
 * AskFinalCategoryAsync. A category is returned only after AuditFinalCategoryAsync scores it at or
 * above CategoryDecisionMinimumConfidence. The path helpers all split on '>', trim, and drop empty
 * parts, so grouping keys, labels and depth counts stay consistent with each other.
 */
using System.Security.Policy;
using Google.Apis.Util;
using System.CodeDom.Compiler;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Windows.Forms;
using Google;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI.Relational;
using FuzzySharp;
using OfficeOpenXml.Drawing;
using OpenAI.Images;
using OpenAI.Responses;
using OpenAI;
using OpenAI.Assistants;
using System.Linq.Expressions;
using System.Media;
using static Opencart_Pazaryeri_Entegrasyonu.Trendyol_urun_bazli_eslestirmecs;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Depth-first search over the category tree, where depth is the zero-based path level
        /// being decided. Returns an audited candidate, or null so the caller can move on to its
        /// next branch.
        /// </summary>
        private async Task<CategoryCandidate> TraverseCategoryHierarchyAsync(ProductRecord product, List<CategoryCandidate> candidates, string healingReason, int depth, int backtrackCount)
        {
            // Null or empty input, or a depth past 12, ends the search with null instead of
            // recursing further.
            if (candidates == null || candidates.Count == 0 || depth > 12)
            {
                return null;
            }
            // With one candidate left there is nothing to choose, so it goes straight to the
            // audit. A rejection returns null, so the parent level tries its next branch rather
            // than accepting an unconfirmed leaf.
            if (candidates.Count == 1)
            {
                var leaf = candidates[0];
                var audited = await AuditFinalCategoryAsync(product, new List<CategoryCandidate> { leaf }, leaf, healingReason);
                if (audited != null && audited.Confidence >= CategoryDecisionMinimumConfidence)
                {
                    AppendLog("[KATEGORİ YAPRAK ONAY] " + product.UrunKodu + " / " + audited.FullPath + " / güven=" + audited.Confidence + ".");
                    return audited;
                }
                AppendLog("[KATEGORİ YAPRAK RED] " + product.UrunKodu + " / " + leaf.FullPath + " / fiziksel ürün denetimi onaylamadı; üst seviyede alternatif dal denenecek.");
                return null;
            }
            // Groups candidates by their first depth+1 segments. At depth 1, "A > B > C" and "A >
            // B > D" both fall under "A > B". Blank keys are dropped, and sorting by key keeps
            // option numbering stable between calls.
            List<IGrouping<string, CategoryCandidate>> branches = candidates
                .GroupBy(x => GetCategoryPathPrefix(x.FullPath, depth), StringComparer.OrdinalIgnoreCase)
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .OrderBy(x => x.Key)
                .ToList();
            // Only one branch exists at this level, so the search descends without spending a
            // model call.
            if (branches.Count == 1)
            {
                return await TraverseCategoryHierarchyAsync(product, branches[0].ToList(), healingReason, depth + 1, backtrackCount);
            }
            // Option ids start at 1 and map back to each branch's candidate list. The model only
            // ever sees the ids, never the lists.
            var options = new JArray();
            var byOption = new Dictionary<int, List<CategoryCandidate>>();
            int optionId = 1;
            foreach (var branch in branches)
            {
                var group = branch.ToList();
                byOption[optionId] = group;
                // name is the segment at this depth. hasChildren is true when any path in the
                // group has more segments than the prefix, e.g. depth 0, option "A", path "A > B"
                // gives 2 > 1.
                options.Add(new JObject
                {
                    ["optionId"] = optionId,
                    ["name"] = GetCategoryPathSegment(group[0].FullPath, depth),
                    ["categoryPath"] = branch.Key,
                    ["hasChildren"] = group.Any(x => GetCategoryPathDepth(x.FullPath) > depth + 1)
                });
                optionId++;
            }
            // The first two levels (depth 0 and 1) explore up to three branches; deeper levels
            // explore two.
            int primaryTake = depth <= 1 ? 3 : 2;
            var rankedOptions = await SelectCategoryBranchOptionsAsync(product, options, healingReason, depth, primaryTake);
            // Ids the model invents, repeats, or returns beyond the limit are discarded, so the
            // byOption lookups below cannot miss.
            rankedOptions = rankedOptions.Where(x => byOption.ContainsKey(x)).Distinct().Take(primaryTake).ToList();
            // When no usable id came back, the same options are asked exactly once more. A second
            // empty answer skips straight to the sibling and family steps.
            if (rankedOptions.Count == 0)
            {
                AppendLog("[KATEGORİ SEVİYE TEKRAR] " + product.UrunKodu + " / seviye=" + depth + " / geçerli optionId gelmedi; aynı doğrudan çocuklar bir kez daha soruluyor.");
                rankedOptions = await SelectCategoryBranchOptionsAsync(product, options, healingReason, depth, primaryTake);
                rankedOptions = rankedOptions.Where(x => byOption.ContainsKey(x)).Distinct().Take(primaryTake).ToList();
            }
            // Branches are tried in the model's order, and the first one accepted anywhere beneath
            // returns immediately.
            foreach (int rankedOptionId in rankedOptions)
            {
                List<CategoryCandidate> branch = byOption[rankedOptionId];
                string branchPath = GetCategoryPathPrefix(branch[0].FullPath, depth);
                AppendLog("[KATEGORİ SEVİYE] " + product.UrunKodu + " / seviye=" + depth + " / deneniyor: " + branchPath);
                var accepted = await TraverseCategoryHierarchyAsync(product, branch, healingReason, depth + 1, backtrackCount);
                if (accepted != null)
                {
                    return accepted;
                }
                backtrackCount++;
                AppendLog("[KATEGORİ BACKTRACK] " + product.UrunKodu + " / " + branchPath + " reddedildi; aynı seviyedeki sonraki dal deneniyor.");
            }
            // Sibling rescue runs only below the root and only for options not already tried. The
            // extended reason tells the model that the earlier branches failed the
            // physical-product check.
            var tried = new HashSet<int>(rankedOptions);
            var remainingOptions = new JArray(options.Children<JObject>().Where(x => x["optionId"] != null && !tried.Contains(x["optionId"].Value<int>())));
            if (depth > 0 && remainingOptions.Count > 0)
            {
                AppendLog("[KATEGORİ KARDEŞ KURTARMA] " + product.UrunKodu + " / seviye=" + depth + " / ilk dallar reddedildi; denenmemiş kardeşlerden yeni sıra isteniyor.");
                List<int> siblingRank = await SelectCategoryBranchOptionsAsync(product, remainingOptions, (healingReason ?? string.Empty) + " Onceki kategori dallari fiziksel urun denetiminden gecmedi; ayni hatali urun tiplerine donme.", depth, 2);
                // The model may still return ids it was told to skip, so tried and invalid ids are
                // filtered out again, with at most two kept.
                siblingRank = siblingRank.Where(x => byOption.ContainsKey(x) && !tried.Contains(x)).Distinct().Take(2).ToList();
                foreach (int rankedOptionId in siblingRank)
                {
                    List<CategoryCandidate> branch = byOption[rankedOptionId];
                    string branchPath = GetCategoryPathPrefix(branch[0].FullPath, depth);
                    AppendLog("[KATEGORİ KARDEŞ DENEME] " + product.UrunKodu + " / seviye=" + depth + " / deneniyor: " + branchPath);
                    var sibling = await TraverseCategoryHierarchyAsync(product, branch, healingReason, depth + 1, backtrackCount + 1);
                    if (sibling != null)
                    {
                        return sibling;
                    }
                }
            }
            // Family sweep: always at depth 1, and deeper only when the family has at most 180
            // candidates, which keeps the flat final pick to a few chunked calls. The root level
            // never sweeps.
            if (depth >= 1 && (depth == 1 || candidates.Count <= 180))
            {
                // The log label is the parent prefix, one segment shorter than this level's
                // branches.
                string branchPath = GetCategoryPathPrefix(candidates[0].FullPath, Math.Max(0, depth - 1));
                AppendLog("[KATEGORİ AİLE SON TARAMA] " + product.UrunKodu + " / " + branchPath + " / dal tamamen terk edilmeden gerçek yapraklar son kez değerlendiriliyor.");
                // Picks a leaf from all of this family's candidates at once, ignoring the
                // hierarchy that just failed.
                var aggregate = await SelectFinalCategoryFromCatalogAsync(
                    product,
                    candidates,
                    (healingReason ?? string.Empty) + " Bu kategori ailesinin hiyerarsik ilk adaylari reddedildi; urunun fiziksel tipine uyan gercek yapragi sec.");
                if (aggregate != null)
                {
                    // The flat pick gets the same audit and confidence threshold as a leaf reached
                    // by descent.
                    var audited = await AuditFinalCategoryAsync(product, new List<CategoryCandidate> { aggregate }, aggregate, healingReason);
                    if (audited != null && audited.Confidence >= CategoryDecisionMinimumConfidence)
                    {
                        AppendLog("[KATEGORİ AİLE KURTARILDI] " + product.UrunKodu + " / " + audited.FullPath + " / güven=" + audited.Confidence + ".");
                        return audited;
                    }
                }
                AppendLog("[KATEGORİ AİLE RED] " + product.UrunKodu + " / " + branchPath + " / aile içinden güvenli yaprak bulunamadı.");
            }
            // Null propagates upward, so the caller's loop continues with its next branch.
            return null;
        }

        /// <summary>
        /// Returns the segment at the zero-based depth, or the last segment when the path is
        /// shorter. For "A &gt; B &gt; C", depth 1 gives "B" and depth 5 gives "C".
        /// </summary>
        private static string GetCategoryPathSegment(string fullPath, int depth)
        {
            var parts = (fullPath ?? string.Empty).Split(new[] { '>' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
            // A path with no non-empty segments is returned trimmed as-is, so a blank path gives
            // an empty string.
            if (parts.Length == 0)
            {
                return (fullPath ?? string.Empty).Trim();
            }
            return depth < parts.Length ? parts[depth] : parts[parts.Length - 1];
        }

        /// <summary>
        /// Rebuilds the first depth+1 segments joined with " &gt; ", which also normalizes spacing.
        /// "A&gt;B &gt; C" at depth 1 gives "A &gt; B". A negative depth still keeps one segment,
        /// and a depth past the end returns the whole path.
        /// </summary>
        private static string GetCategoryPathPrefix(string fullPath, int depth)
        {
            var parts = (fullPath ?? string.Empty).Split(new[] { '>' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
            if (parts.Length == 0)
            {
                return (fullPath ?? string.Empty).Trim();
            }
            int take = Math.Min(parts.Length, Math.Max(1, depth + 1));
            return string.Join(" > ", parts.Take(take));
        }

        /// <summary>
        /// Counts non-empty trimmed segments, so "A &gt; B &gt; C" gives 3 and a blank path gives
        /// 0.
        /// </summary>
        private static int GetCategoryPathDepth(string fullPath)
        {
            return (fullPath ?? string.Empty).Split(new[] { '>' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Count(x => x.Length > 0);
        }

        /// <summary>
        /// Returns false for source category text that gives no real signal: text shorter than 5
        /// characters after NormalizeText, paths whose parts are all the same (like "X / X"), or a
        /// whole value equal to a generic label.
        /// </summary>
        private static bool IsUsefulSourceCategoryAnchor(string sourceCategory)
        {
            string normalized = NormalizeText(sourceCategory);
            if (normalized.Length < 5)
            {
                return false;
            }
            // Unlike the helpers above, this split also accepts '/' and '\' as separators.
            var parts = (sourceCategory ?? string.Empty)
                .Split(new[] { '>', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => NormalizeText(x))
                .Where(x => x.Length > 0)
                .ToArray();
            if (parts.Length >= 2 && parts.Distinct().Count() == 1)
            {
                return false;
            }
            // Both sides pass through NormalizeText, so the match follows whatever that function
            // folds. Only the whole value is compared, not each part.
            string[] generic =
            {
                "diger", "diger urunler", "genel", "muhtelif", "cesitli", "urun", "urunler", "tumu", "tum urunler"
            };
            return !generic.Any(x => normalized == NormalizeText(x));
        }

        /// <summary>
        /// Returns option ids in the caller's numbering. take is clamped to 1..5. Up to 100 options
        /// go to the model in one call.
        /// </summary>
        private async Task<List<int>> SelectCategoryBranchOptionsAsync(ProductRecord product, JArray options, string healingReason, int depth, int take)
        {
            take = Math.Max(1, Math.Min(5, take));
            // Larger sets run a tournament: 80-option chunks each yield two picks. With 250
            // options the chunks are 80, 80, 80 and 10, giving up to 8 finalists for one last
            // ranking call.
            if (options.Count > 100)
            {
                var finalists = new JArray();
                var numbered = options.Children<JObject>().Select((x, i) => new { Item = x, Index = i }).ToList();
                foreach (var chunk in numbered.GroupBy(x => x.Index / 80).Select(g => new JArray(g.Select(x => x.Item))))
                {
                    var ranked = await AiPickBestCategoryOptionsAsync(product, depth, healingReason, chunk, 2, GetRunCancellationToken());
                    foreach (int id in ranked)
                    {
                        // The options keep their original optionId, so finalists carry the
                        // caller's numbering. Ids not present in the chunk are dropped.
                        var option = chunk.Children<JObject>().FirstOrDefault(x => x["optionId"] != null && x["optionId"].Value<int>() == id);
                        if (option != null)
                        {
                            finalists.Add(option);
                        }
                    }
                }
                // No finalist at all yields an empty list, which the traversal treats the same as
                // an unusable answer.
                if (finalists.Count == 0)
                {
                    return new List<int>();
                }
                if (finalists.Count > 100)
                {
                    // Still over 100 finalists, so the tournament repeats on the reduced set.
                    return await SelectCategoryBranchOptionsAsync(product, finalists, healingReason, depth, take);
                }
                return await AiPickBestCategoryOptionsAsync(product, depth, healingReason, finalists, take, GetRunCancellationToken());
            }
            return await AiPickBestCategoryOptionsAsync(product, depth, healingReason, options, take, GetRunCancellationToken());
        }

        /// <summary>
        /// Flat final pick over a candidate list. Null on empty; a single candidate is returned
        /// without a model call. The caller still audits the result.
        /// </summary>
        private async Task<CategoryCandidate> SelectFinalCategoryFromCatalogAsync(ProductRecord product, List<CategoryCandidate> candidates, string healingReason)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }
            if (candidates.Count == 1)
            {
                return candidates[0];
            }
            // Over 100 candidates are split into 80-sized chunks with one winner each,
            // deduplicated by CategoryId, and then re-decided recursively. 180 candidates become
            // 80, 80 and 20, so at most 3 finalists go to a final round.
            if (candidates.Count > 100)
            {
                var finalists = new List<CategoryCandidate>();
                for (int offset = 0; offset < candidates.Count; offset += 80)
                {
                    var chunk = candidates.Skip(offset).Take(80).ToList();
                    CategoryCandidate winner = await AskFinalCategoryAsync(product, chunk, healingReason);
                    if (winner != null && finalists.All(x => x.CategoryId != winner.CategoryId))
                    {
                        finalists.Add(winner);
                    }
                }
                return finalists.Count == 0
                    ? null
                    : await SelectFinalCategoryFromCatalogAsync(product, finalists, healingReason);
            }
            return await AskFinalCategoryAsync(product, candidates, healingReason);
        }

        /// <summary>
        /// One model call choosing a single candidate. Each call consumes one scan attempt, and
        /// when attempts are exhausted it returns null without calling the model.
        /// </summary>
        private async Task<CategoryCandidate> AskFinalCategoryAsync(ProductRecord product, List<CategoryCandidate> candidates, string healingReason)
        {
            if (!TryConsumeCategoryScanAttempt(product, "aile içi final seçimi"))
            {
                return null;
            }
            AppendCategoryCandidateListLog(product, "QWEN_FINAL_GİRDİ", candidates);
            var byOption = new Dictionary<int, CategoryCandidate>();
            var options = new JArray();
            // Options are numbered from 1 in list order, so vectorRank order is visible to the
            // model, alongside the rounded scores and a trimmed path.
            for (int i = 0; i < candidates.Count; i++)
            {
                int optionId = i + 1;
                CategoryCandidate candidate = candidates[i];
                byOption[optionId] = candidate;
                options.Add(new JObject
                {
                    ["optionId"] = optionId,
                    ["vectorRank"] = candidate.VectorRank,
                    ["semanticScore"] = Math.Round(candidate.ProductScore, 4),
                    ["sourceCategorySupport"] = Math.Round(candidate.SourceCategoryScore, 4),
                    ["categoryPath"] = CleanAiText(candidate.FullPath, 500)
                });
            }
            // Free-text product fields are trimmed to fixed lengths before sending, and a null
            // healing reason becomes empty.
            var payload = new JObject
            {
                ["productName"] = CleanAiText(product.UrunAdi, 350),
                ["sourceCategory"] = CleanAiText(product.KategoriYolu, 350),
                ["description"] = CleanAiText(product.Aciklama, 2200),
                ["color"] = CleanAiText(product.Renk, 100),
                ["size"] = CleanAiText(product.Beden, 100),
                ["verifiedWebEvidence"] = CleanAiText(product.WebEvidence, 5000),
                ["previousRejectReason"] = healingReason ?? string.Empty,
                ["candidates"] = options
            };
            // Temperature 0 and a JSON object response format are requested so the reply parses as
            // a single object.
            var body = new JObject
            {
                ["model"] = AiChatModel,
                ["temperature"] = 0,
                ["max_tokens"] = 600,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        // The instructions restrict the answer to listed optionIds, treat
                        // vectorRank as a weak hint under physical product meaning, and ask only
                        // for optionId plus a 0-100 confidence.
                        ["role"] = "system",
                        ["content"] =
                            "Sen Trendyol final kategori doğrulayıcısısın. Yalnız candidates içindeki optionId değerlerinden birini seç. Adaylar embedding yakınlığına göre vectorRank ile sıralıdır; bu yalnız zayıf bir retrieval ipucudur ve fiziksel ürün anlamının önüne geçemez. Ürün adı/açıklama daha aşağıdaki adayla fiziksel olarak daha uyumluysa onu seç. Tam ürün türü adaylarda yoksa kelimece benzeyen alakasız kategoriyi değil, fiziksel ürünün ait olabileceği daha genel doğru kategoriyi seç. Örneğin marka/model kelimesi başka bir sporun adına benziyor diye o spor kategorisini seçme. Her adayın TAM categoryPath yolunu değerlendir; yalnız son yaprak adına bakma. Ürün sınıfını yeniden yalnız HAM KANITTAN belirle: ürün adı ve açıklamadaki açık ürün türü/işlev en güçlü kanıttır; somut sourceCategory bunlarla çelişmiyorsa güçlü aile kanıtıdır; görsel bunları tamamlar. Daha spesifik bir alt kategori yalnız ürün adı/açıklama/sourceCategory/görselde o alt tür için POZİTİF kanıt varsa seçilebilir. Pozitif kanıt yoksa daha genel fakat fiziksel ürünle doğru aday, uydurulmuş spesifik alt türden daha iyidir. Karakter/hayvan/tema/şekli fiziksel ürün tipi sanma. Fiziksel ürün tipiyle çelişen kategoriyi seçme. Türkçe birleşik ürün adında asıl ürün türünü belirleyen ifadeyi esas al: 'Bardak Oyunu' bardak değil oyundur; 'Boyama Halısı' sıradan ev halısı değildir. Claw, Knight, Helm, Scythe gibi model/parça adlarını gerçek ürün türü sanma. Emin değilsen confidence düşük ver; kategori adı veya optionId uydurma. Açıklama/reason yazma. Sadece JSON: {\"optionId\":1,\"confidence\":0-100}."
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = BuildQwenVisionContent(product, payload, true)
                    }
                }
            };
            try
            {
                var root = ParseChatJson(await CallQwenWithTransientRetryAsync("chat/completions", "TY_CATEGORY_FINAL", body, product.UrunKodu, "Trendyol final kategori"));
                // Missing fields become 0, and 0 is never a key because ids start at 1, so a
                // missing optionId falls into the invalid branch below.
                int optionId = root["optionId"] == null ? 0 : root["optionId"].Value<int>();
                int confidence = root["confidence"] == null ? 0 : root["confidence"].Value<int>();
                CategoryCandidate selected;
                if (!byOption.TryGetValue(optionId, out selected))
                {
                    AppendLog("[KATEGORİ OPTION GEÇERSİZ] " + product.UrunKodu + " / optionId=" + optionId + " / geçerli aralık=1-" + byOption.Count + " / cevap=" + CleanAiText(root.ToString(Formatting.None), 300));
                    return null;
                }
                if (selected == null)
                {
                    return null;
                }
                // The confidence is written onto the candidate object itself, so the instance the
                // caller passed in carries the latest score.
                selected.Confidence = confidence;
                AppendLog("[KATEGORİ FINAL KARARI] " + product.UrunKodu + " / optionId=" + optionId + " / vektör_sırası=" + selected.VectorRank + " / categoryId=" + selected.CategoryId + " / güven=" + confidence + " / yol=" + TruncateDetailedLogText(selected.FullPath, 700));
                // Below 70 only logs. The candidate is still returned, and the caller's audit
                // decides whether it stands.
                if (confidence < 70)
                {
                    AppendLog("[KATEGORİ FINAL DÜŞÜK GÜVEN] " + product.UrunKodu + " / " + selected.FullPath + " / güven=" + confidence + "; gerçek aday bağımsız denetime gönderiliyor.");
                }
                return selected;
            }
            catch (TransientAiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendExceptionLog("FİNAL KATEGORİ AI / " + product.UrunKodu, ex);
                AppendLog("Final kategori AI hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// After NormalizeText, every run of characters outside a-z and 0-9 becomes one space,
        /// whitespace runs are collapsed, and the ends are trimmed. "su-bardagi  2li" becomes "su
        /// bardagi 2li". Uppercase letters would also become spaces, since the class lists only
        /// lowercase.
        /// </summary>
        private static string NormalizeCategoryEvidenceText(string value)
        {
            return Regex.Replace(Regex.Replace(NormalizeText(value), "[^a-z0-9]+", " ", RegexOptions.CultureInvariant), "\\s+", " ").Trim();
        }
    }
}
