/*
 * Builds a reusable store-entry window from a list of "key|label" fields: one text box per field,
 * a grid with one column per key, and a save button. On load it posts to the fetch script under
 * the marketplace folder and fills the grid from the "magazalar" array. On save it requires every
 * field, runs the overridable DogrulaAsync, posts the Govde body to the add script and reloads the
 * list on success. Subclasses supply the fields and, where needed, a marketplace check or an
 * extended body. PttavmMagazaEkle provides the web-service credential check for the PttAVM form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.PttavmService;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Mağaza ekleme penceresi: üyenin kayıtlı mağazalarını (fetch_&lt;pazaryeri&gt;_magaza.php) listeler,
    /// girilen mağaza bilgilerini add_&lt;pazaryeri&gt;_magaza.php ile kaydeder.
    /// </summary>
    public class PazaryeriMagazaEkleFormu : Form
    {
        private const string Taban = "https://panel.example/opencart_pazaryeri_entegrasyonu/";
        /// <summary>
        /// Folder used in the URL path and in the script names. For example, "pazarama" gives
        /// pazarama/fetch_pazarama_magaza.php and pazarama/add_pazarama_magaza.php.
        /// </summary>
        private readonly string _klasor;
        /// <summary>
        /// JSON keys only, in the order given. They drive the grid columns, the request body and
        /// the empty-field check.
        /// </summary>
        private readonly string[] _alanlar;
        /// <summary>
        /// Text boxes keyed by JSON key, read through Deger.
        /// </summary>
        private readonly Dictionary<string, TextBox> _kutular = new Dictionary<string, TextBox>();
        private readonly DataGridView dataGridView1 = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        protected readonly Button button1 = new Button { Text = "Mağaza Ekle", AutoSize = true };

        // alanlar: "json_anahtari|Etiket" (ilk alan mağaza adıdır).
        public PazaryeriMagazaEkleFormu(string baslik, string klasor, params string[] alanlar)
        {
            Text = baslik + " Mağaza Ekle";
            Size = new Size(760, 460);
            StartPosition = FormStartPosition.CenterScreen;
            _klasor = klasor;
            // Keeps the part before the pipe, so "magaza_id|Mağaza ID" becomes magaza_id.
            _alanlar = alanlar.Select(a => a.Split('|')[0]).ToArray();
            var giris = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            foreach (string a in alanlar)
            {
                // Each field must contain a '|' because the label is read at index 1. A field
                // without one throws IndexOutOfRangeException in this constructor.
                giris.Controls.Add(new Label { Text = a.Split('|')[1], AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
                var kutu = new TextBox { Width = 130, Name = a.Split('|')[0] };
                _kutular[a.Split('|')[0]] = kutu;
                giris.Controls.Add(kutu);
            }
            giris.Controls.Add(button1);
            // EkleAsync catches its own exceptions, so none escape from this event handler.
            button1.Click += async (s, e) => await EkleAsync();
            // Grid columns are named and titled by the JSON key, not by the label.
            foreach (string a in _alanlar) dataGridView1.Columns.Add(a, a);
            Controls.Add(dataGridView1);
            // Added after the grid, so the top panel docks first and the grid fills the rest.
            Controls.Add(giris);
            Load += async (s, e) => await MagazalariGetirAsync();
        }

        /// <summary>
        /// Returns the trimmed text of a field's box. Throws KeyNotFoundException for a key not
        /// passed to the constructor.
        /// </summary>
        protected string Deger(string alan) => _kutular[alan].Text.Trim();

        /// <summary>Kaydetmeden önce girilen bilgileri pazaryerinde sınar; null ise geçerli.</summary>
        protected virtual Task<string> DogrulaAsync() => Task.FromResult<string>(null);

        /// <summary>
        /// By default every key maps to its trimmed text. Overrides add fields the server needs.
        /// </summary>
        protected virtual JObject Govde()
        {
            var g = new JObject();
            foreach (string a in _alanlar) g[a] = Deger(a);
            return g;
        }

        /// <summary>
        /// A null body sends null content text. A reply that is not a JSON object makes
        /// JObject.Parse throw, which the callers catch.
        /// </summary>
        private async Task<JObject> PostAsync(string dosya, JObject govde) =>
            JObject.Parse(await Services.OturumServisi.TokenluPostAsync(Taban + _klasor + "/" + dosya, govde?.ToString()));

        private async Task MagazalariGetirAsync()
        {
            try
            {
                JObject j = await PostAsync("fetch_" + _klasor + "_magaza.php", null);
                // Rows are cleared only after a successful reply, so a failed reload keeps the
                // previous list.
                dataGridView1.Rows.Clear();
                // A missing or non-array "magazalar" yields no rows. Each row takes the store's
                // value for each key in column order, or null where the key is absent.
                foreach (JToken m in j["magazalar"] as JArray ?? new JArray())
                    dataGridView1.Rows.Add(_alanlar.Select(a => (object)m[a]?.ToString()).ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mağaza bilgileri alınırken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task EkleAsync()
        {
            // Every field is required. Whitespace alone counts as empty because Deger trims.
            if (_alanlar.Any(a => Deger(a) == ""))
            {
                MessageBox.Show("Lütfen tüm alanları doldurun.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The button stays disabled through validation and save, so a second click cannot
            // start a parallel save. The finally block re-enables it on every path.
            button1.Enabled = false;
            try
            {
                string hata = await DogrulaAsync();
                if (hata != null)
                {
                    MessageBox.Show("API bilgileri doğrulanamadı: " + hata, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                JObject sonuc = await PostAsync("add_" + _klasor + "_magaza.php", Govde());
                // Only an explicit true counts as success. A missing or false flag shows the
                // server's "message", or a default text.
                if (sonuc.Value<bool?>("success") == true)
                {
                    MessageBox.Show("Mağaza başarıyla eklendi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The boxes are cleared before the reload, leaving the form ready for the next
                    // store.
                    foreach (var k in _kutular.Values) k.Clear();
                    await MagazalariGetirAsync();
                }
                else
                    MessageBox.Show(sonuc["message"]?.ToString() ?? "Mağaza eklenemedi.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt sırasında hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { button1.Enabled = true; }
        }
    }

    public class Idefix_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        public Idefix_magaza_ekle() : base("İdefix", "idefix", "magaza_adi|Mağaza Adı", "magaza_id|Satıcı ID", "api_key|API Key", "api_secret_key|API Secret") { }

        protected override async Task<string> DogrulaAsync()
        {
            var api = new Services.IdefixApiClient(Deger("api_key"), Deger("api_secret_key"), Deger("magaza_id"));
            // Exceptions from the credential check are not caught here. They reach EkleAsync and
            // are shown as a save error.
            return await api.KimlikGecerliMiAsync(System.Threading.CancellationToken.None) ? null : "İdefix API anahtarları geçersiz.";
        }
    }

    public class Ciceksepeti_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        public Ciceksepeti_magaza_ekle() : base("ÇiçekSepeti", "ciceksepeti", "magaza_adi|Mağaza Adı", "magaza_id|Satıcı ID", "api_key|API Key") { }

        protected override async Task<string> DogrulaAsync()
        {
            var api = new Services.CiceksepetiApiClient(Deger("api_key"), Deger("magaza_id"));
            // A false result blocks the save with a fixed message. Exceptions propagate as in the
            // İdefix form.
            return await api.KimlikGecerliMiAsync(System.Threading.CancellationToken.None) ? null : "ÇiçekSepeti API anahtarı geçersiz.";
        }
    }

    public class N11_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        /// <summary>
        /// There is no DogrulaAsync override, so N11 entries are saved without any marketplace
        /// check.
        /// </summary>
        public N11_magaza_ekle() : base("N11", "n11", "magaza_adi|Mağaza Adı", "magaza_id|Mağaza ID", "app_key|App Key", "app_secret|App Secret") { }
    }

    public class PttAVM_Magaza_Ekle : PazaryeriMagazaEkleFormu
    {
        public PttAVM_Magaza_Ekle() : base("PttAVM", "pttavm", "magaza_adi|Mağaza Adı", "kullanici_adi|Kullanıcı Adı", "sifre|API Şifresi") { }

        protected override async Task<string> DogrulaAsync()
        {
            string sonuc = await PttavmMagazaEkle.DogrulamaYapAsync(Deger("kullanici_adi"), Deger("sifre"));
            // Only the exact text "BAŞARILI" passes. Any other returned text is shown as the
            // reason.
            return sonuc == "BAŞARILI" ? null : sonuc;
        }

        // PttAVM mağazaları kullanıcı adıyla tanınır.
        protected override JObject Govde()
        {
            var g = base.Govde();
            // The fields contain no magaza_id, so the username is copied in under that key as well
            // as kullanici_adi.
            g["magaza_id"] = Deger("kullanici_adi");
            return g;
        }
    }

    /// <summary>PttAVM web servis kullanıcı adı ve şifresini sınar.</summary>
    public static class PttavmMagazaEkle
    {
        /// <summary>
        /// "BAŞARILI" ya da nedeni. Kimlik reddi "Geçersiz kullanıcı adı veya şifre" ile döner;
        /// bağlantı hataları fırlatılır.
        /// </summary>
        public static async Task<string> DogrulamaYapAsync(string kullaniciAdi, string sifre)
        {
            var istemci = new ServiceClient();
            istemci.ClientCredentials.UserName.UserName = kullaniciAdi;
            istemci.ClientCredentials.UserName.Password = sifre;
            try
            {
                // The service call is synchronous, so it runs on a thread-pool thread and the
                // caller's thread stays free while it waits.
                Tedarikci t = await Task.Run(() => istemci.KullaniciTedarikciBilgisiGetir());
                istemci.Close();
                // A supplier with an id above zero counts as valid. A null supplier or an id of 0
                // or below is reported as a bad username or password.
                return t != null && t.TedarikciId > 0 ? "BAŞARILI" : "Geçersiz kullanıcı adı veya şifre";
            }
            catch (Exception ex) when (ex is FaultException || ex is System.ServiceModel.Security.MessageSecurityException)
            {
                // Abort is used instead of Close because a faulted channel cannot close normally.
                // A SOAP or message-security fault is treated as a credential refusal.
                istemci.Abort();
                return "Geçersiz kullanıcı adı veya şifre: " + ex.Message;
            }
            catch
            {
                istemci.Abort();
                // Any other error, such as a connection failure, aborts the client and propagates
                // to the caller.
                throw;
            }
        }
    }
}
