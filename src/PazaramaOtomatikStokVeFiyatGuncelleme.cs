/*
 * Sends stock and price updates from local SQLite databases to a marketplace API for every store
 * in a remotely fetched store list. ProcessUpdatesAsync fans stores out with at most ten running
 * at once, and each store runs a price update and then a stock update for every supplier selected
 * for it. ProcessUpdateTypeForStoreAsync reads the pending records and applies the blacklist, the
 * critical-stock threshold, the four-step profit rules and barcode rewriting. It then posts the
 * resulting items in chunks through PostJsonWithRetryAsync. The HttpClient and the rate-limit
 * deadline are static, so every instance and every concurrent store task shares them.
 * TekUrunCalistirAsync enters the same path for one supplier, with the TekUrun hook supplying the
 * records and filtering the items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Holds no per-run state besides the two settable properties, so one instance can serve the
    /// concurrent store tasks started by ProcessUpdatesAsync.
    /// </summary>
    public sealed class PazaramaOtomatikStokVeFiyatGuncelleme
    {
        /// <summary>
        /// Target of Log; when it is null, every log line is dropped silently.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }
        /// <summary>
        /// When set, switches to single-product mode. Records come from
        /// TekUrunKancasi.KayitlarAsync instead of the guncelleme_yap table. StokEkle and FiyatEkle
        /// decide whether each built item is added, Neden receives the reason an item was skipped,
        /// Yanit receives each API response, and the pause between chunks is skipped.
        /// </summary>
        public TekUrunKancasi TekUrun { get; set; }

        // OpenCart DB
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        // Pazarama rastgele barkod DB
        private const string PazaramaRandomConnStr = "Data Source=pazarama.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Maximum items per request body. For example, 2500 items go out as 1000, 1000 and 500.
        /// </summary>
        private const int ChunkSizeApi = 1000;
        /// <summary>
        /// Pause after every chunk in bulk mode, the last chunk included.
        /// </summary>
        private const int DelayBetweenChunksMs = 15000;


        /// <summary>
        /// Guards _pzNextAllowedUtc, which every instance and thread reads and writes.
        /// </summary>
        private static readonly object _pzRateLock = new object();
        /// <summary>
        /// Earliest UTC time at which any request may be sent. PushRateLimitDelay only moves it
        /// later and WaitIfRateLimitedAsync waits for it; MinValue means no wait.
        /// </summary>
        private static DateTime _pzNextAllowedUtc = DateTime.MinValue;
        /// <summary>
        /// A single client reused for all posts; each request sets its own Authorization header, so
        /// no per-store state lives on the client.
        /// </summary>
        private static readonly HttpClient _pzHttp = new HttpClient();

        private const string StoreUrl = "https://www.store-service.example/opencart_pazaryeri_entegrasyonu/pazarama/pazarama_aboneligi_bitmemis_magazalar.php";
        private const string UpdateStockUrl = "https://isortagimapi.pazarama.com/product/updateStock-v2";
        private const string UpdatePriceUrl = "https://isortagimapi.pazarama.com/product/updatePrice-v2";
        private const string TokenUrl = "https://isortagimgiris.pazarama.com/connect/token";

        // ========================= MAIN =========================
        public async Task ProcessUpdatesAsync()
        {
            // A null result covers both a failed fetch and a success=false reply; FetchStoresAsync
            // has already logged the cause.
            var stores = await FetchStoresAsync(StoreUrl, GlobalSettings.Token).ConfigureAwait(false);

            if (stores == null || stores.Count == 0)
            {
                Log("[PZ] Mağaza bulunamadı.\n");
                return;
            }

            // Caps concurrent stores at ten. WaitAsync runs before each Task.Run, so the loop
            // itself stalls while ten stores are in flight.
            var sem = new SemaphoreSlim(10);
            var tasks = new List<Task>();

            foreach (var store in stores)
            {
                await sem.WaitAsync().ConfigureAwait(false);

                // Each store runs on its own task. The try/finally releases the semaphore even
                // when validation returns early or an exception escapes, otherwise the loop would
                // stall for good after ten failures.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        string magazaAdi = store["magaza_adi"]?.ToString() ?? "";
                        string magazaId = store["magaza_id"]?.ToString() ?? "";
                        string apiKey = store["api_key"]?.ToString() ?? "";
                        string apiSecretKey = store["api_secret_key"]?.ToString() ?? "";

                        // All four values are required; a store missing any of them is logged and
                        // skipped without touching the others.
                        if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
                        {
                            Log("[PZ] Eksik mağaza parametresi (magaza_adi/magaza_id/api_key/api_secret).\n");
                            return;
                        }

                        await ProcessSingleStoreAsync(magazaAdi, magazaId, apiKey, apiSecretKey).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged whole, stack trace included, and swallowed, so
                        // one failing store never cancels Task.WhenAll for the rest.
                        Log("[PZ][HATA] Mağaza task hatası: " + ex + "\n");
                    }
                    finally
                    {
                        sem.Release();
                    }
                }));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one store: it builds the bracketed store key used in every table, fetches a token
        /// up front, and then processes each selected supplier in turn, price first and stock
        /// second.
        /// </summary>
        private async Task ProcessSingleStoreAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey)
        {
            // Every local table keys stores by this bracketed text, not by the raw id.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            Log($"*** [PZ] Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");

            await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);

            var suppliers = await GetSelectedSuppliersAsync("Pazarama", magazaForDb).ConfigureAwait(false);

            // With no supplier rows in magaza_tedarikci_secimi for this store, nothing is sent for
            // it.
            if (suppliers.Count == 0)
            {
                Log("   • Tedarikçi bulunamadı, atlanıyor.\n");
                Log(new string('-', 80) + "\n\n");
                return;
            }

            // The object returned for this apiKey is awaited around both updates of each supplier
            // and released in finally, so the price and stock runs of one supplier happen while it
            // is held.
            var saticiKilidi = Ana_form.PazaramaSaticiKilidi(apiKey);

            foreach (var ted in suppliers)
            {
                await saticiKilidi.WaitAsync().ConfigureAwait(false);
                try
                {
                    await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, magazaForDb, ted).ConfigureAwait(false);
                    await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, magazaForDb, ted).ConfigureAwait(false);
                }
                finally
                {
                    saticiKilidi.Release();
                }
            }

            Log(new string('-', 80) + "\n\n");
        }

        /// <summary>
        /// Single-product entry point for one supplier. It skips the store list and the supplier
        /// query, and runs the price update before the stock update when both are requested,
        /// matching the bulk order.
        /// </summary>
        public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey, string tedarikci, bool stok, bool fiyat)
        {
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            if (fiyat)
            {
                await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, magazaForDb, tedarikci).ConfigureAwait(false);
            }
            if (stok)
            {
                await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, magazaForDb, tedarikci).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the critical-stock threshold for a store/supplier pair. A missing row, SQL NULL or
        /// a value that is not an integer all return 0, which KritikStokUygula treats as "no
        /// threshold".
        /// </summary>
        private async Task<int> GetKritikStokMagazaTedarikciAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci)
        {
            const string sql = @"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                object val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

                if (val == null || val == DBNull.Value)
                    return 0;

                int k;
                // A stored value such as "5.0" fails int.TryParse and also yields 0.
                return int.TryParse(val.ToString(), out k) ? k : 0;
            }
        }

        // ========================= CORE (Pazarama) =========================
        private async Task ProcessUpdateTypeForStoreAsync(string updateType, string apiKey, string apiSecretKey, string magazaForDb, string tedarikci)
        {
            await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);

            // In bulk mode these are the guncelleme_yap rows for this update type and supplier; an
            // empty list ends the run with only a log line.
            var records = await GetUpdateRecordsAsync(updateType, tedarikci).ConfigureAwait(false);

            if (records.Count == 0)
            {
                Log($"[PZ] {magazaForDb}/{tedarikci} → {updateType}: güncellenecek kayıt yok.\n");
                return;
            }

            Log($"[PZ] {magazaForDb}/{tedarikci} → {updateType} başladı (kayıt: {records.Count})...\n");

            int kritikStok = 0;
            using (var opencartConn = new SQLiteConnection(OpenCartConnStr))
            {
                await opencartConn.OpenAsync().ConfigureAwait(false);
                var barcodeSettings = await GetKodDegistirAyarAsync(opencartConn, "Pazarama", magazaForDb, tedarikci).ConfigureAwait(false);
                // The threshold is read once and reused for every record and variant in this run.
                kritikStok = await GetKritikStokMagazaTedarikciAsync(opencartConn, "Pazarama", magazaForDb, tedarikci ?? "").ConfigureAwait(false);
            }

            // Kara listedeki kodlar stoktan SİLİNMEZ; stok kartına yine gönderilir ama quantity 0 olur.
            var karaListedeKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This database is opened without WAL or a busy timeout, unlike the other two.
            using (var karaConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await karaConn.OpenAsync().ConfigureAwait(false);
                using (var cmd = karaConn.CreateCommand())
                {
                    // Only this store and supplier count. Codes are trimmed and compared
                    // case-insensitively, so " ab12" in the table matches "AB12" in a record.
                    cmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Pazarama' AND magaza = @m AND tedarikci = @t";
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string k = rdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k))
                                karaListedeKodlar.Add(k.Trim());
                        }
                    }
                }
            }

            // Counts stock items forced to 0 because no profit rule priced them or their price was
            // 0; it is only reported in the log after the loop.
            int aciklamastokAdedi = 0;
            // Holds anonymous objects, so the stock and price shapes serialize with the exact
            // property names the API body uses.
            var items = new List<object>();

            using (var opencartConn = new SQLiteConnection(OpenCartConnStr))
            {
                await opencartConn.OpenAsync().ConfigureAwait(false);

                foreach (var rec in records)
                {
                    string rootOpencartCode = (rec.urun_kodu ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(rootOpencartCode)) continue;

                    // Decides whether the record's code is itself a variant barcode. That changes
                    // both how the sent barcode is rewritten and which table supplies price and
                    // category.
                    bool isVariantBarcode = await IsVariantBarcodeAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false);
                    string jsonBarcode = await GetBarcodeForJsonAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, rootOpencartCode, isVariantBarcode).ConfigureAwait(false);

                    // ---------- STOK ----------
                    if (string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase))
                    {
                        int qty;
                        // A stock value that does not parse as an integer drops the record
                        // entirely rather than sending 0.
                        if (!int.TryParse(rec.guncellenecek_deger, out qty)) continue;
                        // The critical threshold applies before any other rule. With a threshold
                        // of 5, a quantity of 3 becomes 0 and a quantity of 8 stays 8.
                        qty = KritikStokUygula(qty, ref kritikStok);

                        // Parent product data is loaded only for a non-variant code. For variant
                        // codes info stays null and vinfoStok is used instead.
                        var info = isVariantBarcode ? null : await TryGetProductInfoAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false);

                        if (!isVariantBarcode)
                        {
                            // A parent that has variants is never sent under its own barcode. Each
                            // variant is sent with the stock stored in urun_varyantlari, and the
                            // record's own quantity is dropped.
                            var variants = await GetVariantRowsByParentAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false);
                            if (variants.Count > 0)
                            {
                                foreach (var v in variants)
                                {
                                    var vBarcode = await GetBarcodeForJsonAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, v.Barcode, true).ConfigureAwait(false);
                                    var qtyFinal = KritikStokUygula(v.Stock, ref kritikStok);
                                    // Blacklisting either the variant barcode or its parent code
                                    // zeroes the variant.
                                    if (karaListedeKodlar.Contains(v.Barcode) || karaListedeKodlar.Contains(rootOpencartCode))
                                        qtyFinal = 0;
                                    if (qtyFinal > 0)
                                    {
                                        // Validates the variant's own price against the parent's
                                        // category and brand. If the parent row was not found,
                                        // FiyatGecerliMiAsync returns false and the variant goes
                                        // out as 0.
                                        var gecerli = await FiyatGecerliMiAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, info, v.Price).ConfigureAwait(false);
                                        if (!gecerli) { qtyFinal = 0; aciklamastokAdedi++; }
                                    }
                                    // In bulk mode every item is added, zero quantities included;
                                    // in single-product mode the hook's return value decides.
                                    if (TekUrun == null || TekUrun.StokEkle(vBarcode, v.Barcode, qtyFinal))
                                        items.Add(new { barcode = vBarcode, quantity = qtyFinal });
                                }
                                continue;
                            }
                        }

                        // For a variant barcode, loads the parent's code, category, brand and the
                        // variant's own price, which the blacklist check and price validation
                        // below need.
                        var vinfoStok = isVariantBarcode ? await TryGetVariantInfoAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false) : null;
                        // Either the variant barcode itself or its parent code being blacklisted
                        // forces 0.
                        if (karaListedeKodlar.Contains(rootOpencartCode) || (vinfoStok != null && !string.IsNullOrEmpty(vinfoStok.UrunKodu) && karaListedeKodlar.Contains(vinfoStok.UrunKodu)))
                            qty = 0;
                        // Price validity is only checked for a positive quantity, so a zero never
                        // adds to aciklamastokAdedi.
                        if (qty > 0)
                        {
                            bool gecerli;
                            if (isVariantBarcode)
                            {
                                // A variant whose parent is missing, or whose price is 0 or less,
                                // is treated as invalid and its stock is sent as 0.
                                gecerli = false;
                                if (vinfoStok.Found && vinfoStok.Price > 0)
                                {
                                    var adj = await GetAdjustedPrice4StepAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, vinfoStok.KategoriYolu ?? "", vinfoStok.Marka ?? "", vinfoStok.Price).ConfigureAwait(false);
                                    gecerli = adj.HasValue && adj.Value > 0;
                                }
                            }
                            else
                            {
                                // A missing product passes 0 as the price, which
                                // FiyatGecerliMiAsync rejects.
                                gecerli = await FiyatGecerliMiAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, info, info != null ? info.UrunFiyat : 0m).ConfigureAwait(false);
                            }
                            if (!gecerli) { qty = 0; aciklamastokAdedi++; }
                        }
                        if (TekUrun == null || TekUrun.StokEkle(jsonBarcode, rootOpencartCode, qty))
                            items.Add(new { barcode = jsonBarcode, quantity = qty });
                        continue;
                    }

                    // ---------- FİYAT ----------
                    if (string.Equals(updateType, "Fiyat Güncelleme", StringComparison.OrdinalIgnoreCase))
                    {
                        // TryGetProductInfoAsync never returns null, so Found alone decides
                        // between the product path here and the variant-barcode path in the else
                        // branch.
                        var info = await TryGetProductInfoAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false);
                        if (info.Found)
                        {
                            string kategoriYolu = info.KategoriYolu ?? "";
                            string urunMarka = info.Marka ?? "";

                            // ✅ 4 kademeli öncelik: Kategori → Marka → Aralıklı → Sabit
                            var variants = await GetVariantRowsByParentAsync(opencartConn, tedarikci, info.UrunKodu).ConfigureAwait(false);
                            // Each variant is priced from its own supplier price but with the
                            // parent's category and brand, and is sent under its own rewritten
                            // barcode. The parent code itself gets no price item.
                            if (variants.Count > 0)
                            {
                                foreach (var v in variants)
                                {
                                    decimal vPriceRaw = v.Price;
                                    if (vPriceRaw <= 0)
                                    {
                                        // Neden is reached only through ?., so these skip reasons
                                        // are recorded in single-product mode and silently skipped
                                        // in bulk mode.
                                        TekUrun?.Neden(v.Barcode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                        continue;
                                    }
                                    var vAdj = await GetAdjustedPrice4StepAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, kategoriYolu, urunMarka, vPriceRaw).ConfigureAwait(false);
                                    if (!vAdj.HasValue || vAdj.Value <= 0)
                                    {
                                        TekUrun?.Neden(v.Barcode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                        continue;
                                    }
                                    decimal priceAfterVar = vAdj.Value;
                                    // The blacklist is checked only after a price was computed, so
                                    // a blacklisted variant with no matching profit rule is
                                    // reported with the profit-rule reason instead.
                                    if (karaListedeKodlar.Contains(v.Barcode) || karaListedeKodlar.Contains(rootOpencartCode))
                                    {
                                        TekUrun?.Neden(v.Barcode, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                        continue;
                                    }

                                    // The list price is never below the sale price. For example, a
                                    // stored list price of 150 and a computed sale price of 180
                                    // give listPrice 180, while 200 and 180 keep 200.
                                    decimal piyasaFiyatiVar = (info.PiyasaFiyat < priceAfterVar) ? priceAfterVar : info.PiyasaFiyat;
                                    decimal piyasaVar = piyasaFiyatiVar;
                                    string jsonBarcodeVar = await GetBarcodeForJsonAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, v.Barcode, true).ConfigureAwait(false);
                                    // The rewritten code can come back empty only when the variant
                                    // barcode itself is blank, because a failed random lookup
                                    // falls back to the original code.
                                    if (string.IsNullOrWhiteSpace(jsonBarcodeVar))
                                    {
                                        TekUrun?.Neden(v.Barcode, "Fiyat", "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.");
                                        continue;
                                    }
                                    if (TekUrun == null || TekUrun.FiyatEkle(jsonBarcodeVar, v.Barcode, priceAfterVar, piyasaVar))
                                        items.Add(new { barcode = jsonBarcodeVar, listPrice = piyasaVar, salePrice = priceAfterVar });
                                }
                                continue;
                            }

                            // A product with no variants is priced from its own supplier price and
                            // sent under the barcode computed before the branch.
                            decimal urunFiyatRaw = info.UrunFiyat;
                            if (urunFiyatRaw <= 0)
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                continue;
                            }
                            var urunAdj = await GetAdjustedPrice4StepAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, kategoriYolu, urunMarka, urunFiyatRaw).ConfigureAwait(false);
                            if (!urunAdj.HasValue || urunAdj.Value <= 0)
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                continue;
                            }
                            decimal priceAfter = urunAdj.Value;
                            if (karaListedeKodlar.Contains(rootOpencartCode))
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                continue;
                            }

                            decimal piyasaFiyati = (info.PiyasaFiyat < priceAfter) ? priceAfter : info.PiyasaFiyat;
                            decimal piyasa = piyasaFiyati;

                            if (TekUrun == null || TekUrun.FiyatEkle(jsonBarcode, rootOpencartCode, priceAfter, piyasa))
                                items.Add(new { barcode = jsonBarcode, listPrice = piyasa, salePrice = priceAfter });
                        }
                        else
                        {
                            // The code is not a product row, so it is tried as a variant barcode.
                            // Price comes from the variant, while category, brand and list price
                            // come from its parent.
                            var vinfo = await TryGetVariantInfoAsync(opencartConn, tedarikci, rootOpencartCode).ConfigureAwait(false);
                            if (!vinfo.Found)
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Ürün yerel veritabanında bulunamadı.");
                                continue;
                            }

                            decimal vPriceRaw = vinfo.Price;
                            if (vPriceRaw <= 0)
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                continue;
                            }
                            var vAdj = await GetAdjustedPrice4StepAsync(opencartConn, "Pazarama", magazaForDb, tedarikci, vinfo.KategoriYolu, vinfo.Marka, vPriceRaw).ConfigureAwait(false);
                            if (!vAdj.HasValue || vAdj.Value <= 0)
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                continue;
                            }
                            decimal priceAfterVar = vAdj.Value;
                            // Either the variant barcode or its parent code being blacklisted
                            // blocks the price item.
                            if (karaListedeKodlar.Contains(rootOpencartCode) || karaListedeKodlar.Contains(vinfo.UrunKodu ?? ""))
                            {
                                TekUrun?.Neden(rootOpencartCode, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                continue;
                            }

                            decimal piyasaFiyatiVar = (vinfo.PiyasaFiyat < priceAfterVar) ? priceAfterVar : vinfo.PiyasaFiyat;
                            decimal piyasaVar = piyasaFiyatiVar;

                            if (TekUrun == null || TekUrun.FiyatEkle(jsonBarcode, rootOpencartCode, priceAfterVar, piyasaVar))
                                items.Add(new { barcode = jsonBarcode, listPrice = piyasaVar, salePrice = priceAfterVar });
                        }
                        continue;
                    }
                }
            }

            if (aciklamastokAdedi > 0)
            {
                Log($"[PZ] {magazaForDb}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {aciklamastokAdedi} ürünün stoğu 0 gönderilecek.\n");
            }

            // Reached when every record was skipped. In single-product mode this also covers the
            // hook rejecting every item.
            if (items.Count == 0)
            {
                Log($"[PZ] {magazaForDb}/{tedarikci} → {updateType}: gönderilecek item yok.\n");
                return;
            }

            // The update type text alone picks both the endpoint and the log prefix, so any value
            // other than "Stok Güncelleme" is sent to the price endpoint.
            string url = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase) ? UpdateStockUrl : UpdatePriceUrl;
            string logName = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase) ? "[PZ-STOK]" : "[PZ-FIYAT]";

            var chunks = SplitList(items, ChunkSizeApi);

            for (int i = 0; i < chunks.Count; i++)
            {
                // A token is requested again for every chunk, since a run with several chunks and
                // 15 s pauses can outlive the one fetched earlier.
                string accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);

                var body = new { items = chunks[i] };
                string json = JsonConvert.SerializeObject(body);

                // Allows up to six retries on top of the first attempt for 429 replies, plus one
                // token refresh on 401/403; see PostJsonWithRetryAsync.
                var result = await PostJsonWithRetryAsync(url, accessToken, json, logName, apiKey, apiSecretKey, 6).ConfigureAwait(false);
                TekUrun?.Yanit(logName, result.code, result.body);
                bool ok = result.ok;
                if (ok)
                {
                    try
                    {
                        // An HTTP 2xx reply can still carry success=false. Only a real JSON
                        // boolean false flips ok; a missing key, another type or an unparsable
                        // body keeps the HTTP verdict.
                        var jo = JObject.Parse(result.body ?? "");
                        var sjToken = jo["success"];
                        if (sjToken != null && sjToken.Type == JTokenType.Boolean && !sjToken.Value<bool>())
                            ok = false;
                    }
                    catch { /* parse edilemezse HTTP 2xx'e göre devam */ }
                }

                // A failed chunk is only logged. The loop moves on to the next chunk and nothing
                // is resent.
                if (ok)
                    Log($"{logName} {magazaForDb}/{tedarikci} → paket {i + 1}/{chunks.Count}: {chunks[i].Count} kayıt sıraya alındı.\n");
                else
                    Log($"{logName} {magazaForDb}/{tedarikci} → HTTP {result.code} Body: {TrimBody(result.body, 400)}\n");

                // Bulk runs wait 15 s after every chunk, the last one included; single-product
                // runs skip the wait.
                if (TekUrun == null)
                    await Task.Delay(DelayBetweenChunksMs).ConfigureAwait(false);
            }

            Log($"[PZ] {magazaForDb}/{tedarikci} → {updateType} tamamlandı. (gönderilen item: {items.Count})\n");
        }

        /// <summary>
        /// Returns the pending records for one update type and supplier, either from the
        /// single-product hook or from guncelleme_yap. Rows with a NULL value are excluded by the
        /// SQL itself.
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            var records = new List<UpdateRecord>();

            if (TekUrun != null)
            {
                // The hook's key becomes the product code and its value the raw update value, in
                // the same string form as the table rows.
                foreach (var kv in await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu).ConfigureAwait(false))
                    records.Add(new UpdateRecord { urun_kodu = kv.Key, guncellenecek_deger = kv.Value, tedarikci = tedarikci });
                return records;
            }

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                string sql = @"
SELECT urun_kodu, guncellenecek_deger, tedarikci
FROM guncelleme_yap
WHERE guncellenecek_deger IS NOT NULL
  AND guncellenecek_alan = @updateType
  AND tedarikci = @tedarikci;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@updateType", updateType);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // A SQL NULL arrives as DBNull, whose ToString is empty, so every
                            // field is a string and never null.
                            records.Add(new UpdateRecord
                            {
                                urun_kodu = rdr["urun_kodu"] != null ? rdr["urun_kodu"].ToString() : "",
                                guncellenecek_deger = rdr["guncellenecek_deger"] != null ? rdr["guncellenecek_deger"].ToString() : "",
                                tedarikci = rdr["tedarikci"] != null ? rdr["tedarikci"].ToString() : ""
                            });
                        }
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Returns the barcode rewriting settings for one platform/store/supplier, or null when no
        /// row exists. It runs a query on every call, and GetBarcodeForJsonAsync calls it once per
        /// code.
        /// </summary>
        private async Task<BarcodeSettings> GetKodDegistirAyarAsync(SQLiteConnection conn, string platform, string magaza, string tedarikci)
        {
            const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform=@p AND magaza=@m AND tedarikci=@t
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@p", platform);
                cmd.Parameters.AddWithValue("@m", magaza);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        return new BarcodeSettings
                        {
                            OnKod = rdr["on_kod"] != null ? rdr["on_kod"].ToString() : "",
                            ArkaKod = rdr["arka_kod"] != null ? rdr["arka_kod"].ToString() : "",
                            RastgeleTip = rdr["rastgele_barkod_tipi"] != null ? rdr["rastgele_barkod_tipi"].ToString() : "",
                            VaryantDegistir = rdr["varyant_barkod_degistir"] != null ? rdr["varyant_barkod_degistir"].ToString() : ""
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when the code appears as a variant barcode of this supplier. ExecuteScalar returns
        /// null when no row matches.
        /// </summary>
        private async Task<bool> IsVariantBarcodeAsync(SQLiteConnection conn, string tedarikci, string barcode)
        {
            const string sql = @"
SELECT 1
FROM urun_varyantlari
WHERE kaynak_adi = @t AND varyant_barkod = @b
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@b", barcode ?? "");
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return v != null;
            }
        }

        /// <summary>
        /// Turns a local code into the code sent to the API. A blank input, missing settings, or a
        /// variant barcode without varyant_barkod_degistir set to "evet" returns the trimmed code
        /// unchanged. A random barcode type takes precedence over prefix/suffix; when the lookup
        /// finds nothing the trimmed code is returned unchanged. Otherwise the prefix and suffix
        /// wrap it, so on_kod "AB", arka_kod "X" and code "123" give "AB123X".
        /// </summary>
        private async Task<string> GetBarcodeForJsonAsync(SQLiteConnection opencartConn, string platform, string magazaForDb, string tedarikci, string inputCode, bool isVariantBarcode)
        {
            string baseCode = (inputCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(baseCode)) return baseCode;

            var settings = await GetKodDegistirAyarAsync(opencartConn, platform, magazaForDb, tedarikci).ConfigureAwait(false);
            if (settings == null) return baseCode;

            bool varyantDegistir = !string.IsNullOrWhiteSpace(settings.VaryantDegistir) &&
                                   string.Equals(settings.VaryantDegistir.Trim(), "evet", StringComparison.OrdinalIgnoreCase);

            if (isVariantBarcode && !varyantDegistir) return baseCode;

            bool rastgele = !string.IsNullOrWhiteSpace(settings.RastgeleTip);
            bool onDoluyor = !string.IsNullOrWhiteSpace(settings.OnKod);
            bool arkaDoluyor = !string.IsNullOrWhiteSpace(settings.ArkaKod);

            // 🔥 Rastgele varsa Pazarama random DB'den bak
            if (rastgele)
            {
                string yeni = await LookupYeniUrunKoduFromPazaramaDbAsync(platform, magazaForDb, tedarikci, baseCode).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(yeni) ? baseCode : yeni.Trim();
            }

            if (onDoluyor || arkaDoluyor)
            {
                string onKod = onDoluyor ? settings.OnKod.Trim() : "";
                string arkaKod = arkaDoluyor ? settings.ArkaKod.Trim() : "";
                return onKod + baseCode + arkaKod;
            }

            return baseCode;
        }

        /// <summary>
        /// Looks up the random replacement code in the separate barcode database, opening a new
        /// connection per call. It returns null when there is no row or the stored value is blank,
        /// which the caller turns back into the original code.
        /// </summary>
        private async Task<string> LookupYeniUrunKoduFromPazaramaDbAsync(string platform, string magaza, string tedarikci, string oldCode)
        {
            using (var conn = new SQLiteConnection(PazaramaRandomConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform=@p AND magaza=@m AND tedarikci=@t AND urun_kodu=@u
LIMIT 1;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", oldCode ?? "");

                    object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    string y = v != null ? v.ToString() : null;
                    return string.IsNullOrWhiteSpace(y) ? null : y.Trim();
                }
            }
        }

        /// <summary>
        /// Loads one product row for the supplier and code. ORDER BY rowid picks the earliest
        /// inserted row when duplicates exist. A miss returns an object with Found false instead of
        /// null, so callers test Found.
        /// </summary>
        private async Task<ProductInfo> TryGetProductInfoAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
        {
            const string sql = @"
SELECT urun_kodu, fiyat, piyasa_fiyati, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY rowid
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@u", urunKodu ?? "");

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        return new ProductInfo
                        {
                            Found = true,
                            UrunKodu = rdr["urun_kodu"] != null ? rdr["urun_kodu"].ToString() : urunKodu,
                            UrunFiyat = ParseDecimalSafe(rdr["fiyat"]),
                            PiyasaFiyat = ParseDecimalSafe(rdr["piyasa_fiyati"]),
                            KategoriYolu = rdr["kategori_yolu"] != null ? rdr["kategori_yolu"].ToString() : "",
                            Marka = rdr["marka"] != null ? rdr["marka"].ToString() : ""
                        };
                    }
                }
            }
            return new ProductInfo { Found = false };
        }

        /// <summary>
        /// Lists every variant of a parent product. A stock value that is not an integer becomes 0,
        /// because TryParse sets the out value to 0 on failure, and price goes through
        /// ParseDecimalSafe.
        /// </summary>
        private async Task<List<VariantRow>> GetVariantRowsByParentAsync(SQLiteConnection conn, string tedarikci, string parentUrunKodu)
        {
            var list = new List<VariantRow>();
            const string sql = @"
SELECT varyant_barkod, varyant_fiyat, varyant_stok
FROM urun_varyantlari
WHERE kaynak_adi=@t AND urun_kodu=@u;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@u", parentUrunKodu ?? "");

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        int qty = 0;
                        int.TryParse(rdr["varyant_stok"] != null ? rdr["varyant_stok"].ToString() : "0", out qty);
                        list.Add(new VariantRow
                        {
                            Barcode = rdr["varyant_barkod"] != null ? rdr["varyant_barkod"].ToString() : "",
                            Price = ParseDecimalSafe(rdr["varyant_fiyat"]),
                            Stock = qty
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Resolves a variant barcode in two steps: the variant row gives its parent code and
        /// price, then the parent row gives category, brand and list price. Found is false when
        /// either row is missing.
        /// </summary>
        private async Task<VariantInfo> TryGetVariantInfoAsync(SQLiteConnection conn, string tedarikci, string variantBarcode)
        {
            string parentKod = null;
            decimal vPrice = 0m;

            const string sql1 = @"
SELECT urun_kodu, varyant_fiyat
FROM urun_varyantlari
WHERE kaynak_adi=@t AND varyant_barkod=@b
LIMIT 1;";

            using (var cmd1 = new SQLiteCommand(sql1, conn))
            {
                cmd1.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd1.Parameters.AddWithValue("@b", variantBarcode ?? "");

                using (var rdr1 = await cmd1.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr1.ReadAsync().ConfigureAwait(false))
                    {
                        parentKod = rdr1["urun_kodu"] != null ? rdr1["urun_kodu"].ToString() : null;
                        vPrice = ParseDecimalSafe(rdr1["varyant_fiyat"]);
                    }
                }
            }

            // A variant with no parent code cannot be priced or categorised, so the parent query
            // is skipped.
            if (string.IsNullOrWhiteSpace(parentKod))
                return new VariantInfo { Found = false, UrunKodu = parentKod };

            const string sql2 = @"
SELECT kategori_yolu, marka, piyasa_fiyati
FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@p
LIMIT 1;";

            using (var cmd1 = new SQLiteCommand(sql2, conn))
            {
                cmd1.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd1.Parameters.AddWithValue("@p", parentKod);

                using (var rdr1 = await cmd1.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr1.ReadAsync().ConfigureAwait(false))
                    {
                        return new VariantInfo
                        {
                            Found = true,
                            UrunKodu = parentKod,
                            Price = vPrice,
                            PiyasaFiyat = ParseDecimalSafe(rdr1["piyasa_fiyati"]),
                            KategoriYolu = rdr1["kategori_yolu"] != null ? rdr1["kategori_yolu"].ToString() : "",
                            Marka = rdr1["marka"] != null ? rdr1["marka"].ToString() : ""
                        };
                    }
                }
            }

            return new VariantInfo { Found = false, UrunKodu = parentKod };
        }

        /// <summary>
        /// Applies one profit rule from karoranlari matching filterColumn = filterValue.
        /// filterColumn is spliced into the SQL text; the only callers pass the literals kategori,
        /// marka and tip. Apart from the "Sabit" type, basePrice must lie between baslangic_fiyati
        /// and bitis_fiyati inclusive, and when ranges overlap the row with the highest start wins.
        /// Returns null when no row matches.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci,
            string filterColumn, string filterValue, decimal basePrice)
        {
            string priceCondition = "";
            bool isSabitTip = string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase)
                              && string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase);

            // Only the fixed type ignores price ranges. Category, brand and ranged rules all need
            // a range that covers basePrice.
            if (!isSabitTip)
            {
                priceCondition = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            string sql = $@"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform=@platform
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND {filterColumn}=@filterValue
  {priceCondition}
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@filterValue", filterValue ?? "");
                cmd.Parameters.AddWithValue("@basePrice", basePrice);

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        decimal artisOrani = ParseDecimalSafe(rdr["artis_orani"]);
                        decimal ekTutar = ParseDecimalSafe(rdr["ek_tutar"]);

                        // The percentage is applied first and the flat amount added after. For
                        // example, 200 with artis_orani 25 and ek_tutar 10 gives 200 × 1.25 + 10 =
                        // 260.00, and 33.33 with 10 % and 0 gives 36.663, rounded to 36.66.
                        decimal finalPrice = basePrice * (1m + (artisOrani / 100m)) + ekTutar;
                        return Math.Round(finalPrice, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        // Bir ürün gönderilecek mi? Ürüne (veya varyanta) kendi fiyatının uyduğu kâr oranı tanımlıysa evet; hiçbir kademede oran çıkmadıysa veya hesaplanan fiyat 0 ise hayır (bu durumda stok 0 gider).
        private async Task<bool> FiyatGecerliMiAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci, ProductInfo urun, decimal taban)
        {
            // The stock path passes null info for a missing product, and a price of 0 or less is
            // rejected before any rule is queried.
            if (urun == null || !urun.Found || taban <= 0) return false;
            decimal? adj = await GetAdjustedPrice4StepAsync(conn, platform, magazaForDb, tedarikci, urun.KategoriYolu ?? "", urun.Marka ?? "", taban).ConfigureAwait(false);
            return adj.HasValue && adj.Value > 0;
        }

        /// <summary>
        /// Sırayla kategori, marka, aralıklı ve sabit kâr oranlarından ilk uyanı uygular.
        /// </summary>
        private async Task<decimal?> GetAdjustedPrice4StepAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci,
            string kategoriYolu, string urunMarka, decimal basePrice)
        {
            // A matching rule stops the chain even if its result is 0 or negative. For example, a
            // category rule with artis_orani -100 and ek_tutar 0 returns 0, brand is never tried,
            // and callers then treat the price as invalid.
            decimal? adj = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice).ConfigureAwait(false);
            if (adj.HasValue) return adj;

            adj = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "marka", urunMarka, basePrice).ConfigureAwait(false);
            if (adj.HasValue) return adj;

            adj = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Aralıklı", basePrice).ConfigureAwait(false);
            if (adj.HasValue) return adj;

            adj = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Sabit", basePrice).ConfigureAwait(false);
            return adj;
        }

        // ========================= NETWORK / LOG =========================
        private async Task<JArray> FetchStoresAsync(string url, string bearerToken)
        {
            try
            {
                var body = await Opencart_Pazaryeri_Entegrasyonu.Services.OturumServisi.TokenluGetirAsync(url).ConfigureAwait(false);
                JObject json = JObject.Parse(body);

                // Value<bool> throws when success is present but not convertible, which lands in
                // the catch and also yields null.
                bool ok = json["success"] != null && json["success"].Value<bool>();
                if (!ok)
                {
                    // The reply body is masked before logging and cut to 400 characters.
                    Log("[PZ] Mağaza listesi success=false. Body: " + TrimBody(Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(body), 400) + "\n");
                    return null;
                }

                return json["magazalar"] as JArray;
            }
            catch (Exception ex)
            {
                Log("[PZ] Mağaza listesi alınamadı: " + ex.Message + "\n");
                return null;
            }
        }

        /// <summary>
        /// For example, name "Abc" and id "42" give "[Abc, 42]"; this text must match the magaza
        /// columns of every local table.
        /// </summary>
        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            return "[" + magazaAdi + ", " + magazaId + "]";
        }

        /// <summary>
        /// Returns the trimmed, non-blank supplier names chosen for this store. Duplicate rows are
        /// not merged, so a supplier listed twice is processed twice.
        /// </summary>
        private async Task<List<string>> GetSelectedSuppliersAsync(string platform, string magazaForDb)
        {
            var list = new List<string>();

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
SELECT tedarikci
FROM magaza_tedarikci_secimi
WHERE platform=@p AND magaza=@m;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magazaForDb);

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string t = rdr["tedarikci"] != null ? rdr["tedarikci"].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(t))
                                list.Add(t.Trim());
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread, Invoke runs the append on the control's
        /// thread and blocks until it finishes.
        /// </summary>
        private void Log(string text)
        {
            if (OutputRichTextBox == null) return;

            if (OutputRichTextBox.InvokeRequired)
            {
                OutputRichTextBox.Invoke(new Action(() => OutputRichTextBox.AppendText(text)));
                return;
            }

            OutputRichTextBox.AppendText(text);
        }

        /// <summary>
        /// Cuts a response body to max characters for logs; null or empty gives an empty string.
        /// </summary>
        private static string TrimBody(string body, int max)
        {
            if (string.IsNullOrEmpty(body)) return "";
            return body.Length > max ? body.Substring(0, max) : body;
        }

        // ========================= HELPERS =========================
        private static decimal ParseDecimalSafe(object val)
        {
            if (val == null) return 0m;
            string s = val.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0m;

            decimal d;
            if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) return d;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;

            s = s.Replace(",", ".");
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;

            return 0m;
        }

        /// <summary>
        /// Splits a list into consecutive slices of at most chunkSize in the original order. A null
        /// or empty list yields no chunks, so the send loop runs zero times.
        /// </summary>
        private static List<List<T>> SplitList<T>(List<T> list, int chunkSize)
        {
            var result = new List<List<T>>();
            if (list == null || list.Count == 0) return result;

            for (int i = 0; i < list.Count; i += chunkSize)
            {
                result.Add(list.GetRange(i, Math.Min(chunkSize, list.Count - i)));
            }

            return result;
        }

        /// <summary>
        /// Stok kritik eşiğe ulaştıysa/altındaysa 0, aksi halde olduğu gibi döndürür.
        /// </summary>
        private static int KritikStokUygula(int qty, ref int kritikStok)
        {
            if (qty < 0)
                qty = 0;
            if (kritikStok > 0 && qty <= kritikStok)
                qty = 0;
            return qty;
        }

        /// <summary>
        /// Posts one JSON body with retries. Every attempt first waits for the shared rate-limit
        /// deadline. A 2xx reply returns at once. The first 401 or 403 invalidates and re-fetches
        /// the token, then resends. A 429 waits and resends while attempt is below maxRetry. Any
        /// other status, or a 429 on the last attempt, returns the failure. A transport exception
        /// pushes the shared deadline by 1 s and retries. The final return is reached only when the
        /// last attempt ended in an exception or a token refresh.
        /// </summary>
        private async Task<(bool ok, int code, string body)> PostJsonWithRetryAsync(
            string url,
            string accessToken,
            string json,
            string logPrefix,
            string apiKey,
            string apiSecretKey,
            int maxRetry = 6)
        {
            // The refresh happens at most once per call, so a second 401/403 returns as a failure
            // instead of looping.
            bool authRefreshedOnce = false;

            for (int attempt = 0; attempt <= maxRetry; attempt++)
            {
                await WaitIfRateLimitedAsync().ConfigureAwait(false);

                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    req.Headers.Accept.Clear();
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The body is rebuilt for each attempt, because a request message cannot be
                    // sent twice.
                    req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    HttpResponseMessage res = null;
                    string body = "";

                    try
                    {
                        res = await _pzHttp.SendAsync(req).ConfigureAwait(false);
                        body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log(logPrefix + " EX: " + ex.Message + "\n");
                        // Pushes the shared deadline as well as this caller's own delay, so
                        // concurrent stores also back off after a network error.
                        PushRateLimitDelay(1000);
                        await Task.Delay(1000).ConfigureAwait(false);
                        continue;
                    }

                    int code = (int)res.StatusCode;

                    if (res.IsSuccessStatusCode)
                        return (true, code, body);

                    // TEK seferlik: 401/403 gelirse token'ı yenile ve aynı paketi tekrar dene
                    if ((code == 401 || code == 403) && !authRefreshedOnce)
                    {
                        authRefreshedOnce = true;
                        try
                        {
                            // Invalidate comes before GetTokenAsync, so the retry uses a newly
                            // issued token.
                            PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);
                            accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey).ConfigureAwait(false);
                            Log(logPrefix + " HTTP " + code + " → token yenilendi, tekrar deneniyor.\n");
                        }
                        catch (Exception ex)
                        {
                            Log(logPrefix + " HTTP " + code + " → token yenileme HATA: " + ex.Message + "\n");
                            return (false, code, body);
                        }

                        await Task.Delay(500).ConfigureAwait(false);
                        continue;
                    }

                    // 429 retry
                    if (code == 429 && attempt < maxRetry)
                    {
                        int waitMs = 0;
                        try
                        {
                            // Retry-After is honoured as a delay or as an absolute date; a date in
                            // the past, or any header error, leaves waitMs at 0.
                            if (res.Headers.RetryAfter != null)
                            {
                                if (res.Headers.RetryAfter.Delta.HasValue)
                                    waitMs = (int)Math.Max(0, res.Headers.RetryAfter.Delta.Value.TotalMilliseconds);
                                else if (res.Headers.RetryAfter.Date.HasValue)
                                {
                                    var diff = res.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                                    waitMs = (int)Math.Max(0, diff.TotalMilliseconds);
                                }
                            }
                        }
                        catch { }

                        if (waitMs <= 0)
                        {
                            // Without a usable header the wait doubles per attempt: 1500, 3000,
                            // 6000, 12000, 24000 and 48000 ms for attempts 0 to 5. The 60000 ms
                            // cap only matters for a larger maxRetry.
                            waitMs = (int)(1500 * Math.Pow(2, attempt));
                            if (waitMs > 60000) waitMs = 60000;
                        }

                        // Moves the shared deadline, so every other request through this class
                        // waits out the same 429 window.
                        PushRateLimitDelay(waitMs);
                        Log(logPrefix + " HTTP 429 → bekle " + waitMs + "ms (attempt " + (attempt + 1) + "/" + maxRetry + ")\n");
                        await Task.Delay(waitMs).ConfigureAwait(false);
                        continue;
                    }

                    return (false, code, body);
                }
            }

            return (false, 429, "");
        }

        /// <summary>
        /// Waits once for the shared deadline read under the lock. It does not check again
        /// afterwards, so a deadline pushed during the wait is only honoured on the next call.
        /// </summary>
        private Task WaitIfRateLimitedAsync()
        {
            DateTime now = DateTime.UtcNow;
            DateTime until;
            lock (_pzRateLock) { until = _pzNextAllowedUtc; }
            if (until <= now) return Task.CompletedTask;

            int ms = (int)(until - now).TotalMilliseconds;
            if (ms < 0) ms = 0;
            return Task.Delay(ms);
        }

        /// <summary>
        /// Only extends the shared deadline. A shorter wait never moves it earlier, so the longest
        /// pending backoff from any caller wins.
        /// </summary>
        private void PushRateLimitDelay(int waitMs)
        {
            if (waitMs <= 0) return;
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
            lock (_pzRateLock)
            {
                if (until > _pzNextAllowedUtc)
                    _pzNextAllowedUtc = until;
            }
        }

        /// <summary>
        /// Raw settings text as read from kod_degistir_ayarlari; GetBarcodeForJsonAsync trims the
        /// values and tests them for blankness.
        /// </summary>
        private sealed class BarcodeSettings
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleTip { get; set; }
            public string VaryantDegistir { get; set; }
        }

        /// <summary>
        /// With Found false every other member keeps its default value.
        /// </summary>
        private sealed class ProductInfo
        {
            public bool Found { get; set; }
            public string UrunKodu { get; set; }
            public decimal UrunFiyat { get; set; }
            public decimal PiyasaFiyat { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
        }

        /// <summary>
        /// One urun_varyantlari row. Barcode is the variant's own code, which is also checked
        /// against the blacklist.
        /// </summary>
        private sealed class VariantRow
        {
            public string Barcode { get; set; }
            public int Stock { get; set; }
            public decimal Price { get; set; }
        }

        /// <summary>
        /// UrunKodu is the parent product code and Price is the variant's own price. PiyasaFiyat,
        /// KategoriYolu and Marka come from the parent row.
        /// </summary>
        private sealed class VariantInfo
        {
            public bool Found { get; set; }
            public string UrunKodu { get; set; }
            public decimal Price { get; set; }
            public decimal PiyasaFiyat { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
        }

        private sealed class TokenCacheEntry
         {
             public string Token;
             public DateTime ExpireUtc;
         }

        /// <summary>
        /// One pending change. guncellenecek_deger is kept as text: the stock path parses it as an
        /// integer, and the price path never reads it.
        /// </summary>
        private sealed class UpdateRecord
        {
            public string urun_kodu { get; set; }
            public string guncellenecek_deger { get; set; }
            public string tedarikci { get; set; }
        }
    }
}
