/*
 * Sends a chosen dispatch day for every product of one supplier to the Hepsiburada listing
 * service. It first reads the code-change settings for the store and supplier from
 * opencartdb.sqlite. It then gathers the supplier's product codes and their variant barcodes,
 * optionally rewriting each one. Finally it posts the codes as JSON, 1000 per request, to the
 * shipping-info-uploads endpoint and logs every step to richTextBox1. The two local functions at
 * the end read the settings variables filled in step 1, so they are only called after that step
 * has run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Errors from a request are logged rather than thrown, and the loop moves on to the next
        /// batch. Each batch is followed by a 20-second wait, so N batches take at least 20·N
        /// seconds.
        /// </summary>
        private async Task HepsiburadaDispatchGuncellemeKonfigi(
            string magazaAdi, string merchantId,
            string tedarikci,
            int dispatchTime,
            string servisAnahtari)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"[Hepsiburada] [Kargo Günü Güncelleme] Mağaza: {magazaAdi} (ID: {merchantId})");
            sb.AppendLine($"   -> Tedarikçi: {tedarikci} | Seçilen Gün: {dispatchTime}");
            UIThreadHelper.AppendTextSafe(richTextBox1, sb.ToString());
            sb.Clear();

            // ---------------------------------------------------------
            // 1. VERİTABANINDAN KARGO GÜNÜ İÇİN İLGİLİ ÖN/ARKA KODLARI ÇEK
            // ---------------------------------------------------------
            string onKod = "", arkaKod = "";

            // Store matching is by exact text, so a settings or code row is found only if its
            // magaza column holds this exact form. For example, "Store " and "123" give "[Store,
            // 123]".
            string compositeMagaza = $"[{magazaAdi?.Trim()}, {merchantId?.Trim()}]";
            // connStr serves both the settings table and the product tables. hbConnStr is used
            // only by the replacement-code lookup. BusyTimeout makes SQLite wait up to 15 s or 60
            // s for a lock before failing.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string hbConnStr = "Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;";

            string rastgeleTip = null;
            bool varyantBarkodDegistir = false;

            using (var connSet = new SQLiteConnection(connStr))
            {
                connSet.Open();
                using (var cmdSet = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @mag
  AND tedarikci = @ted
LIMIT 1", connSet))
                {
                    cmdSet.Parameters.AddWithValue("@mag", compositeMagaza);
                    cmdSet.Parameters.AddWithValue("@ted", tedarikci?.Trim() ?? string.Empty);

                    using (var r = cmdSet.ExecuteReader())
                    {
                        // Only the first matching row is read. With no row, onKod and arkaKod stay
                        // empty, rastgeleTip stays null and varyantBarkodDegistir stays false, so
                        // every code is sent unchanged.
                        if (r.Read())
                        {
                            onKod = r["on_kod"]?.ToString()?.Trim() ?? "";
                            arkaKod = r["arka_kod"]?.ToString()?.Trim() ?? "";
                            rastgeleTip = r["rastgele_barkod_tipi"]?.ToString();

                            string varSet = r["varyant_barkod_degistir"]?.ToString();
                            // Only the text "Evet", in any letter case, turns on the rewriting of
                            // variant barcodes. Any other value, or null, leaves variant barcodes
                            // as stored.
                            varyantBarkodDegistir = !string.IsNullOrWhiteSpace(varSet) &&
                                                    varSet.Equals("Evet", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // 2. OPENCART DB'DEN TEDARİKÇİ AĞAÇ ÜRÜNLERİNİ VE VARYANTLARINI ÇEK
            // ---------------------------------------------------------
            var rootProducts = new List<string>();
            // Codes are trimmed and blank ones skipped, but duplicates are kept, so a repeated
            // product code is processed twice.
            using (var connOc = new SQLiteConnection(connStr))
            {
                connOc.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu
FROM urun_tablosu
WHERE kaynak_adi = @ted", connOc))
                {
                    cmd.Parameters.AddWithValue("@ted", tedarikci?.Trim() ?? string.Empty);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string p = rdr[0]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(p))
                            {
                                rootProducts.Add(p);
                            }
                        }
                    }
                }
            }

            var allSkus = new List<string>();
            // One open connection is reused for the variant query of every root product.
            using (var connOc = new SQLiteConnection(connStr))
            {
                connOc.Open();
                foreach (var baseCode in rootProducts)
                {
                    bool found = false;

                    // Varyantları çek
                    using (var cVar = new SQLiteCommand(@"
SELECT varyant_barkod
FROM urun_varyantlari
WHERE urun_kodu  = @urun
  AND kaynak_adi = @ted", connOc))
                    {
                        cVar.Parameters.AddWithValue("@urun", baseCode);
                        cVar.Parameters.AddWithValue("@ted", tedarikci?.Trim() ?? string.Empty);

                        using (var rVar = cVar.ExecuteReader())
                        {
                            while (rVar.Read())
                            {
                                found = true;
                                string v = rVar[0]?.ToString()?.Trim();
                                if (string.IsNullOrWhiteSpace(v))
                                {
                                    // A variant with a blank barcode falls back to its parent's
                                    // code. The parent code can therefore appear once for each
                                    // blank variant.
                                    v = baseCode;
                                }

                                // VARYANT DEĞİŞTİRME İÇİN KOD DEĞİŞTİRME KARARI
                                string finalMerchantSku = varyantBarkodDegistir ? ApplyCodeTransform(v) : v;
                                // When varyantBarkodDegistir is false, variant barcodes are added
                                // exactly as read, with no prefix, suffix or replacement.
                                allSkus.Add(finalMerchantSku);
                            }
                        }
                    }

                    // Eğer varyant yoksa, ürünün kendisi için kod değiştir
                    if (!found)
                    {
                        // A product with no variant rows is always passed through
                        // ApplyCodeTransform, whatever varyantBarkodDegistir says. If rastgeleTip
                        // is set, the replacement lookup wins and a missing entry keeps the code.
                        // Otherwise, when a prefix or suffix exists, "AB" + "123" + "X" gives
                        // "AB123X".
                        string finalMerchantSku = ApplyCodeTransform(baseCode);
                        allSkus.Add(finalMerchantSku);
                    }
                }
            }

            // Returns before any request or delay when the supplier has nothing to send.
            if (allSkus.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"   -> Bu tedarikçiye ait ürün veya varyant bulunamadı.\r\n");
                return;
            }

            // ---------------------------------------------------------
            // 3. SERVİSE GÖNDER (SHIPPING-INFO-UPLOADS)
            // ---------------------------------------------------------
            int batchSize = 1000;
            // For example, 2500 codes give Ceiling(2.5) = 3 batches holding 1000, 1000 and 500
            // codes.
            int totalBatches = (int)Math.Ceiling((double)allSkus.Count / batchSize);
            int batchIndex = 0;

            while (batchIndex < totalBatches)
            {
                // Each pass skips the codes already sent, so batch 2 covers indexes 1000 to 1999.
                var batch = allSkus.Skip(batchIndex * batchSize).Take(batchSize).ToList();

                // Payload oluştur
                var payload = batch
                    .Select(code => new
                    {
                        merchantId = merchantId,
                        merchantSku = code,
                        dispatchTime = dispatchTime
                    })
                    .ToList();

                string injson = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // Only the values of merchantSku are uppercased, using Turkish rules, so "i"
                // becomes "İ" and "ı" becomes "I". The lookbehind and lookahead leave the quotes
                // and the other fields untouched.
                injson = Regex.Replace(injson, @"(?<=""merchantSku"":\s*"")(.*?)(?="")", m =>
                     m.Value.ToUpper(new System.Globalization.CultureInfo("tr-TR")));

                sb.AppendLine($"Batch {batchIndex + 1}/{totalBatches} - Kayıt: {batch.Count}");
                sb.AppendLine("=== JSON PAYLOAD (Dispatch Time) ===");
                sb.AppendLine(injson);
                sb.AppendLine();
                UIThreadHelper.AppendTextSafe(richTextBox1, sb.ToString());
                sb.Clear();

                // merchantId is put into the path as given, without trimming, even though the
                // database lookups use its trimmed form.
                string urlO = HbListingKok + "/listings/merchantid/" + merchantId + "/shipping-info-uploads";
                // The Basic credential is the Base64 of the UTF-8 text
                // "merchantId:servisAnahtari".
                string authO = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId + ":" + servisAnahtari));

                // A new client is created for each batch. A request running past 30 seconds throws
                // and is handled by the catch below.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var request = new HttpRequestMessage(HttpMethod.Post, urlO))
                {
                    request.Content = new StringContent(injson, Encoding.UTF8, "application/json");
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authO);
                    request.Headers.Add("User-Agent", "normerex_dev");

                    try
                    {
                        // A non-success status is logged together with the response body, and the
                        // next batch is still sent.
                        var response = await client.SendAsync(request);
                        var content = await response.Content.ReadAsStringAsync();

                        if (!response.IsSuccessStatusCode)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[HATA] HB dispatch gönderimi başarısız (HTTP {(int)response.StatusCode} - {response.ReasonPhrase}).\r\n" +
                                $"Yanıt: {content}\r\n");
                        }
                        else
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[OK] HB dispatch gönderimi alındı. Yanıt: {content}\r\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            $"[HATA] HB dispatch gönderim isteğinde hata: {ex.Message}\r\n");
                    }
                }

                // This wait also runs after the last batch, adding 20 seconds to the end of every
                // run.
                await Task.Delay(20000);
                batchIndex++;
            }

            UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");

            // Finds the replacement code stored for this store, supplier and old code in
            // hepsiburada.sqlite. A new connection is opened on every call, so one connection is
            // made per SKU being transformed. It returns null when there is no row or the value is
            // blank.
            string yeni_rastgele_barkod(string oldCode)
            {
                using (var conn = new SQLiteConnection(hbConnStr))
                {
                    conn.Open();
                    using (var cmdKod = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform  = 'Hepsiburada'
  AND magaza    = @magaza
  AND tedarikci = @tedarikci
  AND urun_kodu = @old
LIMIT 1", conn))
                    {
                        cmdKod.Parameters.AddWithValue("@magaza", compositeMagaza); // composite
                        cmdKod.Parameters.AddWithValue("@tedarikci", tedarikci?.Trim() ?? string.Empty);
                        cmdKod.Parameters.AddWithValue("@old", oldCode ?? string.Empty);

                        // ExecuteScalar yields null when no row matches. The null-conditional
                        // calls carry that through to the null return value.
                        var result = cmdKod.ExecuteScalar()?.ToString()?.Trim();
                        return string.IsNullOrWhiteSpace(result) ? null : result;
                    }
                }
            }

            // Kod dönüştürme işleminin anlık olarak sadece akan JSON stringi içinde yapılması
            string ApplyCodeTransform(string baseCode)
            {
                // 1. Rastgele Barkod Varsa onu öncelikli uygula
                if (!string.IsNullOrWhiteSpace(rastgeleTip))
                    return yeni_rastgele_barkod(baseCode) ?? baseCode;

                // 2. Ön/Arka Kod Varsa birleştir
                if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                    return onKod + baseCode + arkaKod;

                // 3. Hiçbiri yoksa olduğu gibi (Hiçbir Değişiklik Kaydı Tutmuyoruz)
                return baseCode;
            }
        }
    }
}
