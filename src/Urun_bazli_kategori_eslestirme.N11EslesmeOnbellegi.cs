/*
 * Checks a remote match cache for a product's N11 category match before the category engine is
 * asked, and writes or deletes entries in that cache, inside the category-matching form.
 * TryCreateN11MatchFromCacheAsync drives the flow: it queries the cache, validates the entry
 * against the local n11 and OpenCart SQLite databases, saves the match locally, writes corrected
 * entries back, and optionally sends the product to stores. The query, save and delete calls all
 * post a JSON body with an action field to one endpoint through CallN11MatchCacheAsync. The form's
 * fields, constructor and Load handler follow, along with a UI log queue that a timer flushes in
 * batches.
 */
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Upload;


using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;




namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        // ===============================================================
        // N11 KATEGORİ EŞLEŞTİRME ÖN BELLEĞİ
        // ---------------------------------------------------------------
        // Toplu eşleme döngüsünde bir ürünü doğrudan N11 kategori motoruna
        // sormadan önce bu fonksiyon sunucu önbelleğine bakar.
        //
        // DÖNÜŞ DEĞERİ:
        //   true  → eşleştirme bu fonksiyon tarafından tamamlandı; döngü
        //           sonraki ürüne geçebilir.
        //   false → önbellekte geçerli kayıt yok veya kayıt yerel
        //           veritabanıyla tutarlı değil; çağıran taraf normal motor
        //           akışına devam eder.
        //
        // YEREL DOĞRULAMA: Kategori (aktif + yaprak), özellik listesi ve
        // varyant barkodları yerel veritabanına göre doğrulanır; uymuyorsa
        // önbellek yoksayılır.
        // ===============================================================
        private async Task<bool> TryCreateN11MatchFromCacheAsync(ProductRecord product, bool sendToStores)
        {
            // A null product is reported as not handled, so the caller falls back to the engine.
            if (product == null) return false;
            try
            {
                // Null here covers a cache miss, an unreachable server, a non-success reply and an
                // entry whose category or selections cannot be parsed.
                CachedN11MatchData cached = await QueryN11MatchCacheAsync(product).ConfigureAwait(false);
                if (cached == null) return false; // önbellek boş / platform kapalı → normal akış

                // Önbellekteki kategori + özellik listesi + varyant kümesi yerel
                // veriyle tutarlı mı? duzenlendi=true ise kayıt yerelde düzeltildi.
                (bool gecerli, bool duzenlendi) kontrol = await IsCachedN11MatchUsableAsync(product, cached).ConfigureAwait(false);
                // Validation can remove or add entries in cached.Selections in place, so the save
                // below uses the pruned and completed list, not what the server sent.
                if (!kontrol.gecerli) return false;

                SetCurrentProductTextSafe(product.UrunKodu + " - " + product.UrunAdi);
                AppendLog("[ÜRÜN İŞLENİYOR] " + product.UrunKodu + " / " + product.UrunAdi);
                // Önbellekte bulunanlara 1-5 sn arası rastgele gecikme uygula.
                int bekleMs;
                // System.Random is not thread-safe, so the shared instance is locked. The upper
                // bound of Next is exclusive, so the wait is 1000 to 5000 ms.
                lock (_onbellekHissiRnd) { bekleMs = _onbellekHissiRnd.Next(1000, 5001); }
                await Task.Delay(bekleMs).ConfigureAwait(false);

                // The candidate is built from the cached id and path with a fixed score of 1.0,
                // because no engine scoring takes place on this path.
                var category = new CategoryCandidate
                {
                    CategoryId = cached.CategoryId,
                    FullPath = cached.CategoryPath,
                    Score = 1.0
                };

                // Item1 of the returned tuple is logged below as the saved version number.
                Tuple<int, long, bool> save = await SaveProductBasedMatchAsync(
                    product,
                    category,
                    cached.Selections,
                    cached.Variants,
                    false).ConfigureAwait(false);

                AppendLog(product.UrunKodu + " eşleştirme V" + save.Item1 + " kaydedildi.");

                // Kayıt yerelde düzeltildiyse sunucudaki kopyayı da güncelle.
                if (kontrol.duzenlendi)
                {
                    // The write-back happens only when validation changed the selections, so the
                    // server copy then matches what was saved locally.
                    await SaveN11MatchToCacheAsync(product, category, cached.Selections, cached.Variants).ConfigureAwait(false);
                }

                if (sendToStores)
                    await SendMatchedProductToAllN11StoresAsync(product).ConfigureAwait(false);

                AppendLog("Tamamlandı.");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that stopping the batch stops it here too, instead
                // of falling back to the engine.
                throw; // iptal → normal akış değil, dışarı taşı
            }
            catch (Exception)
            {
                // Any other error, including one raised after the local save or while sending to
                // stores, returns false, and the caller then runs the normal engine flow for the
                // product.
                return false; // başarısızlık → normal akış
            }
        }

        // Önbellekten okunan N11 eşleştirme kaydı.
        private class CachedN11MatchData
        {
            /// <summary>
            /// A long is used because the query parses kategori_id across the full long range.
            /// </summary>
            public long CategoryId { get; set; }
            public string CategoryPath { get; set; }
            public List<ProductAttributeSelection> Selections { get; set; }
            public List<ProductBasedVariantMatchRow> Variants { get; set; }
            /// <summary>
            /// This is 0 when kullanim_adedi is missing or is not an integer.
            /// </summary>
            public int UsageCount { get; set; }
        }

        // Önbellek uç noktasına sorgu yap. Önbellekte YOKSA (bulundu=false) veya ulaşılamıyorsa null
        // döndürür — böylece motor normal akışına devam eder (sıfır davranış etkisi).
        private async Task<CachedN11MatchData> QueryN11MatchCacheAsync(ProductRecord product)
        {
            // Entries are keyed by platform, product code and product name. Null values are sent
            // as empty strings.
            JObject body = new JObject
            {
                ["action"] = "sorgula",
                ["token"] = GlobalSettings.Token ?? string.Empty,
                ["platform"] = "N11",
                ["urun_kodu"] = product.UrunKodu ?? string.Empty,
                ["urun_adi"] = product.UrunAdi ?? string.Empty
            };
            // CallN11MatchCacheAsync returns null on a timeout, a non-success status or an
            // unparseable body.
            JObject json = await CallN11MatchCacheAsync(body).ConfigureAwait(false);
            if (json == null) return null; // sunucu ulaşılamadı / geçersiz yanıt

            // Son bakiye sayacı — önbellekte bulundu olsun/olmasın her zaman güncelle
            JToken ucretBlok = json["ucret"];
            // The balance display is refreshed from any reply that carries
            // ucret.sonraki_bakiye_tl, whether or not a match was found. The value is formatted
            // with the invariant culture.
            if (ucretBlok != null && ucretBlok["sonraki_bakiye_tl"] != null)
                Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.Guncelle((ucretBlok["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // A missing or false bulundu means a cache miss.
            if (json["bulundu"] == null || !json["bulundu"].Value<bool>()) return null;

            long catId;
            // Tam long kapsamı: kategori id'leri int sınırını aşabilir.
            if (!long.TryParse(SafeString(json["kategori_id"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out catId) || catId <= 0)
                return null;

            var selections = N11CacheDeserializeOrNull<List<ProductAttributeSelection>>(SafeString(json["ozellikler_json"]));
            var variants = N11CacheDeserializeOrNull<List<ProductBasedVariantMatchRow>>(SafeString(json["varyantlar_json"]));
            // Unreadable selections invalidate the entry, but unreadable or missing variants only
            // become an empty list below.
            if (selections == null)
                return null; // özellik listesi okunamadı → geçerli kayıt yok, normal akış

            int usage;
            // If parsing fails, usage keeps the value 0 that TryParse assigns.
            int.TryParse(SafeString(json["kullanim_adedi"]), out usage);

            return new CachedN11MatchData
            {
                CategoryId = catId,
                CategoryPath = SafeString(json["kategori_yolu"]),
                Selections = selections,
                Variants = variants ?? new List<ProductBasedVariantMatchRow>(),
                UsageCount = usage
            };
        }
        // Önbellekteki kategori/özellik/varyant kaydı yerel veritabanıyla
        // tutarlı mı? Kategori aktif + yaprak olmalı; özellik seçimleri
        // kategorinin özellik listesine göre ayıklanmalı, zorunlular dolu
        // olmalı; varyant barkod kümesi ürün varyantlarıyla örtüşmeli.
        // (gecerli, duzenlendi): duzenlendi=true → seçimler yerelde
        // ayıklandı veya tamamlandı; çağıran sunucudaki kopyayı güncellemeli.
        private async Task<(bool gecerli, bool duzenlendi)> IsCachedN11MatchUsableAsync(ProductRecord product, CachedN11MatchData cached)
        {
            // The cached category must exist in the local n11 database and be both active and a
            // leaf. Otherwise the entry is unusable.
            if (!await N11KategoriAktifYaprakMiAsync(cached.CategoryId).ConfigureAwait(false))
                return (false, false);

            // The attribute lookup falls back through the stored store list. A null result or an
            // empty attribute list makes the entry unusable.
            StoreAttributeFetchResult attrResult =
                await TryGetN11CategoryAttributesWithStoreFallbackAsync(_storeCache, cached.CategoryId).ConfigureAwait(false);
            List<N11CategoryAttribute> attrs = attrResult?.Attributes;
            if (attrs == null || attrs.Count == 0)
                return (false, false); // özellik listesi yok / boş → kullanılamaz

            var byId = new Dictionary<long, N11CategoryAttribute>();
            // If attribute ids repeat, the last attribute with that id wins.
            foreach (N11CategoryAttribute a in attrs) byId[a.AttributeId] = a;

            // Kategorinin özellik listesinde olmayan veya geçersiz değerli seçimleri ayıkla.
            bool duzenlendi = false;
            // The loop walks backwards so that RemoveAt does not shift indices that have not been
            // visited yet.
            for (int si = cached.Selections.Count - 1; si >= 0; si--)
            {
                ProductAttributeSelection s = cached.Selections[si];
                long attrId;
                // A selection whose attribute id is non-numeric or not in the category's list is
                // removed.
                if (!long.TryParse(s.AttributeId ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out attrId)
                    || !byId.ContainsKey(attrId))
                {
                    cached.Selections.RemoveAt(si); // listede yok → geçersiz, çıkar
                    duzenlendi = true;
                }
                else
                {
                    long valueId;
                    // The value id is checked only when it parses as a positive number. Selections
                    // with an empty, zero or non-numeric AttrValueId, such as custom-value
                    // entries, are kept unchecked.
                    if (long.TryParse(s.AttrValueId ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out valueId) && valueId > 0)
                    {
                        N11CategoryAttribute a = byId[attrId];
                        bool valid = a.Values != null && a.Values.Any(v => v.Id == valueId);
                        if (!valid) { cached.Selections.RemoveAt(si); duzenlendi = true; }
                    }
                }
            }

            // Filling happens in two stages, product-based and then forced. The flag is set once
            // any fill is attempted, and if a mandatory attribute is still empty afterwards the
            // entry is rejected.
            if (!N11ZorunlularDoluMu(attrs, cached.Selections))
            {
                FillMissingMandatoryAttributes(product, null, attrs, cached.Selections);
                if (!N11ZorunlularDoluMu(attrs, cached.Selections))
                    ForceFillStillMissingMandatoryAttributes(attrs, cached.Selections);
                duzenlendi = true;
                if (!N11ZorunlularDoluMu(attrs, cached.Selections))
                    return (false, false);
            }

            HashSet<string> urunBarkodlari = await N11UrunVaryantBarkodlariAsync(product).ConfigureAwait(false);
            // Both sets trim values, skip blank barcodes and compare without regard to case. A
            // product with no variants matches only a cache entry with no barcodes. For example,
            // {"A1","b2"} equals {"a1"," B2"}.
            HashSet<string> cacheBarkodlari = new HashSet<string>(
                (cached.Variants ?? new List<ProductBasedVariantMatchRow>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.VaryantBarkod))
                .Select(x => x.VaryantBarkod.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Any extra or missing barcode on either side rejects the entry, and any changes made
            // to the selections are then discarded by the caller.
            if (!urunBarkodlari.SetEquals(cacheBarkodlari))
            {
                return (false, false); // varyant kümesi uymuyor → önbellek kullanılamaz
            }
            return (true, duzenlendi);
        }

        // Zorunlu her özelliğe seçim atanmış mı? (Mevcut seçim listesi üzerinden.)
        private static bool N11ZorunlularDoluMu(List<N11CategoryAttribute> attributes, List<ProductAttributeSelection> selections)
        {
            // Every mandatory attribute needs at least one selection whose numeric AttributeId
            // equals it and whose AttrValueId or CustomValue is not blank. An empty attribute list
            // returns true.
            foreach (var attr in attributes)
            {
                if (!attr.IsMandatory) continue;
                if (!selections.Any(s =>
                {
                    long sid;
                    if (!long.TryParse(s.AttributeId ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out sid))
                        return false;
                    if (sid != attr.AttributeId) return false;
                    // Only blankness is tested here, so an AttrValueId of "0" still counts as
                    // filled.
                    return !string.IsNullOrWhiteSpace(s.AttrValueId) || !string.IsNullOrWhiteSpace(s.CustomValue);
                }))
                    return false;
            }
            return true;
        }
        private async Task<bool> N11KategoriAktifYaprakMiAsync(long categoryId)
        {
            // WAL journaling and a 15000 ms busy timeout let this read wait out concurrent writers
            // instead of failing at once.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (SQLiteCommand cmd = new SQLiteCommand(
                    @"
SELECT COUNT(*) FROM categories
WHERE category_id = @id AND is_active = 1 AND is_leaf = 1;"
, conn))
                {
                    // The id is bound as an invariant-culture string.
                    cmd.Parameters.AddWithValue("@id", categoryId.ToString(CultureInfo.InvariantCulture));
                    object val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // A count above zero means one or more rows match the id and both flags.
                    return val != null && val != DBNull.Value && Convert.ToInt64(val) > 0;
                }
            }
        }

        // Ürünün (bu veritabanında) varyant barkod kümesi — önbellek kaydındaki
        // varyant satırlarıyla çapraz doğrulama için.
        private async Task<HashSet<string>> N11UrunVaryantBarkodlariAsync(ProductRecord product)
        {
            // The set ignores case so that it lines up with the cache-side set compared in
            // IsCachedN11MatchUsableAsync.
            HashSet<string> sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (SQLiteCommand cmd = new SQLiteCommand(
                    @"
SELECT varyant_barkod FROM urun_varyantlari
WHERE kaynak_adi = @k AND urun_kodu = @u;"
, conn))
                {
                    // Variants are matched by source name and product code. Null values match rows
                    // whose value is the empty string.
                    cmd.Parameters.AddWithValue("@k", product.KaynakAdi ?? string.Empty);
                    cmd.Parameters.AddWithValue("@u", product.UrunKodu ?? string.Empty);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Blank barcodes are skipped and the rest are trimmed before being
                            // added, so duplicates that differ only in case or spacing collapse to
                            // one entry.
                            string bc = rdr["varyant_barkod"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(bc)) sonuc.Add(bc.Trim());
                        }
                }
            }
            return sonuc;
        }

        // Eşleştirme kaydını önbellek sunucusuna gönderir; sonraki çalışmalarda aynı ürün
        // direkt bu önbellekten alınır. Başarısızlıkta sessizce geçilir (sadece cache amaçlı).
        private async Task SaveN11MatchToCacheAsync(ProductRecord product, CategoryCandidate category, List<ProductAttributeSelection> selections, List<ProductBasedVariantMatchRow> variants)
        {
            // A null product or category makes this a no-op.
            if (product == null || category == null) return;
            try
            {
                // The selection and variant lists travel as JSON strings inside the body, which is
                // the form that QueryN11MatchCacheAsync deserializes. Null lists are sent as "[]".
                JObject body = new JObject
                {
                    ["action"] = "kaydet",
                    ["token"] = GlobalSettings.Token ?? string.Empty,
                    ["platform"] = "N11",
                    ["urun_kodu"] = product.UrunKodu ?? string.Empty,
                    ["urun_adi"] = product.UrunAdi ?? string.Empty,
                    ["kategori_id"] = category.CategoryId.ToString(CultureInfo.InvariantCulture),
                    ["kategori_yolu"] = category.FullPath ?? string.Empty,
                    ["ozellikler_json"] = JsonConvert.SerializeObject(selections ?? new List<ProductAttributeSelection>()),
                    ["varyantlar_json"] = JsonConvert.SerializeObject(variants ?? new List<ProductBasedVariantMatchRow>())
                };
                // The server reply is ignored, and a null from a failed call is not treated as an
                // error.
                await CallN11MatchCacheAsync(body).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Önbellek amaçlı sessiz yoksayma — asıl eşleştirme zaten kaydedildi
            }
        }

        // Cache'teki bir N11 eşleştirme kaydını temizle — eşleştirme yenilendi veya
        // tümüyle silindi.
        private async Task N11MatchCacheDeleteAsync(string tedarikci, string urunKodu)
        {
            try
            {
                // The product is reloaded by supplier and code because the cache key also needs
                // the product name. If no product is found, nothing is sent.
                ProductRecord product = await GetProductRecordByCodeAsync(tedarikci, urunKodu).ConfigureAwait(false);
                if (product == null) return;
                JObject body = new JObject
                {
                    ["action"] = "sil",
                    ["token"] = GlobalSettings.Token ?? string.Empty,
                    ["platform"] = "N11",
                    ["urun_kodu"] = product.UrunKodu ?? string.Empty,
                    ["urun_adi"] = product.UrunAdi ?? string.Empty
                };
                await CallN11MatchCacheAsync(body).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed delete never stops the caller.
                AppendLog("[ÖNBELLEK SİLİNEMEDİ] " + urunKodu + " / " + ex.Message);
            }
        }

        // Önbellek uç noktasına HTTP POST isteği gönderir; yanıt okunamadı veya
        // hata döndüyse null döner (çağıran taraf normal akışa devam eder).
        private async Task<JObject> CallN11MatchCacheAsync(JObject body)
        {
            // Every action uses a POST to N11MatchCacheUrl through the shared _aiHttpClient.
            using (var request = new HttpRequestMessage(HttpMethod.Post, N11MatchCacheUrl))
            {
            // When this 20-second limit expires, the request is abandoned and this method
            // returns null.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                // The body is serialized without indentation as UTF-8 JSON.
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                try
                {
                using (HttpResponseMessage response = await _aiHttpClient.SendAsync(request, timeout.Token).ConfigureAwait(false))
                {
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is read before the status check. A non-success status returns null
                    // regardless of its content.
                    if (!response.IsSuccessStatusCode) return null;
                    // A body that is not a JSON object also gives null rather than an exception.
                    try { return JObject.Parse(raw); } catch { return null; }
                }
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                    // The filter catches only cancellation from this method's own timeout. Other
                    // failures, such as network errors, propagate to the caller, and each caller
                    // in this file catches them.
                    return null; // zaman aşımı → normal akış
                }
            }
            }
        }

        // JSON deserialize yardımcısı; başarısız olursa null döner (sessiz yoksayma).
        private static T N11CacheDeserializeOrNull<T>(string json) where T : class
        {
            // A blank input, malformed JSON or the JSON literal null all yield null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json); }
            catch { return null; }
        }

        // Sıkıştırmalı yanıtları açan, 5 dakika zaman aşımlı paylaşılan HttpClient.
        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            // The five-minute limit applies to each request made with this client. A caller can
            // end a request sooner by passing its own cancellation token.
            client.Timeout = TimeSpan.FromMinutes(5);
            return client;
        }

        private readonly object _aiQueueUiLock = new object();
        /// <summary>
        /// Queue UI states are keyed by name without regard to case and are guarded by
        /// _aiQueueUiLock.
        /// </summary>
        private readonly Dictionary<string, AiQueueUiState> _aiQueueUiStates = new Dictionary<string, AiQueueUiState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An AsyncLocal value flows with each async call chain, so concurrent flows each see their
        /// own lease.
        /// </summary>
        private readonly AsyncLocal<AiTurnLease> _currentAiTurnLease = new AsyncLocal<AiTurnLease>();
        /// <summary>
        /// The SQLite files sit beside the executable. This one holds the urun_varyantlari table
        /// read for barcodes.
        /// </summary>
        private readonly string _openCartDbPath = Path.Combine(Application.StartupPath, "opencartdb.sqlite");
        /// <summary>
        /// The N11 category database is queried for active leaf categories.
        /// </summary>
        private readonly string _n11DbPath = Path.Combine(Application.StartupPath, "n11.sqlite");
        private readonly string _targetDbPath = Path.Combine(Application.StartupPath, "urun_bazli_kategori_eslestirme.sqlite");
        private AnalysisSettings _analysisSettings = new AnalysisSettings();
        private readonly Dictionary<string, Tuple<string, string>> _magazaMarkaOnbellek = new Dictionary<string, Tuple<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Attribute lists are held in memory per N11 category id.
        /// </summary>
        private readonly Dictionary<long, List<N11CategoryAttribute>> _n11CategoryAttributeMemoryCache = new Dictionary<long, List<N11CategoryAttribute>>();
        private readonly Random _random = new Random();
        private readonly string _txtLogFilePath = Path.Combine(Application.StartupPath, "Detayli_Arkaplan_Logu.txt");
        private readonly object _pbN11BatchLock = new object();
        private readonly Dictionary<string, PbN11PendingBatch> _pbN11PendingBatches = new Dictionary<string, PbN11PendingBatch>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// There is one semaphore per store name, looked up without regard to case.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> _pbN11StoreSendLocks = new Dictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private readonly object _satisFiltreCacheLock = new object();
        /// <summary>
        /// Sales filter sets are cached per key, without regard to case, and are guarded by
        /// _satisFiltreCacheLock.
        /// </summary>
        private readonly Dictionary<string, Tuple<HashSet<string>, HashSet<string>>> _satisFiltreCache = new Dictionary<string, Tuple<HashSet<string>, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _logLock = new object();
        /// <summary>
        /// Pending UI log lines are shared between threads and are guarded by _logLock.
        /// </summary>
        private readonly Queue<PendingUiLogEntry> _pendingLogs = new Queue<PendingUiLogEntry>();
        /// <summary>
        /// This store list is passed as the fallback source when category attributes are fetched.
        /// </summary>
        private List<N11StoreInfo> _storeCache = new List<N11StoreInfo>();

        public Urun_bazli_kategori_eslestirme()
        {
            InitializeComponent();
            PrepareAiQueueStatusLabel();
            // The guide button is placed in the top-right corner with offsets 12 and 8.
            KilavuzDugmesi.SagUsteKoy(this, "yz-urun-bazli", 12, 8, null);
        }

        /// <summary>
        /// The handler is async void, so every failure is caught here and shown in a message box,
        /// and the loading overlay is hidden in finally even after an error.
        /// </summary>
        private async void Urun_bazli_kategori_eslestirme_Load(object sender, EventArgs e)
        {
            LoadingHelper.ShowLoading(this);
            try
            {
                textBox1.ReadOnly = true;
                richTextBox1.ReadOnly = true;
                textBox1.Clear();
                richTextBox1.Clear();
                grdLog.Rows.Clear();
                // The log timer starts before any work that may log.
                InitializeLogFlushTimer();

                // Each handler is removed before it is added, so running Load again does not
                // attach it twice.
                FormClosing -= Urun_bazli_kategori_eslestirme_FormClosing;
                FormClosing += Urun_bazli_kategori_eslestirme_FormClosing;
                comboBox2.SelectedIndexChanged -= comboBox2_SelectedIndexChanged;
                comboBox2.SelectedIndexChanged += comboBox2_SelectedIndexChanged;
                comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;
                comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;

                SayacKur();
                // The lambda records the selected supplier for the counter and refreshes it. A
                // blank supplier name is ignored.
                chkTedarikciler.SelectedIndexChanged += async (s3, e3) =>
                {
                    string tedarikci = TedarikciAdi(chkTedarikciler.SelectedItem);
                    if (!string.IsNullOrWhiteSpace(tedarikci))
                    {
                        _sayacTedarikci = tedarikci;
                        await SayacGuncelleAsync();
                    }
                };

                button1.Click -= button1_Click;
                button1.Click += button1_Click;
                button4.Click -= button4_Click;
                button4.Click += button4_Click;
                button5.Click -= button5_Click;
                button5.Click += button5_Click;
                // Both buttons stay disabled during initialization. Only button4 is enabled at the
                // end, and only when no step threw.
                button4.Enabled = false;
                button5.Enabled = false;

                PrepareMatchGrid();
                PrepareSettingsUi();
                await LoadMagazalarIntoCheckedListBoxAsync();
                // Database setup runs on the thread pool so the UI stays responsive while tables
                // are created.
                await Task.Run(() => EnsureTargetDatabase());
                await Task.Run(() => EnsureN11CategoryAttributeCacheTable());
                // Settings are loaded after the target database is ensured and then pushed to the
                // UI.
                LoadAnalysisSettings();
                ApplyAnalysisSettingsToUi();
                await LoadKaynakAdlariIntoComboBox3Async();
                await EnsureCategoryVectorsCachedAsync();
                button4.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Form yüklenirken hata oluştu: " + ex.Message);
            }
            finally
            {
                LoadingHelper.HideLoading();
            }
        }

        private void InitializeLogFlushTimer()
        {
            // The flag keeps a second timer from being created and subscribed.
            if (_logTimerStarted) return;
            _logFlushTimer = new System.Windows.Forms.Timer();
            _logFlushTimer.Interval = UiLogFlushIntervalMs;
            _logFlushTimer.Tick += LogFlushTimer_Tick;
            _logFlushTimer.Start();
            _logTimerStarted = true;
        }

        private void LogFlushTimer_Tick(object sender, EventArgs e)
        {
            // Each tick performs a normal, non-forced flush of whatever has queued.
            FlushPendingLogs(false);
        }

        private void Urun_bazli_kategori_eslestirme_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // A forced final flush runs before closing, and its errors are swallowed so
                // closing can continue.
                FlushPendingLogs(true);
            }
            catch
            {
            }

            // The timer is stopped, unsubscribed and disposed, and the flag is reset so that
            // InitializeLogFlushTimer could start a new one.
            if (_logFlushTimer != null)
            {
                _logFlushTimer.Stop();
                _logFlushTimer.Tick -= LogFlushTimer_Tick;
                _logFlushTimer.Dispose();
                _logFlushTimer = null;
            }
            _logTimerStarted = false;
        }

        // Log satırını kuyruğa ekler; biriken satır sayısı sınırı aşarsa hemen boşaltır.
        private void EnqueueUiLog(string text, Color color)
        {
            // Lines are trimmed and blank lines are dropped. Lines arriving after disposal or
            // before the handle exists are discarded silently.
            string line = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(line)) return;
            if (IsDisposed || richTextBox1 == null || richTextBox1.IsDisposed) return;
            if (!IsHandleCreated) return;

            bool flushNow = false;
            // The counter rises under the lock. When it reaches UiLogMaxBatchLines, a flush is
            // requested at once instead of waiting for the timer.
            lock (_logLock)
            {
                _pendingLogs.Enqueue(new PendingUiLogEntry { Text = line, Color = color });
                _pendingUiLogCount++;
                if (_pendingUiLogCount >= UiLogMaxBatchLines)
                    flushNow = true;
            }

            if (flushNow)
            {
                // From a background thread the flush is posted with BeginInvoke, which does not
                // block the caller. Errors from posting, for example a destroyed handle, are
                // swallowed.
                if (richTextBox1.InvokeRequired)
                {
                    try
                    {
                        richTextBox1.BeginInvoke(new Action(() => FlushPendingLogs(false)));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    FlushPendingLogs(false);
                }
            }
        }
    }
}
