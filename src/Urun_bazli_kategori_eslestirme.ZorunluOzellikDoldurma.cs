/*
 * Handles several jobs for the product-based category matching form. It drains queued log lines
 * into a capped log grid and loads source names from SQLite into comboBox3. It also saves the
 * single-row analysis settings and lists each supplier's saved matches with a per-match attribute
 * summary. Finally, it fills attribute selections for a product, covering brand attributes,
 * mandatory attributes with a best list value or a custom text, and a last-resort first-value or
 * generic fill. Each attribute-filling method skips attributes that already have a non-blank list
 * ID or custom value. Shared state includes _pendingLogs under _logLock, _analysisSettings,
 * _magazaMarkaOnbellek and the _isRunning flag.
 */
using Newtonsoft.Json;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Moves queued log entries into grdLog. With forceAll false it takes at most
        /// UiLogMaxBatchLines per call, and the rest stay queued for a later call. With forceAll
        /// true the whole queue is drained in one pass.
        /// </summary>
        private void FlushPendingLogs(bool forceAll)
        {
            // The InvokeRequired check uses richTextBox1, but rows are written to grdLog. If
            // richTextBox1 is gone, nothing is flushed and entries stay in the queue.
            if (IsDisposed || richTextBox1 == null || richTextBox1.IsDisposed)
                return;

            if (richTextBox1.InvokeRequired)
            {
                try
                {
                    // Posts the same call to the UI thread without waiting. If posting throws (for
                    // example, the handle is being destroyed), the error is swallowed and the
                    // entries remain queued.
                    richTextBox1.BeginInvoke((Action<bool>)FlushPendingLogs, forceAll);
                }
                catch
                {
                }
                return;
            }

            var batch = new List<PendingUiLogEntry>();

            // Only the dequeue runs under the lock, so producers can keep enqueueing while the
            // grid is updated outside it.
            lock (_logLock)
            {
                int takeCount = forceAll ? _pendingLogs.Count : Math.Min(_pendingLogs.Count, UiLogMaxBatchLines);

                for (int i = 0; i < takeCount; i++)
                {
                    batch.Add(_pendingLogs.Dequeue());
                }

                // Keeps the pending counter in step with what was removed. It is clamped at zero
                // so it never goes negative if the counter and queue drift apart.
                _pendingUiLogCount -= batch.Count;
                if (_pendingUiLogCount < 0) _pendingUiLogCount = 0;
            }

            if (batch.Count == 0)
                return;

            try
            {
                // Columns are built lazily on the first flush that has entries. Later calls see a
                // non-zero column count and skip this block.
                if (grdLog.Columns.Count == 0)
                {
                    grdLog.AutoGenerateColumns = false;
                    grdLog.AllowUserToAddRows = false;
                    grdLog.AllowUserToDeleteRows = false;
                    grdLog.ReadOnly = true;
                    grdLog.RowHeadersVisible = false;
                    grdLog.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

                    grdLog.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = "cZaman",
                        HeaderText = "Zaman",
                        Width = 62
                    });
                    grdLog.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = "cDurum",
                        HeaderText = "Durum",
                        Width = 105
                    });
                    var cMesajCol = new DataGridViewTextBoxColumn
                    {
                        Name = "cMesaj",
                        HeaderText = "Mesaj"
                    };
                    cMesajCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    grdLog.Columns.Add(cMesajCol);
                }

                // One timestamp, taken at flush time rather than when each entry was queued, is
                // shared by every row in the batch.
                string now = DateTime.Now.ToString("HH:mm:ss");

                for (int i = 0; i < batch.Count; i++)
                {
                    PendingUiLogEntry entry = batch[i];

                    string tag = "";
                    string body = entry.Text ?? "";

                    // Peels leading bracketed tags into the Durum column. For "[N11] [HATA] x",
                    // the first pass gives tag "N11" and body "[HATA] x". The second pass gives
                    // tag "N11 HATA" and body "x".
                    while (body.StartsWith("[", StringComparison.Ordinal))
                    {
                        int end = body.IndexOf(']');
                        // A '[' with no ']' anywhere stops the peeling, and the rest stays in the
                        // message.
                        if (end <= 0) break;
                        tag += (tag.Length > 0 ? " " : "") + body.Substring(1, end - 1);
                        body = body.Substring(end + 1).TrimStart();
                    }

                    // The grid holds at most 500 rows, and the oldest row is dropped before each
                    // add once that size is reached.
                    if (grdLog.Rows.Count >= 500)
                        grdLog.Rows.RemoveAt(0);

                    int ri = grdLog.Rows.Add(now, tag, body);
                    // A row colour is set only when the entry carries a colour that differs from
                    // the grid's default fore colour.
                    if (entry.Color != Color.Empty && entry.Color != grdLog.ForeColor)
                        grdLog.Rows[ri].DefaultCellStyle.ForeColor = entry.Color;
                }

                // Scrolls so the newest row is visible after each batch.
                if (grdLog.Rows.Count > 0)
                    grdLog.FirstDisplayedScrollingRowIndex = grdLog.Rows.Count - 1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims richTextBox1 once its length exceeds MaxRichLogChars, deleting from the start so
        /// only the last TrimRichLogToChars characters remain. If TrimRichLogToChars were 100 and
        /// the length 120, the first 20 characters would go.
        /// </summary>
        private void TrimRichTextBoxIfNeeded()
        {
            if (richTextBox1.TextLength <= MaxRichLogChars)
                return;

            int removeLength = richTextBox1.TextLength - TrimRichLogToChars;
            // Guards against a trim target that is not below the current length, which would give
            // a zero or negative range.
            if (removeLength <= 0)
                return;

            // Selecting the range and replacing it with empty text deletes it in place, leaving
            // the remaining text and its formatting intact.
            richTextBox1.Select(0, removeLength);
            richTextBox1.SelectedText = string.Empty;
        }

        private async Task LoadKaynakAdlariIntoComboBox3Async()
        {
            // The handler is detached while the list is rebound, so clearing and resetting the
            // selection does not start a match load. It is attached again at the end.
            comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;
            comboBox3.DataSource = null;
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            // The query runs on a worker thread. It reads only sources marked 'Aktif' in
            // urun_kaynaklari, trimmed, non-blank and de-duplicated by their trimmed text.
            List<string> kaynakAdlari = await Task.Run(() =>
            {
                var liste = new List<string>();

                // WAL journal mode and a busy timeout let this read wait on a database locked by
                // another connection instead of failing at once.
                using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    conn.Open();

                    using (var cmd = new SQLiteCommand(@"
SELECT DISTINCT TRIM(kaynak_adi) AS kaynak_adi
FROM urun_kaynaklari
WHERE aktif_pasif = 'Aktif'
  AND IFNULL(TRIM(kaynak_adi), '') <> ''
ORDER BY kaynak_adi;", conn))
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Repeats the SQL's blank filter and trim on the C# side, so only
                            // non-blank, trimmed names reach the list.
                            string kaynakAdi = rdr["kaynak_adi"] != null ? rdr["kaynak_adi"].ToString() : string.Empty;
                            if (!string.IsNullOrWhiteSpace(kaynakAdi))
                                liste.Add(kaynakAdi.Trim());
                        }
                    }
                }

                return liste;
            });

            // The form may have been closed while the worker query ran. In that case none of its
            // controls are touched.
            if (IsDisposed) return;

            comboBox3.DataSource = kaynakAdlari;
            // Binding a data source selects the first item, so the selection is cleared again and
            // no supplier is loaded until the user picks one.
            comboBox3.SelectedIndex = -1;
            // The supplier list is filled from the same names. The selection handler goes back on
            // only after that call completes.
            await TedarikciListesiniDoldurAsync(kaynakAdlari);
            comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;
        }

        /// <summary>
        /// Resim/Marka kısmındaki tüm ayarları veritabanına kaydeder.
        /// </summary>
        private bool SaveAnalysisSettings()
        {
            // Validates the four inputs in order and returns false at the first invalid one after
            // a message box, with nothing written. Image count must parse and lie in 1..4, so "5"
            // or "abc" is rejected.
            int imageCount = 1;
            if (!int.TryParse(comboBox1.Text, out imageCount) || imageCount < 1 || imageCount > 4)
            {
                MessageBox.Show("Lütfen geçerli bir resim sayısı seçiniz.");
                return false;
            }

            // Any non-blank brand mode text is accepted here. Only the custom mode adds a further
            // requirement.
            string brandMode = comboBox2.Text != null ? comboBox2.Text.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(brandMode))
            {
                MessageBox.Show("Lütfen marka ayarını seçiniz.");
                return false;
            }

            string customBrand = textBox2.Text != null ? textBox2.Text.Trim() : string.Empty;
            // A custom brand is required only when the mode equals BrandModeCustom, ignoring case.
            // In other modes the custom brand text is stored as typed, even if empty.
            if (string.Equals(brandMode, BrandModeCustom, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(customBrand))
            {
                MessageBox.Show("Kendi markanızı yazmanız zorunludur.");
                textBox2.Focus();
                return false;
            }

            int paralelUrunSayisi = 1;
            // The parallel product count must parse and lie between 1 and PbN11ProductBatchSize
            // inclusive.
            if (!int.TryParse(comboBox4.Text, out paralelUrunSayisi) || paralelUrunSayisi < 1 || paralelUrunSayisi > PbN11ProductBatchSize)
            {
                MessageBox.Show("Lütfen geçerli bir paralel işlem sayısı seçiniz.");
                comboBox4.Focus();
                return false;
            }

            // Settings live in a single row with id 1. The row is updated if present and inserted
            // otherwise, and guncelleme_tarihi is set to local time in both cases.
            using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();

                object exists;
                using (var checkCmd = new SQLiteCommand("SELECT id FROM urun_bazli_kategori_eslestirme_ayar WHERE id = 1 LIMIT 1;", conn))
                {
                    // ExecuteScalar returns null when no row matches, so a null or DBNull result
                    // selects the insert path.
                    exists = checkCmd.ExecuteScalar();
                }

                if (exists != null && exists != DBNull.Value)
                {
                    using (var cmd = new SQLiteCommand(@"
UPDATE urun_bazli_kategori_eslestirme_ayar
SET gorsel_sayisi = @g,
    marka_modu = @m,
    ozel_marka = @o,
    paralel_urun_sayisi = @p,
    guncelleme_tarihi = datetime('now','localtime')
WHERE id = 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@g", imageCount);
                        cmd.Parameters.AddWithValue("@m", brandMode);
                        cmd.Parameters.AddWithValue("@o", customBrand);
                        cmd.Parameters.AddWithValue("@p", paralelUrunSayisi);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (var cmd = new SQLiteCommand(@"
INSERT INTO urun_bazli_kategori_eslestirme_ayar
(id, gorsel_sayisi, marka_modu, ozel_marka, paralel_urun_sayisi, guncelleme_tarihi)
VALUES
(1, @g, @m, @o, @p, datetime('now','localtime'));", conn))
                    {
                        cmd.Parameters.AddWithValue("@g", imageCount);
                        cmd.Parameters.AddWithValue("@m", brandMode);
                        cmd.Parameters.AddWithValue("@o", customBrand);
                        cmd.Parameters.AddWithValue("@p", paralelUrunSayisi);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // The in-memory settings change only after the database write has succeeded. An
            // exception from SQLite propagates out before this point and leaves them as they were.
            _analysisSettings.ImageCount = imageCount;
            _analysisSettings.BrandMode = brandMode;
            _analysisSettings.CustomBrand = customBrand;
            _analysisSettings.ParallelProductCount = paralelUrunSayisi;
            // Clears _magazaMarkaOnbellek under a lock on the same object, so no value cached
            // before this save is reused after the settings change.
            lock (_magazaMarkaOnbellek)
            {
                _magazaMarkaOnbellek.Clear();
            }
            return true;
        }

        /// <summary>
        /// Marka ayar butonuna tıklandığında marka ayar penceresini açar ya da öne getirir.
        /// </summary>
        private void btnMarkaAyarlari_Click(object sender, EventArgs e)
        {
            // Keeps a single brand settings window. A new one is created only if none exists or
            // the previous one was closed and disposed; otherwise the open one is brought forward.
            if (_markaAyarFormu == null || _markaAyarFormu.IsDisposed)
            {
                _markaAyarFormu = new N11_marka_ayarlari();
                _markaAyarFormu.Show();
            }
            else
            {
                _markaAyarFormu.BringToFront();
            }
        }

        /// <summary>
        /// Sets dataGridView1 up for read-only, single full-row selection with columns generated
        /// from the bound table. Automatic sizing is off, so the fixed widths set after each load
        /// stay as assigned.
        /// </summary>
        private void PrepareMatchGrid()
        {
            dataGridView1.AutoGenerateColumns = true;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.ReadOnly = true;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.MultiSelect = false;
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            dataGridView1.AllowUserToResizeColumns = true;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ScrollBars = ScrollBars.Both;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }

        /// <summary>
        /// Unlike LoadKaynakAdlariIntoComboBox3Async, this reads on the calling thread and takes
        /// every non-blank source name from urun_tablosu with no 'Aktif' filter. The handler is
        /// detached and reattached around the rebind in the same way.
        /// </summary>
        private async Task LoadKaynakAdlariIntoComboBox3()
        {
            comboBox3.SelectedIndexChanged -= comboBox3_SelectedIndexChanged;
            comboBox3.DataSource = null;
            comboBox3.Items.Clear();
            comboBox3.SelectedIndex = -1;

            var kaynakAdlari = new List<string>();

            using (var conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
SELECT DISTINCT TRIM(kaynak_adi) AS kaynak_adi
FROM urun_tablosu
WHERE IFNULL(TRIM(kaynak_adi), '') <> ''
ORDER BY kaynak_adi;", conn))
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // The same blank check and trim as the async loader, applied to names read
                        // from urun_tablosu.
                        string kaynakAdi = rdr["kaynak_adi"] != null ? rdr["kaynak_adi"].ToString() : string.Empty;
                        if (!string.IsNullOrWhiteSpace(kaynakAdi))
                            kaynakAdlari.Add(kaynakAdi.Trim());
                    }
                }
            }

            comboBox3.DataSource = kaynakAdlari;
            // The selection is cleared after binding, so no supplier's matches load until the user
            // chooses one.
            comboBox3.SelectedIndex = -1;
            await TedarikciListesiniDoldurAsync(kaynakAdlari);
            comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;
        }

        /// <summary>
        /// Kaynak adı seçildiğinde o tedarikçiye ait kayıtlı eşleştirmeleri dataGridView1 içine listeler.
        /// </summary>
        private async void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selection changes are ignored while a run is in progress, leaving the grid as it is.
            if (_isRunning)
                return;

            string supplier = comboBox3.SelectedItem != null ? comboBox3.SelectedItem.ToString() : string.Empty;

            // An empty selection clears the grid instead of querying with a blank supplier.
            if (string.IsNullOrWhiteSpace(supplier))
            {
                dataGridView1.DataSource = null;
                return;
            }

            // The combo is disabled during the load so a second selection cannot start an
            // overlapping query. The finally block re-enables it only if the form is alive and no
            // run started meanwhile.
            comboBox3.Enabled = false;

            try
            {
                await LoadMatchedProductsForSupplierAsync(supplier);
            }
            finally
            {
                if (!IsDisposed && !_isRunning)
                    comboBox3.Enabled = true;
            }
        }

        /// <summary>
        /// Tedarikçinin her kayıtlı eşleştirmesini, altındaki detay sayısı ve özellik özetiyle birlikte
        /// okuyup ekranda listeler.
        /// </summary>
        private async Task LoadMatchedProductsForSupplierAsync(string supplier)
        {
            // Builds the DataTable on a worker thread. The table is bound to the grid back on the
            // UI thread after the await.
            DataTable dt = await Task.Run(() =>
            {
                var table = new DataTable();

                using (var conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    conn.Open();
                    // The LEFT JOIN keeps matches with no detail rows, which show detay_sayisi 0
                    // and an empty ozellik_ozeti. Each detail contributes its custom_value if
                    // non-blank, else attribute_values_name, else NULL, which GROUP_CONCAT skips.
                    // Details (Renk, custom "Mavi") and (Beden, value "M") give "Renk: Mavi |
                    // Beden: M" in no fixed order.
                    const string sql = @"
SELECT
    e.id,
    e.tedarikci,
    e.urun_kodu,
    e.versiyon,
    e.urun_adi,
    e.sizin_kategoriniz,
    e.pazaryeri_kategorisi,
    e.pazaryeri_kategori_tam_yolu,
    e.pazaryeri_kategori_id,
    e.kayit_tarihi,
    e.guncelleme_tarihi,
    COUNT(d.id) AS detay_sayisi,
    IFNULL(
        GROUP_CONCAT(
            CASE
                WHEN IFNULL(TRIM(d.custom_value), '') <> '' THEN d.attribute_name || ': ' || d.custom_value
                WHEN IFNULL(TRIM(d.attribute_values_name), '') <> '' THEN d.attribute_name || ': ' || d.attribute_values_name
                ELSE NULL
            END,
            ' | '
        ),
        ''
    ) AS ozellik_ozeti
FROM urun_bazli_kategori_eslestirme e
LEFT JOIN urun_bazli_kategori_eslestirme_detay d
    ON d.eslestirme_id = e.id
WHERE e.tedarikci = @tedarikci
GROUP BY
    e.id,
    e.tedarikci,
    e.urun_kodu,
    e.versiyon,
    e.urun_adi,
    e.sizin_kategoriniz,
    e.pazaryeri_kategorisi,
    e.pazaryeri_kategori_tam_yolu,
    e.pazaryeri_kategori_id,
    e.kayit_tarihi,
    e.guncelleme_tarihi
ORDER BY e.guncelleme_tarihi DESC, e.id DESC;";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@tedarikci", supplier);
                        using (var da = new SQLiteDataAdapter(cmd))
                        {
                            // The adapter opens no connection of its own here because conn is
                            // already open. The table is filled before the using block closes
                            // conn.
                            da.Fill(table);
                        }
                    }
                }

                return table;
            });

            // The form may have closed while the query ran, so the grid is left untouched.
            if (IsDisposed)
                return;

            // Binding regenerates the columns from the query's aliases, so the width settings
            // below refer to those names.
            dataGridView1.DataSource = dt;

            // Each width is applied only if the column exists, so a renamed or missing alias is
            // skipped rather than throwing.
            if (dataGridView1.Columns.Contains("id")) dataGridView1.Columns["id"].Width = 60;
            if (dataGridView1.Columns.Contains("tedarikci")) dataGridView1.Columns["tedarikci"].Width = 180;
            if (dataGridView1.Columns.Contains("urun_kodu")) dataGridView1.Columns["urun_kodu"].Width = 180;
            if (dataGridView1.Columns.Contains("versiyon")) dataGridView1.Columns["versiyon"].Width = 70;
            if (dataGridView1.Columns.Contains("urun_adi")) dataGridView1.Columns["urun_adi"].Width = 220;
            if (dataGridView1.Columns.Contains("sizin_kategoriniz")) dataGridView1.Columns["sizin_kategoriniz"].Width = 220;
            if (dataGridView1.Columns.Contains("pazaryeri_kategorisi")) dataGridView1.Columns["pazaryeri_kategorisi"].Width = 180;
            if (dataGridView1.Columns.Contains("pazaryeri_kategori_tam_yolu")) dataGridView1.Columns["pazaryeri_kategori_tam_yolu"].Width = 320;
            if (dataGridView1.Columns.Contains("pazaryeri_kategori_id")) dataGridView1.Columns["pazaryeri_kategori_id"].Width = 120;
            if (dataGridView1.Columns.Contains("kayit_tarihi")) dataGridView1.Columns["kayit_tarihi"].Width = 150;
            if (dataGridView1.Columns.Contains("guncelleme_tarihi")) dataGridView1.Columns["guncelleme_tarihi"].Width = 150;
            if (dataGridView1.Columns.Contains("detay_sayisi")) dataGridView1.Columns["detay_sayisi"].Width = 90;
            if (dataGridView1.Columns.Contains("ozellik_ozeti")) dataGridView1.Columns["ozellik_ozeti"].Width = 500;
        }

        /// <summary>
        /// Aynı kategorinin attribute'leri tekrar tekrar istenmesin diye attribute JSON'unun
        /// n11.db içinde saklandığı önbellek tablosunu oluşturur.
        /// </summary>
        private void EnsureN11CategoryAttributeCacheTable()
        {
            // Creates the cache table only if it is absent, so repeated calls are harmless.
            // category_id as primary key allows one cached JSON row per category.
            using (var conn = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS n11_category_attribute_cache
(
    category_id INTEGER PRIMARY KEY,
    raw_json    TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }


        //Ayarlardan gelen markayı kategorideki marka attribute alanlarına uyguluyoruz
        private void ApplyConfiguredBrandToSelections(ProductRecord product, List<N11CategoryAttribute> attributes, List<ProductAttributeSelection> selections)
        {
            // Does nothing when the effective brand for the product is blank. Any attribute whose
            // name contains "marka", ignoring case, is treated as a brand attribute.
            string brandValue = GetEffectiveBrand(product);
            if (string.IsNullOrWhiteSpace(brandValue))
                return;

            if (attributes == null || selections == null)
                return;

            foreach (N11CategoryAttribute attr in attributes)
            {
                if (attr == null || string.IsNullOrWhiteSpace(attr.AttributeName))
                    continue;

                if (attr.AttributeName.IndexOf("marka", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // Selections are matched to attributes by comparing the attribute ID as a string.
                ProductAttributeSelection existing = selections.FirstOrDefault(x => x.AttributeId == attr.AttributeId.ToString());

                // For custom-value attributes, the brand text always wins. A new selection is
                // added, or an existing one has its list ID and value name cleared and its custom
                // value overwritten.
                if (attr.IsCustomValue)
                {
                    if (existing == null)
                    {
                        selections.Add(new ProductAttributeSelection
                        {
                            AttributeId = attr.AttributeId.ToString(),
                            AttributeName = attr.AttributeName,
                            Required = attr.IsMandatory ? "Evet" : "Hayır",
                            AllowCustom = attr.IsCustomValue ? "Evet" : "Hayır",
                            AttrValueId = string.Empty,
                            AttributeValuesName = string.Empty,
                            CustomValue = brandValue,
                            IsVariant = attr.IsVariant ? "1" : "0",
                            IsSlicer = attr.IsSlicer ? "1" : "0",
                            AttributeOrder = attr.AttributeOrder.ToString()
                        });
                    }
                    else
                    {
                        existing.AttrValueId = string.Empty;
                        existing.AttributeValuesName = string.Empty;
                        existing.CustomValue = brandValue;
                    }
                }
                else
                {
                    // For list-only attributes, an existing selection is never changed. A new one
                    // is added only when a list value equals the brand after trimming both sides
                    // and ignoring case, so brand " Acme " matches value "ACME".
                    if (existing == null && attr.Values != null && attr.Values.Count > 0)
                    {
                        N11AttributeValue matched = attr.Values.FirstOrDefault(v => string.Equals((v.Value ?? "").Trim(), brandValue.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (matched != null)
                        {
                            selections.Add(new ProductAttributeSelection
                            {
                                AttributeId = attr.AttributeId.ToString(),
                                AttributeName = attr.AttributeName,
                                Required = attr.IsMandatory ? "Evet" : "Hayır",
                                AllowCustom = attr.IsCustomValue ? "Evet" : "Hayır",
                                AttrValueId = matched.Id.ToString(),
                                AttributeValuesName = matched.Value,
                                CustomValue = string.Empty,
                                IsVariant = attr.IsVariant ? "1" : "0",
                                IsSlicer = attr.IsSlicer ? "1" : "0",
                                AttributeOrder = attr.AttributeOrder.ToString()
                            });
                        }
                    }
                }
            }
        }


        //Henüz doldurulmamış zorunlu attribute alanları için yedek bir seçim üretiyoruz
        private void FillMissingMandatoryAttributes(ProductRecord product, VisionHint hint, List<N11CategoryAttribute> attributes, List<ProductAttributeSelection> selections)
        {
            // An attribute counts as filled only if a selection with its ID has a non-blank list
            // ID or custom value. A selection that is present but blank still gets a fallback.
            if (attributes == null || selections == null)
                return;

            foreach (N11CategoryAttribute attr in attributes.Where(x => x != null && x.IsMandatory))
            {
                string attrId = attr.AttributeId.ToString();
                bool alreadyFilled = selections.Any(x => x.AttributeId == attrId && (!string.IsNullOrWhiteSpace(x.AttrValueId) || !string.IsNullOrWhiteSpace(x.CustomValue)));
                if (alreadyFilled)
                    continue;

                // A null fallback leaves the attribute empty, and
                // ForceFillStillMissingMandatoryAttributes is what can still fill it, without
                // product or hint data.
                ProductAttributeSelection fallback = BuildMandatoryFallbackSelection(product, hint, attr);
                if (fallback != null)
                {
                    // The fallback is handed to AddOrReplaceSelection rather than appended, since
                    // a blank selection with the same ID may already be in the list.
                    AddOrReplaceSelection(selections, fallback);
                }
            }
        }

        /// <summary>
        /// Hâlâ boş kalan zorunlu attribute'leri ilk değerle ya da genel bir özel değerle doldurur.
        /// </summary>
        private void ForceFillStillMissingMandatoryAttributes(List<N11CategoryAttribute> attributes, List<ProductAttributeSelection> selections)
        {
            // Last-resort fill that uses only the attribute's own data. Required is always "Evet"
            // because the loop covers mandatory attributes only.
            if (attributes == null || selections == null)
                return;

            foreach (N11CategoryAttribute attr in attributes.Where(x => x != null && x.IsMandatory))
            {
                string attrId = attr.AttributeId.ToString();
                bool alreadyFilled = selections.Any(x => x.AttributeId == attrId && (!string.IsNullOrWhiteSpace(x.AttrValueId) || !string.IsNullOrWhiteSpace(x.CustomValue)));
                if (alreadyFilled)
                    continue;

                ProductAttributeSelection fallback = null;

                // A custom-value attribute that also has list values gets its first list value,
                // stored with AllowCustom "Hayır".
                if (attr.IsCustomValue && attr.Values != null && attr.Values.Count > 0)
                {
                    N11AttributeValue first = attr.Values[0];
                    fallback = new ProductAttributeSelection
                    {
                        AttributeId = attrId,
                        AttributeName = attr.AttributeName,
                        Required = "Evet",
                        AllowCustom = "Hayır",
                        AttrValueId = first.Id.ToString(),
                        AttributeValuesName = first.Value,
                        CustomValue = string.Empty,
                        IsVariant = attr.IsVariant ? "1" : "0",
                        IsSlicer = attr.IsSlicer ? "1" : "0",
                        AttributeOrder = attr.AttributeOrder.ToString()
                    };
                }
                else if (attr.IsCustomValue)
                {
                    fallback = new ProductAttributeSelection
                    {
                        AttributeId = attrId,
                        AttributeName = attr.AttributeName,
                        Required = "Evet",
                        AllowCustom = "Evet",
                        AttrValueId = string.Empty,
                        AttributeValuesName = string.Empty,
                        CustomValue = GetUltimateGenericCustomValue(attr),
                        IsVariant = attr.IsVariant ? "1" : "0",
                        IsSlicer = attr.IsSlicer ? "1" : "0",
                        AttributeOrder = attr.AttributeOrder.ToString()
                    };
                }
                else if (attr.Values != null && attr.Values.Count > 0)
                {
                    N11AttributeValue first = attr.Values[0];
                    fallback = new ProductAttributeSelection
                    {
                        AttributeId = attrId,
                        AttributeName = attr.AttributeName,
                        Required = "Evet",
                        AllowCustom = "Hayır",
                        AttrValueId = first.Id.ToString(),
                        AttributeValuesName = first.Value,
                        CustomValue = string.Empty,
                        IsVariant = attr.IsVariant ? "1" : "0",
                        IsSlicer = attr.IsSlicer ? "1" : "0",
                        AttributeOrder = attr.AttributeOrder.ToString()
                    };
                }

                if (fallback != null)
                {
                    AddOrReplaceSelection(selections, fallback);
                }
            }
        }

        /// <summary>
        /// Returns null for a null attribute or when no fallback can be built. Both branches try
        /// FindBestEnumFallbackValue first, and a match is stored as a list value with AllowCustom
        /// "Hayır".
        /// </summary>
        private ProductAttributeSelection BuildMandatoryFallbackSelection(ProductRecord product, VisionHint hint, N11CategoryAttribute attr)
        {
            if (attr == null) return null;

            string attrId = attr.AttributeId.ToString();

            // ÖNEMLİ: Boş string kontrolünden ÖNCE Enum'ları listelerde ara
            // Uygun bir enum değeri bulunursa DOĞRUDAN o seçilir
            if (attr.IsCustomValue)
            {
                N11AttributeValue bestValue = FindBestEnumFallbackValue(product, hint, attr);
                if (bestValue != null)
                {
                    return new ProductAttributeSelection
                    {
                        AttributeId = attrId,
                        AttributeName = attr.AttributeName,
                        Required = attr.IsMandatory ? "Evet" : "Hayır",
                        AllowCustom = "Hayır",
                        AttrValueId = bestValue.Id.ToString(),
                        AttributeValuesName = bestValue.Value,
                        CustomValue = string.Empty,
                        IsVariant = attr.IsVariant ? "1" : "0",
                        IsSlicer = attr.IsSlicer ? "1" : "0",
                        AttributeOrder = attr.AttributeOrder.ToString()
                    };
                }

                // Only custom-value attributes may fall back to free text, and a blank result from
                // BuildMandatoryFallbackCustomValue yields null.
                string customValue = BuildMandatoryFallbackCustomValue(product, hint, attr);
                if (!string.IsNullOrWhiteSpace(customValue))
                {
                    return new ProductAttributeSelection
                    {
                        AttributeId = attrId,
                        AttributeName = attr.AttributeName,
                        Required = attr.IsMandatory ? "Evet" : "Hayır",
                        AllowCustom = "Evet",
                        AttrValueId = string.Empty,
                        AttributeValuesName = string.Empty,
                        CustomValue = customValue,
                        IsVariant = attr.IsVariant ? "1" : "0",
                        IsSlicer = attr.IsSlicer ? "1" : "0",
                        AttributeOrder = attr.AttributeOrder.ToString()
                    };
                }

                return null;
            }

            // List-only attributes can take only a list value, so with no best match there is no
            // text fallback and null is returned.
            N11AttributeValue directBestValue = FindBestEnumFallbackValue(product, hint, attr);
            if (directBestValue != null)
            {
                return new ProductAttributeSelection
                {
                    AttributeId = attrId,
                    AttributeName = attr.AttributeName,
                    Required = attr.IsMandatory ? "Evet" : "Hayır",
                    AllowCustom = "Hayır",
                    AttrValueId = directBestValue.Id.ToString(),
                    AttributeValuesName = directBestValue.Value,
                    CustomValue = string.Empty,
                    IsVariant = attr.IsVariant ? "1" : "0",
                    IsSlicer = attr.IsSlicer ? "1" : "0",
                    AttributeOrder = attr.AttributeOrder.ToString()
                };
            }

            return null;
        }
    }
}
