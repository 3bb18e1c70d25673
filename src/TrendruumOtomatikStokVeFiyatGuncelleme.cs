/*
 * Pushes price and stock changes from the local OpenCart SQLite data to Trendruum stores.
 * ProcessUpdatesAsync fetches the store list, then runs up to ten stores in parallel; each store
 * walks its selected suppliers and runs a price pass followed by a stock pass, and
 * TekUrunCalistirAsync runs those passes for one given store and supplier. Each pass reads pending
 * records, expands variant parents, maps codes to marketplace barcodes, applies the blacklist,
 * critical-stock and four-step profit-rate rules, then sends stock and price rows in packets
 * through TrendruumApiClient. Progress and errors go to OutputRichTextBox, marshalled to its UI
 * thread when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Security.Authentication;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public sealed partial class TrendruumOtomatikStokVeFiyatGuncelleme
    {
        /// <summary>
        /// Each store task opens its own connections with this string; WAL mode and
        /// BusyTimeout=15000 make a locked database wait up to 15 seconds instead of failing at
        /// once.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// Separate database holding the random marketplace codes that LookupYeniUrunKoduAsync
        /// reads.
        /// </summary>
        private const string TrendruumRandomConnStr = "Data Source=trendruum.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Used as the platform filter for supplier, critical-stock, code-change and profit-rate
        /// lookups; the blacklist query spells the same value as a literal.
        /// </summary>
        private const string Platform = "Trendruum";
        /// <summary>
        /// Maximum rows per API call; e.g. 2,500 stock rows go out as packets of 1000, 1000 and
        /// 500.
        /// </summary>
        private const int ChunkSizeApi = 1000;
        /// <summary>
        /// Pause between consecutive packets of one group in batch runs; skipped after the last
        /// packet and whenever TekUrun is set.
        /// </summary>
        private const int DelayBetweenChunksMs = 3000;
        /// <summary>
        /// Endpoint for the store list; its JSON reply must carry success=true and a magazalar
        /// array for any store to be processed.
        /// </summary>
        private const string StoreUrl = "https://www.store-portal.example/opencart_pazaryeri_entegrasyonu/trendruum/trendruum_aboneligi_bitmemis_magazalar.php";

        /// <summary>
        /// Optional log target; when it is null, Log discards every message.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        /// <summary>
        /// When set, the class works in single-product mode: records come from the hook instead of
        /// guncelleme_yap, every row is offered to the hook before being queued, skip reasons and
        /// API replies are reported to it, and the delay between packets is dropped.
        /// </summary>
        public TekUrunKancasi TekUrun { get; set; }

        public async Task ProcessUpdatesAsync()
        {
            // Null means the request or parse failed and was already logged by FetchStoresAsync;
            // both null and an empty array end the run here.
            JArray stores = await FetchStoresAsync(StoreUrl, GlobalSettings.Token).ConfigureAwait(false);
            if (stores == null || stores.Count == 0)
            {
                Log("[TRR] Mağaza bulunamadı.\n");
                return;
            }

            // Limits concurrency to ten stores: the loop awaits a slot before starting each task,
            // so at most ten ProcessSingleStoreAsync calls run at once.
            var sem = new SemaphoreSlim(10);
            var tasks = new List<Task>();

            foreach (JToken store in stores)
            {
                await sem.WaitAsync().ConfigureAwait(false);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Missing JSON fields become empty strings, so the single check below
                        // catches absent and blank values alike.
                        string magazaAdi = store["magaza_adi"]?.ToString() ?? "";
                        string magazaId = store["magaza_id"]?.ToString() ?? "";
                        string apiKey = store["api_key"]?.ToString() ?? "";
                        string apiSecretKey = store["api_secret_key"]?.ToString() ?? "";

                        if (string.IsNullOrWhiteSpace(magazaAdi) ||
                            string.IsNullOrWhiteSpace(magazaId) ||
                            string.IsNullOrWhiteSpace(apiKey) ||
                            string.IsNullOrWhiteSpace(apiSecretKey))
                        {
                            Log("[TRR] Eksik mağaza parametresi (magaza_adi/magaza_id/api_key/api_secret).\n");
                            return;
                        }

                        await ProcessSingleStoreAsync(magazaAdi, magazaId, apiKey, apiSecretKey).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught per store, so one failing store does not stop the
                        // others; the text is masked by GunlukMaskesi.Maskele before logging.
                        Log("[TRR][HATA] Mağaza task hatası: " + Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.ToString()) + "\n");
                    }
                    finally
                    {
                        // Releasing in finally returns the slot on every exit path, including the
                        // early return for missing parameters; without it the loop's WaitAsync
                        // would block once ten slots were lost.
                        sem.Release();
                    }
                }));
            }

            // Waits for every store task; since each task catches its own exceptions, store errors
            // do not fault this await.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one store: builds its database key, reads its selected suppliers and, for each
        /// supplier in turn, runs the price pass before the stock pass. Suppliers of one store are
        /// processed one after another.
        /// </summary>
        private async Task ProcessSingleStoreAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey)
        {
            // Every table is keyed by the bracketed form, e.g. store name "Shop" with id "42"
            // becomes "[Shop, 42]".
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            Log($"*** [TRR] Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");

            var seciliTedarikciler = await GetSelectedSuppliersAsync(Platform, magazaForDb).ConfigureAwait(false);
            if (seciliTedarikciler.Count == 0)
            {
                Log($"[TRR] {magazaForDb} → tedarikçi bulunamadı, atlanıyor.\n");
                return;
            }

            foreach (string ted in seciliTedarikciler)
            {
                await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, magazaForDb, ted).ConfigureAwait(false);
                await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, magazaForDb, ted).ConfigureAwait(false);
            }

            Log($"[TRR] {magazaForDb} → mağaza tamamlandı.\n");
        }

        /// <summary>
        /// Runs the passes for one store and supplier without fetching the store list; price is
        /// sent before stock when both flags are true, and nothing runs when both are false.
        /// </summary>
        public async Task TekUrunCalistirAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey, string tedarikci, bool stok, bool fiyat)
        {
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            if (fiyat) await ProcessUpdateTypeForStoreAsync("Fiyat Güncelleme", apiKey, apiSecretKey, magazaForDb, tedarikci).ConfigureAwait(false);
            if (stok) await ProcessUpdateTypeForStoreAsync("Stok Güncelleme", apiKey, apiSecretKey, magazaForDb, tedarikci).ConfigureAwait(false);
        }

        // ========================= CORE (Trendruum) =========================
        // guncelleme_yap kayıtlarından stok ({barcode, stock}) ya da fiyat ({barcode, price})
        // satırları kurulur ve ChunkSizeApi'lik paketlerle gönderilir. Varyantlı ürünün her
        // varyantı ayrı satırdır; kara listedeki ürünün stoğu 0 gider, fiyatı gönderilmez.
        private async Task ProcessUpdateTypeForStoreAsync(string updateType, string apiKey, string apiSecretKey, string magazaForDb, string tedarikci)
        {
            // With TekUrun set these are the hook's records, otherwise the guncelleme_yap rows for
            // this update type and supplier.
            var records = await GetUpdateRecordsAsync(updateType, tedarikci).ConfigureAwait(false);
            if (records.Count == 0)
            {
                Log($"[TRR] {magazaForDb}/{tedarikci} → {updateType}: güncellenecek kayıt yok.\n");
                return;
            }
            Log($"[TRR] {magazaForDb}/{tedarikci} → {updateType} başladı (kayıt: {records.Count})...\n");
            // Case-insensitive comparison picks the pass; any other text, including "Fiyat
            // Güncelleme", is handled as the price pass.
            bool stokTuru = string.Equals(updateType, "Stok Güncelleme", StringComparison.OrdinalIgnoreCase);

            // Blacklisted product codes for this store and supplier, trimmed and matched
            // case-insensitively; a blacklisted item gets stock 0 in either pass and never gets a
            // price row.
            var karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var karaConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await karaConn.OpenAsync().ConfigureAwait(false);
                // A null supplier is matched as the empty string, as in the other supplier
                // queries.
                using (var cmd = new SQLiteCommand("SELECT urun_kodu FROM kara_liste WHERE platform = 'Trendruum' AND magaza = @m AND tedarikci = @t", karaConn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string k = rdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) karaListe.Add(k.Trim());
                        }
                }
            }

            var satirlar = new List<JObject>();
            // Counts items whose stock was forced to 0 because no valid adjusted price exists;
            // reported once after the loop.
            int fiyatsizStokSifir = 0;
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Zero when no row or no parsable value exists, which turns the critical-stock
                // rule below off.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, Platform, magazaForDb, tedarikci ?? "").ConfigureAwait(false);
                foreach (var rec in records)
                {
                    string kod = (rec.urun_kodu ?? "").Trim();
                    if (kod.Length == 0) continue;
                    // A code found as a variant barcode is resolved through its parent for
                    // category and brand; any other code is looked up as a product, and a product
                    // with variants is expanded into them.
                    bool varyantMi = await IsVariantBarcodeAsync(conn, tedarikci, kod).ConfigureAwait(false);
                    ProductInfo urun = varyantMi ? null : await TryGetProductInfoAsync(conn, tedarikci, kod).ConfigureAwait(false);
                    VariantInfo vinfo = varyantMi ? await TryGetVariantInfoAsync(conn, tedarikci, kod).ConfigureAwait(false) : null;
                    // Varyantlı ana ürün kendisi gönderilmez; her varyantı kendi barkod/stok/fiyatıyla gider.
                    var kalemler = new List<(string Kod, int Stok, decimal Fiyat, string KategoriYolu, string Marka, bool Yasakli)>();
                    // Only a found product can have variant rows; for a variant barcode or an
                    // unknown code this is an empty list.
                    var varyantlar = urun != null && urun.Found ? await GetVariantRowsByParentAsync(conn, tedarikci, urun.UrunKodu).ConfigureAwait(false) : new List<VariantRow>();
                    if (varyantlar.Count > 0)
                    {
                        // Each variant is blacklisted if its own barcode or the parent's code is
                        // listed; variants carry their own stock and price, so the record's value
                        // is not used for them.
                        foreach (var v in varyantlar)
                            kalemler.Add((v.Barcode, v.Stock, v.Price, urun.KategoriYolu, urun.Marka, karaListe.Contains(v.Barcode) || karaListe.Contains(kod)));
                    }
                    else if (urun != null && urun.Found)
                    {
                        // The record value is the stock count, and adet stays 0 if it does not
                        // parse; the price comes from urun_tablosu, not from the record.
                        int.TryParse(rec.guncellenecek_deger, out int adet);
                        kalemler.Add((kod, adet, urun.UrunFiyat, urun.KategoriYolu, urun.Marka, karaListe.Contains(kod)));
                    }
                    else if (vinfo != null && vinfo.Found)
                    {
                        // A lone variant barcode uses its own price with the parent's category and
                        // brand, and is blacklisted by its own code or its parent's.
                        int.TryParse(rec.guncellenecek_deger, out int adet);
                        kalemler.Add((kod, adet, vinfo.Price, vinfo.KategoriYolu, vinfo.Marka, karaListe.Contains(kod) || karaListe.Contains(vinfo.UrunKodu ?? "")));
                    }
                    else
                    {
                        // Unknown code: the reason goes to the hook if one is set, and the record
                        // is skipped.
                        TekUrun?.Neden(kod, stokTuru ? "Stok" : "Fiyat", "Ürün yerel veritabanında bulunamadı.");
                        continue;
                    }

                    foreach (var k in kalemler)
                    {
                        // The flag marks the code as a variant barcode, which keeps it unchanged
                        // unless the store's varyant_barkod_degistir setting is "evet".
                        string barkod = await GetBarcodeForJsonAsync(conn, Platform, magazaForDb, tedarikci, k.Kod, varyantMi || varyantlar.Count > 0).ConfigureAwait(false);
                        // The mapper only returns a blank result for a blank code, such as a
                        // variant row with an empty barcode.
                        if (string.IsNullOrWhiteSpace(barkod))
                        {
                            TekUrun?.Neden(k.Kod, stokTuru ? "Stok" : "Fiyat", "Pazaryeri kodu oluşmadı (rastgele barkod eşlemesi yok); gönderilmez.");
                            continue;
                        }
                        // The adjusted price is computed in both passes because the stock pass
                        // needs it too; a zero or negative base price gives null without querying.
                        decimal? fiyat = k.Fiyat > 0 ? await GetAdjustedPrice4StepAsync(conn, Platform, magazaForDb, tedarikci, k.KategoriYolu ?? "", k.Marka ?? "", k.Fiyat).ConfigureAwait(false) : null;
                        // Stock rows are built in the stock pass and, for blacklisted items, in
                        // the price pass as well; either way such an item gets no price row.
                        if (stokTuru || k.Yasakli)
                        {
                            // Stock becomes 0 for blacklisted items, negative stock, or stock at
                            // or below a positive critical level; e.g. with kritikStok 3, stock 3
                            // sends 0 and stock 4 sends 4.
                            int adet = k.Yasakli || k.Stok < 0 || (kritikStok > 0 && k.Stok <= kritikStok) ? 0 : k.Stok;
                            // Fiyatsız ürün = satış yok: fiyatı geçerli değilse stoğu da sıfırla.
                            if (adet > 0 && !(fiyat > 0)) { adet = 0; fiyatsizStokSifir++; }
                            // With a hook set, its answer decides whether the row is queued;
                            // without one every row is queued.
                            if (TekUrun == null || TekUrun.StokEkle(barkod, k.Kod, adet))
                                satirlar.Add(new JObject { ["barcode"] = barkod, ["stock"] = adet });
                            continue;
                        }
                        if (k.Fiyat <= 0) { TekUrun?.Neden(k.Kod, "Fiyat", "Tedarikçi fiyatı 0 ya da boş; fiyat gönderilmez."); continue; }
                        // This also catches a null price, because a lifted comparison with null is
                        // false.
                        if (!(fiyat > 0)) { TekUrun?.Neden(k.Kod, "Fiyat", "Kâr oranı bulunamadı (kategori, marka, aralıklı ve sabit kâr oranlarından hiçbiri bu fiyata uymuyor); fiyat gönderilmez."); continue; }
                        if (TekUrun == null || TekUrun.FiyatEkle(barkod, k.Kod, fiyat.Value))
                            satirlar.Add(new JObject { ["barcode"] = barkod, ["price"] = fiyat.Value });
                    }
                }
            }
            if (fiyatsizStokSifir > 0)
                Log($"[TRR] {magazaForDb}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {fiyatsizStokSifir} ürünün stoğu 0 gönderilecek.\n");

            // Kara listedeki ürünler fiyat güncellemesinde de stok 0 satırı olarak gider.
            var stokSatirlari = satirlar.Where(x => x["stock"] != null).ToList();
            // Rows are grouped by the key they carry; every row holds exactly one of stock or
            // price.
            var fiyatSatirlari = satirlar.Where(x => x["price"] != null).ToList();
            // Checked on the combined list; a group that is empty on its own produces no packets
            // below, so nothing is sent for it.
            if (satirlar.Count == 0)
            {
                Log($"[TRR] {magazaForDb}/{tedarikci} → {updateType}: gönderilecek kayıt yok.\n");
                return;
            }

            // One client per pass, built from the store's key and secret.
            var api = new TrendruumApiClient(apiKey, apiSecretKey);
            // Stock rows are always sent before price rows, each group in its own packet sequence.
            foreach (var grup in new[] { ("[TRR-STOK]", stokSatirlari), ("[TRR-FIYAT]", fiyatSatirlari) })
            {
                var paketler = SplitList(grup.Item2, ChunkSizeApi);
                for (int i = 0; i < paketler.Count; i++)
                {
                    // Each packet is wrapped in a new JArray; the group tag selects which endpoint
                    // is called.
                    JObject res = grup.Item1 == "[TRR-STOK]"
                        ? await api.StokGuncelleAsync(new JArray(paketler[i])).ConfigureAwait(false)
                        : await api.FiyatGuncelleAsync(new JArray(paketler[i])).ConfigureAwait(false);
                    // The hook receives the HTTP status derived from the reply and the reply as
                    // compact JSON.
                    TekUrun?.Yanit(grup.Item1, HttpKodu(res), res.ToString(Formatting.None));
                    // A failed call logs one message for the whole packet; a successful reply can
                    // still list row errors, and the applied count is packet size minus those,
                    // e.g. 1000 rows with 3 errors logs 997/1000.
                    if (!TrendruumApiClient.BasariliMi(res))
                        Log($"{grup.Item1} {magazaForDb}/{tedarikci} → {TrendruumApiClient.HataMesaji(res)}\n");
                    else
                    {
                        var hatalar = res["errors"] as JArray ?? new JArray();
                        foreach (JToken e in hatalar) Log($"{grup.Item1}[SATIR] {HataMetni(e, paketler[i])}\n");
                        Log($"{grup.Item1} {magazaForDb}/{tedarikci} → paket {i + 1}/{paketler.Count}: {paketler[i].Count - hatalar.Count}/{paketler[i].Count} kayıt uygulandı.\n");
                    }
                    // Single-product runs skip the pause, and no pause follows the last packet of
                    // a group.
                    if (TekUrun == null && i + 1 < paketler.Count)
                        await Task.Delay(DelayBetweenChunksMs).ConfigureAwait(false);
                }
            }
            // The count covers both groups, so it can differ from records.Count: skipped records
            // lower it and variant expansion raises it.
            Log($"[TRR] {magazaForDb}/{tedarikci} → {updateType} tamamlandı. (gönderilen kayıt: {satirlar.Count})\n");
        }

        /// <summary>
        /// Reads the critical stock threshold for a store and supplier on the caller's open
        /// connection; a missing row, NULL or non-integer text gives 0.
        /// </summary>
        private async Task<int> GetKritikStokMagazaTedarikciAsync(SQLiteConnection conn, string platform, string magazaForDb, string tedarikci)
        {
            string sql = @"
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
                object obj = await cmd.ExecuteScalarAsync();
                if (obj == null || obj == DBNull.Value) return 0;
                int k; return int.TryParse(obj.ToString(), out k) ? k : 0;
            }
        }

        /// <summary>
        /// In single-product mode it converts the hook's code-to-value pairs into records tagged
        /// with the supplier; otherwise it reads guncelleme_yap, skipping NULL values and turning
        /// NULL columns into empty strings.
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            List<UpdateRecord> records = new List<UpdateRecord>();
            if (TekUrun != null)
            {
                foreach (KeyValuePair<string, string> kayit in await TekUrunKancasi.KayitlarAsync(updateType, tedarikci, TekUrun.UrunKodu).ConfigureAwait(false))
                {
                    records.Add(new UpdateRecord
                    {
                        urun_kodu = kayit.Key,
                        guncellenecek_deger = kayit.Value,
                        tedarikci = tedarikci
                    });
                }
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
                            records.Add(new UpdateRecord
                            {
                                urun_kodu = rdr["urun_kodu"]?.ToString() ?? "",
                                guncellenecek_deger = rdr["guncellenecek_deger"]?.ToString() ?? "",
                                tedarikci = rdr["tedarikci"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Returns the first code-change settings row for the store and supplier, or null when none
        /// exists; NULL columns become empty strings.
        /// </summary>
        private async Task<BarcodeSettings> GetKodDegistirAyarAsync(SQLiteConnection conn, string platform, string magaza, string tedarikci)
        {
            string sql = @"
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
                            OnKod = rdr["on_kod"]?.ToString() ?? "",
                            ArkaKod = rdr["arka_kod"]?.ToString() ?? "",
                            RastgeleTip = rdr["rastgele_barkod_tipi"]?.ToString() ?? "",
                            VaryantDegistir = rdr["varyant_barkod_degistir"]?.ToString() ?? ""
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True when any urun_varyantlari row of this supplier has this barcode; ExecuteScalar
        /// yields null when no row matches.
        /// </summary>
        private async Task<bool> IsVariantBarcodeAsync(SQLiteConnection conn, string tedarikci, string barcode)
        {
            string sql = @"
SELECT 1
FROM urun_varyantlari
WHERE kaynak_adi = @t AND varyant_barkod = @b
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@b", barcode ?? "");
                object obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return obj != null;
            }
        }

        /// <summary>
        /// Maps a local code to the code sent to the marketplace. Without settings, or for a
        /// variant barcode while variant rewriting is off, the trimmed code is returned. A random
        /// type wins over prefix and suffix; otherwise they wrap the code, e.g. on_kod "A-" and
        /// arka_kod "-X" turn "123" into "A-123-X".
        /// </summary>
        private async Task<string> GetBarcodeForJsonAsync(
            SQLiteConnection opencartConn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string inputCode,
            bool isVariantBarcode)
        {
            string baseCode = (inputCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(baseCode)) return baseCode;

            BarcodeSettings s = await GetKodDegistirAyarAsync(
                opencartConn,
                platform,
                magazaForDb,
                tedarikci
            ).ConfigureAwait(false);

            if (s == null) return baseCode;

            bool varyantDegistir = !string.IsNullOrWhiteSpace(s.VaryantDegistir) &&
                                   string.Equals(s.VaryantDegistir.Trim(), "evet", StringComparison.OrdinalIgnoreCase);

            // Only a trimmed, case-insensitive "evet" turns on rewriting of variant barcodes.
            if (isVariantBarcode && !varyantDegistir) return baseCode;

            bool hasRastgele = !string.IsNullOrWhiteSpace(s.RastgeleTip);
            bool hasOn = !string.IsNullOrWhiteSpace(s.OnKod);
            bool hasArka = !string.IsNullOrWhiteSpace(s.ArkaKod);

            // When a random type is set, prefix and suffix are ignored, and a missing random code
            // falls back to the original.
            if (hasRastgele)
            {
                string k = await LookupYeniUrunKoduAsync(platform, magazaForDb, tedarikci, baseCode).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(k) ? baseCode : k.Trim();
            }

            if (hasOn || hasArka)
            {
                string onK = hasOn ? s.OnKod.Trim() : "";
                string arK = hasArka ? s.ArkaKod.Trim() : "";
                return onK + baseCode + arK;
            }

            return baseCode;
        }

        /// <summary>
        /// Looks up the stored random code; a blank result or any exception yields null, which
        /// makes the caller keep the original code.
        /// </summary>
        private async Task<string> LookupYeniUrunKoduAsync(string platform, string magaza, string tedarikci, string oldCode)
        {
            try
            {
                // Trendruum random kodlar yeni_urun_kodlari tablosunda Trendruum plaformu altında olacak.
                // Orjinal kodlarda OpenCart platformu altında.
                string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform=@p AND magaza=@m AND tedarikci=@t AND urun_kodu=@u
LIMIT 1;";

                // A new connection to the random-code database is opened per lookup, apart from
                // the caller's OpenCart connection.
                using (var conn = new SQLiteConnection(TrendruumRandomConnStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform);
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        cmd.Parameters.AddWithValue("@u", oldCode ?? "");
                        object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        string k = o != null ? o.ToString() : null;
                        return string.IsNullOrWhiteSpace(k) ? null : k.Trim();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the first product row by rowid for the supplier and code, with Found false when
        /// none exists. A NULL urun_kodu falls back to the requested code, and an unreadable price
        /// becomes 0.
        /// </summary>
        private async Task<ProductInfo> TryGetProductInfoAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
        {
            string sql = @"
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
                            UrunKodu = rdr["urun_kodu"]?.ToString() ?? urunKodu,
                            UrunFiyat = ParseDecimalSafe(rdr["fiyat"]),
                            KategoriYolu = rdr["kategori_yolu"]?.ToString() ?? "",
                            Marka = rdr["marka"]?.ToString() ?? ""
                        };
                    }
                }
            }

            return new ProductInfo { Found = false };
        }

        /// <summary>
        /// Lists every variant of a parent product for the supplier; unparsable stock and price
        /// become 0, and a 0 price later blocks the price row and zeroes the stock row.
        /// </summary>
        private async Task<List<VariantRow>> GetVariantRowsByParentAsync(SQLiteConnection conn, string tedarikci, string parentUrunKodu)
        {
            var list = new List<VariantRow>();
            string sql = @"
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
                        int stok = 0;
                        int.TryParse(rdr["varyant_stok"]?.ToString() ?? "0", out stok);

                        list.Add(new VariantRow
                        {
                            Barcode = rdr["varyant_barkod"]?.ToString() ?? "",
                            Price = ParseDecimalSafe(rdr["varyant_fiyat"]),
                            Stock = stok
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Resolves a variant barcode in two steps: the first matching variant row gives the parent
        /// code and variant price, then the parent's urun_tablosu row gives category and brand.
        /// Found is false when either step finds nothing, and UrunKodu still holds the parent code
        /// if only the second step failed.
        /// </summary>
        private async Task<VariantInfo> TryGetVariantInfoAsync(SQLiteConnection conn, string tedarikci, string variantBarcode)
        {
            string parentKod = null;
            decimal vPrice = 0m;

            string sql1 = @"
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
                        parentKod = rdr1["urun_kodu"]?.ToString();
                        vPrice = ParseDecimalSafe(rdr1["varyant_fiyat"]);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(parentKod))
                return new VariantInfo { Found = false, UrunKodu = parentKod };

            string sql2 = @"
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
                            KategoriYolu = rdr2["kategori_yolu"]?.ToString() ?? "",
                            Marka = rdr2["marka"]?.ToString() ?? ""
                        };
                    }
                }
            }

            return new VariantInfo { Found = false, UrunKodu = parentKod };
        }

        /// <summary>
        /// Applies one karoranlari row. filterColumn must be kategori, marka or tip, else null is
        /// returned; that check also bounds what is joined into the SQL text. Every filter but
        /// tip=Sabit needs the base price within baslangic_fiyati and bitis_fiyati inclusive, and
        /// among matches the highest start price wins.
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
            if (!string.Equals(filterColumn, "kategori", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(filterColumn, "marka", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase))
                return null;

            string rangeClause = "";
            if (!string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase))
            {
                rangeClause = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            string sql = @"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform=@platform
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND " + filterColumn + @"=@filterValue
  " + rangeClause + @"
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
                        decimal artis = ParseDecimalSafe(rdr["artis_orani"]);
                        decimal ek = ParseDecimalSafe(rdr["ek_tutar"]);
                        // Percentage increase first, then the fixed amount, rounded to 2 places
                        // with midpoints away from zero; e.g. base 100, artis 20, ek 5 gives 100 ×
                        // 1.2 + 5 = 125.00.
                        decimal adjusted = basePrice * (1m + (artis / 100m)) + ek;
                        return Math.Round(adjusted, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True only for a found product with a positive base price whose four-step adjusted price
        /// is positive.
        /// </summary>
        private async Task<bool> FiyatGecerliMiAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            ProductInfo urun,
            decimal taban)
        {
            if (urun == null || !urun.Found || taban <= 0) return false;
            var adj = await GetAdjustedPrice4StepAsync(conn, platform, magazaForDb, tedarikci,
                                                      urun.KategoriYolu ?? "", urun.Marka ?? "", taban).ConfigureAwait(false);
            return adj.HasValue && adj.Value > 0;
        }

        /// <summary>
        /// Tries profit rules in a fixed priority, category path, brand, ranged tip Aralıklı, then
        /// flat tip Sabit, and returns the first match. Null means no rule matched; a match can
        /// still be zero or negative, which callers treat as no valid price.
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
            decimal? a = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice).ConfigureAwait(false);
            if (a.HasValue) return a;

            a = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "marka", urunMarka, basePrice).ConfigureAwait(false);
            if (a.HasValue) return a;

            a = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Aralıklı", basePrice).ConfigureAwait(false);
            if (a.HasValue) return a;

            a = await GetAdjustedPriceAsync(conn, platform, magazaForDb, tedarikci, "tip", "Sabit", basePrice).ConfigureAwait(false);
            return a;
        }

        /// <summary>
        /// Expects a JSON object with success true and a magazalar array. A false or missing
        /// success logs up to 400 characters of the masked body and returns null; any exception,
        /// including invalid JSON, logs the masked message and returns null, as does a magazalar
        /// value that is not an array.
        /// </summary>
        private async Task<JArray> FetchStoresAsync(string url, string bearerToken)
        {
            try
            {
                string content = await OturumServisi.TokenluPostAsync(url, null).ConfigureAwait(false);
                JObject root = JObject.Parse(content);
                bool success = root["success"] != null && root["success"].Value<bool>();
                if (!success) { Log($"[TRR] Mağaza listesi success=false. Body: {TrimBody(GunlukMaskesi.Maskele(content), 400)}\n"); return null; }
                return root["magazalar"] as JArray;
            }
            catch (Exception ex) { Log("[TRR] Mağaza listesi alınamadı: " + GunlukMaskesi.Maskele(ex.Message) + "\n"); return null; }
        }

        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            // ✅ OpenCart ile uyumlu tek format
            return "[" + magazaAdi + ", " + magazaId + "]";
        }

        /// <summary>
        /// Reads the suppliers configured for the store, dropping blank names and trimming the
        /// rest; duplicate rows are not removed.
        /// </summary>
        private async Task<List<string>> GetSelectedSuppliersAsync(string platform, string magazaForDb)
        {
            List<string> list = new List<string>();
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                string sql = @"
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
                            string ted = rdr["tedarikci"]?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(ted))
                                list.Add(ted.Trim());
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Called from thread-pool tasks, so it marshals to the control's UI thread with a blocking
        /// Invoke when required; the null check lets the class run without a log window.
        /// </summary>
        private void Log(string text)
        {
            var rtb = OutputRichTextBox;
            if (rtb == null) return;
            if (rtb.InvokeRequired) { rtb.Invoke(new Action(() => { rtb.AppendText(text); })); return; }
            rtb.AppendText(text);
        }

        /// <summary>
        /// Takes the status from __http when it is a positive integer, else from meta.code, else 0.
        /// </summary>
        private static int HttpKodu(JObject res)
        {
            if (res == null) return 0;
            int c;
            if (int.TryParse(Metin(res["__http"]), out c) && c > 0) return c;
            JObject meta = res["meta"] as JObject;
            if (meta != null && int.TryParse(Metin(meta["code"]), out c)) return c;
            return 0;
        }

        /// <summary>
        /// The row is named by barcode, identifier, stock_code or id in that order, else by index
        /// into the sent packet, e.g. index 2 names paket[2]'s barcode. The message comes from
        /// message, error or the joined codes, gets a note when held is true, falls back to compact
        /// JSON and is cut to 300 characters.
        /// </summary>
        private static string HataMetni(JToken e, List<JObject> paket)
        {
            if (e == null || e.Type == JTokenType.Null) return "";
            if (e.Type != JTokenType.Object) return TokenMetni(e);

            string kod = Metin(e["barcode"]) ?? Metin(e["identifier"]) ?? Metin(e["stock_code"]) ?? Metin(e["id"]);
            int idx;
            if (kod == null && int.TryParse(Metin(e["index"]), out idx) && idx >= 0 && idx < paket.Count)
                kod = Metin(paket[idx]["barcode"]);

            string mesaj = Metin(e["message"]) ?? Metin(e["error"]);
            JArray codes = e["codes"] as JArray;
            if (mesaj == null && codes != null && codes.Count > 0)
            {
                List<string> parca = new List<string>();
                foreach (JToken t in codes) parca.Add(TokenMetni(t));
                mesaj = string.Join(",", parca);
            }
            JToken held = e["held"];
            if (held != null && held.Type == JTokenType.Boolean && held.Value<bool>())
                mesaj = (mesaj != null ? mesaj + " " : "") + "(fiyat incelemeye alındı, ürün son geçerli fiyatında kaldı)";
            if (mesaj == null) mesaj = e.ToString(Formatting.None);

            return (kod ?? "?") + ": " + TrimBody(mesaj, 300);
        }

        /// <summary>
        /// Returns trimmed scalar text, or null for null, object, array or blank tokens, so ??
        /// chains move on to the next field.
        /// </summary>
        private static string Metin(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Object || t.Type == JTokenType.Array) return null;
            string s = t.Type == JTokenType.String ? t.Value<string>() : t.ToString(Formatting.None);
            s = (s ?? "").Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// Unlike Metin, keeps objects and arrays as compact JSON and returns an empty string
        /// instead of null.
        /// </summary>
        private static string TokenMetni(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return "";
            return t.Type == JTokenType.String ? t.Value<string>() ?? "" : t.ToString(Formatting.None);
        }

        /// <summary>
        /// Hard cut at max characters with no marker; null or empty input gives an empty string.
        /// </summary>
        private static string TrimBody(string body, int max)
        {
            if (string.IsNullOrEmpty(body)) return "";
            return body.Length <= max ? body : body.Substring(0, max);
        }

        private static decimal ParseDecimalSafe(object val)
        {
            if (val == null) return 0m;
            string s = val.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0m;

            decimal r;
            // Invariant culture is tried first without group separators, so a dot is read as the
            // decimal separator. The current culture, comma-to-dot replacement and finally
            // grouped invariant parsing are fallbacks, and anything unparseable becomes 0.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                return r;

            if (decimal.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out r))
                return r;

            // Reached when both cultures fail, e.g. "12,50" under a culture with a dot separator:
            // the comma becomes a dot and "12.50" parses as 12.50.
            s = s.Replace(",", ".");
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out r))
                return r;

            // Last try on the untouched text with grouping allowed, e.g. "1,250.75" turned into an
            // unparsable "1.250.75" above but reads here as 1250.75.
            if (decimal.TryParse(val.ToString(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out r))
                return r;

            return 0m;
        }

        /// <summary>
        /// Splits into consecutive sublists of at most chunkSize in original order; null or empty
        /// input gives no parts, and chunkSize must be positive for the loop to advance.
        /// </summary>
        private static List<List<T>> SplitList<T>(List<T> list, int chunkSize)
        {
            List<List<T>> parts = new List<List<T>>();
            if (list == null || list.Count == 0) return parts;
            for (int i = 0; i < list.Count; i += chunkSize)
                parts.Add(list.GetRange(i, Math.Min(chunkSize, list.Count - i)));
            return parts;
        }

        // ---- iç tipler ----
        private sealed class BarcodeSettings
        {
            /// <summary>
            /// Values from kod_degistir_ayarlari, each read as an empty string when NULL; a
            /// non-blank RastgeleTip takes precedence over OnKod and ArkaKod.
            /// </summary>
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleTip { get; set; }
            /// <summary>
            /// Only "evet", trimmed and in any case, turns on rewriting of variant barcodes.
            /// </summary>
            public string VaryantDegistir { get; set; }
        }

        private sealed class ProductInfo
        {
            /// <summary>
            /// False when urun_tablosu had no row; the other properties are then left unset.
            /// </summary>
            public bool Found { get; set; }
            public string UrunKodu { get; set; }
            public decimal UrunFiyat { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
        }

        private sealed class VariantRow
        {
            /// <summary>
            /// One urun_varyantlari row of a parent product; Barcode can be empty.
            /// </summary>
            public string Barcode { get; set; }
            public int Stock { get; set; }
            public decimal Price { get; set; }
        }

        private sealed class VariantInfo
        {
            /// <summary>
            /// True only when both the variant row and its parent's product row were found.
            /// </summary>
            public bool Found { get; set; }
            public string UrunKodu { get; set; }
            public decimal Price { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
        }
        private sealed class UpdateRecord
        {
            /// <summary>
            /// Names follow the guncelleme_yap columns; the value only affects sent stock in the
            /// stock pass.
            /// </summary>
            public string urun_kodu { get; set; }
            public string guncellenecek_deger { get; set; }
            public string tedarikci { get; set; }
        }
    }
}
