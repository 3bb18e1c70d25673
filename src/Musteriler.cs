/*
 * Loads the store's customer rows from MySQL into a read-only grid when the form opens. It then
 * reports either the row count or the error text in the bottom status label.
 */
using System;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Mağazanın (OpenCart MySQL) müşteri listesi, en yeni kayıt en üstte.</summary>
    public class Musteriler : Form
    {
        private DataGridView dataGridView1;
        private Label lblDurum;

        public Musteriler()
        {
            InitializeComponent();
            Load += async (s, e) =>
            {
                try
                {
                    // The DataTable is filled and its connection disposed inside the delegate, so
                    // the grid receives a finished table. The SQL column aliases become the grid's
                    // column headers.
                    dataGridView1.DataSource = await DbYardim.ArkaPlanda(() =>
                    {
                        var tablo = new DataTable();
                        using (var conn = DbYardim.MySqlAc())
                        using (var da = new MySqlDataAdapter(
                            "SELECT customer_id AS `No`, firstname AS `Ad`, lastname AS `Soyad`, email AS `E-posta`, telephone AS `Telefon`, date_added AS `Kayıt Tarihi` FROM oc_customer ORDER BY customer_id DESC", conn))
                            da.Fill(tablo);
                        return tablo;
                    });
                    // AllowUserToAddRows is false, so RowCount equals the number of customers,
                    // with no empty new-row counted.
                    lblDurum.Text = dataGridView1.RowCount + " müşteri";
                }
                catch (Exception ex)
                {
                    // Any failure, including a connection error, leaves the grid unbound and shows
                    // the message in the status label instead of throwing out of Load.
                    lblDurum.Text = "Müşteriler okunamadı: " + ex.Message;
                }
            };
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            this.lblDurum = new Label { Dock = DockStyle.Bottom, Height = 22, Text = "Müşteriler okunuyor..." };
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.lblDurum);
            this.ClientSize = new System.Drawing.Size(900, 500);
            this.Text = "Müşteriler";
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
