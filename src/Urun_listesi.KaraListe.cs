/*
 * Handles four jobs for the product grid: bulk deletion of the products matching the current
 * search and filters, right-click row selection, a supplier WHERE clause, and the blacklist
 * (highlighting listed rows and removing selected products from the list). Database work runs
 * inside DbYardim.ArkaPlanda calls, and the dialogs, selection resets and grid repainting come
 * after those awaits. Products are carried as "source|code" strings, which are split again before
 * each per-product statement. The blacklist lives in a separate kara_liste.sqlite file keyed by
 * platform, store and supplier.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi
    {
        /// <summary>
        /// Works in three steps: it collects the matching keys, sums their variants for the warning
        /// text, then deletes both tables' rows in one transaction after a Yes. If the filters
        /// match nothing, it returns without showing any dialog.
        /// </summary>
        private async void MenuHepsiniSil_Click(object sender, EventArgs e)
        {
            var silinecekler = await DbYardim.ArkaPlanda(() =>
            {
                var list = new List<string>();
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The query starts with WHERE 1=1 so that the search clause and the
                        // multi-filter clause can each be appended as text that begins with AND.
                        string extraWhere = BuildSearchWhereSql();
                        cmd.CommandText = @"
                SELECT urun_kodu, kaynak_adi
                FROM urun_tablosu
                WHERE 1=1
                " + extraWhere + @"
                " + BuildMultiFilterWhereSql(cmd);
                        if (!string.IsNullOrWhiteSpace(_searchText) && !string.IsNullOrWhiteSpace(_searchColumn))
                        {
                            // The search text is wrapped in % on both sides, so "abc" is bound as
                            // "%abc%", the SQL wildcard form for matching anywhere in the value.
                            cmd.Parameters.AddWithValue("@q", "%" + _searchText + "%");
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string kod = reader["urun_kodu"]?.ToString();
                                string kaynak = reader["kaynak_adi"]?.ToString();
                                // Rows with a blank code or blank source are skipped here, so they
                                // are neither counted nor deleted.
                                if (!string.IsNullOrWhiteSpace(kod) && !string.IsNullOrWhiteSpace(kaynak))
                                {
                                    // Keys are joined as source then code, so source "X" and code
                                    // "123" become "X|123", which is the order the later loops
                                    // split them back into.
                                    list.Add(kaynak + "|" + kod);
                                }
                            }
                        }
                    }
                }
                return list;
            });

            if (silinecekler.Count == 0) return;

            // This count only feeds the confirmation message; nothing has been deleted yet.
            int toplamVaryantSayisi = await DbYardim.ArkaPlanda(() =>
            {
                int vSayac = 0;
                using (var conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM urun_varyantlari WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                        // Both parameters are added once, and the loop only overwrites their
                        // values, so one command serves every product.
                        cmd.Parameters.AddWithValue("@kod", "");
                        cmd.Parameters.AddWithValue("@kaynak", "");

                        foreach (var item in silinecekler)
                        {
                            var parts = item.Split('|');
                            // Only keys that split into exactly two parts are counted; the delete
                            // loop applies the same test, so the count and the deletion cover the
                            // same keys.
                            if (parts.Length == 2)
                            {
                                cmd.Parameters["@kaynak"].Value = parts[0];
                                cmd.Parameters["@kod"].Value = parts[1];
                                object sonuc = cmd.ExecuteScalar();
                                // A null scalar counts as zero, and the per-product counts are
                                // summed: three products with 2, 0 and 5 variants give 7.
                                vSayac += Convert.ToInt32(sonuc ?? 0);
                            }
                        }
                    }
                }
                return vSayac;
            });

            string uyariMesaji = string.Format(
                "Listelenen toplam {0} ürün ve bu ürünlere ait {1} varyant veritabanından silinecektir.\n\n" +
                "Lütfen aşağıdaki uyarıları dikkate alınız:\n" +
                "• Bu işlem kalıcıdır ve tüm liste için geçerli olup geri alınamaz.\n" +
                "• Eğer bu ürünler XML dosyanızda hala mevcutsa, bir sonraki güncellemede veritabanına otomatik olarak tekrar eklenecektir.\n" +
                "• Silme işleminden sonra ürünler XML ile tekrar gelmezse; bağlı mağazalarınızdaki (pazaryeri vb.) mevcut ilanlar stok veya fiyat güncellemesi almayacaktır.\n\n" +
                "Bu riskleri kabul ederek tümünü silme işlemini onaylıyor musunuz?", silinecekler.Count, toplamVaryantSayisi);

            // The second button (No) is the default, so pressing Enter does not start the
            // deletion.
            var result = MessageBox.Show(uyariMesaji, "Kalıcı Tümünü Silme Onayı",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                try
                {
                await DbYardim.ArkaPlanda(() =>
                {
                    using (var conn = new SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        // All deletes share one transaction, so a failure anywhere skips Commit
                        // and the transaction is rolled back when it is disposed, leaving every
                        // product in place.
                        using (var transaction = conn.BeginTransaction())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.Parameters.AddWithValue("@kod", "");
                            cmd.Parameters.AddWithValue("@kaynak", "");

                            foreach (var item in silinecekler)
                            {
                                var parts = item.Split('|');
                                if (parts.Length == 2)
                                {
                                    cmd.Parameters["@kaynak"].Value = parts[0];
                                    cmd.Parameters["@kod"].Value = parts[1];

                                    // The same bound pair is reused by swapping only CommandText,
                                    // so each product row and then its variant rows are deleted
                                    // for the same source and code.
                                    cmd.CommandText = "DELETE FROM urun_tablosu WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                                    cmd.ExecuteNonQuery();
                                    cmd.CommandText = "DELETE FROM urun_varyantlari WHERE urun_kodu = @kod AND kaynak_adi = @kaynak";
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                    }
                });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ürünler silinirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On failure it returns before the selection reset and refresh, so the grid
                    // and the checked products stay as they were.
                    return;
                }

                // Deleted products may still be in the selection set, so it is emptied and the
                // header box unchecked before the page is reloaded.
                _seciliUrunKodlari.Clear();
                _headerCheckBox.Checked = false;
                await RefreshPagingAsync();
            }
        }
        // ── Satır seçme: CellMouseUp ile sağ tık menüsü ──
        private void dataGridView1_CellMouseUp(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Without a context menu there is nothing to show, so the handler does nothing.
            if (_gridContextMenu == null) return;

            // Header cells report index -1, so only right-clicks on real data cells pass.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (!dataGridView1.Rows[e.RowIndex].IsNewRow)
                {
                    // The clicked row becomes the only selected row, so the menu visibly applies
                    // to that single row.
                    dataGridView1.ClearSelection();
                    dataGridView1.Rows[e.RowIndex].Selected = true;
                    
                    // The menu handlers read the code, source and variant count from these fields;
                    // a missing variant count is stored as "0".
                    _rightClickedUrunKodu = dataGridView1.Rows[e.RowIndex].Cells["urun_kodu"]?.Value?.ToString();
                    _rightClickedKaynakAdi = dataGridView1.Rows[e.RowIndex].Cells["kaynak_adi"]?.Value?.ToString();
                    _rightClickedVaryantSayisi = dataGridView1.Rows[e.RowIndex].Cells["varyant_sayisi"]?.Value?.ToString() ?? "0";

                    // The fields are updated even when the code is blank, but the menu opens only
                    // for a row with a code.
                    if (!string.IsNullOrWhiteSpace(_rightClickedUrunKodu))
                    {
                        _gridContextMenu.Show(Cursor.Position);
                    }
                }
            }
        }

        // ── Seçili tedarikçiye göre filtre yardımcı fonksiyonu ──
        private string BuildSupplierFilterSql(SQLiteCommand cmd)
        {
            // Builds the supplier clause appended to a product query and binds @supplier on the
            // given command, so it should be called once per command.
            string selectedSupplier = "";
            if (comboBox3.InvokeRequired)
            {
                // The combo box is read through Invoke when this runs off the UI thread, for
                // example inside a background query.
                comboBox3.Invoke(new Action(() => { selectedSupplier = comboBox3.SelectedItem?.ToString(); }));
            }
            else
            {
                selectedSupplier = comboBox3.SelectedItem?.ToString();
            }

            if (!string.IsNullOrWhiteSpace(selectedSupplier) && selectedSupplier != "Tedarikçi Bulunamadı." && selectedSupplier != "(Hepsi)")
            {
                cmd.Parameters.AddWithValue("@supplier", selectedSupplier);
                return " AND kaynak_adi = @supplier";
            }
            // A blank value or either placeholder item yields AND 1=0, which matches no rows, so
            // nothing is listed until a real supplier is chosen.
            return " AND 1=0";
        }

        // ── Kara Liste rengi gösterimi ──
        private async Task ColorBlacklistedRows()
        {
            string karaListeConnStr = "Data Source=kara_liste.sqlite;Version=3;";
            // The set ignores case, so grid code "ab12" matches blacklist entry "AB12".
            var karaListeKodlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string platform = comboBox1.SelectedItem?.ToString();
            string magaza = comboBox2.GetItemText(comboBox2.SelectedItem);
            string tedarikci = comboBox3.SelectedItem?.ToString();

            // Without both a platform and a store, it returns before touching any row, so existing
            // colors remain.
            if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(magaza))
                return;

            try
            {
                await DbYardim.ArkaPlanda(() =>
                {
                    using (var conn = new SQLiteConnection(karaListeConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // Only entries for the selected platform, store and supplier are
                            // loaded, so a product blacklisted under another supplier is not
                            // highlighted.
                            cmd.CommandText = @"SELECT urun_kodu FROM kara_liste
                                  WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                            cmd.Parameters.AddWithValue("@p", platform);
                            cmd.Parameters.AddWithValue("@m", magaza);
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    karaListeKodlari.Add(reader["urun_kodu"].ToString());
                                }
                            }
                        }
                    }
                });

                // Every row is repainted, including back to white on black, so a product removed
                // from the blacklist loses its highlight on the next call.
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string kod = row.Cells["urun_kodu"].Value?.ToString();
                        if (!string.IsNullOrEmpty(kod) && karaListeKodlari.Contains(kod))
                        {
                            row.DefaultCellStyle.BackColor = Color.MistyRose;
                            row.DefaultCellStyle.ForeColor = Color.DarkRed;
                        }
                        else
                        {
                            row.DefaultCellStyle.BackColor = Color.White;
                            row.DefaultCellStyle.ForeColor = Color.Black;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the checked products from the blacklist for the selected platform and store,
        /// then clears the selection and recolors the grid.
        /// </summary>
        private async void MenuKaraListeKaldir_Click(object sender, EventArgs e)
        {
            string platform = comboBox1.SelectedItem?.ToString();
            string magaza = comboBox2.GetItemText(comboBox2.SelectedItem);
            if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(magaza))
            {
                MessageBox.Show("Lütfen önce Platform ve Mağaza seçimlerini yapınız.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_seciliUrunKodlari.Count == 0)
            {
                MessageBox.Show("Lütfen kara listeden çıkarmak için ürün seçiniz.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string karaListeConnStr = "Data Source=kara_liste.sqlite;Version=3;";
            var result = MessageBox.Show($"{_seciliUrunKodlari.Count} ürün kara listeden çıkartılacak. Onaylıyor musunuz?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                int silinenSayisi = 0;
                try
                {
                    // A copy of the selection is taken so the background loop does not iterate the
                    // live set.
                    var cikarilacaklar = _seciliUrunKodlari.ToList();

                    await DbYardim.ArkaPlanda(() =>
                    {
                        using (var conn = new SQLiteConnection(karaListeConnStr))
                        {
                            conn.Open();
                            using (var transaction = conn.BeginTransaction())
                            {
                                foreach (var item in cikarilacaklar)
                                {
                                    string[] parts = item.Split('|');
                                    if (parts.Length >= 2)
                                    {
                                        // Only the code part is used, and the delete matches
                                        // platform, store and code, so the entry is removed for
                                        // every supplier under that platform and store.
                                        string uk = parts[1];
                                        using (var cmd = conn.CreateCommand())
                                        {
                                            cmd.CommandText = @"DELETE FROM kara_liste
                                                 WHERE platform = @p AND magaza = @m AND urun_kodu = @uk";
                                            cmd.Parameters.AddWithValue("@p", platform);
                                            cmd.Parameters.AddWithValue("@m", magaza);
                                            cmd.Parameters.AddWithValue("@uk", uk);
                                            // Only codes that actually had a row are counted: with
                                            // 5 selected and 3 blacklisted, the final message
                                            // reports 3.
                                            if (cmd.ExecuteNonQuery() > 0) silinenSayisi++;
                                        }
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                    });

                    // After the commit, the cleared selection is pushed to the visible page and
                    // the colors are rebuilt from the updated blacklist.
                    _seciliUrunKodlari.Clear();
                    _headerCheckBox.Checked = false;
                    ApplySelectionsToCurrentPage();
                    await ColorBlacklistedRows();
                    MessageBox.Show($"{silinenSayisi} ürün kara listeden başarıyla çıkartıldı.", "İşlem Tamam");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Kara listeden çıkarılırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
