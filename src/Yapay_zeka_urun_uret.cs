/*
 * Builds a new product for a target supplier from a chosen source product, in a maximized dialog.
 * The constructor lays out read-only source values beside editable new values, with a variant grid
 * and an image grid below, all inside a scrolling panel. When the form is first shown, three steps
 * run in order: a notice about products already derived, fresh barcodes for the product and each
 * variant, and an AI-written name and description. The `mesgul` flag is set only through `Mesgul`,
 * which also disables the action buttons while a background step runs. Saving sends the edited
 * fields, a map from original to new variant barcodes, and the images only if they changed; the
 * returned code is kept so later saves update that product.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Seçilen kaynak üründen hedef tedarikçi için yeni bir ürün üretir: ürüne ve her varyanta
    /// yeni barkod verilir, seçenekler ve stoklar kaynaktan aynen alınır, yeni ad ile açıklama
    /// yapay zekâ ile yazılır; resimler sıralanıp kaydedilebilir.
    /// </summary>
    public class Yapay_zeka_urun_uret : Form
    {
        /// <summary>
        /// Source supplier name, used in the heading, in the lookup of earlier derived products,
        /// and in the save request.
        /// </summary>
        private readonly string kaynakTedarikci;
        /// <summary>
        /// Target supplier name, trimmed; when the constructor receives a blank value it is derived
        /// from the source supplier instead.
        /// </summary>
        private readonly string hedefTedarikci;
        /// <summary>
        /// Source product; it is read for fields, variants and images but is never replaced after
        /// construction.
        /// </summary>
        private readonly Opencart_Pazaryeri_Entegrasyonu.Services.ManuelUrunServisi.ManuelUrun kaynak;
        /// <summary>
        /// The four `txtEski*` boxes show the source values read-only and are only filled once, in
        /// the constructor.
        /// </summary>
        private readonly TextBox txtEskiAd = SaltOkunur(false);
        private readonly TextBox txtEskiBarkod = SaltOkunur(false);
        private readonly TextBox txtEskiMarka = SaltOkunur(false);
        private readonly TextBox txtEskiAciklama = SaltOkunur(true);
        /// <summary>
        /// The 100-character limit matches the "/100" shown by `lblAdSayac`.
        /// </summary>
        private readonly TextBox txtYeniAd = new TextBox { Dock = DockStyle.Fill, MaxLength = 100 };
        private readonly TextBox txtYeniBarkod = new TextBox { Width = 160, MaxLength = 40 };
        private readonly TextBox txtYeniMarka = new TextBox { Width = 220, MaxLength = 100 };
        private readonly TextBox txtYeniAciklama = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true
        };
        private readonly Label lblAdSayac = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(6, 6, 3, 3)
        };
        /// <summary>
        /// Bound to the table from `VaryantTablosu`, with one row per source variant in the same
        /// order; only the "Yeni barkod" column is left editable.
        /// </summary>
        private readonly DataGridView gridVaryant = new DataGridView();
        private readonly UrunResimIzgarasi resimIzgarasi;
        /// <summary>
        /// Image addresses loaded at startup; `KaydetAsync` compares the grid's current list with
        /// this to decide whether images changed.
        /// </summary>
        private readonly List<string> baslangicResimleri;
        private readonly Button btnKaydet = new Button
        {
            Text = "Kaydet",
            AutoSize = true,
            Height = 32,
            MinimumSize = new Size(120, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(91, 70, 190),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        private readonly Button btnAdYz = Yapay_zeka_metin_duzenle.YenidenOlusturDugmesi();
        private readonly Button btnAciklamaYz = Yapay_zeka_metin_duzenle.YenidenOlusturDugmesi();
        private readonly Button btnKapat = new Button { Text = "Kapat", AutoSize = true, Height = 32 };
        private readonly LinkLabel lnkYeniBarkod = new LinkLabel
        {
            Text = "Yeni barkod üret",
            AutoSize = true,
            Margin = new Padding(8, 6, 3, 3)
        };
        private readonly Label lblDurum = new Label();
        private readonly Label lblOnceki = new Label();
        /// <summary>
        /// Cancelled when the form closes; its token is passed to the AI text request so that
        /// request can stop.
        /// </summary>
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();
        /// <summary>
        /// True while a background step runs; handlers that check it return early so two steps do
        /// not overlap.
        /// </summary>
        private bool mesgul;
        /// <summary>
        /// Null until the first successful save, then holds the returned product code, which later
        /// saves send as `MevcutKod`.
        /// </summary>
        private string kaydedilenKod;

        public Yapay_zeka_urun_uret(
            string kaynakTedarikci,
            string hedefTedarikci,
            Opencart_Pazaryeri_Entegrasyonu.Services.ManuelUrunServisi.ManuelUrun kaynak)
        {
            this.kaynakTedarikci = kaynakTedarikci;
            // For example, "  Depo " becomes "Depo"; null, empty or whitespace falls back to
            // `YapayZekaUrunServisi.TedarikciAdi(kaynakTedarikci)`.
            this.hedefTedarikci = string.IsNullOrWhiteSpace(hedefTedarikci)
                ? YapayZekaUrunServisi.TedarikciAdi(kaynakTedarikci)
                : hedefTedarikci.Trim();
            this.kaynak = kaynak;
            Text = "Üründen Ürün Üret — " + kaynak.UrunAdi;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1280, 960);
            MinimumSize = new Size(900, 760);
            // Because the window opens maximized, the `Size` above only applies once it is
            // restored.
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9.5f);

            TableLayoutPanel ana = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 8,
                Padding = new Padding(10, 8, 10, 4)
            };
            // Column 0 fits the field labels; the original and new columns share the rest equally.
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Rows 0–3 (headings, name, barcode, brand) fit their content; row 4 (description)
            // takes 60% and row 6 (variant grid) 40% of the leftover height, while rows 5 and 7
            // fit content.
            for (int i = 0; i < 4; i++)
            {
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // An empty label fills the top-left cell so the two headings land in columns 1 and 2.
            ana.Controls.Add(new Label { AutoSize = true }, 0, 0);
            ana.Controls.Add(Baslik("Orijinal ürün (" + kaynakTedarikci + " / " + kaynak.UrunKodu + ")", Color.DimGray), 1, 0);
            ana.Controls.Add(Baslik("Yeni ürün (" + this.hedefTedarikci + ")", Color.FromArgb(91, 70, 190)), 2, 0);

            ana.Controls.Add(Etiket("Ad"), 0, 1);
            ana.Controls.Add(txtEskiAd, 1, 1);
            TableLayoutPanel adSatiri = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                Margin = new Padding(3)
            };
            adSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            adSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            adSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            txtYeniAd.Margin = new Padding(0, 3, 0, 0);
            txtYeniAd.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Anchored left and right instead of docked, so the box stretches across its cell
            // while keeping a single-line height.
            txtYeniAd.Dock = DockStyle.None;
            lblAdSayac.Anchor = AnchorStyles.Left;
            btnAdYz.Anchor = AnchorStyles.Left;
            adSatiri.Controls.Add(txtYeniAd, 0, 0);
            adSatiri.Controls.Add(lblAdSayac, 1, 0);
            adSatiri.Controls.Add(btnAdYz, 2, 0);
            ana.Controls.Add(adSatiri, 2, 1);

            ana.Controls.Add(Etiket("Barkod"), 0, 2);
            ana.Controls.Add(txtEskiBarkod, 1, 2);
            FlowLayoutPanel barkodSatiri = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(3)
            };
            txtYeniBarkod.Margin = new Padding(0, 2, 0, 0);
            barkodSatiri.Controls.Add(txtYeniBarkod);
            barkodSatiri.Controls.Add(lnkYeniBarkod);
            ana.Controls.Add(barkodSatiri, 2, 2);

            ana.Controls.Add(Etiket("Marka"), 0, 3);
            ana.Controls.Add(txtEskiMarka, 1, 3);
            TableLayoutPanel markaSatiri = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(3)
            };
            markaSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            markaSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtYeniMarka.Margin = new Padding(0, 2, 0, 0);
            Label markaIpucu = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(8, 5, 0, 0),
                Text = "Kaynak ürünün markası taşınır; isterseniz değiştirebilirsiniz."
            };
            markaSatiri.Controls.Add(txtYeniMarka, 0, 0);
            markaSatiri.Controls.Add(markaIpucu, 1, 0);
            markaSatiri.SizeChanged += delegate
            {
                // Caps the hint's width at what is left beside the brand box so it wraps instead
                // of overflowing; for example, a 600-pixel row with a 220-pixel box and an 8-pixel
                // margin gives 372. The floor of 80 keeps it usable in a narrow row, and a height
                // of 0 leaves the height unlimited.
                markaIpucu.MaximumSize = new Size(Math.Max(80, markaSatiri.ClientSize.Width - txtYeniMarka.Width - markaIpucu.Margin.Horizontal), 0);
            };
            ana.Controls.Add(markaSatiri, 2, 3);

            ana.Controls.Add(Etiket("Açıklama"), 0, 4);
            ana.Controls.Add(txtEskiAciklama, 1, 4);
            TableLayoutPanel aciklamaSatiri = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            aciklamaSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            aciklamaSatiri.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            aciklamaSatiri.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            btnAciklamaYz.Anchor = AnchorStyles.Left;
            btnAciklamaYz.Margin = new Padding(3, 4, 3, 3);
            aciklamaSatiri.Controls.Add(txtYeniAciklama, 0, 0);
            aciklamaSatiri.Controls.Add(btnAciklamaYz, 0, 1);
            ana.Controls.Add(aciklamaSatiri, 2, 4);

            ana.Controls.Add(Etiket("Varyantlar"), 0, 5);
            Label varyantNotu = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 9, 3, 3),
                Text = kaynak.Varyantlar.Count == 0
                    ? "Bu ürünün varyantı yok."
                    : "Her varyanta yeni barkod verilir; seçenekler (renk, beden) ve stoklar kaynaktan aynen alınır."
            };
            ana.Controls.Add(varyantNotu, 1, 5);
            ana.SetColumnSpan(varyantNotu, 2);

            gridVaryant.Dock = DockStyle.Fill;
            gridVaryant.AllowUserToAddRows = false;
            gridVaryant.AllowUserToDeleteRows = false;
            gridVaryant.AllowUserToResizeRows = false;
            gridVaryant.RowHeadersVisible = false;
            gridVaryant.BackgroundColor = SystemColors.Window;
            gridVaryant.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridVaryant.SelectionMode = DataGridViewSelectionMode.CellSelect;
            ana.Controls.Add(gridVaryant, 1, 6);
            ana.SetColumnSpan(gridVaryant, 2);

            ana.Controls.Add(Etiket("Resimler"), 0, 7);
            // The grid receives ten text boxes in the form's font, matching the cap of ten images
            // applied to the startup list below.
            resimIzgarasi = new UrunResimIzgarasi(Enumerable.Range(0, 10).Select(_ => new TextBox { Font = Font }).ToArray(), null, false, true)
            {
                Dock = DockStyle.Top,
                Margin = new Padding(3, 6, 3, 3)
            };
            // The grid's suggested height becomes both its minimum and the value that raises the
            // form's minimum content height further down.
            int resimYuksekligi = resimIzgarasi.OnerilenYukseklik;
            resimIzgarasi.MinimumSize = new Size(0, resimYuksekligi);
            resimIzgarasi.Height = resimYuksekligi;
            // Gives the image grid a product snapshot on demand, using the new name and
            // description when they are filled and otherwise the source values, with nulls turned
            // into empty strings.
            resimIzgarasi.UrunBilgisi = () => new Opencart_Pazaryeri_Entegrasyonu.Services.ManuelUrunServisi.ManuelUrun
            {
                UrunKodu = kaynak.UrunKodu ?? "",
                UrunAdi = txtYeniAd.Text.Trim().Length > 0 ? txtYeniAd.Text.Trim() : kaynak.UrunAdi ?? "",
                KategoriYolu = kaynak.KategoriYolu ?? "",
                Aciklama = txtYeniAciklama.Text.Trim().Length > 0 ? txtYeniAciklama.Text : kaynak.Aciklama ?? ""
            };
            ana.Controls.Add(resimIzgarasi, 1, 7);
            ana.SetColumnSpan(resimIzgarasi, 2);

            baslangicResimleri = kaynak.Resimler.Where(GecerliAdres).Select(r => r.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
            // With no usable address on the product itself, the image service's list for the
            // source product is used instead, and that list becomes the baseline for change
            // detection.
            if (baslangicResimleri.Count == 0)
            {
                baslangicResimleri = YapayZekaResimServisi.KaynakResimleri(kaynak);
            }
            resimIzgarasi.AdresleriYukle(baslangicResimleri);

            // Because the flow runs right to left, "Kapat", added first, sits at the far right
            // with "Kaydet" to its left.
            FlowLayoutPanel butonSatiri = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8, 4, 8, 8)
            };
            butonSatiri.Controls.Add(btnKapat);
            butonSatiri.Controls.Add(btnKaydet);
            btnKaydet.FlatAppearance.BorderSize = 0;
            btnKaydet.FlatAppearance.MouseOverBackColor = Color.FromArgb(76, 57, 165);

            // Both status lines are docked at the bottom with a fixed height that
            // `YukseklikAyarla` recalculates whenever their text or the form size changes.
            foreach (Label etiket in new[] { lblDurum, lblOnceki })
            {
                etiket.Dock = DockStyle.Bottom;
                etiket.AutoSize = false;
                etiket.Height = 26;
                etiket.Padding = new Padding(12, 4, 12, 4);
            }
            lblOnceki.ForeColor = Color.FromArgb(190, 100, 0);
            // Stays hidden unless `OncekileriGosterAsync` finds earlier products derived for this
            // target.
            lblOnceki.Visible = false;

            // Küçük ekranlarda her şey erişilebilir kalsın diye ana tablo kaydırılabilir bir kapsayıcıya alınır.
            Panel kaydirma = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // The table is undocked so its size can be set explicitly; the panel only scrolls when
            // this content is larger than its view.
            ana.Dock = DockStyle.None;
            ana.Location = new Point(0, 0);
            kaydirma.Controls.Add(ana);
            // Resim alanı 300px'den yüksekse asgari yükseklik o kadar artar; içerik küçülmez, dikey kaydırılır.
            int asgariYukseklik = 820 + Math.Max(0, resimYuksekligi - 300);
            Action anaBoyutla = delegate
            {
                // The height is the larger of the minimum and the visible height; when that
                // exceeds the view, the vertical scroll bar's width is taken off so no horizontal
                // bar is needed. The width never drops below 600.
                int yukseklik = Math.Max(asgariYukseklik, kaydirma.ClientSize.Height);
                int genislik = kaydirma.ClientSize.Width
                    - (yukseklik > kaydirma.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0);
                ana.Size = new Size(Math.Max(600, genislik), yukseklik);
            };
            kaydirma.Resize += delegate { anaBoyutla(); };
            // Sizes the table once now, since no `Resize` has fired yet.
            anaBoyutla();

            // WinForms docks the last-added control first, so the button row ends up at the very
            // bottom, the status line above it, the earlier-products notice above that, and the
            // scroll panel fills what remains.
            Controls.Add(kaydirma);
            Controls.Add(lblOnceki);
            Controls.Add(lblDurum);
            Controls.Add(butonSatiri);
            // Çok satırlı durum etiketleri form boyutu değişince yeniden ölçülür.
            Resize += delegate
            {
                YukseklikAyarla(lblDurum);
                YukseklikAyarla(lblOnceki);
            };

            txtEskiAd.Text = kaynak.UrunAdi;
            txtEskiBarkod.Text = kaynak.Barkod;
            txtEskiMarka.Text = kaynak.Marka;
            // The new brand starts as the trimmed source brand, with null treated as empty.
            txtYeniMarka.Text = (kaynak.Marka ?? "").Trim();
            // The source description is shown as plain text produced by `DuzMetin`, not as markup.
            txtEskiAciklama.Text = YapayZekaUrunServisi.DuzMetin(kaynak.Aciklama);
            gridVaryant.DataSource = VaryantTablosu();
            // Columns only exist once binding finishes, so read-only flags and the tint for "Yeni
            // barkod" are applied here instead of right after setting `DataSource`.
            gridVaryant.DataBindingComplete += delegate
            {
                foreach (DataGridViewColumn kolon in gridVaryant.Columns)
                {
                    kolon.ReadOnly = kolon.Name != "Yeni barkod";
                }
                if (gridVaryant.Columns.Contains("Yeni barkod"))
                {
                    gridVaryant.Columns["Yeni barkod"].DefaultCellStyle.BackColor = Color.FromArgb(243, 240, 255);
                }
            };

            lblAdSayac.Text = "0/100";
            // Tracks the character count against the box's 100-character limit.
            txtYeniAd.TextChanged += delegate { lblAdSayac.Text = txtYeniAd.TextLength + "/100"; };
            btnKapat.Click += delegate { Close(); };
            btnAdYz.Click += delegate { MetniYapayZekaIleOlustur(YapayZekaUrunUretici.DuzenlenecekAlan.Ad); };
            btnAciklamaYz.Click += delegate { MetniYapayZekaIleOlustur(YapayZekaUrunUretici.DuzenlenecekAlan.Aciklama); };
            btnKaydet.Click += async delegate { await KaydetAsync(); };
            lnkYeniBarkod.LinkClicked += async delegate { await AnaBarkoduYenileAsync(); };
            // The three startup steps run one after another, each awaited; the text step checks
            // `mesgul`, so it is skipped if the barcode step left the form busy.
            Shown += async delegate
            {
                await OncekileriGosterAsync();
                await BarkodlariUretAsync();
                await MetinUretAsync();
            };
            // Cancels a pending AI text request once the window is gone.
            FormClosed += delegate { iptal.Cancel(); };
        }

        private static bool GecerliAdres(string url)
        {
            url = (url ?? "").Trim();
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ad ya da açıklamayı yapay zekâ ile yeniden yazdırır; önizlemede karşılaştırıp onaylarsanız alana geçirir.</summary>
        private void MetniYapayZekaIleOlustur(YapayZekaUrunUretici.DuzenlenecekAlan alan)
        {
            if (mesgul)
            {
                return;
            }
            bool ad = alan == YapayZekaUrunUretici.DuzenlenecekAlan.Ad;
            // The source data comes from the original product, but the image URL is replaced by
            // the grid's first valid address when there is one, so the edit dialog sees the
            // current first image.
            YapayZekaUrunUretici.DuzenlemeKaynagi kaynakBilgisi = YapayZekaUrunUretici.KaynakOlustur(kaynak);
            kaynakBilgisi.ResimUrl = resimIzgarasi.IlkGecerliAdres ?? kaynakBilgisi.ResimUrl;
            // The current text of the new field is handed to the dialog so it can be compared with
            // the rewritten text.
            string mevcut = ad ? txtYeniAd.Text : txtYeniAciklama.Text;
            using (Yapay_zeka_metin_duzenle pencere = new Yapay_zeka_metin_duzenle(kaynakBilgisi, alan, mevcut, true, false))
            {
                // Cancelling, or accepting an empty result, leaves the field unchanged and writes
                // no status.
                if (pencere.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(pencere.OnaylananMetin))
                {
                    return;
                }
                if (ad)
                {
                    txtYeniAd.Text = pencere.OnaylananMetin.Trim();
                }
                else
                {
                    // Line endings are first reduced to "\n" and then expanded, so "a\r\nb"
                    // becomes "a" + NewLine + "b" and not "a\r\r\nb".
                    txtYeniAciklama.Text = pencere.OnaylananMetin.Replace("\r\n", "\n").Replace("\n", Environment.NewLine).Trim();
                }
            }
            DurumYaz((ad ? "Yeni ad" : "Yeni açıklama") + " yazıldı; ürünü kaydetmek için Kaydet'e basın.", Color.FromArgb(0, 120, 60));
        }

        /// <summary>
        /// Static because the field initializers call it before any constructor code runs.
        /// </summary>
        private static TextBox SaltOkunur(bool cokSatir) => new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = cokSatir,
            ScrollBars = cokSatir ? ScrollBars.Vertical : ScrollBars.None,
            BackColor = Color.FromArgb(248, 248, 248)
        };

        private static Label Etiket(string metin) => new Label
        {
            Text = metin,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(3, 7, 10, 3)
        };

        private static Label Baslik(string metin, Color renk) => new Label
        {
            Text = metin,
            AutoSize = true,
            ForeColor = renk,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Margin = new Padding(3, 3, 3, 8)
        };

        /// <summary>
        /// Builds one row per source variant, in the variants' order; "Yeni barkod" starts empty
        /// and is filled by row index in `BarkodlariUretAsync`.
        /// </summary>
        private DataTable VaryantTablosu()
        {
            DataTable tablo = new DataTable();
            tablo.Columns.Add("Seçenek");
            tablo.Columns.Add("Stok", typeof(int));
            tablo.Columns.Add("Orijinal barkod");
            tablo.Columns.Add("Yeni barkod");
            foreach (Opencart_Pazaryeri_Entegrasyonu.Services.ManuelUrunServisi.ManuelVaryant varyant in kaynak.Varyantlar)
            {
                // Empty pairs are dropped before joining; for example "Renk"/"Kırmızı" and
                // "Beden"/"" give "Renk: Kırmızı", and two filled pairs give "Renk: Kırmızı /
                // Beden: M".
                string secenek = string.Join(" / ", new[]
                {
                    Ikili(varyant.Baslik1, varyant.Deger1),
                    Ikili(varyant.Baslik2, varyant.Deger2)
                }.Where(x => x.Length > 0));
                tablo.Rows.Add(secenek, varyant.Stok, varyant.Barkod, "");
            }
            return tablo;
        }

        /// <summary>
        /// Returns an empty string when the value is blank, only the value when the title is blank
        /// or equal to it ignoring case (current culture), and otherwise "title: value"; for
        /// example ("Beden", "M") gives "Beden: M" and ("Beden", "beden") gives "beden".
        /// </summary>
        private static string Ikili(string baslik, string deger)
        {
            baslik = (baslik ?? "").Trim();
            deger = (deger ?? "").Trim();
            if (deger.Length == 0)
            {
                return "";
            }
            return baslik.Length == 0 || string.Equals(baslik, deger, StringComparison.CurrentCultureIgnoreCase)
                ? deger
                : baslik + ": " + deger;
        }

        /// <summary>
        /// Sets the busy flag and enables or disables the name, description, save and barcode-link
        /// controls together; a null message leaves the status line as it is.
        /// </summary>
        private void Mesgul(bool durum, string mesaj)
        {
            mesgul = durum;
            btnAdYz.Enabled = !durum;
            btnAciklamaYz.Enabled = !durum;
            btnKaydet.Enabled = !durum;
            lnkYeniBarkod.Enabled = !durum;
            if (mesaj != null)
            {
                DurumYaz(mesaj, SystemColors.ControlText);
            }
        }

        private void Hata(string mesaj)
        {
            DurumYaz(mesaj, Color.Firebrick);
        }

        private void DurumYaz(string mesaj, Color renk)
        {
            lblDurum.Text = mesaj;
            lblDurum.ForeColor = renk;
            YukseklikAyarla(lblDurum);
        }

        /// <summary>
        /// Measures the wrapped text at the label's inner width, with a floor of 100, and sets the
        /// height to that plus padding, never below 26; for example a measured 40 plus the 8-pixel
        /// vertical padding gives 48.
        /// </summary>
        private static void YukseklikAyarla(Label l)
        {
            int genislik = Math.Max(100, l.ClientSize.Width - l.Padding.Horizontal);
            Size olcu = TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(genislik, int.MaxValue), TextFormatFlags.WordBreak);
            l.Height = Math.Max(26, olcu.Height + l.Padding.Vertical);
        }

        private async Task OncekileriGosterAsync()
        {
            List<string> turetilenler;
            try
            {
                // The lookup runs on a worker thread; any exception it throws simply means no
                // notice is shown.
                turetilenler = await Task.Run(() => YapayZekaUrunServisi.Turetilenler(kaynakTedarikci, kaynak.UrunKodu, hedefTedarikci));
            }
            catch
            {
                return;
            }
            // The form may have closed during the await, so disposed controls are not touched.
            if (IsDisposed || turetilenler.Count == 0)
            {
                return;
            }
            // Lists at most three codes and adds an ellipsis when there are more; five earlier
            // products show the first three followed by "…".
            lblOnceki.Text = "Bu üründen \"" + hedefTedarikci + "\" için daha önce " + turetilenler.Count
                + " ürün üretildi (ürün kodu: " + string.Join(", ", turetilenler.Take(3))
                + (turetilenler.Count > 3 ? "…" : "") + "). Kaydederseniz bunlardan ayrı, yeni bir ürün oluşur.";
            lblOnceki.Visible = true;
            YukseklikAyarla(lblOnceki);
        }

        private async Task KaydetAsync()
        {
            if (mesgul)
            {
                return;
            }
            // Commits a cell edit still in progress so a barcode typed into the grid is included.
            gridVaryant.EndEdit();
            YapayZekaUrunServisi.KayitIstegi istek = new YapayZekaUrunServisi.KayitIstegi
            {
                KaynakTedarikci = kaynakTedarikci,
                HedefTedarikci = hedefTedarikci,
                KaynakUrunKodu = kaynak.UrunKodu,
                MevcutKod = kaydedilenKod,
                Ad = txtYeniAd.Text,
                AciklamaHtml = YapayZekaUrunUretici.DuzMetindenHtml(txtYeniAciklama.Text.Replace(Environment.NewLine, "\n").Trim()),
                Marka = txtYeniMarka.Text,
                Barkod = txtYeniBarkod.Text
            };
            foreach (DataGridViewRow satir in gridVaryant.Rows)
            {
                // New variant barcodes are keyed by the trimmed original barcode of each row; a
                // null cell becomes an empty string through `Convert.ToString`.
                istek.VaryantBarkodlari[Convert.ToString(satir.Cells["Orijinal barkod"].Value).Trim()] =
                    Convert.ToString(satir.Cells["Yeni barkod"].Value).Trim();
            }
            // Resimler değişmediyse boş liste gönderilir ve kaynak ürünün resimleri kullanılır;
            // değiştiyse kullanıcının sırasıyla kaydedilir.
            List<string> resimler = resimIzgarasi.GecerliAdresler();
            // The comparison is ordinal and order-sensitive, so reordering the same images, e.g.
            // [a, b] into [b, a], also counts as a change.
            bool resimleriDegisti = !resimler.SequenceEqual(baslangicResimleri, StringComparer.Ordinal);
            istek.Resimler = resimleriDegisti ? resimler : new List<string>();
            // A changed list that ended up empty is still sent as an empty list, so it only
            // differs from the unchanged case in the status note.
            string resimNotu = !resimleriDegisti
                ? "resimler değişmediği için kaynak ürünün resimleri kullanıldı."
                : resimler.Count == 0
                    ? "resim kalmadığı için kaynak ürünün resimleri kullanıldı."
                    : resimler.Count + " resim sizin sıranızla kaydedildi (varyantlara da aynı resimler verildi).";
            // Captured before the await because `kaydedilenKod` is set once the save succeeds.
            bool ilkKayit = kaydedilenKod == null;
            Mesgul(true, "Kaydediliyor…");
            try
            {
                // The save runs on a worker thread; on success the code is kept and the button is
                // relabelled, so the next press sends this code as `MevcutKod`.
                string kod = await Task.Run(() => YapayZekaUrunServisi.Kaydet(istek));
                if (IsDisposed)
                {
                    return;
                }
                kaydedilenKod = kod;
                btnKaydet.Text = "Değişiklikleri Kaydet";
                Mesgul(false, null);
                DurumYaz("Kaydedildi: \"" + hedefTedarikci + "\" tedarikçisi, ürün kodu " + kod
                    + ". Stok ve fiyat kaynak üründen otomatik güncellenir; " + resimNotu,
                    Color.FromArgb(0, 120, 60));
                // The owning list window is told only on the first save, and only when the owner
                // is a `Yapay_zeka_urunleri`.
                if (ilkKayit && Owner is Yapay_zeka_urunleri pencere)
                {
                    pencere.UretimKaydedildi(kaynakTedarikci, hedefTedarikci, kaynak.UrunKodu);
                }
            }
            catch (Exception hata)
            {
                // The busy state is cleared before the error is shown so the user can try again.
                Mesgul(false, null);
                if (!IsDisposed)
                {
                    Hata("Kaydedilemedi: " + hata.Message);
                }
            }
        }

        private async Task BarkodlariUretAsync()
        {
            Mesgul(true, "Barkodlar üretiliyor…");
            try
            {
                // One code for the product plus one per variant; with three variants, four codes
                // are requested.
                int adet = 1 + kaynak.Varyantlar.Count;
                List<string> barkodlar = await Task.Run(() => YapayZekaUrunUretici.BarkodlarUret(adet));
                if (IsDisposed)
                {
                    return;
                }
                txtYeniBarkod.Text = barkodlar[0];
                // Code 0 went to the main box, so row i receives code i + 1; the bound also stops
                // if fewer codes came back than requested.
                for (int i = 0; i < gridVaryant.Rows.Count && i + 1 < barkodlar.Count; i++)
                {
                    gridVaryant.Rows[i].Cells["Yeni barkod"].Value = barkodlar[i + 1];
                }
                Mesgul(false, null);
            }
            catch (Exception hata)
            {
                Mesgul(false, null);
                if (!IsDisposed)
                {
                    Hata("Barkod üretilemedi: " + hata.Message);
                }
            }
        }

        /// <summary>
        /// Renews only the main product barcode; the variant barcodes in the grid keep their
        /// current values.
        /// </summary>
        private async Task AnaBarkoduYenileAsync()
        {
            if (mesgul)
            {
                return;
            }
            Mesgul(true, "Yeni barkod üretiliyor…");
            try
            {
                List<string> barkodlar = await Task.Run(() => YapayZekaUrunUretici.BarkodlarUret(1));
                if (IsDisposed)
                {
                    return;
                }
                txtYeniBarkod.Text = barkodlar[0];
                Mesgul(false, "Yeni barkod üretildi.");
            }
            catch (Exception hata)
            {
                Mesgul(false, null);
                if (!IsDisposed)
                {
                    Hata("Barkod üretilemedi: " + hata.Message);
                }
            }
        }

        private async Task MetinUretAsync()
        {
            if (mesgul)
            {
                return;
            }
            Mesgul(true, "Yapay zekâ yeni ad ve açıklamayı yazıyor…");
            try
            {
                // No extra input is given; when the form's closing cancels this request, the
                // exception is swallowed and no status is written, while other failures clear the
                // busy state and report the error.
                YapayZekaUrunUretici.MetinSonucu sonuc = await YapayZekaUrunUretici.MetinUretAsync(kaynak, null, iptal.Token);
                if (IsDisposed)
                {
                    return;
                }
                txtYeniAd.Text = sonuc.Ad;
                txtYeniAciklama.Text = sonuc.AciklamaDuz.Replace("\n", Environment.NewLine);
                Mesgul(false, "Ad ve açıklama yapay zekâ ile yazıldı. Kontrol edip düzeltin; beğenmezseniz «Yapay Zekâ ile Yeniden Oluştur» ile karşılaştırarak yenisini alın. Resimleri aşağıdaki kartlardan talimatla düzenleyip sıralayabilirsiniz. Bitince Kaydet'e basın.");
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested)
            {
            }
            catch (Exception hata)
            {
                Mesgul(false, null);
                if (!IsDisposed)
                {
                    Hata("Ad ve açıklama üretilemedi: " + hata.Message);
                }
            }
        }
    }
}
