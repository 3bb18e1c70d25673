/*
 * Shows customer questions from Trendyol and from every source in PazaryeriSoruKaynaklari.Hepsi in
 * one form, where the user can filter them, draft an answer with AI or pick a template, send it,
 * or forward the question to the store owner. The constructor builds the controls and prepares the
 * database tables, then the Load handler loads templates, stores and the stored question table in
 * a fixed order before it refreshes the owner reasons and starts their timer. Sends are tracked by
 * a pipe-joined key in two static collections: one for answers on the way and one for answers
 * whose result is unknown. Because they are static, every open instance of this form shares them.
 * While a long preparation runs, a one-second timer writes the elapsed seconds into the status
 * label.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_musteri_sorulari : Form
    {
        /// <summary>
        /// Marketplace key for the Trendyol entry in the marketplace filter, beside the empty key
        /// that means all marketplaces.
        /// </summary>
        private const string TY = "trendyol";

        // Pazaryeri filtresi: "" = tüm pazaryerleri.
        private ComboBox cmbPazaryeri;
        private ComboBox cmbMagaza, cmbDurum, cmbAralik;
        private TextBox txtAra;
        private Button btnCek, btnDurdur, btnCevapla, btnSablonlar, btnTaslak, btnSahibeGonder;
        private Button btnAnahtarlar, btnUrunNotu, btnTelefonAnahtarlari;
        private CheckBox chkWeb, chkGorsel, chkSayfa;
        private CheckBox chkOtoSoru;
        private Button btnOtoSoruSimdi;
        private Label lblOtoSoru;

        /// <summary>
        /// Default status text for HazirlikSayaciniBaslat when it is given a null or blank text.
        /// </summary>
        private const string HazirlaniyorMetni = "Cevap hazırlanıyor (1-2 dakika sürebilir)...";

        /// <summary>
        /// Created lazily on the first HazirlikSayaciniBaslat call and reused afterwards; it is
        /// disposed in FormClosed.
        /// </summary>
        private System.Windows.Forms.Timer _hazirlikSayaci;
        private DateTime _hazirlikBaslangic;
        private string _hazirlikMetni;
        private ComboBox cmbSablon;
        private Label lblDurum, lblSoru, lblSayac, lblUyari;
        private TextBox txtCevap;
        private DataGridView dgv;
        private SplitContainer bolme;

        private DataTable _tablo;
        /// <summary>
        /// Cancelled by the Durdur button and in FormClosed; both calls are null-conditional and
        /// wrapped in try, so it may be null or already disposed.
        /// </summary>
        private CancellationTokenSource _iptal;
        private bool _calisiyor;
        /// <summary>
        /// Read in FormClosing to warn the user before closing while an answer is being sent.
        /// </summary>
        private bool _gonderimSuruyor;
        private System.Windows.Forms.Timer _nedenSayaci;
        private string _sonNedenImzasi;
        private bool _nedenTazeleniyor;
        private SahibineNedeni.Baglam _sonBaglam;
        private bool _tySinifsiz;
        private DateTime? _veriZamani;
        private bool _nedenYaziliyor;
        private string _sonListeYazisi;
        /// <summary>
        /// Index of "Bekleyip telefona gitmeyen" in cmbDurum: the items run from 0 "Cevap
        /// bekleyenler" to 4 "Hepsi" and 5 this option, so the two must be changed together.
        /// </summary>
        private const int DurumTelefondaOlmayan = 5;
        private bool _urunNotuAciliyor;
        private bool _tyMagazalarOkundu;
        /// <summary>
        /// While set, a selection change in cmbMagaza does not run FiltreUygula.
        /// </summary>
        private bool _kutuDoluyor;
        private const string QnaKok = "https://apigw.trendyol.com/integration/qna/sellers/";
        private const int SayfaBoyutu = 200;
        private const string MobilGooglePlayAdresi = "https://play.google.com/store/apps/details?id=com.normerex.mobil";
        private const string MobilKilavuzAdresi = "https://normerex.com/mobil/";
        private List<TrendyolMagazaItem> _magazalar = new List<TrendyolMagazaItem>();
        private readonly List<SoruMagazasi> _digerMagazalar = new List<SoruMagazasi>();

        /// <summary>
        /// Builds the tracking key. A null part becomes empty and every part is trimmed, so
        /// ("trendyol", " 123 ", "9") gives "trendyol|123|9" and a null question id gives
        /// "trendyol|123|".
        /// </summary>
        private static string GonderimIzAnahtari(string pazaryeri, string magazaId, string soruId)
            => (pazaryeri ?? "").Trim() + "|" + (magazaId ?? "").Trim() + "|" + (soruId ?? "").Trim();

        /// <summary>
        /// Marks a send as on the way under a lock, because the static collection is shared by
        /// every form instance. It returns the result of the collection's Add.
        /// </summary>
        private static bool YoldaIsaretle(string anahtar)
        {
            lock (_yoldakiCevaplar) return _yoldakiCevaplar.Add(anahtar);
        }

        /// <summary>
        /// Removes the on-the-way mark under the same lock used by YoldaIsaretle.
        /// </summary>
        private static void YoldanKaldir(string anahtar)
        {
            lock (_yoldakiCevaplar) _yoldakiCevaplar.Remove(anahtar);
        }

        /// <summary>
        /// Stores the current time for a key whose send result is unknown; a repeated call
        /// overwrites the earlier time.
        /// </summary>
        private static void SonucuBilinmeyenEkle(string anahtar)
        {
            lock (_sonucuBilinmeyenler) _sonucuBilinmeyenler[anahtar] = DateTime.Now;
        }

        private static void SonucuBilinmeyenKaldir(string anahtar)
        {
            lock (_sonucuBilinmeyenler) _sonucuBilinmeyenler.Remove(anahtar);
        }

        /// <summary>
        /// Only checks the key; the stored time is not read here.
        /// </summary>
        private static bool SonucuBilinmiyor(string anahtar)
        {
            lock (_sonucuBilinmeyenler) return _sonucuBilinmeyenler.ContainsKey(anahtar);
        }

        /// <summary>
        /// Returns true with no prompt when no unknown result is recorded for the key. Otherwise it
        /// asks Yes/No, and the default button is No (Button2), so pressing Enter does not resend.
        /// </summary>
        private bool SonucuBilinmeyeniYenidenGonderOnayi(string anahtar)
        {
            if (!SonucuBilinmiyor(anahtar)) return true;
            return MessageBox.Show(this,
                "Bu soruya daha önce gönderilen cevabın ulaşıp ulaşmadığı bilinmiyor; " +
                "ulaştıysa pazaryerinin incelemesinde olabilir. Yeniden gönderirseniz " +
                "müşteriye İKİ cevap gidebilir." + Environment.NewLine + Environment.NewLine +
                "Satıcı panelinden kontrol ettiniz, yine de gönderilsin mi?",
                "Önceki gönderimin sonucu bilinmiyor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        public Trendyol_musteri_sorulari()
        {
            // The controls must exist before the table setup and the Load handler use them.
            ArayuzKur();
            TrendyolSorularDb.TablolariHazirla();
            Load += async (s, e) =>
            {
                // Anahtar listesi 15 dakikadan eskiyse yeniden alinir; hata sessizce gecilir.
                var listeIsi = AnahtarListesiniGerekirseAlAsync(TimeSpan.FromMinutes(15));
                // The key-list task above is started before these awaited loads so that it runs
                // alongside them; it is awaited only after DigerMagazalariYukleAsync.
                SablonlariYukle();
                await MagazalariYukleAsync();
                await TablodanDoldurAsync();
                await DigerMagazalariYukleAsync();
                bool listeAlindi = false;
                // Any failure of the key-list task is swallowed, and listeAlindi then stays false.
                try { listeAlindi = await listeIsi; } catch { }
                // The form may have been closed during the awaits above, so the reasons and their
                // timer are not touched after that.
                if (IsDisposed) return;
                if (listeAlindi) await NedenleriTazeleAsync(true);
                NedenSayaciniBaslat();
            };
            // This subscribes to a static event; FormClosed removes the handler so the closed form
            // is no longer called.
            SoruCevapZinciri.TurBitti += OtoSoruTuruBitti;
            FormClosing += (s, e) =>
            {
                // Only a user close during a send asks for confirmation; other close reasons go
                // ahead without a prompt.
                if (_gonderimSuruyor && e.CloseReason == CloseReason.UserClosing)
                {
                    if (MessageBox.Show(this,
                        "Cevap şu anda pazaryerine gönderiliyor." + Environment.NewLine + Environment.NewLine +
                        "Pencereyi kapatsanız da gönderim sürer; sonuç belli olursa kayda işlenir, " +
                        "ancak ekranda göremezsiniz. Pencere kapatılsın mı?",
                        "Gönderim sürüyor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        e.Cancel = true;
                }
            };
            // Each cleanup step is wrapped in its own try, so one failure does not skip the steps
            // after it.
            FormClosed += (s, e) =>
            {
                SoruCevapZinciri.TurBitti -= OtoSoruTuruBitti;
                try { _iptal?.Cancel(); } catch { }
                // A null text stops the timer without changing the status label.
                HazirlikSayaciniDurdur(null);
                try { _hazirlikSayaci?.Dispose(); } catch { }
                try { _nedenSayaci?.Stop(); _nedenSayaci?.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// Builds a top panel with three rows and an info label, a horizontal split with the
        /// question grid above and the answer panel below, and the mobile band.
        /// </summary>
        private void ArayuzKur()
        {
            Text = "Pazaryerleri Soru Cevap Entegrasyonu";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1400, 860);
            MinimumSize = new Size(1040, 640);

            var ust = new Panel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(12, 10, 12, 6) };

            var satir1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 34)
            };

            // Three columns: the checkbox and the button take their own width, and the status
            // label fills the rest of the row.
            var satirOto = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3, RowCount = 1, Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 2)
            };
            satirOto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            satirOto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            satirOto.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            satirOto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Checked is set from TrendyolOtomatikSoruCevap.Acik before the CheckedChanged handler
            // is attached, so the starting value does not run OtoSoruKutusuDegistiAsync.
            chkOtoSoru = new CheckBox
            {
                Text = "Otomatik soru-cevap",
                AutoSize = true,
                Checked = TrendyolOtomatikSoruCevap.Acik,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 3, 10, 3)
            };
            chkOtoSoru.CheckedChanged += async (s, e) => await OtoSoruKutusuDegistiAsync();
            btnOtoSoruSimdi = new Button
            {
                Text = "Şimdi Çalıştır", AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left
                , Margin = new Padding(0, 0, 10, 0)
            };
            btnOtoSoruSimdi.Click += async (s, e) => await OtoSoruSimdiCalistirAsync();
            lblOtoSoru = new Label
            {
                AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 3, 0, 3)
            };
            satirOto.Controls.Add(chkOtoSoru, 0, 0);
            satirOto.Controls.Add(btnOtoSoruSimdi, 1, 0);
            satirOto.Controls.Add(lblOtoSoru, 2, 0);
            // Called only after all three controls of the row exist, to write the starting
            // automatic-answer status.
            OtoSoruDurumunuYaz(null);

            satir1.Controls.Add(new Label { Text = "Pazaryeri:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            // The order is index 0 for all marketplaces, 1 for Trendyol, then one entry for each
            // extra question source.
            cmbPazaryeri = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            // "Trendyol" secenegi her zaman vardir; sonraki secenekler diger soru kaynaklarindan gelir.
            cmbPazaryeri.Items.Add(new PazaryeriSecenegi { Anahtar = "", Ad = "Tüm Pazaryerleri" });
            cmbPazaryeri.Items.Add(new PazaryeriSecenegi { Anahtar = TY, Ad = "Trendyol" });
            foreach (IPazaryeriSoruKaynagi kaynak in PazaryeriSoruKaynaklari.Hepsi)
                cmbPazaryeri.Items.Add(new PazaryeriSecenegi
                {
                    Anahtar = kaynak.Pazaryeri,
                    Ad = kaynak.GorunenAd,
                    Kaynak = kaynak
                });
            // Selected before SelectedIndexChanged is attached further down, so construction does
            // not fill the store box or run the filter early.
            cmbPazaryeri.SelectedIndex = 0;
            satir1.Controls.Add(cmbPazaryeri);

            satir1.Controls.Add(new Label { Text = "Mağaza:", AutoSize = true, Margin = new Padding(14, 8, 6, 0) });
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            satir1.Controls.Add(cmbMagaza);

            satir1.Controls.Add(new Label { Text = "Durum:", AutoSize = true, Margin = new Padding(14, 8, 6, 0) });
            cmbDurum = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
            cmbDurum.Items.AddRange(new object[]
            {
                "Cevap bekleyenler", "Cevaplananlar / Kapananlar", "Reddedilenler", "Şikâyet edilenler", "Hepsi", "Bekleyip telefona gitmeyen"
            });
            // Also set before its SelectedIndexChanged handler is attached.
            cmbDurum.SelectedIndex = 0;
            // Kutu en genis secenegi tutacak genislige acilir.
            cmbDurum.Width = Math.Max(cmbDurum.Width,
                EnGenisSecenek(cmbDurum) + SystemInformation.VerticalScrollBarWidth + 14);
            satir1.Controls.Add(cmbDurum);

            satir1.Controls.Add(new Label { Text = "Aralık:", AutoSize = true, Margin = new Padding(14, 8, 6, 0) });
            cmbAralik = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            cmbAralik.Items.AddRange(new object[] { "Son 1 hafta", "Son 2 hafta" });
            cmbAralik.SelectedIndex = 0;
            satir1.Controls.Add(cmbAralik);

            btnCek = new Button { Text = "Soruları Çek", Width = 130, Height = 26, Margin = new Padding(16, 3, 0, 0) };
            btnCek.Click += async (s, e) => await SorulariCekAsync();
            satir1.Controls.Add(btnCek);

            btnDurdur = new Button { Text = "Durdur", Width = 90, Height = 26, Enabled = false, Margin = new Padding(6, 3, 0, 0) };
            // Only asks for cancellation; the running fetch reacts to the token.
            btnDurdur.Click += (s, e) => { try { _iptal?.Cancel(); } catch { } };
            satir1.Controls.Add(btnDurdur);

            btnAnahtarlar = new Button { Text = "Mağaza Ayarları" , AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 26, Margin = new Padding(16, 3, 0, 0) };
            // The opening time is taken before the modal dialog and passed on after it closes,
            // along with the closing of the form.
            btnAnahtarlar.Click += async (s, e) => { var acildi = DateTime.Now; using (var frm = new Trendyol_magaza_ayarlari()) frm.ShowDialog(this); await AyarPenceresiKapandiAsync(acildi); };
            satir1.Controls.Add(btnAnahtarlar);

            btnTelefonAnahtarlari = new Button { Text = "Erişim Anahtarları", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 26, Margin = new Padding(6, 3, 0, 0) };
            btnTelefonAnahtarlari.Click += async (s, e) => { var acildi = DateTime.Now; using (var frm = new Mobil_magaza_anahtarlari()) frm.ShowDialog(this); await AyarPenceresiKapandiAsync(acildi); };
            satir1.Controls.Add(btnTelefonAnahtarlari);

            satir1.Controls.Add(KilavuzDugmesi.Olustur("musteri-sorulari"));

            lblDurum = new Label { AutoSize = true, Margin = new Padding(14, 8, 0, 0), ForeColor = Color.DimGray };

            // WrapContents is false, so the search row stays on one line at its fixed 32 px
            // height.
            var satir2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false };
            satir2.Controls.Add(new Label { Text = "Ara (soru / ürün / müşteri):", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            txtAra = new TextBox { Width = 300 };
            txtAra.TextChanged += (s, e) => FiltreUygula();
            satir2.Controls.Add(txtAra);
            satir2.Controls.Add(lblDurum);

            cmbDurum.SelectedIndexChanged += (s, e) => FiltreUygula();
            // Kutu doldurulurken filtre uygulanmaz.
            cmbMagaza.SelectedIndexChanged += (s, e) => { if (!_kutuDoluyor) FiltreUygula(); };
            // Refills the store list for the chosen marketplace, then filters once; store
            // selection changes made while _kutuDoluyor is set do not filter.
            cmbPazaryeri.SelectedIndexChanged += (s, e) =>
            {
                MagazaKutusunuDoldur();
                FiltreUygula();
            };

            var lblBilgi = new Label
            {
                Dock = DockStyle.Top, Height = 26, ForeColor = Color.DimGray, AutoEllipsis = true,
                Text = "Pazaryerleri soruya hızlı cevap bekler (Trendyol 24 saat). 12 saati geçenler turuncu, 20 saati geçenler kırmızı gösterilir. Cevap, pazaryerinin incelemesinden sonra yayımlanır."
            };
            // Ust yuksekligi icerigin boyundan turetilir.
            Action ustYuksekliginiAyarla = () =>
                ust.Height = ust.Padding.Vertical + Math.Max(34, satir1.Height) + satir2.Height + satirOto.Height + lblBilgi.Height;
            // Only the two rows that can change size trigger a recalculation; satir2 and lblBilgi
            // have fixed heights.
            satir1.SizeChanged += (s, e) => ustYuksekliginiAyarla();
            satirOto.SizeChanged += (s, e) => ustYuksekliginiAyarla();

            // Docking works in reverse order of adding, so satir1, added last, sits at the very
            // top, then satir2, satirOto and lblBilgi.
            ust.Controls.Add(lblBilgi);
            ust.Controls.Add(satirOto);
            ust.Controls.Add(satir2);
            ust.Controls.Add(satir1);
            ustYuksekliginiAyarla();

            bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 430 };
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White
            };
            // While reasons are being written into the grid, the rebind does not recolour rows or
            // refresh the selected question.
            dgv.DataBindingComplete += (s, e) => { if (!_nedenYaziliyor) SatirlariRenklendir(); };
            // SeciliSoruyuGoster is also skipped while _nedenYaziliyor is set.
            dgv.SelectionChanged += (s, e) => { if (!_nedenYaziliyor) SeciliSoruyuGoster(); };
            // Sahibine sutununda ipucu varsa gerekçe ucu gosterilir (bkz. SahibineNedeni.Sar).
            dgv.CellToolTipTextNeeded += (s, e) =>
            {
                // Errors are swallowed so that a tooltip request during a rebind cannot throw from
                // the event.
                try
                {
                    // Header cells come with index -1, and the column index is checked against the
                    // current column count.
                    if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= dgv.Columns.Count) return;
                    if (dgv.Columns[e.ColumnIndex].Name != "Sahibine") return;
                    var view = dgv.Rows[e.RowIndex].DataBoundItem as DataRowView;
                    // The hint comes from the hidden "_ipucu" column. When it is blank,
                    // e.ToolTipText is left unchanged; otherwise the answer is shown on the first
                    // line and the hint, wrapped at 90, below it.
                    string ipucu = view == null ? null : view["_ipucu"] as string;
                    string cevap = view == null ? null : view["Sahibine"] as string;
                    if (!string.IsNullOrWhiteSpace(ipucu))
                        e.ToolTipText = (string.IsNullOrWhiteSpace(cevap) ? "" : cevap + Environment.NewLine)
                            + SahibineNedeni.Sar(ipucu, 90);
                }
                catch { }
            };
            bolme.Panel1.Controls.Add(dgv);

            var alt = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
            lblSoru = new Label { Dock = DockStyle.Top, Height = 58, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Text = "Listeden bir soru seçin." };

            var cevapSatiri = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 34), WrapContents = true };
            cevapSatiri.Controls.Add(new Label { Text = "Hazır cevap:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
            cmbSablon = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            // Choosing a template replaces whatever is typed in the answer box.
            cmbSablon.SelectedIndexChanged += (s, e) => { if (cmbSablon.SelectedItem is TrendyolSorularDb.Sablon sg) txtCevap.Text = sg.Metin; };
            cevapSatiri.Controls.Add(cmbSablon);
            btnSablonlar = new Button { Text = "Şablonları Düzenle", Width = 150, Height = 26, AutoSize = true, Margin = new Padding(10, 3, 0, 0) };
            // Templates are reloaded after the editor closes, so the user's changes show up at
            // once.
            btnSablonlar.Click += (s, e) => { using (var frm = new Trendyol_cevap_sablonlari()) frm.ShowDialog(this); SablonlariYukle(); };
            cevapSatiri.Controls.Add(btnSablonlar);
            // Starts disabled; the code that shows the selected question decides when it is
            // enabled.
            btnTaslak = new Button { Text = "Cevabı Oluştur (yapay zeka)", Width = 200, Height = 26, AutoSize = true, Margin = new Padding(16, 3, 0, 0), Enabled = false };
            btnTaslak.Click += async (s, e) => await TaslakUretAsync();
            cevapSatiri.Controls.Add(btnTaslak);

            // Web/Görsel/Sayfa kutuları görünmez ve hep işaretli.
            chkWeb = new CheckBox { Checked = true, Visible = false };
            chkGorsel = new CheckBox { Checked = true, Visible = false };
            chkSayfa = new CheckBox { Checked = true, Visible = false };

            btnUrunNotu = new Button { Text = "Ürün Notu", Width = 90, Height = 26, AutoSize = true, Enabled = false, Margin = new Padding(6, 3, 0, 0) };
            btnUrunNotu.Click += async (s, e) => await UrunNotuDuzenleAsync();
            cevapSatiri.Controls.Add(btnUrunNotu);

            btnCevapla = new Button { Text = "Cevabı Gönder", Width = 150, Height = 26, AutoSize = true, Margin = new Padding(20, 3, 0, 0), BackColor = Color.FromArgb(240, 100, 20), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false };
            btnCevapla.Click += async (s, e) => await CevapGonderAsync();
            cevapSatiri.Controls.Add(btnCevapla);

            btnSahibeGonder = new Button { Text = "Mağaza Sahibine Gönder", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 26, Margin = new Padding(8, 3, 0, 0) };
            btnSahibeGonder.Click += async (s, e) => await SahibeGonderAsync();
            cevapSatiri.Controls.Add(btnSahibeGonder);

            lblSayac = new Label { AutoSize = true, Margin = new Padding(14, 8, 0, 0), ForeColor = Color.DimGray };
            // Reserves the width of the longest counter text, so the label does not change width
            // while the user types.
            lblSayac.MinimumSize = new Size(TextRenderer.MeasureText(
                "2000 / 2000 karakter (en az 10)", lblSayac.Font).Width + 4, 0);
            cevapSatiri.Controls.Add(lblSayac);

            lblUyari = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.Firebrick };
            // MaxLength matches the 2000 limit shown in the character counter.
            txtCevap = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9.5f), MaxLength = 2000 };
            txtCevap.TextChanged += (s, e) => CevapDurumunuTazele();

            // The Fill box is added first, so it is docked last and takes the space left over by
            // lblSoru and cevapSatiri at the top and lblUyari at the bottom.
            alt.Controls.Add(txtCevap);
            alt.Controls.Add(lblUyari);
            alt.Controls.Add(cevapSatiri);
            alt.Controls.Add(lblSoru);
            bolme.Panel2.Controls.Add(alt);

            // ust is added after bolme, so ust is docked to the top first and bolme fills the
            // rest.
            Controls.Add(bolme);
            Controls.Add(ust);
            // Mobil uygulama bandı.
            Controls.Add(MobilBandiOlustur());
        }

        private void HazirlikSayaciniBaslat(string metin)
        {
            // Each start resets the text and the start time, even if the timer was already
            // running.
            _hazirlikMetni = string.IsNullOrWhiteSpace(metin) ? HazirlaniyorMetni : metin;
            _hazirlikBaslangic = DateTime.Now;
            if (_hazirlikSayaci == null)
            {
                _hazirlikSayaci = new System.Windows.Forms.Timer { Interval = 1000 };
                _hazirlikSayaci.Tick += (s, e) => HazirlikYazisiniTazele();
            }
            // Writes the label at once, so the text does not wait for the first one-second tick.
            HazirlikYazisiniTazele();
            _hazirlikSayaci.Start();
        }

        private void HazirlikYazisiniTazele()
        {
            // Ticks can still fire while the form or label is being disposed, so the method
            // returns early in that case.
            if (IsDisposed || lblDurum == null || lblDurum.IsDisposed) return;
            int sn = (int)(DateTime.Now - _hazirlikBaslangic).TotalSeconds;
            // The suffix appears after the first full second; for example, after 65 s the label
            // reads the text followed by "  (65 sn)".
            lblDurum.Text = _hazirlikMetni + (sn > 0 ? "  (" + sn + " sn)" : "");
        }

        private void HazirlikSayaciniDurdur(string sonYazi)
        {
            try { _hazirlikSayaci?.Stop(); } catch { }
            // A null final text leaves the last elapsed-time text on the label.
            if (sonYazi != null && !IsDisposed && lblDurum != null && !lblDurum.IsDisposed)
                lblDurum.Text = sonYazi;
        }

        // Ham mesaj günlüğe yazılır; ekranda gösterilmez.
        private static string HazirlanamadiMetni(string icAyrinti)
        {
            // A blank detail is neither logged nor inspected and gives the generic message.
            // Otherwise the raw detail is logged, and only the word "bakiye" found in any case
            // chooses the balance message.
            if (!string.IsNullOrWhiteSpace(icAyrinti))
            {
                try { GelistiriciGunlugu.Yaz("[EKRAN-TASLAK] Hazırlanamadı: " + icAyrinti); } catch { }
                if (icAyrinti.IndexOf("bakiye", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Cevap hazırlanamadı: bakiyeniz yetersiz görünüyor. Bakiyenizi kontrol edip yeniden deneyin.";
            }
            return "Cevap şu an hazırlanamadı. Biraz sonra yeniden deneyin.";
        }

        private static int EnGenisSecenek(ComboBox kutu)
        {
            // Returns the pixel width of the widest item text in the box's font, or 0 when the box
            // is empty.
            int genis = 0;
            foreach (var kalem in kutu.Items)
                genis = Math.Max(genis, TextRenderer.MeasureText(Convert.ToString(kalem), kutu.Font).Width);
            return genis;
        }

    }
}
