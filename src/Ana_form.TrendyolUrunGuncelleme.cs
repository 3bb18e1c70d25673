/*
 * Pushes one supplier's products from the local SQLite table to a Trendyol seller's product
 * endpoint. TrendyolUrunGuncellemeAsync pages through urun_tablosu 100 rows at a time. It turns
 * each usable row into one item per mapped variant, or one item for a plain product, and counts
 * dropped rows in a shared TyCounters instance. Each page's items go out in slices of at most
 * 1000, first by PUT and, on a 403, again after three seconds; if that also returns 403, bad items
 * are weeded out and the rest are sent in groups of 200. Batch request ids from successful sends
 * are stored, a summary is written to richTextBox1, and the method returns the JSON of the items
 * kept from each page's last send.
 */
using System.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : global::System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns an empty string, with no summary logged, when the store has no usable cargo
        /// company; otherwise it returns the indented JSON built from productList. magazaAdi and
        /// magazaId together form the settings key, and magazaId alone goes into the API URL.
        /// </summary>
        private async global::System.Threading.Tasks.Task<string> TrendyolUrunGuncellemeAsync(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey)
        {
            // Reused for the extra connection that checks variant mappings. BusyTimeout 15000
            // makes a locked database wait up to 15 seconds instead of failing at once.
            string dbPath = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // Only receives what is left in each page's buffer after the page's final send; items
            // that went out in 1000-item slices never reach it.
            var productList = new global::System.Collections.Generic.List<object>();
            // One counter set for the whole run; every skip branch below increments it, and it is
            // read only in the closing summary.
            var counters = new Ana_form.TyCounters();
            // Times everything, database reads and HTTP sends alike, and is reported as the total
            // duration.
            var swAll = global::System.Diagnostics.Stopwatch.StartNew();

            using (var connection = new global::System.Data.SQLite.SQLiteConnection(dbPath))
            {
                // This one connection is passed to every lookup helper and stays open until all
                // pages are processed.
                await connection.OpenAsync();

                // magazaForDb is the key for every settings lookup below (cargo, price rules, code
                // rules, brand and category mapping).
                string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
                string cargoCompanyIdString = await GetCargoCompanyIdAsync(connection, "Trendyol", magazaForDb);

                // A missing cargo setting ends the run before any product is read, so nothing is
                // sent and the counters stay at zero.
                if (string.IsNullOrWhiteSpace(cargoCompanyIdString))
                {
                    UIThreadHelper.AppendTextSafe(
                        richTextBox1,
                        $"{magazaForDb} - {tedarikci}: için kargo firması ayarlanmamış.\n"
                    );
                    return "";
                }

                // The stored id must be a plain integer: "17" passes, while "17.0" or text fails
                // and ends the run here.
                if (!int.TryParse(cargoCompanyIdString, out int cargoCompanyId))
                {
                    UIThreadHelper.AppendTextSafe(
                        richTextBox1,
                        $"{magazaForDb} - {tedarikci}: Geçerli bir kargo firması bulunamadı.\n"
                    );
                    return "";
                }

                // Counts database rows per page, not items per request; one row can expand into
                // many variant items.
                int batchSize = 100;
                int offset = 0;
                bool hasMoreProducts = true;
                // Used only in the OK log lines, to tell pages apart.
                int batchNumber = 0;

                while (hasMoreProducts)
                {
                    batchNumber++;
                    // Also counts a final page that returns no rows, for example the third page
                    // when exactly 200 rows exist.
                    counters.Batches++;

                    // A fresh buffer per page, so nothing left unsent carries over into the next
                    // page.
                    var batchProductList = new global::System.Collections.Generic.List<object>();
                    // Counts every row read, including skipped ones, so skipping rows never ends
                    // paging early.
                    int rowCount = 0;

                    // ORDER BY rowid keeps the pages stable across queries. Only the two integers
                    // are interpolated, while the supplier name goes in as a parameter. With
                    // offset 200 the page covers the 201st to 300th matching rows.
                    string selectQuery = $@"
                SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, piyasa_fiyati, aciklama, kdv_orani
                FROM urun_tablosu
                WHERE kaynak_adi = @kaynak
                ORDER BY rowid
                LIMIT {batchSize} OFFSET {offset}";

                    using (var selectCommand = new global::System.Data.SQLite.SQLiteCommand(selectQuery, connection))
                    {
                        selectCommand.Parameters.AddWithValue("@kaynak", tedarikci);

                        using (var reader = await selectCommand.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                rowCount++;

                                // A DBNull column gives an empty string through ToString, so these
                                // fields are never null from here on.
                                string urunKodu = reader["urun_kodu"]?.ToString() ?? "";
                                string urunAdi = reader["urun_adi"]?.ToString() ?? "";
                                // The name rule runs before the 100-character title check, so that
                                // check sees the rewritten name.
                                urunAdi = global::Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali.Uygula(
                                    "Trendyol",
                                    magazaForDb,
                                    tedarikci,
                                    urunAdi,
                                    urunKodu
                                );
                                string kategoriYolu = reader["kategori_yolu"]?.ToString() ?? "";
                                string aciklama = reader["aciklama"]?.ToString() ?? "";

                                int productStock = 0;
                                // A failed parse leaves 0. Values above TyAzamiStok are cut down
                                // to it, while negative values pass unchanged.
                                int.TryParse(reader["stok"]?.ToString(), out productStock);
                                if (productStock > Ana_form.TyAzamiStok) productStock = Ana_form.TyAzamiStok;

                                var dimensionalWeightString = reader["desi"]?.ToString();
                                // Defaults to 1 when desi is empty or not an integer. Invariant
                                // parsing with NumberStyles.Any accepts "3.0" as 3, but "3.5"
                                // fails and falls back to 1.
                                int dimensionalWeightValue = 1;
                                if (!string.IsNullOrEmpty(dimensionalWeightString))
                                {
                                    if (!global::System.Int32.TryParse(
                                            dimensionalWeightString,
                                            global::System.Globalization.NumberStyles.Any,
                                            global::System.Globalization.CultureInfo.InvariantCulture,
                                            out dimensionalWeightValue
                                        ))
                                    {
                                        dimensionalWeightValue = 1;
                                    }
                                }

                                var salePriceString = reader["fiyat"]?.ToString();
                                var listPriceString = reader["piyasa_fiyati"]?.ToString();

                                decimal salePrice = 0;
                                decimal listPrice = 0;

                                // Invariant culture reads the dot as the decimal mark, so
                                // "1299.90" gives 1299.90. A failed parse leaves 0, which skips
                                // the row below.
                                decimal.TryParse(salePriceString, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out salePrice);
                                decimal.TryParse(listPriceString, global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out listPrice);

                                // The list price is never below the sale price: fiyat 150 with
                                // piyasa_fiyati 120 gives a list price of 150.
                                if (listPrice < salePrice) listPrice = salePrice;

                                // Read before the price check because both the "marka" price rule
                                // and the brand mapping need it.
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(connection, tedarikci, urunKodu);

                                decimal basePrice = salePrice;
                                // A zero or unparseable sale price skips the row before any price
                                // rule is queried.
                                if (basePrice == 0)
                                {
                                    counters.SkipPriceZero++;
                                    continue;
                                }

                                // Price rules are tried in a fixed order: the category path, then
                                // the brand, then the "Aralıklı" type, then the "Sabit" type. The
                                // first non-null result wins, and null means no rule matched.
                                decimal? finalPriceNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice);
                                if (!finalPriceNullable.HasValue)
                                    finalPriceNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "marka", urunMarka, basePrice);
                                if (!finalPriceNullable.HasValue)
                                    finalPriceNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice);
                                if (!finalPriceNullable.HasValue)
                                    finalPriceNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", basePrice);

                                // With no matching rule the row is dropped and three counters rise
                                // at once, so each of those three summary lines also includes such
                                // rows.
                                if (!finalPriceNullable.HasValue)
                                {
                                    counters.SkipNoBrand++;
                                    counters.SkipPriceZero++;
                                    counters.SkipVariantNoMargin++;
                                    continue;
                                }

                                // The adjusted price replaces the sale price and the list price is
                                // raised again if needed: a list price of 150 and an adjusted
                                // price of 180 make the list price 180.
                                salePrice = finalPriceNullable.Value;
                                if (listPrice < salePrice) listPrice = salePrice;

                                string productMainId = urunKodu;

                                // Code settings are fetched per row. Null settings leave
                                // productMainId equal to the supplier code.
                                var kodAyar = await GetKodDegistirAyarAsync(connection, magazaForDb, tedarikci);
                                bool rastgeleAktif = !string.IsNullOrWhiteSpace(kodAyar?.RastgeleBarkodTipi);
                                bool onKodVar = !string.IsNullOrWhiteSpace(kodAyar?.OnKod);
                                bool arkaKodVar = !string.IsNullOrWhiteSpace(kodAyar?.ArkaKod);

                                // A random code type takes precedence over prefix and suffix. A
                                // blank generated code falls back to the original supplier code.
                                if (rastgeleAktif)
                                {
                                    var yeniUrunKodu = await GetYeniUrunKoduAsync(connection, magazaForDb, urunKodu, tedarikci);
                                    productMainId = string.IsNullOrWhiteSpace(yeniUrunKodu) ? urunKodu : yeniUrunKodu;
                                }
                                else if (onKodVar || arkaKodVar)
                                {
                                    // With OnKod "AB", ArkaKod "-X" and code "123", productMainId
                                    // becomes "AB123-X".
                                    productMainId = (onKodVar ? kodAyar.OnKod : "") + urunKodu + (arkaKodVar ? kodAyar.ArkaKod : "");
                                }

                                // Length limits are checked before the image, brand and category
                                // lookups, so an oversized row costs no further queries.
                                if (productMainId.Length > 40)
                                {
                                    counters.SkipLenProductMainId40++;
                                    continue;
                                }
                                if (productMainId.Length > 100)
                                {
                                    counters.SkipLenStockCode100++;
                                    continue;
                                }
                                if (urunAdi.Length > 100)
                                {
                                    counters.SkipLenTitle100++;
                                    continue;
                                }
                                if (aciklama.Length > 30000)
                                {
                                    counters.SkipLenDesc30000++;
                                    continue;
                                }

                                // Images are looked up by the original supplier code, not by the
                                // rewritten productMainId.
                                var productImages = await GetProductImagesAsync(connection, tedarikci, urunKodu);
                                if (productImages == null || productImages.Count == 0)
                                {
                                    counters.SkipNoImages++;
                                    continue;
                                }

                                bool allHttps = true;
                                foreach (var img in productImages)
                                {
                                    if (!img.StartsWith("https://", global::System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        allHttps = false;
                                        break;
                                    }
                                }
                                if (!allHttps)
                                {
                                    counters.SkipImageNotHttps++;
                                    continue;
                                }

                                // These image objects are used only by the single-product item;
                                // variant items build their own list.
                                var productImageObjects = productImages.Select(img => new { url = img }).ToArray();

                                var productBrandIdStr = await GetPazaryeriMarkaIdAsync(connection, "Trendyol", magazaForDb, tedarikci, urunMarka);
                                int brandId = 0;
                                // A missing or non-numeric brand mapping parses to 0, which skips
                                // the row below.
                                int.TryParse(productBrandIdStr, out brandId);

                                // Item1 is the marketplace category id; Item2 is the mapping key
                                // later used to fetch category attributes.
                                var categoryResult = await GetPazaryeriKategoriIdAsync(connection, "Trendyol", magazaForDb, tedarikci, kategoriYolu);
                                var categoryIdStr = categoryResult.Item1;
                                var eslesmeId = categoryResult.Item2;
                                int categoryId = 0;
                                int.TryParse(categoryIdStr, out categoryId);

                                // The brand is checked first, so a row missing both brand and
                                // category is counted only under brand.
                                if (brandId == 0)
                                {
                                    counters.SkipNoBrand++;
                                    continue;
                                }
                                if (categoryId == 0)
                                {
                                    counters.SkipNoCategory++;
                                    continue;
                                }

                                // Each variant is a (barcode, stock, price) tuple. An empty list
                                // sends the row down the single-product path.
                                var variants = await GetVariantDetailsAsync(connection, tedarikci, urunKodu);
                                if (variants.Count > 0)
                                {
                                    var variantsWithStock = new global::System.Collections.Generic.List<(string Barcode, int Stock, string Price)>();

                                    // A separate connection, opened once per product that has
                                    // variants, runs the mapping checks while the main reader is
                                    // still open on the first connection.
                                    using (var stockCmdConn = new global::System.Data.SQLite.SQLiteConnection(dbPath))
                                    {
                                        stockCmdConn.Open();

                                        foreach (var v in variants)
                                        {
                                            // Only checks that a Trendyol mapping row exists for
                                            // this store, supplier and barcode; variants without
                                            // one are dropped.
                                            using (var stockCmd = new global::System.Data.SQLite.SQLiteCommand(@"
                SELECT 1
                FROM varyant_eslestirme
                WHERE platform        = 'Trendyol'
                  AND magaza          = @magaza
                  AND tedarikci       = @tedarikci
                  AND varyant_barkod  = @barkod
                LIMIT 1", stockCmdConn))
                                            {
                                                stockCmd.Parameters.AddWithValue("@magaza", magazaForDb);
                                                stockCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                                                stockCmd.Parameters.AddWithValue("@barkod", v.Item1);

                                                using (var stockRdr = stockCmd.ExecuteReader())
                                                {
                                                    if (stockRdr.Read())
                                                    {
                                                        variantsWithStock.Add(v);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // When no variant is mapped, the whole row is dropped without
                                    // touching any counter.
                                    if (variantsWithStock.Count == 0)
                                    {
                                        continue;
                                    }

                                    // From here on only mapped variants are used, in their
                                    // original order.
                                    variants = variantsWithStock;
                                }

                                if (variants.Count > 0)
                                {
                                    foreach (var (variantBarcode, variantStock, variantPriceStr) in variants)
                                    {
                                        decimal variantBasePrice = 0;
                                        // A failed parse leaves 0.
                                        decimal.TryParse(
                                            variantPriceStr,
                                            global::System.Globalization.NumberStyles.Any,
                                            global::System.Globalization.CultureInfo.InvariantCulture,
                                            out variantBasePrice
                                        );

                                        decimal variantSalePrice = 0;
                                        decimal variantListPrice = listPrice;

                                        // Unlike the product path, a zero variant price does not
                                        // skip the variant: it keeps sale price 0 and the
                                        // product's list price.
                                        if (variantBasePrice == 0)
                                        {
                                            variantSalePrice = 0;
                                        }
                                        else
                                        {
                                            // The same four-step rule order as for the product. A
                                            // miss here skips only this variant and counts it as
                                            // having no margin.
                                            decimal? variantFinalNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "kategori", kategoriYolu, variantBasePrice);
                                            if (!variantFinalNullable.HasValue)
                                                variantFinalNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "marka", urunMarka, variantBasePrice);
                                            if (!variantFinalNullable.HasValue)
                                                variantFinalNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", variantBasePrice);
                                            if (!variantFinalNullable.HasValue)
                                                variantFinalNullable = await GetAdjustedPriceAsync(connection, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", variantBasePrice);

                                            if (!variantFinalNullable.HasValue)
                                            {
                                                counters.SkipVariantNoMargin++;
                                                continue;
                                            }

                                            variantSalePrice = variantFinalNullable.Value;
                                            if (variantListPrice < variantSalePrice) variantListPrice = variantSalePrice;
                                        }

                                        // Looked up by the original variant barcode. With no
                                        // variant images, the product's images are used; those
                                        // already passed the https check, so only the variant's
                                        // own URLs can fail below.
                                        var variantImages = await GetVariantImagesAsync(connection, tedarikci, urunKodu, variantBarcode);
                                        if (variantImages == null || variantImages.Count == 0)
                                        {
                                            variantImages = productImages;
                                        }

                                        bool variantHttpsOk = true;
                                        for (int i = 0; i < variantImages.Count; i++)
                                        {
                                            if (!variantImages[i].StartsWith("https://", global::System.StringComparison.OrdinalIgnoreCase))
                                            {
                                                variantHttpsOk = false;
                                                break;
                                            }
                                        }
                                        if (!variantHttpsOk)
                                        {
                                            counters.SkipImageNotHttps++;
                                            continue;
                                        }

                                        // The barcode starts as the supplier's variant barcode,
                                        // and null becomes empty.
                                        string finalBarcode = variantBarcode ?? "";
                                        if (kodAyar != null)
                                        {
                                            // The check lowercases the setting, so "Evet" or
                                            // "EVET" also enable barcode rewriting; any other
                                            // value leaves the barcode unchanged.
                                            bool varyantBarkodDegistirEvet =
                                                !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) &&
                                                kodAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

                                            bool rastgele = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool onK = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool sonK = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                            if (varyantBarkodDegistirEvet)
                                            {
                                                // Prefix and suffix apply only when no random type
                                                // is set: "AB" + "555" + "-X" gives "AB555-X".
                                                if (!rastgele && (onK || sonK))
                                                {
                                                    finalBarcode = (onK ? kodAyar.OnKod : "") + finalBarcode + (sonK ? kodAyar.ArkaKod : "");
                                                }
                                                else if (rastgele)
                                                {
                                                    // The random code is requested with the variant
                                                    // barcode as input; a blank result keeps the current
                                                    // barcode.
                                                    var yeniVarBkd = await GetYeniUrunKoduAsync(connection, magazaForDb, finalBarcode, tedarikci);
                                                    if (!string.IsNullOrWhiteSpace(yeniVarBkd))
                                                    {
                                                        finalBarcode = yeniVarBkd;
                                                    }
                                                }
                                            }
                                        }

                                        // Built before the length checks, so a variant skipped
                                        // below simply discards this list.
                                        var variantImageObjects = new global::System.Collections.Generic.List<object>();
                                        for (int i = 0; i < variantImages.Count; i++)
                                        {
                                            variantImageObjects.Add(new { url = variantImages[i] });
                                        }

                                        // The barcode is also used as the stockCode, so the same
                                        // value must meet both the 40-character and the
                                        // 100-character limits.
                                        if (finalBarcode.Length > 40)
                                        {
                                            counters.SkipLenBarcode40++;
                                            continue;
                                        }
                                        if (finalBarcode.Length > 100)
                                        {
                                            counters.SkipLenStockCode100++;
                                            continue;
                                        }
                                        if (urunAdi.Length > 100)
                                        {
                                            counters.SkipLenTitle100++;
                                            continue;
                                        }
                                        if (aciklama.Length > 30000)
                                        {
                                            counters.SkipLenDesc30000++;
                                            continue;
                                        }

                                        // Attributes are looked up with the original barcode, not
                                        // the rewritten one.
                                        var attrs = await GetVariantAttributesAsync(connection, "Trendyol", magazaForDb, tedarikci, kategoriYolu, variantBarcode);
                                        var variantAttributes = attrs;

                                        // Category attributes are fetched again for every variant,
                                        // using the same mapping key.
                                        var mappingAttributes = await GetAttributesAsync(connection, eslesmeId);
                                        var finalAttributes = new global::System.Collections.Generic.List<object>();
                                        // Variant attributes take precedence: all of them are
                                        // copied first, and a category attribute is added only
                                        // when no variant attribute has its id.
                                        foreach (var ma in variantAttributes) finalAttributes.Add(ma);

                                        foreach (dynamic m in mappingAttributes)
                                        {
                                            // Ids are compared as strings. The "as" cast turns a
                                            // non-string id into null, and two nulls count as a
                                            // match.
                                            string mapKeyId = m.attributeId as string;
                                            bool replaced = false;

                                            foreach (dynamic v in variantAttributes)
                                            {
                                                string varKeyId = v.attributeId as string;
                                                if (mapKeyId == varKeyId)
                                                {
                                                    replaced = true;
                                                    break;
                                                }
                                            }
                                            if (!replaced)
                                            {
                                                finalAttributes.Add(m);
                                            }
                                        }

                                        // stockCode repeats the barcode. vatRate comes from the
                                        // current row of the still-open reader and falls back to
                                        // 20 when kdv_orani is blank or not a whole number: "18"
                                        // gives 18, while "18.5" gives 20.
                                        var finalProductObject = new
                                        {
                                            barcode = finalBarcode,
                                            title = urunAdi,
                                            productMainId = productMainId,
                                            brandId = brandId,
                                            categoryId = categoryId,
                                            stockCode = finalBarcode,
                                            dimensionalWeight = dimensionalWeightValue,
                                            description = aciklama,
                                            currencyType = "TRY",
                                            vatRate = int.TryParse(reader["kdv_orani"]?.ToString(), out int kdvInt) ? kdvInt : 20,
                                            cargoCompanyId = cargoCompanyId,
                                            images = variantImageObjects.ToArray(),
                                            attributes = finalAttributes.ToArray()
                                        };

                                        batchProductList.Add(finalProductObject);
                                    }
                                    // Skips the single-product item, since this row was sent as
                                    // variant items.
                                    continue;
                                }

                                // Without variants, productMainId also serves as the barcode and
                                // stock code.
                                var finalBarcode2 = productMainId;
                                // Attributes here come only from the category mapping, and VAT
                                // falls back to 20 as for variants.
                                var finalObj = new
                                {
                                    barcode = finalBarcode2,
                                    title = urunAdi,
                                    productMainId = productMainId,
                                    brandId = brandId,
                                    categoryId = categoryId,
                                    stockCode = finalBarcode2,
                                    dimensionalWeight = dimensionalWeightValue,
                                    description = aciklama,
                                    currencyType = "TRY",
                                    vatRate = int.TryParse(reader["kdv_orani"]?.ToString(), out int kdvIntSingle) ? kdvIntSingle : 20,
                                    cargoCompanyId = cargoCompanyId,
                                    images = productImageObjects,
                                    attributes = await GetAttributesAsync(connection, eslesmeId)
                                };

                                batchProductList.Add(finalObj);
                            }
                        }
                    } // using

                    // For 250 rows the pages hold 100, 100 and 50 rows, and the short third page
                    // ends the loop.
                    if (rowCount < batchSize) hasMoreProducts = false;
                    else offset += batchSize;

                    // Slicing only occurs when one page yields at least 1000 items. For example,
                    // 100 rows with 12 variants each give 1200 items: one slice of 1000, with 200
                    // left for the final send.
                    while (batchProductList.Count >= 1000)
                    {
                        // Take copies the items into a new list, so removing bad items from chunk
                        // leaves the buffer alone until RemoveRange below.
                        var chunk = batchProductList.Take(1000).ToList();
                        counters.ItemsBuffered += chunk.Count;

                        string apiUrl = $"https://apigw.trendyol.com/integration/product/sellers/{magazaId}/products";
                        // Price and stock are stripped only from this first payload, which the PUT
                        // and the POST retry share. The regrouped resends below serialize the
                        // items as built.
                        string jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(new { items = StripPriceAndStock(chunk) }, Newtonsoft.Json.Formatting.Indented);

                        // Only a 403 on the PUT triggers the POST retry after 3000 ms.
                        // Any other failure goes straight to the error branch below.
                        var chunkRes = await TryPutJsonToTrendyolAsync(apiUrl, jsonPayload, apiKey, apiSecretKey);
                        if (!chunkRes.IsSuccess && chunkRes.StatusCode == 403)
                        {
                            // PUT 403 verdiyse, POST dene
                            await global::System.Threading.Tasks.Task.Delay(3000);
                            chunkRes = await TrySendJsonToTrendyolAsync(apiUrl, jsonPayload, apiKey, apiSecretKey);
                        }

                        if (chunkRes.IsSuccess)
                        {
                            // When the response carries no id, "ok-" plus a 32-hex-digit GUID is
                            // stored, so every successful send records an id.
                            string batchReqId = !string.IsNullOrWhiteSpace(chunkRes.BatchRequestId)
                                ? chunkRes.BatchRequestId
                                : "ok-" + global::System.Guid.NewGuid().ToString("N");

                            counters.ChunksSent++;
                            counters.ItemsSent += chunk.Count;
                            UIThreadHelper.AppendTextSafe(
                                richTextBox1,
                                "[OK][TY] " + magazaAdi + "/" + tedarikci + $" → chunk size: {chunk.Count}, batch: {batchNumber}, requestId: {batchReqId}\n"
                            );
                            // Recorded once per successful send, under both the store id and the
                            // store name.
                            await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, batchReqId);
                        }
                        else
                        {
                            // After PUT and POST have both returned 403, the offending items are
                            // extracted and removed, and the rest are resent in groups of
                            // 200. Item i goes to group i / 200, so
                            // with a size of 100, 950 items form ten groups and the last holds 50.
                            // A group that gets 403 again is cleaned once more and resent once. A
                            // failure after that is not logged.
                            if (chunkRes.StatusCode == 403)
                            {
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"[WARN][TY] {magazaAdi}/{tedarikci} → chunk {chunk.Count} 403 aldı. Ayıklama başlatılıyor...\n"
                                );
                                // The removal affects only the copied slice; the buffer still
                                // drops all 1000 items afterwards.
                                var badCh = await DebugAndExtractBadProductsAsync(chunk, apiUrl, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                foreach (var itm in badCh) chunk.Remove(itm);

                                // Kalan parçaları küçük paketlerle gönder
                                var smallerChunks = chunk
                                    .Select((it, idx) => new { it, idx })
                                    .GroupBy(x => x.idx / 200)
                                    .Select(g => g.Select(x => x.it).ToList())
                                    .ToList();

                                // Groups are sent one after another with
                                // TrySendJsonToTrendyolAsync alone, with no PUT attempt first.
                                foreach (var sc in smallerChunks)
                                {
                                    string jsonSC = Newtonsoft.Json.JsonConvert.SerializeObject(
                                        new { items = sc }, Newtonsoft.Json.Formatting.Indented
                                    );
                                    // Any failure other than 403 leaves the group unsent without a
                                    // log line or counter.
                                    var resSC = await TrySendJsonToTrendyolAsync(apiUrl, jsonSC, apiKey, apiSecretKey);
                                    if (resSC.IsSuccess)
                                    {
                                        string bId = !string.IsNullOrWhiteSpace(resSC.BatchRequestId)
                                            ? resSC.BatchRequestId
                                            : "ok-" + global::System.Guid.NewGuid().ToString("N");

                                        counters.ChunksSent++;
                                        counters.ItemsSent += sc.Count;
                                        await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bId);
                                    }
                                    else if (resSC.StatusCode == 403)
                                    {
                                        // Runs the same extraction on the group and removes what
                                        // it returns; if nothing remains, the group is not resent.
                                        var badSC = await DebugAndExtractBadProductsAsync(sc, apiUrl, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                        foreach (var itmSC in badSC) sc.Remove(itmSC);

                                        if (sc.Count > 0)
                                        {
                                            string jsonSC2 = Newtonsoft.Json.JsonConvert.SerializeObject(
                                                new { items = sc }, Newtonsoft.Json.Formatting.Indented
                                            );
                                            var resSC2 = await TrySendJsonToTrendyolAsync(apiUrl, jsonSC2, apiKey, apiSecretKey);
                                            if (resSC2.IsSuccess)
                                            {
                                                string bId2 = !string.IsNullOrWhiteSpace(resSC2.BatchRequestId)
                                                    ? resSC2.BatchRequestId
                                                    : "ok-" + global::System.Guid.NewGuid().ToString("N");

                                                counters.ChunksSent++;
                                                counters.ItemsSent += sc.Count;
                                                await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bId2);
                                            }
                                        }
                                    }
                                    // Waits a random 250 to 799 ms after every group, the last one
                                    // included, because the upper bound is exclusive.
                                    await global::System.Threading.Tasks.Task.Delay(new global::System.Random().Next(250, 800));
                                }
                            }
                            else
                            {
                                // Logs at most the first 200 characters of the body; a null body
                                // prints nothing, because ?. skips the call together with its
                                // arguments.
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"[ERR][TY] Chunk hata: {chunkRes.StatusCode} body:{chunkRes.Body?.Substring(0, global::System.Math.Min(200, chunkRes.Body.Length))}\n"
                                );
                            }
                        }

                        // Always drops the first 1000 items whatever the outcome, so failed items
                        // are not retried in later slices. The loop stops once fewer than 1000
                        // remain.
                        batchProductList.RemoveRange(0, 1000);
                    }

                    // The remainder of the page, under 1000 items, is sent in one request with the
                    // same PUT-then-POST flow.
                    if (batchProductList.Count > 0)
                    {
                        counters.ItemsBuffered += batchProductList.Count;

                        string apiUrl = $"https://apigw.trendyol.com/integration/product/sellers/{magazaId}/products";
                        string jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(
                            new { items = StripPriceAndStock(batchProductList) }, Newtonsoft.Json.Formatting.Indented
                        );

                        // Only a 403 on this PUT leads to the three-second wait and the POST
                        // retry.
                        var finalRes = await TryPutJsonToTrendyolAsync(apiUrl, jsonPayload, apiKey, apiSecretKey);
                        if (!finalRes.IsSuccess && finalRes.StatusCode == 403)
                        {
                            await global::System.Threading.Tasks.Task.Delay(3000);
                            finalRes = await TrySendJsonToTrendyolAsync(apiUrl, jsonPayload, apiKey, apiSecretKey);
                        }

                        if (finalRes.IsSuccess)
                        {
                            string batchReqId = !string.IsNullOrWhiteSpace(finalRes.BatchRequestId)
                                ? finalRes.BatchRequestId
                                : "ok-" + global::System.Guid.NewGuid().ToString("N");

                            counters.ChunksSent++;
                            counters.ItemsSent += batchProductList.Count;
                            UIThreadHelper.AppendTextSafe(
                                richTextBox1,
                                "[OK][TY] " + magazaAdi + "/" + tedarikci + $" → chunk size: {batchProductList.Count}, batch: {batchNumber}, requestId: {batchReqId}\n"
                            );
                            // Stores the request id for this final send of the page.
                            await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, batchReqId);
                        }
                        else
                        {
                            if (finalRes.StatusCode == 403)
                            {
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"[WARN][TY] {magazaAdi}/{tedarikci} → final batch {batchProductList.Count} 403 aldı. Ayıklama başlatılıyor...\n"
                                );
                                // Extraction works on the buffer itself here, so bad items leave
                                // it and never reach productList.
                                var badFin = await DebugAndExtractBadProductsAsync(batchProductList, apiUrl, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                foreach (var itmF in badFin) batchProductList.Remove(itmF);

                                // Remaining items are split by position into groups of 200, so 450
                                // items become groups of 200, 200 and 50.
                                var finalChunks = batchProductList
                                    .Select((it, idx) => new { it, idx })
                                    .GroupBy(x => x.idx / 200)
                                    .Select(g => g.Select(x => x.it).ToList())
                                    .ToList();

                                foreach (var fc in finalChunks)
                                {
                                    string jsonFC = Newtonsoft.Json.JsonConvert.SerializeObject(
                                        new { items = fc }, Newtonsoft.Json.Formatting.Indented
                                    );
                                    // As with the slices, each group goes straight to
                                    // TrySendJsonToTrendyolAsync, and a non-403 failure is silent.
                                    var resFC = await TrySendJsonToTrendyolAsync(apiUrl, jsonFC, apiKey, apiSecretKey);
                                    if (resFC.IsSuccess)
                                    {
                                        string bId = !string.IsNullOrWhiteSpace(resFC.BatchRequestId)
                                            ? resFC.BatchRequestId
                                            : "ok-" + global::System.Guid.NewGuid().ToString("N");

                                        counters.ChunksSent++;
                                        counters.ItemsSent += fc.Count;
                                        await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bId);
                                    }
                                    else if (resFC.StatusCode == 403)
                                    {
                                        // A second 403 triggers one more cleanup, and the group is
                                        // resent once if anything is left.
                                        var badFC = await DebugAndExtractBadProductsAsync(fc, apiUrl, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                        foreach (var itmFC in badFC) fc.Remove(itmFC);

                                        if (fc.Count > 0)
                                        {
                                            string jsonFC2 = Newtonsoft.Json.JsonConvert.SerializeObject(
                                                new { items = fc }, Newtonsoft.Json.Formatting.Indented
                                            );
                                            var resFC2 = await TrySendJsonToTrendyolAsync(apiUrl, jsonFC2, apiKey, apiSecretKey);
                                            if (resFC2.IsSuccess)
                                            {
                                                string bId2 = !string.IsNullOrWhiteSpace(resFC2.BatchRequestId)
                                                    ? resFC2.BatchRequestId
                                                    : "ok-" + global::System.Guid.NewGuid().ToString("N");

                                                counters.ChunksSent++;
                                                counters.ItemsSent += fc.Count;
                                                await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bId2);
                                            }
                                        }
                                    }
                                    // The same random 250 to 799 ms pause follows every group.
                                    await global::System.Threading.Tasks.Task.Delay(new global::System.Random().Next(250, 800));
                                }
                            }
                            else
                            {
                                // Only non-403 failures of the page's final send reach this log
                                // line.
                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    $"[ERR][TY] Final batch hata: {finalRes.StatusCode} body:{finalRes.Body?.Substring(0, global::System.Math.Min(200, finalRes.Body.Length))}\n"
                                );
                            }
                        }

                        // The buffer is added whether the send succeeded or failed; only items
                        // removed during a 403 cleanup are left out.
                        productList.AddRange(batchProductList);
                    }
                }
            }

            // The returned JSON is built from productList as collected, without
            // StripPriceAndStock.
            string resultJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                new { items = productList }, Newtonsoft.Json.Formatting.Indented
            );

            // Stopped after serialization so the reported time covers the whole run. The early
            // returns above never reach the summary.
            swAll.Stop();
            // Skip lines report the counters as collected, so rows with no price rule show up
            // under brand, zero price and variant margin alike.
            UIThreadHelper.AppendTextSafe(
                richTextBox1,
                $"[ÖZET][TY] {magazaAdi}/{tedarikci}{(global::System.Environment.NewLine)}" +
                $"  İşlenen batch sayısı: {counters.Batches}{(global::System.Environment.NewLine)}" +
                $"  Buffer’a eklenen toplam item: {counters.ItemsBuffered}{(global::System.Environment.NewLine)}" +
                $"  Gönderilen chunk sayısı: {counters.ChunksSent}{(global::System.Environment.NewLine)}" +
                $"  Toplam gönderilen item: {counters.ItemsSent}{(global::System.Environment.NewLine)}" +
                $"  Skip (resim yok): {counters.SkipNoImages}{(global::System.Environment.NewLine)}" +
                $"  Skip (resim https değil): {counters.SkipImageNotHttps}{(global::System.Environment.NewLine)}" +
                $"  Skip (marka yok): {counters.SkipNoBrand}{(global::System.Environment.NewLine)}" +
                $"  Skip (kategori yok): {counters.SkipNoCategory}{(global::System.Environment.NewLine)}" +
                $"  Skip (productMainId>40): {counters.SkipLenProductMainId40}{(global::System.Environment.NewLine)}" +
                $"  Skip (barcode>40): {counters.SkipLenBarcode40}{(global::System.Environment.NewLine)}" +
                $"  Skip (stockCode>100): {counters.SkipLenStockCode100}{(global::System.Environment.NewLine)}" +
                $"  Skip (title>100): {counters.SkipLenTitle100}{(global::System.Environment.NewLine)}" +
                $"  Skip (desc>30000): {counters.SkipLenDesc30000}{(global::System.Environment.NewLine)}" +
                $"  Skip (varyant margin yok): {counters.SkipVariantNoMargin}{(global::System.Environment.NewLine)}" +
                $"  Toplam süre: {swAll.Elapsed}{(global::System.Environment.NewLine)}"
            );

            // Holds the items from each page's final buffer; items sent in 1000-item slices are
            // not included.
            return resultJson;
        }
    }
}
