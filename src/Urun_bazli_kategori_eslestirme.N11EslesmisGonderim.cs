/*
 * Turns a product whose N11 category was matched per product into N11 SKU items, then either adds
 * them to a per-store batch or posts them straight away. Attribute filling starts from manual
 * selections and the configured brand, then asks a vision step and an AI step only for attributes
 * still empty. For sending, the store list comes from _storeCache or an API call, and each store
 * is checked for the supplier. The SKU list is then built from SQLite rows, sales filters,
 * blacklist, stock, price rules and image checks, and goes into a batch guarded by
 * _pbN11BatchLock. Sales filters are cached per store and supplier under _satisFiltreCacheLock
 * until SatisFiltreCacheTemizle clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Drawing;
using System.Data.SQLite;
using System.Text.Json;
using System.Runtime.InteropServices;
using FuzzySharp;
using System.Diagnostics;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Counts products, not SKUs, per store batch. A product with 4 variants adds 4 SKUs but
        /// counts as 1 here, so a full batch of 10 products can carry many more than 10 SKUs.
        /// </summary>
        private const int PbN11ProductBatchSize = 10;

        /// <summary>
        /// Backend-first akış:
        /// 1. Yapay zeka ile görsel ipucu çıkarır
        /// 2. Zorunlu/önemli özellikleri N11 attribute ölçeğinde yapay zekaya doldurtur
        /// 3. Gelen sonucu backend seçimleriyle birleştirir
        /// </summary>
        private async Task<HybridAttributeFillResult> FillAttributesWithHybridPipelineAsync(
            ProductRecord product,
            List<N11CategoryAttribute> attributes)
        {
            var result = new HybridAttributeFillResult();

            // These manual selections are the base list that AI answers are later merged into, and
            // the same list becomes result.Selections.
            List<ProductAttributeSelection> selections = BuildManualCustomSelections(product, null, attributes);

            // The brand is applied before the missing list is computed, so a brand attribute
            // filled here is never sent to vision or AI.
            ApplyConfiguredBrandToSelections(product, attributes, selections);

            // An attribute counts as missing when no selection with the same id (compared as a
            // string) has a non-blank AttrValueId or CustomValue. A selection that exists with
            // both fields blank still counts as missing. Null attributes are dropped.
            List<N11CategoryAttribute> eksikOzellikler = attributes
                .Where(a => a != null)
                .Where(a =>
                {
                    string attrId = a.AttributeId.ToString();
                    return !selections.Any(x =>
                        x.AttributeId == attrId &&
                        (!string.IsNullOrWhiteSpace(x.AttrValueId) ||
                         !string.IsNullOrWhiteSpace(x.CustomValue)));
                })
                .ToList();

            // With nothing left to fill, both the vision call and the AI call are skipped and
            // result.VisionHint stays null.
            if (eksikOzellikler.Count == 0)
            {
                result.Selections = selections;
                result.VisionHint = null;
                return result;
            }

            // Only the names of still-missing attributes steer the image analysis, so attributes
            // that are already filled do not influence it.
            List<string> importantNames = GetImportantAttributeNamesForVision(eksikOzellikler);

            var gorselSaat = Stopwatch.StartNew();
            // Because of ConfigureAwait(false), the code after each await here may continue on a
            // thread-pool thread rather than the form's thread.
            VisionHint hint = await GetVisionHintAsync(product, null, importantNames)
                .ConfigureAwait(false);
            gorselSaat.Stop();
            AppendLog("[SÜRE] görsel analizi: " + gorselSaat.Elapsed.TotalSeconds.ToString("0.0") + " sn");

            result.VisionHint = hint;

            var ozellikSaat = Stopwatch.StartNew();
            // The AI gets the vision hint and only the missing attributes, not the full attribute
            // list.
            List<ProductAttributeSelection> aiSelections = await FillAttributesWithAiAsync(
                    product,
                    hint,
                    eksikOzellikler)
                .ConfigureAwait(false);
            ozellikSaat.Stop();
            AppendLog("[SÜRE] özellik doldurma: " + ozellikSaat.Elapsed.TotalSeconds.ToString("0.0") +
                     " sn | eksik özellik sayısı: " + eksikOzellikler.Count);

            // Each AI answer is merged by AddOrReplaceSelection into the manual list, so the final
            // list holds manual and brand picks plus AI answers.
            foreach (var item in aiSelections)
            {
                AddOrReplaceSelection(selections, item);
            }

            result.Selections = selections;
            return result;
        }

        /// <summary>
        /// Ürünü tüm N11 mağazalarının gönderim kuyruğuna sırayla ekler. Mağaza listesi
        /// _storeCache doluysa oradan alınır, değilse API'den çekilir.
        /// </summary>
        private async Task SendMatchedProductToAllN11StoresAsync(ProductRecord product)
        {
            if (product == null)
            {
                return;
            }

            List<N11StoreInfo> stores;
            // A non-empty _storeCache is used as is. A null or empty cache falls back to fetching
            // the stores for the product's KaynakAdi.
            if (_storeCache != null && _storeCache.Count > 0)
            {
                stores = _storeCache;
            }
            else
            {
                stores = await GetAllN11StoresAsync(product.KaynakAdi).ConfigureAwait(false);
            }

            if (stores == null || stores.Count == 0)
            {
                AppendStyledLog("⚠ N11 mağazası bulunamadı, gönderim atlandı.", Color.DarkOrange);
                return;
            }

            // Stores are handled one after another, each awaited before the next. _stopRequested
            // is checked before each store, so a stop leaves later stores untouched while products
            // already queued stay in their batches.
            for (int s = 0; s < stores.Count; s++)
            {
                if (_stopRequested)
                {
                    return;
                }

                N11StoreInfo store = stores[s];
                // Errors for one store are logged and swallowed so the remaining stores are still
                // tried.
                try
                {
                    await QueueMatchedProductToSingleN11StoreAsync(store, product).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppendStyledLog("❌ N11 gönderim kuyruğu hatası: " + store.MagazaDisplay + " | " + ex.Message, Color.Firebrick);
                }
            }
        }

        /// <summary>
        /// Builds this store's SKUs and adds them to the store's pending batch instead of sending
        /// them. A batch is sent only once it reaches PbN11ProductBatchSize products.
        /// </summary>
        private async Task QueueMatchedProductToSingleN11StoreAsync(N11StoreInfo store, ProductRecord product)
        {
            if (store == null || product == null)
            {
                return;
            }

            // Tedarikçi bu mağazanın çalışılacak tedarikçileri arasında değilse ürün gönderilmez.
            if (!await TedarikciMagazayaEkliMiAsync(store, product.KaynakAdi).ConfigureAwait(false))
            {
                string prefix0 = "[TEDARİKÇİ EKLİ DEĞİL] " + store.MagazaDisplay + ": '" + product.KaynakAdi + "' bu mağazanın çalışılacak tedarikçileri arasında yok; " + product.UrunKodu + " gönderilmedi.";
                AppendStyledLog(prefix0, Color.DarkOrange);
                return;
            }

            // An empty list covers every skip inside BuildMatchedN11SkuListAsync. Sales-filter
            // rejections return empty without their own log, so this warning is their only trace.
            List<PbN11SkuItem> skuList = await BuildMatchedN11SkuListAsync(store, product).ConfigureAwait(false);
            if (skuList == null || skuList.Count == 0)
            {
                string prefix = "⚠ Gönderilecek uygun SKU bulunamadı: " + store.MagazaDisplay + " | " + product.UrunKodu;
                AppendStyledLog(prefix, Color.DarkOrange);
                return;
            }

            // Batches are keyed per store, so products for different stores never share a batch.
            string batchKey = GetPbN11StoreBatchKey(store);
            PbN11PendingBatch batchToSend = null;
            // The counts are copied inside the lock, so the log below shows the batch state at the
            // moment this product was added.
            int productCountInBatch = 0;
            int skuCountInBatch = 0;

            // Batch'leme: aynı mağazaya giden ürünlerin SKU'ları PbN11ProductBatchSize ürünlük
            // paketlerde toplanır. Dolan paket arka planda gönderilir; burada cevabı beklenmez.
            lock (_pbN11BatchLock)
            {
                PbN11PendingBatch batch;
                // The first product for a key creates that store's batch.
                if (!_pbN11PendingBatches.TryGetValue(batchKey, out batch))
                {
                    batch = new PbN11PendingBatch { Store = store };
                    _pbN11PendingBatches[batchKey] = batch;
                }

                batch.Skus.AddRange(skuList);
                batch.ProductCodes.Add(product.UrunKodu ?? string.Empty);
                batch.ProductCount++;
                productCountInBatch = batch.ProductCount;
                skuCountInBatch = batch.Skus.Count;

                // On the 10th product, the full batch is detached and replaced by a fresh one
                // under the same key while the lock is still held. Concurrent callers then add to
                // the new batch, and only the caller that filled the old one sends it.
                if (batch.ProductCount >= PbN11ProductBatchSize)
                {
                    batchToSend = batch;
                    _pbN11PendingBatches[batchKey] = new PbN11PendingBatch { Store = store };
                }
            }

            AppendStyledLog(
                "🧺 N11 batch'e eklendi: " + store.MagazaDisplay +
                " | Ürün: " + product.UrunKodu +
                " | Batch Doluluk: " + productCountInBatch + "/" + PbN11ProductBatchSize +
                " | SKU Toplamı: " + skuCountInBatch,
                Color.SteelBlue);

            if (batchToSend != null)
            {
                // The send is started with Task.Run and not awaited, so this method returns before
                // N11 answers. Errors in that send do not reach the caller's try/catch.
                _ = Task.Run(() => SendPbN11BatchAsync(batchToSend));
            }
        }

        /// <summary>
        /// Unbatched path: builds the SKUs, posts one product-create JSON and returns the N11
        /// TaskId. It returns null on any skip or HTTP failure.
        /// </summary>
        private async Task<string> SendMatchedProductToSingleN11StoreAsync(N11StoreInfo store, ProductRecord product)
        {
            if (store == null || product == null)
            {
                return null;
            }

            if (!await TedarikciMagazayaEkliMiAsync(store, product.KaynakAdi).ConfigureAwait(false))
            {
                string prefix0 = "[TEDARİKÇİ EKLİ DEĞİL] " + store.MagazaDisplay + ": '" + product.KaynakAdi + "' bu mağazanın çalışılacak tedarikçileri arasında yok; " + product.UrunKodu + " gönderilmedi.";
                AppendStyledLog(prefix0, Color.DarkOrange);
                return null;
            }

            List<PbN11SkuItem> skuList = await BuildMatchedN11SkuListAsync(store, product).ConfigureAwait(false);
            if (skuList == null || skuList.Count == 0)
            {
                string prefix = "⚠ Gönderilecek uygun SKU bulunamadı: " + store.MagazaDisplay + " | " + product.UrunKodu;
                AppendStyledLog(prefix, Color.DarkOrange);
                return null;
            }

            // All of the product's SKUs go into a single product-create body. The body and the raw
            // response are logged in full between the [HAM ...] and [HAM-SON] markers.
            string json = CreatePbN11ProductCreateJson(skuList);
            AppendStyledLog("[HAM İSTEK] product-create:" + Environment.NewLine + json + Environment.NewLine + "[HAM-SON]", Color.Gray);
            // Credentials come from the store, so each store posts under its own AppKey and
            // AppSecret.
            PbN11SendResult result = await TrySendPbJsonToN11Async(json, store.AppKey, store.AppSecret).ConfigureAwait(false);
            AppendStyledLog("[HAM YANIT] HTTP " + result.StatusCode + ":" + Environment.NewLine + (string.IsNullOrWhiteSpace(result.ResponseContent) ? "(boş)" : result.ResponseContent) + Environment.NewLine + "[HAM-SON]", Color.Gray);
            if (!result.IsSuccess)
            {
                AppendStyledLog("❌ N11 gönderim başarısız: " + store.MagazaDisplay + " | HTTP " + result.StatusCode, Color.Firebrick);
                if (!string.IsNullOrWhiteSpace(result.ResponseContent))
                {
                    AppendStyledLog("❌ N11 yanıt: " + result.ResponseContent, Color.Firebrick);
                }

                return null;
            }

            AppendStyledLog(
                "✅ N11 gönderim başarılı: " + store.MagazaDisplay +
                " | TaskId: " + (result.TaskId ?? "-"), Color.ForestGreen);

            // A successful response with an empty or whitespace TaskId also returns null.
            return string.IsNullOrWhiteSpace(result.TaskId) ? null : result.TaskId;
        }

        /// <summary>
        /// Satış filtresi önbelleğini temizler; böylece filtre değişiklikleri bir sonraki
        /// toplu çalışmada eski önbellekten okunmaz.
        /// </summary>
        private void SatisFiltreCacheTemizle()
        {
            lock (_satisFiltreCacheLock)
            {
                _satisFiltreCache.Clear();
            }
        }

        /// <summary>
        /// Mağaza + tedarikçi için Kategori/Marka filtre kümelerini getirir; önbellekte varsa oradan döner.
        /// </summary>
        private async Task<Tuple<HashSet<string>, HashSet<string>>> SatisFiltreleriniGetirAsync(string magazaId, string tedarikci)
        {
            // The cache key joins store id and supplier with '|', so store 12 with supplier X
            // gives "12|X".
            string key = magazaId + "|" + tedarikci;
            // Lookup and store use separate lock blocks, so the lock is not held across the
            // database awaits. Two callers that miss at the same time both query the database, and
            // the later write wins.
            lock (_satisFiltreCacheLock)
            {
                Tuple<HashSet<string>, HashSet<string>> cached;
                if (_satisFiltreCache.TryGetValue(key, out cached))
                {
                    return cached;
                }
            }

            // The category set and the brand set are fetched one after the other for marketplace
            // "N11".
            HashSet<string> kategoriler = await PazaryeriSatisFiltreleri.KategorileriGetirAsync("N11", magazaId, tedarikci).ConfigureAwait(false);
            HashSet<string> markalar = await PazaryeriSatisFiltreleri.MarkalariGetirAsync("N11", magazaId, tedarikci).ConfigureAwait(false);
            var result = Tuple.Create(kategoriler, markalar);

            // Boş filtreleri (filtre yok, hepsi geçer) bile önbelleğe alıyoruz ki filtresi olmayan
            // tedarikçinin her ürünü için aynı boş sonuç tekrar tekrar veritabanına sorulmasın.
            // Yeni bir toplu çalışma başlayınca (bkz. SatisFiltreCacheTemizle) bu önbellek sıfırlanır.
            if (kategoriler.Count > 0 || markalar.Count > 0)
            {
                // The filter log is written only when at least one set is non-empty.
                AppendLog("[FİLTRE] Mağaza " + magazaId + " / " + tedarikci + ": " +
                         (kategoriler.Count > 0 ? kategoriler.Count + " kategori izinli" : "kategori filtresi yok") + ", " +
                         (markalar.Count > 0 ? markalar.Count + " marka izinli" : "marka filtresi yok") +
                         " — liste dışındakiler bu mağazaya gönderilmez.");
            }

            lock (_satisFiltreCacheLock)
            {
                _satisFiltreCache[key] = result;
            }

            return result;
        }

        /// <summary>
        /// Produces zero or more SKUs for one store: a single SKU when the product has no variants,
        /// otherwise one SKU per qualifying variant. Any failed precondition returns the list as it
        /// stands, usually after a warning log.
        /// </summary>
        private async Task<List<PbN11SkuItem>> BuildMatchedN11SkuListAsync(N11StoreInfo store, ProductRecord product)
        {
            var result = new List<PbN11SkuItem>();

            // Null product and store fields become empty strings, so the cache key, blacklist and
            // database lookups never receive null.
            string tedarikci = product.KaynakAdi ?? string.Empty;
            string urunKodu = product.UrunKodu ?? string.Empty;
            string magazaForDb = store.MagazaDisplay ?? string.Empty;

            // Satış filtreleri (bkz. PazaryeriSatisFiltreleri): liste boşsa filtre uygulanmaz;
            // doluysa listede olmayan kategori/marka bu mağazaya gönderilmez.
            Tuple<HashSet<string>, HashSet<string>> filtreler = await SatisFiltreleriniGetirAsync(store.MagazaId, tedarikci).ConfigureAwait(false);
            // The category filter compares product.KategoriYolu untrimmed, while the brand filter
            // compares Marka after trimming. A null category or brand is looked up as "".
            if (filtreler.Item1.Count > 0 && !filtreler.Item1.Contains(product.KategoriYolu ?? ""))
            {
                return result;
            }

            if (filtreler.Item2.Count > 0 && !filtreler.Item2.Contains((product.Marka ?? "").Trim()))
            {
                return result;
            }

            // The match header links store, supplier and product code to an N11 category id. An id
            // of 0 or less is treated as unmatched.
            PbMatchHeader matchHeader = await GetPbMatchHeaderAsync(store.MagazaId, tedarikci, urunKodu).ConfigureAwait(false);
            if (matchHeader == null || matchHeader.CategoryId <= 0)
            {
                AppendStyledLog("⚠ Ürün bazlı kategori eşleştirmesi bulunamadı: " + urunKodu, Color.DarkOrange);
                return result;
            }

            // Product-level selections are required even when variants exist, because variant
            // overrides are merged onto them.
            List<ProductAttributeSelection> productSelections = await GetPbProductSelectionsAsync(matchHeader.Id).ConfigureAwait(false);
            if (productSelections == null || productSelections.Count == 0)
            {
                AppendStyledLog("⚠ Ürün bazlı attribute bulunamadı: " + urunKodu, Color.DarkOrange);
                return result;
            }

            // WAL journal mode with a 15 s busy timeout lets this connection read while another
            // connection writes. The using block disposes the connection on every early return.
            using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                PbProductDbRow mainRow = await GetPbMainProductRowAsync(conn, tedarikci, urunKodu).ConfigureAwait(false);
                if (mainRow == null)
                {
                    AppendStyledLog("⚠ Ürün verisi bulunamadı: " + urunKodu, Color.DarkOrange);
                    return result;
                }

                // Mağaza/tedarikçi bazlı kara liste: ürün kodu veya barkod listedeyse gönderilmez.
                var yasakliKodlar = await LoadPbN11BlacklistAsync(magazaForDb, tedarikci).ConfigureAwait(false);

                // A kritikStok of 0 or less turns off the critical-stock checks below.
                int kritikStok = await GetPbKritikStokMagazaTedarikciAsync(conn, "N11", magazaForDb, tedarikci).ConfigureAwait(false);
                string shipmentTemplate = await GetPbN11ShipmentTemplateAsync(conn, magazaForDb).ConfigureAwait(false);
                int preparingDay = await GetPbN11PreparingDayAsync(conn, magazaForDb).ConfigureAwait(false);

                // Without a shipment template the product is skipped for this store.
                if (string.IsNullOrWhiteSpace(shipmentTemplate))
                {
                    AppendStyledLog("⚠ N11 kargo şablonu bulunamadı: " + magazaForDb, Color.DarkOrange);
                    return result;
                }

                List<string> productImages = await GetPbProductImagesAsync(conn, tedarikci, urunKodu).ConfigureAwait(false);
                // ConvertToHttps runs before the empty check. The check after it rejects the whole
                // product if any URL is blank or still not https.
                productImages = ConvertToHttps(productImages);

                if (productImages == null || productImages.Count == 0)
                {
                    AppendStyledLog("⚠ Ürün resmi bulunamadı: " + urunKodu, Color.DarkOrange);
                    return result;
                }

                // N11 sadece HTTPS URL kabul eder - tek bir HTTP resmi bile gönderimi
                // (product-create) geri çevirir, bu yüzden burada baştan guard'lıyoruz.
                if (!productImages.All(x => !string.IsNullOrWhiteSpace(x) && x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    AppendStyledLog("⚠ HTTPS olmayan ürün resmi var: " + urunKodu, Color.DarkOrange);
                    return result;
                }

                // A null or empty variant list selects the single-SKU path. Otherwise the loop
                // further down builds one SKU per variant.
                List<PbVariantRow> variants = await GetPbVariantRowsAsync(conn, tedarikci, urunKodu).ConfigureAwait(false);

                decimal anaFiyat = ToPbDecimal(mainRow.Fiyat);
                decimal anaPiyasaFiyati = ToPbDecimal(mainRow.PiyasaFiyati);
                int anaStok = ToPbInt(mainRow.Stok);
                // The VAT rate comes from the main row, passes through NormalizeN11VatRate, and is
                // shared by all SKUs of this product.
                int kdvOrani = NormalizeN11VatRate(ToPbInt(mainRow.KdvOrani));
                // A non-blank Item2 replaces the database product name before the word rules run.
                // Item1 serves as a fallback GTIN.
                var tedavi = await GetTedaviVerileriAsync(tedarikci, urunKodu); // (Gtin, IsimAraKelime)
                // Ürün başlığına kelime değişim kuralları uygulanır (bkz. UrunAdiKelimeKurali.Uygula).
                string finalTitle = UrunAdiKelimeKurali.Uygula("N11", magazaForDb, tedarikci, string.IsNullOrWhiteSpace(tedavi.Item2) ? mainRow.UrunAdi : tedavi.Item2, urunKodu);

                if (variants == null || variants.Count == 0)
                {
                    // The blacklist is matched on the product code or the main barcode, with a
                    // null barcode looked up as "".
                    if (yasakliKodlar.Contains(urunKodu) || yasakliKodlar.Contains(mainRow.Barkod ?? ""))
                    {
                        string prefix = "⛔ Kara listedeki ürün atlandı: " + urunKodu;
                        AppendStyledLog(prefix, Color.DarkOrange);
                        return result;
                    }
                    // Checks run in this order: blacklist, zero stock, critical stock, zero price.
                    // The first one that fails logs and stops. For example, with kritikStok 5,
                    // stock 3 is skipped and stock 6 passes.
                    if (anaStok <= 0)
                    {
                        string prefix2 = "⚠ Stok 0 olduğu için atlandı: " + urunKodu;
                        AppendStyledLog(prefix2, Color.DarkOrange);
                        return result;
                    }
                    if (kritikStok > 0 && anaStok <= kritikStok)
                    {
                        string prefix3 = "⚠ Kritik stok altında olduğu için atlandı: " + urunKodu;
                        AppendStyledLog(prefix3, Color.DarkOrange);
                        return result;
                    }

                    if (anaFiyat <= 0)
                    {
                        string prefix4 = "⚠ Fiyat 0 olduğu için atlandı: " + urunKodu;
                        AppendStyledLog(prefix4, Color.DarkOrange);
                        return result;
                    }

                    // Price rules fall through four levels and stop at the first hit: category
                    // path, brand (only if the row has one), the "Aralıklı" type, then the "Sabit"
                    // type. With no category or brand rule but an "Aralıklı" rule, the "Sabit"
                    // rule is never consulted.
                    decimal? salePrice4 = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", mainRow.KategoriYolu, anaFiyat).ConfigureAwait(false);
                    if (!salePrice4.HasValue && !string.IsNullOrWhiteSpace(mainRow.Marka))
                    {
                        salePrice4 = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", mainRow.Marka, anaFiyat).ConfigureAwait(false);
                    }

                    // Kategori/Marka için kar oranı eşleşmezse önce Aralıklı, sonra Sabit kar oranı denenir.
                    if (!salePrice4.HasValue)
                    {
                        salePrice4 = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", anaFiyat).ConfigureAwait(false);
                    }
                    if (!salePrice4.HasValue)
                    {
                        salePrice4 = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", anaFiyat).ConfigureAwait(false);
                    }

                    if (!salePrice4.HasValue)
                    {
                        string prefix5 = "⚠ Kar oranı bulunamadı, ürün atlandı: " + urunKodu;
                        AppendStyledLog(prefix5, Color.DarkOrange);
                        return result;
                    }

                    decimal salePriceValue = salePrice4.Value;
                    // The list price is never below the sale price. A market price of 80 with a
                    // sale price of 100 gives a list price of 100, while a market price of 120
                    // keeps 120.
                    decimal listPrice = anaPiyasaFiyati < salePriceValue ? salePriceValue : anaPiyasaFiyati;
                    // The main codes supply the barcode, stock code and ProductMainId sent with
                    // the SKU.
                    var mainCodes = await BuildPbMainCodesAsync(conn, magazaForDb, tedarikci, urunKodu, mainRow.Barkod).ConfigureAwait(false);

                    string barcodeMaster = mainCodes.Barcode;

                    List<PbN11AttributeItem> attributes = ConvertPbSelectionsToN11Attributes(productSelections);
                    // The GTIN is the master barcode when GecerliGtinMi accepts it together with
                    // the stock code. Otherwise it is the non-blank tedavi GTIN, otherwise empty,
                    // in which case no attribute is overwritten.
                    string resolvedGtin = GecerliGtinMi(barcodeMaster, mainCodes.StockCode)
                        ? barcodeMaster
                        : (!string.IsNullOrWhiteSpace(tedavi.Item1) ? tedavi.Item1 : string.Empty);

                    // Adında gtin/barkod geçen özellik varsa bulunan GTIN ona özel değer (CustomValue)
                    // olarak yazılır ve ValueId temizlenir.
                    if (!string.IsNullOrWhiteSpace(resolvedGtin))
                    {
                        // Only the first selection whose name contains "gtin" or "barkod"
                        // (case-insensitive) is used. It is matched to the converted attribute by
                        // comparing Id as a string.
                        ProductAttributeSelection gtinAttr = productSelections.FirstOrDefault(x =>
                            x.AttributeName != null &&
                            (x.AttributeName.IndexOf("gtin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             x.AttributeName.IndexOf("barkod", StringComparison.OrdinalIgnoreCase) >= 0));

                        if (gtinAttr != null)
                        {
                            PbN11AttributeItem target = attributes.FirstOrDefault(a => a.Id.ToString() == gtinAttr.AttributeId);
                            if (target != null)
                            {
                                target.CustomValue = resolvedGtin;
                                target.ValueId = null;
                            }
                        }
                    }

                    // Currency is fixed to "TL" and MaxPurchaseQuantity to 5. LimitPbText cuts the
                    // title to 255 and the description to 30000 characters, and a blank barcode is
                    // sent as null.
                    var sku = new PbN11SkuItem
                    {
                        Title = LimitPbText(finalTitle, 255),
                        Description = LimitPbText(mainRow.Aciklama, 30000),
                        CategoryId = matchHeader.CategoryId,
                        CurrencyType = "TL",
                        ProductMainId = mainCodes.ProductMainId,
                        PreparingDay = preparingDay,
                        ShipmentTemplate = shipmentTemplate,
                        MaxPurchaseQuantity = 5,
                        StockCode = mainCodes.StockCode,
                        CatalogId = N11KatalogId(tedarikci, urunKodu),
                        Barcode = string.IsNullOrWhiteSpace(barcodeMaster) ? null : barcodeMaster,
                        Quantity = anaStok,
                        Images = BuildPbN11Images(productImages),
                        Attributes = attributes,
                        SalePrice = salePriceValue,
                        ListPrice = listPrice,
                        VatRate = kdvOrani
                    };

                    // If ValidatePbSku rejects the SKU, the empty list is returned.
                    if (ValidatePbSku(sku, urunKodu))
                    {
                        result.Add(sku);
                    }

                    return result;
                }

                // The parent codes are built once before the loop. Every variant SKU carries
                // parentCodes.ProductMainId, and its own codes are derived from it.
                var parentCodes = await BuildPbMainCodesAsync(conn, magazaForDb, tedarikci, urunKodu, mainRow.Barkod).ConfigureAwait(false);

                for (int i = 0; i < variants.Count; i++)
                {
                    PbVariantRow variant = variants[i];

                    // A variant without a barcode is skipped without a log, since its barcode keys
                    // the overrides, codes, tedavi data and catalog id.
                    if (string.IsNullOrWhiteSpace(variant.Barcode))
                    {
                        continue;
                    }

                    // A blacklisted parent product code excludes every variant. Otherwise only the
                    // variant's own barcode is checked.
                    if (yasakliKodlar.Contains(urunKodu) || yasakliKodlar.Contains(variant.Barcode))
                    {
                        string prefix = "⛔ Kara listedeki varyant atlandı: " + variant.Barcode;
                        AppendStyledLog(prefix, Color.DarkOrange);
                        continue;
                    }

                    // Variant stock is checked only against kritikStok, and only when kritikStok
                    // is above 0. With kritikStok 2, stock 2 is skipped and stock 3 is kept.
                    if (kritikStok > 0 && variant.Stock <= kritikStok)
                    {
                        string prefix = "⚠ Varyant kritik stok altında olduğu için atlandı: " + variant.Barcode;
                        AppendStyledLog(prefix, Color.DarkOrange);
                        continue;
                    }

                    if (variant.Price <= 0)
                    {
                        string prefix = "⚠ Varyant fiyatı 0 olduğu için atlandı: " + variant.Barcode;
                        AppendStyledLog(prefix, Color.DarkOrange);
                        continue;
                    }

                    // Same four-level price lookup as the single-SKU path, using the parent's
                    // category and brand with the variant's own price.
                    decimal? salePrice = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", mainRow.KategoriYolu, variant.Price).ConfigureAwait(false);
                    if (!salePrice.HasValue && !string.IsNullOrWhiteSpace(mainRow.Marka))
                    {
                        salePrice = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", mainRow.Marka, variant.Price).ConfigureAwait(false);
                    }
                    if (!salePrice.HasValue)
                    {
                        salePrice = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", variant.Price).ConfigureAwait(false);
                    }
                    if (!salePrice.HasValue)
                    {
                        salePrice = await GetPbAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", variant.Price).ConfigureAwait(false);
                    }

                    if (!salePrice.HasValue)
                    {
                        string prefix2 = "⚠ Varyant için kar oranı bulunamadı: " + variant.Barcode;
                        AppendStyledLog(prefix2, Color.DarkOrange);
                        continue;
                    }

                    // Each variant needs its own override selections for its barcode. Without them
                    // the variant is skipped while the remaining variants continue.
                    List<ProductAttributeSelection> overrideSelections = await GetPbVariantOverrideSelectionsAsync(matchHeader.Id, variant.Barcode).ConfigureAwait(false);

                    if (overrideSelections == null || overrideSelections.Count == 0)
                    {
                        string prefix3 = "⚠ Varyant eşleştirmesi yok, varyant atlandı: " + variant.Barcode;
                        AppendStyledLog(prefix3, Color.DarkOrange);
                        continue;
                    }

                    // MergePbSelections combines the product-level selections with this variant's
                    // overrides into the list sent for the variant.
                    List<ProductAttributeSelection> mergedSelections = MergePbSelections(productSelections, overrideSelections);

                    // The variant's own images are used when present, otherwise the product
                    // images. Either list passes through ConvertToHttps.
                    List<string> finalImages = variant.Images != null && variant.Images.Count > 0 ? variant.Images : productImages;
                    finalImages = ConvertToHttps(finalImages);

                    var variantCodes = await BuildPbVariantCodesAsync(conn, magazaForDb, tedarikci, parentCodes.ProductMainId, variant.Barcode).ConfigureAwait(false);
                    var tedaviVariant = await GetTedaviVerileriAsync(tedarikci, variant.Barcode);
                    // A tedavi name found for the variant barcode gets the word rules applied.
                    // Otherwise the parent's already processed finalTitle is reused.
                    string finalTitleVariant = string.IsNullOrWhiteSpace(tedaviVariant.Item2)
                        ? finalTitle
                        : UrunAdiKelimeKurali.Uygula("N11", magazaForDb, tedarikci, tedaviVariant.Item2, urunKodu);

                    string barcodeVariant = variantCodes.Barcode;
                    List<PbN11AttributeItem> variantAttributes = ConvertPbSelectionsToN11Attributes(mergedSelections);

                    // Varyantın GTIN'i, adında gtin/barkod geçen özelliğe özel değer (CustomValue)
                    // olarak yazılır ve ValueId temizlenir.
                    if (!string.IsNullOrWhiteSpace(tedaviVariant.Item1))
                    {
                        // Here only the tedavi GTIN is written, and the variant barcode is not run
                        // through GecerliGtinMi as in the single-SKU path.
                        ProductAttributeSelection gtinAttr = mergedSelections.FirstOrDefault(x =>
                            x.AttributeName != null &&
                            (x.AttributeName.IndexOf("gtin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             x.AttributeName.IndexOf("barkod", StringComparison.OrdinalIgnoreCase) >= 0));

                        if (gtinAttr != null)
                        {
                            PbN11AttributeItem target = variantAttributes.FirstOrDefault(a => a.Id.ToString() == gtinAttr.AttributeId);
                            if (target != null)
                            {
                                target.CustomValue = tedaviVariant.Item1;
                                target.ValueId = null;
                            }
                        }
                    }

                    decimal variantSalePrice = salePrice.Value;
                    // The variant list price equals its sale price; the market price is not used.
                    decimal listPrice = variantSalePrice;
                    // Description, category, shipping, preparing day and VAT come from the parent.
                    // Title, codes, stock, images and attributes come from the variant.
                    var sku = new PbN11SkuItem
                    {
                        Title = LimitPbText(finalTitleVariant, 255),
                        Description = LimitPbText(mainRow.Aciklama, 30000),
                        CategoryId = matchHeader.CategoryId,
                        CurrencyType = "TL",
                        ProductMainId = parentCodes.ProductMainId,
                        PreparingDay = preparingDay,
                        ShipmentTemplate = shipmentTemplate,
                        MaxPurchaseQuantity = 5,
                        StockCode = variantCodes.StockCode,
                        CatalogId = N11KatalogId(tedarikci, variant.Barcode),
                        Barcode = string.IsNullOrWhiteSpace(barcodeVariant) ? null : barcodeVariant,
                        Quantity = variant.Stock,
                        Images = BuildPbN11Images(finalImages),
                        Attributes = variantAttributes,
                        SalePrice = variantSalePrice,
                        ListPrice = listPrice,
                        VatRate = kdvOrani
                    };

                    // A variant that fails validation is dropped while the loop continues with the
                    // rest.
                    if (ValidatePbSku(sku, variant.Barcode))
                    {
                        result.Add(sku);
                    }
                }
            }

            // The list may hold only some of the variants. An empty list means nothing qualified
            // for this store.
            return result;
        }
    }
}
