/*
 * Asks a remote endpoint for the marketplace stores linked to the bearer token and fills comboBox2
 * with name/id pairs. It also stores each store's app key and secret in _n11MagazaKeyleri, keyed
 * by store id, so the credentials can be looked up once a store is chosen. The form's Dispose
 * override releases the designer's components container before the base cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

using ExcelPackage = OfficeOpenXml.ExcelPackage;
using Newtonsoft.Json;
using System.Runtime.ExceptionServices;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /* N11 dropdown dolduruluyor*/
        private async Task LoadN11MagazaAdlariIntoComboBox2()
        {
            string veriUrl = $"https://www.privafen.com/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php";
            try
            {
                // Clearing the headers on the shared client removes whatever other callers set on
                // it, and the bearer token then stays attached for later requests made with this
                // client.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                // The body is null, so the request carries no content and relies only on the
                // token.
                HttpResponseMessage response = await client.PostAsync(veriUrl, null);
                // A non-success status throws HttpRequestException, which the first catch reports
                // as a connection error.
                response.EnsureSuccessStatusCode(); // HTTP başarı kodunu doğrular
                string responseBody = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(responseBody);
                // DataSource is cleared before Items.Clear because WinForms throws if Items is
                // changed while the control is data-bound.
                comboBox2.DataSource = null;
                comboBox2.Items.Clear();
                comboBox2.SelectedIndex = -1; // Seçimi sıfırla

                // This runs before the success check, so a failed response also leaves the
                // dictionary empty rather than stale.
                _n11MagazaKeyleri.Clear(); // Eski kayıtları temizle

                if (result.success == true)
                {
                    // result["magazalar"] bir liste (JSON array) olarak geliyor
                    foreach (var magaza in result.magazalar)
                    {
                        // Görünen metin (Text)
                        string text = magaza.magaza_adi?.ToString() ?? string.Empty;

                        // Store key (value)
                        string value = magaza.magaza_id?.ToString() ?? string.Empty;
                        string key = magaza.app_key?.ToString() ?? string.Empty;
                        string token = magaza.app_secret?.ToString() ?? string.Empty;
                        // ComboBox'a ekle
                        comboBox2.Items.Add(new KeyValuePair<string, string>(text, value));

                        // Tarafımızda da Dictionary'e ekle ki, seçimde Key/Token bilgisi alabilelim
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // The indexer overwrites, so a repeated store id keeps only its last
                            // credentials while the combo box shows both entries.
                            _n11MagazaKeyleri[value] = (key, token);
                        }
                    }

                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("N11 mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                // HTTP isteği başarısızsa hata gösterin
                MessageBox.Show($"Sunucuyla bağlantıda hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Also catches runtime binding errors from the dynamic result, for example when
                // success or magazalar is missing.
                MessageBox.Show($"N11 mağaza yüklenirken bir hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is null when the designer added no components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
