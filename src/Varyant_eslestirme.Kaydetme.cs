/*
 * Saves the variant matches shown in dataGridView1 into the SQLite table varyant_eslestirme, and
 * holds the selection check and small helpers used by the same form. Each of the three Kaydet...
 * methods reads the variant names chosen in comboBox5 and comboBox6 once and opens
 * opencartdb.sqlite. Inside one transaction it deletes every stored row for the given platform,
 * magaza, tedarikci and kategori_yolu, then inserts one row per grid row, so a failure before
 * Commit leaves the old rows in place. The three methods differ only in where the platform-side
 * variant name and ids come from: the grid column's HeaderText and Tag; the same, with the value
 * id left empty for a column headed "Renk"; or the combo boxes' Text and SelectedValue.
 * FindColumnByHeaderOrName turns a combo box's text into a grid column, and ValidateSelections
 * checks the six combo boxes and lists what is still unselected.
 */
using MySql.Data.MySqlClient;
using Opencart_Pazaryeri_Entegrasyonu;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using FuzzySharp;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Replaces all stored matches for one platform/magaza/tedarikci/kategoriYolu key with the
        /// current grid contents. For each chosen variant name it finds the matching grid column.
        /// It stores the cell's shown text as eslestirilen_varyant_N, and stores the cell's Value
        /// as its id only when the column is a combo box column. The column's HeaderText and Tag
        /// become platform_varyant_N_name and its id.
        /// </summary>
        private async Task KaydetPazaramaVaryantEslesmeleri(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            // Read once, before the loop, so every row uses the same two names; each may equal a
            // column's Name or its HeaderText. A blank selection trims to empty and a null Text
            // stays null, and in both cases that variant's lookup is skipped for every row.
            string eslestirilenVaryant1Name = comboBox5.Text?.Trim();
            string eslestirilenVaryant2Name = comboBox6.Text?.Trim();

            // The relative file name resolves against the process's current directory. WAL
            // journaling and the busy timeout let this writer wait on a locked database for a
            // while instead of failing at once. The other two save methods use the same string.
            string baglantiCumlesi = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(baglantiCumlesi))
            {
                await conn.OpenAsync();
                // The delete and all inserts share this transaction. If any step throws before
                // Commit, disposing the transaction rolls everything back, so the earlier matches
                // for this key are kept instead of being left deleted.
                using (var transaction = conn.BeginTransaction())
                {
                    // Clears every earlier row for this exact four-part key, including rows whose
                    // barcodes no longer appear in the grid. Rows stored under another category,
                    // store or supplier are untouched.
                    string silmeSorgu = @"
DELETE FROM varyant_eslestirme
WHERE platform     = @platform
  AND magaza       = @magaza
  AND tedarikci    = @tedarikci
  AND kategori_yolu= @katYolu;
";
                    using (var cmdDel = new SQLiteCommand(silmeSorgu, conn, transaction))
                    {
                        cmdDel.Parameters.AddWithValue("@platform", platform);
                        cmdDel.Parameters.AddWithValue("@magaza", magaza);
                        cmdDel.Parameters.AddWithValue("@tedarikci", tedarikci);
                        cmdDel.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        cmdDel.ExecuteNonQuery();
                    }

                    string insertSql = @"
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
    @esVar1id,
    @esVar2,
    @esVar2id,

    @pVar1Name,
    @pVar1Id,
    @pVar2Name,
    @pVar2Id
);
";
                    // One command serves every grid row; its parameters are rebuilt per row below,
                    // so no value from the previous row carries over.
                    using (var cmdIns = new SQLiteCommand(insertSql, conn, transaction))
                    {
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            // IsNewRow marks the grid's blank entry row for adding data; without
                            // this skip an all-empty match would be inserted.
                            if (row.IsNewRow) continue;

                            // These column names must exist in the grid. Indexing a missing name
                            // throws, which ends the loop before Commit and so undoes the delete.
                            var platKatIdVar = row.Cells["CategoryId"].Value;
                            var platKatAdiVar = row.Cells["CategoryName"].Value;
                            var barkodVar = row.Cells["varyant_barkod"].Value;
                            var sizinVar1 = row.Cells["varyant_degeri_1"].Value;
                            var sizinVar2 = row.Cells["varyant_degeri_2"].Value;

                            // Null cells become empty strings, so every inserted column gets text.
                            // A numeric CategoryId of 42, for example, is stored as "42".
                            var platKatId = platKatIdVar?.ToString()?.Trim() ?? "";
                            var platKatAdi = platKatAdiVar?.ToString()?.Trim() ?? "";
                            var barkod = barkodVar?.ToString()?.Trim() ?? "";
                            var v1 = sizinVar1?.ToString()?.Trim() ?? ""; // Senin sistemindeki ham değer (örn: "Kırmızı")

                            var v2 = sizinVar2?.ToString()?.Trim() ?? "";

                            // --- 1. Varyant için doldurulacaklar ---
                            var eslestirilenVar1 = "";
                            var eslestirilenVar1Id = "";
                            string pVar1Name = "";
                            string pVar1Id = "";

                            // --- 2. Varyant için doldurulacaklar ---
                            var eslestirilenVar2 = "";
                            var eslestirilenVar2Id = "";
                            string pVar2Name = "";
                            string pVar2Id = "";

                            // ==========================================
                            // 1. VARYANT BULMA MANTIĞI
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant1Name))
                            {
                                // Looks the chosen name up by Name or HeaderText. If no column
                                // matches, all four variant-1 fields stay empty for this row, and
                                // the row is still inserted.
                                DataGridViewColumn eslestirilenCol1 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant1Name);
                                if (eslestirilenCol1 != null)
                                {
                                    // 1. HÜCRE için formatlı görünen (display) metni alıyoruz (örn: "Kırmızı")
                                    var eslestirilenVal1 = row.Cells[eslestirilenCol1.Index].FormattedValue;
                                    if (eslestirilenVal1 != null) eslestirilenVar1 = eslestirilenVal1.ToString().Trim();

                                    // The platform-side variant name is the column header, and its
                                    // id is whatever the column's Tag holds, turned into text. A
                                    // column with no Tag stores an empty id.
                                    pVar1Name = eslestirilenCol1.HeaderText ?? "";
                                    if (eslestirilenCol1.Tag != null) pVar1Id = eslestirilenCol1.Tag.ToString();

                                    // Eğer ComboBoxColumn ise internal değeri alıyoruz (örn: "1")
                                    if (eslestirilenCol1 is DataGridViewComboBoxColumn)
                                    {
                                        // For a combo box column, Value is the item's underlying
                                        // value, not its shown text, so the row keeps both. For
                                        // example, a cell showing a colour name with Value 5
                                        // stores the name in eslestirilen_varyant_1 and "5" in
                                        // eslestirilen_varyant_1_id.
                                        var val = row.Cells[eslestirilenCol1.Index].Value;
                                        if (val != null) eslestirilenVar1Id = val.ToString();
                                    }
                                    else
                                    {
                                        // A plain column has no separate underlying value, so only
                                        // the shown text is kept and the id stays empty.
                                        eslestirilenVar1Id = "";

                                    }

                                }
                            }

                            // ==========================================
                            // 2. VARYANT BULMA MANTIĞI
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant2Name))
                            {
                                // Same lookup for the second variant. If both combo boxes name the
                                // same column, both variant slots get identical values.
                                DataGridViewColumn eslestirilenCol2 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant2Name);
                                if (eslestirilenCol2 != null)
                                {
                                    // 1. HÜCRE için formatlı görünen (display) metni alıyoruz (örn: "Kırmızı")
                                    var eslestirilenVal2 = row.Cells[eslestirilenCol2.Index].FormattedValue;
                                    if (eslestirilenVal2 != null) eslestirilenVar2 = eslestirilenVal2.ToString().Trim();

                                    pVar2Name = eslestirilenCol2.HeaderText ?? "";
                                    if (eslestirilenCol2.Tag != null) pVar2Id = eslestirilenCol2.Tag.ToString();

                                    // Eğer ComboBoxColumn ise internal değeri alıyoruz (örn: "1")
                                    if (eslestirilenCol2 is DataGridViewComboBoxColumn)
                                    {
                                        var val = row.Cells[eslestirilenCol2.Index].Value;
                                        if (val != null) eslestirilenVar2Id = val.ToString();
                                    }
                                    else
                                    {
                                        eslestirilenVar2Id = "";

                                    }
                                }
                            }

                            // AddWithValue appends to the collection and the command is reused.
                            // Without clearing, each row would add a second copy of every
                            // parameter name.
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.AddWithValue("@platform", platform);
                            cmdIns.Parameters.AddWithValue("@magaza", magaza);
                            cmdIns.Parameters.AddWithValue("@tedarikci", tedarikci);
                            cmdIns.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            cmdIns.Parameters.AddWithValue("@platKatId", platKatId);
                            cmdIns.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            cmdIns.Parameters.AddWithValue("@varyantBarkod", barkod);

                            // Ham değerler kaydediliyor
                            cmdIns.Parameters.AddWithValue("@sizinVar1", v1);
                            cmdIns.Parameters.AddWithValue("@sizinVar2", v2);

                            cmdIns.Parameters.AddWithValue("@esVar1", eslestirilenVar1);
                            cmdIns.Parameters.AddWithValue("@esVar1id", eslestirilenVar1Id);
                            cmdIns.Parameters.AddWithValue("@esVar2", eslestirilenVar2);
                            cmdIns.Parameters.AddWithValue("@esVar2id", eslestirilenVar2Id);

                            cmdIns.Parameters.AddWithValue("@pVar1Name", pVar1Name);
                            cmdIns.Parameters.AddWithValue("@pVar1Id", pVar1Id);
                            cmdIns.Parameters.AddWithValue("@pVar2Name", pVar2Name);
                            cmdIns.Parameters.AddWithValue("@pVar2Id", pVar2Id);

                            // Each insert runs synchronously; in this method only opening the
                            // connection is awaited.
                            cmdIns.ExecuteNonQuery();
                        }
                    }
                    // Commit makes the delete and all inserts visible together. A grid holding
                    // only its new row still commits, which leaves no stored rows for this key.
                    transaction.Commit();
                }
            }

            // Reached only after Commit returns. An exception earlier skips this message and
            // propagates to the caller.
            MessageBox.Show("Pazarama varyant eşleştirme kayıtları başarıyla kaydedildi.", "Bilgi");
        }

        /// <summary>
        /// Collects a label for each required combo box left unselected, shows them all in one
        /// warning and then returns false; it returns true with no message when nothing is missing.
        /// comboBox1 to comboBox4 always need a selection; the rule for the two variant boxes
        /// depends on how many items they hold.
        /// </summary>
        private bool ValidateSelections()
        {
            List<string> errors = new List<string>();

            // 1. Ana Kategorilerin Kontrolü
            if (comboBox1.SelectedIndex < 0) errors.Add("Platform");
            if (comboBox2.SelectedIndex < 0) errors.Add("Mağaza");
            if (comboBox3.SelectedIndex < 0) errors.Add("Tedarikçi");
            if (comboBox4.SelectedIndex < 0) errors.Add("Kategori");

            // 2. Özel Varyant Kuralı (0 Varyant seçilemez)
            bool varyantVarMi1 = comboBox5.Items.Count >= 2;
            bool varyantVarMi2 = comboBox6.Items.Count >= 2;

            if (varyantVarMi1 || varyantVarMi2)
            {
                // Varyant kutucuklarında bir şeyler listeliyse, mutlaka birini seçmeli.
                if (comboBox5.SelectedIndex < 0) errors.Add("1. Varyant");
                if (comboBox6.SelectedIndex < 0) errors.Add("2. Varyant");
            }
            else
            {
                // İkisinin de boş olma ihtimali (en azından birinin dolması şart)
                if (comboBox5.SelectedIndex < 0 && comboBox6.SelectedIndex < 0)
                {
                    // Reached only when neither box holds two or more items and neither is
                    // selected. Selecting one of them, for example comboBox5 alone, is enough to
                    // pass.
                    errors.Add("Varyant (1 veya 2. Varyant seçilmeli)");
                }
            }

            // Eğer gerekli olan kutucuklardan eksik kalan varsa MessageBox uyarısı ver
            if (errors.Count > 0)
            {
                // Labels join in check order; for example, missing Platform and Kategori gives
                // "Platform, Kategori".
                string eksikAlanlar = string.Join(", ", errors);
                MessageBox.Show("Lütfen aşağıdaki alanları seçiniz:\r\n" + eksikAlanlar,
                                "Seçim Eksik",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return false; // Kontrol başarısız
            }

            return true; // Her şey tamam, işlemlere devam et
        }

        /// <summary>
        /// Same delete-then-insert save as KaydetPazaramaVaryantEslesmeleri, with one rule added
        /// for combo box columns. When the matched column's header equals "Renk" (ordinal,
        /// case-insensitive), the cell's Value is not stored and the value id stays empty. The
        /// shown text, the header and the Tag are still saved for that column. Unlike the first
        /// method, the header here is stored without a null fallback.
        /// </summary>
        private async Task KaydetTrendyolVaryantEslesmeleri(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            // Ekranda seçili varyant isimleri
            string eslestirilenVaryant1Name = comboBox5.Text?.Trim();
            string eslestirilenVaryant2Name = comboBox6.Text?.Trim();

            // Same database, journal mode and busy timeout as the other save methods, so all three
            // write to one file the same way.
            string baglantiCumlesi = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(baglantiCumlesi))
            {
                await conn.OpenAsync();
                using (var transaction = conn.BeginTransaction())
                {
                    // 1) Önce ilgili platform/magaza/tedarikçi/kategori için eski kayıtları sil
                    string silmeSorgu = @"
                DELETE FROM varyant_eslestirme
                WHERE platform = @platform
                  AND magaza = @magaza
                  AND tedarikci = @tedarikci
                  AND kategori_yolu = @katYolu
            ";

                    // Bound to the transaction, so this removal is undone if any later insert
                    // fails.
                    using (var cmdDel = new SQLiteCommand(silmeSorgu, conn, transaction))
                    {
                        cmdDel.Parameters.AddWithValue("@platform", platform);
                        cmdDel.Parameters.AddWithValue("@magaza", magaza);
                        cmdDel.Parameters.AddWithValue("@tedarikci", tedarikci);
                        cmdDel.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        cmdDel.ExecuteNonQuery();
                    }

                    // 2) Yeni kayıtları insert et
                    string insertSql = @"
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
                    @esVar1id,
                    @esVar2,
                    @esVar2id,

                    @pVar1Name,
                    @pVar1Id,
                    @pVar2Name,
                    @pVar2Id
                );
            ";
                    // Shared by every row; its parameters are cleared and re-added for each row
                    // further down.
                    using (var cmdIns = new SQLiteCommand(insertSql, conn, transaction))
                    {
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            // Skips the grid's blank entry row so it is never saved.
                            if (row.IsNewRow) continue;

                            // Hücre Değerlerini Al
                            var platKatIdVar = row.Cells["CategoryId"].Value;
                            var platKatAdiVar = row.Cells["CategoryName"].Value;
                            var barkodVar = row.Cells["varyant_barkod"].Value;
                            var sizinVar1 = row.Cells["varyant_degeri_1"].Value;
                            var sizinVar2 = row.Cells["varyant_degeri_2"].Value;

                            // String olarak hazırla
                            var platKatId = platKatIdVar == null ? "" : platKatIdVar.ToString().Trim();
                            var platKatAdi = platKatAdiVar == null ? "" : platKatAdiVar.ToString().Trim();
                            var barkod = barkodVar == null ? "" : barkodVar.ToString().Trim();
                            var v1 = sizinVar1 == null ? "" : sizinVar1.ToString().Trim();
                            var v2 = sizinVar2 == null ? "" : sizinVar2.ToString().Trim();

                            // ---------------------------------------------------------
                            // 1. VARYANT İÇİN GEREKLİ DEĞİŞKENLERİ BAŞLAT
                            // ---------------------------------------------------------
                            string eslestirilenVar1 = "";      // Görünen değer (örn: Kırmızı)
                            string eslestirilenVar1Id = "";    // ID değeri (örn: 123)
                            string pVar1Name = "";             // Kolon Başlığı (Genellikle platformdaki sütun adı)
                            string pVar1Id = "";               // Kolon Tagi (ID)

                            // ---------------------------------------------------------
                            // 2. VARYANT İÇİN GEREKLİ DEĞİŞKENLERİ BAŞLAT
                            // ---------------------------------------------------------
                            string eslestirilenVar2 = "";
                            string eslestirilenVar2Id = "";
                            string pVar2Name = "";
                            string pVar2Id = "";

                            // ==========================================
                            // 1. VARYANT MANTIĞI (KIRMIZI/RENK ENGELLENDİ)
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant1Name))
                            {
                                // If the name matches no column, the four variant-1 fields stay
                                // empty and the row is still inserted.
                                DataGridViewColumn eslestirilenCol1 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant1Name);
                                if (eslestirilenCol1 != null)
                                {
                                    // 1. FormattedValue'yu ÖNCELİKLE maskesiz oku.
                                    // ComboBoxColumn zaten metni formatlı hücre olarak görür.
                                    var eslestirilenVal1 = row.Cells[eslestirilenCol1.Index].FormattedValue;
                                    if (eslestirilenVal1 != null) eslestirilenVar1 = eslestirilenVal1.ToString().Trim();

                                    // HeaderText serves both as the stored platform name and as
                                    // the input to the Renk check below, so renaming the header
                                    // changes whether the id is kept.
                                    pVar1Name = eslestirilenCol1.HeaderText;
                                    if (eslestirilenCol1.Tag != null) pVar1Id = eslestirilenCol1.Tag.ToString();

                                    // 2. ID okuma mantığı
                                    if (eslestirilenCol1 is DataGridViewComboBoxColumn)
                                    {
                                        // KIRMIZI/RENK ENGELİ
                                        if (!string.Equals(pVar1Name, "Renk", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Only combo box columns not headed Renk reach here.
                                            // For example, a differently titled column whose cell
                                            // Value is 7 stores "7", while a column headed "RENK"
                                            // stores an empty id whatever its Value is. Non-combo
                                            // columns never set an id.
                                            var val = row.Cells[eslestirilenCol1.Index].Value;
                                            if (val != null) eslestirilenVar1Id = val.ToString();
                                        }
                                        else
                                        {
                                            // Renk ise ID'yi boşluğa sabitle
                                            eslestirilenVar1Id = "";
                                        }
                                    }
                                }
                            }

                            // ==========================================
                            // 2. VARYANT MANTIĞI (KIRMIZI/RENK ENGELLENDİ)
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant2Name))
                            {
                                // The second variant follows the same rules, and the Renk check
                                // looks at this column's own header, not the first one's.
                                DataGridViewColumn eslestirilenCol2 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant2Name);
                                if (eslestirilenCol2 != null)
                                {
                                    var eslestirilenVal2 = row.Cells[eslestirilenCol2.Index].FormattedValue;
                                    if (eslestirilenVal2 != null) eslestirilenVar2 = eslestirilenVal2.ToString().Trim();

                                    pVar2Name = eslestirilenCol2.HeaderText;
                                    if (eslestirilenCol2.Tag != null) pVar2Id = eslestirilenCol2.Tag.ToString();

                                    if (eslestirilenCol2 is DataGridViewComboBoxColumn)
                                    {
                                        // KIRMIZI/RENK ENGELİ
                                        if (!string.Equals(pVar2Name, "Renk", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var val = row.Cells[eslestirilenCol2.Index].Value;
                                            if (val != null) eslestirilenVar2Id = val.ToString();
                                        }
                                        else
                                        {
                                            eslestirilenVar2Id = "";
                                        }
                                    }
                                }
                            }

                            // Sorguya tüm parametreleri ekle
                            cmdIns.Parameters.Clear();
                            // The collection was cleared just above, so each row gets exactly one
                            // value per parameter name.
                            cmdIns.Parameters.AddWithValue("@platform", platform);
                            cmdIns.Parameters.AddWithValue("@magaza", magaza);
                            cmdIns.Parameters.AddWithValue("@tedarikci", tedarikci);
                            cmdIns.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            cmdIns.Parameters.AddWithValue("@platKatId", platKatId);
                            cmdIns.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            cmdIns.Parameters.AddWithValue("@varyantBarkod", barkod);
                            cmdIns.Parameters.AddWithValue("@sizinVar1", v1);
                            cmdIns.Parameters.AddWithValue("@sizinVar2", v2);
                            cmdIns.Parameters.AddWithValue("@esVar1", eslestirilenVar1);
                            cmdIns.Parameters.AddWithValue("@esVar1id", eslestirilenVar1Id);
                            cmdIns.Parameters.AddWithValue("@esVar2", eslestirilenVar2);
                            cmdIns.Parameters.AddWithValue("@esVar2id", eslestirilenVar2Id);
                            cmdIns.Parameters.AddWithValue("@pVar1Name", pVar1Name);
                            cmdIns.Parameters.AddWithValue("@pVar1Id", pVar1Id);
                            cmdIns.Parameters.AddWithValue("@pVar2Name", pVar2Name);
                            cmdIns.Parameters.AddWithValue("@pVar2Id", pVar2Id);

                            // One insert per grid row that is not the new row. A row with no
                            // variant matches still gets a record, with empty match fields.
                            cmdIns.ExecuteNonQuery();
                        }
                    }

                    // Commits the delete and every insert at once; without this, disposing the
                    // transaction would roll them all back.
                    transaction.Commit();
                }
                // Close is called explicitly here; disposing the connection at the end of the
                // using block would also close it.
                conn.Close();
            }

            // Shown only when the commit succeeded.
            MessageBox.Show("Trendyol varyant eşleştirme kayıtları başarıyla kaydedildi.", "Bilgi");
        }

        /// <summary>
        /// Same delete-then-insert save, but platform_varyant_N_name and its id come from the combo
        /// boxes rather than from the grid column. The name is the box's Text and the id is its
        /// SelectedValue, identical for every inserted row. The per-row match still stores the
        /// column's shown text and, for combo box columns only, its Value. Column Tags are not read
        /// here.
        /// </summary>
        private async Task KaydetHepsiburadaVaryantEslesmeleri(string platform, string magaza, string tedarikci, string kategoriYolu)
        {
            // Ekranda seçili varyant isimleri
            string eslestirilenVaryant1Name = comboBox5.Text?.Trim();
            string eslestirilenVaryant2Name = comboBox6.Text?.Trim();
            // ÖNEMLİ: Değerler (ValueMember)
            string selectedVaryant1Id = comboBox5.SelectedValue?.ToString();
            string selectedVaryant2Id = comboBox6.SelectedValue?.ToString();

            string baglantiCumlesi = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(baglantiCumlesi))
            {
                await conn.OpenAsync();
                using (var transaction = conn.BeginTransaction())
                {
                    // 1) Aynı platform, magaza , tedarikçi ve kategori için eskiyi sil
                    string silmeSorgu = @"
                DELETE FROM varyant_eslestirme
                WHERE platform   = @platform
                  AND magaza     = @magaza
                  AND tedarikci  = @tedarikci
                  AND kategori_yolu = @katYolu
            ";

                    // Deletes by the same four-part key as the other two save methods. Saving the
                    // same key through any of them replaces the rows written by another.
                    using (var cmdDel = new SQLiteCommand(silmeSorgu, conn, transaction))
                    {
                        cmdDel.Parameters.AddWithValue("@platform", platform);
                        cmdDel.Parameters.AddWithValue("@magaza", magaza);
                        cmdDel.Parameters.AddWithValue("@tedarikci", tedarikci);
                        cmdDel.Parameters.AddWithValue("@katYolu", kategoriYolu);
                        cmdDel.ExecuteNonQuery();
                    }

                    // 2) Yeni satırları insert et
                    string insertSql = @"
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
                    @esVar1id,
                    @esVar2,
                    @esVar2id,

                    @pVar1Name,
                    @pVar1Id,
                    @pVar2Name,
                    @pVar2Id
                );
            ";

                    // Reused for every row; its parameters are rebuilt per row.
                    using (var cmdIns = new SQLiteCommand(insertSql, conn, transaction))
                    {
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            // Skips the grid's blank entry row.
                            if (row.IsNewRow) continue;

                            var platKatIdVar = row.Cells["CategoryId"].Value;
                            var platKatAdiVar = row.Cells["CategoryName"].Value;
                            var barkodVar = row.Cells["varyant_barkod"].Value;
                            var sizinVar1 = row.Cells["varyant_degeri_1"].Value;
                            var sizinVar2 = row.Cells["varyant_degeri_2"].Value;

                            // Null cells become empty strings before binding.
                            var platKatId = platKatIdVar == null ? "" : platKatIdVar.ToString().Trim();
                            var platKatAdi = platKatAdiVar == null ? "" : platKatAdiVar.ToString().Trim();
                            var barkod = barkodVar == null ? "" : barkodVar.ToString().Trim();
                            var v1 = sizinVar1 == null ? "" : sizinVar1.ToString().Trim();
                            var v2 = sizinVar2 == null ? "" : sizinVar2.ToString().Trim();

                            // --- 1. VARYANT HAZIRLIĞI ---
                            string eslestirilenVar1 = "";      // Mavi / Red
                            string eslestirilenVar1Id = "";    // 1 / 2

                            // --- 2. VARYANT HAZIRLIĞI ---
                            string eslestirilenVar2 = "";      // Mavi / Red
                            string eslestirilenVar2Id = "";    // 1 / 2

                            // ==========================================
                            // 1. VARYANT MANTIĞI (Görünen Değer Al)
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant1Name))
                            {
                                // If the name matches no column, the match fields stay empty, but
                                // the platform name and id from the combo boxes are still stored.
                                DataGridViewColumn eslestirilenCol1 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant1Name);
                                if (eslestirilenCol1 != null)
                                {
                                    var eslestirilenVal1 = row.Cells[eslestirilenCol1.Index].FormattedValue;
                                    if (eslestirilenVal1 != null) eslestirilenVar1 = eslestirilenVal1.ToString().Trim();

                                    // ComboBoxColumn ise ID'yi DataGrid'den zorla:
                                    if (eslestirilenCol1 is DataGridViewComboBoxColumn)
                                    {
                                        // Only combo box columns supply a value id. For any other
                                        // column the id keeps its initial empty value.
                                        var val = row.Cells[eslestirilenCol1.Index].Value;
                                        if (val != null) eslestirilenVar1Id = val.ToString();
                                    }
                                }
                            }

                            // ==========================================
                            // 2. VARYANT MANTIĞI (Görünen Değer Al)
                            // ==========================================
                            if (!string.IsNullOrEmpty(eslestirilenVaryant2Name))
                            {
                                // Same lookup for the second variant, using comboBox6's text.
                                DataGridViewColumn eslestirilenCol2 = FindColumnByHeaderOrName(dataGridView1, eslestirilenVaryant2Name);
                                if (eslestirilenCol2 != null)
                                {
                                    var eslestirilenVal2 = row.Cells[eslestirilenCol2.Index].FormattedValue;
                                    if (eslestirilenVal2 != null) eslestirilenVar2 = eslestirilenVal2.ToString().Trim();

                                    // ComboBoxColumn ise ID'yi DataGrid'den zorla:
                                    if (eslestirilenCol2 is DataGridViewComboBoxColumn)
                                    {
                                        var val = row.Cells[eslestirilenCol2.Index].Value;
                                        if (val != null) eslestirilenVar2Id = val.ToString();
                                    }
                                }
                            }

                            // ==========================================
                            // KAYDET
                            // ==========================================
                            var U_isim = eslestirilenVaryant1Name;
                            // Taken from values read before the loop, so every row gets the same
                            // platform variant names and ids. U_id is null when comboBox5 had no
                            // selected value.
                            var U_id = selectedVaryant1Id;

                            var U2_isim = eslestirilenVaryant2Name;
                            var U2_id = selectedVaryant2Id;

                            // Cleared because AddWithValue appends and the command is shared by
                            // all rows.
                            cmdIns.Parameters.Clear();
                            cmdIns.Parameters.AddWithValue("@platform", platform);
                            cmdIns.Parameters.AddWithValue("@magaza", magaza);
                            cmdIns.Parameters.AddWithValue("@tedarikci", tedarikci);
                            cmdIns.Parameters.AddWithValue("@katYolu", kategoriYolu);
                            cmdIns.Parameters.AddWithValue("@platKatId", platKatId);
                            cmdIns.Parameters.AddWithValue("@platKatAdi", platKatAdi);
                            cmdIns.Parameters.AddWithValue("@varyantBarkod", barkod);
                            cmdIns.Parameters.AddWithValue("@sizinVar1", v1);
                            cmdIns.Parameters.AddWithValue("@sizinVar2", v2);
                            cmdIns.Parameters.AddWithValue("@esVar1", eslestirilenVar1);   // Görünen: Mavi
                            cmdIns.Parameters.AddWithValue("@esVar1id", eslestirilenVar1Id); // Değer: 1
                            cmdIns.Parameters.AddWithValue("@esVar2", eslestirilenVar2);   // Görünen: Mavi
                            cmdIns.Parameters.AddWithValue("@esVar2id", eslestirilenVar2Id);
                            cmdIns.Parameters.AddWithValue("@pVar1Name", U_isim); // Header: Renk
                            cmdIns.Parameters.AddWithValue("@pVar1Id", U_id);
                            cmdIns.Parameters.AddWithValue("@pVar2Name", U2_isim);
                            cmdIns.Parameters.AddWithValue("@pVar2Id", U2_id);

                            // Inserts this row inside the open transaction.
                            cmdIns.ExecuteNonQuery();
                        }
                    }
                    // Makes the delete and every insert visible together.
                    transaction.Commit();
                }
                conn.Close();
            }

            // Shown only after a successful commit.
            MessageBox.Show("Hepsiburada varyant eşleştirme kayıtları başarıyla kaydedildi.", "Bilgi");
        }

        // Yardımcı metot: colId hem Name hem de HeaderText üzerinden aranıyor
        private DataGridViewColumn FindColumnByHeaderOrName(DataGridView dgv, string colId)
        {
            // Scans columns in collection index order, not display order, and returns the first
            // match. If one column's Name and another's HeaderText both equal colId, the
            // lower-index column wins. A null colId equals nothing, so it returns null, as does a
            // grid with no columns.
            foreach (DataGridViewColumn c in dgv.Columns)
            {
                // Hem Name, hem de HeaderText'i kontrol ediyoruz
                if (c.Name.Equals(colId, StringComparison.OrdinalIgnoreCase) ||
                    c.HeaderText.Equals(colId, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
            // Callers treat null as "no such column" and leave that variant's fields empty.
            return null;
        }

        /// <summary>
        /// Handles data errors raised by the grid, such as a combo box cell whose Value is not
        /// among its items, in place of the default error dialog, by setting Cancel.
        /// </summary>
        private void dataGridView1_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Bu hatalar sadece uyarıdır ve programın çökmesine sebep olmaz. 
            e.Cancel = true;
        }

        /// <summary>
        /// Attaches one shared handler to both variant combo boxes when the form loads, so a
        /// selection change in either box runs the same code.
        /// </summary>
        private void Varyant_eslestirme_Load(object sender, EventArgs e)
        {
            comboBox5.SelectedIndexChanged += ComboBoxes_SelectedIndexChanged;
            comboBox6.SelectedIndexChanged += ComboBoxes_SelectedIndexChanged;
        }

        /// <summary>
        /// Compares trimmed strings case-insensitively using the culture TrCulture, so that
        /// culture's casing rules decide the result. For example, " Renk " and "renk" compare
        /// equal. A null on either side returns false, even when both are null.
        /// </summary>
        private static bool EqualsTrIgnoreCase(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Compare(a.Trim(), b.Trim(),
                                  ignoreCase: true,
                                  culture: TrCulture) == 0;
        }

        /// <summary>
        /// A cell counts as empty when it is null, has no Value, or its Value's text is blank. For
        /// example, "  " is empty, while a Value of 0 gives "0" and is not.
        /// </summary>
        private static bool IsCellEmpty(DataGridViewCell cell)
        {
            return cell == null || cell.Value == null || string.IsNullOrWhiteSpace(cell.Value.ToString());
        }
    }
}
