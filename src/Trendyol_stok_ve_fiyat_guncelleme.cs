/*
 * Sends stock and price updates to Trendyol for each store returned by a remote store-list
 * service, using pending rows in the local SQLite database. ProcessUpdatesAsync clears the per-run
 * caches and then processes stores one at a time. For each supplier linked to a store, a stock
 * pass and then a price pass read rows from guncelleme_yap and apply the blacklist, the
 * critical-stock threshold, barcode rewriting and profit-margin rules. The resulting items are
 * posted in batches of up to 1000 to the price-and-inventory endpoint, and the batch request ID of
 * each accepted batch is stored in trendyol_kontrol.sqlite. All four dictionaries are shared by
 * every store and supplier in a run, and progress is written to a RichTextBox through
 * AppendTextSafe.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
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
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{


    /// <summary>
    /// Callers must set OutputRichTextBox before calling ProcessUpdatesAsync, because every
    /// progress line, including the first store header, goes through it.
    /// </summary>
    internal class Trendyol_stok_ve_fiyat_guncelleme
    {

        /// <summary>
        /// Barcode-rewrite settings keyed by "platform|store|supplier". A null result is cached as
        /// well, so a triple with no kod_degistir_ayarlari row is queried only once per run.
        /// </summary>
        private readonly ConcurrentDictionary<string, BarcodeSettings> _barcodeSettingsCache
            = new ConcurrentDictionary<string, BarcodeSettings>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Final outgoing barcode keyed by "platform|store|supplier|code". Keys compare
        /// case-insensitively, so "abc" and "ABC" share one entry and one lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _barcodeResultCache
            = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Result of the urun_varyantlari existence check keyed by "supplier|barcode". It lets the
        /// barcode rules skip the database for codes already classified during this run.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _variantBarcodeCache
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All karoranlari rows for one "platform|store|supplier" key, loaded once and then
        /// filtered in memory by GetAdjustedPriceFromCache for every price lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<KarOraniCacheItem>> _karOraniCache
            = new ConcurrentDictionary<string, List<KarOraniCacheItem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One karoranlari row with its numeric columns already parsed. A NULL or unparsable number
        /// is stored as 0, so such a rule's range starts or ends at 0.
        /// </summary>
        private sealed class KarOraniCacheItem
        {
            /// <summary>
            /// Compared case-insensitively with the product's kategori_yolu when rules are tried by
            /// category.
            /// </summary>
            public string Kategori { get; set; }
            public string Marka { get; set; }
            /// <summary>
            /// Compared with the literal "Aralıklı" or "Sabit" when the category and brand rules
            /// give no price.
            /// </summary>
            public string Tip { get; set; }
            /// <summary>
            /// Inclusive lower bound of the base-price band. Among several matching rules, the one
            /// with the highest start wins.
            /// </summary>
            public decimal BaslangicFiyati { get; set; }
            /// <summary>
            /// Inclusive upper bound of the band. It is ignored for rules matched as type "Sabit".
            /// </summary>
            public decimal BitisFiyati { get; set; }
            /// <summary>
            /// Percentage applied to the base price: 20 turns 100 into 120 before EkTutar is added.
            /// </summary>
            public decimal ArtisOrani { get; set; }
            public decimal EkTutar { get; set; }
        }

        /// <summary>
        /// Target of AppendTextSafe. A null value makes the first log call throw.
        /// </summary>
        public RichTextBox OutputRichTextBox { get; set; }

        /// <summary>
        /// Entry point for one full run. It returns without clearing caches or sending anything
        /// when the store list is null or empty.
        /// </summary>
        public async Task ProcessUpdatesAsync()
        {
            string trendyolAbonelikKontrolUrl = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/trendyol_aboneligi_bitmemis_magazalar.php";
            // The response must have success=true and a "magazalar" array of objects with
            // magaza_adi, magaza_id, api_key and api_secret_key. Otherwise FetchMagazalarAsync
            // throws, or returns null for a missing array.
            JArray magazalarListesi = await FetchMagazalarAsync(trendyolAbonelikKontrolUrl, GlobalSettings.Token);
            if (magazalarListesi == null || magazalarListesi.Count == 0) return;


            // The caches are cleared only after a non-empty store list arrives, so no settings,
            // barcodes or rules from an earlier run reach this one.
            _barcodeSettingsCache.Clear();
            _barcodeResultCache.Clear();
            _variantBarcodeCache.Clear();
            _karOraniCache.Clear();

            // Because the semaphore allows one holder, the loop waits for it before starting each
            // Task.Run, so a store begins only after the previous store's task has released it.
            // Release sits in finally, so a failing store does not block the rest, and its
            // exception comes out of WhenAll after all stores have finished.
            using (var semaphore = new SemaphoreSlim(1, 1))
            {
                var storeTasks = new List<Task>();
                foreach (var storeObj in magazalarListesi)
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // Missing JSON keys become empty strings, and the store is still
                            // processed with those values.
                            string magazaAdi = storeObj["magaza_adi"]?.ToString() ?? string.Empty;
                            string magazaId = storeObj["magaza_id"]?.ToString() ?? string.Empty;
                            string apiKey = storeObj["api_key"]?.ToString() ?? string.Empty;
                            string apiSecretKey = storeObj["api_secret_key"]?.ToString() ?? string.Empty;

                            await ProcessSingleStoreAsync(magazaAdi, magazaId, apiKey, apiSecretKey)
                                  .ConfigureAwait(false);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    });
                    storeTasks.Add(task);
                }

                await Task.WhenAll(storeTasks).ConfigureAwait(false);
            }
        }

        private async Task ProcessSingleStoreAsync(
        string magazaAdi,
        string magazaId,
        string apiKey,
        string apiSecretKey
        )
        {
            // Handles one store: lists its suppliers, then runs the stock pass and the price pass
            // for each supplier in that order.
            AppendTextSafe($"*** Mağaza: {magazaAdi} (ID: {magazaId}) ***\n\n");


            // Produces "[name, id]". ProcessUpdateTypeForStore builds the same text as
            // targetMagaza, and both must match the magaza column of the settings tables.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            string tedarikciLinesStr = await GetTedarikcilerListAsync(magazaForDb).ConfigureAwait(false);


            // GetTedarikcilerListAsync returns display text, not a list. Supplier entries are
            // recognised by the five-character "   - " prefix. The placeholder line for "no
            // supplier" lacks that prefix, so it leaves foundTedarikci false.
            string[] tedarikciLines = tedarikciLinesStr.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool foundTedarikci = false;

            foreach (string line in tedarikciLines)
            {

                if (!line.StartsWith("   - "))
                    continue;

                foundTedarikci = true;
                // Substring(5) strips exactly that prefix. Trim then removes anything left around
                // the name, such as a trailing carriage return.
                string tedarikciName = line.Substring(5).Trim();

                // Each call loads its own records and posts its own batches. The stock update for
                // a supplier is therefore sent before its price update.
                await ProcessUpdateTypeForStore(
                        updateType: "Stok Güncelleme",
                        magazaAdi: magazaAdi,
                        magazaId: magazaId,
                        apiKey: apiKey,
                        apiSecretKey: apiSecretKey,
                        tedarikci: tedarikciName
                    )
                    .ConfigureAwait(false);

                await ProcessUpdateTypeForStore(
                        updateType: "Fiyat Güncelleme",
                        magazaAdi: magazaAdi,
                        magazaId: magazaId,
                        apiKey: apiKey,
                        apiSecretKey: apiSecretKey,
                        tedarikci: tedarikciName
                    )
                    .ConfigureAwait(false);
            }


            // With no supplier lines, the placeholder text is shown instead, so the store still
            // gets a visible entry.
            if (!foundTedarikci)
            {
                AppendTextSafe(tedarikciLinesStr + "\n\n");
            }

            AppendTextSafe(new string('-', 80) + "\n\n");
        }


        /// <summary>
        /// Resolves a variant barcode to its parent product code plus the parent's category and
        /// brand. It gives (null, null, null) when either the variant row or the parent row is
        /// missing.
        /// </summary>
        private async Task<(string parentKod, string kategori, string marka)> GetParentInfoFromVariantAsync(
    string tedarikci, string variantBarcode)
        {
            // Opens its own connection in WAL journal mode, like every other opencartdb.sqlite
            // access here, so readers and writers on separate connections do not block one
            // another.
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();


                string q1 = @"SELECT urun_kodu FROM urun_varyantlari
                        WHERE kaynak_adi = @t AND varyant_barkod = @b LIMIT 1";
                string parentKod;
                using (var cmd1 = new SQLiteCommand(q1, conn))
                {
                    cmd1.Parameters.AddWithValue("@t", tedarikci);
                    cmd1.Parameters.AddWithValue("@b", variantBarcode);
                    object o = await cmd1.ExecuteScalarAsync();
                    parentKod = o?.ToString();
                }
                // No variant row for this supplier and barcode, so the urun_tablosu query is not
                // run.
                if (string.IsNullOrEmpty(parentKod))
                    return (null, null, null);


                string q2 = @"SELECT kategori_yolu, marka
                        FROM urun_tablosu
                        WHERE kaynak_adi = @t AND urun_kodu = @p LIMIT 1";
                using (var cmd1 = new SQLiteCommand(q2, conn))
                {
                    cmd1.Parameters.AddWithValue("@t", tedarikci);
                    cmd1.Parameters.AddWithValue("@p", parentKod);
                    using (var rdr = await cmd1.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            // NULL columns read as DBNull, whose ToString is empty, so category
                            // and brand come back as "" rather than null.
                            return (
                                parentKod,
                                rdr["kategori_yolu"]?.ToString() ?? "",
                                rdr["marka"]?.ToString() ?? ""
                            );
                        }
                    }
                }
            }
            return (null, null, null);
        }

        /// <summary>
        /// Reads the critical-stock threshold for one platform, store and supplier on the caller's
        /// open connection. It returns 0 when no row matches, the value is NULL, or the text is not
        /// an integer; the caller treats 0 as "no threshold".
        /// </summary>
        private async Task<int> GetKritikStokMagazaTedarikciAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci)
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

                object o = await cmd.ExecuteScalarAsync();
                if (o == null || o == DBNull.Value) return 0;

                int val;
                return int.TryParse(o.ToString(), out val) ? val : 0;

            }
        }

        /// <summary>
        /// Builds and sends all items for one update type and one supplier of one store. It loads
        /// the blacklist, barcode settings, critical stock and profit rules once, turns each
        /// pending record into zero or more JSON items, then posts them in batches. The two local
        /// functions at the end capture tedarikci and karKurallari from this call.
        /// </summary>
        private async Task ProcessUpdateTypeForStore(
        string updateType,
        string magazaAdi,
        string magazaId,
        string apiKey,
        string apiSecretKey,
        string tedarikci
    )
        {

            // Only rows whose guncellenecek_alan equals updateType exactly are returned. The
            // labels "Stok Güncelleme" and "Fiyat Güncelleme" must match the stored text.
            var records = await GetUpdateRecordsAsync(updateType, tedarikci).ConfigureAwait(false);
            var items = new List<JObject>();

            // Same "[name, id]" format as FormatMagazaForDb. It keys the blacklist, barcode
            // settings, critical stock and profit rules.
            string targetMagaza = $"[{magazaAdi}, {magazaId}]";

            const string platform = "Trendyol";
            // Case-insensitive, so blacklisted codes match product or variant codes regardless of
            // letter case.
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);


            // The blacklist lives in its own file, kara_liste.sqlite, and the platform is fixed to
            // 'Trendyol' in the SQL text rather than passed as a parameter.
            using (var klConn = new SQLiteConnection(
                       "Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText =
                        "SELECT urun_kodu FROM kara_liste " +
                        "WHERE platform = 'Trendyol' " +
                        "  AND magaza    = @m " +
                        "  AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", targetMagaza);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);

                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            string code = klRdr["urun_kodu"]?.ToString();
                            // Only non-blank codes are stored, and they are trimmed. Record codes
                            // are compared as read, so a stored code with no surrounding spaces is
                            // needed for a match.
                            if (!string.IsNullOrWhiteSpace(code))
                                yasakliKodlar.Add(code.Trim());
                        }
                    }
                }
            }


            // A null result means no rewrite settings; in that case GetBarcodeForJsonCachedAsync
            // returns codes unchanged.
            var kodAyar = await GetKodDegistirAyarCachedAsync(platform, targetMagaza, tedarikci).ConfigureAwait(false);


            int kritikStok;
            using (var klConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);


                // The threshold is read once per update type and supplier and reused for every
                // record below.
                int val = await GetKritikStokMagazaTedarikciAsync(klConn, platform, targetMagaza, tedarikci)
                               .ConfigureAwait(false);
                kritikStok = val;
            }

            // An empty rule list makes every GetAdjustedPriceFromCache call return null. Every
            // product is then skipped in the price pass, and every positive stock is sent as 0.
            var karKurallari = await GetKarOraniKurallariCachedAsync(platform, targetMagaza, tedarikci).ConfigureAwait(false);

            // Counts only stock zeroed for lacking a positive adjusted price. Zeroing for critical
            // stock or the blacklist is not counted.
            int fiyatsizStokSifir = 0;

            foreach (var rec in records)
            {

                // Computed for every record in both passes. It becomes the barcode of stock items
                // and of parent-level price items; variant price items pick their own barcode.
                string barcode = await GetBarcodeForJsonCachedAsync(platform, targetMagaza, tedarikci, rec.urun_kodu, kodAyar).ConfigureAwait(false);


                // Price pass. A product row in urun_tablosu is used first. Only when there is none
                // is the code treated as a variant barcode, in the block after the using
                // statements.
                if (updateType == "Fiyat Güncelleme")
                {
                    decimal salePrice;
                    decimal listPrice;
                    decimal? adj;

                    using (var klConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        await klConn.OpenAsync().ConfigureAwait(false);


                        // ORDER BY rowid with LIMIT 1 picks the earliest inserted row when a
                        // supplier has duplicate product codes.
                        string combinedSql = @"
SELECT fiyat, piyasa_fiyati, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @tedarikci
  AND urun_kodu  = @urunKodu
ORDER BY rowid
LIMIT 1";

                        using (var klCmd = new SQLiteCommand(combinedSql, klConn))
                        {
                            klCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                            klCmd.Parameters.AddWithValue("@urunKodu", rec.urun_kodu);

                            using (var klRdr = (SQLiteDataReader)await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                            {

                                if (await klRdr.ReadAsync().ConfigureAwait(false))
                                {

                                    // A NULL column yields DBNull, not null, so its text is "".
                                    // TryParse then fails and the price stays 0.
                                    string sSale = klRdr["fiyat"] != null ? klRdr["fiyat"].ToString() : "0";
                                    string sList = klRdr["piyasa_fiyati"] != null ? klRdr["piyasa_fiyati"].ToString() : "0";
                                    string katYolu = klRdr["kategori_yolu"] != null ? klRdr["kategori_yolu"].ToString() : string.Empty;


                                    salePrice = 0m;
                                    listPrice = 0m;

                                    // NumberStyles.Any with the invariant culture reads "." as the
                                    // decimal point and "," as a group separator, so "12,5" parses
                                    // as 125. A failed parse sets the out value to 0.
                                    decimal.TryParse(sSale,
                                                     NumberStyles.Any,
                                                     CultureInfo.InvariantCulture,
                                                     out salePrice);
                                    decimal.TryParse(sList,
                                                     NumberStyles.Any,
                                                     CultureInfo.InvariantCulture,
                                                     out listPrice);


                                    // A non-positive sale price zeroes both prices. Otherwise the
                                    // list price is raised to at least the sale price: sale 150
                                    // with list 120 gives list 150.
                                    if (salePrice <= 0m)
                                    {
                                        salePrice = 0m;
                                        listPrice = 0m;
                                    }
                                    else if (listPrice < salePrice)
                                    {
                                        listPrice = salePrice;
                                    }


                                    // Brand and variants are read on the same open connection. The
                                    // brand is "" when not found.
                                    string urunMarka = await GetProductBrandFromUrunTablosuAsync(klConn, tedarikci, rec.urun_kodu)
                                                              .ConfigureAwait(false);


                                    // If the product has any variant rows, only variant items are
                                    // sent for it and the parent-level item is never built; see
                                    // the continue after the loop.
                                    var variants = await GetVariantDetailsAsync(klConn, tedarikci, rec.urun_kodu)
                                                           .ConfigureAwait(false);


                                    if (variants != null && variants.Count > 0)
                                    {
                                        foreach (dynamic v in variants)
                                        {

                                            // Variants with a missing, unparsable or non-positive
                                            // price are skipped without a log line.
                                            decimal vPrice = 0m;
                                            if (!decimal.TryParse(v.price?.ToString(),
                                                                  NumberStyles.Any,
                                                                  CultureInfo.InvariantCulture,
                                                                  out vPrice)
                                                || vPrice <= 0m)
                                            {
                                                continue;
                                            }


                                            // Rules are tried in a fixed priority: category, then
                                            // brand, then type "Aralıklı", then type "Sabit". The
                                            // first non-null result wins, so a matching category
                                            // rule hides every brand rule.
                                            decimal? adjV = GetAdjustedPriceFromCache(karKurallari, "kategori", katYolu, vPrice)
                                                         ?? GetAdjustedPriceFromCache(karKurallari, "marka", urunMarka, vPrice)
                                                         ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Aralıklı", vPrice)
                                                         ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Sabit", vPrice);

                                            if (adjV == null)
                                            {
                                                AppendTextSafe(
                                                    $"{rec.urun_kodu} - {v.varyant_barkod} kar oranı yok, atlandı.\n");
                                                continue;
                                            }


                                            decimal vSale = adjV.Value;
                                            // The variant's list price is the larger of its
                                            // adjusted price and the parent's list price. With
                                            // adjusted 130 and parent list 120 it is 130; with
                                            // adjusted 110 it is 120.
                                            decimal vList = vSale > listPrice ? vSale : listPrice;
                                            string vBarkod = v.varyant_barkod != null ? v.varyant_barkod.ToString() : string.Empty;


                                            // A variant is dropped when either its own barcode or
                                            // its parent's code is blacklisted.
                                            if (vSale > 0m
                                                && !yasakliKodlar.Contains(vBarkod)
                                                && !yasakliKodlar.Contains(rec.urun_kodu))
                                            {

                                                string chosenBar = vBarkod;
                                                // The variant barcode is rewritten only when
                                                // VaryantDegistir is "evet". Otherwise the
                                                // supplier's variant barcode is sent as stored.
                                                if (kodAyar != null &&
                                                    string.Equals(kodAyar.VaryantDegistir?.Trim(), "evet", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    chosenBar = await GetBarcodeForJsonCachedAsync(platform, targetMagaza, tedarikci, chosenBar, kodAyar).ConfigureAwait(false);
                                                }


                                                var itemVar = new JObject
                                                {
                                                    ["barcode"] = chosenBar,
                                                    ["salePrice"] = vSale,
                                                    ["listPrice"] = vList
                                                };
                                                items.Add(itemVar);
                                            }
                                        }

                                        // Skips the parent-level item, including when every
                                        // variant was skipped, so such a product sends nothing in
                                        // this pass.
                                        continue;
                                    }



                                    // Without variants, a zero price clamped above means the
                                    // product is not sent at all.
                                    if (salePrice <= 0m)
                                        continue;





                                    // Same priority chain as for variants, applied to the parent's
                                    // own sale price.
                                    adj = GetAdjustedPriceFromCache(karKurallari, "kategori", katYolu, salePrice)
                                                  ?? GetAdjustedPriceFromCache(karKurallari, "marka", urunMarka, salePrice)
                                                  ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Aralıklı", salePrice)
                                                  ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Sabit", salePrice);

                                    if (adj == null)
                                    {
                                        AppendTextSafe($"{rec.urun_kodu} kar oranı yok, atlandı.\n");
                                        continue;
                                    }


                                    // The adjusted price becomes the sale price, and the list
                                    // price is raised to match if lower. Sale 100, list 110 and a
                                    // +20% rule give sale 120 and list 120.
                                    salePrice = adj.Value;
                                    if (listPrice < salePrice)
                                        listPrice = salePrice;


                                    // The blacklist is checked only after pricing, so a
                                    // blacklisted product still logs "kar oranı yok" when no rule
                                    // matches.
                                    if (salePrice <= 0m || yasakliKodlar.Contains(rec.urun_kodu))
                                        continue;


                                    var item = new JObject
                                    {
                                        ["barcode"] = barcode,
                                        ["salePrice"] = salePrice,
                                        ["listPrice"] = listPrice
                                    };
                                    items.Add(item);
                                    continue;
                                }
                            }
                        }
                    }


                    // Reached only when urun_tablosu has no row for this code. The code is then
                    // looked up as a variant barcode, and records that resolve to no priced
                    // variant are skipped.
                    var info = await GetVariantPriceInfoAsync(rec.urun_kodu).ConfigureAwait(false);
                    if (!info.IsParentVariant)
                        continue;

                    // The variant's own price is adjusted using the parent's category and brand.
                    adj = GetAdjustedPriceFromCache(karKurallari, "kategori", info.Kategori, info.BasePrice)
                         ?? GetAdjustedPriceFromCache(karKurallari, "marka", info.Marka, info.BasePrice)
                         ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Aralıklı", info.BasePrice)
                         ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Sabit", info.BasePrice);

                    if (adj == null)
                    {
                        AppendTextSafe($"{rec.urun_kodu} varyant kar oranı yok, atlandı.\n");
                        continue;
                    }


                    // The sale and list prices are both set to the adjusted variant price.
                    listPrice = adj.Value;
                    salePrice = listPrice;


                    // ParentBarcode holds the parent product code. Blacklisting either the variant
                    // code or its parent excludes the item.
                    if (listPrice <= 0m
                        || yasakliKodlar.Contains(rec.urun_kodu)
                        || (!string.IsNullOrEmpty(info.ParentBarcode)
                            && yasakliKodlar.Contains(info.ParentBarcode)))
                    {
                        continue;
                    }


                    // Same inputs as the lookup for every record, so this returns the cached value
                    // computed at the top of the loop.
                    string parentBarcode = await GetBarcodeForJsonCachedAsync(platform, targetMagaza, tedarikci, rec.urun_kodu, kodAyar).ConfigureAwait(false);

                    var item2 = new JObject
                    {
                        ["barcode"] = parentBarcode,
                        ["salePrice"] = listPrice,
                        ["listPrice"] = salePrice
                    };
                    items.Add(item2);
                }



                // Every price record has either continued or added its item by now, so only stock
                // records go past this check.
                if (updateType != "Stok Güncelleme")
                    continue;


                int quantity;
                // A value that is not an integer, such as "5.0" or "", yields no item, so Trendyol
                // keeps its current stock for that barcode.
                if (!int.TryParse(rec.guncellenecek_deger, out quantity))
                    continue;


                // The threshold is inclusive: with kritikStok 3, a quantity of 3 is sent as 0 and
                // a quantity of 4 as 4. A threshold of 0 disables the check.
                if (kritikStok > 0 && quantity <= kritikStok)
                    quantity = 0;


                // Blacklisted products are still sent, with quantity 0, which empties their stock
                // on Trendyol.
                if (yasakliKodlar.Contains(rec.urun_kodu))
                    quantity = 0;


                // The price check runs only for positive quantities, so records already set to
                // zero cost no extra queries.
                if (quantity > 0)
                {
                    var (okForStock, parentIfStock) = await CheckStockPriceAsync(rec.urun_kodu).ConfigureAwait(false);
                    // A blacklisted parent zeroes the stock without counting toward
                    // fiyatsizStokSifir. A blacklisted parent takes precedence over the price
                    // result.
                    if (!string.IsNullOrEmpty(parentIfStock) && yasakliKodlar.Contains(parentIfStock))
                    {
                        quantity = 0;
                    }
                    else if (!okForStock)
                    {
                        // Stock is sent as 0 when no rule gives a positive adjusted price, so a
                        // product that cannot be priced is not left for sale.
                        quantity = 0;
                        fiyatsizStokSifir++;
                    }
                }






                // A stock item carries only barcode and quantity. Price items use salePrice and
                // listPrice instead, and both kinds post to the same endpoint.
                var jObj = new JObject
                {
                    ["barcode"] = barcode,
                    ["quantity"] = quantity
                };
                items.Add(jObj);
            }


            // A single summary line per update type and supplier, written before the batches are
            // sent.
            if (fiyatsizStokSifir > 0)
            {
                AppendTextSafe(
                    $"[TY] {magazaAdi}/{tedarikci} → kâr oranı tanımlı olmayan ya da fiyatı 0 olan {fiyatsizStokSifir} ürünün stoğu 0 gönderilecek.\n");
            }


            // Example: 2500 items give Ceiling(2.5) = 3 batches of 1000, 1000 and 500. No items
            // give zero batches, so no request is made.
            int batchSize = 1000;
            int totalBatches = (int)Math.Ceiling((double)items.Count / batchSize);

            for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
            {
                var subBatch = items.Skip(batchIndex * batchSize).Take(batchSize).ToList();

                AppendTextSafe(
                    $"Mağaza: {magazaAdi} | Tedarikçi: {tedarikci} | {updateType} Batch {batchIndex + 1}/{totalBatches} gönderiliyor ({subBatch.Count} ürün)\n");

                var payloadObj = new JObject { ["items"] = new JArray(subBatch) };
                string url2 = $"https://apigw.trendyol.com/integration/inventory/sellers/{magazaId}/products/price-and-inventory";

                // A new HttpClient is created for each batch. Basic authentication uses the Base64
                // of the ASCII bytes of "apiKey:apiSecretKey".
                using (var client = new HttpClient())
                {
                    string authInfo = $"{apiKey}:{apiSecretKey}";
                    string encodedAuthInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes(authInfo));
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic", encodedAuthInfo);

                    var content = new StringContent(payloadObj.ToString(), Encoding.UTF8, "application/json");
                    // A failed status only logs its reason phrase. The loop then moves on to the
                    // next batch with no retry, and no batch ID is saved.
                    HttpResponseMessage response = await client.PostAsync(url2, content).ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        var jsonStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The success body must be a JSON object or JObject.Parse throws. A
                        // missing batchRequestId is logged and saved as an empty string.
                        string batchRequestId = JObject.Parse(jsonStr)["batchRequestId"]?.ToString() ?? string.Empty;

                        AppendTextSafe(
                            $"✔ Başarılı → Mağaza: {magazaAdi}, Tedarikçi: {tedarikci}, BatchRequestId: {batchRequestId}\n\n");

                        await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, batchRequestId)
                              .ConfigureAwait(false);
                    }
                    else
                    {
                        AppendTextSafe(
                            $"✘ HATA → Mağaza: {magazaAdi}, Tedarikçi: {tedarikci}, HTTP Hata: {response.ReasonPhrase}\n\n");
                    }
                }

                // The 3-second pause is placed between batches only, so a single batch finishes
                // without waiting.
                if (batchIndex < totalBatches - 1)
                {
                    await Task.Delay(3000).ConfigureAwait(false);
                }
            }

            // Resolves a variant barcode for the current supplier. It returns IsParentVariant true
            // only when the variant row has a positive price and its parent row exists in
            // urun_tablosu. BasePrice is the variant price, and ParentBarcode is the parent
            // product code.
            async Task<(bool IsParentVariant, decimal BasePrice, string Kategori, string Marka, string ParentBarcode)> GetVariantPriceInfoAsync(string variantBarcode)
            {
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    string q1 = @"SELECT urun_kodu, varyant_fiyat
                            FROM urun_varyantlari
                            WHERE kaynak_adi=@t AND varyant_barkod=@b LIMIT 1";
                    string parentKod = null;
                    decimal varyantFiyat = 0m;

                    using (var cmd1 = new SQLiteCommand(q1, conn))
                    {
                        cmd1.Parameters.AddWithValue("@t", tedarikci);
                        cmd1.Parameters.AddWithValue("@b", variantBarcode);
                        using (var rdr1 = (SQLiteDataReader)await cmd1.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await rdr1.ReadAsync().ConfigureAwait(false))
                            {
                                parentKod = rdr1["urun_kodu"] != null ? rdr1["urun_kodu"].ToString() : null;
                                decimal.TryParse(rdr1["varyant_fiyat"] != null ? rdr1["varyant_fiyat"].ToString() : "0",
                                                 NumberStyles.Any,
                                                 CultureInfo.InvariantCulture,
                                                 out varyantFiyat);
                            }
                        }
                    }

                    // This early return still carries parentKod, so a variant with a zero price
                    // can still be matched against a blacklisted parent by the caller.
                    if (string.IsNullOrEmpty(parentKod) || varyantFiyat <= 0m)
                        return (false, 0m, null, null, parentKod);

                    string q2 = @"SELECT kategori_yolu, marka
                            FROM urun_tablosu
                            WHERE kaynak_adi=@t AND urun_kodu=@p LIMIT 1";
                    using (var cmd1 = new SQLiteCommand(q2, conn))
                    {
                        cmd1.Parameters.AddWithValue("@t", tedarikci);
                        cmd1.Parameters.AddWithValue("@p", parentKod);
                        using (var rdr1 = (SQLiteDataReader)await cmd1.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await rdr1.ReadAsync().ConfigureAwait(false))
                            {
                                string kategori = rdr1["kategori_yolu"] != null ? rdr1["kategori_yolu"].ToString() : string.Empty;
                                string marka = rdr1["marka"] != null ? rdr1["marka"].ToString() : string.Empty;
                                return (true, varyantFiyat, kategori, marka, parentKod);
                            }
                        }
                    }
                }
                // The variant is known but its parent row is missing, so the parent code is
                // dropped and the parent blacklist check cannot apply.
                return (false, 0m, null, null, null);
            }

            // Reports whether a code would get a positive adjusted price under the current rules,
            // plus its parent code when the code is a variant. It uses the same rule priority as
            // the price pass.
            async Task<(bool FiyatUygun, string ParentKod)> CheckStockPriceAsync(string kod)
            {
                bool fiyatBulundu = false;
                decimal fiyat = 0m;
                string kategoriYolu = string.Empty;
                string markaAdi = string.Empty;

                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    const string sql = @"
SELECT fiyat, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @tedarikci
  AND urun_kodu  = @urunKodu
ORDER BY rowid
LIMIT 1";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                        cmd.Parameters.AddWithValue("@urunKodu", kod);
                        using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await rdr.ReadAsync().ConfigureAwait(false))
                            {
                                // Set as soon as a row exists, even when its price is NULL or 0.
                                // In that case the variant fallback is not tried and the result is
                                // false.
                                fiyatBulundu = true;
                                decimal.TryParse(rdr["fiyat"] != null ? rdr["fiyat"].ToString() : "0",
                                                 NumberStyles.Any,
                                                 CultureInfo.InvariantCulture,
                                                 out fiyat);
                                kategoriYolu = rdr["kategori_yolu"] != null ? rdr["kategori_yolu"].ToString() : string.Empty;
                                markaAdi = rdr["marka"] != null ? rdr["marka"].ToString() : string.Empty;
                            }
                        }
                    }
                }

                string parentKod = null;
                if (!fiyatBulundu)
                {
                    // With no product row, the code is treated as a variant barcode and the
                    // variant price is used as the base, with the parent's category and brand.
                    var varyantBilgi = await GetVariantPriceInfoAsync(kod).ConfigureAwait(false);
                    parentKod = varyantBilgi.ParentBarcode;
                    if (!varyantBilgi.IsParentVariant)
                        return (false, parentKod);

                    fiyat = varyantBilgi.BasePrice;
                    kategoriYolu = varyantBilgi.Kategori ?? string.Empty;
                    markaAdi = varyantBilgi.Marka ?? string.Empty;
                }

                if (fiyat <= 0m)
                    return (false, parentKod);

                decimal? sonuc = GetAdjustedPriceFromCache(karKurallari, "kategori", kategoriYolu, fiyat)
                                 ?? GetAdjustedPriceFromCache(karKurallari, "marka", markaAdi, fiyat)
                                 ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Aralıklı", fiyat)
                                 ?? GetAdjustedPriceFromCache(karKurallari, "tip", "Sabit", fiyat);

                // Example: base 100 with a +10% rule and EkTutar 0 gives 110, so the result is
                // true. With no matching rule, or an adjusted price of 0 or below, it is false.
                return (sonuc.HasValue && sonuc.Value > 0m, parentKod);
            }
        }

        /// <summary>
        /// Reads kod_degistir_ayarlari at most once per key per run. A null result is also stored,
        /// so repeated misses skip the database.
        /// </summary>
        private async Task<BarcodeSettings> GetKodDegistirAyarCachedAsync(string platform, string magaza, string tedarikci)
        {
            string cacheKey = $"{platform ?? ""}|{magaza ?? ""}|{tedarikci ?? ""}";
            if (_barcodeSettingsCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var data = await GetKodDegistirAyarAsync(platform, magaza, tedarikci).ConfigureAwait(false);
            _barcodeSettingsCache[cacheKey] = data;
            return data;
        }

        
        /// <summary>
        /// Decides the barcode sent for a product code. Without settings the code is unchanged.
        /// Unless VaryantDegistir is "evet", an existing variant barcode is also unchanged.
        /// Otherwise a RastgeleTip mapping from yeni_urun_kodlari wins over OnKod/ArkaKod affixes.
        /// Every outcome is cached under the store, supplier and code key.
        /// </summary>
        private async Task<string> GetBarcodeForJsonCachedAsync(string platform, string defaultMagaza, string defaultTedarikci, string urunKodu, BarcodeSettings settings)
        {
            string cacheKey = $"{platform ?? ""}|{defaultMagaza ?? ""}|{defaultTedarikci ?? ""}|{urunKodu ?? ""}";
            if (_barcodeResultCache.TryGetValue(cacheKey, out var cached))
                return cached;

            string result = urunKodu;
            if (settings == null)
            {
                _barcodeResultCache[cacheKey] = result;
                return result;
            }

            // The variant check runs only when variant rewriting is off. With "evet", variant
            // barcodes go through the same rules as product codes.
            if (!string.Equals(settings.VaryantDegistir?.Trim(), "evet", StringComparison.OrdinalIgnoreCase))
            {
                if (await IsVariantBarcodeCachedAsync(defaultTedarikci, urunKodu).ConfigureAwait(false))
                {
                    _barcodeResultCache[cacheKey] = urunKodu;
                    return urunKodu;
                }
            }

            bool tipVar = !string.IsNullOrWhiteSpace(settings.RastgeleTip);
            bool onVar = !string.IsNullOrWhiteSpace(settings.OnKod);
            bool arkaVar = !string.IsNullOrWhiteSpace(settings.ArkaKod);

            // When RastgeleTip is set, OnKod and ArkaKod are ignored, even if the mapping table
            // has no row for this code.
            if (tipVar)
            {
                using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = @p AND magaza = @m AND tedarikci = @t AND urun_kodu = @u
LIMIT 1";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@p", platform);
                        cmd.Parameters.AddWithValue("@m", defaultMagaza);
                        cmd.Parameters.AddWithValue("@t", defaultTedarikci);
                        cmd.Parameters.AddWithValue("@u", urunKodu);

                        object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        string db = o?.ToString();
                        // A missing or blank mapping falls back to the unchanged product code.
                        result = string.IsNullOrWhiteSpace(db) ? urunKodu : db;
                    }
                }
            }
            else if (onVar || arkaVar)
            {
                // Either affix may be absent: OnKod "AB", ArkaKod "X" and code "123" give
                // "AB123X"; without ArkaKod they give "AB123".
                result = (onVar ? settings.OnKod : string.Empty) + urunKodu + (arkaVar ? settings.ArkaKod : string.Empty);
            }

            _barcodeResultCache[cacheKey] = result;
            return result;
        }
        /// <summary>
        /// Cached wrapper around IsVariantBarcodeAsync; false results are cached too.
        /// </summary>
        private async Task<bool> IsVariantBarcodeCachedAsync(string tedarikci, string barcode)
        {
            string cacheKey = $"{tedarikci ?? ""}|{barcode ?? ""}";
            if (_variantBarcodeCache.TryGetValue(cacheKey, out var cached))
                return cached;

            bool result = await IsVariantBarcodeAsync(tedarikci, barcode).ConfigureAwait(false);
            _variantBarcodeCache[cacheKey] = result;
            return result;
        }

        /// <summary>
        /// Loads every profit rule for one platform, store and supplier in a single query. An empty
        /// list is cached when none exist, so later calls for that key do not query again.
        /// </summary>
        private async Task<List<KarOraniCacheItem>> GetKarOraniKurallariCachedAsync(string platform, string magaza, string tedarikci)
        {
            string cacheKey = $"{platform ?? ""}|{magaza ?? ""}|{tedarikci ?? ""}";
            if (_karOraniCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var rules = new List<KarOraniCacheItem>();
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                const string sql = @"
SELECT kategori, marka, tip, baslangic_fiyati, bitis_fiyati, artis_orani, ek_tutar
FROM karoranlari
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magaza);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            var item = new KarOraniCacheItem
                            {
                                Kategori = rdr["kategori"] != DBNull.Value ? rdr["kategori"].ToString() : string.Empty,
                                Marka = rdr["marka"] != DBNull.Value ? rdr["marka"].ToString() : string.Empty,
                                Tip = rdr["tip"] != DBNull.Value ? rdr["tip"].ToString() : string.Empty
                            };
                            decimal bas, son, artis, ek;
                            decimal.TryParse(rdr["baslangic_fiyati"] != DBNull.Value ? rdr["baslangic_fiyati"].ToString() : "0",
                                             NumberStyles.Any, CultureInfo.InvariantCulture, out bas);
                            decimal.TryParse(rdr["bitis_fiyati"] != DBNull.Value ? rdr["bitis_fiyati"].ToString() : "0",
                                             NumberStyles.Any, CultureInfo.InvariantCulture, out son);
                            decimal.TryParse(rdr["artis_orani"] != DBNull.Value ? rdr["artis_orani"].ToString() : "0",
                                             NumberStyles.Any, CultureInfo.InvariantCulture, out artis);
                            decimal.TryParse(rdr["ek_tutar"] != DBNull.Value ? rdr["ek_tutar"].ToString() : "0",
                                             NumberStyles.Any, CultureInfo.InvariantCulture, out ek);
                            item.BaslangicFiyati = bas;
                            item.BitisFiyati = son;
                            item.ArtisOrani = artis;
                            item.EkTutar = ek;
                            rules.Add(item);
                        }
                    }
                }
            }

            _karOraniCache[cacheKey] = rules;
            return rules;
        }

        /// <summary>
        /// Returns the base price adjusted by the best rule for one filter, or null when no rule
        /// fits. A filterColumn other than kategori, marka or tip also gives null. The match is
        /// exact and case-insensitive, and a null filterValue matches rules whose field is empty.
        /// </summary>
        private decimal? GetAdjustedPriceFromCache(List<KarOraniCacheItem> kurallar, string filterColumn, string filterValue, decimal basePrice)
        {
            if (kurallar == null || kurallar.Count == 0) return null;

            IEnumerable<KarOraniCacheItem> query = kurallar;
            if (filterColumn.Equals("kategori", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.Kategori ?? "", filterValue ?? "", StringComparison.OrdinalIgnoreCase));
                // Both bounds are inclusive: a rule for 0–100 and one for 100–200 both cover a
                // price of exactly 100.
                query = query.Where(x => basePrice >= x.BaslangicFiyati && basePrice <= x.BitisFiyati);
            }
            else if (filterColumn.Equals("marka", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.Marka ?? "", filterValue ?? "", StringComparison.OrdinalIgnoreCase));
                query = query.Where(x => basePrice >= x.BaslangicFiyati && basePrice <= x.BitisFiyati);
            }
            else if (filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.Tip ?? "", filterValue ?? "", StringComparison.OrdinalIgnoreCase));
                // Rules of type "Sabit" apply at any price. Every other type value must also
                // contain the price in its band.
                if (!string.Equals(filterValue ?? "", "Sabit", StringComparison.OrdinalIgnoreCase))
                {
                    query = query.Where(x => basePrice >= x.BaslangicFiyati && basePrice <= x.BitisFiyati);
                }
            }
            else
            {
                return null;
            }

            // When bands overlap, the highest starting price wins. For a price of 600, a 500–1000
            // rule beats a 0–1000 rule.
            var rule = query
                .OrderByDescending(x => x.BaslangicFiyati)
                .FirstOrDefault();

            if (rule == null) return null;
            // Example: base 100, ArtisOrani 20 and EkTutar 5 give 100 × 1.2 + 5 = 125.00. Results
            // are rounded to two places with halves rounded up, so 10.005 becomes 10.01.
            decimal adjusted = basePrice * (1m + (rule.ArtisOrani / 100m)) + rule.EkTutar;
            decimal rounded = Math.Round(adjusted, 2, MidpointRounding.AwayFromZero);
            return rounded;
        }

        /// <summary>
        /// True when urun_varyantlari has any row for this supplier and barcode. The column values
        /// are not read.
        /// </summary>
        private async Task<bool> IsVariantBarcodeAsync(string tedarikci, string barcode)
        {
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();
                const string sql = @"
            SELECT 1
            FROM urun_varyantlari
            WHERE kaynak_adi = @t AND varyant_barkod = @b
            LIMIT 1";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@b", barcode);
                    object res = await cmd.ExecuteScalarAsync();
                    return (res != null);
                }
            }
        }

    
        /// <summary>
        /// Loads pending rows for one update type and supplier. Rows with a NULL
        /// guncellenecek_deger are skipped by the query, and an empty value reaches the caller as
        /// "".
        /// </summary>
        private async Task<List<UpdateRecord>> GetUpdateRecordsAsync(string updateType, string tedarikci)
        {
            var records = new List<UpdateRecord>();
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                const string query = @"
                    SELECT urun_kodu, guncellenecek_deger, tedarikci
                    FROM guncelleme_yap
                    WHERE guncellenecek_deger IS NOT NULL
                      AND guncellenecek_alan = @updateType
                      AND tedarikci = @tedarikci
                ";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@updateType", updateType);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            records.Add(new UpdateRecord
                            {
                                urun_kodu = reader["urun_kodu"].ToString(),
                                guncellenecek_deger = reader["guncellenecek_deger"].ToString(),
                                tedarikci = reader["tedarikci"].ToString()
                            });
                        }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Inserts one row per accepted batch, so a run with several batches or suppliers adds
        /// several rows for the same store.
        /// </summary>
        private async Task SaveBatchRequestIdToDbAsync(string magazaId, string magazaAdi, string tedarikciName, string batchRequestId)
        {
            string connStr = "Data Source=trendyol_kontrol.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();
                const string insertSql = @"
                    INSERT INTO stok_fiyat_guncelleme_kontrol (magaza_id, magaza_adi, tedarikci, batchRequestId)
                    VALUES (@magazaId, @magazaAdi, @tedarikci, @batchRequestId)
                ";
                using (SQLiteCommand cmd = new SQLiteCommand(insertSql, conn))
                {
                    cmd.Parameters.AddWithValue("@magazaId", magazaId);
                    cmd.Parameters.AddWithValue("@magazaAdi", magazaAdi);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikciName);
                    cmd.Parameters.AddWithValue("@batchRequestId", batchRequestId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Applies the same barcode rules as GetBarcodeForJsonCachedAsync, but reads settings and
        /// mappings from the database on every call without caching.
        /// </summary>
        private async Task<string> GetBarcodeForJsonAsync(
             string platform, string defaultMagaza, string defaultTedarikci, string urunKodu)
        {
            var s = await GetKodDegistirAyarAsync(platform, defaultMagaza, defaultTedarikci);
            if (s == null) return urunKodu;

        
            if (!string.Equals(s.VaryantDegistir?.Trim(), "evet", StringComparison.OrdinalIgnoreCase))
            {
                using (var connChk = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await connChk.OpenAsync();
                    const string sqlChk = @"
            SELECT 1
            FROM urun_varyantlari
            WHERE kaynak_adi = @t AND varyant_barkod = @b
            LIMIT 1";
                    using (var cmdChk = new SQLiteCommand(sqlChk, connChk))
                    {
                        cmdChk.Parameters.AddWithValue("@t", defaultTedarikci);
                        cmdChk.Parameters.AddWithValue("@b", urunKodu);
                        object res = await cmdChk.ExecuteScalarAsync();
                        if (res != null)
                            return urunKodu;   
                    }
                }
            }


            bool tipVar = !string.IsNullOrWhiteSpace(s.RastgeleTip);
            bool onVar = !string.IsNullOrWhiteSpace(s.OnKod);
            bool arkaVar = !string.IsNullOrWhiteSpace(s.ArkaKod);

            // As in the cached version, a RastgeleTip setting wins over the affixes, and a missing
            // mapping returns the code unchanged.
            if (tipVar)
            {
                using (var connChk = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                {
                    await connChk.OpenAsync();
                    const string sqlGet = @"
            SELECT yeni_urun_kodu
            FROM yeni_urun_kodlari
            WHERE platform = @p AND magaza = @m AND tedarikci = @t AND urun_kodu = @u
            LIMIT 1";
                    using (var cmdChk = new SQLiteCommand(sqlGet, connChk))
                    {
                        cmdChk.Parameters.AddWithValue("@p", platform);
                        cmdChk.Parameters.AddWithValue("@m", defaultMagaza);
                        cmdChk.Parameters.AddWithValue("@t", defaultTedarikci);
                        cmdChk.Parameters.AddWithValue("@u", urunKodu);

                        string db = (await cmdChk.ExecuteScalarAsync())?.ToString();
                        return string.IsNullOrWhiteSpace(db) ? urunKodu : db;
                    }

                }
            }

            if (onVar || arkaVar)
            {
                return (onVar ? s.OnKod : string.Empty)
                     + urunKodu
                     + (arkaVar ? s.ArkaKod : string.Empty);
            }


            return urunKodu;
        }

        /// <summary>
        /// Reads the magaza and tedarikci columns of the kod_degistir_ayarlari row for this
        /// platform, store and supplier. It returns the inputs when no row matches.
        /// </summary>
        private async Task<(string onKod, string arkaKod)> GetKodDegistirAyarlariAsync(
            string platform,
            string defaultMagaza,
            string defaultTedarikci)
        {
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();

                const string sql = @"
                    SELECT magaza, tedarikci
                    FROM kod_degistir_ayarlari
                    WHERE platform = @platform
                      AND magaza = @defaultMagaza
                      AND tedarikci = @defaultTedarikci
                    LIMIT 1
                ";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@defaultMagaza", defaultMagaza);
                    cmd.Parameters.AddWithValue("@defaultTedarikci", defaultTedarikci);

                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            string magazaFromDb = rdr["magaza"].ToString();
                            string tedarikciFromDb = rdr["tedarikci"].ToString();
                            return (magazaFromDb, tedarikciFromDb);
                        }
                    }
                }
            }

            return (defaultMagaza, defaultTedarikci);
        }



    
        /// <summary>
        /// Database-side version of GetAdjustedPriceFromCache: it filters karoranlari in SQL for
        /// one rule column and returns the adjusted, rounded price or null. The formula, the
        /// "Sabit" exception and the highest-start ordering are the same.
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
            // filterColumn is written into the SQL text rather than bound as a parameter, so only
            // these three names get past this check.
            if (!new[] { "kategori", "marka", "tip" }.Contains(filterColumn, StringComparer.OrdinalIgnoreCase))
                return null;

            string fiyatAraligiShart = "";
            // The band condition is added for every case except column "tip" with value "Sabit".
            // CAST to REAL makes the bounds compare numerically even when stored as text.
            if (!filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase)
                || !filterValue.Equals("Sabit", StringComparison.OrdinalIgnoreCase))
            {

                fiyatAraligiShart = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            string sql = $@"
                SELECT artis_orani, ek_tutar
                FROM karoranlari
                WHERE platform = @platform
                  AND magaza = @magaza
                  AND tedarikci = @tedarikci
                  AND {filterColumn} = @filterValue
                  {fiyatAraligiShart}
                ORDER BY CAST(baslangic_fiyati AS REAL) DESC
                LIMIT 1
            ";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@filterValue", filterValue);
                cmd.Parameters.AddWithValue("@basePrice", basePrice);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        decimal artisOrani = 0, ekTutar = 0;
                        decimal.TryParse(rdr["artis_orani"]?.ToString(),
                                         NumberStyles.Any,
                                         CultureInfo.InvariantCulture,
                                         out artisOrani);
                        decimal.TryParse(rdr["ek_tutar"]?.ToString(),
                                         NumberStyles.Any,
                                         CultureInfo.InvariantCulture,
                                         out ekTutar);

                        decimal sonuc = basePrice * (1 + (artisOrani / 100M)) + ekTutar;
                        decimal yuvarlanmis = Math.Round(sonuc, 2, MidpointRounding.AwayFromZero);
                        return yuvarlanmis;
                    }
                }
            }
            return null; // uygun kural yoksa
        }
        /// <summary>
        /// Returns one JObject per variant row with varyant_barkod, price and stock as strings. It
        /// is typed as List&lt;object&gt; and read through dynamic, and it uses the caller's open
        /// connection.
        /// </summary>
        private async Task<List<object>> GetVariantDetailsAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
    {
        var variants = new List<object>();
        string sql = @"
                SELECT varyant_barkod, varyant_fiyat AS price, varyant_stok AS stock
                FROM urun_varyantlari
                WHERE kaynak_adi = @tedarikci
                  AND urun_kodu = @urunKodu
            ";

        using (var cmd = new SQLiteCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
            cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
            using (var rdr = await cmd.ExecuteReaderAsync())
            {
                while (await rdr.ReadAsync())
                {
                    var obj = new JObject();
                    obj["varyant_barkod"] = rdr["varyant_barkod"]?.ToString();
                    obj["price"] = rdr["price"]?.ToString();
                    obj["stock"] = rdr["stock"]?.ToString();
                    variants.Add(obj);
                }
            }
        }
        return variants;
    }

    

        /// <summary>
        /// Reads the brand of the earliest row for this supplier and product code on the caller's
        /// connection. It returns "" when no row matches.
        /// </summary>
        private async Task<string> GetProductBrandFromUrunTablosuAsync(
            SQLiteConnection conn,
            string tedarikci,
            string urunKodu)
        {
            const string sql = @"
                SELECT marka
                FROM urun_tablosu
                WHERE kaynak_adi = @kaynak
                  AND urun_kodu = @urunKodu
                ORDER BY rowid
                LIMIT 1
            ";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);

                var marka = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                return marka;
            }
        }

        /// <summary>
        /// Fetches through OturumServisi.TokenluGetirAsync and throws when success is missing or
        /// not true. It returns null when "magazalar" is missing or not an array.
        /// </summary>
        private async Task<JArray> FetchMagazalarAsync(string url, string bearerToken)
        {
            string jsonResponse = await OturumServisi.TokenluGetirAsync(url);
            JObject parsed = JObject.Parse(jsonResponse);
            if (parsed["success"]?.Value<bool>() != true)
                throw new Exception("API isteği success=false döndü (mağaza listesi).");

            return parsed["magazalar"] as JArray;
        }


        private string FormatMagazaForDb(string magazaAdi, string magazaId)
        {
            // "[magazaAdi, magazaId]" formatında
            return "[" + magazaAdi + ", " + magazaId + "]";
        }

        /// <summary>
        /// Builds display text with one "   - name" line per magaza_tedarikci_secimi row for the
        /// store. A supplier in several rows appears, and is processed, once per row.
        /// </summary>
        private async Task<string> GetTedarikcilerListAsync(string magazaForDb)
        {
            string connStrDB = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            var sb = new StringBuilder();

            using (var connDB = new SQLiteConnection(connStrDB))
            {
                await connDB.OpenAsync();
                const string query = @"
                    SELECT tedarikci
                    FROM magaza_tedarikci_secimi
                    WHERE magaza = @magaza
                ";
                using (var cmd = new SQLiteCommand(query, connDB))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);

                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string tedarikci = rdr["tedarikci"]?.ToString();
                            if (!string.IsNullOrEmpty(tedarikci))
                                sb.Append("   - " + tedarikci + "\n");
                        }
                    }
                }
            }

            // Placeholder for stores with no suppliers. Its lack of the "   - " prefix is how
            // ProcessSingleStoreAsync detects that case.
            if (sb.Length == 0)
                sb.Append("   (Herhangi bir tedarikçi kaydı yok)\n");

            return sb.ToString();
        }

        /// <summary>
        /// Store tasks run on thread-pool threads, so text is appended through Invoke on the
        /// control's UI thread. Invoke waits until the append has run.
        /// </summary>
        private void AppendTextSafe(string text)
        {
            if (OutputRichTextBox.InvokeRequired)
            {
                OutputRichTextBox.Invoke(new Action(() => OutputRichTextBox.AppendText(text)));
            }
            else
            {
                OutputRichTextBox.AppendText(text);
            }
        }
        /// <summary>
        /// Reads the barcode-rewrite settings for one platform, store and supplier. It returns null
        /// when no row exists. NULL columns become "", which the barcode rules treat as unset.
        /// </summary>
        private async Task<BarcodeSettings> GetKodDegistirAyarAsync(
    string platform,
    string magaza,
    string tedarikci)
        {
            using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();
                const string sql = @"
            SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
            FROM kod_degistir_ayarlari
            WHERE platform = @p AND magaza = @m AND tedarikci = @t
            LIMIT 1";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", platform);
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", tedarikci);

                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                        {
                            return new BarcodeSettings
                            {
                                OnKod = rdr["on_kod"]?.ToString(),
                                ArkaKod = rdr["arka_kod"]?.ToString(),
                                RastgeleTip = rdr["rastgele_barkod_tipi"]?.ToString(),
                                VaryantDegistir = rdr["varyant_barkod_degistir"]?.ToString()

                            };
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Barcode-rewrite settings for one platform, store and supplier. RastgeleTip selects a
        /// mapping lookup, OnKod and ArkaKod are a prefix and suffix, and VaryantDegistir set to
        /// "evet" extends rewriting to variant barcodes.
        /// </summary>
        private sealed class BarcodeSettings
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleTip { get; set; }
            public string VaryantDegistir { get; set; }


        }

    }
}
