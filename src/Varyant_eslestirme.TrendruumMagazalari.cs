/*
 * Loads Trendruum store records asynchronously and fills comboBox2 with name/id pairs, keeping
 * each store's api and secret values in _trendruumVaryantAnahtarlari keyed by id. A snapshot of
 * _platformSurumu is taken before the await. If the platform selection changed or the form closed
 * in the meantime, a late response is dropped. Both the success and failure paths touch the UI
 * only while that snapshot still matches.
 */
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : System.Windows.Forms.Form
    {
        #region Trendruum Methodları
        private async Task LoadTrendruumMagazaAdlariIntoComboBox2()
        {
            // Captured before awaiting, then compared after the fetch and again in the catch
            // block.
            int surum = _platformSurumu;

            try
            {
                var tcm = new TrendruumMagazaManager(client);
                string sonuc = await tcm.FetchRawTrendruumMagazaDetailsAsync();
                // A load for another platform may have started while this one waited, and writing
                // these results would overwrite its newer list, so return without touching the
                // controls.
                if (surum != _platformSurumu || IsDisposed) return;

                // Cleared before parsing, so when the success flag is not true both the list and
                // the key map stay empty.
                comboBox2.Items.Clear();
                _trendruumVaryantAnahtarlari.Clear();

                var doc = JsonConvert.DeserializeObject<dynamic>(sonuc);
                if (doc.success == true)
                {
                    foreach (var m in doc.magazalar)
                    {
                        string id = (m.magaza_id ?? string.Empty).ToString().Trim();
                        string name = (m.magaza_adi ?? string.Empty).ToString();
                        string api = (m.api_key ?? string.Empty).ToString().Trim();
                        string secret = (m.api_secret_key ?? string.Empty).ToString().Trim();

                        // Stores without an id are skipped, because the id serves as both the
                        // dictionary key and the combo item value.
                        if (string.IsNullOrWhiteSpace(id))
                            continue;

                        comboBox2.Items.Add(new KeyValuePair<string, string>(name, id));
                        // Indexer assignment: a repeated id replaces the earlier keys, while the
                        // combo box keeps both entries.
                        _trendruumVaryantAnahtarlari[id] = new KeyValuePair<string, string>(api, secret);
                    }

                    // Leaves no store preselected after loading.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show(
                        "Trendruum mağaza bilgileri alınamadı.",
                        "Hata",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation
                    );
                }
            }
            catch (Exception ex)
            {
                if (surum != _platformSurumu || IsDisposed) return;

                // Clearing here avoids leaving a partial list when parsing fails partway through
                // the loop.
                comboBox2.Items.Clear();
                _trendruumVaryantAnahtarlari.Clear();

                MessageBox.Show(
                    $"Trendruum mağaza yüklenirken bir hata oluştu: {ex.Message}",
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
        #endregion
    }
}
