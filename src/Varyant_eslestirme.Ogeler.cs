using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Varyant_eslestirme's state and the items its grid's combo cells hold (DisplayMember /
    // ValueMember name these properties).
    public partial class Varyant_eslestirme
    {
        private static readonly HttpClient client = new HttpClient();
        private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");
        private static readonly Regex TrendruumObjectIdDeseni = new Regex("^[0-9a-fA-F]{24}$", RegexOptions.Compiled);
        private readonly string eslestirme_kayitlariConnStr = "Data Source=eslestirme_kayitlari.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        // Bumped on every platform change; a load that sees another value after an await is stale.
        private int _platformSurumu;
        // The platform whose stores comboBox2 lists, and the one the grid was built for.
        private string _magazaListesiPlatformu;
        private string _izgaraPlatformu;
        private bool isCombo3Loading, isCombo4Loading, isCombo5Loading, isCombo6Loading;

        private sealed class AttributeItem { public string Id { get; set; } public string Name { get; set; } }
        private sealed class AttributeValueItem { public int Id { get; set; } public string Name { get; set; } }
        private sealed class HepsiburadaEnumItem { public string id { get; set; } public string value { get; set; } }
        private sealed class PazaramaAttrValueItem { public string id { get; set; } public string value { get; set; } }
        private sealed class N11VariantValueItem { public string id { get; set; } public string value { get; set; } }
        private sealed class AmazonVariantValueItem { public string id { get; set; } public string name { get; set; } }
        private sealed class TrendruumVariantValueItem { public string id { get; set; } public string name { get; set; } }
        private sealed class IdefixVariantValueItem { public string id { get; set; } public string name { get; set; } }
        private sealed class CiceksepetiVariantValueItem { public string id { get; set; } public string name { get; set; } }

        // n11 /cdn/category/{id}/attribute reply.
        private sealed class N11CategoryAttributeResponse { public List<N11CategoryAttributeItem> CategoryAttributes { get; set; } }
        private sealed class N11CategoryAttributeItem
        {
            public long AttributeId { get; set; }
            public string AttributeName { get; set; }
            public bool IsVariant { get; set; }
            public bool IsSlicer { get; set; }
            public List<N11VariantValueItem> AttributeValues { get; set; }
        }

        /// <summary>
        /// Shows a combo cell's item text (DisplayMember) for its stored id (ValueMember), as .NET's
        /// combo cell does by itself; Mono's shows and formats the id, so saves that read
        /// FormattedValue would store the id as the value's name.
        /// </summary>
        private void dataGridView1_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.Value == null || !(dataGridView1.Columns[e.ColumnIndex] is DataGridViewComboBoxColumn kolon)
                || !(kolon.DataSource is System.Collections.IEnumerable ogeler)) return;
            foreach (object oge in ogeler)
            {
                var tip = oge.GetType();
                if (Equals(tip.GetProperty(kolon.ValueMember)?.GetValue(oge, null), e.Value))
                {
                    e.Value = tip.GetProperty(kolon.DisplayMember)?.GetValue(oge, null);
                    e.FormattingApplied = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Fills comboBox2 with the Amazon stores (those the subscription check returns) whose durum is
        /// "bagli" and remembers their ids; a reply after a platform change is dropped.
        /// </summary>
        private async Task LoadAmazonMagazaAdlariIntoComboBox2()
        {
            int surum = _platformSurumu;
            try
            {
                string yanit = await new AmazonMagazaManager(client).FetchNonExpiredAmazonMagazaDetailsAsync();
                if (surum != _platformSurumu || IsDisposed) return;
                dynamic sonuc = JsonConvert.DeserializeObject(yanit);
                if (sonuc.success != true)
                {
                    MessageBox.Show("Amazon mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                comboBox2.Items.Clear();
                _amazonVaryantMagazalari.Clear();
                foreach (var m in sonuc.magazalar)
                {
                    if (!string.Equals((string)m.durum?.ToString(), "bagli", System.StringComparison.OrdinalIgnoreCase)) continue;
                    string id = m.magaza_id.ToString(), ad = m.magaza_adi.ToString();
                    comboBox2.Items.Add(new KeyValuePair<string, string>(ad, id));
                    _amazonVaryantMagazalari[id] = ad;
                }
                comboBox2.SelectedIndex = -1;
            }
            catch (System.Exception ex)
            {
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("Amazon mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
