/*
 * Drives one product through N11 category matching. It checks a local cache first, then ranks up
 * to 100 N11 categories by text-only embedding and removes categories already rejected for this
 * product. A stored N11 suggestion or N11's catalog search can then override the ranking, and a
 * light AI pick runs only when nothing else has settled the category. Once the category is fixed,
 * the code fetches its attributes through a store fallback, fills them, builds variant matches,
 * saves a versioned SQLite row, charges the fee and writes the local cache, in that order.
 * Progress is kept in the form fields _currentProduct, _bestCategory, _visionHint and
 * _selectedStore, and _stopRequested is checked after each long await.
 */
using Google.Apis.Drive.v3;
using Google.Apis.Upload;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OpenAI;
using OpenAI.Images;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.ClientModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
#pragma warning disable CA1416

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        #region Toplu ve Tekil İşlem Çekirdeği

        /// <summary>
        /// Full matching run for one product. isAutoHealRetry skips the cache lookup and the light
        /// AI pick, takes the best remaining candidate, fills attributes by text only and is
        /// charged as DUZELTME. sendToStores goes to the cache path and, on a fresh match, triggers
        /// sending at the end. An exception from the fee step propagates to the caller.
        /// </summary>
        private async Task ProcessSingleProductCekirdekAsync(List<N11StoreInfo> stores, ProductRecord product, bool isAutoHealRetry, bool sendToStores = false)
        {
            // A stop request or a null product ends the run silently, with no log line.
            if (_stopRequested || product == null) return;

            // The shared per-product fields are cleared up front, so an early return leaves nulls
            // rather than values from the previous product. _bestCategory and _selectedStore are
            // set again only once their step succeeds.
            this._currentProduct = product;
            this._visionHint = null;
            this._bestCategory = null;
            this._selectedStore = null;

            // 0) Embedding öncesi local cache kontrolü
            if (!isAutoHealRetry)
            {
                // A cache hit ends the whole run here: no embedding, AI, save or fee happens in
                // this method for that product.
                bool cacheMatched = await TryCreateN11MatchFromCacheAsync(product, sendToStores).ConfigureAwait(false);
                if (cacheMatched) return;
            }

            // 1) Ürün özeti
            SetCurrentProductTextSafe($"{product.UrunKodu} - {product.UrunAdi}");
            // aiText is only shown in the log section; the embedding ranking uses the shorter
            // cheapQuery built below.
            string aiText = BuildAiProductText(product);
            AppendSection("ÜRÜN DETAYI", aiText);

            // 2) Ucuz text-only kategori ön-eleme
            AppendLog("Ucuz metinle kategori sorgusu hazırlanıyor...");
            string cheapQuery = BuildCheapCategoryQuery(product);
            AppendSection("UCUZ KATEGORİ SORGUSU", cheapQuery);

            AppendLog("Text-only embedding ile kategori adayları hesaplanıyor...");
            TextOnlyCategoryResolution resolution =
                await ResolveCategoryTextOnlyAsync(product, cheapQuery).ConfigureAwait(false);

            // The stop flag is checked again after the embedding await, because a stop may have
            // been requested while it ran.
            if (_stopRequested) return;

            if (resolution == null || resolution.Candidates == null || resolution.Candidates.Count == 0)
            {
                AppendLog("Kategori önerisi bulunamadı.");
                return;
            }

            // [YASAKLI KATEGORİ KONTROLÜ]
            List<long> yasakliKategoriler = await GetYasakliKategorilerAsync(product.KaynakAdi, product.UrunKodu);
            // Categories N11 already rejected for this product (by source name and product code)
            // are filtered out before any selection step sees the candidate list.
            if (yasakliKategoriler.Count > 0 && resolution.Candidates.Count > 0)
            {
                int originalCount = resolution.Candidates.Count;
                // RemoveAll mutates resolution.Candidates in place, so the catalog loop, the
                // auto-heal pick and the light AI pick below only ever see allowed categories.
                resolution.Candidates.RemoveAll(c => yasakliKategoriler.Contains(c.CategoryId));
                int removedCount = originalCount - resolution.Candidates.Count;

                if (removedCount > 0)
                {
                    AppendLog($"[YASAKLI-KATEGORİ] Bu ürün için daha önce N11'den red yiyen {removedCount} kategori GİZLENDİ.");
                    // If the confident top pick was itself banned, it is dropped and the light AI
                    // pick is requested instead, so a banned category cannot slip through
                    // SelectedCategory.
                    if (resolution.SelectedCategory != null && yasakliKategoriler.Contains(resolution.SelectedCategory.CategoryId))
                    {
                        resolution.SelectedCategory = null;
                        resolution.NeedsLightAiSelection = true;
                    }
                }
            }

            // Reached when the banned list removed every candidate, e.g. 3 candidates and all 3
            // banned.
            if (resolution.Candidates.Count == 0)
            {
                AppendLog("Geçerli tüm aday kategoriler yasaklı olduğu için işlem yapılamıyor!");
                return;
            }

            AppendSection("TEXT-ONLY N11 KATEGORİ ÖNERİLERİ", BuildCandidateListText(resolution.Candidates));
            AppendLog(
                "Local confidence: " + resolution.Confidence.ToString("0.##") +
                " | " + resolution.Reason);

            // Starts as the resolution's pick, which is null when local confidence was below 70.
            // The steps below may overwrite it in priority order: stored N11 suggestion, catalog
            // result, then auto-heal or light AI.
            CategoryCandidate selectedCategory = resolution.SelectedCategory;
            bool n11OnerisiUygulandi = false;

            // [N11 ÖNERİSİ KUYRUĞU] ÖNCELİK 0 — model/başlık zaman aşımı kaydında bırakılan
            // N11'in verdiği doğru kategori; bu ürün onu görene kadar otomatik uygulanır (AI atlanır).
            long n11OneriKategoriId = await GetN11KategoriOnerisiAsync(product.KaynakAdi, product.UrunKodu);
            // A stored suggestion is used only when it is positive and not in the banned list; a
            // banned suggestion is logged and ignored.
            if (n11OneriKategoriId > 0 && (yasakliKategoriler == null || !yasakliKategoriler.Contains(n11OneriKategoriId)))
            {
                string n11OneriYolu = "N11 Önerilen Kategori";
                VectorCacheItem n11OneriCacheItem;
                // The readable path comes from the category vector cache when it has a non-blank
                // FullPath; otherwise the fixed label is kept.
                if (_categoryVectorCache != null && _categoryVectorCache.TryGetValue(n11OneriKategoriId, out n11OneriCacheItem) &&
                    !string.IsNullOrWhiteSpace(n11OneriCacheItem.FullPath))
                {
                    n11OneriYolu = n11OneriCacheItem.FullPath;
                }
                // Score 100 is set on this synthetic candidate; it is on a different scale from
                // the embedding scores, which are compared against bands such as 0.70–0.88 in the
                // confidence code.
                selectedCategory = new CategoryCandidate
                {
                    CategoryId = n11OneriKategoriId,
                    FullPath = n11OneriYolu,
                    Score = 100
                };
                n11OnerisiUygulandi = true;
                AppendLog("[N11 ÖNERİSİ] Önceki reddinde N11 doğru kategoriyi vermişti: " + n11OneriYolu + " (ID=" + n11OneriKategoriId + "). AI seçimi ve katalog sorgusu atlanıyor.");
            }
            else if (n11OneriKategoriId > 0)
            {
                AppendLog("[N11 ÖNERİSİ ATLANDI] " + n11OneriKategoriId + " N11'in önerisiydi ama o kategori de red aldığı için kullanılmıyor.");
            }

            // [KATALOG SORGUSU] ÖNCELİK 1 — N11'in kendi ürün araması aynı ürünü taşıyan kategoriyi öne çekiyor.
            long katalogKategoriId = 0;
            // With an applied suggestion the catalog loop runs zero times. Otherwise it tries at
            // most the first five candidates, e.g. 3 candidates give 3 tries and 100 give 5.
            int katalogDenemeSiniri = n11OnerisiUygulandi ? 0 : Math.Min(5, resolution.Candidates.Count);
            for (int katalogDenemeIndex = 0; katalogDenemeIndex < katalogDenemeSiniri; katalogDenemeIndex++)
            {
                // DuraklatmaKapisiAsync is awaited before each catalog request, and the stop flag
                // is checked right after it, so a stop takes effect between requests.
                await DuraklatmaKapisiAsync();
                if (_stopRequested) break;
                long adayKategoriId = resolution.Candidates[katalogDenemeIndex].CategoryId;
                // A null product name is sent as an empty string; any positive result ends the
                // loop at the first candidate that produced it.
                long katalogSonucu = await TryGetCategoryFromN11CatalogAsync(stores, product.UrunAdi ?? string.Empty, adayKategoriId).ConfigureAwait(false);
                if (katalogSonucu > 0)
                {
                    katalogKategoriId = katalogSonucu;
                    AppendLog("[KATALOG] N11 ürünü " + (katalogDenemeIndex + 1) + ". adayda buldu: " + resolution.Candidates[katalogDenemeIndex].FullPath);
                    break;
                }
            }
            // The category returned by the catalog can differ from the candidate that was queried.
            // It replaces whatever the resolution picked, unless it is banned for this product.
            if (katalogKategoriId > 0)
            {
                // Bu ürün için daha önce red yiyen kategoriyse yine de atla.
                if (yasakliKategoriler != null && yasakliKategoriler.Contains(katalogKategoriId))
                {
                    AppendLog("[KATALOG ATLANDI] N11 katalogu " + katalogKategoriId + " gösterdi ama bu kategori daha önce red aldığı için kullanılmadı.");
                }
                else
                {
                    string katalogYolu = "N11 Katalog Kategorisi";
                    VectorCacheItem katalogCacheItem;
                    if (_categoryVectorCache != null && _categoryVectorCache.TryGetValue(katalogKategoriId, out katalogCacheItem) &&
                        !string.IsNullOrWhiteSpace(katalogCacheItem.FullPath))
                    {
                        katalogYolu = katalogCacheItem.FullPath;
                    }
                    // Only logs whether the catalog contradicted the local pick; the replacement
                    // below happens in both cases.
                    if (selectedCategory != null && selectedCategory.CategoryId != katalogKategoriId)
                    {
                        AppendLog(
                            "[KATALOG DÜZELTMESİ] Yerel seçim: " + selectedCategory.FullPath +
                            " (ID=" + selectedCategory.CategoryId + ") -> N11 katalogu: " + katalogYolu + " (ID=" + katalogKategoriId + ")");
                    }
                    else
                    {
                        AppendLog("[KATALOG] N11 bu ürünü tanıyor: " + katalogYolu + " | ID=" + katalogKategoriId + " (AI kategori seçimi atlandı)");
                    }
                    selectedCategory = new CategoryCandidate
                    {
                        CategoryId = katalogKategoriId,
                        FullPath = katalogYolu,
                        Score = 100
                    };
                }
            }

            // [OTO-TEDAVİ] Eğer AI kullanılmıyorsa veya seçilemediyse ve recovery modundaysak, kalan adaylardan en iyisini al.
            if (isAutoHealRetry && selectedCategory == null && resolution.Candidates.Count > 0)
            {
                // Candidates[0] is the highest-ranked category left after banned ones were
                // removed, so each retry lands on a category not yet rejected.
                selectedCategory = resolution.Candidates[0];
                AppendLog("[OTO-TEDAVİ] Maliyet sıfırlandı! AI atlanıp kalan listedeki en iyi kategori deneniyor: " + selectedCategory.FullPath);
            }
            else if (selectedCategory == null && resolution.NeedsLightAiSelection)
            {
                AppendLog("Confidence yeterince güçlü değil, hafif AI kategori seçimi yapılıyor...");
                // The AI chooses only among the remaining candidates, with no vision hint at this
                // stage.
                CategoryDecision lightDecision = await SelectBestCategoryFromCandidatesAsync(
                    product,
                    hint: null,
                    candidates: resolution.Candidates
                ).ConfigureAwait(false);

                if (_stopRequested) return;

                // A decision below 60 confidence, or no decision at all, leaves selectedCategory
                // null and the run ends below.
                if (lightDecision != null && lightDecision.Confidence >= 60)
                {
                    selectedCategory = resolution.Candidates
                        .FirstOrDefault(c => c.CategoryId == lightDecision.CategoryId);

                    // If the returned id is not among the candidates, the returned path is matched
                    // against candidate paths, trimmed and case-insensitive.
                    if (selectedCategory == null && !string.IsNullOrWhiteSpace(lightDecision.CategoryPath))
                    {
                        selectedCategory = resolution.Candidates
                            .FirstOrDefault(c => string.Equals((c.FullPath ?? "").Trim(), lightDecision.CategoryPath.Trim(), StringComparison.OrdinalIgnoreCase));
                    }

                    if (selectedCategory != null)
                    {
                        AppendLog(
                            "AI kategori seçimi: " + selectedCategory.FullPath +
                            " | ID=" + selectedCategory.CategoryId +
                            " | Güven=" + lightDecision.Confidence);
                    }
                    else
                    {
                        AppendLog("AI seçimi aday listesinde bulunamadı.");
                    }
                }
                else
                {
                    AppendLog(
                        lightDecision == null
                            ? "Hafif AI kategori seçimi başarısız oldu."
                            : "Hafif AI kategori güveni düşük olduğu için kayıt yapılmadı.");
                }
            }

            // Nothing has been saved or charged at this point, so a failed selection costs
            // nothing.
            if (selectedCategory == null)
            {
                AppendLog("Kategori seçilemedi.");
                return;
            }

            this._bestCategory = selectedCategory;
            AppendLog("Seçilen kategori: " + selectedCategory.FullPath + " | ID=" + selectedCategory.CategoryId);

            // 4) Attribute çek
            AppendLog("N11 kategori attribute'ları çekiliyor...");
            // Attributes are fetched through the given stores. The store that returned them
            // becomes _selectedStore for the rest of the run.
            StoreAttributeFetchResult storeAttributeFetchResult =
                await TryGetN11CategoryAttributesWithStoreFallbackAsync(stores, selectedCategory.CategoryId).ConfigureAwait(false);

            if (_stopRequested) return;

            // An empty attribute list ends the run before any filling, saving or charging.
            if (storeAttributeFetchResult == null || storeAttributeFetchResult.Attributes == null || storeAttributeFetchResult.Attributes.Count == 0)
            {
                AppendLog("Kategori attribute bulunamadı veya hiçbir mağaza ile geçerli N11 yanıtı alınamadı.");
                return;
            }

            this._selectedStore = storeAttributeFetchResult.Store;
            AppendLog("Bu ürün için kullanılan mağaza: " + (_selectedStore != null ? _selectedStore.MagazaDisplay : ""));
            List<N11CategoryAttribute> attributes = storeAttributeFetchResult.Attributes;

            // 5) Zorunlu attribute'ları doldur
            HybridAttributeFillResult hybrid = null;
            if (isAutoHealRetry)
            {
                AppendLog("[OTO-TEDAVİ] Pahalı Görsel analiz atlandı. Metin Yapay Zekası ile yeni kategorinin özellikleri kusursuzca dolduruluyor...");
                hybrid = new HybridAttributeFillResult();
                // Auto-heal builds selections from product data and the configured brand, with no
                // vision analysis.
                hybrid.Selections = BuildManualCustomSelections(product, null, attributes);
                ApplyConfiguredBrandToSelections(product, attributes, hybrid.Selections);
                
                // Henüz değeri olmayan özellikleri metin AI ile doldur
                List<N11CategoryAttribute> mandatoryOnes = attributes
                    .Where(a => a != null && !hybrid.Selections.Any(x => x.AttributeId == a.AttributeId.ToString() && (!string.IsNullOrWhiteSpace(x.AttrValueId) || !string.IsNullOrWhiteSpace(x.CustomValue)))).ToList();
                
                if (mandatoryOnes.Count > 0)
                {
                    List<ProductAttributeSelection> textAi = await FillAttributesWithAiAsync(product, null, mandatoryOnes).ConfigureAwait(false);
                    foreach (ProductAttributeSelection aiSel in textAi)
                    {
                        // AI answers are merged through AddOrReplaceSelection, so an attribute
                        // filled by the AI is not listed twice.
                        AddOrReplaceSelection(hybrid.Selections, aiSel);
                    }
                }
            }
            else
            {
                AppendLog("Kategori kesinleşti, şimdi hedefli görsel analizi çalıştırılıyor...");
                // The hybrid pipeline runs the vision analysis only now that the category and its
                // attributes are known.
                hybrid = await FillAttributesWithHybridPipelineAsync(product, attributes).ConfigureAwait(false);
            }

            if (_stopRequested) return;

            // In auto-heal the result has no vision hint, so the hint section is skipped.
            this._visionHint = hybrid != null ? hybrid.VisionHint : null;

            if (_visionHint != null)
            {
                AppendSection("HEDEFLİ GÖRSEL ANALİZ", BuildVisionHintText(_visionHint));
            }

            List<ProductAttributeSelection> filledSelections = hybrid != null && hybrid.Selections != null
                ? hybrid.Selections
                : new List<ProductAttributeSelection>();

            // The brand is applied again after either filling path, then remaining mandatory gaps
            // are filled from product data and the vision hint.
            ApplyConfiguredBrandToSelections(product, attributes, filledSelections);
            FillMissingMandatoryAttributes(product, hybrid != null ? hybrid.VisionHint : null, attributes, filledSelections);

            // Example: 4 mandatory attributes with selections for 3 gives "3/4" and triggers the
            // forced fill below; with no mandatory attributes the check is skipped.
            int mandatoryTotalCount = attributes.Count(x => x.IsMandatory);
            int mandatoryFilledCount = filledSelections.Count(x => attributes.Any(a => a.AttributeId.ToString() == x.AttributeId && a.IsMandatory));
            AppendLog("Zorunlu doluluk: " + mandatoryFilledCount + "/" + mandatoryTotalCount);

            if (mandatoryTotalCount > 0 && mandatoryFilledCount < mandatoryTotalCount)
            {
                AppendLog("UYARI: Bazı zorunlu alanlar fallback ile bile doldurulamadı, son çare olarak ilk seçenek atanacak.");
                // Last resort per the log text: still-empty mandatory attributes get an option
                // assigned, then the count is recomputed for the log.
                ForceFillStillMissingMandatoryAttributes(attributes, filledSelections);
                mandatoryFilledCount = filledSelections.Count(x => attributes.Any(a => a.AttributeId.ToString() == x.AttributeId && a.IsMandatory));
                AppendLog("Fallback sonrası zorunlu doluluk: " + mandatoryFilledCount + "/" + mandatoryTotalCount);
            }

            AppendSection("ATTRIBUTE SONUÇLARI", BuildAttributeResultText(filledSelections));

            if (_stopRequested) return;

            // 6) Varyant eşleştirmelerini ürün bazlı üret
            List<ProductBasedVariantMatchRow> variantRows = await BuildProductBasedVariantMatchesAsync(product, attributes).ConfigureAwait(false);

            // An empty variant list is not an error; the match is still saved without variants.
            if (variantRows.Count > 0)
            {
                AppendLog("Ürün varyant eşleştirmeleri hazırlandı: " + variantRows.Count);
            }
            else
            {
                AppendLog("Bu ürün için varyant eşleştirmesi oluşturulmadı.");
            }

            AppendSection("VARYANT SONUÇLARI", BuildVariantMatchResultText(variantRows));

            // 7) Kaydet
            AppendLog("Sonuç sqlite veritabanına kaydediliyor...");
            // The tuple carries the saved version (Item1), a row id (Item2) and a flag (Item3).
            // The last two are used by the fee step to delete that row if charging fails.
            Tuple<int, long, bool> kayit = await SaveProductBasedMatchAsync(product, selectedCategory, filledSelections, variantRows, isAutoHealRetry).ConfigureAwait(false);
            int savedVersion = kayit.Item1;
            AppendLog(product.UrunKodu + " eşleştirme V" + savedVersion + " kaydedildi.");

            // ÜCRET KES: Kayıt başarılıysa işlemi merkezi sunucuya onayla; bakiye yetmezse erişim reddedilir,
            // işlem geri alınır (eşleştirmenin merkeze gönderilmesi zaten engellenmiş olur).
            await UrunUcretiniKesAsync(product, kayit, isAutoHealRetry).ConfigureAwait(false);

            // The local cache is written only after a successful charge, so a later cache hit
            // reuses a paid match.
            await SaveN11MatchToCacheAsync(product, selectedCategory, filledSelections, variantRows).ConfigureAwait(false);

            if (sendToStores)
            {
                await SendMatchedProductToAllN11StoresAsync(product).ConfigureAwait(false);
            }

            AppendLog("Tamamlandı.");
        }
        /// <summary>
        /// Charges the central service for one completed match. A failed charge undoes the saved
        /// row when Item3 is true and always rethrows, so the caller stops before caching or
        /// sending.
        /// </summary>
        private async Task UrunUcretiniKesAsync(ProductRecord product, Tuple<int, long, bool> kayit, bool isAutoHealRetry)
        {
            try
            {
                // Auto-heal retries are charged under the DUZELTME operation name, first matches
                // under ESLESTIRME.
                string ucretIslemAdi = isAutoHealRetry ? "DUZELTME" : "ESLESTIRME";
                JObject ucretSonucu = await MerkeziVektorDeposu.UcretKesAsync(
                    "qwen_n11_urun",
                    "N11",
                    product.UrunKodu ?? string.Empty,
                    ucretIslemAdi,
                    CancellationToken.None).ConfigureAwait(false);
                // Reads the "ucret" object null-safely; the log line is written only when
                // "kesildi" is present and true, and otherwise nothing is logged and no error is
                // raised.
                JToken ucret = ucretSonucu == null ? null : ucretSonucu["ucret"];
                if (ucret != null && ucret.Type != Newtonsoft.Json.Linq.JTokenType.Null
                    && ucret["kesildi"] != null && ucret["kesildi"].Type != Newtonsoft.Json.Linq.JTokenType.Null && (bool)ucret["kesildi"])
                {
                    AppendLog("[ÜCRET] " + product.UrunKodu + " için ücret kesildi: " + (ucret["tutar"] == null ? "?" : ucret["tutar"].ToString()) + " TL (" + ucretIslemAdi + ")");
                }
            }
            catch (Exception ucretEx)
            {
                // Only when Item3 is set is the row at Item2 deleted; a failed delete is just
                // logged and the original failure is still thrown.
                if (kayit.Item3)
                {
                    try
                    {
                        await DeleteMatchRowAsync(kayit.Item2).ConfigureAwait(false);
                        AppendLog("[ÜCRET] " + product.UrunKodu + " ücret kesilemediği için V" + kayit.Item1 + " kaydı geri silindi.");
                    }
                    catch (Exception geriSilEx)
                    {
                        AppendLog("[ÜCRET UYARI] " + product.UrunKodu + " geri silme de başarısız: " + geriSilEx.Message);
                    }
                }
                // A new exception carries only the original message text, not the original
                // exception object.
                throw new Exception("Ücret kesilemedi, eşleştirme teslim edilmedi: " + ucretEx.Message);
            }
        }
        #endregion

        #region Eşleştirme Mantığı

        /// <summary>
        /// Builds the embedding query from the product name, its source category path, the
        /// effective brand and at most 180 characters of the cleaned description, each added
        /// through AppendInlineIfHasValue.
        /// </summary>
        private string BuildCheapCategoryQuery(ProductRecord product)
        {
            StringBuilder sb = new StringBuilder();

            AppendInlineIfHasValue(sb, CleanText(product != null ? product.UrunAdi : null));
            AppendInlineIfHasValue(sb, CleanText(product != null ? product.KategoriYolu : null));
            AppendInlineIfHasValue(sb, CleanText(GetEffectiveBrand(product)));
            AppendInlineIfHasValue(sb, LimitText(CleanDescriptionForAi(product != null ? product.Aciklama : null), 180));

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Ranks up to 100 N11 categories for the cheap query and decides whether the top one can
        /// be taken without AI.
        /// </summary>
        private async Task<TextOnlyCategoryResolution> ResolveCategoryTextOnlyAsync(ProductRecord product, string cheapQuery)
        {
            TextOnlyCategoryResolution result = new TextOnlyCategoryResolution();

            List<CategoryCandidate> ranked = await GetRankedN11CategoriesAsync(
                queryText: cheapQuery,
                product: product,
                hint: null,
                topK: 100
            ).ConfigureAwait(false);

            // A null ranking becomes an empty list, so callers can read Candidates.Count without a
            // null check; Reason then says no candidate was found.
            result.Candidates = ranked ?? new List<CategoryCandidate>();

            if (result.Candidates.Count == 0)
            {
                result.Reason = "Aday bulunamadı";
                return result;
            }

            CategoryCandidate top1 = result.Candidates[0];
            CategoryCandidate top2 = result.Candidates.Count > 1 ? result.Candidates[1] : null;

            result.Top1Score = top1.Score;
            result.Top2Score = top2 != null ? top2.Score : 0;
            result.Confidence = CalculateLocalCategoryConfidence(product, top1, top2);
            result.Reason = BuildLocalCategoryConfidenceReason(product, top1, top2, result.Confidence);

            // Confidence 70 is the cut-off: at or above it the top candidate is selected directly,
            // below it the light AI pick is requested.
            if (result.Confidence >= 70)
            {
                result.SelectedCategory = top1;
                result.NeedsLightAiSelection = false;
            }
            else
            {
                result.SelectedCategory = null;
                result.NeedsLightAiSelection = true;
            }

            return result;
        }

        /// <summary>
        /// Scores the top candidate on 0–100 from four parts: top score band (up to 45), lead over
        /// the second candidate (up to 25), match with the product's own last category segment (15)
        /// and name keyword hits (up to 15). Example: top 0.85 and second 0.78 give 35 + 18; a
        /// segment match adds 15 and 2 hits add 10, totalling 78.
        /// </summary>
        private double CalculateLocalCategoryConfidence(ProductRecord product, CategoryCandidate top1, CategoryCandidate top2)
        {
            double confidence = 0;

            if (top1 == null) return 0;

            double s1 = top1.Score;
            // With a single candidate the second score counts as 0, so the gap equals the top
            // score, e.g. 0.72 gives the full 25 gap points.
            double s2 = top2 != null ? top2.Score : 0;
            double gap = s1 - s2;

            // Below 0.70 the top score adds nothing, so confidence then rests on the gap, segment
            // and keyword parts.
            if (s1 >= 0.88) confidence += 45;
            else if (s1 >= 0.82) confidence += 35;
            else if (s1 >= 0.76) confidence += 25;
            else if (s1 >= 0.70) confidence += 15;

            if (gap >= 0.10) confidence += 25;
            else if (gap >= 0.07) confidence += 18;
            else if (gap >= 0.04) confidence += 10;

            string urunAdi = SafeLower(product != null ? product.UrunAdi : null);
            string kategoriYolu = SafeLower(product != null ? product.KategoriYolu : null);
            string top1Path = SafeLower(top1.FullPath);

            // The focus segment is the last part of the product's own source category path,
            // lowercased. It is matched as a substring of the N11 candidate path.
            string focusSegment = SafeLower(GetLastCategorySegment(kategoriYolu));
            if (!string.IsNullOrWhiteSpace(focusSegment) && !string.IsNullOrWhiteSpace(top1Path))
            {
                if (top1Path.Contains(focusSegment))
                    confidence += 15;
            }

            // Both strings were lowercased by SafeLower above, so the case-sensitive Contains
            // inside the hit count still matches across case.
            int keywordHit = CountCategoryKeywordHits(urunAdi, top1Path);
            if (keywordHit >= 3) confidence += 15;
            else if (keywordHit == 2) confidence += 10;
            else if (keywordHit == 1) confidence += 5;

            // Bounds the result to 0–100.
            if (confidence > 100) confidence = 100;
            if (confidence < 0) confidence = 0;

            return confidence;
        }

        /// <summary>
        /// Builds the log reason string with invariant culture, so scores always print with a dot,
        /// e.g. "Top1=0.850 | Top2=0.780 | Gap=0.070 | Güven=78".
        /// </summary>
        private string BuildLocalCategoryConfidenceReason(ProductRecord product, CategoryCandidate top1, CategoryCandidate top2, double confidence)
        {
            double gap = (top1 != null ? top1.Score : 0) - (top2 != null ? top2.Score : 0);

            return
                "Top1=" + (top1 != null ? top1.Score.ToString("0.000", CultureInfo.InvariantCulture) : "0") +
                " | Top2=" + (top2 != null ? top2.Score.ToString("0.000", CultureInfo.InvariantCulture) : "0") +
                " | Gap=" + gap.ToString("0.000", CultureInfo.InvariantCulture) +
                " | Güven=" + confidence.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts distinct product-name words of 3+ characters that occur anywhere in the category
        /// path. Example: "pamuklu erkek tişört" against "giyim &gt; erkek &gt; tişört" gives 2.
        /// </summary>
        private int CountCategoryKeywordHits(string urunAdi, string hedefYol)
        {
            if (string.IsNullOrWhiteSpace(urunAdi) || string.IsNullOrWhiteSpace(hedefYol)) return 0;

            // Splitting on common punctuation and dropping words under 3 characters removes short
            // fragments; Distinct stops a repeated word from counting twice.
            string[] tokens = urunAdi
                .Split(new[] { ' ', ',', '.', ';', ':', '-', '_', '/', '\\', '|', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            int hit = 0;
            foreach (string t in tokens)
            {
                // This is a substring test, so a word also counts when it appears inside a longer
                // word of the path.
                if (hedefYol.Contains(t))
                    hit++;
            }

            return hit;
        }
        /// <summary>
        /// Picks attribute names worth passing to vision: every mandatory attribute plus any whose
        /// name mentions colour, material, fabric, gender, age, product type, style, collar, sleeve
        /// or leg. The list is deduplicated case-insensitively and capped at 20.
        /// </summary>
        private List<string> GetImportantAttributeNamesForVision(List<N11CategoryAttribute> attributes)
        {
            if (attributes == null) return new List<string>();

            // Both dotted Turkish spellings and their ASCII forms are listed, so names typed
            // either way are caught; a null attribute list yields an empty list.
            return attributes
                .Where(a => a != null)
                .Where(a => a.IsMandatory ||
                            SafeLower(a.AttributeName).Contains("renk") ||
                            SafeLower(a.AttributeName).Contains("materyal") ||
                            SafeLower(a.AttributeName).Contains("malzeme") ||
                            SafeLower(a.AttributeName).Contains("kumaş") ||
                            SafeLower(a.AttributeName).Contains("cinsiyet") ||
                            SafeLower(a.AttributeName).Contains("yaş") ||
                            SafeLower(a.AttributeName).Contains("yas") ||
                            SafeLower(a.AttributeName).Contains("ürün tipi") ||
                            SafeLower(a.AttributeName).Contains("urun tipi") ||
                            SafeLower(a.AttributeName).Contains("stil") ||
                            SafeLower(a.AttributeName).Contains("yaka") ||
                            SafeLower(a.AttributeName).Contains("kol") ||
                            SafeLower(a.AttributeName).Contains("paça") ||
                            SafeLower(a.AttributeName).Contains("paca"))
                .Select(a => a.AttributeName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();
        }

        #endregion

    }
}
