/*
 * Sends the matched products of one supplier to the checked N11 stores, keeps a local SQLite copy
 * of each store's live N11 listing, and polls N11 for the result of a product task. The send
 * method first clears old pending tasks and drops stores that do not list the supplier. On a
 * background thread it reads the supplier's distinct product codes and runs the catalog-rejection
 * scan and heal. It then handles one store at a time: it syncs the store's listing, makes sure
 * each product has a usable match version, builds SKUs, skips products already live, sends the
 * rest in batches of 100 and then processes the pending tasks. CheckProductInLocalDbAsync relies
 * on the table that SyncN11StoreProductsToDbAsync rebuilds, so the sync has to run first for each
 * store. The shared flags _stopRequested and _isRunning and the _targetDbPath and _n11DbPath files
 * tie the methods together.
 */
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection.Emit;
using System.Security.Policy;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.PerformanceData;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using static Newtonsoft.Json.Linq.JProperty;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

using OfficeOpenXml;
using OfficeOpenXml.Style;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Checks the selection on the UI thread, then runs every DB read, network call and
        /// per-store loop inside one awaited Task.Run. The send button is disabled for the run and
        /// re-enabled in the outer finally, whether the run succeeds or throws.
        /// </summary>
        private async Task SeciliMagazalaraGonderCekirdekAsync()
        {
            // Satış fiyat filtresi için cache'i temizle.
            SatisFiltreCacheTemizle();

            // The log box and grid are wiped only when no run is flagged as active. BeginInvoke
            // moves the clear onto the UI thread when this runs from a worker thread.
            if (!_isRunning)
            {
                if (richTextBox1.InvokeRequired)
                {
                    richTextBox1.BeginInvoke(new Action(() => { richTextBox1.Clear(); grdLog.Rows.Clear(); }));
                }
                else
                {
                    richTextBox1.Clear();
                    grdLog.Rows.Clear();
                }
            }
            // The pending-task table has to exist before it can be cleared. A failure while
            // clearing is only logged and does not stop the run.
            EnsurePendingTasksTable();
            try
            {
                await ClearPendingTasksTableAsync();
                AppendLog("[SİSTEM] Bekleyen eski N11 taskları (görevleri) temizlendi.");
            }
            catch (Exception exClear)
            {
                AppendLog("[UYARI] Eski tasklar temizlenirken hata oluştu: " + exClear.Message);
            }

            // Only checked entries that are N11StoreInfo objects are collected. Any other item
            // type in the list is ignored without a message.
            List<N11StoreInfo> selectedStores = new List<N11StoreInfo>();
            foreach (var item in checkedListBoxMagazalar.CheckedItems)
            {
                if (item is N11StoreInfo store) selectedStores.Add(store);
            }

            if (selectedStores.Count == 0)
            {
                MessageBox.Show("Lütfen mağaza seçiniz.");
                return;
            }

            string selectedSupplier = GetSelectedSupplierSafe();
            if (string.IsNullOrWhiteSpace(selectedSupplier))
            {
                MessageBox.Show("Lütfen tedarikçi seçiniz.");
                return;
            }

            // TEDARİKÇİ–MAĞAZA İLİŞKİSİ KONTROLÜ:
            // İşaretlenen bir mağaza bu tedarikçiyi çalışılacak tedarikçiler listesinde taşımıyorsa o mağaza atlanır.
            foreach (var store in selectedStores.ToList())
            {
                // The loop walks a ToList snapshot, so stores can be removed from selectedStores
                // inside it without breaking the enumeration.
                if (!await TedarikciMagazayaEkliMiAsync(store, selectedSupplier))
                {
                    selectedStores.Remove(store);
                    AppendLog("[TEDARİKÇİ EKLİ DEĞİL] " + store.MagazaAdi + ": '" + selectedSupplier + "' bu mağazanın çalışılacak tedarikçileri arasında yok; bu mağazaya gönderim yapılmayacak.");
                }
            }
            // If the supplier check removed every store, the method stops here with a warning,
            // before any database or network work.
            if (selectedStores.Count == 0)
            {
                MessageBox.Show("'" + selectedSupplier + "' tedarikçisi işaretlediğiniz mağazaların hiçbirinde çalışılacak tedarikçiler arasında değil. Gönderim yapılmadı.",
                    "N11", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // While the button is disabled, a second click cannot start an overlapping run.
            btnSeciliMagazalaraGonder.Enabled = false;
            AppendLog($"[BAŞLADI] {selectedSupplier} için OTOPİLOT başlatılıyor...");

            try
            {
                // UI thread'ini asla bloklamamak için tüm yoğun hesaplama ve DB okuma işlemlerini arka plana at
                await Task.Run(async () =>
                {
                    // Tedarikçi parametre ile aranıyor
                    List<(string tedarikci, string urun_kodu)> rowDataList = new List<(string, string)>();
                    // DISTINCT collapses repeated (supplier, code) rows into one entry, so each
                    // product is handled once per store.
                    using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;"))
                    {
                        conn.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT DISTINCT tedarikci, urun_kodu FROM urun_bazli_kategori_eslestirme WHERE tedarikci = @t", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", selectedSupplier);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    rowDataList.Add((reader["tedarikci"].ToString(), reader["urun_kodu"].ToString()));
                                }
                            }
                        }
                    }

                    // Returning from the lambda ends Task.Run normally, so the completion message
                    // below is still shown after this warning.
                    if (rowDataList.Count == 0)
                    {
                        AppendLog("[UYARI] Eşleşmiş ürün bulunamadı.");
                        return;
                    }

                    // Aynı (kaynak+kod) için kilit haritası: bir mağaza için AI'ın ürettiği versiyon,
                    // diğer mağazalarda AI tekrar çağrılmadan kullanılsın.
                    var productHealLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

                    // The rejection scan and heal run once, before any store is processed, and
                    // only when no stop was requested.
                    if (!_stopRequested)
                    {
                        AppendLog("[OTOPİLOT-1.5] N11 Gecikmeli Katalog Redleri kontrol ediliyor (tur öncesi)...");
                        await ScanAndLogKatalogRejectionsAsync(selectedStores, selectedSupplier);
                        await HealKatalogRejectionsAsync();
                    }

                    var storeTasks = new List<Task>();
                    // This counter only feeds the progress log. It is incremented inside the
                    // message, so the first store is shown as 1/N.
                    int magazaSira = 0;

                    foreach (var store in selectedStores)
                    {
                        // The stop flag is checked before each store. A store that is already
                        // running checks the flag again in its own product loop.
                        if (_stopRequested) break;
        
                        // Mağaza hangi sırayla işleme alınıyor görelim
                        AppendLog($"[MAĞAZA SIRA] {++magazaSira}/{selectedStores.Count}: {store.MagazaAdi}");
        
                        // Each store's work is awaited before the loop moves on, so stores run one
                        // after another and the task harvest below follows that store's sends.
                        await Task.Run(async () =>
                        {
                            // The local listing is rebuilt before any product is checked, because
                            // CheckProductInLocalDbAsync reads that table to decide which products
                            // to skip.
                            if (_stopRequested) return;

                            // Mağaza başında N11'deki güncel ürün listesini yerele al.
                            await SyncN11StoreProductsToDbAsync(store);

                            AppendLog($"[OTOPİLOT-2] {store.MagazaAdi} için Akıllı Gönderim başlatıldı!");
            
                            // Seçili tedarikçinin eşleşmiş ürünlerini mağazaya paketler halinde gönder.
                            List<PbN11SkuItem> currentBatch = new List<PbN11SkuItem>();
                            // Batch numbers start at 1 and go up by one for every batch attempted,
                            // including failed ones.
                            int batchNo = 1;
                            // Counts products skipped because the store already lists them with a
                            // status other than a rejection.
                            int atlananUrunSayisi = 0;
                            // Set when a send throws UnauthorizedAccessException. It ends this
                            // store's product loop and stops the final batch from being sent.
                            bool magazaIptal = false;
                            foreach (var rowData in rowDataList)
                            {
                                if (_stopRequested || magazaIptal) break;

                                SetCurrentProductTextSafe($"{store.MagazaAdi} İşleniyor: {rowData.urun_kodu}");

                                try
                                {
                                    // tedarikçi + urun_kodu ile ürün datalarını getir
                                    var product = await GetProductRecordByCodeAsync(rowData.tedarikci, rowData.urun_kodu);
                                    // A product with no record is skipped without a log line.
                                    if (product != null)
                                    {
                                        // A null header means this store has no match version left
                                        // to try, so the red-count cap, the manual-check block and
                                        // regeneration follow. A non-null header goes straight to
                                        // building SKUs.
                                        var pbHeader = await GetPbMatchHeaderAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu).ConfigureAwait(false);
                                        if (pbHeader == null)
                                        {
                                            // Bu mağazada tavan sayıda red almış ürün artık denenmez.
                                            int onceRed = await GetMagazaRedSayisiAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu).ConfigureAwait(false);
                                            // The cap is inclusive: a product rejected 5 times in
                                            // this store is never tried again, while one rejected
                                            // 4 times still goes ahead.
                                            if (onceRed >= 5)
                                            {
                                                AppendLog($"[VAZGEÇİLDİ] {store.MagazaAdi} / '{product.UrunKodu}' {onceRed} kez red aldı (tavan 5). Bu ürün bu mağaza için artık denenmeyecek.");
                                                continue;
                                            }
                                            // Elle bakılması gereken bir engel varsa ürün bu tur atlanır.
                                            string tedaviEngeli = await N11TedaviEngeliAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu).ConfigureAwait(false);
                                            // Any non-null return counts as a blocker, and the
                                            // returned text is logged as the reason.
                                            if (tedaviEngeli != null)
                                            {
                                                AppendLog($"[ELLE BAKILACAK] {store.MagazaAdi} / '{product.UrunKodu}' {tedaviEngeli}");
                                                continue;
                                            }
                                            // Ürün başına kilit: aynı ürün için AI yalnız bir kez çağrılsın.
                                            string healKey = product.KaynakAdi + "\x1f" + product.UrunKodu;
                                            // The key joins the source name and the code with a
                                            // control character, so 'AB'+'C' and 'A'+'BC' give
                                            // different keys. The dictionary ignores case, so keys
                                            // that differ only in case share one semaphore.
                                            var productHealLock = productHealLocks.GetOrAdd(healKey, key => new SemaphoreSlim(1, 1));
                                            // Waits until no other holder of this product's lock
                                            // is inside the section, so only one caller at a time
                                            // can regenerate a version.
                                            await productHealLock.WaitAsync();
                                            try
                                            {
                                                // The header is read again after the lock is taken.
                                                // If another store produced a version while this one
                                                // was waiting, that version is reused and nothing is
                                                // regenerated.
                                                pbHeader = await GetPbMatchHeaderAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu).ConfigureAwait(false);
                                                if (pbHeader == null)
                                                {
                                                    AppendLog($"[DOKTOR] {store.MagazaAdi} için '{product.UrunKodu}' denenmemiş versiyon kalmadı. AI yeni bir versiyon üretecek!");
                                                    // Regenerates the match with forceRematch and
                                                    // without user interaction, then reads the header
                                                    // again to see whether a usable version now exists
                                                    // for this store.
                                                    await ProcessSingleProductAsync(_storeCache, product, forceRematch: true, interactive: false);
                                                    pbHeader = await GetPbMatchHeaderAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu).ConfigureAwait(false);
                                                    if (pbHeader == null)
                                                    {
                                                        AppendLog($"[DOKTOR-HATA] {store.MagazaAdi} / '{product.UrunKodu}' için yeni kullanılabilir versiyon oluşturulamadı. Ürün bu tur atlandı.");
                                                        // A continue inside the try still runs the finally,
                                                        // so the lock is released before the next product.
                                                        continue;
                                                    }
                                                    AppendLog($"[DOKTOR] {store.MagazaAdi} / '{product.UrunKodu}' artık V{pbHeader.Versiyon} ile denenecek.");
                                                }
                                                else
                                                {
                                                    AppendLog($"[VERSİYON-PAYLAŞIM] {store.MagazaAdi} / '{product.UrunKodu}' başka mağazanın oluşturduğu V{pbHeader.Versiyon} ile denenecek; AI tekrar çağrılmadı.");
                                                }
                                            }
                                            finally { productHealLock.Release(); }
                                        }

                                        // Eşleşmiş versiyondan N11 SKU listesi oluşturulur.
                                        List<PbN11SkuItem> skus = await BuildMatchedN11SkuListAsync(store, product);
                                        // A null or empty SKU list leaves nothing to send, and the
                                        // product is dropped for this store without a log line.
                                        if (skus != null && skus.Count > 0)
                                        {
                                            // Only the first SKU's main id and stock code are used
                                            // for the listing lookup. Null values become empty
                                            // strings.
                                            string mainId = skus[0].ProductMainId ?? "";
                                            string ad = skus[0].StockCode ?? "";
                                            
                                            // The lookup compares both values with stock_code in
                                            // the store's synced rows. The returned product id is
                                            // what the delete below uses.
                                            var (existsInDb, status, productId) = await CheckProductInLocalDbAsync(store.MagazaId, mainId, ad);
                                            
                                            if (existsInDb)
                                            {
                                                // Only CatalogRejected or Rejected listings, matched
                                                // case-insensitively, are deleted and sent again.
                                                // Any other status, including a blank one, counts as
                                                // already live and is skipped.
                                                if (!string.IsNullOrWhiteSpace(status) &&
                                                    (status.Equals("CatalogRejected", StringComparison.OrdinalIgnoreCase) || status.Equals("Rejected", StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    // Reddedilmiş eski ilan silinir ve ürün yeniden gönderime alınır.
                                                    AppendLog($"[TEMİZLİK] '{mainId}' daha önce N11'de reddedilmiş. Eski çöp ilan siliniyor...");
                                                    // The result of the delete is not checked. The
                                                    // product's SKUs are queued right after it.
                                                    await DeleteN11ProductSilentlyAsync(store.AppKey, store.AppSecret, productId);
                                                }
                                                else
                                                {
                                                    atlananUrunSayisi++;
                                                    continue;
                                                }
                                            }

                                            // All of a product's SKUs are added together, so the
                                            // list can briefly hold more than 100 before the loop
                                            // below cuts it down.
                                            currentBatch.AddRange(skus);

                                            // Sends slices of exactly 100. For example, with 230
                                            // queued, two batches of 100 go out and 30 wait for
                                            // more products or the final send.
                                            while (currentBatch.Count >= 100)
                                            {
                                                var batchToSend = currentBatch.Take(100).ToList();
                                                // The finally removes the slice and advances batchNo
                                                // whether the send worked or not, so a failed slice
                                                // is not retried. On an authorization error, break
                                                // leaves the while loop after the finally has run.
                                                try { await GonderimiYapAsync(batchToSend, store, batchNo, 600000, 1000); }
                                                catch (UnauthorizedAccessException) { magazaIptal = true; break; }
                                                catch (Exception exBatch) { AppendLog($"[AĞ-HATASI] Paket {batchNo} yüklenemedi ({exBatch.Message})."); }
                                                finally { currentBatch.RemoveRange(0, batchToSend.Count); batchNo++; }
                                            }
                                        }
                                    }
                                }
                                catch (Exception exInner) { AppendLog("[HATA] " + rowData.urun_kodu + ": " + exInner.Message); }
                            }

                            // Artakalan ürünler kalırsa son paket olarak gönderim
                            if (currentBatch.Count > 0 && !_stopRequested && !magazaIptal)
                            {
                                // Whatever is left, fewer than 100 items, goes out as one last
                                // batch with the next batch number. This is skipped if a stop was
                                // requested or the store was cancelled.
                                try { await GonderimiYapAsync(currentBatch, store, batchNo, 600000, 1000); }
                                catch (UnauthorizedAccessException) { magazaIptal = true; }
                                catch (Exception exBatch) { AppendLog("[HATA] Son paket yüklenemedi (" + exBatch.Message + ")."); }
                                // The list is cleared even when the last send failed.
                                currentBatch.Clear();
                            }

                            // The skipped-product count is reported only for a store that was not
                            // cancelled.
                            if (magazaIptal) { AppendLog($"[İPTAL] {store.MagazaAdi} yetki hatası (HTTP 401/403) sebebiyle listeden çıkartıldı!"); }
                            else { AppendLog($"[BİTTİ] {store.MagazaAdi} tamamlandı. Zaten N11'de aktif olduğu için atlanan ürün sayısı: {atlananUrunSayisi}"); }

                        });
                        // Mağazanın gönderimleri bitince N11 task sonuçları toplanır.
                        if (!_stopRequested)
                        {
                            // Each store's pending N11 tasks are processed, using the selected
                            // supplier, before the next store begins.
                            AppendLog($"[HASAT] {store.MagazaAdi} gönderimlerinin N11'de onaylanması bekleniyor...");
                            await ProcessPendingN11TasksAsync(600000, 1000, selectedSupplier);
                        }
                    } // END: for (each store)

                    // The semaphores are disposed only after the store loop ends, because any
                    // later store may still need a product's lock.
                    foreach (var productLock in productHealLocks.Values)
                        productLock.Dispose();
                    productHealLocks.Clear();

                    // Son hasat kontrolü (mağaza döngüsünün dışında):
                    if (!_stopRequested && storeTasks.Count == 0)
                    {
                        // The final harvest runs after the store loop, unless a stop was
                        // requested.
                        AppendLog("[OTOPİLOT-3] Kalan task'lar için son hasat kontrolü...");
                        await ProcessPendingN11TasksAsync(600000, 1000, selectedSupplier);
                    }
                });

                // Also reached after an early stop or when no products were found, because those
                // paths leave the lambda normally. The success box is shown in those cases too.
                SetCurrentProductTextSafe("Otopilot İşlemleri Tamamlandı.");
                MessageBox.Show("Mükemmel! Otopilot gönderim ve tedavi işlemleri başarıyla tamamlandı.", "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { btnSeciliMagazalaraGonder.Enabled = true; }
        }
        /// <summary>
        /// Looks in the synced table for a row of this store whose stock_code equals mainId or
        /// stockCode. Returns true with that row's status and N11 product id, or (false, "", "")
        /// when the file, the table or a matching row is missing.
        /// </summary>
        private async Task<(bool exists, string status, string productId)> CheckProductInLocalDbAsync(string magazaId, string mainId, string stockCode)
        {
            if (!System.IO.File.Exists(_n11DbPath))
                return (false, "", "");

            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                // The sqlite_master lookup lets the method return false instead of throwing when
                // no sync has created the table yet.
                var checkCmd = new System.Data.SQLite.SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='n11_magaza_urunleri';", conn);
                try
                {
                    var tableName = await checkCmd.ExecuteScalarAsync();
                    if (tableName == null)
                        return (false, "", "");
                }
                finally
                {
                    // The command variable is disposed here before it is reassigned to the lookup
                    // query below.
                    if (checkCmd != null) checkCmd.Dispose();
                }

                // Mağazada ana ürün kodu veya stok koduyla kayıtlı ürünü ara.
                checkCmd = new System.Data.SQLite.SQLiteCommand(@"
            SELECT status, n11_product_id 
            FROM n11_magaza_urunleri 
            WHERE magaza_id = @mid 
              AND (stock_code = @mainId OR stock_code = @sc) COLLATE NOCASE 
            LIMIT 1", conn);
                // If the two codes match different rows, LIMIT 1 returns only one of them, in no
                // guaranteed order.
                try
                {
                    checkCmd.Parameters.AddWithValue("@mid", magazaId);
                    // Null codes are passed as empty strings, so neither parameter is ever null.
                    checkCmd.Parameters.AddWithValue("@mainId", mainId ?? "");
                    checkCmd.Parameters.AddWithValue("@sc", stockCode ?? "");

                    using (var rdr = await checkCmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            // The ?. guards against a missing value, and a DBNull column value
                            // turns into an empty string through ToString.
                            string status = rdr["status"]?.ToString();
                            string productId = rdr["n11_product_id"]?.ToString();
                            return (true, status, productId);
                        }
                    }
                }
                finally
                {
                    if (checkCmd != null) checkCmd.Dispose();
                }
            }
            // Reached when the query returns no row for this store.
            return (false, "", "");
        }

        /// <summary>
        /// Replaces this store's rows in the local table with the live N11 listing. It creates the
        /// file and table when needed, deletes the store's old rows, then reads product-query 100
        /// items per page and writes each page in its own transaction.
        /// </summary>
        private async Task SyncN11StoreProductsToDbAsync(N11StoreInfo store)
        {
            AppendLog($"[SYNC] {store.MagazaAdi} için yerel hafıza sıfırlanıyor ve N11'den en güncel liste çekiliyor...");
            int page = 0;
            int totalSaved = 0;

            // The appkey and appsecret headers are set once on this client and sent with every
            // page request.
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("appkey", store.AppKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", store.AppSecret);

                if (!System.IO.File.Exists(_n11DbPath))
                    System.Data.SQLite.SQLiteConnection.CreateFile(_n11DbPath);

                // BusyTimeout=15000 makes writes wait for a lock held by another connection
                // instead of failing at once.
                using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync();
                    // With the primary key on (magaza_id, stock_code), the INSERT OR REPLACE below
                    // overwrites a repeated code within the same store instead of failing.
                    var createCmd = new System.Data.SQLite.SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS n11_magaza_urunleri (
                    magaza_id TEXT NOT NULL,
                    stock_code TEXT NOT NULL,
                    n11_product_id TEXT,
                    status TEXT,
                    guncelleme_tarihi TEXT,
                    PRIMARY KEY (magaza_id, stock_code)
                );", conn);
                    try
                    {
                        await createCmd.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        if (createCmd != null) createCmd.Dispose();
                    }

                    // Eski sahte ve hayalet ürünleri SQLite'tan tamamen sil (Sıfırdan Okumak İçin)
                    createCmd = new System.Data.SQLite.SQLiteCommand("DELETE FROM n11_magaza_urunleri WHERE magaza_id = @mid", conn);
                    // The store's rows are deleted before anything is fetched. If a page fails or
                    // a stop is requested, the table holds only the pages read up to that point.
                    try
                    {
                        createCmd.Parameters.AddWithValue("@mid", store.MagazaId);
                        await createCmd.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        if (createCmd != null) createCmd.Dispose();
                    }
                    
                    bool keepFetching = true;
                    while (keepFetching)
                    {
                        // The pause gate is awaited before each page, and the stop flag is checked
                        // after it.
                        await DuraklatmaKapisiAsync();
                        if (_stopRequested) break;

                        // Pages are zero-based and hold up to 100 products each.
                        string url = $"https://api.n11.com/ms/product-query?page={page}&size=100";
                        var response = await httpClient.GetAsync(url);

                        // A non-success status ends the sync and logs the page number. Rows from
                        // earlier pages stay in the table.
                        if (!response.IsSuccessStatusCode)
                        {
                            AppendLog($"[SYNC HATA] N11 listesi çekilemedi. Sayfa: {page}");
                            keepFetching = false;
                            break;
                        }

                        string jsonResponse = await response.Content.ReadAsStringAsync();
                        JObject data = JObject.Parse(jsonResponse);
                        var content = data["content"] as JArray;

                        // A missing or empty content array also ends paging.
                        if (content == null || content.Count == 0)
                        {
                            keepFetching = false;
                            break;
                        }

                        // Each page is written in one transaction, so its inserts are committed
                        // together.
                        using (var tx = conn.BeginTransaction())
                        {
                            createCmd = new System.Data.SQLite.SQLiteCommand(@"
                        INSERT OR REPLACE INTO n11_magaza_urunleri (magaza_id, stock_code, n11_product_id, status, guncelleme_tarihi)
                        VALUES (@mid, @sc, @nid, @st, datetime('now','localtime'))", conn, tx);
                            try
                            {
                                foreach (var item in content)
                                {
                                    // N11 bazen ürünün orijinal SKU'sunu (productSellerCode) bazen de (stockCode) olarak döndürür
                                    string sCode = item["productSellerCode"]?.ToString() ?? item["stockCode"]?.ToString();
                                    // The seller code is preferred over stockCode, and id over
                                    // n11ProductId. Items with neither code are not stored and not
                                    // counted.
                                    string nid = item["id"]?.ToString() ?? item["n11ProductId"]?.ToString();
                                    string status = item["status"]?.ToString();

                                    if (!string.IsNullOrWhiteSpace(sCode))
                                    {
                                        // The same command is reused for every item, so its
                                        // parameters are cleared and added again each time.
                                        createCmd.Parameters.Clear();
                                        createCmd.Parameters.AddWithValue("@mid", store.MagazaId);
                                        createCmd.Parameters.AddWithValue("@sc", sCode);
                                        createCmd.Parameters.AddWithValue("@nid", nid ?? "");
                                        createCmd.Parameters.AddWithValue("@st", status ?? "");
                                        await createCmd.ExecuteNonQueryAsync();
                                        totalSaved++;
                                    }
                                }
                            }
                            finally
                            {
                                if (createCmd != null) createCmd.Dispose();
                            }
                            tx.Commit();
                        }

                        // Paging stops when 'last' is missing or true. For example, if page 2
                        // comes back marked last, pages 0, 1 and 2 are stored and the loop ends.
                        if (data["last"] == null || data["last"].Value<bool>()) break;
                        page++;
                        // Progress is logged every fifth page. After pages 0 to 4 are saved, page
                        // becomes 5 and the running total is logged.
                        if (page % 5 == 0) AppendLog($"[SYNC] {totalSaved} ürün yerel DB'ye güncellendi...");
                    }
                }
            }
            // The total counts every row written, including rows that replaced an earlier
            // duplicate code.
            AppendLog($"[SYNC TAMAM] {store.MagazaAdi} mağazasının GÜNCEL {totalSaved} ürünü hafızaya alındı!");
        }

        /// <summary>
        /// N11'in asenkron Task API'sine (task-details/page-query) istek atıp sonucu belirli süre kontrol eden fonksiyon.
        /// </summary>
        private async Task<(PbN11TaskProcessResult result, List<N11ItemError> itemErrors)> WaitForPbN11TaskResultAsync(long taskId, string appKey, string appSecret)
        {
            // Polls up to 18 times with a 10-second delay between attempts. It returns early on a
            // rate limit or a terminal status and otherwise reports the task as not completed.
            var result = new PbN11TaskProcessResult();
            var itemErrors = new List<N11ItemError>();

            // N11'in Task sorgulama POST endpointi (payload ile JSON POST gövdesi gerektirir)
            string endpointUrl = "https://api.n11.com/ms/product/task-details/page-query";

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                // The request asks for page 0 with up to 1000 SKU results, so a task with more
                // SKUs reports only its first 1000.
                var requestPayload = new
                {
                    id = taskId,
                    pageable = new { pageNumber = 0, pageSize = 1000 }
                };

                string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(requestPayload);

                // Maksimum 18 kez (10er saniye) kontrol edilecek.
                for (int attempt = 0; attempt < 18; attempt++)
                {
                    // Any exception during an attempt, from the network or from parsing, is
                    // swallowed, and the loop waits and tries again.
                    try
                    {
                        using (var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json"))
                        {
                            // PostAsync kullanıldı — GetAsync ile body gönderilemez, JSON payload POST ile geçirilir.
                            var response = await httpClient.PostAsync(endpointUrl, content);
                            string responseJson = await response.Content.ReadAsStringAsync();

                            // A 429 status, or a failed response whose error text matches a limit
                            // message or contains TASK_ERR_010, ends polling at once with
                            // IsRateLimitExceeded set.
                            bool isRateLimit = (response.StatusCode == (HttpStatusCode)429);
                            if (!isRateLimit && !response.IsSuccessStatusCode)
                            {
                                try
                                {
                                    // If the error body cannot be parsed, the empty catch ignores
                                    // it, and the response is treated as a plain failure that will
                                    // be retried.
                                    JObject errData = JObject.Parse(responseJson);
                                    string errMsg =
                                        errData["errorMessage"]?.ToString() ??
                                        errData["message"]?.ToString() ??
                                        "";

                                    if (errMsg.Contains("LimitExceeded") ||
                                        errMsg.Contains("Çok fazla istek") ||
                                        errMsg.Contains("Saatlik talep limitiniz dolmuştur") ||
                                        responseJson.Contains("TASK_ERR_010"))
                                    {
                                        isRateLimit = true;
                                    }
                                }
                                catch { }
                            }

                            if (isRateLimit)
                            {
                                result.IsRateLimitExceeded = true;
                                result.ErrorText = "N11 API Limiti.";
                                return (result, itemErrors);
                            }

                            // A successful response whose status is not terminal falls through to
                            // the delay and the next attempt.
                            if (response.IsSuccessStatusCode)
                            {
                                JObject data = JObject.Parse(responseJson);

                                // N11 Item statüsünü kontrol et (PROCESSED, SUCCESS, COMPLETED, DONE, REJECT, FAILED)
                                string itemStatus = data["status"]?.ToString()?.ToUpperInvariant() ?? "";
                                // Any one of these seven status values, compared after
                                // upper-casing, ends polling and marks the task completed.
                                if (itemStatus == "PROCESSED" || itemStatus == "SUCCESS" || itemStatus == "COMPLETED" || itemStatus == "DONE" || itemStatus == "REJECT" || itemStatus == "FAILED" || itemStatus == "FAIL")
                                {
                                    result.IsCompleted = true;
                                    result.ItemStatus = itemStatus;

                                    // Alt SKU hataları burada toplanır
                                    bool containsReject = false;
                                    try
                                    {
                                        // A SKU with a status other than SUCCESS, PROCESSED or
                                        // DONE counts as failed. Its own reasons and those of the
                                        // nested sku object are joined with ' | '.
                                        var skuContent = data["skus"]?["content"] as JArray;
                                        if (skuContent != null)
                                        {
                                            foreach (var sku in skuContent)
                                            {
                                                string skuStatus = sku["status"]?.ToString()?.ToUpperInvariant() ?? "";
                                                if (skuStatus != "SUCCESS" && skuStatus != "PROCESSED" && skuStatus != "DONE")
                                                {
                                                    containsReject = true;
                                                    string stock = sku["itemCode"]?.ToString();
                                                    var reasonList = new List<string>();
                                                    
                                                    // 1. Alt SKU reason'ları
                                                    var skuReasons = sku["reasons"] as JArray;
                                                    if (skuReasons != null)
                                                    {
                                                        foreach (var r in skuReasons)
                                                            reasonList.Add(r.ToString());
                                                    }
                                                    
                                                    // 2. Asıl ürün SKU reason'ları
                                                    var baseReasons = sku["sku"]?["reasons"] as JArray;
                                                    if (baseReasons != null)
                                                    {
                                                        foreach (var r in baseReasons)
                                                            reasonList.Add(r.ToString());
                                                    }
                                                    
                                                    string fullReason = string.Join(" | ", reasonList);
                                                    string lowerReason = fullReason.ToLowerInvariant();
                                                    
                                                    // Categories are tested in order: forbidden word,
                                                    // then density, then catalog rejection. Only the
                                                    // first category that matches is flagged.
                                                    var err = new N11ItemError
                                                    {
                                                        StockCode = stock ?? "",
                                                        RawErrorMessage = fullReason
                                                    };

                                                    // Hata cinsi orijinal Türkçe mesajından belirlenir
                                                    if (lowerReason.Contains("yasaklı") || lowerReason.Contains("yasakli") || lowerReason.Contains("kelimeler :"))
                                                    {
                                                        err.IsYasakliKelime = true;
                                                        // Yakalanan kelime metinden ayıklanır (örn: "Kelimeler : antistress" -> "antistress")
                                                        var wordMatch = System.Text.RegularExpressions.Regex.Match(fullReason, @"(?:kelimeler\s*:|yasakl[ıi]\s+kelime[^\w]*)\s*([a-zA-ZçğıöşüÇĞİÖŞÜ]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                        if (wordMatch.Success && wordMatch.Groups.Count > 1)
                                                            err.YakalananKelime = wordMatch.Groups[1].Value.Trim();
                                                    }
                                                    else if (lowerReason.Contains("yoğunluk") || lowerReason.Contains("yogunluk"))
                                                    {
                                                        err.IsYogunluk = true;
                                                    }
                                                    else if (lowerReason.Contains("catalogrejected") || lowerReason.Contains("katalogdan reddedilen") || lowerReason.Contains("cannot update product"))
                                                    {
                                                        err.IsCatalogRejected = true;
                                                    }

                                                    // An error without an item code is dropped here, but
                                                    // it has already set containsReject and so still
                                                    // marks the task unsuccessful.
                                                    if (!string.IsNullOrWhiteSpace(err.StockCode))
                                                    {
                                                        itemErrors.Add(err);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }

                                    // For example, PROCESSED with one failed SKU gives IsCompleted
                                    // true and IsSuccessful false. REJECT with no failed SKUs is
                                    // also unsuccessful.
                                    result.IsSuccessful = !containsReject && (itemStatus != "REJECT" && itemStatus != "FAILED" && itemStatus != "FAIL");
                                    return (result, itemErrors);
                                }
                            }
                        }
                    }
                    catch 
                    {
                    }

                    // 10 saniye bekleme
                    await Task.Delay(10000);
                }
            }

            // Reached when all 18 attempts end without a terminal status or a rate limit.
            result.IsCompleted = false;
            result.ErrorText = "N11 Task durumu 10 dakika içinde 'Tamamlandı' konumuna geçmedi.";
            return (result, itemErrors);
        }

        private List<string> ConvertToHttps(List<string> images)
        {
            List<string> output = new List<string>();
            if (images == null) return output;
            foreach (string img in images)
            {
                if (!string.IsNullOrWhiteSpace(img))
                {
                    // Trimming happens first, so a URL with leading spaces is still recognised by
                    // the prefix check.
                    string updated = img.Trim();
                    // http:// adresleri https:// ile değiştir
                    if (updated.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        updated = "https://" + updated.Substring(7);
                    output.Add(updated);
                }
            }
            return output;
        }
    }
}
