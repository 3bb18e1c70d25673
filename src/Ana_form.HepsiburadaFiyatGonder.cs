/*
 * Uploads price updates for one store's supplier products to the Hepsiburada price-upload endpoint
 * in batches. GetHepsiburadaPriceAsync first checks the credentials with a one-item product
 * request. It then reads the store's code-change rule and the supplier's products from the local
 * SQLite database, splits each product into its variants and maps each one to the code to send.
 * The local function GonderFiyatBatch applies the first matching price rule, serialises the shared
 * currentBatch list to JSON, uploads it through HbYuklemeKapisi and empties the list. Progress and
 * errors go to richTextBox1 through UIThreadHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Globalization; 
using System.Security.Cryptography; 
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Runs the whole price push for one store and supplier; the local functions at the end
        /// share its locals, so the code rule read below must be loaded before any code is mapped.
        /// </summary>
        public async Task GetHepsiburadaPriceAsync(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            try
            {
                using (var pingClient = new HttpClient())
                {
                    // Basic authentication takes base64 of "merchantId:key" with both parts
                    // trimmed, so stray spaces in the stored credentials do not break the login.
                    string c = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim()));
                    pingClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", c);
                    pingClient.DefaultRequestHeaders.Add("User-Agent", "pazarapi_dev");
                    pingClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    var pingResp = await pingClient
                        .GetAsync("https://mpop.hepsiburada.com/product/api/products?page=0&size=1")
                        .ConfigureAwait(false);

                    // Only 401 and 403 stop the run for this store; any other status, including
                    // server errors, falls through and the prices are still sent.
                    if (pingResp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                        pingResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[HATA] Mağaza API bilgileri geçersiz veya pasif (HTTP {(int)pingResp.StatusCode}). {magazaAdi} atlanıyor...\r\n-----------------------------------------\r\n");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A network failure during the check is logged as a warning and the upload goes
                // ahead anyway.
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[UYARI] API kontrolü sırasında ağ hatası. İşleme devam ediliyor... Hata: {ex.Message}\r\n");
            }

            StringBuilder logBuilder = new StringBuilder();
            // Stored rules are keyed by this exact text. For example, magazaAdi "Shop" and
            // merchantId "42" give "[Shop, 42]", and the SQL lookups only match rows whose magaza
            // column is that string.
            string compositeMagaza = "[" + magazaAdi?.Trim() + ", " + merchantId?.Trim() + "]";
            // WAL mode with a busy timeout makes a reader wait up to 15 s, or 60 s for the second
            // database, when another writer holds a lock, instead of failing at once.
            string sqliteConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string hbConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";
            logBuilder.AppendLine($"[Hepsiburada] [FİYAT GÜNCELLEME] Mağaza: {magazaAdi} (ID: {merchantId})");
            logBuilder.AppendLine($"   -> Tedarikçi: {tedarikci}");
            UIThreadHelper.AppendTextSafe(richTextBox1, logBuilder.ToString());
            logBuilder.Clear();

            string onKod = "", arkaKod = "";
            // A blank or null rastgeleTip means no stored replacement codes are used. Any
            // non-blank value switches KaynakKodlariniGetir to the lookup in hepsiburada.sqlite.
            string rastgeleTip = null; // null/bos = none
            bool varyantKodDegissin = false;
            using (SQLiteConnection connOz = new SQLiteConnection(sqliteConnStr))
            {
                connOz.Open();
                string ozSql = @"
SELECT on_kod,
       arka_kod,
       rastgele_barkod_tipi,
       varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @magaza
  AND tedarikci = @tedarikci
LIMIT 1";
                using (SQLiteCommand cmdOz = new SQLiteCommand(ozSql, connOz))
                {
                    cmdOz.Parameters.AddWithValue("@magaza", compositeMagaza);
                    cmdOz.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                    using (SQLiteDataReader reOz = cmdOz.ExecuteReader())
                    {
                        if (reOz.Read())
                        {
                            onKod = reOz["on_kod"]?.ToString()?.Trim() ?? "";
                            arkaKod = reOz["arka_kod"]?.ToString()?.Trim() ?? "";
                            rastgeleTip = reOz["rastgele_barkod_tipi"]?.ToString();
                            string vD = reOz["varyant_barkod_degistir"]?.ToString();
                            // Variant barcodes are rewritten only when the setting equals Evet,
                            // ignoring case. Any other value, or no rule row, leaves them as they
                            // are.
                            varyantKodDegissin = !string.IsNullOrWhiteSpace(vD) && vD.Equals("Evet", StringComparison.OrdinalIgnoreCase);
                        }
                        // Kural kaydi yoksa kodlar degismeden kalir.
                    }
                }
            }

            var icEsyaListesi = new List<(string urunKodu, decimal fiyat, string kategoriYolu, string marka)>();
            using (var connKod = new SQLiteConnection(sqliteConnStr))
            {
                connKod.Open();
                string sqlKod = @"
SELECT urun_kodu, fiyat, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @tedarikci";
                using (var cmdKod = new SQLiteCommand(sqlKod, connKod))
                {
                    cmdKod.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                    using (var readerKod = cmdKod.ExecuteReader())
                    {
                        CultureInfo inv = CultureInfo.InvariantCulture;
                        while (readerKod.Read())
                        {
                            string oldCodeKod = readerKod["urun_kodu"]?.ToString()?.Trim();
                            string fiyatKod = readerKod["fiyat"]?.ToString()?.Trim();
                            string katKod = readerKod["kategori_yolu"]?.ToString()?.Trim() ?? string.Empty;
                            string markaKod = readerKod["marka"]?.ToString()?.Trim() ?? string.Empty;
                            if (string.IsNullOrEmpty(oldCodeKod) || string.IsNullOrEmpty(fiyatKod)) continue;
                            // Rows with an empty code or price are skipped entirely. A price that
                            // does not parse becomes 0 and is later dropped by GonderFiyatBatch.
                            // Parsing uses the invariant culture, so "1,234.50" reads as 1234.50.
                            if (!decimal.TryParse(fiyatKod, NumberStyles.Any, inv, out decimal pKod)) pKod = 0m;
                            icEsyaListesi.Add((oldCodeKod, pKod, katKod, markaKod));
                        }
                    }
                }
            }

            // With no products for this supplier, nothing is uploaded and no batch is logged.
            if (icEsyaListesi.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "   -> Ürün bulunamadı.\r\n");
                return;
            }

            // Counts uploaded batches for the log labels. It is raised only after an upload
            // attempt, so a batch whose every entry was dropped gets no number.
            int batchIndex = 0;

            // BOM'suz UTF-8
            var utf8NoBomFiyat = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            var currentBatch = new List<(string urunKodu, decimal fiyat, string kategoriYolu, string marka)>();
            using (var connOl = new SQLiteConnection(sqliteConnStr))
            {
                connOl.Open();
                foreach (var olUrun in icEsyaListesi)
                {
                    // Varyant varsa her varyant ayri kayit, yoksa urun satiri.
                    bool hasVariant = false;
                    // Each product runs one variant query on the shared connection. Every variant
                    // row becomes its own price entry, with its own price, that inherits the
                    // parent's category and brand for the rule lookup.
                    using (var cmdVar = new SQLiteCommand(@"
SELECT varyant_barkod, varyant_fiyat
FROM urun_varyantlari
WHERE urun_kodu  = @kod
  AND kaynak_adi = @tedarikci", connOl))
                    {
                        cmdVar.Parameters.AddWithValue("@kod", olUrun.urunKodu);
                        cmdVar.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                        using (var drVar = cmdVar.ExecuteReader())
                        {
                            while (drVar.Read())
                            {
                                hasVariant = true;
                                string vbarkod = drVar["varyant_barkod"]?.ToString()?.Trim();
                                // An empty variant barcode falls back to the parent product code.
                                if (string.IsNullOrWhiteSpace(vbarkod)) vbarkod = olUrun.urunKodu;
                                if (!decimal.TryParse(drVar["varyant_fiyat"]?.ToString()?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vfiyat)) vfiyat = 0m;
                                string vkod = varyantKodDegissin ? KaynakKodlariniGetir(vbarkod) : vbarkod;
                                currentBatch.Add((vkod, vfiyat, olUrun.kategoriYolu, olUrun.marka));
                                if (currentBatch.Count >= HbPartiBoyutu)
                                {
                                    // GonderFiyatBatch clears currentBatch itself. Filling
                                    // continues in the same list, and each full batch is followed
                                    // by a 5 s pause.
                                    await GonderFiyatBatch(currentBatch, true);
                                }
                            }
                        }
                    }
                    // Products without variants always go through the code rule, while variant
                    // barcodes do so only when varyantKodDegissin is set.
                    if (!hasVariant)
                    {
                        string k = KaynakKodlariniGetir(olUrun.urunKodu);
                        currentBatch.Add((k, olUrun.fiyat, olUrun.kategoriYolu, olUrun.marka));
                        if (currentBatch.Count >= HbPartiBoyutu)
                        {
                            await GonderFiyatBatch(currentBatch, true);
                        }
                    }
                }
            }

            // The final partial batch is sent without the trailing pause.
            if (currentBatch.Count > 0)
            {
                await GonderFiyatBatch(currentBatch, false);
            }

            // ================================================================
            // YARDIMCI: Kayitli yeni urun kodunu getir
            // ================================================================
            string YeniKodGetir(string oldCode)
            {
                // Opens a fresh connection to hepsiburada.sqlite for every lookup, so each code
                // mapped in stored-code mode costs one open and one query.
                using (var connYeni = new SQLiteConnection(hbConnStr))
                {
                    connYeni.Open();
                    using (var cmdYeni = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @magaza
  AND tedarikci = @tedarikci
  AND urun_kodu = @old
LIMIT 1", connYeni))
                    {
                        cmdYeni.Parameters.AddWithValue("@magaza", compositeMagaza);
                        cmdYeni.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                        cmdYeni.Parameters.AddWithValue("@old", oldCode ?? string.Empty);
                        string yeniKod = cmdYeni.ExecuteScalar()?.ToString()?.Trim();
                        // A missing or blank stored code returns null, and the caller then keeps
                        // the original code.
                        return string.IsNullOrWhiteSpace(yeniKod) ? null : yeniKod;
                    }
                }
            }

            // ================================================================
            // YARDIMCI: Kod Degistir kuralina gore gonderilecek kodu belirle
            // ================================================================
            string KaynakKodlariniGetir(string baseCode)
            {
                // Stored replacement codes take priority over prefix and suffix. When rastgeleTip
                // is set, onKod and arkaKod are ignored.
                if (!string.IsNullOrWhiteSpace(rastgeleTip))
                {
                    return YeniKodGetir(baseCode) ?? baseCode;
                }
                if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                {
                    // For example, onKod "HB-", arkaKod "-X" and base "123" give "HB-123-X". A
                    // rule with only one of the two still applies that one.
                    return onKod + baseCode + arkaKod;
                }
                return baseCode;
            }

            // ================================================================
            // YARDIMCI: Fiyat partisini gönder
            // ================================================================
            async Task GonderFiyatBatch(
                List<(string urunKodu, decimal fiyat, string kategoriYolu, string marka)> batch,
                bool waitAfter)
            {
                // Each call opens its own database connection, so price rules are read fresh for
                // every batch.
                if (batch.Count == 0) return;

                // Öncelik: kategori, marka, aralıklı, sabit fiyat kuralı.
                var icEsyaDizi = new List<(string merchantSku, string price)>();
                using (var connFiyat = new SQLiteConnection(sqliteConnStr))
                {
                    connFiyat.Open();
                    foreach (var b in batch)
                    {
                        // A zero price bypasses every price rule and is left out of the upload.
                        if (b.fiyat == 0m) { continue; }
                        // The rules are tried in this order: category, brand, ranged, fixed. The
                        // first non-null result wins. If all four return null, the entry is left
                        // out of the upload.
                        var r = await GetAdjustedPriceAsync(connFiyat, "Hepsiburada", compositeMagaza, tedarikci.Trim(), "kategori", b.kategoriYolu, b.fiyat)
                             ?? await GetAdjustedPriceAsync(connFiyat, "Hepsiburada", compositeMagaza, tedarikci.Trim(), "marka", b.marka, b.fiyat)
                             ?? await GetAdjustedPriceAsync(connFiyat, "Hepsiburada", compositeMagaza, tedarikci.Trim(), "tip", "Aralıklı", b.fiyat)
                             ?? await GetAdjustedPriceAsync(connFiyat, "Hepsiburada", compositeMagaza, tedarikci.Trim(), "tip", "Sabit", b.fiyat);

                        if (r.HasValue)
                        {
                            var prTr = CultureInfo.GetCultureInfo("tr-TR");
                            // The price is written with two decimals in Turkish format, so 1234.5
                            // becomes "1234,50" with a comma separator and no grouping.
                            icEsyaDizi.Add((b.urunKodu, r.Value.ToString("F2", prTr)));
                        }
                    }
                } // connFiyat kapandı

                // When every entry was dropped, the batch is cleared without an upload, a log line
                // or a pause.
                if (icEsyaDizi.Count == 0) { batch.Clear(); return; }

                string jsonString = JsonConvert.SerializeObject(
                icEsyaDizi.Select(x => new { merchantSku = x.merchantSku, price = x.price }).ToList(),
                Newtonsoft.Json.Formatting.Indented);
                // merchantSku'yu büyük harfe zorla — Türkçe kültürle ('i' -> 'İ').
                jsonString = System.Text.RegularExpressions.Regex.Replace(
                    jsonString, "(?<=\"merchantSku\":\\s*\")(.*?)(?=\")",
                    m => m.Value.ToUpper(new CultureInfo("tr-TR")));

                // The body is encoded as UTF-8 without a byte-order mark.
                byte[] jsonBytesFiyat = utf8NoBomFiyat.GetBytes(jsonString);
                // The callback passed here prefixes HbYuklemeKapisi's progress messages with the
                // current batch number before writing them to the log.
                var cevapFiyat = await HbYuklemeKapisi.GonderAsync(merchantId, servisAnahtari, "price-uploads", jsonBytesFiyat,
                    m => UIThreadHelper.AppendTextSafe(richTextBox1, $"[BATCH {batchIndex + 1}] [BEKLE] {m}\r\n"), CancellationToken.None);
                // Any 2xx code counts as success and the response body is logged. Otherwise the
                // error text is logged and the run moves on to the next batch without retrying.
                if (cevapFiyat.Kod >= 200 && cevapFiyat.Kod < 300)
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[BATCH {batchIndex + 1}] [OK] {icEsyaDizi.Count} kayıt gönderildi. {cevapFiyat.Govde}\r\n");
                else
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[BATCH {batchIndex + 1}] [HATA] Parti gönderilemedi: {cevapFiyat.Hata}\r\n");

                batchIndex++;
                batch.Clear();

                if (waitAfter)
                {
                    // batchIndex has already been incremented, so this label matches the batch
                    // that was just sent.
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[BATCH {batchIndex}] 5 sn bekleniyor...\r\n");
                    await Task.Delay(5000);
                }
            }
        }
    }
}
