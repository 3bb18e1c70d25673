/*
 * Lets the user match brands to marketplace brand records and pick the store and product source
 * each match belongs to. Choosing a marketplace in comboBox1 clears every per-platform list and
 * the search boxes. It then shows only the controls that platform uses and starts loading its
 * stores into comboBox2. Brand searches are debounced by 500 ms timers, and their results fill
 * listBox2, with brandData mapping each shown name to the marketplace id. After each await, the
 * code checks that the platform is still selected, so a late response never overwrites another
 * platform's list.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json; // JSON ayrıştırma için
using Newtonsoft.Json.Linq; // JSON ayrıştırma için
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        /// <summary>
        /// Debounce timer for textBox1, the search box used for Trendyol.
        /// </summary>
        private Timer searchTimer;
        /// <summary>
        /// Points at trendyolClient (set in the constructor), so the relative URI built in
        /// SearchTimer_Tick resolves against the Trendyol base address.
        /// </summary>
        private HttpClient httpClient;
        private HttpClient trendyolClient;
        private HttpClient pazaramaClient;
        /// <summary>
        /// Platform whose results currently fill listBox2 and brandData; it is set only after a
        /// successful response for the still-selected platform and reset to null whenever comboBox1
        /// changes.
        /// </summary>
        private string _markaListesiPlatformu;
        /// <summary>
        /// Platform whose stores currently fill comboBox2; it is set only after the store list has
        /// loaded and reset to null whenever comboBox1 changes.
        /// </summary>
        private string _magazaListesiPlatformu;
        private string _kopyaMagazaListesiPlatformu;
        /// <summary>
        /// Incremented every time the platform selection changes.
        /// </summary>
        private int _markaYukleSiraNo;

        private IContainer components;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private ComboBox comboBox3;
        private Label label1;
        private Label label2;
        private Label label3;
        private ListBox listBox1;
        private ListBox listBox2;
        private Label label4;
        private Label label5;
        private TextBox textBox1;
        private Label label7;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn platform;
        private DataGridViewTextBoxColumn magaza;
        private DataGridViewTextBoxColumn tedarikci;
        private DataGridViewTextBoxColumn sizin_markaniz;
        private DataGridViewTextBoxColumn eslestirilen_marka;
        private DataGridViewTextBoxColumn pazaryeri_marka_id;
        private DataGridViewButtonColumn eslestirmeyi_sil;
        private TextBox textBox2;
        private Label label6;
        private Button button1;
        private Label label8;
        private Label label9;
        private Label label10;
        private ComboBox comboBox4;
        private ComboBox comboBox5;
        private ComboBox comboBox6;
        private Label label11;
        private Label label12;
        private Button button2;
        private RichTextBox richTextBox1;
        private Label label13;
        private Label label14;
        private TextBox textBox4;

        /// <summary>
        /// Compares comboBox1's selection with ordinal, case-sensitive equality and returns false
        /// when nothing is selected. It is the guard used after each await so that results arriving
        /// for a platform the user already left are thrown away.
        /// </summary>
        private bool SeciliPlatformMu(string platform)
        {
            return comboBox1.SelectedItem != null &&
                   string.Equals(comboBox1.SelectedItem.ToString(), platform, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same check as SeciliPlatformMu, but against the selection in comboBox6.
        /// </summary>
        private bool KopyaPlatformuMu(string platform)
        {
            return comboBox6.SelectedItem != null &&
                   string.Equals(comboBox6.SelectedItem.ToString(), platform, StringComparison.Ordinal);
        }
        /// <summary>
        /// Shared by the Pazarama, İdefix and Trendruum searches, which all use textBox4; the tick
        /// handler picks the API from the selected platform.
        /// </summary>
        private readonly Timer searchTimerTextBox4 = new Timer();            // Bu timer textBox4 için
        /// <summary>
        /// Cleared on every platform change together with the Trendruum map below.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, string>> _idefixAnahtarlari = new Dictionary<string, KeyValuePair<string, string>>(); // ad -> (uuid, sourceId)
        private readonly Dictionary<string, KeyValuePair<string, string>> _trendruumAnahtarlari = new Dictionary<string, KeyValuePair<string, string>>(); // ad -> (handle, vendorId)

        /// <summary>
        /// Maps each name shown in listBox2 to that brand's marketplace id. The Trendyol search
        /// uses Add, so a duplicate name throws and is handled by that method's catch. The Pazarama
        /// search uses the indexer, so the last duplicate wins.
        /// </summary>
        private Dictionary<string, string> brandData = new Dictionary<string, string>();
        /// <summary>
        /// WAL journaling plus a 15000 ms busy timeout lets a query wait up to 15 seconds on a
        /// locked database before failing.
        /// </summary>
        private string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";        
        public Marka_eslestirme()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it reads button2's position, which only
            // exists once the designer controls are created.
            KilavuzDugmesi.SagUsteKoy(this, "marka-eslestir", 12, button2.Top + 4, () => button2.Right + 12);

            // Process-wide setting that makes ServicePointManager-based HTTPS connections use TLS
            // 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            searchTimer = new Timer();
            searchTimer.Interval = 500;
            searchTimer.Tick += SearchTimer_Tick;

            searchTimerTextBox4.Interval = 500;
            searchTimerTextBox4.Tick += SearchTimerTextBox4_Tick;

            trendyolClient = new HttpClient();
            trendyolClient.BaseAddress = new Uri("https://apigw.trendyol.com/integration/product/");

            pazaramaClient = new HttpClient();

            // Makes httpClient point at the Trendyol client.
            httpClient = trendyolClient;

            brandData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Hides every platform-specific control until a marketplace is chosen, then switches
        /// listBox1 to owner-drawn items handled by listBox1_DrawItem.
        /// </summary>
        private void Marka_eslestirme_Load(object sender, EventArgs e)
        {
            listBox2.Visible = false;
            textBox1.Visible = false;
            label5.Visible = false;
            label6.Visible = false;
            textBox2.Visible = false;
            button1.Visible = false;          
            label14.Visible = false;
            textBox4.Visible = false;


            // "ygj" contains descenders, so the measured height covers the full glyph box; adding
            // 2 pixels leaves a small gap between rows.
            int itemHeight = TextRenderer.MeasureText("ygj", listBox1.Font).Height;


            listBox1.ItemHeight = itemHeight + 2;


            listBox1.DrawMode = DrawMode.OwnerDrawFixed;
            listBox1.DrawItem += listBox1_DrawItem;

        }

        /// <summary>
        /// Fewer than 3 characters clears the results and cancels any pending search. Otherwise,
        /// Stop then Start restarts the 500 ms countdown, so typing "nik" then "e" quickly sends
        /// one request for "nike".
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            if (textBox1.Text.Length < 3)
            {
                listBox2.Items.Clear();
                brandData.Clear();
                searchTimer.Stop();
                return;
            }
            searchTimer.Stop();
            searchTimer.Start();
        }

        /// <summary>
        /// Same debounce as textBox1_TextChanged, feeding SearchTimerTextBox4_Tick.
        /// </summary>
        private void textBox4_TextChanged(object sender, EventArgs e)
        {
            if (textBox4.Text.Length < 3)
            {
                listBox2.Items.Clear();
                brandData.Clear();
                searchTimerTextBox4.Stop();
                return;
            }
            searchTimerTextBox4.Stop();
            searchTimerTextBox4.Start();
        }


        /// <summary>
        /// Stops the timer first so it fires once per typing pause. The length is re-checked after
        /// trimming because TextChanged counts spaces: "  ab" passes there with length 4 but trims
        /// to 2 here and is ignored.
        /// </summary>
        private async void SearchTimer_Tick(object sender, EventArgs e)
        {
            searchTimer.Stop();
            string input = textBox1.Text.Trim();

            if (input.Length < 3)
            {
                return;
            }

            // The name is escaped so spaces, & or other reserved characters stay inside the query
            // value.
            string requestUri = $"brands/by-name?name={Uri.EscapeDataString(input)}";
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(requestUri);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                JArray result = JArray.Parse(json);

                // If the user switched away from Trendyol while the request was pending, the
                // response is dropped instead of replacing the new platform's list.
                if (!SeciliPlatformMu("Trendyol"))
                {
                    return;
                }

                // BeginUpdate/EndUpdate batch the item changes into a single repaint.
                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                brandData.Clear();

                _markaListesiPlatformu = "Trendyol";

                if (result != null)
                {
                    foreach (JToken brand in result)
                    {
                        string name = brand["name"]?.ToString();
                        string id = brand["id"]?.ToString();
                        // Entries missing a name or id are skipped, so every listed name has an id
                        // in brandData.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(id))
                        {
                            listBox2.Items.Add(name);
                            brandData.Add(name, id);
                        }
                    }
                }
                listBox2.EndUpdate();
            }
            catch (Exception ex)
            {
                // The same platform guard applies to failures, so an old Trendyol error never
                // shows under another platform.
                if (!SeciliPlatformMu("Trendyol"))
                {
                    return;
                }

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                // The error text becomes a list item but is not added to brandData.
                listBox2.Items.Add("API Hatası: " + ex.Message);
                listBox2.EndUpdate();
            }
        }


        /// <summary>
        /// İdefix and Trendruum are handed to their own search methods; any other selected platform
        /// falls through to the Pazarama request below.
        /// </summary>
        private async void SearchTimerTextBox4_Tick(object sender, EventArgs e)
        {
            searchTimerTextBox4.Stop();
            string input = textBox4.Text.Trim();
            if (input.Length < 3)
            {
                return;
            }

            if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "İdefix")
            {
                await IdefixMarkaAraVeListeleAsync(input);
                return;
            }

            if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "Trendruum")
            {
                await TrendruumMarkaAraVeListeleAsync(input);
                return;
            }

            // Absolute URI because pazaramaClient has no base address; it asks for the first page
            // of at most 100 matching brands.
            string requestUri = $"https://isortagimapi.pazarama.com/brand/getBrands?Page=1&Size=100&name={Uri.EscapeDataString(input)}";

            try
            {
                HttpResponseMessage response = await pazaramaClient.GetAsync(requestUri);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();


                // Pazarama wraps the brand array in a "data" property; if it is missing or not an
                // array, the list is left empty but still marked as Pazarama.
                JObject result = JObject.Parse(json);

                if (!SeciliPlatformMu("Pazarama"))
                {
                    return;
                }

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                brandData.Clear();

                _markaListesiPlatformu = "Pazarama";

                JArray brandsArray = result["data"] as JArray;
                if ((brandsArray != null) && (brandsArray.Count > 0))
                {
                    foreach (JToken brand in brandsArray)
                    {
                        string name = brand["name"]?.ToString();
                        string id = brand["id"]?.ToString();
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(id))
                        {
                            listBox2.Items.Add(name);
                            // The indexer overwrites on a duplicate name, so the last id returned
                            // for that name is kept.
                            brandData[name] = id;
                        }
                    }
                }
                listBox2.EndUpdate();
            }
            catch (Exception ex)
            {
                if (!SeciliPlatformMu("Pazarama"))
                {
                    return;
                }

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                listBox2.Items.Add("API Hatası: " + ex.Message);
                listBox2.EndUpdate();
            }
        }


        /// <summary>
        /// Static, so it is shared by every instance of this form;
        /// LoadMagazaAdlariVeIdIntoComboBox2 clears and resets its default headers on each call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Timers are stopped first so a pending tick cannot search with the old platform. Clearing
        /// textBox1 and textBox4 raises their TextChanged handlers with empty text, which clear the
        /// results again. Each known platform then sets which search controls are visible and loads
        /// its stores.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            searchTimer?.Stop();
            searchTimerTextBox4.Stop();
            listBox2.Items.Clear();
            brandData?.Clear();
            _markaListesiPlatformu = null;

            textBox1.Text = "";
            textBox4.Text = "";

            _magazaListesiPlatformu = null;
            _idefixAnahtarlari.Clear();
            _trendruumAnahtarlari.Clear();

            comboBox2.Items.Clear();
            comboBox2.SelectedIndex = -1;

            comboBox3.DataSource = null;
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            // Bumped on every selection change, including a change to no selection.
            _markaYukleSiraNo++;

            listBox1.Items.Clear();
            dataGridView1.Rows.Clear();
            textBox2.Text = "";

            if (comboBox1.SelectedItem != null)
            {
                var secilen = comboBox1.SelectedItem.ToString();

                if (secilen == "Trendyol")
                {
                    // Called without await, so the rest of this handler runs before the Trendyol
                    // store list arrives.
                    LoadMagazaAdlariVeIdIntoComboBox2();
                    listBox2.Visible = true;
                    textBox1.Visible = true;
                    label5.Visible = true;
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = true;
                    label14.Visible = false;
                    textBox4.Visible = false;
                }
                else if (secilen == "Hepsiburada")
                {
                    listBox2.Visible = false;
                    textBox1.Visible = false;
                    label5.Visible = false;
                    label6.Visible = true;
                    textBox2.Visible = true;
                    button1.Visible = true;
                    label13.Visible = false;
                    label14.Visible = false;
                    textBox4.Visible = false;

                    LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2();
                }
                else if (secilen == "Ptt Avm")
                {
                    listBox2.Visible = false;
                    textBox1.Visible = false;
                    label5.Visible = false;
                    label6.Visible = true;
                    textBox2.Visible = true;
                    button1.Visible = true;
                    label13.Visible = false;
                    label14.Visible = false;
                    textBox4.Visible = false;

                    LoadPttavmMagazaAdlariIntoComboBox2();
                }
                else if (secilen == "Pazarama")
                {
                    listBox2.Visible = true;
                    textBox1.Visible = false;
                    textBox4.Visible = true;
                    label5.Visible = false;
                    label14.Visible = true;
                    label14.Text = "Pazarama Marka Ara";
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = true;

                    LoadPazaramaMagazaAdlariIntoComboBox2();
                }
                else if (secilen == "N11")
                {
                    listBox2.Visible = false;
                    textBox1.Visible = false;
                    label5.Visible = false;
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = false;
                    label14.Visible = false;
                    textBox4.Visible = false;

                    // N11, ÇiçekSepeti and Amazon hide all search controls and only show an
                    // explanation; they load no stores.
                    MessageBox.Show("N11 için Marka eşleştirme işlemi kategori eşleştirme özellikler kısmında yapılmaktadır.");
                }
                else if (secilen == "İdefix")
                {
                    listBox2.Visible = true;
                    textBox1.Visible = false;
                    textBox4.Visible = true;
                    label5.Visible = false;
                    label14.Visible = true;
                    label14.Text = "İdefix Marka Ara";
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = true;

                    LoadIdefixMagazaAdlariIntoComboBox2();
                }
                else if (secilen == "Trendruum")
                {
                    listBox2.Visible = true;
                    textBox1.Visible = false;
                    textBox4.Visible = true;
                    label5.Visible = false;
                    label14.Visible = true;
                    label14.Text = "Trendruum Marka Ara";
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = true;

                    LoadTrendruumMagazaAdlariIntoComboBox2();
                }
                else if (secilen == "ÇiçekSepeti")
                {
                    listBox2.Visible = false;
                    textBox1.Visible = false;
                    label5.Visible = false;
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = false;
                    label14.Visible = false;
                    textBox4.Visible = false;

                    MessageBox.Show("ÇiçekSepeti ürün modelinde marka alanı bulunmamaktadır; marka eşleştirme yapılmasına gerek yoktur.");
                }
                else if (secilen == "Amazon")
                {
                    listBox2.Visible = false;
                    textBox1.Visible = false;
                    label5.Visible = false;
                    label6.Visible = false;
                    textBox2.Visible = false;
                    button1.Visible = false;
                    label13.Visible = false;
                    label14.Visible = false;
                    textBox4.Visible = false;

                    MessageBox.Show("Amazon için marka eşleştirme yapılmaz: marka serbest metindir ve gönderim sırasında kaynak veriden (yoksa 'Genel') otomatik yazılır.");
                }
                else
                {
                    // A platform name not handled above only re-enables the store and source boxes
                    // without loading anything.
                    comboBox2.Enabled = true;
                    comboBox3.Enabled = true;
                }
            }

            if (comboBox2.SelectedItem != null)
            {
                string selectedPlatform = comboBox1.SelectedItem.ToString();
                // comboBox2 items are store name/id pairs; only the name (Key) is passed on.
                KeyValuePair<string, string> selectedMagaza = (KeyValuePair<string, string>)comboBox2.SelectedItem;
                LoadKaynakAdlariIntoComboBox3(selectedPlatform, selectedMagaza.Key);
            }

            // Runs for every selection change, including when nothing is selected.
            LoadBrandsFromDatabase();

            // Forces the owner-drawn listBox1 to repaint with the new platform's state.
            listBox1.Invalidate();
        }

        /// <summary>
        /// Posts an empty body with the session bearer token and expects JSON with a success flag
        /// and a magazalar array of magaza_adi/magaza_id. Each store becomes a name/id pair in
        /// comboBox2, and the first is selected, which raises comboBox2's selection change.
        /// Deserialization is dynamic, so an unexpected shape throws at run time and is reported by
        /// the general catch.
        /// </summary>
        private async Task LoadMagazaAdlariVeIdIntoComboBox2()
        {
            string apiUrl = "https://www.panel.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza_adlari.php";
            try
            {
                // Headers are cleared before setting the token because the static client is reused
                // across calls and form instances.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                HttpResponseMessage response = await client.PostAsync(apiUrl, null);
                response.EnsureSuccessStatusCode();
                string jsonResult = await response.Content.ReadAsStringAsync();

                // Drops the store list if the user picked another platform while the request was
                // pending.
                if (!SeciliPlatformMu("Trendyol"))
                {
                    return;
                }

                dynamic result = JsonConvert.DeserializeObject(jsonResult);
                if (result.success == true)
                {
                    comboBox2.Items.Clear();
                    foreach (var merchant in result.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            merchant.magaza_adi.ToString(),
                            merchant.magaza_id.ToString()
                        ));
                    }

                    _magazaListesiPlatformu = "Trendyol";

                    if (comboBox2.Items.Count > 0)
                    {
                        comboBox2.SelectedIndex = 0;
                    }
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Network failures and non-success status codes (from EnsureSuccessStatusCode)
                // arrive here; anything else goes to the general catch below.
                if (!SeciliPlatformMu("Trendyol"))
                {
                    return;
                }

                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (!SeciliPlatformMu("Trendyol"))
                {
                    return;
                }

                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Returns early with an empty, unselected comboBox3 when either the platform or the store
        /// is missing. The query itself filters on neither value: it lists every source whose
        /// aktif_pasif is 'Aktif'.
        /// </summary>
        private void LoadKaynakAdlariIntoComboBox3(string selectedPlatform, string selectedMagazaKey)
        {
            if (string.IsNullOrEmpty(selectedPlatform) || string.IsNullOrEmpty(selectedMagazaKey))
            {
                comboBox3.DataSource = null;
                comboBox3.SelectedIndex = -1;
                return;
            }


            string query = @"
                SELECT kaynak_adi
                FROM urun_kaynaklari
                WHERE aktif_pasif = 'Aktif'
            ";
            List<string> kaynakAdlari = new List<string>();

            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string kaynakAdi = reader["kaynak_adi"].ToString();
                            kaynakAdlari.Add(kaynakAdi);
                        }
                    }
                    connection.Close();
                }
                catch (Exception ex)
                {
                    // On a database error the method returns before binding, so comboBox3 keeps
                    // whatever it showed before.
                    MessageBox.Show("Kaynak adları yüklenirken hata oluştu: " + ex.Message);
                    return;
                }
            }

            // Binding the list and then setting SelectedIndex to -1 shows the sources without
            // choosing one.
            comboBox3.DataSource = kaynakAdlari;
            comboBox3.SelectedIndex = -1;
        }


    }
}
