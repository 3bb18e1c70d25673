/*
 * Builds the list of N11 listing items for one store and supplier from the local SQLite product
 * table, applying filters, price rules, code rewriting, attributes and images along the way.
 * Store-level settings (shipment template, preparing day, critical stock) and the supplier's
 * blacklist are loaded once before the product loop, and a missing shipment template ends the call
 * with an empty list. Each product row passes a fixed chain of skip checks, and every skip
 * increments exactly one N11Counters field. A product with variant rows yields one item per
 * matched variant that survives its own checks, and a product without variants yields one item.
 * Every helper lookup inside the loop reuses the connection whose reader is still open, and the
 * counters are written to the log as a summary at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Diagnostics.Contracts;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.ServiceModel.Channels;
using FuzzySharp;
using MySql.Data.MySqlClient;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Drive.v3.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using OpenAI;
using OpenAI.Files;
using OpenAI.Chat;
using OpenAI.VectorStores;
using System.ClientModel;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using static System.Net.WebRequestMethods;
using System.Text.Encodings.Web;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region N11 Sku Builder

        /// <summary>
        /// Returns the listing items ready to send; the list is empty when no shipment template is
        /// configured or when every product is skipped. When tekUrunKodu is given, only the row
        /// with that product code is read, and logKutusu chooses which text box receives the log
        /// lines.
        /// </summary>
        private async Task<List<N11SkuItem>> BuildN11SkuListForTedarikciAsync(string magazaAdi, string magazaId, string tedarikci, string? tekUrunKodu = null, RichTextBox? logKutusu = null)
        {
            // When no log box is passed, the form's richTextBox1 receives all messages.
            var rtbN11Log = logKutusu ?? richTextBox1;
            // WAL journal mode lets readers work alongside a writer on the same file, and
            // BusyTimeout makes SQLite wait up to 15000 ms on a locked database before failing.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            // This store key is passed to every settings, blacklist, pricing and mapping lookup
            // below, so all of them must use the same form of the store name.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            // Each counter records one reason a product or variant was dropped, plus totals for
            // the summary log at the end.
            var counters = new N11Counters();
            var skuList = new List<N11SkuItem>();

            using (var conn = new SQLiteConnection(connStr))
            {
                await conn.OpenAsync();

                // These three settings are read once per call, not once per product. A kritikStok
                // of zero or less turns off the critical-stock check further down.
                string shipmentTemplate = await GetN11ShipmentTemplateAsync(conn, magazaForDb);
                int preparingDay = await GetN11PreparingDayAsync(conn, magazaForDb);
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "N11", magazaForDb, tedarikci);

                // This check returns before the product query and before the summary log lines, so
                // the log shows only this error for the store.
                if (string.IsNullOrWhiteSpace(shipmentTemplate))
                {
                    UIThreadHelper.AppendTextSafe(rtbN11Log, $"[N11][HATA] {magazaAdi} için kargo_secim tablosunda kargo_adi bulunamadı.\n");
                    return skuList;
                }

                // The set ignores case and is matched against both product codes and variant
                // barcodes. Stored codes are trimmed when they are added.
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist lives in its own database file, separate from the product
                // database.
                string connStrR = "Data Source=kara_liste.sqlite;Version=3;";
                using (var klConn = new SQLiteConnection(connStrR))
                {
                    await klConn.OpenAsync();
                    using var klCmd = klConn.CreateCommand();
                    // Only N11 rows for this store and supplier are loaded.
                    klCmd.CommandText = @"
SELECT urun_kodu
FROM kara_liste
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci";
                    klCmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    klCmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    using var klRdr = await klCmd.ExecuteReaderAsync();
                    while (await klRdr.ReadAsync())
                    {
                        var kod = klRdr["urun_kodu"]?.ToString();
                        // Blank codes are skipped so that an empty product code is never blocked
                        // by accident.
                        if (!string.IsNullOrWhiteSpace(kod))
                        {
                            yasakliKodlar.Add(kod.Trim());
                        }
                    }
                }

                // The extra filter and the @tekKod parameter added below depend on the same
                // condition and must change together.
                string ekKod = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                // Rows come back in rowid order, so the output list keeps the table's stored
                // order.
                string sqlProducts = $@"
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
WHERE kaynak_adi = @kaynak{ekKod}
ORDER BY rowid";

                using var cmdP = new SQLiteCommand(sqlProducts, conn);
                cmdP.Parameters.AddWithValue("@kaynak", tedarikci);
                if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                {
                    cmdP.Parameters.AddWithValue("@tekKod", tekUrunKodu);
                }

                // This reader stays open on conn for the whole loop while the helper methods below
                // run more queries on the same connection.
                using var rdr = await cmdP.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Every row read is counted here, including rows that are skipped later.
                    counters.TotalProducts++;

                    string urunKodu = rdr["urun_kodu"]?.ToString() ?? string.Empty;
                    string urunAdi = rdr["urun_adi"]?.ToString() ?? string.Empty;
                    // The title is rewritten by the word rule for this platform, store and
                    // supplier before the length check further down, so that check sees the
                    // rewritten title.
                    urunAdi = UrunAdiKelimeKurali.Uygula("N11", magazaForDb, tedarikci, urunAdi, urunKodu);
                    string kategoriYolu = rdr["kategori_yolu"]?.ToString() ?? string.Empty;
                    string aciklama = rdr["aciklama"]?.ToString() ?? string.Empty;
                    string barkod = rdr["barkod"]?.ToString() ?? string.Empty;

                    // This check uses the code exactly as read from the database, while the
                    // blacklist entries were trimmed when loaded.
                    if (yasakliKodlar.Contains(urunKodu))
                    {
                        counters.SkipBlackList++;
                        continue;
                    }

                    // A missing or non-numeric stock leaves 0, so the row is then skipped as zero
                    // stock. Values above 999999 are capped at 999999.
                    int stok = 0;
                    int.TryParse(rdr["stok"]?.ToString(), out stok);
                    if (stok > 999999) stok = 999999;

                    // Prices are parsed with the invariant culture, so "12.50" reads as 12.50. A
                    // failed parse leaves 0, and the row is then skipped by the price check.
                    decimal fiyat = 0;
                    decimal.TryParse(rdr["fiyat"]?.ToString(),
                                     System.Globalization.NumberStyles.Any,
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     out fiyat);

                    // A failed parse leaves the market price at 0, and the list-price floor below
                    // then raises it to the sale price.
                    decimal piyasaFiyati = 0;
                    decimal.TryParse(rdr["piyasa_fiyati"]?.ToString(),
                                     System.Globalization.NumberStyles.Any,
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     out piyasaFiyati);

                    // int.TryParse sets kdvOrani to 0 when it fails, so the default of 20 has to
                    // be set again inside the if.
                    int kdvOrani = 20;
                    if (!int.TryParse(rdr["kdv_orani"]?.ToString(), out kdvOrani)) kdvOrani = 20;

                    // The skip checks run in a fixed order: stock, critical stock, price,
                    // category, images, https images, margin, then field lengths. The first check
                    // that fails counts the row under that reason only.
                    if (stok <= 0)
                    {
                        counters.SkipStockZero++;
                        continue;
                    }

                    // With kritikStok 5, a stock of 5 is skipped and a stock of 6 passes; the
                    // check is inactive when kritikStok is 0.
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

                    // The brand is used only as the second fallback in the price rule chain below.
                    string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                    // eslesmeId is the mapping key used later to load the product's category
                    // attributes.
                    var (n11KategoriId, eslesmeId) = await GetPazaryeriKategoriIdAsync(conn, "N11", magazaForDb, tedarikci, kategoriYolu);
                    if (string.IsNullOrWhiteSpace(n11KategoriId))
                    {
                        counters.SkipNoCategoryMatch++;
                        continue;
                    }

                    var productImages = await GetProductImagesAsync(conn, tedarikci, urunKodu);
                    if (productImages == null || productImages.Count == 0)
                    {
                        counters.SkipNoImages++;
                        continue;
                    }

                    bool allHttps = productImages.All(x => !string.IsNullOrWhiteSpace(x) && x.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                    if (!allHttps)
                    {
                        counters.SkipImageNotHttps++;
                        continue;
                    }

                    // The sale price starts as the supplier price and is replaced by the adjusted
                    // price below. The list price starts as the market price.
                    decimal basePrice = fiyat;
                    decimal salePrice = fiyat;
                    decimal listPrice = piyasaFiyati;

                    // Price rules are tried in order: category path, then brand (only when the
                    // brand is not blank), then the "Aralıklı" type, then the "Sabit" type. The
                    // first non-null result is used.
                    var adjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice);
                    if (adjusted == null && !string.IsNullOrWhiteSpace(urunMarka))
                    {
                        adjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", urunMarka, basePrice);
                    }
                    if (adjusted == null)
                    {
                        adjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice);
                    }
                    if (adjusted == null)
                    {
                        adjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", basePrice);
                    }

                    // When no rule gives a price, the product is skipped instead of being listed
                    // at the supplier price.
                    if (adjusted == null)
                    {
                        counters.SkipNoMargin++;
                        continue;
                    }

                    // The list price is never lower than the sale price. For example, with a sale
                    // price of 120, a market price of 90 or 0 becomes 120, and a market price of
                    // 150 stays 150.
                    salePrice = adjusted.Value;
                    if (listPrice < salePrice)
                    {
                        listPrice = salePrice;
                    }

                    // By default the main id and the stock code are the product code, and the
                    // barcode is the supplier barcode, or the product code when the barcode is
                    // blank.
                    string productMainId = urunKodu;
                    string stockCode = urunKodu;
                    string finalBarcode = string.IsNullOrWhiteSpace(barkod) ? urunKodu : barkod;

                    // The code settings depend only on the store and supplier, yet they are
                    // fetched again for every product.
                    KodDegistirAyar kodAyar = await GetN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                    // A random barcode type takes precedence over the prefix and suffix settings,
                    // which apply only when no random type is set.
                    bool kodModRastgele = !string.IsNullOrWhiteSpace(kodAyar?.RastgeleBarkodTipi);
                    bool hasOn = !string.IsNullOrWhiteSpace(kodAyar?.OnKod);
                    bool hasArka = !string.IsNullOrWhiteSpace(kodAyar?.ArkaKod);

                    if (kodModRastgele)
                    {
                        // A stored replacement code is tried first. If none exists, EksikseUret is
                        // called with false here (variants pass true). If both are blank, the
                        // original codes are kept.
                        var rndUrunKodu = await GetN11YeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                        if (string.IsNullOrWhiteSpace(rndUrunKodu))
                        {
                            rndUrunKodu = RastgeleBarkodServisi.EksikseUret("N11", magazaForDb, tedarikci, urunKodu, false);
                        }

                        if (!string.IsNullOrWhiteSpace(rndUrunKodu))
                        {
                            productMainId = rndUrunKodu;
                            stockCode = rndUrunKodu;
                            finalBarcode = rndUrunKodu;
                        }
                    }
                    else if (hasOn || hasArka)
                    {
                        // With OnKod "AB", product code "123" and no ArkaKod, the main id, stock
                        // code and barcode all become "AB123".
                        string onKod = hasOn ? kodAyar.OnKod! : "";
                        string arkaKod = hasArka ? kodAyar.ArkaKod! : "";
                        string finalUrunKodu = onKod + urunKodu + arkaKod;
                        productMainId = finalUrunKodu;
                        stockCode = finalUrunKodu;
                        finalBarcode = finalUrunKodu;
                    }

                    // The main id and stock code are limited to 255 characters. The title must be
                    // 3 to 255 characters after its rewrite, with the minimum measured on the
                    // trimmed text. An empty description is allowed, and a non-empty one may have
                    // at most 30000 characters.
                    if (productMainId.Length > 255) { counters.SkipLenProductMainId++; continue; }
                    if (stockCode.Length > 255) { counters.SkipLenStockCode++; continue; }
                    if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Trim().Length < 3 || urunAdi.Length > 255) { counters.SkipLenTitle++; continue; }
                    if (!string.IsNullOrWhiteSpace(aciklama) && aciklama.Length > 30000) { counters.SkipLenDescription++; continue; }

                    // Each variant carries its own barcode, quantity and price string; an empty
                    // list sends the product down the simple-product branch.
                    List<(string barkod, int miktar, string fiyat)> variantDetails = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                    // The product is counted as a variant product, and all its variant rows are
                    // added to TotalVariants even if some are dropped later.
                    if (variantDetails.Count > 0)
                    {
                        counters.VariantProducts++;
                        counters.TotalVariants += variantDetails.Count;

                        var matchedVariants = new List<(string barkod, int miktar, string fiyat)>();
                        // A second connection to the same database runs the mapping lookups while
                        // the product reader is still open on conn.
                        using (var klConn = new SQLiteConnection(connStr))
                        {
                            await klConn.OpenAsync();
                            foreach (var v in variantDetails)
                            {
                                // Only the existence of a row matters. A variant with no mapping
                                // for this store, supplier, category path and barcode is dropped
                                // without a counter of its own.
                                using var cmdMap = new SQLiteCommand(@"
SELECT 1
FROM varyant_eslestirme
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @kategoriYolu
  AND varyant_barkod = @barkod
LIMIT 1", klConn);

                                cmdMap.Parameters.AddWithValue("@magaza", magazaForDb);
                                cmdMap.Parameters.AddWithValue("@tedarikci", tedarikci);
                                cmdMap.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);
                                cmdMap.Parameters.AddWithValue("@barkod", v.barkod);

                                var mapExists = await cmdMap.ExecuteScalarAsync();
                                if (mapExists != null)
                                {
                                    matchedVariants.Add(v);
                                }
                            }
                        }

                        // When none of the variants is mapped, the whole product is counted once
                        // as unmatched and skipped.
                        if (matchedVariants.Count == 0)
                        {
                            counters.SkipVariantNotMatched++;
                            continue;
                        }

                        // The product-level category attributes are loaded once and merged into
                        // each variant's attribute list below.
                        var productAttributes = await GetAttributesAsync(conn, eslesmeId);

                        foreach (var v in matchedVariants)
                        {
                            // Variant barcodes are checked against the same blacklist, and each
                            // blocked variant is counted separately.
                            if (yasakliKodlar.Contains(v.barkod))
                            {
                                counters.SkipBlackList++;
                                continue;
                            }

                            // The variants use the same 999999 cap, zero-stock rule and
                            // critical-stock rule as plain products.
                            int variantQuantity = v.miktar;
                            if (variantQuantity > 999999) variantQuantity = 999999;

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

                            // The variant price is parsed from its own string. The product's fiyat
                            // is never used as a fallback, so an unparsable variant price skips
                            // that variant.
                            decimal variantBasePrice = 0;
                            decimal.TryParse(v.fiyat,
                                             System.Globalization.NumberStyles.Any,
                                             System.Globalization.CultureInfo.InvariantCulture,
                                             out variantBasePrice);

                            if (variantBasePrice <= 0)
                            {
                                counters.SkipPriceZero++;
                                continue;
                            }

                            // The same four-step rule chain as for the product is applied to each
                            // variant's own base price.
                            var variantAdjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "kategori", kategoriYolu, variantBasePrice);
                            if (variantAdjusted == null && !string.IsNullOrWhiteSpace(urunMarka))
                            {
                                variantAdjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "marka", urunMarka, variantBasePrice);
                            }
                            if (variantAdjusted == null)
                            {
                                variantAdjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Aralıklı", variantBasePrice);
                            }
                            if (variantAdjusted == null)
                            {
                                variantAdjusted = await GetAdjustedPriceAsync(conn, "N11", magazaForDb, tedarikci, "tip", "Sabit", variantBasePrice);
                            }

                            if (variantAdjusted == null)
                            {
                                counters.SkipNoMargin++;
                                continue;
                            }

                            decimal variantSalePrice = variantAdjusted.Value;
                            // Every variant takes its list price from the product's market price,
                            // raised to the variant's sale price when it is lower.
                            decimal variantListPrice = piyasaFiyati;
                            if (variantListPrice < variantSalePrice)
                            {
                                variantListPrice = variantSalePrice;
                            }

                            // A variant with no images of its own uses the product images, which
                            // were already checked. Variant-specific images are still checked for
                            // https below.
                            var variantImages = await GetVariantImagesAsync(conn, tedarikci, urunKodu, v.barkod);
                            if (variantImages == null || variantImages.Count == 0)
                            {
                                variantImages = productImages;
                            }

                            if (variantImages == null || variantImages.Count == 0)
                            {
                                counters.SkipNoImages++;
                                continue;
                            }

                            bool variantAllHttps = variantImages.All(x => !string.IsNullOrWhiteSpace(x) && x.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                            if (!variantAllHttps)
                            {
                                counters.SkipImageNotHttps++;
                                continue;
                            }

                            // All variants share the product's main id, which groups them under
                            // one product. The stock code and the barcode start as the variant
                            // barcode, and a blank barcode falls back to the product code for the
                            // barcode only.
                            string variantProductMainId = productMainId;
                            string variantStockCode = v.barkod;
                            string variantFinalBarcode = v.barkod;

                            if (string.IsNullOrWhiteSpace(variantFinalBarcode))
                            {
                                variantFinalBarcode = urunKodu;
                            }

                            // Variant codes are rewritten only when VaryantBarkodDegistir, after
                            // trimming, equals "evet" in any letter case. Otherwise each variant
                            // keeps its own barcode even when the product code was rewritten.
                            if (kodAyar != null)
                            {
                                bool varyantBarkodDegisir = !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) && kodAyar.VaryantBarkodDegistir.Trim().Equals("evet", StringComparison.OrdinalIgnoreCase);
                                if (varyantBarkodDegisir)
                                {
                                    bool vhRastgele = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                    bool vhOn = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                    bool vhArka = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                    // The same precedence as for the product applies here: a
                                    // random code first, then prefix and suffix. EksikseUret is
                                    // called with true for variants.
                                    if (vhRastgele)
                                    {
                                        var rndVarKodu = await GetN11YeniUrunKoduAsync(magazaForDb, v.barkod, tedarikci);
                                        if (string.IsNullOrWhiteSpace(rndVarKodu))
                                        {
                                            rndVarKodu = RastgeleBarkodServisi.EksikseUret("N11", magazaForDb, tedarikci, v.barkod, true);
                                        }
                                        if (!string.IsNullOrWhiteSpace(rndVarKodu))
                                        {
                                            variantStockCode = rndVarKodu;
                                            variantFinalBarcode = rndVarKodu;
                                        }
                                    }
                                    else if (vhOn || vhArka)
                                    {
                                        string onKod = vhOn ? kodAyar.OnKod! : "";
                                        string arkaKod = vhArka ? kodAyar.ArkaKod! : "";
                                        // With OnKod "AB" and variant barcode "V1", the stock code
                                        // and barcode become "ABV1", while the main id stays the
                                        // product's id.
                                        string finalVarKodu = onKod + v.barkod + arkaKod;
                                        variantStockCode = finalVarKodu;
                                        variantFinalBarcode = finalVarKodu;
                                    }
                                }
                            }

                            // The length rules are checked again per variant. A bad title or
                            // description is therefore counted once for each variant that reaches
                            // this point.
                            if (variantProductMainId.Length > 255) { counters.SkipLenProductMainId++; continue; }
                            if (variantStockCode.Length > 255) { counters.SkipLenStockCode++; continue; }
                            if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Trim().Length < 3 || urunAdi.Length > 255) { counters.SkipLenTitle++; continue; }
                            if (!string.IsNullOrWhiteSpace(aciklama) && aciklama.Length > 30000) { counters.SkipLenDescription++; continue; }

                            // The variant's mapped attributes are read as dynamic objects, so a
                            // member that is missing or of the wrong type fails only at runtime.
                            var kdv = await GetVariantAttributesAsync(conn, "N11", magazaForDb, tedarikci, kategoriYolu, v.barkod);
                            var filtered = new List<N11AttributeItem>();

                            foreach (dynamic x in kdv)
                            {
                                // An attribute whose id is not numeric is dropped.
                                if (!long.TryParse((string)x.attributeId, out long localId)) continue;

                                string? valId = null;
                                string? customVal = null;

                                // If reading either member throws, that value stays null instead
                                // of stopping the build.
                                try { valId = x.attributeValueId; } catch { }
                                try { customVal = x.customAttributeValue; } catch { }

                                long? parsedValueId = null;
                                if (!string.IsNullOrWhiteSpace(valId) && long.TryParse(valId, out long tmpVal))
                                {
                                    parsedValueId = tmpVal;
                                }

                                // For attribute id 245 the value id is cleared and the custom
                                // value is forced to the variant barcode, or to the product code
                                // when the barcode is blank.
                                if (localId == 245)
                                {
                                    parsedValueId = null; 
                                    customVal = string.IsNullOrWhiteSpace(v.barkod) ? urunKodu : v.barkod;
                                }

                                // A blank custom value is sent as null, so only a value id or a
                                // real text value is sent.
                                filtered.Add(new N11AttributeItem
                                {
                                    Id = localId,
                                    ValueId = parsedValueId,
                                    CustomValue = string.IsNullOrWhiteSpace(customVal) ? null : customVal
                                });
                            }

                            // Variant attributes take precedence: a product attribute is added
                            // only when no attribute with the same id is already in the list. This
                            // also keeps duplicate product ids from being added twice.
                            foreach (dynamic pAttr in productAttributes)
                            {
                                if (!long.TryParse((string)pAttr.attributeId, out long pAttributeId)) continue;

                                bool alreadyExists = filtered.Any(f => f.Id == pAttributeId);
                                if (!alreadyExists)
                                {
                                    string? valId = null;
                                    string? customVal = null;
                                    try { valId = pAttr.attributeValueId; } catch { }
                                    try { customVal = pAttr.customAttributeValue; } catch { }

                                    long? parsedValueId = null;
                                    if (!string.IsNullOrWhiteSpace(valId) && long.TryParse(valId, out long tmpVal))
                                    {
                                        parsedValueId = tmpVal;
                                    }

                                    if (pAttributeId == 245)
                                    {
                                        parsedValueId = null; 
                                        customVal = string.IsNullOrWhiteSpace(v.barkod) ? urunKodu : v.barkod;
                                    }

                                    filtered.Add(new N11AttributeItem
                                    {
                                        Id = pAttributeId,
                                        ValueId = parsedValueId,
                                        CustomValue = string.IsNullOrWhiteSpace(customVal) ? null : customVal
                                    });
                                }
                            }

                            // Image order is the zero-based position in the list. All entries are
                            // non-blank here because the https check has already passed.
                            var skuImages = new List<N11ImageItem>();
                            for (int i = 0; i < variantImages.Count; i++)
                            {
                                skuImages.Add(new N11ImageItem
                                {
                                    Url = variantImages[i],
                                    Order = i
                                });
                            }

                            // CategoryId is parsed from the mapped category string. Currency, the
                            // maximum purchase quantity of 5 and the null catalog id are fixed for
                            // every item, and a blank barcode is sent as null.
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
                                Attributes = filtered,
                                SalePrice = variantSalePrice,
                                ListPrice = variantListPrice,
                                VatRate = NormalizeN11VatRate(kdvOrani)
                            };

                            skuList.Add(skuItem);
                        }
                    }
                    else
                    {
                        // A product without variants becomes a single item built from the
                        // product-level values.
                        counters.SimpleProducts++;
                        // The same attribute conversion as for variants is applied, without any
                        // merge step.
                        var rawAttrs = await GetAttributesAsync(conn, eslesmeId);
                        var attributes = new List<N11AttributeItem>();

                        foreach (dynamic x in rawAttrs)
                        {
                            if (!long.TryParse((string)x.attributeId, out long localId)) continue;

                            string? valId = null;
                            string? customVal = null;

                            try { valId = x.attributeValueId; } catch { }
                            try { customVal = x.customAttributeValue; } catch { }

                            long? parsedValueId = null;
                            if (!string.IsNullOrWhiteSpace(valId) && long.TryParse(valId, out long tmpVal))
                            {
                                parsedValueId = tmpVal;
                            }

                            if (localId == 245)
                            {
                                parsedValueId = null; 
                                // Here the 245 value uses the supplier barcode as read from the
                                // database, not finalBarcode, so a rewritten code does not reach
                                // this attribute.
                                customVal = string.IsNullOrWhiteSpace(barkod) ? urunKodu : barkod;
                            }

                            attributes.Add(new N11AttributeItem
                            {
                                Id = localId,
                                ValueId = parsedValueId,
                                CustomValue = string.IsNullOrWhiteSpace(customVal) ? null : customVal
                            });
                        }

                        // Blank URLs are skipped but keep their index as Order. Since the https
                        // check rejects blanks, the order is contiguous in practice.
                        var images = new List<N11ImageItem>();
                        for (int i = 0; i < productImages.Count; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(productImages[i]))
                            {
                                images.Add(new N11ImageItem
                                {
                                    Url = productImages[i],
                                    Order = i
                                });
                            }
                        }

                        // The quantity, prices and codes come from the product-level values
                        // computed before the variant branch.
                        var skuItem = new N11SkuItem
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
                            Images = images,
                            Attributes = attributes,
                            SalePrice = salePrice,
                            ListPrice = listPrice,
                            VatRate = NormalizeN11VatRate(kdvOrani)
                        };

                        skuList.Add(skuItem);
                    }
                }
            }

            // The summary is written only when the product loop ran, because a missing shipment
            // template returns earlier.
            UIThreadHelper.AppendTextSafe(rtbN11Log, $"[N11][ÖZET] Mağaza: {magazaAdi} / Tedarikçi: {tedarikci}\n");
            UIThreadHelper.AppendTextSafe(rtbN11Log,
                $"[N11][ÖZET] Toplam Ürün: {counters.TotalProducts}, " +
                $"Tekil: {counters.SimpleProducts}, " +
                $"Varyantlı: {counters.VariantProducts}, " +
                $"Toplam Varyant: {counters.TotalVariants}\n");
            // The variant-level skips add to the same counters as product-level skips, so the
            // counts can add up to more than the total product count.
            UIThreadHelper.AppendTextSafe(rtbN11Log,
                $"[N11][ÖZET] Skip -> Kategori:{counters.SkipNoCategoryMatch}, Resim:{counters.SkipNoImages}, HttpsResim:{counters.SkipImageNotHttps}, " +
                $"Stok0:{counters.SkipStockZero}, KritikStok:{counters.SkipCriticalStock}, Fiyat0:{counters.SkipPriceZero}, KarYok:{counters.SkipNoMargin}, " +
                $"KaraListe:{counters.SkipBlackList}, productMainId:{counters.SkipLenProductMainId}, stockCode:{counters.SkipLenStockCode}, " +
                $"title:{counters.SkipLenTitle}, description:{counters.SkipLenDescription}, varyantEşleşmeYok:{counters.SkipVariantNotMatched}\n");

            // Items are returned in the order they were built: product rowid order, then variant
            // order within each product.
            return skuList;
        }

        #endregion
    }
}
