/*
 * Pushes stock and price updates from local SQLite tables to Amazon listings, one JSON Patch
 * request per SKU. A batch run fetches the store list from a remote endpoint. For each store it
 * then gets an access token, reads the suppliers chosen for that store, and runs a price pass
 * followed by a stock pass per supplier. TekUrunCalistirAsync enters the same per-supplier pass
 * directly for one product; there TekUrunKancasi supplies the records, and TekUrun's StokEkle and
 * FiyatEkle results decide whether each job is kept. Each pass applies the critical stock floor
 * and the blacklist, maps codes to marketplace SKUs and computes sale prices from the karoranlari
 * rules, then sends jobs only for SKUs with a stored listing type. All progress goes to an
 * optional RichTextBox.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Amazon otomatik stok/fiyat güncelleme.
    /// Her SKU için ayrı bir listing yaması (PATCH) gönderir (platform='Amazon').
    /// </summary>
    public sealed class AmazonOtomatikStokVeFiyatGuncelleme
    {
        /// <summary>
        /// Used for every read from the main database. WAL journal mode and BusyTimeout=15000 make
        /// a command on a locked database wait up to 15 seconds before it fails.
        /// </summary>
        private const string OpenCartConnStr =
            "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Pause after each PATCH attempt sequence in the send loop, whether it succeeded or
        /// failed, spacing out calls to the listings API.
        /// </summary>
        private const int IstekArasiMs = 350;
        /// <summary>
        /// Upper bound for a single HTTP 429 backoff wait in PatchWithRetryAsync; with the two
        /// backoff waits of 2000 and 4000 ms the bound is not reached.
        /// </summary>
        private const int TavanBeklemeMs = 300000;

        /// <summary>
        /// Endpoint FetchStoresAsync posts to; its JSON reply must carry success=true and a
        /// magazalar array of objects with magaza_adi and magaza_id.
        /// </summary>
        private const string StoreUrl = "https://magaza-servisi.example/amazon/amazon_aboneligi_bitmemis_magazalar.php";

        /// <summary>
        /// Target for Log; when null, logging is skipped silently and the update work still runs.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        /// <summary>Tek ürün güncellemesi: ürün kartı akışından çağrılır. null ise normal toplu akış.</summary>
        public TekUrunKancasi TekUrun { get; set; }

        /// <summary>
        /// Batch entry point: loads the stores and runs ProcessSingleStoreAsync for each one on the
        /// thread pool. A failure in one store is logged, and the remaining stores still run.
        /// </summary>
        public async System.Threading.Tasks.Task ProcessUpdatesAsync()
        {
            // FetchStoresAsync returns null on network, parse or success=false errors and logs
            // them itself; both null and an empty array end the run here.
            JArray stores = await FetchStoresAsync(StoreUrl, GlobalSettings.Token).ConfigureAwait(false);
            if (stores == null || stores.Count == 0)
            {
                Log("[AMZ] Mağaza bulunamadı.\n");
                return;
            }

            // A one-slot semaphore taken before each task is queued and freed in its finally, so
            // stores run strictly one after another even though each runs inside Task.Run.
            var sem = new SemaphoreSlim(1);
            var tasks = new List<Task>();

            foreach (var s in stores)
            {
                // Waits until the previous store's task has released the slot, so at most one
                // store task is active at any time.
                await sem.WaitAsync().ConfigureAwait(false);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // A missing key gives an empty string, which the check below turns into a
                        // logged skip rather than database lookups with a blank store key.
                        string magazaAdi = s["magaza_adi"] != null ? s["magaza_adi"].ToString() : "";
                        string magazaId = s["magaza_id"] != null ? s["magaza_id"].ToString() : "";

                        if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId))
                        {
                            Log("[AMZ] Eksik mağaza parametresi (magaza_adi/magaza_id).\n");
                            return;
                        }
                        await ProcessSingleStoreAsync(magazaAdi, magazaId).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Catches everything thrown while processing the store, so one store's
                        // exception never stops the later ones; the full exception text, stack
                        // trace included, is logged.
                        Log("[AMZ][HATA] Mağaza task hatası: " + ex + "\n");
                    }
                    finally
                    {
                        // Released in finally so the next store can start even after an exception
                        // or an early return for missing parameters.
                        sem.Release();
                    }
                }));
            }

            // When the loop ends, only the last store task can still be pending; WhenAll waits for
            // it.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Per-store driver: builds the store key used in every table, creates the API client, then
        /// runs a price pass and then a stock pass for each selected supplier. A store without a
        /// token or without selected suppliers is skipped after a separator line.
        /// </summary>
        private async Task ProcessSingleStoreAsync(string magazaAdi, string magazaId)
        {
            // Example: magazaAdi 'Demo' and magazaId '42' give '[Demo, 42]'. The magaza columns of
            // magaza_tedarikci_secimi, kara_liste, kod_degistir_ayarlari, yeni_urun_kodlari and
            // karoranlari are matched against this form.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            Log($"*** [AMZ] Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");

            AmazonApiClient api;
            try
            {
                // Any exception from the token call, or from constructing the client, skips only
                // this store.
                string token = await AmazonMagazaManager.AccessTokenAlAsync(_amzHttp, magazaId).ConfigureAwait(false);
                // The delegate handed to the client repeats the token call with an extra true
                // argument and captures this local copy of the store id.
                string mid = magazaId;
                api = new AmazonApiClient(token, magazaId, ct =>
                    AmazonMagazaManager.AccessTokenAlAsync(_amzHttp, mid, true));
            }
            catch (Exception ex)
            {
                Log("[AMZ] Token alınamadı, mağaza atlandı: " + ex.Message + "\n");
                Log(new string('-', 80) + "\n\n");
                return;
            }

            // Supplier names come trimmed and non-blank from the magaza_tedarikci_secimi rows for
            // platform 'Amazon' and this store.
            List<string> selectedSuppliers = await GetSelectedSuppliersAsync("Amazon", magazaForDb).ConfigureAwait(false);
            if (selectedSuppliers.Count == 0)
            {
                Log("   • Tedarikçi bulunamadı, atlanıyor.\n");
                Log(new string('-', 80) + "\n\n");
                return;
            }

            // The price pass runs before the stock pass for each supplier, so when both produce a
            // job for the same SKU, the stock patch is sent after the price patch.
            foreach (string ted in selectedSuppliers)
            {
                await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", api, magazaId, magazaForDb, ted)
                    .ConfigureAwait(false);

                await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", api, magazaId, magazaForDb, ted)
                    .ConfigureAwait(false);
            }

            Log(new string('-', 80) + "\n\n");
        }

        /// <summary>Tek ürün kartı akışından çağrılan giriş noktası.</summary>
        public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string tedarikci,
                                               bool stok, bool fiyat)
        {
            // Single-product entry used by the product card flow. Unlike the batch path it has no
            // try/catch, so a token error reaches the caller. When TekUrun is set with Kuru true,
            // no token is requested and api stays null.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            AmazonApiClient api = null;
            if (TekUrun == null || !TekUrun.Kuru)
            {
                string token = await AmazonMagazaManager.AccessTokenAlAsync(_amzHttp, magazaId).ConfigureAwait(false);
                string mid = magazaId;
                api = new AmazonApiClient(token, magazaId, ct =>
                    AmazonMagazaManager.AccessTokenAlAsync(_amzHttp, mid, true));
            }

            // The fiyat and stok flags select passes independently; with both set, the price pass
            // runs first, as in the batch path.
            if (fiyat)
                await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", api, magazaId, magazaForDb, tedarikci)
                    .ConfigureAwait(false);
            if (stok)
                await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", api, magazaId, magazaForDb, tedarikci)
                    .ConfigureAwait(false);
        }

        // Bu mağaza/tedarikçi grubu için "kritik stok" değerini magaza_tedarikci_secimi
        // tablosundan çeker. Değer pozitifse, stok bu değere eşit ya da altındaysa 0 gönderilir.

        private async Task<int> GetKritikStokMagazaTedarikciAsync(
            SQLiteConnection conn, string platform, string magazaForDb, string tedarikci)
        {
            // Reads kritik_stok_magaza_tedarikci for the supplier row. No row, NULL, or a value
            // that does not parse as an integer all give 0, which turns the floor off in
            // KritikStokUygula.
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

                object val = await cmd.ExecuteScalarAsync();
                if (val == null || val == DBNull.Value) return 0;
                return int.TryParse(val.ToString(), out int k) ? k : 0;
            }
        }

        /// <summary>
        /// One pass for one store, one supplier and one updateType. It loads pending records, reads
        /// the critical stock value and the blacklist once, turns each record into zero or more
        /// SkuIsi jobs, and sends each job as its own listing PATCH. It then logs sent, skipped and
        /// failed counts. Only the exact text 'Stok Güncelleme' (case-insensitive) selects the
        /// stock path; any other updateType is handled as a price pass.
        /// </summary>
        private async Task ProcessUpdateTypeForStoreAsync(
            string updateType,
            AmazonApiClient api,
            string magazaId,
            string magazaForDb,
            string tedarikci)
        {
            // An empty result ends the pass before any other database is opened.
            var records = await GetUpdateRecordsAsync(updateType, tedarikci).ConfigureAwait(false);
            if (records.Count == 0)
            {
                Log($"[AMZ] {magazaForDb}/{tedarikci} → {updateType}: güncellenecek kayıt yok.\n");
                return;
            }

            Log($"[AMZ] {magazaForDb}/{tedarikci} → {updateType} başladı (kayıt: {records.Count})...\n");

            int kritikStok;
            // A short-lived connection just for the critical stock value; the record loop below
            // opens its own connection.
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                kritikStok = await GetKritikStokMagazaTedarikciAsync(
                    conn, "Amazon", magazaForDb, tedarikci ?? "").ConfigureAwait(false);
            }

            // Blacklisted product codes for this store and supplier, read from the separate
            // kara_liste.sqlite file. Codes are trimmed and compared case-insensitively, so ' abc
            // ' in the table blocks 'ABC'.
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(@"Data Source=kara_liste.sqlite;Version=3;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = conn.CreateCommand())
                {
                    klCmd.CommandText = @"SELECT urun_kodu FROM kara_liste
                                          WHERE platform = 'Amazon' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            string yk = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(yk)) yasakliKodlar.Add(yk.Trim());
                        }
                    }
                }
            }

            // Jobs collected across all records; nothing is sent until every record has been
            // processed and the connection closed.
            var isler = new List<SkuIsi>();
            bool stokTuru = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase);

            // Counts stock values forced to 0 because no valid sale price could be computed; it is
            // reported once, after the loop.
            int fiyatsizStokSifir = 0;

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                foreach (var rec in records)
                {
                    // Blank or null codes are skipped without any log line.
                    string inputCode = rec.urun_kodu != null ? rec.urun_kodu.Trim() : "";
                    if (string.IsNullOrWhiteSpace(inputCode)) continue;

                    // Decides which path the record takes: a code found as a varyant_barkod for
                    // this supplier is handled as a variant, and anything else as a parent or
                    // plain product.
                    bool isVariantInput = await IsVariantBarcodeAsync(conn, tedarikci, inputCode).ConfigureAwait(false);

                    // SKU for the record's own code. For a parent with variants it goes unused,
                    // because each variant gets its own SKU below.
                    string finalSku = await GetSkuForJsonAsync(conn, "Amazon", magazaForDb, tedarikci, inputCode, isVariantInput)
                        .ConfigureAwait(false);

                    if (stokTuru)
                    {
                        int quantity;
                        // A stock value that does not parse as an integer drops the record: no job
                        // is built, and the loop moves on.
                        if (int.TryParse(rec.guncellenecek_deger, out quantity))
                        {
                            // The record's own value after the floor; for a parent with variants
                            // it is ignored below in favour of each variant's own stock.
                            quantity = KritikStokUygula(quantity, kritikStok);
                            // Ürün tablosundan bir kez çekip parent ve varyant stok akışlarıyla paylaşıyoruz
                            ProductInfo stokUrunu = isVariantInput
                                ? null
                                : await TryGetProductInfoAsync(conn, tedarikci, inputCode).ConfigureAwait(false);

                            // A parent code with variant rows sends one stock job per variant,
                            // using each variant's varyant_stok.
                            if (!isVariantInput)
                            {
                                var variantRows = await GetVariantRowsByParentAsync(conn, tedarikci, inputCode).ConfigureAwait(false);
                                if (variantRows.Count > 0)
                                {
                                    for (int i = 0; i < variantRows.Count; i++)
                                    {
                                        var v      = variantRows[i];
                                        // SKU varyant barkodundan türetilir, parent'tan değil
                                        string vFinal = await GetSkuForJsonAsync(conn, "Amazon", magazaForDb, tedarikci,
                                                            v.Barcode, isVariantBarcode: true).ConfigureAwait(false);

                                        // Same critical stock floor as the plain path, applied to
                                        // the variant's own stock.
                                        int vStock = KritikStokUygula(v.Stock, kritikStok);
                                        // Blacklisting the parent code blocks all of its variants;
                                        // blacklisting one variant barcode zeroes only that
                                        // variant.
                                        if (yasakliKodlar.Contains(v.Barcode) || yasakliKodlar.Contains(inputCode)) vStock = 0;

                                        // Fiyatsız ürün = satış yok: fiyatı geçerli değilse stoğu da sıfırla.
                                        if (vStock > 0 && !await FiyatGecerliMiAsync(conn, "Amazon", magazaForDb,
                                            tedarikci, stokUrunu, v.Price).ConfigureAwait(false))
                                        {
                                            // Reached when the parent has no urun_tablosu row
                                            // (stokUrunu is null), when the variant price is 0 or
                                            // less, or when no profit rule yields a positive price
                                            // for the variant price under the parent's category
                                            // and brand. The check runs only while the stock is
                                            // still positive, so blacklisted or floored variants
                                            // are not counted.
                                            vStock = 0;
                                            fiyatsizStokSifir++;
                                        }

                                        // When TekUrun is set, its StokEkle result decides whether
                                        // the job is kept; in batch mode every job is kept.
                                        if (TekUrun == null || TekUrun.StokEkle(vFinal, v.Barcode, vStock))
                                            isler.Add(new SkuIsi { Sku = vFinal, StokPatch = true, Stok = vStock });
                                    }
                                    // Skips the single-SKU handling below, because this parent has
                                    // been fully covered by its variants.
                                    continue;
                                }
                            }

                            // For a variant input this loads the parent code, category and brand;
                            // it stays null for a plain product.
                            VariantInfo stokVarInfo = isVariantInput
                                ? await TryGetVariantInfoAsync(conn, tedarikci, inputCode).ConfigureAwait(false)
                                : null;

                            // Zeroes the record when its own code is blacklisted or, for a
                            // variant, when its parent code is.
                            if (yasakliKodlar.Contains(inputCode) ||
                                (stokVarInfo != null && !string.IsNullOrEmpty(stokVarInfo.UrunKodu) &&
                                 yasakliKodlar.Contains(stokVarInfo.UrunKodu)))
                                quantity = 0;

                            // The price check runs only for a positive quantity, so a zero stock
                            // is never counted in fiyatsizStokSifir.
                            if (quantity > 0)
                            {
                                bool fiyatGecerli;
                                if (isVariantInput)
                                {
                                    // Varyant fiyatı, parent'ın kategori/marka kâr oranı kurallarıyla denetlenir.
                                    VariantInfo vi = stokVarInfo;
                                    // Valid only when the variant and its parent row were found,
                                    // the variant price is positive, and the 4-step lookup gives a
                                    // positive value; a null result fails the is-pattern.
                                    fiyatGecerli = vi.Found && vi.Price > 0
                                        && (await GetAdjustedPrice4StepAsync(conn, "Amazon", magazaForDb, tedarikci,
                                                vi.KategoriYolu ?? "", vi.Marka ?? "", vi.Price)
                                            .ConfigureAwait(false)) is decimal sv && sv > 0;
                                }
                                else
                                    fiyatGecerli = await FiyatGecerliMiAsync(conn, "Amazon", magazaForDb, tedarikci,
                                        stokUrunu, stokUrunu != null ? stokUrunu.UrunFiyat : 0m)
                                        .ConfigureAwait(false);

                                // Fiyatsız = satış yok: stoğu 0 gönder.
                                if (!fiyatGecerli)
                                {
                                    // Example: a product priced 0 in urun_tablosu with a pending
                                    // stock of 10 is sent with quantity 0 and counted once.
                                    quantity = 0;
                                    fiyatsizStokSifir++;
                                }
                            }

                            // For a variant record, finalSku comes from the variant barcode under
                            // the variant setting of kod_degistir_ayarlari.
                            if (TekUrun == null || TekUrun.StokEkle(finalSku, inputCode, quantity))
                                isler.Add(new SkuIsi { Sku = finalSku, StokPatch = true, Stok = quantity });
                        }
                        // Ends the stock path for every record, including those dropped for an
                        // unparsable value, so the price code below runs only in price passes.
                        continue;
                    }

                    // ========================= FİYAT =========================
                    ProductInfo urun = await TryGetProductInfoAsync(conn, tedarikci, inputCode).ConfigureAwait(false);

                    // The record code is tried as a product code first; only when it is not in
                    // urun_tablosu is it looked up as a variant barcode.
                    if (urun.Found)
                    {
                        string kategoriYolu = urun.KategoriYolu ?? "";
                        string marka = urun.Marka ?? "";

                        // Önce parent olarak düşün: varyant listesini kontrol et
                        var variantRows = await GetVariantRowsByParentAsync(
                            conn, tedarikci, urun.UrunKodu).ConfigureAwait(false);

                        // Variants are found by the product row's urun_kodu, and each is priced
                        // from its own varyant_fiyat under the parent's category and brand rules.
                        if (variantRows.Count > 0)
                        {
                            // Parent'ın varyantları var → HER VARYANT BARKODU için ayrı SKU dispatch'i,
                            // her biri kendi varyant_fiyat + kendi kar oranı ile.
                            for (int i = 0; i < variantRows.Count; i++)
                            {
                                var v = variantRows[i];
                                // SKU varyant barkodundan türetilir, parent'tan değil
                                string vFinal = await GetSkuForJsonAsync(conn, "Amazon", magazaForDb, tedarikci,
                                                    v.Barcode, isVariantBarcode: true).ConfigureAwait(false);

                                // A variant whose derived SKU is blank cannot be addressed, so it
                                // gets only a reason through TekUrun and no job.
                                if (string.IsNullOrWhiteSpace(vFinal))
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.");
                                    continue;
                                }

                                // In a price pass, a blacklisted variant, or any variant of a
                                // blacklisted parent, yields a stock-0 job instead of a price job,
                                // which takes it off sale without touching its price.
                                if (yasakliKodlar.Contains(v.Barcode) || yasakliKodlar.Contains(inputCode))
                                {
                                    if (TekUrun == null || TekUrun.StokEkle(vFinal, v.Barcode, 0))
                                        isler.Add(new SkuIsi { Sku = vFinal, StokPatch = true, Stok = 0 });
                                    continue;
                                }

                                decimal vBase = v.Price;
                                // A variant price of 0 or less, including a value ParseDecimalSafe
                                // could not read, means no price job.
                                if (vBase <= 0m)
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                    continue;
                                }

                                // Rules are searched by category, then brand, then the 'Aralıklı'
                                // band, then 'Sabit'; a null or non-positive result means no job.
                                decimal? vUpdated = await GetAdjustedPrice4StepAsync(
                                    conn, "Amazon", magazaForDb, tedarikci,
                                    kategoriYolu, marka, vBase).ConfigureAwait(false);

                                if (vUpdated == null || vUpdated <= 0m)
                                {
                                    TekUrun?.Neden(v.Barcode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                    continue;
                                }

                                // FiyatEkle receives the final price and barcode, and its result
                                // decides whether the job is kept.
                                if (TekUrun == null || TekUrun.FiyatEkle(vFinal, v.Barcode, vUpdated.Value))
                                    isler.Add(new SkuIsi
                                    {
                                        Sku      = vFinal,
                                        FiyatPatch = true,
                                        Fiyat    = vUpdated.Value
                                    });
                            }
                        }
                        else
                        {
                            // A blacklisted product without variants is likewise sent as stock 0
                            // in the price pass.
                            if (yasakliKodlar.Contains(inputCode))
                            {
                                if (TekUrun == null || TekUrun.StokEkle(finalSku, inputCode, 0))
                                    isler.Add(new SkuIsi { Sku = finalSku, StokPatch = true, Stok = 0 });
                                continue;
                            }

                            // The product's own fiyat column is the base price for a plain
                            // product.
                            decimal basePrice = urun.UrunFiyat;
                            if (basePrice <= 0m)
                            {
                                TekUrun?.Neden(inputCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                                continue;
                            }

                            decimal? updated4 = await GetAdjustedPrice4StepAsync(
                                conn, "Amazon", magazaForDb, tedarikci,
                                kategoriYolu, marka, basePrice).ConfigureAwait(false);

                            if (updated4 == null || updated4 <= 0m)
                            {
                                TekUrun?.Neden(inputCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                                continue;
                            }

                            if (TekUrun == null || TekUrun.FiyatEkle(finalSku, inputCode, updated4.Value))
                                isler.Add(new SkuIsi { Sku = finalSku, FiyatPatch = true, Fiyat = updated4.Value });
                        }
                    }
                    else
                    {
                        // The code is not a product code. If it is a variant barcode whose parent
                        // product exists, its price is computed from the variant price under the
                        // parent's rules.
                        VariantInfo variant = await TryGetVariantInfoAsync(conn, tedarikci, inputCode).ConfigureAwait(false);

                        // Codes found in neither table only produce a reason for TekUrun; in batch
                        // mode they are dropped without a log line.
                        if (!variant.Found)
                        {
                            TekUrun?.Neden(inputCode, "Fiyat", "Ürün yerel veritabanında bulunamadı.");
                        }
                        else if (yasakliKodlar.Contains(inputCode) ||
                                 yasakliKodlar.Contains(variant.UrunKodu ?? ""))
                        {
                            // The blacklist check covers both the variant barcode and its parent
                            // code, again sending stock 0 instead of a price.
                            if (TekUrun == null || TekUrun.StokEkle(finalSku, inputCode, 0))
                                isler.Add(new SkuIsi { Sku = finalSku, StokPatch = true, Stok = 0 });
                        }
                        else if (variant.Price <= 0m)
                        {
                            TekUrun?.Neden(inputCode, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez.");
                        }
                        else
                        {
                            // KategoriYolu and Marka are non-null here, because a found
                            // VariantInfo fills both from the parent row with an empty-string
                            // fallback.
                            decimal? adjusted4 = await GetAdjustedPrice4StepAsync(
                                conn, "Amazon", magazaForDb, tedarikci,
                                variant.KategoriYolu, variant.Marka, variant.Price).ConfigureAwait(false);

                            if (adjusted4 == null || adjusted4 <= 0m)
                            {
                                TekUrun?.Neden(inputCode, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez.");
                            }
                            else
                            {
                                if (TekUrun == null || TekUrun.FiyatEkle(finalSku, inputCode, adjusted4.Value))
                                    isler.Add(new SkuIsi
                                    {
                                        Sku        = finalSku,
                                        FiyatPatch = true,
                                        Fiyat      = adjusted4.Value
                                    });
                            }
                        }
                    }
                }
            }

            // Logged once per pass, after the record loop, with the number of stock values forced
            // to 0.
            if (fiyatsizStokSifir > 0)
                Log($"[AMZ] {magazaForDb}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {fiyatsizStokSifir} ürünün stoğu 0 gönderilecek.\n");

            // An empty job list skips the send loop entirely, so no listing-type lookups or API
            // calls happen.
            if (isler.Count == 0)
            {
                Log($"[AMZ] {magazaForDb}/{tedarikci} → {updateType}: gönderilecek kayıt yok.\n");
                return;
            }

            // Prefix for every log line from the send loop, so stock and price errors can be told
            // apart.
            string logPrefix = stokTuru ? "[AMZ-STOK]" : "[AMZ-FIYAT]";

            int gonderilen = 0;
            int atlanan    = 0;
            int hatali     = 0;

            // Jobs are sent one at a time in creation order. Jobs skipped for a blank SKU, a
            // missing listing type or no patch continue without the pause.
            foreach (var isKaydi in isler)
            {
                // Blank SKUs are dropped without being counted as skipped or failed.
                if (string.IsNullOrWhiteSpace(isKaydi.Sku)) continue;

                // productType yerel listing kaydından okunur.
                string listingTipi = await AmazonYerelDb.ListingTipiGetirAsync(
                    magazaId, isKaydi.Sku).ConfigureAwait(false);

                // Listing tipi yoksa ürün Amazon'a bu programdan gönderilmemiştir; güncellenmez.
                if (string.IsNullOrWhiteSpace(listingTipi))
                {
                    // atlanan counts only these jobs, as the final log line states.
                    TekUrun?.Red(isKaydi.Sku,
                        "Amazon'da bu SKU için listing tipi kaydı yok (ürün Amazon'a bu programdan gönderilmemiş); güncellenmez.");
                    atlanan++;
                    continue;
                }

                // Operations of a JSON Patch body. Every job built above sets exactly one of
                // StokPatch and FiyatPatch, so one operation is sent.
                var patches = new JArray();

                if (isKaydi.StokPatch)
                {
                    // Replaces the whole fulfillment_availability attribute with a single entry
                    // for the DEFAULT channel carrying the job's quantity.
                    patches.Add(new JObject
                    {
                        ["op"]    = "replace",
                        ["path"]  = "/attributes/fulfillment_availability",
                        ["value"] = new JArray(new JObject
                        {
                            ["fulfillment_channel_code"] = "DEFAULT",
                            ["quantity"]                 = isKaydi.Stok
                        })
                    });
                }

                // Fiyat için yalnız our_price gönderilir.
                if (isKaydi.FiyatPatch)
                {
                    // Replaces purchasable_offer with one offer for the fixed marketplace id in
                    // TRY; its our_price holds a single schedule entry with the computed price as
                    // value_with_tax.
                    patches.Add(new JObject
                    {
                        ["op"]    = "replace",
                        ["path"]  = "/attributes/purchasable_offer",
                        ["value"] = new JArray(new JObject
                        {
                            ["marketplace_id"] = "A33AVAJ2PDY3EV",
                            ["currency"]       = "TRY",
                            ["our_price"]      = new JArray(new JObject
                            {
                                ["schedule"] = new JArray(new JObject
                                {
                                    ["value_with_tax"] = isKaydi.Fiyat
                                })
                            })
                        })
                    });
                }

                // Guards a job with neither flag set: no request is made and no pause follows.
                if (patches.Count == 0) continue;

                // The request body pairs the stored productType with the patch list.
                var govde = new JObject
                {
                    ["productType"] = listingTipi,
                    ["patches"]     = patches
                };

                bool ok = await PatchWithRetryAsync(api, isKaydi.Sku, govde, logPrefix)
                    .ConfigureAwait(false);

                // A false result covers rejected patches, authorization or 404 errors, and
                // exhausted retries alike.
                if (ok) gonderilen++; else hatali++;

                // The pause follows every sent request, successful or not.
                await Task.Delay(IstekArasiMs).ConfigureAwait(false);
            }

            Log($"[AMZ] {magazaForDb}/{tedarikci} → {updateType} tamamlandı. " +
                $"Güncellenen: {gonderilen} | Atlanan (gönderilmemiş SKU): {atlanan} | Hatalı: {hatali}\n");
        }

        /// <summary>
        /// PATCH 429 dahil geçici hatalarda retry; 401/403 ve 404'te anında fail.
        /// </summary>
        private async Task<bool> PatchWithRetryAsync(
            AmazonApiClient api,
            string sku,
            JObject govde,
            string logPrefix)
        {
            // Message of the last exception, reported after the final attempt if no earlier branch
            // has returned.
            string sonHata = null;

            // Up to three attempts, and only exceptions are retried; a response that is not
            // ACCEPTED is logged and returns false at once. Example with a 429 on every try: wait
            // 2000 ms, retry, wait 4000 ms, retry; the third exception then falls through with no
            // wait and ends the loop.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var json = await api.ListingYamaAsync(sku, govde, CancellationToken.None).ConfigureAwait(false);

                    // The status is compared case-insensitively. A null response or a missing
                    // status gives an empty string, which counts as a rejection.
                    string durum = json?["status"]?.ToString() ?? "";

                    if (string.Equals(durum, "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                    {
                        TekUrun?.Kabul(sku);
                        return true;
                    }

                    // issues varsa reddetme sebebi
                    var issues = json?["issues"] as JArray;
                    // Only the first issue's message is reported; with no issues, the text is
                    // 'reddedildi'.
                    string msg = issues != null && issues.Count > 0
                        ? issues[0]?["message"]?.ToString()
                        : "reddedildi";

                    Log(logPrefix + "[ERR] " + sku + " → " + msg + "\n");
                    TekUrun?.Red(sku, msg);
                    return false;
                }
                catch (Exception ex)
                {
                    sonHata = ex.Message;

                    // Status codes are found by searching the exception message text, so any
                    // message containing '401' or '403' is treated as an authorization failure and
                    // is not retried.
                    if (sonHata.Contains("401") || sonHata.Contains("403"))
                    {
                        Log(logPrefix + "[ERR] " + sku + " → yetki hatası (token/rol).\n");
                        TekUrun?.Red(sku, "Amazon yetki hatası (token/rol).");
                        return false;
                    }

                    // A 404 is not retried either, and it is reported to TekUrun only, without a
                    // log line.
                    if (sonHata.Contains("404"))
                    {
                        TekUrun?.Red(sku, "Amazon'da bu SKU bulunamadı (404).");
                        return false;
                    }

                    if (sonHata.Contains("429") && attempt < 2)
                    {
                        // Backoff doubles per attempt: 2000 ms after the first attempt, 4000 ms
                        // after the second.
                        int bekle = (int)(2000 * Math.Pow(2, attempt));
                        if (bekle > TavanBeklemeMs) bekle = TavanBeklemeMs;
                        Log(logPrefix + " HTTP 429 → bekle " + bekle + "ms\n");
                        await Task.Delay(bekle).ConfigureAwait(false);
                        continue;
                    }

                    // Other exceptions wait a flat 1500 ms before the next attempt, and there is
                    // no wait after the last one.
                    if (attempt < 2)
                    {
                        await Task.Delay(1500).ConfigureAwait(false);
                    }
                }
            }

            // Reached only when the last attempt threw an exception that was not 401, 403 or 404.
            Log(logPrefix + "[ERR] " + sku + " → " + (sonHata ?? "bilinmeyen hata") + "\n");
            TekUrun?.Red(sku, sonHata ?? "bilinmeyen hata");
            return false;
        }

        /// <summary>
        /// Pending records for one update type and supplier. With TekUrun set, they come from
        /// TekUrunKancasi.KayitlarAsync for its UrunKodu as code/value pairs, and guncelleme_yap is
        /// not read.
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            var records = new List<UpdateRecord>();

            if (TekUrun != null)
            {
                foreach (var kv in await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu)
                    .ConfigureAwait(false))
                    records.Add(new UpdateRecord { urun_kodu = kv.Key, guncellenecek_deger = kv.Value, tedarikci = tedarikci });
                return records;
            }

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Rows with a NULL value are excluded, and guncellenecek_alan must match
                // updateType.
                const string sql = @"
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
                            // A NULL column reads as DBNull, whose ToString is empty, so missing
                            // text becomes an empty string rather than null.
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
        /// Code-change settings for one platform, store and supplier. It returns null when there is
        /// no row, and GetSkuForJsonAsync then uses the code unchanged.
        /// </summary>
        private async Task<BarcodeSettings> GetKodDegistirAyarAsync(
            SQLiteConnection conn,
            string platform,
            string magaza,
            string tedarikci)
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
        /// True when the code is a varyant_barkod for this supplier; ExecuteScalar returns null
        /// when no row matches.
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
                object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return o != null;
            }
        }

        /// <summary>
        /// Maps a product or variant code to its Amazon SKU. A blank code or missing settings keep
        /// the code as it is. A variant barcode is kept unless varyant_barkod_degistir is 'evet'. A
        /// set rastgele_barkod_tipi looks up a stored replacement and wins over prefix and suffix;
        /// otherwise on_kod and arka_kod are wrapped around the code. The settings row is read
        /// again on every call.
        /// </summary>
        private async Task<string> GetSkuForJsonAsync(
            SQLiteConnection opencartConn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string inputCode,
            bool isVariantBarcode)
        {
            string baseCode = (inputCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(baseCode)) return baseCode;

            BarcodeSettings ayar = await GetKodDegistirAyarAsync(opencartConn, platform, magazaForDb, tedarikci)
                .ConfigureAwait(false);

            if (ayar == null) return baseCode;

            bool varyantDegistir = !string.IsNullOrWhiteSpace(ayar.VaryantDegistir) &&
                                   string.Equals(ayar.VaryantDegistir.Trim(), "evet", StringComparison.OrdinalIgnoreCase);

            if (isVariantBarcode && !varyantDegistir) return baseCode;

            bool hasRandom = !string.IsNullOrWhiteSpace(ayar.RastgeleTip);
            bool hasPrefix = !string.IsNullOrWhiteSpace(ayar.OnKod);
            bool hasSuffix = !string.IsNullOrWhiteSpace(ayar.ArkaKod);


            if (hasRandom)
            {
                string kod = await LookupYeniUrunKoduFromAmazonDbAsync(platform, magazaForDb, tedarikci, baseCode)
                    .ConfigureAwait(false);

                // No stored replacement, or a failed lookup, falls back to the original code.
                return string.IsNullOrWhiteSpace(kod) ? baseCode : kod.Trim();
            }

            if (hasPrefix || hasSuffix)
            {
                string p = hasPrefix ? ayar.OnKod.Trim() : "";
                string s = hasSuffix ? ayar.ArkaKod.Trim() : "";
                // Example: on_kod 'AB', arka_kod '-X' and code '123' give 'AB123-X'; either side
                // may be empty.
                return p + baseCode + s;
            }

            return baseCode;
        }

        /// <summary>
        /// Reads the replacement code from yeni_urun_kodlari in the database given by
        /// AmazonYerelDb.Baglanti(). It returns null when the row is missing or blank, or when any
        /// exception occurs.
        /// </summary>
        private async Task<string> LookupYeniUrunKoduFromAmazonDbAsync(
            string platform,
            string magaza,
            string tedarikci,
            string oldCode)
        {
            try
            {
                using (var conn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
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

                        object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        string s = o != null ? o.ToString() : null;
                        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first urun_tablosu row (lowest rowid) for this supplier and code. When there
        /// is none, it returns Found=false with null strings and price 0, so callers must check
        /// Found before using the other fields.
        /// </summary>
        private async Task<ProductInfo> TryGetProductInfoAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
        {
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
            return new ProductInfo { Found = false };
        }

        /// <summary>
        /// All variant rows whose urun_kodu is the parent code; an empty list means the product has
        /// no variants. A varyant_stok value that does not parse becomes 0, because TryParse sets
        /// its out value to 0 on failure.
        /// </summary>
        private async Task<List<VariantRow>> GetVariantRowsByParentAsync(
            SQLiteConnection conn,
            string tedarikci,
            string parentUrunKodu)
        {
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
                        int st = 0;
                        int.TryParse(rdr["varyant_stok"] != null ? rdr["varyant_stok"].ToString() : "0", out st);

                        list.Add(new VariantRow
                        {
                            Barcode = rdr["varyant_barkod"] != null ? rdr["varyant_barkod"].ToString() : "",
                            Price = ParseDecimalSafe(rdr["varyant_fiyat"]),
                            Stock = st
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Resolves a variant barcode to its own price and its parent's category and brand, using
        /// two queries. Found is false when the barcode is unknown or the parent has no
        /// urun_tablosu row. In the second case UrunKodu still carries the parent code, which the
        /// stock path's blacklist check uses.
        /// </summary>
        private async Task<VariantInfo> TryGetVariantInfoAsync(
            SQLiteConnection conn,
            string tedarikci,
            string variantBarcode)
        {
            const string sqlVar = @"
SELECT urun_kodu, varyant_fiyat
FROM urun_varyantlari
WHERE kaynak_adi=@t AND varyant_barkod=@b
LIMIT 1;";

            string parentKod = null;
            decimal vPrice = 0m;

            using (var cmd1 = new SQLiteCommand(sqlVar, conn))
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

            if (string.IsNullOrWhiteSpace(parentKod))
                return new VariantInfo { Found = false, UrunKodu = parentKod };

            const string sqlProd = @"
SELECT kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@p
LIMIT 1;";

            using (var cmd2 = new SQLiteCommand(sqlProd, conn))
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
            return new VariantInfo { Found = false, UrunKodu = parentKod };
        }

        /// <summary>
        /// Looks up one karoranlari rule and applies it to basePrice, returning null when no rule
        /// matches. filterColumn is spliced into the SQL text, so it must be a column name; the
        /// callers here pass only 'kategori', 'marka' and 'tip'.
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
            string extra = "";
            // Every lookup except tip='Sabit' also requires basePrice to fall inside the rule's
            // baslangic_fiyati to bitis_fiyati band, inclusive at both ends.
            if (!string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase))
            {
                extra = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // When several rules match, the one with the highest baslangic_fiyati wins. Example:
            // bands 0–100 and 50–200 both match a base of 80, and the 50–200 rule is used.
            string sql = @"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform=@platform
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND " + filterColumn + @"=@filterValue
  " + extra + @"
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
                        decimal ekTutar    = ParseDecimalSafe(rdr["ek_tutar"]);
                        // Example: base 100 with artis_orani 20 and ek_tutar 5 gives 100 × 1.20 +
                        // 5 = 125.00; a computed 10.005 rounds to 10.01.
                        decimal computed   = basePrice * (1m + (artisOrani / 100m)) + ekTutar;
                        return Math.Round(computed, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            return null;
        }

        /// Fiyatsız ürün = satış yok. Fiyatı olmayan ürünün stoğu da 0 gönderilir (çağıran denetler).
        private async Task<bool> FiyatGecerliMiAsync(SQLiteConnection conn, string platform,
            string magazaForDb, string tedarikci, ProductInfo urun, decimal taban)
        {
            // False for a missing product or a base price of 0 or less; otherwise true only when
            // the 4-step lookup gives a positive price.
            if (urun == null || !urun.Found || taban <= 0m) return false;
            decimal? k = await GetAdjustedPrice4StepAsync(conn, platform, magazaForDb, tedarikci,
                urun.KategoriYolu ?? "", urun.Marka ?? "", taban).ConfigureAwait(false);
            return k.HasValue && k.Value > 0m;
        }

        /// <summary>
        /// Tries rule sources in a fixed order: category path, brand, 'Aralıklı' type, then 'Sabit'
        /// type. The first rule found wins even if it computes 0 or a negative value, since only
        /// HasValue is tested; callers then treat a non-positive result as no price.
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
            decimal? k = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci,
                "kategori", kategoriYolu, basePrice).ConfigureAwait(false);
            if (k.HasValue) return k;

            k = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci,
                "marka", urunMarka, basePrice).ConfigureAwait(false);
            if (k.HasValue) return k;

            k = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci,
                "tip", "Aralıklı", basePrice).ConfigureAwait(false);
            if (k.HasValue) return k;

            k = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci,
                "tip", "Sabit", basePrice).ConfigureAwait(false);

            return k;
        }

        /// <summary>
        /// One HttpClient shared by every instance and passed to AccessTokenAlAsync for token
        /// requests.
        /// </summary>
        private static readonly HttpClient _amzHttp = new HttpClient();

        /// <summary>
        /// Example with kritikStok 5: -2 becomes 0, 3 and 5 become 0, and 8 stays 8. With
        /// kritikStok 0 or negative, only the clamp of negatives to 0 applies.
        /// </summary>
        private static int KritikStokUygula(int qty, int kritikStok)
        {
            if (qty < 0) qty = 0;
            // Stok kritik stok değerine eşit ya da altındaysa 0 gönderilir.
            if (kritikStok > 0 && qty <= kritikStok) qty = 0;
            return qty;
        }

        /// <summary>
        /// Fetches the store list; every failure path logs and returns null. In the success=false
        /// log, the reply body is passed through GunlukMaskesi.Maskele and cut to 400 characters.
        /// </summary>
        private async Task<JArray> FetchStoresAsync(string url, string bearerToken)
        {
            try
            {
                string json = await OturumServisi.TokenluPostAsync(url).ConfigureAwait(false);
                var root = JObject.Parse(json);

                // A missing success key counts as failure.
                bool ok = root["success"] != null && root["success"].Value<bool>();
                if (!ok)
                {
                    Log("[AMZ] Mağaza listesi success=false. Body: " + TrimBody(GunlukMaskesi.Maskele(json), 400) + "\n");
                    return null;
                }

                // Null when magazalar is absent or not an array, which the caller handles like an
                // empty list.
                return root["magazalar"] as JArray;
            }
            catch (Exception ex)
            {
                Log("[AMZ] Mağaza listesi alınamadı: " + ex.Message + "\n");
                return null;
            }
        }

        /// <summary>
        /// Builds the store key in the form '[name, id]'; it must match the stored magaza values
        /// exactly, spacing included.
        /// </summary>
        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            return $"[{magazaAdi}, {magazaId}]";
        }

        /// <summary>
        /// Mağaza için seçili tedarikçileri döndürür.
        /// </summary>
        private async Task<List<string>> GetSelectedSuppliersAsync(string platform, string magazaForDb)
        {
            // Names of the suppliers selected for this platform and store, trimmed, with blank
            // rows skipped; an empty list makes the caller skip the store.
            var list = new List<string>();

            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                const string cmdText = @"
SELECT tedarikci
FROM magaza_tedarikci_secimi
WHERE platform=@p AND magaza=@m;";

                using (var cmd = new SQLiteCommand(cmdText, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magazaForDb);

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string t = rdr["tedarikci"] != null ? rdr["tedarikci"].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(t)) list.Add(t.Trim());
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Appends text to the output box, using Invoke when called off the UI thread. Invoke waits
        /// until the UI thread has appended the text, so a busy UI thread also holds up the worker.
        /// </summary>
        private void Log(string text)
        {
            var rtb = this.OutputRichTextBox;
            if (rtb == null) return;

            if (rtb.InvokeRequired)
            {
                rtb.Invoke(new Action(() =>
                {
                    rtb.AppendText(text);
                }));
            }
            else
            {
                rtb.AppendText(text);
            }
        }

        /// <summary>
        /// Keeps at most max characters from the start; null or empty input gives an empty string.
        /// </summary>
        private static string TrimBody(string body, int max)
        {
            if (string.IsNullOrEmpty(body)) return "";
            return body.Length <= max ? body : body.Substring(0, max);
        }

        /// <summary>
        /// Parses a database value into a decimal in up to three tries, giving 0 for null, blank or
        /// unreadable input. The first try uses invariant culture, so '12.50' is 12.50; the second
        /// uses the current culture. The last replaces commas with dots and tries invariant again,
        /// so '12,50' ends up as 12.50 if no earlier try read it.
        /// </summary>
        private static decimal ParseDecimalSafe(object val)
        {
            if (val == null) return 0m;
            string s = val.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0m;

            decimal result;
            // Removing AllowThousands makes a comma fail this first try instead of being read as a
            // group separator.
            if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)) return result;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out result)) return result;

            s = s.Replace(",", ".");
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return result;

            return 0m;
        }

        /// <summary>
        /// One queued listing update. StokPatch and FiyatPatch decide which patch operations are
        /// built, with Stok and Fiyat as their values.
        /// </summary>
        private sealed class SkuIsi
        {
            public string  Sku;
            public bool    StokPatch;
            public int     Stok;
            public bool    FiyatPatch;
            public decimal Fiyat;
        }

        /// <summary>
        /// Raw text columns of a kod_degistir_ayarlari row; GetSkuForJsonAsync treats a blank value
        /// as unset.
        /// </summary>
        private sealed class BarcodeSettings
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleTip { get; set; }
            public string VaryantDegistir { get; set; }
        }

        /// <summary>
        /// Product data from urun_tablosu; when Found is false, the other fields keep their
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
        /// One urun_varyantlari row of a parent product: barcode, stock and price.
        /// </summary>
        private sealed class VariantRow
        {
            public string Barcode { get; set; }
            public int Stock { get; set; }
            public decimal Price { get; set; }
        }

        /// <summary>
        /// A variant barcode resolved to its parent: UrunKodu is the parent code, Price is the
        /// variant's own price, and KategoriYolu and Marka are the parent's.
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
        /// A guncelleme_yap row or a TekUrun record. Stock passes parse guncellenecek_deger as the
        /// quantity; price passes read prices from the product tables instead.
        /// </summary>
        private sealed class UpdateRecord
        {
            public string urun_kodu { get; set; }
            public string guncellenecek_deger { get; set; }
            public string tedarikci { get; set; }
        }
    }
}
