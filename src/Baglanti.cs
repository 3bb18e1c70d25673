/*
 * Loads, tests and saves the store's MySQL connection settings. The constructor fills the boxes
 * from GlobalConnection.ConnectionString, which is the config entry or a built-in default. Test
 * and Save both rebuild the connection string through BaglantiMetni. Save writes the string to the
 * executable's config file, makes ConfigurationManager reread it and drops the shared connection,
 * so the next InitializeConnection opens with the new settings.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Mağazanın MySQL (OpenCart) veritabanı bağlantı ayarları: sunucu, port, veritabanı, kullanıcı
    /// ve şifre. "Kaydet" ayarı programın config dosyasına (OpencartMySql) yazar.
    /// </summary>
    public class Baglanti : Form
    {
        private TextBox txtSunucu, txtPort, txtVeritabani, txtKullanici, txtSifre;
        private Button btnTest, btnKaydet;
        private Label lblDurum;

        public Baglanti()
        {
            InitializeComponent();
            // Parsing the current string here means a missing config entry still fills the boxes,
            // with the built-in default values.
            var b = new MySqlConnectionStringBuilder(GlobalConnection.ConnectionString);
            txtSunucu.Text = b.Server;
            txtPort.Text = b.Port.ToString();
            txtVeritabani.Text = b.Database;
            txtKullanici.Text = b.UserID;
            txtSifre.Text = b.Password;
        }

        private string BaglantiMetni()
        {
            // Starting from the current string keeps every option the form does not show, such as
            // CharSet and SslMode. Only the five edited values are replaced, and the password is
            // not trimmed.
            var b = new MySqlConnectionStringBuilder(GlobalConnection.ConnectionString)
            {
                Server = txtSunucu.Text.Trim(),
                Database = txtVeritabani.Text.Trim(),
                UserID = txtKullanici.Text.Trim(),
                Password = txtSifre.Text
            };
            // If the port box holds no valid unsigned number (for example "abc" or empty), the
            // previous port stays in the string.
            if (uint.TryParse(txtPort.Text.Trim(), out uint port)) b.Port = port;
            return b.ConnectionString;
        }

        private async void btnTest_Click(object sender, EventArgs e)
        {
            string cs = BaglantiMetni();
            lblDurum.Text = "Bağlanılıyor...";
            try
            {
                // The connection is opened on a pool thread so the window stays responsive during
                // a slow or failing connect; it is closed at once, and nothing is saved.
                await Task.Run(() => { using (var c = new MySqlConnection(cs)) c.Open(); });
                lblDurum.Text = "Bağlantı başarılı.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Bağlantı kurulamadı: " + ex.Message;
            }
        }

        private void btnKaydet_Click(object sender, EventArgs e)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var ayar = config.ConnectionStrings.ConnectionStrings["OpencartMySql"];
                // A config file without an OpencartMySql entry gets one added; otherwise the
                // existing entry is overwritten.
                if (ayar == null)
                    config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("OpencartMySql", BaglantiMetni()));
                else
                    ayar.ConnectionString = BaglantiMetni();
                config.Save(ConfigurationSaveMode.Modified);
                // Without this refresh, ConfigurationManager keeps returning the cached old string
                // until the program restarts.
                ConfigurationManager.RefreshSection("connectionStrings");
                // The shared connection may still be open with the old settings; this closes and
                // forgets it.
                GlobalConnection.YenidenKur();
                lblDurum.Text = "Bağlantı ayarları kaydedildi.";
            }
            catch (Exception ex)
            {
                // A config file that cannot be written, for example, ends up here and leaves the
                // previous settings in effect.
                lblDurum.Text = "Kaydedilemedi: " + ex.Message;
            }
        }

        private void InitializeComponent()
        {
            this.txtSunucu = new TextBox();
            this.txtPort = new TextBox();
            this.txtVeritabani = new TextBox();
            this.txtKullanici = new TextBox();
            this.txtSifre = new TextBox { UseSystemPasswordChar = true };
            this.btnTest = new Button { Text = "Bağlantıyı Test Et", Width = 140 };
            this.btnKaydet = new Button { Text = "Kaydet", Width = 100 };
            this.lblDurum = new Label { AutoSize = true };
            var tablo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            string[] basliklar = { "Sunucu", "Port", "Veritabanı", "Kullanıcı", "Şifre" };
            TextBox[] kutular = { txtSunucu, txtPort, txtVeritabani, txtKullanici, txtSifre };
            for (int i = 0; i < kutular.Length; i++)
            {
                kutular[i].Width = 240;
                tablo.Controls.Add(new Label { Text = basliklar[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
                tablo.Controls.Add(kutular[i], 1, i);
            }
            tablo.Controls.Add(btnTest, 0, 5);
            tablo.Controls.Add(btnKaydet, 1, 5);
            tablo.Controls.Add(lblDurum, 0, 6);
            tablo.SetColumnSpan(lblDurum, 2);
            this.btnTest.Click += new EventHandler(this.btnTest_Click);
            this.btnKaydet.Click += new EventHandler(this.btnKaydet_Click);
            this.Controls.Add(tablo);
            this.ClientSize = new System.Drawing.Size(420, 260);
            this.Text = "Bağlantı Ayarları";
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
