/*
 * Runs automatic Trendyol product matching for the chosen suppliers and decides how a product
 * rejected by a store gets a treatment version. button4_Click runs the checked suppliers one after
 * another through TekTedarikciKosusuAsync. For each supplier, that method does four logged
 * preparation steps, loads the stores and then runs ProcessAllUnmatchedProductsAsync. That method
 * pages unmatched products from the database by cursor and starts one worker per product, limited
 * by a DynamicProductGate whose capacity a background task adjusts. Each worker creates a match
 * version, charges for it, and deletes it again if charging fails or a stop arrived. The
 * _isRunning and _stopRequested flags and the Interlocked run counters are shared between the UI
 * handlers and the workers.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Returns the version to send to the store after a rejection. A null result means the
        /// product needs manual attention. The checks run in a fixed order: an issue that can't be
        /// healed, a manually corrected active match, a healed version for this store that can be
        /// reused, the loop brake for a repeated reason, and only then a new, charged treatment
        /// version. Steps that reuse a version never call ChargeAiWorkAsync, so only a newly built
        /// version is billed.
        /// </summary>
        private async Task<MatchHeader> PrepareAutomaticTreatmentVersionAsync(
            TrendyolStoreInfo store,
            ProductRecord product,
            string reason,
            RejectIssueFlags issues,
            MatchHeader baseMatch,
            int rejectedVersion)
        {
            // If nothing in the flags can be healed automatically, the caller's baseMatch comes
            // back unchanged, with no log entry and no database work.
            if (!HasAutomaticallyHealableRejectIssue(issues))
            {
                return baseMatch;
            }

            // A manual correction always wins. When the active match has the ElleDuzeltmeDurumu
            // status, nothing is generated, so hand-made edits are never overwritten and the
            // product is left for a person.
            MatchHeader activeMatch = await GetActiveMatchAsync(product.KaynakAdi, product.UrunKodu);
            if (activeMatch != null && string.Equals(activeMatch.Status, ElleDuzeltmeDurumu, StringComparison.Ordinal))
            {
                AppendLog("[ELLE DÜZELTİLMİŞ] " + store.MagazaAdi + " / " + product.UrunKodu + " eşleştirmesi elle düzeltilmiş (V" + activeMatch.Version.ToString() + "); otomatik düzeltme yapılmadı, ürün elle bakılmalı. Sebep: " + ShortText(PazaryeriHataMetni.Sadelestir(reason), 200));
                return null;
            }

            // Reuses a version already healed for this same store, but only if it is newer than
            // the one just rejected. Example: V3 rejected, and the best match is V4 with
            // HealingStoreId equal to this store, so V4 is returned. If the best match is V3
            // itself or older, this step falls through.
            MatchHeader bestMatch = await GetBestMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
            if (bestMatch != null && string.Equals(bestMatch.HealingStoreId, store.MagazaId, StringComparison.OrdinalIgnoreCase)
                && bestMatch.Version > rejectedVersion)
            {
                AppendLog("[TEDAVİ HAZIR] " + store.MagazaAdi + " / " + product.UrunKodu + " / V" + bestMatch.Version.ToString() + " tekrar kullanılacak.");
                return bestMatch;
            }

            // Loop brake. It counts earlier treatments whose normalized reason equals this one.
            // From 5 onward, no new version is generated for the same reason.
            int ayniNedenDeneme = await AyniNedenleTedaviSayisiAsync(product.KaynakAdi, product.UrunKodu, reason);
            if (ayniNedenDeneme >= 5)
            {
                // Under the brake, it tries an earlier prepared version that this store has not
                // rejected yet. Null means all of them were rejected here, so the product is left
                // for manual review.
                MatchHeader denenmemis = await AyniNedenDenenmemisSurumAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu, reason);
                if (denenmemis != null)
                {
                    AppendLog("[DÖNGÜ FRENİ] " + store.MagazaAdi + " / " + product.UrunKodu + " aynı red sebebiyle " + ayniNedenDeneme.ToString() + " kez düzeltildi; yeni düzeltme yapılmadı, daha önce hazırlanan V" + denenmemis.Version.ToString() + " bu mağazada denenecek.");
                    return denenmemis;
                }
                AppendLog("[DÖNGÜ FRENİ] " + store.MagazaAdi + " / " + product.UrunKodu + " aynı red sebebiyle " + ayniNedenDeneme.ToString() + " kez düzeltildi ve hazırlanan düzeltmelerin hepsi bu mağazada reddedildi; ürün elle bakılmalı. Sebep: " + ShortText(reason, 200));
                return null;
            }

            MatchHeader healed;
            // Category, attribute or origin problems need the category and attribute matching
            // rebuilt. Any other healable issue is treated as a text-policy problem, such as
            // banned words or description cleanup.
            if (HasRejectIssue(issues, RejectIssueFlags.Category)
                || HasRejectIssue(issues, RejectIssueFlags.Attribute)
                || HasRejectIssue(issues, RejectIssueFlags.Origin))
            {
                HashSet<long> rejectedCategories = await GetRejectedCategoryIdsForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
                // When the category itself was rejected, no category is pinned, so a new one can
                // be chosen while avoiding the categories this store already rejected. Otherwise
                // the base match's category is kept and only attributes or origin are redone. If
                // baseMatch is null, nothing is pinned either.
                long? keepCategoryId = HasRejectIssue(issues, RejectIssueFlags.Category)
                    ? (long?)null
                    : (baseMatch != null ? baseMatch.CategoryId : (long?)null);
                AppendLog("[TEDAVİ] " + store.MagazaAdi + " / " + product.UrunKodu + " kategori/özellik eşleştirmesi yeniden hazırlanıyor / " + FormatRejectIssueFlags(issues));
                healed = await CreateMatchVersionAsync(product, store.MagazaId, reason, keepCategoryId, rejectedCategories);
            }
            else
            {
                AppendLog("[TEDAVİ] " + store.MagazaAdi + " / " + product.UrunKodu + " yasaklı kelime/açıklama temizleme versiyonu hazırlanıyor.");
                healed = await CreateTextPolicyTreatmentVersionAsync(product, store.MagazaId, reason, baseMatch, issues);
            }
            if (healed != null)
            {
                // Charges only for a version that was actually created. If charging throws, the
                // unsent version is deleted before the exception is rethrown, so no uncharged
                // version stays behind.
                try
                {
                    await ChargeAiWorkAsync(product.KaynakAdi, product.UrunKodu, healed.Version, "DUZELTME");
                }
                catch
                {
                    await DeleteUnsentMatchVersionAsync(healed.Id);
                    throw;
                }
            }
            return healed;
        }

        /// <summary>
        /// Counts how many stored treatment rows for this supplier and product carry the same
        /// reason. SQL only filters out empty reasons. The match itself is done in C# on
        /// NormalizeText output, so reasons that differ only in the ways NormalizeText evens out
        /// count as the same.
        /// </summary>
        private async Task<int> AyniNedenleTedaviSayisiAsync(string supplier, string productCode, string reason)
        {
            string anahtar = NormalizeText(reason);
            // An empty normalized reason returns 0, so a blank reason can never trigger the loop
            // brake.
            if (anahtar.Length == 0)
            {
                return 0;
            }

            int adet = 0;
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT tedavi_nedeni FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u AND IFNULL(tedavi_nedeni,'')<>'';", conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier ?? string.Empty);
                    cmd.Parameters.AddWithValue("@u", productCode ?? string.Empty);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Ordinal comparison of two normalized strings. Each matching row adds
                            // one, including versions later rejected by other stores.
                            if (string.Equals(NormalizeText(SafeString(rdr[0])), anahtar, StringComparison.Ordinal))
                            {
                                adet++;
                            }
                        }
                    }
                }
            }
            return adet;
        }

        /// <summary>
        /// Finds an earlier treatment version with the same normalized reason that this store has
        /// not rejected. It returns null if there is none, or if at least 5 such versions were
        /// already rejected in this store.
        /// </summary>
        private async Task<MatchHeader> AyniNedenDenenmemisSurumAsync(string storeId, string supplier, string productCode, string reason)
        {
            string anahtar = NormalizeText(reason);
            // With an empty reason there is nothing to match, so the method gives up at once, just
            // like the counter above.
            if (anahtar.Length == 0)
            {
                return null;
            }

            MatchHeader aday = null;
            int buMagazadaReddedilen = 0;
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The EXISTS subquery sets bu_magazada_red when this store's rejection history
                // holds the same supplier, product and version. The ORDER BY puts
                // ANA_TEDAVI_ONAYLI and BATCH_SUCCESS rows first, then the highest version, so the
                // first eligible row is the preferred candidate.
                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT h.*,
       EXISTS(
           SELECT 1 FROM trendyol_magaza_red_gecmisi r
           WHERE r.magaza_id=@m AND r.tedarikci=h.tedarikci
             AND r.urun_kodu=h.urun_kodu AND r.versiyon=h.versiyon) AS bu_magazada_red
FROM trendyol_urun_eslestirme h
WHERE h.tedarikci=@t AND h.urun_kodu=@u AND IFNULL(h.tedavi_nedeni,'')<>''
ORDER BY CASE WHEN h.durum IN ('ANA_TEDAVI_ONAYLI','BATCH_SUCCESS') THEN 0 ELSE 1 END,
         h.versiyon DESC;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@t", supplier ?? string.Empty);
                    cmd.Parameters.AddWithValue("@u", productCode ?? string.Empty);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Rows whose reason normalizes to something else are skipped and don't
                            // count toward the rejection limit.
                            if (!string.Equals(NormalizeText(SafeString(rdr["tedavi_nedeni"])), anahtar, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // Versions rejected in this store are only counted, never chosen. The
                            // reader keeps scanning so the count covers all matching rows.
                            if (Convert.ToInt32(rdr["bu_magazada_red"]) == 1)
                            {
                                buMagazadaReddedilen++;
                                continue;
                            }
                            // Only the first eligible row in sort order becomes the candidate.
                            // Later eligible rows are read but ignored.
                            if (aday == null)
                            {
                                aday = ReadMatchHeader(rdr);
                            }
                        }
                    }
                }
            }
            // Example: 5 same-reason versions rejected here and one untried version gives null.
            // With 4 rejected, the untried one is returned.
            return buMagazadaReddedilen >= 5 ? null : aday;
        }

        /// <summary>
        /// Tells whether the rejection text alone points to a category problem, using the same flag
        /// analysis as the healing path.
        /// </summary>
        private static bool NeedsDifferentCategory(string reason)
        {
            return HasRejectIssue(AnalyzeRejectIssues(reason), RejectIssueFlags.Category);
        }

        /// <summary>
        /// Start button. A second click during a run is ignored. Suppliers run strictly one after
        /// another, and each is fully awaited before the next starts.
        /// </summary>
        private async void button4_Click(object sender, EventArgs e)
        {
            if (_isRunning)
            {
                return;
            }
            List<string> secilenler = new List<string>();
            foreach (object oge in chkTedarikciler.CheckedItems)
            {
                string ad = TedarikciAdi(oge);
                if (!string.IsNullOrWhiteSpace(ad))
                {
                    secilenler.Add(ad);
                }
            }

            // If nothing is checked in the list, the supplier selected elsewhere on the form is
            // used, so a single run still works without ticking any box.
            if (secilenler.Count == 0)
            {
                string secili = GetSelectedSupplierSafe();
                if (!string.IsNullOrWhiteSpace(secili)) { secilenler.Add(secili); }
            }
            if (secilenler.Count == 0)
            {
                MessageBox.Show("Listeden en az bir tedarikçi işaretleyin.");
                return;
            }

            // The text log and the log grid are cleared once for the whole sequence, not per
            // supplier, so the log grows across all suppliers in one click.
            richTextBox1.Clear();
            grdLog.Rows.Clear();

            for (int i = 0; i < secilenler.Count; i++)
            {
                // Waits on DuraklatmaKapisiAsync before each supplier, so the loop holds here
                // before a new supplier begins.
                await DuraklatmaKapisiAsync();
                AppendLog("═════ SIRA " + (i + 1).ToString() + "/" + secilenler.Count.ToString() + ": " + secilenler[i] + " ═════");
                _sayacTedarikci = secilenler[i];
                // The counter refresh is started but not awaited, so updating the counter display
                // does not hold up the run.
                _ = SayacGuncelleAsync();
                await TekTedarikciKosusuAsync(secilenler[i]);
                // A stop during one supplier skips the rest of the list instead of moving on.
                if (_stopRequested)
                {
                    AppendLog("Durduruldu — kalan tedarikçiler atlandı.");
                    break;
                }
            }
            // Clears the stop flag after the loop, so the next click is not stopped at once.
            _stopRequested = false;
        }

        /// <summary>
        /// One full pass for one supplier: clear the filter cache, a start diagnostic, the category
        /// catalog, the category vectors, the stores, product processing with a batch flush, an end
        /// diagnostic, reloading the matched products, and a summary message. Stop-driven
        /// cancellation ends quietly. Other exceptions are logged and shown in a message box.
        /// </summary>
        private async Task TekTedarikciKosusuAsync(string supplier)
        {
            // Fiyat-stok satış filtresi cache'i — her çalışmanın başında taze oku
            SatisFiltreCacheTemizle();
            // endDiagnostics stays null when the end analysis fails. The two flags decide in
            // finally whether _isRunning is cleared there.
            ProductSelectionDiagnostics endDiagnostics = null;
            bool detailedRunStarted = false;
            bool detailedSummaryWritten = false;
            try
            {
                _isRunning = true;
                _stopRequested = false;
                BeginRunCancellation();
                SetRunningState(true);
                detailedRunStarted = true;
                AppendLog("[BAŞLAT] " + supplier + " ürün bazlı AI eşleştirmesi başlıyor.");

                DateTime adimBasi = DateTime.UtcNow;
                AppendLog("[HAZIRLIK] 1/4 ürün filtresi inceleniyor...");
                // A failed start diagnostic is only logged. The run continues because the analysis
                // does not feed into the later steps.
                try
                {
                    await Task.Run(() => AnalyzeProductSelectionAsync(supplier, true, "BAŞLANGIÇ"));
                }
                catch (Exception exDiagnostic)
                {
                    AppendExceptionLog("BAŞLANGIÇ SQL SEÇİM ANALİZİ", exDiagnostic);
                    AppendLog("[SQL SEÇİM ANALİZİ HATA] Başlangıç ürün filtre analizi yapılamadı: " + BuildDiagnosticExceptionText(exDiagnostic));
                }
                AppendLog("[HAZIRLIK] 1/4 bitti (" + (DateTime.UtcNow - adimBasi).TotalSeconds.ToString("0.0") + " sn)");

                adimBasi = DateTime.UtcNow;
                AppendLog("[HAZIRLIK] 2/4 kategori listesi hazırlanıyor...");
                // The catalog and vector steps are not wrapped. A failure here skips processing
                // and goes straight to the outer catch.
                await Task.Run(() => EnsureCategoryCatalogCachedAsync());
                AppendLog("[HAZIRLIK] 2/4 bitti (" + (DateTime.UtcNow - adimBasi).TotalSeconds.ToString("0.0") + " sn)");

                adimBasi = DateTime.UtcNow;
                AppendLog("[HAZIRLIK] 3/4 kategori vektörleri kontrol ediliyor...");
                await Task.Run(() => PrepareQwenCategoryVectorsAsync());
                AppendLog("[HAZIRLIK] 3/4 bitti (" + (DateTime.UtcNow - adimBasi).TotalSeconds.ToString("0.0") + " sn)");

                adimBasi = DateTime.UtcNow;
                AppendLog("[HAZIRLIK] 4/4 mağazalar alınıyor...");
                List<TrendyolStoreInfo> stores = await GetAllTrendyolStoresAsync(supplier);
                AppendLog("[HAZIRLIK] 4/4 bitti (" + (DateTime.UtcNow - adimBasi).TotalSeconds.ToString("0.0") + " sn) / mağaza=" + stores.Count.ToString());

                // With no active store there is nowhere to send products, so the run ends here.
                // Finally still resets the running state.
                if (stores.Count == 0)
                {
                    AppendLog("[MAĞAZA HATA] Bu tedarikçiye bağlı AKTİF Trendyol mağazası yok. Mağaza listesinden bu tedarikçiye bir mağaza bağlayın veya bağlı mağazayı aktif hale getirin. Tedarikçi: " + supplier);
                    return;
                }

                // Batches from an earlier run are cleared first. The flush sits in the same
                // Task.Run, right after processing, so packets still waiting are sent only after
                // every product worker is done.
                ClearTrendyolProductBatches();
                await Task.Run(async () =>
                {
                    await ProcessAllUnmatchedProductsAsync(supplier, stores).ConfigureAwait(false);
                    await FlushAllTrendyolProductBatchesAsync().ConfigureAwait(false);
                });
                if (!_stopRequested)
                {
                    AppendLog("[TARAMA SONA ERDİ] Ürün taraması ve bekleyen Trendyol paketleri sona erdi; kalan ürün sayısı kontrol ediliyor.");
                }

                try
                {
                    // The end analysis counts the candidates still unmatched. That count sets the
                    // wording and icon of the final message.
                    endDiagnostics = await Task.Run(() => AnalyzeProductSelectionAsync(supplier, false, "BİTİŞ"));
                }
                catch (Exception exDiagnostic)
                {
                    AppendExceptionLog("BİTİŞ SQL SEÇİM ANALİZİ", exDiagnostic);
                    AppendLog("[SQL SEÇİM ANALİZİ HATA] Bitiş ürün filtre analizi yapılamadı: " + BuildDiagnosticExceptionText(exDiagnostic));
                }

                detailedSummaryWritten = true;
                await LoadMatchedProductsForSupplierAsync(supplier);
                if (!_stopRequested)
                {
                    // -1 stands for a failed end analysis. Like 0, it shows the plain completion
                    // message.
                    int remainingProducts = endDiagnostics != null ? endDiagnostics.UnmatchedCandidates : -1;
                    MessageBox.Show(
                        remainingProducts > 0
                        ? "Eşleştirme taraması tamamlandı; " + remainingProducts.ToString() + " ürün hâlâ eşleştirilemedi. Bütün ürünlerin eşleştirme adımları ve ayrıntılı nedenleri masaüstündeki 'eslestirme işlemleri.txt' dosyasına yazıldı."
                        : "Trendyol ürün bazlı eşleştirme ve 10'lu doğrudan gönderim tamamlandı.",
                        remainingProducts > 0 ? "Tarama Tamamlandı" : "Tamamlandı",
                        MessageBoxButtons.OK,
                        remainingProducts > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Cancellation is treated as a normal stop only if the user asked for it. A
                // cancellation without a stop request is reported as an error.
                if (ex is OperationCanceledException && _stopRequested)
                {
                    AppendLog("İşlem kullanıcı tarafından durduruldu.");
                    return;
                }
                AppendExceptionLog("BAŞLATMA/ANA ÇALIŞMA", ex);
                AppendLog("Başlatma hatası: " + ex.Message);
                MessageBox.Show("Hata: " + ex.Message, PlatformName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // _isRunning is cleared here only if the run started and failed before the summary
                // step. SetRunningState(false) always runs.
                if (detailedRunStarted && !detailedSummaryWritten)
                {
                    _isRunning = false;
                }
                SetRunningState(false);
            }
        }

        /// <summary>
        /// Fetches products in batches and runs them concurrently. A single dispatcher loop takes
        /// one product at a time from an in-memory queue and refills the queue from the database
        /// only when it is empty. Each product waits for a slot in the gate and then runs in its
        /// own task. The loop ends when the source is exhausted and no worker is still running, or
        /// when a stop is requested.
        /// </summary>
        private async Task ProcessAllUnmatchedProductsAsync(string supplier, List<TrendyolStoreInfo> stores)
        {
            // queue and processing are shared with the workers, and every access goes through the
            // sync lock. processing holds the codes of products that are currently running, so the
            // end-of-product log can report how many remain active.
            Queue<ProductRecord> queue = new Queue<ProductRecord>();
            HashSet<string> processing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object sync = new object();
            bool sourceFinished = false;
            // Keyset cursor. Each fetch asks for rows after the last seen pair of KategoriYolu and
            // UrunId, and hasFetchCursor false means starting from the beginning.
            bool hasFetchCursor = false;
            string fetchAfterCategory = string.Empty;
            int fetchAfterProductId = 0;
            // The gate starts with one slot. RunCapacityAdjusterAsync changes the capacity in the
            // background until capacityStop is cancelled after the loop.
            using (DynamicProductGate semaphore = new DynamicProductGate(1))
            using (CancellationTokenSource capacityStop = new CancellationTokenSource())
            {
                Task capacityAdjuster = Task.Run(async () => await RunCapacityAdjusterAsync(semaphore, capacityStop.Token));
                List<Task> tasks = new List<Task>();
                OperationCanceledException gateCancel = null;

                while (!_stopRequested)
                {
                    // Completed tasks are pruned every pass, so the list only tracks workers that
                    // are still running.
                    tasks.RemoveAll(x => x == null || x.IsCompleted);
                    ProductRecord product = null;

                    lock (sync)
                    {
                        if (queue.Count > 0)
                        {
                            product = queue.Dequeue();
                        }
                    }

                    // The database is asked again only when the queue is empty. After an empty
                    // batch, sourceFinished stops further fetches for this run.
                    if (product == null && !sourceFinished)
                    {
                        List<ProductRecord> batch = await LoadNextUnmatchedProductsAsync(supplier, ProductFetchBatchSize, hasFetchCursor, fetchAfterCategory, fetchAfterProductId).ConfigureAwait(false);
                        if (batch.Count == 0)
                        {
                            sourceFinished = true;
                            AppendLog("[ÜRÜN KAYNAĞI BİTTİ] SQL sorgusu yeni aday döndürmedi | son_cursor=" + (hasFetchCursor ? fetchAfterCategory + "#" + fetchAfterProductId.ToString() : "BAŞLANGIÇ"));
                        }
                        else
                        {
                            Interlocked.Add(ref _runFetchedProductCount, batch.Count);
                            // The cursor moves to the last row of the batch. Example: a batch
                            // ending with path "A/B" and id 812 makes the next query start after
                            // A/B#812. A null path becomes an empty string.
                            ProductRecord lastFetchedProduct = batch[batch.Count - 1];
                            hasFetchCursor = true;
                            fetchAfterCategory = lastFetchedProduct.KategoriYolu ?? string.Empty;
                            fetchAfterProductId = lastFetchedProduct.UrunId;
                            AppendLog("[ÜRÜN DB PAKETİ] paket=" + batch.Count.ToString() + " | yeni_cursor=" + fetchAfterCategory + "#" + fetchAfterProductId.ToString() + " | bugüne_kadar_alınan=" + Volatile.Read(ref _runFetchedProductCount).ToString());
                            lock (sync)
                            {
                                foreach (ProductRecord productItem in batch)
                                {
                                    queue.Enqueue(productItem);
                                }
                                // The first product of the new batch is taken right away, in the
                                // same lock, so the loop doesn't need another pass to start it.
                                if (queue.Count > 0)
                                {
                                    product = queue.Dequeue();
                                }
                            }
                        }
                    }

                    // No product available. The loop exits only when the source is finished and
                    // every worker is done. Otherwise it polls every 150 ms, which also picks up
                    // workers that finish.
                    if (product == null)
                    {
                        tasks.RemoveAll(task => task.IsCompleted);
                        if (sourceFinished && tasks.Count == 0)
                        {
                            break;
                        }
                        await Task.Delay(150).ConfigureAwait(false);
                        continue;
                    }

                    try
                    {
                        // Blocks until a slot frees up. If the run token is cancelled, the loop
                        // breaks, and the exception is rethrown only after the started workers
                        // have finished.
                        await semaphore.WaitAsync(GetRunCancellationToken()).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException exGate)
                    {
                        gateCancel = exGate;
                        break;
                    }
                    // A per-iteration copy, so the worker closure keeps its own product even
                    // though product is reset at the end of the loop.
                    ProductRecord localProduct = product;
                    lock (sync)
                    {
                        processing.Add(localProduct.UrunKodu);
                    }

                    Task worker = Task.Run(async () =>
                    {
                        DateTime localStartedAt = DateTime.UtcNow;
                        bool terminalCounted = false;
                        string productLogStatus = "BAŞLADI";
                        string productLogReason = "Ürün işleme kuyruğundan alındı.";
                        ProductPerfStats productPerf = new ProductPerfStats();
                        // A new ProductPerfStats is set on _currentPerfStats.Value before the work
                        // starts. The finally block logs it with the product's elapsed time.
                        _currentPerfStats.Value = productPerf;
                        using (BeginProductLogScope(localProduct))
                        {
                            Interlocked.Increment(ref _runStartedProductCount);
                            AppendLog("[ÜRÜN İŞLEM BAŞLANGICI] Kuyruktan alındı | başlatılan_sıra=" + Volatile.Read(ref _runStartedProductCount).ToString());
                            try
                            {
                                // First-time matching: no store, no rejection reason, no pinned
                                // category and no excluded categories, unlike the treatment path.
                                MatchHeader saved = await CreateMatchVersionAsync(localProduct, null, null, null, null).ConfigureAwait(false);
                                // A version saved after a stop request is deleted before any
                                // charge, so a stopped run never bills or queues it. It counts as
                                // cancelled.
                                if (saved != null && _stopRequested)
                                {
                                    AppendLog("[ÜRÜN İPTAL TEMİZLİĞİ] Durdurma sonrası gönderilmemiş eşleştirme siliniyor | eşleştirme_id=" + saved.Id.ToString());
                                    await DeleteUnsentMatchVersionAsync(saved.Id).ConfigureAwait(false);
                                    Interlocked.Increment(ref _runCancelledProductCount);
                                    terminalCounted = true;
                                    productLogStatus = "İPTAL_EDİLDİ";
                                    productLogReason = "Durdurma sonrası gönderilmemiş eşleştirme silindi.";
                                    AppendLog("[ÜRÜN SONUÇ] İPTAL_EDİLDİ | kaydedilen geçici sürüm silindi");
                                    return;
                                }
                                // Null from matching means no safe result. The product is counted
                                // as unmatched and nothing is charged.
                                if (saved == null)
                                {
                                    Interlocked.Increment(ref _runNoMatchProductCount);
                                    terminalCounted = true;
                                    productLogStatus = "EŞLEŞTİRİLEMEDİ";
                                    productLogReason = ResolveCurrentProductFailureReason(
                                        "Kategori, zorunlu özellik, varyant veya kayıt aşamasında güvenli sonuç üretilemedi.");
                                    AppendLog("[ÜRÜN SONUÇ] EŞLEŞTİRİLEMEDİ | neden=" + productLogReason);
                                    return;
                                }
                                try
                                {
                                    AppendLog("[ÜRÜN ÜCRETLENDİRME BAŞLADI] eşleştirme_id=" + saved.Id.ToString() + " | versiyon=V" + saved.Version.ToString());
                                    await ChargeAiWorkAsync(supplier, localProduct.UrunKodu, saved.Version, "ESLESTIRME").ConfigureAwait(false);
                                    AppendLog("[ÜRÜN ÜCRETLENDİRME TAMAMLANDI] eşleştirme_id=" + saved.Id.ToString() + " | versiyon=V" + saved.Version.ToString());
                                }
                                catch (Exception exBilling)
                                {
                                    Interlocked.Increment(ref _runBillingErrorCount);
                                    AppendExceptionLog("ÜRÜN ÜCRETLENDİRME", exBilling);
                                    AppendLog("[ÜRÜN ÜCRETLENDİRME HATA] Kayıt geri alınıyor | eşleştirme_id=" + saved.Id.ToString() + " | " + BuildDiagnosticExceptionText(exBilling));
                                    await DeleteUnsentMatchVersionAsync(saved.Id).ConfigureAwait(false);
                                    throw;
                                }
                                // The category decision is remembered and the product is queued
                                // for every store only after a successful charge. The queued-store
                                // counter grows by the number of stores, for example by 3 with
                                // three stores.
                                await RememberCategoryDecisionAsync(supplier, localProduct, saved.CategoryId, saved.CategoryPath).ConfigureAwait(false);
                                QueueMatchedProductToTrendyolStores(stores, supplier, localProduct);
                                Interlocked.Increment(ref _runMatchedProductCount);
                                Interlocked.Add(ref _runQueuedStoreProductCount, (stores == null ? 0 : stores.Count));
                                terminalCounted = true;
                                productLogStatus = "EŞLEŞTİ";
                                productLogReason = "Kategori, özellik ve varyant eşleştirmesi kaydedildi ve mağaza kuyruğuna eklendi.";
                                AppendLog("[ÜRÜN SONUÇ] EŞLEŞTİ | eşleştirme_id=" + saved.Id.ToString() + " | versiyon=V" + saved.Version.ToString() + " | mağaza_kuyruğu=" + (stores == null ? 0 : stores.Count).ToString());
                            }
                            catch (OperationCanceledException exCancel)
                            {
                                // terminalCounted keeps a product from landing in two result
                                // counters if an exception comes after it was already counted.
                                if (!terminalCounted)
                                {
                                    Interlocked.Increment(ref _runCancelledProductCount);
                                }
                                productLogStatus = "İPTAL_EDİLDİ";
                                productLogReason = BuildDiagnosticExceptionText(exCancel);
                                AppendLog("[ÜRÜN SONUÇ] İPTAL_EDİLDİ | " + productLogReason);
                                return;
                            }
                            catch (Exception ex)
                            {
                                if (!terminalCounted)
                                {
                                    Interlocked.Increment(ref _runErrorProductCount);
                                }
                                productLogStatus = "HATA";
                                productLogReason = BuildDiagnosticExceptionText(ex);
                                AppendExceptionLog("ÜRÜN İŞLEME", ex);
                                AppendLog("[ÜRÜN HATA DETAYI] " + localProduct.UrunKodu + " / " + (DateTime.UtcNow - localStartedAt).TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " sn / " + BuildDiagnosticExceptionText(ex));
                                // Failed products are not put back in the queue, so each product
                                // is tried at most once per run.
                                AppendLog("[ÜRÜN SONUÇ] HATA | ürün bu çalışmada yeniden kuyruğa alınmadı");
                            }
                            finally
                            {
                                // The gate slot is always released, even on exception or early
                                // return, otherwise the dispatcher could wait forever for
                                // capacity.
                                int activeAfter;
                                lock (sync)
                                {
                                    processing.Remove(localProduct.UrunKodu);
                                    activeAfter = processing.Count;
                                }
                                double elapsedSeconds = (DateTime.UtcNow - localStartedAt).TotalSeconds;
                                AppendLog("[ÜRÜN İŞLEM BİTİŞİ] süre_sn=" + elapsedSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " | aktif_ürün=" + activeAfter.ToString());
                                AppendLog("[ÜRÜN PERFORMANS] " + localProduct.UrunKodu + " | " + productPerf.Describe(elapsedSeconds));
                                semaphore.Release();
                            }
                        }
                    });
                    tasks.Add(worker);
                    product = null;
                }

                // Every started worker is awaited before the adjuster is stopped. Its expected
                // OperationCanceledException is swallowed, then any saved gate cancellation is
                // rethrown to the caller, which treats it as a stop when _stopRequested is set.
                await Task.WhenAll(tasks);
                capacityStop.Cancel();
                try
                {
                    await capacityAdjuster;
                }
                catch (OperationCanceledException)
                {
                }
                if (gateCancel != null)
                {
                    throw gateCancel;
                }
            }
        }
        /// <summary>
        /// Stop button. It only requests the stop. Running workers see it through the cancellation
        /// token or the _stopRequested checks, and the dispatcher loop stops starting new products.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            RequestImmediateStop();
            AppendLog("Durdurma isteği alındı. Aktif AI istekleri iptal ediliyor; yeni ürün başlatılmayacak.");
        }

		 private void button1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Any change of selection forces the index back to the first item, or to -1 when the list
        /// is empty, and hides textBox2. Setting the same index again does not raise the event, so
        /// this settles after one extra call.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
             comboBox2.SelectedIndex = comboBox2.Items.Count > 0 ? 0 : -1;
            textBox2.Visible = false;
        }
		        /// <summary>
		        /// Info button that explains what the AI image count setting means.
		        /// </summary>
		        private void button3_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Yapay zekanın ürün türü, kategori ve özellik analizi için inceleyeceği görsel sayısıdır. Trendyol'a ise geçerli ürün görselleri ayrıca gönderilir.", "Yapay Zeka Görsel Sayısı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Info button saying that brand matching comes only from manual records, not from the AI.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Trendyol marka eşleştirmesi bu formda yapay zekaya yaptırılmaz. Yalnız marka_eslestirme tablosundaki manuel kayıt kullanılır.", "Marka Eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Info button pointing users to the brand matching screen, since brands can't be entered
        /// on this form.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Manuel marka girişi bu formda kapalıdır. Marka Eşleştirme ekranından kayıt oluşturunuz.", "Marka", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Info button explaining the setting for how many products are matched at the same time.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Aynı anda yapay zeka eşleştirmesi yapılacak ürün sayısını seçer.", "Eşleştirme Hızı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
