/*
 * Runs the Hepsiburada update for one store by reading that store's supplier names from SQLite and
 * awaiting the comparative update for each supplier in turn, writing progress lines to
 * richTextBox1. Failures are caught per supplier and per store, so one error is logged and does
 * not stop later work. The menu handler guards a separate full price run with a shared flag and
 * keeps its menu item disabled until that run finishes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Tek Hepsiburada mağazası için sıralı (non-thread-safe) tedarikçi döngüsü.
        /// </summary>
        private async Task ProcessStoreSequentialSuppliersAsync(
            string       sqliteConnectionString,
            string       merchantId,
            string       servisAnahtari,
            string       magazaAdi,
            string       compositeValue)
        {
            // The outer catch handles failures outside the supplier loop, such as the SQLite
            // lookup, so the caller gets a logged error line instead of an exception.
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"\r\n--- [HB][PAR] Mağaza Başladı: {magazaAdi} (ID: {merchantId}) ---\r\n");

                // The store is matched by compositeValue against the magaza column, not by
                // merchantId.
                List<string> tedarikciler = await GetTedarikcilerForStoreAsync(
                    sqliteConnectionString, compositeValue);

                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[HB][PAR] {magazaAdi}: Tedarikçi bulunamadı.\r\n");
                    // An empty supplier list returns before the loop, so no "Mağaza Bitti" line is
                    // written for this store.
                    return;
                }

                foreach (string tedarikci in tedarikciler)
                {
                    // If one supplier's update throws, its error is logged and the loop continues
                    // with the next supplier.
                    try
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            $"[HB][PAR] {magazaAdi} → {tedarikci}: Stok güncelleme başlıyor...\r\n");

                        // Each call is awaited before the next supplier starts, so suppliers never
                        // run concurrently within one store.
                        await HbElleKarsilastirmaliGuncelleAsync(
                            merchantId,
                            servisAnahtari,
                            magazaAdi,
                            tedarikci,
                            true);

                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            $"[HB][PAR] {magazaAdi} → {tedarikci}: ✓ Tamamlandı.\r\n");
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            $"[HB][PAR][HATA] {magazaAdi} → {tedarikci}: {ex.Message}\r\n");
                    }
                }

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[HB][PAR] Mağaza Bitti: {magazaAdi}\r\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[HB][PAR][HATA] Mağaza {magazaAdi}: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// Belirli bir mağaza değeri için tedarikçileri en basit şekilde getirir.
        /// Sadece SQLite'tan okur.
        /// </summary>
        private async Task<List<string>> GetTedarikcilerForStoreAsync(
            string sqliteConnectionString,
            string compositeValue)
        {
            var result = new List<string>();

            // The blocking SQLite work runs on a thread-pool thread, and result is only returned
            // after that work completes.
            await Task.Run(() =>
            {
                using (var conn = new SQLiteConnection(sqliteConnectionString))
                {
                    conn.Open();

                    using (var cmd = new SQLiteCommand(@"
                SELECT tedarikci
                FROM magaza_tedarikci_secimi
                WHERE platform = 'Hepsiburada'
                  AND magaza   = @compositeValue", conn))
                    {
                        cmd.Parameters.AddWithValue("@compositeValue", compositeValue);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object o = reader["tedarikci"];
                                // A NULL column comes back as DBNull.Value rather than null. Its
                                // ToString() is empty, so the IsNullOrEmpty check below skips it,
                                // along with whitespace-only names after Trim. Duplicate names are
                                // kept.
                                if (o != null)
                                {
                                    string val = o.ToString().Trim();
                                    if (!string.IsNullOrEmpty(val))
                                        result.Add(val);
                                }
                            }
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Menüden: Tam Fiyat Güncelleme (Manuel)
        /// </summary>
        private async void tamFiyatGüncellemeManuelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Basit anti-spam: Çift tıklamayla aynı koşu iki kez başlamasın
            if (_tamFiyatGuncellemeParalelCalisiyor)
                return;

            // The flag is set before the first await, so a second click on the UI thread during
            // the run returns at the check above.
            _tamFiyatGuncellemeParalelCalisiyor = true;

            var menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
                menuItem.Enabled = false;

            // In an async void handler an exception would otherwise escape to the UI context, so
            // it is logged here instead.
            try
            {
                await StartTamFiyatGuncellemeParallelAsync();
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[HATA] Paralel fiyat güncellemede beklenmeyen hata: " + ex.Message + "\r\n");
            }
            finally
            {
                var mnu = sender as ToolStripMenuItem;
                if (mnu != null)
                    mnu.Enabled = true;

                // Resetting the flag in finally lets the next click run again even after a failed
                // run.
                _tamFiyatGuncellemeParalelCalisiyor = false;
            }
        }

    }
}
