/*
 * Shows a form that lists the mobile-access API keys, and from it the user can create a key for
 * one store or a membership-wide key, renew a key, revoke it or copy its details to the clipboard.
 * When the form is shown, the store list loads first and the key list second. After that, every
 * create, renew or revoke ends by rereading the whole key list, and AnahtarlariYukleAsync rebuilds
 * the grid from it. The keys, the auto-approve settings, the server-state flags and the busy flag
 * _calisiyor live in fields shared by all handlers. Each auto-approve cell is worked out locally
 * by OtoOnayCoz, which applies a store, marketplace, all-stores, default precedence to the last
 * list read. Membership generation needs at least one successful list read first, because the
 * server state starts as unknown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Every await in the form uses ConfigureAwait(true), so each continuation runs on the UI
    /// thread. That lets the plain bool _calisiyor and the lists be shared between handlers without
    /// locking.
    /// </summary>
    public class Mobil_magaza_anahtarlari : Form
    {
        // Otomatik onay ayarının kaynağı (mağaza / pazaryeri / tüm mağazalar / varsayılan)
        private const string KAYNAK_MAGAZA = "magaza";
        /// <summary>
        /// KAYNAK_PAZARYERI and KAYNAK_MAGAZA are also the grid column names used at the
        /// Columns.Add and FillWeight lines. Changing either string renames a column and every
        /// Cells lookup that uses it.
        /// </summary>
        private const string KAYNAK_PAZARYERI = "pazaryeri";
        /// <summary>
        /// These source strings are compared with values trimmed and lowercased by KaynakNormal and
        /// SeviyeBul, so they must stay lowercase.
        /// </summary>
        private const string KAYNAK_HEPSI = "hepsi";
        private const string KAYNAK_VARSAYILAN = "varsayilan";
        /// <summary>
        /// KAPSAM_UYELIK is compared case-insensitively against Anahtar.Kapsam and is also sent as
        /// the last argument when a membership key is created.
        /// </summary>
        private const string KAPSAM_UYELIK = "uyelik";
        /// <summary>
        /// TUM_MAGAZALAR is both a display label and the store name sent to the server for a new
        /// membership key.
        /// </summary>
        private const string TUM_MAGAZALAR = "Tüm mağazalar";
        /// <summary>
        /// AYAR_TELEFONDAN is appended as the last line of every auto-approve tooltip.
        /// </summary>
        private const string AYAR_TELEFONDAN = "Ayarı mağaza sahibi telefonundan değiştirir.";

        /// <summary>
        /// The controls are created in ArayuzKur and referenced afterwards by the async handlers.
        /// </summary>
        private ComboBox cmbMagaza;
        private TextBox txtSahip;
        private Button btnUret;
        private Button btnUyelik;
        private Button btnYenile;
        private Button btnKopyala;
        private Button btnIptal;
        private Button btnTazele;
        private DataGridView dgv;
        private Label lblDurum;
        private Label lblBilgi;
        private Panel ust;
        private FlowLayoutPanel satir;

        /// <summary>
        /// _magazalar is replaced wholesale by each store read. Besides filling the combo,
        /// OtoOnayMagazaAdi uses it to turn seller ids into readable names.
        /// </summary>
        private List<TrendyolMagazaItem> _magazalar = new List<TrendyolMagazaItem>();
        // Son okumada gelen liste — otomatik onay hesabı buna göre
        private List<Services.MobilKopruServisi.Anahtar> _anahtarlar = new List<Services.MobilKopruServisi.Anahtar>();
        /// <summary>
        /// _otoOnay holds the raw auto-approve entries, which can include null. Resolution reads
        /// the filtered view returned by GecerliOtoOnay, while UyelikMagazaAyarlari reads this raw
        /// list.
        /// </summary>
        private List<Services.MobilKopruServisi.OtoOnayAyari> _otoOnay = new List<Services.MobilKopruServisi.OtoOnayAyari>();
        /// <summary>
        /// _sunucuDurumu stays Bilinmiyor until a key-list read returns a non-null result.
        /// UyelikAnahtariUretAsync refuses to run in any state except Yeni.
        /// </summary>
        private SunucuDurumu _sunucuDurumu = SunucuDurumu.Bilinmiyor;
        /// <summary>
        /// _seviyeli is true when the server reports tiered auto-approve. When it is false,
        /// marketplace-level entries are ignored and the precedence text drops the marketplace
        /// step.
        /// </summary>
        private bool _seviyeli;
        /// <summary>
        /// _calisiyor is a re-entrancy guard. Methods that find it set return at once without
        /// telling the user.
        /// </summary>
        private bool _calisiyor;
        /// <summary>
        /// _kalinYazi is created lazily on first use and shared by every bold cell, so cells never
        /// own it.
        /// </summary>
        private Font _kalinYazi;   // üyelik genel satırındaki kalın yazı; Dispose'ta atılır

        // Otomatik onay hücresi metni/ipucu için sayı sınırı
        private const int UYELIK_METNI_EN_COK = 40;
        /// <summary>
        /// IPUCU_EN_COK limits the marketplace and store lines together in one tooltip, not each
        /// list on its own.
        /// </summary>
        private const int IPUCU_EN_COK = 20;

        // Üyelik anahtarının otomatik onay durumu: tüm mağazalar ayarı + pazaryeri ve mağaza ayarları.
        private sealed class UyelikOtoOzeti
        {
            /// <summary>
            /// Temel is the all-stores value: the value of the entry whose marketplace and store
            /// are both "*", or false when there is no such entry.
            /// </summary>
            public bool Temel;
            public List<OtoOnayMaddesi> Pazaryerleri = new List<OtoOnayMaddesi>();
            public List<OtoOnayMaddesi> Magazalar = new List<OtoOnayMaddesi>();
            /// <summary>
            /// An entry counts as differing when its resolved value is not Temel. Example: Temel
            /// false, marketplaces A=true and B=false gives AyrisanPazaryeri 1.
            /// </summary>
            public int AyrisanPazaryeri { get { return Pazaryerleri.Count(x => x.Aktif != Temel); } }
            public int AyrisanMagaza { get { return Magazalar.Count(x => x.Aktif != Temel); } }
            /// <summary>
            /// AyrisanVar is what decides whether the membership row's auto-approve cell is
            /// coloured.
            /// </summary>
            public bool AyrisanVar { get { return AyrisanPazaryeri + AyrisanMagaza > 0; } }
        }

        // Ayarın ipucu/ad karşılığı.
        private sealed class OtoOnayMaddesi
        {
            public string Ad;
            public bool Aktif;
        }

        // Sunucunun "üyelik" anahtarı desteği.
        private enum SunucuDurumu { Bilinmiyor, Eski, Yeni }

        /// <summary>
        /// The constructor sets the window size, builds the controls and hooks up the load. Nothing
        /// is read from the server until the form is first shown.
        /// </summary>
        public Mobil_magaza_anahtarlari()
        {
            Text = "Mağaza Sahibi Erişim Anahtarları";
            // The bold font is created by the form rather than by a cell, so it is disposed here
            // together with the form.
            Disposed += (s, e) =>
            {
                _kalinYazi?.Dispose();
            };
            StartPosition = FormStartPosition.CenterParent;
            Width = 1100;
            Height = 620;
            MinimumSize = new Size(900, 500);

            ArayuzKur();
            // The stores load before the keys so that OtoOnayMagazaAdi can already find store
            // names while the key rows are built. If the order is swapped, the membership tooltip
            // shows raw ids. Both methods catch their own exceptions, so this async lambda does
            // not throw.
            Shown += async (s, e) =>
            {
                // The header is measured here because ClientSize has its final value only once the
                // form is shown.
                UstSeridiBoyutla();
                await MagazalariYukleAsync().ConfigureAwait(true);
                await AnahtarlariYukleAsync().ConfigureAwait(true);
            };
        }

        /// <summary>
        /// The grid uses Dock=Fill and is added before the Top panel and the Bottom label, so it
        /// takes only the space those two leave.
        /// </summary>
        private void ArayuzKur()
        {
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White
            };
            // These column names are the keys for every later Cells["..."] lookup and for the name
            // check in BekleyenBicimle.
            dgv.Columns.Add(KAYNAK_PAZARYERI, "Pazaryeri");
            dgv.Columns.Add(KAYNAK_MAGAZA, "Mağaza");
            dgv.Columns.Add("kapsam", "Kapsam");
            dgv.Columns.Add("sahip", "Mağaza Sahibi");
            dgv.Columns.Add("key", "API Key");
            dgv.Columns.Add("cihaz", "Telefon");
            dgv.Columns.Add("bekleyen", "Bekleyen Soru");
            dgv.Columns.Add("otoonay", "Otomatik onay");
            dgv.Columns.Add("durum", "Durum");
            // In Fill mode the weights are shares of the total of 820. The key column, for
            // example, gets 150/820, about 18 % of the width.
            dgv.Columns[KAYNAK_PAZARYERI].FillWeight = 75;
            dgv.Columns[KAYNAK_MAGAZA].FillWeight = 120;
            dgv.Columns["kapsam"].FillWeight = 75;
            dgv.Columns["sahip"].FillWeight = 105;
            dgv.Columns["key"].FillWeight = 150;
            dgv.Columns["cihaz"].FillWeight = 50;
            dgv.Columns["bekleyen"].FillWeight = 80;
            dgv.Columns["otoonay"].FillWeight = 110;
            dgv.Columns["durum"].FillWeight = 55;
            // Uzun metin tek satırda kesilmesin, satır yüksekliği içeriğe göre büyüsün.
            dgv.Columns["otoonay"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgv.Columns["bekleyen"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // AllCellsExceptHeaders lets each row grow in height to fit the wrapped auto-approve
            // and pending-question text.
            dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            dgv.Columns["bekleyen"].ToolTipText =
                "Cevabı mağaza sahibinde bekleyen sorular." + Environment.NewLine +
                "\"+N eski\": 7 günden eski sorular; bunların cevabını mağaza sahibi kendisi yazar.";
            // Until the first list read, the header tooltip assumes the tiered precedence.
            // AnahtarlariYukleAsync then replaces it with the text matching _seviyeli.
            dgv.Columns["otoonay"].ToolTipText = OtoOnayBaslikIpucu(true);
            // CellFormatting changes only the displayed text of the pending-question cells. The
            // stored value stays an int.
            dgv.CellFormatting += BekleyenBicimle;
            Controls.Add(dgv);

            // The height of 104 is only a starting value. UstSeridiBoyutla overwrites it with the
            // label height plus the button row height.
            ust = new Panel { Dock = DockStyle.Top, Height = 104 };
            lblBilgi = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                AutoSize = false,
                Padding = new Padding(8, 6, 8, 0),
                ForeColor = Color.FromArgb(90, 90, 90),
                Text = "Mağaza sahibine verilecek API bilgilerini burada üretirsiniz. Sahip bu bilgileri " +
                       "NormeRex mobil uygulamasına girer ve mağazasının sorularını görüp cevaplar. " +
                       "Bütün mağazaların sahibi aynı kişiyse tek bir üyelik anahtarı tüm mağazaları " +
                       "(ileride eklenenler dahil) bağlar. Anahtarı iptal ettiğinizde bağlı tüm " +
                       "telefonlardan anında düşer. " +
                       "Otomatik onayı mağaza sahibi telefonundan açıp kapatır; burada yalnız durumu görünür."
            };
            // The button row wraps when the window gets narrow. Its AutoSize height then changes,
            // and the SizeChanged handler below re-measures the header.
            satir = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(6, 4, 6, 4)
            };
            satir.Controls.Add(new Label { Text = "Mağaza:", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
            cmbMagaza = new ComboBox
            {
                Width = 230,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(2, 4, 10, 0)
            };
            satir.Controls.Add(cmbMagaza);
            satir.Controls.Add(new Label { Text = "Sahibin adı:", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
            txtSahip = new TextBox { Width = 180, Margin = new Padding(2, 4, 10, 0) };
            satir.Controls.Add(txtSahip);
            btnUret = new Button
            {
                Text = "Anahtar Üret",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(2, 3, 6, 0)
            };
            // Generate and renew share AnahtarUretAsync. The flag chooses between a new key for
            // the store picked in the combo and a new key for the selected row.
            btnUret.Click += async (s, e) => await AnahtarUretAsync(false).ConfigureAwait(true);
            satir.Controls.Add(btnUret);
            btnUyelik = new Button
            {
                Text = "Üyelik Anahtarı Üret (tüm mağazalar)",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ForeColor = Color.FromArgb(150, 70, 0),
                Margin = new Padding(2, 3, 6, 0)
            };
            // The membership button does not look at the combo selection. It works on the wildcard
            // "*" marketplace and store.
            btnUyelik.Click += async (s, e) => await UyelikAnahtariUretAsync().ConfigureAwait(true);
            satir.Controls.Add(btnUyelik);
            btnKopyala = new Button
            {
                Text = "Bilgileri Kopyala",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(2, 3, 6, 0)
            };
            // Copy is synchronous: it only formats text from the selected row and does not call
            // the server.
            btnKopyala.Click += (s, e) => BilgileriKopyala();
            satir.Controls.Add(btnKopyala);
            btnYenile = new Button
            {
                Text = "Anahtarı Yenile",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(2, 3, 6, 0)
            };
            // Renewing works on the grid's current row, not on the combo, and a membership row is
            // routed to UyelikAnahtariniYenileAsync.
            btnYenile.Click += async (s, e) => await AnahtarUretAsync(true).ConfigureAwait(true);
            satir.Controls.Add(btnYenile);
            btnIptal = new Button
            {
                Text = "İptal Et",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ForeColor = Color.FromArgb(160, 0, 0),
                Margin = new Padding(2, 3, 6, 0)
            };
            // Revoke is wired without going through DugmeleriKilitle. That method never disables
            // btnIptal, so the button stays enabled while other operations run.
            btnIptal.Click += async (s, e) => await AnahtarIptalAsync().ConfigureAwait(true);
            satir.Controls.Add(btnIptal);
            btnTazele = new Button
            {
                Text = "Listeyi Tazele",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(2, 3, 6, 0)
            };
            // A refresh while another operation is running is dropped by the busy guard in
            // AnahtarlariYukleAsync without any message.
            btnTazele.Click += async (s, e) => await AnahtarlariYukleAsync().ConfigureAwait(true);
            satir.Controls.Add(btnTazele);
            ust.Controls.Add(satir);      // önce satır (Dock=Top'ta üstte)
            ust.Controls.Add(lblBilgi);   // sonra bilgi etiketi
            Controls.Add(ust);
            // Satır sarılınca ya da pencere boyutu değişince üst şerit yeniden ölçülür.
            satir.SizeChanged += (s, e) => UstSeridiBoyutla();
            Resize += (s, e) => UstSeridiBoyutla();

            lblDurum = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0),
                Text = "Hazır."
            };
            Controls.Add(lblDurum);
        }

        // Bilgi metni genişliğe göre ölçülür; taşarsa etiket ve üst panel büyür.
        // Yalnız değer değiştiğinde atar.
        private void UstSeridiBoyutla()
        {
            try
            {
                // The null and IsDisposed checks cover events that fire before every control
                // exists or after the form is closed.
                if (ust == null || lblBilgi == null || satir == null || IsDisposed) return;
                // The label text is measured against the client width minus the label's horizontal
                // padding. Example: a width of 1084 with 8+8 padding measures at 1068, and 100 is
                // the floor for very narrow windows.
                int genislik = Math.Max(100, ClientSize.Width - lblBilgi.Padding.Horizontal);
                Size ol = TextRenderer.MeasureText(lblBilgi.Text, lblBilgi.Font,
                    new Size(genislik, int.MaxValue), TextFormatFlags.WordBreak);
                // Example: a measured height of 30 plus vertical padding 6 plus the buffer 6 gives
                // 42. Short text never drops below the original 34.
                int hedef = Math.Max(34, ol.Height + lblBilgi.Padding.Vertical + 6);   // 6: son satır kırpılmasın tamponu
                if (lblBilgi.Height != hedef) lblBilgi.Height = hedef;
                // Both children are docked Top, so the panel needs exactly their combined height.
                // Anything less would hide part of the button row.
                int hedefUst = lblBilgi.Height + satir.Height;
                if (ust.Height != hedefUst) ust.Height = hedefUst;
            }
            catch { /* ölçüm hatası kritik değil */ }
        }

        /// <summary>
        /// Reads the store list with the global token, refills the combo and selects the first
        /// item. On failure only the status text changes, and the previous combo contents stay.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            try
            {
                lblDurum.Text = "Mağazalar okunuyor...";
                var p = new TrendyolSiparisCek();
                // Because the continuation stays on the UI thread, the combo and label updates
                // below can run directly after the await.
                var liste = await p.MagazalariGetirAsync(GlobalSettings.Token).ConfigureAwait(true);
                _magazalar = liste;

                // The items are the store objects themselves, so AnahtarUretAsync can read
                // SellerId and MagazaAdi back from SelectedItem.
                cmbMagaza.Items.Clear();
                foreach (var m in _magazalar)
                    cmbMagaza.Items.Add(m);
                if (cmbMagaza.Items.Count > 0)
                    cmbMagaza.SelectedIndex = 0;

                lblDurum.Text = _magazalar.Count.ToString() + " Trendyol mağazası bulundu.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Mağazalar alınamadı: " + ex.Message;
            }
        }

        // Anahtarlar + sunucu sürümü + otomatik onay ayarları tek okumada gelir.
        private async Task AnahtarlariYukleAsync()
        {
            // The two generate methods clear this flag just before calling here. If they did not,
            // this guard would skip the refresh that follows a new key.
            if (_calisiyor) return;
            _calisiyor = true;
            try
            {
                lblDurum.Text = "Anahtarlar okunuyor...";
                // One call returns the keys, the server version flag and the auto-approve
                // settings, so all three always come from the same moment.
                var liste = await MobilKopruServisi.AnahtarListesiGetirAsync(default).ConfigureAwait(true);
                // A null result is treated as an empty list, which clears the grid, and the server
                // state is set back to Bilinmiyor.
                _anahtarlar = liste?.Anahtarlar ?? new List<Services.MobilKopruServisi.Anahtar>();
                _otoOnay = liste?.OtoOnay ?? new List<Services.MobilKopruServisi.OtoOnayAyari>();
                _sunucuDurumu = liste == null ? SunucuDurumu.Bilinmiyor
                              : (liste.SunucuYeni ? SunucuDurumu.Yeni : SunucuDurumu.Eski);
                // Tiered mode needs a non-null result that explicitly reports it. Otherwise
                // GecerliOtoOnay drops the marketplace-level entries.
                _seviyeli = liste != null && liste.OtoOnaySeviyeli;
                dgv.Columns["otoonay"].ToolTipText = OtoOnayBaslikIpucu(_seviyeli);
                // The membership summary is computed once, before any row is added, so every row's
                // text and tooltip use the same snapshot.
                var oz = UyelikOtoOzetiHesapla();
                dgv.Rows.Clear();
                // OrderByDescending on a bool puts true first. Real membership keys come to the
                // top, and the other rows keep the server's order because LINQ ordering is stable.
                foreach (var a in _anahtarlar.OrderByDescending(x => UyelikMi(x) && !SanalMi(x)))
                {
                    bool uyelik = UyelikMi(a);
                    int ri = dgv.Rows.Add(
                        PazaryeriAdi(a),
                        MagazaAdi(a),
                        uyelik ? (SanalMi(a) ? "Üyelik anahtarıyla" : TUM_MAGAZALAR) : "Tek mağaza",
                        a.SahipAdi,
                        a.ApiKey,
                        a.CihazSayisi,
                        a.Bekleyen,
                        OtoOnayMetni(a, oz),
                        a.Aktif ? "Aktif" : "İptal");
                    // The Tag carries the Anahtar object. SeciliAnahtar, SatiriSec and
                    // BekleyenBicimle all read the row's data back from it.
                    dgv.Rows[ri].Tag = a;
                    // Row colour: revoked rows are grey. Active real keys that no phone has used
                    // yet (device count 0) are amber. Virtual rows never get the amber colour.
                    if (!a.Aktif)
                        dgv.Rows[ri].DefaultCellStyle.ForeColor = Color.Gray;
                    else if (a.CihazSayisi == 0 && !SanalMi(a))
                        dgv.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(180, 110, 0); // telefon yok, gerçek anahtar
                    if (uyelik && a.Aktif)
                        dgv.Rows[ri].Cells["kapsam"].Style.ForeColor = Color.FromArgb(150, 70, 0);
                    // Otomatik onay hücresi ipucu
                    var uiIpucu = OtoOnayIpucu(a, oz);
                    if (uiIpucu != null)
                    {
                        var cell = dgv.Rows[ri].Cells["otoonay"];
                        cell.ToolTipText = uiIpucu;
                        // Only the membership's all-stores row is emphasised, and only when at
                        // least one marketplace or store setting differs from the all-stores
                        // value.
                        if (UyelikGenelSatiriMi(a) && oz.AyrisanVar)
                        {
                            // Kapalı üyelikte ayrışan ayarlar kırmızı ve kalın; açık üyelikte turuncu.
                            bool mgKapali = !oz.Temel;
                            cell.Style.ForeColor = mgKapali ? Color.FromArgb(180, 0, 0) : Color.FromArgb(150, 70, 0);
                            if (mgKapali)
                            {
                                // One bold font is shared by every cell that needs it instead of a
                                // new Font per refresh. It is disposed in the Disposed handler.
                                if (_kalinYazi == null) _kalinYazi = new Font(dgv.Font, FontStyle.Bold);
                                cell.Style.Font = _kalinYazi;
                            }
                        }
                    }
                    // Bekleyen soru sayısı — cevap bekleyen mağaza dikkat çeksin
                    if (a.Bekleyen > 0)
                        dgv.Rows[ri].Cells["bekleyen"].Style.ForeColor = Color.FromArgb(180, 0, 0);
                    else if (a.BekleyenEski > 0)
                        dgv.Rows[ri].Cells["bekleyen"].Style.ForeColor = Color.FromArgb(150, 70, 0);
                }
                // The status counts skip virtual rows. Example: two active real keys, one with no
                // device, give "2 aktif anahtar — 1 tanesini …".
                int aktif = _anahtarlar.Count(x => x.Aktif && !SanalMi(x));
                int telSiz = _anahtarlar.Count(x => x.Aktif && !SanalMi(x) && x.CihazSayisi == 0);
                bool uyelikVar = _anahtarlar.Any(x => x.Aktif && UyelikMi(x) && !SanalMi(x));
                lblDurum.Text = aktif.ToString() + " aktif anahtar" + (uyelikVar ? " (üyelik anahtarı dahil)" : "") +
                    (telSiz > 0
                        ? " — " + telSiz.ToString() + " tanesini mağaza sahibi henüz uygulamaya girmemiş."
                        : ".");
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Anahtarlar alınamadı: " + ex.Message;
            }
            finally
            {
                // The finally block clears the flag even when the read throws, so later refreshes
                // are not blocked for good.
                _calisiyor = false;
            }
        }

        // yenile=true: aynı mağaza için yeni anahtar üretilir, eskisi iptal olur.
        // Seçili satır üyelik anahtarıysa üyelik yenileme yoluna gidilir.
        private async Task AnahtarUretAsync(bool yenile)
        {
            // The guard runs before any dialog, so a click during a running operation shows
            // nothing.
            if (_calisiyor) return;

            // The selected row is looked at only when renewing. A plain generate always uses the
            // combo.
            var seciliHam = yenile ? (dgv.CurrentRow?.Tag as Services.MobilKopruServisi.Anahtar) : null;
            // A virtual row has no id or key of its own, so it cannot be renewed. The user is sent
            // to the all-stores row instead.
            if (seciliHam != null && SanalMi(seciliHam))
            {
                MessageBox.Show(this,
                    "Bu satır üyelik anahtarının kapsadığı bir mağazayı gösteriyor; ayrı bir anahtarı yok." + Environment.NewLine +
                    "Yenilemek için \"Tüm mağazalar\" satırını seçin.",
                    "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Membership renewal has its own confirmation and scope, so it returns here without
            // reaching the store-key path below.
            if (seciliHam != null && UyelikMi(seciliHam))
            {
                await UyelikAnahtariniYenileAsync(seciliHam).ConfigureAwait(true);
                return;
            }

            string pazaryeri, magazaId, magazaAdi, sahip;
            if (seciliHam != null)
            {
                // Yenileme: seçili satırdaki mağaza için — sahip kutusu boşsa eskisi kalsın
                pazaryeri = seciliHam.Pazaryeri;
                magazaId = seciliHam.MagazaId;
                magazaAdi = seciliHam.MagazaAdi;
                string giris = (txtSahip.Text ?? "").Trim();
                // Example: a blank owner box and an old owner "A" keep "A". Typing a name in the
                // box replaces it on the new key.
                sahip = giris.Length > 0 ? giris : (seciliHam.SahipAdi ?? "");
            }
            else
            {
                var secili = cmbMagaza.SelectedItem as TrendyolMagazaItem;
                if (secili == null)
                {
                    MessageBox.Show(this, "Önce mağaza seçin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A new key always uses the default marketplace code, because the combo lists only
                // stores read by TrendyolSiparisCek.
                pazaryeri = "trendyol";
                magazaId = secili.SellerId;
                magazaAdi = secili.MagazaAdi;
                sahip = (txtSahip.Text ?? "").Trim();
            }

            // Only a renewal asks for confirmation, since it revokes the existing key. A new key
            // is created without asking.
            if (yenile)
            {
                // When the store name is blank, the prompt names the store id instead.
                var onay = MessageBox.Show(this,
                    "\"" + (string.IsNullOrWhiteSpace(magazaAdi) ? magazaId : magazaAdi) + "\" (" + PazaryeriAdi(pazaryeri) + ") mağazasının mevcut anahtarı " +
                    "İPTAL EDİLECEK ve yenisi üretilecek." + Environment.NewLine + Environment.NewLine +
                    "Eski bilgilerle giriş yapmış telefonlar bağlantısını kaybeder; mağaza sahibine " +
                    "yeni bilgileri iletmeniz gerekir." + Environment.NewLine + Environment.NewLine +
                    "Devam edilsin mi?",
                    "Anahtarı Yenile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (onay != DialogResult.Yes) return;
            }

            // The busy flag and the disabled buttons are set before the first await, so a second
            // click cannot start a parallel request.
            _calisiyor = true;
            DugmeleriKilitle(true);
            try
            {
                lblDurum.Text = "Anahtar üretiliyor...";
                // The yenile flag asks the server to replace the existing key. KAYNAK_MAGAZA is
                // passed as the last argument for a store-scoped key.
                var a = await MobilKopruServisi.AnahtarUretAsync(pazaryeri, magazaId, magazaAdi, sahip, null, yenile, default, KAYNAK_MAGAZA).ConfigureAwait(true);
                _calisiyor = false;              // listeyi okurken düğmeler kilitli kalmasın
                await AnahtarlariYukleAsync().ConfigureAwait(true);
                // The rows were rebuilt by the reload, so the new key is found again by its ApiKey
                // and selected.
                SatiriSec(a.ApiKey);
                // The clipboard write ignores its own errors, so the success box below appears
                // even if nothing was copied.
                PanoyaYaz(MesajMetni(a));
                MessageBox.Show(this,
                    "Anahtar hazır ve panoya kopyalandı." + Environment.NewLine + Environment.NewLine +
                    "Mağaza sahibine WhatsApp/e-posta ile yapıştırıp gönderebilirsiniz." + Environment.NewLine + Environment.NewLine +
                    "API Key: " + a.ApiKey + Environment.NewLine +
                    "API Secret Key: " + a.ApiSecret,
                    "Anahtar Üretildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Anahtar üretilemedi: " + ex.Message;
                MessageBox.Show(this, "Anahtar üretilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block is reached even after a failure, which unlocks the buttons and
                // clears the flag.
                _calisiyor = false;
                DugmeleriKilitle(false);
            }
        }

        // Üyelik anahtarı üret — yalnız yeni sunucuda; mevcut aktif üyelik anahtarı varsa onu panoya alır.
        private async Task UyelikAnahtariUretAsync()
        {
            if (_calisiyor) return;
            // Membership keys need a server that reported the new version. Bilinmiyor means no
            // successful list read yet, Eski means an older server, and each gets its own message.
            if (_sunucuDurumu != SunucuDurumu.Yeni)
            {
                MessageBox.Show(this,
                    _sunucuDurumu == SunucuDurumu.Eski
                        ? "Sunucu henüz güncellenmemiş: üyelik anahtarı yeni sunucu dosyalarıyla çalışır." + Environment.NewLine + Environment.NewLine +
                          "Sunucu dosyaları yüklendikten sonra \"Listeyi Tazele\"ye basıp yeniden deneyin. O zamana kadar mağaza başına anahtar üretebilirsiniz."
                        : "Anahtar listesi okunamadı; önce \"Listeyi Tazele\"ye basın.",
                    "Üyelik Anahtarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // An active real membership key is reused instead of being duplicated. Its details go
            // to the clipboard, and the user is pointed to renewal.
            var mevcut = _anahtarlar.FirstOrDefault(x => x.Aktif && UyelikMi(x) && !SanalMi(x));
            if (mevcut != null)
            {
                SatiriSec(mevcut.ApiKey);
                PanoyaYaz(MesajMetni(mevcut));
                lblDurum.Text = "Üyelik anahtarı zaten var; bilgileri panoya kopyalandı.";
                MessageBox.Show(this,
                    "Üyeliğinizin zaten aktif bir üyelik anahtarı var; bilgileri panoya kopyalandı." +
                    Environment.NewLine + Environment.NewLine +
                    "Yeni anahtar gerekiyorsa listede \"Tüm mağazalar\" satırını seçip \"Anahtarı Yenile\"ye basın.",
                    "Üyelik Anahtarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Button2 makes "No" the default, so pressing Enter does not create a key that opens
            // every store.
            var onay = MessageBox.Show(this,
                "Bu anahtar üyeliğinizdeki TÜM mağazaların — ileride ekleyecekleriniz dahil — " +
                "sorularını açar. Yalnız bütün mağazaların sahibi olan kişiye verin." + Environment.NewLine + Environment.NewLine +
                "Anahtarı alan kişi bütün mağazaların müşteri sorularını görür ve cevaplarını " +
                "onaylayabilir. Mağazalarınızın sahipleri farklı kişilerse bunun yerine her mağaza " +
                "için ayrı anahtar üretin." + Environment.NewLine + Environment.NewLine +
                "Üyelik anahtarı üretilsin mi?",
                "Üyelik Anahtarı — Tüm Mağazalar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes) return;

            _calisiyor = true;
            DugmeleriKilitle(true);
            try
            {
                lblDurum.Text = "Üyelik anahtarı üretiliyor...";
                // The wildcard "*" marketplace and store, together with KAPSAM_UYELIK, ask the
                // server for a key that covers all stores.
                var a = await MobilKopruServisi.AnahtarUretAsync("*", "*", TUM_MAGAZALAR, (txtSahip.Text ?? "").Trim(), null, false, default, KAPSAM_UYELIK).ConfigureAwait(true);
                _calisiyor = false;
                await AnahtarlariYukleAsync().ConfigureAwait(true);
                SatiriSec(a.ApiKey);
                // If the returned scope is neither blank nor the membership scope, the key exists
                // but covers one store only. Its details are deliberately not copied, and the list
                // already shows it as "Tek mağaza".
                if (!SunucuUyelikOnayladi(a))
                {
                    // Sunucu mağaza anahtarı döndü — üretilen anahtar tüm mağazaları BAĞLAMAZ.
                    lblDurum.Text = "Sunucu üyelik anahtarını tanımadı; anahtar tüm mağazaları bağlamaz.";
                    MessageBox.Show(this,
                        "Sunucu üyelik anahtarını henüz desteklemiyor (güncellenmemiş olabilir). Üretilen anahtar tüm " +
                        "mağazaları BAĞLAMAZ; mağaza sahibine göndermeyin." + Environment.NewLine + Environment.NewLine +
                        "Listede kapsamı \"Tek mağaza\" görünen \"Tüm mağazalar\" satırını seçip \"İptal Et\" ile " +
                        "kapatabilirsiniz. Sunucu güncellendikten sonra yeniden deneyin.",
                        "Üyelik Anahtarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                PanoyaYaz(MesajMetni(a));
                MessageBox.Show(this,
                    "Üyelik anahtarı hazır ve panoya kopyalandı." + Environment.NewLine + Environment.NewLine +
                    "Bu anahtar tüm mağazalarınızı bağlar; yalnız bütün mağazaların sahibine gönderin." +
                    Environment.NewLine + Environment.NewLine +
                    "API Key: " + a.ApiKey + Environment.NewLine +
                    "API Secret Key: " + a.ApiSecret,
                    "Üyelik Anahtarı Üretildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Üyelik anahtarı üretilemedi: " + ex.Message;
                MessageBox.Show(this, "Üyelik anahtarı üretilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _calisiyor = false;
                DugmeleriKilitle(false);
            }
        }

        // Üyelik anahtarını yenile: eskisi iptal edilir, yenisi üyelik kapsamıyla üretilir.
        private async Task UyelikAnahtariniYenileAsync(Services.MobilKopruServisi.Anahtar eski)
        {
            // This is reached only from AnahtarUretAsync, which has already checked the busy flag.
            // The confirmation again defaults to "No".
            var onay = MessageBox.Show(this,
                "ÜYELİK ANAHTARI İPTAL EDİLECEK ve yenisi üretilecek." + Environment.NewLine + Environment.NewLine +
                "Bu anahtarla giriş yapmış telefonlar TÜM mağazaların bağlantısını kaybeder; " +
                "yeni bilgileri yalnız bütün mağazaların sahibine iletin." + Environment.NewLine + Environment.NewLine +
                "Devam edilsin mi?",
                "Üyelik Anahtarını Yenile",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes) return;
            string giris = (txtSahip.Text ?? "").Trim();
            // The owner name follows the same rule as a store renewal: the typed text wins,
            // otherwise the old key's owner is kept.
            string sahip = giris.Length > 0 ? giris : (eski.SahipAdi ?? "");
            _calisiyor = true;
            DugmeleriKilitle(true);
            try
            {
                lblDurum.Text = "Üyelik anahtarı yenileniyor...";
                // A custom name on the old key is carried over, and a blank name falls back to the
                // all-stores label. The true flag asks the server to replace the old key.
                var a = await MobilKopruServisi.AnahtarUretAsync("*", "*",
                    string.IsNullOrWhiteSpace(eski.MagazaAdi) ? TUM_MAGAZALAR : eski.MagazaAdi,
                    sahip, null, true, default, KAPSAM_UYELIK).ConfigureAwait(true);
                // The flag is cleared before the reload so the busy guard does not skip it.
                _calisiyor = false;
                await AnahtarlariYukleAsync().ConfigureAwait(true);
                SatiriSec(a.ApiKey);
                PanoyaYaz(MesajMetni(a));
                MessageBox.Show(this,
                    "Yeni üyelik anahtarı hazır ve panoya kopyalandı." + Environment.NewLine + Environment.NewLine +
                    "API Key: " + a.ApiKey + Environment.NewLine +
                    "API Secret Key: " + a.ApiSecret,
                    "Üyelik Anahtarı Yenilendi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Üyelik anahtarı yenilenemedi: " + ex.Message;
                MessageBox.Show(this, "Üyelik anahtarı yenilenemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _calisiyor = false;
                DugmeleriKilitle(false);
            }
        }

        private async Task AnahtarIptalAsync()
        {
            // SeciliAnahtar has already shown a message when no row is current, so a null here
            // only needs to return.
            var a = SeciliAnahtar();
            if (a == null) return;
            if (SanalMi(a))
            {
                MessageBox.Show(this,
                    "Bu satır üyelik anahtarının kapsadığı bir mağazayı gösteriyor; ayrı bir anahtarı yok." + Environment.NewLine +
                    "İptal etmek için \"Tüm mağazalar\" satırını seçin.",
                    "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The store id is used only when the name is null, not when it is empty.
            string ad = a.MagazaAdi ?? a.MagazaId;
            string uyari = UyelikMi(a)
                ? "ÜYELİK ANAHTARI iptal edilecek." + Environment.NewLine + Environment.NewLine +
                  "Bu anahtarla bağlı telefonlardan TÜM mağazalar ANINDA düşer ve mağaza sahibi soruları " +
                  "göremez." + Environment.NewLine + Environment.NewLine +
                  "Devam edilsin mi?"
                : "\"" + ad + "\" mağazasının anahtarı iptal edilecek." + Environment.NewLine + Environment.NewLine +
                  "Bu mağaza, bağlı olduğu tüm telefonlardan ANINDA düşer ve mağaza sahibi soruları " +
                  "göremez." + Environment.NewLine + Environment.NewLine +
                  "Devam edilsin mi?";
            var onay = MessageBox.Show(this, uyari, "Anahtarı İptal Et", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (onay != DialogResult.Yes) return;
            try
            {
                // Revocation goes by the server-side Id. This method neither checks nor sets the
                // busy flag and does not lock the buttons.
                await MobilKopruServisi.AnahtarIptalAsync(a.Id, default).ConfigureAwait(true);
                await AnahtarlariYukleAsync().ConfigureAwait(true);
                lblDurum.Text = "Anahtar iptal edildi.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "İptal edilemedi: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// UyelikMi compares case-insensitively, so "UYELIK" and "uyelik" both count. A null key
        /// returns false.
        /// </summary>
        private static bool UyelikMi(Services.MobilKopruServisi.Anahtar a)
            => a != null && string.Equals(a.Kapsam, KAPSAM_UYELIK, StringComparison.OrdinalIgnoreCase);

        // Sunucu kapsam alanını boş bırakırsa ya da "uyelik" dönerse true.
        private static bool SunucuUyelikOnayladi(Services.MobilKopruServisi.Anahtar a)
        {
            // A null result or a blank scope counts as accepted. Only a different non-blank scope,
            // such as "magaza", returns false.
            if (a == null)
                return true;
            if (a.Kapsam == null || a.Kapsam.Trim() == "")
                return true;
            return string.Equals(a.Kapsam, KAPSAM_UYELIK, StringComparison.OrdinalIgnoreCase);
        }

        // Üyelik anahtarının kapsadığı mağazalar için sanal satır: id/anahtar yok.
        private static bool SanalMi(Services.MobilKopruServisi.Anahtar a)
            => a == null || a.Id <= 0 || string.IsNullOrWhiteSpace(a.ApiKey);

        /// <summary>
        /// A membership key whose marketplace is "*" or blank is shown as covering all
        /// marketplaces. Every other key falls through to the string overload.
        /// </summary>
        private static string PazaryeriAdi(Services.MobilKopruServisi.Anahtar a)
            => a != null && UyelikMi(a) && (a.Pazaryeri == "*" || string.IsNullOrWhiteSpace(a.Pazaryeri))
                ? "Tüm pazaryerleri"
                : PazaryeriAdi(a?.Pazaryeri);

        /// <summary>
        /// The marketplace code is trimmed first. A blank value or the default code
        /// (case-insensitive) gives that marketplace's display name, and "*" means all
        /// marketplaces.
        /// </summary>
        private static string PazaryeriAdi(string pazaryeri)
        {
            string n = (pazaryeri ?? "").Trim();
            if (n.Length == 0 || string.Equals(n, "trendyol", StringComparison.OrdinalIgnoreCase)) return "Trendyol";
            if (n == "*") return "Tüm pazaryerleri";
            // Other codes are looked up in PazaryeriSoruKaynaklari. An unknown code is shown
            // trimmed, exactly as stored.
            var s = PazaryeriSoruKaynaklari.Bul(n);
            return s != null ? s.GorunenAd : n;
        }

        /// <summary>
        /// For a membership row whose store id is "*" or blank, a stored custom name wins over the
        /// all-stores label. Every other row shows its store name, or the store id when the name is
        /// blank.
        /// </summary>
        private static string MagazaAdi(Services.MobilKopruServisi.Anahtar a)
        {
            if (UyelikMi(a) && (a.MagazaId == "*" || string.IsNullOrWhiteSpace(a.MagazaId)))
                return string.IsNullOrWhiteSpace(a.MagazaAdi) ? TUM_MAGAZALAR : a.MagazaAdi;
            return !string.IsNullOrWhiteSpace(a.MagazaAdi) ? a.MagazaAdi : a.MagazaId;
        }

        // Öncelik: mağazanın kendi ayarı > pazaryeri ayarı > tüm mağazalar > varsayılan (kapalı).
        internal static KeyValuePair<bool, string> OtoOnayCoz(List<Services.MobilKopruServisi.OtoOnayAyari> l, string pz, string mg)
        {
            // The marketplace is lowercased and defaults to "trendyol". The store id is only
            // trimmed, because AyniMagaza compares ids case-insensitively anyway.
            string p = PazaryeriNormal(pz);
            string m = (mg ?? "").Trim();
            if (l != null)
            {
                // Store step: it runs only for a concrete marketplace and store. The first entry
                // with a non-"*" marketplace and store that matches wins, so for duplicate entries
                // the list order decides.
                if (p != "*" && m.Length > 0 && m != "*")
                {
                    foreach (var o in l)
                    {
                        if (o == null || !YildizDegil(o.Pazaryeri) || !YildizDegil(o.MagazaId) ||
                            !AyniMagaza(o.Pazaryeri, o.MagazaId, p, m))
                            continue;
                        return new KeyValuePair<bool, string>(o.Aktif, KAYNAK_MAGAZA);
                    }
                }
                // Marketplace step: the entry needs a concrete marketplace and "*" as its store.
                // An entry with a blank store id counts as store-level, because YildizDegil treats
                // blank as not "*".
                if (p != "*")
                {
                    foreach (var o in l)
                    {
                        if (o == null || !YildizDegil(o.Pazaryeri) || YildizDegil(o.MagazaId) ||
                            PazaryeriNormal(o.Pazaryeri) != p)
                            continue;
                        return new KeyValuePair<bool, string>(o.Aktif, KAYNAK_PAZARYERI);
                    }
                }
                // All-stores step: the entry needs "*" for both fields. Example: with entries
                // (*,*,true) and (trendyol,*,false), marketplace "Trendyol" and store "5" resolve
                // to (false, pazaryeri), while "*","*" resolves to (true, hepsi).
                foreach (var o in l)
                {
                    if (o == null || YildizDegil(o.Pazaryeri) || YildizDegil(o.MagazaId))
                        continue;
                    return new KeyValuePair<bool, string>(o.Aktif, KAYNAK_HEPSI);
                }
            }
            // A null list, or no matching entry, gives "off" with the varsayilan source.
            return new KeyValuePair<bool, string>(false, KAYNAK_VARSAYILAN);
        }

        // Pazaryeri normalleştir: boşsa Trendyol kabul edilir.
        private static string PazaryeriNormal(string pz)
        {
            // Example: " Trendyol " becomes "trendyol", and null or blank also becomes "trendyol",
            // so both match the same marketplace.
            string n = (pz ?? "").Trim().ToLowerInvariant();
            return n.Length == 0 ? "trendyol" : n;
        }

        /// <summary>
        /// YildizDegil counts null and whitespace as not "*", so only an explicit "*" acts as a
        /// wildcard.
        /// </summary>
        private static bool YildizDegil(string s) => (s ?? "").Trim() != "*";

        // Geçersiz kaynakta null döner.
        internal static string KaynakNormal(string kaynak)
        {
            // Example: " Magaza " gives "magaza", while an unknown source such as "x" gives null.
            // Callers then show only the on/off state with no tooltip.
            string n = (kaynak ?? "").Trim().ToLowerInvariant();
            return n == KAYNAK_MAGAZA || n == KAYNAK_PAZARYERI || n == KAYNAK_HEPSI || n == KAYNAK_VARSAYILAN ? n : null;
        }

        // Ayarın seviyesi: sunucu bildirdiyse o, yoksa joker alanlardan çıkarılır.
        private static string SeviyeBul(Services.MobilKopruServisi.OtoOnayAyari o)
        {
            // A level reported by the server wins only if it is hepsi, pazaryeri or magaza.
            // Anything else, varsayilan included, falls through to the check on the wildcard
            // fields.
            if (o.Seviye != null && o.Seviye.Length > 0)
            {
                string s = o.Seviye.Trim().ToLowerInvariant();
                if (s == KAYNAK_HEPSI || s == KAYNAK_PAZARYERI || s == KAYNAK_MAGAZA)
                    return s;
            }
            bool ptm = !YildizDegil(o.Pazaryeri);
            bool mgy = !YildizDegil(o.MagazaId);
            // Wildcards give the level: both "*" is hepsi, a concrete marketplace with "*" store
            // is pazaryeri, and both concrete is magaza. A "*" marketplace with a concrete store
            // returns "", which matches no level.
            return ptm ? (mgy ? KAYNAK_HEPSI : "") : (mgy ? KAYNAK_PAZARYERI : KAYNAK_MAGAZA);
        }

        // Seviyeli olmayan sunucuda pazaryeri ayarları hesaba katılmaz.
        private List<Services.MobilKopruServisi.OtoOnayAyari> GecerliOtoOnay()
        {
            // In tiered mode the same list instance is returned, null entries included, and
            // OtoOnayCoz skips those. Otherwise a filtered copy drops null and marketplace-level
            // entries.
            return _seviyeli
                ? _otoOnay
                : _otoOnay.Where(o => o != null && SeviyeBul(o) != KAYNAK_PAZARYERI).ToList();
        }

        private static string OncelikMetni(bool seviyeli)
            => seviyeli
                ? "Öncelik: mağazanın kendi ayarı > pazaryeri ayarı > tüm mağazalar."
                : "Öncelik: mağazanın kendi ayarı > tüm mağazalar.";

        /// <summary>
        /// This header tooltip is the precedence line followed by the note that the owner changes
        /// the setting.
        /// </summary>
        private static string OtoOnayBaslikIpucu(bool seviyeli)
            => OncelikMetni(seviyeli) + Environment.NewLine + AYAR_TELEFONDAN;

        // Mağaza satırı metni: "Açık" / "Kapalı", ayar başka seviyeden geliyorsa kaynağıyla.
        internal static string OtoOnayKaynakMetni(bool aktif, string kaynak, string pazaryeriAdi)
        {
            // Example: (false, "hepsi") gives "Kapalı (tüm mağazalar ayarından)". A store-level,
            // default or invalid source shows only "Açık" or "Kapalı".
            string durum = aktif ? "Açık" : "Kapalı";
            switch (KaynakNormal(kaynak))
            {
                case KAYNAK_PAZARYERI:
                    // When no display name is given, the literal source word is used inside the
                    // brackets.
                    return durum + " (" + (string.IsNullOrWhiteSpace(pazaryeriAdi) ? KAYNAK_PAZARYERI : pazaryeriAdi.Trim()) + " ayarından)";
                case KAYNAK_HEPSI:
                    return durum + " (tüm mağazalar ayarından)";
                default: // KAYNAK_MAGAZA ya da boş/geçersiz
                    return durum;
            }
        }

        // Üyelik satırı metni — ortak değer + kaç ayarın farklı olduğu
        internal static string UyelikOtoOnayMetni(bool temel, int ayrisanPazaryeri, int ayrisanMagaza, string tekPazaryeriAdi)
        {
            // This builds the membership-row text from the common value and how many settings
            // differ. The wording in brackets is the opposite of the common value.
            string durum = temel ? "Açık" : "Kapalı";
            string tersi = temel ? "kapalı" : "açık";
            // Negative counts are clamped to zero, so they read as "no difference".
            int pz = Math.Max(0, ayrisanPazaryeri), mg = Math.Max(0, ayrisanMagaza);
            if (pz == 0 && mg == 0) return durum;   // fark yok — ortak değer
            string s;
            // Example: common on, one differing marketplace named "X" and no stores gives "Açık (X
            // ayarı kapalı)". With 2 marketplaces and 3 stores it gives "Açık (2 pazaryeri, 3
            // mağaza farklı)", 35 characters.
            if (mg == 0 && pz == 1 && !string.IsNullOrWhiteSpace(tekPazaryeriAdi))
                s = durum + " (" + tekPazaryeriAdi.Trim() + " ayarı " + tersi + ")";
            else if (mg == 0)
                s = durum + " (" + pz + " pazaryeri ayarı " + tersi + ")";
            else if (pz == 0)
                s = durum + " (" + mg + " mağazada " + tersi + ")";
            else
                s = durum + " (" + pz + " pazaryeri, " + mg + " mağaza farklı)";
            // Example: "Kapalı (" plus a 21-character marketplace name plus " ayarı açık)" is 41
            // characters, so it becomes "Kapalı (1 ayar farklı)".
            if (s.Length > UYELIK_METNI_EN_COK)     // uzun metin yerine yalnız sayı; ayrıntı ipucunda
                s = durum + " (" + (pz + mg) + " ayar farklı)";
            return s;
        }

        // Üyelik anahtarının otomatik onay özeti: tüm mağazalar değeri, pazaryeri ayarları ve
        // kendi anahtarı olmayan mağazaların ayarları.
        private UyelikOtoOzeti UyelikOtoOzetiHesapla()
        {
            // All values are resolved against the same filtered list, so the summary agrees with
            // the precedence shown in the tooltips.
            var liste = GecerliOtoOnay();
            // Resolving "*","*" skips the store and marketplace steps, which gives the all-stores
            // entry or the default off.
            var oz = new UyelikOtoOzeti { Temel = OtoOnayCoz(liste, "*", "*").Key };
            var gorulen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var o in liste)
            {
                // One item per distinct marketplace among the marketplace-level entries. When not
                // in tiered mode those entries are already filtered out, so this list stays empty.
                if (o == null || SeviyeBul(o) != KAYNAK_PAZARYERI) continue;
                string pz = PazaryeriNormal(o.Pazaryeri);
                if (gorulen.Add(pz))
                    oz.Pazaryerleri.Add(new OtoOnayMaddesi { Ad = PazaryeriAdi(pz), Aktif = OtoOnayCoz(liste, pz, "*").Key });
            }
            gorulen.Clear();
            // Stores are deduplicated on the lowercased "marketplace|store" pair. A store that has
            // its own active key is left out, because its own row shows its state.
            foreach (var o in UyelikMagazaAyarlari())
            {
                string anahtar = PazaryeriNormal(o.Pazaryeri) + "|" + (o.MagazaId ?? "").Trim().ToLowerInvariant();
                if (gorulen.Add(anahtar))
                    oz.Magazalar.Add(new OtoOnayMaddesi
                    {
                        Ad = PazaryeriAdi(o.Pazaryeri) + " / " + OtoOnayMagazaAdi(o),
                        Aktif = OtoOnayCoz(liste, o.Pazaryeri, o.MagazaId).Key
                    });
            }
            // Marketplaces are sorted by name. For stores, OrderBy on a bool puts false first,
            // which means settings differing from the common value are listed first, then by name.
            oz.Pazaryerleri = oz.Pazaryerleri.OrderBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
            oz.Magazalar = oz.Magazalar.OrderBy(x => x.Aktif == oz.Temel)
                .ThenBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
            return oz;
        }

        // Kendi aktif mağaza anahtarı olmayan mağazaların ayarları
        private List<Services.MobilKopruServisi.OtoOnayAyari> UyelikMagazaAyarlari()
        {
            // The entries kept have a concrete, non-blank store id and a marketplace other than
            // "*". Entries whose store has an active real store key are dropped. Revoked keys and
            // membership keys do not exclude anything.
            return _otoOnay.Where(o => o != null && !string.IsNullOrWhiteSpace(o.MagazaId)
                && (o.Pazaryeri ?? "").Trim() != "*" && o.MagazaId.Trim() != "*"
                && !_anahtarlar.Any(k => k != null && k.Aktif && !UyelikMi(k) && !SanalMi(k)
                    && AyniMagaza(k.Pazaryeri, k.MagazaId, o.Pazaryeri, o.MagazaId))).ToList();
        }

        // Boş pazaryeri Trendyol sayılır; karşılaştırma büyük/küçük harf duyarsız.
        private static bool AyniMagaza(string pz1, string mg1, string pz2, string mg2)
        {
            // Example: (null, " 12 ") and ("TRENDYOL", "12") match, because a blank marketplace
            // defaults and both fields are trimmed and compared ignoring case.
            string a = string.IsNullOrWhiteSpace(pz1) ? "trendyol" : pz1.Trim();
            string b = string.IsNullOrWhiteSpace(pz2) ? "trendyol" : pz2.Trim();
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                && string.Equals((mg1 ?? "").Trim(), (mg2 ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Ayarın mağaza adı: önce Trendyol mağaza listesi, sonra anahtar listesi, yoksa mağaza kimliği.
        private string OtoOnayMagazaAdi(Services.MobilKopruServisi.OtoOnayAyari o)
        {
            // Passing empty store ids on both sides turns AyniMagaza into a marketplace-only
            // check: the store-list lookup runs only for the default marketplace.
            string mg = (o.MagazaId ?? "").Trim();
            if (AyniMagaza(o.Pazaryeri, "", "trendyol", ""))
            {
                var t = _magazalar.FirstOrDefault(x => x != null && string.Equals((x.SellerId ?? "").Trim(), mg, StringComparison.OrdinalIgnoreCase));
                if (t != null && !string.IsNullOrWhiteSpace(t.MagazaAdi)) return t.MagazaAdi;
            }
            // Next, any store key with a name for the same store is used, revoked ones included.
            // The trimmed id is the last resort.
            var a = _anahtarlar.FirstOrDefault(x => x != null && !UyelikMi(x) && !string.IsNullOrWhiteSpace(x.MagazaAdi)
                && AyniMagaza(x.Pazaryeri, x.MagazaId, o.Pazaryeri, o.MagazaId));
            return a != null ? a.MagazaAdi : mg;
        }

        // Mağaza anahtarının otomatik onay durumu: sunucu değeri varsa o, yoksa ayar listesinden çözülür.
        private KeyValuePair<bool, string> MagazaOtoOnayi(Services.MobilKopruServisi.Anahtar a)
        {
            // A store key uses the server's own value when one is given, and its source is
            // normalized, possibly to null. Membership-scope keys and keys with no server value
            // are resolved locally.
            if (!UyelikMi(a) && a.OtoOnayEtkin.HasValue)
                return new KeyValuePair<bool, string>(a.OtoOnayEtkin.Value, KaynakNormal(a.OtoOnayKaynak));
            return OtoOnayCoz(GecerliOtoOnay(), a.Pazaryeri, a.MagazaId);
        }

        // "Otomatik onay" hücresi metni
        private string OtoOnayMetni(Services.MobilKopruServisi.Anahtar a, UyelikOtoOzeti oz)
        {
            // Revoked keys, and a null key, show only a dash.
            if (a == null || !a.Aktif) return "—";
            if (UyelikGenelSatiriMi(a))
            {
                // The first differing marketplace's name is passed along, but UyelikOtoOnayMetni
                // uses it only when that marketplace is the single difference.
                var r = oz.Pazaryerleri.FirstOrDefault(x => x.Aktif != oz.Temel);
                return UyelikOtoOnayMetni(oz.Temel, oz.AyrisanPazaryeri, oz.AyrisanMagaza,
                    r == null ? null : r.Ad);
            }

            var c = MagazaOtoOnayi(a);
            // Store rows use the key's own marketplace display name in the "(… ayarından)" text.
            return OtoOnayKaynakMetni(c.Key, c.Value, PazaryeriAdi(a.Pazaryeri));
        }

        // Otomatik onay hücresi ipucu; gösterilecek bilgi yoksa null.
        private string OtoOnayIpucu(Services.MobilKopruServisi.Anahtar a, UyelikOtoOzeti oz)
        {
            // Revoked keys get no tooltip. For store rows the tooltip appears only when the value
            // is inherited.
            if (a == null || !a.Aktif) return null;
            string ks = Environment.NewLine;
            if (UyelikGenelSatiriMi(a))
            {
                // A membership row with no marketplace or store entries gets no tooltip, because
                // the cell text already says everything.
                int say = oz.Pazaryerleri.Count + oz.Magazalar.Count;
                if (say == 0) return null;
                var s = new StringBuilder();
                s.AppendLine("Tüm mağazalar: " + (oz.Temel ? "Açık" : "Kapalı"));
                int k = 0;
                if (oz.Pazaryerleri.Count > 0)
                {
                    s.AppendLine("Pazaryeri ayarları:");
                    foreach (var x in oz.Pazaryerleri)
                    {
                        // The counter k is shared by both loops. Example: 15 marketplaces and 10
                        // stores list all 15 marketplaces, then 5 stores, then "… ve 5 ayar daha".
                        if (k >= IPUCU_EN_COK) break;
                        s.AppendLine("• " + x.Ad + ": " + (x.Aktif ? "Açık" : "Kapalı"));
                        k++;
                    }
                }
                if (oz.Magazalar.Count > 0 && k < IPUCU_EN_COK)
                {
                    s.AppendLine("Kendi ayarı olan mağazalar:");
                    foreach (var x in oz.Magazalar)
                    {
                        if (k >= IPUCU_EN_COK) break;
                        s.AppendLine("• " + x.Ad + ": " + (x.Aktif ? "Açık" : "Kapalı"));
                        k++;
                    }
                }
                // The remainder line appears only when the limit cut something off, that is when
                // the total is above k.
                if (say > k) s.AppendLine("… ve " + (say - k) + " ayar daha");
                s.AppendLine(OncelikMetni(_seviyeli));
                s.Append(AYAR_TELEFONDAN);
                return s.ToString();
            }
            var c = MagazaOtoOnayi(a);
            // A store without its own setting explains which level supplies the value. An own
            // setting or the default off returns null below.
            if (KaynakNormal(c.Value) == KAYNAK_PAZARYERI)
                return "Bu mağazanın kendi ayarı yok; " + (PazaryeriAdi(a.Pazaryeri)) + " ayarı geçerli." + ks
                    + OncelikMetni(_seviyeli) + ks + AYAR_TELEFONDAN;
            if (KaynakNormal(c.Value) == KAYNAK_HEPSI)
                return "Bu mağazanın kendi ayarı yok; tüm mağazalar ayarı geçerli." + ks + OncelikMetni(_seviyeli) + ks + AYAR_TELEFONDAN;
            return null;
        }

        // Üyelik anahtarının tüm mağazalar satırı (sanal mağaza satırları hariç)
        private static bool UyelikGenelSatiriMi(Services.MobilKopruServisi.Anahtar a)
            => UyelikMi(a) && (a.MagazaId == "*" || string.IsNullOrWhiteSpace(a.MagazaId));

        // Hücre değeri ham sayı kalır; eski sorular varsa gösterilen metne "(+N eski)" eklenir.
        private void BekleyenBicimle(object sender, DataGridViewCellFormattingEventArgs e)
        {
            try
            {
                // Header cells arrive with index -1 and are skipped. Only cells in the column
                // named "bekleyen" are reformatted.
                if (dgv == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (dgv.Columns[e.ColumnIndex].Name != "bekleyen") return;
                var a = dgv.Rows[e.RowIndex].Tag as Services.MobilKopruServisi.Anahtar;
                // Rows without an Anahtar tag, or with no old questions, keep the raw number.
                if (a == null || a.BekleyenEski <= 0) return; // eski soru yok, ham sayı görünür
                // Example: 3 pending and 2 old show as "3 (+2 eski)". FormattingApplied tells the
                // grid to use this string as the display text.
                e.Value = BekleyenMetni(a.Bekleyen, a.BekleyenEski);
                e.FormattingApplied = true;
            }
            catch { /* formatting hatası kritik değil */ }
        }

        /// <summary>
        /// Example: (4, 0) gives "4". The old-question suffix appears only for a positive count.
        /// </summary>
        internal static string BekleyenMetni(int bekleyen, int bekleyenEski)
            => bekleyen + (bekleyenEski > 0 ? " (+" + bekleyenEski + " eski)" : "");

        /// <summary>
        /// Only generate, membership and renew are disabled. Copy, revoke and refresh stay
        /// clickable, and refresh is held back by the busy flag instead.
        /// </summary>
        private void DugmeleriKilitle(bool kilit)
        {
            // The form can be closed while a request is awaited, so the finally blocks would
            // otherwise touch disposed buttons.
            if (IsDisposed) return;
            btnUret.Enabled = btnUyelik.Enabled = btnYenile.Enabled = !kilit;
        }

        /// <summary>
        /// SeciliAnahtar also returns null when the current row's Tag is not an Anahtar, and it
        /// shows no message in that case.
        /// </summary>
        private Services.MobilKopruServisi.Anahtar SeciliAnahtar()
        {
            if (dgv.CurrentRow == null)
            {
                MessageBox.Show(this, "Listeden bir satır seçin.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return dgv.CurrentRow.Tag as Services.MobilKopruServisi.Anahtar;
        }

        private void SatiriSec(string apiKey)
        {
            // A blank key selects nothing. Otherwise the first row with an exactly equal ApiKey
            // (ordinal, case-sensitive) is chosen.
            if (string.IsNullOrWhiteSpace(apiKey)) return;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                var a = r.Tag as Services.MobilKopruServisi.Anahtar;
                if (a != null && a.ApiKey == apiKey)
                {
                    r.Selected = true;
                    // Setting CurrentCell moves the current row too, which SeciliAnahtar and
                    // renewal read.
                    dgv.CurrentCell = r.Cells[0];
                    return;
                }
            }
        }

        private void BilgileriKopyala()
        {
            var a = SeciliAnahtar();
            if (a == null) return;
            // Virtual rows have no secret of their own. The user is sent to the membership row
            // instead of getting empty details.
            if (SanalMi(a))
            {
                MessageBox.Show(this,
                    "Bu satır üyelik anahtarının kapsadığı bir mağazayı gösteriyor; ayrı bir anahtarı yok." + Environment.NewLine +
                    "Bilgiler için \"Tüm mağazalar\" satırını seçin.",
                    "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Revoked keys can still be copied, but only after the user confirms.
            if (!a.Aktif)
            {
                var onay = MessageBox.Show(this,
                    "Bu anahtar İPTAL EDİLMİŞ durumda; bu bilgilerle giriş yapılamaz." + Environment.NewLine +
                    "Yine de kopyalansın mı?",
                    "İptal Edilmiş Anahtar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (onay != DialogResult.Yes) return;
            }
            PanoyaYaz(MesajMetni(a));
            lblDurum.Text = "Bilgiler panoya kopyalandı.";
        }

        // Mağaza sahibine gönderilecek erişim bilgisi metni
        private static string MesajMetni(Services.MobilKopruServisi.Anahtar a)
        {
            // The membership text leaves out the marketplace line and warns that the details open
            // every store. The store text shows the stored marketplace code, not its display name.
            bool uyelik = UyelikMi(a);
            var s = new StringBuilder();
            s.AppendLine(uyelik
                ? "NormeRex mobil uygulaması — erişim bilgileriniz (tüm mağazalar)"
                : "NormeRex mobil uygulaması — mağaza erişim bilgileriniz");
            s.AppendLine();
            if (uyelik)
            {
                s.AppendLine("Mağaza: Tüm mağazalar");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(a.MagazaAdi))
                    s.AppendLine("Mağaza: " + a.MagazaAdi);
                // Only a null code is replaced by the default code. Any other value is written as
                // stored.
                s.AppendLine("Pazaryeri: " + (a.Pazaryeri ?? "trendyol"));
            }
            s.AppendLine();
            // The key and the secret are written in plain text, because the owner types both into
            // the mobile app.
            s.AppendLine("API Key        : " + a.ApiKey);
            s.AppendLine("API Secret Key : " + a.ApiSecret);
            s.AppendLine();
            if (uyelik)
            {
                s.AppendLine("Bu anahtar tüm mağazalarınızı bağlar.");
                s.AppendLine("Uygulamayı açıp bu iki bilgiyi girdiğinizde bütün mağazalarınıza gelen");
                s.AppendLine("müşteri sorularını görebilir ve cevaplayabilirsiniz.");
                s.AppendLine();
                s.AppendLine("Bu bilgiler tüm mağazalarınıza erişim verir, başkasıyla paylaşmayınız.");
            }
            else
            {
                s.AppendLine("Uygulamayı açıp bu iki bilgiyi girdiğinizde mağazanıza gelen");
                s.AppendLine("müşteri sorularını görebilir ve cevaplayabilirsiniz.");
                s.AppendLine();
                s.AppendLine("Bu bilgiler mağazanıza özeldir, başkasıyla paylaşmayınız.");
            }
            return s.ToString();
        }

        private void PanoyaYaz(string metin)
        {
            try
            {
                // Clipboard.SetText throws on null or empty text and when the clipboard is locked.
                // All of these are swallowed, so callers still report that the text was copied.
                Clipboard.SetText(metin);
            }
            catch { /* pano meşgulse sessiz geç */ }
        }
    }
}
