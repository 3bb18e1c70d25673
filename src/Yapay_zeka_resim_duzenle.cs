/*
 * Runs a modal editing session in which a product picture is changed by a remote image service.
 * The user types an instruction, or paints a mask over the area to remove, and sends it. The job
 * is then polled until its preview arrives, and each preview becomes a numbered step in a strip
 * under the pictures. Any step can be approved separately, for a fee. Approval hands the server's
 * result to OnayliResmiKullanAsync, which either replaces picture resimNo once or fills the next
 * free slot from bosYuvalar. The gecmis list, whose entry 0 is always the original, is shared
 * state for the whole form. So are the kaynak (left, sent as source) and secili (right,
 * approvable) steps and the calisiyor flag, which Calisiyor spreads to every control. Callers set
 * UrunBilgisi and OnayliResmiKullanAsync before showing the form, because OnLoad reads
 * UrunBilgisi.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Yapay zekâ ile resim değiştirme. Sonuç beğenilmezse üzerinden devam edilebilir;
    /// her sonuç ayrı ayrı onaylanır. Onaylanan resim mevcut resmin yerine ya da yeni resim olarak eklenir.
    /// </summary>
    public class Yapay_zeka_resim_duzenle : Form
    {
        // Ücretler sunucudan güncellenebildiğinden başlangıç değerleri yalnız sunucuya
        // ulaşılamadığı anlar içindir.
        private static decimal uretimUcreti = 0.25m;
        /// <summary>
        /// Charged instead of uretimUcreti for every send made once the history holds at least one
        /// result (see GonderimUcreti). Because the field is static, a value read from the server
        /// stays in effect for every later window in the same process.
        /// </summary>
        private static decimal devamUcreti = 0.10m;
        /// <summary>
        /// Charged for each approval, on top of the send fee. It appears in the approve button
        /// text, the info line and both confirmation dialogs.
        /// </summary>
        private static decimal onayUcreti = 0.75m;

        private static readonly Color Mavi = Color.FromArgb(40, 110, 170);
        private static readonly Color Yesil = Color.FromArgb(0, 120, 60);
        private static readonly Color Mor = Color.FromArgb(91, 70, 190);
        /// <summary>
        /// Shared fonts for the step buttons; AdimRenkleri switches to the bold one for the
        /// selected and the source step.
        /// </summary>
        private static readonly Font AdimYazisi = new Font("Segoe UI", 8.5f);
        private static readonly Font AdimYazisiKalin = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        // Silinecek alanı boyamak için maskeye çizilen renk; orijinal resim aynen bırakılır.
        private static readonly Color BoyaRengi = Color.FromArgb(255, 0, 255);

        /// <summary>
        /// One entry of the step history. The original picture has No 0 and no IsId, and each
        /// finished job adds one with its server job id. The form owns the images it holds and
        /// disposes them in OnFormClosed.
        /// </summary>
        private sealed class Adim
        {
            /// <summary>
            /// Set only after the server confirms approval. It blocks a second approval through
            /// Onaylanabilir and tints the step button green with a check mark.
            /// </summary>
            public bool Onaylandi;
            // 0 = ürünün asıl resmi; 1, 2, … = önceki sonuçlar. Her biri ayrı onaylanabilir.
            public int No;
            /// <summary>
            /// Server job id; null for the original, which is why GonderAsync falls back to the
            /// picture URL when the original is the source.
            /// </summary>
            public string IsId;
            public string Talimat;
            /// <summary>
            /// Full-size preview shown in the right box or moved to the left as a new source.
            /// </summary>
            public Image Resim;
            /// <summary>
            /// 64×64 thumbnail made by Kucult and used as the step button image.
            /// </summary>
            public Image Kucuk;
            public Button Dugme;
            // Yeni çekimlerde orijinalin görünüşünden ne kadar ayrıldığı (ölçme hatası olursa boş kalır).
            public int? Fark;
            // Otomatik kontrolden: ürün asıl resimdekiyle aynı mı?
            public string KontrolNotu;
            /// <summary>
            /// True when the background comparison reported a different product; status messages
            /// for this step are then shown in dark orange.
            /// </summary>
            public bool KontrolUyarisi;
        }

        /// <summary>
        /// Address of the current product picture. It is downloaded for display, sent as the source
        /// while the original is the source, and used as the reference for comparisons and
        /// suggestions.
        /// </summary>
        private readonly string kaynakUrl;
        /// <summary>
        /// Affects only wording, in KayitMetni and in the hint shown when the approve callback
        /// fails.
        /// </summary>
        private readonly bool hemenKaydedilir;
        /// <summary>
        /// Picture number replaced when the «instead» target is used.
        /// </summary>
        private readonly int resimNo;
        /// <summary>
        /// Free picture numbers, consumed in list order; eklenen is the index of the next one.
        /// Example: with {4, 5}, the first add-new approval goes to picture 4, the second to 5, and
        /// after that SonrakiBosYuva is null and add-new is disabled.
        /// </summary>
        private readonly List<int> bosYuvalar;
        private int eklenen;
        /// <summary>
        /// Replacing picture resimNo is allowed only once per window; after it the target switches
        /// to add-new when a slot is left.
        /// </summary>
        private bool yerineKullanildi;
        /// <summary>
        /// Called after a successful server approval with the value returned by the service and
        /// whether the result is a new picture. The string it returns is appended to the status
        /// line. If it throws, the approval still counts and only the message turns red.
        /// </summary>
        public Func<string, bool, Task<string>> OnayliResmiKullanAsync { get; set; }
        /// <summary>
        /// Supplies the product for scene suggestions. When it is null, OnLoad hides the suggestion
        /// button and Calisiyor keeps it disabled.
        /// </summary>
        public Func<Services.ManuelUrunServisi.ManuelUrun> UrunBilgisi { get; set; }
        /// <summary>
        /// Number of successful approvals in this window; the closing prompt mentions it and
        /// callers can read it afterwards.
        /// </summary>
        public int OnaylananSayisi { get; private set; }

        /// <summary>
        /// Both picture boxes use Zoom mode; ResimAlani recomputes the same letterboxed rectangle
        /// so that mouse points and mask overlays line up with the shown image.
        /// </summary>
        private readonly PictureBox picKaynak = Kutu();
        private readonly PictureBox picSonuc = Kutu();
        private readonly Label lblKaynakBaslik = Baslik("", Color.DimGray);
        private readonly Label lblSonucBaslik = Baslik("Yapay zekâ sonucu", Mor);
        /// <summary>
        /// Step strip, hidden until a second step exists. Its fixed 112-pixel height fits the
        /// 100-pixel step buttons plus their 4-pixel margins.
        /// </summary>
        private readonly FlowLayoutPanel flpGecmis = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Visible = false,
            MinimumSize = new Size(0, 112), MaximumSize = new Size(0, 112),
            Margin = new Padding(0, 4, 0, 0), BackColor = Color.FromArgb(246, 246, 249)
        };
        private readonly Label lblTalimat = new Label
        {
            AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(3, 8, 3, 3)
        };
        /// <summary>
        /// Instruction box limited to 300 characters. OneriSec cuts the suggestion text to the same
        /// length so that OneriKullaniliyor can still match it exactly.
        /// </summary>
        private readonly TextBox txtTalimat = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 300
        };
        private readonly RadioButton rbDuzenle = new RadioButton
        {
            Text = "Resmi düzenle (yalnız yazdığımı uygula, gerisini aynen koru)", AutoSize = true,
            Checked = true, Margin = new Padding(3, 6, 14, 3)
        };
        private readonly RadioButton rbYeniden = new RadioButton
        {
            Text = "Yeniden oluştur (yeni bir çekim üret, yazdığımı da uygula)", AutoSize = true,
            Margin = new Padding(3, 6, 14, 3)
        };
        /// <summary>
        /// Item 0 is the «mixed» choice, and items from 1 on mirror YapayZekaResimServisi.Sahneler
        /// in the same order, which SahneSec relies on. The box is enabled only in regenerate mode
        /// while idle.
        /// </summary>
        private readonly ComboBox cmbSahne = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(3, 3, 3, 3),
            Enabled = false
        };
        private readonly Button btnOneri = new Button
        {
            Text = "✦ Yapay zekâdan öneri al", AutoSize = true, Height = 28,
            FlatStyle = FlatStyle.Flat, Margin = new Padding(14, 2, 3, 3)
        };
        private readonly ComboBox cmbOneri = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Margin = new Padding(3, 3, 3, 3),
            Visible = false
        };
        /// <summary>
        /// Replaced on each successful suggestion request; cmbOneri items are index-aligned with
        /// this list.
        /// </summary>
        private List<TopluUretimPlanlayici.SahneOnerisi> oneriler = new List<TopluUretimPlanlayici.SahneOnerisi>();
        // Seçilen öneri ve talimat kutusuna yazılan Türkçesi.
        private TopluUretimPlanlayici.SahneOnerisi seciliOneri;
        private string oneriTurkcesi;
        /// <summary>
        /// The captions of both target buttons are set by HedefSecenekleriniYaz because they
        /// include slot numbers and the «done» mark.
        /// </summary>
        private readonly RadioButton rbYerine = new RadioButton { AutoSize = true, Margin = new Padding(3, 6, 14, 3) };
        private readonly RadioButton rbYeniEkle = new RadioButton { AutoSize = true, Margin = new Padding(3, 6, 14, 3) };
        /// <summary>
        /// The three main buttons take their colours from RenkBagla; DugmeleriYaz sets their texts,
        /// which include the current prices.
        /// </summary>
        private readonly Button btnGonder = AnaDugme(150);
        private readonly Button btnDevam = AnaDugme(150);
        private readonly Button btnOnayla = AnaDugme(150);
        private readonly Button btnKapat = new Button
        {
            Text = "Kapat", AutoSize = true, Height = 32, MinimumSize = new Size(90, 32)
        };
        private readonly Label lblDurum = new Label
        {
            Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(3, 4, 3, 4),
            Margin = new Padding(3, 6, 3, 3)
        };
        private readonly Label lblBilgi = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 6, 3, 3)
        };
        private readonly ToolTip ipucu = new ToolTip();
        /// <summary>
        /// Cancelled when the window closes. Every server call and polling delay uses its token,
        /// and the handlers swallow OperationCanceledException only when this source requested it.
        /// </summary>
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();

        /// <summary>
        /// History of steps: the original is added first in the constructor, and each result is
        /// appended with No equal to the list count at that moment, so No also equals the list
        /// index.
        /// </summary>
        private readonly List<Adim> gecmis = new List<Adim>();
        private readonly Adim asil = new Adim { No = 0 };
        /// <summary>
        /// Step whose image is on the left and is sent as the job source; it starts as the
        /// original.
        /// </summary>
        private Adim kaynak;
        private Adim secili;               // ikinci bölmede o an gösterilen sonuç
        /// <summary>
        /// Placeholder texts drawn by BosYaz while the matching box has no image.
        /// </summary>
        private string kaynakMetni = "Yükleniyor…";
        private string sonucMetni = "Henüz sonuç yok.";
        private string calisanIs;          // arka planda sonucu beklenen işin kimliği
        /// <summary>
        /// Busy flag, changed only through Calisiyor. It stops painting, step switching, continuing
        /// and approving, and it picks the closing question.
        /// </summary>
        private bool calisiyor;
        /// <summary>
        /// Once the user clicks a target button, switching between edit and regenerate no longer
        /// resets the target to its default.
        /// </summary>
        private bool hedefElle;
        /// <summary>
        /// Counts sends. It is incremented before SahneSec, so the «mixed» scene rotation starts at
        /// the first scene on the first send.
        /// </summary>
        private int deneme;

        // Silinecek ya da değiştirilecek alan resmin üzerine elle boyanabilir. Maskenin en uzun
        // kenarı 1024 pikseli geçmez; şeffaf (alfa = 0) olmayan her piksel «burayı doldur» demektir.
        private Bitmap maske;
        /// <summary>
        /// Toggles paint mode; mouse input on the left picture paints only while this is checked.
        /// </summary>
        private readonly CheckBox chkBoya = new CheckBox
        {
            Text = "Silinecek alanı boya", Appearance = Appearance.Button, AutoSize = true,
            FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter,
            MinimumSize = new Size(170, 28), Margin = new Padding(3, 3, 8, 3)
        };
        /// <summary>
        /// Thickness choice; FircaKalinligi maps its index 0, 1 or 2 to a base width of 14, 30 or
        /// 60 mask pixels at a 1024-pixel long side.
        /// </summary>
        private readonly ComboBox cmbFirca = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(3, 4, 8, 3)
        };
        private readonly LinkLabel lnkBoyaTemizle = new LinkLabel
        {
            Text = "boyayı temizle", AutoSize = true, Margin = new Padding(3, 7, 8, 3), Enabled = false
        };
        private readonly Label lblBoyaIpucu = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 7, 3, 3)
        };
        /// <summary>
        /// Tool buttons start disabled; BoyaDurumunuYaz enables them only while paint mode is on
        /// and the form is idle.
        /// </summary>
        private readonly RadioButton rbFirca = AracDugmesi("Fırça", true);
        private readonly RadioButton rbDikdortgen = AracDugmesi("Dikdörtgen", false);
        private readonly RadioButton rbElips = AracDugmesi("Yuvarlak", false);
        private readonly RadioButton rbSerbest = AracDugmesi("Serbest alan", false);
        private readonly RadioButton rbSilgi = AracDugmesi("Silgi", false);
        private readonly Button btnGeriAl = new Button
        {
            Text = "↶ Geri al", AutoSize = true, FlatStyle = FlatStyle.Flat,
            Margin = new Padding(3, 3, 8, 3), Enabled = false
        };
        /// <summary>
        /// True while the mask holds clearly painted pixels. It switches the send to edit mode with
        /// the mask attached and changes the instruction label.
        /// </summary>
        private bool boyaVar;
        /// <summary>
        /// Set only during a brush or eraser drag and holds the last mask point, so each mouse move
        /// draws one segment from it.
        /// </summary>
        private Point? sonBoyaNoktasi;
        /// <summary>
        /// Start and current corner of a rectangle or ellipse drag, in mask coordinates; null when
        /// no shape is being dragged.
        /// </summary>
        private Point? sekilBaslangici;
        private Point? sekilSonu;
        // Serbest alan, çevresi fareyle çizilerek seçilir; köşe sayısı sınırsızdır.
        private readonly List<Point> serbestNoktalar = new List<Point>();
        // Her boya hareketinden önce önceki halin görüntüsü alınır; «Geri al» bunları sırayla döndürür.
        private readonly List<Bitmap> geriAlinacaklar = new List<Bitmap>();

        /// <summary>
        /// Builds the whole layout and wires events; nothing is downloaded here. OnLoad fetches the
        /// picture and prices.
        /// </summary>
        public Yapay_zeka_resim_duzenle(string kaynakUrl, int resimNo, IList<int> bosYuvalar,
            bool yeniResimIcin, bool hemenKaydedilir)
        {
            this.hemenKaydedilir = hemenKaydedilir;
            this.kaynakUrl = kaynakUrl;
            this.resimNo = resimNo;
            // Copied so that later changes to the caller's list don't move targets; a null list
            // means no free slot.
            this.bosYuvalar = new List<int>(bosYuvalar ?? Array.Empty<int>());

            // The original is both the first history entry and the initial source.
            kaynak = asil;
            gecmis.Add(asil);
            Text = yeniResimIcin
                ? "Yapay Zekâ ile Yeni Resim Üret"
                : "Yapay Zekâ ile Resim Düzenle — Resim " + resimNo;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 860);
            MinimumSize = new Size(760, 680);
            // Resimler büyük görünsün diye pencere ekranı kaplar.
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9.5f);

            // Nine rows: pictures fill the spare height (row 0 at 100%), then the step strip, the
            // instruction label, the 70-pixel instruction box, the mode options, the target
            // choice, status, buttons and the price info.
            var kok = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(10, 8, 10, 6)
            };
            kok.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            kok.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Two equal columns for source and result, with a title row above and the paint
            // toolbar below spanning both columns.
            var resimler = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = new Padding(0)
            };
            resimler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            resimler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            resimler.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resimler.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            resimler.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            resimler.Controls.Add(lblKaynakBaslik, 0, 0);
            resimler.Controls.Add(lblSonucBaslik, 1, 0);
            resimler.Controls.Add(picKaynak, 0, 1);
            resimler.Controls.Add(picSonuc, 1, 1);
            var boyaArac = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 2, 0, 0)
            };
            boyaArac.Controls.Add(chkBoya);
            var araclar = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 6, 0)
            };
            araclar.Controls.Add(rbFirca);
            araclar.Controls.Add(rbDikdortgen);
            araclar.Controls.Add(rbElips);
            araclar.Controls.Add(rbSerbest);
            araclar.Controls.Add(rbSilgi);
            boyaArac.Controls.Add(araclar);
            boyaArac.Controls.Add(new Label { Text = "Kalınlık", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            boyaArac.Controls.Add(cmbFirca);
            boyaArac.Controls.Add(btnGeriAl);
            boyaArac.Controls.Add(lnkBoyaTemizle);
            boyaArac.Controls.Add(lblBoyaIpucu);
            resimler.Controls.Add(boyaArac, 0, 2);
            resimler.SetColumnSpan(boyaArac, 2);
            kok.Controls.Add(resimler, 0, 0);
            kok.Controls.Add(flpGecmis, 0, 1);

            kok.Controls.Add(lblTalimat, 0, 2);
            kok.Controls.Add(txtTalimat, 0, 3);

            var secenekler = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 3, 0, 0)
            };
            secenekler.Controls.Add(rbDuzenle);
            secenekler.Controls.Add(rbYeniden);
            var sahneKonum = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0)
            };
            sahneKonum.Controls.Add(new Label
            {
                Text = "Fon", AutoSize = true, Margin = new Padding(3, 7, 3, 3)
            });
            sahneKonum.Controls.Add(cmbSahne);
            secenekler.Controls.Add(sahneKonum);
            var oneriKonum = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0)
            };
            oneriKonum.Controls.Add(btnOneri);
            oneriKonum.Controls.Add(cmbOneri);
            secenekler.Controls.Add(oneriKonum);
            kok.Controls.Add(secenekler, 0, 4);

            var hedef = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0)
            };
            hedef.Controls.Add(new Label
            {
                Text = "Onaylanınca:", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Margin = new Padding(3, 7, 6, 3)
            });
            hedef.Controls.Add(rbYerine);
            hedef.Controls.Add(rbYeniEkle);
            kok.Controls.Add(hedef, 0, 5);

            kok.Controls.Add(lblDurum, 0, 6);

            // Right-to-left flow places the first added control rightmost, so the buttons read
            // Gönder, Devam, Onayla, Kapat from left to right.
            var altPanel = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Margin = new Padding(0, 4, 0, 0)
            };
            altPanel.Controls.Add(btnKapat);
            altPanel.Controls.Add(btnOnayla);
            altPanel.Controls.Add(btnDevam);
            altPanel.Controls.Add(btnGonder);
            kok.Controls.Add(altPanel, 0, 7);

            kok.Controls.Add(lblBilgi, 0, 8);
            Controls.Add(kok);

            // The 42-pixel top margin lowers the caption to roughly the middle of the 100-pixel
            // step buttons.
            flpGecmis.Controls.Add(new Label
            {
                Text = "Adımlar:", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Margin = new Padding(6, 42, 6, 3)
            });
            // Added before the picture is downloaded, so the button has no image until OnLoad sets
            // it.
            AdimDugmesiEkle(asil);

            // The display value of each scene is listed; SahneSec later maps the selected index
            // back to the scene key.
            cmbSahne.Items.Add("Karışık (oda, doğa, ahşap, gri)");
            foreach (var sahne in YapayZekaResimServisi.Sahneler)
                cmbSahne.Items.Add(sahne.Value);
            cmbSahne.SelectedIndex = 0;

            // Checked before the CheckedChanged handlers are attached, so no handler runs here;
            // the explicit HedefiVarsayilanaGetir call further down applies the matching target.
            if (yeniResimIcin)
                rbYeniden.Checked = true;

            btnDevam.Text = "Bu sonuçtan devam et";
            btnOneri.ForeColor = Mor;
            btnOneri.FlatAppearance.BorderColor = Mor;
            ipucu.SetToolTip(btnOneri,
                "Yapay zekâ ürünün adına, kategorisine ve resmine bakıp ürüne uygun ortamlar önerir. " +
                "Seçtiğiniz önerinin Türkçesi talimat kutusuna, yapay zekâya gidecek İngilizcesi altta görünür.");
            RenkBagla(btnGonder, Mor);
            RenkBagla(btnDevam, Mavi);
            RenkBagla(btnOnayla, Yesil);
            ipucu.SetToolTip(btnDevam, "Sağdaki sonucu sola alır; sonraki talimat bu resim üzerinde çalışır.");

            chkBoya.FlatAppearance.BorderColor = BoyaRengi;
            chkBoya.FlatAppearance.CheckedBackColor = Color.FromArgb(255, 215, 255);
            cmbFirca.Items.AddRange(new object[] { "İnce", "Orta", "Kalın" });
            cmbFirca.SelectedIndex = 1;
            // The source box paints the placeholder, then the mask scaled into the image
            // rectangle, then any dashed shape preview.
            picKaynak.Paint += (s, e) =>
            {
                BosYaz(picKaynak, kaynakMetni, e);
                if (maske == null || picKaynak.Image == null) return;
                // Maske yarı saydam çizilir; altındaki resim görünür kalır.
                if (boyaVar)
                {
                    using (var o = new ImageAttributes())
                    {
                        // Matrix33 scales alpha, so the mask is drawn at 60% opacity and the
                        // picture stays visible beneath it.
                        o.SetColorMatrix(new ColorMatrix { Matrix33 = 0.60f });
                        e.Graphics.DrawImage(maske, ResimAlani(), 0, 0, maske.Width, maske.Height,
                            GraphicsUnit.Pixel, o);
                    }
                }
                OnizlemeCiz(e.Graphics);
            };
            // Starts one paint gesture. The mask is created lazily, and a single undo snapshot is
            // taken before anything changes, so «Geri al» undoes a whole gesture rather than
            // single mouse moves.
            picKaynak.MouseDown += (s, e) =>
            {
                if (!chkBoya.Checked || calisiyor || e.Button != MouseButtons.Left || picKaynak.Image == null) return;
                // Erasing with nothing painted is ignored, so no empty mask or useless undo entry
                // is created.
                if (rbSilgi.Checked && !boyaVar) return;
                MaskeyiHazirla();
                // Null only when there is no image rectangle; points off the picture map outside
                // the mask bounds, and drawing there leaves the mask unchanged.
                var p = MaskeNoktasi(e.Location);
                if (p == null) return;
                GeriAlinacakKaydet();
                if (rbFirca.Checked || rbSilgi.Checked)
                {
                    sonBoyaNoktasi = p;
                    // Drawing from a point to itself makes a click without movement leave a round
                    // dot.
                    Ciz(p.Value, p.Value, rbSilgi.Checked);
                }
                else if (rbSerbest.Checked)
                {
                    // Serbest alan fareyle çizilir, her hareket noktaya eklenir; bırakınca içi boyanır.
                    serbestNoktalar.Clear();
                    serbestNoktalar.Add(p.Value);
                }
                else
                {
                    // Start and end are equal, so the preview has no size until the mouse moves.
                    sekilBaslangici = p;
                    sekilSonu = p;
                }
            };
            // Only one of the three gesture states is set by MouseDown, so exactly one branch is
            // active during a drag.
            picKaynak.MouseMove += (s, e) =>
            {
                if (e.Button != MouseButtons.Left || maske == null) return;
                var p = MaskeNoktasi(e.Location);
                if (p == null) return;
                if (sonBoyaNoktasi != null)
                {
                    Ciz(sonBoyaNoktasi.Value, p.Value, rbSilgi.Checked);
                    sonBoyaNoktasi = p;
                }
                else if (serbestNoktalar.Count > 0)
                {
                    serbestNoktalar.Add(p.Value);
                    picKaynak.Invalidate();
                }
                else if (sekilBaslangici != null)
                {
                    sekilSonu = p;
                    picKaynak.Invalidate();
                }
            };
            // Any release commits the gesture; BoyamayiBitir ignores states that are empty.
            picKaynak.MouseUp += (s, e) => BoyamayiBitir();
            chkBoya.CheckedChanged += (s, e) =>
            {
                picKaynak.Cursor = chkBoya.Checked ? Cursors.Cross : Cursors.Default;
                BoyaDurumunuYaz();
            };
            foreach (RadioButton rb in new[] { rbFirca, rbDikdortgen, rbElips, rbSerbest, rbSilgi })
                rb.CheckedChanged += (s, e) => BoyaDurumunuYaz();
            // «Temizle» clears the mask undoably, unlike the clearing done when the source
            // changes.
            btnGeriAl.Click += (s, e) => GeriAl();
            lnkBoyaTemizle.LinkClicked += (s, e) => MaskeyiTemizle(true);
            ipucu.SetToolTip(chkBoya, "Açıkken soldaki resimde silinmesini ya da değiştirilmesini " +
                "istediğiniz şeyi işaretleyin. Nesnenin tamamını, kenarlarıyla birlikte boyayın; yarım " +
                "boyanan şeyi yapay zekâ tamamlayabilir.");
            ipucu.SetToolTip(rbFirca, "Fareyi basılı tutarak serbestçe boyayın.");
            ipucu.SetToolTip(rbDikdortgen, "Bir köşeden karşı köşeye sürükleyin; dikdörtgenin içi boyanır.");
            ipucu.SetToolTip(rbElips, "Sürükleyerek çizin; yuvarlağın içi boyanır.");
            ipucu.SetToolTip(rbSerbest, "Silinecek şeyin çevresini fareyle çizin; bırakınca içi boyanır.");
            ipucu.SetToolTip(rbSilgi, "Taşan ya da yanlış boyanan yerlerin boyasını siler.");
            ipucu.SetToolTip(btnGeriAl, "Son boyama hareketini geri alır.");
            picSonuc.Paint += (s, e) => BosYaz(picSonuc, sonucMetni, e);
            // İşaretlemeyi elle yapıp yapmadığını okur; işaretleme kod üzerinden yapılırsa sayılmaz.
            rbYerine.Click += (s, e) => hedefElle = true;
            rbYeniEkle.Click += (s, e) => hedefElle = true;
            // The approve button and the info line depend on the target, so both are recomputed
            // when it changes.
            rbYerine.CheckedChanged += (s, e) => DugmeleriYaz();
            rbYeniEkle.CheckedChanged += (s, e) => DugmeleriYaz();
            // Fires on both checking and unchecking, so it covers every switch between edit and
            // regenerate. The suggestion preview is redrawn because its English text depends on
            // the mode.
            rbYeniden.CheckedChanged += (s, e) =>
            {
                if (!hedefElle) HedefiVarsayilanaGetir();
                TalimatEtiketiniYaz();
                cmbSahne.Enabled = rbYeniden.Checked && !calisiyor;
                if (OneriKullaniliyor) OneriyiYaz();
            };
            // The handlers are async void; each awaited method catches its own exceptions.
            btnOneri.Click += async (s, e) => await OneriAlAsync();
            cmbOneri.SelectedIndexChanged += (s, e) => OneriSec();
            btnGonder.Click += async (s, e) => await GonderAsync();
            btnDevam.Click += (s, e) => SonuctanDevamEt();
            btnOnayla.Click += async (s, e) => await OnaylaAsync();
            btnKapat.Click += (s, e) => Close();
            // Wrapping changes when the status label is resized, so its height is recomputed.
            lblDurum.SizeChanged += (s, e) => YukseklikAyarla(lblDurum);
            HedefiVarsayilanaGetir();
            TalimatEtiketiniYaz();

            KaynakBasliginiYaz();
            cmbSahne.Enabled = rbYeniden.Checked;
            // Applies the idle enabled states and writes every button text and title once.
            Calisiyor(false);
            // Denenebilecek işlerin somut örnekleri.
            DurumYaz("Örnek talimatlar: «Kutunun üzerindeki marka yazılarını sil», " +
                "«Resimdeki kişileri sil», «Arka planı düz beyaz yap», " +
                "«Ürünü ahşap bir masanın üzerine koy», «Resimdeki fiyat etiketini kaldır». " +
                "Sonucu beğenmezseniz üzerinden yeni talimatla devam edebilir ya da alttaki " +
                "adımlardan istediğinize dönebilirsiniz.", Color.DimGray);
        }

        /// <summary>
        /// Shows the suggestion button only when UrunBilgisi is set, then starts reading prices
        /// while the picture downloads.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            btnOneri.Visible = UrunBilgisi != null;
            btnOneri.Enabled = !calisiyor && UrunBilgisi != null;
            // Fiyatlar resim indirilirken arka planda okunur.
            var fiyatGorevi = FiyatlariOkuAsync();
            try
            {
                var resim = await ResimYukleyici.IndirAsync(kaynakUrl, iptal.Token);
                // If the window closed during the download, the picture is disposed here because
                // no step owns it yet.
                if (IsDisposed) { resim.Dispose(); return; }
                asil.Resim = resim;
                asil.Kucuk = Kucult(resim);
                asil.Dugme.Image = asil.Kucuk;
                // Shown only if the original is still the source, so a later source chosen by the
                // user is not overwritten.
                if (kaynak == asil)
                    picKaynak.Image = resim;
            }
            catch (OperationCanceledException) { }
            catch
            {
                // A failed download only changes the placeholder; sends still use kaynakUrl, which
                // the service downloads itself.
                if (!IsDisposed)
                {
                    kaynakMetni = "Mevcut resim burada gösterilemedi; yapay zekâ resmi adresinden yine de indirmeyi dener.";
                    picKaynak.Invalidate();
                }
            }
            // FiyatlariOkuAsync catches its own errors, so this await only waits for the price
            // read to end.
            await fiyatGorevi;
        }

        /// <summary>
        /// Asks before closing, in this priority: a server job still running, any other busy state,
        /// then unapproved results. Declining cancels the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            string soru = null;
            // Results not yet approved, not counting the original.
            var onaylanmisOlmayan = gecmis.Count(a => a != asil && !a.Onaylandi);
            if (calisiyor && !string.IsNullOrEmpty(calisanIs))
                // Pencere kapansa da sunucudaki üretim sürer; sonuç bu pencerede bir daha gösterilemez.
                soru = "Yapay zekâ hâlâ çalışıyor. Kapatırsanız bu sonucu göremezsiniz ve ödenen ücret iade edilmez. Kapatılsın mı?";
            else if (calisiyor)
                soru = "Onay işlemi sürüyor. Yine de kapatılsın mı?";
            else if (onaylanmisOlmayan > 0)
                soru = (OnaylananSayisi > 0
                    ? OnaylananSayisi + " resim onaylandı ve ürüne eklendi. "
                    : "") +
                    "Onaylamadığınız " + onaylanmisOlmayan + " sonuç var; kapatırsanız kaybolur. Kapatılsın mı?";
            if (soru != null && MessageBox.Show(this, soru, "Kapat",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Cancelling after consent ends every pending await; their handlers see IsDisposed or
            // the cancelled token and stop.
            iptal.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Images are detached from controls before disposal so that nothing repaints a disposed
        /// image; then the mask, the undo snapshots and every step's images are released.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            picKaynak.Image = null;
            picSonuc.Image = null;
            maske?.Dispose();
            maske = null;
            GeriAlmayiSifirla();
            foreach (var adim in gecmis)
            {
                if (adim.Dugme != null) adim.Dugme.Image = null;
                adim.Kucuk?.Dispose();
                adim.Resim?.Dispose();
            }
        }

        // Ücretler sunucudan okunur; sunucuya ulaşılamazsa gömülü varsayılanlar kullanılır.
        private async Task FiyatlariOkuAsync()
        {
            try
            {
                // Prices come under the «fiyatlar» key of the balance reply; any missing part
                // keeps the current values.
                var bakiye = await Services.MerkeziVektorDeposu.BakiyeVeFiyatlarAlAsync(iptal.Token);
                var fiyatlar = bakiye?["fiyatlar"];
                if (fiyatlar == null || IsDisposed) return;
                // Each price falls back separately, so one bad entry does not reset the others.
                uretimUcreti = FiyatOku(fiyatlar["qwen_resim_uretim"], uretimUcreti);
                devamUcreti = FiyatOku(fiyatlar["qwen_resim_devam"], devamUcreti);
                onayUcreti = FiyatOku(fiyatlar["qwen_resim_onay"], onayUcreti);
                // Button texts and the info line show prices, so they are rewritten after an
                // update.
                DugmeleriYaz();
            }
            catch { }
        }

        /// <summary>
        /// Converts one price token. Missing, null or unconvertible values keep the fallback, and
        /// negative values become 0; for example -1 gives 0 and "abc" gives the fallback.
        /// </summary>
        private static decimal FiyatOku(JToken deger, decimal varsayilan)
        {
            if (deger == null || deger.Type == JTokenType.Null) return varsayilan;
            try { return Math.Max(0m, deger.ToObject<decimal>()); }
            catch { return varsayilan; }
        }

        /// <summary>
        /// True from the first result on, because the original always occupies entry 0.
        /// </summary>
        private bool SonucVar => gecmis.Count > 1;

        /// <summary>
        /// Example with the default prices: the first send costs 0,25 TL, and every later one costs
        /// 0,10 TL, even after returning to the original.
        /// </summary>
        private decimal GonderimUcreti => SonucVar ? devamUcreti : uretimUcreti;

        /// <summary>
        /// Rewrites the send and approve texts, the approve state and the info line; called
        /// whenever a price, the selection, the busy state or the target changes.
        /// </summary>
        private void DugmeleriYaz()
        {
            btnGonder.Text = "Gönder (" + Tl(GonderimUcreti) + ")";
            var secilenOnaylandi = secili != null && secili.Onaylandi;
            btnOnayla.Text = secilenOnaylandi
                ? "Onaylandı ✓"
                : "Onayla ve Kullan (" + Tl(onayUcreti) + ")";
            // Approval needs an idle form, a selected unapproved result with a job id, and a
            // usable target.
            btnOnayla.Enabled = !calisiyor && Onaylanabilir;
            lblBilgi.Text = "İlk gönderim " + Tl(uretimUcreti) + ", sonraki her talimat " + Tl(devamUcreti) +
                "; onayladığınız her resim için ayrıca " + Tl(onayUcreti) + " düşülür. " +
                "Birden fazla adımı onaylayabilirsiniz. " + HedefMetni() + KayitMetni() + ".";
        }

        /// <summary>
        /// Next free picture number, or null when every slot from bosYuvalar is used.
        /// </summary>
        private int? SonrakiBosYuva =>
            eklenen < bosYuvalar.Count ? (int?)bosYuvalar[eklenen] : null;

        // «Yerine kullan» yalnız bir kez yapılabilir; yeni resim eklemek için boş yuva gerekir.
        private bool HedefVar =>
            (rbYerine.Checked && !yerineKullanildi) || (rbYeniEkle.Checked && SonrakiBosYuva != null);

        // Onay, hedefi belli olmayan ya da zaten onaylanmış bir sonuç için açılmaz.
        private bool Onaylanabilir => secili != null && !secili.Onaylandi &&
            !string.IsNullOrEmpty(secili.IsId) && HedefVar;

        /// <summary>
        /// Writes the target captions and enabled states from the slots left and from whether
        /// replacing was already done.
        /// </summary>
        private void HedefSecenekleriniYaz()
        {
            var bosYuva = SonrakiBosYuva;
            rbYerine.Text = "Resim " + resimNo + " ile değiştir" + (yerineKullanildi ? " (yapıldı)" : "");
            rbYeniEkle.Text = bosYuva != null
                ? "Yeni resim olarak ekle (Resim " + bosYuva + ")"
                : "Yeni resim olarak ekle (boş yer kalmadı, en fazla 10 resim)";
            rbYerine.Enabled = !calisiyor && !yerineKullanildi;
            rbYeniEkle.Enabled = !calisiyor && bosYuva != null;
            // After the one replacement, a still-checked replace option would block approval, so
            // the target moves to add-new when a slot is free.
            if (yerineKullanildi && rbYerine.Checked && bosYuva != null)
                rbYeniEkle.Checked = true;
        }

        /// <summary>
        /// Appended directly after HedefMetni, so both strings form one sentence.
        /// </summary>
        private string KayitMetni() => hemenKaydedilir
            ? " ve kilitlenir; XML güncellemeleri onu değiştirmez"
            : "; ürünü kaydettiğinizde kullanılır";

        /// <summary>
        /// Describes the effective target; when neither option can be used, including replace done
        /// and no slot left, it explains that all 10 picture places are taken.
        /// </summary>
        private string HedefMetni()
        {
            var bosYuva = SonrakiBosYuva;
            if (rbYeniEkle.Checked && bosYuva != null)
                return "Onaylanan resim ürüne " + bosYuva + ". resim olarak eklenir";
            if (rbYerine.Checked && !yerineKullanildi)
                return "Onaylanan resim ürünün " + resimNo + ". resminin yerine geçer";
            return "Ürünün 10 resim yeri dolu; yeni resim eklemek için önce bir resmi çıkarın";
        }

        // Yeniden oluştur seçiliyse ya da resmin yerine zaten kullanıldıysa boş yuvaya eklenir,
        // yoksa bu resmin yerine geçer.
        private void HedefiVarsayilanaGetir()
        {
            // Example: in regenerate mode with free slot 4, add-new is chosen; in edit mode before
            // any replacement, replace is chosen; with replace used and no slot, the checked state
            // is left as it is.
            if ((rbYeniden.Checked || yerineKullanildi) && SonrakiBosYuva != null)
                rbYeniEkle.Checked = true;
            else if (!yerineKullanildi)
                rbYerine.Checked = true;
            HedefSecenekleriniYaz();
            DugmeleriYaz();
        }

        /// <summary>
        /// Label priority: painted mask first, then regenerate mode, then plain edit mode.
        /// </summary>
        private void TalimatEtiketiniYaz()
        {
            lblTalimat.Text = boyaVar
                ? "Boyadığınız alana ne olsun? (isteğe bağlı; boş bırakırsanız boyalı alan silinir " +
                  "ve çevresine uygun doldurulur)"
                : rbYeniden.Checked
                    ? "Yapay zekâ yeni çekimde neye dikkat etsin? (isteğe bağlı; boş bırakırsanız ürünün " +
                      "yeni bir fotoğrafı üretilir) — Yeni çekimde ürün baştan çizilir; ürünün üstünde " +
                      "küçük yazılar varsa yalnız arka planı değiştirmek için «Resmi düzenle»yi seçin " +
                      "(ör. «arka planı düz beyaz yap»), yazılar aynen korunur."
                    : "Yapay zekâ bu resimde ne yapsın? Silinecek ya da değişecek şeyi tarif edin " +
                      "(ör. «kutunun üzerindeki DOLU yazısını sil») ya da üstteki boyayla işaretleyin.";
        }

        // Görünen resmin kutu içindeki yeri; boyama ve çizim aynı alana oturtulur.
        private Rectangle ResimAlani()
        {
            // Reproduces Zoom layout. Example: box 800×600, picture 1600×800 gives scale min(0.5,
            // 0.75) = 0.5, so an 800×400 area at (0, 100).
            var goruntu = picKaynak.Image;
            if (goruntu == null) return Rectangle.Empty;
            var oran = Math.Min(
                (float)picKaynak.ClientSize.Width / goruntu.Width,
                (float)picKaynak.ClientSize.Height / goruntu.Height);
            // At least 1 pixel each way, so later divisions by the area size never divide by zero.
            var g = Math.Max(1, (int)(goruntu.Width * oran));
            var y = Math.Max(1, (int)(goruntu.Height * oran));
            return new Rectangle(
                (picKaynak.ClientSize.Width - g) / 2, (picKaynak.ClientSize.Height - y) / 2, g, y);
        }

        // Fare noktası maskenin koordinatı olur; maske görünür resimle aynı en-boy oranındadır.
        private Point? MaskeNoktasi(Point p)
        {
            // Maps a box point into the mask. Continuing the example with a 1024×512 mask, mouse
            // (400, 300) becomes ((400−0)·1024/800, (300−100)·512/400) = (512, 256).
            var alan = ResimAlani();
            if (alan.Width <= 0 || maske == null) return null;
            return new Point(
                (int)((p.X - alan.X) * (float)maske.Width / alan.Width),
                (int)((p.Y - alan.Y) * (float)maske.Height / alan.Height));
        }

        // Maskenin en uzun kenarı 1024 pikseli geçmez.
        private void MaskeyiHazirla()
        {
            // A mask is created once per painting session; it is sized from the image shown at
            // that moment.
            if (maske != null || picKaynak.Image == null) return;
            var img = picKaynak.Image;
            // Scale is capped at 1, so small pictures keep their size. Example: 1600×800 gives
            // scale 1024/1600 = 0.64 and a 1024×512 mask.
            var oran = Math.Min(1f, 1024f / Math.Max(img.Width, img.Height));
            maske = new Bitmap(
                Math.Max(1, (int)(img.Width * oran)),
                Math.Max(1, (int)(img.Height * oran)),
                PixelFormat.Format32bppArgb);
        }

        private int FircaKalinligi()
        {
            // A missing selection (-1) is treated as «İnce».
            var temel = new[] { 14, 30, 60 }[Math.Max(0, cmbFirca.SelectedIndex)];
            // Scales the width with the mask's long side and keeps it at 2 or more. Example:
            // «Orta» gives 30 on a 1024-pixel mask and 15 on a 512-pixel one.
            return Math.Max(2, (int)(temel * Math.Max(maske.Width, maske.Height) / 1024f));
        }

        // İki nokta arasını tek fırça darbesiyle boyar ya da silgiyle siler: fare hızlı
        // gittiğinde noktalar arasında boşluk kalmasın.
        private void Ciz(Point bas, Point son, bool sil)
        {
            // Draws one brush segment into the mask and repaints the box.
            var kalinlik = FircaKalinligi();
            var renk = sil ? Color.Transparent : BoyaRengi;
            using (var g = Graphics.FromImage(maske))
            using (var kalem = new Pen(renk, kalinlik) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var firca = new SolidBrush(renk))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Transparent paint in the default blending mode would leave pixels unchanged;
                // SourceCopy writes the zero alpha directly, which is what erases.
                if (sil) g.CompositingMode = CompositingMode.SourceCopy;
                if (bas == son)
                    g.FillEllipse(firca, bas.X - kalinlik / 2, bas.Y - kalinlik / 2, kalinlik, kalinlik);
                else
                    g.DrawLine(kalem, bas, son);
            }
            // The first painted stroke turns paint mode on for the send; erasing never clears the
            // flag here, because BoyaDurumunuGuncelle recounts pixels on release.
            if (!sil && !boyaVar) { boyaVar = true; BoyaDurumunuYaz(); }
            picKaynak.Invalidate();
        }

        /// <summary>
        /// Normalises a drag in any direction. Example: (50, 80) and (10, 20) give left 10, top 20,
        /// right 50, bottom 80.
        /// </summary>
        private static Rectangle SekilAlani(Point a, Point b) => Rectangle.FromLTRB(
            Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

        // Fare bırakılınca sürüklenirken önizlemede gösterilen şekli maskeye kalıcı işler.
        private void BoyamayiBitir()
        {
            // Commits the pending shape: a freeform outline needs at least 3 points to fill, and a
            // rectangle or ellipse must be wider and taller than 1 pixel.
            if (maske != null)
            {
                if (serbestNoktalar.Count >= 3)
                {
                    using (var g = Graphics.FromImage(maske))
                    using (var firca = new SolidBrush(BoyaRengi))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillPolygon(firca, serbestNoktalar.ToArray());
                    }
                }
                else if (sekilBaslangici != null && sekilSonu != null)
                {
                    var alan = SekilAlani(sekilBaslangici.Value, sekilSonu.Value);
                    if (alan.Width > 1 && alan.Height > 1)
                    {
                        using (var g = Graphics.FromImage(maske))
                        using (var firca = new SolidBrush(BoyaRengi))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            if (rbElips.Checked) g.FillEllipse(firca, alan);
                            else g.FillRectangle(firca, alan);
                        }
                    }
                }
            }
            // Pixels are recounted only when a gesture actually happened, because counting reads
            // the whole mask.
            var hareketVardi = sonBoyaNoktasi != null || serbestNoktalar.Count > 0 || sekilBaslangici != null;
            sonBoyaNoktasi = null;
            sekilBaslangici = null;
            sekilSonu = null;
            serbestNoktalar.Clear();
            if (hareketVardi) BoyaDurumunuGuncelle();
        }

        // Maske noktasını ekrandaki resim alanına çevirir.
        private Point EkranNoktasi(Point p)
        {
            // Inverse of MaskeNoktasi; with the earlier numbers, mask (512, 256) goes back to
            // (400, 300).
            var alan = ResimAlani();
            return new Point(alan.X + (int)(p.X * (float)alan.Width / maske.Width),
                             alan.Y + (int)(p.Y * (float)alan.Height / maske.Height));
        }

        /// <summary>
        /// Draws the in-progress shape as a dashed outline in screen coordinates; nothing enters
        /// the mask until release.
        /// </summary>
        private void OnizlemeCiz(Graphics g)
        {
            using (var kalem = new Pen(BoyaRengi, 2f) { DashStyle = DashStyle.Dash })
            {
                // The freeform path is shown as an open polyline and is filled as a closed polygon
                // on release.
                if (serbestNoktalar.Count >= 2)
                {
                    // Çizilen serbest alanın çevresi gösterilir; bırakınca içi maskeye işlenir.
                    g.DrawLines(kalem, serbestNoktalar.Select(EkranNoktasi).ToArray());
                }
                else if (sekilBaslangici != null && sekilSonu != null)
                {
                    var alan = SekilAlani(EkranNoktasi(sekilBaslangici.Value), EkranNoktasi(sekilSonu.Value));
                    if (rbElips.Checked) g.DrawEllipse(kalem, alan);
                    else g.DrawRectangle(kalem, alan);
                }
            }
        }

        /// <summary>
        /// Stores a copy of the mask before a change, keeping the 30 newest copies and disposing
        /// the oldest.
        /// </summary>
        private void GeriAlinacakKaydet()
        {
            if (maske == null) return;
            geriAlinacaklar.Add(new Bitmap(maske));
            if (geriAlinacaklar.Count > 30)
            {
                geriAlinacaklar[0].Dispose();
                geriAlinacaklar.RemoveAt(0);
            }
            btnGeriAl.Enabled = !calisiyor;
        }

        /// <summary>
        /// Restores the newest snapshot; the form then owns that bitmap as the mask, and the
        /// replaced mask is disposed.
        /// </summary>
        private void GeriAl()
        {
            if (calisiyor || geriAlinacaklar.Count == 0) return;
            var onceki = geriAlinacaklar[geriAlinacaklar.Count - 1];
            geriAlinacaklar.RemoveAt(geriAlinacaklar.Count - 1);
            maske?.Dispose();
            maske = onceki;
            // Recounting pixels lets undo turn paint mode off when the restored mask is empty.
            BoyaDurumunuGuncelle();
        }

        private void GeriAlmayiSifirla()
        {
            foreach (var b in geriAlinacaklar) b.Dispose();
            geriAlinacaklar.Clear();
        }

        // geriAlinabilir işaretliyse silinen boyanın hâli saklanır; «Geri al» onu döndürür.
        // Değilse geri alma geçmişi de silinir.
        private void MaskeyiTemizle(bool geriAlinabilir)
        {
            // A clear is undoable only when there was paint; otherwise, and whenever the source
            // changes, the undo history is dropped because its snapshots belong to the old mask.
            if (geriAlinabilir && boyaVar) GeriAlinacakKaydet();
            else GeriAlmayiSifirla();
            maske?.Dispose();
            maske = null;
            boyaVar = false;
            sonBoyaNoktasi = null;
            sekilBaslangici = null;
            sekilSonu = null;
            serbestNoktalar.Clear();
            BoyaDurumunuYaz();
            picKaynak.Invalidate();
        }

        private void BoyaDurumunuGuncelle()
        {
            // Derived from the pixel ratio, so erasing every stroke also ends paint mode.
            boyaVar = maske != null && BoyaOrani() > 0;
            BoyaDurumunuYaz();
            picKaynak.Invalidate();
        }

        /// <summary>
        /// Refreshes paint controls and hint text; thickness only matters for brush and eraser.
        /// </summary>
        private void BoyaDurumunuYaz()
        {
            lnkBoyaTemizle.Enabled = boyaVar && !calisiyor;
            btnGeriAl.Enabled = geriAlinacaklar.Count > 0 && !calisiyor;
            foreach (var rb in new[] { rbFirca, rbDikdortgen, rbElips, rbSerbest, rbSilgi })
                rb.Enabled = chkBoya.Checked && !calisiyor;
            cmbFirca.Enabled = chkBoya.Checked && !calisiyor && (rbFirca.Checked || rbSilgi.Checked);
            var arac = rbDikdortgen.Checked ? "Dikdörtgen: bir köşeden karşı köşeye sürükleyin."
                : rbElips.Checked ? "Yuvarlak: sürükleyerek çizin."
                : rbSerbest.Checked ? "Serbest alan: silinecek şeyin çevresini çizin, bırakınca içi boyanır."
                : rbSilgi.Checked ? "Silgi: taşan boyayı silin."
                : "Fırça: basılı tutarak boyayın.";
            // No hint when paint mode is off and nothing is painted; once paint exists it notes
            // that an empty instruction deletes the painted area.
            lblBoyaIpucu.Text =
                !chkBoya.Checked && !boyaVar ? "" :
                boyaVar ? (chkBoya.Checked ? arac + " " : "") + "Talimatı boş bırakırsanız boyalı alan silinir." :
                arac + " Silinecek şeyin TAMAMINI kenarlarıyla birlikte boyayın.";
            // A mask is only sent in edit mode, so painting forces edit mode, which in turn fires
            // the mode handler.
            if (boyaVar && !rbDuzenle.Checked) rbDuzenle.Checked = true;
            TalimatEtiketiniYaz();
        }

        // Araç düğmeleri; seçili olan açık renkli zeminle gösterilir.
        private static RadioButton AracDugmesi(string metin, bool secili) => new RadioButton
        {
            Text = metin, Appearance = Appearance.Button, AutoSize = true, FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter, MinimumSize = new Size(0, 28),
            Margin = new Padding(1, 3, 1, 3), Padding = new Padding(4, 0, 4, 0), Checked = secili,
            Enabled = false,
            FlatAppearance = { BorderColor = Color.FromArgb(200, 200, 206),
                CheckedBackColor = Color.FromArgb(255, 215, 255) }
        };

        // Maskede belirgin boyalı piksellerin oranı.
        private double BoyaOrani()
        {
            // Share of mask pixels whose alpha exceeds 96, so faint anti-aliased edges do not
            // count.
            if (maske == null) return 0;
            var tum = new Rectangle(0, 0, maske.Width, maske.Height);
            var veri = maske.LockBits(tum, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Copies the whole locked buffer, using the absolute stride so that row offsets
                // stay valid whichever way the bitmap is stored.
                var baytlar = new byte[Math.Abs(veri.Stride) * veri.Height];
                Marshal.Copy(veri.Scan0, baytlar, 0, baytlar.Length);
                long boyali = 0;
                for (int y = 0; y < veri.Height; y++)
                {
                    int satir = y * Math.Abs(veri.Stride);
                    for (int x = 0; x < veri.Width; x++)
                        if (baytlar[satir + x * 4 + 3] > 96) boyali++;
                }
                // Example: 62 915 strong pixels in a 1024×512 mask give about 0.12, which triggers
                // the edge warning in GonderAsync.
                return (double)boyali / Math.Max(1L, (long)veri.Width * veri.Height);
            }
            finally { maske.UnlockBits(veri); }
        }

        private string MaskeVerisi()
        {
            using (var ms = new MemoryStream())
            {
                // PNG keeps the alpha channel, which marks the area to fill; the result is sent as
                // a data URI.
                maske.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        private void KaynakBasliginiYaz()
        {
            // The left title names the original or the source step; the right title adds the step
            // number and its difference rating.
            lblKaynakBaslik.Text = kaynak == asil
                ? "Mevcut resim (Resim " + resimNo + ")"
                : "Kaynak: " + kaynak.No + ". adımın sonucu";
            lblSonucBaslik.Text = secili == null
                ? "Yapay zekâ sonucu"
                : "Yapay zekâ sonucu (" + secili.No + ". adım)" + FarkMetni(secili.Fark);
        }

        private string SahneSec()
        {
            var secim = cmbSahne.SelectedIndex;
            var sahneler = YapayZekaResimServisi.Sahneler;
            // The «mixed» choice rotates by send count over the first four scenes: sends 1, 2, 3,
            // 4, 5 use indexes 0, 1, 2, 3, 0.
            if (secim <= 0)
                return sahneler[(deneme - 1 + sahneler.Length) % 4].Key;
            // Item i maps to Sahneler[i − 1]; an index beyond the list gives an empty key.
            return secim <= sahneler.Length ? sahneler[secim - 1].Key : "";
        }

        // Talimat kutusunda seçilen önerinin Türkçesi değiştirilmeden duruyorsa öneri kullanılır.
        private bool OneriKullaniliyor => seciliOneri != null && oneriTurkcesi != null
            && txtTalimat.Text.Trim() == oneriTurkcesi;

        private string OneriIngilizcesi()
        {
            var o = seciliOneri;
            // English text for the selected suggestion: a new-shot or edit template chosen by
            // mode, followed by a scale phrase built from its size.
            return (rbYeniden.Checked
                ? TopluUretimPlanlayici.SahneTalimati(o.En)
                : TopluUretimPlanlayici.SahneDuzenleTalimati(o.En, false))
                + TopluUretimPlanlayici.Olcek(o.BoyutCm, false);
        }

        /// <summary>
        /// Asks the service for scenes that fit the product, using its name and the real picture,
        /// and fills the suggestion box.
        /// </summary>
        private async Task OneriAlAsync()
        {
            if (calisiyor) return;
            var urun = UrunBilgisi?.Invoke();
            // The product name is required; nothing is sent without it.
            if (urun == null || string.IsNullOrWhiteSpace(urun.UrunAdi))
            {
                DurumYaz("Öneri için ürünün adı gerekli; önce ürün adını yazın.", Color.Firebrick);
                return;
            }
            Calisiyor(true);
            try
            {
                DurumYaz("Yapay zekâ ürünü inceleyip uygun ortamlar öneriyor… (yaklaşık yarım dakika)", Color.DimGray);
                // Gerçek ürün resmi gönderilir: önerilen sahne ürünün kendisine uygun çıkmalı.
                var oneriler = await TopluUretimPlanlayici.SahneleriOnerAsync(urun, kaynakUrl, iptal.Token, true);
                // The window may have closed during the request; in that case no control is
                // touched.
                if (IsDisposed) return;
                if (oneriler == null || oneriler.Count == 0)
                {
                    DurumYaz("Yapay zekâ bu ürün için öneri çıkaramadı; talimatı kendiniz yazabilirsiniz.", Color.Firebrick);
                    return;
                }
                // Kept index-aligned with cmbOneri so that OneriSec can use the selected index
                // directly.
                this.oneriler = oneriler;
                cmbOneri.Items.Clear();
                for (int i = 0; i < oneriler.Count; i++)
                    cmbOneri.Items.Add((i + 1) + ". " + oneriler[i].Tr);
                cmbOneri.Visible = true;
                // Resetting to -1 first makes the second assignment always fire
                // SelectedIndexChanged, even when index 0 was already selected.
                cmbOneri.SelectedIndex = -1;
                cmbOneri.SelectedIndex = 0;
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Any failure other than cancellation on closing is shown in red.
                if (!IsDisposed) DurumYaz("Öneri alınamadı: " + ex.Message, Color.Firebrick);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        /// <summary>
        /// Puts the chosen suggestion's Turkish text into the instruction box and shows its English
        /// form.
        /// </summary>
        private void OneriSec()
        {
            var secim = cmbOneri.SelectedIndex;
            if (secim < 0 || secim >= oneriler.Count) return;
            // A suggestion is not sent together with a mask, so existing paint is cleared without
            // undo.
            if (boyaVar) MaskeyiTemizle(false);
            seciliOneri = oneriler[secim];
            oneriTurkcesi = "Ürünü şu ortamda göster: " + seciliOneri.TrTam + ".";
            // Cut to the box limit so that the text stored here equals the text the box will hold;
            // otherwise OneriKullaniliyor could never match.
            if (oneriTurkcesi.Length > txtTalimat.MaxLength)
                oneriTurkcesi = oneriTurkcesi.Substring(0, txtTalimat.MaxLength);
            txtTalimat.Text = oneriTurkcesi;
            OneriyiYaz();
        }

        private void OneriyiYaz()
        {
            // The tooltip on the instruction box shows the exact English text that would be sent.
            ipucu.SetToolTip(txtTalimat, "Yapay zekâya gidecek talimat: " + OneriIngilizcesi());
            DurumYaz("Öneri (Türkçe): " + seciliOneri.TrTam + ".\n" +
                "Yapay zekâya gidecek (İngilizce): " + OneriIngilizcesi() + "\n" +
                (rbYeniden.Checked
                    ? "«Yeniden oluştur» seçili: ürünün bu ortamda yeni bir çekimi üretilir."
                    : "«Resmi düzenle» seçili: ürün olduğu gibi kalır, yalnız arka plan bu ortam olur.") +
                " Beğendiyseniz Gönder'e basın; metni değiştirirseniz sizin yazdığınız çevrilip gönderilir.",
                Mor);
        }

        /// <summary>
        /// Validates and confirms, then either takes the suggestion text as is or has the typed
        /// instruction translated (and possibly rejected), starts the job, and polls it until a
        /// result or failure.
        /// </summary>
        private async Task GonderAsync()
        {
            var talimat = txtTalimat.Text.Trim();
            var boyali = boyaVar && maske != null;
            // Düzenlemede ne yapılacağı yazılmalı ya da silinecek yer boyanmalı.
            var duzenle = rbDuzenle.Checked || boyali;
            // Editing without a mask needs at least 3 typed characters; regeneration, and edits
            // with a mask, may be sent with no text.
            if (duzenle && !boyali && talimat.Length < 3)
            {
                DurumYaz("Önce yapay zekânın bu resimde ne yapmasını istediğinizi yazın " +
                    "(ör. «kutunun üzerindeki DOLU yazısını sil») ya da silinecek yeri boyayın.", Color.Firebrick);
                txtTalimat.Focus();
                return;
            }
            var talimatli = talimat.Length > 0;
            // Price captured before the dialog, matching the amount the user confirms.
            var ucret = GonderimUcreti;
            var onay = boyali
                ? (talimatli ? "Boyadığınız alan yazdığınızla değiştirilecek" : "Boyadığınız alan silinip çevresine uygun doldurulacak")
                : (talimatli ? "Talimatınız yapay zekâya gönderilecek" : "Ürünün yeni bir fotoğrafı üretilecek");
            // The warning appears only when 12% or more of the mask is painted.
            var uyari = boyali && BoyaOrani() >= 0.12
                ? "Silinecek kişi ya da nesnenin tamamını, kenarlarıyla birlikte boyadığınızdan emin olun; " +
                  "yarım boyanan şeyi yapay zekâ silmek yerine tamamlayabilir.\n\n"
                : "";
            if (MessageBox.Show(this, onay + " ve bakiyenizden " + Tl(ucret) + " düşülecek.\n\n" + uyari +
                "Sonucu beğenip onaylarsanız ayrıca " + Tl(onayUcreti) + " düşülür. " +
                HedefMetni() + ".\n\n" +
                (talimatli ? "Talimatın ve ortaya çıkan resmin kullanımından siz sorumlusunuz. " : "") + "Devam edilsin mi?",
                "Yapay Zekâ ile Düzenle",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Öneri değiştirilmeden kullanılıyorsa İngilizcesi çevrilmeden gönderilir.
            var oneriyle = OneriKullaniliyor && !boyali;
            // The busy state and cleared selection keep approve and step buttons off while the job
            // runs.
            Calisiyor(true);
            secili = null;
            // Cleared so that until the server returns an id, closing asks the general busy
            // question rather than the running-job one.
            calisanIs = null;
            SonucuGoster(null, "Hazırlanıyor…");
            var talimatBilgisi = "";
            try
            {
                var gonderilecek = "";
                // An unchanged suggestion is sent in its prepared English text, with no
                // translation call.
                if (oneriyle)
                {
                    gonderilecek = OneriIngilizcesi();
                    ipucu.SetToolTip(txtTalimat, "Yapay zekâya giden talimat: " + gonderilecek);
                }
                else if (talimatli)
                {
                    DurumYaz("Talimatınız yapay zekâ için hazırlanıyor…", Color.DimGray);
                    // The second argument is true for regeneration, and the picture URL is passed
                    // only when no mask is sent.
                    var cevrilen = await ResimTalimatCevirici.CevirAsync(
                        talimat, !duzenle, boyali ? null : kaynakUrl, iptal.Token);
                    if (IsDisposed) return;
                    // A rejected instruction stops here, before the job is started; the message
                    // says no fee was taken.
                    if (!cevrilen.Uygun)
                    {
                        SonucuGoster(null, "Henüz sonuç yok.");
                        DurumYaz("Bu talimat uygulanamaz" +
                            (string.IsNullOrWhiteSpace(cevrilen.Neden) ? "." : ": " + cevrilen.Neden) +
                            " Bakiyenizden ücret düşülmedi.", Color.Firebrick);
                        return;
                    }
                    gonderilecek = cevrilen.Ingilizce;
                    ipucu.SetToolTip(txtTalimat, "Yapay zekâya giden talimat: " + gonderilecek);
                }
                // Kaynak önceki bir adımsa onun iş kimliği, değilse asıl resmin adresi gönderilir.
                var kaynaklar = new List<string> { kaynak.IsId != null ? "is:" + kaynak.IsId : kaynakUrl };
                // Whenever any result exists, the job id of the newest step goes with the request,
                // whichever step is the source.
                string sonuctanDevam = SonucVar ? gecmis[gecmis.Count - 1].IsId : null;
                var maskeVeri = boyali ? MaskeVerisi() : null;
                // Incremented before SahneSec so that the first send picks rotation index 0.
                deneme++;
                DurumYaz("Resim sunucusuna gönderiliyor…", Color.DimGray);
                // A scene key is sent only for regeneration without a suggestion, and the final
                // flag is set only for a suggestion used in edit mode.
                calisanIs = await YapayZekaResimServisi.TalimatliUretAsync(
                    kaynaklar, gonderilecek, duzenle, duzenle || oneriyle ? "" : SahneSec(), sonuctanDevam,
                    maskeVeri, iptal.Token, oneriyle && duzenle);
                // Short label stored with the step and shown in its button tooltip.
                talimatBilgisi = boyali
                    ? (talimatli ? "Boyalı alan: " + talimat : "Boyalı alanı sil")
                    : (talimatli ? talimat : "Yeni çekim");
                // Regeneration is treated as a new shot, so only then is the difference score
                // kept.
                await SonucuBekleAsync(calisanIs, talimatBilgisi, !duzenle);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                SonucuGoster(null, "Sonuç alınamadı.");
                DurumYaz(ex.Message, Color.Firebrick);
            }
            finally
            {
                // Cleared so that closing no longer warns about a running job.
                calisanIs = null;
                if (!IsDisposed) Calisiyor(false);
            }
        }

        /// <summary>
        /// Rates the difference score: 20 or more is good, 12 to 19 medium, less is low. Example:
        /// 25 gives «iyi», 15 «orta», 8 «düşük».
        /// </summary>
        private static string FarkMetni(int? fark) => fark == null
            ? ""
            : " — orijinalden farklılık: " + (fark.Value >= 20 ? "iyi" :
                                              fark.Value >= 12 ? "orta" :
                                              "düşük (pazaryeri aynı resim sayabilir)");

        /// <summary>
        /// Polls the job every 3 seconds until cancellation, updating the status for queued and
        /// running states. It stops on a finished or failed job.
        /// </summary>
        private async Task SonucuBekleAsync(string id, string talimat, bool yeniCekim)
        {
            while (!iptal.IsCancellationRequested)
            {
                YapayZekaResimServisi.IsDurumu durum;
                try
                {
                    // A poll that fails for a reason other than closing is retried after the same
                    // 3-second pause, so brief outages do not end the wait.
                    durum = await YapayZekaResimServisi.DurumAsync(id, iptal.Token);
                }
                catch (OperationCanceledException) when (iptal.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Sunucu ya da bağlantı geçici olarak cevap veremedi; yoklama sürer.
                    DurumYaz("Durum alınamadı, tekrar deneniyor… (" + ex.Message + ")", Color.DimGray);
                    // This delay throws when the window closes; the caller's cancellation filter
                    // swallows it.
                    await Task.Delay(3000, iptal.Token);
                    continue;
                }
                // Checked after each successful poll so that a closed window is never updated.
                if (IsDisposed) return;
                // Any status other than the three handled ones is treated as failure.
                if (durum.Durum == "bekliyor")
                {
                    SonucuGoster(null, "Sırada…");
                    DurumYaz(durum.KuyrukSirasi == null
                        ? "Sırada…"
                        : "Sırada (" + durum.KuyrukSirasi + ". sıra)…", Color.DimGray);
                }
                else if (durum.Durum == "calisiyor")
                {
                    SonucuGoster(null, "Yapay zekâ çalışıyor…");
                    DurumYaz("Yapay zekâ resmi hazırlıyor; bu yaklaşık bir dakika sürer.", Color.DimGray);
                }
                else if (durum.Durum == "bitti")
                {
                    // The preview is fetched only once the job is finished.
                    var onizleme = await YapayZekaResimServisi.OnizlemeAsync(id, iptal.Token);
                    if (IsDisposed) { onizleme.Dispose(); return; }
                    // No is the current count, so the new step's number equals its list index.
                    var sonuc = new Adim
                    {
                        No = gecmis.Count, IsId = id, Talimat = talimat,
                        Resim = onizleme, Kucuk = Kucult(onizleme),
                        Fark = yeniCekim ? durum.Fark : null
                    };
                    gecmis.Add(sonuc);
                    AdimDugmesiEkle(sonuc);
                    // The new result becomes the selection at once, so it can be approved without
                    // clicking its button.
                    secili = sonuc;
                    SonucuGoster(onizleme, "");
                    DugmeleriYaz();
                    DurumYaz(sonuc.No + ". adım hazır" +
                        (durum.SureSn != null ? " (" + Math.Round(durum.SureSn.Value) + " sn)" : "") +
                        ". Beğendiyseniz Onayla'ya basın; küçük bir düzeltme için «Bu sonuçtan devam et» deyip " +
                        "yeni talimat yazın. Alttaki adımlardan istediğinize tıklayarak geri dönebilirsiniz. " +
                        "Önizlemedeki filigran onaylanan resimde olmaz.", SystemColors.ControlText);
                    // Kontrol arka planda yapılır; sonucu beklenmez.
                    if (!string.IsNullOrWhiteSpace(durum.KontrolAdresi))
                        _ = KarsilastirAsync(sonuc, durum.KontrolAdresi);
                    // The comparison started just above runs on its own; this method returns
                    // without waiting for it.
                    return;
                }
                else
                {
                    // Failure clears the result box and shows the server error shortened to its
                    // last 160 characters.
                    SonucuGoster(null, "Sonuç alınamadı.");
                    DurumYaz(string.IsNullOrWhiteSpace(durum.Hata)
                        ? "Üretim başarısız oldu; ücret iade edilir."
                        : "Üretim başarısız: " + KisaHata(durum.Hata), Color.Firebrick);
                    return;
                }
                // Pause between polls; it also ends at once when the window closes.
                await Task.Delay(3000, iptal.Token);
            }
        }

        // Üretim bittikten sonra arka planda işleyen, sonucu engellemeyen otomatik kontrol.
        // Kontrol yapılamazsa hiçbir şey gösterilmez.
        private async Task KarsilastirAsync(Adim sonuc, string kontrolAdresi)
        {
            // Compares the original picture with the control address after a result arrives; any
            // failure leaves the step without a note.
            TopluUretimPlanlayici.KarsilastirmaSonucu sonuc_;
            try { sonuc_ = await TopluUretimPlanlayici.UrunKarsilastirAsync(kaynakUrl, kontrolAdresi, iptal.Token); }
            catch { return; }
            if (IsDisposed || sonuc_ == null) return;
            // The note is stored on the step, so AdimSec shows it whenever that step is selected
            // later.
            sonuc.KontrolUyarisi = !sonuc_.Ayni;
            sonuc.KontrolNotu = sonuc_.Ayni
                ? "✓ Yapay zekâ kontrolü: ürün asıl resimdekiyle aynı görünüyor."
                : "⚠ Yapay zekâ kontrolü: ürün asıl resimdekinden farklı görünüyor (" +
                    string.Join("; ", sonuc_.Farklar) +
                    "). İstediğiniz bir değişiklikse önemsemeyin; değilse onaylamadan önce iyi bakın.";
            // It is appended to the status text only while that step is still displayed and the
            // form is idle, so newer messages are not overwritten.
            if (secili == sonuc && !calisiyor)
                DurumYaz(lblDurum.Text + "\n" + sonuc.KontrolNotu,
                    sonuc.KontrolUyarisi ? Color.DarkOrange : lblDurum.ForeColor);
        }

        /// <summary>
        /// Adds a thumbnail button for a step; the strip becomes visible from the second step on
        /// and scrolls to the new button.
        /// </summary>
        private void AdimDugmesiEkle(Adim adim)
        {
            var dugme = new Button
            {
                Text = adim.No == 0 ? "Asıl" : adim.No + ". adım", Size = new Size(92, 100),
                TextImageRelation = TextImageRelation.ImageAboveText,
                ImageAlign = ContentAlignment.TopCenter, FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, Font = AdimYazisi,
                Margin = new Padding(4, 4, 4, 4), Image = adim.Kucuk
            };
            dugme.FlatAppearance.BorderSize = 2;
            dugme.Click += (s, e) => AdimSec(adim);
            ipucu.SetToolTip(dugme, adim.No == 0 ? "Asıl resme dön"
                : adim.No + ". adım: " + adim.Talimat);
            adim.Dugme = dugme;
            flpGecmis.Controls.Add(dugme);
            flpGecmis.Visible = gecmis.Count > 1;
            flpGecmis.ScrollControlIntoView(dugme);
            // Colours are recomputed for all buttons because selection or source may have moved.
            AdimRenkleri();
        }

        /// <summary>
        /// Green border for the selected step, blue for the source, grey otherwise; selection wins
        /// when a step is both. Approved steps get a light green background and a check mark.
        /// </summary>
        private void AdimRenkleri()
        {
            foreach (var adim in gecmis)
            {
                if (adim.Dugme == null) continue;
                var renk = adim == secili ? Yesil
                    : adim == kaynak ? Mavi
                    : Color.FromArgb(205, 205, 212);
                adim.Dugme.FlatAppearance.BorderColor = renk;
                adim.Dugme.Font = adim == secili || adim == kaynak ? AdimYazisiKalin : AdimYazisi;
                adim.Dugme.BackColor = adim.Onaylandi ? Color.FromArgb(226, 244, 231) : Color.White;
                adim.Dugme.Text = adim.No == 0 ? "Asıl" : adim.No + ". adım" + (adim.Onaylandi ? " ✓" : "");
            }
        }

        /// <summary>
        /// Clicking the original makes it the source again; clicking a result only shows it on the
        /// right for approval, and the source stays as it was.
        /// </summary>
        private void AdimSec(Adim adim)
        {
            if (calisiyor) return;
            if (adim == asil)
            {
                // Kaynak asıl resme dönünce önceki kaynağa çizilen boya silinir.
                if (kaynak != asil) MaskeyiTemizle(false);
                kaynak = asil;
                secili = null;
                picKaynak.Image = asil.Resim;
                picKaynak.Invalidate();
                SonucuGoster(null, "Henüz sonuç yok.");
                DurumYaz("Asıl resme dönüldü; sonraki talimat asıl resim üzerinde çalışır. " +
                    "Önceki adımlar altta duruyor.", Color.DimGray);
            }
            else
            {
                secili = adim;
                SonucuGoster(adim.Resim, "");
                DurumYaz((adim.Onaylandi
                        ? adim.No + ". adım daha önce onaylandı ve ürüne eklendi. «Bu sonuçtan devam et» ile bu resim üzerinden yeni talimat verebilirsiniz."
                        : adim.No + ". adım seçildi. Onaylayabilir ya da «Bu sonuçtan devam et» ile bu resim üzerinden yeni talimat verebilirsiniz.") +
                    (adim.KontrolNotu != null ? "\n" + adim.KontrolNotu : ""),
                    adim.KontrolUyarisi ? Color.DarkOrange : SystemColors.ControlText);
            }
            // Calisiyor(false) also refreshes titles, colours and the continue button for the new
            // selection.
            Calisiyor(false);
        }

        /// <summary>
        /// Makes the selected result the new source. The mask is dropped without undo, the mode is
        /// reset to edit, and the instruction and its tooltip are cleared.
        /// </summary>
        private void SonuctanDevamEt()
        {
            if (calisiyor || secili == null) return;
            MaskeyiTemizle(false);
            kaynak = secili;
            secili = null;
            picKaynak.Image = kaynak.Resim;
            picKaynak.Invalidate();
            SonucuGoster(null, "Henüz sonuç yok.");
            rbDuzenle.Checked = true;
            txtTalimat.Clear();
            ipucu.SetToolTip(txtTalimat, "");
            Calisiyor(false);
            txtTalimat.Focus();
            DurumYaz(kaynak.No + ". adımın sonucu sola alındı. Şimdi bu resim üzerinde ne yapılsın? Yazıp Gönder'e basın.",
                Color.DimGray);
        }

        private async Task OnaylaAsync()
        {
            // Re-checked here because the button state can lag behind the selection.
            if (calisiyor || !Onaylanabilir) return;
            // The selected step and the target are captured before the dialog and are the ones
            // used after the awaits.
            var onaylanan = secili;
            var yeniEkle = rbYeniEkle.Checked && SonrakiBosYuva != null;
            if (MessageBox.Show(this,
                onaylanan.No + ". adımın sonucu onaylanacak ve bakiyenizden " + Tl(onayUcreti) +
                " düşülecek.\n\n" + HedefMetni() + KayitMetni() + ". Devam edilsin mi?",
                "Resmi Onayla",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            Calisiyor(true);
            try
            {
                DurumYaz("Onaylanıyor…", Color.DimGray);
                // The service call returns the result passed to OnayliResmiKullanAsync; the step
                // is marked only after it succeeds.
                var sonuc = await YapayZekaResimServisi.OnaylaAsync(onaylanan.IsId, iptal.Token);
                if (IsDisposed) return;
                onaylanan.Onaylandi = true;
                OnaylananSayisi++;
                // An add-new approval uses up one free slot; otherwise the single replacement is
                // used up.
                if (yeniEkle) eklenen++; else yerineKullanildi = true;
                var renk = Yesil;
                var mesaj = "";
                // A callback failure does not undo the server approval; only the message and
                // colour change.
                try
                {
                    if (OnayliResmiKullanAsync != null)
                        mesaj = await OnayliResmiKullanAsync(sonuc, yeniEkle);
                }
                catch (Exception ex)
                {
                    mesaj = "Ama ürüne yazılamadı: " + ex.Message +
                        (hemenKaydedilir ? " Resim adresi ekrandaki kutuya yazıldı; Kaydet'e basarak kaydedebilirsiniz." : "");
                    renk = Color.Firebrick;
                }
                if (IsDisposed) return;
                // Same switch as in HedefSecenekleriniYaz, so the next approval has a usable
                // target.
                if (yerineKullanildi && rbYerine.Checked && SonrakiBosYuva != null)
                    rbYeniEkle.Checked = true;
                DurumYaz("✓ " + onaylanan.No + ". adım onaylandı. " + mesaj +
                    " Beğendiğiniz başka bir adım varsa onu da seçip onaylayabilirsiniz; işiniz bitince Kapat'a basın.",
                    renk);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!IsDisposed) DurumYaz("Onaylanamadı: " + ex.Message, Color.Firebrick);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        /// <summary>
        /// Applies the busy state to all inputs and then rewrites every dependent text, title and
        /// colour. Each operation calls it on start and in finally.
        /// </summary>
        private void Calisiyor(bool durum)
        {
            calisiyor = durum;
            btnGonder.Enabled = !durum;
            txtTalimat.ReadOnly = durum;
            rbDuzenle.Enabled = !durum;
            rbYeniden.Enabled = !durum;
            cmbSahne.Enabled = !durum && rbYeniden.Checked;
            btnOneri.Enabled = !durum && UrunBilgisi != null;
            cmbOneri.Enabled = !durum;
            // Continuing needs a selected result.
            btnDevam.Enabled = !durum && secili != null;
            chkBoya.Enabled = !durum;
            BoyaDurumunuYaz();
            foreach (var adim in gecmis)
                if (adim.Dugme != null) adim.Dugme.Enabled = !durum;
            HedefSecenekleriniYaz();
            DugmeleriYaz();
            KaynakBasliginiYaz();
            AdimRenkleri();
        }

        /// <summary>
        /// A null image with text shows the placeholder through BosYaz.
        /// </summary>
        private void SonucuGoster(Image resim, string metin)
        {
            picSonuc.Image = resim;
            sonucMetni = metin;
            picSonuc.Invalidate();
        }

        /// <summary>
        /// Every status message passes through here so that the label grows with the text.
        /// </summary>
        private void DurumYaz(string mesaj, Color renk)
        {
            lblDurum.Text = mesaj;
            lblDurum.ForeColor = renk;
            YukseklikAyarla(lblDurum);
        }

        // Uzun yazılar düzgün yazılsın diye durum kutusunun boyu yazılanın gerektirdiği kadar olur.
        private static void YukseklikAyarla(Label l)
        {
            // Measures the wrapped text at the label's usable width, treating it as at least 100
            // pixels, and sets the height to that plus padding, with a minimum of 26.
            var genislik = Math.Max(100, l.ClientSize.Width - l.Padding.Horizontal);
            int ihtiyac = TextRenderer.MeasureText(l.Text ?? "", l.Font,
                new Size(genislik, int.MaxValue), TextFormatFlags.WordBreak).Height;
            l.Height = Math.Max(26, ihtiyac + l.Padding.Vertical);
        }

        private void BosYaz(PictureBox kutu, string metin, PaintEventArgs e)
        {
            // The placeholder is drawn only while the box has no image and the text is not empty.
            if (kutu.Image != null || string.IsNullOrEmpty(metin)) return;
            TextRenderer.DrawText(e.Graphics, metin, Font, kutu.ClientRectangle, Color.DimGray,
                TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Makes a 64×64 thumbnail on white, scaled to fit and centred. Example: 200×100 gives
        /// scale 0.32, so 64×32 drawn at (0, 16).
        /// </summary>
        private static Image Kucult(Image img)
        {
            const int boyut = 64;
            var oran = Math.Min((double)boyut / img.Width, (double)boyut / img.Height);
            int g = Math.Max(1, (int)(img.Width * oran)), y = Math.Max(1, (int)(img.Height * oran));
            var bmp = new Bitmap(boyut, boyut);
            using (var grafik = Graphics.FromImage(bmp))
            {
                grafik.Clear(Color.White);
                grafik.InterpolationMode = InterpolationMode.HighQualityBicubic;
                grafik.DrawImage(img, (boyut - g) / 2, (boyut - y) / 2, g, y);
            }
            return bmp;
        }

        /// <summary>
        /// Flat buttons do not grey out by themselves, so the back colour follows the enabled
        /// state; the handler runs once at once for the initial state.
        /// </summary>
        private static void RenkBagla(Button dugme, Color renk)
        {
            dugme.FlatAppearance.BorderSize = 0;
            EventHandler bagla = (s, e) =>
                dugme.BackColor = dugme.Enabled ? renk : Color.FromArgb(190, 190, 196);
            dugme.EnabledChanged += bagla;
            bagla(dugme, EventArgs.Empty);
        }

        /// <summary>
        /// Creates a main action button with white bold text and a given minimum width.
        /// </summary>
        private static Button AnaDugme(int enAz) => new Button
        {
            AutoSize = true, Height = 32, MinimumSize = new Size(enAz, 32),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(3, 3, 8, 3)
        };

        /// <summary>
        /// Creates a picture box in Zoom mode, which ResimAlani and the mask mapping assume.
        /// </summary>
        private static PictureBox Kutu() => new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3)
        };

        private static Label Baslik(string metin, Color renk) => new Label
        {
            Text = metin, AutoSize = true, ForeColor = renk,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Margin = new Padding(3, 3, 3, 6)
        };

        /// <summary>
        /// Joins the error into one line and keeps its last 160 characters. Example: a
        /// 400-character error shows characters 240 to 399.
        /// </summary>
        private static string KisaHata(string hata)
        {
            const int en = 160;
            var tek = (hata ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return tek.Length <= en ? tek : tek.Substring(tek.Length - en);
        }

        /// <summary>
        /// Formats in Turkish culture, so 0.25 becomes «0,25 TL».
        /// </summary>
        private static string Tl(decimal tutar) =>
            tutar.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
    }
}
