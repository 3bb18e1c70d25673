using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// opencartdb.sqlite'taki bir ayar tablosunu tabloda gösterir; satırlar eklenip düzeltilip
    /// silinir, "Kaydet" ile tabloya yazılır.
    /// </summary>
    public class AyarTablosuFormu : Form
    {
        private const string Baglanti = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
        private readonly string _tablo;
        private readonly DataGridView dataGridView1 = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly Button btnKaydet = new Button { Text = "Kaydet", Dock = DockStyle.Bottom, Height = 32 };
        private SQLiteDataAdapter _adaptor;
        private DataTable _veri;

        public AyarTablosuFormu(string baslik, string tablo)
        {
            _tablo = tablo;
            Text = baslik;
            Size = new Size(900, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(dataGridView1);
            Controls.Add(btnKaydet);
            btnKaydet.Click += (s, e) => Kaydet();
            Load += (s, e) => Yukle();
        }

        private void Yukle()
        {
            _adaptor = new SQLiteDataAdapter("SELECT * FROM " + _tablo, Baglanti);
            new SQLiteCommandBuilder(_adaptor);
            _veri = new DataTable();
            _adaptor.Fill(_veri);
            // The rows live in the grid itself, each saved one with its DataRow in Tag: Mono's grid, bound to a
            // DataTable, throws when a cell of its new row is left (Tab, Enter or a click), which ended the program.
            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();
            foreach (DataColumn s in _veri.Columns) dataGridView1.Columns.Add(s.ColumnName, s.ColumnName);
            foreach (DataRow r in _veri.Rows) dataGridView1.Rows[dataGridView1.Rows.Add(r.ItemArray)].Tag = r;
            if (dataGridView1.Columns.Contains("id")) dataGridView1.Columns["id"].ReadOnly = true;
        }

        private void Kaydet()
        {
            try
            {
                dataGridView1.EndEdit();
                // The table is rebuilt from the grid on each save, also after a save that failed.
                _veri.RejectChanges();
                var kalan = new System.Collections.Generic.HashSet<DataRow>();
                foreach (DataGridViewRow g in dataGridView1.Rows)
                {
                    if (g.IsNewRow) continue;
                    object[] degerler = g.Cells.Cast<DataGridViewCell>().Select(h => string.IsNullOrWhiteSpace(Convert.ToString(h.Value)) ? DBNull.Value : h.Value).ToArray();
                    // A row that the grid added and the user left empty (Enter in the last cell adds one) is not saved.
                    if (!(g.Tag is DataRow r)) { if (degerler.Any(v => v != DBNull.Value)) _veri.Rows.Add(degerler); continue; }
                    kalan.Add(r);
                    for (int i = 0; i < degerler.Length; i++)
                        if (Convert.ToString(r[i]) != Convert.ToString(degerler[i])) r[i] = degerler[i];
                }
                foreach (DataRow r in _veri.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Added && !kalan.Contains(r)).ToList()) r.Delete();
                int adet = _adaptor.Update(_veri);
                MessageBox.Show(adet + " satır kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Yukle();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kaydedilemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>Mağazaların çalışacağı tedarikçiler ve kritik stok eşikleri.</summary>
    public class Magaza_tedarikci_secimi : AyarTablosuFormu
    {
        public Magaza_tedarikci_secimi() : base("Mağaza - Tedarikçi Seçimi", "magaza_tedarikci_secimi") { }
    }

    /// <summary>Kâr oranları (kategori, marka, aralıklı ve sabit).</summary>
    public class Karoranlari : AyarTablosuFormu
    {
        public Karoranlari() : base("Kâr Oranları", "karoranlari") { }
    }

    /// <summary>Ürün kodu değiştirme ayarları (ön kod, arka kod, rastgele barkod).</summary>
    public class Kod_ekle_degistir : AyarTablosuFormu
    {
        public Kod_ekle_degistir() : base("Kod Ekle / Değiştir", "kod_degistir_ayarlari") { }
    }

    /// <summary>Mağazaların kargo firması.</summary>
    public class Kargo_sec : AyarTablosuFormu
    {
        public Kargo_sec() : base("Kargo Seçimi", "kargo_secim") { }
    }

    /// <summary>Mağazaların abonelik bitişine kalan günler (sunucunun mağaza listelerinden).</summary>
    public class Sure_ekle_uzat : Form
    {
        private readonly TextBox txtOzet = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public Sure_ekle_uzat()
        {
            Text = "Süre Ekle / Uzat";
            Size = new Size(600, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(txtOzet);
            Load += async (s, e) => txtOzet.Text = await new MagazaDataReader().FetchMagazaDetailsAsync();
        }
    }

    /// <summary>Hepsiburada mağazaları: kayıtlı mağazalar ve yeni mağaza ekleme.</summary>
    public class Hepsiburada_magaza_ekle : PazaryeriMagazaEkleFormu
    {
        public Hepsiburada_magaza_ekle()
            : base("Hepsiburada", "hepsiburada", "magaza_adi|Mağaza Adı", "magaza_id|Merchant ID", "servis_anahtari|Servis Anahtarı") { }
    }
}
