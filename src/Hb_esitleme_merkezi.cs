/*
 * Compares a Hepsiburada store's own listings with our stock and price targets, and lets the user
 * push stock or price corrections back to the store. The user picks a store and EnvanteriCekAsync
 * pulls the marketplace inventory through Ana_form. On a background task it matches each listing
 * SKU to our products and builds a DataTable; hidden flag columns in that table drive the DataView
 * filters and the send buttons. GuncellemeGonderAsync sends only the flagged rows that are
 * currently visible, writes failures to the persistent result table through SonuclariKaliciYaz,
 * and refreshes the red counter button. _calisiyor, _iptal, _tablo, _yuklenenMagaza and
 * _yuklemeZamani are shared state: a fetch must finish before sends or the missing-products panel
 * can act, and only one fetch or send runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Hepsiburada'daki KENDİ ürünlerimizi bizdeki stok+fiyatla karşılaştırır.
    ///
    /// Akış: mağaza seç → "Envanteri Çek" → her HB listing'i kendi SKU'suna göre
    ///   bizim ürünümüzle karşılaştır → tablo.
    ///
    /// Güncellenemeyen gönderimler kalıcı listeye yazılır (hb_esitleme_sonuc);
    /// "Güncellenemeyen Ürünler" ekranı burayı gösterir.
    /// </summary>
    public class Hb_esitleme_merkezi : Form
    {
        /// <summary>
        /// A single static client shared by every instance of this form; it is handed to the store
        /// manager when the store list loads.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        // Eksik Ürünler sekmesi: eldeki veri bu kadar eskiyse "tekrar çek" denir (bkz. Eksik_urun_paneli).
        private static readonly TimeSpan EksikAzamiVeriYasi = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Every Hepsiburada network call and catalogue calculation goes through this main form;
        /// this window only starts them and shows their results.
        /// </summary>
        private readonly Ana_form _anaForm;
        private ComboBox cmbMagaza, cmbFiltre, cmbAltFiltre;
        private TextBox txtAra;
        private Button btnCek, btnDurdur, btnStokGuncelle, btnFiyatGuncelle, btnSonuclar;
        private Label lblSonucNot, lblOzet, lblDurum;
        private DataGridView dgv;
        private RichTextBox rtbLog;
        private SplitContainer bolme;
        /// <summary>
        /// Holds the full comparison result of the last successful fetch. It stays null until then,
        /// which blocks both filtering and sending.
        /// </summary>
        private DataTable _tablo;
        /// <summary>
        /// A new source is created at the start of each fetch or send. The Durdur button and the
        /// FormClosed handler cancel whichever one is current.
        /// </summary>
        private CancellationTokenSource _iptal;
        /// <summary>
        /// Guards against running two operations at once. It is set at the start of a fetch or send
        /// and cleared in that method's finally block. EksikGonderimEngeli and the panel's busy
        /// handler also read it.
        /// </summary>
        private bool _calisiyor;

        // ---------- Eksik Ürünler sekmesi (NormeRex'de olup mağazada olmayanlar → buradan aç) ----------
        private Eksik_urun_paneli pnlEksik;

        // cmbFiltre'de "NormeRex'de olup mağazada olmayanlar" seçeneğinin sırası.
        private const int EksikFiltreSirasi = 3;
        /// <summary>
        /// Set only after a fetch completes, so a failed or cancelled fetch leaves this null and
        /// keeps sends from the missing-products panel blocked.
        /// </summary>
        private MagazaKaydi _yuklenenMagaza;     // Eksik sekmesine gönderecek kimlikler (çekimin mağazası)
        /// <summary>
        /// Compared with EksikAzamiVeriYasi. For example, data fetched at 10:00 blocks sends from a
        /// little after 10:30 onward.
        /// </summary>
        private DateTime _yuklemeZamani;         // Eksik sekmesi verinin yaşını bundan okur

        /// <summary>
        /// The UI is built first so that the Load handler below finds cmbMagaza and btnSonuclar
        /// already created.
        /// </summary>
        public Hb_esitleme_merkezi(Ana_form anaForm)
        {
            _anaForm = anaForm;
            ArayuzKur();
            // Sonuçların yazıldığı kalıcı tablolar bir kez hazırlanır (yoksa yazılamaz).
            Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.TablolariHazirla();
            // Runs after the window is shown. The store list loads before the counter refresh, and
            // each method catches its own errors, so a failed store list does not stop the
            // counter.
            Load += async (s, e) =>
            {
                await MagazalariYukleAsync();
                await SonucSayisiniYenileAsync();
            };
            // Stops any fetch or send still running and the missing-products panel's own work.
            // Exceptions are ignored so that closing cannot fail here.
            FormClosed += (s, e) =>
            {
                try { _iptal?.Cancel(); } catch { }
                try { pnlEksik?.Durdur(); } catch { }
            };
            // Gönderim sürerken kapatma onay ister.
            FormClosing += (s, e) =>
            {
                // Asks only when the panel reports an active send. Any answer other than Yes
                // cancels the close. A running fetch or stock/price send does not prompt;
                // FormClosed cancels it.
                if (pnlEksik != null && pnlEksik.Gonderiyor &&
                    MessageBox.Show(this,
                        "Mağazaya gönderim sürüyor. Pencere kapanırsa sonuçlar ekrana yazılamaz " +
                        "(pazaryerine iletilmiş ürünler geri alınmaz). Yine de kapatılsın mı?",
                        "Gönderim sürüyor",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>"Eksik Ürünler" filtresi seçili mi?</summary>
        private bool EksikModu => cmbFiltre.SelectedIndex == EksikFiltreSirasi;

        /// <summary>Gösterilen alanı seçili filtreye göre ayarlar: Eksik Ürünler → liste yerine kendi sekmesi.</summary>
        private void GorunumAyarla()
        {
            // In missing-products mode the grid, the search box and both send buttons are hidden
            // or disabled, because they act on the grid's DataView rather than on the panel.
            bool eksik = EksikModu;
            pnlEksik.Visible = eksik;
            dgv.Visible = !eksik;
            txtAra.Enabled = !eksik;
            btnStokGuncelle.Visible = !eksik;
            btnFiyatGuncelle.Visible = !eksik;
            // The grid and the panel share Panel1, so the panel is raised on top when it becomes
            // visible.
            if (eksik) pnlEksik.BringToFront();
        }

        /// <summary>Eksik Ürünler'den HB'ye gönderim yapılamıyorsa neden (varsa).</summary>
        private string EksikGonderimEngeli()
        {
            // Returns null when sending is allowed, otherwise a message for the user. The checks
            // run in order: another operation is busy, no fetch has been done, the data is too
            // old.
            if (_calisiyor) return "Başka bir işlem sürüyor; bitmesini bekleyin.";
            if (_yuklenenMagaza == null || _tablo == null)
                return "Önce \"Envanteri Çek\" ile mağazanın güncel listesini çekin.";
            // For example, data fetched 45.9 minutes ago exceeds 30 minutes, and the cast
            // truncates the age so the message reports 45 minutes.
            if (DateTime.Now - _yuklemeZamani > EksikAzamiVeriYasi)
                return "Ekrandaki liste " + (int)(DateTime.Now - _yuklemeZamani).TotalMinutes + " dakika önce çekildi; " +
                       "o arada mağazaya ürün eklenmiş olabilir. Aynı ürün iki kez gönderilmesin diye " +
                       "\"Envanteri Çek\" ile yenileyip tekrar deneyin.";
            return null;
        }

        // =====================================================================
        //  Arayüz
        // =====================================================================

        private void ArayuzKur()
        {
            Text = "Hepsiburada Envanter";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(1320, 820);
            MinimumSize = new System.Drawing.Size(1000, 600);

            // The top band holds three flow rows plus the summary label docked at its bottom.
            var ust = new Panel { Dock = DockStyle.Top, Height = 142, Padding = new Padding(12, 10, 12, 6) };

            var panelMagaza = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            panelMagaza.Controls.Add(new Label { Text = "Mağaza:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            cmbMagaza = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
            panelMagaza.Controls.Add(cmbMagaza);

            btnCek = new Button { Text = "Envanteri Çek", Width = 130, Height = 26, Margin = new Padding(14, 2, 0, 0) };
            btnCek.Click += async (s, e) => await EnvanteriCekAsync();
            panelMagaza.Controls.Add(btnCek);

            // Enabled only while a fetch or send is running. A click cancels the current token;
            // the running method then catches OperationCanceledException.
            btnDurdur = new Button { Text = "Durdur", Width = 90, Height = 26, Enabled = false, Margin = new Padding(6, 2, 0, 0) };
            btnDurdur.Click += (s, e) => { try { _iptal?.Cancel(); } catch { } };
            panelMagaza.Controls.Add(btnDurdur);

            // Both send buttons stay disabled until a fetch finds at least one mismatch of their
            // kind. They call the same routine with stokMu set to true or false.
            btnStokGuncelle = new Button { Text = "Stokları Güncelle", Width = 150, Height = 26, Enabled = false, Margin = new Padding(18, 2, 0, 0) };
            btnStokGuncelle.Click += async (s, e) => await GuncellemeGonderAsync(true);
            panelMagaza.Controls.Add(btnStokGuncelle);

            btnFiyatGuncelle = new Button { Text = "Fiyatları Güncelle", Width = 150, Height = 26, Enabled = false, Margin = new Padding(6, 2, 0, 0) };
            btnFiyatGuncelle.Click += async (s, e) => await GuncellemeGonderAsync(false);
            panelMagaza.Controls.Add(btnFiyatGuncelle);

            lblDurum = new Label { AutoSize = true, Margin = new Padding(14, 7, 0, 0), ForeColor = System.Drawing.Color.DimGray };
            panelMagaza.Controls.Add(lblDurum);

            var panelFiltre = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            panelFiltre.Controls.Add(new Label { Text = "Filtre:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            cmbFiltre = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            // The item order is significant: FiltreUygula and AltFiltreDurumu test index 1
            // (linked), index 2 (not linked) and EksikFiltreSirasi, which is 3 (missing in the
            // store).
            cmbFiltre.Items.AddRange(new object[] { "Hepsi", "NormeRex'ye bağlı", "Bağlı olmayanlar", "NormeRex'de olup mağazada olmayanlar" });
            // The index is set before the handler is attached. Otherwise GorunumAyarla would run
            // now and touch pnlEksik, which is only created further down.
            cmbFiltre.SelectedIndex = 0;
            Ty_envanter_merkezi.AcilirGenislikAyarla(cmbFiltre);
            // AltFiltreDurumu runs first so the sub-filter is already reset when the view is
            // rebuilt.
            cmbFiltre.SelectedIndexChanged += (s, e) => { AltFiltreDurumu(); FiltreUygula(); };
            panelFiltre.Controls.Add(cmbFiltre);

            cmbAltFiltre = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Enabled = false };
            // Index 1 limits rows to stock mismatches and index 2 to price mismatches;
            // FiltreUygula applies them only under the linked filter.
            cmbAltFiltre.Items.AddRange(new object[] { "Hepsi", "Stok uyuşmazlığı", "Fiyat uyuşmazlığı" });
            cmbAltFiltre.SelectedIndex = 0;
            cmbAltFiltre.SelectedIndexChanged += (s, e) => FiltreUygula();
            panelFiltre.Controls.Add(cmbAltFiltre);

            panelFiltre.Controls.Add(new Label { Text = "Ara (kod / ad):", AutoSize = true, Margin = new Padding(16, 7, 6, 0) });
            txtAra = new TextBox { Width = 240 };
            // Enter tuşu filtreyi anında çalıştırır
            txtAra.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Marks the Enter key press as handled so it is not passed on to the text box.
                    e.SuppressKeyPress = true;
                    FiltreUygula();
                }
            };
            // Her metin değişikliğinde de uygular
            txtAra.TextChanged += (s, e) => FiltreUygula();
            panelFiltre.Controls.Add(txtAra);

            var btnKilavuz = KilavuzDugmesi.Olustur("envanter");
            btnKilavuz.Margin = new Padding(16, 2, 3, 0);
            panelFiltre.Controls.Add(btnKilavuz);

            var panelSonuc = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            btnSonuclar = new Button
            {
                Text = "Güncellenemeyen Ürünler",
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(0, 2, 0, 4),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = true
            };
            // The null-conditional call makes the button do nothing when no main form was
            // supplied.
            btnSonuclar.Click += (s, e) => _anaForm?.HbSonucFormunuAc();
            panelSonuc.Controls.Add(btnSonuclar);
            lblSonucNot = new Label
            {
                AutoSize = true,
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(18, 9, 0, 0),
                Text = "Yalnızca \"Tam Stok + Fiyat Güncelleme (karşılaştırmalı)\" koşularının ve bu ekrandan yaptığınız güncellemelerin sonuçlarını gösterir."
            };
            panelSonuc.Controls.Add(lblSonucNot);

            // Replaced with the per-fetch counts after each successful fetch.
            lblOzet = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = System.Drawing.Color.DimGray, Text = "Mağaza seçip \"Envanteri Çek\"e basın. Filtreler çekilen veri üzerinde anında çalışır; yeniden çekmeye gerek yoktur." };

            // WinForms docks the last-added control first. panelMagaza, added last, therefore sits
            // at the very top, followed by panelFiltre and panelSonuc, with lblOzet at the bottom.
            ust.Controls.Add(lblOzet);
            ust.Controls.Add(panelSonuc);
            ust.Controls.Add(panelFiltre);
            ust.Controls.Add(panelMagaza);

            // Üstte tablo, altta işlem günlüğü
            bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 520 };
            // Columns are generated from the bound DataView. Each rebind recreates them, which is
            // why FiltreUygula hides the helper columns again every time.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.Color.White,
                AllowUserToOrderColumns = true
            };
            // Rebinding recreates the grid rows and drops their styles, so the colours are
            // reapplied after every binding.
            dgv.DataBindingComplete += (s, e) => SatirlariRenklendir();

            // This one log box is shared: Ana_form's calls and the missing-products panel write to
            // it as well as LogYaz.
            rtbLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Consolas", 9F), DetectUrls = false };
            // Eksik Ürünler sekmesi (bkz. Eksik_urun_paneli) — başlangıçta gizli,
            // yalnız "Eksik Ürünler" filtresi seçilince gösterilir (o zaman ÜSTTEKİ TABLONUN yerine gelir).
            pnlEksik = new Eksik_urun_paneli
            {
                Visible = false,
                PlatformAdi = "Hepsiburada",
                Gunluk = rtbLog,
                MagazaAdiGetir = () => _yuklenenMagaza == null ? "" : _yuklenenMagaza.Adi,
                GonderimEngeli = EksikGonderimEngeli
            };
            // Reads _yuklenenMagaza when the panel calls it, so sends go to the store of the last
            // completed fetch rather than to the store currently selected in the combo box.
            pnlEksik.Gonderici = async (ted, kodlar, ilerleme, ct) =>
            {
                // The store reference is copied once so that all three credentials come from the
                // same record.
                var h = _yuklenenMagaza;
                return await _anaForm.HbEksikleriGonderAsync(h.Adi, h.MerchantId, h.ServisAnahtari, ted, kodlar, rtbLog, ilerleme, ct);
            };
            // Hepsiburada'da liste ÜSTTEKİ TABLONUN yerine gelir → denetimleri tek panel kilitler.
            pnlEksik.MesgulDegisti += mesgul =>
            {
                // While the panel is busy, fetching and store selection stay locked. They also
                // remain locked if a fetch or send of this form is running. The filter combo is
                // locked so the user cannot leave the missing view during a send.
                btnCek.Enabled = !mesgul && !_calisiyor;
                cmbMagaza.Enabled = !mesgul && !_calisiyor;
                cmbFiltre.Enabled = !mesgul;
            };
            bolme.Panel1.Controls.Add(dgv);
            bolme.Panel1.Controls.Add(pnlEksik);
            bolme.Panel2.Controls.Add(rtbLog);

            // bolme is added before ust so that ust docks first at the top and bolme fills the
            // remaining space.
            Controls.Add(bolme);
            Controls.Add(ust);
        }

        /// <summary>
        /// Sonucu henüz gelmeyen gönderimleri arka planda sorar; bitince sayı yenilenir.
        /// Hata/iptalde hiçbir şey olmaz (ekran akışını bozmadan).
        /// </summary>
        private void BekleyenleriArkadaCoz()
        {
            try
            {
                // The task is started but not awaited, so the send method finishes without waiting
                // for pending results to resolve.
                Task.Run(async () =>
                {
                    // Uses CancellationToken.None, so closing the window does not stop the
                    // background resolution. Its exceptions are swallowed inside the task.
                    try { await _anaForm.HbBekleyenleriOtomatikCozAsync(CancellationToken.None); }
                    catch { }
                })
                .ContinueWith(_ =>
                {
                    // Form kapanmışsa ekrana dokunulmaz.
                    try
                    {
                        // The continuation runs on a thread-pool thread. BeginInvoke needs a live
                        // window handle, so a closed form is skipped here and any remaining race
                        // ends in the empty catch.
                        if (IsDisposed || !IsHandleCreated) return;
                        // Moves the counter refresh onto the UI thread. The async lambda is
                        // fire-and-forget, and SonucSayisiniYenileAsync catches its own errors.
                        BeginInvoke(new Action(async () => await SonucSayisiniYenileAsync()));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Hepsiburada'ya gönderilen ürünlerden güncellenemeyenleri kalıcı listeye yazar
        /// — böylece "Güncellenemeyen Ürünler" ekranında görünür.
        /// </summary>
        private void SonuclariKaliciYaz(Hb_esitleme_merkezi.MagazaKaydi magaza, List<Ana_form.HbGonderimSonucu> sonuclar, bool stokMu)
        {
            // The whole body sits in a try block, so a persistence failure only logs a warning and
            // does not fail the send that called it.
            try
            {
                // When there are no results, or all succeeded, nothing is recorded. Runs therefore
                // appear in the result list only when something failed.
                if (sonuclar == null || sonuclar.Count == 0) return;
                var sorunlu = new List<Ana_form.HbGonderimSonucu>();
                foreach (var n in sonuclar) 
                    if (!n.Basarili)
                        sorunlu.Add(n);
                if (sorunlu.Count == 0) return;

                // Indexes the current table by sent SKU, ignoring case, so response SKUs match
                // regardless of letter case. If a SKU appears twice, the last row wins.
                var bizim = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
                if (_tablo != null)
                    foreach (DataRow r in _tablo.Rows)
                    {
                        string sku = r["Gönderilen Kod (SKU)"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(sku)) bizim[sku] = r;
                    }
                // Opens a run record that KosuBitir closes below with the counts.
                long kosuId = Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.KosuBaslat(
                    magaza.Adi, null, false);
                var kayitlar = new List<Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.SonucSatiri>();
                foreach (var n in sorunlu)
                {
                    // A failure whose SKU is not in the table is still recorded, with null detail
                    // fields. A null SKU looks up an empty string, which never matches because
                    // blank SKUs were skipped above.
                    bizim.TryGetValue(n.Sku ?? "", out var r);
                    kayitlar.Add(new Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.SonucSatiri
                    {
                        KosuId = kosuId,
                        Magaza = magaza.Adi,
                        Tedarikci = r?["Tedarikçi"]?.ToString(),
                        Sku = n.Sku,                                    // gönderimde kullanılan SKU
                        HbSku = r?["HB SKU"]?.ToString(),
                        UrunAdi = r?["Ürün Adı"]?.ToString(),
                        Islem = stokMu ? "STOK" : "FİYAT",
                        BizdekiStok = r == null || r["Bizdeki Stok"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["Bizdeki Stok"]),
                        BizdekiFiyat = r == null || r["Bizdeki Fiyat"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["Bizdeki Fiyat"]),
                        HbStok = r == null || r["HB Stok"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["HB Stok"]),
                        HbFiyat = r == null || r["HB Fiyat"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["HB Fiyat"]),
                        Durum = string.IsNullOrWhiteSpace(n.Durum) ? "Hata" : n.Durum,
                        HataMesaji = n.Mesaj,
                        UploadId = n.UploadId
                    });
                }
                Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.SonucYaz(kayitlar);
                // For example, 10 results with 3 failures are stored as gonderilen 10, basarili 7,
                // hatali 3.
                Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI",
                    new Dictionary<string, int>
                    {
                        { "gonderilen", sonuclar.Count },
                        { "basarili", sonuclar.Count - sorunlu.Count },
                        { "hatali", sorunlu.Count }
                    },
                    "Envanter ekranından " + (stokMu ? "stok" : "fiyat") + " gönderimi");
                LogYaz("[KAYIT] " + sorunlu.Count + " sorunlu kayıt \"Güncellenemeyen Ürünler\" listesine yazıldı.");
            }
            catch (Exception ex)
            {
                LogYaz("[UYARI] Sonuçlar kalıcı listeye yazılamadı: " + ex.Message);
            }
        }

        /// <summary>Ekranın üstündeki "Güncellenemeyen Ürünler" butonu: son 7 günde güncellenemeyen kayıt sayısını gösterir.</summary>
        private async Task SonucSayisiniYenileAsync()
        {
            try
            {
                // The count runs on the thread pool. Any database error returns -1, which falls
                // into the else branch and shows the plain caption.
                int sayi = await Task.Run(() =>
                {
                    try
                    {
                        // Creates the tables if needed, so a fresh database counts 0 instead of
                        // failing on a missing table.
                        Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.TablolariHazirla();
                        using (var con = new System.Data.SQLite.SQLiteConnection(Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.Baglanti))
                        {
                            con.Open();
                            // Excludes statuses that are not failures; the doubled quote in
                            // 'HB''DE YOK' is SQL escaping. The cutoff is SQLite's local time
                            // minus 7 days, compared as text, so it works only when tarih is
                            // stored in the same local date-time text form.
                            using (var t = new System.Data.SQLite.SQLiteCommand(
                                @"SELECT COUNT(*) FROM hb_esitleme_sonuc WHERE durum NOT IN ('Güncellendi','SADECE KONTROL','BİZDE YOK','HB''DE YOK')  
                                   AND tarih >= datetime('now','localtime','-7 days');", con))
                            {
                                var o = t.ExecuteScalar();
                                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                            }
                        }
                    }
                    catch { return -1; }
                }).ConfigureAwait(true);
                // The form may have been closed while the query was running.
                if (btnSonuclar == null || btnSonuclar.IsDisposed) return;
                if (sayi > 0)
                {
                    // N0 adds the culture's group separator, so 1234 shows as 1,234 or 1.234
                    // depending on the culture.
                    btnSonuclar.Text = "Güncellenemeyen Ürünler: " + sayi.ToString("N0");
                    btnSonuclar.UseVisualStyleBackColor = false;
                    btnSonuclar.BackColor = System.Drawing.Color.Firebrick;
                    btnSonuclar.ForeColor = System.Drawing.Color.White;
                    // Creates a bold copy of the current font; the else branch switches back to
                    // regular the same way.
                    btnSonuclar.Font = new System.Drawing.Font(btnSonuclar.Font, System.Drawing.FontStyle.Bold);
                }
                else
                {
                    btnSonuclar.Text = "Güncellenemeyen Ürünler";
                    btnSonuclar.UseVisualStyleBackColor = true;
                    btnSonuclar.BackColor = System.Drawing.SystemColors.Control;
                    btnSonuclar.ForeColor = System.Drawing.SystemColors.ControlText;
                    btnSonuclar.Font = new System.Drawing.Font(btnSonuclar.Font, System.Drawing.FontStyle.Regular);
                }
            }
            catch { }
        }

        // =====================================================================
        //  Filtreleme (DataView — anlık)
        // =====================================================================

        /// <summary>
        /// Alt filtre (stok/fiyat uyuşmazlığı) yalnız "NormeRex'ye bağlı" seçiliyken açıktır;
        /// kapanınca "Hepsi"ye döner.
        /// </summary>
        private void AltFiltreDurumu()
        {
            // Only index 1 ("NormeRex'ye bağlı") has stock and price flags worth filtering on.
            cmbAltFiltre.Enabled = cmbFiltre.SelectedIndex == 1;
            // Resets the sub-filter so that choosing the linked filter again starts from "Hepsi".
            if (!cmbAltFiltre.Enabled)
                cmbAltFiltre.SelectedIndex = 0;
        }

        // =====================================================================
        //  Mağaza listesi
        // =====================================================================

        private async Task MagazalariYukleAsync()
        {
            try
            {
                var mm = new HepsiburadaMagazaManager(_http);
                // Expects a JSON object with a success flag and a magazalar array whose items have
                // magaza_adi, magaza_id and servis_anahtari. A missing field throws on ToString
                // and ends in the catch, keeping the stores already added.
                var dt = JsonConvert.DeserializeObject<dynamic>(await mm.FetchNonExpiredHepsiburadaMagazaDetailsAsync());
                // The list is cleared first so that reloading does not duplicate entries.
                cmbMagaza.Items.Clear();
                if (dt != null && dt.success == true && dt.magazalar != null)
                {
                    foreach (var x in dt.magazalar)
                        cmbMagaza.Items.Add(new MagazaKaydi
                        {
                            Adi = x.magaza_adi.ToString(),
                            MerchantId = x.magaza_id.ToString(),
                            ServisAnahtari = x.servis_anahtari.ToString()
                        });
                }
                // The first store is selected automatically; without any store, only a warning is
                // logged.
                if (cmbMagaza.Items.Count > 0) cmbMagaza.SelectedIndex = 0;
                else LogYaz("[UYARI] Aboneliği devam eden Hepsiburada mağazası bulunamadı.");
            }
            catch (Exception ex)
            {
                LogYaz("[HATA] Mağazalar yüklenemedi: " + ex.Message);
            }
        }

        private sealed class MagazaKaydi
        {
            /// <summary>
            /// Holds one store's identity and credentials. For Adi "Depo" and MerchantId "123", the
            /// combo shows "Depo (123)" and DbAnahtari is "[Depo, 123]", the key under which
            /// inventory and catalogue rows are read.
            /// </summary>
            public string Adi, MerchantId, ServisAnahtari;
            /// <summary>Bizim tablolardaki mağaza anahtarı.</summary>
            public string DbAnahtari => "[" + Adi + ", " + MerchantId + "]";
            public override string ToString() => Adi + " (" + MerchantId + ")";
        }

        // =====================================================================
        //  Envanteri çek + karşılaştır
        // =====================================================================

        private async Task EnvanteriCekAsync()
        {
            // Ignores a click while another fetch or send is running.
            if (_calisiyor) return;
            var magaza = cmbMagaza.SelectedItem as MagazaKaydi;
            if (magaza == null) { MessageBox.Show("Mağaza seçiniz.", "Eksik Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // A fresh token source per run, so an earlier cancellation does not affect this fetch.
            _calisiyor = true; _iptal = new CancellationTokenSource();
            btnCek.Enabled = false; btnDurdur.Enabled = true;
            rtbLog.Clear(); lblDurum.Text = "Envanter çekiliyor...";
            _yuklenenMagaza = null;                 // yeni çekimin verisi gelene dek eski gönderim engellenir
            pnlEksik.Temizle("Envanter çekiliyor...");
            pnlEksik.Enabled = false;               // Eksik sekmesi de bu işin sonucunu bekliyor

            try
            {
                var ct = _iptal.Token;
                // 1- Hepsiburada'daki ürünler
                var envTam = new System.Runtime.CompilerServices.StrongBox<bool>();   // tüm mağaza listesi okunabildi mi?
                // The marketplace listing is read below through EnvanterSozlugu by DbAnahtari, not
                // from a return value. The StrongBox lets this async call report completeness,
                // since async methods cannot take ref or out parameters.
                await _anaForm.HbEnvanteriCekAsync(magaza.Adi, magaza.MerchantId, magaza.ServisAnahtari, rtbLog, ct, envTam);
                // Created on the UI thread, so Report calls from the background task update
                // lblDurum on the UI thread.
                var ilerleme = new Progress<string>(m => lblDurum.Text = m);

                // Mağaza bilgileri arka plana kopyalanarak geçilir.
                var magazaAdi = magaza.Adi; var merchantId = magaza.MerchantId;
                var dbAnahtar = magaza.DbAnahtari; var servisAnahtari = magaza.ServisAnahtari;

                // Matching and table building run on the thread pool to keep the window
                // responsive. The named tuple returned is applied back on the UI thread.
                var hazir = await Task.Run(async () =>
                {
                    // 2- Çekilen HB envanteri
                    ((IProgress<string>)ilerleme).Report("Envanter okunuyor...");
                    var envanter = Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.EnvanterSozlugu(dbAnahtar);      // sku → HB satırı (stok, fiyat, durum…)
                    // 3- Bizim ürünlerimiz HB SKU'larına göre eşleştirilir (büyük/küçük harf duyarsız)
                    ((IProgress<string>)ilerleme).Report("Ürünlerimiz eşleştiriliyor...");
                    // The set of HB SKUs is passed so the product map can match our codes against
                    // them, using the same comparer as SKU grouping.
                    var hbSkular = new HashSet<string>(envanter.Keys, Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaGrupKodu.SkuKarsilastirici);
                    // Filled by the next call with all of our products for this store; it is
                    // reused later to work out which products are missing from the store.
                    var tumu = new List<Ana_form.HbBizimUrun>();
                    // Maps each SKU to one of our products with its target stock and price.
                    var hedef = await _anaForm.HbMagazaUrunHaritasiAsync(magazaAdi, merchantId, null, servisAnahtari, hbSkular, ct, ilerleme, tumu);
                    LogYaz("[BİLGİ] Bu mağazaya atanmış tedarikçilerden " + hedef.Count + " ürün kodu üretildi (varyantlar dahil).");

                    // 4- Tabloyu kur
                    var tablo = TabloKur();
                    int bagli = 0, stokFark = 0, fiyatFark = 0, sayac = 0;
                    foreach (var kv in envanter)
                    {
                        // Cancellation is checked for every listing, so Durdur takes effect within
                        // one row.
                        ct.ThrowIfCancellationRequested();
                        var hb = kv.Value;
                        // u is only read under eslesti; unmatched rows get empty or DBNull values.
                        var eslesti = hedef.TryGetValue(kv.Key, out var u);
                        int? bizimStok = eslesti ? u.HedefStok : (int?)null;
                        decimal? bizimFiyat = eslesti ? u.HedefFiyat : (decimal?)null;

                        // Stok, HB'den çekilen değerle karşılaştırılır.
                        bool stokFarkli = eslesti && (!hb.Stok.HasValue || hb.Stok.Value != u.HedefStok);
                        // Stock differs when HB has no stock value or a different one. Price is
                        // compared only when our target stock and price are positive, after
                        // rounding both to 2 decimals: 149.901 against 149.90 is equal, 149.90
                        // against 149.95 differs.
                        bool fiyatFarkli = eslesti && u.HedefStok > 0 && bizimFiyat.HasValue && bizimFiyat.Value > 0
                                         && (!hb.SatisFiyati.HasValue || Math.Round(hb.SatisFiyati.Value, 2) != Math.Round(bizimFiyat.Value, 2));
                        if (eslesti) bagli++;
                        if (stokFarkli) stokFark++;
                        if (fiyatFarkli) fiyatFark++;

                        // One row per HB listing. Our products that are not listed on HB never
                        // appear here; they go to the missing list.
                        var r = tablo.NewRow();
                        r["Bizdeki Ürün Kodu"] = eslesti ? u.UrunKodu : "";
                        r["Gönderilen Kod (SKU)"] = kv.Key;
                        r["HB SKU"] = hb.HbSku ?? "";
                        // HB's product name is preferred; our name is used only when HB has none.
                        r["Ürün Adı"] = !string.IsNullOrWhiteSpace(hb.UrunAdi) ? hb.UrunAdi : (eslesti ? u.Ad : "");
                        r["Tedarikçi"] = eslesti ? u.Tedarikci : "";
                        r["Bizdeki Stok"] = bizimStok.HasValue ? (object)bizimStok.Value : DBNull.Value;
                        r["HB Stok"] = hb.Stok.HasValue ? (object)hb.Stok.Value : DBNull.Value;
                        r["Bizdeki Fiyat"] = bizimFiyat.HasValue ? (object)bizimFiyat.Value : DBNull.Value;
                        r["HB Fiyat"] = hb.SatisFiyati.HasValue ? (object)hb.SatisFiyati.Value : DBNull.Value;
                        r["HB Liste Fiyatı"] = hb.ListeFiyati.HasValue ? (object)hb.ListeFiyati.Value : DBNull.Value;
                        r["Durum"] = DurumMetni(eslesti, u, hb, stokFarkli, fiyatFarkli);
                        r["Sonuç"] = "";            // Hepsiburada'ya gönderim sonrası cevap buraya gelir
                        // The flags are stored as 0/1 integers so RowFilter expressions and the
                        // send loop can test them directly.
                        r["_bagli"] = eslesti ? 1 : 0;
                        r["_stokFark"] = stokFarkli ? 1 : 0;
                        r["_fiyatFark"] = fiyatFarkli ? 1 : 0;
                        // Combines both codes and both names in lower case into one column, so a
                        // single LIKE filter searches all of them; FiltreUygula lower-cases the
                        // search text the same way.
                        r["_arama"] = ((eslesti ? u.UrunKodu : "") + " " + kv.Key + " " + hb.UrunAdi + " " + (eslesti ? u.Ad : "")).ToLowerInvariant();
                        tablo.Rows.Add(r);
                        // Reports progress every 1000 rows; for example, 25,000 listings give 25
                        // reports.
                        if (++sayac % 1000 == 0) ((IProgress<string>)ilerleme).Report("Karşılaştırılıyor: " + sayac + " / " + envanter.Count);
                    }

                    // 5- NormeRex'de olup mağazada olmayanlar → Eksik Ürünler sekmesi
                    List<Ana_form.EksikUrun> eksikler = null;
                    // eksikler stays null when it cannot be computed. Null rather than an empty
                    // list tells the panel to show the warning text instead.
                    string eksikUyari = null;
                    if (!envTam.Value)
                    {
                        // Liste tam okunamadıysa "mağazada yok" sayarak yanlış eksik listesi üretilmez.
                        eksikUyari = "Hepsiburada listesi eksik okunduğu için mağazada olmayan ürünler hesaplanmadı; envanteri yeniden çekin.";
                    }
                    else
                    {
                        // Onay sürecindeki ürünler de okunur — yoksa HB'ye iletilmiş ama onay bekleyen
                        // ürün "eksik" görünüp yeniden gönderilirdi.
                        ((IProgress<string>)ilerleme).Report("Onay sürecindeki ürünler okunuyor...");
                        // A second completeness flag, for reading the approval-stage catalogue.
                        var katalogTam = new System.Runtime.CompilerServices.StrongBox<bool>();
                        await _anaForm.HbKatalogCekAsync(magazaAdi, merchantId, servisAnahtari, rtbLog, ct, katalogTam);
                        if (!katalogTam.Value)
                        {
                            eksikUyari = "Hepsiburada'daki onay sürecindeki ürünler okunamadığı için mağazada olmayan ürünler hesaplanmadı; envanteri yeniden çekin.";
                        }
                        else
                        {
                            // Existing SKUs are the live listings plus the catalogue entries. Only
                            // our products outside both sets are counted as missing.
                            var mevcut = new HashSet<string>(envanter.Keys, Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaGrupKodu.SkuKarsilastirici);
                            foreach (var sku in Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.KatalogSozlugu(dbAnahtar).Keys) mevcut.Add(sku);
                            eksikler = Ana_form.HbEksikUrunleriHesapla(tumu, mevcut);
                        }
                    }
                    // Mağazaya atanmış tedarikçiler; okunamazsa boş liste.
                    List<string> tedarikciler;
                    try
                    {
                        // The panel receives the store's assigned suppliers; on failure it gets an
                        // empty list.
                        tedarikciler = Ana_form.MagazaTedarikcileriniOku("Hepsiburada", dbAnahtar);
                    }
                    catch
                    {
                        tedarikciler = new List<string>();
                    }
                    return (tablo: tablo, toplam: envanter.Count, bagli: bagli, stok: stokFark, fiyat: fiyatFark,
                            eksikler: eksikler, eksikUyari: eksikUyari, tedarikciler: tedarikciler);
                });

                // Back on the UI thread: the results become shared state only after the background
                // work succeeds.
                _tablo = hazir.tablo;
                _yuklenenMagaza = magaza;            // Eksik sekmesine gönderecek kimlikler
                _yuklemeZamani = DateTime.Now;       // Eksik sekmesi verinin yaşını bundan okur
                // Binds the new table through the current filter and search.
                FiltreUygula();
                // The warning is passed only when there is no list, matching the null-versus-empty
                // rule above.
                pnlEksik.Yukle(hazir.tedarikciler, hazir.eksikler, hazir.eksikler == null ? hazir.eksikUyari : null);
                if (hazir.eksikler == null && !string.IsNullOrWhiteSpace(hazir.eksikUyari))
                    LogYaz("[UYARI] " + hazir.eksikUyari);
                // The counts cover the whole table, while a send later uses only the rows the
                // filter currently shows.
                btnStokGuncelle.Enabled = hazir.stok > 0;
                btnFiyatGuncelle.Enabled = hazir.fiyat > 0;
                btnStokGuncelle.Text = "Stokları Güncelle (" + hazir.stok + ")";
                btnFiyatGuncelle.Text = "Fiyatları Güncelle (" + hazir.fiyat + ")";
                // Unlinked equals total minus linked; for example, 1200 listings with 950 linked
                // give 250.
                lblOzet.Text = "Toplam " + hazir.toplam + " listing  |  NormeRex'ye bağlı: " + hazir.bagli +
                               "  |  Bağlı olmayan: " + (hazir.toplam - hazir.bagli) + "  |  Stok uyuşmazlığı: " + hazir.stok +
                               "  |  Fiyat uyuşmazlığı: " + hazir.fiyat +
                               (hazir.eksikler != null ? "  |  NormeRex'de olup mağazada olmayan: " + hazir.eksikler.Count : "");
                lblDurum.Text = "Hazır.";
                LogYaz("[ÖZET] " + lblOzet.Text);
            }
            catch (OperationCanceledException) { LogYaz("[BİLGİ] Durduruldu."); lblDurum.Text = "Durduruldu."; pnlEksik.Temizle("Envanter çekimi durduruldu."); }
            catch (Exception ex) { LogYaz("[HATA] " + ex.Message); lblDurum.Text = "Hata."; pnlEksik.Temizle("Envanter çekilemedi: " + ex.Message); }
            finally { _calisiyor = false; btnCek.Enabled = true; btnDurdur.Enabled = false; pnlEksik.Enabled = true; }
        }

        // =====================================================================
        //  Stok / Fiyat gönder (ortak iskelet)
        // =====================================================================

        private async Task GuncellemeGonderAsync(bool stokMu)
        {
            // Requires an idle form and a fetched table.
            if (_calisiyor || _tablo == null) return;
            // Sends go to the store the table was fetched from, not to the current combo
            // selection.
            var magaza = _yuklenenMagaza;
            if (magaza == null) return;

            // Gönderilecek ürünler = filtreli gösterimde bağlı ve farklı olanlar
            var gorunum = dgv.DataSource as DataView;
            var stokListe = new List<KeyValuePair<string, int>>();
            var fiyatListe = new List<KeyValuePair<string, decimal>>();
            // Only rows that pass the current filter and search are considered. If a search leaves
            // 3 rows, at most 3 are sent.
            if (gorunum != null)
                foreach (DataRowView row in gorunum)
                {
                    // Unlinked listings have no target values and are skipped.
                    if (Convert.ToInt32(row["_bagli"]) != 1) continue;
                    var sku = row["Gönderilen Kod (SKU)"]?.ToString();
                    if (string.IsNullOrWhiteSpace(sku)) continue;
                    if (stokMu)
                    {
                        // Sends our value, and only for flagged rows that have one; fiyatListe is
                        // filled the same way from the price columns.
                        if (Convert.ToInt32(row["_stokFark"]) == 1 && row["Bizdeki Stok"] != DBNull.Value)
                            stokListe.Add(new KeyValuePair<string, int>(sku, Convert.ToInt32(row["Bizdeki Stok"])));
                    }
                    else
                    {
                        if (Convert.ToInt32(row["_fiyatFark"]) == 1 && row["Bizdeki Fiyat"] != DBNull.Value)
                            fiyatListe.Add(new KeyValuePair<string, decimal>(sku, Convert.ToDecimal(row["Bizdeki Fiyat"])));
                    }
                }

            // Only the list matching stokMu is filled, so its count decides whether anything is
            // sent.
            int adet = stokMu ? stokListe.Count : fiyatListe.Count;
            if (adet == 0)
            {
                MessageBox.Show("Gösterilen satırlarda gönderilecek " + (stokMu ? "stok" : "fiyat") + " uyuşmazlığı yok.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Nothing is sent unless the user confirms.
            if (MessageBox.Show(adet + " ürünün " + (stokMu ? "STOK" : "FİYAT") + " bilgisi Hepsiburada'ya gönderilecek." + Environment.NewLine + Environment.NewLine +
                                "Gönderim sonrası Hepsiburada'nın ürün bazında verdiği cevap \"Sonuç\" sütununa yazılacak (kampanya, fiyat kilidi, kilitli listing gibi sebepler dahil)." + Environment.NewLine + Environment.NewLine +
                                "Devam edilsin mi?",
                                (stokMu ? "Stokları" : "Fiyatları") + " Güncelle", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Locks the screen for the send; the finally block re-enables every button.
            _calisiyor = true; _iptal = new CancellationTokenSource();
            btnCek.Enabled = btnStokGuncelle.Enabled = btnFiyatGuncelle.Enabled = false;
            btnDurdur.Enabled = true;
            try
            {
                var ilerleme = new Progress<string>(m => lblDurum.Text = m);
                var sonuclar = stokMu
                    ? await _anaForm.HbStokGonderAsync(magaza.Adi, magaza.MerchantId, magaza.ServisAnahtari, stokListe, rtbLog, ilerleme, _iptal.Token, true)
                    : await _anaForm.HbFiyatGonderAsync(magaza.Adi, magaza.MerchantId, magaza.ServisAnahtari, fiyatListe, rtbLog, ilerleme, _iptal.Token, true);

                // Güncellenemeyen ürünleri kalıcı listeye yaz (stok ya da fiyat)
                SonuclariKaliciYaz(magaza, sonuclar, stokMu);
                // Indexes the responses by SKU, ignoring case; a later response for the same SKU
                // replaces an earlier one.
                var kayitlar = new Dictionary<string, Ana_form.HbGonderimSonucu>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in sonuclar) kayitlar[s.Sku] = s;

                int basarili = 0, kampanya = 0, kilit = 0, hata = 0;
                // Walks the whole table rather than the view; only rows whose SKU received a
                // response are changed.
                foreach (DataRow r in _tablo.Rows)
                {
                    var sku = r["Gönderilen Kod (SKU)"]?.ToString();
                    if (string.IsNullOrWhiteSpace(sku) || !kayitlar.TryGetValue(sku, out var s)) continue;
                    // Shows the status and, when present, the message, e.g. "Kampanya: <message>".
                    r["Sonuç"] = s.Durum + (string.IsNullOrWhiteSpace(s.Mesaj) ? "" : ": " + s.Mesaj);
                    // Outcomes are counted by exact status text. Any other unsuccessful status,
                    // including one still awaiting a result, counts as an error.
                    if (s.Basarili)
                    {
                        basarili++;
                        // Başarılı gönderimde HB değeri bizimkiyle eşitlenir.
                        if (stokMu) { r["_stokFark"] = 0; r["HB Stok"] = r["Bizdeki Stok"]; }
                        else { r["_fiyatFark"] = 0; r["HB Fiyat"] = r["Bizdeki Fiyat"]; }
                    }
                    else if (s.Durum == "Kampanya") kampanya++;
                    else if (s.Durum == "Fiyat kilidi" || s.Durum == "Kilitli") kilit++;
                    else hata++;
                }
                // Rebuilds the view so rows whose flag was cleared drop out of a mismatch filter
                // and their colours refresh.
                FiltreUygula();
                // For example, 10 sent, 7 updated, 2 campaign and 1 error read "10 gönderildi → 7
                // güncellendi, 2 KAMPANYA nedeniyle güncellenmedi, 1 hata".
                var ozet = adet + " gönderildi → " + basarili + " güncellendi" +
                           (kampanya > 0 ? ", " + kampanya + " KAMPANYA nedeniyle güncellenmedi" : "") +
                           (kilit > 0 ? ", " + kilit + " kilit/fiyat kilidi" : "") +
                           (hata > 0 ? ", " + hata + " hata" : "");
                LogYaz("[SONUÇ] " + ozet);
                lblDurum.Text = ozet;
                // Runs after SonuclariKaliciYaz, so the counter already includes this send's
                // failures.
                await SonucSayisiniYenileAsync();
                // Cevabı henüz gelmemiş gönderimler varsa arka planda kendiliğinden sorulur.
                bool bekleyenVar = false;
                // Any response still marked "Sonuç bekleniyor" triggers background resolution.
                foreach (var s in sonuclar) if (s != null && s.Durum == "Sonuç bekleniyor") { bekleyenVar = true; break; }
                if (bekleyenVar && _anaForm != null)
                {
                    LogYaz("[BİLGİ] Sonucu henüz gelmeyen gönderimler var; arka planda kendiliğinden sorulacak, beklemenize gerek yok.");
                    BekleyenleriArkadaCoz();
                }
                // Uses a warning icon when at least one product was not updated.
                MessageBox.Show(ozet + Environment.NewLine + Environment.NewLine + "Ürün bazında sebepler \"Sonuç\" sütununda yazıyor.",
                    "Gönderim tamamlandı", MessageBoxButtons.OK, (kampanya + kilit + hata) > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (OperationCanceledException) { LogYaz("[BİLGİ] Gönderim durduruldu."); }
            catch (Exception ex) { LogYaz("[HATA] " + ex.Message); MessageBox.Show("Gönderim sırasında hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _calisiyor = false; btnCek.Enabled = true; btnDurdur.Enabled = false; btnStokGuncelle.Enabled = true; btnFiyatGuncelle.Enabled = true; }
        }

        // =====================================================================
        //  Tablo / filtre
        // =====================================================================

        private static string DurumMetni(bool eslesti, Ana_form.HbBizimUrun u, Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.EnvanterSatiri hb, bool stokFark, bool fiyatFark)
        {
            // SatirlariRenklendir compares this exact text, so both must change together.
            if (!eslesti) return "Bağlı değil";
            // Reasons are joined with ", "; for example, a locked listing with a stock mismatch
            // gives "kilitli (yine de gönderilir), stok farklı".
            var neden = new List<string>();
            // Uyarılar bilgi amaçlıdır; gönderim yine yapılır.
            if (hb.Kilitli) neden.Add("kilitli (yine de gönderilir)");
            if (hb.Dondurulmus) neden.Add("dondurulmuş (yine de gönderilir)");
            if (hb.Askida) neden.Add("askıda (yine de gönderilir)");
            if (!hb.Satista) neden.Add("satışta değil");
            // A product note takes precedence; the missing-target-price reason is added only when
            // there is no note.
            if (!string.IsNullOrEmpty(u.Not))
                neden.Add(u.Not);
            else if (!u.HedefFiyat.HasValue)
                neden.Add("kâr oranı yok ya da kara listede → stok sıfırlanmalı");
            if (stokFark) neden.Add("stok farklı");
            if (fiyatFark) neden.Add("fiyat farklı");
            // "Güncel" appears only when there are no reasons at all, and the colouring also
            // matches it exactly.
            return neden.Count == 0 ? "Güncel" : string.Join(", ", neden);
        }

        /// <summary>
        /// These column names are the keys used by row building, SonuclariKaliciYaz, sends, filters
        /// and colouring. Renaming one means changing every use. The underscore columns are hidden
        /// helpers.
        /// </summary>
        private static DataTable TabloKur()
        {
            return new DataTable
            {
                Columns =
                {
                    {"Bizdeki Ürün Kodu", typeof(string)}, {"Gönderilen Kod (SKU)", typeof(string)}, {"HB SKU", typeof(string)},
                    {"Ürün Adı", typeof(string)}, {"Tedarikçi", typeof(string)},
                    {"Bizdeki Stok", typeof(int)}, {"HB Stok", typeof(int)}, {"Bizdeki Fiyat", typeof(decimal)}, {"HB Fiyat", typeof(decimal)},
                    {"HB Liste Fiyatı", typeof(decimal)}, {"Durum", typeof(string)}, {"Sonuç", typeof(string)},
                    {"_bagli", typeof(int)}, {"_stokFark", typeof(int)}, {"_fiyatFark", typeof(int)}, {"_arama", typeof(string)}
                }
            };
        }

        private void FiltreUygula()
        {
            // Switches between grid and panel even before any data exists.
            GorunumAyarla();
            if (_tablo == null) return;
            var parcalar = new List<string>();
            // Conditions are combined with AND; the linked filter can add a sub-filter below.
            if (cmbFiltre.SelectedIndex == 1) parcalar.Add("_bagli = 1");
            else if (cmbFiltre.SelectedIndex == 2) parcalar.Add("_bagli = 0");

            // The stock/price sub-filter applies only under the linked filter, matching
            // AltFiltreDurumu.
            if (cmbFiltre.SelectedIndex == 1)
            {
                if (cmbAltFiltre.SelectedIndex == 1) parcalar.Add("_stokFark = 1");
                else if (cmbAltFiltre.SelectedIndex == 2) parcalar.Add("_fiyatFark = 1");
            }

            // Wraps [, ], * and % in brackets so they match literally in DataView LIKE, and
            // doubles single quotes. For example, "50%" becomes "50[%]", giving the condition
            // _arama LIKE '%50[%]%'.
            var ara = Regex.Replace((txtAra.Text ?? "").Trim().ToLowerInvariant(), @"[\[\]\*%]", "[$0]").Replace("'", "''");
            if (ara.Length > 0) parcalar.Add("_arama LIKE '%" + ara + "%'");

            // An empty list gives an empty RowFilter, which shows every row.
            var gorunum = new DataView(_tablo) { RowFilter = string.Join(" AND ", parcalar) };
            dgv.DataSource = gorunum;
            // Helper columns are hidden again after every rebind, because the grid regenerates
            // them.
            foreach (var gizle in new[] { "_bagli", "_stokFark", "_fiyatFark", "_arama" })
                if (dgv.Columns.Contains(gizle)) dgv.Columns[gizle].Visible = false;
            // Reports the filtered row count, overwriting the previous status text.
            lblDurum.Text = gorunum.Count + " satır gösteriliyor.";
        }

        private void SatirlariRenklendir()
        {
            foreach (DataGridViewRow satir in dgv.Rows)
            {
                var durum = satir.Cells["Durum"]?.Value?.ToString() ?? "";
                // Exact statuses are checked first, then the warning words; anything else is a
                // mismatch or note and shows in orange.
                if (durum == "Bağlı değil") satir.DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
                else if (durum == "Güncel") satir.DefaultCellStyle.ForeColor = System.Drawing.Color.DarkGreen;
                else if (durum.Contains("kilitli") || durum.Contains("dondurulmuş") || durum.Contains("askıda"))
                    satir.DefaultCellStyle.ForeColor = System.Drawing.Color.Firebrick;
                else satir.DefaultCellStyle.ForeColor = System.Drawing.Color.DarkOrange;
            }
        }

        /// <summary>
        /// Called from both the UI thread and the background comparison task.
        /// </summary>
        private void LogYaz(string satir)
        {
            // Does nothing once the log box has been disposed.
            if (rtbLog == null || rtbLog.IsDisposed) return;
            Action yaz = () => rtbLog.AppendText(satir + Environment.NewLine);
            // Calls from other threads are queued to the UI thread with BeginInvoke and do not
            // wait.
            if (rtbLog.InvokeRequired) rtbLog.BeginInvoke(yaz);
            else yaz();
        }
    }
}
