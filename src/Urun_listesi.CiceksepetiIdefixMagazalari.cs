/*
 * Both methods fetch a marketplace's store list from a backend endpoint and load it into
 * comboBox2, one for Idefix and one for ÇiçekSepeti. Each sends a bearer-token POST on the form's
 * shared client field, parses the JSON reply dynamically and adds each store as a name/id pair.
 * Because both fill the same combo box, whichever call finishes last decides its contents.
 * Failures never propagate to the caller; they end in a message box.
 */
using System;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Drawing.Design;
using System.Collections.Generic;
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using Newtonsoft.Json.Bson;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Google.Apis.Drive.v3;
using System.Reflection.Emit;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {

        private async Task LoadIdefixMagazaAdlariIntoComboBox2()
        {
            string fetchMagazalarUrl = "https://www.shop-backend.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php";

            try
            {

                // Clearing the shared client's default headers drops any header set elsewhere, and
                // the Authorization set next then goes on every later request through this client
                // until it is changed again.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                // The null content sends a POST with an empty body, so the only thing that picks
                // the stores is the token.
                HttpResponseMessage response = await client.PostAsync(fetchMagazalarUrl, null);
                response.EnsureSuccessStatusCode();  // HTTP hatalarını burada kontrol edin

                var jsonResponse = await response.Content.ReadAsStringAsync();
                // This is a dynamic JSON object, so property names resolve at runtime; if
                // "magazalar" is missing, the loop throws and the general catch reports it.
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonResponse);

                if (jsonObject.success == true)
                {
                    // Clearing only on success means a failed load leaves the previous list in
                    // place.
                    comboBox2.Items.Clear(); // ComboBox temizleniyor

                    foreach (var magaza in jsonObject.magazalar)
                    {
                        // Key holds the store name and Value holds the store id, so code that
                        // reads the selection takes the id from Value.
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }

                    // With no store preselected, the user has to pick one explicitly.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("İdefix mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Reached for non-2xx statuses raised by EnsureSuccessStatusCode and for
                // connection failures.
                MessageBox.Show($"Sunucuyla bağlantıda hata oluştu: {httpEx.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("İdefix mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Same flow as the Idefix loader but against the ÇiçekSepeti endpoint, and it replaces
        /// whatever list the other loader put in comboBox2.
        /// </summary>
        private async Task LoadCiceksepetiMagazaAdlariIntoComboBox2()
        {
            string fetchMagazalarUrl = "https://www.shop-backend.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/fetch_ciceksepeti_magaza.php";

            try
            {

                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                HttpResponseMessage response = await client.PostAsync(fetchMagazalarUrl, null);
                response.EnsureSuccessStatusCode();  // HTTP hatalarını burada kontrol edin

                var jsonResponse = await response.Content.ReadAsStringAsync();
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonResponse);

                if (jsonObject.success == true)
                {
                    comboBox2.Items.Clear(); // ComboBox temizleniyor

                    foreach (var magaza in jsonObject.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }

                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("ÇiçekSepeti mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                MessageBox.Show($"Sunucuyla bağlantıda hata oluştu: {httpEx.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ÇiçekSepeti mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
