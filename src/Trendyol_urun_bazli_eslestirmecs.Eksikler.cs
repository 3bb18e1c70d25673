/*
 * Holds the shared constants, static caches and run counters of the product-based mapping form,
 * its single- and multi-product send entry points, and its category ranking helpers.
 * TekUrunuGonderAsync and CokluUrunuGonderAsync both go through UrunleriHazirlaVeGonderAsync. That
 * method reads each product, builds its pending rows while listening to log broadcasts to collect
 * skip reasons, and sends all rows in one batch. The category helpers each produce one ranked
 * channel: lexical, source-category vector and sibling. FuseCategoryRankingsWithRrf merges them
 * with the dense list. TryCategoryByProductIdentityAsync is a separate path that starts from the
 * product's identity and remembers audited decisions per product type. The static caches are
 * shared by every instance of the form and are read and written under locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Alanlar, sabitler ve yardımcılar: formun dosyalarının kullandığı ama hiçbir dosyada yazılmamış olanlar.
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        private const string PlatformName = "Trendyol";
        private const string StoreFrontCode = "TR";
        private const string CloudflareKisaMetin = "Trendyol Cloudflare engel sayfası döndürdü (mağaza düzeyi geçici engel).";
        private const int TrendyolSendBatchSize = 1000;
        private const int CategoryDecisionMinimumConfidence = 80;
        private const int AttributeValueTopUpMinimumMax = 50;
        private const double SourceCategoryScoreWeight = 0.03;
        private const int QwenEmbeddingBatchSize = 64;
        private const string QwenEmbeddingModelName = "qwen3-embedding:4b";
        private const string AiVariantQualityModel = "qwen3.5:27b";
        private const string Variant9BOperation = "TY_VARIANT_9B";
        private const string Variant27BOperation = "TY_VARIANT_27B";
        private const int Variant9BMinimumConfidence = 80;
        private const int AiDeterministicSeed = 20260801;

        private const string AiProxyUrl = "https://ai.normerex.example/v1/proxy";
        private const string AiJobUrl = "https://ai.normerex.example/v1/jobs";
        private const string AiHealthUrl = "https://ai.normerex.example/v1/health";
        private const string AiQueueStatusUrl = "https://ai.normerex.example/v1/queue/status";
        private const string AiProductTurnUrl = "https://ai.normerex.example/v1/product-turns";
        private const string MatchCacheUrl = "https://www.cache-host.example/opencart_pazaryeri_entegrasyonu/eslestirme_onbellek.php";

        private static Dictionary<long, CategoryCatalogItem> _categoryCatalogCache;
        private static Dictionary<long, QwenVectorCacheItem> _qwenCategoryVectorCache;
        private static Dictionary<string, long> _urunMarkaOnbellek;
        /// <summary>
        /// Built lazily by BuildLexicalCategoryRanking; maps each token to the ids of the
        /// categories whose path contains it.
        /// </summary>
        private static Dictionary<string, List<long>> _lexicalIndex;

        private System.Windows.Forms.Label _lblAiQueueStatus;
        private bool _initialized;
        private bool _isRunning;
        private Ty_eslestirme_merkezi _eslesenlerFormu;
        private string _sayacTedarikci;
        private bool _sayacMesgul;
        private System.Windows.Forms.Timer _sayacTimer;
        /// <summary>
        /// volatile makes a write from one thread visible to reads on other threads without a lock.
        /// </summary>
        private volatile bool _kosuDuraklat;
        private volatile bool _kosuDuraklatildi;
        private bool _gonderimCalisiyor;
        private bool _tekUrunHazirliklariTamam;

        private int _runFetchedProductCount;
        private int _runStartedProductCount;
        private int _runCancelledProductCount;
        private int _runNoMatchProductCount;
        private int _runBillingErrorCount;
        private int _runMatchedProductCount;
        private int _runQueuedStoreProductCount;
        private int _runErrorProductCount;

        /// <summary>Tek ürün / çoklu ürün gönderiminde (gönderim kartı, ana form) ayrıntılı günlük ve batch sonucunun beklenmesi.</summary>
        public bool TekUrunModu { get; set; }
        /// <summary>Trendyol'a giden istek ve gelen yanıtın ham olarak günlüğe yazılması.</summary>
        public bool TekUrunHamLog { get; set; }
        /// <summary>Her günlük satırı dinleyicilere de iletilir (gönderim kartı, ana form).</summary>
        public event Action<string> TekUrunLogYayini;

        /// <summary>Yalnız durdurma bayrağını kaldırır.</summary>
        public void TekUrunDurdur()
        {
            // UrunleriHazirlaVeGonderAsync checks the flag before each product and before the
            // final send. A product already being prepared still finishes.
            _stopRequested = true;
        }

        /// <summary>
        /// Tek ürünü (tedarikçi + ürün kodu) ürün bazlı eşleştirmesiyle verilen Trendyol mağazasına gönderir.
        /// </summary>
        public async Task<TekUrunGonderimSonucu> TekUrunuGonderAsync(string magazaAdi, string magazaId, string apiKey, string apiSecret, string tedarikci, string urunKodu)
        {
            // The list is empty only if stopping was requested before the one product started.
            // That result is reported as a stop.
            List<KeyValuePair<string, TekUrunGonderimSonucu>> liste = await UrunleriHazirlaVeGonderAsync(magazaAdi, magazaId, apiKey, apiSecret, tedarikci, new List<string> { urunKodu });
            return liste.Count > 0 ? liste[0].Value : new TekUrunGonderimSonucu { HazirlanamamaNedeni = "Gönderim durduruldu." };
        }

        /// <summary>
        /// Ana formun toplu gönderimi: ürün başına hazırlanan satır sayısı ve hazırlanamama nedeni döner.
        /// </summary>
        public async Task<List<CokluUrunHazirlikSonucu>> CokluUrunuGonderAsync(string magazaAdi, string magazaId, string apiKey, string apiSecret, string tedarikci, List<string> urunKodlari)
        {
            List<KeyValuePair<string, TekUrunGonderimSonucu>> liste = await UrunleriHazirlaVeGonderAsync(magazaAdi, magazaId, apiKey, apiSecret, tedarikci, urunKodlari);
            // Results keep the input order; UrunBulundu is not carried over.
            return liste.Select(x => new CokluUrunHazirlikSonucu { UrunKodu = x.Key, HazirlananSatir = x.Value.HazirlananSatir, HazirlanamamaNedeni = x.Value.HazirlanamamaNedeni }).ToList();
        }

        /// <summary>
        /// Ürünleri yerel veritabanından okuyup ürün bazlı eşleştirmeleriyle satır hazırlar ve tek pakette gönderir.
        /// Hazırlanamayan ürünün nedeni, günlüğe yazılan "[ATLA]", "[MARKA", "⚠" ve "❌" satırlarından toplanır.
        /// </summary>
        private async Task<List<KeyValuePair<string, TekUrunGonderimSonucu>>> UrunleriHazirlaVeGonderAsync(string magazaAdi, string magazaId, string apiKey, string apiSecret, string tedarikci, List<string> urunKodlari)
        {
            var sonuclar = new List<KeyValuePair<string, TekUrunGonderimSonucu>>();
            // Both flags are set to true and remain true after this method returns.
            TekUrunModu = true;
            TekUrunHamLog = true;
            _stopRequested = false;
            // The target database is ensured once per form instance. The flag is set only after
            // success, so a failure is retried on the next call.
            if (!_tekUrunHazirliklariTamam)
            {
                await Task.Run(() => EnsureTargetDatabase());
                _tekUrunHazirliklariTamam = true;
            }
            var store = new TrendyolStoreInfo
            {
                MagazaAdi = magazaAdi,
                MagazaId = magazaId,
                ApiKey = apiKey,
                ApiSecretKey = apiSecret,
                MagazaDisplay = "[" + magazaAdi + ", " + magazaId + "]",
                IsApiActive = true
            };
            // One snapshot is shared by every product's preparation and by the final send.
            var snapshot = new StoreProductSnapshot();
            var hepsi = new List<PendingSendItem>();
            foreach (string kod in urunKodlari ?? new List<string>())
            {
                if (_stopRequested) break;
                var sonuc = new TekUrunGonderimSonucu();
                sonuclar.Add(new KeyValuePair<string, TekUrunGonderimSonucu>(kod, sonuc));
                ProductRecord urun = await GetProductRecordAsync(tedarikci, kod);
                if (urun == null)
                {
                    sonuc.HazirlanamamaNedeni = "Ürün yerel veritabanında bulunamadı (" + tedarikci + " / " + kod + ").";
                    continue;
                }
                sonuc.UrunBulundu = true;
                var nedenler = new List<string>();
                // Keeps only trimmed lines with one of these prefixes, at most 6 distinct ones.
                // The lock guards against log lines arriving from other threads.
                Action<string> toplayici = satir =>
                {
                    string temiz = (satir ?? string.Empty).Trim();
                    if (!temiz.StartsWith("[ATLA]") && !temiz.StartsWith("[MARKA") && !temiz.StartsWith("[VAZGEÇİLDİ]") && !temiz.StartsWith("⚠") && !temiz.StartsWith("❌")) return;
                    lock (nedenler)
                        if (nedenler.Count < 6 && !nedenler.Contains(temiz)) nedenler.Add(temiz);
                };
                // The collector is attached only while this product is built and is removed in
                // finally. Reasons from one product therefore never land in the next product's
                // result.
                TekUrunLogYayini += toplayici;
                try
                {
                    List<PendingSendItem> satirlar = await BuildPendingItemsForProductsStoreAsync(store, tedarikci, snapshot, new List<ProductRecord> { urun });
                    sonuc.HazirlananSatir = satirlar.Count;
                    hepsi.AddRange(satirlar);
                }
                finally
                {
                    TekUrunLogYayini -= toplayici;
                }
                // Reasons are used only when no row was prepared. For example, the lines "[ATLA]
                // x" and "⚠ y" become "[ATLA] x  |  ⚠ y"; with no lines collected, the generic
                // message is used.
                if (sonuc.HazirlananSatir == 0)
                {
                    lock (nedenler)
                        sonuc.HazirlanamamaNedeni = nedenler.Count > 0
                            ? string.Join("  |  ", nedenler)
                            : "Ürünün bu mağazada kullanılabilir ürün bazlı eşleştirmesi yok.";
                }
            }
            // All prepared rows go in one send. A stop request skips the send even though the
            // per-product HazirlananSatir counts are still returned.
            if (hepsi.Count > 0 && !_stopRequested)
                await SendPendingItemsAsync(store, tedarikci, hepsi, snapshot);
            return sonuclar;
        }

        /// <summary>
        /// Metni satır ve cümlelere böler; kargo, iade, iletişim gibi satış kalıbı içeren parçaları atar,
        /// kalanı temizleyip en fazla maxLength karakter döndürür. Boş girişte boş metin döner.
        /// </summary>
        private static string StripDescriptionBoilerplate(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Entities are decoded first, so encoded tags such as &lt;br&gt; become real tags that
            // the next two replacements handle.
            string raw = System.Net.WebUtility.HtmlDecode(text);
            // Block-ending tags become line breaks so the split below separates them; all other
            // tags become spaces.
            raw = Regex.Replace(raw, @"<\s*(br|/p|/li|/div|/h\d|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            raw = Regex.Replace(raw, "<[^>]+>", " ");
            // A period splits only when followed by whitespace or the end, so "Pamuk kumaş. 2.5
            // cm" gives "Pamuk kumaş" and "2.5 cm". The parts are rejoined with ". ", so ! and ?
            // are lost. A part is dropped if the boilerplate pattern matches it.
            IEnumerable<string> parts = Regex.Split(raw, @"[\r\n•;!?]+|\.(?=\s|$)")
                .Select(x => x.Trim())
                .Where(x => x.Length > 0 && !_descriptionBoilerplatePattern.IsMatch(x));
            return CleanAiText(string.Join(". ", parts), maxLength);
        }

        /// <summary>
        /// EnrichCategoryEmbeddingText açıkken kategori metnine üst kategoriyi ve ürün türünü ayrıca yazar.
        /// </summary>
        private static string BuildEnrichedCategoryEmbeddingText(string fullPath)
        {
            // The path is capped at 800 characters. A path of depth 1 gets no parent sentence.
            string path = CleanAiText(fullPath, 800);
            string leaf = GetCategoryListName(path);
            int depth = GetCategoryPathDepth(path);
            string parent = depth >= 2 ? GetCategoryPathSegment(path, depth - 2) : string.Empty;
            return "Trendyol'da satılan fiziksel ürün kategorisi. " +
                "Kategori yolu: " + path + ". " +
                (parent.Length > 0 ? "Üst kategori: " + parent + ". " : string.Empty) +
                "Ürün türü: " + leaf + ". " +
                "Bu kategoride " + leaf + " ürünleri satılır.";
        }

        /// <summary>
        /// Sözcüksel kanal: ürün adındaki (ve güvenilir kaynak kategorisindeki) sözcükleri kategori
        /// yollarındaki sözcüklerle karşılaştırır. Nadir sözcük daha çok, yaprakta geçen sözcük iki kat sayılır.
        /// </summary>
        private List<long> BuildLexicalCategoryRanking(ProductRecord product, Dictionary<long, string> categoryPaths, HashSet<long> excludedCategoryIds, int depth)
        {
            var result = new List<long>();
            if (product == null || categoryPaths == null || categoryPaths.Count == 0) return result;
            Dictionary<string, List<long>> index;
            lock (_lexicalIndexLock)
            {
                // A rebuild is triggered only by a missing index or a different category count.
                // The new dictionary is swapped in whole under the lock.
                if (_lexicalIndex == null || _lexicalIndexCategoryCount != categoryPaths.Count)
                {
                    var yeni = new Dictionary<string, List<long>>(StringComparer.Ordinal);
                    foreach (KeyValuePair<long, string> pair in categoryPaths)
                        foreach (string token in LexicalTokens(pair.Value))
                        {
                            List<long> ids;
                            if (!yeni.TryGetValue(token, out ids)) yeni[token] = ids = new List<long>();
                            ids.Add(pair.Key);
                        }
                    _lexicalIndex = yeni;
                    _lexicalIndexCategoryCount = categoryPaths.Count;
                }
                index = _lexicalIndex;
            }

            string text = product.UrunAdi;
            // The source category path adds tokens only when it is trustworthy for this product.
            if (IsSourceCategoryTrustworthyForProduct(product)) text += " " + product.KategoriYolu;
            var scores = new Dictionary<long, double>();
            foreach (string token in LexicalTokens(text))
            {
                List<long> ids;
                if (!index.TryGetValue(token, out ids)) continue;
                // Rarer tokens weigh more: with 1000 categories, a token in 10 of them weighs
                // ln(101)≈4.62, while one in 500 weighs ln(3)≈1.10. A token in the leaf counts
                // double.
                double weight = Math.Log(1.0 + categoryPaths.Count / (double)ids.Count);
                foreach (long id in ids)
                {
                    if (excludedCategoryIds != null && excludedCategoryIds.Contains(id)) continue;
                    bool inLeaf = LexicalTokens(GetCategoryListName(categoryPaths[id])).Contains(token);
                    double prev;
                    scores.TryGetValue(id, out prev);
                    scores[id] = prev + (inLeaf ? 2 * weight : weight);
                }
            }
            // Ties go to the smaller id, so the order is stable. At least one id is returned when
            // anything scored, even if depth is 0 or negative.
            return scores.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(Math.Max(1, depth)).Select(x => x.Key).ToList();
        }

        private static HashSet<string> LexicalTokens(string text)
        {
            // Tokens are returned as a set, so a word repeated in the text is scored once.
            return new HashSet<string>(NormalizeCategoryEvidenceText(text)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length >= 3 && !_lexicalStopWords.Contains(x)), StringComparer.Ordinal);
        }

        /// <summary>
        /// Kaynak kategori kanalı: ürünün kaynak kategori yolunun vektörüne en yakın kategoriler.
        /// Kaynak kategori işe yaramazsa ya da ürün metniyle örtüşmüyorsa boş liste döner.
        /// </summary>
        private async Task<List<long>> BuildSourceCategoryDenseChannelAsync(ProductRecord product, Dictionary<long, QwenVectorCacheItem> cacheSnapshot, HashSet<long> excludedCategoryIds)
        {
            var result = new List<long>();
            if (product == null || cacheSnapshot == null || cacheSnapshot.Count == 0) return result;
            if (!IsUsefulSourceCategoryAnchor(product.KategoriYolu) || !IsSourceCategoryTrustworthyForProduct(product)) return result;

            string text = BuildQwenCategoryEmbeddingText(product.KategoriYolu);
            float[] vector;
            // Source vectors are cached by embedding text. The embedding call runs outside the
            // lock, so two concurrent misses may both compute it, and the last write wins.
            lock (_sourceCategoryVectorLock)
                _sourceCategoryVectorCache.TryGetValue(text, out vector);
            if (vector == null)
            {
                List<float[]> vectors = await GetQwenEmbeddingsAsync(new List<string> { text }, product.UrunKodu);
                // An unexpected response shape returns an empty channel and caches nothing.
                if (vectors.Count != 1 || vectors[0] == null || vectors[0].Length == 0) return result;
                vector = vectors[0];
                lock (_sourceCategoryVectorLock)
                    _sourceCategoryVectorCache[text] = vector;
            }
            // Only vectors of the same length are compared. The 10 with the highest cosine
            // similarity are returned.
            return cacheSnapshot
                .Where(x => (excludedCategoryIds == null || !excludedCategoryIds.Contains(x.Key)) && x.Value != null && x.Value.Vector != null && x.Value.Vector.Length == vector.Length)
                .Select(x => new { x.Key, Score = QwenCosineSimilarity(vector, x.Value.Vector) })
                .OrderByDescending(x => x.Score)
                .Take(10)
                .Select(x => x.Key)
                .ToList();
        }

        /// <summary>
        /// Kardeş kanalı: yoğun sıralamanın ilk seedCount adayının aynı üst kategorideki kardeş yaprakları.
        /// </summary>
        private static List<long> BuildSiblingCategoryRanking(List<CategoryCandidate> denseOrdered, Dictionary<long, string> categoryPaths, HashSet<long> excludedCategoryIds, int seedCount, int maxAdded)
        {
            var result = new List<long>();
            if (denseOrdered == null || categoryPaths == null) return result;
            // A negative seedCount is treated as 0, which gives no seeds and an empty result.
            List<CategoryCandidate> seeds = denseOrdered.Take(Math.Max(0, seedCount)).ToList();
            var seedIds = new HashSet<long>(seeds.Select(x => x.CategoryId));
            foreach (CategoryCandidate seed in seeds)
            {
                int depth = GetCategoryPathDepth(seed.FullPath);
                // A depth-1 category has no parent prefix, so it has no siblings to find.
                if (depth < 2) continue;
                string parent = GetCategoryPathPrefix(seed.FullPath, depth - 2);
                // Candidates are visited in case-insensitive path order, so which siblings are
                // added is deterministic. maxAdded caps the total across all seeds, not per seed.
                foreach (KeyValuePair<long, string> pair in categoryPaths.OrderBy(x => x.Value, StringComparer.OrdinalIgnoreCase))
                {
                    if (result.Count >= maxAdded) return result;
                    if (seedIds.Contains(pair.Key) || result.Contains(pair.Key)) continue;
                    if (excludedCategoryIds != null && excludedCategoryIds.Contains(pair.Key)) continue;
                    if (GetCategoryPathDepth(pair.Value) == depth
                        && string.Equals(GetCategoryPathPrefix(pair.Value, depth - 2), parent, StringComparison.OrdinalIgnoreCase))
                        result.Add(pair.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// Kanalları Reciprocal Rank Fusion ile birleştirir. Yoğun kanal ilk denseDepth adayla girer;
        /// yalnız yoğun listede adayı olan kimlikler sonuca girebilir. Eşitlikte yoğun skor belirler.
        /// </summary>
        private static List<CategoryCandidate> FuseCategoryRankingsWithRrf(List<CategoryCandidate> denseOrdered, List<long> lexicalOrdered, List<long> siblingOrdered, List<long> rememberedOrdered, int k, int topK, int denseDepth)
        {
            var byId = new Dictionary<long, CategoryCandidate>();
            foreach (CategoryCandidate c in denseOrdered)
                if (!byId.ContainsKey(c.CategoryId)) byId[c.CategoryId] = c;
            var fused = new Dictionary<long, double>();
            // Only the first denseDepth dense ids vote. byId still holds every dense candidate, so
            // other channels can lift one ranked deeper.
            AccumulateRrfChannel(denseOrdered.Take(denseDepth).Select(x => x.CategoryId).ToList(), fused, byId, k);
            AccumulateRrfChannel(lexicalOrdered, fused, byId, k);
            AccumulateRrfChannel(siblingOrdered, fused, byId, k);
            AccumulateRrfChannel(rememberedOrdered, fused, byId, k);
            // The byId lookups require each fused key to be present in byId.
            return fused
                .OrderByDescending(x => x.Value)
                .ThenByDescending(x => byId[x.Key].Score)
                .Take(topK)
                .Select(x => byId[x.Key])
                .ToList();
        }

        /// <summary>
        /// Ürün kimliği (ürün türü ve kategori anahtarları) ile kategori arar: önce aynı ürün türü için
        /// daha önce onaylanmış karar, sonra yaprağı kimlik ifadelerini taşıyan gerçek kategoriler.
        /// Seçilen aday denetimden geçmezse null döner.
        /// </summary>
        private async Task<CategoryCandidate> TryCategoryByProductIdentityAsync(ProductRecord product, List<CategoryCandidate> primary, HashSet<long> excludedCategoryIds, string healingReason)
        {
            JObject fingerprint = await GetCategoryFingerprintAsync(product, healingReason);
            // Without a fingerprint there is no identity to search by.
            if (fingerprint == null) return null;
            string productType = NormalizeCategoryEvidenceText(SafeString(fingerprint["productType"]));
            List<string> phrases = new List<string> { productType };
            JArray keywords = fingerprint["categoryKeywords"] as JArray;
            if (keywords != null) phrases.AddRange(keywords.Select(x => NormalizeCategoryEvidenceText(SafeString(x))));
            // Phrases shorter than 3 characters are dropped. A short productType is then not used
            // for matching but still serves as the cache key below.
            phrases = phrases.Where(x => x.Length >= 3).Distinct().ToList();
            if (phrases.Count == 0) return null;

            // Must run before _categoryCatalogCache is read below.
            await EnsureCategoryCatalogCachedAsync();
            // Stays 0 when nothing is remembered. The Key > 0 filter then keeps 0 from matching
            // any category.
            long remembered = 0;
            lock (_fastCategoryDecisionLock)
                _fastCategoryDecisionCache.TryGetValue(productType, out remembered);

            // Candidates are ordered with the remembered category first, then those also in the
            // primary list, then by path, with at most 20 kept.
            List<CategoryCandidate> candidates = _categoryCatalogCache
                .Where(x => x.Key > 0 && (excludedCategoryIds == null || !excludedCategoryIds.Contains(x.Key)))
                .Where(x => x.Key == remembered || phrases.Any(p => TextSupportsCategoryLeaf(p, NormalizeCategoryEvidenceText(GetCategoryListName(x.Value.FullPath)))))
                .Select(x => new CategoryCandidate { CategoryId = x.Key, FullPath = x.Value.FullPath })
                .OrderByDescending(x => x.CategoryId == remembered)
                .ThenByDescending(x => primary != null && primary.Any(p => p.CategoryId == x.CategoryId))
                .ThenBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();
            if (candidates.Count == 0)
            {
                AppendLog("[ÜRÜN KİMLİĞİ KATEGORİ] " + product.UrunKodu + " / kimlik ifadelerini taşıyan kategori yok.");
                return null;
            }
            AppendLog("[ÜRÜN KİMLİĞİ KATEGORİ] " + product.UrunKodu + " / " + candidates.Count + " aday kimlikten bulundu.");
            CategoryCandidate selected = await SelectFinalCategoryFromCatalogAsync(product, candidates, healingReason);
            if (selected == null) return null;
            CategoryCandidate audited = await AuditFinalCategoryAsync(product, candidates, selected, healingReason);
            if (audited == null) return null;
            // Only an audited choice is remembered. The next product with the same type then puts
            // that category first.
            lock (_fastCategoryDecisionLock)
                _fastCategoryDecisionCache[productType] = audited.CategoryId;
            AppendLog("[ÜRÜN KİMLİĞİ KATEGORİ ONAY] " + product.UrunKodu + " / " + audited.FullPath + " / güven=" + audited.Confidence);
            return audited;
        }
    }
}
