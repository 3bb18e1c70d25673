/*
 * Loads the preferred sender record into six text boxes when the form opens. On save, it clears
 * the visibility flag on every stored row and inserts the trimmed fields as a new visible row,
 * both in one transaction. Old rows are kept with gorunsun = 0, so the table grows by one row per
 * save.
 */
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Kargo fişinde gönderen olarak basılan bilgi (gonderici_bilgileri tablosu; Site_siparisleri
    /// fişte gorunsun = 1 olan satırı okur). Kaydedilen bilgi fişte görünen tek satır olur.
    /// </summary>
    public partial class Gonderici_bilgileri : Form
    {
        /// <summary>
        /// WAL lets this form read while another connection writes, and BusyTimeout makes a command
        /// on a locked database wait up to 15 seconds before it fails.
        /// </summary>
        private const string ConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        public Gonderici_bilgileri()
        {
            InitializeComponent();
            // Oku is hooked to Load rather than called here, so it runs after InitializeComponent
            // has created the text boxes.
            Load += (s, e) => Oku();
            btnKaydet.Click += (s, e) => Kaydet();
        }

        private void Oku()
        {
            using (var conn = new SQLiteConnection(ConnStr))
            {
                conn.Open();
                // The sort prefers a visible row, then the highest id: with rows (id 3, gorunsun
                // 0) and (id 2, gorunsun 1), id 2 is shown, and if no row is visible the newest
                // one is.
                using (var cmd = new SQLiteCommand("SELECT gonderen, adres, il, ilce, telefon, ek_bilgi FROM gonderici_bilgileri ORDER BY gorunsun DESC, id DESC LIMIT 1", conn))
                using (var r = cmd.ExecuteReader())
                {
                    // An empty table leaves every box blank.
                    if (!r.Read()) return;
                    txtGonderen.Text = r["gonderen"].ToString();
                    txtAdres.Text = r["adres"].ToString();
                    txtIl.Text = r["il"].ToString();
                    txtIlce.Text = r["ilce"].ToString();
                    txtTelefon.Text = r["telefon"].ToString();
                    txtEkBilgi.Text = r["ek_bilgi"].ToString();
                }
            }
        }

        private void Kaydet()
        {
            // Only the sender name is required; the other five fields may be saved empty.
            if (string.IsNullOrWhiteSpace(txtGonderen.Text))
            {
                MessageBox.Show("Gönderen adı boş olamaz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var conn = new SQLiteConnection(ConnStr))
            {
                conn.Open();
                // Both statements share this transaction; if the insert throws, the uncommitted
                // transaction is disposed and the UPDATE is rolled back, so the previously visible
                // row stays visible.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand("UPDATE gonderici_bilgileri SET gorunsun = 0", conn, tx))
                        cmd.ExecuteNonQuery();
                    using (var cmd = new SQLiteCommand("INSERT INTO gonderici_bilgileri (gonderen, adres, il, ilce, telefon, ek_bilgi, gorunsun) VALUES (@g, @a, @il, @ilce, @t, @e, 1)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@g", txtGonderen.Text.Trim());
                        cmd.Parameters.AddWithValue("@a", txtAdres.Text.Trim());
                        cmd.Parameters.AddWithValue("@il", txtIl.Text.Trim());
                        cmd.Parameters.AddWithValue("@ilce", txtIlce.Text.Trim());
                        cmd.Parameters.AddWithValue("@t", txtTelefon.Text.Trim());
                        cmd.Parameters.AddWithValue("@e", txtEkBilgi.Text.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
            MessageBox.Show("Gönderici bilgileri kaydedildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private TextBox txtGonderen, txtAdres, txtIl, txtIlce, txtTelefon, txtEkBilgi;
        private Button btnKaydet;

        private void InitializeComponent()
        {
            var tablo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            TextBox Alan(string baslik, bool cokSatir = false)
            {
                var t = new TextBox { Dock = DockStyle.Fill, Multiline = cokSatir, Height = cokSatir ? 60 : 23 };
                tablo.Controls.Add(new Label { Text = baslik, AutoSize = true, Anchor = AnchorStyles.Left });
                tablo.Controls.Add(t);
                return t;
            }
            txtGonderen = Alan("Gönderen");
            txtAdres = Alan("Adres", true);
            txtIl = Alan("İl");
            txtIlce = Alan("İlçe");
            txtTelefon = Alan("Telefon");
            txtEkBilgi = Alan("Ek Bilgi", true);
            btnKaydet = new Button { Name = "btnKaydet", Text = "Kaydet", Width = 100 };
            tablo.Controls.Add(new Label());
            tablo.Controls.Add(btnKaydet);
            Controls.Add(tablo);
            Text = "Gönderici Bilgileri";
            ClientSize = new System.Drawing.Size(460, 330);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
