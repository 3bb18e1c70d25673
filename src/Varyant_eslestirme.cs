/*
 * Builds and saves the Amazon side of a variant-matching grid. The load method reads the mapped
 * Amazon category for the chosen supplier category from SQLite and checks that the selected store
 * is connected. It then resolves the product type name, downloads that type's JSON schema and
 * turns the axes of its variation_theme into grid columns. The supplier's variant rows are added
 * beneath those columns. Helpers copy supplier values into those columns, one by matching a column
 * header and one in bulk from the form's text boxes. The save method replaces the stored matches
 * for the platform, store, supplier and category in one transaction. Loading and saving are tied
 * together by the column names, by each attribute column's Tag holding the schema key, and by its
 * header text matching comboBox5/comboBox6.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Each failed step shows a message and returns. Failures before the schema is parsed leave
        /// the grid as it was. Columns are all defined before any row is added, because rows are
        /// read back by column name.
        /// </summary>
        private async System.Threading.Tasks.Task PopulateAmazonDataGridAsync(string platform, string magaza, string tedarikci, string sizinKategori)
        {
            // The database file name is relative, so SQLite resolves it against the process's
            // current working directory.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string kategoriId = null;
            string kategoriAdi = null;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // LIMIT 1 without ORDER BY means that if several mapping rows match, one of them
                // is used and which one is not fixed.
                const string qKat = @"
SELECT pazaryeri_kategori_id, pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1";

                using (var cmd = new SQLiteCommand(qKat, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            object pId = reader["pazaryeri_kategori_id"];
                            object pAdi = reader["pazaryeri_kategorisi"];

                            // A NULL id leaves kategoriId null, which the check below treats the
                            // same as having no mapping row at all.
                            if (pId != null && pId != DBNull.Value)
                                kategoriId = pId.ToString();

                            if (pAdi != null && pAdi != DBNull.Value)
                                kategoriAdi = pAdi.ToString();
                        }
                    }
                }
            }

            // A blank id counts as unmapped too, so both the no-row case and the empty-id case end
            // here.
            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                MessageBox.Show(
                    "Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            KeyValuePair<string, string> selectedMagaza;

            // The pattern match fails both for a missing selection and for items of another type.
            // The pair's Value is used as the store id.
            if (comboBox2.SelectedItem is KeyValuePair<string, string> kv)
                selectedMagaza = kv;
            else
            {
                MessageBox.Show("Amazon mağaza seçimi bulunamadı.");
                return;
            }

            string magazaId = selectedMagaza.Value;

            // The store id must be a key in _amazonVaryantMagazalari, otherwise the store is
            // treated as not connected.
            if (string.IsNullOrWhiteSpace(magazaId) || !_amazonVaryantMagazalari.ContainsKey(magazaId))
            {
                MessageBox.Show("Seçili Amazon mağazası bağlı görünmüyor.");
                return;
            }

            // The mapped category id is looked up in the local type table, and the returned name
            // is what the API call below needs.
            string tipAdi = await Services.AmazonYerelDb.TipAdiGetirAsync(kategoriId);
            if (string.IsNullOrWhiteSpace(tipAdi))
            {
                MessageBox.Show("Amazon ürün tipi çözülemedi (kimlik: " + kategoriId + "). Kategori eşleştirme ekranından tip listesini yenileyin.");
                return;
            }

            JObject productTypeSchema;
            try
            {
                // The first token is requested with false. The client also gets a callback that
                // asks for a token with true, passing the captured mid.
                string token = await AmazonMagazaManager.AccessTokenAlAsync(client, magazaId, false);
                string mid = magazaId;
                var api = new Services.AmazonApiClient(token, magazaId, async ct2 => await AmazonMagazaManager.AccessTokenAlAsync(client, mid, true));
                var tip = await api.UrunTipiTanimAsync(tipAdi, System.Threading.CancellationToken.None);
                // The type definition points to its JSON schema through schema.link.resource. If
                // that link is missing, the throw below is caught and reported like any token, API
                // or download error.
                string semaUrl = tip?.SelectToken("schema.link.resource")?.ToString();
                if (string.IsNullOrWhiteSpace(semaUrl))
                    throw new Exception("Tip tanımında şema bağlantısı yok.");
                productTypeSchema = await Services.AmazonApiClient.SemaIndirAsync(semaUrl, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Amazon ürün tipi şeması alınırken hata oluştu: " + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // An empty list means the schema has no usable variation_theme, or none of its axes
            // resolved to a schema property.
            List<KeyValuePair<string, JObject>> variantAttributes = AmazonVaryantAlanlariniCoz(productTypeSchema);

            if (variantAttributes.Count == 0)
            {
                MessageBox.Show(
                    "Bu Amazon ürün tipinde varyant teması (variation_theme) bulunamadı.\nVaryantlar ayrı ürün olarak gönderilir; eşleştirme gerekmez.",
                    "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The grid is emptied so columns and rows from a previously loaded category do not
                // remain.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            // Columns are defined by hand here, and their names (CategoryId, CategoryName,
            // varyant_*) are the keys the save method reads by.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "CategoryId",
                HeaderText = "Amazon Tip ID",
                ReadOnly = true
            });

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "CategoryName",
                HeaderText = "Amazon Ürün Tipi",
                ReadOnly = true
            });

            // Each axis becomes a column named "amazon_" plus its schema key, with the key kept in
            // Tag and the title, or the key if the title is blank, as header. The save method
            // finds these columns by header and reads Tag as the platform attribute id.
            foreach (var attr in variantAttributes)
            {
                string alanId = attr.Key;
                JObject tanim = attr.Value;
                string baslik = tanim?["title"]?.ToString();
                if (string.IsNullOrWhiteSpace(baslik)) baslik = alanId;
                string colName = "amazon_" + alanId;

                // When the schema lists allowed values, a combo column is bound to them with
                // ValueMember id, so the cell value holds the Amazon id while the name is
                // displayed. Otherwise the column is free text.
                List<AmazonVariantValueItem> degerler = AmazonVaryantDegerleriCoz(tanim);
                if (degerler.Count > 0)
                {
                    dataGridView1.Columns.Add(new DataGridViewComboBoxColumn()
                    {
                        Name = colName,
                        HeaderText = baslik,
                        Tag = alanId,
                        DisplayMember = "name",
                        ValueMember = "id",
                        DataSource = degerler
                    });
                }
                else
                {
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn()
                    {
                        Name = colName,
                        HeaderText = baslik,
                        Tag = alanId
                    });
                }
            }

            // The three supplier-side columns are the sources the matching helpers copy from and
            // the fields the save method stores as the user's own values.
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_barkod", HeaderText = "Varyant Barkodu" });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_degeri_1", HeaderText = "1. Varyant" });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_degeri_2", HeaderText = "2. Varyant" });

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Variants are selected by supplier (kaynak_adi) and category path, ordered by
                // barcode so rows appear in a stable order.
                const string qVar = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod";

                using (var cmd = new SQLiteCommand(qVar, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@katYolu", sizinKategori);

                    using (var dr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await dr.ReadAsync())
                        {
                            // Every row gets the same category id and name. NULL database values
                            // leave the cell empty instead of writing a blank string.
                            int rowIndex = dataGridView1.Rows.Add();
                            var newRow = dataGridView1.Rows[rowIndex];

                            newRow.Cells["CategoryId"].Value = kategoriId;
                            newRow.Cells["CategoryName"].Value = kategoriAdi;

                            if (dr["varyant_barkod"] != DBNull.Value)
                                newRow.Cells["varyant_barkod"].Value = dr["varyant_barkod"].ToString();

                            if (dr["varyant_degeri_1"] != DBNull.Value)
                                newRow.Cells["varyant_degeri_1"].Value = dr["varyant_degeri_1"].ToString();

                            if (dr["varyant_degeri_2"] != DBNull.Value)
                                newRow.Cells["varyant_degeri_2"].Value = dr["varyant_degeri_2"].ToString();
                        }
                    }
                }
            }

            // Both loading flags stay true while the two combo boxes are rebound, and the finally
            // block resets them even if binding throws.
            isCombo5Loading = true;
            isCombo6Loading = true;

            try
            {
                // The list holds the same titles used as column headers (trimmed, falling back to
                // the key), with case-insensitive duplicates removed. For example, "Color" and
                // "color" give one entry.
                List<string> uniqAttributeNames = variantAttributes
                    .Select(x =>
                    {
                        string t = x.Value?["title"]?.ToString();
                        return !string.IsNullOrWhiteSpace(t) ? t.Trim() : x.Key;
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Clearing DataSource first ensures that when no names exist, both combos end up
                // empty instead of keeping the previous category's list.
                comboBox5.DataSource = null;
                comboBox6.DataSource = null;

                if (uniqAttributeNames.Count > 0)
                {
                    // Each combo gets its own copy of the list. Binding both to one list object
                    // would share a single currency position in the form's BindingContext, so
                    // choosing in one combo would move the other. SelectedIndex -1 leaves nothing
                    // preselected.
                    comboBox5.DataSource = uniqAttributeNames.ToList();
                    comboBox5.SelectedIndex = -1;

                    comboBox6.DataSource = uniqAttributeNames.ToList();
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
        /// Splits every variation_theme value on '/' into axis names and maps each to a property of
        /// the schema, returning (key, definition) pairs in first-seen order without duplicates.
        /// For example, with themes "SIZE_NAME/COLOR_NAME" and "COLOR_NAME/STYLE_NAME" whose
        /// stripped names exist as properties, the result is size, color and style. Color is not
        /// added twice.
        /// </summary>
        private static List<KeyValuePair<string, JObject>> AmazonVaryantAlanlariniCoz(JObject sema)
        {
            var sonuc = new List<KeyValuePair<string, JObject>>();
            var goruldu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            JObject properties = sema?["properties"] as JObject;
            if (properties == null) return sonuc;

            JObject themeNode = properties["variation_theme"] as JObject;
            // Two schema shapes are accepted. One is an array whose items carry name.enum, tried
            // first. The other is a plain enum on the variation_theme node itself.
            JArray temalar = themeNode?.SelectToken("items.properties.name.enum") as JArray
                ?? themeNode?["enum"] as JArray;
            if (temalar == null || temalar.Count == 0) return sonuc;

            foreach (JToken tema in temalar)
            {
                // A null theme token becomes an empty string, and RemoveEmptyEntries drops empty
                // pieces such as those produced by "A//B" or a trailing '/'.
                string[] eksenler = (tema?.ToString() ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ham in eksenler)
                {
                    string ad = ham.Trim().ToLowerInvariant();
                    // The "_name" suffix is stripped, so "COLOR_NAME" becomes "color" and is
                    // looked up as the property "color".
                    if (ad.EndsWith("_name")) ad = ad.Substring(0, ad.Length - 5);
                    // goruldu holds resolved property keys. Here it skips an axis already taken
                    // under its own name, and the Add below rejects a key already taken through
                    // the prefix search.
                    if (ad.Length == 0 || goruldu.Contains(ad)) continue;

                    JObject alan = properties[ad] as JObject;
                    string anahtar = ad;
                    if (alan == null)
                    {
                        // When there is no exact property, the first property in schema order
                        // whose name starts with the axis name case-insensitively and holds an
                        // object is used. Axes with no such property are skipped.
                        foreach (JProperty p in properties.Properties())
                        {
                            if (!p.Name.StartsWith(ad, StringComparison.OrdinalIgnoreCase)) continue;
                            if (p.Value is JObject po) { alan = po; anahtar = p.Name; break; }
                        }
                    }
                    if (alan == null) continue;

                    if (!goruldu.Add(anahtar)) continue;
                    sonuc.Add(new KeyValuePair<string, JObject>(anahtar, alan));
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Reads the allowed values of one attribute definition, trying the item value's enum, then
        /// its first anyOf enum, then a top-level enum, and takes enumNames from the same three
        /// places. Names are paired with ids by position. For example, enum ["S","M"] with
        /// enumNames ["Small"] gives S/Small and M/M. Blank ids are skipped, and a null definition
        /// or missing enum returns an empty list.
        /// </summary>
        private static List<AmazonVariantValueItem> AmazonVaryantDegerleriCoz(JObject tanim)
        {
            var sonuc = new List<AmazonVariantValueItem>();
            if (tanim == null) return sonuc;

            JArray ids = tanim.SelectToken("items.properties.value.enum") as JArray
                ?? tanim.SelectToken("items.properties.value.anyOf[0].enum") as JArray
                ?? tanim["enum"] as JArray;
            JArray names = tanim.SelectToken("items.properties.value.enumNames") as JArray
                ?? tanim.SelectToken("items.properties.value.anyOf[0].enumNames") as JArray
                ?? tanim["enumNames"] as JArray;
            if (ids == null) return sonuc;

            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i]?.ToString();
                if (string.IsNullOrWhiteSpace(id)) continue;
                string ad = (names != null && i < names.Count) ? names[i]?.ToString() : null;
                if (string.IsNullOrWhiteSpace(ad)) ad = id;
                sonuc.Add(new AmazonVariantValueItem { id = id, name = ad });
            }

            return sonuc;
        }

        /// <summary>
        /// Finds the first grid column whose header equals attributeName according to
        /// EqualsTrIgnoreCase and copies each row's supplier value from variantColumnName into it.
        /// Target cells that IsCellEmpty reports as filled are left alone, so earlier manual or
        /// automatic matches are kept.
        /// </summary>
        private void MatchAmazonVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn matchedColumn = null;

            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(col.HeaderText, attributeName))
                {
                    matchedColumn = col;
                    break;
                }
            }

            if (matchedColumn == null) return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                object variantObj = row.Cells[variantColumnName].Value;
                if (variantObj == null) continue;

                string variantValue = variantObj.ToString().Trim();
                if (string.IsNullOrWhiteSpace(variantValue)) continue;

                DataGridViewCell targetCell = row.Cells[matchedColumn.Index];

                if (!IsCellEmpty(targetCell)) continue;

                // In a combo column the supplier value must equal an item's display name. Its id
                // is then stored as the cell value, and a value with no matching name leaves the
                // cell empty.
                if (matchedColumn is DataGridViewComboBoxColumn comboCol)
                {
                    if (targetCell is DataGridViewComboBoxCell comboCell)
                    {
                        var item = comboCell.Items.OfType<AmazonVariantValueItem>()
                            .FirstOrDefault(x => EqualsTrIgnoreCase(x.name, variantValue));

                        if (item != null)
                            comboCell.Value = item.id;
                    }
                }
                else if (matchedColumn is DataGridViewTextBoxColumn)
                {
                    // Text columns take the trimmed supplier value as typed.
                    targetCell.Value = variantValue;
                }
            }
        }

        /// <summary>
        /// Bulk match driven by the form: comboBox7 names the source column, textBox1 the value to
        /// look for, comboBox8 the target column and textBox2 the value to write. The work is done
        /// by MatchRowsByValue with the last argument true. Its count decides whether the rule is
        /// stored through SaveSmartMemory under the category text in comboBox1.
        /// </summary>
        private void AmazonTopluEslesme()
        {
            string kaynakSutun = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(kaynakSutun))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            string hedefDeger = textBox1.Text?.Trim();
            string yazilacakDeger = textBox2.Text?.Trim();

            if (string.IsNullOrEmpty(yazilacakDeger))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // With no lookup value, empty cells of the source column are first filled with the
            // write value, and that value then becomes the lookup value and is shown in textBox1.
            // This step runs before the target column is checked, so it has already happened if
            // the method returns at the next check.
            if (string.IsNullOrEmpty(hedefDeger))
            {
                var kaynakCol = FindColumnByHeaderOrName(dataGridView1, kaynakSutun);
                if (kaynakCol != null)
                {
                    foreach (DataGridViewRow gr in dataGridView1.Rows)
                    {
                        if (gr.IsNewRow) continue;
                        var cell = gr.Cells[kaynakCol.Index];
                        if (IsCellEmpty(cell))
                            cell.Value = yazilacakDeger;
                    }
                }
                textBox1.Text = yazilacakDeger;
                hedefDeger = yazilacakDeger;
            }

            string hedefSutun = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(hedefSutun))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            int eslesen = MatchRowsByValue(dataGridView1, kaynakSutun, hedefDeger, hedefSutun, yazilacakDeger, true);

            if (eslesen > 0)
            {
                string katAdi = comboBox1.Text?.Trim();
                SaveSmartMemory(katAdi, kaynakSutun, hedefSutun, hedefDeger, yazilacakDeger);
            }

            // The filter is reapplied and the count is reported even when no row matched.
            ApplyFilter();
            MessageBox.Show($"Amazon: Eşleşen satır güncelleme sayısı: {eslesen}", "Bilgi");
        }

        /// <summary>
        /// Stores one row per grid row that has a barcode. Each row holds the Amazon type, the
        /// supplier's own two variant values, the values matched for the attributes chosen in
        /// comboBox5/comboBox6 and those attributes' names and schema keys.
        /// </summary>
        private async System.Threading.Tasks.Task KaydetAmazonVaryantEslesmeleri(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            string pVar1Name = comboBox5.Text?.Trim();
            string pVar2Name = comboBox6.Text?.Trim();

            string pVar1Id = null;
            string pVar2Id = null;

            // The attribute key comes from the Tag of a column whose header equals the chosen
            // name. The loop does not stop at a match, so if two headers match, the later column's
            // Tag is used.
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                if (col.HeaderText.Equals(pVar1Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar1Id = col.Tag?.ToString();

                if (col.HeaderText.Equals(pVar2Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    pVar2Id = col.Tag?.ToString();
            }

            string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(connectionString))
            {
                await conn.OpenAsync();

                // The rows for this platform, store, supplier and category are deleted and
                // rewritten inside one transaction. If an exception occurs before Commit,
                // disposing the transaction rolls it back and the previous rows remain.
                using (var trans = conn.BeginTransaction())
                {
                    using (var deleteCmd = new SQLiteCommand(@"
DELETE FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @katYolu", conn, trans))
                    {
                        deleteCmd.Parameters.AddWithValue("@platform", platform);
                        deleteCmd.Parameters.AddWithValue("@magaza", magaza);
                        deleteCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        deleteCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        deleteCmd.ExecuteNonQuery();
                    }

                    using (var insertCmd = new SQLiteCommand(@"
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
)", conn, trans))
                    {
                        // Row values are read through the fixed column names set when the grid was
                        // built. Empty cells become empty strings, never NULL.
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            if (row.IsNewRow) continue;

                            string platKatId = row.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string platKatAdi = row.Cells["CategoryName"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string varyantBarkod = row.Cells["varyant_barkod"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string sizinVar1 = row.Cells["varyant_degeri_1"]?.Value?.ToString()?.Trim() ?? string.Empty;
                            string sizinVar2 = row.Cells["varyant_degeri_2"]?.Value?.ToString()?.Trim() ?? string.Empty;

                            string esVar1 = string.Empty;
                            string esVar1Id = string.Empty;
                            string esVar2 = string.Empty;
                            string esVar2Id = string.Empty;

                            if (!string.IsNullOrWhiteSpace(pVar1Name))
                            {
                                var col = FindColumnByHeaderOrName(dataGridView1, pVar1Name);
                                if (col != null)
                                {
                                    object v = row.Cells[col.Index].Value;
                                    // A combo cell's value is the Amazon id. The display name is
                                    // found by comparing that id with the bound items using
                                    // ordinal equality, and if none matches, the name stays empty
                                    // while the id is still saved.
                                    if (col is DataGridViewComboBoxColumn)
                                    {
                                        string selectedId = v?.ToString();
                                        esVar1Id = selectedId ?? string.Empty;
                                        if (row.Cells[col.Index] is DataGridViewComboBoxCell cb)
                                        {
                                            var match = cb.Items.OfType<object>()
                                                .FirstOrDefault(x => x is AmazonVariantValueItem vi && vi.id == selectedId) as AmazonVariantValueItem;
                                            if (match != null) esVar1 = match.name ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        // Text columns carry no id, so only the trimmed value is
                                        // stored and the id column stays empty.
                                        esVar1 = v?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(pVar2Name))
                            {
                                var col = FindColumnByHeaderOrName(dataGridView1, pVar2Name);
                                if (col != null)
                                {
                                    object v = row.Cells[col.Index].Value;
                                    if (col is DataGridViewComboBoxColumn)
                                    {
                                        string selectedId = v?.ToString();
                                        esVar2Id = selectedId ?? string.Empty;
                                        if (row.Cells[col.Index] is DataGridViewComboBoxCell cb)
                                        {
                                            var match = cb.Items.OfType<object>()
                                                .FirstOrDefault(x => x is AmazonVariantValueItem vi && vi.id == selectedId) as AmazonVariantValueItem;
                                            if (match != null) esVar2 = match.name ?? string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        esVar2 = v?.ToString()?.Trim() ?? string.Empty;
                                    }
                                }
                            }

                            // Rows without a barcode are not saved, although their values were
                            // read above.
                            if (string.IsNullOrWhiteSpace(varyantBarkod)) continue;

                            // One command is reused for every row, so its parameters are cleared
                            // and added again each time.
                            insertCmd.Parameters.Clear();
                            insertCmd.Parameters.AddWithValue("@platform", platform);
                            insertCmd.Parameters.AddWithValue("@magaza", magaza);
                            insertCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            insertCmd.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            insertCmd.Parameters.AddWithValue("@platKatId", platKatId);
                            insertCmd.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            insertCmd.Parameters.AddWithValue("@varyantBarkod", varyantBarkod);
                            insertCmd.Parameters.AddWithValue("@sizinVar1", sizinVar1);
                            insertCmd.Parameters.AddWithValue("@sizinVar2", sizinVar2);
                            insertCmd.Parameters.AddWithValue("@esVar1", esVar1);
                            insertCmd.Parameters.AddWithValue("@esVar1Id", esVar1Id);
                            insertCmd.Parameters.AddWithValue("@esVar2", esVar2);
                            insertCmd.Parameters.AddWithValue("@esVar2Id", esVar2Id);
                            // The chosen attribute names and keys are the same for every inserted
                            // row. A missing choice is stored as an empty string.
                            insertCmd.Parameters.AddWithValue("@pVar1Name", pVar1Name ?? string.Empty);
                            insertCmd.Parameters.AddWithValue("@pVar1Id", pVar1Id ?? string.Empty);
                            insertCmd.Parameters.AddWithValue("@pVar2Name", pVar2Name ?? string.Empty);
                            insertCmd.Parameters.AddWithValue("@pVar2Id", pVar2Id ?? string.Empty);
                            insertCmd.ExecuteNonQuery();
                        }
                    }

                    trans.Commit();
                }
            }

            MessageBox.Show(
                "Amazon varyant eşleştirmeleri kaydedildi.",
                "Bilgi",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
