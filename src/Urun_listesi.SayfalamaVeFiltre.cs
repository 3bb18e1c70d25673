/*
 * Handles paging, sorting, free-text search and per-column header filters for the product grid
 * over the SQLite table urun_tablosu, and also fills a store combo box from a remote endpoint. A
 * change of selection in comboBox3, or a header filter, resets to page 1 and calls
 * RefreshPagingAsync. That method counts the matching rows and then calls LoadPageAsync to fetch
 * one page with LIMIT/OFFSET. Both queries build the same WHERE fragments from the supplier
 * filter, _searchText/_searchColumn and _columnFilters, so the page count and the page contents
 * agree. A left click on a header sorts, a right click opens a filter, and DataBindingComplete
 * relabels the headers after each bind and marks filtered ones with an icon.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /// <summary>
        /// Posts with no body and fills comboBox2 with name-to-id KeyValuePair items. Every failure
        /// ends in a message box rather than being rethrown, so callers always continue.
        /// </summary>
        private async Task LoadTrendruumMagazaAdlariIntoComboBox2()
        {
            string apiUrl = "https://panel.example/opencart_pazaryeri_entegrasyonu/trendruum/fetch_trendruum_magaza.php";

            try
            {
                // HttpClient'e Authorization başlığını ekleyelim
                client.DefaultRequestHeaders.Clear();
                // The headers are cleared first so the shared client carries only this bearer
                // token, but clearing also drops any other default headers set on it earlier.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                HttpResponseMessage response = await client.PostAsync(apiUrl, null);
                // A non-success status throws HttpRequestException, so it reaches the
                // connection-error catch below.
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                // The response is read dynamically and is expected to have a success flag and a
                // magazalar array whose items have magaza_adi and magaza_id. A missing member
                // throws at runtime and lands in the general catch.
                dynamic data = JsonConvert.DeserializeObject(responseBody);

                if (data.success == true)
                {
                    // The list is only cleared on success, so after a failure the previous items
                    // stay in the combo box.
                    comboBox2.Items.Clear();
                    foreach (var magaza in data.magazalar)
                    {
                        comboBox2.Items.Add(new KeyValuePair<string, string>(magaza.magaza_adi.ToString(), magaza.magaza_id.ToString()));
                    }
                    comboBox2.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Trendruum mağaza bilgileri alınamadı.",
                        "Hata",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                MessageBox.Show("Sunucuyla bağlantıda hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Trendruum mağaza yüklenirken bir hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A blank selection empties the grid and sets the paging state to page 1 of 0. Any other
        /// value restarts at page 1 and recounts, because the supplier filter changes the total.
        /// </summary>
        private async void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(comboBox3.SelectedItem?.ToString()))
            {
                dataGridView1.DataSource = null;
                dataGridView1.Columns.Clear();
                _headerCheckBox.Visible = false;

                _currentPage = 1;
                _totalCount = 0;
                _totalPages = 0;
                UpdatePagingUi();
                return;
            }

            _currentPage = 1;
            await RefreshPagingAsync();
        }

        /// <summary>
        /// Does nothing on the first page. Moving between pages reloads only the page, since the
        /// total cannot change.
        /// </summary>
        private async void btnPrev_Click(object sender, EventArgs e)
        {
            if (_currentPage <= 1) return;
            _currentPage--;
            await LoadPageAsync();
        }

        private async void btnNext_Click(object sender, EventArgs e)
        {
            // When _totalPages is 0, after the selection was cleared, this guard blocks every Next
            // click.
            if (_currentPage >= _totalPages) return;
            _currentPage++;
            await LoadPageAsync();
        }

        private async Task RefreshPagingAsync()
        {
            _totalCount = await GetTotalCountAsync();
            // Math.Max keeps at least one page. With a page size of 50, 0 rows gives 1 page and
            // 101 rows gives ceil(2.02) = 3.
            _totalPages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
            await LoadPageAsync();
        }

        private Task<int> GetTotalCountAsync()
        {
            // The query runs inside a delegate handed to DbYardim.ArkaPlanda, and each call opens
            // its own connection and command.
            return DbYardim.ArkaPlanda(() =>
           {
               using (var con = new SQLiteConnection(connectionString))
               using (var cmd = con.CreateCommand())
               {
                   string searchWhere = BuildSearchWhereSql();
                   // The supplier fragment is built on the same command as the other fragments, so
                   // every fragment targets the command that is executed.
                   string supplierWhere = BuildSupplierFilterSql(cmd);

                   // WHERE 1=1 lets each fragment start with AND, including when it is empty.
                   // These fragments must stay identical to the ones in LoadPageAsync, or the page
                   // count drifts from the rows shown.
                   cmd.CommandText = $@"
        SELECT COUNT(*)
        FROM urun_tablosu
        WHERE 1=1
        {supplierWhere}
        {searchWhere}
        {BuildMultiFilterWhereSql(cmd)};";

                   // @q is added under exactly the same condition in which BuildSearchWhereSql
                   // emits its LIKE @q, and the % wrapping turns it into a substring match.
                   if (!string.IsNullOrWhiteSpace(_searchText) && !string.IsNullOrWhiteSpace(_searchColumn))
                       cmd.Parameters.AddWithValue("@q", "%" + _searchText + "%");

                   con.Open();
                   // A null scalar falls back to 0.
                   return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
               }
           });
        }
        /// <summary>
        /// Loads the rows of _currentPage. For example, page 3 with a page size of 50 gives offset
        /// (3-1)*50 = 100. The ORDER BY and search fragments are built before the background
        /// delegate runs, while the supplier and column filters are built inside it on the command.
        /// </summary>
        private async Task LoadPageAsync()
        {
            int offset = (_currentPage - 1) * PageSize;

            // Sorting
            string orderBySql = BuildOrderBySql(_sortColumn, _sortDirection);

            // Search
            string whereExtra = BuildSearchWhereSql();

            DataTable dt = await DbYardim.ArkaPlanda(() =>
            {
                using (var con = new SQLiteConnection(connectionString))
                using (var cmd = con.CreateCommand())
                {
                    string supplierWhere = BuildSupplierFilterSql(cmd);

                    // varyant_sayisi counts the variants that match both urun_kodu and kaynak_adi.
                    // It is exposed as a column so it can be shown, sorted and filtered like the
                    // stored fields.
                    cmd.CommandText = $@"
    SELECT *,
           (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.urun_kodu = urun_tablosu.urun_kodu AND v.kaynak_adi = urun_tablosu.kaynak_adi) AS varyant_sayisi
    FROM urun_tablosu
    WHERE 1=1
    {supplierWhere}
    {whereExtra}
    {BuildMultiFilterWhereSql(cmd)}
    {orderBySql}
    LIMIT @limit OFFSET @offset;";

                    if (!string.IsNullOrWhiteSpace(_searchText) && !string.IsNullOrWhiteSpace(_searchColumn))
                        cmd.Parameters.AddWithValue("@q", "%" + _searchText + "%");

                    // The limit and offset are bound as parameters rather than put into the SQL
                    // text.
                    cmd.Parameters.AddWithValue("@limit", PageSize);
                    cmd.Parameters.AddWithValue("@offset", offset);

                    con.Open();

                    using (var da = new SQLiteDataAdapter(cmd))
                    {
                        DataTable tempDt = new DataTable();
                        da.Fill(tempDt);
                        // The table is passed through XmlDurumSutunuDoldur before it leaves the
                        // delegate, so the grid receives it already processed.
                        XmlDurumSutunuDoldur(tempDt);
                        return tempDt;
                    }
                }
            });

            // Binding raises DataBindingComplete, which relabels the headers. Only after that are
            // the stored selections reapplied, the paging label refreshed and the blacklist
            // coloring awaited.
            dataGridView1.DataSource = dt;
            ApplySelectionsToCurrentPage();
            UpdatePagingUi();
            await ColorBlacklistedRows();
        }
        /// <summary>
        /// Whitelist of column names accepted for sorting and filtering, compared
        /// case-insensitively after trimming. A null or blank name is rejected, and xml_durum is
        /// not in the list.
        /// </summary>
        private static bool IsAllowedOrderColumn(string col)
        {
            string[] allowed = new string[]
            {
                 "rowid","urun_id","kaynak_adi","urun_kodu","kdv_orani","urun_adi","aciklama","kategori_yolu",
                "fiyat","stok","resim_1","resim_2","resim_3","resim_4","resim_5","resim_6","resim_7",
                "resim_8","resim_9","resim_10","piyasa_fiyati","barkod","desi","renk","beden","en","boy","yukseklik",
                "garanti_suresi","garanti_tipi","guncellenme_tarihi","marka",
                "varyant_sayisi"
            };

            if (string.IsNullOrWhiteSpace(col)) return false;
            string c = col.Trim();

            for (int i = 0; i < allowed.Length; i++)
                if (string.Equals(allowed[i], c, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        private static string BuildOrderBySql(string col, string dir)
        {
            // Any value other than exactly "ASC" becomes DESC, including "asc" and null.
            dir = dir == "ASC" ? "ASC" : "DESC";

            // fiyat and kdv_orani are cast to REAL so that text values sort numerically.
            // Ascending, "9" then comes before "10" instead of after it.
            bool isNumeric =
                col.Equals("fiyat", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase);

            bool isInt =
       col.Equals("stok", StringComparison.OrdinalIgnoreCase) ||
       col.Equals("urun_id", StringComparison.OrdinalIgnoreCase) ||
       col.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase);

            // The rowid DESC tie-breaker gives equal keys a fixed order, so LIMIT/OFFSET pages do
            // not repeat or skip rows.
            if (isNumeric)
                return $"ORDER BY CAST([{col}] AS REAL) {dir}, rowid DESC";

            if (isInt)
                return $"ORDER BY CAST([{col}] AS INTEGER) {dir}, rowid DESC";

            // rowid is unique, so it needs no tie-breaker.
            if (col.Equals("rowid", System.StringComparison.OrdinalIgnoreCase))
                return $"ORDER BY rowid {dir}";

            return $"ORDER BY [{col}] {dir}, rowid DESC";
        }

        private void UpdatePagingUi()
        {
            // Math.Max shows "1/1" rather than "1/0" when the grid has been cleared.
            lblPage.Text = $"Sayfa {_currentPage}/{Math.Max(1, _totalPages)} (Toplam: {_totalCount})";
            btnPrev.Enabled = (_currentPage > 1);
            // With _totalPages at 0 or 1, Next stays disabled.
            btnNext.Enabled = (_currentPage < _totalPages);
        }

        /// <summary>
        /// Every column is set to Programmatic so that a header click does not trigger the grid's
        /// built-in in-memory sort. The header click handler sorts in SQL instead. Headers are
        /// renamed before the originals are recorded, so the stored base titles are the display
        /// names, and the icons are added last.
        /// </summary>
        private void dataGridView1_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            EnsureSelectCheckboxColumn();

            foreach (DataGridViewColumn col in dataGridView1.Columns)
                col.SortMode = DataGridViewColumnSortMode.Programmatic;



            ApplyGridColumnHeaders();
            EnsureOriginalHeaderTexts();
            UpdateHeaderFilterIcons();


        }

        /// <summary>
        /// A left click on the same column flips the direction, and a new column starts ascending.
        /// Only the page is reloaded, because sorting does not change the total.
        /// </summary>
        private async void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) return;
            if (e.ColumnIndex < 0) return;

            DataGridViewColumn col = dataGridView1.Columns[e.ColumnIndex];

            // DB column belirleme (DataPropertyName boşsa Name fallback)
            string dbCol = col.DataPropertyName;
            if (string.IsNullOrWhiteSpace(dbCol)) dbCol = col.Name;

            // Clicks on columns outside the whitelist, such as xml_durum, are ignored.
            if (!IsAllowedOrderColumn(dbCol)) return;

            if (string.Equals(_sortColumn, dbCol, StringComparison.OrdinalIgnoreCase))
                _sortDirection = (_sortDirection == "ASC") ? "DESC" : "ASC";
            else
            {
                _sortColumn = dbCol;
                _sortDirection = "ASC";
            }

            _currentPage = 1;
            await LoadPageAsync();
        }

  
        private string BuildSearchWhereSql()
        {

            if (string.IsNullOrWhiteSpace(_searchText) || string.IsNullOrWhiteSpace(_searchColumn))
                return "";

            if (_searchColumn.Equals("fiyat", StringComparison.OrdinalIgnoreCase) ||
                _searchColumn.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase) ||
                _searchColumn.Equals("stok", StringComparison.OrdinalIgnoreCase) ||
                _searchColumn.Equals("urun_id", StringComparison.OrdinalIgnoreCase))
            {
                // numeric -> text
                return $" AND CAST([{_searchColumn}] AS TEXT) LIKE @q";
            }

            // text column
            return $" AND [{_searchColumn}] LIKE @q";
        }
        /// <summary>
        /// xml_durum gets its own menu, whitelisted columns get the filter box, and any other
        /// column does nothing.
        /// </summary>
        private async void dataGridView1_ColumnHeaderMouseClick_RightFilter(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Sol tık sort, sağ tık filtre
            if (e.Button != MouseButtons.Right) return;
            if (e.ColumnIndex < 0) return;

            DataGridViewColumn col = dataGridView1.Columns[e.ColumnIndex];
            string dbCol = !string.IsNullOrWhiteSpace(col.DataPropertyName)
                ? col.DataPropertyName
                : col.Name;

            // xml_durum için özel filtre menüsü
            if (dbCol.Equals("xml_durum", StringComparison.OrdinalIgnoreCase))
            {
                XmlFiltreMenusuGoster(e.ColumnIndex);
                return;
            }

            if (!IsAllowedOrderColumn(dbCol)) return;

            await ShowHeaderFilterBoxAsync(col, dbCol);
        }

        /// <summary>
        /// A trimmed text shorter than GetMinFilterLength removes the filter, so emptying the box
        /// clears it. Otherwise it replaces the column's value. A filter change resets to page 1
        /// and recounts, since the total changes.
        /// </summary>
        private async Task ApplyHeaderFilterAsync(string column, string text)
        {
            if (string.IsNullOrWhiteSpace(column)) return;

            // Trim
            text = (text ?? "").Trim();

            int minLen = GetMinFilterLength(column);

            if (text.Length < minLen)
            {
                _columnFilters.Remove(column);
            }
            else
            {
                _columnFilters[column] = text;
            }

            _currentPage = 1;
            await RefreshPagingAsync();
        }

        private string BuildMultiFilterWhereSql(SQLiteCommand cmd)
        {
            if (_columnFilters.Count == 0) return "";

            int idx = 0;
            var sb = new System.Text.StringBuilder();

            foreach (var kvp in _columnFilters)
            {
                string col = kvp.Key;
                string txt = (kvp.Value ?? "").Trim();

                if (col.Equals("xml_durum", StringComparison.OrdinalIgnoreCase))
                {
                    // xml_durum is handled by XmlFiltreSql and uses no numbered parameter.
                    sb.Append(XmlFiltreSql(txt));
                    continue;
                }

                if (!IsAllowedOrderColumn(col)) continue;
                if (txt.Length == 0) continue;

                // The index advances before the type-specific checks, so a varyant_sayisi text
                // that fails to parse leaves a gap such as @f0, @f2. Names only need to be unique.
                string param = "@f" + idx++;

                // The variant count subquery is repeated here because the count query does not
                // select varyant_sayisi. If the text does not parse, no condition is added.
                if (col.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryParseNumericFilter(txt, out string op, out string val))
                    {
                        sb.Append($" AND (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.urun_kodu = urun_tablosu.urun_kodu AND v.kaynak_adi = urun_tablosu.kaynak_adi) {op} CAST({param} AS INTEGER)");
                        cmd.Parameters.AddWithValue(param, val);
                    }
                }
                else if (col.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase))
                {
                    // Exact match for discrete values like 20 and 10
                    sb.Append($" AND TRIM(CAST([{col}] AS TEXT)) = {param}");
                    // The trimmed text of the stored value must equal the filter text exactly,
                    // with no % wrapping.
                    cmd.Parameters.AddWithValue(param, txt);
                }
                else if (col.Equals("fiyat", StringComparison.OrdinalIgnoreCase) || col.Equals("stok", StringComparison.OrdinalIgnoreCase))
                {
                    // Text that parses as operator plus value is compared as REAL. Anything else
                    // falls back to a substring match on the text form.
                    if (TryParseNumericFilter(txt, out string op, out string val))
                    {
                        sb.Append($" AND CAST([{col}] AS REAL) {op} CAST({param} AS REAL)");
                        cmd.Parameters.AddWithValue(param, val);
                    }
                    else
                    {
                        sb.Append($" AND CAST([{col}] AS TEXT) LIKE {param}");
                        cmd.Parameters.AddWithValue(param, "%" + txt + "%");
                    }
                }
                else if (col.Equals("urun_id", StringComparison.OrdinalIgnoreCase))
                {
                    // urun_id always uses a substring match on its text form, so "5" matches 5, 15
                    // and 50.
                    sb.Append($" AND CAST([{col}] AS TEXT) LIKE {param}");
                    cmd.Parameters.AddWithValue(param, "%" + txt + "%");
                }
                else
                {
                    // All other whitelisted columns use a plain substring LIKE.
                    sb.Append($" AND [{col}] LIKE {param}");
                    cmd.Parameters.AddWithValue(param, "%" + txt + "%");
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// The select column gets a blank header and columns in HiddenColumns are hidden. Every
        /// other column takes its display name from ColumnHeaderMap, or its raw name if none is
        /// mapped. varyant_sayisi and xml_durum are moved to display positions 1 and 2.
        /// </summary>
        private void ApplyGridColumnHeaders()
        {
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                // checkbox kolon
                if (col.Name == SelectColumnName)
                {
                    col.HeaderText = ""; // boş
                    continue;
                }

                // DB column adı
                string dbCol = !string.IsNullOrWhiteSpace(col.DataPropertyName) ? col.DataPropertyName : col.Name;
                if (string.IsNullOrWhiteSpace(dbCol)) continue;

                if (HiddenColumns.Contains(dbCol))
                {
                    col.Visible = false;
                    continue;
                }

                if (ColumnHeaderMap.TryGetValue(dbCol, out string pretty))
                    col.HeaderText = pretty;
                else
                    col.HeaderText = dbCol;

                // varyant_sayisi → sıra 1
                if (dbCol.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase))
                    col.DisplayIndex = 1;

                // xml_durum → sıra 2, read-only
                if (dbCol.Equals("xml_durum", StringComparison.OrdinalIgnoreCase))
                {
                    // Math.Min keeps the display index in range when the grid has fewer than three
                    // columns.
                    col.DisplayIndex = Math.Min(2, dataGridView1.Columns.Count - 1);
                    col.ReadOnly = true;
                }
            }
        }


        /// <summary>
        /// Same key rule as the header click handlers: DataPropertyName, or Name when it is blank.
        /// This keeps filter keys and header keys aligned.
        /// </summary>
        private static string GetColumnKey(DataGridViewColumn col)
        {
            if (string.IsNullOrWhiteSpace(col.DataPropertyName)) return col.Name;
            return col.DataPropertyName;
        }

        /// <summary>
        /// Only the first header seen for each key is kept. This stops a later title that already
        /// has the filter icon from being saved as the base title.
        /// </summary>
        private void EnsureOriginalHeaderTexts()
        {
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                string key = GetColumnKey(col);
                if (string.IsNullOrWhiteSpace(key)) continue;

                // Sadece henüz kaydedilmemişse ilk header’ı kaydet
                if (!_originalHeaderTexts.ContainsKey(key))
                    _originalHeaderTexts[key] = col.HeaderText;
            }
        }
        /// <summary>
        /// Each header is rebuilt from its base title, so repeated binds never stack icons. A
        /// column whose key is in _columnFilters gets the magnifier suffix.
        /// </summary>
        private void UpdateHeaderFilterIcons()
        {
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                string key = GetColumnKey(col);
                if (string.IsNullOrWhiteSpace(key)) continue;
                string baseTitle;
                if (!_originalHeaderTexts.TryGetValue(key, out baseTitle))
                    baseTitle = col.HeaderText; // fallback

                bool hasFilter = _columnFilters.ContainsKey(key);

                if (hasFilter)
                    col.HeaderText = baseTitle + " 🔍";
                else
                    col.HeaderText = baseTitle;
            }
        }




    }



}
