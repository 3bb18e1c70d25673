/*
 * Fills two combo boxes with PTT AVM store accounts and saves brand matchings to a local SQLite
 * database. Each loader clears its combo box, fetches raw JSON through PttavmMagazaManager, and
 * checks after the await that the platform is still the one the list is meant for. It then adds
 * one KeyValuePair per store and records "Ptt Avm" in a marker field: _magazaListesiPlatformu for
 * comboBox2, _kopyaMagazaListesiPlatformu for comboBox5. button1_Click refuses to save unless the
 * comboBox2 marker equals the selected platform, then upserts one row per selected brand inside
 * one transaction and reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        /// <summary>
        /// Loads the store list used for saving matchings; the marker it sets is what button1_Click
        /// checks before writing.
        /// </summary>
        private async Task LoadPttavmMagazaAdlariIntoComboBox2()
        {
            try
            {
                // comboBox2'deki mevcut item'ları temizle:
                comboBox2.Items.Clear();
                // DisplayMember ve ValueMember değerlerini sıfırla
                comboBox2.DisplayMember = "";
                // With both members empty, the combo box shows each item through
                // KeyValuePair.ToString, which gives "[key, value]".
                comboBox2.ValueMember = "";

                var api = new PttavmMagazaManager(new HttpClient());
                string rawJson = await api.FetchRawPttavmMagazaDetailsAsync();
                // The check runs after the request completes. If it fails, the list stays empty
                // and the marker is left unchanged.
                if (!SeciliPlatformMu("Ptt Avm")) return;

                dynamic response = JsonConvert.DeserializeObject(rawJson);
                // A response whose success is not true leaves the list empty, sets no marker and
                // shows no message.
                if (response.success == true)
                {
                    // Other UI handlers may run while the request is pending. Clearing again here
                    // keeps the list limited to this response's stores.
                    comboBox2.Items.Clear(); // Tekrar ComboBox’ı temizle

                    foreach (var magaza in response.magazalar)
                    {
                        // The username is the key and the store name is the visible value. Both
                        // come from the parsed JSON and are turned into strings.
                        string id = magaza.kullanici_adi.ToString();
                        string name = magaza.magaza_adi.ToString();

                        // KeyValuePair'ı tek öğe olarak ekleyin:
                        comboBox2.Items.Add(new KeyValuePair<string, string>(id, name));
                    }

                    _magazaListesiPlatformu = "Ptt Avm";
                }
            }
            catch (Exception ex)
            {
                // Errors are shown only while the platform check still passes; otherwise they are
                // dropped silently.
                if (!SeciliPlatformMu("Ptt Avm")) return;
                MessageBox.Show(
                    "PTTAVM mağaza bilgileri yüklenemedi:\n" + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Same flow as the comboBox2 loader, but for comboBox5 with the KopyaPlatformuMu check and
        /// its own marker. Unlike that loader, it reports a response whose success is not true.
        /// </summary>
        private async Task LoadPttavmMagazaAdlariIntoComboBox5()
        {
            try
            {
                comboBox5.Items.Clear();

                // Eski rastgele değerleri temizlemek için:
                comboBox5.DisplayMember = "";
                comboBox5.ValueMember = "";

                // The client is disposed when the block ends, after the response has been read.
                using (var client = new HttpClient())
                {
                    var api = new PttavmMagazaManager(client);

                    // PTTAVM API'den ham yanıtı al
                    string rawJson = await api.FetchRawPttavmMagazaDetailsAsync();
                    if (!KopyaPlatformuMu("Ptt Avm")) return;

                    // Cevap { success: X, magazalar: [ ... ] } formatına uygunsa parse edelim
                    dynamic response = JsonConvert.DeserializeObject(rawJson);

                    if (response.success == true)
                    {
                        comboBox5.Items.Clear();

                        foreach (var magaza in response.magazalar)
                        {
                            string id = magaza.kullanici_adi.ToString();
                            string name = magaza.magaza_adi.ToString();
                            comboBox5.Items.Add(new KeyValuePair<string, string>(id, name));
                        }

                        _kopyaMagazaListesiPlatformu = "Ptt Avm";
                    }
                    else
                    {
                        MessageBox.Show(
                            "PTTAVM API yanıtı başarısız.",
                            "Hata",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the fetch or the parsing end up here. They are reported only if
                // the copy platform is still PTT AVM.
                if (!KopyaPlatformuMu("Ptt Avm")) return;
                MessageBox.Show(
                    "PTTAVM mağaza bilgileri yüklenemedi:\n" + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // 1) comboBox1: platform
            // 2) comboBox2: mağaza
            // 3) comboBox3: tedarikçi
            // 4) listBox1: çoklu seçimli "sizin_markaniz" listesi
            // 5) textBox2: pazaryeri_markasi

            // 1) Seçilen platform
            if (comboBox1.SelectedItem == null ||
                comboBox2.SelectedItem == null ||
                comboBox3.SelectedItem == null ||
                listBox1.SelectedItems.Count == 0)
            {
                MessageBox.Show(
                    "Lütfen tüm alanları seçin ve en az bir marka seçili olsun.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // Ordinal, case-sensitive comparison. A marker that is null (no successful load yet)
            // or set for another platform never matches, so nothing is written.
            if (!string.Equals(_magazaListesiPlatformu, comboBox1.SelectedItem.ToString(), StringComparison.Ordinal))
            {
                MessageBox.Show(
                    "Seçili mağaza bu platforma ait değil; platformu yeniden seçip mağazayı tekrar seçin.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            string platform = comboBox1.SelectedItem.ToString();

            // 2) Seçilen mağaza
            //   comboBox2'den [Key, Value] değerlerini alıp "magaza" alanına kaydet:
            var selectedMagaza = (KeyValuePair<string, string>)comboBox2.SelectedItem;
            // The store is stored as text in the same "[key, value]" form the combo box displays.
            // Key "ab12" and name "Store" give "[ab12, Store]". The UPDATE matches on this exact
            // string, so changing the format would stop existing rows from matching.
            string magaza = "[" + selectedMagaza.Key + ", " + selectedMagaza.Value + "]";

            // 3) Tedarikçi
            string tedarikci = comboBox3.SelectedItem.ToString();

            // 5) pazaryeri_markası
            string pazaryeriMarkasi = textBox2.Text.Trim();
            // WAL journaling and a 60000 ms busy timeout let the write wait for other connections
            // instead of failing at once.
            var sb = new SQLiteConnectionStringBuilder
            {
                DataSource = "opencartdb.sqlite",
                JournalMode = SQLiteJournalModeEnum.Wal,
                BusyTimeout = 60000,
                Pooling = true
            };

            // The builder's connection string gets the shared-cache option appended as raw text.
            using (var conn = new SQLiteConnection(sb + ";Cache=Shared"))
            {
                conn.Open();
                // All selected brands are written in one transaction. If an exception escapes
                // before Commit, disposing the transaction discards every row from this click.
                using (var tx = conn.BeginTransaction())
                {
                    // 4) listBox1: çoklu seçim
                    foreach (var sizinMarkaniz in listBox1.SelectedItems)
                    {
                        // Önce UPDATE dene:
                        string updateQuery = @"
                            UPDATE marka_eslestirme
                               SET pazaryeri_markasi = @pazaryeriMarkasi
                             WHERE platform        = @platform
                               AND magaza          = @magaza
                               AND tedarikci       = @tedarikci
                               AND sizin_markaniz  = @sizinMarkaniz";

                        // Upsert per brand, keyed on platform, store, supplier and brand. If
                        // brands A and B are selected and only A has a row, A's marketplace brand
                        // is overwritten and B falls through to the INSERT.
                        ExecuteNonQueryWithRetry(conn, updateQuery, cmd =>
                        {
                            cmd.Parameters.AddWithValue("@pazaryeriMarkasi", pazaryeriMarkasi);
                            cmd.Parameters.AddWithValue("@platform", platform);
                            cmd.Parameters.AddWithValue("@magaza", magaza);
                            cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            cmd.Parameters.AddWithValue("@sizinMarkaniz", sizinMarkaniz.ToString());
                        }, 60000, 200);

                        // Eğer hiçbir satır güncellenmediyse INSERT et
                        if (conn.Changes == 0)
                        {
                            // conn.Changes reports the rows changed by the UPDATE just run, so
                            // zero means no row with this key exists yet.
                            string insertQuery = @"
                                INSERT INTO marka_eslestirme
                                    (platform, magaza, tedarikci, sizin_markaniz, pazaryeri_markasi)
                                VALUES
                                    (@platform, @magaza, @tedarikci, @sizinMarkaniz, @pazaryeriMarkasi)";

                            ExecuteNonQueryWithRetry(conn, insertQuery, cmd =>
                            {
                                cmd.Parameters.AddWithValue("@platform", platform);
                                cmd.Parameters.AddWithValue("@magaza", magaza);
                                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                                cmd.Parameters.AddWithValue("@sizinMarkaniz", sizinMarkaniz.ToString());
                                cmd.Parameters.AddWithValue("@pazaryeriMarkasi", pazaryeriMarkasi);
                            }, 60000, 200);
                        }
                    }
                    // Commits only after every selected brand has been processed.
                    tx.Commit();
                }
            }

            // The marketplace brand is trimmed, and an empty text box is saved as an empty string.
            MessageBox.Show(
                "Marka eşleştirme bilgileri başarıyla kaydedildi.",
                "Bilgi",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );

            // Eşleştirme haritasını güncel DB'den tazele:
            // Artık sadece "LoadDataIntoDataGridView" çağırıyoruz.
            LoadDataIntoDataGridView();
        }

    }
}
