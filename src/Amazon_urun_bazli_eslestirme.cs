/*
 * Lets the user pick a supplier assigned to Amazon and runs a catalogue decision for each of that
 * supplier's in-stock items. An item is one job per variant barcode, or one per product that has
 * no usable variant. Load fills the supplier list. Start builds an API pool, then KosuAsync asks
 * Ana_form for a decision on each job and counts the outcomes; Stop cancels through the shared
 * _iptal source. ElleKararUygulaAsync writes a human decision into katalog_eslesme and sends the
 * resulting batch to every active Amazon store the supplier is assigned to. The review and manual
 * windows are opened with this form passed in.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Amazon ürün bazlı eşleştirme: tedarikçinin stoktaki ürünleri (varyantlar "kod|barkod"
    /// anahtarıyla) katalogda barkod/ad ile aranır, karar katalog_eslesme'ye yazılır
    /// (eslesti / kararsiz / bulunamadi). Kararsızlar incelemeye, elle kararlar
    /// ElleKararUygulaAsync ile atanmış mağazalara gider.
    /// </summary>
    public class Amazon_urun_bazli_eslestirme : Form
    {
        /// <summary>
        /// BusyTimeout makes a locked database wait up to 15000 ms before a command fails.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// A single client is shared by every instance of this form and by both the run and the
        /// manual-decision paths.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// A new source is created on each Start, so Stop only ever cancels the latest run.
        /// </summary>
        private CancellationTokenSource _iptal;

        private ComboBox cmbTedarikci;
        private Button btnBaslat;
        private Button btnDurdur;
        private Button btnIncele;
        private Button btnManuel;
        private Button btnOzellik;
        private Label lblDurum;

        public Amazon_urun_bazli_eslestirme()
        {
            InitializeComponent();
        }

        private async void Amazon_urun_bazli_eslestirme_Load(object sender, EventArgs e)
        {
            try
            {
                // Kararların yazıldığı Amazon yerel veritabanı (buradan açılan pencereler de kullanır).
                await AmazonYerelDb.EnsureDatabaseAsync();
                // The query runs on a thread-pool thread so the window stays responsive; the combo
                // box is filled after the await, back on the UI thread.
                var liste = await Task.Run(() =>
                {
                    var l = new List<string>();
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();
                        // DISTINCT with ORDER BY gives each supplier once, alphabetically; rows
                        // with a blank name are skipped in the loop below.
                        using (var cmd = new SQLiteCommand("SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform='Amazon' ORDER BY tedarikci;", conn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) if (!string.IsNullOrWhiteSpace(rd[0]?.ToString())) l.Add(rd[0].ToString());
                    }
                    return l;
                });
                cmbTedarikci.Items.Clear();
                foreach (string t in liste) cmbTedarikci.Items.Add(t);
                // A supplier is preselected only when the list is not empty, which leaves Start
                // showing "select a supplier" otherwise.
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
                lblDurum.Text = cmbTedarikci.Items.Count == 0
                    ? "Amazon'a atanmış tedarikçi yok (Mağaza-Tedarikçi Seçimi)."
                    : "Tedarikçi seçin → Eşleştirmeyi Başlat. Kararsızlar 'İncele' ile onaylanır.";
            }
            catch (Exception ex) { lblDurum.Text = "Tedarikçiler okunamadı: " + ex.Message; }
        }

        private async void btnBaslat_Click(object sender, EventArgs e)
        {
            string tedarikci = cmbTedarikci.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(tedarikci)) { lblDurum.Text = "Önce tedarikçi seçin."; return; }
            // The main window must be open, because each catalogue decision is made through its
            // AmazonKatalogKararDurumAsync.
            Ana_form ana = Application.OpenForms.OfType<Ana_form>().FirstOrDefault();
            if (ana == null) { lblDurum.Text = "Ana pencere açık değil."; return; }
            // Disabling Start prevents two overlapping runs. The finally block turns it back on
            // after success, cancellation, error, or an early return.
            btnBaslat.Enabled = false;
            _iptal = new CancellationTokenSource();
            try
            {
                lblDurum.Text = "API havuzu kuruluyor (bağlı mağazalar)...";
                // A null pool is treated as having no active store; the return inside try still
                // reaches the finally block.
                AmazonApiHavuzu havuz = await Task.Run(() => AmazonApiHavuzu.KurAsync(_http, _iptal.Token));
                if (havuz == null) { lblDurum.Text = "Hiç aktif Amazon mağazası yok — önce mağaza bağlayın."; return; }
                // Siradaki is passed as a delegate and invoked once per job, so the pool decides
                // which client serves each decision.
                var s = await KosuAsync(ana, havuz.Siradaki, tedarikci, _iptal.Token);
                lblDurum.Text = "Bitti → Eşleşti: " + s.Item1 + " · Onay bekleyen: " + s.Item2 + " · Bulunamadı: " + s.Item3;
            }
            catch (OperationCanceledException) { lblDurum.Text = "Durduruldu."; }
            catch (Exception ex) { lblDurum.Text = "Eşleştirme hatası: " + ex.Message; }
            finally { btnBaslat.Enabled = true; }
        }

        /// <summary>
        /// Stoktaki her ürün (varyantlıysa her varyant) için katalog kararı verir; daha önce
        /// karar verilmiş anahtarlar önbellekten okunur. Dönüş: (eşleşti, kararsız, bulunamadı).
        /// </summary>
        internal async Task<Tuple<int, int, int>> KosuAsync(Ana_form ana, Func<AmazonApiClient> istemci, string tedarikci, CancellationToken ct)
        {
            // Each job carries the cache key, the barcode to search, the name to search, and the
            // brand.
            var isler = new List<(string Anahtar, string Barkod, string Ad, string Marka)>();
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync(ct);
                var urunler = new List<(string Kod, string Ad, string Marka, string Barkod)>();
                // Stock is stored as text: NULL or '' becomes '0' before the cast. So '' is
                // excluded and '12' is kept. ORDER BY rowid keeps the table's insertion order.
                using (var cmd = new SQLiteCommand("SELECT urun_kodu, urun_adi, marka, barkod FROM urun_tablosu WHERE kaynak_adi=@t AND CAST(COALESCE(NULLIF(stok,''),'0') AS INTEGER) > 0 ORDER BY rowid;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var rd = await cmd.ExecuteReaderAsync(ct))
                        while (await rd.ReadAsync(ct))
                            urunler.Add((rd["urun_kodu"]?.ToString()?.Trim(), rd["urun_adi"]?.ToString() ?? "", rd["marka"]?.ToString() ?? "", rd["barkod"]?.ToString() ?? ""));
                }
                // All product rows are read into memory first and that reader is closed, so each
                // variant query below runs alone on the same connection. Products with an empty
                // code are skipped.
                foreach (var u in urunler.Where(x => !string.IsNullOrEmpty(x.Kod)))
                {
                    // The job count before this product's variants is compared below to see
                    // whether any variant was added.
                    int once = isler.Count;
                    using (var cmd = new SQLiteCommand("SELECT varyant_barkod, varyant_degeri_1, varyant_degeri_2 FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", u.Kod);
                        using (var rd = await cmd.ExecuteReaderAsync(ct))
                            while (await rd.ReadAsync(ct))
                            {
                                string b = rd["varyant_barkod"]?.ToString()?.Trim();
                                // A variant without a barcode gives no job.
                                if (string.IsNullOrEmpty(b)) continue;
                                // Only non-blank variant values are joined. For "Kırmızı" and
                                // "XL", a product named "Tişört" becomes "Tişört Kırmızı XL".
                                string ek = string.Join(" ", new[] { rd["varyant_degeri_1"]?.ToString(), rd["varyant_degeri_2"]?.ToString() }.Where(d => !string.IsNullOrWhiteSpace(d)));
                                // Variant keys take the form "code|barcode", for example
                                // "A100|123", so each variant gets its own decision row.
                                isler.Add((u.Kod + "|" + b, b, (u.Ad + " " + ek).Trim(), u.Marka));
                            }
                    }
                    // If no variant gave a job, one job is keyed by the bare product code and uses
                    // the product's own barcode, which may be empty.
                    if (isler.Count == once) isler.Add((u.Kod, u.Barkod, u.Ad, u.Marka));
                }
            }

            int eslesti = 0, kararsiz = 0, bulunamadi = 0;
            for (int i = 0; i < isler.Count; i++)
            {
                // Cancellation is checked only between jobs; a decision already running is not
                // given the token.
                ct.ThrowIfCancellationRequested();
                var j = isler[i];
                string durum = await ana.AmazonKatalogKararDurumAsync(istemci(), tedarikci, j.Anahtar, j.Barkod, j.Ad, j.Marka);
                // Any other status, including an unexpected value, is counted as bulunamadi.
                if (durum == "eslesti") eslesti++; else if (durum == "kararsiz") kararsiz++; else bulunamadi++;
                // These awaits do not use ConfigureAwait(false), so execution resumes on the UI
                // thread and the label can be set directly.
                lblDurum.Text = (i + 1) + "/" + isler.Count + " → Eşleşti: " + eslesti + " · Onay bekleyen: " + kararsiz + " · Bulunamadı: " + bulunamadi;
            }
            return Tuple.Create(eslesti, kararsiz, bulunamadi);
        }

        /// <summary>
        /// İnsan kararını yazar ve atanmış tüm mağazalara uygular. onayla: ASIN'li eşleşme (mevcut
        /// karta teklif); değilse ürün "bulunamadı" sayılır ve tip önerisi varsa yeni kart açılır.
        /// Sonuç "✔" ile başlıyorsa en az bir mağazaya gitmiştir.
        /// </summary>
        public async Task<string> ElleKararUygulaAsync(string tedarikci, string anahtar, bool onayla, string asin, string tip)
        {
            await AmazonYerelDb.EnsureDatabaseAsync();
            // On approval the product type is the given one or "PRODUCT". On rejection it is the
            // given one or the stored suggestion, which may be null and is then saved as an empty
            // string.
            string tipOnerisi = onayla ? (string.IsNullOrWhiteSpace(tip) ? "PRODUCT" : tip.Trim())
                : (string.IsNullOrWhiteSpace(tip) ? await AmazonYerelDb.UrunTipOnerisiGetirAsync(tedarikci, anahtar) : tip.Trim());
            using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
            {
                await conn.OpenAsync();
                // The upsert on (tedarikci, urun_kodu) means a repeated decision for the same key
                // overwrites the previous one. The job key, variant form included, goes into
                // urun_kodu.
                using (var cmd = new SQLiteCommand(@"
INSERT INTO katalog_eslesme (tedarikci, urun_kodu, asin, product_type, durum, skor, sebep, tarih)
VALUES (@t, @u, @a, @p, @d, @s, @se, @ta)
ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET asin=@a, product_type=@p, durum=@d, skor=@s, sebep=@se, tarih=@ta;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", (anahtar ?? "").Trim());
                    // A rejection clears any ASIN, so the row can no longer point at an existing
                    // catalogue entry.
                    cmd.Parameters.AddWithValue("@a", onayla ? (asin ?? "") : "");
                    cmd.Parameters.AddWithValue("@p", tipOnerisi ?? "");
                    cmd.Parameters.AddWithValue("@d", onayla ? "eslesti" : "bulunamadi");
                    cmd.Parameters.AddWithValue("@s", onayla ? 1.0 : 0.0);
                    cmd.Parameters.AddWithValue("@se", onayla ? "elle onaylandı" : "elle reddedildi");
                    // The timestamp is local time written as sortable text.
                    cmd.Parameters.AddWithValue("@ta", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            Ana_form ana = Application.OpenForms.OfType<Ana_form>().FirstOrDefault();
            // If the main window is closed, logging silently does nothing.
            Action<string> log = satir => ana?.AmazonPanelLog("[AMZ-ELLE] " + satir);
            // The batch is built after the decision is stored, so it reflects the decision just
            // written. An empty batch ends here with the decision kept.
            var parti = await Ana_form.AmazonPartiKurAsync(tedarikci, anahtar, log);
            if (parti.Count == 0)
                return "⚠ Karar kaydedildi; gönderilecek kalem yok" + (onayla ? "." : " (yeni kart için ürün tipi önerisi yok).");
            // CancellationToken.None is used, so the Stop button cannot interrupt sending a manual
            // decision.
            var magazalar = await AmazonGonderimYardimcisi.MagazaBaglamlariKurAsync(_http, tedarikci, CancellationToken.None);
            if (magazalar.Count == 0)
                return "⚠ Karar kaydedildi; '" + tedarikci + "' tedarikçisinin atandığı aktif Amazon mağazası yok.";
            var s = await AmazonGonderimYardimcisi.PartiGonderAsync(magazalar, tedarikci, parti, log, CancellationToken.None);
            // Success means at least one store received the batch. Otherwise the filter, error,
            // and already-sent counts are shown.
            return s.gonderilen > 0
                ? "✔ " + s.gonderilen + " mağazaya GİTTİ" + (s.yenikart > 0 ? " (yeni kart)" : "")
                : "✖ Gönderilemedi (süzgeç " + s.filtre + ", hata " + s.hatali + ", zaten gönderilmiş " + s.fark + ")";
        }

        public void IncelemeAc()
        {
            // Each call opens a new non-modal window, passing this form in.
            new Amazon_eslestirme_inceleme(this).Show();
        }

        private void btnIncele_Click(object sender, EventArgs e) { IncelemeAc(); }
        private void btnManuel_Click(object sender, EventArgs e) { new Amazon_manuel_eslestirme(this).Show(); }
        private void btnOzellik_Click(object sender, EventArgs e) { new Amazon_urun_ozellik_duzenle().Show(); }
        /// <summary>
        /// Before the first run _iptal is null, and the null-conditional call does nothing.
        /// </summary>
        private void btnDurdur_Click(object sender, EventArgs e) { _iptal?.Cancel(); }

        private void InitializeComponent()
        {
            cmbTedarikci = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            btnBaslat = new Button { Text = "Eşleştirmeyi Başlat", AutoSize = true };
            btnDurdur = new Button { Text = "Durdur", AutoSize = true };
            btnIncele = new Button { Text = "Onay Bekleyenleri İncele", AutoSize = true };
            btnManuel = new Button { Text = "Manuel Eşleştirme", AutoSize = true };
            btnOzellik = new Button { Text = "Özellik Düzenleme", AutoSize = true };
            lblDurum = new Label { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(8), Text = "-" };
            btnBaslat.Click += btnBaslat_Click;
            btnDurdur.Click += btnDurdur_Click;
            btnIncele.Click += btnIncele_Click;
            btnManuel.Click += btnManuel_Click;
            btnOzellik.Click += btnOzellik_Click;
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6) };
            ust.Controls.AddRange(new Control[] { new Label { Text = "Tedarikçi:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, cmbTedarikci, btnBaslat, btnDurdur });
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6) };
            alt.Controls.AddRange(new Control[] { btnIncele, btnManuel, btnOzellik });
            Controls.Add(lblDurum);
            Controls.Add(ust);
            Controls.Add(alt);
            ClientSize = new Size(640, 170);
            Text = "Amazon - Yapay Zeka Destekli Ürün Bazlı Eşleştirme";
            StartPosition = FormStartPosition.CenterScreen;
            Load += Amazon_urun_bazli_eslestirme_Load;
        }
    }
}
