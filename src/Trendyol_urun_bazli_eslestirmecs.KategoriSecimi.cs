/*
 * Bills a product's AI work to a remote billing endpoint, with retries, and rolls back unsent
 * match rows. It also prepares product text for an AI model and asks that model for a short
 * product type and keyword "fingerprint". The fingerprint is cached on the product record.
 * Category selection filters the cached category catalog, hands the survivors to a hierarchy
 * traversal, and wraps that traversal in a shared scan budget that is entered before the walk and
 * exited afterwards. The billing request needs a user token set beforehand, and category selection
 * loads the catalog cache before it reads it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using FuzzySearch = global::FuzzySharp;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Posts one billing request for an AI operation on a product and returns normally only
        /// when the service answers with a success status and "success": true. Any other outcome
        /// throws, and a missing token throws before any request is built. A null operation becomes
        /// "ESLESTIRME" both in the operation field and in the reference id.
        /// </summary>
        private async Task ChargeAiWorkAsync(
            string supplier,
            string productCode,
            int matchVersion,
            string operation)
        {
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new Exception("Kullanıcı token bulunamadı.");
            JObject body = new JObject();
            body.Add("platform", PlatformName);
            body.Add("supplier", supplier ?? string.Empty);
            body.Add("product_code", productCode ?? string.Empty);
            body.Add("operation", operation ?? "ESLESTIRME");
            body.Add("match_version", matchVersion);
            // The reference id joins operation, supplier, product code and version. For example,
            // operation null, supplier "S", code "P1" and version 3 give
            // "TY_AI|ESLESTIRME|S|P1|V3". The version is formatted with the invariant culture so
            // the id does not depend on the machine's locale.
            body.Add("reference_id", "TY_AI|" + (operation ?? "ESLESTIRME") + "|"
                + (supplier ?? string.Empty) + "|"
                + (productCode ?? string.Empty) + "|V"
                + matchVersion.ToString(CultureInfo.InvariantCulture));
            // Up to four attempts, with a delay of attempt × 1500 ms before each retry: 1.5 s, 3 s
            // and 4.5 s after attempts 1, 2 and 3.
            const int maximumAttempts = 4;
            for (int attempt = 1; attempt <= maximumAttempts; attempt++)
            {
                try
                {
                    // A new request message is built on each attempt because HttpClient refuses to
                    // send the same HttpRequestMessage twice.
                    using (HttpRequestMessage request = new HttpRequestMessage(
                        HttpMethod.Post,
                        GetAiBillingUrl()))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer",
                            GlobalSettings.Token);
                        request.Content = new StringContent(
                            body.ToString(Formatting.None),
                            System.Text.Encoding.UTF8,
                            "application/json");
                        using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                        {
                            // The body is read before the status is checked so that every
                            // response, including a failed one, is logged, truncated to 3000
                            // characters.
                            string raw = await response.Content.ReadAsStringAsync();
                            int statusCode = (int)response.StatusCode;
                            AppendLog("[ÜCRETLENDİRME HTTP] " + productCode
                                + " | işlem=" + operation
                                + " | versiyon=V" + matchVersion.ToString()
                                + " | HTTP=" + statusCode.ToString()
                                + " | başarılı=" + response.IsSuccessStatusCode.ToString()
                                + " | yanıt=" + TruncateDetailedLogText(raw, 3000));

                            // A timeout (408), rate limit (429) or any 5xx status counts as
                            // temporary and is the only status-based reason to retry.
                            bool temporarilyOverloaded = statusCode == 408
                                || statusCode == 429
                                || statusCode >= 500;
                            // On the fourth attempt a temporary status is not retried. It falls
                            // through to parsing, where the success check or the JSON parse
                            // throws.
                            if (temporarilyOverloaded
                                && attempt < maximumAttempts)
                            {
                                string diagnostic = string.Empty;
                                // The CF-RAY and Server headers are collected only to enrich the
                                // retry log line.
                                IEnumerable<string> rays;
                                if (response.Headers.TryGetValues("CF-RAY", out rays))
                                    diagnostic = " | cf_ray=" + string.Join(",", rays);
                                if (response.Headers.Server != null
                                    && response.Headers.Server.Count > 0)
                                {
                                    diagnostic += " | sunucu="
                                        + response.Headers.Server.ToString();
                                }
                                AppendLog("[ÜCRETLENDİRME RETRY] " + productCode
                                    + " | HTTP=" + statusCode.ToString()
                                    + diagnostic + " | deneme " + attempt.ToString()
                                    + "/" + maximumAttempts.ToString());
                                // The continue leaves both using blocks, so the response and
                                // request of this attempt are disposed before the next one is
                                // built.
                                await Task.Delay(attempt * 1500);
                                continue;
                            }

                            JObject result;
                            try
                            {
                                // A non-JSON body throws a plain Exception that the retry filter
                                // below does not catch, so an unreadable reply ends the loop at
                                // once. The preview is trimmed, shown as "(boş gövde)" when empty,
                                // and cut to ProductTechnicalLineMaxLength characters plus "...".
                                result = JObject.Parse(raw);
                            }
                            catch
                            {
                                string bodyPreview = raw == null ? string.Empty : raw.Trim();
                                if (bodyPreview.Length == 0) bodyPreview = "(boş gövde)";
                                else if (bodyPreview.Length > ProductTechnicalLineMaxLength)
                                    bodyPreview = bodyPreview.Substring(0, ProductTechnicalLineMaxLength) + "...";
                                throw new Exception("Ücretlendirme servisi geçersiz yanıt döndürdü. HTTP="
                                    + statusCode.ToString() + " | yanıt=" + bodyPreview);
                            }
                            // A 2xx status alone is not enough; the JSON must also carry a true
                            // "success" field.
                            bool success = response.IsSuccessStatusCode
                                && result["success"] != null
                                && result["success"].Value<bool>();
                            if (!success)
                            {
                                // The error text is built from the "message" and "detail" fields
                                // through FirstNonEmpty.
                                string message = FirstNonEmpty(
                                    SafeString(result["message"]),
                                    SafeString(result["detail"]));
                                // A 402 status, or a message containing "bakiye", sets the form's
                                // _stopRequested flag. The exception below is still thrown, so the
                                // current call fails as well.
                                if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired
                                    || message.ToLowerInvariant().Contains("bakiye"))
                                {
                                    _stopRequested = true;
                                }
                                // A 401 gets its own fallback text when the service sent no
                                // message.
                                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                    throw new Exception(FirstNonEmpty(message,
                                        "NormeRex kullanıcı tokenı geçersiz."));
                                throw new Exception(FirstNonEmpty(message,
                                    "Ürün ücreti alınamadı. HTTP " + statusCode.ToString()));
                            }
                            // The balance label is updated only when the response has a "billed"
                            // object with "enabled" true and the label exists. A missing
                            // "sonraki_bakiye_tl" yields a null string that is passed through
                            // SafeString.
                            JObject billed = result["billed"] as JObject;
                            if (billed != null && billed["enabled"] != null
                                && billed["enabled"].Value<bool>() && lblBakiye != null)
                            {
                                string remaining = SafeString((billed["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                Services.BakiyeGosterimi.YazHamMetin(
                                    lblBakiye,
                                    remaining,
                                    string.Empty,
                                    2,
                                    Services.BakiyeGosterimi.SonEkGetir(
                                        lblBakiye,
                                        "  |  Ürün başına: 1 kuruş"));
                            }
                            // Success is the only path that leaves the loop without throwing.
                            return;
                        }
                    }
                }
                catch (Exception exception)
                    when ((exception is HttpRequestException || exception is TaskCanceledException)
                        && attempt < maximumAttempts)
                {
                    // Only HttpRequestException and TaskCanceledException, which HttpClient raises
                    // on a timeout, are retried, and only before the last attempt. The exceptions
                    // thrown above for failed or unparsable replies pass through this filter and
                    // reach the caller directly.
                    AppendLog("[ÜCRETLENDİRME RETRY] " + productCode
                        + " | ağ hatası | deneme " + attempt.ToString()
                        + "/" + maximumAttempts.ToString()
                        + " | " + exception.Message);
                    await Task.Delay(attempt * 1500);
                }
            }
            throw new Exception("Ürün ücreti alınamadı: ücretlendirme servisine "
                + maximumAttempts.ToString() + " denemede ulaşılamadı.");
        }

        /// <summary>
        /// Removes a match row by id only when no send-history row references it, so a version that
        /// was already sent is never deleted. An id of zero or less returns without touching the
        /// database. The logged count is 0 when the row is missing or has history.
        /// </summary>
        private async Task DeleteUnsentMatchVersionAsync(long matchId)
        {
            if (matchId <= 0L)
                return;
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
DELETE FROM trendyol_urun_eslestirme
WHERE id=@id
  AND NOT EXISTS(
      SELECT 1 FROM trendyol_magaza_gonderim_gecmisi g
      WHERE g.eslestirme_id=trendyol_urun_eslestirme.id
  );", conn))
                {
                    cmd.Parameters.AddWithValue("@id", matchId);
                    int deleted = await cmd.ExecuteNonQueryAsync();
                    AppendLog("[EŞLEŞTİRME DB GERİ ALMA] eşleştirme_id=" + matchId.ToString()
                        + " | silinen=" + deleted.ToString());
                }
            }
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input. Otherwise it decodes entities,
        /// replaces tags with spaces, collapses whitespace, trims, and cuts to maxLength. The cut
        /// happens after trimming, so "a b" with maxLength 2 becomes "a ", ending in a space.
        /// </summary>
        private static string CleanAiText(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            // Decoding comes before tag removal, so encoded tags are stripped too. For example,
            // "&lt;b&gt;Mug&lt;/b&gt;  red" becomes "<b>Mug</b>  red", then " Mug   red", then
            // "Mug red".
            string cleaned = System.Net.WebUtility.HtmlDecode(value);
            // Tags are replaced by a space rather than removed, so words on either side of a tag
            // stay apart; the next step collapses the extra spaces.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "<[^>]+>", " ");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "\\s+", " ").Trim();
            if (cleaned.Length > maxLength)
                cleaned = cleaned.Substring(0, maxLength);
            return cleaned;
        }

        // Görseli yalnız kategori bulmaya yarayan arama anahtarları için inceler.
        // Ürünü tam açıklamaz ve listede tutulan bilgiyi üretmez.
        private async Task<JObject> AnalyzeProductIdentityForCategoryAsync(
            ProductRecord product, string healingReason)
        {
            // Each product field is cleaned and capped separately: description 2400, colour and
            // size 120, and web evidence 5000 characters. The reject reason from a previous
            // attempt is passed uncleaned, with null becoming empty.
            JObject input = new JObject
            {
                { "productName", CleanAiText(product.UrunAdi, ProductTechnicalLineMaxLength) },
                { "sourceCategory", CleanAiText(product.KategoriYolu, ProductTechnicalLineMaxLength) },
                { "description", CleanAiText(product.Aciklama, 2400) },
                { "color", CleanAiText(product.Renk, 120) },
                { "size", CleanAiText(product.Beden, 120) },
                { "verifiedWebEvidence", CleanAiText(product.WebEvidence, 5000) },
                { "previousRejectReason", healingReason ?? string.Empty }
            };

            // Temperature 0, a 240-token limit and a JSON-object response format. The system
            // prompt asks for a productType that is a sellable product class rather than a
            // character or theme, 1 to 3 category keywords, and a confidence value.
            JObject categoryPayload = new JObject
            {
                { "model", AiChatModel },
                { "temperature", 0 },
                { "max_tokens", 240 },
                { "response_format", new JObject { { "type", "json_object" } } },
                { "messages", new JArray
                    {
                        new JObject
                        {
                            { "role", "system" },
                            { "content", "Kategori seçme. Önce fotoğraf ve ürün verisinden SATILAN ŞEYİN TİCARİ ÜRÜN SINIFINI çıkar. productType mutlaka pazaryeri kategori adı olabilecek bir ürün sınıfı olmalıdır: oyuncak türü, çanta, mum, makine, kitap, kablo vb. Hayvan/karakter/şekil/desen/tema/renk/marka/model tek başına productType OLAMAZ. Örneğin ayı biçimli bir peluşta productType 'peluş oyuncak'tır, 'ayı' değildir. categoryKeywords TAM OLARAK 1-3 kısa kategori sözcüğü içersin; ASLA 3'ten fazla öğe yazma. Yalnız kategori bulmaya yarayan ürün sınıfı sözcüklerini yaz; görsel konu/karakter sözcüklerini yazma. Ürün adı, açıklama, kaynak kategori ve görseli birlikte kullan; kaynak kategori yalnız ipucudur. verifiedWebEvidence varsa yalnız doğrulanmış ek kanıt olarak kullan. Kanıt yoksa özellik uydurma. Başka alan, açıklama veya liste üretme. Sadece JSON: {\"productType\":\"peluş oyuncak\",\"categoryKeywords\":[\"oyuncak\",\"peluş oyuncak\"],\"confidence\":95}." }
                        },
                        new JObject
                        {
                            { "role", "user" },
                            { "content", BuildQwenVisionContent(product, input, true) }
                        }
                    }
                }
            };
            // Two attempts with no delay between them. Unlike the billing loop, every exception is
            // retried, including validation failures raised inside the try.
            const int maximumAttempts = 2;
            Exception lastFailure = null;
            for (int attempt = 1; attempt <= maximumAttempts; attempt++)
            {
                try
                {
                    JObject output = ParseChatJson(await CallQwenViaServerAsync(
                        "chat/completions",
                        "TY_PRODUCT_FINGERPRINT",
                        categoryPayload,
                        product.UrunKodu,
                        "Trendyol ürün kimliği"));
                    // An empty productType, or a missing or empty keyword array, throws and counts
                    // as a failed attempt.
                    if (SafeString(output["productType"]).Trim().Length == 0)
                        throw new InvalidOperationException("productType boş döndü.");
                    JArray keywordArray = output["categoryKeywords"] as JArray;
                    if (keywordArray == null || keywordArray.Count == 0)
                        throw new InvalidOperationException("categoryKeywords boş döndü.");
                    // Keywords are trimmed, emptied entries are dropped, duplicates are removed
                    // ignoring case with the first spelling kept, and at most three are kept. For
                    // example, ["Oyuncak", " oyuncak ", "", "peluş", "bebek"] becomes ["Oyuncak",
                    // "peluş", "bebek"]. If every entry is blank, an empty array is returned
                    // without error.
                    output["categoryKeywords"] = new JArray(keywordArray
                        .Select(x => SafeString(x).Trim())
                        .Where(x => x.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(3));
                    return output;
                }
                catch (Exception exception)
                {
                    lastFailure = exception;
                    if (attempt < maximumAttempts)
                    {
                        AppendLog("[ÜRÜN KİMLİĞİ TEKRAR] " + product.UrunKodu
                            + " / eksik veya geçersiz kısa JSON; bir kez yeniden deneniyor.");
                    }
                }
            }
            // After both attempts fail, the method logs the last error and returns null, and
            // category search continues on the raw product data.
            AppendLog("Ürün kimliği AI hatası: "
                + (lastFailure == null ? "geçerli kısa JSON alınamadı." : lastFailure.Message)
                + " Kategori ağacı ham ürün verisiyle devam edecek.");

            return null;
        }

        /// <summary>
        /// Runs the identity analysis at most once per product record and caches the result,
        /// including a null failure. The attempted flag is set before the await, so any later call
        /// returns the stored value and ignores its own healingReason. A call made while the first
        /// is still pending gets null.
        /// </summary>
        private async Task<JObject> GetCategoryFingerprintAsync(ProductRecord product, string healingReason)
        {
            if (product == null)
                return null;
            if (product.CategoryFingerprintAttempted)
                return product.CategoryFingerprint;

            product.CategoryFingerprintAttempted = true;
            product.CategoryFingerprint =
                await AnalyzeProductIdentityForCategoryAsync(product, healingReason);
            if (product.CategoryFingerprint != null)
            {
                string fingerprintType = SafeString(product.CategoryFingerprint["productType"]).Trim();
                JArray fingerprintKeywords = product.CategoryFingerprint["categoryKeywords"] as JArray;
                // Keywords are joined for the log only. The Take(5) never binds for freshly
                // analysed output, which keeps at most three keywords.
                string fingerprintKeywordText = fingerprintKeywords == null
                    ? string.Empty
                    : string.Join(", ", fingerprintKeywords.Select(x => SafeString(x)).Where(x => !string.IsNullOrWhiteSpace(x)).Take(5));
                // A missing confidence is logged as 0.
                int fingerprintConfidence = product.CategoryFingerprint["confidence"] == null
                    ? 0 : product.CategoryFingerprint["confidence"].Value<int>();
                AppendLog("[ÜRÜN KİMLİĞİ] " + product.UrunKodu
                    + " / " + CleanAiText(fingerprintType, 120)
                    + (fingerprintKeywordText.Length == 0 ? string.Empty : " / anahtar=" + CleanAiText(fingerprintKeywordText, 180))
                    + " / güven=" + fingerprintConfidence.ToString());
            }
            return product.CategoryFingerprint;
        }

        /// <summary>
        /// Returns the last "&gt;" separated segment of a category path, trimmed. For example, "Ev
        /// &gt; Mutfak &gt; Kupa" gives "Kupa". Empty segments are skipped, so a path of only
        /// "&gt;" has no parts and is returned unchanged.
        /// </summary>
        private static string GetCategoryListName(string fullPath)
        {
            string path = (fullPath ?? string.Empty).Trim();
            if (path.Length == 0)
                return string.Empty;
            string[] parts = path.Split(new[] { '>' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? path : parts[parts.Length - 1].Trim();
        }

        // Kategori kararı: önce ana kategori, sonra varsa alt ve en alt kategori aranır.
        // Manuel/otomatik iyileştirmede aynı üründe reddedilen kategori yolu tekrar çağrılmaz; alternatif köke dönülür.
        private async Task<CategoryCandidate> SelectCategoryFromCatalogAsync(
            ProductRecord product, HashSet<long> excludedCategoryIds, string healingReason)
        {

            // When the scan budget is already exhausted the method returns null before loading the
            // catalog or entering the budget.
            if (IsCategoryScanBudgetExhausted)
            {
                AppendLog("[KATEGORİ AĞAÇ TARAMASI ATLANDI] "
                    + (product == null ? "GENEL" : product.UrunKodu)
                    + " / bu ürün için ağaç tarama bütçesi zaten doldu.");
                return null;
            }
            // The catalog cache is loaded before it is read below.
            await EnsureCategoryCatalogCachedAsync();

            // Candidates come from every cached catalog entry whose id is not excluded; a null
            // exclusion set excludes nothing. Entries with an id of zero or less or a blank path
            // are dropped, and every score starts at 0.
            List<CategoryCandidate> leafCandidates = _categoryCatalogCache
                .Where(x => excludedCategoryIds == null || !excludedCategoryIds.Contains(x.Key))
                .Select(x => new CategoryCandidate { CategoryId = x.Key, FullPath = x.Value.FullPath, Score = 0 })
                .Where(x => x.CategoryId > 0 && !string.IsNullOrWhiteSpace(x.FullPath))
                .ToList();
            // With no candidates left, the method returns null without entering the scan budget.
            if (leafCandidates.Count == 0)
                return null;

            // EnterScan and ExitScan are paired through try/finally, so the budget's bookkeeping
            // is balanced even when the traversal throws.
            CategoryCatalogScanBudget scanBudget = _currentCategoryScanBudget.Value;
            if (scanBudget != null)
                scanBudget.EnterScan();
            try
            {
                return await TraverseCategoryHierarchyAsync(
                    product, leafCandidates, healingReason, 0, 0);
            }
            finally
            {
                if (scanBudget != null)
                {
                    scanBudget.ExitScan();
                    // The summary is logged only when the budget reports it is inactive after this
                    // exit. The "sınır" value in the log is the literal 20, not a value read from
                    // the budget.
                    if (!scanBudget.Active)
                    {
                        AppendLog("[KATEGORİ AĞAÇ TARAMA ÖZETİ] "
                            + (product == null ? "GENEL" : product.UrunKodu)
                            + " / kullanılan_AI_denemesi="
                            + scanBudget.Used.ToString(CultureInfo.InvariantCulture)
                            + " / kalan="
                            + scanBudget.Remaining.ToString(CultureInfo.InvariantCulture)
                            + " / sınır="
                            + 20.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
