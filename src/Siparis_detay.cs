/*
 * A code-built dialog shows one store order. LoadOrderDetails reads the order header, joined with
 * its status name, into a read-only text box, then reads the ordered products into a grid, with
 * amounts in Turkish currency format. Call it once after construction; a second call would append
 * the product rows again.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Site siparişinin ayrıntısı (Site_siparisleri "Göster"): müşteri, teslimat, ödeme ve kargo
    /// bilgisi ile siparişin ürünleri, mağazanın MySQL veritabanından.
    /// </summary>
    public partial class Siparis_detay : Form
    {
        private readonly TextBox txtBilgi = new TextBox { Dock = DockStyle.Top, Height = 190, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Its column names mirror the product query, but rows are added by position, so column
        /// order must match the values order.
        /// </summary>
        private readonly DataGridView dgvUrunler = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

        public Siparis_detay()
        {
            Text = "Sipariş Detayı";
            ClientSize = new System.Drawing.Size(720, 460);
            StartPosition = FormStartPosition.CenterParent;
            dgvUrunler.Columns.Add("model", "Model");
            dgvUrunler.Columns.Add("name", "Ürün");
            dgvUrunler.Columns.Add("quantity", "Adet");
            dgvUrunler.Columns.Add("price", "Fiyat");
            dgvUrunler.Columns.Add("total", "Toplam");
            // Both the Cancel dialog result and CancelButton close a modal dialog, by a click or
            // by Esc.
            var btnKapat = new Button { Text = "Kapat", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            CancelButton = btnKapat;
            // Docking runs from the last-added control back to the first: the button takes the
            // bottom, the text box the top, and the grid, added first, fills what remains.
            Controls.Add(dgvUrunler);
            Controls.Add(txtBilgi);
            Controls.Add(btnKapat);
        }

        public void LoadOrderDetails(string orderId)
        {
            // Formats C2 amounts Turkish style, so 1234.5 shows as 1.234,50 with the Turkish
            // currency symbol.
            var tr = new CultureInfo("tr-TR");
            // Both queries share one connection; the first reader is disposed before the second
            // command runs, because a MySQL connection allows only one open reader at a time.
            using (var conn = DbYardim.MySqlAc())
            {
                // The LEFT JOIN still finds an order whose status has no row; durum is then DBNull
                // and prints as empty, as do other null columns.
                using (var cmd = new MySqlCommand("SELECT o.*, s.name AS durum FROM oc_order o LEFT JOIN oc_order_status s ON s.order_status_id = o.order_status_id WHERE o.order_id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", orderId);
                    using (var r = cmd.ExecuteReader())
                    {
                        // For an unknown id, a message is shown and the method returns before the
                        // product query, so the grid stays empty.
                        if (!r.Read()) { txtBilgi.Text = "Sipariş bulunamadı: " + orderId; return; }
                        Text = "Sipariş Detayı - " + orderId;
                        var sb = new StringBuilder();
                        sb.AppendLine("Sipariş No: " + r["order_id"] + "    Durum: " + r["durum"] + "    Tarih: " + r["date_added"]);
                        sb.AppendLine("Müşteri: " + r["firstname"] + " " + r["lastname"] + "    Telefon: " + r["telephone"] + "    E-posta: " + r["email"]);
                        sb.AppendLine("Teslimat: " + r["shipping_firstname"] + " " + r["shipping_lastname"] + ", " + r["shipping_address_1"] + ", " + r["shipping_city"] + " / " + r["shipping_zone"]);
                        sb.AppendLine("Fatura şehri: " + r["payment_city"] + "    Ödeme: " + r["payment_method"] + "    Kargo: " + r["shipping_method"]);
                        sb.AppendLine("Toplam: " + Convert.ToDecimal(r["total"]).ToString("C2", tr));
                        sb.AppendLine("Not: " + r["comment"]);
                        // Bare \n becomes \r\n, and the \r\r that this creates from an existing
                        // \r\n is collapsed, so "a\r\n" becomes "a\r\r\n" and then "a\r\n".
                        txtBilgi.Text = sb.ToString().Replace("\n", Environment.NewLine).Replace("\r\r", "\r");
                    }
                }
                using (var cmd = new MySqlCommand("SELECT model, name, quantity, price, total FROM oc_order_product WHERE order_id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", orderId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            dgvUrunler.Rows.Add(r["model"], r["name"], r["quantity"], Convert.ToDecimal(r["price"]).ToString("C2", tr), Convert.ToDecimal(r["total"]).ToString("C2", tr));
                }
            }
        }
    }
}
