/*
 * Lists a store's N11 products in a paged, filterable grid and deletes the ones the user ticks.
 * Picking a status in the combo downloads every matching product through the JSON product-query
 * endpoint into _allProducts. Header filters narrow that list into _filteredProducts, and each
 * 50-row slice is bound to the grid as a DataTable. Ticks are tracked by stock code in
 * _selectedStockCodes, so they survive paging and refiltering. Deletion sends one SOAP
 * DeleteProductById request per distinct product id and then reloads the list. BeginLoadProducts
 * must run after the Selected* properties are set and before anything loads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class N11_urun_listesi : Form
    {
        /// <summary>
        /// Set only for the length of LoadProductsFromN11Async, so a status change made during a
        /// load does not start a second one.
        /// </summary>
        private bool _isLoading = false;

        // ==========================
        // Excel benzeri başlık filtresi
        // ==========================
        private readonly Dictionary<string, string> _columnFilters =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a column key to its header text without the filter marker. UpdateHeaderFilterIcons
        /// rebuilds each header from this text, so a marker is never added twice.
        /// </summary>
        private readonly Dictionary<string, string> _originalHeaderTexts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The drop-down, its text box and its timer are created the first time a filter is opened
        /// and then reused for every column.
        /// </summary>
        private ToolStripDropDown _filterDropDown;
        private ToolStripTextBox _filterBox;
        /// <summary>
        /// Key of the column the open drop-down is editing. The debounce tick and both clear items
        /// read it, so it must be set before the drop-down is shown.
        /// </summary>
        private string _filterTargetColumn;
        /// <summary>
        /// Debounce timer between typing and refiltering; it stops itself on each tick, so it fires
        /// once per pause.
        /// </summary>
        private Timer _headerFilterTimer;

        // ==========================
        // Grid / Sayfalama
        // ==========================
        private DataTable _currentTable = null;

        /// <summary>
        /// Used both as the API page size and as the grid page size. For example, 120 products give
        /// ceil(120/50) = 3 grid pages.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// One-based page index into _filteredProducts.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages = 1;
        /// <summary>
        /// Count of _filteredProducts, not of _allProducts, so it drops as filters are added.
        /// </summary>
        private int _totalCount = 0;

        /// <summary>
        /// Everything the last download returned for the chosen status. Filters and deletion both
        /// start from this list.
        /// </summary>
        private List<N11ProductRow> _allProducts = new List<N11ProductRow>();
        /// <summary>
        /// Subset of _allProducts that passes every header filter. Paging and "select all" work on
        /// this list.
        /// </summary>
        private List<N11ProductRow> _filteredProducts = new List<N11ProductRow>();

        /// <summary>
        /// The store name and id are only shown in the title; the key and secret are sent with
        /// every request. The caller sets all four before BeginLoadProducts.
        /// </summary>
        public string SelectedMagazaAdi { get; set; }
        public string SelectedMagazaId { get; set; }
        public string SelectedAppKey { get; set; }
        public string SelectedAppSecret { get; set; }

        // ==========================
        // Çoklu seçim
        // ==========================
        private const string SelectColumnName = "col_sec";

        /// <summary>
        /// Hosted inside the grid above the select column's header cell, since that column's header
        /// itself is blank.
        /// </summary>
        private CheckBox _headerCheckBox = new CheckBox();
        /// <summary>
        /// Selection is keyed by stock code, case-insensitively. Rows with a blank stock code can
        /// never be selected.
        /// </summary>
        private readonly HashSet<string> _selectedStockCodes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wires grid, paging and checkbox events in code. Nothing loads here; loading waits for
        /// BeginLoadProducts and a status choice.
        /// </summary>
        public N11_urun_listesi()
        {
            InitializeComponent();

            dataGridView1.ColumnHeaderMouseClick += dataGridView1_ColumnHeaderMouseClick_RightFilter;
            dataGridView1.DataBindingComplete += dataGridView1_DataBindingComplete;

            dataGridView1.CurrentCellDirtyStateChanged += dataGridView1_CurrentCellDirtyStateChanged;
            dataGridView1.CellContentClick += dataGridView1_CellContentClick;

            btnPrev.Click += btnPrev_Click;
            btnNext.Click += btnNext_Click;

            SetupHeaderCheckBox();
        }

        /// <summary>
        /// Resets the form for the current store: sets the title, refills the status list with
        /// nothing chosen, and clears the grid. The first load happens only when the user picks a
        /// status.
        /// </summary>
        public void BeginLoadProducts()
        {
            this.Text = $"N11 Ürün Listesi - {SelectedMagazaAdi} ({SelectedMagazaId})";

            PrepareStatusCombo();

            label1.Text = "Lütfen durum seçin.";
            dataGridView1.DataSource = null;
        }

        // ==========================
        // Status comboBox1
        // ==========================
        private void PrepareStatusCombo()
        {
            // The handler is detached so that clearing the items and resetting the index below do
            // not start a load. Removing it first also keeps repeated calls from attaching it
            // twice.
            comboBox1.SelectedIndexChanged -= comboBox1_SelectedIndexChanged;

            comboBox1.Items.Clear();
            // An empty Value means no productStatus parameter is sent, so every status is
            // returned.
            comboBox1.Items.Add(new N11StatusItem { Text = "Hepsi", Value = "" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Satışta", Value = "Active" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Katalog Onayı Bekleyen", Value = "InCatalogApproval" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Askıda", Value = "Suspended" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Katalogdan Reddedilen", Value = "CatalogRejected" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Listeden Kaldırılan", Value = "Unlisted" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Yasaklı", Value = "Prohibited" });
            comboBox1.Items.Add(new N11StatusItem { Text = "Aksiyon Bekliyor", Value = "InApproval" });

            comboBox1.SelectedIndex = -1;
            comboBox1.Text = "";

            comboBox1.SelectedIndexChanged += comboBox1_SelectedIndexChanged;
        }

        /// <summary>
        /// Runs when the user picks a status. The delete button is shown only once a real item is
        /// chosen, and any earlier selection is dropped before the new list loads.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isLoading)
                return;

            if (comboBox1.SelectedIndex == -1)
            {
                button1.Visible = false;
                return;
            }

            var item = comboBox1.SelectedItem as N11StatusItem;
            button1.Visible = item != null;

            ClearSelections();
            await LoadProductsFromN11Async();
        }

        /// <summary>
        /// Forgets every selected stock code and unticks the visible rows. The header box is reset
        /// with its handler detached, so the reset does not run the select-all logic.
        /// </summary>
        private void ClearSelections()
        {
            _selectedStockCodes.Clear();

            if (dataGridView1.Columns.Contains(SelectColumnName))
            {
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    if (!row.IsNewRow)
                        row.Cells[SelectColumnName].Value = false;
                }
            }

            _headerCheckBox.CheckedChanged -= HeaderCheckBox_CheckedChanged;
            _headerCheckBox.Checked = false;
            _headerCheckBox.CheckedChanged += HeaderCheckBox_CheckedChanged;
        }

        // ==========================
        // N11 product-query
        // ==========================
        private async Task LoadProductsFromN11Async()
        {
            // Downloads all products for the chosen status and shows page 1. The combo is disabled
            // and _isLoading is set for the whole call; the finally block clears both on success,
            // early return or error. An HTTP or parse error only shows a message and leaves the
            // grid empty.
            try
            {
                _isLoading = true;
                comboBox1.Enabled = false;

                ClearSelections();

                var selectedStatus = comboBox1.SelectedItem as N11StatusItem;
                string productStatus = selectedStatus?.Value ?? "";
                string selectedStatusText = selectedStatus?.Text ?? "";

                if (comboBox1.SelectedIndex == -1)
                {
                    label1.Text = "Lütfen durum seçin.";
                    dataGridView1.DataSource = null;
                    lblPage.Text = "";
                    return;
                }

                label1.Text = "N11 ürünleri yükleniyor...";
                dataGridView1.DataSource = null;
                lblPage.Text = "";

                _allProducts = await GetAllProductsFromN11Async(
                    SelectedAppKey,
                    SelectedAppSecret,
                    productStatus
                );

                // Starts unfiltered: a copy of the full list. Header filters kept in
                // _columnFilters are not reapplied here, although their markers stay on the
                // headers.
                _filteredProducts = _allProducts.ToList();

                _totalCount = _filteredProducts.Count;
                // Always at least 1. For example, 0 products give 1 page and 101 products give
                // ceil(2.02) = 3 pages.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
                _currentPage = 1;

                LoadCurrentPageToGrid();

                label1.Text = $"Toplam ürün: {_totalCount}" +
                              (string.IsNullOrWhiteSpace(selectedStatusText) ? "" : $" | Filtre: {selectedStatusText}");

                UpdatePagingUi();
            }
            catch (Exception ex)
            {
                label1.Text = "Hata oluştu.";
                MessageBox.Show("N11 ürünleri yüklenirken hata oluştu: " + ex.Message);
            }
            finally
            {
                comboBox1.Enabled = true;
                _isLoading = false;
            }
        }

        /// <summary>
        /// Binds one page of _filteredProducts to the grid. For example, page 3 skips 100 items and
        /// takes up to 50. Setting DataSource fires DataBindingComplete, which inserts the checkbox
        /// column, before the header texts below are changed.
        /// </summary>
        private void LoadCurrentPageToGrid()
        {
            var pageItems = _filteredProducts
                .Skip((_currentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            var table = ToDataTable(pageItems);

            dataGridView1.AutoGenerateColumns = true;
            dataGridView1.DataSource = table;

            dataGridView1.ReadOnly = true;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;

            if (dataGridView1.Columns.Contains("n11ProductId")) dataGridView1.Columns["n11ProductId"].HeaderText = "N11 Ürün Kodu";
            if (dataGridView1.Columns.Contains("sellerId")) dataGridView1.Columns["sellerId"].HeaderText = "Satıcı ID";
            if (dataGridView1.Columns.Contains("stockCode")) dataGridView1.Columns["stockCode"].HeaderText = "Stok Kodu";
            if (dataGridView1.Columns.Contains("title")) dataGridView1.Columns["title"].HeaderText = "Ürün Adı";
            if (dataGridView1.Columns.Contains("description")) dataGridView1.Columns["description"].HeaderText = "Açıklama";
            // Moves description to the last display position. The count includes the inserted
            // select column.
            if (dataGridView1.Columns.Contains("description")) dataGridView1.Columns["description"].DisplayIndex = dataGridView1.Columns.Count - 1;
            if (dataGridView1.Columns.Contains("categoryId")) dataGridView1.Columns["categoryId"].HeaderText = "Kategori ID";
            if (dataGridView1.Columns.Contains("productMainId")) dataGridView1.Columns["productMainId"].HeaderText = "Grup Kodu";
            if (dataGridView1.Columns.Contains("status")) dataGridView1.Columns["status"].HeaderText = "Onay Durumu";
            if (dataGridView1.Columns.Contains("saleStatus")) dataGridView1.Columns["saleStatus"].HeaderText = "Satış Durumu";
            if (dataGridView1.Columns.Contains("catalogId")) dataGridView1.Columns["catalogId"].HeaderText = "Katalog ID";

            // The renamed header texts become the base texts that the filter marker is added to.
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                string key = GetColumnKey(col);
                // Headers that already carry the marker are skipped, so a marked text is never
                // stored as a base text.
                if (!string.IsNullOrWhiteSpace(key) && !col.HeaderText.EndsWith(" 🔍"))
                    _originalHeaderTexts[key] = col.HeaderText;
            }
            UpdateHeaderFilterIcons();

            // A fresh page has unticked checkboxes, so ticks are restored from _selectedStockCodes
            // before the header box state is worked out.
            ApplySelectionsToCurrentPage();
            PositionHeaderCheckBox();
        }

        /// <summary>
        /// Centres the 15×15 header checkbox in the select column's header cell. For example, a
        /// 45-pixel-wide cell gives an x offset of (45 − 15) / 2 = 15. When the cell is not on
        /// screen its rectangle is empty, and the box is hidden.
        /// </summary>
        private void PositionHeaderCheckBox()
        {
            if (!dataGridView1.Columns.Contains(SelectColumnName))
            {
                _headerCheckBox.Visible = false;
                return;
            }

            var rect = dataGridView1.GetCellDisplayRectangle(
                dataGridView1.Columns[SelectColumnName].Index, -1, true);

            if (rect.Width > 0 && rect.Height > 0)
            {
                _headerCheckBox.Location = new Point(
                    rect.X + (rect.Width - _headerCheckBox.Width) / 2,
                    rect.Y + (rect.Height - _headerCheckBox.Height) / 2);
                _headerCheckBox.Visible = true;
            }
            else
            {
                _headerCheckBox.Visible = false;
            }
        }

        /// <summary>
        /// Shows e.g. "Sayfa 2/3 (Toplam: 120)". Each button is enabled only if a page exists in
        /// its direction.
        /// </summary>
        private void UpdatePagingUi()
        {
            lblPage.Text = $"Sayfa {_currentPage}/{Math.Max(1, _totalPages)} (Toplam: {_totalCount})";
            btnPrev.Enabled = (_currentPage > 1);
            btnNext.Enabled = (_currentPage < _totalPages);
        }

        /// <summary>
        /// The guard mirrors the disabled button, so the page index never goes below 1.
        /// </summary>
        private void btnPrev_Click(object sender, EventArgs e)
        {
            if (_currentPage <= 1) return;
            _currentPage--;
            LoadCurrentPageToGrid();
            UpdatePagingUi();
        }

        /// <summary>
        /// Stops at _totalPages, which is at least 1.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            if (_currentPage >= _totalPages) return;
            _currentPage++;
            LoadCurrentPageToGrid();
            UpdatePagingUi();
        }

        /// <summary>
        /// The checkbox is a child of the grid, so its location is in grid coordinates. It is moved
        /// again whenever a scroll or column resize can shift the header cell.
        /// </summary>
        private void SetupHeaderCheckBox()
        {
            _headerCheckBox.Size = new Size(15, 15);
            _headerCheckBox.BackColor = Color.Transparent;
            _headerCheckBox.Visible = false;
            dataGridView1.Controls.Add(_headerCheckBox);

            _headerCheckBox.CheckedChanged += HeaderCheckBox_CheckedChanged;

            dataGridView1.Scroll += (s, e) => PositionHeaderCheckBox();
            dataGridView1.ColumnWidthChanged += (s, e) => PositionHeaderCheckBox();
        }

        /// <summary>
        /// Adds the frozen checkbox column at position 0 once per set of grid columns; later
        /// bindings find it by name and keep it. It is given no DataPropertyName, so its key is its
        /// name.
        /// </summary>
        private void EnsureSelectCheckboxColumn()
        {
            if (!dataGridView1.Columns.Contains(SelectColumnName))
            {
                var chk = new DataGridViewCheckBoxColumn
                {
                    Name = SelectColumnName,
                    HeaderText = "",
                    Width = 45,
                    ReadOnly = false,
                    Frozen = true,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    TrueValue = true,
                    FalseValue = false
                };

                dataGridView1.Columns.Insert(0, chk);
            }

            dataGridView1.Columns[SelectColumnName].ReadOnly = false;
            PositionHeaderCheckBox();
        }

        /// <summary>
        /// Walks the zero-based API pages of 50 until a page is empty or the response says it is
        /// the last one. Every field is kept as the token's text, and a missing field becomes null.
        /// A non-success status throws with the response body, which the caller shows as an error.
        /// </summary>
        private async Task<List<N11ProductRow>> GetAllProductsFromN11Async(
            string appKey, string appSecret, string productStatus)
        {
            var all = new List<N11ProductRow>();
            const int size = PageSize;
            int page = 0;

            using (var httpClient = new HttpClient())
            {
                // The credentials go in request headers named appkey and appsecret, shared by
                // every page request of this client.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                while (true)
                {
                    string url = "https://api.n11.com/ms/product-query?page=" + page + "&size=" + size;
                    if (!string.IsNullOrWhiteSpace(productStatus))
                        url += "&productStatus=" + Uri.EscapeDataString(productStatus);

                    var response = await httpClient.GetAsync(url);
                    string json = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception("HTTP " + (int)response.StatusCode + ": " + json);

                    JObject root = JObject.Parse(json);

                    JArray content = root["content"] as JArray;
                    if (content == null || content.Count == 0)
                        break;

                    foreach (JToken item in content)
                    {
                        all.Add(new N11ProductRow
                        {
                            N11ProductId = item["n11ProductId"]?.ToString(),
                            SellerId = item["sellerId"]?.ToString(),
                            StockCode = item["stockCode"]?.ToString(),
                            Title = item["title"]?.ToString(),
                            Description = item["description"]?.ToString(),
                            CategoryId = item["categoryId"]?.ToString(),
                            ProductMainId = item["productMainId"]?.ToString(),
                            Status = item["status"]?.ToString(),
                            SaleStatus = item["saleStatus"]?.ToString(),
                            PreparingDay = item["preparingDay"]?.ToString(),
                            ShipmentTemplate = item["shipmentTemplate"]?.ToString(),
                            MaxPurchaseQuantity = item["maxPurchaseQuantity"]?.ToString(),
                            CatalogId = item["catalogId"]?.ToString(),
                            Barcode = item["barcode"]?.ToString(),
                            CurrencyType = item["currencyType"]?.ToString(),
                            SalePrice = item["salePrice"]?.ToString(),
                            ListPrice = item["listPrice"]?.ToString(),
                            Quantity = item["quantity"]?.ToString()
                        });
                    }

                    // A response without a "last" field counts as the last page, so an unfamiliar
                    // response shape cannot cause an endless loop.
                    bool last = (root["last"] == null) ? true : root["last"].Value<bool>();
                    if (last) break;

                    page++;
                    // Progress text after each full page. The short delay gives the message loop a
                    // turn before the next request.
                    label1.Text = $"{all.Count} ürün yüklendi...";
                    await Task.Delay(1);
                }
            }

            return all;
        }

        /// <summary>
        /// Builds an all-string table. Column names match the JSON keys, the header rename keys and
        /// the GetRowColumnValue cases, and the Rows.Add argument order must match the column
        /// order.
        /// </summary>
        private DataTable ToDataTable(List<N11ProductRow> rows)
        {
            var dt = new DataTable();
            dt.Columns.Add("n11ProductId");
            dt.Columns.Add("sellerId");
            dt.Columns.Add("stockCode");
            dt.Columns.Add("title");
            dt.Columns.Add("description");
            dt.Columns.Add("categoryId");
            dt.Columns.Add("productMainId");
            dt.Columns.Add("status");
            dt.Columns.Add("saleStatus");
            dt.Columns.Add("preparingDay");
            dt.Columns.Add("shipmentTemplate");
            dt.Columns.Add("maxPurchaseQuantity");
            dt.Columns.Add("catalogId");
            dt.Columns.Add("barcode");
            dt.Columns.Add("currencyType");
            dt.Columns.Add("salePrice");
            dt.Columns.Add("listPrice");
            dt.Columns.Add("quantity");

            foreach (var r in rows)
            {
                dt.Rows.Add(
                    r.N11ProductId,
                    r.SellerId,
                    r.StockCode,
                    r.Title,
                    r.Description,
                    r.CategoryId,
                    r.ProductMainId,
                    r.Status,
                    r.SaleStatus,
                    r.PreparingDay,
                    r.ShipmentTemplate,
                    r.MaxPurchaseQuantity,
                    r.CatalogId,
                    r.Barcode,
                    r.CurrencyType,
                    r.SalePrice,
                    r.ListPrice,
                    r.Quantity
                );
            }

            return dt;
        }

        /// <summary>
        /// Runs after each bind. It adds the select column and sets every column to programmatic
        /// sorting, so header clicks never reorder the rows; the rows stay in page order. It then
        /// refreshes the filter markers.
        /// </summary>
        private void dataGridView1_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            EnsureSelectCheckboxColumn();

            foreach (DataGridViewColumn col in dataGridView1.Columns)
                col.SortMode = DataGridViewColumnSortMode.Programmatic;

            EnsureOriginalHeaderTexts();
            UpdateHeaderFilterIcons();
        }

        /// <summary>
        /// Commits a checkbox edit as soon as it becomes dirty, so the new value is in the cell
        /// right after the click instead of when the cell loses focus.
        /// </summary>
        private void dataGridView1_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dataGridView1.CurrentCell is DataGridViewCheckBoxCell && dataGridView1.IsCurrentCellDirty)
                dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Toggles the clicked select cell itself, treating a null value as false, and mirrors the
        /// result into _selectedStockCodes. A row without a stock code can show a tick, but it is
        /// not recorded and will not be deleted.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dataGridView1.Columns[e.ColumnIndex].Name != SelectColumnName) return;

            bool nowChecked = !Convert.ToBoolean(
                dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? false);

            dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = nowChecked;

            string stockCode = dataGridView1.Rows[e.RowIndex].Cells["stockCode"].Value?.ToString();
            if (!string.IsNullOrWhiteSpace(stockCode))
            {
                if (nowChecked)
                    _selectedStockCodes.Add(stockCode);
                else
                    _selectedStockCodes.Remove(stockCode);
            }

            UpdateHeaderCheckStateForCurrentPage();
        }

        /// <summary>
        /// Ticks or unticks every product in _filteredProducts, including those on other pages,
        /// while only the visible rows get their cells updated. Products removed by a filter keep
        /// whatever selection they had.
        /// </summary>
        private void HeaderCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool check = _headerCheckBox.Checked;

            foreach (var item in _filteredProducts)
            {
                string stockCode = item.StockCode;
                if (string.IsNullOrWhiteSpace(stockCode)) continue;

                if (check) _selectedStockCodes.Add(stockCode);
                else _selectedStockCodes.Remove(stockCode);
            }

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (!row.IsNewRow)
                    row.Cells[SelectColumnName].Value = check;
            }
        }

        /// <summary>
        /// Rebuilds each visible tick from the stock-code set, then syncs the header box.
        /// </summary>
        private void ApplySelectionsToCurrentPage()
        {
            if (!dataGridView1.Columns.Contains(SelectColumnName)) return;

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.IsNewRow) continue;

                string stockCode = row.Cells["stockCode"].Value?.ToString();
                bool selected = !string.IsNullOrWhiteSpace(stockCode) && _selectedStockCodes.Contains(stockCode);
                row.Cells[SelectColumnName].Value = selected;
            }

            UpdateHeaderCheckStateForCurrentPage();
        }

        /// <summary>
        /// Ticks the header box only when the page has at least one row and all of them are ticked.
        /// An empty grid returns early and leaves the box as it was. The handler is detached so
        /// this sync does not also select or deselect the whole filtered list.
        /// </summary>
        private void UpdateHeaderCheckStateForCurrentPage()
        {
            if (!dataGridView1.Columns.Contains(SelectColumnName) || dataGridView1.Rows.Count == 0)
                return;

            bool allChecked = true;
            bool anyRow = false;

            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.IsNewRow) continue;
                anyRow = true;

                if (!Convert.ToBoolean(row.Cells[SelectColumnName].Value ?? false))
                {
                    allChecked = false;
                    break;
                }
            }

            _headerCheckBox.CheckedChanged -= HeaderCheckBox_CheckedChanged;
            _headerCheckBox.Checked = anyRow && allChecked;
            _headerCheckBox.CheckedChanged += HeaderCheckBox_CheckedChanged;
        }

        // ==========================
        // Başlık Filtre
        // ==========================
        private async void dataGridView1_ColumnHeaderMouseClick_RightFilter(
            object sender,
            DataGridViewCellMouseEventArgs e)
        {
            // Only a right click on a real column opens the filter; the column key is chosen the
            // same way as in GetColumnKey.
            if (e.Button != MouseButtons.Right) return;
            if (e.ColumnIndex < 0) return;

            DataGridViewColumn col = dataGridView1.Columns[e.ColumnIndex];
            string columnName = !string.IsNullOrWhiteSpace(col.DataPropertyName)
                ? col.DataPropertyName
                : col.Name;

            if (string.IsNullOrWhiteSpace(columnName)) return;

            await ShowHeaderFilterBoxAsync(col, columnName);
        }

        /// <summary>
        /// Only the first header text seen for a key is stored here; LoadCurrentPageToGrid later
        /// replaces it with the renamed header text.
        /// </summary>
        private void EnsureOriginalHeaderTexts()
        {
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                string key = GetColumnKey(col);
                if (string.IsNullOrWhiteSpace(key)) continue;

                if (!_originalHeaderTexts.ContainsKey(key))
                    _originalHeaderTexts[key] = col.HeaderText;
            }
        }

        /// <summary>
        /// Rewrites every header as its base text, plus " 🔍" if the column has a filter. A column
        /// with no stored base text uses its current header as the base.
        /// </summary>
        private void UpdateHeaderFilterIcons()
        {
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                string key = GetColumnKey(col);
                if (string.IsNullOrWhiteSpace(key)) continue;

                string baseText;
                if (!_originalHeaderTexts.TryGetValue(key, out baseText))
                    baseText = col.HeaderText;

                col.HeaderText = _columnFilters.ContainsKey(key) ? $"{baseText} 🔍" : baseText;
            }
        }

        /// <summary>
        /// Columns bound to the table are keyed by their DataPropertyName; the inserted select
        /// column has none and is keyed by its name.
        /// </summary>
        private string GetColumnKey(DataGridViewColumn col)
        {
            return !string.IsNullOrWhiteSpace(col.DataPropertyName)
                ? col.DataPropertyName
                : col.Name;
        }

        /// <summary>
        /// Rebuilds the shared drop-down for one column: a title, the text box, and items to clear
        /// this filter or all filters. It is placed under the header cell in screen coordinates.
        /// The box is preloaded with the column's current filter; if that changes the box's text,
        /// TextChanged starts the debounce timer just as typing would.
        /// </summary>
        private async Task ShowHeaderFilterBoxAsync(DataGridViewColumn col, string columnName)
        {
            _filterTargetColumn = columnName;

            if (_filterDropDown == null)
                _filterDropDown = new ToolStripDropDown();

            _filterDropDown.Items.Clear();

            string headerText = !string.IsNullOrWhiteSpace(col.HeaderText) ? col.HeaderText : columnName;
            _filterDropDown.Items.Add(new ToolStripLabel(headerText));
            _filterDropDown.Items.Add(new ToolStripSeparator());

            EnsureTextFilterUiCreated();

            _filterDropDown.Items.Add(new ToolStripLabel("Filtre: yazdıkça çalışır"));
            _filterDropDown.Items.Add(_filterBox);
            _filterDropDown.Items.Add(new ToolStripSeparator());

            var clearColumn = new ToolStripMenuItem("Bu filtreyi temizle");
            clearColumn.Click += async (s, e) =>
            {
                // Reads _filterTargetColumn when clicked, so it clears the column the drop-down
                // was last opened for.
                _columnFilters.Remove(_filterTargetColumn);
                await ApplyGridFilterAsync();
                _filterDropDown.Close();
            };
            _filterDropDown.Items.Add(clearColumn);

            var clearAll = new ToolStripMenuItem("Tüm filtreleri temizle");
            clearAll.Click += async (s, e) =>
            {
                _columnFilters.Clear();
                await ApplyGridFilterAsync();
                _filterDropDown.Close();
            };
            _filterDropDown.Items.Add(clearAll);

            string existingFilter;
            _filterBox.Text = _columnFilters.TryGetValue(columnName, out existingFilter)
                ? existingFilter
                : "";

            var headerRect = dataGridView1.GetCellDisplayRectangle(col.Index, -1, true);
            Point screenPoint = dataGridView1.PointToScreen(new Point(headerRect.Left, headerRect.Bottom));

            _filterDropDown.Show(screenPoint);
            _filterBox.Focus();
            _filterBox.SelectAll();

            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates the filter text box and the 350 ms timer the first time they are needed. Their
        /// handlers are attached once here, because the same objects are reused for every column.
        /// </summary>
        private void EnsureTextFilterUiCreated()
        {
            if (_filterBox == null)
            {
                _filterBox = new ToolStripTextBox
                {
                    AutoSize = false,
                    Width = 220
                };
                _filterBox.TextChanged += FilterBox_TextChanged;
            }

            if (_headerFilterTimer == null)
            {
                _headerFilterTimer = new Timer
                {
                    Interval = 350
                };
                _headerFilterTimer.Tick += HeaderFilterTimer_Tick;
            }
        }

        /// <summary>
        /// Restarting on every keystroke means the filter runs 350 ms after the last key, not once
        /// per key.
        /// </summary>
        private void FilterBox_TextChanged(object sender, EventArgs e)
        {
            _headerFilterTimer.Stop();
            _headerFilterTimer.Start();
        }

        /// <summary>
        /// Stores the trimmed text as the target column's filter and refilters. Blank text removes
        /// the filter instead of storing an empty one.
        /// </summary>
        private async void HeaderFilterTimer_Tick(object sender, EventArgs e)
        {
            _headerFilterTimer.Stop();

            if (string.IsNullOrWhiteSpace(_filterTargetColumn))
                return;

            string text = (_filterBox.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(text))
                _columnFilters.Remove(_filterTargetColumn);
            else
                _columnFilters[_filterTargetColumn] = text;

            await ApplyGridFilterAsync();
        }

        /// <summary>
        /// Reapplies all filters to the full list, recounts the pages and jumps to page 1. For
        /// example, 120 products of which 30 match give 1 page of 30. Selected stock codes are kept
        /// even for rows that no longer match.
        /// </summary>
        private async Task ApplyGridFilterAsync()
        {
            _filteredProducts = _allProducts
                .Where(x => MatchesColumnFilters(x))
                .ToList();

            _totalCount = _filteredProducts.Count;
            _totalPages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
            _currentPage = 1;

            LoadCurrentPageToGrid();
            UpdatePagingUi();
            UpdateHeaderFilterIcons();

            await Task.CompletedTask;
        }

        /// <summary>
        /// A row passes only if every non-blank filter is found in its column as a case-insensitive
        /// substring, so filters are ANDed. A null value is compared as "", which no non-blank
        /// filter matches; with no filters, every row passes.
        /// </summary>
        private bool MatchesColumnFilters(N11ProductRow row)
        {
            foreach (var kv in _columnFilters)
            {
                string columnName = kv.Key;
                string filterValue = (kv.Value ?? "").Trim();

                if (string.IsNullOrWhiteSpace(filterValue))
                    continue;

                string cellValue = GetRowColumnValue(row, columnName) ?? "";

                if (cellValue.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a column key to the matching row property. Keys not listed, including the select
        /// column's, give "".
        /// </summary>
        private string GetRowColumnValue(N11ProductRow row, string columnName)
        {
            switch (columnName)
            {
                case "n11ProductId": return row.N11ProductId;
                case "sellerId": return row.SellerId;
                case "stockCode": return row.StockCode;
                case "title": return row.Title;
                case "description": return row.Description;
                case "categoryId": return row.CategoryId;
                case "productMainId": return row.ProductMainId;
                case "status": return row.Status;
                case "saleStatus": return row.SaleStatus;
                case "preparingDay": return row.PreparingDay;
                case "shipmentTemplate": return row.ShipmentTemplate;
                case "maxPurchaseQuantity": return row.MaxPurchaseQuantity;
                case "catalogId": return row.CatalogId;
                case "barcode": return row.Barcode;
                case "currencyType": return row.CurrencyType;
                case "salePrice": return row.SalePrice;
                case "listPrice": return row.ListPrice;
                case "quantity": return row.Quantity;
                default: return "";
            }
        }

        /// <summary>
        /// Builds a DataView RowFilter string with one LIKE clause per filter, joined with AND, and
        /// with single quotes doubled. For example, title = a'b gives Convert([title],
        /// 'System.String') LIKE '%a''b%'.
        /// </summary>
        private string BuildRowFilterExpression()
        {
            var parts = new List<string>();

            foreach (var kv in _columnFilters)
            {
                string columnName = kv.Key;
                string filterValue = (kv.Value ?? "").Trim().Replace("'", "''");

                if (string.IsNullOrWhiteSpace(columnName)) continue;
                if (string.IsNullOrWhiteSpace(filterValue)) continue;

                parts.Add("Convert([" + columnName + "], 'System.String') LIKE '%" + filterValue + "%'");
            }

            return string.Join(" AND ", parts);
        }

        // ==========================
        // Seçili ürünleri DeleteProductById ile sil
        // ==========================
        private async void button1_Click(object sender, EventArgs e)
        {
            // Deletes every selected product after a confirmation. The finally block re-enables
            // the button after every early return as well. The selection is matched against
            // _allProducts, so selected products hidden by a filter are included.
            try
            {
                button1.Enabled = false;

                if (string.IsNullOrWhiteSpace(SelectedAppKey) || string.IsNullOrWhiteSpace(SelectedAppSecret))
                {
                    MessageBox.Show("AppKey veya AppSecret boş.");
                    return;
                }

                // Keeps one row per product id, so two selected stock codes on the same product
                // cause a single delete; rows without a product id are dropped.
                var selectedProducts = _allProducts
                    .Where(x => !string.IsNullOrWhiteSpace(x.StockCode) && _selectedStockCodes.Contains(x.StockCode))
                    .GroupBy(x => x.N11ProductId)
                    .Select(g => g.First())
                    .Where(x => !string.IsNullOrWhiteSpace(x.N11ProductId))
                    .ToList();

                if (selectedProducts.Count == 0)
                {
                    MessageBox.Show("Lütfen silmek için en az 1 ürün seçin.");
                    return;
                }

                int totalSelected = selectedProducts.Count;

                // Button2 makes "No" the default answer for this irreversible step.
                var confirm = MessageBox.Show(
                    totalSelected.ToString() + " seçili ürün N11 üzerinden silinecek.\r\n\r\n" +
                    "Bu işlem geri alınamaz. Devam edilsin mi?",
                    "N11 Ürün Silme",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (confirm != DialogResult.Yes)
                    return;

                int basarili = 0;
                int hatali = 0;
                var hataDetay = new StringBuilder();

                // Deletes run one at a time. A reported failure is counted and the loop goes on,
                // but an exception from a request ends the loop in the catch below.
                foreach (var urun in selectedProducts)
                {
                    label1.Text = "Siliniyor: " + urun.StockCode + " / " + urun.N11ProductId;

                    var result = await DeleteProductByIdAsync(
                        SelectedAppKey,
                        SelectedAppSecret,
                        urun.N11ProductId);

                    if (result.IsSuccess)
                    {
                        basarili++;
                    }
                    else
                    {
                        hatali++;
                        hataDetay.AppendLine(
                            (string.IsNullOrWhiteSpace(urun.StockCode) ? "-" : urun.StockCode) +
                            " | " +
                            (string.IsNullOrWhiteSpace(urun.N11ProductId) ? "-" : urun.N11ProductId) +
                            " | " +
                            result.Message
                        );
                    }
                }

                label1.Text = "Silme tamamlandı. Başarılı: " + basarili.ToString() +
                              " | Hatalı: " + hatali.ToString();

                if (hatali > 0)
                {
                    MessageBox.Show(
                        "Silme tamamlandı.\r\n\r\n" +
                        "Başarılı: " + basarili.ToString() + "\r\n" +
                        "Hatalı: " + hatali.ToString() + "\r\n\r\n" +
                        "Detay:\r\n" + hataDetay.ToString(),
                        "N11 Ürün Silme Sonucu",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                else
                {
                    MessageBox.Show(
                        "Tüm seçili ürünler başarıyla silindi.",
                        "N11 Ürün Silme Sonucu",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }

                _selectedStockCodes.Clear();
                // Its change handler is attached here, so unchecking it also unticks the visible
                // rows. The reload then refetches the list without the deleted products.
                _headerCheckBox.Checked = false;
                await LoadProductsFromN11Async();
            }
            catch (Exception ex)
            {
                label1.Text = "Hata oluştu.";
                MessageBox.Show("Silme sırasında hata oluştu: " + ex.Message);
            }
            finally
            {
                button1.Enabled = true;
            }
        }

        /// <summary>
        /// Sends one SOAP DeleteProductById call and turns the reply into a result instead of
        /// throwing. A non-success HTTP status, a reply without a success status, and unparsable
        /// XML all give IsSuccess false with the reason in Message. Exceptions from sending the
        /// request are not caught here.
        /// </summary>
        private async Task<N11DeleteResult> DeleteProductByIdAsync(string appKey, string appSecret, string n11ProductId)
        {
            if (string.IsNullOrWhiteSpace(n11ProductId))
            {
                return new N11DeleteResult
                {
                    IsSuccess = false,
                    Message = "n11ProductId boş."
                };
            }

            // Each value is passed through SecurityElement.Escape, so characters such as < and &
            // cannot break the envelope's XML.
            string xml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:sch=""http://www.n11.com/ws/schemas"">
  <soapenv:Header/>
  <soapenv:Body>
    <sch:DeleteProductByIdRequest>
      <auth>
        <appKey>" + SecurityElement.Escape(appKey) + @"</appKey>
        <appSecret>" + SecurityElement.Escape(appSecret) + @"</appSecret>
      </auth>
      <productId>" + SecurityElement.Escape(n11ProductId) + @"</productId>
    </sch:DeleteProductByIdRequest>
  </soapenv:Body>
</soapenv:Envelope>";

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(xml, Encoding.UTF8, "text/xml"))
            {
                // The content headers are reset so the request carries exactly text/xml with
                // charset utf-8.
                content.Headers.Clear();
                content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
                content.Headers.ContentType.CharSet = "utf-8";

                var req = new HttpRequestMessage(HttpMethod.Post, "https://api.n11.com/ws/ProductService.wsdl");
                req.Content = content;
                // The SOAPAction header is sent as an empty quoted string.
                req.Headers.Add("SOAPAction", "\"\"");

                var response = await httpClient.SendAsync(req);
                string body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new N11DeleteResult
                    {
                        IsSuccess = false,
                        Message = "HTTP " + ((int)response.StatusCode).ToString() + " - " + body
                    };
                }

                try
                {
                    var doc = XDocument.Parse(body);

                    // Searches the whole reply by local name, ignoring namespaces, and uses the
                    // first element named status.
                    var statusEl = doc.Descendants()
                        .FirstOrDefault(x => x.Name.LocalName == "status");

                    string status = statusEl?.Value;

                    if (!string.IsNullOrWhiteSpace(status) &&
                        status.Equals("success", StringComparison.OrdinalIgnoreCase))
                    {
                        return new N11DeleteResult
                        {
                            IsSuccess = true,
                            Message = "success"
                        };
                    }

                    // On failure, the first faultstring or message element is used as the reason,
                    // or the raw body if there is none.
                    var errorEl = doc.Descendants()
                        .FirstOrDefault(x =>
                            x.Name.LocalName.Equals("faultstring", StringComparison.OrdinalIgnoreCase) ||
                            x.Name.LocalName.Equals("message", StringComparison.OrdinalIgnoreCase));

                    string errorMessage = errorEl?.Value;
                    if (string.IsNullOrWhiteSpace(errorMessage))
                        errorMessage = body;

                    return new N11DeleteResult
                    {
                        IsSuccess = false,
                        Message = errorMessage
                    };
                }
                catch (Exception ex)
                {
                    return new N11DeleteResult
                    {
                        IsSuccess = false,
                        Message = "XML parse hatası: " + ex.Message + " | Yanıt: " + body
                    };
                }
            }
        }

        /// <summary>
        /// One status choice; ToString returns Text, so the combo shows Text while Value is sent to
        /// the API.
        /// </summary>
        private sealed class N11StatusItem
        {
            public string Text { get; set; }
            public string Value { get; set; }
            public override string ToString() => Text;
        }

        /// <summary>
        /// One product as read from the product-query JSON. Every field is kept as text, and
        /// missing fields are null.
        /// </summary>
        private sealed class N11ProductRow
        {
            public string N11ProductId { get; set; }
            public string SellerId { get; set; }
            public string StockCode { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string CategoryId { get; set; }
            public string ProductMainId { get; set; }
            public string Status { get; set; }
            public string SaleStatus { get; set; }
            public string PreparingDay { get; set; }
            public string ShipmentTemplate { get; set; }
            public string MaxPurchaseQuantity { get; set; }
            public string CatalogId { get; set; }
            public string Barcode { get; set; }
            public string CurrencyType { get; set; }
            public string SalePrice { get; set; }
            public string ListPrice { get; set; }
            public string Quantity { get; set; }
        }

        private sealed class N11UpdateSendResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string TaskId { get; set; }
        }

        /// <summary>
        /// Result of one delete call: Message is "success" on success and otherwise the error text.
        /// </summary>
        private sealed class N11DeleteResult
        {
            public bool IsSuccess { get; set; }
            public string Message { get; set; }
        }
    }
}
