using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
private async Task LoadAmazonMagazaAdlariIntoComboBox2()
{
    // URL to fetch store names
    string apiUrl = "https://normerex.com/amazon/fetch_amazon_magaza.php";

    try
    {
        // Add JWT token to Authorization header
        client.DefaultRequestHeaders.Clear();
        // Clear() drops every default header on the shared client, so later requests from it send
        // only this bearer token.
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

        // Execute a POST request to the API
        HttpResponseMessage response = await client.PostAsync(apiUrl, null); // POST request
        // A non-success status throws HttpRequestException, which reaches the connection-error
        // message.
        response.EnsureSuccessStatusCode(); // If the server returns an error, an exception will be thrown

        // Return the result as a string
        string responseBody = await response.Content.ReadAsStringAsync();

        // Parse the JSON string
        var jsonData = JsonConvert.DeserializeObject<dynamic>(responseBody);

        if (jsonData.success == true)
        {
            // The list is emptied only on success; after a failure the previous entries stay.
            comboBox2.Items.Clear(); // Clear the combo box before adding new entries

            foreach (var store in jsonData.magazalar)
            {
                // Only stores whose durum is "bagli", in any letter case, are listed; a null durum
                // is skipped.
                if (store.durum != null && store.durum.ToString().Equals("bagli", StringComparison.OrdinalIgnoreCase))
                {
                    comboBox2.Items.Add(new KeyValuePair<string, string>(
                        store.magaza_adi.ToString(),
                        store.magaza_id.ToString()));
                }
            }

            // No store is preselected.
            comboBox2.SelectedIndex = -1;
        }
        else
        {
            MessageBox.Show("Amazon mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    catch (HttpRequestException ex)
    {
        MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    catch (Exception ex)
    {
        // Malformed JSON or a missing field ends up here.
        MessageBox.Show("Amazon mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
    }
}
