/*
 * Product-list window for a marketplace integration, holding fields for paging, sorting, column
 * filters, image previews, selection and per-store credentials. The constructor hooks grid header
 * events and adds a toolbar whose buttons open other windows, reusing one that is already open.
 * Three combo boxes cascade: choosing a marketplace in comboBox1 clears the two lower boxes and
 * awaits a loader that fills comboBox2 with stores, and choosing a store fills comboBox3 from
 * SQLite. That last step runs two queries in order: first it reads the suppliers chosen for the
 * platform and store, then the active source names that match those suppliers.
 */
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /// <summary>
        /// Relative path, so the database file is resolved against the process working directory;
        /// WAL journaling plus a 15000 ms busy timeout makes a connection wait for a lock held by
        /// another connection instead of failing at once.
        /// </summary>
        private string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        /// <summary>
        /// Paging defaults: 50 rows per page, starting at page 1.
        /// </summary>
        private const int PageSize = 50;
        private int _currentPage = 1;
        private int _totalCount, _totalPages;
        /// <summary>
        /// Default ordering is by SQLite rowid, newest first.
        /// </summary>
        private string _sortColumn = "rowid";
        private string _sortDirection = "DESC";
        /// <summary>
        /// Column filters are keyed case-insensitively, so "Ad" and "ad" name the same filter
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _columnFilters =
           new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _imageHttp = new HttpClient();
        /// <summary>
        /// Image cache keys ignore case, so two URLs or keys that differ only in letter case share
        /// one cached Image.
        /// </summary>
        private readonly Dictionary<string, Image> _imageCache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private ToolStripComboBox _filterCombo;
        private bool _filterUiBuilding;
        private ImagePreviewForm _imgPreview;
        private CancellationTokenSource _imgCts;
        private const string SelectColumnName = "col_sec";
        private ContextMenuStrip _gridContextMenu;
        private ToolStripDropDown _filterDropDown;
        private ToolStripTextBox _filterBox;
        private string _filterTargetColumn;
        private System.Windows.Forms.Timer _headerFilterTimer;
        private CheckBox _headerCheckBox = new CheckBox();
        private string _rightClickedUrunKodu = "";
        private string _rightClickedVaryantSayisi = "";
        private string _rightClickedKaynakAdi = "";
        /// <summary>
        /// Selected product codes are kept in a case-insensitive set; adding "ABC1" after "abc1"
        /// does not create a second entry.
        /// </summary>
        private HashSet<string> _seciliUrunKodlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Manuel_urunler _manuelUrunler;
        private Yapay_zeka_urunleri _yapayZekaUrunleri;
        private string _searchColumn;
        private string _searchText;
        private readonly Dictionary<string, string> _originalHeaderTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// N11 store name mapped to a username/password pair, with case-insensitive lookup by store
        /// name.
        /// </summary>
        private readonly Dictionary<string,(string Username,string Password)> _n11MagazaKeyleri =new Dictionary<string,(string,string)>(StringComparer.OrdinalIgnoreCase);

        private IContainer components;
        private Label label10;
        private Label label11;
        private Label label13;
        private Label label7;
        private Label label6;
        private ComboBox comboBox3;
        private ComboBox comboBox2;
        private Label label4;
        private ComboBox comboBox1;
        private DataGridView dataGridView1;
        private Button btnPrev;
        private Button btnNext;
        private Label lblPage;
        private TableLayoutPanel tableLayoutPanel1;
        private Label label1;

        public Urun_listesi()
        {
            InitializeComponent();
            // Two handlers are attached to ColumnHeaderMouseClick, and both run on every header
            // click in the order they were subscribed.
            dataGridView1.ColumnHeaderMouseClick += dataGridView1_ColumnHeaderMouseClick;
            dataGridView1.DataBindingComplete += dataGridView1_DataBindingComplete;
            dataGridView1.ColumnHeaderMouseClick += dataGridView1_ColumnHeaderMouseClick_RightFilter;
 
            // Auto-sizing panel with wrapping off, so all toolbar buttons stay on a single row at
            // the fixed position (21, 42).
            var topToolbar = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Location = new Point(21, 42),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            var btnManuelEkle = new Button
            {
                Text = "+  Manuel Ürün Ekle / Excel ile Yükle",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 10, 0),
                BackColor = System.Drawing.Color.DarkOrange,
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                Padding = new Padding(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnManuelEkle.FlatAppearance.BorderSize = 0;
            btnManuelEkle.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(230, 115, 0);
            btnManuelEkle.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(205, 100, 0);
            // Keeps at most one Manuel_urunler window through this field; a closed form is
            // disposed, so IsDisposed sends the click down the path that creates and shows a new
            // one.
            btnManuelEkle.Click += (s, e) =>
            {
                if (_manuelUrunler == null || _manuelUrunler.IsDisposed)
                {
                    _manuelUrunler = new Manuel_urunler();
                    _manuelUrunler.Show();
                }
                else
                {
                    _manuelUrunler.BringToFront();
                }
            };

            var btnYapayZeka = new Button
            {
                Text = "✦  Yapay Zeka Ürünleri",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                BackColor = System.Drawing.Color.FromArgb(91, 70, 190),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                Padding = new Padding(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnYapayZeka.FlatAppearance.BorderSize = 0;
            btnYapayZeka.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(76, 57, 165);
            btnYapayZeka.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(62, 46, 140);
            // Same single-instance pattern as the manual-product button, tracked by its own field.
            btnYapayZeka.Click += (s, e) =>
            {
                if (_yapayZekaUrunleri == null || _yapayZekaUrunleri.IsDisposed)
                {
                    _yapayZekaUrunleri = new Yapay_zeka_urunleri();
                    _yapayZekaUrunleri.Show();
                }
                else
                {
                    _yapayZekaUrunleri.BringToFront();
                }
            };

            var btnWebUrunAl = new Button
            {
                Text = "🌐  Web'den Ürün Al",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(10, 0, 0, 0),
                BackColor = System.Drawing.Color.FromArgb(21, 101, 192),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                Padding = new Padding(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnWebUrunAl.FlatAppearance.BorderSize = 0;
            // This button searches Application.OpenForms instead of keeping a field, so any open
            // WebBot_siteler window is reused, even one opened from another part of the program.
            btnWebUrunAl.Click += (s, e) =>
            {
                WebBot_siteler existing = Application.OpenForms.OfType<WebBot_siteler>().FirstOrDefault();
                if (existing != null) { existing.BringToFront(); return; }
                new WebBot_siteler().Show();
            };

            var btnXMLYayin = new Button
            {
                Text = "⇪  XML Yayını",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(10, 0, 0, 0),
                BackColor = System.Drawing.Color.FromArgb(0, 120, 60),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                Padding = new Padding(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnXMLYayin.FlatAppearance.BorderSize = 0;
            // Same OpenForms lookup as the web button: an existing Xml_yayini window is brought
            // forward and the handler returns before creating a new one.
            btnXMLYayin.Click += (s, e) =>
            {
                Xml_yayini existing = Application.OpenForms.OfType<Xml_yayini>().FirstOrDefault();
                if (existing != null) { existing.BringToFront(); return; }
                new Xml_yayini().Show();
            };

            topToolbar.Controls.Add(btnManuelEkle);
            topToolbar.Controls.Add(btnYapayZeka);
            topToolbar.Controls.Add(btnWebUrunAl);
            topToolbar.Controls.Add(btnXMLYayin);

            // The guide button copies the XML button's font and padding so it matches the other
            // toolbar buttons.
            var btnKilavuz = KilavuzDugmesi.Olustur("urun-listesi");
            btnKilavuz.Margin = new Padding(10, 0, 0, 0);
            btnKilavuz.Font = btnXMLYayin.Font;
            btnKilavuz.Padding = btnXMLYayin.Padding;
            topToolbar.Controls.Add(btnKilavuz);

            this.Controls.Add(topToolbar);

        }
        /// <summary>
        /// async void event handler: the awaited loader runs while the UI stays responsive, and
        /// nothing awaits this method itself.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // DataSource is cleared before Items.Clear because a data-bound ComboBox does not
            // allow its Items to be changed directly; both lower boxes are emptied so stores and
            // sources from the previous marketplace do not remain.
            comboBox2.DataSource = null;
            comboBox2.Items.Clear();
            comboBox2.SelectedIndex = -1;
            comboBox3.DataSource = null;
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            // With no marketplace selected, the handler returns here and both dependent boxes stay
            // empty.
            if (comboBox1.SelectedItem == null) return;

            string selectedMarketplace = comboBox1.SelectedItem.ToString();

            // Matching uses the exact display text, with case and Turkish letters included; a
            // marketplace that matches none of these strings leaves comboBox2 empty.
            if (selectedMarketplace == "Trendyol")
                await LoadMagazaAdlariVeIdIntoComboBox2();
            else if (selectedMarketplace == "Hepsiburada")
                await LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2();
            else if (selectedMarketplace == "Ptt Avm")
                await LoadPttavmMagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "Pazarama")
                await LoadPazaramaMagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "N11")
                await LoadN11MagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "İdefix")
                await LoadIdefixMagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "ÇiçekSepeti")
                await LoadCiceksepetiMagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "Trendruum")
                await LoadTrendruumMagazaAdlariIntoComboBox2();
            else if (selectedMarketplace == "Amazon")
                await LoadAmazonMagazaAdlariIntoComboBox2();

        }
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing comboBox2 elsewhere can raise this event with no item selected; the guard
            // stops comboBox3 from being loaded for an empty store.
            if (comboBox2.SelectedItem == null) return;

            // MAĞAZA seçilince görünür listeyi güncelle
            LoadKaynakAdlariIntoComboBox3();
           
        }

        // Seçilen pazaryeri+mağaza için aktif kaynakların adlarını yükle
        private void LoadKaynakAdlariIntoComboBox3()
        {
            // Starts every reload from an empty box, so an early return or an exception leaves no
            // stale sources.
            comboBox3.DataSource = null;
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            // GetItemText returns the displayed text even when the item is a bound object; a blank
            // platform or store stops the load before any database access.
            string platformSecim = comboBox1.GetItemText(comboBox1.SelectedItem)?.Trim();
            string magazaSecim = comboBox2.GetItemText(comboBox2.SelectedItem)?.Trim();
            if (string.IsNullOrWhiteSpace(platformSecim) || string.IsNullOrWhiteSpace(magazaSecim)) return;

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();

                    // 1) platform+mağaza için seçili tedarikçileri bul
                    var tedarikciIds = new List<string>();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Both sides are trimmed and compared with NOCASE, so " Trendyol " matches
                        // "trendyol"; SQLite's NOCASE folds only ASCII letters, so letters such as
                        // İ must match exactly; blank supplier values are dropped.
                        cmd.CommandText = @"
                    SELECT DISTINCT TRIM(tedarikci) AS tedarikci
                    FROM magaza_tedarikci_secimi
                    WHERE TRIM(platform) = @platform COLLATE NOCASE
                      AND TRIM(magaza)   = @magaza   COLLATE NOCASE
                      AND IFNULL(TRIM(tedarikci), '') <> ''
                ";
                        cmd.Parameters.AddWithValue("@platform", platformSecim);
                        cmd.Parameters.AddWithValue("@magaza", magazaSecim);

                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string v = rd["tedarikci"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(v)) tedarikciIds.Add(v.Trim());
                            }
                        }
                    }

                    // The placeholder is a real list item, but SelectedIndex -1 leaves it
                    // unselected.
                    if (tedarikciIds.Count == 0)
                    {
                        comboBox3.DataSource = new List<string> { "Tedarikçi Bulunamadı." };
                        comboBox3.SelectedIndex = -1;
                        return;
                    }

                    // 2) Bu tedarikçilere karşılık gelen **aktif** kaynakların ADLARI
                    var kaynakAdlari = new List<string>();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Builds one named parameter per supplier so the IN list stays
                        // parameterized; for 3 suppliers the clause becomes IN (@t0,@t1,@t2).
                        var paramNames = new List<string>();
                        for (int i = 0; i < tedarikciIds.Count; i++)
                        {
                            string pn = "@t" + i;
                            paramNames.Add(pn);
                            cmd.Parameters.AddWithValue(pn, tedarikciIds[i]);
                        }

                        // Supplier values are matched against source names, and this comparison
                        // uses the default binary collation, so case must match exactly, unlike
                        // the first query; only rows whose status is exactly 'Aktif' qualify.
                        cmd.CommandText = $@"
                    SELECT DISTINCT TRIM(kaynak_adi) AS kaynak_adi
                    FROM urun_kaynaklari
                    WHERE aktif_pasif = 'Aktif'
                      AND TRIM(kaynak_adi) IN ({string.Join(",", paramNames)})
                    ORDER BY kaynak_adi
                ";

                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string v = rd["kaynak_adi"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(v)) kaynakAdlari.Add(v.Trim());
                            }
                        }
                    }

                    // Suppliers were found but none has an active source with a matching name, so
                    // the same unselected placeholder is shown.
                    if (kaynakAdlari.Count == 0)
                    {
                        comboBox3.DataSource = new List<string> { "Tedarikçi Bulunamadı." };
                        comboBox3.SelectedIndex = -1;
                        return;
                    }

                    // 3) Görünen liste: kaynak_adi (tekilleştir)
                    comboBox3.DataSource = kaynakAdlari
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // SQL DISTINCT is case-sensitive here, so "Abc" and "abc" can both arrive, and
                    // the ignore-case Distinct above keeps the first; clearing the selection after
                    // binding means binding does not leave the first source preselected.
                    comboBox3.SelectedIndex = -1;
                   
                }
            }
            catch (Exception ex)
            {
                // Failures from opening the database or running either query end up here, and the
                // box stays in the cleared state set at the start of the method.
                MessageBox.Show("Kaynak adları yüklenirken hata oluştu: " + ex.Message);
            }
        }



    }
}
