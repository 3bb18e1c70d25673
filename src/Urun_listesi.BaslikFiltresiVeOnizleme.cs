/*
 * Builds the product grid's per-column header filter popup, the hover image preview, the
 * checkbox-based multi-row selection and the right-click menu for the Urun_listesi form. Header
 * filters are stored in _columnFilters keyed by column name, and BuildMultiFilterWhereSqlExcluding
 * turns them into parameterized SQLite AND clauses. Those clauses also limit the distinct values
 * offered for kdv_orani to rows that pass the other filters. Selections are kept as
 * "kaynak_adi|urun_kodu" keys in _seciliUrunKodlari, so they outlive paging, and the grid
 * checkboxes are re-derived from that set. Hovering an image column loads the file or URL into a
 * shared preview form, cancelling any earlier load and caching decoded images by their path text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_listesi : Form
    {
        /// <summary>
        /// Rebuilds the single shared _filterDropDown for the clicked header column and shows it
        /// under that header. kdv_orani gets a combo of distinct values; every other column shares
        /// one debounced text box. The combo branch awaits the database query before Show, so its
        /// popup appears only after the values are loaded.
        /// </summary>
        private async Task ShowHeaderFilterBoxAsync(DataGridViewColumn col, string columnName)
        {
            // Stored first because the combo handler, the clear items and the debounce timer all
            // read _filterTargetColumn rather than taking a column argument.
            _filterTargetColumn = columnName;

            if (_filterDropDown == null)
                _filterDropDown = new ToolStripDropDown();

            // Items from the previous column's popup are removed so each opening shows only the
            // current column's controls.
            _filterDropDown.Items.Clear();

            string header = !string.IsNullOrWhiteSpace(col.HeaderText) ? col.HeaderText : columnName;
            _filterDropDown.Items.Add(new ToolStripLabel(header));
            _filterDropDown.Items.Add(new ToolStripSeparator());

            // Matched case-insensitively, like every column-name check in this file, so a header
            // named "KDV_ORANI" takes the same branch.
            if (columnName.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase))
            {
                _filterDropDown.Items.Add(new ToolStripLabel("KDV seçiniz (tekil değerler)"));

                // A fresh combo is made on each opening, so the handler unsubscribe just below
                // only matters if this instance were reused.
                _filterCombo = new ToolStripComboBox();
                _filterCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                _filterCombo.AutoSize = false;
                _filterCombo.Width = 220;

                // ✅ önce temizle (aynı instance'a ikinci kez eklemek istemiyoruz ama güvenli olsun)
                _filterCombo.SelectedIndexChanged -= FilterCombo_SelectedIndexChanged;
                _filterCombo.SelectedIndexChanged += FilterCombo_SelectedIndexChanged;

                _filterDropDown.Items.Add(_filterCombo);

                _filterDropDown.Items.Add(new ToolStripSeparator());
                _filterDropDown.Items.Add(CreateClearCurrentFilterMenuItem());
                _filterDropDown.Items.Add(CreateClearAllFiltersMenuItem());

                // Filled after the handler is attached; the _filterUiBuilding guard keeps the
                // selections made during filling from applying a filter.
                await FillDistinctValuesIntoComboAsync(_filterTargetColumn);
            }
            else
            {
                // Creates the text box and its timer only on first use; later openings reuse the
                // same box for whichever column was clicked.
                EnsureTextFilterUiCreated();

                // ✅ Sayısal kolon için bilgilendirme
                string hint;
                // These three columns accept the operator syntax parsed by TryParseNumericFilter,
                // so the hint lists it; other columns match by substring.
                if (columnName.Equals("fiyat", StringComparison.OrdinalIgnoreCase) ||
                    columnName.Equals("stok", StringComparison.OrdinalIgnoreCase) ||
                    columnName.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase))
                {
                    hint = "Kullanılabilir: >  <  >=  <=  =   | Örnek: >100, <=50, =10, 20 (20 => =20)";
                }
                else
                {
                    hint = "Filtre: yazdıkça çalışır (3+ karakter)";
                }

                _filterDropDown.Items.Add(new ToolStripLabel(hint));
                _filterDropDown.Items.Add(_filterBox);

                _filterDropDown.Items.Add(new ToolStripSeparator());
                _filterDropDown.Items.Add(CreateClearCurrentFilterMenuItem());
                _filterDropDown.Items.Add(CreateClearAllFiltersMenuItem());

                // Restores the text previously applied to this column, or an empty box when the
                // column has no filter yet.
                if (!_columnFilters.TryGetValue(columnName, out string existing))
                    existing = "";

                _filterBox.Text = existing ?? "";
                // Selecting the restored text lets the first keystroke replace it instead of
                // appending to it.
                _filterBox.SelectAll();
            }

            // Row index -1 addresses the header cell; its bottom-left corner converted to screen
            // coordinates anchors the popup just under the header.
            var cellRect = dataGridView1.GetCellDisplayRectangle(col.Index, -1, true);
            var screenPoint = dataGridView1.PointToScreen(new Point(cellRect.Left, cellRect.Bottom));

            _filterDropDown.Show(screenPoint);

            if (columnName.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase))
                _filterCombo.Focus();
            else
                _filterBox.Focus();
        }
        /// <summary>
        /// Applies the chosen kdv_orani value. "(Hepsi)" is sent as an empty filter text, the same
        /// value the clear item uses.
        /// </summary>
        private async void FilterCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting SelectedIndex or SelectedItem while FillDistinctValuesIntoComboAsync runs
            // raises this event; the flag stops those programmatic changes from re-filtering.
            if (_filterUiBuilding) return;

            var selected = _filterCombo.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selected)) return;

            if (selected == "(Hepsi)")
                await ApplyHeaderFilterAsync(_filterTargetColumn, "");
            else
                await ApplyHeaderFilterAsync(_filterTargetColumn, selected);
        }
        private ToolStripMenuItem CreateClearCurrentFilterMenuItem()
        {
            var it = new ToolStripMenuItem("Filtreyi Temizle");
            // The lambda reads _filterTargetColumn when clicked, so it clears whichever column the
            // popup was last opened for.
            it.Click += async (s, e) =>
            {
                if (_filterTargetColumn.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase))
                    await ApplyHeaderFilterAsync(_filterTargetColumn, "");
                else
                {
                    // Clearing the box also fires TextChanged, which restarts the debounce timer
                    // for the same column.
                    if (_filterBox != null) _filterBox.Text = "";
                    await ApplyHeaderFilterAsync(_filterTargetColumn, "");
                }

                _filterDropDown.Close();
            };
            return it;
        }

        private ToolStripMenuItem CreateClearAllFiltersMenuItem()
        {
            var it = new ToolStripMenuItem("Tüm Filtreleri Temizle");
            it.Click += async (s, e) =>
            {
                // Empties every column's filter in one step, then returns to page 1 so the
                // refreshed result is not shown from a page number beyond its new length.
                _columnFilters.Clear();
                if (_filterBox != null) _filterBox.Text = "";
                _currentPage = 1;
                await RefreshPagingAsync();
                _filterDropDown.Close();
            };
            return it;
        }

        /// <summary>
        /// Creates the shared text box, its 300 ms debounce timer and its key handling once; later
        /// calls return at the null check.
        /// </summary>
        private void EnsureTextFilterUiCreated()
        {
            if (_filterBox != null) return;

            _filterBox = new ToolStripTextBox();
            _filterBox.AutoSize = false;
            _filterBox.Width = 220;

            _headerFilterTimer = new System.Windows.Forms.Timer();
            _headerFilterTimer.Interval = 300;
            // The tick stops the timer first so one pause in typing applies the filter once. It
            // reads the target column and text at fire time, not at the moment of the keystroke.
            _headerFilterTimer.Tick += async (s, e) =>
            {
                _headerFilterTimer.Stop();
                await ApplyHeaderFilterAsync(_filterTargetColumn, _filterBox.Text);
            };

            // Each keystroke restarts the countdown, so typing "abc" quickly applies only "abc",
            // 300 ms after the last key.
            _filterBox.TextChanged += (s, e) =>
            {
                _headerFilterTimer.Stop();
                _headerFilterTimer.Start();
            };

            // Escape stops a pending tick so half-typed text is not applied after the popup
            // closes; suppressing the key keeps it from reaching other handlers.
            _filterBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    _headerFilterTimer.Stop();
                    _filterDropDown.Close();
                }
            };
        }
        /// <summary>
        /// Fills the kdv_orani combo with "(Hepsi)" plus distinct values, then restores the stored
        /// selection if that exact string is still listed.
        /// </summary>
        private async Task FillDistinctValuesIntoComboAsync(string columnName)
        {
            // Held true across the await. The finally block resets it even when the query throws,
            // or the combo would ignore all later user choices.
            _filterUiBuilding = true;
            try
            {
                _filterCombo.Items.Clear();
                _filterCombo.Items.Add("(Hepsi)");

                var distinct = await GetDistinctColumnValuesAsync(columnName);

                foreach (var v in distinct)
                    _filterCombo.Items.Add(v);

                // Items.Contains compares strings exactly, so a stored "18" is restored only if
                // the query returns "18" and not, for example, "18.0".
                if (_columnFilters.TryGetValue(columnName, out var existing) &&
                    !string.IsNullOrWhiteSpace(existing) &&
                    _filterCombo.Items.Contains(existing))
                {
                    _filterCombo.SelectedItem = existing;
                }
                else
                {
                    // Falls back to "(Hepsi)" when there is no stored filter or its value no
                    // longer occurs under the other active filters.
                    _filterCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                _filterUiBuilding = false;
            }
        }
        /// <summary>
        /// Queries the distinct non-blank trimmed values of one column through DbYardim.ArkaPlanda,
        /// honouring every active filter except the column's own.
        /// </summary>
        private async Task<List<string>> GetDistinctColumnValuesAsync(string columnName)
        {
            return await DbYardim.ArkaPlanda(() =>
            {
                var values = new List<string>();

                // The column name is interpolated into SQL as a bracketed identifier, so only
                // names passing IsAllowedOrderColumn are queried; any other name yields an empty
                // list.
                if (!IsAllowedOrderColumn(columnName))
                    return values;

                using (var con = new SQLiteConnection(connectionString))
                using (var cmd = con.CreateCommand())
                {
                    // Excluding the column's own filter keeps all of its values selectable; with
                    // kdv_orani set to 18, the combo still lists 8 and 20.
                    var whereExtra = BuildMultiFilterWhereSqlExcluding(cmd, columnName);

                    // Ordering by the REAL cast sorts numerically, so "8" comes before "18"; text
                    // that is not a number casts to 0 in SQLite and sorts first.
                    cmd.CommandText = $@"
        SELECT DISTINCT TRIM(CAST([{columnName}] AS TEXT)) AS val
        FROM urun_tablosu
        WHERE 1=1
        {whereExtra}
        AND IFNULL(TRIM(CAST([{columnName}] AS TEXT)), '') <> ''
        ORDER BY CAST(TRIM(CAST([{columnName}] AS TEXT)) AS REAL) ASC;";

                    con.Open();
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The trim and blank checks are also done in SQL; this loop
                            // additionally skips any value already added.
                            var v = r["val"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(v) && !values.Contains(v))
                                values.Add(v);
                        }
                    }
                }

                return values;
            });
        }
        /// <summary>
        /// Returns zero or more " AND ..." fragments meant to follow "WHERE 1=1", adding their
        /// parameters to cmd. An empty _columnFilters gives "".
        /// </summary>
        private string BuildMultiFilterWhereSqlExcluding(SQLiteCommand cmd, string excludeColumn)
        {
            if (_columnFilters.Count == 0) return "";

            int i = 0;
            var clause = new StringBuilder();

            foreach (var kv in _columnFilters)
            {
                var col = kv.Key;
                var text = kv.Value;

                if (col.Equals(excludeColumn, StringComparison.OrdinalIgnoreCase))
                    continue;

                // xml_durum is turned into SQL by XmlFiltreSql and adds no parameter, so it is
                // handled before the allowed-column check and the parameter counter.
                if (col.Equals("xml_durum", StringComparison.OrdinalIgnoreCase))
                {
                    clause.Append(XmlFiltreSql(text));
                    continue;
                }

                // Filter keys that fail the allowed-column check are skipped, since their name
                // would be pasted into the SQL.
                if (!IsAllowedOrderColumn(col))
                    continue;

                // The counter advances for every column reaching this point, so names such as @x0
                // and @x1 never collide within one command; a skipped varyant_sayisi filter just
                // leaves a gap.
                string par = "@x" + i;
                i++;

                // ✅ varyant_sayisi sayısal filtre
                if (col.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase))
                {
                    // op is one of the five operators TryParseNumericFilter produces, so only
                    // those can be interpolated. The correlated subquery counts variants sharing
                    // both urun_kodu and kaynak_adi with the product row.
                    if (TryParseNumericFilter(text, out var op, out var num))
                    {
                        clause.Append(
                            $" AND (SELECT COUNT(*) FROM urun_varyantlari v WHERE v.urun_kodu = urun_tablosu.urun_kodu AND v.kaynak_adi = urun_tablosu.kaynak_adi) {op} CAST({par} AS INTEGER)");
                        cmd.Parameters.AddWithValue(par, num);
                    }
                    // A varyant_sayisi text that does not parse as a number adds no condition at
                    // all, unlike fiyat and stok below.
                    continue;
                }

                // Price and stock take the same operator syntax as the hint shows; the number stays
                // a parameter.
                if ((col.Equals("fiyat", StringComparison.OrdinalIgnoreCase) ||
                     col.Equals("stok", StringComparison.OrdinalIgnoreCase)) &&
                    TryParseNumericFilter(text, out var numOp, out var numVal))
                {
                    // Example: ">=100" on fiyat gives " AND CAST([fiyat] AS REAL) >= CAST(@x0 AS
                    // REAL)" with @x0 = "100". Text such as "abc" fails to parse and falls through
                    // to the LIKE match below.
                    clause.Append($" AND CAST([{col}] AS REAL) {numOp} CAST({par} AS REAL)");
                    cmd.Parameters.AddWithValue(par, numVal);
                    continue;
                }

                // kdv_orani and urun_id never take the operator path, so they always get the
                // text-cast LIKE.
                bool isNumericCol =
                    col.Equals("fiyat", StringComparison.OrdinalIgnoreCase) ||
                    col.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase) ||
                    col.Equals("stok", StringComparison.OrdinalIgnoreCase) ||
                    col.Equals("urun_id", StringComparison.OrdinalIgnoreCase);

                // Otherwise these columns are matched as text substrings, so "10" also matches 100 and 210.
                if (isNumericCol)
                    clause.Append($" AND CAST([{col}] AS TEXT) LIKE {par}");
                else
                    clause.Append($" AND [{col}] LIKE {par}");

                // The typed text is wrapped as "%text%" for a contains match and passed only as a
                // parameter value.
                cmd.Parameters.AddWithValue(par, "%" + text + "%");
            }

            return clause.ToString();
        }

        /// <summary>
        /// Returns 1 for the four numeric or single-choice columns, whose values are often one or
        /// two characters, and 3 for every other column, including a null or blank name.
        /// </summary>
        private int GetMinFilterLength(string column)
        {
            if (string.IsNullOrWhiteSpace(column)) return 3;

            // Sayısal/tekil seçim kolonları zaten 3+ olmuyor, min 1 yazalım
            if (column.Equals("kdv_orani", StringComparison.OrdinalIgnoreCase)) return 1;
            if (column.Equals("fiyat", StringComparison.OrdinalIgnoreCase)) return 1;
            if (column.Equals("stok", StringComparison.OrdinalIgnoreCase)) return 1;
            if (column.Equals("varyant_sayisi", StringComparison.OrdinalIgnoreCase)) return 1;

            return 3;
        }
        /// <summary>
        /// Splits an optional leading comparison operator from a number. The number is returned as
        /// normalized text, not as the parsed decimal, and the SQL casts it.
        /// </summary>
        private static bool TryParseNumericFilter(string input, out string op, out string numberText)
        {
            op = null;
            numberText = null;

            if (string.IsNullOrWhiteSpace(input)) return false;

            // Two-character operators are tested before ">" and "<"; otherwise ">=5" would be read
            // as ">" followed by "=5", which does not parse. Example: "<= 50" gives op "<=" and
            // "50"; plain "20" gives op "=" and "20".
            var s = input.Trim();

            // 1) Operatör var mı?
            if (s.StartsWith(">=")) { op = ">="; s = s.Substring(2).Trim(); }
            else if (s.StartsWith("<=")) { op = "<="; s = s.Substring(2).Trim(); }
            else if (s.StartsWith(">")) { op = ">"; s = s.Substring(1).Trim(); }
            else if (s.StartsWith("<")) { op = "<"; s = s.Substring(1).Trim(); }
            else if (s.StartsWith("=")) { op = "="; s = s.Substring(1).Trim(); }
            else
            {
                // ✅ Operatör yok => eşittir
                op = "=";
            }

            // An operator with nothing after it, such as ">", is rejected.
            if (string.IsNullOrWhiteSpace(s)) return false;

            // 2) Sayıyı doğrula (TR/EN ondalık destek)
            s = s.Replace(',', '.');

            decimal dummy;
            // Commas were turned into dots, so "12,5" parses as 12.5. Under the invariant culture
            // "1,000" becomes "1.000" and therefore means 1, not a thousand.
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                                  System.Globalization.CultureInfo.InvariantCulture, out dummy))
                return false;

            numberText = s;
            return true;
        }

        /// <summary>
        /// Wires the hover preview, header checkbox and context menu before the first data load,
        /// then loads page 1.
        /// </summary>
        private async void Urun_listesi_Load(object sender, EventArgs e)
        {
            InitImagePreviewEvents();

            SetupHeaderCheckBox();

            SetupGridContextMenu();

            _currentPage = 1;
            await RefreshPagingAsync();
        }

        /// <summary>
        /// Creates the 260x260 preview form once, but attaches the grid handlers on every call.
        /// </summary>
        private void InitImagePreviewEvents()
        {
            if (_imgPreview == null)
            {
                _imgPreview = new ImagePreviewForm();

                _imgPreview.SetSize(260, 260);
            }

            dataGridView1.CellMouseEnter += dataGridView1_CellMouseEnter;
            dataGridView1.CellMouseLeave += dataGridView1_CellMouseLeave;
            dataGridView1.CellMouseMove += dataGridView1_CellMouseMove;

            // Scroll/leave olunca gizle
            dataGridView1.Scroll += (s, e) => { HideImagePreview(); };
            dataGridView1.MouseLeave += (s, e) => { HideImagePreview(); };
        }

        /// <summary>
        /// Previews only cells whose column key is in ImageColumns, using DataPropertyName when set
        /// and Name otherwise. Row or column -1 are header cells and are ignored.
        /// </summary>
        private async void dataGridView1_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var col = dataGridView1.Columns[e.ColumnIndex];
            string colKey = !string.IsNullOrWhiteSpace(col.DataPropertyName) ? col.DataPropertyName : col.Name;

            if (!ImageColumns.Contains(colKey))
                return;

            var val = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                HideImagePreview();
                return;
            }

            // The window is moved before it is shown so it does not flash at its previous
            // location, and it is shown before the possibly slow load.
            MovePreviewNearMouse();
            ShowImagePreviewWindow();
            await LoadAndShowImageAsync(val.Trim());
        }

        private void dataGridView1_CellMouseMove(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Tracks the mouse only while the preview is open, so ordinary cell moves cost
            // nothing.
            if (!_imgPreview.Visible) return;
            MovePreviewNearMouse();
        }

        private void dataGridView1_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            HideImagePreview();
        }

        /// <summary>
        /// Shows one image for a path or URL, cancelling any load still running for an earlier cell
        /// so only the latest hover fills the preview.
        /// </summary>
        private async Task LoadAndShowImageAsync(string pathOrUrl)
        {
            // önceki yüklemeyi iptal et
            if (_imgCts != null)
            {
                _imgCts.Cancel();
                _imgCts.Dispose();
                _imgCts = null;
            }

            _imgCts = new CancellationTokenSource();
            var token = _imgCts.Token;

            try
            {
                Image image;

                // The cache is keyed by the exact trimmed cell text, so the same image under a
                // differently written path is loaded again.
                if (_imageCache.TryGetValue(pathOrUrl, out image))
                {
                    SetPreviewImage(image);
                    return;
                }

                // Clears the picture before loading so the previous cell's image is not shown for
                // the new cell.
                SetPreviewImage(null);

                image = await LoadImageAsync(pathOrUrl, token);

                // A null result (missing file, failed HTTP status, unrecognized text) hides the
                // preview rather than leaving an empty window.
                if (image == null)
                {
                    HideImagePreview();
                    return;
                }

                // Only successfully decoded images are cached; failures are retried on the next
                // hover.
                _imageCache[pathOrUrl] = image;
                SetPreviewImage(image);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch
            {
                // Resim yüklenemediyse sessiz kal
                HideImagePreview();
            }
        }

        /// <summary>
        /// A string naming an existing local file wins over URL handling. Only http and https URLs
        /// are fetched; any other text returns null.
        /// </summary>
        private async Task<Image> LoadImageAsync(string pathOrUrl, CancellationToken token)
        {
            // Local path
            if (File.Exists(pathOrUrl))
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(pathOrUrl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream())
                {
                    // Copies into memory with the cancellation token, so a hover that moves on can
                    // stop a large file read part-way.
                    await fs.CopyToAsync(ms, 81920, token);
                    return Services.ResimYukleyici.Coz(ms.ToArray());
                }
            }

            // URL
            if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (var resp = await _imageHttp.GetAsync(pathOrUrl, token))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    // This read takes no token, so cancellation after the response headers arrive
                    // is only observed afterwards by the caller.
                    var bytes = await resp.Content.ReadAsByteArrayAsync();
                    return Services.ResimYukleyici.Coz(bytes);
                }
            }

            return null;
        }

        /// <summary>
        /// The previous image is not disposed here because cached images are reused by later
        /// hovers.
        /// </summary>
        private void SetPreviewImage(Image img)
        {
            if (_imgPreview == null) return;

            _imgPreview.Picture.Image = img;
        }

        /// <summary>
        /// Places the preview 16 px right and 18 px below the cursor, flipping to the other side
        /// when it would leave the working area of the screen under the cursor. Example: cursor x
        /// 1800, area right edge 1920, width 260: 1816 + 260 exceeds 1920, so x becomes 1800 - 260
        /// - 16 = 1524.
        /// </summary>
        private void MovePreviewNearMouse()
        {
            if (_imgPreview == null) return;

            var mouse = Cursor.Position;
            int offsetX = 16;
            int offsetY = 18;

            int x = mouse.X + offsetX;
            int y = mouse.Y + offsetY;

            var screenRect = Screen.FromPoint(mouse).WorkingArea;
            if (x + _imgPreview.Width > screenRect.Right)
                x = mouse.X - _imgPreview.Width - offsetX;
            if (y + _imgPreview.Height > screenRect.Bottom)
                y = mouse.Y - _imgPreview.Height - offsetY;

            // After flipping, the window is clamped to the top-left of the working area so it
            // never starts off-screen.
            if (x < screenRect.Left) x = screenRect.Left;
            if (y < screenRect.Top) y = screenRect.Top;

            _imgPreview.Location = new Point(x, y);
        }


        private void ShowImagePreviewWindow()
        {
            if (_imgPreview == null) return;
            // Showing with this form as owner keeps the preview above the product list; the
            // Visible check avoids repeated Show calls while hovering.
            if (!_imgPreview.Visible) _imgPreview.Show(this);
        }

        private void HideImagePreview()
        {
            if (_imgPreview == null) return;

            // Cancels a pending load so its completion does not act on a preview that has been
            // hidden.
            if (_imgCts != null)
            {
                _imgCts.Cancel();
                _imgCts.Dispose();
                _imgCts = null;
            }

            _imgPreview.Hide();
            // Only the reference is cleared; the image object stays alive in the cache.
            _imgPreview.Picture.Image = null;
        }
        /// <summary>
        /// Adds the selection checkbox column at index 0 once, frozen so it stays visible during
        /// horizontal scrolling, then re-centres the header checkbox over it.
        /// </summary>
        private void EnsureSelectCheckboxColumn()
        {
            if (!dataGridView1.Columns.Contains(SelectColumnName))
            {
                var chk = new DataGridViewCheckBoxColumn()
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

            // Editable is set again on every call, whether the column was just inserted or already
            // present.
            dataGridView1.Columns[SelectColumnName].ReadOnly = false;
            PositionHeaderCheckBox();
        }

        private void dataGridView1_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Commits a checkbox edit as soon as it becomes dirty, so the new value is in the cell
            // without waiting for the user to leave it.
            if (dataGridView1.CurrentCell is DataGridViewCheckBoxCell && dataGridView1.IsCurrentCellDirty)
                dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
        /// <summary>
        /// Toggles a selection-column cell and mirrors the change into _seciliUrunKodlari, which
        /// holds selections across pages.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dataGridView1.Columns[e.ColumnIndex].Name != SelectColumnName) return;

            // A null cell value counts as unchecked.
            bool current = Convert.ToBoolean(dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? false);
            dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = !current;

            var u = dataGridView1.Rows[e.RowIndex].Cells["urun_kodu"].Value?.ToString();
            var s = dataGridView1.Rows[e.RowIndex].Cells["kaynak_adi"].Value?.ToString();

            if (!string.IsNullOrWhiteSpace(u) && !string.IsNullOrWhiteSpace(s))
            {
                // Key format is kaynak_adi, a pipe, then urun_kodu; source "X" and code "A1" give
                // "X|A1". Rows missing either value change the cell but are not tracked.
                string key = s + "|" + u;
                if (!current)
                    _seciliUrunKodlari.Add(key);
                else
                {
                    _seciliUrunKodlari.Remove(key);
                    // Unchecking one row drops the "all" state. The handler is detached around the
                    // change because HeaderCheckBox_CheckedChanged would otherwise clear every
                    // selection.
                    if (_headerCheckBox.Checked)
                    {
                        _headerCheckBox.CheckedChanged -= HeaderCheckBox_CheckedChanged;
                        _headerCheckBox.Checked = false;
                        _headerCheckBox.CheckedChanged += HeaderCheckBox_CheckedChanged;
                    }
                }
            }
        }
        /// <summary>
        /// The checkbox is a child of the grid, so its location is in grid coordinates, matching
        /// what GetCellDisplayRectangle returns. It stays hidden until positioned.
        /// </summary>
        private void SetupHeaderCheckBox()
        {
            _headerCheckBox.Size = new Size(15, 15);
            _headerCheckBox.BackColor = Color.Transparent;
            _headerCheckBox.Visible = false;

            dataGridView1.Controls.Add(_headerCheckBox);

            _headerCheckBox.CheckedChanged += HeaderCheckBox_CheckedChanged;

            dataGridView1.Scroll += (s, e) => { PositionHeaderCheckBox(); };
            dataGridView1.ColumnWidthChanged += (s, e) => { PositionHeaderCheckBox(); };
        }
        /// <summary>
        /// Centres the header checkbox in the selection column's header. Example: header X 0, width
        /// 45, height 23 gives location (15, 4) for the 15x15 box.
        /// </summary>
        private void PositionHeaderCheckBox()
        {
            if (dataGridView1.Columns.Contains(SelectColumnName))
            {
                var headerRect = dataGridView1.GetCellDisplayRectangle(dataGridView1.Columns[SelectColumnName].Index, -1, true);

                // A zero-sized rectangle means the column is not on screen, so the checkbox is
                // hidden instead of drawn at a stale spot.
                if (headerRect.Width > 0 && headerRect.Height > 0)
                {
                    int x = headerRect.X + (headerRect.Width - _headerCheckBox.Width) / 2;
                    int y = headerRect.Y + (headerRect.Height - _headerCheckBox.Height) / 2;

                    _headerCheckBox.Location = new Point(x, y);
                    _headerCheckBox.Visible = true;
                }
                else
                {
                    _headerCheckBox.Visible = false;
                }
            }
            else
            {
                _headerCheckBox.Visible = false;
            }
        }

        /// <summary>
        /// Checking selects every product matching the current search and column filters on all
        /// pages, not just the visible rows. Unchecking clears the whole selection set, including
        /// rows chosen on other pages.
        /// </summary>
        private async void HeaderCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool isChecked = _headerCheckBox.Checked;

            if (isChecked)
            {
                var allKeys = await DbYardim.ArkaPlanda(() =>
                {
                    var keys = new List<string>();
                    using (var con = new SQLiteConnection(connectionString))
                    using (var cmd = con.CreateCommand())
                    {
                        // Both the search clause and the column-filter clause add their parameters
                        // to the same command, which is why they are built inside the using block.
                        string whereSearch = BuildSearchWhereSql();

                        cmd.CommandText = $@"
                SELECT urun_kodu, kaynak_adi
                FROM urun_tablosu
                WHERE 1=1
                {whereSearch}
                {BuildMultiFilterWhereSql(cmd)}";

                        // @q is bound only when both search text and search column are set.
                        if (!string.IsNullOrWhiteSpace(_searchText) && !string.IsNullOrWhiteSpace(_searchColumn))
                            cmd.Parameters.AddWithValue("@q", "%" + _searchText + "%");

                        con.Open();
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var u = r["urun_kodu"]?.ToString();
                                var s = r["kaynak_adi"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(u) && !string.IsNullOrWhiteSpace(s))
                                    keys.Add(s + "|" + u);
                            }
                        }
                    }
                    return keys;
                });

                foreach (var key in allKeys)
                    _seciliUrunKodlari.Add(key);
            }
            else
            {
                _seciliUrunKodlari.Clear();
            }

            // Visible rows are updated directly to match the header state; other pages pick it up
            // through ApplySelectionsToCurrentPage.
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (!row.IsNewRow)
                    row.Cells[SelectColumnName].Value = isChecked;
            }
        }
        /// <summary>
        /// Re-derives each visible row's checkbox from _seciliUrunKodlari, using the same
        /// "kaynak_adi|urun_kodu" key. Rows missing either value are left unchanged.
        /// </summary>
        private void ApplySelectionsToCurrentPage()
        {
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.IsNewRow) continue;

                var u = row.Cells["urun_kodu"].Value?.ToString();
                var s = row.Cells["kaynak_adi"].Value?.ToString();

                if (!string.IsNullOrWhiteSpace(u) && !string.IsNullOrWhiteSpace(s))
                {
                    string key = s + "|" + u;
                    row.Cells[SelectColumnName].Value = _seciliUrunKodlari.Contains(key);
                }
            }
        }
        /// <summary>
        /// Builds the grid's right-click menu. The two XML items are refilled on each opening so
        /// publications created since the last opening appear.
        /// </summary>
        private void SetupGridContextMenu()
        {
            _gridContextMenu = new ContextMenuStrip();

            var menuDuzenle = new ToolStripMenuItem("Düzenle");
            menuDuzenle.Click += MenuDuzenle_Click;

            var menuGonder = new ToolStripMenuItem("Pazaryerine Gönder / Stok-Fiyat Güncelle...");
            menuGonder.Click += MenuPazaryerineGonder_Click;

            var menuKara = new ToolStripMenuItem("Kara Liste'ye Ekle");
            menuKara.Click += MenuKaraListe_Click;

            var menuKaraKaldir = new ToolStripMenuItem("Kara Listeden Kaldır");
            menuKaraKaldir.Click += MenuKaraListeKaldir_Click;

            var menuSilTek = new ToolStripMenuItem("Sil");
            menuSilTek.Click += MenuSil_Click;

            var menuSeciliSil = new ToolStripMenuItem("Seçili Olanları Sil");
            menuSeciliSil.Click += MenuSeciliSil_Click;

            var menuHepsiniSil = new ToolStripMenuItem("Hepsini Sil");
            menuHepsiniSil.Click += MenuHepsiniSil_Click;

            _gridContextMenu.Items.Add(menuDuzenle);
            _gridContextMenu.Items.Add(menuGonder);
            _gridContextMenu.Items.Add(menuKara);
            _gridContextMenu.Items.Add(menuKaraKaldir);
            _gridContextMenu.Items.Add(menuSilTek);
            _gridContextMenu.Items.Add(menuSeciliSil);
            _gridContextMenu.Items.Add(menuHepsiniSil);

            // v2.2 — dinamik "XML yayınına ekle" alt menüsü: açılışta kaydedilmiş
            // yayınları tazele (XML penceresinde sonradan yeni yayın oluşturulursa
            // listede görünsün).
            var menuXmlEkle = new ToolStripMenuItem("XML yayınına ekle");
            var menuXmlCikar = new ToolStripMenuItem("XML yayınından çıkar");
            _gridContextMenu.Items.Add(new ToolStripSeparator());
            _gridContextMenu.Items.Add(menuXmlEkle);
            _gridContextMenu.Items.Add(menuXmlCikar);

            _gridContextMenu.Opening += (s, e) =>
            {
                // The suffix reports the selection count formatted for tr-TR, for example 1234
                // shown as "1.234"; with nothing selected it refers to the single product instead.
                string suffix = _seciliUrunKodlari.Count > 0
                    ? " (" + _seciliUrunKodlari.Count.ToString("N0", new System.Globalization.CultureInfo("tr-TR")) + " seçili ürün)"
                    : " (bu ürün)";
                menuXmlEkle.Text = "XML yayınına ekle" + suffix;
                menuXmlCikar.Text = "XML yayınından çıkar" + suffix;
                XmlAltMenuKur(menuXmlEkle, ekle: true);
                XmlAltMenuKur(menuXmlCikar, ekle: false);
            };

            dataGridView1.CellMouseUp += dataGridView1_CellMouseUp;
        }

        /// <summary>v2.2 — yayın alt menüsünü kaydedilmiş yayın listesinden dinamik doldurur.</summary>
        private void XmlAltMenuKur(ToolStripMenuItem ana, bool ekle)
        {
            // Clears and rebuilds the submenu from the saved publication list. Any exception from
            // KayitliListe leaves the empty list and the disabled hint item.
            ana.DropDownItems.Clear();
            var liste = new List<Services.XmlYayinServisi.YayinOzeti>();
            try { liste = Services.XmlYayinServisi.KayitliListe(); } catch { }

            if (liste.Count == 0)
            {
                ana.DropDownItems.Add(new ToolStripMenuItem("(önce XML Yayını penceresinde XML oluşturun)") { Enabled = false });
                return;
            }

            foreach (var y in liste)
            {
                // Id and name are copied into locals so each click handler captures the values of
                // its own publication.
                int id = y.Id;
                string ad = y.Ad;
                var alt = new ToolStripMenuItem(ad);
                alt.Click += async (s, e) => await XmlSecimYazAsync(id, ad, ekle);
                ana.DropDownItems.Add(alt);
            }
        }
    }
}
