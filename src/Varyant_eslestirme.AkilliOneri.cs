/*
 * Part of a WinForms form that loads Pazarama store names from a server into a combo box, keeps a
 * per-platform SQLite "smart memory" of value mappings between grid columns, and lets users add
 * Trendyol colors. SaveSmartMemory upserts one mapping at a time. btnAkilliOneri_Click loads the
 * selected platform's mappings with LoadSmartMemoryMap, fills empty target cells in dataGridView1
 * through ApplySmartMemoryToGrid, and then calls ApplyFilter. The shared _platformSurumu field
 * lets the async store load drop results that arrive after the platform changed. New colors are
 * written to a separate SQLite file and then appended to the in-memory sources of the grid's
 * "Renk" combo columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Drive.v3;
using Google.Apis.Util;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using System.Data.SQLite.Generic;
using System.Collections;
using System.Linq.Expressions;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        #region Pazarama mağaza adlarını ComboBox2'ye yükleme
        /// <summary>
        /// Each store becomes a KeyValuePair whose Key is the store name and whose Value is its id.
        /// The combo is only replaced when the server reports success, so a failed call leaves the
        /// previous list in place.
        /// </summary>
        private async Task LoadPazaramaMagazaAdlariIntoComboBox2()
        {
            string url = "https://integration-server.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";

            // Snapshot of the platform version. It is compared after every await, so a response
            // that arrives after the platform changed, or after the form closed, never touches the
            // controls.
            var surum = _platformSurumu;

            try
            {
                // The shared client's headers are cleared before the bearer token is set, so
                // headers left by earlier calls on the same client are not sent again.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                // The body is empty; the token is the only thing the request carries.
                HttpResponseMessage response = await client.PostAsync(url, null);
                // This check comes before EnsureSuccessStatusCode, so a stale request returns
                // quietly instead of raising an error for a platform the user has left.
                if (surum != _platformSurumu || this.IsDisposed) return;
                response.EnsureSuccessStatusCode();
                string jsonResponse = await response.Content.ReadAsStringAsync();
                if (surum != _platformSurumu || this.IsDisposed) return;

                dynamic data = JsonConvert.DeserializeObject(jsonResponse);

                if (data.success == true)
                {
                    comboBox2.Items.Clear();

                    foreach (var magaza in data.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()
                        ));
                    }

                    // Leaves nothing selected, so the user must pick a store explicitly.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Pazarama mağaza bilgileri alınamadı.", "Hata",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                // The catch blocks repeat the staleness check, so errors from abandoned requests
                // are not shown either.
                if (surum != _platformSurumu || this.IsDisposed) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (surum != _platformSurumu || this.IsDisposed) return;
                MessageBox.Show("Pazarama mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
        #region Akıllı hafıza
        /// <summary>
        /// Idempotent thanks to IF NOT EXISTS, so it is run before every save and load. The UNIQUE
        /// constraint allows one target value per (platform, source column, target column, source
        /// value), and the upsert in SaveSmartMemory depends on that constraint.
        /// </summary>
        private void EnsureSmartMemoryTable()
        {
            using (SQLiteConnection conn = new SQLiteConnection(eslestirme_kayitlariConnStr))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS smart_varyant_hafiza (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    platform TEXT NOT NULL,
    source_column TEXT NOT NULL,
    target_column TEXT NOT NULL,
    source_value  TEXT NOT NULL,
    target_value  TEXT NOT NULL,
    created_at TEXT DEFAULT (datetime('now')),
    UNIQUE(platform, source_column, target_column, source_value)
);
CREATE INDEX IF NOT EXISTS idx_smart_varyant_hafiza_lookup
ON smart_varyant_hafiza(platform, source_column, target_column, source_value);
", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Any blank argument makes the call a silent no-op. Values are stored as given, untrimmed;
        /// trimming happens only on load. Saving the same source value twice with targets "A" and
        /// then "B" leaves a single row holding "B" with a refreshed created_at.
        /// </summary>
        private void SaveSmartMemory(string platform, string sourceColumn, string targetColumn, string sourceValue, string targetValue)
        {
            if (string.IsNullOrWhiteSpace(platform)) return;
            if (string.IsNullOrWhiteSpace(sourceColumn)) return;
            if (string.IsNullOrWhiteSpace(targetColumn)) return;
            if (string.IsNullOrWhiteSpace(sourceValue)) return;
            if (string.IsNullOrWhiteSpace(targetValue)) return;

            EnsureSmartMemoryTable();

            using (SQLiteConnection conn = new SQLiteConnection(eslestirme_kayitlariConnStr))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO smart_varyant_hafiza
(platform, source_column, target_column, source_value, target_value)
VALUES
(@platform, @source_column, @target_column, @source_value, @target_value)
ON CONFLICT(platform, source_column, target_column, source_value)
DO UPDATE SET target_value = excluded.target_value, created_at = datetime('now');
", conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@source_column", sourceColumn);
                    cmd.Parameters.AddWithValue("@target_column", targetColumn);
                    cmd.Parameters.AddWithValue("@source_value", sourceValue);
                    cmd.Parameters.AddWithValue("@target_value", targetValue);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// The platform match in SQL uses SQLite's default case-sensitive comparison. The resulting
        /// dictionary ignores case, so rows whose trimmed parts differ only in case merge into one
        /// key, and the last row read wins.
        /// </summary>
        private Dictionary<string, string> LoadSmartMemoryMap(string platform)
        {
            EnsureSmartMemoryTable();

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (SQLiteConnection conn = new SQLiteConnection(eslestirme_kayitlariConnStr))
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT source_column, target_column, source_value, target_value
FROM smart_varyant_hafiza
WHERE platform = @platform;
", conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);

                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string sc = r["source_column"].ToString().Trim();
                            string tc = r["target_column"].ToString().Trim();
                            string sv = r["source_value"].ToString().Trim();
                            string tv = r["target_value"].ToString().Trim();

                            // ApplySmartMemoryToGrid splits on the same "||" separator and skips
                            // any key that does not give exactly three parts.
                            string key = sc + "||" + tc + "||" + sv; // ✅ composite key
                            if (!map.ContainsKey(key)) map.Add(key, tv);
                            else map[key] = tv;
                        }
                    }
                }
            }

            return map;
        }
        /// <summary>
        /// Returns the number of cells written. When both comboBox7 and comboBox8 have text, only
        /// mappings for that exact source/target column pair are applied. Otherwise every mapping
        /// in the map is tried.
        /// </summary>
        private int ApplySmartMemoryToGrid(Dictionary<string, string> map)
        {
            if (map == null || map.Count == 0) return 0;

            // Blank combo text becomes null, so one empty box turns the filter off instead of
            // matching nothing.
            var reqSource = string.IsNullOrWhiteSpace(comboBox7.Text) ? null : comboBox7.Text.Trim();
            var reqTarget = string.IsNullOrWhiteSpace(comboBox8.Text) ? null : comboBox8.Text.Trim();
            bool useReqFilter = !string.IsNullOrWhiteSpace(reqSource) && !string.IsNullOrWhiteSpace(reqTarget);

            int changed = 0;

            foreach (var kv in map)
            {
                string key = kv.Key; // "sourceCol||targetCol||sourceVal"
                string targetVal = kv.Value;

                if (string.IsNullOrWhiteSpace(key)) continue;

                var parts = key.Split(new[] { "||" }, StringSplitOptions.None);
                if (parts.Length != 3) continue; // ✅ artık her zaman 3 olmalı

                string srcCol = (parts[0] ?? "").Trim();
                string tgtCol = (parts[1] ?? "").Trim();
                string srcVal = (parts[2] ?? "").Trim();

                if (string.IsNullOrWhiteSpace(srcCol) || string.IsNullOrWhiteSpace(tgtCol) || string.IsNullOrWhiteSpace(srcVal))
                    continue;

                // ✅ Eğer og combobox seçiliyse: sadece o 2 kolona ait kayıtları uygula
                if (useReqFilter)
                {
                    if (!(srcCol.Equals(reqSource, StringComparison.OrdinalIgnoreCase) &&
                          tgtCol.Equals(reqTarget, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }

                // ✅ kaynak/hedef kolonları HeaderText veya DataPropertyName olarak bul
                DataGridViewColumn srcColumn = FindColumnByHeaderOrName(dataGridView1, srcCol);
                DataGridViewColumn tgtColumn = FindColumnByHeaderOrName(dataGridView1, tgtCol);
                if (srcColumn == null || tgtColumn == null) continue;

                // combobox mı?
                bool srcIsCombo = srcColumn is DataGridViewComboBoxColumn;
                bool tgtIsCombo = tgtColumn is DataGridViewComboBoxColumn;

                int sIdx = srcColumn.Index;
                int tIdx = tgtColumn.Index;

                object tVal = targetVal;

                if (tgtIsCombo)
                {
                    // For combo targets, the stored display name is converted to the combo's
                    // ValueMember value, so the cell holds an id that the column can show.
                    var resolved = TryResolveComboValueId((DataGridViewComboBoxColumn)tgtColumn, targetVal);
                    if (resolved == null) continue; // combobox'a yazarsak görüntülenmeyeceği için hiç yazmıyoruz
                    tVal = resolved;
                }

                // Every row is checked for each mapping, so the cost grows with mappings times
                // rows.
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    if (row.IsNewRow) continue;

                    var c1 = row.Cells[sIdx];
                    if (c1 == null) continue;

                    string c1Text = srcIsCombo
                        ? ((c1.FormattedValue == null ? "" : c1.FormattedValue.ToString()))
                        : ((c1.Value == null ? "" : c1.Value.ToString()));

                    c1Text = (c1Text ?? "").Trim();
                    if (c1Text.Length == 0) continue;
                    // The match is trimmed and ignores case, so a cell "m " matches a stored
                    // source value "M".
                    if (!c1Text.Equals(srcVal, StringComparison.OrdinalIgnoreCase)) continue;

                    var c2 = row.Cells[tIdx];
                    if (c2 == null) continue;

                    // Sadece boş hedef hücrelere yaz
                    string currentVal = c2.Value == null ? "" : c2.Value.ToString();
                    // Because only empty cells are written, values the user entered are never
                    // overwritten. Running the suggestion twice writes nothing the second time.
                    if (!string.IsNullOrWhiteSpace(currentVal)) continue;

                    // Example: key "Beden||Size||M" with value "Medium" fills an empty Size cell
                    // in every row whose Beden shows "m". If Size is a combo column, the cell gets
                    // the id of the item displayed as "Medium".
                    c2.Value = tVal;
                    changed++;
                }
            }

            return changed;
        }
        /// <summary>
        /// Uses reflection over the column's DataSource items. It returns the ValueMember property
        /// of the first item whose trimmed DisplayMember text equals the name, ignoring case. It
        /// returns null when the source is not enumerable, when an item lacks either property, or
        /// when nothing matches.
        /// </summary>
        private object TryResolveComboValueId(DataGridViewComboBoxColumn comboCol, string name)
        {
            if (comboCol == null) return null;
            if (string.IsNullOrWhiteSpace(name)) return null;

            name = name.Trim();

            var ds = comboCol.DataSource as System.Collections.IEnumerable;
            if (ds == null) return null;

            string displayMember = comboCol.DisplayMember;
            string valueMember = comboCol.ValueMember;

            foreach (var item in ds)
            {
                if (item == null) continue;

                var t = item.GetType();
                var pDisp = t.GetProperty(displayMember);
                var pVal = t.GetProperty(valueMember);
                if (pDisp == null || pVal == null) continue;

                var dispVal = pDisp.GetValue(item, null);
                if (dispVal == null) continue;

                if (dispVal.ToString().Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return pVal.GetValue(item, null);
                }
            }

            return null;
        }
        /// <summary>
        /// The platform comes from comboBox1's text. The count returned by ApplySmartMemoryToGrid
        /// is not used, so the user gets no message about how many cells were filled.
        /// </summary>
        private void btnAkilliOneri_Click(object sender, EventArgs e)
        {
            string platform = comboBox1.Text == null ? null : comboBox1.Text.Trim();
            if (string.IsNullOrWhiteSpace(platform))
            {
                MessageBox.Show("Lütfen önce platform seçin.", "Uyarı");
                return;
            }

            // 🔹 Hafızayı platforma göre yükle
            var smartMap = LoadSmartMemoryMap(platform);

            // An empty map means nothing has been saved for this platform, so the grid and filter
            // are left untouched.
            if (smartMap.Count == 0)
            {
                MessageBox.Show("Akıllı hafızada kayıt yok. Önce birkaç eşleştirme yap.", "Bilgi");
                return;
            }

            // 🔹 Hafızayı grid’e uygula
            ApplySmartMemoryToGrid(smartMap);

            // 🔹 En son filtrele (sıra çok önemli)
            ApplyFilter();
        }

        // 🔒 Butonu aktif/pasif yapan fonksiyon
        private void UpdateAkilliOneriButtonState()
        {
            // The button is enabled only when both comboBox5 and comboBox6 have a non-blank
            // SelectedValue. The handlers fire on TextChanged, but they read SelectedValue.
            bool sol =
                comboBox5.SelectedValue != null &&
                !string.IsNullOrWhiteSpace(comboBox5.SelectedValue.ToString());

            bool sag =
                comboBox6.SelectedValue != null &&
                !string.IsNullOrWhiteSpace(comboBox6.SelectedValue.ToString());

            // İkisi de seçiliyse buton aktif olur
            btnAkilliOneri.Enabled = sol && sag;
        }

        // 🔄 comboBox5 değiştiğinde çalışır
        private void comboBox5_TextChanged(object sender, EventArgs e)
        {
            UpdateAkilliOneriButtonState();
        }

        // 🔄 comboBox6 değiştiğinde çalışır
        private void comboBox6_TextChanged(object sender, EventArgs e)
        {
            UpdateAkilliOneriButtonState();
        }
        #endregion
        #region Renk Ekleme
        /// <summary>
        /// Works only when comboBox1's selected item is exactly "Trendyol" (case-sensitive). For
        /// any other platform the color controls are hidden and the box is cleared.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if ((comboBox1.SelectedItem?.ToString() ?? "") != "Trendyol")
            {
                button2.Visible = false;
                textBox3.Visible = false;
                textBox3.Clear();

                MessageBox.Show(
                    "Renk ekleme yalnızca Trendyol için kullanılabilir.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            string yeniRenk = (textBox3.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(yeniRenk))
            {
                MessageBox.Show("Lütfen bir renk giriniz.");
                return;
            }

            // This is a separate database file, resolved against the working directory.
            // BusyTimeout makes a locked database wait up to 15000 ms before failing.
            string dbPath = "Data Source=trendyol_kontrol.sqlite;Version=3;BusyTimeout=15000;";

            using (SQLiteConnection conn = new SQLiteConnection(dbPath))
            {
                conn.Open();

                // OR IGNORE turns a constraint conflict into a silent skip, so "Renk eklendi" is
                // shown even when no row was inserted.
                string insertQuery = "INSERT OR IGNORE INTO renkler (renkler) VALUES (@renk)";
                using (SQLiteCommand cmd = new SQLiteCommand(insertQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@renk", yeniRenk);
                    cmd.ExecuteNonQuery();
                }
            }

            // The grid is updated only after the database write succeeds. An exception from SQLite
            // propagates before this line runs.
            AddRenkToGridComboBoxSources(yeniRenk);

            textBox3.Clear();
            MessageBox.Show("Renk eklendi.");
        }

        /// <summary>
        /// Only combo columns titled "Renk" whose DataSource is a List&lt;AttributeValueItem&gt;
        /// are updated. A name already present, ignoring case, is not added again.
        /// </summary>
        private void AddRenkToGridComboBoxSources(string yeniRenk)
        {
            if (string.IsNullOrWhiteSpace(yeniRenk))
                return;

            yeniRenk = yeniRenk.Trim();

            for (int i = 0; i < dataGridView1.Columns.Count; i++)
            {
                DataGridViewComboBoxColumn cmb = dataGridView1.Columns[i] as DataGridViewComboBoxColumn;

                if (cmb != null && string.Equals(cmb.HeaderText, "Renk", StringComparison.OrdinalIgnoreCase))
                {
                    var source = cmb.DataSource as List<AttributeValueItem>;

                    if (source != null)
                    {
                        bool exists = source.Any(x =>
                            string.Equals(x.Name, yeniRenk, StringComparison.OrdinalIgnoreCase));

                        if (!exists)
                        {
                            // The new id is the list's highest Id plus one: ids 1, 2 and 7 give 8,
                            // and an empty list gives 1. These ids are local to the list and are
                            // not read from the database.
                            int newId = 1;
                            if (source.Count > 0)
                                newId = source.Max(x => x.Id) + 1;

                            source.Add(new AttributeValueItem()
                            {
                                Id = newId,
                                Name = yeniRenk
                            });

                            // The same list is detached and reattached so the column rebinds and
                            // shows the added item. Display and value members are then set again
                            // for the new binding.
                            cmb.DataSource = null;
                            cmb.DataSource = source;
                            cmb.DisplayMember = "Name";
                            cmb.ValueMember = "Id";
                        }
                    }
                }
            }
        }
        #endregion
    }
}
