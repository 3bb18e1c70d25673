/*
 * Lists a seller's Trendyol products in a grid and lets the user narrow, export and act on them.
 * Choosing Trendyol in the first combo loads stores and their API credentials from a backoffice
 * endpoint into the second combo. Selecting a store copies its seller id, key and secret into
 * fields that the fetch and batch methods later read. The fetch button pages through the product
 * API into _masterRows, which every later rebind starts from. Field checks, value checks and the
 * search box build a filtered list through Matches and RowContainsText and pass it to
 * ShowRowsOnGrid, while export and the archive/delete button work on whatever rows the grid
 * currently shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// The window's state lives in fields: _masterRows is the unfiltered list, _selectors and
    /// _activeFilters drive filtering, and the _selected* fields carry the chosen store's
    /// credentials from the store combo to the button handlers.
    /// </summary>
    public class UrunListesiPazaryeri : Form
    {
        // Filtreden hariç tutulacak alanlar -> checklist'e hiç eklenmez
        static readonly HashSet<string> _excludeFromFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RawJson",
            "AttributesJson"
        };

        // =========================
        //  Model listesi (Trendyol'dan dönen ham satırlar)
        // =========================
        List<TrendyolProductRow> _allRows = new List<TrendyolProductRow>();
        /// <summary>
        /// A copy of _allRows is made after each successful fetch. Filtering only ever reads this
        /// list, and the clear handler rebuilds it from _allRows when it is empty.
        /// </summary>
        List<TrendyolProductRow> _masterRows = new List<TrendyolProductRow>(); // Filtrelemeden önce tam liste

        // INotifyPropertyChanged'siz model; dışarıdan PropertyChanged tetiklenmez.
        // Seçici zinciri için property getter'lar kullanılacak.
        BindingList<TrendyolProductRow> _viewRows = new BindingList<TrendyolProductRow>();
        /// <summary>
        /// The grid is bound to this BindingSource once, in the constructor. ShowRowsOnGrid then
        /// swaps the source's DataSource for a new BindingList of the rows to show.
        /// </summary>
        private BindingSource _gridSource = new BindingSource();


        // =========================
        //  ÇOK ALANLI FİLTRELEME ALTYAPISI
        // =========================

        // Her kolon için seçici (PropertyInfo tabanlı)
        private readonly Dictionary<string, Func<TrendyolProductRow, object>> _selectors =
            new Dictionary<string, Func<TrendyolProductRow, object>>(StringComparer.OrdinalIgnoreCase);

        // Aktif filtreler: alan adı -> filtre durumu
        private readonly Dictionary<string, FieldFilter> _activeFilters =
            new Dictionary<string, FieldFilter>(StringComparer.OrdinalIgnoreCase);

        // “Filtre temizlendi” durumunda event’leri geçici olarak bastırmak için
        private bool _suppressEvents;          // clbAlan/clbDegerler event’lerini bastırır
        /// <summary>
        /// Generation counter for deferred rebinds. clbDegerler_ItemCheck captures it before
        /// BeginInvoke, and ApplyFiltersAndRebind captures it on entry. The clear handler
        /// increments it so that a rebind queued before the clear is dropped instead of overwriting
        /// the restored grid.
        /// </summary>
        private int _bindVersion = 0;

        /// <summary>
        /// Per-field filter state kept in _activeFilters. A field restricts rows only when Enabled
        /// is true and SelectedValues is non-empty. Values are the FormatValue text of the
        /// property, compared case-insensitively, so "ABC" and "abc" count as one value.
        /// </summary>
        private sealed class FieldFilter
        {
            public bool Enabled;
            public HashSet<string> SelectedValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // =========================
        //  Seçili mağaza durumu
        // =========================
        private bool _trendyolMagazalarLoaded = false;
        /// <summary>
        /// Set by comboBox2_SelectedIndexChanged and cleared by ClearMagazaCombo. Null means no
        /// usable store, and both the fetch and the batch button reject that before sending any
        /// request.
        /// </summary>
        private string _selectedSellerId;

        // Seçili mağazanın kimlik bilgileri
        private string _selectedApiKey;
        /// <summary>
        /// Key and secret are trimmed copies from the chosen store entry; together they form the
        /// Basic credential on every product API call.
        /// </summary>
        private string _selectedApiSecret;

        // =========================
        //  Form kontrolleri
        // =========================
        private System.ComponentModel.IContainer components = null;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private Button button1;
        private DataGridView dataGridView1;
        private TextBox txtAlanAra;
        /// <summary>
        /// Value list for the field selected in clbAlan; its check states are written back into
        /// that field's FieldFilter.SelectedValues.
        /// </summary>
        private CheckedListBox clbDegerler;
        private Button btnFiltreTemizle;
        private Button excelAktar;
        private ProgressBar progressBarExcel;
        /// <summary>
        /// Hidden 10x10 log box that LogExcel appends export messages to.
        /// </summary>
        private RichTextBox richTextBoxExcel;
        /// <summary>
        /// Created hidden; the fetch and batch handlers still set its text and colour as a status
        /// line.
        /// </summary>
        private Label labelStatus;
        private Button button2;
        /// <summary>
        /// Field list with one entry per filterable property. Checking an entry enables that
        /// field's filter, and selecting an entry fills clbDegerler with its values.
        /// </summary>
        private CheckedListBox clbAlan;

        /// <summary>
        /// Binding the grid to _gridSource here means later rebinds only replace the source's list.
        /// BuildAllFieldSelectors must run after InitializeComponent because it fills clbAlan,
        /// which only exists after that call.
        /// </summary>
        public UrunListesiPazaryeri()
        {
            InitializeComponent();

            dataGridView1.AutoGenerateColumns = true;

            dataGridView1.DataSource = _gridSource;

            BuildAllFieldSelectors();
            clbDegerler.Items.Clear();

            // Event bağları
            clbAlan.ItemCheck += clbAlan_ItemCheck;
            clbAlan.SelectedIndexChanged += clbAlan_SelectedIndexChanged;
            clbDegerler.ItemCheck += clbDegerler_ItemCheck;
            txtAlanAra.TextChanged += txtAlanAra_TextChanged;
        }

        /// <summary>
        /// Replaces the grid contents with rows. It reuses rows when it already is a List and
        /// otherwise copies it, then wraps it in a new BindingList and rebinds. Columns are cleared
        /// first so AutoGenerateColumns rebuilds them from TrendyolProductRow's public properties.
        /// It marshals itself onto the UI thread through Invoke when called from another thread.
        /// </summary>
        private void ShowRowsOnGrid(IList<TrendyolProductRow> rows)
        {
            Action act = () =>
            {
                dataGridView1.SuspendLayout();
                try
                {
                    // 1) Önce sütunları temizle (güvenli)
                    dataGridView1.AutoGenerateColumns = true;
                    // Columns are dropped so that auto-generation recreates them from the new
                    // binding.
                    dataGridView1.Columns.Clear();

                    // 2) DataSource'ları sıfırla
                    _gridSource.DataSource = null;
                    // BindingList wraps the list it is given rather than copying it, so after a
                    // fetch or clear the grid shows _masterRows itself.
                    var list = rows as List<TrendyolProductRow>;
                    if (list == null)
                        list = new List<TrendyolProductRow>(rows);
                    _viewRows = new BindingList<TrendyolProductRow>(list);
                    _gridSource.DataSource = _viewRows;
                    // Mono's grid builds its columns and rows for a new list only on a fresh bind.
                    dataGridView1.DataSource = null;
                    dataGridView1.DataSource = _gridSource;

                    // 3) BindingContext refresh (zorunlu değil ama faydalı)
                    _gridSource.ResetBindings(false);
                    // The CurrencyManager is looked up through the form's BindingContext for the
                    // same source, and Refresh makes it re-read the list count and position.
                    var cm = this.BindingContext[_gridSource] as CurrencyManager;
                    if (cm != null) cm.Refresh();

                    // 4) Görünümü zorla yenile
                    dataGridView1.Invalidate();
                    dataGridView1.Update();
                    dataGridView1.Refresh();
                }
                finally
                {
                    dataGridView1.ResumeLayout();
                }

            };

            // Invoke waits until the UI thread has run act, so the grid is already updated when
            // this method returns.
            if (dataGridView1.InvokeRequired) dataGridView1.Invoke(act);
            else act();
        }

        /// <summary>
        /// Creates one getter per public instance property of TrendyolProductRow, skipping names in
        /// _excludeFromFilter, so the computed CreateDate_TR and LastUpdate_TR are filterable too.
        /// The same keys become clbAlan's items, and any existing filters and value entries are
        /// discarded along with the old list.
        /// </summary>
        private void BuildAllFieldSelectors()
        {
            _selectors.Clear();

            var props = typeof(TrendyolProductRow)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var p in props)
            {
                if (_excludeFromFilter.Contains(p.Name)) continue;

                // Each lambda captures its own p, because foreach variables are per-iteration in
                // C# 5 and later. A getter that throws yields null, which FormatValue turns into
                // an empty string.
                _selectors[p.Name] = r => { try { return p.GetValue(r, null); } catch { return null; } };
            }

            clbAlan.BeginUpdate();
            try
            {
                clbAlan.Items.Clear();
                foreach (var key in _selectors.Keys) clbAlan.Items.Add(key, false);
            }
            finally { clbAlan.EndUpdate(); }

            clbDegerler.Items.Clear();
            _activeFilters.Clear();
        }

        /// <summary>
        /// Writes value to a public, writable property found by name, and does nothing if the
        /// property is missing or read-only. When the value's type does not fit, it tries
        /// Convert.ChangeType to the property type (unwrapping Nullable) with invariant culture. A
        /// failed conversion keeps the original value, and any exception from SetValue is
        /// swallowed, leaving the property unchanged.
        /// </summary>
        private static void SetPropIfExists(object target, string propName, object value)
        {
            if (target == null || string.IsNullOrEmpty(propName)) return;
            var p = target.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (p == null || !p.CanWrite) return;

            try
            {
                var targetType = p.PropertyType;
                object safeVal = value;

                // Uyumsuz ise convert etmeyi dene
                if (value != null && !targetType.IsAssignableFrom(value.GetType()))
                {
                    // Example: for a long? property given the string "42", conv is long,
                    // ChangeType yields 42L, and SetValue accepts it for the nullable property.
                    Type conv = Nullable.GetUnderlyingType(targetType) ?? targetType;
                    try { safeVal = Convert.ChangeType(value, conv, CultureInfo.InvariantCulture); }
                    catch { /* olduğu gibi bırak */ }
                }

                p.SetValue(target, safeVal, null);
            }
            catch { /* yutma: sadece görünürlük amaçlı */ }
        }

        /// <summary>
        /// Stores are loaded only the first time Trendyol is picked, tracked by
        /// _trendyolMagazalarLoaded. Any other choice empties the store combo and resets the flag,
        /// so the next Trendyol pick reloads.
        /// </summary>
        private async void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            var text = (comboBox1.Text ?? string.Empty).Trim();

            if (string.Equals(text, "Trendyol", StringComparison.OrdinalIgnoreCase))
            {
                if (!_trendyolMagazalarLoaded)
                {
                    await LoadTrendyolMagazalarAsync();
                    // The flag is set even when loading failed and the combo was emptied, because
                    // LoadTrendyolMagazalarAsync catches its own errors and the await always
                    // completes normally.
                    _trendyolMagazalarLoaded = true;
                }
            }
            else
            {
                ClearMagazaCombo();
                _trendyolMagazalarLoaded = false;
            }
        }


        /// <summary>
        /// Index 0 is the placeholder entry added by LoadTrendyolMagazalarAsync, which has no id.
        /// It, and any entry with a blank id, clears the stored credentials so the action buttons
        /// refuse to run.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            var item = comboBox2.SelectedItem as TrendyolMagaza;

            // "Mağaza Seçin" (index 0) veya yanlış değer? -> seçim yok
            if (item == null || comboBox2.SelectedIndex <= 0 ||
                string.Equals(item.MagazaAdi, "Mağaza Seçin", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(item.MagazaId))
            {
                _selectedSellerId = null;
                _selectedApiKey = null;
                _selectedApiSecret = null;
                return;
            }

            // ✅ Mağaza seçildi -> kimlikleri sakla
            _selectedSellerId = (item.MagazaId ?? string.Empty).Trim();
            _selectedApiKey = (item.ApiKey ?? string.Empty).Trim();
            _selectedApiSecret = (item.ApiSecretKey ?? string.Empty).Trim();
        }





        // "Ürünleri Çek" butonu -> Trendyol'dan tüm ürünleri çek ve gridi doldur
        private async void button1_Click(object sender, EventArgs e)
        {
            // Checks run in order (marketplace, then store, then credentials). Each failure shows
            // a message and returns before any control is disabled.
            var text = (comboBox1.Text ?? string.Empty).Trim();

            // Sadece Trendyol seçiliyse çalıştır
            if (!string.Equals(text, "Trendyol", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Lütfen üstte 'Trendyol' seçin.");
                return;
            }

            // Mağaza seçili mi?
            if (comboBox2.SelectedIndex <= 0 || string.IsNullOrEmpty(_selectedSellerId))
            {
                MessageBox.Show("Lütfen bir Trendyol mağazası seçin.");
                return;
            }

            // Kimlik bilgileri var mı?
            if (string.IsNullOrEmpty(_selectedApiKey) || string.IsNullOrEmpty(_selectedApiSecret))
            {
                MessageBox.Show("Seçili Trendyol mağazasının kimlik bilgileri eksik.");
                return;
            }

            // UI'yi hazırla
            SetControlsEnabled(false);
            labelStatus.Text = "Ürünler çekiliyor...";
            labelStatus.ForeColor = Color.DarkOrange;
            Cursor oldCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // The whole catalogue is fetched before anything is shown. If any page fails, the
                // fetch throws before the assignment, and the catch below leaves the previous rows
                // and grid as they were.
                _allRows = await FetchAllTrendyolProductsAsync(_selectedSellerId, _selectedApiKey, _selectedApiSecret);

                // Because _masterRows is a copy, _allRows keeps the raw fetch result that the
                // clear handler falls back on.
                _masterRows = new List<TrendyolProductRow>(_allRows);
                FastBindToGrid(_masterRows);

                // Alan/Değer filtrelerini güvenli şekilde sıfırla
                for (int i = 0; i < clbAlan.Items.Count; i++)
                    clbAlan.SetItemChecked(i, false);

                clbDegerler.Items.Clear();
                // Clearing the text raises TextChanged, which rebinds. By then the loop above has
                // disabled every checked field's filter and emptied its values, so that rebind
                // shows the full list.
                txtAlanAra.Text = string.Empty;
                _activeFilters.Clear();

                labelStatus.Text = $"Ürünler yüklendi. Toplam: {_masterRows.Count}";
                labelStatus.ForeColor = Color.Green;
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Hata oluştu!";
                labelStatus.ForeColor = Color.Red;
                MessageBox.Show("Hata: " + ex.Message);
            }
            finally
            {
                Cursor.Current = oldCursor;
                SetControlsEnabled(true);
            }


        }

        /// <summary>
        /// Toggles the form's direct child controls but skips the grid. The busy handlers call it
        /// with false before awaiting and with true in their finally blocks.
        /// </summary>
        private void SetControlsEnabled(bool state)
        {
            foreach (Control c in this.Controls)
            {
                if (c is DataGridView) continue; // grid etkin kalsın
                c.Enabled = state;
            }
        }


        // =========================
        //  Mağaza combobox'ı Trendyol sellerId'leriyle doldur
        // =========================
        private async Task LoadTrendyolMagazalarAsync()
        {
            // Fetches the store list using the bearer token held in GlobalSettings.Token. Any
            // HTTP, status or JSON failure ends in the catch, which reports it and empties the
            // combo.
            try
            {
                using (var client = new HttpClient())
                {

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Bearer", GlobalSettings.Token);

                    using (var response = await client.GetAsync("https://backoffice.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza.php"))
                    {
                        // EnsureSuccessStatusCode throws for a non-2xx status, which the outer
                        // catch turns into a message and an empty combo.
                        response.EnsureSuccessStatusCode();

                        string json = await response.Content.ReadAsStringAsync();
                        var data = JsonConvert.DeserializeObject<TrendyolMagazaResponse>(json);

                        // Success must be true and the list present, otherwise the combo is
                        // emptied. A placeholder entry goes first so that index 0 always means no
                        // store.
                        if (data != null && data.Success && data.Magazalar != null)
                        {
                            var magazalar = new List<TrendyolMagaza>();
                            magazalar.Add(new TrendyolMagaza { MagazaAdi = "Mağaza Seçin" });
                            magazalar.AddRange(data.Magazalar);

                            comboBox2.BeginUpdate();
                            try
                            {
                                // DataSource is detached before Items.Clear because a data-bound
                                // ComboBox does not allow editing its Items collection directly.
                                comboBox2.DataSource = null; // önce bağlamayı kopar
                                comboBox2.Items.Clear();
                                comboBox2.DisplayMember = "MagazaAdi";
                                comboBox2.ValueMember = "MagazaId";
                                // Binding raises SelectedIndexChanged, and the index is then moved
                                // to the first real store when one exists. For example, two stores
                                // give three items, so index 1 is chosen and its credentials are
                                // stored.
                                comboBox2.DataSource = magazalar; // tekrar bağla

                                // Seçim için güvenli index:
                                comboBox2.SelectedIndex = (comboBox2.Items.Count > 1) ? 1 : 0;
                            }
                            finally
                            {
                                comboBox2.EndUpdate();
                            }
                        }
                        else
                        {
                            MessageBox.Show("Mağaza bilgisi yok veya erişilemedi.");
                            ClearMagazaCombo();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata oluştu:\n" + ex.Message);
                ClearMagazaCombo();
            }
        }

        // Basit ortak combobox/variables temizleyici
        private void ClearMagazaCombo()
        {
            // Resets the store combo and all three credential fields together, so an emptied combo
            // leaves no credentials from an earlier store behind.
            comboBox2.DataSource = null;
            comboBox2.Items.Clear();
            _selectedSellerId = null;

            _selectedApiKey = null;
            _selectedApiSecret = null;
        }

        // =========================
        //  Yardımcılar
        // =========================

        // Hücre metni üretimi (tip bağımsız)
        private static string FormatValue(object v)
        {
            // Produces the text used for filter values and search. Null becomes empty, and dates
            // use a fixed invariant year-month-day hour:minute:second pattern. Other values use
            // invariant formatting, so the decimal 12.5 becomes "12.5" whatever the user's
            // culture.
            if (v == null) return string.Empty;

            // A boxed DateTime? arrives either as a plain boxed DateTime or as null, so this
            // branch and the next one handle the same case.
            var dtNull = v as DateTime?;
            if (dtNull.HasValue) return dtNull.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (v is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            return (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }


        // ========= ASIL ÜRÜN ÇEKİCİ =========
        static async Task<List<TrendyolProductRow>> FetchAllTrendyolProductsAsync(string sellerId, string apiKey, string apiSecret)
        {
            // Pages through the seller's products 100 at a time, from page 0 until a page's
            // content array is missing or empty, and maps each item into a TrendyolProductRow. The
            // list is returned only after the loop ends, so one page that exhausts its retries
            // throws and discards the rows already read.
            var results = new List<TrendyolProductRow>();

            // Basic credentials are key:secret, encoded as ASCII and then Base64, the same scheme
            // BuildBasicAuthAscii produces for the batch methods.
            string credentialsRaw = $"{apiKey}:{apiSecret}";
            string credentialsB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsRaw));

            int page = 0;
            using (var http = new HttpClient())
            {
                // HttpClient's own timeout is switched off. Instead each attempt gets a
                // five-minute CancellationTokenSource, whose expiry surfaces as
                // TaskCanceledException.
                http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentialsB64);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");

                while (true)
                {
                    string url = $"https://apigw.trendyol.com/integration/product/sellers/{sellerId}/products?page={page}&size={100}";

                    HttpResponseMessage resp = null;
                    string body = null;

                    // Up to three attempts per page. A 429 or 5xx status waits and retries, any
                    // other non-success throws immediately, and success breaks out with body set.
                    // The third failed attempt throws with the status, reason and body.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)))
                        {
                            try
                            {
                                resp = await http.GetAsync(url, cts.Token);
                                body = await resp.Content.ReadAsStringAsync();

                                if (resp.StatusCode == (System.Net.HttpStatusCode)429 || (int)resp.StatusCode >= 500)
                                {
                                    if (attempt == 3)
                                        throw new Exception($"GET {(int)resp.StatusCode} - {resp.ReasonPhrase}\n{body}");
                                    // Backoff is 2 s after the first attempt and 4 s after the
                                    // second. A Retry-After delta on the response replaces it, for
                                    // example Retry-After 10 waits 10 s.
                                    var wait = TimeSpan.FromSeconds(2 * attempt);
                                    if (resp.Headers.RetryAfter != null && resp.Headers.RetryAfter.Delta.HasValue)
                                        wait = resp.Headers.RetryAfter.Delta.Value;

                                    await Task.Delay(wait);
                                    continue;
                                }

                                if (!resp.IsSuccessStatusCode)
                                    throw new Exception($"GET {(int)resp.StatusCode} - {resp.ReasonPhrase}\n{body}");

                                break;
                            }
                            catch (TaskCanceledException tce)
                            {
                                if (attempt == 3)
                                    throw new Exception($"İstek zaman aşımına uğradı (TaskCanceled). URL: {url}\nDetay: {tce.Message}");
                                // Timeouts and transport errors use the same schedule: attempt 1
                                // waits 2 s, attempt 2 waits 4 s, and attempt 3 throws with the
                                // URL.
                                await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                            }
                            catch (HttpRequestException hre)
                            {
                                if (attempt == 3)
                                    throw new Exception($"Ağ/HTTP hatası: {hre.Message}\nURL: {url}");
                                await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                            }
                        }
                    }

                    // A body that is not a JSON object ends paging instead of throwing, so the
                    // rows collected so far are returned.
                    JArray content = null;
                    try
                    {
                        var root = JObject.Parse(body);
                        content = root["content"] as JArray;
                    }
                    catch { break; }

                    // No total-count field is read; an empty or missing content array is what
                    // stops the loop.
                    if (content == null || content.Count == 0) break;

                    foreach (var item in content)
                    {
                        var m = new TrendyolProductRow();

                        m.Barcode = SafeStr(item["barcode"]);
                        m.Brand = SafeStr(item["brand"]);
                        m.BrandId = SafeLong(item["brandId"]);
                        m.CategoryName = SafeStr(item["categoryName"]);
                        m.CreateDateTime = SafeLong(item["createDateTime"]);
                        m.Description = SafeStr(item["description"]);
                        m.DimensionalWeight = SafeDecimal(item["dimensionalWeight"]);
                        m.HasActiveCampaign = SafeBool(item["hasActiveCampaign"]);
                        m.Id = SafeStr(item["id"]);
                        // ImageUrl takes the first image's url. HasValues guards against an empty
                        // images array, so [] gives an empty string.
                        m.ImageUrl = (item["images"] != null && item["images"].HasValues) ? SafeStr(item["images"][0]["url"]) : string.Empty;
                        m.LastUpdateDate = SafeLong(item["lastUpdateDate"]);
                        m.ListPrice = SafeDecimal(item["listPrice"]);
                        m.Locked = SafeBool(item["locked"]);
                        m.OnSale = SafeBool(item["onSale"]);
                        m.PimCategoryId = SafeLong(item["pimCategoryId"]);
                        m.PlatformListingId = SafeStr(item["platformListingId"]);
                        m.ProductCode = SafeStr(item["productCode"]);
                        m.ProductContentId = SafeLong(item["productContentId"]);
                        m.ProductMainId = SafeStr(item["productMainId"]);

                        // The cast to int is unchecked unless the project enables checked
                        // arithmetic, so a quantity above int.MaxValue would wrap to a negative
                        // number.
                        m.Quantity = (int)SafeLong(item["quantity"]);

                        m.SalePrice = SafeDecimal(item["salePrice"]);
                        m.StockCode = SafeStr(item["stockCode"]);
                        m.StockUnitType = SafeStr(item["stockUnitType"]);
                        m.SupplierId = SafeLong(item["supplierId"]);
                        m.Title = SafeStr(item["title"]);
                        m.VatRate = SafeDecimal(item["vatRate"]);
                        m.Rejected = SafeBool(item["rejected"]);
                        m.Blacklisted = SafeBool(item["blacklisted"]);
                        m.BlacklistReason = SafeStr(item["blacklistReason"]);
                        m.HasHtmlContent = SafeBool(item["hasHtmlContent"]);
                        m.ProductUrl = SafeStr(item["productUrl"]);

                        m.DeliveryDuration = (int)SafeLong(item["deliveryDuration"]);
                        m.DeliveryOptionType = SafeStr(item["deliveryOptionType"]);

                        m.Approved = SafeBool(item["approved"]);
                        m.Archived = SafeBool(item["archived"]);

                        // deliveryOption
                        if (item["deliveryOption"] != null && item["deliveryOption"].Type == JTokenType.Object)
                        {
                            m.DeliveryOption_DeliveryDuration = (int)SafeLong(item["deliveryOption"]["deliveryDuration"]);
                            m.DeliveryOption_FastDeliveryType = SafeStr(item["deliveryOption"]["fastDeliveryType"]);
                        }

                        // images dizisi -> URL listesi
                        try
                        {
                            // ImagesFlat joins the non-blank image URLs with a comma and a space.
                            // It is written through SetPropIfExists inside its own try, so a
                            // failure here still lets the row be added.
                            if (item["images"] != null && item["images"].Type == JTokenType.Array)
                            {
                                var urls = new List<string>();
                                foreach (var img in (JArray)item["images"])
                                {
                                    var u = SafeStr(img["url"]);
                                    if (!string.IsNullOrWhiteSpace(u)) urls.Add(u);
                                }
                                SetPropIfExists(m, "ImagesFlat", string.Join(", ", urls));
                            }
                        }
                        catch { }

                        // attributes dizi -> düz metin + JSON
                        try
                        {
                            if (item["attributes"] != null && item["attributes"].Type == JTokenType.Array)
                            {
                                var list = new List<string>();
                                var rawPairs = new List<object>();

                                foreach (var at in (JArray)item["attributes"])
                                {
                                    long aid = SafeLong(at["attributeId"]);
                                    string aname = SafeStr(at["attributeName"]);
                                    string aval = SafeStr(at["attributeValue"]);
                                    long avid = SafeLong(at["attributeValueId"]);

                                    // An attribute without a name is shown by its id: id 47 with
                                    // value Red becomes "#47=Red". The pairs are joined with "; "
                                    // into AttributesFlat, while AttributesJson keeps the four raw
                                    // fields of each attribute.
                                    list.Add((string.IsNullOrWhiteSpace(aname) ? "#" + aid : aname) + "=" + aval);

                                    rawPairs.Add(new
                                    {
                                        attributeId = aid,
                                        attributeName = aname,
                                        attributeValue = aval,
                                        attributeValueId = avid
                                    });
                                }

                                SetPropIfExists(m, "AttributesFlat", string.Join("; ", list));
                                SetPropIfExists(m, "AttributesJson", JsonConvert.SerializeObject(rawPairs));
                            }
                        }
                        catch { }

                        // rejectReasonDetails dizi -> düz metin
                        try
                        {
                            if (item["rejectReasonDetails"] != null && item["rejectReasonDetails"].Type == JTokenType.Array)
                            {
                                var list = new List<string>();
                                foreach (var r in (JArray)item["rejectReasonDetails"])
                                {
                                    // Reject reasons may be plain strings or objects. An object
                                    // contributes "name description", or its compact JSON when
                                    // both are blank, and other token types are skipped.
                                    if (r.Type == JTokenType.String)
                                    {
                                        var s = r.ToString();
                                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                                    }
                                    else if (r.Type == JTokenType.Object)
                                    {
                                        var name = SafeStr(r["name"]);
                                        var desc = SafeStr(r["description"]);
                                        var txt = (name + " " + desc).Trim();
                                        if (string.IsNullOrWhiteSpace(txt)) txt = r.ToString(Newtonsoft.Json.Formatting.None);
                                        list.Add(txt);
                                    }
                                }

                                SetPropIfExists(m, "RejectReasonDetailsFlat", string.Join(", ", list));
                            }
                        }
                        catch { }

                        // ORİJİNAL JSON (tüm satırın ham hali)
                        try { SetPropIfExists(m, "RawJson", item.ToString(Newtonsoft.Json.Formatting.None)); } catch { }

                        // The row is added even if one of the optional mappings above failed,
                        // since each sits in its own try block.
                        results.Add(m);
                    }



                    page++;
                    // A 300 ms pause between pages spaces out requests to the product API.
                    await Task.Delay(300);

                    // bir sonraki döngü için temizle
                    resp = null; body = null;
                }
            }

            return results;
        }

        // ---- Güvenli JSON okuyucular ----
        static string SafeStr(JToken t) => (string)t ?? string.Empty;

        /// <summary>
        /// Accepts JSON booleans, "true"/"false" strings, and integers or numeric strings where
        /// non-zero means true. So "1" gives true, while "0", null and "yes" give false.
        /// </summary>
        static bool SafeBool(JToken t)
        {
            if (t == null) return false;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            bool b; if (bool.TryParse((string)t, out b)) return b;
            int i; if (int.TryParse((string)t, out i)) return i != 0;
            return t.Type == JTokenType.Integer && t.Value<int>() != 0;
        }

        /// <summary>
        /// Numeric tokens convert directly. Strings are parsed with NumberStyles.Any in invariant
        /// culture, so "12.50" gives 12.50, and anything unparsable, including null, gives 0.
        /// </summary>
        static decimal SafeDecimal(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) return t.Value<decimal>();
            decimal d; if (decimal.TryParse((string)t, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }

        /// <summary>
        /// Only integer tokens and integer strings convert. A float such as 3.7 is not
        /// JTokenType.Integer and "3.7" fails long.TryParse, so both give 0.
        /// </summary>
        static long SafeLong(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Integer) return t.Value<long>();
            long l; if (long.TryParse((string)t, out l)) return l;
            return 0;
        }

        // =========================
        //  Grid Satırı (Trendyol'dan gelen ham alanlar)
        // =========================
        private sealed class TrendyolProductRow
        {
            /// <summary>
            /// Grid row model. Every public property becomes a grid column and, except
            /// AttributesJson, a filter field in clbAlan.
            /// </summary>
            public string Barcode { get; set; }
            public string Brand { get; set; }
            public long BrandId { get; set; }
            public string CategoryName { get; set; }
            /// <summary>
            /// Epoch milliseconds as sent by the API; CreateDate_TR derives a readable time from
            /// it.
            /// </summary>
            public long CreateDateTime { get; set; }
            public string Description { get; set; }
            public decimal DimensionalWeight { get; set; }

            public bool HasActiveCampaign { get; set; }
            public string Id { get; set; }
            public string ImageUrl { get; set; }
            public long LastUpdateDate { get; set; }
            public decimal ListPrice { get; set; }

            public bool Locked { get; set; }
            public bool OnSale { get; set; }
            public long PimCategoryId { get; set; }
            public string PlatformListingId { get; set; }
            public string ProductCode { get; set; }

            public long ProductContentId { get; set; }
            public string ProductMainId { get; set; }
            public int Quantity { get; set; }
            public decimal SalePrice { get; set; }
            public string StockCode { get; set; }
            public string StockUnitType { get; set; }

            public long SupplierId { get; set; }
            public string Title { get; set; }
            public decimal VatRate { get; set; }
            public bool Rejected { get; set; }
            public bool Blacklisted { get; set; }

            public string BlacklistReason { get; set; }
            public bool HasHtmlContent { get; set; }
            public string ProductUrl { get; set; }
            public int DeliveryDuration { get; set; }
            public string DeliveryOptionType { get; set; }

            // deliveryOption alt alanları
            public int DeliveryOption_DeliveryDuration { get; set; }
            public string DeliveryOption_FastDeliveryType { get; set; }

            public bool Approved { get; set; }
            public bool Archived { get; set; }

            // images ve attributes için düz görünüm alanları
            public string ImagesFlat { get; set; }
            public string AttributesFlat { get; set; }
            public string AttributesJson { get; set; }

            // rejectReasonDetails için düz görünüm
            public string RejectReasonDetailsFlat { get; set; }

            // --- Zaman damgaları (Gerçek DateTime + TR gösterim yardımcıları) ---
            public DateTime? CreateDate_TR
            {
                get
                {
                    // Non-positive values mean no timestamp and give null. Otherwise the
                    // milliseconds are read as UTC and shifted to a fixed +03:00 offset: 3,600,000
                    // ms is 01:00 UTC and is returned as 04:00. The returned DateTime has
                    // Unspecified kind.
                    if (CreateDateTime <= 0) return null;
                    // UTC ms -> DateTimeOffset (UTC) -> TR (+03:00)
                    var dto = DateTimeOffset.FromUnixTimeMilliseconds(CreateDateTime);
                    dto = dto.ToOffset(TimeSpan.FromHours(3));
                    return dto.DateTime;
                }
            }
            public DateTime? LastUpdate_TR
            {
                get
                {
                    // Same conversion as CreateDate_TR, applied to LastUpdateDate.
                    if (LastUpdateDate <= 0) return null;
                    var dto = DateTimeOffset.FromUnixTimeMilliseconds(LastUpdateDate);
                    dto = dto.ToOffset(TimeSpan.FromHours(3));
                    return dto.DateTime;
                }
            }
        }


        //  Mağaza listesi (Backoffice'ten)
        // =========================
        private sealed class TrendyolMagazaResponse
        {
            /// <summary>
            /// Shape of the backoffice store-list reply; JsonProperty maps its snake_case keys onto
            /// these properties.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("magazalar")] public List<TrendyolMagaza> Magazalar { get; set; }
        }

        /// <summary>
        /// One store entry. MagazaAdi is the combo's display text and MagazaId its value, while
        /// ApiKey and ApiSecretKey become the Basic credentials for product calls.
        /// </summary>
        private sealed class TrendyolMagaza
        {
            [JsonProperty("magaza_adi")] public string MagazaAdi { get; set; }
            [JsonProperty("magaza_id")] public string MagazaId { get; set; }
            [JsonProperty("api_key")] public string ApiKey { get; set; }
            [JsonProperty("api_secret_key")] public string ApiSecretKey { get; set; }
            [JsonProperty("abonelik_bitis_tarihi")] public string AbonelikBitisTarihi { get; set; }

            /// <summary>
            /// ToString includes only name and id, leaving key and secret out of the entry's text
            /// form.
            /// </summary>
            public override string ToString() => $"[{MagazaAdi}, {MagazaId}]";
        }

        /// <summary>
        /// Restores the unfiltered list. Incrementing _bindVersion first makes any rebind already
        /// queued by clbDegerler_ItemCheck return without touching the grid. _suppressEvents keeps
        /// the checklist handlers from reacting while their lists are reset.
        /// </summary>
        private void btnFiltreTemizle_Click(object sender, EventArgs e)
        {
            _bindVersion++;
            _suppressEvents = true;
            // Clearing the search text below raises txtAlanAra_TextChanged, which does not check
            // _suppressEvents and rebinds while _activeFilters still holds the old filters. That
            // is why the grid is bound to the full list once more at the end, after the filters
            // are cleared.
            try
            {
                // Ana listeyi garanti et
                if ((_masterRows == null || _masterRows.Count == 0) && _allRows != null && _allRows.Count > 0)
                {
                    // If _masterRows is empty but a fetch did fill _allRows, the master list is
                    // rebuilt from _allRows.
                    _masterRows = new List<TrendyolProductRow>(_allRows);
                }

                // Grid'i hemen tam listeyle bağla (filtrelemeyi beklemez)
                ShowRowsOnGrid(_masterRows);

                // Arama kutusunu temizle
                txtAlanAra.Text = string.Empty;

                // Alan listesindeki tüm check’leri kaldır
                for (int i = 0; i < clbAlan.Items.Count; i++)
                    clbAlan.SetItemChecked(i, false);

                // Değerler paneli temiz
                clbDegerler.Items.Clear();

                // Aktif filtreleri sıfırla
                _activeFilters.Clear();

                // Son olarak, (boş filtreyle) ara gridi yine tam dataset’e tam oturt
                ShowRowsOnGrid(_masterRows ?? new List<TrendyolProductRow>());
            }
            finally
            {
                // The flag is reset in finally so that a failure during the reset cannot leave the
                // checklist handlers switched off.
                _suppressEvents = false;
            }
        }


        // Basit dışa aktar
        private async void excelAktar_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count == 0)
            {
                MessageBox.Show("Aktarılacak veri bulunamadı.");
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Excel Dosyası (*.xlsx)|*.xlsx";
                sfd.FileName = "UrunListesi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
                if (sfd.ShowDialog() != DialogResult.OK) return;

                excelAktar.Enabled = false;
                Cursor oldCursor = Cursor.Current; Cursor.Current = Cursors.WaitCursor;

                progressBarExcel.Style = ProgressBarStyle.Continuous;
                progressBarExcel.Value = 0;
                LogExcel("Excel aktarımı başlıyor...");

                try
                {
                    // Progress<int> created on the UI thread captures its synchronization context,
                    // so reports from the worker run this lambda on the UI thread. Values are
                    // clamped to 0..100 before they reach the bar.
                    var progress = new Progress<int>(p =>
                    {
                        if (p < 0) p = 0; if (p > 100) p = 100;
                        progressBarExcel.Value = p;
                    });

                    // The await resumes on the UI thread, so the completion updates below run
                    // there, and an exception from the export is rethrown here and reported.
                    await Task.Run(() =>
                        ExportGridToExcelWeighted(dataGridView1, sfd.FileName, progress, useQuickAutoFit: true));

                    progressBarExcel.Style = ProgressBarStyle.Continuous;
                    progressBarExcel.Value = 100;
                    LogExcel("✅ Excel dosyası kaydedildi: " + sfd.FileName);
                    MessageBox.Show("Excel dosyası başarıyla kaydedildi:\n" + sfd.FileName);
                }
                catch (Exception ex)
                {
                    LogExcel("❌ Hata: " + ex.Message);
                    MessageBox.Show("Excel aktarımı sırasında hata oluştu:\n" + ex.Message);
                }
                finally
                {
                    Cursor.Current = oldCursor;
                    excelAktar.Enabled = true;
                }
            }

        }

        /// <summary>
        /// Writes header texts to row 1 and cell values from row 2 on. Progress is reported as 0–80
        /// % for the data, 90 % after autofit and 100 % after the move. The package is saved to
        /// filePath + ".tmp" and then moved onto the target, so a failure while saving leaves any
        /// earlier file at filePath in place.
        /// </summary>
        static void ExportGridToExcelWeighted(DataGridView grid, string filePath,
                                             IProgress<int> progress, bool useQuickAutoFit)
        {
            int totalRows = grid.Rows.Count;
            int totalCols = grid.Columns.Count;

            // Geçici dosya -> sonra asıl isim
            string tmpPath = filePath + ".tmp";

            using (ExcelPackage pck = new ExcelPackage())
            {
                var ws = pck.Workbook.Worksheets.Add("Ürünler");

                // === Başlıklar (tek sefer) ===
                if (totalCols > 0)
                {
                    for (int c = 0; c < totalCols; c++)
                        ws.Cells[1, c + 1].Value = grid.Columns[c].HeaderText;
                }

                // === Veri (%80’lik kısım) ===
                int lastReported = 0;
                for (int r = 0; r < totalRows; r++)
                {
                    if (grid.Rows[r].IsNewRow) continue;

                    for (int c = 0; c < totalCols; c++)
                        ws.Cells[r + 2, c + 1].Value = grid.Rows[r].Cells[c].Value;

                    if (totalRows > 0)
                    {
                        // A percentage is reported only when it rises by at least one. With 400
                        // rows each row adds 0.2, so r = 2 gives round(0.6) = 1 and is reported,
                        // and later reports come about every five rows.
                        int percent = (int)Math.Round((r + 1) * 80.0 / totalRows);
                        if (percent >= lastReported + 1)
                        {
                            if (progress != null) progress.Report(percent);
                            lastReported = percent;
                        }
                    }
                }

                // === Autofit ===
                int baseAfterData = 80; // veri bitince %80 göstereceğiz
                if (useQuickAutoFit && totalCols > 0)
                {
                    // Büyük gridlerde çok daha hızlı: ilk 200 satırı ölçeriz, maxWidth=60 ile sınırlarız
                    QuickAutoFit(ws, lastDataRow: totalRows + 1, lastCol: totalCols, sampleRows: 200, maxWidth: 60);
                }
                else if (ws.Dimension != null)
                {
                    // Küçük dosyalarda klasik autofit (yavaş olabilir)
                    ws.Cells[ws.Dimension.Address].AutoFitColumns();
                }

                // Autofit tamamlandı -> %90
                if (progress != null) progress.Report(baseAfterData + 10);

                // === Kaydet (geçici) ===
                var fi = new FileInfo(tmpPath);
                pck.SaveAs(fi);
            }

            // === Geçici dosyayı hedefe taşı ===
            if (File.Exists(filePath)) File.Delete(filePath);
            // The target is deleted first because File.Move does not overwrite an existing file.
            File.Move(tmpPath, filePath);

            if (progress != null) progress.Report(100);
        }

        // Görsel hız optimizasyonu: ilk N satırı ölç, genişliği üst limitle.
        static void QuickAutoFit(ExcelWorksheet ws, int lastDataRow, int lastCol, int sampleRows = 200, int maxWidth = 60)
        {
            // Widths come from the text length of the header and up to sampleRows data rows. With
            // 1000 data rows, lastDataRow is 1001 and sampleEnd is 201, so rows 2..201 are
            // measured. Width is the longest length + 2, capped at maxWidth and floored at 8: a
            // longest text of 3 gives 8, and 70 gives 60.
            int sampleEnd = Math.Min(lastDataRow, sampleRows + 1); // başlık dahil

            for (int col = 1; col <= lastCol; col++)
            {
                int width = 0;

                // Başlık
                string h = ws.Cells[1, col].Text ?? "";
                if (h.Length > width) width = h.Length;

                // İlk N satır
                for (int row = 2; row <= sampleEnd; row++)
                {
                    string t = ws.Cells[row, col].Text;
                    if (t != null && t.Length > width) width = t.Length;
                }

                // Sınırla
                int excelWidth = Math.Min(width + 2, maxWidth);
                if (excelWidth < 8) excelWidth = 8;

                ws.Column(col).Width = excelWidth;
            }
        }

        void LogExcel(string message)
        {
            // Appends through UIThreadHelper.AppendTextSafe; any exception is swallowed so that
            // logging never interrupts an export.
            try { UIThreadHelper.AppendTextSafe(richTextBoxExcel, message + Environment.NewLine); } catch { /* UI yoksa veya gizliyse yut */ }
        }

        // "Filtrelenen Ürünleri Arşivle / Sil / Arşivden Sil" butonuna bağlı (button2_Click)
        private async void button2_Click(object sender, EventArgs e)
        {
            // Acts on the rows currently bound to the grid, so the active filters decide which
            // products are affected. Store and credentials are checked first, as in the fetch
            // handler.
            if (comboBox2.SelectedIndex <= 0 || string.IsNullOrEmpty(_selectedSellerId))
            {
                MessageBox.Show("Lütfen bir Trendyol mağazası seçin.");
                return;
            }
            if (string.IsNullOrEmpty(_selectedApiKey) || string.IsNullOrEmpty(_selectedApiSecret))
            {
                MessageBox.Show("Seçili Trendyol mağazasının kimlik bilgileri eksik.");
                return;
            }

            var approvedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var toDeletePending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var toDeleteArchived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < dataGridView1.Rows.Count; i++)
            {
                if (dataGridView1.Rows[i].IsNewRow) continue;

                // DataBoundItem is the TrendyolProductRow from _viewRows. Rows without a bound
                // model or with a blank barcode are skipped.
                var row = dataGridView1.Rows[i].DataBoundItem as TrendyolProductRow;
                if (row == null) continue;

                var barcode = (row.Barcode ?? string.Empty).Trim();
                if (barcode.Length == 0) continue;

                // Approved and not archived goes to archiving, not approved goes to the pending
                // delete set, and archived goes to the archived delete set. The sets ignore case,
                // so "abc" and "ABC" count once.
                if (row.Approved && !row.Archived) approvedBarcodes.Add(barcode);
                if (!row.Approved) toDeletePending.Add(barcode);
                if (row.Archived) toDeleteArchived.Add(barcode);
            }

            if (approvedBarcodes.Count == 0 && toDeletePending.Count == 0 && toDeleteArchived.Count == 0)
            {
                MessageBox.Show("Gridde işlenecek uygun barkod bulunamadı.");
                return;
            }

            SetControlsEnabled(false);
            Cursor oldCursor = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
            labelStatus.Text = "İşlem başladı...";
            labelStatus.ForeColor = Color.DarkOrange;

            try
            {
                // The phases run one after another. An exception in one phase jumps to the catch,
                // so the later phases are not attempted.
                if (approvedBarcodes.Count > 0)
                {
                    labelStatus.Text = $"Satıştakiler arşive alınıyor... (adet: {approvedBarcodes.Count})";
                    await ProcessArchiveBatchesAsync(approvedBarcodes, _selectedSellerId, _selectedApiKey, _selectedApiSecret);
                }

                if (toDeletePending.Count > 0)
                {
                    labelStatus.Text = $"Onay bekleyenler siliniyor... (adet: {toDeletePending.Count})";
                    await ProcessDeleteBatchesAsync(toDeletePending, _selectedSellerId, _selectedApiKey, _selectedApiSecret);
                }

                if (toDeleteArchived.Count > 0)
                {
                    labelStatus.Text = $"Arşivdekiler siliniyor... (adet: {toDeleteArchived.Count})";
                    await ProcessDeleteBatchesAsync(toDeleteArchived, _selectedSellerId, _selectedApiKey, _selectedApiSecret);
                }

                labelStatus.Text = "✅ Tüm işlemler tamamlandı.";
                labelStatus.ForeColor = Color.Green;
                MessageBox.Show("İşlem tamamlandı.");
            }
            catch (Exception ex)
            {
                labelStatus.Text = "❌ Hata oluştu.";
                labelStatus.ForeColor = Color.Red;
                MessageBox.Show("Hata: " + ex.Message);
            }
            finally
            {
                Cursor.Current = oldCursor;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Joins key and secret as key:secret, encodes it as ASCII, then Base64. For example, key
        /// "k" and secret "s" give "k:s" and then "azpz".
        /// </summary>
        static string BuildBasicAuthAscii(string apiKey, string apiSecret)
        {
            var raw = $"{apiKey}:{apiSecret}";
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(raw));
        }

        /// <summary>
        /// Sends PUT archive-state requests with archived = true for up to 100 barcodes each; 250
        /// barcodes become batches of 100, 100 and 50. A failed batch is resent once after 2 s, and
        /// a second failure throws with status and body, after earlier batches were already
        /// applied. Batches are sent 1 s apart.
        /// </summary>
        private async Task ProcessArchiveBatchesAsync(
            IEnumerable<string> barcodes, string sellerId, string apiKey, string apiSecret)
        {
            var list = new List<string>(barcodes);
            string credB64 = BuildBasicAuthAscii(apiKey, apiSecret);

            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credB64);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NormeRex/1.0");

                for (int i = 0; i < list.Count;)
                {
                    // Math.Min keeps the last chunk inside the list: at i = 200 of 250 the range
                    // holds 50 items.
                    var chunk = list.GetRange(i, Math.Min(100, list.Count - i));

                    var items = new List<object>(chunk.Count);
                    for (int k = 0; k < chunk.Count; k++) items.Add(new { barcode = chunk[k], archived = true });
                    var payload = new { items = items };

                    var json = JsonConvert.SerializeObject(payload);
                    var url = $"https://apigw.trendyol.com/integration/product/sellers/{sellerId}/products/archive-state";
                    using (var req = new HttpRequestMessage(HttpMethod.Put, url))
                    {
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        var resp = await http.SendAsync(req);
                        var body = await resp.Content.ReadAsStringAsync();
                        if (!resp.IsSuccessStatusCode)
                        {
                            await Task.Delay(2000);
                            // Gönderilmiş istek tekrar kullanılamaz -> yeni istek
                            using (var retryReq = new HttpRequestMessage(HttpMethod.Put, url))
                            {
                                retryReq.Content = new StringContent(json, Encoding.UTF8, "application/json");
                                resp = await http.SendAsync(retryReq);
                                body = await resp.Content.ReadAsStringAsync();
                            }
                            if (!resp.IsSuccessStatusCode)
                                throw new Exception($"Arşivleme hatası: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");
                        }
                    }

                    await Task.Delay(1000);
                    i += 100;
                }
            }
        }

        /// <summary>
        /// Uses the same batching, pacing and single retry as the archive method, but sends DELETE
        /// to the products endpoint with only the barcode in each item.
        /// </summary>
        private async Task ProcessDeleteBatchesAsync(
            IEnumerable<string> barcodes, string sellerId, string apiKey, string apiSecret)
        {
            var list = new List<string>(barcodes);
            string credB64 = BuildBasicAuthAscii(apiKey, apiSecret);

            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credB64);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NormeRex/1.0");

                for (int i = 0; i < list.Count;)
                {
                    var chunk = list.GetRange(i, Math.Min(100, list.Count - i));

                    var items = new List<object>(chunk.Count);
                    for (int k = 0; k < chunk.Count; k++) items.Add(new { barcode = chunk[k] });
                    var payload = new { items = items };

                    var json = JsonConvert.SerializeObject(payload);
                    var url = $"https://apigw.trendyol.com/integration/product/sellers/{sellerId}/products";
                    using (var req = new HttpRequestMessage(HttpMethod.Delete, url))
                    {
                        // The request is built explicitly because HttpClient.DeleteAsync has no
                        // content parameter, while this DELETE carries a JSON body.
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        var resp = await http.SendAsync(req);
                        var body = await resp.Content.ReadAsStringAsync();
                        if (!resp.IsSuccessStatusCode)
                        {
                            await Task.Delay(2000);
                            // Gönderilmiş istek tekrar kullanılamaz -> yeni istek
                            using (var retryReq = new HttpRequestMessage(HttpMethod.Delete, url))
                            {
                                retryReq.Content = new StringContent(json, Encoding.UTF8, "application/json");
                                resp = await http.SendAsync(retryReq);
                                body = await resp.Content.ReadAsStringAsync();
                            }
                            if (!resp.IsSuccessStatusCode)
                                throw new Exception($"Silme hatası: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");
                        }
                    }

                    await Task.Delay(1000);
                    i += 100;
                }
            }
        }

        // Değer check'leri: filtreyi güncelle, yeniden bağlamayı sıraya al
        private void clbDegerler_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the item's state changes, so the new state is read from
            // e.NewValue. The rebind is posted with BeginInvoke and runs after this handler
            // returns.
            if (_suppressEvents) return;

            // The value belongs to the field currently selected in clbAlan; with no field selected
            // the check is ignored.
            if (clbAlan.SelectedItem == null) return;
            string alan = clbAlan.SelectedItem.ToString();

            FieldFilter ff;
            if (!_activeFilters.TryGetValue(alan, out ff))
            {
                // Checking a value enables the field's filter even when the field itself is
                // unchecked in clbAlan.
                ff = new FieldFilter { Enabled = true };
                _activeFilters[alan] = ff;
            }
            ff.Enabled = true;

            // Values are stored as text, the same FormatValue strings the list was filled with, so
            // Matches can compare them directly.
            string val = Convert.ToString(clbDegerler.Items[e.Index]) ?? string.Empty;

            if (e.NewValue == CheckState.Checked) ff.SelectedValues.Add(val);
            else ff.SelectedValues.Remove(val);

            // The token captured now is compared when the posted action runs. If the clear button
            // incremented _bindVersion in between, the rebind is skipped.
            int token = _bindVersion;
            BeginInvoke(new Action(() =>
            {
                if (token != _bindVersion) return;
                ApplyFiltersAndRebind();
            }));
        }

        /// <summary>
        /// Rebuilds the visible list from _masterRows. A row stays when it passes every active
        /// field filter and, if the search box is non-empty, some filterable property's text
        /// contains the search text case-insensitively. The result is a new list, so filtering
        /// never changes _masterRows.
        /// </summary>
        private void ApplyFiltersAndRebind()
        {
            int token = _bindVersion; // dalga dalga yarışın önlemi
            var sonucListesi = new List<TrendyolProductRow>();

            // The search text is trimmed and lower-cased once here; RowContainsText lowers each
            // cell text with the same invariant rules.
            var aramaMetni = (txtAlanAra.Text ?? "").Trim().ToLowerInvariant();
            var kaynak = _masterRows ?? new List<TrendyolProductRow>();

            for (int i = 0; i < kaynak.Count; i++)
            {
                var row = kaynak[i];
                if (!Matches(row, null)) continue;

                if (!string.IsNullOrEmpty(aramaMetni) && !RowContainsText(row, aramaMetni)) continue;

                sonucListesi.Add(row);
            }

            // If _bindVersion changed since entry, the result is dropped instead of bound.
            if (token != _bindVersion) return;

            // PERFORMANS: DataTable yerine liste + BindingList
            ShowRowsOnGrid(sonucListesi);

        }

        // ============ ÇOK ALANLI HIZLI BIND ============
        private void FastBindToGrid(IList<TrendyolProductRow> rows)
        {
            // Forwards to ShowRowsOnGrid; the fetch handler binds through this name.
            ShowRowsOnGrid(rows);
        }



        /// <summary>
        /// A row passes when, for every enabled filter with at least one selected value, its
        /// formatted field text is among the selected values. Fields combine with AND and values
        /// within one field with OR. For example, Brand={A,B} and OnSale={True} keep rows with
        /// brand A or B that are on sale. ignoreField skips one field, which
        /// RefreshValueListForField uses for cascading value lists.
        /// </summary>
        private bool Matches(TrendyolProductRow row, string ignoreField)
        {
            foreach (var kv in _activeFilters)
            {
                var field = kv.Key;
                var ff = kv.Value;

                if (!ff.Enabled) continue;
                if (!string.IsNullOrEmpty(ignoreField) && string.Equals(field, ignoreField, StringComparison.OrdinalIgnoreCase)) continue;

                if (ff.SelectedValues == null || ff.SelectedValues.Count == 0) continue;

                // Property'den satır değerini oku
                var cell = GetFieldStringValue(row, field);
                if (!ff.SelectedValues.Contains(cell)) return false;
            }
            return true;
        }

        private bool RowContainsText(TrendyolProductRow row, string query)
        {
            // Scans every selector, so the search covers all filterable properties, including long
            // texts such as Description and AttributesFlat, and stops at the first hit.
            foreach (var get in _selectors.Values)
            {
                var text = FormatValue(get(row));
                if (!string.IsNullOrEmpty(text) && text.ToLowerInvariant().Contains(query))
                    return true;
            }
            return false;
        }

        private string GetFieldStringValue(TrendyolProductRow row, string fieldName)
        {
            Func<TrendyolProductRow, object> getter;
            // FormatValue keeps comparisons on the same text that clbDegerler lists; an unknown
            // field name yields an empty string.
            if (_selectors.TryGetValue(fieldName, out getter))
            {
                var val = getter(row);
                return FormatValue(val);
            }
            return string.Empty;
        }

        // =========================
        //  Olaylar
        // =========================

        private void txtAlanAra_TextChanged(object sender, EventArgs e)
        {
            // Each text change rebinds at once, including the programmatic clears in the fetch and
            // clear handlers.
            ApplyFiltersAndRebind();
        }

        private void clbAlan_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting a field, as opposed to checking it, fills clbDegerler with that field's
            // values; with no selection the value list is emptied.
            if (_suppressEvents) return;

            if (clbAlan.SelectedItem == null)
            {
                clbDegerler.Items.Clear();
                return;
            }
            string alan = clbAlan.SelectedItem.ToString();
            RefreshValueListForField(alan);
        }

        /// <summary>
        /// Lists the distinct non-blank values of fieldName among rows that pass the other fields'
        /// filters. Values already selected for this field are added even if no such row has them,
        /// so a selection is never hidden. The list is sorted case-insensitively by the current
        /// culture, and selected values are pre-checked.
        /// </summary>
        private void RefreshValueListForField(string fieldName)
        {
            // Setting _suppressEvents and detaching the handler both keep Items.Add(v, true) from
            // raising clbDegerler_ItemCheck and re-adding values to the filter while the list is
            // rebuilt.
            _suppressEvents = true;
            clbDegerler.ItemCheck -= clbDegerler_ItemCheck; // re-entrancy guard
            clbDegerler.BeginUpdate();
            try
            {
                clbDegerler.Items.Clear();

                // Diğer filtreler uygulanmış "cascade" liste üzerinden gez
                var preFiltered = new List<TrendyolProductRow>();
                // _masterRows is never null: it starts as an empty list and is only ever replaced
                // by other lists.
                for (int i = 0; i < _masterRows.Count; i++)
                    if (Matches(_masterRows[i], ignoreField: fieldName))
                        preFiltered.Add(_masterRows[i]);

                Func<TrendyolProductRow, object> getter;
                // Returning here still runs the finally block, so the handler and the flag are
                // restored even for an unknown field.
                if (!_selectors.TryGetValue(fieldName, out getter)) return;

                var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < preFiltered.Count; i++)
                {
                    string s = FormatValue(getter(preFiltered[i]));
                    if (!string.IsNullOrWhiteSpace(s)) unique.Add(s);
                }

                HashSet<string> selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                FieldFilter ff;
                if (_activeFilters.TryGetValue(fieldName, out ff) && ff.SelectedValues != null && ff.SelectedValues.Count > 0)
                {
                    // selected refers to the filter's own set, not a copy; below it is only read.
                    selected = ff.SelectedValues;
                    foreach (var v in ff.SelectedValues) unique.Add(v);
                }

                var sorted = new List<string>(unique);
                // For example, the values "b", "A", "c" come out as A, b, c.
                sorted.Sort(StringComparer.CurrentCultureIgnoreCase);

                for (int i = 0; i < sorted.Count; i++)
                {
                    string v = sorted[i];
                    bool check = selected.Contains(v);
                    clbDegerler.Items.Add(v, check);
                }
            }
            finally
            {
                clbDegerler.EndUpdate();
                clbDegerler.ItemCheck += clbDegerler_ItemCheck;  // restore
                _suppressEvents = false;
            }
        }


        /// <summary>
        /// Checking a field enables its filter, and unchecking disables it and drops its selected
        /// values. The grid is rebuilt at once, but a field narrows rows only once it also has
        /// selected values, so checking alone changes nothing visible.
        /// </summary>
        private void clbAlan_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_suppressEvents) return;

            string field = Convert.ToString(clbAlan.Items[e.Index]);
            if (string.IsNullOrEmpty(field)) return;

            FieldFilter ff;
            if (!_activeFilters.TryGetValue(field, out ff))
            {
                ff = new FieldFilter();
                _activeFilters[field] = ff;
            }

            bool enabled = (e.NewValue == CheckState.Checked);
            ff.Enabled = enabled;

            if (!enabled)
            {
                ff.SelectedValues.Clear();

                // Eğer bu alan şu an seçili olan alansa, değerler panelini boşalt
                var current = clbAlan.SelectedItem as string;
                // The value panel is emptied only when it currently shows the field that was just
                // unchecked.
                if (string.Equals(field, current, StringComparison.OrdinalIgnoreCase))
                    clbDegerler.Items.Clear();
            }

            ApplyFiltersAndRebind();
        }

        protected override void Dispose(bool disposing)
        {
            // The designer components container is disposed only on explicit disposal, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout. The grid sits on the left at full height. The right column
        /// holds the marketplace and store combos, the fetch button, the field list, search box and
        /// value list, then the clear, export and batch-action buttons. richTextBoxExcel and
        /// labelStatus are created hidden.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UrunListesiPazaryeri));
            this.comboBox1 = new ComboBox();
            this.comboBox2 = new ComboBox();
            this.button1 = new Button();
            this.dataGridView1 = new DataGridView();
            this.txtAlanAra = new TextBox();
            this.clbDegerler = new CheckedListBox();
            this.btnFiltreTemizle = new Button();
            this.excelAktar = new Button();
            this.progressBarExcel = new ProgressBar();
            this.richTextBoxExcel = new RichTextBox();
            this.labelStatus = new Label();
            this.button2 = new Button();
            this.clbAlan = new CheckedListBox();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBox1
            // 
            this.comboBox1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Trendyol"});
            this.comboBox1.Location = new Point(708, 9);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(288, 24);
            this.comboBox1.TabIndex = 22;
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // comboBox2
            // 
            this.comboBox2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox2.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Location = new Point(708, 42);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new Size(288, 24);
            this.comboBox2.TabIndex = 21;
            this.comboBox2.SelectedIndexChanged += new EventHandler(this.comboBox2_SelectedIndexChanged);
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.button1.Location = new Point(708, 72);
            this.button1.Name = "button1";
            this.button1.Size = new Size(288, 21);
            this.button1.TabIndex = 23;
            this.button1.Text = "Ürünleri Çek";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = SystemColors.Control;
            dataGridViewCellStyle1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = SystemColors.Window;
            dataGridViewCellStyle2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.Location = new Point(12, 9);
            this.dataGridView1.Name = "dataGridView1";
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = SystemColors.Control;
            dataGridViewCellStyle3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dataGridView1.Size = new Size(692, 699);
            this.dataGridView1.TabIndex = 24;
            // 
            // txtAlanAra
            // 
            this.txtAlanAra.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.txtAlanAra.Location = new Point(708, 274);
            this.txtAlanAra.Name = "txtAlanAra";
            this.txtAlanAra.Size = new Size(288, 20);
            this.txtAlanAra.TabIndex = 26;
            this.txtAlanAra.TextChanged += new EventHandler(this.txtAlanAra_TextChanged);
            // 
            // clbDegerler
            // 
            this.clbDegerler.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.clbDegerler.FormattingEnabled = true;
            this.clbDegerler.Location = new Point(710, 307);
            this.clbDegerler.Name = "clbDegerler";
            this.clbDegerler.Size = new Size(288, 289);
            this.clbDegerler.TabIndex = 27;
            this.clbDegerler.ItemCheck += new ItemCheckEventHandler(this.clbDegerler_ItemCheck);
            // 
            // btnFiltreTemizle
            // 
            this.btnFiltreTemizle.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnFiltreTemizle.Location = new Point(708, 601);
            this.btnFiltreTemizle.Name = "btnFiltreTemizle";
            this.btnFiltreTemizle.Size = new Size(290, 23);
            this.btnFiltreTemizle.TabIndex = 29;
            this.btnFiltreTemizle.Text = "Temizle";
            this.btnFiltreTemizle.UseVisualStyleBackColor = true;
            this.btnFiltreTemizle.Click += new EventHandler(this.btnFiltreTemizle_Click);
            // 
            // excelAktar
            // 
            this.excelAktar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.excelAktar.Location = new Point(710, 630);
            this.excelAktar.Name = "excelAktar";
            this.excelAktar.Size = new Size(288, 23);
            this.excelAktar.TabIndex = 30;
            this.excelAktar.Text = "Excel 'e Aktar";
            this.excelAktar.UseVisualStyleBackColor = true;
            this.excelAktar.Click += new EventHandler(this.excelAktar_Click);
            // 
            // progressBarExcel
            // 
            this.progressBarExcel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.progressBarExcel.Location = new Point(710, 659);
            this.progressBarExcel.Name = "progressBarExcel";
            this.progressBarExcel.Size = new Size(288, 23);
            this.progressBarExcel.TabIndex = 31;
            // 
            // richTextBoxExcel
            // 
            this.richTextBoxExcel.Location = new Point(717, 14);
            this.richTextBoxExcel.Name = "richTextBoxExcel";
            this.richTextBoxExcel.Size = new Size(10, 10);
            this.richTextBoxExcel.TabIndex = 32;
            this.richTextBoxExcel.Text = "";
            this.richTextBoxExcel.Visible = false;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new Point(733, 14);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(39, 13);
            this.labelStatus.TabIndex = 33;
            this.labelStatus.Text = "Label1";
            this.labelStatus.Visible = false;
            // 
            // button2
            // 
            this.button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button2.ForeColor = Color.Red;
            this.button2.Location = new Point(710, 688);
            this.button2.Name = "button2";
            this.button2.Size = new Size(288, 23);
            this.button2.TabIndex = 34;
            this.button2.Text = "Filtrelenen Ürünleri Arşivle / Sil / Arşivden Sil";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // clbAlan
            // 
            this.clbAlan.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.clbAlan.Location = new Point(708, 99);
            this.clbAlan.Name = "clbAlan";
            this.clbAlan.Size = new Size(288, 169);
            this.clbAlan.TabIndex = 0;
            this.clbAlan.ItemCheck += new ItemCheckEventHandler(this.clbAlan_ItemCheck);
            this.clbAlan.SelectedIndexChanged += new EventHandler(this.clbAlan_SelectedIndexChanged);
            // 
            // UrunListesiPazaryeri
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1008, 729);
            this.Controls.Add(this.clbAlan);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.richTextBoxExcel);
            this.Controls.Add(this.progressBarExcel);
            this.Controls.Add(this.excelAktar);
            this.Controls.Add(this.btnFiltreTemizle);
            this.Controls.Add(this.clbDegerler);
            this.Controls.Add(this.txtAlanAra);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.comboBox2);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UrunListesiPazaryeri";
            this.Text = "Pazaryeri Ürün Listesi";
            this.WindowState = FormWindowState.Maximized;
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


    }
}
