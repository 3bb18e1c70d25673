/*
 * Sends stock counts and prices for one Pazarama store and supplier from the local SQLite product
 * table to Pazarama's update endpoints, and builds the store and supplier menu that starts these
 * runs. Both flows take a semaphore keyed by API key, page through urun_tablosu 1000 rows at a
 * time in rowid order, turn each product or variant into a Pazarama product code through
 * ResolvePazaramaProductCodeAsync, and post the collected items as JSON chunks. Every post goes
 * through PostJsonWithRetryAsync, which retries 429s and exceptions and shares a next-allowed time
 * with WaitIfRateLimitedAsync and PushRateLimitDelay, so a throttle seen by one request delays
 * later ones. A 401 gets one token refresh and resend; a 401 or 403 after that ends the run for
 * that store. The file also opens a single Trendyol archive/delete window.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // ==== Pazarama Stok Akışı ====
        private async Task pazarama_manuel_stok_guncelleme(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey)
        {
            // Aynı API Key ile çalışan Pazarama akışları çakışmasın diye
            // satıcı kilidi alınır; bütün işlem kilit tutulurken yapılır.
            System.Threading.SemaphoreSlim saticiKilidi = PazaramaSaticiKilidi(apiKey);
            // The stock run builds the full stock list for one store and supplier and sends it in
            // chunks. Unlike the price flow, it does not check its arguments. It returns early
            // when a token cannot be fetched or the store answers 401/403, and the finally block
            // still releases the semaphore on those paths.
            bool lockHeld = false;
            await saticiKilidi.WaitAsync();
            lockHeld = true;
            try
            {
                // The connection string asks for WAL journaling and a 15000 ms busy timeout. The
                // same string is reused to open a fresh connection for every page.
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                // Every lookup below (blacklist, critical stock, code settings) uses this one
                // formatted value. Rows in those tables must therefore be stored in the form
                // FormatMagazaForDb returns.
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // kara_liste.sqlite => urunleri kontrol et
                HashSet<string> yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist is read once, before paging starts, into a case-insensitive set of
                // trimmed codes, with blank codes dropped. A blacklisted product is still sent,
                // with stock 0, rather than left out of the update.
                using (var klConn = new System.Data.SQLite.SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        // Only rows for platform 'Pazarama' and this exact store and supplier
                        // count. The supplier is bound untrimmed here, while the critical-stock
                        // lookup below trims it.
                        klCmd.CommandText =
                @"SELECT urun_kodu 
                                      FROM kara_liste 
                                      WHERE platform = 'Pazarama' 
                                        AND magaza = @m 
                                        AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                string d = klRdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(d))
                                {
                                    yasakliKodlar.Add(d.Trim());
                                }
                            }
                        }
                    }
                }
                // offset grows by 1000 after each page whether or not anything was sent. Paging
                // stops once a page returns fewer than 1000 rows, so a supplier with exactly 2000
                // rows needs a third, empty query to finish.
                int offset = 0;
                bool hasMore = true;

                while (hasMore)
                {
                    // items is rebuilt for each page, so each page's updates are posted before the
                    // next page is read.
                    List<object> items = new List<object>();

                    // The connection is opened per page and disposed before any HTTP call, so no
                    // database connection stays open during network waits or backoff delays.
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();
                        // The critical-stock threshold is read again for each page. A value of 0
                        // or below turns the threshold check off.
                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Pazarama", magazaForDb, tedarikci?.Trim() ?? string.Empty);

                        // Page size and offset are written into the SQL text as integers, while
                        // the supplier is bound as a parameter. ORDER BY rowid gives LIMIT/OFFSET
                        // a fixed order to page through.
                        string sqlt = "\nSELECT urun_kodu, stok\nFROM urun_tablosu\nWHERE kaynak_adi = @kaynak\nORDER BY rowid\nLIMIT " + 1000.ToString() + " OFFSET " + offset.ToString();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(sqlt, conn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    // rowCount counts every row read, including rows with a blank
                                    // code, because it alone decides whether another page follows.
                                    rowCount++;
                                    // Codes are trimmed before the blacklist check and code
                                    // resolution, matching the trimmed entries held in
                                    // yasakliKodlar.
                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    int stok = 0;
                                    if (!string.IsNullOrWhiteSpace(urunKodu))
                                    {
                                        // yasakli liste => stok=0
                                        if (yasakliKodlar.Contains(urunKodu))
                                        {
                                            stok = 0;
                                        }
                                        else
                                        {
                                            // If stok is empty or not an integer (for example
                                            // "1.5"), TryParse fails and leaves stok at 0, so the
                                            // product is sent with zero stock.
                                            int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);
                                        }

                                        if (stok < 0)
                                        {
                                            stok = 0;
                                        }

                                        // Kritik Stok (per mağaza+tedarikçi): mevcut stok <= eşik ise Pazarama'ya 0 gidecek
                                        if (kritikStok > 0 && stok <= kritikStok)
                                        {
                                            // Example: with kritikStok 5, a stock of 5 is sent as
                                            // 0 and a stock of 6 is sent as 6.
                                            stok = 0;
                                        }

                                        // When the product has variants, only the variants are
                                        // sent and the parent's own stok value is not used. When
                                        // it has none, the parent code is sent with stok.
                                        List<(string Code, int Stock, string VarPrice)> variants =
                                            await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                                        if (variants != null && variants.Count > 0)
                                        {
                                            foreach (var va in variants)
                                            {
                                                // Each variant code is resolved separately. A
                                                // variant whose resolved code is blank is left out
                                                // of the update.
                                                string pzCode = await ResolvePazaramaProductCodeAsync(
                                                    conn, magazaForDb, tedarikci, va.Code, isVariant: true);
                                                if (string.IsNullOrWhiteSpace(pzCode)) continue;

                                                // Variant stock follows the same three rules as the
                                                // parent, plus one more: a blacklisted parent forces
                                                // all of its variants to 0. Example: parent on the
                                                // blacklist and variant stock 12 gives 0.
                                                int variantStok = va.Stock;

                                                if (yasakliKodlar.Contains(va.Code) || yasakliKodlar.Contains(urunKodu))
                                                    variantStok = 0;
                                                if (variantStok < 0)
                                                    variantStok = 0;
                                                if (kritikStok > 0 && variantStok <= kritikStok)
                                                    variantStok = 0;

                                                // Json.NET serializes these anonymous objects with
                                                // their property names, giving items of the form
                                                // productCode/stockCount in the request body.
                                                items.Add(new { productCode = pzCode, stockCount = variantStok });
                                            }
                                        }
                                        else
                                        {
                                            string pzCode = await ResolvePazaramaProductCodeAsync(
                                                conn, magazaForDb, tedarikci, urunKodu, isVariant: false);
                                            // A parent whose code resolves to blank is dropped
                                            // without a log line.
                                            if (!string.IsNullOrWhiteSpace(pzCode))
                                            {
                                                items.Add(new { productCode = pzCode, stockCount = stok });
                                            }
                                        }
                                    }
                                }
                                // hasMore is cleared inside the reader block, but this page's
                                // items are still sent before the while condition is tested again.
                                if (rowCount < 1000) hasMore = false;
                            }
                        }
                    }
                    offset += 1000;

                    if (items.Count == 0)
                    {
                        // A page that yields nothing to send moves straight to the next page, or
                        // ends the loop if hasMore is already false.
                        continue;
                    }

                    // Items can outnumber rows because each variant adds its own entry. The list
                    // is therefore passed to SplitList with a size of 1000, and each resulting
                    // list becomes one request body.
                    List<List<object>> chunks = SplitList(items, 1000);
                    foreach (List<object> chunk in chunks)
                    {
                        var bodyObj = new { items = chunk };
                        // The body is serialized once per chunk, so the same JSON string can be
                        // resent after a token refresh.
                        string json = JsonConvert.SerializeObject(bodyObj);

                        // token al
                        string accessToken;
                        try
                        {
                            // A token is requested for every chunk. Any failure ends the whole run
                            // for this store, and the finally block still releases the semaphore.
                            accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
                        }
                        catch (Exception exT)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-STOK] Token alınamadı (API Pasif/Yanlış): {exT.Message}. Mağaza atlanıyor!\n");
                            return;
                        }

                        // gönder (429 ise exponential backoff, 401 ise token invalidate + tek seferlik retry)
                        var resTuple = await TrySendUpdateStockToPazaramaAsync(accessToken, json); // (bool success, int status, string body)

                        // Item2 is the HTTP status code. A 401 here calls Invalidate for this key
                        // pair, fetches a new token and resends the same JSON exactly once. The
                        // resend's result replaces resTuple.
                        if (resTuple.Item2 == 401)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-STOK] 401 alındı, token yenileniyor ve aynı chunk tekrar gönderiliyor...\n");
                            PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);
                            try
                            {
                                accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
                            }
                            catch (Exception exTok)
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-STOK] Token yenilenemedi: {exTok.Message}. Mağaza atlanıyor!\n");
                                return;
                            }
                            resTuple = await TrySendUpdateStockToPazaramaAsync(accessToken, json);
                        }

                        // A 401 after the resend, or a 403 at any point, stops the run and skips
                        // the remaining chunks and pages. Other statuses, including 5xx and a 429
                        // that outlasted the retries, are only logged, and the next chunk is sent.
                        if (resTuple.Item2 == 401 || resTuple.Item2 == 403)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-STOK][İPTAL] Mağaza API'si pasif veya yetkisiz! Kalan paketler atlanarak işlem sonlandırılıyor.\n");
                            return; // API'si pasif olan mağazanın geri kalanını atla
                        }

                        // The response body is cut to at most 400 characters for the
                        // log.
                        string logLine =
                            $"[PZ-STOK] {magazaAdi}/{tedarikci} → HTTP {resTuple.Item2} Body: {(string.IsNullOrEmpty(resTuple.Item3) ? "" : resTuple.Item3.Substring(0, Math.Min(400, resTuple.Item3.Length)))}\n";
                        UIThreadHelper.AppendTextSafe(richTextBox1, logLine);

                        // paket aralığı
                        await Task.Delay(PzPaketAraligiMs);
                    }
                }
            }
            finally
            {
                // This runs on every exit path, including the early returns above, so the next
                // flow waiting on this API key can start.
                if (lockHeld) saticiKilidi.Release();
            }
        }

        // 1) random barkod tipi => newCode
        // OR
        // 2) prefix/suffix => newCode
        // OR
        // hiçbiri yoksa originalCode
        private async Task<string> ResolvePazaramaProductCodeAsync(
            SQLiteConnection conn,
            string magazaForDb,
            string tedarikci,
            string originalCode,
            bool isVariant
        )
        {
            // Returns an empty string for a blank code. Every caller treats an empty result as "do
            // not send this item".
            if (string.IsNullOrWhiteSpace(originalCode)) return "";

            string code = originalCode.Trim();

            // The code-change settings are looked up for this store and supplier on every call,
            // that is once per product or variant. With no settings, the trimmed code, cut to 100
            // characters, is used unchanged.
            var ayar = await GetPazaramaKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
            if (ayar == null)
            {
                return TruncateCode(code);
            }

            // When a random barcode type is set, it takes priority, and prefix and suffix are
            // ignored even if they are filled in.
            bool randomTip = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
            bool hasOnKod = !string.IsNullOrWhiteSpace(ayar.OnKod);
            bool hasArkaKod = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

            if (!isVariant)
            {
                // Ana ürün kodu
                if (randomTip)
                {
                    // If no generated code comes back for this product, the original code is kept
                    // as it is, without prefix or suffix.
                    string rnd = await GetPazaramaYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                    if (!string.IsNullOrWhiteSpace(rnd))
                    {
                        code = rnd.Trim();
                    }
                }
                else if (hasOnKod || hasArkaKod)
                {
                    // Example: OnKod 'PZ-', ArkaKod '-01' and code 'ABC123' give 'PZ-ABC123-01'.
                    // Only non-blank parts are added, and they are added without trimming.
                    code = (hasOnKod ? ayar.OnKod : "") + code + (hasArkaKod ? ayar.ArkaKod : "");
                }
                return TruncateCode(code);
            }

            // Varyant işlemi
            bool varyantBarkodDegistir = !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir) && ayar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

            // Variant codes change only when VaryantBarkodDegistir is 'evet' in any letter case.
            // The value is not trimmed, so ' evet' counts as no. Otherwise the variant code goes
            // out as it is.
            if (!varyantBarkodDegistir)
            {
                return TruncateCode(code);
            }

            // Evet ise:
            if (!randomTip && (hasOnKod || hasArkaKod))
            {
                // The prefix/suffix path applies only without a random type, so variants follow
                // the same priority as main products.
                code = (hasOnKod ? ayar.OnKod : "") + code + (hasArkaKod ? ayar.ArkaKod : "");
                return TruncateCode(code);
            }

            // If neither a random type nor a prefix/suffix is set, this block is skipped and the
            // trimmed variant code is returned.
            if (randomTip)
            {
                string rnd = await GetPazaramaYeniUrunKoduAsync(magazaForDb, code, tedarikci);
                if (!string.IsNullOrWhiteSpace(rnd))
                {
                    code = rnd.Trim();
                }
            }

            return TruncateCode(code);
        }

        /// <summary>
        /// Returns an empty string for null or whitespace; otherwise it returns the trimmed code
        /// cut to its first 100 characters. Example: a 120-character code keeps characters 1 to
        /// 100.
        /// </summary>
        private static string TruncateCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            code = code.Trim();
            if (code.Length <= 100) return code;
            return code.Substring(0, 100);
        }

        // ==== Pazarama Fiyat Akışı ====
        private async Task pazarama_manuel_fiyat_guncelleme(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey)
        {
            // The price run pages and sends in the same way as the stock flow, but for prices. It
            // logs a start line and checks that all five arguments are non-blank before taking the
            // semaphore. It ends with a summary of rows read, items prepared, chunks built and
            // items sent.
            UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-FIYAT] Fiyat güncelleme akışı başladı (DB okunuyor)...\n");

            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) ||
                string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(apiKey) ||
                string.IsNullOrWhiteSpace(apiSecretKey))
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ-FIYAT] Eksik parametre.\n");
                return;
            }

            // Aynı API Key ile çalışan tüm Pazarama akışlarının aynı anda çalışmasını engellemek için seri kilit al.
            var saticiKilidi = PazaramaSaticiKilidi(apiKey);
            bool lockHeld = false;
            await saticiKilidi.WaitAsync();
            lockHeld = true;
            try
            {
                string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // batchSize is both the SQL page size and the end-of-data test below. The separate
                // 1000 passed to SplitList limits the request size.
                int batchSize = 1000;
                int offset = 0;
                bool hasMore = true;

                // Akış özeti — sessiz başarısızlıkları görünür kılmak için
                int toplamOkunan = 0;
                int toplamHazirlanan = 0;
                int toplamChunk = 0;
                // toplamGonderilen grows only by chunks whose request returned a success status. A
                // gap between hazirlanan and gonderilen therefore points to rejected or failed
                // chunks.
                int toplamGonderilen = 0;

                while (hasMore)
                {
                    List<object> items = new List<object>();
                    // rowCount is reset per page and counts blank-code rows too, because it
                    // decides whether another page is read.
                    int rowCount = 0;

                    using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();

                        string sqlt = "\nSELECT urun_kodu, fiyat, piyasa_fiyati, kategori_yolu\nFROM urun_tablosu\nWHERE kaynak_adi = @kaynak\nORDER BY rowid\nLIMIT " + batchSize.ToString() + " OFFSET " + offset.ToString();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(sqlt, conn))
                        {
                            cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                            using (var rdr = await cmd.ExecuteReaderAsync())
                            {
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;
                                    toplamOkunan++;
                                    string urunKodu = (rdr["urun_kodu"]?.ToString() ?? "").Trim();
                                    string kategoriYolu = (rdr["kategori_yolu"]?.ToString() ?? "").Trim();
                                    if (!string.IsNullOrWhiteSpace(urunKodu))
                                    {
                                        // PzKOndalikOku turns the raw column values into decimals:
                                        // fiyat becomes the sale price and piyasa_fiyati the list
                                        // price.
                                        decimal sale = PzKOndalikOku(rdr["fiyat"]);
                                        decimal list = PzKOndalikOku(rdr["piyasa_fiyati"]);

                                        // Marka bilgisini urun_tablosu'ndan ara
                                        string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                        // With variants, the parent's own price is not sent. Each
                                        // variant is priced from its VarPrice, and the loop then
                                        // continues with the next row.
                                        List<(string Code, int Stock, string VarPrice)> variants =
                                            await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                                        if (variants != null && variants.Count > 0)
                                        {
                                            for (int i = 0; i < variants.Count; i++)
                                            {
                                                var v = variants[i];
                                                decimal vSale = PzKOndalikOku(v.VarPrice);

                                                // A variant whose price parses to 0 or less is
                                                // skipped before any filter is tried.
                                                if (vSale <= 0m)
                                                {
                                                    continue;
                                                }

                                                // Kategori / marka / tip filtreleri varyant için de uygulanır
                                                decimal? adjV = await GetAdjustedPriceAsync(
                                                    conn,
                                                    "Pazarama",
                                                    magazaForDb,
                                                    tedarikci,
                                                    "kategori",
                                                    kategoriYolu,
                                                    vSale
                                                );
                                                // Filters are tried in the order category, brand,
                                                // 'Aralıklı' type, 'Sabit' type, and the first one
                                                // that returns a value sets the price. The category
                                                // path and brand used are the parent row's.
                                                if (!adjV.HasValue)
                                                {
                                                    adjV = await GetAdjustedPriceAsync(
                                                        conn,
                                                        "Pazarama",
                                                        magazaForDb,
                                                        tedarikci,
                                                        "marka",
                                                        urunMarka,
                                                        vSale
                                                    );
                                                }
                                                if (!adjV.HasValue)
                                                {
                                                    adjV = await GetAdjustedPriceAsync(
                                                        conn,
                                                        "Pazarama",
                                                        magazaForDb,
                                                        tedarikci,
                                                        "tip",
                                                        "Aralıklı",
                                                        vSale
                                                    );
                                                }
                                                if (!adjV.HasValue)
                                                {
                                                    adjV = await GetAdjustedPriceAsync(
                                                        conn,
                                                        "Pazarama",
                                                        magazaForDb,
                                                        tedarikci,
                                                        "tip",
                                                        "Sabit",
                                                        vSale
                                                    );
                                                }

                                                // A variant that matches none of the four filters is
                                                // left out of the update.
                                                if (!adjV.HasValue)
                                                {
                                                    continue;
                                                }

                                                decimal finalSaleVar = adjV.Value;
                                                // Varyantta isVariant ayarına göre varyant kodu üret
                                                string pzVarCode = await ResolvePazaramaProductCodeAsync(
                                                    conn,
                                                    magazaForDb,
                                                    tedarikci,
                                                    v.Code,
                                                    isVariant: true
                                                );
                                                // A variant whose resolved code is blank is skipped,
                                                // so it does not count toward toplamHazirlanan.
                                                if (string.IsNullOrWhiteSpace(pzVarCode))
                                                {
                                                    continue;
                                                }

                                                // Variants are sent with listPrice equal to
                                                // salePrice, both set to the adjusted variant price.
                                                // The parent's piyasa_fiyati is not used for them.
                                                items.Add(new
                                                {
                                                    productCode = pzVarCode,
                                                    listPrice = finalSaleVar,
                                                    salePrice = finalSaleVar
                                                });
                                                toplamHazirlanan++;
                                            }
                                            // This keeps the parent row from also being sent when
                                            // it has variants.
                                            continue;
                                        }

                                        // A parent without variants needs a positive sale price,
                                        // and a list price below it is raised first. Example:
                                        // fiyat 100 and piyasa_fiyati 90 give list 100.
                                        if (sale <= 0) continue;
                                        if (list < sale) list = sale;

                                        // Fiyat filtreleme: Kategori -> Marka -> Aralıklı -> Sabit
                                        decimal? adjusted = await GetAdjustedPriceAsync(
                                            conn,
                                            "Pazarama",
                                            magazaForDb,
                                            tedarikci,
                                            "kategori",
                                            kategoriYolu,
                                            sale
                                        );

                                        if (!adjusted.HasValue)
                                        {
                                            adjusted = await GetAdjustedPriceAsync(
                                                conn,
                                                "Pazarama",
                                                magazaForDb,
                                                tedarikci,
                                                "marka",
                                                urunMarka,
                                                sale
                                            );
                                        }

                                        if (!adjusted.HasValue)
                                        {
                                            adjusted = await GetAdjustedPriceAsync(
                                                conn,
                                                "Pazarama",
                                                magazaForDb,
                                                tedarikci,
                                                "tip",
                                                "Aralıklı",
                                                sale
                                            );
                                        }
                                        if (!adjusted.HasValue)
                                        {
                                            adjusted = await GetAdjustedPriceAsync(
                                                conn,
                                                "Pazarama",
                                                magazaForDb,
                                                tedarikci,
                                                "tip",
                                                "Sabit",
                                                sale
                                            );
                                        }

                                        if (!adjusted.HasValue)
                                        {
                                            // Bu ürün filtrelere uymuyorsa Pazarama'ya göndermiyoruz
                                            continue;
                                        }
                                        // The list price is raised again after adjustment, so it
                                        // is never below the sale price sent. Example: list 100
                                        // with adjusted sale 120 gives list 120; with adjusted
                                        // sale 80, list stays 100.
                                        sale = adjusted.Value;
                                        if (list < sale)
                                        {
                                            list = sale;
                                        }

                                        string pzCode = await ResolvePazaramaProductCodeAsync(
                                            conn, magazaForDb, tedarikci, urunKodu, isVariant: false);
                                        // The item is sent only when its code resolves to a
                                        // non-blank value, and only then is toplamHazirlanan
                                        // counted.
                                        if (!string.IsNullOrWhiteSpace(pzCode))
                                        {
                                            items.Add(new
                                            {
                                                productCode = pzCode,
                                                listPrice = list,
                                                salePrice = sale
                                            });
                                            toplamHazirlanan++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // hasMore is cleared after the reader has closed but before sending, so the
                    // last page is still sent.
                    if (rowCount < batchSize)
                    {
                        hasMore = false;
                    }

                    offset += batchSize;

                    if (items.Count == 0)
                    {
                        // Bu batch'te gönderilecek fiyatlı item kalmadı; sıradaki batch'e geç
                        continue;
                    }

                    var chunks = SplitList(items, 1000);
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        // toplamChunk counts chunks that are only started too. If the run stops on
                        // a token error or a 401/403, no summary is written at all, because the
                        // method returns before reaching it.
                        toplamChunk++;
                        var bodyObj = new { items = chunks[i] };
                        var json = JsonConvert.SerializeObject(bodyObj);

                        string accessToken;
                        try
                        {
                            accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
                        }
                        catch (Exception exT)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-FIYAT] Token alınamadı (API Pasif/Yanlış): {exT.Message}. Mağaza atlanıyor!\n");
                            // Tüm pazarama döngüsü durur, diğer mağazalara geçer
                            return;
                        }

                        var resTuple = await TrySendUpdatePriceToPazaramaAsync(accessToken, json);

                        // This is the same single token refresh and resend as in the stock flow.
                        if (resTuple.Item2 == 401)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-FIYAT] 401 alındı, token yenileniyor ve aynı chunk tekrar gönderiliyor...\n");
                            PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);
                            try
                            {
                                accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
                            }
                            catch (Exception exTok)
                            {
                                UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-FIYAT] Token yenilenemedi: {exTok.Message}. Mağaza atlanıyor!\n");
                                return;
                            }
                            resTuple = await TrySendUpdatePriceToPazaramaAsync(accessToken, json);
                        }

                        if (resTuple.Item2 == 401 || resTuple.Item2 == 403)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-FIYAT][İPTAL] Mağaza API'si pasif veya yetkisiz! Kalan paketler atlanarak işlem sonlandırılıyor.\n");
                            // Tüm pazarama döngüsü durur, diğer mağazalara geçer
                            return;
                        }

                        string logLine =
                            $"[PZ-FIYAT] {magazaAdi}/{tedarikci} → HTTP {resTuple.Item2} Body: {(string.IsNullOrEmpty(resTuple.Item3) ? "" : resTuple.Item3.Substring(0, Math.Min(400, resTuple.Item3.Length)))}\n";
                        UIThreadHelper.AppendTextSafe(richTextBox1, logLine);

                        // Item1 is true only for a 2xx status. A 429 that outlasted the retries,
                        // or any other error, does not count as sent.
                        if (resTuple.Item1)
                        {
                            toplamGonderilen += chunks[i].Count;
                        }

                        await Task.Delay(PzPaketAraligiMs);
                    }
                }

                // The summary is reached only when every page has been read without an early
                // return.
                UIThreadHelper.AppendTextSafe(richTextBox1, $"[PZ-FIYAT][ÖZET] okunan={toplamOkunan} hazirlanan={toplamHazirlanan} chunk={toplamChunk} gonderilen={toplamGonderilen}\n");
            }
            finally
            {
                if (lockHeld) saticiKilidi.Release();
            }
        }

        // ===========================================================
        // HTTP İSTEĞİ (429 → exponential backoff)
        // ===========================================================
        private async Task<(bool Success, int StatusCode, string Body)> PostJsonWithRetryAsync(
            string url,
            string accessToken,
            string json,
            string logPrefix,
            int maxRetry = 6)
        {
            // Makes up to maxRetry + 1 tries in all, which is 7 with the default of 6. Exceptions
            // and 429s are retried. Any other non-success status is returned at once with its
            // body, and a 2xx returns (true, status, body).
            int attempt = 0;
            while (attempt <= maxRetry)
            {
                // Each try first waits until the shared next-allowed time. A 429 or exception seen
                // by any other send through this method therefore also delays this one.
                await WaitIfRateLimitedAsync();

                // A fresh request message, with Bearer token, JSON Accept header and UTF-8 JSON
                // body, is built on every try and disposed at the end of the using block before
                // the next one.
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    req.Headers.Accept.Clear();
                    req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage res = null;
                    string body = "";

                    try
                    {
                        res = await _pzHttp.SendAsync(req);
                        body = await res.Content.ReadAsStringAsync();
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception, such as a network failure, pushes the shared
                        // next-allowed time 1000 ms ahead, waits 1000 ms and counts as a try.
                        UIThreadHelper.AppendTextSafe(richTextBox1, $"{logPrefix} EX: {ex.Message}\n");
                        PushRateLimitDelay(1000);
                        await Task.Delay(1000);
                        attempt++;
                        continue;
                    }

                    int code = (int)res.StatusCode;

                    // IsSuccessStatusCode covers 200 to 299. The body has already been read for
                    // every status, so it can be returned or logged.
                    if (res.IsSuccessStatusCode)
                    {
                        return (true, code, body);
                    }

                    // A 429 on the last try (attempt equal to maxRetry) is not retried and falls
                    // through to return (false, 429, body).
                    if (code == 429 && attempt < maxRetry)
                    {
                        int waitMs = 0;

                        try
                        {
                            // Retry-After is used first. A delta is taken as it is, an absolute
                            // date becomes the time left until it, and either value is clamped at
                            // 0. Any error reading the header leaves waitMs at 0.
                            var ra = res.Headers.RetryAfter;
                            if (ra != null)
                            {
                                if (ra.Delta.HasValue)
                                    waitMs = (int)Math.Max(0, ra.Delta.Value.TotalMilliseconds);
                                else if (ra.Date.HasValue)
                                {
                                    TimeSpan diff = ra.Date.Value - DateTimeOffset.UtcNow;
                                    waitMs = (int)Math.Max(0, diff.TotalMilliseconds);
                                }
                            }
                        }
                        catch
                        {
                        }

                        if (waitMs <= 0)
                        {
                            // The backoff doubles per attempt from a base of 2000 ms,
                            // capped at 60000 ms. With a base of 1000 the waits for attempts 0 to
                            // 5 are 1000, 2000, 4000, 8000, 16000 and 32000 ms.
                            waitMs = 2000 * (int)Math.Pow(2, attempt);
                            // Worked values for attempts 0 to 5 are 2000, 4000, 8000, 16000, 32000
                            // and 64000 ms, and this cap turns the last one into 60000 ms.
                            if (waitMs > 60000) waitMs = 60000;
                        }

                        // The wait is also published as the shared next-allowed time, so other
                        // sends pause too instead of hitting the limit again.
                        PushRateLimitDelay(waitMs);

                        // The log shows the try about to be retried as attempt + 1 out of
                        // maxRetry, so with the default the lines run from 1/6 to 6/6.
                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"{logPrefix} HTTP 429 → bekle {waitMs}ms (attempt {attempt + 1}/{maxRetry})\n");

                        await Task.Delay(waitMs);
                        attempt++;
                        continue;
                    }

                    // Any other failing status, such as 400, 401, 403 or 500, is returned without
                    // a retry. The flows then refresh the token on 401 and stop on 403.
                    return (false, code, body);
                }
            }

            // This is reached only when the final try threw an exception. The caller then sees
            // status 429 with an empty body; since that is neither 401 nor 403, the flows log it
            // and move on.
            return (false, 429, "");
        }

        /// <summary>
        /// Both senders use the same retry count of 6 and differ only in endpoint and log prefix.
        /// </summary>
        private Task<(bool Success, int Status, string Body)> TrySendUpdateStockToPazaramaAsync(string accessToken, string json)
        {
            return PostJsonWithRetryAsync("https://isortagimapi.pazarama.com/product/updateStock-v2", accessToken, json, "[PZ-STOK]", maxRetry: 6);
        }

        private Task<(bool Success, int Status, string Body)> TrySendUpdatePriceToPazaramaAsync(string accessToken, string json)
        {
            return PostJsonWithRetryAsync("https://isortagimapi.pazarama.com/product/updatePrice-v2", accessToken, json, "[PZ-FIYAT]", maxRetry: 6);
        }

        private Task WaitIfRateLimitedAsync()
        {
            // The shared time is read under _pzRateLock and checked only once. A completed task is
            // returned when it has passed; otherwise a delay for the remaining time is returned. A
            // push made during that delay is seen on the next try.
            DateTime now = DateTime.UtcNow;
            DateTime next;
            lock (_pzRateLock)
            {
                next = _pzNextAllowedUtc;
            }
            if (next <= now)
                return Task.CompletedTask;

            // The remaining time is converted to whole milliseconds, with the fraction dropped.
            // The guard keeps Task.Delay away from negative values, where -1 would mean waiting
            // with no end.
            int ms = (int)(next - now).TotalMilliseconds;
            if (ms < 0) ms = 0;
            return Task.Delay(ms);
        }

        private void PushRateLimitDelay(int waitMs)
        {
            // The shared time only ever moves forward. Zero or negative waits are ignored, and a
            // deadline earlier than the current one is dropped. Example: current deadline now +
            // 5000 ms and a push of 1000 leaves it unchanged.
            if (waitMs <= 0) return;
            DateTime t = DateTime.UtcNow.AddMilliseconds(waitMs);
            lock (_pzRateLock)
            {
                if (t > _pzNextAllowedUtc)
                    _pzNextAllowedUtc = t;
            }
        }

        // ===========================================================
        // Pazarama mağaza/tedarikçi menü öğelerini hazırla
        // ===========================================================
        private async Task<List<ToolStripMenuItem>> LoadPazaramaMagazalarAndTedarikcilerAsync()
        {
            // A fetch error and an empty or null store list both yield an empty menu list, so the
            // caller cannot tell them apart.
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();
            string apiUrl =
                "https://www.shop-portal.example/opencart_pazaryeri_entegrasyonu/pazarama/pazarama_aboneligi_bitmemis_magazalar.php";
            string token = GlobalSettings.Token;

            JArray magazalar = null;
            try
            {
                magazalar = await FetchMagazalarAsync(apiUrl, token);
            }
            catch
            {
                return itemsToAdd;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                return itemsToAdd;
            }

            foreach (JToken m in magazalar)
            {
                // Missing JSON fields become null strings. They still create a menu item, and
                // string concatenation shows them as empty text in the caption.
                string magazaAdi = m["magaza_adi"] != null ? m["magaza_adi"].ToString() : null;
                string magazaId = m["magaza_id"] != null ? m["magaza_id"].ToString() : null;
                string apiKey = m["api_key"] != null ? m["api_key"].ToString() : null;
                string apiSecretKey = m["api_secret_key"] != null ? m["api_secret_key"].ToString() : null;

                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // The store item carries a value tuple in Tag and gets no Click handler. Only the
                // supplier items added below start an update.
                ToolStripMenuItem magazaItem =
                    new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")")
                    {
                        Tag = ("Pazarama", magazaAdi, magazaId, apiKey, apiSecretKey)
                    };

                // GetTedarikcilerListAsync returns text lines, and only lines that start with
                // three spaces, a dash and a space count as supplier entries. Example: '   - ABC
                // Tedarik' gives supplier 'ABC Tedarik'.
                string tedList = await GetTedarikcilerListAsync(magazaForDb);
                string[] lines = tedList.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                bool hasAny = false;

                for (int ik = 0; ik < lines.Length; ik++)
                {
                    string line = lines[ik];
                    if (line.StartsWith("   - "))
                    {
                        hasAny = true;
                        // Substring(5) skips the marker, and Trim also removes a trailing '\r' if
                        // the text uses CRLF line ends.
                        string tedarikci = line.Substring(5).Trim();

                        // The supplier item's Tag is an anonymous object with platform, store,
                        // supplier and both keys, which has a different shape from the store
                        // item's tuple.
                        ToolStripMenuItem tedarikciItem =
                            new ToolStripMenuItem("Tedarikçi: " + tedarikci)
                            {
                                Tag = new { Platform = "Pazarama", MagazaAdi = magazaAdi, MagazaId = magazaId, Tedarikci = tedarikci, ApiKey = apiKey, ApiSecretKey = apiSecretKey }
                            };
                        // Only supplier items are wired to PazaramaTedarikciItem_Click, which
                        // receives this item as sender.
                        tedarikciItem.Click += PazaramaTedarikciItem_Click;

                        magazaItem.DropDownItems.Add(tedarikciItem);
                    }
                }

                // A store with no supplier lines gets one placeholder entry with no Click handler.
                if (!hasAny)
                {
                    ToolStripMenuItem dummy = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                    magazaItem.DropDownItems.Add(dummy);
                }

                itemsToAdd.Add(magazaItem);
            }

            return itemsToAdd;
        }

        /// <summary>
        /// This field holds the single Trendyol archive/delete window, so repeated clicks reuse it
        /// instead of opening copies.
        /// </summary>
        private Trendyol_Arsivle_Sil Trendyol_Arsivle_Sil;

        // Trendyol arşivle/sil penceresini aç
        private void pictureBox16_Click(object sender, EventArgs e)
        {
            // Eğer pencere null ise veya zaten kapatılmışsa => yeni instance
            if (Trendyol_Arsivle_Sil == null || Trendyol_Arsivle_Sil.IsDisposed)
            {
                // A new window is created only when none exists or the previous one has been
                // disposed, as a form shown with Show is when closed. It receives
                // TrendyolArsivleVeSilAsync as its ArsivleVeSil callback.
                Trendyol_Arsivle_Sil = new Trendyol_Arsivle_Sil { ArsivleVeSil = TrendyolArsivleVeSilAsync };
                Trendyol_Arsivle_Sil.Show();
            }
            else
            {
                // An open window is only raised, not recreated, so whatever it currently shows is
                // kept.
                Trendyol_Arsivle_Sil.BringToFront();
            }
    }
    }
}
