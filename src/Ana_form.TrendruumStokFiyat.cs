/*
 * Builds the stock and price rows that a store and supplier send to Trendruum from the local
 * SQLite product table, sends them in packages, and logs per-row outcomes. Stock rows start from
 * the table's stock value. A blacklist, a negative clamp and a critical-stock threshold can force
 * that value to zero. Price rows start from a base price and take the first adjustment rule that
 * matches. In both cases each product, or each of its variants, is mapped to a marketplace barcode
 * before it becomes a row. When a listing snapshot (ilanlar) is given, rows whose value already
 * matches it are dropped, and ks counts the comparison. The two manual update methods hold
 * _trendruumUpdateLock across preparing, sending and writing back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Produces one {barcode, stock} row per resolved barcode for the supplier. The blacklist
        /// is loaded first. Products are then paged 100 at a time with LIMIT/OFFSET in rowid order,
        /// using a fresh connection for each page. If ilanlar is non-null, TrrStokFarkliMi filters
        /// the result and updates ks.
        /// </summary>
        private async Task<List<JObject>> TrrStokSatirlariHazirlaAsync(string magazaAdi, string magazaId, string tedarikci, TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks)
        {
            // The connection string asks for WAL journaling and a busy timeout, so this reader can
            // work on the file while other connections use it.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            // Matching ignores case, so a blacklisted "ab12" also blocks "AB12". Entries are
            // trimmed before they are stored, and blank codes are skipped.
            HashSet<string> yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync();
                using (var klCmd = klConn.CreateCommand())
                {
                    // The platform is fixed in the SQL. Store and supplier are bound as
                    // parameters.
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Trendruum' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string k = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) yasakliKodlar.Add(k.Trim());
                        }
                    }
                }
            }
            // offset grows by 100 per page. hasMore turns false only when a page returns fewer
            // than 100 rows. For a table of exactly 200 matching rows, a third, empty page is read
            // before the loop stops.
            int offset = 0; bool hasMore = true;
            List<JObject> satirlar = new List<JObject>();
            // Maps each barcode, ignoring case, to its index in satirlar. TrendruumSatirEkle uses
            // it so that a barcode appears in the list only once.
            Dictionary<string, int> sira = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            while (hasMore)
            {
                // Each page opens and disposes its own connection before the offset advances.
                using (SQLiteConnection conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();

                    // The threshold is read again on every page, for the store and the trimmed
                    // supplier. A value of 0 or below turns the threshold check off.
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendruum", magazaForDb, (tedarikci ?? string.Empty).Trim());

                    // The page size is a literal 100 and the offset is concatenated as an integer;
                    // only the supplier is a parameter. Ordering by rowid keeps pages contiguous
                    // as long as rows are not inserted or deleted while paging runs.
                    string sql = "\nSELECT urun_kodu, stok\nFROM urun_tablosu\nWHERE kaynak_adi = @kaynak\nORDER BY rowid\nLIMIT " + 100 + " OFFSET " + offset;
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                        using (System.Data.Common.DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            int rowCount = 0;
                            while (await rdr.ReadAsync())
                            {
                                rowCount++;
                                // A row with a blank code still counts toward rowCount, so a page
                                // full of blanks does not end paging early.
                                string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(urunKodu))
                                {
                                    int stok = 0;
                                    // A blacklisted product is still sent, with stock 0, rather
                                    // than left out. Its listing is therefore zeroed.
                                    if (yasakliKodlar.Contains(urunKodu))
                                    {
                                        stok = 0;
                                    }
                                    else
                                    {
                                        // If TryParse fails (null, "abc", "3.5"), it writes 0 into
                                        // stok, so unreadable stock is sent as zero.
                                        int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);
                                    }
                                    if (stok < 0) stok = 0;
                                    // Example: with kritikStok 3, a stock of 3 becomes 0 and a
                                    // stock of 4 stays 4. Stock at or below the threshold is sent
                                    // as zero.
                                    if (kritikStok > 0 && stok <= kritikStok)
                                    {
                                        stok = 0;
                                    }

                                    // When the product has variants, only the variant rows are
                                    // added. The parent stok computed above is not sent in that
                                    // case.
                                    List<(string Barcode, int Stock, string Price)> variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                    if (variants != null && variants.Count > 0)
                                    {
                                        foreach (var v in variants)
                                        {
                                            // A variant whose barcode cannot be resolved is
                                            // skipped. Its siblings still go through.
                                            string vBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, v.Barcode, isVariant: true, eksikseUret: false);
                                            if (string.IsNullOrWhiteSpace(vBarcode)) continue;
                                            int vStok = v.Stock;

                                            // Blacklisting either the variant's barcode or the
                                            // parent's code zeroes the variant. The same negative
                                            // clamp and threshold as the parent then apply.
                                            if (yasakliKodlar.Contains(v.Barcode) || yasakliKodlar.Contains(urunKodu))
                                            {
                                                vStok = 0;
                                            }
                                            if (vStok < 0) vStok = 0;
                                            if (kritikStok > 0 && vStok <= kritikStok)
                                            {
                                                vStok = 0;
                                            }

                                            // If two products resolve to the same barcode, the
                                            // later row replaces the earlier one in its original
                                            // position.
                                            TrendruumSatirEkle(satirlar, sira, new JObject { ["barcode"] = vBarcode, ["stock"] = vStok });
                                        }
                                    }
                                    else
                                    {
                                        string barcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, urunKodu, isVariant: false, eksikseUret: false);
                                        if (!string.IsNullOrWhiteSpace(barcode))
                                        {
                                            TrendruumSatirEkle(satirlar, sira, new JObject { ["barcode"] = barcode, ["stock"] = stok });
                                        }
                                    }
                                }
                            }

                            // A short page means the supplier's rows are exhausted.
                            if (rowCount < 100) hasMore = false;
                        }
                    }
                }
                // The offset advances after the page's connection has been disposed.
                offset += 100;
            }
            // KARŞILAŞTIRMA: Trendruum'daki stoğu aynı olanlar gönderilmiyor.
            if (ilanlar != null)
            {
                // The filter keeps the original row order and returns a new list. Only rows that
                // TrrStokFarkliMi reports as different survive.
                List<JObject> farkli = new List<JObject>();
                foreach (JObject r in satirlar)
                {
                    // A stock value that TrendruumSayi cannot read is compared as 0.
                    if (TrrStokFarkliMi(ilanlar, ks, TrendruumMetin(r["barcode"]), TrendruumSayi(r["stock"], 0))) farkli.Add(r);
                }
                satirlar = farkli;
            }
            return satirlar;
        }
        /// <summary>
        /// Runs a manual price update. It prepares the rows, sends them if there are any, writes
        /// the prepared prices back into the snapshot, and logs a summary. Any exception is logged
        /// in masked form instead of being thrown to the caller.
        /// </summary>
        private async Task trendruum_manuel_fiyat_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, TrrIlanSorgu ilanlar = null)
        {
            // The lock is acquired before try and released in finally. An exception at any later
            // step still frees it for the next waiting update.
            await _trendruumUpdateLock.WaitAsync();
            try
            {
                var api = new Services.TrendruumApiClient(apiKey, apiSecretKey);
                // ks is filled while the rows are prepared, and TrrKarsilastirmaOzeti reads it for
                // the summary line.
                TrrKarsilastirmaSayaci ks = new TrrKarsilastirmaSayaci();
                List<JObject> satirlar = await TrrFiyatSatirlariHazirlaAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);
                var sayac = new TrendruumGuncellemeSayaci();
                // With no rows, no API call is made, but the summary is still logged with zero
                // counters.
                if (satirlar.Count > 0)
                {
                    await TrendruumTopluGuncellemeyiGonderAsync(api, satirlar, "[TRR-FIYAT]", magazaAdi, tedarikci, sayac);
                }
                // Every prepared row is written into the snapshot. This happens whether its
                // package succeeded or not, and also after a send that stopped early.
                if (ilanlar != null)
                {
                    foreach (JObject row in satirlar)
                    {
                        ilanlar.FiyatYaz(TrendruumMetin(row["barcode"]), row["price"].Value<decimal>());
                    }
                }
                // The summary combines the comparison summary with the five send counters
                // collected in sayac.
                UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[TRR-FIYAT] {magazaAdi}/{tedarikci} tamamlandı.{TrrKarsilastirmaOzeti(ilanlar, ks, "fiyatı")} Gönderilen kayıt: {sayac.Gonderilen} | uygulanan: {sayac.Uygulanan} | Trendruum'da bulunamayan: {sayac.Bulunamayan} | fiyat kontrolünde: {sayac.Inceleme} | hatalı: {sayac.Hatali}\n");
            }
            catch (Exception ex)
            {
                // The exception text passes through GunlukMaskesi.Maskele before it reaches the
                // log box.
                UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[TRR-FIYAT][ERR] {GunlukMaskesi.Maskele(ex.Message)}\n");
            }
            finally
            {
                _trendruumUpdateLock.Release();
            }
        }
        /// <summary>
        /// Produces one {barcode, price} row per resolved barcode. The base price comes from the
        /// product's fiyat or, when the product has variants, from each variant's own price. It is
        /// adjusted by the first matching rule in this order: category path, brand, the "Aralıklı"
        /// type, then the "Sabit" type. Paging and the optional snapshot filter work as in the
        /// stock version.
        /// </summary>
        private async Task<List<JObject>> TrrFiyatSatirlariHazirlaAsync(string magazaAdi, string magazaId, string tedarikci, TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks)
        {
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            int offset = 0; bool hasMore = true;
            List<JObject> satirlar = new List<JObject>();
            Dictionary<string, int> sira = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            while (hasMore)
            {
                using (SQLiteConnection conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();
                    string sql = "\nSELECT urun_kodu, fiyat, kategori_yolu\nFROM urun_tablosu\nWHERE kaynak_adi = @kaynak\nORDER BY rowid\nLIMIT " + 100 + " OFFSET " + offset;
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                        using (System.Data.Common.DbDataReader rdr = await cmd.ExecuteReaderAsync())
                        {
                            int rowCount = 0;
                            while (await rdr.ReadAsync())
                            {
                                rowCount++;
                                string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(urunKodu))
                                {
                                    string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                    // The price is parsed with the invariant culture and
                                    // NumberStyles.Any: "12.50" gives 12.50 and "1,250.00" gives
                                    // 1250. A failed parse leaves 0, and a product with no
                                    // variants is then skipped.
                                    decimal fiyat = 0L;
                                    decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out fiyat);
                                    // The brand is looked up once per product and shared by all of
                                    // its variants' rule lookups.
                                    string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                    List<(string Barcode, int Stock, string Price)> variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                    // The parent fiyat is not a fallback for variants. A variant
                                    // whose price is missing, unparseable or not above zero
                                    // produces no row.
                                    if (variants != null && variants.Count > 0)
                                    {
                                        foreach (var v in variants)
                                        {
                                            decimal vBase = 0L;
                                            if (decimal.TryParse(v.Price ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out vBase) && vBase > 0m)
                                            {
                                                // Each lookup runs only if the previous one returned
                                                // null, so a category rule takes precedence over a
                                                // brand rule, and both over the two type rules.
                                                decimal? vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                                if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                                if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                                if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                                // A rule result of null, zero or negative produces
                                                // no row for this variant.
                                                if (vAdj.HasValue && vAdj.Value > 0m)
                                                {
                                                    // The barcode is resolved only after a positive
                                                    // price exists, so unpriced variants cost no lookup.
                                                    string priceBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, v.Barcode, isVariant: true, eksikseUret: false);
                                                    if (!string.IsNullOrWhiteSpace(priceBarcode))
                                                    {
                                                        TrendruumSatirEkle(satirlar, sira, new JObject { ["barcode"] = priceBarcode, ["price"] = vAdj.Value });
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (fiyat > 0m)
                                    {
                                        // The same four-step rule chain as for variants, applied
                                        // to the product's own positive price.
                                        decimal? adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, fiyat);
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, fiyat);
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", fiyat);
                                        if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", fiyat);
                                        if (adj.HasValue && adj.Value > 0m)
                                        {
                                            // Without variants, the product code itself is
                                            // resolved as a non-variant barcode.
                                            string priceBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, urunKodu, isVariant: false, eksikseUret: false);
                                            if (!string.IsNullOrWhiteSpace(priceBarcode))
                                            {
                                                TrendruumSatirEkle(satirlar, sira, new JObject { ["barcode"] = priceBarcode, ["price"] = adj.Value });
                                            }
                                        }
                                    }
                                }
                            }

                            if (rowCount < 100) hasMore = false;
                        }
                    }
                }
                offset += 100;
            }
            // KARŞILAŞTIRMA: Trendruum'daki fiyatı aynı olanlar gönderilmiyor.
            if (ilanlar != null)
            {
                List<JObject> farkli = new List<JObject>();
                foreach (JObject r in satirlar)
                {
                    if (TrrFiyatFarkliMi(ilanlar, ks, TrendruumMetin(r["barcode"]), r["price"].Value<decimal>())) farkli.Add(r);
                }
                satirlar = farkli;
            }
            return satirlar;
        }
        /// <summary>
        /// Turns a barcode into the key used for snapshot lookups: trimmed, or null when it is
        /// blank.
        /// </summary>
        private static string TrrHedefBarkodAnahtari(string barkod) => string.IsNullOrWhiteSpace(barkod) ? null : barkod.Trim();
        /// <summary>
        /// Returns the trimmed, case-insensitive set of blacklisted codes for this store and
        /// supplier on Trendruum. The set is empty when nothing matches. It runs the same query
        /// that TrrStokSatirlariHazirlaAsync runs inline.
        /// </summary>
        private static async Task<HashSet<string>> TrrYasakliKodlariOkuAsync(string magazaForDb, string tedarikci)
        {
            var yasakli = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync();
                using (SQLiteCommand klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Trendruum' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (System.Data.Common.DbDataReader klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string k = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k)) yasakli.Add(k.Trim());
                        }
                    }
                }
            }
            return yasakli;
        }
        /// <summary>
        /// Builds the command for one page. fiyatMi selects the price columns or the stock column.
        /// rowid is selected first so callers can read it at ordinal 0. The caller owns the command
        /// and disposes it.
        /// </summary>
        private static SQLiteCommand TrrKaynakSayfaKomutu(SQLiteConnection conn, string tedarikci, bool fiyatMi, bool ilkSayfa, long sonRowid)
        {
            // LIMIT/OFFSET yerine rowid imleci; 100'erlik paketleme.
            string sql = (fiyatMi ? "SELECT rowid, urun_kodu, fiyat, kategori_yolu FROM urun_tablosu WHERE kaynak_adi = @kaynak"
                                  : "SELECT rowid, urun_kodu, stok FROM urun_tablosu WHERE kaynak_adi = @kaynak")
                       + (ilkSayfa ? "" : " AND rowid > @son")
                       + " ORDER BY rowid LIMIT " + 100;
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@kaynak", tedarikci);
            if (!ilkSayfa) cmd.Parameters.AddWithValue("@son", sonRowid);
            return cmd;
        }

        /// <summary>
        /// Applies the same stock rules as TrrStokSatirlariHazirlaAsync, but collects the targets
        /// in a TrrHedefTablosu and pages by a rowid cursor instead of OFFSET. Comparison against
        /// ilanlar happens only after every page has been read. Without a snapshot, the call is
        /// handed to the list-based version.
        /// </summary>
        private async Task<List<JObject>> TrrStokFarklariniBulInceAsync(string magazaAdi, string magazaId, string tedarikci, TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks)
        {
            if (ilanlar == null) return await TrrStokSatirlariHazirlaAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);

            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            HashSet<string> yasakliKodlar = await TrrYasakliKodlariOkuAsync(magazaForDb, tedarikci);

            List<JObject> farkli = new List<JObject>();
            // The table stays open through both the collecting loop and the ordered read-back, and
            // is disposed only after the comparison.
            using (TrrHedefTablosu hedef = new TrrHedefTablosu(magazaForDb))
            {
                // sonRowid carries the cursor from page to page. ilkSayfa keeps the first query
                // free of the rowid bound.
                long sonRowid = 0; bool ilkSayfa = true; bool hasMore = true;

                while (hasMore)
                {
                    using (SQLiteConnection conn = new SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();

                        int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendruum", magazaForDb, (tedarikci ?? string.Empty).Trim());

                        using (SQLiteCommand cmd = TrrKaynakSayfaKomutu(conn, tedarikci, false, ilkSayfa, sonRowid))
                        {
                            using (System.Data.Common.DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;

                                    // The cursor moves on every row, including rows with a blank
                                    // code, so the next page never repeats a row.
                                    sonRowid = Convert.ToInt64(rdr.GetValue(0), CultureInfo.InvariantCulture);

                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (!string.IsNullOrWhiteSpace(urunKodu))
                                    {
                                        int stok = 0;
                                        if (yasakliKodlar.Contains(urunKodu))
                                        {
                                            stok = 0;
                                        }
                                        else
                                        {
                                            int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);
                                        }
                                        if (stok < 0) stok = 0;
                                        if (kritikStok > 0 && stok <= kritikStok)
                                        {
                                            stok = 0;
                                        }

                                        List<(string Barcode, int Stock, string Price)> variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                        if (variants != null && variants.Count > 0)
                                        {
                                            foreach (var v in variants)
                                            {
                                                string vBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, v.Barcode, isVariant: true, eksikseUret: false);
                                                if (string.IsNullOrWhiteSpace(vBarcode)) continue;
                                                int vStok = v.Stock;

                                                if (yasakliKodlar.Contains(v.Barcode) || yasakliKodlar.Contains(urunKodu))
                                                {
                                                    vStok = 0;
                                                }
                                                if (vStok < 0) vStok = 0;
                                                if (kritikStok > 0 && vStok <= kritikStok)
                                                {
                                                    vStok = 0;
                                                }

                                                // Stock targets are stored with a null price.
                                                hedef.Ekle(vBarcode, vStok, null);
                                            }
                                        }
                                        else
                                        {
                                            string barcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, urunKodu, isVariant: false, eksikseUret: false);
                                            if (!string.IsNullOrWhiteSpace(barcode))
                                            {
                                                hedef.Ekle(barcode, stok, null);
                                            }
                                        }
                                    }
                                }

                                // A short page ends paging.
                                if (rowCount < 100) hasMore = false;
                            }
                        }
                    }
                    // From the second page on, TrrKaynakSayfaKomutu adds the rowid > sonRowid
                    // condition.
                    ilkSayfa = false;
                }

                // Each stored target is compared by its trimmed key. The emitted row keeps the
                // barcode as it was stored. The price text is ignored for stock.
                hedef.SirayliOku((barkod, stok, fiyatMetni) =>
                {
                    if (TrrStokFarkliMi(ilanlar, ks, TrrHedefBarkodAnahtari(barkod), stok))
                        farkli.Add(new JObject { ["barcode"] = barkod, ["stock"] = stok });
                });
            }
            return farkli;
        }
        /// <summary>
        /// The price counterpart of TrrStokFarklariniBulInceAsync. It uses the same rule chain and
        /// variant handling as TrrFiyatSatirlariHazirlaAsync, with targets held in a
        /// TrrHedefTablosu and compared after all pages are read.
        /// </summary>
        private async Task<List<JObject>> TrrFiyatFarklariniBulInceAsync(string magazaAdi, string magazaId, string tedarikci, TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks)
        {
            if (ilanlar == null) return await TrrFiyatSatirlariHazirlaAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);

            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            List<JObject> farkli = new List<JObject>();
            using (TrrHedefTablosu hedef = new TrrHedefTablosu(magazaForDb))
            {
                long sonRowid = 0; bool ilkSayfa = true; bool hasMore = true;

                while (hasMore)
                {
                    using (SQLiteConnection conn = new SQLiteConnection(connStr))
                    {
                        await conn.OpenAsync();

                        using (SQLiteCommand cmd = TrrKaynakSayfaKomutu(conn, tedarikci, true, ilkSayfa, sonRowid))
                        {
                            using (System.Data.Common.DbDataReader rdr = await cmd.ExecuteReaderAsync())
                            {
                                int rowCount = 0;
                                while (await rdr.ReadAsync())
                                {
                                    rowCount++;

                                    // As in the stock version, the cursor advances on every row so
                                    // that pages do not overlap.
                                    sonRowid = Convert.ToInt64(rdr.GetValue(0), CultureInfo.InvariantCulture);

                                    string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                    if (!string.IsNullOrWhiteSpace(urunKodu))
                                    {
                                        string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                        decimal fiyat = 0L;
                                        decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out fiyat);
                                        string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                        List<(string Barcode, int Stock, string Price)> variants = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                        if (variants != null && variants.Count > 0)
                                        {
                                            foreach (var v in variants)
                                            {
                                                decimal vBase = 0L;
                                                if (decimal.TryParse(v.Price ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out vBase) && vBase > 0m)
                                                {
                                                    decimal? vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                                    if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                                    if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                                    if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                                    if (vAdj.HasValue && vAdj.Value > 0m)
                                                    {
                                                        string priceBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, v.Barcode, isVariant: true, eksikseUret: false);
                                                        if (!string.IsNullOrWhiteSpace(priceBarcode))
                                                        {
                                                            // Price targets are stored with stock 0 and the
                                                            // adjusted price.
                                                            hedef.Ekle(priceBarcode, 0, vAdj.Value);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (fiyat > 0m)
                                        {
                                            decimal? adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, fiyat);
                                            if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, fiyat);
                                            if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", fiyat);
                                            if (!adj.HasValue) adj = await GetAdjustedPriceAsync(conn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", fiyat);
                                            if (adj.HasValue && adj.Value > 0m)
                                            {
                                                string priceBarcode = await ResolveTrendruumProductCodeAsync(conn, magazaForDb, tedarikci, urunKodu, isVariant: false, eksikseUret: false);
                                                if (!string.IsNullOrWhiteSpace(priceBarcode))
                                                {
                                                    // A product without variants stores its own adjusted
                                                    // price under its resolved barcode.
                                                    hedef.Ekle(priceBarcode, 0, adj.Value);
                                                }
                                            }
                                        }
                                    }
                                }

                                // A short page ends paging.
                                if (rowCount < 100) hasMore = false;
                            }
                        }
                    }
                    ilkSayfa = false;
                }

                hedef.SirayliOku((barkod, stok, fiyatMetni) =>
                {
                    // The stored price text is parsed back with the invariant culture. Text that
                    // is not a number in that form throws, and the exception leaves the method.
                    decimal fiyat = decimal.Parse(fiyatMetni, NumberStyles.Number, CultureInfo.InvariantCulture);
                    if (TrrFiyatFarkliMi(ilanlar, ks, TrrHedefBarkodAnahtari(barkod), fiyat))
                        farkli.Add(new JObject { ["barcode"] = barkod, ["price"] = fiyat });
                });
            }
            return farkli;
        }
    

        /// <summary>
        /// Stock counterpart of trendruum_manuel_fiyat_guncelleme: every stock row of the store and
        /// supplier is sent (compared against ilanlar when a snapshot is given).
        /// </summary>
        private async Task trendruum_manuel_stok_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, TrrIlanSorgu ilanlar = null)
        {
            // The same lock as the price update, so a stock update and a price update using it
            // never overlap.
            await _trendruumUpdateLock.WaitAsync();
            try
            {
                var api = new Services.TrendruumApiClient(apiKey, apiSecretKey);
                TrrKarsilastirmaSayaci ks = new TrrKarsilastirmaSayaci();
                // When ilanlar is given, only rows whose stock differs from the snapshot are
                // returned.
                List<JObject> satirlar = await TrrStokSatirlariHazirlaAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);
                var sayac = new TrendruumGuncellemeSayaci();
                if (satirlar.Count > 0)
                {
                    await TrendruumTopluGuncellemeyiGonderAsync(api, satirlar, "[TRR-STOK]", magazaAdi, tedarikci, sayac);
                }
                if (ilanlar != null)
                {
                    foreach (JObject row in satirlar)
                    {
                        // Every prepared row's stock goes into the snapshot after sending,
                        // whatever the per-row outcome. A stock value that TrendruumSayi cannot
                        // read is written as 0.
                        ilanlar.StokYaz(TrendruumMetin(row["barcode"]), TrendruumSayi(row["stock"], 0));
                    }
                }
                // The stock summary has no price-review counter.
                UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[TRR-STOK] {magazaAdi}/{tedarikci} tamamlandı.{TrrKarsilastirmaOzeti(ilanlar, ks, "stoğu")} Gönderilen kayıt: {sayac.Gonderilen} | uygulanan: {sayac.Uygulanan} | Trendruum'da bulunamayan: {sayac.Bulunamayan} | hatalı: {sayac.Hatali}\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(this.richTextBox1, $"[TRR-STOK][ERR] {GunlukMaskesi.Maskele(ex.Message)}\n");
            }
            finally
            {
                _trendruumUpdateLock.Release();
            }
        }

        /// <summary>
        /// Adds a row once per barcode (ignoring case). A later row for the same barcode replaces
        /// the earlier one in its original position.
        /// </summary>
        private static void TrendruumSatirEkle(List<JObject> satirlar, Dictionary<string, int> sira, JObject satir)
        {
            // A row whose barcode TrendruumMetin returns as null is not added.
            string barkod = TrendruumMetin(satir["barcode"]);
            if (barkod == null) return;
            // Example: adding "AB1" at index 4, then "ab1", replaces index 4 rather than appending
            // a second row.
            if (sira.TryGetValue(barkod, out int i))
            {
                satirlar[i] = satir;
                return;
            }
            // The index is recorded before Add, so it equals the position the new row takes.
            sira[barkod] = satirlar.Count;
            satirlar.Add(satir);
        }

        /// <summary>
        /// Sends stock rows ({barcode, stock}) or price rows ({barcode, price}) in packages of
        /// TopluGuncellemeSiniri. Per-row errors are counted as not found, in price review (held)
        /// or failed; the first 20 are written to the log. An authorization failure stops the send.
        /// </summary>
        private async Task TrendruumTopluGuncellemeyiGonderAsync(TrendruumApiClient api, List<JObject> satirlar, string etiket, string magazaAdi, string tedarikci, TrendruumGuncellemeSayaci sayac)
        {
            // The endpoint is chosen from the first row alone: a "stock" key selects stock,
            // otherwise price. Every package in the call goes to that one endpoint.
            bool stokMu = satirlar.Count > 0 && satirlar[0]["stock"] != null;
            // Example: for 250 rows and a limit of 100, the packages cover rows 0–99, 100–199 and
            // 200–249.
            for (int bas = 0; bas < satirlar.Count; bas += TrendruumApiClient.TopluGuncellemeSiniri)
            {
                var paket = new JArray(satirlar.Skip(bas).Take(TrendruumApiClient.TopluGuncellemeSiniri));
                JObject y;
                try
                {
                    // A thrown call counts the whole package as failed. The loop then moves to the
                    // next package unless the error is an authorization failure.
                    y = stokMu ? await api.StokGuncelleAsync(paket) : await api.FiyatGuncelleAsync(paket);
                }
                catch (Exception ex)
                {
                    sayac.Hatali += paket.Count;
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + "/" + tedarikci + " → " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                    // The HTTP code comes from TrendruumApiException when the exception is one,
                    // and is 0 otherwise. Returning here leaves later packages unsent and
                    // uncounted.
                    if (TrendruumYetkiHatasiMi((ex as TrendruumApiException)?.HttpKodu ?? 0, ex.Message)) return;
                    continue;
                }
                int http = TrendruumHttpKodu(y);
                // A response judged unsuccessful also fails the whole package. Its error message
                // decides whether sending stops.
                if (!TrendruumYanitBasariliMi(y, http))
                {
                    sayac.Hatali += paket.Count;
                    string hata = TrendruumApiClient.HataMesaji(y);
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + "/" + tedarikci + " → " + hata + "\n");
                    if (TrendruumYetkiHatasiMi(http, hata)) return;
                    continue;
                }
                // A successful package first counts every row as sent. Row errors then set the
                // other counters. Example: 100 rows with one held and two NOT_FOUND errors give
                // Gonderilen +100, Inceleme +1, Bulunamayan +2 and Uygulanan +97.
                sayac.Gonderilen += paket.Count;
                var hatalar = (y["errors"] as JArray) ?? new JArray();
                foreach (JToken e in hatalar)
                {
                    string kodlar = TrendruumDiziMetni(e["codes"], ",");
                    // A boolean held flag takes precedence over the codes. Any other code counts
                    // as failed.
                    if (e["held"]?.Type == JTokenType.Boolean && e.Value<bool>("held")) sayac.Inceleme++;
                    else if (kodlar.IndexOf("NOT_FOUND", StringComparison.OrdinalIgnoreCase) >= 0) sayac.Bulunamayan++;
                    else sayac.Hatali++;
                    // YazilanHata lives on sayac, so across all packages of the call only the
                    // first 20 row errors are logged. Each message is masked and cut to 300
                    // characters.
                    if (sayac.YazilanHata++ < 20)
                        UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[SATIR] " + (TrendruumMetin(e["barcode"]) ?? "?") + " → "
                            + TrendruumKisalt(GunlukMaskesi.Maskele(TrendruumMetin(e["message"]) ?? kodlar), 300) + "\n");
                }
                sayac.Uygulanan += paket.Count - hatalar.Count;
                // Warnings from the response's meta object are logged with a separate tag.
                TrendruumUyarilariYaz(y["meta"] as JObject, richTextBox1, etiket + "[UYARI] ");
                // Waits one second between packages. There is no pause after the last one.
                if (bas + TrendruumApiClient.TopluGuncellemeSiniri < satirlar.Count) await Task.Delay(1000);
            }
        }
    }
}
