/*
 * Pushes one supplier's products from the local SQLite catalogue to an Idefix store.
 * SendIdefixProductsForTedarikciAsync reads product rows a page at a time and drops any that fail
 * the blacklist, stock, margin, image, brand or category checks. It turns the rest into JSON
 * through BuildIdefixProductObject and BuildIdefixAttributesArray. A product without variants goes
 * both to a fast-listing queue and to the create buffer, while each accepted variant of a variant
 * product goes only to the create buffer. After every page the fast-listing queue is posted in
 * packages of 200, then the create buffer in chunks of 200 with retries on rate limits. Returned
 * batch ids are collected into the caller's list when one is passed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Runs the whole send for one store and supplier. When tekUrunKodu is set, the query is
        /// narrowed to that code, skip reasons are logged and raw create JSON is echoed.
        /// batchIdToplayici, when not null, receives each returned batch id once, prefixed FL: for
        /// fast-listing and CR: for create. All output goes to logKutusu, or to richTextBox1 when
        /// none is given.
        /// </summary>
        private async Task SendIdefixProductsForTedarikciAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey,
            string? tekUrunKodu = null,
            List<string>? batchIdToplayici = null,
            RichTextBox? logKutusu = null)
        {
            // Every log line of this run, including the final summary, goes to this one box.
            var rtbIdxLog = logKutusu ?? richTextBox1;
            // Single mode is on only for a non-blank code. It turns on skip-reason logging, raw
            // request and response logging, and the no-row message after the first page.
            var tekMod = !string.IsNullOrWhiteSpace(tekUrunKodu);
            // Logs why a product or variant was dropped, but only in single mode, so in bulk runs
            // skipped items leave no line in the log.
            void tekNeden(string neden)
            {
                if (tekMod) UIThreadHelper.AppendTextSafe(rtbIdxLog, $"[TEK][IDX] Ürün atlandı: {neden}\n");
            }
            // All five values are required, and a blank one ends the run before any database or
            // network work.
            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) ||
                string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
            {
                UIThreadHelper.AppendTextSafe(rtbIdxLog, "[IDX] Eksik mağaza/tedarikçi bilgisi.\n");
                return;
            }

            Opencart_Pazaryeri_Entegrasyonu.Services.IdefixApiClient api;
            // A failure while building the client is logged and ends the run instead of
            // propagating to the caller.
            try { api = new Opencart_Pazaryeri_Entegrasyonu.Services.IdefixApiClient(apiKey, apiSecretKey, magazaId); }
            catch (Exception ex) { UIThreadHelper.AppendTextSafe(rtbIdxLog, $"[IDX] API istemcisi kurulamadı: {ex.Message}\n"); return; }

            // Busy timeout and WAL journal settings let these reads share the database file with
            // other connections rather than failing straight away on a lock.
            var connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // This combined store key is used for every per-store setting read below: blacklist,
            // cargo, critical stock, margins, code change and mappings.
            var magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);
            // The blacklist is trimmed and case-insensitive. It is checked against product codes
            // here and later against raw variant barcodes before any code change.
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            {
                // The braces scope these using declarations, so the blacklist connection is
                // disposed before paging begins.
                using var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;");
                await klConn.OpenAsync();
                using var klCmd = klConn.CreateCommand();
                klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                // This platform literal must match exactly the "İdefix" passed to the other
                // lookups, or no rows match.
                klCmd.Parameters.AddWithValue("@p", "İdefix");
                klCmd.Parameters.AddWithValue("@m", magazaForDb);
                klCmd.Parameters.AddWithValue("@t", tedarikci);
                using var klRdr = await klCmd.ExecuteReaderAsync();
                while (await klRdr.ReadAsync())
                {
                    var kk = klRdr["urun_kodu"]?.ToString();
                    // Blank codes are not added, so an empty product code is never treated as
                    // blacklisted.
                    if (!string.IsNullOrWhiteSpace(kk)) yasakliKodlar.Add(kk.Trim());
                }
            }

            // Kargo firma id.
            long? kargoFirmaId;
            {
                // This short-lived connection is used only for the cargo lookup. A null result
                // means cargoCompanyId is left out of every product object.
                using var klConn = new SQLiteConnection(connStr);
                await klConn.OpenAsync();
                kargoFirmaId = await GetIdefixKargoFirmaIdAsync(klConn, magazaForDb);
            }

            // Pages hold 1000 rows, and offset advances by a full page only when the previous page
            // was full.
            int batchSize = 1000;
            int offset = 0;
            bool hasMore = true;
            int sentCount = 0;
            // bufferedCount counts create objects built, sentCount counts those in successful
            // chunks, and chunkSent and chunkErr count whole chunks.
            int bufferedCount = 0;
            int chunkSent = 0;
            int chunkErr = 0;
            // Hızlı Ürün Ekleme (fast-listing) bekleme kuyruğu: bu kuyruktan
            // gelen ürünler Idefix'in hızlı-liste endpoint'ine gidiyor.
            var hizliListe = new List<JObject>();
            // These count fast-listing items whose package call returned or threw, per item rather
            // than per package.
            int hizliKabul = 0, hizliHata = 0;
            var swAll = System.Diagnostics.Stopwatch.StartNew();

            // Each pass opens its own connection, reads one page, builds objects, then drains the
            // fast-listing queue and the create buffer before the next page.
            while (hasMore)
            {
                List<JObject> batchProducts = new();
                int rowCount = 0;

                using (var conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();
                    // In single mode the extra filter limits the page to that code, so normally
                    // only the first page returns rows.
                    var tekFiltre = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                    // ORDER BY rowid gives the OFFSET paging a fixed row order. Only the integers
                    // batchSize and offset are concatenated; supplier and code go in as
                    // parameters.
                    var sql = @"
SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, piyasa_fiyati, aciklama, kdv_orani
FROM urun_tablosu
WHERE kaynak_adi = @kaynak" + tekFiltre + @"
ORDER BY rowid
LIMIT " + batchSize + " OFFSET " + offset;

                    // The critical stock threshold is read again on every page. A value of 0 or
                    // below turns the threshold check off.
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "İdefix", magazaForDb, (tedarikci?.Trim() ?? string.Empty));

                    using var cmd = new SQLiteCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                    if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                        cmd.Parameters.AddWithValue("@tekKod", tekUrunKodu);
                    using var rdr = await cmd.ExecuteReaderAsync();

                    while (await rdr.ReadAsync())
                    {
                        // Every row read is counted, skipped or not, so the end-of-data test below
                        // reflects the query and not how many products were built.
                        rowCount++;

                        var urunKodu = (rdr["urun_kodu"]?.ToString() ?? "").Trim();

                        // A blacklisted product code drops the whole product, including all of its
                        // variants.
                        if (yasakliKodlar.Contains(urunKodu))
                        {
                            tekNeden("Ürün bu mağazada kara listede.");
                            continue;
                        }

                        var urunAdi = (rdr["urun_adi"]?.ToString() ?? "").Trim();
                        // The name rule is applied before the length checks, so the rewritten name
                        // decides whether the product is kept.
                        urunAdi = Opencart_Pazaryeri_Entegrasyonu.Services.UrunAdiKelimeKurali.Uygula("İdefix", magazaForDb, (tedarikci?.Trim() ?? string.Empty), urunAdi, urunKodu);
                        var kategoriYolu = (rdr["kategori_yolu"]?.ToString() ?? "").Trim();
                        var aciklama = (rdr["aciklama"]?.ToString() ?? "").Trim();

                        // The minimum-length check runs before truncation, so only names with at
                        // least 3 characters after the rule pass.
                        if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Length < 3)
                        {
                            tekNeden("Ürün adı boş ya da 3 karakterden kısa.");
                            continue;
                        }

                        // Idefix title limiti 100 karakter — DB'de daha uzunsa kırp.
                        if (urunAdi.Length > 100) urunAdi = urunAdi.Substring(0, 100);

                        // Ürün açıklaması 500 karakter ile sınırlı.
                        if (!string.IsNullOrEmpty(aciklama) && aciklama.Length > 500) aciklama = aciklama.Substring(0, 500);

                        int stok = 0;
                        // A failed parse leaves stok at 0, which the zero-stock check below then
                        // rejects.
                        int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);

                        // Stok ≤ Kritik Stok (bu tedarikçi için tanımlıysa) → ürünü atla.
                        if (kritikStok > 0 && stok <= kritikStok)
                        {
                            tekNeden($"Stok kritik eşiğin altında (stok={stok}, eşik={kritikStok}).");
                            continue;
                        }

                        if (stok <= 0)
                        {
                            tekNeden("Ürün stoğu 0.");
                            continue;
                        }

                        int desi = 1;
                        // A failed TryParse writes 0 over the initial 1, so the next line restores
                        // 1 for both unparsable and non-positive values.
                        int.TryParse(rdr["desi"]?.ToString() ?? "1", out desi);
                        if (desi <= 0) desi = 1;

                        decimal salePrice = 0m, listPrice = 0m;
                        // Invariant culture reads "12.50" as 12.5. A failed parse leaves 0, which
                        // rejects the sale price and lets the list price fall back below.
                        decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out salePrice);
                        decimal.TryParse(rdr["piyasa_fiyati"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out listPrice);

                        if (salePrice <= 0)
                        {
                            tekNeden("Ürünün fiyatı 0.");
                            continue;
                        }
                        // comparePrice is never below price. For example, fiyat 100 with
                        // piyasa_fiyati 90 or unparsable gives a list price of 100.
                        if (listPrice < salePrice) listPrice = salePrice;

                        int vatRate = 20;
                        // A null or non-numeric VAT rate falls back to 20.
                        if (!int.TryParse(rdr["kdv_orani"]?.ToString(), out vatRate)) vatRate = 20;

                        // The brand is read up front because it feeds both the brand margin rule
                        // and the brand mapping.
                        var urunMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);
                        decimal basePriceForMargin = salePrice;
                        // Margin rules are tried in this order: category, then brand, then type
                        // "Aralıklı", then type "Sabit". The first non-null result wins, and all
                        // are applied to the raw sale price.
                        decimal? adjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "kategori", kategoriYolu, basePriceForMargin);
                        if (!adjusted.HasValue)
                            adjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "marka", urunMarka, basePriceForMargin);
                        if (!adjusted.HasValue)
                            adjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "tip", "Aralıklı", basePriceForMargin);
                        if (!adjusted.HasValue)
                            adjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "tip", "Sabit", basePriceForMargin);
                        if (!adjusted.HasValue)
                        {
                            tekNeden("Kâr oranı zinciri eşleşmedi (kategori → marka → tip): bu ürünü kapsayan kayıt yok (Kâr Oranları ekranı).");
                            continue;
                        }
                        // The list price is raised again after the margin. For example, a list
                        // price of 110 and an adjusted price of 130 give comparePrice 130.
                        salePrice = adjusted.Value;
                        if (listPrice < salePrice) listPrice = salePrice;

                        // Kod Değiştir (barkod ekranı).
                        var _kodBilgi = await GetIdefixKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                        bool rastgeleAktif = _kodBilgi != null && !string.IsNullOrWhiteSpace(_kodBilgi.RastgeleBarkodTipi);
                        bool onAraAktif = _kodBilgi != null && !string.IsNullOrWhiteSpace(_kodBilgi.OnKod);
                        bool arkaAktif = _kodBilgi != null && !string.IsNullOrWhiteSpace(_kodBilgi.ArkaKod);
                        string baseCode;
                        // Random mode takes the stored new code, or generates one if missing, or
                        // falls back to the product code. Prefix and suffix are never added in
                        // this mode.
                        if (rastgeleAktif)
                        {
                            // Kodsuz ürün = yeni rastgele kod, KOD DEĞİŞTİR EKLENMEZ.
                            var _ilkKod = await GetIdefixYeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                            if (string.IsNullOrWhiteSpace(_ilkKod))
                                _ilkKod = RastgeleBarkodServisi.EksikseUret("İdefix", magazaForDb, tedarikci, urunKodu, false);
                            baseCode = string.IsNullOrWhiteSpace(_ilkKod) ? urunKodu : _ilkKod.Trim();
                        }
                        else
                        {
                            bool oAd = onAraAktif || arkaAktif;
                            // Prefix and suffix wrap the product code. For example, OnKod "AB"
                            // with ArkaKod "X" turns code "123" into "AB123X", and either part may
                            // be absent.
                            baseCode = oAd
                                ? (onAraAktif ? _kodBilgi.OnKod : "") + urunKodu + (arkaAktif ? _kodBilgi.ArkaKod : "")
                                : urunKodu;
                        }
                        // The code is capped at 500 characters.
                        if (baseCode.Length > 500) baseCode = baseCode.Substring(0, 500);
                        // Every variant of this product carries the same productMainId. For a
                        // product without variants it equals the barcode.
                        var productMainId = baseCode;

                        var images = await GetProductImagesAsync(conn, tedarikci, urunKodu);
                        // At least one image is required.
                        if (images == null || images.Count == 0)
                        {
                            tekNeden("Ürünün hiç görseli yok.");
                            continue;
                        }

                        bool allHttps = true;
                        // Every image must be https, even those past the eighth that are not sent.
                        for (int gi = 0; gi < images.Count; gi++)
                        {
                            if (!images[gi].StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                allHttps = false;
                                break;
                            }
                        }
                        if (!allHttps)
                        {
                            tekNeden("Görsellerden en az biri https değil.");
                            continue;
                        }

                        var imageArr = new JArray();
                        // Only the first eight images go into the payload. The same array is
                        // shared by all variant objects of this product.
                        int imgCount = Math.Min(images.Count, 8);
                        for (int ii = 0; ii < imgCount; ii++)
                            imageArr.Add(new JObject { ["url"] = images[ii] });

                        var markaIdStr = await GetPazaryeriMarkaIdAsync(conn, "İdefix", magazaForDb, tedarikci, urunMarka);
                        // The brand mapping must parse as a long, or the whole product is skipped.
                        if (string.IsNullOrWhiteSpace(markaIdStr) || !long.TryParse(markaIdStr.Trim(), out var brandId))
                        {
                            tekNeden("Marka eşleştirmesi yok (İdefix brandId zorunlu — Marka Eşleştirme ekranı).");
                            continue;
                        }

                        var kategoriEslesme = await GetPazaryeriKategoriIdAsync(conn, "İdefix", magazaForDb, tedarikci, kategoriYolu);
                        // Item1 must parse as the Idefix category id. Item2 is passed to
                        // GetAttributesAsync in place of the supplier's own category path.
                        if (string.IsNullOrWhiteSpace(kategoriEslesme.Item1) || !long.TryParse(kategoriEslesme.Item1.Trim(), out var categoryId))
                        {
                            tekNeden($"Kategori eşleştirmesi yok: '{kategoriYolu}'.");
                            continue;
                        }
                        var eslesenKategoriYolu = kategoriEslesme.Item2;

                        // These category attributes feed the product without variants directly,
                        // and fill the gaps for each variant.
                        var categoryAttributes = await GetAttributesAsync(conn, eslesenKategoriYolu);

                        // Varyant: product_variant'ta varyant satırı var mı?
                        var variantDetails = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                        // Any row in the variant lookup sends the product down the variant path,
                        // and it is never added to the fast-listing queue.
                        if (variantDetails != null && variantDetails.Count > 0)
                        {
                            // ---- VARYANT ÜRÜN ----
                            var mappedVariantBarcodes = await GetMappedVariantBarcodesAsync(conn, "İdefix", magazaForDb, tedarikci, kategoriYolu);
                            // With no mapped variant barcodes for this store and category, the
                            // whole product is skipped.
                            if (mappedVariantBarcodes is null || mappedVariantBarcodes.Count == 0)
                            {
                                tekNeden($"Bu mağaza+kategori için varyant_eslestirme'de hiç kayıt yok (kategori: {kategoriYolu}) — varyantlı ürünler gönderilemez.");
                                continue;
                            }

                            var filteredVariants = new List<(string Barcode, int Stock, string BasePrice)>();
                            // Only variants whose trimmed barcode is in the mapped set are kept,
                            // and blank barcodes are ignored.
                            foreach (var v in variantDetails)
                            {
                                var ogVar = (v.Item1 ?? "").Trim();
                                if (string.IsNullOrWhiteSpace(ogVar)) continue;
                                if (mappedVariantBarcodes.Contains(ogVar))
                                    filteredVariants.Add(v);
                            }
                            if (filteredVariants.Count == 0)
                            {
                                tekNeden("Ürünün varyantlarından HİÇBİRİ varyant_eslestirme'de eşleşmemiş — varyantlı ürün gönderilmez (Varyant Eşleştirme ekranı).");
                                continue;
                            }

                            // Each kept variant becomes its own create object, and a failing check
                            // drops only that variant.
                            for (int v = 0; v < filteredVariants.Count; v++)
                            {
                                var originalVariantBarcode = (filteredVariants[v].Barcode ?? "").Trim();
                                if (string.IsNullOrWhiteSpace(originalVariantBarcode))
                                {
                                    tekNeden("Varyant barkodu boş.");
                                    continue;
                                }
                                // Each variant is checked against the blacklist by its original
                                // barcode, before any code change.
                                if (yasakliKodlar.Contains(originalVariantBarcode))
                                {
                                    tekNeden($"Varyant bu mağazada kara listede: {originalVariantBarcode}");
                                    continue;
                                }

                                var vStock = filteredVariants[v].Stock;
                                // Variants follow the same inclusive critical-stock and zero-stock
                                // rules as plain products, using their own stock.
                                if (kritikStok > 0 && vStock <= kritikStok)
                                {
                                    tekNeden($"Varyant stoğu kritik eşiğin altında (stok={vStock}, eşik={kritikStok}): {originalVariantBarcode}");
                                    continue;
                                }
                                if (vStock <= 0)
                                {
                                    tekNeden($"Varyant stoğu 0: {originalVariantBarcode}");
                                    continue;
                                }

                                decimal vBase = 0m;
                                // A variant is priced from its own base price. The product's
                                // adjusted price is not reused for the variant's sale price.
                                decimal.TryParse(filteredVariants[v].BasePrice ?? "0",
                                    NumberStyles.Any, CultureInfo.InvariantCulture, out vBase);
                                if (vBase <= 0)
                                {
                                    tekNeden($"Varyant fiyatı 0: {originalVariantBarcode}");
                                    continue;
                                }

                                // Varyant fiyatı
                                var vAdjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                if (!vAdjusted.HasValue)
                                    vAdjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                if (!vAdjusted.HasValue)
                                    vAdjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                if (!vAdjusted.HasValue)
                                    vAdjusted = await GetAdjustedPriceAsync(conn, "İdefix", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                if (!vAdjusted.HasValue)
                                {
                                    tekNeden($"Varyant için kâr oranı eşleşmedi: {originalVariantBarcode} (Kâr Oranları ekranı)");
                                    continue;
                                }
                                var vSalePrice = vAdjusted.Value;
                                // The list price starts from the product's list price, already
                                // raised to the product's adjusted price, and goes up if the
                                // variant sells higher. For example, 130 against a variant price
                                // of 150 gives 150.
                                var vListPrice = listPrice;
                                if (vListPrice < vSalePrice) vListPrice = vSalePrice;

                                // Kod Değiştir — barkod ekranı.
                                var variantBarcode = await ResolveIdefixProductCodeAsync(conn, magazaForDb, tedarikci, originalVariantBarcode, true, true);
                                if (string.IsNullOrWhiteSpace(variantBarcode))
                                {
                                    tekNeden($"Varyant kodu dönüşümü boş döndü: {originalVariantBarcode}");
                                    continue;
                                }

                                // ---- VARYANT OZELLIK COZUMLEME ----
                                var vAttributes = await GetVariantAttributesAsync(conn, "İdefix", magazaForDb, tedarikci, kategoriYolu, originalVariantBarcode);
                                var vAttrArr = new List<object>();
                                // Records attributeIds taken from the variant, with ordinal
                                // comparison, so category attributes cannot add a second value for
                                // them.
                                var _idxSeen = new HashSet<string>(StringComparer.Ordinal);
                                if (vAttributes != null)
                                    foreach (var va in vAttributes)
                                    {
                                        vAttrArr.Add(va);
                                        // If reading attributeId throws, the variant attribute is
                                        // still added, but its id is not recorded.
                                        try { string ak = (string)((dynamic)va).attributeId; if (!string.IsNullOrWhiteSpace(ak)) _idxSeen.Add(ak); }
                                        catch { }
                                    }

                                // Kategori özelliklerinden varyantta bulunmayanlar da eklenir.
                                if (categoryAttributes != null)
                                {
                                    foreach (var ca in categoryAttributes)
                                    {
                                        string? caKey = null;
                                        // Category attributes without a readable id are dropped,
                                        // and those already set by the variant are skipped, so
                                        // variant values win.
                                        try { caKey = (string)((dynamic)ca).attributeId; } catch { caKey = null; }
                                        if (string.IsNullOrWhiteSpace(caKey) || _idxSeen.Contains(caKey)) continue;
                                        vAttrArr.Add(ca);
                                    }
                                }

                                // The variant barcode fills both barcode and vendorStockCode, and
                                // productMainId groups it with its siblings.
                                batchProducts.Add(BuildIdefixProductObject(variantBarcode, vStock, vSalePrice, vListPrice, BuildIdefixAttributesArray(vAttrArr),
                                    urunAdi, aciklama, desi, vatRate, productMainId, imageArr, brandId, categoryId, kargoFirmaId));
                            }
                        }
                        else
                        {
                            // ---- TEK ÜRÜN ----
                            hizliListe.Add(new JObject
                            {
                                ["title"] = urunAdi,
                                ["barcode"] = baseCode,
                                ["price"] = salePrice,
                                ["comparePrice"] = listPrice,
                                ["inventoryQuantity"] = stok,
                                ["vendorStockCode"] = baseCode,
                            });
                            // Plain products use the category attributes as they stand, with no
                            // variant merge.
                            batchProducts.Add(BuildIdefixProductObject(baseCode, stok, salePrice, listPrice, BuildIdefixAttributesArray(categoryAttributes),
                                urunAdi, aciklama, desi, vatRate, productMainId, imageArr, brandId, categoryId, kargoFirmaId));
                        }
                    }
                }

                // Logged only in single mode, on the first page, when the query returned nothing
                // at all.
                if (tekMod && offset == 0 && rowCount == 0)
                    tekNeden($"Ürün satırı bulunamadı: urun_tablosu içinde kaynak_adi='{tedarikci}' ve urun_kodu='{tekUrunKodu}' eşleşmedi.");

                // A short page is the last one. A full page of exactly 1000 leads to one more
                // read, which may return zero rows and then stop the loop.
                if (rowCount < batchSize)
                    hasMore = false;
                else
                    offset += batchSize;

                // ---- HIZLI LİSTE (Idefix fast-listing) ----
                // Kuyruk paketler halinde POST edilip boşaltılıyor,
                // Idefix "batchRequestId" dönüyor.
                while (hizliListe.Count > 0)
                {
                    // Each package holds at most 200 items. The queue is emptied at
                    // the end of every page.
                    int take = Math.Min(200, hizliListe.Count);
                    // Takes the first items and then removes them, so the loop drains the queue
                    // completely on every page.
                    var hizliPayload = new JArray();
                    for (int ik = 0; ik < take; ik++) hizliPayload.Add(hizliListe[ik]);
                    hizliListe.RemoveRange(0, take);
                    try
                    {
                        // No cancellation token is passed, so a started run goes on until every
                        // page is done.
                        var hizliYanit = await api.HizliUrunEkleAsync(hizliPayload, System.Threading.CancellationToken.None);
                        // The batch id is read from the top level or from data.batchRequestId. It
                        // is stored with the FL: prefix, and an id already in the list is not
                        // added again.
                        var _hizliBatchId = hizliYanit?["batchRequestId"]?.ToString()
                            ?? ((JToken?)hizliYanit)?.SelectToken("data.batchRequestId")?.ToString();
                        if (batchIdToplayici is not null && !string.IsNullOrWhiteSpace(_hizliBatchId) && !batchIdToplayici.Contains($"FL:{_hizliBatchId}"))
                            batchIdToplayici.Add($"FL:{_hizliBatchId}");
                        hizliKabul += take;
                        UIThreadHelper.AppendTextSafe(rtbIdxLog, $"[OK][IDX][HIZLI] {magazaAdi}/{tedarikci} → fast-listing: {take} ürün işleme alındı | batch={hizliYanit?["batchRequestId"]?.ToString() ?? "(null)"}\n");
                    }
                    catch (Exception exHizli)
                    {
                        // A failed package is logged and counted. Its items are not put back in
                        // the queue.
                        hizliHata += take;
                        UIThreadHelper.AppendTextSafe(rtbIdxLog, $"[ERR][IDX][HIZLI] {magazaAdi}/{tedarikci} → {exHizli.Message}\n");
                    }
                    // Packages are spaced 15 seconds apart, whether they succeeded or failed.
                    await Task.Delay(15000);
                }

                // A page that built no create objects goes straight to the next page, after its
                // fast-listing items were already sent.
                if (batchProducts.Count == 0) continue;

                bufferedCount += batchProducts.Count;

                var chunks = new List<List<JObject>>();
                // Splits the buffer into slices of up to 200. For example, 450 objects become
                // chunks of 200, 200 and 50.
                for (int s = 0; s < batchProducts.Count; s += 200)
                    chunks.Add(batchProducts.GetRange(s, Math.Min(200, batchProducts.Count - s)));

                for (int ci = 0; ci < chunks.Count; ci++)
                {
                    var products = new JArray();
                    foreach (var p in chunks[ci]) products.Add(p);

                    bool ok = false;
                    string? lastErr = null;
                    // Each chunk gets at most three attempts.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            // Single mode logs the exact JSON sent and received, between the
                            // raw-output markers.
                            if (tekMod)
                            {
                                // HAM İSTEK — gönderilen birebir JSON.
                                UIThreadHelper.AppendTextSafe(rtbIdxLog,
                                    $"[HAM İSTEK] products (create):\n{products.ToString(Formatting.Indented)}\n[HAM-SON]\n");
                            }
                            var resp = await api.UrunOlusturAsync(products, System.Threading.CancellationToken.None);
                            if (tekMod)
                            {
                                // HAM YANIT — Idefix'in cevabı birebir JSON.
                                UIThreadHelper.AppendTextSafe(rtbIdxLog,
                                    $"[HAM YANIT] {(resp == null ? "(boş)" : resp.ToString(Formatting.Indented))}\n[HAM-SON]\n");
                            }
                            // Success counts the chunk and all of its objects toward sentCount,
                            // whatever the response body says.
                            ok = true;
                            chunkSent++;
                            sentCount += chunks[ci].Count;
                            // Uses the same two places for the batch id as fast-listing, with the
                            // CR: prefix and the same check against duplicates.
                            var _idxBatchId = resp?["batchRequestId"]?.ToString()
                                ?? ((JToken?)resp)?.SelectToken("data.batchRequestId")?.ToString();
                            if (batchIdToplayici is not null && !string.IsNullOrWhiteSpace(_idxBatchId) && !batchIdToplayici.Contains($"CR:{_idxBatchId}"))
                                batchIdToplayici.Add($"CR:{_idxBatchId}");
                            UIThreadHelper.AppendTextSafe(rtbIdxLog,
                                $"[OK][IDX] {magazaAdi}/{tedarikci} → chunk size: {chunks[ci].Count} batch={(string.IsNullOrWhiteSpace(_idxBatchId) ? "(null)" : _idxBatchId)}\n");
                            break;
                        }
                        catch (Exception iex)
                        {
                            lastErr = iex.Message;
                            // An error message containing "401" ends the retries at once.
                            if (lastErr is not null && lastErr.Contains("401")) break;
                            // Only messages containing "429" are retried, and never after the
                            // third attempt.
                            if (lastErr is null || !lastErr.Contains("429") || attempt >= 2) break;
                            // The wait is 2000 ms after the first failure and 4000 ms after the
                            // second. The 15000 cap is not reached within three attempts.
                            var waitMs = 2000 * (int)Math.Pow(2, attempt);
                            if (waitMs > 15000) waitMs = 15000;
                            await Task.Delay(waitMs);
                        }
                    }
                    if (!ok)
                    {
                        // A failed chunk adds to chunkErr, and only the last error message is
                        // logged. Its products are not counted as sent.
                        chunkErr++;
                        UIThreadHelper.AppendTextSafe(rtbIdxLog, $"[ERR][IDX] {magazaAdi}/{tedarikci} → {lastErr ?? "bilinmeyen hata"}\n");
                    }
                    // Each chunk is followed by a 15-second pause, including the last one and
                    // failed ones.
                    await Task.Delay(15000);
                }
            }

            swAll.Stop();
            // The summary is written once after all pages, with the elapsed time of the whole run.
            UIThreadHelper.AppendTextSafe(rtbIdxLog,
                $"[ÖZET][IDX] {magazaAdi}/{tedarikci}{Environment.NewLine}" +
                $"  Buffer'a eklenen toplam ürün: {bufferedCount}{Environment.NewLine}" +
                $"  Gönderilen chunk sayısı: {chunkSent}{Environment.NewLine}" +
                $"  Hatalı chunk sayısı: {chunkErr}{Environment.NewLine}" +
                $"  Toplam gönderilen ürün: {sentCount}{Environment.NewLine}" +
                $"  Fast-listing işleme alınan: {hizliKabul}" + (hizliHata > 0 ? $" | fast-listing hatalı: {hizliHata}" : "") + Environment.NewLine +
                $"  Toplam süre: {swAll.Elapsed}" + Environment.NewLine);
        }

        // İdefix ürün havuzu (pool/create) için bir ürün kaydı.
        private static JObject BuildIdefixProductObject(string barkod, int stok, decimal satisFiyati, decimal listeFiyati,
            JArray ozellikler, string urunAdi, string aciklama, int desi, int kdv, string anaUrunKodu,
            JArray gorseller, long markaId, long kategoriId, long? kargoFirmaId)
        {
            // vendorStockCode always mirrors the barcode. Prices, stock, desi and VAT are written
            // as given, with no rounding or checks here.
            var urun = new JObject
            {
                ["barcode"] = barkod,
                ["title"] = urunAdi,
                ["productMainId"] = anaUrunKodu,
                ["brandId"] = markaId,
                ["categoryId"] = kategoriId,
                ["inventoryQuantity"] = stok,
                ["vendorStockCode"] = barkod,
                ["desi"] = desi,
                ["price"] = satisFiyati,
                ["comparePrice"] = listeFiyati,
                ["vatRate"] = kdv,
                ["description"] = aciklama,
                ["images"] = gorseller,
                ["attributes"] = ozellikler
            };
            // cargoCompanyId is added only when a cargo company was found, and left out otherwise.
            if (kargoFirmaId.HasValue) urun["cargoCompanyId"] = kargoFirmaId.Value;
            return urun;
        }

        // GetAttributesAsync / GetVariantAttributesAsync satırlarını İdefix özellik dizisine çevirir.
        private static JArray BuildIdefixAttributesArray(IEnumerable<object> ozellikler)
        {
            var dizi = new JArray();
            // A null sequence yields an empty attributes array.
            foreach (var o in ozellikler ?? new List<object>())
            {
                // Serialising the item lets attributeId, attributeValueId and customValue be read
                // by property name. A property that is missing reads as null.
                var j = JObject.FromObject(o);
                var oz = new JObject { ["attributeId"] = j["attributeId"] };
                // A non-blank value id wins over the custom value. For example, attributeValueId
                // "" with customValue "Kırmızı" becomes customAttributeValue "Kırmızı".
                if (!string.IsNullOrWhiteSpace(j["attributeValueId"]?.ToString())) oz["attributeValueId"] = j["attributeValueId"];
                else oz["customAttributeValue"] = j["customValue"];
                dizi.Add(oz);
            }
            return dizi;
        }
    }
}
