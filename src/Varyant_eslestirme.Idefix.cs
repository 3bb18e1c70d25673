/*
 * Builds the variant-mapping grid for one supplier category on the İdefix marketplace, helps the
 * user fill it in, and saves it to the local SQLite database. PopulateIdefixDataGridAsync reads
 * the stored category mapping and fetches that category's attributes through IdefixApiClient. It
 * then builds one column per variant or slicer attribute, loads the supplier's variant rows, and
 * lists the attribute titles in comboBox5 and comboBox6. MatchIdefixVariantColumn and
 * IdefixTopluEslesme fill empty attribute cells, either from the local variant values or from a
 * value the user types. KaydetIdefixVaryantEslesmeleri turns the comboBox5/6 titles back into
 * attribute IDs through the column Tag and rewrites the saved rows for the category in one
 * transaction. The fixed column names and the Tag values are shared by the loader and the saver,
 * so the grid must be populated first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Each missing prerequisite (mapping, store selection, API keys, numeric ID, attribute
        /// list) shows a message and returns early. Those returns leave the grid as it was. Only
        /// the "no variant attribute" case clears it.
        /// </summary>
        private async Task PopulateIdefixDataGridAsync(
            string platform,
            string magaza,
            string tedarikci,
            string sizinKategori)
        {
            // BusyTimeout makes SQLite wait up to 15000 ms on a locked database before failing.
            // The relative file name resolves against the process working directory.
            var connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            string kategoriId = null;
            string kategoriAdi = null;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // LIMIT 1 without ORDER BY means that when several mapping rows match, any one of
                // them may be returned.
                var sqlKat = @"
SELECT pazaryeri_kategori_id, pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1";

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
                            var idObj = reader["pazaryeri_kategori_id"];
                            var adObj = reader["pazaryeri_kategorisi"];

                            // A NULL column leaves kategoriId null, which triggers the "mapping
                            // missing" warning below.
                            if (idObj != null && idObj != DBNull.Value)
                                kategoriId = idObj.ToString();

                            if (adObj != null && adObj != DBNull.Value)
                                kategoriAdi = adObj.ToString();
                        }
                    }
                }
            }

            // An ID that is only whitespace counts as unmapped, the same as a missing row.
            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                MessageBox.Show(
                    "Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Store items in comboBox2 must be KeyValuePair<string,string>. Their Value is the
            // store name used as the key into _idefixVaryantAnahtarlari.
            if (!(comboBox2.SelectedItem is KeyValuePair<string, string> storeItemPair))
            {
                MessageBox.Show("İdefix mağaza seçimi bulunamadı.");
                return;
            }

            var magazaAdi = storeItemPair.Value;
            // The dictionary entry's Key and Value become the first two arguments of
            // IdefixApiClient below.
            if (string.IsNullOrWhiteSpace(magazaAdi) || !_idefixVaryantAnahtarlari.TryGetValue(magazaAdi, out var pair))
            {
                MessageBox.Show("Seçili İdefix mağazasının API anahtar bilgileri bulunamadı.");
                return;
            }

            JObject categoryAttributesJson;
            try
            {
                var api = new IdefixApiClient(pair.Key, pair.Value, magazaAdi);
                // The ID is stored as text. "12345" parses to 12345 and goes to the API, while a
                // value such as "12a" stops here before any request is made.
                if (!long.TryParse(kategoriId, out var categoryIdLong))
                {
                    MessageBox.Show("İdefix kategori ID sayısal değil: " + kategoriId);
                    return;
                }

                // CancellationToken.None means the call cannot be cancelled from this form. Any
                // exception it throws is caught below and reported in a message box.
                categoryAttributesJson = await api.KategoriOzellikleriAsync(categoryIdLong, CancellationToken.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show("İdefix kategori özellikleri alınırken hata oluştu: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // If "categoryAttributes" is missing or is not an array, the `as` cast yields null and
            // the empty-result message is shown.
            var catAttrArray = categoryAttributesJson?["categoryAttributes"] as JArray;
            if (catAttrArray == null || catAttrArray.Count == 0)
            {
                MessageBox.Show("İdefix kategori özellikleri boş döndü.");
                return;
            }

            // An attribute qualifies when either isVariant or isSlicer is true. A missing flag
            // counts as false.
            var variantAttributes = catAttrArray
                .Where(x =>
                    x != null &&
                    ((x["isVariant"]?.ToObject<bool>() ?? false) ||
                     (x["isSlicer"]?.ToObject<bool>() ?? false)))
                .ToList();

            if (variantAttributes.Count == 0)
            {
                MessageBox.Show("Bu İdefix kategorisinde varyant/slicer özelliği bulunamadı.", "Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // The grid is cleared here so columns from a previously loaded category do not
                // stay visible for a category without variant attributes.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            // Columns are built by hand. The final order is the two category columns, the
            // attribute columns in API order, then the barcode and the two local variant columns.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CategoryId",
                HeaderText = "İdefix Kategori ID",
                ReadOnly = true
            });

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CategoryName",
                HeaderText = "İdefix Kategori Adı",
                ReadOnly = true
            });

            // Attributes lacking an ID or title get no column. A titled attribute without an ID is
            // still listed in comboBox5/6 below, because that list is built only from titles.
            foreach (var attr in variantAttributes)
            {
                var attrId = attr["attributeId"]?.ToString();
                var attrTitle = (attr["attributeTitle"]?.ToString() ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(attrId) || string.IsNullOrWhiteSpace(attrTitle))
                    continue;

                // For attributeId 42 the column name is "idefix_42". Tag keeps the raw "42", which
                // the save method writes as the platform variant ID.
                var columnName = "idefix_" + attrId;
                var values = attr["attributeValues"] as JArray;

                if (values != null && values.Count > 0)
                {
                    // Values with a blank name are dropped and an item's id may be null. With
                    // ValueMember "id", a combo cell's Value holds the id string, not the
                    // displayed name.
                    var sourceItems = values
                        .Where(v => v != null && !string.IsNullOrWhiteSpace(v["name"]?.ToString()))
                        .Select(v => new IdefixVariantValueItem
                        {
                            id = v["id"]?.ToString(),
                            name = v["name"]?.ToString()
                        })
                        .ToList();

                    dataGridView1.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = columnName,
                        HeaderText = attrTitle,
                        Tag = attrId,
                        DisplayMember = "name",
                        ValueMember = "id",
                        DataSource = sourceItems
                    });
                }
                else
                {
                    // An attribute without a value list becomes a free-text column.
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = columnName,
                        HeaderText = attrTitle,
                        Tag = attrId
                    });
                }
            }

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "varyant_barkod",
                HeaderText = "Varyant Barkodu"
            });

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "varyant_degeri_1",
                HeaderText = "1. Varyant"
            });

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "varyant_degeri_2",
                HeaderText = "2. Varyant"
            });

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Rows are selected only by supplier (kaynak_adi) and local category path.
                // Platform and store do not filter them. Ordering by barcode keeps the grid order
                // stable between loads.
                var sqlProd = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod";

                using (var cmd = new SQLiteCommand(sqlProd, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@katYolu", sizinKategori);

                    using (var dr = await cmd.ExecuteReaderAsync())
                    {
                        while (await dr.ReadAsync())
                        {
                            // Every row gets its own copy of the category ID and name because the
                            // save method reads them per row.
                            int rowIndex = dataGridView1.Rows.Add();
                            DataGridViewRow row = dataGridView1.Rows[rowIndex];

                            row.Cells["CategoryId"].Value = kategoriId;
                            row.Cells["CategoryName"].Value = kategoriAdi;

                            // NULL database values leave the cell Value null rather than an empty
                            // string.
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

            // Both flags are raised before the DataSource changes and cleared in finally, so they
            // are reset even if binding throws.
            isCombo5Loading = true;
            isCombo6Loading = true;

            try
            {
                // Titles are compared case-insensitively, so "Renk" and "renk" yield one entry,
                // the first one seen.
                var pazarAttrNames = variantAttributes
                    .Select(x => (x["attributeTitle"]?.ToString() ?? string.Empty).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Clearing first removes the previous category's titles. If every title is blank,
                // both boxes stay empty.
                comboBox5.DataSource = null;
                comboBox6.DataSource = null;

                if (pazarAttrNames.Count > 0)
                {
                    // Each box gets its own list instance, so the two boxes do not share one
                    // binding position in the form's BindingContext. Setting SelectedIndex to -1
                    // starts them with nothing selected.
                    comboBox5.DataSource = pazarAttrNames.ToList();
                    comboBox5.SelectedIndex = -1;

                    comboBox6.DataSource = pazarAttrNames.ToList();
                    comboBox6.SelectedIndex = -1;
                }
            }
            finally
            {
                isCombo5Loading = false;
                isCombo6Loading = false;
            }
        }

        /// <summary>
        /// The first column whose header matches attributeName (via EqualsTrIgnoreCase) is the
        /// target, and only its empty cells are filled. variantColumnName must name an existing
        /// column, or the Cells indexer throws. Example: a row holding "Kırmızı" and a combo item
        /// {id "7", name "Kırmızı"} gets cell Value "7". An unmatched name leaves the cell empty.
        /// </summary>
        private void MatchIdefixVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn target = null;

            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(col.HeaderText, attributeName))
                {
                    target = col;
                    break;
                }
            }

            if (target == null)
                return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow)
                    continue;

                object rv = row.Cells[variantColumnName].Value;
                if (rv == null)
                    continue;

                string variantValue = rv.ToString().Trim();
                if (string.IsNullOrWhiteSpace(variantValue))
                    continue;

                DataGridViewCell cell = row.Cells[target.Index];
                if (!IsCellEmpty(cell))
                    continue;

                // Combo cells must receive an item id, not its name, because the column's
                // ValueMember is "id".
                if (target is DataGridViewComboBoxColumn)
                {
                    var cboCell = cell as DataGridViewComboBoxCell;
                    if (cboCell == null)
                        continue;

                    var matchedItem = cboCell.Items
                        .OfType<IdefixVariantValueItem>()
                        .FirstOrDefault(x => EqualsTrIgnoreCase(x.name, variantValue));

                    if (matchedItem != null)
                        cboCell.Value = matchedItem.id;
                }
                else if (target is DataGridViewTextBoxColumn)
                {
                    // Text columns take the trimmed local value as is.
                    cell.Value = variantValue;
                }
            }
        }

        /// <summary>
        /// Reads the source column from comboBox7, the search text from textBox1 and the value to
        /// write from textBox2. The new value is required. With an empty search, empty cells of the
        /// source column are first filled with the new value. That value then becomes the search
        /// text, so the following matching step finds those same rows.
        /// </summary>
        private void IdefixTopluEslesme()
        {
            var pSourceName = comboBox7.Text?.Trim();

            if (string.IsNullOrEmpty(pSourceName))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            var pSearchValue = textBox1.Text?.Trim();
            var newValue = textBox2.Text?.Trim();

            if (string.IsNullOrEmpty(newValue))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // This fill happens before the target column is checked, so the source column is
            // already changed even when comboBox8 turns out empty and the method returns.
            if (string.IsNullOrEmpty(pSearchValue))
            {
                var srcCol2 = FindColumnByHeaderOrName(dataGridView1, pSourceName);
                if (srcCol2 != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cell = row.Cells[srcCol2.Index];
                        if (IsCellEmpty(cell))
                            cell.Value = newValue;
                    }
                }

                // Writing the value back into textBox1 shows the user which search value was used.
                textBox1.Text = newValue;
                pSearchValue = newValue;
            }

            var pTargetName = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(pTargetName))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            // SaveSmartMemory is called only when MatchRowsByValue reports at least one updated
            // row. The local category for that call comes from comboBox1.
            int matchedCount = MatchRowsByValue(dataGridView1, pSourceName, pSearchValue, pTargetName, newValue, true);

            if (matchedCount > 0)
            {
                var sizinKategori = comboBox1.Text?.Trim();
                SaveSmartMemory(sizinKategori, pSourceName, pTargetName, pSearchValue, newValue);
            }

            // ApplyFilter runs whether or not anything matched, before the count is shown.
            ApplyFilter();

            MessageBox.Show($"İdefix: Eşleşen satır güncelleme sayısı: {matchedCount}", "Bilgi");
        }

        /// <summary>
        /// The save first deletes every saved row for this platform, store, supplier and category
        /// path. It then inserts one row per grid row that has a barcode. Both steps share one
        /// transaction, so an exception before Commit disposes the transaction uncommitted and the
        /// delete is rolled back with the inserts.
        /// </summary>
        private async Task KaydetIdefixVaryantEslesmeleri(
            string platform,
            string magaza,
            string tedarikci,
            string kategoriYolu)
        {
            var pVar1Name = comboBox5.Text?.Trim();
            var pVar2Name = comboBox6.Text?.Trim();

            string pVar1Id = null;
            string pVar2Id = null;

            // Attribute IDs come from the Tag of the column whose header equals the comboBox5/6
            // text. The loop does not break, so if several headers match, the last one wins. A
            // blank selection compares against "" and matches only columns with empty header text.
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                if (col.HeaderText.Equals(pVar1Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar1Id = col.Tag?.ToString();

                if (col.HeaderText.Equals(pVar2Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar2Id = col.Tag?.ToString();
            }

            var connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                using (var tran = conn.BeginTransaction())
                {
                    var deleteSql = @"
DELETE FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @katYolu";

                    using (var delCmd = new SQLiteCommand(deleteSql, conn, tran))
                    {
                        delCmd.Parameters.AddWithValue("@platform", platform);
                        delCmd.Parameters.AddWithValue("@magaza", magaza);
                        delCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        delCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        delCmd.ExecuteNonQuery();
                    }

                    var insertSql = @"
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
)";

                    using (var insCmd = new SQLiteCommand(insertSql, conn, tran))
                    {
                        foreach (DataGridViewRow rw in dataGridView1.Rows)
                        {
                            if (rw.IsNewRow) continue;

                            // These names are the fixed columns PopulateIdefixDataGridAsync
                            // creates. Missing values become empty strings, not NULL.
                            var platKatId = rw.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            var platKatAdi = rw.Cells["CategoryName"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            var varyantBarkod = rw.Cells["varyant_barkod"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            var sizinVar1 = rw.Cells["varyant_degeri_1"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            var sizinVar2 = rw.Cells["varyant_degeri_2"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            string esVar1 = string.Empty;
                            string esVar1Id = string.Empty;
                            string esVar2 = string.Empty;
                            string esVar2Id = string.Empty;

                            // For a combo column the cell Value is the item id, and the name is
                            // looked up among the cell's items. Example: Value "7" with item {7,
                            // "Kırmızı"} gives esVar1Id "7" and esVar1 "Kırmızı". The id is stored
                            // even when no item matches, leaving the name empty. A text column
                            // fills only the name and leaves the id empty.
                            if (!string.IsNullOrWhiteSpace(pVar1Name))
                            {
                                var pCol1 = FindColumnByHeaderOrName(dataGridView1, pVar1Name);
                                if (pCol1 != null)
                                {
                                    var val = rw.Cells[pCol1.Index].Value;

                                    if (pCol1 is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = val?.ToString();
                                        esVar1Id = selectedId ?? string.Empty;

                                        var cell = rw.Cells[pCol1.Index] as DataGridViewComboBoxCell;
                                        if (cell != null)
                                        {
                                            var selectedItem = cell.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x =>
                                                {
                                                    var item = x as IdefixVariantValueItem;
                                                    return item != null && item.id == selectedId;
                                                }) as IdefixVariantValueItem;

                                            if (selectedItem != null)
                                                esVar1 = selectedItem.name ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        esVar1 = val?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            // Same lookup as the first variant, using the comboBox6 title.
                            if (!string.IsNullOrWhiteSpace(pVar2Name))
                            {
                                var pCol2 = FindColumnByHeaderOrName(dataGridView1, pVar2Name);
                                if (pCol2 != null)
                                {
                                    var val = rw.Cells[pCol2.Index].Value;

                                    if (pCol2 is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = val?.ToString();
                                        esVar2Id = selectedId ?? string.Empty;

                                        var cell = rw.Cells[pCol2.Index] as DataGridViewComboBoxCell;
                                        if (cell != null)
                                        {
                                            var selectedItem = cell.Items
                                                .OfType<object>()
                                                .FirstOrDefault(x =>
                                                {
                                                    var item = x as IdefixVariantValueItem;
                                                    return item != null && item.id == selectedId;
                                                }) as IdefixVariantValueItem;

                                            if (selectedItem != null)
                                                esVar2 = selectedItem.name ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        esVar2 = val?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            // Rows without a barcode are skipped. Because the delete above already
                            // ran, any earlier saved mapping for such rows is not written back.
                            if (string.IsNullOrWhiteSpace(varyantBarkod))
                                continue;

                            // One command is reused for all rows inside the transaction, so its
                            // parameters are cleared and re-added for each row.
                            insCmd.Parameters.Clear();
                            insCmd.Parameters.AddWithValue("@platform", platform);
                            insCmd.Parameters.AddWithValue("@magaza", magaza);
                            insCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            insCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            insCmd.Parameters.AddWithValue("@platKatId", platKatId);
                            insCmd.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            insCmd.Parameters.AddWithValue("@varyantBarkod", varyantBarkod);
                            insCmd.Parameters.AddWithValue("@sizinVar1", sizinVar1);
                            insCmd.Parameters.AddWithValue("@sizinVar2", sizinVar2);
                            insCmd.Parameters.AddWithValue("@esVar1", esVar1);
                            insCmd.Parameters.AddWithValue("@esVar1Id", esVar1Id);
                            insCmd.Parameters.AddWithValue("@esVar2", esVar2);
                            insCmd.Parameters.AddWithValue("@esVar2Id", esVar2Id);
                            // The platform variant names and IDs are the same for every row and
                            // are stored as empty strings when nothing was selected.
                            insCmd.Parameters.AddWithValue("@pVar1Name", pVar1Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar1Id", pVar1Id ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Name", pVar2Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Id", pVar2Id ?? string.Empty);

                            insCmd.ExecuteNonQuery();
                        }
                    }

                    // Nothing is persisted until this commit, which makes the delete and all
                    // inserts visible together.
                    tran.Commit();
                }
            }

            // Shown only after a successful commit. An exception above skips this message and
            // propagates to the caller.
            MessageBox.Show("İdefix varyant eşleştirmeleri kaydedildi.", "Bilgi",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
