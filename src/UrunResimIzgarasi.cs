/*
 * A WinForms control that shows one editable card per image slot. Each card wraps a TextBox and
 * optional CheckBox supplied by the caller, so edits land directly in the caller's controls.
 * Typing an address restarts a 500 ms timer on that card, and when it fires the image is
 * downloaded; a per-card version counter throws away results that arrive after a newer load, swap
 * or clear. Card buttons raise events that the grid handles: arrows swap contents with a
 * neighbour, ✕ clears a card and shifts later filled slots forward, and the AI dialog writes its
 * approved URL into the card or the first empty slot before awaiting OnaylandiAsync. One shared
 * CancellationTokenSource is cancelled on dispose so pending downloads stop.
 */
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Bir ürünün en çok 10 resmini kartlar hâlinde topluca gösterip düzenleten denetim.
    /// 
    /// Her kartta resim adresi metin kutusu, yapay zekâ diyaloğunu açan düğme, sıra değiştiren oklar,
    /// listeden çıkaran düğme ve (verildiyse) kilit işareti bulunur.
    /// </summary>
    public class UrunResimIzgarasi : UserControl
    {
        /// <summary>Bir ürünün en çok kaç resmi olabileceği</summary>
        public const int YuvaSayisi = 10;

        /// <summary>
        /// Chooses the wording of the hint, the remove confirmation and the result message, and is
        /// passed on to the AI dialog.
        /// </summary>
        private readonly bool hemenKaydedilir;
        private readonly bool tekSatir;

        /// <summary>Kısa açıklama</summary>
        private readonly Label lblIpucu;
        /// <summary>Yapay zekâ ile yeni resim üret düğmesi</summary>
        private readonly Button btnYeniResim;
        /// <summary>Resim kartlarını dizen panel</summary>
        private readonly FlowLayoutPanel akis;
        /// <summary>Üstteki düğme ve açıklama şeridi</summary>
        private readonly TableLayoutPanel ust;
        /// <summary>Bir yuvadaki resim onaylandığında yuva numarasıyla çağrılır</summary>
        public Func<int, Task> OnaylandiAsync { get; set; }
        /// <summary>Yapay zekâ penceresine verilecek ürün bilgisi</summary>
        public Func<ManuelUrunServisi.ManuelUrun> UrunBilgisi { get; set; }
        /// <summary>Denetim kapanınca süren resim indirmelerini iptal eder</summary>
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();
        /// <summary>Yuvaların kartları, sırayla</summary>
        private readonly List<ResimKart> kartlar = new List<ResimKart>();

        /// <param name="adresler">Mevcut yuvalar (null: boş yuvalar)</param>
        /// <param name="kilitler">Adreslerle aynı sırada kilit işareti denetimleri (null: yok)</param>
        /// <param name="hemenKaydedilir">
        /// true:  Yapay zekâ onayı hemen kaydedilir ve resim kilitlenir
        /// false: Onaylananlar / sıra / çıkarma ürünü kaydederken kullanılır
        /// </param>
        /// <param name="tekSatir">Kartlar alt alta sarılmadan tek satırda dizilir</param>
        public UrunResimIzgarasi(TextBox[] adresler, CheckBox[] kilitler, bool hemenKaydedilir, bool tekSatir)
        {
            this.hemenKaydedilir = hemenKaydedilir;
            this.tekSatir = tekSatir;

            // Without caller boxes the grid creates YuvaSayisi boxes of its own. kilitler is still
            // indexed per slot, so when it is given it must have at least as many entries as
            // adresler.
            if (adresler == null) adresler = Enumerable.Range(0, YuvaSayisi).Select(i => new TextBox()).ToArray();

            // Layout is held until ResumeLayout at the end, so all cards and the top strip are
            // arranged in one pass.
            SuspendLayout();

            // Kartlar yan yana dizilip aşağı kaydırılır; tekSatir modunda ise tek satır hâlinde durur.
            akis = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = !tekSatir,
                Padding = new Padding(4),
                BackColor = Color.FromArgb(246, 246, 249)
            };
            // The number of cards follows adresler.Length, not YuvaSayisi; passing four boxes
            // gives four cards.
            for (int i = 0; i < adresler.Length; i++)
            {
                // Cards are numbered from 1. With ten boxes, card 1 gets no back arrow (onceVar
                // false) and card 10 gets no forward arrow (sonraVar false). Every card shares the
                // grid's cancellation token.
                ResimKart kart = new ResimKart(i + 1, adresler[i], kilitler == null ? null : kilitler[i], onceVar: i > 0, sonraVar: i < adresler.Length - 1, iptal.Token);
                // The per-card AI button always opens the dialog in replace mode for that card;
                // only the top button asks for a new image.
                kart.DuzenleIstendi += k => YapayZekaIleDuzenle(k, false);
                kart.TasimaIstendi += (k, yon) => Tasi(k, yon);
                kart.KaldirmaIstendi += k => Kaldir(k);
                kartlar.Add(kart);
                akis.Controls.Add(kart);
            }

            ust = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(4, 6, 4, 2)
            };
            // The button column sizes to its content, and the hint takes the remaining 100
            // percent, so it can wrap.
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            btnYeniResim = new Button
            {
                Text = "Yapay Zekâ ile Yeni Resim Üret",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 60),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(2, 2, YuvaSayisi, 2),
                Padding = new Padding(8, 4, 8, 4)
            };
            btnYeniResim.FlatAppearance.BorderSize = 0;
            btnYeniResim.Click += (s, e) => YeniResimUret();

            // The middle sentence changes with hemenKaydedilir: it describes either immediate
            // saving and locking, or use at product save time.
            lblIpucu = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(2, 2, 2, 2),
                Text = "Her resmin altındaki düğmeyle yapay zekâya Türkçe talimat verebilirsiniz (ör. «kordondaki marka yazısını sil»). "
                    + (hemenKaydedilir
                        ? "Onayladığınız resim kilitlenir; kilitli resimleri XML güncellemeleri değiştirmez. Sırayı ok düğmeleriyle değiştirip Kaydet'e basın. "
                        : "Onayladığınız resimler ve sıralama, ürünü kaydettiğinizde kullanılır. ✕ ile istemediğiniz resmi çıkarabilirsiniz. ")
                    + "Resme tıklarsanız büyük hâli tarayıcıda açılır."
            };

            ust.Controls.Add(btnYeniResim, 0, 0);
            ust.Controls.Add(lblIpucu, 1, 0);

            // Denetimin eni daraldığında açıklama uzun satır hâlinde taşmasın diye kalan genişliğe sığdırılır
            ust.SizeChanged += (s, e) => lblIpucu.MaximumSize = new Size(Math.Max(120, ust.ClientSize.Width - btnYeniResim.Width - btnYeniResim.Margin.Horizontal - ust.Padding.Horizontal - lblIpucu.Margin.Horizontal), 0);

            Controls.Add(akis);      // DockStyle.Fill önce eklenir ki üst şerit ondan önce yerleşsin
            Controls.Add(ust);

            // Passing true applies the layout held since SuspendLayout right away.
            ResumeLayout(true);
        }

        /// <summary>Bu denetimin sığması için önerilen yükseklik; çağıran form buna göre pencerenin boyutunu verir</summary>
        public int OnerilenYukseklik
        {
            get
            {
                // Measures from the first card and assumes at least one exists; an empty adresler
                // array makes kartlar[0] throw.
                ResimKart bir = kartlar[0];
                // Sum of: the taller of the button and two lines of hint text, the strip padding,
                // one card with its margin, the panel padding, a horizontal scrollbar, and 6 spare
                // pixels. For example, a 15-pixel font gives a card height of 345 plus 12 of
                // margin.
                return Math.Max(btnYeniResim.PreferredSize.Height + btnYeniResim.Margin.Vertical, lblIpucu.Font.Height * 2 + lblIpucu.Margin.Vertical)
                    + ust.Padding.Vertical + bir.Height + bir.Margin.Vertical + akis.Padding.Vertical + SystemInformation.HorizontalScrollBarHeight + 6;
            }
        }

        /// <summary>Doluluktan bağımsız tüm adresler; yuvayla aynı sırada</summary>
        public string[] Adresler
        {
            // Returns one entry per card, empty ones included, so indexes match slot numbers minus
            // one.
            get { return kartlar.Select(k => k.Adres.Text.Trim()).ToArray(); }
        }

        /// <summary>Yuvalardaki kilit işareti denetimlerinin durumları (resim kartlarında kilit denetimi yoksa hep false)</summary>
        public bool[] Kilitler
        {
            // A card without a lock control reports false.
            get { return kartlar.Select(k => k.Kilit != null && k.Kilit.Checked).ToArray(); }
        }

        /// <summary>Geçerli adresi olan yuvaların adresleri, sırayla</summary>
        public List<string> GecerliAdresler()
        {
            return kartlar.Where(k => k.Gecerli).Select(k => k.Adres.Text.Trim()).ToList();
        }

        /// <summary>İlk geçerli adres; hiçbiri yoksa null</summary>
        public string IlkGecerliAdres
        {
            get
            {
                // Uses the same validity rule as GecerliAdresler, so blank or non-http text is
                // skipped.
                ResimKart ilk = kartlar.FirstOrDefault(k => k.Gecerli);
                return ilk == null ? null : ilk.Adres.Text.Trim();
            }
        }

        /// <summary>Yuvaları verilen adreslerle doldurur (diğerleri boşaltılır).</summary>
        public void AdresleriYukle(IList<string> adresler)
        {
            // Addresses beyond the card count are ignored, and null clears every slot. Each Text
            // assignment fires TextChanged, so changed cards reload after their timer.
            for (int i = 0; i < kartlar.Count; i++)
            {
                kartlar[i].Adres.Text = adresler != null && i < adresler.Count ? adresler[i] : "";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel comes before Dispose so that in-flight downloads observe the
                // cancellation, which each card's YukleAsync catches quietly.
                iptal.Cancel();
                iptal.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>Kart taşıma: içerik (adres, kilit, resim) yuvalar arası değiştirilir</summary>
        private void Tasi(ResimKart kart, int yon)
        {
            // IndexOf gives -1 for an unknown card. A target outside 0..Count-1 (the first card
            // moving back, the last moving forward) does nothing.
            int i = kartlar.IndexOf(kart);
            int j = i + yon;
            if (i < 0 || j < 0 || j >= kartlar.Count) return;
            // Contents are swapped rather than controls, so card numbers and screen positions stay
            // fixed.
            kart.IcerikDegistir(kartlar[j]);
        }

        /// <summary>Bir resmi listeden çıkarıp sonraki resimlerin bir öne kaymasını sağlar.</summary>
        private void Kaldir(ResimKart kart)
        {
            // There is nothing to remove only when the box is blank. A non-empty but invalid
            // address can still be removed.
            if (!kart.Gecerli && kart.Adres.Text.Trim().Length == 0) return;

            // Geri alınamayan bir işlem olduğu için onay istenir
            if (MessageBox.Show(FindForm(),
                    "Resim " + kart.No + " listeden çıkarılsın mı? Sonraki resimler bir sıra öne kayar."
                    + (hemenKaydedilir ? "\n\nDeğişiklik Kaydet'e bastığınızda ürüne yazılır." : ""),
                    "Resmi Çıkar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The cleared card is bubbled forward by swapping with each next card until an empty
            // one is reached. For slots 1–5 filled and slot 2 removed: clear 2, then swap 2↔3,
            // 3↔4, 4↔5, and stop at empty slot 6. Images 1, 3, 4, 5 now sit in slots 1–4.
            kart.Temizle();
            for (int i = kartlar.IndexOf(kart); i < kartlar.Count - 1; i++)
            {
                // Stops at the first blank slot, so filled slots after a gap are not pulled
                // forward.
                if (kartlar[i + 1].Adres.Text.Trim().Length == 0) break;
                kartlar[i].IcerikDegistir(kartlar[i + 1]);
            }
        }

        /// <summary>İlk resmi olmayan yuvanın numarası (yoksa null) — yapay zekâ ile yeni resim bu yuvaya yazılır</summary>
        private int? BosYuva()
        {
            // A slot counts as empty only when its trimmed text is blank; an invalid address still
            // occupies the slot.
            ResimKart bos = kartlar.FirstOrDefault(k => k.Adres.Text.Trim().Length == 0);
            return bos == null ? (int?)null : bos.No;
        }

        private void YeniResimUret()
        {
            // The first valid image is the source the dialog works from when making a new image.
            ResimKart kaynak = kartlar.FirstOrDefault(k => k.Gecerli);
            if (kaynak == null)
            {
                MessageBox.Show(FindForm(), "Yeni resim üretmek için ürünün en az bir resmi olmalı.", "Yeni Resim", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            YapayZekaIleDuzenle(kaynak, true);
        }

        /// <summary>
        /// Yapay zekâ düzenleme diyaloğunu (Türkçe talimat + sonuç ön izleme) kart için açar.
        /// Onaylanan sonucun yazılacağı kart diyalog açılırken belirlenir.
        /// </summary>
        private void YapayZekaIleDuzenle(ResimKart kart, bool yeniResimIcin)
        {
            string kaynak = kart.Adres.Text.Trim();
            // The empty-slot list is a snapshot taken when the dialog opens; the slot actually
            // used is looked up again on approval.
            List<int> bosYuvalar = kartlar.Where(k => k.Adres.Text.Trim().Length == 0).Select(k => k.No).ToList();

            // The dialog is disposed when ShowDialog returns, whatever the result.
            using (Yapay_zeka_resim_duzenle duzenleme = new Yapay_zeka_resim_duzenle(kaynak, kart.No, bosYuvalar, yeniResimIcin, hemenKaydedilir))
            {
                // The callback keeps a reference to the card clicked. For a new image,
                // OnayliResmiKullanAsync ignores it and picks the first empty slot at approval
                // time.
                duzenleme.OnayliResmiKullanAsync = (yeniUrl, yeniEkle) => OnayliResmiKullanAsync(kart, yeniUrl, yeniEkle);
                duzenleme.UrunBilgisi = UrunBilgisi;
                duzenleme.ShowDialog(FindForm());
            }
        }

        /// <summary>Onaylanan resim adresini karta (yeni resimse ilk boş yuvaya) yazar ve sonucu anlatan metni döndürür</summary>
        private async Task<string> OnayliResmiKullanAsync(ResimKart kart, string url, bool yeniEkle)
        {
            ResimKart hedef = kart;
            if (yeniEkle)
            {
                // With every slot filled, the exception carries the approved URL in its message to
                // whoever awaits the callback.
                int? bos = BosYuva();
                if (bos == null) throw new InvalidOperationException("ürünün " + YuvaSayisi + " resim yeri dolu. Resim adresi: " + url);
                hedef = kartlar.First(k => k.No == bos.Value);
            }

            // Assigning the text triggers the card's debounced reload, so the preview updates
            // about 500 ms later.
            hedef.Adres.Text = url;

            // The lock is ticked whenever the card has one, whichever mode is set.
            if (hedef.Kilit != null) hedef.Kilit.Checked = true;

            // Awaited before the message is built, so the caller's save handler has finished
            // before the text is returned.
            if (OnaylandiAsync != null) await OnaylandiAsync(hedef.No);

            return (yeniEkle
                ? "Ürüne " + hedef.No + ". resim olarak eklendi"
                : "Ürünün " + hedef.No + ". resminin yerine konuldu")
                + (hemenKaydedilir ? ", kaydedildi ve kilitlendi." : "; ürünü kaydettiğinizde kullanılır.");
        }

        /// <summary>Bir resim yuvasının düzenleme kartı: başlık + sıra / çıkar düğmeleri + kilit + resim + adres + yapay zekâ düğmesi</summary>
        private sealed class ResimKart : Panel
        {
            /// <summary>Yapay zekâ düğmesinin etkin rengi</summary>
            static readonly Color Mor = Color.FromArgb(91, 70, 190);
            /// <summary>Yapay zekâ düğmesinin etkin olmayan rengi</summary>
            static readonly Color Pasif = Color.FromArgb(190, 190, 196);

            /// <summary>Yapay zekâ ile düzenle düğmesine basıldığında</summary>
            public event Action<UrunResimIzgarasi.ResimKart> DuzenleIstendi;
            /// <summary>Sıra oklarından birine basıldığında (yön: -1 / +1)</summary>
            public event Action<UrunResimIzgarasi.ResimKart, int> TasimaIstendi;
            /// <summary>✕ düğmesine basıldığında</summary>
            public event Action<UrunResimIzgarasi.ResimKart> KaldirmaIstendi;

            /// <summary>
            /// One-based slot number, fixed for the card's lifetime. Swaps move content, not
            /// numbers.
            /// </summary>
            public readonly int No;
            /// <summary>
            /// The caller's controls are re-parented into this card, and their Dock, Anchor and
            /// Margin are overwritten below.
            /// </summary>
            public readonly TextBox Adres;
            public readonly CheckBox Kilit;

            /// <summary>Denetim kapanınca indirmeyi iptal eder</summary>
            private readonly CancellationToken iptal;

            readonly PictureBox resim = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Margin = new Padding(2),
                Cursor = Cursors.Hand
            };

            /// <summary>
            /// Starts disabled, and DurumuYenile enables it once the address is valid.
            /// </summary>
            readonly Button btnYz = new Button
            {
                Text = "Yapay Zekâ ile Düzenle",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(2, 4, 2, 2),
                Enabled = false
            };

            /// <summary>
            /// Arrow and ✕ buttons use the shared compact style from KucukDugme.
            /// </summary>
            readonly Button btnOnce = KucukDugme("◀");
            readonly Button btnSonra = KucukDugme("▶");
            readonly Button btnKaldir = KucukDugme("✕");

            /// <summary>Her karakter için resim indirmek yerine kullanıcı yazmayı bıraktıktan sonra açılır</summary>
            readonly System.Windows.Forms.Timer gecikme = new System.Windows.Forms.Timer { Interval = 500 };

            readonly ToolTip ipucu = new ToolTip();

            /// <summary>Resim yokken gösterilecek metin (geçersiz adres / yükleniyor / açılamadı / yok)</summary>
            string metin = "Resim yok";

            /// <summary>Eski yüklemelerin sonuçlarını atmak için sürüm sayacı</summary>
            int surum;

            /// <summary>Adres programca değiştirilirken yüklemeyi tetiklememek için</summary>
            bool sessiz;

            public bool Gecerli
            {
                get { return GecerliMi(Adres.Text.Trim()); }
            }

            public ResimKart(int no, TextBox adres, CheckBox kilit, bool onceVar, bool sonraVar, CancellationToken iptal)
            {
                No = no;

                Adres = adres;
                Kilit = kilit;
                this.iptal = iptal;

                // Sizes scale with the address box's font height. A 15-pixel font gives a 270×345
                // card, so the layout follows system font scaling.
                int satir = adres.Font.Height;
                Width = satir * 18;
                Height = satir * 23;
                Margin = new Padding(6);
                Padding = new Padding(4);
                BackColor = Color.White;
                BorderStyle = BorderStyle.FixedSingle;

                // Four rows: the header, the picture (taking all spare height), the address box
                // and the AI button.
                TableLayoutPanel ana = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Margin = new Padding(0)
                };
                ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                TableLayoutPanel baslik = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 5,
                    RowCount = 1,
                    AutoSize = true,
                    Margin = new Padding(0)
                };
                baslik.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // Columns 1–4 size to their content for the two arrows, ✕ and the optional lock;
                // the title column takes the rest.
                for (int i = 0; i < 4; i++) baslik.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                baslik.Controls.Add(new Label
                {
                    Text = "Resim " + no,
                    AutoSize = true,
                    Font = new Font(adres.Font, FontStyle.Bold),
                    Margin = new Padding(2, 5, 2, 2)
                }, 0, 0);
                btnOnce.Enabled = onceVar;
                btnSonra.Enabled = sonraVar;
                baslik.Controls.Add(btnOnce, 1, 0);
                baslik.Controls.Add(btnSonra, 2, 0);
                baslik.Controls.Add(btnKaldir, 3, 0);
                // Without a lock control, column 4 of the header stays empty.
                if (kilit != null)
                {
                    kilit.Dock = DockStyle.None;
                    kilit.Anchor = AnchorStyles.Right;
                    kilit.AutoSize = true;
                    kilit.Margin = new Padding(6, 2, 2, 2);
                    baslik.Controls.Add(kilit, 4, 0);
                }

                adres.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                adres.Dock = DockStyle.Fill;
                adres.Margin = new Padding(2, 4, 2, 0);

                // Tall enough for the button text to wrap onto two lines.
                btnYz.MinimumSize = new Size(0, satir * 2 + 6);
                btnYz.FlatAppearance.BorderSize = 0;
                btnYz.BackColor = Pasif;
                // Colour follows the enabled state, so every Enabled change made by DurumuYenile
                // also updates the colour.
                btnYz.EnabledChanged += (s, e) => { btnYz.BackColor = btnYz.Enabled ? Mor : Pasif; };

                ana.Controls.Add(baslik, 0, 0);
                ana.Controls.Add(resim, 0, 1);
                ana.Controls.Add(adres, 0, 2);
                ana.Controls.Add(btnYz, 0, 3);
                Controls.Add(ana);

                ipucu.SetToolTip(btnYz, "Bu resim için yapay zekâya talimat verin; sonucu onaylarsanız resim değiştirilir ya da yeni resim olarak eklenir.");
                ipucu.SetToolTip(btnOnce, "Bu resmi bir öne al");
                ipucu.SetToolTip(btnSonra, "Bu resmi bir sona al");
                ipucu.SetToolTip(btnKaldir, "Bu resmi listeden çıkar");

                // The status text is drawn only while no image is shown, which is how "loading",
                // "could not open" and similar states appear.
                resim.Paint += (s, e) =>
                {
                    if (resim.Image != null) return;
                    TextRenderer.DrawText(e.Graphics, metin, Font, resim.ClientRectangle, Color.DimGray,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                };
                // Only http/https addresses are opened through the shell, and any failure to
                // launch is ignored.
                resim.Click += (s, e) =>
                {
                    string url = Adres.Text.Trim();
                    if (!GecerliMi(url)) return;
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch { }
                };

                // sessiz is set while code swaps or clears text, so those changes do not restart
                // the timer. Every user keystroke restarts the 500 ms wait.
                adres.TextChanged += (s, e) =>
                {
                    if (sessiz) return;
                    gecikme.Stop();
                    gecikme.Start();
                };
                // The timer is stopped first so that each quiet period leads to exactly one load.
                gecikme.Tick += async (s, e) => { gecikme.Stop(); await YukleAsync(); };

                btnYz.Click += (s, e) => { DuzenleIstendi?.Invoke(this); };
                btnOnce.Click += (s, e) => { TasimaIstendi?.Invoke(this, -1); };
                btnSonra.Click += (s, e) => { TasimaIstendi?.Invoke(this, +1); };
                btnKaldir.Click += (s, e) => { KaldirmaIstendi?.Invoke(this); };

                // Only button states and repainting are set here. No download starts until the
                // text changes, so a box that already holds a URL shows "Resim yok" until then.
                DurumuYenile();
            }

            static Button KucukDugme(string metin)
            {
                // Auto-sized flat buttons with a light border, in a symbol font so the arrow and ✕
                // glyphs show.
                return new Button
                {
                    Text = metin,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI Symbol", 10F),
                    Margin = new Padding(1, 1, 1, 1),
                    Padding = new Padding(2, 0, 2, 0),
                    FlatAppearance = { BorderColor = Color.FromArgb(200, 200, 206) }
                };
            }

            static bool GecerliMi(string url)
            {
                // Case-insensitive prefix check only; anything else, including blank text, is
                // invalid.
                return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>Kartın adresini, kilidini ve resmini boşaltır</summary>
            public void Temizle()
            {
                // The timer is stopped and sessiz is set first, so clearing the text does not
                // schedule a reload.
                gecikme.Stop();
                sessiz = true;
                Adres.Text = "";
                if (Kilit != null) Kilit.Checked = false;
                sessiz = false;
                // Bumping the version makes any download still in flight discard its result
                // instead of filling the cleared card.
                surum++;
                ResmiDegistir(null);
                metin = "Resim yok";
                DurumuYenile();
            }

            /// <summary>İki kartın adresini, kilidini ve resmini yer değiştirir</summary>
            public void IcerikDegistir(ResimKart diger)
            {
                // Both timers are stopped and both cards are silenced, so the text swap does not
                // queue downloads for either card.
                gecikme.Stop();
                diger.gecikme.Stop();
                sessiz = true;
                diger.sessiz = true;

                string adres = Adres.Text;
                Adres.Text = diger.Adres.Text;
                diger.Adres.Text = adres;

                // Lock states are swapped only when both cards have a lock control.
                if (Kilit != null && diger.Kilit != null)
                {
                    bool kilit = Kilit.Checked;
                    Kilit.Checked = diger.Kilit.Checked;
                    diger.Kilit.Checked = kilit;
                }

                // Image objects move by reference without disposing, so each image now belongs to
                // the other card.
                Image gorsel = this.resim.Image;
                this.resim.Image = diger.resim.Image;
                diger.resim.Image = gorsel;

                string metin = this.metin;
                this.metin = diger.metin;
                diger.metin = metin;

                sessiz = false;
                diger.sessiz = false;
                // Both versions are bumped so a download started for an earlier address cannot
                // land in a card that now holds different content.
                surum++;
                diger.surum++;

                DurumuYenile();
                diger.DurumuYenile();

                // Geçerli adresi olup resmi yüklenmemiş kartta yükleme yeniden başlatılır
                if (resim.Image == null && Gecerli) gecikme.Start();
                if (diger.resim.Image == null && diger.Gecerli) diger.gecikme.Start();
            }

            /// <summary>Düğmelerin etkinliğini adrese göre günceller</summary>
            private void DurumuYenile()
            {
                // The AI button needs a valid URL, while ✕ only needs non-blank text.
                btnYz.Enabled = Gecerli;
                btnKaldir.Enabled = Adres.Text.Trim().Length > 0;
                resim.Invalidate();
            }

            private async Task YukleAsync()
            {
                // Claims a new version. Results are applied only if no later load, swap or clear
                // has bumped surum in the meantime.
                int o = ++surum;
                string url = (Adres.Text ?? "").Trim();
                bool gecerli = GecerliMi(url);

                // The old image is disposed before downloading, so the card shows the loading text
                // rather than a stale picture.
                DurumuYenile();
                ResmiDegistir(null);

                if (!gecerli)
                {
                    // Blank text and text without an http/https prefix get different messages.
                    metin = url.Length == 0 ? "Resim yok" : "Adres http:// ya da https:// ile başlamalı";
                    resim.Invalidate();
                    return;
                }

                metin = "Yükleniyor…";
                resim.Invalidate();
                try
                {
                    // After the await, an image for an older version or a disposed card is
                    // disposed rather than shown.
                    Image yeni = await ResimYukleyici.IndirAsync(url, iptal);
                    if (o != surum || IsDisposed)
                    {
                        yeni.Dispose();
                        return;
                    }
                    ResmiDegistir(yeni);
                }
                catch (OperationCanceledException) when (iptal.IsCancellationRequested)
                {
                    // Denetim kapatıldı
                }
                catch
                {
                    // Errors for an outdated version or a disposed card are ignored, so a stale
                    // failure cannot overwrite a newer state.
                    if (o == surum && !IsDisposed)
                    {
                        metin = "Resim açılamadı";
                        resim.Invalidate();
                    }
                }
            }

            /// <summary>Resmi değiştirir ve eskisini atar</summary>
            private void ResmiDegistir(Image yeni)
            {
                // The ReferenceEquals check stops the image from being disposed when the same
                // image is set again.
                Image eski = resim.Image;
                resim.Image = yeni;
                if (!ReferenceEquals(eski, yeni)) eski?.Dispose();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The timer is disposed first so no tick can start a load after disposal. The
                    // shown image is released through ResmiDegistir.
                    gecikme.Dispose();
                    ipucu.Dispose();
                    ResmiDegistir(null);
                }
                base.Dispose(disposing);
            }
        }
    }
}
