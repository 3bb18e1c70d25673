/*
 * Windows Forms screen where one member manages several XML product feeds. The left list holds one
 * YayinOgesi per feed in the Durum snapshot, and the right side shows and edits the feed whose id
 * is in seciliId. OnLoad fetches Durum, and the feed actions replace it with the Durum returned by
 * XmlYayinServisi and then call ListeyiDoldur, which rebuilds the list and runs GenelGoster and
 * SeciliGoster. Per-feed settings are read with AyarOku and written by AyarlariKaydet whenever a
 * settings control changes; the yukleniyor flag stops those writes while controls are being
 * filled. Calisiyor marks an operation as running and sets which buttons can be used, and one
 * token source cancelled on closing is passed to the awaited calls that take a token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using static Opencart_Pazaryeri_Entegrasyonu.Services.XmlYayinServisi;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// The form is built in two phases. The constructor arranges the controls created by the field
    /// initializers and wires their events, and OnLoad fetches the suppliers and Durum. Until then
    /// durum is null, so GenelGoster returns early, SeciliGoster hides the feed boxes and leaves
    /// lblBos empty, and Calisiyor keeps btnYeni disabled.
    /// </summary>
    public class Xml_yayini : Form
    {
        // Bir üyenin birden fazla XML yayını açabildiği ekran. Solda XML'lerin
        // bulunduğu liste, sağda seçili XML'in linki, seçimi, kârı ve limiti.
        // Bir XML'in seçimi ve ayarları her zaman seçili olan üzerinde
        // gösterilir ve kaydedilir.

        static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        /// <summary>
        /// Shared colours. Renklendir paints the action buttons with them, and IslemYaz uses Yesil
        /// for success and Kirmizi for errors, while progress text uses Color.DimGray.
        /// </summary>
        static readonly Color Mor = Color.FromArgb(91, 70, 190);
        static readonly Color Yesil = Color.FromArgb(0, 120, 60);
        static readonly Color Kirmizi = Color.FromArgb(185, 40, 40);

        /// <summary>
        /// Shown in Kirmizi by SayAsync and YayinlaAsync before any scan starts, when the form has
        /// no supplier checked and eklenenSayisi is zero.
        /// </summary>
        private const string SecimYokMetni = "Yayınlanacak ürün seçilmedi: otomatik yayın için tedarikçi işaretleyin ya da Ürün Listesi'nde ürün seçip sağ tık → «XML yayınına ekle».";

        /// <summary>
        /// Last snapshot from XmlYayinServisi, null until DurumAsync finishes in OnLoad. Each call
        /// that returns a Durum replaces it as a whole rather than editing it, so a Yayin taken
        /// before an await may belong to an older snapshot.
        /// </summary>
        Durum durum;
        /// <summary>
        /// Id of the feed shown on the right, with 0 meaning none. SeciliYayin looks it up in durum
        /// on every access, so after a new snapshot it yields null if that feed is gone.
        /// </summary>
        int seciliId;
        /// <summary>
        /// calisiyor is true while an operation is awaiting; IslemAsync refuses to start a second
        /// one, and OnFormClosing asks before closing. yukleniyor is true while ListeyiDoldur or
        /// SeciliGoster fill controls, so the change events those fills raise neither save settings
        /// nor switch the selection.
        /// </summary>
        bool calisiyor, yukleniyor;
        /// <summary>
        /// Counts of manually added and removed products for the selected feed, filled by
        /// SecimGosterAsync. They decide whether the two clean-up links act. A non-zero
        /// eklenenSayisi also lets a feed with no checked supplier be counted, published or
        /// republished after a package purchase.
        /// </summary>
        int eklenenSayisi, cikarilanSayisi;

        /// <summary>Listede görünen satır: XML + üretim durumu.</summary>
        private sealed class YayinOgesi
        {
            /// <summary>
            /// Entry from the snapshot in use at the last ListeyiDoldur; the row text reflects that
            /// snapshot.
            /// </summary>
            public Yayin Yayin;
            public override string ToString()
            {
                // The first matching state wins: expired, then in production, then published as
                // count over limit, else no feed yet. For example, a valid published feed with
                // UrunSayisi 1250 and Limit 5000 shows "1.250 / 5.000".
                string son = !Yayin.Gecerli ? "süresi doldu"
                    : Yayin.UretimYuzde.HasValue ? "hazırlanıyor"
                    : Yayin.Yayinda ? Yayin.UrunSayisi.ToString("N0", Tr) + " / " + Yayin.Limit.ToString("N0", Tr)
                    : "yayın yok";
                // ListBox shows this text for each row, so the name is followed by three spaces
                // and the state in parentheses.
                return Yayin.Ad + "   (" + son + ")";
            }
        }

        // ===== SOL (XML listesi) =====
        private readonly ListBox lstYayinlar = new ListBox
        {
            Dock = DockStyle.Fill, IntegralHeight = false,
            Font = new Font("Segoe UI", 10F), MinimumSize = new Size(200, 160),
        };
        private readonly Button btnYeni = new Button
        {
            Text = "+ Yeni XML", AutoSize = true,
            Margin = new Padding(3, 4, 6, 3),
        };
        private readonly Button btnSil = new Button
        {
            Text = "Sil", AutoSize = true, Margin = new Padding(3, 4, 3, 3),
        };
        private readonly Label lblHavuz = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray,
            Margin = new Padding(3, 6, 3, 2),
        };
        private readonly Label lblBakiye = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray,
            Margin = new Padding(3, 2, 3, 2),
        };

        // ===== SAĞ (seçili XML'in ayarları) =====
        private readonly TableLayoutPanel sag = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true,
            Padding = new Padding(0, 0, 6, 0),
        };
        private readonly Label lblBos = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 10.5F),
            Margin = new Padding(6, 12, 6, 6),
        };
        private readonly TextBox txtAd = new TextBox
        {
            Width = 260, Margin = new Padding(3, 4, 3, 3),
        };
        private readonly Button btnAdKaydet = new Button
        {
            Text = "Adı kaydet", AutoSize = true, Margin = new Padding(3, 2, 3, 2),
        };
        private readonly Label lblDurum = new Label
        {
            AutoSize = true, Margin = new Padding(3, 6, 3, 2),
        };
        /// <summary>
        /// Hidden until SeciliGoster collects at least one warning; SeciliGoster also sets its
        /// colour.
        /// </summary>
        private readonly Label lblUyari = new Label
        {
            AutoSize = true, ForeColor = Color.DarkOrange,
            Margin = new Padding(3, 2, 3, 4), Visible = false,
        };
        /// <summary>
        /// Shown only for an expired feed; its click runs SureyiYenileAsync through IslemAsync.
        /// </summary>
        private readonly Button btnSureYenile = new Button
        {
            Text = "Süreyi yenile", AutoSize = true,
            Margin = new Padding(3, 2, 3, 4), Visible = false,
        };
        private readonly TextBox txtLink = new TextBox
        {
            ReadOnly = true, Dock = DockStyle.Fill,
            Font = new Font("Consolas", 10F), Margin = new Padding(3, 4, 3, 3),
        };
        private readonly Button btnKopyala = new Button
        {
            Text = "Kopyala", AutoSize = true, Margin = new Padding(3, 2, 3, 2),
        };
        private readonly Button btnAc = new Button
        {
            Text = "Aç", AutoSize = true, Margin = new Padding(3, 2, 3, 2),
        };
        /// <summary>
        /// GenelGoster replaces Maximum with durum.AzamiParca, kept at no less than 1, and
        /// SeciliGoster clamps the feed's stored part count into this range before assigning it.
        /// </summary>
        private readonly NumericUpDown nudParca = new NumericUpDown
        {
            Minimum = 1, Maximum = 100, Width = 70, Margin = new Padding(3, 4, 3, 3),
        };
        private readonly Button btnParcaUygula = new Button
        {
            Text = "Uygula", AutoSize = true, Margin = new Padding(3, 2, 3, 2),
        };
        /// <summary>
        /// Holds the part links, one per line. SeciliGoster shows this box and its copy button only
        /// when the feed has part links.
        /// </summary>
        private readonly TextBox txtParcalar = new TextBox
        {
            ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Height = 110, Font = new Font("Consolas", 9.5F),
            Margin = new Padding(3, 4, 3, 3), Visible = false,
        };
        private readonly Button btnParcalariKopyala = new Button
        {
            Text = "Parça linklerini kopyala", AutoSize = true,
            Margin = new Padding(3, 2, 3, 2), Visible = false,
        };
        private readonly Label lblLimit = new Label
        {
            AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Margin = new Padding(3, 4, 3, 2),
        };
        private readonly Label lblPaketler = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray,
            Margin = new Padding(3, 4, 3, 4),
        };
        /// <summary>
        /// Items are KeyValuePair&lt;int,string&gt; pairs of package size and label, built by
        /// GenelGoster. PaketAlAsync takes the Key and looks it up again in durum.Paketler to get
        /// the price.
        /// </summary>
        private readonly ComboBox cmbPaket = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 300,
            Margin = new Padding(3, 4, 3, 3),
        };
        private readonly Button btnPaketAl = new Button
        {
            Text = "Paketi al", AutoSize = true, Margin = new Padding(3, 2, 3, 2),
        };

        /// <summary>
        /// Checked names are the feed's auto-publish suppliers. FormdanAyar stores the displayed
        /// text of each checked item, and SeciliGoster matches the saved names back
        /// case-insensitively.
        /// </summary>
        private readonly CheckedListBox lstTedarikci = new CheckedListBox
        {
            Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false,
            MinimumSize = new Size(240, 200),
        };
        private readonly Label lblSecim = new Label
        {
            AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Margin = new Padding(3, 4, 3, 2),
        };
        private readonly LinkLabel lnkListe = new LinkLabel
        {
            Text = "listeyi göster", AutoSize = true,
            Margin = new Padding(3, 2, 10, 3),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        private readonly LinkLabel lnkEkleneniTemizle = new LinkLabel
        {
            Text = "elle eklenenleri temizle", AutoSize = true, Margin = new Padding(3, 2, 10, 3),
        };
        private readonly LinkLabel lnkCikarilaniGeriAl = new LinkLabel
        {
            Text = "çıkarılanları geri al", AutoSize = true, Margin = new Padding(3, 2, 3, 3),
        };
        private readonly CheckBox chkStoklu = new CheckBox
        {
            Text = "Yalnız stoklu ürünler", AutoSize = true, Checked = true,
            Margin = new Padding(3, 6, 3, 3),
        };
        /// <summary>
        /// Percentage part of the profit, from -50 to 1000 with one decimal. KarMetni's example
        /// applies it as a factor of 1 + value/100 after the fixed amount.
        /// </summary>
        private readonly NumericUpDown nudKar = new NumericUpDown
        {
            Minimum = -50, Maximum = 1000, DecimalPlaces = 1, Width = 80,
        };
        /// <summary>
        /// Fixed amount added before the percentage, from 0 to 1,000,000 with two decimals.
        /// </summary>
        private readonly NumericUpDown nudSabit = new NumericUpDown
        {
            Maximum = 1000000, DecimalPlaces = 2, Width = 100, ThousandsSeparator = true,
        };
        private readonly CheckBox chkOrijinal = new CheckBox
        {
            Text = "Resimleri tedarikçinin orijinal linkleriyle ver", AutoSize = true,
            Checked = true, Margin = new Padding(3, 6, 3, 3),
        };
        private readonly CheckBox chkOtomatik = new CheckBox
        {
            Text = "Stok ve fiyat değişince otomatik güncelle (saatte bir)", AutoSize = true,
            Checked = true, Margin = new Padding(3, 6, 3, 3),
        };
        private readonly Button btnSay = new Button
        {
            Text = "Kaç ürün seçildi?", AutoSize = true, Margin = new Padding(3, 3, 8, 3),
        };
        private readonly Button btnYayinla = new Button
        {
            Text = "Yayınla / Güncelle", AutoSize = true, Margin = new Padding(3, 3, 8, 3),
        };
        private readonly Button btnLinkYenile = new Button
        {
            Text = "Linki yenile", AutoSize = true, Margin = new Padding(3, 3, 8, 3),
        };
        private readonly ProgressBar ilerleme = new ProgressBar
        {
            Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee,
            Visible = false, Height = 16, Margin = new Padding(3, 6, 3, 3),
        };
        private readonly Label lblIslem = new Label
        {
            AutoSize = true, ForeColor = Color.DimGray,
            Margin = new Padding(3, 4, 3, 3),
        };
        private readonly GroupBox grpYonetici = new GroupBox
        {
            Text = "Yönetici: üyenin ücretsiz ürün hakkı", Dock = DockStyle.Fill,
            AutoSize = true, Visible = false, Padding = new Padding(8),
        };
        private readonly TextBox txtEposta = new TextBox { Width = 260 };
        /// <summary>
        /// Value that btnYoneticiKaydet sends as the member's total free product allowance; the
        /// default link sends -1 instead.
        /// </summary>
        private readonly NumericUpDown nudHavuz = new NumericUpDown
        {
            Maximum = 10000000, Increment = 5000, Value = 5000, Width = 110,
            ThousandsSeparator = true,
        };
        private readonly Button btnYoneticiKaydet = new Button { Text = "Kaydet", AutoSize = true };
        private readonly LinkLabel lnkYoneticiVarsayilan = new LinkLabel
        {
            Text = "varsayılana döndür (5.000)", AutoSize = true,
            Margin = new Padding(8, 7, 3, 3),
        };

        /// <summary>Seçili XML yokken gizlenen kutular.</summary>
        private readonly List<Control> secimKontrolleri = new List<Control>();
        /// <summary>
        /// One token source for the form's lifetime, cancelled by OnFormClosing. The catch blocks
        /// filter OperationCanceledException on it, so only cancellations caused by closing pass
        /// silently; any other cancellation is reported as an error.
        /// </summary>
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();

        /// <summary>
        /// Builds the layout from the field controls and wires the events, then finishes with
        /// Calisiyor(false) to set the starting button states; no data is read here.
        /// </summary>
        public Xml_yayini()
        {
            Text = "XML Yayını";
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5F);
            Size = new Size(1200, 860);
            MinimumSize = new Size(900, 620);

            // ===== ANA İSKELET =====
            var ana = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(12, 10, 12, 10),
            };
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                // üst açıklama
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));           // orta
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                // alt durum
            ana.RowStyles.Add(new RowStyle(SizeType.AutoSize));                // yönetici

            var b = new Label
            {
                Text = "Ürünlerinizi XML linki olarak yayınlayın",
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Mor,
                Margin = new Padding(3, 0, 3, 2),
            };
            var aciklama = new Label
            {
                AutoSize = true, ForeColor = Color.DimGray,
                Margin = new Padding(3, 0, 3, 6),
                Text = "İstediğiniz kadar XML açabilirsiniz (ör. Ahmet'e ayrı, Mehmet'e ayrı); "
                    + "her XML'in kendi linki, ürün seçimi ve kâr ayarı olur. "
                    + "İlk XML'iniz ücretsizdir, sonraki her XML yıllık ücretlidir. "
                    + "Ücretsiz XML'iniz 5.000 ürüne kadar ücretsizdir; daha fazlası ve diğer XML'ler için "
                    + "XML'e paket alırsınız. Büyük XML'leri parçalara bölebilirsiniz; bir ürün, parça sayısını "
                    + "değiştirmediğiniz sürece hep aynı parçada kalır. "
                    + "PazarApi 24 saat kapalı kalırsa XML'de stoklar 0 görünür; aboneliği süren mağazanız "
                    + "kalmazsa yayın kapanır.",
            };
            var ust = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
                Margin = new Padding(0),
            };
            ust.Controls.Add(b);
            ust.Controls.Add(aciklama);
            ana.Controls.Add(ust, 0, 0);

            // Orta: sol XML listesi, sağ seçili XML'in ayarları.
            var govde = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = new Padding(0),
            };
            // The list column takes 27% and the settings column 73% of the middle row's width.
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73F));
            govde.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var sol = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                Margin = new Padding(0, 0, 10, 0),
            };
            sol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // başlık
            sol.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // liste
            sol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // düğmeler
            sol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // havuz
            sol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // bakiye
            sol.Controls.Add(new Label
            {
                Text = "XML'leriniz", AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Margin = new Padding(3, 0, 3, 4),
            }, 0, 0);
            sol.Controls.Add(lstYayinlar, 0, 1);
            var solDugmeler = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            solDugmeler.Controls.Add(btnYeni);
            solDugmeler.Controls.Add(btnSil);
            solDugmeler.Controls.Add(KilavuzDugmesi.Olustur("xml-yayini"));
            sol.Controls.Add(solDugmeler, 0, 2);
            sol.Controls.Add(lblHavuz, 0, 3);
            sol.Controls.Add(lblBakiye, 0, 4);
            govde.Controls.Add(sol, 0, 0);

            sag.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The order of these adds is the vertical order on the right: empty-state label, feed
            // box, limit box, selection box, then the action row. The three boxes and the action
            // row are in secimKontrolleri, so SeciliGoster hides them together and shows lblBos in
            // their place.
            sag.Controls.Add(lblBos);
            sag.Controls.Add(YayinKutusuKur());
            sag.Controls.Add(LimitKutusuKur());
            sag.Controls.Add(SecimKutusuKur());
            var sagDugmeler = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0, 6, 0, 0),
            };
            sagDugmeler.Controls.Add(btnSay);
            sagDugmeler.Controls.Add(btnYayinla);
            sagDugmeler.Controls.Add(btnLinkYenile);
            sag.Controls.Add(sagDugmeler);
            secimKontrolleri.Add(sagDugmeler);
            govde.Controls.Add(sag, 1, 0);
            ana.Controls.Add(govde, 0, 1);

            // ===== ALT DURUM =====
            var altDurum = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
                Margin = new Padding(0, 4, 0, 0),
            };
            altDurum.Controls.Add(ilerleme);
            altDurum.Controls.Add(lblIslem);
            ana.Controls.Add(altDurum, 0, 2);

            // ===== YÖNETİCİ ÇUBUĞU =====
            var yon = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
            };
            yon.Controls.Add(new Label
            {
                Text = "Üye e-postası:", AutoSize = true,
                Margin = new Padding(3, 7, 3, 3),
            });
            yon.Controls.Add(txtEposta);
            yon.Controls.Add(new Label
            {
                Text = "Toplam ücretsiz ürün hakkı:", AutoSize = true,
                Margin = new Padding(12, 7, 3, 3),
            });
            yon.Controls.Add(nudHavuz);
            yon.Controls.Add(btnYoneticiKaydet);
            yon.Controls.Add(lnkYoneticiVarsayilan);
            grpYonetici.Controls.Add(yon);
            ana.Controls.Add(grpYonetici, 0, 3);

            Controls.Add(ana);

            // Only these five buttons get the flat coloured style; the other buttons keep the
            // system look.
            Renklendir(btnYeni, Mor);
            Renklendir(btnSil, Kirmizi);
            Renklendir(btnYayinla, Yesil);
            Renklendir(btnPaketAl, Mor);
            Renklendir(btnSureYenile, Mor);

            // ===== İPUÇLARI =====
            var ipucu = new ToolTip();
            ipucu.SetToolTip(chkOrijinal,
                "İşaretlenirse resimler tedarikçinin kendi linkleriyle verilir (tedarikçi adresi görünür); WebP olanlar yine JPG'ye çevrilir.");
            ipucu.SetToolTip(chkOtomatik,
                "PazarApi açıkken saatte bir kontrol edilir; stok, fiyat ya da seçim değiştiyse XML kendiliğinden güncellenir.");
            // The ToolTip is a component rather than a child control, so it is disposed explicitly
            // when the form closes.
            FormClosed += delegate { ipucu.Dispose(); };

            // Açıklama ve bilgi satırları panelle birlikte daralıp genişler.
            ana.SizeChanged += delegate
            {
                // The wrapping labels get a MaximumSize with height 0, which lets AutoSize grow
                // them downward at a fixed width. With a client width of 1176 and a horizontal
                // padding of 24, g is 1176 - 24 - 30 = 1122. The floors of 300 and 150 apply when
                // the panels are very narrow.
                int g = Math.Max(300, ana.ClientSize.Width - ana.Padding.Horizontal - 30);
                aciklama.MaximumSize = new Size(g, 0);
                lblIslem.MaximumSize = new Size(g, 0);
                int sagGenislik = Math.Max(300, sag.ClientSize.Width - 40);
                foreach (Label etiket in new[] { lblDurum, lblUyari,
                    lblLimit, lblPaketler, lblBos })
                {
                    etiket.MaximumSize = new Size(sagGenislik, 0);
                }
                int solGenislik = Math.Max(150, sol.ClientSize.Width - 10);
                lblHavuz.MaximumSize = new Size(solGenislik, 0);
                lblBakiye.MaximumSize = new Size(solGenislik, 0);
            };

            // ===== OLAYLAR =====
            lstYayinlar.SelectedIndexChanged += delegate
            {
                // Order matters here. AyarlariKaydet runs while seciliId still names the feed
                // being left and the controls still show its values, so those values are saved to
                // that feed. Only then does seciliId move to the new feed and SeciliGoster load
                // it. During ListeyiDoldur, yukleniyor is set and this handler does nothing.
                if (yukleniyor) return;
                AyarlariKaydet();
                var oge = lstYayinlar.SelectedItem as YayinOgesi;
                seciliId = oge != null ? oge.Yayin.Id : 0;
                SeciliGoster();
            };
            // Each button calls one async method that checks its own preconditions and returns
            // early when they fail. Most feed actions go through IslemAsync, which also refuses to
            // start while another operation runs.
            btnYeni.Click += async delegate { await YeniXmlAsync(); };
            btnSil.Click += async delegate { await SilAsync(); };
            btnAdKaydet.Click += async delegate { await AdKaydetAsync(); };
            // The lambda reads seciliId when IslemAsync invokes it. By then the list is disabled,
            // so the call targets the feed that was selected at the click.
            btnSureYenile.Click += async delegate
            {
                await IslemAsync("Süre yenileniyor…",
                    ct => SureyiYenileAsync(seciliId, ct),
                    "✓ Süre yenilendi.");
            };
            btnKopyala.Click += delegate { Kopyala(txtLink.Text, "Link panoya kopyalandı."); };
            btnParcalariKopyala.Click += delegate { Kopyala(txtParcalar.Text, "Parça linkleri panoya kopyalandı."); };
            // UseShellExecute lets the shell open the link with its default handler. An empty box
            // does nothing, and a failure to start is ignored without a message.
            btnAc.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(txtLink.Text)) return;
                try { System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(txtLink.Text) { UseShellExecute = true }); }
                catch { }
            };
            btnParcaUygula.Click += async delegate { await ParcaUygulaAsync(); };
            btnPaketAl.Click += async delegate { await PaketAlAsync(); };
            btnSay.Click += async delegate { await SayAsync(); };
            btnYayinla.Click += async delegate { await YayinlaAsync(); };
            btnLinkYenile.Click += async delegate { await LinkYenileAsync(); };
            // The spin box value is truncated to int. The default link passes -1, which
            // YoneticiKaydetAsync words as a reset to the default allowance.
            btnYoneticiKaydet.Click += async delegate { await YoneticiKaydetAsync((int)nudHavuz.Value); };
            lnkYoneticiVarsayilan.LinkClicked += async delegate { await YoneticiKaydetAsync(-1); };

            // Ayar denetimleri değişince seçili XML için kaydedilir.
            foreach (Control denetim in new Control[]
                { chkStoklu, chkOrijinal, chkOtomatik })
            {
                ((CheckBox)denetim).CheckedChanged += delegate { AyarlariKaydet(); };
            }
            // Each value change saves at once; during SeciliGoster the yukleniyor flag turns these
            // saves off.
            nudKar.ValueChanged += delegate { AyarlariKaydet(); };
            nudSabit.ValueChanged += delegate { AyarlariKaydet(); };
            // ItemCheck işaret değişmeden önce geldiği için kayıt bir sonraki döngüde.
            lstTedarikci.ItemCheck += delegate { BeginInvoke((Action)AyarlariKaydet); };

            // Seçilen ürünler bu XML'in kendi listesi.
            lnkListe.LinkClicked += delegate
            {
                // Requires a selected feed. The list window receives this feed's id and name and
                // is shown as owned by this form.
                var y = SeciliYayin;
                if (y == null) return;
                // Liste penceresi bir kez açılır; zaten açıksa kapat, yeni XML
                // için yeniden açılsın.
                var acik = Application.OpenForms.OfType<Xml_secim_listesi>().FirstOrDefault();
                if (acik != null) acik.Close();
                new Xml_secim_listesi(y.Id, y.Ad).Show(this);
            };
            lnkEkleneniTemizle.LinkClicked += async delegate
            {
                // Acts only when a feed is selected and the counts report something to clear. The
                // id is copied before the background call, so a later selection change cannot
                // redirect it. SecimTemizle gets true here and false in the restore link below.
                if (eklenenSayisi == 0 || seciliId == 0) return;
                if (MessageBox.Show(this, eklenenSayisi.ToString("N0", Tr) +
                    " elle eklenen ürün bu XML'in seçiminden kaldırılacak "
                    + "(otomatik tedarikçilerden gelenler etkilenmez). Devam edilsin mi?",
                    "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return;
                int id = seciliId;
                await Task.Run(delegate { SecimTemizle(id, true); });
            };
            // Mirrors the clean-up link above, but uses the removed-products count and calls
            // SecimTemizle with false.
            lnkCikarilaniGeriAl.LinkClicked += async delegate
            {
                if (cikarilanSayisi == 0 || seciliId == 0) return;
                if (MessageBox.Show(this, cikarilanSayisi.ToString("N0", Tr) +
                    " çıkarılan ürün yeniden otomatik kurala bırakılacak. Devam edilsin mi?",
                    "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return;
                int id = seciliId;
                await Task.Run(delegate { SecimTemizle(id, false); });
            };
            // The event is declared in XmlYayinServisi and imported through the static using;
            // OnFormClosing removes this handler again.
            SecimDegisti += SecimDegistiOlayi;

            // Sets the starting states. With durum still null, every feed button is off, while the
            // admin save button and both lists stay enabled.
            Calisiyor(false);
        }

        // ===== KUTULARIN KURULMASI =====

        private Control YayinKutusuKur()
        {
            // Builds the selected-feed box from field controls. Since a control has only one
            // parent, the group is built once. Registering it in secimKontrolleri lets
            // SeciliGoster hide it when no feed is selected.
            var grp = new GroupBox
            {
                Text = "Seçili XML", Dock = DockStyle.Fill, AutoSize = true,
                Padding = new Padding(8),
            };
            var gelen = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
            };
            var ad = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            ad.Controls.Add(new Label
            {
                Text = "Ad:", AutoSize = true, Margin = new Padding(3, 7, 3, 3),
            });
            ad.Controls.Add(txtAd);
            ad.Controls.Add(btnAdKaydet);
            gelen.Controls.Add(ad);
            gelen.Controls.Add(lblDurum);
            gelen.Controls.Add(lblUyari);
            gelen.Controls.Add(btnSureYenile);
            // Four columns: the caption, the link box that takes the remaining width, and the copy
            // and open buttons.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4,
                Margin = new Padding(0),
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.Controls.Add(new Label
            {
                Text = "Link (tüm ürünler):", AutoSize = true, Margin = new Padding(3, 8, 3, 3),
            }, 0, 0);
            table.Controls.Add(txtLink, 1, 0);
            table.Controls.Add(btnKopyala, 2, 0);
            table.Controls.Add(btnAc, 3, 0);
            gelen.Controls.Add(table);
            var parca = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            parca.Controls.Add(new Label
            {
                Text = "Parça sayısı:", AutoSize = true, Margin = new Padding(3, 7, 3, 3),
            });
            parca.Controls.Add(nudParca);
            parca.Controls.Add(btnParcaUygula);
            parca.Controls.Add(new Label
            {
                Text = "(1 = bölme yok; bölünce tüm ürünleri veren link de çalışmaya devam eder)",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(6, 7, 3, 3),
            });
            gelen.Controls.Add(parca);
            gelen.Controls.Add(txtParcalar);
            gelen.Controls.Add(btnParcalariKopyala);
            grp.Controls.Add(gelen);
            secimKontrolleri.Add(grp);
            return grp;
        }

        private Control LimitKutusuKur()
        {
            // Package box. SeciliGoster fills lblLimit and lblPaketler, and GenelGoster fills the
            // combo items. Like the other boxes, it joins secimKontrolleri.
            var grp = new GroupBox
            {
                Text = "Limit ve paketler", Dock = DockStyle.Fill, AutoSize = true,
                Padding = new Padding(8),
            };
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
            };
            table.Controls.Add(lblLimit);
            table.Controls.Add(lblPaketler);
            var satir = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            satir.Controls.Add(new Label
            {
                Text = "Bu XML'e paket al:", AutoSize = true,
                Margin = new Padding(3, 7, 3, 3),
            });
            satir.Controls.Add(cmbPaket);
            satir.Controls.Add(btnPaketAl);
            table.Controls.Add(satir);
            grp.Controls.Add(table);
            secimKontrolleri.Add(grp);
            return grp;
        }

        /// <summary>Tedarikçi seçimi ile kâr/stok/resim/otomatik ayarları.</summary>
        private Control SecimKutusuKur()
        {
            // Two-column box. The left column (40%) holds the supplier checklist with quick-select
            // links; the right column (60%) holds manual selection, profit and the three option
            // checkboxes. It also joins secimKontrolleri.
            var grp = new GroupBox
            {
                Text = "Hangi ürünler yayınlansın?", Dock = DockStyle.Fill, AutoSize = true,
                Padding = new Padding(8),
            };
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            var sol = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
                Margin = new Padding(0, 0, 8, 0),
            };
            sol.Controls.Add(new Label
            {
                Text = "Otomatik yayınlanacak tedarikçiler", AutoSize = true,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            });
            var lblOtomatikNot = new Label
            {
                Text = "İşaretlediğiniz tedarikçinin bütün ürünleri, sonradan gelenler dahil, "
                    + "bu XML'e kendiliğinden girer. Yalnız seçtiğiniz ürünleri yayınlamak "
                    + "için tedarikçi işaretlemeyin.",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 0, 3, 4),
            };
            sol.Controls.Add(lblOtomatikNot);
            lstTedarikci.Height = 220;
            sol.Controls.Add(lstTedarikci);
            var oklar = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            var tumu = new LinkLabel { Text = "tümünü seç", AutoSize = true, Margin = new Padding(3, 4, 10, 3) };
            var hicbiri = new LinkLabel { Text = "hiçbirini seçme", AutoSize = true, Margin = new Padding(3, 4, 10, 3) };
            var ayi = new LinkLabel { Text = "yalnız Yapay Zeka tedarikçileri", AutoSize = true, Margin = new Padding(3, 4, 3, 3) };
            oklar.Controls.Add(tumu);
            oklar.Controls.Add(hicbiri);
            oklar.Controls.Add(ayi);
            sol.Controls.Add(oklar);
            table.Controls.Add(sol, 0, 0);
            // Each link rewrites every check through TedarikcileriIsaretle. Checks are set one by
            // one, so each one raises ItemCheck and queues its own settings save.
            tumu.LinkClicked += delegate { TedarikcileriIsaretle(_ => true); };
            hicbiri.LinkClicked += delegate { TedarikcileriIsaretle(_ => false); };
            ayi.LinkClicked += delegate
            {
                // Checks the supplier names that end with this suffix, ignoring case, and unchecks
                // all others.
                TedarikcileriIsaretle(t => t.EndsWith(" - Yapay Zeka",
                    StringComparison.OrdinalIgnoreCase));
            };

            var sagSecim = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2,
            };
            sagSecim.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            sagSecim.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row counter for sagSecim; rows that span both columns also get SetColumnSpan.
            int satirS = 0;
            // Elle eklenen ürünler bu XML'e ait: burada yönetilir.
            var ekleme = new TableLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1,
                Margin = new Padding(0, 0, 0, 8),
            };
            ekleme.Controls.Add(lblSecim);
            var lblElleNot = new Label
            {
                Text = "Ürün Listesi'nde ürünleri filtreleyip seçin, sağ tık → «XML yayınına ekle» → bu XML. "
                    + "Elle eklenen ürünler stoğu bitse de (0 stokla) yayında kalır. "
                    + "«XML yayınından çıkar» dediğiniz ürünler otomatik tedarikçiden de gelmez.",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 0, 3, 2),
            };
            ekleme.Controls.Add(lblElleNot);
            var eklemeDugmeler = new FlowLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0),
            };
            eklemeDugmeler.Controls.Add(lnkListe);
            eklemeDugmeler.Controls.Add(lnkEkleneniTemizle);
            eklemeDugmeler.Controls.Add(lnkCikarilaniGeriAl);
            ekleme.Controls.Add(eklemeDugmeler);
            sagSecim.Controls.Add(ekleme, 0, satirS);
            sagSecim.SetColumnSpan(ekleme, 2);
            satirS++;
            var kar = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true, Margin = new Padding(0),
            };
            kar.Controls.Add(nudSabit);
            kar.Controls.Add(new Label
            {
                Text = "TL  +", AutoSize = true, Margin = new Padding(4, 6, 4, 3),
            });
            kar.Controls.Add(nudKar);
            kar.Controls.Add(new Label
            {
                Text = "%", AutoSize = true, Margin = new Padding(4, 6, 3, 3),
            });
            kar.Controls.Add(new Label
            {
                Text = "(önce sabit tutar, sonra yüzde eklenir; istemediğinizi 0 bırakın)",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(4, 6, 3, 3),
            });
            sagSecim.Controls.Add(new Label
            {
                Text = "Kâr:", AutoSize = true, Margin = new Padding(3, 7, 6, 3),
            }, 0, satirS);
            sagSecim.Controls.Add(kar, 1, satirS);
            satirS++;
            sagSecim.Controls.Add(chkStoklu, 0, satirS);
            sagSecim.SetColumnSpan(chkStoklu, 2);
            satirS++;
            sagSecim.Controls.Add(chkOrijinal, 0, satirS);
            sagSecim.SetColumnSpan(chkOrijinal, 2);
            satirS++;
            sagSecim.Controls.Add(chkOtomatik, 0, satirS);
            sagSecim.SetColumnSpan(chkOtomatik, 2);
            table.Controls.Add(sagSecim, 1, 0);
            grp.Controls.Add(table);

            // Panel daralıp genişleyince notlar kutuyu taşırmasın.
            table.SizeChanged += delegate
            {
                lblOtomatikNot.MaximumSize = new Size(
                    Math.Max(200, sol.Width - 10), 0);
                lblElleNot.MaximumSize = new Size(
                    Math.Max(250, sagSecim.Width - 10), 0);
            };
            secimKontrolleri.Add(grp);
            return grp;
        }

        /// <summary>Tedarikçi listesindekileri verilen koşula göre işaretler.</summary>
        private void TedarikcileriIsaretle(Func<string, bool> kosul)
        {
            // Sets each item's check from the predicate applied to its displayed text; items for
            // which the predicate returns false are unchecked.
            for (int i = 0; i < lstTedarikci.Items.Count; i++)
            {
                lstTedarikci.SetItemChecked(i, kosul(lstTedarikci.Items[i].ToString()));
            }
        }

        /// <summary>Ekranda seçili XML (listede seçili olan).</summary>
        private Yayin SeciliYayin { get { return durum != null ? durum.Bul(seciliId) : null; } }

        /// <summary>
        /// Seçimler değişince elle eklenen ve çıkarılan sayılarını arayüz
        /// iş parçacığında yeniler.
        /// </summary>
        private void SecimDegistiOlayi()
        {
            // Skipped once the form is disposed or has no handle. InvalidOperationException is
            // ignored for the case where the handle disappears between the check and the
            // BeginInvoke.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((Action)(async () => { await SecimGosterAsync(); }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>Elle eklenen ve çıkarılan sayılarını yeniler.</summary>
        private async Task SecimGosterAsync()
        {
            // Copies seciliId first. SecimSay runs on a worker thread, and any error leaves both
            // counts at 0. After the await, the result is dropped if the form was disposed or
            // another feed was selected meanwhile, so one feed's counts never appear under
            // another.
            int id = seciliId;
            int n = 0, c = 0;
            if (id > 0)
            {
                try { await Task.Run(delegate { SecimSay(id, out n, out c); }); }
                catch { }
            }
            if (IsDisposed || id != seciliId) return;
            eklenenSayisi = n;
            cikarilanSayisi = c;
            lblSecim.Text = "Ürün Listesi'nden bu XML'e elle eklenen: " + n.ToString("N0", Tr)
                + " ürün · çıkarılan: " + c.ToString("N0", Tr) + " ürün";
            // The links are enabled only for non-zero counts, and their handlers check the same
            // counts again.
            lnkEkleneniTemizle.Enabled = n > 0;
            lnkCikarilaniGeriAl.Enabled = c > 0;
        }

        private static void Renklendir(Button b, Color renk)
        {
            // Flat style with no border and UseVisualStyleBackColor off, so the chosen BackColor
            // is actually painted.
            b.BackColor = renk;
            b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            b.Padding = new Padding(8, 2, 8, 2);
            b.UseVisualStyleBackColor = false;
            b.EnabledChanged += delegate
            {
                // Disabled buttons switch to a fixed colour and get renk back when re-enabled.
                // Since Calisiyor toggles Enabled, this follows every operation's start and end.
                b.BackColor = b.Enabled ? renk : Color.FromArgb(190, 190, 196);
            };
        }

        protected override async void OnLoad(EventArgs e)
        {
            // Marks the form as running while loading, so the lists and buttons stay locked until
            // the finally block.
            base.OnLoad(e);
            Calisiyor(true);
            IslemYaz("XML'ler ve tedarikçiler okunuyor…", Color.DimGray);
            try
            {
                // Suppliers must be in the checklist before ListeyiDoldur runs SeciliGoster, which
                // checks items by name. If they were added later, the saved supplier checks would
                // not appear. Each supplier is added unchecked.
                List<string> tedarikciler = await Task.Run(() => Tedarikciler());
                if (IsDisposed) return;
                lstTedarikci.BeginUpdate();
                foreach (string t in tedarikciler) lstTedarikci.Items.Add(t, false);
                lstTedarikci.EndUpdate();

                // The form may have closed during any await, so each await is followed by an
                // IsDisposed check before controls are touched.
                durum = await DurumAsync(iptal.Token);
                if (IsDisposed) return;
                // Selects the first feed if there is one; otherwise it passes 0 and the
                // empty-state text is shown.
                ListeyiDoldur(durum.Yayinlar.Count > 0 ? durum.Yayinlar[0].Id : 0);
                IslemYaz("", Color.DimGray);

                // Üretimde olan XML'ler: sayfaya dönüldüğünde tamamlansın.
                List<int> devam = durum.Yayinlar
                    .Where(y => y.UretimYuzde.HasValue).Select(y => y.Id).ToList();
                // Feeds still in production are finished one after another. Each
                // UretimiTamamlaAsync reports progress text and returns a new Durum, after which
                // the list is rebuilt and the current selection is kept.
                foreach (int id in devam)
                {
                    var ilerlemesi = new Progress<string>(m =>
                    {
                        if (!IsDisposed) IslemYaz(m, Color.DimGray);
                    });
                    durum = await UretimiTamamlaAsync(id, ilerlemesi, iptal.Token);
                    if (IsDisposed) return;
                    ListeyiDoldur(seciliId);
                    IslemYaz("", Color.DimGray);
                }
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception hata)
            {
                // Any other error, including a cancellation not caused by iptal, is written to the
                // status line.
                if (!IsDisposed) IslemYaz("XML bilgileri alınamadı: " + hata.Message, Kirmizi);
            }
            finally
            {
                // Restores the button states even after an error; whatever was loaded before the
                // error stays on screen.
                if (!IsDisposed) Calisiyor(false);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While an operation runs, closing needs confirmation. Answering no cancels the close
            // and leaves the operation running.
            if (calisiyor && MessageBox.Show(this,
                "XML işlemi sürüyor. Kapatırsanız işlem yarıda kalır; yayındaki XML değişmez. Kapatılsın mı?",
                "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Saves the form's settings to the selected feed, cancels pending calls through iptal,
            // and removes the handler from the static event so XmlYayinServisi no longer calls
            // this form.
            AyarlariKaydet();
            iptal.Cancel();
            SecimDegisti -= SecimDegistiOlayi;
            base.OnFormClosing(e);
        }

        // ===== LİSTE =====

        private void ListeyiDoldur(int secilecek)
        {
            // yukleniyor stops SelectedIndexChanged while rows are cleared and re-added, which is
            // why seciliId is set here directly from the chosen index.
            yukleniyor = true;
            try
            {
                lstYayinlar.BeginUpdate();
                lstYayinlar.Items.Clear();
                int dizin = -1;
                // A null durum yields an empty list.
                foreach (Yayin y in durum?.Yayinlar ?? new List<Yayin>())
                {
                    int i = lstYayinlar.Items.Add(new YayinOgesi { Yayin = y });
                    if (y.Id == secilecek) dizin = i;
                }
                lstYayinlar.EndUpdate();
                // If the requested id is missing, for example after a delete, the first row is
                // taken. With no rows the index stays -1 and seciliId becomes 0.
                if (dizin < 0 && lstYayinlar.Items.Count > 0) dizin = 0;
                lstYayinlar.SelectedIndex = dizin;
                seciliId = dizin >= 0 ? ((YayinOgesi)lstYayinlar.Items[dizin]).Yayin.Id : 0;
            }
            finally { yukleniyor = false; }
            // Runs after yukleniyor is cleared; SeciliGoster sets and clears the flag itself.
            GenelGoster();
            SeciliGoster();
        }

        /// <summary>Liste altındaki üyelik bilgileri.</summary>
        private void GenelGoster()
        {
            // Does nothing before the first snapshot, so the labels keep their previous text.
            if (durum == null) return;
            lblHavuz.Text = "Ücretsiz XML'inizde " + durum.UcretsizHavuz.ToString("N0", Tr)
                + " ürün ücretsizdir; diğer XML'ler paketle çalışır.";
            string yeniUcreti = YeniXmlUcreti();
            // The balance is shown with two decimals, followed by the new-feed price whenever
            // YeniXmlUcreti returns text.
            lblBakiye.Text = "Bakiye: " + durum.Bakiye.ToString("N2", Tr) + " TL"
                + (yeniUcreti.Length > 0 ? " · Yeni XML: " + yeniUcreti : "");
            btnYeni.Text = yeniUcreti.Length > 0
                ? "+ Yeni XML (" + yeniUcreti + ")" : "+ Yeni XML";
            // The part count cannot go below 1, even if AzamiParca is 0 or negative.
            nudParca.Maximum = Math.Max(1, durum.AzamiParca);
            grpYonetici.Visible = durum.Yonetici;

            // The combo is rebuilt on every call and its first package is preselected.
            // DisplayMember "Value" shows the label, while the Key (the package size) stays with
            // the item.
            cmbPaket.Items.Clear();
            foreach (PaketFiyati pf in durum.Paketler)
            {
                cmbPaket.Items.Add(new KeyValuePair<int, string>(pf.Boyut,
                    "+" + pf.Boyut.ToString("N0", Tr) + " ürün — "
                    + pf.Fiyat.ToString("N2", Tr) + " TL / yıl"));
            }
            cmbPaket.DisplayMember = "Value";
            if (cmbPaket.Items.Count > 0) cmbPaket.SelectedIndex = 0;
        }

        /// <summary>Yeni XML ücreti (ücretsiz / tutar), yoksa boş.</summary>
        private string YeniXmlUcreti()
        {
            // An empty string means no price is known; callers test Length > 0 to leave the price
            // out.
            if (durum == null) return "";
            if (durum.UcretsizXmlHakki) return "ücretsiz";
            if (durum.XmlUcreti.HasValue)
                return durum.XmlUcreti.Value.ToString("N2", Tr) + " TL / yıl";
            return "";
        }

        /// <summary>Listede seçili XML'i ekrana yazar; ayarları onun üzerinde.</summary>
        private void SeciliGoster()
        {
            // Reads the feed fresh through SeciliYayin and fills every control inside yukleniyor,
            // so the change events this raises do not save.
            Yayin y = SeciliYayin;
            yukleniyor = true;
            try
            {
                bool var = y != null;
                // The three boxes and the action row are shown only when a feed is selected.
                // Otherwise lblBos explains how to create one, adding the price when the first
                // feed is not free.
                foreach (Control c in secimKontrolleri) c.Visible = var;
                lblBos.Visible = !var;
                lblBos.Text = durum == null ? ""
                    : "Henüz XML'iniz yok. Soldaki «+ Yeni XML» ile oluşturun"
                      + (durum.UcretsizXmlHakki ? " (ilk XML'iniz ücretsizdir)."
                        : durum.XmlUcreti.HasValue ? " (yıllık "
                          + durum.XmlUcreti.Value.ToString("N2", Tr) + " TL)." : ".");
                // Returning here still runs the finally block, which clears yukleniyor and
                // refreshes the buttons.
                if (!var) return;

                txtAd.Text = y.Ad;
                bool yayinda = y.Yayinda;
                txtLink.Text = y.Link;
                // The first line shows the production percentage, the published count with the
                // last upload time, or a prompt to publish. The second line shows a free feed, its
                // renewal date, or the expiry notice.
                lblDurum.Text = y.UretimYuzde.HasValue
                    ? "XML hazırlanıyor (%" + y.UretimYuzde.Value + ")…"
                    : yayinda
                    ? "Yayında: " + y.UrunSayisi.ToString("N0", Tr) + " ürün · Son güncelleme: "
                      + (y.SonYukleme.HasValue ? y.SonYukleme.Value.ToString("dd.MM.yyyy HH:mm", Tr) : "-")
                    : "Henüz yayın yok. Ürünleri seçip «Yayınla / Güncelle»ye basın.";
                lblDurum.Text += "\n" + (y.Ucretsiz
                    ? "Ücretsiz XML (süre sınırı yok)"
                    : y.Gecerli
                    ? "XML süresi: "
                      + (y.Bitis.HasValue ? y.Bitis.Value.ToString("dd.MM.yyyy", Tr) : "-")
                      + " tarihinde yenilenir"
                    : "XML'in yıllık süresi doldu; link çalışmıyor.");

                // Uyarılar
                List<string> uyari = new List<string>();
                // Warnings are collected in this order: no active store, expired feed, products
                // cut by the limit, feed renewal within seven days, and package renewals within
                // seven days.
                if (durum.AktifMagaza == false)
                    uyari.Add("Üyeliğinizde aboneliği devam eden mağaza yok; XML yayını yapılamaz"
                        + (yayinda ? " ve mevcut yayın kapatılacak." : "."));
                if (!y.Gecerli)
                    uyari.Add("Bakiye yükleyip «Süreyi yenile»ye basın; bakiye yeterliyse süre kendiliğinden de yenilenir.");
                // The cut count is the larger of the snapshot's Kesilen and the count stored in
                // the local settings. The stored count is used only while the limit is still the
                // one it was recorded under. For example, with Kesilen 0, SonLimit 5000 and
                // SonKesilen 120, a Limit of 5000 gives 120, but after a package raises Limit to
                // 10000 the stored 120 is ignored.
                var sonAyar = XmlYayinServisi.AyarOku(y.Id);
                int kesilen = Math.Max(y.Kesilen,
                    sonAyar.SonLimit == y.Limit ? sonAyar.SonKesilen : 0);
                if (kesilen > 0)
                    uyari.Add(kesilen.ToString("N0", Tr)
                        + " ürün limit nedeniyle XML'e girmedi; limiti artırın ya da seçimi daraltın.");
                // A renewal warning appears when Bitis is seven days away or less, which also
                // covers dates already past. Feeds are checked only when paid and still valid;
                // packages are checked whenever they have a date.
                if (!y.Ucretsiz && y.Gecerli && y.Bitis.HasValue
                    && (y.Bitis.Value - DateTime.Now).TotalDays <= 7)
                {
                    uyari.Add("XML " + y.Bitis.Value.ToString("dd.MM.yyyy", Tr)
                        + " tarihinde yenilenecek; bakiyeniz yetmezse link çalışmaz olur.");
                }
                foreach (Paket p in y.Paketler.Where(p =>
                    p.Bitis.HasValue && (p.Bitis.Value - DateTime.Now).TotalDays <= 7))
                {
                    uyari.Add(p.Boyut.ToString("N0", Tr) + " ürünlük paket "
                        + p.Bitis.Value.ToString("dd.MM.yyyy", Tr)
                        + " tarihinde yenilenecek; bakiye yetmezse paket düşer.");
                }
                lblUyari.Text = string.Join("\n", uyari);
                // Red when publishing is blocked (no active store or an expired feed), orange for
                // the other reminders.
                lblUyari.ForeColor = durum.AktifMagaza == false || !y.Gecerli
                    ? Kirmizi : Color.DarkOrange;
                lblUyari.Visible = uyari.Count > 0;
                btnSureYenile.Visible = !y.Gecerli;

                // The stored part count is clamped to the range from 1 to nudParca.Maximum,
                // because assigning NumericUpDown.Value outside its range throws.
                nudParca.Value = Math.Min(nudParca.Maximum, Math.Max(1, y.ParcaSayisi));
                txtParcalar.Text = string.Join(Environment.NewLine, y.ParcaLinkleri);
                txtParcalar.Visible = btnParcalariKopyala.Visible = y.ParcaLinkleri.Count > 0;

                // For a free feed, the limit is shown split into UcretsizPay plus the package
                // total, for example 5.000 free + 10.000 in packages. A paid feed with Limit 0
                // gets a prompt to buy a package instead.
                int paketToplam = y.Paketler.Sum(p => p.Boyut);
                lblLimit.Text = "Bu XML'in limiti: " + y.Limit.ToString("N0", Tr) + " ürün"
                    + (y.Ucretsiz
                        ? " = " + y.UcretsizPay.ToString("N0", Tr) + " ücretsiz + "
                          + paketToplam.ToString("N0", Tr) + " paket"
                        : y.Limit == 0 ? " — ürün yayınlamak için bu XML'e paket alın." : " (paketlerden)");
                lblPaketler.Text = y.Paketler.Count == 0
                    ? "Bu XML'e alınmış paket yok."
                    : "Paketler: " + string.Join(" · ", y.Paketler.Select(p =>
                        "+" + p.Boyut.ToString("N0", Tr) + " (yenileme "
                        + (p.Bitis.HasValue ? p.Bitis.Value.ToString("dd.MM.yyyy", Tr) : "-") + ")"));

                // Settings come from AyarOku, not from durum. Values outside the spin boxes'
                // ranges are clamped rather than rejected.
                var ayar = XmlYayinServisi.AyarOku(y.Id);
                nudKar.Value = Math.Min(nudKar.Maximum, Math.Max(nudKar.Minimum, ayar.KarOrani));
                nudSabit.Value = Math.Min(nudSabit.Maximum, Math.Max(nudSabit.Minimum, ayar.SabitKar));
                chkStoklu.Checked = ayar.YalnizStoklu;
                chkOrijinal.Checked = ayar.OrijinalResim;
                chkOtomatik.Checked = ayar.Otomatik;
                // Saved supplier names that are no longer in the checklist are not shown, and a
                // null list counts as empty.
                var secili = new HashSet<string>(ayar.Tedarikciler ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lstTedarikci.Items.Count; i++)
                {
                    lstTedarikci.SetItemChecked(i, secili.Contains(lstTedarikci.Items[i].ToString()));
                }
                // An error saved by the last automatic update is shown only when no operation is
                // writing to the status line.
                if (!string.IsNullOrWhiteSpace(ayar.SonHata) && !calisiyor)
                    IslemYaz("Son otomatik güncellemede hata: " + ayar.SonHata, Color.DarkOrange);
            }
            finally
            {
                yukleniyor = false;
                // Re-applies the button states for the newly shown feed without changing the
                // running flag.
                Calisiyor(calisiyor);
            }
            // The counts are fetched without awaiting; SecimGosterAsync drops them if the
            // selection changes first.
            _ = SecimGosterAsync();
        }

        /// <summary>Seçili XML'in ayarlarını formdan okur.</summary>
        private Ayar FormdanAyar(int id)
        {
            // Kayıtlı ayarın formda olmayan alanları korunur.
            var ayar = XmlYayinServisi.AyarOku(id);
            // Only these six fields are taken from the form; supplier names are stored exactly as
            // the checklist shows them.
            ayar.Tedarikciler = lstTedarikci.CheckedItems.Cast<object>()
                .Select(x => x.ToString()).ToList();
            ayar.KarOrani = nudKar.Value;
            ayar.SabitKar = nudSabit.Value;
            ayar.YalnizStoklu = chkStoklu.Checked;
            ayar.OrijinalResim = chkOrijinal.Checked;
            ayar.Otomatik = chkOtomatik.Checked;
            return ayar;
        }

        /// <summary>Seçim veya ayar değişince seçili XML için kaydeder.</summary>
        private void AyarlariKaydet()
        {
            // Skips while loading, with no selection, or when the id no longer exists in durum.
            // Write errors are swallowed, so a failed save shows no message.
            if (yukleniyor || seciliId <= 0 || SeciliYayin == null) return;
            try { XmlYayinServisi.AyarYaz(seciliId, FormdanAyar(seciliId)); }
            catch { }
        }

        // ===== DURUM / YARDIMCILAR =====

        private void Calisiyor(bool deger)
        {
            // This is the single place where enabled states are derived from the running flag, the
            // selected feed and durum. abone is true while durum is null, so before loading only
            // the durum null check keeps btnYeni off.
            calisiyor = deger;
            bool var = SeciliYayin != null && !deger;
            bool abone = durum == null || durum.AktifMagaza;
            btnYeni.Enabled = !deger && durum != null && abone;
            btnSil.Enabled = var;
            btnAdKaydet.Enabled = var;
            btnSureYenile.Enabled = var;
            // Copy and open need a published feed. Buying a package and publishing also need an
            // active store and a valid feed, and buying additionally needs at least one package
            // offer.
            btnKopyala.Enabled = btnAc.Enabled = var && SeciliYayin.Yayinda;
            btnParcaUygula.Enabled = var;
            btnParcalariKopyala.Enabled = var;
            btnPaketAl.Enabled = var && abone && SeciliYayin.Gecerli && cmbPaket.Items.Count > 0;
            btnSay.Enabled = var;
            btnYayinla.Enabled = var && abone && SeciliYayin.Gecerli;
            btnLinkYenile.Enabled = var;
            btnYoneticiKaydet.Enabled = !deger;
            // Both lists are locked while an operation runs, so the user cannot change the
            // selection or the supplier checks under an operation that captured them.
            lstYayinlar.Enabled = !deger;
            lstTedarikci.Enabled = !deger;
            ilerleme.Visible = deger;
        }

        private void IslemYaz(string metin, Color renk)
        {
            lblIslem.Text = metin;
            lblIslem.ForeColor = renk;
        }

        private void Kopyala(string metin, string mesaj)
        {
            // Empty text is not copied. Clipboard errors are ignored, and in that case no message
            // appears.
            if (string.IsNullOrWhiteSpace(metin)) return;
            try { Clipboard.SetText(metin); IslemYaz(mesaj, Yesil); }
            catch { }
        }

        /// <summary>
        /// Bir XML işlemini çalıştırır; sonuçtaki XML üretimdeyse üretim
        /// tamamlanana dek bekler.
        /// </summary>
        private async Task<bool> IslemAsync(string bekleme, Func<CancellationToken, Task<Durum>> islem,
            string basari)
        {
            // Returns false at once when another operation is running. Otherwise it saves the
            // settings, captures the selected id, runs the call with iptal's token, and stores the
            // returned Durum in durum before checking whether the form was disposed.
            if (calisiyor) return false;
            AyarlariKaydet();
            int id = seciliId;
            Calisiyor(true);
            IslemYaz(bekleme, Color.DimGray);
            try
            {
                Durum yeni = await islem(iptal.Token);
                durum = yeni;
                if (IsDisposed) return false;
                // YeniId lets a create action select the feed just made. Otherwise the feed
                // selected at the start is kept; a rename, for instance, returns YeniId 0 and the
                // captured id is used.
                int secilecek = durum.YeniId > 0 ? durum.YeniId : id;
                Yayin hedef = durum.Bul(secilecek);
                if (hedef != null && hedef.UretimYuzde.HasValue)
                {
                    // The list is refreshed once before waiting, so the feed in production appears
                    // with its percentage, and refreshed again with the completed snapshot
                    // afterward.
                    ListeyiDoldur(secilecek);
                    var ilerlemesi = new Progress<string>(m =>
                    {
                        if (!IsDisposed) IslemYaz(m, Color.DimGray);
                    });
                    durum = await UretimiTamamlaAsync(secilecek, ilerlemesi, iptal.Token);
                    if (IsDisposed) return false;
                }
                ListeyiDoldur(secilecek);
                IslemYaz(basari, Yesil);
                // Returns true only when the call and any production wait both finished;
                // PaketAlAsync relies on this to decide whether to continue.
                return true;
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { return false; }
            catch (Exception hata)
            {
                // The exception message is shown as it is, in red.
                if (!IsDisposed) IslemYaz(hata.Message, Kirmizi);
                return false;
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        /// <summary>Ad sorar; vazgeçilirse null döner.</summary>
        private string AdSor(string baslik, string soru, string mevcut)
        {
            // Modal dialog that sizes itself to its content. OK stays disabled while the text is
            // blank, and Enter and Escape map to OK and Cancel through AcceptButton and
            // CancelButton.
            using (var form = new Form
            {
                Text = baslik, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false,
                MaximizeBox = false, ShowInTaskbar = false, Font = Font,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 12, 14, 10),
            })
            {
                var panel = new TableLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1, Dock = DockStyle.Fill,
                };
                // Names are capped at 60 characters.
                var txt = new TextBox { Width = 380, MaxLength = 60, Text = mevcut ?? "",
                    Margin = new Padding(0, 0, 0, 10) };
                var btnTamam = new Button { Text = "Tamam", AutoSize = true,
                    MinimumSize = new Size(100, 30), DialogResult = DialogResult.OK,
                    Enabled = txt.Text.Trim().Length > 0 };
                var btnIptal = new Button { Text = "İptal", AutoSize = true,
                    MinimumSize = new Size(90, 30), DialogResult = DialogResult.Cancel };
                var dugmeler = new FlowLayoutPanel
                {
                    AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                    Dock = DockStyle.Fill, Margin = new Padding(0),
                    WrapContents = false,
                };
                dugmeler.Controls.Add(btnIptal);
                dugmeler.Controls.Add(btnTamam);
                txt.TextChanged += delegate { btnTamam.Enabled = txt.Text.Trim().Length > 0; };
                panel.Controls.Add(new Label { Text = soru, AutoSize = true,
                    MaximumSize = new Size(380, 0), Margin = new Padding(0, 0, 0, 4) });
                panel.Controls.Add(txt);
                panel.Controls.Add(dugmeler);
                form.Controls.Add(panel);
                form.AcceptButton = btnTamam;
                form.CancelButton = btnIptal;
                if (form.ShowDialog(this) != DialogResult.OK) return null;
                // Runs of whitespace collapse to one space and the ends are trimmed, so "  Yeni
                // site " becomes "Yeni site".
                return Regex.Replace(txt.Text, @"\s+", " ").Trim();
            }
        }

        private async Task YeniXmlAsync()
        {
            // Requires a loaded durum, and a cancelled or empty name stops before the
            // confirmation. The confirmation text depends on UcretsizXmlHakki and XmlUcreti, the
            // same fields YeniXmlUcreti reads.
            if (durum == null) return;
            string ad = AdSor("Yeni XML", "Yeni XML'in adı (ör. Ahmet, Mehmet'in sitesi). "
                + "Ad yalnız size görünür; linke yazılmaz.", "");
            if (string.IsNullOrEmpty(ad)) return;
            if (MessageBox.Show(this,
                "«" + ad + "» adıyla yeni bir XML oluşturulacak."
                + (durum.UcretsizXmlHakki
                    ? "\n\nBu ilk XML'iniz: ücretsizdir, süre sınırı yoktur ve "
                      + durum.UcretsizHavuz.ToString("N0", Tr) + " ürüne kadar ücretsiz yayın yapar."
                    : (durum.XmlUcreti.HasValue
                        ? "\n\nBakiyenizden şimdi " + durum.XmlUcreti.Value.ToString("N2", Tr)
                          + " TL düşülecek; XML 1 yıl geçerlidir ve her yıl yenilenir." : "")
                      + "\nBu XML'de ürün yayınlamak için ayrıca paket almanız gerekir (ücretsiz ürün hakkı yalnız ücretsiz XML'dedir).")
                + "\n\nDevam edilsin mi?",
                "Yeni XML", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // IslemAsync selects the created feed through durum.YeniId.
            await IslemAsync("XML oluşturuluyor…", ct => XmlOlusturAsync(ad, ct),
                "✓ «" + ad + "» oluşturuldu. Şimdi tedarikçi işaretleyin ya da Ürün Listesi'nden ürün ekleyip «Yayınla / Güncelle»ye basın.");
        }

        private async Task SilAsync()
        {
            // The confirmation lists what deleting does. The id is copied so the lambda does not
            // read the selection later.
            Yayin y = SeciliYayin;
            if (y == null) return;
            if (MessageBox.Show(this,
                "«" + y.Ad + "» XML'i silinecek:\n\n"
                + "• Linkleri hemen çalışmaz olur.\n"
                + "• Bu XML'e alınan paketler ve kalan süre iade edilmez.\n"
                + "• Bu XML'e elle eklenen ürün seçimleri silinir.\n\nDevam edilsin mi?",
                "XML'i Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation)
                != DialogResult.Yes) return;
            int id = y.Id;
            await IslemAsync("XML siliniyor…", ct => XmlSilAsync(id, ct),
                "«" + y.Ad + "» silindi.");
        }

        private async Task AdKaydetAsync()
        {
            Yayin y = SeciliYayin;
            // The name is normalised the same way as AdSor's result; a blank or unchanged name
            // makes no call.
            string ad = Regex.Replace(txtAd.Text, @"\s+", " ").Trim();
            if (y == null || ad.Length == 0 || ad == y.Ad) return;
            int id = y.Id;
            await IslemAsync("Ad kaydediliyor…",
                ct => AyarKaydetAsync(id, ad, null, null, ct), "✓ Ad kaydedildi.");
        }

        private async Task ParcaUygulaAsync()
        {
            Yayin y = SeciliYayin;
            int n = (int)nudParca.Value;
            // No call is made when the count is unchanged, and confirmation is asked only if the
            // feed is already published.
            if (y == null || n == y.ParcaSayisi) return;
            if (y.Yayinda)
            {
                if (MessageBox.Show(this,
                    "Parça sayısı " + y.ParcaSayisi + " → " + n + " olacak.\n\n"
                    + "Ürünler parçalara yeniden dağıtılır; parça linklerini kullanan entegrasyonlarda ürünler başka parçaya geçebilir. "
                    + (n > 1 ? n + " parça linki oluşur." : "Parça linkleri kaldırılır; tüm ürünleri veren link çalışmaya devam eder.")
                    + " Devam edilsin mi?",
                    "Parça Sayısı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            int id = y.Id;
            // Only the part count is passed here; the name and the last argument are null, while
            // AdKaydetAsync passes only the name.
            await IslemAsync("Parça sayısı uygulanıyor…", ct => AyarKaydetAsync(id, null, n, null, ct),
                n > 1 ? "✓ XML " + n + " parçaya bölündü. Parça linklerini kopyalayıp entegrasyonlarınıza verebilirsiniz."
                      : "✓ XML tek parça.");
        }

        private async Task PaketAlAsync()
        {
            KeyValuePair<int, string> secilen;
            Yayin y = SeciliYayin;
            // Needs a selected feed and a KeyValuePair in the combo. The price comes from
            // durum.Paketler by size, and nothing happens if that size is no longer offered.
            if (y == null || !(cmbPaket.SelectedItem is KeyValuePair<int, string>)) return;
            secilen = (KeyValuePair<int, string>)cmbPaket.SelectedItem;
            PaketFiyati pf = durum.Paketler.FirstOrDefault(p => p.Boyut == secilen.Key);
            if (pf == null) return;
            if (MessageBox.Show(this,
                "«" + y.Ad + "» XML'ine " + secilen.Key.ToString("N0", Tr) + " ürünlük paket alınacak: "
                + "bu XML'in limiti " + secilen.Key.ToString("N0", Tr) + " ürün artar. "
                + "Paket 1 yıl geçerlidir, her yıl yenilenir ve başka XML'e taşınamaz.\n\n"
                + "Bakiyenizden şimdi " + pf.Fiyat.ToString("N2", Tr) + " TL düşülecek. Devam edilsin mi?",
                "Paket Al", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The old limit and the published count are taken before IslemAsync replaces durum,
            // because afterward only the new limit is visible. An unpublished feed counts as 0
            // published.
            int id = y.Id, boyut = secilen.Key, eskiLimit = y.Limit,
                yayinlanan = y.Yayinda ? y.UrunSayisi : 0;
            // The follow-up republish runs only if the purchase succeeded.
            if (!await IslemAsync("Paket alınıyor…",
                ct => XmlYayinServisi.PaketAlAsync(id, boyut, ct), "✓ Paket alındı.")) return;
            await KesilenleriEkleAsync(id, eskiLimit, yayinlanan);
        }

        /// <summary>
        /// Paket alındıktan sonra limit yükseldiyse ve yayın eski limiti
        /// doldurmuşsa, otomatik güncellemesi açık XML'i kayıtlı ayarıyla yeni
        /// limitle yeniden yayınlar.
        /// </summary>
        private async Task KesilenleriEkleAsync(int id, int eskiLimit, int yayinlanan)
        {
            // Continues only for a valid feed with automatic updates on, whose limit rose and
            // whose published count had reached the old limit. With an old limit of 5000, 5000
            // published and a new limit of 10000, it republishes; with 4200 published, it stops.
            Yayin y = durum != null ? durum.Bul(id) : null;
            var ayar = XmlYayinServisi.AyarOku(id);
            if (IsDisposed || y == null || !ayar.Otomatik || !y.Gecerli
                || y.Limit <= eskiLimit || yayinlanan < eskiLimit) return;
            // With no supplier checked, manual additions are the only source. Their count is known
            // only for the selected feed, so other feeds stop here.
            if (ayar.Tedarikciler.Count == 0 && (id != seciliId || eklenenSayisi == 0)) return;
            Calisiyor(true);
            IslemYaz("✓ Paket alındı. XML yeni limitle güncelleniyor…", Color.DimGray);
            try
            {
                var ilerlemesi = new Progress<string>(m =>
                {
                    if (!IsDisposed) IslemYaz(m, Color.DimGray);
                });
                // Publishes with the saved settings rather than the form's, and with the new limit
                // from the fresh snapshot.
                durum = await XmlYayinServisi.YayinlaAsync(id, ayar, y.Limit, ilerlemesi, iptal.Token);
                if (IsDisposed) return;
                ListeyiDoldur(id);
                Yayin h = durum.Bul(id);
                IslemYaz("✓ Paket alındı. " + ((h != null ? h.UrunSayisi : 0)).ToString("N0", Tr)
                    + " ürün yayında.", Yesil);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception hata)
            {
                if (!IsDisposed) IslemYaz("Paket alındı ama XML güncellenemedi: " + hata.Message, Kirmizi);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        private async Task LinkYenileAsync()
        {
            Yayin y = SeciliYayin;
            if (y == null) return;
            if (MessageBox.Show(this,
                "«" + y.Ad + "» XML'inin linkleri değiştirilecek. Eski linkler hemen çalışmaz olur; "
                + "yeni linkleri kullandığınız entegrasyonlara yeniden vermeniz gerekir. Devam edilsin mi?",
                "Linki Yenile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int id = y.Id;
            await IslemAsync("Link yenileniyor…", ct => LinkiYenileAsync(id, ct), "✓ Link yenilendi.");
        }

        /// <summary>Seçilen ürünlere uygulanan kârın açıklaması.</summary>
        private static string KarMetni(Ayar a)
        {
            // Builds the price note for the publish confirmation from four cases: no profit, fixed
            // amount only, percentage only, or both.
            if (a.SabitKar == 0 && a.KarOrani == 0) return " (kaynak fiyatlarıyla)";
            if (a.KarOrani == 0) return " (fiyatlara " + a.SabitKar.ToString("N2", Tr) + " TL eklenerek)";
            if (a.SabitKar == 0) return " (fiyatlara %" + a.KarOrani.ToString("0.#", Tr) + " eklenerek)";
            // The example adds the fixed amount first, then the percentage, rounded to two
            // decimals. SabitKar 10 and KarOrani 20 give (100 + 10) × 1.2 = 132,00 TL.
            return " (fiyatlara önce " + a.SabitKar.ToString("N2", Tr) + " TL, sonra %"
                + a.KarOrani.ToString("0.#", Tr) + " eklenerek; ör. 100 TL → "
                + Math.Round((100M + a.SabitKar) * (1 + a.KarOrani / 100M), 2).ToString("N2", Tr) + " TL)";
        }

        private async Task SayAsync()
        {
            Yayin y = SeciliYayin;
            if (y == null) return;
            Ayar ayar = FormdanAyar(y.Id);
            // Counts with the settings read from the form, and stops early with SecimYokMetni when
            // there is nothing to select.
            if (ayar.Tedarikciler.Count == 0 && eklenenSayisi == 0)
            {
                IslemYaz(SecimYokMetni, Kirmizi);
                return;
            }
            Calisiyor(true);
            IslemYaz("Ürünler sayılıyor…", Color.DimGray);
            try
            {
                int id = y.Id;
                // The scan runs on a worker thread with iptal's token, and only Toplam is used. A
                // total above the limit turns the message red, for example 5.200 against a limit
                // of 5.000.
                TaramaSonucu tarama = await Task.Run(() => UrunleriTara(id, ayar, 0, true, iptal.Token, null));
                if (IsDisposed) return;
                int toplam = tarama.Toplam;
                IslemYaz("«" + y.Ad + "» XML'ine girecek " + toplam.ToString("N0", Tr) + " ürün var"
                    + (toplam > y.Limit
                        ? " — limiti " + y.Limit.ToString("N0", Tr) + "; fazlası için paket alın ya da seçimi daraltın."
                        : "; limiti " + y.Limit.ToString("N0", Tr) + "."),
                    toplam > y.Limit ? Kirmizi : Yesil);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception hata)
            {
                if (!IsDisposed) IslemYaz("Ürünler okunamadı: " + hata.Message, Kirmizi);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        /// <summary>
        /// Seçili XML'e girecek ürünleri sayar; limite sığıyorsa onay alıp
        /// XML'i yayınlar.
        /// </summary>
        private async Task YayinlaAsync()
        {
            // Same selection check as SayAsync, followed by the scan, the limit check,
            // confirmation, saving the settings and publishing, all within one running period so
            // the lists stay locked throughout.
            Yayin y = SeciliYayin;
            if (y == null) return;
            int id = y.Id;
            Ayar ayar = FormdanAyar(id);
            if (ayar.Tedarikciler.Count == 0 && eklenenSayisi == 0)
            {
                IslemYaz(SecimYokMetni, Kirmizi);
                return;
            }
            Calisiyor(true);
            IslemYaz("Ürünler okunuyor…", Color.DimGray);
            try
            {
                // The limit is read from the snapshot before the scan, and the same value is later
                // passed to publishing.
                int limit = y.Limit;
                TaramaSonucu tarama = await Task.Run(() => UrunleriTara(id, ayar, 0, true, iptal.Token, null));
                if (IsDisposed) return;
                int toplam = tarama.Toplam;
                // Stops with a message when the scan finds nothing or more than the limit; no
                // confirmation is asked in those cases.
                if (toplam == 0)
                {
                    IslemYaz("XML'e girecek ürün yok. Seçimleri kontrol edin.", Kirmizi);
                    return;
                }
                if (toplam > limit)
                {
                    IslemYaz("XML'e girecek " + toplam.ToString("N0", Tr) + " ürün var, bu XML'in limiti "
                        + limit.ToString("N0", Tr) + ". Bu XML'e paket alın ya da seçimi daraltın.", Kirmizi);
                    return;
                }
                if (MessageBox.Show(this, "«" + y.Ad + "» XML'inde " + toplam.ToString("N0", Tr)
                    + " ürün yayınlanacak" + KarMetni(ayar) + ".\n\n"
                    + "Yayınlanan ürünlerin ve bilgilerin kullanımından siz sorumlusunuz. Devam edilsin mi?",
                    "XML Yayını", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Ayarlar yayından önce kaydedilir.
                XmlYayinServisi.AyarYaz(id, ayar);
                var ilerlemesi = new Progress<string>(m =>
                {
                    if (!IsDisposed) IslemYaz(m, Color.DimGray);
                });
                // The returned Durum replaces the snapshot and the list is rebuilt keeping this
                // feed. y2.Kesilen reports products left out because of the limit.
                durum = await XmlYayinServisi.YayinlaAsync(id, ayar, limit, ilerlemesi, iptal.Token);
                if (IsDisposed) return;
                ListeyiDoldur(id);
                Yayin y2 = durum.Bul(id);
                IslemYaz("✓ " + ((y2 != null ? y2.UrunSayisi : 0)).ToString("N0", Tr) + " ürün yayında. "
                    + "Linki kopyalayıp entegrasyonunuza verebilirsiniz."
                    + (y2 != null && y2.Kesilen > 0
                        ? " (" + y2.Kesilen.ToString("N0", Tr) + " ürün limit nedeniyle dışarıda kaldı.)" : ""),
                    Yesil);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception hata)
            {
                if (!IsDisposed) IslemYaz("Yayınlanamadı: " + hata.Message, Kirmizi);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }

        // ===== YÖNETİCİ =====

        private async Task YoneticiKaydetAsync(int limit)
        {
            // A rough check: the address needs at least five characters and an @ sign. Anything
            // else is refused before the confirmation.
            string eposta = txtEposta.Text.Trim();
            if (eposta.Length < 5 || !eposta.Contains("@"))
            {
                IslemYaz("Geçerli bir üye e-postası yazın.", Kirmizi);
                return;
            }
            if (MessageBox.Show(this, eposta + " üyesinin toplam ücretsiz ürün hakkı "
                + (limit < 0 ? "varsayılana (5.000)" : limit.ToString("N0", Tr) + " ürüne") + " ayarlanacak. Devam edilsin mi?",
                "Ücretsiz Hak", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // No snapshot change follows; only the result text returned by YoneticiLimitAsync is
            // shown.
            Calisiyor(true);
            try
            {
                string sonuc = await YoneticiLimitAsync(eposta, limit, iptal.Token);
                if (IsDisposed) return;
                IslemYaz("✓ " + sonuc, Yesil);
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested) { }
            catch (Exception hata)
            {
                if (!IsDisposed) IslemYaz("Kaydedilemedi: " + hata.Message, Kirmizi);
            }
            finally { if (!IsDisposed) Calisiyor(false); }
        }
    }
}
