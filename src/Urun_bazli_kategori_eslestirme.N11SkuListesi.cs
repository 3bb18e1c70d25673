/*
 * Builds the N11 SKU request items for one product that has a product-based category match,
 * reading all its data from two SQLite databases. The match header and its attribute selections
 * come from the _targetDbPath database, each through its own short-lived connection. Shipment
 * settings, images, variants and variant overrides are read through one connection to the
 * _openCartDbPath database, which the builder opens and passes to the helpers. A product with no
 * variant rows yields at most one item. Otherwise each variant yields at most one item that shares
 * the parent's ProductMainId and carries the product's attribute selections, overlaid by that
 * variant's overrides.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        // =========================================================
        // N11 ÜRÜN GÖNDERİM (KATEGORİ + ÖZEL ALANLAR DAHİL)
        // =========================================================
        private async Task<List<N11SkuItem>> BuildN11SkuListForMatchedProductAsync(
            N11StoreInfo store,
            ProductRecord product)
        {
            // The list is returned on every exit path, so a product that cannot be sent gives the
            // caller an empty list, never null.
            var result = new List<N11SkuItem>();

            // 🔥 1. ÜRÜN BAZLI EŞLEŞME
            var matchHeader = await GetProductBasedMatchHeaderAsync(
                product.KaynakAdi,
                product.UrunKodu
            ).ConfigureAwait(false);

            // Both a missing header row and a header whose pazaryeri_kategori_id was NULL stop
            // here, because the header reader maps a NULL category id to 0.
            if (matchHeader == null || matchHeader.CategoryId <= 0)
            {
                AppendLog("Ürün bazlı kategori eşleştirmesi bulunamadı: " + product.UrunKodu);
                return result;
            }

            // Every helper below that takes a conn parameter shares this one connection, so those
            // calls must stay inside this using block. The connection is disposed after the last
            // variant is processed.
            using (var conn = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // 🔥 2. MAĞAZA TAM İSİMİ
                string magazaForDb = store.MagazaDisplay;

                // 🔥 3. KARGO
                string sShipmentTemplate = await GetN11ShipmentTemplateAsync(conn, magazaForDb).ConfigureAwait(false);
                // The preparing day falls back to 3 when the store has no kargo_secim row or its
                // kargo_id is not an integer, so it never stops the build. Only a blank shipment
                // template does.
                int preparingDay = await GetN11PreparingDayAsync(conn, magazaForDb).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(sShipmentTemplate))
                {
                    AppendLog("Kargo şablonu bulunamadı: " + store.MagazaDisplay);
                    return result;
                }

                // =========================================================
                // 🔥 4. ÜRÜN SEVİYESİ ÖZEL ALANLAR (TEK KAYIT)
                // =========================================================
                var productSelections = await GetProductBasedAttributeSelectionsAsync(matchHeader.Id)
                    .ConfigureAwait(false);

                // =========================================================
                // 🔥 5. ÜRÜN RESİMLERİ
                // =========================================================
                var productImages = await GetProductImagesAsync(
                    conn,
                    product.KaynakAdi,
                    product.UrunKodu
                ).ConfigureAwait(false);

                // Images are mandatory. If the newest urun_tablosu row has no non-blank image
                // column, the product is not sent at all, variants included, because variants fall
                // back to these images.
                if (productImages == null || productImages.Count == 0)
                {
                    AppendLog("Ürün resmi bulunamadı: " + product.UrunKodu);
                    return result;
                }

                if (productImages.Any(x => string.IsNullOrWhiteSpace(x) || !x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    AppendLog("HTTPS olmayan ürün resmi var: " + product.UrunKodu);
                    return result;
                }

                // =========================================================
                // 🔥 6. FİYAT & STOK
                // =========================================================
                int stok = ToIntSafe(product.Stok);

                // Sale and list price start from the same source value. The zero check below
                // treats an unparsable price the same as 0, assuming ToDecimalSafe yields 0 for
                // it.
                decimal salePrice = ToDecimalSafe(product.Fiyat);
                decimal listPrice = ToDecimalSafe(product.Fiyat);

                if (salePrice <= 0)
                {
                    AppendLog("Fiyat 0 olduğu için atlandı: " + product.UrunKodu);
                    return result;
                }

                // This keeps the list price from ever being below the sale price.
                if (listPrice < salePrice)
                    listPrice = salePrice;

                // The KDV value is converted to an int before NormalizeN11VatRate maps it. The
                // result is shared by the product and every variant.
                int vatRate = NormalizeN11VatRate(ToIntSafe(product.KdvOrani));

                // =========================================================
                // 🔥 7. VARYANT VAR MI?
                // =========================================================
                var variants = await GetVariantRowsAsync(
                    conn,
                    product.KaynakAdi,
                    product.UrunKodu
                ).ConfigureAwait(false);

                // =========================================================
                // 🔹 SADECE ÜRÜN
                // =========================================================
                if (variants.Count == 0)
                {
                    // Codes for the single SKU come from the product itself. A blank barcode is
                    // sent as null rather than as an empty string.
                    var codes = await BuildSimpleN11CodesAsync(
                        conn,
                        magazaForDb,
                        product
                    ).ConfigureAwait(false);

                    // MaxPurchaseQuantity is fixed at 5 and CurrencyType at TL. Negative stock is
                    // clamped, so a stock of -3 is sent as 0.
                    var item = new N11SkuItem
                    {
                        Title = (product.UrunAdi ?? "").Trim(),
                        Description = (product.Aciklama ?? "").Trim(),
                        CategoryId = matchHeader.CategoryId,
                        CurrencyType = "TL",
                        ProductMainId = codes.ProductMainId,

                        PreparingDay = preparingDay,
                        ShipmentTemplate = sShipmentTemplate,

                        MaxPurchaseQuantity = 5,

                        StockCode = codes.StockCode,
                        CatalogId = N11KatalogId(product.KaynakAdi, product.UrunKodu),
                        Barcode = string.IsNullOrWhiteSpace(codes.Barcode) ? null : codes.Barcode,

                        Quantity = stok < 0 ? 0 : stok,
                        Images = BuildN11ImageItems(productImages),

                        // 🔥🔥🔥 ÜRÜN ÖZEL ALANLAR REQUEST'E BASILDI
                        Attributes = ConvertSelectionsToN11Attributes(productSelections),

                        SalePrice = salePrice,
                        ListPrice = listPrice,
                        VatRate = vatRate
                    };

                    // An item that fails IsN11SkuValid is not added, and because this path returns
                    // at once, the caller then gets an empty list.
                    if (IsN11SkuValid(item, product.UrunKodu))
                        result.Add(item);

                    return result;
                }

                // =========================================================
                // 🔹 VARYANTLI
                // =========================================================
                var parentCodes = await BuildSimpleN11CodesAsync(
                    conn,
                    magazaForDb,
                    product
                ).ConfigureAwait(false);

                // Each variant is handled on its own. Non-HTTPS images or a failed validity check
                // skip only that variant, and the loop goes on with the rest.
                foreach (var variant in variants)
                {
                    // =====================================================
                    // 🔥 VARYANT'A ÖZEL EŞLEŞMELERİ YÜKLE
                    // =====================================================
                    var variantSelections = await GetVariantOverrideSelectionsAsync(
                        conn,
                        "N11",
                        magazaForDb,
                        product.KaynakAdi,
                        product.KategoriYolu,
                        variant.Barcode
                    ).ConfigureAwait(false);

                    // Variant overrides win over product selections with the same attribute id.
                    // For example, product selections {color: red, material: cotton} with an
                    // override color: blue give {color: blue, material: cotton}.
                    var mergedSelections = MergeProductAndVariantSelections(
                        productSelections,
                        variantSelections);

                    // =====================================================
                    // 🔥 VARYANT RESMİ
                    // =====================================================
                    var variantImages = (variant.Images != null && variant.Images.Count > 0)
                        ? variant.Images
                        : productImages;

                    // Unlike the product-level check, this one skips only the current variant.
                    // Fallback images have already passed the product check, so this can fail only
                    // on the variant's own URLs.
                    if (variantImages.Any(x => string.IsNullOrWhiteSpace(x) || !x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        AppendLog("HTTPS olmayan varyant resmi var: " + variant.Barcode);
                        continue;
                    }

                    // A variant price of 0 or less falls back to the product sale price. This
                    // includes an unparsable varyant_fiyat, which is read as 0. For example,
                    // variant 0 and product 149.90 give 149.90.
                    decimal variantSalePrice = variant.Price > 0 ? variant.Price : salePrice;
                    decimal variantListPrice = variantSalePrice;

                    // Variant codes are derived from the parent's ProductMainId and the variant
                    // barcode. The item itself still keeps the parent ProductMainId, so every
                    // variant item carries the same main id.
                    var codes = await BuildVariantN11CodesAsync(
                        conn,
                        magazaForDb,
                        product,
                        parentCodes.ProductMainId,
                        variant.Barcode
                    ).ConfigureAwait(false);

                    // Title, description, category, shipping and VAT are copied from the product
                    // for every variant. Only the codes, catalog id, quantity, images, attributes
                    // and prices differ per variant.
                    var item = new N11SkuItem
                    {
                        Title = (product.UrunAdi ?? "").Trim(),
                        Description = (product.Aciklama ?? "").Trim(),
                        CategoryId = matchHeader.CategoryId,
                        CurrencyType = "TL",

                        ProductMainId = parentCodes.ProductMainId,

                        PreparingDay = preparingDay,
                        ShipmentTemplate = sShipmentTemplate,

                        MaxPurchaseQuantity = 5,

                        StockCode = codes.StockCode,
                        CatalogId = N11KatalogId(product.KaynakAdi, variant.Barcode),
                        Barcode = string.IsNullOrWhiteSpace(codes.Barcode) ? null : codes.Barcode,

                        Quantity = variant.Stock < 0 ? 0 : variant.Stock,
                        Images = BuildN11ImageItems(variantImages),

                        // 🔥🔥🔥 ÜRÜN + VARYANT ÖZEL ALANLAR MERGE EDİLİP REQUEST'E BASILDI
                        Attributes = ConvertSelectionsToN11Attributes(mergedSelections),

                        SalePrice = variantSalePrice,
                        ListPrice = variantListPrice < variantSalePrice ? variantSalePrice : variantListPrice,
                        VatRate = vatRate
                    };

                    // The variant barcode is passed as the identifier here, where the simple path
                    // passes the product code.
                    if (IsN11SkuValid(item, variant.Barcode))
                        result.Add(item);
                }
            }

            // This is reached only after the variant loop. The list holds one item per variant
            // that passed both the image and validity checks, and it may be empty.
            return result;
        }
        // =========================================================
        // ÜRÜN BAZLI EŞLEŞME HEADER
        // =========================================================
        private async Task<ProductBasedMatchHeader> GetProductBasedMatchHeaderAsync(string tedarikci, string urunKodu)
        {
            // This reads from the _targetDbPath database, not the OpenCart one, so it opens its
            // own connection instead of taking the caller's.
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Only N11 rows are considered, matched on supplier and product code. There is no
                // ORDER BY, so if there are duplicates, LIMIT 1 picks whichever row SQLite returns
                // first.
                using (var cmd = new SQLiteCommand(@"
SELECT id,
       tedarikci,
       urun_kodu,
       urun_adi,
       pazaryeri_kategorisi,
       pazaryeri_kategori_tam_yolu,
       pazaryeri_kategori_id
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11'
  AND tedarikci = @t
  AND urun_kodu = @u
LIMIT 1;", conn))
                {
                    // Null arguments are bound as empty strings, so a null supplier matches only
                    // rows stored with an empty tedarikci, never NULL ones.
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? "");

                    var obj = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    // The nested using blocks dispose the reader before the command and the
                    // connection.
                    using (var rdr = (SQLiteDataReader)obj)
                    {
                        // No matching row yields null, which the caller checks before it reads
                        // CategoryId.
                        if (!await rdr.ReadAsync().ConfigureAwait(false))
                            return null;

                        // NULL columns become empty strings or 0. A NULL category id therefore
                        // looks the same to the caller as a missing match, and a NULL id makes the
                        // detail lookup search for eslestirme_id 0.
                        return new ProductBasedMatchHeader
                        {
                            Id = rdr["id"] != DBNull.Value ? Convert.ToInt64(rdr["id"]) : 0,
                            Tedarikci = rdr["tedarikci"] != DBNull.Value ? rdr["tedarikci"].ToString() : "",
                            UrunKodu = rdr["urun_kodu"] != DBNull.Value ? rdr["urun_kodu"].ToString() : "",
                            UrunAdi = rdr["urun_adi"] != DBNull.Value ? rdr["urun_adi"].ToString() : "",
                            CategoryName = rdr["pazaryeri_kategorisi"] != DBNull.Value ? rdr["pazaryeri_kategorisi"].ToString() : "",
                            CategoryFullPath = rdr["pazaryeri_kategori_tam_yolu"] != DBNull.Value ? rdr["pazaryeri_kategori_tam_yolu"].ToString() : "",
                            CategoryId = rdr["pazaryeri_kategori_id"] != DBNull.Value ? Convert.ToInt64(rdr["pazaryeri_kategori_id"]) : 0
                        };
                    }
                }
            }
        }

        // =========================================================
        // ÜRÜN BAZLI EŞLEŞME DETAYLARI
        // =========================================================
        private async Task<List<ProductAttributeSelection>> GetProductBasedAttributeSelectionsAsync(long eslestirmeId)
        {
            var result = new List<ProductAttributeSelection>();

            // The detail table lives in the same _targetDbPath database as the header, so this
            // also opens its own connection.
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Rows are ordered by attribute_order as an integer, with NULL treated as '0' and
                // non-numeric text cast to 0 by SQLite, and ties are broken by attribute_name. For
                // example, orders '10', '2' and NULL come out as NULL, '2', '10', not in text
                // order.
                using (var cmd = new SQLiteCommand(@"
SELECT attribute_name,
       required,
       allow_custom,
       custom_value,
       attribute_values_name,
       attribute_id,
       attr_value_id,
       is_variant,
       is_slicer,
       attribute_order
FROM urun_bazli_kategori_eslestirme_detay
WHERE eslestirme_id = @id
ORDER BY CAST(IFNULL(attribute_order,'0') AS INTEGER), attribute_name;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", eslestirmeId);

                    var obj = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    using (var rdr = (SQLiteDataReader)obj)
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Every field is kept as text. NULL flags default to "0" and other
                            // NULL columns to empty strings. Numeric parsing is left to
                            // ConvertSelectionsToN11Attributes.
                            result.Add(new ProductAttributeSelection
                            {
                                AttributeName = rdr["attribute_name"] != DBNull.Value ? rdr["attribute_name"].ToString() : "",
                                Required = rdr["required"] != DBNull.Value ? rdr["required"].ToString() : "",
                                AllowCustom = rdr["allow_custom"] != DBNull.Value ? rdr["allow_custom"].ToString() : "",
                                CustomValue = rdr["custom_value"] != DBNull.Value ? rdr["custom_value"].ToString() : "",
                                AttributeValuesName = rdr["attribute_values_name"] != DBNull.Value ? rdr["attribute_values_name"].ToString() : "",
                                AttributeId = rdr["attribute_id"] != DBNull.Value ? rdr["attribute_id"].ToString() : "",
                                AttrValueId = rdr["attr_value_id"] != DBNull.Value ? rdr["attr_value_id"].ToString() : "",
                                IsVariant = rdr["is_variant"] != DBNull.Value ? rdr["is_variant"].ToString() : "0",
                                IsSlicer = rdr["is_slicer"] != DBNull.Value ? rdr["is_slicer"].ToString() : "0",
                                AttributeOrder = rdr["attribute_order"] != DBNull.Value ? rdr["attribute_order"].ToString() : "0"
                            });
                        }
                    }
                }
            }

            // An id with no detail rows returns an empty list, so the product is then sent without
            // attributes unless a variant override adds some.
            return result;
        }

        // =========================================================
        // VARYANT OVERRIDE EŞLEŞMESİ
        // =========================================================
        private async Task<List<ProductAttributeSelection>> GetVariantOverrideSelectionsAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string kategoriYolu,
            string variantBarcode)
        {
            // An empty list means the variant has no overrides and inherits only the product
            // selections.
            var result = new List<ProductAttributeSelection>();

            // At most one varyant_eslestirme row is used per variant, keyed on platform, store,
            // supplier, category path and barcode. That row can describe up to two attributes.
            using (var cmd = new SQLiteCommand(@"
SELECT platform_varyant_1_name_id,
       eslestirilen_varyant_1_id,
       eslestirilen_varyant_1,
       platform_varyant_2_name_id,
       eslestirilen_varyant_2_id,
       eslestirilen_varyant_2
FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @kategoriYolu
  AND varyant_barkod = @variantBarcode
LIMIT 1;", conn))
            {
                // Null arguments are bound as empty strings, so they match only rows that store
                // empty text in those columns.
                cmd.Parameters.AddWithValue("@platform", platform ?? "");
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? "");
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@kategoriYolu", kategoriYolu ?? "");
                cmd.Parameters.AddWithValue("@variantBarcode", variantBarcode ?? "");

                var obj = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                using (var rdr = (SQLiteDataReader)obj)
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        string a1 = rdr["platform_varyant_1_name_id"] != DBNull.Value ? rdr["platform_varyant_1_name_id"].ToString() : "";
                        string a1v = rdr["eslestirilen_varyant_1_id"] != DBNull.Value ? rdr["eslestirilen_varyant_1_id"].ToString() : "";
                        string a1n = rdr["eslestirilen_varyant_1"] != DBNull.Value ? rdr["eslestirilen_varyant_1"].ToString() : "";

                        // A slot without an attribute id is ignored. If the value id is blank, the
                        // matched text goes into CustomValue as a free value; otherwise it is kept
                        // in AttributeValuesName and only the id is sent.
                        if (!string.IsNullOrWhiteSpace(a1))
                        {
                            result.Add(new ProductAttributeSelection
                            {
                                AttributeId = a1,
                                AttrValueId = a1v,
                                CustomValue = string.IsNullOrWhiteSpace(a1v) ? a1n : "",
                                AttributeValuesName = string.IsNullOrWhiteSpace(a1v) ? "" : a1n
                            });
                        }

                        string a2 = rdr["platform_varyant_2_name_id"] != DBNull.Value ? rdr["platform_varyant_2_name_id"].ToString() : "";
                        string a2v = rdr["eslestirilen_varyant_2_id"] != DBNull.Value ? rdr["eslestirilen_varyant_2_id"].ToString() : "";
                        string a2n = rdr["eslestirilen_varyant_2"] != DBNull.Value ? rdr["eslestirilen_varyant_2"].ToString() : "";

                        // The second slot is dropped when it repeats the first attribute id
                        // exactly (ordinal comparison), so one row never yields two entries for
                        // the same attribute.
                        if (!string.IsNullOrWhiteSpace(a2) && !string.Equals(a2, a1, StringComparison.Ordinal))
                        {
                            result.Add(new ProductAttributeSelection
                            {
                                AttributeId = a2,
                                AttrValueId = a2v,
                                CustomValue = string.IsNullOrWhiteSpace(a2v) ? a2n : "",
                                AttributeValuesName = string.IsNullOrWhiteSpace(a2v) ? "" : a2n
                            });
                        }
                    }
                }
            }

            return result;
        }

        // =========================================================
        // ÜRÜN + VARYANT ÖZEL ALAN MERGE
        // Varyant kaydı varsa aynı attribute_id'yi ezer.
        // =========================================================
        private List<ProductAttributeSelection> MergeProductAndVariantSelections(
            List<ProductAttributeSelection> productSelections,
            List<ProductAttributeSelection> variantSelections)
        {
            // Variant entries are added first, then any product entry whose AttributeId is not
            // already present, so overrides come before inherited values. For example, product
            // {1:A, 2:B} and variant {2:C} give {2:C, 1:A}.
            var merged = new List<ProductAttributeSelection>();

            if (variantSelections != null)
            {
                foreach (var v in variantSelections)
                {
                    // Entries without an attribute id are dropped from both lists, because the id
                    // is the merge key.
                    if (v == null || string.IsNullOrWhiteSpace(v.AttributeId))
                        continue;

                    // Adding copies keeps the merged list from sharing objects with
                    // productSelections, which the caller reuses for every variant.
                    merged.Add(new ProductAttributeSelection
                    {
                        AttributeId = v.AttributeId,
                        AttrValueId = v.AttrValueId,
                        CustomValue = v.CustomValue,
                        AttributeValuesName = v.AttributeValuesName,
                        AttributeName = v.AttributeName,
                        Required = v.Required,
                        AllowCustom = v.AllowCustom,
                        IsVariant = v.IsVariant,
                        IsSlicer = v.IsSlicer,
                        AttributeOrder = v.AttributeOrder
                    });
                }
            }

            if (productSelections != null)
            {
                foreach (var p in productSelections)
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.AttributeId))
                        continue;

                    // The id comparison is exact and case-sensitive, so "12" and " 12" count as
                    // different ids. If the product list has the same id twice, only the first is
                    // kept, because it is already in merged by then.
                    if (!merged.Any(x => x.AttributeId == p.AttributeId))
                    {
                        merged.Add(new ProductAttributeSelection
                        {
                            AttributeId = p.AttributeId,
                            AttrValueId = p.AttrValueId,
                            CustomValue = p.CustomValue,
                            AttributeValuesName = p.AttributeValuesName,
                            AttributeName = p.AttributeName,
                            Required = p.Required,
                            AllowCustom = p.AllowCustom,
                            IsVariant = p.IsVariant,
                            IsSlicer = p.IsSlicer,
                            AttributeOrder = p.AttributeOrder
                        });
                    }
                }
            }

            return merged;
        }

        // =========================================================
        // ÖZEL ALANLARI N11 REQUEST'E BAS
        // =========================================================
        private List<N11AttributeItem> ConvertSelectionsToN11Attributes(List<ProductAttributeSelection> selections)
        {
            var list = new List<N11AttributeItem>();

            // A null input gives an empty list, so the request's Attributes is never null.
            if (selections == null)
                return list;

            foreach (var s in selections)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.AttributeId))
                    continue;

                long attrId;
                // Non-numeric attribute ids are skipped without a log entry. For example, "abc" is
                // dropped while "42" becomes 42.
                if (!long.TryParse(s.AttributeId, out attrId))
                    continue;

                // A blank or non-numeric value id becomes null instead of dropping the entry. For
                // example, AttrValueId "" with CustomValue "38" gives ValueId null and CustomValue
                // "38".
                long? valueId = null;
                long tmpVal;

                if (!string.IsNullOrWhiteSpace(s.AttrValueId) &&
                    long.TryParse(s.AttrValueId, out tmpVal))
                {
                    valueId = tmpVal;
                }

                // Blank custom values are sent as null. An entry whose ValueId and CustomValue are
                // both null is still added.
                list.Add(new N11AttributeItem
                {
                    Id = attrId,
                    ValueId = valueId,
                    CustomValue = string.IsNullOrWhiteSpace(s.CustomValue) ? null : s.CustomValue
                });
            }

            return list;
        }

        // =========================================================
        // VARYANT ÇEKİMİ
        // =========================================================
        private async Task<List<VariantRow>> GetVariantRowsAsync(SQLiteConnection conn, string tedarikci, string urunKodu)
        {
            var result = new List<VariantRow>();

            // Reads every variant row of the product with its stock, price and up to ten image
            // columns. There is no ORDER BY, so the row order is not defined.
            using (var cmd = new SQLiteCommand(@"
SELECT varyant_barkod,
       varyant_stok,
       varyant_fiyat,
       varyant_resim_1, varyant_resim_2, varyant_resim_3, varyant_resim_4, varyant_resim_5,
       varyant_resim_6, varyant_resim_7, varyant_resim_8, varyant_resim_9, varyant_resim_10
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? "");

                var obj = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                using (var rdr = (SQLiteDataReader)obj)
                {
                    while (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // Stock and price are parsed from text, and NULL or unparsable values
                        // become 0. Price uses the invariant culture, so "129.90" reads as 129.90
                        // whatever the machine's locale.
                        var item = new VariantRow
                        {
                            Barcode = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString() : "",
                            Stock = rdr["varyant_stok"] != DBNull.Value && int.TryParse(rdr["varyant_stok"].ToString(), out int s) ? s : 0,
                            Price = rdr["varyant_fiyat"] != DBNull.Value && decimal.TryParse(rdr["varyant_fiyat"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal p) ? p : 0m
                        };

                        // Image columns are read in order 1 to 10. Blank ones are skipped and
                        // values are trimmed, so gaps between columns leave no empty entries.
                        for (int i = 1; i <= 10; i++)
                        {
                            string col = "varyant_resim_" + i;
                            string img = rdr[col] != DBNull.Value ? rdr[col].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(img))
                                item.Images.Add(img.Trim());
                        }

                        // Rows without a barcode are dropped, because the builder needs the
                        // barcode for the override lookup, the codes and the catalog id.
                        if (!string.IsNullOrWhiteSpace(item.Barcode))
                            result.Add(item);
                    }
                }
            }

            // An empty list makes the builder send the product as a single SKU.
            return result;
        }

        // =========================================================
        // ÜRÜN RESİMLERİ
        // =========================================================
        private async Task<List<string>> GetProductImagesAsync(SQLiteConnection conn, string kaynakAdi, string urunKodu)
        {
            var images = new List<string>();

            // When several urun_tablosu rows share supplier and product code, the row with the
            // highest rowid is used.
            using (var cmd = new SQLiteCommand(@"
SELECT resim_1, resim_2, resim_3, resim_4, resim_5,
       resim_6, resim_7, resim_8, resim_9, resim_10
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY rowid DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", kaynakAdi ?? "");
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? "");

                var obj = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                using (var rdr = (SQLiteDataReader)obj)
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // As with variants, blank columns are skipped and values are trimmed,
                        // keeping the column order of the non-blank ones.
                        for (int i = 1; i <= 10; i++)
                        {
                            string col = "resim_" + i;
                            string img = rdr[col] != DBNull.Value ? rdr[col].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(img))
                                images.Add(img.Trim());
                        }
                    }
                }
            }

            // No matching row, or a row whose image columns are all blank, returns an empty list,
            // and the builder then skips the product.
            return images;
        }

        // =========================================================
        // N11 İMAGE LIST
        // =========================================================
        private List<N11ImageItem> BuildN11ImageItems(List<string> images)
        {
            var list = new List<N11ImageItem>();
            // A null input gives an empty list rather than null.
            if (images == null) return list;

            // Order is the zero-based position in the list, and URLs are passed through unchanged.
            // For example, the first non-blank stored image gets Order 0.
            for (int i = 0; i < images.Count; i++)
            {
                list.Add(new N11ImageItem
                {
                    Url = images[i],
                    Order = i
                });
            }

            return list;
        }

        // =========================================================
        // KARGO / HAZIRLIK
        // =========================================================
        private async Task<string> GetN11ShipmentTemplateAsync(SQLiteConnection conn, string magazaForDb)
        {
            // The kargo_adi of the store's N11 kargo_secim row is used as the shipment template.
            // There is no ORDER BY, so if there are duplicate rows, LIMIT 1 picks whichever row
            // SQLite returns first.
            using (var cmd = new SQLiteCommand(@"
SELECT kargo_adi
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? "");

                var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // With no row, ExecuteScalarAsync returns null; with a NULL column it returns
                // DBNull, which Convert.ToString turns into an empty string. Both end as empty,
                // and the builder treats that as a missing template.
                return val != null ? Convert.ToString(val).Trim() ?? string.Empty : string.Empty;
            }
        }

        private async Task<int> GetN11PreparingDayAsync(SQLiteConnection conn, string magazaForDb)
        {
            // Reads kargo_id using the same platform and store filter as the shipment template
            // query.
            using (var cmd = new SQLiteCommand(@"
SELECT kargo_id
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? "");

                var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (val != null)
                {
                    int i;
                    // Only a whole number is accepted. For example, "2" returns 2, while a NULL
                    // column (whose text is empty) or "2.5" falls through to the default.
                    if (int.TryParse(val.ToString(), out i))
                        return i;
                }
            }

            // 3 is returned when there is no row or the value does not parse as an int.
            return 3;
        }
    }
}
