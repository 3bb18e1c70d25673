/*
 * Drives a chain of selection boxes that ends in the variant-matching grid. Picking a store in
 * comboBox2 loads active sources into comboBox3. Picking a source checks that it has variant rows,
 * then loads its category paths into comboBox4. Picking a category clears the grid, fills it
 * through the matching per-platform method, and restores saved mappings and selections. The async
 * steps capture _platformSurumu first and stop if it has changed or the form is disposed, so a
 * late result never reaches a newer platform's UI. The isCombo3Loading and isCombo4Loading flags
 * stop handlers from running while a box is refilled.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using Google.Apis.Drive.v3;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Table;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using Style = OfficeOpenXml.Style;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Posts with no body to the store-list endpoint and fills comboBox2 with name/id pairs.
        /// Stale-result checks run after each await because the platform can change while a request
        /// is pending.
        /// </summary>
        private async Task LoadMagazaAdlariVeIdIntoComboBox2()
        {
            string url = "https://www.shop-api.example/opencart_pazaryeri_entegrasyonu/" + "fetch_trendyol_magaza_adlari.php";
            int surum = _platformSurumu;
            try
            {
                // client is a shared field, so its default headers are cleared before the bearer
                // token is set for this call.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                HttpResponseMessage response = await client.PostAsync(url, null);
                // A changed _platformSurumu means a newer platform selection has started, so this
                // response is dropped before any status check or UI change.
                if (surum != _platformSurumu || IsDisposed) return;
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                if (surum != _platformSurumu || IsDisposed) return;
                dynamic data = JsonConvert.DeserializeObject(responseBody);
                if (data.success == true)
                {
                    // Items are replaced only when the response reports success; otherwise the old
                    // list stays and a warning is shown.
                    comboBox2.Items.Clear();
                    foreach (var magaza in data.magazalar)
                    {
                        // Key holds the store name and Value the store id;
                        // comboBox2_SelectedIndexChanged later reads only Key.
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    // No store is preselected, so the chain continues only when the user chooses
                    // one.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Mağaza bilgileri alınamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Errors from a stale request are also dropped, so a message from an old platform
                // does not appear after a switch.
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show("Mağaza bilgileri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox2.SelectedItem != null)
            {
                // ComboBox1'den seçilen platform adını al
                string selectedPlatform = comboBox1.SelectedItem?.ToString();

                // ComboBox2'den seçilen mağaza anahtarını al (mağaza adı)
                KeyValuePair<string, string> selectedItem = (KeyValuePair<string, string>)comboBox2.SelectedItem;
                // The store name is passed on, not the id in Value.
                string selectedMagazaKey = selectedItem.Key; // Key: mağaza adı

                // ComboBox3'ü dinamik olarak güncelle
                LoadKaynakAdlariIntoComboBox3(selectedPlatform, selectedMagazaKey);
            }
        }
        /// <summary>
        /// Store and platform only decide whether the list is cleared. The query does not use them,
        /// so every store gets the same list of sources marked 'Aktif'.
        /// </summary>
        private void LoadKaynakAdlariIntoComboBox3(string selectedPlatform, string selectedMagazaKey)
        {
            // Eğer platform boşsa veya mağaza seçilmemişse ComboBox3'ü boşalt
            if (string.IsNullOrEmpty(selectedPlatform) || string.IsNullOrEmpty(selectedMagazaKey))
            {
                comboBox3.DataSource = null;
                comboBox3.SelectedIndex = -1;
                return;
            }

            // Aktif kaynakları getiren SQL sorgusu
            string query = @"
        SELECT kaynak_adi
        FROM urun_kaynaklari
        WHERE aktif_pasif = 'Aktif'
    ";

            List<string> kaynakAdlari = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                // A failed open or read shows a message and returns before comboBox3 is touched,
                // so its previous contents stay.
                try
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Tedarikçi adını al
                                string kaynakAdi = reader["kaynak_adi"].ToString();
                                kaynakAdlari.Add(kaynakAdi);
                            }
                        }
                    }
                    conn.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Kaynak adları yüklenirken hata oluştu: " + ex.Message);
                    return;
                }
            }

            // Yükleme sırasında seçim olayını devre dışı bırak
            comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;

            // ComboBox3'ü yükleme moduna al (flag'i set et)
            isCombo3Loading = true;
            comboBox3.DataSource = kaynakAdlari;
            // Reset to no selection, so categories load only after the user picks a source.
            comboBox3.SelectedIndex = -1;
            isCombo3Loading = false;

            comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;
        }

        /// <summary>
        /// Runs only for a real user pick. A source with no rows in urun_varyantlari is rejected
        /// with a message, and comboBox4 keeps whatever it already showed.
        /// </summary>
        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isCombo3Loading) return;
            if (comboBox3.SelectedIndex < 0) return;

            string selectedValue = comboBox3.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selectedValue)) return;

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                string urunSayisiQuery = @"
            SELECT COUNT(*) 
            FROM urun_varyantlari
            WHERE kaynak_adi = @kaynakAdi
        ";

                using (SQLiteCommand urunSayisiCmd = new SQLiteCommand(urunSayisiQuery, conn))
                {
                    urunSayisiCmd.Parameters.AddWithValue("@kaynakAdi", selectedValue);
                    // SQLite returns COUNT(*) as a 64-bit integer, so the result is cast to long.
                    // For example, a source with 12 variant rows gives 12 and continues, while 0
                    // stops here.
                    long urunSayisi = (long)urunSayisiCmd.ExecuteScalar();

                    if (urunSayisi == 0)
                    {
                        MessageBox.Show("Tedarikçinin xml inde varyantlı ürün bulunmamaktadır!");
                        return;
                    }

                    // Ürün var ise kategori yollarını yükle
                    LoadKategoriYollariIntoComboBox4(selectedValue);
                }

                conn.Close();
            }
        }
        /// <summary>
        /// The flag is set before the empty check so that clearing the box cannot start a grid
        /// fill. Both return paths reset it.
        /// </summary>
        private void LoadKategoriYollariIntoComboBox4(string tedarikci)
        {
            // Hangi SQL'i çalıştırırsak çalıştıralım, seçim event'ini tetiklemesin
            isCombo4Loading = true;

            if (string.IsNullOrWhiteSpace(tedarikci))
            {
                comboBox4.DataSource = null;
                comboBox4.SelectedIndex = -1;
                isCombo4Loading = false;
                return;
            }

            // Uses its own connection string with WAL journaling and a 15000 ms busy timeout, not
            // the shared connectionString.
            string connectionString1 = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            List<string> kategoriYollari = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(connectionString1))
            {
                conn.Open();

                string query = @"
            SELECT DISTINCT kategori_yolu
            FROM urun_varyantlari
            WHERE kaynak_adi = @kaynak
              AND kategori_yolu IS NOT NULL
            ORDER BY kategori_yolu
        ";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                    using (SQLiteDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // NULL is already excluded in SQL. This check and the blank check
                            // after trimming keep empty entries out of the list.
                            if (dr["kategori_yolu"] == DBNull.Value) continue;

                            // DISTINCT works on untrimmed values, so two paths that differ only in
                            // surrounding spaces become the same string here and are both added.
                            string kategoriYolu = dr["kategori_yolu"].ToString().Trim();
                            if (!string.IsNullOrEmpty(kategoriYolu))
                                kategoriYollari.Add(kategoriYolu);
                        }
                    }
                }

                conn.Close();
            }

            // With no paths the box is unbound instead of bound to an empty list.
            if (kategoriYollari.Count == 0)
            {
                comboBox4.DataSource = null;
                comboBox4.SelectedIndex = -1;
            }
            else
            {
                comboBox4.DataSource = kategoriYollari;
                comboBox4.SelectedIndex = -1; // otomatik set olmasın
            }

            isCombo4Loading = false; // <- her durumda kapat
        }

        /// <summary>
        /// Entry point for filling the grid. The four selections are read as trimmed text, and the
        /// grid and variant boxes are cleared before validation, so an incomplete selection leaves
        /// an empty grid.
        /// </summary>
        private async void comboBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isCombo4Loading) return;
            if (comboBox4.SelectedIndex < 0) return;

            int surum = _platformSurumu;
            string platform = comboBox1.Text?.Trim();
            string magaza = comboBox2.Text?.Trim();
            string tedarikci = comboBox3.Text?.Trim();
            string sizinKategori = comboBox4.Text?.Trim();

            IzgaraVeVaryantKutulariniTemizle();
            if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(magaza) ||
                string.IsNullOrEmpty(tedarikci) || string.IsNullOrEmpty(sizinKategori))
                return;

            // Yarış koşulu koruması: mağaza listesi seçili platforma ait değilse ızgarayı doldurma
            if (!string.Equals(_magazaListesiPlatformu, platform, StringComparison.Ordinal))
            {
                // _magazaListesiPlatformu names the platform the store list was loaded for. A
                // mismatch means comboBox2 may still hold another platform's stores.
                MessageBox.Show("Mağaza listesi seçili platforma ait değil. Lütfen platformu yeniden seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Captured before the fill for these three platforms. If the platform changes while
            // they fill, comboBox1_SelectedIndexChanged is re-run so the grid matches the current
            // platform.
            bool korumasizDoldurucu = (platform == "İdefix" || platform == "ÇiçekSepeti" || platform == "Amazon");

            if (platform == "Hepsiburada")
                await PopulateHepsiburadaDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "Trendyol")
                await PopulateTrendyolDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "Pazarama")
                await PopulatePazaramaDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "N11")
                await PopulateN11DataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "İdefix")
                await PopulateIdefixDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "ÇiçekSepeti")
                await PopulateCiceksepetiDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "Trendruum")
                await PopulateTrendruumDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else if (platform == "Amazon")
                await PopulateAmazonDataGridAsync(platform, magaza, tedarikci, sizinKategori);
            else
            {
                // An unrecognized platform name leaves the grid with no columns or rows.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
            }

            // Doldurma sırasında platform değiştiyse eski platformun kayıtlı eşleştirmelerini aktif ızgaraya yazdırma
            if (surum != _platformSurumu || IsDisposed)
            {
                // Korumasız doldurucularda ızgarayı güncel platforma göre tazele
                if (korumasizDoldurucu && !IsDisposed)
                    comboBox1_SelectedIndexChanged(comboBox1, EventArgs.Empty);
                // Saved mappings are not loaded when the platform changed mid-fill, because they
                // would belong to the old platform.
                return;
            }

            // Saved variant mappings go into the grid first, and each later step is skipped if the
            // platform changed during the await before it.
            await LoadSavedVariantEslestirmeleriAsync(platform, magaza, tedarikci, sizinKategori);
            if (surum != _platformSurumu || IsDisposed) return;

            // Boxes 7 and 8 are loaded before their saved selections are restored.
            LoadComboBoxes7And8();
            await LoadSavedComboBoxSelectionsAsync(platform, magaza, tedarikci, sizinKategori);
            if (surum != _platformSurumu || IsDisposed) return;
            // _izgaraPlatformu is updated only after every step has finished without a platform
            // change.
            _izgaraPlatformu = platform;
        }
    }
}
