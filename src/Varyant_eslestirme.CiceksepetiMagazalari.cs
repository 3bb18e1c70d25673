/*
 * Fetches ÇiçekSepeti store details as JSON through a manager built on the form's shared client
 * and fills comboBox2 with store name and ID pairs. It also records each store's API key in
 * _ciceksepetiVaryantAnahtarlari, keyed by the same ID. If the success flag is not true, or an
 * exception is thrown, it shows a message box instead.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        private async Task LoadCiceksepetiMagazaAdlariIntoComboBox2()
        {
            try
            {
                CiceksepetiMagazaManager magazaManager = new CiceksepetiMagazaManager(client);
                string ciceksepetiMagazaJson = await magazaManager.FetchRawCiceksepetiMagazaDetailsAsync();
                dynamic ciceksepetiMagazaResponse = JsonConvert.DeserializeObject(ciceksepetiMagazaJson);

                if (ciceksepetiMagazaResponse.success == true)
                {
                    // Both collections are cleared first so that reloading does not add duplicate
                    // entries.
                    comboBox2.Items.Clear();
                    _ciceksepetiVaryantAnahtarlari.Clear();

                    // Keys are store IDs, so if an ID repeats, the last store's API key replaces
                    // the earlier one.
                    foreach (var magaza in ciceksepetiMagazaResponse.magazalar)
                    {
                        // ComboBox'a eklenecek değer
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()
                        ));

                        // Dictionary'ye mağaza ID'si ait API key'i ekle
                        _ciceksepetiVaryantAnahtarlari[magaza.magaza_id.ToString()] = magaza.api_key.ToString();
                    }

                    // Leaves no store selected after loading.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("ÇiçekSepeti mağaza bilgileri alınamadı.",
                                    "Hata",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Catches request failures and JSON errors, and also missing fields, since member
                // access on the dynamic response fails at runtime.
                MessageBox.Show($"ÇiçekSepeti mağaza yüklenirken bir hata oluştu: {ex.Message}",
                                "Hata",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }
    }
}
