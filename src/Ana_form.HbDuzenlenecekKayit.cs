/*
 * Builds a read-only JSON report of one store's Hepsiburada listings in the MISSING_INFO status
 * and marks which of them match SKUs this program would generate from the store's linked
 * suppliers. Supplier names come from the local SQLite table magaza_tedarikci_secimi, and
 * HbHizliSkuHaritasiAsync turns each supplier's product and variant codes into a SKU map.
 * HbDurumaGoreUrunleriOkuAsync then pages through the status endpoint twice, once with the task
 * flag off and once with it on. HbPazarApiKaydiAsync attaches local product, variant and category
 * rows to each matched SKU, and the indented report is written to the desktop. The static
 * _hbDuzenlenecekAsama is overwritten with a label for each stage as the run moves on.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Opencart_Pazaryeri_Entegrasyonu;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// The most undeleted listings that close-delete still checks one by one; above this many,
        /// a round re-reads the whole inventory or the run stops.
        /// </summary>
        private const int HbKapatSilTekTekAzami = 2000;

        /// <summary>
        /// The most codes put in one bulk query or bulk send.
        /// </summary>
        private const int TopluKodParcasi = 400;

        /// <summary>Trendyol'a gönderilen azami stok.</summary>
        private const int TyAzamiStok = 20000;

        /// <summary>Hepsiburada'ya tek istekte gönderilen azami kayıt.</summary>
        private const int HbPartiBoyutu = 3000;

        /// <summary>Kapat-sil turları arasında beklenen saniye.</summary>
        private const int HbKapatSilBeklemeSn = 20;

        /// <summary>Trendyol ürün listesi ({0}: satıcı kimliği).</summary>
        private const string TyEnvanterUcu = "https://apigw.trendyol.com/integration/product/sellers/{0}/products/approved";

        /// <summary>Trendyol stok ve fiyat güncelleme ({0}: satıcı kimliği).</summary>
        private const string TyStokFiyatUcu = "https://apigw.trendyol.com/integration/inventory/sellers/{0}/products/price-and-inventory";


        /// <summary>En son hangi HB aşamasında olunduğu.</summary>
        private static string _hbDuzenlenecekAsama;

        /// <summary>
        /// Hepsiburada'da "Eksik bilgi" durumundaki ürünleri tek seferde okuyup, hangilerinin PazarApi'nin gönderdiği
        /// ürün olduğunu işaretleyerek masaüstüne bir JSON rapor olarak bırakır. Hiçbir şey silinmez ya da değiştirilmez;
        /// yalnız okuma + JSON yazma.
        ///
        /// "PazarApi'nin bıraktığı ürün mü?" sorusu, mağazaya bağlı tedarikçilerin ürün kodlarından türetilen
        /// SKU haritasıyla sorulur.
        /// </summary>
        private async Task HbDuzenlenecekleriKaydetIcAsync(string merchantId, string servisAnahtari, string magazaAdi)
        {
            // Logs to richTextBox1 through UIThreadHelper with a fixed prefix, so calls from
            // background continuations are safe. It is passed to the page reader, so that method's
            // messages carry the same prefix.
            Action<string> yaz = m => UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][DÜZENLENECEK] {m}\n");

            // Both the merchant id and the key are required; the store name may be null and is
            // handled by the null check below.
            if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(servisAnahtari))
            {
                yaz("Mağaza bilgisi eksik, işlem yapılmadı.");
                return;
            }

            yaz($"{magazaAdi} → \"Eksik bilgi\" durumundaki ürünler Hepsiburada'dan okunuyor (hiçbir şey silinmez, değiştirilmez)...");

            // The store key used in every local query has the form "[name, id]". For example, name
            // " Mağaza A " and id "123" give "[Mağaza A, 123]".
            string compositeMagaza = "[" + (magazaAdi ?? String.Empty).Trim() + ", " + merchantId.Trim() + "]";
            // Both databases are opened in WAL mode with busy timeouts of 15 s and 60 s, so reads
            // wait on locks held by other writers instead of failing at once.
            string sqliteConnectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string hepsiburadaConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

            try
            {
                // Names are trimmed and de-duplicated with Contains, because SQL DISTINCT keeps
                // values that differ only by surrounding spaces. Blank names are dropped, and the
                // first-seen order is kept.
                List<string> tedarikciler = new List<string>();
                using (var conn = new SQLiteConnection(sqliteConnectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SQLiteCommand(
                        "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform = 'Hepsiburada' AND magaza = @m", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", compositeMagaza);
                        using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await rdr.ReadAsync().ConfigureAwait(false))
                            {
                                string ted = rdr["tedarikci"]?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(ted) && !tedarikciler.Contains(ted))
                                    tedarikciler.Add(ted);
                            }
                        }
                    }
                }

                // Keys are case-insensitive. One SKU can be produced by several suppliers, so each
                // value is an array of {tedarikci, ana_urun_kodu} entries, one per supplier that
                // yields it.
                var bizimSkular = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase); // sku -> tedarikçiler
                foreach (var ted in tedarikciler)
                {
                    _hbDuzenlenecekAsama = "PazarApi SKU haritası: " + ted;
                    yaz($"Tedarikçi {ted}: PazarApi'nin bu mağazaya ürettiği SKU'lar hesaplanıyor...");
                    // Each map goes from a generated SKU to the main product code it came from.
                    Dictionary<string, string> harita = await HbHizliSkuHaritasiAsync(
                        sqliteConnectionString, hepsiburadaConnStr, compositeMagaza, ted).ConfigureAwait(false);
                    yaz($"Tedarikçi {ted}: {harita.Count} SKU.");
                    foreach (var h in harita)
                    {
                        if (!bizimSkular.TryGetValue(h.Key, out JArray kaynak))
                            bizimSkular[h.Key] = kaynak = new JArray();
                        kaynak.Add(new JObject { ["tedarikci"] = ted, ["ana_urun_kodu"] = h.Value });
                    }
                }

                yaz(
                    $"Mağazaya bağlı {tedarikciler.Count} tedarikçi, PazarApi'nin bu mağazaya üretebileceği {bizimSkular.Count} SKU.");

                // Products are keyed by SKU, ignoring case. The gorevli set collects keys seen in
                // the task-open pass, whether or not that pass supplied the stored object.
                var urunler = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase); // sku -> HB nesnesi
                var gorevli = new HashSet<string>(StringComparer.OrdinalIgnoreCase);             // aktarım görevi açık
                var ornekSayfalar = new JObject();
                // This flag becomes false if either of the two passes returns an incomplete list,
                // and it is written to the report as liste_tam_okundu.
                bool tamGeldi = true;
                // Görev durumu kapalı ve açık iki liste okunur; aynı SKU iki kez gelirse ilk kayıt tutulur.
                foreach (bool gorev in new[] { false, true })
                {
                    _hbDuzenlenecekAsama = "Hepsiburada'dan okuma" + (gorev ? " (görevli liste)" : "");
                    // The boolean loop variable is sent as the taskStatus query value; the status
                    // is fixed to MISSING_INFO.
                    var okuma = await HbDurumaGoreUrunleriOkuAsync(
                        "https://mpop.hepsiburada.com", merchantId, servisAnahtari,
                        "MISSING_INFO", gorev, yaz).ConfigureAwait(false);
                    // Item3 is the completeness flag and Item2 is the first raw page, kept under a
                    // separate key for each pass.
                    if (!okuma.Item3) tamGeldi = false;
                    if (okuma.Item2 != null) ornekSayfalar[gorev ? "gorev_acik_ilk_sayfa" : "ilk_sayfa"] = okuma.Item2;
                    foreach (var urun in okuma.Item1)
                    {
                        string sku = HbUrunSkusu(urun);
                        // A product without a SKU gets a synthetic key from the current count. For
                        // example, with 37 products stored the key is "#37", so such products are
                        // still listed but cannot match a generated SKU by key.
                        string anahtar = !string.IsNullOrWhiteSpace(sku) ? sku : "#" + urunler.Count.ToString(CultureInfo.InvariantCulture);
                        // The task flag is recorded even when the key already exists. A SKU found
                        // in both passes keeps its first-pass object but is reported with
                        // gorev_acik true.
                        if (gorev) gorevli.Add(anahtar);
                        if (!urunler.ContainsKey(anahtar))
                            urunler[anahtar] = urun;
                    }
                }

                var liste = new JArray();
                int bizim = 0;
                var tedarikciSayilari = new JObject();
                _hbDuzenlenecekAsama = "PazarApi kayıtlarını ekleme";
                // One connection serves every per-product lookup. HbPazarApiKaydiAsync awaits its
                // queries one after another on it, so they never overlap.
                using (var conn = new SQLiteConnection(sqliteConnectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    int sayac = 0;
                    foreach (var kv in urunler)
                    {
                        // The entries in kaynak are the same objects held in bizimSkular. Setting
                        // pazarapi_kaydi on them changes the array that is placed in the report
                        // under tedarikciler.
                        bool bizimMi = bizimSkular.TryGetValue(kv.Key, out JArray kaynak);
                        if (bizimMi)
                        {
                            bizim++;
                            foreach (var k in kaynak)
                            {
                                string ted = (string)k["tedarikci"] ?? "";
                                // The count goes up once per supplier entry. A SKU produced by two
                                // suppliers counts for both, so the per-supplier totals can add up
                                // to more than bizim.
                                tedarikciSayilari[ted] = ((int?)tedarikciSayilari[ted] ?? 0) + 1;
                                try
                                {
                                    k["pazarapi_kaydi"] = await HbPazarApiKaydiAsync(
                                        conn, compositeMagaza, ted, (string)k["ana_urun_kodu"]).ConfigureAwait(false);
                                }
                                catch (Exception kayitEx)
                                {
                                    // A failed lookup is stored on that entry as text, and the
                                    // loop goes on with the next supplier and product.
                                    k["pazarapi_kaydi_hatasi"] = kayitEx.Message;
                                }
                            }
                        }

                        liste.Add(new JObject
                        {
                            ["merchantSku"] = kv.Key,
                            ["pazarapi_urunu"] = bizimMi,
                            ["tedarikciler"] = bizimMi ? kaynak : new JArray(),
                            ["gorev_acik"] = gorevli.Contains(kv.Key),
                            ["hb"] = kv.Value,
                        });

                        // Progress is logged every 500 products; for example, with 1200 products
                        // it is logged at 500 and 1000.
                        if (++sayac % 500 == 0) yaz($"PazarApi kayıtları ekleniyor: {sayac} / {urunler.Count}");
                    }
                }

                // The report holds the totals, the per-supplier counts, every product with its raw
                // Hepsiburada object, and the first raw page of each pass.
                var rapor = new JObject
                {
                    ["magaza"] = magazaAdi,
                    ["merchantId"] = merchantId,
                    ["bagli_tedarikciler"] = new JArray(tedarikciler),
                    ["tarih"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["liste_tam_okundu"] = tamGeldi,
                    ["toplam"] = urunler.Count,
                    ["pazarapi_urunu_sayisi"] = bizim,
                    ["tedarikci_bazinda"] = tedarikciSayilari,
                    ["urunler"] = liste,
                    ["ham_sayfa_ornekleri"] = ornekSayfalar, // çözümlenemeyen şemada tanı için ilk sayfa olduğu gibi
                };
                // The name carries the local time to the minute with hyphens in the time. Any
                // character that is invalid in file names, including one in the store name,
                // becomes '_', so "A/B" becomes "A_B".
                string dosya = "HB - " + magazaAdi + " - duzenlenmesi gerekenler - " +
                               DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture) + ".json";
                foreach (char c in Path.GetInvalidFileNameChars()) dosya = dosya.Replace(c, '_');
                string tam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), dosya);
                // The file is written as UTF-8 without a byte-order mark. A second run within the
                // same minute for the same store overwrites it.
                File.WriteAllText(tam, rapor.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));

                yaz($"Bitti: {urunler.Count.ToString(CultureInfo.InvariantCulture)} ürün \"Eksik bilgi\" durumunda; " +
                    $"{bizim.ToString(CultureInfo.InvariantCulture)} tanesi PazarApi'nin gönderdiği ürün" +
                    (tamGeldi ? "" : " — UYARI: liste tam okunamadı, eksik olabilir") + $". Dosya: {tam}");
                // Explorer opens with the file selected. Any failure here is ignored, because the
                // report is already on disk.
                try { Process.Start("explorer.exe", "/select,\"" + tam + "\""); } catch { }
            }
            catch (Exception ex)
            {
                // The exception text goes through GunlukMaskesi.Maskele before it is shown. Any
                // error not caught inside the loops ends the run with no report written.
                yaz($"Hata: {Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message)}");
            }
        }

        /// <summary>
        /// HB'nin bir `products-by-merchant-and-status` ucunu TÜM sayfalarıyla okur; (ürünler, ilk_sayfa, tam) döner.
        /// </summary>
        private async Task<Tuple<List<JObject>, JToken, bool>> HbDurumaGoreUrunleriOkuAsync(
            string hbBaseUrl, string merchantId, string servisAnahtari, string durum, bool gorev, Action<string> yaz)
        {
            // Products from every page are collected here. Every early return hands back the
            // partial list and the first page together with the completeness flag.
            var urunler = new List<JObject>();
            JToken ilkSayfa = null;
            bool tam = true;

            // The client is built from the merchant id and key and is disposed once the paging
            // ends.
            using (var client = CreateHbClient(merchantId, servisAnahtari))
            {
                // Paging is capped at 2000 pages; at 100 per page that is at most 200,000 products
                // before the list is reported as incomplete.
                for (int sayfa = 0; sayfa < 2000; sayfa++)
                {
                    // Pages are zero-based. The page size of 100 must stay equal to the short-page
                    // check further down, or the end of the list would be detected wrongly.
                    string url = hbBaseUrl.TrimEnd('/')
                        + "/product/api/products/products-by-merchant-and-status"
                        + "?merchantId=" + Uri.EscapeDataString(merchantId)
                        + "&productStatus=" + Uri.EscapeDataString(durum)
                        + "&page=" + sayfa.ToString(CultureInfo.InvariantCulture)
                        + "&size=" + 100.ToString(CultureInfo.InvariantCulture)
                        + "&taskStatus=" + (gorev ? "true" : "false");

                    string govde = null;
                    bool basarili = false;
                    // Each page gets up to four attempts. A success breaks out of the loop at once
                    // and skips the wait.
                    for (int deneme = 0; deneme < 4 && !basarili; deneme++)
                    {
                        try
                        {
                            using (var yanit = await client.GetAsync(url).ConfigureAwait(false))
                            {
                                govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (yanit.IsSuccessStatusCode) { basarili = true; break; }
                                int kod = (int)yanit.StatusCode;
                                // An authorization failure stops the whole read at once with the
                                // list marked incomplete, without retrying.
                                if (kod == 401 || kod == 403)
                                {
                                    yaz("Hepsiburada yetki vermedi (HTTP " + kod + "); mağazanın servis anahtarını kontrol edin.");
                                    return Tuple.Create(urunler, ilkSayfa, false);
                                }
                                // A 404 after the first page is taken as the end of the list, and
                                // the read counts as complete. A 404 on page 0 falls through to
                                // the error branch below.
                                if (kod == 404 && sayfa > 0)
                                    return Tuple.Create(urunler, ilkSayfa, tam);
                                // 429 / 5xx: bekleyip tekrar denenir.
                                if (kod != 429 && kod < 500)
                                {
                                    // Any other client error, except 429, ends the read as
                                    // incomplete and logs at most 300 characters of the body.
                                    yaz("Sayfa " + sayfa + " okunamadı (HTTP " + kod + "): " + TrimForLog(govde, 300));
                                    return Tuple.Create(urunler, ilkSayfa, false);
                                }
                            }
                        }
                        catch (Exception ex) { govde = ex.Message; }

                        // Both 429/5xx responses and thrown exceptions reach this wait. It happens
                        // only after attempts 0, 1 and 2, with a delay taken from HbBeklemeSuresi
                        // for that attempt number.
                        if (deneme < 3) await Task.Delay(HbBeklemeSuresi(deneme)).ConfigureAwait(false);
                    }
                    if (!basarili)
                    {
                        // After four failures, govde holds the last response body or the last
                        // exception message.
                        yaz("Sayfa " + sayfa + " 4 denemede okunamadı: " + TrimForLog(govde, 300));
                        return Tuple.Create(urunler, ilkSayfa, false);
                    }

                    JToken kok;
                    // A body that is not JSON ends the read as incomplete instead of skipping the
                    // page.
                    try { kok = JToken.Parse(govde); }
                    catch { yaz("Sayfa " + sayfa + " çözümlenemedi."); return Tuple.Create(urunler, ilkSayfa, false); }
                    // Only the first page that parses is kept raw, for diagnosing a response shape
                    // that HbUrunNesneleriniTopla cannot pick apart.
                    if (ilkSayfa == null) ilkSayfa = kok;

                    var sayfadaki = new List<JObject>();
                    HbUrunNesneleriniTopla(kok, sayfadaki);
                    urunler.AddRange(sayfadaki);
                    yaz((gorev ? "Görevli liste" : "Liste") + " sayfa " + (sayfa + 1) + ": " + sayfadaki.Count +
                        " ürün (toplam " + urunler.Count + ")");
                    // A page with fewer than 100 items is taken as the last one. For example, 250
                    // products come as 100, 100 and 50 and the read stops after the third page.
                    // With exactly 200, the third page returns 0 items or a 404 and the read ends
                    // as complete.
                    if (sayfadaki.Count < 100) return Tuple.Create(urunler, ilkSayfa, tam);
                    // The read pauses 400 ms between pages.
                    await Task.Delay(400).ConfigureAwait(false);
                    govde = null;
                }
            }

            yaz("Sayfa sınırına ulaşıldı; liste eksik olabilir.");
            return Tuple.Create(urunler, ilkSayfa, false);
        }

        /// <summary>
        /// Tedarikçinin ürün kodlarından PazarApi'nin bu mağazaya üreteceği HB SKU'larının haritasını çıkarır
        /// (SKU → ana ürün kodu).
        /// </summary>
        private async Task<Dictionary<string, string>> HbHizliSkuHaritasiAsync(
            string sqliteConnectionString, string hepsiburadaConnStr, string compositeMagaza, string tedarikci)
        {
            // The map goes from SKU to main code, ignoring case, and the first code to produce a
            // SKU keeps it.
            var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string ted = (tedarikci ?? String.Empty).Trim();

            HbCodeTransformSettings ayar = await LoadHbCodeTransformSettingsAsync(
                sqliteConnectionString, hepsiburadaConnStr, compositeMagaza, ted).ConfigureAwait(false);

            var yeniKodlar = new Dictionary<string, string>(StringComparer.Ordinal);
            // When a random barcode type is set, SKUs come from the stored yeni_urun_kodlari
            // mapping, and the prefix/suffix settings are ignored.
            bool rastgele = !String.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
            if (rastgele)
            {
                // This reads the Hepsiburada database on its own connection. On error it yields
                // one row holding only okuma_hatasi, which has no urun_kodu and is skipped by the
                // check below.
                foreach (var y in await HbSatirlariAyriBaglantiylaAsync(
                             hepsiburadaConnStr,
                             "SELECT urun_kodu, yeni_urun_kodu FROM yeni_urun_kodlari WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t",
                             new Dictionary<string, object> { ["@m"] = compositeMagaza, ["@t"] = ted }).ConfigureAwait(false))
                {
                    string anaKod = y["urun_kodu"]?.ToString();
                    string yeniKod = y["yeni_urun_kodu"]?.ToString()?.Trim();
                    // Keys here are case-sensitive, and only the first mapping per main code is
                    // kept.
                    if (!String.IsNullOrEmpty(anaKod) && !String.IsNullOrWhiteSpace(yeniKod) && !yeniKodlar.ContainsKey(anaKod))
                        yeniKodlar[anaKod] = yeniKod;
                }
            }

            // Rastgele kod eşlemesi ya da ön/arka kod ile SKU türetilir.
            Func<string, string> uygula = kod =>
            {
                // In random mode a code with no stored mapping is returned as it is. Otherwise
                // prefix and suffix wrap the trimmed code: OnKod "HB-" and ArkaKod "-X" turn "123"
                // into "HB-123-X".
                kod = (kod ?? String.Empty).Trim();
                if (kod.Length == 0) return kod;
                if (rastgele) return yeniKodlar.TryGetValue(kod, out string yk) ? yk : kod;
                if (!String.IsNullOrWhiteSpace(ayar.OnKod) || !String.IsNullOrWhiteSpace(ayar.ArkaKod))
                    return (ayar.OnKod ?? String.Empty) + kod + (ayar.ArkaKod ?? String.Empty);
                return kod;
            };

            using (var conn = new SQLiteConnection(sqliteConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // These are the variant barcodes already matched for this store and supplier,
                // compared exactly and not trimmed.
                var eslesenBarkodlar = new HashSet<string>(StringComparer.Ordinal);
                foreach (var e in await HbSatirlariOkuAsync(conn,
                    "SELECT varyant_barkod FROM varyant_eslestirme WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t",
                    new Dictionary<string, object> { ["@m"] = compositeMagaza, ["@t"] = ted }).ConfigureAwait(false))
                {
                    string b = e["varyant_barkod"]?.ToString();
                    if (b != null) eslesenBarkodlar.Add(b);
                }

                // Yalnız eşleştirilmiş varyant barkodları, ana ürün koduna göre toplanır.
                var urunVaryantlari = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                // The variant table is read only if at least one barcode has been matched.
                if (eslesenBarkodlar.Count > 0)
                {
                    foreach (var u in await HbSatirlariOkuAsync(conn,
                        "SELECT urun_kodu, varyant_barkod FROM urun_varyantlari WHERE kaynak_adi=@t",
                        new Dictionary<string, object> { ["@t"] = ted }).ConfigureAwait(false))
                    {
                        string anaKod = u["urun_kodu"]?.ToString();
                        string vb = u["varyant_barkod"]?.ToString();
                        // The barcode must match a stored one exactly before trimming; only the
                        // trimmed form is kept.
                        if (anaKod == null || vb == null || !eslesenBarkodlar.Contains(vb)) continue;
                        string temiz = vb.Trim();
                        if (temiz.Length == 0) continue;
                        if (!urunVaryantlari.TryGetValue(anaKod, out List<string> liste))
                            urunVaryantlari[anaKod] = liste = new List<string>();
                        liste.Add(temiz);
                    }
                }

                foreach (var r in await HbSatirlariOkuAsync(conn,
                    "SELECT urun_kodu FROM urun_tablosu WHERE kaynak_adi=@t",
                    new Dictionary<string, object> { ["@t"] = ted }).ConfigureAwait(false))
                {
                    string anaKod = r["urun_kodu"]?.ToString()?.Trim();
                    if (String.IsNullOrWhiteSpace(anaKod)) continue;

                    // Eşleştirilmiş varyantı olan ürün için varyant kodları, diğer ürünler için ana kodun kendisi.
                    if (urunVaryantlari.TryGetValue(anaKod, out List<string> vs) && vs.Count > 0)
                    {
                        foreach (string vb in vs)
                        {
                            // Variant barcodes go through the same transform only when
                            // VaryantBarkodDegistir is set; otherwise they are used as they are.
                            string kod = ayar.VaryantBarkodDegistir ? uygula(vb) : vb;
                            if (!String.IsNullOrWhiteSpace(kod) && !sonuc.ContainsKey(kod)) sonuc.Add(kod, anaKod);
                        }
                        // A product with matched variants contributes only its variant SKUs; its
                        // own main code is not added.
                        continue;
                    }

                    // A product with no matched variants contributes its transformed main code.
                    string sku = uygula(anaKod);
                    if (!String.IsNullOrWhiteSpace(sku) && !sonuc.ContainsKey(sku)) sonuc.Add(sku, anaKod);
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Ayrı bir bağlantı açıp satırları okur; hata olursa hatayı tek satırlık bir dizi olarak döner.
        /// </summary>
        private static async Task<JArray> HbSatirlariAyriBaglantiylaAsync(
            string baglanti, string sql, Dictionary<string, object> parametreler)
        {
            try
            {
                // The connection is opened inside the try, so failures to open and to query both
                // become the one-row error result.
                using (var conn = new SQLiteConnection(baglanti))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    return await HbSatirlariOkuAsync(conn, sql, parametreler).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The error comes back as data and is not thrown, so callers must skip a row that
                // has no expected columns.
                return new JArray { new JObject { ["okuma_hatasi"] = ex.Message } };
            }
        }

        /// <summary>
        /// Tek bir ana ürünün PazarApi kaydı (ürün, varyantlar, eşleştirmeler) — aynı bağlantıdan, sıralı okunur.
        /// </summary>
        private static async Task<JObject> HbPazarApiKaydiAsync(
            SQLiteConnection conn, string magaza, string tedarikci, string anaKod)
        {
            var sonuc = new JObject();
            // A blank main code returns an empty object without running any query.
            if (String.IsNullOrWhiteSpace(anaKod)) return sonuc;

            // This takes the newest row for the code and supplier by rowid; the product value is
            // null when none exists.
            JArray urunleri = await HbSatirlariOkuAsync(conn,
                "SELECT * FROM urun_tablosu WHERE urun_kodu = @k AND kaynak_adi = @t ORDER BY rowid DESC LIMIT 1",
                new Dictionary<string, object> { ["@k"] = anaKod, ["@t"] = tedarikci }).ConfigureAwait(false);
            JObject urunSatiri = urunleri.Count > 0 ? (JObject)urunleri[0] : null;
            sonuc["urun"] = urunSatiri;

            // At most 100 variant rows are included.
            sonuc["varyantlar"] = await HbSatirlariOkuAsync(conn,
                "SELECT * FROM urun_varyantlari WHERE urun_kodu = @k AND kaynak_adi = @t LIMIT 100",
                new Dictionary<string, object> { ["@k"] = anaKod, ["@t"] = tedarikci }).ConfigureAwait(false);
            // This returns the store's match rows whose barcode belongs to one of this product's
            // variants, capped at 100.
            sonuc["varyant_eslestirme"] = await HbSatirlariOkuAsync(conn,
                "SELECT ve.* FROM varyant_eslestirme ve\n" +
                "WHERE ve.platform = 'Hepsiburada' AND ve.magaza = @m AND ve.tedarikci = @t\n" +
                "  AND ve.varyant_barkod IN (SELECT varyant_barkod FROM urun_varyantlari WHERE urun_kodu = @k AND kaynak_adi = @t) LIMIT 100",
                new Dictionary<string, object> { ["@m"] = magaza, ["@t"] = tedarikci, ["@k"] = anaKod }).ConfigureAwait(false);

            string kategoriYolu = urunSatiri?["kategori_yolu"]?.ToString();
            // The category mapping is looked up only when the product row has a category path, and
            // it is matched on the trimmed path.
            if (!String.IsNullOrWhiteSpace(kategoriYolu))
            {
                JArray katEs = await HbSatirlariOkuAsync(conn,
                    "SELECT * FROM kategori_eslestirme WHERE platform = 'Hepsiburada' AND magaza = @m AND tedarikci = @t AND sizin_kategoriniz = @y LIMIT 1",
                    new Dictionary<string, object> { ["@m"] = magaza, ["@t"] = tedarikci, ["@y"] = kategoriYolu.Trim() }).ConfigureAwait(false);
                JObject katSatiri = katEs.Count > 0 ? (JObject)katEs[0] : null;
                sonuc["kategori_eslestirme"] = katSatiri;
                // Attribute rows are read only when the mapping row has an id.
                if (katSatiri?["id"] != null)
                    sonuc["kategori_ozellikleri"] = await HbSatirlariOkuAsync(conn,
                        "SELECT * FROM kategori_eslestirme_detay WHERE eslestirme_id = @e",
                        new Dictionary<string, object> { ["@e"] = katSatiri["id"].ToString() }).ConfigureAwait(false);
            }

            return sonuc;
        }
    }
}
