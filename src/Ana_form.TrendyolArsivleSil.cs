/*
 * Archives and then deletes a supplier's products in a Trendyol store, and also holds a sequential
 * per-supplier price-update runner and a single-instance opener for the product list window. The
 * archive/delete path starts at the dropdown click handler. It reads store and supplier data from
 * the clicked item's Tag, then moves off the UI thread to TrendyolArsivleVeSilAsync. That method
 * calls BuildJsonForTedarikciArchiveAndDeleteAsync, which pages the supplier's rows from the
 * SQLite product table and maps each row or variant to a marketplace barcode. It then sends
 * archive (PUT) and delete (DELETE) requests in chunks of 100. All progress and errors go to
 * richTextBox1 through UIThreadHelper.AppendTextSafe, so every method here can run off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Text.Json.Nodes;
using OfficeOpenXml;
using System.Runtime.CompilerServices;
using System.Reflection;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Runs price updates for one store's suppliers one after another, never in parallel.
        /// compositeValue is used only to look up the supplier list; merchantId, servisAnahtari and
        /// magazaAdi are passed unchanged to every supplier update.
        /// </summary>
        private async Task ProcessStoreSequentialSuppliersForPriceAsync(string sqliteConnectionString, string merchantId, string servisAnahtari, string magazaAdi, string compositeValue)
        {
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"\r\n--- [HB][PAR] Mağaza Başladı (Fiyat): {magazaAdi} (ID: {merchantId}) ---\r\n");
                // If this lookup throws, the outer catch logs it and no supplier is processed.
                var tedarikciler = await GetTedarikcilerForStoreAsync(sqliteConnectionString, compositeValue);
                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR] {magazaAdi}: Tedarikçi bulunamadı.\r\n");
                    return;
                }
                foreach (var tedarikci in tedarikciler)
                {
                    // The per-supplier try lets one failing supplier be logged while the loop
                    // moves on to the next supplier.
                    try
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR] {magazaAdi} → {tedarikci}: Fiyat güncelleme başlıyor...\r\n");
                        await HbElleKarsilastirmaliGuncelleAsync(merchantId, servisAnahtari, magazaAdi, tedarikci, false);
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR] {magazaAdi} → {tedarikci}: ✓ Fiyat güncelleme tamamlandı.\r\n");
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR][HATA] {magazaAdi} → {tedarikci} (Fiyat): {ex.Message}\r\n");
                    }
                }
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR] Mağaza Bitti (Fiyat): {magazaAdi}\r\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[HB][PAR][HATA] Mağaza {magazaAdi} (Fiyat): {ex.Message}\r\n");
            }
        }
        /// <summary>
        /// Keeps at most one UrunListesiPazaryeri window open by searching Application.OpenForms
        /// before creating a new one.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // Birden fazla Urun_listesi_pazaryeri pencere açılmasın: zaten açık olanı öne getir veya yenisini aç
            var existingUrunListesi = Application.OpenForms.OfType<UrunListesiPazaryeri>().FirstOrDefault();
            if (existingUrunListesi != null)
            {
                // BringToFront and Activate leave a minimized window minimized, so it is restored
                // first.
                if (existingUrunListesi.WindowState == FormWindowState.Minimized)
                    existingUrunListesi.WindowState = FormWindowState.Normal;
                existingUrunListesi.BringToFront();
                existingUrunListesi.Activate();
            }
            else
            {
                var urunListesiForm = new UrunListesiPazaryeri();
                urunListesiForm.StartPosition = FormStartPosition.CenterScreen;
                urunListesiForm.Show();
            }
        }

        /// <summary>
        /// This is async void, so an exception escaping it would go to the WinForms synchronization
        /// context instead of to a caller. The outer catch logs it instead.
        /// </summary>
        private async void arşivleSilToolStripMenuItem_DropDownItemClicked(
            object sender,
            ToolStripItemClickedEventArgs e)
        {
            try
            {
                if (e.ClickedItem is not ToolStripMenuItem arsivleSilItem || arsivleSilItem.Tag is null)
                    return;

                // The Tag is read through reflection by property name, so any object with these
                // property names works. A missing property yields null rather than an exception.
                var tag = arsivleSilItem.Tag;
                var tagType = tag.GetType();

                // ⚡ Yanlış tipte tıklanırsa (örneğin Fiyat formuna gitti)
                if (tagType.GetProperty("Tedarikci") == null)
                    return;

                // ✅ Güvenli property okuma
                var magazaAdi = tagType.GetProperty("MagazaAdi")?.GetValue(tag)?.ToString();
                var magazaId = tagType.GetProperty("MagazaId")?.GetValue(tag)?.ToString();
                var tedarikci = tagType.GetProperty("Tedarikci")?.GetValue(tag)?.ToString();
                // apiKey and apiSecret are not checked here. If they are null, the Basic
                // credentials are built from empty text around the colon.
                var apiKey = tagType.GetProperty("ApiKey")?.GetValue(tag)?.ToString();
                var apiSecret = tagType.GetProperty("ApiSecretKey")?.GetValue(tag)?.ToString();

                // Only the store name, store id and supplier are required. If any is blank, the
                // handler returns without logging anything.
                if (string.IsNullOrWhiteSpace(magazaAdi) ||
                    string.IsNullOrWhiteSpace(magazaId) ||
                    string.IsNullOrWhiteSpace(tedarikci))
                {
                    return; // Eksik veri varsa hiç çalışmasın
                }

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[Trendyol] Arşivle/Sil işlemi başlatıldı: Mağaza={magazaAdi} | ID={magazaId} | Tedarikçi={tedarikci}");

                // Task.Run moves the database reads, HTTP calls and delays off the UI thread, and
                // await keeps the catch below covering failures.
                await Task.Run(async () =>
                {
                    await TrendyolArsivleVeSilAsync(magazaAdi, magazaId, tedarikci, apiKey, apiSecret);
                });
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"[HATA] Arşivle/Sil işlemi sırasında hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Wraps the build-and-send step with start, finish and error log lines. The JSON string
        /// returned by the build step is discarded.
        /// </summary>
        private async Task TrendyolArsivleVeSilAsync(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecret)
        {
            try
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"🗂️ {magazaAdi} - {tedarikci}: Arşivleme / Silme işlemi başlatıldı...\n");

                await BuildJsonForTedarikciArchiveAndDeleteAsync(magazaAdi, magazaId, tedarikci, apiKey, apiSecret);

                UIThreadHelper.AppendTextSafe(richTextBox1, $"✅ {magazaAdi} - {tedarikci}: Arşivleme / Silme işlemi tamamlandı.\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, $"❗ {magazaAdi} - {tedarikci}: Arşivleme/Silme hatası → {ex.Message}\n");
            }
        }

        /// <summary>
        /// Returns indented JSON of every entry built across all batches, even if some HTTP
        /// requests failed. The requests themselves are sent chunk by chunk while the batches are
        /// read.
        /// </summary>
        private async Task<string> BuildJsonForTedarikciArchiveAndDeleteAsync(
    string magazaAdi,
    string magazaId,
    string tedarikci,
    string apiKey,
    string apiSecretKey)
        {
            var productList = new List<object>();

            const string sqliteConnectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using var conn = new System.Data.SQLite.SQLiteConnection(sqliteConnectionString);
            await conn.OpenAsync();

            // The supplier's code-change settings are loaded once per run. They apply to every
            // row, and a null result means barcodes are used unchanged.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            var kodAyar = await GetKodDegistirAyarAsync(conn, magazaForDb, tedarikci);

            const int batchSize = 100;
            int offset = 0;
            bool hasMoreProducts = true;

            while (hasMoreProducts)
            {
                var batchProductList = new List<object>();

                // Paging is by rowid order with LIMIT/OFFSET. batchSize and offset are integers
                // built into the SQL, while the supplier name is bound as a parameter.
                string query = $@"
                    SELECT urun_kodu, stok, fiyat
                    FROM urun_tablosu
                    WHERE kaynak_adi = @kaynak
                    ORDER BY rowid
                    LIMIT {batchSize} OFFSET {offset}";

                int rowCount = 0;

                using (var cmd = new System.Data.SQLite.SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            rowCount++;

                            string urunKodu = rdr["urun_kodu"]?.ToString() ?? "";
                            string productBarcode = urunKodu;

                            // A random barcode type takes precedence over prefix and suffix. For
                            // example, with OnKod "A", ArkaKod "B" and no random type, code "123"
                            // becomes "A123B". With a random type set, the stored new code is
                            // used, and an empty result keeps the original code.
                            if (kodAyar != null)
                            {
                                bool hasRandomType = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                bool hasOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                bool hasArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                if (hasRandomType)
                                {
                                    string yeni = await GetYeniUrunKoduAsync(conn, magazaForDb, urunKodu, tedarikci);
                                    if (!string.IsNullOrEmpty(yeni)) productBarcode = yeni;
                                }
                                else if (hasOn || hasArka)
                                {
                                    productBarcode = (hasOn ? kodAyar.OnKod : "") + urunKodu + (hasArka ? kodAyar.ArkaKod : "");
                                }
                            }

                            var variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                            // If the product has variants, one entry is added per variant barcode
                            // and none for the product itself. Otherwise the product's own barcode
                            // is used.
                            if (variants.Count > 0)
                            {
                                foreach (var v in variants)
                                {
                                    string variantBarcode = v.barcode ?? "";

                                    // Varyant barkod değiştirme seçeneği varsa aynı mantık
                                    if (kodAyar != null)
                                    {
                                        // Variant barcodes are rewritten only when
                                        // VaryantBarkodDegistir equals "evet", ignoring case. A
                                        // null setting compares unequal and leaves them as stored.
                                        if ((kodAyar.VaryantBarkodDegistir?.ToLowerInvariant() == "evet"))
                                        {
                                            bool hasRandomType = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool hasOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool hasArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                            if (hasRandomType)
                                            {
                                                string yeni = await GetYeniUrunKoduAsync(conn, magazaForDb, variantBarcode, tedarikci);
                                                if (!string.IsNullOrWhiteSpace(yeni)) variantBarcode = yeni;
                                            }
                                            else if (hasOn || hasArka)
                                            {
                                                variantBarcode = (hasOn ? kodAyar.OnKod : "") + variantBarcode + (hasArka ? kodAyar.ArkaKod : "");
                                            }
                                        }
                                    }

                                    batchProductList.Add(new
                                    {
                                        barcode = variantBarcode,
                                        archived = true
                                    });
                                }
                            }
                            else
                            {
                                batchProductList.Add(new
                                {
                                    barcode = productBarcode,
                                    archived = true
                                });
                            }
                        }
                    }
                }

                // A short page ends the loop. For example, 250 rows read as pages of 100, 100 and
                // 50, stopping after the third. Exactly 200 rows needs a third, empty query, which
                // sends nothing because totalChunks is 0.
                if (rowCount < batchSize)
                {
                    hasMoreProducts = false;
                }
                else
                {
                    offset += batchSize;
                }

                // Variants can push one page past 100 entries, so entries are regrouped into
                // chunks of 100. For example, 100 rows with 3 variants each give 300 entries and 3
                // chunks.
                int totalChunks = (int)Math.Ceiling(batchProductList.Count / 100.0);

                for (int i = 0; i < totalChunks; i++)
                {
                    var chunk = batchProductList.Skip(i * 100).Take(100).ToList();

                    string archiveJson = JsonConvert.SerializeObject(new { products = chunk });

                    // The delete body carries only barcodes. Because the chunk holds anonymous
                    // objects typed as object, barcode is read back through reflection.
                    string deleteJson = JsonConvert.SerializeObject(new
                    {
                        products = chunk.Select(x => new { barcode = x.GetType().GetProperty("barcode")?.GetValue(x) }).ToList()
                    });

                    string archiveUrl = $"https://apigw.trendyol.com/integration/product/sellers/{magazaId}/products/archive-state";
                    string deleteUrl = $"https://apigw.trendyol.com/integration/product/sellers/{magazaId}/products";

                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"📦 {magazaAdi} - {tedarikci}: {chunk.Count} ürün işleniyor ({i + 1}/{totalChunks}).\n");

                    try
                    {
                        // A new HttpClient per chunk carries Basic authentication from
                        // "apiKey:apiSecretKey" in ASCII, Base64-encoded, plus an Accept header
                        // for JSON.
                        using var client = new HttpClient();
                        byte[] tokenBytes = System.Text.Encoding.ASCII.GetBytes($"{apiKey}:{apiSecretKey}");
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(tokenBytes));
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // -------- Arşivleme (PUT)
                        var arsivReq = new HttpRequestMessage(HttpMethod.Put, archiveUrl)
                        {
                            Content = new StringContent(archiveJson, System.Text.Encoding.UTF8, "application/json")
                        };
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                         $"📦 {magazaAdi} - {tedarikci}: {chunk.Count} ürün gönderiliyor (parça {i + 1}/{totalChunks})\n");

                        var arsivResp = await client.SendAsync(arsivReq);
                        var arsivRespBody = await arsivResp.Content.ReadAsStringAsync();

                        // A non-success status is logged with the response body but does not stop
                        // the delete request for the same chunk.
                        if (arsivResp.IsSuccessStatusCode)
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"✅ Arşivleme başarılı.\n");
                        else
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"⚠️ Arşivleme hatası: {arsivRespBody}\n");

                        // -------- Silme (DELETE)
                        var silReq = new HttpRequestMessage(HttpMethod.Delete, deleteUrl)
                        {
                            Content = new StringContent(deleteJson, System.Text.Encoding.UTF8, "application/json")
                        };
                        // The delete request is sent after the archive response has been read, so
                        // the two calls for a chunk run in order.
                        var silResp = await client.SendAsync(silReq);
                        var silRespBody = await silResp.Content.ReadAsStringAsync();

                        if (silResp.IsSuccessStatusCode)
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"🧹 Silme başarılı.\n");
                        else
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"⚠️ Silme hatası: {silRespBody}\n");
                    }
                    catch (Exception ex)
                    {
                        // Network or timeout failures end only this chunk. The delay and the
                        // remaining chunks still run.
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"❗ Chunk hatası: {ex.Message}\n");
                    }

                    // The pause runs after every chunk, including failed ones, so requests are
                    // always spaced by 2000 ms.
                    await Task.Delay(2000);
                }

                // Entries are collected for the returned JSON whether or not their requests
                // succeeded.
                productList.AddRange(batchProductList);
            }

            var finalJsonObject = new { products = productList };
            return JsonConvert.SerializeObject(finalJsonObject, Formatting.Indented);
        }
    }
}
