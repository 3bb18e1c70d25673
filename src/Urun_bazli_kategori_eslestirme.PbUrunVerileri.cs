/*
 * Reads the per-product data needed to list an item on N11 from local SQLite databases. It covers
 * a cached supplier-and-code to catalog-id map, checks that can block automatic re-matching, and
 * the newest category mapping version a store has not rejected, with its attribute selections. It
 * also reads the product row, its variants and images, the store blacklist, the critical stock,
 * the adjusted price, and the shipping template and preparing day. Methods that take an
 * SQLiteConnection use the caller's already-open connection. The others open their own connection
 * to _targetDbPath, except the blacklist reader, which opens kara_liste.sqlite. The only shared
 * state is the catalog cache fields, and they are guarded by _n11KatalogKilidi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Looks up the N11 catalog id for a supplier and product code pair and returns null when
        /// the pair has no entry. The map behind it is rebuilt at most about once every 60 seconds
        /// and is shared by all callers.
        /// </summary>
        private long? N11KatalogId(string tedarikci, string kod)
        {
            // The dictionary reference is taken inside the lock and searched outside it. Reloads
            // swap in a new dictionary rather than changing the old one, so a reader holding the
            // previous map is never affected by a reload.
            Dictionary<string, long> harita;

            lock (_n11KatalogKilidi)
            {
                // Reloads when nothing has been loaded yet or the last load is stale. For example,
                // if the map was loaded at 10:00:00, a call at 10:01:05 gives 65 > 60 and triggers
                // a reload, while a call at 10:00:59 reuses the map.
                if (_n11KatalogOnbellek == null || (DateTime.Now - _n11KatalogOkunma).TotalSeconds > 60)
                {
                    // Uses ordinal comparison, so keys differing only in letter case are distinct,
                    // and lookups must match the stored supplier and code exactly.
                    var yeni = new Dictionary<string, long>(StringComparer.Ordinal);
                    try
                    {
                        using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                        {
                            conn.Open();
                            // Runs N11KatalogTablosuSql before the SELECT so that the query can
                            // run on a database where the n11_katalog_baglama table has not been
                            // used yet.
                            using (SQLiteCommand tablo = new SQLiteCommand(N11KatalogTablosuSql, conn))
                                tablo.ExecuteNonQuery();
                            using (SQLiteCommand cmd = new SQLiteCommand(
                                "SELECT tedarikci, kod, catalog_id FROM n11_katalog_baglama WHERE catalog_id>0;",
                                conn))
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                    yeni[Convert.ToString(dr[0]) + "\u0001" + Convert.ToString(dr[1])]
                                        = Convert.ToInt64(dr[2]);
                            }
                        }
                    }
                    catch { }

                    // This is reached even when the load threw. In that case the empty or partly
                    // filled map is stored and the timestamp is set, so for the next 60 seconds
                    // lookups read that map and no reload is tried.
                    _n11KatalogOnbellek = yeni;
                    _n11KatalogOkunma = DateTime.Now;
                }

                harita = _n11KatalogOnbellek;
            }

            long id;
            // Null arguments become empty strings, in the same way the key is built when loading,
            // before the combined key is looked up.
            if (!harita.TryGetValue((tedarikci ?? string.Empty) + "\u0001" + (kod ?? string.Empty), out id))
                return null;

            return id;
        }

        /// <summary>
        /// Normalises Turkish text so it can be compared by substring. It trims, turns 'İ' and 'I'
        /// into 'i' before lowering, and then folds ı, ğ, ü, ş, ö and ç to ASCII. Finally it
        /// collapses whitespace runs to one space. Example: "  Bu ÜRÜN   Sistemde " becomes "bu
        /// ürün   sistemde" after lowering, then "bu urun   sistemde", then "bu urun sistemde".
        /// </summary>
        private static string N11Sade(string metin)
        {
            string s = (metin ?? string.Empty).Trim()
                .Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant()
                .Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u')
                .Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
            return Regex.Replace(s, @"\s+", " ");
        }

        /// <summary>
        /// Returns a Turkish explanation of why an automatic new match should not be tried for this
        /// product in this store, or null when nothing blocks it. A manual correction is checked
        /// first, then the latest store rejection message. Any exception makes the method return
        /// null, so a database failure looks the same as "no blocker".
        /// </summary>
        private async Task<string> N11TedaviEngeliAsync(string magazaId, string tedarikci, string urunKodu)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(
                    "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    // Creates the manual correction table if needed, so the lookup below does not
                    // fail on a fresh database.
                    using (SQLiteCommand hazirlama = new SQLiteCommand(N11ElleDuzeltmeTablosuSql, conn))
                        await hazirlama.ExecuteNonQueryAsync().ConfigureAwait(false);

                    using (SQLiteCommand elle = new SQLiteCommand(
                        "SELECT versiyon FROM n11_elle_duzeltme WHERE tedarikci=@t AND urun_kodu=@u LIMIT 1;", conn))
                    {
                        elle.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                        elle.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);
                        object v = await elle.ExecuteScalarAsync().ConfigureAwait(false);
                        // Any existing row with a non-null versiyon counts as a manual correction,
                        // whatever its value, and that version number is put into the message.
                        if (v != null && v != DBNull.Value)
                            return "eşleştirmesi elle düzeltilmiş (V" + v + ") ve bu mağazada reddedildi; "
                                + "otomatik düzeltme yapılmadı, N11 Eşleştirme ekranından bakılmalı.";
                    }

                    // Only the newest rejection (highest id) for this store, supplier and code is
                    // inspected. Older rejection texts do not affect the result.
                    using (SQLiteCommand son = new SQLiteCommand(
                        @"
SELECT reject_info FROM n11_magaza_red_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND urun_kodu=@u
ORDER BY id DESC LIMIT 1;", conn))
                    {
                        son.Parameters.AddWithValue("@m", magazaId ?? string.Empty);
                        son.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                        son.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);
                        // When there is no rejection row, the scalar is null and Convert.ToString
                        // gives an empty string. Neither phrase check below then matches, and the
                        // method falls through to null.
                        string mesaj = N11Sade(Convert.ToString(await son.ExecuteScalarAsync().ConfigureAwait(false)));

                        // The phrases are written in N11Sade's normalised form. For example, "Ürün
                        // grubu bilgisiyle uyumlu değil" from N11 becomes "urun grubu bilgisiyle
                        // uyumlu degil" and matches whatever its case or Turkish letters.
                        if (mesaj.Contains("urun grubu bilgisiyle uyumlu degil"))
                            return "N11 'girdiğiniz ürün bilgisi ürün grubu bilgisiyle uyumlu değil' dedi; "
                                + "kategori değiştirmek bunu çözmüyor, yeni eşleştirme denenmedi.";
                        if (mesaj.Contains("bu urun sistemde mevcuttur"))
                            return "N11 bu ürünün kataloğunda zaten olduğunu söyledi "
                                + "('ürün başlığı ile aratarak ekleyebilirsiniz'); yeni kategori "
                                + "denemek çözmez, yeni eşleştirme denenmedi.";
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Counts how many rejections this store has recorded for the supplier and product code.
        /// Any database error returns 0, which is the same answer as having no history.
        /// </summary>
        private async Task<int> GetMagazaRedSayisiAsync(string magazaId, string tedarikci, string urunKodu)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(
                    "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (SQLiteCommand cmd = new SQLiteCommand(
                        "SELECT COUNT(*) FROM n11_magaza_red_gecmisi WHERE magaza_id = @m AND tedarikci = @t AND urun_kodu = @u;",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                        cmd.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);
                        object r = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the highest-version N11 category mapping for the product whose version has not
        /// been rejected in this store, or null when every version is rejected or none exists.
        /// Example: with versions 1, 2 and 3 and a recorded rejection of 3 in this store, version 2
        /// is returned. Database errors are not caught here and reach the caller.
        /// </summary>
        private async Task<PbMatchHeader> GetPbMatchHeaderAsync(
            string magazaId,
            string tedarikci,
            string urunKodu)
        {
            using (SQLiteConnection conn = new SQLiteConnection(
                "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT id,
       tedarikci,
       urun_kodu,
       versiyon,
       urun_adi,
       pazaryeri_kategorisi,
       pazaryeri_kategori_tam_yolu,
       pazaryeri_kategori_id
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11' 
  AND tedarikci = @t
  AND urun_kodu = @u
  AND versiyon NOT IN (
      SELECT versiyon FROM n11_magaza_red_gecmisi 
      WHERE magaza_id = @m AND tedarikci = @t AND urun_kodu = @u
  )
ORDER BY versiyon DESC
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? string.Empty);
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? string.Empty);

                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // No row means no usable mapping for this store, so null is returned
                        // instead of a header with defaults.
                        if (!await rdr.ReadAsync().ConfigureAwait(false))
                            return null;

                        // NULL columns fall back to empty strings, 0 for ids and 1 for Versiyon,
                        // so callers always get non-null string fields.
                        return new PbMatchHeader
                        {
                            Id = rdr["id"] != DBNull.Value ? Convert.ToInt64(rdr["id"]) : 0,
                            Tedarikci = rdr["tedarikci"] != DBNull.Value ? rdr["tedarikci"].ToString() : "",
                            UrunKodu = rdr["urun_kodu"] != DBNull.Value ? rdr["urun_kodu"].ToString() : "",
                            Versiyon = rdr["versiyon"] != DBNull.Value ? Convert.ToInt32(rdr["versiyon"]) : 1,
                            UrunAdi = rdr["urun_adi"] != DBNull.Value ? rdr["urun_adi"].ToString() : "",
                            CategoryName = rdr["pazaryeri_kategorisi"] != DBNull.Value ? rdr["pazaryeri_kategorisi"].ToString() : "",
                            CategoryFullPath = rdr["pazaryeri_kategori_tam_yolu"] != DBNull.Value ? rdr["pazaryeri_kategori_tam_yolu"].ToString() : "",
                            CategoryId = rdr["pazaryeri_kategori_id"] != DBNull.Value ? Convert.ToInt64(rdr["pazaryeri_kategori_id"]) : 0
                        };
                    }
                }
            }
        }


        /// <summary>
        /// Loads the attribute selections saved for one mapping id and returns an empty list when
        /// there are none. Rows are ordered by attribute_order read as an integer, with NULL
        /// counted as 0, then by name. For example, orders "10", "2" and NULL come back as NULL,
        /// "2", "10" rather than in text order. Every field stays a string, and the variant, slicer
        /// and order flags default to "0".
        /// </summary>
        private async Task<List<ProductAttributeSelection>> GetPbProductSelectionsAsync(long eslestirmeId)
        {
            var result = new List<ProductAttributeSelection>();

            using (SQLiteConnection conn = new SQLiteConnection(
                "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SQLiteCommand cmd = new SQLiteCommand(@"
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

                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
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

            return result;
        }

        /// <summary>
        /// Reads the most recently inserted urun_tablosu row (highest rowid) for the supplier and
        /// code on the caller's open connection, and returns null when none exists. Prices, VAT and
        /// stock are returned as raw strings, and the caller does any parsing.
        /// </summary>
        private async Task<PbProductDbRow> GetPbMainProductRowAsync(
            SQLiteConnection conn,
            string tedarikci,
            string urunKodu)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT kaynak_adi,
       urun_kodu,
       urun_adi,
       aciklama,
       kategori_yolu,
       marka,
       barkod,
       kdv_orani,
       fiyat,
       piyasa_fiyati,
       stok
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY rowid DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci ?? string.Empty);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? string.Empty);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await rdr.ReadAsync().ConfigureAwait(false))
                        return null;

                    return new PbProductDbRow
                    {
                        KaynakAdi = rdr["kaynak_adi"] != DBNull.Value ? rdr["kaynak_adi"].ToString() : "",
                        UrunKodu = rdr["urun_kodu"] != DBNull.Value ? rdr["urun_kodu"].ToString() : "",
                        UrunAdi = rdr["urun_adi"] != DBNull.Value ? rdr["urun_adi"].ToString() : "",
                        Aciklama = rdr["aciklama"] != DBNull.Value ? rdr["aciklama"].ToString() : "",
                        KategoriYolu = rdr["kategori_yolu"] != DBNull.Value ? rdr["kategori_yolu"].ToString() : "",
                        Marka = rdr["marka"] != DBNull.Value ? rdr["marka"].ToString() : "",
                        Barkod = rdr["barkod"] != DBNull.Value ? rdr["barkod"].ToString() : "",
                        KdvOrani = rdr["kdv_orani"] != DBNull.Value ? rdr["kdv_orani"].ToString() : "",
                        Fiyat = rdr["fiyat"] != DBNull.Value ? rdr["fiyat"].ToString() : "",
                        PiyasaFiyati = rdr["piyasa_fiyati"] != DBNull.Value ? rdr["piyasa_fiyati"].ToString() : "",
                        Stok = rdr["stok"] != DBNull.Value ? rdr["stok"].ToString() : ""
                    };
                }
            }
        }

        /// <summary>
        /// Reads every variant of the product on the caller's connection, in no set order. Stock
        /// and price are parsed with ToPbInt and ToPbDecimal, with NULL giving 0. Each variant gets
        /// up to ten trimmed, non-blank image values in column order.
        /// </summary>
        private async Task<List<PbVariantRow>> GetPbVariantRowsAsync(
            SQLiteConnection conn,
            string tedarikci,
            string urunKodu)
        {
            var result = new List<PbVariantRow>();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT varyant_barkod,
       varyant_stok,
       varyant_fiyat,
       varyant_resim_1, varyant_resim_2, varyant_resim_3, varyant_resim_4, varyant_resim_5,
       varyant_resim_6, varyant_resim_7, varyant_resim_8, varyant_resim_9, varyant_resim_10
FROM urun_varyantlari
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", tedarikci ?? string.Empty);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? string.Empty);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        var row = new PbVariantRow();

                        row.Barcode = rdr["varyant_barkod"] != DBNull.Value ? rdr["varyant_barkod"].ToString() : "";
                        row.Stock = rdr["varyant_stok"] != DBNull.Value ? ToPbInt(rdr["varyant_stok"].ToString()) : 0;
                        row.Price = rdr["varyant_fiyat"] != DBNull.Value ? ToPbDecimal(rdr["varyant_fiyat"].ToString()) : 0m;

                        // The generated names varyant_resim_1 to varyant_resim_10 must stay in
                        // step with the SELECT list above, because reading a column name that was
                        // not selected makes the reader throw.
                        for (int i = 1; i <= 10; i++)
                        {
                            string col = "varyant_resim_" + i;
                            string val = rdr[col] != DBNull.Value ? rdr[col].ToString() : "";

                            if (!string.IsNullOrWhiteSpace(val))
                                row.Images.Add(val.Trim());
                        }

                        // Variants with a blank barcode are dropped after their images are read,
                        // so the result holds only rows with a barcode.
                        if (!string.IsNullOrWhiteSpace(row.Barcode))
                            result.Add(row);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the non-blank, trimmed values of resim_1 to resim_10 from the newest
        /// urun_tablosu row for the product, keeping column order. The list is empty when the
        /// product has no row or all image columns are blank.
        /// </summary>
        private async Task<List<string>> GetPbProductImagesAsync(
            SQLiteConnection conn,
            string kaynakAdi,
            string urunKodu)
        {
            var result = new List<string>();

            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT resim_1, resim_2, resim_3, resim_4, resim_5,
       resim_6, resim_7, resim_8, resim_9, resim_10
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY rowid DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", kaynakAdi ?? string.Empty);
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? string.Empty);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        for (int i = 1; i <= 10; i++)
                        {
                            string col = "resim_" + i;
                            string val = rdr[col] != DBNull.Value ? rdr[col].ToString() : "";

                            if (!string.IsNullOrWhiteSpace(val))
                                result.Add(val.Trim());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the set of N11 product codes blacklisted for this store and supplier from the
        /// separate kara_liste.sqlite file, not from _targetDbPath. Codes are trimmed and compared
        /// ignoring case, so "ab12" and "AB12 " become one entry and membership checks ignore case
        /// too.
        /// </summary>
        private async Task<HashSet<string>> LoadPbN11BlacklistAsync(string magazaForDb, string tedarikci)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (SQLiteConnection conn = new SQLiteConnection(
                "Data Source=kara_liste.sqlite;Version=3;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT urun_kodu
FROM kara_liste
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci;", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? string.Empty);

                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string v = rdr["urun_kodu"] != DBNull.Value ? rdr["urun_kodu"].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(v))
                                result.Add(v.Trim());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the critical stock level set for the platform, store and supplier on the caller's
        /// connection. A missing row, NULL or a non-integer text all give 0. For example, "5" gives
        /// 5, but "5.0" fails int.TryParse and gives 0.
        /// </summary>
        private async Task<int> GetPbKritikStokMagazaTedarikciAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform ?? string.Empty);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? string.Empty);

                object scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

                if (scalar == null || scalar == DBNull.Value)
                    return 0;

                int val;
                return int.TryParse(scalar.ToString(), out val) ? val : 0;
            }
        }

        /// <summary>
        /// Applies the markup rule from karoranlari to basePrice and returns null when filterColumn
        /// is not a plain identifier or no rule matches. Unless the filter is tip = Sabit, only
        /// rules whose start and end prices contain basePrice qualify. Among the qualifying rules,
        /// the one with the highest baslangic_fiyati wins.
        /// </summary>
        private async Task<decimal?> GetPbAdjustedPriceAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string filterColumn,
            string filterValue,
            decimal basePrice)
        {
            // filterColumn is written straight into the SQL text, so only a plain identifier such
            // as "tip" is accepted. Anything else returns null without querying.
            if (!Regex.IsMatch(filterColumn ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                return null;

            string priceFilter = string.Empty;

            // For the tip/Sabit pair (compared ignoring case) no price range filter is added, so a
            // rule matches whatever the price. The @basePrice parameter is still bound below but
            // then goes unused.
            if (!string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase))
            {
                priceFilter = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL) AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // When price ranges overlap, the ORDER BY picks the rule with the highest start price.
            // Example: with ranges 0–200 and 100–300 and basePrice 150, the 100–300 rule is used.
            string sql =
@"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND " + filterColumn + @" = @filterValue
  " + priceFilter + @"
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1";

            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform ?? string.Empty);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? string.Empty);
                cmd.Parameters.AddWithValue("@filterValue", filterValue ?? string.Empty);
                cmd.Parameters.AddWithValue("@basePrice", basePrice);

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // Rate and extra amount are parsed from text with ToPbDecimal, and a NULL
                        // column counts as 0, which leaves that part of the price unchanged.
                        decimal rate = rdr["artis_orani"] != DBNull.Value ? ToPbDecimal(rdr["artis_orani"].ToString()) : 0m;
                        decimal extra = rdr["ek_tutar"] != DBNull.Value ? ToPbDecimal(rdr["ek_tutar"].ToString()) : 0m;

                        // The rate is a percentage and the extra amount is added after the markup.
                        // Example: base 100, rate 20 and extra 5 give 100 × 1.20 + 5 = 125.00.
                        // Base 99.99 with rate 15 gives 114.9885, which rounds to 114.99, and
                        // midpoints round away from zero.
                        decimal rawPrice = basePrice * (1m + (rate / 100m)) + extra;
                        return Math.Round(rawPrice, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed kargo_adi of the first kargo_secim row for N11 and this store on the
        /// caller's connection. It returns an empty string when there is no row, and a NULL value
        /// also becomes "" because DBNull's text form is empty.
        /// </summary>
        private async Task<string> GetPbN11ShipmentTemplateAsync(SQLiteConnection conn, string magazaForDb)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT kargo_adi
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);

                object scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return scalar != null ? scalar.ToString().Trim() : "";
            }
        }

        /// <summary>
        /// Takes the preparing day from the kargo_id column of the first N11 kargo_secim row for
        /// the store. It returns 3 when there is no row or the value does not parse as an integer.
        /// </summary>
        private async Task<int> GetPbN11PreparingDayAsync(SQLiteConnection conn, string magazaForDb)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT kargo_id
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? string.Empty);

                object scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

                int val;
                if (scalar != null && int.TryParse(scalar.ToString(), out val))
                    return val;

                return 3;
            }
        }
    }
}
