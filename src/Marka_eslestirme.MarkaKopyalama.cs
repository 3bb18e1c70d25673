/*
 * Copies brand-matching rows from one store to another within the same platform and supplier,
 * refreshes the supplier list when the target store changes, and loads Pazarama store names from a
 * remote endpoint into the source store list. The copy handler checks the combo box selections and
 * then works in one SQLite transaction: it confirms the source has rows, deletes the target's
 * rows, and re-inserts each source row under the target store. The fields _magazaListesiPlatformu
 * and _kopyaMagazaListesiPlatformu record which platform each store list was loaded for. The copy
 * refuses to run unless they match the currently chosen platforms, and the Pazarama loader sets
 * the first one only after filling comboBox2.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Marka_eslestirme : Form
    {
        private void button2_Click(object sender, EventArgs e)
        {
            richTextBox1.Clear();
            richTextBox1.AppendText("✅ İşlem başlatılıyor...\r\n\r\n");

            // The source selection is read from comboBox1–3 as platform, store and supplier, but
            // the target uses comboBox6, comboBox5 and comboBox4 in that same order, so the target
            // boxes are numbered in reverse.
            string platformAsil = comboBox1.Text.Trim();
            string magazaAsil = comboBox2.Text.Trim();
            string tedarikciAsil = comboBox3.Text.Trim();

            string platformKopya = comboBox6.Text.Trim();
            string magazaKopya = comboBox5.Text.Trim();
            string tedarikciKopya = comboBox4.Text.Trim();

            // Koşul: platform ve tedarikçi aynı olmak zorunda, mağaza farklı olabilir.
            if (platformAsil != platformKopya || tedarikciAsil != tedarikciKopya)
            {
                MessageBox.Show("Sadece aynı platform ve aynı tedarikçinin ayarları kopyalanabilir.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Seçili mağazalar listeden gelmiş olmalı ve listeler seçili platforma ait olmalı.
            if (comboBox2.SelectedItem == null || comboBox5.SelectedItem == null ||
                !string.Equals(_magazaListesiPlatformu, platformAsil, StringComparison.Ordinal) ||
                !string.Equals(_kopyaMagazaListesiPlatformu, platformKopya, StringComparison.Ordinal))
            {
                MessageBox.Show("Seçili mağazalar bu platforma ait değil; platformları yeniden seçip mağazaları tekrar seçin.",
                    "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Aynı mağaza kendisine kopyalanamaz
            if (magazaAsil == magazaKopya)
            {
                // Without this guard, the delete below would remove the source rows themselves.
                // The select would then find nothing, and the commit would leave the store empty.
                MessageBox.Show("Aynı platform, mağaza ve tedarikçinin verileri kendisine aktarılamaz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any failure inside, including SQLite errors and the cast of COUNT(*), lands in the
            // catch below, which only reports it.
            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();

                    // Veritabanı meşgulken 15 saniyeye kadar bekle.
                    using (var busyCmd = conn.CreateCommand())
                    {
                        busyCmd.CommandText = "PRAGMA busy_timeout = 15000;";
                        busyCmd.ExecuteNonQuery();
                    }

                    // The transaction makes the delete and every insert all-or-nothing: if one
                    // insert fails, the target's deleted rows come back as well.
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Kaynakta veri var mı kontrol et
                        using (var checkCmd = conn.CreateCommand())
                        {
                            checkCmd.Transaction = transaction;
                            checkCmd.CommandText = "SELECT COUNT(*) FROM marka_eslestirme WHERE platform=@p AND magaza=@m AND tedarikci=@t";
                            checkCmd.Parameters.AddWithValue("@p", platformAsil);
                            checkCmd.Parameters.AddWithValue("@m", magazaAsil);
                            checkCmd.Parameters.AddWithValue("@t", tedarikciAsil);

                            // SQLite returns COUNT(*) as a 64-bit integer, so the boxed result is
                            // unboxed to long rather than int.
                            long count = (long)checkCmd.ExecuteScalar();

                            // The count check comes before the delete, so an empty source never
                            // wipes the target's existing matches.
                            if (count == 0)
                            {
                                MessageBox.Show("Kopyalanacak veri bulunamadı, işlem iptal edildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                transaction.Rollback();
                                return;
                            }
                        }

                        // Hedef eski verileri sil
                        using (var deleteCmd = conn.CreateCommand())
                        {
                            deleteCmd.Transaction = transaction;
                            // Clearing the target first means a repeated copy replaces rows
                            // instead of adding duplicates; with 3 source rows and 5 old target
                            // rows, the target ends with exactly 3.
                            deleteCmd.CommandText = "DELETE FROM marka_eslestirme WHERE platform=@p AND magaza=@m AND tedarikci=@t";
                            deleteCmd.Parameters.AddWithValue("@p", platformKopya);
                            deleteCmd.Parameters.AddWithValue("@m", magazaKopya);
                            deleteCmd.Parameters.AddWithValue("@t", tedarikciKopya);
                            deleteCmd.ExecuteNonQuery();
                        }

                        // Verileri çek
                        richTextBox1.AppendText("📥 Marka eşleştirme kayıtları kopyalanıyor...\r\n");

                        using (var selectCmd = conn.CreateCommand())
                        {
                            selectCmd.Transaction = transaction;
                            selectCmd.CommandText = @"
SELECT sizin_markaniz, pazaryeri_markasi, pazaryeri_marka_id
FROM marka_eslestirme
WHERE platform=@p AND magaza=@m AND tedarikci=@t";
                            selectCmd.Parameters.AddWithValue("@p", platformAsil);
                            selectCmd.Parameters.AddWithValue("@m", magazaAsil);
                            selectCmd.Parameters.AddWithValue("@t", tedarikciAsil);

                            // The reader stays open while inserts run on the same connection; the
                            // inserts carry the target store, so they never match this select's
                            // filter and are not read back.
                            using (var reader = selectCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // ToString turns a DBNull column into an empty string, so NULL
                                    // values are copied as empty strings rather than NULL.
                                    string sizinMarkaniz = reader["sizin_markaniz"].ToString();
                                    string pazaryeriMarkasi = reader["pazaryeri_markasi"].ToString();
                                    string pazaryeriMarkaId = reader["pazaryeri_marka_id"].ToString();

                                    // A fresh command is built per row, so the parameters are
                                    // bound anew for each copied record.
                                    using (var insertCmd = conn.CreateCommand())
                                    {
                                        insertCmd.Transaction = transaction;
                                        insertCmd.CommandText = @"
INSERT INTO marka_eslestirme (platform, magaza, tedarikci, sizin_markaniz, pazaryeri_markasi, pazaryeri_marka_id)
VALUES (@p, @m, @t, @sizin, @paz, @pazId)";
                                        insertCmd.Parameters.AddWithValue("@p", platformKopya);
                                        insertCmd.Parameters.AddWithValue("@m", magazaKopya);
                                        insertCmd.Parameters.AddWithValue("@t", tedarikciKopya);
                                        insertCmd.Parameters.AddWithValue("@sizin", sizinMarkaniz);
                                        insertCmd.Parameters.AddWithValue("@paz", pazaryeriMarkasi);
                                        insertCmd.Parameters.AddWithValue("@pazId", pazaryeriMarkaId);
                                        insertCmd.ExecuteNonQuery();
                                    }

                                    richTextBox1.AppendText($"✔ Kopyalandı: Sizin='{sizinMarkaniz}', PazarMarka='{pazaryeriMarkasi}', ID='{pazaryeriMarkaId}'\r\n");
                                }
                            }
                        }

                        // Commit happens only after every source row has been inserted; returning
                        // or throwing before this point leaves the transaction uncommitted.
                        transaction.Commit();
                        richTextBox1.AppendText("\r\n🎉 İşlem başarıyla tamamlandı!\r\n");
                    }
                }

                // Shown only on the full success path; the empty-source return skips it, and by
                // this point the connection is already disposed.
                MessageBox.Show("Eski marka eşleştirmeleri silindi ve yeni kopyalar başarıyla kaydedildi.", "Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Commit edilmemiş transaction dispose edilirken geri alınır.
                richTextBox1.AppendText($"\r\n❌ KRİTİK HATA: {ex}\r\n");
                // The message box shows only the message, while the rich text box above gets the
                // full exception text including the stack trace.
                MessageBox.Show($"Hata: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Changing the target store reloads the supplier list for the target side.
        /// </summary>
        private void comboBox5_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox5.SelectedItem != null)
            {
                // Seçilen Platform
                string selectedPlatform = comboBox6.SelectedItem?.ToString();

                // The cast assumes every item in comboBox5 is a KeyValuePair<string, string>; any
                // other item type throws here.
                KeyValuePair<string, string> selectedItem = (KeyValuePair<string, string>)comboBox5.SelectedItem;
                string selectedMagazaKey = selectedItem.Key;

                // ComboBox4'e tedarikçi kaynak adlarını çek
                LoadKaynakAdlariIntoComboBox4(selectedPlatform, selectedMagazaKey);
            }
        }

        /// <summary>
        /// Fills the combo box with the names of the active supplier sources from the "urun_kaynaklari" table.
        /// </summary>
        private void LoadKaynakAdlariIntoComboBox4(string selectedPlatform, string selectedMagazaKey)
        {
            // The platform and store are used only for this emptiness check; the query below does
            // not filter by them.
            if (string.IsNullOrEmpty(selectedPlatform) || string.IsNullOrEmpty(selectedMagazaKey))
            {
                // DataSource is cleared before Items.Clear because a WinForms combo box does not
                // allow its Items to be changed while it is data-bound.
                comboBox4.DataSource = null;
                comboBox4.Items.Clear();
                comboBox4.SelectedIndex = -1;
                return;
            }

            List<string> kaynakAdlari = new List<string>();

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    string sql = @"
        SELECT kaynak_adi
          FROM urun_kaynaklari
         WHERE aktif_pasif = 'Aktif';
    ";
                    using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // İlk (ve tek) sütunu string olarak aldık.
                            kaynakAdlari.Add(reader.GetString(0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Kaynak adları yüklenirken hata oluştu: " + ex.Message,
                                    "Hata",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    // On a load error the box keeps whatever it showed before.
                    return;
                }
            }

            // ComboBox4'e kaynak adlarını yükleyelim.
            comboBox4.DataSource = kaynakAdlari;
            // Binding selects the first entry by default, so the selection is reset and the user
            // must pick a supplier explicitly.
            comboBox4.SelectedIndex = -1;
        }

        /// <summary>
        /// Fills comboBox2 with Pazarama stores, each item keyed by store name with the store id as
        /// its value.
        /// </summary>
        private async Task LoadPazaramaMagazaAdlariIntoComboBox2()
        {
            string magazaFetchUrl = "https://pazar-sunucu.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";

            try
            {
                // Clear any existing headers to allow for retries or re-entry
                client.DefaultRequestHeaders.Clear();

                // Set the authorization header
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                // The POST is sent with no body; the endpoint relies only on the bearer token.
                HttpResponseMessage response = await client.PostAsync(magazaFetchUrl, null);
                // A non-success status throws HttpRequestException, which the first catch handles.
                response.EnsureSuccessStatusCode();

                string jsonResponse = await response.Content.ReadAsStringAsync();

                // Yanıt, yalnızca platform hâlâ Pazarama ise işlenir.
                if (!SeciliPlatformMu("Pazarama")) return;

                dynamic resultObj = JsonConvert.DeserializeObject(jsonResponse);

                // Only an explicit true success flag fills the list; anything else shows the
                // warning and leaves comboBox2 unchanged.
                if (resultObj.success == true)
                {
                    comboBox2.Items.Clear();

                    foreach (var magaza in resultObj.magazalar)
                    {
                        // The display key is the store name (magaza_adi) and the value is the
                        // store id (magaza_id).
                        comboBox2.Items.Add(new KeyValuePair<string, string>(
                            magaza.magaza_adi.ToString(),
                            magaza.magaza_id.ToString()
                        ));
                    }

                    // This is set only after the list is rebuilt, so the copy handler accepts
                    // comboBox2 only when it actually holds Pazarama stores.
                    _magazaListesiPlatformu = "Pazarama";
                    // No store is preselected, so the copy handler's SelectedItem check fails
                    // until the user picks one.
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Pazarama mağaza bilgileri alınamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Errors from a request whose platform is no longer selected are ignored silently,
                // for the same reason as the check after the response.
                if (!SeciliPlatformMu("Pazarama")) return;
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + httpEx.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // This catch also covers JSON and dynamic-binding failures, such as a missing
                // magazalar array.
                if (!SeciliPlatformMu("Pazarama")) return;
                MessageBox.Show("Pazarama mağaza yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
