/*
 * A Windows Forms screen that lists shop orders from the MySQL tables oc_order, oc_customer and
 * oc_order_status. The user can filter them, print shipping slips for ticked rows, change their
 * status and export them to Excel. On load it fills two lookup dictionaries, status name to id and
 * customer full name to id. The filter, status-update and grid-display code all read these
 * dictionaries afterwards, so Site_siparisleri_Load must finish before those paths give meaningful
 * results. Filtering runs on a BackgroundWorker that copies control values across threads, builds
 * a parameterised query and adds rows back through Invoke. Print history, status-change history
 * and the sender details printed on each slip live in a local SQLite file, opencartdb.sqlite,
 * while most MySQL helpers open GlobalConnection first and close it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using OfficeOpenXml;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class Site_siparisleri : Form
    {
        // Sipariş durumlarını tutmak için bir sözlük
        private readonly Dictionary<string, int> orderStatusDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Maps the whitespace-normalised "first last" name to customer_id. Two customers whose
        /// normalised names are equal collapse into one entry, and the last one read wins, so the
        /// customer filter then matches only that id.
        /// </summary>
        private readonly Dictionary<string, int> customerDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Collects the order ids that UpdateDatabase changed during one Güncelle click;
        /// ShowUpdateSummary lists them and then empties the list.
        /// </summary>
        private readonly List<int> updatedOrders = new List<int>();
        /// <summary>
        /// Holds the single sender-details window opened by Button1_Click, so repeated clicks reuse
        /// it while it is still alive.
        /// </summary>
        private Gonderici_bilgileri Gonderici_bilgileri;

        public Site_siparisleri()
        {
            // Creates the controls and attaches the event handlers; no data is read here, that
            // happens in the Load event.
            InitializeComponent();
        }

        // Verileri DataGridView'a yükleme fonksiyonu
        private void LoadDataIntoDataGridView(string query, List<MySqlParameter> parameters)
        {
            // Runs on the background worker thread. It executes the filter query on the shared
            // GlobalConnection that DoWork opened and pushes each row to the grid through Invoke,
            // one row per call. Any exception ends loading without a message and leaves the rows
            // already added in place.
            try
            {
                using (var command = new MySqlCommand(query, GlobalConnection.MySqlConnection))
                {
                    // The caller's parameters must match the @names that ApplyFilters wrote into
                    // the query text.
                    command.Parameters.AddRange(parameters.ToArray());

                    using (var reader = command.ExecuteReader())
                    {
                        int rowCount = 0; // Kayıt sayacı  

                        while (reader.Read())
                        {
                            int orderStatusId = Convert.ToInt32(reader["order_status_id"]);
                            // The reverse lookup scans for the name whose id equals the row's
                            // status. When none matches, FirstOrDefault returns a default pair
                            // with a null Key, so the fallback text is shown. Example: status 0
                            // shows "Eksik Siparişler (Ödeme Yapılmadı)" because Load registers
                            // that name with value 0.
                            string orderStatusName = orderStatusDictionary.FirstOrDefault(x => x.Value == orderStatusId).Key ?? "Durum Verisi Alınamadı...";
                            DateTime dateAdded = Convert.ToDateTime(reader["date_added"]);
                            DateTime dateModified = Convert.ToDateTime(reader["date_modified"]);

                            // Invoke blocks this worker thread until the UI thread has added the
                            // row, so the reader is still positioned on the same record while the
                            // lambda reads its columns.
                            dataGridView1.Invoke(new MethodInvoker(() =>
                            {
                                // The values follow the grid's column order: sec, goster, duzenle,
                                // order id, name, status name, total, the two dates, city, phone,
                                // payment and shipping. The Durum column receives the status name,
                                // not the numeric id.
                                dataGridView1.Rows.Add(
                                    false, // Seç checkbox'ı  
                                    "Göster",
                                    "Düzenle",
                                    reader["order_id"].ToString(),
                                    reader["firstname"].ToString() + " " + reader["lastname"].ToString(), // Müşteri Ad Soyad
                                    orderStatusName, // Sipariş Durumu
                                    reader["total"].ToString(), // Tutarı
                                    dateAdded.ToString("dd.MM.yyyy HH:mm:ss"), // Sipariş Tarihi  
                                    dateModified.ToString("dd.MM.yyyy HH:mm:ss"), // Düzenlenme Tarihi  
                                    reader["payment_city"].ToString(), // Şehir
                                    reader["telephone"].ToString(), // Telefon
                                    reader["payment_method"].ToString(), // Ödeme Şekli
                                    reader["shipping_method"].ToString() // Kargo
                                );

                                // Her kayıt eklendiğinde sayacı artır ve Label'ı güncelle  
                                rowCount++;
                                // rowCount is captured by the lambda and changed only on the UI
                                // thread, so the label shows a running count, for example
                                // "Yüklenen kayıt sayısı: 3" after the third row.
                                label8.Text = $"Yüklenen kayıt sayısı: {rowCount}";
                            }));
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sets the display order of the first nine columns by name. The names must match the Name
        /// values set in InitializeComponent; otherwise the indexer returns null and the property
        /// access throws.
        /// </summary>
        private void ConfigureDataGridView()
        {
            // DataGridView sütunlarının görüntüleme sırasını ayarla
            dataGridView1.Columns["sec"].DisplayIndex = 0;
            dataGridView1.Columns["goster"].DisplayIndex = 1;
            dataGridView1.Columns["duzenle"].DisplayIndex = 2;
            dataGridView1.Columns["order_id"].DisplayIndex = 3;
            dataGridView1.Columns["firstname_lastname"].DisplayIndex = 4;
            dataGridView1.Columns["order_status_id"].DisplayIndex = 5;
            dataGridView1.Columns["total"].DisplayIndex = 6;
            dataGridView1.Columns["date_added"].DisplayIndex = 7;
            dataGridView1.Columns["date_modified"].DisplayIndex = 8;

            // Tarih sütunlarının formatını ayarla
            dataGridView1.Columns["date_added"].DefaultCellStyle.Format = "dd.MM.yyyy HH:mm:ss";
            dataGridView1.Columns["date_modified"].DefaultCellStyle.Format = "dd.MM.yyyy HH:mm:ss";
        }

        // ComboBox'ın açılır liste genişliğini ayarlamak için metod
        private void AdjustComboBoxDropDownWidth(ComboBox comboBox)
        {
            // Measures each item's text in the combo box's own font and keeps the widest. With no
            // items, the drop-down width ends up as just the scrollbar width.
            int maxWidth = 0;
            foreach (var item in comboBox.Items)
            {
                int currentWidth = TextRenderer.MeasureText(item.ToString(), comboBox.Font).Width;
                if (currentWidth > maxWidth)
                {
                    maxWidth = currentWidth;
                }
            }
            // Adds the scrollbar width so the longest entry is not clipped when the list scrolls.
            // Example: a widest item of 180 px plus a 17 px scrollbar gives 197.
            comboBox.DropDownWidth = maxWidth + SystemInformation.VerticalScrollBarWidth;
        }

        // Site Siparişlerim ekranı açıldığında içine müşteriler, sipariş durumları, son 100 sipariş listenmesi
        private async void Site_siparisleri_Load(object sender, EventArgs e)
        {
            // The column layout is set before any rows are added.
            ConfigureDataGridView();

            // Müşteri bilgilerini çekecek geçici listeler
            var musteriler = new Dictionary<string, int>();
            // Temporary results are filled on the background task and copied into the form's
            // fields only after the await, so combo boxes, the grid and the dictionaries are
            // touched only on the UI thread.
            var durumlar = new List<KeyValuePair<string, int>>();
            var siparisler = new List<object[]>();

            try
            {
                // Tüm veritabanı işlemlerini tek bir arka plan işinde yap
                await DbYardim.ArkaPlanda(() =>
                {
                    GlobalConnection.InitializeConnection();
                    // The three queries below share the connection returned by DbYardim.MySqlAc,
                    // which this using block disposes once the last reader is done.
                    using (var connection = DbYardim.MySqlAc())
                    {
                        // 1. Müşterileri Çek
                        using (var command = new MySqlCommand("SELECT customer_id, firstname, lastname FROM oc_customer", connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Trims the name and collapses inner whitespace so it matches the
                                // keys shown in comboBox2. Example: " Ayşe  Nur " and "Kaya" give
                                // "Ayşe Nur Kaya".
                                string ad = System.Text.RegularExpressions.Regex.Replace(reader["firstname"].ToString().Trim(), @"\s+", " ");
                                string soyad = System.Text.RegularExpressions.Regex.Replace(reader["lastname"].ToString().Trim(), @"\s+", " ");
                                string fullName = $"{ad} {soyad}";
                                int customerId = Convert.ToInt32(reader["customer_id"]);
                                // Assigning through the indexer keeps the last customer_id for a
                                // duplicate name instead of throwing, as Add would.
                                musteriler[fullName] = customerId;
                            }
                        }

                        // 2. Sipariş Durumlarını Çek
                        using (var command = new MySqlCommand("SELECT order_status_id, name FROM oc_order_status", connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Kept as a list in the order the query returns rows, so both
                                // status combo boxes show statuses in that order.
                                durumlar.Add(new KeyValuePair<string, int>(reader["name"].ToString(), Convert.ToInt32(reader["order_status_id"])));
                            }
                        }

                        // 3. İlk 100 Siparişi Çek
                        using (var command = new MySqlCommand("SELECT order_id, firstname, lastname, total, date_added, date_modified, order_status_id, payment_city, telephone, payment_method, shipping_method FROM oc_order ORDER BY order_id DESC LIMIT 100", connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Slot 0 holds the status id as an int for the dictionary lookup;
                                // slots 1 to 9 are display strings in grid order. The dates use
                                // DateTime.ToString here, so their text follows the current
                                // culture's default format.
                                siparisler.Add(new object[] { Convert.ToInt32(reader["order_status_id"]), reader["order_id"].ToString(), string.Format("{0} {1}", reader["firstname"], reader["lastname"]), reader["total"].ToString(), reader["date_added"].ToString(), reader["date_modified"].ToString(), reader["payment_city"].ToString(), reader["telephone"].ToString(), reader["payment_method"].ToString(), reader["shipping_method"].ToString() });
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure in any of the three queries shows one message and returns before any
                // combo box or grid is filled, which leaves both dictionaries empty.
                MessageBox.Show("Sipariş ekranı verileri yüklenirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 4. UI Thread'inde İşlem (Grid ve ComboBox'ları Doldur)
            foreach (var customer in musteriler)
            {
                // Copies entries rather than replacing the field, so customerDictionary stays the
                // same readonly instance the other methods read.
                customerDictionary[customer.Key] = customer.Value;
            }

            // ComboBox'ı doldur
            var customerNames = customerDictionary.Keys.ToList();
            // Sorted with the default string comparer so names appear alphabetically in the
            // customer filter.
            customerNames.Sort();
            comboBox2.Items.AddRange(customerNames.ToArray());
            AdjustComboBoxDropDownWidth(comboBox2);

            // ComboBox'ları doldur
            comboBox1.Items.Clear();
            comboBox3.Items.Clear();
            // Clearing before refilling keeps a repeated load from duplicating entries.
            orderStatusDictionary.Clear();

            // Özel değeri ilk eleman olarak ekle
            string eksikSiparis = "Eksik Siparişler (Ödeme Yapılmadı)";
            // Id 0 is a pseudo-status with no row in oc_order_status. Choosing it in the filter
            // searches for order_status_id = 0, and in the grid it labels orders whose status is
            // 0.
            int ozelDeger = 0;
            comboBox1.Items.Add(eksikSiparis);
            comboBox3.Items.Add(eksikSiparis);
            // Registered before the real statuses, so a real status with exactly this name would
            // overwrite the 0.
            orderStatusDictionary[eksikSiparis] = ozelDeger;

            // Sipariş durumlarını ComboBox'lara ekleme
            foreach (var status in durumlar)
            {
                comboBox1.Items.Add(status.Key);
                comboBox3.Items.Add(status.Key);
                orderStatusDictionary[status.Key] = status.Value;
            }
            // Widths are recomputed only after all entries exist, so they fit the longest status
            // name.
            AdjustComboBoxDropDownWidth(comboBox1);
            AdjustComboBoxDropDownWidth(comboBox3);

            // DataGridView'ı doldur
            dataGridView1.Rows.Clear();
            foreach (var siparis in siparisler)
            {
                int orderStatusId = (int)siparis[0];
                // Uses the same reverse lookup as LoadDataIntoDataGridView: a status id with no
                // name yields a null Key and the fallback text.
                string orderStatusName = orderStatusDictionary.FirstOrDefault(x => x.Value == orderStatusId).Key ?? "Durum Verisi Alınamadı...)";

                dataGridView1.Rows.Add(
                    false, // Seç
                    "Göster", // Göster
                    "Düzenle", // Düzenle
                    siparis[1], // Sipariş No
                    siparis[2], // Müşteri
                    orderStatusName, // Durum
                    siparis[3], // Tutarı
                    siparis[4], // Sipariş Tarihi
                    siparis[5], // Düzenlenme Tarihi
                    siparis[6], // Şehir
                    siparis[7], // Telefon
                    siparis[8], // Ödeme Şekli
                    siparis[9]  // Kargo
                );
            }
        }

        private void Button3_Click(object sender, EventArgs e)
        {
            // The IsBusy guard ignores clicks while a previous search is running, since
            // RunWorkerAsync throws when the worker is already busy.
            if (!backgroundWorker2.IsBusy)
            {
                // The grid is cleared and the label reset on the UI thread before the worker
                // starts; the label keeps this text when the query returns no rows.
                dataGridView1.Rows.Clear();
                label8.Text = "Kayıt Bulunamadı...";
                backgroundWorker2.RunWorkerAsync();
            }
        }

        private void BackgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a thread-pool thread, so every control read below goes through
            // Invoke. Invoke is synchronous, so each captured local is set before the next line
            // runs.
            GlobalConnection.InitializeConnection();

            var orderId = "";
            textBox1.Invoke(new MethodInvoker(() => orderId = textBox1.Text));

            var selectedStatus = "";
            // Null when nothing is selected; ApplyFilters then skips the status filter.
            comboBox1.Invoke(new MethodInvoker(() => selectedStatus = comboBox1.SelectedItem?.ToString()));

            var dateAddedChecked = false;
            var dateAddedValue = DateTime.Now;
            dateTimePicker1.Invoke(new MethodInvoker(() =>
            {
                // Checked reflects the picker's own checkbox (ShowCheckBox is on); an unchecked
                // picker means no filter on that date.
                dateAddedChecked = dateTimePicker1.Checked;
                dateAddedValue = dateTimePicker1.Value;
            }));

            var dateModifiedChecked = false;
            var dateModifiedValue = DateTime.Now;
            dateTimePicker2.Invoke(new MethodInvoker(() =>
            {
                dateModifiedChecked = dateTimePicker2.Checked;
                dateModifiedValue = dateTimePicker2.Value;
            }));
            var minTotal = "";
            textBox2.Invoke(new MethodInvoker(() => minTotal = textBox2.Text));

            var maxTotal = "";
            textBox3.Invoke(new MethodInvoker(() => maxTotal = textBox3.Text));

            // -1 means no customer. A name not found in customerDictionary, such as freely typed
            // text, also leaves -1, so the customer filter is skipped.
            var selectedCustomerId = -1;
            comboBox2.Invoke(new MethodInvoker(() =>
            {
                var selectedCustomerName = comboBox2.SelectedItem?.ToString();
                if (!string.IsNullOrWhiteSpace(selectedCustomerName) &&
                    customerDictionary.TryGetValue(selectedCustomerName, out var customerId))
                {
                    selectedCustomerId = customerId;
                }
            }));

            // ApplyFilters runs on this worker thread; its grid writes reach the UI through Invoke
            // inside LoadDataIntoDataGridView.
            ApplyFilters(orderId, selectedStatus, dateAddedChecked, dateAddedValue, dateModifiedChecked, dateModifiedValue, minTotal, maxTotal, selectedCustomerId);

            // Closed only after every row has been read and handed to the grid.
            GlobalConnection.CloseConnection();
        }

        private void ApplyFilters(string orderId, string selectedStatus, bool dateAddedChecked, DateTime dateAddedValue, bool dateModifiedChecked, DateTime dateModifiedValue, string minTotal, string maxTotal, int customerId)
        {
            // "WHERE 1=1" is always true, so every filter can start with " AND" whether or not an
            // earlier one was added. With no filters, every order is returned.
            var query = "SELECT order_id, firstname, lastname, total, date_added, date_modified, order_status_id, payment_city, telephone, payment_method, shipping_method FROM oc_order WHERE 1=1";
            var parameters = new List<MySqlParameter>();

            if (!string.IsNullOrWhiteSpace(orderId))
            {
                query += " AND order_id = @order_id";
                // The order id is passed as the entered text; MySQL compares it against the
                // numeric column.
                parameters.Add(new MySqlParameter("@order_id", orderId));
            }

            // Only names present in orderStatusDictionary add a filter; the pseudo-status name
            // maps to 0.
            if (!string.IsNullOrWhiteSpace(selectedStatus) && orderStatusDictionary.TryGetValue(selectedStatus, out var statusId))
            {
                query += " AND order_status_id = @order_status_id";
                parameters.Add(new MySqlParameter("@order_status_id", statusId));
            }

            if (dateAddedChecked)
            {
                // DATE() drops the time of day, so any order placed on the picked day matches;
                // .Date likewise zeroes the time in the parameter.
                query += " AND DATE(date_added) = @date_added";
                parameters.Add(new MySqlParameter("@date_added", dateAddedValue.Date));
            }

            if (dateModifiedChecked)
            {
                query += " AND DATE(date_modified) = @date_modified";
                parameters.Add(new MySqlParameter("@date_modified", dateModifiedValue.Date));
            }

            if (!string.IsNullOrWhiteSpace(minTotal))
            {
                query += " AND total >= @min_total";
                // Convert.ToDecimal parses with the current culture, so the decimal separator the
                // user types must match it. Text that is not a number throws a FormatException
                // here on the worker thread.
                parameters.Add(new MySqlParameter("@min_total", Convert.ToDecimal(minTotal)));
            }

            if (!string.IsNullOrWhiteSpace(maxTotal))
            {
                query += " AND total <= @max_total";
                parameters.Add(new MySqlParameter("@max_total", Convert.ToDecimal(maxTotal)));
            }

            // The -1 sentinel from DoWork means no customer was chosen; any id from 0 upward adds
            // the filter.
            if (customerId > -1)
            {
                query += " AND customer_id = @customer_id";
                parameters.Add(new MySqlParameter("@customer_id", customerId));
            }

            LoadDataIntoDataGridView(query, parameters);
        }

        private void Site_siparisleri_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closes the shared MySQL connection when the form closes.
            GlobalConnection.CloseConnection();
        }

        // Kargo Fişi Yazdır
        private void Button2_Click(object sender, EventArgs e)
        {
            // Seçilen tüm satırları al
            var selectedOrders = dataGridView1.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells["sec"].Value)).ToList();

            // A row counts as selected when Convert.ToBoolean of its sec cell is true. That covers
            // the bool false added with each row and the "True"/"False" strings the checkbox
            // column uses, and it treats null as false.
            if (selectedOrders.Count > 0)
            {
                // HTML içeriği birleştirilecek StringBuilder oluştur
                StringBuilder allOrdersContent = new StringBuilder();
                // Builds one HTML document holding every slip. The 10 cm page size,
                // page-break-after on .order-page and the onload print call make the browser print
                // each order on its own narrow page as soon as the file opens.
                allOrdersContent.AppendLine("<!DOCTYPE html>");
                allOrdersContent.AppendLine("<html lang='tr'>");
                allOrdersContent.AppendLine("<head>");
                allOrdersContent.AppendLine("<meta charset='UTF-8'>");
                allOrdersContent.AppendLine("<style>");
                allOrdersContent.AppendLine("@page { size: 10cm auto; margin: 0; orientation: portrait; }");
                allOrdersContent.AppendLine("body { font-family: Arial, sans-serif; margin: 0; padding: 0; background-color: #fff; }");
                allOrdersContent.AppendLine(".order-page { page-break-after: always; break-inside: avoid; }");
                allOrdersContent.AppendLine(".container { width: 9.8cm; padding: 0.1cm; box-sizing: border-box; background-color: #fff; border: none; break-inside: avoid; }");

                allOrdersContent.AppendLine("h1 { font-size: 20px; margin-bottom: 8px; color: #000; font-weight: bold; }");
                allOrdersContent.AppendLine("p { font-size: 14px; margin: 4px 0; color: #000; }");
                allOrdersContent.AppendLine(".section { margin-bottom: 10px; }");
                allOrdersContent.AppendLine(".section-title { font-weight: bold; font-size: 16px; color: #000; margin-bottom: 6px; border-bottom: 1px solid #000; padding-bottom: 4px; }");
                allOrdersContent.AppendLine(".receiver-name { font-weight: bold; font-size: 16px; color: #000; margin-top: 6px; }");
                allOrdersContent.AppendLine(".sender-info { margin-top: 12px; }");
                allOrdersContent.AppendLine("</style>");
                allOrdersContent.AppendLine("<script>");
                allOrdersContent.AppendLine("window.onload = function() { window.print(); }");
                allOrdersContent.AppendLine("</script>");
                allOrdersContent.AppendLine("</head>");
                allOrdersContent.AppendLine("<body>");

                // anyOrderAdded decides whether a file is written at all. userAction carries an
                // "apply to all" answer from CustomDialog across the later already-printed orders.
                bool anyOrderAdded = false; // Herhangi bir sipariş eklendi mi kontrolü
                DialogResult userAction = DialogResult.None; // Kullanıcının eylemi

                foreach (var row in selectedOrders)
                {
                    var orderId = row.Cells["order_id"].Value.ToString();

                    // Siparişin daha önce yazdırılıp yazdırılmadığını kontrol et
                    if (CheckIfAlreadyPrinted(orderId))
                    {
                        // While userAction is None, the user is asked about each already-printed
                        // order, and the dialog's DialogResultAll is then stored. Once that is not
                        // None, later duplicates are skipped if it is No and otherwise reprinted
                        // without asking. No on this dialog skips only this order; Cancel ends the
                        // loop, and orders already appended are still written out.
                        if (userAction == DialogResult.None)
                        {
                            using (CustomDialog dialog = new CustomDialog($"Sipariş Kargo Fişi daha önce yazdırılmış. Tekrar yazdırmak istiyor musunuz? (Sipariş No: {orderId})", "Uyarı"))
                            {
                                var dialogResult = dialog.ShowDialog();
                                userAction = dialog.DialogResultAll;

                                if (dialogResult == DialogResult.No)
                                    continue;
                                else if (dialogResult == DialogResult.Cancel)
                                    break;
                            }
                        }
                        else if (userAction == DialogResult.No)
                        {
                            continue; // Tüm kararı uygula
                        }
                    }

                    // The print record is saved while the HTML is being built, before the file is
                    // written or opened. An order stays marked as printed even if the browser
                    // never prints it.
                    anyOrderAdded = true; // Sipariş eklenmiş

                    // Sipariş içeriğini oluştur
                    allOrdersContent.AppendLine("<div class='order-page'>");
                    allOrdersContent.AppendLine("<div class='container'>");
                    // Each order costs its own MySQL and SQLite round trips, first for the address
                    // section and then for the product list.
                    allOrdersContent.Append(GenerateHtmlContentForOrder(orderId));
                    allOrdersContent.Append(GenerateHtmlContentForOrderProducts(orderId));
                    allOrdersContent.AppendLine("</div>");
                    allOrdersContent.AppendLine("</div>");

                    // Siparişin baskı kaydını oluştur
                    SavePrintRecordToDatabase(orderId);
                }

                allOrdersContent.AppendLine("</body>");
                allOrdersContent.AppendLine("</html>");

                // Siparişlerden herhangi biri eklendiyse, HTML dosyasını oluştur ve aç
                if (anyOrderAdded)
                {
                    // Uses a fixed file name in the temp folder, so each run overwrites the
                    // previous slip file.
                    string tempHtmlPath = Path.Combine(Path.GetTempPath(), "kargo_fisi.html");
                    File.WriteAllText(tempHtmlPath, allOrdersContent.ToString(), Encoding.UTF8);
                    // UseShellExecute hands the .html file to the system's default program for
                    // that type, which then runs the page's print script.
                    Process.Start(new ProcessStartInfo(tempHtmlPath) { UseShellExecute = true });
                }
            }
            else
            {
                MessageBox.Show("Lütfen en az bir sipariş seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Appends one paragraph per oc_order_product row of the order. The price is formatted with
        /// the tr-TR culture, using "." for thousands, "," for decimals and the lira symbol; 1234.5
        /// shows as 1.234,50.
        /// </summary>
        private string GenerateHtmlContentForOrderProducts(string orderId)
        {
            StringBuilder productContent = new StringBuilder();
            productContent.AppendLine("<div class='section'>");
            productContent.AppendLine("<div class='section-title'>Sipariş Ürünleri</div>");

            try
            {
                GlobalConnection.InitializeConnection();
                string productQuery = "SELECT name, quantity, price FROM oc_order_product WHERE order_id = @orderId";

                using (var productCommand = new MySqlCommand(productQuery, GlobalConnection.MySqlConnection))
                {
                    productCommand.Parameters.AddWithValue("@orderId", orderId);

                    using (var productReader = productCommand.ExecuteReader())
                    {
                        while (productReader.Read())
                        {
                            string productName = productReader["name"].ToString();
                            int quantity = Convert.ToInt32(productReader["quantity"]);
                            decimal price = Convert.ToDecimal(productReader["price"]);

                            // The product name and formatted price are HTML-encoded, so characters
                            // such as & or < appear as text on the slip.
                            productContent.AppendLine($"<p>Ürün: {WebUtility.HtmlEncode(productName)}, Adet: {quantity}, Fiyat: {WebUtility.HtmlEncode(price.ToString("C2", new CultureInfo("tr-TR")))}</p>");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the message is shown and the section is still closed and
                // returned, so the slip prints with whatever product lines were read.
                MessageBox.Show("Sipariş ürünleri yüklenirken bir hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                GlobalConnection.CloseConnection();
            }

            productContent.AppendLine("</div>");
            return productContent.ToString();
        }

        /// <summary>
        /// Builds the receiver section from the order's shipping fields in MySQL. It adds a sender
        /// section when the local SQLite table gonderici_bilgileri has a row with gorunsun = 1;
        /// with several such rows, only the first one returned is used.
        /// </summary>
        private string GenerateHtmlContentForOrder(string orderId)
        {
            string receiverName = "";
            string receiverAddress = "";
            string receiverCity = "";
            string receiverPhone = "";
            string senderInfo = "";

            // Veritabanından bilgileri alma
            try
            {
                GlobalConnection.InitializeConnection();
                string orderQuery = "SELECT shipping_firstname, shipping_lastname, shipping_address_1, shipping_city, shipping_zone, telephone FROM oc_order WHERE order_id = @order_id";
                using (var command = new MySqlCommand(orderQuery, GlobalConnection.MySqlConnection))
                {
                    command.Parameters.AddWithValue("@order_id", orderId);
                    using (var reader = command.ExecuteReader())
                    {
                        // An unknown order id leaves every receiver string empty; the slip still
                        // prints its order number.
                        if (reader.Read())
                        {
                            receiverName = $"{reader["shipping_firstname"]} {reader["shipping_lastname"]}";
                            receiverAddress = $"{reader["shipping_address_1"]}";
                            // City and zone are joined as "city / zone" on a single line.
                            receiverCity = $"{reader["shipping_city"]} / {reader["shipping_zone"]}";
                            receiverPhone = $"{reader["telephone"]}";
                        }
                    }
                }

                string gonderenQuery = "SELECT gonderen, adres, il, ilce, telefon, ek_bilgi FROM gonderici_bilgileri WHERE gorunsun = 1";
                // The SQLite path is relative, so it resolves against the process's current
                // directory. WAL journaling and the 15 000 ms busy timeout make a locked database
                // wait instead of failing at once.
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    conn.Open();
                    using (var gonderenCommand = new SQLiteCommand(gonderenQuery, conn))
                    using (var gonderenReader = gonderenCommand.ExecuteReader())
                    {
                        if (gonderenReader.Read())
                        {
                            // Every value is HTML-encoded as it is appended, so senderInfo is
                            // ready-made markup inserted below without further encoding.
                            senderInfo = "<div class='sender-info'>";  // Gönderen bilgilerini div içine alıyoruz

                            senderInfo += $"<p><strong>Gönderen: </strong>{WebUtility.HtmlEncode(gonderenReader["gonderen"].ToString())}</p>";
                            senderInfo += $"<p><strong>Adres: </strong>{WebUtility.HtmlEncode(gonderenReader["adres"].ToString())}</p>";
                            senderInfo += $"<p><strong>İl / İlçe: </strong>{WebUtility.HtmlEncode(gonderenReader["il"].ToString())} / {WebUtility.HtmlEncode(gonderenReader["ilce"].ToString())}</p>";
                            senderInfo += $"<p><strong>Telefon: </strong>{WebUtility.HtmlEncode(gonderenReader["telefon"].ToString())}</p>";

                            // Ek bilgi boşsa eklenmeyecek
                            if (!string.IsNullOrEmpty(gonderenReader["ek_bilgi"].ToString()))
                            {
                                senderInfo += $"<p><strong>Ek Bilgi: </strong>{WebUtility.HtmlEncode(gonderenReader["ek_bilgi"].ToString())}</p>";
                            }
                            senderInfo += "</div>";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Strings read before the error are kept, so a partial slip can still be produced.
                MessageBox.Show("Veri alınırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                GlobalConnection.CloseConnection();
            }

            // HTML içeriğini birleştirerek oluşturma
            StringBuilder htmlContent = new StringBuilder();

            // Sipariş numarası ekleniyor
            htmlContent.AppendLine("<div class='section'>");  // Sipariş No için ayrı bir div
            // The order number sits above the receiver name and is encoded like the other values.
            htmlContent.AppendLine($"<p><strong>Sipariş No: </strong>{WebUtility.HtmlEncode(orderId)}</p>"); // Sipariş No, alıcı adının üstünde
            htmlContent.AppendLine("<p class='section-title'>Alıcı Bilgileri</p>");
            htmlContent.AppendLine($"<p class='receiver-name'>{WebUtility.HtmlEncode(receiverName)}</p>");
            htmlContent.AppendLine($"<p>{WebUtility.HtmlEncode(receiverAddress)}</p>");
            htmlContent.AppendLine($"<p>{WebUtility.HtmlEncode(receiverCity)}</p>");
            htmlContent.AppendLine($"<p>{WebUtility.HtmlEncode(receiverPhone)}</p>");
            htmlContent.AppendLine("</div>");


            // Gönderen bilgileri boş değilse ekle
            if (!string.IsNullOrEmpty(senderInfo))
            {
                htmlContent.AppendLine("<div class='section'>");
                htmlContent.AppendLine("<p class='section-title'>Gönderen Bilgileri</p>");
                htmlContent.AppendLine(senderInfo);  // Gönderen bilgileri
                htmlContent.AppendLine("</div>");
            }

            return htmlContent.ToString();
        }

        // Yazdırma kaydını kontrol ediyor
        private bool CheckIfAlreadyPrinted(string orderId)
        {
            // Returns true only when a row exists for the order and its yazdirma_kaydi equals
            // exactly "Yazdırıldı", the value SavePrintRecordToDatabase writes. No row, any other
            // value or an error all give false.
            bool printed = false;

            try
            {
                using (var sqliteConnection = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    sqliteConnection.Open();
                    using (var command = new SQLiteCommand("SELECT yazdirma_kaydi FROM kargo_fisi_kayitlari WHERE siparis_no = @OrderId", sqliteConnection))
                    {
                        command.Parameters.AddWithValue("@OrderId", orderId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read() && reader["yazdirma_kaydi"].ToString() == "Yazdırıldı")
                            {
                                printed = true;
                            }
                        }
                    }
                    sqliteConnection.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Veri kontrol edilirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return printed;
        }

        private void SavePrintRecordToDatabase(string orderId)
        {
            try
            {
                // Performs an upsert: it inserts a record or, when siparis_no already exists,
                // overwrites the status and time. SQLite accepts this ON CONFLICT target only if
                // siparis_no has a unique index or is the primary key.
                using (var sqliteConnection = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    sqliteConnection.Open();
                    using (var command = new SQLiteCommand(@"
            INSERT INTO kargo_fisi_kayitlari (siparis_no, yazdirma_kaydi, tarih) 
            VALUES (@OrderId, 'Yazdırıldı', @Date) 
            ON CONFLICT(siparis_no) 
            DO UPDATE SET yazdirma_kaydi = 'Yazdırıldı', tarih = @Date", sqliteConnection))
                    {
                        command.Parameters.AddWithValue("@OrderId", orderId);
                        // The time is stored as dd.MM.yyyy HH:mm:ss text, so sorting these strings
                        // orders by day of month first, not chronologically.
                        string currentTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        command.Parameters.AddWithValue("@Date", currentTime);
                        command.ExecuteNonQuery();
                    }
                    sqliteConnection.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yazdırma kaydı yapılırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets every existing row's sec cell to match the "select all" box; rows loaded afterwards
        /// start unticked.
        /// </summary>
        private void CheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox1.Checked)
            {
                // Tüm satırları seç
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    row.Cells["sec"].Value = true; // DataGridView'deki "sec" kolonu özel
                }
            }
            else
            {
                // Tüm satırları temizle
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    row.Cells["sec"].Value = false; // DataGridView'deki "sec" kolonu özel
                }
            }
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            // Opens a new window when none exists or the previous one was closed and disposed;
            // otherwise brings the existing one to the front.
            if (Gonderici_bilgileri == null || Gonderici_bilgileri.IsDisposed)
            {
                Gonderici_bilgileri = new Gonderici_bilgileri();
                Gonderici_bilgileri.Show();
            }
            else
            {
                Gonderici_bilgileri.BringToFront();
            }
        }

        // Sipariş Durumunu Güncelleme
        private void Button4_Click(object sender, EventArgs e)
        {
            // Null when no status is selected in comboBox3.
            string orderStatus = comboBox3.SelectedItem?.ToString();
            if (orderStatus == null) // ComboBox'tan seçilen durumu al
            {
                MessageBox.Show("Lütfen geçerli bir sipariş durumu seçin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Gives -1 also when the text is not a known status; the pseudo-status maps to 0 and
            // is accepted.
            int orderStatusId = orderStatusDictionary.ContainsKey(orderStatus) ? orderStatusDictionary[orderStatus] : -1; // Sözlükten status ID al

            if (orderStatusId == -1) // Status ID geçerli değilse
            {
                MessageBox.Show("Lütfen geçerli bir sipariş durumu seçin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only ticked rows are processed, in grid order.
            foreach (DataGridViewRow row in dataGridView1.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToBoolean(row.Cells["sec"].Value)))
            {
                if (int.TryParse(row.Cells["order_id"]?.Value?.ToString(), out int orderId)) // Parse edilen ID integer'a dönüştürülebiliyorsa
                {
                    // The Durum cell holds a status name, so it is turned back into an id and
                    // compared with the current database value. If the name is unknown or the
                    // database value differs, the loop stops at this row with a warning, and rows
                    // processed before it stay updated.
                    var beforeUpdateStatusId = row.Cells["order_status_id"]?.Value?.ToString();

                    if (!orderStatusDictionary.TryGetValue(beforeUpdateStatusId ?? "", out int beforeStatusId) || GetOrderStatusIdFromDatabase(orderId) != beforeStatusId) // Veritabanından sipariş durumu ID'si
                    {
                        MessageBox.Show("Sipariş durumu daha önce güncellenmiş. Lütfen sayfayı yenileyin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // On success the cell receives the new name, so the next comparison against
                    // the database starts from the updated status.
                    if (UpdateDatabase(orderId, orderStatusId)) // Veritabanını güncellemek için ID'leri kullanın
                    {
                        row.Cells["order_status_id"].Value = orderStatus; // Veritabanı güncellemesinin değişikliklerini satıra yansıt
                    }
                }
                else
                {
                    MessageBox.Show("Geçersiz Order ID.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Reached only when every ticked row passed the status check.
            ShowUpdateSummary(); // Başarıyla güncellenen siparişlerin özetini göster
        }

        // Veritabanından Sipariş Durumu Oku (ID)
        private int GetOrderStatusIdFromDatabase(int orderId)
        {
            // Stays -1 when the order has no row or the query fails, which never equals a
            // looked-up status id and so triggers the warning in Button4_Click.
            var orderStatusId = -1;
            try
            {
                GlobalConnection.InitializeConnection();
                using (var command = new MySqlCommand("SELECT order_status_id FROM oc_order WHERE order_id = @OrderId", GlobalConnection.MySqlConnection))
                {
                    command.Parameters.AddWithValue("@OrderId", orderId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            orderStatusId = reader.GetInt32("order_status_id");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sipariş durumu kontrol edilirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                GlobalConnection.CloseConnection();
            }
            return orderStatusId;
        }

        // Veritabanında ID ile Sipariş Durum Güncelle
        private bool UpdateDatabase(int orderId, int orderStatusId)
        {
            // Returns true whenever the UPDATE runs without an exception, even if no row matched.
            // The SQLite log entry and the updatedOrders entry are added only on that path.
            try
            {
                GlobalConnection.InitializeConnection();
                using (var command = new MySqlCommand("UPDATE oc_order SET order_status_id = @OrderStatusId WHERE order_id = @OrderId", GlobalConnection.MySqlConnection))
                {
                    command.Parameters.AddWithValue("@OrderStatusId", orderStatusId); // Status ID
                    command.Parameters.AddWithValue("@OrderId", orderId);
                    command.ExecuteNonQuery();
                }
                // LogTransactionToSQLite catches its own errors, so a logging failure shows a
                // message but does not change this method's result.
                LogTransactionToSQLite(orderId); // Yapıldığını SQLite'a logla
                updatedOrders.Add(orderId); // Güncellenen siparişi de listeye ekle
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Veritabanı güncellemesi sırasında hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                GlobalConnection.CloseConnection();
            }
        }

        private void ShowUpdateSummary()
        {
            if (updatedOrders.Count > 0) // Eğer güncellenen sipariş varsa
            {
                // Example: ids 12 and 15 give two lines, "12 nolu sipariş güncellendi." and "15
                // nolu sipariş güncellendi.".
                MessageBox.Show("Güncellenen siparişler:\n" + string.Join("\n", updatedOrders.Select(id => $"{id} nolu sipariş güncellendi.")), "Güncelleme Özeti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                updatedOrders.Clear(); // Özet gösterildikten sonra listeyi temizle
            }
        }

        /// <summary>
        /// Appends one history row per change. The status text logged is comboBox3's current
        /// selection, not the id written to MySQL, so this must be called on the UI thread while
        /// that selection still matches, as Button4_Click does.
        /// </summary>
        private void LogTransactionToSQLite(int orderId) // Yapılan işlemi SQLite'a logla
        {
            try
            {
                using (var sqliteConnection = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    sqliteConnection.Open();
                    string currentTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    string insertTransactionQuery = "INSERT INTO siparis_durumu_kayitlari (siparis_no, durum, tarih) VALUES (@OrderId, @Durum, @Tarih)";
                    string durumName = comboBox3.SelectedItem?.ToString();
                    using (var command = new SQLiteCommand(insertTransactionQuery, sqliteConnection))
                    {
                        command.Parameters.AddWithValue("@OrderId", orderId);
                        command.Parameters.AddWithValue("@Durum", durumName);
                        command.Parameters.AddWithValue("@Tarih", currentTime);
                        command.ExecuteNonQuery();
                    }
                    sqliteConnection.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("İşlem kaydı sırasında hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Header clicks (RowIndex -1) are ignored. The work is posted with BeginInvoke, so the
        /// modal detail dialog opens after the click event has returned.
        /// </summary>
        private void DataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        dataGridView1.SuspendLayout();
                        GlobalConnection.InitializeConnection();
                        string orderId = dataGridView1.Rows[e.RowIndex].Cells["order_id"].Value.ToString();
                        // goster opens Siparis_detay with this order's details loaded; duzenle, a
                        // column hidden in the designer, opens it without loading an order.
                        if (dataGridView1.Columns[e.ColumnIndex].Name == "goster")
                        {
                            var siparisDetay = new Siparis_detay();
                            siparisDetay.LoadOrderDetails(orderId);
                            siparisDetay.ShowDialog();
                        }
                        else if (dataGridView1.Columns[e.ColumnIndex].Name == "duzenle")
                        {
                            var siparisDetay = new Siparis_detay();
                            siparisDetay.ShowDialog();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shows the stack trace rather than the exception message.
                        MessageBox.Show("Hata yeri: " + ex.StackTrace, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        dataGridView1.ResumeLayout();
                        GlobalConnection.CloseConnection();
                    }
                }));
            }
        }

        /// <summary>
        /// A property bag whose values, including quantities and prices, are all kept as strings.
        /// </summary>
        public class OrderProduct
        {
            public string Barkod { get; set; }
            public string UrunAdi { get; set; }
            public string SiparisAdedi { get; set; }
            public string UrunFiyati { get; set; }
            public string ToplamUrunFiyati { get; set; }
            public string KDV { get; set; }
        }

        // Excel'e Aktar
        private async void ExportOrderDetailsToExcelAsync()
        {

            // Gather all order_ids from the DataGridView
            List<string> orderIds = new List<string>();
            // Collects ids from every grid row, ticked or not, so the export covers the whole
            // current list.
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.Cells["order_id"].Value != null)
                {
                    orderIds.Add(row.Cells["order_id"].Value.ToString());
                }
            }

            if (orderIds.Count == 0)
            {
                MessageBox.Show("No order_id found in DataGridView1.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Both tables are filled inside the task and read after the await. If a query fails
            // they stay empty, and the next check reports that no orders were found.
            DataTable orderData = new DataTable();
            DataTable orderProductData = new DataTable();

            // Offload heavy MySQL queries and data loading to background thread
            await Task.Run(() =>
            {
                try
                {
                    GlobalConnection.InitializeConnection();

                    // Build parameter names for the IN clause
                    List<string> parameterNames = orderIds.Select((id, index) => "@id" + index).ToList();
                    // Builds one placeholder per id, for example "@id0,@id1,@id2" for three rows,
                    // so each id is bound as a parameter while the IN list length follows the
                    // grid.
                    string inClause = string.Join(",", parameterNames);

                    // Query to get order details from oc_order table
                    string orderQuery = "SELECT * FROM oc_order WHERE order_id IN (" + inClause + ")";
                    using (MySqlCommand orderCommand = new MySqlCommand(orderQuery, GlobalConnection.MySqlConnection))
                    {
                        for (int i = 0; i < orderIds.Count; i++)
                        {
                            orderCommand.Parameters.AddWithValue(parameterNames[i], orderIds[i]);
                        }
                        using (MySqlDataAdapter orderDataAdapter = new MySqlDataAdapter(orderCommand))
                        {
                            orderDataAdapter.Fill(orderData);
                        }
                    }

                    // Query to get order product details from oc_order_product table
                    string orderProductQuery = "SELECT * FROM oc_order_product WHERE order_id IN (" + inClause + ")";
                    // The same IN text gets its own parameter set on this second command; each
                    // command carries its own Parameters collection.
                    using (MySqlCommand orderProductCommand = new MySqlCommand(orderProductQuery, GlobalConnection.MySqlConnection))
                    {
                        for (int i = 0; i < orderIds.Count; i++)
                        {
                            orderProductCommand.Parameters.AddWithValue(parameterNames[i], orderIds[i]);
                        }
                        using (MySqlDataAdapter orderProductDataAdapter = new MySqlDataAdapter(orderProductCommand))
                        {
                            orderProductDataAdapter.Fill(orderProductData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error retrieving data: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    GlobalConnection.CloseConnection();
                }
            });

            // Also reached when the query above failed, since orderData is then still empty.
            if (orderData.Rows.Count == 0)
            {
                MessageBox.Show("No matching orders found in oc_order table.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Dialogs run on the UI thread; Excel generation and saving are offloaded.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel Files|*.xlsx",
                Title = "Save an Excel File",
                FileName = "order_details.xlsx"
            };

            // The save dialog runs on the UI thread; only building and writing the workbook moves
            // to the background.
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string filePath = saveFileDialog.FileName;

                await Task.Run(() =>
                {
                    try
                    {
                        using (ExcelPackage excelPackage = new ExcelPackage())
                        {
                            var worksheet = excelPackage.Workbook.Worksheets.Add("OrderDetails");

                            // Add headers
                            for (int col = 0; col < orderData.Columns.Count; col++)
                            {
                                // Header row 1 holds the order columns first, then the product
                                // columns. Example: with 40 order columns, the first product
                                // header goes in column 41. Both tables have an order_id column,
                                // so that header appears twice.
                                worksheet.Cells[1, col + 1].Value = orderData.Columns[col].ColumnName;
                                worksheet.Cells[1, col + 1].Style.Font.Bold = true;
                                worksheet.Cells[1, col + 1].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            }

                            for (int col = 0; col < orderProductData.Columns.Count; col++)
                            {
                                worksheet.Cells[1, orderData.Columns.Count + col + 1].Value = orderProductData.Columns[col].ColumnName;
                                worksheet.Cells[1, orderData.Columns.Count + col + 1].Style.Font.Bold = true;
                                worksheet.Cells[1, orderData.Columns.Count + col + 1].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                            }

                            // Add data rows and link orders to their products
                            int rowIndex = 2;
                            // Writes one sheet row per product line, repeating the order's columns
                            // beside each product. An order with 3 products fills 3 rows, and an
                            // order with no products produces no row.
                            foreach (DataRow orderRow in orderData.Rows)
                            {
                                // Select filters the in-memory product table with a DataTable
                                // expression. The id is placed unquoted in the expression text,
                                // which matches a numeric order_id column.
                                string orderId = orderRow["order_id"].ToString();

                                // Filter rows in orderProductData for the current order
                                DataRow[] productRows = orderProductData.Select("order_id = " + orderId);
                                foreach (DataRow productRow in productRows)
                                {
                                    // Add order row
                                    for (int col = 0; col < orderData.Columns.Count; col++)
                                    {
                                        worksheet.Cells[rowIndex, col + 1].Value = orderRow[col];
                                        worksheet.Cells[rowIndex, col + 1].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                                    }

                                    // Add product row
                                    for (int col = 0; col < orderProductData.Columns.Count; col++)
                                    {
                                        worksheet.Cells[rowIndex, orderData.Columns.Count + col + 1].Value = productRow[col];
                                        worksheet.Cells[rowIndex, orderData.Columns.Count + col + 1].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                                    }

                                    rowIndex++;
                                }
                            }

                            // Save file
                            FileInfo excelFile = new FileInfo(filePath);
                            // SaveAs writes the workbook to the chosen path, replacing an existing
                            // file of that name.
                            excelPackage.SaveAs(excelFile);
                        }
                        MessageBox.Show("Order details exported to Excel successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error exporting to Excel: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });
            }
        }

        private void Button5_Click(object sender, EventArgs e)
        {
            // Calls the async void export without awaiting it; the export's own try/catch blocks
            // report its errors.
            ExportOrderDetailsToExcelAsync();
        }

        /// <summary>
        /// The designer's component container, disposed in Dispose when the form is disposed.
        /// </summary>
        private IContainer components = null;
        private ComboBox comboBox1;
        private Label label3;
        private GroupBox groupBox1;
        private Label label4;
        private TextBox textBox1;
        private Label label2;
        private Label label1;
        private TextBox textBox2;
        private ComboBox comboBox2;
        private DateTimePicker dateTimePicker2;
        private DateTimePicker dateTimePicker1;
        private Label label5;
        private Label label6;
        private TextBox textBox3;
        private Label label7;
        private Button button3;
        private BackgroundWorker backgroundWorker2;
        private Label label8;
        private Button Button2;
        private CheckBox checkBox1;
        private Button button1;
        private ComboBox comboBox3;
        private Button button4;
        private Label label9;
        /// <summary>
        /// dataGridView1 is public, so code outside this form can reach the grid.
        /// </summary>
        public DataGridView dataGridView1;
        private TableLayoutPanel tableLayoutPanel1;
        private Button button5;
        /// <summary>
        /// The sec column uses the strings "True"/"False" as its checked values; Convert.ToBoolean
        /// reads them in the selection tests of Button2_Click and Button4_Click.
        /// </summary>
        private DataGridViewCheckBoxColumn sec;
        private DataGridViewButtonColumn goster;
        private DataGridViewButtonColumn duzenle;
        private DataGridViewTextBoxColumn order_id;
        private DataGridViewTextBoxColumn firstname_lastname;
        /// <summary>
        /// This column holds the status display name, which Button4_Click converts back to an id
        /// through orderStatusDictionary.
        /// </summary>
        private DataGridViewTextBoxColumn order_status_id;
        private DataGridViewTextBoxColumn total;
        private DataGridViewTextBoxColumn date_added;
        private DataGridViewTextBoxColumn date_modified;
        private DataGridViewTextBoxColumn sehir;
        private DataGridViewTextBoxColumn telefon;
        private DataGridViewTextBoxColumn odeme_sekli;
        private DataGridViewTextBoxColumn kargo;

        /// <summary>
        /// Disposes the designer components before the base form cleans up its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: it creates every control and column, places the filter inputs in a
        /// 7-column table and hides the duzenle column. It also attaches the handlers used above,
        /// for Load, FormClosed, the five buttons, the select-all checkbox, the grid's cell-content
        /// click and the worker's DoWork.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Site_siparisleri));
            this.comboBox1 = new ComboBox();
            this.label3 = new Label();
            this.groupBox1 = new GroupBox();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.label4 = new Label();
            this.textBox1 = new TextBox();
            this.comboBox2 = new ComboBox();
            this.label1 = new Label();
            this.textBox3 = new TextBox();
            this.label7 = new Label();
            this.label6 = new Label();
            this.textBox2 = new TextBox();
            this.label2 = new Label();
            this.label5 = new Label();
            this.dateTimePicker1 = new DateTimePicker();
            this.dateTimePicker2 = new DateTimePicker();
            this.button3 = new Button();
            this.dataGridView1 = new DataGridView();
            this.sec = new DataGridViewCheckBoxColumn();
            this.goster = new DataGridViewButtonColumn();
            this.duzenle = new DataGridViewButtonColumn();
            this.order_id = new DataGridViewTextBoxColumn();
            this.firstname_lastname = new DataGridViewTextBoxColumn();
            this.order_status_id = new DataGridViewTextBoxColumn();
            this.total = new DataGridViewTextBoxColumn();
            this.date_added = new DataGridViewTextBoxColumn();
            this.date_modified = new DataGridViewTextBoxColumn();
            this.sehir = new DataGridViewTextBoxColumn();
            this.telefon = new DataGridViewTextBoxColumn();
            this.odeme_sekli = new DataGridViewTextBoxColumn();
            this.kargo = new DataGridViewTextBoxColumn();
            this.backgroundWorker2 = new BackgroundWorker();
            this.label8 = new Label();
            this.Button2 = new Button();
            this.checkBox1 = new CheckBox();
            this.button1 = new Button();
            this.comboBox3 = new ComboBox();
            this.button4 = new Button();
            this.label9 = new Label();
            this.button5 = new Button();
            this.groupBox1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBox1
            // 
            this.comboBox1.Anchor = AnchorStyles.None;
            this.comboBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(152, 29);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(144, 26);
            this.comboBox1.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.Anchor = AnchorStyles.None;
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(162, 3);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(124, 17);
            this.label3.TabIndex = 6;
            this.label3.Text = "Sipariş Durumu";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tableLayoutPanel1);
            this.groupBox1.Controls.Add(this.button3);
            this.groupBox1.Dock = DockStyle.Top;
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1284, 100);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Filtre";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.tableLayoutPanel1.CellBorderStyle = TableLayoutPanelCellBorderStyle.InsetDouble;
            this.tableLayoutPanel1.ColumnCount = 7;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 167F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 223F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 209F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 113F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 109F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166F));
            this.tableLayoutPanel1.Controls.Add(this.label4, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBox1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.comboBox2, 6, 1);
            this.tableLayoutPanel1.Controls.Add(this.label1, 6, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBox3, 5, 1);
            this.tableLayoutPanel1.Controls.Add(this.label3, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.label7, 5, 0);
            this.tableLayoutPanel1.Controls.Add(this.comboBox1, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.label6, 4, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBox2, 4, 1);
            this.tableLayoutPanel1.Controls.Add(this.label2, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label5, 3, 0);
            this.tableLayoutPanel1.Controls.Add(this.dateTimePicker1, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.dateTimePicker2, 3, 1);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(8, 30);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1128, 64);
            this.tableLayoutPanel1.TabIndex = 21;
            // 
            // label4
            // 
            this.label4.Anchor = AnchorStyles.None;
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(27, 3);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(87, 17);
            this.label4.TabIndex = 7;
            this.label4.Text = "Sipariş No";
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.None;
            this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(9, 30);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(123, 24);
            this.textBox1.TabIndex = 8;
            // 
            // comboBox2
            // 
            this.comboBox2.Anchor = AnchorStyles.None;
            this.comboBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Location = new System.Drawing.Point(993, 29);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(133, 26);
            this.comboBox2.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.None;
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(1028, 3);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 17);
            this.label1.TabIndex = 13;
            this.label1.Text = "Müşteri";
            // 
            // textBox3
            // 
            this.textBox3.Anchor = AnchorStyles.None;
            this.textBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox3.Location = new System.Drawing.Point(871, 30);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new System.Drawing.Size(96, 24);
            this.textBox3.TabIndex = 18;
            // 
            // label7
            // 
            this.label7.Anchor = AnchorStyles.None;
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(873, 3);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(93, 17);
            this.label7.TabIndex = 17;
            this.label7.Text = "Maks.Tutar";
            // 
            // label6
            // 
            this.label6.Anchor = AnchorStyles.None;
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(763, 3);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(84, 17);
            this.label6.TabIndex = 16;
            this.label6.Text = "Min. Tutar";
            // 
            // textBox2
            // 
            this.textBox2.Anchor = AnchorStyles.None;
            this.textBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox2.Location = new System.Drawing.Point(757, 30);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(96, 24);
            this.textBox2.TabIndex = 12;
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.None;
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(369, 3);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(107, 17);
            this.label2.TabIndex = 14;
            this.label2.Text = "Sipariş Tarihi";
            // 
            // label5
            // 
            this.label5.Anchor = AnchorStyles.None;
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(569, 3);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(144, 17);
            this.label5.TabIndex = 15;
            this.label5.Text = "Değiştirilme Tarihi";
            // 
            // dateTimePicker1
            // 
            this.dateTimePicker1.Anchor = AnchorStyles.None;
            this.dateTimePicker1.Checked = false;
            this.dateTimePicker1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dateTimePicker1.Location = new System.Drawing.Point(322, 30);
            this.dateTimePicker1.Name = "dateTimePicker1";
            this.dateTimePicker1.ShowCheckBox = true;
            this.dateTimePicker1.Size = new System.Drawing.Size(200, 24);
            this.dateTimePicker1.TabIndex = 9;
            // 
            // dateTimePicker2
            // 
            this.dateTimePicker2.Anchor = AnchorStyles.None;
            this.dateTimePicker2.Checked = false;
            this.dateTimePicker2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dateTimePicker2.Location = new System.Drawing.Point(541, 30);
            this.dateTimePicker2.Name = "dateTimePicker2";
            this.dateTimePicker2.ShowCheckBox = true;
            this.dateTimePicker2.Size = new System.Drawing.Size(200, 24);
            this.dateTimePicker2.TabIndex = 10;
            // 
            // button3
            // 
            this.button3.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.button3.Font = new System.Drawing.Font("Microsoft Sans Serif", 21.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button3.Location = new System.Drawing.Point(1142, 29);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(136, 65);
            this.button3.TabIndex = 20;
            this.button3.Text = "Listele";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.Button3_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.White;
            this.dataGridView1.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.Control;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.sec,
            this.goster,
            this.duzenle,
            this.order_id,
            this.firstname_lastname,
            this.order_status_id,
            this.total,
            this.date_added,
            this.date_modified,
            this.sehir,
            this.telefon,
            this.odeme_sekli,
            this.kargo});
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.DarkSalmon;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.Dock = DockStyle.Top;
            this.dataGridView1.EditMode = DataGridViewEditMode.EditOnEnter;
            this.dataGridView1.Location = new System.Drawing.Point(0, 100);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dataGridView1.Size = new System.Drawing.Size(1284, 282);
            this.dataGridView1.TabIndex = 9;
            this.dataGridView1.CellContentClick += new DataGridViewCellEventHandler(this.DataGridView1_CellContentClick);
            // 
            // sec
            // 
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.NullValue = "True";
            this.sec.DefaultCellStyle = dataGridViewCellStyle3;
            this.sec.FalseValue = "False";
            this.sec.FillWeight = 25.2F;
            this.sec.HeaderText = "Seç";
            this.sec.Name = "sec";
            this.sec.TrueValue = "True";
            // 
            // goster
            // 
            this.goster.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
            dataGridViewCellStyle4.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.goster.DefaultCellStyle = dataGridViewCellStyle4;
            this.goster.FillWeight = 25.2F;
            this.goster.HeaderText = "Göster";
            this.goster.Name = "goster";
            this.goster.Resizable = DataGridViewTriState.True;
            this.goster.SortMode = DataGridViewColumnSortMode.Automatic;
            this.goster.Width = 5;
            // 
            // duzenle
            // 
            this.duzenle.HeaderText = "Düzenle";
            this.duzenle.Name = "duzenle";
            this.duzenle.Visible = false;
            // 
            // order_id
            // 
            this.order_id.FillWeight = 100.7334F;
            this.order_id.HeaderText = "Sipariş No";
            this.order_id.Name = "order_id";
            this.order_id.ReadOnly = true;
            // 
            // firstname_lastname
            // 
            this.firstname_lastname.FillWeight = 100.7334F;
            this.firstname_lastname.HeaderText = "Müşteri";
            this.firstname_lastname.Name = "firstname_lastname";
            this.firstname_lastname.ReadOnly = true;
            // 
            // order_status_id
            // 
            dataGridViewCellStyle5.NullValue = "True";
            this.order_status_id.DefaultCellStyle = dataGridViewCellStyle5;
            this.order_status_id.FillWeight = 100.7334F;
            this.order_status_id.HeaderText = "Durum";
            this.order_status_id.Name = "order_status_id";
            this.order_status_id.ReadOnly = true;
            this.order_status_id.Resizable = DataGridViewTriState.True;
            // 
            // total
            // 
            this.total.FillWeight = 100.7334F;
            this.total.HeaderText = "Tutarı";
            this.total.Name = "total";
            this.total.ReadOnly = true;
            // 
            // date_added
            // 
            this.date_added.FillWeight = 100.7334F;
            this.date_added.HeaderText = "SiparişTarihi";
            this.date_added.Name = "date_added";
            this.date_added.ReadOnly = true;
            // 
            // date_modified
            // 
            this.date_modified.FillWeight = 100.7334F;
            this.date_modified.HeaderText = "Düzenlenme Tarihi";
            this.date_modified.Name = "date_modified";
            this.date_modified.ReadOnly = true;
            // 
            // sehir
            // 
            this.sehir.HeaderText = "Şehir";
            this.sehir.Name = "sehir";
            this.sehir.ReadOnly = true;
            // 
            // telefon
            // 
            this.telefon.HeaderText = "Telefon";
            this.telefon.Name = "telefon";
            this.telefon.ReadOnly = true;
            // 
            // odeme_sekli
            // 
            this.odeme_sekli.HeaderText = "Ödeme Şekli";
            this.odeme_sekli.Name = "odeme_sekli";
            this.odeme_sekli.ReadOnly = true;
            // 
            // kargo
            // 
            this.kargo.HeaderText = "Kargo";
            this.kargo.Name = "kargo";
            // 
            // backgroundWorker2
            // 
            this.backgroundWorker2.DoWork += new DoWorkEventHandler(this.BackgroundWorker2_DoWork);
            // 
            // label8
            // 
            this.label8.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new System.Drawing.Point(994, 385);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(278, 20);
            this.label8.TabIndex = 10;
            this.label8.Text = "Son 100 Sipariş Listelenmektedir.";
            // 
            // Button2
            // 
            this.Button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Button2.Location = new System.Drawing.Point(257, 390);
            this.Button2.Name = "Button2";
            this.Button2.Size = new System.Drawing.Size(123, 23);
            this.Button2.TabIndex = 11;
            this.Button2.Text = "Kargo Fişi Yazdır";
            this.Button2.UseVisualStyleBackColor = true;
            this.Button2.Click += new EventHandler(this.Button2_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBox1.Location = new System.Drawing.Point(8, 389);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(121, 22);
            this.checkBox1.TabIndex = 12;
            this.checkBox1.Text = "Tümünü Seç";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new EventHandler(this.CheckBox1_CheckedChanged);
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(128, 390);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(123, 23);
            this.button1.TabIndex = 13;
            this.button1.Text = "Gönderici Bilgileri";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.Button1_Click);
            // 
            // comboBox3
            // 
            this.comboBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox3.FormattingEnabled = true;
            this.comboBox3.Location = new System.Drawing.Point(546, 390);
            this.comboBox3.Name = "comboBox3";
            this.comboBox3.Size = new System.Drawing.Size(129, 21);
            this.comboBox3.TabIndex = 14;
            // 
            // button4
            // 
            this.button4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button4.Location = new System.Drawing.Point(681, 389);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(123, 23);
            this.button4.TabIndex = 15;
            this.button4.Text = "Güncelle";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new EventHandler(this.Button4_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(386, 394);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(154, 13);
            this.label9.TabIndex = 16;
            this.label9.Text = "Sipariş Durumu Güncelle :";
            // 
            // button5
            // 
            this.button5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button5.Location = new System.Drawing.Point(810, 389);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(123, 23);
            this.button5.TabIndex = 17;
            this.button5.Text = "Excel 'e Aktar";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new EventHandler(this.Button5_Click);
            // 
            // Site_siparisleri
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(1284, 845);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.comboBox3);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.Button2);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Site_siparisleri";
            this.Text = "Site Siparişlerim";
            this.WindowState = FormWindowState.Maximized;
            this.FormClosed += new FormClosedEventHandler(this.Site_siparisleri_FormClosed);
            this.Load += new EventHandler(this.Site_siparisleri_Load);
            this.groupBox1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
