/*
 * Sends stock and price data for one supplier of one İdefix store from the local SQLite product
 * table, runs a full update across every subscribed İdefix store, and builds ÇiçekSepeti store and
 * supplier menus. The stock and price routines wait on the shared _idefixUpdateLock before
 * starting and release it in finally. Each page of 100 rows gets its own connection: rows are
 * read, expanded into variants, mapped to barcodes, and then sent in batches of at most 100
 * through IdefixApiClient.StokFiyatGonderAsync, with IdxPaketAraligiMs between batches. The full
 * update fetches the subscribed stores, looks up each store's linked suppliers and passes them to
 * IdxMagazayiKarsilastirmaliGuncelleAsync. The menu builders fetch the ÇiçekSepeti stores, parse
 * the supplier text list and put supplier details in each menu item's Tag for its click handler.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.Security.Cryptography.X509Certificates;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Passes every argument unchanged to SendIdefixProductsForTedarikciAsync and returns its
        /// task without awaiting it, so any failure surfaces where the caller awaits the returned
        /// task.
        /// </summary>
        public Task TekUrunIdefixeGonderAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey,
            string urunKodu,
            List<string> batchIdToplayici,
            RichTextBox logKutusu)
            => SendIdefixProductsForTedarikciAsync(
                magazaAdi, magazaId, tedarikci,
                apiKey, apiSecretKey, urunKodu,
                batchIdToplayici, logKutusu);

        // =========================================================
        // İdefix Manuel Stok
        // urun_tablosu > variant_detaylari > kara_liste > kritik_stok
        // =========================================================
        private async Task idefix_manuel_stok_guncelleme(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey)
        {
            // The lock is taken before the try block, so the finally block releases it only after
            // it was actually acquired.
            await _idefixUpdateLock.WaitAsync();
            try
            {
                // A single client is built per run and reused for every batch sent below.
                var api = new Services.IdefixApiClient(apiKey, apiSecretKey, magazaId);
                // WAL journal mode plus a 15000 ms busy timeout lets these reads wait up to 15
                // seconds for a locked database instead of failing at once.
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                // magazaForDb is the store key used to match rows in kara_liste, the critical
                // stock lookup and the barcode lookup.
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // Kara liste (tek seferlik)
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist is read once, from its own database, before paging starts. Codes
                // are trimmed and compared without regard to case. A blacklisted product is still
                // sent, but with stock 0, so the marketplace listing is emptied rather than left
                // alone.
                using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        // The platform value is the literal 'İdefix' with a dotted capital I, so
                        // only rows stored with exactly that text are matched.
                        klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'İdefix' AND magaza = @m AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                string d = klRdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(d)) yasakliKodlar.Add(d.Trim());
                            }
                        }
                    }
                }

                // offset steps through urun_tablosu 100 rows at a time, and toplam counts only the
                // records in batches that were sent successfully.
                int offset = 0;
                bool hasMore = true;
                int toplam = 0;

                // Paging ends when a page returns fewer than 100 rows. For example, 250 rows are
                // read at offsets 0, 100 and 200, and the last page gives 50 rows. With exactly
                // 200 rows, a third query returns 0 rows and ends the loop.
                while (hasMore)
                {
                    var items = new List<JObject>();

                    // A new connection is opened for each page and closed before any batch is
                    // sent, so the database is not held open during network calls and delays.
                    using (var conn = new SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();

                        // The critical stock threshold is read for each page. The supplier name is
                        // trimmed and null becomes empty here only; the other queries use
                        // tedarikci as given.
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(
                            conn, "İdefix", magazaForDb, tedarikci?.Trim() ?? string.Empty);

                        // ORDER BY rowid keeps the page order stable, so consecutive OFFSET pages
                        // neither repeat nor skip rows while the table is unchanged between pages.
                        string sql = @"
SELECT urun_kodu, stok
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid
LIMIT " + 100 + " OFFSET " + offset;

                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                // rowCount includes rows that are skipped below, so skipped rows
                                // do not end the paging early.
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;
                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                    // A blacklisted code gets stock 0 without parsing. Otherwise
                                    // TryParse sets stok to 0 when the text is not an integer.
                                    int stok = 0;
                                    if (yasakliKodlar.Contains(urunKodu))
                                        stok = 0;
                                    else
                                        int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);

                                    // Negative stock is clamped to 0 before the threshold check.
                                    if (stok < 0) stok = 0;
                                    // Stock at or below the threshold is sent as 0. With
                                    // kritikStok 3, stock 3 becomes 0 and stock 4 stays 4. A
                                    // threshold of 0 or less turns the check off.
                                    if (kritikStok > 0 && stok <= kritikStok) stok = 0;

                                    // Variant
                                    var variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                    // When variants exist, only variant barcodes are sent, and the
                                    // parent row's own stock is not sent.
                                    if (variants != null && variants.Count > 0)
                                    {
                                        foreach (var (vUrunKodu, vStok, vFiyat) in variants)
                                        {
                                            // Codes that resolve to an empty barcode are skipped,
                                            // so nothing is sent for them. eksikseUret is false
                                            // here.
                                            string barkod = await ResolveIdefixProductCodeAsync(
                                                conn, magazaForDb, tedarikci, vUrunKodu,
                                                isVariant: true, eksikseUret: false);
                                            if (string.IsNullOrWhiteSpace(barkod)) continue;

                                            int vStokFinal = vStok;
                                            // A variant is zeroed when either its own code or its
                                            // parent's code is blacklisted.
                                            if (yasakliKodlar.Contains(vUrunKodu) || yasakliKodlar.Contains(urunKodu))
                                                vStokFinal = 0;
                                            if (vStokFinal < 0) vStokFinal = 0;
                                            // The same threshold rule applies to each variant.
                                            // With kritikStok 5, variant stock 5 becomes 0.
                                            if (kritikStok > 0 && vStokFinal <= kritikStok) vStokFinal = 0;

                                            items.Add(new JObject
                                            {
                                                ["barcode"] = barkod,
                                                ["inventoryQuantity"] = vStokFinal
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // A product without variants is sent under its own
                                        // resolved barcode with the stock computed above.
                                        string barkod = await ResolveIdefixProductCodeAsync(
                                            conn, magazaForDb, tedarikci, urunKodu,
                                            isVariant: false, eksikseUret: false);
                                        if (string.IsNullOrWhiteSpace(barkod)) continue;

                                        items.Add(new JObject
                                        {
                                            ["barcode"] = barkod,
                                            ["inventoryQuantity"] = stok
                                        });
                                    }
                                }

                                // A short page marks the last page, and the loop ends after this
                                // page's items are sent.
                                if (rowCount < 100) hasMore = false;
                            }
                        }
                    }

                    // The offset moves forward before the empty check, so a page with nothing to
                    // send is passed over instead of being read again. When hasMore is already
                    // false, continue leaves the loop.
                    offset += 100;
                    if (items.Count == 0) continue;

                    // One page can yield more than 100 items because each row may expand into
                    // several variants. For example, 130 items are sent as two batches of 100 and
                    // 30.
                    foreach (var chunk in SplitJObjectList(items, 100))
                    {
                        var batch = new JArray();
                        foreach (var j in chunk) batch.Add(j);
                        // A failed batch is logged and dropped. Later batches still go out, and
                        // toplam does not count the failed one.
                        try
                        {
                            await api.StokFiyatGonderAsync(batch, System.Threading.CancellationToken.None);
                            toplam += chunk.Count;
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[IDX-STOK] {magazaAdi}/{tedarikci} → {chunk.Count} kayıt gönderildi.\n");
                        }
                        catch (Exception ex)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[IDX-STOK][ERR] {ex.Message}\n");
                        }
                        // The pause follows every batch, whether it succeeded or failed.
                        await Task.Delay(IdxPaketAraligiMs);
                    }
                }

                // Reports the total of records that were successfully sent across all pages.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[IDX-STOK] Tamamlandı. Toplam gönderilen kayıt: " + toplam + "\n");
            }
            catch (Exception ex)
            {
                // An error outside a batch send, such as a database failure, ends the whole run.
                // Batches already sent are not undone.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[IDX-STOK][ERR] " + ex.Message + "\n");
            }
            finally
            {
                // Releasing in finally frees the shared lock even after an error, so later stock
                // or price runs are not blocked.
                _idefixUpdateLock.Release();
            }
        }

        // =========================================================
        // İdefix Manuel Fiyat
        // =========================================================
        private async Task idefix_manuel_fiyat_guncelleme(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey)
        {
            // Uses the same lock as the stock routine, so a price run and a stock run wait on one
            // another.
            await _idefixUpdateLock.WaitAsync();
            try
            {
                // The client, connection string and store key are set up the same way as in the
                // stock routine.
                var api = new Services.IdefixApiClient(apiKey, apiSecretKey, magazaId);
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // Paging follows the stock routine: pages of 100 in rowid order, ending on a short
                // page.
                int offset = 0;
                bool hasMore = true;
                int toplam = 0;

                while (hasMore)
                {
                    var items = new List<JObject>();

                    // A new connection for each page, closed before the batches for that page are
                    // sent.
                    using (var conn = new SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();

                        string sql = @"
SELECT urun_kodu, fiyat, piyasa_fiyati, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid
LIMIT " + 100 + " OFFSET " + offset;

                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;
                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                    // The category path is the key for the first price rule lookup
                                    // below, and a missing path becomes an empty string.
                                    string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                    // Invariant culture reads '.' as the decimal separator, so
                                    // "149.90" parses to 149.90. Text that does not parse becomes
                                    // 0, and such a product is later skipped.
                                    decimal fiyat = decimal.TryParse(
                                        rdr["fiyat"]?.ToString() ?? "0",
                                        System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture, out var f0) ? f0 : 0m;

                                    // The brand is read for each row because it is the key for the
                                    // second rule lookup.
                                    string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                    var variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                    if (variants != null && variants.Count > 0)
                                    {
                                        // Only each variant's code and price string are used here.
                                        // The variant stock is ignored.
                                        foreach (var (vUrunKodu, _, vFiyatStr) in variants)
                                        {
                                            decimal vBase = decimal.TryParse(
                                                vFiyatStr ?? "0",
                                                System.Globalization.NumberStyles.Any,
                                                System.Globalization.CultureInfo.InvariantCulture, out var vf) ? vf : 0m;
                                            // A variant whose price is missing, does not parse or
                                            // is not positive is not sent.
                                            if (vBase <= 0) continue;

                                            // Price rules are tried in order: category path, then
                                            // brand, then type "Aralıklı", then type "Sabit". The
                                            // first non-null result wins.
                                            decimal? adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                "kategori", kategoriYolu, vBase);
                                            if (!adj.HasValue)
                                                adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                    "marka", urunMarka, vBase);
                                            if (!adj.HasValue)
                                                adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                    "tip", "Aralıklı", vBase);
                                            if (!adj.HasValue)
                                                adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                    "tip", "Sabit", vBase);
                                            // A variant with no matching rule is not sent at all,
                                            // so its marketplace price stays unchanged.
                                            if (!adj.HasValue) continue;

                                            // The barcode is looked up only after a price rule has
                                            // matched, which saves lookups for items that would be
                                            // skipped anyway.
                                            string barkod = await ResolveIdefixProductCodeAsync(
                                                conn, magazaForDb, tedarikci, vUrunKodu,
                                                isVariant: true, eksikseUret: false);
                                            if (string.IsNullOrWhiteSpace(barkod)) continue;

                                            // price and comparePrice are both set to the same
                                            // adjusted value.
                                            items.Add(new JObject
                                            {
                                                ["barcode"] = barkod,
                                                ["price"] = adj.Value,
                                                ["comparePrice"] = adj.Value
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // The parent row's own price is used only when the product
                                        // has no variants. A price that is not positive skips the
                                        // row.
                                        if (fiyat <= 0) continue;

                                        // The same four-step rule order as for variants, applied
                                        // to the parent price.
                                        decimal? adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                            "kategori", kategoriYolu, fiyat);
                                        if (!adj.HasValue)
                                            adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                "marka", urunMarka, fiyat);
                                        if (!adj.HasValue)
                                            adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                "tip", "Aralıklı", fiyat);
                                        if (!adj.HasValue)
                                            adj = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci,
                                                "tip", "Sabit", fiyat);
                                        if (!adj.HasValue) continue;

                                        string barkod = await ResolveIdefixProductCodeAsync(
                                            conn, magazaForDb, tedarikci, urunKodu,
                                            isVariant: false, eksikseUret: false);
                                        // No barcode means nothing is sent for this product.
                                        if (string.IsNullOrWhiteSpace(barkod)) continue;

                                        items.Add(new JObject
                                        {
                                            ["barcode"] = barkod,
                                            ["price"] = adj.Value,
                                            ["comparePrice"] = adj.Value
                                        });
                                    }
                                }

                                // A short page ends the paging after its items are sent.
                                if (rowCount < 100) hasMore = false;
                            }
                        }
                    }

                    // The offset moves forward even when nothing on the page qualified, which
                    // prevents reading the same page again.
                    offset += 100;
                    if (items.Count == 0) continue;

                    // Batches of at most 100, each followed by the IdxPaketAraligiMs pause.
                    foreach (var chunk in SplitJObjectList(items, 100))
                    {
                        var batch = new JArray();
                        foreach (var j in chunk) batch.Add(j);
                        try
                        {
                            // A failed batch is logged and dropped, and toplam counts only
                            // successful batches.
                            await api.StokFiyatGonderAsync(batch, System.Threading.CancellationToken.None);
                            toplam += chunk.Count;
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[IDX-FIYAT] {magazaAdi}/{tedarikci} → {chunk.Count} kayıt gönderildi.\n");
                        }
                        catch (Exception ex)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                $"[IDX-FIYAT][ERR] {ex.Message}\n");
                        }
                        await Task.Delay(IdxPaketAraligiMs);
                    }
                }

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[IDX-FIYAT] Tamamlandı. Toplam gönderilen kayıt: " + toplam + "\n");
            }
            catch (Exception ex)
            {
                // An error outside a batch send ends the run. The finally block still releases the
                // lock.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[IDX-FIYAT][ERR] " + ex.Message + "\n");
            }
            finally
            {
                _idefixUpdateLock.Release();
            }
        }

        /// <summary>
        /// Splits the list into consecutive slices of at most boyut items and keeps their order.
        /// 250 items with boyut 100 give slices of 100, 100 and 50. An empty list gives no slices.
        /// boyut is expected to be positive.
        /// </summary>
        private static List<List<JObject>> SplitJObjectList(List<JObject> kaynak, int boyut)
        {
            var sonuc = new List<List<JObject>>();
            for (int i = 0; i < kaynak.Count; i += boyut)
                sonuc.Add(kaynak.GetRange(i, Math.Min(boyut, kaynak.Count - i)));
            return sonuc;
        }
        // =========================================================
        //    İdefix Tam Stok + Fiyat + Varyant Güncelleme (TOPLU)
        //    - Tedarikçi filtresi UYGULANMAZ (hepsi)
        //    - Aboneliği devam eden tüm mağazalar + tüm bağlı tedarikçiler
        // =========================================================
        private async Task IdefixTamStokFiyatGuncellemeAsync()
        {
            // Runs over every subscribed İdefix store and every supplier linked to each one, with
            // no supplier filter.
            JArray magazalar;
            try
            {
                // If the store list cannot be fetched, the error is logged and the whole run stops
                // before any store is touched.
                magazalar = await FetchMagazalarAsync(
                    "https://www.magaza-servisi.example/opencart_pazaryeri_entegrasyonu/idefix/idefix_aboneligi_bitmemis_magazalar.php",
                    GlobalSettings.Token);
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[İDEFİX][TAM][ERR] Mağaza listesi alınamadı: " + ex.Message + "\n");
                return;
            }

            // A null or empty store list is logged, and nothing else happens.
            if (magazalar == null || magazalar.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[İDEFİX][TAM] Aboneliği devam eden mağaza bulunamadı.\n");
                return;
            }

            // Stores are processed one after another. An error in one store is logged and does not
            // stop the others.
            foreach (var magaza in magazalar)
            {
                string magazaAdi     = magaza["magaza_adi"]?.ToString();
                string magazaId      = magaza["magaza_id"]?.ToString();
                string apiKey        = magaza["api_key"]?.ToString();
                string apiSecretKey  = magaza["api_secret_key"]?.ToString();

                // All four fields must be present. A store missing any of them is logged and
                // skipped.
                if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) ||
                    string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[İDEFİX][TAM] Eksik mağaza bilgisi, atlandı: {magazaAdi} (ID={magazaId})\n");
                    continue;
                }

                // Mağazaya bağlı TÜM tedarikçileri al (filtre yok)
                string magazaAdiDb = FormatMagazaForDb(magazaAdi, magazaId);
                // Suppliers are looked up by the formatted store key. A store with no linked
                // supplier is skipped.
                var tedarikciler = await PlatformMagazaTedarikcileriAsync("İdefix", magazaAdiDb);
                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[İDEFİX][TAM] {magazaAdi} → bağlı tedarikçi yok, atlandı.\n");
                    continue;
                }

                // Karşılaştırmalı güncelleme
                try
                {
                    // KarsilastirmaTuru.Hepsi asks the comparison routine to cover every kind of
                    // comparison for all of this store's suppliers.
                    await IdxMagazayiKarsilastirmaliGuncelleAsync(
                        magazaAdi, magazaId, apiKey, apiSecretKey,
                        tedarikciler,
                        KarsilastirmaTuru.Hepsi);
                }
                catch (Exception ex)
                {
                    // The error text is passed through GunlukMaskesi.Maskele before it is written
                    // to the log box.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[İDEFİX][TAM][ERR] {magazaAdi}: " + Services.GunlukMaskesi.Maskele(ex.Message) + "\n");
                }
            }
        }

        /// <summary>
        /// ÇiçekSepeti — Action menüsünde aktif mağazaları + tedarikçileri listele (sadece ÇS olanlar)
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadCiceksepetiMagazalarAndTedarikcilerAsync()
        {
            // Builds one menu item per active ÇiçekSepeti store, each with one clickable child
            // item per linked supplier.
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();

            string magazalarApiUrl = "https://www.magaza-servisi.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/ciceksepeti_aboneligi_bitmemis_magazalar.php";
            string token           = GlobalSettings.Token;
            JArray magazalar       = null;
            try
            {
                // Any fetch error is swallowed without logging and gives an empty menu list.
                magazalar = await FetchMagazalarAsync(magazalarApiUrl, token);
            }
            catch
            {
                return itemsToAdd;
            }

            // No stores also gives an empty list.
            if (magazalar == null || magazalar.Count == 0)
            {
                return itemsToAdd;
            }

            foreach (var magaza in magazalar)
            {
                // These fields are not checked here. A store with a missing name or id still gets
                // a menu item, with the missing parts shown empty.
                string magazaAdi = magaza["magaza_adi"]?.ToString();
                string magazaId  = magaza["magaza_id"]?.ToString();
                string apiKey    = magaza["api_key"]?.ToString();
                string magazaAdiForDb = FormatMagazaForDb(magazaAdi, magazaId);

                string magazaText = $"Mağaza: {magazaAdi} (ID={magazaId})";
                ToolStripMenuItem magazaItem = new ToolStripMenuItem(magazaText);

                // The supplier list arrives as text. Only lines that start with three spaces, a
                // dash and a space are supplier lines. Substring(5) strips that prefix, so "   -
                // ABC" becomes "ABC". All other lines are ignored.
                string tedarikciData = await GetTedarikcilerListAsync(magazaAdiForDb);
                string[] tedarikciLines = tedarikciData.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool hasTedarikci = false;
                for (int j = 0; j < tedarikciLines.Length; j++)
                {
                    string line = tedarikciLines[j];
                    if (line.StartsWith("   - "))
                    {
                        hasTedarikci = true;
                        string tedarikciAdi = line.Substring(5).Trim();

                        // This anonymous object goes into the item's Tag and carries the platform,
                        // store and supplier details for the click handler.
                        var dalTedarikci = new
                        {
                            PlatformAdi = "ÇiçekSepeti",
                            MagazaAdi   = magazaAdi,
                            MagazaId    = magazaId,
                            Tedarikci   = tedarikciAdi,
                            ApiKey      = apiKey
                        };
                        ToolStripMenuItem tedarikciItem = new ToolStripMenuItem($"Tedarikçi: {tedarikciAdi}");
                        tedarikciItem.Tag = dalTedarikci;
                        // Only supplier items get a click handler. Store items serve as submenus.
                        tedarikciItem.Click += CiceksepetiTedarikciItem_Click;
                        magazaItem.DropDownItems.Add(tedarikciItem);
                    }
                }

                // A store with no supplier lines gets a placeholder entry with no click handler,
                // so its submenu is not empty.
                if (!hasTedarikci)
                {
                    ToolStripMenuItem noTed = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(noTed);
                }

                // Every store is added, whether or not it has suppliers.
                itemsToAdd.Add(magazaItem);
            }

            return itemsToAdd;
        }

        /// <summary>
        /// ÇiçekSepeti — Manuel stok/fiyat güncelleme menüsü
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadCiceksepetiMagazalarAndTedarikciler_ManualUpdateAsync()
        {
            // Builds the same store and supplier tree, but each supplier opens a submenu with
            // separate manual stock and price actions.
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();
            string magazalarApiUrl = "https://www.magaza-servisi.example/opencart_pazaryeri_entegrasyonu/ciceksepeti/ciceksepeti_aboneligi_bitmemis_magazalar.php";
            string token = GlobalSettings.Token;
            JArray magazalar = null;
            try
            {
                // A fetch error gives an empty list without logging.
                magazalar = await FetchMagazalarAsync(magazalarApiUrl, token);
            }
            catch
            {
                return itemsToAdd;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                return itemsToAdd;
            }

            foreach (var magaza in magazalar)
            {
                string magazaAdi = magaza["magaza_adi"]?.ToString();
                string magazaId = magaza["magaza_id"]?.ToString();
                string apiKey = magaza["api_key"]?.ToString();
                string magazaAdiForDb = FormatMagazaForDb(magazaAdi, magazaId);

                string magazaText = "Mağaza: " + magazaAdi + " (ID=" + magazaId + ")";
                ToolStripMenuItem magazaItem = new ToolStripMenuItem(magazaText);

                // The supplier text is parsed exactly as in the action menu above: lines starting
                // with "   - " are suppliers.
                string tedarikciData = await GetTedarikcilerListAsync(magazaAdiForDb);
                string[] tedarikciLines = tedarikciData.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool hasTedarikci = false;
                for (int j = 0; j < tedarikciLines.Length; j++)
                {
                    string line = tedarikciLines[j];
                    if (line.StartsWith("   - "))
                    {
                        hasTedarikci = true;
                        string tedarikciAdi = line.Substring(5).Trim();

                        // The stock and price items below share this one Tag object.
                        var dalTedarikci = new
                        {
                            PlatformAdi = "ÇiçekSepeti",
                            MagazaAdi   = magazaAdi,
                            MagazaId    = magazaId,
                            Tedarikci   = tedarikciAdi,
                            ApiKey      = apiKey
                        };
                        ToolStripMenuItem tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);

                        ToolStripMenuItem stokMenu = new ToolStripMenuItem("Stok Güncelle (Manuel)");
                        stokMenu.Tag = dalTedarikci;
                        // The stock entry runs CiceksepetiManuelStok_Click with the supplier
                        // details from its Tag.
                        stokMenu.Click += CiceksepetiManuelStok_Click;

                        ToolStripMenuItem fiyatMenu = new ToolStripMenuItem("Fiyat Güncelle (Manuel)");
                        fiyatMenu.Tag = dalTedarikci;
                        // The price entry runs CiceksepetiManuelFiyat_Click with the same details.
                        fiyatMenu.Click += CiceksepetiManuelFiyat_Click;

                        tedarikciItem.DropDownItems.Add(stokMenu);
                        tedarikciItem.DropDownItems.Add(fiyatMenu);
                        magazaItem.DropDownItems.Add(tedarikciItem);
                    }
                }

                // A store with no suppliers gets a placeholder entry with no click handler.
                if (!hasTedarikci)
                {
                    ToolStripMenuItem noTed = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(noTed);
                }

                itemsToAdd.Add(magazaItem);
            }

            // Returns the store items, possibly none, for the caller to place in its menu.
            return itemsToAdd;
        }
    }
}
