/*
 * Builds N11 price and stock updates from local SQLite data and sends them to the N11 price-stock
 * task endpoint. A menu click reads store credentials from the item's Tag and starts the update in
 * the background. BuildN11PriceStockSkuListForTedarikciAsync turns each supplier product, or each
 * of its variants, into one SKU: it caps stock, applies the critical-stock threshold and the
 * blacklist, and applies price rules. SendN11PriceStockUpdateForSupplierAsync splits that list
 * into batches of 1000 and sends each batch while holding _n11UpdateLock. When N11 reports a
 * limit, it releases the lock, waits and resends the same batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// Store menu handler. The clicked item's Tag must carry MagazaAdi, MagazaId, Tedarikci,
        /// AppKey and AppSecret. The work runs for that one supplier only, passed as a
        /// single-element list.
        /// </summary>
        private void N11PriceStockTedarikciItem_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
                if (menuItem == null || menuItem.Tag == null)
                    return;

                // Tag is read dynamically, so a Tag without one of these members throws at
                // runtime, and the outer catch logs it.
                dynamic tag = menuItem.Tag;
                string magazaAdi = tag.MagazaAdi;
                string magazaId = tag.MagazaId;
                string tedarikci = tag.Tedarikci;
                string appKey = tag.AppKey;
                string appSecret = tag.AppSecret;

                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][STOK/FİYAT] Seçilen mağaza: " + magazaAdi + " (ID=" + magazaId + ") / Tedarikçi: " + tedarikci + "\n");

                // Blank credentials stop here, before any background work or database access
                // starts.
                if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][HATA] " + magazaAdi + "/" + tedarikci + " için appKey veya appSecret boş.\n");
                    return;
                }

                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][BAŞLADI] " + magazaAdi + "/" + tedarikci + " için stok/fiyat güncelleme hazırlığı başlatılıyor.\n");

                // Fire-and-forget: the handler returns at once. Exceptions thrown inside the task
                // cannot reach the outer catch, so the inner catch is what logs background
                // failures.
                Task.Run(async () =>
                {
                    try
                    {
                        await N11MagazayiKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, appKey, appSecret, new List<string> { tedarikci });
                    }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][HATA] Arka plan stok/fiyat güncelleme hatası: " + ex.Message + "\n");
                    }
                });
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][HATA] Menü tıklama işleminde hata: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Wraps the SKU list in the request/payload shape the endpoint takes and serializes it
        /// without indentation. The Integrator value is fixed for every request.
        /// </summary>
        private string CreateN11PriceStockUpdateJson(List<N11PriceStockSkuItem> skus)
        {
            return JsonConvert.SerializeObject(new N11PriceStockUpdateRequest
            {
                Payload = new N11PriceStockUpdatePayload
                {
                    Integrator = "NormeRex",
                    Skus = skus
                }
            }, Formatting.None);
        }

        /// <summary>
        /// Posts one serialized batch with the key and secret as request headers, using a new
        /// HttpClient per call. Non-success HTTP statuses come back in the result instead of being
        /// thrown, but network or timeout exceptions from PostAsync propagate to the caller.
        /// </summary>
        private async Task<N11SendResult> TrySendPriceStockJsonToN11Async(string jsonPayload, string appKey, string appSecret)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                using (StringContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await httpClient.PostAsync("https://api.n11.com/ms/product/tasks/price-stock-update", content);
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // The task id is optional. If the body is not JSON or has no "id", TaskId
                    // stays null, and the sender then treats the batch as done without polling.
                    string taskId = null;
                    try
                    {
                        taskId = JObject.Parse(responseContent)["id"]?.ToString();
                    }
                    catch
                    {
                    }

                    return new N11SendResult
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        StatusCode = (int)response.StatusCode,
                        ResponseContent = responseContent,
                        TaskId = taskId
                    };
                }
            }
        }

        /// <summary>
        /// Reads every product of the supplier in rowid order and returns the SKUs to send. A
        /// product with variants yields one SKU per variant and none for itself; a product without
        /// variants yields one SKU for itself.
        /// </summary>
        private async Task<List<N11PriceStockSkuItem>> BuildN11PriceStockSkuListForTedarikciAsync(string magazaAdi, string magazaId, string tedarikci)
        {
            List<N11PriceStockSkuItem> result = new List<N11PriceStockSkuItem>();
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            // This formatted store key is used for every per-store lookup here: blacklist,
            // critical stock, price rules and code settings.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            // Kara listedeki ürün kodları
            HashSet<string> yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The blacklist lives in a separate database file and is filtered to N11, this store
            // and this supplier. Entries are trimmed, blank ones are skipped, and lookups ignore
            // case.
            using (SQLiteConnection klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync();
                using (SQLiteCommand klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'N11' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (DbDataReader klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string yasakliKod = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(yasakliKod))
                                yasakliKodlar.Add(yasakliKod.Trim());
                        }
                    }
                }
            }

            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                // A threshold of 0 or below turns the critical-stock rule off.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "N11", magazaForDb, tedarikci);

                // Ordering by rowid makes SKU order, and therefore which SKUs land in which
                // 1000-item batch, follow table row order.
                string urunSql = "\nSELECT urun_kodu,\n       kategori_yolu,\n       marka,\n       fiyat,\n       piyasa_fiyati,\n       stok\nFROM urun_tablosu\nWHERE kaynak_adi = @kaynak\nORDER BY rowid";
                using (SQLiteCommand cmd = new SQLiteCommand(urunSql, conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string urunKodu = rdr["urun_kodu"]?.ToString() ?? "";
                            string kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                            string marka = rdr["marka"]?.ToString() ?? "";

                            decimal fiyat;
                            decimal piyasaFiyati;
                            int stok;
                            // A failed parse leaves 0. A price of 0 skips rule lookup, so the
                            // product counts as unpriced. Stock uses int.TryParse, so text such as
                            // "12.5" also becomes 0.
                            decimal.TryParse(rdr["fiyat"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out fiyat);
                            decimal.TryParse(rdr["piyasa_fiyati"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out piyasaFiyati);
                            int.TryParse(rdr["stok"]?.ToString(), out stok);

                            // Stock clamping. For example, 1500000 becomes 999999 and -3 becomes
                            // 0. With kritikStok 5, a stock of 5 becomes 0 while 6 is kept. A
                            // blacklisted code is forced to 0 last.
                            if (stok > 999999)
                                stok = 999999;
                            if (stok < 0)
                                stok = 0;
                            if (kritikStok > 0 && stok <= kritikStok)
                                stok = 0;
                            if (yasakliKodlar.Contains(urunKodu))
                                stok = 0;

                            decimal salePrice = fiyat;
                            decimal listPrice = piyasaFiyati;
                            bool anaFiyatGecerli = false;

                            // Price rules are tried in a fixed order: category path, then brand,
                            // then the "Aralıklı" type, then the "Sabit" type. The first non-null
                            // result wins, and the price is valid only if that result is above 0.
                            if (salePrice > 0m)
                            {
                                decimal? yeniFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, salePrice);
                                if (!yeniFiyat.HasValue)
                                    yeniFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", marka, salePrice);
                                if (!yeniFiyat.HasValue)
                                    yeniFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", salePrice);
                                if (!yeniFiyat.HasValue)
                                    yeniFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", salePrice);

                                if (yeniFiyat.HasValue)
                                {
                                    salePrice = yeniFiyat.Value;
                                    anaFiyatGecerli = salePrice > 0m;
                                }
                                else
                                {
                                    // With no matching rule the raw price is kept, but
                                    // anaFiyatGecerli stays false, so the product is later sent
                                    // with quantity 0.
                                    UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][KAR ORANI YOK] " + magazaAdi + "/" + tedarikci + " → Ürün Kodu: " + urunKodu + " | Kategori: " + kategoriYolu + " | Marka: " + marka + "\n");
                                }
                            }

                            // List price is never sent below sale price. For example,
                            // piyasa_fiyati 90 and an adjusted sale price of 110 give a list price
                            // of 110; an empty piyasa_fiyati also rises to the sale price.
                            if (listPrice < salePrice)
                                listPrice = salePrice;

                            // When variants exist, only the variant SKUs are added, and the
                            // continue below skips the product-level SKU.
                            var varyantlar = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                            if (varyantlar.Count > 0)
                            {
                                foreach (var variant in varyantlar)
                                {
                                    // Item1 is used as the stock code, Item2 as the quantity and
                                    // Item3 as price text. The same clamping and critical-stock
                                    // rules as the parent are repeated per variant.
                                    string stockCode = variant.Item1 ?? "";
                                    int variantStock = variant.Item2;

                                    if (variantStock > 999999)
                                        variantStock = 999999;
                                    if (variantStock < 0)
                                        variantStock = 0;
                                    if (kritikStok > 0 && variantStock <= kritikStok)
                                        variantStock = 0;
                                    // A variant is zeroed if either the parent code or its own
                                    // code is blacklisted.
                                    if (yasakliKodlar.Contains(urunKodu) || yasakliKodlar.Contains(stockCode))
                                        variantStock = 0;

                                    decimal varyantFiyat;
                                    // Each variant is priced from its own price text, using the
                                    // parent's category and brand for the rule lookup in the same
                                    // fallback order.
                                    decimal.TryParse(variant.Item3, NumberStyles.Any, CultureInfo.InvariantCulture, out varyantFiyat);

                                    decimal variantSalePrice = varyantFiyat;
                                    // The variant list price starts from the parent's list price,
                                    // which is already at least the parent sale price, and is
                                    // raised further if the variant sale price is higher.
                                    decimal variantListPrice = listPrice;
                                    bool varyantFiyatGecerli = false;

                                    if (variantSalePrice > 0m)
                                    {
                                        decimal? yeniVaryantFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, variantSalePrice);
                                        if (!yeniVaryantFiyat.HasValue)
                                            yeniVaryantFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", marka, variantSalePrice);
                                        if (!yeniVaryantFiyat.HasValue)
                                            yeniVaryantFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", variantSalePrice);
                                        if (!yeniVaryantFiyat.HasValue)
                                            yeniVaryantFiyat = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", variantSalePrice);

                                        if (yeniVaryantFiyat.HasValue)
                                        {
                                            variantSalePrice = yeniVaryantFiyat.Value;
                                            varyantFiyatGecerli = variantSalePrice > 0m;
                                        }
                                        else
                                        {
                                            UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][KAR ORANI YOK] " + magazaAdi + "/" + tedarikci + " → Ana Ürün: " + urunKodu + " | Varyant Barkod: " + variant.Item1 + " | Kategori: " + kategoriYolu + " | Marka: " + marka + "\n");
                                        }
                                    }

                                    // A variant without a valid adjusted price is sent with zero
                                    // stock.
                                    if (!varyantFiyatGecerli)
                                        variantStock = 0;

                                    if (variantListPrice < variantSalePrice)
                                        variantListPrice = variantSalePrice;

                                    // Code settings are read for each variant. Variant codes are
                                    // rewritten only when VaryantBarkodDegistir equals "evet" in
                                    // any letter case. A random barcode type takes priority and
                                    // uses GetN11YeniUrunKoduAsync, keeping the old code if that
                                    // returns blank. Otherwise prefix and suffix are added: OnKod
                                    // "AB", code "123" and ArkaKod "-X" give "AB123-X".
                                    KodDegistirAyar varyantAyar = await GetN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                                    if (varyantAyar != null)
                                    {
                                        bool barkodDegistir = !string.IsNullOrWhiteSpace(varyantAyar.VaryantBarkodDegistir) && varyantAyar.VaryantBarkodDegistir.Equals("evet", StringComparison.OrdinalIgnoreCase);
                                        bool rastgeleVar = !string.IsNullOrWhiteSpace(varyantAyar.RastgeleBarkodTipi);
                                        bool onKodVar = !string.IsNullOrWhiteSpace(varyantAyar.OnKod);
                                        bool arkaKodVar = !string.IsNullOrWhiteSpace(varyantAyar.ArkaKod);

                                        if (barkodDegistir)
                                        {
                                            if (rastgeleVar)
                                            {
                                                string yeniKod = await GetN11YeniUrunKoduAsync(magazaForDb, stockCode, tedarikci);
                                                if (!string.IsNullOrWhiteSpace(yeniKod))
                                                    stockCode = yeniKod;
                                            }
                                            else if (onKodVar || arkaKodVar)
                                            {
                                                stockCode = (onKodVar ? varyantAyar.OnKod : "") + stockCode + (arkaKodVar ? varyantAyar.ArkaKod : "");
                                            }
                                        }
                                    }

                                    // SKUs with a blank code are dropped. Price fields and
                                    // currency are set only when stock is above 0, so zero-stock
                                    // SKUs carry just code and quantity.
                                    if (!string.IsNullOrWhiteSpace(stockCode))
                                    {
                                        N11PriceStockSkuItem item = new N11PriceStockSkuItem
                                        {
                                            StockCode = stockCode,
                                            Quantity = variantStock
                                        };
                                        if (variantStock > 0)
                                        {
                                            // Prices round to 2 decimals with halves away from
                                            // zero, so 12.345 becomes 12.35 and 12.344 becomes
                                            // 12.34.
                                            item.SalePrice = Math.Round(variantSalePrice, 2, MidpointRounding.AwayFromZero);
                                            item.ListPrice = Math.Round(variantListPrice, 2, MidpointRounding.AwayFromZero);
                                            item.CurrencyType = "TL";
                                        }
                                        result.Add(item);
                                    }
                                }
                                continue;
                            }

                            // Products without variants use the same settings, but without the
                            // VaryantBarkodDegistir check. A random code type still takes priority
                            // over prefix and suffix.
                            string anaStockCode = urunKodu;
                            KodDegistirAyar ayar = await GetN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                            if (ayar != null)
                            {
                                bool rastgeleVar = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
                                bool onKodVar = !string.IsNullOrWhiteSpace(ayar.OnKod);
                                bool arkaKodVar = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

                                if (rastgeleVar)
                                {
                                    string yeniKod = await GetN11YeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                                    if (!string.IsNullOrWhiteSpace(yeniKod))
                                        anaStockCode = yeniKod;
                                }
                                else if (onKodVar || arkaKodVar)
                                {
                                    anaStockCode = (onKodVar ? ayar.OnKod : "") + urunKodu + (arkaKodVar ? ayar.ArkaKod : "");
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(anaStockCode))
                            {
                                // Stock is sent only when the adjusted price is valid; otherwise
                                // the SKU goes out with quantity 0 and no price.
                                int gonderilecekStok = anaFiyatGecerli ? stok : 0;
                                N11PriceStockSkuItem anaItem = new N11PriceStockSkuItem
                                {
                                    StockCode = anaStockCode,
                                    Quantity = gonderilecekStok
                                };
                                if (gonderilecekStok > 0)
                                {
                                    anaItem.SalePrice = Math.Round(salePrice, 2, MidpointRounding.AwayFromZero);
                                    anaItem.ListPrice = Math.Round(listPrice, 2, MidpointRounding.AwayFromZero);
                                    anaItem.CurrencyType = "TL";
                                }
                                result.Add(anaItem);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the supplier's SKU list and sends it in batches of 1000. Only one caller at a
        /// time holds _n11UpdateLock while sending.
        /// </summary>
        private async Task SendN11PriceStockUpdateForSupplierAsync(string magazaAdi, string magazaId, string tedarikci, string appKey, string appSecret)
        {
            List<N11PriceStockSkuItem> allSkus = await BuildN11PriceStockSkuListForTedarikciAsync(magazaAdi, magazaId, tedarikci);
            if (allSkus == null || allSkus.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][UYARI] " + magazaAdi + "/" + tedarikci + " için güncellenecek uygun ürün bulunamadı.\n");
                return;
            }

            int totalCount = allSkus.Count;
            // For example, 2500 SKUs give 3 batches of 1000, 1000 and 500, with i = 0, 1000 and
            // 2000 and batchNo 1 to 3.
            int totalBatch = (int)Math.Ceiling(totalCount / 1000d);
            UIThreadHelper.AppendTextSafe(richTextBox1, string.Format("[N11][ÖZET] {0}/{1} için toplam {2} sku stok/fiyat güncellenecek. BatchSize={3}\n", magazaAdi, tedarikci, totalCount, 1000));

            // lockHeld records whether the lock is currently owned. The lock is dropped during
            // limit waits, so the finally block releases it only when it is held and never twice.
            bool lockHeld = false;
            await _n11UpdateLock.WaitAsync();
            lockHeld = true;
            try
            {
                for (int i = 0; i < totalCount; i += 1000)
                {
                    List<N11PriceStockSkuItem> currentBatch = allSkus.Skip(i).Take(1000).ToList();
                    int batchNo = i / 1000 + 1;
                    bool batchCompleted = false;

                    // A batch is resent until it is marked complete. Only the two limit paths
                    // leave it incomplete and cause a resend.
                    while (!batchCompleted)
                    {
                        string json = CreateN11PriceStockUpdateJson(currentBatch);
                        UIThreadHelper.AppendTextSafe(richTextBox1, string.Format("[N11][STOK/FİYAT GÖNDERİM] {0}/{1} → Batch {2}/{3} gönderiliyor. Adet: {4}\n", magazaAdi, tedarikci, batchNo, totalBatch, currentBatch.Count));

                        N11SendResult sendResult = await TrySendPriceStockJsonToN11Async(json, appKey, appSecret);
                        if (!sendResult.IsSuccess)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, string.Format("[N11][HATA] {0}/{1} → Batch {2}/{3} gönderilemedi. HTTP {4}\n", magazaAdi, tedarikci, batchNo, totalBatch, sendResult.StatusCode));
                            if (!string.IsNullOrWhiteSpace(sendResult.ResponseContent))
                                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][YANIT] " + sendResult.ResponseContent + "\n");

                            // An auth failure returns at once: remaining batches and the finish
                            // message are skipped, and finally releases the lock.
                            if (sendResult.StatusCode == 401 || sendResult.StatusCode == 403)
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][İPTAL] Mağaza API'si pasif veya yetkisiz! Kalan paketler atlanarak mağaza işlemi sonlandırılıyor.\n");
                                return;
                            }

                            // On a TASK_ERR_010 response the lock is released so other stores can
                            // send, the code waits N11LimitBeklemeMs, retakes the lock and resends
                            // the same batch.
                            if (!string.IsNullOrWhiteSpace(sendResult.ResponseContent) && sendResult.ResponseContent.Contains("TASK_ERR_010"))
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][LİMİT] " + magazaAdi + "/" + tedarikci + " → Saatlik limit dolmuş. 10 dakika beklenecek. (Kilit diğer mağazalara açılıyor!)\n");
                                _n11UpdateLock.Release();
                                lockHeld = false;
                                await Task.Delay(N11LimitBeklemeMs);
                                await _n11UpdateLock.WaitAsync();
                                lockHeld = true;
                            }
                            else
                            {
                                // Any other failure abandons this batch and moves on to the next
                                // one.
                                batchCompleted = true;
                            }
                        }
                        else
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, string.Format("[N11][OK] {0}/{1} → Batch {2}/{3} gönderildi. TaskId: {4}\n", magazaAdi, tedarikci, batchNo, totalBatch, sendResult.TaskId ?? "-"));

                            // Without a usable task id there is nothing to poll, so the batch
                            // counts as done.
                            if (string.IsNullOrWhiteSpace(sendResult.TaskId))
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][UYARI] " + magazaAdi + "/" + tedarikci + " → TaskId dönmedi.\n");
                                batchCompleted = true;
                            }
                            else
                            {
                                // A numeric task id is polled through WaitForN11TaskResultAsync.
                                // If the result reports a rate limit, the same release, wait and
                                // resend cycle runs. Otherwise the batch is done and a 1 second
                                // pause comes before the next one.
                                long taskId;
                                if (!long.TryParse(sendResult.TaskId, out taskId))
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][UYARI] TaskId parse edilemedi: " + sendResult.TaskId + "\n");
                                    batchCompleted = true;
                                }
                                else if ((await WaitForN11TaskResultAsync(taskId, appKey, appSecret)).IsRateLimitExceeded)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, string.Format("[N11][RATE LIMIT] {0}/{1} → Batch {2}/{3} için 10 dakika beklenecek. (Kilit diğer mağazalara açılıyor!)\n", magazaAdi, tedarikci, batchNo, totalBatch));
                                    _n11UpdateLock.Release();
                                    lockHeld = false;
                                    await Task.Delay(N11LimitBeklemeMs);
                                    await _n11UpdateLock.WaitAsync();
                                    lockHeld = true;
                                }
                                else
                                {
                                    batchCompleted = true;
                                    await Task.Delay(1000);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Releases only if the lock is still owned, matching the releases done during
                // limit waits.
                if (lockHeld)
                    _n11UpdateLock.Release();
            }

            // Reached only when no auth failure ended the loop early, including runs where some
            // batches were abandoned.
            UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][BİTTİ] " + magazaAdi + "/" + tedarikci + " için stok/fiyat güncelleme tamamlandı.\n");
        }

        /// <summary>
        /// Opens the N11 store add form as a modal dialog and disposes it on close. Errors go to a
        /// message box rather than the log box.
        /// </summary>
        private void toolStripMenuItem22_Click(object sender, EventArgs e)
        {
            try
            {
                using (N11_magaza_ekle form = new N11_magaza_ekle())
                {
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("N11 mağaza ekleme formu açılırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
