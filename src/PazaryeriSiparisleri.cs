/*
 * Provides an abstract marketplace orders window. Subclasses return the stores, fetch orders for a
 * store, date range and status, and turn one order into a one-line summary and a detail text. On
 * load the store combo box is filled. The fetch button clears the list, queries with whole-day
 * date bounds and the chosen status, and wraps each order in a row labelled with its summary.
 * Selecting a row shows that order's detail text. Stores and orders travel as object, so each
 * subclass casts them back to its own marketplace types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Pazaryeri siparişleri penceresi: mağaza, tarih aralığı ve durum seçilir; siparişler (paket
    /// başına bir kayıt) listelenir, seçilen siparişin özeti yanda gösterilir.
    /// </summary>
    public abstract class PazaryeriSiparisleriFormu : Form
    {
        protected readonly ComboBox cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        protected readonly ComboBox cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        protected readonly DateTimePicker dtBaslangic = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today.AddDays(-30) };
        protected readonly DateTimePicker dtBitis = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        protected readonly Button btnGetir = new Button { Text = "Siparişleri Getir", AutoSize = true };
        protected readonly ListBox lstSiparisler = new ListBox { Dock = DockStyle.Left, Width = 380 };
        protected readonly TextBox txtDetay = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
        protected readonly Label lblDurum = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };

        /// <summary>
        /// List entry pairing an order with its precomputed summary. The ListBox shows ToString, so
        /// Ozet runs once per order at fetch time.
        /// </summary>
        private sealed class Satir
        {
            public object Siparis;
            public string Metin;
            public override string ToString() => Metin;
        }

        /// <summary>
        /// The durumlar values follow "(Tümü)" at index 0 and are passed to SiparislerAsync exactly
        /// as listed.
        /// </summary>
        protected PazaryeriSiparisleriFormu(string baslik, params string[] durumlar)
        {
            Text = baslik + " Siparişleri";
            Size = new Size(1000, 620);
            StartPosition = FormStartPosition.CenterScreen;
            cmbDurum.Items.Add("(Tümü)");
            cmbDurum.Items.AddRange(durumlar);
            cmbDurum.SelectedIndex = 0;
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            ust.Controls.AddRange(new Control[] { new Label { Text = "Mağaza", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, cmbMagaza,
                dtBaslangic, dtBitis, new Label { Text = "Durum", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, cmbDurum, btnGetir, lblDurum });
            // The Fill box is added first and the top bar last, so the top bar and the left list
            // dock before the detail box takes the remaining space.
            Controls.Add(txtDetay);
            Controls.Add(lstSiparisler);
            Controls.Add(ust);
            Load += async (s, e) => await MagazalariYukleAsync();
            btnGetir.Click += async (s, e) => await SiparisleriGetirAsync();
            // Formatla runs on each selection change. When the list is cleared there is no
            // selected row, which empties the detail box.
            lstSiparisler.SelectedIndexChanged += (s, e) =>
                txtDetay.Text = lstSiparisler.SelectedItem is Satir r ? Formatla(r.Siparis) : "";
        }

        /// <summary>
        /// The returned store objects go into the combo box, so their ToString is what the user
        /// sees.
        /// </summary>
        protected abstract Task<IEnumerable<object>> MagazalarAsync();
        protected abstract Task<IEnumerable<object>> SiparislerAsync(object magaza, DateTime baslangic, DateTime bitis, string durum);
        protected abstract string Formatla(object siparis);
        protected abstract string Ozet(object siparis);

        private async Task MagazalariYukleAsync()
        {
            try
            {
                cmbMagaza.Items.Clear();
                // The combo box is refilled on each load. The first store is preselected when any
                // exist; an empty list leaves nothing selected, and fetching then does nothing.
                cmbMagaza.Items.AddRange((await MagazalarAsync()).ToArray());
                if (cmbMagaza.Items.Count > 0) cmbMagaza.SelectedIndex = 0;
                lblDurum.Text = cmbMagaza.Items.Count + " mağaza";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Mağazalar alınamadı: " + ex.Message;
            }
        }

        public async Task SiparisleriGetirAsync()
        {
            // No selected store means no fetch; this covers an empty or failed store load.
            if (cmbMagaza.SelectedItem == null) return;
            btnGetir.Enabled = false;
            lstSiparisler.Items.Clear();
            txtDetay.Clear();
            lblDurum.Text = "Siparişler çekiliyor...";
            try
            {
                // Index 0, "(Tümü)", is passed as an empty string; any other choice is passed as
                // its text.
                string durum = cmbDurum.SelectedIndex > 0 ? cmbDurum.SelectedItem.ToString() : "";
                // The bounds cover whole days. For example, 01.05 to 31.05 becomes 01.05 00:00:00
                // through 31.05 23:59:59.9999999, the last tick before midnight.
                var siparisler = (await SiparislerAsync(cmbMagaza.SelectedItem, dtBaslangic.Value.Date, dtBitis.Value.Date.AddDays(1).AddTicks(-1), durum)).ToList();
                foreach (var s in siparisler) lstSiparisler.Items.Add(new Satir { Siparis = s, Metin = Ozet(s) });
                lblDurum.Text = siparisler.Count + " sipariş";
            }
            catch (Exception ex)
            {
                // The error text goes to the detail box because the status label only shows
                // "Hata".
                lblDurum.Text = "Hata";
                txtDetay.Text = ex.Message;
            }
            finally { btnGetir.Enabled = true; }
        }
    }

    public class N11Siparisler : PazaryeriSiparisleriFormu
    {
        private readonly N11SiparisCek _cek = new N11SiparisCek();

        /// <summary>
        /// N11 statuses are offered and passed as these English words.
        /// </summary>
        public N11Siparisler() : base("N11", "Created", "Picking", "Shipped", "Cancelled", "Delivered", "Unpacked", "UnSupplied") { }

        /// <summary>
        /// Stores are listed with the shared token from GlobalSettings.
        /// </summary>
        protected override async Task<IEnumerable<object>> MagazalarAsync() => await _cek.MagazalariGetirAsync(GlobalSettings.Token);

        protected override async Task<IEnumerable<object>> SiparislerAsync(object magaza, DateTime baslangic, DateTime bitis, string durum)
            => await _cek.SiparisleriGetirAsync((N11MagazaItem)magaza, baslangic, bitis, durum);

        protected override string Formatla(object siparis) => N11SiparisCek.SiparisFormatla((N11SiparisItem)siparis);

        protected override string Ozet(object siparis)
        {
            var s = (N11SiparisItem)siparis;
            // Summary: date, order number, Turkish status text and the total with two decimals
            // plus " TL".
            return s.OrderDate.ToString("dd.MM.yyyy HH:mm") + "  " + s.OrderNumber + "  " + N11SiparisCek.SiparisDurumunuTurkcelestir(s.Status) + "  " + s.TotalPrice.ToString("N2") + " TL";
        }
    }

    public class PazaramaSiparisler : PazaryeriSiparisleriFormu
    {
        private readonly PazaramaSiparisCek _cek = new PazaramaSiparisCek();

        /// <summary>
        /// Pazarama statuses are listed as numeric codes in text form and passed on unchanged.
        /// </summary>
        public PazaramaSiparisler() : base("Pazarama", "3", "12", "5", "11", "6", "7", "10") { }

        protected override async Task<IEnumerable<object>> MagazalarAsync() => await _cek.MagazalariGetirAsync(GlobalSettings.Token);

        protected override async Task<IEnumerable<object>> SiparislerAsync(object magaza, DateTime baslangic, DateTime bitis, string durum)
            => await _cek.SiparisleriGetirAsync((PazaramaMagazaItem)magaza, baslangic, bitis, durum);

        protected override string Formatla(object siparis) => PazaramaSiparisCek.SiparisFormatla((PazaramaSiparisItem)siparis);

        protected override string Ozet(object siparis)
        {
            var s = (PazaramaSiparisItem)siparis;
            // Same summary layout as the N11 form, built from PazaramaSiparisItem fields.
            return s.OrderDate.ToString("dd.MM.yyyy HH:mm") + "  " + s.OrderNumber + "  " + PazaramaSiparisCek.SiparisDurumunuTurkcelestir(s.Status) + "  " + s.TotalPrice.ToString("N2") + " TL";
        }
    }
}
