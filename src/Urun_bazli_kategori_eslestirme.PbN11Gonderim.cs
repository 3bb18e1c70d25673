/*
 * Converts between local product codes and the codes sent to N11, and builds the pieces of an N11
 * product-create request: SKU codes, attribute lists, image lists, the JSON body and the HTTP
 * call. Both directions follow the per-store, per-supplier row in kod_degistir_ayarlari. When
 * rastgele_barkod_tipi is set, codes go through the yeni_urun_kodlari mapping; otherwise on_kod
 * and arka_kod are added or stripped. The code builders take an already open connection for that
 * settings read; every other database step opens its own connection to _openCartDbPath, _n11DbPath
 * or _targetDbPath. Attribute selections flow from the variant override read, through
 * MergePbSelections, into ConvertPbSelectionsToN11Attributes.
 */
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Reads the N11 code-change settings for one store and supplier through the caller's
        /// connection, which must already be open and stays owned by the caller. If several rows
        /// match, LIMIT 1 returns only the first.
        /// </summary>
        private async Task<PbKodDegistirAyar> GetPbN11KodDegistirAyarAsync(
    SQLiteConnection conn,
    string magazaForDb,
    string tedarikci)
        {
            const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // A null store or supplier is matched as an empty string, so it only finds rows
                // stored with empty values.
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? string.Empty);

                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // Database NULLs become empty strings, so callers only need whitespace
                        // checks on the fields, never null checks.
                        return new PbKodDegistirAyar
                        {
                            OnKod = rdr["on_kod"] != DBNull.Value ? rdr["on_kod"].ToString() : "",
                            ArkaKod = rdr["arka_kod"] != DBNull.Value ? rdr["arka_kod"].ToString() : "",
                            RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"] != DBNull.Value ? rdr["rastgele_barkod_tipi"].ToString() : "",
                            VaryantBarkodDegistir = rdr["varyant_barkod_degistir"] != DBNull.Value ? rdr["varyant_barkod_degistir"].ToString() : ""
                        };
                    }
                }
            }

            // No matching row gives null; both code builders treat null as no rule and keep the
            // raw codes.
            return null;
        }
        // Herhangi bir N11 kodunu alır, eşleştirme/onek-arka ile çözer ve ürün datasını döner.
        private async Task<ProductRecord> GetProductRecordByCodeStoreAndSupplierAsync(
            string n11Code,
            string magazaForDb,
            string tedarikci)
        {
            // Blank or null input returns null without touching any database.
            if (string.IsNullOrWhiteSpace(n11Code))
                return null;

            string cleanN11Code = n11Code.Trim();
            // cikanKod is the code finally searched for; it stays as the trimmed input whenever no
            // mapping or prefix/suffix rule applies.
            string cikanKod = cleanN11Code;
            string rastgeleTipi = "";
            string onKod = "";
            string arkaKod = "";

            // 1. Auto-detect kod_degistir ayarlarını oku
            using (var connOpencart = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;"))
            {
                // Each step opens and disposes its own connection, because the settings and the
                // products sit in _openCartDbPath and the code mapping sits in _n11DbPath.
                await connOpencart.OpenAsync();
                using (var cmdAyar = new SQLiteCommand("SELECT on_kod, arka_kod, rastgele_barkod_tipi FROM kod_degistir_ayarlari WHERE platform = 'N11' AND magaza = @m AND tedarikci = @t LIMIT 1", connOpencart))
                {
                    cmdAyar.Parameters.AddWithValue("@m", magazaForDb ?? "");
                    cmdAyar.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdrAyar = await cmdAyar.ExecuteReaderAsync())
                    {
                        if (await rdrAyar.ReadAsync())
                        {
                            // Values are trimmed, so a prefix made only of spaces counts as no
                            // prefix.
                            onKod = (rdrAyar["on_kod"]?.ToString() ?? "").Trim();
                            arkaKod = (rdrAyar["arka_kod"]?.ToString() ?? "").Trim();
                            rastgeleTipi = (rdrAyar["rastgele_barkod_tipi"]?.ToString() ?? "").Trim();
                        }
                    }
                }
            }

            // 2. Rastgele Kod Eşleştirmesi Kontrolü (n11_data.sqlite)
            if (!string.IsNullOrWhiteSpace(rastgeleTipi))
            {
                // Random-code mode takes precedence: when rastgele_barkod_tipi is set, prefix and
                // suffix are not stripped at all, even if they are configured.
                using (var connOpencart = new SQLiteConnection($"Data Source={_n11DbPath};Version=3;Journal Mode=WAL;"))
                {
                    await connOpencart.OpenAsync();
                    using (var cmdAyar = new SQLiteCommand("SELECT urun_kodu FROM yeni_urun_kodlari WHERE TRIM(yeni_urun_kodu) = @nk COLLATE NOCASE AND magaza = @m AND tedarikci = @t LIMIT 1", connOpencart))
                    {
                        cmdAyar.Parameters.AddWithValue("@nk", cleanN11Code);
                        cmdAyar.Parameters.AddWithValue("@m", magazaForDb);
                        cmdAyar.Parameters.AddWithValue("@t", tedarikci);
                        var res = await cmdAyar.ExecuteScalarAsync();
                        // A miss in yeni_urun_kodlari leaves the incoming code unchanged, so it is
                        // still searched as a plain product code or variant barcode.
                        if (res != null)
                        {
                            cikanKod = res.ToString().Trim();
                        }
                    }
                }
            }
            else
            {
                // 3. Önek ve Arka Kod temizliği
                if (!string.IsNullOrWhiteSpace(onKod) || !string.IsNullOrWhiteSpace(arkaKod))
                {
                    // An empty prefix or suffix always matches, because StartsWith and EndsWith
                    // return true for an empty string, so only the configured side is actually
                    // tested.
                    bool startsWithOnKod = cleanN11Code.StartsWith(onKod, StringComparison.OrdinalIgnoreCase);
                    bool endsWithArkaKod = cleanN11Code.EndsWith(arkaKod, StringComparison.OrdinalIgnoreCase);

                    if (startsWithOnKod && endsWithArkaKod)
                    {
                        int baslangic = onKod.Length;
                        // Example: on_kod "AB", arka_kod "X", code "AB123X" gives baslangic 2 and
                        // length 6 - 2 - 1 = 3, so cikanKod becomes "123".
                        int cikartilacakUzunluk = cleanN11Code.Length - onKod.Length - arkaKod.Length;

                        // A code made only of the prefix and suffix, such as "ABX", gives length 0
                        // and is searched unchanged.
                        if (cikartilacakUzunluk > 0)
                        {
                            cikanKod = cleanN11Code.Substring(baslangic, cikartilacakUzunluk).Trim();
                        }
                    }
                }
            }

            // 4. Orijinal Kodu OpenCart'ta Ürün Ana Koda/Barkoda Göre Ara
            using (var connOpencart = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;"))
            {
                await connOpencart.OpenAsync();

                // urun_tablosu'nda ana ürün kodu veya barkodu ile ara
                using (var cmdAyar = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = @u COLLATE NOCASE AND kaynak_adi = @t LIMIT 1", connOpencart))
                {
                    // The resolved code is first tried as a main product code for this supplier,
                    // trimmed and case-insensitive.
                    cmdAyar.Parameters.AddWithValue("@u", cikanKod);
                    cmdAyar.Parameters.AddWithValue("@t", tedarikci);
                    using (var rdr = (SQLiteDataReader)await cmdAyar.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                            return ReadProductFromReader(rdr);
                    }
                }

                // urun_varyantlari'nda varyant barkodu ile ara
                using (var cmdAyar = new SQLiteCommand("SELECT urun_kodu FROM urun_varyantlari WHERE TRIM(varyant_barkod) = @u COLLATE NOCASE AND kaynak_adi = @t LIMIT 1", connOpencart))
                {
                    // If no main product matches, the code is tried as a variant barcode, and the
                    // parent product row is returned instead of the variant.
                    cmdAyar.Parameters.AddWithValue("@u", cikanKod);
                    cmdAyar.Parameters.AddWithValue("@t", tedarikci);
                    var parentUrunKodu = await cmdAyar.ExecuteScalarAsync();
                    if (parentUrunKodu != null)
                    {
                        using (var cmd2 = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = @pu COLLATE NOCASE AND kaynak_adi = @t LIMIT 1", connOpencart))
                        {
                            cmd2.Parameters.AddWithValue("@pu", parentUrunKodu.ToString());
                            cmd2.Parameters.AddWithValue("@t", tedarikci);
                            using (var rdr = (SQLiteDataReader)await cmd2.ExecuteReaderAsync())
                            {
                                if (await rdr.ReadAsync())
                                    return ReadProductFromReader(rdr);
                            }
                        }
                    }
                }
            }

            // Null means neither the product table nor the variant table holds the resolved code
            // for this supplier.
            return null;
        }
        /// <summary>
        /// Looks up the stored random replacement code for a product or variant code in _n11DbPath,
        /// using a 15-second busy timeout on its own connection.
        /// </summary>
        private async Task<string> GetPbN11YeniUrunKoduAsync(
            string magazaForDb,
            string urunKodu,
            string tedarikci)
        {
            using (var conn = new SQLiteConnection($"Data Source={_n11DbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);
                    cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? string.Empty);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? string.Empty);

                    var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // A missing row gives an empty string rather than null, which the callers'
                    // IsNullOrWhiteSpace checks rely on.
                    return val != null ? val.ToString() : string.Empty;
                }
            }
        }
        /// <summary>
        /// Builds the main product's N11 productMainId, stockCode and barcode from the local code
        /// and the store/supplier settings; the connection is used only for the settings read.
        /// </summary>
        private async Task<PbN11CodeTriplet> BuildPbMainCodesAsync(
    SQLiteConnection conn,
    string magazaForDb,
    string tedarikci,
    string urunKodu,
    string barkod)
        {
            string productMainId = urunKodu ?? string.Empty;
            string stockCode = urunKodu ?? string.Empty;
            // Without settings, productMainId and stockCode are the local product code and the
            // barcode is the trimmed barkod, falling back to the product code when barkod is
            // blank.
            string finalBarcode = !string.IsNullOrWhiteSpace(barkod)
                ? barkod.Trim()
                : (urunKodu ?? string.Empty);

            var ayar = await GetPbN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci).ConfigureAwait(false);

            bool rastgeleVar = ayar != null &&
                               !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);

            bool onVar = ayar != null &&
                         !string.IsNullOrWhiteSpace(ayar.OnKod);

            bool arkaVar = ayar != null &&
                           !string.IsNullOrWhiteSpace(ayar.ArkaKod);

            // A random barcode type overrides prefix/suffix, matching the order
            // GetProductRecordByCodeStoreAndSupplierAsync uses when decoding codes back.
            if (rastgeleVar)
            {
                string yeniKod = await GetPbN11YeniUrunKoduAsync(
                    magazaForDb,
                    urunKodu,
                    tedarikci).ConfigureAwait(false);

                // Eğer DB'de yoksa canlı üret
                if (string.IsNullOrWhiteSpace(yeniKod))
                {
                    // Main products call RastgeleBarkodServisi.EksikseUret with false as the last
                    // argument; BuildPbVariantCodesAsync passes true for variants.
                    yeniKod = RastgeleBarkodServisi.EksikseUret(
                        "N11",
                        magazaForDb,
                        tedarikci,
                        urunKodu,
                        false);
                }

                // If no random code can be found or produced, the unchanged defaults are kept
                // instead of blank codes.
                if (!string.IsNullOrWhiteSpace(yeniKod))
                {
                    productMainId = yeniKod.Trim();
                    stockCode = yeniKod.Trim();
                    finalBarcode = yeniKod.Trim();
                }
            }
            else if (onVar || arkaVar)
            {
                // Example: on_kod "N-", arka_kod "-T", product code "123" gives "N-123-T" for all
                // three fields; the original barkod is discarded in this mode.
                string yeniKod =
                    (onVar ? ayar.OnKod : "") +
                    (urunKodu ?? string.Empty) +
                    (arkaVar ? ayar.ArkaKod : "");

                productMainId = yeniKod;
                stockCode = yeniKod;
                finalBarcode = yeniKod;
            }

            return new PbN11CodeTriplet
            {
                ProductMainId = productMainId,
                StockCode = stockCode,
                Barcode = finalBarcode
            };
        }
        /// <summary>
        /// Builds codes for one variant: productMainId is always the parent's already built value,
        /// while stockCode and barcode start as the variant barcode.
        /// </summary>
        private async Task<PbN11CodeTriplet> BuildPbVariantCodesAsync(
    SQLiteConnection conn,
    string magazaForDb,
    string tedarikci,
    string parentProductMainId,
    string variantBarcode)
        {
            string stockCode = variantBarcode ?? string.Empty;
            string finalBarcode = variantBarcode ?? string.Empty;

            var ayar = await GetPbN11KodDegistirAyarAsync(conn, magazaForDb, tedarikci).ConfigureAwait(false);

            if (ayar != null)
            {
                // Variant codes change only when varyant_barkod_degistir is "evet" in any letter
                // case; any other value keeps the raw variant barcode even if a prefix or random
                // mode is set.
                bool varyantDegistir =
                    !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir) &&
                    ayar.VaryantBarkodDegistir.Equals("evet", StringComparison.OrdinalIgnoreCase);

                bool rastgeleVar = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
                bool onVar = !string.IsNullOrWhiteSpace(ayar.OnKod);
                bool arkaVar = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

                if (varyantDegistir)
                {
                    if (rastgeleVar)
                    {
                        string yeniKod = await GetPbN11YeniUrunKoduAsync(
                            magazaForDb,
                            variantBarcode,
                            tedarikci).ConfigureAwait(false);

                        // Eğer DB'de yoksa canlı üret
                        if (string.IsNullOrWhiteSpace(yeniKod))
                        {
                            // The lookup key and the fallback argument are the variant barcode,
                            // not the parent product code, so each variant gets its own
                            // replacement code.
                            yeniKod = RastgeleBarkodServisi.EksikseUret(
                                "N11",
                                magazaForDb,
                                tedarikci,
                                variantBarcode,
                                true);
                        }

                        if (!string.IsNullOrWhiteSpace(yeniKod))
                        {
                            stockCode = yeniKod.Trim();
                            finalBarcode = yeniKod.Trim();
                        }
                    }
                    else if (onVar || arkaVar)
                    {
                        string yeniKod =
                            (onVar ? ayar.OnKod : "") +
                            (variantBarcode ?? string.Empty) +
                            (arkaVar ? ayar.ArkaKod : "");

                        stockCode = yeniKod;
                        finalBarcode = yeniKod;
                    }
                }
            }

            return new PbN11CodeTriplet
            {
                ProductMainId = parentProductMainId ?? string.Empty,
                StockCode = stockCode,
                Barcode = finalBarcode
            };
        }
        /// <summary>
        /// Reads the per-variant attribute overrides for one match id and variant barcode from
        /// _targetDbPath and turns up to two variant columns into attribute selections.
        /// </summary>
        private async Task<List<ProductAttributeSelection>> GetPbVariantOverrideSelectionsAsync(
    long eslestirmeId,
    string variantBarcode)
        {
            var result = new List<ProductAttributeSelection>();

            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                const string sql = @"
SELECT
    platform_varyant_1_name,
    platform_varyant_1_name_id,
    eslestirilen_varyant_1,
    eslestirilen_varyant_1_id,
    platform_varyant_2_name,
    platform_varyant_2_name_id,
    eslestirilen_varyant_2,
    eslestirilen_varyant_2_id
FROM urun_bazli_varyant_eslestirme
WHERE eslestirme_id = @eslestirmeId
  AND varyant_barkod = @variantBarcode
LIMIT 1;";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@eslestirmeId", eslestirmeId);
                    cmd.Parameters.AddWithValue("@variantBarcode", variantBarcode ?? string.Empty);

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        if (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string v1Id = rdr["platform_varyant_1_name_id"] != DBNull.Value ? rdr["platform_varyant_1_name_id"].ToString() : string.Empty;
                            string v1ValueId = rdr["eslestirilen_varyant_1_id"] != DBNull.Value ? rdr["eslestirilen_varyant_1_id"].ToString() : string.Empty;
                            string v1CustomValue = rdr["eslestirilen_varyant_1"] != DBNull.Value ? rdr["eslestirilen_varyant_1"].ToString() : string.Empty;
                            string v1AttrName = rdr["platform_varyant_1_name"] != DBNull.Value ? rdr["platform_varyant_1_name"].ToString() : string.Empty;

                            // A slot is used only when it has a platform attribute id. When a
                            // value id exists, the stored text goes to AttributeValuesName and
                            // CustomValue stays empty; otherwise the text is sent as CustomValue.
                            if (!string.IsNullOrWhiteSpace(v1Id))
                            {
                                result.Add(new ProductAttributeSelection
                                {
                                    AttributeId = v1Id,
                                    AttributeName = v1AttrName,
                                    AttrValueId = v1ValueId,
                                    CustomValue = string.IsNullOrWhiteSpace(v1ValueId) ? v1CustomValue : string.Empty,
                                    AttributeValuesName = string.IsNullOrWhiteSpace(v1ValueId) ? string.Empty : v1CustomValue
                                });
                            }

                            string v2Id = rdr["platform_varyant_2_name_id"] != DBNull.Value ? rdr["platform_varyant_2_name_id"].ToString() : string.Empty;
                            string v2ValueId = rdr["eslestirilen_varyant_2_id"] != DBNull.Value ? rdr["eslestirilen_varyant_2_id"].ToString() : string.Empty;
                            string v2CustomValue = rdr["eslestirilen_varyant_2"] != DBNull.Value ? rdr["eslestirilen_varyant_2"].ToString() : string.Empty;
                            string v2AttrName = rdr["platform_varyant_2_name"] != DBNull.Value ? rdr["platform_varyant_2_name"].ToString() : string.Empty;

                            // The second slot is skipped when its attribute id equals the first,
                            // with an exact ordinal comparison, so one attribute never appears
                            // twice.
                            if (!string.IsNullOrWhiteSpace(v2Id) && !string.Equals(v1Id, v2Id, StringComparison.Ordinal))
                            {
                                result.Add(new ProductAttributeSelection
                                {
                                    AttributeId = v2Id,
                                    AttributeName = v2AttrName,
                                    AttrValueId = v2ValueId,
                                    CustomValue = string.IsNullOrWhiteSpace(v2ValueId) ? v2CustomValue : string.Empty,
                                    AttributeValuesName = string.IsNullOrWhiteSpace(v2ValueId) ? string.Empty : v2CustomValue
                                });
                            }
                        }
                    }
                }
            }

            // No matching row gives an empty list, which MergePbSelections handles by keeping only
            // the product selections.
            return result;
        }
        /// <summary>
        /// Merges variant and product attribute selections into new copies, so later edits to the
        /// result do not touch the inputs. Null entries or entries with blank AttributeId are
        /// dropped.
        /// </summary>
        private List<ProductAttributeSelection> MergePbSelections(
            List<ProductAttributeSelection> productSelections,
            List<ProductAttributeSelection> variantSelections)
        {
            var merged = new List<ProductAttributeSelection>();

            if (variantSelections != null)
            {
                for (int i = 0; i < variantSelections.Count; i++)
                {
                    var sel = variantSelections[i];
                    if (sel == null || string.IsNullOrWhiteSpace(sel.AttributeId))
                        continue;

                    merged.Add(new ProductAttributeSelection
                    {
                        AttributeId = sel.AttributeId,
                        AttrValueId = sel.AttrValueId,
                        CustomValue = sel.CustomValue,
                        AttributeValuesName = sel.AttributeValuesName,
                        AttributeName = sel.AttributeName,
                        Required = sel.Required,
                        AllowCustom = sel.AllowCustom,
                        IsVariant = sel.IsVariant,
                        IsSlicer = sel.IsSlicer,
                        AttributeOrder = sel.AttributeOrder
                    });
                }
            }

            if (productSelections != null)
            {
                for (int i = 0; i < productSelections.Count; i++)
                {
                    var sel = productSelections[i];
                    if (sel == null || string.IsNullOrWhiteSpace(sel.AttributeId))
                        continue;

                    // Variant selections win: a product selection is added only when no already
                    // merged entry has the same AttributeId, compared case-sensitively. Example:
                    // variant [10] and product [10, 20] give variant 10 and product 20. Duplicate
                    // ids within the variant list are all kept.
                    bool exists = merged.Any(x => x.AttributeId == sel.AttributeId);
                    if (!exists)
                    {
                        merged.Add(new ProductAttributeSelection
                        {
                            AttributeId = sel.AttributeId,
                            AttrValueId = sel.AttrValueId,
                            CustomValue = sel.CustomValue,
                            AttributeValuesName = sel.AttributeValuesName,
                            AttributeName = sel.AttributeName,
                            Required = sel.Required,
                            AllowCustom = sel.AllowCustom,
                            IsVariant = sel.IsVariant,
                            IsSlicer = sel.IsSlicer,
                            AttributeOrder = sel.AttributeOrder
                        });
                    }
                }
            }

            return merged;
        }
        /// <summary>
        /// Maps selections to N11 attribute items; only the numeric ids and the custom value are
        /// carried over, and names and flags are dropped.
        /// </summary>
        private List<PbN11AttributeItem> ConvertPbSelectionsToN11Attributes(List<ProductAttributeSelection> selections)
        {
            var result = new List<PbN11AttributeItem>();

            if (selections == null)
                return result;

            for (int i = 0; i < selections.Count; i++)
            {
                var sel = selections[i];
                long attrId;

                // Entries whose AttributeId is not a valid long, such as "abc", are skipped
                // silently rather than sent.
                if (sel == null || string.IsNullOrWhiteSpace(sel.AttributeId) || !long.TryParse(sel.AttributeId, out attrId))
                    continue;

                long attrValueId;
                long? parsedValueId = null;

                if (!string.IsNullOrWhiteSpace(sel.AttrValueId) && long.TryParse(sel.AttrValueId, out attrValueId))
                    parsedValueId = attrValueId;

                // A blank or non-numeric value id is sent as null, and a blank custom value is
                // sent as null rather than an empty string.
                result.Add(new PbN11AttributeItem
                {
                    Id = attrId,
                    ValueId = parsedValueId,
                    CustomValue = string.IsNullOrWhiteSpace(sel.CustomValue) ? null : sel.CustomValue
                });
            }

            return result;
        }
        /// <summary>
        /// Wraps image URLs in order, giving each a zero-based Order equal to its list position, so
        /// the first URL gets order 0. Null input gives an empty list.
        /// </summary>
        private List<PbN11ImageItem> BuildPbN11Images(List<string> images)
        {
            var result = new List<PbN11ImageItem>();

            if (images == null)
                return result;

            for (int i = 0; i < images.Count; i++)
            {
                result.Add(new PbN11ImageItem
                {
                    Url = images[i],
                    Order = i
                });
            }

            return result;
        }
        /// <summary>
        /// Serializes the SKUs into the create-product request with a fixed integrator name and no
        /// indentation; null SKUs produce an empty list in the payload.
        /// </summary>
        private string CreatePbN11ProductCreateJson(List<PbN11SkuItem> skus)
        {
            var req = new PbN11CreateProductRequest
            {
                Payload = new PbN11CreateProductPayload
                {
                    Integrator = "NormeRex",
                    Skus = skus ?? new List<PbN11SkuItem>()
                }
            };

            return JsonConvert.SerializeObject(req, Formatting.None);
        }
        /// <summary>
        /// Posts the JSON to the N11 product-create endpoint with appkey and appsecret headers on a
        /// new HttpClient, and reports the status, the raw body and the task id if the body
        /// contains one.
        /// </summary>
        private async Task<PbN11SendResult> TrySendPbJsonToN11Async(string jsonPayload, string appKey, string appSecret)
        {
            var result = new PbN11SendResult();

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                // Only response parsing is guarded; network or timeout exceptions from PostAsync
                // and ReadAsStringAsync reach the caller.
                var response = await httpClient.PostAsync("https://api.n11.com/ms/product/tasks/product-create", content).ConfigureAwait(false);
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                result.IsSuccess = response.IsSuccessStatusCode;
                result.StatusCode = (int)response.StatusCode;
                result.ResponseContent = responseText;
                result.TaskId = null;

                // TaskId is taken from a top-level "id" field. A body that is not a JSON object,
                // or that has no id, leaves TaskId null while the status and raw text are still
                // returned.
                try
                {
                    var obj = JObject.Parse(responseText);
                    if (obj["id"] != null)
                        result.TaskId = obj["id"].ToString();
                }
                catch
                {
                }

                return result;
            }
        }
        /// <summary>
        /// Checks a SKU before sending and stops at the first failure, logging that one reason in
        /// orange with logCode so each rejected SKU produces one line. A null SKU returns false
        /// without logging.
        /// </summary>
        private bool ValidatePbSku(PbN11SkuItem sku, string logCode)
        {
            if (sku == null)
                return false;

            if (sku.CategoryId <= 0)
            {
                AppendStyledLog("⚠ categoryId boş: " + logCode, Color.DarkOrange);
                return false;
            }

            // The title needs at least 3 characters after trimming but at most 255 before
            // trimming. Example: "  ab " fails because its trimmed length is 2.
            if (string.IsNullOrWhiteSpace(sku.Title) || sku.Title.Trim().Length < 3 || sku.Title.Length > 255)
            {
                AppendStyledLog("⚠ Başlık geçersiz: " + logCode, Color.DarkOrange);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(sku.Description) && sku.Description.Length > 30000)
            {
                AppendStyledLog("⚠ Açıklama çok uzun: " + logCode, Color.DarkOrange);
                return false;
            }

            if (string.IsNullOrWhiteSpace(sku.ProductMainId) || sku.ProductMainId.Length > 255)
            {
                AppendStyledLog("⚠ productMainId geçersiz: " + logCode, Color.DarkOrange);
                return false;
            }

            if (string.IsNullOrWhiteSpace(sku.StockCode) || sku.StockCode.Length > 255)
            {
                AppendStyledLog("⚠ stockCode geçersiz: " + logCode, Color.DarkOrange);
                return false;
            }

            if (sku.Images == null || sku.Images.Count == 0)
            {
                AppendStyledLog("⚠ Resim bulunamadı: " + logCode, Color.DarkOrange);
                return false;
            }

            if (sku.SalePrice <= 0)
            {
                AppendStyledLog("⚠ SalePrice 0: " + logCode, Color.DarkOrange);
                return false;
            }

            // This check changes the SKU in place: a list price below the sale price is raised to
            // it. Example: sale 100, list 80 becomes list 100. It runs only after every other
            // check passes.
            if (sku.ListPrice < sku.SalePrice)
                sku.ListPrice = sku.SalePrice;

            return true;
        }
        /// <summary>
        /// Returns 0 for null, blank or non-integer text, so a failed parse looks the same as a
        /// real 0.
        /// </summary>
        private int ToPbInt(string text)
        {
            int result;
            return int.TryParse(text ?? string.Empty, out result) ? result : 0;
        }
        /// <summary>
        /// Parses with NumberStyles.Any and the invariant culture, so "." is the decimal point and
        /// "," a group separator. Example: "1,234.50" gives 1234.50; unparseable text gives 0.
        /// </summary>
        private decimal ToPbDecimal(string text)
        {
            decimal result;
            return decimal.TryParse(
                text ?? string.Empty,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out result) ? result : 0m;
        }
        /// <summary>
        /// Null becomes empty and the text is trimmed before it is cut, so surrounding spaces never
        /// count toward the limit. Example: "  abcdef " with maxLength 3 gives "abc". maxLength
        /// must not be negative, or Substring throws.
        /// </summary>
        private string LimitPbText(string text, int maxLength)
        {
            text = text ?? string.Empty;
            text = text.Trim();

            if (text.Length > maxLength)
                return text.Substring(0, maxLength);

            return text;
        }
    }
}
