/*
 * Menu click handlers on the main form. One starts timer2; another runs a bulk product send to
 * Trendyol; a third runs a full stock update. The bulk send fetches the active store list, reads
 * each store's chosen suppliers from the local SQLite database, then queues one background task
 * per store and supplier pair. A single-slot semaphore lets only one pair run at a time. Each pair
 * is sent only if it has at least one profit margin row, and all progress and errors are written
 * to richTextBox1 through UIThreadHelper.AppendTextSafe.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        //-----------------------------------------
        //  ToolStrip Menü Olayları
        //-----------------------------------------
        private void tamStokFiyatGüncellemeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only starts the timer; the work happens in its Tick handler, so this click returns
            // at once.
            timer2.Start();

        }

        private async void trendyolTopluÜrünGönderManuelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Disabling the clicked item stops a second bulk send from starting while this async
            // handler is still running. The finally block re-enables it on every exit path,
            // including the early returns below.
            if(sender is ToolStripMenuItem mi)
                mi.Enabled = false;

            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[TY] Toplu ürün gönderimi başlıyor...\n");

                // 1) Aktif mağaza listesini çek
                var magazaListesiUrl = TyMagazaListesiUrl;
                // The global token is passed with the URL to authorize the store list request.
                var tabletki = GlobalSettings.Token;
                JArray magazaArray;
                try
                {
                    magazaArray = await FetchMagazalarAsync(magazaListesiUrl, tabletki);
                }
                catch (Exception exLoad)
                {
                    // A failed list fetch ends the whole run, not just one store, because nothing
                    // can be done without the store list.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[TY] Mağaza listesi alınamadı: {exLoad.Message}\n");
                    return;
                }

                // A null or empty array is logged and ends the run, so no tasks are created.
                if (magazaArray == null || magazaArray.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[TY] Aktif mağaza bulunamadı.\n");
                    return;
                }

                // 2) Akış mağaza → tedarikçi
                var tasks = new List<Task>();
                // Rate limit: aynı anda en fazla 1 gönderim çalışsın
                var throttler = new SemaphoreSlim(1, 1);
                foreach (var mgz in magazaArray)
                {
                    string magazaAdi = mgz["magaza_adi"]?.ToString();
                    string magazaId = mgz["magaza_id"]?.ToString();
                    string apiKey = mgz["api_key"]?.ToString();
                    string apiSecretKey = mgz["api_secret_key"]?.ToString();

                    // A store missing any one of its name, id, API key or secret is skipped with
                    // one log line.
                    if (string.IsNullOrWhiteSpace(magazaAdi) ||
                        string.IsNullOrWhiteSpace(magazaId) ||
                        string.IsNullOrWhiteSpace(apiKey) ||
                        string.IsNullOrWhiteSpace(apiSecretKey))
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[TY] Eksik mağaza bilgisi atlandı.\n");
                        continue;
                    }

                    // Mağaza adı DB'de "magaza_adi(magaza_id)" formatında kayıtlı
                    string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                    // Mağaza için seçilmiş Trendyol tedarikçileri
                    var tedarikciler = new List<string>();
                    try
                    {
                        // WAL journal mode and a 15000 ms busy timeout let this read wait up to 15
                        // seconds for a lock instead of failing at once. Each supplier task opens
                        // its own connection the same way.
                        using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                        {
                            await conn.OpenAsync();
                            // Mağaza + platform bazlı tedarikçiler
                            string q = @"
                        SELECT tedarikci
                        FROM magaza_tedarikci_secimi
                        WHERE platform = 'Trendyol' AND magaza = @mag";

                            using (var cmd = new SQLiteCommand(q, conn))
                            {
                                cmd.Parameters.AddWithValue("@mag", magazaForDb);
                                using (var dr = await cmd.ExecuteReaderAsync())
                                {
                                    while (await dr.ReadAsync())
                                    {
                                        // Values are trimmed and blank ones dropped. Duplicates
                                        // are kept, so a supplier listed twice for a store is
                                        // queued twice.
                                        string t = dr["tedarikci"]?.ToString()?.Trim();
                                        if (!string.IsNullOrWhiteSpace(t))
                                            tedarikciler.Add(t);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exDb)
                    {
                        // A database error skips only this store; the loop moves on to the next
                        // one.
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            $"[TY] Tedarikçi okuma hatası ({magazaAdi}): {exDb.Message}\n");
                        continue;
                    }

                    if (tedarikciler.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[TY] Mağaza için tedarikçi yok: {magazaAdi}\n");
                        continue;
                    }

                    // 3) Bu mağaza + tedarikçi kombinasyonları için görev
                    foreach (var tdk in tedarikciler)
                    {
                        // The slot is awaited here, before Task.Run, so the outer loop itself
                        // pauses until the previous task releases. Pairs are therefore sent
                        // strictly one after another, in store order and then supplier order.
                        await throttler.WaitAsync();
                        // tdk and the store fields are declared inside their loops, so each lambda
                        // captures its own values and not the last iteration's.
                        Task t = Task.Run(async () =>
                        {
                            try
                            {
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"► [TY] {magazaAdi} / {tdk} gönderimi başlıyor...\n");

                                // Bu mağaza + tedarikçi için kâr oranı tanımlı mı?
                                bool hasMargin = false;
                                // If this check throws, hasMargin stays false. The pair is then
                                // skipped and logged both as a check error and as having no
                                // margin.
                                try
                                {
                                    using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                                    {
                                        await conn.OpenAsync();
                                        string qMargin = @"
                                    SELECT COUNT(*) 
                                    FROM karoranlari
                                    WHERE platform='Trendyol'
                                      AND magaza=@magaza
                                      AND tedarikci=@tedarikci";
                                        using (var cmdMargin = new SQLiteCommand(qMargin, conn))
                                        {
                                            cmdMargin.Parameters.AddWithValue("@magaza", magazaForDb);
                                            cmdMargin.Parameters.AddWithValue("@tedarikci", tdk);
                                            // COUNT(*) comes back from SQLite as a 64-bit integer,
                                            // so it is converted before the comparison. For
                                            // example, two matching rows give 2, so hasMargin is
                                            // true.
                                            int cnt = Convert.ToInt32(await cmdMargin.ExecuteScalarAsync());
                                            hasMargin = cnt > 0;
                                        }
                                    }
                                }
                                catch (Exception exMargin)
                                {
                                    UIThreadHelper.AppendTextSafe(
                                        richTextBox1,
                                        $"[TY] Kâr oranı kontrol hatası: {exMargin.Message}\n");
                                }

                                if (!hasMargin)
                                {
                                    UIThreadHelper.AppendTextSafe(
                                        richTextBox1,
                                        $"[TY] {magazaForDb} - {tdk}: Kâr oranı yok. Atlandı.\n");
                                    // This return still runs the finally block, so the semaphore
                                    // is released and the loop can start the next pair.
                                    return;
                                }

                                // The formatted store name is used only for the database lookups.
                                // The send itself gets the raw name and id plus the store's own
                                // API credentials.
                                await BuildJsonForTedarikciAsync(
                                    magazaAdi: magazaAdi,
                                    magazaId: magazaId,
                                    tedarikci: tdk,
                                    apiKey: apiKey,
                                    apiSecretKey: apiSecretKey);

                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"✔ [TY] {magazaAdi} / {tdk} gönderimi tamamlandı.\n");
                            }
                            catch (Exception exSend)
                            {
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"[TY] Gönderim hatası ({magazaAdi} / {tdk}): {exSend.Message}\n");
                            }
                            finally
                            {
                                // Releasing in finally is required. If a pair exited without
                                // releasing, the next WaitAsync in the loop would wait forever and
                                // the run would never finish.
                                throttler.Release();
                            }
                        });
                        tasks.Add(t);
                    }
                }

                // Each task catches its own exceptions, so WhenAll here only waits for them all to
                // finish; the completion line is logged after the last pair ends.
                await Task.WhenAll(tasks);
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[TY] Toplu ürün gönderimi tamamlandı.\n");
            }
            catch (Exception ex)
            {
                // This catches anything thrown outside the per-pair tasks, such as an error while
                // building the loop. The menu item is still re-enabled below.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[TY] Toplu gönderimde beklenmeyen hata: {ex.Message}\n");
            }
            finally
            {
                if(sender is ToolStripMenuItem mi2)
                    mi2.Enabled = true;
            }
        }

        //-----------------------------------------
        //  Stok Güncelleme
        //-----------------------------------------
        private async void tamStokGüncellemeManuelToolStripMenuItem_Click(
            object sender, EventArgs e)
        {
            // The flag blocks a repeat start while a run is in progress, even if the click comes
            // from another item. Click handlers run on the UI thread, so the check and the set
            // below cannot interleave with another click.
            if (_tamStokGuncellemeParalelCalisiyor)
            {
                // Zaten çalışıyorsa ikinci defa tetikleme
                return;
            }

            _tamStokGuncellemeParalelCalisiyor = true;

            if(sender is ToolStripMenuItem mi)
                mi.Enabled = false;

            try
            {
                // Any exception from the parallel update is logged here instead of escaping the
                // async void handler, where it could bring down the application.
                await StartTamStokGuncellemeParallelAsync();
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(
                    richTextBox1,
                    "[HATA] Paralel stok güncellemede beklenmeyen hata: " + ex.Message + "\r\n");
            }
            finally
            {
                if(sender is ToolStripMenuItem mi2)
                    mi2.Enabled = true;

                // The flag is cleared last, after the item is re-enabled, so a new run is allowed
                // only after this one has fully ended or failed.
                _tamStokGuncellemeParalelCalisiyor = false;
            }
        }

    }
}
