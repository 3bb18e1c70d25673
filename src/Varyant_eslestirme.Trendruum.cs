/*
 * Builds and checks a Trendruum variant-matching grid on this form. PopulateTrendruumDataGridAsync
 * reads the mapped Trendruum category from the local SQLite database. It then fetches that
 * category's variant axes through TrendruumApiClient, using the keys of the store selected in
 * comboBox2. It adds one grid column per axis, fills rows from urun_varyantlari and loads the axis
 * names into comboBox5 and comboBox6. The helper methods normalise API flags and value lists, copy
 * variant text into axis cells one by one or in bulk, and check that the grid was loaded for
 * Trendruum before it is saved. _platformSurumu is read at the start of a load and compared again
 * after each await, so a load stops when the value has changed or the form is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// Every failure ends with a message box and an early return. The grid is cleared and
        /// rebuilt only after the schema is read, so a failed database lookup, key lookup or API
        /// call leaves the previous grid contents in place.
        /// </summary>
        private async Task PopulateTrendruumDataGridAsync(string platform, string magaza, string tedarikci, string sizinKategori)
        {
            // WAL journaling plus BusyTimeout=15000 make a locked database wait up to 15 seconds
            // before a command fails. The same string is used for both connections opened below.
            var connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            string kategoriId = null;
            string kategoriAdi = null;

            // Snapshot compared after each await; if another load has changed _platformSurumu in
            // the meantime, this run returns without touching the grid.
            var surum = _platformSurumu;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Only one mapping row is read, and it is keyed by all four of platform, store,
                // supplier and your own category.
                var cat2Query = @"
SELECT pazaryeri_kategori_id, pazaryeri_kategorisi
FROM kategori_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND sizin_kategoriniz = @sizinKategori
LIMIT 1";

                using (var cmd2 = new SQLiteCommand(cat2Query, conn))
                {
                    cmd2.Parameters.AddWithValue("@platform", platform);
                    cmd2.Parameters.AddWithValue("@magaza", magaza);
                    cmd2.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd2.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    using (var rdr2 = await cmd2.ExecuteReaderAsync())
                    {
                        if (await rdr2.ReadAsync())
                        {
                            object idObj = rdr2["pazaryeri_kategori_id"];
                            object nameObj = rdr2["pazaryeri_kategorisi"];

                            // A NULL column leaves the variable null, so a mapping row with no
                            // marketplace id is reported as a missing mapping below.
                            if (idObj != null && idObj != DBNull.Value)
                                kategoriId = idObj.ToString();

                            if (nameObj != null && nameObj != DBNull.Value)
                                kategoriAdi = nameObj.ToString();
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                MessageBox.Show(
                    "Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.",
                    "Kategori Eşleştirme Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The trimmed id is the value written into every row's CategoryId cell, and
            // TrendruumTablosuKaydaUygunMu later checks it against the same pattern.
            kategoriId = kategoriId.Trim();
            if (!TrendruumObjectIdDeseni.IsMatch(kategoriId))
            {
                MessageBox.Show(
                    "Trendruum kategori kimliği geçersiz: " + kategoriId + Environment.NewLine +
                    "Bu kategorinin Trendruum kategori eşleştirmesini yeniden yapınız.",
                    "Kategori Eşleştirme Hatalı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // API anahtarları yalnızca comboBox2'de seçili Trendruum mağazasından alınır;
            // seçim olmadan istek yapılmaz.
            if (!(comboBox2.SelectedItem is KeyValuePair<string, string> selectedMagaza))
            {
                MessageBox.Show("Trendruum mağaza seçimi bulunamadı.");
                return;
            }

            // The selected item's Value is the lookup key into _trendruumVaryantAnahtarlari; both
            // parts of the stored pair must be non-blank before they are passed to
            // TrendruumApiClient.
            var selectedMagazaKey = selectedMagaza.Value;
            if (string.IsNullOrWhiteSpace(selectedMagazaKey) ||
                !_trendruumVaryantAnahtarlari.TryGetValue(selectedMagazaKey, out var apiKeys) ||
                string.IsNullOrWhiteSpace(apiKeys.Key) || string.IsNullOrWhiteSpace(apiKeys.Value))
            {
                MessageBox.Show("Seçili Trendruum mağazasının API anahtar bilgileri bulunamadı.");
                return;
            }

            // 1) Kategori şeması -> data.variants (slug + name)
            var eksenler = new List<(string slug, string ad, List<TrendruumVariantValueItem> degerler)>();

            try
            {
                var trr = new TrendruumApiClient(apiKeys.Key, apiKeys.Value);
                var root = await trr.KategoriSemasiAsync(kategoriId);
                // Returning here skips the warnings as well, so a load that has gone stale stays
                // silent.
                if (surum != _platformSurumu || IsDisposed) return;

                if (root == null)
                {
                    MessageBox.Show("Trendruum kategori şeması boş döndü.");
                    return;
                }

                // Trendruum meta.status='error' döndüğünde aşağıdaki root["data"]
                // erişimi null/boş variants üretir ve hata "varyant ekseni yok" sanılırdı.
                if (string.Equals(
                    root["meta"]?["status"]?.ToString(),
                    "error",
                    StringComparison.OrdinalIgnoreCase))
                {
                    var apiMessage = root["meta"]?["message"]?.ToString();
                    MessageBox.Show(
                        "Trendruum kategori şeması alınamadı: " +
                        (string.IsNullOrWhiteSpace(apiMessage) ? "bilinmeyen hata" : apiMessage),
                        "Hata",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // When the response has no data object, the root itself is searched for variants.
                var dataNode = root["data"] as JObject ?? root;
                var variants = dataNode["variants"] as JArray;

                if (variants != null)
                {
                    // Slug ve görünür ad ayrı ayrı tekilleştirilir.
                    var gorulenSluglar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var gorulenAdlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var item in variants)
                    {
                        if (item == null || item.Type != JTokenType.Object)
                            continue;

                        var slug = item["slug"]?.ToString();
                        var ad = (item["name"]?.ToString() ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(ad))
                            continue;
                        // The slug is recorded before the name is checked, so two axes with
                        // different slugs but the same name both claim their slugs. Only the first
                        // one becomes a column, which keeps header texts unique for the
                        // header-based lookups later on.
                        if (!gorulenSluglar.Add(slug))
                            continue;
                        if (!gorulenAdlar.Add(ad))
                            continue;

                        // Kategori şemasında dolu values geldiyse ayrı değer çağrısına gerek kalmaz;
                        // truncated bayrağı veya eksik liste varsa detay çağrısı yapılır.
                        var inlineValues = item["values"] as JArray;
                        List<TrendruumVariantValueItem> degerler;
                        // The extra value request is sent once per axis, one after another.
                        // Example: three axes with truncated lists cost three more calls, and the
                        // staleness check runs after each of them.
                        if (TrendruumDogruMu(item["values_truncated"]) || inlineValues == null || inlineValues.Count == 0)
                        {
                            var values = await trr.OzellikDegerleriAsync(kategoriId, slug);
                            if (surum != _platformSurumu || IsDisposed) return;
                            degerler = TrendruumDegerListesiHazirla(values);
                        }
                        else degerler = TrendruumDegerListesiHazirla(inlineValues);

                        eksenler.Add((slug, ad, degerler));
                    }
                }
            }
            catch (Exception ex)
            {
                // If the load is already stale, the exception is dropped without showing a
                // message.
                if (surum != _platformSurumu || IsDisposed) return;
                MessageBox.Show(
                    "Trendruum kategori varyant eksenleri alınırken hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            if (surum != _platformSurumu || IsDisposed) return;

            // The old columns are removed here as well, so an axis-less category never shows
            // another category's columns.
            if (eksenler.Count == 0)
            {
                MessageBox.Show("Bu Trendruum kategorisinde varyant ekseni bulunamadı.", "Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();
                return;
            }

            // 2) Değeri olan eksen ComboBoxColumn, boş listede yalnız serbest metin TextBoxColumn.
            dataGridView1.AutoGenerateColumns = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();

            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryId", HeaderText = "Trendruum Kategori ID", ReadOnly = true });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryName", HeaderText = "Trendruum Kategori Adı", ReadOnly = true });

            // Kolon adı: "trr_" + slug
            foreach (var e in eksenler)
            {
                // The trr_ prefix is what TrendruumKolonuBul uses to tell Trendruum axis columns
                // apart from the fixed columns.
                string colName = $"trr_{e.slug}";

                // In a combo column, a cell's Value holds the value's slug (id) and shows its
                // name. An axis with no values gets a free-text column, where the typed text is
                // kept as the value.
                if (e.degerler.Count > 0)
                {
                    dataGridView1.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = colName,
                        HeaderText = e.ad,
                        Tag = e.slug,
                        DisplayMember = nameof(TrendruumVariantValueItem.name),
                        ValueMember = nameof(TrendruumVariantValueItem.id),
                        DataSource = e.degerler
                    });
                }
                else
                {
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = colName,
                        HeaderText = e.ad,
                        Tag = e.slug
                    });
                }
            }

            // Varyant alanları
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_barkod", HeaderText = "Varyant Barkodu" });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_degeri_1", HeaderText = "1. Varyant" });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { Name = "varyant_degeri_2", HeaderText = "2. Varyant" });

            // 3) urun_varyantlari'ndan doldur
            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // Rows are selected by supplier and your own category path only, not by platform
                // or store, and are ordered by barcode.
                var qVar = @"
SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND kategori_yolu = @katYolu
ORDER BY varyant_barkod";

                using (var cmdVar = new SQLiteCommand(qVar, conn))
                {
                    cmdVar.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmdVar.Parameters.AddWithValue("@katYolu", sizinKategori);

                    using (var dr = (SQLiteDataReader)await cmdVar.ExecuteReaderAsync())
                    {
                        while (await dr.ReadAsync())
                        {
                            int rIdx = dataGridView1.Rows.Add();
                            var row = dataGridView1.Rows[rIdx];

                            // Every row carries the same category id and name, because the save
                            // check tests CategoryId row by row.
                            row.Cells["CategoryId"].Value = kategoriId;
                            row.Cells["CategoryName"].Value = kategoriAdi;

                            if (dr["varyant_barkod"] != DBNull.Value)
                                row.Cells["varyant_barkod"].Value = dr["varyant_barkod"].ToString();

                            if (dr["varyant_degeri_1"] != DBNull.Value)
                                row.Cells["varyant_degeri_1"].Value = dr["varyant_degeri_1"].ToString();

                            if (dr["varyant_degeri_2"] != DBNull.Value)
                                row.Cells["varyant_degeri_2"].Value = dr["varyant_degeri_2"].ToString();
                        }
                    }
                }
            }

            // 4) ComboBox5 (kaynak kolon seçici) -> eksen adları
            isCombo5Loading = true;
            isCombo6Loading = true;
            try
            {
                // Yalnızca boş/whitespace adları çıkar.
                var eksenAdlari = eksenler
                    .Select(x => x.ad)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                comboBox5.DataSource = null;
                comboBox6.DataSource = null;
                if (eksenAdlari.Count > 0)
                {
                    // Each ComboBox gets its own list copy, so WinForms gives each one a separate
                    // binding position and a selection in one does not move the other.
                    comboBox5.DataSource = eksenAdlari.ToList();
                    comboBox5.SelectedIndex = -1;

                    comboBox6.DataSource = eksenAdlari.ToList();
                    comboBox6.SelectedIndex = -1;
                }
            }
            finally
            {
                isCombo5Loading = false;
                isCombo6Loading = false;
            }
        }

        // Trendruum boolean değerleri true/false string olarak da verebiliyor;
        // null/boş değer false sayılır.
        private static bool TrendruumDogruMu(JToken deger)
        {
            if (deger == null || deger.Type == JTokenType.Null)
                return false;

            if (deger.Type == JTokenType.Boolean)
                return deger.Value<bool>();

            var s = deger.ToString().Trim();
            return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        /// <summary>
        /// Turns raw value objects into id/name items, with the id taken from slug. Entries without
        /// a slug or name, and repeated slugs, are skipped. Repeated names are merged
        /// case-insensitively in the position where the name first appeared. Example: {RED, Red}
        /// followed by {red, Red} keeps one item, Red, whose id is red, because an all-lowercase
        /// slug replaces one that contains capitals.
        /// </summary>
        private static List<TrendruumVariantValueItem> TrendruumDegerListesiHazirla(JArray rawValues)
        {
            var result = new List<TrendruumVariantValueItem>();
            if (rawValues == null)
                return result;

            var indexOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Slugs are compared exactly, so RED and red both pass this step and then meet in the
            // name check.
            var goruldu = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rawToken in rawValues.Children())
            {
                if (rawToken == null || rawToken.Type != JTokenType.Object)
                    continue;

                var obj = (JObject)rawToken;
                var id = obj["slug"]?.ToString();
                var name = (obj["name"]?.ToString() ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(id) || name.Length == 0) continue;
                if (!goruldu.Add(id)) continue;

                if (indexOf.TryGetValue(name, out var idx))
                {
                    if (TrendruumSlugBuyukHarfIceriyor(result[idx].id) &&
                        !TrendruumSlugBuyukHarfIceriyor(id))
                        result[idx] = new TrendruumVariantValueItem { id = id, name = name };
                    continue;
                }

                indexOf[name] = result.Count;
                result.Add(new TrendruumVariantValueItem { id = id, name = name });
            }

            return result;
        }

        /// <summary>
        /// Returns true when any character is upper case; null or empty text gives false.
        /// </summary>
        private static bool TrendruumSlugBuyukHarfIceriyor(string slug)
        {
            return !string.IsNullOrEmpty(slug) && slug.Any(char.IsUpper);
        }

        /// <summary>
        /// Uses EqualsTrIgnoreCase to find the first column whose header matches attributeName. For
        /// each non-new row it then copies the trimmed text from variantColumnName into that
        /// column's cell, but only when the cell is empty, so values already chosen are kept.
        /// </summary>
        private void MatchTrendruumVariantColumn(DataGridView dgv, string attributeName, string variantColumnName)
        {
            DataGridViewColumn col = null;

            foreach (DataGridViewColumn c in dgv.Columns)
            {
                if (EqualsTrIgnoreCase(c.HeaderText, attributeName))
                {
                    col = c;
                    break;
                }
            }

            if (col == null)
                return;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow)
                    continue;

                object o = row.Cells[variantColumnName].Value;
                if (o == null)
                    continue;

                var variantValue = o.ToString().Trim();
                if (string.IsNullOrWhiteSpace(variantValue))
                    continue;

                var targetCell = row.Cells[col.Index];

                if (!IsCellEmpty(targetCell))
                    continue;

                if (col is DataGridViewComboBoxColumn)
                {
                    if (!(targetCell is DataGridViewComboBoxCell comboCell))
                        continue;

                    // Only TrendruumVariantValueItem entries are compared by name. On a match the
                    // cell gets the item's id, in line with the column's ValueMember; with no
                    // match the cell stays empty.
                    var match = comboCell.Items.OfType<TrendruumVariantValueItem>()
                        .FirstOrDefault(x => EqualsTrIgnoreCase(x.name, variantValue));

                    if (match != null)
                        comboCell.Value = match.id;
                }
                else if (col is DataGridViewTextBoxColumn)
                {
                    targetCell.Value = variantValue;
                }
            }
        }

        /// <summary>
        /// Bulk match: comboBox7 names the source column, textBox1 the value to match, textBox2 the
        /// value to write and comboBox8 the target column. The write value is checked before the
        /// match value, because an empty match value falls back to it.
        /// </summary>
        private void TrendruumTopluEslesme()
        {
            var kaynakCol = comboBox7.Text?.Trim();
            if (string.IsNullOrEmpty(kaynakCol))
            {
                MessageBox.Show("Kaynak sütun (ComboBox7) boş!", "Uyarı");
                return;
            }

            var eslesen = textBox1.Text?.Trim();
            var bosOlanaYaz = textBox2.Text?.Trim();

            if (string.IsNullOrEmpty(bosOlanaYaz))
            {
                MessageBox.Show("Yazılacak değer (textBox2) boş!", "Uyarı");
                return;
            }

            // With no match value, the empty source cells are first filled with the write value,
            // and that value then becomes the match value. This fill happens before the target
            // column is checked, so it stays even if the run stops at the empty comboBox8 warning.
            if (string.IsNullOrEmpty(eslesen))
            {
                var col0 = FindColumnByHeaderOrName(dataGridView1, kaynakCol);
                if (col0 != null)
                {
                    foreach (DataGridViewRow r in dataGridView1.Rows)
                    {
                        if (r.IsNewRow)
                            continue;

                        var cell = r.Cells[col0.Index];

                        if (IsCellEmpty(cell))
                            cell.Value = bosOlanaYaz;
                    }
                }

                textBox1.Text = bosOlanaYaz;
                eslesen = bosOlanaYaz;
            }

            var hedefCol = comboBox8.Text?.Trim();
            if (string.IsNullOrEmpty(hedefCol))
            {
                MessageBox.Show("Hedef sütun (ComboBox8) boş!", "Uyarı");
                return;
            }

            // With preserveExisting set, cells that already hold a value are passed to
            // MatchRowsByValue as kept; the rule is saved to smart memory only when at least one
            // row changed.
            var count = MatchRowsByValue(dataGridView1, kaynakCol, eslesen, hedefCol, bosOlanaYaz, preserveExisting: true);

            if (count > 0)
            {
                var hedefPlatform = comboBox1.Text?.Trim();
                SaveSmartMemory(hedefPlatform, kaynakCol, hedefCol, eslesen, bosOlanaYaz);
            }

            // The filter is applied again after the update, whether or not any row changed.
            ApplyFilter();

            MessageBox.Show($"Trendruum: Eşleşen satır güncelleme sayısı: {count}", "Bilgi");
        }

        /// <summary>
        /// Matches either the column name (trr_ plus the slug) or the visible header, ignoring
        /// case. Fixed columns such as varyant_barkod are never returned.
        /// </summary>
        private DataGridViewColumn TrendruumKolonuBul(string ad)
        {
            if (string.IsNullOrWhiteSpace(ad)) return null;
            foreach (DataGridViewColumn c in dataGridView1.Columns)
            {
                // Yalnızca Trendruum'a ait trr_ kolonları; aksi hâlde diğer platformların
                // column adlarıyla çakışıp yanlış platforma PATCH gönderilebilir.
                if (c.Name.StartsWith("trr_", StringComparison.Ordinal))
                {
                    if (c.Name.Equals(ad, StringComparison.OrdinalIgnoreCase) ||
                        c.HeaderText.Equals(ad, StringComparison.OrdinalIgnoreCase))
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs three checks in order and shows a warning on the first one that fails: the platform
        /// and table, then the chosen variant columns, then each row's category id.
        /// </summary>
        private bool TrendruumTablosuKaydaUygunMu(string platform, string pVar1Name, string pVar2Name)
        {
            // Both the platform argument and comboBox1's selection must be exactly "Trendruum",
            // which is case-sensitive. The grid must also contain the CategoryId and
            // varyant_barkod columns that the loader above adds.
            if (!string.Equals(platform, "Trendruum", StringComparison.Ordinal) ||
                !string.Equals(comboBox1.SelectedItem?.ToString(), "Trendruum", StringComparison.Ordinal) ||
                !dataGridView1.Columns.Contains("CategoryId") ||
                !dataGridView1.Columns.Contains("varyant_barkod"))
            {
                MessageBox.Show(
                    "Varyant tablosu Trendruum için yüklenmemiş. Kayıt yapılmadı.\r\n" +
                    "Lütfen kategoriyi yeniden seçiniz.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // A blank variant name is allowed; only a name that is given but has no trr_ column
            // stops the save.
            if ((!string.IsNullOrWhiteSpace(pVar1Name) && TrendruumKolonuBul(pVar1Name) == null) ||
                (!string.IsNullOrWhiteSpace(pVar2Name) && TrendruumKolonuBul(pVar2Name) == null))
            {
                MessageBox.Show(
                    "Seçilen varyant özelliği Trendruum tablosunda bulunamadı. Kayıt yapılmadı.\r\n" +
                    "Lütfen kategoriyi yeniden seçiniz.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.IsNewRow) continue;
                // A null cell or value becomes an empty string before the pattern test, so the
                // message shows an empty id.
                var categoryId = row.Cells["CategoryId"]?.Value?.ToString()?.Trim() ?? string.Empty;
                if (!TrendruumObjectIdDeseni.IsMatch(categoryId))
                {
                    MessageBox.Show(
                        "Tabloda Trendruum'a ait olmayan bir kategori kimliği var: " + categoryId +
                        Environment.NewLine +
                        "Kayıt yapılmadı. Lütfen kategoriyi yeniden seçiniz.",
                        "Uyarı",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Reached only when every non-new row carries a valid Trendruum category id.
            return true;
        }
    }
}
