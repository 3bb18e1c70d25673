/*
 * Main window startup code. The constructor adds the extra menus, the question/answer button and
 * its count panel, then starts the WinForms timers for source reports and XML setup and creates
 * the System.Timers timers for stock/price and the question/answer chain. Ana_form_Load opens the
 * global connection, creates Timer_islemleri with callbacks for the scrolling text and the version
 * label, and starts the task queue. It then runs one question/answer pass and one stock/price pass
 * before starting the stock timer. Menu handlers reuse a live child form or open a new one.
 * pictureBox2_Click rebuilds four store/supplier submenus from one fetched tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BindingFlags = System.Reflection.BindingFlags;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private System.Text.StringBuilder _logBuffer = new System.Text.StringBuilder();
        private object _logLock = new object();

        private CancellationTokenSource _cts = new CancellationTokenSource();

        // ==== Ana pencerenin zamanlayıcıları, servisleri ve açtığı pencereler ====
        internal const string TyMagazaListesiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/trendyol_aboneligi_bitmemis_magazalar.php";
        /// <summary>
        /// Created in Ana_form_Load, so it stays null until the form has loaded.
        /// </summary>
        private Timer_islemleri timerIslemleri;
        private bool timerCalisiyor;
        private bool _isClosing;
        private bool _tamStokGuncellemeParalelCalisiyor;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can swap it atomically: 1 while a
        /// question/answer chain run holds it, 0 otherwise.
        /// </summary>
        private int _soruZinciriCalisiyor;
        /// <summary>
        /// Created in Ana_form_Load over the same "gorevler.sqlite" file name that XmlServisi
        /// receives there.
        /// </summary>
        private GorevKuyruguYoneticisi gorevKuyrugu;
        private KayanYaziControl kayanYaziControl;
        /// <summary>
        /// Fires every 20 minutes. Its handler stops it for the length of a run, so stock/price
        /// runs from this timer never overlap.
        /// </summary>
        private System.Timers.Timer _stockPriceTimer;
        /// <summary>
        /// Ticks every 2 minutes into SoruCevapZinciriAsync, which itself stops and restarts this
        /// timer around a run.
        /// </summary>
        private System.Timers.Timer _mobilCevapTimer;
        private OtoStokFiyat _otoStokFiyat;
        private HepsiburadaMagazaManager _magazaManager;
        /// <summary>
        /// Each child-form field holds at most one instance; the menu handlers replace it only
        /// after that form has been disposed.
        /// </summary>
        private Baglanti Baglanti;
        private Log_kayitlari Log_kayitlari;
        private Musteriler Musteriler;
        private GoogleDriveYedeklemeHizmeti GoogleDriveYedeklemeHizmeti;
        private HepsiburadaOtomatikStokVeFiyatGuncelleme _autoUpdater;
        private Site_siparisleri Site_siparisleri;
        private Urun_listesi Urunler_formu;
        private Urun_bazli_kategori_eslestirme Kategori_islemleri;
        private Marka_eslestirme Markalar;
        private Trendyol_magaza_ekle Trendyol_magaza_ekle;
        private Trendyol_urun_bazli_eslestirmecs Trendyol_urun_bazli_eslestirmecs;

        // ==== HEPSİBURADA ÖZET PANELİ — ilerleme + ele çalışanlar ====
        private volatile string _hbIlerleme = "";
        /// <summary>
        /// A concurrent dictionary with byte values, usable as a thread-safe set; keys match
        /// ignoring case, so "Shop" and "shop" are one entry.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _hbElleCalisanlar =
            new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // ==== TRENDYOL ÖZET PANELİ ====
        private volatile string _tyIlerleme = "";
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _tyElleCalisanlar =
            new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike the two dictionaries above, keys here compare ordinally, so entries that differ
        /// only in case are distinct.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _tamCalisanlar =
            new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Decides whether a log line goes to the developer log instead of richTextBox1. It returns
        /// true when the line, after leading whitespace is removed, starts with any prefix in
        /// _soruCevapIcOnekleri (case-insensitive) or contains either fixed phrase. Null or empty
        /// input returns false.
        /// </summary>
        private static bool SoruCevapIcSatiriMi(string m)
        {
            if (string.IsNullOrEmpty(m)) return false;
            // Trimming only matters for the prefix test; the two IndexOf checks below match
            // anywhere in the line.
            var t = m.TrimStart();
            foreach (var p in _soruCevapIcOnekleri)
                if (t.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            if (t.IndexOf("Görseller incelenemedi", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (t.IndexOf("Araştırma yapılamadı", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Soru/cevap zinciri aynı anda tek çalışmada kalır.
        private async Task<bool> SoruCevapZinciriAsync()
        {
            // Exchange returns the previous value. If it was already 1, another run holds the
            // flag, so this call returns false at once without touching the timer. Example: a
            // timer tick that arrives while Load's first pass is still running gets false.
            if (System.Threading.Interlocked.Exchange(ref _soruZinciriCalisiyor, 1) == 1) return false;
            try
            {
                // The 2-minute timer is paused during the run so ticks don't queue up behind it;
                // the try guards against a timer already disposed on form closing.
                try { _mobilCevapTimer.Stop(); } catch { }
                return await Opencart_Pazaryeri_Entegrasyonu.Services.SoruCevapZinciri.CalistirAsync();
            }
            catch
            {
                // Any exception from the chain is reported as false, the same result as a skipped
                // run.
                return false;
            }
            finally
            {
                // Stop followed by Start restarts the countdown, so the next tick comes a full two
                // minutes after this run ends, not after it began.
                try { _mobilCevapTimer.Start(); } catch { }
                // Runs in finally, so the flag is released even when the chain threw and the next
                // tick can run.
                System.Threading.Interlocked.Exchange(ref _soruZinciriCalisiyor, 0);
            }
        }

        public Ana_form()
        {
            // Must come first, because the lines below use designer-created controls such as
            // contextMenuStrip4, richTextBox1 and timer2.
            InitializeComponent();

            DoubleBuffered = true;

            HbEsitlemeMenusunuKur();
            TyEsitlemeMenusunuKur();
            DiskDurumunuKur();

            TrendyolSorularMenusunuKur();

            // The separator and guide item are appended after the designer items, so they show at
            // the bottom of the menu.
            contextMenuStrip4.Items.Add(new ToolStripSeparator());
            contextMenuStrip4.Items.Add(KilavuzDugmesi.MenuOgesi("yedekleme"));

            contextMenuStrip8.Items.Add(new ToolStripSeparator());
            contextMenuStrip8.Items.Add(KilavuzDugmesi.MenuOgesi("siparisler"));

            try
            {
                // The image is read from an "image" folder under the startup path. If the file is
                // absent, the designer image stays; any load error is swallowed.
                var pzPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "image", "pazaryerleri_v3.png");
                if (File.Exists(pzPath)) btnPazaryerleri.Image = System.Drawing.Image.FromFile(pzPath);
            }
            catch { /* görsel yoksa akışı etkilemez */ }

            var btnSoruCevap = new Button
            {
                Text = "Sor - Cevapla - Yardımlaş",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(130, 28),
                BackColor = Color.ForestGreen,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // Every click opens a new Soru_cevap window; unlike the menu forms, no instance is
            // kept or reused.
            btnSoruCevap.Click += (s3, e3) => new Soru_cevap().Show();
            Controls.Add(btnSoruCevap);
            // Places the button 12 px from the right and 8 px from the bottom of the client area.
            // Example: client 1200×700 with a 150×28 button gives (1038, 664).
            Action scHizala = () =>
            {
                btnSoruCevap.Location = new Point(this.ClientSize.Width - btnSoruCevap.Width - 12, this.ClientSize.Height - btnSoruCevap.Height - 8);
            };
            scHizala();
            // Re-aligned on SizeChanged because AutoSize can change the button width; the
            // Bottom|Right anchor then keeps it in place when the form resizes.
            btnSoruCevap.SizeChanged += (s3b, e3b) => scHizala();
            btnSoruCevap.BringToFront();

            // Started without await; each message it reports is appended to richTextBox1 with a
            // trailing newline through UIThreadHelper.AppendTextSafe.
            Opencart_Pazaryeri_Entegrasyonu.Services.MagazaDevirServisi.KaynakYoklamasiAsync(m =>
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, m + "\n");
            });

            // Holds the four count labels. Because its size comes from AutoSize, it is positioned
            // only after each refresh has filled it.
            var pnlScSayilar = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            this.Controls.Add(pnlScSayilar);
            pnlScSayilar.BringToFront();
            // Posts the "sayilar" action with the session token. If "success" is missing or false,
            // it returns before clearing, so the labels from the last good refresh stay.
            Func<Task> scSayilariGuncelle = async () =>
            {
                try
                {
                    // JObject.Parse throws on a non-JSON reply, and the bool cast below throws on
                    // a non-boolean "success"; the catch at the end absorbs both.
                    var r = JObject.Parse(await Opencart_Pazaryeri_Entegrasyonu.Services.OturumServisi.TokenluPostAsync(
                        "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/soru_cevap.php",
                        "{\"action\":\"sayilar\"}"));
                    if (r["success"] == null || !(bool)r["success"]) return;
                    // Clearing first keeps repeated refreshes from stacking labels.
                    pnlScSayilar.Controls.Clear();
                    var scFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    Action<string, Color> yaz = (metin, renk) =>
                    {
                        pnlScSayilar.Controls.Add(new Label
                        {
                            Text = metin,
                            ForeColor = renk,
                            AutoSize = true,
                            Font = scFont,
                            Margin = new Padding(0, 0, 12, 0)
                        });
                    };
                    // A missing field makes ?.ToString() return null, so the label shows only the
                    // suffix, e.g. " soru".
                    yaz(r["toplam"]?.ToString() + " soru", Color.FromArgb(31, 42, 68));
                    yaz(r["cevaplanmis"]?.ToString() + " cevaplanmış", Color.RoyalBlue);
                    yaz(r["onaylanan"]?.ToString() + " onaylı", Color.ForestGreen);
                    yaz(r["bekleyen"]?.ToString() + " cevap bekliyor", Color.Firebrick);
                    // PerformLayout makes AutoSize compute the panel width before it is used. The
                    // panel's right edge then sits 10 px left of the button and 5 px below its
                    // top. Example: button Left 1038 and panel width 400 gives X = 628.
                    pnlScSayilar.PerformLayout();
                    pnlScSayilar.Location = new Point(btnSoruCevap.Left - pnlScSayilar.Width - 10, btnSoruCevap.Top + 5);
                }
                catch { /* sayım yalnız bilgi amaçlı; kesilirse son değer görünür kalır */ }
            };
            // Counts load once when the form is first shown, then every 600000 ms (10 minutes).
            this.Shown += async (s4, e4) => await scSayilariGuncelle();
            var scSayilarTimer = new System.Windows.Forms.Timer { Interval = 600000 };
            scSayilarTimer.Tick += async (s5, e5) => await scSayilariGuncelle();
            scSayilarTimer.Start();

            var kaynak = new System.Windows.Forms.Timer { Interval = 120000 }; // açıldıktan kısa süre sonra bir kere, sonra altı saatte bir
            kaynak.Tick += async (s6, e6) =>
            {
                // The first tick comes 2 minutes after start and switches the interval to
                // 21,600,000 ms (six hours). It is set before the await, so the long interval
                // applies even if the send is slow or fails.
                kaynak.Interval = 6 * 3600 * 1000;
                await Opencart_Pazaryeri_Entegrasyonu.Services.KaynakBildirici.GonderAsync();
            };
            kaynak.Start();
            var xmlKurulumZamanlayici = new System.Windows.Forms.Timer { Interval = 90000 };
            xmlKurulumZamanlayici.Tick += async (s7, e7) =>
            {
                // First tick after 90 s. A message box appears only when SonucMetni returns
                // non-null and the form has not been disposed.
                xmlKurulumZamanlayici.Interval = 900000; // sonra 15 dk'da bir
                var ozet = Opencart_Pazaryeri_Entegrasyonu.Services.XmlKurulumServisi.SonucMetni(await Opencart_Pazaryeri_Entegrasyonu.Services.XmlKurulumServisi.KurulumlariAlVeUygulaAsync());
                if (ozet != null && !IsDisposed) MessageBox.Show(this, ozet, "XML Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            xmlKurulumZamanlayici.Start();
            Opencart_Pazaryeri_Entegrasyonu.Services.WebBotMotoru.Baslat(this);
            // timer2 gets a 5-second interval but is left disabled here.
            timer2.Interval = 5000;
            timer2.Enabled = false;
            // One HttpClient is handed to the Hepsiburada store manager, which the auto updater
            // then wraps.
            var httpClient = new HttpClient();
            _magazaManager = new HepsiburadaMagazaManager(httpClient);
            _autoUpdater = new HepsiburadaOtomatikStokVeFiyatGuncelleme(_magazaManager)
            {
                OutputRichTextBox = richTextBox1
            };
            _otoStokFiyat = new OtoStokFiyat(richTextBox1);
            // 20 minutes is 1,200,000 ms. AutoReset is true, but the handler stops and restarts
            // the timer, so the next run is counted from the end of the previous one.
            _stockPriceTimer = new System.Timers.Timer(TimeSpan.FromMinutes(20).TotalMilliseconds)
            {
                AutoReset = true
            };
            // Exceptions from the run are swallowed so that finally always restarts the timer.
            _stockPriceTimer.Elapsed += async (s, e) =>
            {
                _stockPriceTimer.Stop();
                try
                {
                    await _otoStokFiyat.ProcessTimer4TaskAsync(null);
                }
                catch (Exception)
                {
                }
                finally
                {
                    _stockPriceTimer.Start();
                }
            };
            // One log sink shared with three more services. Null lines are dropped, internal
            // question/answer lines go to the developer log, and the rest go to richTextBox1 while
            // it is alive. No newline is added here, unlike the source check log.
            Opencart_Pazaryeri_Entegrasyonu.Services.MobilCevapGondericisi.Gunluk = m =>
            {
                try
                {
                    if (m == null) return;
                    if (SoruCevapIcSatiriMi(m))
                        Opencart_Pazaryeri_Entegrasyonu.Services.GelistiriciGunlugu.Yaz(m);
                    else if (richTextBox1 != null && !richTextBox1.IsDisposed)
                        UIThreadHelper.AppendTextSafe(richTextBox1, m);
                }
                catch { }
            };
            _mobilCevapTimer = new System.Timers.Timer(TimeSpan.FromMinutes(2).TotalMilliseconds)
            {
                AutoReset = true
            };
            Opencart_Pazaryeri_Entegrasyonu.Services.MobilTaslakUretici.Gunluk = Opencart_Pazaryeri_Entegrasyonu.Services.MobilCevapGondericisi.Gunluk;
            Opencart_Pazaryeri_Entegrasyonu.Services.TrendyolOtomatikSoruCevap.Gunluk = Opencart_Pazaryeri_Entegrasyonu.Services.MobilCevapGondericisi.Gunluk;
            Opencart_Pazaryeri_Entegrasyonu.Services.PazaryeriOtomatikSoruCevap.Gunluk = Opencart_Pazaryeri_Entegrasyonu.Services.MobilCevapGondericisi.Gunluk;
            // Settings are loaded before the Elapsed handler is attached; the timer itself does
            // not start until Ana_form_Load.
            Opencart_Pazaryeri_Entegrasyonu.Services.SoruCevapZinciri.AyariYukle();
            // Elapsed runs on a pool thread; overlap with other runs is prevented by the
            // _soruZinciriCalisiyor flag, not by the timer.
            _mobilCevapTimer.Elapsed += async (s, e) => await SoruCevapZinciriAsync();

            this.FormClosing += (s, e) =>
            {
                // Stops both System.Timers timers on closing so their Elapsed handlers don't start
                // new work against a closing form.
                _stockPriceTimer.Stop();
                _stockPriceTimer.Dispose();
                try
                {
                    _mobilCevapTimer.Stop();
                    _mobilCevapTimer.Dispose();
                }
                catch { }
            };
        }

        private async void Ana_form_Load(object sender, System.EventArgs e)
        {

            try
            {
                // A connection setup failure is ignored and the rest of the load continues.
                GlobalConnection.InitializeConnection();

            }
            catch { }

            // TimerIslemleri sınıfını, asenkron başlatma için callback veriyoruz
            timerIslemleri = new Timer_islemleri(
                new XmlServisi("gorevler.sqlite"),
                async () =>
                {
                    // Arayüz iş parçasında çalıştır
                    if (elementHost1.InvokeRequired)
                    {
                        // The async lambda passed to Invoke returns at its first await, so Invoke
                        // does not wait for the whole scrolling-text refresh.
                        elementHost1.Invoke(new System.Windows.Forms.MethodInvoker(async () =>
                        {
                            await KayanYaziGuncelleAsync();
                        }));
                    }
                    else
                    {
                        await KayanYaziGuncelleAsync();
                    }
                },
                // Versiyon kontrolü sonucunu arayüze yansıt
                versiyon =>
                {
                    // Maps three outcomes. "Güncel" shows green with button1 hidden, and "Güncel
                    // Değil" shows red with button1 shown. Any other value, null included, shows
                    // the could-not-check text in red with button1 hidden.
                    Action a = () =>
                    {
                        if (versiyon == "Güncel")
                        {
                            label8.ForeColor = System.Drawing.Color.Green;
                            label8.Text = "Versiyonunuz Güncel";
                            button1.Visible = false;
                        }
                        else if (versiyon == "Güncel Değil")
                        {
                            label8.ForeColor = System.Drawing.Color.Red;
                            label8.Text = "Versiyonunuz Güncel Değil";
                            button1.Visible = true;
                        }
                        else
                        {
                            label8.ForeColor = System.Drawing.Color.Red;
                            label8.Text = "Versiyon Kontrolü Yapılamadı";
                            button1.Visible = false;
                        }
                    };
                    // Marshals the label update onto the UI thread when the callback arrives from
                    // another thread.
                    if (label8.InvokeRequired) label8.Invoke(a);
                    else a();
                    // The work above is synchronous, so an already completed task is returned.
                    return Task.CompletedTask;
                },
                label9);
            // Started only after timerIslemleri exists.
            Timer1.Start();


            gorevKuyrugu = new GorevKuyruguYoneticisi("gorevler.sqlite", richTextBox1);
            // Queue processing starts right away on the same SQLite file.
            gorevKuyrugu.GorevIslemeyiBaslat(); // Kuyruğu başlat

            // The timer starts before the immediate pass; both go through SoruCevapZinciriAsync,
            // so a tick that lands during the pass returns false.
            _mobilCevapTimer.Start();
            // Task.Run lets Load continue without waiting for the first question/answer pass.
            _ = Task.Run(() => SoruCevapZinciriAsync());

            // The first stock/price pass is awaited before the timer starts, so the first timed
            // run comes 20 minutes after this pass ends.
            await _otoStokFiyat.ProcessTimer4TaskAsync(null);
            _stockPriceTimer.Start();
        }

        /// <summary>
        /// Each call builds a new KayanYaziControl, replaces elementHost1's child with it, then
        /// loads announcements from the fetched store details text.
        /// </summary>
        private async Task KayanYaziGuncelleAsync()
        {
            kayanYaziControl = new KayanYaziControl();
            elementHost1.Child = kayanYaziControl;
            var dataReader = new MagazaDataReader();
            string responseText = await dataReader.FetchMagazaDetailsAsync();
            await kayanYaziControl.LoadAndCombineAnnouncementsAsync(responseText);
        }




        /// <summary>
        /// Opens the menu at the bottom-left corner of pictureBox1.
        /// </summary>
        private void PictureBox1_Click(object sender, EventArgs e)
        {
            // Sol-üst butonun altına açılır menü
            contextMenuStrip1.Show(pictureBox1, new Point(0, pictureBox1.Height));
        }

        // ------------------------------------------------
        // Menü öğelerine tıklanınca hangi form açılacak
        // ------------------------------------------------

        // 1) Bağlantı Formu
        private void ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Creates and shows the form when it was never opened or has been closed (disposed);
            // otherwise brings the open one forward. The form handlers below follow the same rule.
            if (Baglanti == null || Baglanti.IsDisposed)
            {
                Baglanti = new Baglanti();
                Baglanti.Show();
            }
            else
            {
                Baglanti.BringToFront();
            }
        }

        // 2) Site_siparisleri Formu
        private void ToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            if (Site_siparisleri == null || Site_siparisleri.IsDisposed)
            {
                Site_siparisleri = new Site_siparisleri();
                Site_siparisleri.Show();
            }
            else
            {
                Site_siparisleri.BringToFront();
            }
        }

        // 3) Log_kayitlari Formu
        private void ToolStripMenuItem6_Click(object sender, EventArgs e)
        {
            if (Log_kayitlari == null || Log_kayitlari.IsDisposed)
            {
                Log_kayitlari = new Log_kayitlari();
                Log_kayitlari.Show();
            }
            else
            {
                Log_kayitlari.BringToFront();
            }
        }

        // 4) Ürünler Formu
        private void ToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            if (Urunler_formu == null || Urunler_formu.IsDisposed)
            {
                Urunler_formu = new Urun_listesi();
                Urunler_formu.Show();
            }
            else
            {
                Urunler_formu.BringToFront();
            }
        }

        // 5) Kategori İşlemleri Formu
        private void toolStripMenuItem4_Click(object sender, EventArgs e)
        {
            if (Kategori_islemleri == null || Kategori_islemleri.IsDisposed)
            {
                Kategori_islemleri = new Urun_bazli_kategori_eslestirme();
                Kategori_islemleri.Show();
            }
            else
            {
                Kategori_islemleri.BringToFront();
            }
        }

        // 6) Markalar Formu
        private void toolStripMenuItem5_Click(object sender, EventArgs e)
        {
            if (Markalar == null || Markalar.IsDisposed)
            {
                Markalar = new Marka_eslestirme();
                Markalar.Show();
            }
            else
            {
                Markalar.BringToFront();
            }
        }

        // 7) Müşteriler Formu
        private void toolStripMenuItem7_Click(object sender, EventArgs e)
        {
            if (Musteriler == null || Musteriler.IsDisposed)
            {
                Musteriler = new Musteriler();
                Musteriler.Show();
            }
            else
            {
                Musteriler.BringToFront();
            }
        }


        // ================== AŞAĞIDAKİ ASYNC METODLAR ==================

        // Tek bir asenkron metotta mağaza + tedarikçi çekimi
        private async Task<List<ToolStripMenuItem>> LoadMagazalarAndTedarikcilerAsync()
        {
            // Returned unchanged, so callers get an empty list when the fetch fails or yields no
            // stores.
            var itemsToAdd = new List<ToolStripMenuItem>();
            string url = TyMagazaListesiUrl;
            string bearerToken = GlobalSettings.Token;

            // 1) Arka planda: Mağaza verisini çek
            var magazalarArray = await Task.Run(async () =>
            {
                try
                {
                    return await FetchMagazalarAsync(url, bearerToken);
                }
                catch (Exception)
                {
                    return null;
                }
            });

            // Mağaza yoksa boş dön
            if (magazalarArray == null || magazalarArray.Count == 0)
                return itemsToAdd;

            return await MagazaOgeleriniKurAsync(magazalarArray);
        }

        // The menu items of the stores that passed the subscription check, each with its suppliers.
        private async Task<List<ToolStripMenuItem>> MagazaOgeleriniKurAsync(JArray magazalarArray)
        {
            var itemsToAdd = new List<ToolStripMenuItem>();
            // 2) Arka planda: Tedarikçi ağacını oluştur
            await Task.Run(async () =>
            {
                foreach (var magazaObj in magazalarArray)
                {
                    string magazaAdi = magazaObj["magaza_adi"]?.ToString();
                    string magazaId = magazaObj["magaza_id"]?.ToString();
                    string apiKey = magazaObj["api_key"]?.ToString();
                    string apiSecretKey = magazaObj["api_secret_key"]?.ToString();

                    // Builds the "[ad, id]" key for the supplier lookup; e.g. "Mağaza A" with ID
                    // "42" gives "[Mağaza A, 42]".
                    string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
                    var magazaItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");
                    // The Tag carries the store's name, ID and API keys; clones made later share
                    // this same Tag object.
                    magazaItem.Tag = new { magazaAdi, magazaId, apiKey, apiSecretKey };
                    var tedarikciListesi = await GetTedarikcilerListAsync(magazaForDb);
                    // The supplier list arrives as text. Only lines starting with three spaces, a
                    // hyphen and a space are suppliers, and the name is the rest after those 5
                    // characters, trimmed; e.g. "   - Depo 1\r" gives "Depo 1".
                    var lines = tedarikciListesi.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    bool ekledik = false;
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("   - "))
                        {
                            ekledik = true;
                            string tedarikciAdi = line.Substring(5).Trim();
                            var tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);
                            tedarikciItem.Tag = new { MagazaAdi = magazaAdi, MagazaId = magazaId, Tedarikci = tedarikciAdi, ApiKey = apiKey, ApiSecretKey = apiSecretKey };
                            tedarikciItem.Click += TedarikciItem_Click;
                            magazaItem.DropDownItems.Add(tedarikciItem);
                        }
                    }
                    // A store with no supplier lines gets a placeholder item with no Click
                    // handler.
                    if (!ekledik)
                    {
                        var dummy = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                        magazaItem.DropDownItems.Add(dummy);
                    }

                    itemsToAdd.Add(magazaItem);
                }
            });


            return itemsToAdd;
        }

        /// <summary>
        /// Closes the menu if it is open and waits 100 ms. It then clears four submenus, loads the
        /// store tree once, and fills the submenus.
        /// </summary>
        private async void pictureBox2_Click(object sender, EventArgs e)
        {
            try
            {
                // Menü açıksa önce kapat
                if (contextMenuStrip2.Visible)
                {
                    // Each UI step has two paths: when InvokeRequired is true, the action is sent
                    // through Invoke from a pool thread; otherwise it runs directly.
                    if (contextMenuStrip2.InvokeRequired) await Task.Run(() => contextMenuStrip2.Invoke(new System.Action(() => contextMenuStrip2.Close()))); else contextMenuStrip2.Close();
                    await Task.Delay(100);
                }

                if (contextMenuStrip2.InvokeRequired) await Task.Run(() => contextMenuStrip2.Invoke(new System.Action(() =>
                {
                    trendyolaGönderToolStripMenuItem.DropDownItems.Clear();
                    toolStripMenuItem9.DropDownItems.Clear();
                    ürünGüncelleToolStripMenuItem.DropDownItems.Clear();
                    arşivleSilToolStripMenuItem.DropDownItems.Clear();
                })));
                else { trendyolaGönderToolStripMenuItem.DropDownItems.Clear(); toolStripMenuItem9.DropDownItems.Clear(); ürünGüncelleToolStripMenuItem.DropDownItems.Clear(); arşivleSilToolStripMenuItem.DropDownItems.Clear(); }

                var items = await LoadMagazalarAndTedarikcilerAsync();

                if (contextMenuStrip2.InvokeRequired) await Task.Run(() => contextMenuStrip2.Invoke(new System.Action(() =>
                {
                    foreach (var item in items)
                    {
                        // The original item goes to the first submenu and clones go to the other
                        // three, because a ToolStripItem can belong to only one item collection at
                        // a time.
                        trendyolaGönderToolStripMenuItem.DropDownItems.Add(item);
                        var toolup = CloneToolStripMenuItem(item);
                        ürünGüncelleToolStripMenuItem.DropDownItems.Add(toolup);
                        var tooldown = CloneToolStripMenuItem(item);
                        toolStripMenuItem9.DropDownItems.Add(tooldown);
                        var toolarsiv = CloneToolStripMenuItem(item);
                        arşivleSilToolStripMenuItem.DropDownItems.Add(toolarsiv);
                    }
                })));
                else
                {
                    foreach (var item in items)
                    {
                        trendyolaGönderToolStripMenuItem.DropDownItems.Add(item);
                        var toolup = CloneToolStripMenuItem(item);
                        ürünGüncelleToolStripMenuItem.DropDownItems.Add(toolup);
                        var tooldown = CloneToolStripMenuItem(item);
                        toolStripMenuItem9.DropDownItems.Add(tooldown);
                        var toolarsiv = CloneToolStripMenuItem(item);
                        arşivleSilToolStripMenuItem.DropDownItems.Add(toolarsiv);
                    }
                }

                if (contextMenuStrip2.InvokeRequired) await Task.Run(() => contextMenuStrip2.Invoke(new System.Action(() => { })));
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Copies text and Tag, the same object rather than a copy, and recurses into child items.
        /// Only leaf items whose text starts with "Tedarikçi:" get TedarikciItem_Click, so store
        /// items and the placeholder stay unclickable, as in the original tree.
        /// </summary>
        private ToolStripMenuItem CloneToolStripMenuItem(ToolStripMenuItem original)
        {
            var clone = new ToolStripMenuItem(original.Text);
            clone.Tag = original.Tag;

            // Tedarikçi öğelerine tıklama olayı bağlanır
            if (original.DropDownItems.Count == 0 && original.Text.StartsWith("Tedarikçi:"))
            {
                clone.Click += TedarikciItem_Click;
            }

            // Alt öğeler özyinelemeli kopyalanır
            foreach (var child in original.DropDownItems)
            {
                // Only ToolStripMenuItem children are copied; any other item type in the drop-down
                // is skipped.
                if (child is ToolStripMenuItem childItem)
                {
                    clone.DropDownItems.Add(CloneToolStripMenuItem(childItem));
                }
            }

            return clone;
        }


        private void toolStripMenuItem8_Click(object sender, EventArgs e)
        {
            if (Trendyol_magaza_ekle == null || Trendyol_magaza_ekle.IsDisposed)
            {
                Trendyol_magaza_ekle = new Trendyol_magaza_ekle();
                Trendyol_magaza_ekle.Show();
            }
            else
            {
                Trendyol_magaza_ekle.BringToFront();
            }
        }

        private async Task TokeniSil()
        {
            // With no token there is nothing to log out, so the user is asked to log in again.
            if (string.IsNullOrEmpty(GlobalSettings.Token))
            {
                MessageBox.Show("Lütfen tekrar giriş yapın.");
                return;
            }

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Clear();
                // The logout request is sent with the token as a Bearer header and an empty body.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                try
                {
                    var response = await client.PostAsync("https://www.privafen.com/opencart_pazaryeri_entegrasyonu/logout.php", null);
                    var responseString = await response.Content.ReadAsStringAsync();

                    var logoutResult = JsonConvert.DeserializeObject<dynamic>(responseString);

                    // The token is cleared only when the reply's "success" is true. Any other
                    // reply leaves it set, and a network, parse or missing-field error shows its
                    // message instead.
                    if (logoutResult.success == true)
                    {
                        GlobalSettings.Token = null;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Hata oluştu: " + ex.Message);
                }
            }
        }




        // Mağaza adı ve ID'yi "[ad, id]" biçiminde tek satırda döndürür.
        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            // A null name or ID renders as empty in the interpolation; e.g. a null name with ID
            // "42" gives "[, 42]".
            return $"[{magazaAdi}, {magazaId}]";
        }
    }
}
