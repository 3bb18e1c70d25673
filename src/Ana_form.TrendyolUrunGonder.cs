/*
 * Reads one supplier's products for a store from the local SQLite product table in pages of 100
 * rows and runs each row through blacklist, pricing, code, length, stock, image, brand, category
 * and variant rules. It then posts the surviving items as JSON to the marketplace's seller
 * products endpoint. Rows become anonymous item objects collected per page; after a page is read
 * they are sent in chunks of 1000 plus a final remainder, with a retry and per-item isolation on
 * 403 and an abort on 401. Skip reasons go through a local reporter that logs them and can pass
 * them to a callback keyed by product code. A TyCounters instance tallies pages, sent items and
 * skip categories for the closing summary, and request ids of successful posts are stored via
 * SaveBatchRequestIdToDbAsync.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        /// <summary>
        /// Returns the serialized remainder items of every page, or an empty string when a passed
        /// code list has no usable entry or the API answers 401. tekUrunKodu selects single-product
        /// mode with raw request and response logging, and urunKodlari selects a list filter.
        /// batchIdToplayici receives request ids, nedenToplayici receives (code, reason) pairs, and
        /// barkodToplayici receives (sent barcode, source product code) for every item put in the
        /// buffer.
        /// </summary>
        private async Task<string> BuildJsonForTedarikciAsync(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, string tekUrunKodu = null, List<string> batchIdToplayici = null, RichTextBox logKutusu = null, ICollection<string> urunKodlari = null, Action<string, string> nedenToplayici = null, Action<string, string> barkodToplayici = null)
        {
            // Log kutusu verilirse çağıranın kendi kutusuna yazılır.
            var rtbTyLog = logKutusu ?? richTextBox1;
            // Tek ürün modu: yalnız verilen ürün kodu işlenir.
            var tekMod = !string.IsNullOrWhiteSpace(tekUrunKodu);
            // Çoklu mod: listedeki ürünler IN(...) ile çekilir.
            var cokluKodlar = urunKodlari == null ? null : urunKodlari.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(StringComparer.Ordinal).ToList();
            // List mode applies only when no single code was given and the list still holds at
            // least one code after blanks are dropped, values trimmed and ordinal duplicates
            // removed. Single mode therefore wins when both are passed, and with both absent every
            // product of the supplier is read.
            var cokluMod = !tekMod && cokluKodlar != null && cokluKodlar.Count > 0;
            // A list such as { " ", "" } is passed but becomes empty after cleaning, so the call
            // ends before any database work instead of widening into a full supplier run.
            if (!tekMod && urunKodlari != null && !cokluMod) return ""; // seçimde geçerli ürün kodu yoksa sorgu yapma

            // Neden toplayıcı: gönderilmeyen ürünün nedenini ürün koduyla bildirir.
            string nedenKodu = null;
            // It reads nedenKodu, which the row loop sets before any check, so the attached code
            // is that of the row being processed. The log box gets the reason only in single or
            // list mode, tagged with the code in list mode. The callback fires in every mode but
            // only once a code is set, so the no-row message in single mode, raised before any row
            // was read, reaches only the log.
            void nedenEkle(string neden)
            {
                if (tekMod) UIThreadHelper.AppendTextSafe(rtbTyLog, "[NEDEN][TY] " + neden + "\n");
                else if (cokluMod) UIThreadHelper.AppendTextSafe(rtbTyLog, "[NEDEN][TY][" + nedenKodu + "] " + neden + "\n");
                if (nedenToplayici != null && !string.IsNullOrEmpty(nedenKodu)) nedenToplayici(nedenKodu, neden);
            }
            // WAL journaling and a 15000 ms busy timeout let reads wait on a locked file instead
            // of failing at once; the same string also opens the extra connection used for variant
            // matching.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // Collects the remainder items of every page after they are sent; this list, not the
            // 1000-item chunks, becomes the returned JSON.
            var productList = new List<object>();
            // Per-call counters shown in the closing summary; some skips raise several counters at
            // once and some raise none.
            var ctr = new TyCounters();

            // Times the whole run, including every page query and post, for the summary's total
            // duration.
            var swAll = Stopwatch.StartNew();

            using (var conn = new SQLiteConnection(connStr))
            {
                // This one connection serves the page queries and every per-row lookup awaited
                // while the page reader is still open.
                await conn.OpenAsync();

                // The store key used in every settings, blacklist and mapping lookup below is
                // derived once here from the name and id.
                var magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
                // kritik_stok_ayari: bu mağaza+tedarikçinin eşiği; stok bu eşikten büyükse gönderilir.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendyol", magazaForDb, tedarikci);

                // Kara liste: bu platform/mağaza/tedarikçi için yasaklı ürün kodları.
                var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The blacklist lives in a separate database file and is loaded once per call into
                // a case-insensitive set, so the per-row and per-variant checks are in-memory
                // lookups.
                const string klConnStr = "Data Source=kara_liste.sqlite;Version=3;";
                using (var klConn = new System.Data.SQLite.SQLiteConnection(klConnStr))
                {
                    await klConn.OpenAsync();
                    using (var klCmd = klConn.CreateCommand())
                    {
                        // The filter is parameterized on platform, store key and supplier; the
                        // resulting set is checked against product codes and against raw variant
                        // barcodes.
                        klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                        klCmd.Parameters.AddWithValue("@p", "Trendyol");
                        klCmd.Parameters.AddWithValue("@m", magazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                var k = klRdr["urun_kodu"]?.ToString();
                                // Blank entries are ignored and the rest are trimmed before
                                // insertion.
                                if (!string.IsNullOrWhiteSpace(k)) yasakliKodlar.Add(k.Trim());
                            }
                        }
                    }
                }

                // A page that returns fewer rows than this size is taken as the last one.
                int batchSize = 100; // Bir sorguda çekilecek satır sayısı
                int offset = 0;      // Kaçıncı satırdan başlayacağımız
                bool hasMoreProducts = true;
                // This 1-based page counter appears in log lines and limits the no-row reason to
                // the first page.
                int batchNumber = 0;

                while (hasMoreProducts)
                {
                    batchNumber++;
                    // Counts every query issued, including a final page that may return no rows.
                    ctr.Batches++;
                    // Holds items built from this page only; after the reader closes they are sent
                    // and then either dropped or copied into productList.
                    var batchProductList = new List<object>();

                    // Every row read is counted, skipped or not, so paging depends on rows fetched
                    // rather than on items built.
                    int rowCount = 0;
                    // The single-code filter uses one parameter, and the list filter on the next
                    // line replaces it; the two cannot clash because list mode requires no single
                    // code. For three codes the clause reads IN (@ck0,@ck1,@ck2), and each value
                    // is bound below under the same index.
                    var tekFiltre = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                    // Çoklu ürün filtresi: SQL IN, her kod ayrı parametre.
                    if (cokluMod) tekFiltre = " AND urun_kodu IN (" + string.Join(",", cokluKodlar.Select((_, i) => "@ck" + i)) + ")";
                    // Only LIMIT and OFFSET are interpolated, both integers set in this method.
                    // ORDER BY rowid keeps the order stable, so pages neither repeat nor skip
                    // rows. With 250 matching rows the queries use offsets 0, 100 and 200, and the
                    // third returns 50 rows and ends the loop.
                    var sql = $@"
                SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, piyasa_fiyati, aciklama, kdv_orani
                FROM urun_tablosu
                WHERE kaynak_adi = @kaynak{tekFiltre}
                ORDER BY rowid
                LIMIT {batchSize} OFFSET {offset}";

                    using (var dbCmd = new SQLiteCommand(sql, conn))
                    {
                        dbCmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        if (!string.IsNullOrWhiteSpace(tekUrunKodu)) dbCmd.Parameters.AddWithValue("@tekKod", tekUrunKodu);
                        // Each list code is bound to the placeholder that carries its list index.
                        if (cokluMod) for (int ci = 0; ci < cokluKodlar.Count; ci++) dbCmd.Parameters.AddWithValue("@ck" + ci, cokluKodlar[ci]);

                        using (var reader = await dbCmd.ExecuteReaderAsync())
                        {
                            // Each row runs through a fixed order of checks, and every failure
                            // continues to the next row, so the reason reported is that of the
                            // first rule broken.
                            while (await reader.ReadAsync())
                            {
                                rowCount++;
                                // A null code becomes an empty string so the set lookup and later
                                // string work never see null.
                                string urunKodu = reader["urun_kodu"]?.ToString() ?? "";
                                // Sets the code the reason reporter attaches; variant reasons
                                // later in this row reuse it and carry the variant barcode in the
                                // message text.
                                nedenKodu = urunKodu;

                                // Kara listedeki ürünü gönderme.
                                if (yasakliKodlar.Contains(urunKodu))
                                {
                                    nedenEkle("Ürün bu mağazada kara listede.");
                                    continue;
                                }

                                string urunAdi = reader["urun_adi"]?.ToString() ?? "";
                                // A word rule for this platform, store and supplier rewrites the
                                // product name before the length checks, so those checks see the
                                // rewritten name.
                                urunAdi = Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali.Uygula(
                                    "Trendyol", magazaForDb, tedarikci, urunAdi, urunKodu);
                                string kategoriYolu = reader["kategori_yolu"]?.ToString() ?? "";
                                string aciklama = reader["aciklama"]?.ToString() ?? "";
                                int productStock = 0;
                                // A missing or non-integer stock leaves 0, which the stock check
                                // later rejects.
                                int.TryParse(reader["stok"]?.ToString(), out productStock);
                                // Stock is capped at TyAzamiStok before the critical-threshold
                                // comparison, so the threshold is tested against the capped value.
                                if (productStock > TyAzamiStok) productStock = TyAzamiStok;

                                var desiStr = reader["desi"]?.ToString();
                                // Desi defaults to 1 when the column is empty.
                                int dimensionalWeightValue = 1;
                                if (!string.IsNullOrEmpty(desiStr) &&
                                    !int.TryParse(desiStr, NumberStyles.Any, CultureInfo.InvariantCulture, out dimensionalWeightValue))
                                {
                                    // TryParse writes 0 on failure, so a value that is not a whole
                                    // number, for example one with a non-zero fraction, is reset
                                    // to 1 here.
                                    dimensionalWeightValue = 1;
                                }

                                var salePriceStr = reader["fiyat"]?.ToString();
                                var listPriceStr = reader["piyasa_fiyati"]?.ToString();

                                decimal salePrice = 0m;
                                decimal listPrice = 0m;

                                // Unparsable prices become 0; a zero sale price stops the row
                                // below, while a zero list price is lifted to the sale price.
                                decimal.TryParse(salePriceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out salePrice);
                                decimal.TryParse(listPriceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out listPrice);

                                // Trendyol business rule: list >= sale (ensure minimum)
                                if (listPrice < salePrice) listPrice = salePrice;

                                // The brand is read per row and feeds both the brand step of the
                                // margin chain and the marketplace brand mapping.
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);

                                decimal basePrice = salePrice;
                                // basePrice is the supplier price before any margin; it is also 0
                                // when fiyat was missing or unparsable.
                                if (basePrice == 0m)
                                {
                                    nedenEkle("Ürünün fiyatı 0.");
                                    ctr.SkipPriceZero++;
                                    continue;
                                }
                                // Kâr oranı zinciri: kategori → marka → Aralıklı → Sabit
                                var k_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategoriYolu, basePrice);
                                // Each later step runs only when the earlier lookup returned null,
                                // so the first matching rule wins; a category match means no brand
                                // rule is consulted even if one exists.
                                if (k_fiyat == null) k_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", urunMarka, basePrice);
                                if (k_fiyat == null) k_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", basePrice);
                                if (k_fiyat == null) k_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", basePrice);

                                // With no rule at any of the four levels the row is skipped, and
                                // three counters are raised together for it.
                                if (k_fiyat == null)
                                {
                                    nedenEkle("Kâr oranı zinciri eşleşmedi (kategori → marka → tip Aralıklı → tip Sabit): fiyatı " + basePrice.ToString() + " olan bu ürünü kapsayan kâr oranı kaydı yok (Kâr Oranları ekranı).");
                                    ctr.SkipNoBrand++;
                                    ctr.SkipPriceZero++;
                                    ctr.SkipVariantNoMargin++;
                                    continue;
                                }

                                // The adjusted price replaces the sale price, and the list price
                                // is raised again so it is never below it. Example: fiyat 100 and
                                // piyasa_fiyati 90 give list 100; a chain result of 120 then gives
                                // sale 120 and list 120.
                                salePrice = k_fiyat.Value;
                                if (listPrice < salePrice) listPrice = salePrice;

                                // productMainId starts as the source code; for a product without
                                // variants it is also posted as barcode and stockCode.
                                string productMainId = urunKodu;

                                // Kod değiştirme ayarı: rastgele kod ya da ön/arka ek
                                var kodAyar = await GetKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                                // A random code type takes precedence over prefix and suffix
                                // settings; a null settings object leaves all three flags false
                                // and the code unchanged.
                                bool tyUseRandom = !string.IsNullOrWhiteSpace(kodAyar?.RastgeleBarkodTipi);
                                bool tyUseOnEk = !string.IsNullOrWhiteSpace(kodAyar?.OnKod);
                                bool tyUseArkaEk = !string.IsNullOrWhiteSpace(kodAyar?.ArkaKod);

                                if (tyUseRandom)
                                {
                                    // A stored replacement code is used first. When none exists,
                                    // one is generated, with the last argument false for a product
                                    // rather than a variant, and the source code stays if both are
                                    // blank.
                                    var yeniKod = await GetYeniUrunKoduAsync(conn, magazaForDb, urunKodu, tedarikci);
                                    if (string.IsNullOrWhiteSpace(yeniKod))
                                        yeniKod = Opencart_Pazaryeri_Entegrasyonu.Services.RastgeleBarkodServisi.EksikseUret(
                                            "Trendyol", magazaForDb, tedarikci, urunKodu, false);
                                    productMainId = string.IsNullOrWhiteSpace(yeniKod) ? urunKodu : yeniKod;
                                }
                                else if (tyUseOnEk || tyUseArkaEk)
                                {
                                    // Prefix and suffix wrap the source code, alone or together:
                                    // OnKod "A", ArkaKod "Z" and code "123" give "A123Z".
                                    productMainId = (tyUseOnEk ? kodAyar.OnKod : "") + urunKodu +
                                        (tyUseArkaEk ? kodAyar.ArkaKod : "");
                                }

                                // Length rules run on the final productMainId and the rewritten
                                // name before the stock, price and image checks, so an over-long
                                // value is reported even when the product is also out of stock.
                                if (productMainId.Length > 40) { nedenEkle("productMainId 40 karakteri aşıyor: " + productMainId); ctr.SkipLenProductMainId40++; continue; }
                                if (urunAdi.Length < 3) { nedenEkle("Ürün adı 3 karakterden kısa."); ctr.SkipLenTitleTooShort++; continue; }
                                if (urunAdi.Length > 100) { nedenEkle("Ürün adı 100 karakteri aşıyor."); ctr.SkipLenTitle100++; continue; }
                                if (aciklama.Length > 30000) { nedenEkle("Açıklama 30000 karakteri aşıyor."); ctr.SkipLenDesc30000++; continue; }

                                if (productStock <= 0) { nedenEkle("Ürün stoğu 0."); ctr.SkipStockZero++; continue; }
                                // The critical threshold applies only when it is above 0, and the
                                // stock must be strictly greater. With threshold 5, stock 5 is
                                // skipped and stock 6 passes; this skip raises no counter.
                                if (kritikStok > 0 && productStock <= kritikStok) { nedenEkle("Stok kritik eşiğin altında (stok=" + productStock.ToString() + ", eşik=" + kritikStok.ToString() + ")."); continue; }
                                // salePrice here is the margin-adjusted value, so this rejects a
                                // chain result of 0.
                                if (salePrice == 0m) { nedenEkle("Hesaplanan satış fiyatı 0."); continue; }

                                // Görseller: en az bir görsel ve hepsi https olmalı
                                List<string> productImages = await GetProductImagesAsync(conn, tedarikci, urunKodu);
                                // Images are loaded only after the length, stock and price checks
                                // pass; a null or empty list skips the row.
                                if (productImages == null || productImages.Count == 0) { nedenEkle("Ürünün hiç görseli yok."); ctr.SkipNoImages++; continue; }
                                if (!productImages.All(img => img.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                                {
                                    nedenEkle("Ürün görsellerinden en az biri https değil.");
                                    ctr.SkipImageNotHttps++;
                                    continue;
                                }
                                // Each image is wrapped in an object with a url field.
                                var productImageObjects = productImages.Select(img => new { url = img }).ToArray();

                                // Pazaryeri marka ve kategori eşleştirmesi
                                var trendyolBrandIdStr = await this.GetPazaryeriMarkaIdAsync(conn, "Trendyol", magazaForDb, tedarikci, urunMarka);
                                int brandId = 0;
                                // A missing or non-numeric brand id becomes 0, which is treated as
                                // unmapped.
                                int.TryParse(trendyolBrandIdStr, out brandId);

                                // The category lookup also returns eslesmeId, the mapping key
                                // later used to load category attributes.
                                var ( trendyolCategoryIdStr, eslesmeId ) = await this.GetPazaryeriKategoriIdAsync(conn, "Trendyol", magazaForDb, tedarikci, kategoriYolu);
                                int categoryId = 0;
                                int.TryParse(trendyolCategoryIdStr, out categoryId);

                                // Brand mapping is checked before category mapping, so a product
                                // missing both is reported and counted only as missing brand.
                                if (brandId == 0) { nedenEkle("Marka eşleştirmesi yok: '" + urunMarka + "' için Trendyol marka id bulunamadı (Marka Eşleştirme ekranı)."); ctr.SkipNoBrand++; continue; }

                                if (categoryId == 0)
                                {
                                    nedenEkle("Kategori eşleştirmesi çözülemedi: '" + kategoriYolu + "' için pazaryeri kategori id yok.");
                                    ctr.SkipNoCategory++;
                                    continue;
                                }

                                // finalQuantity repeats the cap on the already capped stock and
                                // becomes the quantity of a product without variants.
                                int finalQuantity = productStock;
                                if (finalQuantity > TyAzamiStok) finalQuantity = TyAzamiStok;

                                // A missing or non-integer VAT rate defaults to 20.
                                int vatRate = int.TryParse(reader["kdv_orani"]?.ToString(), out var kdvOrani) ? kdvOrani : 20;

                                // Each variant is a tuple used below as (barcode, quantity, price
                                // text).
                                var variantDetails = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);
                                // Only variants with a row in varyant_eslestirme for this
                                // platform, store and supplier survive. A product whose variants
                                // all lack such a row is skipped whole rather than sent as a
                                // single item.
                                if (variantDetails.Count > 0)
                                {
                                    // Varyantlı ürün: yalnız bu mağaza için varyant_eslestirme'de eşleşen varyantlar gönderilir.
                                    var eslesenVaryantlar = new List<(string, int, string)>();
                                    // A second connection on the same file runs these synchronous
                                    // existence checks, one query per variant, while the page
                                    // reader on the main connection stays open.
                                    using (var esConn = new SQLiteConnection(connStr))
                                    {
                                        esConn.Open();
                                        foreach (var v in variantDetails)
                                        {
                                            using (var esCmd = new SQLiteCommand(@"
                SELECT 1
                FROM varyant_eslestirme
                WHERE platform        = 'Trendyol'
                  AND magaza          = @magaza
                  AND tedarikci       = @tedarikci
                  AND varyant_barkod  = @barkod
                LIMIT 1", esConn))
                                            {
                                                esCmd.Parameters.AddWithValue("@magaza", magazaForDb);
                                                esCmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                                                esCmd.Parameters.AddWithValue("@barkod", v.Item1);
                                                using (var esRdr = esCmd.ExecuteReader())
                                                {
                                                    // SELECT 1 with LIMIT 1 only tests existence, and
                                                    // one returned row keeps the variant.
                                                    if (esRdr.Read()) eslesenVaryantlar.Add(v);
                                                }
                                            }
                                        }
                                    }
                                    if (eslesenVaryantlar.Count == 0)
                                    {
                                        nedenEkle("Ürünün " + variantDetails.Count.ToString() + " varyantı var ama HİÇBİRİ varyant_eslestirme'de bu mağaza için eşleşmemiş — varyantlı ürün, varyant eşleştirmesi olmadan gönderilmez (Varyant Eşleştirme ekranı).");
                                        continue;
                                    }
                                    // After the replacement the list still holds at least one
                                    // matched variant, so a product that had variants never falls
                                    // through to the plain-item branch.
                                    variantDetails = eslesenVaryantlar;
                                }

                                // A product with no variants at all takes the else branch and is
                                // sent as one item.
                                if (variantDetails.Count > 0)
                                {
                                    // Each variant becomes its own item that shares productMainId,
                                    // title, brand, category, desi, description and VAT. A failing
                                    // variant is skipped with continue without dropping its
                                    // siblings.
                                    foreach (var variant in variantDetails)
                                    {
                                        // The blacklist is checked against the source variant
                                        // barcode, before any prefix, suffix or random
                                        // replacement.
                                        if (yasakliKodlar.Contains(variant.Item1))
                                        {
                                            nedenEkle("Varyant bu mağazada kara listede, atlandı: " + variant.Item1);
                                            continue;
                                        }

                                        // The variant's own price text goes through the same
                                        // four-step margin chain as the product, and a variant
                                        // whose price parses to 0 is skipped.
                                        decimal variantBasePrice = 0m;
                                        decimal.TryParse(variant.Item3, NumberStyles.Any, CultureInfo.InvariantCulture, out variantBasePrice);
                                        decimal variantSalePrice = 0m;
                                        // The variant list price starts from the product's list
                                        // price, which is already at least the product's adjusted
                                        // sale price, and is raised to the variant sale price when
                                        // lower.
                                        decimal variantListPrice = listPrice;
                                        if (variantBasePrice == 0m)
                                        {
                                            nedenEkle("Varyantın fiyatı 0, atlandı: " + variant.Item1);
                                            ctr.SkipPriceZero++;
                                            continue;
                                        }
                                        else
                                        {
                                            var v_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategoriYolu, variantBasePrice);
                                            if (v_fiyat == null) v_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", urunMarka, variantBasePrice);
                                            if (v_fiyat == null) v_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", variantBasePrice);
                                            if (v_fiyat == null) v_fiyat = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", variantBasePrice);
                                            // When no rule covers the variant's price, only this
                                            // variant is skipped and only SkipVariantNoMargin is
                                            // raised.
                                            if (v_fiyat == null)
                                            {
                                                nedenEkle("Varyant için kâr oranı eşleşmedi (fiyat=" + variantBasePrice.ToString() + "): " + variant.Item1 + " (Kâr Oranları ekranı)");
                                                ctr.SkipVariantNoMargin++;
                                                continue;
                                            }
                                            variantSalePrice = v_fiyat.Value;
                                            if (variantListPrice < variantSalePrice) variantListPrice = variantSalePrice;
                                        }

                                        // Varyant görseli yoksa ürün görselleri kullanılır
                                        List<string> variantImages = await GetVariantImagesAsync(conn, tedarikci, urunKodu, variant.Item1);
                                        // A variant without its own images falls back to the
                                        // product images, which already passed the https check, so
                                        // the check below can only reject variant-specific URLs.
                                        if (variantImages == null || variantImages.Count == 0) variantImages = productImages;
                                        if (!variantImages.All(img => img.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                                        {
                                            nedenEkle("Varyant görsellerinden en az biri https değil: " + variant.Item1);
                                            ctr.SkipImageNotHttps++;
                                            continue;
                                        }

                                        string variantBarcode = variant.Item1 ?? "";
                                        if (kodAyar != null)
                                        {
                                            // Variant barcodes change only when
                                            // VaryantBarkodDegistir equals "evet" in any casing;
                                            // then a random code wins over prefix and suffix, as
                                            // in the product code rule.
                                            bool varyantDegistir = !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) && kodAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";
                                            bool vRandom = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool vOnEk = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool vArkaEk = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
                                            if (varyantDegistir)
                                            {
                                                if (!vRandom && (vOnEk || vArkaEk))
                                                {
                                                    // With prefix "A" and suffix "Z", barcode "B1"
                                                    // becomes "AB1Z".
                                                    variantBarcode = (vOnEk ? kodAyar.OnKod : "") + variantBarcode + (vArkaEk ? kodAyar.ArkaKod : "");
                                                }
                                                else if (vRandom)
                                                {
                                                    // A stored code is tried first, then a generated one
                                                    // with the variant flag true; the barcode changes
                                                    // only when a non-blank code comes back.
                                                    var yeniVaryantKodu = await GetYeniUrunKoduAsync(conn, magazaForDb, variantBarcode, tedarikci);
                                                    if (string.IsNullOrWhiteSpace(yeniVaryantKodu))
                                                        yeniVaryantKodu = Opencart_Pazaryeri_Entegrasyonu.Services.RastgeleBarkodServisi.EksikseUret(
                                                            "Trendyol", magazaForDb, tedarikci, variantBarcode, true);
                                                    if (!string.IsNullOrWhiteSpace(yeniVaryantKodu)) variantBarcode = yeniVaryantKodu;
                                                }
                                            }
                                        }

                                        // Images are cast to object so the list can later become
                                        // the array the item carries.
                                        var variantImageObjects = variantImages.Select(img => (object)new { url = img }).ToList();

                                        // Length limits are checked on the final barcode. The name
                                        // and description checks repeat per variant, so a bad name
                                        // logs one reason per variant.
                                        if (variantBarcode.Length > 40) { nedenEkle("Varyant barkodu 40 karakteri aşıyor: " + variantBarcode); ctr.SkipLenBarcode40++; continue; }
                                        if (urunAdi.Length < 3) { nedenEkle("Ürün adı 3 karakterden kısa."); ctr.SkipLenTitleTooShort++; continue; }
                                        if (urunAdi.Length > 100) { nedenEkle("Ürün adı 100 karakteri aşıyor."); ctr.SkipLenTitle100++; continue; }
                                        if (aciklama.Length > 30000) { nedenEkle("Açıklama 30000 karakteri aşıyor (varyant): " + variantBarcode); ctr.SkipLenDesc30000++; continue; }

                                        // Variant quantity is capped, then must be above 0 and,
                                        // when a threshold is set, above the threshold, as for
                                        // products; neither skip raises a counter.
                                        int variantQuantity = variant.Item2;
                                        if (variantQuantity > TyAzamiStok) variantQuantity = TyAzamiStok;
                                        if (variantQuantity <= 0) { nedenEkle("Varyant stoğu 0, atlandı: " + variantBarcode); continue; }
                                        if (kritikStok > 0 && variantQuantity <= kritikStok) { nedenEkle("Varyant stoğu kritik eşiğin altında (stok=" + variantQuantity.ToString() + ", eşik=" + kritikStok.ToString() + "): " + variantBarcode); continue; }

                                        // Varyant nitelikleri + varyantta olmayan kategori nitelikleri
                                        var variantAttributes = await GetVariantAttributesAsync(conn, "Trendyol", magazaForDb, tedarikci, kategoriYolu, variant.Item1);
                                        // Category attributes are loaded from the mapping key
                                        // found earlier, once per variant.
                                        var kategoriAttrs = await GetAttributesAsync(conn, eslesmeId);
                                        // The merged list takes the variant attributes first, then
                                        // each category attribute whose attributeId, compared as
                                        // strings, is absent among them. A variant value therefore
                                        // overrides the category value for the same attribute.
                                        var ek = new List<object>();
                                        foreach (dynamic attr in variantAttributes) ek.Add(attr);
                                        foreach (dynamic kategoriAttr in kategoriAttrs)
                                        {
                                            string kAttrId = kategoriAttr.attributeId as string;
                                            bool varyanttaVar = false;
                                            foreach (dynamic vAttr in variantAttributes)
                                            {
                                                string vAttrId = vAttr.attributeId as string;
                                                if (kAttrId == vAttrId) { varyanttaVar = true; break; }
                                            }
                                            if (!varyanttaVar) ek.Add(kategoriAttr);
                                        }

                                        // stockCode is the same final barcode, and all variants of
                                        // one product carry the same productMainId.
                                        var variantItem = new
                                        {
                                            barcode = variantBarcode,
                                            title = urunAdi,
                                            productMainId = productMainId,
                                            brandId = brandId,
                                            categoryId = categoryId,
                                            quantity = variantQuantity,
                                            stockCode = variantBarcode,
                                            dimensionalWeight = dimensionalWeightValue,
                                            description = aciklama,
                                            listPrice = variantListPrice,
                                            salePrice = variantSalePrice,
                                            vatRate = vatRate,
                                            images = variantImageObjects.ToArray(),
                                            attributes = ek.ToArray()
                                        };
                                        // The barcode callback fires when the item enters the
                                        // buffer, before any post, so it also reports items whose
                                        // send later fails or that are removed as bad.
                                        barkodToplayici?.Invoke(variantBarcode, urunKodu);
                                        batchProductList.Add(variantItem);
                                    }
                                }
                                else
                                {
                                    // A product without variants takes only the category
                                    // attributes.
                                    var attributes = await GetAttributesAsync(conn, eslesmeId);
                                    var item = new
                                    {
                                        barcode = productMainId,
                                        title = urunAdi,
                                        productMainId = productMainId,
                                        brandId = brandId,
                                        categoryId = categoryId,
                                        quantity = finalQuantity,
                                        stockCode = productMainId,
                                        dimensionalWeight = dimensionalWeightValue,
                                        description = aciklama,
                                        listPrice = listPrice,
                                        salePrice = salePrice,
                                        vatRate = vatRate,
                                        images = productImageObjects,
                                        attributes = attributes
                                    };
                                    barkodToplayici?.Invoke(productMainId, urunKodu);
                                    batchProductList.Add(item);
                                }
                            }

                            // Tek ürün: SQL sonucunda satır yoksa neden raporu
                            if (tekMod && batchNumber == 1 && rowCount == 0)
                                nedenEkle("Ürün satırı bulunamadı: urun_tablosu içinde kaynak_adi='" + tedarikci + "' ve urun_kodu='" + tekUrunKodu + "' eşleşmedi.");

                            // A short page ends the loop, and a full page moves the offset on; a
                            // supplier with exactly 200 rows therefore needs a third, empty query
                            // to stop.
                            if (rowCount < batchSize)
                            {
                                hasMoreProducts = false;
                            }
                            else
                            {
                                offset += batchSize;
                            }
                        }

                        // 1000'lik paketler hâlinde gönder
                        while (batchProductList.Count >= 1000)
                        {
                            // Chunks are copies of the first 1000 buffered items; a page of at
                            // most 100 rows reaches this size only through variants.
                            var chunk = batchProductList.Take(1000).ToList();
                            ctr.ItemsBuffered += chunk.Count;
                            // The endpoint is rebuilt from the store id for every chunk.
                            string productValidation = "https://apigw.trendyol.com/integration/product/sellers/" + magazaId + "/v2/products";
                            string jsonContent = JsonConvert.SerializeObject(new { items = chunk }, Formatting.Indented);

                            // The indented JSON is posted, and the response supplies the success
                            // flag, status, body and batch request id used below.
                            var respChunk = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);

                            // A 401 ends the whole call at once with an empty string: later chunks
                            // and pages are not sent and the summary is not logged.
                            if (respChunk.StatusCode == 401)
                            {
                                UIThreadHelper.AppendTextSafe(rtbTyLog, $"[HATA][TY] {magazaAdi} mağazası için API Kimlik Doğrulama Hatası (401)! Lütfen API Key ve Secret Key bilgilerinizi kontrol edin. Bu mağaza için işlem iptal ediliyor.\n");
                                return "";
                            }

                            // A 403 gets exactly one resend after 3000 ms before the
                            // per-item isolation below starts.
                            if (!respChunk.IsSuccess && respChunk.StatusCode == 403)
                            {
                                await Task.Delay(3000);
                                // The resend reuses the same JSON; a 401 on this second try is not
                                // checked separately and falls through to the error log below.
                                respChunk = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);
                            }

                            if (respChunk.IsSuccess)
                            {
                                // When the response carries no request id, "ok-" plus a random
                                // GUID is stored instead, so every success leaves a non-empty id.
                                var bReq = !string.IsNullOrWhiteSpace(respChunk.BatchRequestId) ? respChunk.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N"));
                                ctr.ChunksSent++;
                                ctr.ItemsSent += chunk.Count;
                                UIThreadHelper.AppendTextSafe(rtbTyLog, $"[OK][TY] {magazaAdi}/{tedarikci} → chunk size: {chunk.Count}, batch: {batchNumber}, requestId: {bReq}\n");
                                // Each success is saved with store and supplier and also added to
                                // the caller's list when one was given.
                                await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq);
                                if (batchIdToplayici != null) batchIdToplayici.Add(bReq);
                            }
                            else
                            {
                                if (respChunk.StatusCode == 403)
                                {
                                    UIThreadHelper.AppendTextSafe(rtbTyLog, $"[WARN][TY] {magazaAdi}/{tedarikci} → chunk {chunk.Count} 403 aldı. Ayıklama başlatılıyor...\n");
                                    // DebugAndExtractBadProductsAsync returns the items to drop,
                                    // and they are removed from the chunk copy only.
                                    var bads = await DebugAndExtractBadProductsAsync(chunk, productValidation, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                    foreach (var bad in bads) chunk.Remove(bad);

                                    // Kalan ürünler küçük paketler hâlinde yeniden gönderilir
                                    var iki = chunk.Select((it, idx) => new { it, idx })
                                                  .GroupBy(x => x.idx / 200)
                                                  .Select(g => g.Select(x => x.it).ToList()).ToList();
                                    // The rest is split by index into groups of 200: 1000 items
                                    // with 3 removed give groups of 200, 200, 200, 200 and 197.
                                    // Each group is posted once, and a 403 triggers one more
                                    // extraction and a resend of what remains; other failures in
                                    // this path are not logged.
                                    foreach (var alt in iki)
                                    {
                                        // chunk is reassigned to the group so the counters and
                                        // removals below refer to that group.
                                        chunk = alt; jsonContent = JsonConvert.SerializeObject(new { items = chunk }, Formatting.Indented);
                                        var respAlt = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);
                                        if (respAlt.IsSuccess) { var bReq = !string.IsNullOrWhiteSpace(respAlt.BatchRequestId) ? respAlt.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N")); ctr.ChunksSent++; ctr.ItemsSent += chunk.Count; await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq); if (batchIdToplayici!=null) batchIdToplayici.Add(bReq); }
                                        else if (respAlt.StatusCode == 403) { var bads2 = await DebugAndExtractBadProductsAsync(chunk, productValidation, apiKey, apiSecretKey, magazaAdi, tedarikci); foreach (var b2 in bads2) chunk.Remove(b2);
                                            if (chunk.Count > 0) { jsonContent = JsonConvert.SerializeObject(new { items = chunk }, Formatting.Indented); var respAlt2 = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey); if (respAlt2.IsSuccess) { var bReq = !string.IsNullOrWhiteSpace(respAlt2.BatchRequestId) ? respAlt2.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N")); ctr.ChunksSent++; ctr.ItemsSent += chunk.Count; await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq); if (batchIdToplayici!=null) batchIdToplayici.Add(bReq); } }
                                        }
                                        // A random pause of 250 to 799 ms follows every group,
                                        // whether it succeeded or not.
                                        await Task.Delay(new Random().Next(250, 800));
                                    }
                                }
                                else
                                {
                                    // A failure with any other status logs the code and at most
                                    // the first 2000 characters of the body, and the chunk is not
                                    // retried.
                                    UIThreadHelper.AppendTextSafe(rtbTyLog, $"[ERR][TY] Chunk hata: {respChunk.StatusCode} body:{(respChunk.Body==null?"":respChunk.Body.Substring(0, Math.Min(2000, respChunk.Body.Length)))}\n");
                                }
                            }
                            // The first 1000 buffered items are dropped whatever the outcome, so
                            // items of a failed chunk are neither resent nor returned.
                            batchProductList.RemoveRange(0, 1000);
                        }
                        // What is left, under 1000 items, goes out in one request; for most pages
                        // this is the whole buffer.
                        if (batchProductList.Count > 0)
                        {
                            ctr.ItemsBuffered += batchProductList.Count;
                            string productValidation = "https://apigw.trendyol.com/integration/product/sellers/" + magazaId + "/v2/products";
                            string jsonContent = JsonConvert.SerializeObject(new { items = batchProductList }, Formatting.Indented);
                            // The raw request and response are echoed to the log only in
                            // single-product mode.
                            if (tekMod)
                            {
                                UIThreadHelper.AppendTextSafe(rtbTyLog, "[HAM İSTEK] POST " + productValidation + "\n" + jsonContent + "\n[HAM-SON]\n");
                            }
                            var respChunk = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);
                            if (tekMod)
                            {
                                UIThreadHelper.AppendTextSafe(rtbTyLog, "[HAM YANIT] HTTP " + respChunk.StatusCode + "\n" + (respChunk.Body ?? "(boş)") + "\n[HAM-SON]\n");
                            }

                            // A 401 on the remainder aborts the call just as it does for a full
                            // chunk.
                            if (respChunk.StatusCode == 401)
                            {
                                UIThreadHelper.AppendTextSafe(rtbTyLog, $"[HATA][TY] {magazaAdi} mağazası için API Kimlik Doğrulama Hatası (401)! Lütfen API Key ve Secret Key bilgilerinizi kontrol edin. Bu mağaza için işlem iptal ediliyor.\n");
                                return "";
                            }

                            // A 403 here gets the same single resend after 3000 ms as a full chunk
                            // does.
                            if (!respChunk.IsSuccess && respChunk.StatusCode == 403)
                            {
                                await Task.Delay(3000);
                                respChunk = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);
                            }

                            if (respChunk.IsSuccess)
                            {
                                var bReq = !string.IsNullOrWhiteSpace(respChunk.BatchRequestId) ? respChunk.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N"));
                                ctr.ChunksSent++;
                                ctr.ItemsSent += batchProductList.Count;
                                UIThreadHelper.AppendTextSafe(rtbTyLog, $"[OK][TY] {magazaAdi}/{tedarikci} → chunk size: {batchProductList.Count}, batch: {batchNumber}, requestId: {bReq}\n");
                                await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq);
                                if (batchIdToplayici != null) batchIdToplayici.Add(bReq);
                            }
                            else
                            {
                                if (respChunk.StatusCode == 403)
                                {
                                    UIThreadHelper.AppendTextSafe(rtbTyLog, $"[WARN][TY] {magazaAdi}/{tedarikci} → final batch {batchProductList.Count} 403 aldı. Ayıklama başlatılıyor...\n");
                                    // Here the bad items are removed from the page buffer itself,
                                    // so they are also left out of productList.
                                    var bads = await DebugAndExtractBadProductsAsync(batchProductList, productValidation, apiKey, apiSecretKey, magazaAdi, tedarikci);
                                    foreach (var bad in bads) batchProductList.Remove(bad);

                                    // Kalan ürünler küçük paketler hâlinde yeniden gönderilir
                                    var iki = batchProductList.Select((it, idx) => new { it, idx })
                                                  .GroupBy(x => x.idx / 200)
                                                  .Select(g => g.Select(x => x.it).ToList()).ToList();
                                    // Each group is a new list, so items dropped from a group
                                    // after a second 403 still remain in the buffer and reach
                                    // productList.
                                    foreach (var alt in iki)
                                    {
                                        jsonContent = JsonConvert.SerializeObject(new { items = alt }, Formatting.Indented);
                                        var respAlt = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey);
                                        if (respAlt.IsSuccess) { var bReq = !string.IsNullOrWhiteSpace(respAlt.BatchRequestId) ? respAlt.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N")); ctr.ChunksSent++; ctr.ItemsSent += alt.Count; await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq); if (batchIdToplayici!=null) batchIdToplayici.Add(bReq); }
                                        else if (respAlt.StatusCode == 403) { var bads2 = await DebugAndExtractBadProductsAsync(alt, productValidation, apiKey, apiSecretKey, magazaAdi, tedarikci); foreach (var b2 in bads2) alt.Remove(b2);
                                            if (alt.Count > 0) { jsonContent = JsonConvert.SerializeObject(new { items = alt }, Formatting.Indented); var respAlt2 = await TrySendJsonToTrendyolAsync(productValidation, jsonContent, apiKey, apiSecretKey); if (respAlt2.IsSuccess) { var bReq = !string.IsNullOrWhiteSpace(respAlt2.BatchRequestId) ? respAlt2.BatchRequestId : ("ok-" + Guid.NewGuid().ToString("N")); ctr.ChunksSent++; ctr.ItemsSent += alt.Count; await SaveBatchRequestIdToDbAsync(magazaId, magazaAdi, tedarikci, bReq); if (batchIdToplayici!=null) batchIdToplayici.Add(bReq); } }
                                        }
                                        // The same random pause follows every group.
                                        await Task.Delay(new Random().Next(250, 800));
                                    }
                                }
                                else
                                {
                                    // A failure with any other status is only logged, and the
                                    // buffer is still appended below.
                                    UIThreadHelper.AppendTextSafe(rtbTyLog, $"[ERR][TY] Final batch hata: {respChunk.StatusCode} body:{(respChunk.Body==null?"":respChunk.Body.Substring(0, Math.Min(2000, respChunk.Body.Length)))}\n");
                                }
                            }
                            // Whatever remains in the buffer, sent or not, is appended to the
                            // returned list; items from 1000-item chunks were removed earlier and
                            // never appear there.
                            productList.AddRange(batchProductList);
                        }
                    }
                }
            }

            // Sonuç JSON: son paketlerdeki ürünler
            var jsonOut = JsonConvert.SerializeObject(new { items = productList }, Formatting.Indented);
            // The stopwatch stops after the result is serialized, so serialization counts toward
            // the reported time.
            swAll.Stop();

            // ItemsBuffered minus ItemsSent is the number of items buffered but not confirmed, and
            // a row that raised several skip counters appears under each of them.
            UIThreadHelper.AppendTextSafe(rtbTyLog,
                $"[ÖZET][TY] {magazaAdi}/{tedarikci}{Environment.NewLine}" +
                $"  İşlenen batch sayısı: {ctr.Batches}{Environment.NewLine}" +
                $"  Buffer’a eklenen toplam item: {ctr.ItemsBuffered}{Environment.NewLine}" +
                $"  Gönderilen chunk sayısı: {ctr.ChunksSent}{Environment.NewLine}" +
                $"  Toplam gönderilen item: {ctr.ItemsSent}{Environment.NewLine}" +
                $"  Skip (fiyat 0): {ctr.SkipPriceZero}{Environment.NewLine}" +
                $"  Skip (stok 0): {ctr.SkipStockZero}{Environment.NewLine}" +
                $"  Skip (resim yok): {ctr.SkipNoImages}{Environment.NewLine}" +
                $"  Skip (resim https değil): {ctr.SkipImageNotHttps}{Environment.NewLine}" +
                $"  Skip (marka yok): {ctr.SkipNoBrand}{Environment.NewLine}" +
                $"  Skip (kategori yok): {ctr.SkipNoCategory}{Environment.NewLine}" +
                $"  Skip (productMainId>40): {ctr.SkipLenProductMainId40}{Environment.NewLine}" +
                $"  Skip (barcode>40): {ctr.SkipLenBarcode40}{Environment.NewLine}" +
                $"  Skip (stockCode>100): {ctr.SkipLenStockCode100}{Environment.NewLine}" +
                $"  Skip (title>100): {ctr.SkipLenTitle100}{Environment.NewLine}" +
                $"  Skip (desc>30000): {ctr.SkipLenDesc30000}{Environment.NewLine}" +
                $"  Skip (varyant margin yok): {ctr.SkipVariantNoMargin}{Environment.NewLine}" +
                $"  Toplam süre: {swAll.Elapsed}{Environment.NewLine}");

            // The result is the indented JSON of productList wrapped as an object with an items
            // array.
            return jsonOut;
        }
    }
}
