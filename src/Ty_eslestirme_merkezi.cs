/*
 * Builds a desktop window for reviewing and hand-correcting Trendyol product mappings that are
 * kept per supplier in a local SQLite file. ListeleAsync runs VeriyiOku on a worker thread.
 * VeriyiOku merges three sources into one UrunOzet per product code: mapping versions, the latest
 * send to each store, and the latest store rejection. FiltreUygula then reduces each product to
 * one display status through Gorunum and rebinds the main grid. Selecting a row fills the detail
 * tabs and loads the editable attribute grid through DuzenlemeyiYukleAsync. Attribute definitions
 * come from a local cache or from the Trendyol API. KaydetAsync validates the grid and writes a
 * new ANA_ELLE version in one transaction, then re-reads that product. The handlers share
 * _seciliUrun, _duzenlenenSurum, _degisti and _secimYukleniyor, which is why selection changes,
 * rebuilds and saves are guarded and ordered.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Trendyol ürün bazlı eşleştirme, tedavi ve gönderim durumlarını tek yerde gösterir,
    // ürünün Trendyol kategorisini ve özellik değerlerini elle düzeltmeyi sağlar. Otomatik
    // düzeltme bu ürünü yeniden değerlendirmediği için düzeltme özellikle burada yapılır.
    public class Ty_eslestirme_merkezi : Form
    {
        // Trendyol aboneliği bitmemiş mağazaların listesi (mağaza adlarını göstermek için)
        private const string MagazaUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/trendyol_aboneligi_bitmemis_magazalar.php";
        /// <summary>
        /// Threshold for the loop brake in VeriyiOku. Five or more versions whose correction
        /// reasons are equal after Normal set DonguFreni, and texts that differ only in case,
        /// Turkish letters or extra spaces count as the same reason.
        /// </summary>
        private const int DonguSiniri = 5;

        /// <summary>
        /// One shared client for every Trendyol attribute request made through GetirAsync. The
        /// five-minute timeout covers each request, including each retry.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

        // ------------------------------------------------------------------ modeller

        private sealed class UrunOzet
        {
            /// <summary>
            /// Kod is both the dictionary key in VeriyiOku and the identity used to find a product
            /// again from a grid row, so two products never share a code within one supplier's
            /// list.
            /// </summary>
            public string Kod = "";
            public string Ad = "";
            public SurumBilgi? Aktif;                 // şu an geçerli eşleştirme
            /// <summary>
            /// Filled in versiyon order because the query sorts that way; VeriyiOku's LastOrDefault
            /// fallback therefore picks the highest version.
            /// </summary>
            public List<SurumBilgi> Surumler = new();
            // magaza_id -> son durum
            public readonly Dictionary<string, MagazaDurum> Magazalar = new(StringComparer.Ordinal);
            /// <summary>
            /// True when some correction reason repeats DonguSiniri times; Gorunum then sends a
            /// rejected product to "Elle bakılacak" instead of waiting for another automatic
            /// correction.
            /// </summary>
            public bool DonguFreni;
            public int BekleyenDuzeltme;              // TEDAVI_HAZIR + TEDAVI_GONDERILDI
            public bool ElleDuzeltilmis;              // aktif sürüm ANA_ELLE
        }

        /// <summary>
        /// Mirrors one row of trendyol_urun_eslestirme. The same field mapping is repeated in
        /// VeriyiOku and UrunuYenileAsync, so a column added here must be read in both places.
        /// </summary>
        private sealed class SurumBilgi
        {
            public long Id;
            public int Versiyon;
            public string UrunAdi = "";
            public long KategoriId;
            public string KategoriYolu = "";
            /// <summary>
            /// Set only when the stored aktif column parses to exactly 1; any other value,
            /// including NULL, counts as inactive.
            /// </summary>
            public bool Aktif;
            public string Durum = "";
            public string TedaviMagaza = "";
            public string TedaviNedeni = "";
            public string Tarih = "";
        }

        /// <summary>
        /// Per-store state of one product, created on first sight by MagazaKaydi from either the
        /// send history or the rejection history, so a store may carry rejection fields while Durum
        /// is still null.
        /// </summary>
        private sealed class MagazaDurum
        {
            public string MagazaId = "";
            // Mağazadaki ilanın şu anki hali (trendyol_magaza_urunleri) ya da son gönderimin sonucu
            public string? Durum;                 // onaylı / satışta / bekliyor
            /// <summary>
            /// Ranks competing statuses from several barcodes of the same product in one store; the
            /// larger number wins. The scale runs from 1 (on sale) to 9 (rejected), as assigned in
            /// PazaryeriDurumu and the send-status switch.
            /// </summary>
            public int Oncelik;
            // Son gönderim kaydı (trendyol_magaza_gonderim_gecmisi)
            public string? GonderimDurumu;
            public string? GonderimTarihi;
            // Son red (trendyol_magaza_red_gecmisi) — yalnız sorun varsa dolu
            public string? RedTipi;
            public string? RedMetni;
            public string? RedTarihi;
        }

        /// <summary>
        /// Computed fresh by Gorunum on every filter pass for the chosen store filter and never
        /// stored, so the same product can show different statuses per store filter.
        /// </summary>
        private sealed class GorunumSatiri
        {
            public string Durum = "";
            public string Neden = "";
            public string NedenGrubu = "";
            public string MagazaOzeti = "";
        }

        /// <summary>
        /// Public with settable properties because Json.NET deserializes the cached raw_json into
        /// this type and serializes fetched lists back, so property names are the cache format.
        /// </summary>
        public sealed class OzellikTanim
        {
            public long AttributeId { get; set; }
            public string? AttributeName { get; set; }
            public bool Required { get; set; }
            public bool AllowCustom { get; set; }
            public bool AllowMultiple { get; set; }
            public bool Slicer { get; set; }
            public bool Varianter { get; set; }
            /// <summary>
            /// Stays empty for AllowCustom attributes because their value lists are never fetched;
            /// OzellikleriDoldur then shows such rows as free text.
            /// </summary>
            public List<OzellikDegeri>? Values { get; set; }
        }

        public sealed class OzellikDegeri
        {
            public long Id { get; set; }
            public string? Value { get; set; }
        }

        // --------------------------------------------------------------- ekran

        private ComboBox cmbTedarikci = null!;
        private ComboBox cmbMagaza = null!;
        private ComboBox cmbDurum = null!;
        private ComboBox cmbNeden = null!;
        private TextBox txtAra = null!;
        private Button btnListele = null!;
        private Button btnKategori = null!;
        private Button btnKaydet = null!;
        private Button btnGeriAl = null!;
        private Button btnKart = null!;
        private Button btnMarka = null!;
        private Button btnMarkaKaldir = null!;
        private Button btnBekleyenIptal = null!;
        private Label lblDurum = null!;
        private Label lblOzet = null!;
        private Label lblUrun = null!;
        private Label lblKategori = null!;
        private Label lblDuzenNot = null!;
        private Label lblMarka = null!;
        private DataGridView dgv = null!;
        private DataGridView dgvOzellik = null!;
        private DataGridView dgvMagaza = null!;
        private DataGridView dgvSurum = null!;
        private PictureBox picResim = null!;
        private SplitContainer bolme = null!;
        private TableLayoutPanel ust = null!;
        /// <summary>
        /// Debounces the search box: every keystroke restarts a 400 ms wait, so the list is
        /// filtered once after typing pauses rather than on each character.
        /// </summary>
        private System.Windows.Forms.Timer _aramaGecikmesi = null!;

        /// <summary>
        /// Store id to display name, filled from the web service after suppliers load. Missing
        /// entries make MagazaAdi fall back to the bare id.
        /// </summary>
        private readonly Dictionary<string, string> _magazaAdlari = new(StringComparer.Ordinal);
        /// <summary>
        /// Column widths the user set, keyed by column name. They are reapplied after every
        /// DataSource swap in FiltreUygula, because rebinding recreates the columns.
        /// </summary>
        private readonly Dictionary<string, int> _listeGenislikleri = new(StringComparer.Ordinal);

        /// <summary>
        /// Replaced as a whole by each Listele. UrunuYenileAsync and BekleyenleriIptalEtAsync
        /// mutate the objects inside it in place.
        /// </summary>
        private List<UrunOzet> _urunler = new();
        private string? _yuklenenTedarikci;
        private bool _yukleniyor;                     // aynı anda yalnız bir okuma
        /// <summary>
        /// Compared by reference, not by code, in SecimDegistiAsync and DuzenlemeyiYukleAsync. A
        /// product re-read by Listele is therefore a new object and gets reloaded even with the
        /// same code.
        /// </summary>
        private UrunOzet? _seciliUrun;
        /// <summary>
        /// Version the edit grid was loaded from and the base row copied by SurumKaydet. It is null
        /// while loading or when no version exists, which disables the edit buttons.
        /// </summary>
        private SurumBilgi? _duzenlenenSurum;
        /// <summary>
        /// Category currently shown in the edit grid. It differs from _duzenlenenSurum.KategoriId
        /// only after KategoriDegistirAsync, and KaydetAsync compares the two to decide whether
        /// variant mappings are copied.
        /// </summary>
        private long _duzenKategoriId;
        private string _duzenKategoriYolu = "";
        private List<OzellikTanim> _kategoriOzellikleri = new();
        /// <summary>
        /// Unsaved-edit flag. It drives the Save and Undo buttons and the discard prompts on list
        /// reload, on selection change and on closing.
        /// </summary>
        private bool _degisti;
        /// <summary>
        /// Set while code rebuilds the grid itself, so that SelectionChanged events raised by the
        /// rebuild do not start SecimDegistiAsync.
        /// </summary>
        private bool _secimYukleniyor;

        // Bu ürüne özel Trendyol marka kimliği (mağaza marka eşleştirmesinin üstüne geçer)
        private const string MarkaTablosuSql =
@"
CREATE TABLE IF NOT EXISTS trendyol_urun_marka_secimi
(
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    brand_id INTEGER NOT NULL,
    brand_adi TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, urun_kodu)
);";

        /// <summary>
        /// Builds the controls synchronously. Data loading is deferred to Load, so the window
        /// exists before any database or network call.
        /// </summary>
        public Ty_eslestirme_merkezi()
        {
            ArayuzKur();
            // Suppliers are read before store names. Store names are only needed once Listele
            // fills the store combo, so a failed or slow name request never blocks the supplier
            // list.
            Load += async (_, _) =>
            {
                await TedarikcileriYukleAsync();
                await MagazaAdlariniYukleAsync();
            };
            // Closing with unsaved edits asks first; any answer other than Yes cancels the close.
            FormClosing += (_, e) =>
            {
                if (_degisti
                    && MessageBox.Show(this, "Kaydedilmemiş eşleştirme değişikliği var. Kaydetmeden kapatılsın mı?",
                        "Trendyol Eşleştirme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// The database file sits next to the executable, so every connection in this form opens
        /// the same file.
        /// </summary>
        private static string DbYolu =>
            Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");

        /// <summary>
        /// Every call returns a new, unopened connection; callers open and dispose it. WAL mode
        /// plus a 15000 ms busy timeout let this form wait for other writers instead of failing at
        /// once on a locked file.
        /// </summary>
        private static SQLiteConnection Baglanti() =>
            new SQLiteConnection("Data Source=" + DbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;");

        // --------------------------------------------------------------- arayüz

        private void ArayuzKur()
        {
            Text = "Trendyol Eşleştirme ve Düzeltme";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 880);
            MinimumSize = new Size(900, 600);

            // Single-column auto-sizing header that stacks the two filter rows and the summary
            // label, so its height follows the wrapped content.
            ust = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(10, 8, 10, 4)
            };
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var satir1 = YeniSatir();
            satir1.Controls.Add(Etiket("Tedarikçi:", 0));
            cmbTedarikci = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            satir1.Controls.Add(cmbTedarikci);
            btnListele = Dugme("Listele", 12);
            btnListele.Click += async (_, _) => await ListeleAsync();
            satir1.Controls.Add(btnListele);
            lblDurum = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(14, 8, 0, 0)
            };
            satir1.Controls.Add(lblDurum);

            var satir2 = YeniSatir();
            satir2.Controls.Add(Etiket("Mağaza:", 0));
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            // Store, status and reason combos re-filter the already loaded list without touching
            // the database.
            cmbMagaza.SelectedIndexChanged += (_, _) => FiltreUygula();
            satir2.Controls.Add(cmbMagaza);
            satir2.Controls.Add(Etiket("Durum:", 14));
            cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            cmbDurum.Items.AddRange(new object[]
            {
                "Hepsi", "Sorunlu (reddedilen / elle bakılacak)", "Elle bakılacak", "Reddedildi",
                "Düzeltme bekliyor", "Bekleyen düzeltmesi olan", "Mağaza sorunu", "Onay bekliyor",
                "Elle düzeltilmiş", "Satışta", "Gönderildi (listede yok)", "Gönderilmedi"
            });
            // Index 1 is the "Sorunlu" filter, so a fresh list opens showing only rejected or
            // manual-review products. Setting it before the handler is attached avoids an early
            // FiltreUygula call.
            cmbDurum.SelectedIndex = 1;
            cmbDurum.SelectedIndexChanged += (_, _) => FiltreUygula();
            satir2.Controls.Add(cmbDurum);
            satir2.Controls.Add(Etiket("Red nedeni:", 14));
            cmbNeden = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
            cmbNeden.Items.AddRange(new object[]
            {
                "Hepsi", "Marka", "Kategori", "Özellik", "Görsel", "Yasaklı kelime", "Açıklama / kural",
                "Mağaza sorunu", "Teknik"
            });
            cmbNeden.SelectedIndex = 0;
            cmbNeden.SelectedIndexChanged += (_, _) => FiltreUygula();
            satir2.Controls.Add(cmbNeden);
            satir2.Controls.Add(Etiket("Ara (kod / ad):", 14));
            txtAra = new TextBox { Width = 220 };
            _aramaGecikmesi = new System.Windows.Forms.Timer { Interval = 400 };
            _aramaGecikmesi.Tick += (_, _) => { _aramaGecikmesi.Stop(); FiltreUygula(); };
            // Stop then Start restarts the 400 ms timer; the Tick handler stops it again so
            // filtering runs once per pause.
            txtAra.TextChanged += (_, _) => { _aramaGecikmesi.Stop(); _aramaGecikmesi.Start(); };
            satir2.Controls.Add(txtAra);

            lblOzet = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 4, 3, 4),
                Text = "Tedarikçi seçip \"Listele\"ye basın. Bir ürüne tıklayınca aşağıda eşleştirmesi, mağaza durumları ve sürüm geçmişi açılır; kategori ve özellikleri değiştirip kaydedebilirsiniz."
            };
            ust.Controls.Add(satir1, 0, 0);
            ust.Controls.Add(satir2, 0, 1);
            ust.Controls.Add(lblOzet, 0, 2);
            // Özet metni üst panelin genişliğine göre satır kaydırır
            ust.SizeChanged += (_, _) => lblOzet.MaximumSize = new Size(Math.Max(200, ust.ClientSize.Width - 30), 0);

            dgv = YeniTablo();
            // Birden fazla ürün seçilebilsin: marka toplu atanabilsin / kaldırılabilsin
            dgv.MultiSelect = true;
            // Fill sizing is turned off so that remembered and default widths from FiltreUygula
            // stay in effect.
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dgv.ColumnWidthChanged += (_, e) => _listeGenislikleri[e.Column.Name] = e.Column.Width;
            // The handler is async void by way of the lambda, so a new selection can arrive while
            // an earlier load is still awaiting. The later reference checks in
            // DuzenlemeyiYukleAsync guard against that.
            dgv.SelectionChanged += async (_, _) => await SecimDegistiAsync();
            dgv.CellFormatting += Dgv_CellFormatting;

            bolme = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal
            };
            bolme.Panel1.Controls.Add(dgv);
            bolme.Panel2.Controls.Add(DetayPaneliKur());
            // Bölücü ilk gösterimde formun yaklaşık %48'ine oturtulur
            Shown += (_, _) =>
            {
                // Places the splitter at 48% of the height with a 160 px floor; an 800 px
                // container gives 384. Setting it can throw when the value breaks the panels'
                // minimum sizes, so the error is swallowed and the default position kept.
                try { bolme.SplitterDistance = Math.Max(160, (int)(bolme.Height * 0.48)); }
                catch { }
            };

            // The Fill container is added before the Top panel, as in DetayPaneliKur, so docking
            // gives the header its height first and the split area the rest.
            Controls.Add(bolme);
            Controls.Add(ust);
        }

        /// <summary>
        /// Builds the lower half: image and labels on top, the buttons for category, save, undo,
        /// brand, card and cancel, and three tabs holding the attribute editor, the per-store
        /// statuses and the version history.
        /// </summary>
        private Control DetayPaneliKur()
        {
            var pnl = new Panel { Dock = DockStyle.Fill };
            // Üstte resim ve ürün bilgisi, altta kalan alanı kaplayan sekmeler
            var UstPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Padding = new Padding(8, 6, 8, 2)
            };
            // A fixed 96 px column holds the 88 px image plus its 8 px right margin; the second
            // column takes the rest.
            UstPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            UstPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            picResim = new PictureBox
            {
                Width = 88,
                Height = 88,
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 8, 0)
            };
            var sag = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            // UseMnemonic is off so that an ampersand in a product or category name is shown as-is
            // instead of becoming an underline marker.
            lblUrun = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold),
                Text = "Ürün seçilmedi"
            };
            lblKategori = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 4, 3, 2)
            };
            lblMarka = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 0, 3, 2)
            };
            var duzen = YeniSatir();
            btnKategori = Dugme("Kategoriyi Değiştir...", 0);
            btnKategori.Click += async (_, _) => await KategoriDegistirAsync();
            btnMarka = Dugme("Marka Seç...", 6);
            btnMarka.Click += async (_, _) => await MarkaSecAsync();
            btnMarkaKaldir = Dugme("Marka Seçimini Kaldır", 6);
            btnMarkaKaldir.Click += async (_, _) => await MarkaKaldirAsync();
            btnKaydet = Dugme("Kaydet (elle düzeltme)", 6);
            btnKaydet.Font = new Font(Font, FontStyle.Bold);
            btnKaydet.Click += async (_, _) => await KaydetAsync();
            btnGeriAl = Dugme("Değişiklikleri Geri Al", 6);
            // Undo simply reloads the stored selections of the active version, which also resets
            // the category chosen by KategoriDegistirAsync and clears _degisti.
            btnGeriAl.Click += async (_, _) => await DuzenlemeyiYukleAsync();
            btnKart = Dugme("Gönderim Kartını Aç", 18);
            btnKart.Click += (_, _) => KartiAc();
            btnBekleyenIptal = Dugme("Bekleyen Düzeltmeleri İptal Et", 6);
            btnBekleyenIptal.Click += async (_, _) => await BekleyenleriIptalEtAsync();
            // Buttons are added in this array order, which is the visual order; btnKart's larger
            // left margin separates the edit buttons from the rest.
            duzen.Controls.AddRange(new Control[] { btnKategori, btnKaydet, btnGeriAl, btnMarka, btnMarkaKaldir, btnKart, btnBekleyenIptal });
            lblDuzenNot = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 2, 3, 2),
                Text = "Kaydedince yeni bir \"elle düzeltme\" sürümü oluşur ve ürünün ana eşleştirmesi olur; otomatik düzeltme bu ürünü artık değiştirmez. Mağazalara göndermek için \"Gönderim Kartını Aç\"ı kullanın ya da otomatik gönderimi bekleyin."
            };
            sag.Controls.AddRange(new Control[] { lblUrun, lblKategori, lblMarka, duzen, lblDuzenNot });
            sag.SizeChanged += (_, _) =>
                lblDuzenNot.MaximumSize = new Size(Math.Max(200, sag.ClientSize.Width - 10), 0);
            UstPanel.Controls.Add(picResim, 0, 0);
            UstPanel.Controls.Add(sag, 1, 0);

            var sekmeler = new TabControl { Dock = DockStyle.Fill };
            var tabOzellik = new TabPage("Eşleştirme (düzenlenebilir)");
            var tabMagaza = new TabPage("Mağazalardaki durum");
            var tabSurum = new TabPage("Sürüm geçmişi");

            dgvOzellik = YeniTablo();
            dgvOzellik.ReadOnly = false;
            dgvOzellik.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // EditOnEnter starts editing as soon as a value cell is entered; the first two and the
            // last column stay read-only.
            dgvOzellik.EditMode = DataGridViewEditMode.EditOnEnter;
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn { Name = "cOzellik", HeaderText = "Özellik", ReadOnly = true, FillWeight = 30 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn { Name = "cZorunlu", HeaderText = "Zorunlu", ReadOnly = true, FillWeight = 10 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn { Name = "cDeger", HeaderText = "Değer", FillWeight = 45 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn { Name = "cTur", HeaderText = "Değer türü", ReadOnly = true, FillWeight = 20 });
            dgvOzellik.EditingControlShowing += DgvOzellik_EditingControlShowing;
            // A combo cell whose value is not among its items raises DataError. This handler stops
            // the default exception dialog so that the grid keeps working.
            dgvOzellik.DataError += (_, e) => { e.ThrowException = false; e.Cancel = false; };
            // Liste hücreleri ilk tıklamada açılsın (DataGridView varsayılanı çift tıktır)
            dgvOzellik.CellClick += (_, e) => ListeyiAc(e.RowIndex, e.ColumnIndex);
            // Combo edits are committed as soon as the choice changes, so that CellValueChanged
            // fires at once instead of when the cell is left.
            dgvOzellik.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (dgvOzellik.IsCurrentCellDirty && dgvOzellik.CurrentCell is DataGridViewComboBoxCell)
                    dgvOzellik.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            dgvOzellik.CellValueChanged += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != dgvOzellik.Columns["cDeger"].Index) return;
                var hucre = dgvOzellik.Rows[e.RowIndex].Cells[e.ColumnIndex];
                // Text cells mark the form dirty on any change. Combo cells do so only when the
                // value differs from the initial value stored in the cell's Tag, so reselecting
                // "XL" in a cell loaded as "XL" leaves Save disabled.
                if (!(hucre is DataGridViewComboBoxCell) || S(hucre.Value) != S(hucre.Tag)) { _degisti = true; DuzenDugmeleri(); }
                // The row's red highlight is recomputed on every value change, including changes
                // that did not set _degisti.
                OzellikSatirRengi(dgvOzellik.Rows[e.RowIndex]);
            };
            tabOzellik.Controls.Add(dgvOzellik);

            dgvMagaza = YeniTablo();
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn { Name = "mMagaza", HeaderText = "Mağaza", FillWeight = 22 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn { Name = "mDurum", HeaderText = "Durum", FillWeight = 16 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn { Name = "mNeden", HeaderText = "Son red nedeni", FillWeight = 50 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn { Name = "mTarih", HeaderText = "Red tarihi", FillWeight = 12 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn { Name = "mGonderim", HeaderText = "Son gönderim", FillWeight = 16 });
            tabMagaza.Controls.Add(dgvMagaza);

            dgvSurum = YeniTablo();
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sSurum", HeaderText = "Sürüm", FillWeight = 6 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sTarih", HeaderText = "Tarih", FillWeight = 12 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sDurum", HeaderText = "Durum", FillWeight = 16 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sMagaza", HeaderText = "Hangi mağaza için", FillWeight = 14 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sKategori", HeaderText = "Trendyol kategorisi", FillWeight = 24 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn { Name = "sNeden", HeaderText = "Neden açıldı", FillWeight = 34 });
            tabSurum.Controls.Add(dgvSurum);

            sekmeler.TabPages.Add(tabOzellik);
            sekmeler.TabPages.Add(tabMagaza);
            sekmeler.TabPages.Add(tabSurum);

            // WinForms yerleşim sırası: önce Fill olan sekmeler, sonra Top olan üst panel.
            pnl.Controls.Add(sekmeler);
            pnl.Controls.Add(UstPanel);
            // Called once here so that all edit buttons start disabled until a product and its
            // version are loaded.
            DuzenDugmeleri();
            return pnl;
        }

        /// <summary>
        /// Shared defaults for the four grids: read-only, single full-row selection and fill-width
        /// columns. Callers override what they need, as the main grid and the attribute grid do.
        /// </summary>
        private static DataGridView YeniTablo()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
        }

        /// <summary>
        /// A wrapping flow row used both in the header and for the detail buttons, so the controls
        /// drop to a new line on narrow windows.
        /// </summary>
        private static FlowLayoutPanel YeniSatir()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 2)
            };
        }

        /// <summary>
        /// The 8 px top margin lines the label text up with the neighbouring combos and buttons;
        /// solBosluk sets the gap to the previous control.
        /// </summary>
        private static Label Etiket(string metin, int solBosluk)
        {
            return new Label
            {
                Text = metin,
                AutoSize = true,
                Margin = new Padding(solBosluk, 8, 4, 0)
            };
        }

        private static Button Dugme(string metin, int solBosluk)
        {
            return new Button
            {
                Text = metin,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(solBosluk, 2, 0, 2),
                UseVisualStyleBackColor = true
            };
        }

        // ------------------------------------------------------------ yardımcılar

        private static string S(object? o)
        {
            // Null and DBNull both become an empty string, so callers never have to check for
            // either when reading database values or JSON tokens.
            return o == null || o == DBNull.Value ? "" : o.ToString() ?? "";
        }

        private static long L(object? o)
        {
            // Anything that is not a plain integer string gives 0. For example "12" gives 12,
            // while "" or "12.5" give 0, so a zero id here means missing or unreadable.
            return long.TryParse(S(o), out var v) ? v : 0;
        }

        private static string Normal(string? value)
        {
            return Regex.Replace((value ?? "").Trim()
                    .Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant()
                    .Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u')
                    .Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c'),
                @"\s+", " ");
        }

        /// <summary>
        /// Shows "name (id)" when a name is known, else just the id. For example id "12" with the
        /// name "Ana" gives "Ana (12)", and an empty id gives "".
        /// </summary>
        private string MagazaAdi(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "";
            return _magazaAdlari.TryGetValue(id, out var ad) && !string.IsNullOrWhiteSpace(ad)
                ? ad + " (" + id + ")"
                : id;
        }

        // --------------------------------------------------------------- veri

        private async Task TedarikcileriYukleAsync()
        {
            try
            {
                // The query runs on a worker thread; the await resumes on the UI thread, so the
                // combo can be filled directly afterwards.
                var tedarikciler = await Task.Run(() =>
                {
                    var sonuc = new List<string>();
                    if (!File.Exists(DbYolu)) return sonuc;
                    using var baglanti = Baglanti();
                    baglanti.Open();
                    using var cmd = new SQLiteCommand(
                        "SELECT DISTINCT tedarikci FROM trendyol_urun_eslestirme WHERE IFNULL(tedarikci,'')<>'' ORDER BY tedarikci;", baglanti);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) sonuc.Add(S(rd[0]));
                    return sonuc;
                });
                cmbTedarikci.Items.Clear();
                foreach (var t in tedarikciler) cmbTedarikci.Items.Add(t);
                // Choosing the first supplier does not start a read; the user still has to press
                // Listele.
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
                lblDurum.Text = tedarikciler.Count == 0
                    ? "Henüz Trendyol ürün bazlı eşleştirme yok."
                    : tedarikciler.Count + " tedarikçi bulundu.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Tedarikçiler okunamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Fetches store names with the session token. Any failure, whether network, parse or an
        /// empty answer, is ignored, and stores are then shown by id only.
        /// </summary>
        private async Task MagazaAdlariniYukleAsync()
        {
            try
            {
                var json = JObject.Parse(await Services.OturumServisi.TokenluGetirAsync(MagazaUrl));
                // A missing or non-array "magazalar" is treated as an empty list, and entries
                // without an id are skipped.
                foreach (var m in json["magazalar"] as JArray ?? new JArray())
                {
                    var id = S(m["magaza_id"]).Trim();
                    if (id.Length > 0) _magazaAdlari[id] = S(m["magaza_adi"]).Trim();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reloads everything for the selected supplier. It returns early while a read is running
        /// or when the user keeps unsaved edits, and button and flag are restored in finally even
        /// when the read throws.
        /// </summary>
        private async Task ListeleAsync()
        {
            var tedarikci = cmbTedarikci.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(tedarikci) || _yukleniyor) return;
            if (!DegisiklikKaybiOnayi()) return;
            _yukleniyor = true;
            btnListele.Enabled = false;
            lblDurum.Text = "Eşleştirmeler, mağaza durumları ve red geçmişi okunuyor...";
            try
            {
                // VeriyiOku runs off the UI thread; its list replaces _urunler only after the
                // whole read succeeds, so a failed read keeps the previous list on screen.
                var sonuc = await Task.Run(() => VeriyiOku(tedarikci));
                _urunler = sonuc;
                _yuklenenTedarikci = tedarikci;
                // Discarding unsaved edits was already confirmed above.
                _degisti = false;
                // The store combo is rebuilt before filtering because FiltreUygula reads the
                // selected store from it, and a store missing from the new data falls back to all
                // stores.
                MagazaListesiniDoldur();
                FiltreUygula();
                // A product that the rebuilt list did not select again belongs to the old read.
                if (_seciliUrun != null && !_urunler.Contains(_seciliUrun)) { _seciliUrun = null; DuzenDugmeleri(); }
                lblDurum.Text = tedarikci + ": " + sonuc.Count.ToString("N0") + " ürün okundu (" + DateTime.Now.ToString("HH:mm") + ").";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Okunamadı: " + ex.Message;
            }
            finally
            {
                _yukleniyor = false;
                btnListele.Enabled = true;
            }
        }

        /// <summary>
        /// Builds the product summaries in three passes over one connection: versions grouped by
        /// product code, then the latest send per store and barcode with the current listing, then
        /// the latest rejection per store. Rows for codes without a version are skipped in both
        /// later passes.
        /// </summary>
        private List<UrunOzet> VeriyiOku(string tedarikci)
        {
            var map = new Dictionary<string, UrunOzet>(StringComparer.Ordinal);
            using var baglanti = Baglanti();
            baglanti.Open();
            using (var cmd = new SQLiteCommand(
                @"
SELECT id, urun_kodu, versiyon, urun_adi, trendyol_kategori_id, trendyol_kategori_yolu, aktif, durum,
       tedavi_magaza_id, tedavi_nedeni, kayit_tarihi
FROM trendyol_urun_eslestirme WHERE tedarikci=@t ORDER BY urun_kodu, versiyon;", baglanti))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                using var rd = cmd.ExecuteReader();
                // Rows arrive ordered by code and version, so each product's Surumler list is in
                // ascending version order.
                while (rd.Read())
                {
                    var kod = S(rd["urun_kodu"]);
                    if (!map.TryGetValue(kod, out var u))
                        map[kod] = u = new UrunOzet { Kod = kod };
                    var bilgi = new SurumBilgi
                    {
                        Id = L(rd["id"]),
                        Versiyon = (int)L(rd["versiyon"]),
                        UrunAdi = S(rd["urun_adi"]),
                        KategoriId = L(rd["trendyol_kategori_id"]),
                        KategoriYolu = S(rd["trendyol_kategori_yolu"]),
                        Aktif = L(rd["aktif"]) == 1,
                        Durum = S(rd["durum"]),
                        TedaviMagaza = S(rd["tedavi_magaza_id"]),
                        TedaviNedeni = S(rd["tedavi_nedeni"]),
                        Tarih = S(rd["kayit_tarihi"])
                    };
                    u.Surumler.Add(bilgi);
                    // When several versions are flagged active, the highest version becomes Aktif;
                    // for example active V2 and V5 give V5.
                    if (bilgi.Aktif && (u.Aktif == null || bilgi.Versiyon > u.Aktif.Versiyon))
                        u.Aktif = bilgi;
                }
            }
            // Derived flags are computed only after all versions are in. For example, five
            // versions whose reasons read "Marka hatalı", "MARKA  hatalı" and similar normalize to
            // one group of five and turn DonguFreni on.
            foreach (var u in map.Values)
            {
                // The name comes from the active version or, failing that, the highest version, so
                // products without an active row still get a name.
                var temel = u.Aktif ?? u.Surumler.LastOrDefault();
                u.Ad = temel?.UrunAdi ?? "";
                u.ElleDuzeltilmis = u.Aktif != null && u.Aktif.Durum == "ANA_ELLE";
                // Counts versions still waiting to be sent or already sent as automatic
                // corrections; this is what enables the cancel button and the related filters.
                u.BekleyenDuzeltme = u.Surumler.Count(x => x.Durum == "TEDAVI_HAZIR" || x.Durum == "TEDAVI_GONDERILDI");
                // Aynı tedavi nedeni DonguSiniri kez tekrarlandıysa döngü freni devrededir
                u.DonguFreni = u.Surumler.Where(x => !string.IsNullOrWhiteSpace(x.TedaviNedeni))
                    .GroupBy(x => Normal(x.TedaviNedeni)).Any(g => g.Count() >= DonguSiniri);
            }

            // Son mağaza gönderim durumu ve varsa mağazadaki ilanın hali
            var magazaUrun = new HashSet<MagazaDurum>();
            // The subquery keeps the highest send id for each store, product and barcode, ignoring
            // DELETE operations. Each kept row is then joined with the store's listing by store
            // and barcode, so one product can yield several rows per store.
            using (var cmd = new SQLiteCommand(
                @"
SELECT g.magaza_id, g.urun_kodu, g.status, g.kayit_tarihi, u.status, u.on_sale
FROM (SELECT MAX(id) mid FROM trendyol_magaza_gonderim_gecmisi
      WHERE tedarikci=@t AND IFNULL(operation,'')<>'DELETE' GROUP BY magaza_id, urun_kodu, barkod) x
CROSS JOIN trendyol_magaza_gonderim_gecmisi g ON g.id=x.mid
LEFT JOIN trendyol_magaza_urunleri u ON u.magaza_id=g.magaza_id AND u.barkod=g.barkod;", baglanti))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.CommandTimeout = 300;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Rows for product codes that have no mapping version for this supplier are
                    // skipped; they would have no entry in the list.
                    if (!map.TryGetValue(S(rd.GetValue(1)), out var u)) continue;
                    var m = MagazaKaydi(u, S(rd.GetValue(0)));
                    var status = S(rd.GetValue(2));
                    var tarih = S(rd.GetValue(3));
                    // Keeps the newest send time across barcodes. Times are compared as strings
                    // ordinally, which orders correctly for fixed-width year-first timestamps such
                    // as those datetime('now','localtime') writes.
                    if (m.GonderimTarihi == null || string.CompareOrdinal(tarih, m.GonderimTarihi) > 0)
                    {
                        m.GonderimDurumu = status;
                        m.GonderimTarihi = tarih;
                    }
                    // Mağazadaki ilan yoksa gönderim sonucu (hata/bekleme/başarı) durumu belirler
                    string durum; int oncelik;
                    // When a listing exists, its marketplace status decides the store's state;
                    // otherwise the send result alone is used.
                    if (!rd.IsDBNull(4))
                    {
                        durum = PazaryeriDurumu(S(rd.GetValue(4)), L(rd.GetValue(5)) == 1, out oncelik);
                        // The first listing row seen for a store clears any status set earlier by
                        // send-only rows. For example, a failed send (priority 8) read before an
                        // on-sale listing (priority 1) would otherwise keep the store showing
                        // "Gönderilemedi".
                        if (!magazaUrun.Contains(m))
                        {
                            magazaUrun.Add(m);   // artık gönderim kaydı yorumlanmayacak
                            m.Durum = null;      // gönderim satırından gelen eski önceliği sıfırla
                        }
                    }
                    else
                    {
                        // Once a store has a listing row, later send-only rows for other barcodes
                        // of the same product are ignored for that store.
                        if (magazaUrun.Contains(m)) continue; // ilanı mağazadaysa gönderim satırı onu ezmesin
                        // Send results are mapped case-insensitively: SUCCESS and IN_PROGRESS both
                        // rank 3, and any other value, including an empty one, counts as a failure
                        // with rank 8.
                        switch (status.ToUpperInvariant())
                        {
                            case "SUCCESS":
                                durum = "Gönderildi (Trendyol listesinde henüz yok)";
                                oncelik = 3;
                                break;
                            case "IN_PROGRESS":
                                durum = "Gönderiliyor";
                                oncelik = 3;
                                break;
                            default:
                                durum = "Gönderilemedi";
                                oncelik = 8;
                                break;
                        }
                    }
                    // Across barcodes, the status with the higher rank wins and equal ranks keep
                    // the first. For example, a rejected barcode (9) and an on-sale barcode (1)
                    // leave the store showing "Reddedildi".
                    if (m.Durum == null || oncelik > m.Oncelik) { m.Durum = durum; m.Oncelik = oncelik; }
                }
            }

            // Her ürün + mağaza için son red kaydı
            using (var cmd = new SQLiteCommand(
                @"
SELECT r.magaza_id, r.urun_kodu, r.reject_type, r.reject_info, r.kayit_tarihi
FROM trendyol_magaza_red_gecmisi r
JOIN (SELECT MAX(id) mid FROM trendyol_magaza_red_gecmisi WHERE tedarikci=@t GROUP BY magaza_id, urun_kodu) x ON x.mid=r.id;", baglanti))
            {
                // Only the highest rejection id per store and product is read. A rejection can
                // create a store entry with no send or listing data, whose Durum then stays null.
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.CommandTimeout = 300;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    if (!map.TryGetValue(S(rd["urun_kodu"]), out var u)) continue;
                    var m = MagazaKaydi(u, S(rd["magaza_id"]));
                    m.RedTipi = S(rd["reject_type"]);
                    m.RedMetni = S(rd["reject_info"]);
                    m.RedTarihi = S(rd["kayit_tarihi"]);
                }
            }

            // Products are sorted by code ignoring case, ordinally, so the grid order does not
            // depend on the culture.
            return map.Values.OrderBy(x => x.Kod, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Get-or-create by store id, so the send pass and the rejection pass write to the same
        /// MagazaDurum object.
        /// </summary>
        private static MagazaDurum MagazaKaydi(UrunOzet u, string magazaId)
        {
            if (!u.Magazalar.TryGetValue(magazaId, out var m))
                u.Magazalar[magazaId] = m = new MagazaDurum { MagazaId = magazaId };
            return m;
        }

        // Mağaza ilanının Trendyol'daki hali -> (gösterilecek durum, öncelik)
        // Öncelik yüksek olan ürünün listedeki ana durumu olur (red/sorun > bekliyor > satışta).
        private static string PazaryeriDurumu(string status, bool satista, out int oncelik)
        {
            // Status substrings are tested in a fixed order and the first match wins. "pending" on
            // an item flagged on sale still returns "Onay bekliyor" with rank 5, an unknown status
            // is shown raw with rank 3, and an empty one gives "Bilinmiyor".
            var s = (status ?? "").ToLowerInvariant();
            if (s.Contains("rejected")) { oncelik = 9; return "Reddedildi"; }
            if (s.Contains("pending")) { oncelik = 5; return "Onay bekliyor"; }
            if (s.Contains("blacklisted")) { oncelik = 4; return "Kara listede"; }
            if (s.Contains("locked")) { oncelik = 4; return "Kilitli"; }
            if (s.Contains("archived")) { oncelik = 2; return "Arşivde"; }
            if (s.Contains("onsale") || satista) { oncelik = 1; return "Satışta"; }
            if (s.Contains("approved")) { oncelik = 1; return "Onaylı (satışta değil)"; }
            oncelik = 3;
            return string.IsNullOrWhiteSpace(status) ? "Bilinmiyor" : status;
        }

        // Red kaydını nedene göre grupla.
        // İlk kural mağazaya özgü teknik engellerdir: bunlar Trendyol red tipi üzerinden
        // başka bir gruba yanlış girmesin.
        private static string RedGrubu(string? tip, string? metin)
        {
            // The message text is checked for the store-specific markers before the type is looked
            // at. For example, type "BRAND_..." with a message containing "cloudflare" becomes
            // "Mağaza sorunu", not "Marka".
            var m = metin ?? "";
            if (m.IndexOf("supplier.level.limit", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("Marketplace bu mağaza", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("recurring.product.create", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("cloudflare", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Mağaza sorunu";

            var t = (tip ?? "").ToUpperInvariant();
            if (t.Contains("BRAND")) return "Marka";
            if (t.Contains("CATEGORY")) return "Kategori";
            if (t.Contains("ATTRIBUTE") || t.Contains("ORIGIN")) return "Özellik";
            if (t.Contains("IMAGE")) return "Görsel";
            if (t.Contains("FORBIDDEN")) return "Yasaklı kelime";
            if (t.Contains("TEXT") || t.Contains("RULE")) return "Açıklama / kural";
            // Any type or text that matched no rule becomes "Teknik"; only when both are empty is
            // the group empty, which Gorunum treats as no reason.
            if (t.Length > 0 || m.Length > 0) return "Teknik";
            return "";
        }

        // Bu red nedenleri elle karar gerektirir (marka, görsel, açıklama).
        private static bool ElleKararGerekir(string grup)
            => grup is "Marka" or "Görsel" or "Açıklama / kural";

        /// <summary>
        /// Reduces one product to a row status for the given store filter, where an empty filter
        /// means all stores. It counts stores by category, picks a representative rejection and
        /// walks an ordered ladder of statuses.
        /// </summary>
        private GorunumSatiri Gorunum(UrunOzet u, string magazaFiltresi)
        {
            IEnumerable<MagazaDurum> mag = u.Magazalar.Values;
            if (!string.IsNullOrEmpty(magazaFiltresi)) mag = mag.Where(x => x.MagazaId == magazaFiltresi);
            // Materialized once, because every counter and both rejection searches below enumerate
            // it again.
            var liste = mag.ToList();
            // Red / gönderilemedi: hem doğrudan Trendyol red kaydı hem de
            // gönderim hatası nedeniyle hiç ürün oluşmamış mağazalar.
            Func<MagazaDurum, bool> redMi = x => x.Durum == "Reddedildi" || x.Durum == "Gönderilemedi";
            // Mağaza sorunu: reddin nedeni mağazaya özgü bir engel olan mağazalar.
            Func<MagazaDurum, bool> magazaSorunuMu = x =>
                redMi(x) && RedGrubu(x.RedTipi, x.RedMetni) == "Mağaza sorunu";
            int onayli = liste.Count(x => x.Durum == "Satışta" || x.Durum == "Onaylı (satışta değil)");
            // Rejections caused by store-specific blocks are counted separately as store problems,
            // so they never feed the "Reddedildi" or "Elle bakılacak" outcomes.
            int red = liste.Count(x => redMi(x) && !magazaSorunuMu(x));
            int magaza = liste.Count(magazaSorunuMu);
            int bekleyen = liste.Count(x => x.Durum == "Onay bekliyor" || x.Durum == "Gönderiliyor");
            int belirsiz = liste.Count(x => x.Durum == "Gönderildi (Trendyol listesinde henüz yok)");
            // The reason shown prefers the latest real rejection that has text and falls back to
            // the latest store-problem rejection with text. Latest means the largest RedTarihi
            // string in ordinal order.
            var red1 = liste
                .Where(x => redMi(x) && !magazaSorunuMu(x) && !string.IsNullOrWhiteSpace(x.RedMetni))
                .OrderByDescending(x => x.RedTarihi, StringComparer.Ordinal)
                .FirstOrDefault()
                ?? liste
                    .Where(x => magazaSorunuMu(x) && !string.IsNullOrWhiteSpace(x.RedMetni))
                    .OrderByDescending(x => x.RedTarihi, StringComparer.Ordinal)
                    .FirstOrDefault();
            var grup = red1 == null ? "" : RedGrubu(red1.RedTipi, red1.RedMetni);
            // "Elle bakılacak" yalnız reddedilen mağaza varsa verilir.
            string ana;
            // The first matching rule wins. With one rejected store, a manual correction in place
            // and two pending stores the result is "Elle bakılacak"; without the manual
            // correction, loop brake or manual-decision group, but with a pending correction, it
            // is "Düzeltme bekliyor".
            if (red > 0 && (u.ElleDuzeltilmis || u.DonguFreni || ElleKararGerekir(grup)))
                ana = "Elle bakılacak";
            else if (u.BekleyenDuzeltme > 0 && red > 0) ana = "Düzeltme bekliyor";
            else if (red > 0) ana = "Reddedildi";
            else if (magaza > 0) ana = "Mağaza sorunu";
            else if (bekleyen > 0) ana = "Onay bekliyor";
            else if (onayli > 0) ana = "Satışta";
            else if (belirsiz > 0) ana = "Gönderildi (listede yok)";
            else ana = "Gönderilmedi";

            // Builds a text such as "2 onaylı, 1 red, 1 bekliyor"; when nothing is counted the
            // cell shows a dash.
            var ozet = new List<string>();
            if (onayli > 0) ozet.Add(onayli + " onaylı");
            if (red > 0) ozet.Add(red + " red");
            if (magaza > 0) ozet.Add(magaza + " mağaza sorunu");
            if (bekleyen > 0) ozet.Add(bekleyen + " bekliyor");
            if (belirsiz > 0) ozet.Add(belirsiz + " listede yok");

            return new GorunumSatiri
            {
                Durum = ana,
                NedenGrubu = grup,
                Neden = red1 == null ? "" : (grup.Length > 0 ? grup + ": " : "") + PazaryeriHataMetni.Sadelestir(red1.RedMetni),
                MagazaOzeti = ozet.Count == 0 ? "—" : string.Join(", ", ozet)
            };
        }

        /// <summary>
        /// Rebuilds the store choices from every store that appears in the loaded products, sorted
        /// by display name. The previously selected store id is kept when still present, otherwise
        /// "all stores" at index 0 is chosen.
        /// </summary>
        private void MagazaListesiniDoldur()
        {
            // Items are boxed KeyValuePair values, so the nullable cast yields null for no
            // selection instead of throwing.
            var secili = (cmbMagaza.SelectedItem as KeyValuePair<string, string>?)?.Key;
            var magazalar = _urunler.SelectMany(u => u.Magazalar.Keys)
                .Distinct()
                .OrderBy(MagazaAdi, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            cmbMagaza.BeginUpdate();
            cmbMagaza.Items.Clear();
            cmbMagaza.DisplayMember = "Value";
            cmbMagaza.Items.Add(new KeyValuePair<string, string>("", "Tüm mağazalar"));
            foreach (var m in magazalar)
                cmbMagaza.Items.Add(new KeyValuePair<string, string>(m, MagazaAdi(m)));
            cmbMagaza.EndUpdate();
            int hedef = 0;
            for (int i = 0; i < cmbMagaza.Items.Count; i++)
                if (((KeyValuePair<string, string>)cmbMagaza.Items[i]).Key == secili) hedef = i;
            // Setting SelectedIndex raises the combo's change handler, which already runs
            // FiltreUygula once before ListeleAsync calls it again.
            cmbMagaza.SelectedIndex = hedef;
        }

        /// <summary>
        /// Returns "" for "all stores" or no selection; Gorunum and FiltreUygula both treat "" as
        /// no store filter.
        /// </summary>
        private string SeciliMagaza()
        {
            return (cmbMagaza.SelectedItem as KeyValuePair<string, string>?)?.Key ?? "";
        }

        /// <summary>
        /// Rebuilds the grid's DataTable from _urunler using the store, status, reason and search
        /// filters in that order. Cheaper checks come first, so Gorunum runs only for products that
        /// pass the store and search filters.
        /// </summary>
        private void FiltreUygula()
        {
            if (_urunler == null) return;
            var magazaFiltresi = SeciliMagaza();
            var durum = cmbDurum.SelectedItem as string ?? "Hepsi";
            var nedenFiltresi = cmbNeden.SelectedItem as string ?? "Hepsi";
            var ara = (txtAra.Text ?? "").Trim();

            // The selected code is taken before rebinding, because a new DataSource clears the
            // grid's selection.
            var secimKodu = _seciliUrun?.Kod;
            var tablo = new DataTable();
            tablo.Columns.Add("Ürün Kodu");
            tablo.Columns.Add("Ürün Adı");
            tablo.Columns.Add("Durum");
            tablo.Columns.Add("Mağazalar");
            tablo.Columns.Add("Son red nedeni");
            tablo.Columns.Add("Trendyol Kategorisi");
            tablo.Columns.Add("Sürüm", typeof(int));
            int gosterilen = 0;
            foreach (var u in _urunler)
            {
                if (!string.IsNullOrEmpty(magazaFiltresi) && !u.Magazalar.ContainsKey(magazaFiltresi)) continue;
                // A product matches when the search text is in its code (ordinal, ignoring case)
                // or in its name (current culture, ignoring case).
                if (ara.Length > 0 && u.Kod.IndexOf(ara, StringComparison.OrdinalIgnoreCase) < 0
                    && (u.Ad ?? "").IndexOf(ara, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var g = Gorunum(u, magazaFiltresi);
                if (!DurumUyar(durum, g.Durum, u)) continue;
                // The reason filter compares with the group of the single reason Gorunum chose,
                // not with every store's rejection.
                if (nedenFiltresi != "Hepsi" && g.NedenGrubu != nedenFiltresi) continue;
                tablo.Rows.Add(u.Kod, u.Ad, g.Durum, g.MagazaOzeti, g.Neden,
                    u.Aktif?.KategoriYolu ?? "", u.Surumler.Count);
                gosterilen++;
            }
            dgv.DataSource = tablo;
            // Seçilen sütun genişlikleri her filtrede baştan dağıtılmayıp korunur
            foreach (DataGridViewColumn c in dgv.Columns)
                c.Width = _listeGenislikleri.TryGetValue(c.Name, out var w) ? w : VarsayilanSutunGenisligi(c.Name);
            lblOzet.Text = gosterilen.ToString("N0") + " ürün listeleniyor"
                + (_urunler.Count > 0 ? " (toplam " + _urunler.Count.ToString("N0") + ")" : "")
                + ". Satıra tıklayınca ayrıntı aşağıda açılır.";
            // Liste yeniden üretilince seçili ürün korunur
            if (secimKodu != null)
                foreach (DataGridViewRow satir in dgv.Rows)
                    if (S(satir.Cells["Ürün Kodu"].Value) == secimKodu)
                    {
                        satir.Selected = true;
                        dgv.CurrentCell = satir.Cells[0];
                        break;
                    }
        }

        /// <summary>
        /// Default pixel widths by column name; any name not listed, which is only the category
        /// column, gets 450.
        /// </summary>
        private static int VarsayilanSutunGenisligi(string ad)
        {
            return ad switch
            {
                "Ürün Kodu" => 170,
                "Ürün Adı" => 380,
                "Durum" => 120,
                "Mağazalar" => 160,
                "Son red nedeni" => 700,
                "Sürüm" => 60,
                _ => 450   // Trendyol Kategorisi
            };
        }

        /// <summary>
        /// Most filters compare the display status directly, but "Elle düzeltilmiş" and "Bekleyen
        /// düzeltmesi olan" test product flags. A manually corrected product that is on sale
        /// therefore still shows under "Elle düzeltilmiş".
        /// </summary>
        private static bool DurumUyar(string filtre, string durum, UrunOzet u)
        {
            if (filtre == "Hepsi") return true;
            if (filtre == "Sorunlu (reddedilen / elle bakılacak)")
                return durum is "Elle bakılacak" or "Reddedildi" or "Düzeltme bekliyor";
            if (filtre == "Elle düzeltilmiş") return u.ElleDuzeltilmis;
            if (filtre == "Bekleyen düzeltmesi olan") return u.BekleyenDuzeltme > 0;
            return durum == filtre;
        }

        /// <summary>
        /// Colors only the status column of data rows: rejection and manual review in red, waiting
        /// states in orange, on sale in green.
        /// </summary>
        private void Dgv_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || dgv.Columns[e.ColumnIndex].Name != "Durum") return;
            var d = S(e.Value);
            if (d == "Elle bakılacak" || d == "Reddedildi") e.CellStyle.ForeColor = Color.Firebrick;
            else if (d == "Düzeltme bekliyor" || d == "Onay bekliyor") e.CellStyle.ForeColor = Color.DarkOrange;
            else if (d == "Satışta") e.CellStyle.ForeColor = Color.DarkGreen;
        }

        // ------------------------------------------------------------- ayrıntı

        private bool DegisiklikKaybiOnayi()
        {
            if (!_degisti) return true;
            return MessageBox.Show(this, "Kaydedilmemiş eşleştirme değişikliği var. Değişiklikler bırakılsın mı?",
                "Trendyol Eşleştirme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Loads the detail pane for the grid's current row. It is skipped during programmatic
        /// rebuilds, for rows whose code is no longer in the list, and for reselection of the same
        /// product object.
        /// </summary>
        private async Task SecimDegistiAsync()
        {
            if (_secimYukleniyor || dgv.CurrentRow == null) return;
            var kod = S(dgv.CurrentRow.Cells["Ürün Kodu"].Value);
            var u = _urunler.FirstOrDefault(x => x.Kod == kod);
            if (u == null) return;
            // Selection events repeat for the same row. The same product object is never
            // reloaded, so unsaved edits survive; a product read again by Listele is reloaded.
            if (ReferenceEquals(_seciliUrun, u)) return;
            // When the user keeps the edits, the grid is rebuilt with the old product still in
            // _seciliUrun, so its row is reselected. The guard keeps that rebuild from re-entering
            // this method.
            if (!DegisiklikKaybiOnayi())
            {
                // Onaylanmazsa seçimi eski haline döndür
                _secimYukleniyor = true;
                try { FiltreUygula(); }
                finally { _secimYukleniyor = false; }
                return;
            }
            // _seciliUrun is set before the fillers run, because the background image and brand
            // loaders check it when they finish and drop their results if it has changed.
            _seciliUrun = u;
            _degisti = false;
            lblUrun.Text = u.Ad + "   [" + u.Kod + "]";
            MagazalariDoldur(u);
            SurumleriDoldur(u);
            ResmiYukle(u);
            MarkaBilgisiniYukle(u);
            await DuzenlemeyiYukleAsync();
        }

        // Ürünün kaynaktaki markası ve varsa bu ürün için elle seçilmiş Trendyol markası
        // (trendyol_urun_marka_secimi). Bu seçim mağazanın marka eşleştirmesinin yerine geçer.
        private void MarkaBilgisiniYukle(UrunOzet u)
        {
            lblMarka.Text = "Marka okunuyor...";
            // Supplier and code are copied to locals before the worker starts, so a later Listele
            // or selection cannot change what this task queries.
            string? tedarikci = _yuklenenTedarikci;
            string kod = u.Kod;
            Task.Run(() =>
            {
                string kaynak = "", secilen = "";
                try
                {
                    var opencartDb = Path.Combine(Application.StartupPath, "opencartdb.sqlite");
                    if (File.Exists(opencartDb))
                    {
                        using var bc = new SQLiteConnection("Data Source=" + opencartDb + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;");
                        bc.Open();
                        using var cmd = new SQLiteCommand("SELECT marka FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u LIMIT 1;", bc);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        cmd.Parameters.AddWithValue("@u", kod ?? "");
                        kaynak = S(cmd.ExecuteScalar());
                    }
                    using var bc2 = Baglanti();
                    bc2.Open();
                    // The override table is created on demand, because reading from a missing
                    // table would fail.
                    using (var ct = new SQLiteCommand(MarkaTablosuSql, bc2))
                        ct.ExecuteNonQuery();
                    using var cmd2 = new SQLiteCommand("SELECT brand_adi, brand_id FROM trendyol_urun_marka_secimi WHERE tedarikci=@t AND urun_kodu=@u LIMIT 1;", bc2);
                    cmd2.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd2.Parameters.AddWithValue("@u", kod ?? "");
                    using var rd = cmd2.ExecuteReader();
                    // The override is shown as "name (id)"; without a row, secilen stays empty.
                    if (rd.Read()) secilen = S(rd[0]) + " (" + S(rd[1]) + ")";
                }
                catch { }
                try
                {
                    // Results are marshalled back with BeginInvoke; the outer catch covers the
                    // case where the window handle is already gone.
                    BeginInvoke(new Action(() =>
                    {
                        // Drops the result when the form is closed or another product is selected
                        // by now, so a slow lookup cannot label the wrong product.
                        if (IsDisposed || _seciliUrun == null || _seciliUrun.Kod != kod) return;
                        lblMarka.Text = "Kaynak marka: " + (kaynak.Length == 0 ? "—" : kaynak)
                            + " · Trendyol'a giden marka: " + (secilen.Length > 0
                                ? secilen + " (bu ürün için seçildi)"
                                : "mağazanın Marka Eşleştirme kaydı");
                        // The remove button is enabled only here, and only when an override exists
                        // for this product.
                        btnMarkaKaldir.Enabled = secilen.Length > 0;
                    }));
                }
                catch { }
            });
        }

        // Seçili satırların TÜMÜ (MultiSelect); hiçbiri seçili değilse açık olan ürün
        private List<string> SeciliKodlar()
        {
            var kodlar = dgv.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => S(r.Cells["Ürün Kodu"].Value)).Where(x => x.Length > 0).Distinct().ToList();
            if (kodlar.Count == 0 && _seciliUrun != null) kodlar.Add(_seciliUrun.Kod);
            return kodlar;
        }

        // Seçili ürünler (toplu) için Trendyol marka listesinden marka seç
        private async Task MarkaSecAsync()
        {
            var kodlar = SeciliKodlar();
            if (kodlar.Count == 0 || string.IsNullOrWhiteSpace(_yuklenenTedarikci)) return;
            // The picker returns null when cancelled; otherwise Key is the brand id and Value the
            // brand name, which are stored as brand_id and brand_adi.
            var secim = MarkaSecici.Sec(this);
            if (secim == null) return;
            if (MessageBox.Show(this, kodlar.Count.ToString() + " ürün için Trendyol markası \"" + secim.Value.Value
                    + "\" olarak ayarlanacak.\n\n• Bu ürünler bütün Trendyol mağazalarına bu markayla gönderilir; mağazaların Marka Eşleştirme kaydı bu ürünler için kullanılmaz.\n• Mağazada zaten onaylı olan ilanlar değişmez; reddedilen ya da hiç açılmamış olanlar sonraki gönderimde bu markayla gider.\n\nDevam edilsin mi?",
                    "Marka seç", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var tedarikci = _yuklenenTedarikci;
            try
            {
                await Task.Run(() =>
                {
                    using var baglanti = Baglanti();
                    baglanti.Open();
                    using (var ct = new SQLiteCommand(MarkaTablosuSql, baglanti))
                        ct.ExecuteNonQuery();
                    // All upserts share one transaction, so either every selected product gets the
                    // brand or, on an error, none do.
                    using var trn = baglanti.BeginTransaction();
                    foreach (var kod in kodlar)
                    {
                        // The upsert replaces an existing override for the same supplier and code
                        // and refreshes its timestamp instead of failing on the primary key.
                        using var cmd = new SQLiteCommand(
                            @"
INSERT INTO trendyol_urun_marka_secimi(tedarikci,urun_kodu,brand_id,brand_adi,kayit_tarihi)
VALUES(@t,@u,@b,@a,datetime('now','localtime'))
ON CONFLICT(tedarikci,urun_kodu) DO UPDATE SET brand_id=excluded.brand_id,brand_adi=excluded.brand_adi,kayit_tarihi=excluded.kayit_tarihi;", baglanti, trn);
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", kod);
                        cmd.Parameters.AddWithValue("@b", secim.Value.Key);
                        cmd.Parameters.AddWithValue("@a", secim.Value.Value);
                        cmd.ExecuteNonQuery();
                    }
                    trn.Commit();
                });
                lblDurum.Text = kodlar.Count.ToString() + " ürünün Trendyol markası \"" + secim.Value.Value + "\" yapıldı.";
                // Only the open product's brand label is refreshed; other selected products show
                // the new brand when they are opened.
                if (_seciliUrun != null) MarkaBilgisiniYukle(_seciliUrun);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Marka kaydedilemedi: " + ex.Message, "Marka seç", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the brand overrides of the selected products in one transaction. The status
        /// message uses the real row count, so selecting three products of which one had an
        /// override reports 1.
        /// </summary>
        private async Task MarkaKaldirAsync()
        {
            var kodlar = SeciliKodlar();
            if (kodlar.Count == 0 || string.IsNullOrWhiteSpace(_yuklenenTedarikci)) return;
            if (MessageBox.Show(this, kodlar.Count.ToString() + " ürünün kendine ait marka seçimi kaldırılacak; bu ürünler yeniden mağazaların Marka Eşleştirme kaydıyla gönderilecek. Devam edilsin mi?",
                    "Marka seçimini kaldır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var tedarikci = _yuklenenTedarikci;
            try
            {
                int silinen = await Task.Run(() =>
                {
                    int n = 0;
                    using var baglanti = Baglanti();
                    baglanti.Open();
                    using (var ct = new SQLiteCommand(MarkaTablosuSql, baglanti))
                        ct.ExecuteNonQuery();
                    using var trn = baglanti.BeginTransaction();
                    foreach (var kod in kodlar)
                    {
                        using var cmd = new SQLiteCommand("DELETE FROM trendyol_urun_marka_secimi WHERE tedarikci=@t AND urun_kodu=@u;", baglanti, trn);
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", kod);
                        n += cmd.ExecuteNonQuery();
                    }
                    trn.Commit();
                    return n;
                });
                lblDurum.Text = silinen.ToString() + " ürünün marka seçimi kaldırıldı.";
                if (_seciliUrun != null) MarkaBilgisiniYukle(_seciliUrun);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Marka seçimi kaldırılamadı: " + ex.Message, "Marka", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lists stores ordered by rank, highest first, then by display name. Rejected or
        /// unsendable stores are shown in red and on-sale stores in green.
        /// </summary>
        private void MagazalariDoldur(UrunOzet u)
        {
            dgvMagaza.Rows.Clear();
            foreach (var m in u.Magazalar.Values.OrderByDescending(x => x.Oncelik).ThenBy(x => MagazaAdi(x.MagazaId)))
            {
                bool redliMi = m.Durum == "Reddedildi" || m.Durum == "Gönderilemedi";
                // A store that has a rejection on record but is not currently rejected gets an
                // "(eski)" prefix, so the old reason is not taken for the current state.
                var neden = string.IsNullOrWhiteSpace(m.RedMetni) ? "" :
                    (redliMi ? "" : "(eski) ") + RedGrubu(m.RedTipi, m.RedMetni) + ": " + PazaryeriHataMetni.Sadelestir(m.RedMetni);
                // The last column joins the latest send status and time, as in "SUCCESS · <time>";
                // a store without sends shows an empty cell.
                int i = dgvMagaza.Rows.Add(MagazaAdi(m.MagazaId), m.Durum ?? "Bilinmiyor", neden,
                    m.RedTarihi ?? "", m.GonderimDurumu + (string.IsNullOrWhiteSpace(m.GonderimTarihi) ? "" : " · " + m.GonderimTarihi));
                if (redliMi) dgvMagaza.Rows[i].DefaultCellStyle.ForeColor = Color.Firebrick;
                else if (m.Durum == "Satışta") dgvMagaza.Rows[i].DefaultCellStyle.ForeColor = Color.DarkGreen;
            }
        }

        /// <summary>
        /// Maps stored status codes to readable text; any code not listed is shown unchanged.
        /// </summary>
        private static string SurumDurumuAdi(string durum)
        {
            return (durum ?? "") switch
            {
                "ANA" => "Ana eşleştirme (aktif)",
                "ANA_ELLE" => "Elle düzeltme (aktif)",
                "ANA_TEDAVI_ONAYLI" => "Onaylanan düzeltme (aktif)",
                "ESKI_ANA" => "Eski ana eşleştirme",
                "RED" => "Reddedildi",
                "TEDAVI_HAZIR" => "Düzeltme hazır (gönderilmedi)",
                "TEDAVI_GONDERILDI" => "Düzeltme gönderildi",
                "BATCH_SUCCESS" => "Trendyol kabul etti",
                "IPTAL_ELLE" => "İptal (elle düzeltme yapıldı)",
                "IPTAL_KULLANICI" => "İptal (kullanıcı)",
                _ => durum ?? ""
            };
        }

        /// <summary>
        /// Lists versions newest first and shows the active ones in bold.
        /// </summary>
        private void SurumleriDoldur(UrunOzet u)
        {
            dgvSurum.Rows.Clear();
            foreach (var s in u.Surumler.OrderByDescending(x => x.Versiyon))
            {
                // Only version 1 without a reason reads "İlk eşleştirme"; every other version
                // shows its reason passed through PazaryeriHataMetni.Sadelestir.
                int i = dgvSurum.Rows.Add("V" + s.Versiyon, s.Tarih, SurumDurumuAdi(s.Durum), MagazaAdi(s.TedaviMagaza),
                    s.KategoriYolu, s.Versiyon == 1 && string.IsNullOrWhiteSpace(s.TedaviNedeni) ? "İlk eşleştirme" : PazaryeriHataMetni.Sadelestir(s.TedaviNedeni));
                if (s.Aktif) dgvSurum.Rows[i].DefaultCellStyle.Font = new Font(dgvSurum.Font, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Clears the picture at once so the previous product's image never stays up, then looks up
        /// the first image URL in the shop database on a worker thread.
        /// </summary>
        private void ResmiYukle(UrunOzet u)
        {
            picResim.Image = null;
            string? tedarikci = _yuklenenTedarikci;
            string kod = u.Kod;
            Task.Run(() =>
            {
                string? url = null;
                try
                {
                    var opencartDb = Path.Combine(Application.StartupPath, "opencartdb.sqlite");
                    if (File.Exists(opencartDb))
                    {
                        using var baglanti = new SQLiteConnection("Data Source=" + opencartDb + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;");
                        baglanti.Open();
                        using var cmd = new SQLiteCommand("SELECT resim_1 FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u LIMIT 1;", baglanti);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        cmd.Parameters.AddWithValue("@u", kod ?? "");
                        url = S(cmd.ExecuteScalar());
                    }
                }
                catch { }
                // Only values starting with "http", in any case, are loaded; empty or other values
                // leave the picture blank.
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed || _seciliUrun == null || _seciliUrun.Kod != kod) return;
                        // LoadAsync downloads on its own, so the UI thread only starts the
                        // request.
                        try { picResim.LoadAsync(url); }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Derives edit-button states from the shared fields. Category change needs a loaded
        /// version; Save and Undo also need unsaved edits.
        /// </summary>
        private void DuzenDugmeleri()
        {
            bool varMi = _seciliUrun != null && _duzenlenenSurum != null;
            btnKategori.Enabled = varMi;
            btnKaydet.Enabled = varMi && _degisti;
            btnGeriAl.Enabled = varMi && _degisti;
            btnKart.Enabled = _seciliUrun != null;
            btnMarka.Enabled = _seciliUrun != null;
            // The remove-brand button is only disabled here; it is enabled by MarkaBilgisiniYukle
            // once an override is known to exist.
            if (_seciliUrun == null) btnMarkaKaldir.Enabled = false;
            btnBekleyenIptal.Enabled = _seciliUrun != null && _seciliUrun.BekleyenDuzeltme > 0;
        }

        /// <summary>
        /// Cancels the waiting automatic corrections of the selected products. The count shown in
        /// the prompt comes from the in-memory summaries, and nothing happens when that count is 0.
        /// </summary>
        private async Task BekleyenleriIptalEtAsync()
        {
            var kodlar = SeciliKodlar();
            if (kodlar.Count == 0 || string.IsNullOrWhiteSpace(_yuklenenTedarikci)) return;
            int n = _urunler.Where(u => kodlar.Contains(u.Kod)).Sum(u => u.BekleyenDuzeltme);
            if (n == 0) return;
            if (MessageBox.Show(this, kodlar.Count.ToString() + " üründeki " + n.ToString()
                    + " bekleyen otomatik düzeltme iptal edilecek; bunlar mağazalara gönderilmeyecek. Devam edilsin mi?",
                "Bekleyen düzeltmeler", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var tedarikci = _yuklenenTedarikci;
            try
            {
                int iptal = await Task.Run(() =>
                {
                    int etkilenen = 0;
                    using var baglanti = Baglanti();
                    baglanti.Open();
                    using var trn = baglanti.BeginTransaction();
                    foreach (var kod in kodlar)
                    {
                        // Only inactive rows still in a waiting correction state become
                        // IPTAL_KULLANICI, all in one transaction.
                        using var cmd = new SQLiteCommand(
                            @"
UPDATE trendyol_urun_eslestirme SET durum='IPTAL_KULLANICI', guncelleme_tarihi=datetime('now','localtime')
WHERE tedarikci=@t AND urun_kodu=@u AND aktif=0 AND durum IN ('TEDAVI_HAZIR','TEDAVI_GONDERILDI');", baglanti, trn);
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", kod);
                        etkilenen += cmd.ExecuteNonQuery();
                    }
                    trn.Commit();
                    return etkilenen;
                });
                // The in-memory versions are updated to match, so the list and the buttons reflect
                // the change without a new read.
                foreach (var u in _urunler.Where(x => kodlar.Contains(x.Kod)))
                {
                    foreach (var s in u.Surumler.Where(x => x.Durum == "TEDAVI_HAZIR" || x.Durum == "TEDAVI_GONDERILDI"))
                        s.Durum = "IPTAL_KULLANICI";
                    u.BekleyenDuzeltme = 0;
                }
                lblDurum.Text = iptal.ToString() + " bekleyen düzeltme iptal edildi.";
                if (_seciliUrun != null) SurumleriDoldur(_seciliUrun);
                DuzenDugmeleri();
                // The rebuild is guarded so that reselecting the row does not reload the detail
                // pane.
                _secimYukleniyor = true;
                try { FiltreUygula(); }
                finally { _secimYukleniyor = false; }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "İptal edilemedi: " + ex.Message, "Bekleyen düzeltmeler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------ düzenleme

        private async Task DuzenlemeyiYukleAsync()
        {
            dgvOzellik.Rows.Clear();
            _duzenlenenSurum = null;
            _degisti = false;
            DuzenDugmeleri();

            var u = _seciliUrun;
            if (u == null) return;
            var aktif = u.Aktif ?? u.Surumler.OrderByDescending(x => x.Versiyon).FirstOrDefault();
            if (aktif == null) return;

            lblKategori.Text = "Aktif eşleştirme V" + aktif.Versiyon + " · " + SurumDurumuAdi(aktif.Durum)
                + " · Trendyol kategorisi: " + aktif.KategoriYolu + " (" + aktif.KategoriId + ") · özellikler yükleniyor...";
            try
            {
                // The stored choices and the attribute definitions are loaded one after the other;
                // the definitions may need network requests through KategoriOzellikleriAsync.
                var secimler = await Task.Run(() => SecimleriOku(aktif.Id));
                var tanimlar = await KategoriOzellikleriAsync(aktif.KategoriId);
                // When the user picks another product during the awaits, this load is dropped
                // before any shared state is written.
                if (!ReferenceEquals(_seciliUrun, u)) return; // bu arada başka ürün seçildi
                _duzenlenenSurum = aktif;
                _duzenKategoriId = aktif.KategoriId;
                _duzenKategoriYolu = aktif.KategoriYolu;
                OzellikleriDoldur(tanimlar, secimler);
                lblKategori.Text = "Aktif eşleştirme V" + aktif.Versiyon + " · " + SurumDurumuAdi(aktif.Durum)
                    + " · Trendyol kategorisi: " + aktif.KategoriYolu + " (" + aktif.KategoriId + ")";
            }
            catch (Exception ex)
            {
                lblKategori.Text = "Eşleştirme ayrıntısı okunamadı: " + ex.Message;
            }
            // Filling the grid raises CellValueChanged, which can set _degisti; the flag is
            // cleared again afterwards so a fresh load never counts as an edit.
            _degisti = false;
            DuzenDugmeleri();
        }

        /// <summary>
        /// Reads the saved attribute rows of one mapping version in insertion order. Missing ids
        /// read as 0 and missing texts as "".
        /// </summary>
        private static List<Tuple<long, string, long, string, string>> SecimleriOku(long eslestirmeId)
        {
            // Item1 attribute_id, Item2 attribute_name, Item3 attribute_value_id,
            // Item4 attribute_value_name, Item5 custom_value
            var sonuc = new List<Tuple<long, string, long, string, string>>();
            using var baglanti = Baglanti();
            baglanti.Open();
            using var cmd = new SQLiteCommand(
                @"
SELECT attribute_id, attribute_name, attribute_value_id, attribute_value_name, custom_value
FROM trendyol_urun_eslestirme_detay WHERE eslestirme_id=@id ORDER BY id;", baglanti);
            cmd.Parameters.AddWithValue("@id", eslestirmeId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                sonuc.Add(Tuple.Create(L(rd["attribute_id"]), S(rd["attribute_name"]),
                    L(rd["attribute_value_id"]), S(rd["attribute_value_name"]), S(rd["custom_value"])));
            return sonuc;
        }

        // Önce yerel önbellek (trendyol_category_attribute_cache); yoksa Trendyol'dan alınıp önbelleğe yazılır.
        private async Task<List<OzellikTanim>> KategoriOzellikleriAsync(long kategoriId)
        {
            var onbellek = await Task.Run(() =>
            {
                using var baglanti = Baglanti();
                baglanti.Open();
                using var cmd = new SQLiteCommand("SELECT raw_json FROM trendyol_category_attribute_cache WHERE category_id=@id LIMIT 1;", baglanti);
                cmd.Parameters.AddWithValue("@id", kategoriId);
                var json = S(cmd.ExecuteScalar());
                if (json.Length == 0) return null;
                try { return JsonConvert.DeserializeObject<List<OzellikTanim>>(json); }
                catch { return null; }
            });
            if (onbellek != null && onbellek.Count > 0) return onbellek;

            // This UI update runs on the UI thread, because the await above resumes on the
            // caller's context.
            lblKategori.Text = "Kategori " + kategoriId + " özellikleri Trendyol'dan alınıyor...";
            var yeni = await OzellikleriTrendyoldanAlAsync(kategoriId);
            await Task.Run(() =>
            {
                using var baglanti = Baglanti();
                baglanti.Open();
                using var cmd = new SQLiteCommand(
                    @"
INSERT INTO trendyol_category_attribute_cache(category_id,raw_json,updated_utc)
VALUES(@id,@j,@u)
ON CONFLICT(category_id) DO UPDATE SET raw_json=excluded.raw_json,updated_utc=excluded.updated_utc;", baglanti);
                cmd.Parameters.AddWithValue("@id", kategoriId);
                cmd.Parameters.AddWithValue("@j", JsonConvert.SerializeObject(yeni));
                // The round-trip "o" format stores the refresh time as UTC in an ISO-8601 text
                // form that sorts as text.
                cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            });
            return yeni;
        }

        /// <summary>
        /// GET with up to three attempts. Only 408, 429 and 5xx responses are retried, after waits
        /// of 800 ms and then 1600 ms. Other status codes, and the third failure, throw with the
        /// status code and the passed-through body. Exceptions from the request itself are not
        /// retried.
        /// </summary>
        private static async Task<string> GetirAsync(string url)
        {
            for (int deneme = 1; ; deneme++)
            {
                using var resp = await _http.GetAsync(url);
                var govde = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode) return govde;
                int kod = (int)resp.StatusCode;
                bool gecici = kod == 408 || kod == 429 || kod >= 500;
                if (!gecici || deneme >= 3)
                    throw new Exception("Trendyol HTTP " + kod + ": " + PazaryeriHataMetni.Sadelestir(govde));
                await Task.Delay(deneme * 800);
            }
        }

        /// <summary>
        /// Fetches the attribute list of a category, then the allowed values of every attribute
        /// that does not accept free text.
        /// </summary>
        private static async Task<List<OzellikTanim>> OzellikleriTrendyoldanAlAsync(long kategoriId)
        {
            var sonuc = new List<OzellikTanim>();
            var ozellikler = JObject.Parse(await GetirAsync(
                "https://apigw.trendyol.com/integration/product/categories/" + kategoriId + "/attributes"));
            foreach (var a in ozellikler["categoryAttributes"] as JArray ?? new JArray())
            {
                // Entries without a positive attribute id are skipped.
                long id = a["attribute"] == null ? 0 : L(a["attribute"]!["id"]);
                if (id <= 0) continue;
                var tanim = new OzellikTanim
                {
                    AttributeId = id,
                    AttributeName = S(a["attribute"]?["name"]),
                    Required = a["required"] is { Type: JTokenType.Boolean } r && r.Value<bool>(),
                    AllowCustom = a["allowCustom"] is { Type: JTokenType.Boolean } c && c.Value<bool>(),
                    AllowMultiple = a["allowMultipleAttributeValues"] is { Type: JTokenType.Boolean } m && m.Value<bool>(),
                    Slicer = a["slicer"] is { Type: JTokenType.Boolean } sl && sl.Value<bool>(),
                    Varianter = a["varianter"] is { Type: JTokenType.Boolean } v && v.Value<bool>(),
                    Values = new List<OzellikDegeri>()
                };
                if (!tanim.AllowCustom) // serbest değerli özelliğin hazır listesi yok
                {
                    // toplam starts at 1 and is taken from the first page's totalPages. For
                    // example, totalPages 3 fetches pages 0, 1 and 2, each with up to 1000 values.
                    int sayfa = 0, toplam = 1;
                    do
                    {
                        var degerler = JObject.Parse(await GetirAsync(
                            "https://apigw.trendyol.com/integration/product/categories/" + kategoriId + "/attributes/" + id + "/values" +
                            "?page=" + sayfa + "&size=1000"));
                        if (sayfa == 0 && degerler["totalPages"] != null)
                            toplam = Math.Max(1, degerler["totalPages"]!.Value<int>());
                        foreach (var dv in degerler["content"] as JArray ?? new JArray())
                        {
                            long dvid = L(dv["attributeValueId"]);
                            // Values without a positive id are dropped, because a list value is
                            // saved by its id.
                            if (dvid > 0) tanim.Values.Add(new OzellikDegeri { Id = dvid, Value = S(dv["attributeValue"]) });
                        }
                        sayfa++;
                    } while (sayfa < toplam);
                }
                sonuc.Add(tanim);
            }
            // An empty result throws, so a category without attributes is never cached and the
            // caller shows the error instead of an empty editor.
            if (sonuc.Count == 0)
                throw new Exception("Trendyol bu kategori için özellik listesi döndürmedi.");
            return sonuc;
        }

        /// <summary>
        /// Fills the editor with one row per attribute definition, required ones first and then by
        /// name. Saved values that have no definition in this category are then appended as grey,
        /// read-only rows.
        /// </summary>
        private void OzellikleriDoldur(List<OzellikTanim> tanimlar, List<Tuple<long, string, long, string, string>> secimler)
        {
            _kategoriOzellikleri = tanimlar ?? new List<OzellikTanim>();
            dgvOzellik.Rows.Clear();
            // Aynı id'li tek satır sayılsın diye mevcut seçimler id'ye göre indekslenir
            var secimIdx = new Dictionary<long, Tuple<long, string, long, string, string>>();
            // The first saved row per attribute id wins, so duplicate ids cannot produce two rows
            // for one attribute.
            foreach (var s in secimler)
                if (!secimIdx.ContainsKey(s.Item1)) secimIdx[s.Item1] = s;

            foreach (var o in _kategoriOzellikleri.OrderByDescending(x => x.Required).ThenBy(x => x.AttributeName, StringComparer.CurrentCultureIgnoreCase))
            {
                Tuple<long, string, long, string, string>? secim = null;
                string deger = "";
                if (secimIdx.TryGetValue(o.AttributeId, out secim))
                    deger = string.IsNullOrWhiteSpace(secim.Item5) ? secim.Item4 : secim.Item5;
                var tur = o.AllowCustom ? "serbest metin"
                    : (o.Values == null || o.Values.Count == 0) ? "liste (boş)"
                    : "listeden (" + o.Values.Count.ToString("N0") + " seçenek)";
                if (o.Varianter) tur += ", varyant";
                int i = dgvOzellik.Rows.Add(o.AttributeName, o.Required ? "Evet" : "", deger, tur);
                // The definition in Tag marks the row as a real attribute. Rows without a Tag are
                // the leftover rows, which validation, highlighting and category transfer all
                // skip.
                dgvOzellik.Rows[i].Tag = o;
                // Listeden seçilen özelliklerde değer hücresi açılır liste olur
                if (!o.AllowCustom && o.Values != null && o.Values.Count > 0)
                    ListeHucresiKoy(dgvOzellik.Rows[i], o, deger);
                OzellikSatirRengi(dgvOzellik.Rows[i]);
            }
            // Trendyol'da bu kategoride bulunmayan özelliklerin kayıtları gri ve salt okunur gösterilir
            foreach (var s in secimler.Where(x => _kategoriOzellikleri.All(o => o.AttributeId != x.Item1)))
            {
                int i = dgvOzellik.Rows.Add(s.Item2, "", !string.IsNullOrWhiteSpace(s.Item5) ? s.Item5 : s.Item4,
                    "bu kategoride yok (kaydedilmez)");
                dgvOzellik.Rows[i].ReadOnly = true;
                dgvOzellik.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Highlights the value cell when a required attribute is empty, or when a list attribute
        /// holds text that is not among its allowed values. For example, "Kırmızı" on a color list
        /// that only contains "Kirmizi" is highlighted.
        /// </summary>
        private void OzellikSatirRengi(DataGridViewRow row)
        {
            if (row.Tag is not OzellikTanim o) return;
            var deger = S(row.Cells["cDeger"].Value).Trim();
            bool sorun = (o.Required && deger.Length == 0) ||
                (deger.Length > 0 && !o.AllowCustom && DegerBul(o, deger) == null);
            row.Cells["cDeger"].Style.BackColor = sorun ? Color.MistyRose : Color.Empty;
        }

        /// <summary>
        /// The first allowed value that equals the text after trimming, compared ignoring case in
        /// the current culture. Returns null when nothing matches or when no list was loaded.
        /// </summary>
        private static OzellikDegeri? DegerBul(OzellikTanim o, string deger)
        {
            if (o.Values == null) return null;
            var aranan = (deger ?? "").Trim();
            return o.Values.FirstOrDefault(v => string.Equals((v.Value ?? "").Trim(), aranan, StringComparison.CurrentCultureIgnoreCase));
        }

        private void DgvOzellik_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Metin kutusunda hazır değerler öneri olarak sunulur; kullanıcı
            // hem listeden seçebilir hem değeri elle yazabilir.
            if (e.Control is not TextBox tb || dgvOzellik.CurrentRow == null) return;
            // The grid reuses one TextBox for all text cells, so autocomplete is set when the row
            // has a value list and is explicitly switched off otherwise.
            if (dgvOzellik.CurrentRow.Tag is OzellikTanim o && o.Values != null && o.Values.Count > 0)
            {
                var kaynaklar = new AutoCompleteStringCollection();
                kaynaklar.AddRange(o.Values.Select(v => v.Value ?? "").Distinct().ToArray());
                tb.AutoCompleteCustomSource = kaynaklar;
                tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
                tb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            }
            else
            {
                tb.AutoCompleteMode = AutoCompleteMode.None;
                tb.AutoCompleteSource = AutoCompleteSource.None;
            }
        }

        /// <summary>
        /// Turns the value cell into a drop-down with a blank entry first and then the allowed
        /// values, with case-insensitive duplicates removed. A saved value missing from the list is
        /// appended, so it stays visible and gets highlighted.
        /// </summary>
        private static void ListeHucresiKoy(DataGridViewRow row, OzellikTanim o, string deger)
        {
            var hucre = new DataGridViewComboBoxCell
            {
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                MaxDropDownItems = 20,
                DropDownWidth = 420
            };
            var gorulen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            hucre.Items.Add("");                 // değer zorunlu olmayan özellikler için boş seçeneği
            gorulen.Add("");
            foreach (var d in o.Values ?? new List<OzellikDegeri>())
            {
                var v = (d.Value ?? "").Trim();
                if (gorulen.Add(v)) hucre.Items.Add(v);
            }
            var mevcut = (deger ?? "").Trim();
            // Trendyol'un listesinde artık olmayan kayıtlı değer de yutulmasın:
            // gösterilir ve geçerli olmadığı satır rengiyle belli edilir.
            var secili = hucre.Items.Cast<string>().FirstOrDefault(x => string.Equals(x, mevcut, StringComparison.CurrentCultureIgnoreCase));
            if (secili == null)
            {
                hucre.Items.Add(mevcut);
                secili = mevcut;
            }
            // The starting value kept in Tag is what CellValueChanged compares with, to tell a
            // real change from reselecting the same value.
            hucre.Tag = secili;                  // değişiklik kontrolü için ilk değer
            row.Cells["cDeger"] = hucre;
            hucre.Value = secili;
        }

        // DataGridView liste hücresini varsayılan olarak çift tıkla açar; tek tıkta açmak için
        // hücre düzenleme moduna alınır ve açılır liste açılır.
        private void ListeyiAc(int satir, int sutun)
        {
            if (satir < 0 || sutun != dgvOzellik.Columns["cDeger"].Index) return;
            var row = dgvOzellik.Rows[satir];
            if (row.ReadOnly || row.Cells[sutun] is not DataGridViewComboBoxCell) return;
            if (!dgvOzellik.IsCurrentCellInEditMode) dgvOzellik.BeginEdit(false);
            if (dgvOzellik.EditingControl is ComboBox cb && !cb.DroppedDown) cb.DroppedDown = true;
        }

        /// <summary>
        /// Lets the user pick another category from the local category vector table. Current values
        /// are carried over where they still fit. Nothing is saved here; the change only marks the
        /// editor dirty.
        /// </summary>
        private async Task KategoriDegistirAsync()
        {
            if (_duzenlenenSurum == null) return;
            var kategoriler = await Task.Run(() =>
            {
                var sonuc = new List<KeyValuePair<long, string>>();
                using var baglanti = Baglanti();
                baglanti.Open();
                using var cmd = new SQLiteCommand("SELECT DISTINCT category_id, full_path FROM trendyol_qwen_category_vectors WHERE IFNULL(full_path,'')<>'' ORDER BY full_path;", baglanti);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) sonuc.Add(new KeyValuePair<long, string>(L(rd[0]), S(rd[1])));
                return sonuc;
            });
            if (kategoriler.Count == 0)
            {
                MessageBox.Show(this, "Trendyol kategori listesi bu bilgisayarda yok (ürün bazlı eşleştirme ekranı bir kez çalışınca oluşur).",
                    "Kategori", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The picker returns null when cancelled; choosing the category that is already in the
            // editor is treated as no change.
            var secim = KategoriSecici.Sec(this, kategoriler, _duzenKategoriId);
            if (secim == null || secim.Value.Key == _duzenKategoriId) return;

            // Dolu değerler id ya da ada göre yeni kategorinin özelliklerine aktarılmaya çalışılır.
            var mevcut = dgvOzellik.Rows.Cast<DataGridViewRow>()
                .Select(r => new { Tag = r.Tag as OzellikTanim, Deger = S(r.Cells["cDeger"].Value).Trim() })
                .Where(x => x.Tag != null && x.Deger.Length > 0)
                .Select(x => Tuple.Create(x.Tag!.AttributeId, x.Tag.AttributeName, 0L, x.Deger, ""))
                .ToList();
            lblKategori.Text = "Yeni kategorinin özellikleri yükleniyor: " + secim.Value.Value;
            try
            {
                var tanimlar = await KategoriOzellikleriAsync(secim.Value.Key);
                var aktarim = new List<Tuple<long, string, long, string, string>>();
                foreach (var o in tanimlar)
                {
                    // Matching by id comes first and by name ignoring case second. For example, a
                    // "Renk" row with id 47 matches a new "Renk" with id 52 when no attribute in
                    // the new category has id 47.
                    var eslesen = mevcut.FirstOrDefault(x => x.Item1 == o.AttributeId)
                        ?? mevcut.FirstOrDefault(x => string.Equals(x.Item2, o.AttributeName, StringComparison.CurrentCultureIgnoreCase));
                    if (eslesen == null) continue;
                    // Değer serbest metinse ya da yeni özelliğin seçenekleri arasında varsa aktarılır
                    if (o.AllowCustom || DegerBul(o, eslesen.Item4) != null)
                        aktarim.Add(Tuple.Create(o.AttributeId, o.AttributeName, 0L, eslesen.Item4, ""));
                }
                // The editor's category changes only after the new definitions loaded; on failure
                // the old grid and category remain.
                _duzenKategoriId = secim.Value.Key;
                _duzenKategoriYolu = secim.Value.Value;
                OzellikleriDoldur(tanimlar, aktarim);
                lblKategori.Text = "Yeni kategori (kaydedilmedi): " + _duzenKategoriYolu + " (" + _duzenKategoriId
                    + ") · " + aktarim.Count.ToString() + " özellik değeri aktarıldı; kırmızı hücreleri doldurun.";
                // Dirty even when no value was carried over, because the category itself differs
                // from the saved version.
                _degisti = true;
                DuzenDugmeleri();
            }
            catch (Exception ex)
            {
                lblKategori.Text = "Kategori özellikleri alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Validates every real attribute row on the UI thread, asks for confirmation, then writes
        /// a new manually corrected version on a worker thread and reloads this product.
        /// </summary>
        private async Task KaydetAsync()
        {
            var u = _seciliUrun;
            var taban = _duzenlenenSurum;
            if (u == null || taban == null || !_degisti) return;

            // Arayüzden okunarak doğrulanır; Run içinde yalnız doğrulanmış hali yazılır.
            dgvOzellik.EndEdit();
            var secimler = new List<Tuple<OzellikTanim, OzellikDegeri?, string>>();
            var sorunlar = new List<string>();
            foreach (DataGridViewRow row in dgvOzellik.Rows)
            {
                if (row.Tag is not OzellikTanim o) continue; // bu kategoride olmayan eski değerler kaydedilmez
                var deger = S(row.Cells["cDeger"].Value).Trim();
                if (deger.Length == 0)
                {
                    if (o.Required) sorunlar.Add(o.AttributeName + ": zorunlu, boş bırakılamaz");
                    continue;
                }
                if (o.AllowCustom)
                {
                    // Free-text attributes keep the raw text in the third item with no value
                    // object; SurumKaydet stores it as custom_value.
                    secimler.Add(Tuple.Create<OzellikTanim, OzellikDegeri?, string>(o, null, deger));
                    continue;
                }
                // List attributes must resolve to an allowed value, and the resolved id and name
                // are what get stored.
                var dv = DegerBul(o, deger);
                if (dv == null)
                    sorunlar.Add(o.AttributeName + ": \"" + deger + "\" Trendyol'un izin verdiği değerlerden değil");
                else
                    secimler.Add(Tuple.Create<OzellikTanim, OzellikDegeri?, string>(o, dv, ""));
            }
            if (sorunlar.Count > 0)
            {
                // At most 15 problems are listed, so a category with many empty required fields
                // still fits in the message box.
                MessageBox.Show(this, "Kaydedilemedi:\n\n" + string.Join("\n", sorunlar.Take(15)),
                    "Eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show(this, u.Kod + " için yeni bir \"elle düzeltme\" sürümü kaydedilecek ve ürünün ana eşleştirmesi olacak."
                    + "\n\n• Kategori: " + _duzenKategoriYolu
                    + "\n• Bekleyen otomatik düzeltmeler iptal edilecek."
                    + "\n• Otomatik düzeltme bu ürünü artık değiştirmeyecek.\n\nDevam edilsin mi?",
                    "Elle düzeltme", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            btnKaydet.Enabled = false;
            var tedarikci = _yuklenenTedarikci!;
            var kategoriId = _duzenKategoriId;
            var kategoriYolu = _duzenKategoriYolu;
            // Compared with the base version before the write; variant mappings are copied only
            // when the category did not change.
            bool kategoriAyni = kategoriId == taban.KategoriId;
            try
            {
                int yeniVersiyon = await Task.Run(() => SurumKaydet(tedarikci, u.Kod, taban, kategoriId, kategoriYolu,
                    kategoriAyni, secimler));
                _degisti = false;
                lblDurum.Text = u.Kod + " V" + yeniVersiyon + " elle düzeltme olarak kaydedildi.";
                // Only this product is re-read, which refreshes its versions, flags and editor;
                // store statuses stay as loaded.
                await UrunuYenileAsync(tedarikci, u.Kod);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kaydedilemedi: " + ex.Message, "Eşleştirme", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                DuzenDugmeleri();
            }
        }

        /// <summary>
        /// In one transaction it demotes every existing version of the product, copies the base row
        /// as a new active ANA_ELLE version with the chosen category, writes the attribute choices,
        /// and copies variant mappings when the category is unchanged. The new version number is
        /// returned.
        /// </summary>
        private static int SurumKaydet(string tedarikci, string kod, SurumBilgi taban,
            long kategoriId, string kategoriYolu, bool kategoriAyni,
            List<Tuple<OzellikTanim, OzellikDegeri?, string>> secimler)
        {
            using var baglanti = Baglanti();
            baglanti.Open();
            using var trn = baglanti.BeginTransaction();

            // Yeni elle sürüm oluşturulur; eski sürümler pasifleşir, bekleyen tedaviler iptal edilir.
            int yeniVersiyon;
            // The next number is the maximum plus one within the transaction; versions 1 to 4 give
            // 5, and a product without rows would get 1.
            using (var cmd = new SQLiteCommand("SELECT IFNULL(MAX(versiyon),0)+1 FROM trendyol_urun_eslestirme WHERE tedarikci=@t AND urun_kodu=@u;", baglanti, trn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@u", kod);
                yeniVersiyon = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // Every version of the product becomes inactive. Statuses starting with ANA, including
            // ANA_ELLE itself, become ESKI_ANA, waiting corrections become IPTAL_ELLE, and all
            // other statuses are kept.
            using (var cmd = new SQLiteCommand(
                @"
UPDATE trendyol_urun_eslestirme
SET aktif=0,
    durum=CASE WHEN durum LIKE 'ANA%' THEN 'ESKI_ANA'
               WHEN durum IN ('TEDAVI_HAZIR','TEDAVI_GONDERILDI') THEN 'IPTAL_ELLE'
               ELSE durum END,
    guncelleme_tarihi=datetime('now','localtime')
WHERE tedarikci=@t AND urun_kodu=@u;", baglanti, trn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@u", kod);
                cmd.ExecuteNonQuery();
            }
            long yeniId;
            // Copies the base row's name, source category and origin fields, and overrides
            // version, Trendyol category, active flag and status. The correction store and reason
            // are cleared, so the new version carries no reason.
            using (var cmd = new SQLiteCommand(
                @"
INSERT INTO trendyol_urun_eslestirme
(tedarikci,urun_kodu,versiyon,urun_adi,sizin_kategoriniz,trendyol_kategori_id,trendyol_kategori_yolu,
 aktif,tedavi_magaza_id,tedavi_nedeni,durum,origin_code,origin_verified,tedavi_baslik,tedavi_aciklama)
SELECT tedarikci,urun_kodu,@v,urun_adi,sizin_kategoriniz,@cid,@cp,1,'','',@d,origin_code,origin_verified,tedavi_baslik,tedavi_aciklama
FROM trendyol_urun_eslestirme WHERE id=@taban;", baglanti, trn))
            {
                cmd.Parameters.AddWithValue("@v", yeniVersiyon);
                cmd.Parameters.AddWithValue("@cid", kategoriId);
                cmd.Parameters.AddWithValue("@cp", kategoriYolu ?? "");
                cmd.Parameters.AddWithValue("@d", "ANA_ELLE");
                cmd.Parameters.AddWithValue("@taban", taban.Id);
                // When the base row is missing, the throw leaves before Commit, so none of the
                // earlier changes in this transaction are committed.
                if (cmd.ExecuteNonQuery() != 1) throw new Exception("Temel sürüm bulunamadı.");
            }
            // The id of the row just inserted on this same connection, used as the parent id for
            // the attribute and variant rows.
            using (var cmd = new SQLiteCommand("SELECT last_insert_rowid();", baglanti, trn))
                yeniId = Convert.ToInt64(cmd.ExecuteScalar());

            foreach (var s in secimler)
            {
                var o = s.Item1;
                var dv = s.Item2;
                using var cmd = new SQLiteCommand(
                    @"
INSERT INTO trendyol_urun_eslestirme_detay
(eslestirme_id,attribute_id,attribute_name,required,allow_custom,slicer,varianter,attribute_value_id,attribute_value_name,custom_value)
VALUES(@e,@a,@an,@r,@ac,@s,@va,@vid,@vn,@cv);", baglanti, trn);
                cmd.Parameters.AddWithValue("@e", yeniId);
                cmd.Parameters.AddWithValue("@a", o.AttributeId);
                cmd.Parameters.AddWithValue("@an", o.AttributeName ?? "");
                cmd.Parameters.AddWithValue("@r", o.Required ? 1 : 0);
                cmd.Parameters.AddWithValue("@ac", o.AllowCustom ? 1 : 0);
                cmd.Parameters.AddWithValue("@s", o.Slicer ? 1 : 0);
                cmd.Parameters.AddWithValue("@va", o.Varianter ? 1 : 0);
                // A list value stores its id and name with custom_value NULL; a free-text value
                // stores only custom_value, with both value columns NULL.
                cmd.Parameters.AddWithValue("@vid", (object?)dv?.Id ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@vn", (object?)dv?.Value ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cv", dv != null ? DBNull.Value : (object)s.Item3);
                cmd.ExecuteNonQuery();
            }
            // Kategori değişmediyse varyant eşleştirmeleri yeni sürüme birebir taşınır.
            if (kategoriAyni)
            {
                // Copies every variant row of the base version to the new version unchanged. It is
                // skipped after a category change, because the old variant attributes may not
                // exist in the new category.
                using var cmd = new SQLiteCommand(
                    @"
INSERT INTO trendyol_urun_varyant_eslestirme
(eslestirme_id,varyant_barkod,sizin_varyant_1,sizin_varyant_2,attribute_1_id,attribute_1_name,value_1_id,value_1_name,custom_1_value,
 attribute_2_id,attribute_2_name,value_2_id,value_2_name,custom_2_value)
SELECT @yeni,varyant_barkod,sizin_varyant_1,sizin_varyant_2,attribute_1_id,attribute_1_name,value_1_id,value_1_name,custom_1_value,
       attribute_2_id,attribute_2_name,value_2_id,value_2_name,custom_2_value
FROM trendyol_urun_varyant_eslestirme WHERE eslestirme_id=@eski;", baglanti, trn);
                cmd.Parameters.AddWithValue("@yeni", yeniId);
                cmd.Parameters.AddWithValue("@eski", taban.Id);
                cmd.ExecuteNonQuery();
            }
            trn.Commit();
            return yeniVersiyon;
        }

        /// <summary>
        /// Re-reads all versions of one product after a save and recomputes its active version,
        /// manual flag and waiting count. It then refills the history and the editor and rebuilds
        /// the grid under the selection guard.
        /// </summary>
        private async Task UrunuYenileAsync(string tedarikci, string kod)
        {
            var surumler = await Task.Run(() =>
            {
                var sonuc = new List<SurumBilgi>();
                using var baglanti = Baglanti();
                baglanti.Open();
                using var cmd = new SQLiteCommand(
                    @"
SELECT id, versiyon, urun_adi, trendyol_kategori_id, trendyol_kategori_yolu, aktif, durum, tedavi_magaza_id, tedavi_nedeni, kayit_tarihi
FROM trendyol_urun_eslestirme WHERE tedarikci=@t AND urun_kodu=@u ORDER BY versiyon;", baglanti);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                cmd.Parameters.AddWithValue("@u", kod);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    sonuc.Add(new SurumBilgi
                    {
                        Id = L(rd["id"]),
                        Versiyon = (int)L(rd["versiyon"]),
                        UrunAdi = S(rd["urun_adi"]),
                        KategoriId = L(rd["trendyol_kategori_id"]),
                        KategoriYolu = S(rd["trendyol_kategori_yolu"]),
                        Aktif = L(rd["aktif"]) == 1,
                        Durum = S(rd["durum"]),
                        TedaviMagaza = S(rd["tedavi_magaza_id"]),
                        TedaviNedeni = S(rd["tedavi_nedeni"]),
                        Tarih = S(rd["kayit_tarihi"])
                    });
                return sonuc;
            });
            // The lookup is by code, in case a Listele replaced the list during the await; the
            // re-read versions are applied to whichever object now has that code.
            var u = _urunler.FirstOrDefault(x => x.Kod == kod);
            if (u == null) return;
            u.Surumler = surumler;
            u.Aktif = surumler.Where(x => x.Aktif).OrderByDescending(x => x.Versiyon).FirstOrDefault();
            u.ElleDuzeltilmis = u.Aktif != null && u.Aktif.Durum == "ANA_ELLE";
            u.BekleyenDuzeltme = surumler.Count(x => x.Durum == "TEDAVI_HAZIR" || x.Durum == "TEDAVI_GONDERILDI");
            SurumleriDoldur(u);
            await DuzenlemeyiYukleAsync();
            _secimYukleniyor = true;
            try { FiltreUygula(); }
            finally { _secimYukleniyor = false; }
        }

        /// <summary>
        /// Opens the send card for the open product and the loaded supplier as an owned, non-modal
        /// window, so the user can continue in this form.
        /// </summary>
        private void KartiAc()
        {
            if (_seciliUrun == null || string.IsNullOrWhiteSpace(_yuklenenTedarikci)) return;
            new Urun_gonderim_karti(_seciliUrun.Kod, _yuklenenTedarikci).Show(this);
        }
    }
}
