/*
 * Runs one product inside its own AI turn scope, closing it afterwards and restoring the enclosing
 * lease. It also keeps SKUs in per-store pending batches in _pbN11PendingBatches, guarded by
 * _pbN11BatchLock, until they are discarded or flushed. Flushing hands each batch to the sender,
 * which holds a per-store SemaphoreSlim so one store's batches go out one at a time. A SQLite
 * column probe, a locked text logger and the stop-button handler complete the set.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Formun dosyalarının çağırdığı ama hiçbir dosyada yazılmamış yardımcılar.
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Tek ürünü kendi AI bilet kapsamında işler: kapsam ürün bitince kapanır ve önceki kapsam geri yüklenir.
        /// forceRematch önbelleği atlayıp yeni bir kategori/versiyon üretir; interactive eşleşen ürünü mağaza paketlerine de ekler.
        /// </summary>
        private async Task ProcessSingleProductAsync(List<N11StoreInfo> stores, ProductRecord product, bool forceRematch, bool interactive)
        {
            if (product == null) return;
            // Read before BeginAiTurnScope replaces it, so EndAiTurnScopeAsync can put the
            // enclosing lease back afterwards.
            AiTurnLease outer = _currentAiTurnLease.Value;
            AiTurnLease lease = BeginAiTurnScope(product.UrunKodu);
            try
            {
                await ProcessSingleProductCekirdekAsync(stores, product, forceRematch, interactive).ConfigureAwait(false);
            }
            finally
            {
                // Kept in finally so the scope is closed and the outer lease restored even when
                // the core step throws.
                await EndAiTurnScopeAsync(lease, outer).ConfigureAwait(false);
            }
        }

        private static string GetPbN11StoreBatchKey(N11StoreInfo store)
        {
            // A null store and a store with a null MagazaId both map to the empty key, so they
            // share one batch slot and one send lock.
            return store == null ? string.Empty : (store.MagazaId ?? string.Empty);
        }

        private void ClearPbN11PendingBatches()
        {
            lock (_pbN11BatchLock)
            {
                // Drops every queued batch without sending it; FlushAllPendingPbN11BatchesAsync is
                // the path that actually sends the SKUs.
                _pbN11PendingBatches.Clear();
            }
        }

        /// <summary>
        /// Bir mağaza paketini gönderir; aynı mağazanın paketleri sırayla gider. Hata günlüğe yazılır, fırlatılmaz.
        /// </summary>
        private async Task SendPbN11BatchAsync(PbN11PendingBatch batch)
        {
            // A null or empty batch returns before any gate is created or logged.
            if (batch == null || batch.Store == null || batch.Skus.Count == 0) return;
            SemaphoreSlim gate;
            // Lookup and creation share the batch lock so two concurrent sends for one store
            // cannot each create their own semaphore; gates are not removed here.
            lock (_pbN11BatchLock)
            {
                string key = GetPbN11StoreBatchKey(batch.Store);
                if (!_pbN11StoreSendLocks.TryGetValue(key, out gate))
                    _pbN11StoreSendLocks[key] = gate = new SemaphoreSlim(1, 1);
            }
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                AppendStyledLog("🚚 N11 batch gönderiliyor: " + batch.Store.MagazaDisplay + " | Ürün: " + batch.ProductCount + " | SKU: " + batch.Skus.Count, Color.SteelBlue);
                await GonderimiYapAsync(batch.Skus, batch.Store, 1, 600000, PbN11DelayBetweenBatchSendMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppendStyledLog("❌ N11 batch gönderilemedi: " + batch.Store.MagazaDisplay + " | " + ex.Message, Color.Firebrick);
            }
            finally
            {
                // Released in finally so a failed send does not block later batches for the same
                // store.
                gate.Release();
            }
        }

        /// <summary>
        /// Dolmamış paketleri de gönderir ve kuyruğu boşaltır.
        /// </summary>
        private async Task FlushAllPendingPbN11BatchesAsync()
        {
            List<PbN11PendingBatch> batches;
            lock (_pbN11BatchLock)
            {
                // Snapshot and clear happen inside one lock, so batches queued while sending land
                // in a fresh dictionary instead of being lost or sent twice; the sends then run
                // one after another.
                batches = _pbN11PendingBatches.Values.Where(x => x != null && x.Skus.Count > 0).ToList();
                _pbN11PendingBatches.Clear();
            }
            foreach (PbN11PendingBatch batch in batches)
                await SendPbN11BatchAsync(batch).ConfigureAwait(false);
        }

        private static bool ColumnExists(SQLiteConnection connection, string table, string column)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(" + table + ");", connection))
            using (SQLiteDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                    if (string.Equals(Convert.ToString(rdr["name"]), column, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Ayrıntılı arka plan günlüğü (Detayli_Arkaplan_Logu.txt). Yazılamazsa sessizce geçilir.
        /// </summary>
        private void WriteLogToFile(string text)
        {
            try
            {
                // The lock keeps lines from concurrent threads from interleaving; each line is
                // prefixed with local time in yyyy-MM-dd HH:mm:ss form.
                lock (_txtLogLock)
                    File.AppendAllText(_txtLogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Only raises the flag; nothing is cancelled here, so the product being processed runs
            // to its end.
            _stopRequested = true;
            AppendLog("Durdurma isteği alındı. İşlenen ürün bitince koşu duracak.");
        }
    }
}
