/*
 * Reads one supplier's products from the local SQLite product table in pages of 100 rows and turns
 * each row, or each of its variants, into a barcode, quantity, listPrice and salePrice record.
 * Those records go to Trendyol's price-and-inventory endpoint in requests of at most 1000 records.
 * Blacklisted codes, the critical stock level and the code-rewrite settings are loaded once per
 * call. Each priced row then goes through a four-step profit-rate fallback (category, brand,
 * tiered type, fixed type) via GetAdjustedPriceAsync. Every record that was sent is also gathered
 * and returned as one serialized items JSON. StripPriceAndStock is a separate helper that removes
 * the price and stock fields from such records.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// Converts each item to a new JObject and drops its quantity, listPrice and salePrice
        /// keys, so a record shaped like the ones built below keeps only its barcode. Removing a
        /// key that is not present does nothing, so items without these fields pass through
        /// unchanged. The result holds JObjects rather than the original items.
        /// </summary>
        private static List<object> StripPriceAndStock(IEnumerable<object> items)
        {
            var stripped = new List<object>();
            foreach (var item in items)
            {
                // Property names come from the item's member names, so the anonymous records built
                // below serialize as barcode, quantity, listPrice and salePrice, which are exactly
                // the keys removed next.
                var obj = JObject.FromObject(item);
                obj.Remove("quantity");
                obj.Remove("listPrice");
                obj.Remove("salePrice");
                stripped.Add(obj);
            }
            return stripped;
        }
        /// <summary>
        /// Returns the JSON of what was sent, not Trendyol's answers: each response is only written
        /// to richTextBox1. magazaId is used twice: once inside the store key for the settings
        /// lookups and once as the seller id in the request URL.
        /// </summary>
        private async Task<string> BuildJsonForTedarikciPriceAndInventoryAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey)
        {
            List<object> productList = new List<object>();

            // WAL journaling with a 15000 ms busy timeout lets these reads wait up to 15 seconds
            // for a lock held by another connection instead of failing at once.
            string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (var conn = new SQLiteConnection(connectionString))
            {
                await conn.OpenAsync();

                // This combined store key filters the blacklist, critical stock, code-change and
                // profit-rate lookups, so it must match the form in which those settings were
                // saved.
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                // kara_liste.sqlite'tan bu tedarikçi/mağaza için yasaklı kodları çek
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist lives in a separate database file and is read completely before
                // the product loop, so the connection is closed before any product is processed.
                using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        // Only rows for the Trendyol platform, this store key and this supplier
                        // are loaded. Entries are trimmed and compared case-insensitively, so "abc
                        // " in the table matches the code "ABC".
                        klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Trendyol' AND magaza = @m AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                // Null or blank codes are skipped rather than added to the set.
                                var ukr = klRdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(ukr))
                                    yasakliKodlar.Add(ukr.Trim());
                            }
                        }
                    }
                }

                // Mağaza + tedarikçi kritik stok
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendyol", magazaForDb, tedarikci);
                // kodAyar may be null, in which case no product code or variant barcode is
                // rewritten anywhere below.
                var kodAyar = await GetKodDegistirAyarAsync(conn, magazaForDb, tedarikci);

                // Paging state: 100 rows per query, walked in rowid order so that each page
                // continues where the previous one ended. With 250 rows the pages hold 100, 100
                // and 50 rows, and the short last page ends the loop.
                int batchSize = 100;
                int offset = 0;
                bool hasMoreProducts = true;
                int batchNumber = 0;

                while (hasMoreProducts)
                {
                    batchNumber++;
                    var batchProductList = new List<object>();
                    int rowCount = 0;

                    // Only the integer page size and offset are interpolated into the SQL text.
                    // The supplier name is bound as a parameter.
                    string dataQuery = $@"
                SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, piyasa_fiyati, aciklama, kdv_orani
                FROM urun_tablosu
                WHERE kaynak_adi = @kaynak
                ORDER BY rowid
                LIMIT {batchSize} OFFSET {offset}";

                    using (var dataCmd = new SQLiteCommand(dataQuery, conn))
                    {
                        dataCmd.Parameters.AddWithValue("@kaynak", tedarikci);

                        using (var dataReader = await dataCmd.ExecuteReaderAsync())
                        {
                            while (await dataReader.ReadAsync())
                            {
                                // rowCount counts every row read, including rows skipped later by
                                // continue. Because of this, skipped products cannot make a full
                                // page look short and stop paging early.
                                rowCount++;

                                string urunKodu = dataReader["urun_kodu"]?.ToString() ?? "";
                                string urunAdi = dataReader["urun_adi"]?.ToString() ?? "";
                                string kategoriYolu = dataReader["kategori_yolu"]?.ToString() ?? "";
                                string aciklama = dataReader["aciklama"]?.ToString() ?? "";

                                int productStock = 0;
                                // A stock value that fails to parse leaves 0. For example "12.5"
                                // is not an int, so that row's stock becomes 0. The value is then
                                // capped at TyAzamiStok.
                                int.TryParse(dataReader["stok"]?.ToString(), out productStock);
                                if (productStock > TyAzamiStok)
                                    productStock = TyAzamiStok;

                                string fiyatRaw = dataReader["fiyat"]?.ToString();
                                string piyasaFiyatRaw = dataReader["piyasa_fiyati"]?.ToString();

                                decimal salePrice = 0;
                                decimal listPrice = 0;
                                // Both prices are parsed with the invariant culture, so the dot is
                                // the decimal separator. A value that fails to parse leaves 0.
                                decimal.TryParse(
                                    fiyatRaw,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out salePrice
                                );
                                decimal.TryParse(
                                    piyasaFiyatRaw,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out listPrice
                                );

                                // List price must be greater than or equal to sale price
                                if (listPrice < salePrice)
                                    listPrice = salePrice;

                                // Ürün markasını urun_tablosu'ndan al
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                // basePrice keeps the raw supplier price that the profit rules are
                                // applied to. Only a price that parsed as nonzero goes through the
                                // profit lookups.
                                decimal basePrice = salePrice;

                                // Fiyat 0 ise satış/liste fiyatını sıfırla, kâr hesaplama yapma
                                if (basePrice == 0m)
                                {
                                    // A zero price is not skipped. The row is still sent, with
                                    // both prices set to 0, and its stock follows the normal rules
                                    // below.
                                    salePrice = 0;
                                    listPrice = 0;
                                }
                                else
                                {
                                    // 1) Kategori bazlı kâr oranı
                                    decimal? adjustedPrice = await GetAdjustedPriceAsync(
                                        conn,
                                        platform: "Trendyol",
                                        magazaForDb: magazaForDb,
                                        tedarikci: tedarikci,
                                        filterColumn: "kategori",
                                        filterValue: kategoriYolu,
                                        basePrice: basePrice
                                    );

                                    // 2) Marka bazlı kâr oranı (kategori bulunamazsa)
                                    if (!adjustedPrice.HasValue)
                                    {
                                        // The lookups stop at the first rule that returns a value.
                                        // A null result means no rule of that kind matched, so the
                                        // next, more general one is tried.
                                        adjustedPrice = await GetAdjustedPriceAsync(
                                            conn,
                                            platform: "Trendyol",
                                            magazaForDb: magazaForDb,
                                            tedarikci: tedarikci,
                                            filterColumn: "marka",
                                            filterValue: urunMarka,
                                            basePrice: basePrice
                                        );
                                    }

                                    // 3) Tip bazlı genel kâr oranı - Aralıklı (marka da bulunamazsa)
                                    if (!adjustedPrice.HasValue)
                                    {
                                        adjustedPrice = await GetAdjustedPriceAsync(
                                            conn,
                                            platform: "Trendyol",
                                            magazaForDb: magazaForDb,
                                            tedarikci: tedarikci,
                                            filterColumn: "tip",
                                            filterValue: "Aralıklı",
                                            basePrice: basePrice
                                        );
                                    }

                                    // 4) Tip bazlı genel kâr oranı - Sabit (aralıklı da bulunamazsa)
                                    if (!adjustedPrice.HasValue)
                                    {
                                        adjustedPrice = await GetAdjustedPriceAsync(
                                            conn,
                                            platform: "Trendyol",
                                            magazaForDb: magazaForDb,
                                            tedarikci: tedarikci,
                                            filterColumn: "tip",
                                            filterValue: "Sabit",
                                            basePrice: basePrice
                                        );
                                    }

                                    // If none of the four rule kinds matched, the row is dropped
                                    // entirely, variants included. The log shows the code after
                                    // rewriting so that it matches the barcode used on the
                                    // marketplace.
                                    if (!adjustedPrice.HasValue)
                                    {
                                        string productMainIdNoprice = urunKodu;
                                        if (kodAyar != null)
                                        {
                                            bool hasRandom = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool hasOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool hasArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                            if (hasRandom)
                                            {
                                                // A random-code setting takes precedence over prefix
                                                // and suffix. If the lookup returns nothing usable,
                                                // the original code is kept.
                                                var rnd = await GetYeniUrunKoduAsync(conn, magazaForDb, urunKodu, tedarikci);
                                                if (!string.IsNullOrWhiteSpace(rnd))
                                                    productMainIdNoprice = rnd;
                                            }
                                            else if (hasOn || hasArka)
                                            {
                                                // Example: OnKod "TY-", code "123" and ArkaKod "-X"
                                                // give "TY-123-X". A blank prefix or suffix
                                                // contributes nothing.
                                                productMainIdNoprice = (hasOn ? kodAyar.OnKod : "") + urunKodu + (hasArka ? kodAyar.ArkaKod : "");
                                            }
                                        }

                                        UIThreadHelper.AppendTextSafe(
                                            richTextBox1,
                                            $"{magazaForDb} - {tedarikci}: {productMainIdNoprice} barkodlu ürün için kar oranları ayarlanmamış.\n"
                                        );
                                        continue;
                                    }

                                    // Only the sale price gets the profit rate. The list price
                                    // stays as read unless it is lower: list 100 with an adjusted
                                    // sale of 120 becomes list 120.
                                    salePrice = adjustedPrice.Value;

                                    if (listPrice < salePrice)
                                        listPrice = salePrice;
                                }

                                // This is the code sent as the barcode for a product without
                                // variants, using the same precedence as above: random code first,
                                // then prefix and suffix.
                                string productMainId = urunKodu;
                                if (kodAyar != null)
                                {
                                    bool hasRandom = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                    bool hasOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                    bool hasArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                    if (hasRandom)
                                    {
                                        var rnd = await GetYeniUrunKoduAsync(conn, magazaForDb, urunKodu, tedarikci);
                                        if (!string.IsNullOrEmpty(rnd))
                                            productMainId = rnd;
                                    }
                                    else if (hasOn || hasArka)
                                    {
                                        productMainId = (hasOn ? kodAyar.OnKod : "") + urunKodu + (hasArka ? kodAyar.ArkaKod : "");
                                    }
                                }

                                // Trendyol length limits are checked on the rewritten code: more
                                // than 40 characters drops the row with a log line, and the same
                                // applies to titles over 100 and descriptions over 30000
                                // characters.
                                if (productMainId.Length > 40)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": productMainId uzunluğu maksimum 40 karakterden fazla.\n");
                                    continue;
                                }

                                if (urunAdi.Length > 100)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": title (urunAdi) uzunluğu maksimum 100 karakterden fazla.\n");
                                    continue;
                                }

                                if (aciklama.Length > 30000)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": description (aciklama) uzunluğu maksimum 30.000 karakterden fazla.\n");
                                    continue;
                                }

                                // When variants exist, each one is priced from its own price and
                                // sent under its own barcode, and productMainId only appears in
                                // log lines. Without variants, a single record is sent under
                                // productMainId.
                                var variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                if (variants.Count > 0)
                                {
                                    foreach (var variant in variants)
                                    {
                                        string basefiyat = variant.price;
                                        decimal variantBasePrice = 0;

                                        decimal.TryParse(
                                                basefiyat,
                                                NumberStyles.Any,
                                                CultureInfo.InvariantCulture,
                                                out variantBasePrice
                                        );

                                        decimal variantSalePrice = 0;
                                        // A variant's list price starts from the product-level
                                        // list price, which has already been raised to the
                                        // product's adjusted sale price. For example, product list
                                        // 150 and variant adjusted sale 170 give variant list 170.
                                        decimal variantListPrice = listPrice;

                                        // A variant whose price is zero or does not parse is still
                                        // sent, with both prices set to 0.
                                        if (variantBasePrice == 0m)
                                        {
                                            variantSalePrice = 0;
                                            variantListPrice = 0;
                                        }
                                        else
                                        {
                                            // 1) Kategori bazlı
                                            decimal? adjustedVariantPrice = await GetAdjustedPriceAsync(
                                                conn,
                                                platform: "Trendyol",
                                                magazaForDb: magazaForDb,
                                                tedarikci: tedarikci,
                                                filterColumn: "kategori",
                                                filterValue: kategoriYolu,
                                                basePrice: variantBasePrice
                                            );

                                            // 2) Marka bazlı
                                            if (!adjustedVariantPrice.HasValue)
                                            {
                                                adjustedVariantPrice = await GetAdjustedPriceAsync(
                                                    conn,
                                                    platform: "Trendyol",
                                                    magazaForDb: magazaForDb,
                                                    tedarikci: tedarikci,
                                                    filterColumn: "marka",
                                                    filterValue: urunMarka,
                                                    basePrice: variantBasePrice
                                                );
                                            }

                                            // 3) Tip bazlı - Aralıklı
                                            if (!adjustedVariantPrice.HasValue)
                                            {
                                                adjustedVariantPrice = await GetAdjustedPriceAsync(
                                                    conn,
                                                    platform: "Trendyol",
                                                    magazaForDb: magazaForDb,
                                                    tedarikci: tedarikci,
                                                    filterColumn: "tip",
                                                    filterValue: "Aralıklı",
                                                    basePrice: variantBasePrice
                                                );
                                            }

                                            // 4) Tip bazlı - Sabit
                                            if (!adjustedVariantPrice.HasValue)
                                            {
                                                adjustedVariantPrice = await GetAdjustedPriceAsync(
                                                    conn,
                                                    platform: "Trendyol",
                                                    magazaForDb: magazaForDb,
                                                    tedarikci: tedarikci,
                                                    filterColumn: "tip",
                                                    filterValue: "Sabit",
                                                    basePrice: variantBasePrice
                                                );
                                            }

                                            // A variant with no matching profit rule is skipped on
                                            // its own, and the product's other variants are still
                                            // processed.
                                            if (!adjustedVariantPrice.HasValue)
                                            {
                                                UIThreadHelper.AppendTextSafe(
                                                    richTextBox1,
                                                    $"{magazaForDb} - {tedarikci}: {variant.barcode} barkodlu varyant için kar oranları ayarlanmamış.\n"
                                                );
                                                continue;
                                            }

                                            variantSalePrice = adjustedVariantPrice.Value;

                                            if (variantListPrice < variantSalePrice)
                                                variantListPrice = variantSalePrice;
                                        }

                                        int variantQuantity = 0;
                                        // The stock is parsed from its string form. Anything that
                                        // is not an int gives 0, and larger values are capped at
                                        // TyAzamiStok.
                                        if (int.TryParse(variant.stock.ToString(), out variantQuantity))
                                        {
                                            if (variantQuantity > TyAzamiStok)
                                                variantQuantity = TyAzamiStok;
                                        }
                                        else
                                        {
                                            variantQuantity = 0;
                                        }

                                        // A blacklist match on either the variant's own barcode
                                        // (checked before any rewriting) or the product code zeros
                                        // the quantity and both prices. The record is still sent
                                        // rather than omitted.
                                        if (yasakliKodlar.Contains(variant.barcode?.ToString()) || yasakliKodlar.Contains(urunKodu))
                                        {
                                            variantQuantity = 0;
                                            variantSalePrice = 0;
                                            variantListPrice = 0;
                                        }

                                        // A kritikStok of 0 or less turns this check off.
                                        // Otherwise stock at or below the threshold is sent as 0
                                        // with zero prices: with kritikStok 5, stock 5 becomes 0
                                        // while stock 6 is kept.
                                        if (kritikStok > 0 && variantQuantity <= kritikStok)
                                        {
                                            variantQuantity = 0;
                                            variantSalePrice = 0;
                                            variantListPrice = 0;
                                        }
                                        string variantBarcode = variant.barcode ?? "";

                                        // Variant barcodes are rewritten only when
                                        // VaryantBarkodDegistir is "evet" in any letter case. The
                                        // precedence is the same as for product codes: prefix and
                                        // suffix only apply when no random-code type is set.
                                        if (kodAyar != null &&
                                            kodAyar.VaryantBarkodDegistir?.ToLowerInvariant() == "evet")
                                        {
                                            bool hasRandom = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool hasOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool hasArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                            if (!hasRandom && (hasOn || hasArka))
                                            {
                                                variantBarcode = (hasOn ? kodAyar.OnKod : "") + variantBarcode + (hasArka ? kodAyar.ArkaKod : "");
                                            }
                                            else if (hasRandom)
                                            {
                                                // The random code is looked up by the variant's
                                                // barcode, not by the product code.
                                                var rnd = await GetYeniUrunKoduAsync(conn, magazaForDb, variantBarcode, tedarikci);
                                                if (!string.IsNullOrWhiteSpace(rnd))
                                                    variantBarcode = rnd;
                                            }
                                        }

                                        // The 40-character limit is checked after rewriting, so a
                                        // long prefix or suffix can push a variant over it.
                                        if (variantBarcode.Length > 40)
                                        {
                                            UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": Varyant barcode uzunluğu maksimum 40 karakterden fazla.\n");
                                            continue;
                                        }

                                        if (urunAdi.Length > 100)
                                        {
                                            UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": Varyant için title uzunluğu maksimum 100 karakterden fazla.\n");
                                            continue;
                                        }

                                        if (aciklama.Length > 30000)
                                        {
                                            UIThreadHelper.AppendTextSafe(richTextBox1, productMainId + ": Varyant için description uzunluğu maksimum 30.000 karakterden fazla.\n");
                                            continue;
                                        }

                                        // These member names become the JSON field names in the
                                        // request body, and StripPriceAndStock removes fields by
                                        // the same names.
                                        var productOne = new
                                        {
                                            barcode = variantBarcode,
                                            quantity = variantQuantity,
                                            listPrice = variantListPrice,
                                            salePrice = variantSalePrice
                                        };
                                        batchProductList.Add(productOne);
                                    }
                                }
                                else
                                {
                                    int qty = productStock;
                                    // For products without variants, the blacklist is checked
                                    // against the product code only. Matched products are still
                                    // sent, with zero quantity and prices.
                                    if (yasakliKodlar.Contains(urunKodu))
                                    {
                                        qty = 0;
                                        salePrice = 0;
                                        listPrice = 0;
                                    }
                                    if (qty > TyAzamiStok)
                                        qty = TyAzamiStok;
                                    // The same critical-stock rule as for variants: at or below a
                                    // positive threshold, stock and prices are zeroed.
                                    if (kritikStok > 0 && qty <= kritikStok)
                                    {
                                        qty = 0;
                                        salePrice = 0;
                                        listPrice = 0;
                                    }
                                    var product = new
                                    {
                                        barcode = productMainId,
                                        quantity = qty,
                                        listPrice = listPrice,
                                        salePrice = salePrice
                                    };
                                    batchProductList.Add(product);
                                }
                            }
                        }
                    }

                    // Whether to fetch another page depends on rows read, not on how many records
                    // were built from them.
                    if (rowCount < batchSize)
                    {
                        hasMoreProducts = false;
                    }
                    else
                    {
                        offset += batchSize;
                    }

                    // One page of 100 rows can expand into more than 1000 records through
                    // variants. For example, 2500 records go out as two chunks of 1000 here and
                    // the remaining 500 below. Records are never carried over to the next page.
                    while (batchProductList.Count >= 1000)
                    {
                        var chunk = batchProductList.Take(1000).ToList();

                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"{magazaAdi} - {tedarikci} için {chunk.Count} ürün güncelleniyor (Chunk)." + "\n"
                        );

                        string jsonChunk = JsonConvert
                            .SerializeObject(new { items = chunk }, Formatting.Indented);

                        // magazaId is the seller id in the endpoint path.
                        string updateUrl = "https://apigw.trendyol.com/integration/inventory/sellers/"
                                           + magazaId + "/products/price-and-inventory";

                        // The response text is logged as the batch request id. It is not parsed or
                        // checked before the next chunk is sent.
                        string response = await SendJsonToTrendyolAsync(updateUrl, jsonChunk, apiKey, apiSecretKey);

                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"BatchRequestId for batch {batchNumber} (Chunk) of {tedarikci}: {response}\n"
                        );

                        // Add the processed chunk to the main product list, then remove it from the batch list
                        productList.AddRange(chunk);
                        // Removing the sent chunk shrinks the list on each pass. Without this
                        // removal the while condition would never change.
                        batchProductList.RemoveRange(0, 1000);
                    }

                    // Process remaining products in the batch
                    if (batchProductList.Count > 0)
                    {
                        // The remainder of the page, under 1000 records, is sent in one request.
                        // In the 2500-record example, this request carries 500 records.
                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"{magazaAdi} - {tedarikci} için {batchProductList.Count} ürün güncelleniyor (Son Chunk)." + "\n"
                        );

                        string jsonFinal = JsonConvert
                            .SerializeObject(new { items = batchProductList }, Formatting.Indented);

                        string updateUrl = "https://apigw.trendyol.com/integration/inventory/sellers/"
                                           + magazaId + "/products/price-and-inventory";

                        string responseFinal = await SendJsonToTrendyolAsync(updateUrl, jsonFinal, apiKey, apiSecretKey);

                        UIThreadHelper.AppendTextSafe(
                            richTextBox1,
                            $"BatchRequestId for batch {batchNumber} (Son Chunk) of {tedarikci}: {responseFinal}\n"
                        );

                        // Add the remaining products to the main product list
                        productList.AddRange(batchProductList);
                    }
                }
            }

            // The returned JSON lists every record sent, across all pages, in the same items shape
            // as the request bodies. Skipped rows are absent, while zeroed blacklist and
            // critical-stock records are included.
            var result = new { items = productList };
            return JsonConvert.SerializeObject(result, Formatting.Indented);
        }
    }
}
