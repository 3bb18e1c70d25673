/*
 * Helpers on the main form that read store settings from the local SQLite file opencartdb.sqlite
 * and fetch a store list over HTTP, for building marketplace product data. Most helpers take a
 * SQLiteConnection that the caller has already opened, so the caller owns its lifetime and can run
 * many lookups on one connection. The two supplier-list helpers and the fetch helper manage their
 * own resources. Lookups are keyed by platform, magaza, tedarikci and product code or barcode.
 * When nothing matches, they return empty strings, empty lists, ("", "") or null depending on the
 * method, so callers must check for the right kind of miss.
 */
using FuzzySharp;
using Google.Apis.Drive.v3.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form


    {

        /// <summary>
        /// Builds a multi-line text of the store's suppliers from magaza_tedarikci_secimi for any
        /// platform, one "   - name\n" line per non-empty tedarikci value; rows A and B give "   -
        /// A\n   - B\n". Duplicate names are kept here, unlike in PlatformMagazaTedarikcileriAsync.
        /// </summary>
        private async Task<string> GetTedarikcilerListAsync(string magazaForDb)
        {
            // WAL journal mode and the busy timeout of 15000 let this connection wait for the file
            // lock instead of failing at once while another connection is writing.
            string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string tedarikciListStr = "";

            using (var connDB = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                await connDB.OpenAsync();
                string sqlServices = @"
            SELECT tedarikci
            FROM magaza_tedarikci_secimi
            WHERE magaza = @magaza
        ";
                using (var cmd = new System.Data.SQLite.SQLiteCommand(sqlServices, connDB))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string tedarikciName = rdr["tedarikci"]?.ToString();
                            if (!string.IsNullOrEmpty(tedarikciName))
                            {
                                // The leading indent and trailing newline on every line let the
                                // result be pasted straight into a larger message.
                                tedarikciListStr += $"   - {tedarikciName}\n";
                            }
                        }
                    }
                }
            }

            // When no row had a name, a fixed placeholder line with the same indent and newline is
            // returned, so the result is never empty.
            if (string.IsNullOrEmpty(tedarikciListStr))
            {
                tedarikciListStr = "   (Herhangi bir tedarikçi kaydı yok)\n";
            }

            return tedarikciListStr;
        }

        /// <summary>
        /// Returns the distinct supplier names for one platform and store pair, or an empty list
        /// when none match. For rows "Abc", " abc " and "ABC" the result is ["Abc"], because the
        /// first spelling seen wins.
        /// </summary>
        private async Task<List<string>> PlatformMagazaTedarikcileriAsync(
        string platform,
        string magazaForDb)
        {
            var liste = new List<string>();
            const string cs =
                "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            using (var conn = new System.Data.SQLite.SQLiteConnection(cs))
            {
                await conn.OpenAsync();

                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza   = @magaza", conn))
                {
                    cmd.Parameters.AddWithValue("@platform", platform);
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);

                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                        {
                            // Trimming comes before both checks, so names made only of spaces are
                            // dropped and padded names compare equal to unpadded ones.
                            string teddi = rdr["tedarikci"]?.ToString()?.Trim();
                            // This LINQ Contains overload scans the whole list on each row with a
                            // case-insensitive ordinal comparison.
                            if (!string.IsNullOrEmpty(teddi) &&
                                !liste.Contains(teddi, StringComparer.OrdinalIgnoreCase))
                            {
                                liste.Add(teddi);
                            }
                        }
                }
            }
            return liste;
        }

        /// <summary>
        /// Loads the store list from url through OturumServisi.TokenluGetirAsync and returns its
        /// "magazalar" array. It throws when "success" is missing or false, and JObject.Parse
        /// throws when the body is not a JSON object. It returns null when "magazalar" is missing
        /// or is not an array.
        /// </summary>
        private async Task<JArray> FetchMagazalarAsync(string url, string bearerToken)
        {
            var magazaResponseStr = await OturumServisi.TokenluGetirAsync(url);
            var magazaJson = JObject.Parse(magazaResponseStr);

            // A missing "success" key falls through ?? to false, so it is treated the same as an
            // explicit failure.
            if (!(magazaJson["success"]?.Value<bool>() ?? false))
            {
                throw new Exception("API isteği success=false döndü (mağaza listesi).");
            }

            return magazaJson["magazalar"] as JArray;
        }

        /// <summary>
        /// Returns the brand of the earliest-inserted urun_tablosu row (lowest rowid) for this
        /// source and product code. No row and a NULL marka both give "", because DBNull prints as
        /// empty. Note that GetProductImagesAsync reads the newest row instead.
        /// </summary>
        private async Task<string> GetProductBrandFromUrunTablosuAsync(
     System.Data.SQLite.SQLiteConnection conn,
     string tedarikci,
     string urunKodu)
        {
            string sqlGetUrunMarka = @"
        SELECT marka
        FROM urun_tablosu
        WHERE kaynak_adi = @kaynak AND urun_kodu = @urunKodu
        ORDER BY rowid
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sqlGetUrunMarka, conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                object result = await cmd.ExecuteScalarAsync();
                return result?.ToString() ?? "";
            }
        }

        /// <summary>
        /// True when any kod_degistir_ayarlari row exists for this store on 'Trendyol', whatever
        /// its tedarikci. GetKodDegistirAyarAsync then narrows the lookup to one supplier.
        /// </summary>
        private async Task<bool> CheckKodDegistirAyarAsync(System.Data.SQLite.SQLiteConnection conn, string magazaForDb)
        {
            string sql = @"
         SELECT COUNT(*) 
         FROM kod_degistir_ayarlari
         WHERE platform = 'Trendyol' AND magaza = @magaza";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                // COUNT(*) always yields exactly one row, so the scalar is a number, and it is 0
                // when nothing matches.
                int count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return count > 0;
            }
        }

        /// <summary>
        /// Looks up the replacement product code for 'Trendyol'. It returns null when no row
        /// matches, but "" when the row exists and yeni_urun_kodu is NULL, so callers can tell
        /// these two cases apart.
        /// </summary>
        private async Task<string> GetYeniUrunKoduAsync(System.Data.SQLite.SQLiteConnection conn, string magazaForDb, string urunKodu, string tedarikci)
        {
            string sql = @"
        SELECT yeni_urun_kodu
        FROM yeni_urun_kodlari
        WHERE platform = 'Trendyol' 
          AND magaza = @magaza 
          AND urun_kodu = @urunKodu
          AND tedarikci = @tedarikci
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                var result = await cmd.ExecuteScalarAsync();
                return result?.ToString();
            }
        }

        /// <summary>
        /// Maps the supplier's own brand text (sizin_markaniz) to the marketplace brand id. The
        /// match uses SQLite's default text equality, so "Nike" and "nike" are different keys. It
        /// returns "" on no match or a NULL id.
        /// </summary>
        private async Task<string> GetPazaryeriMarkaIdAsync(System.Data.SQLite.SQLiteConnection conn, string platform, string magazaForDb, string tedarikci, string urunMarka)
        {
            string sql = @"
        SELECT pazaryeri_marka_id
        FROM marka_eslestirme
        WHERE platform = @platform 
          AND magaza = @magaza 
          AND tedarikci = @tedarikci 
          AND sizin_markaniz = @urunMarka
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@urunMarka", urunMarka);

                var result = await cmd.ExecuteScalarAsync();
                string pazaryeriMarkaId = result?.ToString() ?? "";

                return pazaryeriMarkaId;
            }
        }

        /// <summary>
        /// Returns both the marketplace category id and the matching row's own id. The second value
        /// is the eslesmeId that GetAttributesAsync needs to load the category's attribute rows. It
        /// returns ("", "") when no mapping exists.
        /// </summary>
        private async Task<(string pazaryeriKategoriId, string kategoriEslesmeId)> GetPazaryeriKategoriIdAsync(System.Data.SQLite.SQLiteConnection conn, string platform, string magazaForDb, string tedarikci, string kategoriYolu)
        {
            string sql = @"
        SELECT pazaryeri_kategori_id, id
        FROM kategori_eslestirme
        WHERE platform = @platform 
          AND magaza = @magaza 
          AND tedarikci = @tedarikci 
          AND sizin_kategoriniz = @kategoriYolu
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        string pazaryeriKategoriId = rdr["pazaryeri_kategori_id"]?.ToString() ?? "";
                        string kategoriEslesmeId = rdr["id"]?.ToString() ?? "";
                        return (pazaryeriKategoriId, kategoriEslesmeId);
                    }
                    return ("", "");
                }
            }
        }

        // Varyant ayrıntılarını getir
        private async Task<List<(string barcode, int stock, string price)>> GetVariantDetailsAsync(System.Data.SQLite.SQLiteConnection conn, string tedarikci, string urunKodu)
        {
            // Each urun_varyantlari row for the product becomes a (barcode, stock, price) tuple,
            // and rows with an empty barcode are skipped. The price is kept as raw text for the
            // caller to parse.
            var variants = new List<(string, int, string)>();

            string sql = @"
        SELECT varyant_barkod, varyant_stok, varyant_fiyat
        FROM urun_varyantlari
        WHERE kaynak_adi = @kaynak AND urun_kodu = @urunKodu
    ";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string vBarkod = rdr["varyant_barkod"]?.ToString() ?? "";
                        int vStok = 0;
                        // TryParse sets vStok to 0 on failure, so a NULL, empty or non-integer
                        // value such as "3.5" gives stock 0 rather than throwing.
                        int.TryParse(rdr["varyant_stok"]?.ToString(), out vStok);
                        string vFiyat = rdr["varyant_fiyat"]?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(vBarkod))
                        {
                            variants.Add((vBarkod, vStok, vFiyat));
                        }
                    }
                }
            }

            return variants;
        }

        /// <summary>
        /// Returns the cargo company id chosen for this platform and store, or "" when none is set
        /// or the value is NULL.
        /// </summary>
        private async Task<string> GetCargoCompanyIdAsync(System.Data.SQLite.SQLiteConnection conn, string platform, string magazaForDb)
        {
            string sql = @"
        SELECT kargo_id
        FROM kargo_secim
        WHERE platform = @platform AND magaza = @magaza
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);

                var result = await cmd.ExecuteScalarAsync();
                return result?.ToString() ?? "";
            }
        }
        /// <summary>
        /// Collects up to ten image URLs for one variant in column order, skipping blank columns.
        /// For example, if only varyant_resim_1 and varyant_resim_3 are filled, the list has two
        /// entries in that order. It returns an empty list when the variant row is not found.
        /// </summary>
        private async Task<List<string>> GetVariantImagesAsync(System.Data.SQLite.SQLiteConnection conn, string tedarikci, string urunKodu, string variantBarcode)
        {
            var images = new List<string>();

            string sql = @"
        SELECT varyant_resim_1, varyant_resim_2, varyant_resim_3, varyant_resim_4, varyant_resim_5,
               varyant_resim_6, varyant_resim_7, varyant_resim_8, varyant_resim_9, varyant_resim_10
        FROM urun_varyantlari
        WHERE kaynak_adi = @kaynak AND urun_kodu = @urunKodu AND varyant_barkod = @variantBarcode
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                cmd.Parameters.AddWithValue("@variantBarcode", variantBarcode);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        // Column names are built as varyant_resim_1 through varyant_resim_10 to
                        // match the ten columns selected above. The loop bound and the SELECT list
                        // must change together.
                        for (int i = 1; i <= 10; i++)
                        {
                            string col = $"varyant_resim_{i}";
                            string imageUrl = rdr[col]?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(imageUrl))
                            {
                                images.Add(imageUrl);
                            }
                        }
                    }
                }
            }

            return images;
        }

        /// <summary>
        /// Works the same way as GetVariantImagesAsync for product-level images. ORDER BY rowid
        /// DESC picks the most recently inserted row when a product code appears more than once for
        /// a source.
        /// </summary>
        private async Task<List<string>> GetProductImagesAsync(System.Data.SQLite.SQLiteConnection conn, string kaynakAdi, string urunKodu)
        {
            var images = new List<string>();

            const string sqlOne = @"
        SELECT resim_1, resim_2, resim_3, resim_4, resim_5,
               resim_6, resim_7, resim_8, resim_9, resim_10
        FROM urun_tablosu
        WHERE urun_kodu = @urunKodu
          AND kaynak_adi = @kaynak
        ORDER BY rowid DESC
        LIMIT 1;";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sqlOne, conn))
            {
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                cmd.Parameters.AddWithValue("@kaynak", kaynakAdi);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        for (int c = 1; c <= 10; c++)
                        {
                            string colName = "resim_" + c.ToString();
                            string imgUrl = rdr[colName]?.ToString() ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(imgUrl))
                            {
                                images.Add(imgUrl);
                            }
                        }
                    }
                }
            }
            return images;
        }

        /// <summary>
        /// Turns the kategori_eslestirme_detay rows of one category mapping into anonymous objects.
        /// A row with a non-blank attr_value_id becomes {attributeId, attributeValueId}; otherwise
        /// it becomes {attributeId, customValue}. Newtonsoft serializes the property names as
        /// written, so these names decide the JSON keys.
        /// </summary>
        private async Task<List<object>> GetAttributesAsync(System.Data.SQLite.SQLiteConnection conn, string eslesmeId)
        {
            var attributes = new List<object>();

            const string sql = @"
        SELECT attribute_id, attr_value_id, custom_value
        FROM kategori_eslestirme_detay
        WHERE eslestirme_id = @eslesmeId";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@eslesmeId", eslesmeId);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string attributeId = rdr["attribute_id"]?.ToString() ?? "";
                        // A NULL column comes back as DBNull, whose ToString is "", so the blank
                        // check below also treats NULL as "no value id" and falls back to
                        // custom_value.
                        string attrValueId = rdr["attr_value_id"]?.ToString();

                        if (string.IsNullOrWhiteSpace(attrValueId))
                        {
                            string customValue = rdr["custom_value"]?.ToString() ?? "";
                            attributes.Add(new
                            {
                                attributeId,
                                customValue
                            });
                        }
                        else
                        {
                            attributes.Add(new
                            {
                                attributeId,
                                attributeValueId = attrValueId
                            });
                        }
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Builds at most two variant attribute objects for one barcode from the single matching
        /// varyant_eslestirme row. It uses the same rule as GetAttributesAsync: a matched value id
        /// when present, otherwise the free-text value. It returns an empty list when there is no
        /// mapping.
        /// </summary>
        private async Task<List<object>> GetVariantAttributesAsync(
    System.Data.SQLite.SQLiteConnection conn,
    string platform,
    string magazaForDb,
    string tedarikci,
    string kategoriYolu,
    string variantBarcode)
        {
            var attributes = new List<object>();

            const string sql = @"
        SELECT platform_varyant_1_name_id, eslestirilen_varyant_1_id, eslestirilen_varyant_1,
               platform_varyant_2_name_id, eslestirilen_varyant_2_id, eslestirilen_varyant_2
        FROM varyant_eslestirme
        WHERE platform = @platform
          AND magaza    = @magaza
          AND tedarikci = @tedarikci
          AND kategori_yolu   = @kategoriYolu
          AND varyant_barkod  = @variantBarcode
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {

                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);
                cmd.Parameters.AddWithValue("@variantBarcode", variantBarcode);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        string varyant1Name = rdr["platform_varyant_1_name_id"]?.ToString() ?? "";
                        string varyant1Id = rdr["eslestirilen_varyant_1_id"]?.ToString() ?? "";
                        string varyant1Val = rdr["eslestirilen_varyant_1"]?.ToString() ?? "";

                        // A blank matched id means the value was not matched to a marketplace
                        // value id, so the stored text is sent as customValue.
                        if (string.IsNullOrWhiteSpace(varyant1Id))
                        {
                            attributes.Add(new
                            {
                                attributeId = varyant1Name,
                                customValue = varyant1Val
                            });
                        }
                        else
                        {
                            attributes.Add(new
                            {
                                attributeId = varyant1Name,
                                attributeValueId = varyant1Id
                            });
                        }

                        string varyant2Name = rdr["platform_varyant_2_name_id"]?.ToString() ?? "";
                        // The second attribute is added only when its name id is non-blank and
                        // differs from the first under an ordinal comparison. If both name ids are
                        // "47", only one entry is produced, so the same attribute is never sent
                        // twice.
                        if (!string.IsNullOrWhiteSpace(varyant2Name) &&
                            !varyant2Name.Equals(varyant1Name, StringComparison.Ordinal))
                        {
                            string varyant2Id = rdr["eslestirilen_varyant_2_id"]?.ToString() ?? "";
                            string varyant2Val = rdr["eslestirilen_varyant_2"]?.ToString() ?? "";

                            if (string.IsNullOrWhiteSpace(varyant2Id))
                            {
                                attributes.Add(new
                                {
                                    attributeId = varyant2Name,
                                    customValue = varyant2Val
                                });
                            }
                            else
                            {
                                attributes.Add(new
                                {
                                    attributeId = varyant2Name,
                                    attributeValueId = varyant2Id
                                });
                            }
                        }
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Applies the karoranlari rule to basePrice and returns the rounded result, or null when
        /// no rule matches or filterColumn is not a plain identifier. For tip = Sabit the price
        /// range is ignored. Any other filter requires baslangic_fiyati &lt;= basePrice &lt;=
        /// bitis_fiyati. Sorting by start price descending picks the band that starts highest:
        /// basePrice 150 inside both 0–200 and 100–200 uses 100–200.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(System.Data.SQLite.SQLiteConnection conn, string platform, string magazaForDb, string tedarikci, string filterColumn, string filterValue, decimal basePrice)
        {
            string rangeForNonFixed = "";
            if (!(filterColumn.Equals("tip", StringComparison.OrdinalIgnoreCase)
                  && filterValue.Equals("Sabit", StringComparison.OrdinalIgnoreCase)))
            {
                rangeForNonFixed =
                    "AND @basePrice >= CAST(baslangic_fiyati AS REAL) AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // filterColumn is spliced into the SQL text because a column name cannot be a
            // parameter. Only names made of letters, digits and underscores that do not start with
            // a digit pass, so "tip" is accepted and "tip; x" returns null.
            if (!Regex.IsMatch(filterColumn, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                return null;
            }

            string sql = $@"
        SELECT artis_orani, ek_tutar
        FROM karoranlari
        WHERE platform = @platform
          AND magaza = @magaza
          AND tedarikci = @tedarikci
          AND {filterColumn} = @filterValue
          {rangeForNonFixed}
        ORDER BY CAST(baslangic_fiyati AS REAL) DESC
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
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
                        decimal artis = 0m;
                        decimal ekTutar = 0m;

                        // The invariant culture makes "12.5" read as 12.5 whatever the Windows
                        // locale is. NumberStyles.Any also accepts "1,000" as 1000. A NULL or
                        // unparsable value leaves 0, which means no increase or no extra amount.
                        decimal.TryParse(
                            rdr["artis_orani"]?.ToString(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out artis);

                        decimal.TryParse(
                            rdr["ek_tutar"]?.ToString(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out ekTutar);

                        // artis_orani is a percentage added on top, then ek_tutar is added. For
                        // example, basePrice 100 with artis 20 and ekTutar 5 gives 100 × 1.2 + 5 =
                        // 125.
                        decimal priceAfterIncrease = basePrice * (1 + (artis / 100)) + ekTutar;
                        // AwayFromZero rounds 10.005 up to 10.01, whereas the default banker's
                        // rounding would give 10.00. For example, 99.99 with 10% gives 109.989,
                        // which rounds to 109.99.
                        return Math.Round(priceAfterIncrease, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the code-change settings for this store and supplier on 'Trendyol', or null when
        /// no row exists, so callers must check for null before reading the fields.
        /// </summary>
        private async Task<KodDegistirAyar> GetKodDegistirAyarAsync(System.Data.SQLite.SQLiteConnection conn, string magazaForDb, string tedarikci)
        {
            string sql = @"
        SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
        FROM kod_degistir_ayarlari
        WHERE platform = 'Trendyol'
          AND magaza   = @magaza
          AND tedarikci= @tedarikci
        LIMIT 1";

            using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        // The explicit DBNull checks turn NULL columns into "", so each property
                        // is non-null whenever an object is returned.
                        return new KodDegistirAyar
                        {
                            OnKod = rdr["on_kod"] != DBNull.Value ? rdr["on_kod"].ToString() : "",
                            ArkaKod = rdr["arka_kod"] != DBNull.Value ? rdr["arka_kod"].ToString() : "",
                            RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"] != DBNull.Value ? rdr["rastgele_barkod_tipi"].ToString() : "",
                            VaryantBarkodDegistir = rdr["varyant_barkod_degistir"] != DBNull.Value ? rdr["varyant_barkod_degistir"].ToString() : ""
                        };
                    }
                }
            }

            return null;
        }


    }
}
