/*
 * Runs the automatic store-and-supplier update loop and builds the Pazarama bulk and manual update
 * menus. A timer tick stops the timer and runs a full pass on a worker thread. The pass walks each
 * store menu item's supplier sub-items in order and builds price and inventory JSON for each one.
 * It drops a store's remaining suppliers once an authorization error appears, and it restarts the
 * timer only if stop was not pressed meanwhile. Clicking the Pazarama picture box rebuilds three
 * submenus from the subscription service, and the bulk stock and price items compare the stores
 * one after another. A shared table hands out one single-slot semaphore per trimmed API key, and a
 * local SQLite table holds the suppliers chosen for a platform and store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Security.Cryptography;
using static Opencart_Pazaryeri_Entegrasyonu.Ana_form;
using Exception = System.Exception;
using System.IO.Compression;
using System.Threading;

// WebView2 / WebView2.Core namespace'leri
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;



using OpenAI.Images;
using System.Drawing.Imaging;
using System.ClientModel;
using Microsoft.CSharp.RuntimeBinder;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Keys are trimmed and null becomes the empty key, so " abc " and "abc" get the very same
        /// semaphore. GetOrAdd keeps only one stored instance per key, so every caller for a seller
        /// shares a lock with a count of one.
        /// </summary>
        internal static SemaphoreSlim PazaramaSaticiKilidi(string apiKey)
        {
            string anahtar = (apiKey ?? "").Trim();
            return _pazaramaSaticiKilitleri.GetOrAdd(anahtar, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Returns the supplier names saved for this platform and store key, in reader order. Blank
        /// names are dropped, and the result is an empty list when nothing matches.
        /// </summary>
        private List<string> GetPttAvmTedarikcilerForMagaza(string platform, string magazaKey)
        {
            List<string> results = new List<string>();
            try
            {
                // The relative file name is resolved against the process's current directory, not
                // the executable's folder.
                string connStr = "Data Source=opencartdb.sqlite;Version=3;";
                using (SQLiteConnection conn = new SQLiteConnection(connStr))
                {
                    conn.Open();
                    string query = @"SELECT tedarikci 
                                     FROM magaza_tedarikci_secimi 
                                     WHERE platform = @platform AND magaza = @magaza";
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        // Both values are bound as parameters, so quotes in store or platform
                        // names cannot change the query.
                        cmd.Parameters.AddWithValue("@platform", platform);
                        cmd.Parameters.AddWithValue("@magaza", magazaKey);
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string t = rdr["tedarikci"].ToString();
                                if (!string.IsNullOrWhiteSpace(t))
                                {
                                    results.Add(t);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any error the user sees a message box, and the names read before the failure
                // are still returned.
                MessageBox.Show("Tedarikçi verileri alınamadı: " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Starts as true and is set to false only by the start menu item. This lets a pass that
        /// ends after stop was pressed leave the timer off.
        /// </summary>
        private bool _timer2Durduruldu = true;

        private void timer2_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps further ticks from starting an overlapping pass while the async
            // work runs. The timer is restarted only in the finally block below.
            timer2.Stop();

            // The pass runs fire-and-forget on the thread pool, and every exception is caught
            // inside and written to the log box.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ProcessAllStoresAndSuppliersUpdatesAsync();
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "Genel güncelleme hatası: " + ex.Message + Environment.NewLine);
                }
                finally
                {
                    // The restart is posted to the UI thread and is skipped if the form is
                    // disposed or has no handle. The stop flag is read at that moment, so pressing
                    // stop during a pass keeps the timer stopped.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)(() => { if (!_timer2Durduruldu) timer2.Start(); }));
                }
            });
        }

        /// <summary>
        /// When no list is passed, the store items are loaded first. Stores and their suppliers are
        /// handled strictly one after another, and one supplier's error does not stop the others
        /// unless it is an authorization error.
        /// </summary>
        private async Task ProcessAllStoresAndSuppliersUpdatesAsync(List<ToolStripMenuItem> tasks = null)
        {
            // Menüden veya DB'den gelen görevler
            tasks = tasks ?? await LoadMagazalarAndTedarikcilerAsync();

            // Basitçe tasks'i sırayla dolaş
            foreach (var taskItem in tasks)
            {

                // Dynamic binding needs the Tag object to expose members named exactly magazaAdi,
                // magazaId, apiKey and apiSecretKey. Member names are case-sensitive here.
                dynamic tag = taskItem.Tag;

                string magazaAdi = tag.magazaAdi;
                string magazaId = tag.magazaId;
                string apiKey = tag.apiKey;
                string apiSecretKey = tag.apiSecretKey;

                // Reset for each store, so an authorization failure in one store never skips
                // suppliers of the next.
                bool magazayiAtla = false;

                foreach (var subItem in taskItem.DropDownItems)
                {
                    // Separators and items without a Tag are passed over. Only tagged menu items
                    // count as suppliers.
                    if (subItem is ToolStripMenuItem supItem && supItem.Tag != null)
                    {
                        // The check runs at the next tagged supplier, so every supplier after the
                        // failing one in this store is skipped.
                        if (magazayiAtla)
                            break;

                        dynamic tag2 = supItem.Tag;
                        string tedarikci = tag2.Tedarikci;

                        try
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"► {magazaAdi} / {tedarikci} güncellemesi başlıyor..." + Environment.NewLine);

                            // Only the length of the returned string is logged. A supplier counts
                            // as done once this call returns without throwing.
                            string jsonBody = await BuildJsonForTedarikciPriceAndInventoryAsync(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey);
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"  → JSON hazırlandı ({jsonBody.Length} karakter){Environment.NewLine}");
                        }
                        catch (Exception ex)
                        {
                            // ToString includes inner exceptions and the stack trace, so the
                            // authorization check also sees status text nested in inner
                            // exceptions. The log line shows only the message.
                            string hataMetni = ex.ToString();
                            UIThreadHelper.AppendTextSafe(richTextBox1, "✖ " + magazaAdi + " / " + tedarikci + " güncellemesinde hata: " + ex.Message + Environment.NewLine);

                            if (IsUnauthorizedError(hataMetni))
                            {
                                // Aynı mağazanın diğer tedarikçileri de aynı (bozuk) apiSecretKey'i kullanıyor;
                                // onları tek tek denemek erişim engeli/rate limit riski taşıyor, geçersiz.
                                UIThreadHelper.AppendTextSafe(richTextBox1, $"✖ {magazaAdi} mağazasının API bilgileri geçersiz. Bu mağazanın diğer tedarikçileri atlanıyor, sonraki mağazaya geçiliyor." + Environment.NewLine);
                                magazayiAtla = true;
                            }
                        }
                    }
                }
            }

            // Printed after every pass, even when some suppliers failed or stores were skipped.
            UIThreadHelper.AppendTextSafe(richTextBox1, "Tüm mağaza ve tedarikçi güncellemeleri tamamlandı." + Environment.NewLine);


          
        }

        /// <summary>
        /// API'nin ResponseMessage metninden "401"/"Unauthorized"/"Yetkilendirme" geçiyor mu
        /// kontrol eder. HTTP durum kodu satışın alt katmanında ResponseMessage içine
        /// gömülerek geliyor (ör. '"ResponseCode":401,"ResponseMessage":...'), bu yüzden
        /// iletideki metinden yakalıyoruz.
        /// </summary>
        private static bool IsUnauthorizedError(string hataMetni)
        {
            // Null, empty or whitespace-only text is never treated as an authorization failure.
            if (string.IsNullOrWhiteSpace(hataMetni))
                return false;

            // Any of the four fragments anywhere in the text matches, ignoring case. For example,
            // "UNAUTHORIZED" or "\"ResponseCode\":401" both return true.
            return hataMetni.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0
                || hataMetni.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                || hataMetni.IndexOf("Yetkilendirme işlemi başarısız", StringComparison.OrdinalIgnoreCase) >= 0
                || hataMetni.IndexOf("auth.failed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void başlatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The flag is cleared before starting, so the finally block of the first pass will
            // start the timer again.
            _timer2Durduruldu = false;
            timer2.Start();
        }

        private void durdurToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A pass already running finishes normally, but its finally block then sees the flag
            // and leaves the timer stopped.
            _timer2Durduruldu = true;
            timer2.Stop();
        }

        /// <summary>
        /// Pazarama toplu manuel güncelleme - pictureBox15 alt menüsü
        /// toolStripMenuItem25: Tüm mağazalar otomatik stok/fiyat
        /// toolStripMenuItem21: Tüm mağazalar manuel stok/fiyat
        /// </summary>
        private async void pictureBox15_Click(object sender, EventArgs e)
        {
            // Every failure while building the menus is swallowed, so a menu may end up only
            // partly filled with no message shown.
            try
            {
                if (contextMenuStrip7.Visible)
                    contextMenuStrip7.Close();

                // Clearing before filling keeps repeated clicks from stacking duplicate store
                // entries.
                toolStripMenuItem25.DropDownItems.Clear();
                var pazaramaMagazalar = await LoadPazaramaMagazalarAndTedarikcilerAsync();
                if (pazaramaMagazalar != null && pazaramaMagazalar.Count > 0)
                {
                    for (int i = 0; i < pazaramaMagazalar.Count; i++)
                        toolStripMenuItem25.DropDownItems.Add(pazaramaMagazalar[i]);
                }
                else
                {
                    // A disabled placeholder shows that the store list came back empty or the
                    // fetch failed.
                    var bos = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    bos.Enabled = false;
                    toolStripMenuItem25.DropDownItems.Add(bos);
                }

                toolStripMenuItem21.DropDownItems.Clear();
                var pazarama_manualMenuItems_21 = await LoadPazaramaMagazalarAndTedarikciler_ManualUpdateAsync();
                if (pazarama_manualMenuItems_21 != null && pazarama_manualMenuItems_21.Count > 0)
                {
                    for (int i = 0; i < pazarama_manualMenuItems_21.Count; i++)
                        toolStripMenuItem21.DropDownItems.Add(pazarama_manualMenuItems_21[i]);
                }
                else
                {
                    var bos = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    bos.Enabled = false;
                    toolStripMenuItem21.DropDownItems.Add(bos);
                }

                // The two bulk items are created fresh on each click with their handlers attached,
                // and the old items are removed with Clear.
                tamStokFiyatGüncellemeManuelToolStripMenuItem.DropDownItems.Clear();
                var itemAutoStok = new ToolStripMenuItem("Tüm Mağazalar Otomatik STOK Güncelle");
                itemAutoStok.Click += PazaramaTopluStok_Click;
                var itemAutoFiyat = new ToolStripMenuItem("Tüm Mağazalar Otomatik FİYAT Güncelle");
                itemAutoFiyat.Click += PazaramaTopluFiyat_Click;
                tamStokFiyatGüncellemeManuelToolStripMenuItem.DropDownItems.Add(itemAutoStok);
                tamStokFiyatGüncellemeManuelToolStripMenuItem.DropDownItems.Add(itemAutoFiyat);
            }
            catch
            {
            }
        }

        private async void PazaramaTopluStok_Click(object sender, EventArgs e)
        {
            try
            {
                // False means a full run of this kind is already in progress, so only a warning is
                // shown and no second run starts.
                bool basladi = await PazaramaStokTamBaslatAsync();
                if (!basladi)
                    TamZatenCalisiyorUyarisi("Pazarama stok");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-STOK][HATA] " + ex.Message + "\n");
            }
        }

        private async void PazaramaTopluFiyat_Click(object sender, EventArgs e)
        {
            try
            {
                bool basladi = await PazaramaFiyatTamBaslatAsync();
                if (!basladi)
                    TamZatenCalisiyorUyarisi("Pazarama fiyat");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-FIYAT][HATA] " + ex.Message + "\n");
            }
        }

        private async Task PazaramaTamGuncellemeAsync(bool stokTuru)
        {
            // stokTuru true selects the stock run and false the price run. The label prefixes
            // every log line of this run.
            string etiket = stokTuru ? "[PZ-STOK]" : "[PZ-FIYAT]";
            UIThreadHelper.AppendTextSafe(richTextBox1,
                $"\n{etiket} Tüm mağazalar için KARŞILAŞTIRMALI {(stokTuru ? "stok" : "fiyat")} güncellemesi başlatılıyor (Pazarama'daki ilanlar okunur, yalnız farklar gönderilir; mağazalar sırayla)...\n");

            // The store list is loaded before switching threads. An empty or null list ends the
            // run after a log line.
            var magazaListesi = await LoadPazaramaMagazalarAndTedarikcilerAsync();
            if (magazaListesi == null || magazaListesi.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " Güncellenecek mağaza bulunamadı.\n");
                return;
            }

            // Stores are compared one after another on a worker thread. A failing store is logged
            // and the loop moves on, and the caller's await ends only after the last store.
            await Task.Run(async () =>
            {
                foreach (var magazaItem in magazaListesi)
                {
                    try
                    {
                        await PzMenudenMagazayiKarsilastirAsync(magazaItem, stokTuru);
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            etiket + "[HATA] " + magazaItem.Text + ": " + ex.Message + "\n");
                    }
                }

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "\n" + etiket + "[TAMAMLANDI] Tüm mağazaların " + (stokTuru ? "STOK" : "FİYAT") + " işlemleri bitti!\n");
            });
        }

        /// <summary>
        /// toolStripMenuItem21 (Pazarama manuel güncelleme) icin menu doldurur:
        ///   her Pazarama magaza + tedarikci icin:
        ///       Stok Guncelle (Manuel) / Fiyat Guncelle (Manuel)
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadPazaramaMagazalarAndTedarikciler_ManualUpdateAsync()
        {
            // Returns an empty list when the fetch throws or returns no rows. The caller then
            // shows its "(Mağaza bulunamadı)" placeholder.
            var itemsToAdd = new List<ToolStripMenuItem>();

            string url = "https://panel.example/opencart_pazaryeri_entegrasyonu/pazarama/pazarama_aboneligi_bitmemis_magazalar.php";
            string token = GlobalSettings.Token;

            JArray magazalarArray = null;
            try
            {
                // Network or parse errors are swallowed here and treated the same as having no
                // subscribed stores.
                magazalarArray = await FetchMagazalarAsync(url, token);
            }
            catch
            {
            }

            if (magazalarArray == null || magazalarArray.Count == 0)
                return itemsToAdd;

            foreach (var magazaRow in magazalarArray)
            {
                // A missing field becomes null, so a row without a name and id is shown as
                // "Mağaza:  (ID=)".
                string magazaAdi = magazaRow["magaza_adi"] != null ? magazaRow["magaza_adi"].ToString() : null;
                string magazaId = magazaRow["magaza_id"] != null ? magazaRow["magaza_id"].ToString() : null;
                string apiKey = magazaRow["api_key"] != null ? magazaRow["api_key"].ToString() : null;
                string apiSecretKey = magazaRow["api_secret_key"] != null ? magazaRow["api_secret_key"].ToString() : null;
                // The formatted name and id form the key used to look up this store's suppliers.
                string magazaDuzelt = FormatMagazaForDb(magazaAdi, magazaId);

                var magazaItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");
                magazaItem.Tag = new
                {
                    Platform = "Pazarama",
                    MagazaAdi = magazaAdi,
                    MagazaId = magazaId,
                    ApiKey = apiKey,
                    ApiSecretKey = apiSecretKey
                };

                string tedarikcilerMetin = await GetTedarikcilerListAsync(magazaDuzelt);
                // Lines are split on '\n' only, and empty lines are dropped. Any '\r' left at a
                // line end is removed later by Trim.
                var tedarikciSatirlari = tedarikcilerMetin.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool eklendi = false;
                for (int i = 0; i < tedarikciSatirlari.Length; i++)
                {
                    string satir = tedarikciSatirlari[i];
                    // Only lines beginning with three spaces, a dash and a space are supplier
                    // entries. Header and other lines are ignored.
                    if (!satir.StartsWith("   - "))
                        continue;

                    eklendi = true;
                    // Removes the five-character prefix, so "   - ABC " yields "ABC".
                    string tedarikciAdi = satir.Substring(5).Trim();

                    var tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);

                    // One tag object is shared by the stock and price items. The click handlers
                    // read these PascalCase members, which differ from the lowercase names read in
                    // the timer pass.
                    var tag = new
                    {
                        Platform = "Pazarama",
                        MagazaAdi = magazaAdi,
                        MagazaId = magazaId,
                        Tedarikci = tedarikciAdi,
                        ApiKey = apiKey,
                        ApiSecretKey = apiSecretKey
                    };

                    var stokManuel = new ToolStripMenuItem("Stok Güncelle (Manuel)");
                    stokManuel.Tag = tag;
                    stokManuel.Click += PazaramaManuelStok_Click;

                    var fiyatManuel = new ToolStripMenuItem("Fiyat Güncelle (Manuel)");
                    fiyatManuel.Tag = tag;
                    fiyatManuel.Click += PazaramaManuelFiyat_Click;

                    tedarikciItem.DropDownItems.Add(stokManuel);
                    tedarikciItem.DropDownItems.Add(fiyatManuel);

                    magazaItem.DropDownItems.Add(tedarikciItem);
                }

                // A store with no supplier lines still gets a placeholder entry with no click
                // handler, so its submenu is never empty.
                if (!eklendi)
                {
                    var bosLabel = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(bosLabel);
                }

                // Every store row is added, whether or not it has suppliers.
                itemsToAdd.Add(magazaItem);
            }

            return itemsToAdd;
        }
    }
}
