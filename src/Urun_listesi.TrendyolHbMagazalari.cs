/*
 * Fills comboBox2 with store name and id pairs from one of two sources: a PHP endpoint called by
 * POST with a bearer token, or a raw JSON string from HepsiburadaMagazaManager. Both sources are
 * parsed the same way, expecting a success flag and a magazalar array whose entries have
 * magaza_adi and magaza_id. Both methods use the form's shared client and comboBox2, and report
 * failures in message boxes instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Concurrent;
using Google.Apis.Drive.v3;
using Google.Apis.Auth.OAuth2;
using File = System.IO.File;
using GFile = Google.Apis.Drive.v3.Data.File;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        private async Task LoadMagazaAdlariVeIdIntoComboBox2()
        {
            string apiUrl = "https://www.shop-server.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza_adlari.php"; // PHP API URL'i

            try
            {
                // Token bilgisini GlobalSettings'tan alın
                client.DefaultRequestHeaders.Clear();
                // Clearing first drops any headers earlier calls left on the shared client, so
                // this and later requests through it carry only this bearer token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // PHP API'ye POST isteği gönderin
                var response = await client.PostAsync(apiUrl, null);

                // A non-success status throws HttpRequestException here, which the first catch
                // below handles.
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();

                // JSON verisini deserialize edin
                var magazaData = JsonConvert.DeserializeObject<dynamic>(responseBody);

                // Any success value other than true, such as false, takes the else branch and
                // shows a warning; the list is left unchanged.
                if (magazaData.success == true)
                {
                    comboBox2.Items.Clear();

                    // Eğer mağaza verisi 'magazalar' anahtarı altında gelmişse:

                    foreach (var magaza in magazaData.magazalar)
                    {
                        // The store name is the Key and the id is the Value, so code reading the
                        // selection gets the id from Value.
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()
                        ));
                    }


                    if (comboBox2.Items.Count > 0)
                    {
                        // With no selection, the user must pick a store explicitly; an empty
                        // magazalar array leaves the list cleared.
                        comboBox2.SelectedIndex = -1;
                    }
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                // This catch must come before the general one, because HttpRequestException is
                // also an Exception.
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpRequestException.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // This also catches JSON parse errors, and errors from an entry without magaza_adi
                // or magaza_id, after the items were already cleared.
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private async Task LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2()
        {
            try
            {
                // Hepsiburada mağaza detaylarını almak için yeni bir yardımcı sınıf kullanıyoruz
                var hepsiburadaMagazaManager = new HepsiburadaMagazaManager(client);
                // The manager returns unparsed JSON, so parsing happens here; anything it throws
                // reaches one of the two catches below.
                var hepsiburadaData = JsonConvert.DeserializeObject<dynamic>(await hepsiburadaMagazaManager.FetchRawHepsiburadaMagazaDetailsAsync());
                // JSON verisini deserialize edin
                if (hepsiburadaData.success == true)
                {
                    // mağaza verisi 'magazalar' anahtarı altında gelmişse:
                    comboBox2.Items.Clear();

                    foreach (var magaza in hepsiburadaData.magazalar)
                    {
                        // Items are stored in the same shape as the Trendyol loader, so selection
                        // handling works for both sources.
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()
                        ));
                    }


                    if (comboBox2.Items.Count > 0)
                    {
                        comboBox2.SelectedIndex = -1;
                    }
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpRequestException.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
