/*
 * Loads Trendruum store names into comboBox5 and searches Trendruum brands by keyword into
 * listBox2, keeping brandData as a name-to-id map for the listed brands. Each method awaits a
 * network call and then checks that the user has not switched platform (and, for the search, has
 * not changed the keyword) before it touches the controls, so late results are dropped. The
 * platform fields record which platform filled each list. Dispose releases the designer's
 * components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Net.Http;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        private async Task LoadTrendruumMagazaAdlariIntoComboBox5()
        {
            try
            {
                var trMgr = new TrendruumMagazaManager(client);
                var apiResponse = await trMgr.FetchRawTrendruumMagazaDetailsAsync();

                // The user may have picked another copy platform while the request was running, so
                // the result is dropped rather than overwriting that platform's list.
                if (!KopyaPlatformuMu("Trendruum")) return;

                dynamic response = JsonConvert.DeserializeObject(apiResponse);

                if (response != null && response.success == true)
                {
                    comboBox5.Items.Clear();

                    foreach (dynamic magaza in response.magazalar)
                    {
                        // Missing fields become empty strings; an entry with a blank id is
                        // skipped, but one with a blank name is still added.
                        string magazaId = magaza.magaza_id?.ToString() ?? string.Empty;
                        string magazaAdi = magaza.magaza_adi?.ToString() ?? string.Empty;
                        magazaId = magazaId.Trim();
                        if (magazaId.Length == 0)
                            continue;

                        // The display name goes in Key and the store id in Value, so the id can be
                        // read from the selected item.
                        comboBox5.Items.Add(new KeyValuePair<string, string>(magazaAdi, magazaId));
                    }

                    // Set only after a successful fill, so a failed load leaves the previous owner
                    // of the list recorded.
                    _kopyaMagazaListesiPlatformu = "Trendruum";
                    comboBox5.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Trendruum mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Errors from an abandoned load are also hidden once the platform has changed.
                if (!KopyaPlatformuMu("Trendruum")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (!KopyaPlatformuMu("Trendruum")) return;
                MessageBox.Show("Trendruum mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task TrendruumMarkaAraVeListeleAsync(string keyword)
        {
            try
            {
                string secMagaza = null;
                if (comboBox2.SelectedItem is KeyValuePair<string, string> markaSel)
                    secMagaza = markaSel.Value;

                if (secMagaza != null)
                {
                    // A selected store that has no Trendruum key, or a store list filled for
                    // another platform, ends the search; clearing _markaListesiPlatformu marks
                    // that no platform's brands are listed.
                    if (!_trendruumAnahtarlari.ContainsKey(secMagaza) ||
                        !string.Equals(_magazaListesiPlatformu, "Trendruum", StringComparison.Ordinal))
                    {
                        listBox2.BeginUpdate();
                        listBox2.Items.Clear();
                        brandData.Clear();
                        _markaListesiPlatformu = null;
                        listBox2.Items.Add("Seçili mağaza Trendruum mağazası değil; platformu yeniden seçip Trendruum mağazası seçin.");
                        listBox2.EndUpdate();
                        return;
                    }
                }

                KeyValuePair<string, string> key;
                // With no store selected, the first stored key is used; for example, with two
                // stores added and nothing selected, the first entry the dictionary enumerates
                // supplies the credentials.
                if (secMagaza != null && _trendruumAnahtarlari.ContainsKey(secMagaza))
                    key = _trendruumAnahtarlari[secMagaza];
                else if (_trendruumAnahtarlari.Count > 0)
                    key = _trendruumAnahtarlari.First().Value;
                else
                {
                    listBox2.BeginUpdate();
                    listBox2.Items.Clear();
                    listBox2.Items.Add("Önce Trendruum mağazası ekleyin (anahtar bulunamadı).");
                    listBox2.EndUpdate();
                    return;
                }

                // Both parts of the key pair are needed to build the client.
                if (string.IsNullOrWhiteSpace(key.Key) || string.IsNullOrWhiteSpace(key.Value))
                {
                    listBox2.BeginUpdate();
                    listBox2.Items.Clear();
                    listBox2.Items.Add("Trendruum mağazasının API bilgileri eksik.");
                    listBox2.EndUpdate();
                    return;
                }

                var trClient = new Opencart_Pazaryeri_Entegrasyonu.Services.TrendruumApiClient(key.Key, key.Value);
                var brands = await trClient.MarkaAraAsync(keyword, System.Threading.CancellationToken.None);

                // Drops stale results: if "ab" was searched and the box now holds "abc", this
                // response is ignored and the newer search fills the list.
                if (!string.Equals(textBox4.Text.Trim(), keyword, StringComparison.Ordinal))
                    return;

                if (!SeciliPlatformMu("Trendruum"))
                    return;

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                brandData.Clear();
                _markaListesiPlatformu = "Trendruum";

                foreach (var brand in brands)
                {
                    string name = brand["name"]?.ToString();
                    string id = brand["id"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(id))
                    {
                        name = name.Trim();
                        id = id.Trim();
                        // After trimming, a repeated name keeps its first id, so listBox2 items
                        // and brandData keys stay one-to-one.
                        if (!brandData.ContainsKey(name))
                        {
                            listBox2.Items.Add(name);
                            brandData[name] = id;
                        }
                    }
                }

                listBox2.EndUpdate();
            }
            catch (Exception ex)
            {
                // The error is shown only while Trendruum is still the selected platform, and its
                // message passes through Maskele first.
                if (!SeciliPlatformMu("Trendruum"))
                    return;

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                listBox2.Items.Add("API Hatası: " + Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message));
                listBox2.EndUpdate();
            }
        }

        /// <summary>
        /// Disposes the designer container only when called from Dispose, not from a finalizer,
        /// then lets the base form release its handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
