/*
 * Runs a WinForms window around a WebView2 browser in which the user opens a supplier site's
 * product pages and turns them into products. Every read calls the in-page `__pzb.cikar` through
 * `WebBotTarayici.CalistirAsync`, passing the saved selectors, and `WebBotMotoru.Cozumle` turns
 * the result into a `WebBotSayfaVerisi` that fills the right-hand rows. When a row is wrong the
 * user clicks the right spot in the page. The page posts back a selector that is stored in the
 * `WebBotAyar` and sent with every later read. Adding a product first saves the site settings
 * (responsibility box, currency confirmation, name check) and only then passes the page data to
 * `WebBotMotoru.UrunEkleAsync`. The browser is prepared only after `Shown`, and `_hazir` keeps the
 * handlers away from `CoreWebView2` until then.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Web sitesinden ürün alma ekranı: gömülü tarayıcıda sitede gezinirsiniz;
    // ürün sayfasındaki bilgiler otomatik çıkarılır, yetmezse tıklayıp öğretirsiniz.
    // Yanlış okunan alan "Değiştir" ile düzeltilir, program seçtiği elemanı o siteye
    // özel öğrenir ve sonraki sayfalarda da kullanır.
    internal class WebBot_kurulum : Form
    {
        /// <summary>
        /// `CoreWebView2` stays null until the control is initialised in `BaslatAsync`, so the back
        /// and forward buttons check it and the other handlers check `_hazir`.
        /// </summary>
        readonly WebView2 gorunum = new WebView2 { Dock = DockStyle.Fill };
        readonly TextBox txtAdres = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 3) };
        readonly Label lblIpucu = new Label();
        readonly Label lblTekUrun = new Label();

        /// <summary>
        /// Maps each field key such as "ad" to its row controls. It is filled by `AlanSatiriKur`
        /// and read by `AlanSatiriYaz`, `VeriyiGoster` and the required-field check in
        /// `AlanlariBulAsync`.
        /// </summary>
        readonly Dictionary<string, AlanSatiri> _satirlar = new Dictionary<string, AlanSatiri>();
        /// <summary>
        /// Each entry is {key, display name, required flag} with "1" meaning required. The order
        /// here is the row order in the panel, and only "ad" and "fiyat" are required.
        /// </summary>
        static readonly string[][] Alanlar = new[] {
            new[] { "ad", "Ad", "1" }, new[] { "fiyat", "Fiyat", "1" }, new[] { "resimler", "Resimler", "0" },
            new[] { "stok", "Stok", "0" }, new[] { "aciklama", "Açıklama", "0" },
            new[] { "kategori", "Kategori", "0" }, new[] { "marka", "Marka", "0" } };
        /// <summary>
        /// Holds the controls of one field row together with its key and required flag, so a row
        /// can be redrawn from its key alone.
        /// </summary>
        sealed class AlanSatiri
        {
            public string Anahtar; public bool Zorunlu;
            public TableLayoutPanel Panel; public Label Isaret, Deger; public Button Dugme;
        }
        /// <summary>
        /// Thumbnail strip for the current product, emptied and refilled by `ResimleriGoster` on
        /// every read.
        /// </summary>
        readonly FlowLayoutPanel pnlResimler = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Dock = DockStyle.Fill };
        readonly TextBox txtTedarikci = new TextBox { Dock = DockStyle.Fill };
        readonly ComboBox cmbPara = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        readonly ComboBox cmbKdv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        /// <summary>
        /// The stock count written when a page shows the item as in stock but gives no number, as
        /// `VeriyiGoster` tells the user.
        /// </summary>
        readonly NumericUpDown nudStok = new NumericUpDown { Minimum = 0, Maximum = 100000, Value = 1, Dock = DockStyle.Fill };
        /// <summary>
        /// The ranges of these boxes are also the limits that `AyarlariYukle` clamps stored values
        /// into.
        /// </summary>
        readonly NumericUpDown nudBekleme = new NumericUpDown { Minimum = 2, Maximum = 120, Value = 5, Dock = DockStyle.Fill };
        readonly NumericUpDown nudAralik = new NumericUpDown { Minimum = 1, Maximum = 168, Value = 6, Dock = DockStyle.Fill };
        /// <summary>
        /// Must be checked before any save; `AyarlariKaydetAsync` refuses with a message box while
        /// it is clear.
        /// </summary>
        readonly CheckBox chkSorumluluk = new CheckBox { Text = "Bu siteden ürün almaya yetkim var, sorumluluk bana aittir.", AutoSize = true, Dock = DockStyle.Fill };
        readonly Button btnEkle = new Button();

        /// <summary>
        /// Edited in place: selectors, the sample link and, after a successful check, the form
        /// values are written into it, and `AyarlariKaydetAsync` persists it.
        /// </summary>
        readonly WebBotAyar _ayar;
        /// <summary>
        /// True when the window was opened with null; the supplier name then stays editable until
        /// the first successful save.
        /// </summary>
        readonly bool _yeni;
        /// <summary>
        /// Created in `BaslatAsync` and disposed when the form closes.
        /// </summary>
        WebBotTarayici _t;
        string _sonVeriAdresi = "";
        /// <summary>
        /// Currency reported by the last page shown, compared with the selected currency when
        /// saving.
        /// </summary>
        string _sonSiteParaBirimi = "";
        /// <summary>
        /// Remembers an accepted "SITE&gt;SELECTED" pair, for example "USD&gt;TL", so the currency
        /// question is asked only once per pair.
        /// </summary>
        string _onayliPara = "";
        /// <summary>
        /// Last data shown; `ParaUyarisi` does nothing while it is null.
        /// </summary>
        WebBotSayfaVerisi _sonVeri;
        /// <summary>
        /// Products added in this window; while it is zero, `DurumlariYaz` and the save button may
        /// overwrite the status label.
        /// </summary>
        int _eklenen;
        /// <summary>
        /// `_hazir` turns true once the browser and its handlers are ready, and `_kapaniyor` is set
        /// in `FormClosing` so pending async work stops touching controls. `_kayitli` turns true
        /// after the first successful save, and `_ekleniyor` blocks a second add while one is
        /// running.
        /// </summary>
        bool _hazir, _kapaniyor, _kayitli, _ekleniyor;

        static readonly Color Yesil = Color.FromArgb(46, 125, 50), YesilZemin = Color.FromArgb(232, 245, 233);
        static readonly Color Sari = Color.FromArgb(230, 162, 0), SariZemin = Color.FromArgb(255, 248, 225);
        static readonly Color Mavi = Color.FromArgb(21, 101, 192);

        /// <summary>
        /// A null argument means a new site; otherwise the given settings are edited.
        /// </summary>
        internal WebBot_kurulum(WebBotAyar mevcut)
        {
            _yeni = mevcut == null;
            _ayar = mevcut ?? new WebBotAyar();
            Text = _yeni ? "Web'den Ürün Al — Yeni Site" : "Web'den Ürün Al — " + _ayar.KaynakAdi;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 860);
            MinimumSize = new Size(960, 600);
            WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI", 9.5f);

            // Toolbar row: back, forward, label, address box taking the remaining width, and Git.
            var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5, Padding = new Padding(6, 6, 6, 4) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var geri = KucukDugme("◀", (s, e) => { if (gorunum.CoreWebView2 != null && gorunum.CoreWebView2.CanGoBack) gorunum.CoreWebView2.GoBack(); });
            var ileri = KucukDugme("▶", (s, e) => { if (gorunum.CoreWebView2 != null && gorunum.CoreWebView2.CanGoForward) gorunum.CoreWebView2.GoForward(); });
            t.Controls.Add(geri, 0, 0); t.Controls.Add(ileri, 1, 0);
            t.Controls.Add(new Label { Text = "Adres:", AutoSize = true, Margin = new Padding(8, 10, 3, 3) }, 2, 0);
            t.Controls.Add(txtAdres, 3, 0);
            var git = new Button { Text = "Git", AutoSize = true, Margin = new Padding(3, 5, 3, 3) };
            git.Click += (s, e) => AdreseGit();
            t.Controls.Add(git, 4, 0);
            // Enter in the address box navigates, and `SuppressKeyPress` stops the key from
            // reaching the text box.
            txtAdres.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AdreseGit(); } };

            lblIpucu.Dock = DockStyle.Bottom; lblIpucu.AutoSize = false; lblIpucu.Height = 30;
            lblIpucu.Padding = new Padding(10, 6, 10, 4);
            lblIpucu.BackColor = Color.FromArgb(227, 242, 253); lblIpucu.ForeColor = Mavi;
            lblIpucu.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblIpucu.Text = "Tedarikçi sitesinin adresini yukarıya yazıp Git'e basın.";

            // The side panel scrolls when its content is taller than the window, and the splitter
            // lets the user change its width.
            var sag = new Panel { Dock = DockStyle.Right, Width = 430, AutoScroll = true, BackColor = Color.White, Padding = new Padding(0, 0, 4, 0) };
            var ayirici = new Splitter { Dock = DockStyle.Right, Width = 4, BackColor = Color.Gainsboro };
            var defter = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(10, 8, 10, 12) };
            defter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sag.Controls.Add(defter);

            defter.Controls.Add(Baslik("Ürün ekle"));
            defter.Controls.Add(Aciklama("Sitede gezinip eklemek istediğiniz ürünün sayfasını açın. Program her bilgiyi bulur, sayfada yeşil çerçeveyle gösterir ve aşağıda nereden aldığını yazar. Yanlış olan bilgide \"Değiştir\"e basıp sayfada doğru yere tıklayın; o site için hatırlanır."));
            // One row per `Alanlar` entry, with the third element turned into the required flag.
            foreach (var a in Alanlar) defter.Controls.Add(AlanSatiriKur(a[0], a[1], a[2] == "1"));
            defter.Controls.Add(pnlResimler);

            btnEkle.Text = "✚  Bu ürünü ekle";
            btnEkle.Dock = DockStyle.Fill;
            btnEkle.Height = 44;
            btnEkle.BackColor = Yesil;
            btnEkle.ForeColor = Color.White;
            btnEkle.FlatStyle = FlatStyle.Flat;
            btnEkle.FlatAppearance.BorderSize = 0;
            btnEkle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnEkle.Margin = new Padding(3, 8, 3, 3);
            btnEkle.Cursor = Cursors.Hand;
            // Wrapped in `Guvenli` so an exception in the async work ends up in the hint bar
            // instead of escaping an event handler.
            btnEkle.Click += Guvenli(BuUrunuEkleAsync);
            defter.Controls.Add(btnEkle);

            lblTekUrun.AutoSize = true;
            lblTekUrun.Dock = DockStyle.Fill;
            lblTekUrun.Padding = new Padding(6, 4, 6, 4);
            defter.Controls.Add(lblTekUrun);
            defter.Controls.Add(KucukDugme("Bilgileri yeniden oku", Guvenli(() => AlanlariBulAsync(true))));

            defter.Controls.Add(Baslik("Site ayarları"));
            var ayarlar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
            ayarlar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ayarlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AyarSatiri(ayarlar, "Tedarikçi adı:", txtTedarikci);
            AyarSatiri(ayarlar, "Sitedeki fiyatın para birimi:", cmbPara);
            AyarSatiri(ayarlar, "KDV oranı (%):", cmbKdv);
            AyarSatiri(ayarlar, "Stok sayısı hiç bulunamazsa:", nudStok);
            AyarSatiri(ayarlar, "Fiyat/stok güncelleme sıklığı (saat):", nudAralik);
            AyarSatiri(ayarlar, "Sayfalar arası bekleme (sn):", nudBekleme);
            defter.Controls.Add(ayarlar);
            defter.Controls.Add(Aciklama("Eklenen ürünlerin fiyat ve stoğu bu sıklıkla otomatik yeniden okunur (PazarApi açıkken). Sayfa açılamazsa stok ve fiyat değiştirilmez; stok yalnız sayfada açıkça \"tükendi\" görülürse 0 yapılır."));

            chkSorumluluk.Margin = new Padding(3, 10, 3, 6);
            chkSorumluluk.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            defter.Controls.Add(chkSorumluluk);
            defter.Controls.Add(KucukDugme("Ayarları kaydet", Guvenli(AyarlariKaydetDugmesiAsync)));

            // Items are added in the same order as `BilinenDovizler`, so `SelectedIndex` indexes
            // straight back into that list, where element 0 is the currency code.
            foreach (var d in DovizKuruServisi.BilinenDovizler) cmbPara.Items.Add(d[0] + " — " + d[1]);
            // KDV choices; `AyarlariYukle` falls back to "20" when the stored rate is not one of
            // these.
            foreach (var o in new[] { "0", "1", "10", "20" }) cmbKdv.Items.Add(o);
            cmbPara.SelectedIndexChanged += (s, e) => ParaUyarisi();

            // Docking runs from the last-added control, so the hint bar and toolbar span the full
            // width, then the side panel and splitter take the right edge, and the browser fills
            // what is left.
            Controls.Add(gorunum);
            Controls.Add(ayirici);
            Controls.Add(sag);
            Controls.Add(t);
            Controls.Add(lblIpucu);

            // The controls are filled from the settings before the status text is written.
            AyarlariYukle();
            DurumlariYaz();

            // Browser start is deferred to `Shown` so the window exists before WebView2 is
            // prepared or installed.
            Shown += Guvenli(BaslatAsync);
            FormClosing += (s, e) => _kapaniyor = true;
            // Errors from disposing the browser helper are swallowed so closing cannot fail.
            FormClosed += (s, e) => { try { _t?.Dispose(); } catch { } };
        }

        /// <summary>
        /// Turns an async operation into an `EventHandler`. The async lambda awaits the task and
        /// shows any exception's message in the hint bar unless the form is already being disposed.
        /// </summary>
        EventHandler Guvenli(Func<Task> islem)
        {
            return async (s, e) =>
            {
                try { await islem(); }
                catch (Exception ex) { if (!IsDisposed && !Disposing) Ipucu("İşlem tamamlanamadı: " + ex.Message); }
            };
        }

        static Label Baslik(string metin)
        {
            return new Label { Text = metin, AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Mavi, Margin = new Padding(3, 12, 3, 2) };
        }
        static Label Aciklama(string metin)
        {
            return new Label { Text = metin, AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.DimGray, Margin = new Padding(3, 2, 3, 4) };
        }
        /// <summary>
        /// Builds a full-width, flat blue button with a bold white caption and attaches the click
        /// handler.
        /// </summary>
        static Button AnaDugme(string metin, EventHandler tik)
        {
            var d = new Button { Text = metin, Dock = DockStyle.Fill, Height = 32, BackColor = Mavi, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(3, 4, 3, 2), FlatAppearance = { BorderSize = 0 } };
            d.Click += tik; return d;
        }
        /// <summary>
        /// Builds an auto-sized plain button and attaches the click handler.
        /// </summary>
        static Button KucukDugme(string metin, EventHandler tik)
        {
            var d = new Button { Text = metin, AutoSize = true, Margin = new Padding(3, 5, 3, 3) };
            d.Click += tik; return d;
        }
        /// <summary>
        /// `RowCount++` yields the old count, so each call puts its label in column 0 and its
        /// control in column 1 of a fresh row, starting at row 0.
        /// </summary>
        static void AyarSatiri(TableLayoutPanel t, string etiket, Control kontrol)
        {
            int r = t.RowCount++;
            t.Controls.Add(new Label { Text = etiket, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 6, 3) }, 0, r);
            kontrol.Margin = new Padding(3, 3, 3, 3);
            t.Controls.Add(kontrol, 1, r);
        }

        /// <summary>
        /// Builds a three-column row (mark, text, button) whose button starts element selection for
        /// this field. The row is registered in `_satirlar` before `AlanSatiriYaz` draws its empty
        /// state, because that method looks the row up by key.
        /// </summary>
        Control AlanSatiriKur(string anahtar, string ad, bool zorunlu)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(3, 2, 3, 2), Padding = new Padding(4, 3, 4, 3) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var isaret = new Label { AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 4, 0) };
            var deger = new Label { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 4, 0), UseMnemonic = false };
            var dugme = new Button { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            dugme.Click += Guvenli(() => SecimBaslatAsync(anahtar, "eleman", null));
            panel.Controls.Add(isaret, 0, 0);
            panel.Controls.Add(deger, 1, 0);
            panel.Controls.Add(dugme, 2, 0);
            _satirlar[anahtar] = new AlanSatiri { Anahtar = anahtar, Zorunlu = zorunlu, Panel = panel, Isaret = isaret, Deger = deger, Dugme = dugme };
            AlanSatiriYaz(anahtar, ad, null, null);
            return panel;
        }

        /// <summary>
        /// Looks up the display name of a key, returning the key itself when it is not in
        /// `Alanlar`.
        /// </summary>
        static string AlanAdi(string anahtar)
        {
            foreach (var a in Alanlar) if (a[0] == anahtar) return a[1];
            return anahtar;
        }

        /// <summary>
        /// Redraws a row: a non-blank value gives green with ✓ and "Değiştir", a blank one yellow
        /// with ! and "Tıklayın". `kaynak` picks the origin text: "secici" is the user's own
        /// selection; "jsonld", "mikroveri" and "og" are the site's product data; any other
        /// non-null value means found on the page; null adds nothing.
        /// </summary>
        void AlanSatiriYaz(string anahtar, string ad, string deger, string kaynak)
        {
            var s = _satirlar[anahtar];
            bool var = !string.IsNullOrWhiteSpace(deger);
            string secici;
            // Counts the "||"-separated alternatives of a saved selector. For example "h1.a||.b"
            // gives 2 and the text "(2 seçenek)", while a single selector shows no count.
            int eskiSayisi = _ayar != null && _ayar.AlanSecicileri.TryGetValue(anahtar, out secici) && !string.IsNullOrEmpty(secici)
                ? secici.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Length : 0;
            string neresi = kaynak == "secici" ? "  — sizin seçtiğiniz yerden" + (eskiSayisi > 1 ? " (" + eskiSayisi + " seçenek)" : "") : kaynak == "jsonld" || kaynak == "mikroveri" || kaynak == "og" ? "  — sitenin ürün verisinden" : kaynak != null ? "  — sayfadan bulundu" : "";
            s.Panel.BackColor = var ? YesilZemin : SariZemin;
            s.Isaret.Text = var ? "✓" : "!";
            s.Isaret.ForeColor = var ? Yesil : Sari;
            // First line: name, an asterisk when required, and the origin. Second line: the value
            // cut to 140 characters, or the not-found text.
            s.Deger.Text = ad + (s.Zorunlu ? " *" : "") + neresi + Environment.NewLine + (var ? Kisalt(deger, 140) : s.Zorunlu ? "Bulunamadı — gerekli" : "Bulunamadı");
            s.Deger.ForeColor = var ? Color.Black : Color.FromArgb(120, 90, 0);
            s.Dugme.Text = var ? "Değiştir" : "Tıklayın";
            s.Dugme.BackColor = var ? Color.White : Sari;
            s.Dugme.ForeColor = var ? Color.Black : Color.White;
            s.Dugme.FlatAppearance.BorderColor = var ? Color.Silver : Sari;
        }

        /// <summary>
        /// Replaces tags with spaces, collapses whitespace, decodes HTML entities and trims; null
        /// becomes empty. For example "&lt;p&gt;Mavi  tişört&lt;/p&gt;" becomes "Mavi tişört", and
        /// anything longer than n is cut to n characters plus "…".
        /// </summary>
        static string Kisalt(string s, int n)
        {
            s = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(s ?? "", "<[^>]+>", " "), "\\s+", " ")).Trim();
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        /// <summary>
        /// Copies the settings into the controls. The supplier name is read-only for an existing
        /// site, and the currency is matched by code ignoring case, falling back to the first
        /// entry. Numbers are clamped into each box's range, so a stored wait of 0 shows as 2 and
        /// 500 as 120.
        /// </summary>
        void AyarlariYukle()
        {
            txtTedarikci.Text = _ayar.KaynakAdi;
            txtTedarikci.ReadOnly = !_yeni;
            int sira = DovizKuruServisi.BilinenDovizler.ToList().FindIndex(d => string.Equals(d[0], _ayar.ParaBirimi, StringComparison.OrdinalIgnoreCase));
            cmbPara.SelectedIndex = sira < 0 ? 0 : sira;
            cmbKdv.SelectedItem = cmbKdv.Items.Contains(_ayar.KdvOrani) ? _ayar.KdvOrani : "20";
            nudStok.Value = Math.Min(nudStok.Maximum, Math.Max(nudStok.Minimum, _ayar.VarsayilanStok));
            nudBekleme.Value = Math.Min(nudBekleme.Maximum, Math.Max(nudBekleme.Minimum, _ayar.BeklemeSaniye));
            nudAralik.Value = Math.Min(nudAralik.Maximum, Math.Max(nudAralik.Minimum, _ayar.TaramaAraligiSaat));
        }

        /// <summary>
        /// Only writes the neutral text while nothing has been added, so a success or failure
        /// message is not replaced.
        /// </summary>
        void DurumlariYaz()
        {
            if (_eklenen == 0) Notr(lblTekUrun, _yeni ? "Henüz ürün eklenmedi." : "Bu site için yeni ürün ekleyebilir ya da ayarları değiştirebilirsiniz.");
        }

        static void Notr(Label l, string metin) { l.Text = metin; l.ForeColor = Color.DimGray; l.BackColor = Color.FromArgb(245, 245, 245); }

        // --- Ürün ekleme ---
        async Task BuUrunuEkleAsync()
        {
            // Ignores the click until the browser is ready and while an earlier add is still
            // running.
            if (!_hazir || _ekleniyor) return;
            string adres = gorunum.CoreWebView2.Source ?? "";
            // The welcome page loaded with `NavigateToString` has no http source, so it is
            // rejected here.
            if (!adres.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { Ipucu("Önce sitede bir ürün sayfası açın."); return; }
            var v = await CikarAsync();
            if (v == null) { Ipucu("Sayfa okunamadı; sayfa tam yüklenince yeniden deneyin."); return; }
            // A page flagged as a list is still treated as a product when a name was found and the
            // price came from something other than "sayfa", such as the site's structured product
            // data.
            string fiyatKay; if (v.Liste && v.Kaynak.TryGetValue("fiyat", out fiyatKay) && fiyatKay != "sayfa" && v.Ad.Length > 0) v.Liste = false;
            if (v.Liste) { Ipucu(ListeUyarisi(v)); return; }
            VeriyiGoster(v, adres);
            // Refreshes the in-page markings after the panel has been updated.
            await _t.CalistirAsync("__pzb.isaretle()");
            // Both required fields must be present before anything is saved.
            if (v.Ad.Length == 0 || !v.Fiyat.HasValue) { Ipucu("Ad ve Fiyat bulunamadı; sarı alanlar için \"Tıklayın\"a basıp sayfada seçin."); return; }
            // The flag and the disabled button are reset in `finally`, which also runs on the
            // early return when saving is refused.
            _ekleniyor = true; btnEkle.Enabled = false; Ipucu("Ürün ekleniyor...");
            try
            {
                // Settings are saved first; if the responsibility box, the currency question or
                // the name check fails, the product is not added.
                if (!await AyarlariKaydetAsync()) return;
                var sonuc = await WebBotMotoru.UrunEkleAsync(_ayar, adres, v);
                // The window may have closed during the await, so no control is touched then.
                if (_kapaniyor || IsDisposed) return;
                // `sonuc.Durum` picks the outcome: "Eklendi" counts a new product, "Güncel" means
                // it already existed and was updated, and anything else is shown as a failure with
                // its message.
                if (sonuc.Durum == "Eklendi") { _eklenen++; Durum(lblTekUrun, true, "Eklendi: " + Kisalt(v.Ad, 70) + Environment.NewLine + sonuc.Mesaj + Environment.NewLine + "Bu pencerede eklenen: " + _eklenen + " ürün"); Ipucu("Ürün eklendi. Sitede başka bir ürün açıp yine \"Bu ürünü ekle\"ye basabilirsiniz."); }
                else if (sonuc.Durum == "Güncel") { Durum(lblTekUrun, true, "Bu ürün zaten ekliydi; fiyat ve stok güncellendi (" + sonuc.Mesaj + ")."); Ipucu("Bu ürün zaten ekliydi."); }
                else { Durum(lblTekUrun, false, "Eklenmedi: " + sonuc.Mesaj); Ipucu("Ürün eklenmedi: " + sonuc.Mesaj); }
            }
            finally { _ekleniyor = false; if (!IsDisposed) btnEkle.Enabled = true; }
        }

        /// <summary>
        /// Writes a ✓ message in green or a ! message in yellow into the given label.
        /// </summary>
        static void Durum(Label l, bool iyi, string metin)
        {
            l.Text = (iyi ? "✓ " : "! ") + metin;
            l.ForeColor = iyi ? Yesil : Color.FromArgb(150, 100, 0);
            l.BackColor = iyi ? YesilZemin : SariZemin;
        }
        void Ipucu(string metin) { lblIpucu.Text = metin; }

        // --- Tarayıcı ---
        async Task BaslatAsync()
        {
            // When WebView2 is missing and cannot be installed, the user is told and the window
            // closes.
            if (!await WebView2Kurulum.GerekirseKurAsync(this, null))
            {
                if (_kapaniyor || IsDisposed) return;
                MessageBox.Show(this, "Bu ekran için Microsoft Edge WebView2 bileşeni gerekiyor ve kurulamadı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            try
            {
                _t = new WebBotTarayici(gorunum);
                await _t.HazirlaAsync(false);
            }
            catch (Exception ex)
            {
                // A failure during closing is ignored instead of being shown.
                if (_kapaniyor || IsDisposed || Disposing) return;
                MessageBox.Show(this, "Tarayıcı başlatılamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            if (_kapaniyor || IsDisposed) return;  // başlatma sürerken ekran kapandıysa
            // Messages from the page script are queued onto the UI thread with `BeginInvoke`.
            // Exceptions are caught inside because the async lambda would otherwise let them
            // escape unobserved.
            _t.MesajGeldi += m =>
            {
                if (_kapaniyor || IsDisposed) return;
                BeginInvoke(new Action(async () =>
                {
                    try { await MesajAsync(m); }
                    catch (Exception ex) { if (!_kapaniyor && !IsDisposed) Ipucu("İşlem tamamlanamadı: " + ex.Message); }
                }));
            };
            // Keeps the address box in step with the page unless the user is typing in it.
            gorunum.CoreWebView2.SourceChanged += (s, e) =>
            {
                try { if (!_kapaniyor && !txtAdres.Focused) txtAdres.Text = gorunum.CoreWebView2.Source; } catch { }
            };
            // After each navigation it waits 1200 ms so the page can settle, then reads it. Any
            // exception is swallowed, which covers a navigation finishing while the window closes.
            gorunum.CoreWebView2.NavigationCompleted += async (s, e) =>
            {
                try
                {
                    if (!txtAdres.Focused) txtAdres.Text = gorunum.CoreWebView2.Source;
                    await Task.Delay(1200);
                    if (!_kapaniyor && !IsDisposed) await SayfaYuklendiAsync();
                }
                catch { }
            };
            // `_hazir` is set only after the handlers are attached. The start page is the last
            // product link shown, else the first list page, else the built-in welcome HTML.
            _hazir = true;
            string baslangic = !string.IsNullOrWhiteSpace(_ayar.OrnekUrunLinki) ? _ayar.OrnekUrunLinki
                : _ayar.ListeSayfalari.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(baslangic))
            {
                txtAdres.Text = baslangic;
                AdreseGit();
            }
            else
            {
                gorunum.CoreWebView2.NavigateToString(KarsilamaSayfasi());
                txtAdres.Focus();
            }
        }

        /// <summary>
        /// Returns the static welcome page shown in the browser when the site has no start link.
        /// </summary>
        static string KarsilamaSayfasi()
        {
            return "<html><head><meta charset='utf-8'><style>body{font-family:Segoe UI,Arial;background:#f5f7fb;color:#263238;margin:0;display:flex;align-items:center;justify-content:center;height:100vh}.k{background:#fff;border-radius:12px;box-shadow:0 2px 12px rgba(0,0,0,.12);padding:28px 36px;max-width:620px}h2{color:#1565c0;margin-top:0}li{margin:10px 0;font-size:15px}b{color:#1565c0}</style></head><body><div class='k'><h2>Web sitesinden ürün alma</h2><ol><li>Yukarıdaki <b>Adres</b> kutusuna sitenin adresini yazıp <b>Git</b>'e basın.</li><li>Sitede gezinip eklemek istediğiniz <b>ürünün sayfasını</b> açın.</li><li>Sağda her bilginin ne olduğu ve nereden alındığı yazar; sayfada da yeşil çerçeveyle gösterilir. Yanlış olanda <b>Değiştir</b>'e basıp sayfada doğru yere tıklayın.</li><li>İlk üründe sağ alttaki <b>sorumluluk kutusunu</b> işaretleyin, sonra <b>Bu ürünü ekle</b>'ye basın. Her ürün için aynısını yapın.</li></ol><p style='color:#607d8b'>Eklenen ürünlerin fiyat ve stoğu, PazarApi açıkken düzenli olarak otomatik yeniden okunur.</p><p style='color:#607d8b'>Site giriş istiyorsa bu pencerede kendi hesabınızla giriş yapabilirsiniz; bot aynı oturumu kullanır.</p></div></body></html>";
        }

        void AdreseGit()
        {
            if (!_hazir) return;
            string adres = (txtAdres.Text ?? "").Trim();
            if (adres.Length == 0) return;
            if (!adres.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) adres = "https://" + adres;
            try { gorunum.CoreWebView2.Navigate(adres); } catch (Exception ex) { Ipucu("Adres açılamadı: " + ex.Message); }
        }

        /// <summary>
        /// Runs after every navigation and sorts the page into product, product list, robot check
        /// or other, writing a matching hint.
        /// </summary>
        async Task SayfaYuklendiAsync()
        {
            if (!_hazir) return;
            string adres = gorunum.CoreWebView2.Source ?? "";
            if (!adres.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            var v = await CikarAsync();
            if (v == null) return;
            // Ürün sayfası: en az bir alan bulundu (fiyat, veri yapısı veya özel seçici).
            bool urun = !v.Liste && (v.Fiyat != null || v.Kaynak.ContainsKey("fiyat") || ((v.Kaynak.TryGetValue("ad", out var kAd) && kAd != "sayfa" && kAd != "og"
                || (_ayar.AlanSecicileri.Count > 0 && v.Ad.Length > 0 && (v.Kaynak.ContainsKey("resimler") || v.Kaynak.ContainsKey("aciklama"))))));
            if (urun)
            {
                VeriyiGoster(v, adres);
                await _t.CalistirAsync("__pzb.isaretle()");
                // A currency warning set by `VeriyiGoster` through `ParaUyarisi` starts with
                // "Dikkat" and is not overwritten.
                if (!lblIpucu.Text.StartsWith("Dikkat")) Ipucu("Ürün sayfası okundu. Bilgiler doğruysa \"Bu ürünü ekle\"ye basın; yanlışsa \"Değiştir\" ile düzeltin.");
            }
            else if (v.Liste) Ipucu(ListeUyarisi(v));
            else if (v.Engel) Ipucu("Site bir robot kontrolü gösteriyor. Bu pencerede kendiniz geçebilirsiniz; bot böyle sayfaları atlar.");
            else Ipucu("Eklemek istediğiniz ürünün sayfasını açın. Ürün sayfasındaysanız \"Bilgileri yeniden oku\"ya basın.");
        }

        /// <summary>
        /// Sends the saved selectors as quoted JSON to `__pzb.cikar`, guarding against a page where
        /// `__pzb` is absent. Any exception yields null, which callers treat as an unreadable page.
        /// </summary>
        async Task<WebBotSayfaVerisi> CikarAsync()
        {
            try { return WebBotMotoru.Cozumle(await _t.CalistirAsync("window.__pzb ? __pzb.cikar(" + WebBotTarayici.Js(_ayar.SeciciJson()) + ") : null")); }
            catch { return null; }
        }

        /// <summary>
        /// Stores the data as the last shown and sets the sample link to this address, so the next
        /// opening of the window starts here; then fills every row.
        /// </summary>
        void VeriyiGoster(WebBotSayfaVerisi v, string adres)
        {
            _sonVeri = v; _sonVeriAdresi = adres; _sonSiteParaBirimi = v.SiteParaBirimi ?? "";
            _ayar.OrnekUrunLinki = adres;
            string kaynak;
            AlanSatiriYaz("ad", "Ad", v.Ad, v.Kaynak.TryGetValue("ad", out kaynak) ? kaynak : null);
            // The price is formatted with two decimals in the current culture, followed by the
            // site's currency when one was reported.
            AlanSatiriYaz("fiyat", "Fiyat", v.Fiyat.HasValue ? v.Fiyat.Value.ToString("N2") + (v.SiteParaBirimi.Length > 0 ? " " + v.SiteParaBirimi : "") : null, v.Kaynak.TryGetValue("fiyat", out kaynak) ? kaynak : null);
            AlanSatiriYaz("resimler", "Resimler", v.Resimler.Count > 0 ? v.Resimler.Count + " resim" : null, v.Kaynak.TryGetValue("resimler", out kaynak) ? kaynak : null);
            // The stock text is the description from the user's selector when stock came from one,
            // otherwise the automatically found text.
            string stokTxt = v.Kaynak.TryGetValue("stok", out kaynak) && kaynak == "secici" ? v.StokAciklama : v.StokOtoMetni;
            // `StoktaVar` is a nullable bool, and only an explicit false gives "Tükendi → 0".
            // Otherwise a count is shown when known, or "in stock" with the default count when
            // `StoktaVar` is true or stock text exists. With `StoktaVar` null, no count and empty
            // text, the result is null (not found).
            string stok = !v.StoktaVar.Equals(false) ? (v.StokSayi != null ? v.StokSayi + " adet" : v.StoktaVar == true || stokTxt.Length > 0 ? ("Stokta var, sayı bulunamadı → " + (int)nudStok.Value + " yazılacak") : null) : "Tükendi → 0";
            if (stok != null && v.StokKaynagi.Length > 0) stok += " (" + v.StokKaynagi + ")";
            if (stok != null && stokTxt.Length > 0) stok += " — \"" + Kisalt(stokTxt, 40) + "\"";
            // The origin falls back to "sayfa" when an automatic stock selector or a quantity
            // limit was found.
            string stokKay = v.Kaynak.TryGetValue("stok", out kaynak) ? kaynak : (v.StokOtoSecici.Length > 0 || v.AdetSiniri > 0 ? "sayfa" : null);
            AlanSatiriYaz("stok", "Stok", stok, stokKay);
            // Runs after the normal redraw, which colours any non-empty stock green, to turn
            // in-stock without a count back to yellow.
            if (stok != null && v.StokSayi == null && !v.StoktaVar.Equals(false))
            {
                // Stokta var ama sayı yok: eksik olarak işaretle.
                _satirlar["stok"].Panel.BackColor = SariZemin;
                _satirlar["stok"].Isaret.Text = "!";
                _satirlar["stok"].Isaret.ForeColor = Sari;
            }
            // Replaces the generic not-found text with one that says which default is used.
            if (stok == null)
                _satirlar["stok"].Deger.Text = "Stok" + Environment.NewLine + "Bulunamadı — sayfada stok yazan yere tıklayın; yoksa " + (int)nudStok.Value + " yazılır, \"tükendi\" görülürse 0";
            AlanSatiriYaz("aciklama", "Açıklama", v.Aciklama, v.Kaynak.TryGetValue("aciklama", out kaynak) ? kaynak : null);
            AlanSatiriYaz("kategori", "Kategori", v.Kategori, v.Kaynak.TryGetValue("kategori", out kaynak) ? kaynak : null);
            AlanSatiriYaz("marka", "Marka", v.Marka, v.Kaynak.TryGetValue("marka", out kaynak) ? kaynak : null);
            ResimleriGoster(v.Resimler);
            if (_yeni && string.IsNullOrWhiteSpace(txtTedarikci.Text))
                try { txtTedarikci.Text = new Uri(adres).Host.Replace("www.", ""); } catch { }
            ParaUyarisi();
        }

        /// <summary>
        /// Normalises "TRY" to "TL" before comparing with the selected code. A mismatch sets the
        /// "Dikkat" hint, and a match clears the hint only when it was that warning.
        /// </summary>
        void ParaUyarisi()
        {
            if (_sonVeri == null) return;
            string secili = DovizKuruServisi.BilinenDovizler[Math.Max(0, cmbPara.SelectedIndex)][0];
            string siteli = (_sonVeri.SiteParaBirimi ?? "").Trim().ToUpperInvariant();
            if (siteli == "TRY") siteli = "TL";
            if (siteli.Length > 0 && siteli != secili)
                Ipucu("Dikkat: site fiyatı " + siteli + " olarak bildiriyor, sağda " + secili + " seçili. Doğruysa para birimini değiştirin.");
            else if (lblIpucu.Text.StartsWith("Dikkat")) Ipucu("");
        }

        /// <summary>
        /// Old thumbnails are disposed before the strip is cleared. At most 10 new ones are added,
        /// each loaded asynchronously, and load errors are ignored.
        /// </summary>
        void ResimleriGoster(List<string> resimler)
        {
            foreach (var eski in pnlResimler.Controls.Cast<Control>().ToList()) eski.Dispose();
            pnlResimler.Controls.Clear();
            foreach (var r in resimler.Take(10))
            {
                var pb = new PictureBox { Width = 64, Height = 64, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3) };
                pnlResimler.Controls.Add(pb);
                try { pb.LoadAsync(r); } catch { }
            }
        }

        // --- Öğreterek seçim ---
        async Task SecimBaslatAsync(string alan, string tur, string mevcut)
        {
            // `tur` is "eleman" for a field, "link" for a product link or "sonraki" for the
            // next-page button, and it picks the hint text below.
            if (!_hazir) return;
            if (!(gorunum.CoreWebView2.Source ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase)) { Ipucu("Önce yukarıdan sitenin adresini açın."); return; }
            // Field selection is refused on a list page, because a selector learnt there would not
            // match product pages.
            if (tur == "eleman") { var liste = await CikarAsync(); if (liste != null && liste.Liste) { Ipucu("Alanları bir ürün sayfasında seçin; bu sayfa bir ürün listesi. Listeden bir ürünü açın."); return; } }
            // Clears the current markings, then starts selection mode in the page with the field,
            // kind and current value as quoted JS strings.
            await _t.CalistirAsync("__pzb.temizle(); __pzb.secimBaslat(" + WebBotTarayici.Js(alan) + "," + WebBotTarayici.Js(tur) + "," + WebBotTarayici.Js(mevcut) + ")");
            // Focuses the browser so the Esc key reaches the page script.
            gorunum.Focus();
            Ipucu(tur == "link" ? "Listedeki bir ürünün adına ya da resmine tıklayın. (Esc: vazgeç)"
                : tur == "sonraki" ? "Sayfanın altındaki \"Sonraki sayfa\" düğmesine (›, », 2...) tıklayın. (Esc: vazgeç)"
                : AlanAdi(alan) + " için sayfada ilgili yere tıklayın. (Esc: vazgeç)");
        }

        /// <summary>
        /// Handles JSON messages from the page: "vazgecildi" cancels, "uyari" shows the text, and
        /// "secildi" stores a selector. Malformed JSON and other kinds are ignored.
        /// </summary>
        async Task MesajAsync(string m)
        {
            JObject o; try { o = JObject.Parse(m); } catch { return; }
            string tur = (string)o["tur"];
            if (tur == "vazgecildi") { Ipucu("Seçim iptal edildi."); return; }
            if (tur == "uyari") { Ipucu((string)o["metin"]); return; }
            if (tur != "secildi") return;
            string alan = (string)o["alan"], secimTuru = (string)o["secimTuru"], secici = (string)o["secici"] ?? "";
            string adres = gorunum.CoreWebView2.Source ?? "";
            if (string.IsNullOrWhiteSpace(secici)) return;
            string eski;
            bool ekSecenek = false;
            // When the field already has a selector, the page is read again to see whether the
            // saved selector found nothing here (`SecicideYok`).
            if (_ayar.AlanSecicileri.TryGetValue(alan, out eski) && !string.IsNullOrWhiteSpace(eski))
            {
                var ak = await CikarAsync();
                ekSecenek = ak != null && ak.SecicideYok.Contains(alan);
            }
            // In that case the new selector is appended as a fallback without duplicates, for
            // example "h1.a" plus ".b" becomes "h1.a||.b"; otherwise it replaces the old one.
            if (ekSecenek) { var parc = eski.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList(); if (!parc.Contains(secici)) parc.Add(secici); _ayar.AlanSecicileri[alan] = string.Join("||", parc); }
            else _ayar.AlanSecicileri[alan] = secici;
            // Records the field as chosen by hand, at most once.
            if (!_ayar.ElleSecilenler.Contains(alan)) _ayar.ElleSecilenler.Add(alan);
            // Reads the page again with the new selector so the panel shows what it now finds.
            var v = await CikarAsync();
            if (v != null) { VeriyiGoster(v, adres); await _t.CalistirAsync("__pzb.isaretle()"); }
            Ipucu(ekSecenek ? AlanAdi(alan) + " için ek seçenek kaydedildi. Bot önce eskisini, bulamazsa bunu dener." : AlanAdi(alan) + " kaydedildi. Bot diğer ürün sayfalarında da aynı yeri okuyacak.");
        }

        /// <summary>
        /// Reads the current page on demand and names the required fields still missing.
        /// </summary>
        async Task AlanlariBulAsync(bool zorla)
        {
            if (!_hazir) return;
            string adres = gorunum.CoreWebView2.Source ?? "";
            if (!adres.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { Ipucu("Önce bir ürün sayfası açın."); return; }
            var v = await CikarAsync();
            if (v == null) return;
            if (v.Liste) { Ipucu(ListeUyarisi(v)); return; }
            VeriyiGoster(v, adres);
            await _t.CalistirAsync("__pzb.isaretle()");
            // Relies on `AlanSatiriYaz` and the stock override setting the mark to "✓" only when a
            // value was found.
            var eksik = _satirlar.Values.Where(s => s.Zorunlu && s.Isaret.Text != "✓").Select(s => AlanAdi(s.Anahtar)).ToList();
            Ipucu(eksik.Count == 0 ? "Gerekli alanlar bulundu. Diğerlerini isterseniz \"Tıklayın\" ile seçebilirsiniz."
                : "Bulunamayan gerekli alan: " + string.Join(", ", eksik) + " — sağda \"Tıklayın\"a basıp sayfada seçin.");
        }

        /// <summary>
        /// Builds the list-page hint with the number of product cards found.
        /// </summary>
        static string ListeUyarisi(WebBotSayfaVerisi v)
        {
            return "Bu sayfa bir ürün listesi (" + v.KartSayisi + " ürün). Eklemek istediğiniz ürüne tıklayıp ürün sayfasını açın.";
        }

        /// <summary>
        /// Takes the member name from the text box of an open `Uye_giris` form, else from the
        /// stored credentials. It then appends the Windows user and machine as "uye |
        /// user@machine", and errors while reading the form are ignored.
        /// </summary>
        static string UyeBilgisi()
        {
            string uye = null;
            try
            {
                var giris = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "Uye_giris");
                if (giris != null && giris.Controls.Find("textBox1", true).FirstOrDefault() is TextBox t) uye = t.Text.Trim();
            }
            catch { }
            if (string.IsNullOrWhiteSpace(uye)) { var k = OturumServisi.SakliKimlikleriOku(); if (k != null) uye = k.Item1; }
            return uye + " | " + Environment.UserName + "@" + Environment.MachineName;
        }

        /// <summary>
        /// Save button: on success shows a hint, and writes the status label only while no product
        /// has been added.
        /// </summary>
        async Task AyarlariKaydetDugmesiAsync()
        { if (await AyarlariKaydetAsync()) { Ipucu("Site ayarları kaydedildi."); if (_eklenen == 0) Durum(lblTekUrun, true, "Ayarlar kaydedildi."); } }

        /// <summary>
        /// Checks run in order: responsibility box, currency mismatch (asked once per pair), then
        /// the supplier-name check on a worker thread. Form values are copied into `_ayar` only
        /// after all checks pass, then saved on a worker thread. Any refusal returns false.
        /// </summary>
        async Task<bool> AyarlariKaydetAsync()
        {
            string ad = (txtTedarikci.Text ?? "").Trim();
            if (!chkSorumluluk.Checked)
            {
                Ipucu("Önce \"Site ayarları\"ndaki sorumluluk kutusunu işaretleyin.");
                MessageBox.Show(this, "Ürün eklemeden önce \"Site ayarları\" bölümündeki sorumluluk kutusunu işaretleyin:" + Environment.NewLine + Environment.NewLine + "\"Bu siteden ürün almaya yetkim var, sorumluluk bana aittir.\"", "Sorumluluk onayı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            string secili = DovizKuruServisi.BilinenDovizler[Math.Max(0, cmbPara.SelectedIndex)][0];
            string siteli = (_sonSiteParaBirimi ?? "").Trim().ToUpperInvariant();
            if (siteli == "TRY") siteli = "TL";
            // For example, with site USD and TL selected, the first save asks; answering Yes
            // stores "USD>TL" so later saves skip the question.
            if (siteli.Length > 0 && siteli != secili && _onayliPara != siteli + ">" + secili
                && MessageBox.Show(this, "Site fiyatlarını " + siteli + " olarak bildiriyor, siz " + secili + " seçtiniz." + Environment.NewLine + "Fiyatlar " + secili + " kabul edilerek kaydedilecek. Devam edilsin mi?", "Para birimi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            if (siteli.Length > 0 && siteli != secili) _onayliPara = siteli + ">" + secili;
            // The second argument is true only for a new site that has not been saved yet.
            string hata = await Task.Run(() => WebBotVeri.KaynakAdiHatasi(ad, _yeni && !_kayitli));
            if (hata != null) { MessageBox.Show(this, hata, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            _ayar.KaynakAdi = ad;
            _ayar.ParaBirimi = secili;
            // Falls back to "20" when no KDV item is selected.
            _ayar.KdvOrani = cmbKdv.SelectedItem as string ?? "20";
            _ayar.VarsayilanStok = (int)nudStok.Value;
            _ayar.BeklemeSaniye = (int)nudBekleme.Value;
            _ayar.TaramaAraligiSaat = (int)nudAralik.Value;
            // The member info and settings are captured in locals before the worker thread runs
            // the save.
            string uye = UyeBilgisi();
            var kayit = _ayar;
            await Task.Run(() => WebBotVeri.KaynakKaydet(kayit, uye));
            // After the first successful save the name is locked and the title shows it.
            if (!_kayitli) { _kayitli = true; txtTedarikci.ReadOnly = true; Text = "Web'den Ürün Al — " + kayit.KaynakAdi; }
            return true;
        }
    }

}
