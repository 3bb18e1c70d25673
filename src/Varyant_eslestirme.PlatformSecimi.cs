/*
 * Saves and loads variant mappings between the store's product variants and marketplace variant
 * attributes for several platforms, using a grid, a set of combo boxes and a local SQLite
 * database. Picking a platform clears all state tied to the previous platform, then loads that
 * platform's store list asynchronously. A version counter shared by the handler and the loaders
 * lets a late result from an earlier selection be dropped instead of overwriting the current one.
 * For Trendruum, the save method reads the chosen attribute columns from the grid and replaces the
 * stored rows for one platform, store, supplier and category in a single transaction.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI.Chat;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Writes one row per grid row with a non-blank barcode, after deleting any earlier rows
        /// with the same platform, store, supplier and category path. Re-saving therefore replaces
        /// the previous set rather than adding to it. Nothing is written if the pre-check rejects
        /// the chosen attribute names.
        /// </summary>
        private async System.Threading.Tasks.Task KaydetTrendruumVaryantEslesmeleri(
        string platform,
        string magaza,
        string tedarikci,
        string kategoriYolu)
        {
            // The two attribute names come from comboBox5 and comboBox6 and are matched against
            // grid column headers below, so their text must equal a header, ignoring case.
            string pVar1Name = comboBox5.Text?.Trim();
            string pVar2Name = comboBox6.Text?.Trim();

            if (!TrendruumTablosuKaydaUygunMu(platform, pVar1Name, pVar2Name))
            {
                return;
            }

            // platform_varyant_1_id / platform_varyant_2_id (Trendruum'da NAME==ID)
            string pVar1Id = null;
            string pVar2Id = null;

            // Only columns whose Name starts with "trr_" are considered, and the attribute id is
            // read from the column's Tag. If several such columns have a matching header, the last
            // one wins. With a null name the header is compared with an empty string.
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                if (!col.Name.StartsWith("trr_", StringComparison.Ordinal)) continue;

                if (col.HeaderText.Equals(pVar1Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    pVar1Id = col.Tag?.ToString();
                }

                if (col.HeaderText.Equals(pVar2Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    pVar2Id = col.Tag?.ToString();
                }
            }

            // Same database file and options as the connectionString field, and WAL mode lets
            // readers work during the write. The busy timeout is 15000 milliseconds, so a locked
            // database makes the write wait up to 15 seconds before failing.
            string cs = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(cs))
            {
                await conn.OpenAsync();

                // The delete and all inserts share this transaction, so they land together or not
                // at all. If any command throws before Commit, disposing the transaction rolls it
                // back and the old rows stay in place.
                using (var tran = conn.BeginTransaction())
                {
                    // 1) aynı platform + mağaza + tedarikçi + kategori için eski kayıtları temizle
                    using (var delCmd = new SQLiteCommand(@"
DELETE FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @katYolu", conn, tran))
                    {
                        delCmd.Parameters.AddWithValue("@platform", platform);
                        delCmd.Parameters.AddWithValue("@magaza", magaza);
                        delCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        delCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        delCmd.ExecuteNonQuery();
                    }

                    // 2) grid satırlarını INSERT et
                    using (var insCmd = new SQLiteCommand(@"
INSERT INTO varyant_eslestirme
(
    platform,
    magaza,
    tedarikci,
    kategori_yolu,
    platform_kategori_id,
    platform_kategori_adi,
    varyant_barkod,
    sizin_varyant_1,
    sizin_varyant_2,
    eslestirilen_varyant_1,
    eslestirilen_varyant_1_id,
    eslestirilen_varyant_2,
    eslestirilen_varyant_2_id,
    platform_varyant_1_name,
    platform_varyant_1_name_id,
    platform_varyant_2_name,
    platform_varyant_2_name_id
)
VALUES
(
    @platform,
    @magaza,
    @tedarikci,
    @katYolu,
    @platKatId,
    @platKatAdi,
    @varyantBarkod,
    @sizinVar1,
    @sizinVar2,
    @esVar1,
    @esVar1Id,
    @esVar2,
    @esVar2Id,
    @pVar1Name,
    @pVar1Id,
    @pVar2Name,
    @pVar2Id
)", conn, tran))
                    {
                        // Row values are trimmed and missing cells become empty strings, so the
                        // insert never receives null for these columns.
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            // Skips the grid's placeholder row used for adding new entries, which
                            // holds no data.
                            if (row.IsNewRow) continue;

                            string platformKategoriId = row.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string platformKategoriAdi = row.Cells["CategoryName"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string varyantBarkod = row.Cells["varyant_barkod"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string sizinVar1 = row.Cells["varyant_degeri_1"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string sizinVar2 = row.Cells["varyant_degeri_2"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            // ızgarada "Varyant Değeri 1 / 2" içindeki seçim
                            string esVar1 = string.Empty;
                            string esVar1Id = string.Empty;
                            string esVar2 = string.Empty;
                            string esVar2Id = string.Empty;

                            // comboBox5 / comboBox6 üzerinden varyant adından kolon bul
                            if (!string.IsNullOrWhiteSpace(pVar1Name))
                            {
                                // The column is looked up again for every row by attribute name,
                                // separately from the Tag-based id lookup done before the loop.
                                var col1 = TrendruumKolonuBul(pVar1Name);
                                if (col1 != null)
                                {
                                    var cellValue = row.Cells[col1.Index].Value;
                                    // For a combo-box column, the cell value is the selected
                                    // item's id. The display name is found by searching the cell's
                                    // own items for a TrendruumVariantValueItem whose id matches
                                    // exactly. If nothing matches, the id is still saved but the
                                    // name stays empty.
                                    if (col1 is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = cellValue?.ToString();
                                        esVar1Id = selectedId ?? string.Empty;
                                        var selectedCell = row.Cells[col1.Index] as DataGridViewComboBoxCell;
                                        if (selectedCell != null)
                                        {
                                            var selectedItem = selectedCell.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x => x is TrendruumVariantValueItem item &&
                                                    string.Equals(item.id, selectedId, StringComparison.Ordinal)) as TrendruumVariantValueItem;
                                            if (selectedItem != null)
                                            {
                                                esVar1 = selectedItem.name ?? string.Empty;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A non-combo column is stored as typed text, and its id
                                        // stays empty.
                                        esVar1 = cellValue?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(pVar2Name))
                            {
                                var col2 = TrendruumKolonuBul(pVar2Name);
                                if (col2 != null)
                                {
                                    var cellValue = row.Cells[col2.Index].Value;
                                    if (col2 is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = cellValue?.ToString();
                                        esVar2Id = selectedId ?? string.Empty;
                                        var selectedCell = row.Cells[col2.Index] as DataGridViewComboBoxCell;
                                        if (selectedCell != null)
                                        {
                                            var selectedItem = selectedCell.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x => x is TrendruumVariantValueItem item &&
                                                    string.Equals(item.id, selectedId, StringComparison.Ordinal)) as TrendruumVariantValueItem;
                                            if (selectedItem != null)
                                            {
                                                esVar2 = selectedItem.name ?? string.Empty;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        esVar2 = cellValue?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            // barkodu boş olanı atlayalım
                            if (string.IsNullOrWhiteSpace(varyantBarkod)) continue;

                            // One command object is reused for every row, so the previous row's
                            // parameters must be cleared before new ones are added.
                            insCmd.Parameters.Clear();

                            insCmd.Parameters.AddWithValue("@platform", platform);
                            insCmd.Parameters.AddWithValue("@magaza", magaza);
                            insCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            insCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            insCmd.Parameters.AddWithValue("@platKatId", platformKategoriId);
                            insCmd.Parameters.AddWithValue("@platKatAdi", platformKategoriAdi);
                            insCmd.Parameters.AddWithValue("@varyantBarkod", varyantBarkod);
                            insCmd.Parameters.AddWithValue("@sizinVar1", sizinVar1);
                            insCmd.Parameters.AddWithValue("@sizinVar2", sizinVar2);
                            insCmd.Parameters.AddWithValue("@esVar1", esVar1);
                            insCmd.Parameters.AddWithValue("@esVar1Id", esVar1Id);
                            insCmd.Parameters.AddWithValue("@esVar2", esVar2);
                            insCmd.Parameters.AddWithValue("@esVar2Id", esVar2Id);
                            // The platform attribute names and ids are the same for every row. A
                            // missing value is stored as an empty string, not NULL.
                            insCmd.Parameters.AddWithValue("@pVar1Name", pVar1Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar1Id", pVar1Id ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Name", pVar2Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Id", pVar2Id ?? string.Empty);

                            insCmd.ExecuteNonQuery();
                        }
                    }

                    tran.Commit();
                }
            }

            // Shown only after a successful commit. An exception from the database escapes the
            // method before this point.
            System.Windows.Forms.MessageBox.Show(
                "Trendruum varyant eşleştirmeleri kaydedildi.",
                "Bilgi",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Per-platform lookup tables are filled by the store loaders. Every one is cleared when
        /// the platform changes, so nothing from another platform carries over. Amazon keys are
        /// compared ordinally and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, string> _amazonVaryantMagazalari =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Both this table and the ÇiçekSepeti one use the default string comparer, which is also
        /// ordinal and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, string>> _idefixVaryantAnahtarlari = new Dictionary<string, KeyValuePair<string, string>>();
        private readonly Dictionary<string, string> _ciceksepetiVaryantAnahtarlari = new Dictionary<string, string>();
        private readonly Dictionary<string, KeyValuePair<string, string>> _trendruumVaryantAnahtarlari =
            new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Points to the same SQLite file as the Trendruum save method.
        /// </summary>
        string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"; // Bu satırı kendi bilgilerinize göre güncelleyin
        private List<AttributeItem> hepsiburadaAttributes = new List<AttributeItem>();

        public Varyant_eslestirme()
        {
            InitializeComponent();
            // The last argument is a delegate, not a fixed number, so the helper can compute the
            // position as button1's right edge plus 8 whenever it calls it.
            KilavuzDugmesi.SagUsteKoy(this, "varyant-eslestir", 12, 12, () => button1.Right + 8);
        }

        /// <summary>
        /// N11 store keys are compared ignoring case, unlike the other tables, and each maps to a
        /// storeId and token pair.
        /// </summary>
        private readonly Dictionary<string, (string storeId, string token)> _n11MagazaKeyleri =
            new Dictionary<string, (string storeId, string token)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stops the same attribute from being picked in both variant boxes.
        /// </summary>
        private void ComboBoxes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Events raised while the boxes are filled or cleared are ignored, so a half-built
            // list never triggers the warning.
            if (isCombo5Loading || isCombo6Loading) return;
            // With fewer than two entries in either box there is no other value to choose, so the
            // check is skipped.
            if (comboBox5.Items.Count < 2 || comboBox6.Items.Count < 2) return;
            var secim1 = comboBox5.Text;
            var secim2 = comboBox6.Text;
            if (!string.IsNullOrEmpty(secim1) && secim1 == secim2)
            {
                MessageBox.Show("Aynı değer iki kutuda birden seçilemez!", "Uyarı");
                // Clearing the sender undoes only the choice just made and leaves the other box as
                // it was.
                if (sender is ComboBox kutu)
                {
                    kutu.SelectedIndex = -1;
                }
            }
        }

        /// <summary>
        /// Platform değişince: mağaza listesini sıfırlar ve ızgarayı/taslak alanlarını temizler.
        /// Böylece async yarışlar sırasında Trendyol kaynakları / magaza_id eski değerle kalmaz.
        /// </summary>
        private void PlatformaBagliDurumuTemizle()
        {
            _magazaListesiPlatformu = null;
            _izgaraPlatformu = null;

            comboBox2.DataSource = null;
            comboBox2.Items.Clear();
            comboBox2.SelectedIndex = -1;

            _trendruumVaryantAnahtarlari.Clear();
            _n11MagazaKeyleri.Clear();
            _idefixVaryantAnahtarlari.Clear();
            _ciceksepetiVaryantAnahtarlari.Clear();
            _amazonVaryantMagazalari.Clear();

            // The comboBox3 handler is detached while its DataSource is cleared, so the clear
            // cannot start a reload. It is reattached in finally even if clearing throws.
            // comboBox4 is guarded only by its loading flag.
            comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;
            isCombo3Loading = true;
            try
            {
                comboBox3.DataSource = null;
                comboBox3.SelectedIndex = -1;
            }
            finally
            {
                isCombo3Loading = false;
                comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;
            }

            isCombo4Loading = true;
            try
            {
                comboBox4.DataSource = null;
                comboBox4.SelectedIndex = -1;
            }
            finally
            {
                isCombo4Loading = false;
            }

            // The grid, variant boxes and text boxes are cleared last, after the store and source
            // lists are reset.
            IzgaraVeVaryantKutulariniTemizle();

            textBox1.Clear();
            textBox2.Clear();
            textBox3.Clear();
        }

        /// <summary>
        /// Also used without a platform change, so it resets only the grid side: columns, rows, the
        /// four variant boxes and the grid-platform marker.
        /// </summary>
        private void IzgaraVeVaryantKutulariniTemizle()
        {
            _izgaraPlatformu = null;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            // Both loading flags are set before the items are cleared, so
            // ComboBoxes_SelectedIndexChanged ignores the selection events this raises. The
            // finally block makes sure the flags are reset.
            isCombo5Loading = true;
            isCombo6Loading = true;
            try
            {
                comboBox5.DataSource = null;
                comboBox5.Items.Clear();
                // Re-enables the boxes because a later load may have disabled them.
                comboBox5.Enabled = true;
                comboBox6.DataSource = null;
                comboBox6.Items.Clear();
                comboBox6.Enabled = true;
            }
            finally
            {
                isCombo5Loading = false;
                isCombo6Loading = false;
            }
            comboBox7.Items.Clear();
            comboBox7.SelectedIndex = -1;
            comboBox8.Items.Clear();
            comboBox8.SelectedIndex = -1;
            // Called after the boxes are emptied, so the button state reflects the cleared grid.
            UpdateAkilliOneriButtonState();
        }

        /// <summary>
        /// The handler is async void, so a second platform change can start while an earlier call
        /// is still awaiting its loader. The version number tells each call whether it is still
        /// current.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;

            // The counter is increased before any await, and each loader captures it when it
            // starts. For example, picking Trendyol and then N11 gives versions 1 and 2, and the
            // Trendyol call stops after its await because 1 no longer equals 2.
            int surum = ++_platformSurumu;
            string seciliPlatform = comboBox1.SelectedItem?.ToString();
            PlatformaBagliDurumuTemizle();

            button2.Visible = seciliPlatform == "Trendyol";
            textBox3.Visible = seciliPlatform == "Trendyol";

            // Set for the İdefix, ÇiçekSepeti and Amazon loaders. When a newer selection overtakes
            // one of them, the whole handler runs again for the current selection.
            bool korumasizYukleyici = false;

            if (comboBox1.SelectedItem?.ToString() == "Hepsiburada")
            {
                await LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "Trendyol")
            {
                await LoadMagazaAdlariVeIdIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "Pazarama")
            {
                await LoadPazaramaMagazaAdlariIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "N11")
            {
                await LoadN11MagazaAdlariIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "İdefix")
            {
                korumasizYukleyici = true;
                await LoadIdefixMagazaAdlariIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "ÇiçekSepeti")
            {
                korumasizYukleyici = true;
                await LoadCiceksepetiMagazaAdlariIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "Trendruum")
            {
                await LoadTrendruumMagazaAdlariIntoComboBox2();
            }
            else if (comboBox1.SelectedItem?.ToString() == "Amazon")
            {
                korumasizYukleyici = true;
                await LoadAmazonMagazaAdlariIntoComboBox2();
            }
            else
            {
                dataGridView1.Columns.Clear();
            }

            // On a stale call, only the three flagged platforms trigger a rerun. That rerun clears
            // everything and loads again, and it raises the version once more, which also makes
            // any other pending call stale.
            if (surum != _platformSurumu)
            {
                if (korumasizYukleyici && !IsDisposed)
                {
                    comboBox1_SelectedIndexChanged(comboBox1, EventArgs.Empty);
                }
                return;
            }

            if (IsDisposed) return;

            // Recorded only after the loader finishes and the call is still current, so this
            // marker never names a platform whose list was overtaken.
            _magazaListesiPlatformu = seciliPlatform;

            // Seçili mağaza için ızgara (async LoadX ızgaraya dokunmayanlar için de ızgarayı bir kez bindle)
            if (comboBox2.SelectedItem != null)
            {
                var platform = comboBox1.SelectedItem.ToString();
                // The store list holds KeyValuePair<string, string> items and the Key is passed
                // on. For the Hepsiburada entries built below, the Key holds magaza_adi and the
                // Value holds magaza_id.
                var magazaId = ((KeyValuePair<string, string>)comboBox2.SelectedItem).Key;
                LoadKaynakAdlariIntoComboBox3(platform, magazaId);
            }
        }

        private async System.Threading.Tasks.Task LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2()
        {
            // Captures the version before the network call so a late response can be recognised as
            // stale.
            int surum = _platformSurumu;
            try
            {
                var magazaManager = new HepsiburadaMagazaManager(client);

                string jsonResponse = await magazaManager.FetchRawHepsiburadaMagazaDetailsAsync();

                // The check comes before parsing, so a response that arrives after the platform
                // changed never touches comboBox2.
                if (surum != _platformSurumu || IsDisposed) return;
                // Parsed as dynamic, so a missing success or magazalar field, or a missing store
                // field, throws at runtime and ends up in the general catch below.
                dynamic result = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonResponse);

                if (result.success == true)
                {
                    // Clears the list again right before filling it, so adding entries twice
                    // cannot duplicate them.
                    comboBox2.Items.Clear();
                    foreach (var magaza in result.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>((string)magaza.magaza_adi.ToString(), (string)magaza.magaza_id.ToString()));
                    }

                    if (comboBox2.Items.Count != 0)
                    {
                        // The first store is selected automatically whenever at least one was
                        // returned. An empty list leaves nothing selected.
                        comboBox2.SelectedIndex = 0;
                    }
                }
                else
                {
                    // Covers a response that parsed but whose success flag is not true.
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Errors from a stale call are swallowed, so the user only sees messages for the
                // platform that is currently selected.
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Also catches JSON and dynamic binding failures. The same staleness rule applies
                // before the message is shown.
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
