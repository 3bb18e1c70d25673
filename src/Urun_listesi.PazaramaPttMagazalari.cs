/*
 * Fills comboBox2 with the store list of one marketplace, PTT AVM or Pazarama, by fetching JSON
 * and reading the "success" and "magazalar" fields of the reply. The two loaders differ in item
 * type: PTT AVM adds plain "[user, store]" strings, while Pazarama adds KeyValuePair items of name
 * and id. Any failure is reported in a MessageBox rather than thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using static MySql.Data.MySqlClient.MySqlDbType;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        ////////////////PTT AVM///////////////

        private async Task LoadPttavmMagazaAdlariIntoComboBox2()
        {

            try
            {
                // Clearing before the fetch means a failed PTT AVM load leaves the list empty.
                comboBox2.Items.Clear();



                PttavmMagazaManager magazaManager = new PttavmMagazaManager(new HttpClient());
                // A new HttpClient is created on every call instead of using the form's client
                // field.
                string responseBody = await magazaManager.FetchRawPttavmMagazaDetailsAsync();

                dynamic responseData = JsonConvert.DeserializeObject(responseBody);
                // If success is missing or not true, nothing is added and no message is shown.
                if (responseData.success == true)
                {
                    foreach (var magaza in responseData.magazalar)
                    {
                        string kullaniciAdi = magaza.kullanici_adi.ToString();
                        string magazaAdi = magaza.magaza_adi.ToString();

                        // ComboBox'a ekle
                        comboBox2.Items.Add($"[{kullaniciAdi}, {magazaAdi}]");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"PTTAVM mağaza bilgileri yüklenemedi:\n{ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task LoadPazaramaMagazaAdlariIntoComboBox2()
        {
            string apiUrl = "https://www.shop.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";

            try
            {
                // Bearer Token ile istek oluştur
                client.DefaultRequestHeaders.Clear();
                // Clearing DefaultRequestHeaders also removes any other default headers already
                // set on this client before the token is attached.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);



                // The POST has no body, so the bearer token is the only thing sent.
                var response = await client.PostAsync(apiUrl, null);
                // A non-2xx status throws HttpRequestException, which lands in the
                // connection-error handler below.
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                dynamic responseData = JsonConvert.DeserializeObject(responseBody);

                if (responseData.success == true)
                {

                    // ComboBox'u temizle
                    comboBox2.Items.Clear();
                    foreach (var magaza in responseData.magazalar)
                    {
                        // ComboBox'a [magaza_adi, magaza_id] formatında ekle
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }


                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Pazarama mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                MessageBox.Show($"Sunucuyla bağlantıda hata oluştu: {httpEx.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Pazarama mağaza yüklenirken bir hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
