/*
 * Pushes price and stock updates to a marketplace inventory-upload endpoint, working from the
 * pending rows in the guncelleme_yap table. It fetches the active stores, then for each store and
 * each of that store's selected suppliers builds a batch of items. Each item's barcode is
 * rewritten by the store's code settings. Prices go through the first matching profit rule, tried
 * in the order category, brand, price range, fixed. Stock is set to 0 for critical-stock,
 * blacklisted or unpriceable products. Batches are posted in chunks of 100 through a retry loop,
 * and all instances share one static rate-limit deadline.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.Common;
using Opencart_Pazaryeri_Entegrasyonu.Services;

// Idefix PIM — Inventory Upload (NO direct DB writes)
// Çoklu mağaza + mağaza başına çoklu tedarikçi.
//
// Source (OpenCart): guncelleme_yap
// DB: opencartdb.sqlite
//
// Mağaza (DB): [magaza_adi, magaza_id]
// magaza_tedarikci_secimi: platform='İdefix', magaza, tedarikci
//
// Kaynaklar (opencartdb.sqlite):
// - urun_tablosu: kaynak_adi, urun_kodu, fiyat, kategori_yolu, marka
// - urun_varyantlari: kaynak_adi, urun_kodu, varyant_barkod, varyant_fiyat, varyant_stok
// Rastgele barkod eşlemesi (idefix.sqlite): yeni_urun_kodlari
//
// Logic per tedarikci:
// FIYAT: tedarikci filtreli guncelleme_yap fiyat kayıtları → barkod eşleme
//        → (varyantı varsa `urun_varyantlari.varyant_fiyat`, değilse `urun_tablosu.fiyat`)
//        → 4 aşamalı kar (kategori, marka, aralik, sabit) → fiyat hesaplanır → payload'a price + comparePrice yazılır.
//
// STOK: tedarikci filtreli guncelleme_yap stok kayıtları → barkod eşleme →
//        (ana ürünün varyantları varsa `urun_varyantlari.varyant_stok`, değilse kaydın değeri)
//        → kritik stok / kara liste / kâr oranı ya da fiyatı olmayan ürün için stok 0 gönderilir.
namespace Opencart_Pazaryeri_Entegrasyonu
{
/// <summary>
/// Instances carry only the output box and the optional single-product hook. The HTTP client and
/// the rate-limit deadline are static, so every instance and every store task uses the same ones.
/// </summary>
public sealed class IdefixOtomatikStokVeFiyatGuncelleme
{
    /// <summary>
    /// A single static client is reused for every request; per-request headers are set on each
    /// HttpRequestMessage rather than on the client.
    /// </summary>
    private static readonly HttpClient _idxHttp = new HttpClient();
    /// <summary>
    /// Guards reads and writes of _idxNextAllowedUtc, which concurrent store tasks may touch.
    /// </summary>
    private static readonly object _idxRateLock = new object();
    /// <summary>
    /// Earliest UTC moment another request may be sent; MinValue means no wait. It only ever moves
    /// forward (see PushRateLimitDelay).
    /// </summary>
    private static DateTime _idxNextAllowedUtc = DateTime.MinValue;
    /// <summary>
    /// Log target; when null, Log drops every message silently.
    /// </summary>
    public RichTextBox OutputRichTextBox { get; set; }

    // Tek-ürün teşhis kancası (varsa).
    public TekUrunKancasi TekUrun { get; set; }

    // ================== SETTINGS ==================
    private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
    /// <summary>
    /// WAL journal mode and a 15000 ms busy timeout let a connection wait up to 15 seconds for a
    /// locked file instead of failing at once.
    /// </summary>
    private const string IdefixRandomConnStr = "Data Source=idefix.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

    /// <summary>
    /// Items per POST; 250 items become chunks of 100, 100 and 50.
    /// </summary>
    private const int ChunkSizeApi = 100;
    /// <summary>
    /// Pause after every chunk, including the last one, unless the single-product hook is set.
    /// </summary>
    private const int DelayBetweenChunksMs = 3000;

    /// <summary>
    /// Endpoint that FetchStoresAsync posts to for the list of stores whose subscription is active.
    /// </summary>
    private const string StoreUrl =
        "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/idefix/idefix_aboneligi_bitmemis_magazalar.php";

    // ================== ENTRY POINT ==================
    public async Task ProcessUpdatesAsync()
    {
        // A null result (request or parse failure, or success=false) and an empty array both end
        // the run after one log line.
        JArray stores = await FetchStoresAsync(StoreUrl, GlobalSettings.Token).ConfigureAwait(false);
        if (stores == null || stores.Count == 0)
        {
            Log("[IDX] Mağaza bulunamadı.\n");
            return;
        }

        // With a count of 1, the loop cannot start the next store until the previous store's task
        // releases, so stores run one at a time even though each runs inside Task.Run.
        SemaphoreSlim sem = new SemaphoreSlim(1);
        List<Task> tasks = new List<Task>();

        foreach (JToken store in stores)
        {
            // Waiting here, before Task.Run, makes the foreach itself block until the running
            // store finishes; the store task's finally block releases the slot.
            await sem.WaitAsync().ConfigureAwait(false);

            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    // Missing JSON fields become empty strings, so the blank check below catches
                    // absent and empty values alike.
                    string magazaAdi = store["magaza_adi"] != null ? store["magaza_adi"].ToString() : "";
                    string magazaId = store["magaza_id"] != null ? store["magaza_id"].ToString() : "";
                    string apiKey = store["api_key"] != null ? store["api_key"].ToString() : "";
                    string apiSecretKey = store["api_secret_key"] != null ? store["api_secret_key"].ToString() : "";

                    // A store lacking any of the four values is skipped and logged; the task still
                    // reaches the finally block, so the next store proceeds.
                    if (string.IsNullOrWhiteSpace(magazaAdi) ||
                        string.IsNullOrWhiteSpace(magazaId) ||
                        string.IsNullOrWhiteSpace(apiKey) ||
                        string.IsNullOrWhiteSpace(apiSecretKey))
                    {
                        Log("[IDX] Eksik mağaza parametresi (magaza_adi/magaza_id/api_key/api_secret).\n");
                        return;
                    }

                    await ProcessSingleStoreAsync(magazaAdi, magazaId, apiKey, apiSecretKey).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one store's failure from faulting Task.WhenAll and
                    // stopping the other stores.
                    Log("[IDX][HATA] Mağaza task hatası: " + ex + "\n");
                }
                finally
                {
                    // Releasing in finally is what lets the foreach move on after a return, a
                    // success or an exception.
                    sem.Release();
                }
            }));
        }

        // Only the last started task can still be pending here, since the semaphore already
        // serialised the earlier ones.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    // ================== STORE PROCESSING ==================
    private async Task ProcessSingleStoreAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey)
    {
        // DB eşlemesi için [adi, id] biçimi.
        string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

        // API'de vendorId olarak numeric magaza_id kullanılıyor.
        string vendorId = magazaId;

        // Processes one store. The DB key is "[name, id]" while the API gets only the numeric id.
        // Each supplier is handled in turn, price pass first and then stock pass, each with its
        // own records and its own upload.
        Log($"*** [IDX] Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");

        // Suppliers are looked up by the bracketed store key, so rows stored in any other form for
        // this store are not found.
        List<string> selectedSuppliers = await GetSelectedSuppliersAsync("İdefix", magazaForDb).ConfigureAwait(false);
        if (selectedSuppliers.Count == 0)
        {
            Log("   • Tedarikçi bulunamadı, atlanıyor.\n");
            Log(new string('-', 80) + "\n\n");
            return;
        }

        foreach (string ted in selectedSuppliers)
        {
            // Price and stock are separate passes with separate record sets and separate uploads;
            // stock validity is recomputed on its own and does not depend on whether the price
            // pass succeeded.
            await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, vendorId, magazaForDb, ted).ConfigureAwait(false);
            await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, vendorId, magazaForDb, ted).ConfigureAwait(false);
        }

        Log(new string('-', 80) + "\n\n");
    }

    // Tek-ürün teşhisi: magaza_id/api_*/tedarikci/işlem kararı dışarıdan gelir.
    public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey, string tedarikci, bool stok, bool fiyat)
    {
        // Runs one store/supplier pass without fetching stores or suppliers. Callers choose price,
        // stock or both; price runs first when both flags are set.
        string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
        string vendorId = magazaId;
        if (fiyat)
        {
            await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, vendorId, magazaForDb, tedarikci).ConfigureAwait(false);
        }
        if (stok)
        {
            await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, vendorId, magazaForDb, tedarikci).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the critical-stock threshold for one platform/store/supplier row on a connection the
    /// caller has already opened.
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

            object raw = await cmd.ExecuteScalarAsync();
            // No row or a NULL column yields 0, which ApplyZeroIfKritik treats as "no threshold".
            if (raw == null || raw == DBNull.Value) return 0;

            int v;
            // A non-integer value such as "5.5" also yields 0, turning the threshold off.
            return int.TryParse(raw.ToString(), out v) ? v : 0;
        }
    }

    /// <summary>
    /// Builds and posts one update type for one store and supplier. It loads the pending records,
    /// the critical-stock threshold and the blacklist. It then turns each record into zero or more
    /// payload items (a parent with variants expands into one item per variant). Finally it posts
    /// the items in chunks and logs item-level rejections from the response.
    /// </summary>
    private async Task ProcessUpdateTypeForStoreAsync(string updateType, string apiKey, string apiSecretKey, string vendorId, string magazaForDb, string tedarikci)
    {
        // When TekUrun is set these records come from the hook instead of guncelleme_yap.
        var records = await GetUpdateRecordsAsync(updateType, tedarikci).ConfigureAwait(false);

        if (records.Count == 0)
        {
            Log($"[IDX] {magazaForDb}/{tedarikci} → {updateType}: güncellenecek kayıt yok.\n");
            return;
        }

        Log($"[IDX] {magazaForDb}/{tedarikci} → {updateType} başladı (kayıt: {records.Count})...\n");

        // Kritik stok magaza_tedarikci_secimi tablosundan gelir.
        // Tek mağaza + tek tedarikçi → sadece 1 sayı
        int kritikStokMagazaTedarikci = 0;

        // A short-lived connection used only for the threshold; the main loop below opens its own.
        using (var opencartConn = new SQLiteConnection(OpenCartConnStr))
        {
            await opencartConn.OpenAsync().ConfigureAwait(false);
            // The threshold applies per store and supplier, so one integer covers every record in
            // this pass.
            kritikStokMagazaTedarikci = await GetKritikStokMagazaTedarikciAsync(opencartConn, "İdefix", magazaForDb, tedarikci ?? "").ConfigureAwait(false);
        }

        // Clamps negatives to 0, then zeroes any quantity at or below a positive threshold: with a
        // threshold of 3, a quantity of 3 becomes 0 and 4 stays 4; with a threshold of 0 only the
        // clamp applies.
        int ApplyZeroIfKritik(int qty)
        {
            if (qty < 0) qty = 0;

            // Kritik stok = 0 ise filtre yok
            if (kritikStokMagazaTedarikci > 0 && qty <= kritikStokMagazaTedarikci) qty = 0;

            return qty;
        }

        // --- KARA LİSTE (ÜRÜN KODU BAZLI) ---
        HashSet<string> karaListeUrunKodlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The blacklist lives in its own database file and is reloaded on every pass, so edits
        // take effect on the next run without a restart.
        using (var karaListeConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
        {
            await karaListeConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = karaListeConn.CreateCommand())
            {
                // Blacklisted codes are scoped to this store and supplier; the set uses a
                // case-insensitive comparer and trimmed values, so "abc " matches "ABC".
                cmd.CommandText = @"SELECT urun_kodu FROM kara_liste WHERE platform = 'İdefix' AND magaza = @m AND tedarikci = @t";
                cmd.Parameters.AddWithValue("@m", magazaForDb);
                cmd.Parameters.AddWithValue("@t", tedarikci);

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        string uk = rdr["urun_kodu"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(uk)) karaListeUrunKodlari.Add(uk.Trim());
                    }
                }
            }
        }

        // Collects finished JSON items across all records; these are chunked only after the loop.
        List<JObject> productData = new List<JObject>();
        // Counts items whose stock was forced to 0 because no profit rule or price was found;
        // blacklist and threshold zeroes are not counted.
        int stokSayisi = 0;

        using (var opencartConn = new SQLiteConnection(OpenCartConnStr))
        {
            await opencartConn.OpenAsync().ConfigureAwait(false);

            foreach (var record in records)
            {
                // Codes are trimmed before every lookup, and blank codes are skipped without
                // sending anything.
                string recordUrunKodu = record.urun_kodu != null ? record.urun_kodu.Trim() : "";
                if (string.IsNullOrWhiteSpace(recordUrunKodu)) continue;

                // Decides whether the record code is itself a variant barcode; this affects
                // barcode rewriting and which price source is used.
                bool isVariantBarcode = await IsVariantBarcodeAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false);

                // Payload barcode for the record itself; in the stock pass it goes unused when the
                // code turns out to be a parent with variants.
                string payloadUrunKodu = await GetBarcodeForJsonAsync(
                    opencartConn,
                    "İdefix",
                    magazaForDb,
                    tedarikci,
                    recordUrunKodu,
                    isVariantBarcode
                ).ConfigureAwait(false);

                // STOK GÜNCELLEME
                if (string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase))
                {
                    int rawQty;
                    // A stock value that is not an integer drops the record entirely; nothing is
                    // sent for it, not even 0.
                    if (!int.TryParse(record.guncellenecek_deger, out rawQty)) continue;

                    // Threshold filtering runs before the blacklist and price checks, so those
                    // later checks only ever lower the value further.
                    rawQty = ApplyZeroIfKritik(rawQty);

                    // Parent product data (category, brand, price) is needed for the profit-rule
                    // check; variant-barcode records skip it and use TryGetVariantInfoAsync
                    // instead.
                    ProductInfo urun = isVariantBarcode ? null : await TryGetProductInfoAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false);

                    if (!isVariantBarcode)
                    {
                        // Ana ürünün varyantları varsa stok varyant bazında gönderilir.
                        List<VariantRow> vars = await GetVariantRowsByParentAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false);
                        // For a parent with variants, the record's own quantity is ignored: each
                        // variant's stock comes from urun_varyantlari and the parent barcode
                        // itself is not sent.
                        if (vars.Count > 0)
                        {
                            for (int i = 0; i < vars.Count; i++)
                            {
                                VariantRow v = vars[i];

                                // Passing true applies the variant rule, so variant barcodes
                                // change only when varyant_barkod_degistir is "evet".
                                string payloadBarcode = await GetBarcodeForJsonAsync(
                                    opencartConn,
                                    "İdefix",
                                    magazaForDb,
                                    tedarikci,
                                    v.Barcode,
                                    true
                                ).ConfigureAwait(false);

                                // varyant için kritik kontrolü
                                int vQty = ApplyZeroIfKritik(v.Stock);

                                // kara varyant ise 0
                                if (karaListeUrunKodlari.Contains(v.Barcode) || karaListeUrunKodlari.Contains(recordUrunKodu))
                                    vQty = 0;

                                // kâr oranı yoksa ya da fiyat 0 ise stok 0
                                if (vQty > 0 && !await FiyatGecerliMiAsync(opencartConn, "İdefix", magazaForDb, tedarikci, urun, v.Price).ConfigureAwait(false))
                                {
                                    // Validity uses the parent's category and brand with the
                                    // variant's own price; if the parent row was not found,
                                    // FiyatGecerliMiAsync returns false and the variant goes out
                                    // at 0.
                                    vQty = 0;
                                    stokSayisi++;
                                }

                                // Without a hook every variant is sent; with one, only those the
                                // hook accepts.
                                if (TekUrun == null || TekUrun.StokEkle(payloadBarcode, v.Barcode, vQty))
                                    productData.Add(new JObject { ["barcode"] = payloadBarcode, ["inventoryQuantity"] = vQty });
                            }
                            // Skips the parent-level item below, so a parent with variants yields
                            // only variant items.
                            continue;
                        }
                    }

                    // TryGetVariantInfoAsync never returns null, so varInfo is non-null whenever
                    // isVariantBarcode is true.
                    VariantInfo varInfo = isVariantBarcode ? await TryGetVariantInfoAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false) : null;

                    // A variant is blacklisted either by its own barcode or by its parent code;
                    // blacklisted items are still sent, with 0.
                    if (karaListeUrunKodlari.Contains(recordUrunKodu) ||
                        (varInfo != null && !string.IsNullOrEmpty(varInfo.UrunKodu) && karaListeUrunKodlari.Contains(varInfo.UrunKodu)))
                        rawQty = 0;

                    // The price check is skipped once the quantity is already 0, so stokSayisi
                    // counts only items that would otherwise have had stock.
                    if (rawQty > 0)
                    {
                        bool fiyatGecerli;
                        if (isVariantBarcode)
                        {
                            // A variant needs a parent row and a positive price, and a profit rule
                            // must then give a positive result; Found requires the parent's
                            // urun_tablosu row to exist.
                            fiyatGecerli = varInfo.Found && varInfo.Price > 0;
                            if (fiyatGecerli)
                            {
                                decimal? adjusted = await GetAdjustedPrice4StepAsync(opencartConn, "İdefix", magazaForDb, tedarikci, varInfo.KategoriYolu ?? "", varInfo.Marka ?? "", varInfo.Price).ConfigureAwait(false);
                                fiyatGecerli = adjusted.HasValue && adjusted.Value > 0;
                            }
                        }
                        else
                        {
                            // For a simple product the base price is the urun_tablosu price; when
                            // the product is missing, urun is not found and the check fails.
                            fiyatGecerli = await FiyatGecerliMiAsync(opencartConn, "İdefix", magazaForDb, tedarikci, urun, urun != null ? urun.UrunFiyat : 0m).ConfigureAwait(false);
                        }

                        // Failing the price check still sends the item, with quantity 0.
                        if (!fiyatGecerli)
                        {
                            rawQty = 0;
                            stokSayisi++;
                        }
                    }

                    // The stock item carries the record's quantity after threshold, blacklist and
                    // price adjustments.
                    if (TekUrun == null || TekUrun.StokEkle(payloadUrunKodu, recordUrunKodu, rawQty))
                        productData.Add(new JObject { ["barcode"] = payloadUrunKodu, ["inventoryQuantity"] = rawQty });
                }
                // FİYAT GÜNCELLEME
                else if (string.Equals(updateType, "Fiyat Güncelleme", StringComparison.OrdinalIgnoreCase))
                {
                    // Price pass: first treat the code as a parent in urun_tablosu; if it is
                    // absent, the else branch retries it as a variant barcode.
                    ProductInfo urun = await TryGetProductInfoAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false);
                    // TryGetProductInfoAsync returns an object with Found=false rather than null,
                    // so this dereference cannot hit null.
                    if (urun.Found)
                    {
                        string kategoriYolu = urun.KategoriYolu ?? "";
                        string urunMarka = urun.Marka ?? "";

                        // The lookup uses the stored urun_kodu, which can differ from the record
                        // code only in the exact text returned by the database.
                        List<VariantRow> vars = await GetVariantRowsByParentAsync(opencartConn, tedarikci, urun.UrunKodu).ConfigureAwait(false);
                        if (vars.Count > 0)
                        {
                            for (int i = 0; i < vars.Count; i++)
                            {
                                VariantRow v = vars[i];

                                // Variants use their own supplier price but the parent's category
                                // and brand for rule matching.
                                decimal rawPrice = v.Price;
                                // The checks run in a fixed order (raw price, profit rule,
                                // blacklist, barcode), and the hook receives only the first reason
                                // that applies.
                                if (rawPrice <= 0) // tedarikci fiyat 0 ise
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                    continue;
                                }

                                // The same four-step rule chain as the stock check, so a variant
                                // priced here also passes the stock pass's validity check.
                                decimal? finalPriceNullable = await GetAdjustedPrice4StepAsync(
                                    opencartConn, "İdefix", magazaForDb, tedarikci, kategoriYolu, urunMarka, rawPrice
                                ).ConfigureAwait(false);
                                // A null result or one that is 0 or negative is treated the same
                                // way: the variant gets no price item.
                                if (!finalPriceNullable.HasValue || finalPriceNullable.Value <= 0) // kar oranı yoksa
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                    continue;
                                }
                                decimal finalPrice = finalPriceNullable.Value;

                                // In the price pass blacklisted items are left out completely; the
                                // stock pass sends them with 0.
                                if (karaListeUrunKodlari.Contains(v.Barcode) || karaListeUrunKodlari.Contains(recordUrunKodu)) // kara liste fiyat güncellenmez.
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                    continue;
                                }

                                // The mapping is resolved only after the other checks have passed,
                                // which spares the lookups for items that would be dropped anyway.
                                string payloadBarcode = await GetBarcodeForJsonAsync(
                                    opencartConn,
                                    "İdefix",
                                    magazaForDb,
                                    tedarikci,
                                    v.Barcode,
                                    true
                                ).ConfigureAwait(false);
                                // Only this branch drops an item for a blank barcode; baseCode is
                                // non-blank here, so this catches only a blank result from the
                                // rewrite.
                                if (string.IsNullOrWhiteSpace(payloadBarcode))
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.");
                                    continue;
                                }

                                // price and comparePrice are both set to the same computed value.
                                if (TekUrun == null || TekUrun.FiyatEkle(payloadBarcode, v.Barcode, finalPrice, finalPrice))
                                    productData.Add(new JObject { ["barcode"] = payloadBarcode, ["price"] = finalPrice, ["comparePrice"] = finalPrice });
                            }
                        }
                        else
                        {
                            // Simple product with no variants: the base price comes from
                            // urun_tablosu.fiyat.
                            decimal rawPrice = urun.UrunFiyat;
                            if (rawPrice <= 0)
                            {
                                TekUrun?.Neden(recordUrunKodu, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                continue;
                            }

                            // Example: a base price of 100 with a matching rule of 20% and 5 extra
                            // gives 125.00.
                            decimal? finalPriceNullable = await GetAdjustedPrice4StepAsync(
                                opencartConn, "İdefix", magazaForDb, tedarikci, kategoriYolu, urunMarka, rawPrice
                            ).ConfigureAwait(false);
                            if (!finalPriceNullable.HasValue || finalPriceNullable.Value <= 0)
                            {
                                TekUrun?.Neden(recordUrunKodu, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                continue;
                            }
                            decimal finalPrice = finalPriceNullable.Value;

                            // Only the record code is checked here, since a simple product has no
                            // parent code.
                            if (karaListeUrunKodlari.Contains(recordUrunKodu)) // kara liste fiyat güncellenmez.
                            {
                                TekUrun?.Neden(recordUrunKodu, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                                continue;
                            }

                            // Uses the record-level payloadUrunKodu computed before the branch,
                            // with isVariantBarcode as it was detected.
                            if (TekUrun == null || TekUrun.FiyatEkle(payloadUrunKodu, recordUrunKodu, finalPrice, finalPrice))
                                productData.Add(new JObject { ["barcode"] = payloadUrunKodu, ["price"] = finalPrice, ["comparePrice"] = finalPrice });
                        }
                    }
                    else
                    {
                        // urun_tablosu'nda yoksa urun_varyantlari tablosunda aranır.
                        VariantInfo varInfo = await TryGetVariantInfoAsync(opencartConn, tedarikci, recordUrunKodu).ConfigureAwait(false);
                        // Found is false both when the barcode is not in urun_varyantlari and when
                        // its parent has no urun_tablosu row; both are reported as not found.
                        if (!varInfo.Found)
                        {
                            TekUrun?.Neden(recordUrunKodu, "Fiyat", "Ürün yerel veritabanında bulunamadı.");
                            continue;
                        }

                        decimal rawPrice = varInfo.Price;
                        if (rawPrice <= 0)
                        {
                            TekUrun?.Neden(recordUrunKodu, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                            continue;
                        }

                        // KategoriYolu and Marka are not null-coalesced here; when Found is true
                        // they hold the strings read from the parent row.
                        decimal? finalPriceNullable = await GetAdjustedPrice4StepAsync(
                            opencartConn, "İdefix", magazaForDb, tedarikci, varInfo.KategoriYolu, varInfo.Marka, rawPrice
                        ).ConfigureAwait(false);
                        if (!finalPriceNullable.HasValue || finalPriceNullable.Value <= 0)
                        {
                            TekUrun?.Neden(recordUrunKodu, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                            continue;
                        }
                        decimal finalPrice = finalPriceNullable.Value;

                        // Blacklisting of either the variant barcode or its parent code suppresses
                        // the price.
                        if (karaListeUrunKodlari.Contains(recordUrunKodu) || karaListeUrunKodlari.Contains(varInfo.UrunKodu ?? "")) // kara liste fiyat güncellenmez.
                        {
                            TekUrun?.Neden(recordUrunKodu, "Fiyat", "Ürün kara listede; fiyat gönderilmez, stok 0 gider.");
                            continue;
                        }

                        // Unlike the variant loop above, this path does not drop blank payload
                        // barcodes.
                        if (TekUrun == null || TekUrun.FiyatEkle(payloadUrunKodu, recordUrunKodu, finalPrice, finalPrice))
                            productData.Add(new JObject { ["barcode"] = payloadUrunKodu, ["price"] = finalPrice, ["comparePrice"] = finalPrice });
                    }
                }
            }
        }

        // Reported once per pass, as a total, instead of one line per product.
        if (stokSayisi > 0)
        {
            Log($"[IDX] {magazaForDb}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {stokSayisi} ürünün stoğu 0 gönderilecek.\n");
        }

        // Nothing is posted when every record was skipped or filtered out.
        if (productData.Count == 0)
        {
            Log($"[IDX] {magazaForDb}/{tedarikci} → {updateType}: gönderilecek item yok.\n");
            return;
        }

        // Any update type other than stock is labelled as price in the logs.
        string logPrefix = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase) ? "[IDX-STOK]" : "[IDX-FIYAT]";

        // Vendor token (X-API-KEY)
        string vendorToken = IdefixApiClient.TokenUret(apiKey, apiSecretKey);

        // Idefix PIM endpoint: /pim/catalog/{vendorId}/inventory-upload
        string url = "https://merchantapi.idefix.com/pim/catalog/" + vendorId + "/inventory-upload";

        // Chunks keep the original item order; their count drives the "paket n/m" numbering in the
        // logs.
        List<List<JObject>> chunks = SplitList(productData, ChunkSizeApi);

        // Chunks are posted one after another, never in parallel, and each waits on the shared
        // rate-limit deadline inside PostJsonWithRetryAsync.
        for (int offset = 0; offset < chunks.Count; offset++)
        {
            // Request body shape: {"items":[...]} with the items exactly as built above.
            JObject payload = new JObject();
            JArray items = new JArray();
            foreach (JObject o in chunks[offset])
            {
                items.Add(o);
            }
            payload["items"] = items;
            string json = payload.ToString(Formatting.None);

            (bool ok, int statusCode, string body) = await PostJsonWithRetryAsync(url, vendorToken, json, logPrefix).ConfigureAwait(false);

            // The hook receives every chunk's status and body, success or not.
            TekUrun?.Yanit(logPrefix, statusCode, body);
            // A success status alone does not count as success: the response items are checked for
            // per-item failureReasons.
            if (ok)
            {
                // Item-bazlı hataları (failureReasons) ayıkla — HTTP 200 tek başına başarı sayılmaz.
                List<string> failures = new List<string>();
                // Parse errors are swallowed, so a success body that is not JSON or has no items
                // array is logged simply as sent, with no rejections.
                try
                {
                    // An empty body becomes "" and fails to parse, which lands in the empty catch.
                    var itemsResp = JObject.Parse(body ?? "")["items"] as JArray;
                    if (itemsResp != null)
                    {
                        foreach (var it in itemsResp)
                        {
                            var fr = it["failureReasons"];
                            // No failure is counted when the value is missing, a JSON null, an
                            // empty array or object, or a scalar that is not a string; a blank
                            // string is also accepted by the next check.
                            if (fr == null || fr.Type == JTokenType.Null || (fr.HasValues == false && fr.Type != JTokenType.String))
                            {
                                // failureReasons yoksa veya null/boşsa başarılı sayalım
                            }
                            else if (fr.Type == JTokenType.String && string.IsNullOrWhiteSpace(fr.ToString()))
                            {
                                // boş string
                            }
                            else
                            {
                                // The rejection entry is the item's barcode plus the compact JSON
                                // of its reasons.
                                failures.Add((it["barcode"])?.ToString() + ": " + fr.ToString(Newtonsoft.Json.Formatting.None));
                            }
                        }
                    }
                }
                catch { }

                // The sent count covers the whole chunk, rejected items included.
                string ozet = chunks[offset].Count + " kayıt gönderildi.";
                if (failures.Count > 0)
                {
                    // At most five rejections are listed, so the log line stays bounded however
                    // many items fail.
                    ozet += " " + failures.Count + " kayıt reddedildi: " + string.Join(" | ", failures.GetRange(0, Math.Min(5, failures.Count)));
                }
                Log($"{logPrefix} {magazaForDb}/{tedarikci} → paket {offset + 1}/{chunks.Count}: {ozet}\n");
            }
            else
            {
                // Failed chunks are logged with the first 400 characters of the body and are not
                // retried beyond what PostJsonWithRetryAsync already did.
                Log($"{logPrefix} {magazaForDb}/{tedarikci} → HTTP {statusCode} Body: {TrimBody(body, 400)}\n");
            }

            // In single-product mode the pause is skipped so that diagnosis returns quickly.
            if (TekUrun == null) await Task.Delay(DelayBetweenChunksMs).ConfigureAwait(false);
        }

        // The final total counts every item built, whether or not the API accepted it.
        Log($"[IDX] {magazaForDb}/{tedarikci} → {updateType} tamamlandı. (gönderilen item: {productData.Count})\n");
    }

    // ================== DB HELPERS ==================
    private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
    {
        // Loads pending rows for one update type and supplier. The update type text must match
        // guncellenecek_alan exactly ("Fiyat Güncelleme" or "Stok Güncelleme").
        List<UpdateRecord> records = new List<UpdateRecord>();

        // Tek-ürün teşhisinde kayıtlar kancadan gelir.
        if (TekUrun != null)
        {
            // In hook mode the keys become product codes and the values become update values, and
            // guncelleme_yap is not read at all.
            foreach (KeyValuePair<string, string> kv in await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu).ConfigureAwait(false))
            {
                records.Add(new UpdateRecord { urun_kodu = kv.Key, guncellenecek_deger = kv.Value, tedarikci = tedarikci });
            }
            return records;
        }

        // Rows with a NULL value are excluded; duplicate rows for one code are not merged, so each
        // one produces its own item.
        const string sql = @"
SELECT urun_kodu, guncellenecek_deger, tedarikci
FROM guncelleme_yap
WHERE guncellenecek_deger IS NOT NULL
  AND guncellenecek_alan = @updateType
  AND tedarikci = @tedarikci;";

        using (var conn = new SQLiteConnection(OpenCartConnStr))
        {
            await conn.OpenAsync().ConfigureAwait(false);

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@updateType", updateType);
                // A null supplier is bound as an empty string, which matches only rows whose
                // supplier is stored as "".
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // NULL columns read back as DBNull, whose text is empty, so these fields
                        // are never null.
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
    /// Reads the barcode-rewrite settings for one platform/store/supplier, or returns null when no
    /// row exists; it runs on the caller's open connection.
    /// </summary>
    private async Task<BarcodeSettings> GetKodDegistirAyarAsync(
	SQLiteConnection conn, string platform, string magaza, string tedarikci)
    {
        // Only the first matching row counts; any further rows for the same key are ignored.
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

        // Null tells GetBarcodeForJsonAsync to keep the code unchanged.
        return null;
    }
    /// <summary>
    /// Reports whether the code appears as a variant barcode for this supplier; it checks existence
    /// only.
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
            object ok = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // ExecuteScalar returns null when no row matches, so any non-null value means the
            // barcode exists.
            return ok != null;
        }
    }

    /// <summary>
    /// Maps a local code to the barcode sent to the API. Precedence: blank input or no settings
    /// leaves the code as is; a variant barcode changes only when varyant_barkod_degistir is
    /// "evet"; a random barcode type uses the idefix.sqlite mapping; otherwise the prefix and
    /// suffix are added.
    /// </summary>
    private async Task<string> GetBarcodeForJsonAsync(SQLiteConnection opencartConn, string platform, string magazaForDb, string tedarikci, string inputCode, bool isVariantBarcode)
    {
        // The input is trimmed before any rule is applied, so even an unchanged code comes back
        // trimmed.
        string baseCode = (inputCode ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseCode))
            return baseCode;

        // Settings are read again for every call, which means once per record and once per
        // variant.
        BarcodeSettings settings = await GetKodDegistirAyarAsync(opencartConn, platform, magazaForDb, tedarikci).ConfigureAwait(false);
        if (settings == null)
            return baseCode;

        // varyant_barkod_degistir mantığı
        bool variantDegistir = !string.IsNullOrWhiteSpace(settings.VaryantDegistir)
                               && string.Equals(settings.VaryantDegistir.Trim(), "evet", StringComparison.OrdinalIgnoreCase);

        // The "evet" comparison ignores case and surrounding spaces; any other value, including
        // empty, leaves variant barcodes unchanged.
        if (isVariantBarcode && !variantDegistir)
            return baseCode;

        // A non-blank random type takes priority, and any prefix or suffix is then ignored.
        bool hasRandomTipi = !string.IsNullOrWhiteSpace(settings.RastgeleTip);
        bool hasOn = !string.IsNullOrWhiteSpace(settings.OnKod);
        bool hasArka = !string.IsNullOrWhiteSpace(settings.ArkaKod);

        // Only the presence of a type matters; its value is never inspected.
        if (hasRandomTipi)
        {
            // Mağaza özel eşleme: idefix.sqlite içindeki yeni_urun_kodlari
            string randomCode = await LookupYeniUrunKoduFromIdefixDbAsync(platform, magazaForDb, tedarikci, baseCode).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(randomCode) ? baseCode : randomCode.Trim();
        }

        // Either part may be missing: prefix "AB" with no suffix turns "123" into "AB123", and
        // adding suffix "X" gives "AB123X".
        if (hasOn || hasArka)
        {
            string on = hasOn ? settings.OnKod.Trim() : "";
            string arka = hasArka ? settings.ArkaKod.Trim() : "";
            return on + baseCode + arka;
        }

        return baseCode;
    }
    /// <summary>
    /// Looks up the stored replacement code for one platform/store/supplier/code in its own
    /// database file. It opens a new connection on every call and returns null when there is no
    /// usable value.
    /// </summary>
    private async Task<string> LookupYeniUrunKoduFromIdefixDbAsync(string platform, string magaza, string tedarikci, string oldCode)
    {
        // Bu DB'de: yeni_urun_kodlari(platform, magaza, tedarikci, urun_kodu, yeni_urun_kodu...)
        const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform=@p AND magaza=@m AND tedarikci=@t AND urun_kodu=@u
LIMIT 1;";

        // Any failure (missing file, missing table, lock timeout) returns null, and the caller
        // then falls back to the original code.
        try
        {
            using (var conn = new SQLiteConnection(IdefixRandomConnStr))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                cmd.Parameters.AddWithValue("@p", platform);
                cmd.Parameters.AddWithValue("@m", magaza);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@u", oldCode ?? "");

                object val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                string s = val != null ? val.ToString() : null;
                // A blank mapped value is treated the same as having no mapping.
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loads a product's price, category and brand for a supplier. It never returns null: a missing
    /// product gives Found=false with the other fields at their defaults.
    /// </summary>
    private async Task<ProductInfo> TryGetProductInfoAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
    {
        // ORDER BY rowid makes the earliest inserted row win when a code is duplicated for the
        // same supplier.
        const string sql = @"
SELECT urun_kodu, fiyat, kategori_yolu, marka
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
                // An unparsable or empty price becomes 0, and the price checks downstream then
                // reject it.
                if (await rdr.ReadAsync().ConfigureAwait(false))
                {
                    return new ProductInfo
                    {
                        Found = true,
                        UrunKodu = rdr["urun_kodu"] != null ? rdr["urun_kodu"].ToString() : urunKodu,
                        UrunFiyat = ParseDecimalSafe(rdr["fiyat"]),
                        KategoriYolu = rdr["kategori_yolu"] != null ? rdr["kategori_yolu"].ToString() : "",
                        Marka = rdr["marka"] != null ? rdr["marka"].ToString() : ""
                    };
                }
            }
        }

        // Callers rely on Found rather than on null checks.
        return new ProductInfo { Found = false };
    }

// ✅ Varyant listesi (fiyat/stok) parent urun_kodu üzerinden
    private async Task<List<VariantRow>> GetVariantRowsByParentAsync(SQLiteConnection conn, string tedarikci, string parentUrunKodu)
    {
        // Lists every variant under a parent code for one supplier; an empty list means the code
        // is treated as a simple product.
        const string sql = @"
SELECT varyant_barkod, varyant_fiyat, varyant_stok
FROM urun_varyantlari
WHERE kaynak_adi=@t AND urun_kodu=@u;";

        var list = new List<VariantRow>();

        using (var cmd = new SQLiteCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
            cmd.Parameters.AddWithValue("@u", parentUrunKodu ?? "");

            using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await rdr.ReadAsync().ConfigureAwait(false))
                {
                    int stok = 0;
                    // TryParse sets stok to 0 when it fails, so stock text that is not an integer
                    // counts as no stock.
                    int.TryParse(rdr["varyant_stok"] != null ? rdr["varyant_stok"].ToString() : "0", out stok);

                    list.Add(new VariantRow
                    {
                        Barcode = rdr["varyant_barkod"] != null ? rdr["varyant_barkod"].ToString() : "",
                        Price = ParseDecimalSafe(rdr["varyant_fiyat"]),
                        Stock = stok
                    });
                }
            }
        }

        // Rows keep the database's order, with no sorting or de-duplication.
        return list;
    }

    /// <summary>
    /// Resolves a variant barcode in two steps: first the variant row, for its price and parent
    /// code, then the parent's urun_tablosu row, for category and brand. Found is true only when
    /// both rows exist.
    /// </summary>
    private async Task<VariantInfo> TryGetVariantInfoAsync(SQLiteConnection conn, string tedarikci, string variantBarcode)
    {
        // Only the first row counts if a barcode repeats for the same supplier.
        const string sql1 = @"
SELECT urun_kodu, varyant_fiyat
FROM urun_varyantlari
WHERE kaynak_adi=@t AND varyant_barkod=@b
LIMIT 1;";

        string parentKod = null;
        decimal vPrice = 0;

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

        // Without a parent code the category and brand cannot be resolved, and profit rules need
        // them.
        if(string.IsNullOrWhiteSpace(parentKod))
        {
            return new VariantInfo { Found = false , UrunKodu = parentKod };
        }

        // The parent's category and brand are what the profit rules match on, so the variant
        // prices with its parent's rules.
        const string sql2 = @"
SELECT kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@p
LIMIT 1;";

        using (var cmd2 = new SQLiteCommand(sql2, conn))
        {
            cmd2.Parameters.AddWithValue("@t", tedarikci ?? "");
            cmd2.Parameters.AddWithValue("@p", parentKod);

            using (var rdr2 = await cmd2.ExecuteReaderAsync().ConfigureAwait(false))
            {
                if (await rdr2.ReadAsync().ConfigureAwait(false))
                {
                    return new VariantInfo
                    {
                        Found = true,
                        UrunKodu = parentKod,
                        Price = vPrice,
                        KategoriYolu = rdr2["kategori_yolu"] != null ? rdr2["kategori_yolu"].ToString() : "",
                        Marka = rdr2["marka"] != null ? rdr2["marka"].ToString() : ""
                    };
                }
            }
        }

        // The variant exists but its parent is missing; UrunKodu still carries the parent code so
        // that blacklist checks can use it.
        return new VariantInfo { Found = false, UrunKodu = parentKod };
    }

    /// <summary>
    /// Finds one profit rule in karoranlari matching filterColumn = filterValue and applies it to
    /// the base price. Callers pass "kategori", "marka" or "tip" as filterColumn, and that text is
    /// spliced directly into the SQL.
    /// </summary>
    private async Task<decimal?> GetAdjustedPriceAsync(
    SQLiteConnection conn,
    string platform,
    string magazaForDb,
    string tedarikci,
    string filterColumn,      // kategori | marka | tip
    string filterValue,
    decimal basePrice)
    {
        // Apart from tip=Sabit, every query also requires baslangic_fiyati <= basePrice <=
        // bitis_fiyati, both ends inclusive; Sabit rules ignore the range columns entirely.
        string sql = @"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform=@platform
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND " + filterColumn + @"=@filterValue
  " + (!string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase) || !string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase) ? @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)" : "") + $@"
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1;";

        // When ranges overlap, ORDER BY start DESC picks the one with the highest start: ranges
        // 0–100 and 50–200 both match a base of 80, and 50–200 wins.
        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@platform", platform);
            cmd.Parameters.AddWithValue("@magaza", magazaForDb);
            cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
            cmd.Parameters.AddWithValue("@filterValue", filterValue ?? "");
            cmd.Parameters.AddWithValue("@basePrice", basePrice);

            using (DbDataReader rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                if (await rdr.ReadAsync().ConfigureAwait(false))
                {
                    // Unparsable rates or amounts become 0, so a blank rule still matches and
                    // returns the base price unchanged.
                    decimal artisOrani = ParseDecimalSafe(rdr["artis_orani"]);
                    decimal ekTutar = ParseDecimalSafe(rdr["ek_tutar"]);

                    // finalPrice = (basePrice * (1 + artisOrani/100)) + ekTutar
                    decimal adjustedPrice = (basePrice * (1m + (artisOrani / 100m))) + ekTutar;

                    // Rounds to two decimals with midpoints away from zero: 12.345 becomes 12.35.
                    adjustedPrice = Math.Round(adjustedPrice, 2, MidpointRounding.AwayFromZero);
                    return adjustedPrice;
                }
            }
        }

        // Null means no rule of this kind matched, and GetAdjustedPrice4StepAsync then moves to
        // the next kind.
        return null;
    }

    /// <summary>
    /// Checks whether a product has a usable price: it must exist, its base price must be positive,
    /// and some profit rule must give a positive result.
    /// </summary>
    private async Task<bool> FiyatGecerliMiAsync(
    SQLiteConnection conn,
    string platform,
    string magazaForDb,
    string tedarikci,
    ProductInfo urun,
    decimal taban)
    {
        // These are checked before any query, so missing products and zero prices never reach the
        // rule table.
        if (urun == null || !urun.Found || taban <= 0)
            return false;

        decimal? fiyat = await GetAdjustedPrice4StepAsync(
            conn,
            platform,
            magazaForDb,
            tedarikci,
            urun.KategoriYolu ?? "",
            urun.Marka ?? "",
            taban).ConfigureAwait(false);

        // A rule that drives the price to 0 or below counts as invalid, just like having no rule.
        return fiyat.HasValue && fiyat.Value > 0;
    }

    /// <summary>
    /// Tries the rule kinds in a fixed order and returns the first hit: category path, then brand,
    /// then a range-based "Aralıklı" rule, then the fixed "Sabit" rule. It returns null only when
    /// all four miss.
    /// </summary>
    private async Task<decimal?> GetAdjustedPrice4StepAsync(
    SQLiteConnection conn,
    string platform,
    string magazaForDb,
    string tedarikci,
    string kategoriYolu,
    string urunMarka,
    decimal basePrice)
    {
        // 1) Kategori
        decimal? adjustedPrice = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice).ConfigureAwait(false);
        // A category rule whose range excludes the base price returns null, so the brand rules get
        // their turn.
        if (adjustedPrice.HasValue) return adjustedPrice;

        // 2) Marka
        adjustedPrice = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "marka", urunMarka, basePrice).ConfigureAwait(false);
        if (adjustedPrice.HasValue) return adjustedPrice;

        // 3) Aralıklı
        adjustedPrice = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Aralıklı", basePrice).ConfigureAwait(false);
        if (adjustedPrice.HasValue) return adjustedPrice;

        // 4) Sabit
        adjustedPrice = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Sabit", basePrice).ConfigureAwait(false);
        // The Sabit step ignores price ranges, so any Sabit row for this store and supplier
        // catches every price the earlier steps missed.
        return adjustedPrice;
    }

    // ================== API ==================
    private async Task<JArray> FetchStoresAsync(string url, string bearerToken)
    {
        // Posts with a null body through OturumServisi and expects JSON with success=true and a
        // "magazalar" array.
        try
        {
            string body = await OturumServisi.TokenluPostAsync(url, null, default(CancellationToken)).ConfigureAwait(false);
            JObject root = JObject.Parse(body);
            // A missing or false success flag is logged with a masked body cut to 400 characters,
            // and null is returned.
            if (root["success"] == null || !root["success"].Value<bool>())
            {
                Log("[IDX] Mağaza listesi success=false. Body: " + TrimBody(GunlukMaskesi.Maskele(body), 400) + "\n");
                return null;
            }
            // A missing or non-array "magazalar" value also comes back as null.
            return root["magazalar"] as JArray;
        }
        catch (Exception ex)
        {
            // Network and parse errors both end up here; only the message is logged.
            Log("[IDX] Mağaza listesi alınamadı: " + ex.Message + "\n");
            return null;
        }
    }

    // ================== FORMAT (DB ONLY) ==================
    private string FormatMagazaForDb(string magazaAdi, string magazaId)
    {
        // Store key used across every local table, e.g. name "Shop" with id "42" gives "[Shop,
        // 42]"; the DB rows must match this spacing exactly.
        return "[" + magazaAdi + ", " + magazaId + "]";
    }
    // ================== SUPPLIERS (PER STORE) ==================
    private async Task<List<string>> GetSelectedSuppliersAsync(string platform, string magazaForDb)
    {
        // Lists the suppliers selected for one platform and store; blank names are dropped and the
        // rest trimmed, while duplicate rows give duplicate entries and the supplier is then
        // processed twice.
        List<string> list = new List<string>();

        const string sql = @"
SELECT tedarikci
FROM magaza_tedarikci_secimi
WHERE platform=@p AND magaza=@m;";

        using (var conn = new SQLiteConnection(OpenCartConnStr))
        using (var cmd = new SQLiteCommand(sql, conn))
        {
            await conn.OpenAsync().ConfigureAwait(false);
            cmd.Parameters.AddWithValue("@p", platform);
            cmd.Parameters.AddWithValue("@m", magazaForDb);

            using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await rdr.ReadAsync().ConfigureAwait(false))
                {
                    string t = rdr["tedarikci"] != null ? rdr["tedarikci"].ToString() : "";
                    // Names are trimmed here, so the later queries match only if the other tables
                    // hold the same trimmed text.
                    if (!string.IsNullOrWhiteSpace(t))
                        list.Add(t.Trim());
                }
            }
        }

        return list;
    }

    // ✅ RATE LIMIT / THROTTLE HELPERS
    // - Backoff'ı paylaşır (HTTP 429 sonrası tüm diğer çağrılar da bekler).
    // - Sadece Task.Delay kullanır.
    private Task WaitIfRateLimitedAsync()
    {
        // Returns a delay lasting until the shared deadline, or a completed task when it has
        // already passed; it never loops, so a deadline pushed later during the wait is honoured
        // only on the next call.
        DateTime now = DateTime.UtcNow;
        DateTime until;

        lock (_idxRateLock)
        {
            until = _idxNextAllowedUtc;
        }

        // The lock covers only the read; the comparison and the delay run outside it.
        if (until <= now)
            return Task.CompletedTask;

        // The cast truncates to whole milliseconds; the guard covers the clock moving past the
        // deadline between the two reads.
        int ms = (int)(until - now).TotalMilliseconds;
        if (ms < 0) ms = 0;
        return Task.Delay(ms);
    }

    /// <summary>
    /// Moves the shared deadline waitMs into the future but never earlier, so a short delay cannot
    /// cancel a longer one set by another task.
    /// </summary>
    private void PushRateLimitDelay(int waitMs)
    {
        // Zero or negative waits are ignored.
        if (waitMs <= 0) return;

        DateTime t = DateTime.UtcNow.AddMilliseconds(waitMs);
        lock (_idxRateLock)
        {
            if (t > _idxNextAllowedUtc) _idxNextAllowedUtc = t;
        }
    }

    /// <summary>
    /// Sends one JSON POST and retries on transport errors and on 429. With the default maxRetry of
    /// 6 it makes up to seven attempts. It returns at once on success, on 401/403 and on any other
    /// non-429 status.
    /// </summary>
    private async Task<(bool ok, int statusCode, string body)> PostJsonWithRetryAsync(
        string url,
        string vendorToken,
        string json,
        string logPrefix,
        int maxRetry = 6)
    {
        int attempt = 0;

        // Attempts run from 0 to maxRetry inclusive, which gives maxRetry + 1 tries in total.
        while (attempt <= maxRetry)
        {
            // Honours deadlines set by any task, including backoffs pushed while other chunks or
            // stores were being sent.
            await WaitIfRateLimitedAsync().ConfigureAwait(false);

            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // The token goes in X-API-KEY without header validation, so its characters are
                // sent as is.
                req.Headers.TryAddWithoutValidation("X-API-KEY", vendorToken);
                req.Headers.Accept.Clear();
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage res = null;
                string body = "";

                try
                {
                    // The response is not disposed here; its body is read fully into a string
                    // first.
                    res = await _idxHttp.SendAsync(req).ConfigureAwait(false);
                    body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A transport error pushes a one-second shared delay, waits one second itself
                    // and retries; once every attempt has failed this way the loop ends and
                    // returns the 429 fallback below.
                    Log(logPrefix + " EX: " + ex.Message + "\n");
                    PushRateLimitDelay(1000);
                    await Task.Delay(1000).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                // The status code is kept for the caller even on failure, and
                // ProcessUpdateTypeForStoreAsync logs it.
                int code = (int)res.StatusCode;

                if (res.IsSuccessStatusCode)
                    return (true, code, body);

                // Authorization failures are not retried, since repeating the request would not
                // change the result.
                if (code == 401 || code == 403)
                    return (false, code, body);

                // On the last attempt a 429 is not retried; it falls through and returns false
                // with the real body.
                if (code == 429 && attempt < maxRetry)
                {
                    int waitMs = 0;

                    try
                    {
                        var ra = res.Headers.RetryAfter;
                        if (ra != null)
                        {
                            // Retry-After is taken as a delta when given, otherwise as the time
                            // left until its date; past dates give 0.
                            if (ra.Delta.HasValue) waitMs = (int)Math.Max(0, ra.Delta.Value.TotalMilliseconds);
                            else if (ra.Date.HasValue)
                            {
                                TimeSpan ts = ra.Date.Value - DateTimeOffset.UtcNow;
                                waitMs = (int)Math.Max(0, ts.TotalMilliseconds);
                            }
                        }
                    }
                    catch { }

                    // Without a usable Retry-After the wait doubles each attempt: 1500, 3000,
                    // 6000, 12000, 24000, 48000 ms for attempts 0–5. The 60000 cap comes into play
                    // only once the attempt reaches 6, which needs maxRetry raised above 6.
                    if (waitMs <= 0)
                    {
                        waitMs = 1500 * (int)Math.Pow(2, attempt);
                        if (waitMs > 60000) waitMs = 60000;
                    }

                    // Publishing the wait makes every other request also hold off until it passes,
                    // not just this one.
                    PushRateLimitDelay(waitMs);

                    Log(logPrefix + " HTTP 429 → bekle " + waitMs.ToString() + "ms (attempt " + (attempt + 1) + "/" + maxRetry + ")\n");
                    await Task.Delay(waitMs).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                // Any other status, such as 400 or 500, fails at once without retrying.
                return (false, code, body);
            }
        }

        // Reached only after every attempt ended in a transport error; the status is reported as
        // 429 with an empty body.
        return (false, 429, "");
    }
    // ================== SIMPLE HELPERS ==================
    private void Log(string text)
    {
        // Appends text to the output box from any thread; with no box set, messages are discarded.
        RichTextBox _rtb = OutputRichTextBox; if (_rtb == null) return;
        // Calls from worker threads are marshalled with Invoke, which blocks the caller until the
        // UI thread has appended the text.
        if (_rtb.InvokeRequired)
        {
            _rtb.Invoke(new Action(() => { _rtb.AppendText(text); }));
            return;
        }
        _rtb.AppendText(text);
    }

    /// <summary>
    /// Cuts the text to at most max characters; null or empty gives "".
    /// </summary>
    private static string TrimBody(string body, int max)
    {
        if (string.IsNullOrEmpty(body)) return "";
        if (body.Length > max) return body.Substring(0, max);
        return body;
    }

    /// <summary>
    /// Turns a database value into a decimal, returning 0 for null, blank or unparsable input, and
    /// callers treat 0 as "no price".
    /// </summary>
    private static decimal ParseDecimalSafe(object val)
    {
        if (val == null) return 0m;
        string s = val.ToString();
        if (string.IsNullOrWhiteSpace(s)) return 0m;

        decimal d;
        // First try: invariant culture without thousands separators, so "12.5" gives 12.5 and
        // "1,234" fails here.
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
        // Second try: the machine's current culture with thousands allowed, so the result for
        // comma-containing text depends on the regional settings.
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d)) return d;

        // Last try: commas become dots and the text is parsed as invariant again.
        s = s.Replace(",", ".");
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;

        // Everything else, e.g. "abc", gives 0.
        return 0m;
    }

    /// <summary>
    /// Splits a list into consecutive slices of chunkSize, the last one possibly shorter; null or
    /// empty input gives no slices. chunkSize must be positive.
    /// </summary>
    private static List<List<T>> SplitList<T>(List<T> list, int chunkSize)
    {
        List<List<T>> parts = new List<List<T>>();
        if (list == null || list.Count == 0) return parts;

        for (int offset = 0; offset < list.Count; offset += chunkSize)
        {
            // GetRange copies each slice, so later changes to the source list do not affect the
            // chunks.
            parts.Add(list.GetRange(offset, Math.Min(chunkSize, list.Count - offset)));
        }

        return parts;
    }

    // ================== MODELS ==================
    private sealed class BarcodeSettings
    {
        /// <summary>
        /// Raw text from kod_degistir_ayarlari; blank values mean the option is unused.
        /// </summary>
        public string OnKod { get; set; }
        public string ArkaKod { get; set; }
        public string RastgeleTip { get; set; }
        /// <summary>
        /// Compared with "evet", ignoring case and surrounding spaces; any other value keeps
        /// variant barcodes unchanged.
        /// </summary>
        public string VaryantDegistir { get; set; }
    }

    /// <summary>
    /// Result of TryGetProductInfoAsync; when Found is false the other properties keep their
    /// defaults.
    /// </summary>
    private sealed class ProductInfo
    {
        public bool Found { get; set; }
        public string UrunKodu { get; set; }
        public decimal UrunFiyat { get; set; }
        public string KategoriYolu { get; set; }
        public string Marka { get; set; }
    }

    /// <summary>
    /// One urun_varyantlari row with its stock and price already parsed; unparsable values are 0.
    /// </summary>
    private sealed class VariantRow
    {
        public string Barcode { get; set; }
        public int Stock { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Result of TryGetVariantInfoAsync; UrunKodu is the parent code, and category and brand come
    /// from the parent row.
    /// </summary>
    private sealed class VariantInfo
    {
        public bool Found { get; set; }
        public string UrunKodu { get; set; }
        public decimal Price { get; set; }
        public string KategoriYolu { get; set; }
        public string Marka { get; set; }
    }

    /// <summary>
    /// One guncelleme_yap row; the property names mirror its column names, and guncellenecek_deger
    /// holds either a price or a stock quantity as text, depending on the update type.
    /// </summary>
    private sealed class UpdateRecord
    {
        public string urun_kodu { get; set; }
        public string guncellenecek_deger { get; set; }
        public string tedarikci { get; set; }
    }
}
}
