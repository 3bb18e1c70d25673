/*
 * Lets the user review product-to-catalogue match suggestions that the marketplace holds as
 * waiting for vendor approval, one store at a time. Load shows the balance and the per-product
 * fee, then fills the store combo box. The fetch button pages the pending products into the list
 * box and applies scores stored in UrunOnayDefteri. Selecting a row shows our title and image
 * beside the suggested card. The O, Y and Right keys approve, reject or skip the row, and every
 * decision is sent through _api and written to the ledger. The AI button first offers to reapply
 * earlier ledger decisions in batches of 50, then charges for, scores and optionally auto-approves
 * the rest; _mesgul keeps these flows from running at the same time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Klavyeyle onay: O=Onayla, Y=Reddet, Sağ ok=Atla</summary>
    public class Idefix_eslesme_onay : Form
    {
        /// <summary>
        /// One client is shared by the store-list call, the image downloads and the AI proxy calls,
        /// with a 100-second timeout on each request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = YeniHttp();
        /// <summary>
        /// The OR adds TLS 1.2 to the process-wide protocol flags without removing protocols that
        /// are already enabled, and this happens before the static client is first used.
        /// </summary>
        private static System.Net.Http.HttpClient YeniHttp() { ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; return new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(100) }; }

        /// <summary>
        /// Item type for the store combo box; ToString supplies the text shown there, and the key
        /// fields are passed to IdefixApiClient when products are fetched.
        /// </summary>
        private sealed class MagazaSatiri
        {
            public string Ad;
            public string Id;
            public string ApiKey;
            public string ApiSecret;
            public override string ToString() { return Ad + " (ID=" + Id + ")"; }
        }

        /// <summary>
        /// One pending product in the list box; the barcode is the key for the API calls, the
        /// ledger and the local image lookup.
        /// </summary>
        private sealed class KayitSatiri
        {
            public string Barkod;
            public string BizimAd;
            public string KartAd;
            public string KartMarka;
            public string KartGorselUrl;
            public string Slug;
            /// <summary>
            /// Null means not scored yet; the AI loop uses this to decide whether to charge for a
            /// row and score it, or only to check it against the threshold.
            /// </summary>
            public int? Skor;
            public override string ToString()
            {
                // The display text is built from the score, the card and the title: Skor 87 gives
                // "[87] title", no score and an empty card name gives "(kart yok) title", and a
                // null title falls back to the barcode.
                return (Skor.HasValue ? "[" + Skor.Value + "] " : string.IsNullOrWhiteSpace(KartAd) ? "(kart yok) " : "") + (BizimAd ?? Barkod);
            }
        }

        /// <summary>
        /// The endpoint and the model name sent with every scoring request that goes through the
        /// proxy.
        /// </summary>
        private const string ProxyUrl = "https://ai.normerex.com/v1/proxy";
        private const string ChatModel = "qwen3.5:9b";

        /// <summary>
        /// Stays null until the first fetch, so manual decisions do nothing before a store's
        /// products have been loaded.
        /// </summary>
        private IdefixApiClient _api;
        /// <summary>
        /// The record whose details are shown; image loads that finish late are compared against it
        /// so they never draw over a newer selection.
        /// </summary>
        private KayitSatiri _seciliKayit;
        /// <summary>
        /// Busy flag shared by the fetch, the AI run and the manual decisions; keyboard shortcuts
        /// are ignored while it is set.
        /// </summary>
        private bool _mesgul;
        /// <summary>
        /// Set by a second click on the AI button; the run loop checks it only between products.
        /// </summary>
        private bool _aiDurdurIstendi;
        private bool _aiKosusuAktif;
        // Görsel önbelleği (Idefix CDN + yerel depo veritabanı)
        private readonly Dictionary<string, Image> _gorselOnbellek = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        // Ürün başı onay ücreti (sunucudan alınır) + gösterim metni
        private decimal _urunBasiUcret = 0.001M;
        /// <summary>
        /// When this stays empty, the fee text is formatted from _urunBasiUcret instead.
        /// </summary>
        private string _ucretMetni = "";

        public Idefix_eslesme_onay()
        {
            InitializeComponent();

            // KeyPreview lets the form see O, Y and Right before the focused control does, so the
            // shortcuts work even when the list box has focus.
            KeyPreview = true;
            KeyDown += Form_KeyDown;
        }

        private async void Idefix_eslesme_onay_Load(object sender, EventArgs e)
        {
            // The label is registered with BakiyeGosterimi before it is read, so later balance
            // updates reach the same label; any failure shows "?".
            try { BakiyeGosterimi.Kaydet(lblBakiye, "Bakiye: ", 3, ""); await BakiyeGosterimi.OkuVeYazAsync(lblBakiye, "Bakiye: ", 3, ""); }
            catch { lblBakiye.Text = "Bakiye: ?"; }
            try
            {
                // If the fee lookup fails, the catch keeps the built-in default fee and an empty
                // text.
                Tuple<decimal, string> fiyat = await MerkeziVektorDeposu.UrunFiyatVeMetniAlAsync("qwen_idefix_eslesme", _urunBasiUcret, CancellationToken.None);
                _urunBasiUcret = fiyat.Item1;
                _ucretMetni = fiyat.Item2;
            }
            catch { }
            // The store list is awaited before the fee line is drawn; the list box is still empty
            // at that point, so the line shows only the per-product fee.
            await MagazalariYukleAsync();
            UcretBilgisiGuncelle();
        }

        /// <summary>
        /// Shows the fee line with an upper-bound estimate over every listed row. For example, 120
        /// rows at 0.001 TL give "120 ürün × 0,001 TL = en fazla 0,120 TL". The run charges less
        /// when rows are skipped for having no card, or are settled from the ledger.
        /// </summary>
        private void UcretBilgisiGuncelle()
        {
            int bekleyen = lstUrunler.Items.Count;
            decimal tahmin = bekleyen * _urunBasiUcret;
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // A fee text from the server wins; otherwise the number is formatted in tr-TR, for
            // example "0,001 TL".
            string birim = _ucretMetni != "" ? _ucretMetni : _urunBasiUcret.ToString("0.###", tr) + " TL";
            lblUcret.Text = "AI onay ücreti: ürün başına " + birim + (bekleyen > 0 ? " | Bekleyen " + bekleyen + " ürün × " + birim + " = en fazla " + tahmin.ToString("N3", tr) + " TL" : "");
        }

        /// <summary>
        /// Requests the store list with the bearer token and parses the "magazalar" array. Network
        /// errors and unparsable bodies fall into the catch and are shown in the status label.
        /// </summary>
        private async Task MagazalariYukleAsync()
        {
            lblDurum.Text = "Mağazalar yükleniyor...";
            cmbMagaza.Items.Clear();
            try
            {
                string url = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/idefix/idefix_aboneligi_bitmemis_magazalar.php";
                using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    using (var yanit = await _http.SendAsync(istek))
                    {
                        var kok = JObject.Parse(await yanit.Content.ReadAsStringAsync());
                        var liste = kok["magazalar"] as JArray;
                        if (liste != null)
                        {
                            foreach (JToken m in liste)
                            {
                                string ad = (string)m["magaza_adi"];
                                string magazaId = (string)m["magaza_id"];
                                string apiKey = (string)m["api_key"];
                                string apiSecret = (string)m["api_secret_key"];
                                // Rows without a store id or an API key cannot be used to build an
                                // API client, so they are dropped.
                                if (!string.IsNullOrWhiteSpace(magazaId) && !string.IsNullOrWhiteSpace(apiKey))
                                {
                                    cmbMagaza.Items.Add(new MagazaSatiri { Ad = ad, Id = magazaId, ApiKey = apiKey, ApiSecret = apiSecret });
                                }
                            }
                        }
                    }
                }
                lblDurum.Text = cmbMagaza.Items.Count + " mağaza. Mağaza seçip 'Onay Bekleyenleri Getir'e basın.";
                // With exactly one store it is preselected, so the user can fetch at once.
                if (cmbMagaza.Items.Count == 1) cmbMagaza.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Mağaza listesi alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Creates a new API client for the selected store, then reads pages of 50
        /// waiting_vendor_approve products until an empty page, a short page or the 10,000 target
        /// is reached. Stored scores are then applied and earlier ledger decisions are counted. The
        /// list box is frozen with BeginUpdate for the whole load, and finally always unfreezes it.
        /// </summary>
        private async void btnGetir_Click(object sender, EventArgs e)
        {
            var magaza = cmbMagaza.SelectedItem as MagazaSatiri;
            if (magaza == null) { MessageBox.Show("Lütfen mağaza seçin."); return; }
            // Checked after the store check, so a missing selection is still reported while
            // another task is running.
            if (_mesgul) return;
            _mesgul = true;
            btnGetir.Enabled = false;
            lstUrunler.Items.Clear();
            TemizlePaneller();
            lstUrunler.BeginUpdate();
            lstUrunler.Enabled = false;
            try
            {
                _api = new IdefixApiClient(magaza.ApiKey, magaza.ApiSecret, magaza.Id);
                int sayfa = 0;
                int toplam = 0;
                // -1 means the server has not reported a total yet.
                int idefixToplam = -1;
                const int hedef = 10000; // "Onay Bekleyenleri Getir (10.000)"
                bool hedefeUlasti = false;
                while (true)
                {
                    lblDurum.Text = "Onay bekleyenler çekiliyor... sayfa " + (sayfa + 1) + " (toplam " + toplam + (idefixToplam > 0 ? " / İdefix: " + idefixToplam : "") + ")";
                    // DoEvents lets the status label repaint between awaited pages.
                    Application.DoEvents();
                    JObject cevap = await _api.UrunlerimAsync(sayfa, 50, "waiting_vendor_approve", null, CancellationToken.None);
                    var liste = cevap["products"] as JArray;
                    // Toplam kayıt sayısı, bildirildiği ilk cevaptan alınır
                    if (idefixToplam < 0)
                    {
                        // The first field name present, in this order, is used as the total.
                        JToken tk = cevap["totalCount"] ?? cevap["total"] ?? cevap["totalElements"] ?? cevap["totalItems"];
                        if (tk != null && tk.Type != JTokenType.Null)
                        {
                            // A failed conversion leaves -1, so the next page tries again.
                            try { idefixToplam = tk.ToObject<int>(); } catch { }
                        }
                    }
                    // The first response is saved as idefix_ilk_sayfa.json in the application
                    // folder, cut down to one product; any write error is ignored.
                    if (sayfa == 0)
                    {
                        // İlk cevap, tek ürüne kısaltılarak inceleme için uygulama klasörüne saklanır
                        try
                        {
                            JObject hafifKopya = (JObject)cevap.DeepClone();
                            var urunDizi = hafifKopya["products"] as JArray;
                            if (urunDizi != null)
                            {
                                while (urunDizi.Count > 1) urunDizi.RemoveAt(urunDizi.Count - 1);
                            }
                            System.IO.File.WriteAllText(System.IO.Path.Combine(Application.StartupPath, "idefix_ilk_sayfa.json"), hafifKopya.ToString());
                        }
                        catch { }
                    }
                    // This comes after the first-page save, so the file is still written when the
                    // store has no pending products.
                    if (liste == null || liste.Count == 0) break;
                    foreach (JToken p in liste)
                    {
                        JToken km = p["matchedProduct"];
                        // An explicit JSON null for the card is treated the same as a missing
                        // card.
                        if (km != null && km.Type == JTokenType.Null) km = null;
                        var rec = new KayitSatiri
                        {
                            Barkod = (string)p["barcode"],
                            BizimAd = (string)p["title"],
                            KartAd = km != null ? (string)km["name"] : null,
                            KartMarka = km != null ? (string)km["brand"] : null,
                            Slug = km != null ? (string)km["slug"] : null,
                            KartGorselUrl = ((km != null ? km["images"] : null) as JArray) is JArray imgs && imgs.Count > 0 ? (string)imgs[0] : null
                        };
                        // Rows without a barcode cannot be approved, rejected or looked up, so
                        // they are neither listed nor counted.
                        if (!string.IsNullOrWhiteSpace(rec.Barkod))
                        {
                            lstUrunler.Items.Add(rec);
                            toplam++;
                        }
                    }
                    // Hedefe ulaşınca çekim durur; kalanlar bu ürünler işlendikçe sonraki çekimde gelir
                    if (toplam >= hedef) { hedefeUlasti = true; break; }
                    // A page with fewer than 50 rows is the last one.
                    if (liste.Count < 50) break; // son sayfa
                    sayfa++;
                }
                // Kalıcı skorlar defterden uygulanır
                lblDurum.Text = "Kalıcı skorlar uygulanıyor... (" + toplam + " ürün taranıyor)";
                Application.DoEvents();
                // Scores are looked up by trimmed barcode, and only for rows that do not already
                // have a score.
                var skor = UrunOnayDefteri.SkorlariOku("İdefix");
                int skorlu = 0;
                for (int i = 0; i < lstUrunler.Items.Count; i++)
                {
                    // Progress is shown every 2000 rows, so a long list does not repaint on every
                    // row.
                    if (i % 2000 == 0 && i > 0)
                    {
                        lblDurum.Text = "Kalıcı skorlar uygulanıyor... " + i + "/" + toplam;
                        Application.DoEvents();
                    }
                    var rec = lstUrunler.Items[i] as KayitSatiri;
                    if (rec == null || rec.Skor.HasValue) continue;
                    int sk;
                    if (skor.TryGetValue((rec.Barkod ?? "").Trim(), out sk))
                    {
                        rec.Skor = sk;
                        // Reassigning the same object makes the list box redraw the row with its
                        // new "[score]" prefix.
                        lstUrunler.Items[i] = rec;
                        skorlu++;
                    }
                }
                // Önceki kararı defterde olan ürünler sayılır
                var defter = UrunOnayDefteri.TumunuOku("İdefix");
                int defterKararlari = 0;
                for (int i = 0; i < lstUrunler.Items.Count; i++)
                {
                    var rec = lstUrunler.Items[i] as KayitSatiri;
                    if (rec == null) continue;
                    bool once;
                    if (defter.TryGetValue(rec.Barkod ?? "", out once)) defterKararlari++;
                }
                lblDurum.Text = lstUrunler.Items.Count + " ürün onayınızı bekliyor."
                    + (skorlu > 0 ? "  " + skorlu + " skor defterden yüklendi." : "")
                    + (defterKararlari > 0 ? "  " + defterKararlari + " ürünün önceki kararı hazır (Yapay Zeka Onaylasın'da sorulur)." : "")
                    + (hedefeUlasti ? "  İlk " + hedef + " ürün çekildi; bunlar işlendikçe sonrakiler gelir." : "")
                    + (idefixToplam > toplam ? "  Not: İdefix toplam " + idefixToplam + " kayıt bildirdi, " + toplam + " tanesi alınabildi." : "")
                    + (lstUrunler.Items.Count > 0 ? " (O=Onayla, Y=Reddet, →=Atla)" : "");
                UcretBilgisiGuncelle();
                // Selecting the first row raises SelectedIndexChanged, which fills the detail
                // panels.
                if (lstUrunler.Items.Count > 0) lstUrunler.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                lblDurum.Text = "Hata: " + ex.Message;
            }
            finally
            {
                // Runs on both success and error, so the list and the button are never left
                // disabled.
                lstUrunler.EndUpdate();
                lstUrunler.Enabled = true;
                _mesgul = false;
                btnGetir.Enabled = true;
            }
        }

        /// <summary>Defterde önceki kararı olan ürünler için toplu soru sorar (evet/hayır). Evet ise
        /// bu kararlar 50'lik paketlerle Idefix tarafına da gönderilir ve ürünler listeden kalkar;
        /// Hayır ise bu ürünler de sırayla yapay zekâya girer.</summary>
        private async Task OncekiKararlariSorupUygulaAsync()
        {
            var defter = UrunOnayDefteri.TumunuOku("İdefix");
            // Defterde kararı olmayanlar listede kalır; onaylı ve reddedili olanlar ayrı toplanır
            var onayli = new List<object>();
            var onayli2 = new List<KayitSatiri>();
            var reddedili = new List<KayitSatiri>();
            for (int i = 0; i < lstUrunler.Items.Count; i++)
            {
                var rec = lstUrunler.Items[i] as KayitSatiri;
                bool onay;
                if (rec == null || !defter.TryGetValue(rec.Barkod ?? "", out onay))
                {
                    onayli.Add(lstUrunler.Items[i]);
                    continue;
                }
                if (onay)
                {
                    onayli2.Add(rec);
                }
                else
                {
                    reddedili.Add(rec);
                }
            }
            // Without any earlier decision no question is shown, and the AI run goes on with the
            // full list.
            if (onayli2.Count + reddedili.Count == 0) return;

            string soru = "Ücret kesilmeden, bu üyelikte daha önce verilen kararlar bu mağazaya da uygulanabilir:\n\n"
                + (onayli2.Count > 0 ? "   •  " + onayli2.Count + " ürün daha önce ONAYLANMIŞ → onaylanacak\n" : "")
                + (reddedili.Count > 0 ? "   •  " + reddedili.Count + " ürün daha önce REDDEDİLMİŞ → reddedilecek\n" : "")
                + "\nOnaylıyor musunuz?\n(Hayır derseniz bu ürünler de sırayla yapay zekâya girer.)";
            if (MessageBox.Show(soru, "Önceki Kararlar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            lstUrunler.Enabled = false;
            try
            {
                // Approvals are sent before rejections; failed packets from both calls are
                // appended after the undecided rows.
                int onay = await DefterPaketleriniGonderAsync(onayli2, true, onayli);
                int red = await DefterPaketleriniGonderAsync(reddedili, false, onayli);
                lstUrunler.BeginUpdate();
                lstUrunler.Items.Clear();
                lstUrunler.Items.AddRange(onayli.ToArray());
                lstUrunler.EndUpdate();
                lblDurum.Text = "Önceki kararlar uygulandı (ücretsiz): " + onay + " onay, " + red + " red.";
                Application.DoEvents();
            }
            finally
            {
                lstUrunler.Enabled = true;
            }
        }

        /// <summary>Defter kararlarını 50'lik paketlerle Idefix'e gönderir; gönderilemeyen paketler
        /// listede kalanlara eklenir. Gönderilen ürün sayısını döner.</summary>
        private async Task<int> DefterPaketleriniGonderAsync(List<KayitSatiri> urunler, bool onayMi, List<object> kalanlar)
        {
            int uygulanan = 0;
            for (int p = 0; p < urunler.Count; p += 50)
            {
                var paket = urunler.GetRange(p, Math.Min(50, urunler.Count - p));
                lblDurum.Text = "Defter kararları uygulanıyor... " + (onayMi ? "onay " : "red ") + Math.Min(p + paket.Count, urunler.Count) + "/" + urunler.Count + " (50'lik paketler)";
                Application.DoEvents();
                var barkodlar = new List<string>();
                foreach (var k in paket) barkodlar.Add(k.Barkod);
                // Each packet has its own try, so one failure does not stop the packets after it.
                try
                {
                    if (onayMi) await _api.EslesmeOnaylaAsync(barkodlar, CancellationToken.None);
                    else await _api.EslesmeReddetAsync(barkodlar, CancellationToken.None);
                    uygulanan += paket.Count;
                }
                catch
                {
                    foreach (var k in paket) kalanlar.Add(k);
                }
            }
            return uygulanan;
        }

        /// <summary>
        /// Clearing _seciliKayit also stops image loads that are still running from drawing into
        /// the emptied panels.
        /// </summary>
        private void TemizlePaneller()
        {
            picBizim.Image = null;
            picIdefix.Image = null;
            lblBizim.Text = "";
            lblKart.Text = "";
            lblSkor.Text = "";
            _seciliKayit = null;
        }

        /// <summary>
        /// Fills the labels at once, then loads the card image and our image one after the other.
        /// After each await the record is compared by reference with _seciliKayit, so a slow image
        /// for an earlier row is thrown away once the user has moved on.
        /// </summary>
        private async void lstUrunler_SelectedIndexChanged(object sender, EventArgs e)
        {
            var rec = lstUrunler.SelectedItem as KayitSatiri;
            _seciliKayit = rec;
            if (rec == null) { TemizlePaneller(); return; }

            lblBizim.Text = "BİZİM ÜRÜN\n" + rec.BizimAd + "\nBarkod: " + rec.Barkod;
            lblKart.Text = "İDEFİX KARTI\n" + (rec.KartAd ?? "(ad yok)") + (string.IsNullOrWhiteSpace(rec.KartMarka) ? "" : "\nMarka: " + rec.KartMarka);
            lblSkor.Text = rec.Skor.HasValue ? "AI uyum skoru: " + rec.Skor.Value + "/100" : "";

            // Eski resimleri boşalt (atla/geri: yanlış ürün gösterme)
            picIdefix.Image = null;
            picBizim.Image = null;

            if (!string.IsNullOrWhiteSpace(rec.KartGorselUrl))
            {
                Image img = await GorselIndirAsync(rec.KartGorselUrl);
                if (ReferenceEquals(_seciliKayit, rec) && img != null) picIdefix.Image = img;
            }
            // Bizim ürün görseli: barkoddan yerel depo DB'sindeki resim_1
            string bizimUrl = BizimGorselUrl(rec.Barkod);
            if (!string.IsNullOrWhiteSpace(bizimUrl))
            {
                Image img2 = await GorselIndirAsync(bizimUrl);
                if (ReferenceEquals(_seciliKayit, rec) && img2 != null) picBizim.Image = img2;
            }
        }

        /// <summary>
        /// Opens opencartdb.sqlite from the application folder on every call, in WAL mode with a
        /// 15-second busy timeout, and reads the first matching resim_1. It returns null when there
        /// is no row or on any error. A NULL column comes back as DBNull, which turns into an empty
        /// string, so the caller skips it.
        /// </summary>
        private string BizimGorselUrl(string barkod)
        {
            try
            {
                using (var con = new SQLiteConnection("Data Source=" + Path.Combine(Application.StartupPath, "opencartdb.sqlite") + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand("SELECT resim_1 FROM urun_tablosu WHERE urun_kodu = @k LIMIT 1;", con))
                    {
                        cmd.Parameters.AddWithValue("@k", barkod ?? "");
                        object o = cmd.ExecuteScalar();
                        return o == null ? null : o.ToString();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the cached Image for the URL, matched case-insensitively, or downloads and
        /// decodes it. Failures return null and are not cached, so the next selection tries again.
        /// Two loads of the same URL that are not yet cached can both download, and the last one
        /// written wins.
        /// </summary>
        private async Task<Image> GorselIndirAsync(string url)
        {
            Image onbellek;
            lock (_gorselOnbellek) { if (_gorselOnbellek.TryGetValue(url, out onbellek)) return onbellek; }
            try
            {
                byte[] veri = await _http.GetByteArrayAsync(url);
                using (var ms = new MemoryStream(veri))
                {
                    // Copying into a new Bitmap frees the image from the MemoryStream, which is
                    // disposed when the using block ends.
                    Image img = new Bitmap(Image.FromStream(ms));
                    lock (_gorselOnbellek) { _gorselOnbellek[url] = img; }
                    return img;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens a marketplace search for the escaped barcode in the default browser; errors from
        /// starting the process are ignored.
        /// </summary>
        private void linkIdefix_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (_seciliKayit == null) return;
            try
            {
                System.Diagnostics.Process.Start("https://www.idefix.com/search?q=" + Uri.EscapeDataString(_seciliKayit.Barkod ?? ""));
            }
            catch { }
        }

        /// <summary>Yapay zeka teyidi: önce önceki kararlar sorulur, sonra skorsuz ürünler skorlanır.
        /// İşaretliyse eşik ve üzeri (varsayılan 90) otomatik ONAYLANIR ve listeden düşer, kalanlar manuel
        /// gözden geçirilir; döngü değişiklik kalmayana kadar tekrarlanır.</summary>
        private async void btnAiSkorla_Click(object sender, EventArgs e)
        {
            if (_aiKosusuAktif)
            {
                _aiDurdurIstendi = true;
                btnAiSkorla.Enabled = false;
                lblDurum.Text = "Durduruluyor... (mevcut ürün tamamlanıyor)";
                return;
            }
            // This comes after the stop branch, so a stop click still works while the run itself
            // holds _mesgul.
            if (_mesgul) { lblDurum.Text = "Liste çekimi sürüyor; bitince tekrar deneyin."; return; }
            if (lstUrunler.Items.Count == 0) return;
            _mesgul = true;
            _aiKosusuAktif = true;
            _aiDurdurIstendi = false;
            btnAiSkorla.Text = "Durdur";
            try
            {
                // Earlier ledger decisions are settled first, so those rows are never charged.
                await OncekiKararlariSorupUygulaAsync();
                if (lstUrunler.Items.Count == 0)
                {
                    lblDurum.Text += "  Yapay zekâya kalan ürün yok.";
                    return;
                }
                int islenen = 0;
                int onaylanan = 0;
                int hata = 0;
                bool birSeyDegisti;
                var denenenler = new HashSet<KayitSatiri>();
                do
                {
                    birSeyDegisti = false;
                    int i = 0;
                    while (i < lstUrunler.Items.Count)
                    {
                        // The stop request is checked only here, so the row being processed
                        // finishes first.
                        if (_aiDurdurIstendi) break;
                        int esik = (int)numEsik.Value;
                        var rec = lstUrunler.Items[i] as KayitSatiri;
                        // Without a card title there is nothing to compare with, so the row stays
                        // for manual review and is not charged.
                        if (rec == null || string.IsNullOrWhiteSpace(rec.KartAd))
                        {
                            // Eşleşen kartı olmayan ürün skorlanamaz: atlanır
                        }
                        else if (rec.Skor.HasValue)
                        {
                            // This covers rows scored from the ledger or in an earlier pass, for
                            // example a score of 93 against a threshold of 90; they are approved
                            // with no new charge.
                            if (chkOtoOnay.Checked && rec.Skor.Value >= esik)
                            {
                                lblDurum.Text = "Onaylanıyor... [" + rec.Skor.Value + "] " + (rec.BizimAd ?? rec.Barkod);
                                Application.DoEvents();
                                try
                                {
                                    await _api.EslesmeOnaylaAsync(new[] { rec.Barkod }, CancellationToken.None);
                                    UrunOnayDefteri.Yaz("İdefix", rec.Barkod, true, "ai_esik", rec.Skor.Value);
                                    lstUrunler.Items.RemoveAt(i);
                                    // The decrement cancels the i++ at the bottom of the loop, so
                                    // the row that moved into slot i is not skipped.
                                    i--;
                                    onaylanan++;
                                    birSeyDegisti = true;
                                    lblDurum.Text = "[" + rec.Skor.Value + "] " + (rec.BizimAd ?? rec.Barkod) + ": ✔ ONAYLANDI";
                                    Application.DoEvents();
                                }
                                catch
                                {
                                    // A failed approval leaves the row in the list and does not
                                    // count as a change.
                                    hata++;
                                }
                            }
                        }
                        else if (denenenler.Add(rec))
                        {
                            islenen++;
                            lblDurum.Text = "AI skorluyor... " + islenen + " (" + (rec.BizimAd ?? rec.Barkod) + ")";
                            Application.DoEvents();
                            // The fee is charged before the AI call, so a row is paid for even
                            // when no score comes back.
                            try { await IdefixEslesmeUcreti.KesAsync(rec.Barkod, CancellationToken.None); }
                            catch (Exception ex)
                            {
                                lblDurum.Text = "Ücret kesilemedi, skorlama durdu: " + ex.Message;
                                // Without a charge no scoring is done, and the return still goes
                                // through finally, which resets the flags and the button.
                                return;
                            }
                            int? skor = await AiSkorAsync(rec);
                            if (skor.HasValue)
                            {
                                rec.Skor = skor.Value;
                                // Reassigning the row refreshes its list text; the score is also
                                // stored in the ledger, so a later fetch shows it without a new
                                // charge.
                                lstUrunler.Items[i] = rec;
                                // Any new score starts another pass; once nothing is scored or
                                // approved in a pass, the loop ends.
                                birSeyDegisti = true;
                                UrunOnayDefteri.SkorYaz("İdefix", rec.Barkod, skor.Value);
                                if (chkOtoOnay.Checked && skor.Value >= esik)
                                {
                                    try
                                    {
                                        await _api.EslesmeOnaylaAsync(new[] { rec.Barkod }, CancellationToken.None);
                                        UrunOnayDefteri.Yaz("İdefix", rec.Barkod, true, "ai_esik", skor.Value);
                                        lstUrunler.Items.RemoveAt(i);
                                        i--;
                                        onaylanan++;
                                        lblDurum.Text = "[" + skor.Value + "] " + (rec.BizimAd ?? rec.Barkod) + ": ✔ ONAYLANDI";
                                        UcretBilgisiGuncelle();
                                        Application.DoEvents();
                                    }
                                    catch
                                    {
                                        hata++;
                                    }
                                }
                            }
                        }
                        i++;
                    }
                }
                while (birSeyDegisti && !_aiDurdurIstendi);

                if (_aiDurdurIstendi)
                {
                    lblDurum.Text = "Durduruldu. İşlenen: " + islenen + (onaylanan > 0 ? ", otomatik onaylanan: " + onaylanan : "") + " | Listede kalan: " + lstUrunler.Items.Count;
                    UcretBilgisiGuncelle();
                    return;
                }

                if (chkOtoOnay.Checked)
                {
                    lblDurum.Text = "AI bitti: " + onaylanan + " ürün otomatik onaylandı (eşik " + (int)numEsik.Value + ")" + (hata > 0 ? ", " + hata + " onay hatası" : "") + " | Manuel onaya kalan: " + lstUrunler.Items.Count;
                    UcretBilgisiGuncelle();
                    // After removals the list may have no selection, so the first remaining row is
                    // selected to keep reviewing by keyboard.
                    if (lstUrunler.Items.Count > 0 && lstUrunler.SelectedIndex < 0) lstUrunler.SelectedIndex = 0;
                    if (lstUrunler.Items.Count == 0)
                    {
                        TemizlePaneller();
                        return;
                    }
                }
                else
                {
                    lblDurum.Text = "AI skorlama bitti. Düşük skorluları öncelikle inceleyin.";
                }
            }
            finally
            {
                _mesgul = false;
                _aiKosusuAktif = false;
                _aiDurdurIstendi = false;
                btnAiSkorla.Text = "Yapay Zeka Onaylasın";
                btnAiSkorla.Enabled = true;
            }
        }

        /// <summary>
        /// Sends the two titles as a JSON user message in a chat-completions payload (temperature
        /// 0, JSON output, 60 tokens at most), wrapped in the proxy's envelope with the barcode and
        /// a new reference id. It returns null on any failure: a network error, a false success
        /// flag, empty content or content that is not JSON.
        /// </summary>
        private async Task<int?> AiSkorAsync(KayitSatiri k)
        {
            try
            {
                string sistem = "Iki urun basliginin AYNI urunu isaret edip etmedigini degerlendir. Kitaplarda baslik, seri no ve yazar ipuclarina bak; cilt/kapak farki ayni urun sayilir, farkli cilt NUMARASI farkli urundur. SADECE su JSON'u dondur: {\"skor\": 0-100}";
                var user = new JObject
                {
                    ["urun_1"] = k.BizimAd ?? "",
                    ["urun_2"] = (k.KartAd ?? "") + (string.IsNullOrWhiteSpace(k.KartMarka) ? "" : " | Marka: " + k.KartMarka)
                };
                var payload = new JObject
                {
                    ["model"] = ChatModel,
                    ["max_tokens"] = 60,
                    ["temperature"] = 0,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "system", ["content"] = sistem },
                        new JObject { ["role"] = "user", ["content"] = user.ToString(Formatting.None) }
                    }
                };
                var sarmal = new JObject
                {
                    ["endpoint"] = "chat/completions",
                    ["islem_tipi"] = "IDX_ESLESME_TEYIT",
                    ["platform"] = "İdefix",
                    ["urun_kodu"] = k.Barkod ?? "",
                    ["aciklama"] = "Idefix eslesme onay teyidi",
                    ["referans_id"] = Guid.NewGuid().ToString("N"),
                    ["product_turn_id"] = "",
                    ["ai_payload"] = payload
                };
                using (var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl))
                {
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    istek.Content = new StringContent(sarmal.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (var yanit = await _http.SendAsync(istek))
                    {
                        var jb = JObject.Parse(await yanit.Content.ReadAsStringAsync());
                        // The body is parsed before the status check, so an error body that is not
                        // JSON also ends up in the catch and returns null.
                        if (!yanit.IsSuccessStatusCode || jb["success"] == null || !jb["success"].Value<bool>()) return null;
                        JToken fat = jb["billed"];
                        // After a billed call, the balance reported by the proxy is shown at once.
                        if (fat != null && fat["sonraki_bakiye_tl"] != null) BakiyeGosterimi.Guncelle((fat["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        string icerik = jb.SelectToken("ai_response.choices[0].message.content") == null ? null : jb.SelectToken("ai_response.choices[0].message.content").ToString();
                        if (string.IsNullOrWhiteSpace(icerik)) return null;
                        JToken s = JObject.Parse(icerik)["skor"];
                        if (s == null) return null;
                        int v;
                        // Parsing the token's string form accepts 87 and "87", but 87.5 fails to
                        // parse and gives null.
                        if (!int.TryParse(s.ToString(), out v)) return null;
                        // Out-of-range values are clamped: -5 becomes 0 and 120 becomes 100.
                        if (v < 0) v = 0;
                        if (v > 100) v = 100;
                        return v;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The click handlers are called directly and not awaited; KararUygulaAsync sets _mesgul
        /// itself, so a repeated key press during a decision is ignored.
        /// </summary>
        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (_mesgul) return;
            if (e.KeyCode == Keys.O) { e.Handled = true; btnOnayla_Click(null, EventArgs.Empty); return; }
            if (e.KeyCode == Keys.Y) { e.Handled = true; btnReddet_Click(null, EventArgs.Empty); return; }
            if (e.KeyCode == Keys.Right) { e.Handled = true; SonrakineGec(); }
        }

        /// <summary>
        /// Moves to the next row and wraps from the last row to the first; with no selection, -1 +
        /// 1 selects the first row.
        /// </summary>
        private void SonrakineGec()
        {
            if (lstUrunler.Items.Count == 0) return;
            int idx = lstUrunler.SelectedIndex;
            lstUrunler.SelectedIndex = idx + 1 < lstUrunler.Items.Count ? idx + 1 : 0;
        }

        private void btnAtla_Click(object sender, EventArgs e) { SonrakineGec(); }

        private async void btnOnayla_Click(object sender, EventArgs e)
        {
            await KararUygulaAsync(true);
        }

        private async void btnReddet_Click(object sender, EventArgs e)
        {
            await KararUygulaAsync(false);
        }

        /// <summary>
        /// The API call comes first, and the ledger entry (source "elle", with the current score)
        /// is written only after the call succeeds. A failure shows a message and leaves the row in
        /// place. After removal, the same index now holds the next row; it is clamped at the end of
        /// the list, so with 5 rows, removing the one at index 4 selects index 3.
        /// </summary>
        private async Task KararUygulaAsync(bool onay)
        {
            var rec = lstUrunler.SelectedItem as KayitSatiri;
            if (rec == null || _api == null || _mesgul) return;
            _mesgul = true;
            try
            {
                lblDurum.Text = (onay ? "Onaylanıyor: " : "Reddediliyor: ") + rec.Barkod;
                if (onay) await _api.EslesmeOnaylaAsync(new[] { rec.Barkod }, CancellationToken.None);
                else await _api.EslesmeReddetAsync(new[] { rec.Barkod }, CancellationToken.None);
                UrunOnayDefteri.Yaz("İdefix", rec.Barkod, onay, "elle", rec.Skor);
                int secOncesi = lstUrunler.SelectedIndex;
                lstUrunler.Items.Remove(rec);
                lblDurum.Text = (onay ? "✔ Onaylandı: " : "✖ Reddedildi: ") + rec.Barkod + " | Kalan: " + lstUrunler.Items.Count;
                UcretBilgisiGuncelle();
                if (lstUrunler.Items.Count > 0)
                {
                    lstUrunler.SelectedIndex = Math.Min(secOncesi, lstUrunler.Items.Count - 1);
                }
                else
                {
                    TemizlePaneller();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show((onay ? "Onaylanamadı: " : "Reddedilemedi: ") + ex.Message);
            }
            finally
            {
                _mesgul = false;
            }
        }

        /// <summary>
        /// Disposes only the designer container; the shared static HttpClient is not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: numEsik is limited to 50–100 and starts at 90, and chkOtoOnay starts
        /// checked, so auto-approval is on unless the user turns it off.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMagaza = new System.Windows.Forms.Label();
            this.cmbMagaza = new System.Windows.Forms.ComboBox();
            this.btnGetir = new System.Windows.Forms.Button();
            this.btnAiSkorla = new System.Windows.Forms.Button();
            this.lstUrunler = new System.Windows.Forms.ListBox();
            this.numEsik = new System.Windows.Forms.NumericUpDown();
            this.chkOtoOnay = new System.Windows.Forms.CheckBox();
            this.lblBakiye = new System.Windows.Forms.Label();
            this.lblUcret = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numEsik)).BeginInit();
            this.picBizim = new System.Windows.Forms.PictureBox();
            this.picIdefix = new System.Windows.Forms.PictureBox();
            this.lblBizim = new System.Windows.Forms.Label();
            this.lblKart = new System.Windows.Forms.Label();
            this.lblSkor = new System.Windows.Forms.Label();
            this.linkIdefix = new System.Windows.Forms.LinkLabel();
            this.btnOnayla = new System.Windows.Forms.Button();
            this.btnReddet = new System.Windows.Forms.Button();
            this.btnAtla = new System.Windows.Forms.Button();
            this.lblDurum = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picBizim)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picIdefix)).BeginInit();
            this.SuspendLayout();
            // 
            // lblMagaza
            // 
            this.lblMagaza.AutoSize = true;
            this.lblMagaza.Location = new System.Drawing.Point(12, 15);
            this.lblMagaza.Name = "lblMagaza";
            this.lblMagaza.Size = new System.Drawing.Size(50, 13);
            this.lblMagaza.TabIndex = 0;
            this.lblMagaza.Text = "Mağaza:";
            // 
            // cmbMagaza
            // 
            this.cmbMagaza.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMagaza.Location = new System.Drawing.Point(68, 12);
            this.cmbMagaza.Name = "cmbMagaza";
            this.cmbMagaza.Size = new System.Drawing.Size(260, 21);
            this.cmbMagaza.TabIndex = 1;
            // 
            // btnGetir
            // 
            this.btnGetir.Location = new System.Drawing.Point(340, 10);
            this.btnGetir.Name = "btnGetir";
            this.btnGetir.Size = new System.Drawing.Size(190, 26);
            this.btnGetir.TabIndex = 2;
            this.btnGetir.Text = "Onay Bekleyenleri Getir (10.000)";
            this.btnGetir.UseVisualStyleBackColor = true;
            this.btnGetir.Click += new System.EventHandler(this.btnGetir_Click);
            // 
            // btnAiSkorla
            // 
            this.btnAiSkorla.BackColor = System.Drawing.Color.FromArgb(200, 240, 200);
            this.btnAiSkorla.Location = new System.Drawing.Point(395, 368);
            this.btnAiSkorla.Name = "btnAiSkorla";
            this.btnAiSkorla.Size = new System.Drawing.Size(160, 40);
            this.btnAiSkorla.TabIndex = 3;
            this.btnAiSkorla.Text = "Yapay Zeka Onaylasın";
            this.btnAiSkorla.UseVisualStyleBackColor = false;
            this.btnAiSkorla.Click += new System.EventHandler(this.btnAiSkorla_Click);
            // 
            // numEsik
            // 
            this.numEsik.Location = new System.Drawing.Point(570, 378);
            this.numEsik.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numEsik.Minimum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.numEsik.Name = "numEsik";
            this.numEsik.Size = new System.Drawing.Size(48, 20);
            this.numEsik.TabIndex = 15;
            this.numEsik.Value = new decimal(new int[] {
            90,
            0,
            0,
            0});
            // 
            // chkOtoOnay
            // 
            this.chkOtoOnay.AutoSize = true;
            this.chkOtoOnay.Checked = true;
            this.chkOtoOnay.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkOtoOnay.Location = new System.Drawing.Point(624, 380);
            this.chkOtoOnay.Name = "chkOtoOnay";
            this.chkOtoOnay.Size = new System.Drawing.Size(180, 17);
            this.chkOtoOnay.TabIndex = 16;
            this.chkOtoOnay.Text = "ve üzeri skoru otomatik onayla";
            this.chkOtoOnay.UseVisualStyleBackColor = true;
            // 
            // lstUrunler
            // 
            this.lstUrunler.FormattingEnabled = true;
            this.lstUrunler.Location = new System.Drawing.Point(12, 45);
            this.lstUrunler.Name = "lstUrunler";
            this.lstUrunler.Size = new System.Drawing.Size(370, 420);
            this.lstUrunler.TabIndex = 4;
            this.lstUrunler.SelectedIndexChanged += new System.EventHandler(this.lstUrunler_SelectedIndexChanged);
            // 
            // picBizim
            // 
            this.picBizim.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picBizim.Location = new System.Drawing.Point(395, 45);
            this.picBizim.Name = "picBizim";
            this.picBizim.Size = new System.Drawing.Size(250, 250);
            this.picBizim.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picBizim.TabIndex = 5;
            this.picBizim.TabStop = false;
            // 
            // picIdefix
            // 
            this.picIdefix.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picIdefix.Location = new System.Drawing.Point(655, 45);
            this.picIdefix.Name = "picIdefix";
            this.picIdefix.Size = new System.Drawing.Size(250, 250);
            this.picIdefix.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picIdefix.TabIndex = 6;
            this.picIdefix.TabStop = false;
            // 
            // lblBizim
            // 
            this.lblBizim.Location = new System.Drawing.Point(395, 300);
            this.lblBizim.Name = "lblBizim";
            this.lblBizim.Size = new System.Drawing.Size(250, 40);
            this.lblBizim.TabIndex = 7;
            this.lblBizim.Text = "";
            // 
            // lblKart
            // 
            this.lblKart.Location = new System.Drawing.Point(655, 300);
            this.lblKart.Name = "lblKart";
            this.lblKart.Size = new System.Drawing.Size(250, 40);
            this.lblKart.TabIndex = 8;
            this.lblKart.Text = "";
            // 
            // lblSkor
            // 
            this.lblSkor.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.lblSkor.Location = new System.Drawing.Point(395, 342);
            this.lblSkor.Name = "lblSkor";
            this.lblSkor.Size = new System.Drawing.Size(250, 22);
            this.lblSkor.TabIndex = 9;
            this.lblSkor.Text = "";
            // 
            // linkIdefix
            // 
            this.linkIdefix.AutoSize = true;
            this.linkIdefix.Location = new System.Drawing.Point(655, 342);
            this.linkIdefix.Name = "linkIdefix";
            this.linkIdefix.Size = new System.Drawing.Size(120, 13);
            this.linkIdefix.TabIndex = 10;
            this.linkIdefix.TabStop = true;
            this.linkIdefix.Text = "İdefix\'te barkodla ara";
            this.linkIdefix.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkIdefix_LinkClicked);
            // 
            // btnOnayla
            // 
            this.btnOnayla.BackColor = System.Drawing.Color.FromArgb(200, 240, 200);
            this.btnOnayla.Location = new System.Drawing.Point(395, 415);
            this.btnOnayla.Name = "btnOnayla";
            this.btnOnayla.Size = new System.Drawing.Size(160, 40);
            this.btnOnayla.TabIndex = 11;
            this.btnOnayla.Text = "ONAYLA (O)";
            this.btnOnayla.UseVisualStyleBackColor = false;
            this.btnOnayla.Click += new System.EventHandler(this.btnOnayla_Click);
            // 
            // btnReddet
            // 
            this.btnReddet.BackColor = System.Drawing.Color.FromArgb(245, 205, 205);
            this.btnReddet.Location = new System.Drawing.Point(570, 415);
            this.btnReddet.Name = "btnReddet";
            this.btnReddet.Size = new System.Drawing.Size(160, 40);
            this.btnReddet.TabIndex = 12;
            this.btnReddet.Text = "REDDET (Y)";
            this.btnReddet.UseVisualStyleBackColor = false;
            this.btnReddet.Click += new System.EventHandler(this.btnReddet_Click);
            // 
            // btnAtla
            // 
            this.btnAtla.Location = new System.Drawing.Point(745, 415);
            this.btnAtla.Name = "btnAtla";
            this.btnAtla.Size = new System.Drawing.Size(160, 40);
            this.btnAtla.TabIndex = 13;
            this.btnAtla.Text = "ATLA (→)";
            this.btnAtla.UseVisualStyleBackColor = true;
            this.btnAtla.Click += new System.EventHandler(this.btnAtla_Click);
            // 
            // lblDurum
            // 
            this.lblDurum.Location = new System.Drawing.Point(12, 470);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Size = new System.Drawing.Size(893, 18);
            this.lblDurum.TabIndex = 14;
            this.lblDurum.Text = "";
            // 
            // lblBakiye
            // 
            this.lblBakiye.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.lblBakiye.Location = new System.Drawing.Point(12, 492);
            this.lblBakiye.Name = "lblBakiye";
            this.lblBakiye.Size = new System.Drawing.Size(240, 18);
            this.lblBakiye.TabIndex = 17;
            this.lblBakiye.Text = "Bakiye: -";
            // 
            // lblUcret
            // 
            this.lblUcret.Location = new System.Drawing.Point(258, 492);
            this.lblUcret.Name = "lblUcret";
            this.lblUcret.Size = new System.Drawing.Size(647, 18);
            this.lblUcret.TabIndex = 18;
            this.lblUcret.Text = "";
            // 
            // Idefix_eslesme_onay
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(917, 518);
            this.Controls.Add(this.lblMagaza);
            this.Controls.Add(this.cmbMagaza);
            this.Controls.Add(this.btnGetir);
            this.Controls.Add(this.btnAiSkorla);
            this.Controls.Add(this.lstUrunler);
            this.Controls.Add(this.picBizim);
            this.Controls.Add(this.picIdefix);
            this.Controls.Add(this.lblBizim);
            this.Controls.Add(this.lblKart);
            this.Controls.Add(this.lblSkor);
            this.Controls.Add(this.linkIdefix);
            this.Controls.Add(this.btnOnayla);
            this.Controls.Add(this.btnReddet);
            this.Controls.Add(this.btnAtla);
            this.Controls.Add(this.lblDurum);
            this.Controls.Add(this.numEsik);
            this.Controls.Add(this.chkOtoOnay);
            this.Controls.Add(this.lblBakiye);
            this.Controls.Add(this.lblUcret);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Idefix_eslesme_onay";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "İdefix Eşleşme Onayı (İnceleme)";
            this.Load += new System.EventHandler(this.Idefix_eslesme_onay_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picBizim)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picIdefix)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numEsik)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblMagaza;
        private System.Windows.Forms.ComboBox cmbMagaza;
        private System.Windows.Forms.Button btnGetir;
        private System.Windows.Forms.Button btnAiSkorla;
        private System.Windows.Forms.ListBox lstUrunler;
        private System.Windows.Forms.PictureBox picBizim;
        private System.Windows.Forms.PictureBox picIdefix;
        private System.Windows.Forms.Label lblBizim;
        private System.Windows.Forms.Label lblKart;
        private System.Windows.Forms.Label lblSkor;
        private System.Windows.Forms.LinkLabel linkIdefix;
        private System.Windows.Forms.Button btnOnayla;
        private System.Windows.Forms.Button btnReddet;
        private System.Windows.Forms.Button btnAtla;
        private System.Windows.Forms.Label lblDurum;
        private System.Windows.Forms.NumericUpDown numEsik;
        private System.Windows.Forms.CheckBox chkOtoOnay;
        private System.Windows.Forms.Label lblBakiye;
        private System.Windows.Forms.Label lblUcret;
    }
}
