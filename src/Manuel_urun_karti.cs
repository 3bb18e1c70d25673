/*
 * Builds a dialog for creating or editing one manually entered product belonging to a supplier.
 * The constructor lays out three tabs: general fields, ten image boxes, and a variant grid. Doldur
 * then fills them from an existing product, or sets defaults when none is given. On save,
 * KaydetAsync commits grid edits and Topla reads every control into a ManuelUrun while collecting
 * parse errors, to which ManuelUrunServisi.Dogrula adds its own. Only an error-free product
 * reaches the service calls, which run on background threads. The dialog closes with OK only after
 * ManuelUrunServisi.Kaydet returns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Manuel ürün ekle/düzenle formu: Genel Bilgiler + 10 resim + varyant tablosu.
    public class Manuel_urun_karti : Form
    {
        /// <summary>
        /// Supplier name passed to every service call in KaydetAsync and shown in the window title.
        /// </summary>
        private readonly string tedarikci;
        /// <summary>
        /// True when the constructor got no existing product; KaydetAsync uses it to choose between
        /// the duplicate-code check and the variant-deletion confirmation.
        /// </summary>
        private readonly bool yeni;

        private readonly TextBox txtKod = new TextBox(), txtAd = new TextBox(), txtMarka = new TextBox();
        private readonly TextBox txtKategori = new TextBox(), txtFiyat = new TextBox(), txtPiyasa = new TextBox();
        private readonly TextBox txtStok = new TextBox();
        /// <summary>
        /// DropDown style lets the user type a VAT rate that is not among the listed items.
        /// </summary>
        private readonly ComboBox cmbKdv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly TextBox txtBarkod = new TextBox(), txtDesi = new TextBox(), txtRenk = new TextBox();
        private readonly TextBox txtBeden = new TextBox(), txtEn = new TextBox(), txtBoy = new TextBox();
        private readonly TextBox txtYukseklik = new TextBox(), txtGarantiSuresi = new TextBox(), txtGarantiTipi = new TextBox();
        private readonly TextBox txtAciklama = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        /// <summary>
        /// Ten image URL boxes; index i maps to Resimler[i] in both Doldur and Topla.
        /// </summary>
        private readonly TextBox[] txtResimler = Enumerable.Range(0, 10).Select(_ => new TextBox()).ToArray();
        private readonly DataGridView gridVaryant = new DataGridView();
        /// <summary>
        /// Kept as a field so KaydetAsync can disable it while a save is running.
        /// </summary>
        private readonly Button btnKaydet = new Button { Text = "Kaydet", AutoSize = true, Height = 32 };

        public Manuel_urun_karti(string tedarikci, ManuelUrunServisi.ManuelUrun mevcut)
        {
            this.tedarikci = tedarikci;
            // A null product means create mode; Doldur relies on the same null test to apply
            // defaults.
            yeni = mevcut == null;

            Text = (yeni ? "Yeni Ürün" : "Ürün Düzenle") + " — " + tedarikci;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 720);
            MinimumSize = new Size(760, 520);
            Font = new Font("Segoe UI", 9.5f);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(GenelSekmesi());
            tabs.TabPages.Add(ResimSekmesi());
            tabs.TabPages.Add(VaryantSekmesi());

            var alt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8)
            };
            var btnIptal = new Button { Text = "İptal", AutoSize = true, Height = 32, DialogResult = DialogResult.Cancel };
            alt.Controls.Add(btnIptal);
            // With RightToLeft flow the first-added İptal sits at the far right and Kaydet lands
            // to its left.
            alt.Controls.Add(btnKaydet);
            // Escape triggers İptal, whose DialogResult of Cancel closes the dialog.
            CancelButton = btnIptal;

            // The async handler keeps the UI thread free while the service calls run inside
            // KaydetAsync.
            btnKaydet.Click += async (s, e) => await KaydetAsync();

            // The Fill tab control is added before the Bottom panel because WinForms docks the
            // later-added control first, so the button strip is reserved and the tabs take the
            // remaining space.
            Controls.Add(tabs);
            Controls.Add(alt);

            // The KDV list is filled before Doldur runs, so its default "20" matches an existing
            // item.
            cmbKdv.Items.AddRange(new object[] { "0", "1", "10", "20" });
            Doldur(mevcut);
        }

        // ---------- Sekmeler ----------

        private TabPage GenelSekmesi()
        {
            var tab = new TabPage("Genel Bilgiler") { Padding = new Padding(8) };
            var tablo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true };
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // Label/control pairs laid out two per row; the column order below depends on this
            // list's order.
            var cift = new List<Tuple<string, Control>>
            {
                Tuple.Create("Ürün Kodu *", (Control)txtKod),
                Tuple.Create("Ürün Adı *", (Control)txtAd),
                Tuple.Create("Marka", (Control)txtMarka),
                Tuple.Create("Kategori Yolu", (Control)txtKategori),
                Tuple.Create("Fiyat (KDV dahil) *", (Control)txtFiyat),
                Tuple.Create("Piyasa Fiyatı", (Control)txtPiyasa),
                Tuple.Create("Stok *", (Control)txtStok),
                Tuple.Create("KDV Oranı", (Control)cmbKdv),
                Tuple.Create("Barkod", (Control)txtBarkod),
                Tuple.Create("Desi", (Control)txtDesi),
                Tuple.Create("Renk", (Control)txtRenk),
                Tuple.Create("Beden", (Control)txtBeden),
                Tuple.Create("En", (Control)txtEn),
                Tuple.Create("Boy", (Control)txtBoy),
                Tuple.Create("Yükseklik", (Control)txtYukseklik),
                Tuple.Create("Garanti Süresi (ay)", (Control)txtGarantiSuresi),
                Tuple.Create("Garanti Tipi", (Control)txtGarantiTipi)
            };

            int satir = 0;
            for (int i = 0; i < cift.Count; i++)
            {
                // Even indexes go to columns 0–1 and odd ones to columns 2–3, e.g. i=0 → column 0,
                // i=1 → column 2, i=2 → column 0 of the next row.
                int solCol = (i % 2) * 2;
                if (i % 2 == 0) tablo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tablo.Controls.Add(Etiket(cift[i].Item1), solCol, satir);
                cift[i].Item2.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                cift[i].Item2.Margin = new Padding(3, 4, 12, 4);
                tablo.Controls.Add(cift[i].Item2, solCol + 1, satir);
                if (i % 2 == 1) satir++;
            }
            // With 17 pairs the last row holds only pair 16 and the loop leaves satir at 8, so
            // this step moves to row 9 before the note is added.
            if (cift.Count % 2 == 1) satir++;

            tablo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var not_ = new Label
            {
                Text = "Kategori Yolu'nda kategorileri > ile ayırın (ör. Giyim>Erkek>Tişört). " +
                       "Barkod boşsa Ürün Kodu kullanılır. Varyant eklerseniz ürün stoğu varyant stoklarının toplamı olarak hesaplanır.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 6, 3, 6),
                MaximumSize = new Size(900, 0)
            };
            // The note spans all four columns; MaximumSize caps its width at 900 so the text
            // wraps.
            tablo.Controls.Add(not_, 0, satir);
            tablo.SetColumnSpan(not_, 4);
            satir++;

            // The last row takes all remaining height, so the description box grows with the
            // window.
            tablo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tablo.Controls.Add(Etiket("Açıklama"), 0, satir);
            txtAciklama.Dock = DockStyle.Fill;
            txtAciklama.MinimumSize = new Size(0, 120);
            tablo.Controls.Add(txtAciklama, 1, satir);
            // The description box spans columns 1–3, the full width to the right of its label.
            tablo.SetColumnSpan(txtAciklama, 3);

            tab.Controls.Add(tablo);
            return tab;
        }

        private TabPage ResimSekmesi()
        {
            var tab = new TabPage("Resimler") { Padding = new Padding(8) };
            var tablo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Rows 0–9 hold the ten image boxes, leaving row 10 for the note below.
            for (int i = 0; i < 10; i++)
            {
                tablo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tablo.Controls.Add(Etiket("Resim " + (i + 1)), 0, i);
                txtResimler[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
                txtResimler[i].Margin = new Padding(3, 4, 12, 4);
                tablo.Controls.Add(txtResimler[i], 1, i);
            }
            tablo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var not_ = new Label
            {
                Text = "https:// ile başlayan, herkese açık resim adreslerini yazın. Pazaryerleri resmi bu adresten indirir.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 8, 3, 3)
            };
            tablo.Controls.Add(not_, 0, 10);
            tablo.SetColumnSpan(not_, 2);

            tab.Controls.Add(tablo);
            return tab;
        }

        private TabPage VaryantSekmesi()
        {
            var tab = new TabPage("Varyantlar") { Padding = new Padding(8) };

            gridVaryant.Dock = DockStyle.Fill;
            gridVaryant.AllowUserToAddRows = true;
            gridVaryant.AllowUserToDeleteRows = true;
            gridVaryant.RowHeadersWidth = 28;
            gridVaryant.BackgroundColor = SystemColors.Window;
            gridVaryant.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            string[] basliklar = { "Barkod *", "Başlık 1 *", "Değer 1 *", "Başlık 2", "Değer 2",
                                   "Stok *", "Fiyat *" };
            string[] resimLer = Enumerable.Range(1, 10).Select(i => "Resim " + i).ToArray();
            var tum = basliklar.Concat(resimLer).ToArray();

            // Column order must match the cell indexes Topla reads (0–4 text, 5 stock, 6 price,
            // 7–16 images) and the row arrays Doldur builds.
            for (int i = 0; i < tum.Length; i++)
            {
                var c = new DataGridViewTextBoxColumn
                {
                    HeaderText = tum[i],
                    Name = "c" + i,
                    Width = i < 5 ? 130 : (i < 7 ? 80 : 220)
                };
                gridVaryant.Columns.Add(c);
            }

            var not_ = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 0, 0, 6),
                Text = "Varyantsız ürün için boş bırakın. Her satır bir varyanttır (ör. Başlık 1: Beden, Değer 1: M; " +
                       "Başlık 2: Renk, Değer 2: Beyaz). Satır silmek için satırı seçip Delete tuşuna basın."
            };

            // The Fill grid is added before the Top note for the same docking-order reason as in
            // the constructor.
            tab.Controls.Add(gridVaryant);
            tab.Controls.Add(not_);
            return tab;
        }

        private static Label Etiket(string metin)
        {
            // The top margin of 8 pushes the label's text down next to its input box.
            return new Label { Text = metin, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 6, 4) };
        }

        // ---------- Doldur / Topla ----------

        private static string Para(decimal d) { return d.ToString("0.00"); }

        /// <summary>
        /// Fills the controls from u, or sets defaults when u is null.
        /// </summary>
        private void Doldur(ManuelUrunServisi.ManuelUrun u)
        {
            if (u == null)
            {
                // New-product defaults: VAT 20 and desi 1; every other field starts empty.
                cmbKdv.Text = "20";
                txtDesi.Text = "1";
                return;
            }
            txtKod.Text = u.UrunKodu;
            // The code cannot be edited here because it is the matching key; in create mode the
            // box stays editable.
            txtKod.ReadOnly = true; // kod düzenlemede değiştirilemez (eşleşme anahtarı)
            txtAd.Text = u.UrunAdi;
            txtMarka.Text = u.Marka;
            txtKategori.Text = u.KategoriYolu;
            txtFiyat.Text = Para(u.Fiyat);
            txtPiyasa.Text = u.PiyasaFiyati.HasValue ? Para(u.PiyasaFiyati.Value) : "";
            // Stock uses the invariant culture; prices are formatted by Para with the current
            // culture's decimal separator.
            txtStok.Text = u.Stok.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cmbKdv.Text = u.KdvOrani;
            txtBarkod.Text = u.Barkod;
            txtDesi.Text = u.Desi;
            txtRenk.Text = u.Renk;
            txtBeden.Text = u.Beden;
            txtEn.Text = u.En;
            txtBoy.Text = u.Boy;
            txtYukseklik.Text = u.Yukseklik;
            txtGarantiSuresi.Text = u.GarantiSuresi;
            txtGarantiTipi.Text = u.GarantiTipi;
            txtAciklama.Text = u.Aciklama;
            // Copies the first ten entries of u.Resimler into the ten boxes.
            for (int i = 0; i < 10; i++) txtResimler[i].Text = u.Resimler[i];

            foreach (var v in u.Varyantlar)
            {
                // Values follow the grid's column order: five text cells, stock, price, then the
                // images appended below.
                var satir = new List<object> { v.Barkod, v.Baslik1, v.Deger1, v.Baslik2, v.Deger2,
                                               v.Stok.ToString(System.Globalization.CultureInfo.InvariantCulture), Para(v.Fiyat) };
                satir.AddRange(v.Resimler.Select(r => (object)r));
                gridVaryant.Rows.Add(satir.ToArray());
            }
        }

        /// <summary>
        /// Reads cell i as trimmed text; a null cell value gives an empty string.
        /// </summary>
        private static string Hucre(DataGridViewRow r, int i) { return Convert.ToString(r.Cells[i].Value ?? "").Trim(); }

        /// <summary>
        /// Parse problems never stop collection: each one appends a message to hatalar and the
        /// value falls back to 0, so KaydetAsync can show every error at once.
        /// </summary>
        private ManuelUrunServisi.ManuelUrun Topla(List<string> hatalar)
        {
            var u = new ManuelUrunServisi.ManuelUrun
            {
                UrunKodu = txtKod.Text.Trim(),
                UrunAdi = txtAd.Text.Trim(),
                Marka = txtMarka.Text.Trim(),
                KategoriYolu = txtKategori.Text.Trim(),
                KdvOrani = cmbKdv.Text.Trim(),
                Barkod = txtBarkod.Text.Trim(),
                Desi = txtDesi.Text.Trim(),
                Renk = txtRenk.Text.Trim(),
                Beden = txtBeden.Text.Trim(),
                En = txtEn.Text.Trim(),
                Boy = txtBoy.Text.Trim(),
                Yukseklik = txtYukseklik.Text.Trim(),
                GarantiSuresi = txtGarantiSuresi.Text.Trim(),
                GarantiTipi = txtGarantiTipi.Text.Trim(),
                Aciklama = txtAciklama.Text
            };
            for (int i = 0; i < 10; i++) u.Resimler[i] = txtResimler[i].Text.Trim();

            decimal? fiyat = ManuelUrunServisi.Sayi(txtFiyat.Text);
            // An empty price is not an error here; it becomes 0 and may be replaced by the
            // cheapest variant price below.
            if (txtFiyat.Text.Trim().Length > 0 && !fiyat.HasValue) hatalar.Add("Fiyat sayı olmalı.");
            u.Fiyat = fiyat ?? 0;
            u.PiyasaFiyati = ManuelUrunServisi.Sayi(txtPiyasa.Text);
            if (txtPiyasa.Text.Trim().Length > 0 && !u.PiyasaFiyati.HasValue) hatalar.Add("Piyasa fiyatı sayı olmalı.");
            decimal? stok = ManuelUrunServisi.Sayi(txtStok.Text);
            // A non-integer such as "3.5" adds an error, and the cast below would still truncate
            // it to 3.
            if (txtStok.Text.Trim().Length > 0 && (!stok.HasValue || stok.Value != Math.Floor(stok.Value)))
                hatalar.Add("Stok tam sayı olmalı.");
            u.Stok = (int)(stok ?? 0);

            foreach (DataGridViewRow r in gridVaryant.Rows)
            {
                // Skips the grid's placeholder row for new entries.
                if (r.IsNewRow) continue;
                // Rows whose cells are all blank are dropped without any message.
                bool bos = Enumerable.Range(0, gridVaryant.Columns.Count).All(i => Hucre(r, i).Length == 0);
                if (bos) continue;
                var v = new ManuelUrunServisi.ManuelVaryant
                {
                    Barkod = Hucre(r, 0), Baslik1 = Hucre(r, 1), Deger1 = Hucre(r, 2),
                    Baslik2 = Hucre(r, 3), Deger2 = Hucre(r, 4)
                };
                decimal? vs = ManuelUrunServisi.Sayi(Hucre(r, 5));
                decimal? vf = ManuelUrunServisi.Sayi(Hucre(r, 6));
                // Unlike the product fields, variant stock and price are checked whether or not
                // the cell is empty, so any value Sayi cannot read produces an error.
                if (!vs.HasValue || vs.Value != Math.Floor(vs.Value))
                    hatalar.Add("Varyant " + (r.Index + 1) + ": stok tam sayı olmalı.");
                if (!vf.HasValue) hatalar.Add("Varyant " + (r.Index + 1) + ": fiyat sayı olmalı.");
                v.Stok = (int)(vs ?? 0);
                v.Fiyat = vf ?? 0;
                for (int i = 0; i < 10; i++) v.Resimler[i] = Hucre(r, 7 + i);
                u.Varyantlar.Add(v);
            }

            // Varyantlı üründe fiyat boşsa varyantların en ucuzunu al.
            if (u.Varyantlar.Count > 0 && u.Fiyat <= 0 && u.Varyantlar.All(v => v.Fiyat > 0))
                u.Fiyat = u.Varyantlar.Min(v => v.Fiyat);

            return u;
        }

        // ---------- Kaydet ----------

        private async Task KaydetAsync()
        {
            // Commits the grid cell still being edited; without this the last typed value would
            // not be in the cell's Value when Topla reads it.
            gridVaryant.EndEdit();

            var hatalar = new List<string>();
            var u = Topla(hatalar);

            // Product stock is required only without variants, because with variants it is
            // computed from their stocks.
            if (txtStok.Text.Trim().Length == 0 && u.Varyantlar.Count == 0)
                hatalar.Add("Stok boş olamaz.");

            hatalar.AddRange(ManuelUrunServisi.Dogrula(u));
            if (hatalar.Count > 0)
            {
                // All messages are shown in one box, and the dialog stays open for correction.
                MessageBox.Show(this, string.Join(Environment.NewLine, hatalar.Distinct()),
                    "Eksik ya da hatalı bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling Kaydet blocks a second click while the background calls run; finally
            // re-enables it.
            btnKaydet.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // Locals are captured by the Task.Run lambdas instead of form members.
                string kod = u.UrunKodu;
                string tedarikci = this.tedarikci;
                bool yeni = this.yeni;

                if (yeni)
                {
                    // Aynı kodlu ürün varsa uyar (sessizce üzerine yazmayalım).
                    var mevcut = await Task.Run(() => ManuelUrunServisi.Getir(tedarikci, kod));
                    if (mevcut != null)
                    {
                        MessageBox.Show(this, "'" + kod + "' kodlu ürün bu tedarikçide zaten var. Listeden seçip düzenleyin.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Returning inside try still runs finally, so the button is re-enabled and
                        // the dialog stays open.
                        return;
                    }
                }
                else
                {
                    // Düzenlemede silinecek varyantları onay almadan silmeyelim.
                    var silinecek = await Task.Run(() => ManuelUrunServisi.SilinecekVaryantlar(tedarikci, u));
                    if (silinecek.Count > 0)
                    {
                        // Lists at most 20 entries, adds " ..." when there are more, and makes No
                        // the default button.
                        var onay = MessageBox.Show(this,
                            "Şu varyantlar silinecek:\n" + string.Join(", ", silinecek.Take(20)) +
                            (silinecek.Count > 20 ? " ..." : "") +
                            "\n\nPazaryerlerinde satıştaysa önce stoklarını 0 yapıp kaydedin ve otomatik " +
                            "güncellemenin göndermesini bekleyin.\n\nDevam edilsin mi?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (onay != DialogResult.Yes) return;
                    }
                }

                // Runs the actual save off the UI thread; any exception it throws is reported by
                // the catch below.
                await Task.Run(() => ManuelUrunServisi.Kaydet(tedarikci, u, true));

                // Setting OK before Close lets the caller tell a completed save from a cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Failures from the service calls are shown, and the dialog stays open so the user
                // can retry.
                MessageBox.Show(this, "Kaydedilemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // After a successful Close the form may already be disposed, so the button is
                // touched only when it is not.
                if (!IsDisposed) btnKaydet.Enabled = true;
            }
        }
    }
}
