/*
 * A Windows Forms dialog with three linked drop-downs: platform (comboBox1), store (comboBox2) and
 * source (comboBox3). Picking a platform loads that platform's stores from a remote endpoint or a
 * store manager class into comboBox2. Picking a store reads the suppliers saved for that platform
 * and store from a local SQLite database, keeps only those that are active product sources, and
 * binds them to comboBox3. The platform handler matches the fixed item strings added in
 * InitializeComponent, so those strings and the if-chain must stay identical.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Collections.Specialized.BitVector32;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Only comboBox1 and comboBox2 have SelectedIndexChanged handlers; comboBox3 is filled but
    /// never read here.
    /// </summary>
    public class Kara_liste : Form
    {

        private System.ComponentModel.IContainer components;


        /// <summary>
        /// The labels and combo boxes sit in a three-column table. Captions are in column 0, colon
        /// labels in column 1 and combo boxes in column 2, one row per level.
        /// </summary>
        private Label label10;
        private Label label11;
        private Label label13;
        private Label label7;
        private Label label6;
        private ComboBox comboBox3;
        private ComboBox comboBox2;
        private Label label4;
        private ComboBox comboBox1;
        private Panel panel1;
        private TableLayoutPanel tableLayoutPanel1;

        /// <summary>
        /// Shared by every instance of the form. Each direct store loader clears its default
        /// headers and sets the bearer token again before posting, so the headers always hold the
        /// values from the last call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// WAL journaling plus a 15000 ms busy timeout make a locked database wait up to 15 seconds
        /// instead of failing at once.
        /// </summary>
        private string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        public Kara_liste()
        {
            // Wires comboBox1 and comboBox2 to their handlers; nothing is loaded until the user
            // picks a platform.
            InitializeComponent();

          

        }
        /// <summary>
        /// async void event handler. An unmatched or null selection does nothing and leaves
        /// comboBox2 as it was. After Trendyol or Hepsiburada, the first store is selected, which
        /// cascades into filling comboBox3. Pazarama and Ptt Avm leave no store selected, so
        /// comboBox3 waits for the user.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox1.SelectedItem != null)
            {
                string selectedPazaryeri = comboBox1.SelectedItem.ToString();


                if (selectedPazaryeri == "Trendyol")
                {
                    await LoadMagazaAdlariVeIdIntoComboBox2();
                }
                else if (selectedPazaryeri == "Hepsiburada")
                {
                    await LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2();
                }
                else if (selectedPazaryeri == "Ptt Avm")
                {
                    await LoadPttavmMagazaAdlariIntoComboBox2();
                }
                else if (selectedPazaryeri == "Pazarama")
                {
                    await LoadPazaramaMagazaAdlariIntoComboBox2();
                }

  




            }

        }







        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null after the store list is cleared, so there is nothing to look
            // up.
            if (comboBox2.SelectedItem == null)
                return;

            // Eski seçimi sıfırla
            LoadKaynakAdlariIntoComboBox3();
        }





        /// <summary>
        /// Fills comboBox3 in two queries on one connection: suppliers recorded for the platform
        /// and store, then the active product sources among them. If either step finds nothing, it
        /// shows a single placeholder item.
        /// </summary>
        private void LoadKaynakAdlariIntoComboBox3()
        {
           
            // eski itemları temizle
            comboBox3.DataSource = null;
            // DataSource is cleared first because Items.Clear throws while a DataSource is bound.
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            string platform = comboBox1.GetItemText(comboBox1.SelectedItem)?.Trim();
            // With no DisplayMember, a KeyValuePair item gives text such as "[Store A, 42]", and a
            // Ptt Avm item is already a string in that shape. That bracketed text is what gets
            // compared with the magaza column.
            string magaza = comboBox2.GetItemText(comboBox2.SelectedItem)?.Trim();

            // Returning here leaves comboBox3 empty, with no placeholder.
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(magaza))
                return;

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();

                    // 1) SECIM sayfasındaki tedarikçiler
                    var tedarikciler = new List<string>();

                    using (var cmd = conn.CreateCommand())
                    {
                        // Both sides are trimmed and compared case-insensitively. Rows whose
                        // supplier is null or blank are skipped.
                        cmd.CommandText = @"
                    SELECT DISTINCT TRIM(tedarikci) AS tedarikci
                    FROM magaza_tedarikci_secimi
                    WHERE TRIM(platform) = @platform COLLATE NOCASE
                      AND TRIM(magaza)   = @magaza   COLLATE NOCASE
                      AND IFNULL(TRIM(tedarikci), '') <> ''
                ";
                        cmd.Parameters.AddWithValue("@platform", platform);
                        cmd.Parameters.AddWithValue("@magaza", magaza);

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var s = r["tedarikci"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(s))
                                    tedarikciler.Add(s.Trim());
                            }
                        }
                    }

                    // No supplier rows: the placeholder text is bound and selected, and the second
                    // query is skipped.
                    if (tedarikciler.Count == 0)
                    {
                        comboBox3.DataSource = new List<string> { "Tedarikçi Bulunamadı." };
                        comboBox3.SelectedIndex = 0;
                        return;
                    }

                    // 2) urun_kaynaklari is bu tedarikciler ile kesiştir
                    var kaynaklar = new List<string>();

                    using (var cmd = conn.CreateCommand())
                    {
                        // One numbered parameter per supplier. For three suppliers the IN list
                        // becomes "@t0,@t1,@t2", so the values are bound rather than written into
                        // the SQL text.
                        var paramNames = new List<string>();
                        for (int i = 0; i < tedarikciler.Count; i++)
                        {
                            string p = "@t" + i;
                            paramNames.Add(p);
                            cmd.Parameters.AddWithValue(p, tedarikciler[i]);
                        }

                        // Only rows whose aktif_pasif is exactly 'Aktif' count. The IN test uses
                        // the default binary collation, so here the case must match exactly,
                        // unlike the NOCASE comparisons in the first query.
                        cmd.CommandText = $@"
                    SELECT DISTINCT TRIM(kaynak_adi) AS kaynak_adi
                    FROM urun_kaynaklari
                    WHERE aktif_pasif = 'Aktif'
                      AND TRIM(kaynak_adi) IN ({string.Join(",", paramNames)})
                    ORDER BY kaynak_adi
                ";

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var s = r["kaynak_adi"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(s))
                                    kaynaklar.Add(s.Trim());
                            }
                        }
                    }

                    // Suppliers exist but none is an active source: the same placeholder is shown.
                    if (kaynaklar.Count == 0)
                    {
                        comboBox3.DataSource = new List<string> { "Tedarikçi Bulunamadı." };
                        comboBox3.SelectedIndex = 0;
                        return;
                    }

                    // SQL DISTINCT is case-sensitive here, so "Abc" and "ABC" can both come back.
                    // This collapses them, keeping the first one in the sorted order.
                    comboBox3.DataSource = kaynaklar
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Binding a list selects its first item, so the selection is reset to force an
                    // explicit choice.
                    comboBox3.SelectedIndex = -1;
                }
            }
            catch (Exception ex)
            {
                // A failure in opening, reading or querying lands here, and comboBox3 stays as it
                // was when the exception occurred.
                MessageBox.Show("Kaynak adları yüklenirken hata oluştu: " + ex.Message);
            }
        }












        /// <summary>
        /// POSTs an empty body with the bearer token from GlobalSettings.Token and reads JSON
        /// holding success and a magazalar array of magaza_adi and magaza_id. Because the result is
        /// dynamic, a missing field raises a binder exception, which the general catch reports.
        /// </summary>
        private async Task LoadMagazaAdlariVeIdIntoComboBox2()
        {
            string apiUrl = "https://www.store-backend.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza_adlari.php";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // API'ye POST isteği gönder
                HttpResponseMessage response = await client.PostAsync(apiUrl, null);
                // A non-success status throws HttpRequestException, which the first catch reports
                // as a connection error.
                response.EnsureSuccessStatusCode();

                // API'den dönen yanıtı oku
                string jsonString = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(jsonString);

                // API'den dönen başarı mesajını kontrol et
                if (result.success == true)
                {
                    // Items are cleared only on success; on a failure reply the previous store
                    // list stays.
                    comboBox2.Items.Clear();
                    foreach (var magaza in result.magazalar)
                    {
                        // Key is the store name and value its id. The combo shows the pair's
                        // ToString text.
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    if (comboBox2.Items.Count > 0)
                    {
                        // Selecting index 0 fires comboBox2_SelectedIndexChanged, which fills
                        // comboBox3 at once.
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
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }






        /// <summary>
        /// Gets the raw JSON from HepsiburadaMagazaManager using the shared client, then handles it
        /// the same way as the Trendyol loader.
        /// </summary>
        private async Task LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2()
        {
            try
            {
                var hepsiburadaMagazaManager = new HepsiburadaMagazaManager(client);
                string rawJson = await hepsiburadaMagazaManager.FetchRawHepsiburadaMagazaDetailsAsync();

                // JSON'u doğrudan ayrıştır
                dynamic result = JsonConvert.DeserializeObject(rawJson);

                // Same success and magazalar shape as the other loaders; a false success only
                // shows a warning.
                if (result.success == true)
                {
                    comboBox2.Items.Clear();
                    foreach (var store in result.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            store.magaza_adi.ToString(), // Mağaza Adı
                            store.magaza_id.ToString()   // Mağaza ID
                        ));
                    }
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
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }





        /// <summary>
        /// Ptt Avm items are plain strings built from kullanici_adi and magaza_adi, and the manager
        /// receives its own HttpClient instead of the shared one.
        /// </summary>
        private async Task LoadPttavmMagazaAdlariIntoComboBox2()
        {
            try
            {
                // Cleared before fetching, so on any failure the list ends up empty rather than
                // keeping the previous platform's stores.
                comboBox2.Items.Clear();


                PttavmMagazaManager pttavmMagazaManager = new PttavmMagazaManager(new HttpClient());
                string result = await pttavmMagazaManager.FetchRawPttavmMagazaDetailsAsync();

                dynamic jsonResult = JsonConvert.DeserializeObject(result);

                // A reply with success not true adds nothing and shows no message.
                if (jsonResult.success == true)
                {
                    foreach (var store in jsonResult.magazalar)
                    {
                        string kullaniciAdi = store.kullanici_adi.ToString();
                        string magazaAdi = store.magaza_adi.ToString();


                        // Written as "[user, store]", the same bracketed shape a KeyValuePair item
                        // displays.
                        comboBox2.Items.Add($"[{kullaniciAdi}, {magazaAdi}]");
                    }


                   
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PTTAVM mağaza bilgileri yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }






        /// <summary>
        /// Same request and parsing as the Trendyol loader against the Pazarama endpoint, except
        /// that no store is selected afterwards.
        /// </summary>
        private async Task LoadPazaramaMagazaAdlariIntoComboBox2()
        {
            string apiUrl = "https://www.store-backend.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // API'ye POST isteği gönder
                HttpResponseMessage response = await client.PostAsync(apiUrl, null);
                response.EnsureSuccessStatusCode();

                // API'den dönen yanıtı oku
                string jsonString = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(jsonString);

                // API'den dönen başarı mesajını kontrol et
                if (result.success == true)
                {
                    comboBox2.Items.Clear(); // Önceki verileri temizle
                    foreach (var magaza in result.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    // With no selection, the store handler does not run, so comboBox3 stays
                    // unchanged until the user picks a store.
                    comboBox2.SelectedIndex = -1; // Hiçbir item seçili değilken başlat
                }
                else
                {
                    MessageBox.Show("Pazarama mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Pazarama mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the static HttpClient is left alone
            // because other instances share it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Kara_liste));
            this.label10 = new Label();
            this.label11 = new Label();
            this.label13 = new Label();
            this.label7 = new Label();
            this.label6 = new Label();
            this.comboBox3 = new ComboBox();
            this.comboBox2 = new ComboBox();
            this.label4 = new Label();
            this.comboBox1 = new ComboBox();
            this.panel1 = new Panel();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label10
            // 
            this.label10.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label10.AutoSize = true;
            this.label10.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new Point(82, 70);
            this.label10.Name = "label10";
            this.label10.Size = new Size(11, 31);
            this.label10.TabIndex = 33;
            this.label10.Text = ":";
            this.label10.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label11
            // 
            this.label11.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label11.AutoSize = true;
            this.label11.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label11.Location = new Point(82, 35);
            this.label11.Name = "label11";
            this.label11.Size = new Size(11, 35);
            this.label11.TabIndex = 32;
            this.label11.Text = ":";
            this.label11.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label13
            // 
            this.label13.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label13.AutoSize = true;
            this.label13.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new Point(82, 0);
            this.label13.Name = "label13";
            this.label13.Size = new Size(11, 35);
            this.label13.TabIndex = 31;
            this.label13.Text = ":";
            this.label13.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label7
            // 
            this.label7.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label7.AutoSize = true;
            this.label7.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new Point(3, 70);
            this.label7.Name = "label7";
            this.label7.Size = new Size(73, 31);
            this.label7.TabIndex = 30;
            this.label7.Text = "Tedarikçi";
            this.label7.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label6
            // 
            this.label6.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new Point(3, 35);
            this.label6.Name = "label6";
            this.label6.Size = new Size(62, 35);
            this.label6.TabIndex = 29;
            this.label6.Text = "Magaza";
            this.label6.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // comboBox3
            // 
            this.comboBox3.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.comboBox3.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox3.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.comboBox3.FormattingEnabled = true;
            this.comboBox3.Location = new Point(99, 73);
            this.comboBox3.Name = "comboBox3";
            this.comboBox3.Size = new Size(200, 24);
            this.comboBox3.TabIndex = 28;
            // 
            // comboBox2
            // 
            this.comboBox2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox2.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Location = new Point(99, 38);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new Size(200, 24);
            this.comboBox2.TabIndex = 27;
            this.comboBox2.SelectedIndexChanged += new EventHandler(comboBox2_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new Point(3, 0);
            this.label4.Name = "label4";
            this.label4.Size = new Size(64, 35);
            this.label4.TabIndex = 26;
            this.label4.Text = "Platform";
            this.label4.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // comboBox1
            // 
            this.comboBox1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)));
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Trendyol",
            "Hepsiburada",
            "Ptt Avm",
            "Pazarama"});
            this.comboBox1.Location = new Point(99, 3);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(200, 24);
            this.comboBox1.TabIndex = 25;
            this.comboBox1.SelectedIndexChanged += new EventHandler(comboBox1_SelectedIndexChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tableLayoutPanel1);
            this.panel1.Location = new Point(3, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(778, 101);
            this.panel1.TabIndex = 34;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.label4, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.comboBox3, 2, 2);
            this.tableLayoutPanel1.Controls.Add(this.label10, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.comboBox2, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.label6, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.comboBox1, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label11, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.label7, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.label13, 1, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            this.tableLayoutPanel1.Size = new Size(778, 101);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // Kara_liste
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 561);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Kara_liste";
            this.Text = "Kara Liste";
            this.panel1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
