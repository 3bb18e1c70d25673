/*
 * Shows one product from the local OpenCart sync database and sends or updates it on a single
 * chosen marketplace store. Picking a platform loads its subscribed stores and keeps only those
 * assigned to the product's supplier. Choosing a store runs a diagnosis over several SQLite
 * databases (blacklist, product-based and category mappings, profit ratios), and that diagnosis
 * decides which send-path radios and buttons are enabled. A send hands the product to a platform
 * engine or to methods on the main window, then starts background polls. These polls share one
 * cancellation scope, write to the live log and prepend rows to the result grid. Raw
 * request/response blocks in the log are folded into stored entries that two viewer buttons show.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Tek bir ürünü pazaryerlerine göndermek/güncellemek için özel ürün kartı:
    /// yerel DB'den (OpenCart senkronizasyonundan gelen) ürün okunur, seçilen
    /// pazaryeri / mağaza / gönderim yoluna göre göndermeye hazır olup olmadığı
    /// teşhis edilip raporlanır, canlı log ve o ürüne ait gönderim geçmişi
    /// gösterilir. Platform listesi kod olarak tanımlı (Trendyol/Hepsiburada/N11/
    /// Pazarama/İdefix/ÇiçekSepeti/Ptt Avm/Amazon). Gönderime neden geçilemiyorsa
    /// (kara liste, eşleştirme yok, kâr oranı yok vs.) SQLite üzerinden okunarak
    /// teşhis edilir, motor çağrılmadan önce kullanıcı nedenini görür.
    /// </summary>
    public class Urun_gonderim_karti : Form
    {
        /// <summary>
        /// Connection string for the synced product database. Queries on product rows, variants,
        /// category mappings, profit ratios and store–supplier assignments each open their own
        /// short-lived connection with it. WAL journaling and a 15000 ms busy timeout make a read
        /// wait for a concurrent writer instead of failing at once.
        /// </summary>
        private const string OpencartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
        /// <summary>
        /// Blacklist database, read only during diagnosis. A row matching platform, store text,
        /// supplier and product code marks the product as blacklisted for that one store, which
        /// disables both send paths and the send button.
        /// </summary>
        private const string KaraListeConnStr = "Data Source=kara_liste.sqlite;Version=3;";

        /// <summary>
        /// Sunucu tarafı panel dosyalarının kök adresi.
        /// </summary>
        private static readonly string SunucuKok = "https://panel.example/opencart_pazaryeri_entegrasyonu/";

        /// <summary>
        /// Trimmed once in the constructor and used unchanged as the supplier and product-code
        /// parameters of every query, engine call and log header. A null argument becomes an empty
        /// string rather than failing.
        /// </summary>
        private readonly string _urunKodu;
        private readonly string _tedarikci;

        /// <summary>
        /// Filled by UrunBilgisiniYukleAsync from the newest product row. An empty _urunAdi is the
        /// "product not found" signal: the diagnosis returns early, and the stock/price buttons
        /// stay disabled.
        /// </summary>
        private string _urunAdi = "";
        private string _kategoriYolu = "";
        private string _stok = "";
        private string _fiyat = "";
        /// <summary>
        /// Count of urun_varyantlari rows for this supplier and code. It stays 0 when the count
        /// cannot be parsed, and the header then shows "yok".
        /// </summary>
        private int _varyantSayisi;

        /// <summary>
        /// Set by each diagnosis run and read afterwards. A blacklisted product disables both
        /// radios and the send button. A missing profit ratio blocks only the category-based path,
        /// and only inside GonderAsync.
        /// </summary>
        private bool _karaListede;
        private bool _karOraniVar;
        /// <summary>
        /// Raw request and response blocks cut out of the log by the sweeper, kept in arrival
        /// order. Both are cleared at the start of every send and every stock/price update, so the
        /// viewer buttons show only the latest run.
        /// </summary>
        private readonly List<string> _hamIstekDeposu = new List<string>();
        private readonly List<string> _hamYanitDeposu = new List<string>();
        /// <summary>
        /// Keys of İdefix result rows already added in the current send, formed as
        /// barcode|status|reason. Every access is locked because several background watchers may
        /// add keys at the same time. GonderAsync clears the set before a new send.
        /// </summary>
        private readonly HashSet<string> _idxSonucAnahtarlari = new HashSet<string>();

        /// <summary>
        /// Created lazily on the first product-based Trendyol send and reused for later sends from
        /// the same card. Its log event is unsubscribed and it is disposed in FormClosed. The N11
        /// engine below follows the same lifetime.
        /// </summary>
        private Trendyol_urun_bazli_eslestirmecs _motor;
        private Urun_bazli_kategori_eslestirme _n11Motor;

        /// <summary>Arka planda süren sonuç sorgularının iptal edilebilmesi için.</summary>
        private CancellationTokenSource _yoklamaIptali;

        /// <summary>
        /// Token that background polls capture when they start. It is the current per-run source's
        /// token when one exists, otherwise the form-closing token, so every poll ends at the
        /// latest when the form closes.
        /// </summary>
        private CancellationToken AktifYoklamaTok
        {
            get { return _yoklamaIptali == null ? _kapatmaIptali.Token : _yoklamaIptali.Token; }
        }

        // ---- teşhis ekranı / form durumu ----

        private bool _gonderimSuruyor;
        /// <summary>
        /// True while the diagnosis sets radio states in code. YolEtiketiniGuncelle returns at once
        /// during that time, so the intermediate Checked changes neither rewrite the path label nor
        /// toggle the send button.
        /// </summary>
        private bool _teshisDolduruyor;
        /// <summary>
        /// Bir sonraki teşhis dolumunda gönderim sonuçları listesinin
        /// temizlenmemesi için tek seferlik işaret.
        /// </summary>
        private bool _gecmisiKoruTekSeferlik;

        /// <summary>
        /// One-second timer that runs the same raw-block sweep as the log's TextChanged handler. A
        /// block left in place by a skipped sweep is therefore folded within about a second.
        /// </summary>
        private System.Windows.Forms.Timer _hamSupurge;
        /// <summary>
        /// Re-entrancy guard for the sweep. Replacing text during a sweep raises TextChanged again,
        /// and without this flag a nested sweep would start over a half-edited log.
        /// </summary>
        private bool _hamSupuruyor;

        private Label lblBaslik;
        private Label lblAltBilgi;
        private ComboBox cmbPlatform;
        private ComboBox cmbMagaza;
        private Button btnMagazaYenile;
        private RadioButton rbUrunBazli;
        private RadioButton rbKategoriBazli;
        private RichTextBox rtbTeshis;
        private RichTextBox rtbLog;
        private DataGridView dgvGecmis;
        private GroupBox grpGecmis;
        private Button btnGonder;
        private Button btnHamIstek;
        private Button btnHamYanit;
        private Label lblYol;
        private Button btnStok;
        private Button btnFiyat;
        private Button btnStokFiyat;

        /// <summary>
        /// Cancelled in FormClosing. Every per-run polling source is linked to it and the Amazon
        /// send uses it directly, so closing the card stops all outstanding network waits and
        /// delays.
        /// </summary>
        private readonly CancellationTokenSource _kapatmaIptali = new CancellationTokenSource();
        /// <summary>
        /// Fixed platform table in combobox order; the first entry, Trendyol, is selected on load.
        /// K1Alan/K2Alan name the store-list JSON fields copied into MagazaSatiri.K1/K2. PostIleCek
        /// switches the list request to POST. UrunBazliDestekli enables the product-based path and
        /// its diagnosis. KategoriYoluVar=false (Amazon) skips the category-mapping lookup. Entries
        /// whose MagazaUrl is null load their stores through dedicated manager classes.
        /// </summary>
        private readonly List<PlatformTanim> _platformlar = new List<PlatformTanim>
        {
            new PlatformTanim
            {
                Ad = "Trendyol", MagazaUrl = SunucuKok + "trendyol_aboneligi_bitmemis_magazalar.php",
                K1Alan = "api_key", K2Alan = "api_secret_key",
                UrunBazliDestekli = true
            },
            new PlatformTanim
            {
                Ad = "Hepsiburada", MagazaUrl = SunucuKok + "hepsiburada_aboneligi_bitmemis_magazalar.php",
                PostIleCek = true, K1Alan = "servis_anahtari"
            },
            new PlatformTanim
            {
                Ad = "N11", MagazaUrl = SunucuKok + "n11/n11_aboneligi_bitmemis_magazalar.php",
                K1Alan = "app_key", K2Alan = "app_secret",
                UrunBazliDestekli = true
            },
            new PlatformTanim
            {
                Ad = "Pazarama", MagazaUrl = SunucuKok + "pazarama/pazarama_aboneligi_bitmemis_magazalar.php",
                K1Alan = "api_key", K2Alan = "api_secret_key"
            },
            new PlatformTanim
            {
                Ad = "İdefix", MagazaUrl = SunucuKok + "idefix/idefix_aboneligi_bitmemis_magazalar.php",
                K1Alan = "api_key", K2Alan = "api_secret_key",
                Notu = "İdefix ürünü iki yoldan dener: katalogda hazır kartı varsa ona bağlar, yoksa yeni ürün açar. Her iki yolun sonucu da aşağıda görünür."
            },
            new PlatformTanim
            {
                Ad = "ÇiçekSepeti", MagazaUrl = SunucuKok + "ciceksepeti/ciceksepeti_aboneligi_bitmemis_magazalar.php",
                K1Alan = "api_key",
                Notu = "ÇiçekSepeti batch'i GEÇ işler; batch numarası günlüğe düşer, sonuç Batch Sorgu ekranından da bakılabilir."
            },
            new PlatformTanim
            {
                Ad = "Ptt Avm", MagazaUrl = null, K1Alan = "sifre",
                Notu = "PttAVM yanıtı gönderim sırasında [PTT][CEVAP]/[PTT][TAKİP] satırlarıyla anında görünür."
            },
            new PlatformTanim
            {
                Ad = "Amazon", MagazaUrl = null, UrunBazliDestekli = true, KategoriYoluVar = false,
                Notu = "Amazon katalog-önce çalışır: ASIN/tip kararı Amazon Ürün Bazlı Eşleştirme ekranında verilir; kart o kararı tek ürün için Listings PUT ile basar, Amazon'un kabul/red yanıtı anında günlüğe düşer."
            }
        };

        /// <summary>
        /// The UI is built first because the handlers wired right after it reference rtbLog and the
        /// other controls. Loading product data and selecting the first platform wait for the Load
        /// event, so the asynchronous reads run once the window exists.
        /// </summary>
        public Urun_gonderim_karti(string urunKodu, string kaynakAdi)
        {
            _urunKodu = (urunKodu ?? "").Trim();
            _tedarikci = (kaynakAdi ?? "").Trim();

            ArayuzKur();

            // Every log change and every timer tick try to fold completed raw blocks. The sweep
            // ignores calls made off the UI thread and calls that arrive while a sweep is already
            // running.
            rtbLog.TextChanged += delegate { HamBloklariSupur(); };
            _hamSupurge = new System.Windows.Forms.Timer { Interval = 1000 };
            _hamSupurge.Tick += delegate { HamBloklariSupur(); };
            _hamSupurge.Start();

            // Event handler that awaits FormYuklendiAsync. That method catches its own exceptions
            // and shows a message box, so a load failure does not escape the event.
            this.Load += async delegate { await FormYuklendiAsync(); };
            // Closing first cancels the shared token, which also cancels the linked per-run source
            // and ends background polls. It then asks each engine that exists to stop its
            // single-product work. Every step swallows its own exception, so a failing engine
            // cannot block closing.
            this.FormClosing += delegate
            {
                try { _kapatmaIptali.Cancel(); } catch { }
                if (_motor != null) { try { _motor.TekUrunDurdur(); } catch { } }
                if (_n11Motor != null) { try { _n11Motor.TekUrunDurdur(); } catch { } }
            };
            // Cleanup after the window is gone. Each engine is unsubscribed before it is disposed,
            // so a late engine log line no longer reaches the log box. Then the timer and both
            // cancellation sources are released.
            this.FormClosed += delegate
            {
                if (_motor != null)
                {
                    try { _motor.TekUrunLogYayini -= MotorLogSatiri; } catch { }
                    try { _motor.Dispose(); } catch { }
                    _motor = null;
                }
                if (_n11Motor != null)
                {
                    try { _n11Motor.TekUrunLogYayini -= MotorLogSatiri; } catch { }
                    try { _n11Motor.Dispose(); } catch { }
                    _n11Motor = null;
                }
                try { if (_hamSupurge != null) { _hamSupurge.Stop(); _hamSupurge.Dispose(); } } catch { }
                try { if (_yoklamaIptali != null) _yoklamaIptali.Dispose(); } catch { }
                try { _kapatmaIptali.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// Selected platform entry, or null while nothing is selected; the combobox holds the
        /// PlatformTanim objects themselves.
        /// </summary>
        private PlatformTanim SeciliPlatform
        {
            get { return cmbPlatform.SelectedItem as PlatformTanim; }
        }

        /// <summary>
        /// Formats a store the way the local tables store it in their magaza column. Ptt Avm uses
        /// "[id, name]"; every other platform uses "[name, id]". Example: name Shop with id 42
        /// gives "[Shop, 42]" on Trendyol but "[42, Shop]" on Ptt Avm. The filter in
        /// MagazalariYukleAsync builds the same text inline, so both formats must change together.
        /// </summary>
        private string MagazaForDb(MagazaSatiri m)
        {
            PlatformTanim p = SeciliPlatform;
            if (p != null && p.Ad == "Ptt Avm")
                return "[" + m.Id + ", " + m.Adi + "]";
            return "[" + m.Adi + ", " + m.Id + "]";
        }

        // ======================================================================
        // ARAYÜZ KURULUMU
        // ======================================================================

        private void ArayuzKur()
        {
            this.Text = "Ürün Gönderim Kartı — " + _urunKodu;
            StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1100, 700);
            this.MinimumSize = new Size(980, 580);
            this.Font = new Font("Segoe UI", 9f);

            // Header panel. The bold title shows the product name, or a red not-found warning. The
            // grey line beneath lists code, supplier, source category, stock, price and variant
            // count.
            var pnlUst = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(12, 8, 12, 4), BackColor = Color.FromArgb(245, 248, 250) };
            lblBaslik = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 11f, FontStyle.Bold), AutoEllipsis = true, Text = "Ürün yükleniyor..." };
            lblAltBilgi = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray, AutoEllipsis = true };
            // The Fill label is added before the Top label because WinForms lays out docked
            // controls from the last added to the first. The title therefore takes its 26 pixels
            // first, and the sub-line fills what remains.
            pnlUst.Controls.Add(lblAltBilgi);
            pnlUst.Controls.Add(lblBaslik);

            var pnlSecim = new Panel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(12, 8, 12, 8) };
            var lblPlatform = new Label { Text = "Platform:", AutoSize = true, Location = new Point(12, 14) };
            cmbPlatform = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(75, 10), Width = 140 };
            // Items are PlatformTanim objects displayed through their ToString, so SeciliPlatform
            // can cast the selection back without any lookup.
            foreach (PlatformTanim p in _platformlar) cmbPlatform.Items.Add(p);
            // A platform change resets the platform-dependent controls and reloads the store list.
            // Selecting the first store then starts the diagnosis through the store combobox's own
            // handler.
            cmbPlatform.SelectedIndexChanged += async delegate { await PlatformDegistiAsync(); };

            var lblMagaza = new Label { Text = "Mağaza:", AutoSize = true, Location = new Point(235, 14) };
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(293, 10), Width = 380 };
            // Each store selection reruns the whole diagnosis, then re-evaluates the stock/price
            // buttons, which depend on having a store selected.
            cmbMagaza.SelectedIndexChanged += async delegate
            {
                await TeshisYapAsync();
                StokFiyatDugmeleriniAyarla();
            };
            btnMagazaYenile = new Button { Text = "Yenile", Width = 70, Height = 26, Location = new Point(681, 9) };
            btnMagazaYenile.Click += async delegate { await MagazalariYukleAsync(); };

            var lblYolBaslik = new Label { Text = "Gönderim yolu:", AutoSize = true, Location = new Point(12, 46) };
            // Both radios start disabled. Only the diagnosis enables the paths whose mapping is
            // usable, and the radio left checked decides which engine GonderAsync uses.
            rbUrunBazli = new RadioButton { Text = "Ürün Bazlı", AutoSize = true, Location = new Point(110, 43), Enabled = false };
            rbKategoriBazli = new RadioButton { Text = "Kategori Bazlı", AutoSize = true, Location = new Point(215, 43), Enabled = false };
            rbUrunBazli.CheckedChanged += delegate { YolEtiketiniGuncelle(); };
            rbKategoriBazli.CheckedChanged += delegate { YolEtiketiniGuncelle(); };

            pnlSecim.Controls.Add(lblPlatform);
            pnlSecim.Controls.Add(cmbPlatform);
            pnlSecim.Controls.Add(lblMagaza);
            pnlSecim.Controls.Add(cmbMagaza);
            pnlSecim.Controls.Add(btnMagazaYenile);
            pnlSecim.Controls.Add(lblYolBaslik);
            pnlSecim.Controls.Add(rbUrunBazli);
            pnlSecim.Controls.Add(rbKategoriBazli);

            var grpTeshis = new GroupBox { Dock = DockStyle.Top, Height = 184, Text = "Eşleştirme Teşhisi", Padding = new Padding(8, 4, 8, 6) };
            rtbTeshis = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, Text = "Mağaza seçildiğinde teşhis burada görünecek." };
            grpTeshis.Controls.Add(rtbTeshis);

            // Bottom button bar. The path label fills the free width, and the right-docked buttons
            // stack from the right edge. The send button, added last, ends up rightmost.
            var pnlDugme = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 9, 12, 9) };
            btnGonder = new Button
            {
                Text = "Gönder", Width = 200, Dock = DockStyle.Right,
                BackColor = Color.FromArgb(242, 122, 26), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Enabled = false
            };
            btnGonder.FlatAppearance.BorderSize = 0;
            btnGonder.Click += async delegate { await GonderAsync(); };
            lblYol = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, AutoEllipsis = true, Text = "" };
            btnHamIstek = new Button { Text = "Giden Ham Veri", Width = 118, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat };
            btnHamIstek.Click += delegate { HamGoster("[HAM İSTEK]", "Giden Ham Veri (istekler)"); };
            btnHamYanit = new Button { Text = "Gelen Ham Yanıt", Width = 122, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat };
            btnHamYanit.Click += delegate { HamGoster("[HAM YANIT]", "Gelen Ham Yanıt (yanıtlar)"); };
            pnlDugme.Controls.Add(lblYol);
            pnlDugme.Controls.Add(btnHamIstek);
            pnlDugme.Controls.Add(btnHamYanit);
            // The stock/price buttons are added between the raw-data buttons and the send button,
            // so in right-to-left docking they sit just left of Gönder.
            StokFiyatDugmeleriniEkle(pnlDugme);
            pnlDugme.Controls.Add(btnGonder);

            // Result grid. After a diagnosis it holds up to 30 stored Trendyol results; for other
            // platforms it holds only rows produced in this session. Live results are prepended at
            // the top.
            grpGecmis = new GroupBox { Dock = DockStyle.Bottom, Height = 168, Text = "Bu ürünün gönderim sonuçları", Padding = new Padding(8, 4, 8, 6) };
            dgvGecmis = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White
            };
            // Columns are defined by hand because AutoGenerateColumns is off. Every insert passes
            // five values in this order: time, path, barcode, status, platform response.
            dgvGecmis.Columns.Add(new DataGridViewTextBoxColumn { Name = "cZaman", HeaderText = "Zaman", Width = 118 });
            dgvGecmis.Columns.Add(new DataGridViewTextBoxColumn { Name = "cYol", HeaderText = "Yol", Width = 92 });
            dgvGecmis.Columns.Add(new DataGridViewTextBoxColumn { Name = "cBarkod", HeaderText = "Barkod", Width = 128 });
            dgvGecmis.Columns.Add(new DataGridViewTextBoxColumn { Name = "cDurum", HeaderText = "Durum", Width = 128 });
            var colSebep = new DataGridViewTextBoxColumn { Name = "cSebep", HeaderText = "Platform Yanıtı" };
            colSebep.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvGecmis.Columns.Add(colSebep);
            grpGecmis.Controls.Add(dgvGecmis);

            var grpLog = new GroupBox { Dock = DockStyle.Fill, Text = "Canlı Gönderim Günlüğü", Padding = new Padding(8, 4, 8, 6) };
            // The monospaced font keeps the stock/price comparison table aligned.
            // HideSelection=false keeps the caret placement visible while focus is elsewhere.
            rtbLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 8.75f), HideSelection = false };
            grpLog.Controls.Add(rtbLog);

            // Docking is resolved from the last added control back to the first. The header,
            // selection bar and diagnosis box stack at the top in that order. The button bar and
            // then the result grid dock at the bottom. The log, added first, fills the rest.
            this.Controls.Add(grpLog);
            this.Controls.Add(grpGecmis);
            this.Controls.Add(pnlDugme);
            this.Controls.Add(grpTeshis);
            this.Controls.Add(pnlSecim);
            this.Controls.Add(pnlUst);
        }

        /// <summary>
        /// Product data must be loaded before the first platform is selected, because that
        /// selection starts store loading and diagnosis, and both depend on _urunAdi.
        /// </summary>
        private async Task FormYuklendiAsync()
        {
            try
            {
                await UrunBilgisiniYukleAsync();
                // Setting the index raises SelectedIndexChanged, which loads Trendyol's stores
                // and, through the store selection, the first diagnosis.
                cmbPlatform.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kart hazırlanırken hata: " + ex.Message, "Ürün Gönderim Kartı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resets everything tied to the previous platform before loading stores: the send caption,
        /// the store list, the result grid and the grid caption. Only Trendyol's grid is backed by
        /// stored history. For other platforms the caption says the rows come from this session
        /// only.
        /// </summary>
        private async Task PlatformDegistiAsync()
        {
            PlatformTanim p = SeciliPlatform;
            if (p == null) return;

            btnGonder.Text = "Gönder → " + p.Ad;
            cmbMagaza.Items.Clear();
            dgvGecmis.Rows.Clear();
            grpGecmis.Text = p.Ad == "Trendyol"
                ? "Bu ürünün bu mağazadaki gönderim sonuçları"
                : "Bu oturumda alınan sonuçlar (" + p.Ad + ")";

            // A platform marked as not sendable shows only its note. Both radios are cleared and
            // disabled under the _teshisDolduruyor guard, and store loading is skipped entirely.
            if (!p.GonderimDestekli)
            {
                rtbTeshis.Clear();
                TeshisSatiri("ℹ " + p.Notu, Color.DarkOrange, true);
                btnGonder.Enabled = false;
                _teshisDolduruyor = true;
                rbUrunBazli.Checked = false;
                rbKategoriBazli.Checked = false;
                rbUrunBazli.Enabled = false;
                rbKategoriBazli.Enabled = false;
                _teshisDolduruyor = false;
                lblYol.Text = "Bu platform kartta henüz gönderime kapalı.";
                StokFiyatDugmeleriniAyarla();
                return;
            }

            await MagazalariYukleAsync();
        }

        /// <summary>
        /// Reads the newest urun_tablosu row (highest rowid) for this supplier and code, so older
        /// duplicate imports are ignored. When no row matches, every field stays empty. A second
        /// query counts variant rows for the header.
        /// </summary>
        private async Task UrunBilgisiniYukleAsync()
        {
            using (var conn = new SQLiteConnection(OpencartConnStr))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT urun_adi, kategori_yolu, stok, fiyat FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY rowid DESC LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", _tedarikci);
                    cmd.Parameters.AddWithValue("@u", _urunKodu);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            _urunAdi = rdr["urun_adi"] == DBNull.Value ? "" : rdr["urun_adi"].ToString();
                            _kategoriYolu = rdr["kategori_yolu"] == DBNull.Value ? "" : rdr["kategori_yolu"].ToString();
                            _stok = rdr["stok"] == DBNull.Value ? "" : rdr["stok"].ToString();
                            _fiyat = rdr["fiyat"] == DBNull.Value ? "" : rdr["fiyat"].ToString();
                        }
                    }
                }

                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", _tedarikci);
                    cmd.Parameters.AddWithValue("@u", _urunKodu);
                    // The scalar is converted through text. A null result becomes "0", and an
                    // unparsable one leaves _varyantSayisi at 0.
                    int.TryParse((await cmd.ExecuteScalarAsync() ?? "0").ToString(), out _varyantSayisi);
                }
            }

            // An empty name means the product is not in the local database. Only the red title and
            // the supplier are shown, and the empty _urunAdi keeps diagnosis and stock/price
            // updates disabled.
            if (string.IsNullOrWhiteSpace(_urunAdi))
            {
                lblBaslik.Text = _urunKodu + " — ürün yerel veritabanında bulunamadı!";
                lblBaslik.ForeColor = Color.Firebrick;
                lblAltBilgi.Text = "Tedarikçi: " + _tedarikci;
                return;
            }

            lblBaslik.Text = _urunAdi;
            lblAltBilgi.Text = "Kod: " + _urunKodu + "   |   Tedarikçi: " + _tedarikci
                + "   |   Kaynak kategori: " + _kategoriYolu
                + "   |   Stok: " + _stok + "  Fiyat: " + _fiyat
                + "   |   Varyant: " + (_varyantSayisi > 0 ? _varyantSayisi.ToString() : "yok");
        }

        /// <summary>
        /// Rebuilds the store combobox for the selected platform. Stores come from one of three
        /// sources, are filtered to those assigned to this supplier, and the first one is selected,
        /// which starts the diagnosis. Controls are locked while loading. The finally block unlocks
        /// the refresh button and combobox but leaves the send button to the diagnosis.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            PlatformTanim p = SeciliPlatform;
            if (p == null || !p.GonderimDestekli) return;

            btnMagazaYenile.Enabled = false;
            cmbMagaza.Enabled = false;
            btnGonder.Enabled = false;
            try
            {
                var liste = new List<MagazaSatiri>();
                // Ptt Avm stores come from a manager class. The login name is used as the store Id
                // and the password as K1; the store has no second credential.
                if (p.Ad == "Ptt Avm")
                {
                    using (var http = new HttpClient())
                    {
                        var yonetici = new PttavmMagazaManager(http);
                        JObject json = JObject.Parse(await yonetici.FetchNonExpiredPttavmMagazaDetailsAsync());
                        foreach (JToken m in json["magazalar"] as JArray ?? new JArray())
                        {
                            liste.Add(new MagazaSatiri
                            {
                                Adi = m["magaza_adi"]?.ToString() ?? "",
                                Id = m["kullanici_adi"]?.ToString() ?? "",
                                K1 = m["sifre"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                else if (p.Ad == "Amazon")
                {
                    // Amazon stores carry only name and id. Their credentials and tokens are
                    // obtained later by AmazonGonderimYardimcisi, so K1 and K2 stay null. A
                    // missing or false success flag throws into the catch below.
                    using (var http = new HttpClient())
                    {
                        var yonetici = new AmazonMagazaManager(http);
                        JObject json = JObject.Parse(await yonetici.FetchNonExpiredAmazonMagazaDetailsAsync());
                        JToken basari = json["success"];
                        if (basari == null || !basari.Value<bool>())
                            throw new Exception("Amazon mağaza listesi alınamadı (success=false).");
                        foreach (JToken m in json["magazalar"] as JArray ?? new JArray())
                        {
                            liste.Add(new MagazaSatiri
                            {
                                Adi = m["magaza_adi"]?.ToString() ?? "",
                                Id = m["magaza_id"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                else
                {
                    // Other platforms read the store list from the panel endpoint with the session
                    // token. POST is used when PostIleCek is set (Hepsiburada), GET otherwise.
                    string govde = p.PostIleCek
                        ? await OturumServisi.TokenluPostAsync(p.MagazaUrl, null, default(CancellationToken))
                        : await OturumServisi.TokenluGetirAsync(p.MagazaUrl, default(CancellationToken));
                    JObject json = JObject.Parse(govde);
                    JToken basari = json["success"];
                    if (basari == null || !basari.Value<bool>())
                        throw new Exception("Mağaza listesi alınamadı (success=false).");
                    // Credentials are read from the platform's own field names. K1 falls back to
                    // an empty string. K2 is null for platforms without a second key field, such
                    // as Hepsiburada and ÇiçekSepeti.
                    foreach (JToken m in json["magazalar"] as JArray ?? new JArray())
                    {
                        liste.Add(new MagazaSatiri
                        {
                            Adi = m["magaza_adi"]?.ToString() ?? "",
                            Id = m["magaza_id"]?.ToString() ?? "",
                            K1 = p.K1Alan != null ? (m[p.K1Alan]?.ToString() ?? "") : "",
                            K2 = p.K2Alan != null ? (m[p.K2Alan]?.ToString() ?? "") : null
                        });
                    }
                }

                // Store texts assigned to this supplier on this platform, compared
                // case-insensitively. Blank entries are ignored.
                var atananlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var conn = new SQLiteConnection(OpencartConnStr))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(@"
SELECT magaza FROM magaza_tedarikci_secimi
WHERE platform=@p AND tedarikci=@t;", conn))
                    {
                        cmd.Parameters.AddWithValue("@p", p.Ad);
                        cmd.Parameters.AddWithValue("@t", _tedarikci);
                        using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                string magaza = rdr["magaza"] == DBNull.Value ? "" : rdr["magaza"].ToString().Trim();
                                if (magaza.Length > 0) atananlar.Add(magaza);
                            }
                        }
                    }
                }

                // The count before filtering separates two cases in the message below: subscribed
                // stores exist but none is assigned to the supplier, or no subscribed store exists
                // at all.
                int toplam = liste.Count;
                // Builds the same "[name, id]" or "[id, name]" text as MagazaForDb and keeps only
                // stores found in the assignment set.
                liste = liste.Where(m => atananlar.Contains(p.Ad == "Ptt Avm"
                    ? "[" + m.Id + ", " + m.Adi + "]"
                    : "[" + m.Adi + ", " + m.Id + "]")).ToList();

                cmbMagaza.Items.Clear();
                foreach (MagazaSatiri m in liste) cmbMagaza.Items.Add(m);
                // Selecting index 0 fires the combobox handler, which runs the diagnosis and sets
                // the send and stock/price buttons, so nothing more is needed on this branch.
                if (cmbMagaza.Items.Count > 0)
                {
                    cmbMagaza.SelectedIndex = 0;
                    return;
                }

                rtbTeshis.Clear();
                if (toplam > 0)
                    TeshisSatiri("✖ '" + _tedarikci + "' hiçbir " + p.Ad + " mağazasına atanmamış (Mağaza-Tedarikçi Seçimi ekranından atayın) — bu yüzden gönderilecek mağaza listelenmedi.", Color.Firebrick, true);
                else
                    TeshisSatiri("Aboneliği süren " + p.Ad + " mağazası bulunamadı.", Color.DimGray, false);
                btnGonder.Enabled = false;
            }
            catch (Exception ex)
            {
                // Any failure here (network, JSON parse, success=false or database) replaces the
                // diagnosis text with the error and keeps sending disabled.
                rtbTeshis.Text = p.Ad + " mağaza listesi alınamadı: " + ex.Message;
                btnGonder.Enabled = false;
            }
            finally
            {
                btnMagazaYenile.Enabled = true;
                cmbMagaza.Enabled = true;
                StokFiyatDugmeleriniAyarla();
            }
        }

        /// <summary>
        /// Decides whether, and how, the product can be sent to the selected store. It first
        /// gathers facts without touching the UI: blacklist entry, product-based mapping state,
        /// category mapping for the source category path, and whether a profit ratio exists. Then
        /// it writes coloured lines, enables the radios for usable paths (product-based preferred),
        /// sets the send button, and finally loads history. A database error stops it with the send
        /// button disabled.
        /// </summary>
        private async Task TeshisYapAsync()
        {
            PlatformTanim p = SeciliPlatform;
            MagazaSatiri magaza = cmbMagaza.SelectedItem as MagazaSatiri;
            // Without a sendable platform, a selected store and a found product there is nothing
            // to diagnose. The early return leaves the previous diagnosis text in place.
            if (p == null || !p.GonderimDestekli || magaza == null || string.IsNullOrWhiteSpace(_urunAdi))
            {
                btnGonder.Enabled = false;
                return;
            }

            string magazaForDb = MagazaForDb(magaza);
            // Reset before querying, so a failure partway through cannot leave flags from a
            // previously selected store.
            _karaListede = false;
            _karOraniVar = false;
            UrunBazliBilgi urunBazli = null;
            string kategoriOzet = null;

            try
            {
                using (var conn = new SQLiteConnection(KaraListeConnStr))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM kara_liste
WHERE platform=@p AND magaza=@m AND tedarikci=@t AND urun_kodu=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@p", p.Ad);
                        cmd.Parameters.AddWithValue("@m", magazaForDb);
                        cmd.Parameters.AddWithValue("@t", _tedarikci);
                        cmd.Parameters.AddWithValue("@u", _urunKodu);
                        // Any count above zero blacklists the product. The key includes the store
                        // text, so the same product can be blacklisted in one store and sendable
                        // in another.
                        _karaListede = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
                    }
                }

                // Product-based state is read only for platforms that have that path: Trendyol,
                // N11 and Amazon.
                if (p.UrunBazliDestekli)
                    urunBazli = await UrunBazliDurumuGetirAsync(p, magaza);

                using (var conn = new SQLiteConnection(OpencartConnStr))
                {
                    await conn.OpenAsync();
                    // The category mapping is looked up by the product's source category path
                    // exactly as stored, and the first matching row is taken. The summary shows
                    // "name (id: x)", or only the id when the name is empty.
                    if (p.KategoriYoluVar)
                    {
                        using (var cmd = new SQLiteCommand(@"
SELECT pazaryeri_kategorisi, pazaryeri_kategori_id FROM kategori_eslestirme
WHERE platform=@p AND magaza=@m AND tedarikci=@t AND sizin_kategoriniz=@k
LIMIT 1;", conn))
                        {
                            cmd.Parameters.AddWithValue("@p", p.Ad);
                            cmd.Parameters.AddWithValue("@m", magazaForDb);
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@k", _kategoriYolu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                if (await rdr.ReadAsync())
                                {
                                    string kategori = rdr["pazaryeri_kategorisi"] == DBNull.Value ? "" : rdr["pazaryeri_kategorisi"].ToString();
                                    string kategoriId = rdr["pazaryeri_kategori_id"] == DBNull.Value ? "" : rdr["pazaryeri_kategori_id"].ToString();
                                    kategoriOzet = string.IsNullOrWhiteSpace(kategori) ? "id: " + kategoriId : kategori + "  (id: " + kategoriId + ")";
                                }
                            }
                        }
                    }

                    // Only checks whether any profit-ratio row exists for this platform, store and
                    // supplier. It does not check which categories or price ranges the rows cover.
                    using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM karoranlari
WHERE platform=@p AND magaza=@m AND tedarikci=@t;", conn))
                    {
                        cmd.Parameters.AddWithValue("@p", p.Ad);
                        cmd.Parameters.AddWithValue("@m", magazaForDb);
                        cmd.Parameters.AddWithValue("@t", _tedarikci);
                        _karOraniVar = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                rtbTeshis.Text = "Teşhis sırasında hata: " + ex.Message;
                btnGonder.Enabled = false;
                return;
            }

            // False when the platform has no product-based path, when nothing was found, or when
            // the lookup failed.
            bool urunBazliKullanilabilir = urunBazli != null && urunBazli.Kullanilabilir;
            rtbTeshis.Clear();

            if (_karaListede)
                TeshisSatiri("✖ Bu ürün bu mağazada KARA LİSTEDE — gönderilmez. (Ürün Listesi'nden kara listeden kaldırabilirsiniz.)", Color.Firebrick, true);

            if (p.UrunBazliDestekli)
            {
                // An empty line list means there was no mapping record or no mapping database
                // file. A read failure instead leaves a red error line in the list.
                if (urunBazli == null || urunBazli.Satirlar.Count == 0)
                    TeshisSatiri("— Ürün bazlı eşleştirme kaydı yok.", Color.DimGray, false);
                else
                    foreach (Tuple<string, Color, bool> satir in urunBazli.Satirlar)
                        TeshisSatiri(satir.Item1, satir.Item2, satir.Item3);
            }

            if (p.KategoriYoluVar)
            {
                if (kategoriOzet != null)
                    TeshisSatiri("✔ Kategori bazlı eşleştirme VAR: " + kategoriOzet, Color.DarkGreen, false);
                else
                    TeshisSatiri("— Bu mağaza için \"" + _kategoriYolu + "\" kategorisinin " + p.Ad + " eşleştirmesi yok.", Color.DimGray, false);
            }

            // A missing profit ratio appears only as a warning here. It blocks the category-based
            // send in GonderAsync but not the product-based one.
            if (!_karOraniVar)
                TeshisSatiri("⚠ Bu mağaza + tedarikçi için kâr oranı ayarlanmamış — gönderim fiyat hesaplayamaz. (Kâr Oranları ekranı)", Color.DarkOrange, true);

            // The "no usable mapping" verdict is printed only when the product is not blacklisted,
            // so a blacklisted product shows the blacklist reason alone. The wording depends on
            // whether the platform has category mappings at all.
            if (!urunBazliKullanilabilir && kategoriOzet == null && !_karaListede)
            {
                if (p.KategoriYoluVar)
                    TeshisSatiri("✖ Kullanılabilir eşleştirme YOK: önce " + (p.UrunBazliDestekli ? "Ürün Bazlı Eşleştirme veya " : "") + "Kategori Eşleştirme ekranından bu ürünü/kategoriyi eşleştirin.", Color.Firebrick, true);
                else
                    TeshisSatiri("✖ Kullanılabilir katalog kararı YOK: önce Amazon Ürün Bazlı Eşleştirme ekranından bu ürüne karar verdirin (eşleşme ya da tip önerili yeni kart).", Color.Firebrick, true);
            }

            // Platform notes (İdefix, ÇiçekSepeti, Ptt Avm, Amazon) come last, as informational
            // blue lines.
            if (!string.IsNullOrWhiteSpace(p.Notu))
                TeshisSatiri("ℹ " + p.Notu, Color.SteelBlue, false);

            // Radio states are set under the guard. Both are unchecked first, so a radio left
            // checked for a previous store never survives when its path is not usable here.
            // Product-based wins when both paths are usable.
            _teshisDolduruyor = true;
            // The product-based radio is hidden on platforms without that path. The category radio
            // stays visible and is disabled when no mapping exists, which always holds for Amazon
            // because its category lookup is skipped.
            rbUrunBazli.Visible = p.UrunBazliDestekli;
            rbUrunBazli.Enabled = urunBazliKullanilabilir && !_karaListede;
            rbKategoriBazli.Enabled = kategoriOzet != null && !_karaListede;
            rbUrunBazli.Checked = false;
            rbKategoriBazli.Checked = false;
            if (rbUrunBazli.Enabled) rbUrunBazli.Checked = true;
            else if (rbKategoriBazli.Enabled) rbKategoriBazli.Checked = true;
            _teshisDolduruyor = false;

            // Called after the guard is lifted, so the label reflects the final radio state in one
            // pass.
            YolEtiketiniGuncelle();
            // Same rule as in YolEtiketiniGuncelle: no operation running, not blacklisted, and
            // some path checked.
            btnGonder.Enabled = !_gonderimSuruyor && !_karaListede && (rbUrunBazli.Checked || rbKategoriBazli.Checked);

            await GecmisiYukleAsync(magaza);
        }

        /// <summary>
        /// Runs on every radio change outside diagnosis. It writes which engine the checked path
        /// uses and reapplies the send-button rule, so switching radios by hand keeps the button
        /// consistent.
        /// </summary>
        private void YolEtiketiniGuncelle()
        {
            if (_teshisDolduruyor) return;

            PlatformTanim p = SeciliPlatform;
            string ad = p == null ? "" : p.Ad;
            if (rbUrunBazli.Checked)
                lblYol.Text = "Seçili gönderim yolu: ÜRÜN BAZLI eşleştirme (" + ad + " ürün bazlı motoru).";
            else if (rbKategoriBazli.Checked)
                lblYol.Text = "Seçili gönderim yolu: KATEGORİ BAZLI eşleştirme (" + ad + " motoru).";
            else
                lblYol.Text = "Gönderim yolu seçilemedi — kullanılabilir eşleştirme yok.";

            btnGonder.Enabled = !_gonderimSuruyor && !_karaListede && (rbUrunBazli.Checked || rbKategoriBazli.Checked);
        }

        /// <summary>
        /// Builds the product-based part of the diagnosis for Trendyol, N11 or Amazon and decides
        /// whether that path is usable. Each branch reads its own SQLite database, and a missing
        /// database file returns an empty, unusable result. Exceptions become a red line in the
        /// result instead of propagating to the diagnosis.
        /// </summary>
        private async Task<UrunBazliBilgi> UrunBazliDurumuGetirAsync(PlatformTanim p, MagazaSatiri magaza)
        {
            var bilgi = new UrunBazliBilgi();
            try
            {
                if (p.Ad == "Trendyol")
                {
                    // The Trendyol mapping database sits next to the executable. Without the file
                    // there is no product-based record to show.
                    string dbYolu = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
                    if (!File.Exists(dbYolu)) return bilgi;

                    using (var conn = new SQLiteConnection("Data Source=" + dbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                    {
                        await conn.OpenAsync();

                        // Rejections by this store, keyed by mapping version. Rows are read in id
                        // order, so a later rejection of the same version overwrites an earlier
                        // one. Each text is simplified and cut to 220 characters.
                        var redler = new Dictionary<int, string>();
                        using (var cmd = new SQLiteCommand(@"
SELECT versiyon, reject_type, reject_info
FROM trendyol_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id;", conn))
                        {
                            cmd.Parameters.AddWithValue("@m", magaza.Id);
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@u", _urunKodu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    int versiyon = rdr["versiyon"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["versiyon"]);
                                    string tur = rdr["reject_type"] == DBNull.Value ? "" : rdr["reject_type"].ToString();
                                    string bilgiMetni = rdr["reject_info"] == DBNull.Value ? "" : rdr["reject_info"].ToString();
                                    redler[versiyon] = (tur.Length > 0 ? tur + ": " : "") + Kisalt(PazaryeriHataMetni.Sadelestir(bilgiMetni), 220);
                                }
                            }
                        }

                        // The highest version flagged aktif=1 is the one the send will use.
                        // Example: version 1 active, 2 inactive and 3 active gives 3; with none
                        // active it stays -1 and the path is unusable. Mapping rows are not
                        // filtered by store; only the rejections are.
                        int kullanilacakVersiyon = -1;
                        var satirVerileri = new List<Tuple<int, bool, string, string, string>>();
                        using (var cmd = new SQLiteCommand(@"
SELECT versiyon, aktif, durum, trendyol_kategori_yolu, tedavi_nedeni, tedavi_baslik
FROM trendyol_urun_eslestirme
WHERE tedarikci=@t AND urun_kodu=@u
ORDER BY versiyon;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@u", _urunKodu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    int versiyon = rdr["versiyon"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["versiyon"]);
                                    bool aktif = rdr["aktif"] != DBNull.Value && Convert.ToInt32(rdr["aktif"]) == 1;
                                    string kategoriYolu = rdr["trendyol_kategori_yolu"] == DBNull.Value ? "?" : rdr["trendyol_kategori_yolu"].ToString();
                                    string durum = rdr["durum"] == DBNull.Value ? "" : rdr["durum"].ToString();
                                    string neden = rdr["tedavi_nedeni"] == DBNull.Value ? "" : rdr["tedavi_nedeni"].ToString();
                                    // When no fix reason is stored, the fix title is shown in its
                                    // place.
                                    if (string.IsNullOrWhiteSpace(neden) && rdr["tedavi_baslik"] != DBNull.Value)
                                        neden = rdr["tedavi_baslik"].ToString();
                                    satirVerileri.Add(Tuple.Create(versiyon, aktif, kategoriYolu, durum, neden));
                                    if (aktif && versiyon > kullanilacakVersiyon) kullanilacakVersiyon = versiyon;
                                }
                            }
                        }

                        if (satirVerileri.Count == 0) return bilgi;

                        bilgi.Kullanilabilir = kullanilacakVersiyon >= 0;
                        bilgi.Satirlar.Add(Tuple.Create("Ürün bazlı eşleştirme kayıtları (" + satirVerileri.Count + " versiyon):", Color.Black, true));
                        // Each version gets one line with category, status, fix reason and this
                        // store's rejection. The used version is green and bold, rejected versions
                        // are red, and the rest are grey.
                        foreach (var r in satirVerileri)
                        {
                            bool kullanilacak = r.Item1 == kullanilacakVersiyon;
                            string metin = "   v" + r.Item1 + " — " + r.Item3
                                + (string.IsNullOrWhiteSpace(r.Item4) ? "" : "  (durum: " + r.Item4 + ")")
                                + (string.IsNullOrWhiteSpace(r.Item5) ? "" : "  |  düzeltme sebebi: " + Kisalt(r.Item5, 180));
                            string red;
                            if (redler.TryGetValue(r.Item1, out red)) metin += "  |  bu mağazada RED: " + red;
                            if (kullanilacak)
                            {
                                metin += "   → GÖNDERİMDE KULLANILACAK";
                                bilgi.KullanilacakOzet = r.Item3;
                            }
                            bilgi.Satirlar.Add(Tuple.Create(metin,
                                kullanilacak ? Color.DarkGreen : redler.ContainsKey(r.Item1) ? Color.Firebrick : Color.DimGray,
                                kullanilacak));
                        }
                        if (!bilgi.Kullanilabilir)
                            bilgi.Satirlar.Add(Tuple.Create("   ⚠ Aktif ürün bazlı kayıt yok — bu yolla gönderilemez.", Color.DarkOrange, true));
                    }
                }
                else if (p.Ad == "N11")
                {
                    // N11 product-based mappings are read from a database whose table carries a
                    // platform column, hence the platform='N11' filter in the query below.
                    string dbYolu = Path.Combine(Application.StartupPath, "urun_bazli_kategori_eslestirme.sqlite");
                    if (!File.Exists(dbYolu)) return bilgi;

                    using (var conn = new SQLiteConnection("Data Source=" + dbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                    {
                        await conn.OpenAsync();

                        var redler = new Dictionary<int, string>();
                        using (var cmd = new SQLiteCommand(@"
SELECT versiyon, reject_info
FROM n11_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id;", conn))
                        {
                            cmd.Parameters.AddWithValue("@m", magaza.Id);
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@u", _urunKodu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    int versiyon = rdr["versiyon"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["versiyon"]);
                                    string bilgiMetni = rdr["reject_info"] == DBNull.Value ? "" : rdr["reject_info"].ToString();
                                    redler[versiyon] = Kisalt(PazaryeriHataMetni.Sadelestir(bilgiMetni), 220);
                                }
                            }
                        }

                        var satirVerileri = new List<Tuple<int, string>>();
                        using (var cmd = new SQLiteCommand(@"
SELECT versiyon, pazaryeri_kategori_tam_yolu, pazaryeri_kategorisi
FROM urun_bazli_kategori_eslestirme
WHERE platform='N11' AND tedarikci=@t AND urun_kodu=@u
ORDER BY versiyon;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@u", _urunKodu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    int versiyon = rdr["versiyon"] == DBNull.Value ? 1 : Convert.ToInt32(rdr["versiyon"]);
                                    string kategoriYolu = rdr["pazaryeri_kategori_tam_yolu"] == DBNull.Value ? "" : rdr["pazaryeri_kategori_tam_yolu"].ToString();
                                    if (string.IsNullOrWhiteSpace(kategoriYolu) && rdr["pazaryeri_kategorisi"] != DBNull.Value)
                                        kategoriYolu = rdr["pazaryeri_kategorisi"].ToString();
                                    satirVerileri.Add(Tuple.Create(versiyon, kategoriYolu));
                                }
                            }
                        }

                        if (satirVerileri.Count == 0) return bilgi;

                        // There is no active flag for N11: the newest version that this store has
                        // not rejected is used. Example: versions 1, 2 and 3 with 3 rejected here
                        // give 2. With all three rejected the result is -1 and the path is closed
                        // for this store only.
                        int kullanilacakVersiyon = -1;
                        foreach (var r in satirVerileri)
                            if (!redler.ContainsKey(r.Item1) && r.Item1 > kullanilacakVersiyon)
                                kullanilacakVersiyon = r.Item1;

                        bilgi.Kullanilabilir = kullanilacakVersiyon >= 0;
                        bilgi.Satirlar.Add(Tuple.Create("Ürün bazlı eşleştirme kayıtları (" + satirVerileri.Count + " versiyon):", Color.Black, true));
                        foreach (var r in satirVerileri)
                        {
                            bool kullanilacak = r.Item1 == kullanilacakVersiyon;
                            string metin = "   v" + r.Item1 + " — " + (string.IsNullOrWhiteSpace(r.Item2) ? "?" : r.Item2);
                            string red;
                            if (redler.TryGetValue(r.Item1, out red)) metin += "  |  bu mağazada RED: " + red;
                            if (kullanilacak)
                            {
                                metin += "   → GÖNDERİMDE KULLANILACAK";
                                bilgi.KullanilacakOzet = r.Item2;
                            }
                            bilgi.Satirlar.Add(Tuple.Create(metin,
                                kullanilacak ? Color.DarkGreen : redler.ContainsKey(r.Item1) ? Color.Firebrick : Color.DimGray,
                                kullanilacak));
                        }
                        if (!bilgi.Kullanilabilir)
                            bilgi.Satirlar.Add(Tuple.Create("   ⚠ Bu mağaza mevcut TÜM versiyonlardan red yemiş — ürün bazlı yolla gönderilemez (yeni versiyon N11 ürün bazlı ekranındaki tedaviyle açılır).", Color.DarkOrange, true));
                    }
                }
                else if (p.Ad == "Amazon")
                {
                    // Amazon needs two things: the supplier must be assigned to this store, and at
                    // least one catalogue decision must be sendable.
                    bool atanmis = false;
                    using (var conn = new SQLiteConnection(OpencartConnStr))
                    {
                        await conn.OpenAsync();
                        using (var cmd = new SQLiteCommand(@"
SELECT 1 FROM magaza_tedarikci_secimi
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t LIMIT 1;", conn))
                        {
                            cmd.Parameters.AddWithValue("@m", MagazaForDb(magaza));
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            atanmis = await cmd.ExecuteScalarAsync() != null;
                        }
                    }
                    if (!atanmis)
                        bilgi.Satirlar.Add(Tuple.Create("✖ '" + _tedarikci + "' bu mağazaya atanmamış (Mağaza-Tedarikçi Seçimi) — gönderilemez.", Color.Firebrick, true));

                    bool gonderilebilirVar = false;
                    var kararSatirlari = new List<Tuple<string, Color, bool>>();
                    // Catalogue decisions are stored per key. The bare product code covers the
                    // main product and "code|variant-barcode" covers variants, and the query's OR
                    // with the LIKE pattern reads both together.
                    using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        await conn.OpenAsync();
                        using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, asin, product_type, durum, kart_adi, skor, sebep
FROM katalog_eslesme
WHERE tedarikci=@t AND (urun_kodu=@u OR urun_kodu LIKE @u || '|%')
ORDER BY urun_kodu;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", _tedarikci);
                            cmd.Parameters.AddWithValue("@u", _urunKodu);
                            using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    string kod = rdr["urun_kodu"] == DBNull.Value ? "" : rdr["urun_kodu"].ToString();
                                    string asin = rdr["asin"] == DBNull.Value ? "" : rdr["asin"].ToString();
                                    string tip = rdr["product_type"] == DBNull.Value ? "" : rdr["product_type"].ToString();
                                    string durum = rdr["durum"] == DBNull.Value ? "" : rdr["durum"].ToString();
                                    string kartAdi = rdr["kart_adi"] == DBNull.Value ? "" : rdr["kart_adi"].ToString();
                                    string sebep = rdr["sebep"] == DBNull.Value ? "" : rdr["sebep"].ToString();

                                    // Decision classes. Matched with an ASIN is sent as an offer.
                                    // Not found but with a suggested product type can open a new
                                    // listing. Not found without a type, and any other state
                                    // (undecided), cannot be sent.
                                    if (durum == "eslesti" && !string.IsNullOrWhiteSpace(asin))
                                    {
                                        gonderilebilirVar = true;
                                        kararSatirlari.Add(Tuple.Create("   ✔ " + kod + " — " + (string.IsNullOrWhiteSpace(kartAdi) ? "katalog kartı" : Kisalt(kartAdi, 70)) + "  (ASIN " + asin + ", tip " + tip + ")  → TEKLİF olarak gönderilir", Color.DarkGreen, true));
                                    }
                                    else if (durum == "bulunamadi" && !string.IsNullOrWhiteSpace(tip))
                                    {
                                        gonderilebilirVar = true;
                                        kararSatirlari.Add(Tuple.Create("   • " + kod + " — katalogda bulunamadı; tip önerisi '" + tip + "' → YENİ KART açılabilir (yalnız Yeni Kart Açma AÇIK mağazada)", Color.DarkOrange, false));
                                    }
                                    else if (durum == "bulunamadi")
                                    {
                                        kararSatirlari.Add(Tuple.Create("   ✖ " + kod + " — bulunamadı ve tip önerisi yok → Amazon ekranından işlenmeli", Color.Firebrick, false));
                                    }
                                    else
                                    {
                                        kararSatirlari.Add(Tuple.Create("   • " + kod + " — KARARSIZ" + (string.IsNullOrWhiteSpace(sebep) ? "" : " (" + Kisalt(sebep, 90) + ")") + " → Amazon Ürün Bazlı Eşleştirme ekranında karar bekliyor", Color.DarkOrange, false));
                                    }
                                }
                            }
                        }
                    }

                    if (kararSatirlari.Count > 0)
                    {
                        bilgi.Satirlar.Add(Tuple.Create("Amazon katalog kararları (" + kararSatirlari.Count + " kayıt):", Color.Black, true));
                        bilgi.Satirlar.AddRange(kararSatirlari);
                    }
                    // Usable only when both hold. An unassigned store with sendable decisions
                    // still lists the decisions but stays closed.
                    bilgi.Kullanilabilir = atanmis && gonderilebilirVar;
                }
            }
            catch (Exception ex)
            {
                bilgi.Satirlar.Add(Tuple.Create("   Ürün bazlı kayıtlar okunamadı: " + ex.Message, Color.Firebrick, false));
            }
            return bilgi;
        }

        /// <summary>
        /// Moving the caret to the end and setting colour and font before AppendText makes that
        /// style apply to the appended line only.
        /// </summary>
        private void TeshisSatiri(string metin, Color renk, bool kalin)
        {
            rtbTeshis.SelectionStart = rtbTeshis.TextLength;
            rtbTeshis.SelectionColor = renk;
            rtbTeshis.SelectionFont = new Font(rtbTeshis.Font, kalin ? FontStyle.Bold : FontStyle.Regular);
            rtbTeshis.AppendText(metin + Environment.NewLine);
        }

        /// <summary>
        /// Reloads the result grid from Trendyol's stored send history. For other platforms it only
        /// clears the grid, since their rows exist only in this session.
        /// </summary>
        private async Task GecmisiYukleAsync(MagazaSatiri magaza)
        {
            // The one-shot flag is read and reset before anything else, so it suppresses exactly
            // one reload. The diagnosis rerun after a send therefore keeps the rows that send
            // produced.
            bool koru = _gecmisiKoruTekSeferlik;
            _gecmisiKoruTekSeferlik = false;
            if (koru) return;

            dgvGecmis.Rows.Clear();
            PlatformTanim p = SeciliPlatform;
            if (p == null || p.Ad != "Trendyol") return;

            // Read errors are swallowed and leave the grid empty or partly filled. The diagnosis
            // text above is not affected.
            try
            {
                string dbYolu = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
                if (!File.Exists(dbYolu)) return;

                using (var conn = new SQLiteConnection("Data Source=" + dbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync();
                    // The latest 30 stored results, newest first, for this store's id, supplier
                    // and product code.
                    using (var cmd = new SQLiteCommand(@"
SELECT kayit_tarihi, operation, barkod, status, failure_reasons
FROM trendyol_magaza_gonderim_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id DESC LIMIT 30;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza.Id);
                        cmd.Parameters.AddWithValue("@t", _tedarikci);
                        cmd.Parameters.AddWithValue("@u", _urunKodu);
                        using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                // Appended in query order (basaEkle=false), so the newest result
                                // stays at the top.
                                GecmisSatiriEkle(
                                    rdr["kayit_tarihi"] == DBNull.Value ? "" : rdr["kayit_tarihi"].ToString(),
                                    "ÜRÜN BAZLI",
                                    rdr["barkod"] == DBNull.Value ? "" : rdr["barkod"].ToString(),
                                    rdr["status"] == DBNull.Value ? "" : rdr["status"].ToString(),
                                    rdr["failure_reasons"] == DBNull.Value ? "" : PazaryeriHataMetni.Sadelestir(rdr["failure_reasons"].ToString()),
                                    false);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one result row and colours it from its status text. It is called from background
        /// polls, so off the UI thread the work is posted with BeginInvoke. With basaEkle the row
        /// goes to the top; on an empty grid Add gives the same position.
        /// </summary>
        private void GecmisSatiriEkle(string zaman, string yol, string barkod, string durum, string sebep, bool basaEkle)
        {
            Action ekle = () =>
            {
                int satir;
                if (basaEkle && dgvGecmis.Rows.Count > 0)
                {
                    dgvGecmis.Rows.Insert(0, zaman, yol, barkod, durum, sebep);
                    satir = 0;
                }
                else
                {
                    satir = dgvGecmis.Rows.Add(zaman, yol, barkod, durum, sebep);
                }

                // The status is upper-cased with the invariant culture and checked in a fixed
                // order: pending or warning (orange), then success (green), then failure (red);
                // the first match wins. Example: "OLUŞTU (uyarı var)" becomes "OLUŞTU (UYARI VAR)"
                // and turns orange, not green. "REDDEDİLDİ" reaches only the failure group,
                // through "RED". A status matching none keeps the default colour.
                string d = (durum ?? "").ToUpperInvariant();
                if (d.Contains("UYARI") || d.Contains("BEKLİYOR") || d.Contains("BEKLENIYOR") || d.Contains("BEKLENİYOR")
                    || d.Contains("İNCELEME") || d.Contains("INCELEME") || d.Contains("EKSİK BİLGİ") || d.Contains("GÖNDERİLMEDİ"))
                {
                    dgvGecmis.Rows[satir].DefaultCellStyle.ForeColor = Color.DarkOrange;
                    return;
                }
                if (d.Contains("GÜNCELLENDİ") || d.Contains("ZATEN GÜNCEL") || d.Contains("SUCCESS") || d == "COMPLETED" || d == "DONE"
                    || d.Contains("OK") || d.Contains("OLUŞTU") || d.Contains("EKLENDİ") || d.Contains("İLETİLDİ")
                    || d.Contains("SATIŞA HAZIR") || d.Contains("EŞLEŞTİ"))
                {
                    dgvGecmis.Rows[satir].DefaultCellStyle.ForeColor = Color.DarkGreen;
                    return;
                }
                if (d.Contains("FAIL") || d.Contains("INVALID") || d.Contains("RED") || d.Contains("ERROR") || d.Contains("HATA") || d.Contains("DECLINE"))
                    dgvGecmis.Rows[satir].DefaultCellStyle.ForeColor = Color.Firebrick;
            };

            if (dgvGecmis.InvokeRequired)
            {
                // BeginInvoke returns immediately, so background callers do not wait for the row.
                // Rows posted one after another are added in that order.
                dgvGecmis.BeginInvoke(ekle);
                return;
            }
            ekle();
        }

        /// <summary>
        /// Runs one send of the product to the selected store on the chosen path. It validates
        /// state, locks the controls, resets the log and raw stores, opens a fresh polling scope,
        /// then dispatches by platform. Some platforms finish within this call; others start
        /// background polls that keep running after it returns. The finally block unlocks the
        /// controls and reruns the diagnosis without clearing result rows.
        /// </summary>
        private async Task GonderAsync()
        {
            PlatformTanim p = SeciliPlatform;
            MagazaSatiri magaza = cmbMagaza.SelectedItem as MagazaSatiri;
            GonderimYolu yol = rbUrunBazli.Checked ? GonderimYolu.UrunBazli
                : rbKategoriBazli.Checked ? GonderimYolu.KategoriBazli
                : GonderimYolu.Yok;
            // _gonderimSuruyor stops a second click from starting a parallel send even if the
            // button has not yet been disabled.
            if (p == null || !p.GonderimDestekli || magaza == null || yol == GonderimYolu.Yok || _gonderimSuruyor) return;

            // Category-based sends need a profit ratio to compute the price, so they are refused
            // without one. Product-based sends go ahead and rely on the diagnosis warning.
            if (yol == GonderimYolu.KategoriBazli && !_karOraniVar)
            {
                MessageBox.Show(this, "Bu mağaza + tedarikçi için hiçbir kâr oranı ayarlanmamış. Önce Kâr Oranları ekranından ayarlayın.", "Ürün Gönderim Kartı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Most paths delegate to methods on the main window. Only product-based Trendyol, Ptt
            // Avm and Amazon run without it. Product-based N11 still needs it, because its task
            // polling calls the main window.
            Ana_form anaForm = Application.OpenForms.OfType<Ana_form>().FirstOrDefault();
            bool anaFormGerekli = !(p.Ad == "Trendyol" && yol == GonderimYolu.UrunBazli) && p.Ad != "Ptt Avm" && p.Ad != "Amazon";
            if (anaForm == null && anaFormGerekli)
            {
                LogYaz("[HATA] Ana pencere bulunamadı; gönderim yapılamıyor.");
                return;
            }

            _gonderimSuruyor = true;
            // Cancels every poll left from the previous send or update on this card, and opens the
            // scope whose token the new polls capture.
            YeniYoklamaBaslat();
            btnGonder.Enabled = false;
            StokFiyatDugmeleriniAyarla();
            cmbMagaza.Enabled = false;
            cmbPlatform.Enabled = false;
            btnMagazaYenile.Enabled = false;
            rbUrunBazli.Enabled = false;
            rbKategoriBazli.Enabled = false;
            // The log, both raw stores and the İdefix duplicate keys start empty for each send.
            // The result grid is kept.
            rtbLog.Clear();
            _hamIstekDeposu.Clear();
            _hamYanitDeposu.Clear();
            // Locked here as in the watchers, because a previous watcher may still be finishing a
            // step when the new send starts.
            lock (_idxSonucAnahtarlari) _idxSonucAnahtarlari.Clear();

            LogYaz("Gönderim başladı: " + _urunKodu + " → " + p.Ad + " / " + magaza.Adi + " (ID=" + magaza.Id + ") / yol: "
                + (yol == GonderimYolu.UrunBazli ? "ÜRÜN BAZLI" : "KATEGORİ BAZLI"));

            try
            {
                switch (p.Ad)
                {
                    case "Trendyol":
                        if (yol == GonderimYolu.UrunBazli)
                            await TrendyolUrunBazliGonderAsync(magaza);
                        else
                            await TrendyolKategoriBazliGonderAsync(anaForm, magaza);
                        break;

                    case "Hepsiburada":
                        {
                            var idler = new List<string>();
                            // The main-window method receives store id, key, name, supplier, code
                            // and the log box, and fills idler with the tracking ids it obtained.
                            // An empty list means nothing was submitted.
                            await Task.Run(() => anaForm.TekUrunHepsiburadayaGonderAsync(magaza.Id, magaza.K1, magaza.Adi, _tedarikci, _urunKodu, idler, rtbLog));
                            if (idler.Count == 0)
                            {
                                LogYaz("");
                                LogYaz("[SONUÇ] Hepsiburada'ya parti GÖNDERİLMEDİ — nedeni yukarıdaki [NEDEN][HB] satırlarında.");
                            }
                            else
                            {
                                LogYaz("");
                                LogYaz("[YANIT BEKLENİYOR] Ürün Hepsiburada'ya iletildi; rapor ARKA PLANDA sorgulanacak — kartı kullanmaya devam edebilirsiniz.");
                                // Distinct tracking ids are polled one after another in a single
                                // background task. The token is captured now, so a later send or
                                // update cancels this poll.
                                List<string> hbIdler = idler.Distinct().ToList();
                                CancellationToken hbIptal = AktifYoklamaTok;
                                Task.Run(async () =>
                                {
                                    try
                                    {
                                        foreach (string trackingId in hbIdler)
                                            await HepsiburadaDurumSorgulaAsync(magaza, trackingId, hbIptal);
                                    }
                                    catch (OperationCanceledException) { }
                                    catch (Exception ex)
                                    {
                                        LogYaz("[HB DURUM] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                                    }
                                });
                            }
                        }
                        break;

                    case "N11":
                        if (yol == GonderimYolu.UrunBazli)
                        {
                            await N11UrunBazliGonderAsync(anaForm, magaza);
                        }
                        else
                        {
                            // The category path returns N11 task ids. Each distinct id gets its
                            // own background watcher, labelled KATEGORİ in the grid.
                            var n11TaskIdler = new List<string>();
                            await Task.Run(() => anaForm.TekUrunN11eGonderAsync(magaza.Adi, magaza.Id, _tedarikci, magaza.K1, magaza.K2, _urunKodu, n11TaskIdler, rtbLog));
                            LogYaz("");
                            LogYaz(n11TaskIdler.Count > 0
                                ? "[SONUÇ] Ürün N11'e İLETİLDİ; task sonucu aşağıda görünür şekilde sorgulanıyor."
                                : "[SONUÇ] N11 gönderim sonucu yukarıdaki [N11] satırlarında (task oluşmadı).");
                            foreach (string taskId in n11TaskIdler.Distinct().ToList())
                                N11TaskiArkaPlandaIzle(anaForm, magaza, taskId, "KATEGORİ");
                        }
                        break;

                    case "Pazarama":
                        {
                            var idler = new List<string>();
                            await Task.Run(() => anaForm.TekUrunPazaramayaGonderAsync(magaza.Adi, magaza.Id, _tedarikci, magaza.K1, magaza.K2, _urunKodu, idler, rtbLog));
                            // Pazarama's id list may hold a "KABUL" marker besides batch ids.
                            // Remove reports whether it was there and leaves only real batch ids.
                            // Marker only: accepted without a batch to query, so the product is
                            // verified by barcode in the background. Empty list: not accepted.
                            // Otherwise the batches are queried.
                            List<string> pzIdler = idler.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                            bool kabul = pzIdler.Remove("KABUL");
                            if (pzIdler.Count == 0 && kabul)
                            {
                                LogYaz("");
                                LogYaz("[SONUÇ] Ürün Pazarama'ya iletildi ve onay sürecine girdi.");
                                LogYaz("        Mağazanıza yansıması gecikebilir; durumu sorgulamaya devam ediyoruz.");
                                LogYaz("        Ürün mağazanızda zaten varsa gönderdikleriniz güncelleme olarak");
                                LogYaz("        işlenir, onaylanana kadar ürünün eski hâli satışta kalır.");
                                // Accepted without a batch, so an İLETİLDİ row (green) is added
                                // now. The barcode check adds an OLUŞTU row later if the product
                                // shows up in the store.
                                GecmisSatiriEkle(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "KATEGORİ", _urunKodu, "İLETİLDİ", "Pazarama kabul etti, onay sürecine girdi", true);
                                PazaramaUrunuArkaPlandaDogrula(anaForm, magaza);
                            }
                            else if (pzIdler.Count == 0)
                            {
                                LogYaz("");
                                LogYaz("[SONUÇ] Pazarama ürünü KABUL ETMEDİ (gönderilemedi ya da işleme alınmadı) — nedeni yukarıdaki [NEDEN][PZ] / [PZ][RET] satırlarında.");
                            }
                            else
                            {
                                LogYaz("");
                                LogYaz("[YANIT BEKLENİYOR] " + pzIdler.Count + " batch Pazarama'ya iletildi; sonuç sorgulanıyor...");
                                var kalan = new List<string>();
                                foreach (string batchId in pzIdler)
                                {
                                    // Each batch is awaited once in the foreground. The method
                                    // returns false while a batch has no final result yet, and
                                    // those ids are handed to background polling.
                                    if (!await anaForm.PazaramaBatchSonucunuBekleAsync(magaza.K1, magaza.K2, batchId, magaza.Adi, _tedarikci, rtbLog))
                                        kalan.Add(batchId);
                                }
                                if (kalan.Count > 0)
                                {
                                    List<string> pzKalan = kalan.ToList();
                                    CancellationToken pzIptal = AktifYoklamaTok;
                                    // The background task reads these copies of the credentials
                                    // and store name instead of the MagazaSatiri.
                                    string pzK1 = magaza.K1;
                                    string pzK2 = magaza.K2;
                                    string pzAd = magaza.Adi;
                                    Task.Run(async () =>
                                    {
                                        try
                                        {
                                            // Background retries wait 2 minutes, then 5 minutes
                                            // for every later round. Example: with two pending
                                            // batches where one resolves on the first retry, the
                                            // other is queried every 5 minutes until it resolves,
                                            // a new send starts or the form closes.
                                            int[] merdiven = { 120, 300 };
                                            int adim = 0;
                                            while (pzKalan.Count > 0)
                                            {
                                                int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                                                adim++;
                                                LogYaz("[PZ] " + pzKalan.Count + " batch için yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra tekrar sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                                                await Task.Delay(bekle * 1000, pzIptal);
                                                // Iterates over a copy because resolved ids are
                                                // removed from pzKalan inside the loop.
                                                foreach (string batchId in pzKalan.ToList())
                                                {
                                                    pzIptal.ThrowIfCancellationRequested();
                                                    if (await anaForm.PazaramaBatchSonucunuBekleAsync(pzK1, pzK2, batchId, pzAd, _tedarikci, rtbLog))
                                                        pzKalan.Remove(batchId);
                                                }
                                            }
                                        }
                                        catch (OperationCanceledException) { }
                                        catch (Exception ex)
                                        {
                                            LogYaz("[PZ] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                                        }
                                    });
                                }
                            }
                        }
                        break;

                    case "İdefix":
                        {
                            var idxIdler = new List<string>();
                            await Task.Run(() => anaForm.TekUrunIdefixeGonderAsync(magaza.Adi, magaza.Id, _tedarikci, magaza.K1, magaza.K2, _urunKodu, idxIdler, rtbLog));
                            // İdefix returns prefixed batch records. Each distinct record gets its
                            // own watcher, which reads the prefix to choose the query.
                            List<string> kayitlar = idxIdler.Distinct().ToList();
                            if (kayitlar.Count == 0)
                            {
                                LogYaz("");
                                LogYaz("[SONUÇ] İdefix'e parti GÖNDERİLMEDİ — nedeni yukarıdaki [NEDEN][IDX] satırlarında.");
                            }
                            else
                            {
                                LogYaz("");
                                LogYaz("[YANIT BEKLENİYOR] " + kayitlar.Count + " batch İdefix'e iletildi; sonuçlar ARKA PLANDA sorgulanacak.");
                                foreach (string kayit in kayitlar)
                                    IdefixBatchArkaPlandaIzle(magaza, kayit);
                            }
                        }
                        break;

                    case "ÇiçekSepeti":
                        {
                            var csIdler = new List<string>();
                            await Task.Run(() => anaForm.TekUrunCiceksepetineGonderAsync(magaza.Adi, magaza.Id, _tedarikci, magaza.K1, _urunKodu, csIdler, rtbLog));
                            List<string> batchler = csIdler.Distinct().ToList();
                            if (batchler.Count == 0)
                            {
                                LogYaz("");
                                LogYaz("[SONUÇ] ÇiçekSepeti'ne parti GÖNDERİLMEDİ — nedeni yukarıdaki [NEDEN][CS] satırlarında.");
                            }
                            else
                            {
                                LogYaz("");
                                // Each distinct batch id gets its own watcher. The watcher's first
                                // query waits one minute.
                                LogYaz("[YANIT BEKLENİYOR] Batch ÇiçekSepeti'ne iletildi; sonuç ARKA PLANDA sorgulanacak (ÇS kuralı: aynı batch dakikada bir sorgulanabilir).");
                                foreach (string batchId in batchler)
                                    CiceksepetiBatchArkaPlandaIzle(magaza, batchId);
                            }
                        }
                        break;

                    case "Amazon":
                        // Amazon answers during the call itself, so no background poll is started.
                        await AmazonUrunBazliGonderAsync(magaza);
                        break;

                    case "Ptt Avm":
                        {
                            // Ptt Avm is sent by a service object given the store text in Ptt's
                            // "[id, name]" form and the store password. It returns (barcode,
                            // status, message) tuples that become grid rows with a shared
                            // timestamp.
                            string magazaForDb = MagazaForDb(magaza);
                            var svc = new PttavmUrunGonder(magazaForDb, magaza.Id, magaza.K1)
                            {
                                OutputRichTextBox = rtbLog,
                                TekUrunKodu = _urunKodu
                            };
                            await Task.Run(() => svc.GonderAsync(_tedarikci));

                            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            foreach (Tuple<string, string, string> sonuc in svc.TekUrunSonuclari)
                                GecmisSatiriEkle(zaman, "KATEGORİ", sonuc.Item1, sonuc.Item2, sonuc.Item3, true);

                            LogYaz("");
                            if (svc.TekUrunSonuclari.Count == 0)
                            {
                                LogYaz("[SONUÇ] PttAVM yanıtı yukarıdaki satırlarda.");
                            }
                            else
                            {
                                // The summary looks for a status starting with "OLUŞTU" and for
                                // any status containing "uyarı". Both together mean created with a
                                // warning; created alone means created cleanly.
                                bool olustu = svc.TekUrunSonuclari.Any(x => (x.Item2 ?? "").StartsWith("OLUŞTU", StringComparison.OrdinalIgnoreCase));
                                bool uyari = svc.TekUrunSonuclari.Any(x => (x.Item2 ?? "").IndexOf("uyarı", StringComparison.OrdinalIgnoreCase) >= 0);
                                if (olustu && uyari)
                                {
                                    LogYaz("[SONUÇ] Ürün PttAVM'de OLUŞTU. PttAVM bir uyarı bildirdi — ürün gitmedi anlamına gelmez,");
                                    LogYaz("        ayrıntısı aşağıdaki listede. Uyarıyı giderip tekrar gönderebilirsiniz.");
                                }
                                else if (olustu)
                                {
                                    LogYaz("[SONUÇ] Ürün PttAVM'de sorunsuz OLUŞTU (aşağıdaki listede).");
                                }
                                else
                                {
                                    LogYaz("[SONUÇ] PttAVM sonucu aşağıdaki listede.");
                                }
                            }
                        }
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogYaz("[HATA] Gönderim sırasında beklenmeyen hata: " + ex.Message);
            }
            finally
            {
                // The flag is cleared even if the form is gone. If it is still open, controls are
                // unlocked and the diagnosis reruns with the keep flag set, so the rows from this
                // send stay in the grid. Background polls started by the send are not touched
                // here.
                _gonderimSuruyor = false;
                if (!IsDisposed)
                {
                    cmbMagaza.Enabled = true;
                    cmbPlatform.Enabled = true;
                    btnMagazaYenile.Enabled = true;
                    _gecmisiKoruTekSeferlik = true;
                    await TeshisYapAsync();
                    StokFiyatDugmeleriniAyarla();
                }
            }
        }

        /// <summary>
        /// Uses the lazily created N11 engine, whose log lines are forwarded to the live log. A
        /// null task id means the engine could not prepare or submit the product; otherwise the
        /// task is watched in the background.
        /// </summary>
        private async Task N11UrunBazliGonderAsync(Ana_form anaForm, MagazaSatiri magaza)
        {
            if (_n11Motor == null)
            {
                LogYaz("N11 ürün bazlı motor hazırlanıyor...");
                _n11Motor = new Urun_bazli_kategori_eslestirme();
                _n11Motor.TekUrunLogYayini += MotorLogSatiri;
            }

            // The engine call runs on a pool thread. Its log lines return through MotorLogSatiri
            // and LogYaz's thread switch.
            Urun_bazli_kategori_eslestirme.N11TekUrunGonderimSonucu sonuc = await Task.Run(() =>
                _n11Motor.TekUrunuGonderAsync(magaza.Adi, magaza.Id, magaza.K1, magaza.K2, _tedarikci, _urunKodu));

            if (sonuc.TaskId == null)
            {
                LogYaz("");
                LogYaz("[SONUÇ] Ürün GÖNDERİLEMEDİ.");
                if (!string.IsNullOrWhiteSpace(sonuc.HazirlanamamaNedeni))
                    LogYaz("[NEDEN] " + sonuc.HazirlanamamaNedeni);
                return;
            }

            N11TaskiArkaPlandaIzle(anaForm, magaza, sonuc.TaskId, "ÜRÜN BAZLI");
        }

        /// <summary>
        /// Polls one N11 task until its status is no longer "İŞLENİYOR", then adds a grid row and a
        /// result line. The wait ladder is 0, 60, 120, 300 seconds, with the last value repeated.
        /// The first query therefore runs at once, and later ones after 1, 2 and then every 5
        /// minutes.
        /// </summary>
        private void N11TaskiArkaPlandaIzle(Ana_form anaForm, MagazaSatiri magaza, string taskId, string yolEtiketi)
        {
            // Blank task ids are ignored, so callers can pass ids straight from a list.
            if (string.IsNullOrWhiteSpace(taskId)) return;

            CancellationToken iptal = AktifYoklamaTok;
            Task.Run(async () =>
            {
                try
                {
                    int[] merdiven = { 0, 60, 120, 300 };
                    int adim = 0;
                    Tuple<string, string> sonuc;
                    do
                    {
                        int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                        adim++;
                        if (bekle > 0)
                        {
                            LogYaz("[N11] Task " + taskId + " N11'e İLETİLDİ, pazaryerinden yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra tekrar sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                            // The delay observes the token, so a cancellation ends even a
                            // five-minute wait at once.
                            await Task.Delay(bekle * 1000, iptal);
                        }
                        iptal.ThrowIfCancellationRequested();
                        sonuc = await anaForm.N11TaskSonucunuBekleAsync(taskId, magaza.K1, magaza.K2, rtbLog);
                    }
                    while (sonuc.Item1 == "İŞLENİYOR");

                    GecmisSatiriEkle(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), yolEtiketi, _urunKodu, sonuc.Item1, sonuc.Item2, true);
                    LogYaz("");
                    LogYaz("[SONUÇ] N11 task " + taskId + " → " + sonuc.Item1 + (string.IsNullOrWhiteSpace(sonuc.Item2) ? "" : "  |  " + sonuc.Item2));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    LogYaz("[N11] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Turns one error item into text. A string stays as it is; any other token yields its
        /// "message" value, or its compact JSON when there is none. Example:
        /// {"message":"x","code":1} gives x, and {"code":1} gives {"code":1}.
        /// </summary>
        private static string HataMetniOku(JToken token)
        {
            if (token.Type != JTokenType.String)
                return token.SelectToken("message")?.ToString() ?? token.ToString(Formatting.None);
            return token.ToString();
        }

        /// <summary>
        /// Polls one ÇiçekSepeti batch in the background until neither the batch nor any item
        /// reports a running state, then writes each item to the log and the grid. Waits are 60,
        /// 120 and then 300 seconds repeatedly, so the first query comes after one minute. Network
        /// errors and other non-cancellation exceptions from the status call are logged and
        /// retried; only cancellation ends the loop early.
        /// </summary>
        private void CiceksepetiBatchArkaPlandaIzle(MagazaSatiri magaza, string batchId)
        {
            if (string.IsNullOrWhiteSpace(batchId)) return;

            CancellationToken iptal = AktifYoklamaTok;
            string apiKey = magaza.K1;
            string magazaId = magaza.Id;
            Task.Run(async () =>
            {
                try
                {
                    var api = new CiceksepetiApiClient(apiKey, magazaId);
                    int[] merdiven = { 60, 120, 300 };
                    int adim = 0;
                    // Declared outside the loop because the result section after it uses the items
                    // and status from the final round.
                    JArray kalemler;
                    string batchDurum;
                    while (true)
                    {
                        int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                        adim++;
                        LogYaz("[CS] Batch " + batchId + " ÇiçekSepeti'ne İLETİLDİ, yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                        await Task.Delay(bekle * 1000, iptal);
                        iptal.ThrowIfCancellationRequested();

                        JObject yanit = null;
                        string agHata = null;
                        try
                        {
                            yanit = await api.BatchDurumAsync(batchId, iptal);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            agHata = ex.Message;
                        }

                        // A failed call skips parsing and goes straight to the next, longer wait.
                        if (agHata != null)
                        {
                            LogYaz("[CS] durum ucuna ulaşılamadı: " + Kisalt(agHata, 200));
                            continue;
                        }

                        // The raw response is wrapped in [HAM YANIT] … [HAM-SON] lines, so the
                        // sweeper moves it out of the log into the response store.
                        LogYaz("[HAM YANIT] batch sorgusu (sorgulanan id: " + batchId + "):");
                        LogYaz(yanit == null ? "(boş)" : yanit.ToString(Formatting.Indented));
                        LogYaz("[HAM-SON]");

                        kalemler = null;
                        if (yanit != null)
                        {
                            // The item list is the first non-empty array among items, products and
                            // data. An empty array counts as not found and keeps polling.
                            foreach (string alan in new[] { "items", "products", "data" })
                            {
                                kalemler = yanit.SelectToken(alan) as JArray;
                                if (kalemler != null && kalemler.Count > 0) break;
                                kalemler = null;
                            }
                        }

                        // The batch status reads batchStatus first, then status; with neither, it
                        // is an empty string.
                        batchDurum = yanit?["batchStatus"]?.ToString() ?? yanit?["status"]?.ToString() ?? "";
                        // Still running while no items were found, or while the batch status
                        // contains PROCESS, WAIT or PENDING (case-insensitive). A finished batch
                        // still counts as running if any item does.
                        bool suruyor = kalemler == null
                            || batchDurum.IndexOf("PROCESS", StringComparison.OrdinalIgnoreCase) >= 0
                            || batchDurum.IndexOf("WAIT", StringComparison.OrdinalIgnoreCase) >= 0
                            || batchDurum.IndexOf("PENDING", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!suruyor)
                        {
                            foreach (JToken kalem in kalemler)
                            {
                                string kalemDurum = kalem["status"]?.ToString() ?? "";
                                if (kalemDurum.IndexOf("PROCESS", StringComparison.OrdinalIgnoreCase) >= 0
                                    || kalemDurum.IndexOf("WAIT", StringComparison.OrdinalIgnoreCase) >= 0
                                    || kalemDurum.IndexOf("PENDING", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    suruyor = true;
                                    break;
                                }
                            }
                        }
                        // Leaving the loop here guarantees kalemler is non-null, because suruyor
                        // is true whenever it is null.
                        if (!suruyor) break;

                        LogYaz("[CS] Batch henüz işlenmedi" + (string.IsNullOrWhiteSpace(batchDurum) ? "" : " (" + batchDurum + ")") + ".");
                    }

                    string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    foreach (JToken kalem in kalemler)
                    {
                        // The identifier falls back from barcode to stock code, then product name,
                        // and finally the card's own product code.
                        string barkod = kalem["barcode"]?.ToString() ?? kalem["stockCode"]?.ToString() ?? kalem["productName"]?.ToString() ?? _urunKodu;
                        string durum = kalem["status"]?.ToString() ?? (string.IsNullOrWhiteSpace(batchDurum) ? "?" : batchDurum);
                        var nedenler = new List<string>();
                        JArray hatalar = kalem["failureReasons"] as JArray;
                        if (hatalar != null)
                            foreach (JToken hata in hatalar) nedenler.Add(HataMetniOku(hata));
                        // Blank reasons are dropped before joining with " | ".
                        string neden = string.Join(" | ", nedenler.Where(x => !string.IsNullOrWhiteSpace(x)));
                        LogYaz("  • " + barkod + " → " + durum + (neden.Length > 0 ? "  |  " + Kisalt(neden, 600) : ""));
                        GecmisSatiriEkle(zaman, "KATEGORİ", barkod, durum, neden, true);
                    }
                    LogYaz("");
                    LogYaz("[SONUÇ] ÇiçekSepeti batch " + batchId + " sonuçlandı" + (string.IsNullOrWhiteSpace(batchDurum) ? "" : " (" + batchDurum + ")") + ".");
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    LogYaz("[CS] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Polls one İdefix record in the background and reports each item once per send.
        /// Fast-listing records are queried through the fast-listing result call; anything else is
        /// queried as a create batch. Waits grow 15, 30, 60 and 120 seconds, then stay at 5
        /// minutes.
        /// </summary>
        private void IdefixBatchArkaPlandaIzle(MagazaSatiri magaza, string kayit)
        {
            // Records shorter than four characters are dropped, so at least one id character
            // remains after the three-character prefix is cut.
            if (string.IsNullOrWhiteSpace(kayit) || kayit.Length < 4) return;

            // The first three characters are cut whatever the prefix is. Example: "FL:12345" gives
            // fast-listing batch 12345.
            bool fastListing = kayit.StartsWith("FL:", StringComparison.Ordinal);
            string batchId = kayit.Substring(3);
            string tur = fastListing ? "fast-listing" : "create";
            CancellationToken iptal = AktifYoklamaTok;
            string apiKey = magaza.K1;
            string apiSecret = magaza.K2;
            string magazaId = magaza.Id;
            Task.Run(async () =>
            {
                try
                {
                    var api = new IdefixApiClient(apiKey, apiSecret, magazaId);
                    int[] merdiven = { 15, 30, 60, 120, 300 };
                    int adim = 0;
                    JArray kalemler;
                    string batchDurum;
                    while (true)
                    {
                        int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                        adim++;
                        LogYaz("[IDX] " + tur + " batch " + batchId + " İdefix'e İLETİLDİ, yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                        await Task.Delay(bekle * 1000, iptal);
                        iptal.ThrowIfCancellationRequested();

                        JObject yanit = null;
                        string agHata = null;
                        try
                        {
                            yanit = fastListing
                                ? await api.HizliEklemeSonucAsync(batchId, iptal)
                                : await api.BatchDurumAsync(batchId, iptal);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            agHata = ex.Message;
                        }

                        if (agHata != null)
                        {
                            LogYaz("[IDX] durum ucuna ulaşılamadı: " + Kisalt(agHata, 200));
                            continue;
                        }

                        LogYaz("[HAM YANIT] " + tur + " sorgusu (sorgulanan id: " + batchId + "):");
                        LogYaz(yanit == null ? "(boş)" : yanit.ToString(Formatting.Indented));
                        LogYaz("[HAM-SON]");

                        kalemler = null;
                        if (yanit != null)
                        {
                            // Unlike the ÇiçekSepeti watcher, products is tried first and status
                            // is read before batchStatus.
                            foreach (string alan in new[] { "products", "items", "data" })
                            {
                                kalemler = yanit.SelectToken(alan) as JArray;
                                if (kalemler != null && kalemler.Count > 0) break;
                                kalemler = null;
                            }
                        }

                        batchDurum = yanit?["status"]?.ToString() ?? yanit?["batchStatus"]?.ToString() ?? "";
                        // A WAIT batch status that also names the vendor, such as
                        // waiting_vendor_approve, ends polling, since that state waits for the
                        // seller's approval. At item level only PROCESS and PENDING keep polling,
                        // so items in waiting_catalog_action or waiting_vendor_approve also end
                        // it.
                        bool suruyor = kalemler == null
                            || batchDurum.IndexOf("PROCESS", StringComparison.OrdinalIgnoreCase) >= 0
                            || (batchDurum.IndexOf("WAIT", StringComparison.OrdinalIgnoreCase) >= 0 && batchDurum.IndexOf("vendor", StringComparison.OrdinalIgnoreCase) < 0)
                            || batchDurum.IndexOf("PENDING", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!suruyor)
                        {
                            foreach (JToken kalem in kalemler)
                            {
                                string kalemDurum = kalem["status"]?.ToString() ?? "";
                                if (kalemDurum.IndexOf("PROCESS", StringComparison.OrdinalIgnoreCase) >= 0
                                    || kalemDurum.IndexOf("PENDING", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    suruyor = true;
                                    break;
                                }
                            }
                        }
                        if (!suruyor) break;

                        LogYaz("[IDX] " + tur + " batch henüz işlenmedi" + (string.IsNullOrWhiteSpace(batchDurum) ? "" : " (" + batchDurum + ")") + ".");
                    }

                    string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string sonDurum = null;
                    foreach (JToken kalem in kalemler)
                    {
                        // The identifier is the item barcode, then the matched product's barcode,
                        // then productMainId, then the card's code. The status prefers poolState
                        // over status.
                        string barkod = kalem["barcode"]?.ToString() ?? kalem.SelectToken("matchedProduct.barcode")?.ToString() ?? kalem["productMainId"]?.ToString() ?? _urunKodu;
                        string durum = kalem["poolState"]?.ToString() ?? kalem["status"]?.ToString() ?? (string.IsNullOrWhiteSpace(batchDurum) ? "?" : batchDurum);
                        var nedenler = new List<string>();
                        // Reasons come from failureReasons, messages and errors. Each may be an
                        // array, an object with message/description (description added only when
                        // it differs), or a bare error code that IdefixHataAciklama translates
                        // when known.
                        foreach (string alan in new[] { "failureReasons", "messages", "errors" })
                        {
                            JToken deger = kalem.SelectToken(alan);
                            if (deger == null || deger.Type == JTokenType.Null) continue;

                            JArray dizi = deger as JArray;
                            if (dizi != null)
                            {
                                foreach (JToken hata in dizi) nedenler.Add(HataMetniOku(hata));
                                continue;
                            }
                            if (deger.Type == JTokenType.Object)
                            {
                                string mesaj = deger.SelectToken("message")?.ToString();
                                string aciklama = deger.SelectToken("description")?.ToString();
                                if (!string.IsNullOrWhiteSpace(mesaj)) nedenler.Add(mesaj);
                                if (!string.IsNullOrWhiteSpace(aciklama) && aciklama != mesaj) nedenler.Add(aciklama);
                            }
                            else if (deger.Type == JTokenType.String && !string.IsNullOrWhiteSpace(deger.ToString()))
                            {
                                string kod = deger.ToString();
                                string kodAciklama = IdefixHataAciklama(kod);
                                nedenler.Add(string.IsNullOrWhiteSpace(kodAciklama) ? kod : kodAciklama);
                            }
                        }

                        // The plain-language status explanation goes first, and the matched
                        // catalogue card name goes last.
                        string durumAciklama = IdefixDurumAciklama(durum, fastListing);
                        if (!string.IsNullOrWhiteSpace(durumAciklama)) nedenler.Insert(0, durumAciklama);
                        string eslesenKart = kalem.SelectToken("matchedProduct.name")?.ToString();
                        if (!string.IsNullOrWhiteSpace(eslesenKart)) nedenler.Add("eşleşen kart: " + Kisalt(eslesenKart, 80));

                        string neden = string.Join(" | ", nedenler.Where(x => !string.IsNullOrWhiteSpace(x)));
                        // The key lets repeated rounds, or the fast-listing and create watchers
                        // reporting the same item, add only one grid row per distinct barcode,
                        // status and reason in this send.
                        string anahtar = barkod + "|" + durum + "|" + neden;
                        bool yeni;
                        lock (_idxSonucAnahtarlari)
                        {
                            yeni = _idxSonucAnahtarlari.Add(anahtar);
                        }
                        if (!yeni)
                        {
                            LogYaz("  • " + barkod + " → " + durum + " (" + tur + " sorgusu aynı sonucu verdi — yinelenen satır eklenmedi)");
                        }
                        else
                        {
                            LogYaz("  • " + barkod + " → " + durum + (neden.Length > 0 ? "  |  " + Kisalt(neden, 600) : ""));
                            GecmisSatiriEkle(zaman, "KATEGORİ", barkod, IdefixDurumEtiketi(durum, fastListing), neden, true);
                            // Only new rows update sonDurum. When every row was a duplicate it
                            // stays null, and the final line reads "sonuç alınamadı."
                            sonDurum = durum;
                        }
                    }
                    LogYaz("");
                    LogYaz("[SONUÇ] " + (fastListing ? "Hızlı ekleme" : "Ürün oluşturma") + " sonucu: " + IdefixSonucCumlesi(sonDurum, fastListing));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    LogYaz("[IDX] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Maps İdefix statuses, trimmed and lower-cased, to explanations for the reason column.
        /// "decline" on the fast-listing path means the product had no catalogue card and went
        /// through the create path instead. Unknown statuses return an empty string, which the
        /// caller skips.
        /// </summary>
        private static string IdefixDurumAciklama(string durum, bool fastListing)
        {
            switch ((durum ?? "").Trim().ToLowerInvariant())
            {
                case "ready_for_sale": return "Ürün satışa hazır.";
                case "auto_matched": return "Ürün katalogdaki kartla otomatik eşleşti.";
                case "manual_matched": return "Ürün katalogdaki kartla eşleştirildi.";
                case "waiting_vendor_approve": return "Ürün katalogda bulundu; Eşleşme Onay ekranından onayladığınızda satışa açılır.";
                case "waiting_catalog_action": return "Ürün inceleme sürecinde, sonucu bekleniyor.";
                case "not_matched": return "Katalogda eşleşen ürün bulunamadı; İdefix ekibi ürünü incelemeye aldı. İnceleme bitince onaylanır, reddedilir ya da düzeltme istenir.";
                case "missing_info": return "Üründe eksik bilgi var, tamamlanması gerekiyor.";
                case "vendor_declined": return "Eşleşme sizin tarafınızdan reddedilmiş.";
                case "platform_declined": return "Ürün İdefix tarafından reddedildi.";
                case "decline":
                    return fastListing
                        ? "Hızlı ekleme yapılamadı (bu yol yalnız katalogda hazır kartı olan ürünler için çalışır); ürün oluşturma yolundan gönderildi."
                        : "Ürün reddedildi.";
                default: return "";
            }
        }

        /// <summary>
        /// Short grid labels for İdefix statuses. They fall into GecmisSatiriEkle's colour groups:
        /// "ONAYINIZI BEKLİYOR", "İNCELEMEDE" and "EKSİK BİLGİ" orange; "SATIŞA HAZIR" and
        /// "EŞLEŞTİ" green; "REDDEDİLDİ" and "SİZ REDDETTİNİZ" red through "RED". Unknown statuses
        /// are upper-cased unchanged, and a blank one becomes "?".
        /// </summary>
        private static string IdefixDurumEtiketi(string durum, bool fastListing)
        {
            switch ((durum ?? "").Trim().ToLowerInvariant())
            {
                case "ready_for_sale": return "SATIŞA HAZIR";
                case "auto_matched":
                case "manual_matched": return "EŞLEŞTİ";
                case "waiting_vendor_approve": return "ONAYINIZI BEKLİYOR";
                case "waiting_catalog_action": return "İNCELEMEDE";
                case "not_matched": return "İNCELEMEDE (eşleşme yok)";
                case "missing_info": return "EKSİK BİLGİ";
                case "vendor_declined": return "SİZ REDDETTİNİZ";
                case "platform_declined": return "REDDEDİLDİ";
                case "decline": return fastListing ? "HIZLI EKLEME YAPILMADI" : "REDDEDİLDİ";
                default: return string.IsNullOrWhiteSpace(durum) ? "?" : durum.ToUpperInvariant();
            }
        }

        /// <summary>
        /// One-sentence verdict for the final log line, built from the last newly reported status.
        /// Null or blank gives "sonuç alınamadı."; an unknown status is returned as it is.
        /// </summary>
        private static string IdefixSonucCumlesi(string durum, bool fastListing)
        {
            string d = (durum ?? "").Trim().ToLowerInvariant();
            if (d == "ready_for_sale") return "Ürün oluştu ve satışa hazır.";
            if (d == "auto_matched" || d == "manual_matched") return "Ürün oluştu, katalogdaki kartla eşleşti.";
            if (d == "waiting_vendor_approve") return "Ürün oluştu; Eşleşme Onay ekranından onayladığınızda satışa açılır.";
            if (d == "not_matched") return "Ürün İdefix'e kaydedildi ama katalogda eşleşme bulunamadı — İdefix ekibinin incelemesi bekleniyor.";
            if (d == "waiting_catalog_action") return "Ürün İdefix'e kaydedildi, inceleme sürüyor.";
            if (d == "missing_info") return "Ürün oluşmadı: eksik bilgi var.";
            if (d == "platform_declined") return "Ürün oluşmadı: İdefix reddetti.";
            if (d == "vendor_declined") return "Eşleşme sizin tarafınızdan reddedilmiş.";
            if (d == "decline")
                return fastListing
                    ? "Hızlı ekleme yapılmadı (ürünün katalogda hazır kartı yok); ürün oluşturma yolu geçerli."
                    : "Ürün oluşmadı, reddedildi.";
            return string.IsNullOrWhiteSpace(durum) ? "sonuç alınamadı." : durum;
        }

        /// <summary>
        /// Translates known İdefix error codes, matched after trimming and upper-casing. An unknown
        /// code returns an empty string, and the caller then shows the raw code.
        /// </summary>
        private static string IdefixHataAciklama(string kod)
        {
            switch ((kod ?? "").Trim().ToUpperInvariant())
            {
                case "CATEGORY_MANDATORY_ATTRIBUTE_MISSED": return "Kategorinin zorunlu özellik bilgisi eksik";
                case "ATTRIBUTE_MULTIPLE_NOT_ALLOWED": return "Aynı özellik birden fazla kez gönderilmiş";
                case "CUSTOM_ATTRIBUTE_NOT_SUPPORTED_YET": return "Sistemde tanımlı olmayan bir özellik gönderilmiş";
                case "ATTRIBUTEVALUE_NOT_DEFINED": return "Sistemde tanımlı olmayan özellik değeri gönderilmiş";
                case "BRAND_NOT_EXIST": return "Bu marka İdefix'te tanımlı değil";
                case "VENDOR_RETURN_ADDRESS_NOT_CORRECT": return "İade adresi mağaza tanımıyla uyuşmuyor";
                case "VENDOR_SHIPMENT_ADDRESS_NOT_CORRECT": return "Sevkiyat adresi mağaza tanımıyla uyuşmuyor";
                case "PRODUCT_IMAGE_MANDATORY_ONCREATE": return "Ürün görseli zorunlu";
                case "VENDOR_CATEGORY_ACCESS_DENIED": return "Mağazanızın bu kategoriye ürün ekleme yetkisi yok";
                case "BRAND_EXCLUSIVE_NOT_AUTHORIZED": return "Bu marka için münhasır satış yetkiniz yok";
                case "VENDOR_BRAND_ACCESS_DENIED": return "Mağazanızın bu markaya erişim yetkisi yok";
                case "VENDOR_ACCESS_DENIED": return "Mağaza onaylı değil";
                case "DATA_PARSE_ERROR": return "Gönderilen veri okunamadı";
                case "NO_BATCH_ID_EXIST": return "Sorgulanan gönderim kaydı bulunamadı";
                case "PRODUCT_POOL_ALREADY_EXIST": return "Ürün zaten mağazanızın ürün havuzunda";
                case "VENDOR_IN_VACATION_MODE": return "Mağazanız tatil modunda";
                case "BRAND_FAILED_TO_MATCH": return "Ürün katalogda var ama gönderilen marka katalogdakiyle uyuşmuyor";
                case "CATEGORY_FAILED_TO_MATCH": return "Ürün katalogda var ama gönderilen kategori katalogdakiyle uyuşmuyor";
                default: return "";
            }
        }

        /// <summary>
        /// Confirms in the background that an accepted Pazarama product appears in the store, by
        /// querying its barcode (the card's product code). The first query is immediate; later ones
        /// follow after 30, 60, 120 and then every 300 seconds. A result of 1 means found: it adds
        /// an OLUŞTU row and stops. 0 means not listed yet. Any other value means the endpoint was
        /// unreachable. Only finding it or cancellation ends the loop.
        /// </summary>
        private void PazaramaUrunuArkaPlandaDogrula(Ana_form anaForm, MagazaSatiri magaza)
        {
            CancellationToken iptal = AktifYoklamaTok;
            string apiKey = magaza.K1;
            string apiSecret = magaza.K2;
            Task.Run(async () =>
            {
                try
                {
                    int[] merdiven = { 30, 60, 120, 300 };
                    int adim = 0;
                    bool ilkTur = true;
                    while (true)
                    {
                        if (ilkTur)
                        {
                            ilkTur = false;
                            LogYaz("[PZ] Ürünün mağazadaki durumu ŞİMDİ sorgulanıyor (barkod: " + _urunKodu + ")...");
                        }
                        else
                        {
                            int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                            adim++;
                            LogYaz("[PZ] Ürün Pazarama'ya İLETİLDİ, katalogda görünmesi BEKLENİYOR — " + SureMetni(bekle) + " sonra barkodla sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                            await Task.Delay(bekle * 1000, iptal);
                        }
                        iptal.ThrowIfCancellationRequested();

                        Tuple<int, string> sonuc = await anaForm.PazaramaUrunuBarkodlaSorgulaAsync(apiKey, apiSecret, _urunKodu, rtbLog);
                        if (sonuc.Item1 == 1)
                        {
                            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            LogYaz("");
                            LogYaz("[SONUÇ] Ürün Pazarama kataloğunda DOĞRULANDI" + (string.IsNullOrWhiteSpace(sonuc.Item2) ? "." : " — " + sonuc.Item2));
                            GecmisSatiriEkle(zaman, "KATEGORİ", _urunKodu, "OLUŞTU", sonuc.Item2 ?? "", true);
                            return;
                        }
                        if (sonuc.Item1 == 0)
                            LogYaz("[PZ] Ürün mağaza listesinde henüz görünmüyor (yansıması gecikmeli olabilir)" + (string.IsNullOrWhiteSpace(sonuc.Item2) ? "." : " — " + Kisalt(sonuc.Item2, 300)));
                        else
                            LogYaz("[PZ] Ürün sorgu ucuna ulaşılamadı: " + Kisalt(sonuc.Item2 ?? "", 200));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    LogYaz("[PZ] Doğrulama beklenmedik hatayla durdu: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Sends the product's Amazon catalogue decisions to the selected store and records one
        /// summary row. Store contexts, including OAuth tokens, are built for the supplier, and the
        /// one whose id matches exactly (ordinal) is used. No match means the store is not assigned
        /// or its token failed. Network calls use the form-closing token, not the per-run one.
        /// </summary>
        private async Task AmazonUrunBazliGonderAsync(MagazaSatiri magaza)
        {
            using (var http = new HttpClient())
            {
                LogYaz("Amazon mağaza bağlamı kuruluyor (OAuth token alınıyor)...");
                List<AmazonGonderimYardimcisi.MagazaBaglami> baglamlar = await AmazonGonderimYardimcisi.MagazaBaglamlariKurAsync(http, _tedarikci, _kapatmaIptali.Token);
                AmazonGonderimYardimcisi.MagazaBaglami secili = baglamlar.FirstOrDefault(b => string.Equals(b.MagazaId, magaza.Id, StringComparison.Ordinal));
                if (secili == null)
                {
                    LogYaz("");
                    LogYaz("[SONUÇ] Ürün GÖNDERİLEMEDİ.");
                    LogYaz("[NEDEN] '" + _tedarikci + "' bu mağazaya atanmamış (Mağaza-Tedarikçi Seçimi) ya da mağaza OAuth tokeni alınamadı.");
                    return;
                }

                var nedenler = new List<string>();
                // Log callback passed to the helpers. It writes every line, and collects up to
                // five distinct reason lines (starting with [FİLTRE], [NEDEN], [FARK], ❌ or ⚠, or
                // containing [ERR]) for the grid summary. The list is locked on every access in
                // case lines arrive from several threads.
                Action<string> logVeTopla = satir =>
                {
                    LogYaz(satir);
                    if (string.IsNullOrWhiteSpace(satir)) return;
                    string s = satir.Trim();
                    if (!(s.StartsWith("[FİLTRE]") || s.StartsWith("[NEDEN]") || s.StartsWith("[FARK]")
                          || s.Contains("[ERR]") || s.StartsWith("❌") || s.StartsWith("⚠")))
                        return;
                    lock (nedenler)
                    {
                        if (nedenler.Count < 5 && !nedenler.Contains(s)) nedenler.Add(s);
                    }
                };

                // Builds the rows to send. Reasons for skipped keys go through the collecting
                // callback, so they also reach the summary.
                List<AmazonGonderimYardimcisi.GonderilecekUrun> parti = await AmazonPartisiniKurAsync(logVeTopla);
                // With no sendable row no request is made, and no grid row is added.
                if (parti.Count == 0)
                {
                    LogYaz("");
                    LogYaz("[SONUÇ] Ürün GÖNDERİLEMEDİ — gönderilebilir katalog kararı yok (nedenler yukarıda).");
                    return;
                }

                LogYaz(parti.Count + " satır (ürün/varyant) Amazon'a gönderiliyor — yanıt anında gelir...");
                var sonuc = await AmazonGonderimYardimcisi.PartiGonderAsync(
                    new List<AmazonGonderimYardimcisi.MagazaBaglami> { secili }, _tedarikci, parti, logVeTopla, _kapatmaIptali.Token, true);

                LogYaz("");
                // Result tuple as logged: Item1 sent, Item5 how many of those were new listings,
                // Item2 already sent, Item3 removed by filters, Item4 errors.
                LogYaz("[SONUÇ] gönderilen=" + sonuc.Item1 + " (bunun yeni kart=" + sonuc.Item5 + ") | zaten gönderilmiş(fark)=" + sonuc.Item2 + " | filtre eledi=" + sonuc.Item3 + " | hata=" + sonuc.Item4);

                // Status priority: anything sent wins, then errors, then "already sent", otherwise
                // everything was eliminated. Example: 0 sent, 1 error and 2 already sent gives
                // HATA.
                string durum = sonuc.Item1 > 0 ? "GÖNDERİLDİ"
                    : sonuc.Item4 > 0 ? "HATA"
                    : sonuc.Item2 > 0 ? "ZATEN GÖNDERİLMİŞ"
                    : "ELENDİ";
                string ozet;
                lock (nedenler)
                {
                    // The collected reason lines become the response text. Without any, the counts
                    // are listed instead.
                    ozet = nedenler.Count > 0
                        ? string.Join("  |  ", nedenler)
                        : "gönderilen " + sonuc.Item1 + ", yeni kart " + sonuc.Item5 + ", fark " + sonuc.Item2 + ", filtre " + sonuc.Item3 + ", hata " + sonuc.Item4;
                }
                GecmisSatiriEkle(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "KATALOG", _urunKodu, durum, ozet, true);
            }
        }

        /// <summary>
        /// Builds the Amazon rows from three sources: the newest product row (brand, barcode,
        /// price, stock), all variant rows keyed by barcode, and the catalogue decisions for the
        /// product and its variants. Keys without a sendable decision, or without matching variant
        /// data, are logged as reasons and skipped.
        /// </summary>
        private async Task<List<AmazonGonderimYardimcisi.GonderilecekUrun>> AmazonPartisiniKurAsync(Action<string> log)
        {
            var parti = new List<AmazonGonderimYardimcisi.GonderilecekUrun>();
            string marka = "";
            string anaBarkod = "";
            decimal anaFiyat = 0m;
            int anaStok = 0;
            var varyantlar = new Dictionary<string, Tuple<string, decimal, int>>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SQLiteConnection(OpencartConnStr))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT marka, barkod, fiyat, stok FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY rowid DESC LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", _tedarikci);
                    cmd.Parameters.AddWithValue("@u", _urunKodu);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            marka = rdr["marka"] == DBNull.Value ? "" : rdr["marka"].ToString();
                            anaBarkod = rdr["barkod"] == DBNull.Value ? "" : rdr["barkod"].ToString();
                            // Prices are parsed with the invariant culture, so a dot is the
                            // decimal separator. A null or unparsable value leaves 0.
                            decimal.TryParse(rdr["fiyat"] == DBNull.Value ? "0" : rdr["fiyat"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out anaFiyat);
                            int.TryParse(rdr["stok"] == DBNull.Value ? "0" : rdr["stok"].ToString(), out anaStok);
                        }
                    }
                }

                using (var cmd = new SQLiteCommand(@"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2, varyant_fiyat, varyant_stok
FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", _tedarikci);
                    cmd.Parameters.AddWithValue("@u", _urunKodu);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string barkod = rdr["varyant_barkod"] == DBNull.Value ? "" : rdr["varyant_barkod"].ToString().Trim();
                            // Variants without a barcode cannot match a decision key and are
                            // skipped.
                            if (string.IsNullOrWhiteSpace(barkod)) continue;

                            // Name suffix from the non-empty variant values, each with a leading
                            // space. Example: "Red" and "XL" give " Red XL", which is later
                            // appended to the product name.
                            string ek = "";
                            string deger1 = rdr["varyant_degeri_1"] == DBNull.Value ? "" : rdr["varyant_degeri_1"].ToString().Trim();
                            string deger2 = rdr["varyant_degeri_2"] == DBNull.Value ? "" : rdr["varyant_degeri_2"].ToString().Trim();
                            if (deger1.Length > 0) ek += " " + deger1;
                            if (deger2.Length > 0) ek += " " + deger2;

                            decimal fiyat = 0m;
                            int stok = 0;
                            decimal.TryParse(rdr["varyant_fiyat"] == DBNull.Value ? "0" : rdr["varyant_fiyat"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out fiyat);
                            int.TryParse(rdr["varyant_stok"] == DBNull.Value ? "0" : rdr["varyant_stok"].ToString(), out stok);
                            // A later row with the same barcode, compared case-insensitively,
                            // overwrites an earlier one.
                            varyantlar[barkod] = Tuple.Create(ek, fiyat, stok);
                        }
                    }
                }
            }

            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, asin, product_type, durum FROM katalog_eslesme
WHERE tedarikci=@t AND (urun_kodu=@u OR urun_kodu LIKE @u || '|%')
ORDER BY urun_kodu;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", _tedarikci);
                    cmd.Parameters.AddWithValue("@u", _urunKodu);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string anahtar = rdr["urun_kodu"] == DBNull.Value ? "" : rdr["urun_kodu"].ToString();
                            string asin = rdr["asin"] == DBNull.Value ? "" : rdr["asin"].ToString();
                            string tip = rdr["product_type"] == DBNull.Value ? "" : rdr["product_type"].ToString();
                            string durum = rdr["durum"] == DBNull.Value ? "" : rdr["durum"].ToString();
                            bool eslesti = durum == "eslesti" && !string.IsNullOrWhiteSpace(asin);
                            bool yeniKart = durum == "bulunamadi" && !string.IsNullOrWhiteSpace(tip);
                            if (!eslesti && !yeniKart)
                            {
                                log("[NEDEN] " + anahtar + " gönderilemez: karar '" + (string.IsNullOrWhiteSpace(durum) ? "yok" : durum) + "' — Amazon Ürün Bazlı Eşleştirme ekranından karar verdirin.");
                                continue;
                            }

                            // A key longer than the product code is a variant key "code|barcode".
                            // Example: code ABC with key "ABC|V1" gives variant barcode V1, whose
                            // name suffix, price and stock come from urun_varyantlari.
                            bool varyantMi = anahtar.Length > _urunKodu.Length;
                            string ad = _urunAdi;
                            string barkod, orijinalKod;
                            decimal fiyat;
                            int stok;
                            if (varyantMi)
                            {
                                string varyantBarkod = anahtar.Substring(_urunKodu.Length + 1);
                                Tuple<string, decimal, int> varyant;
                                if (!varyantlar.TryGetValue(varyantBarkod, out varyant))
                                {
                                    log("[NEDEN] " + anahtar + " gönderilemez: varyant verisi urun_varyantlari'nda bulunamadı (" + varyantBarkod + ").");
                                    continue;
                                }
                                ad = _urunAdi + varyant.Item1;
                                barkod = varyantBarkod;
                                orijinalKod = varyantBarkod;
                                fiyat = varyant.Item2;
                                stok = varyant.Item3;
                            }
                            else
                            {
                                // The main product uses its stored barcode, or the product code
                                // when no barcode is stored.
                                barkod = string.IsNullOrWhiteSpace(anaBarkod) ? _urunKodu : anaBarkod;
                                orijinalKod = _urunKodu;
                                fiyat = anaFiyat;
                                stok = anaStok;
                            }

                            // The ASIN is set only for matched keys. Unmatched keys are marked as
                            // new listings carrying their suggested product type.
                            parti.Add(new AmazonGonderimYardimcisi.GonderilecekUrun
                            {
                                Anahtar = anahtar,
                                OrijinalKod = orijinalKod,
                                VaryantMi = varyantMi,
                                Ad = ad,
                                Marka = marka,
                                KategoriYolu = _kategoriYolu,
                                Asin = eslesti ? asin : null,
                                ProductType = tip,
                                BazFiyat = fiyat,
                                Stok = stok,
                                YeniKart = !eslesti,
                                TipOnerisi = !eslesti ? tip : null,
                                Barkod = barkod
                            });
                        }
                    }
                }
            }
            return parti;
        }

        /// <summary>
        /// Sends through the lazily created Trendyol product-based engine, which reports back
        /// within the call. Nothing prepared means the product was not found or had no sendable
        /// row. After a send the grid is reloaded from stored history, and the newest stored
        /// results are echoed into the log, as many as were prepared.
        /// </summary>
        private async Task TrendyolUrunBazliGonderAsync(MagazaSatiri magaza)
        {
            if (_motor == null)
            {
                LogYaz("Ürün bazlı motor hazırlanıyor...");
                _motor = new Trendyol_urun_bazli_eslestirmecs();
                _motor.TekUrunLogYayini += MotorLogSatiri;
            }

            Trendyol_urun_bazli_eslestirmecs.TekUrunGonderimSonucu sonuc = await Task.Run(() =>
                _motor.TekUrunuGonderAsync(magaza.Adi, magaza.Id, magaza.K1, magaza.K2, _tedarikci, _urunKodu));

            if (!sonuc.UrunBulundu || sonuc.HazirlananSatir == 0)
            {
                LogYaz("");
                LogYaz("[SONUÇ] Ürün GÖNDERİLEMEDİ.");
                if (!string.IsNullOrWhiteSpace(sonuc.HazirlanamamaNedeni))
                    LogYaz("[NEDEN] " + sonuc.HazirlanamamaNedeni);
                return;
            }

            LogYaz("");
            LogYaz("[SONUÇ] " + sonuc.HazirlananSatir + " satır (ürün+varyant) gönderildi; Trendyol yanıtı yukarıdaki günlükte ve aşağıdaki listede.");
            // The keep flag is not set yet, so this reload really refreshes the grid. The
            // diagnosis after the send then keeps this content.
            await GecmisiYukleAsync(magaza);

            // Echoing is best-effort: any database error is swallowed, because the send itself has
            // already been reported above.
            try
            {
                string dbYolu = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
                using (var conn = new SQLiteConnection("Data Source=" + dbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(@"
SELECT barkod, status, failure_reasons FROM trendyol_magaza_gonderim_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id DESC LIMIT @n;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza.Id);
                        cmd.Parameters.AddWithValue("@t", _tedarikci);
                        cmd.Parameters.AddWithValue("@u", _urunKodu);
                        // LIMIT equals the number of prepared rows, at least 1. Example: 3
                        // prepared rows list the 3 newest stored results for this store and
                        // product.
                        cmd.Parameters.AddWithValue("@n", Math.Max(1, sonuc.HazirlananSatir));
                        using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                string barkod = rdr["barkod"] == DBNull.Value ? "" : rdr["barkod"].ToString();
                                string durum = rdr["status"] == DBNull.Value ? "" : rdr["status"].ToString();
                                string neden = rdr["failure_reasons"] == DBNull.Value ? "" : PazaryeriHataMetni.Sadelestir(rdr["failure_reasons"].ToString());
                                LogYaz("  • " + barkod + " → " + durum + (string.IsNullOrWhiteSpace(neden) ? "" : "  |  " + neden));
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends through the main window's category-based Trendyol method, which fills batchIdler.
        /// Ids starting with "ok-" are not queried. Each remaining distinct batch is polled one
        /// after another in one background task.
        /// </summary>
        private async Task TrendyolKategoriBazliGonderAsync(Ana_form anaForm, MagazaSatiri magaza)
        {
            var batchIdler = new List<string>();
            await Task.Run(() => anaForm.TekUrunKategoriBazliTrendyolaGonderAsync(magaza.Adi, magaza.Id, _tedarikci, magaza.K1, magaza.K2, _urunKodu, batchIdler, rtbLog));

            List<string> gercekIdler = batchIdler
                .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("ok-", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
            if (gercekIdler.Count == 0)
            {
                LogYaz("");
                LogYaz("[SONUÇ] Trendyol'a hiçbir parti GÖNDERİLMEDİ — nedeni yukarıdaki [NEDEN][TY] satırlarında.");
                return;
            }

            LogYaz("");
            LogYaz("[YANIT BEKLENİYOR] " + gercekIdler.Count + " batch Trendyol'a iletildi; sonuçlar ARKA PLANDA sorgulanacak — kartı kullanmaya devam edebilirsiniz.");
            CancellationToken iptal = AktifYoklamaTok;
            Task.Run(async () =>
            {
                try
                {
                    foreach (string batchId in gercekIdler)
                        await TrendyolBatchSonucunuYoklaAsync(magaza, batchId, iptal);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    LogYaz("[BATCH] Yoklama beklenmedik hatayla durdu: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Queries one Trendyol batch with Basic authentication until it lists items and its status
        /// is neither IN_PROGRESS nor PROCESSING. The first query is immediate; later ones wait 5,
        /// 10, 20, 40, 60, 120 and then 300 seconds indefinitely. Non-2xx responses and network
        /// errors are logged and retried; only cancellation ends it early.
        /// </summary>
        private async Task TrendyolBatchSonucunuYoklaAsync(MagazaSatiri magaza, string batchId, CancellationToken iptal)
        {
            string url = "https://apigw.trendyol.com/integration/product/sellers/" + Uri.EscapeDataString(magaza.Id)
                + "/products/batch-requests/" + Uri.EscapeDataString(batchId);
            int[] merdiven = { 5, 10, 20, 40, 60, 120, 300 };
            int adim = 0;

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(60);
                // The credential is K1:K2 encoded as ASCII and then Base64, as Basic
                // authentication expects.
                string kimlik = Convert.ToBase64String(Encoding.ASCII.GetBytes(magaza.K1 + ":" + magaza.K2));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", kimlik);

                while (true)
                {
                    iptal.ThrowIfCancellationRequested();
                    string govde = null;
                    int http = 0;
                    string agHata = null;
                    try
                    {
                        using (HttpResponseMessage yanit = await client.GetAsync(url, iptal))
                        {
                            http = (int)yanit.StatusCode;
                            govde = await yanit.Content.ReadAsStringAsync();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        agHata = ex.Message;
                    }

                    if (agHata == null && http >= 200 && http < 300)
                    {
                        LogYaz("[HAM YANIT] batch sorgusu (sorgulanan id: " + batchId + "):");
                        LogYaz(govde);
                        LogYaz("[HAM-SON]");

                        JObject json = null;
                        // An unparsable body leaves json null, which counts as not finished and is
                        // retried.
                        try { json = JObject.Parse(govde); } catch { }
                        string durum = json?["status"]?.ToString() ?? "";
                        JArray kalemler = json?["items"] as JArray;

                        bool bitti = json != null && kalemler != null && kalemler.Count > 0
                            && !string.Equals(durum, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(durum, "PROCESSING", StringComparison.OrdinalIgnoreCase);
                        if (bitti)
                        {
                            LogYaz("[BATCH SONUÇ] " + batchId + " → " + durum + " (" + kalemler.Count + " satır)");
                            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            foreach (JToken kalem in kalemler)
                            {
                                string barkod = kalem["requestItem"]?["barcode"]?.ToString() ?? kalem["barcode"]?.ToString() ?? "?";
                                string kalemDurum = kalem["status"]?.ToString() ?? "?";
                                string nedenler = "";
                                JArray hatalar = kalem["failureReasons"] as JArray;
                                if (hatalar != null && hatalar.Count > 0)
                                    nedenler = string.Join(" | ", hatalar.Select(x => x.ToString()));

                                // A successful item with failure reasons is shown as "OLUŞTU
                                // (uyarı var)", which the grid paints orange through its warning
                                // group. A successful item without reasons is plain "OLUŞTU".
                                // Other items keep Trendyol's own status.
                                bool basarili = kalemDurum.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0;
                                string listeDurum = basarili ? (nedenler.Length > 0 ? "OLUŞTU (uyarı var)" : "OLUŞTU") : kalemDurum;
                                string listeSebep = basarili && nedenler.Length > 0 ? "Ürün oluştu. Uyarı: " + nedenler : nedenler;
                                LogYaz("  • " + barkod + " → " + (basarili && nedenler.Length > 0
                                    ? "Ürün OLUŞTU, Trendyol uyarısı: " + nedenler
                                    : kalemDurum + (nedenler.Length > 0 ? "  |  " + nedenler : "")));
                                GecmisSatiriEkle(zaman, "KATEGORİ", barkod, listeDurum, listeSebep, true);
                            }
                            return;
                        }

                        LogYaz("[BATCH] " + batchId + " Trendyol'a İLETİLDİ, pazaryerinden sonuç henüz gelmedi (" + (string.IsNullOrWhiteSpace(durum) ? "rapor oluşmadı" : durum) + ").");
                    }
                    else if (agHata == null)
                    {
                        LogYaz("[BATCH] durum ucu HTTP " + http + " döndü — pazaryerinden sağlıklı yanıt alınamadı.");
                    }
                    else
                    {
                        LogYaz("[BATCH] durum ucuna ulaşılamadı: " + Kisalt(agHata, 200));
                    }

                    // The index is capped at the last ladder entry. Example: from the seventh wait
                    // on, every wait is 300 seconds.
                    int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                    adim++;
                    LogYaz("[BATCH] Yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra tekrar sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                    await Task.Delay(bekle * 1000, iptal);
                }
            }
        }

        /// <summary>
        /// Polls one Hepsiburada tracking id until the report lists items and none is still
        /// processing, then writes each item to the log and the grid. Authentication is Basic with
        /// store id and K1, encoded as UTF-8. The wait ladder matches the Trendyol poll. Non-2xx
        /// responses, network errors and unreadable bodies are retried.
        /// </summary>
        private async Task HepsiburadaDurumSorgulaAsync(MagazaSatiri magaza, string trackingId, CancellationToken iptal)
        {
            string url = "https://mpop.hepsiburada.com/product/api/products/status/" + Uri.EscapeDataString(trackingId);
            int[] merdiven = { 5, 10, 20, 40, 60, 120, 300 };
            int adim = 0;
            LogYaz("");
            LogYaz("[HB DURUM] TrackingId " + trackingId + " sorgulanıyor...");

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(60);
                string kimlik = Convert.ToBase64String(Encoding.UTF8.GetBytes(magaza.Id + ":" + magaza.K1));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", kimlik);
                client.DefaultRequestHeaders.Add("User-Agent", "YOUR_HEPSIBURADA_USER_AGENT");

                // An item's status is the first present of importStatus, productStatus and status;
                // with none of them it is an empty string.
                Func<JToken, string> durumOku = it =>
                    it.SelectToken("importStatus")?.ToString()
                    ?? it.SelectToken("productStatus")?.ToString()
                    ?? it.SelectToken("status")?.ToString()
                    ?? "";

                while (true)
                {
                    iptal.ThrowIfCancellationRequested();
                    string govde = null;
                    int http = 0;
                    string agHata = null;
                    try
                    {
                        using (HttpResponseMessage yanit = await client.GetAsync(url, iptal))
                        {
                            http = (int)yanit.StatusCode;
                            govde = await yanit.Content.ReadAsStringAsync();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        agHata = ex.Message;
                    }

                    if (agHata == null && http >= 200 && http < 300)
                    {
                        LogYaz("[HAM YANIT] durum sorgusu (sorgulanan id: " + trackingId + "):");
                        LogYaz(govde);
                        LogYaz("[HAM-SON]");

                        JToken json = null;
                        try { json = JToken.Parse(govde); } catch { }

                        JArray kalemler = null;
                        if (json != null)
                        {
                            // Items are the first non-empty array at data.items, items or data.
                            foreach (string yol in new[] { "data.items", "items", "data" })
                            {
                                kalemler = json.SelectToken(yol) as JArray;
                                if (kalemler != null && kalemler.Count > 0) break;
                                kalemler = null;
                            }
                        }

                        bool isleniyor = false;
                        if (kalemler != null)
                        {
                            foreach (JToken kalem in kalemler)
                            {
                                string d = durumOku(kalem);
                                // Any item whose status contains PROCESS, WAIT or QUEUE keeps the
                                // whole report pending.
                                if (d.IndexOf("PROCESS", StringComparison.OrdinalIgnoreCase) >= 0
                                    || d.IndexOf("WAIT", StringComparison.OrdinalIgnoreCase) >= 0
                                    || d.IndexOf("QUEUE", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    isleniyor = true;
                                    break;
                                }
                            }
                        }

                        if (kalemler != null && !isleniyor)
                        {
                            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            bool satirYazildi = false;
                            foreach (JToken kalem in kalemler)
                            {
                                string kod = kalem.SelectToken("merchantSku")?.ToString()
                                    ?? kalem.SelectToken("hbSku")?.ToString()
                                    ?? kalem.SelectToken("barcode")?.ToString()
                                    ?? "?";
                                string durum = durumOku(kalem);
                                // An empty status becomes BELİRSİZ, so the grid never shows a
                                // blank status.
                                if (string.IsNullOrWhiteSpace(durum)) durum = "BELİRSİZ";

                                var nedenler = new List<string>();
                                // Reasons come from three error arrays, plus
                                // rejectReasonsMessages, which may be an array or a single value.
                                foreach (string alan in new[] { "validationResults", "importMessages", "errors" })
                                {
                                    JArray dizi = kalem.SelectToken(alan) as JArray;
                                    if (dizi != null)
                                        foreach (JToken hata in dizi) nedenler.Add(HataMetniOku(hata));
                                }
                                JToken redler = kalem.SelectToken("rejectReasonsMessages");
                                if (redler != null && redler.Type != JTokenType.Null)
                                {
                                    JArray redDizi = redler as JArray;
                                    if (redDizi != null)
                                        foreach (JToken red in redDizi) nedenler.Add(red.ToString());
                                    else
                                        nedenler.Add(redler.ToString());
                                }

                                string neden = string.Join(" | ", nedenler.Where(x => !string.IsNullOrWhiteSpace(x)));
                                LogYaz("  • " + kod + " → " + durum + (neden.Length > 0 ? "  |  " + Kisalt(neden, 600) : ""));
                                GecmisSatiriEkle(zaman, "KATEGORİ", kod, durum, neden, true);
                                satirYazildi = true;
                            }
                            if (!satirYazildi)
                                LogYaz("[HB DURUM] Rapor satırı çözülemedi; ham yanıt yukarıda ([HAM YANIT] bloğu).");
                            return;
                        }

                        LogYaz("[HB DURUM] " + trackingId + " Hepsiburada'ya İLETİLDİ, rapor henüz hazır değil" + (isleniyor ? " (PROCESSING)" : "") + ".");
                    }
                    else if (agHata == null)
                    {
                        LogYaz("[HB DURUM] durum ucu HTTP " + http + " döndü — pazaryerinden sağlıklı yanıt alınamadı.");
                    }
                    else
                    {
                        LogYaz("[HB DURUM] durum ucuna ulaşılamadı: " + Kisalt(agHata, 200));
                    }

                    int bekle = merdiven[Math.Min(adim, merdiven.Length - 1)];
                    adim++;
                    LogYaz("[HB DURUM] Yanıt BEKLENİYOR — " + SureMetni(bekle) + " sonra tekrar sorgulanacak (form kapanana ya da yeni gönderim başlayana kadar sürer).");
                    await Task.Delay(bekle * 1000, iptal);
                }
            }
        }

        /// <summary>
        /// Below a minute it shows seconds, otherwise whole minutes by integer division. Example:
        /// 30 gives "30 sn", 120 gives "2 dk" and 300 gives "5 dk".
        /// </summary>
        private static string SureMetni(int saniye)
        {
            if (saniye < 60) return saniye + " sn";
            return (saniye / 60) + " dk";
        }

        /// <summary>
        /// Cancels and disposes the previous run's source, which stops its polls. It then creates a
        /// new source linked to the closing token, so closing the form cancels it too. Polls must
        /// capture the token, directly or through AktifYoklamaTok, when they start.
        /// </summary>
        private CancellationToken YeniYoklamaBaslat()
        {
            try { if (_yoklamaIptali != null) _yoklamaIptali.Cancel(); } catch { }
            try { if (_yoklamaIptali != null) _yoklamaIptali.Dispose(); } catch { }
            _yoklamaIptali = CancellationTokenSource.CreateLinkedTokenSource(_kapatmaIptali.Token);
            return _yoklamaIptali.Token;
        }

        /// <summary>
        /// Folds finished raw blocks out of the log into the raw stores. It runs only on the UI
        /// thread and never nested.
        /// </summary>
        private void HamBloklariSupur()
        {
            if (rtbLog == null || rtbLog.IsDisposed) return;
            if (_hamSupuruyor) return;
            if (rtbLog.InvokeRequired) return;

            _hamSupuruyor = true;
            try
            {
                HamBloklariSupurIc();
            }
            finally
            {
                _hamSupuruyor = false;
            }
        }

        /// <summary>
        /// Scans the log line by line for a line starting with [HAM İSTEK] or [HAM YANIT] followed
        /// later by a [HAM-SON] line. The block, from its start line to just before the end marker,
        /// is stored. The whole range through the end marker is then replaced by one summary line
        /// with the block's number. Because the text changed, the scan restarts.
        /// </summary>
        private void HamBloklariSupurIc()
        {
            bool degisti = true;
            int tur = 0;
            // At most 40 passes per call. Example: a log with three complete blocks takes four
            // passes, three replacements and one pass that finds nothing.
            while (degisti && tur++ < 40)
            {
                degisti = false;
                string metin = rtbLog.Text;
                int satirBasi = 0;
                int blokBasi = -1;
                string blokEtiketi = null;
                while (satirBasi <= metin.Length)
                {
                    // Math.Min keeps the start index valid on the last iteration, where satirBasi
                    // can equal the text length.
                    int satirSonu = metin.IndexOf('\n', Math.Min(satirBasi, metin.Length));
                    int bitis = satirSonu < 0 ? metin.Length : satirSonu;
                    string satir = metin.Substring(satirBasi, bitis - satirBasi).Trim();

                    // Only the first opening marker counts. A second opening marker before the end
                    // marker is treated as ordinary content of the open block.
                    if (blokBasi < 0)
                    {
                        if (satir.StartsWith("[HAM İSTEK]", StringComparison.Ordinal))
                        {
                            blokBasi = satirBasi;
                            blokEtiketi = "[HAM İSTEK]";
                        }
                        else if (satir.StartsWith("[HAM YANIT]", StringComparison.Ordinal))
                        {
                            blokBasi = satirBasi;
                            blokEtiketi = "[HAM YANIT]";
                        }
                    }
                    else if (satir == "[HAM-SON]")
                    {
                        bool istekMi = blokEtiketi == "[HAM İSTEK]";
                        List<string> depo = istekMi ? _hamIstekDeposu : _hamYanitDeposu;
                        // Trailing line breaks and spaces are trimmed from the stored block.
                        depo.Add(metin.Substring(blokBasi, satirBasi - blokBasi).TrimEnd('\r', '\n', ' '));
                        string ozet = istekMi
                            ? "· giden ham veri kaydedildi (#" + depo.Count + ") — \"Giden Ham Veri\" düğmesinden görüntülenir"
                            : "· gelen ham yanıt kaydedildi (#" + depo.Count + ") — \"Gelen Ham Yanıt\" düğmesinden görüntülenir";
                        // The selection ends at the end of the [HAM-SON] line but excludes its
                        // line break. The summary takes the place of the whole block, and the
                        // following lines stay on their own lines.
                        rtbLog.Select(blokBasi, bitis - blokBasi);
                        rtbLog.SelectedText = ozet;
                        rtbLog.SelectionStart = rtbLog.TextLength;
                        rtbLog.SelectionLength = 0;
                        degisti = true;
                        break;
                    }

                    // Without another line break the scan ends. A block that is open but has no
                    // end marker stays in the log for a later sweep.
                    if (satirSonu < 0) break;
                    satirBasi = satirSonu + 1;
                }
            }
        }

        /// <summary>
        /// Fallback for the viewer when a store is empty: extracts blocks for the given tag that
        /// are still in the log. The start line is trimmed, inner lines are kept verbatim, and a
        /// block still open at the end of the log is returned too.
        /// </summary>
        private List<string> HamBloklariAyikla(string etiket)
        {
            var bloklar = new List<string>();
            var sb = new StringBuilder();
            bool icinde = false;
            foreach (string ham in rtbLog.Lines)
            {
                string satir = ham ?? "";
                if (!icinde)
                {
                    if (satir.TrimStart().StartsWith(etiket, StringComparison.Ordinal))
                    {
                        icinde = true;
                        sb.Clear();
                        sb.AppendLine(satir.Trim());
                    }
                }
                else if (satir.Trim() == "[HAM-SON]")
                {
                    icinde = false;
                    bloklar.Add(sb.ToString().TrimEnd());
                }
                else
                {
                    sb.AppendLine(satir);
                }
            }
            if (icinde) bloklar.Add(sb.ToString().TrimEnd());
            return bloklar;
        }

        /// <summary>
        /// Sweeps first, so any completed block still in the log reaches the store. Then it works
        /// on a copy of the store, falls back to blocks still in the log, and shows them in a modal
        /// read-only window. A message box appears instead when nothing is found.
        /// </summary>
        private void HamGoster(string etiket, string baslik)
        {
            HamBloklariSupur();
            var bloklar = new List<string>(etiket == "[HAM İSTEK]" ? _hamIstekDeposu : _hamYanitDeposu);
            if (bloklar.Count == 0) bloklar = HamBloklariAyikla(etiket);
            if (bloklar.Count == 0)
            {
                MessageBox.Show(this,
                    "Bu gönderimde " + baslik.ToLowerInvariant() + " bulunamadı.\n\nÜrün, istek atılmadan elenmiş olabilir (teşhis/[FİLTRE]/[NEDEN] satırlarına bakın) ya da henüz gönderim yapılmadı.",
                    "Ürün Gönderim Kartı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Blocks are separated by a 78-character rule line, under a header with product,
            // supplier and capture time.
            string ayirac = Environment.NewLine + new string('─', 78) + Environment.NewLine;
            string icerik = "Ürün: " + _urunKodu + "   |   Tedarikçi: " + _tedarikci + "   |   Alınma: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + ayirac + string.Join(ayirac, bloklar);

            var pencere = new Form
            {
                Text = baslik + " — " + _urunKodu,
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(860, 620),
                MinimumSize = new Size(560, 360),
                ShowIcon = false
            };
            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), Text = icerik
            };
            var pnlAlt = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
            var btnKopyala = new Button { Text = "Panoya Kopyala", Width = 150, Dock = DockStyle.Right };
            var btnKapat = new Button { Text = "Kapat", Width = 90, Dock = DockStyle.Right };
            btnKopyala.Click += delegate
            {
                try
                {
                    // Setting the clipboard can fail when another program holds it open; the error
                    // is shown instead of thrown.
                    Clipboard.SetText(icerik);
                    btnKopyala.Text = "Kopyalandı ✓";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(pencere, "Panoya kopyalanamadı: " + ex.Message);
                }
            };
            btnKapat.Click += delegate { pencere.Close(); };
            pnlAlt.Controls.Add(btnKapat);
            pnlAlt.Controls.Add(btnKopyala);
            pencere.Controls.Add(txt);
            pencere.Controls.Add(pnlAlt);
            txt.SelectionStart = 0;
            txt.SelectionLength = 0;
            pencere.ShowDialog(this);
        }

        /// <summary>
        /// Handler for both engines' log events. It passes each line through LogYaz, which takes
        /// care of the thread switch.
        /// </summary>
        private void MotorLogSatiri(string satir)
        {
            LogYaz(satir);
        }

        /// <summary>
        /// Keeps CR, LF and tab. Drops every other character below space, DEL and the U+FFFD
        /// replacement character, so such characters never reach the log box. Null becomes an empty
        /// string.
        /// </summary>
        private static string KontrolKarakterleriniTemizle(string metin)
        {
            if (string.IsNullOrEmpty(metin)) return metin ?? "";

            var sb = new StringBuilder(metin.Length);
            foreach (char c in metin)
            {
                if (c == '\r' || c == '\n' || c == '\t')
                    sb.Append(c);
                else if (c >= ' ' && c != '\u007F' && c != '\uFFFD')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends one line to the live log from any thread. Off the UI thread it posts the append
        /// with BeginInvoke and returns without waiting. Each append scrolls to the end and raises
        /// TextChanged, which triggers the raw-block sweep. Exceptions, for example from posting to
        /// a handle being destroyed, are swallowed.
        /// </summary>
        private void LogYaz(string satir)
        {
            satir = KontrolKarakterleriniTemizle(satir);
            if (this.IsDisposed) return;

            Action yaz = () =>
            {
                // Checked again inside the delegate, because the form may close between posting
                // and running.
                if (this.IsDisposed) return;
                rtbLog.AppendText(satir + Environment.NewLine);
                rtbLog.SelectionStart = rtbLog.TextLength;
                rtbLog.ScrollToCaret();
            };
            try
            {
                if (rtbLog.InvokeRequired) rtbLog.BeginInvoke(yaz);
                else yaz();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flattens line breaks to spaces, then cuts to max characters plus "...". Example: a
        /// 250-character text with max 220 becomes 223 characters. Null or empty returns an empty
        /// string.
        /// </summary>
        private static string Kisalt(string metin, int max)
        {
            if (string.IsNullOrEmpty(metin)) return "";
            metin = metin.Replace("\r", " ").Replace("\n", " ");
            return metin.Length > max ? metin.Substring(0, max) + "..." : metin;
        }

        /// <summary>
        /// Creates the three stock/price buttons disabled. The flags passed to
        /// StokFiyatGuncelleAsync select stock only, price only, or both.
        /// </summary>
        private void StokFiyatDugmeleriniEkle(Panel pnlDugme)
        {
            btnStok = new Button { Text = "Stok Güncelle", Width = 104, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, Enabled = false };
            btnFiyat = new Button { Text = "Fiyat Güncelle", Width = 104, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, Enabled = false };
            btnStokFiyat = new Button { Text = "Stok + Fiyat Güncelle", Width = 140, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, Enabled = false };
            btnStok.Click += async delegate { await StokFiyatGuncelleAsync(true, false); };
            btnFiyat.Click += async delegate { await StokFiyatGuncelleAsync(false, true); };
            btnStokFiyat.Click += async delegate { await StokFiyatGuncelleAsync(true, true); };
            pnlDugme.Controls.Add(btnStok);
            pnlDugme.Controls.Add(btnFiyat);
            pnlDugme.Controls.Add(btnStokFiyat);
        }

        /// <summary>
        /// Enables the stock/price buttons only for a sendable platform with a selected store, a
        /// found product and no running operation. It returns at once if the buttons do not exist
        /// or the form is disposed.
        /// </summary>
        private void StokFiyatDugmeleriniAyarla()
        {
            if (btnStok == null || this.IsDisposed) return;

            PlatformTanim p = SeciliPlatform;
            bool etkin = p != null && p.GonderimDestekli && cmbMagaza.SelectedItem is MagazaSatiri
                && !string.IsNullOrWhiteSpace(_urunAdi) && !_gonderimSuruyor;
            btnStok.Enabled = etkin;
            btnFiyat.Enabled = etkin;
            btnStokFiyat.Enabled = etkin;
        }

        /// <summary>
        /// Updates stock, price or both for this product on the selected store, with the same
        /// locking, log reset and polling scope as a send. Trendyol and Hepsiburada run through
        /// main-window methods and need that window; other platforms use a handler from
        /// TekUrunStokFiyatIsleyici. StokFiyatSonucunuYaz writes the result. Afterwards controls
        /// are unlocked, the path label is restored, and the diagnosis reruns with the keep flag.
        /// </summary>
        private async Task StokFiyatGuncelleAsync(bool stok, bool fiyat)
        {
            PlatformTanim p = SeciliPlatform;
            MagazaSatiri magaza = cmbMagaza.SelectedItem as MagazaSatiri;
            if (p == null || !p.GonderimDestekli || magaza == null || _gonderimSuruyor) return;

            Ana_form anaForm = Application.OpenForms.OfType<Ana_form>().FirstOrDefault();
            if (anaForm == null && (p.Ad == "Trendyol" || p.Ad == "Hepsiburada"))
            {
                LogYaz("[HATA] Ana pencere bulunamadı; güncelleme yapılamıyor.");
                return;
            }

            // Label for the log header and the grid's path column: "STOK+FİYAT", "STOK" or
            // "FİYAT".
            string yol = stok && fiyat ? "STOK+FİYAT" : stok ? "STOK" : "FİYAT";
            _gonderimSuruyor = true;
            CancellationToken ct = YeniYoklamaBaslat();
            btnGonder.Enabled = false;
            cmbMagaza.Enabled = false;
            cmbPlatform.Enabled = false;
            btnMagazaYenile.Enabled = false;
            rbUrunBazli.Enabled = false;
            rbKategoriBazli.Enabled = false;
            StokFiyatDugmeleriniAyarla();
            rtbLog.Clear();
            _hamIstekDeposu.Clear();
            _hamYanitDeposu.Clear();
            string eskiYol = lblYol.Text;

            LogYaz(yol + " güncellemesi başladı: " + _urunKodu + " → " + p.Ad + " / " + magaza.Adi + " (ID=" + magaza.Id + ")");
            LogYaz("Değerler otomatik stok/fiyat güncellemesiyle aynı kurallarla hesaplanır, " + p.Ad + "'daki güncel değerle karşılaştırılır; yalnız farklı olanlar gönderilir.");

            // Progress created here on the UI thread posts each message back to that thread, so
            // the workers can report into the path label. The original text is restored in
            // finally.
            var ilerleme = new Progress<string>(m =>
            {
                if (!IsDisposed) lblYol.Text = m;
            });
            Ana_form.SfSonuc sonuc = null;
            try
            {
                try
                {
                    switch (p.Ad)
                    {
                        case "Trendyol":
                            sonuc = await Task.Run(() => anaForm.TekUrunTrendyolStokFiyatAsync(magaza.Adi, magaza.Id, magaza.K1, magaza.K2, _tedarikci, _urunKodu, stok, fiyat, rtbLog, ilerleme, ct));
                            break;
                        case "Hepsiburada":
                            sonuc = await Task.Run(() => anaForm.TekUrunHepsiburadaStokFiyatAsync(magaza.Adi, magaza.Id, magaza.K1, _tedarikci, _urunKodu, stok, fiyat, rtbLog, ilerleme, ct));
                            break;
                        default:
                            // A platform without a handler logs an error and leaves sonuc null,
                            // which StokFiyatSonucunuYaz then ignores.
                            SfPlatform sp = TekUrunStokFiyatIsleyici.Olustur(p.Ad);
                            if (sp == null)
                            {
                                LogYaz("[HATA] " + p.Ad + " için stok/fiyat güncellemesi tanımlı değil.");
                                break;
                            }
                            sp.MagazaAdi = magaza.Adi;
                            sp.MagazaId = magaza.Id;
                            sp.K1 = magaza.K1;
                            sp.K2 = magaza.K2;
                            sp.Tedarikci = _tedarikci;
                            sp.UrunKodu = _urunKodu;
                            sonuc = await Task.Run(() => TekUrunStokFiyatIsleyici.CalistirAsync(sp, stok, fiyat, rtbLog, ilerleme, ct));
                            break;
                    }

                    if (!IsDisposed) StokFiyatSonucunuYaz(p.Ad, yol, sonuc);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogYaz("[HATA] Stok/fiyat güncellemesi sırasında beklenmeyen hata: " + ex.Message);
                }
            }
            finally
            {
                _gonderimSuruyor = false;
                if (!IsDisposed)
                {
                    lblYol.Text = eskiYol;
                    cmbMagaza.Enabled = true;
                    cmbPlatform.Enabled = true;
                    btnMagazaYenile.Enabled = true;
                    _gecmisiKoruTekSeferlik = true;
                    await TeshisYapAsync();
                    StokFiyatDugmeleriniAyarla();
                }
            }
        }

        /// <summary>
        /// Marketplace side of a comparison row: stock / price when the item was found, otherwise
        /// the source text, otherwise a dash.
        /// </summary>
        private static string SfPazaryeriMetni(Ana_form.SfSatir s)
        {
            if (s.PyBulundu) return Ana_form.SfAdet(s.PyStok) + " / " + Ana_form.SfTutar(s.PyFiyat);
            if (!string.IsNullOrWhiteSpace(s.PyKaynak)) return s.PyKaynak;
            return "—";
        }

        private static string SfBizdeMetni(Ana_form.SfSatir s)
        {
            return Ana_form.SfAdet(s.BizStok) + " / " + Ana_form.SfTutar(s.BizFiyat);
        }

        /// <summary>
        /// Writes the comparison as a fixed-width table in the log, adds one grid row per code, and
        /// ends with a count summary. An error in the result produces a single GÖNDERİLMEDİ row
        /// instead.
        /// </summary>
        private void StokFiyatSonucunuYaz(string platform, string yol, Ana_form.SfSonuc sonuc)
        {
            if (sonuc == null) return;

            string zaman = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!string.IsNullOrWhiteSpace(sonuc.Hata))
            {
                LogYaz("");
                LogYaz("[SONUÇ] " + sonuc.Hata);
                GecmisSatiriEkle(zaman, yol, _urunKodu, "GÖNDERİLMEDİ", sonuc.Hata, true);
                return;
            }

            LogYaz("");
            LogYaz("KARŞILAŞTIRMA — " + platform + " (stok / fiyat)");
            // Columns are left-aligned and padded to 26, 30 and 30 characters, and each cell is
            // first cut with Kisalt, so rows line up in the Consolas log.
            string bicim = "{0,-26} {1,-30} {2,-30} {3}";
            LogYaz(string.Format(bicim, "Kod", "Pazaryerinde", "Bizde (gidecek değer)", "Sonuç"));
            LogYaz(new string('-', 104));
            foreach (Ana_form.SfSatir s in sonuc.Satirlar)
            {
                // Main-product rows are marked "(ana)"; variant rows show the bare code.
                string kod = s.Kod + (s.Varyant ? "" : " (ana)");
                LogYaz(string.Format(bicim, Kisalt(kod, 26), Kisalt(SfPazaryeriMetni(s), 30), Kisalt(SfBizdeMetni(s), 30), s.Sonuc));
                if (!string.IsNullOrWhiteSpace(s.KaynakKod) && !string.Equals(s.KaynakKod, s.Kod, StringComparison.OrdinalIgnoreCase))
                    LogYaz("    • kaynak kod: " + s.KaynakKod);
                if (!string.IsNullOrWhiteSpace(s.PyDurum))
                    LogYaz("    • pazaryerindeki durum: " + s.PyDurum);
                if (!string.IsNullOrWhiteSpace(s.BizNot))
                    LogYaz("    • " + s.BizNot);
                if (!string.IsNullOrWhiteSpace(s.Mesaj))
                    LogYaz("    → " + s.Mesaj);
            }

            // Rows are inserted at the top in reverse order, so the grid ends up in the same order
            // as the log table.
            for (int i = sonuc.Satirlar.Count - 1; i >= 0; i--)
            {
                Ana_form.SfSatir s = sonuc.Satirlar[i];
                var parcalar = new List<string> { "Pazaryerinde: " + SfPazaryeriMetni(s) + "  →  Bizde: " + SfBizdeMetni(s) };
                if (!string.IsNullOrWhiteSpace(s.Mesaj)) parcalar.Add(s.Mesaj);
                if (!string.IsNullOrWhiteSpace(s.BizNot)) parcalar.Add(s.BizNot);
                if (!string.IsNullOrWhiteSpace(s.PyDurum)) parcalar.Add("durum: " + s.PyDurum);
                GecmisSatiriEkle(zaman, yol, s.Kod, s.Sonuc, string.Join("  |  ", parcalar), true);
            }

            // Counts compare exact status texts, and any other status is not counted. If every
            // count is zero the summary reads "işlenecek kod yok".
            int guncellendi = sonuc.Satirlar.Count(x => x.Sonuc == "GÜNCELLENDİ");
            int zatenGuncel = sonuc.Satirlar.Count(x => x.Sonuc == "ZATEN GÜNCEL");
            int gonderilmedi = sonuc.Satirlar.Count(x => x.Sonuc == "GÖNDERİLMEDİ");
            int reddedildi = sonuc.Satirlar.Count(x => x.Sonuc == "REDDEDİLDİ");
            int bekleniyor = sonuc.Satirlar.Count(x => x.Sonuc == "SONUÇ BEKLENİYOR");
            var ozet = new List<string>();
            if (guncellendi > 0) ozet.Add(guncellendi + " güncellendi");
            if (zatenGuncel > 0) ozet.Add(zatenGuncel + " zaten güncel");
            if (gonderilmedi > 0) ozet.Add(gonderilmedi + " gönderilmedi");
            if (reddedildi > 0) ozet.Add(reddedildi + " reddedildi");
            if (bekleniyor > 0) ozet.Add(bekleniyor + " sonuç bekleniyor");

            LogYaz("");
            LogYaz("[SONUÇ] " + (ozet.Count == 0 ? "işlenecek kod yok" : string.Join(", ", ozet)) + " — ayrıntı aşağıdaki listede.");
        }

        /// <summary>
        /// Product-based diagnosis result: whether the path can be used, the category summary of
        /// the chosen version, and ready-made (text, colour, bold) lines printed exactly as given.
        /// </summary>
        private sealed class UrunBazliBilgi
        {
            public bool Kullanilabilir;
            public string KullanilacakOzet;
            public List<Tuple<string, Color, bool>> Satirlar = new List<Tuple<string, Color, bool>>();
        }

        /// <summary>
        /// Static description of one platform in the combobox; ToString supplies the displayed
        /// name.
        /// </summary>
        private sealed class PlatformTanim
        {
            public string Ad;
            public string MagazaUrl;
            public bool PostIleCek;
            public string K1Alan;
            public string K2Alan;
            public bool UrunBazliDestekli;
            public string Notu;
            /// <summary>
            /// Defaults to true. Only Amazon turns the category-mapping lookup off.
            /// </summary>
            public bool KategoriYoluVar = true;
            /// <summary>
            /// Defaults to true for every entry in the table. A false value would show only the
            /// note and keep sending disabled.
            /// </summary>
            public bool GonderimDestekli = true;

            public override string ToString()
            {
                return Ad;
            }
        }

        /// <summary>
        /// One store from the store list: name, id, and up to two credential values whose meaning
        /// depends on the platform.
        /// </summary>
        private sealed class MagazaSatiri
        {
            public string Adi;
            public string Id;
            public string K1;
            public string K2;

            /// <summary>
            /// Combobox text. Example: "Shop (ID=42)".
            /// </summary>
            public override string ToString()
            {
                return Adi + " (ID=" + Id + ")";
            }
        }

        /// <summary>
        /// Send path read from the radios. Yok makes GonderAsync return without doing anything.
        /// </summary>
        private enum GonderimYolu
        {
            Yok = 0,
            UrunBazli = 1,
            KategoriBazli = 2
        }
    }
}
