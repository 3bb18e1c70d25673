/*
 * Logs a user in against the remote login endpoint and hands over to the main window. A click
 * trims and checks the fields, awaits GirisYapAsync (which stores the token in
 * GlobalSettings.Token before returning), records the outcome in the local SQLite table, saves or
 * deletes the remembered credentials, then hides this form and shows Ana_form. On load, any note
 * left by OturumServisi about a previous forced shutdown is shown and saved credentials prefill
 * the fields. Closing Ana_form closes this form too.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Üye girişi: e-posta (textBox1) ve şifre ile login.php'ye girilir; dönen token
    /// GlobalSettings.Token'a yazılır ve ana pencere açılır. "Beni hatırla" seçiliyse kimlik,
    /// OturumServisi'nin oturum yenilerken okuduğu login_token.txt'ye şifreli yazılır.
    /// </summary>
    public partial class Uye_giris : Form
    {
        /// <summary>
        /// One static client for every login attempt; a request running past 60 seconds throws,
        /// which button1_Click turns into its "Sunucuya ulaşılamadı" message.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public Uye_giris()
        {
            InitializeComponent();
        }

        private void Uye_giris_Load(object sender, EventArgs e)
        {
            // Program bir önceki çalışmada oturum ya da sunucu yüzünden kapatıldıysa nedeni gösterilir.
            OturumServisi.KapatmaNotunuGosterVeSil();
            // Null means nothing is saved; otherwise Item1 is the e-mail and Item2 the password.
            // Ticking the box here means the next successful login rewrites the file.
            var sakli = OturumServisi.SakliKimlikleriOku();
            if (sakli != null)
            {
                textBox1.Text = sakli.Item1;
                textBox2.Text = sakli.Item2;
                checkBox1.Checked = true;
            }
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // Only the e-mail is trimmed; the password is sent exactly as typed.
            string email = textBox1.Text.Trim();
            string sifre = textBox2.Text;
            if (email.Length == 0 || sifre.Length == 0)
            {
                label3.Text = "Lütfen e-posta adresinizi ve şifrenizi girin.";
                return;
            }

            // Disabled during the await so a second click or Enter cannot start a parallel login;
            // the finally block re-enables it on every path.
            button1.Enabled = false;
            label3.Text = "Giriş yapılıyor...";
            try
            {
                string hata = await GirisYapAsync(email, sifre);
                // Runs for both accepted and rejected logins, but an exception from the request
                // skips it, so network failures are not logged.
                GirisKaydiYaz((hata == null ? "Başarılı giriş: " : "Başarısız giriş: ") + email);
                if (hata != null)
                {
                    label3.Text = hata;
                    return;
                }
                // Reached only after success: a ticked box stores "email|password", an unticked
                // one passes null, which deletes any saved file.
                KimlikleriSakla(checkBox1.Checked ? email + "|" + sifre : null);
                label3.Text = "";
                var anaForm = new Ana_form();
                // This form is hidden, not closed, and closes when Ana_form closes, so the two
                // windows end together.
                anaForm.FormClosed += (s, a) => Close();
                Hide();
                anaForm.Show();
            }
            catch (Exception ex)
            {
                label3.Text = "Sunucuya ulaşılamadı: " + ex.Message;
            }
            finally
            {
                button1.Enabled = true;
            }
        }

        /// <summary>
        /// login.php'ye e-posta ve şifreyi gönderir (OturumServisi.YenidenGirisAsync ile aynı istek).
        /// Başarıda token'ı GlobalSettings.Token'a yazar ve null döner; reddedilirse kullanıcıya
        /// gösterilecek metni döner.
        /// </summary>
        public static async Task<string> GirisYapAsync(string email, string sifre)
        {
            JObject giris = new JObject();
            giris["email"] = email;
            giris["uye_sifre"] = sifre;
            using (StringContent icerik = new StringContent(giris.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage yanit = await _http.PostAsync(OturumServisi.LoginUrl, icerik))
            {
                string govde = await yanit.Content.ReadAsStringAsync();
                JObject jo;
                // A body that is not JSON yields a user message instead of an exception.
                try { jo = JObject.Parse(govde); } catch { return "Sunucudan geçersiz yanıt alındı."; }
                // Success needs both success set to true and a non-blank token; success with an
                // empty token falls through to the message path. The HTTP status code is not
                // checked, only the body.
                if (jo["success"] != null && jo["success"].Value<bool>()
                    && jo["token"] != null && !string.IsNullOrWhiteSpace(jo["token"].ToString()))
                {
                    GlobalSettings.Token = jo["token"].ToString();
                    return null;
                }
                string mesaj = jo["message"]?.ToString();
                // The server's own message is preferred; when it is absent or blank the generic
                // wrong-credentials text is returned.
                return string.IsNullOrWhiteSpace(mesaj) ? "E-posta adresi veya şifre hatalı." : mesaj;
            }
        }

        /// <summary>Girişi, Log_kayitlari penceresinin gösterdiği giris_kayitlari tablosuna yazar.</summary>
        private static void GirisKaydiYaz(string durum)
        {
            // Any failure here is swallowed, so a logging problem never blocks the login flow.
            try
            {
                // WAL mode and the 15-second busy timeout let this insert wait on other
                // connections writing the same database file rather than fail at once.
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                using (var cmd = new SQLiteCommand("INSERT INTO giris_kayitlari (durum, tarih) VALUES (@durum, @tarih)", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@durum", durum);
                    // Local time in a sortable text format.
                    cmd.Parameters.AddWithValue("@tarih", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// "e-posta|şifre" metnini kullanıcıya bağlı olarak şifreleyip login_token.txt'ye yazar
        /// (OturumServisi.SakliKimlikleriOku bu dosyayı okur); null verilirse dosyayı siler.
        /// </summary>
        private static void KimlikleriSakla(string kimlik)
        {
            try
            {
                // The file sits beside the executable, not in the current working directory.
                string yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "login_token.txt");
                if (kimlik == null)
                {
                    if (File.Exists(yol)) File.Delete(yol);
                    return;
                }
                // DPAPI with CurrentUser scope means only the same Windows account can decrypt it;
                // the bytes are stored as Base64 text. Errors are swallowed like in GirisKaydiYaz.
                byte[] sifreli = ProtectedData.Protect(Encoding.UTF8.GetBytes(kimlik), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(yol, Convert.ToBase64String(sifreli));
            }
            catch { }
        }

        /// <summary>
        /// AcceptButton makes Enter run button1_Click, and textBox2 masks the password.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 24);
            this.label1.Name = "label1";
            this.label1.Text = "E-posta";
            //
            // textBox1
            //
            this.textBox1.Location = new System.Drawing.Point(24, 44);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(300, 20);
            this.textBox1.TabIndex = 0;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(24, 76);
            this.label2.Name = "label2";
            this.label2.Text = "Şifre";
            //
            // textBox2
            //
            this.textBox2.Location = new System.Drawing.Point(24, 96);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(300, 20);
            this.textBox2.TabIndex = 1;
            this.textBox2.UseSystemPasswordChar = true;
            //
            // checkBox1
            //
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(24, 128);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.TabIndex = 2;
            this.checkBox1.Text = "Beni hatırla";
            //
            // button1
            //
            this.button1.Location = new System.Drawing.Point(224, 124);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 28);
            this.button1.TabIndex = 3;
            this.button1.Text = "Giriş Yap";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            //
            // label3
            //
            this.label3.ForeColor = System.Drawing.Color.Firebrick;
            this.label3.Location = new System.Drawing.Point(24, 164);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(300, 40);
            //
            // Uye_giris
            //
            this.AcceptButton = this.button1;
            this.ClientSize = new System.Drawing.Size(350, 220);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Uye_giris";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Üye Girişi";
            this.Load += new System.EventHandler(this.Uye_giris_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Internal rather than private, so other classes in the assembly can read or set the
        /// e-mail field.
        /// </summary>
        internal System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label3;
    }
}
