/*
 * A WinForms question-and-answer board in which a user picks a nickname, lists questions from a
 * server, reads their answers, and posts questions or answers. Every server exchange goes through
 * CagriAsync, which posts a JSON body with an "action" field and throws on a bad or unsuccessful
 * reply. The grid of questions and the _sorular list are filled together in the same order, so a
 * selected row index is also the index into that list. Choosing a row loads its answers into a
 * panel of cards, guarded by a request counter so that only the latest load is drawn. Approve and
 * delete links appear according to the role flags the server returns. Before any post is sent, the
 * text is checked for passwords, keys, e-mail addresses, IBANs and phone numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// The form builds its whole layout in code, so there is no designer file; controls are created
    /// in KurulumYap and repositioned at run time.
    /// </summary>
    public sealed class Soru_cevap : Form
    {
        /// <summary>
        /// Every request goes to this one endpoint, and the "action" field in the JSON body selects
        /// the operation.
        /// </summary>
        private const string SoruCevapUrl = "https://www.entegrasyon-sunucu.example/opencart_pazaryeri_entegrasyonu/soru_cevap.php";

        /// <summary>
        /// Used only to send a window message to the search box's native edit control along with a
        /// prompt string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private TextBox txtAra;
        private ComboBox cmbFiltre;
        private Button btnGetir, btnSoruSor;
        private DataGridView grdSorular;
        private Label lblBaslik;
        private TextBox lblSoruMetin;
        private Label lblSoruAlt, lblSoruAltAd, lblSoruAltRol;
        private Panel pnlCizgi;
        private FlowLayoutPanel pnlCevaplar;
        private TextBox txtCevap;
        private Button btnCevapGonder;
        private Label lblDurum;
        /// <summary>
        /// Set from the server's "moderator" flag; it controls the Onayla link on answer cards and
        /// the unlimited-quota text in the status line.
        /// </summary>
        private bool _moderator;
        /// <summary>
        /// Set from the server's "yonetici" flag; it shows the question-delete link and the Sil
        /// link on every answer card.
        /// </summary>
        private bool _yonetici;
        private LinkLabel lnkSoruSil;
        /// <summary>
        /// Roles of 2 or more read as administrator and 1 as moderator; 0, negatives and any other
        /// value fall through to member.
        /// </summary>
        private static string RolEtiketi(int rol) => rol >= 2 ? "(yönetici)" : rol == 1 ? "(moderatör)" : "(üye)";
        private static Color RolRengi(int rol) => rol >= 2 ? Color.Firebrick : rol == 1 ? Color.FromArgb(20, 40, 110) : Color.FromArgb(120, 130, 145);
        /// <summary>
        /// Kept in the same order as the grid rows, since SeciliSoru turns a selected row index
        /// straight into an index here.
        /// </summary>
        private readonly List<SoruSatiri> _sorular = new List<SoruSatiri>();
        /// <summary>
        /// Reentrancy guard for SorulariGetirAsync: while a list load is running, further calls
        /// return immediately without doing anything.
        /// </summary>
        private bool _mesgul;
        private string _takmaAd = "";
        /// <summary>
        /// Id of the last question whose details were shown, so a reload can select the same
        /// question again.
        /// </summary>
        private long _seciliSoruId;
        /// <summary>
        /// While true, the grid's SelectionChanged handler skips loading details; it is set during
        /// the clear-and-refill in SorulariGetirAsync.
        /// </summary>
        private bool _secimOlayiBaskila;
        /// <summary>
        /// Bumped on every selection so that an answer response arriving after a newer selection
        /// can tell it is stale and be discarded.
        /// </summary>
        private long _cevapIstekSayaci;
        /// <summary>
        /// Daily remaining counts from the server; -1 means the server sent none, and the send
        /// checks only block when a count is exactly 0.
        /// </summary>
        private int _kalanSoru = -1, _kalanCevap = -1;
        /// <summary>
        /// Answers of the selected question: Item1 id, Item2 text, Item3 nickname, Item4
        /// already-formatted date, Item5 approved, Item6 role.
        /// </summary>
        private readonly List<Tuple<long, string, string, string, bool, int>> _seciliCevaplar = new List<Tuple<long, string, string, string, bool, int>>();

        /// <summary>
        /// One question as read from the "sorular" array; missing numeric fields default to 0, and
        /// missing strings default to empty.
        /// </summary>
        private sealed class SoruSatiri
        {
            public long Id; public string Baslik, Metin, TakmaAd, Tarih;
            public int CevapSayisi;
            public bool OnayliVar;
            public int Rol;
        }

        private static readonly Color KenarRengi = Color.FromArgb(223, 228, 236);
        private static readonly Color SolukMetin = Color.FromArgb(107, 114, 128);
        private static readonly Color KoyuMetin = Color.FromArgb(17, 24, 39);
        private static readonly Color OnayYesili = Color.FromArgb(22, 163, 74);
        private static readonly Color OnayZemin = Color.FromArgb(220, 252, 231);

        /// <summary>
        /// Layout is built first, so that btnSoruSor and pnlCevaplar exist before the lambdas below
        /// use them; data loading waits for the Load event.
        /// </summary>
        public Soru_cevap()
        {
            Text = "Sor - Cevapla - Yardımlaş";
            ClientSize = new Size(1120, 660);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1000, 600);
            WindowState = FormWindowState.Maximized;
            KurulumYap();
            // The last argument is a callback returning the x position just right of the Ask
            // button, evaluated by the helper rather than fixed here.
            KilavuzDugmesi.SagUsteKoy(this, "yardimlas", 12, 12, () => btnSoruSor.Right + 12);
            // Card widths are fixed from the panel width when each card is created, so the cards
            // are rebuilt whenever the panel's client size changes.
            pnlCevaplar.ClientSizeChanged += (s, e) => SecileninCevaplariniCiz();
            // Loading starts only once the form is shown, so the nickname dialog in
            // TakmaAdSaglaAsync has a visible owner.
            Load += async (s, e) => await IlkYuklemeAsync();
        }

        private void KurulumYap()
        {
            txtAra = new TextBox { Location = new Point(16, 14), Size = new Size(300, 23) };
            // The prompt text can only be sent once the native handle exists, which is why it is
            // attached to HandleCreated rather than sent right away.
            txtAra.HandleCreated += (s, e) => SendMessage(txtAra.Handle, 0x1501, (IntPtr)1, "Sorularda ara…");
            // Enter runs a search, and SuppressKeyPress keeps the key from reaching the text box.
            txtAra.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; await SorulariGetirAsync(); } };
            cmbFiltre = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(330, 14), Size = new Size(170, 23) };
            cmbFiltre.Items.AddRange(new object[] { "Cevaplanmamışlar", "Onaylı cevaplılar", "Tümü" });
            // Index 2 is "Tümü", which SorulariGetirAsync sends as the "hepsi" filter.
            cmbFiltre.SelectedIndex = 2;
            btnGetir = new Button { Text = "Getir", Location = new Point(510, 12), Size = new Size(80, 27) };
            btnGetir.Click += async (s, e) => await SorulariGetirAsync();
            btnSoruSor = new Button
            {
                Text = "＋  Soru Sor", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(130, 30), BackColor = Color.ForestGreen, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Positioned after btnGetir has its final bounds, leaving a 12-pixel gap.
            btnSoruSor.Location = new Point(btnGetir.Right + 12, 11);
            btnSoruSor.Click += async (s, e) => await SoruSorAsync();

            grdSorular = new DataGridView
            {
                Location = new Point(16, 50), Size = new Size(470, 556),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AllowUserToResizeRows = false
            };
            grdSorular.Columns.Add("Baslik", "Soru");
            grdSorular.Columns.Add("Cevap", "Cevap");
            grdSorular.Columns.Add("Durum", "Durum");
            grdSorular.Columns.Add("Tarih", "Tarih");
            grdSorular.Columns["Baslik"].Width = 220;
            grdSorular.Columns["Cevap"].Width = 48;
            grdSorular.Columns["Durum"].Width = 88;
            grdSorular.Columns["Tarih"].Width = 97;
            grdSorular.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 240, 254);
            grdSorular.DefaultCellStyle.SelectionForeColor = KoyuMetin;
            // Grid selection is the only trigger for loading details apart from the explicit call
            // at the end of SorulariGetirAsync.
            grdSorular.SelectionChanged += async (s, e) => { if (!_secimOlayiBaskila) await SecimDegistiAsync(); };

            // Sağ taraf
            lblBaslik = new Label { Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold), ForeColor = KoyuMetin,
                Location = new Point(504, 50), Size = new Size(510, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            lnkSoruSil = new LinkLabel { Text = "Soruyu Sil", LinkColor = Color.Firebrick, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                AutoSize = true, Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // At construction ClientSize is 1120 wide, so the link starts at x=1030; the right
            // anchor then keeps that distance when the form is maximized or resized.
            lnkSoruSil.Location = new Point(ClientSize.Width - 90, 55); // Ekranın en sağına yakın, başlık satırında
            lnkSoruSil.LinkClicked += async (s, e) => await SoruSilAsync();
            lblSoruMetin = new TextBox
            {
                ForeColor = KoyuMetin, Location = new Point(504, 78), Size = new Size(600, 56),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, TabStop = false, BackColor = Color.White
            };
            // The name, role and trailing info labels all start at the same point;
            // SecimDegistiAsync moves the role and info labels to sit after the name.
            lblSoruAltAd = new Label 
            { ForeColor = SolukMetin, Location = new Point(504, 136), AutoSize = true, 
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold) };
            lblSoruAltRol = new Label 
            { Location = new Point(504, 136), AutoSize = true, 
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold) };
            lblSoruAlt = new Label { ForeColor = SolukMetin, Location = new Point(504, 136), AutoSize = true };
            pnlCizgi = new Panel { Location = new Point(504, 158), Size = new Size(600, 1), BackColor = KenarRengi,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // A top-down flow without wrapping stacks the answer cards vertically, and AutoScroll
            // adds a scrollbar when they overflow.
            pnlCevaplar = new FlowLayoutPanel
            {
                Location = new Point(504, 166), Size = new Size(600, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
            };
            var lblCevapBaslik = new Label { Text = "Cevabınız:", Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                ForeColor = KoyuMetin, Location = new Point(504, 474), AutoSize = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            txtCevap = new TextBox
            {
                Multiline = true, Location = new Point(504, 494), Size = new Size(470, 78),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ScrollBars = ScrollBars.Vertical, MaxLength = 2000
            };
            btnCevapGonder = new Button
            {
                Text = "Cevabı\nGönder", Size = new Size(120, 78), Location = new Point(984, 494),
                BackColor = Color.ForestGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnCevapGonder.Click += async (s, e) => await CevapGonderAsync();
            var lblCevapSayac = new Label
            {
                Text = "0 / 2000", ForeColor = SolukMetin, TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(824, 474), Size = new Size(150, 16),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // The counter shows the current length against the text box's MaxLength of 2000.
            txtCevap.TextChanged += (s, e) => lblCevapSayac.Text = txtCevap.TextLength + " / 2000";
            var lblGizlilik = new Label
            {
                Text = "⚠ Burada yazdıklarınız TÜM kullanıcılara açıktır. Şifre, API anahtarı veya kişisel bilgi paylaşmayınız — gönderimde otomatik denetlenir.",
                ForeColor = Color.FromArgb(154, 52, 18), BackColor = Color.FromArgb(255, 247, 237),
                Location = new Point(504, 578), Size = new Size(600, 22),
                TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lblDurum = new Label { Text = "Yükleniyor…", ForeColor = SolukMetin, Location = new Point(16, 612), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            Controls.AddRange(new Control[]
            {
                txtAra, cmbFiltre, btnGetir, btnSoruSor, grdSorular, lblBaslik, lnkSoruSil, lblSoruMetin, lblSoruAltAd,
                lblSoruAltRol, lblSoruAlt,
                pnlCizgi, pnlCevaplar, lblCevapBaslik, lblCevapSayac, txtCevap, btnCevapGonder, lblGizlilik, lblDurum
            });
            // Re-lays out the detail area only when a question is selected; otherwise lblSoruMetin
            // may hold the empty-filter message.
            Resize += (s, e) => { if (SeciliSoru() != null) SoruDetayYerlesim(); };
        }

        /// <summary>
        /// Resizes the question text box to fit its content and moves everything below it, while
        /// keeping the answer panel's bottom edge where it was.
        /// </summary>
        private void SoruDetayYerlesim()
        {
            // The measuring width leaves 20 pixels for the vertical scrollbar and never goes below
            // 100.
            int genislik = Math.Max(100, lblSoruMetin.Width - 20);
            int metinYuk = TextRenderer.MeasureText(lblSoruMetin.Text ?? "", lblSoruMetin.Font,
                new Size(genislik, int.MaxValue), TextFormatFlags.WordBreak).Height + 6;
            // Height is clamped to between 40 and 200; taller text scrolls inside the box. For
            // example, a measured 90 becomes 96 after the padding and is kept as is.
            int metinH = Math.Max(40, Math.Min(metinYuk, 200));
            lblSoruMetin.Height = metinH;
            int altY = lblSoruMetin.Top + metinH + 6;
            lblSoruAltAd.Top = altY;
            lblSoruAltRol.Top = altY;
            lblSoruAlt.Top = altY;
            pnlCizgi.Top = altY + 22;
            // The old bottom is read before Top changes. With a 96-high text, the line sits at
            // 78+96+6+22=202 and the panel top at 210, so the panel height becomes bottom minus
            // 210.
            int cevapAlt = pnlCevaplar.Bottom;
            int cevapUst = pnlCizgi.Top + 8;
            pnlCevaplar.Top = cevapUst;
            // A minimum of 60 keeps the answer panel usable even when the question text takes the
            // full 200 pixels on a short window.
            pnlCevaplar.Height = Math.Max(60, cevapAlt - cevapUst);
        }

        // --- AĞ --------------------------------------------------------
        private static async Task<JObject> CagriAsync(JObject govde)
        {
            // Sends the body as compact JSON through the session service, which is expected to add
            // the session token.
            string cevap = await OturumServisi.TokenluPostAsync(SoruCevapUrl, govde.ToString(Newtonsoft.Json.Formatting.None));
            JObject json;
            try { json = JObject.Parse(cevap); }
            catch { throw new Exception("Sunucu geçersiz cevap döndürdü."); }
            // A missing or false "success" turns into an exception carrying the server's message,
            // or a generic session hint if that message is blank; callers show ex.Message.
            if (json["success"] == null || !json["success"].Value<bool>())
                throw new Exception(json["message"] != null && json["message"].ToString().Trim().Length > 0
                    ? json["message"].ToString()
                    : "Sunucu işlemi başarısız (oturumunuz düşmüş olabilir, yeniden giriş deneyin).");
            return json;
        }

        // --- VERİ ------------------------------------------------------
        private async Task IlkYuklemeAsync()
        {
            // Nickname setup must finish before the first list load, because the status line shows
            // the nickname and the role flags.
            try
            {
                await TakmaAdSaglaAsync();
                await SorulariGetirAsync();
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the stored nickname and role flags, then, if the nickname is blank, keeps asking
        /// until the server accepts a new one or the user cancels.
        /// </summary>
        private async Task TakmaAdSaglaAsync()
        {
            JObject json = await CagriAsync(new JObject { ["action"] = "takma_ad_al" });
            _takmaAd = (json["takma_ad"] ?? "").ToString();
            _moderator = json["moderator"] != null && json["moderator"].Value<bool>();
            _yonetici = json["yonetici"] != null && json["yonetici"].Value<bool>();
            // An input shorter than 3 characters comes back as "", which keeps this loop going
            // without a server call being made.
            while (string.IsNullOrWhiteSpace(_takmaAd))
            {
                string aday = TakmaAdSor();
                if (aday == null) { Close(); return; } // zorunlu — vazgeçerse bölümü kapat
                try
                {
                    // Only a successful save sets _takmaAd; a rejection shows the server's reason
                    // and the loop asks again.
                    await CagriAsync(new JObject { ["action"] = "takma_ad_kaydet", ["takma_ad"] = aday });
                    _takmaAd = aday;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Takma Ad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed, "" for trimmed input shorter than 3
        /// characters, and otherwise the trimmed nickname.
        /// </summary>
        private string TakmaAdSor()
        {
            using (var f = new Form { Text = "Takma Ad Seçin", ClientSize = new Size(380, 130),
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(new Label
                {
                    Text = "Sor - Cevapla - Yardımlaş bölümünde bu adla görüneceksiniz (mağaza/gerçek ad kullanmayın):",
                    Location = new Point(12, 12), Size = new Size(356, 30)
                });
                var kutu = new TextBox { Location = new Point(12, 48), Size = new Size(356, 23), MaxLength = 50 };
                var btn = new Button { Text = "Kaydet", DialogResult = DialogResult.OK, Location = new Point(268, 86), Size = new Size(100, 28) };
                f.Controls.Add(kutu);
                f.Controls.Add(btn);
                f.AcceptButton = btn;
                // Only the Kaydet button carries DialogResult.OK, so closing the window by any
                // other means counts as cancelling.
                if (f.ShowDialog(this) != DialogResult.OK) return null;
                string metin = (kutu.Text ?? "").Trim();
                return metin.Length >= 3 ? metin : "";
            }
        }

        /// <summary>
        /// Reloads the question list with the current filter and search text, rebuilds the grid in
        /// step with _sorular, then reselects the previous question if it is still present, or else
        /// the first row.
        /// </summary>
        private async Task SorulariGetirAsync()
        {
            // A call made while a load is running returns at once, and does not queue another
            // load.
            if (_mesgul) return;
            _mesgul = true;
            btnGetir.Enabled = false;
            // Captured before the list is cleared, because the refill below fires selection
            // changes that could otherwise point elsewhere.
            long korunacakId = _seciliSoruId;
            try
            {
                // Maps the combo index to the server filter: 0 is "cevapsiz", 1 is "onayli", and
                // anything else is "hepsi".
                string filtre = cmbFiltre.SelectedIndex == 0 ? "cevapsiz" : cmbFiltre.SelectedIndex == 1 ? "onayli" : "hepsi";
                JObject json = await CagriAsync(new JObject
                {
                    ["action"] = "sorular", ["filtre"] = filtre, ["ara"] = (txtAra.Text ?? "").Trim()
                });
                // An absent count is stored as -1, which the send methods treat as no limit and
                // the status line treats as unknown.
                _kalanSoru = json["kalan_soru"] != null ? json["kalan_soru"].Value<int>() : -1;
                _kalanCevap = json["kalan_cevap"] != null ? json["kalan_cevap"].Value<int>() : -1;
                // Suppresses SelectionChanged while the grid is cleared and refilled, so no detail
                // load runs against a half-built _sorular.
                _secimOlayiBaskila = true;
                _sorular.Clear();
                grdSorular.Rows.Clear();
                // A missing or non-array "sorular" is treated as an empty list, which leads to the
                // "no questions" branch below.
                foreach (JToken j in (json["sorular"] as JArray ?? new JArray()))
                {
                    var s = new SoruSatiri
                    {
                        Id = j["id"] != null ? j["id"].Value<long>() : 0,
                        Baslik = (j["baslik"] ?? "").ToString(),
                        Metin = (j["metin"] ?? "").ToString(),
                        TakmaAd = (j["takma_ad"] ?? "").ToString(),
                        Tarih = (j["tarih"] ?? "").ToString(),
                        CevapSayisi = j["cevap_sayisi"] != null ? j["cevap_sayisi"].Value<int>() : 0,
                        OnayliVar = j["onayli_var"] != null && j["onayli_var"].Value<int>() == 1,
                        Rol = j["rol"] != null ? j["rol"].Value<int>() : 0
                    };
                    _sorular.Add(s);
                    // Status text and cell colour follow the same order: approved wins (green),
                    // then zero answers (red "Bekliyor"), otherwise blue "Cevaplandı".
                    string durum = s.OnayliVar ? "✔ Onaylı" : (s.CevapSayisi > 0 ? "Cevaplandı" : "Bekliyor");
                    int satir = grdSorular.Rows.Add(s.Baslik, s.CevapSayisi, durum, KisaTarih(s.Tarih));
                    if (s.OnayliVar) grdSorular.Rows[satir].Cells["Durum"].Style.ForeColor = Color.ForestGreen;
                    else if (s.CevapSayisi == 0) grdSorular.Rows[satir].Cells["Durum"].Style.ForeColor = Color.Firebrick;
                    else grdSorular.Rows[satir].Cells["Durum"].Style.ForeColor = Color.RoyalBlue;
                }
                DurumSatiriniYaz();
                if (grdSorular.Rows.Count > 0)
                {
                    int satir = 0; // varsayılan: en üsttekini yükle
                    // Ids of 0, from rows missing "id", are never looked up, so they always fall
                    // back to the first row.
                    if (korunacakId > 0)
                    {
                        int korunanIndeks = _sorular.FindIndex(x => x.Id == korunacakId);
                        if (korunanIndeks >= 0)
                            satir = korunanIndeks;
                    }
                    // Setting CurrentCell and Selected can raise SelectionChanged, but the flag is
                    // still true, so the details are loaded once by the explicit call below.
                    grdSorular.CurrentCell = grdSorular.Rows[satir].Cells[0];
                    grdSorular.Rows[satir].Selected = true;
                    _secimOlayiBaskila = false; // artık detayı yükle
                    await SecimDegistiAsync();
                }
                else
                {
                    // With no rows, the detail area is reset by hand, since no selection event
                    // will clear it.
                    lnkSoruSil.Visible = false;
                    lblBaslik.Text = "";
                    lblSoruMetin.Text = "Bu filtreyle soru bulunamadı.";
                    lblSoruAlt.Text = "";
                    lblSoruAltAd.Text = "";
                    lblSoruAltRol.Text = "";
                    pnlCevaplar.Controls.Clear();
                }
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Sorular alınamadı: " + ex.Message;
            }
            finally
            {
                // Reset here as well, so that an exception during the refill does not leave
                // selection events muted or the list permanently busy.
                _secimOlayiBaskila = false;
                _mesgul = false; btnGetir.Enabled = true;
            }
        }

        /// <summary>
        /// Reformats a server date as day.month.year hours:minutes; a string the current culture
        /// cannot parse is returned unchanged.
        /// </summary>
        private static string KisaTarih(string tarih)
        {
            DateTime dt;
            return DateTime.TryParse(tarih, out dt) ? dt.ToString("dd.MM.yyyy HH:mm") : tarih;
        }

        /// <summary>
        /// Builds the status line: the listed count, how many have no answers, the nickname with a
        /// role tag, and either the remaining daily quota or "unlimited" for moderators.
        /// </summary>
        private void DurumSatiriniYaz()
        {
            int cevapsiz = _sorular.FindAll(x => x.CevapSayisi == 0).Count;
            string hak = "";
            // The quota part appears only when the server sent kalan_soru; without it, only
            // moderators get the unlimited text and other users get nothing.
            if (_kalanSoru >= 0) hak = "  ·  Bugün kalan hakkınız: " + _kalanSoru + " soru, " + _kalanCevap + " cevap";
            else if (_moderator) hak = "  ·  Soru/cevap hakkınız: sınırsız";
            lblDurum.Text = _sorular.Count + " soru listelendi — " + cevapsiz + "'i cevaplanmamış.  ·  Takma adınız: " + _takmaAd + (_yonetici ? " (yönetici)" : (_moderator ? " (moderatör)" : "")) + hak;
        }

        /// <summary>
        /// Returns the question for the selected row, relying on the grid and _sorular sharing
        /// indexes; it returns null when nothing is selected.
        /// </summary>
        private SoruSatiri SeciliSoru()
        {
            if (grdSorular.SelectedRows.Count == 0) return null;
            int idx = grdSorular.SelectedRows[0].Index;
            // The bounds check covers a grid and list that have briefly fallen out of step, such
            // as during a refill.
            return idx >= 0 && idx < _sorular.Count ? _sorular[idx] : null;
        }

        /// <summary>
        /// Shows the selected question's header immediately, then fetches and draws its answers,
        /// dropping the result if another selection happened meanwhile.
        /// </summary>
        private async Task SecimDegistiAsync()
        {
            SoruSatiri s = SeciliSoru();
            if (s == null) return;
            // Only administrators see the question delete link; it is hidden again when a list
            // comes back empty.
            lnkSoruSil.Visible = _yonetici;
            lblBaslik.Text = s.Baslik;
            lblSoruMetin.Text = s.Metin;
            SoruDetayYerlesim();
            lblSoruAltAd.Text = s.TakmaAd;
            lblSoruAltRol.Text = RolEtiketi(s.Rol);
            lblSoruAltRol.ForeColor = RolRengi(s.Rol);
            lblSoruAlt.Text = "sordu · " + KisaTarih(s.Tarih) + " · " + s.CevapSayisi + " cevap";
            // PreferredWidth gives each label's text width, so the role tag sits 2 pixels after
            // the name and the info text 4 pixels after the role.
            lblSoruAltRol.Location = new Point(lblSoruAltAd.Left + lblSoruAltAd.PreferredWidth + 2, lblSoruAltAd.Top);
            lblSoruAlt.Location = new Point(lblSoruAltRol.Left + lblSoruAltRol.PreferredWidth + 4, lblSoruAltAd.Top);
            // Stored before the await, so a reload started during the answer fetch still preserves
            // this selection.
            _seciliSoruId = s.Id;
            // Each selection takes a new number; a later selection makes this one stale, and both
            // the error path and the success path below check it.
            long istek = ++_cevapIstekSayaci;
            // A question with no answers skips the network and draws the "no answers yet"
            // placeholder.
            if (s.CevapSayisi == 0) { _seciliCevaplar.Clear(); SecileninCevaplariniCiz(); return; }
            var yeniListe = new List<Tuple<long, string, string, string, bool, int>>();
            try
            {
                var govde = new JObject { ["action"] = "cevaplar", ["soru_id"] = s.Id };
                JObject json = await CagriAsync(govde);
                foreach (JToken j in (json["cevaplar"] as JArray ?? new JArray()))
                {
                    yeniListe.Add(Tuple.Create(
                        j["id"] != null ? j["id"].Value<long>() : 0,
                        (j["metin"] ?? "").ToString(),
                        (j["takma_ad"] ?? "").ToString(),
                        KisaTarih((j["tarih"] ?? "").ToString()),
                        j["onayli"] != null && j["onayli"].Value<int>() == 1,
                        j["rol"] != null ? j["rol"].Value<int>() : 0
                    ));
                }
            }
            catch (Exception ex)
            {
                // An error from a stale request is swallowed, so it cannot overwrite the status
                // line of a newer selection.
                if (istek == _cevapIstekSayaci)
                    lblDurum.Text = "Cevaplar alınamadı: " + ex.Message;
                return;
            }
            // The result is applied only if no newer selection started while awaiting, so answers
            // never land under the wrong question.
            if (istek != _cevapIstekSayaci) return;
            _seciliCevaplar.Clear();
            _seciliCevaplar.AddRange(yeniListe);
            SecileninCevaplariniCiz();
        }

        /// <summary>
        /// Rebuilds the answer panel from _seciliCevaplar; layout is suspended so that adding many
        /// cards lays them out once.
        /// </summary>
        private void SecileninCevaplariniCiz()
        {
            pnlCevaplar.SuspendLayout();
            // The old cards and their fonts are released before new ones are added, since each
            // card creates its own Font objects.
            CevapKartlariniBirak();
            if (_seciliCevaplar.Count == 0)
            {
                pnlCevaplar.Controls.Add(new Label
                {
                    Text = "Henüz cevap yok — ilk cevabı siz yazın.",
                    ForeColor = SolukMetin, AutoSize = true, Margin = new Padding(4, 10, 0, 0)
                });
                pnlCevaplar.ResumeLayout();
                return;
            }
            // Onaylı cevaplar en üstte.
            _seciliCevaplar.Sort((a, b) => b.Item5.CompareTo(a.Item5));
            foreach (var cv in _seciliCevaplar)
                pnlCevaplar.Controls.Add(CevapKarti(cv.Item1, cv.Item2, cv.Item3, cv.Item4, cv.Item5, cv.Item6));
            pnlCevaplar.ResumeLayout();
        }

        /// <summary>
        /// Removes every card from the panel and disposes them, along with each distinct font their
        /// child controls used, except the form's own font.
        /// </summary>
        private void CevapKartlariniBirak()
        {
            var eskiler = new List<Control>();
            var fontlar = new List<Font>();
            foreach (Control kart in pnlCevaplar.Controls)
            {
                eskiler.Add(kart);
                // Only the cards' direct children are inspected, which is where CevapKarti puts
                // its labels and links.
                foreach (Control k in kart.Controls)
                    if (!ReferenceEquals(k.Font, Font) && !fontlar.Contains(k.Font)) fontlar.Add(k.Font);
            }
            // The panel is cleared before disposal so that no disposed control stays in its
            // collection.
            pnlCevaplar.Controls.Clear();
            foreach (Control k in eskiler) k.Dispose();
            // Fonts are disposed after their controls, since a control could still paint with its
            // font until it is disposed.
            foreach (Font f in fontlar) f.Dispose();
        }

        /// <summary>
        /// Builds one answer card sized to its text: an optional approved banner, action links by
        /// role, the answer text, and a footer with the author, role tag and date.
        /// </summary>
        private Control CevapKarti(long cevapId, string metin, string yazan, string tarih, bool onayli, int rol)
        {
            // The width follows the panel, less 8 for margins and scrollbar, but never goes below
            // 300; a 600-wide panel gives 592 and a text width of 572.
            int genislik = Math.Max(300, pnlCevaplar.ClientSize.Width - 8);
            int metinGenisligi = genislik - 20;
            // Approved cards reserve 24 pixels at the top for the banner; others start the text at
            // 8.
            int baslikYuksekligi = onayli ? 24 : 8;
            int metinYuksekligi = TextRenderer.MeasureText(metin ?? "", this.Font,
                new Size(metinGenisligi, int.MaxValue), TextFormatFlags.WordBreak).Height;
            // The inner height is at least 66. For example, an approved card with text 34 high
            // gives 24+34+8=66, and the card is 88 tall including the 22-pixel footer band.
            int kartIcYuk = Math.Max(66, baslikYuksekligi + metinYuksekligi + 8);

            var kart = new Panel
            {
                Width = genislik, Height = kartIcYuk + 22,
                BackColor = onayli ? OnayZemin : Color.FromArgb(248, 250, 252),
                Margin = new Padding(2, 2, 2, 6)
            };
            // The border is drawn on every paint in the approved green or the neutral edge colour,
            // captured from onayli.
            kart.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, kart.ClientRectangle, onayli ? OnayYesili : KenarRengi, ButtonBorderStyle.Solid);
            // Approved cards get a banner instead of an approve link, so an approved answer can
            // never be approved again from here.
            if (onayli)
            { kart.Controls.Add(new Label { Text = "✔ ONAYLI CEVAP", ForeColor = OnayYesili, Font = new Font("Segoe UI", 8f, FontStyle.Bold), Location = new Point(10, 6), AutoSize = true }); }
            else if (_moderator)
            {
                // Sağ üst köşeli linkler: Onayla (moderatör+), Sil (yönetici)— hizalı sağa yaslanır.
                var lnkOnayla = new LinkLabel 
                { 
                    Text = "Onayla", 
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold), 
                    Location = new Point(kart.Width - (_yonetici ? 110 : 66), 6), 
                    AutoSize = true, 
                    Anchor = AnchorStyles.Top | AnchorStyles.Right 
                };
                // Approving reloads the whole list, which redraws this card as approved and
                // updates the Durum column.
                lnkOnayla.LinkClicked += async (s, e) => await CevapOnaylaAsync(cevapId);
                kart.Controls.Add(lnkOnayla);
            }
            // The Sil link is added for administrators whether or not the answer is approved; the
            // Onayla link above moves left to 110 from the edge to leave room for it.
            if (_yonetici)
            {
                var lnkSil = new LinkLabel 
                { 
                    Text = "Sil", LinkColor = Color.Firebrick, 
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold), 
                    Location = new Point(kart.Width - 40, 6), 
                    AutoSize = true, 
                    Anchor = AnchorStyles.Top | AnchorStyles.Right 
                };
                lnkSil.LinkClicked += async (s, e) => await CevapSilAsync(cevapId);
                kart.Controls.Add(lnkSil);
            }
            // The text label gets the measured size rather than AutoSize, so long answers wrap
            // within metinGenisligi.
            kart.Controls.Add(new Label { Text = metin, ForeColor = KoyuMetin, Location = new Point(10, baslikYuksekligi), Size = new Size(metinGenisligi, metinYuksekligi) });
            // The footer starts at kartIcYuk, in the band between the text area and the card's
            // bottom edge.
            var lblYazan = new Label { Text = yazan, ForeColor = SolukMetin, Font = new Font("Segoe UI", 8f, FontStyle.Bold), Location = new Point(10, kartIcYuk), AutoSize = true };
            kart.Controls.Add(lblYazan);
            var lblRol = new Label { Text = RolEtiketi(rol), ForeColor = RolRengi(rol), Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Location = new Point(10 + lblYazan.PreferredWidth + 2, kartIcYuk), AutoSize = true };
            kart.Controls.Add(lblRol);
            kart.Controls.Add(new Label { Text = "· " + tarih, ForeColor = SolukMetin, Font = new Font("Segoe UI", 8f), Location = new Point(lblRol.Left + lblRol.PreferredWidth + 4, kartIcYuk), AutoSize = true });
            return kart;
        }

        /// <summary>
        /// Asks the server to approve an answer and then reloads the list; any failure, including a
        /// server refusal, is shown in a warning box.
        /// </summary>
        private async Task CevapOnaylaAsync(long cevapId)
        {
            try
            {
                await CagriAsync(new JObject { ["action"] = "onayla", ["cevap_id"] = cevapId });
                await SorulariGetirAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Onaylama", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Deletes the selected question after a Yes on the confirmation showing its title, then
        /// reloads; the reload then selects the first row, since the remembered id is gone.
        /// </summary>
        private async Task SoruSilAsync()
        {
            SoruSatiri s = SeciliSoru();
            if (s == null) return;
            if (MessageBox.Show("Bu soru ve TÜM cevapları kalıcı olarak silinecek:\n\n\"" + s.Baslik + "\"\n\nEmin misiniz?",
                    "Soruyu Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                await CagriAsync(new JObject { ["action"] = "soru_sil", ["soru_id"] = s.Id });
                await SorulariGetirAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Soruyu Sil", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Deletes a single answer after a Yes on the confirmation, then reloads, and the reload
        /// keeps the current question selected.
        /// </summary>
        private async Task CevapSilAsync(long cevapId)
        {
            if (MessageBox.Show("Bu cevap kalıcı olarak silinecek. Emin misiniz?", "Cevabı Sil",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                await CagriAsync(new JObject { ["action"] = "cevap_sil", ["cevap_id"] = cevapId });
                await SorulariGetirAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Cevabı Sil", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Blocks a new question only when the server reported zero remaining; -1 (no count) lets
        /// the request through for the server to decide.
        /// </summary>
        private async Task SoruSorAsync()
        {
            if (_kalanSoru == 0)
            {
                MessageBox.Show("Bugünkü soru hakkınız doldu (günde 5 soru). Yarın tekrar sorabilirsiniz.", "Soru Sor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string baslik, metin;
            if (!SoruPenceresiGoster(out baslik, out metin)) return;
            // Title and body are checked together, joined by a newline so that a match cannot run
            // across the join.
            string hassas = HassasVeriBul(baslik + "\n" + metin);
            if (hassas != null)
            {
                MessageBox.Show("Gönderim durduruldu: metinde " + hassas + " görünüyor.\nBurada yazdıklarınız herkese açıktır — bu bilgiyi çıkarıp tekrar deneyin.",
                    "Hassas Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                await CagriAsync(new JObject { ["action"] = "soru_ekle", ["baslik"] = baslik, ["metin"] = metin });
                await SorulariGetirAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Soru Sor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the ask dialog until both trimmed fields have at least 10 characters or the user
        /// cancels; on cancel both outputs are null.
        /// </summary>
        private bool SoruPenceresiGoster(out string baslik, out string metin)
        {
            using (var f = new Form
            {
                Text = "Soru Sor", ClientSize = new Size(520, 300), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent
            })
            {
                f.Controls.Add(new Label { Text = "Başlık:", Location = new Point(12, 12), AutoSize = true });
                var sayacBaslik = new Label
                {
                    Text = "0 / 150", ForeColor = SolukMetin, TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(358, 12), Size = new Size(150, 15)
                };
                f.Controls.Add(sayacBaslik);
                var kutuBaslik = new TextBox { Location = new Point(12, 32), Size = new Size(496, 23), MaxLength = 150 };
                kutuBaslik.TextChanged += (s, e) => sayacBaslik.Text = kutuBaslik.TextLength + " / 150";
                f.Controls.Add(new Label { Text = "Sorunuz:", Location = new Point(12, 64), AutoSize = true });
                var sayacMetin = new Label
                {
                    Text = "0 / 2000", ForeColor = SolukMetin, TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(358, 64), Size = new Size(150, 15)
                };
                f.Controls.Add(sayacMetin);
                var kutuMetin = new TextBox { Multiline = true, Location = new Point(12, 84), Size = new Size(496, 130), ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
                kutuMetin.TextChanged += (s, e) => sayacMetin.Text = kutuMetin.TextLength + " / 2000";
                f.Controls.Add(new Label { Text = "⚠ Yazdıklarınız tüm kullanıcılara açıktır; şifre/API anahtarı/kişisel bilgi paylaşmayın.", ForeColor = Color.FromArgb(154, 52, 18), Location = new Point(12, 222), Size = new Size(496, 18) });
                var btn = new Button { Text = "Gönder", DialogResult = DialogResult.OK, Location = new Point(398, 252), Size = new Size(110, 32), BackColor = Color.ForestGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                f.Controls.Add(kutuBaslik);
                f.Controls.Add(kutuMetin);
                f.Controls.Add(btn);
                f.AcceptButton = btn;
                // The same form instance is shown again, so the user's text stays in the boxes
                // after the length warning.
                while (true)
                {
                    // Any close other than the Gönder button ends the loop with false.
                    if (f.ShowDialog(this) != DialogResult.OK) { baslik = metin = null; return false; }
                    baslik = (kutuBaslik.Text ?? "").Trim();
                    metin = (kutuMetin.Text ?? "").Trim();
                    // Both lengths are measured after trimming, so whitespace padding does not
                    // count towards the 10-character minimum.
                    if (baslik.Length >= 10 && metin.Length >= 10) return true;
                    MessageBox.Show("Başlık ve soru metni en az 10 karakter olmalı.", "Soru Sor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Posts an answer to the selected question after the quota, length and sensitive-data
        /// checks, then reloads the list.
        /// </summary>
        private async Task CevapGonderAsync()
        {
            SoruSatiri s = SeciliSoru();
            if (s == null) return;
            // As with questions, only an explicit 0 from the server blocks sending here.
            if (_kalanCevap == 0)
            {
                MessageBox.Show("Bugünkü cevap hakkınız doldu (günde 10 cevap). Yarın devam edebilirsiniz.", "Cevap Gönder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string metin = (txtCevap.Text ?? "").Trim();
            if (metin.Length < 10)
            {
                MessageBox.Show("Cevap en az 10 karakter olmalı.", "Cevap Gönder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string hassas = HassasVeriBul(metin);
            if (hassas != null)
            {
                MessageBox.Show("Gönderim durduruldu: metinde " + hassas + " görünüyor.\nBurada yazdıklarınız herkese açıktır — bu bilgiyi çıkarıp tekrar deneyin.",
                    "Hassas Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Disabled for the whole request, so a double click cannot post the same answer twice;
            // finally turns it back on.
            btnCevapGonder.Enabled = false;
            try
            {
                await CagriAsync(new JObject { ["action"] = "cevap_ekle", ["soru_id"] = s.Id, ["metin"] = metin });
                // Cleared only after the server accepts the answer, so a failed send keeps the
                // user's text.
                txtCevap.Clear();
                await SorulariGetirAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cevap Gönder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { btnCevapGonder.Enabled = true; }
        }

        // --- HASSAS VERİ DENETİMİ ------------------------------------
        internal static string HassasVeriBul(string metin)
        {
            // Returns a description of the first kind of sensitive data found, checked in the
            // order below, or null if none is found; blank input is null.
            if (string.IsNullOrWhiteSpace(metin)) return null;
            // Matches the 8-4-4-4-12 hex-group GUID layout as a whole word.
            if (System.Text.RegularExpressions.Regex.IsMatch(metin,
                @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b"))
                return "API anahtarına benzeyen bir değer (GUID)";
            // Any run of 24 or more hex digits as a whole word is treated as a key; shorter hex
            // runs pass.
            if (System.Text.RegularExpressions.Regex.IsMatch(metin, @"\b[0-9a-fA-F]{24,}\b"))
                return "API anahtarına benzeyen uzun bir değer";
            // Catches a label followed by ":" or "=" and a value, ignoring case, such as
            // "password: abc123"; the label alone without a value does not match.
            if (System.Text.RegularExpressions.Regex.IsMatch(metin,
                @"(şifre|sifre|parola|password|secret|api\s*key)\s*[:=]\s*\S+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return "şifre/anahtar bilgisi";
            if (System.Text.RegularExpressions.Regex.IsMatch(metin,
                @"\b[\w\.\-]+@[\w\-]+\.\w{2,}\b"))
                return "bir e-posta adresi";
            // TR followed by exactly 24 digits with no spaces; IBANs written in spaced groups do
            // not match.
            if (System.Text.RegularExpressions.Regex.IsMatch(metin, @"\bTR\d{24}\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return "bir IBAN";
            // Mobile-style numbers: an optional 0, then 5 and two digits, then groups of 3, 2 and
            // 2 with optional spaces or dashes, such as "0532 123 45 67".
            if (System.Text.RegularExpressions.Regex.IsMatch(metin,
                @"\b0?5\d{2}[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}\b"))
                return "bir telefon numarası";
            // No pattern matched, so callers go on to send.
            return null;
        }
    }
}
