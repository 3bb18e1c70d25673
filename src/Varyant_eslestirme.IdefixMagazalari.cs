/*
 * Fetches the Idefix store list as raw JSON. Only when it reports success does it refill comboBox2
 * with each store's name and id, and cache each store's key pair under its id in
 * _idefixVaryantAnahtarlari. Failures are shown in message boxes rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        private async Task LoadIdefixMagazaAdlariIntoComboBox2()
        {
            try
            {
                IdefixMagazaManager idefixMagazaManager =
                    new IdefixMagazaManager(client);
                dynamic obj =
                    JsonConvert.DeserializeObject(await idefixMagazaManager.FetchRawIdefixMagazaDetailsAsync());
                if (obj.success == true)
                {
                    comboBox2.Items.Clear();
                    // Cleared together with the combo items so stores missing from the new
                    // response don't keep stale keys.
                    _idefixVaryantAnahtarlari.Clear();
                    foreach (dynamic magaza in (IEnumerable)obj.magazalar)
                    {
                        // Key holds the display name and Value holds the store id.
                        comboBox2.Items.Add((object)new KeyValuePair<string, string>(magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()));
                        // Indexer assignment means a repeated store id overwrites the earlier keys
                        // instead of throwing.
                        _idefixVaryantAnahtarlari[magaza.magaza_id.ToString()] =
                            new KeyValuePair<string, string>(magaza.api_key.ToString(),
                                magaza.api_secret_key.ToString());
                    }

                    // Nothing is preselected, so the user must pick a store.
                    comboBox2.SelectedIndex = -1;
                }
                else
                    MessageBox.Show("İdefix mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
            }
            catch (Exception ex)
            {
                // A failure partway through the loop leaves comboBox2 and the key cache partly
                // filled.
                MessageBox.Show("İdefix mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
