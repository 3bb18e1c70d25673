/*
 * Builds, fills and saves the grid that maps stored product variants to ÇiçekSepeti variant
 * attributes on the Varyant_eslestirme form. PopulateCiceksepetiDataGridAsync reads the mapped
 * marketplace category from SQLite and fetches that category's attributes through
 * CiceksepetiApiClient. It makes one grid column per variant-making attribute, adds one row per
 * stored variant, and offers the attribute names in comboBox5 and comboBox6.
 * MatchCiceksepetiVariantColumn and CiceksepetiTopluEslesme then fill attribute cells, either from
 * a variant value column or from a typed search and write value.
 * KaydetCiceksepetiVaryantEslesmeleri reads the grid and the comboBox5/comboBox6 choices back and
 * replaces the stored mappings for one platform, shop, supplier and category path. The later
 * methods depend on the column names the populate step creates: CategoryId, CategoryName, cs_ plus
 * the attribute id, varyant_barkod, varyant_degeri_1 and varyant_degeri_2.
 */
using FuzzySharp;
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
using Application = System.Windows.Forms.Application;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Runs in a fixed order: category lookup, shop and API key checks, attribute fetch, column
        /// build, row load, combo fill. Any failed check shows a message and returns before the
        /// grid is cleared, so the grid keeps its earlier contents. The one exception is the
        /// no-variant-attribute case, which empties the grid.
        /// </summary>
        private async Task PopulateCiceksepetiDataGridAsync(string platform, string magaza, string tedarikci, string sizinKategori)
        {
            // WAL journaling plus a 15000 ms busy timeout lets this connection wait for locks held
            // by other connections instead of failing at once.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            string kategoriId = null;
            string kategoriAdi = null;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // LIMIT 1 takes only the first matching mapping row, so duplicate mappings for the
                // same four keys never produce more than one category.
                string katQuery = @"
SELECT pazaryeri_kategori_id, pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1";

                using (var cmd = new SQLiteCommand(katQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            object idObj = reader["pazaryeri_kategori_id"];
                            object adObj = reader["pazaryeri_kategorisi"];

                            // Both columns may be NULL in the table. A NULL leaves the variable
                            // null, which the next check treats the same as a missing row.
                            if (idObj != null && idObj != DBNull.Value)
                                kategoriId = idObj.ToString();
                            if (adObj != null && adObj != DBNull.Value)
                                kategoriAdi = adObj.ToString();
                        }
                    }
                }
            }

            // A missing or blank category id stops here, before any API call is made.
            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                System.Windows.Forms.MessageBox.Show("Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            KeyValuePair<string, string>  cicekSelected;
            // The shop combo must hold a KeyValuePair<string, string>. Its Value is both the shop
            // name passed to the client and the key into _ciceksepetiVaryantAnahtarlari.
            if (comboBox2.SelectedItem is KeyValuePair<string, string> kv)
            {
                cicekSelected = kv;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("ÇiçekSepeti mağaza seçimi bulunamadı.");
                return;
            }
            string shopName = cicekSelected.Value;
            if (string.IsNullOrWhiteSpace(shopName) || !_ciceksepetiVaryantAnahtarlari.TryGetValue(shopName, out string varyantApiKey))
            {
                System.Windows.Forms.MessageBox.Show("Seçili ÇiçekSepeti mağazasının API anahtarı bulunamadı.");
                return;
            }

            JObject csData;
            // Client construction and the attribute request share one catch, so any exception from
            // either ends the method with only its Message shown.
            try
            {
                var csClient = new CiceksepetiApiClient(varyantApiKey, shopName);
                // The stored category id must parse as a long. For example, "12345" passes, while
                // a value such as "12345a" shows the warning and returns.
                if (!long.TryParse(kategoriId, out long csCategoryId))
                {
                    System.Windows.Forms.MessageBox.Show("ÇiçekSepeti kategori ID sayısal değil: " + kategoriId);
                    return;
                }

                // CancellationToken.None means this request cannot be cancelled from here.
                csData = await csClient.KategoriOzellikleriAsync(csCategoryId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("ÇiçekSepeti kategori özellikleri alınırken hata oluştu: " + ex.Message, "Hata", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // The "as JArray" cast yields null when the key is missing or holds a non-array. That
            // case and an empty array both stop here.
            var categoryAttributes = csData?["categoryAttributes"] as JArray;
            if (categoryAttributes == null || categoryAttributes.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("ÇiçekSepeti kategori özellikleri boş döndü.");
                return;
            }

            // Keeps only attributes whose "varianter" flag reads as true. A missing flag or a null
            // value counts as false through the ?? fallback.
            List<JToken> variantAttributes = categoryAttributes
                .Where(x => x != null && ((x["varianter"]?.ToObject<bool?>()) ?? false))
                .ToList();

            if (variantAttributes.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Bu ÇiçekSepeti kategorisinde varyant yapan özellik bulunamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // When no attribute makes variants, the grid is emptied so columns from an earlier
                // category do not stay visible.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            dataGridView1.AutoGenerateColumns = false;
                // Columns are rebuilt from scratch on every call. The fixed names given here are
                // what the matching and saving methods look up later.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();

                // 1) Varsayılan sütunlar
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "CategoryId",
                    HeaderText = "ÇiçekSepeti Kategori ID",
                    ReadOnly = true
                });

                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "CategoryName",
                    HeaderText = "ÇiçekSepeti Kategori Adı",
                    ReadOnly = true
                });

                // Each variant attribute becomes one column, placed between the two category
                // columns and the three variant columns added after this loop.
                foreach (var item in variantAttributes)
                {
                    string attributeId = item["attributeId"]?.ToString();
                    string attributeName = (item["attributeName"]?.ToString() ?? string.Empty).Trim();
                    // Attributes without an id or a name are skipped, so they get no column. They
                    // can still be missed later, when a header is searched for.
                    if (string.IsNullOrWhiteSpace(attributeId) || string.IsNullOrWhiteSpace(attributeName))
                        continue;

                    // The column name is built from the attribute id, not the display name. For
                    // example, attributeId 2000 gives "cs_2000", and the header shows the
                    // attribute name.
                    string columnName = "cs_" + attributeId;
                    var attrValues = item["attributeValues"] as JArray;

                    // Attributes with a value list get a drop-down column. Attributes with a
                    // missing or empty list get a free-text column instead.
                    if (attrValues != null && attrValues.Count > 0)
                    {
                        // Values with a blank name are dropped. A value with no id still gets in,
                        // with a null id.
                        var values = attrValues
                            .Where(x => x != null && !string.IsNullOrWhiteSpace(x["name"]?.ToString()))
                            .Select(x => new CiceksepetiVariantValueItem
                            {
                                id = x["id"]?.ToString(),
                                name = x["name"]?.ToString()
                            })
                            .ToList();

                        // With ValueMember "id", a combo cell stores the ÇiçekSepeti value id, not
                        // its name. That is why the matching code writes matchedItem.id and the
                        // save code maps the id back to a name. Tag keeps the attribute id for the
                        // save step.
                        dataGridView1.Columns.Add(new DataGridViewComboBoxColumn
                        {
                            Name = columnName,
                            HeaderText = attributeName,
                            Tag = attributeId,
                            DisplayMember = "name",
                            ValueMember = "id",
                            DataSource = values
                        });
                    }
                    else
                    {
                        // Metin kutusu (textBox) olarak ekliyoruz
                        dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            Name = columnName,
                            HeaderText = attributeName,
                            Tag = attributeId
                        });
                    }
                }

                // Barcode and the two stored variant values come last, as free-text columns.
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

                // 2) Veritabanındaki varyantları DataGridView’a ekle
                using (var conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();
                    // Loads one row per stored variant of this supplier and category path, sorted
                    // by barcode.
                    string varQuery = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod";

                    using (var cmd = new SQLiteCommand(varQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        cmd.Parameters.AddWithValue("@katYolu", sizinKategori);

                        using (var dr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                        {
                            while (await dr.ReadAsync())
                            {
                                // Each row repeats the category id and name found above, so every
                                // saved mapping carries them.
                                int rowIndex = dataGridView1.Rows.Add();
                                var row = dataGridView1.Rows[rowIndex];

                                row.Cells["CategoryId"].Value = kategoriId;
                                row.Cells["CategoryName"].Value = kategoriAdi;

                                // A NULL column leaves the cell empty rather than writing text.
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

                // 3) Kaynak sütun (Combo5) ve hedef sütun (Combo6) alanlarını doldur
                isCombo5Loading = true;
                // Both loading flags stay raised while the DataSource assignments below run. The
                // finally block lowers them even if an assignment throws.
                isCombo6Loading = true;

                try
                {
                    // These are the attribute names offered as targets. Distinct with
                    // OrdinalIgnoreCase merges names that differ only in case, for example "Renk"
                    // and "renk" become one entry, and keeps the first spelling.
                    List<string> allColNames = variantAttributes
                        .Select(x => (x["attributeName"]?.ToString() ?? string.Empty).Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Both combos are cleared first, so an empty name list leaves them without
                    // items.
                    comboBox5.DataSource = null;
                    comboBox6.DataSource = null;

                    if (allColNames.Count > 0)
                    {
                        // Each combo gets its own list copy, so the two controls do not share one
                        // binding position. SelectedIndex -1 leaves both without a selection.
                        comboBox5.DataSource = allColNames.ToList();
                        comboBox5.SelectedIndex = -1;
                        comboBox6.DataSource = allColNames.ToList();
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
        /// Copies each row's value from variantColumnName into the first column whose header
        /// EqualsTrIgnoreCase accepts as attributeName. It only writes into cells that IsCellEmpty
        /// accepts.
        /// </summary>
        private void MatchCiceksepetiVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn targetColumn = null;
            // Columns are matched on HeaderText, which holds the attribute name, not the cs_
            // column name.
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(col.HeaderText, attributeName))
                {
                    targetColumn = col;
                    break;
                }
            }
            // When no header matches, no row is touched.
            if (targetColumn == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;
                object valObj = row.Cells[variantColumnName].Value;
                // Rows with a null or blank source value are skipped.
                if (valObj == null) continue;

                string variantValue = valObj.ToString().Trim();
                if (string.IsNullOrWhiteSpace(variantValue)) continue;

                DataGridViewCell targetCell = row.Cells[targetColumn.Index];

                // Cells already filled are kept, so repeated runs never overwrite earlier choices.
                if (!IsCellEmpty(targetCell)) continue;

                if (targetColumn is DataGridViewComboBoxColumn)
                {
                    var comboCell = targetCell as DataGridViewComboBoxCell;
                    if (comboCell != null)
                    {
                        // A drop-down cell is set to the id of the first list item whose name
                        // EqualsTrIgnoreCase accepts as the variant value. If nothing matches, the
                        // cell stays empty.
                        var matchedItem = comboCell.Items.OfType<CiceksepetiVariantValueItem>()
                            .FirstOrDefault(x => EqualsTrIgnoreCase(x.name, variantValue));
                        if (matchedItem != null)
                        {
                            comboCell.Value = matchedItem.id;
                        }
                    }
                }
                else if (targetColumn is DataGridViewTextBoxColumn)
                {
                    // A free-text column takes the trimmed variant value as is.
                    targetCell.Value = variantValue;
                }
            }
        }

        /// <summary>
        /// Bulk mapping: rows whose comboBox7 column holds the textBox1 value get the textBox2
        /// value in the comboBox8 column. Both the source column and the write value must be
        /// non-empty.
        /// </summary>
        private void CiceksepetiTopluEslesme()
        {
            string kaynakHeader = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(kaynakHeader))
            {
                System.Windows.Forms.MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            string searchValue = textBox1.Text?.Trim();
            string writeValue = textBox2.Text?.Trim();

            if (string.IsNullOrEmpty(writeValue))
            {
                System.Windows.Forms.MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // With no search value, empty source cells are first filled with the write value, and
            // the write value becomes the search value. For example, an empty textBox1 with
            // "Kırmızı" in textBox2 fills blank source cells with "Kırmızı", and then searches for
            // "Kırmızı".
            if (string.IsNullOrEmpty(searchValue))
            {
                var sourceCol = FindColumnByHeaderOrName(dataGridView1, kaynakHeader);
                if (sourceCol != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var sourceCell = row.Cells[sourceCol.Index];
                        if (IsCellEmpty(sourceCell))
                        {
                            sourceCell.Value = writeValue;
                        }
                    }
                }
                // textBox1 is updated even when no source column was found.
                textBox1.Text = writeValue;
                searchValue = writeValue;
            }

            string hedefHeader = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(hedefHeader))
            {
                System.Windows.Forms.MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            // preserveExisting is passed as true. The returned count decides whether the pairing
            // is remembered.
            int updatedCount = MatchRowsByValue(
                dataGridView1,
                kaynakHeader,
                searchValue,
                hedefHeader,
                writeValue,
                preserveExisting: true
            );

            // SaveSmartMemory runs only when at least one row changed, with the comboBox1 text as
            // its first argument.
            if (updatedCount > 0)
            {
                string srcProp = comboBox1.Text?.Trim();
                SaveSmartMemory(srcProp, kaynakHeader, hedefHeader, searchValue, writeValue);
            }

            // The filter is reapplied whether or not any row changed.
            ApplyFilter();

            System.Windows.Forms.MessageBox.Show($"ÇiçekSepeti: Eşleşen satır güncelleme sayısı: {updatedCount}", "Bilgi");
        }

        /// <summary>
        /// Replaces every varyant_eslestirme row for the given platform, shop, supplier and
        /// category path with one row per grid row that has a barcode. It uses the comboBox5 and
        /// comboBox6 texts as the two chosen platform attributes.
        /// </summary>
        private async Task KaydetCiceksepetiVaryantEslesmeleri(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            string pVar1Name = comboBox5.Text?.Trim();
            string pVar2Name = comboBox6.Text?.Trim();
            string pVar1Id = null;
            string pVar2Id = null;

            // The attribute ids come from the Tag of the columns whose headers equal the chosen
            // names, ignoring case. There is no break, so the last matching column wins. A header
            // with no Tag, or no match, leaves the id null, and null is saved as "".
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                if (col.HeaderText.Equals(pVar1Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    pVar1Id = col.Tag?.ToString();
                }
                if (col.HeaderText.Equals(pVar2Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    pVar2Id = col.Tag?.ToString();
                }
            }

            // Same connection settings as the populate step, so the waits on locks are the same.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Delete and inserts run in one transaction. If anything throws before Commit,
                // disposing the uncommitted transaction rolls it back and the old mappings remain.
                using (var tran = conn.BeginTransaction())
                {
                    // Eski kayıtları sil
                    string deleteQuery = @"
DELETE FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @katYolu";

                    // This removes all earlier mappings for the four keys, so the saved set always
                    // equals the current grid.
                    using (var cmdDel = new SQLiteCommand(deleteQuery, conn, tran))
                    {
                        cmdDel.Parameters.AddWithValue("@platform", platform);
                        cmdDel.Parameters.AddWithValue("@magaza", magaza);
                        cmdDel.Parameters.AddWithValue("@tedarikci", tedarikci);
                        cmdDel.Parameters.AddWithValue("@katYolu", kategoriYolu);

                        cmdDel.ExecuteNonQuery();
                    }

                    string insertQuery = @"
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

                    // One command is reused for every row. Its parameters are cleared and re-added
                    // per row, so no value carries over from the previous row.
                    using (var cmdInsert = new SQLiteCommand(insertQuery, conn, tran))
                    {
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            if (row.IsNewRow) continue;

                            // Missing cells or null values become "", so no NULL is written for
                            // these columns.
                            string platKatId = row.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? "";
                            string platKatAdi = row.Cells["CategoryName"]?.Value?.ToString()?.Trim() ?? "";
                            string varyantBarkod = row.Cells["varyant_barkod"]?.Value?.ToString()?.Trim() ?? "";
                            string sizinVar1 = row.Cells["varyant_degeri_1"]?.Value?.ToString()?.Trim() ?? "";
                            string sizinVar2 = row.Cells["varyant_degeri_2"]?.Value?.ToString()?.Trim() ?? "";
                            string esVar1 = "";
                            string esVar1Id = "";
                            string esVar2 = "";
                            string esVar2Id = "";

                            // For a drop-down column, the cell value is the selected id, and the
                            // name is looked up from the cell's items. For a text column, the
                            // typed text is the name and the id stays "".
                            if (!string.IsNullOrWhiteSpace(pVar1Name))
                            {
                                var targetCol = FindColumnByHeaderOrName(dataGridView1, pVar1Name);
                                if (targetCol != null)
                                {
                                    object val = row.Cells[targetCol.Index].Value;
                                    if (targetCol is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = val?.ToString();
                                        esVar1Id = selectedId ?? "";
                                        var comboCell = row.Cells[targetCol.Index] as DataGridViewComboBoxCell;
                                        if (comboCell != null)
                                        {
                                            // Items are matched by exact, case-sensitive id
                                            // string. For example, a cell value "7" finds the item
                                            // whose id is "7". When nothing matches, the name
                                            // stays "" while the id is still saved.
                                            var matchedItem = comboCell.Items.OfType<object>()
                                                .FirstOrDefault(x => x is CiceksepetiVariantValueItem cv && cv.id == selectedId) as CiceksepetiVariantValueItem;
                                            if (matchedItem != null)
                                                esVar1 = matchedItem.name ?? "";
                                        }
                                    }
                                    else
                                    {
                                        esVar1 = val?.ToString()?.Trim() ?? "";
                                    }
                                }
                            }

                            // Same id and name resolution as above, for the second chosen
                            // attribute.
                            if (!string.IsNullOrWhiteSpace(pVar2Name))
                            {
                                var targetCol = FindColumnByHeaderOrName(dataGridView1, pVar2Name);
                                if (targetCol != null)
                                {
                                    object val = row.Cells[targetCol.Index].Value;
                                    if (targetCol is DataGridViewComboBoxColumn)
                                    {
                                        var selectedId = val?.ToString();
                                        esVar2Id = selectedId ?? "";
                                        var comboCell = row.Cells[targetCol.Index] as DataGridViewComboBoxCell;
                                        if (comboCell != null)
                                        {
                                            var matchedItem = comboCell.Items.OfType<object>()
                                                .FirstOrDefault(x => x is CiceksepetiVariantValueItem cv && cv.id == selectedId) as CiceksepetiVariantValueItem;
                                            if (matchedItem != null)
                                                esVar2 = matchedItem.name ?? "";
                                        }
                                    }
                                    else
                                    {
                                        esVar2 = val?.ToString()?.Trim() ?? "";
                                    }
                                }
                            }

                            // Rows without a barcode are skipped only after both attributes are
                            // read, so they are never inserted.
                            if (string.IsNullOrWhiteSpace(varyantBarkod)) continue;

                            cmdInsert.Parameters.Clear();
                            cmdInsert.Parameters.AddWithValue("@platform", platform);
                            cmdInsert.Parameters.AddWithValue("@magaza", magaza);
                            cmdInsert.Parameters.AddWithValue("@tedarikci", tedarikci);
                            cmdInsert.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            cmdInsert.Parameters.AddWithValue("@platKatId", platKatId);
                            cmdInsert.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            cmdInsert.Parameters.AddWithValue("@varyantBarkod", varyantBarkod);
                            cmdInsert.Parameters.AddWithValue("@sizinVar1", sizinVar1);
                            cmdInsert.Parameters.AddWithValue("@sizinVar2", sizinVar2);
                            cmdInsert.Parameters.AddWithValue("@esVar1", esVar1);
                            cmdInsert.Parameters.AddWithValue("@esVar1Id", esVar1Id);
                            cmdInsert.Parameters.AddWithValue("@esVar2", esVar2);
                            cmdInsert.Parameters.AddWithValue("@esVar2Id", esVar2Id);
                            cmdInsert.Parameters.AddWithValue("@pVar1Name", pVar1Name ?? "");
                            cmdInsert.Parameters.AddWithValue("@pVar1Id", pVar1Id ?? "");
                            cmdInsert.Parameters.AddWithValue("@pVar2Name", pVar2Name ?? "");
                            cmdInsert.Parameters.AddWithValue("@pVar2Id", pVar2Id ?? "");

                            cmdInsert.ExecuteNonQuery();
                        }
                    }

                    // Commit makes the delete and all inserts visible together.
                    tran.Commit();
                }
            }

            // The confirmation appears only after a successful commit. An exception above skips
            // it.
            System.Windows.Forms.MessageBox.Show("ÇiçekSepeti varyant eşleştirmeleri kaydedildi.", "Bilgi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
