/*
 * Builds and restores a variant-mapping grid for the Pazarama marketplace.
 * PopulatePazaramaDataGridAsync reads the marketplace category mapped to a local category from
 * SQLite, fetches that category's attributes over HTTP, and builds columns for every variantable
 * attribute between fixed category and variant columns. It then adds one row per stored product
 * variant and offers the attribute names in comboBox5 and comboBox6.
 * LoadSavedVariantEslestirmeleriAsync writes saved mappings into empty cells of rows found by
 * barcode, so it relies on the grid already being built, and LoadSavedComboBoxSelectionsAsync
 * restores and locks the two combo selections. Each method snapshots _platformSurumu and, after
 * awaiting, returns early if that field has changed or the form is disposed.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Needs a stored category mapping for platform, store, supplier and local category;
        /// without one it only warns and leaves the grid as it was. Otherwise it rebuilds the grid
        /// from scratch for the Pazarama category's variantable attributes.
        /// </summary>
        private async Task PopulatePazaramaDataGridAsync(string platform, string magaza, string tedarikci, string sizinKategori)
        {
            // WAL journal mode lets readers proceed alongside a writer, and the busy timeout makes
            // a locked database wait instead of failing at once.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            string kategoriGuid = null;
            string kategoriAdi = null;
            // Snapshot of _platformSurumu taken before any await; comparing it after the HTTP call
            // tells whether this load has been superseded.
            int surum = _platformSurumu;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // LIMIT 1 keeps only the first matching mapping row; either column may still be
                // NULL, and only the id decides whether the method continues.
                string sqlKat = @"
SELECT pazaryeri_kategori_id,
       pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform          = @platform
  AND magaza            = @magaza
  AND tedarikci         = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1;
";

                using (var cmd = new SQLiteCommand(sqlKat, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            var catIdObj = reader["pazaryeri_kategori_id"];
                            // A NULL column comes back as DBNull, which is filtered out so the
                            // variable stays null instead of holding an empty string.
                            if (catIdObj != null && catIdObj != DBNull.Value)
                                kategoriGuid = catIdObj.ToString();

                            var catNameObj = reader["pazaryeri_kategorisi"];
                            if (catNameObj != null && catNameObj != DBNull.Value)
                                kategoriAdi = catNameObj.ToString();
                        }
                    }
                }
            }

            // An empty or missing marketplace id stops the whole load here, before any HTTP
            // request or change to the grid.
            if (string.IsNullOrEmpty(kategoriGuid))
            {
                MessageBox.Show(
                    "Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation
                );
                return;
            }

            JObject catJson;
            try
            {
                // A fresh client per call; the headers are cleared before the bearer token from
                // GlobalSettings.Token is attached to the attribute request.
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Clear();
                    http.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                    string attrUrl = $"https://isortagimapi.pazarama.com/category/getCategoryWithAttributes?Id={kategoriGuid}";
                    var attrResp = await http.GetAsync(attrUrl);
                    // A non-success status throws here, and a body that is not a JSON object makes
                    // JObject.Parse throw; both end up in the catch below.
                    attrResp.EnsureSuccessStatusCode();

                    string attrRaw = await attrResp.Content.ReadAsStringAsync();
                    catJson = JObject.Parse(attrRaw);
                }
            }
            catch (Exception ex)
            {
                // An error from a load that has been superseded, or that finished after the form
                // closed, is dropped without a message box.
                if (surum != _platformSurumu || this.IsDisposed)
                    return;

                MessageBox.Show("Pazarama kategori özellikleri alınırken hata: " + ex.Message, "Hata");
                return;
            }

            // Same staleness check on the success path, done before the response touches any
            // control.
            if (surum != _platformSurumu || this.IsDisposed)
                return;

            // The pattern both checks that "data" is a JSON object and binds it; a missing key,
            // null or array all take this error branch.
            if (!(catJson["data"] is JObject catData))
            {
                MessageBox.Show("Pazarama response içinde 'data' bulunamadı.", "Hata");
                return;
            }

            // The name from the mapping table wins; only when it is empty does the response's
            // displayName, then name, supply the category name.
            if (string.IsNullOrEmpty(kategoriAdi))
            {
                kategoriAdi = catData["displayName"]?.ToString() ?? catData["name"]?.ToString();
            }

            if (!(catData["attributes"] is JArray attributesArr))
            {
                MessageBox.Show("Pazarama response içinde 'attributes' bulunamadı.", "Hata");
                return;
            }

            // Value<bool?>() == true keeps only attributes whose isVariantable is literally true;
            // a missing, null or false flag excludes the attribute.
            var variantableAttributes = attributesArr
                .Where(a => a?["isVariantable"]?.Value<bool?>() == true)
                .ToList();

            // With nothing variantable the grid is emptied, so columns and rows from an earlier
            // category do not linger under the new selection.
            if (variantableAttributes.Count == 0)
            {
                MessageBox.Show(
                    "Bu kategoride varyantlanabilir özellik (isVariantable=true) bulunamadı.",
                    "Bilgi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );

                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            // Columns are added by hand below, so auto-generation is off and any previous columns
            // and rows are removed first.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            // The two category columns come first and are read-only; every row later gets the same
            // id and name in them.
            var colCatId = new DataGridViewTextBoxColumn
            {
                Name = "CategoryId",
                HeaderText = "Pazarama Kategori ID",
                ReadOnly = true
            };
            dataGridView1.Columns.Add(colCatId);

            var colCatName = new DataGridViewTextBoxColumn
            {
                Name = "CategoryName",
                HeaderText = "Pazarama Kategori Adı",
                ReadOnly = true
            };
            dataGridView1.Columns.Add(colCatName);

            // One column per variantable attribute, in the order the response lists them.
            foreach (var attr in variantableAttributes)
            {
                string attrId = attr["id"]?.ToString();
                string displayName = attr["displayName"]?.ToString() ?? attr["name"]?.ToString();

                // An attribute without an id or any name gets no column, though it can still
                // appear in the combo lists built further down.
                if (string.IsNullOrEmpty(attrId) || string.IsNullOrEmpty(displayName))
                    continue;

                // Column names are derived from the display name: for example " Ana Renk" trims to
                // "Ana Renk", lowercases to "ana renk" and becomes "pazarama_ana_renk".
                string colName = "pazarama_" + displayName.Trim().ToLowerInvariant().Replace(" ", "_");

                // An attribute with a non-empty value list becomes a drop-down column; one without
                // values becomes a free-text column.
                var valuesArr = attr["attributeValues"] as JArray;
                if (valuesArr != null && valuesArr.Count > 0)
                {
                    // Values missing an id or text are dropped; if all are dropped, the combo
                    // column is still created, with an empty list.
                    var valItems = valuesArr
                        .Select(v => new PazaramaAttrValueItem
                        {
                            id = v["id"]?.ToString(),
                            value = v["value"]?.ToString()
                        })
                        .Where(x => !string.IsNullOrEmpty(x.id) && !string.IsNullOrEmpty(x.value))
                        .ToList();

                    // The cell shows each item's value text but stores its id, and the column's
                    // Tag keeps the Pazarama attribute id.
                    var col = new DataGridViewComboBoxColumn
                    {
                        Name = colName,
                        HeaderText = displayName,
                        Tag = attrId,
                        DisplayMember = "value",
                        ValueMember = "id",
                        DataSource = valItems
                    };
                    dataGridView1.Columns.Add(col);
                }
                else
                {
                    // A text column also keeps the attribute id in Tag, but its cells hold
                    // whatever text is typed or restored.
                    var col = new DataGridViewTextBoxColumn
                    {
                        Name = colName,
                        HeaderText = displayName,
                        Tag = attrId
                    };
                    dataGridView1.Columns.Add(col);
                }
            }

            // The three trailing columns hold the local variant data; the saved-mapping loader
            // finds rows through varyant_barkod.
            var colBarkod = new DataGridViewTextBoxColumn
            {
                Name = "varyant_barkod",
                HeaderText = "Varyant Barkodu"
            };
            dataGridView1.Columns.Add(colBarkod);

            var colVar1 = new DataGridViewTextBoxColumn
            {
                Name = "varyant_degeri_1",
                HeaderText = "1. Varyant"
            };
            dataGridView1.Columns.Add(colVar1);

            var colVar2 = new DataGridViewTextBoxColumn
            {
                Name = "varyant_degeri_2",
                HeaderText = "2. Varyant"
            };
            dataGridView1.Columns.Add(colVar2);

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Variants are selected by supplier and local category only, not by platform or
                // store, and sorted by barcode so the row order is stable.
                string sqlParatransi = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi    = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod;
";
                using (var cmd = new SQLiteCommand(sqlParatransi, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@katYolu", sizinKategori);

                    using (var dr = await cmd.ExecuteReaderAsync())
                    {
                        while (await dr.ReadAsync())
                        {
                            // Rows.Add() with no arguments appends a blank row and returns its
                            // index, which is then used to fill cells by column name.
                            int rowIndex = dataGridView1.Rows.Add();
                            var row = dataGridView1.Rows[rowIndex];

                            // The category id and name are repeated on every row, so each row
                            // carries its own Pazarama category.
                            row.Cells["CategoryId"].Value = kategoriGuid;
                            row.Cells["CategoryName"].Value = kategoriAdi;

                            // A NULL database value leaves the cell empty instead of writing the
                            // text of DBNull.
                            if (dr["varyant_barkod"] != DBNull.Value)
                                row.Cells["varyant_barkod"].Value = dr["varyant_barkod"].ToString();

                            if (dr["varyant_degeri_1"] != DBNull.Value)
                                row.Cells["varyant_degeri_1"].Value = dr["varyant_degeri_1"].ToString();

                            if (dr["varyant_degeri_2"] != DBNull.Value)
                                row.Cells["varyant_degeri_2"].Value = dr["varyant_degeri_2"].ToString();
                        }
                    }
                }
            }

            // Both loading flags stay raised while the combo boxes are rebound and are cleared at
            // the end of the method.
            isCombo5Loading = true;
            isCombo6Loading = true;

            // Names are built the same way as column headers, with blanks dropped and duplicates
            // merged, so two attributes with the same display name give a single entry.
            var displayNames = variantableAttributes
                .Select(a => a["displayName"]?.ToString() ?? a["name"]?.ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();

            // Bindings are cleared first, so when no names are found both boxes end up empty
            // instead of keeping the previous category's list.
            comboBox5.DataSource = null;
            comboBox6.DataSource = null;

            if (displayNames.Count > 0)
            {
                // Each box gets its own list copy; two controls bound to the same list on one form
                // share a currency position, and a selection in one would move the other.
                comboBox5.DataSource = displayNames.ToList();
                // No item is preselected, even though binding a non-empty list would otherwise
                // select the first one.
                comboBox5.SelectedIndex = -1;

                comboBox6.DataSource = displayNames.ToList();
                comboBox6.SelectedIndex = -1;
            }

            isCombo5Loading = false;
            isCombo6Loading = false;
        }

        /// <summary>
        /// Reads every saved mapping for platform, store, supplier and category path, and writes
        /// each one into the grid row with the same barcode. A cell is filled only when it is
        /// empty, and only when a column matching the saved platform attribute name exists.
        /// </summary>
        private async Task LoadSavedVariantEslestirmeleriAsync(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            int surum = _platformSurumu;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // No LIMIT: every saved barcode for this key is applied, one grid row per database
                // row.
                string sql = @"
            SELECT
                varyant_barkod,
                eslestirilen_varyant_1,
                eslestirilen_varyant_2,
                platform_varyant_1_name,
                platform_varyant_2_name
            FROM varyant_eslestirme
            WHERE platform=@platform
              AND magaza=@magaza
              AND tedarikci=@tedarikci
              AND kategori_yolu=@katYolu";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@katYolu", kategoriYolu);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Staleness is checked on every record, because the loop writes to the
                            // grid after each awaited read.
                            if (surum != _platformSurumu || this.IsDisposed)
                                return;

                            // A NULL barcode turns into an empty string, which only matches a grid
                            // row whose barcode cell also converts to an empty string.
                            string barkod = reader["varyant_barkod"].ToString();

                            // Rows are matched by string comparison of the barcode cell; only the
                            // first matching row is updated, and a barcode with no row is skipped.
                            var row = dataGridView1.Rows.Cast<DataGridViewRow>()
                                .FirstOrDefault(r => r.Cells["varyant_barkod"].Value?.ToString() == barkod);

                            if (row == null)
                                continue;

                            string plat1Name = reader["platform_varyant_1_name"].ToString();
                            string esVar1Text = reader["eslestirilen_varyant_1"].ToString();

                            // The saved platform attribute name picks the column; if none matches,
                            // this slot is skipped for the row.
                            var col1 = FindColumnByHeaderOrName(dataGridView1, plat1Name);
                            if (col1 != null)
                            {
                                var cell = row.Cells[col1.Index];

                                // Cells that already hold a value are left alone, so saved data
                                // never overwrites what is already in the grid.
                                if (IsCellEmpty(cell))
                                {
                                    if (col1 is DataGridViewComboBoxColumn)
                                    {
                                        var combo = cell as DataGridViewComboBoxCell;
                                        if (combo != null)
                                        {
                                            // Items may be of any of the listed value-item types,
                                            // so each type is tested against its own text
                                            // property, ignoring case; the first item whose text
                                            // matches the saved text is taken.
                                            var matchItem = combo.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x =>
                                                    (x is AttributeValueItem vi && vi.Name.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is HepsiburadaEnumItem he && he.value.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is PazaramaAttrValueItem pa && pa.value.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is N11VariantValueItem n11 && n11.value.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is IdefixVariantValueItem id && id.name.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is CiceksepetiVariantValueItem cs && cs.name.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is TrendruumVariantValueItem tr && tr.name.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is AmazonVariantValueItem amz && amz.name.Equals(esVar1Text, StringComparison.OrdinalIgnoreCase)));

                                            // The match is cast to each type in turn, and the
                                            // cell's Value is set to that item's id, because combo
                                            // columns store ids and display text.
                                            var avi = matchItem as AttributeValueItem;
                                            var hev = matchItem as HepsiburadaEnumItem;
                                            var pav = matchItem as PazaramaAttrValueItem;
                                            var nvi = matchItem as N11VariantValueItem;
                                            var idv = matchItem as IdefixVariantValueItem;
                                            var csv = matchItem as CiceksepetiVariantValueItem;
                                            var trv = matchItem as TrendruumVariantValueItem;
                                            var amv = matchItem as AmazonVariantValueItem;

                                            // When no item matches, every cast is null and the
                                            // cell stays empty.
                                            if (avi != null)
                                                combo.Value = avi.Id;
                                            else if (hev != null)
                                                combo.Value = hev.id;
                                            else if (pav != null)
                                                combo.Value = pav.id;
                                            else if (nvi != null)
                                                combo.Value = nvi.id;
                                            else if (idv != null)
                                                combo.Value = idv.id;
                                            else if (csv != null)
                                                combo.Value = csv.id;
                                            else if (trv != null)
                                                combo.Value = trv.id;
                                            else if (amv != null)
                                                combo.Value = amv.id;
                                        }
                                    }
                                    else
                                    {
                                        // A free-text column gets the saved text unchanged.
                                        cell.Value = esVar1Text;
                                    }
                                }
                            }

                            // The second variant slot goes through the same steps, using its own
                            // saved attribute name and text.
                            string plat2Name = reader["platform_varyant_2_name"].ToString();
                            string esVar2Text = reader["eslestirilen_varyant_2"].ToString();

                            var col2 = FindColumnByHeaderOrName(dataGridView1, plat2Name);
                            if (col2 != null)
                            {
                                var cell = row.Cells[col2.Index];

                                if (IsCellEmpty(cell))
                                {
                                    if (col2 is DataGridViewComboBoxColumn)
                                    {
                                        var combo = cell as DataGridViewComboBoxCell;
                                        if (combo != null)
                                        {
                                            var matchItem = combo.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x =>
                                                    (x is AttributeValueItem vi && vi.Name.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is HepsiburadaEnumItem he && he.value.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is PazaramaAttrValueItem pa && pa.value.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is N11VariantValueItem n11 && n11.value.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is IdefixVariantValueItem id && id.name.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is CiceksepetiVariantValueItem cs && cs.name.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is TrendruumVariantValueItem tr && tr.name.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)) ||
                                                    (x is AmazonVariantValueItem amz && amz.name.Equals(esVar2Text, StringComparison.OrdinalIgnoreCase)));

                                            var avi = matchItem as AttributeValueItem;
                                            var hev = matchItem as HepsiburadaEnumItem;
                                            var pav = matchItem as PazaramaAttrValueItem;
                                            var nvi = matchItem as N11VariantValueItem;
                                            var idv = matchItem as IdefixVariantValueItem;
                                            var csv = matchItem as CiceksepetiVariantValueItem;
                                            var trv = matchItem as TrendruumVariantValueItem;
                                            var amv = matchItem as AmazonVariantValueItem;

                                            if (avi != null)
                                                combo.Value = avi.Id;
                                            else if (hev != null)
                                                combo.Value = hev.id;
                                            else if (pav != null)
                                                combo.Value = pav.id;
                                            else if (nvi != null)
                                                combo.Value = nvi.id;
                                            else if (idv != null)
                                                combo.Value = idv.id;
                                            else if (csv != null)
                                                combo.Value = csv.id;
                                            else if (trv != null)
                                                combo.Value = trv.id;
                                            else if (amv != null)
                                                combo.Value = amv.id;
                                        }
                                    }
                                    else
                                    {
                                        cell.Value = esVar2Text;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds whether any saved mapping for this key has a first platform attribute name; if so,
        /// it shows the saved names in comboBox5 and comboBox6 and disables both, otherwise it
        /// enables and clears them.
        /// </summary>
        private async Task LoadSavedComboBoxSelectionsAsync(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            string savedVaryant1Name = null;
            string savedVaryant2Name = null;
            bool selectionsFound = false;
            int surum = _platformSurumu;

            // This method opens the connectionString field instead of the local connection string
            // used by the other two methods.
            using (var conn = new SQLiteConnection(connectionString))
            {
                await conn.OpenAsync();

                // Rows with a NULL or empty first attribute name are ignored, and the first
                // remaining row decides both combo boxes.
                string sql = @"
            SELECT platform_varyant_1_name, platform_varyant_2_name
            FROM varyant_eslestirme
            WHERE platform = @platform
              AND magaza = @magaza
              AND tedarikci = @tedarikci
              AND kategori_yolu = @kategoriYolu
              AND platform_varyant_1_name IS NOT NULL AND platform_varyant_1_name <> ''
            LIMIT 1";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            // A NULL second name converts to an empty string, which then clears
                            // comboBox6's text.
                            savedVaryant1Name = reader["platform_varyant_1_name"]?.ToString();
                            savedVaryant2Name = reader["platform_varyant_2_name"]?.ToString();
                            selectionsFound = true;
                        }
                    }
                }
            }

            // If the load has been superseded or the form has closed, the controls are left as
            // they are.
            if (surum != _platformSurumu || this.IsDisposed)
                return;

            // Saved selections lock both boxes; with none saved they are editable.
            comboBox5.Enabled = !selectionsFound;
            comboBox6.Enabled = !selectionsFound;

            isCombo5Loading = true;
            isCombo6Loading = true;

            // The finally block clears both loading flags even if setting the text throws.
            try
            {
                if (selectionsFound)
                {
                    // Text is assigned directly, so a saved name that is not in the list still
                    // shows as text.
                    comboBox5.Text = savedVaryant1Name;
                    comboBox6.Text = savedVaryant2Name;
                }
                else
                {
                    // With nothing saved, both boxes are left with no selection.
                    comboBox5.SelectedIndex = -1;
                    comboBox6.SelectedIndex = -1;
                }
            }
            finally
            {
                isCombo5Loading = false;
                isCombo6Loading = false;
            }
        }
    }
}
