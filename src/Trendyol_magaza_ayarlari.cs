/*
 * Shows a WinForms screen listing stores gathered from TrendyolSiparisCek and from each
 * PazaryeriSoruKaynaklari.Hepsi source. Each store has three boolean settings next to its mobile
 * access key, and every change is written through TrendyolSorularDb.AyarYaz. YukleAsync runs when
 * the form is first shown and on refresh; it collects stores, keys from MobilKopruServisi and
 * stored settings, then rebuilds the grid with each row's Tag holding its AyarSatiri. Single
 * checkbox edits are committed and saved one row at a time, while the "Tümü" boxes rewrite one
 * column for all rows and save on a worker thread. The _calisiyor flag keeps a load and a bulk
 * update from overlapping, _tabloDoluyor mutes saving while code writes cells, and the key buttons
 * act on the current row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Opencart_Pazaryeri_Entegrasyonu.Services;
using static Opencart_Pazaryeri_Entegrasyonu.Services.TrendyolSorularDb;
using static Opencart_Pazaryeri_Entegrasyonu.Services.MobilKopruServisi;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Mağaza bazında soru-cevap ayarları ve mobil uygulama erişim anahtarları ekranı.
    /// </summary>
    public class Trendyol_magaza_ayarlari : Form
    {
        /// <summary>
        /// Columns are created and looked up by the S_ constants below, and each row's Tag holds
        /// the AyarSatiri it was built from.
        /// </summary>
        private DataGridView dgv;
        private Label lblDurum;
        private Label lblBilgi;
        private Panel    _ustSerit;          // açıklama + «Tümü» kutuları + anahtar düğmeleri
        private FlowLayoutPanel _dugmeSeridi;
        private Button   btnAnahtar;
        private Button   btnKopyala;
        private Button   btnYenileAnahtar;
        private Button   btnIptal;
        private Button   btnTazele;
        private Button   btnSina;
        /// <summary>
        /// These boxes start checked and are not updated from loaded rows; code only resets them
        /// when a bulk update is refused or cancelled.
        /// </summary>
        private CheckBox chkHepsiListede, chkHepsiOtomatik, chkHepsiOnay;

        /// <summary>
        /// Set by YukleAsync and HepsineUygulaAsync for their whole run. While it is set,
        /// YukleAsync returns at once and a bulk update is refused.
        /// </summary>
        private bool _calisiyor;
        /// <summary>
        /// True while code itself writes cells, so the CellValueChanged handler does not call
        /// SatiriKaydet for each programmatic write.
        /// </summary>
        private bool _tabloDoluyor;

        /// <summary>
        /// One store as shown in one grid row. Kaynak and Magaza are filled only for stores that
        /// come from PazaryeriSoruKaynaklari.Hepsi, and BaglantiyiSinaAsync uses a null Kaynak to
        /// tell the other rows apart.
        /// </summary>
        private sealed class AyarSatiri
        {
            public string Pazaryeri;
            public string GorunenPazaryeri;
            public string MagazaId;
            public string MagazaAdi;
            public IPazaryeriSoruKaynagi Kaynak;      // soru kaynağı olan pazaryeri (Trendyol satırlarında yok)
            public SoruMagazasi          Magaza;
            /// <summary>
            /// Falls back to MagazaId when the name is blank, so a MagazaAdi of "  " shows the id
            /// instead.
            /// </summary>
            public string Ad
            {
                get { return string.IsNullOrWhiteSpace(MagazaAdi) ? MagazaId : MagazaAdi; }
            }
            /// <summary>
            /// Key under which this store's settings are looked up in TumAyarlariOku's result and
            /// written as MagazaAyar.MagazaId, built from both Pazaryeri and MagazaId.
            /// </summary>
            public string AyarAnahtari
            {
                get { return PazaryeriSoruKaynaklari.AyarAnahtari(Pazaryeri, MagazaId); }
            }
        }

        /// <summary>
        /// Replaced as a whole on each load, in the same order as the grid rows are added.
        /// </summary>
        private List<AyarSatiri> _magazalar = new List<AyarSatiri>();
        /// <summary>
        /// Emptied when fetching keys fails, so every row then shows "—" in the key column.
        /// </summary>
        private List<Anahtar> _anahtarlar = new List<Anahtar>();

        /// <summary>
        /// Each name both creates a column and indexes its cells, so one change here keeps both in
        /// step.
        /// </summary>
        private const string S_PAZARYERI = "pazaryeri";
        private const string S_MAGAZA    = "magaza";
        private const string S_LISTEDE   = "listede";
        private const string S_OTOMATIK  = "otomatik";
        private const string S_ONAY      = "onay";
        private const string S_ANAHTAR   = "anahtar";
        private const string S_TELEFON   = "telefon";

        /// <summary>
        /// Builds the controls synchronously. Loading waits for Shown so the window appears first
        /// and the top strip is sized against the real client width.
        /// </summary>
        public Trendyol_magaza_ayarlari()
        {
            Text = "Mağaza Ayarları — Soru Cevaplama";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1180;
            Height = 660;
            MinimumSize = new Size(960, 520);

            ArayuzKur();

            // Async void event handler; YukleAsync catches its own exceptions, so none escape
            // here.
            Shown += async (s, e) => { UstSeridiBoyutla(); await YukleAsync().ConfigureAwait(true); };
        }

        private void ArayuzKur()
        {
            // EditOnEnter starts editing a checkbox cell on the first click, and the dirty-state
            // handler below turns that click into a saved value.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            };

            // Column order must match the argument order of Rows.Add in YukleAsync.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_PAZARYERI, HeaderText = "Pazaryeri", ReadOnly = true, FillWeight = 70 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_MAGAZA, HeaderText = "Mağaza", ReadOnly = true, FillWeight = 150 });
            // The three checkbox columns are the only editable ones; the text columns are
            // read-only.
            dgv.Columns.Add(new DataGridViewCheckBoxColumn { Name = S_LISTEDE, HeaderText = "Listemizde olmayan ürüne de cevap üret", FillWeight = 120 });
            dgv.Columns.Add(new DataGridViewCheckBoxColumn { Name = S_OTOMATIK, HeaderText = "Soru gelince cevabı otomatik üret", FillWeight = 110 });
            dgv.Columns.Add(new DataGridViewCheckBoxColumn { Name = S_ONAY, HeaderText = "Soruyu mağaza sahibinin telefonuna gönder", FillWeight = 110 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_ANAHTAR, HeaderText = "Erişim Anahtarı", ReadOnly = true, FillWeight = 120 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = S_TELEFON, HeaderText = "Telefon", ReadOnly = true, FillWeight = 55 });

            // Onay kutusu değişir değişmez o satırın ayarı kaydedilir
            dgv.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Committing as soon as the cell is dirty makes CellValueChanged fire on the click
                // itself; without this, a checkbox change would only be saved after focus leaves
                // the cell.
                if (dgv.IsCurrentCellDirty) dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            dgv.CellValueChanged += (s, e) =>
            {
                // A row index of -1 is the header. Writes made while the table is being filled or
                // bulk-updated are not saved here.
                if (_tabloDoluyor || e.RowIndex < 0) return;
                SatiriKaydet(e.RowIndex);
            };

            // The Fill grid is added before the Top and Bottom controls so that WinForms dock
            // layout gives it only the space they leave.
            Controls.Add(dgv);

            // The height of 118 is only a starting value; UstSeridiBoyutla recomputes it from the
            // label text and the button strip.
            _ustSerit = new Panel
            {
                Dock = DockStyle.Top, Height = 118,
            };

            lblBilgi = new Label
            {
                Dock = DockStyle.Top, Height = 46, AutoSize = false, Padding = new Padding(8, 6, 8, 0), ForeColor = Color.FromArgb(90, 90, 90),
                Text = "Her mağaza için yapay zekanın nasıl davranacağını burada belirlersiniz. Tüm ayarlar varsayılan olarak açıktır; istemediğiniz mağazada kapatın.\r\n" +
                       "\"Erişim Anahtarı\" mağaza sahibine verilir; sahip mobil uygulamaya girip kendi sorularını görüp cevaplar. Telefona gönderme kapalıysa o mağazanın yeni soruları sahibine hiç gitmez.\r\n" +
                       "\"Otomatik onay\" (cevabın mağaza sahibi okumadan gitmesi) bu ekranda değil; mağaza sahibi telefonundan açıp kapatır.",
            };

            // With AutoSize and WrapContents, the strip wraps its buttons onto more rows on a
            // narrow form and grows taller. SizeChanged then feeds the new height into
            // UstSeridiBoyutla.
            var serit = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                Padding = new Padding(6, 2, 6, 4),
            };
            _dugmeSeridi = serit;

            // "Tümü" şeridi
            serit.Controls.Add(new Label { Text = "Tümü:", AutoSize = true, Margin = new Padding(2, 9, 4, 0), Font = new Font(Font, FontStyle.Bold) });

            // These handlers use Click, not CheckedChanged. When Click fires, Checked already
            // holds the new state, and code that sets Checked to undo a change does not raise
            // Click again.
            chkHepsiListede = new CheckBox { Text = "listede olmayana da üret", AutoSize = true, Checked = true, Margin = new Padding(2, 8, 10, 0) };
            chkHepsiListede.Click += async (s, e) => await HepsineUygulaAsync(S_LISTEDE, chkHepsiListede.Checked).ConfigureAwait(true);
            serit.Controls.Add(chkHepsiListede);

            chkHepsiOtomatik = new CheckBox { Text = "otomatik üret", AutoSize = true, Checked = true, Margin = new Padding(2, 8, 10, 0) };
            chkHepsiOtomatik.Click += async (s, e) => await HepsineUygulaAsync(S_OTOMATIK, chkHepsiOtomatik.Checked).ConfigureAwait(true);
            serit.Controls.Add(chkHepsiOtomatik);

            chkHepsiOnay = new CheckBox { Text = "telefona gönder", AutoSize = true, Checked = true, Margin = new Padding(2, 8, 16, 0) };
            chkHepsiOnay.Click += async (s, e) => await HepsineUygulaAsync(S_ONAY, chkHepsiOnay.Checked).ConfigureAwait(true);
            serit.Controls.Add(chkHepsiOnay);

            btnAnahtar = new Button { Text = "Anahtar Üret", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            // False asks for a new key; the renew button passes true and asks for confirmation
            // first.
            btnAnahtar.Click += async (s, e) => await AnahtarUretAsync(false).ConfigureAwait(true);
            serit.Controls.Add(btnAnahtar);

            btnKopyala = new Button { Text = "Bilgileri Kopyala", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            btnKopyala.Click += (s, e) => BilgileriKopyala();
            serit.Controls.Add(btnKopyala);

            btnYenileAnahtar = new Button { Text = "Anahtarı Yenile", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            btnYenileAnahtar.Click += async (s, e) => await AnahtarUretAsync(true).ConfigureAwait(true);
            serit.Controls.Add(btnYenileAnahtar);

            btnIptal = new Button { Text = "Anahtarı İptal Et", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ForeColor = Color.FromArgb(160, 0, 0), Margin = new Padding(2, 3, 6, 0) };
            btnIptal.Click += async (s, e) => await AnahtarIptalAsync().ConfigureAwait(true);
            serit.Controls.Add(btnIptal);

            btnTazele = new Button { Text = "Tazele", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            btnTazele.Click += async (s, e) => await YukleAsync().ConfigureAwait(true);
            serit.Controls.Add(btnTazele);

            btnSina = new Button { Text = "Soru Bağlantısını Sına", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(2, 3, 6, 0) };
            btnSina.Click += async (s, e) => await BaglantiyiSinaAsync().ConfigureAwait(true);
            serit.Controls.Add(btnSina);

            // Both children dock Top. Because the label is added last, it is laid out first and
            // sits above the button strip.
            _ustSerit.Controls.Add(serit);
            _ustSerit.Controls.Add(lblBilgi);
            Controls.Add(_ustSerit);

            // Keeps the strip's height in step with both the button wrapping and the form width.
            serit.SizeChanged += (s, e) => UstSeridiBoyutla();
            Resize += (s, e) => UstSeridiBoyutla();

            lblDurum = new Label { Dock = DockStyle.Bottom, Height = 24, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0), Text = "Hazır." };
            Controls.Add(lblDurum);
        }

        /// <summary>
        /// Measures the info text with word wrap at the client width minus the label's horizontal
        /// padding, with a floor of 100 px. The label height is the text height plus vertical
        /// padding plus 6, at least 46. For example, a width of 1164 gives a wrap width of 1148,
        /// and text measuring 60 px gives 60+6+6=72. The outer panel then becomes label height plus
        /// button strip height.
        /// </summary>
        private void UstSeridiBoyutla()
        {
            try
            {
                // Returns early when any of these parts is missing or the form is disposed, since
                // resize events can arrive at such times.
                if (_ustSerit == null || lblBilgi == null || _dugmeSeridi == null || IsDisposed) return;
                int genislik = Math.Max(100, ClientSize.Width - lblBilgi.Padding.Horizontal);
                var metin = lblBilgi.Text;
                var olcu  = TextRenderer.MeasureText(metin, lblBilgi.Font, new Size(genislik, int.MaxValue), TextFormatFlags.WordBreak);
                int yeni  = Math.Max(46, olcu.Height + lblBilgi.Padding.Vertical + 6);
                if (lblBilgi.Height != yeni) lblBilgi.Height = yeni;
                int anaSerisi = lblBilgi.Height + _dugmeSeridi.Height;
                if (_ustSerit.Height != anaSerisi) _ustSerit.Height = anaSerisi;
            }
            catch { }
        }

        // ───────────────────────────────────────────────────────────────
        // Veri

        private async System.Threading.Tasks.Task YukleAsync()
        {
            // A second call during a load does nothing. This covers "Tazele" clicks while loading
            // and reloads requested by the key actions during a bulk update.
            if (_calisiyor) return;
            _calisiyor = true;
            try
            {
                lblDurum.Text = "Mağazalar okunuyor...";

                // Rows are collected in locals; names of sources that failed are collected for the
                // summary line.
                var magazalar = new List<AyarSatiri>();
                var alinamayanlar = new List<string>();

                // Trendyol
                try
                {
                    var api = new TrendyolSiparisCek();
                    foreach (var s in await api.MagazalariGetirAsync(GlobalSettings.Token).ConfigureAwait(true))
                    {
                        // Entries with no SellerId are skipped, and the id is trimmed before use.
                        if (s == null || string.IsNullOrWhiteSpace(s.SellerId)) continue;
                        magazalar.Add(new AyarSatiri { Pazaryeri = "trendyol", GorunenPazaryeri = "Trendyol", MagazaId = s.SellerId.Trim(), MagazaAdi = s.MagazaAdi });
                    }
                }
                catch { alinamayanlar.Add("Trendyol"); }

                // Stores from these sources keep their source and store object so the connection
                // test can query them later.
                foreach (var p in PazaryeriSoruKaynaklari.Hepsi)
                {
                    try
                    {
                        foreach (var m in await p.MagazalariGetirAsync(System.Threading.CancellationToken.None).ConfigureAwait(true))
                            magazalar.Add(new AyarSatiri { Pazaryeri = p.Pazaryeri, GorunenPazaryeri = p.GorunenAd, MagazaId = m.MagazaId, MagazaAdi = m.MagazaAdi, Kaynak = p, Magaza = m });
                    }
                    catch { alinamayanlar.Add(p.GorunenAd); }
                }
                _magazalar = magazalar;

                try
                {
                    // A failed key fetch does not stop the load; the grid is still filled, with no
                    // keys matched.
                    var anahtarlar = await MobilKopruServisi.AnahtarlariGetirAsync().ConfigureAwait(true);
                    _anahtarlar = anahtarlar;
                }
                catch (Exception ex)
                {
                    _anahtarlar = new List<Anahtar>();
                    lblDurum.Text = "Anahtarlar alınamadı: " + ex.Message;
                }

                // Ayarlar arka planda okunur; tablonun doldurulması UI'da kalır.
                var ayarlar = await System.Threading.Tasks.Task.Run(() => TrendyolSorularDb.TumAyarlariOku()).ConfigureAwait(true);

                // Saving is muted while rows are added, so filling the checkbox cells does not
                // write settings back.
                _tabloDoluyor = true;
                dgv.Rows.Clear();
                foreach (var m in _magazalar)
                {
                    // The "" fallback avoids passing a null key to TryGetValue. A store with no
                    // stored settings gets a fresh MagazaAyar carrying only its key.
                    if (!ayarlar.TryGetValue(m.AyarAnahtari ?? "", out var a))
                        a = new MagazaAyar { MagazaId = m.AyarAnahtari };

                    var ait = AnahtariBul(m);

                    // Kendi anahtarı olmayan mağaza üyelik anahtarıyla bağlı olabilir
                    var uyelik = ait == null ? UyelikAnahtari() : null;
                    // The key column shows the store's own ApiKey, else "Üyelik anahtarı" when a
                    // membership key is active, else "—". The "—" text is also the marker
                    // SatirGorunumu and the count below test for, so changing it here means
                    // changing them too.
                    int i = dgv.Rows.Add(m.GorunenPazaryeri, m.Ad, a.ListedeYoksaUret, a.OtomatikUret, a.OtomatikOnayaGonder, ait != null ? ait.ApiKey : (uyelik != null ? "Üyelik anahtarı" : "—"), ait != null ? ait.CihazSayisi.ToString() : (uyelik != null ? uyelik.CihazSayisi.ToString() : ""));
                    // The Tag links the row back to its store for SatirdanAyar, SatiriKaydet and
                    // SeciliMagaza.
                    dgv.Rows[i].Tag = m;
                    SatirGorunumu(i);
                }
                _tabloDoluyor = false;

                // Counts rows whose key text is not "—", so rows covered by a membership key count
                // as keyed. With 5 stores, 2 own keys and an active membership key, the count is
                // 5.
                int anahtarli = dgv.Rows.Cast<DataGridViewRow>().Count(r => (r.Cells[S_ANAHTAR].Value?.ToString() ?? "—") != "—");
                lblDurum.Text = _magazalar.Count + " mağaza — " + anahtarli + " tanesinin anahtarı var."
                    + (alinamayanlar.Count > 0 ? "  (" + string.Join(", ", alinamayanlar) + " mağazaları alınamadı)" : "");
            }
            catch (Exception ex)
            {
                // Clears the mute flag in case the exception was thrown while rows were being
                // added.
                _tabloDoluyor = false;
                lblDurum.Text = "Yüklenemedi: " + ex.Message;
            }
            finally { _calisiyor = false; }
        }

        /// <summary>
        /// Colors the store name dark orange when the key column holds "—" and black otherwise. It
        /// runs after each row is added and after each single-row save.
        /// </summary>
        private void SatirGorunumu(int satir)
        {
            if (satir < 0 || satir >= dgv.Rows.Count) return;
            var row = dgv.Rows[satir];
            bool anahtarsiz = (row.Cells[S_ANAHTAR].Value?.ToString() ?? "—") == "—";
            row.Cells[S_MAGAZA].Style.ForeColor = anahtarsiz ? Color.FromArgb(180, 110, 0) : Color.Black;
        }

        /// <summary>
        /// Reads the three checkbox cells into a MagazaAyar; any value that is not a bool, such as
        /// null, counts as false. It returns null when the row's Tag is not an AyarSatiri, and the
        /// bulk path skips such entries.
        /// </summary>
        private MagazaAyar SatirdanAyar(int satir)
        {
            var m = dgv.Rows[satir].Tag as AyarSatiri;
            if (m == null) return null;
            var r = dgv.Rows[satir];
            return new MagazaAyar
            {
                MagazaId = m.AyarAnahtari,
                ListedeYoksaUret = r.Cells[S_LISTEDE].Value is bool && (bool)r.Cells[S_LISTEDE].Value,
                OtomatikUret = r.Cells[S_OTOMATIK].Value is bool && (bool)r.Cells[S_OTOMATIK].Value,
                OtomatikOnayaGonder = r.Cells[S_ONAY].Value is bool && (bool)r.Cells[S_ONAY].Value,
            };
        }

        /// <summary>
        /// Saves one row synchronously on the UI thread right after a checkbox change, and reports
        /// the result in the status line.
        /// </summary>
        private void SatiriKaydet(int satir)
        {
            var m = dgv.Rows[satir].Tag as AyarSatiri;
            if (m == null) return;
            var a = SatirdanAyar(satir);
            SatirGorunumu(satir);
            try
            {
                TrendyolSorularDb.AyarYaz(a);
                lblDurum.Text = m.GorunenPazaryeri + " / " + m.Ad + " ayarı kaydedildi.";
            }
            catch (Exception ex) { lblDurum.Text = "Ayar kaydedilemedi: " + ex.Message; }
        }

        private async System.Threading.Tasks.Task HepsineUygulaAsync(string sutun, bool deger)
        {
            // Picks the "Tümü" box that started the action; any column other than the first two
            // maps to the phone-sending box.
            var sahip = sutun == S_LISTEDE ? chkHepsiListede : sutun == S_OTOMATIK ? chkHepsiOtomatik : chkHepsiOnay;
            // Click has already toggled the box, so refusing during a load flips it back to its
            // previous state.
            if (_calisiyor) { sahip.Checked = !deger; lblDurum.Text = "Liste yüklenirken toplu ayar değiştirilemez; yükleme bitince yeniden deneyin."; return; }
            // Only turning phone sending off asks for confirmation, with No as the default. On any
            // answer but Yes the box goes back to checked, the state it had before the click.
            if (sutun == S_ONAY && !deger && MessageBox.Show(this,
                "Bütün mağazalarda soruların mağaza sahibinin telefonuna gönderilmesi KAPATILACAK." + Environment.NewLine + Environment.NewLine +
                "Bundan sonra gelen yeni sorular hiçbir mağaza sahibine gitmez; cevap süresi dolabilir." + Environment.NewLine + Environment.NewLine +
                "Amacınız cevabın mağaza sahibi okumadan gitmesini (otomatik onay) durdurmaksa bu ayar o değil: otomatik onayı mağaza sahibi telefonundan kapatır." + Environment.NewLine + Environment.NewLine +
                "Devam edilsin mi?", "Telefona Gönderme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { sahip.Checked = true; lblDurum.Text = "Telefona gönderme ayarı değiştirilmedi."; return; }

            _calisiyor = true;
            // The parent is the button strip; it is disabled during the save so no other top
            // button can start work meanwhile.
            var serit = sahip.Parent;
            try
            {
                // Eski değerler saklanır; kaydedilemeyen satırlar bunlara döndürülür
                var eskiliste = new List<object>();
                _tabloDoluyor = true;
                // Each row's old value is stored at the same index before the new value is
                // written, with saving muted.
                foreach (DataGridViewRow r in dgv.Rows) { eskiliste.Add(r.Cells[sutun].Value); r.Cells[sutun].Value = deger; }
                _tabloDoluyor = false;

                // Yazılacak ayarlar UI iş parçacığında toplanır, kayıt arka planda yapılır
                var yazilacak = new List<MagazaAyar>();
                // Entry i of this list belongs to row i, which lets the failed indexes below map
                // straight back to grid rows.
                for (int i = 0; i < dgv.Rows.Count; i++) yazilacak.Add(SatirdanAyar(i));

                dgv.Enabled = false;
                if (serit != null) serit.Enabled = false;
                lblDurum.Text = "Ayarlar kaydediliyor...";
                var hatalilar = new List<int>();
                string ilkHata = null;
                // The worker writes the settings one by one, records each failed index, and keeps
                // only the first error message. Both lists are read only after the await returns.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < yazilacak.Count; i++)
                    {
                        if (yazilacak[i] == null) continue;
                        try { TrendyolSorularDb.AyarYaz(yazilacak[i]); }
                        catch (Exception ex) { hatalilar.Add(i); if (ilkHata == null) ilkHata = ex.Message; }
                    }
                }).ConfigureAwait(true);
                // The form may have been closed while the worker ran.
                if (IsDisposed) return;
                // The success text counts all rows, including any skipped because their Tag was
                // missing.
                if (hatalilar.Count == 0) { lblDurum.Text = dgv.Rows.Count + " mağazanın ayarı güncellendi."; return; }
                _tabloDoluyor = true;
                foreach (var i in hatalilar)
                    if (i < dgv.Rows.Count && i < eskiliste.Count) dgv.Rows[i].Cells[sutun].Value = eskiliste[i];
                _tabloDoluyor = false;
                lblDurum.Text = hatalilar.Count + " mağazanın ayarı KAYDEDİLEMEDİ (kutuları eski haline döndü), " + (dgv.Rows.Count - hatalilar.Count) + " mağaza güncellendi: " + ilkHata;
                MessageBox.Show(this, hatalilar.Count + " mağazanın ayarı kaydedilemedi; o satırların kutuları eski değerine döndürüldü." + Environment.NewLine + Environment.NewLine + ilkHata, "Ayar kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                _tabloDoluyor = false;
                if (!IsDisposed) lblDurum.Text = "Ayarlar kaydedilemedi: " + ex.Message;
            }
            finally
            {
                // Runs on every path, so the grid and strip are re-enabled and loads are allowed
                // again even after an early return.
                _calisiyor = false;
                if (!IsDisposed)
                {
                    dgv.Enabled = true;
                    if (serit != null) serit.Enabled = true;
                }
            }
        }

        // ───────────────────────────────────────────────────────────────
        // Anahtar

        private AyarSatiri SeciliMagaza()
        {
            // Shows a message and returns null when no row is current; it also returns null,
            // without a message, when the row's Tag is not an AyarSatiri.
            if (dgv.CurrentRow == null) { MessageBox.Show(this, "Listeden bir mağaza seçin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
            return dgv.CurrentRow.Tag as AyarSatiri;
        }

        /// <summary>
        /// Returns the first active key whose MagazaId matches ignoring case and whose Pazaryeri
        /// matches the row's, with a blank Pazaryeri treated as "trendyol". For example, an active
        /// key with null Pazaryeri and MagazaId "123" matches a row with Pazaryeri "trendyol" and
        /// id "123".
        /// </summary>
        private Anahtar AnahtariBul(AyarSatiri m)
        {
            return _anahtarlar.Find(x => x.Aktif
                && string.Equals(x.MagazaId, m.MagazaId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(string.IsNullOrWhiteSpace(x.Pazaryeri) ? "trendyol" : x.Pazaryeri.Trim(), m.Pazaryeri, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first active key whose trimmed Kapsam equals "uyelik" ignoring case. It is
        /// tied to no store, so every store without its own key is shown as covered by it.
        /// </summary>
        private Anahtar UyelikAnahtari()
        {
            return _anahtarlar.Find(x => x.Aktif && string.Equals((x.Kapsam ?? "").Trim(), "uyelik", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Creates or, when yenile is true, renews the selected store's key after a warning. The
        /// text is put on the clipboard before the grid reloads, and the dialog then shows the key
        /// and secret.
        /// </summary>
        private async System.Threading.Tasks.Task AnahtarUretAsync(bool yenile)
        {
            var m = SeciliMagaza();
            if (m == null) return;
            if (yenile && MessageBox.Show(this,
                "Bu mağazanın mevcut anahtarı İPTAL EDİLECEK ve yenisi üretilecek." + Environment.NewLine + Environment.NewLine +
                "Eski bilgilerle giriş yapmış telefonlar bağlantısını kaybeder; mağaza sahibine yeni bilgileri iletmeniz gerekir." + Environment.NewLine + Environment.NewLine +
                "Devam edilsin mi?", "Anahtarı Yenile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // Both buttons are disabled to block a second request while one is running; finally
            // re-enables them.
            btnAnahtar.Enabled = btnYenileAnahtar.Enabled = false;
            try
            {
                lblDurum.Text = "Anahtar üretiliyor...";
                var a = await MobilKopruServisi.AnahtarUretAsync(m.Pazaryeri, m.MagazaId, m.MagazaAdi, m.MagazaAdi, null, yenile, System.Threading.CancellationToken.None, "magaza").ConfigureAwait(true);
                PanoyaYaz(MesajMetni(a, m));
                // If a load or bulk update is already running, this returns at once and the key
                // column shows the new key only after the next refresh.
                await YukleAsync().ConfigureAwait(true);
                MessageBox.Show(this,
                    "Anahtar hazır ve panoya kopyalandı." + Environment.NewLine + Environment.NewLine +
                    "Mağaza sahibine WhatsApp/e-posta ile yapıştırıp gönderebilirsiniz." + Environment.NewLine + Environment.NewLine +
                    "API Key: " + a.ApiKey + Environment.NewLine + "API Secret Key: " + a.ApiSecret,
                    "Anahtar Üretildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { lblDurum.Text = "Anahtar üretilemedi: " + ex.Message; MessageBox.Show(this, "Anahtar üretilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { btnAnahtar.Enabled = btnYenileAnahtar.Enabled = true; }
        }

        /// <summary>
        /// Cancels only the store's own key. A store on the membership key, or with no active key,
        /// gets an explanation and nothing is called.
        /// </summary>
        private async System.Threading.Tasks.Task AnahtarIptalAsync()
        {
            var m = SeciliMagaza();
            if (m == null) return;
            var a = AnahtariBul(m);
            if (a == null)
            {
                var u = UyelikAnahtari();
                MessageBox.Show(this, u != null
                    ? "Bu mağazanın kendi anahtarı yok; üyelik anahtarıyla bağlı. Üyelik anahtarı yalnız \"Erişim Anahtarları\" ekranından iptal edilir (tüm mağazaları etkiler)."
                    : "Bu mağazanın aktif anahtarı yok.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this,
                "\"" + m.GorunenPazaryeri + " / " + m.Ad + "\" mağazasının anahtarı iptal edilecek." + Environment.NewLine + Environment.NewLine +
                "Bu mağaza, bağlı olduğu tüm telefonlardan ANINDA düşer ve mağaza sahibi soruları göremez." + Environment.NewLine + Environment.NewLine +
                "Devam edilsin mi?", "Anahtarı İptal Et", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The status text is set after the reload, so it replaces the reload's summary line.
            try { await MobilKopruServisi.AnahtarIptalAsync(a.Id).ConfigureAwait(true); await YukleAsync().ConfigureAwait(true); lblDurum.Text = "Anahtar iptal edildi."; }
            catch (Exception ex) { MessageBox.Show(this, "İptal edilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Seçili mağazanın soru kaynağından bekleyen soruları çekerek bağlantıyı sınar.
        /// </summary>
        private async System.Threading.Tasks.Task BaglantiyiSinaAsync()
        {
            // Tests the selected store by asking its source for pending questions.
            var m = SeciliMagaza();
            if (m == null) return;
            // Rows from TrendyolSiparisCek have no Kaynak, so they cannot be tested from this
            // screen.
            if (m.Kaynak == null) { MessageBox.Show(this, "Trendyol bağlantısı \"Pazaryerleri Soru Cevap Entegrasyonu\" ekranındaki \"Soruları Çek\" ile sınanır.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            btnSina.Enabled = false;
            try
            {
                lblDurum.Text = m.GorunenPazaryeri + " / " + m.Ad + ": bekleyen sorular soruluyor...";
                var r = await m.Kaynak.BekleyenSorulariGetirAsync(m.Magaza, System.Threading.CancellationToken.None).ConfigureAwait(true);
                // When the result is not Tam, its Hata text is shown and no summary is built.
                if (!r.Tam) { lblDurum.Text = m.GorunenPazaryeri + " / " + m.Ad + ": bağlantı KURULAMADI."; MessageBox.Show(this, m.GorunenPazaryeri + " soru servisine ulaşılamadı:" + Environment.NewLine + Environment.NewLine + r.Hata, "Bağlantı kurulamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                lblDurum.Text = m.GorunenPazaryeri + " / " + m.Ad + ": bağlantı TAMAM — " + r.Sorular.Count + " soru cevap bekliyor.";
                var ozet = new System.Text.StringBuilder();
                // Summarizes up to three questions. Line breaks are turned into spaces and text
                // over 70 characters is cut, so a 100-character question shows its first 70
                // characters and "…".
                foreach (var s in r.Sorular.Take(3))
                {
                    var metin = (s.SoruMetni ?? "").Replace("\r", " ").Replace("\n", " ");
                    if (metin.Length > 70) metin = metin.Substring(0, 70) + "…";
                    ozet.AppendLine("• " + (s.OlusmaTarihi.HasValue ? s.OlusmaTarihi.Value.ToString("dd.MM.yyyy HH:mm") : "tarih yok") + " — " + (string.IsNullOrWhiteSpace(s.UrunAdi) ? "(ürün adı yok)" : s.UrunAdi));
                    ozet.AppendLine("   " + metin);
                }
                MessageBox.Show(this,
                    "Bağlantı tamam." + Environment.NewLine + Environment.NewLine +
                    "Şu an cevap bekleyen soru: " + r.Sorular.Count + Environment.NewLine +
                    (ozet.Length > 0 ? Environment.NewLine + ozet.ToString() : "") + Environment.NewLine +
                    (AnahtariBul(m) == null && UyelikAnahtari() == null
                        ? "Bu mağazanın erişim anahtarı YOK; anahtar üretilene kadar otomatik akış bu mağazaya dokunmaz."
                        : "Otomatik akış yeni gelen soruları 10 dakikada bir çekip mağaza sahibinin telefonuna iletir. İlk çekimde 48 saatten eski sorular birikmiş yığın sayılır ve atlanır."),
                    "Soru Bağlantısı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { lblDurum.Text = "Sınama tamamlanamadı: " + ex.Message; }
            finally { btnSina.Enabled = true; }
        }

        private void BilgileriKopyala()
        {
            // Copies details only for the store's own key; for membership-key stores it points to
            // another screen instead.
            var m = SeciliMagaza();
            if (m == null) return;
            var a = AnahtariBul(m);
            if (a == null) { MessageBox.Show(this, UyelikAnahtari() != null ? "Bu mağazanın kendi anahtarı yok; üyelik anahtarıyla bağlı. Üyelik anahtarının bilgilerini \"Erişim Anahtarları\" ekranından kopyalayabilirsiniz." : "Bu mağazanın anahtarı yok. Önce \"Anahtar Üret\" deyin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            PanoyaYaz(MesajMetni(a, m));
            lblDurum.Text = "Bilgiler panoya kopyalandı.";
        }

        /// <summary>
        /// Builds the text handed to the store owner with the key and secret. The store name line
        /// is left out when the name is blank.
        /// </summary>
        private static string MesajMetni(Anahtar a, AyarSatiri m)
        {
            var s = new System.Text.StringBuilder();
            s.AppendLine("PazarApi mobil uygulaması — mağaza erişim bilgileriniz");
            s.AppendLine();
            if (!string.IsNullOrWhiteSpace(m.MagazaAdi)) s.AppendLine("Mağaza: " + m.MagazaAdi);
            s.AppendLine("Pazaryeri: " + m.GorunenPazaryeri);
            s.AppendLine();
            s.AppendLine("API Key        : " + a.ApiKey);
            s.AppendLine("API Secret Key : " + a.ApiSecret);
            s.AppendLine();
            s.AppendLine("Uygulamayı açıp bu iki bilgiyi girdiğinizde mağazanıza gelen");
            s.AppendLine("müşteri sorularını görebilir ve cevaplayabilirsiniz.");
            s.AppendLine();
            s.AppendLine("Bu bilgiler mağazanıza özeldir, başkasıyla paylaşmayınız.");
            return s.ToString();
        }

        /// <summary>
        /// Used by both key generation and the copy button.
        /// </summary>
        private void PanoyaYaz(string metin)
        {
            // Kopyalamanın başarısız olması diyaloğu bozmasın
            try { Clipboard.SetText(metin); }
            catch { }
        }
    }
}
