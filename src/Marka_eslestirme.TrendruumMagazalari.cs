/*
 * Fills the second combo box with the stores returned by the Trendruum store-details request, with
 * each entry pairing a store name with its id. It also stores each store's trimmed API key and
 * secret in a shared dictionary keyed by that id. The platform selection is checked again after
 * the await and in both error handlers, so a late result or failure for Trendruum is dropped once
 * the user has picked another platform.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        // ============================================================
        // PLATFORM: Trendruum
        // ============================================================

        /// <summary>
        /// Trendruum mağaza detaylarını çeker ve ComboBox2'nin Items koleksiyonunu
        /// KeyValuePair&lt;magaza_adi, magaza_id&gt; şeklinde doldurur.
        /// </summary>
        private async Task LoadTrendruumMagazaAdlariIntoComboBox2()
        {
            try
            {
                var manager = new TrendruumMagazaManager(client);
                string response = await manager.FetchRawTrendruumMagazaDetailsAsync();

                // Yanıt gelene kadar kullanıcı farklı bir platform seçmiş olabilir.
                if (!SeciliPlatformMu("Trendruum")) return;

                dynamic json = JsonConvert.DeserializeObject(response);
                // A null result, or a success flag other than true, goes to the warning and leaves
                // the current list and key map untouched.
                if (json != null && json.success == true)
                {
                    // The combo box and the key map are cleared together so their entries stay in
                    // step.
                    comboBox2.Items.Clear();
                    _trendruumAnahtarlari.Clear();

                    foreach (var magaza in json.magazalar)
                    {
                        string magazaId = magaza.magaza_id?.ToString() ?? string.Empty;
                        string magazaAdi = magaza.magaza_adi?.ToString() ?? string.Empty;
                        string apiKey = magaza.api_key?.ToString() ?? string.Empty;
                        string apiSecret = magaza.api_secret_key?.ToString() ?? string.Empty;
                        // The id is trimmed before the empty check, so an id made only of spaces
                        // is skipped. A missing name still adds an entry with an empty label.
                        magazaId = magazaId.Trim();
                        if (magazaId.Length == 0) continue;

                        comboBox2.Items.Add(new KeyValuePair<string, string>(magazaAdi, magazaId));
                        // If an id repeats, its keys overwrite the earlier ones while the combo
                        // box gets a second entry.
                        _trendruumAnahtarlari[magazaId] = new KeyValuePair<string, string>(apiKey.Trim(), apiSecret.Trim());
                    }

                    // Records which platform the list belongs to; this is set only after a
                    // successful fill.
                    _magazaListesiPlatformu = "Trendruum";
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Trendruum mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                if (!SeciliPlatformMu("Trendruum")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (!SeciliPlatformMu("Trendruum")) return;
                MessageBox.Show("Trendruum mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
