/*
 * Reads one supplier's products from the local SQLite product table in pages of 1000 rows and
 * turns each one into a Pazarama product-create payload. Rows are skipped when they are
 * blacklisted, have no stock, have a bad price or image, or lack a margin rule or a brand or
 * category mapping. Variant products become one payload per mapped variant barcode, and plain
 * products become one payload each. Accepted payloads are posted in chunks of 200, with token
 * refresh, limited retries and parsing of the response. Batch ids are collected for the caller,
 * and a summary is logged at the end. In single-product mode, every skip reason, the raw request
 * and the raw response are also written to the log box.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Nothing is returned: all results go to the log box and, if given, to batchIdToplayici.
        /// That list collects Pazarama batch request ids, plus the literal marker "KABUL" once when
        /// a response carries no batch id but is treated as accepted. Passing tekUrunKodu narrows
        /// the query to that one product code and turns on detailed reason logging.
        /// </summary>
        private async Task SendPazaramaProductsForTedarikciAsync(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, string tekUrunKodu = null, List<string> batchIdToplayici = null, RichTextBox logKutusu = null)
        {
            // Tüm loglar seçili mağaza/checkbox'a bakılmadan aktif zincirin log kutusuna (arayüz akışı).
            RichTextBox rtbPzLog = logKutusu ?? richTextBox1;
            // Single-product mode is set by any non-blank tekUrunKodu. It controls whether skip
            // reasons, field checks and raw HTTP traffic are logged. Bulk runs stay quiet about
            // individual rows.
            bool tekMod = !string.IsNullOrWhiteSpace(tekUrunKodu);
            // In bulk mode this does nothing, so every "continue" below that calls it skips the
            // row silently.
            Action<string> tekNeden = neden => { if (tekMod) UIThreadHelper.AppendTextSafe(rtbPzLog, "[NEDEN][PZ] " + neden + "\n"); };
            // All five values are needed before any network or database work: the store values
            // form the database key, and the two API credentials are needed for the token.
            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
            {
                UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ] Eksik mağaza/tedarikçi bilgisi.\n");
                return;
            }

            // Token tazele
            try { await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey); }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ] Token alınamadı: " + ex.Message + "\n");
                return;
            }

            // WAL journal mode and a 15-second busy timeout let this reader share the database
            // file with other writers without failing at once on a lock.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            // Remembers which "marka|..." or "kategori|..." keys have already been reported. With
            // many products under one broken mapping, the bulk log then shows one line instead of
            // one per product.
            HashSet<string> pzGecersizUyarilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Geçersiz eşleştirme uyarısı toplu modda her anahtar için yalnız bir kez yazılır.
            Action<string, string> pzGecersizUyar = (anahtar, mesaj) =>
            {
                // Single-product mode already reports the same message through tekNeden, so this
                // warning would only repeat it.
                if (tekMod)
                    return;
                // HashSet.Add returns false for a key seen before, which is what suppresses the
                // repeat. Keys are compared ignoring case.
                if (pzGecersizUyarilan.Add(anahtar))
                    UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ][ATLANDI] " + magazaAdi + "/" + tedarikci + " → " + mesaj + "\n");
            };
            // Blacklisted codes for this platform, store and supplier are loaded once per run.
            // They are trimmed and compared ignoring case, and they are checked against both
            // parent product codes and variant barcodes.
            HashSet<string> yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string klConnStr = "Data Source=kara_liste.sqlite;Version=3;";
            using (var klConn = new SQLiteConnection(klConnStr))
            {
                await klConn.OpenAsync();
                using (var klCmd = klConn.CreateCommand())
                {
                    // The blacklist lives in its own database file. It is filtered by the fixed
                    // platform name "Pazarama" plus the same store key and supplier used for the
                    // product query.
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@p", "Pazarama");
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string yk = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(yk))
                                yasakliKodlar.Add(yk.Trim());
                        }
                    }
                }
            }
            // Rows are read in pages of this size, and the connection is reopened for each page.
            // Example with 2500 matching rows: the offsets are 0, 1000 and 2000, and the third
            // page returns 500 rows, which ends the loop.
            int batchSize = 1000; // bellek/CPU denge
            int offset = 0;
            bool hasMore = true;
            // sentCount and chunkSent count chunks the HTTP call reported as sent, even when the
            // response body shows a rejection. chunkErr counts chunks that failed every attempt,
            // and bufferedCount counts payloads built before chunking.
            int sentCount = 0;
            int bufferedCount = 0;
            int chunkSent = 0;
            int chunkErr = 0;
            var swAll = Stopwatch.StartNew();

            // Each pass reads one page, builds payloads for it, and posts them. Payloads never
            // cross pages, so chunks of 200 are cut from each page's list alone.
            while (hasMore)
            {
                var batchProducts = new List<object>();
                int rowCount = 0;

                using (var connLocal = new SQLiteConnection(connStr))
                {
                    await connLocal.OpenAsync();

                    // With a single product code the filter is added as a parameter, so the same
                    // paging query returns at most the rows for that code.
                    string filterSql = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                    // ORDER BY rowid keeps LIMIT/OFFSET paging stable between passes. The batch
                    // size and offset are integers built here, so only the supplier and product
                    // code need parameters.
                    string sqlBatch = @"
SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, piyasa_fiyati, aciklama, kdv_orani
FROM urun_tablosu
WHERE kaynak_adi = @kaynak" + filterSql + @"
ORDER BY rowid
LIMIT " + batchSize + " OFFSET " + offset;

                    // The critical stock threshold is read per page, for this store and trimmed
                    // supplier. A value of 0 or less turns the threshold check off, and only the
                    // zero-stock check then applies.
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(connLocal, "Pazarama", magazaForDb, tedarikci?.Trim() ?? string.Empty);

                    using (var cmdBatch = new SQLiteCommand(sqlBatch, connLocal))
                    {
                        cmdBatch.Parameters.AddWithValue("@kaynak", tedarikci);
                        if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                            cmdBatch.Parameters.AddWithValue("@tekKod", tekUrunKodu);
                        using (var rdr = await cmdBatch.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                // Every row read counts toward rowCount, skipped or not. This lets
                                // the paging test below tell a full page from the last one.
                                rowCount++;

                                string urunKodu = (rdr["urun_kodu"] != null ? rdr["urun_kodu"].ToString() : "").Trim();
                                // The blacklist is checked on the raw trimmed code, before any
                                // prefix, suffix or random barcode is applied.
                                if (yasakliKodlar.Contains(urunKodu)) { tekNeden("Ürün bu mağazada kara listede."); continue; }
                                string urunAdi = (rdr["urun_adi"] != null ? rdr["urun_adi"].ToString() : "").Trim();
                                // The word rule is applied before the length checks, so a name it
                                // shortens below 3 characters is skipped.
                                urunAdi = Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali.Uygula(
                                    "Pazarama",
                                    magazaForDb,
                                    tedarikci?.Trim() ?? string.Empty,
                                    urunAdi,
                                    urunKodu);
                                string kategoriYolu = (rdr["kategori_yolu"] != null ? rdr["kategori_yolu"].ToString() : "").Trim();
                                string aciklama = (rdr["aciklama"] != null ? rdr["aciklama"].ToString() : "").Trim();

                                // Names with fewer than 3 characters after trimming are not sent.
                                // Longer names are cut to 100 characters.
                                if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Length < 3) { tekNeden("Ürün adı boş ya da 3 karakterden kısa."); continue; }
                                if (urunAdi.Length > 100) urunAdi = urunAdi.Substring(0, 100);
                                string displayName = urunAdi;
                                if (displayName.Length > 250) displayName = displayName.Substring(0, 250);
                                // The description is cut to 500 characters. An empty description
                                // is still sent, and the single-mode field check below reports it.
                                if (!string.IsNullOrEmpty(aciklama) && aciklama.Length > 500) aciklama = aciklama.Substring(0, 500);

                                int stok = 0;
                                // A stock value that fails to parse leaves stok at 0, so the
                                // zero-stock check below skips the row.
                                int.TryParse(rdr["stok"] != null ? rdr["stok"].ToString() : "0", out stok);
                                // The threshold is inclusive: with kritikStok 5, a stock of 5 is
                                // skipped and a stock of 6 is sent.
                                if (kritikStok > 0 && stok <= kritikStok) { tekNeden("Stok kritik eşiğin altında (stok=" + stok + ", eşik=" + kritikStok + ")."); continue; }
                                if (stok <= 0) { tekNeden("Ürün stoğu 0."); continue; }

                                int desi = 1;
                                // A desi that is missing, cannot be parsed, or is not positive
                                // becomes 1.
                                int.TryParse(rdr["desi"] != null ? rdr["desi"].ToString() : "1", out desi);
                                if (desi <= 0) desi = 1;

                                decimal salePrice = 0, listPrice = 0;
                                // Prices are parsed with the invariant culture, so the decimal
                                // separator is '.'. A value that fails to parse stays 0 and is
                                // caught by the price check for the sale price.
                                decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out salePrice);
                                decimal.TryParse(rdr["piyasa_fiyati"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out listPrice);
                                if (salePrice <= 0) { tekNeden("Ürünün fiyatı 0."); continue; }
                                // The list price may never be below the sale price. Example: sale
                                // 150 with list 120 sends list 150. The same clamp is applied
                                // again after the margin adjustment.
                                if (listPrice < salePrice) listPrice = salePrice;

                                int vatRate = 20; // default KDV
                                // A KDV value that is missing or cannot be parsed falls back to
                                // 20.
                                if (!int.TryParse(rdr["kdv_orani"]?.ToString(), out vatRate)) vatRate = 20;

                                // Marka bilgisini al
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(connLocal, tedarikci, urunKodu);

                                // Kâr Oranları (kategori → marka → fiyat aralığı tipi).
                                decimal basePriceForMargin = salePrice;
                                // Margin rules are tried in a fixed order: category path, then
                                // brand, then the "Aralıklı" range type, then the "Sabit" fixed
                                // type. The first rule that returns a price wins, and the row is
                                // skipped only when all four return null.
                                decimal? adjustedPrice = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "kategori", kategoriYolu, basePriceForMargin);
                                if (adjustedPrice == null)
                                    adjustedPrice = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "marka", urunMarka, basePriceForMargin);
                                if (adjustedPrice == null)
                                    adjustedPrice = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "tip", "Aralıklı", basePriceForMargin);
                                if (adjustedPrice == null)
                                    adjustedPrice = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "tip", "Sabit", basePriceForMargin);
                                if (adjustedPrice == null) { tekNeden("Kâr oranı zinciri eşleşmedi (kategori → marka → tip): bu ürünü kapsayan kayıt yok (Kâr Oranları ekranı)."); continue; }
                                salePrice = adjustedPrice.Value;
                                // Example: a base price of 100 adjusted to 130 with a list price
                                // of 120 sends a list price of 130.
                                if (listPrice < salePrice) listPrice = salePrice;

                                // Kod Değiştir ve Barkod Değiştir ayarı
                                KodDegistirAyar kodAyar = await GetPazaramaKodDegistirAyarAsync(connLocal, magazaForDb, tedarikci);
                                // A configured random-barcode type takes precedence over prefix
                                // and suffix. When both are set, only the random or stored barcode
                                // is used for the parent code.
                                bool pzRandomApiKullan = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                bool hasOnKod = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                bool hasArkaKod = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);

                                // Barkod prefix/suffix uygulama
                                string baseCode = urunKodu;
                                if (pzRandomApiKullan)
                                {
                                    // A stored new code is looked up first. Only when none exists
                                    // does the random barcode service create one, with false
                                    // marking a parent product rather than a variant. If both come
                                    // back blank, the original code is kept.
                                    string barkod = await GetPazaramaYeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                                    if (string.IsNullOrWhiteSpace(barkod))
                                        barkod = Services.RastgeleBarkodServisi.EksikseUret("Pazarama", magazaForDb, tedarikci, urunKodu, false);
                                    baseCode = string.IsNullOrWhiteSpace(barkod) ? urunKodu : barkod.Trim();
                                }
                                else if (hasOnKod || hasArkaKod)
                                {
                                    // Example: prefix "AB", suffix "-X" and code "123" give
                                    // "AB123-X". A blank prefix or suffix adds nothing.
                                    baseCode = (hasOnKod ? kodAyar.OnKod : "")
                                             + urunKodu
                                             + (hasArkaKod ? kodAyar.ArkaKod : "");
                                }
                                if (baseCode.Length > 500) baseCode = baseCode.Substring(0, 500);

                                // The parent's final code becomes the group code of every variant
                                // payload, which is how they are tied together. Plain products
                                // send an empty group code instead.
                                string groupCode = baseCode;

                                var images = await GetProductImagesAsync(connLocal, tedarikci, urunKodu);
                                // At least one image is required. Because the images are fetched
                                // by the original product code, variants share the parent's image
                                // list.
                                if (images == null || images.Count == 0) { tekNeden("Ürünün hiç görseli yok."); continue; }
                                // https kontrolü
                                bool allHttps = true;
                                for (int i = 0; i < images.Count; i++)
                                    if (!images[i].StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { allHttps = false; break; }
                                if (!allHttps) { tekNeden("Görsellerden en az biri https değil."); continue; }

                                var imageObjs = new List<object>();
                                for (int i = 0; i < images.Count; i++)
                                    imageObjs.Add(new { imageurl = images[i] });

                                // Marka GUID'i bul
                                string brandGuid = await GetPazaryeriMarkaIdAsync(connLocal, "Pazarama", magazaForDb, tedarikci, urunMarka);
                                // The brand mapping must exist and must parse as a non-empty Guid.
                                // A missing mapping is only reported in single mode. An invalid
                                // one is also reported once per brand in bulk mode.
                                if (string.IsNullOrWhiteSpace(brandGuid)) { tekNeden("Marka eşleştirmesi yok (Pazarama marka id bulunamadı — Marka Eşleştirme ekranı)."); continue; }
                                brandGuid = brandGuid.Trim();
                                {
                                    // Geçerli bir Guid olmayan marka kimliği gönderilmez.
                                    if (!Guid.TryParse(brandGuid, out Guid brandGuidCheck) || brandGuidCheck == Guid.Empty)
                                    {
                                        string m = "'" + urunMarka + "' markasının Pazarama eşleştirmesi geçersiz (kayıtlı değer: '" + brandGuid + "', Pazarama marka kimliği olmalı). Bu markanın ürünleri gönderilmedi — Marka Eşleştirme ekranında yeniden eşleştirin.";
                                        tekNeden(m);
                                        pzGecersizUyar("marka|" + urunMarka, m);
                                        continue;
                                    }
                                }

                                // Kategori GUID ve attributes
                                var catTuple = await GetPazaryeriKategoriIdAsync(connLocal, "Pazarama", magazaForDb, tedarikci, kategoriYolu);
                                // Item1 is the Pazarama category id that goes into the payload.
                                // Item2 is the category code used to look up the category's
                                // attribute list.
                                string categoryGuid = catTuple.Item1;
                                string categoryGuidCode = catTuple.Item2;
                                if (string.IsNullOrWhiteSpace(categoryGuid)) { tekNeden("Kategori eşleştirmesi yok: '" + kategoriYolu + "'."); continue; }
                                categoryGuid = categoryGuid.Trim();
                                {
                                    // Same rule as for the brand: the value must parse as a
                                    // non-empty Guid. Invalid values are warned about once per
                                    // category path in bulk mode.
                                    if (!Guid.TryParse(categoryGuid, out Guid categoryGuidCheck) || categoryGuidCheck == Guid.Empty)
                                    {
                                        string m = "'" + kategoriYolu + "' kategorisinin Pazarama eşleştirmesi geçersiz (kayıtlı değer: '" + categoryGuid + "', Pazarama kategori kimliği olmalı). Bu kategorinin ürünleri gönderilmedi — Kategori Eşleştirme ekranında yeniden eşleştirin.";
                                        tekNeden(m);
                                        pzGecersizUyar("kategori|" + kategoriYolu, m);
                                        continue;
                                    }
                                }

                                // These category attributes are sent as-is for plain products and
                                // are merged into each variant's own attributes below.
                                var attrs = await GetAttributesAsync(connLocal, categoryGuidCode);
                                var categoryAttributes = attrs.ToArray();

                                // Varyant Ürünler
                                var variantDetails = await GetVariantDetailsAsync(connLocal, tedarikci, urunKodu);
                                // Any variant rows for the product code switch the product to the
                                // variant path, and the parent row itself is then never sent as a
                                // plain product.
                                bool isVariant = variantDetails != null && variantDetails.Count > 0;
                                if (isVariant)
                                {
                                    // Bu mağaza+kategori için Pazarama'ya tanımlı ölçü/özellik barkodları (varyant_eslestirme).
                                    // BARKOD TEMELLİ eşleştirme yapılır: kaynaktaki varyant barkodu varyant_eslestirme kayıtlarıyla
                                    //   karşılaştırılır; eşleşme bulunamazsa o varyant gönderilmez.
                                    HashSet<string> mappedBarcodes = await GetMappedVariantBarcodesAsync(connLocal, "Pazarama", magazaForDb, tedarikci, kategoriYolu);
                                    // Without any barcode mappings for this store, supplier and
                                    // category path, no variant of any product in that category
                                    // can be sent.
                                    if (mappedBarcodes == null || mappedBarcodes.Count == 0)
                                    {
                                        tekNeden("Bu mağaza+kategori için varyant_eslestirme'de hiç kayıt yok (kategori: " + kategoriYolu + ") — varyantlı ürünler gönderilemez.");
                                        continue;
                                    }
                                    var filteredVariants = new List<object>();
                                    for (int vi = 0; vi < variantDetails.Count; vi++)
                                    {
                                        // Only variants whose source barcode appears in the mapped
                                        // set are kept. An empty barcode never matches.
                                        string vBc = KayittanBarkod(variantDetails[vi]);
                                        if (!string.IsNullOrWhiteSpace(vBc) && mappedBarcodes.Contains(vBc))
                                            filteredVariants.Add(variantDetails[vi]);
                                    }

                                    if (filteredVariants.Count == 0)
                                    {
                                        tekNeden("Ürünün varyantlarından HİÇBİRİ varyant_eslestirme'de eşleşmemiş — varyantlı ürün gönderilmez (Varyant Eşleştirme ekranı).");
                                        continue;
                                    }

                                    for (int v = 0; v < filteredVariants.Count; v++)
                                    {
                                        string originalVariantBarcode = KayittanBarkod(filteredVariants[v]);
                                        // The blacklist is checked against the source variant
                                        // barcode, before any barcode change is applied to it.
                                        if (yasakliKodlar.Contains(originalVariantBarcode)) { tekNeden("Varyant bu mağazada kara listede: " + originalVariantBarcode); continue; }
                                        if (string.IsNullOrWhiteSpace(originalVariantBarcode)) { tekNeden("Varyant barkodu boş, atlandı."); continue; }
                                        int vStock = KayittanStok(filteredVariants[v]);
                                        // Variants are held to the same inclusive threshold,
                                        // zero-stock and positive-price rules as plain products,
                                        // using each variant's own stock and price.
                                        if (kritikStok > 0 && vStock <= kritikStok) { tekNeden("Varyant stoğu kritik eşiğin altında (stok=" + vStock + ", eşik=" + kritikStok + "): " + originalVariantBarcode); continue; }
                                        if (vStock <= 0) { tekNeden("Varyant stoğu 0: " + originalVariantBarcode); continue; }
                                        decimal vBase = KayittanFiyat(filteredVariants[v]);
                                        if (vBase <= 0) { tekNeden("Varyant fiyatı 0: " + originalVariantBarcode); continue; }

                                        // Each variant's own base price goes through the same
                                        // four-step margin chain as the parent, using the parent's
                                        // category path and brand.
                                        decimal? vAdj = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                        if (vAdj == null) vAdj = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                        if (vAdj == null) vAdj = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                        if (vAdj == null) vAdj = await GetAdjustedPriceAsync(connLocal, "Pazarama", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                        if (vAdj == null) { tekNeden("Varyant için kâr oranı eşleşmedi: " + originalVariantBarcode + " (Kâr Oranları ekranı)"); continue; }
                                        decimal vSale = vAdj.Value;
                                        // Variants have no list price of their own. The parent's
                                        // list price is used, raised to the variant sale price
                                        // when it is lower.
                                        decimal vList = listPrice;
                                        if (vList < vSale) vList = vSale;

                                        // Pazarama'ya gönderilecek barkod (API random/özel önek) — eşleşme (aşağı mapped*) asla bununla değil, originalVariantBarcode ile
                                        string variantBarcode = originalVariantBarcode;

                                        // Kod Değiştir ve Barkod Değiştir ayarı
                                        if (kodAyar != null)
                                        {
                                            // Variant barcodes change only when
                                            // VaryantBarkodDegistir equals "evet" ignoring case.
                                            // Otherwise the source barcode is sent unchanged, even
                                            // when the parent code was changed.
                                            bool pzVariantBcChange = !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) && kodAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";
                                            bool pzVariantRandomApiKullan = !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                                            bool pzVariantHasOnKod = !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                                            bool pzVariantHasArkaKod = !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
                                            if (pzVariantBcChange)
                                            {
                                                // As for the parent, a random-barcode type takes
                                                // precedence. Prefix and suffix are used only when
                                                // no type is set.
                                                if (!pzVariantRandomApiKullan && (pzVariantHasOnKod || pzVariantHasArkaKod))
                                                {
                                                    variantBarcode = (pzVariantHasOnKod ? kodAyar.OnKod : "")
                                                                   + originalVariantBarcode
                                                                   + (pzVariantHasArkaKod ? kodAyar.ArkaKod : "");
                                                }
                                                else if (pzVariantRandomApiKullan)
                                                {
                                                    // The stored or generated code is keyed by the
                                                    // source variant barcode. The true argument marks it
                                                    // as a variant, and a blank result leaves the source
                                                    // barcode in place.
                                                    string barkod = await GetPazaramaYeniUrunKoduAsync(magazaForDb, originalVariantBarcode, tedarikci);
                                                    if (string.IsNullOrWhiteSpace(barkod))
                                                        barkod = Services.RastgeleBarkodServisi.EksikseUret("Pazarama", magazaForDb, tedarikci, originalVariantBarcode, true);
                                                    if (!string.IsNullOrWhiteSpace(barkod))
                                                        variantBarcode = barkod.Trim();
                                                }
                                            }
                                        }

                                        // The 500-character cap matches the cap on the parent
                                        // code, since this value is sent as both code and
                                        // stockCode.
                                        if (variantBarcode.Length > 500) variantBarcode = variantBarcode.Substring(0, 500);

                                        // Variant attributes are looked up by the source barcode,
                                        // never by the changed one, so a barcode change does not
                                        // break the mapping.
                                        var rawVariantAttrs = await GetVariantAttributesAsync(connLocal, "Pazarama", magazaForDb, tedarikci, kategoriYolu, originalVariantBarcode);
                                        var variantAttrs = new List<object>();
                                        if (rawVariantAttrs != null)
                                        {
                                            // Ham varyant özellikleri listeye kopyalanır
                                            for (int j = 0; j < rawVariantAttrs.Count; j++)
                                                variantAttrs.Add(rawVariantAttrs[j]);
                                        }
                                        // Kategori zorunlu özelliklerinden varyant özelliklerinde aynı attributeId ile
                                        // bulunmayanları varyant özelliklerine EKLE (REPLACE değil).
                                        if (categoryAttributes != null)
                                        {
                                            for (int j = 0; j < categoryAttributes.Length; j++)
                                            {
                                                var attr = categoryAttributes[j];
                                                string attrId = null;
                                                // Attribute objects are read dynamically. An object
                                                // without a readable attributeId is left out of the
                                                // merge rather than ending the product.
                                                try { attrId = (string)((dynamic)attr).attributeId; }
                                                catch { attrId = null; }
                                                if (string.IsNullOrWhiteSpace(attrId))
                                                    continue;

                                                bool mevcut = false;
                                                if (rawVariantAttrs != null)
                                                {
                                                    for (int k = 0; k < rawVariantAttrs.Count; k++)
                                                    {
                                                        string varyantAttrId = null;
                                                        try { varyantAttrId = (string)((dynamic)rawVariantAttrs[k]).attributeId; }
                                                        catch { varyantAttrId = null; }
                                                        // Example: a variant with attribute A, and a
                                                        // category with A and B, gives A taken from the
                                                        // variant plus B taken from the category. The
                                                        // variant's value wins for any id it already has,
                                                        // and the comparison is ordinal and case-sensitive.
                                                        if (varyantAttrId == attrId) { mevcut = true; break; }
                                                    }
                                                }
                                                if (!mevcut)
                                                    variantAttrs.Add(attr);
                                            }
                                        }
                                        var variantAttrsArr = variantAttrs.ToArray();

                                        // Each kept variant becomes its own product with its own
                                        // code, stock and prices. Name, description, images,
                                        // brand, category and desi come from the parent, and
                                        // groupCode links the variants together.
                                        var variantObject = new
                                        {
                                            code = variantBarcode,
                                            name = urunAdi,
                                            displayName = displayName,
                                            description = aciklama,
                                            groupCode = groupCode,
                                            brandId = brandGuid,
                                            desi = desi,
                                            stockCount = vStock,
                                            stockCode = variantBarcode,
                                            currencyType = "TRY",
                                            listPrice = vList,
                                            salePrice = vSale,
                                            vatRate = vatRate,
                                            images = imageObjs.ToArray(),
                                            categoryId = categoryGuid,
                                            attributes = variantAttrsArr
                                        };

                                        batchProducts.Add(variantObject);
                                    }
                                }
                                else
                                {
                                    // Tekil ürün
                                    var singleProduct = new
                                    {
                                        code = baseCode,
                                        name = urunAdi,
                                        displayName = displayName,
                                        description = aciklama,
                                        groupCode = "",
                                        brandId = brandGuid,
                                        desi = desi,
                                        stockCount = stok,
                                        stockCode = baseCode,
                                        currencyType = "TRY",
                                        listPrice = listPrice,
                                        salePrice = salePrice,
                                        vatRate = vatRate,
                                        images = imageObjs.ToArray(),
                                        categoryId = categoryGuid,
                                        attributes = categoryAttributes
                                    };
                                    batchProducts.Add(singleProduct);
                                }
                            }
                        }
                    }
                }

                // Only the first page of a single-product run can tell that the code did not exist
                // at all. Later empty pages just end the paging.
                if (tekMod && offset == 0 && rowCount == 0)
                    tekNeden("Ürün satırı bulunamadı: urun_tablosu içinde kaynak_adi='" + tedarikci + "' ve urun_kodu='" + tekUrunKodu + "' eşleşmedi.");

                // A short page means the table is exhausted. If the row count is an exact multiple
                // of 1000, one more query returns 0 rows and ends the loop then.
                if (rowCount < batchSize) hasMore = false;
                else offset += batchSize;

                // A page whose rows were all skipped posts nothing. On the last page, hasMore is
                // already false, so this also ends the loop.
                if (batchProducts.Count == 0) continue;

                bufferedCount += batchProducts.Count;

                // Ardışık toplu gönderimlerde 429 oranını azaltmak için paketler arasında bekleme yapar.
                var chunks = SplitList(batchProducts, 200);
                // Each chunk gets a fresh token. A failure here stops the whole run at once,
                // without writing the summary. After each chunk, success or failure, a fixed
                // 15-second pause follows before the next chunk.
                for (int ci = 0; ci < chunks.Count; ci++)
                {
                    try { await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey); }
                    catch (Exception exToken)
                    {
                        UIThreadHelper.AppendTextSafe(rtbPzLog, "[ERR][PZ] " + magazaAdi + "/" + tedarikci + " → Token yenilenemedi: " + exToken.Message + "\n");
                        return;
                    }

                    var requestObj = new { products = chunks[ci] };
                    // The JSON is serialized once per chunk and reused for every retry. The
                    // indented form is also what appears in the single-mode raw request log.
                    string requestJson = JsonConvert.SerializeObject(requestObj, Formatting.Indented);
                    // Ham istek ve alan kontrolü yalnız tek ürün modunda log kutusuna yazılır.
                    if (tekMod)
                    {
                        // In single mode each payload is turned back into a JObject and checked
                        // field by field. Problems are only logged: the request is sent whatever
                        // the check finds.
                        var productForJsonCheck = chunks[ci];
                        foreach (var p in productForJsonCheck)
                        {
                            JObject pObj;
                            try { pObj = JObject.FromObject(p); } catch { continue; }
                            string pCode = pObj["code"]?.ToString() ?? "(kod yok)";
                            var eksikler = new List<string>();
                            Func<string, string> gTxt = alan => pObj[alan]?.ToString();
                            // An id field counts as valid only when it parses as a Guid that is
                            // not empty, the same rule used earlier for the brand and category.
                            Func<string, bool> gId = alan => { string raw = gTxt(alan); Guid parsed; return !string.IsNullOrWhiteSpace(raw) && Guid.TryParse(raw, out parsed) && parsed != Guid.Empty; };
                            if (string.IsNullOrWhiteSpace(gTxt("name"))) eksikler.Add("Name (ürün adı) boş");
                            else if (gTxt("name").Length > 100) eksikler.Add("Name 100 karakteri aşıyor");
                            if (string.IsNullOrWhiteSpace(gTxt("displayName"))) eksikler.Add("DisplayName boş");
                            if (string.IsNullOrWhiteSpace(gTxt("description"))) eksikler.Add("Description (açıklama) boş");
                            if (!gId("brandId")) eksikler.Add("BrandId geçersiz/boş — Marka Eşleştirme ekranında bu markanın Pazarama karşılığı yok");
                            if (!gId("categoryId")) eksikler.Add("CategoryId geçersiz/boş — Kategori Eşleştirme ekranında bu kategorinin Pazarama karşılığı yok");
                            if (string.IsNullOrWhiteSpace(gTxt("code"))) eksikler.Add("Code (barkod) boş");
                            if (string.IsNullOrWhiteSpace(gTxt("stockCode"))) eksikler.Add("StockCode boş");
                            int sayisal;
                            if (!int.TryParse(gTxt("desi"), out sayisal) || sayisal <= 0) eksikler.Add("Desi 0/geçersiz");
                            if (!int.TryParse(gTxt("stockCount"), out sayisal) || sayisal <= 0) eksikler.Add("StockCount 0/geçersiz");
                            decimal ondalik;
                            if (!decimal.TryParse(gTxt("salePrice"), NumberStyles.Any, CultureInfo.InvariantCulture, out ondalik) || ondalik <= 0) eksikler.Add("SalePrice 0/geçersiz");
                            if (!decimal.TryParse(gTxt("listPrice"), NumberStyles.Any, CultureInfo.InvariantCulture, out ondalik) || ondalik <= 0) eksikler.Add("ListPrice 0/geçersiz");
                            var images = pObj["images"] as JArray;
                            if (images == null || images.Count == 0) eksikler.Add("Images boş — en az bir görsel zorunlu");
                            else if (images.Any(g => string.IsNullOrWhiteSpace((g["imageurl"] ?? g["imageUrl"])?.ToString()))) eksikler.Add("Images içinde boş imageurl var");
                            var attributes = pObj["attributes"] as JArray;
                            if (attributes == null || attributes.Count == 0)
                                eksikler.Add("Attributes boş — Pazarama bu kategoride özellik zorunlu tutuyorsa ürün reddedilir (Varyant/Özellik Eşleştirme ekranı)");
                            else if (attributes.Any(a =>
                            {
                                Guid attrId, valueId;
                                // Every attribute needs both attributeId and attributeValueId as
                                // non-empty Guids, or the whole attribute list is reported as
                                // invalid.
                                bool attrIdOk = Guid.TryParse(a["attributeId"]?.ToString(), out attrId) && attrId != Guid.Empty;
                                bool valOk = Guid.TryParse(a["attributeValueId"]?.ToString(), out valueId) && valueId != Guid.Empty;
                                return !attrIdOk || !valOk;
                            })) eksikler.Add("Attributes içinde geçersiz attributeId/attributeValueId var");
                            if (eksikler.Count == 0)
                                UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ][KONTROL] " + pCode + " → ürün bilgileri eksiksiz.\n");
                            else
                                foreach (var eksik in eksikler)
                                {
                                    UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ][KONTROL] " + pCode + " → EKSİK: " + eksik + "\n");
                                    tekNeden("Pazarama zorunlu alan sorunu: " + eksik);
                                }
                        }
                        UIThreadHelper.AppendTextSafe(rtbPzLog, "[HAM İSTEK] product/create:\n" + requestJson + "\n[HAM-SON]\n");
                    }

                    string requestJsonForChunk = requestJson;

                    bool success = false;
                    int lastStatus = 0;
                    string lastResp = null;
                    int attempt = 0;
                    // At most three attempts per chunk are made. A 401 or 403 on the first attempt
                    // gets a token refresh and one retry. A 429 gets backoff retries on attempts 0
                    // and 1. Any other failure ends the loop at once.
                    while (attempt < 3)
                    {
                        // The tuple gives whether the HTTP call counts as sent, the status code,
                        // and the raw response body. Only the last attempt's status and body are
                        // kept for error reporting.
                        var (partSent, partStatus, partResp) = await TrySendCreateProductsToPazaramaAsync(apiKey, apiSecretKey, requestJsonForChunk);
                        lastStatus = partStatus;
                        lastResp = partResp;
                        if (tekMod)
                            UIThreadHelper.AppendTextSafe(rtbPzLog, "[HAM YANIT] HTTP " + partStatus + ":\n" + (partResp ?? "(boş)") + "\n[HAM-SON]\n");
                        // A sent chunk is counted as sent before its body is checked. A rejection
                        // found in the body is logged but does not change chunkSent or sentCount.
                        if (partSent)
                        {
                            success = true;
                            chunkSent++;
                            sentCount += chunks[ci].Count;

                            string pazaramaBatchId = null;
                            bool retryableNotStored = false;
                            bool storedButRejected = false;
                            string pzErrorText = null, pzUserMsg = null;
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(partResp))
                                {
                                    var jsonMsg = JObject.Parse(partResp);
                                    // The batch id comes from data.batchRequestId. A top-level
                                    // "success" of false, read only when it is a real boolean,
                                    // marks the request as received but not processed.
                                    pazaramaBatchId = jsonMsg.SelectToken("data.batchRequestId")?.ToString();
                                    var pzSucc = jsonMsg["success"];
                                    if (pzSucc != null && pzSucc.Type == JTokenType.Boolean && !pzSucc.Value<bool>()) retryableNotStored = true;
                                    pzUserMsg = jsonMsg["userMessage"]?.ToString();
                                    List<string> pzMsgAdaylari = new List<string>();
                                    JArray pzMessages = jsonMsg["messages"] as JArray;
                                    if (pzMessages != null && pzMessages.Count > 0)
                                        pzMsgAdaylari.AddRange(pzMessages.Select(m => (m?["description"] ?? m?["content"] ?? m)?.ToString()));
                                    string pzDataMsg = jsonMsg.SelectToken("data.error.message")?.ToString();
                                    if (!string.IsNullOrWhiteSpace(pzDataMsg)) pzMsgAdaylari.Add(pzDataMsg);
                                    JArray pzDataErrors = jsonMsg.SelectToken("data.error.errors") as JArray;
                                    if (pzDataErrors != null && pzDataErrors.Count > 0)
                                        pzMsgAdaylari.AddRange(pzDataErrors.Select(x => x?.ToString()));
                                    string pzMsgMessage = jsonMsg["message"]?.ToString();
                                    if (!string.IsNullOrWhiteSpace(pzMsgMessage)) pzMsgAdaylari.Add(pzMsgMessage);
                                    pzErrorText = string.Join(" | ", pzMsgAdaylari.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
                                }
                            }
                            catch { pazaramaBatchId = null; }
                            Guid parsedBatchId;
                            // A batch id that parses as the empty Guid is treated as missing.
                            if (Guid.TryParse(pazaramaBatchId, out parsedBatchId) && parsedBatchId == Guid.Empty)
                                pazaramaBatchId = null;

                            // success=false → Pazarama isteği aldı ama ürünü işleme almadı.
                            // batchRequestId dönmediyse yanıt ayrıca incelenir.
                            if (!retryableNotStored && string.IsNullOrWhiteSpace(pazaramaBatchId))
                                storedButRejected = true;

                            // Only real batch ids are collected here. Responses without one may
                            // add the "KABUL" marker instead.
                            if (batchIdToplayici != null && !string.IsNullOrWhiteSpace(pazaramaBatchId))
                                batchIdToplayici.Add(pazaramaBatchId);

                            if (retryableNotStored)
                            {
                                UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ][RET] " + magazaAdi + "/" + tedarikci + " → Pazarama isteği HTTP " + partStatus + " ile aldı ama ürünü İŞLEME ALMADI (success=false, batch oluşmadı)." + (string.IsNullOrWhiteSpace(pzErrorText) ? " Yanıtta açıklama yok — gelen ham yanıtı inceleyin." : " Sebep: " + pzErrorText) + "\n");
                                // In bulk mode this leaves the retry loop at once. In single mode
                                // the reason is also written to the reason log first, and the
                                // break below then ends the loop.
                                if (!tekMod) break;
                                tekNeden("Pazarama ürünü işleme almadı (success=false): " + (string.IsNullOrWhiteSpace(pzErrorText) ? "yanıtta açıklama yok, ham yanıta bakın" : pzErrorText));
                            }
                            else if (storedButRejected)
                            {
                                // Any collected error text, or a user message containing "hata"
                                // ignoring case, counts as a rejection. Otherwise the response
                                // without a batch id is logged as accepted.
                                if (!string.IsNullOrWhiteSpace(pzErrorText) || (!string.IsNullOrWhiteSpace(pzUserMsg) && pzUserMsg.IndexOf("hata", StringComparison.OrdinalIgnoreCase) >= 0))
                                {
                                    UIThreadHelper.AppendTextSafe(rtbPzLog, "[PZ][RET] " + magazaAdi + "/" + tedarikci + " → Pazarama ürünü KABUL ETMEDİ. Mesajı: \"" + (string.IsNullOrWhiteSpace(pzUserMsg) ? "yok" : pzUserMsg) + "\"" + (string.IsNullOrWhiteSpace(pzErrorText) ? "" : " | Ayrıntı: " + pzErrorText) + "\n");
                                    tekNeden("Pazarama ürünü kabul etmedi: " + (string.IsNullOrWhiteSpace(pzUserMsg) ? "" : pzUserMsg + " ") + (string.IsNullOrWhiteSpace(pzErrorText) ? "(yanıtta ayrıntı yok, ham yanıta bakın)" : pzErrorText));
                                    break;
                                }
                                UIThreadHelper.AppendTextSafe(rtbPzLog, "[OK][PZ] " + magazaAdi + "/" + tedarikci + " → Ürün kabul edildi ve onay sürecine girdi." + (string.IsNullOrWhiteSpace(pzUserMsg) ? "" : " Pazarama'nın yanıtı: \"" + pzUserMsg + "\"") + "\n");
                                // The marker is added at most once per run, however many chunks
                                // are accepted this way.
                                if (batchIdToplayici != null && !batchIdToplayici.Contains("KABUL"))
                                    batchIdToplayici.Add("KABUL");
                            }
                            else
                            {
                                UIThreadHelper.AppendTextSafe(rtbPzLog, "[OK][PZ] " + magazaAdi + "/" + tedarikci + " → chunk size: " + chunks[ci].Count + " batch=" + pazaramaBatchId + "\n");
                            }
                            // Any sent response ends the retry loop. success=false or a rejected
                            // body is never resent.
                            break;
                        }

                        // The token refresh retry is allowed only on the first attempt. If the
                        // refresh itself throws, the chunk fails with the status it already has.
                        if ((partStatus == 401 || partStatus == 403) && attempt == 0)
                        {
                            try { await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey); }
                            catch { break; }
                            await Task.Delay(500);
                            attempt++;
                            continue;
                        }

                        if (partStatus == 429 && attempt < 2)
                        {
                            // Example: attempt 0 waits 2000 ms and attempt 1 waits 4000 ms. At
                            // attempt 2 the condition fails, so the 15000 ms cap is never reached
                            // here.
                            int waitMs = 2000 * (int)Math.Pow(2, attempt);
                            if (waitMs > 15000) waitMs = 15000;
                            await Task.Delay(waitMs);
                            attempt++;
                            continue;
                        }
                        break;
                    }
                    // A chunk still unsent after all attempts is counted as an error. The log
                    // shows the last status, a detail string built from it, and the codes of any
                    // products the response names.
                    if (!success)
                    {
                        chunkErr++;
                        string detail = BuildPazaramaErrorDetail(lastStatus, lastResp);
                        // Yanıtta index'e göre ürün kodlarını yakala
                        var errorProductCodes = new List<string>();
                        // Each "products[N]" in the response is mapped back to the code of item N
                        // in this chunk. Indexes outside the chunk are ignored, duplicate codes
                        // are dropped, and at most 20 codes are logged.
                        foreach (Match m in Regex.Matches(lastResp ?? "", @"products\[(\d+)\]", RegexOptions.IgnoreCase))
                        {
                            if (int.TryParse(m.Groups[1].Value, out int idx) && idx >= 0 && idx < chunks[ci].Count)
                            {
                                string bad = null;
                                try { bad = JObject.FromObject(chunks[ci][idx])["code"]?.ToString(); } catch { bad = null; }
                                if (!string.IsNullOrWhiteSpace(bad) && !errorProductCodes.Contains(bad)) errorProductCodes.Add(bad);
                            }
                        }
                        UIThreadHelper.AppendTextSafe(rtbPzLog, "[ERR][PZ] " + magazaAdi + "/" + tedarikci + " → HTTP " + lastStatus + " | Pazarama yanıtı: " + detail + (errorProductCodes.Count > 0 ? " | Sorunlu ürün kodları: " + string.Join(", ", errorProductCodes.Take(20)) : "") + "\n");
                    }

                    // Batch'ler arasında Pazarama'ya nefes
                    await Task.Delay(15000);
                }
            }

            // The summary is reached only when paging ends normally. A token failure before a
            // chunk returns early and skips it.
            swAll.Stop();
            UIThreadHelper.AppendTextSafe(rtbPzLog,
                $"[ÖZET][PZ] {magazaAdi}/{tedarikci}{Environment.NewLine}" +
                $"  Buffer'a eklenen toplam ürün: {bufferedCount}{Environment.NewLine}" +
                $"  Gönderilen chunk sayısı: {chunkSent}{Environment.NewLine}" +
                $"  Hatalı chunk sayısı: {chunkErr}{Environment.NewLine}" +
                $"  Toplam gönderilen ürün: {sentCount}{Environment.NewLine}" +
                $"  Toplam süre: {swAll.Elapsed}{Environment.NewLine}");
        }

    }
}
