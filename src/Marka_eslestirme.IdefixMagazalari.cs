/*
 * Fetches the İdefix store list from a remote endpoint using the global bearer token. It fills
 * comboBox2 with name/id pairs and caches each store's API key and secret by store id in
 * _idefixAnahtarlari. The shared client and form fields belong to the wider partial class.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        private async Task LoadIdefixMagazaAdlariIntoComboBox2()
        {
            string url = "https://api.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php";
            try
            {
                // The client is shared, so its headers are cleared and the Authorization header is
                // set again on every call.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                HttpResponseMessage response = await client.PostAsync(url, null);
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                // This check runs after the awaits because the user may have picked another
                // platform while the request was pending, and a stale list is then dropped without
                // a message.
                if (!SeciliPlatformMu("İdefix"))
                {
                    return;
                }
                dynamic data = JsonConvert.DeserializeObject(responseBody);
                if (data.success == true)
                {
                    comboBox2.Items.Clear();
                    // The key cache is cleared together with the combo items so the two stay in
                    // step. A duplicate magaza_id adds two combo entries but keeps only the last
                    // key pair.
                    _idefixAnahtarlari.Clear();
                    foreach (dynamic magaza in data.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                        _idefixAnahtarlari[magaza.magaza_id.ToString()] = new KeyValuePair<string, string>(magaza.api_key.ToString(), magaza.api_secret_key.ToString());
                    }
                    _magazaListesiPlatformu = "İdefix";
                    // No store starts selected.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("İdefix mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch (HttpRequestException ex)
            {
                // Errors are also shown only while İdefix is still the selected platform.
                if (SeciliPlatformMu("İdefix"))
                {
                    MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception ex2)
            {
                if (SeciliPlatformMu("İdefix"))
                {
                    MessageBox.Show("İdefix mağaza yüklenirken bir hata oluştu: " + ex2.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }
    }
}
