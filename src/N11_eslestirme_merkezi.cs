/*
 * Loads one supplier's N11 product-level category mappings from local SQLite files. It merges in
 * per-store rejection history, manual-fix markers, variant barcodes, catalog links and listing
 * statuses, and shows one colour-coded row per product. VeriyiOku reads everything off the UI
 * thread into UrunOzet objects. FiltreUygula rebuilds the grid through Gorunum, and a selection
 * fills the detail tabs and loads the newest version's attributes for editing. Edit state is
 * shared through _seciliUrun, _duzenlenenSurum, _duzenKategoriId, _duzenKategoriYolu and _degisti.
 * Saves go through SurumKaydet, which writes a new version in one transaction, after which
 * UrunuYenileAsync re-reads that product.
 */
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// N11 ürünlerinin eşleştirme ve gönderim durumunu görüp düzeltebilme merkezi.
    ///
    /// Ürünleri tek renk kodlu listede toplar: elle bakılacak / reddedildi / onay bekliyor /
    /// askıda / elle düzeltilmiş / kataloğa bağlı / satışta / mağazada yok. Bir ürünü seçince altta
    /// eşleştirmesi, mağaza durumları ve sürüm geçmişi açılır; kategori ve özellikler elle
    /// düzeltilip yeni sürüm olarak kaydedilebilir ya da ürün N11 kataloğundaki bir ürüne bağlanabilir.
    /// </summary>
    public class N11_eslestirme_merkezi : Form
    {
        /// <summary>
        /// One HttpClient is shared by every instance of the form for attribute requests; a request
        /// running past two minutes is cancelled and surfaces as an exception in the awaiting
        /// caller.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>
        /// Service that returns the store list as JSON with a "magazalar" array;
        /// MagazalariYukleAsync takes store names and API key pairs from it.
        /// </summary>
        private const string MagazaUrl =
            "https://www.magaza-paneli.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
        /// <summary>
        /// Rejection count at which a store counts as exhausted. Gorunum uses it, together with the
        /// store having rejected every version, to raise a product to "Elle bakılacak". The store
        /// tab shows usage against it, e.g. "3 / 5".
        /// </summary>
        private const int MagazaBasinaAzamiDeneme = 5;

        /// <summary>
        /// One row of urun_bazli_kategori_eslestirme. Id fetches the attribute details and serves
        /// as the base when a new version is saved. RedMagazalari collects, without duplicates, the
        /// store ids whose rejection history names this version number.
        /// </summary>
        private sealed class SurumBilgi
        {
            public long Id, KategoriId;
            public int Versiyon;
            public string UrunAdi, KategoriYolu, Tarih;
            public List<string> RedMagazalari = new List<string>();
        }

        /// <summary>
        /// Per-store state of one product. Durum and Oncelik come from the store's listing status,
        /// or from rejection history when no listing matched. RedMetni and RedTarihi hold the last
        /// rejection row read, and RedSayisi counts all rejection rows for that store.
        /// </summary>
        private sealed class MagazaDurum
        {
            public string MagazaId, Durum, RedMetni, RedTarihi;
            public int Oncelik, RedSayisi;
        }

        /// <summary>
        /// Everything known about one product code of the loaded supplier; ElleSurum is the version
        /// number recorded as a manual fix, 0 when there is none.
        /// </summary>
        private sealed class UrunOzet
        {
            public string Kod, Ad;
            public int ElleSurum;
            /// <summary>
            /// Recomputed on each access by sorting Surumler; it is null only for an empty list,
            /// and VeriyiOku creates a product only when it reads its first version row.
            /// </summary>
            public SurumBilgi SonSurum
            {
                get { return Surumler.OrderByDescending(s => s.Versiyon).FirstOrDefault(); }
            }
            public List<SurumBilgi> Surumler = new List<SurumBilgi>();
            public List<string> Varyantlar = new List<string>();
            /// <summary>
            /// Catalog links keyed by the code they were saved under (the main product code or a
            /// variant barcode), valued as (catalog id, catalog title).
            /// </summary>
            public Dictionary<string, Tuple<long, string>> Kataloglar = new Dictionary<string, Tuple<long, string>>(StringComparer.Ordinal);
            public Dictionary<string, MagazaDurum> Magazalar = new Dictionary<string, MagazaDurum>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One allowed value of a category attribute, with the value id that is written to saved
        /// detail rows.
        /// </summary>
        public sealed class OzellikDegeri
        {
            public long Id;
            public string Value;
        }

        /// <summary>
        /// A category attribute parsed by OzellikleriAyikla. AllowCustom decides whether free text
        /// is accepted; otherwise an entered value must match one of Values case-insensitively.
        /// Order, Variant and Slicer are only copied into saved detail rows.
        /// </summary>
        public sealed class OzellikTanim
        {
            public long AttributeId;
            public string AttributeName;
            public bool Required, AllowCustom, Variant, Slicer;
            public int Order;
            public List<OzellikDegeri> Values = new List<OzellikDegeri>();
        }

        /// <summary>
        /// A store's code rewriting settings, used to turn a local product or variant code into the
        /// stock code the store listed. With Rastgele set, On and Arka are ignored and YeniKodlar
        /// maps each original code to its generated one.
        /// </summary>
        private sealed class KodAyari
        {
            public string On = "", Arka = "";
            public bool VaryantDegissin, Rastgele;
            public Dictionary<string, string> YeniKodlar = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private ComboBox cmbTedarikci, cmbMagaza, cmbDurum, cmbNeden;
        private TextBox txtAra;
        private Button btnListele, btnKategori, btnKaydet, btnGeriAl, btnKart;
        private Button btnKatalog, btnKatalogKaldir;
        private Label lblDurum, lblOzet, lblUrun, lblKategori, lblKatalog, lblDuzenNot;
        private DataGridView dgv, dgvOzellik, dgvMagaza, dgvSurum;
        private PictureBox picResim;
        private SplitContainer bolme;
        private TableLayoutPanel ust;
        /// <summary>
        /// Store id to display name; filled from the web service first, then gaps are filled from
        /// names parsed out of the local store-supplier selections.
        /// </summary>
        private readonly Dictionary<string, string> _magazaAdlari = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Widths the user dragged, by column name. FiltreUygula replaces the DataSource on every
        /// filter, which recreates the columns, so widths are reapplied from here.
        /// </summary>
        private readonly Dictionary<string, int> _listeGenislikleri = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// API key pairs of stores; only the first pair is used for attribute and catalog requests,
        /// and an empty list makes both unavailable.
        /// </summary>
        private readonly List<Tuple<string, string>> _magazaAnahtarlari = new List<Tuple<string, string>>();
        /// <summary>
        /// Debounce for the search box: each keystroke restarts the 400 ms timer, so filtering runs
        /// once after typing pauses.
        /// </summary>
        private Timer _aramaGecikmesi;
        /// <summary>
        /// Product list for _yuklenenTedarikci; replaced whole by ListeleAsync and patched one
        /// entry at a time by UrunuYenileAsync.
        /// </summary>
        private List<UrunOzet> _urunler = new List<UrunOzet>();
        private string _yuklenenTedarikci;
        /// <summary>
        /// Store names parsed by the last VeriyiOku; written on the worker thread and read by
        /// ListeleAsync after the await returns.
        /// </summary>
        private Dictionary<string, string> _okunanMagazaAdlari = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// _yukleniyor blocks a second listing while one runs. _secimYukleniyor makes
        /// SecimDegistiAsync ignore selection events raised by programmatic grid rebuilds.
        /// </summary>
        private bool _yukleniyor, _secimYukleniyor;
        private UrunOzet _seciliUrun;
        /// <summary>
        /// Version the attribute grid was loaded from and the base for saving; null while loading
        /// or with no product selected, which disables the edit buttons.
        /// </summary>
        private SurumBilgi _duzenlenenSurum;
        /// <summary>
        /// Category being edited; set to the base version's category on load, and changed before
        /// saving only by KategoriDegistirAsync or reset by KatalogBaglaAsync.
        /// </summary>
        private long _duzenKategoriId;
        private string _duzenKategoriYolu;
        private List<OzellikTanim> _kategoriOzellikleri = new List<OzellikTanim>();
        /// <summary>
        /// Set when the attribute grid or category differs from what was loaded; enables Kaydet and
        /// Geri Al and triggers the discard prompts.
        /// </summary>
        private bool _degisti;

        private const string EslestirmeDb = "urun_bazli_kategori_eslestirme.sqlite";
        private const string N11Db = "n11.sqlite";
        private const string OpencartDb = "opencartdb.sqlite";

        /// <summary>
        /// Builds the controls, then on Load reads suppliers and the store list in that order.
        /// Closing with unsaved edits asks first, and answering No cancels the close.
        /// </summary>
        public N11_eslestirme_merkezi()
        {
            ArayuzKur();
            Load += async (s, e) =>
            {
                await TedarikcileriYukleAsync();
                await MagazalariYukleAsync();
            };
            FormClosing += (s, e) =>
            {
                if (_degisti && MessageBox.Show(this,
                        "Kaydedilmemiş eşleştirme değişikliği var. Kaydetmeden kapatılsın mı?", "N11 Eşleştirme",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// Database files are resolved next to the executable rather than the working directory.
        /// </summary>
        private static string Yol(string dosya)
        {
            return Path.Combine(Application.StartupPath, dosya);
        }

        /// <summary>
        /// Each caller opens its own connection. WAL journaling plus a 15 000 ms busy timeout lets
        /// these reads and writes wait for locks held by other connections instead of failing at
        /// once.
        /// </summary>
        private static SQLiteConnection Baglanti(string dosya)
        {
            // Query Only DEGIL: geri alma ve elle duzeltme ayni veritabanina yazar.
            return new SQLiteConnection("Data Source=" + Yol(dosya) +
                ";Version=3;Journal Mode=WAL;BusyTimeout=15000;");
        }

        /// <summary>
        /// Lays out the filter bar (two wrapping rows and a hint label) above a horizontal splitter
        /// whose upper half is the product grid and lower half the detail panel.
        /// </summary>
        private void ArayuzKur()
        {
            Text = "N11 Eşleştirme ve Düzeltme";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 880);
            MinimumSize = new Size(900, 600);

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
            btnListele.Click += async (s, e) => { await ListeleAsync(); };
            satir1.Controls.Add(btnListele);
            lblDurum = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(14, 8, 0, 0)
            };
            satir1.Controls.Add(lblDurum);

            var satir2 = YeniSatir();
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            cmbMagaza.SelectedIndexChanged += (s, e) => FiltreUygula();
            satir2.Controls.Add(Cift(Etiket("Mağaza:", 0), cmbMagaza));

            cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            cmbDurum.Items.AddRange(new object[]
            {
                "Hepsi", "Sorunlu (reddedilen / elle bakılacak)", "Elle bakılacak", "Reddedildi", "Onay bekliyor",
                "Askıda", "Elle düzeltilmiş", "Kataloğa bağlı", "Satışta", "Mağazada yok"
            });
            // Starts on the "Sorunlu" filter, so the first listing shows only rejected and
            // manual-review products.
            cmbDurum.SelectedIndex = 1;
            cmbDurum.SelectedIndexChanged += (s, e) => FiltreUygula();
            satir2.Controls.Add(Cift(Etiket("Durum:", 14), cmbDurum));

            cmbNeden = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
            cmbNeden.Items.AddRange(new object[]
            {
                "Hepsi", "Ürün grubu uyumsuz", "Katalogda var", "Kategori", "Bilgi eksik", "Görsel",
                "Yasaklı kelime", "Diğer"
            });
            cmbNeden.SelectedIndex = 0;
            cmbNeden.SelectedIndexChanged += (s, e) => FiltreUygula();
            satir2.Controls.Add(Cift(Etiket("Red nedeni:", 14), cmbNeden));

            txtAra = new TextBox { Width = 220 };
            _aramaGecikmesi = new Timer { Interval = 400 };
            _aramaGecikmesi.Tick += (s, e) => { _aramaGecikmesi.Stop(); FiltreUygula(); };
            txtAra.TextChanged += (s, e) =>
            {
                _aramaGecikmesi.Stop();
                _aramaGecikmesi.Start();
            };
            satir2.Controls.Add(Cift(Etiket("Ara (kod / ad):", 14), txtAra));

            lblOzet = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 4, 3, 4),
                Text = "Tedarikçi seçip \"Listele\"ye basın. Bir ürüne tıklayınca aşağıda eşleştirmesi, " +
                       "mağaza durumları ve sürümleri açılır; kategori ve özellikleri değiştirip kaydedebilir, " +
                       "ürünü N11 kataloğundaki bir ürüne bağlayabilirsiniz."
            };
            // Etiket tek satira sigmasin diye genisligi formla beraber dar tut.
            ust.Controls.Add(satir1, 0, 0);
            ust.Controls.Add(satir2, 0, 1);
            ust.Controls.Add(lblOzet, 0, 2);
            ust.SizeChanged += (s, e) => lblOzet.MaximumSize = new Size(Math.Max(200, ust.ClientSize.Width - 30), 0);

            dgv = YeniTablo();
            dgv.MultiSelect = true;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Remembers width changes; this also fires when FiltreUygula assigns widths, which
            // re-stores the same values.
            dgv.ColumnWidthChanged += (s, e) => _listeGenislikleri[e.Column.Name] = e.Column.Width;
            // Selection changes load the chosen product's details; the handler returns early while
            // _secimYukleniyor is set or the same product is still selected.
            dgv.SelectionChanged += async (s, e) => await SecimDegistiAsync();
            dgv.CellFormatting += Dgv_CellFormatting;

            bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            bolme.Panel1.Controls.Add(dgv);
            bolme.Panel2.Controls.Add(DetayPaneliKur());
            Shown += (s, e) =>
            {
                // SplitterDistance throws if the value does not fit the current size, so the
                // initial 48 % split (at least 160 px) is tried after the form is shown and any
                // failure is ignored.
                try { bolme.SplitterDistance = Math.Max(160, (int)(bolme.Height * 0.48)); } catch { }
            };

            // The filling splitter is added before the top-docked bar, so the bar claims its
            // height first and the splitter fills what remains.
            Controls.Add(bolme);
            Controls.Add(ust);
        }

        /// <summary>
        /// Builds the lower panel: picture, product and category labels, action buttons, and three
        /// tabs for editable attributes, per-store status and version history. DuzenDugmeleri at
        /// the end leaves the buttons disabled until a product and version are loaded.
        /// </summary>
        private Control DetayPaneliKur()
        {
            var panel = new Panel { Dock = DockStyle.Fill };

            var ozet = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Padding = new Padding(8, 6, 8, 2)
            };
            ozet.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            ozet.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            picResim = new PictureBox
            {
                Width = 88,
                Height = 88,
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 8, 0),
                ErrorImage = null
            };
            var sag = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            lblUrun = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold),
                Text = "Ürün seçilmedi"
            };
            lblKategori = new Label { AutoSize = true, UseMnemonic = false, ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 2) };
            lblKatalog = new Label { AutoSize = true, UseMnemonic = false, ForeColor = Color.DimGray, Margin = new Padding(3, 0, 3, 2) };
            var butonlar = YeniSatir();
            btnKategori = Dugme("Kategoriyi Değiştir...", 0);
            btnKategori.Click += async (s, e) => await KategoriDegistirAsync();
            btnKaydet = Dugme("Kaydet (elle düzeltme)", 6);
            btnKaydet.Font = new Font(Font, FontStyle.Bold);
            btnKaydet.Click += async (s, e) => await KaydetAsync();
            btnGeriAl = Dugme("Değişiklikleri Geri Al", 6);
            btnGeriAl.Click += async (s, e) => await DuzenlemeyiYukleAsync();
            btnKatalog = Dugme("N11 Kataloğunda Ara / Bağla...", 6);
            btnKatalog.Click += async (s, e) => await KatalogBaglaAsync();
            btnKatalogKaldir = Dugme("Katalog Bağlantısını Kaldır", 6);
            btnKatalogKaldir.Click += async (s, e) => await KatalogKaldirAsync();
            btnKart = Dugme("Gönderim Kartını Aç", 18);
            btnKart.Click += (s, e) => KartiAc();
            butonlar.Controls.AddRange(new Control[]
                { btnKategori, btnKaydet, btnGeriAl, btnKatalog, btnKatalogKaldir, btnKart });
            lblDuzenNot = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 2, 3, 2),
                Text = "Kaydedince yeni bir \"elle düzeltme\" sürümü oluşur; N11 her mağazada henüz reddedilmemiş en yeni " +
                       "sürümü kullandığı için bütün mağazalarda bu sürüm denenir. Elle düzeltilmiş ürüne otomatik düzeltme yapılmaz."
            };
            sag.Controls.AddRange(new Control[] { lblUrun, lblKategori, lblKatalog, butonlar, lblDuzenNot });
            sag.SizeChanged += (s, e) => lblDuzenNot.MaximumSize = new Size(Math.Max(200, sag.ClientSize.Width - 10), 0);
            ozet.Controls.Add(picResim, 0, 0);
            ozet.Controls.Add(sag, 1, 0);

            var sekmeler = new TabControl { Dock = DockStyle.Fill };
            var sekmeEslestirme = new TabPage("Eşleştirme (düzenlenebilir)");
            var sekmeMagaza = new TabPage("Mağazalardaki durum");
            var sekmeSurum = new TabPage("Sürüm geçmişi");

            dgvOzellik = YeniTablo();
            dgvOzellik.ReadOnly = false;
            dgvOzellik.SelectionMode = DataGridViewSelectionMode.CellSelect;
            dgvOzellik.EditMode = DataGridViewEditMode.EditOnEnter;
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "cOzellik", HeaderText = "Özellik", ReadOnly = true, FillWeight = 30 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "cZorunlu", HeaderText = "Zorunlu", ReadOnly = true, FillWeight = 10 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "cDeger", HeaderText = "Değer", FillWeight = 45 });
            dgvOzellik.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "cTur", HeaderText = "Değer türü", ReadOnly = true, FillWeight = 20 });
            dgvOzellik.EditingControlShowing += DgvOzellik_EditingControlShowing;
            // Grid data errors, such as a combo value that is not among the cell's items, are
            // swallowed instead of raising an exception dialog.
            dgvOzellik.DataError += (s, e) => { e.ThrowException = false; e.Cancel = false; };
            // A single click on a list-valued cell opens its drop-down through ListeyiAc.
            dgvOzellik.CellClick += (s, e) => ListeyiAc(e.RowIndex, e.ColumnIndex);
            dgvOzellik.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // A combo pick is committed immediately, so CellValueChanged fires on the pick and
                // not only when the cell is left.
                if (dgvOzellik.IsCurrentCellDirty && dgvOzellik.CurrentCell is DataGridViewComboBoxCell)
                    dgvOzellik.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            dgvOzellik.CellValueChanged += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != dgvOzellik.Columns["cDeger"].Index) return;
                var hucre = dgvOzellik.Rows[e.RowIndex].Cells[e.ColumnIndex];
                // Text cells mark the grid changed on any edit. Combo cells do so only when the
                // value differs from the initial value kept in the cell's Tag, so re-picking the
                // loaded value is not a change. The row colour is refreshed either way.
                if (!(hucre is DataGridViewComboBoxCell) || S(hucre.Value) != S(hucre.Tag)) { _degisti = true; DuzenDugmeleri(); }
                OzellikSatirRengi(dgvOzellik.Rows[e.RowIndex]);
            };

            sekmeEslestirme.Controls.Add(dgvOzellik);

            dgvMagaza = YeniTablo();
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "mMagaza", HeaderText = "Mağaza", FillWeight = 22 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "mDurum", HeaderText = "Durum", FillWeight = 16 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "mNeden", HeaderText = "Son red nedeni", FillWeight = 50 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "mTarih", HeaderText = "Red tarihi", FillWeight = 12 });
            dgvMagaza.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "mHak", HeaderText = "Kullanılan deneme", FillWeight = 10 });
            sekmeMagaza.Controls.Add(dgvMagaza);

            dgvSurum = YeniTablo();
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "sSurum", HeaderText = "Sürüm", FillWeight = 6 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "sTarih", HeaderText = "Tarih", FillWeight = 12 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "sKategori", HeaderText = "N11 kategorisi", FillWeight = 34 });
            dgvSurum.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "sRed", HeaderText = "Reddeden mağazalar", FillWeight = 40 });
            sekmeSurum.Controls.Add(dgvSurum);

            sekmeler.TabPages.AddRange(new[] { sekmeEslestirme, sekmeMagaza, sekmeSurum });
            panel.Controls.Add(sekmeler);
            panel.Controls.Add(ozet);
            DuzenDugmeleri();
            return panel;
        }

        /// <summary>
        /// Shared setup: read-only, full-row-select grid with fill-sized columns; callers override
        /// ReadOnly, selection or sizing where needed.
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
        /// Keeps a label and its input in a non-wrapping panel, so the wrapping row cannot split
        /// them across lines.
        /// </summary>
        private static FlowLayoutPanel Cift(Label etiket, Control kutu)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0),
                Controls = { etiket, kutu }
            };
        }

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

        #region Yardımcılar

        /// <summary>
        /// Null and DBNull both become an empty string; database and JSON values below pass through
        /// this.
        /// </summary>
        private static string S(object o)
        {
            return o == null || o == DBNull.Value ? "" : o.ToString();
        }

        /// <summary>
        /// Parses through S, so null, DBNull, non-numeric text and out-of-range numbers all yield
        /// 0; e.g. "12" → 12, "12.5" → 0.
        /// </summary>
        private static long L(object o)
        {
            long sonuc;
            return long.TryParse(S(o), out sonuc) ? sonuc : 0;
        }

        /// <summary>
        /// Accepts "evet", "1" or "true" in any case with surrounding spaces; anything else is
        /// false.
        /// </summary>
        private static bool Evet(object o)
        {
            var d = S(o).Trim().ToLowerInvariant();
            return d == "evet" || d == "1" || d == "true";
        }

        /// Turkce harfsiz kucuk harf + bosluk sadelestirme: red nedeni gruplandirmasi buna dayanir.
        private static string Sade(string metin)
        {
            var d = (metin ?? "").Trim()
                .Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant().Replace('ı', 'i')
                .Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
            return Regex.Replace(d, @"\s+", " ");
        }

        /// <summary>
        /// Shows "name (id)" when a non-blank name is known, otherwise the bare id; a blank id
        /// gives an empty string.
        /// </summary>
        private string MagazaAdi(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "";
            string ad;
            return _magazaAdlari.TryGetValue(id, out ad) && !string.IsNullOrWhiteSpace(ad)
                ? ad + " (" + id + ")" : id;
        }

        #endregion

        /// <summary>
        /// Reads the distinct non-empty N11 suppliers off the UI thread; a missing database file
        /// yields an empty list rather than an error. The first supplier is preselected.
        /// </summary>
        private async Task TedarikcileriYukleAsync()
        {
            try
            {
                var liste = await Task.Run(() =>
                {
                    var sonuc = new List<string>();
                    if (!File.Exists(Yol(EslestirmeDb))) return sonuc;
                    using (var baglanti = Baglanti(EslestirmeDb))
                    {
                        baglanti.Open();
                        const string sql = "SELECT DISTINCT tedarikci FROM urun_bazli_kategori_eslestirme " +
                                           "WHERE platform='N11' AND IFNULL(tedarikci,'')<>'' ORDER BY tedarikci;";
                        using (var komut = new SQLiteCommand(sql, baglanti))
                        using (var okuyucu = komut.ExecuteReader())
                            while (okuyucu.Read()) sonuc.Add(S(okuyucu[0]));
                    }
                    return sonuc;
                });
                cmbTedarikci.Items.Clear();
                foreach (var t in liste) cmbTedarikci.Items.Add(t);
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
                lblDurum.Text = liste.Count == 0 ? "Henüz N11 ürün bazlı eşleştirme yok."
                    : liste.Count + " tedarikçi bulundu.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Tedarikçiler okunamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Fetches the store list with the session token. Entries without an id are skipped, and a
        /// key pair is kept only when both parts are non-blank.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            try
            {
                var metin = await OturumServisi.TokenluGetirAsync(MagazaUrl);
                var diziJ = JObject.Parse(metin)["magazalar"] as JArray ?? new JArray();
                foreach (var j in diziJ)
                {
                    var id = S(j["magaza_id"]).Trim();
                    if (id.Length == 0) continue;
                    _magazaAdlari[id] = S(j["magaza_adi"]).Trim();
                    var anahtar = S(j["app_key"]).Trim();
                    var gizli = S(j["app_secret"]).Trim();
                    if (anahtar.Length > 0 && gizli.Length > 0)
                        _magazaAnahtarlari.Add(Tuple.Create(anahtar, gizli));
                }
            }
            catch
            {
                // Ad çözümü olmadan da çalışır; mağaza numarası gösterilir.
            }
        }

        /// <summary>
        /// Re-reads everything for the selected supplier. It does nothing while a load runs or no
        /// supplier is selected, and it asks before discarding unsaved edits.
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
                var sonuc = await Task.Run(() => VeriyiOku(tedarikci));
                _urunler = sonuc;
                _yuklenenTedarikci = tedarikci;
                // The old selection belongs to the previous read; it is dropped so the rebuilt
                // list selects and loads a product from the new data.
                _seciliUrun = null;
                _degisti = false;
                DuzenDugmeleri();
                // Names from the local selection table only fill gaps; names from the web service
                // keep precedence.
                foreach (var cift in _okunanMagazaAdlari)
                    if (!_magazaAdlari.ContainsKey(cift.Key) && cift.Value.Length > 0) _magazaAdlari[cift.Key] = cift.Value;
                // Rebuilding the store combo sets its SelectedIndex, which normally fires
                // FiltreUygula; the call below then builds the grid with the final filters.
                MagazaListesiniDoldur();
                FiltreUygula();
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

        /// Urunun ya da varyantin mağazaya giden kodu.
        private static string KodDonustur(string kod, KodAyari a, bool varyant)
        {
            // Without settings the code passes through, and variants keep their barcode unless the
            // store also rewrites variants. In random mode the generated code is looked up,
            // falling back to the original. Otherwise prefix and suffix are added, e.g. On "AB",
            // Arka "-X", code "123" → "AB123-X".
            if (a == null) return kod;
            if (varyant && !a.VaryantDegissin) return kod;
            if (a.Rastgele)
            {
                string yeni;
                return a.YeniKodlar.TryGetValue(kod, out yeni) ? yeni : kod;
            }
            return a.On + kod + a.Arka;
        }

        /// <summary>
        /// Builds the product list for one supplier from three databases. The mapping DB supplies
        /// versions, rejection history, manual-fix markers and catalog links. The OpenCart DB
        /// supplies variant barcodes, store selections and code settings. The N11 DB supplies
        /// generated codes and listing statuses. It touches no controls, so it can run inside
        /// Task.Run, but it does write _okunanMagazaAdlari.
        /// </summary>
        private List<UrunOzet> VeriyiOku(string tedarikci)
        {
            var eslestirme = new Dictionary<string, UrunOzet>(StringComparer.Ordinal);
            using (var baglanti = Baglanti(EslestirmeDb))
            {
                baglanti.Open();
                // Creates the two tables this form owns if they are absent, so the later SELECTs
                // on them do not fail on a fresh database.
                foreach (var ara in new[]
                {
                    "\nCREATE TABLE IF NOT EXISTS n11_elle_duzeltme\n" +
                    "(\n    tedarikci TEXT NOT NULL,\n    urun_kodu TEXT NOT NULL,\n    versiyon INTEGER NOT NULL,\n" +
                    "    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n    PRIMARY KEY(tedarikci, urun_kodu)\n);",
                    "\nCREATE TABLE IF NOT EXISTS n11_katalog_baglama\n" +
                    "(\n    tedarikci TEXT NOT NULL,\n    kod TEXT NOT NULL,\n    catalog_id INTEGER NOT NULL,\n" +
                    "    katalog_basligi TEXT,\n    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),\n    PRIMARY KEY(tedarikci, kod)\n);"
                })
                    using (var komut = new SQLiteCommand(ara, baglanti)) komut.ExecuteNonQuery();
                // Versions indexed by "code|version", so rejection rows, which name a version
                // number, can be attached to the right version.
                var surumDict = new Dictionary<string, SurumBilgi>(StringComparer.Ordinal);
                const string sql = @"
SELECT id, urun_kodu, versiyon, urun_adi, pazaryeri_kategori_id, pazaryeri_kategori_tam_yolu, kayit_tarihi
FROM urun_bazli_kategori_eslestirme WHERE platform='N11' AND tedarikci=@t ORDER BY urun_kodu, versiyon;";
                using (var komut = new SQLiteCommand(sql, baglanti))
                {
                    komut.Parameters.AddWithValue("@t", tedarikci);
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            var kod = S(okuyucu.GetValue(1));
                            UrunOzet u;
                            if (!eslestirme.TryGetValue(kod, out u))
                                eslestirme[kod] = u = new UrunOzet { Kod = kod };
                            var surum = new SurumBilgi
                            {
                                Id = L(okuyucu.GetValue(0)),
                                Versiyon = (int)L(okuyucu.GetValue(2)),
                                UrunAdi = S(okuyucu.GetValue(3)),
                                KategoriId = L(okuyucu.GetValue(4)),
                                KategoriYolu = S(okuyucu.GetValue(5)),
                                Tarih = S(okuyucu.GetValue(6))
                            };
                            u.Surumler.Add(surum);
                            surumDict[kod + "|" + surum.Versiyon] = surum;
                        }
                }
                // The displayed product name is taken from the newest version.
                foreach (var x in eslestirme.Values) { var s = x.SonSurum; x.Ad = s == null ? "" : s.UrunAdi; }

                // Rejection rows for codes without a mapping are skipped. Rows come in id order,
                // so each store's RedMetni and RedTarihi end as its latest rejection while
                // RedSayisi counts every row. A row naming an unknown version still counts for the
                // store.
                using (var komut = new SQLiteCommand(
                    "SELECT magaza_id, urun_kodu, versiyon, reject_info, kayit_tarihi FROM n11_magaza_red_gecmisi WHERE tedarikci=@t ORDER BY id;", baglanti))
                {
                    komut.Parameters.AddWithValue("@t", tedarikci);
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            UrunOzet u;
                            var kod = S(okuyucu.GetValue(1));
                            if (!eslestirme.TryGetValue(kod, out u)) continue;
                            var magazaId = S(okuyucu.GetValue(0));
                            var kayit = MagazaKaydi(u, magazaId);
                            kayit.RedMetni = S(okuyucu.GetValue(3));
                            kayit.RedTarihi = S(okuyucu.GetValue(4));
                            kayit.RedSayisi++;
                            SurumBilgi surum;
                            if (surumDict.TryGetValue(kod + "|" + L(okuyucu.GetValue(2)), out surum))
                                if (!surum.RedMagazalari.Contains(magazaId)) surum.RedMagazalari.Add(magazaId);
                        }
                }
                // The manual-fix version of a product; the table's primary key allows one row per
                // supplier and code.
                using (var komut = new SQLiteCommand("SELECT urun_kodu, versiyon FROM n11_elle_duzeltme WHERE tedarikci=@t;", baglanti))
                {
                    komut.Parameters.AddWithValue("@t", tedarikci);
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            UrunOzet u;
                            if (eslestirme.TryGetValue(S(okuyucu.GetValue(0)), out u)) u.ElleSurum = (int)L(okuyucu.GetValue(1));
                        }
                }
                // Katalog bağlantısı ana ürün koduna ya da bir varyant barkoduna ait olabilir:
                // ikisi de aynı ürüne götürülür.
                var urunKodDizini = new Dictionary<string, UrunOzet>(StringComparer.Ordinal);
                foreach (var u in eslestirme.Values) urunKodDizini[u.Kod] = u;

                // Variants are optional: without the OpenCart database, status lookup and catalog
                // resolution use main codes only.
                if (File.Exists(Yol(OpencartDb)))
                    using (var bag = Baglanti(OpencartDb))
                    {
                        bag.Open();
                        using (var komut = new SQLiteCommand(
                            "SELECT urun_kodu, varyant_barkod FROM urun_varyantlari WHERE kaynak_adi=@t;", bag))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci);
                            using (var okuyucu = komut.ExecuteReader())
                                while (okuyucu.Read())
                                {
                                    UrunOzet u;
                                    var barkod = S(okuyucu.GetValue(1)).Trim();
                                    if (barkod.Length == 0 || !eslestirme.TryGetValue(S(okuyucu.GetValue(0)), out u)) continue;
                                    u.Varyantlar.Add(barkod);
                                    // Variant barcodes are indexed to their parent, so a catalog
                                    // link saved under a barcode resolves to the product; a
                                    // barcode listed for two products resolves to the one read
                                    // last.
                                    urunKodDizini[barkod] = u;
                                }
                        }
                    }

                using (var komut = new SQLiteCommand(
                    "SELECT kod, catalog_id, katalog_basligi FROM n11_katalog_baglama WHERE tedarikci=@t;", baglanti))
                {
                    komut.Parameters.AddWithValue("@t", tedarikci);
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                        {
                            UrunOzet u;
                            var kod = S(okuyucu.GetValue(0));
                            // Links whose code matches neither a product nor a variant barcode are
                            // ignored.
                            if (urunKodDizini.TryGetValue(kod, out u))
                                u.Kataloglar[kod] = Tuple.Create(L(okuyucu.GetValue(1)), S(okuyucu.GetValue(2)));
                        }
                }
            }


                // kodAyarlari is keyed by store id; magazaSecili collects the stores whose
                // listings are checked.
                var kodAyarlari = new Dictionary<string, KodAyari>(StringComparer.Ordinal);
                var magazaSecili = new HashSet<string>(StringComparer.Ordinal);
                var okunanAltMagazaAdlari = new Dictionary<string, string>(StringComparer.Ordinal);
                if (File.Exists(Yol(OpencartDb)))
                    using (var bag = Baglanti(OpencartDb))
                    {
                        bag.Open();
                        using (var komut = new SQLiteCommand(
                            "SELECT DISTINCT TRIM(magaza) FROM magaza_tedarikci_secimi WHERE platform='N11' AND TRIM(tedarikci)=@t COLLATE NOCASE;", bag))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci.Trim());
                            using (var okuyucu = komut.ExecuteReader())
                                while (okuyucu.Read())
                                {
                                    // Store values have the form "[name, id]": the last
                                    // comma-separated part inside the brackets is the id and the
                                    // rest is the name, e.g. "[Store A, 1234]" → id "1234", name
                                    // "Store A".
                                    var degeri = Regex.Match(S(okuyucu.GetValue(0)), @"^\[(.*),\s*([^\],]+)\]\s*$");
                                    if (degeri.Success) { magazaSecili.Add(degeri.Groups[2].Value.Trim()); okunanAltMagazaAdlari[degeri.Groups[2].Value.Trim()] = degeri.Groups[1].Value.Trim(); }
                                }
                        }
                        using (var komut = new SQLiteCommand(
                            "SELECT magaza, on_kod, arka_kod, varyant_barkod_degistir, rastgele_barkod_tipi FROM kod_degistir_ayarlari WHERE platform='N11' AND tedarikci=@t;", bag))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci);
                            using (var okuyucu = komut.ExecuteReader())
                                while (okuyucu.Read())
                                {
                                    // Only the id after the last comma is used; rows whose store
                                    // value doesn't match are skipped. Variant rewriting is on
                                    // when the setting reads "evet" in any casing, and random mode
                                    // when the random type column is non-blank.
                                    var anahtar = Regex.Match(S(okuyucu.GetValue(0)), @",\s*([^\],]+)\]\s*$");
                                    if (anahtar.Success)
                                        kodAyarlari[anahtar.Groups[1].Value.Trim()] = new KodAyari
                                        {
                                            On = S(okuyucu.GetValue(1)).Trim(),
                                            Arka = S(okuyucu.GetValue(2)).Trim(),
                                            VaryantDegissin = Sade(S(okuyucu.GetValue(3))) == "evet",
                                            Rastgele = S(okuyucu.GetValue(4)).Trim().Length > 0
                                        };
                                }
                        }
                    }

                _okunanMagazaAdlari = okunanAltMagazaAdlari;
                // Stores known only from rejection history are checked as well, even if the
                // supplier has no selection row for them.
                foreach (var u in eslestirme.Values)
                    foreach (var magazaId in u.Magazalar.Keys) magazaSecili.Add(magazaId);
                // Generated codes are loaded only when some store uses random mode, and kept only
                // for stores in that mode; blank generated codes are skipped.
                if (kodAyarlari.Values.Any(a => a.Rastgele) && File.Exists(Yol(N11Db)))
                    using (var baglanti2 = Baglanti(N11Db))
                    {
                        baglanti2.Open();
                        using (var komut = new SQLiteCommand("SELECT magaza, urun_kodu, yeni_urun_kodu FROM yeni_urun_kodlari WHERE platform='N11' AND tedarikci=@t;", baglanti2))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci);
                            using (var okuyucu = komut.ExecuteReader())
                                while (okuyucu.Read())
                                {
                                    var anahtar = Regex.Match(S(okuyucu.GetValue(0)), @",\s*([^\],]+)\]\s*$");
                                    KodAyari ay;
                                    if (anahtar.Success && kodAyarlari.TryGetValue(anahtar.Groups[1].Value.Trim(), out ay) && ay.Rastgele)
                                    {
                                        var gorunen = S(okuyucu.GetValue(2)).Trim();
                                        if (gorunen.Length > 0) ay.YeniKodlar[S(okuyucu.GetValue(1))] = gorunen;
                                    }
                                }
                        }
                    }
                // Listing statuses need both the N11 database and at least one store to check.
                if (File.Exists(Yol(N11Db)) && magazaSecili.Count > 0)
                {
                    var durumlar = new Dictionary<string, string>(StringComparer.Ordinal);
                    using (var baglanti2 = Baglanti(N11Db))
                    {
                        baglanti2.Open();
                        // Reads every listing and keeps those of the relevant stores under
                        // "storeId|stockCode"; a repeated key keeps the row read last.
                        using (var komut = new SQLiteCommand(
                            "SELECT magaza_id, stock_code, status FROM n11_magaza_urunleri;", baglanti2))
                            using (var okuyucu = komut.ExecuteReader())
                                while (okuyucu.Read())
                                {
                                    var magazaId = S(okuyucu.GetValue(0));
                                    if (magazaSecili.Contains(magazaId))
                                        durumlar[magazaId + "|" + S(okuyucu.GetValue(1))] = S(okuyucu.GetValue(2));
                                }
                    }
                    // For each product and store, the main code and each variant barcode are
                    // rewritten with that store's settings and looked up, and the highest-priority
                    // status wins. E.g. one variant active (1) and another rejected (9) gives
                    // "Reddedildi" at 9. A store gets a record here only when some code matched.
                    foreach (var u in eslestirme.Values) foreach (var magazaId in magazaSecili)
                    {
                        KodAyari ay;
                        kodAyarlari.TryGetValue(magazaId, out ay);
                        var bakilacak = new List<string> { KodDonustur(u.Kod, ay, false) };
                        bakilacak.AddRange(u.Varyantlar.Select(v => KodDonustur(v, ay, true)));
                        int en = -1;
                        string enDurum = null;
                        foreach (var kod in bakilacak)
                        {
                            string status;
                            if (!durumlar.TryGetValue(magazaId + "|" + kod, out status)) continue;
                            int oncelik;
                            var durum = N11Durumu(status, out oncelik);
                            if (oncelik > en) { en = oncelik; enDurum = durum; }
                        }
                        if (enDurum != null) { var kayit = MagazaKaydi(u, magazaId); kayit.Durum = enDurum; kayit.Oncelik = en; }
                    }
                }
                // Stores with a record but no matching listing get "Reddedildi" at priority 8
                // (below a live rejected status at 9) when they have rejection text, or "Mağazada
                // yok" at 0 when the text is blank.
                foreach (var u in eslestirme.Values)
                    foreach (var kayit in u.Magazalar.Values.Where(x => x.Durum == null))
                    {
                        kayit.Durum = string.IsNullOrWhiteSpace(kayit.RedMetni) ? "Mağazada yok" : "Reddedildi";
                        kayit.Oncelik = string.IsNullOrWhiteSpace(kayit.RedMetni) ? 0 : 8;
                    }

            // Sorted by code ignoring case, the order the grid shows.
            return eslestirme.Values.OrderBy(x => x.Kod, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the product's record for a store, creating an empty one on first use.
        /// </summary>
        private static MagazaDurum MagazaKaydi(UrunOzet u, string magazaId)
        {
            MagazaDurum kayit;
            if (!u.Magazalar.TryGetValue(magazaId, out kayit))
                u.Magazalar[magazaId] = kayit = new MagazaDurum { MagazaId = magazaId };
            return kayit;
        }

        /// <summary>
        /// Maps a raw listing status to a display state by substring, tested in this order. The
        /// priority decides which of several codes' states represents a store. Unmatched text is
        /// shown as-is at priority 3, between active and waiting; an empty status becomes
        /// "Bilinmiyor".
        /// </summary>
        private static string N11Durumu(string status, out int oncelik)
        {
            var durum = (status ?? "").ToLowerInvariant();
            if (durum.Contains("rejected") || durum.Contains("prohibited"))
            {
                oncelik = 9;
                return "Reddedildi";
            }
            if (durum.Contains("suspended"))
            {
                oncelik = 6;
                return "Askıda";
            }
            if (durum.Contains("approval"))
            {
                oncelik = 5;
                return "Onay bekliyor";
            }
            if (durum.Contains("active"))
            {
                oncelik = 1;
                return "Satışta";
            }
            oncelik = 3;
            return string.IsNullOrWhiteSpace(status) ? "Bilinmiyor" : status;
        }

        private static string RedMetni(string ham)
        {
            // Splits a stored rejection text on " | ", strips the leading catalog-suggestion
            // wrapper from each part, and drops empty and case-insensitively repeated parts. The
            // remaining parts are rejoined before the shared simplifier.
            var parcalar = (ham ?? "").Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Regex.Replace(p.Trim(), @"^Kataloğa ürün önerme başarısız oldu\.?\s*Katalog mesaj[ı:]*\s*", "",
                                   RegexOptions.IgnoreCase))
                .Where(p => p.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase);
            return PazaryeriHataMetni.Sadelestir(string.Join(" | ", parcalar));
        }

        /// <summary>
        /// Sorts a rejection into the reason-filter groups by phrase on the Sade form; the first
        /// matching test wins, so a text mentioning both a product-group mismatch and a category
        /// lands in the first group. Blank text has no group.
        /// </summary>
        private static string RedGrubu(string metin)
        {
            var s = Sade(metin);
            if (s.Length == 0) return "";
            if (s.Contains("urun grubu bilgisiyle uyumlu degil")) return "Ürün grubu uyumsuz";
            if (s.Contains("sistemde mevcuttur")) return "Katalogda var";
            if (s.Contains("kategori")) return "Kategori";
            if (s.Contains("bilgileri yetersiz") || s.Contains("beden veya renk") || s.Contains("gtin")) return "Bilgi eksik";
            if (s.Contains("gorsel") || s.Contains("image")) return "Görsel";
            if (s.Contains("kullanilamaz") || s.Contains("yasakli")) return "Yasaklı kelime";
            return "Diğer";
        }

        /// <summary>
        /// Summarises one product for the grid, restricted to one store when a filter is set. The
        /// reason comes from the rejected store with text and the latest date, with dates compared
        /// as strings.
        /// </summary>
        private GorunumSatiri Gorunum(UrunOzet u, string magazaFiltresi)
        {
            var magazalar = u.Magazalar.Values
                .Where(m => string.IsNullOrEmpty(magazaFiltresi) || m.MagazaId == magazaFiltresi).ToList();
            int satisita = magazalar.Count(m => m.Durum == "Satışta"),
                red = magazalar.Count(m => m.Durum == "Reddedildi"),
                onay = magazalar.Count(m => m.Durum == "Onay bekliyor"),
                askida = magazalar.Count(m => m.Durum == "Askıda");
            var enSonRed = magazalar.Where(m => m.Durum == "Reddedildi" && !string.IsNullOrWhiteSpace(m.RedMetni))
                .OrderByDescending(m => m.RedTarihi, StringComparer.Ordinal).FirstOrDefault();
            var grup = enSonRed == null ? "" : RedGrubu(enSonRed.RedMetni);
            // True when some rejecting store has reached MagazaBasinaAzamiDeneme rejections and is
            // listed among the rejecting stores of every version.
            bool varsaHepsi = magazalar.Any(m => m.Durum == "Reddedildi" && m.RedSayisi >= MagazaBasinaAzamiDeneme
                && u.Surumler.All(s => s.RedMagazalari.Contains(m.MagazaId)));
            string durum;
            // A rejected product becomes "Elle bakılacak" when it already has a manual fix, is
            // exhausted, or its reason group is product-group mismatch or already-in-catalog.
            // Otherwise the first non-zero count in the order rejected, waiting, suspended, active
            // decides. E.g. 2 active and 1 rejected with a "Kategori" reason gives "Reddedildi"
            // and the summary "2 satışta, 1 red".
            if (red > 0 && (u.ElleSurum > 0 || varsaHepsi || grup == "Ürün grubu uyumsuz" || grup == "Katalogda var"))
                durum = "Elle bakılacak";
            else if (red > 0) durum = "Reddedildi";
            else if (onay > 0) durum = "Onay bekliyor";
            else if (askida > 0) durum = "Askıda";
            else if (satisita > 0) durum = "Satışta";
            else durum = "Mağazada yok";
            var enFazla = new List<string>();
            if (satisita > 0) enFazla.Add(satisita + " satışta");
            if (red > 0) enFazla.Add(red + " red");
            if (onay > 0) enFazla.Add(onay + " onay bekliyor");
            if (askida > 0) enFazla.Add(askida + " askıda");
            return new GorunumSatiri
            {
                Durum = durum,
                NedenGrubu = grup,
                Neden = enSonRed == null ? "" : grup + ": " + RedMetni(enSonRed.RedMetni),
                MagazaOzeti = enFazla.Count == 0 ? "—" : string.Join(", ", enFazla)
            };
        }

        private sealed class GorunumSatiri
        {
            public string Durum, Neden, NedenGrubu, MagazaOzeti;
        }

        /// <summary>
        /// Rebuilds the store filter from stores present in the loaded products, sorted by display
        /// name, and reselects the previous store by id, falling back to "Tüm mağazalar" at index
        /// 0.
        /// </summary>
        private void MagazaListesiniDoldur()
        {
            var onceki = ((KeyValuePair<string, string>?)cmbMagaza.SelectedItem)?.Key;
            var magazalar = _urunler.SelectMany(u => u.Magazalar.Keys).Distinct()
                .OrderBy(m => MagazaAdi(m), StringComparer.CurrentCultureIgnoreCase).ToList();
            cmbMagaza.BeginUpdate();
            cmbMagaza.Items.Clear();
            cmbMagaza.DisplayMember = "Value";
            cmbMagaza.Items.Add(new KeyValuePair<string, string>("", "Tüm mağazalar"));
            foreach (var m in magazalar) cmbMagaza.Items.Add(new KeyValuePair<string, string>(m, MagazaAdi(m)));
            cmbMagaza.EndUpdate();
            int secili = 0;
            for (int i = 0; i < cmbMagaza.Items.Count; i++)
                if (((KeyValuePair<string, string>)cmbMagaza.Items[i]).Key == onceki) secili = i;
            cmbMagaza.SelectedIndex = secili;
        }

        /// <summary>
        /// The empty key stands for all stores.
        /// </summary>
        private string SeciliMagaza()
        {
            var item = cmbMagaza.SelectedItem;
            return item is KeyValuePair<string, string> a ? a.Key : "";
        }

        /// <summary>
        /// Rebuilds the product grid from _urunler. The store and text filters run first; then
        /// Gorunum is computed and the state and reason filters use its result. The code is matched
        /// ordinally ignoring case, the name by current culture ignoring case.
        /// </summary>
        private void FiltreUygula()
        {
            if (_urunler == null) return;
            var magaza = SeciliMagaza();
            var durumFiltresi = cmbDurum.SelectedItem as string ?? "Hepsi";
            var negden = cmbNeden.SelectedItem as string ?? "Hepsi";
            var ara = (txtAra.Text ?? "").Trim();
            var onceki = _seciliUrun == null ? null : _seciliUrun.Kod;

            var tablo = new DataTable();
            tablo.Columns.Add("Ürün Kodu");
            tablo.Columns.Add("Ürün Adı");
            tablo.Columns.Add("Durum");
            tablo.Columns.Add("Mağazalar");
            tablo.Columns.Add("Son red nedeni");
            tablo.Columns.Add("N11 Kategorisi");
            tablo.Columns.Add("Sürüm", typeof(int));

            int sayac = 0;
            foreach (var u in _urunler)
            {
                // With a store filter, products with no record for that store are hidden.
                if (!string.IsNullOrEmpty(magaza) && !u.Magazalar.ContainsKey(magaza)) continue;
                if (ara.Length > 0 && u.Kod.IndexOf(ara, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (u.Ad ?? "").IndexOf(ara, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var g = Gorunum(u, magaza);
                if (!DurumUyar(durumFiltresi, g.Durum, u)) continue;
                if (negden != "Hepsi" && g.NedenGrubu != negden) continue;
                var surum = u.SonSurum;
                tablo.Rows.Add(u.Kod, u.Ad, g.Durum, g.MagazaOzeti, g.Neden,
                    surum == null ? "" : surum.KategoriYolu, u.Surumler.Count);
                sayac++;
            }

            // Replacing the data source rebuilds columns and selection, which fires
            // SelectionChanged. With _seciliUrun cleared this loads the first row; otherwise the
            // reselection below matches the current product and SecimDegistiAsync returns early.
            dgv.DataSource = tablo;
            foreach (DataGridViewColumn sutun in dgv.Columns)
            {
                int w;
                sutun.Width = _listeGenislikleri.TryGetValue(sutun.Name, out w) ? w : VarsayilanSutunGenisligi(sutun.Name);
            }
            lblOzet.Text = sayac.ToString("N0") + " ürün listeleniyor" +
                (_urunler.Count > 0 ? " (toplam " + _urunler.Count.ToString("N0") + ")" : "") +
                ". Satıra tıklayınca ayrıntı aşağıda açılır.";
            // Re-selects the previously selected product if it passed the filters.
            if (onceki != null)
                foreach (DataGridViewRow satir in dgv.Rows)
                    if (S(satir.Cells["Ürün Kodu"].Value) == onceki)
                    { satir.Selected = true; dgv.CurrentCell = satir.Cells[0]; break; }
        }

        /// <summary>
        /// Initial widths for columns the user hasn't resized; unlisted columns such as the
        /// category path get 450.
        /// </summary>
        private static int VarsayilanSutunGenisligi(string ad)
        {
            switch (ad)
            {
                case "Ürün Kodu": return 170;
                case "Ürün Adı": return 380;
                case "Durum": return 120;
                case "Mağazalar": return 160;
                case "Son red nedeni": return 700;
                case "Sürüm": return 60;
                default: return 450;
            }
        }

        /// <summary>
        /// "Sorunlu" covers both red states, while "Elle düzeltilmiş" and "Kataloğa bağlı" test the
        /// product itself rather than the computed state; any other choice must equal the state.
        /// </summary>
        private static bool DurumUyar(string filtre, string durum, UrunOzet u)
        {
            switch (filtre)
            {
                case "Hepsi": return true;
                case "Sorunlu (reddedilen / elle bakılacak)":
                    return durum == "Elle bakılacak" || durum == "Reddedildi";
                case "Elle düzeltilmiş": return u.ElleSurum > 0;
                case "Kataloğa bağlı": return u.Kataloglar.Count > 0;
                default: return durum == filtre;
            }
        }

        /// <summary>
        /// Colours only the state column: red for rejected or manual review, orange for waiting or
        /// suspended, green for active.
        /// </summary>
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || dgv.Columns[e.ColumnIndex].Name != "Durum") return;
            var d = S(e.Value);
            if (d == "Elle bakılacak" || d == "Reddedildi") e.CellStyle.ForeColor = Color.Firebrick;
            else if (d == "Onay bekliyor" || d == "Askıda") e.CellStyle.ForeColor = Color.DarkOrange;
            else if (d == "Satışta") e.CellStyle.ForeColor = Color.DarkGreen;
        }

        /// <summary>
        /// True when nothing is unsaved or the user agrees to drop the changes.
        /// </summary>
        private bool DegisiklikKaybiOnayi()
        {
            return !_degisti || MessageBox.Show(this,
                "Kaydedilmemiş eşleştirme değişikliği var. Değişiklikler bırakılsın mı?", "N11 Eşleştirme",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Loads the newly selected product. If the user keeps unsaved edits, the grid is rebuilt
        /// under _secimYukleniyor, which moves the selection back to the product being edited
        /// without reloading it.
        /// </summary>
        private async Task SecimDegistiAsync()
        {
            if (_secimYukleniyor || dgv.CurrentRow == null) return;
            var kod = S(dgv.CurrentRow.Cells["Ürün Kodu"].Value);
            if (_seciliUrun != null && _seciliUrun.Kod == kod) return;
            var u = _urunler.FirstOrDefault(x => x.Kod == kod);
            if (u == null) return;
            if (!DegisiklikKaybiOnayi())
            {
                _secimYukleniyor = true;
                try { FiltreUygula(); }
                finally { _secimYukleniyor = false; }
                return;
            }
            _seciliUrun = u;
            _degisti = false;
            lblUrun.Text = u.Ad + "   [" + u.Kod + "]" + (u.Varyantlar.Count > 0 ? "   · " + u.Varyantlar.Count + " varyant" : "");
            MagazalariDoldur(u);
            SurumleriDoldur(u);
            KatalogBilgisiniYaz(u);
            ResmiYukle(u);
            // The attribute grid is loaded last because it waits on database and possibly network
            // reads.
            await DuzenlemeyiYukleAsync();
        }

        /// <summary>
        /// Lists each link as "code → catalog id (title)"; the remove button follows whether any
        /// link exists.
        /// </summary>
        private void KatalogBilgisiniYaz(UrunOzet u)
        {
            lblKatalog.Text = u.Kataloglar.Count == 0
                ? "N11 kataloğuna bağlı değil."
                : "Kataloğa bağlı: " + string.Join(" · ", u.Kataloglar.Select(
                    k => k.Key + " → " + k.Value.Item1 + (string.IsNullOrWhiteSpace(k.Value.Item2) ? "" : " (" + k.Value.Item2 + ")")));
            btnKatalogKaldir.Enabled = u.Kataloglar.Count > 0;
        }

        /// <summary>
        /// Stores are ordered by priority, highest first, then by name. A rejection text on a store
        /// that is not currently rejected is prefixed "(eski)".
        /// </summary>
        private void MagazalariDoldur(UrunOzet u)
        {
            dgvMagaza.Rows.Clear();
            foreach (var m in u.Magazalar.Values.OrderByDescending(x => x.Oncelik).ThenBy(x => MagazaAdi(x.MagazaId)))
            {
                bool red = m.Durum == "Reddedildi";
                var neden = string.IsNullOrWhiteSpace(m.RedMetni) ? "" : (red ? "" : "(eski) ") + RedGrubu(m.RedMetni) + ": " + RedMetni(m.RedMetni);
                int satir = dgvMagaza.Rows.Add(MagazaAdi(m.MagazaId), m.Durum ?? "Bilinmiyor", neden, m.RedTarihi ?? "",
                    m.RedSayisi + " / " + MagazaBasinaAzamiDeneme);
                if (red) dgvMagaza.Rows[satir].DefaultCellStyle.ForeColor = Color.Firebrick;
                else if (m.Durum == "Satışta") dgvMagaza.Rows[satir].DefaultCellStyle.ForeColor = Color.DarkGreen;
            }
        }

        /// <summary>
        /// Newest version first; the manual-fix version is tagged "(elle)" and the newest version
        /// is bold.
        /// </summary>
        private void SurumleriDoldur(UrunOzet u)
        {
            dgvSurum.Rows.Clear();
            foreach (var s in u.Surumler.OrderByDescending(x => x.Versiyon))
            {
                var red = s.RedMagazalari.Count == 0 ? "—" : string.Join(", ", s.RedMagazalari.Select(MagazaAdi));
                int satir = dgvSurum.Rows.Add("V" + s.Versiyon + (s.Versiyon == u.ElleSurum ? " (elle)" : ""),
                    s.Tarih, s.KategoriYolu, red);
                if (s.Versiyon == u.SonSurum.Versiyon)
                    dgvSurum.Rows[satir].DefaultCellStyle.Font = new Font(dgvSurum.Font, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Clears the picture and reads the product's first image URL off the UI thread; lookup
        /// errors and values not starting with "http" leave it empty. Loading is marshalled back
        /// with BeginInvoke and skipped if the form is disposed or another product was selected
        /// meanwhile.
        /// </summary>
        private void ResmiYukle(UrunOzet u)
        {
            picResim.Image = null;
            // Supplier and code are captured before the worker starts, so later field changes
            // cannot alter this request.
            var tedarikci = _yuklenenTedarikci;
            var kod = u.Kod;
            Task.Run(() =>
            {
                string url = null;
                try
                {
                    if (File.Exists(Yol(OpencartDb)))
                        using (var baglanti = Baglanti(OpencartDb))
                        {
                            baglanti.Open();
                            using (var komut = new SQLiteCommand(
                                "SELECT resim_1 FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u LIMIT 1;", baglanti))
                            {
                                komut.Parameters.AddWithValue("@t", tedarikci ?? "");
                                komut.Parameters.AddWithValue("@u", kod ?? "");
                                url = S(komut.ExecuteScalar());
                            }
                        }
                }
                catch
                {
                }
                if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed || _seciliUrun == null || _seciliUrun.Kod != kod) return;
                        try { picResim.LoadAsync(url); } catch { }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Editing needs both a selected product and a loaded version; save and revert also need
        /// changes. The catalog-remove button is only forced off here; otherwise
        /// KatalogBilgisiniYaz sets it.
        /// </summary>
        private void DuzenDugmeleri()
        {
            bool acik = _seciliUrun != null && _duzenlenenSurum != null;
            btnKategori.Enabled = acik;
            btnKaydet.Enabled = acik && _degisti;
            btnGeriAl.Enabled = acik && _degisti;
            btnKart.Enabled = _seciliUrun != null;
            btnKatalog.Enabled = acik;
            if (_seciliUrun == null) btnKatalogKaldir.Enabled = false;
        }

        /// <summary>
        /// Reloads the attribute grid from the product's newest version; "Geri Al" uses it to drop
        /// edits. The grid is cleared and editing disabled before the awaits.
        /// </summary>
        private async Task DuzenlemeyiYukleAsync()
        {
            dgvOzellik.Rows.Clear();
            _duzenlenenSurum = null;
            _degisti = false;
            DuzenDugmeleri();
            var u = _seciliUrun;
            if (u == null) return;
            var surum = u.SonSurum;
            if (surum == null) return;
            lblKategori.Text = "En yeni sürüm V" + surum.Versiyon + (surum.Versiyon == u.ElleSurum ? " (elle düzeltme)" : "") +
                " · N11 kategorisi: " + surum.KategoriYolu + " (" + surum.KategoriId + ") · özellikler yükleniyor...";
            try
            {
                var secimler = await Task.Run(() => SecimleriOku(surum.Id));
                var tanimlar = await KategoriOzellikleriAsync(surum.KategoriId);
                // Guards against a selection change during the awaits: an older load must not fill
                // the grid for a different product.
                if (!ReferenceEquals(_seciliUrun, u)) return;
                _duzenlenenSurum = surum;
                _duzenKategoriId = surum.KategoriId;
                _duzenKategoriYolu = surum.KategoriYolu;
                OzellikleriDoldur(tanimlar, secimler);
                lblKategori.Text = "En yeni sürüm V" + surum.Versiyon + (surum.Versiyon == u.ElleSurum ? " (elle düzeltme)" : "") +
                    " · N11 kategorisi: " + surum.KategoriYolu + " (" + surum.KategoriId + ")";
            }
            catch (Exception ex)
            {
                lblKategori.Text = "Eşleştirme ayrıntısı okunamadı: " + ex.Message;
            }
            // Filling the grid raises value-change events; resetting here keeps a fresh load from
            // counting as an edit.
            _degisti = false;
            DuzenDugmeleri();
        }

        /// (attribute_id, attribute_name, attr_value_id, attribute_values_name, custom_value)
        private static List<Tuple<long, string, long, string, string>> SecimleriOku(long eslestirmeId)
        {
            var liste = new List<Tuple<long, string, long, string, string>>();
            using (var baglanti = Baglanti(EslestirmeDb))
            {
                baglanti.Open();
                // Detail rows come in insertion order; OzellikleriDoldur keeps the first row per
                // attribute id.
                using (var komut = new SQLiteCommand(@"
SELECT attribute_id, attribute_name, attr_value_id, attribute_values_name, custom_value
FROM urun_bazli_kategori_eslestirme_detay WHERE eslestirme_id=@id ORDER BY id;", baglanti))
                {
                    komut.Parameters.AddWithValue("@id", eslestirmeId);
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                            liste.Add(Tuple.Create(L(okuyucu.GetValue(0)), S(okuyucu.GetValue(1)), L(okuyucu.GetValue(2)),
                                S(okuyucu.GetValue(3)), S(okuyucu.GetValue(4))));
                }
            }
            return liste;
        }

        /// <summary>
        /// Accepts a bare array or an object holding "categoryAttributes"; anything else yields an
        /// empty list. Attributes and values without a positive id are dropped. Flags are true only
        /// when the field is a JSON boolean true, so the string "true" counts as false.
        /// </summary>
        static List<OzellikTanim> OzellikleriAyikla(string json)
        {
            var sonuc = new List<OzellikTanim>();
            var token = JToken.Parse(json);
            var liste = token as JArray ?? token["categoryAttributes"] as JArray ?? new JArray();
            foreach (var j in liste)
            {
                var id = L(j["attributeId"] ?? j["id"]);
                if (id <= 0) continue;
                var tanim = new OzellikTanim
                {
                    AttributeId = id,
                    AttributeName = S(j["attributeName"] ?? j["name"]),
                    Required = j["isMandatory"] != null && j["isMandatory"].Type == JTokenType.Boolean && (bool)j["isMandatory"],
                    AllowCustom = j["isCustomValue"] != null && j["isCustomValue"].Type == JTokenType.Boolean && (bool)j["isCustomValue"],
                    Variant = j["isVariant"] != null && j["isVariant"].Type == JTokenType.Boolean && (bool)j["isVariant"],
                    Slicer = j["isSlicer"] != null && j["isSlicer"].Type == JTokenType.Boolean && (bool)j["isSlicer"],
                    Order = (int)L(j["attributeOrder"])
                };
                foreach (var v in j["attributeValues"] as JArray ?? new JArray())
                {
                    var vid = L(v["id"]);
                    if (vid > 0) tanim.Values.Add(new OzellikDegeri { Id = vid, Value = S(v["value"]) });
                }
                sonuc.Add(tanim);
            }
            return sonuc;
        }

        /// <summary>
        /// Returns a category's attributes, preferring the cached JSON in the N11 database. When
        /// the cache is missing or parses to nothing, it calls the N11 attribute endpoint with the
        /// first store's app key. A missing key, a failed HTTP status or an empty result throws. A
        /// good response replaces the cache row by delete then insert.
        /// </summary>
        private async Task<List<OzellikTanim>> KategoriOzellikleriAsync(long kategoriId)
        {
            var json = await Task.Run(() =>
            {
                // Without the N11 database the cache is treated as empty.
                if (!File.Exists(Yol(N11Db))) return null;
                using (var baglanti = Baglanti(N11Db))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand(
                        "SELECT raw_json FROM n11_category_attribute_cache WHERE category_id=@id LIMIT 1;", baglanti))
                    {
                        komut.Parameters.AddWithValue("@id", kategoriId);
                        return S(komut.ExecuteScalar());
                    }
                }
            });
            if (!string.IsNullOrWhiteSpace(json))
            {
                var onceki = OzellikleriAyikla(json);
                if (onceki.Count > 0) return onceki;
            }
            if (_magazaAnahtarlari.Count == 0)
                throw new Exception("N11 mağaza anahtarı yok; kategori özellikleri N11'den alınamadı.");
            // This runs on the UI thread after the await, so updating the label here is allowed.
            lblKategori.Text = "Kategori " + kategoriId + " özellikleri N11'den alınıyor...";
            string yeni;
            using (var req = new HttpRequestMessage(HttpMethod.Get,
                       "https://api.n11.com/cdn/category/" + kategoriId + "/attribute"))
            {
                req.Headers.TryAddWithoutValidation("appkey", _magazaAnahtarlari[0].Item1);
                using (var yanit = await _http.SendAsync(req))
                {
                    yeni = await yanit.Content.ReadAsStringAsync();
                    if (!yanit.IsSuccessStatusCode)
                        throw new Exception("N11 HTTP " + (int)yanit.StatusCode + ": " + PazaryeriHataMetni.Sadelestir(yeni));
                }
            }
            var liste = OzellikleriAyikla(yeni);
            if (liste.Count == 0) throw new Exception("N11 bu kategori için özellik listesi döndürmedi.");
            await Task.Run(() =>
            {
                using (var baglanti = Baglanti(N11Db))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand("DELETE FROM n11_category_attribute_cache WHERE category_id=@id;", baglanti))
                    { komut.Parameters.AddWithValue("@id", kategoriId); komut.ExecuteNonQuery(); }
                    using (var komut = new SQLiteCommand(
                        "INSERT INTO n11_category_attribute_cache(category_id, raw_json, updated_utc) VALUES(@id, @j, @u);", baglanti))
                    {
                        komut.Parameters.AddWithValue("@id", kategoriId);
                        komut.Parameters.AddWithValue("@j", yeni);
                        komut.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o"));
                        komut.ExecuteNonQuery();
                    }
                }
            });
            return liste;
        }

        /// <summary>
        /// Fills the attribute grid with one row per category attribute, required first then by
        /// name, each row tagged with its definition. The shown value is the stored custom text if
        /// any, else the stored value name. Attributes with a non-empty value list and no free text
        /// get a drop-down cell.
        /// </summary>
        void OzellikleriDoldur(List<OzellikTanim> tanimlar, List<Tuple<long, string, long, string, string>> secimler)
        {
            _kategoriOzellikleri = tanimlar ?? new List<OzellikTanim>();
            dgvOzellik.Rows.Clear();
            var secimSozlugu = new Dictionary<long, Tuple<long, string, long, string, string>>();
            foreach (var k in secimler) if (!secimSozlugu.ContainsKey(k.Item1)) secimSozlugu[k.Item1] = k;
            foreach (var tanim in _kategoriOzellikleri.OrderByDescending(x => x.Required).ThenBy(x => x.AttributeName, StringComparer.CurrentCultureIgnoreCase))
            {
                Tuple<long, string, long, string, string> secim;
                string deger = "";
                if (secimSozlugu.TryGetValue(tanim.AttributeId, out secim))
                    deger = !string.IsNullOrWhiteSpace(secim.Item5) ? secim.Item5 : secim.Item4;
                var tur = tanim.AllowCustom ? "serbest metin" : tanim.Values.Count == 0 ? "liste (boş)" : "listeden (" + tanim.Values.Count.ToString("N0") + " seçenek)";
                if (tanim.Variant) tur += ", varyant";
                var sira = dgvOzellik.Rows.Add(tanim.AttributeName, tanim.Required ? "Evet" : "", deger, tur);
                dgvOzellik.Rows[sira].Tag = tanim;
                if (!tanim.AllowCustom && tanim.Values != null && tanim.Values.Count > 0)
                    ListeHucresiKoy(dgvOzellik.Rows[sira], tanim, deger);
                OzellikSatirRengi(dgvOzellik.Rows[sira]);
            }
            // Stored selections whose attribute is not in the category are shown grey and
            // read-only; they carry no Tag, so colouring and SecimleriTopla skip them.
            foreach (var secim in secimler.Where(x => _kategoriOzellikleri.All(o => o.AttributeId != x.Item1)))
            {
                var sira = dgvOzellik.Rows.Add(secim.Item2, "", !string.IsNullOrWhiteSpace(secim.Item5) ? secim.Item5 : secim.Item4,
                    "bu kategoride yok (kaydedilmez)");
                dgvOzellik.Rows[sira].ReadOnly = true;
                dgvOzellik.Rows[sira].DefaultCellStyle.ForeColor = Color.Gray;
            }
        }
        /// <summary>
        /// Marks the value cell red when a required value is empty, or when a list-only attribute
        /// holds a value not in its list.
        /// </summary>
        private void OzellikSatirRengi(DataGridViewRow row)
        {
            var tanim = row.Tag as OzellikTanim;
            if (tanim == null) return;
            var deger = S(row.Cells["cDeger"].Value).Trim();
            bool eksik = tanim.Required && deger.Length == 0;
            bool uymuyor = deger.Length > 0 && !tanim.AllowCustom && DegerBul(tanim, deger) == null;
            row.Cells["cDeger"].Style.BackColor = eksik || uymuyor ? Color.MistyRose : Color.Empty;
        }
        /// <summary>
        /// Trimmed, current-culture case-insensitive match against the allowed values; null when
        /// none matches.
        /// </summary>
        private static OzellikDegeri DegerBul(OzellikTanim o, string deger)
        {
            var d = (deger ?? "").Trim();
            return o.Values.FirstOrDefault(v => string.Equals((v.Value ?? "").Trim(), d, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Free-text editing of an attribute with known values gets autocomplete from those values.
        /// Other attributes switch autocomplete off, because the grid reuses its editing TextBox
        /// between cells.
        /// </summary>
        private void DgvOzellik_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            var txt = e.Control as TextBox;
            if (txt == null || dgvOzellik.CurrentRow == null) return;
            var tanim = dgvOzellik.CurrentRow.Tag as OzellikTanim;
            if (tanim != null && tanim.Values != null && tanim.Values.Count > 0)
            {
                var kaynak = new AutoCompleteStringCollection();
                kaynak.AddRange(tanim.Values.Select(v => v.Value ?? "").Distinct().ToArray());
                txt.AutoCompleteCustomSource = kaynak;
                txt.AutoCompleteSource = AutoCompleteSource.CustomSource;
                txt.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            }
            else
            {
                txt.AutoCompleteMode = AutoCompleteMode.None;
                txt.AutoCompleteSource = AutoCompleteSource.None;
            }
        }

        /// <summary>
        /// Replaces the value cell with a drop-down: an empty entry for clearing, then the trimmed
        /// values with case-insensitive duplicates removed. If the current value is absent it is
        /// appended so the cell can still show it, and OzellikSatirRengi flags it.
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
            hucre.Items.Add("");
            gorulen.Add("");
            foreach (var v in o.Values)
            {
                var d = (v.Value ?? "").Trim();
                if (gorulen.Add(d)) hucre.Items.Add(d);
            }
            var istenen = (deger ?? "").Trim();
            string deger_;
            var eslesen = hucre.Items.Cast<string>().FirstOrDefault(x => string.Equals(x, istenen, StringComparison.CurrentCultureIgnoreCase));
            if (eslesen == null) { hucre.Items.Add(istenen); deger_ = istenen; } else deger_ = eslesen;
            hucre.Tag = deger_; // İlk değer saklanır; aynı değeri yeniden seçmek değişiklik sayılmaz.
            row.Cells["cDeger"] = hucre;
            hucre.Value = deger_;
        }

        /// <summary>
        /// Enters edit mode and drops the list open; read-only rows and text cells are left alone.
        /// </summary>
        private void ListeyiAc(int satir, int sutun)
        {
            if (satir < 0 || sutun != dgvOzellik.Columns["cDeger"].Index) return;
            var row = dgvOzellik.Rows[satir];
            if (row.ReadOnly || !(row.Cells[sutun] is DataGridViewComboBoxCell)) return;
            if (!dgvOzellik.IsCurrentCellInEditMode) dgvOzellik.BeginEdit(false);
            var combo = dgvOzellik.EditingControl as ComboBox;
            if (combo != null && !combo.DroppedDown) combo.DroppedDown = true;
        }

        /// <summary>
        /// Lets the user pick another N11 category from the local category list, then rebuilds the
        /// grid with that category's attributes. Nothing is saved; the change only marks the grid
        /// as modified.
        /// </summary>
        private async Task KategoriDegistirAsync()
        {
            if (_duzenlenenSurum == null) return;
            var kategoriler = await Task.Run(() =>
            {
                const string sql = "SELECT DISTINCT category_id, full_path FROM n11_category_vectors WHERE IFNULL(full_path,'')<>'' ORDER BY full_path;";
                var liste = new List<KeyValuePair<long, string>>();
                if (!File.Exists(Yol(N11Db))) return liste;
                    using (var baglanti = Baglanti(N11Db))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand(sql, baglanti))
                    using (var okuyucu = komut.ExecuteReader())
                        while (okuyucu.Read())
                            liste.Add(new KeyValuePair<long, string>(L(okuyucu.GetValue(0)), S(okuyucu.GetValue(1))));
                }
                return liste;
            });
            if (kategoriler.Count == 0)
            {
                MessageBox.Show(this,
                    "N11 kategori listesi bu bilgisayarda yok (N11 ürün bazlı eşleştirme ekranı bir kez çalışınca oluşur).",
                    "Kategori", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var secim = KategoriSecici.Sec(this, kategoriler, _duzenKategoriId);
            // Cancelling or picking the current category changes nothing.
            if (secim == null || secim.Value.Key == _duzenKategoriId) return;
            var mevcut = new List<Tuple<long, string, long, string, string>>();
            // Only rows with a definition and a value are carried over; grey leftover rows are
            // dropped.
            foreach (DataGridViewRow row in dgvOzellik.Rows)
            {
                var tanim = row.Tag as OzellikTanim;
                var deger = S(row.Cells["cDeger"].Value).Trim();
                if (tanim != null && deger.Length > 0)
                    mevcut.Add(Tuple.Create(tanim.AttributeId, tanim.AttributeName, 0L, deger, ""));
            }
            lblKategori.Text = "Yeni kategorinin özellikleri yükleniyor: " + secim.Value.Value;
            try
            {
                var tanimlar = await KategoriOzellikleriAsync(secim.Value.Key);
                var uyumlu = new List<Tuple<long, string, long, string, string>>();
                foreach (var o in tanimlar)
                {
                    // Matched by id first, then by name. E.g. a "Renk" value "Mavi" moves over if
                    // the new category allows free text there or lists "Mavi"; otherwise that
                    // attribute starts empty.
                    var m = mevcut.FirstOrDefault(x => x.Item1 == o.AttributeId)
                        ?? mevcut.FirstOrDefault(x => string.Equals(x.Item2, o.AttributeName, StringComparison.CurrentCultureIgnoreCase));
                    if (m != null && (o.AllowCustom || DegerBul(o, m.Item4) != null))
                        uyumlu.Add(Tuple.Create(o.AttributeId, o.AttributeName, 0L, m.Item4, ""));
                }
                // The edit category switches only after the new attributes loaded; on failure the
                // grid and category stay as they were.
                _duzenKategoriId = secim.Value.Key;
                _duzenKategoriYolu = secim.Value.Value;
                OzellikleriDoldur(tanimlar, uyumlu);
                lblKategori.Text = "Yeni kategori (kaydedilmedi): " + _duzenKategoriYolu + " (" + _duzenKategoriId +
                    ") · " + uyumlu.Count + " özellik değeri aktarıldı; kırmızı hücreleri doldurun.";
                _degisti = true;
                DuzenDugmeleri();
            }
            catch (Exception ex)
            {
                lblKategori.Text = "Kategori özellikleri alınamadı: " + ex.Message;
            }
        }

        /// <summary>Boş zorunlu, izinsiz metin gönderilmez.</summary>
        List<Tuple<OzellikTanim, OzellikDegeri, string>> SecimleriTopla(List<string> hatalar)
        {
            // Free-text attributes keep their text with no value object, and list attributes
            // resolve to the matching value. Empty optional attributes are skipped, while an empty
            // required value or an unknown list value is reported in hatalar and left out.
            var sonuc = new List<Tuple<OzellikTanim, OzellikDegeri, string>>();
            foreach (DataGridViewRow row in dgvOzellik.Rows)
            {
                var tanim = row.Tag as OzellikTanim;
                if (tanim == null) continue;
                var deger = S(row.Cells["cDeger"].Value).Trim();
                if (deger.Length == 0) { if (tanim.Required) hatalar.Add(tanim.AttributeName + ": zorunlu, boş bırakılamaz"); continue; }
                if (tanim.AllowCustom) sonuc.Add(Tuple.Create(tanim, (OzellikDegeri)null, deger));
                else
                {
                    var deg = DegerBul(tanim, deger);
                    if (deg == null) hatalar.Add(tanim.AttributeName + ": \"" + deger + "\" N11'in izin verdiği değerlerden değil");
                    else sonuc.Add(Tuple.Create(tanim, deg, ""));
                }
            }
            return sonuc;
        }

        private async Task KaydetAsync()
        {
            var u = _seciliUrun;
            var taban = _duzenlenenSurum;
            if (u == null || taban == null || !_degisti) return;
            // Commits a cell still being edited, so its text is included in the collected values.
            dgvOzellik.EndEdit();
            var hatalar = new List<string>();
            var secimler = SecimleriTopla(hatalar);
            if (hatalar.Count > 0)
            {
                // At most 15 problems are listed.
                MessageBox.Show(this, "Kaydedilemedi:\n\n" + string.Join("\n", hatalar.Take(15)), "Eşleştirme",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show(this,
                    u.Kod + " için yeni bir \"elle düzeltme\" sürümü kaydedilecek.\n\n" +
                    "• Kategori: " + _duzenKategoriYolu + "\n" +
                    "• N11 her mağazada bu yeni sürümü dener (henüz hiçbir mağazada reddedilmedi).\n" +
                    "• Otomatik düzeltme bu ürünü artık değiştirmez.\n\nDevam edilsin mi?",
                    "Elle düzeltme", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await SurumuKaydetVeYenileAsync(u, taban, secimler);
        }

        /// <summary>
        /// Captures supplier and edit category before the await and writes the version on a worker
        /// thread. It then re-reads the product so grid, tabs and history show the new version.
        /// Errors go to a dialog, and the buttons are re-evaluated in every case.
        /// </summary>
        async Task SurumuKaydetVeYenileAsync(UrunOzet u, SurumBilgi taban, List<Tuple<OzellikTanim, OzellikDegeri, string>> secimler)
        {
            btnKaydet.Enabled = false;
            var tedarikci = _yuklenenTedarikci;
            var kategoriId = _duzenKategoriId;
            var kategoriYolu = _duzenKategoriYolu;
            try
            {
                var versiyon = await Task.Run(() => SurumKaydet(tedarikci, u.Kod, taban, kategoriId, kategoriYolu, secimler));
                _degisti = false;
                lblDurum.Text = u.Kod + " V" + versiyon + " elle düzeltme olarak kaydedildi.";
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
        /// Saves a new version in one transaction: the next version number, a copy of the base row
        /// with the edited category, its attribute rows, variant mappings when the category is
        /// unchanged, and the manual-fix marker. An exception before Commit leaves nothing written,
        /// since the transaction is disposed uncommitted.
        /// </summary>
        private static int SurumKaydet(string tedarikci, string kod, SurumBilgi taban, long kategoriId,
            string kategoriYolu, List<Tuple<OzellikTanim, OzellikDegeri, string>> secimler)
        {
            using (var baglanti = Baglanti(EslestirmeDb))
            {
                baglanti.Open();
                using (var komut = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS n11_elle_duzeltme
(
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    versiyon INTEGER NOT NULL,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, urun_kodu)
);", baglanti)) komut.ExecuteNonQuery();
                using (var islem = baglanti.BeginTransaction())
                {
                    int versiyon;
                    // The next number is the highest existing version plus one, e.g. versions 1–3
                    // give 4; it is computed inside the transaction.
                    using (var komut = new SQLiteCommand(
                        "SELECT IFNULL(MAX(versiyon),0)+1 FROM urun_bazli_kategori_eslestirme WHERE platform='N11' AND tedarikci=@t AND urun_kodu=@u;",
                        baglanti, islem))
                    {
                        komut.Parameters.AddWithValue("@t", tedarikci);
                        komut.Parameters.AddWithValue("@u", kod);
                        versiyon = Convert.ToInt32(komut.ExecuteScalar());
                    }
                    // Yolun son halkası kategori adı olarak yazılır; tam yol ayrıca saklanır.
                    var anaKategori = (kategoriYolu ?? "").Split('>').Select(x => x.Trim()).LastOrDefault() ?? "";
                    // Name, own category and other fields are copied from the base row; the store
                    // is left empty and the category id is stored as text.
                    using (var komut = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme
(platform, magaza, tedarikci, urun_kodu, versiyon, urun_adi, sizin_kategoriniz, pazaryeri_kategorisi, pazaryeri_kategori_tam_yolu, pazaryeri_kategori_id)
SELECT 'N11', '', tedarikci, urun_kodu, @v, urun_adi, sizin_kategoriniz, @pk, @pty, @pid
FROM urun_bazli_kategori_eslestirme WHERE id=@taban;", baglanti, islem))
                    {
                        komut.Parameters.AddWithValue("@v", versiyon);
                        komut.Parameters.AddWithValue("@pk", anaKategori);
                        komut.Parameters.AddWithValue("@pty", kategoriYolu ?? "");
                        komut.Parameters.AddWithValue("@pid", kategoriId.ToString());
                        komut.Parameters.AddWithValue("@taban", taban.Id);
                        // Exactly one row must be copied; a missing base row aborts the
                        // transaction.
                        if (komut.ExecuteNonQuery() != 1) throw new Exception("Temel sürüm bulunamadı.");
                    }
                    long yeniId;
                    using (var komut = new SQLiteCommand("SELECT last_insert_rowid();", baglanti, islem))
                        yeniId = Convert.ToInt64(komut.ExecuteScalar());
                    // A null selection list means the base attributes are kept: the base version's
                    // detail rows are copied unchanged. KatalogBaglaAsync uses this path.
                    if (secimler == null)
                        using (var komut = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme_detay
(eslestirme_id, attribute_name, required, allow_custom, custom_value, attribute_values_name, attribute_id, attr_value_id, is_variant, is_slicer, attribute_order)
SELECT @e, attribute_name, required, allow_custom, custom_value, attribute_values_name, attribute_id, attr_value_id, is_variant, is_slicer, attribute_order
FROM urun_bazli_kategori_eslestirme_detay WHERE eslestirme_id=@taban ORDER BY id;", baglanti, islem))
                        {
                            komut.Parameters.AddWithValue("@e", yeniId);
                            komut.Parameters.AddWithValue("@taban", taban.Id);
                            komut.ExecuteNonQuery();
                        }
                    // Each collected selection becomes a detail row. A list value stores its id
                    // and name, free text goes to custom_value, and flags are written as
                    // "Evet"/"Hayır" or "1"/"0".
                    foreach (var secim in secimler ?? new List<Tuple<OzellikTanim, OzellikDegeri, string>>())
                    {
                        const string sql = @"
INSERT INTO urun_bazli_kategori_eslestirme_detay
(eslestirme_id, attribute_name, required, allow_custom, custom_value, attribute_values_name, attribute_id, attr_value_id, is_variant, is_slicer, attribute_order)
VALUES(@e, @an, @r, @ac, @cv, @vn, @a, @vid, @iv, @is, @o);";
                        using (var komut = new SQLiteCommand(sql, baglanti, islem))
                        {
                            komut.Parameters.AddWithValue("@e", yeniId);
                            komut.Parameters.AddWithValue("@an", secim.Item1.AttributeName ?? "");
                            komut.Parameters.AddWithValue("@r", secim.Item1.Required ? "Evet" : "Hayır");
                            komut.Parameters.AddWithValue("@ac", secim.Item1.AllowCustom ? "Evet" : "Hayır");
                            komut.Parameters.AddWithValue("@cv", secim.Item2 == null ? secim.Item3 : "");
                            komut.Parameters.AddWithValue("@vn", secim.Item2 == null ? "" : secim.Item2.Value);
                            komut.Parameters.AddWithValue("@a", secim.Item1.AttributeId.ToString());
                            komut.Parameters.AddWithValue("@vid", secim.Item2 == null ? "" : secim.Item2.Id.ToString());
                            komut.Parameters.AddWithValue("@iv", secim.Item1.Variant ? "1" : "0");
                            komut.Parameters.AddWithValue("@is", secim.Item1.Slicer ? "1" : "0");
                            komut.Parameters.AddWithValue("@o", secim.Item1.Order.ToString());
                            komut.ExecuteNonQuery();
                        }
                    }
                    // Varyant eşleştirmeleri yalnız kategori değişmediyse yeni sürüme kopyalanır.
                    bool varyantTablosuVar;
                    // The variant mapping table is optional, and its presence is checked inside
                    // the same transaction.
                    using (var komut = new SQLiteCommand(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='urun_bazli_varyant_eslestirme';",
                        baglanti, islem)) varyantTablosuVar = Convert.ToInt32(komut.ExecuteScalar()) > 0;
                    if (varyantTablosuVar && kategoriId == taban.KategoriId)
                        using (var komut = new SQLiteCommand(@"
INSERT INTO urun_bazli_varyant_eslestirme
(eslestirme_id, varyant_barkod, sizin_varyant_1, sizin_varyant_2, eslestirilen_varyant_1, eslestirilen_varyant_1_id, eslestirilen_varyant_2, eslestirilen_varyant_2_id,
 platform_varyant_1_name, platform_varyant_1_name_id, platform_varyant_2_name, platform_varyant_2_name_id)
SELECT @e, varyant_barkod, sizin_varyant_1, sizin_varyant_2, eslestirilen_varyant_1, eslestirilen_varyant_1_id, eslestirilen_varyant_2, eslestirilen_varyant_2_id,
 platform_varyant_1_name, platform_varyant_1_name_id, platform_varyant_2_name, platform_varyant_2_name_id
FROM urun_bazli_varyant_eslestirme WHERE eslestirme_id=@taban;", baglanti, islem))
                        {
                            komut.Parameters.AddWithValue("@e", yeniId);
                            komut.Parameters.AddWithValue("@taban", taban.Id);
                            komut.ExecuteNonQuery();
                        }
                    // The upsert keeps one marker per supplier and code, pointing at the newest
                    // manual version.
                    using (var komut = new SQLiteCommand(@"
INSERT INTO n11_elle_duzeltme(tedarikci, urun_kodu, versiyon, kayit_tarihi) VALUES(@t, @u, @v, datetime('now','localtime'))
ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET versiyon=excluded.versiyon, kayit_tarihi=excluded.kayit_tarihi;", baglanti, islem))
                    {
                        komut.Parameters.AddWithValue("@t", tedarikci);
                        komut.Parameters.AddWithValue("@u", kod);
                        komut.Parameters.AddWithValue("@v", versiyon);
                        komut.ExecuteNonQuery();
                    }
                    islem.Commit();
                    return versiyon;
                }
            }
        }

        /// <summary>
        /// Re-reads the whole supplier but replaces only this product in _urunler, keeping its list
        /// position. Detail tabs and attributes are refreshed, then the grid is rebuilt under
        /// _secimYukleniyor so the reselection triggers no second load. If the product is missing
        /// from either list, nothing changes.
        /// </summary>
        private async Task UrunuYenileAsync(string tedarikci, string kod)
        {
            var liste = await Task.Run(() => VeriyiOku(tedarikci));
            var yeni = liste.FirstOrDefault(x => x.Kod == kod);
            var sira = _urunler.FindIndex(x => x.Kod == kod);
            if (yeni == null || sira < 0) return;
            _urunler[sira] = yeni;
            _seciliUrun = yeni;
            SurumleriDoldur(yeni);
            MagazalariDoldur(yeni);
            KatalogBilgisiniYaz(yeni);
            await DuzenlemeyiYukleAsync();
            _secimYukleniyor = true;
            try { FiltreUygula(); }
            finally { _secimYukleniyor = false; }
        }

        /// <summary>
        /// Ürünü N11 kataloğundaki bir ürüne bağlar ve mevcut eşleştirmenin kopyasını
        /// yeni bir elle düzeltme sürümü olarak kaydeder.
        /// </summary>
        async Task KatalogBaglaAsync()
        {
            var u = _seciliUrun;
            var taban = _duzenlenenSurum;
            if (u == null || taban == null) return;
            if (_magazaAnahtarlari.Count == 0)
            {
                MessageBox.Show(this, "N11 mağaza anahtarı okunamadı; katalog araması yapılamıyor.",
                    "N11 kataloğu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The catalog picker searches with the main code, every variant barcode, and the main
            // code's barcode from OpenCart.
            var kodlar = new List<string> { u.Kod };
            kodlar.AddRange(u.Varyantlar);
            var barkodlar = await Task.Run(() => BarkodlariOku(_yuklenenTedarikci, u.Kod));
            // The picker returns (code to link, catalog id, catalog title), or null on cancel.
            var secim = KatalogSecici.Sec(this, _magazaAnahtarlari[0], kodlar, barkodlar, u.Ad);
            if (secim == null)
                return;
            // Linking saves a copy of the base version, so unsaved attribute edits would be lost;
            // the user is asked first.
            if (_degisti && !DegisiklikKaybiOnayi())
                return;
            if (MessageBox.Show(this,
                    "\"" + secim.Item1 + "\" kodu N11 kataloğundaki şu ürüne bağlanacak:\n\n" + secim.Item3 +
                    "  (katalog " + secim.Item2 + ")\n\n" +
                    "• Ürün N11'e bu katalog kimliğiyle gönderilir (yeni ürün önermek yerine katalogdaki ürüne bağlanır).\n" +
                    "• Bütün mağazalarda yeniden denenmesi için mevcut eşleştirmenin kopyası yeni bir elle düzeltme sürümü olarak kaydedilir.\n\n" +
                    "Devam edilsin mi?", "N11 kataloğuna bağla", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            var tedarikci = _yuklenenTedarikci;
            try
            {
                await Task.Run(() =>
                {
                    using (var baglanti = Baglanti(EslestirmeDb))
                    {
                        baglanti.Open();
                        using (var komut = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS n11_katalog_baglama
(
    tedarikci TEXT NOT NULL,
    kod TEXT NOT NULL,
    catalog_id INTEGER NOT NULL,
    katalog_basligi TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, kod)
);", baglanti)) komut.ExecuteNonQuery();
                        using (var komut = new SQLiteCommand(@"
INSERT INTO n11_katalog_baglama(tedarikci, kod, catalog_id, katalog_basligi, kayit_tarihi) VALUES(@t, @k, @c, @b, datetime('now','localtime'))
ON CONFLICT(tedarikci, kod) DO UPDATE SET catalog_id=excluded.catalog_id, katalog_basligi=excluded.katalog_basligi, kayit_tarihi=excluded.kayit_tarihi;", baglanti))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci);
                            komut.Parameters.AddWithValue("@k", secim.Item1);
                            komut.Parameters.AddWithValue("@c", secim.Item2);
                            komut.Parameters.AddWithValue("@b", secim.Item3 ?? "");
                            komut.ExecuteNonQuery();
                        }
                    }
                });
                // The edit category is reset to the base version's, so the copy keeps the category
                // of the version it was made from even after an unsaved category change.
                _duzenKategoriId = taban.KategoriId;
                _duzenKategoriYolu = taban.KategoriYolu;
                // Null selections make SurumKaydet copy the base attribute rows.
                await SurumuKaydetVeYenileAsync(u, taban, null);
                lblDurum.Text = secim.Item1 + " N11 kataloğuna (" + secim.Item2 + ") bağlandı.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Bağlanamadı: " + ex.Message, "N11 kataloğu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps the main code to its barcode from OpenCart, or to the code itself when the barcode
        /// is blank; without the database file the map is empty.
        /// </summary>
        private static Dictionary<string, string> BarkodlariOku(string tedarikci, string kod)
        {
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(Yol(OpencartDb))) return sonuc;

            using (var baglanti = Baglanti(OpencartDb))
            {
                baglanti.Open();
                using (var komut = new SQLiteCommand("SELECT barkod FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u LIMIT 1;", baglanti))
                {
                    komut.Parameters.AddWithValue("@t", tedarikci ?? "");
                    komut.Parameters.AddWithValue("@u", kod ?? "");
                    var barkod = S(komut.ExecuteScalar()).Trim();
                    sonuc[kod] = barkod.Length > 0 ? barkod : kod;
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Deletes every link of the product, for the main code and any variant barcodes, and
        /// clears them in memory; no new version is written.
        /// </summary>
        private async Task KatalogKaldirAsync()
        {
            var u = _seciliUrun;
            if (u == null || u.Kataloglar.Count == 0) return;
            if (MessageBox.Show(this,
                    u.Kod + " ürününün N11 katalog bağlantısı kaldırılacak; ürün bundan sonra katalog kimliği " +
                    "olmadan gönderilir. Devam edilsin mi?", "Katalog bağlantısı",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var tedarikci = _yuklenenTedarikci;
            var kodlar = u.Kataloglar.Keys.ToList();
            await Task.Run(() =>
            {
                using (var baglanti = Baglanti(EslestirmeDb))
                {
                    baglanti.Open();
                    foreach (var kod in kodlar)
                        using (var komut = new SQLiteCommand(
                            "DELETE FROM n11_katalog_baglama WHERE tedarikci=@t AND kod=@k;", baglanti))
                        {
                            komut.Parameters.AddWithValue("@t", tedarikci);
                            komut.Parameters.AddWithValue("@k", kod);
                            komut.ExecuteNonQuery();
                        }
                }
            });
            u.Kataloglar.Clear();
            KatalogBilgisiniYaz(u);
            lblDurum.Text = u.Kod + " katalog bağlantısı kaldırıldı.";
        }

        /// <summary>
        /// Opens the submission card for the selected product as a non-modal window owned by this
        /// form.
        /// </summary>
        private void KartiAc()
        {
            if (_seciliUrun == null || string.IsNullOrWhiteSpace(_yuklenenTedarikci)) return;
            new Urun_gonderim_karti(_seciliUrun.Kod, _yuklenenTedarikci).Show(this);
        }
    }
}
