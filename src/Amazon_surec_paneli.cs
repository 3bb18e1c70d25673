/*
 * Shows a five-step Amazon workflow panel whose counters come from a server call and two SQLite
 * databases. YenileAsync fills the connected-store checklist and the supplier combo, and the send
 * and stock/price actions read their targets from those two controls, so a refresh has to finish
 * before those actions have anything to work on. The setup, matching, review, send, update and
 * cleanup actions are handed to methods on the Ana_form passed to the constructor. The _mesgul
 * flag is shared by the refresh, send, stock/price and full-update paths and makes each of them
 * return early while another one runs; the cleanup handler checks it too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public class Amazon_surec_paneli : Form
    {
        /// <summary>
        /// One static client is shared by every instance of the panel and is created on first use
        /// of the class.
        /// </summary>
        private static readonly HttpClient _http = YeniHttp();
        /// <summary>
        /// TLS 1.2 is OR-ed into the process-wide protocol setting before the client exists, so
        /// earlier protocol flags are kept; every request through this client has a 60-second
        /// timeout.
        /// </summary>
        private static HttpClient YeniHttp() { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; return new HttpClient() { Timeout = TimeSpan.FromSeconds(60) }; }

        /// <summary>
        /// Main form that carries out every action this panel starts.
        /// </summary>
        private readonly Ana_form _ana;
        /// <summary>
        /// Busy flag, read and written only on the UI thread; the background lambda in YenileAsync
        /// never touches it.
        /// </summary>
        private bool _mesgul;

        private IContainer components;
        private Label lblBaslik;
        private Button btnYenile;
        private Label lblAdim1;
        private Label lblKurulum;
        private Button btnMagazaEkle;
        private Button btnAyarlar;
        private Label lblAdim2;
        private Label lblEslesme;
        private Button btnEslestir;
        private Label lblAdim3;
        private Label lblOnay;
        private Button btnIncele;
        private Label lblAdim4;
        private Label lblGonderim;
        private Label lblTedarikci;
        private ComboBox cmbTedarikci;
        private CheckedListBox clbMagazalar;
        private Button btnGonder;
        private Label lblAdim5;
        private Label lblGuncel;
        private Button btnTamGuncelle;
        private Button btnStokGuncelle;
        private Button btnFiyatGuncelle;
        private Button btnTemizlik;
        private Label lblDurum;

        /// <summary>
        /// Store entry shown in clbMagazalar; ToString gives its list text, so Ad "X" and Id "5"
        /// display as "X (ID=5)".
        /// </summary>
        private sealed class Magaza
        {
            public string Ad;
            public string Id;
            public override string ToString() { return Ad + " (ID=" + Id + ")"; }
        }

        public Amazon_surec_paneli(Ana_form ana)
        {
            _ana = ana;
            InitializeComponent();
        }

        // ---------------- Sayaçlar (ana thread DB'ye dokunmaz) ----------------
        private async void Amazon_surec_paneli_Load(object sender, EventArgs e) { await YenileAsync(); }
        /// <summary>
        /// The Load event and this button both run the same refresh, and its busy guard drops
        /// repeated clicks.
        /// </summary>
        private async void btnYenile_Click(object sender, EventArgs e) { await YenileAsync(); }

        /// <summary>
        /// Rebuilds every counter label, the store checklist and the supplier combo, reading the
        /// databases on a worker thread and updating the controls after the await.
        /// </summary>
        private async Task YenileAsync()
        {
            if (_mesgul) return;
            _mesgul = true;
            btnYenile.Enabled = false;
            lblDurum.Text = "Sayaçlar okunuyor...";
            try
            {
                // Önce sunucudan bağlı mağazaları çek, listeye doldur
                var magazalar = new List<Magaza>();
                // Any failure in the store request or the JSON parsing is swallowed, so the
                // checklist ends up empty and the database counters are still read.
                try
                {
                    using (var istek = new HttpRequestMessage(HttpMethod.Post, "https://panel.example/amazon/fetch_amazon_magaza.php"))
                    {
                        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                        using (var yanit = await _http.SendAsync(istek))
                        {
                            // Only entries whose durum equals "bagli" (case-insensitive) are kept;
                            // a missing name or id becomes "".
                            var dizi = JObject.Parse(await yanit.Content.ReadAsStringAsync())["magazalar"] as JArray;
                            if (dizi != null)
                                foreach (var tkn in dizi)
                                    if (string.Equals(tkn["durum"]?.ToString() ?? "", "bagli", StringComparison.OrdinalIgnoreCase))
                                        magazalar.Add(new Magaza { Ad = tkn["magaza_adi"]?.ToString() ?? "", Id = tkn["magaza_id"]?.ToString() ?? "" });
                        }
                    }
                }
                catch { }

                // The checklist is rebuilt from scratch with every store checked, so checks the
                // user cleared earlier are lost on each refresh.
                clbMagazalar.Items.Clear();
                foreach (Magaza m in magazalar) clbMagazalar.Items.Add(m, true);

                lblKurulum.Text = lblEslesme.Text = lblOnay.Text = lblGonderim.Text = "okunuyor...";
                // Processes pending messages so the "okunuyor..." placeholders paint before the
                // database work begins.
                Application.DoEvents();

                // These lists and counters are filled inside Task.Run and read only after the
                // await, so the UI thread never touches them while the worker is running.
                var atananTedarikciler = new List<string>();
                var karOraniEksikler = new List<string>(); // (mağaza / tedarikçi) için kâr oranı tanımlı değil
                long stoktaUrun = 0, eslesti = 0, kararsiz = 0, bulunamadi = 0;
                await Task.Run(() =>
                {
                    // Main database, opened with WAL journaling and a 15-second busy timeout; an
                    // exception here reaches the outer catch through the await.
                    using (var con = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        con.Open();
                        // ③ Atamalar + her (mağaza,tedarikçi) için kâr oranı kaydı var mı?
                        var atamalar = new List<(string m, string t)>();
                        using (var cmd = new SQLiteCommand("SELECT magaza, tedarikci FROM magaza_tedarikci_secimi WHERE platform='Amazon';", con))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                string m = rdr["magaza"]?.ToString(), t = rdr["tedarikci"]?.ToString();
                                // Rows with a blank store or supplier are skipped, both as
                                // assignments and as suppliers.
                                if (string.IsNullOrWhiteSpace(m) || string.IsNullOrWhiteSpace(t)) continue;
                                atamalar.Add((m, t));
                                // Builds the distinct supplier list in first-seen order, which
                                // later becomes the combo order.
                                if (!atananTedarikciler.Contains(t)) atananTedarikciler.Add(t);
                            }
                        foreach (var a in atamalar)
                        {
                            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM karoranlari WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t;", con))
                            {
                                cmd.Parameters.AddWithValue("@m", a.m);
                                cmd.Parameters.AddWithValue("@t", a.t);
                                // Each assignment without a profit-ratio row is recorded as "store
                                // / supplier" for the warning text.
                                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) karOraniEksikler.Add(a.m + " / " + a.t);
                            }
                        }
                        // With no assigned suppliers the IN query is skipped and stoktaUrun stays
                        // 0.
                        if (atananTedarikciler.Count > 0)
                        {
                            // Builds one placeholder per supplier, so two suppliers give
                            // "@t0,@t1", each bound to its own parameter.
                            var ph = new StringBuilder();
                            var prms = new List<SQLiteParameter>();
                            for (int i = 0; i < atananTedarikciler.Count; i++)
                            {
                                if (i > 0) ph.Append(",");
                                ph.Append("@t" + i);
                                prms.Add(new SQLiteParameter("@t" + i, atananTedarikciler[i]));
                            }
                            // Atanan tedarikçilerin stokta olan ürünleri
                            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi IN (" + ph + ") AND CAST(COALESCE(NULLIF(stok,''),'0') AS INTEGER) > 0;", con))
                            {
                                foreach (var prm in prms) cmd.Parameters.Add(prm);
                                // An empty or NULL stok is treated as '0' before the integer cast,
                                // so only rows with a positive stock are counted.
                                stoktaUrun = Convert.ToInt64(cmd.ExecuteScalar());
                            }
                        }
                    }
                    // The matching database is optional: any error leaves all three match counters
                    // at 0.
                    try
                    {
                        // Amazon yerel eşleme DB'si
                        using (var con = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                        {
                            con.Open();
                            using (var cmd = new SQLiteCommand("SELECT durum, COUNT(*) AS n FROM katalog_eslesme GROUP BY durum;", con))
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    string d = rdr["durum"]?.ToString(); long n = Convert.ToInt64(rdr["n"]);
                                    // Only the three known status values are counted; other durum
                                    // values are ignored.
                                    if (d == "eslesti") eslesti = n; else if (d == "kararsiz") kararsiz = n; else if (d == "bulunamadi") bulunamadi = n;
                                }
                        }
                    }
                    catch { }
                });

                cmbTedarikci.Items.Clear();
                foreach (string t in atananTedarikciler) cmbTedarikci.Items.Add(t);
                // A supplier is preselected only when exactly one exists; otherwise the user must
                // choose.
                if (cmbTedarikci.Items.Count == 1) cmbTedarikci.SelectedIndex = 0;

                long islendi = eslesti + kararsiz + bulunamadi;
                // Stock minus processed items, floored at 0: 100 in stock with 30+5+10 processed
                // gives 55, while 40 processed against 30 in stock gives 0 rather than -10.
                long islenmemis = Math.Max(0, stoktaUrun - islendi);
                // The setup line turns red when any assignment lacks a profit ratio, even if
                // stores are connected.
                lblKurulum.ForeColor = karOraniEksikler.Count > 0 ? Color.Firebrick : Color.ForestGreen;
                lblKurulum.Text = (magazalar.Count > 0 ? "✔ " : "⚠ ") + magazalar.Count.ToString() + " bağlı mağaza  ·  " + atananTedarikciler.Count.ToString() + " tedarikçi ataması"
                    + (karOraniEksikler.Count > 0 ? "\n⚠ KÂR ORANI TANIMSIZ: " + string.Join(" | ", karOraniEksikler) + "  →  Kâr Oranları ekranından tanımlayın, yoksa ürün gönderilmez!" : "\n✔ Tüm atamaların kâr oranı tanımlı");
                lblEslesme.Text = "Stokta ≈" + stoktaUrun.ToString("N0") + " ürün  →  Eşleşti: " + eslesti.ToString("N0") + "  ·  Onay bekleyen: " + kararsiz.ToString("N0") + "  ·  Bulunamadı: " + bulunamadi.ToString("N0") + "  ·  Hiç işlenmemiş: ≈" + islenmemis.ToString("N0");
                lblOnay.Text = kararsiz > 0 ? kararsiz.ToString("N0") + " ürün kararınızı bekliyor (AI skorlu inceleme ile hızlıca eritin)" : "✔ Onay bekleyen ürün yok";
                lblOnay.ForeColor = kararsiz > 0 ? Color.Firebrick : Color.ForestGreen;
                lblGonderim.Text = "Gönderime hazır karar: " + eslesti.ToString("N0") + "  (daha önce gönderilmiş mağazalara mükerrer gitmez)";
                lblDurum.Text = "Hazır. (" + DateTime.Now.ToString("HH:mm:ss") + ")";
            }
            catch (Exception ex)
            {
                // Errors from the main database or from the label updates land here; the labels
                // keep whatever text they had reached.
                lblDurum.Text = "Sayaç hatası: " + ex.Message;
            }
            finally
            {
                _mesgul = false;
                btnYenile.Enabled = true;
            }
        }

        // ---------------- Adım 1: Kurulum ----------------
        private void btnMagazaEkle_Click(object sender, EventArgs e) { _ana.AmazonPanelMagazaEkleAc(); }
        /// <summary>
        /// Steps 1–3 only open screens on the main form and do not touch the busy flag, so the
        /// counters stay as they are until the next refresh.
        /// </summary>
        private void btnAyarlar_Click(object sender, EventArgs e) { _ana.AmazonPanelAyarlarAc(); }

        // ---------------- Adım 2: Eşleştirme ----------------
        private void btnEslestir_Click(object sender, EventArgs e) { _ana.AmazonPanelUrunBazliAc(); }

        // ---------------- Adım 3: Onay ----------------
        private void btnIncele_Click(object sender, EventArgs e)
        {
            // Opens the review screen for items still in the kararsiz state counted by the
            // refresh.
            _ana.AmazonPanelIncelemeAc();
        }

        // ---------------- Adım 4: Gönderim ----------------
        private async void btnGonder_Click(object sender, EventArgs e)
        {
            // Ignored while another operation holds the busy flag.
            if (_mesgul) return;
            string tedarikci = cmbTedarikci.SelectedItem as string;
            // SelectedItem is null when nothing is chosen, so the cast yields null and the user is
            // prompted.
            if (string.IsNullOrWhiteSpace(tedarikci)) { MessageBox.Show("Lütfen tedarikçi seçin."); return; }
            var hedefler = new List<Magaza>();
            // Only checked Magaza entries become targets; the checklist holds nothing else.
            foreach (object it in clbMagazalar.CheckedItems) if (it is Magaza m) hedefler.Add(m);
            if (hedefler.Count == 0) { MessageBox.Show("Lütfen en az bir mağaza işaretleyin."); return; }
            _mesgul = true; btnGonder.Enabled = false;
            var ekliOlmayanlar = new List<string>();
            // Loops over a copy because unlinked stores are removed from hedefler inside the loop.
            foreach (Magaza m in hedefler.ToList())
            {
                bool ekli;
                // If the link check throws, the flag and button are restored before rethrowing,
                // since the try/finally below has not started yet.
                try { ekli = await MagazaTedarikciBagi.EkliMiAsync("Amazon", m.Ad, m.Id, tedarikci); }
                catch { _mesgul = false; btnGonder.Enabled = true; throw; }
                // Stores where the chosen supplier is not linked are dropped and named in the
                // message that follows.
                if (!ekli)
                {
                    hedefler.Remove(m);
                    ekliOlmayanlar.Add(m.Ad);
                }
            }
            // If every checked store was dropped, nothing is sent and the flag is cleared.
            if (hedefler.Count == 0)
            {
                MessageBox.Show("'" + tedarikci + "' tedarikçisi işaretlediğiniz mağazaların hiçbirinde çalışılacak tedarikçiler arasında değil. Gönderim yapılmadı.",
                    "Amazon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _mesgul = false; btnGonder.Enabled = true;
                return;
            }
            if (ekliOlmayanlar.Count > 0)
                MessageBox.Show("'" + tedarikci + "' tedarikçisi şu mağazalarda çalışılacak tedarikçiler arasında olmadığı için bu mağazalara gönderilmeyecek:\n" + string.Join("\n", ekliOlmayanlar),
                    "Amazon", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The busy flag is set before the supplier-link checks, so the early return after
            // them resets it.
            _mesgul = true; btnGonder.Enabled = false;
            try
            {
                // Stores are sent one after another, each awaited before the next; an exception
                // ends the loop, so later stores in the list are not sent.
                for (int i = 0; i < hedefler.Count; i++)
                {
                    lblDurum.Text = "Gönderiliyor: " + hedefler[i].Ad + " (" + (i + 1).ToString() + "/" + hedefler.Count.ToString() + ") — ayrıntı ana form logunda...";
                    Application.DoEvents();
                    await _ana.AmazonPanelGonderAsync(hedefler[i].Ad, hedefler[i].Id, tedarikci);
                }
                lblDurum.Text = "✔ Gönderim bitti: " + hedefler.Count.ToString() + " mağaza işlendi (ayrıntı ana form logunda).";
            }
            catch (Exception ex) { lblDurum.Text = "Gönderim hatası: " + ex.Message; }
            finally
            {
                // The flag and button are restored on success and on failure.
                _mesgul = false; btnGonder.Enabled = true;
            }
        }

        // ---------------- Adım 5: Güncel tutma ----------------
        private async void btnStokGuncelle_Click(object sender, EventArgs e) { await StokFiyatCalistirAsync(true); }
        /// <summary>
        /// Same routine as the stock button; the boolean chooses a stock run (true) or a price run
        /// (false).
        /// </summary>
        private async void btnFiyatGuncelle_Click(object sender, EventArgs e) { await StokFiyatCalistirAsync(false); }

        /// <summary>
        /// Reuses the supplier and store selections from step 4 and disables only the stock and
        /// price buttons while it runs.
        /// </summary>
        private async Task StokFiyatCalistirAsync(bool stokMu)
        {
            if (_mesgul) return;
            string tedarikci = cmbTedarikci.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(tedarikci)) { MessageBox.Show("Lütfen ④ numaralı adımdan tedarikçi seçin."); return; }
            var hedefler = new List<Magaza>();
            foreach (object it in clbMagazalar.CheckedItems) if (it is Magaza m) hedefler.Add(m);
            if (hedefler.Count == 0) { MessageBox.Show("Lütfen ④ numaralı adımdan en az bir mağaza işaretleyin."); return; }
            _mesgul = true; btnStokGuncelle.Enabled = btnFiyatGuncelle.Enabled = false;
            try
            {
                string ad = stokMu ? "Stok" : "Fiyat";
                for (int i = 0; i < hedefler.Count; i++)
                {
                    lblDurum.Text = ad + " güncelleniyor: " + hedefler[i].Ad + " (" + (i + 1).ToString() + "/" + hedefler.Count.ToString() + ")..."; Application.DoEvents();
                    // Stores are processed in order, and an exception stops the loop at the
                    // failing store.
                    await _ana.AmazonPanelStokFiyatAsync(hedefler[i].Ad, hedefler[i].Id, tedarikci, stokMu);
                }
                lblDurum.Text = "✔ " + ad + " güncellemesi bitti (" + hedefler.Count.ToString() + " mağaza).";
            }
            catch (Exception ex) { lblDurum.Text = "Güncelleme hatası: " + ex.Message; }
            finally { _mesgul = false; btnStokGuncelle.Enabled = btnFiyatGuncelle.Enabled = true; }
        }

        /// <summary>
        /// Returns early while another operation holds the busy flag; errors appear in the status
        /// label.
        /// </summary>
        private async void btnTemizlik_Click(object sender, EventArgs e)
        {
            if (_mesgul) return;
            try { await _ana.AmazonPanelTemizlikAsync(); }
            catch (Exception ex) { lblDurum.Text = "Temizlik hatası: " + ex.Message; }
        }

        // ---------------- Adım 5: Tam stok+fiyat güncelleme ----------------
        private async void btnTamGuncelle_Click(object sender, EventArgs e)
        {
            // Needs no store or supplier selection: the main form walks all stores itself.
            if (_mesgul) return;
            _mesgul = true;
            btnTamGuncelle.Enabled = false;
            try { lblDurum.Text = "Tam stok/fiyat güncellemesi çalışıyor (tüm mağazalar sırayla)..."; Application.DoEvents(); await _ana.AmazonPanelTamGuncelleAsync(); lblDurum.Text = "✔ Tam stok/fiyat güncellemesi bitti."; }
            catch (Exception ex) { lblDurum.Text = "Güncelleme hatası: " + ex.Message; }
            finally { _mesgul = false; btnTamGuncelle.Enabled = true; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size layout. The cleanup button and all step-5 controls start hidden,
        /// and lblDurum sits at y=448, where the hidden step-5 heading would otherwise appear; Load
        /// is wired to the refresh at the end.
        /// </summary>
        private void InitializeComponent()
        {
            lblBaslik = new Label();
            btnYenile = new Button();
            lblAdim1 = new Label();
            lblKurulum = new Label();
            btnMagazaEkle = new Button();
            btnAyarlar = new Button();
            lblAdim2 = new Label();
            lblEslesme = new Label();
            btnEslestir = new Button();
            lblAdim3 = new Label();
            lblOnay = new Label();
            btnIncele = new Button();
            lblAdim4 = new Label();
            lblGonderim = new Label();
            lblTedarikci = new Label();
            cmbTedarikci = new ComboBox();
            clbMagazalar = new CheckedListBox();
            btnGonder = new Button();
            lblAdim5 = new Label();
            lblGuncel = new Label();
            btnTamGuncelle = new Button();
            btnStokGuncelle = new Button();
            btnFiyatGuncelle = new Button();
            btnTemizlik = new Button();
            lblDurum = new Label();
            SuspendLayout();
            // lblBaslik
            lblBaslik.AutoSize = true;
            lblBaslik.Font = new Font("Microsoft Sans Serif", 13f, FontStyle.Bold);
            lblBaslik.Location = new Point(12, 10);
            lblBaslik.Name = "lblBaslik";
            lblBaslik.Text = "AMAZON SÜREÇ PANELİ";
            // btnYenile
            btnYenile.Location = new Point(660, 9);
            btnYenile.Name = "btnYenile";
            btnYenile.Size = new Size(110, 28);
            btnYenile.TabIndex = 1;
            btnYenile.Text = "↻ Yenile";
            btnYenile.UseVisualStyleBackColor = true;
            btnYenile.Click += btnYenile_Click;
            // lblAdim1
            lblAdim1.AutoSize = true;
            lblAdim1.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            lblAdim1.Location = new Point(12, 50);
            lblAdim1.Name = "lblAdim1";
            lblAdim1.Text = "① KURULUM";
            // lblKurulum
            lblKurulum.Location = new Point(30, 72);
            lblKurulum.Name = "lblKurulum";
            lblKurulum.Size = new Size(600, 46);
            lblKurulum.Text = "-";
            // btnMagazaEkle
            btnMagazaEkle.Location = new Point(640, 62);
            btnMagazaEkle.Name = "btnMagazaEkle";
            btnMagazaEkle.Size = new Size(130, 26);
            btnMagazaEkle.TabIndex = 2;
            btnMagazaEkle.Text = "Mağaza Ekle";
            btnMagazaEkle.UseVisualStyleBackColor = true;
            btnMagazaEkle.Click += btnMagazaEkle_Click;
            // btnAyarlar
            btnAyarlar.Location = new Point(640, 92);
            btnAyarlar.Name = "btnAyarlar";
            btnAyarlar.Size = new Size(130, 26);
            btnAyarlar.TabIndex = 3;
            btnAyarlar.Text = "Ayarlar";
            btnAyarlar.UseVisualStyleBackColor = true;
            btnAyarlar.Click += btnAyarlar_Click;
            // lblAdim2
            lblAdim2.AutoSize = true;
            lblAdim2.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            lblAdim2.Location = new Point(12, 130);
            lblAdim2.Name = "lblAdim2";
            lblAdim2.Text = "② EŞLEŞTİRME";
            // lblEslesme
            lblEslesme.Location = new Point(30, 152);
            lblEslesme.Name = "lblEslesme";
            lblEslesme.Size = new Size(600, 32);
            lblEslesme.Text = "-";
            // btnEslestir
            btnEslestir.Location = new Point(640, 148);
            btnEslestir.Name = "btnEslestir";
            btnEslestir.Size = new Size(130, 30);
            btnEslestir.TabIndex = 4;
            btnEslestir.Text = "Eşleştir";
            btnEslestir.UseVisualStyleBackColor = true;
            btnEslestir.Click += btnEslestir_Click;
            // lblAdim3
            lblAdim3.AutoSize = true;
            lblAdim3.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            lblAdim3.Location = new Point(12, 196);
            lblAdim3.Name = "lblAdim3";
            lblAdim3.Text = "③ ONAY";
            // lblOnay
            lblOnay.Location = new Point(30, 218);
            lblOnay.Name = "lblOnay";
            lblOnay.Size = new Size(600, 20);
            lblOnay.Text = "-";
            // btnIncele
            btnIncele.Location = new Point(640, 212);
            btnIncele.Name = "btnIncele";
            btnIncele.Size = new Size(130, 30);
            btnIncele.TabIndex = 5;
            btnIncele.Text = "İncele ve Onayla";
            btnIncele.UseVisualStyleBackColor = true;
            btnIncele.Click += btnIncele_Click;
            // lblAdim4
            lblAdim4.AutoSize = true;
            lblAdim4.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            lblAdim4.Location = new Point(12, 252);
            lblAdim4.Name = "lblAdim4";
            lblAdim4.Text = "④ GÖNDERİM";
            // lblGonderim
            lblGonderim.Location = new Point(30, 274);
            lblGonderim.Name = "lblGonderim";
            lblGonderim.Size = new Size(600, 20);
            lblGonderim.Text = "-";
            // lblTedarikci
            lblTedarikci.AutoSize = true;
            lblTedarikci.Location = new Point(30, 300);
            lblTedarikci.Name = "lblTedarikci";
            lblTedarikci.Text = "Tedarikçi:";
            // cmbTedarikci
            cmbTedarikci.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTedarikci.Location = new Point(95, 297);
            cmbTedarikci.Name = "cmbTedarikci";
            cmbTedarikci.Size = new Size(250, 21);
            cmbTedarikci.TabIndex = 6;
            // clbMagazalar
            clbMagazalar.CheckOnClick = true;
            clbMagazalar.FormattingEnabled = true;
            clbMagazalar.Location = new Point(30, 326);
            clbMagazalar.Name = "clbMagazalar";
            clbMagazalar.Size = new Size(340, 109);
            clbMagazalar.TabIndex = 7;
            // btnGonder
            btnGonder.BackColor = Color.FromArgb(200, 240, 200);
            btnGonder.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold);
            btnGonder.Location = new Point(640, 340);
            btnGonder.Name = "btnGonder";
            btnGonder.Size = new Size(130, 48);
            btnGonder.TabIndex = 8;
            btnGonder.Text = "GÖNDER →";
            btnGonder.UseVisualStyleBackColor = false;
            btnGonder.Click += btnGonder_Click;
            // btnTemizlik
            btnTemizlik.Location = new Point(640, 394);
            btnTemizlik.Name = "btnTemizlik";
            btnTemizlik.Size = new Size(130, 26);
            btnTemizlik.TabIndex = 12;
            btnTemizlik.Text = "Gönderilenleri Sil";
            btnTemizlik.UseVisualStyleBackColor = true;
            btnTemizlik.Click += btnTemizlik_Click;
            btnTemizlik.Visible = false;
            // btnStokGuncelle
            btnStokGuncelle.Location = new Point(640, 506);
            btnStokGuncelle.Name = "btnStokGuncelle";
            btnStokGuncelle.Size = new Size(62, 26);
            btnStokGuncelle.TabIndex = 10;
            btnStokGuncelle.Text = "Stok";
            btnStokGuncelle.UseVisualStyleBackColor = true;
            btnStokGuncelle.Click += btnStokGuncelle_Click;
            btnStokGuncelle.Visible = false;
            // btnFiyatGuncelle
            btnFiyatGuncelle.Location = new Point(708, 506);
            btnFiyatGuncelle.Name = "btnFiyatGuncelle";
            btnFiyatGuncelle.Size = new Size(62, 26);
            btnFiyatGuncelle.TabIndex = 11;
            btnFiyatGuncelle.Text = "Fiyat";
            btnFiyatGuncelle.UseVisualStyleBackColor = true;
            btnFiyatGuncelle.Click += btnFiyatGuncelle_Click;
            btnFiyatGuncelle.Visible = false;
            // lblAdim5
            lblAdim5.AutoSize = true;
            lblAdim5.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            lblAdim5.Location = new Point(12, 452);
            lblAdim5.Name = "lblAdim5";
            lblAdim5.Text = "⑤ GÜNCEL TUTMA";
            lblAdim5.Visible = false;
            // lblGuncel
            lblGuncel.Location = new Point(30, 474);
            lblGuncel.Name = "lblGuncel";
            lblGuncel.Size = new Size(600, 32);
            lblGuncel.Text = "✔ Stok ve fiyatlar OTOMATİK güncel tutulur: XML çekimlerinde değişen değerler tüm mağazalara kendiliğinden işlenir (kara liste, kritik stok ve kâr oranı kurallarıyla). Bir şey yapmanız gerekmez.";
            lblGuncel.Visible = false;
            // btnTamGuncelle
            btnTamGuncelle.Location = new Point(640, 472);
            btnTamGuncelle.Name = "btnTamGuncelle";
            btnTamGuncelle.Size = new Size(130, 30);
            btnTamGuncelle.TabIndex = 9;
            btnTamGuncelle.Text = "Değişenleri Uygula";
            btnTamGuncelle.UseVisualStyleBackColor = true;
            btnTamGuncelle.Click += btnTamGuncelle_Click;
            btnTamGuncelle.Visible = false;
            // lblDurum
            lblDurum.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold);
            lblDurum.ForeColor = Color.FromArgb(46, 125, 79);
            lblDurum.Location = new Point(12, 448);
            lblDurum.Name = "lblDurum";
            lblDurum.Size = new Size(758, 36);
            lblDurum.Text = "";
            // Amazon_surec_paneli
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(782, 492);
            Controls.Add(lblBaslik);
            Controls.Add(btnYenile);
            Controls.Add(lblAdim1);
            Controls.Add(lblKurulum);
            Controls.Add(btnMagazaEkle);
            Controls.Add(btnAyarlar);
            Controls.Add(lblAdim2);
            Controls.Add(lblEslesme);
            Controls.Add(btnEslestir);
            Controls.Add(lblAdim3);
            Controls.Add(lblOnay);
            Controls.Add(btnIncele);
            Controls.Add(lblAdim4);
            Controls.Add(lblGonderim);
            Controls.Add(lblTedarikci);
            Controls.Add(cmbTedarikci);
            Controls.Add(clbMagazalar);
            Controls.Add(btnGonder);
            Controls.Add(lblAdim5);
            Controls.Add(lblGuncel);
            Controls.Add(btnTamGuncelle);
            Controls.Add(btnStokGuncelle);
            Controls.Add(btnFiyatGuncelle);
            Controls.Add(btnTemizlik);
            Controls.Add(lblDurum);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "Amazon_surec_paneli";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Amazon Süreç Paneli";
            Load += Amazon_surec_paneli_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
