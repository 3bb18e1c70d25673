/*
 * Builds an N11 product-creation request for one store and supplier from the local SQLite
 * catalogue, sends it, and logs each step to richTextBox1. Rows of urun_tablosu for the supplier
 * are read in rowid order and run through a chain of filters: kara_liste codes, stock, critical
 * stock, price, category mapping, HTTPS images, price rules, code length, and title and
 * description length. Each rejection increments one N11Counters field and moves on to the next
 * row. A surviving row becomes either one SKU, or one SKU per mapped variant with all of them
 * sharing the parent's ProductMainId. After the loop a summary is logged and the payload is
 * serialized and posted through TrySendJsonToN11Async. When a numeric TaskId comes back,
 * WaitAndLogN11TaskResultAsync is awaited before the JSON is returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Returns the indented JSON that was sent, or string.Empty when the store has no shipment
        /// template or no SKU survives filtering. A failed HTTP send still returns the JSON, so a
        /// non-empty result means a payload was built, not that N11 accepted it. appKey and
        /// appSecret are only passed through to the send and task-polling calls.
        /// </summary>
        private async Task<string> BuildJsonForN11TedarikciAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string appKey,
            string appSecret)
        {
            // Journal Mode=WAL with BusyTimeout=15000 lets this connection wait up to 15 seconds
            // for a lock instead of failing at once while other code uses the same file; the same
            // string is repeated for the variant-matching connection further down.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            // magazaForDb is the store key for every lookup below (shipment template, preparing
            // day, critical stock, kara_liste, price rules, code settings, variant mapping), so
            // all of those tables must hold the store in this same format.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            // One N11Counters instance collects counts for products and variants alike; the
            // summary logs at the end are its only readers.
            var counters = new N11Counters();

            // Skus starts empty and is appended in read order; if it is still empty at the end,
            // nothing is sent.
            var requestModel = new N11CreateProductRequest
            {
                Payload = new N11CreateProductPayload
                {
                    Integrator = "PazarApi"
                }
            };

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // These three store-level settings are read once per call and reused for every
                // product row.
                string shipmentTemplate = await GetN11ShipmentTemplateAsync(conn, magazaForDb);
                int preparingDay = await GetN11PreparingDayAsync(conn, magazaForDb);
                // A kritikStok of zero or less turns the critical-stock filter off; see the checks
                // inside the loop.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "N11", magazaForDb, tedarikci);

                // Without a shipment template the method logs and returns before the blacklist or
                // products are read, so no summary is written and nothing is sent.
                if (string.IsNullOrWhiteSpace(shipmentTemplate))
                {
                    UIThreadHelper.AppendTextSafe(
                        richTextBox1,
                        "[N11][HATA] " + magazaAdi + " için kargo_secim tablosunda kargo_adi bulunamadı.\n");
                    return string.Empty;
                }

                // OrdinalIgnoreCase lets a stored code match regardless of letter case, e.g. a
                // stored 'abc12' blocks a product coded 'ABC12'. The set is checked both for
                // product codes and for variant barcodes.
                HashSet<string> yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // kara_liste lives in its own database file, which is opened and closed here
                // before the product reader starts, so the whole list is in memory for the loop.
                string klConnStr = "Data Source=kara_liste.sqlite;Version=3;";
                using (var klConn = new SQLiteConnection(klConnStr))
                {
                    await klConn.OpenAsync();

                    using (var klCmd = klConn.CreateCommand())
                    {
                        klCmd.CommandText = @"
SELECT urun_kodu
FROM kara_liste
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci";
                        klCmd.Parameters.AddWithValue("@magaza", magazaForDb);
                        klCmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                        using (var rdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                // Blank codes are ignored and the rest are trimmed before being
                                // stored.
                                string kod = rdr["urun_kodu"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(kod))
                                    yasakliKodlar.Add(kod.Trim());
                            }
                        }
                    }
                }

                // ORDER BY rowid keeps SKUs in the payload in the order the rows were inserted.
                string sql = @"
SELECT urun_kodu,
       urun_adi,
       kategori_yolu,
       stok,
       desi,
       fiyat,
       piyasa_fiyati,
       aciklama,
       kdv_orani,
       barkod
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    // kaynak_adi is compared with the supplier name, so only this supplier's rows
                    // are read.
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                    // The reader stays open on conn while the helper lookups inside the loop run
                    // further queries on the same connection.
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            // TotalProducts counts every row read, including rows that are later
                            // skipped.
                            counters.TotalProducts++;

                            string urunKodu = rdr["urun_kodu"]?.ToString() ?? string.Empty;
                            string urunAdi = rdr["urun_adi"]?.ToString() ?? string.Empty;
                            string kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? string.Empty;
                            string aciklama = rdr["aciklama"]?.ToString() ?? string.Empty;
                            string barkod = rdr["barkod"]?.ToString() ?? string.Empty;

                            // The blacklist is tested first, so a listed product counts only under
                            // SkipBlackList even if it would also fail later checks. At product
                            // level each row increments at most one skip counter, namely the first
                            // check it fails.
                            if (yasakliKodlar.Contains(urunKodu))
                            {
                                counters.SkipBlackList++;
                                continue;
                            }

                            int stok = 0;
                            // A failed parse leaves stok at 0, so a missing or non-integer value
                            // such as '4.5' is treated as no stock and skipped below. Values above
                            // 999999 are capped, not rejected.
                            int.TryParse(rdr["stok"]?.ToString(), out stok);
                            if (stok > 999999)
                                stok = 999999;

                            decimal fiyat = 0;
                            // Prices are parsed with the invariant culture, so '149.90' reads as
                            // 149.90. A value that does not parse leaves 0, and the row is then
                            // skipped as zero price.
                            decimal.TryParse(
                                rdr["fiyat"]?.ToString(),
                                NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out fiyat);

                            decimal piyasaFiyati = 0;
                            // A market price that fails to parse stays 0. It only serves as the
                            // list price before the floor is applied, so 0 just means the list
                            // price ends up equal to the sale price.
                            decimal.TryParse(
                                rdr["piyasa_fiyati"]?.ToString(),
                                NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out piyasaFiyati);

                            int kdvOrani = 20;
                            // int.TryParse writes 0 to kdvOrani on failure, so the default of 20
                            // has to be set again here. NormalizeN11VatRate converts the value
                            // when the SKU is built.
                            if (!int.TryParse(rdr["kdv_orani"]?.ToString(), out kdvOrani)) kdvOrani = 20;

                            // The filters run only after all fields are parsed; zero or negative
                            // stock is rejected before the critical-stock test.
                            if (stok <= 0)
                            {
                                counters.SkipStockZero++;
                                continue;
                            }

                            // Stock equal to the threshold is also rejected: with kritikStok 5, a
                            // stok of 5 is skipped and a stok of 6 passes.
                            if (kritikStok > 0 && stok <= kritikStok)
                            {
                                counters.SkipCriticalStock++;
                                continue;
                            }

                            if (fiyat <= 0)
                            {
                                counters.SkipPriceZero++;
                                continue;
                            }

                            // The brand is used only as the second price-rule key, when the
                            // category rule gives no result.
                            string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                            // Item1 is the N11 category id placed in the SKU. Item2 is the mapping
                            // row id, used later to look up attributes. A blank category id means
                            // this kategori_yolu has no N11 mapping for the store and supplier.
                            var eslesme = await GetPazaryeriKategoriIdAsync(conn, "N11", magazaForDb, tedarikci, kategoriYolu);
                            string n11KategoriId = eslesme.Item1;
                            string eslesmeId = eslesme.Item2;

                            if (string.IsNullOrWhiteSpace(n11KategoriId))
                            {
                                counters.SkipNoCategoryMatch++;
                                continue;
                            }

                            List<string> productImages = await GetProductImagesAsync(conn, tedarikci, urunKodu);
                            // A null or empty image list rejects the product here. Only the
                            // variant branch falls back from variant images to these product
                            // images.
                            if (productImages == null || productImages.Count == 0)
                            {
                                counters.SkipNoImages++;
                                continue;
                            }

                            if (!productImages.All(x => !string.IsNullOrWhiteSpace(x) && x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                            {
                                counters.SkipImageNotHttps++;
                                continue;
                            }

                            // salePrice starts as the supplier price but is always replaced by a
                            // price-rule result, because the row is skipped when no rule applies.
                            decimal basePrice = fiyat;
                            decimal salePrice = fiyat;
                            decimal listPrice = piyasaFiyati;

                            // Price rules are tried in a fixed order: kategori by kategori_yolu,
                            // then marka by brand (only when the brand is non-blank), then tip
                            // 'Aralıklı', then tip 'Sabit'. The first non-null result wins, so a
                            // category rule overrides any brand or general rule.
                            decimal? adjusted = await GetAdjustedPriceAsync(
                                conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice);

                            if (!adjusted.HasValue && !string.IsNullOrWhiteSpace(urunMarka))
                            {
                                adjusted = await GetAdjustedPriceAsync(
                                    conn, "N11", magazaForDb, tedarikci, "marka", urunMarka, basePrice);
                            }

                            if (!adjusted.HasValue)
                            {
                                adjusted = await GetAdjustedPriceAsync(
                                    conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice);
                            }

                            if (!adjusted.HasValue)
                            {
                                adjusted = await GetAdjustedPriceAsync(
                                    conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", basePrice);
                            }

                            // None of the four rule kinds produced a price, so the product cannot
                            // be priced and is skipped.
                            if (!adjusted.HasValue)
                            {
                                counters.SkipNoMargin++;
                                continue;
                            }

                            salePrice = adjusted.Value;

                            // The list price may not fall below the sale price: with piyasa_fiyati
                            // 100 and an adjusted sale price of 120, ListPrice becomes 120.
                            if (listPrice < salePrice)
                                listPrice = salePrice;

                            string productMainId = urunKodu;
                            string stockCode = urunKodu;
                            // The supplier barcode is used when present, otherwise the product
                            // code. productMainId and stockCode both start out as the product
                            // code.
                            string finalBarcode = string.IsNullOrWhiteSpace(barkod) ? urunKodu : barkod;

                            // Code-change settings are read for this store and supplier on every
                            // row. A null result leaves all three codes unchanged.
                            KodDegistirAyar kodAyar = await GetN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci);

                            // All three flags come from the same kodAyar; when kodAyar is null,
                            // all three are false.
                            bool kodDegistirInvert = !string.IsNullOrWhiteSpace(kodAyar?.RastgeleBarkodTipi);
                            bool onKodVar = !string.IsNullOrWhiteSpace(kodAyar?.OnKod);
                            bool arkaKodVar = !string.IsNullOrWhiteSpace(kodAyar?.ArkaKod);

                            // A non-blank RastgeleBarkodTipi takes precedence over prefix and
                            // suffix. The replacement code from GetN11YeniUrunKoduAsync is used
                            // for all three fields, and if it comes back blank the original codes
                            // stay.
                            if (kodDegistirInvert)
                            {
                                string yeniKod = await GetN11YeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                                if (!string.IsNullOrWhiteSpace(yeniKod))
                                {
                                    productMainId = yeniKod;
                                    stockCode = yeniKod;
                                    finalBarcode = yeniKod;
                                }
                            }
                            else if (onKodVar || arkaKodVar)
                            {
                                // Prefix and suffix wrap the product code, e.g. OnKod 'AB',
                                // urunKodu '123' and ArkaKod 'X' give 'AB123X'. The result also
                                // replaces the supplier barcode.
                                string en = (onKodVar ? kodAyar.OnKod : "") + urunKodu + (arkaKodVar ? kodAyar.ArkaKod : "");
                                productMainId = en;
                                stockCode = en;
                                finalBarcode = en;
                            }

                            // Length limits are checked after the code change, so a long prefix or
                            // suffix can push an otherwise valid code past 255 characters.
                            if (productMainId.Length > 255)
                            {
                                counters.SkipLenProductMainId++;
                                continue;
                            }

                            if (stockCode.Length > 255)
                            {
                                counters.SkipLenStockCode++;
                                continue;
                            }

                            // The title needs at least 3 characters after trimming and at most 255
                            // before trimming, so '  ab ' fails on its trimmed length of 2.
                            if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Trim().Length < 3 || urunAdi.Length > 255)
                            {
                                counters.SkipLenTitle++;
                                continue;
                            }

                            // A blank description is allowed; only a description longer than 30000
                            // characters is rejected.
                            if (!string.IsNullOrWhiteSpace(aciklama) && aciklama.Length > 30000)
                            {
                                counters.SkipLenDescription++;
                                continue;
                            }

                            // Each tuple holds a variant barcode, its quantity and its base price
                            // as text. An empty list sends the row down the single-SKU branch.
                            List<(string Barkod, int Quantity, string BasePrice)> variantDetails =
                                await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                            if (variantDetails.Count > 0)
                            {
                                // VariantProducts and TotalVariants are counted before mapping, so
                                // they include variants that are dropped later.
                                counters.VariantProducts++;
                                counters.TotalVariants += variantDetails.Count;

                                List<(string Barkod, int Quantity, string BasePrice)> matchedVariants =
                                    new List<(string Barkod, int Quantity, string BasePrice)>();

                                // A separate connection to the same database file is opened for
                                // the mapping lookups. It is closed once all of this product's
                                // variants have been checked.
                                using (var klConn2 = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                                {
                                    await klConn2.OpenAsync();

                                    foreach (var pair in variantDetails)
                                    {
                                        // A variant is kept only if varyant_eslestirme has a row
                                        // for this platform, store, supplier, category path and
                                        // barcode; ExecuteScalarAsync returns null when there is
                                        // no such row.
                                        using (var cmdMap = new SQLiteCommand(@"
SELECT 1
FROM varyant_eslestirme
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @kategoriYolu
  AND varyant_barkod = @barkod
LIMIT 1", klConn2))
                                        {
                                            cmdMap.Parameters.AddWithValue("@magaza", magazaForDb);
                                            cmdMap.Parameters.AddWithValue("@tedarikci", tedarikci);
                                            cmdMap.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);
                                            cmdMap.Parameters.AddWithValue("@barkod", pair.Barkod);

                                            var found = await cmdMap.ExecuteScalarAsync();
                                            if (found != null)
                                            {
                                                matchedVariants.Add(pair);
                                            }
                                        }
                                    }
                                }

                                // When none of the variants is mapped, the whole product is
                                // skipped and counted once, not once per variant.
                                if (matchedVariants.Count == 0)
                                {
                                    counters.SkipVariantNotMatched++;
                                    continue;
                                }

                                // Product-level attributes are read once here and merged into each
                                // variant's attribute list below.
                                List<dynamic> productAttributes = await GetAttributesAsync(conn, eslesmeId);

                                foreach (var variant in matchedVariants)
                                {
                                    // Variant barcodes are checked against the same blacklist set.
                                    // The skip counters below are the same ones used at product
                                    // level, so the summary mixes product and variant skips.
                                    if (yasakliKodlar.Contains(variant.Barkod))
                                    {
                                        counters.SkipBlackList++;
                                        continue;
                                    }

                                    // The variant's own quantity is used, not the parent's stok,
                                    // with the same 999999 cap, zero check and critical threshold.
                                    int variantQuantity = variant.Quantity;
                                    if (variantQuantity > 999999)
                                        variantQuantity = 999999;

                                    if (variantQuantity <= 0)
                                    {
                                        counters.SkipStockZero++;
                                        continue;
                                    }

                                    if (kritikStok > 0 && variantQuantity <= kritikStok)
                                    {
                                        counters.SkipCriticalStock++;
                                        continue;
                                    }

                                    decimal variantBasePrice = 0;
                                    // The variant base price replaces the parent price and goes
                                    // through the same four-step rule chain, so a variant can be
                                    // priced differently from its parent.
                                    decimal.TryParse(
                                        variant.BasePrice,
                                        NumberStyles.Any,
                                        CultureInfo.InvariantCulture,
                                        out variantBasePrice);

                                    if (variantBasePrice <= 0)
                                    {
                                        counters.SkipPriceZero++;
                                        continue;
                                    }

                                    decimal? variantAdjusted = await GetAdjustedPriceAsync(
                                        conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, variantBasePrice);

                                    if (!variantAdjusted.HasValue && !string.IsNullOrWhiteSpace(urunMarka))
                                    {
                                        variantAdjusted = await GetAdjustedPriceAsync(
                                            conn, "N11", magazaForDb, tedarikci, "marka", urunMarka, variantBasePrice);
                                    }

                                    if (!variantAdjusted.HasValue)
                                    {
                                        variantAdjusted = await GetAdjustedPriceAsync(
                                            conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", variantBasePrice);
                                    }

                                    if (!variantAdjusted.HasValue)
                                    {
                                        variantAdjusted = await GetAdjustedPriceAsync(
                                            conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", variantBasePrice);
                                    }

                                    if (!variantAdjusted.HasValue)
                                    {
                                        counters.SkipNoMargin++;
                                        continue;
                                    }

                                    decimal variantSalePrice = variantAdjusted.Value;
                                    // The parent's piyasa_fiyati is the variant's list price,
                                    // raised to the variant sale price when it is lower.
                                    decimal variantListPrice = piyasaFiyati;
                                    if (variantListPrice < variantSalePrice)
                                        variantListPrice = variantSalePrice;

                                    // Variant-specific images are used when any exist; otherwise
                                    // the parent's images are reused. Either way the result must
                                    // still pass the HTTPS rule.
                                    List<string> variantImages = await GetVariantImagesAsync(conn, tedarikci, urunKodu, variant.Barkod);
                                    if (variantImages == null || variantImages.Count == 0)
                                    {
                                        variantImages = productImages;
                                    }

                                    if (variantImages == null || variantImages.Count == 0)
                                    {
                                        counters.SkipNoImages++;
                                        continue;
                                    }

                                    if (!variantImages.All(x => !string.IsNullOrWhiteSpace(x) && x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        counters.SkipImageNotHttps++;
                                        continue;
                                    }

                                    // Every variant keeps the parent's productMainId, which groups
                                    // them under one product. Stock code and barcode come from the
                                    // variant barcode, and a blank barcode falls back to urunKodu.
                                    string variantProductMainId = productMainId;
                                    string variantStockCode = variant.Barkod;
                                    string variantFinalBarcode = variant.Barkod;

                                    if (string.IsNullOrWhiteSpace(variantFinalBarcode))
                                        variantFinalBarcode = urunKodu;

                                    if (kodAyar != null)
                                    {
                                        // Variant codes change only when VaryantBarkodDegistir
                                        // equals 'evet' after trimming, ignoring case. Otherwise
                                        // the code settings affect only the shared productMainId.
                                        bool varyantBarkodDegistir =
                                            !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) &&
                                            kodAyar.VaryantBarkodDegistir.Trim().Equals("evet", StringComparison.OrdinalIgnoreCase);

                                        if (varyantBarkodDegistir)
                                        {
                                            bool invert = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool onKod = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool arkaKod = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                            // The same precedence as for the parent applies: a
                                            // replacement code first, else prefix and suffix
                                            // around variant.Barkod. productMainId is not changed
                                            // here.
                                            if (invert)
                                            {
                                                string yeniVaryantKodu = await GetN11YeniUrunKoduAsync(magazaForDb, variant.Barkod, tedarikci);
                                                if (!string.IsNullOrWhiteSpace(yeniVaryantKodu))
                                                {
                                                    variantStockCode = yeniVaryantKodu;
                                                    variantFinalBarcode = yeniVaryantKodu;
                                                }
                                            }
                                            else if (onKod || arkaKod)
                                            {
                                                string enVaryant = (onKod ? kodAyar.OnKod : "") + variant.Barkod + (arkaKod ? kodAyar.ArkaKod : "");
                                                variantStockCode = enVaryant;
                                                variantFinalBarcode = enVaryant;
                                            }
                                        }
                                    }

                                    if (variantProductMainId.Length > 255)
                                    {
                                        counters.SkipLenProductMainId++;
                                        continue;
                                    }

                                    if (variantStockCode.Length > 255)
                                    {
                                        counters.SkipLenStockCode++;
                                        continue;
                                    }

                                    // Title and description are the parent's, so these checks give
                                    // the same answer for every variant of a product.
                                    if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Trim().Length < 3 || urunAdi.Length > 255)
                                    {
                                        counters.SkipLenTitle++;
                                        continue;
                                    }

                                    if (!string.IsNullOrWhiteSpace(aciklama) && aciklama.Length > 30000)
                                    {
                                        counters.SkipLenDescription++;
                                        continue;
                                    }

                                    // Variant attributes are added first, so for any attribute id
                                    // present in both lists the variant's value is the one kept.
                                    List<dynamic> variantAttributes = await GetVariantAttributesAsync(
                                        conn, "N11", magazaForDb, tedarikci, kategoriYolu, variant.Barkod);

                                    var skuAttributes = new List<N11AttributeItem>();

                                    foreach (var attr in variantAttributes)
                                    {
                                        string attrIdRaw = attr.attributeId;
                                        long attrId;
                                        // Attributes whose id is not a whole number are dropped.
                                        if (!long.TryParse(attrIdRaw, out attrId))
                                            continue;

                                        string valueIdRaw = null;
                                        string customValue = null;

                                        // The dynamic rows may lack these members. The empty catch
                                        // leaves the value null in that case instead of aborting
                                        // the SKU.
                                        try { valueIdRaw = attr.attributeValueId; } catch { }
                                        try { customValue = attr.customAttributeValue; } catch { }

                                        // A blank or non-numeric value id becomes null, and a
                                        // blank custom value also becomes null.
                                        long? valueId = null;
                                        if (!string.IsNullOrWhiteSpace(valueIdRaw))
                                        {
                                            long parsedValueId;
                                            if (long.TryParse(valueIdRaw, out parsedValueId))
                                                valueId = parsedValueId;
                                        }

                                        skuAttributes.Add(new N11AttributeItem
                                        {
                                            Id = attrId,
                                            ValueId = valueId,
                                            CustomValue = string.IsNullOrWhiteSpace(customValue) ? null : customValue
                                        });
                                    }

                                    foreach (var attr in productAttributes)
                                    {
                                        string pAttrIdRaw = attr.attributeId;
                                        long pAttributeId;
                                        if (!long.TryParse(pAttrIdRaw, out pAttributeId))
                                            continue;

                                        // Product attributes only fill ids the variant lacks:
                                        // variant ids {5} and product ids {5, 7} give 5 from the
                                        // variant and 7 from the product.
                                        bool exists = skuAttributes.Any(x => x.Id == pAttributeId);
                                        if (exists)
                                            continue;

                                        string pValueIdRaw = null;
                                        string pCustomValue = null;

                                        try { pValueIdRaw = attr.attributeValueId; } catch { }
                                        try { pCustomValue = attr.customAttributeValue; } catch { }

                                        long? pValueId = null;
                                        if (!string.IsNullOrWhiteSpace(pValueIdRaw))
                                        {
                                            long parsedPValueId;
                                            if (long.TryParse(pValueIdRaw, out parsedPValueId))
                                                pValueId = parsedPValueId;
                                        }

                                        skuAttributes.Add(new N11AttributeItem
                                        {
                                            Id = pAttributeId,
                                            ValueId = pValueId,
                                            CustomValue = string.IsNullOrWhiteSpace(pCustomValue) ? null : pCustomValue
                                        });
                                    }

                                    var skuImages = new List<N11ImageItem>();
                                    // Image Order is the zero-based position in the list, so the
                                    // first URL gets 0.
                                    for (int i = 0; i < variantImages.Count; i++)
                                    {
                                        skuImages.Add(new N11ImageItem
                                        {
                                            Url = variantImages[i],
                                            Order = i
                                        });
                                    }

                                    // long.Parse expects n11KategoriId to be numeric text.
                                    // CurrencyType is fixed to TL and MaxPurchaseQuantity to 5 for
                                    // every SKU.
                                    var skuItem = new N11SkuItem
                                    {
                                        Title = urunAdi,
                                        Description = aciklama,
                                        CategoryId = long.Parse(n11KategoriId),
                                        CurrencyType = "TL",
                                        ProductMainId = variantProductMainId,
                                        PreparingDay = preparingDay,
                                        ShipmentTemplate = shipmentTemplate,
                                        MaxPurchaseQuantity = 5,
                                        StockCode = variantStockCode,
                                        CatalogId = null,
                                        Barcode = string.IsNullOrWhiteSpace(variantFinalBarcode) ? null : variantFinalBarcode,
                                        Quantity = variantQuantity,
                                        Images = skuImages,
                                        Attributes = skuAttributes,
                                        SalePrice = variantSalePrice,
                                        ListPrice = variantListPrice,
                                        VatRate = NormalizeN11VatRate(kdvOrani)
                                    };

                                    // Each mapped variant that passes becomes its own entry in
                                    // Skus.
                                    requestModel.Payload.Skus.Add(skuItem);

                                    UIThreadHelper.AppendTextSafe(
                                        richTextBox1,
                                        "[N11][HAZIRLANDI-VARYANT] " + urunKodu + " / " + variant.Barkod + " / stockCode=" + variantStockCode + "\n");
                                }
                            }
                            else
                            {
                                // Single-SKU path: the product's own codes, stock, prices and
                                // images go into one entry, with attributes taken from the
                                // category mapping only.
                                counters.SimpleProducts++;

                                List<dynamic> productAttributes = await GetAttributesAsync(conn, eslesmeId);

                                var skuAttributes = new List<N11AttributeItem>();
                                foreach (var attr in productAttributes)
                                {
                                    string attrIdRaw = attr.attributeId;
                                    long attrId;
                                    if (!long.TryParse(attrIdRaw, out attrId))
                                        continue;

                                    string valueIdRaw = null;
                                    string customValue = null;

                                    try { valueIdRaw = attr.attributeValueId; } catch { }
                                    try { customValue = attr.customAttributeValue; } catch { }

                                    long? valueId = null;
                                    if (!string.IsNullOrWhiteSpace(valueIdRaw))
                                    {
                                        long parsedValueId;
                                        if (long.TryParse(valueIdRaw, out parsedValueId))
                                            valueId = parsedValueId;
                                    }

                                    skuAttributes.Add(new N11AttributeItem
                                    {
                                        Id = attrId,
                                        ValueId = valueId,
                                        CustomValue = string.IsNullOrWhiteSpace(customValue) ? null : customValue
                                    });
                                }

                                var skuImages = new List<N11ImageItem>();
                                for (int i = 0; i < productImages.Count; i++)
                                {
                                    skuImages.Add(new N11ImageItem
                                    {
                                        Url = productImages[i],
                                        Order = i
                                    });
                                }

                                // The same fields as a variant SKU, filled from the parent's
                                // stockCode, finalBarcode, stok and prices.
                                var singleSku = new N11SkuItem
                                {
                                    Title = urunAdi,
                                    Description = aciklama,
                                    CategoryId = long.Parse(n11KategoriId),
                                    CurrencyType = "TL",
                                    ProductMainId = productMainId,
                                    PreparingDay = preparingDay,
                                    ShipmentTemplate = shipmentTemplate,
                                    MaxPurchaseQuantity = 5,
                                    StockCode = stockCode,
                                    CatalogId = null,
                                    Barcode = string.IsNullOrWhiteSpace(finalBarcode) ? null : finalBarcode,
                                    Quantity = stok,
                                    Images = skuImages,
                                    Attributes = skuAttributes,
                                    SalePrice = salePrice,
                                    ListPrice = listPrice,
                                    VatRate = NormalizeN11VatRate(kdvOrani)
                                };

                                requestModel.Payload.Skus.Add(singleSku);

                                UIThreadHelper.AppendTextSafe(
                                    richTextBox1,
                                    "[N11][HAZIRLANDI-TEKİL] " + urunKodu + " / " + urunAdi + "\n");
                            }
                        }
                    }
                }
            }

            // The summary is logged whether or not anything is sent.
            UIThreadHelper.AppendTextSafe(richTextBox1,
                "[N11][ÖZET] Mağaza: " + magazaAdi + " / Tedarikçi: " + tedarikci + "\n");

            UIThreadHelper.AppendTextSafe(richTextBox1,
                string.Format(
                    "[N11][ÖZET] Toplam Ürün: {0}, Tekil: {1}, Varyantlı: {2}, Toplam Varyant: {3}\n",
                    counters.TotalProducts,
                    counters.SimpleProducts,
                    counters.VariantProducts,
                    counters.TotalVariants));

            UIThreadHelper.AppendTextSafe(richTextBox1,
                string.Format(
                    "[N11][ÖZET] Skip -> Kategori:{0}, Resim:{1}, HttpsResim:{2}, Stok0:{3}, KritikStok:{4}, Fiyat0:{5}, KarYok:{6}, KaraListe:{7}, productMainId:{8}, stockCode:{9}, title:{10}, description:{11}, varyantEşleşmeYok:{12}\n",
                    counters.SkipNoCategoryMatch,
                    counters.SkipNoImages,
                    counters.SkipImageNotHttps,
                    counters.SkipStockZero,
                    counters.SkipCriticalStock,
                    counters.SkipPriceZero,
                    counters.SkipNoMargin,
                    counters.SkipBlackList,
                    counters.SkipLenProductMainId,
                    counters.SkipLenStockCode,
                    counters.SkipLenTitle,
                    counters.SkipLenDescription,
                    counters.SkipVariantNotMatched));

            // With no SKUs no request is made and string.Empty is returned, as in the
            // missing-template case.
            if (requestModel.Payload.Skus.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[N11][UYARI] Gönderilecek uygun ürün bulunamadı.\n");
                return string.Empty;
            }

            // The indented JSON is both the request body and the return value.
            string previewJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestModel, Newtonsoft.Json.Formatting.Indented);

            // The count here is the number of SKUs, so each variant counts as one.
            UIThreadHelper.AppendTextSafe(richTextBox1,
                $"[N11][GÖNDERİM] {magazaAdi}/{tedarikci} için {requestModel.Payload.Skus.Count} tekil ürün gönderiliyor...\n");

            // The outcome is read from IsSuccess, StatusCode, TaskId and ResponseContent of the
            // returned N11SendResult.
            N11SendResult sendResult = await TrySendJsonToN11Async(previewJson, appKey, appSecret);

            if (sendResult.IsSuccess)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    string.Format("[N11][BAŞARILI] HTTP {0} / TaskId: {1}\n",
                    sendResult.StatusCode,
                    sendResult.TaskId ?? "-"));

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[N11][YANIT]\n" + sendResult.ResponseContent + "\n");

                // Task details are polled only when TaskId parses as a long; otherwise a warning
                // is logged and the method returns without waiting.
                long taskIdNum;
                if (!string.IsNullOrWhiteSpace(sendResult.TaskId) &&
                    long.TryParse(sendResult.TaskId, out taskIdNum))
                {
                    await WaitAndLogN11TaskResultAsync(taskIdNum, magazaAdi, tedarikci, appKey, appSecret);
                }
                else
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        "[N11][UYARI] TaskId parse edilemedi, task detay sorgusu atlanıyor.\n");
                }
            }
            else
            {
                // On failure the status code and raw response are logged, but the built JSON is
                // still returned below.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    string.Format("[N11][HATA] HTTP {0}\n", sendResult.StatusCode));

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[N11][YANIT]\n" + sendResult.ResponseContent + "\n");
            }

            // Reached after both a successful and a failed send.
            return previewJson;
        }
    }
}
