/*
 * Fills marketplace attribute columns in a variant grid from the grid's own variant value columns,
 * either per attribute or in bulk by value, and can then hide or show rows by how complete their
 * matching is. Changing comboBox5 or comboBox6 sends varyant_degeri_1 or varyant_degeri_2 to a
 * matcher chosen by the marketplace name in comboBox1. The bulk button reads a source column,
 * source value, target column and value from comboBox7, textBox1, comboBox8 and textBox2, and
 * hands them to MatchRowsByValue. Most paths end by calling ApplyFilter, so row visibility follows
 * the latest cell values. Saving checks that the store list and grid were loaded for the platform
 * now selected, then awaits the save routine for that platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
	        // Tek varyant ismi için alt fonksiyon
        private void MatchVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            // The attribute column is found by an exact, case-sensitive comparison of HeaderText;
            // if no column has that header the method does nothing. The grid must also contain a
            // column named variantColumnName, because each row's cell is looked up by that name.
            var targetColumn = dgv.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(col => col.HeaderText == attributeName);
            if (targetColumn == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                // The uncommitted new row at the bottom of the grid has no real data and is never
                // written.
                if (row.IsNewRow) continue;

                var variantObj = row.Cells[variantColumnName].Value;
                if (variantObj == null) continue;
                // The value is trimmed, so " M " and "M" are treated the same. A cell holding only
                // spaces is skipped like a null one.
                string variantValue = variantObj.ToString().Trim();
                if (string.IsNullOrEmpty(variantValue)) continue;

                var cell = row.Cells[targetColumn.Index];

                // Only combo and text columns are filled; a target column of any other type is
                // left as it is.
                if (targetColumn is DataGridViewComboBoxColumn)
                {
                    // Combo cells are filled only while IsCellEmpty reports them empty, so a value
                    // chosen earlier is never replaced.
                    if (cell is DataGridViewComboBoxCell comboCell && IsCellEmpty(comboCell))
                    {
                        // Takes the first item in the cell's own list whose display text matches
                        // under EqualsTrIgnoreCase, reading Name for AttributeValueItem and value
                        // for HepsiburadaEnumItem. If nothing matches, the cell stays empty.
                        var foundItem = comboCell.Items
                            .OfType<object>()
                            .FirstOrDefault(x =>
                                (x is AttributeValueItem && EqualsTrIgnoreCase(((AttributeValueItem)x).Name, variantValue))
                                || (x is HepsiburadaEnumItem && EqualsTrIgnoreCase(((HepsiburadaEnumItem)x).value, variantValue)));

                        var attrItem = foundItem as AttributeValueItem;
                        if (attrItem != null)
                        {
                            // The cell stores the item's Id rather than its text, so the column's
                            // value member must be that Id for the cell to show the item.
                            comboCell.Value = attrItem.Id; // Id alanı
                        }
                        var hbItem = foundItem as HepsiburadaEnumItem;
                        if (hbItem != null)
                        {
                            comboCell.Value = hbItem.id;
                        }
                    }
                }
                else if (targetColumn is DataGridViewTextBoxColumn)
                {
                    // Text cells follow the same rule as combo cells: only empty ones receive the
                    // variant value.
                    if (IsCellEmpty(cell))
                    {
                        cell.Value = variantValue;
                    }
                }
            }
        }
        /// <summary>
        /// Differs from MatchVariantColumn in three ways: the header is compared with
        /// OrdinalIgnoreCase, so "renk" finds a column headed "Renk"; only HepsiburadaEnumItem
        /// entries are searched; and the target cell is written whether or not it already holds a
        /// value. For example, with variant value "Red" and an item whose value is "RED", the cell
        /// gets that item's id even if another id was chosen before.
        /// </summary>
        private void MatchHepsiburadaVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn targetColumn = null;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                // Stops at the first matching column, so if two headers differ only in case, the
                // leftmost one is used.
                if (col.HeaderText.Equals(attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    targetColumn = col;
                    break;
                }
            }
            if (targetColumn == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                var variantObj = row.Cells[variantColumnName].Value;
                if (variantObj == null) continue;
                string variantValue = variantObj.ToString().Trim();
                if (string.IsNullOrEmpty(variantValue)) continue;

                var cell = row.Cells[targetColumn.Index];
                if (targetColumn is DataGridViewComboBoxColumn)
                {
                    if (cell is DataGridViewComboBoxCell comboCell)
                    {
                        var foundItem = comboCell.Items
                            .OfType<HepsiburadaEnumItem>()
                            .FirstOrDefault(x => x.value.Equals(variantValue, StringComparison.OrdinalIgnoreCase));

                        // When no item matches, the existing cell value is left alone rather than
                        // cleared.
                        if (foundItem != null)
                        {
                            comboCell.Value = foundItem.id;
                        }
                    }
                }
                else if (targetColumn is DataGridViewTextBoxColumn)
                {
                    // Text cells are overwritten on every call, unlike in the other matchers.
                    cell.Value = variantValue;
                }
            }
        }
        /// <summary>
        /// Fills the attribute column chosen in comboBox5 from varyant_degeri_1. The call is
        /// skipped while isCombo5Loading is set, and also when there is no selection or the trimmed
        /// text is empty.
        /// </summary>
        private void comboBox5_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isCombo5Loading) return;
            if (comboBox5.SelectedIndex < 0) return;

            string selectedAttribute = comboBox5.Text?.Trim();
            if (string.IsNullOrEmpty(selectedAttribute)) return;

            // Marketplace names are compared exactly, including the Turkish dotted İ and Ç. Any
            // other name, Trendyol among them, falls through to the general MatchVariantColumn.
            if (comboBox1.Text == "Hepsiburada")
            {
                MatchHepsiburadaVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "Pazarama")
            {
                MatchPazaramaVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "N11")
            {
                MatchN11VariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "İdefix")
            {
                MatchIdefixVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "ÇiçekSepeti")
            {
                MatchCiceksepetiVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "Trendruum")
            {
                MatchTrendruumVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else if (comboBox1.Text == "Amazon")
            {
                MatchAmazonVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }
            else
            {
                MatchVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_1");
            }

            // Runs only after a matcher has run; the early returns above skip it.
            UpdateAkilliOneriButtonState();
        }
        /// <summary>
        /// Mirrors comboBox5_SelectedIndexChanged for the second attribute, using comboBox6,
        /// isCombo6Loading and the varyant_degeri_2 source column.
        /// </summary>
        private void comboBox6_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isCombo6Loading) return;
            if (comboBox6.SelectedIndex < 0) return;

            string selectedAttribute = comboBox6.Text?.Trim();
            if (string.IsNullOrEmpty(selectedAttribute)) return;

            if (comboBox1.Text == "Hepsiburada")
            {
                MatchHepsiburadaVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "Pazarama")
            {
                MatchPazaramaVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "N11")
            {
                MatchN11VariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "İdefix")
            {
                MatchIdefixVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "ÇiçekSepeti")
            {
                MatchCiceksepetiVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "Trendruum")
            {
                MatchTrendruumVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else if (comboBox1.Text == "Amazon")
            {
                MatchAmazonVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }
            else
            {
                MatchVariantColumn(dataGridView1, selectedAttribute, "varyant_degeri_2");
            }

            UpdateAkilliOneriButtonState();
        }
        /// <summary>
        /// Finds the first column whose header matches under EqualsTrIgnoreCase, then fills only
        /// empty cells. Combo cells take the id of the first PazaramaAttrValueItem whose value
        /// matches the row's trimmed variant value, and text cells take the value itself.
        /// </summary>
        private void MatchPazaramaVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn targetColumn = null;
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(col.HeaderText, attributeName))
                {
                    targetColumn = col;
                    break;
                }
            }
            if (targetColumn == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                var variantObj = row.Cells[variantColumnName].Value;
                if (variantObj == null) continue;
                string variantValue = variantObj.ToString().Trim();
                if (string.IsNullOrEmpty(variantValue)) continue;

                var cell = row.Cells[targetColumn.Index];
                if (targetColumn is DataGridViewComboBoxColumn)
                {
                    // Both the cell type and its emptiness are checked, so combo cells that
                    // already hold a value keep it.
                    if (cell is DataGridViewComboBoxCell comboCell && IsCellEmpty(comboCell))
                    {
                        var foundItem = comboCell.Items
                            .OfType<PazaramaAttrValueItem>()
                            .FirstOrDefault(x => EqualsTrIgnoreCase(x.value, variantValue));

                        if (foundItem != null)
                        {
                            comboCell.Value = foundItem.id;
                        }
                    }
                }
                else if (targetColumn is DataGridViewTextBoxColumn)
                {
                    if (IsCellEmpty(cell))
                    {
                        cell.Value = variantValue;
                    }
                }
            }
        }

	        /// <summary>
	        /// Any change of the filter choice reapplies row visibility at once.
	        /// </summary>
	        private void comboBoxFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

	        /// <summary>
	        /// Returns how many rows had their target cell written. Both columns are resolved with
	        /// FindColumnByHeaderOrName, and if either is missing, or dgv is null, nothing changes
	        /// and 0 is returned. For example, with source varyant_degeri_1, sourceValue "M",
	        /// target "Beden" and preserveExisting true, three rows holding "M" with one Beden cell
	        /// already set give 2, provided the combo list has a matching item.
	        /// </summary>
	        private int MatchRowsByValue(DataGridView dgv,
                                     string sourceColumnName,
                                     string sourceValue,
                                     string targetColumnName,
                                     string targetValue,
                                     bool preserveExisting)
        {
            if (dgv == null) return 0;

            var sourceColumn = FindColumnByHeaderOrName(dgv, sourceColumnName);
            var targetColumn = FindColumnByHeaderOrName(dgv, targetColumnName);
            if (sourceColumn == null || targetColumn == null)
                return 0;

            int updateCount = 0;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                // A null source cell becomes a null string here, and it is passed to
                // EqualsTrIgnoreCase like any other value.
                string rowSourceValue = row.Cells[sourceColumn.Index].Value?.ToString();
                if (!EqualsTrIgnoreCase(rowSourceValue, sourceValue))
                    continue;

                var cell = row.Cells[targetColumn.Index];
                // With preserveExisting, rows whose target already has a value are skipped and not
                // counted.
                if (preserveExisting && !IsCellEmpty(cell))
                    continue;

                if (targetColumn is DataGridViewComboBoxColumn)
                {
                    if (cell is DataGridViewComboBoxCell comboCell)
                    {
                        // Searches across every marketplace item type, so one method serves any
                        // grid. Each type exposes its text under its own member name (Name, value
                        // or name), and the first list item that matches is taken.
                        var foundItem = comboCell.Items
                            .OfType<object>()
                            .FirstOrDefault(x =>
                                (x is AttributeValueItem && EqualsTrIgnoreCase(((AttributeValueItem)x).Name, targetValue))
                                || (x is HepsiburadaEnumItem && EqualsTrIgnoreCase(((HepsiburadaEnumItem)x).value, targetValue))
                                || (x is PazaramaAttrValueItem && EqualsTrIgnoreCase(((PazaramaAttrValueItem)x).value, targetValue))
                                || (x is N11VariantValueItem && EqualsTrIgnoreCase(((N11VariantValueItem)x).value, targetValue))
                                || (x is IdefixVariantValueItem && EqualsTrIgnoreCase(((IdefixVariantValueItem)x).name, targetValue))
                                || (x is CiceksepetiVariantValueItem && EqualsTrIgnoreCase(((CiceksepetiVariantValueItem)x).name, targetValue))
                                || (x is TrendruumVariantValueItem && EqualsTrIgnoreCase(((TrendruumVariantValueItem)x).name, targetValue))
                                || (x is AmazonVariantValueItem && EqualsTrIgnoreCase(((AmazonVariantValueItem)x).name, targetValue))
                            );

                        // The cascade checks the types in the same order as the search and writes
                        // the matching item's id. A combo cell whose list has no matching item is
                        // left unchanged and is not counted.
                        var att = foundItem as AttributeValueItem;
                        if (att != null)
                        {
                            comboCell.Value = att.Id;
                            updateCount++;
                        }
                        else
                        {
                            var hep = foundItem as HepsiburadaEnumItem;
                            if (hep != null)
                            {
                                comboCell.Value = hep.id;
                                updateCount++;
                            }
                            else
                            {
                                var paz = foundItem as PazaramaAttrValueItem;
                                if (paz != null)
                                {
                                    comboCell.Value = paz.id;
                                    updateCount++;
                                }
                                else
                                {
                                    var n11val = foundItem as N11VariantValueItem;
                                    if (n11val != null)
                                    {
                                        comboCell.Value = n11val.id;
                                        updateCount++;
                                    }
                                    else
                                    {
                                        var idf = foundItem as IdefixVariantValueItem;
                                        if (idf != null)
                                        {
                                            comboCell.Value = idf.id;
                                            updateCount++;
                                        }
                                        else
                                        {
                                            var cc = foundItem as CiceksepetiVariantValueItem;
                                            if (cc != null)
                                            {
                                                comboCell.Value = cc.id;
                                                updateCount++;
                                            }
                                            else
                                            {
                                                var tr = foundItem as TrendruumVariantValueItem;
                                                if (tr != null)
                                                {
                                                    comboCell.Value = tr.id;
                                                    updateCount++;
                                                }
                                                else
                                                {
                                                    var amz = foundItem as AmazonVariantValueItem;
                                                    if (amz != null)
                                                    {
                                                        comboCell.Value = amz.id;
                                                        updateCount++;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (preserveExisting && !IsCellEmpty(cell))
                        continue;
                    // Any non-combo target column, not only text columns, receives targetValue as
                    // plain text, and the row is counted.
                    cell.Value = targetValue;
                    updateCount++;
                }
            }

            return updateCount;
        }

	        /// <summary>
	        /// Rebuilds the source and target lists used by bulk matching from the grid's current
	        /// columns, so it must run after the grid's columns exist.
	        /// </summary>
	        private void LoadComboBoxes7And8()
        {
            // -------------------------------
            // comboBox7: (varyant_degeri_1, varyant_degeri_2)
            // -------------------------------
            comboBox7.Items.Clear();
            // Columns.Contains checks column names, so only variant columns present in the grid
            // appear as sources.
            if (dataGridView1.Columns.Contains("varyant_degeri_1"))
            {
                comboBox7.Items.Add("varyant_degeri_1");
            }
            if (dataGridView1.Columns.Contains("varyant_degeri_2"))
            {
                comboBox7.Items.Add("varyant_degeri_2");
            }
            comboBox7.SelectedIndex = -1;

            // -------------------------------
            // comboBox8: dataGridView1 sütunları - sabit sütunlar HARİÇ
            // -------------------------------
            comboBox8.Items.Clear();

            // HashSet: sabit sütunlar + varyant_barkod hariç
            var fixedCols = new HashSet<string>
            {
                "CategoryId", "CategoryName", "DisplayName",
                "varyant_barkod", "varyant_degeri_1", "varyant_degeri_2"
            };

            // A column is offered as a target only if neither its Name nor its HeaderText is in
            // the fixed set. The header text is what gets listed, and FindColumnByHeaderOrName
            // later resolves it.
            foreach (DataGridViewColumn c in dataGridView1.Columns)
            {
                // Eğer fixedCols'ta yoksa, comboBox8'e ekle
                if (!fixedCols.Contains(c.Name) && !fixedCols.Contains(c.HeaderText))
                {
                    comboBox8.Items.Add(c.HeaderText);
                }
            }

            // Both lists start with no selection, so the bulk match asks for fresh choices after
            // each reload.
            comboBox8.SelectedIndex = -1;
        }
        /// <summary>
        /// Sends the bulk match to the routine for the trimmed marketplace name. Names other than
        /// those listed get a warning and change nothing.
        /// </summary>
        private void buttonEslestir_Click(object sender, EventArgs e)
	        {
            string pazarYeriAdi = comboBox1.Text?.Trim();

            if (pazarYeriAdi == "Trendyol")
            {
                TrendyolTopluEslesme();
            }
            else if (pazarYeriAdi == "Hepsiburada")
            {
                HepsiburadaTopluEslesme();
            }
            else if (pazarYeriAdi == "Pazarama")
            {
                PazaramaTopluEslesme();
            }
            else if (pazarYeriAdi == "N11")
            {
                N11TopluEslesme();
            }
            else if (pazarYeriAdi == "İdefix")
            {
                IdefixTopluEslesme();
            }
            else if (pazarYeriAdi == "ÇiçekSepeti")
            {
                CiceksepetiTopluEslesme();
            }
            else if (pazarYeriAdi == "Trendruum")
            {
                TrendruumTopluEslesme();
            }
            else if (pazarYeriAdi == "Amazon")
            {
                AmazonTopluEslesme();
            }
            else
            {
                MessageBox.Show(
                    "Şu anda sadece Trendyol, Hepsiburada, Pazarama, N11, İdefix, ÇiçekSepeti, Trendruum veya Amazon desteklenmektedir.",
                    "Uyarı"
                );
            }
        }

	        /// <summary>
	        /// Validates the inputs in order, source column first and value to write second, and
	        /// warns and stops at the first empty one. If textBox1 is empty, the value to write
	        /// also becomes the source value. The rows whose source matches then get the value in
	        /// the target column, while existing targets are kept.
	        /// </summary>
	        private void TrendyolTopluEslesme()
        {
            // 1) comboBox7 => kaynak sütun
            string sourceColumnName = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(sourceColumnName))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            // 2) textBox1 => kaynak değer (boşsa textBox2 değeriyle doldurulur)
            string sourceValue = textBox1.Text?.Trim();

            // 3) textBox2 => uygulanacak değer
            string applyValue = textBox2.Text?.Trim();
            if (string.IsNullOrEmpty(applyValue))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // textBox1 boşsa, sourceValue = applyValue
            if (string.IsNullOrEmpty(sourceValue))
            {
                var srcCol = FindColumnByHeaderOrName(dataGridView1, sourceColumnName);
                if (srcCol != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cell = row.Cells[srcCol.Index];
                        if (IsCellEmpty(cell))
                        {
                            cell.Value = applyValue;
                        }
                    }
                }
                textBox1.Text = applyValue;
                sourceValue = applyValue;
            }

            // 4) comboBox8 => hedef sütun
            string targetColumnName = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(targetColumnName))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            // preserveExisting is true, so a repeat run with the same inputs only fills targets
            // that are still empty.
            int updateCount = MatchRowsByValue(
                dataGridView1,
                sourceColumnName,
                sourceValue,
                targetColumnName,
                applyValue,
                preserveExisting: true
            );

            // The choice is stored with SaveSmartMemory only when at least one row changed.
            if (updateCount > 0)
            {
                string pazarYeriAdi = comboBox1.Text?.Trim();
                SaveSmartMemory(pazarYeriAdi, sourceColumnName, targetColumnName, sourceValue, applyValue);
            }

            // Reapplied so rows whose completeness changed are shown or hidden under the current
            // filter.
            ApplyFilter();

            MessageBox.Show($"Trendyol: Eşleşen satır güncelleme sayısı: {updateCount}", "Bilgi");
        }
        /// <summary>
        /// Follows the same steps and input rules as TrendyolTopluEslesme. Combo targets are
        /// matched through MatchRowsByValue's type cascade, which includes HepsiburadaEnumItem.
        /// </summary>
        private void HepsiburadaTopluEslesme()
        {
            // 1) comboBox7: kaynak sütun
            string sourceColumnName = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(sourceColumnName))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            // 2) textBox1: kaynak değer
            string sourceValue = textBox1.Text?.Trim();

            // 3) textBox2: hedef değer
            string applyValue = textBox2.Text?.Trim();
            if (string.IsNullOrEmpty(applyValue))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // textBox1 boşsa, sourceValue = applyValue
            if (string.IsNullOrEmpty(sourceValue))
            {
                var srcCol = FindColumnByHeaderOrName(dataGridView1, sourceColumnName);
                if (srcCol != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cell = row.Cells[srcCol.Index];
                        if (IsCellEmpty(cell))
                        {
                            cell.Value = applyValue;
                        }
                    }
                }
                textBox1.Text = applyValue;
                sourceValue = applyValue;
            }

            // 4) comboBox8: hedef sütun
            string targetColumnName = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(targetColumnName))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            int updateCount = MatchRowsByValue(
                dataGridView1,
                sourceColumnName,
                sourceValue,
                targetColumnName,
                applyValue,
                preserveExisting: true
            );

            if (updateCount > 0)
            {
                string pazarYeriAdi = comboBox1.Text?.Trim();
                SaveSmartMemory(pazarYeriAdi, sourceColumnName, targetColumnName, sourceValue, applyValue);
            }

            ApplyFilter();

            MessageBox.Show($"Hepsiburada: Eşleşen satır güncelleme sayısı: {updateCount}", "Bilgi");
        }
        /// <summary>
        /// Follows the same steps as TrendyolTopluEslesme. For Pazarama grids, combo targets
        /// resolve through PazaramaAttrValueItem in MatchRowsByValue.
        /// </summary>
        private void PazaramaTopluEslesme()
        {
            // 1) comboBox7 => kaynak sütun
            string sourceColumnName = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(sourceColumnName))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            // 2) textBox1 => kaynak değer
            string sourceValue = textBox1.Text?.Trim();

            // 3) textBox2 => uygulanacak değer
            string applyValue = textBox2.Text?.Trim();
            if (string.IsNullOrEmpty(applyValue))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // textBox1 boşsa, sourceValue = applyValue
            if (string.IsNullOrEmpty(sourceValue))
            {
                var srcCol = FindColumnByHeaderOrName(dataGridView1, sourceColumnName);
                if (srcCol != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cell = row.Cells[srcCol.Index];
                        if (IsCellEmpty(cell))
                        {
                            cell.Value = applyValue;
                        }
                    }
                }
                textBox1.Text = applyValue;
                sourceValue = applyValue;
            }

            // 4) comboBox8 => hedef sütun
            string targetColumnName = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(targetColumnName))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            int updateCount = MatchRowsByValue(
                dataGridView1,
                sourceColumnName,
                sourceValue,
                targetColumnName,
                applyValue,
                preserveExisting: true
            );

            if (updateCount > 0)
            {
                string pazarYeriAdi = comboBox1.Text?.Trim();
                SaveSmartMemory(pazarYeriAdi, sourceColumnName, targetColumnName, sourceValue, applyValue);
            }

            ApplyFilter();

            MessageBox.Show($"Pazarama: Eşleşen satır güncelleme sayısı: {updateCount}", "Bilgi");
        }

        /// <summary>
        /// Shows or hides each row by whether both attribute columns chosen in comboBox5 and
        /// comboBox6 are filled. An attribute name counts only when its combo has a selection. A
        /// column that cannot be found counts as empty for every row, so if either is missing,
        /// "Eşleştirilmiş" hides every row and "Eşleştirilmemiş" shows every row.
        /// </summary>
        private void ApplyFilter()
        {
            // 1) Mevcut filtre dropdown'ından hangi tip seçildiğini oku
            var filterValue = comboBoxFilter.Text;

            // 2) comboBox5 + comboBox6 pazaryeri sütunlarını bul
            string firstAttrName = (comboBox5.SelectedIndex >= 0)
                                   ? (comboBox5.Text ?? "").Trim()
                                   : null;
            string secondAttrName = (comboBox6.SelectedIndex >= 0)
                                   ? (comboBox6.Text ?? "").Trim()
                                   : null;

            DataGridViewColumn colFirst = !string.IsNullOrEmpty(firstAttrName)
                ? FindColumnByHeaderOrName(dataGridView1, firstAttrName)
                : null;

            DataGridViewColumn colSecond = !string.IsNullOrEmpty(secondAttrName)
                ? FindColumnByHeaderOrName(dataGridView1, secondAttrName)
                : null;

            // 3) Satır bazlı tarama
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                // Son boş satırı (IsNewRow) atlıyoruz
                if (row.IsNewRow)
                {
                    // The grid refuses to hide the uncommitted new row, so it is left as it is
                    // under every filter, including "Hepsi".
                    continue;
                }

                // ComboBox5: pazaryeri sütunu bulunduysa boş mu değil mi?
                bool firstFilled = false;
                if (colFirst != null)
                {
                    // Filled means IsCellEmpty returns false for the cell in that column.
                    firstFilled = !IsCellEmpty(row.Cells[colFirst.Index]);
                }

                // ComboBox6: pazaryeri sütunu bulunduysa boş mu değil mi?
                bool secondFilled = false;
                if (colSecond != null)
                {
                    secondFilled = !IsCellEmpty(row.Cells[colSecond.Index]);
                }

                // Example: first column set and second empty gives bothFilled false. That row is
                // hidden under "Eşleştirilmiş" and shown under "Eşleştirilmemiş".
                bool bothFilled = (firstFilled && secondFilled);

                // 4) comboBoxFilter'a göre gösterme/gizleme
                switch (filterValue)
                {
                    // Filter texts are matched exactly. Any other text, including an empty one,
                    // shows all rows through the default branch.
                    case "Hepsi":
                        // Tüm satırlar görünsün
                        row.Visible = true;
                        break;

                    case "Eşleştirilmiş":
                        // Hem comboBox5 hem comboBox6 pazaryeri sütunları dolu ise gözüksün
                        row.Visible = bothFilled;
                        break;

                    case "Eşleştirilmemiş":
                        // Bu iki sütundan en az biri boşsa gözüksün
                        row.Visible = !bothFilled;
                        break;

                    default:
                        // Başka bir filtre yoksa hepsini göster
                        row.Visible = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Saves the grid's matches for the selected platform, store, category and subcategory.
        /// Nothing is saved unless ValidateSelections passes and the store list and grid were both
        /// loaded for the platform now selected. Because the handler is async void, an exception
        /// thrown inside an awaited save is not returned to a caller.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            if (!ValidateSelections())
                return;

            string platform = comboBox1.Text.Trim();
            string storeName = comboBox2.Text.Trim();
            string category = comboBox3.Text.Trim();
            string subcategory = comboBox4.Text.Trim();

            // Mağaza listesi veya ızgara, seçili platformdan farklı bir platform için yüklendiyse
            // ya da mağaza seçimi geçerli değilse hiçbir kayıt yapılmaz.
            if (!string.Equals(_magazaListesiPlatformu, platform, StringComparison.Ordinal)
                || !string.Equals(_izgaraPlatformu, platform, StringComparison.Ordinal)
                || !(comboBox2.SelectedItem is KeyValuePair<string, string>)
                || !comboBox2.Items.Contains(comboBox2.SelectedItem))
            {
                MessageBox.Show(
                    "Seçili mağaza ya da varyant tablosu seçili platforma ait değil veya henüz yüklenmedi. Kayıt yapılmadı.\r\nLütfen platform, mağaza ve kategoriyi yeniden seçiniz.",
                    "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Each save is awaited before the handler returns, so a second click during a save
            // starts another save on its own.
            if (platform == "Trendyol")
            {
                await KaydetTrendyolVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "Hepsiburada")
            {
                await KaydetHepsiburadaVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "Pazarama")
            {
                await KaydetPazaramaVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "N11")
            {
                await KaydetN11VaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "İdefix")
            {
                await KaydetIdefixVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "ÇiçekSepeti")
            {
                await KaydetCiceksepetiVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "Trendruum")
            {
                await KaydetTrendruumVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else if (platform == "Amazon")
            {
                await KaydetAmazonVaryantEslesmeleri(platform, storeName, category, subcategory);
            }
            else
            {
                MessageBox.Show("Şu anda sadece Trendyol, Hepsiburada, Pazarama veya N11 desteklenmektedir.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
