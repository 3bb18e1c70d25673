/*
 * Shows, for one XML feed, the products that were added or removed by hand, as returned by
 * XmlYayinServisi.SecimListesi. When the form loads, the list is read on a background thread and
 * cached in kayitlar. Doldur then filters that cached copy by the search box and rebuilds the
 * grid, storing each record's key in its row's Tag. The remove button takes the keys of the
 * selected rows, asks for confirmation, calls SecimSil in the background and reloads the whole
 * list. The button is disabled during each read or delete and is enabled again only after a
 * successful read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// Bir XML yayınında manuel olarak eklenen ve çıkarılan ürünlerin listesi.
    /// Elle çıkarılan bir ürünün geri eklenmesi = bu listeden kaldırmak; bir
    /// sonraki yayın güncellemesinde tedarikçisi otomatik listedeyse yine girer,
    /// değilse yayından düşer.
    public class Xml_secim_listesi : Form
    {
        /// <summary>
        /// Feed id passed to both service calls. It is fixed for the lifetime of the form.
        /// </summary>
        private readonly int yayinId;
        private readonly DataGridView tablo = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None
        };
        private readonly TextBox txtAra = new TextBox { Width = 260, Margin = new Padding(3, 4, 3, 3) };
        private readonly Label lblOzet = new Label { AutoSize = true, Margin = new Padding(12, 7, 3, 3), ForeColor = Color.DimGray };
        private readonly Button btnKaldir = new Button { Text = "Seçilenleri listeden kaldır", AutoSize = true, Margin = new Padding(3, 3, 8, 3) };
        /// <summary>
        /// Last list read from the service. Doldur filters this cached copy, so typing never
        /// re-reads, and the empty start lets Doldur run before the first read.
        /// </summary>
        private List<XmlYayinServisi.SecimKaydi> kayitlar = new List<XmlYayinServisi.SecimKaydi>();

        public Xml_secim_listesi(int yayinId, string yayinAdi)
        {
            this.yayinId = yayinId;
            Text = "XML Yayını — «" + yayinAdi + "»: elle eklenen ve çıkarılan ürünler";
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            Size = new Size(1000, 600);
            MinimumSize = new Size(640, 360);

            var ana = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10) };
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var ust = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 6) };
            ust.Controls.Add(new Label { Text = "Ara:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            ust.Controls.Add(txtAra);
            ust.Controls.Add(lblOzet);
            ana.Controls.Add(ust, 0, 0);
            ana.Controls.Add(tablo, 0, 1);

            var alt = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            alt.Controls.Add(btnKaldir);
            var aciklama = new Label
            {
                Text = "Listeden kaldırılan ürün elle seçimden çıkar: tedarikçisi otomatik listedeyse yine yayına girer, değilse yayından düşer. Değişiklik bir sonraki yayın güncellemesinde XML'e yansır.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 7, 3, 3)
            };
            alt.Controls.Add(aciklama);
            ana.Controls.Add(alt, 0, 2);
            Controls.Add(ana);
            // Limits the hint label's width so its long text wraps beside the button instead of
            // widening the row. For example, a 900-pixel panel with a 200-pixel button gives 650,
            // and the width never goes below 250.
            ana.SizeChanged += delegate
            {
                aciklama.MaximumSize = new Size(Math.Max(250, ana.ClientSize.Width - btnKaldir.Width - 50), 0);
            };

            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 12 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "tedarikci", HeaderText = "Tedarikçi", FillWeight = 20 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "kod", HeaderText = "Ürün kodu", FillWeight = 16 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "ad", HeaderText = "Ürün adı", FillWeight = 40 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "stok", HeaderText = "Stok", FillWeight = 7 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "fiyat", HeaderText = "Fiyat", FillWeight = 9 });
            tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "zaman", HeaderText = "Tarih", FillWeight = 14 });

            // Each keystroke re-filters only the cached list; no service call is made.
            txtAra.TextChanged += delegate { Doldur(); };
            btnKaldir.Click += async delegate { await KaldirAsync(); };
        }

        /// <summary>
        /// The async void override lets the form appear first and fill in when the read completes.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            await YukleAsync();
        }

        private async Task YukleAsync()
        {
            // If the read fails, the return skips re-enabling, so the button stays disabled and
            // nothing can be removed from a list that was never shown.
            btnKaldir.Enabled = false;
            lblOzet.Text = "Okunuyor…";
            try
            {
                // The service read runs off the UI thread. The await resumes on the UI thread, so
                // the controls can be updated afterwards.
                kayitlar = await Task.Run(() => XmlYayinServisi.SecimListesi(yayinId));
            }
            catch (Exception ex)
            {
                if (!IsDisposed) lblOzet.Text = "Liste okunamadı: " + ex.Message;
                return;
            }
            // The form may have closed while the read was running, and updating its disposed
            // controls would throw.
            if (IsDisposed) return;
            Doldur();
            btnKaldir.Enabled = true;
        }

        static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        private void Doldur()
        {
            // The query is trimmed and lower-cased with Turkish rules, the same as the fields it
            // is compared with. Typing "IŞIK" becomes "ışık" and matches a name like "Işık".
            string ara = txtAra.Text.Trim().ToLower(Tr);
            // An empty query keeps every record. Null fields are treated as empty text, so they
            // never match a non-empty query.
            var liste = kayitlar.Where(k => ara.Length == 0
                || (k.Tedarikci ?? "").ToLower(Tr).Contains(ara)
                || (k.UrunKodu ?? "").ToLower(Tr).Contains(ara)
                || (k.UrunAdi ?? "").ToLower(Tr).Contains(ara)).ToList();
            // Layout is suspended while all rows are cleared and re-added, then resumed once at
            // the end.
            tablo.SuspendLayout();
            tablo.Rows.Clear();
            foreach (XmlYayinServisi.SecimKaydi k in liste)
            {
                // Zaman is shown unchanged unless it exactly matches "yyyy-MM-dd HH:mm:ss". A
                // matching value is reshown day-first without seconds.
                string tarih = k.Zaman;
                DateTime dt;
                if (DateTime.TryParseExact(k.Zaman, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    tarih = dt.ToString("dd.MM.yyyy HH:mm", Tr);
                int satir = tablo.Rows.Add(k.Eklendi ? "✓ Eklendi" : "✗ Çıkarıldı",
                    k.Tedarikci, k.UrunKodu, k.UrunAdi, k.Stok, k.Fiyat, tarih);
                // The record key is kept in Tag so that KaldirAsync deletes by key rather than by
                // the visible cell text.
                tablo.Rows[satir].Tag = k.Anahtar;
                // The status cell is coloured green for added records and red for removed ones.
                tablo.Rows[satir].Cells["durum"].Style.ForeColor = k.Eklendi
                    ? Color.FromArgb(0, 120, 60) : Color.FromArgb(185, 40, 40);
            }
            tablo.ResumeLayout();
            // The totals count the whole list, not just the filtered rows. "gösterilen" is added
            // only when the filter hides rows; for example, 12 added and 3 removed with 4 matches
            // reads 12 · 3 · 4 shown.
            int eklenen = kayitlar.Count(k => k.Eklendi);
            lblOzet.Text = "Elle eklenen: " + eklenen.ToString("N0", Tr) + " · çıkarılan: "
                + (kayitlar.Count - eklenen).ToString("N0", Tr)
                + (liste.Count != kayitlar.Count ? " · gösterilen: " + liste.Count.ToString("N0", Tr) : "");
        }

        private async Task KaldirAsync()
        {
            // Selected rows whose Tag is missing or empty are ignored. An empty result leads to
            // the prompt below instead of a call to the service.
            var anahtarlar = tablo.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as string).Where(t => !string.IsNullOrEmpty(t)).ToList();
            if (anahtarlar.Count == 0)
            {
                MessageBox.Show(this, "Önce listeden ürün seçin.", "XML Yayını",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, anahtarlar.Count.ToString("N0", Tr)
                    + " ürün elle seçim listesinden kaldırılacak. Devam edilsin mi?",
                    "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Prevents a second removal from starting while this one runs. YukleAsync enables the
            // button again after it reads successfully.
            btnKaldir.Enabled = false;
            try
            {
                await Task.Run(() => XmlYayinServisi.SecimSil(yayinId, anahtarlar));
            }
            catch (Exception ex)
            {
                if (!IsDisposed) MessageBox.Show(this, "Kaldırılamadı: " + ex.Message, "XML Yayını",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The list is reloaded even after a failed removal, so the grid shows whatever the
            // store now holds.
            if (!IsDisposed) await YukleAsync();
        }
    }
}
