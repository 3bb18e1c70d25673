/*
 * Builds the list of pending send items for one Trendyol store from products and variants stored
 * in local SQLite tables. BuildPendingItemsForProductsStoreAsync loads the store's blacklist,
 * critical stock and code settings once, then calls AppendPendingItemsForProductAsync for each
 * product. That method resolves a brand id and a transformed productMainId, reads variants through
 * GetProductVariantsAsync, and passes each in-stock variant that is not blacklisted to
 * BuildOnePendingItemAsync. A product with no variants is passed as a single item instead. Both
 * loops await the pause gate and then check _stopRequested, and the Safe* helpers turn absent
 * columns and nulls into empty strings or zero.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FuzzySharp;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.WebSockets;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.XPath;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Reads the product's rows from urun_varyantlari, matched on source name and product code
        /// and ordered by barcode, and returns one ProductVariantSource per row with a non-blank
        /// barcode. Out-of-stock variants are kept here; callers filter them by Stock.
        /// </summary>
        private async Task<List<ProductVariantSource>> GetProductVariantsAsync(ProductRecord product)
        {
            var list = new List<ProductVariantSource>();
            // Start time for the duration reported in the closing summary log line.
            var listStarted = DateTime.UtcNow;
            AppendProductTechnicalLog(product, "[VARYANT DB BAŞLADI] Kaynak varyantları okunuyor");
            using (var main = OpenMainConnection())
            {
                await main.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT * FROM urun_varyantlari
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY varyant_barkod;", main))
                {
                    cmd.Parameters.AddWithValue("@t", product.KaynakAdi);
                    cmd.Parameters.AddWithValue("@u", product.UrunKodu);
                    var reader = await cmd.ExecuteReaderAsync();
                    // The reader is cast to SQLiteDataReader because the Safe* helpers only accept
                    // that type.
                    using (var rdr = (SQLiteDataReader)reader)
                    {
                        while (await rdr.ReadAsync())
                        {
                            var barcode = SafeColumn(rdr, "varyant_barkod");
                            // Rows without a barcode are dropped entirely and are not counted in
                            // the closing summary.
                            if (string.IsNullOrWhiteSpace(barcode))
                            {
                                continue;
                            }

                            // Each header takes the first non-blank value among several
                            // alternative column names, so any of those spellings works. Stock
                            // text that is not an integer becomes 0, which makes the variant count
                            // as out of stock.
                            var source = new ProductVariantSource
                            {
                                Barcode = barcode,
                                Header1 = SafeFirstColumn(rdr, "varyant_basligi_1", "varyant_baslik_1", "varyant_adi_1", "varyant_ismi_1"),
                                Value1 = SafeColumn(rdr, "varyant_degeri_1"),
                                Header2 = SafeFirstColumn(rdr, "varyant_basligi_2", "varyant_baslik_2", "varyant_adi_2", "varyant_ismi_2"),
                                Value2 = SafeColumn(rdr, "varyant_degeri_2"),
                                Stock = SafeInt(rdr, "varyant_stok"),
                                Price = SafeColumn(rdr, "varyant_fiyat")
                            };
                            // Image columns 1 to 10 are read in order and blank ones are skipped.
                            // For example, images only in columns 1 and 3 give a two-item list in
                            // that order.
                            for (int i = 1; i <= 10; i++)
                            {
                                var image = SafeColumn(rdr, "varyant_resim_" + i.ToString(CultureInfo.InvariantCulture));
                                if (!string.IsNullOrWhiteSpace(image))
                                {
                                    source.Images.Add(image.Trim());
                                }
                            }
                            list.Add(source);
                            // Each logged field goes through TruncateDetailedLogText with its own
                            // limit of 200, 250 or 100.
                            AppendProductTechnicalLog(product,
                                "[VARYANT DB SATIR] barkod=" + TruncateDetailedLogText(source.Barcode, 200) +
                                " | başlık1=" + TruncateDetailedLogText(source.Header1, 250) +
                                " | değer1=" + TruncateDetailedLogText(source.Value1, 250) +
                                " | başlık2=" + TruncateDetailedLogText(source.Header2, 250) +
                                " | değer2=" + TruncateDetailedLogText(source.Value2, 250) +
                                " | stok=" + source.Stock.ToString() +
                                " | fiyat=" + TruncateDetailedLogText(source.Price, 100) +
                                " | görsel_sayısı=" + source.Images.Count.ToString());
                        }
                    }
                }
            }

            // "stokta" uses the same Stock > 0 test that decides which variants are sent.
            AppendProductTechnicalLog(product, "[VARYANT DB TAMAMLANDI] toplam_barkodlu_varyant=" + list.Count.ToString() + " | stokta=" + list.Count(x => x.Stock > 0).ToString() + " | süre_sn=" + (DateTime.UtcNow - listStarted).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture));
            return list;
        }
        /// <summary>
        /// Treats both null and DBNull as an empty string; any other value goes through
        /// Convert.ToString.
        /// </summary>
        private static string SafeString(object value)
        {
            return (value == null || value == DBNull.Value) ? string.Empty : Convert.ToString(value);
        }
        /// <summary>
        /// A column the reader lacks makes GetOrdinal throw IndexOutOfRangeException, which is
        /// caught and returned as an empty string, the same result as a NULL value.
        /// </summary>
        private static string SafeColumn(SQLiteDataReader rdr, string column)
        {
            try
            {
                int ordinal = rdr.GetOrdinal(column);
                return rdr.IsDBNull(ordinal) ? string.Empty : Convert.ToString(rdr.GetValue(ordinal));
            }
            catch (IndexOutOfRangeException)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Parses with int.TryParse, so "12" gives 12, while "12.5", blank or absent columns give
        /// 0.
        /// </summary>
        private static int SafeInt(SQLiteDataReader rdr, string column)
        {
            return int.TryParse(SafeColumn(rdr, column), out int value) ? value : 0;
        }
        /// <summary>
        /// Only the returned value is trimmed. A null name array, or names whose values are all
        /// blank, yield an empty string.
        /// </summary>
        private static string SafeFirstColumn(SQLiteDataReader rdr, params string[] columns)
        {
            if (columns == null)
            {
                return string.Empty;
            }

            foreach (var column in columns)
            {
                var value = SafeColumn(rdr, column);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
        private static decimal ParseDecimal(string text)
        {
            decimal value;
            // Invariant culture without group separators is tried first, then tr-TR, then
            // invariant with group separators. Text that parses under none returns 0m, so a failed
            // parse cannot be told apart from a real zero.
            if (decimal.TryParse(text ?? string.Empty, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            // tr-TR treats '.' as the group separator and ',' as the decimal mark, so "1.234,50"
            // fails the first try and becomes 1234.50 here. "12.5" never reaches this try, because
            // the first try already returns 12.5 rather than a grouped 125.
            if (decimal.TryParse(text ?? string.Empty, NumberStyles.Any, new CultureInfo("tr-TR"), out value))
            {
                return value;
            }
            // The last try accepts invariant group commas, for text that both earlier tries
            // rejected.
            if (decimal.TryParse(text ?? string.Empty, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0m;
        }
        /// <summary>
        /// Returns an empty list when the store is null or there are no products. Items built
        /// before a stop request are still returned.
        /// </summary>
        private async Task<List<PendingSendItem>> BuildPendingItemsForProductsStoreAsync(
            TrendyolStoreInfo store,
            string supplier,
            StoreProductSnapshot snapshot,
            List<ProductRecord> products,
            bool loadStoreStateFromLocalDb = false)
        {
            var list = new List<PendingSendItem>();
            if (store == null || products == null || products.Count == 0)
            {
                return list;
            }

            var storeDisplay = FormatStoreForDb(store);
            // The blacklist is loaded once per store and supplier and shared by every product. The
            // checks below test raw product codes, productMainIds and both raw and transformed
            // barcodes against it.
            var blacklist = await LoadBlacklistAsync(storeDisplay, supplier);
            SQLiteConnection storeStateConn = null;
            try
            {
                // The store-state connection is opened only on request. Otherwise null is passed
                // down, and the finally block disposes it even after an exception or a stop.
                if (loadStoreStateFromLocalDb)
                {
                    storeStateConn = OpenTargetConnection();
                    await storeStateConn.OpenAsync();
                }

                using (var main = OpenMainConnection())
                {
                    await main.OpenAsync();
                    // Critical stock and code settings are read once per call and reused for every
                    // product.
                    int criticalStock = await GetCriticalStockAsync(main, storeDisplay, supplier);
                    var codeSetting = await GetCodeSettingsAsync(main, storeDisplay, supplier);

                    foreach (var product in products)
                    {
                        // The pause gate is awaited before the stop check, so a stop requested
                        // while paused takes effect at the next product.
                        await DuraklatmaKapisiAsync();
                        if (_stopRequested)
                        {
                            break;
                        }
                        if (product == null)
                        {
                            continue;
                        }
                        // This first check uses the untransformed product code, and the skip is
                        // logged only in single-product mode.
                        if (blacklist.Contains(product.UrunKodu))
                        {
                            if (TekUrunModu)
                            {
                                AppendLog("[ATLA] " + product.UrunKodu + " bu mağazada kara listede.");
                            }
                            continue;
                        }

                        await AppendPendingItemsForProductAsync(list, main, store, storeDisplay, supplier, product, blacklist, criticalStock, codeSetting, snapshot, storeStateConn);
                    }
                }
            }
            finally
            {
                if (storeStateConn != null)
                {
                    storeStateConn.Dispose();
                }
            }

            return list;
        }
        private async Task AppendPendingItemsForProductAsync(
            List<PendingSendItem> result,
            SQLiteConnection main,
            TrendyolStoreInfo store,
            string storeDisplay,
            string supplier,
            ProductRecord product,
            HashSet<string> blacklist,
            int criticalStock,
            KodDegistirAyar codeSetting,
            StoreProductSnapshot snapshot,
            SQLiteConnection storeStateConn = null)
        {
            // The product-specific brand selection is tried first, then a manual mapping by brand
            // name. If neither gives a positive id, the product contributes no items.
            long brandId = await UrunMarkaSecimiAsync(supplier, product.UrunKodu);
            if (brandId <= 0)
            {
                brandId = await GetManualBrandIdAsync(main, storeDisplay, supplier, product.Marka);
            }
            if (brandId <= 0)
            {
                AppendLog("[MARKA BEKLİYOR] " + store.MagazaAdi + " / " + product.UrunKodu + " / '" + (product.Marka ?? string.Empty) + "' marka_eslestirme kaydı yok; ürün atlandı.");
                return;
            }

            string productMainId = await TransformProductMainIdAsync(main, storeDisplay, supplier, product.UrunKodu, codeSetting);
            // The transformed productMainId must be non-blank and at most 40 characters, otherwise
            // the whole product is skipped.
            if (string.IsNullOrWhiteSpace(productMainId) || productMainId.Length > 40)
            {
                AppendLog("[ATLA] " + product.UrunKodu + " productMainId boş veya 40 karakterden uzun.");
                return;
            }

            var variants = await GetProductVariantsAsync(product);
            // With no variant rows, one item is built with a null variant and productMainId used
            // as both main id and barcode. The blacklist is checked against that transformed id.
            if (variants.Count == 0)
            {
                if (blacklist.Contains(productMainId))
                {
                    if (TekUrunModu)
                    {
                        AppendLog("[ATLA] " + product.UrunKodu + " bu mağazada kara listede.");
                    }
                    return;
                }

                var item = await BuildOnePendingItemAsync(main, store, storeDisplay, product, null, productMainId, productMainId, brandId, criticalStock, snapshot, storeStateConn);
                if (item != null)
                {
                    result.Add(item);
                }
                return;
            }

            // This only logs. When no variant has stock, the loop below adds nothing.
            if (TekUrunModu)
            {
                if (!variants.Any(x => x.Stock > 0))
                {
                    AppendLog("[ATLA] " + product.UrunKodu + " ürünün " + variants.Count.ToString() + " varyantı var ama hiçbirinin stoğu yok.");
                }
            }

            // Only variants with Stock > 0 are processed. The pause gate and stop check run per
            // variant, so a stop leaves earlier variants of this product in the result.
            foreach (var variant in variants.Where(x => x.Stock > 0))
            {
                await DuraklatmaKapisiAsync();
                if (_stopRequested)
                {
                    break;
                }
                if (blacklist.Contains(variant.Barcode))
                {
                    continue;
                }

                // The barcode is checked against the blacklist both before and after
                // transformation, so listing either form excludes the variant.
                string variantBarcode = await TransformVariantBarcodeAsync(main, storeDisplay, supplier, variant.Barcode, codeSetting);
                if (blacklist.Contains(variantBarcode))
                {
                    continue; // dönüştürülmüş barkod kara listede → atla
                }

                var item = await BuildOnePendingItemAsync(main, store, storeDisplay, product, variant, productMainId, variantBarcode, brandId, criticalStock, snapshot, storeStateConn);
                // BuildOnePendingItemAsync can return null, in which case the variant adds nothing
                // and nothing is logged here.
                if (item != null)
                {
                    result.Add(item);
                }
            }
        }
    }
}
