/*
 * Loads a store list for Pazarama or İdefix from a backend endpoint and shows the stores in
 * comboBox5, and searches İdefix brands by keyword into listBox2. Both loaders send a bearer token
 * from GlobalSettings on the form's shared client. They fill comboBox5 with store name/id pairs
 * and then record the list's platform in _kopyaMagazaListesiPlatformu. The brand search takes the
 * İdefix keys for the store chosen in comboBox2 and fills listBox2 and the brandData title-to-id
 * map. After every await, each method calls KopyaPlatformuMu or SeciliPlatformMu and returns
 * without touching the UI when it is false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        private async Task LoadPazaramaMagazaAdlariIntoComboBox5()
        {
            string fetchPazaramaMagazaUrl = "https://api.store.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";

            try
            {
                // Clearing and resetting the shared client's default headers affects every later
                // request made through the same client, not just this one.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                // The request has no body, so the bearer token is the only input the endpoint
                // receives.
                HttpResponseMessage response = await client.PostAsync(fetchPazaramaMagazaUrl, null);
                // A non-success status throws HttpRequestException here, which the first catch
                // handles.
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                // This guard runs after the awaits and before any control is changed, so a
                // response that fails KopyaPlatformuMu("Pazarama") is dropped silently.
                if (!KopyaPlatformuMu("Pazarama")) return;

                // Yanıtı ComboBox'a işleyelim
                dynamic jsonData = JsonConvert.DeserializeObject(responseBody);
                if (jsonData.success == true) // Eğer API'den gelen yanıt başarılıysa
                {
                    comboBox5.Items.Clear(); // Mevcut öğeleri temizle

                    // Gelen her mağaza için ComboBox'a öğeleri ekle
                    foreach (var magaza in jsonData.magazalar)
                    {
                        // The store name is the pair's Key and the store id its Value, so callers
                        // read the id back through Value.
                        comboBox5.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }

                    // Set only after the list has been rebuilt, so the recorded platform always
                    // matches the items now in comboBox5.
                    _kopyaMagazaListesiPlatformu = "Pazarama";
                    comboBox5.SelectedIndex = -1;  // Hiçbir öğe seçilmesin
                }
                else
                {
                    MessageBox.Show("Pazarama mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);  // API'den başarılı yanıt gelmediyse hata mesajı göster
                }
            }
            catch (HttpRequestException ex)
            {
                // The same guard in the error paths means a failed request that fails
                // KopyaPlatformuMu raises no message box.
                if (!KopyaPlatformuMu("Pazarama")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);  // HttpRequestException hatası
            }
            catch (Exception ex)
            {
                if (!KopyaPlatformuMu("Pazarama")) return;
                MessageBox.Show("Pazarama mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);  // Genel hata
            }
        }

        /// <summary>
        /// Works like the Pazarama loader, with the İdefix endpoint and the platform string
        /// "İdefix" written with a dotted capital İ.
        /// </summary>
        private async Task LoadIdefixMagazaAdlariIntoComboBox5()
        {
            string fetchIdefixMagazaUrl = "https://api.store.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                HttpResponseMessage response = await client.PostAsync(fetchIdefixMagazaUrl, null);
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                if (!KopyaPlatformuMu("İdefix")) return;

                dynamic jsonData = JsonConvert.DeserializeObject(responseBody);
                if (jsonData.success == true)
                {
                    comboBox5.Items.Clear();

                    foreach (var magaza in jsonData.magazalar)
                    {
                        comboBox5.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()));
                    }

                    _kopyaMagazaListesiPlatformu = "İdefix";
                    comboBox5.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("İdefix mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                if (!KopyaPlatformuMu("İdefix")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (!KopyaPlatformuMu("İdefix")) return;
                MessageBox.Show("İdefix mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Resolves İdefix credentials from the store selected in comboBox2, or from the first
        /// stored İdefix store when none is selected. It calls the İdefix brand search and rebuilds
        /// listBox2 and brandData from the result.
        /// </summary>
        private async Task IdefixMarkaAraVeListeleAsync(string keyword)
        {
            try
            {
                string magazaId = null;
                if (comboBox2.SelectedItem is KeyValuePair<string, string> magaza)
                    magazaId = magaza.Value;

                // Runs only when a store is selected. It rejects the store if it has no İdefix
                // keys or if _magazaListesiPlatformu is not exactly "İdefix" under an ordinal
                // compare. It clears brandData and _markaListesiPlatformu, so an earlier brand
                // list cannot be used with this store.
                if (magazaId != null &&
                    (!_idefixAnahtarlari.ContainsKey(magazaId) ||
                     !string.Equals(_magazaListesiPlatformu, "İdefix", StringComparison.Ordinal)))
                {
                    listBox2.BeginUpdate();
                    listBox2.Items.Clear();
                    brandData.Clear();
                    _markaListesiPlatformu = null;
                    listBox2.Items.Add("Seçili mağaza İdefix mağazası değil; platformu yeniden seçip İdefix mağazası seçin.");
                    listBox2.EndUpdate();
                    return;
                }

                KeyValuePair<string, string> anahtar;
                // At this point a non-null magazaId always has keys, because the check above has
                // already returned for every other case.
                if (magazaId != null && _idefixAnahtarlari.ContainsKey(magazaId))
                {
                    anahtar = _idefixAnahtarlari[magazaId];
                }
                else if (_idefixAnahtarlari.Count > 0)
                {
                    // Herhangi bir İdefix mağazasına fallback
                    using (var enumerator = _idefixAnahtarlari.GetEnumerator())
                    {
                        // The MoveNext result is not checked because Count > 0 guarantees an
                        // entry. The fallback store is whichever entry the enumerator yields
                        // first.
                        enumerator.MoveNext();
                        magazaId = enumerator.Current.Key;
                        anahtar = enumerator.Current.Value;
                    }
                }
                else
                {
                    listBox2.BeginUpdate();
                    listBox2.Items.Clear();
                    listBox2.Items.Add("Önce İdefix mağazası ekleyin (anahtar bulunamadı).");
                    listBox2.EndUpdate();
                    return;
                }

                // Passes the stored pair's Key and Value together with the resolved store id.
                var api = new IdefixApiClient(anahtar.Key, anahtar.Value, magazaId);
                // CancellationToken.None means the search cannot be cancelled, so the
                // SeciliPlatformMu check after it is what discards a result that is no longer
                // wanted.
                JArray result = await api.MarkaAraAsync(keyword, CancellationToken.None);
                if (!SeciliPlatformMu("İdefix")) return;

                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                brandData.Clear();
                _markaListesiPlatformu = "İdefix";
                // Entries without a title or id are skipped. Two brands titled "Acme" with ids 5
                // and 9 give two list rows, and both rows map to 9 in brandData because the later
                // entry overwrites the earlier one.
                foreach (var marka in result)
                {
                    string title = marka["title"]?.ToString();
                    string id = marka["id"]?.ToString();
                    if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(id))
                    {
                        listBox2.Items.Add(title);
                        brandData[title] = id;
                    }
                }
                listBox2.EndUpdate();
            }
            catch (Exception ex)
            {
                // The error path replaces only the listBox2 text and leaves brandData and
                // _markaListesiPlatformu as they were.
                if (!SeciliPlatformMu("İdefix")) return;
                listBox2.BeginUpdate();
                listBox2.Items.Clear();
                listBox2.Items.Add("API Hatası: " + ex.Message);
                listBox2.EndUpdate();
            }
        }
    }
}
