/*
 * Resimli bir inceleme formu: tedarikçi ürünleri ile Amazon katalog kartları arasındaki
 * eşleşmeleri listeler. Kayıtları yerel Amazon veritabanındaki katalog_eslesme tablosundan okur ve
 * her seçilen satırı yan yana gösterir: solda yerel ürün tablosundaki ürün, sağda ASIN ile API
 * havuzundan alınan kart görseli. Onayla ve yok say kararları ana eşleştirme formuna iletilir;
 * karar verilen satır listeden çıkarılır. İsteğe bağlı bir AI geçişi, her inceleme için ücret
 * keser, iki başlığı bir proxy üzerinden skorlar ve skoru onay defterine yazar; eşik üstündeki
 * kartları otomatik onaylayabilir. Paylaşılan _islemde bayrağı toplu işlemleri, kararları ve
 * kısayol tuşlarını birbirinden ayırır.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Amazon eşleşmelerini resimli inceleme. Sol: bizim ürün (OpenCart yerel
    /// db'sinden), sağ: Amazon kartı (ASIN'den havuz üzerinden). Kararlar
    /// Amazon_urun_bazli_eslestirme.ElleKararUygulaAsync üzerinden uygulanır.
    /// </summary>
    public class Amazon_eslestirme_inceleme : Form
    {
        /// <summary>
        /// Liste kutusundaki tek satır; liste metni ToString'den gelir, yani bir alan değiştiğinde
        /// satırın yerine yeniden atanması gerekir ki ekranda güncellensin.
        /// </summary>
        private sealed class Kayit
        {
            /// <summary>
            /// Tedarikci ve Anahtar birlikte "Tedarikci||Anahtar" onay defteri anahtarını
            /// oluşturur. Anahtar "kod|varyant" biçiminde olabilir ve yerel tablo sorgulanmadan
            /// önce bölünür.
            /// </summary>
            public string Tedarikci, Anahtar, Barkod, Asin, Tip, Durum, KartAdi, Sebep;
            /// <summary>
            /// Tablodaki eşleşme skoru, 0–1 arası bir oran olarak tutulur. Ekranda ve AI skoru
            /// yedeği olarak 100 ile çarpılır.
            /// </summary>
            public double Skor;
            /// <summary>
            /// Kayıtta AI skoru yoksa null olur. Değer onay defterinden gelir, yoksa Skor'dan
            /// türetilir; AI geçişi, zaten skoru olan satırları atlar.
            /// </summary>
            public int? AiSkor;
            public override string ToString()
            {
                // ✓ yalnızca "eslesti", ? yalnızca "kararsiz" içindir; "bulunamadi" dahil diğer
                // her durum ✗ gösterir.
                string mark = Durum == "eslesti" ? "✓" : (Durum == "kararsiz" ? "?" : "✗");
                string kart = KartAdi ?? "";
                // Örnek: AiSkor 87, Durum "kararsiz", Anahtar "ABC|Kirmizi" ve 45 karakterlik bir
                // kart adı "[87] ?  ABC|Kirmizi  " sonrasına kart adının ilk 30 karakterini ekler.
                return (AiSkor.HasValue ? "[" + AiSkor.Value + "] " : "") + mark + "  " + Anahtar + "  " + (kart.Length > 30 ? kart.Substring(0, 30) : kart);
            }
        }

        /// <summary>
        /// Yerel ürün veritabanına bağlantı. WAL modu, başka bir bağlantı yazarken okumaya izin
        /// verir; BusyTimeout, veritabanı kilitliyken hata vermeden önce 15000 ms bekletir.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// Kararları ElleKararUygulaAsync ile uygulayan ana eşleştirme formu. Kararlar reddedilir:
        /// null ya da dispose edilmişse.
        /// </summary>
        private readonly Amazon_urun_bazli_eslestirme _ana;
        /// <summary>
        /// API havuzu tembel olarak, bir kartın görsel URL'si önbellekte yokken ilk kez
        /// oluşturulur. KurAsync null dönerse sonraki seçimde yeniden denenir.
        /// </summary>
        private AmazonApiHavuzu _havuz;
        /// <summary>
        /// Yeniden girişi engelleyen bayrak; AI geçişi ve KararVerAsync tarafından kurulur, kısayol
        /// tuşları da buna bakar. İkisinin aynı anda kaydı listeden çıkarmasını önler.
        /// </summary>
        private bool _islemde;

        public Amazon_eslestirme_inceleme(Amazon_urun_bazli_eslestirme ana)
        {
            _ana = ana;
            InitializeComponent();
            // KeyPreview sayesinde form, odaktaki kontrolden önce tuşları alır. O/Y/Sağ
            // kısayolları, liste odaklıyken de bu yüzden çalışır.
            KeyPreview = true;
        }

        private async void Amazon_eslestirme_inceleme_Load(object sender, EventArgs e)
        {
            // Kararlar Amazon yerel veritabanında; ilk açılışta tablolar henüz yoksa kurulur.
            await AmazonYerelDb.EnsureDatabaseAsync();
            // Buradaki sıra önemlidir: YukleAsync, SelectedIndex 0..2'yi "kararsiz", "eslesti" ve
            // "bulunamadi" değerlerine eşler; diğer indeksler filtresizdir. Bu yüzden ekleme
            // sırası o switch ile uyumlu kalmalıdır.
            cmbDurum.Items.AddRange(new object[] { "Kararsız (onay bekleyen)", "Eşleşti", "Bulunamadı", "Tümü" });
            cmbDurum.SelectedIndex = 0;
            try
            {
                // Son bilinen değer (varsa), sonra taze kayıt; gösterim merkezi helper'da.
                BakiyeGosterimi.Kaydet(lblBakiye, "Bakiye: ", 2, "");
                // Okuma başarısız olursa etiket "Bakiye: ?" olarak kalır; form yine de açılmaya
                // devam eder.
                await BakiyeGosterimi.OkuVeYazAsync(lblBakiye, "Bakiye: ", 2, "");
            }
            catch { lblBakiye.Text = "Bakiye: ?"; }
            try
            {
                // Tedarikçi listesi tablodaki farklı değerlerden kurulur. 0 indeksindeki "(Tümü)"
                // filtre yok demektir. Sorgu hata verirse yalnızca o seçenek kalır ve
                // SelectedIndex -1'de kalabilir; YukleAsync bu durumu da filtresiz olarak ele
                // alır.
                cmbTedarikci.Items.Clear();
                cmbTedarikci.Items.Add("(Tümü)");
                using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT tedarikci FROM katalog_eslesme ORDER BY tedarikci;", conn))
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            var t = rdr["tedarikci"]?.ToString();
                            // Boş ya da yalnızca boşluktan oluşan tedarikçi değerleri seçenek
                            // olarak eklenmez. Bu yüzden tedarikçisi boş satırlara yalnızca
                            // "(Tümü)" ile ulaşılabilir.
                            if (!string.IsNullOrWhiteSpace(t)) cmbTedarikci.Items.Add(t);
                        }
                    }
                }
                cmbTedarikci.SelectedIndex = 0;
            }
            catch { }
            // Filtre açılır listeleri doldurulduktan sonra, seçimlerini okuyabilmesi için
            // çağrılır.
            await YukleAsync();
        }

        private async void btnYukle_Click(object sender, EventArgs e) { await YukleAsync(); }

        private async void txtAra_KeyDown(object sender, KeyEventArgs e)
        {
            // Yalnızca Enter aramayı başlatır. Handled ve SuppressKeyPress, metin kutusunun bip
            // sesini ve tuşun karakter olarak işlenmesini engeller.
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            await YukleAsync();
        }

        /// <summary>
        /// "AI Skorla": listedeki (karar bekleyen, ASIN'li) kartları AI ile
        /// skorlar ve skoru deftere yazar. Oto onay açıksa eşiği geçenler
        /// doğrudan onaylanıp gönderilir.
        /// </summary>
        private async void btnAiSkorla_Click(object sender, EventArgs e)
        {
            // Başka bir toplu iş ya da karar sürerken veya liste boşken hiçbir şey yapmaz.
            if (_islemde || lstKayitlar.Items.Count == 0) return;
            _islemde = true;
            btnAiSkorla.Enabled = false;
            try
            {
                int islenen = 0, onaylanan = 0, gonderilen = 0, sorunlu = 0, hata = 0;
                // Eşik, numEsik kontrolünden okunur; kontrol 50–100 ile sınırlıdır ve varsayılanı
                // 90'dır.
                int esik = (int)numEsik.Value;
                // Otomatik onaylanan satırlar döngü içinde çıkarılır. Bu yüzden RemoveAt
                // sonrasında i bir azaltılır, böylece kaydırılan sonraki satır atlanmaz.
                for (int i = 0; i < lstKayitlar.Items.Count; i++)
                {
                    var k = lstKayitlar.Items[i] as Kayit;
                    // Şu satırlar atlanır: zaten AI skoru olanlar, zaten eşleşmiş olanlar, ya da
                    // karşılaştırılacak ASIN veya kart başlığı olmayanlar.
                    if (k == null || k.AiSkor.HasValue || k.Durum == "eslesti"
                        || string.IsNullOrWhiteSpace(k.Asin) || string.IsNullOrWhiteSpace(k.KartAdi)) continue;
                    string bizimAd = await BizimUrunAdiAsync(k);
                    // Yerel ürün adı bulunamayan satırlar ücret kesilmeden atlanır.
                    if (string.IsNullOrWhiteSpace(bizimAd)) continue;
                    lblSayac.Text = "AI skorluyor... " + (++islenen) + " (" + k.Anahtar + ")";
                    // DoEvents, etiketin uzun döngünün ortasında yeniden çizilmesine izin verir;
                    // ama başka UI olaylarını da çalıştırır, bu yüzden burada _islemde önemlidir.
                    Application.DoEvents();
                    // Ücret kesilemezse skorlama durur.
                    try { await AmazonIncelemeUcreti.KesAsync(k.Anahtar, System.Threading.CancellationToken.None); }
                    catch (Exception ex)
                    {
                        lblSayac.Text = "Ücret kesilemedi, skorlama durdu: " + ex.Message;
                        return;
                    }
                    // Ücret bu çağrıdan önce kesildiği için, başarısız ya da ayrıştırılamayan bir
                    // skor da ücretlendirilmiş olur; null dönen satır skorsuz kalır ve sonraki
                    // geçişte yeniden denenir.
                    int? skor = await AiSkorAsync(bizimAd, k);
                    if (!skor.HasValue) continue;
                    k.AiSkor = skor.Value;
                    // Aynı nesneyi geri atamak, liste kutusunun yeni "[skor]" önekiyle ToString'i
                    // yeniden okumasını sağlar.
                    lstKayitlar.Items[i] = k;
                    // Skor, YukleAsync'in okuduğu anahtarla defterde kalıcı hale gelir; böylece
                    // yeniden yüklemeden sonra da görünür.
                    UrunOnayDefteri.SkorYaz("Amazon", k.Tedarikci + "||" + k.Anahtar, skor.Value);
                    if (chkOtoOnay.Checked && skor.Value >= esik)
                    {
                        try
                        {
                            string sonuc = await _ana.ElleKararUygulaAsync(
                                k.Tedarikci, k.Anahtar, true, k.Asin, k.Tip);
                            lstKayitlar.Items.RemoveAt(i); i--;
                            onaylanan++;
                            // Sonuç metni "✔" ile başlıyorsa mağazaya gönderildi sayılır; diğer
                            // metinler, null dahil, sorunlu olarak sayılır. Karar çağrısının
                            // kendisinden gelen istisnalar ayrıca hata olarak sayılır.
                            if (sonuc != null && sonuc.StartsWith("✔")) gonderilen++; else sorunlu++;
                            lblSayac.Text = "[" + skor.Value + "] " + k.Anahtar + ": " + (sonuc ?? "?");
                            Application.DoEvents();
                        }
                        catch { hata++; }
                    }
                }
                if (chkOtoOnay.Checked)
                {
                    lblSayac.Text = "AI bitti: " + onaylanan + " onaylandı (eşik " + esik + ") → " + gonderilen + " mağazaya GİTTİ"
                        + (sorunlu > 0 ? ", " + sorunlu + " gönderilemedi (ana form logu)" : "")
                        + (hata > 0 ? ", " + hata + " hata" : "")
                        + " | Manuel kalan: " + lstKayitlar.Items.Count;
                    // Otomatik onay çıkarmaları seçimi boş bırakmış olabilir; ilk satırı seçmek,
                    // paneli yeniden doldurur.
                    if (lstKayitlar.Items.Count > 0 && lstKayitlar.SelectedIndex < 0) lstKayitlar.SelectedIndex = 0;
                }
                else
                {
                    lblSayac.Text = "AI skorlama bitti. Düşük skorluları öncelikle inceleyin.";
                }
            }
            finally { _islemde = false; btnAiSkorla.Enabled = true; }
        }

        private async Task<string> BizimUrunAdiAsync(Kayit k)
        {
            try
            {
                // Anahtarın yalnızca ilk '|' öncesi kısmı ürün kodu olarak kullanılır; '|' 0.
                // konumdaysa (p > 0 olmadığı için) anahtar olduğu gibi bırakılır.
                string kod = k.Anahtar ?? "";
                int p = kod.IndexOf('|');
                if (p > 0) kod = kod.Substring(0, p);
                // Tedarikçi adı, kaynak_adi üzerinden de sorguya eklenir; böylece farklı
                // tedarikçilerde aynı ürün kodu doğru ürünle eşleşir. Satır yoksa ya da herhangi
                // bir hata olursa null döner ve çağıran satırı atlar.
                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(
                        "SELECT urun_adi FROM urun_tablosu WHERE urun_kodu=@k" + (tedarikciVar(k) ? " AND kaynak_adi=@t" : "") + " LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@k", kod);
                        if (tedarikciVar(k)) cmd.Parameters.AddWithValue("@t", k.Tedarikci);
                        return (await cmd.ExecuteScalarAsync())?.ToString();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// İki başlığın aynı ürün olup olmadığı için 0–100 bir skor ister. Ağ hatası, başarısız
        /// yanıt, geçersiz JSON ya da tamsayı olmayan skor null verir; asla istisna fırlatmaz.
        /// </summary>
        private async Task<int?> AiSkorAsync(string bizimAd, Kayit k)
        {
            try
            {
                string sys = "Iki urun basliginin AYNI urunu isaret edip etmedigini degerlendir. "
                    + "Adet/paket farki (6'li vs 12'li) FARKLI urundur; renk-beden farki ayni kart sayilabilir. "
                    + "SADECE su JSON'u dondur: {\"skor\": 0-100}";
                var user = new JObject
                {
                    ["urun_1"] = bizimAd ?? "",
                    ["urun_2"] = k.KartAdi ?? ""
                };
                // Temperature 0 ve küçük bir token sınırı ile JSON response_format, yanıtı tek bir
                // kısa JSON nesnesine yönlendirir.
                var aiPayload = new JObject
                {
                    ["model"] = "qwen3.5:9b",
                    ["max_tokens"] = 60,
                    ["temperature"] = 0,
                    ["response_format"] = new JObject { ["type"] = "json_object" },
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "system", ["content"] = sys },
                        new JObject { ["role"] = "user", ["content"] = user.ToString(Newtonsoft.Json.Formatting.None) }
                    }
                };
                // İç chat isteği, proxy'nin işlemi kaydedip ücretlendirdiği bir zarf içine
                // sarılır; referans_id her çağrıda yeni bir GUID'dir.
                var payload = new JObject
                {
                    ["endpoint"] = "chat/completions",
                    ["islem_tipi"] = "AMZ_INCELEME_TEYIT",
                    ["platform"] = "Amazon",
                    ["urun_kodu"] = k.Anahtar ?? "",
                    ["aciklama"] = "Amazon inceleme ekrani AI teyidi",
                    ["referans_id"] = Guid.NewGuid().ToString("N"),
                    ["product_turn_id"] = "",
                    ["ai_payload"] = aiPayload
                };
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://ai.normerex.com/v1/proxy"))
                {
                    req.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                    req.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using (var res = await _resimHttp.SendAsync(req))
                    {
                        string body = await res.Content.ReadAsStringAsync();
                        var jr = JObject.Parse(body);
                        // Yanıt gövdesi durum kontrolünden önce ayrıştırılır; bu yüzden JSON
                        // olmayan bir hata gövdesi istisna fırlatır ve catch ile null'a düşer.
                        if (!res.IsSuccessStatusCode || jr["success"] == null || !jr["success"].Value<bool>())
                            return null;
                        var bill = jr["billed"];
                        if (bill != null && bill["sonraki_bakiye_tl"] != null)
                            BakiyeGosterimi.Guncelle((bill["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        string content = jr.SelectToken("ai_response.choices[0].message.content")?.ToString();
                        if (string.IsNullOrWhiteSpace(content)) return null;
                        var skorJ = JObject.Parse(content)["skor"];
                        int v;
                        // Skor JSON değerinin metni int.TryParse ile okunur. Örneğin 85.5
                        // ayrıştırılamaz ve null verir.
                        if (skorJ == null || !int.TryParse(skorJ.ToString(), out v)) return null;
                        // Sonuç 0–100'e sıkıştırılır: 120 değeri 100, -5 değeri 0 olur.
                        return Math.Max(0, Math.Min(100, v));
                    }
                }
            }
            catch { return null; }
        }

        private async Task YukleAsync()
        {
            try
            {
                btnYukle.Enabled = false;
                // Liste temizlenir ve panel boşaltılır; bu yüzden yeni seçim yapılana kadar eski
                // satırın ayrıntıları görünmez.
                lstKayitlar.Items.Clear();
                TemizlePanel();
                string durumFiltre = null;
                switch (cmbDurum.SelectedIndex)
                {
                    case 0: durumFiltre = "kararsiz"; break;
                    case 1: durumFiltre = "eslesti"; break;
                    case 2: durumFiltre = "bulunamadi"; break;
                    default: durumFiltre = null; break;
                }
                string tedarikciFiltre = cmbTedarikci.SelectedIndex > 0
                    ? cmbTedarikci.SelectedItem?.ToString() : null;
                string ara = (txtAra.Text ?? "").Trim();
                lblSayac.Text = "Yükleniyor...";

                var kayitlar = new List<Kayit>();
                // Veritabanı okuması UI thread dışında yapılır; liste kutusu ancak await
                // sonrasında, UI thread üzerinde doldurulur.
                await Task.Run(() =>
                {
                    using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        conn.Open();
                        // WHERE 1=1, her isteğe bağlı filtrenin sırasına bakmadan " AND ..."
                        // olarak eklenmesini sağlar. rowid DESC en yeni satırları öne alır ve
                        // sonuç 2000 satırla sınırlanır.
                        using (var cmd = new SQLiteCommand(
                            "SELECT tedarikci, urun_kodu, barkod, asin, product_type AS tip, " +
                            "durum, skor, kart_adi, sebep FROM katalog_eslesme WHERE 1=1" +
                            (durumFiltre != null ? " AND durum=@d" : "") +
                            (tedarikciFiltre != null ? " AND tedarikci=@t" : "") +
                            (ara.Length > 0 ? " AND (urun_kodu LIKE @a OR kart_adi LIKE @a)" : "") +
                            " ORDER BY rowid DESC LIMIT 2000;", conn))
                        {
                            if (durumFiltre != null) cmd.Parameters.AddWithValue("@d", durumFiltre);
                            if (tedarikciFiltre != null) cmd.Parameters.AddWithValue("@t", tedarikciFiltre);
                            // Arama metni % ile sarılarak ürün kodunda ya da kart adında herhangi
                            // bir yerde eşleşen bir alt dize araması yapılır.
                            if (ara.Length > 0) cmd.Parameters.AddWithValue("@a", "%" + ara + "%");
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    double skor = 0;
                                    var d = rdr["skor"];
                                    // Skor sütunu double olarak gelmeyebilir; o zaman değişmez
                                    // kültürle metin olarak ayrıştırılır. Ayrıştırılamazsa skor 0
                                    // kalır.
                                    if (d is double) skor = (double)d;
                                    else double.TryParse(Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture),
                                        System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture, out skor);
                                    kayitlar.Add(new Kayit
                                    {
                                        Tedarikci = rdr["tedarikci"]?.ToString() ?? "",
                                        Anahtar = rdr["urun_kodu"]?.ToString() ?? "",
                                        Barkod = rdr["barkod"]?.ToString() ?? "",
                                        Asin = rdr["asin"]?.ToString() ?? "",
                                        Tip = rdr["tip"]?.ToString() ?? "",
                                        Durum = rdr["durum"]?.ToString() ?? "",
                                        Skor = skor,
                                        KartAdi = rdr["kart_adi"]?.ToString() ?? "",
                                        Sebep = rdr["sebep"]?.ToString() ?? ""
                                    });
                                }
                        }
                    }
                });
                // AI skorları defterden; defterde yoksa eşleşme skorundan.
                var defter = UrunOnayDefteri.SkorlariOku("Amazon");
                foreach (var k in kayitlar)
                {
                    int ds;
                    if (defter.TryGetValue(k.Tedarikci + "||" + k.Anahtar, out ds)) k.AiSkor = ds;
                    // Defter skoru önceliklidir. Yoksa pozitif eşleşme skoru yüzdeye çevrilir,
                    // örneğin 0.834 → 83. Skoru 0 olan satırın AI skoru olmaz ve AI geçişine uygun
                    // kalır.
                    if (!k.AiSkor.HasValue && k.Skor > 0) k.AiSkor = (int)Math.Round(k.Skor * 100);
                }
                lstKayitlar.BeginUpdate();
                foreach (var k in kayitlar) lstKayitlar.Items.Add(k);
                lstKayitlar.EndUpdate();
                // Tam 2000 satır, sorgu sınırına ulaşıldı demektir; daha fazla eşleşen satır
                // olabileceği için "(ilk 2000)" eklenir.
                lblSayac.Text = kayitlar.Count + " kayıt" + (kayitlar.Count >= 2000 ? " (ilk 2000)" : "");
                // İlk satırı seçmek SelectedIndexChanged'i tetikler, bu da panelin ilk kaydın
                // ayrıntılarıyla dolmasını sağlar.
                if (lstKayitlar.Items.Count > 0) lstKayitlar.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yükleme hatası: " + ex.Message);
            }
            finally { btnYukle.Enabled = true; }
        }

        private void TemizlePanel()
        {
            picUrun.Image = null;
            picKart.Image = null;
            lblUrunBilgi.Text = "";
            lblKartBilgi.Text = "";
            lblSebep.Text = "";
            linkAsin.Text = "";
            linkAsin.Tag = null;
        }

        /// <summary>
        /// Seçilen satırın iki panelini doldurur. Her await sonrasında satır hâlâ seçili mi diye
        /// kontrol edilir; kullanıcı yükleme sürerken başka bir satıra geçerse, eski satırın
        /// sonuçları kullanılmaz.
        /// </summary>
        private async void lstKayitlar_SelectedIndexChanged(object sender, EventArgs e)
        {
            var k = lstKayitlar.SelectedItem as Kayit;
            if (k == null) { TemizlePanel(); return; }
            TemizlePanel();
            lblSayac.Text = (lstKayitlar.SelectedIndex + 1) + " / " + lstKayitlar.Items.Count;
            lblSebep.Text = "Durum: " + k.Durum + "   |   Skor: " + Math.Round(k.Skor * 100) + "\r\nSebep: " + k.Sebep;
            // Onay yalnızca henüz eşleşmemiş ve ASIN'i olan satırlar için açılır; bu,
            // KararVerAsync'in bu butonu kapalı bıraktığı durumu da her seçimde yeniden hesaplar.
            btnOnayla.Enabled = k.Durum != "eslesti" && !string.IsNullOrWhiteSpace(k.Asin);
            btnYokSay.Enabled = true;

            // --- Bizim ürün (OpenCart yerel db) ---
            try
            {
                string kod = k.Anahtar;
                string varyant = null;
                int p = kod.IndexOf('|');
                // Örnek: "ABC|Kirmizi" için kod "ABC", varyant "Kirmizi" olur; varyant yalnızca
                // bilgi olarak gösterilir, sorguya girmez.
                if (p > 0) { varyant = kod.Substring(p + 1); kod = kod.Substring(0, p); }
                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(
                        "SELECT urun_adi, marka, fiyat, stok, barkod, resim_1 " +
                        "FROM urun_tablosu WHERE urun_kodu=@k" + (tedarikciVar(k) ? " AND kaynak_adi=@t" : "") + " LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@k", kod);
                        if (tedarikciVar(k)) cmd.Parameters.AddWithValue("@t", k.Tedarikci);
                        using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            bool bulundu = await rdr.ReadAsync();
                            // Okuma sırasında seçim değiştiyse, bu satırın sonuçları başka bir
                            // satırın paneline yazılmasın diye bırakılır.
                            if (lstKayitlar.SelectedItem != k) return;
                            if (bulundu)
                            {
                                lblUrunBilgi.Text = (rdr["urun_adi"]?.ToString())
                                    + (varyant != null ? "\r\n(varyant: " + varyant + ")" : "")
                                    + "\r\n\r\nKod: " + k.Anahtar + "\r\nBarkod: " + k.Barkod
                                    + "\r\nMarka: " + (rdr["marka"]?.ToString()) + "\r\nFiyat: " + (rdr["fiyat"]?.ToString())
                                    + "   Stok: " + (rdr["stok"]?.ToString());
                                var r = rdr["resim_1"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(r))
                                    await ResimYukleAsync(picUrun, r.Trim(), k);
                            }
                            else lblUrunBilgi.Text = k.Anahtar + "\r\n(yerel tabloda bulunamadı)";
                        }
                    }
                }
            }
            catch (Exception ex) { lblUrunBilgi.Text = "Hata: " + ex.Message; }

            // --- Amazon kartı ---
            if (string.IsNullOrWhiteSpace(k.Asin))
            {
                lblKartBilgi.Text = k.Durum == "bulunamadi" ? "(katalogda kart yok / yok sayılmış)" : "(ASIN yok)";
                return;
            }
            lblKartBilgi.Text = k.KartAdi + "\r\n\r\nASIN: " + k.Asin + "\r\nTip: " + k.Tip;
            linkAsin.Text = "Amazon'da aç: " + k.Asin;
            linkAsin.Tag = k.Asin;
            try
            {
                string gorselUrl;
                // ASIN başına görsel URL önbelleği. Havuz kart döndürdüğü halde görsel bulunamazsa
                // null önbelleğe yazılır, böylece o ASIN için katalog bir daha sorgulanmaz; havuz
                // null olduğunda ise hiçbir şey önbelleğe alınmaz.
                if (!_asinGorselUrl.TryGetValue(k.Asin, out gorselUrl))
                {
                    if (_havuz == null)
                        _havuz = await AmazonApiHavuzu.KurAsync(_resimHttp, System.Threading.CancellationToken.None);
                    if (_havuz != null)
                    {
                        JObject kart = await _havuz.Siradaki().KatalogUrunGetirAsync(k.Asin, System.Threading.CancellationToken.None);
                        // Ana görsel: images[0].images içinde variant=MAIN olanlardan en
                        // yükseği; MAIN yoksa ilk görsel.
                        string mainUrl = null; int maxH = -1; string ilk = null;
                        var arr = kart?.SelectToken("images[0].images") as JArray;
                        if (arr != null)
                        {
                            foreach (var it in arr)
                            {
                                string link = it?["link"]?.ToString();
                                if (string.IsNullOrWhiteSpace(link)) continue;
                                if (ilk == null) ilk = link;
                                int h = 0; int.TryParse(it?["height"]?.ToString(), out h);
                                // Örnek: yükseklikleri 500 ve 1500 olan iki MAIN görselden 1500
                                // olan seçilir. Yüksekliği ayrıştırılamayan bir MAIN görsel 0
                                // sayılır ve yine de maxH -1'den büyük olduğu için seçilebilir.
                                if (string.Equals(it?["variant"]?.ToString(), "MAIN", StringComparison.OrdinalIgnoreCase) && h > maxH)
                                { maxH = h; mainUrl = link; }
                            }
                        }
                        gorselUrl = mainUrl ?? ilk;
                        _asinGorselUrl[k.Asin] = gorselUrl;
                    }
                    else gorselUrl = null;
                }
                if (!string.IsNullOrWhiteSpace(gorselUrl))
                    await ResimYukleAsync(picKart, gorselUrl, k);
                else
                    lblKartBilgi.Text += "\r\n(görsel alınamadı)";
            }
            catch { lblKartBilgi.Text += "\r\n(görsel alınamadı)"; }
        }

        /// <summary>
        /// Tedarikçi adı boşsa, ürün sorguları yalnızca ürün koduna göre yapılır ve kaynak_adi
        /// filtresi eklenmez.
        /// </summary>
        private static bool tedarikciVar(Kayit k)
        {
            return !string.IsNullOrWhiteSpace(k.Tedarikci);
        }

        /// <summary>
        /// Görseller, AI proxy çağrıları ve API havuzu için paylaşılan tek bir static HttpClient.
        /// </summary>
        private static readonly HttpClient _resimHttp = new HttpClient();
        /// <summary>
        /// Orijinal görsel URL'sine göre önbellek, büyük-küçük harf duyarsız. Yalnızca başarıyla
        /// çözülen görseller eklenir; başarısız URL'ler her seçimde yeniden denenir.
        /// </summary>
        private readonly Dictionary<string, Image> _resimOnbellek = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _asinGorselUrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private const string ResimCeviriciUrl = "https://www.resimsunucu.example/opencart_pazaryeri_entegrasyonu/resim_cevir.php";

        // Görsel webp değilse önce doğrudan alınır; alınamazsa (ya da webp ise)
        // çevirici üzerinden denenir. Başarılı sonuç önbelleğe yazılır.
        private async Task ResimYukleAsync(PictureBox hedef, string url, Kayit beklenen)
        {
            string sonHata = null;
            try
            {
                Image img;
                if (!_resimOnbellek.TryGetValue(url, out img))
                {
                    // Uzantı kontrolünden önce sorgu dizesi kesilir: "x.webp?w=200" webp sayılır
                    // ve doğrudan çeviriciye gider.
                    string cekilecek = url;
                    int sor = cekilecek.IndexOf('?');
                    if (sor > 0) cekilecek = cekilecek.Substring(0, sor);
                    if (!cekilecek.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    {
                        var cozum = await ResimCozAsync(url, false);
                        img = cozum.Item1;
                        sonHata = cozum.Item2;
                    }
                    if (img == null)
                    {
                        var yedek = await ResimCozAsync(
                            ResimCeviriciUrl + "?u=" + Uri.EscapeDataString(url), true);
                        img = yedek.Item1;
                        if (yedek.Item2 != null) sonHata = "çevirici: " + yedek.Item2;
                    }
                    if (img != null) _resimOnbellek[url] = img;
                }
                // Görsel seçim değiştikten sonra gelse bile önbelleğe alınır, ama yalnızca
                // beklenen satır hâlâ seçiliyse gösterilir.
                if (lstKayitlar.SelectedItem != beklenen) return;
                if (img != null) hedef.Image = img;
                else (hedef == picUrun ? lblUrunBilgi : lblKartBilgi).Text += "\r\n[görsel yüklenemedi: " + (sonHata ?? "bilinmiyor") + "]";
            }
            catch (Exception ex)
            {
                if (lstKayitlar.SelectedItem == beklenen)
                    (hedef == picUrun ? lblUrunBilgi : lblKartBilgi).Text += "\r\n[görsel hatası: " + ex.Message + "]";
            }
        }

        /// <summary>
        /// (görsel, null) ya da (null, hata metni) döner; istisnaları ve HTTP hatalarını kendisi
        /// fırlatmaz. Çevirici istekleri, uygulama token'ını bir header olarak gönderir.
        /// </summary>
        private static async Task<(Image, string)> ResimCozAsync(string istekUrl, bool ceviriciMi = false)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, istekUrl))
                {
                    if (ceviriciMi) req.Headers.Add("X-NormeRex-Token", GlobalSettings.Token ?? "");
                    using (var res = await _resimHttp.SendAsync(req))
                    {
                        if (!res.IsSuccessStatusCode)
                        {
                            string govde = "";
                            try { govde = await res.Content.ReadAsStringAsync(); } catch { }
                            govde = (govde ?? "").Trim();
                            // Hata gövdesi, etikete sığsın diye 90 karaktere kesilir; örneğin
                            // "HTTP 404 - " ve ardından ilk 90 karakter.
                            if (govde.Length > 90) govde = govde.Substring(0, 90);
                            return (null, "HTTP " + (int)res.StatusCode + (govde.Length > 0 ? " - " + govde : ""));
                        }
                        var data = await res.Content.ReadAsByteArrayAsync();
                        // Image.FromStream akışın açık kalmasını ister; bu yüzden kapatılmaz.
                        var ms = new System.IO.MemoryStream(data);
                        return (Image.FromStream(ms), null);
                    }
                }
            }
            catch (Exception ex) { return (null, ex.Message); }
        }

        private void linkAsin_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // ASIN, seçim yapılırken linkin Tag'inde saklanır. TemizlePanel Tag'i null yaptığı
            // için boş bir panelde tıklama hiçbir şey yapmaz.
            string asin = linkAsin.Tag as string;
            if (string.IsNullOrWhiteSpace(asin)) return;
            // ASIN'in ürün sayfası Process.Start ile açılır; tarayıcı açılamazsa hata sessizce yok
            // sayılır.
            try { Process.Start("https://www.amazon.com.tr/dp/" + asin); } catch { }
        }

        private async void btnOnayla_Click(object sender, EventArgs e)
        {
            await KararVerAsync(true);
        }

        private async void btnYokSay_Click(object sender, EventArgs e)
        {
            await KararVerAsync(false);
        }

        private void btnAtla_Click(object sender, EventArgs e)
        {
            Sonraki();
        }

        /// <summary>
        /// Seçili kayıt için onay (true) ya da katalogda yok / yeni kart (false) kararını ana forma
        /// iletir. Ardından kaydı, dönen sonuç metninden bağımsız olarak listeden çıkarır.
        /// </summary>
        private async Task KararVerAsync(bool onayla)
        {
            var k = lstKayitlar.SelectedItem as Kayit;
            if (k == null || _islemde) return;
            if (_ana == null || _ana.IsDisposed)
            {
                MessageBox.Show("Ana eşleştirme formu kapalı; kararlar oradan uygulanıyor.");
                return;
            }
            try
            {
                _islemde = true;
                btnOnayla.Enabled = btnYokSay.Enabled = btnAtla.Enabled = false;
                lblSayac.Text = onayla ? "Gönderiliyor..." : "Yeni kart açılıyor...";
                string sonuc = await _ana.ElleKararUygulaAsync(k.Tedarikci, k.Anahtar, onayla, k.Asin, k.Tip);
                // Await sırasında seçim değişmiş olabilir. Bu yüzden kaydın indeksi yeniden aranır
                // ve seçim yalnızca kayıt hâlâ seçiliyse ilerletilir.
                bool seciliydi = lstKayitlar.SelectedItem == k;
                int i = lstKayitlar.Items.IndexOf(k);
                if (i >= 0) lstKayitlar.Items.RemoveAt(i);
                // Aynı konumdaki sonraki satır seçilir, son satır çıkarıldıysa bir önceki: 5
                // satırda 4. indeks çıkarılınca Min(4, 3) = 3 seçilir.
                if (lstKayitlar.Items.Count > 0) { if (seciliydi) lstKayitlar.SelectedIndex = Math.Min(i, lstKayitlar.Items.Count - 1); }
                else TemizlePanel();
                lblSayac.Text = k.Anahtar + ": " + (sonuc ?? "?") + "  |  Kalan: " + lstKayitlar.Items.Count;
            }
            catch (Exception ex) { MessageBox.Show("İşlem hatası: " + ex.Message); }
            finally { _islemde = false; btnAtla.Enabled = btnYokSay.Enabled = true; }
        }

        /// <summary>
        /// Seçimi bir satır ilerletir; son satırda ya da liste boşken hiçbir şey yapmaz ve başa
        /// sarmaz.
        /// </summary>
        private void Sonraki()
        {
            if (lstKayitlar.Items.Count == 0) return;
            int i = lstKayitlar.SelectedIndex;
            if (i < lstKayitlar.Items.Count - 1) lstKayitlar.SelectedIndex = i + 1;
        }

        private void Amazon_eslestirme_inceleme_KeyDown(object sender, KeyEventArgs e)
        {
            // Toplu iş ya da karar sürerken ve arama kutusu odaklıyken kısayollar devre dışıdır;
            // böylece aramaya yazılan O veya Y bir karara dönüşmez.
            if (_islemde || txtAra.Focused) return;
            if (e.KeyCode == Keys.Right) { Sonraki(); e.Handled = true; return; }
            // O yalnızca onay butonu açıkken çalışır; Y, butonun PerformClick'ine gider ve
            // PerformClick kapalı bir butonda tıklamayı tetiklemez.
            if (e.KeyCode == Keys.O && btnOnayla.Enabled) { btnOnayla.PerformClick(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Y) { btnYokSay.PerformClick(); e.Handled = true; }
        }

        #region Designer
        private System.ComponentModel.IContainer components;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbTedarikci;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbDurum;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtAra;
        private System.Windows.Forms.Button btnYukle;
        private System.Windows.Forms.Button btnAiSkorla;
        private System.Windows.Forms.NumericUpDown numEsik;
        private System.Windows.Forms.CheckBox chkOtoOnay;
        private System.Windows.Forms.Label lblBakiye;
        private System.Windows.Forms.Label lblSayac;
        private System.Windows.Forms.ListBox lstKayitlar;
        private System.Windows.Forms.Label lblSol;
        private System.Windows.Forms.Label lblSag;
        private System.Windows.Forms.LinkLabel linkAsin;
        private System.Windows.Forms.PictureBox picUrun;
        private System.Windows.Forms.PictureBox picKart;
        private System.Windows.Forms.Label lblUrunBilgi;
        private System.Windows.Forms.Label lblKartBilgi;
        private System.Windows.Forms.Label lblSebep;
        private System.Windows.Forms.Button btnOnayla;
        private System.Windows.Forms.Button btnYokSay;
        private System.Windows.Forms.Button btnAtla;

        /// <summary>
        /// Kontrolleri kurar ve olayları bağlar. Eşik kutusu 50–100 aralığına sahiptir ve
        /// varsayılanı 90'dır; kısayol işleyicisi ile Load de burada bağlanır.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.cmbTedarikci = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbDurum = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtAra = new System.Windows.Forms.TextBox();
            this.btnYukle = new System.Windows.Forms.Button();
            this.btnAiSkorla = new System.Windows.Forms.Button();
            this.numEsik = new System.Windows.Forms.NumericUpDown();
            this.chkOtoOnay = new System.Windows.Forms.CheckBox();
            this.lblBakiye = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numEsik)).BeginInit();
            this.lblSayac = new System.Windows.Forms.Label();
            this.lstKayitlar = new System.Windows.Forms.ListBox();
            this.lblSol = new System.Windows.Forms.Label();
            this.lblSag = new System.Windows.Forms.Label();
            this.linkAsin = new System.Windows.Forms.LinkLabel();
            this.picUrun = new System.Windows.Forms.PictureBox();
            this.picKart = new System.Windows.Forms.PictureBox();
            this.lblUrunBilgi = new System.Windows.Forms.Label();
            this.lblKartBilgi = new System.Windows.Forms.Label();
            this.lblSebep = new System.Windows.Forms.Label();
            this.btnOnayla = new System.Windows.Forms.Button();
            this.btnYokSay = new System.Windows.Forms.Button();
            this.btnAtla = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picUrun)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picKart)).BeginInit();
            this.SuspendLayout();
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(12, 14);
            this.label1.Name = "label1";
            this.label1.Text = "Tedarikçi:";
            //
            // cmbTedarikci
            //
            this.cmbTedarikci.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTedarikci.Location = new System.Drawing.Point(80, 10);
            this.cmbTedarikci.Name = "cmbTedarikci";
            this.cmbTedarikci.Size = new System.Drawing.Size(230, 21);
            this.cmbTedarikci.TabIndex = 1;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label2.Location = new System.Drawing.Point(325, 14);
            this.label2.Name = "label2";
            this.label2.Text = "Durum:";
            //
            // cmbDurum
            //
            this.cmbDurum.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDurum.Location = new System.Drawing.Point(378, 10);
            this.cmbDurum.Name = "cmbDurum";
            this.cmbDurum.Size = new System.Drawing.Size(180, 21);
            this.cmbDurum.TabIndex = 3;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label3.Location = new System.Drawing.Point(650, 14);
            this.label3.Name = "label3";
            this.label3.Text = "Ara:";
            //
            // txtAra
            //
            this.txtAra.Location = new System.Drawing.Point(683, 11);
            this.txtAra.Name = "txtAra";
            this.txtAra.Size = new System.Drawing.Size(170, 20);
            this.txtAra.TabIndex = 5;
            this.txtAra.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtAra_KeyDown);
            //
            // btnAiSkorla
            //
            this.btnAiSkorla.Location = new System.Drawing.Point(790, 8);
            this.btnAiSkorla.Name = "btnAiSkorla";
            this.btnAiSkorla.Size = new System.Drawing.Size(80, 26);
            this.btnAiSkorla.TabIndex = 20;
            this.btnAiSkorla.Text = "AI Skorla";
            this.btnAiSkorla.UseVisualStyleBackColor = true;
            this.btnAiSkorla.Click += new System.EventHandler(this.btnAiSkorla_Click);
            this.btnAiSkorla.Visible = false;
            //
            // numEsik
            //
            this.numEsik.Location = new System.Drawing.Point(876, 11);
            this.numEsik.Maximum = new decimal(new int[] { 100, 0, 0, 0 });
            this.numEsik.Minimum = new decimal(new int[] { 50, 0, 0, 0 });
            this.numEsik.Name = "numEsik";
            this.numEsik.Size = new System.Drawing.Size(46, 20);
            this.numEsik.TabIndex = 21;
            this.numEsik.Value = new decimal(new int[] { 90, 0, 0, 0 });
            this.numEsik.Visible = false;
            //
            // chkOtoOnay
            //
            this.chkOtoOnay.AutoSize = true;
            this.chkOtoOnay.Location = new System.Drawing.Point(926, 13);
            this.chkOtoOnay.Name = "chkOtoOnay";
            this.chkOtoOnay.Size = new System.Drawing.Size(80, 17);
            this.chkOtoOnay.TabIndex = 22;
            this.chkOtoOnay.Text = "oto onayla";
            this.chkOtoOnay.UseVisualStyleBackColor = true;
            this.chkOtoOnay.Visible = false;
            //
            // lblBakiye
            //
            this.lblBakiye.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.lblBakiye.Location = new System.Drawing.Point(620, 666);
            this.lblBakiye.Name = "lblBakiye";
            this.lblBakiye.Size = new System.Drawing.Size(500, 18);
            this.lblBakiye.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblBakiye.TabIndex = 23;
            this.lblBakiye.Text = "Bakiye: -";
            //
            // btnYukle
            //
            this.btnYukle.BackColor = System.Drawing.Color.FromArgb(70, 100, 160);
            this.btnYukle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnYukle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnYukle.ForeColor = System.Drawing.Color.White;
            this.btnYukle.Location = new System.Drawing.Point(564, 8);
            this.btnYukle.Name = "btnYukle";
            this.btnYukle.Size = new System.Drawing.Size(70, 26);
            this.btnYukle.TabIndex = 4;
            this.btnYukle.Text = "Getir";
            this.btnYukle.UseVisualStyleBackColor = false;
            this.btnYukle.Click += new System.EventHandler(this.btnYukle_Click);
            //
            // lblSayac
            //
            this.lblSayac.AutoSize = true;
            this.lblSayac.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.lblSayac.ForeColor = System.Drawing.Color.FromArgb(46, 125, 79);
            this.lblSayac.Location = new System.Drawing.Point(12, 666);
            this.lblSayac.Name = "lblSayac";
            this.lblSayac.Text = "-";
            //
            // lstKayitlar
            //
            this.lstKayitlar.FormattingEnabled = true;
            this.lstKayitlar.Location = new System.Drawing.Point(12, 45);
            this.lstKayitlar.Name = "lstKayitlar";
            this.lstKayitlar.Size = new System.Drawing.Size(330, 615);
            this.lstKayitlar.TabIndex = 8;
            this.lstKayitlar.SelectedIndexChanged += new System.EventHandler(this.lstKayitlar_SelectedIndexChanged);
            //
            // lblSol
            //
            this.lblSol.AutoSize = true;
            this.lblSol.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblSol.Location = new System.Drawing.Point(360, 45);
            this.lblSol.Name = "lblSol";
            this.lblSol.Text = "BİZİM ÜRÜN";
            //
            // lblSag
            //
            this.lblSag.AutoSize = true;
            this.lblSag.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblSag.Location = new System.Drawing.Point(720, 45);
            this.lblSag.Name = "lblSag";
            this.lblSag.Text = "AMAZON KARTI";
            //
            // linkAsin
            //
            this.linkAsin.AutoSize = true;
            this.linkAsin.Location = new System.Drawing.Point(860, 47);
            this.linkAsin.Name = "linkAsin";
            this.linkAsin.Text = "";
            this.linkAsin.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkAsin_LinkClicked);
            //
            // picUrun
            //
            this.picUrun.BackColor = System.Drawing.Color.White;
            this.picUrun.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picUrun.Location = new System.Drawing.Point(360, 70);
            this.picUrun.Name = "picUrun";
            this.picUrun.Size = new System.Drawing.Size(330, 330);
            this.picUrun.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picUrun.TabStop = false;
            //
            // picKart
            //
            this.picKart.BackColor = System.Drawing.Color.White;
            this.picKart.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picKart.Location = new System.Drawing.Point(720, 70);
            this.picKart.Name = "picKart";
            this.picKart.Size = new System.Drawing.Size(330, 330);
            this.picKart.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picKart.TabStop = false;
            //
            // lblUrunBilgi
            //
            this.lblUrunBilgi.Location = new System.Drawing.Point(360, 408);
            this.lblUrunBilgi.Name = "lblUrunBilgi";
            this.lblUrunBilgi.Size = new System.Drawing.Size(330, 125);
            this.lblUrunBilgi.Text = "";
            //
            // lblKartBilgi
            //
            this.lblKartBilgi.Location = new System.Drawing.Point(720, 408);
            this.lblKartBilgi.Name = "lblKartBilgi";
            this.lblKartBilgi.Size = new System.Drawing.Size(330, 125);
            this.lblKartBilgi.Text = "";
            //
            // lblSebep
            //
            this.lblSebep.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblSebep.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            this.lblSebep.Location = new System.Drawing.Point(360, 540);
            this.lblSebep.Name = "lblSebep";
            this.lblSebep.Size = new System.Drawing.Size(690, 50);
            this.lblSebep.Text = "";
            //
            // btnOnayla
            //
            this.btnOnayla.BackColor = System.Drawing.Color.FromArgb(46, 125, 79);
            this.btnOnayla.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOnayla.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnOnayla.ForeColor = System.Drawing.Color.White;
            this.btnOnayla.Location = new System.Drawing.Point(360, 600);
            this.btnOnayla.Name = "btnOnayla";
            this.btnOnayla.Size = new System.Drawing.Size(210, 48);
            this.btnOnayla.TabIndex = 15;
            this.btnOnayla.Text = "✓ Onayla ve Gönder (O)";
            this.btnOnayla.UseVisualStyleBackColor = false;
            this.btnOnayla.Click += new System.EventHandler(this.btnOnayla_Click);
            //
            // btnYokSay
            //
            this.btnYokSay.BackColor = System.Drawing.Color.Firebrick;
            this.btnYokSay.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnYokSay.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnYokSay.ForeColor = System.Drawing.Color.White;
            this.btnYokSay.Location = new System.Drawing.Point(590, 600);
            this.btnYokSay.Name = "btnYokSay";
            this.btnYokSay.Size = new System.Drawing.Size(230, 48);
            this.btnYokSay.TabIndex = 16;
            this.btnYokSay.Text = "✗ Katalogda Yok - Kart Aç (Y)";
            this.btnYokSay.UseVisualStyleBackColor = false;
            this.btnYokSay.Click += new System.EventHandler(this.btnYokSay_Click);
            //
            // btnAtla
            //
            this.btnAtla.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.btnAtla.Location = new System.Drawing.Point(840, 600);
            this.btnAtla.Name = "btnAtla";
            this.btnAtla.Size = new System.Drawing.Size(120, 48);
            this.btnAtla.TabIndex = 17;
            this.btnAtla.Text = "Atla →";
            this.btnAtla.UseVisualStyleBackColor = true;
            this.btnAtla.Click += new System.EventHandler(this.btnAtla_Click);
            //
            // Amazon_eslestirme_inceleme
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1132, 690);
            this.Controls.Add(this.btnAtla);
            this.Controls.Add(this.btnYokSay);
            this.Controls.Add(this.btnOnayla);
            this.Controls.Add(this.lblSebep);
            this.Controls.Add(this.lblKartBilgi);
            this.Controls.Add(this.lblUrunBilgi);
            this.Controls.Add(this.picKart);
            this.Controls.Add(this.picUrun);
            this.Controls.Add(this.linkAsin);
            this.Controls.Add(this.lblSag);
            this.Controls.Add(this.lblSol);
            this.Controls.Add(this.lstKayitlar);
            this.Controls.Add(this.lblSayac);
            this.Controls.Add(this.btnYukle);
            this.Controls.Add(this.btnAiSkorla);
            this.Controls.Add(this.numEsik);
            this.Controls.Add(this.chkOtoOnay);
            this.Controls.Add(this.lblBakiye);
            this.Controls.Add(this.txtAra);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cmbDurum);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmbTedarikci);
            this.Controls.Add(this.label1);
            this.Name = "Amazon_eslestirme_inceleme";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Amazon Eşleştirme İnceleme (Resimli)";
            this.Load += new System.EventHandler(this.Amazon_eslestirme_inceleme_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Amazon_eslestirme_inceleme_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.picUrun)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picKart)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numEsik)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
