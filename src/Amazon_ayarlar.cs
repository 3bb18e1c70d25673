/*
 * Edits, for each Amazon store and OpenCart supplier, which product categories and brands may be
 * sent, how the brand of a new catalog card is chosen, and whether new cards may be opened, then
 * copies the saved category and brand filters to other stores. On load it ensures the local
 * settings database, loads connected stores from the store service and suppliers from the OpenCart
 * SQLite table. After that, each change of store or supplier refills both checked lists with
 * product counts from that table. Settings are read and written through AmazonYerelDb. An empty
 * saved list means no filter, and a fully checked list is saved as empty. Two flags keep list
 * loads from overlapping, and two more let the copy button also act as a stop control.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class Amazon_ayarlar : Form
    {
        /// <summary>
        /// SQLite connection string for the OpenCart product file. WAL journaling lets readers and
        /// a writer work at the same time, and the busy timeout makes access to a locked database
        /// wait up to 15 seconds before raising an error.
        /// </summary>
        private const string OpenCartConnStr =
            "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Static, so one HttpClient is shared by every instance of this form and passed to each
        /// AmazonMagazaManager built in LoadMagazalarAsync.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// _yukleniyor is true while ListeleriYukleAsync runs. _yenidenYukle records that another
        /// call arrived in the meantime, so exactly one more pass runs afterwards, even if several
        /// calls arrived during one pass.
        /// </summary>
        private bool _yukleniyor;
        private bool _yenidenYukle;

        /// <summary>
        /// Target picker for the copy. After LoadMagazalarAsync clears it, its first item is the
        /// all-stores label, followed by the same connected stores as comboBox1 as name/id pairs.
        /// </summary>
        private ComboBox cmbHedefMagaza;
        private Button btnKopyala;
        /// <summary>
        /// _kopyalamaSuruyor marks a running copy, so btnKopyala_Click acts as a stop. _kopyaIptal
        /// is the stop request, read between targets and between retry attempts. The copy's finally
        /// block resets both.
        /// </summary>
        private bool _kopyalamaSuruyor;
        private volatile bool _kopyaIptal;

        // Hedef listesindeki "tedarikçiye bağlı tüm mağazalar" seçeneği
        private const string TumMagazalarEtiketi = "Tüm Mağazalar (bu tedarikçiye bağlı olanlar)";

        private IContainer components;
        private Label label1;
        private ComboBox comboBox1;
        private Label label2;
        private ComboBox comboBox2;
        private Label label3;
        private CheckedListBox checkedListBox1;
        private Label label4;
        private CheckedListBox checkedListBox2;
        private Label label5;
        private CheckBox checkBox1;
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private Label label6;
        private RadioButton radioMarkaUrun;
        private RadioButton radioMarkaGenel;
        private RadioButton radioMarkaSabit;
        private TextBox txtSabitMarka;

        // magaza id → görünen ad (hedef seçiminde etiket göstermek için)
        private readonly Dictionary<string, string> _magazaAdlari =
            new Dictionary<string, string>();

        public Amazon_ayarlar()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the height added for the copy row comes on top of
            // the ClientSize the designer sets.
            KopyalamaBolumunuKur();
        }

        // ---------------------------------------------------------------- Kopyalama bölümü
        /// <summary>
        /// Formun altına hedef mağaza seçimi ve "Kopyala" butonundan oluşan satırı ekler.
        /// </summary>
        private void KopyalamaBolumunuKur()
        {
            // A 46 px strip docked at the bottom; 9 px of top and bottom padding leaves 28 px for
            // the row inside.
            Panel alt = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(10, 9, 10, 9)
            };
            TableLayoutPanel satir = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1
            };
            // The label and button take their natural width and the middle column gets all the
            // remaining width, so the target picker stretches with the form.
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Label etiket = new Label
            {
                Text = "Bu ayarları kopyala →",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 0)
            };
            cmbHedefMagaza = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 8, 3)
            };
            btnKopyala = new Button
            {
                Text = "Kopyala",
                Width = 110,
                Height = 25,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0)
            };
            // One handler both starts a copy and, while a copy runs, requests it to stop.
            btnKopyala.Click += btnKopyala_Click;

            satir.Controls.Add(etiket, 0, 0);
            satir.Controls.Add(cmbHedefMagaza, 1, 0);
            satir.Controls.Add(btnKopyala, 2, 0);
            alt.Controls.Add(satir);

            // The form grows by the strip's height so the docked strip sits below the designer
            // controls, which use fixed positions, instead of covering them.
            Height += alt.Height;
            Controls.Add(alt);
        }

        private async void Amazon_ayarlar_Load(object sender, EventArgs e)
        {
            // The local database is ensured before any read. Stores load before suppliers, and
            // setting the first store already raises SelectedIndexChanged; that pass finds no
            // supplier yet and returns early. Either this call or the one raised by the supplier
            // selection fills the lists, and the re-entry guard runs the other once it finishes.
            await AmazonYerelDb.EnsureDatabaseAsync();
            await LoadMagazalarAsync();
            await LoadTedarikcilerAsync();
            await ListeleriYukleAsync();
        }

        private async Task LoadMagazalarAsync()
        {
            try
            {
                // The raw JSON from the store service is read dynamically. If success is anything
                // other than true, both pickers keep only what was added before the loop.
                AmazonMagazaManager magazaManager = new AmazonMagazaManager(client);
                string rawData = await magazaManager.FetchRawAmazonMagazaDetailsAsync();
                dynamic result = JsonConvert.DeserializeObject(rawData);
                comboBox1.Items.Clear();
                cmbHedefMagaza.Items.Clear();
                cmbHedefMagaza.Items.Add(TumMagazalarEtiketi);
                _magazaAdlari.Clear();
                if (result.success == true)
                {
                    foreach (var magaza in result.magazalar)
                    {
                        // Only stores whose durum equals bagli, ignoring case, are offered; a
                        // missing durum counts as empty and is skipped. Each kept store goes into
                        // both pickers and into _magazaAdlari, where a repeated id keeps the last
                        // name.
                        string durum = magaza.durum != null ? magaza.durum.ToString() : "";
                        if (!string.Equals(durum, "bagli", StringComparison.OrdinalIgnoreCase)) continue;
                        string ad = magaza.magaza_adi.ToString();
                        string id = magaza.magaza_id.ToString();
                        comboBox1.Items.Add(new KeyValuePair<string, string>(ad, id));
                        cmbHedefMagaza.Items.Add(new KeyValuePair<string, string>(ad, id));
                        _magazaAdlari[id] = ad;
                    }
                }
                // Selecting index 0 raises comboBox1's SelectedIndexChanged and starts a list
                // load. On the target picker it preselects the all-stores label.
                if (comboBox1.Items.Count > 0) comboBox1.SelectedIndex = 0;
                if (cmbHedefMagaza.Items.Count > 0) cmbHedefMagaza.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any failure, whether in the request or in reading the JSON, is shown to the
                // user, and the pickers stay as far as they were filled.
                MessageBox.Show("Amazon mağazaları yüklenemedi: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task LoadTedarikcilerAsync()
        {
            // OpenCart ürünlerindeki tedarikçiler (kaynak_adi)
            try
            {
                // Cleared before reading, so a failed query leaves the supplier list empty or
                // partly filled and shows nothing to the user.
                comboBox2.Items.Clear();
                using (SQLiteConnection conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync();
                    // DISTINCT with ORDER BY gives each supplier once, sorted. The query only
                    // excludes NULL, so blank names are dropped in the loop.
                    string q =
                        "SELECT DISTINCT kaynak_adi FROM urun_tablosu " +
                        "WHERE kaynak_adi IS NOT NULL ORDER BY kaynak_adi;";
                    using (SQLiteCommand cmd = new SQLiteCommand(q, conn))
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string ted = rdr["kaynak_adi"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(ted)) comboBox2.Items.Add(ted);
                        }
                    }
                }
                // Selecting the first supplier raises SelectedIndexChanged, which starts a list
                // load during the Load sequence.
                if (comboBox2.Items.Count > 0) comboBox2.SelectedIndex = 0;
            }
            catch
            {
                // Tedarikçi listesi boş kalırsa butonlar zaten uyarı verecek.
            }
        }

        /// <summary>
        /// Returns the id half of the selected name/id pair, or null when nothing is selected or
        /// the item is not such a pair.
        /// </summary>
        private string SeciliMagazaId()
        {
            if (comboBox1.SelectedItem is KeyValuePair<string, string> kv)
                return kv.Value;
            return null;
        }

        /// <summary>
        /// Both pickers call ListeleriYukleAsync; its re-entry guard keeps quick successive changes
        /// from running loads that overlap.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            await ListeleriYukleAsync();
        }

        private async void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            await ListeleriYukleAsync();
        }

        /// <summary>
        /// Seçili mağaza + tedarikçi için kategori/marka listelerini OpenCart
        /// ürünlerinden doldurur ve ayarlı olanları işaretler.
        /// </summary>
        private async Task ListeleriYukleAsync()
        {
            // Guards against re-entry while an await is pending. A call that arrives during a load
            // is queued, and one more load runs after the current one finishes.
            if (_yukleniyor) { _yenidenYukle = true; return; }
            _yukleniyor = true;
            try
            {
                // Store and supplier are read once here. A change during the awaits below only
                // queues another pass, and that pass reads the new selection.
                string magazaId = SeciliMagazaId();
                string tedarikci = comboBox2.SelectedItem?.ToString();

                // Lists and the new-card box are cleared before the early return, so a missing
                // store or supplier leaves them empty instead of showing data from another pair.
                checkedListBox1.Items.Clear();
                checkedListBox2.Items.Clear();
                checkBox1.Checked = false;

                // Returning here still runs the finally block, so a queued reload is not lost.
                if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci))
                    return;

                // ---- Marka ayarı: sabit değer / genel etiket / ürünün markası ----
                try
                {
                    // The brand setting is JSON stored under a key built from store and supplier.
                    // For example, store 12 and supplier ABC give marka_ayari::12::ABC, with a
                    // value such as {"mod":"sabit","deger":"Foo"}. No stored value means mode
                    // urun.
                    string markaJson = await AmazonYerelDb.GenelAyarOkuAsync(
                        "marka_ayari::" + magazaId + "::" + tedarikci, "");
                    string mod = "urun";
                    string deger = "";
                    if (!string.IsNullOrWhiteSpace(markaJson))
                    {
                        JObject jm = JObject.Parse(markaJson);
                        mod = jm["mod"]?.ToString() ?? "urun";
                        deger = jm["deger"]?.ToString() ?? "";
                    }
                    // Any mode other than genel or sabit, including an unknown word, selects the
                    // product-brand option. deger is put into the text box whatever the mode.
                    radioMarkaGenel.Checked = (mod == "genel");
                    radioMarkaSabit.Checked = (mod == "sabit");
                    radioMarkaUrun.Checked = !radioMarkaGenel.Checked && !radioMarkaSabit.Checked;
                    txtSabitMarka.Text = deger;
                }
                catch
                {
                    // Invalid JSON or a failed read falls back to the product-brand option with an
                    // empty fixed brand.
                    radioMarkaUrun.Checked = true;
                    txtSabitMarka.Text = "";
                }

                // Saved allowed sets for this pair. The checks below call Contains on them, so
                // matching follows the comparer of the returned sets.
                HashSet<string> izinliKat = await AmazonYerelDb
                    .SatisKategorileriGetirAsync(magazaId, tedarikci);
                HashSet<string> izinliMarka = await AmazonYerelDb
                    .SatisMarkalariGetirAsync(magazaId, tedarikci);

                // Kayıtlı liste boşsa filtre yok demektir; o zaman listede hepsi işaretli gösterilir.
                bool tumKategoriler = izinliKat.Count == 0;
                bool tumMarkalar = izinliMarka.Count == 0;

                // The new-card flag is read for the store only, not for each supplier, so every
                // supplier of a store shows the same value.
                checkBox1.Checked = await AmazonYerelDb.YeniKartAcmaGetirAsync(magazaId);

                // ---- Listeleri doldur: kategoriler ve markalar OpenCart ürünlerinden ----
                // Veritabanı okuması pencereyi dondurmasın diye başka thread'de yapılır,
                // listelere ekleme UI thread'inde kalır.
                List<Tuple<string, long>> kategoriSatirlari = new List<Tuple<string, long>>();
                List<Tuple<string, long>> markaSatirlari = new List<Tuple<string, long>>();

                // Both queries run on one connection on a thread-pool thread. The two lists are
                // read only after the await, back on the UI thread, so no control is touched from
                // the background.
                await Task.Run(() =>
                {
                    using (SQLiteConnection conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();

                        // Her kategorinin ürün sayısı da gösterilir.
                        using (SQLiteCommand cmd = new SQLiteCommand(
                            "SELECT kategori_yolu, COUNT(*) AS adet FROM urun_tablosu " +
                            "WHERE kaynak_adi = @t AND kategori_yolu IS NOT NULL AND TRIM(kategori_yolu) <> '' " +
                            "GROUP BY kategori_yolu ORDER BY kategori_yolu;", conn))
                        {
                            // The supplier is passed as a parameter. Grouping uses the exact path
                            // text, so each distinct text becomes its own row with its own count.
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (SQLiteDataReader rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    string kat = rdr["kategori_yolu"]?.ToString();
                                    if (String.IsNullOrWhiteSpace(kat)) continue;
                                    long adet = rdr["adet"] == DBNull.Value ? 0 : Convert.ToInt64(rdr["adet"]);
                                    kategoriSatirlari.Add(Tuple.Create(kat, adet));
                                }
                        }

                        // Markalar da ürün sayısıyla birlikte.
                        using (SQLiteCommand cmd = new SQLiteCommand(
                            "SELECT marka, COUNT(*) AS adet FROM urun_tablosu " +
                            "WHERE kaynak_adi = @t AND marka IS NOT NULL AND TRIM(marka) <> '' " +
                            "GROUP BY marka ORDER BY marka;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (SQLiteDataReader rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    // Brands are grouped on the raw column but trimmed here, so
                                    // values that differ only in surrounding spaces become
                                    // separate rows with the same stored value.
                                    string m = rdr["marka"]?.ToString()?.Trim();
                                    if (String.IsNullOrWhiteSpace(m)) continue;
                                    long adet = rdr["adet"] == DBNull.Value ? 0 : Convert.ToInt64(rdr["adet"]);
                                    markaSatirlari.Add(Tuple.Create(m, adet));
                                }
                        }
                    }
                });

                // BeginUpdate and EndUpdate hold painting until all items are added. Each item is
                // a Satir whose display text adds the product count: path Ev/Mutfak with 42
                // products shows as "Ev/Mutfak   (42)", while Ev/Mutfak is what gets saved.
                checkedListBox1.BeginUpdate();
                foreach (Tuple<string, long> row in kategoriSatirlari)
                {
                    string yol = row.Item1;
                    int idx = checkedListBox1.Items.Add(new Satir(yol, yol + "   (" + row.Item2 + ")"));
                    // With no saved filter, every row is checked; otherwise only saved paths are
                    // checked. Saved paths that no longer occur in the products do not appear.
                    if (tumKategoriler || izinliKat.Contains(yol))
                        checkedListBox1.SetItemChecked(idx, true);
                }
                checkedListBox1.EndUpdate();

                checkedListBox2.BeginUpdate();
                foreach (Tuple<string, long> row in markaSatirlari)
                {
                    string mar = row.Item1;
                    int idx = checkedListBox2.Items.Add(new Satir(mar, mar + "   (" + row.Item2 + ")"));
                    if (tumMarkalar || izinliMarka.Contains(mar))
                        checkedListBox2.SetItemChecked(idx, true);
                }
                checkedListBox2.EndUpdate();
            }
            finally
            {
                // The flag is cleared before the queued pass starts; otherwise that pass would
                // count as re-entry and only queue itself again.
                _yukleniyor = false;
                if (_yenidenYukle)
                {
                    _yenidenYukle = false;
                    await ListeleriYukleAsync();
                }
            }
        }

        // ---- Listede görünen metin ile kaydedilen değeri ayrı tutan satır ----
        private sealed class Satir
        {
            /// <summary>
            /// Deger is the value written to settings. ToString returns the display text, which is
            /// what CheckedListBox shows.
            /// </summary>
            public string Deger { get; }
            private readonly string _gorunen;
            public Satir(string deger, string gorunen) { Deger = deger; _gorunen = gorunen; }
            public override string ToString() => _gorunen;
        }

        /// <summary>
        /// Checks every category row. button3 unchecks them, and button4 and button5 do the same
        /// for brands. A fully checked list is saved as no filter.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < checkedListBox1.Items.Count; i++) checkedListBox1.SetItemChecked(i, true);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < checkedListBox1.Items.Count; i++) checkedListBox1.SetItemChecked(i, false);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < checkedListBox2.Items.Count; i++) checkedListBox2.SetItemChecked(i, true);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < checkedListBox2.Items.Count; i++) checkedListBox2.SetItemChecked(i, false);
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // Selection, lists and brand mode are all checked before anything is written.
            string magazaId = SeciliMagazaId();
            string tedarikci = comboBox2.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci))
            {
                MessageBox.Show("Mağaza ve tedarikçi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // CheckedItems yields the Satir objects, so the saved values are the bare paths and
            // brands without the counts.
            List<string> kategoriler = checkedListBox1.CheckedItems
                .OfType<Satir>().Select(s => s.Deger).ToList();
            List<string> markalar = checkedListBox2.CheckedItems
                .OfType<Satir>().Select(s => s.Deger).ToList();

            // Tamamı seçiliyse "filtre yok" demektir; kayıt boş yazılır.
            if (kategoriler.Count == checkedListBox1.Items.Count) kategoriler.Clear();
            if (markalar.Count == checkedListBox2.Items.Count) markalar.Clear();

            // The radio state maps to genel, sabit or urun, the same words ListeleriYukleAsync
            // reads back.
            string markaMod = radioMarkaGenel.Checked ? "genel"
                            : radioMarkaSabit.Checked ? "sabit" : "urun";
            // The fixed brand is trimmed and saved in every mode; only sabit requires it to be
            // non-empty.
            string markaDeger = (txtSabitMarka.Text ?? "").Trim();
            if (markaMod == "sabit" && markaDeger.Length == 0)
            {
                MessageBox.Show("Sabit marka seçtiniz ama marka yazmadınız.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Four writes run in order: the brand JSON under the store/supplier key, the
                // categories, the brands, and the store's new-card flag. A failure skips the
                // remaining writes and shows the error.
                await AmazonYerelDb.GenelAyarYazAsync(
                    "marka_ayari::" + magazaId + "::" + tedarikci,
                    new JObject { ["mod"] = markaMod, ["deger"] = markaDeger }.ToString(Formatting.None));
                await AmazonYerelDb.SatisKategorileriKaydetAsync(magazaId, tedarikci, kategoriler);
                await AmazonYerelDb.SatisMarkalariKaydetAsync(magazaId, tedarikci, markalar);
                await AmazonYerelDb.YeniKartAcmaKaydetAsync(magazaId, checkBox1.Checked);

                // The summary reports the normalized result, so a fully checked list is reported
                // as no filter.
                MessageBox.Show(
                    "Kaydedildi.\n" +
                    "Kategori filtresi: " + (kategoriler.Count == 0 ? "YOK (tümü gider)" : kategoriler.Count + " kategori") + "\n" +
                    "Marka filtresi: " + (markalar.Count == 0 ? "YOK (tümü gider)" : markalar.Count + " marka") + "\n" +
                    "Yeni kart açma: " + (checkBox1.Checked ? "AÇIK" : "KAPALI") + "\n" +
                    "Yeni kart markası: " + (markaMod == "genel" ? "Genel (markasız)"
                                              : markaMod == "sabit" ? "Sabit (" + markaDeger + ")"
                                              : "Ürünün markası"),
                    "Amazon Ayarları",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydedilemedi: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ============================================================ Ayarları Kopyala
        // Seçili mağazanın + tedarikçinin kayıtlı filtrelerini aynı tedarikçiye bağlı
        // başka bir mağazaya ya da bağlı tüm mağazalara yazar.

        private async void btnKopyala_Click(object sender, EventArgs e)
        {
            // Kopyalama devam ederken bu buton DURDUR olarak davranıyor.
            if (_kopyalamaSuruyor)
            {
                // This only sets the request. The copy loop checks it before each target and
                // between retries, so the store in progress finishes first.
                _kopyaIptal = true;
                btnKopyala.Text = "Durduruluyor...";
                return;
            }

            string kaynakId = SeciliMagazaId();
            string tedarikci = comboBox2.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(kaynakId) || string.IsNullOrWhiteSpace(tedarikci))
            {
                MessageBox.Show("Önce kaynak mağaza ve tedarikçi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (cmbHedefMagaza.SelectedItem == null)
            {
                MessageBox.Show("Kopyalanacak hedefi seçiniz.", "Eksik Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Kopyalama KAYITLI olanı taşır; ekrandaki seçim kayıtlıdan farklıysa
            // önce kaydedilip kaydedilmeyeceği sorulur.
            List<string> acikKat = checkedListBox1.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();
            List<string> acikMarka = checkedListBox2.CheckedItems.OfType<Satir>().Select(s => s.Deger).ToList();
            // Same normalization as in Kaydet: a fully checked list becomes empty, so the
            // comparison below matches what saving would store.
            if (acikKat.Count == checkedListBox1.Items.Count) acikKat.Clear();
            if (acikMarka.Count == checkedListBox2.Items.Count) acikMarka.Clear();

            // SetEquals compares the lists as sets, so order and duplicates do not count. Matching
            // uses the comparer of the returned set.
            HashSet<string> kayitliKat = await AmazonYerelDb.SatisKategorileriGetirAsync(kaynakId, tedarikci);
            HashSet<string> kayitliMarka = await AmazonYerelDb.SatisMarkalariGetirAsync(kaynakId, tedarikci);

            bool ekranFarkli =
                !kayitliKat.SetEquals(acikKat) || !kayitliMarka.SetEquals(acikMarka);
            if (ekranFarkli)
            {
                var cevap = MessageBox.Show(
                    "Ekrandaki seçimler henüz kaydedilmemiş. Kopyalama KAYITLI ayarları taşır." +
                    Environment.NewLine + Environment.NewLine +
                    "Önce kaydedip öyle kopyalayalım mı?",
                    "Kaydedilmemiş değişiklik", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                // Cancel stops. No copies the saved filters as they are and leaves the screen
                // unsaved. Yes saves the screen selection first and copies that.
                if (cevap == DialogResult.Cancel) return;
                if (cevap == DialogResult.Yes)
                {
                    // Only categories and brands are saved here. The brand mode and the new-card
                    // flag are neither saved here nor copied below.
                    await AmazonYerelDb.SatisKategorileriKaydetAsync(kaynakId, tedarikci, acikKat);
                    await AmazonYerelDb.SatisMarkalariKaydetAsync(kaynakId, tedarikci, acikMarka);
                    // The in-memory sets are rebuilt from the lists just saved, with
                    // case-insensitive matching, so the counts and the copy use them without
                    // another read.
                    kayitliKat = new HashSet<string>(acikKat, StringComparer.OrdinalIgnoreCase);
                    kayitliMarka = new HashSet<string>(acikMarka, StringComparer.OrdinalIgnoreCase);
                }
            }

            // ---- Hedefleri belirle ----
            // Tek bir mağaza ya da o tedarikçiye BAĞLI olan TÜM mağazalar.
            List<KeyValuePair<string, string>> hedefler = new List<KeyValuePair<string, string>>();
            // The all-stores entry is the only string item; store entries are name/id pairs, for
            // which the as-cast gives null.
            if ((cmbHedefMagaza.SelectedItem as string) == TumMagazalarEtiketi)
            {
                HashSet<string> bagliIdler;
                try
                {
                    // Okuma başka thread'de yapılır.
                    bagliIdler = await Task.Run(() => TedarikciyeAtanmisMagazaIdleri(tedarikci));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Mağaza-tedarikçi atamaları okunamadı: " + ex.Message,
                        "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                foreach (object o in cmbHedefMagaza.Items)
                {
                    // Candidates come from the target picker, so only connected stores are
                    // considered. The source store and stores not assigned to this supplier are
                    // skipped: with stores 1, 2 and 3, source 1 and only 3 assigned, the single
                    // target is 3.
                    if (!(o is KeyValuePair<string, string> m)) continue;
                    if (m.Value == kaynakId) continue;      // kaynağın kendisine yazma
                    if (!bagliIdler.Contains(m.Value)) continue;
                    hedefler.Add(m);
                }
                // An empty target list ends with a hint instead of a copy to nothing.
                if (hedefler.Count == 0)
                {
                    MessageBox.Show("\"" + tedarikci + "\" tedarikçisine bağlı başka mağaza bulunamadı." +
                        Environment.NewLine + Environment.NewLine +
                        "Kopyalama yalnızca bu tedarikçinin atandığı mağazalara yapılır; atamaları " +
                        "Mağaza-Tedarikçi Seçimi ekranından yapabilirsiniz.",
                        "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            else
            {
                // Any other selection is a name/id pair, so it is cast directly.
                KeyValuePair<string, string> hedef = (KeyValuePair<string, string>)cmbHedefMagaza.SelectedItem;
                if (hedef.Value == kaynakId)
                {
                    MessageBox.Show("Kaynak ve hedef mağaza aynı olamaz.", "Uyarı",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                hedefler.Add(hedef);
            }

            // The confirmation shows the saved counts and warns that the targets' filters for this
            // supplier are replaced. When both sets are empty, the copy clears the targets'
            // filters.
            if (MessageBox.Show(
                    "Kaynak mağazanın \"" + tedarikci + "\" tedarikçisi için kayıtlı filtreleri " +
                        hedefler.Count + " mağazaya kopyalanacak:" + Environment.NewLine + Environment.NewLine +
                    "  • Kategori filtresi: " + (kayitliKat.Count == 0
                        ? "YOK (tümü gider)"
                        : kayitliKat.Count + " izinli kategori") + Environment.NewLine +
                    "  • Marka filtresi: " + (kayitliMarka.Count == 0
                        ? "YOK (tümü gider)"
                        : kayitliMarka.Count + " izinli marka") + Environment.NewLine + Environment.NewLine +
                    "Hedef mağazalardaki bu tedarikçiye ait mevcut filtreler SİLİNİP yerine bunlar yazılacak." +
                    (kayitliKat.Count == 0 && kayitliMarka.Count == 0
                        ? Environment.NewLine + "DİKKAT: Kaynakta filtre yok — hedeflerdeki filtreler "
                          + "TEMİZLENECEK (hepsi gider)."
                        : "") +
                    Environment.NewLine + Environment.NewLine + "Devam edilsin mi?",
                    "Filtreleri Kopyala", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) !=
                DialogResult.Yes)
                return;

            // From here until the finally block, the button acts as a stop, and Kaydet is disabled
            // so no save runs during the copy.
            _kopyalamaSuruyor = true;
            _kopyaIptal = false;
            // The title and button text are kept so finally can restore them.
            string eskiBaslik = Text;
            string eskiYazi = btnKopyala.Text;
            int basarili = 0;
            var hatalar = new List<string>();
            bool iptal = false;

            try
            {
                btnKopyala.Text = "Durdur";
                button1.Enabled = false;

                for (int i = 0; i < hedefler.Count; i++)
                {
                    if (_kopyaIptal) { iptal = true; break; }   // mevcut mağaza bitince keser

                    var hedef = hedefler[i];
                    // Progress appears in the title; for example, the second of three targets
                    // shows 2/3.
                    Text = eskiBaslik + "  —  kopyalanıyor: " + (i + 1) + "/" + hedefler.Count;

                    // Veritabanı kilitli/meşgulse kısa arayla birkaç kez denenir.
                    bool tamam = false;
                    string sonHata = null;
                    // Up to three attempts per store while no stop is requested. After a locked or
                    // busy error, it waits 1 s after the first attempt and 2 s after the second,
                    // and the third attempt is final. Any other error ends the attempts at once.
                    for (int deneme = 1; deneme <= 3 && !tamam && !_kopyaIptal; deneme++)
                    {
                        try
                        {
                            // Categories and brands are written as two calls, and a retry writes
                            // both lists again.
                            await AmazonYerelDb.SatisKategorileriKaydetAsync(
                                hedef.Value, tedarikci, kayitliKat);
                            await AmazonYerelDb.SatisMarkalariKaydetAsync(
                                hedef.Value, tedarikci, kayitliMarka);
                            tamam = true;
                        }
                        catch (SQLiteException sqlex) when (
                            sqlex.ResultCode == SQLiteErrorCode.Locked ||
                            sqlex.ResultCode == SQLiteErrorCode.Busy)
                        {
                            sonHata = sqlex.Message;
                            if (deneme < 3) await Task.Delay(1000 * deneme);
                        }
                        catch (Exception ex2)
                        {
                            sonHata = ex2.Message;
                            break;
                        }
                    }
                    // A store counts as done only when both writes succeeded. A store left
                    // unfinished because of a stop is not listed as an error.
                    if (tamam) basarili++;
                    else if (!_kopyaIptal)
                        hatalar.Add(hedef.Key + " → " + (sonHata ?? "bilinmeyen hata"));

                    // Arayüzün nefes alması için küçük bir mola.
                    await Task.Delay(40);
                }

                // The summary counts successes against all targets, so a stopped run shows fewer.
                // It gives the error count but quotes only the first error.
                var ozet = new System.Text.StringBuilder();
                ozet.AppendLine(iptal
                    ? "Kopyalama DURDURULDU. O ana kadar yazılanlar korundu."
                    : "Kopyalama tamamlandı.");
                ozet.AppendLine();
                ozet.AppendLine("Kopyalanan mağaza: " + basarili + " / " + hedefler.Count);
                if (hatalar.Count > 0)
                {
                    ozet.AppendLine();
                    ozet.AppendLine("Hata alınan mağaza: " + hatalar.Count);
                    ozet.AppendLine("Örnek hata: " + hatalar[0]);
                }
                MessageBox.Show(ozet.ToString(),
                    hatalar.Count > 0 ? "Kısmen tamamlandı" : "Başarılı",
                    MessageBoxButtons.OK,
                    hatalar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            finally
            {
                // Runs after success, error or stop. It restores the title, the button text and
                // Kaydet, and clears both flags so the next click starts a new copy.
                Text = eskiBaslik;
                btnKopyala.Text = eskiYazi;
                button1.Enabled = true;
                _kopyalamaSuruyor = false;
                _kopyaIptal = false;
            }
        }

        /// <summary>
        /// Seçilen tedarikçinin atandığı Amazon mağazalarının ID kümesi
        /// (magaza_tedarikci_secimi tablosundan).
        /// </summary>
        private HashSet<string> TedarikciyeAtanmisMagazaIdleri(string tedarikci)
        {
            // Collects the trimmed magaza values of Amazon rows for the supplier, matched without
            // regard to case. It is called through Task.Run from the copy handler.
            var okcMagaza = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection conn = new SQLiteConnection(OpenCartConnStr))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(
                    "SELECT magaza FROM magaza_tedarikci_secimi " +
                    "WHERE platform = 'Amazon' AND tedarikci = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string adres = rdr["magaza"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(adres)) okcMagaza.Add(adres);
                        }
                }
            }

            // Tabloda mağazalar "[ad, id]" biçiminde tutuluyor; bağlı mağazaların
            // ad + id çifti bu biçimde aranır.
            var hedefId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each known store is matched by building its stored form: name Ana with id 5 gives
            // [Ana, 5]. A row whose name differs from the store's current name does not match.
            foreach (var kv in _magazaAdlari)
                if (okcMagaza.Contains("[" + kv.Value + ", " + kv.Key + "]"))
                    hedefId.Add(kv.Key);
            return hedefId;
        }

        /// <summary>
        /// Releases the designer components when disposing, then disposes the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: store and supplier pickers on top, category and brand checked lists
        /// with CheckOnClick below, the new-card box, brand-mode radios with product brand checked
        /// by default, and Kaydet. Load is wired to Amazon_ayarlar_Load.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Amazon_ayarlar));
            this.label1 = new Label();
            this.comboBox1 = new ComboBox();
            this.label2 = new Label();
            this.comboBox2 = new ComboBox();
            this.label3 = new Label();
            this.checkedListBox1 = new CheckedListBox();
            this.label4 = new Label();
            this.checkedListBox2 = new CheckedListBox();
            this.label5 = new Label();
            this.checkBox1 = new CheckBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.button3 = new Button();
            this.button4 = new Button();
            this.button5 = new Button();
            this.label6 = new Label();
            this.radioMarkaUrun = new RadioButton();
            this.radioMarkaGenel = new RadioButton();
            this.radioMarkaSabit = new RadioButton();
            this.txtSabitMarka = new TextBox();
            this.SuspendLayout();
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(64, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Mağaza";
            //
            // comboBox1
            //
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.Location = new Point(90, 12);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(250, 21);
            this.comboBox1.TabIndex = 1;
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.label2.Location = new Point(360, 15);
            this.label2.Name = "label2";
            this.label2.Size = new Size(74, 16);
            this.label2.TabIndex = 2;
            this.label2.Text = "Tedarikçi";
            //
            // comboBox2
            //
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox2.Location = new Point(440, 12);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new Size(250, 21);
            this.comboBox2.TabIndex = 3;
            this.comboBox2.SelectedIndexChanged += new EventHandler(this.comboBox2_SelectedIndexChanged);
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.label3.Location = new Point(12, 50);
            this.label3.Name = "label3";
            this.label3.Size = new Size(146, 16);
            this.label3.TabIndex = 4;
            this.label3.Text = "İzinli Kategoriler";
            //
            // checkedListBox1
            //
            this.checkedListBox1.CheckOnClick = true;
            this.checkedListBox1.FormattingEnabled = true;
            this.checkedListBox1.Location = new Point(15, 72);
            this.checkedListBox1.Name = "checkedListBox1";
            this.checkedListBox1.Size = new Size(470, 394);
            this.checkedListBox1.TabIndex = 5;
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.label4.Location = new Point(510, 50);
            this.label4.Name = "label4";
            this.label4.Size = new Size(112, 16);
            this.label4.TabIndex = 6;
            this.label4.Text = "İzinli Markalar";
            //
            // checkedListBox2
            //
            this.checkedListBox2.CheckOnClick = true;
            this.checkedListBox2.FormattingEnabled = true;
            this.checkedListBox2.Location = new Point(513, 72);
            this.checkedListBox2.Name = "checkedListBox2";
            this.checkedListBox2.Size = new Size(470, 394);
            this.checkedListBox2.TabIndex = 7;
            //
            // label5
            //
            this.label5.AutoSize = true;
            this.label5.ForeColor = Color.DimGray;
            this.label5.Location = new Point(12, 480);
            this.label5.Name = "label5";
            this.label5.Size = new Size(600, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "Kural: liste BOŞ ya da tamamı seçiliyse filtre yoktur, tümü gider. Yalnız bazıları seçiliyse sadece seçililer gönderilir.";
            //
            // checkBox1
            //
            this.checkBox1.AutoSize = true;
            this.checkBox1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.checkBox1.Location = new Point(15, 505);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(340, 20);
            this.checkBox1.TabIndex = 9;
            this.checkBox1.Text = "Yeni Kart Açma (katalogda olmayan ürün için)";
            this.checkBox1.UseVisualStyleBackColor = true;
            //
            // button1
            //
            this.button1.BackColor = Color.FromArgb(255, 153, 0);
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.button1.ForeColor = Color.White;
            this.button1.Location = new Point(863, 532);
            this.button1.Name = "button1";
            this.button1.Size = new Size(120, 32);
            this.button1.TabIndex = 10;
            this.button1.Text = "Kaydet";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new EventHandler(this.button1_Click);
            //
            // button2
            //
            this.button2.Location = new Point(164, 46);
            this.button2.Name = "button2";
            this.button2.Size = new Size(60, 22);
            this.button2.TabIndex = 11;
            this.button2.Text = "Tümü";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            //
            // button3
            //
            this.button3.Location = new Point(230, 46);
            this.button3.Name = "button3";
            this.button3.Size = new Size(60, 22);
            this.button3.TabIndex = 12;
            this.button3.Text = "Hiçbiri";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.button3_Click);
            //
            // button4
            //
            this.button4.Location = new Point(628, 46);
            this.button4.Name = "button4";
            this.button4.Size = new Size(60, 22);
            this.button4.TabIndex = 13;
            this.button4.Text = "Tümü";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new EventHandler(this.button4_Click);
            //
            // button5
            //
            this.button5.Location = new Point(694, 46);
            this.button5.Name = "button5";
            this.button5.Size = new Size(60, 22);
            this.button5.TabIndex = 14;
            this.button5.Text = "Hiçbiri";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new EventHandler(this.button5_Click);
            //
            // label6
            //
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            this.label6.Location = new Point(12, 540);
            this.label6.Name = "label6";
            this.label6.Size = new Size(140, 16);
            this.label6.TabIndex = 15;
            this.label6.Text = "Yeni Kart Markası:";
            //
            // radioMarkaUrun
            //
            this.radioMarkaUrun.AutoSize = true;
            this.radioMarkaUrun.Checked = true;
            this.radioMarkaUrun.Location = new Point(165, 539);
            this.radioMarkaUrun.Name = "radioMarkaUrun";
            this.radioMarkaUrun.Size = new Size(120, 17);
            this.radioMarkaUrun.TabIndex = 16;
            this.radioMarkaUrun.TabStop = true;
            this.radioMarkaUrun.Text = "Ürünün markası";
            this.radioMarkaUrun.UseVisualStyleBackColor = true;
            //
            // radioMarkaGenel
            //
            this.radioMarkaGenel.AutoSize = true;
            this.radioMarkaGenel.Location = new Point(295, 539);
            this.radioMarkaGenel.Name = "radioMarkaGenel";
            this.radioMarkaGenel.Size = new Size(130, 17);
            this.radioMarkaGenel.TabIndex = 17;
            this.radioMarkaGenel.Text = "Genel (markasız)";
            this.radioMarkaGenel.UseVisualStyleBackColor = true;
            //
            // radioMarkaSabit
            //
            this.radioMarkaSabit.AutoSize = true;
            this.radioMarkaSabit.Location = new Point(430, 539);
            this.radioMarkaSabit.Name = "radioMarkaSabit";
            this.radioMarkaSabit.Size = new Size(55, 17);
            this.radioMarkaSabit.TabIndex = 18;
            this.radioMarkaSabit.Text = "Sabit:";
            this.radioMarkaSabit.UseVisualStyleBackColor = true;
            //
            // txtSabitMarka
            //
            this.txtSabitMarka.Location = new Point(490, 537);
            this.txtSabitMarka.Name = "txtSabitMarka";
            this.txtSabitMarka.Size = new Size(200, 20);
            this.txtSabitMarka.TabIndex = 19;
            //
            // Amazon_ayarlar
            //
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1000, 575);
            this.Controls.Add(this.txtSabitMarka);
            this.Controls.Add(this.radioMarkaSabit);
            this.Controls.Add(this.radioMarkaGenel);
            this.Controls.Add(this.radioMarkaUrun);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.checkedListBox2);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.checkedListBox1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBox2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "Amazon_ayarlar";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Amazon Ayarları";
            this.Load += new EventHandler(this.Amazon_ayarlar_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
