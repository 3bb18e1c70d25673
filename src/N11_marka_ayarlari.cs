/*
 * Edits N11 brand settings: one general setting and per store-plus-supplier overrides, all read
 * and written through N11MarkaAyarDeposu. On load it fills both mode lists, loads the general
 * setting, reads supplier names from the local SQLite product table, fetches the store list from a
 * remote service with the session token, and shows the saved overrides. Choosing a store or a
 * supplier reloads that pair's override into the lower fields. Saving or removing an override
 * writes through the store and rebuilds the saved list. The mode strings below are the values
 * stored, so they also decide which list entry gets selected.
 */
using System;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// N11 marka ayari: MAĞAZA + TEDARİKÇİ bazinda ayrilir (aynı magaza+tedarikçide her gönderimde uygulanir).
    /// </summary>
    public partial class N11_marka_ayarlari : Form
    {
        /// <summary>
        /// These texts are both the combo box items and the stored mode values, so changing one
        /// would stop older saved values from selecting an entry or matching ModOzel.
        /// </summary>
        private const string ModOrijinal = "Ürünün Orijinal Markası Gitsin";
        private const string ModOzel = "Kendi Markamı Yazacağım";
        private const string ModDiger = "Diğer Olarak Gitsin";

        /// <summary>
        /// Shown in place of a supplier name, but never stored: SeciliTedarikci turns it into an
        /// empty string, and an empty saved supplier is shown as this text again.
        /// </summary>
        private const string TumTedarikciler = "(tüm tedarikçiler)";

        public N11_marka_ayarlari()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Items must be added before GenelYukle sets SelectedItem. Setting the supplier selection
        /// fires AyarYukle, which returns early while no store is selected yet. Store loading
        /// catches its own errors.
        /// </summary>
        private async void N11_marka_ayarlari_Load(object sender, EventArgs e)
        {
            // Both mode lists get the same three entries in the same order.
            foreach (var c in new[] { cmbMod, cmbGenelMod })
            {
                c.Items.Clear();
                c.Items.Add(ModOrijinal);
                c.Items.Add(ModOzel);
                c.Items.Add(ModDiger);
            }

            GenelYukle();

            TedarikcileriYukle();
            await MagazalariYukleAsync();
            KayitliListesiniTazele();
        }

        /// <summary>
        /// GENEL ayarı yükler (mağaza+tedarikçi ayarı olmayan gönderimlerde geçerli).
        /// </summary>
        private void GenelYukle()
        {
            // g is null when no general setting is saved; the form then falls back to the
            // original-brand mode with an empty custom name.
            var g = N11MarkaAyarDeposu.GenelOku();
            cmbGenelMod.SelectedItem = g != null ? g.Item1 : ModOrijinal;
            txtGenelMarka.Text = g != null ? (g.Item2 ?? "") : "";
            // Called directly so the text box state is right even when the selection did not
            // change and no event fired.
            GenelAlanAyarla();
        }

        private void cmbGenelMod_SelectedIndexChanged(object sender, EventArgs e)
        {
            GenelAlanAyarla();
        }

        private void GenelAlanAyarla()
        {
            // Any mode other than custom, or no selection at all, turns the text box off.
            bool ozel = string.Equals(cmbGenelMod.SelectedItem as string, ModOzel, StringComparison.OrdinalIgnoreCase);
            txtGenelMarka.Enabled = ozel;
        }

        private void btnGenelKaydet_Click(object sender, EventArgs e)
        {
            string mod = cmbGenelMod.SelectedItem as string;
            // A DropDownList with nothing selected gives null here.
            if (string.IsNullOrWhiteSpace(mod))
            {
                MessageBox.Show("Genel marka ayarını seçin.");
                return;
            }

            // The trimmed text is stored with every mode. It is only required to be non-empty when
            // the custom mode is chosen.
            string ozel = (txtGenelMarka.Text ?? "").Trim();
            if (string.Equals(mod, ModOzel, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ozel))
            {
                MessageBox.Show("Kendi markanızı yazmanız zorunludur.");
                txtGenelMarka.Focus();
                return;
            }

            try
            {
                N11MarkaAyarDeposu.GenelYaz(mod, ozel);
                // The custom brand name is added in parentheses only for the custom mode.
                lblDurum.Text = "GENEL ayar kaydedildi: " + mod +
                    (string.Equals(mod, ModOzel, StringComparison.OrdinalIgnoreCase) ? " (" + ozel + ")" : "") +
                    " — mağaza+tedarikçi ayarı olmayan her gönderimde bu gider.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydedilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Ürüne ait tedarikçileri (urun_tablosu.kaynak_adi) listeler.
        /// Aynı ürün farklı tedarikçilerden gelebilir; ayar tedarikçi bazında tutuluyor.
        /// </summary>
        private void TedarikcileriYukle()
        {
            // The all-suppliers entry goes in first, so index 0 exists even if the query below
            // fails.
            cmbTedarikci.Items.Clear();
            cmbTedarikci.Items.Add(TumTedarikciler);

            try
            {
                // Relative file name, so the database is looked up from the working directory. WAL
                // and a 15-second busy timeout let this read wait instead of failing while another
                // connection writes.
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    conn.Open();
                    // GROUP BY returns each non-null supplier name once, sorted by name.
                    using (var cmd = new SQLiteCommand(
                        "SELECT kaynak_adi FROM urun_tablosu WHERE kaynak_adi IS NOT NULL GROUP BY kaynak_adi ORDER BY kaynak_adi;", conn))
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            cmbTedarikci.Items.Add(rdr[0].ToString());
                        }
                    }
                }
            }
            catch
            {
            }

            // Any database error is swallowed above, leaving only the all-suppliers entry.
            // Selecting it fires AyarYukle.
            cmbTedarikci.SelectedIndex = 0; // varsayılan: tüm tedarikçiler
        }

        /// <summary>
        /// "(tüm tedarikçiler)" = mağaza için tüm tedarikçiler, aksi halde sadece o tedarikçi.
        /// </summary>
        private string SeciliTedarikci()
        {
            // An empty string is the key for "all suppliers" on save, read and delete alike.
            var secili = cmbTedarikci.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(secili) || secili == TumTedarikciler)
                return "";
            return secili;
        }

        private async Task MagazalariYukleAsync()
        {
            // The list is cleared before the request, so on any failure it stays empty and save or
            // remove asks for a store.
            lblDurum.Text = "Mağazalar yükleniyor...";
            cmbMagaza.Items.Clear();

            try
            {
                string url = "https://www.magaza-servisi.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
                string token = GlobalSettings.Token;

                // Without a session token no request is sent.
                if (string.IsNullOrWhiteSpace(token))
                {
                    lblDurum.Text = "Oturum bulunamadı; lütfen programa giriş yapın.";
                    return;
                }

                using (var client = new HttpClient())
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    var resp = await client.SendAsync(req);
                    string body = await resp.Content.ReadAsStringAsync();

                    // A failed status code or an empty body both end loading with the same
                    // message.
                    if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                    {
                        lblDurum.Text = "Mağaza listesi alınamadı.";
                        return;
                    }

                    // Parse throws on a body that is not a JSON object, and Value<bool> throws on
                    // a value it cannot convert. Both are caught below and shown as an error.
                    JObject json = JObject.Parse(body);
                    if (json["success"] == null || !json["success"].Value<bool>())
                    {
                        lblDurum.Text = "Mağaza listesi alınamadı.";
                        return;
                    }

                    // A missing or non-array "magazalar" field is treated as having no stores.
                    JArray arr = json["magazalar"] as JArray;
                    if (arr == null)
                    {
                        lblDurum.Text = "Mağaza yok.";
                        return;
                    }

                    foreach (var item in arr)
                    {
                        string ad = item["magaza_adi"] != null ? item["magaza_adi"].ToString() : "";
                        string id = item["magaza_id"] != null ? item["magaza_id"].ToString() : "";
                        // The id is the storage key, so entries without one are skipped. An empty
                        // name is kept.
                        if (string.IsNullOrWhiteSpace(id)) continue;

                        cmbMagaza.Items.Add(new MagazaSatiri { MagazaAdi = ad, MagazaId = id });
                    }
                }

                // The count is the number of entries actually added, after skipped ones.
                lblDurum.Text = cmbMagaza.Items.Count + " mağaza yüklendi. Mağaza ve tedarikçi seçin.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Hata: " + ex.Message;
            }
        }

        private void cmbMagaza_SelectedIndexChanged(object sender, EventArgs e)
        {
            AyarYukle();
        }

        private void cmbTedarikci_SelectedIndexChanged(object sender, EventArgs e)
        {
            AyarYukle();
        }

        /// <summary>
        /// Seçili mağaza + tedarikçi ikilisine ayar varsa yükler.
        /// </summary>
        private void AyarYukle()
        {
            // Runs on either combo change; without a selected store there is no key to read.
            var secili = cmbMagaza.SelectedItem as MagazaSatiri;
            if (secili == null) return;

            string tedarikci = SeciliTedarikci();
            // Null means no saved row for this store id and supplier key, so the general setting
            // applies.
            var ayar = N11MarkaAyarDeposu.OkuTam(secili.MagazaId, tedarikci);
            string etiket = secili.MagazaAdi + " / " + (tedarikci == "" ? TumTedarikciler : tedarikci);

            if (ayar == null)
            {
                // Index -1 clears the mode. ModAlanlariniAyarla below then disables the text box.
                cmbMod.SelectedIndex = -1;
                txtOzelMarka.Text = string.Empty;
                lblDurum.Text = etiket + ": özel ayar yok → GENEL ayar geçerli.";
            }
            else
            {
                cmbMod.SelectedItem = ayar.Item1;
                txtOzelMarka.Text = ayar.Item2 ?? string.Empty;
                lblDurum.Text = etiket + ": kayıtlı ayar yüklendi.";
            }

            // Called directly, as in GenelYukle, so the text box matches the loaded mode.
            ModAlanlariniAyarla();
        }

        private void cmbMod_SelectedIndexChanged(object sender, EventArgs e)
        {
            ModAlanlariniAyarla();
        }

        private void ModAlanlariniAyarla()
        {
            bool ozelMi = string.Equals(cmbMod.SelectedItem as string, ModOzel, StringComparison.OrdinalIgnoreCase);
            txtOzelMarka.Enabled = ozelMi;
        }

        private void btnKaydet_Click(object sender, EventArgs e)
        {
            var secili = cmbMagaza.SelectedItem as MagazaSatiri;
            if (secili == null)
            {
                MessageBox.Show("Lütfen mağaza seçin.");
                return;
            }

            string mod = cmbMod.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(mod))
            {
                MessageBox.Show("Lütfen marka ayarını seçin.");
                return;
            }

            // Same rule as the general save: text is trimmed, and required only in custom mode.
            string ozel = txtOzelMarka.Text != null ? txtOzelMarka.Text.Trim() : string.Empty;
            if (string.Equals(mod, ModOzel, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ozel))
            {
                MessageBox.Show("Kendi markanızı yazmanız zorunludur.");
                txtOzelMarka.Focus();
                return;
            }

            try
            {
                string tedarikci = SeciliTedarikci();
                // The store name is saved with the row so the saved list can show it without the
                // remote store list.
                N11MarkaAyarDeposu.Yaz(secili.MagazaId, tedarikci, secili.MagazaAdi, mod, ozel);
                lblDurum.Text = secili.MagazaAdi + " / " + (tedarikci == "" ? TumTedarikciler : tedarikci) +
                                ": kaydedildi (" + mod + ").";
                KayitliListesiniTazele();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydedilemedi: " + ex.Message);
            }
        }

        private void btnSil_Click(object sender, EventArgs e)
        {
            var secili = cmbMagaza.SelectedItem as MagazaSatiri;
            if (secili == null)
            {
                MessageBox.Show("Lütfen mağaza seçin.");
                return;
            }

            try
            {
                string tedarikci = SeciliTedarikci();
                N11MarkaAyarDeposu.Sil(secili.MagazaId, tedarikci);
                // Clearing the mode fires cmbMod_SelectedIndexChanged, which disables the custom
                // text box.
                cmbMod.SelectedIndex = -1;
                txtOzelMarka.Text = string.Empty;
                lblDurum.Text = secili.MagazaAdi + " / " + (tedarikci == "" ? TumTedarikciler : tedarikci) +
                                ": özel ayar kaldırıldı → GENEL geçerli.";
                KayitliListesiniTazele();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Silinemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Each row gives the store name in Item2, the supplier key in Item3, the mode in Item4 and
        /// the custom brand in Item5. For example, a row with an empty supplier and the custom mode
        /// is shown as "[store] / (tüm tedarikçiler) → Kendi Markamı Yazacağım (brand)".
        /// </summary>
        private void KayitliListesiniTazele()
        {
            lstKayitli.Items.Clear();

            foreach (var row in N11MarkaAyarDeposu.TumunuOku())
            {
                string tedarikci = string.IsNullOrWhiteSpace(row.Item3) ? TumTedarikciler : row.Item3;
                string ozet = "[" + row.Item2 + "] / " + tedarikci + " → " + row.Item4;
                if (string.Equals(row.Item4, ModOzel, StringComparison.OrdinalIgnoreCase))
                {
                    ozet += " (" + row.Item5 + ")";
                }

                lstKayitli.Items.Add(ozet);
            }
        }

        /// <summary>
        /// Item type for the store combo box; the combo shows ToString, so a store named Abc with
        /// id 12 appears as "[Abc, 12]".
        /// </summary>
        private sealed class MagazaSatiri
        {
            public string MagazaAdi;
            public string MagazaId;

            public override string ToString()
            {
                return "[" + MagazaAdi + ", " + MagazaId + "]";
            }
        }
    }
}
