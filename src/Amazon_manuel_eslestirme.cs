/*
 * Lets a person take one supplier product from the local OpenCart SQLite copy, find candidate
 * Amazon catalog cards by barcode or by name, compare the product picture with a candidate's best
 * catalog picture, and record the decision. The load handler fills the supplier list, and every
 * supplier change reloads the Amazon stores assigned to it. Selecting a product clears the
 * candidates and shows its picture; selecting a candidate fetches that card and its picture.
 * Decisions go into katalog_eslesme in the Amazon local database, and the match and new-card
 * buttons then call the parent screen's ElleKararUygulaAsync, so they work only when a parent was
 * passed in. The _mesgul flag keeps catalog searches and the send actions from overlapping, and
 * the API pool is built on first need and then reused.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Ürün bazlı manuel eşleştirme — karar insanındır. Solda tedarikçinin ürünleri (urun_tablosu),
    /// katalogda barkodla ya da adla arama, sağda aday Amazon kartları ve görselleri.
    /// Eşleştirme kararı katalog_eslesme tablosuna yazılır.
    /// </summary>
    public partial class Amazon_manuel_eslestirme : Form
    {
        /// <summary>
        /// The file path is relative, so SQLite resolves it against the process's current
        /// directory. WAL mode with a 15000 ms busy timeout makes these reads wait for a lock held
        /// by another writer rather than fail at once.
        /// </summary>
        private const string OpenCartConnStr =
            "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
        /// <summary>
        /// One client is shared by every instance of the form. It is used for image downloads and
        /// is also handed to the API pool when the pool is built.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// The cache is static, so it is shared by all instances and lives as long as the process.
        /// It maps the original URL, compared case-sensitively, to the decoded image, so picking
        /// the same product or candidate again needs no download. Every access goes through a lock
        /// on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Image> _gorselOnbellek =
            new Dictionary<string, Image>(StringComparer.Ordinal);

        /// <summary>
        /// This stays null until IstemciAlAsync first builds it. grdAdaylar_SelectionChanged only
        /// reads it and does nothing while it is still null.
        /// </summary>
        private AmazonApiHavuzu _havuz;
        /// <summary>
        /// KatalogAraAsync, btnEslestir_Click, btnYeniKart_Click and EskiYeniKartTaslakYolu all
        /// check this flag. A click while it is set returns silently, with no status message.
        /// </summary>
        private bool _mesgul;
        /// <summary>
        /// This holds the ASIN of the most recently selected candidate. It is compared again after
        /// the catalog fetch, so a slow reply for an earlier selection cannot put its picture in
        /// the box.
        /// </summary>
        private string _seciliAdayAsin;

        public Amazon_manuel_eslestirme() : this(null) { }
        /// <summary>
        /// The parent is stored before InitializeComponent. It is the only route to
        /// ElleKararUygulaAsync, and with the parameterless constructor it is null, so the match
        /// and new-card buttons refuse to run.
        /// </summary>
        public Amazon_manuel_eslestirme(Amazon_urun_bazli_eslestirme ana)
        {
            _ana = ana;
            InitializeComponent();
        }

        private readonly Amazon_urun_bazli_eslestirme _ana;

        /// <summary>
        /// The grid is set up in code: AutoGenerateColumns is off and rows are filled cell by cell.
        /// The SelectedIndexChanged handler is attached before TedarikcileriYukleAsync selects the
        /// first supplier, so the store list is loaded by that event and again by the explicit
        /// call. With no suppliers, only the explicit call runs and leaves the store list empty.
        /// </summary>
        private async void Amazon_manuel_eslestirme_Load(object sender, EventArgs e)
        {
            // Cell formatting errors are swallowed here rather than thrown on the UI thread.
            grdAdaylar.DataError += (s2, e2) => e2.ThrowException = false;
            grdAdaylar.AutoGenerateColumns = false;
            grdAdaylar.AllowUserToAddRows = false;
            grdAdaylar.RowHeadersVisible = false;
            grdAdaylar.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grdAdaylar.MultiSelect = false;
            grdAdaylar.ReadOnly = true;
            // The column Names cAsin, cAd, cMarka and cTip are the keys that KatalogAraAsync,
            // SecimAl and the selection handler use to reach cells. Renaming a column makes those
            // lookups throw.
            grdAdaylar.Columns.Add(new DataGridViewTextBoxColumn { Name = "cAsin", HeaderText = "ASIN", Width = 100 });
            grdAdaylar.Columns.Add(new DataGridViewTextBoxColumn { Name = "cAd", HeaderText = "Amazon Kart Adı", Width = 430 });
            grdAdaylar.Columns.Add(new DataGridViewTextBoxColumn { Name = "cMarka", HeaderText = "Marka", Width = 110 });
            grdAdaylar.Columns.Add(new DataGridViewTextBoxColumn { Name = "cTip", HeaderText = "Tip", Width = 120 });
            grdAdaylar.SelectionChanged += grdAdaylar_SelectionChanged;
            // Zoom scales each picture to fit its 196x196 box and keeps the aspect ratio, so both
            // pictures can be compared at the same scale.
            picBizim.SizeMode = PictureBoxSizeMode.Zoom;
            picAmazon.SizeMode = PictureBoxSizeMode.Zoom;

            // Tip seçimi bu ekranda gizli; yeni kart tipini motor belirler.
            lblTip.Visible = false;
            cmbTip.Visible = false;
            btnTipOner.Visible = false;
            lblMagaza.Text = "Atanmış Mağazalar:";
            // This is an async lambda, so its exceptions would go unobserved. MagazalariYukleAsync
            // catches its own errors and writes them to lblDurum.
            cmbTedarikci.SelectedIndexChanged += async (s2, e2) => await MagazalariYukleAsync();
            await TedarikcileriYukleAsync();
            await MagazalariYukleAsync();
            lblDurum.Text = "Tedarikçi seç → Ürün Ara → ürünü seç → katalogda ara → görselleri karşılaştır. Eşleştir = atanmış mağazalara teklif; Yeni Kart = motor açar (varyantlıysa aile).";
        }

        /// <summary>
        /// The query runs on a pool thread, and GROUP BY yields each non-null supplier name once,
        /// in sorted order. After the await the code is back on the UI thread and fills the combo.
        /// Setting SelectedIndex to 0 raises the change event, which loads the stores.
        /// </summary>
        private async Task TedarikcileriYukleAsync()
        {
            try
            {
                var liste = await Task.Run(() =>
                {
                    var l = new List<string>();
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand(
                            "SELECT kaynak_adi FROM urun_tablosu WHERE kaynak_adi IS NOT NULL " +
                            "GROUP BY kaynak_adi ORDER BY kaynak_adi;", conn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) l.Add(rd[0].ToString());
                    }
                    return l;
                });
                cmbTedarikci.Items.Clear();
                foreach (var t in liste) cmbTedarikci.Items.Add(t);
                if (cmbTedarikci.Items.Count > 0) cmbTedarikci.SelectedIndex = 0;
            }
            catch (Exception ex) { lblDurum.Text = "Tedarikçiler yüklenemedi: " + ex.Message; }
        }

        private async Task MagazalariYukleAsync()
        {
            // The combo is cleared before the early return. When no supplier is selected, the
            // store list therefore ends up empty and no message is shown.
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            cmbMagaza.Items.Clear();
            if (string.IsNullOrWhiteSpace(tedarikci))
                return;
            try
            {
                var magazalar = await Task.Run(() =>
                {
                    var l = new List<string>();
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();
                        // Only rows with platform 'Amazon' for the selected supplier are read, and
                        // the supplier name is passed as a parameter.
                        using (var cmd = new SQLiteCommand(@"
SELECT magaza FROM magaza_tedarikci_secimi
WHERE platform='Amazon' AND tedarikci=@t ORDER BY magaza;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read()) l.Add(rd[0]?.ToString());
                        }
                    }
                    return l;
                });
                foreach (var m in magazalar) cmbMagaza.Items.Add(m);
                if (cmbMagaza.Items.Count > 0) cmbMagaza.SelectedIndex = 0;
                else
                {
                    // When a supplier has no assignment, a placeholder string is added and
                    // selected so the combo is not blank. The status line then carries the
                    // warning.
                    cmbMagaza.Items.Add("ATANMAMIŞ!");
                    cmbMagaza.SelectedIndex = 0;
                    lblDurum.Text = "DİKKAT: \"" + tedarikci + "\" hiçbir Amazon mağazasına atanmamış — gönderim yapılamaz. Önce mağaza-tedarikçi atamasını yapın.";
                }
            }
            catch (Exception ex) { lblDurum.Text = "Atamalar okunamadı: " + ex.Message; }
        }

        private async void btnUrunAra_Click(object sender, EventArgs e)
        {
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(tedarikci)) { lblDurum.Text = "Önce tedarikçi seçin."; return; }
            // A null text is treated as empty and then trimmed. An empty search makes @a equal '',
            // which lists the supplier's products without filtering, up to the limit.
            string arama = (txtUrunAra.Text ?? "").Trim();
            try
            {
                var urunler = await Task.Run(() =>
                {
                    var l = new List<Urun>();
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();
                        // When @a is empty the OR short-circuits and every product of the supplier
                        // matches. Otherwise the name, code and barcode are each matched by
                        // substring through '%text%', for example "abc" becomes "%abc%". There is
                        // no ORDER BY, so which 300 rows come back is up to SQLite.
                        using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, urun_adi, barkod, marka, kategori_yolu, fiyat, stok, resim_1
FROM urun_tablosu
WHERE kaynak_adi = @t AND (@a = '' OR urun_adi LIKE @al OR urun_kodu LIKE @al OR barkod LIKE @al)
LIMIT 300;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@a", arama);
                            cmd.Parameters.AddWithValue("@al", "%" + arama + "%");
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                    l.Add(new Urun
                                    {
                                        Kod = rd[0]?.ToString(),
                                        Ad = rd[1]?.ToString(),
                                        Barkod = rd[2]?.ToString(),
                                        Marka = rd[3]?.ToString(),
                                        KategoriYolu = rd[4]?.ToString(),
                                        Fiyat = rd[5]?.ToString(),
                                        Stok = rd[6]?.ToString(),
                                        Resim = rd[7]?.ToString()
                                    });
                        }
                    }
                    return l;
                });
                lstUrunler.Items.Clear();
                // The list holds the Urun objects themselves, and Urun.ToString supplies the text
                // that is shown.
                foreach (var u in urunler) lstUrunler.Items.Add(u);
                lblDurum.Text = urunler.Count + " ürün listelendi (ilk 300).";
            }
            catch (Exception ex) { lblDurum.Text = "Ürünler yüklenemedi: " + ex.Message; }
        }

        private async Task GorselYukleAsync(PictureBox kutu, string url)
        {
            // Tag is set before any await, so a later call for the same box overwrites it. Each
            // completion checks that Tag still equals its own URL before it writes an image, so
            // only the newest request for a box can show its result.
            kutu.Tag = url;
            // An empty or blank URL clears the box. Tag has already been updated, so any load
            // still in flight for this box is also discarded.
            if (string.IsNullOrWhiteSpace(url)) { kutu.Image = null; return; }
            try
            {
                Image img;
                lock (_gorselOnbellek)
                {
                    // On a cache hit the image is assigned straight away with no await.
                    if (_gorselOnbellek.TryGetValue(url, out img)) { kutu.Image = img; return; }
                }
                // WebP görseller önce Amazon'a uygun biçime çevrilir, çevrilmiş adres gösterilir.
                var kaynak = url;
                // WebP is detected by a case-insensitive substring anywhere in the URL, so
                // ".../a.WEBP?x=1" matches. The helper converts on a pool thread, and its first
                // result is used. The image is cached under the original URL, not the converted
                // one.
                if (url.IndexOf(".webp", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    kaynak = (await Task.Run(() =>
                        AmazonGonderimYardimcisi.GorselleriAmazonaUygunlaAsync(
                            new List<string> { url }, null))).FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(kaynak)) { if (object.Equals(kutu.Tag, url)) kutu.Image = null; return; }
                }
                // Any failure in conversion, download or decoding ends in the catch below, which
                // clears the box if this load is still the latest and leaves lblDurum untouched.
                var baytlar = await _http.GetByteArrayAsync(kaynak);
                using (var ms = new MemoryStream(baytlar))
                    img = Image.FromStream(ms);
                lock (_gorselOnbellek)
                {
                    // The indexer is used instead of Add, so two loads of the same URL that finish
                    // close together overwrite each other instead of throwing on a duplicate key.
                    _gorselOnbellek[url] = img;
                }
                if (object.Equals(kutu.Tag, url)) kutu.Image = img;
            }
            catch { if (object.Equals(kutu.Tag, url)) kutu.Image = null; }
        }

        private async void lstUrunler_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The handler returns early when the selection is cleared, which happens when the list
            // is refilled.
            var u = lstUrunler.SelectedItem as Urun;
            if (u == null) return;
            // A blank barcode is shown as "-". The price and stock are shown exactly as stored
            // text.
            lblSecili.Text = u.Ad + "  •  Kod: " + u.Kod + "  •  Barkod: " + (string.IsNullOrWhiteSpace(u.Barkod) ? "-" : u.Barkod)
                + "  •  Fiyat: " + u.Fiyat + "  •  Stok: " + u.Stok;
            grdAdaylar.Rows.Clear();
            picAmazon.Image = null;
            // Setting Tag to null makes any Amazon picture still loading miss its Tag check, so a
            // picture from the previous product's candidate cannot appear.
            picAmazon.Tag = null;
            cmbTip.Items.Clear();
            cmbTip.Text = "";
            await GorselYukleAsync(picBizim, u.Resim);
        }

        // Aday seçilince kartın kendisi katalogdan getirilir ve en uygun görseli
        // karşılaştırma kutusuna konur.
        private async void grdAdaylar_SelectionChanged(object sender, EventArgs e)
        {
            // Cleared or empty selections end here, so refilling the grid is harmless.
            if (grdAdaylar.SelectedRows.Count == 0) return;
            string asin = grdAdaylar.SelectedRows[0].Cells["cAsin"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(asin)) return;
            _seciliAdayAsin = asin;
            picAmazon.Image = null;
            try
            {
                var api = _havuz?.Siradaki(); // herhangi bir mağaza bağlamı yeter
                // Rows are added only by KatalogAraAsync, and only after IstemciAlAsync has
                // returned a client, which means the pool is already built by the time a candidate
                // can be selected.
                if (api == null) return;
                var kart = await Task.Run(() => api.KatalogUrunGetirAsync(asin, System.Threading.CancellationToken.None));
                if (_seciliAdayAsin != asin) return; // bu arada başka aday seçildiyse resmi yazma
                string url = null;
                int enIyi = 0;
                // Karttaki görsellerden MAIN varyant öncelikli, en büyük piksel alanlı olan seçilir.
                foreach (var resim in (kart?["images"] as JArray) ?? new JArray())
                    foreach (var goruntu in (resim?["images"] as JArray) ?? new JArray())
                    {
                        // A missing height or width counts as 0, so the area is 0. A MAIN image
                        // replaces the current pick when its area is at least the best so far. A
                        // non-MAIN image is taken only while nothing has been picked yet and its
                        // area is strictly larger. For example, with [MAIN 500x500, other
                        // 1000x1000], MAIN is chosen first, and the other image is skipped because
                        // a URL is already set.
                        int pik = (goruntu["height"]?.Value<int?>() ?? 0) * (goruntu["width"]?.Value<int?>() ?? 0);
                        bool main = string.Equals(goruntu["variant"]?.ToString(), "MAIN", StringComparison.OrdinalIgnoreCase);
                        if ((main && pik >= enIyi) || (url == null && pik > enIyi))
                        { url = goruntu["link"]?.ToString(); enIyi = pik; }
                    }
                // When no image is found, the box stays cleared from the start of the handler and
                // only the status line explains why.
                if (string.IsNullOrWhiteSpace(url))
                {
                    lblDurum.Text = "Aday " + asin + " için katalog görseli dönmedi (kart görselsiz olabilir).";
                    return;
                }
                if (_seciliAdayAsin == asin) await GorselYukleAsync(picAmazon, url);
            }
            catch (Exception ex) { lblDurum.Text = "Aday görseli yüklenemedi: " + ex.Message; }
        }

        // Katalog araması: adaylar kataloğun kendisinden gelir — barkodla (GTIN tipiyle) ya da ürün adıyla.
        private async void btnBarkodlaAra_Click(object sender, EventArgs e) { await KatalogAraAsync(true); }
        /// <summary>
        /// Both buttons share KatalogAraAsync. It catches its own errors, so the async void
        /// wrappers never throw.
        /// </summary>
        private async void btnAdlaAra_Click(object sender, EventArgs e) { await KatalogAraAsync(false); }

        /// <summary>
        /// This needs a product to be selected and _mesgul to be clear, and it may build the API
        /// pool. The barcode path asks AmazonKatalogDogrulayici.GtinTipi for the identifier type of
        /// the barcode. The name path searches by the product name. The results replace the grid,
        /// one row per catalog item.
        /// </summary>
        private async Task KatalogAraAsync(bool barkodla)
        {
            var u = lstUrunler.SelectedItem as Urun;
            if (u == null) { lblDurum.Text = "Önce soldan ürün seçin."; return; }
            // A repeated click during a search is ignored. This check comes after the product
            // check, so a missing product still gets a message.
            if (_mesgul) return;
            _mesgul = true;
            try
            {
                var api = await IstemciAlAsync();
                // IstemciAlAsync has already written the reason to the status line. Returning
                // inside the try still runs the finally block, which clears _mesgul.
                if (api == null) return;
                JObject sonuc;
                if (barkodla)
                {
                    // This check runs after the pool has been built, so pressing the button for a
                    // product with no barcode can still trigger that one-time setup.
                    if (string.IsNullOrWhiteSpace(u.Barkod)) { lblDurum.Text = "Ürünün barkodu yok — adla arayın."; return; }
                    string gtinTip = AmazonKatalogDogrulayici.GtinTipi(u.Barkod);
                    lblDurum.Text = "Katalogda aranıyor (" + gtinTip + " " + u.Barkod + ")...";
                    sonuc = await Task.Run(() => api.KatalogBarkodlaAraAsync(gtinTip, u.Barkod, System.Threading.CancellationToken.None));
                }
                else
                {
                    lblDurum.Text = "Katalogda adla aranıyor...";
                    sonuc = await Task.Run(() => api.KatalogKelimeyleAraAsync(u.Ad, System.Threading.CancellationToken.None));
                }
                // The comparison is by reference. Choosing another product discards the results,
                // and so does rerunning the product search, because that creates new Urun objects
                // even for the same rows.
                if (!ReferenceEquals(lstUrunler.SelectedItem, u)) { lblDurum.Text = "Ürün değişti — arama sonucu gösterilmedi."; return; }
                grdAdaylar.Rows.Clear();
                picAmazon.Image = null;
                // A reply with no items array becomes an empty JArray. No rows are added, and the
                // status line reports that nothing was found.
                foreach (var item in (sonuc?["items"] as JArray) ?? new JArray())
                {
                    string asin = item["asin"]?.ToString();
                    var summary = (item["summaries"] as JArray)?.First as JObject;
                    // The first productTypes entry is used first, then the first summary's
                    // productType, then "". For example, {productTypes:[{productType:"SHOES"}]}
                    // gives "SHOES", and an item with neither field gives an empty Tip cell.
                    string tip = (item["productTypes"] as JArray)?.First?["productType"]?.ToString()
                                 ?? summary?["productType"]?.ToString() ?? "";
                    int i = grdAdaylar.Rows.Add();
                    var satir = grdAdaylar.Rows[i];
                    satir.Cells["cAsin"].Value = asin;
                    satir.Cells["cAd"].Value = summary?["itemName"]?.ToString() ?? "";
                    satir.Cells["cMarka"].Value = summary?["brand"]?.ToString() ?? "";
                    satir.Cells["cTip"].Value = tip;
                }
                lblDurum.Text = grdAdaylar.Rows.Count == 0
                    ? "Katalogda sonuç yok — yeni kart taslağı kurabilirsiniz."
                    : grdAdaylar.Rows.Count + " aday bulundu. Adayı seçin: görseller yan yana gelir, karar SİZİN.";
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Katalog araması hatası: " + ex.Message;
            }
            finally { _mesgul = false; }
        }

        private async Task<AmazonApiClient> IstemciAlAsync()
        {
            if (_havuz == null)
            {
                lblDurum.Text = "API havuzu kuruluyor (bağlı mağazalar)...";
                // The pool is built on a pool thread with the shared HttpClient. If KurAsync
                // returns null, _havuz stays null and the next call tries again.
                _havuz = await Task.Run(() => AmazonApiHavuzu.KurAsync(_http, System.Threading.CancellationToken.None));
            }
            if (_havuz == null) lblDurum.Text = "Hiç aktif Amazon mağazası yok — önce mağaza bağlayın.";
            // The caller receives whatever Siradaki returns, or null when there is no pool.
            return _havuz?.Siradaki();
        }

        // Eşleştirmeyi İNSAN kararı olarak katalog_eslesme'ye yaz (ASIN biliniyor).
        private async Task<bool> KararKaydetAsync(Urun u, string tedarikci, string asin, string tip, string kartAdi)
        {
            // The decision is written on a pool thread to the Amazon local database, not to the
            // OpenCart file. The method returns true on success. On failure it writes the error to
            // lblDurum and returns false, so callers can stop without showing a second message.
            try
            {
                await Task.Run(() =>
                {
                    using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        conn.Open();
                        // INSERT OR REPLACE deletes any existing row that conflicts with one of
                        // the table's unique constraints before inserting. A repeated decision
                        // therefore overwrites the earlier one wherever such a constraint covers
                        // it. The status is fixed at 'eslesti' with a score of 1.0.
                        using (var cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO katalog_eslesme
(tedarikci, urun_kodu, barkod, asin, product_type, durum, skor, kart_adi, sebep, tarih)
VALUES (@t, @k, @b, @a, @p, 'eslesti', 1.0, @ka, 'manuel eşleştirme (elle)', @tr);", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@k", u.Kod ?? "");
                            cmd.Parameters.AddWithValue("@b", u.Barkod ?? "");
                            cmd.Parameters.AddWithValue("@a", asin);
                            // A blank type is stored as "PRODUCT", the same default that
                            // btnEslestir_Click passes to the engine.
                            cmd.Parameters.AddWithValue("@p", string.IsNullOrWhiteSpace(tip) ? "PRODUCT" : tip);
                            cmd.Parameters.AddWithValue("@ka", kartAdi ?? "");
                            // The time is local, in a sortable fixed format such as "2024-01-31
                            // 14:05:09".
                            cmd.Parameters.AddWithValue("@tr", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                });
                return true;
            }
            catch (Exception ex) { lblDurum.Text = "Eşleştirme kaydedilemedi: " + ex.Message; return false; }
        }

        /// <summary>
        /// This gathers the product, the supplier and the selected candidate row. At the first
        /// missing piece it sets a status message and returns null, so callers only need a null
        /// check. The type and the card name may come back null from empty cells.
        /// </summary>
        private (Urun u, string tedarikci, string asin, string tip, string kartAd)? SecimAl()
        {
            var u = lstUrunler.SelectedItem as Urun;
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            // The same "select a product" message is also shown when only the supplier is missing.
            if (u == null || tedarikci == null) { lblDurum.Text = "Önce ürün seçin."; return null; }
            if (grdAdaylar.SelectedRows.Count == 0) { lblDurum.Text = "Eşleştirilecek adayı listeden seçin."; return null; }
            var satir = grdAdaylar.SelectedRows[0];
            string asin = satir.Cells["cAsin"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(asin)) { lblDurum.Text = "Seçili adayın ASIN'i yok."; return null; }
            return (u, tedarikci, asin, satir.Cells["cTip"].Value?.ToString(), satir.Cells["cAd"].Value?.ToString());
        }

        // Kararı yalnız kaydet — teklifi Ana Ekran'daki "Amazon'a Ürünleri Gönder" basar.
        private async void btnSadeceKaydet_Click(object sender, EventArgs e)
        {
            // This saves the decision only. KararKaydetAsync reports any failure itself, so only
            // the success message is written here.
            var sec = SecimAl();
            if (sec == null) return;
            var (u, tedarikci, asin, tip, kartAd) = sec.Value;
            if (await KararKaydetAsync(u, tedarikci, asin, tip, kartAd))
                lblDurum.Text = "✔ Eşleştirme kaydedildi: " + u.Kod + " → " + asin +
                    ". Teklif menüdeki \"Amazon'a Ürünleri Gönder\" ile basılır.";
        }

        // Kararı kaydet, ardından teklifi motorun elle karar yoluyla (ElleKararUygulaAsync)
        // atanmış tüm mağazalara bas.
        private async void btnEslestir_Click(object sender, EventArgs e)
        {
            // The steps run in a set order: the selection is checked, then the parent link, then
            // the busy guard. The decision is saved before the engine is called, so if saving
            // fails the engine is never reached. The finally block re-enables the button even on
            // the early return.
            var sec = SecimAl();
            if (sec == null) return;
            var (u, tedarikci, asin, tip, kartAd) = sec.Value;
            if (_ana == null)
            {
                lblDurum.Text = "Motor köprüsü yok — bu ekranı Ürün Bazlı Eşleştirme'deki düğmeden açın.";
                return;
            }
            if (_mesgul) return;
            _mesgul = true;
            btnEslestir.Enabled = false;
            try
            {
                if (!await KararKaydetAsync(u, tedarikci, asin, tip, kartAd)) return;
                lblDurum.Text = "Motor gönderiyor — atanmış TÜM mağazalara, kâr zinciri ve filtrelerle...";
                // true together with the ASIN tells the engine to use the existing card. The
                // returned string is shown as it is, followed by a pointer to the main screen's
                // log.
                string sonuc = await _ana.ElleKararUygulaAsync(tedarikci, u.Kod, true, asin,
                    string.IsNullOrWhiteSpace(tip) ? "PRODUCT" : tip);
                lblDurum.Text = sonuc + "  (ayrıntı ana ekran logunda)";
            }
            catch (Exception ex) { lblDurum.Text = "Gönderim hatası: " + ex.Message; }
            finally { _mesgul = false; btnEslestir.Enabled = true; }
        }

        /// <summary>
        /// The type lookup is sent with the product name. Only non-blank names are added to cmbTip,
        /// and the first one is selected. This handler does not check or set _mesgul.
        /// </summary>
        private async void btnTipOner_Click(object sender, EventArgs e)
        {
            var u = lstUrunler.SelectedItem as Urun;
            if (u == null) { lblDurum.Text = "Önce ürün seçin."; return; }
            try
            {
                var api = await IstemciAlAsync();
                if (api == null) return;
                lblDurum.Text = "Amazon sınıflandırıcısına soruluyor (AI değil, Amazon'ın kendi önerisi)...";
                var sonuc = await Task.Run(() => api.UrunTipiAraAsync(u.Ad, System.Threading.CancellationToken.None));
                cmbTip.Items.Clear();
                foreach (var t in (sonuc?["productTypes"] as JArray) ?? new JArray())
                {
                    string ad = t["name"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(ad)) cmbTip.Items.Add(ad);
                }
                if (cmbTip.Items.Count > 0) cmbTip.SelectedIndex = 0;
                lblDurum.Text = cmbTip.Items.Count + " tip önerisi geldi — birini seçin (ya da elle yazın).";
            }
            catch (Exception ex) { lblDurum.Text = "Tip önerisi alınamadı: " + ex.Message; }
        }

        /// <summary>
        /// The new-card decision is saved first, with an empty ASIN and type, status 'bulunamadi'
        /// and score 0. The engine is then called with false and null ASIN and type. If the
        /// database write throws, the catch block reports it and the engine is never called.
        /// </summary>
        private async void btnYeniKart_Click(object sender, EventArgs e)
        {
            var u = lstUrunler.SelectedItem as Urun;
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            if (u == null || tedarikci == null) { lblDurum.Text = "Önce ürün seçin."; return; }
            if (_ana == null)
            {
                lblDurum.Text = "Motor köprüsü yok — bu ekranı Ürün Bazlı Eşleştirme'deki düğmeden açın.";
                return;
            }
            if (_mesgul) return;
            _mesgul = true;
            btnYeniKart.Enabled = false;
            try
            {
                // Önce insan kararı kaydedilir: katalogda bulunamadı, yeni kart açılacak.
                await Task.Run(() =>
                {
                    // This writes to the same katalog_eslesme table as KararKaydetAsync, so for
                    // the same key a new-card decision replaces an earlier match decision, and the
                    // reverse.
                    using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO katalog_eslesme
(tedarikci, urun_kodu, barkod, asin, product_type, durum, skor, kart_adi, sebep, tarih)
VALUES (@t, @k, @b, '', '', 'bulunamadi', 0, '', 'manuel yeni kart kararı', @tr);", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@k", u.Kod ?? "");
                            cmd.Parameters.AddWithValue("@b", u.Barkod ?? "");
                            cmd.Parameters.AddWithValue("@tr", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                });
                // Yeni kartı motor açar (varyantlıysa aile olarak).
                lblDurum.Text = "Motor yeni kartı açıyor (varyantlıysa AİLE olarak; AI Doğrulama anahtarına göre AI'lı/AI'sız)...";
                // The engine's reply string becomes the status text.
                string sonuc = await _ana.ElleKararUygulaAsync(tedarikci, u.Kod, false, null, null);
                lblDurum.Text = sonuc + "  (ayrıntı ana ekran logunda; açılamayan kart Özellik Düzenle'de)";
            }
            catch (Exception ex) { lblDurum.Text = "Yeni kart hatası: " + ex.Message; }
            finally { _mesgul = false; btnYeniKart.Enabled = true; }
        }

        /// <summary>
        /// This builds a single draft listing locally. It needs a product, a Magaza object in the
        /// store combo and a non-blank type in cmbTip, and it refuses products that have variant
        /// rows. Otherwise it collects the data, images, price, stock and SKU, builds the listing
        /// body, fills the schema's required fields, saves the draft, records the decision, and
        /// opens the attribute editing screen.
        /// </summary>
        private async void EskiYeniKartTaslakYolu()
        {
            var u = lstUrunler.SelectedItem as Urun;
            string tedarikci = cmbTedarikci.SelectedItem?.ToString();
            var magaza = cmbMagaza.SelectedItem as Magaza;
            string tip = (cmbTip.Text ?? "").Trim();
            if (u == null || tedarikci == null) { lblDurum.Text = "Önce ürün seçin."; return; }
            if (magaza == null) { lblDurum.Text = "Hedef mağaza seçin."; return; }
            if (string.IsNullOrWhiteSpace(tip)) { lblDurum.Text = "Önce tip belirleyin (Amazon'a Tip Sor ya da elle yazın)."; return; }
            // If the count query fails, the empty catch leaves the count at 0, so the product is
            // handled as having no variants.
            int varyantSayisi = 0;
            try
            {
                varyantSayisi = await Task.Run(() =>
                {
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@k;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@k", u.Kod ?? "");
                            return Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                });
            }
            catch { }
            if (varyantSayisi > 0)
            {
                lblDurum.Text = "Bu ürünün " + varyantSayisi + " VARYANTI var — tekil taslak kurulmadı. " +
                                "Varyantlı ürünler aile olarak (ana kart + bedenler) Ürün Bazlı Eşleştirme ekranındaki koşu/elle Yok Say yoluyla açılır.";
                return;
            }
            if (_mesgul) return;
            _mesgul = true;
            btnYeniKart.Enabled = false;
            try
            {
                lblDurum.Text = "Taslak kuruluyor (AI'sız, yalnız ürün verisi + şema sabitleri)...";
                // Arka plan görevinde yalnız yerel kopyalar kullanılır.
                var tUrun = u; var tMag = magaza; var tTed = tedarikci;
                var sonuc = await Task.Run(async () =>
                {
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        await conn.OpenAsync().ConfigureAwait(false);
                        var veri = await AmazonGonderimYardimcisi.YeniKartVerisiAlAsync(conn, tTed, tUrun.Kod).ConfigureAwait(false);
                        var gorseller = await AmazonGonderimYardimcisi.GorselleriAmazonaUygunlaAsync(veri.Item2, null).ConfigureAwait(false);
                        // Commas become dots and the text is parsed with the invariant culture, so
                        // "12,50" gives 12.50. Text that does not parse leaves baz at 0.
                        decimal.TryParse((tUrun.Fiyat ?? "0").Replace(',', '.'),
                            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var baz);
                        var kar = await AmazonGonderimYardimcisi.KarOrani4AdimAsync(conn, tMag.ForDb, tTed, tUrun.KategoriYolu ?? "", tUrun.Marka ?? "", baz).ConfigureAwait(false);
                        // When the profit lookup returns null, the base supplier price is used
                        // unchanged.
                        decimal fiyat = kar ?? baz;
                        // Stock text that does not parse becomes 0.
                        int.TryParse(tUrun.Stok ?? "0", out int stok);
                        var sku = await AmazonGonderimYardimcisi.SkuCozAsync(conn, tMag.ForDb, tTed, tUrun.Kod, false).ConfigureAwait(false);
                        // This returns a message instead of throwing, so no draft is saved and no
                        // decision row is written.
                        if (string.IsNullOrWhiteSpace(sku)) return "Ürün kodu çözülemedi (rastgele barkod üretilemedi); taslak kurulmadı.";
                        // A blank brand is sent as "Genel", and the same value goes into the
                        // schema data below.
                        var marka = string.IsNullOrWhiteSpace(tUrun.Marka) ? "Genel" : tUrun.Marka;
                        // The title passes through UrunAdiKelimeKurali for Amazon and for this
                        // store and supplier before it enters the body. veri.Item2 (the images)
                        // has already been converted into gorseller.
                        var govde = Ana_form.AmazonYeniKartGovdesi(tip, Services.UrunAdiKelimeKurali.Uygula("Amazon", tMag.ForDb, tTed, tUrun.Ad, tUrun.Kod), marka, veri.Item1,
                            tUrun.Barkod, gorseller, fiyat, stok, null, null);
                        // Şemanın zorunlu alanları yerel veriyle doldurulur.
                        var yerel = new AmazonSemaDoldurucu.YerelVeri
                        {
                            Renk = veri.Item3,
                            Beden = veri.Item4,
                            Marka = marka,
                            UrunKodu = tUrun.Kod,
                            Fiyat = fiyat.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        };
                        // The body is filled in place. The result gives the number of fields
                        // filled automatically and the list of fields still waiting for manual
                        // entry, and both appear in the final message.
                        var (doldurulan, satirlar) = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(
                            null, tip, govde, yerel, System.Threading.CancellationToken.None, null).ConfigureAwait(false);
                        // The draft is stored under the store's id and name and the resolved SKU,
                        // with the body serialized compactly.
                        await AmazonYerelDb.YeniKartTaslakKaydetAsync(tMag.Id, tMag.Adi, sku, tTed, tUrun.Ad, tip,
                            govde.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
                        // Unlike btnYeniKart_Click, this decision row records the chosen product
                        // type.
                        using (var c = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                        {
                            c.Open();
                            using (var cmd = new SQLiteCommand(@"
INSERT OR REPLACE INTO katalog_eslesme
(tedarikci, urun_kodu, barkod, asin, product_type, durum, skor, kart_adi, sebep, tarih)
VALUES (@t, @k, @b, '', @p, 'bulunamadi', 0, '', 'manuel yeni kart kararı', @tr);", c))
                            {
                                cmd.Parameters.AddWithValue("@t", tTed);
                                cmd.Parameters.AddWithValue("@k", tUrun.Kod ?? "");
                                cmd.Parameters.AddWithValue("@b", tUrun.Barkod ?? "");
                                cmd.Parameters.AddWithValue("@p", tip);
                                cmd.Parameters.AddWithValue("@tr", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.ExecuteNonQuery();
                            }
                        }
                        return "Taslak kuruldu (" + doldurulan + " alan otomatik doldu" + (satirlar.Count > 0 ? ", " + satirlar.Count + " alan elle bekliyor" : "") + "). Özellik Düzenleme ekranı açılıyor.";
                    }
                });
                lblDurum.Text = sonuc;
                // The editing screen opens as a separate window that does not block this one.
                new Amazon_urun_ozellik_duzenle().Show();
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Taslak kurulamadı: " + ex.Message;
            }
            finally
            {
                _mesgul = false;
                btnYeniKart.Enabled = true;
            }
        }

        /// <summary>
        /// Every value is kept as the text read from the reader, so the price and stock are parsed
        /// only where they are needed.
        /// </summary>
        private sealed class Urun
        {
            public string Kod, Ad, Barkod, Marka, KategoriYolu, Fiyat, Stok, Resim;
            /// <summary>
            /// This is the text shown in the product list, for example "K1  |  Name  |  869...".
            /// The barcode part is left out when the barcode is blank.
            /// </summary>
            public override string ToString() => Kod + "  |  " + Ad + (string.IsNullOrWhiteSpace(Barkod) ? "" : "  |  " + Barkod);
        }

        private sealed class Magaza
        {
            public string Id, Adi;
            /// <summary>
            /// The store key takes the form "[Adi, Id]", for example "[Shop, 12]". It is passed to
            /// the profit and SKU lookups.
            /// </summary>
            public string ForDb => "[" + Adi + ", " + Id + "]";
            public override string ToString() => Adi + " (" + Id + ")";
        }
    }
}
