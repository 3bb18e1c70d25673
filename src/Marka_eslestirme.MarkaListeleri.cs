/*
 * Drives the brand-matching screen, which pairs brands from a supplier's product data with a
 * marketplace brand name and ID for a given platform and store, and stores each pair in the
 * marka_eslestirme SQLite table. The combo boxes select the platform, the store and the source;
 * their change handlers reload the supplier brand list and the grid of saved pairs.
 * Double-clicking a marketplace brand in listBox2 writes a pair for every supplier brand selected
 * in listBox1. listBox1 is owner-drawn and colours brands that already have a saved pair. The
 * fields _markaYukleSiraNo, _markaListesiPlatformu and _magazaListesiPlatformu discard or block
 * results that belong to an earlier platform or selection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Drawing;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        /// <summary>
        /// Fills listBox1 with the distinct brands stored for the selected source. Being async
        /// void, callers continue as soon as the first await is reached and cannot wait for the
        /// list to fill.
        /// </summary>
        private async void LoadBrandsFromDatabase()
        {
            listBox1.Items.Clear();

            // With no source selected the list is left empty and no query runs.
            if (comboBox3.SelectedItem == null)
            {
                listBox1.Items.Clear();
                listBox1.Invalidate();
                return;
            }

            // Gerekli seçimler yapıldı mı kontrol et
            if (comboBox1.SelectedItem == null || comboBox2.SelectedItem == null)
            {
                listBox1.Items.Clear();
                listBox1.Items.AddRange(new List<string>().ToArray()); // Boşalt
                listBox1.Invalidate();
                return;
            }

            string selectedPazaryeri = comboBox3.SelectedItem.ToString();

            // Each call takes a new sequence number, so that only the most recent call may fill
            // the list once its background query finishes.
            int sira = ++_markaYukleSiraNo;
            // Veritabanı okuması arka planda olsun: UI thread'i alttaki
            // SQLite sorgusu süresince dokunmaz.
            List<string> liste;
            try
            {
                // The lambda captures only the connection string and selectedPazaryeri, which was
                // read from the combo box before the await, so no control is touched from the
                // background work.
                liste = await DbYardim.ArkaPlanda(() =>
                {
                    var brands = new List<string>();
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        string query = @"
                    SELECT DISTINCT marka
                    FROM urun_tablosu
                    WHERE kaynak_adi = @kaynakAdi
                ";
                        using (var command = new SQLiteCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@kaynakAdi", selectedPazaryeri);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string marka = reader["marka"].ToString();
                                    brands.Add(marka);
                                }
                            }
                        }
                    }

                    // Sorted with the default string comparer before being returned, so the list
                    // appears alphabetical rather than in database order.
                    brands.Sort();
                    return brands;
                });
            }
            catch (Exception ex)
            {
                // On a query failure the list stays empty, because it was cleared at the start of
                // the method.
                MessageBox.Show("Veritabanından markalar yüklenirken hata oluştu: " + ex.Message);
                return;
            }
            // A newer call started while this one was awaiting, so this result is stale and is
            // dropped. For example, call 1 takes sira 1, call 2 takes sira 2, and when call 1
            // resumes the counter is 2, so call 1 returns.
            if (sira != _markaYukleSiraNo) return;

            // BeginUpdate/EndUpdate ile toplu ekleme
            listBox1.BeginUpdate();
            listBox1.Items.Clear();
            listBox1.Items.AddRange(liste.ToArray());
            listBox1.EndUpdate();

            listBox1.Invalidate();
        }

        /// <summary>
        /// Returns the distinct supplier brands that already have a saved pair for this platform,
        /// store and source. It runs synchronously on the calling thread and opens its own
        /// connection. On an error it shows a message and returns whatever was read before the
        /// failure, often an empty list.
        /// </summary>
        private List<string> GetMatchedBrands(string platform, string magaza, string tedarikci)
        {
            var matchedBrands = new List<string>();
            using (var connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    string query = @"
                        SELECT DISTINCT sizin_markaniz
                        FROM marka_eslestirme
                        WHERE platform = @platform
                          AND magaza = @magaza
                          AND tedarikci = @tedarikci
                    ";

                    using (var command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@platform", platform);
                        command.Parameters.AddWithValue("@magaza", magaza);
                        command.Parameters.AddWithValue("@tedarikci", tedarikci);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string m = reader["sizin_markaniz"].ToString();
                                matchedBrands.Add(m);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Eşleştirilmiş markalar alınırken hata oluştu: " + ex.Message);
                }
            }
            return matchedBrands;
        }

        /// <summary>
        /// Exact, case-sensitive match against the list from GetMatchedBrands.
        /// </summary>
        private bool IsBrandMatched(string brand, List<string> matchedBrands)
        {
            return matchedBrands.Contains(brand);
        }

        /// <summary>
        /// The brand reload is async and not awaited, so the grid refresh below runs while the
        /// brand query is still pending. The Invalidate here only repaints the current items.
        /// </summary>
        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadBrandsFromDatabase();
            listBox1.Invalidate();
            LoadDataIntoDataGridView();
        }

        // Eşleştirme işleme
        private void ProcessTrendyolBrandEsleme(
            string platform,
            string magaza,
            string tedarikci,
            List<string> markalar,
            string pazaryeriMarkasi,
            string pazaryeriMarkaId)
        {
            // Upserts one row per supplier brand, keyed by platform, store, source and the
            // supplier brand. An existing row has its marketplace name and ID overwritten, and a
            // missing row is inserted. Each statement commits by itself, so if one brand fails the
            // loop stops, the earlier brands stay written and the rest are skipped.
            using (var connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    foreach (var marka in markalar)
                    {
                        string checkQuery = @"
                            SELECT COUNT(*) 
                            FROM marka_eslestirme
                            WHERE platform = @platform
                              AND magaza = @magaza
                              AND tedarikci = @tedarikci
                              AND sizin_markaniz = @marka
                        ";
                        using (var checkCmd = new SQLiteCommand(checkQuery, connection))
                        {
                            checkCmd.Parameters.AddWithValue("@platform", platform);
                            checkCmd.Parameters.AddWithValue("@magaza", magaza);
                            checkCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            checkCmd.Parameters.AddWithValue("@marka", marka);

                            // COUNT(*) is used only as an exists test. Any value above zero takes
                            // the update path, which then rewrites every matching row.
                            int exists = Convert.ToInt32(checkCmd.ExecuteScalar());
                            if (exists > 0)
                            {
                                string updateQuery = @"
                                    UPDATE marka_eslestirme
                                    SET pazaryeri_markasi = @pazaryeriMarkasi,
                                        pazaryeri_marka_id = @pazaryeriMarkaId
                                    WHERE platform = @platform
                                      AND magaza = @magaza
                                      AND tedarikci = @tedarikci
                                      AND sizin_markaniz = @marka
                                ";
                                using (var updateCmd = new SQLiteCommand(updateQuery, connection))
                                {
                                    updateCmd.Parameters.AddWithValue("@platform", platform);
                                    updateCmd.Parameters.AddWithValue("@magaza", magaza);
                                    updateCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                                    updateCmd.Parameters.AddWithValue("@marka", marka);
                                    updateCmd.Parameters.AddWithValue("@pazaryeriMarkasi", pazaryeriMarkasi);
                                    updateCmd.Parameters.AddWithValue("@pazaryeriMarkaId", pazaryeriMarkaId);
                                    updateCmd.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                string insertQuery = @"
                                    INSERT INTO marka_eslestirme
                                    (platform, magaza, tedarikci, 
                                     sizin_markaniz, pazaryeri_markasi, pazaryeri_marka_id)
                                    VALUES
                                    (@platform, @magaza, @tedarikci,
                                     @marka, @pazaryeriMarkasi, @pazaryeriMarkaId)
                                ";
                                using (var insertCmd = new SQLiteCommand(insertQuery, connection))
                                {
                                    insertCmd.Parameters.AddWithValue("@platform", platform);
                                    insertCmd.Parameters.AddWithValue("@magaza", magaza);
                                    insertCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                                    insertCmd.Parameters.AddWithValue("@marka", marka);
                                    insertCmd.Parameters.AddWithValue("@pazaryeriMarkasi", pazaryeriMarkasi);
                                    insertCmd.Parameters.AddWithValue("@pazaryeriMarkaId", pazaryeriMarkaId);
                                    insertCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Veritabanı işlemi sırasında hata oluştu: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Saves the marketplace brand selected in listBox2 against every supplier brand selected
        /// in listBox1.
        /// </summary>
        private void listBox2_DoubleClick(object sender, EventArgs e)
        {
            if (comboBox1.SelectedItem == null || comboBox2.SelectedItem == null || comboBox3.SelectedItem == null
                || listBox1.SelectedItems.Count == 0 || listBox2.SelectedItem == null)
            {
                MessageBox.Show("Lütfen gerekli tüm seçimleri yapın.");
                return;
            }

            // Marka/mağaza listeleri arka planda yükleniyor: hızlı platform
            // değişiminde eski liste bu platforma ait değilse ID kaydetme.
            if (!string.Equals(_markaListesiPlatformu, comboBox1.SelectedItem.ToString(), StringComparison.Ordinal))
            {
                listBox2.Items.Clear();
                brandData.Clear();
                _markaListesiPlatformu = null;
                MessageBox.Show("Marka listesi başka bir platformdan kalmış; markayı bu platform için yeniden arayın.");
                return;
            }
            // The store list is also loaded per platform. The combo box may still hold stores from
            // the previous platform, so the save is refused until the list matches.
            if (!string.Equals(_magazaListesiPlatformu, comboBox1.SelectedItem.ToString(), StringComparison.Ordinal))
            {
                MessageBox.Show("Seçili mağaza bu platforma ait değil; platformu yeniden seçip mağazayı tekrar seçin.");
                return;
            }

            // Seçilen markanın ID'sini almak için brandData'dan
            string selectedBrandName = listBox2.SelectedItem.ToString();
            string selectedBrandId = "";

            // brandData maps a displayed brand name to its marketplace ID. A name in listBox2 that
            // is absent from it cannot be saved without an ID.
            if (brandData.ContainsKey(selectedBrandName))
            {
                selectedBrandId = brandData[selectedBrandName];
            }
            else
            {
                MessageBox.Show("Seçilen markanın ID'si bulunamadı.");
                return;
            }

            string platform = comboBox1.SelectedItem.ToString();
            // comboBox2 items are KeyValuePair objects of store name and store ID. This cast
            // throws if an item of another type is selected.
            var seciliMagaza = (KeyValuePair<string, string>)comboBox2.SelectedItem;
            // The stored store value is the pair's ToString form, "[key, value]". For example,
            // name "A" with ID "5" is stored as "[A, 5]". LoadDataIntoDataGridView filters on
            // comboBox2.Text, so saved rows show in the grid only when that text renders the same
            // string.
            string magaza = seciliMagaza.ToString();
            string tedarikci = comboBox3.SelectedItem.ToString();
            var selectedBrands = new List<string>();
            foreach (var item in listBox1.SelectedItems)
            {
                selectedBrands.Add(item.ToString());
            }

            // The database errors are caught and shown inside this call, so the success message
            // below appears even when the write failed.
            ProcessTrendyolBrandEsleme(platform, magaza, tedarikci, selectedBrands, selectedBrandName, selectedBrandId);

            MessageBox.Show("Veriler işlendi!");
            // Reloads the grid and repaints listBox1 so newly matched brands are drawn in green.
            LoadDataIntoDataGridView();
            listBox1.Invalidate();
        }

        /// <summary>
        /// Paints one listBox1 item. The item's background shows whether the brand already has a
        /// saved pair for the current platform, store and source.
        /// </summary>
        private void listBox1_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when the list has no item to draw, for example when it is empty, so only
            // the background is painted.
            if (e.Index < 0) { e.DrawBackground(); return; }

            string brand = listBox1.Items[e.Index].ToString();
            var pl = comboBox1.SelectedItem?.ToString();
            List<string> matchedBrands;
            // The lookup needs all three selections. Without them no brand counts as matched and
            // every item is drawn in the normal colours.
            if (comboBox1.SelectedItem != null && comboBox2.SelectedItem != null && comboBox3.SelectedItem != null)
            {
                var mg = (KeyValuePair<string, string>)comboBox2.SelectedItem;
                var magazaStr = mg.ToString();
                var tedStr = comboBox3.SelectedItem?.ToString();
                // Runs one database query per painted item, so a full repaint of N visible items
                // issues N queries on the UI thread.
                matchedBrands = GetMatchedBrands(pl, magazaStr, tedStr);
            }
            else
            {
                matchedBrands = new List<string>();
            }

            bool matched = IsBrandMatched(brand, matchedBrands);
            bool selected = ((e.State & DrawItemState.Selected) == DrawItemState.Selected);
            // Matched items use LightGreen, or LimeGreen when selected. Unmatched items use the
            // system window colour, or the highlight colour when selected.
            Brush background = matched
                ? (selected ? Brushes.LimeGreen : Brushes.LightGreen)
                : (selected ? SystemBrushes.Highlight : SystemBrushes.Window);

            // The item area is first cleared to the window colour, then filled with the chosen
            // brush.
            e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
            e.Graphics.FillRectangle(background, e.Bounds);
            // Selected text is drawn white on every selected item, on green as well as on the
            // highlight colour.
            Brush textColor = selected ? Brushes.White : Brushes.Black;
            e.Graphics.DrawString(brand, e.Font, textColor, e.Bounds, StringFormat.GenericDefault);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Loads the sources for the chosen store using only the store name (the pair's Key), not
        /// the "[name, id]" string used in marka_eslestirme. It then reloads the supplier brands.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox2.SelectedItem != null)
            {
                var selectedPazaryeri = comboBox1.SelectedItem?.ToString();
                var selectedMagaza = (KeyValuePair<string, string>)comboBox2.SelectedItem;
                string magazaAdi = selectedMagaza.Key;
                // This is assumed to refill comboBox3. The brand load below reads
                // comboBox3.SelectedItem as it stands after this call.
                LoadKaynakAdlariIntoComboBox3(selectedPazaryeri, magazaAdi);

                LoadBrandsFromDatabase();
                listBox1.Invalidate();
            }
        }

        // DataGridView'e veri yükle
        private void LoadDataIntoDataGridView()
        {
            // Rebuilds the grid from the saved pairs of the current platform, store and source.
            // The three filters come from the combo boxes' trimmed Text, so an empty selection
            // filters on an empty string and normally shows no rows.
            using (var connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    string pazaryeri = comboBox1.Text.Trim();
                    string magaza = comboBox2.Text.Trim();
                    string tedarikci = comboBox3.Text.Trim();

                    string query = @"
                SELECT 
                    platform, 
                    magaza, 
                    tedarikci, 
                    sizin_markaniz, 
                    pazaryeri_markasi, 
                    pazaryeri_marka_id 
                FROM marka_eslestirme
                WHERE platform = @p AND magaza = @m AND tedarikci = @t
            ";
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@p", pazaryeri);
                        command.Parameters.AddWithValue("@m", magaza);
                        command.Parameters.AddWithValue("@t", tedarikci);

                        using (var adapter = new SQLiteDataAdapter(command))
                        {
                            var dataTable = new System.Data.DataTable();
                            adapter.Fill(dataTable);

                            // The grid rows are added by hand rather than bound, so the old rows
                            // must be removed first or each reload would append duplicates.
                            dataGridView1.Rows.Clear(); // Doldurma işlemi başlamadan önce temizleme

                            foreach (System.Data.DataRow row in dataTable.Rows)
                            {
                                dataGridView1.Rows.Add(
                                    row["platform"],
                                    row["magaza"],
                                    row["tedarikci"],
                                    row["sizin_markaniz"],
                                    row["pazaryeri_markasi"],
                                    row["pazaryeri_marka_id"]
                                );

                                // ID hücresinde arka plan ve yazı rengi aynı olsun,
                                // DataGridView ekledikten sonra doğru index’i alın
                                int i = dataGridView1.Rows.Count - 1;
                                // Giving the ID cell the same fore and back colour hides the ID
                                // text while keeping the value in the row.
                                dataGridView1.Rows[i].Cells["pazaryeri_marka_id"].Style.BackColor = Color.LightGray;
                                dataGridView1.Rows[i].Cells["pazaryeri_marka_id"].Style.ForeColor = Color.LightGray;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Veriler yüklenirken hata oluştu: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Deletes the saved pair shown in the clicked row, after confirmation, when the click is
        /// on the eslestirmeyi_sil column.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (dataGridView1.Columns[e.ColumnIndex].Name == "eslestirmeyi_sil")
            {
                var result = MessageBox.Show("Bu kaydı silmek istediğinizden emin misiniz?", "Onay", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    // The row's four key cells are the same key that ProcessTrendyolBrandEsleme
                    // writes with, so the delete removes every row with that key.
                    string platform = dataGridView1.Rows[e.RowIndex].Cells["platform"].Value.ToString();
                    string magaza = dataGridView1.Rows[e.RowIndex].Cells["magaza"].Value.ToString();
                    string tedarikci = dataGridView1.Rows[e.RowIndex].Cells["tedarikci"].Value.ToString();
                    string sizinMarkaniz = dataGridView1.Rows[e.RowIndex].Cells["sizin_markaniz"].Value.ToString();

                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        try
                        {
                            connection.Open();
                            string query = @"
                                DELETE FROM marka_eslestirme
                                WHERE platform = @platform
                                  AND magaza = @magaza
                                  AND tedarikci = @tedarikci
                                  AND sizin_markaniz = @sizinMarkaniz
                            ";
                            using (var command = new SQLiteCommand(query, connection))
                            {
                                command.Parameters.AddWithValue("@platform", platform);
                                command.Parameters.AddWithValue("@magaza", magaza);
                                command.Parameters.AddWithValue("@tedarikci", tedarikci);
                                command.Parameters.AddWithValue("@sizinMarkaniz", sizinMarkaniz);
                                command.ExecuteNonQuery();
                            }

                            // After the delete the grid is reloaded from the database, not edited
                            // in place. listBox1 is not repainted here.
                            LoadDataIntoDataGridView();
                            MessageBox.Show("Kayıt başarıyla silindi.");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Kayıt silinirken hata oluştu: " + ex.Message);
                        }
                    }
                }
            }
        }

        // Marka seçimi: Çift tıklama
        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                string selectedItem = listBox1.SelectedItem.ToString();
                if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "Trendyol")
                {
                    textBox1.Text = selectedItem;
                }
                else if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "Pazarama")
                {
                    textBox4.Text = selectedItem;
                }
                else if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "İdefix")
                {
                    textBox4.Text = selectedItem;
                }
                else if (comboBox1.SelectedItem != null && comboBox1.SelectedItem.ToString() == "Trendruum")
                {
                    textBox4.Text = selectedItem;
                }
            }
        }

        /// <summary>
        /// Fetches the Hepsiburada store list and fills comboBox2 with name and ID pairs.
        /// </summary>
        private async Task LoadHepsiburadaMagazaAdlariVeIdIntoComboBox2()
        {
            try
            {
                // Json veriyi alıyoruz (Hepsiburada Magaza Manager)
                var magazaManager = new HepsiburadaMagazaManager(client);
                string jsonResponse = await magazaManager.FetchRawHepsiburadaMagazaDetailsAsync();

                // Başka bir platform seçildiyse devam etme
                if (!SeciliPlatformMu("Hepsiburada")) return;

                // The response is parsed as dynamic JSON. It is expected to have a boolean success
                // flag and a magazalar array whose items have magaza_adi and magaza_id. Missing
                // members throw at run time and land in the general catch.
                dynamic data = JsonConvert.DeserializeObject(jsonResponse);

                if (data.success == true)
                {
                    // comboBox2 is cleared only on success. On a failed response the previous
                    // store list stays in place.
                    comboBox2.Items.Clear();
                    foreach (var magaza in data.magazalar)
                    {
                        // comboBox2 ile json verileri eşleştirme (text ve id)
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }

                    // Mağaza listesi bu platform için yüklendi (platform hızlı
                    // değiştirilirse eski ID'lerle eşleme kaydedilmez).
                    _magazaListesiPlatformu = "Hepsiburada";
                    // İlk mağazayı otomatik olarak seçsin
                    if (comboBox2.Items.Count > 0)
                    {
                        // Selecting index 0 raises comboBox2_SelectedIndexChanged, which loads the
                        // sources and brands for that store.
                        comboBox2.SelectedIndex = 0;
                    }
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Errors that arrive after the user has left Hepsiburada are not shown, matching
                // the platform check on the success path.
                if (!SeciliPlatformMu("Hepsiburada")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (!SeciliPlatformMu("Hepsiburada")) return;
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
