/*
 * Fills comboBox2 with N11 store entries from a remote endpoint and stores each store's app key
 * and secret in _n11MagazaKeyleri, keyed by store id. A version number captured at the start is
 * compared after each await. If _platformSurumu changed or the form was disposed meanwhile, the
 * response is dropped without touching the UI.
 */
using FuzzySharp;
using Google.Apis.Drive.v3;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ListView;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        private async Task LoadN11MagazaAdlariIntoComboBox2()
        {
            var url = "https://api.magaza-ornek.example/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php";
            // If _platformSurumu no longer equals this snapshot later, the result is stale and
            // ignored.
            var surum = _platformSurumu;
            try
            {
                // Clearing first keeps earlier headers from being sent alongside the bearer token.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                HttpResponseMessage response = await client.PostAsync(url, null);
                if (surum != _platformSurumu || IsDisposed) return;
                response.EnsureSuccessStatusCode();
                string responseContent = await response.Content.ReadAsStringAsync();
                if (surum != _platformSurumu || IsDisposed) return;
                var result = JsonConvert.DeserializeObject<dynamic>(responseContent);

                // Items cannot be modified while a DataSource is bound, so the binding is removed
                // first.
                comboBox2.DataSource = null;
                comboBox2.Items.Clear();
                _n11MagazaKeyleri.Clear();

                if (result != null && result.success == true && result.magazalar != null)
                {
                    foreach (var magaza in result.magazalar)
                    {
                        string magazaAdi = magaza.magaza_adi?.ToString() ?? "";
                        string magazaId = magaza.magaza_id?.ToString() ?? "";
                        string appKey = magaza.app_key?.ToString() ?? "";
                        string appSecret = magaza.app_secret?.ToString() ?? "";
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magazaAdi, magazaId));
                        // Entries with a blank id still appear in the list but get no key pair.
                        if (!string.IsNullOrWhiteSpace(magazaId))
                        {
                            _n11MagazaKeyleri[magazaId] = (appKey, appSecret);
                        }
                    }
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("N11 mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Errors from a stale or disposed load are swallowed rather than shown.
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("N11 mağaza bilgileri yüklenirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
