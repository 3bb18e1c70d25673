/*
 * Runs the Trendyol autopilot for the checked stores, plus a ten-product pooled send path and the
 * SQLite lookups both paths use. The entry method clears leftover batch tracking rows and checks
 * the supplier and the store selection. It then drops stores where the supplier is not enabled and
 * processes the rest one after another on the thread pool. Each store is synced to SQLite, and its
 * mapped products are built and sent in chunks, with up to three rounds per chunk. Separately,
 * matched products pool per store/supplier key until ten are collected; a per-key semaphore plus a
 * shared gate limit concurrent sends. The _stopRequested flag is checked throughout, and the batch
 * dictionaries are only touched under _trendyolProductBatchLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// UI-side entry point. Every early return below happens before the try block, so the
        /// finally that resets the running state only runs once a run has actually been set up.
        /// </summary>
        private async Task SeciliMagazalaraGonderCekirdekAsync()
        {
            // Arka planda bellekte tutulan eski filtre/eşleşme hafıza kayıtlarını temizle.
            SatisFiltreCacheTemizle();

            // Otopilot başlamadan önce güvenli sistem SQLite dosyasındaki previous batch takip dosyalarını temizle.
            try
            {
                int silinen = 0;
                // The SQLite cleanup runs on the thread pool to keep it off the UI thread; silinen
                // is captured by the lambda and read after the await for the log message.
                await Task.Run(() =>
                {
                    using (SQLiteConnection sysConn = OpenTargetConnection())
                    {
                        sysConn.Open();
                        // The requests table is emptied first, so the following items delete finds
                        // no matching batch ids in its subquery.
                        using (SQLiteCommand delCmd = new SQLiteCommand("DELETE FROM trendyol_batch_requests;", sysConn))
                        {
                            silinen = delCmd.ExecuteNonQuery();
                        }
                        // batch_items tablosunda previous entry olanları sil
                        using (SQLiteCommand delItemsCmd = new SQLiteCommand("DELETE FROM trendyol_batch_items WHERE batch_id NOT IN (SELECT id FROM trendyol_batch_requests);", sysConn))
                        {
                            delItemsCmd.ExecuteNonQuery();
                        }
                    }
                });
                // A cleanup failure is only logged in the catch below; the run continues with the
                // supplier and store checks.
                AppendLog("[SİSTEM] Eski Trendyol batch takip kayıtları temizlendi" + (silinen > 0 ? " (" + silinen.ToString() + " kayıt)." : "."));
            }
            catch (Exception exClear)
            {
                AppendLog("[UYARI] Eski batch takipleri temizlenirken hata: " + exClear.Message);
            }

            string supplier = GetSelectedSupplierSafe();
            if (string.IsNullOrWhiteSpace(supplier))
            {
                MessageBox.Show("Lütfen tedarikçi seçiniz.");
                return;
            }

            List<TrendyolStoreInfo> selected = new List<TrendyolStoreInfo>();
            foreach (object item in checkedListBoxMagazalar.CheckedItems)
            {
                if (item is TrendyolStoreInfo si)
                    selected.Add(si);
            }

            if (selected.Count == 0)
            {
                MessageBox.Show("Lütfen en az bir Trendyol mağazası işaretleyiniz.");
                return;
            }

            // Seçili mağazalardan, seçili tedarikçinin çalışılacak tedarikçiler listesinde olmadığı mağazaları
            // gönderime dahil etme; bu mağazalar ürün taramasına bile alınmasın.
            foreach (TrendyolStoreInfo store in selected.ToList())
            {
                // The loop walks a ToList copy, so removing a store from selected inside it does
                // not break the enumeration. Each store is checked with its own awaited query
                // before any product work starts.
                bool tedarikciTamam = await TedarikciMagazayaEkliMiAsync(store, supplier);
                if (!tedarikciTamam)
                {
                    selected.Remove(store);
                    AppendLog("[TEDARİKÇİ EKLİ DEĞİL] " + store.MagazaAdi + ": '" + supplier +
                        "' bu mağazanın çalışılacak tedarikçileri arasında yok; bu mağazaya gönderim yapılmayacak.");
                }
            }

            // Re-checked because the supplier filter above may have removed every checked store.
            if (selected.Count == 0)
            {
                MessageBox.Show("'" + supplier + "' tedarikçisi işaretlediğiniz mağazaların hiçbirinde çalışılacak tedarikçiler arasında değil. Gönderim yapılmadı.", PlatformName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Becomes true only after the cancellation source and UI running state are set up. The
            // finally then clears _isRunning only in that case, while _stopRequested and
            // SetRunningState(false) are reset regardless.
            bool detailedRunStarted = false;
            try
            {
                _isRunning = true;
                _stopRequested = false;
                BeginRunCancellation();
                SetRunningState(true);
                detailedRunStarted = true;
                AppendLog("[SEÇİLİ MAĞAZALAR] " + selected.Count.ToString() + " mağaza için otopilot başlıyor.");
                // The whole multi-store loop runs on the thread pool, so the awaits inside it do
                // not return to the UI thread. The completion message below is skipped when a stop
                // was requested.
                await Task.Run(async () => await RunAutopilotForStoresAsync(selected, supplier).ConfigureAwait(false));

                if (!_stopRequested)
                    MessageBox.Show("Seçili Trendyol mağazalarında gönderim/tedavi turu tamamlandı.", "Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Cancellation counts as a user stop only when the stop flag is set. Any other
                // exception, including a cancellation without the flag, is logged with details and
                // shown in an error box.
                if (ex is OperationCanceledException && _stopRequested)
                {
                    AppendLog("İşlem kullanıcı tarafından durduruldu.");
                }
                else
                {
                    AppendExceptionLog("SEÇİLİ MAĞAZALAR ANA ÇALIŞMA", ex);
                    AppendLog("Seçili mağaza gönderim hatası: " + ex.Message);
                    MessageBox.Show("Hata: " + ex.Message, PlatformName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (detailedRunStarted)
                    _isRunning = false;
                _stopRequested = false;
                SetRunningState(false);
            }
        }

        /// <summary>
        /// Builds the "storeId|supplier" key used for pending batches and per-key semaphores, with
        /// null parts becoming empty; store "123" and supplier "ABC" give "123|ABC".
        /// </summary>
        private static string GetTrendyolProductBatchKey(TrendyolStoreInfo store, string supplier)
        {
            return (store?.MagazaId ?? string.Empty) + "|" + (supplier ?? string.Empty);
        }

        /// <summary>
        /// Clears the pending groups and the tracked task list under the shared lock. Tasks already
        /// running keep running, and the per-key semaphores in _trendyolStoreBatchLocks are kept.
        /// </summary>
        private void ClearTrendyolProductBatches()
        {
            lock (_trendyolProductBatchLock)
            {
                _trendyolPendingProductBatches.Clear();
                _trendyolOutstandingBatchTasks.Clear();
            }
        }

        /// <summary>
        /// Lazily creates one single-slot semaphore per key under the shared lock, so every caller
        /// with the same key gets the same instance; entries are not removed here.
        /// </summary>
        private SemaphoreSlim GetTrendyolStoreBatchLock(string key)
        {
            lock (_trendyolProductBatchLock)
            {
                if (!_trendyolStoreBatchLocks.TryGetValue(key, out SemaphoreSlim gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    _trendyolStoreBatchLocks[key] = gate;
                }
                return gate;
            }
        }

        /// <summary>
        /// Adds the product to each store's pending group for this supplier. When a group reaches
        /// ten products, it is replaced by an empty one and sent. A null store entry ends the loop,
        /// so stores after it are not queued.
        /// </summary>
        private void QueueMatchedProductToTrendyolStores(List<TrendyolStoreInfo> stores, string supplier, ProductRecord product)
        {
            if (stores == null || product == null || _stopRequested)
                return;

            foreach (TrendyolStoreInfo store in stores)
            {
                if (store == null)
                    break;
                if (_stopRequested)
                    return;

                string batchKey = GetTrendyolProductBatchKey(store, supplier);
                TrendyolPendingProductBatch batch = null;
                int currentCount;

                lock (_trendyolProductBatchLock)
                {
                    if (!_trendyolPendingProductBatches.TryGetValue(batchKey, out batch))
                    {
                        batch = new TrendyolPendingProductBatch
                        {
                            Store = store,
                            Supplier = supplier
                        };
                        _trendyolPendingProductBatches[batchKey] = batch;
                    }

                    // Products are de-duplicated by UrunKodu ignoring case. Re-queuing a code
                    // already in the group leaves the count unchanged; nine products plus a
                    // duplicate stay at nine and nothing is sent.
                    if (!batch.Products.Any(x => string.Equals(x.UrunKodu, product.UrunKodu, StringComparison.OrdinalIgnoreCase)))
                        batch.Products.Add(product);

                    currentCount = batch.Products.Count;

                    // The full group is swapped out inside the lock, so no other thread can add to
                    // it after this point. batch stays non-null only in this branch, which lets
                    // the send start after the lock is released.
                    if (currentCount >= 10)
                    {
                        TrendyolPendingProductBatch full = batch;
                        _trendyolPendingProductBatches[batchKey] = new TrendyolPendingProductBatch
                        {
                            Store = store,
                            Supplier = supplier
                        };
                        batch = full;
                    }
                    else
                    {
                        batch = null;
                    }
                }

                // The logged count is read inside the lock and includes duplicates that were not
                // added, so the same number can appear twice.
                AppendLog("[10'LU HAVUZ] " + store.MagazaAdi + " / " + product.UrunKodu + " / " + currentCount.ToString() + "/" + 10.ToString());

                if (batch != null)
                    StartTrendyolProductBatch(batch);
            }
        }

        /// <summary>
        /// Empty groups or groups without a store are ignored. The send runs on the thread pool
        /// inside a product log scope, and its task is recorded so that a flush can await it.
        /// </summary>
        private void StartTrendyolProductBatch(TrendyolPendingProductBatch batch)
        {
            if (batch == null || batch.Store == null || batch.Products.Count == 0)
                return;

            Task task = Task.Run(async () =>
            {
                using (BeginProductLogScope(null))
                {
                    await SendTrendyolProductBatchAsync(batch).ConfigureAwait(false);
                }
            });

            lock (_trendyolProductBatchLock)
            {
                // Completed or null tasks are pruned on each start, so the list holds only sends
                // still in flight plus the new one.
                _trendyolOutstandingBatchTasks.RemoveAll(x => x == null || x.IsCompleted);
                _trendyolOutstandingBatchTasks.Add(task);
            }
        }

        /// <summary>
        /// Starts every non-empty pending group, including groups smaller than ten, then awaits the
        /// tasks outstanding at that moment. Clearing the dictionary also drops empty groups, and
        /// sends started after the task snapshot below are not awaited here.
        /// </summary>
        private async Task FlushAllTrendyolProductBatchesAsync()
        {
            List<TrendyolPendingProductBatch> batches;
            Task[] tasks;

            lock (_trendyolProductBatchLock)
            {
                batches = _trendyolPendingProductBatches.Values
                    .Where(x => x != null && x.Products.Count > 0)
                    .ToList();
                _trendyolPendingProductBatches.Clear();
            }

            foreach (TrendyolPendingProductBatch batch in batches)
                StartTrendyolProductBatch(batch);

            lock (_trendyolProductBatchLock)
            {
                tasks = _trendyolOutstandingBatchTasks.ToArray();
            }

            if (tasks.Length > 0)
                await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one pooled group. It first waits on the per-key semaphore, so one store/supplier
        /// pair never has two sends at once, and then on the shared send gate.
        /// </summary>
        private async Task SendTrendyolProductBatchAsync(TrendyolPendingProductBatch batch)
        {
            string batchKey = GetTrendyolProductBatchKey(batch.Store, batch.Supplier);
            SemaphoreSlim storeGate = GetTrendyolStoreBatchLock(batchKey);

            await storeGate.WaitAsync().ConfigureAwait(false);
            await _trendyolBatchSendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Stop is checked only after both semaphores are held; returning here still
                // reaches the finally that releases them.
                if (_stopRequested)
                    return;

                // One snapshot is shared by all rounds, so each rebuild sees what the previous
                // send recorded.
                StoreProductSnapshot snapshot = new StoreProductSnapshot();
                // Duplicate product codes are removed again, keeping the first record for each
                // code ignoring case.
                List<ProductRecord> products = batch.Products
                    .Where(x => x != null)
                    .GroupBy(x => x.UrunKodu, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToList();

                foreach (ProductRecord product in products)
                    AppendProductTechnicalLog(product, "[TRENDYOL MAĞAZA PAKETİ BAŞLADI] mağaza=" + TruncateDetailedLogText(batch.Store.MagazaAdi, SourceCategoryEvidenceDescriptionLength) +
                        " | mağaza_id=" + TruncateDetailedLogText(batch.Store.MagazaId, 200) + " | paket_ürün_sayısı=" + products.Count.ToString());
                AppendLog("[10'LU GÖNDERİM] " + batch.Store.MagazaAdi + " / " + products.Count.ToString() + " ürün mağaza listesi taranmadan doğrudan CREATE hazırlanıyor.");

                // İlk turda uygun CREATE gönderilir; reddedilen kayıtlar aynı mağaza akışında
                // en fazla üç tura kadar yeniden üretilir.
                for (int round = 1; round <= 3 && !_stopRequested; round++)
                {
                    // Builds without reloading store products. The store-wide path uses
                    // loadStoreStateFromLocalDb: true instead.
                    List<PendingSendItem> packageItems = await BuildPendingItemsForProductsStoreAsync(batch.Store, batch.Supplier, snapshot, products, loadStoreStateFromLocalDb: false).ConfigureAwait(false);
                    // An empty build ends the rounds, whether in the first round or after earlier
                    // rounds have sent every eligible row.
                    if (packageItems.Count == 0)
                    {
                        AppendLog("[10'LU HAVUZ] " + batch.Store.MagazaAdi + " / " + products.Count.ToString() + " üründen gönderilecek uygun satır yok.");
                        break;
                    }

                    AppendLog("[10'LU GÖNDERİM] " + batch.Store.MagazaAdi + " / " + products.Count.ToString() + " ürün / " + packageItems.Count.ToString() + " SKU / tur " + round.ToString());
                    bool safeToContinue = await SendPendingItemsAsync(batch.Store, batch.Supplier, packageItems, snapshot).ConfigureAwait(false);
                    // A false result from SendPendingItemsAsync stops further rounds for this
                    // group. Otherwise the loop rebuilds, for at most three rounds in total.
                    if (!safeToContinue)
                        break;

                    AppendLog("[10'LU TEDAVİ] " + batch.Store.MagazaAdi + " reddedilen uygun satırlar yeniden hazırlanıyor.");
                }
            }
            catch (Exception ex)
            {
                AppendExceptionLog("10'LU TRENDYOL GÖNDERİMİ / " + batch.Store.MagazaAdi, ex);
                AppendLog("[10'LU GÖNDERİM HATA] " + batch.Store.MagazaAdi + " / " + ex.Message);
                // Error details are written to each non-null product in the original group, not
                // only to the de-duplicated list.
                foreach (ProductRecord product in batch.Products.Where(x => x != null))
                    AppendProductTechnicalLog(product, "[TRENDYOL MAĞAZA PAKETİ HATA] mağaza=" + TruncateDetailedLogText(batch.Store.MagazaAdi, SourceCategoryEvidenceDescriptionLength) +
                        " | " + BuildDiagnosticExceptionText(ex));
            }
            finally
            {
                storeGate.Release();
                _trendyolBatchSendGate.Release();
            }
        }
        /// <summary>
        /// Stores are handled one at a time. The pause gate is awaited before each store, and a
        /// stop ends the loop. A store's exception is logged and the loop moves on to the next
        /// store.
        /// </summary>
        private async Task RunAutopilotForStoresAsync(List<TrendyolStoreInfo> stores, string supplier)
        {
            if (stores == null || stores.Count == 0) return;

            int index = 0;
            foreach (TrendyolStoreInfo store in stores)
            {
                await DuraklatmaKapisiAsync();
                if (_stopRequested) break;
                index++;
                AppendLog("[MAĞAZA SIRA] " + index.ToString() + "/" + stores.Count.ToString() + ": " + store.MagazaAdi);
                try
                {
                    await RunStoreAutopilotAsync(store, supplier);
                }
                catch (Exception ex)
                {
                    AppendExceptionLog("MAĞAZA OTOPİLOTU / " + store.MagazaAdi, ex);
                    AppendLog("[MAĞAZA HATA] " + store.MagazaAdi + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// For one store: sync its marketplace products into SQLite, promote approved treatment
        /// versions, then load the supplier's mapped codes. Those codes are processed in chunks of
        /// SelectedStoreProductProcessBatchSize, each chunk getting up to three build/send rounds.
        /// </summary>
        private async Task RunStoreAutopilotAsync(TrendyolStoreInfo store, string supplier)
        {
            if (_stopRequested) return;
            AppendLog("[MAĞAZA] " + store.MagazaAdi + " Trendyol ürün durumları düşük-RAM modunda SQLite'a senkronize ediliyor.");
            await SyncTrendyolStoreProductsToDbLowMemoryAsync(store);
            if (_stopRequested) return;

            await TryPromoteApprovedTreatmentVersionsAsync(store, supplier, snapshot: null);

            List<string> productCodes = await LoadMappedProductCodesAsync(supplier);
            int offset = 0;
            while (offset < productCodes.Count && !_stopRequested)
            {
                // With 250 codes and a chunk size of 100, offsets 0, 100 and 200 give chunks
                // logged as products 1-100, 101-200 and 201-250.
                List<string> codeBatch = productCodes
                    .Skip(offset)
                    .Take(SelectedStoreProductProcessBatchSize)
                    .ToList();
                List<ProductRecord> products = new List<ProductRecord>(codeBatch.Count);
                foreach (string productCode in codeBatch)
                {
                    await DuraklatmaKapisiAsync();
                    if (_stopRequested) break;
                    // Codes without a product record are skipped, so a chunk may send fewer
                    // products than codes; the pause gate is honoured before each lookup.
                    ProductRecord pr = await GetProductRecordAsync(supplier, productCode);
                    if (pr != null) products.Add(pr);
                }

                if (products.Count > 0)
                {
                    // A fresh snapshot for each chunk, shared across that chunk's rounds only.
                    StoreProductSnapshot workingSnapshot = new StoreProductSnapshot();
                    for (int round = 1; round <= 3 && !_stopRequested; round++)
                    {
                        // Unlike the pooled path, this build loads the store's state from the
                        // local SQLite copy synced at the start of the method.
                        List<PendingSendItem> pending = await BuildPendingItemsForProductsStoreAsync(store, supplier, workingSnapshot, products, loadStoreStateFromLocalDb: true);
                        if (pending.Count == 0) break;
                        AppendLog("[MAĞAZA] " + store.MagazaAdi + " / ürün " + (offset + 1).ToString() + "-" + Math.Min(offset + codeBatch.Count, productCodes.Count).ToString() + " / tur " + round.ToString() + ": " + pending.Count.ToString() + " satır hazırlanmış.");
                        if (!await SendPendingItemsAsync(store, supplier, pending, workingSnapshot))
                            break;
                    }
                }

                // The offset advances by the full chunk size even when a stop cut the chunk short;
                // the loop condition then ends the walk.
                offset += SelectedStoreProductProcessBatchSize;
            }
            if (!_stopRequested)
                AppendLog("[MAĞAZA] " + store.MagazaAdi + " düşük-RAM gönderim/tedavi turu tamamlandı.");
        }

        /// <summary>
        /// Returns the distinct mapped product codes for the supplier, ordered by code, with each
        /// value passed through SafeString. An unknown supplier gives an empty list.
        /// </summary>
        private async Task<List<string>> LoadMappedProductCodesAsync(string supplier)
        {
            List<string> result = new List<string>();
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT DISTINCT urun_kodu
FROM trendyol_urun_eslestirme
WHERE tedarikci=@t
ORDER BY urun_kodu;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                            result.Add(SafeString(rdr[0]));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds a synced store product whose barcode or stock code equals the trimmed input. The
        /// ORDER BY prefers a barcode match over a stock-code match. Returns null for blank input,
        /// a null connection or no row.
        /// </summary>
        private async Task<MarketplaceProductState> GetStoredMarketplaceProductStateAsync(SQLiteConnection conn, string storeId, string barcodeOrStockCode)
        {
            if (conn == null || string.IsNullOrWhiteSpace(barcodeOrStockCode)) return null;
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT barkod,stock_code,product_main_id,content_id,status,on_sale,brand_id,category_id,reject_info
FROM trendyol_magaza_urunleri
WHERE magaza_id=@m AND (barkod=@b OR stock_code=@b)
ORDER BY CASE WHEN barkod=@b THEN 0 ELSE 1 END
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeId ?? string.Empty);
                cmd.Parameters.AddWithValue("@b", barcodeOrStockCode.Trim());
                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (!await rdr.ReadAsync()) return null;
                    // Brand or category values that do not parse as numbers become 0.
                    long.TryParse(SafeString(rdr["brand_id"]), out long brandId);
                    long.TryParse(SafeString(rdr["category_id"]), out long categoryId);
                    return new MarketplaceProductState
                    {
                        Barcode = SafeString(rdr["barkod"]),
                        StockCode = SafeString(rdr["stock_code"]),
                        ProductMainId = SafeString(rdr["product_main_id"]),
                        ContentId = SafeString(rdr["content_id"]),
                        Status = SafeString(rdr["status"]),
                        OnSale = SafeString(rdr["on_sale"]) == "1",
                        BrandId = brandId,
                        CategoryId = categoryId,
                        RejectInfo = SafeString(rdr["reject_info"])
                    };
                }
            }
        }

        /// <summary>
        /// Formats a store as "[name, id]" with null parts empty; name "A" and id "5" give "[A,
        /// 5]". The store itself must not be null.
        /// </summary>
        private static string FormatStoreForDb(TrendyolStoreInfo store)
        {
            return "[" + (store.MagazaAdi ?? string.Empty) + ", " + (store.MagazaId ?? string.Empty) + "]";
        }

        private async Task<long> UrunMarkaSecimiAsync(string supplier, string productCode)
        {
            Dictionary<string, long> onbellek;
            lock (_urunMarkaKilidi)
                onbellek = (DateTime.Now - _urunMarkaOkunma).TotalSeconds < 60 ? _urunMarkaOnbellek : null;

            // After expiry, concurrent callers may each reload the table; the last one to finish
            // replaces the shared copy.
            if (onbellek == null)
            {
                onbellek = new Dictionary<string, long>(StringComparer.Ordinal);
                try
                {
                    using (SQLiteConnection conn = OpenTargetConnection())
                    {
                        await conn.OpenAsync();
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT tedarikci, urun_kodu, brand_id FROM trendyol_urun_marka_secimi WHERE brand_id>0;", conn))
                        using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                                onbellek[SafeString(rdr[0]) + "\u0001" + SafeString(rdr[1])] = Convert.ToInt64(rdr[2]);
                        }
                    }
                }
                catch { }

                lock (_urunMarkaKilidi)
                {
                    _urunMarkaOnbellek = onbellek;
                    _urunMarkaOkunma = DateTime.Now;
                }
            }

            return onbellek.TryGetValue((supplier ?? string.Empty) + "\u0001" + (productCode ?? string.Empty), out long brandId)
                ? brandId
                : 0;
        }
        /// <summary>
        /// Returns the manually mapped Trendyol brand id for the store, supplier and source brand.
        /// A missing row or a non-numeric value gives 0.
        /// </summary>
        private async Task<long> GetManualBrandIdAsync(SQLiteConnection conn, string storeDisplay, string supplier, string sourceBrand)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT pazaryeri_marka_id
FROM marka_eslestirme
WHERE platform='Trendyol'
  AND magaza=@m
  AND tedarikci=@t
  AND sizin_markaniz=@b
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeDisplay);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@b", sourceBrand ?? string.Empty);
                string val = SafeString(await cmd.ExecuteScalarAsync());
                return long.TryParse(val, out long id) ? id : 0;
            }
        }

        /// <summary>
        /// Reads the critical stock value for the store and supplier. A missing row or unparsable
        /// text gives 0, and negative values are clamped, so -5 becomes 0.
        /// </summary>
        private async Task<int> GetCriticalStockAsync(SQLiteConnection conn, string storeDisplay, string supplier)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeDisplay);
                cmd.Parameters.AddWithValue("@t", supplier);
                string val = SafeString(await cmd.ExecuteScalarAsync());
                return int.TryParse(val, out int x) ? Math.Max(0, x) : 0;
            }
        }

        /// <summary>
        /// Returns null when no code-change settings row exists for the store and supplier.
        /// Otherwise all four settings are returned as raw strings for the caller to interpret.
        /// </summary>
        private async Task<KodDegistirAyar> GetCodeSettingsAsync(SQLiteConnection conn, string storeDisplay, string supplier)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT on_kod,arka_kod,rastgele_barkod_tipi,varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeDisplay);
                cmd.Parameters.AddWithValue("@t", supplier);
                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (!await rdr.ReadAsync()) return null;
                    return new KodDegistirAyar
                    {
                        OnKod = SafeString(rdr["on_kod"]),
                        ArkaKod = SafeString(rdr["arka_kod"]),
                        RastgeleBarkodTipi = SafeString(rdr["rastgele_barkod_tipi"]),
                        VaryantBarkodDegistir = SafeString(rdr["varyant_barkod_degistir"])
                    };
                }
            }
        }

        /// <summary>
        /// Looks up the replacement product code stored for this store, supplier and source code,
        /// returning it trimmed of surrounding whitespace.
        /// </summary>
        private async Task<string> GetReplacementCodeAsync(SQLiteConnection conn, string storeDisplay, string supplier, string sourceCode)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t AND urun_kodu=@u
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", storeDisplay);
                cmd.Parameters.AddWithValue("@t", supplier);
                cmd.Parameters.AddWithValue("@u", sourceCode ?? string.Empty);
                string val = SafeString(await cmd.ExecuteScalarAsync());
                return val.Trim();
            }
        }
    }
}
