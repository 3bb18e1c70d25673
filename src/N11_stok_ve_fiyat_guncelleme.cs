/*
 * Sends price and stock updates from local SQLite tables to the N11 long-task price-stock
 * endpoint, store by store and supplier by supplier. ProcessUpdatesAsync fetches the store list
 * from a remote service and runs each store through ProcessSingleStoreAsync. That method reads the
 * store's suppliers and calls ProcessUpdateTypeForStore twice per supplier, first for price and
 * then for stock. ProcessUpdateTypeForStore loads pending records, applies the blacklist, critical
 * stock, profit-rate and code-rewrite settings, builds one SKU item per stock code and posts items
 * in batches of up to 1000, then polls the task result and waits out hourly-limit errors. When
 * TekUrun is set, the same path handles one product and skips the limit waits, the polling and the
 * pauses between batches.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// One instance carries the output box and the optional single-product hook, and every method
    /// below reads both properties, so they are set before a run starts.
    /// </summary>
    class N11_stok_ve_fiyat_guncelleme
    {
        /// <summary>
        /// Log target for every progress and error line; when null, AppendTextSafe returns at once
        /// and nothing is logged.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        /// <summary>
        /// Single-product hook. When non-null, records come from TekUrunKancasi.KayitlarAsync, skip
        /// reasons are recorded through Neden, FiyatEkle or StokEkle can drop an item by returning
        /// false, and each response goes to Yanit and Kimlik. The limit retries, task polling and
        /// the 10-second pause between batches run only when it is null.
        /// </summary>
        public TekUrunKancasi TekUrun { get; set; }

        // ---------------------------------------------------
        // N11 Fiyat/Stok Güncelleme
        // ---------------------------------------------------
        // N11 Long Task API'ye JSON formatında fiyat/stok gönderir.
        // Her SKU'nun orijinal ürün kodu/barkodu ayrıca takip edilir.
        // ---------------------------------------------------

        private sealed class N11PriceInfo
        {
            /// <summary>
            /// Found false tells the caller to skip the record. StockCode is the code sent to N11
            /// after any rewrite, and OriginalCode is the local code that is checked against the
            /// blacklist.
            /// </summary>
            public bool Found { get; set; }
            public string StockCode { get; set; }
            public string OriginalCode { get; set; }
            public decimal SalePrice { get; set; }
            public decimal ListPrice { get; set; }
        }

        /// <summary>
        /// Stock counterpart of N11PriceInfo: Quantity is the parsed update value, capped but not
        /// yet clamped or zeroed.
        /// </summary>
        private sealed class N11StockInfo
        {
            public bool Found { get; set; }
            public string StockCode { get; set; }
            public string OriginalCode { get; set; }
            public int Quantity { get; set; }
        }

        /// <summary>
        /// IsSuccess mirrors the HTTP status; TaskId is read from the response body and stays null
        /// when the body has no usable "id".
        /// </summary>
        private sealed class N11SendResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string TaskId { get; set; }
        }

        private sealed class N11TaskProcessResult
        {
            public bool IsCompleted { get; set; }
            public bool IsSuccessful { get; set; }
            public bool IsRateLimitExceeded { get; set; }
            public string ErrorText { get; set; }
        }

        // Saatlik limite takılan bir paket için bekleme süresi
        // (10 dakika) ve en fazla kaç kez yeniden denenecek.
        private const int LimitBeklemeMs = 10 * 60 * 1000;
        /// <summary>
        /// The counter that this limit caps is kept per batch and shared by both limit paths, so
        /// one batch can wait at most six times 10 minutes (60 minutes) before it is given up.
        /// </summary>
        private const int LimitTekrarSiniri = 6;

        /// <summary>
        /// Summary returned by GorevSonucunuBekleAsync; if polling runs out, all fields keep their
        /// defaults (false, false, 0, null).
        /// </summary>
        private sealed class N11GorevOzeti
        {
            public bool Tamamlandi;                 // 60 sn içinde sonuç geldi mi
            public bool Limit;                       // Saatlik limit dolmuş mu
            public int Hatali;                       // Reddedilen SKU sayısı
            public string IlkSebep;                  // Reddedilen ilk ürünün sebebi
        }

        /// <summary>
        /// Entry point for a full run. A null or empty store list ends the run quietly, while the
        /// exceptions that FetchMagazalarAsync throws on HTTP failure or success=false are not
        /// caught here and reach the caller.
        /// </summary>
        public async Task ProcessUpdatesAsync()
        {
            string getMagazalarUrl =
               "https://api.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";

            JArray magazalarArray = await FetchMagazalarAsync(getMagazalarUrl, GlobalSettings.Token);
            if (magazalarArray == null || magazalarArray.Count == 0)
                return;

            // With a count of one, the loop waits for the previous store's task to release before
            // it starts the next, so stores run one after another, each on a thread-pool task.
            var sem = new SemaphoreSlim(1);
            var storeTasks = new List<Task>();

            foreach (var magazaObj in magazalarArray)
            {
                await sem.WaitAsync();

                var t = Task.Run(async () =>
                {
                    try
                    {
                        // A missing key gives a null string, which is passed on unchanged and
                        // appears empty in the logs and in the store key.
                        string magazaAdi = magazaObj["magaza_adi"]?.ToString();
                        string magazaId = magazaObj["magaza_id"]?.ToString();
                        string appKey = magazaObj["app_key"]?.ToString();
                        string appSecret = magazaObj["app_secret"]?.ToString();

                        await ProcessSingleStoreAsync(magazaAdi, magazaId, appKey, appSecret);
                    }
                    catch (Exception ex)
                    {
                        // A failing store is logged and the loop goes on with the next store,
                        // because the release in finally always runs.
                        AppendTextSafe($"[N11][MAĞAZA HATA] {ex.Message}\n");
                    }
                    finally
                    {
                        sem.Release();
                    }
                });

                storeTasks.Add(t);
            }
            // Waits for the last store's task, since the semaphore only holds back the start of
            // the next one.
            await Task.WhenAll(storeTasks);
        }

        /// <summary>
        /// Supplier names arrive as text lines prefixed with "   - " by GetTedarikcilerListAsync.
        /// Substring(5) strips that five-character prefix, and the placeholder line has no prefix,
        /// so it never counts as a supplier.
        /// </summary>
        private async Task ProcessSingleStoreAsync(string magazaAdi, string magazaId, string appKey, string appSecret)
        {
            AppendTextSafe($"*** N11 Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");

            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            string tedarikciLinesStr = await GetTedarikcilerListAsync(magazaForDb);

            var tedarikciArr = tedarikciLinesStr.Split(
                new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            bool foundTedarikci = false;
            foreach (var tLine in tedarikciArr)
            {
                if (tLine.StartsWith("   - "))
                {
                    foundTedarikci = true;
                    string tedarikciName = tLine.Substring(5).Trim();
                    try
                    {
                        // Price runs before stock for the same supplier, and each call builds and
                        // sends its own batches. An exception in the price call also skips the
                        // stock call for that supplier, because both are in one try block.
                        await ProcessUpdateTypeForStore(
                            "Fiyat Güncelleme",
                            magazaAdi,
                            magazaId,
                            appKey,
                            appSecret,
                            tedarikciName);

                        await ProcessUpdateTypeForStore(
                            "Stok Güncelleme",
                            magazaAdi,
                            magazaId,
                            appKey,
                            appSecret,
                            tedarikciName);
                    }
                    catch (Exception ex)
                    {
                        AppendTextSafe($"[N11][TEDARİKÇİ HATA] {magazaAdi}/{tedarikciName} → {ex.Message}\n");
                    }
                }
            }

            // No supplier line matched, so the placeholder text from GetTedarikcilerListAsync is
            // printed as is.
            if (!foundTedarikci)
                AppendTextSafe($"{tedarikciLinesStr}\n\n");

            AppendTextSafe(new string('-', 80) + "\n\n");
        }

        /// <summary>
        /// Handles one update type for one supplier. Only the list matching updateType is loaded
        /// and the other stays empty, so the items built here carry either prices or a quantity.
        /// The map then folds records that resolve to the same stock code, and later records
        /// overwrite earlier values.
        /// </summary>
        private async Task ProcessUpdateTypeForStore(
            string updateType,
            string magazaAdi,
            string magazaId,
            string appKey,
            string appSecret,
            string tedarikci)
        {
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            string platform = "N11";

            List<UpdateRecord> fiyatRecords =
                updateType == "Fiyat Güncelleme"
                    ? await GetUpdateRecordsAsync("Fiyat Güncelleme", tedarikci)
                    : new List<UpdateRecord>();

            List<UpdateRecord> stokRecords =
                updateType == "Stok Güncelleme"
                    ? await GetUpdateRecordsAsync("Stok Güncelleme", tedarikci)
                    : new List<UpdateRecord>();

            // Fiyat ve stok kayıtları stok koduna göre tek SKU kaydında birleştiriliyor.
            var itemMap = new Dictionary<string, N11PriceStockSkuItem>(StringComparer.OrdinalIgnoreCase);

            // Blacklist codes are matched case-insensitively against both the local record code
            // and OriginalCode.
            var yasakliKodlar = await LoadBlacklistAsync(platform, magazaForDb, tedarikci);
            // Null when no settings row exists; ConvertN11StockCodeAsync then leaves every code
            // unchanged.
            var kodAyar = await GetN11KodDegistirAyarAsync(magazaForDb, tedarikci);

            // Zero when no value is set, which turns off the critical-stock rule below.
            int kritikStok = await GetKritikStokMagazaTedarikciAsync(platform, magazaForDb, tedarikci);

            // Fiyatı 0 olan ya da kâr oranı tanımlı olmadığı için stoğu 0'a çekilen ürün sayısı.
            int fiyatsizStokSifir = 0;

            foreach (var r in fiyatRecords)
            {
                var fInfo = await BuildPriceInfoForRecordAsync(
                    magazaAdi, magazaId, tedarikci, r.urun_kodu, kodAyar);

                // The reason is recorded only if the hook holds none for this key yet, so a more
                // specific reason already set in BuildPriceInfoForRecordAsync (zero price, no
                // profit rate, not found) is kept.
                if (!fInfo.Found || string.IsNullOrWhiteSpace(fInfo.StockCode))
                {
                    if (TekUrun != null && !TekUrun.Nedenler.ContainsKey(TekUrunKancasi.Anahtar(r.urun_kodu, "Fiyat")))
                        TekUrun.Neden(r.urun_kodu, "Fiyat", "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.");
                    continue;
                }

                decimal sP = fInfo.SalePrice;
                decimal lP = fInfo.ListPrice;

                // A blacklisted product is dropped from the price update entirely; the stock path
                // sends it instead, with quantity 0.
                if (yasakliKodlar.Contains(r.urun_kodu) ||
                    yasakliKodlar.Contains(fInfo.OriginalCode))
                {
                    TekUrun?.Neden(r.urun_kodu, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                    continue;
                }

                // The hook gets the same rounded prices the item will carry, and a false return
                // drops the record before it reaches the map.
                if (TekUrun != null && !TekUrun.FiyatEkle(fInfo.StockCode, r.urun_kodu, Math.Round(sP, 2, MidpointRounding.AwayFromZero), (decimal?)Math.Round(lP < sP ? sP : lP, 2, MidpointRounding.AwayFromZero))) continue;
                if (!itemMap.TryGetValue(fInfo.StockCode, out var item))
                {
                    item = new N11PriceStockSkuItem
                    {
                        StockCode = fInfo.StockCode,
                        CurrencyType = "TL"
                    };
                    itemMap[fInfo.StockCode] = item;
                }

                // Prices are rounded to two places, away from zero (10.005 becomes 10.01). The
                // list price is never below the sale price: sale 120 with list 100 sends list 120.
                item.SalePrice = decimal.Round(sP, 2, MidpointRounding.AwayFromZero);
                item.ListPrice = decimal.Round(lP < sP ? sP : lP, 2, MidpointRounding.AwayFromZero);
                item.CurrencyType = "TL";
            }

            // Stock rules run in this order: negative to 0, critical threshold, price validity,
            // blacklist. Each one can only lower the quantity to 0.
            foreach (var sRec in stokRecords)
            {
                var stockInfo = await BuildStockInfoForRecordAsync(
                    magazaAdi, magazaId, tedarikci, sRec.urun_kodu, sRec.guncellenecek_deger, kodAyar);

                if (!stockInfo.Found || string.IsNullOrWhiteSpace(stockInfo.StockCode))
                {
                    // Also reached when the stock code comes back empty, which can only happen for
                    // an empty record code.
                    TekUrun?.Neden(sRec.urun_kodu, "Stok", "Ürün yerel veritabanında bulunamadı.");
                    continue;
                }

                int qty = stockInfo.Quantity;

                if (qty < 0)
                    qty = 0;

                // Worked case: kritikStok 5 turns qty 5 into 0 and leaves qty 6 as it is.
                if (kritikStok > 0 && qty <= kritikStok)
                    qty = 0;

                // Tedarikçi fiyatı 0 ya da kâr oranı tanımlı olmayan ürünün stoğu 0 gider.
                if (qty > 0 && !await FiyatGecerliMiAsync(magazaForDb, tedarikci, sRec.urun_kodu))
                {
                    // The check runs only while qty is still above 0, which saves its lookups for
                    // items already zeroed; the counter counts only the items this check zeroed.
                    qty = 0;
                    fiyatsizStokSifir++;
                }

                if (yasakliKodlar.Contains(sRec.urun_kodu) ||
                    yasakliKodlar.Contains(stockInfo.OriginalCode))
                {
                    // Unlike the price path, a blacklisted stock record is still sent, with
                    // quantity 0.
                    qty = 0;
                }

                // A false return from the hook keeps this record out of the request.
                if (TekUrun != null && !TekUrun.StokEkle(stockInfo.StockCode, sRec.urun_kodu, qty)) continue;
                if (!itemMap.TryGetValue(stockInfo.StockCode, out var item))
                {
                    item = new N11PriceStockSkuItem
                    {
                        StockCode = stockInfo.StockCode,
                        CurrencyType = "TL"
                    };
                    itemMap[stockInfo.StockCode] = item;
                }

                // Only Quantity is set here, so stock items keep null prices.
                item.Quantity = qty;
                item.CurrencyType = "TL";
            }

            if (fiyatsizStokSifir > 0)
                AppendTextSafe($"[N11] {magazaAdi}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {fiyatsizStokSifir} ürünün stoğu 0 gönderilecek.\n");

            // Keeps items that have a stock code and at least one value to send.
            var allItems = itemMap.Values.Where(x => !string.IsNullOrWhiteSpace(x.StockCode))
                                        .Where(x => x.Quantity.HasValue ||
                                                    x.SalePrice.HasValue ||
                                                    x.ListPrice.HasValue)
                                        .ToList();

            // Nothing to send, so no request is made for this supplier and update type.
            if (allItems.Count == 0)
            {
                AppendTextSafe($"[N11][UYARI] {magazaAdi}/{tedarikci} için güncellenecek uygun ürün bulunamadı.\n");
                return;
            }

            // N11'e tek istekte 1.000 üründen fazlası gitmesin diye
            // 1.000'lerlik batch'lere bölüyoruz.
            int totalBatches = (allItems.Count + 1000 - 1) / 1000;

            // Ceiling division gives the batch count: 2500 items give (2500 + 999) / 1000 = 3
            // batches, sized 1000, 1000 and 500.
            for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
            {
                // Items keep the map's order, so a batch holds a fixed slice of the same list on
                // every retry.
                var currentBatch = allItems.Skip(batchIndex * 1000).Take(1000).ToList();

                bool batchCompleted = false;

                // Reset for each batch, so every batch gets its own six limit retries.
                int limitBeklemesi = 0;
                // The loop repeats the same batch only through the two limit "continue" paths;
                // every other outcome sets batchCompleted and moves on to the next batch.
                while (!batchCompleted)
                {
                    AppendTextSafe($"[N11] Mağaza: {magazaAdi} | Tedarikçi: {tedarikci} | {updateType} Batch {batchIndex + 1}/{totalBatches} gönderiliyor ({currentBatch.Count} ürün)\n");

                    // The JSON is rebuilt from the same item list on each attempt, so a retry
                    // sends exactly the same content.
                    string finalJSON = CreateN11PriceStockUpdateJson(currentBatch);

                    // Exceptions from the HTTP call, such as a network failure, are not caught
                    // here and leave this method, skipping the remaining batches.
                    var result = await TrySendPriceStockJsonToN11Async(finalJSON, appKey, appSecret);

                    // The hook sees the status, body and task id of every attempt.
                    if (TekUrun != null) { TekUrun.Yanit("[N11] " + updateType, result.StatusCode, result.ResponseContent); TekUrun.Kimlik(result.TaskId); }
                    if (!result.IsSuccess)
                    {
                        AppendTextSafe($"[N11][HATA] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches} gönderilemedi. HTTP {result.StatusCode}\n");

                        if (!string.IsNullOrWhiteSpace(result.ResponseContent))
                        {
                            AppendTextSafe($"[N11][YANIT] {result.ResponseContent}\n");
                        }

                        // Saatlik limit (TASK_ERR_010) doğrudan istekte dönerse aynı paket
                        // 10 dk beklenip yeniden gönderilir.
                        if (TekUrun == null && result.ResponseContent != null && result.ResponseContent.Contains("TASK_ERR_010") && limitBeklemesi < LimitTekrarSiniri)
                        {
                            // Runs only in full mode, when the error body contains the limit code
                            // as plain text. After six waits the failure falls through and the
                            // batch is abandoned.
                            limitBeklemesi++;
                            AppendTextSafe($"[N11][LİMİT] {magazaAdi}/{tedarikci} → Saatlik limit dolmuş. 10 dakika beklenip aynı paket yeniden gönderilecek ({limitBeklemesi}/{LimitTekrarSiniri}).\n");
                            await Task.Delay(LimitBeklemeMs);
                            continue;
                        }

                        // A failed batch is not retried for other errors; the next batch is still
                        // sent.
                        batchCompleted = true;
                    }
                    else
                    {
                        // "-" stands in the log when the response had no parseable id.
                        AppendTextSafe($"[N11][OK] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches} gönderildi. TaskId: {result.TaskId ?? "-"}\n");

                        // Polling runs only in full mode and only when the id parses as a long.
                        // Otherwise the batch counts as done on the HTTP result alone.
                        if (TekUrun == null && long.TryParse(result.TaskId, out long gorevId))
                        {
                            // Görev sonucu beklenir; saatlik limite takılan paket 10 dk sonra yeniden gönderilir.
                            var gorev = await GorevSonucunuBekleAsync(gorevId, appKey, appSecret);
                            // A limit hit in the task result resends the whole batch, including
                            // SKUs that may have been accepted before the limit.
                            if (gorev.Limit && limitBeklemesi < LimitTekrarSiniri)
                            {
                                limitBeklemesi++;
                                AppendTextSafe($"[N11][LİMİT] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches} saatlik limite takıldı. 10 dakika beklenip aynı paket yeniden gönderilecek ({limitBeklemesi}/{LimitTekrarSiniri}).\n");
                                await Task.Delay(LimitBeklemeMs);
                                continue;
                            }

                            // The limit flag still set here means the six retries are used up,
                            // since the branch above no longer applied.
                            if (gorev.Limit)
                            {
                                AppendTextSafe($"[N11][LİMİT] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches} {LimitTekrarSiniri} denemede de limite takıldı; bu paket bu turda gönderilemedi.\n");
                            }
                            else if (!gorev.Tamamlandi)
                            {
                                // Polling ended after 30 tries at 2-second intervals (about 60
                                // seconds plus request time) without a final status.
                                AppendTextSafe($"[N11][UYARI] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches} sonucu 60 sn içinde gelmedi (görev {gorevId}).\n");
                            }
                            else if (gorev.Hatali > 0)
                            {
                                // Rejected SKUs are only logged; the batch is not resent for them.
                                AppendTextSafe($"[N11][UYARI] {magazaAdi}/{tedarikci} → Batch {batchIndex + 1}/{totalBatches}: {gorev.Hatali} ürün N11 tarafından reddedildi. İlk sebep: {gorev.IlkSebep}\n");
                            }
                        }

                        // The batch is finished whatever the task result was. In full mode a
                        // 10-second pause follows every successful batch, including the last one.
                        batchCompleted = true;

                        // Batch'ları arka arkaya göndermemek için kısa bekleme.
                        if (TekUrun == null)
                            await Task.Delay(10000);
                    }
                }
            }

            // Logged even when batches failed or were abandoned; failures appear only in the
            // earlier lines.
            AppendTextSafe($"[N11][BİTTİ] {magazaAdi}/{tedarikci} için stok/fiyat güncelleme tamamlandı.\n");
        }

        // Tek ürün modunda seçilen listeleri (fiyat ve/veya stok) günceller.
        public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string appKey, string appSecret, string tedarikci, bool stok, bool fiyat)
        {
            // Price runs before stock, and each is a separate call with its own requests. With
            // TekUrun null, GetUpdateRecordsAsync would return every pending record of the
            // supplier.
            if (fiyat) await ProcessUpdateTypeForStore("Fiyat Güncelleme", magazaAdi, magazaId, appKey, appSecret, tedarikci);
            if (stok) await ProcessUpdateTypeForStore("Stok Güncelleme", magazaAdi, magazaId, appKey, appSecret, tedarikci);
        }

        /// <summary>
        /// Looks up the code first as a main product (earliest row by rowid), then as a variant
        /// barcode. For a hit, the supplier price must be above 0, then the first matching profit
        /// rule in the order category, brand, ranged type, fixed type sets the sale price, and the
        /// list price is raised to at least that price. Found is false when neither table matches,
        /// the price is 0 or missing, or no rule applies.
        /// </summary>
        private async Task<N11PriceInfo> BuildPriceInfoForRecordAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string recordCode,
            KodDegistirAyar kodAyar)
        {
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                // One connection serves both lookups and every GetAdjustedPriceAsync call in this
                // method.
                await conn.OpenAsync();

                // Önce ürün ana kaydı aranır.
                using (var cmd = new SQLiteCommand(@"
SELECT fiyat, piyasa_fiyati, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY rowid
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@urunKodu", recordCode);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            decimal basePrice = 0;
                            decimal baseListPrice = 0;

                            // An unparseable or NULL price leaves 0, which the check below treats
                            // as no price.
                            decimal.TryParse(rdr["fiyat"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out basePrice);
                            decimal.TryParse(rdr["piyasa_fiyati"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out baseListPrice);

                            string kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                            string marka = rdr["marka"]?.ToString() ?? "";

                            if (basePrice <= 0)
                            {
                                TekUrun?.Neden(recordCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                return new N11PriceInfo { Found = false };
                            }

                            if (basePrice > 0)
                            {
                                // Worked case: base 100 with a category rule of 20 percent plus 5
                                // gives 100 × 1.2 + 5 = 125.00, and the brand and type rules are
                                // never queried.
                                decimal? appliedFiyat =
                                    await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", marka, basePrice)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", basePrice);

                                if (!appliedFiyat.HasValue)
                                {
                                    AppendTextSafe($"[N11][KAR ORANI YOK] {magazaAdi}/{tedarikci} → {recordCode} atlandı.\n");
                                    TekUrun?.Neden(recordCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                    return new N11PriceInfo { Found = false };
                                }

                                basePrice = appliedFiyat.Value;
                            }

                            // A list price that is missing or below the sale price becomes the
                            // sale price, so base 125 with list 0 sends list 125.
                            if (baseListPrice < basePrice)
                                baseListPrice = basePrice;

                            // false selects the main-product rewrite rules, which do not depend on
                            // the variant setting.
                            string stockCode = await ConvertN11StockCodeAsync(
                                magazaForDb,
                                tedarikci,
                                recordCode,
                                false,
                                kodAyar);

                            return new N11PriceInfo
                            {
                                Found = !string.IsNullOrWhiteSpace(stockCode),
                                StockCode = stockCode,
                                OriginalCode = recordCode,
                                SalePrice = basePrice,
                                ListPrice = baseListPrice
                            };
                        }
                    }
                }

                // Varyant ise aynı varyant_barkod değerine göre fiyat/kar oranı hesaplanır.
                using (var cmd = new SQLiteCommand(@"
SELECT uv.varyant_barkod,
       uv.varyant_fiyat,
       ut.kategori_yolu,
       ut.marka,
       ut.piyasa_fiyati
FROM urun_varyantlari uv
INNER JOIN urun_tablosu ut
        ON ut.urun_kodu = uv.urun_kodu
       AND ut.kaynak_adi = uv.kaynak_adi
WHERE uv.kaynak_adi = @kaynak
  AND uv.varyant_barkod = @barkod
LIMIT 1", conn))
                {
                    // The variant is matched by barcode and joined to its parent product through
                    // urun_kodu and kaynak_adi. Category, brand and list price come from the
                    // parent, and the sale price from the variant row.
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@barkod", recordCode);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            decimal variantFiyat = 0;
                            decimal variantListPrice = 0;

                            // Same parsing as for the main product; a failed parse leaves 0 and
                            // rejects the variant.
                            decimal.TryParse(rdr["varyant_fiyat"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out variantFiyat);
                            decimal.TryParse(rdr["piyasa_fiyati"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out variantListPrice);

                            string kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                            string marka = rdr["marka"]?.ToString() ?? "";

                            if (variantFiyat <= 0)
                            {
                                TekUrun?.Neden(recordCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                return new N11PriceInfo { Found = false };
                            }

                            if (variantFiyat > 0)
                            {
                                // Same rule order as for the main product, applied to the variant
                                // price.
                                decimal? appliedVariantPrice =
                                    await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, variantFiyat)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", marka, variantFiyat)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", variantFiyat)
                                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", variantFiyat);

                                if (!appliedVariantPrice.HasValue)
                                {
                                    AppendTextSafe($"[N11][KAR ORANI YOK] {magazaAdi}/{tedarikci} → Varyant {recordCode} atlandı.\n");
                                    TekUrun?.Neden(recordCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                    return new N11PriceInfo { Found = false };
                                }

                                variantFiyat = appliedVariantPrice.Value;
                            }

                            if (variantListPrice < variantFiyat)
                                variantListPrice = variantFiyat;

                            // true makes the rewrite depend on the variant barcode setting.
                            string stockCode = await ConvertN11StockCodeAsync(
                                magazaForDb,
                                tedarikci,
                                recordCode,
                                true,
                                kodAyar);

                            return new N11PriceInfo
                            {
                                Found = !string.IsNullOrWhiteSpace(stockCode),
                                StockCode = stockCode,
                                OriginalCode = recordCode,
                                SalePrice = variantFiyat,
                                ListPrice = variantListPrice
                            };
                        }
                    }
                }
            }

            // Reached only when neither table has a row for this supplier and code.
            AppendTextSafe($"[N11][KAYIT YOK] {magazaAdi}/{tedarikci} → {recordCode} urun_tablosu/urun_varyantlari içinde bulunamadı.\n");

            TekUrun?.Neden(recordCode, "Fiyat", "Ürün yerel veritabanında bulunamadı.");
            return new N11PriceInfo { Found = false };
        }

        /// <summary>
        /// Reads no quantity from the database; both queries only confirm that the code exists, as
        /// a product and then as a variant barcode. The quantity comes from the update value, where
        /// a non-integer gives 0 and anything above 999999 is capped. Negative values pass through
        /// and are clamped by the caller.
        /// </summary>
        private async Task<N11StockInfo> BuildStockInfoForRecordAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string recordCode,
            string updateValue,
            KodDegistirAyar kodAyar)
        {
            int quantity = 0;
            // int.TryParse sets 0 on failure, so "12.0", "abc" or null all give quantity 0.
            int.TryParse(updateValue, out quantity);

            // N11'e giden stok değeri en fazla 999999 olarak gönderilir.
            if (quantity > 999999)
                quantity = 999999;

            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT 1
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@urunKodu", recordCode);

                    // ExecuteScalarAsync returns null when no row matches, which sends the lookup
                    // on to the variant table.
                    var result = await cmd.ExecuteScalarAsync();
                    if (result != null)
                    {
                        string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
                        string stockCode = await ConvertN11StockCodeAsync(
                            magazaForDb,
                            tedarikci,
                            recordCode,
                            false,
                            kodAyar);

                        return new N11StockInfo
                        {
                            Found = !string.IsNullOrWhiteSpace(stockCode),
                            StockCode = stockCode,
                            OriginalCode = recordCode,
                            Quantity = quantity
                        };
                    }
                }

                using (var cmd = new SQLiteCommand(@"
SELECT 1
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND varyant_barkod = @barkod
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@barkod", recordCode);

                    var result = await cmd.ExecuteScalarAsync();
                    if (result != null)
                    {
                        string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
                        string stockCode = await ConvertN11StockCodeAsync(
                            magazaForDb,
                            tedarikci,
                            recordCode,
                            true,
                            kodAyar);

                        return new N11StockInfo
                        {
                            Found = !string.IsNullOrWhiteSpace(stockCode),
                            StockCode = stockCode,
                            OriginalCode = recordCode,
                            Quantity = quantity
                        };
                    }
                }
            }

            // Not found in either table, so the caller records the reason and skips the record.
            return new N11StockInfo { Found = false };
        }

        /// <summary>
        /// Turns a local code into the stock code sent to N11. With no settings the original code
        /// stays. Variants are rewritten only when varyant_barkod_degistir equals "evet" (any
        /// case). A random-barcode type takes precedence: the stored new code from n11.sqlite is
        /// used, and when none exists the original code stays, without prefix or suffix. Otherwise
        /// prefix and suffix wrap the code, so prefix "AB" and suffix "-X" turn "123" into
        /// "AB123-X".
        /// </summary>
        private async Task<string> ConvertN11StockCodeAsync(
            string magazaForDb,
            string tedarikci,
            string originalCode,
            bool isVariant,
            KodDegistirAyar kodAyar)
        {
            string stockCode = originalCode;

            if (kodAyar == null)
                return stockCode;

            bool varyantBarkodDegistir =
                !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) &&
                kodAyar.VaryantBarkodDegistir.Equals("evet", StringComparison.OrdinalIgnoreCase);

            bool onKodVar =
                !string.IsNullOrWhiteSpace(kodAyar.OnKod);

            bool arkaKodVar =
                !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

            bool rastgeleBarkodTipiVar =
                !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);

            // VARYANT ÜRÜNLER
            if (isVariant)
            {
                if (!varyantBarkodDegistir)
                    return stockCode;

                // A set random-barcode type blocks the prefix/suffix branch even when no stored
                // code is found.
                if (rastgeleBarkodTipiVar)
                {
                    var rastgeleKod = await GetN11YeniUrunKoduAsync(
                        magazaForDb,
                        originalCode,
                        tedarikci);

                    if (!string.IsNullOrWhiteSpace(rastgeleKod))
                        stockCode = rastgeleKod;
                }
                else if (onKodVar || arkaKodVar)
                {
                    stockCode =
                        (onKodVar ? kodAyar.OnKod : "") +
                        originalCode +
                        (arkaKodVar ? kodAyar.ArkaKod : "");
                }

                return stockCode;
            }

            // NORMAL ÜRÜNLER
            if (rastgeleBarkodTipiVar)
            {
                var rastgeleKod = await GetN11YeniUrunKoduAsync(
                    magazaForDb,
                    originalCode,
                    tedarikci);

                if (!string.IsNullOrWhiteSpace(rastgeleKod))
                    stockCode = rastgeleKod;
            }
            else if (onKodVar || arkaKodVar)
            {
                stockCode =
                    (onKodVar ? kodAyar.OnKod : "") +
                    originalCode +
                    (arkaKodVar ? kodAyar.ArkaKod : "");
            }

            return stockCode;
        }

        /// <summary>
        /// Reads blacklisted codes for one platform, store and supplier from the separate
        /// kara_liste.sqlite file. Stored codes are trimmed and compared case-insensitively, while
        /// record codes are looked up as they come; with no rows the set is empty and nothing is
        /// blocked.
        /// </summary>
        private async Task<HashSet<string>> LoadBlacklistAsync(string platform, string magazaForDb, string tedarikci)
        {
            var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await conn.OpenAsync();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT urun_kodu
FROM kara_liste
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci";

                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string code = rdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(code))
                                list.Add(code.Trim());
                        }
                    }
                }
            }

            return list;
        }

        // ------------------------------------------------------------
        // Mağaza/tedarikçi için tanımlı kritik stok değerini okur.
        // Kritik stok > 0 ise ve gelen stok <= kritik stok ise
        // stok 0 gönderilir.
        // Örnek:
        // Stok 2, Kritik 2 → 0 gönderilir.
        // Stok 3, Kritik 2 → 3 gönderilir.
        // ------------------------------------------------------------
        private async Task<int> GetKritikStokMagazaTedarikciAsync(
            string platform,
            string magazaForDb,
            string tedarikci)
        {
            // Returns 0 for a missing row, NULL or text that is not an integer (such as "2.5"),
            // and 0 turns the rule off.
            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    var result = await cmd.ExecuteScalarAsync();

                    if (result == null || result == DBNull.Value)
                        return 0;

                    int kritikStok;
                    return int.TryParse(result.ToString(), out kritikStok) ? kritikStok : 0;
                }
            }
        }

        /// <summary>
        /// In full mode, reads every row whose field name exactly matches updateType ("Fiyat
        /// Güncelleme" or "Stok Güncelleme") for this supplier and whose value is not NULL. Rows
        /// are only read here, never removed.
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            var records = new List<UpdateRecord>();

            // Tek ürün modunda yalnızca seçili ürünün kayıtları okunur.
            if (TekUrun != null)
            {
                // Hook mode: each key becomes the product code and each value becomes the update
                // value.
                foreach (var kv in await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu))
                    records.Add(new UpdateRecord { urun_kodu = kv.Key, guncellenecek_deger = kv.Value, tedarikci = tedarikci });
                return records;
            }

            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                // There is no ORDER BY, so when two rows resolve to one stock code, whichever is
                // read last sets the item's values.
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, guncellenecek_deger, tedarikci
FROM guncelleme_yap
WHERE guncellenecek_deger IS NOT NULL
  AND guncellenecek_alan = @updateType
  AND tedarikci = @tedarikci", conn))
                {
                    cmd.Parameters.AddWithValue("@updateType", updateType);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            records.Add(new UpdateRecord
                            {
                                urun_kodu = rdr["urun_kodu"]?.ToString(),
                                guncellenecek_deger = rdr["guncellenecek_deger"]?.ToString(),
                                tedarikci = rdr["tedarikci"]?.ToString()
                            });
                        }
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Posts one batch with the store's key and secret as headers. Success comes from the HTTP
        /// status alone. The task id is the body's "id", and it stays null when the body is not
        /// JSON or has no id, because the parse error is swallowed. Error bodies are returned too,
        /// so the caller can find the limit code in them.
        /// </summary>
        private async Task<N11SendResult> TrySendPriceStockJsonToN11Async(
            string jsonPayload,
            string appKey,
            string appSecret)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await httpClient.PostAsync(
                        "https://api.n11.com/ms/product/tasks/price-stock-update",
                        content);

                    string responseContent = await response.Content.ReadAsStringAsync();
                    string taskId = null;
                    try
                    {
                        taskId = JObject.Parse(responseContent)["id"]?.ToString();
                    }
                    catch { }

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
        /// Wraps the items as payload.skus with a fixed integrator value; indented formatting
        /// changes only whitespace.
        /// </summary>
        private string CreateN11PriceStockUpdateJson(List<N11PriceStockSkuItem> skus)
        {
            // Long Task formatı: payload.skus[] kullanılır.
            var request = new N11PriceStockUpdateRequest
            {
                Payload = new N11PriceStockUpdatePayload
                {
                    Integrator = "PazarApi",
                    Skus = skus
                }
            };

            return JsonConvert.SerializeObject(request, Formatting.Indented);
        }

        /// <summary>
        /// Sends a bearer-token GET and throws on a non-success status or when "success" is missing
        /// or false. It returns null when "magazalar" is missing or not an array, which the caller
        /// treats as an empty list.
        /// </summary>
        private async Task<JArray> FetchMagazalarAsync(string url, string bearerToken)
        {
            using (var client = new HttpClient())
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage resp = await client.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception($"Mağaza bilgisi çekilemedi. Status={resp.StatusCode}");
                }

                string body = await resp.Content.ReadAsStringAsync();
                JObject jsonObj = JObject.Parse(body);
                bool success = (bool?)jsonObj["success"] ?? false;
                if (!success)
                {
                    throw new Exception("API isteği success=false döndü (mağaza listesi).");
                }

                return jsonObj["magazalar"] as JArray;
            }
        }

        /// <summary>
        /// Store key used in the magaza columns of every table: name "Shop" with id 42 gives
        /// "[Shop, 42]". Stored keys must match this format exactly, including the space after the
        /// comma.
        /// </summary>
        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            return $"[{magazaAdi}, {magazaId}]";
        }

        /// <summary>
        /// Builds one "   - name" line per row for the store, skipping empty names, or returns a
        /// single placeholder line when there are none. Duplicate rows are not merged, so a
        /// supplier listed twice is processed twice.
        /// </summary>
        private async Task<string> GetTedarikcilerListAsync(string magazaForDb)
        {
            string tedarikciListStr = "";

            using (var connDB = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await connDB.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT tedarikci
FROM magaza_tedarikci_secimi
WHERE magaza = @magaza", connDB))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string tName = rdr["tedarikci"]?.ToString();
                            if (!string.IsNullOrEmpty(tName))
                                tedarikciListStr += "   - " + tName + "\n";
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(tedarikciListStr))
                tedarikciListStr = "   (Herhangi bir tedarikçi kaydı yok)\n";

            return tedarikciListStr;
        }

        /// <summary>
        /// Finds one profit rule and applies it. The column name is placed into the SQL text, and
        /// the callers pass only "kategori", "marka" or "tip". Except for tip "Sabit", the price
        /// must fall within start and end price inclusive. Sorting by start price descending picks
        /// the highest-starting match: for price 80 with ranges 0–100 and 50–200, the 50–200 rule
        /// wins. Returns null when no rule matches.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string filterColumn,
            string filterValue,
            decimal basePrice)
        {
            string rangePart = "";
            // For the fixed type the range is ignored, so its row with the highest start price
            // applies to any price.
            if (!(filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase) && filterValue.Equals("Sabit", StringComparison.OrdinalIgnoreCase)))
            {
                rangePart = "AND @basePrice >= CAST(baslangic_fiyati AS REAL) AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            string query = $@"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND {filterColumn} = @filterValue
  {rangePart}
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1";

            using (var cmd = new SQLiteCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@filterValue", filterValue);
                cmd.Parameters.AddWithValue("@basePrice", basePrice);

                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        decimal artisYuzde = 0;
                        decimal ekTutar = 0;

                        // A missing or unparseable rate or amount counts as 0; a rule with both at
                        // 0 still returns the base price and counts as a match.
                        decimal.TryParse(rdr["artis_orani"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out artisYuzde);
                        decimal.TryParse(rdr["ek_tutar"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out ekTutar);

                        // Worked case: base 80, rate 25 and amount 10 give 80 × 1.25 + 10 =
                        // 110.00; a rounding midpoint such as 33.335 becomes 33.34.
                        decimal finalValue = basePrice * (1 + (artisYuzde / 100)) + ekTutar;
                        return Math.Round(finalValue, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the code-rewrite settings for the store and supplier. NULL columns become empty
        /// strings, which ConvertN11StockCodeAsync treats as unset, and no row gives null.
        /// </summary>
        private async Task<KodDegistirAyar> GetN11KodDegistirAyarAsync(string magazaForDb, string tedarikci)
        {
            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'N11'
  AND magaza   = @magaza
  AND tedarikci = @tedarikci
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            return new KodDegistirAyar
                            {
                                OnKod = rdr["on_kod"] != DBNull.Value ? rdr["on_kod"].ToString() : "",
                                ArkaKod = rdr["arka_kod"] != DBNull.Value ? rdr["arka_kod"].ToString() : "",
                                RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"] != DBNull.Value ? rdr["rastgele_barkod_tipi"].ToString() : "",
                                VaryantBarkodDegistir = rdr["varyant_barkod_degistir"] != DBNull.Value ? rdr["varyant_barkod_degistir"].ToString() : ""
                            };
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a stored replacement code from the separate n11.sqlite file. No row gives null and
        /// a NULL value gives an empty string, and the caller treats both as no code.
        /// </summary>
        private async Task<string> GetN11YeniUrunKoduAsync(
            string magazaForDb,
            string urunKodu,
            string tedarikci)
        {
            using (var conn = new SQLiteConnection(
                "Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    var result = await cmd.ExecuteScalarAsync();

                    return result?.ToString();
                }
            }
        }

        // Long task sonucunu 2 sn aralıklarla en fazla 30 kez sorgular;
        // reddedilen ürün sayısını, ilk sebebi ve saatlik limit durumunu özetler.
        private async Task<N11GorevOzeti> GorevSonucunuBekleAsync(
            long gorevId, string appKey, string appSecret)
        {
            // Polls the task-detail endpoint for one page of 1000 SKUs, which matches the largest
            // batch, so one page covers a whole batch.
            var ozet = new N11GorevOzeti();
            const int MaxPageSize = 1000;
            string gonderilenJson = JsonConvert.SerializeObject(new
            {
                id = gorevId,
                pageable = new { page = 0, size = MaxPageSize }
            });

            int deneme = 0;
            // Each try uses a new client. Any exception, whether network, HTTP or JSON, is
            // swallowed and counts as a try.
            while (deneme < 30)
            {
                try
                {
                    using (var http = new HttpClient())
                    using (var icerik = new StringContent(gonderilenJson, Encoding.UTF8, "application/json"))
                    {
                        http.DefaultRequestHeaders.Add("appkey", appKey);
                        http.DefaultRequestHeaders.Add("appsecret", appSecret);

                        HttpResponseMessage yanit = await http.PostAsync(
                            "https://api.n11.com/ms/product/task-details/page-query", icerik);
                        string govde = await yanit.Content.ReadAsStringAsync();

                        if (yanit.IsSuccessStatusCode)
                        {
                            JObject doc = JObject.Parse(govde);
                            string durum = doc["status"]?.ToString() ?? "";
                            // A missing or non-array "skus.content" leaves the counts at 0, and
                            // only the task status decides.
                            JArray skus = doc.SelectToken("skus.content") as JArray;

                            int hatali = 0;
                            string ilkSebep = null;
                            bool saatlikLimit = false;

                            if (skus != null)
                            {
                                foreach (var s in skus)
                                {
                                    var reasons = new List<string>();
                                    var skuReasons = s["reasons"] as JArray;
                                    if (skuReasons != null) reasons.AddRange(skuReasons.Select(x => x.ToString()));
                                    var detailReasons = s.SelectToken("sku.reasons") as JArray;
                                    if (detailReasons != null) reasons.AddRange(detailReasons.Select(x => x.ToString()));
                                    // Reasons from the SKU and from its nested sku object are
                                    // merged, blanks removed, duplicates dropped and the rest
                                    // joined with " | ".
                                    string reasonText = string.Join(" | ", reasons.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());

                                    // Saatlik talep limiti dolmuşsa aynı paket beklenip yeniden gönderilir.
                                    if (reasonText.IndexOf("Saatlik talep limitiniz dolmuştur", StringComparison.OrdinalIgnoreCase) >= 0)
                                        saatlikLimit = true;

                                    // Any SKU status other than SUCCESS, a missing one included,
                                    // counts as rejected.
                                    if (!string.Equals(s["status"]?.ToString(), "SUCCESS", StringComparison.OrdinalIgnoreCase))
                                    {
                                        hatali++;
                                        // Only the first non-empty reason is kept, cut to 300
                                        // characters.
                                        if (ilkSebep == null && !string.IsNullOrWhiteSpace(reasonText)) ilkSebep = reasonText.Length > 300 ? reasonText.Substring(0, 300) : reasonText;
                                    }
                                }
                            }

                            // The limit check runs before the status check, so a limit is reported
                            // even while the task is still running, with Hatali left at 0.
                            if (saatlikLimit) { ozet.Tamamlandi = true; ozet.Limit = true; return ozet; }

                            // Only PROCESSED and REJECT end the wait; any other status keeps
                            // polling. A REJECT without SKU reasons gets a generic reason.
                            if (string.Equals(durum, "PROCESSED", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(durum, "REJECT", StringComparison.OrdinalIgnoreCase))
                            {
                                ozet.Tamamlandi = true;
                                ozet.Hatali = hatali;
                                ozet.IlkSebep = ilkSebep ?? (string.Equals(durum, "REJECT", StringComparison.OrdinalIgnoreCase) ? "görev reddedildi" : null);
                                return ozet;
                            }
                        }
                    }
                }
                catch { }

                // The 2-second wait also follows failed requests and non-success statuses.
                await Task.Delay(2000);
                deneme++;
            }

            // All 30 tries ran without a final status, so Tamamlandi stays false.
            return ozet;
        }

        // Ürünün tedarikçi fiyatı 0'dan büyük ve tanımlı bir kâr oranına
        // uyuyorsa true döner.
        private async Task<bool> FiyatGecerliMiAsync(string magazaForDb, string tedarikci, string kod)
        {
            // Repeats the price lookup of BuildPriceInfoForRecordAsync (main product first, then
            // variant barcode, same rule order) but only reports validity. It returns false when
            // the code is not found, the supplier price is 0 or less, no rule matches, or the
            // adjusted price is not above 0: base 10 with rate 0 and amount -15 gives -5, so
            // false.
            using (var conn = new SQLiteConnection(
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                bool fiyatBulundu = false;
                decimal taban = 0;
                string kategoriYolu = "";
                string marka = "";

                using (var cmd = new SQLiteCommand(@"
SELECT fiyat, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @kod
ORDER BY rowid
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    cmd.Parameters.AddWithValue("@kod", kod);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            fiyatBulundu = true;
                            decimal.TryParse(rdr["fiyat"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out taban);
                            kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                            marka = rdr["marka"]?.ToString() ?? "";
                        }
                    }
                }

                if (!fiyatBulundu)
                {
                    using (var cmd = new SQLiteCommand(@"
SELECT uv.varyant_fiyat,
       ut.kategori_yolu,
       ut.marka
FROM urun_varyantlari uv
INNER JOIN urun_tablosu ut
        ON ut.urun_kodu = uv.urun_kodu
       AND ut.kaynak_adi = uv.kaynak_adi
WHERE uv.kaynak_adi = @kaynak
  AND uv.varyant_barkod = @kod
LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        cmd.Parameters.AddWithValue("@kod", kod);

                        using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                        {
                            if (await rdr.ReadAsync())
                            {
                                fiyatBulundu = true;
                                decimal.TryParse(rdr["varyant_fiyat"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out taban);
                                kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "";
                                marka = rdr["marka"]?.ToString() ?? "";
                            }
                        }
                    }
                }

                // An unparseable price stays 0 and fails here as well.
                if (!fiyatBulundu || taban <= 0)
                    return false;

                decimal? sonFiyat =
                    await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, taban)
                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", marka, taban)
                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", taban)
                    ?? await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", taban);

                return sonFiyat.HasValue && sonFiyat.Value > 0;
            }
        }

        /// <summary>
        /// Called from thread-pool tasks. When off the UI thread, Invoke runs the append on the UI
        /// thread and waits for it to finish, so log lines keep their order.
        /// </summary>
        private void AppendTextSafe(string text)
        {
            if (OutputRichTextBox == null) return;
            if (OutputRichTextBox.InvokeRequired)
            {
                OutputRichTextBox.Invoke(new Action(() =>
                {
                    OutputRichTextBox.AppendText(text);
                }));
            }
            else
            {
                OutputRichTextBox.AppendText(text);
            }
        }

        /// <summary>
        /// One pending update row. guncellenecek_deger stays as text and is parsed only by the
        /// stock path.
        /// </summary>
        private sealed class UpdateRecord
        {
            public string urun_kodu { get; set; }
            public string guncellenecek_deger { get; set; }
            public string tedarikci { get; set; }
        }

        /// <summary>
        /// Empty strings mean a setting is not used; the variant rewrite turns on only for "evet".
        /// </summary>
        private sealed class KodDegistirAyar
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleBarkodTipi { get; set; }
            public string VaryantBarkodDegistir { get; set; }
        }

        // N11 Long Task fiyat/stok request objeleri
        private sealed class N11PriceStockUpdateRequest
        {
            /// <summary>
            /// Root object of the request body, serialized as {"payload": {...}}.
            /// </summary>
            [JsonProperty("payload")]
            public N11PriceStockUpdatePayload Payload { get; set; }
        }

        private sealed class N11PriceStockUpdatePayload
        {
            [JsonProperty("integrator")]
            public string Integrator { get; set; }

            /// <summary>
            /// Batches are assigned here directly, so the initial empty list is replaced.
            /// </summary>
            [JsonProperty("skus")]
            public List<N11PriceStockSkuItem> Skus { get; set; } = new List<N11PriceStockSkuItem>();
        }

        /// <summary>
        /// The fields are nullable so an item can carry only a quantity or only prices, depending
        /// on the update type that built it.
        /// </summary>
        private sealed class N11PriceStockSkuItem
        {
            [JsonProperty("stockCode")]
            public string StockCode { get; set; }

            [JsonProperty("quantity")]
            public int? Quantity { get; set; }

            [JsonProperty("salePrice")]
            public decimal? SalePrice { get; set; }

            [JsonProperty("listPrice")]
            public decimal? ListPrice { get; set; }

            [JsonProperty("currencyType")]
            public string CurrencyType { get; set; }
        }
    }
}
