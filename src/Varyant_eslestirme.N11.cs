/*
 * Builds, fills and saves the N11 variant-matching grid. PopulateN11DataGridAsync maps the
 * supplier category to an N11 category, downloads that category's attributes with the selected
 * store's appkey, makes one column per variant or slicer attribute and loads one row per supplier
 * variant. MatchN11VariantColumn and N11TopluEslesme fill attribute cells from the supplier
 * values. KaydetN11VaryantEslesmeleri rewrites varyant_eslestirme for the same scope in one
 * transaction. The two button handlers delete stored matches and reload the grid. Later steps read
 * back each column's header text and the attribute id kept in its Tag.
 */
using FuzzySharp;
using Google.Apis.Drive.v3.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.Hosting;
using System.Security.AccessControl;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        #region === N11 ÖN VALİDASYONU ===

        /// <summary>
        /// Rebuilds dataGridView1 for N11 and stops with a message at the first missing piece. The
        /// checks are, in order: no category match, no selected store, no stored keys, an empty
        /// appkey, a failed or empty attribute download, and a category without variant or slicer
        /// attributes. Only that last case empties the grid; every earlier return leaves the grid
        /// exactly as it was.
        /// </summary>
        private async Task PopulateN11DataGridAsync(
       string platform,
       string magaza,
       string tedarikci,
       string sizinKategori)
        {
      

            // The populate and save methods both build their connection from this literal. WAL
            // mode lets readers and a writer work side by side, and BusyTimeout=15000 makes a
            // locked database be retried for up to 15 seconds before an error is raised.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // 1) kategori_eslestirme'den pazaryeri_kategori_id bul
            string kategoriId = null;
            // Can stay null. Every row then shows an empty name cell, and the save step stores it
            // as an empty string.
            string kategoriAdi = null;
            // Snapshot of the form's platform counter, taken before the first await. Each later
            // check compares it with _platformSurumu and returns silently if it changed or the
            // form was disposed, so an HTTP response arriving after the user switched platform is
            // dropped instead of shown.
            int surum = _platformSurumu;

            using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // LIMIT 1 takes a single mapping even if several rows match the four keys. There
                // is no ORDER BY, so SQLite decides which of them is returned.
                string katSql = @"
SELECT pazaryeri_kategori_id, pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1";

                using (var cmd = new System.Data.SQLite.SQLiteCommand(katSql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            object id = reader["pazaryeri_kategori_id"];
                            object ad = reader["pazaryeri_kategorisi"];

                            // A NULL column comes back as DBNull.Value rather than null, so both
                            // are checked. kategoriId stays null when the column is NULL or no row
                            // matched, and the next check treats both cases as a missing mapping.
                            if (id != null && id != DBNull.Value)
                                kategoriId = id.ToString();

                            if (ad != null && ad != DBNull.Value)
                                kategoriAdi = ad.ToString();
                        }
                    }
                }
            }

            // Kategori eşleştirme yoksa dur
            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                MessageBox.Show(
                    "Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // 2) ✅ Seçili N11 mağazasının appKey/appSecret bilgisini oku
            if (!(comboBox2.SelectedItem is KeyValuePair<string, string> mag))
            {
                MessageBox.Show("N11 mağaza seçimi bulunamadı.");
                return;
            }

            // The selected pair's Value is the store name used as the key into _n11MagazaKeyleri.
            // It is separate from the magaza argument used in the SQL lookups.
            string magazaAdi = mag.Value;
            if (string.IsNullOrWhiteSpace(magazaAdi) || !_n11MagazaKeyleri.TryGetValue(magazaAdi, out var n11Keys))
            {
                MessageBox.Show("Seçili N11 mağazasının appKey/appSecret bilgileri bulunamadı.");
                return;
            }

            // Item1 is the value sent as the appkey header. It is the only part of the stored pair
            // the request below needs.
            if (string.IsNullOrWhiteSpace(n11Keys.Item1))
            {
                MessageBox.Show("N11 appKey boş.");
                return;
            }

            // 3) N11 kategori ATTRIBUTE endpoint: /cdn/category/{categoryId}/attribute
            N11CategoryAttributeResponse attrResp;
            try
            {
                // A new HttpClient is made for this call, and its default headers are cleared so
                // the GET carries only the appkey header added here.
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Clear();
                    http.DefaultRequestHeaders.Add("appkey", n11Keys.Item1);

                    string url = $"https://api.n11.com/cdn/category/{kategoriId}/attribute";

                    HttpResponseMessage response = await http.GetAsync(url);
                    // Re-checked after each await because the user may have switched platform or
                    // closed the form while the request was pending.
                    if (surum != _platformSurumu || IsDisposed) return;

                    string json = await response.Content.ReadAsStringAsync();
                    if (surum != _platformSurumu || IsDisposed) return;

                    // On a non-success status the raw body is put into the message so whatever the
                    // server returned is visible to the user.
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show(
                            "N11 kategori özellikleri alınamadı.\r\n" + json,
                            "Hata",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }

                    // JsonConvert returns null for an empty body or a literal null. The emptiness
                    // check after the try block catches that case.
                    attrResp = JsonConvert.DeserializeObject<N11CategoryAttributeResponse>(json);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, from reading the body or from JSON parsing all land
                // here. If the view is already stale, the error is dropped without any message.
                if (surum != _platformSurumu || IsDisposed) return;

                MessageBox.Show(
                    "N11 kategori özellikleri alınırken hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            if (surum != _platformSurumu || IsDisposed) return;

            // A null response, a null list and an empty list are treated alike; each stops before
            // the grid is touched.
            if (attrResp == null || attrResp.CategoryAttributes == null || attrResp.CategoryAttributes.Count == 0)
            {
                MessageBox.Show("N11 kategori özellikleri boş döndü.");
                return;
            }

            // ✅ Varyant veya slicer olan özellikleri al
            var variantAttributes = attrResp.CategoryAttributes
                .Where(x => x != null && (x.IsVariant || x.IsSlicer))
                .ToList();

            // Only attributes flagged IsVariant or IsSlicer become grid columns, and null entries
            // are skipped. Example: of three attributes where only the second is a variant,
            // exactly one attribute column is built.
            if (variantAttributes.Count == 0)
            {
                MessageBox.Show(
                    "Bu N11 kategorisinde varyant/slicer özelliği bulunamadı.",
                    "Bilgi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Clearing here keeps the grid from still showing the columns and rows of a
                // previously loaded category.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            // ---------------------------------------------
            // DataGridView kolon başlıkları + başlık->attribute_id map
            // ---------------------------------------------
            dataGridView1.AutoGenerateColumns = false;
            // Columns are rebuilt in a fixed order: two read-only category columns, one column per
            // named variant attribute, then the barcode column and the two supplier variant
            // columns. The save method reads these columns by name and by header text.
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CategoryId",
                HeaderText = "N11 Kategori ID",
                ReadOnly = true
            });

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CategoryName",
                HeaderText = "N11 Kategori Adı",
                ReadOnly = true
            });



            // An attribute with a blank name gets no column, so it can never be matched or saved.
            // Example: AttributeId 14 named " Beden " becomes column n11_14 with header Beden and
            // Tag "14"; the save step stores that Tag as the attribute id.
            foreach (var a in variantAttributes)
            {
                string attrId = a.AttributeId.ToString(CultureInfo.InvariantCulture);
                string attrName = (a.AttributeName ?? string.Empty).Trim();

                string colName;
                if (!string.IsNullOrWhiteSpace(attrName))
                {
                    // Benzersiz kolon adı: "n11_<attributeId>"
                    colName = "n11_" + attrId;

                    // Dropdown değerleri varsa ComboBox kolonu ekle; yoksa TextBox ekle
                    var values = a.AttributeValues;
                    // With allowed values the column is a dropdown: it shows each item's value
                    // while the cell holds the item's id. The save step reads the id from the cell
                    // and looks the text back up. Items with blank text are left out of the list.
                    if (values != null && values.Count > 0)
                    {
                        var comboItems = values
                            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.value))
                            .ToList();

                        dataGridView1.Columns.Add(new DataGridViewComboBoxColumn
                        {
                            Name = colName,
                            HeaderText = attrName,
                            Tag = attrId, // attribute id burada
                            DisplayMember = "value",     // ekranda görünen
                            ValueMember = "id",          // kaydedilecek id
                            DataSource = comboItems
                        });
                    }
                    else
                    {
                        // Without a value list the column takes free text; the save step then
                        // stores the typed text with an empty id.
                        dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            Name = colName,
                            HeaderText = attrName,
                            Tag = attrId
                        });
                    }
                }
            }

            // En sağa "Varyant Barkodu" ekle
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "varyant_barkod",
                HeaderText = "Varyant Barkodu"
            });

            // These two columns hold the supplier's own variant values. MatchN11VariantColumn
            // copies them into attribute columns, and the save step stores them as sizin_varyant_1
            // and sizin_varyant_2.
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

            // ---------------------------------------------
            // urun_varyantlari'ndan tedarikçi ve kategoriye ait varyantları getir
            // ---------------------------------------------
            using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Rows are selected only by supplier and category path, not by platform or store.
                // Ordering by barcode keeps the row order stable between loads.
                string varSql = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod";

                using (var cmd = new System.Data.SQLite.SQLiteCommand(varSql, conn))
                {
                  
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@katYolu", sizinKategori);

                    using (var dr = (System.Data.SQLite.SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await dr.ReadAsync())
                        {
                            // Each variant row repeats the same N11 category id and name, so every
                            // saved row carries them. NULL database values leave the cell empty
                            // instead of writing DBNull's text.
                            int rowIdx = dataGridView1.Rows.Add();
                            var row = dataGridView1.Rows[rowIdx];

                            row.Cells["CategoryId"].Value = kategoriId;
                            row.Cells["CategoryName"].Value = kategoriAdi;

                            // varyant_barkod kontrolü
                            if (dr["varyant_barkod"] != DBNull.Value)
                                row.Cells["varyant_barkod"].Value = dr["varyant_barkod"].ToString();

                            // varyant değerlerini ilgili hücrelere yazma
                            if (dr["varyant_degeri_1"] != DBNull.Value)
                                row.Cells["varyant_degeri_1"].Value = dr["varyant_degeri_1"].ToString();

                            if (dr["varyant_degeri_2"] != DBNull.Value)
                                row.Cells["varyant_degeri_2"].Value = dr["varyant_degeri_2"].ToString();
                        }
                    }
                }
            }

            // ✅ ComboBox5/ComboBox6 N11 attribute isimlerinden dolur
            // event tetiklenirse kayıt bozmasın diye flag set et
            isCombo5Loading = true;
            isCombo6Loading = true;

            // The finally block clears both loading flags even if rebinding throws, so neither box
            // is left marked as loading.
            try
            {
                // Names are trimmed, blanks are dropped and duplicates are removed
                // case-insensitively, so attributes named Renk and RENK give a single entry. The
                // save step matches the chosen text back to a header with the same
                // case-insensitive rule.
                var attrNames = variantAttributes
                    .Select(x => (x.AttributeName ?? string.Empty).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // ComboBox'ları temizle
                comboBox5.DataSource = null;
                comboBox6.DataSource = null;

                // With no named attributes both boxes stay unbound and empty.
                if (attrNames.Count > 0)
                {
                    // Each box gets its own list copy so the two controls do not share one binding
                    // position and move together. Setting SelectedIndex to -1 undoes the automatic
                    // first-item selection that binding makes.
                    comboBox5.DataSource = attrNames.ToList();
                    comboBox5.SelectedIndex = -1; // boş/desteksiz

                    comboBox6.DataSource = attrNames.ToList();
                    comboBox6.SelectedIndex = -1; // boş/desteksiz
                }
            }
            finally
            {
                isCombo5Loading = false;
                isCombo6Loading = false;
            }
        }

        /// <summary>
        /// Replaces all stored matches for this platform, store, supplier and category path with
        /// one row per grid row. The success message appears only after the commit.
        /// </summary>
        private async Task KaydetN11VaryantEslesmeleri(
     string platform,
     string magaza,
     string tedarikci,
     string kategoriYolu)
        {
            // The names are taken from the boxes' Text, so typed text is saved as a name even when
            // no column header equals it; its id is then empty.
            string pVar1Name = comboBox5.Text?.Trim(); // örn: "Beden"
            string pVar2Name = comboBox6.Text?.Trim(); // örn: "Renk"

            // Platform varyant attribute id'lerini doğru kaydetmek için header->attr id çöz
            string pVar1Id = null;
            string pVar2Id = null;

            // Every column is compared, and a later match overwrites an earlier one. Non-attribute
            // columns have a null Tag, so choosing a header such as Varyant Barkodu gives a null
            // id that is saved as empty.
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                if (col.HeaderText.Equals(pVar1Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar1Id = col.Tag?.ToString();

                if (col.HeaderText.Equals(pVar2Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar2Id = col.Tag?.ToString();
            }

            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // The delete and all inserts share this transaction. If an exception escapes
                // before Commit, disposing the uncommitted transaction rolls it back and the old
                // matches remain.
                using (var tr = conn.BeginTransaction())
                {
                    // Eski eşleştirmeleri temizle
                    using (var delCmd = new System.Data.SQLite.SQLiteCommand(@"
DELETE FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @katYolu", conn, tr))
                    {
                        delCmd.Parameters.AddWithValue("@platform", platform);
                        delCmd.Parameters.AddWithValue("@magaza", magaza);
                        delCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        delCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        delCmd.ExecuteNonQuery();
                    }

                    // Each row stores the supplier values, the chosen N11 values with their ids,
                    // and the two chosen attribute names with their ids. The attribute names and
                    // ids are the same on every row.
                    string insSql = @"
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

                    using (var insCmd = new System.Data.SQLite.SQLiteCommand(insSql, conn, tr))
                    {
                        // Every grid row becomes one insert, including rows without a barcode,
                        // which are saved with an empty barcode. The new-row placeholder is
                        // skipped if present.
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            if (row.IsNewRow) continue;

                            // Cell values are trimmed and a missing value becomes an empty string,
                            // so these columns receive text rather than NULL.
                            string platKatId = row.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string platKatAdi = row.Cells["CategoryName"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            string varyantBarkod = row.Cells["varyant_barkod"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            string sizinVar1 = row.Cells["varyant_degeri_1"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string sizinVar2 = row.Cells["varyant_degeri_2"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            string esVar1 = string.Empty, esVar1Id = string.Empty;
                            string esVar2 = string.Empty, esVar2Id = string.Empty;

                            // ComboBox5 seçimi varsa ilgili varyant kolonunu bul ve değeri oku
                            if (!string.IsNullOrWhiteSpace(pVar1Name))
                            {
                                // For a dropdown the cell holds the item id; the display text is
                                // found by scanning the cell's items for an N11VariantValueItem
                                // with the same id string. If none matches, esVar1 stays empty
                                // while esVar1Id keeps the id. Example: cell 501 and item {id 501,
                                // value M} save M and 501.
                                var col = FindColumnByHeaderOrName(dataGridView1, pVar1Name);
                                if (col != null)
                                {
                                    var cellValue = row.Cells[col.Index].Value; // ID
                                    if (col is DataGridViewComboBoxColumn)
                                    {
                                        string selectedId = cellValue?.ToString();
                                        esVar1Id = selectedId ?? string.Empty;

                                        // ComboBox item üzerinden DİSPLAY DEĞERİNİ al (value)
                                        if (row.Cells[col.Index] is DataGridViewComboBoxCell cb)
                                        {
                                            var item = cb.Items.OfType<object>().FirstOrDefault(x =>
                                            {
                                                if (x is N11VariantValueItem aday) return aday.id == selectedId;
                                                return false;
                                            });

                                            if (item is N11VariantValueItem v)
                                                esVar1 = v.value ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        esVar1 = cellValue?.ToString()?.Trim() ?? string.Empty;
                                        // esVar1Id boş kalır 
                                    }
                                }
                            }

                            // Same lookup for the second chosen attribute. A text column yields
                            // the typed text with an empty id.
                            if (!string.IsNullOrWhiteSpace(pVar2Name))
                            {
                                var col = FindColumnByHeaderOrName(dataGridView1, pVar2Name);
                                if (col != null)
                                {
                                    var cellValue = row.Cells[col.Index].Value; // ID
                                    if (col is DataGridViewComboBoxColumn)
                                    {
                                        string selectedId = cellValue?.ToString();
                                        esVar2Id = selectedId ?? string.Empty;

                                        if (row.Cells[col.Index] is DataGridViewComboBoxCell cb)
                                        {
                                            var item = cb.Items.OfType<object>().FirstOrDefault(x =>
                                            {
                                                if (x is N11VariantValueItem aday) return aday.id == selectedId;
                                                return false;
                                            });

                                            if (item is N11VariantValueItem v)
                                                esVar2 = v.value ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        esVar2 = cellValue?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            // Parameters are cleared and re-added for each row because each row's
                            // values differ, while the command text itself is reused.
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

                            // ✅ ComboBox5/6’dan akan gelen pazarın varyant adları
                            insCmd.Parameters.AddWithValue("@pVar1Name", pVar1Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar1Id", pVar1Id ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Name", pVar2Name ?? string.Empty);
                            insCmd.Parameters.AddWithValue("@pVar2Id", pVar2Id ?? string.Empty);

                            insCmd.ExecuteNonQuery();
                        }
                    }

                    // Reached only after every row was inserted; an exception from any insert
                    // skips both the commit and the success message.
                    tr.Commit();
                }
            }

            MessageBox.Show(
                "N11 varyant eşleştirme kayıtları başarıyla kaydedildi.",
                "Bilgi");
        }



        /// <summary>
        /// Copies each row's supplier value into the first column whose header equals attributeName
        /// under EqualsTrIgnoreCase. Only empty target cells are written, so hand-picked values
        /// stay. A dropdown gets the id of the item whose value matches the text, and stays empty
        /// without a match. A text column takes the trimmed text; other column types are untouched.
        /// </summary>
        private void MatchN11VariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn valueCol = null;

            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(col.HeaderText, attributeName))
                {
                    valueCol = col;
                    break;
                }
            }

            // With no column carrying that header there is nothing to fill.
            if (valueCol == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                // Rows with a null or blank supplier value are skipped, and the value is trimmed
                // before it is matched.
                object varObj = row.Cells[variantColumnName].Value;
                if (varObj == null) continue;

                string variantValue = varObj.ToString().Trim();
                if (string.IsNullOrWhiteSpace(variantValue)) continue;

                var targetCell = row.Cells[valueCol.Index];

                // sadece boş ise yaz
                if (!IsCellEmpty(targetCell)) continue;

                // ComboBox column ise: items içindeki N11VariantValueItem list'inde arayalım
                if (valueCol is DataGridViewComboBoxColumn)
                {
                    if (targetCell is DataGridViewComboBoxCell cb)
                    {
                        var item = cb.Items.OfType<N11VariantValueItem>()
                                  .FirstOrDefault(x => EqualsTrIgnoreCase(x.value, variantValue));

                        if (item != null)
                            cb.Value = item.id;
                    }
                }
                else if (valueCol is DataGridViewTextBoxColumn)
                {
                    targetCell.Value = variantValue;
                }
            }
        }

        /// <summary>
        /// Bulk match driven by form controls. comboBox7 and textBox1 give the source column and
        /// value, and comboBox8 and textBox2 give the target column and value. MatchRowsByValue
        /// returns an update count; only a positive count is passed to SaveSmartMemory. The filter
        /// is reapplied on every path that passes the checks.
        /// </summary>
        private void N11TopluEslesme()
        {
            string magazaSectionName = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(magazaSectionName))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            string magazaDegeri = textBox1.Text?.Trim();
            string pazarDegeri = textBox2.Text?.Trim();

            if (string.IsNullOrEmpty(pazarDegeri))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }



            // 1️⃣ textBox1 boşsa kaynak sütundaki boş hücrelere textBox2 yaz, textBox1'i ve değişkeni güncelle
            if (string.IsNullOrEmpty(magazaDegeri))
            {
                // This fill runs before comboBox8 is checked, so an empty target column still
                // leaves the source cells and textBox1 changed. textBox1 is updated even when no
                // source column is found. Example: textBox1 empty and textBox2 "Siyah" turn every
                // empty source cell into Siyah and make Siyah the source value.
                var kaynakCol2 = FindColumnByHeaderOrName(dataGridView1, magazaSectionName);
                if (kaynakCol2 != null)
                {
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cellVal = row.Cells[kaynakCol2.Index];
                        if (IsCellEmpty(cellVal))
                            cellVal.Value = pazarDegeri;
                    }
                }
                textBox1.Text = pazarDegeri;
                magazaDegeri = pazarDegeri;
            }

            string hedefProp = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(hedefProp))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            // The returned count decides whether SaveSmartMemory runs and is shown in the closing
            // message.
            int guncelleme = MatchRowsByValue(
                dataGridView1,
                magazaSectionName,
                magazaDegeri,
                hedefProp,
                pazarDegeri,
                true
            );

            if (guncelleme > 0)
            {
                // The platform is read from comboBox1 only here and passed along with the two
                // column names and both values.
                string platform = comboBox1.Text?.Trim();
                SaveSmartMemory(platform, magazaSectionName, hedefProp, magazaDegeri, pazarDegeri);
            }

            ApplyFilter();

            MessageBox.Show(
                $"N11: Eşleşen satır güncelleme sayısı: {guncelleme}",
                "Bilgi"
            );
        }


        #endregion




        /// <summary>
        /// After confirmation, deletes every stored variant match for the selected platform, store
        /// and supplier across all category paths. This handler connects through the
        /// connectionString field, not the literal used by the populate and save methods.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // 1) Platform / Mağaza / Tedarikçi seçimleri güvenlik kontrolü
            string platform = comboBox1.Text?.Trim();
            string magaza = comboBox2.Text?.Trim();
            string tedarikci = comboBox3.Text?.Trim();
            if (string.IsNullOrEmpty(platform) ||
                string.IsNullOrEmpty(magaza) ||
                string.IsNullOrEmpty(tedarikci))
            {
                MessageBox.Show(
                    "Lütfen Platform, Mağaza ve Tedarikçi seçimlerini yaptığınızdan emin olun.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // The delete runs only when _magazaListesiPlatformu equals the platform text exactly
            // (ordinal, case-sensitive) and a store item is actually selected, so typed store text
            // alone is not enough.
            if (!string.Equals(_magazaListesiPlatformu, platform, StringComparison.Ordinal) || comboBox2.SelectedIndex < 0)
            {
                MessageBox.Show("Seçili mağaza seçili platforma ait değil. Lütfen platformu ve mağazayı yeniden seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 2) Kullanıcı onayı 
            var cevap = MessageBox.Show(
                $"{platform} platformu, {magaza} mağazası ve {tedarikci} tedarikçisine ait TÜM varyant eşleştirmeleri silinecektir.\n\n" +
                "Onaylıyor musunuz?",
                "Silme Onayı",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );
            if (cevap != DialogResult.Yes) return;

            // 3) Silme SQL
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    conn.Open();
                    string delSql = @"DELETE FROM varyant_eslestirme
                                       WHERE platform = @platform
                                         AND magaza = @magaza
                                         AND tedarikci = @tedarikci";
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(delSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@platform", platform);
                        cmd.Parameters.AddWithValue("@magaza", magaza);
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                        // ExecuteNonQuery returns the number of deleted rows, which is 0 when
                        // nothing was stored for this scope.
                        int silinen = cmd.ExecuteNonQuery();
                        MessageBox.Show(
                            $"{silinen} adet varyant eşleştirmesi başarıyla silindi.",
                            "Bilgi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                    }
                }

                // 4) Silindikten sonra grid'i tekrar yükle
                if (comboBox4.SelectedIndex >= 0)
                {
                    // The selection-changed handler is called directly to reload the grid for the
                    // current category. With no category selected, the grid is left as it is.
                    comboBox4_SelectedIndexChanged(comboBox4, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Errors from opening the database, from the delete or from the reload call all
                // end up in this one message.
                MessageBox.Show(
                    "Silme işlemi sırasında hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Same flow as button3_Click but narrowed to the category path in comboBox4's text, which
        /// must also be non-empty. This is the same scope KaydetN11VaryantEslesmeleri clears before
        /// it saves.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            // 1) Platform / Mağaza / Tedarikçi seçimlerini kontrol et
            string platform = comboBox1.Text?.Trim();
            string magaza = comboBox2.Text?.Trim();
            string tedarikci = comboBox3.Text?.Trim();
            string kategori = comboBox4.Text?.Trim();

            if (string.IsNullOrEmpty(platform) ||
                string.IsNullOrEmpty(magaza) ||
                string.IsNullOrEmpty(tedarikci) ||
                string.IsNullOrEmpty(kategori))
            {
                MessageBox.Show(
                    "Lütfen Platform, Mağaza, Tedarikçi ve Kategori seçimlerini yaptığınızdan emin olun.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            if (!string.Equals(_magazaListesiPlatformu, platform, StringComparison.Ordinal) || comboBox2.SelectedIndex < 0)
            {
                MessageBox.Show("Seçili mağaza seçili platforma ait değil. Lütfen platformu ve mağazayı yeniden seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 2) Onay penceresi
            var cevap = MessageBox.Show(
                $"{platform} platformu, {magaza} mağazası, {tedarikci} tedarikçisi ve '{kategori}' kategorisine ait varyant eşleştirmeleri silinecektir.\n\nOnaylıyor musunuz?",
                "Silme Onayı",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );
            if (cevap != DialogResult.Yes) return;

            // 3) Silme SQL
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    conn.Open();
                    string delSql = @"DELETE FROM varyant_eslestirme
                                       WHERE platform = @platform
                                         AND magaza = @magaza
                                         AND tedarikci = @tedarikci
                                         AND kategori_yolu = @kategori";
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(delSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@platform", platform);
                        cmd.Parameters.AddWithValue("@magaza", magaza);
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        // comboBox4 içindeki kategori
                        cmd.Parameters.AddWithValue("@kategori", kategori);

                        int silinen = cmd.ExecuteNonQuery();
                        MessageBox.Show(
                            $"{silinen} adet varyant eşleştirmesi başarıyla silindi.",
                            "Bilgi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                    }
                }

                // 4) Silindikten sonra grid'i tekrar yükle
                if (comboBox4.SelectedIndex >= 0)
                {
                    // Reloads the grid so the deleted matches no longer appear.
                    comboBox4_SelectedIndexChanged(comboBox4, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Silme işlemi sırasında hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Disposal for the form: components is disposed only on an explicit dispose, after which
        /// the base Form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
