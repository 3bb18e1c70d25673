/*
 * Shows one of three log tables in a read-only grid, chosen from the menu. Each menu handler
 * passes a fixed query, ordered by id descending so the newest rows come first, to
 * LogTablosunuYukleAsync. That method clears the grid, runs the query through DbYardim.ArkaPlanda,
 * then binds the returned table.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Log_kayitlari : Form
    {
        public Log_kayitlari()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sorgu arka planda çalışır; ekran kilitlenmez.
        /// </summary>
        private async Task LogTablosunuYukleAsync(string query)
        {
            try
            {
                // Önceki tabloyu bir kere boşalt.
                dataGridView1.DataSource = null;

                DataTable gelen = await DbYardim.ArkaPlanda(() =>
                {
                    // Opens a new connection for each load, to a database file resolved against
                    // the working directory; the busy timeout lets the query wait up to 15 seconds
                    // for a lock held elsewhere.
                    using (SQLiteConnection bağlantı = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        bağlantı.Open();
                        using (SQLiteDataAdapter adaptör = new SQLiteDataAdapter(query, bağlantı))
                        {
                            DataTable tablo = new DataTable();
                            adaptör.Fill(tablo);
                            return tablo;
                        }
                    }
                });

                // If two loads overlap, the one that finishes last decides what the grid shows.
                dataGridView1.DataSource = gelen;
            }
            catch (Exception ex)
            {
                // On failure the grid stays empty, because it was cleared before the query ran.
                MessageBox.Show("Veritabanından veri yüklenirken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void SiparişDurumuKayıtlarıToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await LogTablosunuYukleAsync("SELECT siparis_no, durum, tarih FROM siparis_durumu_kayitlari ORDER BY id DESC");
        }

        private async void GirişKayıtlarıToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await LogTablosunuYukleAsync("SELECT durum, tarih FROM giris_kayitlari ORDER BY id DESC");
        }

        private async void kargoFişiKayıtlarıToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await LogTablosunuYukleAsync("SELECT siparis_no, yazdirma_kaydi, tarih FROM kargo_fisi_kayitlari ORDER BY id DESC");
        }
    }
}
