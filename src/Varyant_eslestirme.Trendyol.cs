/*
 * Builds the variant-matching grid for a Trendyol category and fills it with the local variants of
 * products. It first finds the marketplace category mapped to the local category in
 * opencartdb.sqlite. It then reads that category's attributes from the Trendyol API and adds a
 * combo or text column for each variant or slicer attribute, loading combo values page by page;
 * the Renk attribute instead gets a built-in color list merged with colors from
 * trendyol_kontrol.sqlite. After that it adds barcode and two variant-value columns, fills one row
 * per local variant, and loads the distinct attribute names into comboBox5 and comboBox6. After
 * each await, the version counter _platformSurumu and IsDisposed are checked so that a stale or
 * closed form stops early. A separate helper pages attribute enum values from the Hepsiburada API
 * and returns them.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Varyant_eslestirme : Form
    {
        /// <summary>
        /// The four arguments must exactly match one kategori_eslestirme row, or the method shows a
        /// message and stops before any HTTP call. The grid is cleared only after the attribute
        /// response arrives and contains categoryAttributes, so earlier failures leave the previous
        /// grid as it was.
        /// </summary>
        private async Task PopulateTrendyolDataGridAsync(
            string platform,
            string magaza,
            string tedarikci,
            string sizinKategori
        )
        {
            // WAL mode and a 15000 ms busy timeout let this reader wait on a locked database
            // instead of failing at once; the same string is reused for the variant query further
            // down.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string kategoriId = null;
            // Snapshot of the form's version counter. Whenever _platformSurumu no longer equals
            // this value after an await, the method returns without touching the grid, so only the
            // matching load writes its results.
            int surum = _platformSurumu;

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                string selectQuery = @"
    SELECT pazaryeri_kategori_id
    FROM kategori_eslestirme
    WHERE platform = @platform
      AND magaza = @magaza
      AND tedarikci = @tedarikci
      AND sizin_kategoriniz = @sizinKategori
    LIMIT 1
";
                using (var cmd = new SQLiteCommand(selectQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    cmd.Parameters.AddWithValue("@sizinKategori", sizinKategori);

                    // ExecuteScalarAsync gives null when no row matches and DBNull when the column
                    // is NULL; in both cases kategoriId stays null and the check below stops the
                    // method.
                    object result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        kategoriId = result.ToString();
                    }
                }
            }

            if (String.IsNullOrEmpty(kategoriId))
            {
                MessageBox.Show("Seçtiğiniz kategoride varyantlı ürünleriniz var ancak önce kategori eşleştirmesini tamamlayınız.");
                return;
            }

            string attributesUrl = $"https://apigw.trendyol.com/integration/product/categories/{kategoriId}/attributes";

            try
            {
                // One HttpClient serves the attribute request and every value page, and it is
                // disposed when this block ends.
                using (var client = new HttpClient())
                {
                    string attributesJson = await client.GetStringAsync(attributesUrl);
                    if (surum != _platformSurumu || IsDisposed)
                        return;
                    JObject hm = JObject.Parse(attributesJson);

                    int topId = 0;
                    // topId stays 0 when the category id is not an integer; for example "411"
                    // gives 411, while "abc" gives 0, and that number is written into every row.
                    Int32.TryParse(kategoriId, out topId);
                    string topName = "Trendyol Kategorisi";
                    string displayName = "Trendyol Kategorisi";
                    // A missing key yields null and takes the message path; a key holding a
                    // non-array makes the cast throw, which the outer catch reports.
                    JArray categoryAttributes = (JArray)hm["categoryAttributes"];
                    if (categoryAttributes == null)
                    {
                        MessageBox.Show("Bu kategoride özellik bulunamadı.");
                        return;
                    }

                    this.dataGridView1.AutoGenerateColumns = false;
                    this.dataGridView1.Columns.Clear();
                    this.dataGridView1.Rows.Clear();

                    DataGridViewTextBoxColumn catIdCol = new DataGridViewTextBoxColumn
                    {
                        Name = "CategoryId",
                        HeaderText = "Trendyol Kategori ID",
                        ReadOnly = true
                    };
                    this.dataGridView1.Columns.Add(catIdCol);
                    DataGridViewTextBoxColumn catNameCol = new DataGridViewTextBoxColumn
                    {
                        Name = "CategoryName",
                        HeaderText = "Trendyol Kategori Adı",
                        ReadOnly = true
                    };
                    this.dataGridView1.Columns.Add(catNameCol);
                    // Hidden, but still filled on every row so that code reading the rows can find
                    // the display name.
                    DataGridViewTextBoxColumn displayNameCol = new DataGridViewTextBoxColumn
                    {
                        Name = "DisplayName",
                        HeaderText = "Display Name",
                        ReadOnly = true,
                        Visible = false
                    };
                    this.dataGridView1.Columns.Add(displayNameCol);

                    // Set by any variant or slicer attribute, even one without a name;
                    // allVarSlicerList collects only the named ones and later feeds comboBox5 and
                    // comboBox6.
                    bool anyVarianterOrSlicer = false;
                    List<string> allVarSlicerList = new List<string>();

                    foreach (var attr in categoryAttributes)
                    {
                        // A missing flag counts as false, so an attribute is used only when
                        // varianter or slicer is true.
                        bool varianter = attr["varianter"]?.Value<bool>() ?? false;
                        bool slicer = attr["slicer"]?.Value<bool>() ?? false;

                        if (varianter || slicer)
                        {
                            anyVarianterOrSlicer = true;
                            string attributeName = attr["attribute"]?["name"]?.ToString() ?? "";
                            bool allowCustom = attr["allowCustom"]?.Value<bool>() ?? false;
                            // A missing id becomes 0, which gives the column name attr_0 and
                            // requests values for attribute 0.
                            int attributeId = attr["attribute"]?["id"]?.Value<int>() ?? 0;

                            // Unnamed attributes get no column, although they still count toward
                            // anyVarianterOrSlicer.
                            if (!string.IsNullOrEmpty(attributeName))
                            {
                                allVarSlicerList.Add(attributeName);

                                List<AttributeValueItem> dataList = new List<AttributeValueItem>();

                                // Values are fetched only for closed attributes; attributes that
                                // allow custom input skip the API and keep an empty dataList.
                                if (!allowCustom)
                                {
                                    // Paging starts at page 0 with one assumed page; page 0 then
                                    // replaces totalPages, so a response with totalPages 3 fetches
                                    // pages 0, 1 and 2 of up to 1000 values each.
                                    int currentPage = 0;
                                    int totalPages = 1;
                                    int pageSize = 1000;

                                    do
                                    {
                                        string valuesUrl = string.Format(
                                            "https://apigw.trendyol.com/integration/product/categories/{0}/attributes/{1}/values?page={2}&size={3}",
                                            kategoriId, attributeId, currentPage, pageSize
                                        );

                                        try
                                        {
                                            // A version mismatch here returns from the whole
                                            // method, not just the paging loop, so no half-built
                                            // column set is completed.
                                            HttpResponseMessage resp = await client.GetAsync(valuesUrl);
                                            if (surum != _platformSurumu || IsDisposed)
                                                return;
                                            if (resp.IsSuccessStatusCode)
                                            {
                                                string valuesJson = await resp.Content.ReadAsStringAsync();
                                                if (surum != _platformSurumu || IsDisposed)
                                                    return;
                                                JObject pageObj = JObject.Parse(valuesJson);

                                                // The page count is read only from the first page;
                                                // later pages cannot extend or shorten the loop.
                                                if (currentPage == 0 && pageObj["totalPages"] != null)
                                                {
                                                    totalPages = pageObj["totalPages"].Value<int>();
                                                }

                                                JArray content = (JArray)pageObj["content"];
                                                if (content != null)
                                                {
                                                    foreach (var val in content)
                                                    {
                                                        // Missing fields become id 0 and an empty name; such
                                                        // entries are kept and appear as choices in the
                                                        // combo.
                                                        int attrValId = val["attributeValueId"]?.Value<int>() ?? 0;
                                                        string attrValName = val["attributeValue"]?.ToString() ?? "";
                                                        dataList.Add(new AttributeValueItem
                                                        {
                                                            Id = attrValId,
                                                            Name = attrValName
                                                        });
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A non-success status ends paging for this
                                                // attribute and keeps the values gathered so far;
                                                // the column is still created.
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Network or parse errors on a value page also end
                                            // paging quietly with a partial list, instead of
                                            // reaching the outer catch.
                                            break;
                                        }

                                        currentPage++;
                                    }
                                    while (currentPage < totalPages);
                                }

                                // The Trendyol attribute id is encoded in the column name and also
                                // stored in Tag for later lookup.
                                string columnName = $"attr_{attributeId}";
                                // Closed attributes get a combo column, and so does Renk even when
                                // it allows custom values; every other custom attribute gets a
                                // free-text column.
                                if (!allowCustom || attributeName.Equals("Renk", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (attributeName.Equals("Renk", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // For Renk, any values fetched from the API are discarded,
                                        // so the combo ids here are local sequence numbers and not
                                        // Trendyol value ids.
                                        dataList.Clear();

                                        string[] colorList = new string[] {
"Çok Renkli", "Standart", "Tek Renk", "Mor", "Altın", "Antrasit", "Ten", "Antrasit - Lacivert", "Antrasit - Siyah", "Armalı", "Asker Yeşili", "Askeri Yeşil", "Açık Gri", "Açık Mavi", "Açık Mor", "Açık Pembe", "Açık Sarı", "Açık Taba", "Açık Yeşil", "Bakır", "Bal Rengi", "Bari", "Bebek Pembesi", "Bej", "Bej - Kahverengi", "Bej - Siyah", "Benetton", "Beyaz", "Beyaz - Açık Gri", "Beyaz - Fuşya", "Mürdüm", "Leopar", "Beyaz - Füme", "Beyaz - Gri", "Beyaz - Gümüş", "Beyaz - Kırmızı", "Beyaz - Lacivert", "Beyaz - Lacivert - Kırmızı", "Beyaz - Lila", "Beyaz - Mavi", "Beyaz - Pembe", "Beyaz - Saks Mavisi", "Beyaz - Sarı", "Beyaz - Siyah", "Beyaz - Siyah - Kırmızı", "Beyaz - Turuncu", "Beyaz - Yeşil", "Bordo", "Bordo - Siyah", "Bordo - Turuncu", "Bronz", "Bronz - Altın", "Brown", "Buz Mavisi", "Camel", "Camgöbeği", "Cappuccino", "Deniz Mavisi", "Eflatun", "Ekru", "Fıstık Yeşili", "Fuşya", "Fuşya - Siyah", "Fuşya - Yeşil", "Füme", "Füme - Gri", "Füme - Siyah", "Gabardin Siyah", "Göl Mavisi", "Gold", "Gri", "Gri - Bej", "Gri - Beyaz", "Gri - Bordo", "Gri - Fuşya", "Gri - Koyu Gri", "Gri - Kırmızı", "Gri - Lacivert", "Gri - Lacivert - Kırmızı", "Gri - Mavi", "Gri - Melanj", "Gri - Mor", "Gri - Pembe", "Gri - Saks Mavisi", "Gri - Sarı", "Gri - Siyah", "Gri - Turuncu", "Gri - Yeşil", "Gül - Altın", "Gül Kurusu", "Gümüş", "Haki", "Haki - Beyaz", "Haki - Siyah", "Haki - Turuncu", "Haki - Yeşil", "Hardal", "Indigo", "Indigo - Fuşya", "İndigo", "Kahve - Vizon", "Kahverengi", "Kahverengi - Yeşil", "Kamuflaj", "Kapuçino", "Kavuniçi", "Kiremit", "Koyu Bordo", "Koyu Gri", "Koyu Gri - Beyaz", "Koyu Gri - Bordo", "Koyu Gri - Fuşya", "Koyu Gri - Gümüş", "Koyu Gri - Kırmızı", "Koyu Gri - Lacivert", "Koyu Gri - Pembe", "Koyu Gri - Sarı", "Koyu Gri - Siyah", "Koyu Gri - Turuncu", "Koyu Gri - Yeşil", "Koyu Kahverengi", "Koyu Kırmızı", "Koyu Lacivert", "Koyu Mavi", "Koyu Mor", "Koyu Pembe", "Koyu Kül", "Krem", "Kum Beji", "Kum Rengi", "Kum Rengi - Gri", "Kırık Beyaz", "Kırrmızı", "Kızıl", "Kırmızı", "Kırmızı - Gri", "Kırmızı - Lacivert", "Kırmızı - Mavi", "Kırmızı - Pembe", "Kırmızı - Sarı", "Kırmızı - Siyah", "Kırmızı - Yeşil", "Lacivert", "Lacivert - Acı Kahve", "Lacivert - Beyaz", "Lacivert - Beyaz - Kırmızı", "Lacivert - Beyaz - Taba", "Lacivert - Fuşya", "Lacivert - Gümüş", "Lacivert - Kırmızı", "Lacivert - Limon", "Lacivert - Mavi", "Lacivert - Pembe", "Lacivert - Saks Mavisi", "Lacivert - Turuncu", "Lacivert - Yeşil", "Lila", "Lila - Mint", "Lime", "Limon Sarısı - Yeşil", "Mandalina Rengi", "Mat Beyaz", "Mat Kırmızı Siyah", "Mat Siyah", "Mercan", "Metalik Gri", "Mint Yeşil", "Mavi", "Mavi - Beyaz", "Mavi - Kırmızı", "Mavi - Lacivert", "Mavi - Mor", "Mavi - Pembe", "Mavi - Sarı", "Mavi Desenli", "Nar Çiceği", "Narçiçeği", "Neon Pembe", "Neon Sarı", "Neon Turuncu", "Neon Yeşil", "Neon Yeşil - Siyah", "Nude", "Ordu Yeşili", "Pembe", "Pembe - Açık Gri", "Pembe - Beyaz", "Pembe - Mavi", "Pembe - Mor", "Pembe - Siyah", "Petrol", "Petrol Mavisi", "Platin", "Portakal Rengi", "Pudra", "Renkli", "Rose", "Royel Mavi", "Sap Yeşili", "Sarp Yeşili", "Saks", "Saks Mavisi - Siyah", "Saks Mavisi - Yeşil", "Sarı", "Sarı - Gri", "Sarı - Kırmızı", "Sarı - Lacivert", "Sarı - Siyah", "Sarı - Yeşil", "Siyah", "Siyah - Altın", "Siyah - Antrasit", "Siyah - Antrasit - Antramelanj", "Siyah - Bej", "Siyah - Beyaz", "Siyah - Beyaz - Mavi", "Siyah - Bordo - Mavi - Beyaz", "Siyah - Fuşya", "Siyah - Gold", "Siyah - Gri", "Siyah - Gri - Gümüş", "Siyah - Gri - Kırmızı", "Siyah - Gri - Mavi", "Siyah - Gri - Turuncu", "Siyah - Kırmızı", "Siyah - Kırmızı - Gri", "Siyah - Kırmızı - Sarı", "Siyah - Lacivert", "Siyah - Mavi", "Siyah - Mercan", "Siyah - Mor", "Siyah - Pembe", "Siyah - Saks Mavisi", "Siyah - Sarı", "Siyah - Turuncu", "Siyah - Yeşil", "Siyah Kırmızı", "Siyah Sarı", "Stand Rose", "Su Yeşili", "Sütlü Kahve", "Taba", "Tarçın", "Tarçın - Haki", "Taş", "Taş Gri", "Ten Rengi", "Tony Martin", "Toprak", "Turkuaz", "Turkuaz - Yeşil", "Turuncu", "Turuncu - Kırmızı - Siyah", "Turuncu - Mavi", "Vizon", "Vişne Çürüğü", "Yeşil", "Yeşil - Fuşya", "Yeşil - Mavi", "Yeşil - Melanj", "Yeşil - Sarı", "Yeşil - Siyah", "Yeşil - Vizon", "Zümrüt", "Şarap Kırmızısı", "Şeffaf", "Şeffaf - Kırmızı"
                                        };

                                        // Case-insensitive, so "Beyaz" and "beyaz" from either
                                        // source produce a single entry, and the first spelling
                                        // seen is kept.
                                        HashSet<string> seenColorNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                        for (int ci = 0; ci < colorList.Length; ci++)
                                        {
                                            string c = (colorList[ci] ?? "").Trim();
                                            if (c.Length == 0)
                                                continue;
                                            if (seenColorNames.Add(c))
                                            {
                                                // Ids follow list position, giving 1..n with no gaps
                                                // because skipped duplicates add nothing; after
                                                // three colors, the next one gets id 4.
                                                int cid = dataList.Count + 1;
                                                dataList.Add(new AttributeValueItem { Id = cid, Name = c });
                                            }
                                        }

                                        // Database colors come after the built-in list and are
                                        // added only when not already present, ignoring case.
                                        List<string> colorsFromRenkler = GetTrendyolKontrolRenklerFromKontrolDb();
                                        for (int rr = 0; rr < colorsFromRenkler.Count; rr++)
                                        {
                                            string c = (colorsFromRenkler[rr] ?? "").Trim();
                                            if (c.Length == 0)
                                                continue;
                                            if (seenColorNames.Add(c))
                                            {
                                                int cid = dataList.Count + 1;
                                                dataList.Add(new AttributeValueItem { Id = cid, Name = c });
                                            }
                                        }
                                    }
                                    // Cells in this column store the Id of the chosen item and
                                    // show its Name; an existing cell value that is not in
                                    // dataList makes the DataGridView raise its DataError event.
                                    DataGridViewComboBoxColumn comboCol = new DataGridViewComboBoxColumn
                                    {
                                        Name = columnName,
                                        HeaderText = attributeName,
                                        Tag = attributeId,
                                        DisplayMember = "Name",
                                        ValueMember = "Id",
                                        DataSource = dataList
                                    };
                                    this.dataGridView1.Columns.Add(comboCol);
                                }
                                else
                                {
                                    DataGridViewTextBoxColumn txtCol = new DataGridViewTextBoxColumn
                                    {
                                        Name = columnName,
                                        HeaderText = attributeName,
                                        Tag = attributeId
                                    };
                                    this.dataGridView1.Columns.Add(txtCol);
                                }
                            }
                        }
                    }

                    // The grid has already been cleared and holds only the category columns at
                    // this point; the method stops before the variant columns and rows are added.
                    if (!anyVarianterOrSlicer)
                    {
                        MessageBox.Show(
                            "Bu kategorideki ürünlerinizde varyantlı ürünler mevcut ancak eşleştirme yaptığınız Trendyol kategorisinde ürün varyantlamasına izin verilmemektedir. ",
                            "Varyant Uyarısı",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }

                    // The barcode and two value columns are editable, unlike the category columns.
                    DataGridViewTextBoxColumn varyantBarkodColumn = new DataGridViewTextBoxColumn
                    {
                        Name = "varyant_barkod",
                        HeaderText = "Varyant Barkodu"
                    };
                    this.dataGridView1.Columns.Add(varyantBarkodColumn);

                    DataGridViewTextBoxColumn varyantDegeri1Column = new DataGridViewTextBoxColumn
                    {
                        Name = "varyant_degeri_1",
                        HeaderText = "1. Varyant"
                    };
                    this.dataGridView1.Columns.Add(varyantDegeri1Column);

                    DataGridViewTextBoxColumn varyantDegeri2Column = new DataGridViewTextBoxColumn
                    {
                        Name = "varyant_degeri_2",
                        HeaderText = "2. Varyant"
                    };
                    this.dataGridView1.Columns.Add(varyantDegeri2Column);

                    using (var conn2 = new SQLiteConnection(connStr))
                    {
                        // This connection opens and reads synchronously on the calling thread,
                        // after the awaited API work has finished.
                        conn2.Open();
                        // The supplier is matched against kaynak_adi and the local category path
                        // against kategori_yolu; rows come back sorted by barcode.
                        string varyantQuery = @"
            SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2
            FROM urun_varyantlari
            WHERE kaynak_adi = @kaynak
              AND kategori_yolu = @katYolu
            ORDER BY varyant_barkod
        ";
                        using (var cmdVar = new SQLiteCommand(varyantQuery, conn2))
                        {
                            cmdVar.Parameters.AddWithValue("@kaynak", tedarikci);
                            cmdVar.Parameters.AddWithValue("@katYolu", sizinKategori);

                            using (var reader = cmdVar.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Each local variant becomes one row, and every row carries
                                    // the same category id, name and display name.
                                    int rowIndex = this.dataGridView1.Rows.Add();
                                    DataGridViewRow row = this.dataGridView1.Rows[rowIndex];

                                    row.Cells["CategoryId"].Value = topId;
                                    row.Cells["CategoryName"].Value = topName;
                                    row.Cells["DisplayName"].Value = displayName;

                                    // NULL database values leave the cell empty instead of writing
                                    // an empty string.
                                    if (reader["varyant_barkod"] != DBNull.Value)
                                        row.Cells["varyant_barkod"].Value = reader["varyant_barkod"].ToString();
                                    if (reader["varyant_degeri_1"] != DBNull.Value)
                                        row.Cells["varyant_degeri_1"].Value = reader["varyant_degeri_1"].ToString();
                                    if (reader["varyant_degeri_2"] != DBNull.Value)
                                        row.Cells["varyant_degeri_2"].Value = reader["varyant_degeri_2"].ToString();
                                }
                            }
                        }
                    }

                    // Raised while the data sources are replaced, so code that checks these flags
                    // can ignore the selection changes that the assignments trigger.
                    isCombo5Loading = true;
                    isCombo6Loading = true;

                    // Distinct is case-sensitive here, so names differing only in case would both
                    // appear.
                    List<string> combo56List = allVarSlicerList.Distinct().ToList();
                    if (combo56List.Count > 0)
                    {
                        // Each combo box gets its own copy of the list, so they do not share one
                        // binding position and can be selected separately.
                        this.comboBox5.DataSource = combo56List.ToList();
                        // Clears the first item that binding selects automatically, so both boxes
                        // start with no choice.
                        this.comboBox5.SelectedIndex = -1;
                        this.comboBox6.DataSource = combo56List.ToList();
                        this.comboBox6.SelectedIndex = -1;
                    }
                    else
                    {
                        this.comboBox5.DataSource = null;
                        this.comboBox6.DataSource = null;
                    }

                    isCombo5Loading = false;
                    isCombo6Loading = false;
                }
            }
            catch (Exception ex)
            {
                // Errors that arrive after the form changed version or closed are dropped
                // silently; otherwise the message shows the exception text.
                if (surum != _platformSurumu || IsDisposed)
                    return;
                MessageBox.Show("API isteği sırasında hata oluştu: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty list when the table has no usable rows. Exceptions such as a missing
        /// file or table are not caught here, so they reach the caller's catch.
        /// </summary>
        private List<string> GetTrendyolKontrolRenklerFromKontrolDb()
        {
            // trendyol_kontrol.renkler tablosundaki tüm renk kayıtlarını (DISTINCT) çeker.
            var result = new List<string>();

            // A relative Data Source resolves against the process's current working directory.
            string connStr =
                "Data Source=trendyol_kontrol.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Open();

                // SQLite's DISTINCT compares with binary collation, so values differing only in
                // case both come back; the caller removes those duplicates itself.
                string sql = @"
SELECT DISTINCT TRIM(renkler) AS renk
FROM renkler
WHERE renkler IS NOT NULL
  AND TRIM(renkler) <> ''
ORDER BY TRIM(renkler);";

                using (var cmd = new SQLiteCommand(sql, conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // NULL and blank values cannot pass the query's filter, but the check is
                        // repeated on each row before adding.
                        string renk = r["renk"] == DBNull.Value
                            ? ""
                            : r["renk"].ToString();

                        if (!string.IsNullOrWhiteSpace(renk))
                            result.Add(renk.Trim());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pages through Hepsiburada enum values for one attribute of a category and returns the
        /// items that have both an id and a value. The request stops at the first non-success
        /// status, empty body or success=false object and returns what was collected so far, while
        /// exceptions from the request or from JSON parsing propagate to the caller.
        /// </summary>
        private async Task<List<HepsiburadaEnumItem>> FetchAllEnumValuesForAttributeAsync(HttpClient client, string kategoriId, string attributeId)
        {
            var allResults = new List<HepsiburadaEnumItem>();

            int size = 1000;
            int currentPage = 0;
            // One page is assumed until the first response's X-Total-Count header says otherwise;
            // without that header only page 0 is fetched.
            int totalPages = 1;

            do
            {
                // The host and path are a constant interpolated into the string; kategoriId and
                // attributeId are inserted as given.
                string url = $"https://{"mpop.hepsiburada.com/product/api/categories"}/{kategoriId}/attribute/{attributeId}/values" +
                             $"?page={currentPage}&size={size}";
                
                HttpResponseMessage resp = await client.GetAsync(url);
                if (!resp.IsSuccessStatusCode) break;

                if (currentPage == 0 && resp.Headers.TryGetValues("X-Total-Count", out var tcList))
                {
                    // The page count is rounded up from the total, so 2500 items at 1000 per page
                    // give Math.Ceiling(2.5) = 3 pages; an unparseable header keeps one page.
                    if (int.TryParse(tcList.FirstOrDefault(), out int total)) totalPages = (int)Math.Ceiling(total / (double)size);
                }

                string json = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(json)) break;

                var jsonToken = JToken.Parse(json);
                
                // An object whose success field is a false boolean is treated as an error body;
                // success missing or of another type lets parsing go on.
                if (jsonToken is JObject joCheck) 
                {
                    var successToken = joCheck["success"];
                    if (successToken != null && successToken.Type == JTokenType.Boolean && !successToken.Value<bool>()) 
                    {
                        // API başarısız (hata nesnesi) döndü, bu sayfadaki işlemi pas geç ve çık.
                        break; 
                    }
                }

                // Accepts either a bare array or an object with an array under data; any other
                // shape adds nothing for this page, but paging continues.
                JArray dataArray = null;
                if (jsonToken is JArray ja) {
                    dataArray = ja;
                }
                else if (jsonToken is JObject jo) {
                    if (jo["data"] is JArray doja) {
                        dataArray = doja;
                    }
                }

                if (dataArray != null)
                {
                    // id and value are taken as strings, and entries missing either one are
                    // dropped instead of being stored as null.
                    var pageData = dataArray.Select(x => new HepsiburadaEnumItem
                    {
                        id = x["id"]?.ToString(),
                        value = x["value"]?.ToString()
                    }).Where(e => !string.IsNullOrEmpty(e.id) && !string.IsNullOrEmpty(e.value)).ToList();

                    allResults.AddRange(pageData);
                }

                currentPage++;

            } while (currentPage < totalPages);

            return allResults;
        }
    }
}
