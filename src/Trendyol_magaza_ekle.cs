/*
 * A Windows Forms window that lists the Trendyol stores saved on the panel server, checks each
 * store's credentials live against Trendyol's seller addresses endpoint, and adds new stores once
 * that same check passes. On load, FetchSavedMagazaDetails refills the grid. It then calls
 * CheckApisAndWriteToGridAsync, which tests the rows one after another and colours them, while
 * ApplySubscriptionColor recolours only the expiry cell. The add button calls Trendyol first, then
 * AddTrendyolMagaza posts to the panel, then the grid is reloaded. Every method that sends through
 * the shared static client first clears and resets its default headers, because the previous
 * caller's Bearer or Basic header would otherwise go out again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class Trendyol_magaza_ekle : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox textBox1;
        private TextBox textBox2;
        private TextBox textBox3;
        private Button button1;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private DataGridView dataGridView1;
        private TextBox textBox4;
        private Label label7;
        private Label label8;
        /// <summary>
        /// Each column's Name is the key used for cell lookups in this form and is passed to the
        /// services in the constructor, so renaming a column in InitializeComponent breaks those
        /// string lookups.
        /// </summary>
        private DataGridViewTextBoxColumn api_kontrol;
        private DataGridViewTextBoxColumn magaza_adi;
        private DataGridViewTextBoxColumn magaza_id;
        private DataGridViewTextBoxColumn api_key;
        private DataGridViewTextBoxColumn api_secret_key;
        private DataGridViewTextBoxColumn abonelik_bitis_tarihi;
        private Panel panel1;
        private Panel panel2;
        private Label label9;
        private TableLayoutPanel tableLayoutPanel1;
        private Label label10;
        private Label label13;
        private Panel panel5;
        private Label label12;
        private Panel panel4;
        private Label label11;
        private Panel panel3;

        public Trendyol_magaza_ekle()
        {
            InitializeComponent();

            // Each service gets the grid, the marketplace name "Trendyol" and the names of the
            // store-name and store-id columns, so it can read the row a clicked cell belongs to.
            Opencart_Pazaryeri_Entegrasyonu.Services.MagazaSilmeServisi.SilKolonuKur(dataGridView1, "Trendyol", "magaza_adi", "magaza_id");
            Opencart_Pazaryeri_Entegrasyonu.Services.MagazaDevirServisi.TasiKolonuKur(dataGridView1, "Trendyol", "magaza_adi", "magaza_id");
            // FetchSavedMagazaDetails is passed as a callback alongside button1.
            Opencart_Pazaryeri_Entegrasyonu.Services.MagazaDevirServisi.DevralDugmesiKur(button1, "Trendyol", FetchSavedMagazaDetails, null);
            // The two ApiAlan entries map panel columns to grid columns for editing credentials.
            // The lambda validates the new pair against Trendyol using the row's magaza_id and
            // returns (IsActive, message), with a null message turned into an empty string.
            Opencart_Pazaryeri_Entegrasyonu.Services.MagazaApiGuncelleServisi.GuncelleKolonuKur(dataGridView1, "Trendyol", "magaza_adi", "magaza_id", new[] {
    new Opencart_Pazaryeri_Entegrasyonu.Services.MagazaApiGuncelleServisi.ApiAlan { MerkezKolon = "api_key", GridKolon = "api_key", Etiket = "API Key" },
    new Opencart_Pazaryeri_Entegrasyonu.Services.MagazaApiGuncelleServisi.ApiAlan { MerkezKolon = "api_secret_key", GridKolon = "api_secret_key", Etiket = "API Secret Key" }
}, async (hucre, yeni) =>
            {
                // hucre reads the current row's cell by column name; yeni holds the newly entered
                // values under the same key names.
                var r = await VerifyTrendyolApiAsync(hucre("magaza_id"), yeni["api_key"], yeni["api_secret_key"]);
                return Tuple.Create(r.IsActive, r.ErrorMessage ?? "");
            });
        }

        /// <summary>
        /// Shared by every instance of the form; its DefaultRequestHeaders are mutable state that
        /// each caller overwrites.
        /// </summary>
        private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

        /// <summary>
        /// Immutable outcome of one credential check; ErrorMessage is null on success and holds the
        /// HTTP status and body, or the exception text, on failure.
        /// </summary>
        private sealed class ApiCheckResult
        {
            public bool IsActive { get; private set; }
            public string ErrorMessage { get; private set; }

            public ApiCheckResult(bool isActive, string errorMessage)
            {
                IsActive = isActive;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// async void is acceptable here because FetchSavedMagazaDetails catches its own exceptions
        /// and reports them in a message box.
        /// </summary>
        private async void Trendyol_magaza_ekle_Load(object sender, EventArgs e)
        {
            await FetchSavedMagazaDetails();
        }

        private async Task FetchSavedMagazaDetails()
        {
            try
            {
                string url = "https://panel.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza.php";
                // Clearing is required because button1_Click leaves a Basic header and a
                // User-Agent on the shared client.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                var response = await client.PostAsync(url, null);
                var responseBody = await response.Content.ReadAsStringAsync();
                var responseData = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseBody);

                // Expects JSON shaped as {success, magazalar:[...]}. An empty body parses to null,
                // and reading .success on a null dynamic throws, so that case lands in the catch
                // below.
                if (responseData.success == true)
                {
                    var magazalar = responseData.magazalar;
                    // Rows are cleared only on a successful response, so a failed reload keeps the
                    // previous rows visible.
                    dataGridView1.Rows.Clear();

                    foreach (var magaza in magazalar)
                    {
                        int rowIndex = dataGridView1.Rows.Add();
                        DataGridViewRow row = dataGridView1.Rows[rowIndex];

                        if (dataGridView1.Columns.Contains("api_kontrol"))
                        {
                            row.Cells["api_kontrol"].Value = "Kontrol ediliyor...";
                        }

                        row.Cells["magaza_adi"].Value = magaza.magaza_adi.ToString();
                        row.Cells["magaza_id"].Value = magaza.magaza_id.ToString();
                        row.Cells["api_key"].Value = magaza.api_key.ToString();
                        row.Cells["api_secret_key"].Value = magaza.api_secret_key.ToString();
                        // DateTime.Parse uses the current culture. An unparsable value throws and
                        // ends the whole loop in the catch, leaving the rows added so far in the
                        // grid.
                        row.Cells["abonelik_bitis_tarihi"].Value = DateTime.Parse(magaza.abonelik_bitis_tarihi.ToString()).ToString("yyyy-MM-dd HH:mm:ss");

                        // Colours the expiry cell right away, before the slower API checks run.
                        ApplySubscriptionColor(row);
                    }

                    // Awaited after the loop so every row exists before checking starts.
                    await CheckApisAndWriteToGridAsync();
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mağaza bilgileri alınırken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task CheckApisAndWriteToGridAsync()
        {
            if (!dataGridView1.Columns.Contains("api_kontrol"))
                return;

            int apiKontrolIndex = dataGridView1.Columns["api_kontrol"].Index;

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.IsNewRow)
                    continue;

                row.Cells[apiKontrolIndex].Value = "Kontrol ediliyor...";
                // Khaki marks a row still pending. The row colour comes from DefaultCellStyle, and
                // the expiry cell's own Style overrides it, which is why ApplySubscriptionColor is
                // called after every row colour change.
                row.DefaultCellStyle.BackColor = Color.Khaki;

                string magazaId = row.Cells["magaza_id"]?.Value?.ToString();
                string apiKey = row.Cells["api_key"]?.Value?.ToString();
                string apiSecretKey = row.Cells["api_secret_key"]?.Value?.ToString();

                // A row missing any of the three values is marked Pasif without sending a request.
                if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
                {
                    row.Cells[apiKontrolIndex].Value = "Pasif";
                    row.DefaultCellStyle.BackColor = Color.LightCoral;
                    ApplySubscriptionColor(row);
                    continue;
                }

                // Each row awaits its own request, so N rows cost N sequential round trips; the UI
                // stays responsive because the awaits resume on the UI thread.
                var result = await VerifyTrendyolApiAsync(magazaId, apiKey, apiSecretKey);
                if (result.IsActive)
                {
                    row.Cells[apiKontrolIndex].Value = "Aktif";
                    row.DefaultCellStyle.BackColor = Color.LightGreen;
                }
                else
                {
                    row.Cells[apiKontrolIndex].Value = "Pasif";
                    row.DefaultCellStyle.BackColor = Color.LightCoral;
                }
                ApplySubscriptionColor(row);
            }
        }

        /// <summary>
        /// Builds a standalone request with its own headers and its own HttpClient, so it never
        /// touches the shared client's defaults. The User-Agent is "&lt;magazaId&gt; -
        /// SelfIntegration" and Basic auth is base64 of "key:secret". Encoding.ASCII turns any
        /// non-ASCII character into '?', so such a key would fail the check.
        /// </summary>
        private async Task<ApiCheckResult> VerifyTrendyolApiAsync(string magazaId, string apiKey, string apiSecretKey)
        {
            string userAgent = magazaId + " - SelfIntegration";
            string url = "https://apigw.trendyol.com/integration/sellers/" + magazaId + "/addresses";
            string auth = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(apiKey + ":" + apiSecretKey));

            try
            {
                using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
                    req.Headers.UserAgent.ParseAdd(userAgent);

                    using (var http = new System.Net.Http.HttpClient())
                    {
                        var resp = await http.SendAsync(req);
                        string body = await resp.Content.ReadAsStringAsync();

                        // Any 2xx status counts as active; the body is read only to include it in
                        // the error text otherwise.
                        if (resp.IsSuccessStatusCode)
                            return new ApiCheckResult(true, null);

                        return new ApiCheckResult(false, "HTTP " + ((int)resp.StatusCode) + " - " + body);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, a URL made invalid by the id, or a User-Agent that ParseAdd
                // rejects all end here as an inactive result carrying the exception message.
                return new ApiCheckResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Recolours only the expiry cell, by days remaining from local now: below 0 gives DimGray
        /// with white text, 0 to under 30 gives Gold, and 30 or more gives LightSteelBlue, matching
        /// legend panels 5, 4 and 3. For example, an expiry 29.9 days away is Gold and one 0.5 days
        /// ago (-0.5) is DimGray.
        /// </summary>
        private void ApplySubscriptionColor(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow) return;
            if (!dataGridView1.Columns.Contains("abonelik_bitis_tarihi")) return;
            int idx = dataGridView1.Columns["abonelik_bitis_tarihi"].Index;
            // Resetting first means an empty or unparsable value leaves no stale colour from an
            // earlier pass; Color.Empty lets the row's own colour show through.
            row.Cells[idx].Style.BackColor = Color.Empty;
            row.Cells[idx].Style.ForeColor = Color.Empty;
            string v = row.Cells[idx].Value == null ? null : row.Cells[idx].Value.ToString();
            if (string.IsNullOrWhiteSpace(v)) return;
            DateTime d;
            if (!DateTime.TryParse(v, out d)) return;
            double days = (d - DateTime.Now).TotalDays;
            if (days < 0) { row.Cells[idx].Style.BackColor = Color.DimGray; row.Cells[idx].Style.ForeColor = Color.White; }
            else if (days < 30) { row.Cells[idx].Style.BackColor = Color.Gold; row.Cells[idx].Style.ForeColor = Color.Black; }
            else { row.Cells[idx].Style.BackColor = Color.LightSteelBlue; row.Cells[idx].Style.ForeColor = Color.Black; }
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // All four boxes must hold non-whitespace text; the values are trimmed only after this
            // check.
            if (string.IsNullOrWhiteSpace(textBox1.Text) ||
                string.IsNullOrWhiteSpace(textBox2.Text) ||
                string.IsNullOrWhiteSpace(textBox3.Text) ||
                string.IsNullOrWhiteSpace(textBox4.Text))
            {
                MessageBox.Show("Lütfen tüm alanları doldurunuz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string magazaId = textBox1.Text.Trim();
            string apiKey = textBox2.Text.Trim();
            string apiSecretKey = textBox3.Text.Trim();
            string magazaAdi = textBox4.Text.Trim();

            string userAgent = magazaId + " - SelfIntegration";
            string url = "https://apigw.trendyol.com/integration/sellers/" + magazaId + "/addresses";

            // Sets Basic auth and the User-Agent as defaults on the shared client. They stay there
            // until FetchSavedMagazaDetails or AddTrendyolMagaza clears them.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(apiKey + ":" + apiSecretKey)));
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);

            try
            {
                // The store is saved only if Trendyol answers this request with a 2xx status.
                var addressResponse = await client.GetAsync(url);
                string addressBody = await addressResponse.Content.ReadAsStringAsync();

                if (addressResponse.IsSuccessStatusCode)
                {
                    // AddTrendyolMagaza shows its own error messages, so a false result needs no
                    // further message here.
                    bool success = await AddTrendyolMagaza(magazaId, apiKey, apiSecretKey, magazaAdi);
                    if (success)
                    {
                        // The reload re-runs every row's API check and finishes before the success
                        // message appears.
                        await FetchSavedMagazaDetails();
                        MessageBox.Show("Trendyol mağazası başarıyla eklendi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // Default text is the status code and reason phrase; a readable body below
                    // replaces it.
                    string errorMessage = "HTTP " + ((int)addressResponse.StatusCode) + " - " + addressResponse.ReasonPhrase;
                    if (!string.IsNullOrWhiteSpace(addressBody))
                    {
                        string body = addressBody.Trim();
                        try
                        {
                            // A body starting with { or [ is parsed as JSON, preferring an
                            // "exception" field over "message". Any other body longer than two
                            // characters with no control characters other than CR, LF or tab is
                            // shown verbatim, as an HTML page would be. Any exception in this
                            // block is swallowed and the default text is kept.
                            if (body.StartsWith("{") || body.StartsWith("["))
                            {
                                dynamic bodyData = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(addressBody);
                                if (bodyData != null && bodyData.exception != null)
                                    errorMessage = bodyData.exception.ToString();
                                else if (bodyData != null && bodyData.message != null)
                                    errorMessage = bodyData.message.ToString();
                            }
                            else if (body.Length > 2 && System.Linq.Enumerable.All(body, delegate(char ch) { return !char.IsControl(ch) || ch == '\r' || ch == '\n' || ch == '\t'; }))
                            {
                                errorMessage = body;
                            }
                        }
                        catch { }
                    }

                    MessageBox.Show("Bağlantı doğrulaması başarısız: " + errorMessage, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Posts the four values as JSON with snake_case field names. It returns true only when the
        /// reply parses and its success field equals true. Every failure path shows a message box
        /// and returns false.
        /// </summary>
        private async Task<bool> AddTrendyolMagaza(string magazaId, string apiKey, string apiSecretKey, string magazaAdi)
        {
            string url = "https://panel.example/opencart_pazaryeri_entegrasyonu/add_trendyol_magaza.php";
            var values = new { magaza_id = magazaId, api_key = apiKey, api_secret_key = apiSecretKey, magaza_adi = magazaAdi };
            var content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(values), System.Text.Encoding.UTF8, "application/json");

            try
            {
                // Replaces the Basic header and User-Agent left by button1_Click with the panel's
                // Bearer token.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                var response = await client.PostAsync(url, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                dynamic addResult = null;
                try
                {
                    // A body that is not valid JSON is shown raw to the user.
                    addResult = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseBody);
                }
                catch
                {
                    MessageBox.Show("Sunucudan geçersiz yanıt alındı: " + responseBody, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // The HTTP status code is not examined; only the success field decides the result.
                if (addResult != null && addResult.success == true)
                    return true;

                string resultError = (addResult != null && addResult.message != null)
                    ? addResult.message.ToString()
                    : "Mağaza eklenemedi.";
                MessageBox.Show(resultError, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt sırasında hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the top read-only grid, a ten-column legend row of coloured squares and
        /// captions, and the entry fields. The store-name box has TabIndex 0, so it gets focus
        /// first, ahead of the id and the two masked key fields.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Trendyol_magaza_ekle));
            Font boldFont = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));

            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.textBox3 = new TextBox();
            this.button1 = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.label6 = new Label();
            this.dataGridView1 = new DataGridView();
            this.api_kontrol = new DataGridViewTextBoxColumn();
            this.magaza_adi = new DataGridViewTextBoxColumn();
            this.magaza_id = new DataGridViewTextBoxColumn();
            this.api_key = new DataGridViewTextBoxColumn();
            this.api_secret_key = new DataGridViewTextBoxColumn();
            this.abonelik_bitis_tarihi = new DataGridViewTextBoxColumn();
            this.textBox4 = new TextBox();
            this.label7 = new Label();
            this.label8 = new Label();
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            this.label9 = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.label13 = new Label();
            this.panel5 = new Panel();
            this.label12 = new Label();
            this.panel4 = new Panel();
            this.label11 = new Label();
            this.panel3 = new Panel();
            this.label10 = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();

            // textBox1
            this.textBox1.Location = new Point(177, 208);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(923, 20);
            this.textBox1.TabIndex = 1;

            // textBox2
            this.textBox2.Location = new Point(177, 234);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new Size(923, 20);
            this.textBox2.TabIndex = 2;
            this.textBox2.UseSystemPasswordChar = true;

            // textBox3
            this.textBox3.Location = new Point(177, 260);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new Size(923, 20);
            this.textBox3.TabIndex = 3;
            this.textBox3.UseSystemPasswordChar = true;

            // button1
            this.button1.Font = boldFont;
            this.button1.Location = new Point(486, 286);
            this.button1.Name = "button1";
            this.button1.Size = new Size(89, 28);
            this.button1.TabIndex = 4;
            this.button1.Text = "Mağazayı Ekle";
            this.button1.AutoSize = true;
            this.button1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.button1.MinimumSize = new Size(89, 28);
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);

            // label1
            this.label1.AutoSize = true;
            this.label1.Font = boldFont;
            this.label1.Location = new Point(12, 209);
            this.label1.Name = "label1";
            this.label1.Size = new Size(133, 16);
            this.label1.TabIndex = 4;
            this.label1.Text = "Mağaza / Satıcı ID";

            // label2
            this.label2.AutoSize = true;
            this.label2.Font = boldFont;
            this.label2.Location = new Point(12, 235);
            this.label2.Name = "label2";
            this.label2.Size = new Size(60, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "Api Key";

            // label3
            this.label3.AutoSize = true;
            this.label3.Font = boldFont;
            this.label3.Location = new Point(12, 261);
            this.label3.Name = "label3";
            this.label3.Size = new Size(109, 16);
            this.label3.TabIndex = 6;
            this.label3.Text = "Api Secret Key";

            // label4
            this.label4.AutoSize = true;
            this.label4.Font = boldFont;
            this.label4.Location = new Point(160, 261);
            this.label4.Name = "label4";
            this.label4.Size = new Size(11, 16);
            this.label4.TabIndex = 9;
            this.label4.Text = ":";

            // label5
            this.label5.AutoSize = true;
            this.label5.Font = boldFont;
            this.label5.Location = new Point(160, 235);
            this.label5.Name = "label5";
            this.label5.Size = new Size(11, 16);
            this.label5.TabIndex = 8;
            this.label5.Text = ":";

            // label6
            this.label6.AutoSize = true;
            this.label6.Font = boldFont;
            this.label6.Location = new Point(160, 209);
            this.label6.Name = "label6";
            this.label6.Size = new Size(11, 16);
            this.label6.TabIndex = 7;
            this.label6.Text = ":";

            // dataGridView1
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
                this.api_kontrol,
                this.magaza_adi,
                this.magaza_id,
                this.api_key,
                this.api_secret_key,
                this.abonelik_bitis_tarihi });
            this.dataGridView1.Location = new Point(12, 10);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.Size = new Size(1088, 139);
            this.dataGridView1.TabIndex = 10;

            // api_kontrol
            this.api_kontrol.HeaderText = "Api Kontrol";
            this.api_kontrol.Name = "api_kontrol";
            this.api_kontrol.ReadOnly = true;

            // magaza_adi
            this.magaza_adi.HeaderText = "Mağaza Adı";
            this.magaza_adi.Name = "magaza_adi";
            this.magaza_adi.ReadOnly = true;

            // magaza_id
            this.magaza_id.HeaderText = "Mağaza / Satıcı ID";
            this.magaza_id.Name = "magaza_id";
            this.magaza_id.ReadOnly = true;

            // api_key
            this.api_key.HeaderText = "Api Key";
            this.api_key.Name = "api_key";
            this.api_key.ReadOnly = true;

            // api_secret_key
            this.api_secret_key.HeaderText = "Api Secret Key";
            this.api_secret_key.Name = "api_secret_key";
            this.api_secret_key.ReadOnly = true;

            // abonelik_bitis_tarihi
            this.abonelik_bitis_tarihi.HeaderText = "Abonelik Bitiş Tarihi";
            this.abonelik_bitis_tarihi.Name = "abonelik_bitis_tarihi";
            this.abonelik_bitis_tarihi.ReadOnly = true;

            // textBox4
            this.textBox4.Location = new Point(177, 182);
            this.textBox4.Name = "textBox4";
            this.textBox4.Size = new Size(923, 20);
            this.textBox4.TabIndex = 0;

            // label7
            this.label7.AutoSize = true;
            this.label7.Font = boldFont;
            this.label7.Location = new Point(160, 183);
            this.label7.Name = "label7";
            this.label7.Size = new Size(11, 16);
            this.label7.TabIndex = 13;
            this.label7.Text = ":";

            // label8
            this.label8.AutoSize = true;
            this.label8.Font = boldFont;
            this.label8.Location = new Point(12, 183);
            this.label8.Name = "label8";
            this.label8.Size = new Size(89, 16);
            this.label8.TabIndex = 12;
            this.label8.Text = "Mağaza Adı";

            // panel1
            this.panel1.Anchor = AnchorStyles.Left;
            this.panel1.BackColor = Color.LightCoral;
            this.panel1.Font = boldFont;
            this.panel1.Location = new Point(3, 5);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(15, 15);
            this.panel1.TabIndex = 14;

            // panel2
            this.panel2.Anchor = AnchorStyles.Left;
            this.panel2.BackColor = Color.LightGreen;
            this.panel2.Location = new Point(99, 5);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(15, 15);
            this.panel2.TabIndex = 15;

            // label9
            this.label9.Anchor = AnchorStyles.Left;
            this.label9.AutoSize = true;
            this.label9.Font = boldFont;
            this.label9.Location = new Point(24, 4);
            this.label9.Name = "label9";
            this.label9.Size = new Size(69, 16);
            this.label9.TabIndex = 16;
            this.label9.Text = "Api Pasif";

            // tableLayoutPanel1
            this.tableLayoutPanel1.ColumnCount = 10;
            for (int col = 0; col < 10; col++)
            {
                this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            }
            this.tableLayoutPanel1.Controls.Add(this.label13, 9, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel5, 8, 0);
            this.tableLayoutPanel1.Controls.Add(this.label12, 7, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel4, 6, 0);
            this.tableLayoutPanel1.Controls.Add(this.label11, 5, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel3, 4, 0);
            this.tableLayoutPanel1.Controls.Add(this.label10, 3, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel2, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label9, 1, 0);
            this.tableLayoutPanel1.Location = new Point(12, 151);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(1088, 25);
            this.tableLayoutPanel1.TabIndex = 17;

            // label13
            this.label13.Anchor = AnchorStyles.Left;
            this.label13.AutoSize = true;
            this.label13.Font = boldFont;
            this.label13.Location = new Point(576, 4);
            this.label13.Name = "label13";
            this.label13.Size = new Size(119, 16);
            this.label13.TabIndex = 23;
            this.label13.Text = "Aboneliği Bitmiş";

            // panel5
            this.panel5.Anchor = AnchorStyles.Left;
            this.panel5.BackColor = Color.DimGray;
            this.panel5.Font = boldFont;
            this.panel5.Location = new Point(555, 5);
            this.panel5.Name = "panel5";
            this.panel5.Size = new Size(15, 15);
            this.panel5.TabIndex = 22;

            // label12
            this.label12.Anchor = AnchorStyles.Left;
            this.label12.AutoSize = true;
            this.label12.Font = boldFont;
            this.label12.Location = new Point(404, 4);
            this.label12.Name = "label12";
            this.label12.Size = new Size(145, 16);
            this.label12.TabIndex = 21;
            this.label12.Text = "30 'dan Az Günü Var";

            // panel4
            this.panel4.Anchor = AnchorStyles.Left;
            this.panel4.BackColor = Color.Gold;
            this.panel4.Font = boldFont;
            this.panel4.Location = new Point(383, 5);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(15, 15);
            this.panel4.TabIndex = 20;

            // label11
            this.label11.Anchor = AnchorStyles.Left;
            this.label11.AutoSize = true;
            this.label11.Font = boldFont;
            this.label11.Location = new Point(211, 4);
            this.label11.Name = "label11";
            this.label11.Size = new Size(166, 16);
            this.label11.TabIndex = 19;
            this.label11.Text = "30 'dan Fazla Günü Var";

            // panel3
            this.panel3.Anchor = AnchorStyles.Left;
            this.panel3.BackColor = Color.LightSteelBlue;
            this.panel3.Font = boldFont;
            this.panel3.Location = new Point(190, 5);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(15, 15);
            this.panel3.TabIndex = 18;

            // label10
            this.label10.Anchor = AnchorStyles.Left;
            this.label10.AutoSize = true;
            this.label10.Font = boldFont;
            this.label10.Location = new Point(120, 4);
            this.label10.Name = "label10";
            this.label10.Size = new Size(64, 16);
            this.label10.TabIndex = 17;
            this.label10.Text = "Api Aktif";

            // Trendyol_magaza_ekle
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1112, 321);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.textBox4);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox3);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Trendyol_magaza_ekle";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Trendyol Mağaza Ekle";
            this.Load += new EventHandler(this.Trendyol_magaza_ekle_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
