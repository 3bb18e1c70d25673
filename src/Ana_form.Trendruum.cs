/*
 * Builds and refreshes the Trendruum marketplace menu on the main form, and runs a full
 * stock-and-price update across every listed marketplace at once. The all-marketplace run is
 * guarded by an interlocked flag and asks for confirmation first. It then starts one task per
 * marketplace and waits for all of them; as each task ends it records a result and removes its
 * name from a shared list, and these drive the menu item's progress text and the final summary.
 * The Trendruum menu is created once, and each time its dropdown opens, the store and supplier
 * submenus are rebuilt from a remote store list plus supplier records looked up per store.
 * Supplier names are produced as formatted text lines and parsed back by prefix into menu items
 * whose Tag carries the store's credentials for the click handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// The fixed menu text; it is also the confirmation dialog title and is restored over the
        /// progress text once a run ends.
        /// </summary>
        private const string TumPazaryerleriTamMetni = "Tüm Pazaryerlerinde Tam Stok + Fiyat Güncelle";
        private ToolStripMenuItem _tumPazaryerleriTamOgesi;
        /// <summary>
        /// 0 when idle and 1 while a run is active; it is an int so Interlocked can test and set it
        /// atomically.
        /// </summary>
        private int _tumPazaryerleriTamCalisiyor;

        private const string TrendruumAboneliksizUrl =
            "https://api.pazaryeri-servis.example/opencart_pazaryeri_entegrasyonu/trendruum/trendruum_aboneligi_bitmemis_magazalar.php";

        internal ToolStripMenuItem pzTrendruumMenuItem;
        private ToolStripMenuItem trendruumMagazaEkleToolStripMenuItem;
        private ToolStripMenuItem trendruumUrunGonderToolStripMenuItem;
        private ToolStripMenuItem trendruumStokFiyatToolStripMenuItem;
        private ToolStripMenuItem trendruumTamStokFiyatToolStripMenuItem;
        /// <summary>
        /// Holds the single store form, so a second click brings it forward instead of opening
        /// another.
        /// </summary>
        private Trendruum_magaza_ekle _trendruumMagazaEkleFormu;
        /// <summary>
        /// Re-entrancy flag for btnTrendruum_Click, kept true while the submenus are rebuilt across
        /// awaits.
        /// </summary>
        private bool _trendruumMenuDolduruluyor;

        private async Task TumPazaryerleriTamBaslatAsync()
        {
            // CompareExchange sets the flag to 1 only if it was 0 and returns the previous value,
            // so a call made while a run is active returns at once without showing any dialog.
            if (System.Threading.Interlocked.CompareExchange(ref _tumPazaryerleriTamCalisiyor, 1, 0) != 0)
            {
                return;
            }

            if (_tumPazaryerleriTamOgesi != null)
            {
                // Disabled before the dialog so the item can't be clicked again; the finally block
                // re-enables it even when the user answers No, because that return is inside the
                // try.
                _tumPazaryerleriTamOgesi.Enabled = false;
            }

            try
            {
                string onay =
                    "Bütün pazaryerlerindeki bütün mağazalarınız için tam stok + fiyat güncellemesi başlatılacak." + Environment.NewLine + Environment.NewLine +
                    "Trendyol, Hepsiburada, N11, Pazarama, PttAVM, İdefix, ÇiçekSepeti, Amazon ve Trendruum aynı anda çalışır; Pazarama'da önce stok, bitince fiyat güncellenir." + Environment.NewLine + Environment.NewLine +
                    "Kritik stok altındaki, kara listedeki, kâr oranı ya da fiyatı olmayan ürünlerin stoğu SIFIRLANIR (satışa kapanır)." + Environment.NewLine + Environment.NewLine +
                    "Trendyol'un \"KDV girmeniz gerekmektedir\" diye reddettiği ürünler otomatik olarak ARŞİVE alınır." + Environment.NewLine + Environment.NewLine +
                    "Hepsi bitene kadar bu düğme kapalı kalır. Şu an zaten çalışan pazaryeri ikinci kez başlatılmaz." + Environment.NewLine + Environment.NewLine +
                    "Devam edilsin mi?";

                if (MessageBox.Show(this, onay, TumPazaryerleriTamMetni,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                // Each entry pairs a display name with a starter whose result is false when that
                // marketplace's full update was already running.
                var isler = new List<KeyValuePair<string, Func<Task<bool>>>>
                {
                    new KeyValuePair<string, Func<Task<bool>>>("Trendyol", () => TyTamGuncellemeBaslatAsync(false, true)),
                    new KeyValuePair<string, Func<Task<bool>>>("Hepsiburada", () => HbTumMagazalariEsitleAsync(true)),
                    new KeyValuePair<string, Func<Task<bool>>>("N11", () => N11TamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("Pazarama", () => PazaramaStokSonraFiyatTamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("PttAVM", () => PttAvmTamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("İdefix", () => IdefixTamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("ÇiçekSepeti", () => CiceksepetiTamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("Amazon", () => AmazonTamBaslatAsync()),
                    new KeyValuePair<string, Func<Task<bool>>>("Trendruum", () => TrendruumTamBaslatAsync())
                };

                // Names still running; each finished task removes its own name, so the gap between
                // this Count and the total gives the finished count shown on the menu item.
                var kalanlar = new List<string>(isler.Select(x => x.Key));
                // Keys are compared ordinally, so names with characters such as İ or Ç match
                // exactly as written.
                var sonuclar = new Dictionary<string, string>(StringComparer.Ordinal);
                var toplamSure = System.Diagnostics.Stopwatch.StartNew();

                TumPazaryerleriDurumYaz(isler.Count, kalanlar);

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "\n=== [TÜM PAZARYERLERİ] TAM STOK + FİYAT GÜNCELLEME BAŞLADI (" + string.Join(", ", kalanlar) + ") ===\n");

                // Every starter is invoked here with no await in between, so the marketplaces run
                // concurrently; WhenAll then waits for all of them.
                var calismalar = new List<Task>();
                foreach (var is_ in isler)
                {
                    calismalar.Add(TumPazaryerleriBiriniCalistirAsync(is_.Key, is_.Value, isler.Count, kalanlar, sonuclar));
                }

                // Exceptions thrown by a starter are caught inside
                // TumPazaryerleriBiriniCalistirAsync, so one failing marketplace is recorded as an
                // error instead of stopping the others from recording results.
                await Task.WhenAll(calismalar);

                // The summary follows the list's original order; a name with no entry in sonuclar
                // is shown as "?".
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "\n=== [TÜM PAZARYERLERİ] TAM STOK + FİYAT GÜNCELLEME BİTTİ (" + TumPazaryerleriSure(toplamSure.Elapsed) + ") ===\n" +
                    string.Concat(isler.Select(x =>
                        "   " + x.Key + ": " + (sonuclar.ContainsKey(x.Key) ? sonuclar[x.Key] : "?") + "\n")));
            }
            catch (Exception ex)
            {
                // Catches failures from the dialog, the setup or the logging; the message passes
                // through GunlukMaskesi.Maskele before it is logged.
                TumPazaryerleriLog("HATA: " + GunlukMaskesi.Maskele(ex.Message));
            }
            finally
            {
                if (_tumPazaryerleriTamOgesi != null && !_tumPazaryerleriTamOgesi.IsDisposed)
                {
                    _tumPazaryerleriTamOgesi.Text = TumPazaryerleriTamMetni;
                    _tumPazaryerleriTamOgesi.ToolTipText =
                        "Bütün pazaryerlerindeki bütün mağazalarınızın stok ve fiyatlarını tek seferde günceller.";
                    _tumPazaryerleriTamOgesi.Enabled = true;
                }

                // Cleared last, after the item is restored, so a new run can start only once the
                // item is enabled with its normal text.
                System.Threading.Interlocked.Exchange(ref _tumPazaryerleriTamCalisiyor, 0);
            }
        }

        /// <summary>
        /// Runs one marketplace, timed from its own start, and turns the outcome into a result
        /// string: the elapsed time when the starter returns true, an "already running" note when
        /// it returns false, or the masked exception message.
        /// </summary>
        private async Task TumPazaryerleriBiriniCalistirAsync(string ad, Func<Task<bool>> baslat, int toplam, List<string> kalanlar, Dictionary<string, string> sonuclar)
        {
            var bekleyen = System.Diagnostics.Stopwatch.StartNew();
            string sonuc;
            try
            {
                bool acildi = await baslat();
                sonuc = acildi ? "bitti (" + TumPazaryerleriSure(bekleyen.Elapsed) + ")" : "zaten çalışıyordu, ikinci kez başlatılmadı";
            }
            catch (Exception ex)
            {
                sonuc = "HATA — " + GunlukMaskesi.Maskele(ex.Message);
            }

            // The result is stored before the name is removed, so a marketplace that shows as
            // finished in the progress already has its summary line.
            sonuclar[ad] = sonuc;
            kalanlar.Remove(ad);
            // Lists the names still running, or ends with a period when this was the last one.
            TumPazaryerleriLog(ad + " " + sonuc + (kalanlar.Count > 0 ? ". Süren: " + string.Join(", ", kalanlar) : "."));
            TumPazaryerleriDurumYaz(toplam, kalanlar);
        }

        /// <summary>
        /// Example: with 9 marketplaces and 3 left, the text reads "(6/9 bitti)" and the tooltip
        /// lists the 3 running names; the tooltip is empty once all have finished.
        /// </summary>
        private void TumPazaryerleriDurumYaz(int toplam, List<string> kalanlar)
        {
            // The item may be absent, or disposed if the form closes mid-run; progress is then
            // skipped silently.
            if (_tumPazaryerleriTamOgesi == null || _tumPazaryerleriTamOgesi.IsDisposed)
            {
                return;
            }

            _tumPazaryerleriTamOgesi.Text = "Tam Stok + Fiyat çalışıyor (" + (toplam - kalanlar.Count) + "/" + toplam + " bitti)";
            _tumPazaryerleriTamOgesi.ToolTipText = kalanlar.Count == 0 ? "" : "Süren: " + string.Join(", ", kalanlar);
        }

        /// <summary>
        /// Returns the store's suppliers as text, one "   - name" line each, or a single
        /// parenthesized line when there are none; both loaders below parse this text back by the "
        /// - " prefix.
        /// </summary>
        private async Task<string> TrendruumTedarikciSatirlariAsync(string magazaForDb)
        {
            var tedarikciler = await PlatformMagazaTedarikcileriAsync("Trendruum", magazaForDb);
            if (tedarikciler.Count == 0)
            {
                return "   (Herhangi bir tedarikçi kaydı yok)\n";
            }

            var sb = new StringBuilder();
            foreach (var t in tedarikciler)
            {
                sb.Append("   - ").Append(t).Append("\n");
            }

            return sb.ToString();
        }

        internal void EnsureTrendruumMenu()
        {
            // Idempotent: once the top item exists, later calls do nothing, so each handler is
            // attached only once.
            if (pzTrendruumMenuItem != null) return;

            trendruumMagazaEkleToolStripMenuItem = new ToolStripMenuItem("Mağaza Ekle / Görüntüle");
            trendruumMagazaEkleToolStripMenuItem.Click += trendruumMagazaEkleToolStripMenuItem_Click;

            trendruumUrunGonderToolStripMenuItem = new ToolStripMenuItem("Trendruum 'a Ürünleri Gönder (Manuel)");
            trendruumStokFiyatToolStripMenuItem = new ToolStripMenuItem("Stok Fiyat Güncelle (Manuel)");
            trendruumTamStokFiyatToolStripMenuItem = new ToolStripMenuItem("Tam Stok Fiyat Güncelleme (Manuel)");
            // Full-update handler: the item is disabled during the run, and a false result,
            // meaning a full Trendruum run is already active (for example one started by the
            // all-marketplace run), shows a warning instead.
            trendruumTamStokFiyatToolStripMenuItem.Click += async (s2, e2) =>
            {
                trendruumTamStokFiyatToolStripMenuItem.Enabled = false;
                try
                {
                    if (!await TrendruumTamBaslatAsync())
                        TamZatenCalisiyorUyarisi("Trendruum");
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM][ERR] " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                }
                finally { trendruumTamStokFiyatToolStripMenuItem.Enabled = true; }
            };

            pzTrendruumMenuItem = new ToolStripMenuItem("Trendruum");
            pzTrendruumMenuItem.DropDownItems.Add(trendruumMagazaEkleToolStripMenuItem);
            pzTrendruumMenuItem.DropDownItems.Add(trendruumUrunGonderToolStripMenuItem);
            pzTrendruumMenuItem.DropDownItems.Add(trendruumStokFiyatToolStripMenuItem);
            pzTrendruumMenuItem.DropDownItems.Add(trendruumTamStokFiyatToolStripMenuItem);
            // Every time the dropdown opens, the submenus are rebuilt from fresh data by calling
            // the button handler with a null sender.
            pzTrendruumMenuItem.DropDownOpening += (s, e) => btnTrendruum_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Declared async void because it is an event handler; its exceptions are swallowed by the
        /// catch below.
        /// </summary>
        private async void btnTrendruum_Click(object sender, EventArgs e)
        {
            EnsureTrendruumMenu();
            // If the dropdown opens again while an earlier rebuild is still awaiting, the call
            // returns here instead of rebuilding twice.
            if (_trendruumMenuDolduruluyor) return;
            _trendruumMenuDolduruluyor = true;

            try
            {
                // Cleared before loading, so an empty or failed load leaves only the placeholder
                // item rather than stale stores.
                trendruumUrunGonderToolStripMenuItem.DropDownItems.Clear();

                var itemsToAdd = await LoadTrendruumMagazalarAndTedarikcilerAsync();
                if (itemsToAdd == null || itemsToAdd.Count == 0)
                {
                    var emptyUrun = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    emptyUrun.Enabled = false;
                    trendruumUrunGonderToolStripMenuItem.DropDownItems.Add(emptyUrun);
                }
                else
                {
                    for (int i = 0; i < itemsToAdd.Count; i++)
                        trendruumUrunGonderToolStripMenuItem.DropDownItems.Add(itemsToAdd[i]);
                }

                trendruumStokFiyatToolStripMenuItem.DropDownItems.Clear();

                var manuelItemsToAdd = await LoadTrendruumMagazalarAndTedarikciler_ManualUpdateAsync();
                if (manuelItemsToAdd == null || manuelItemsToAdd.Count == 0)
                {
                    var empty = new ToolStripMenuItem("(Mağaza bulunamadı)");
                    empty.Enabled = false;
                    trendruumStokFiyatToolStripMenuItem.DropDownItems.Add(empty);
                    // This return still runs the finally block, so the flag is reset.
                    return;
                }

                for (int i = 0; i < manuelItemsToAdd.Count; i++)
                    trendruumStokFiyatToolStripMenuItem.DropDownItems.Add(manuelItemsToAdd[i]);
            }
            catch
            {
                // ignore (menü bir sonraki açılışta yeniden doldurulur)
            }
            finally
            {
                _trendruumMenuDolduruluyor = false;
            }
        }

        private void trendruumMagazaEkleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A closed form is disposed, so a new instance is created in that case; otherwise the
            // existing one is brought to the front.
            if (_trendruumMagazaEkleFormu == null || _trendruumMagazaEkleFormu.IsDisposed)
            {
                _trendruumMagazaEkleFormu = new Trendruum_magaza_ekle();
                _trendruumMagazaEkleFormu.Show();
            }
            else
            {
                _trendruumMagazaEkleFormu.BringToFront();
            }
        }

        /// <summary>
        /// Builds the store-to-supplier submenu used for sending products: one item per store from
        /// the remote list, each with one clickable child per supplier. A failed or empty fetch
        /// returns an empty list, which the caller turns into a placeholder.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadTrendruumMagazalarAndTedarikcilerAsync()
        {
            var itemsToAdd = new List<ToolStripMenuItem>();

            string url = TrendruumAboneliksizUrl;
            string token = GlobalSettings.Token;

            JArray magazalar = null;
            try
            {
                magazalar = await FetchMagazalarAsync(url, token);
            }
            catch
            {
                return itemsToAdd;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                return itemsToAdd;
            }

            foreach (var m in magazalar)
            {
                // A missing key yields null through the null-conditional operator, and string
                // concatenation then shows that name or ID as empty in the label.
                string magazaAdi = m["magaza_adi"]?.ToString();
                string magazaId = m["magaza_id"]?.ToString();
                string apiKey = m["api_key"]?.ToString();
                string apiSecretKey = m["api_secret_key"]?.ToString();

                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                var magazaItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");

                // Mağazanın Trendruum tedarikçilerini DB'den çek
                string tedarikcilerForMagaza = await TrendruumTedarikciSatirlariAsync(magazaForDb);
                // RemoveEmptyEntries drops the empty piece after the trailing newline.
                var tedarikciSatirlari = tedarikcilerForMagaza.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool anyTedarikci = false;

                foreach (var tLine in tedarikciSatirlari)
                {
                    // Only supplier lines carry this prefix; the "no supplier record" line starts
                    // with "   (", so it is skipped and anyTedarikci stays false.
                    if (tLine.StartsWith("   - "))
                    {
                        anyTedarikci = true;
                        // Substring(5) strips the five-character "   - " prefix; for example the
                        // line "   - ABC " becomes "ABC" after Trim.
                        string tedarikciAdi = tLine.Substring(5).Trim();

                        var tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);
                        // The anonymous-type Tag carries the store identity and API credentials to
                        // TrendruumTedarikciItem_Click through the clicked item.
                        tedarikciItem.Tag = new
                        {
                            EndPoint = "Trendruum",
                            MagazaAdi = magazaAdi,
                            MagazaId = magazaId,
                            Tedarikci = tedarikciAdi,
                            ApiKey = apiKey,
                            ApiSecretKey = apiSecretKey
                        };
                        tedarikciItem.Click += TrendruumTedarikciItem_Click;

                        magazaItem.DropDownItems.Add(tedarikciItem);
                    }
                }

                if (!anyTedarikci)
                {
                    // This placeholder has no click handler.
                    var emptyTitem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(emptyTitem);
                }

                itemsToAdd.Add(magazaItem);
            }

            return itemsToAdd;
        }

        /// <summary>
        /// Performs the same store and supplier lookup as the loader above, but each supplier item
        /// gets two children, one for a manual stock update and one for a manual price update.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadTrendruumMagazalarAndTedarikciler_ManualUpdateAsync()
        {
            var itemsToAdd = new List<ToolStripMenuItem>();

            string url = TrendruumAboneliksizUrl;
            string token = GlobalSettings.Token;

            JArray magazalar = null;
            try
            {
                magazalar = await FetchMagazalarAsync(url, token);
            }
            catch
            {
                return itemsToAdd;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                return itemsToAdd;
            }

            foreach (var m in magazalar)
            {
                string magazaAdi = m["magaza_adi"]?.ToString();
                string magazaId = m["magaza_id"]?.ToString();
                string apiKey = m["api_key"]?.ToString();
                string apiSecretKey = m["api_secret_key"]?.ToString();

                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                var magazaItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");

                // Mağazanın Trendruum tedarikçilerini DB'den çek
                string tedarikcilerForMagaza = await TrendruumTedarikciSatirlariAsync(magazaForDb);
                var tedarikciSatirlari = tedarikcilerForMagaza.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool anyTedarikci = false;

                foreach (var tLine in tedarikciSatirlari)
                {
                    if (tLine.StartsWith("   - "))
                    {
                        anyTedarikci = true;
                        string tedarikciAdi = tLine.Substring(5).Trim();

                        var tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);

                        // A single tag object is shared by both child items, so both handlers
                        // receive the same store and supplier data.
                        var tag = new
                        {
                            EndPoint = "Trendruum",
                            MagazaAdi = magazaAdi,
                            MagazaId = magazaId,
                            Tedarikci = tedarikciAdi,
                            ApiKey = apiKey,
                            ApiSecretKey = apiSecretKey
                        };

                        // STOK GÜNCELLE (Manuel)
                        var stokItem = new ToolStripMenuItem("Stok Güncelle (Manuel)");
                        stokItem.Tag = tag;
                        stokItem.Click += TrendruumManuelStok_Click;

                        // FİYAT GÜNCELLE (Manuel)
                        var fiyatItem = new ToolStripMenuItem("Fiyat Güncelle (Manuel)");
                        fiyatItem.Tag = tag;
                        fiyatItem.Click += TrendruumManuelFiyat_Click;

                        tedarikciItem.DropDownItems.Add(stokItem);
                        tedarikciItem.DropDownItems.Add(fiyatItem);
                        magazaItem.DropDownItems.Add(tedarikciItem);
                    }
                }

                if (!anyTedarikci)
                {
                    var emptyTitem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(emptyTitem);
                }

                itemsToAdd.Add(magazaItem);
            }

            return itemsToAdd;
        }
    }
}
