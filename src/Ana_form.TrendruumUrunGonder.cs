/*
 * Reads one supplier's products from the local SQLite product table in pages of 1000 rows and
 * filters each row through blacklist, name, stock, price, markup, code, category, brand,
 * description, variant and image rules. Each row that passes becomes a Trendruum product JSON
 * object with its SKUs as children. Each page's products are posted in packages of at most 100,
 * and the batch ids that come back are polled after all pages are sent. A shared counter object
 * and the sets of sent SKUs, group codes and reported rejections live for the whole run. The sets
 * keep duplicates out across pages and stop the poller from logging a rejection that was already
 * logged at request time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Sends the products of one store/supplier pair. When tekUrunKodu is given, the product
        /// SQL is limited to that code and every skip reason is written to the log. When
        /// batchIdToplayici is given, it receives each accepted batch id. logKutusu, if not null,
        /// replaces richTextBox1 as the log target.
        /// </summary>
        private async Task SendTrendruumProductsForTedarikciAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string apiSecretKey,
            string tekUrunKodu = null,
            List<string> batchIdToplayici = null,
            RichTextBox logKutusu = null)
        {
            RichTextBox rtbTrrLog = logKutusu ?? richTextBox1;

            // "Tek ürün gönder" modu: her red nedenini doğrudan log kutusuna yaz.
            bool tekMod = !string.IsNullOrWhiteSpace(tekUrunKodu);
            // Does nothing outside single-product mode. Bulk runs therefore log only the skip
            // reasons that have their own [ATLA] line or counter.
            Action<string> tekNeden = neden =>
            {
                if (tekMod)
                    UIThreadHelper.AppendTextSafe(rtbTrrLog, $"[NEDEN][TRR] {neden}\n");
            };

            // All five values are required. If any is blank, the method returns before opening a
            // database or building the API client, and no summary is printed.
            if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci)
                || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
            {
                UIThreadHelper.AppendTextSafe(rtbTrrLog, "[TRR] Eksik mağaza/tedarikçi bilgisi.\n");
                return;
            }

            Services.TrendruumApiClient api;
            // The client constructor can throw. Its message is masked through GunlukMaskesi before
            // it reaches the log, and the method ends.
            try
            {
                api = new Services.TrendruumApiClient(apiKey, apiSecretKey);
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(rtbTrrLog, $"[TRR] API istemcisi kurulamadı: {Services.GunlukMaskesi.Maskele(ex.Message)}\n");
                return;
            }

            // The product database is opened with WAL journaling and a busy timeout of 15000, so
            // reads can wait on a concurrent writer instead of failing at once.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            // magazaForDb is the store key used in every per-store lookup below: blacklist,
            // critical stock, markup, code settings, and category, brand and variant mappings.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            // Kara liste: bu mağaza/tedarikçi/platform için yasaklı ürünler
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The blacklist lives in a separate database file and is read once, before any paging.
            // Codes are trimmed and compared case-insensitively, and both main product codes and
            // variant barcodes are checked against it.
            using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync();
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@p", "Trendruum");
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string k = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(k))
                                yasakliKodlar.Add(k.Trim());
                        }
                    }
                }
            }

            // Paging state. offset grows by batchSize while full pages keep coming. hasMore turns
            // false on a short page. yetkiDurdu ends paging after an authorization failure.
            int batchSize = 1000;
            int offset = 0;
            bool hasMore = true;
            bool yetkiDurdu = false;

            // One counter object collects figures from the filtering, the package sends and the
            // result polling, and it feeds the final summary.
            var sayac = new TrendruumGonderimSayaci();
            var swAll = Stopwatch.StartNew();

            // Aynı gönderim oturumunda mükerrer SKU ve mükerrer grup kodu'nu atlamak için
            // gönderilmiş olanları izliyoruz.
            var gonderilenSkular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Group codes already used in this run. A later row that produces the same model code
            // is skipped, even if it comes from another page.
            var gonderilenModeller = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Toplu gönderim sonuçlarını izleyeceğimiz kayıtlar
            var modelAdlari = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var izlenecekBatchler = new List<string>();
            var raporlananRedler = new HashSet<string>(StringComparer.Ordinal);

            while (hasMore && !yetkiDurdu)
            {
                // Both lists grow together, so label i always describes product i. The package
                // sender relies on this to name a rejected product by its index.
                var batchProducts = new List<JObject>();
                var batchEtiketleri = new List<string>();
                int rowCount = 0;

                // A fresh connection is opened for each page and disposed before the page's
                // packages are posted, so no database connection stays open during the HTTP calls.
                using (var klConn = new SQLiteConnection(connStr))
                {
                    await klConn.OpenAsync();
                    // In single-product mode the extra condition is added. The code itself still
                    // goes in as a parameter; only the integer LIMIT and OFFSET are written into
                    // the text.
                    string tekUrunSarti = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                    // ORDER BY rowid keeps the page order stable. For example, the second page
                    // uses OFFSET 1000 and reads rows 1001 to 2000.
                    string sql = $@"
SELECT urun_kodu, urun_adi, kategori_yolu, stok, desi, fiyat, aciklama, kdv_orani
FROM urun_tablosu
WHERE kaynak_adi = @kaynak{tekUrunSarti}
ORDER BY rowid
LIMIT {batchSize} OFFSET {offset}";

                    // Kritik stok (mağaza/tedarikçi bazlı): stok bu değere eşit ya da altındaysa
                    // o ürün Trendruum'a gitmez.
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(klConn, "Trendruum", magazaForDb, tedarikci?.Trim() ?? string.Empty);

                    using (var klCmd = new SQLiteCommand(sql, klConn))
                    {
                        klCmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                            klCmd.Parameters.AddWithValue("@tekKod", tekUrunKodu);

                        using (var klRdr = await klCmd.ExecuteReaderAsync())
                        {
                            while (await klRdr.ReadAsync())
                            {
                                // Every row read is counted, including rows skipped below. Paging
                                // depends on the raw row count, not on how many products survive.
                                rowCount++;
                                string urunKodu = (klRdr["urun_kodu"]?.ToString() ?? "").Trim();
                                if (yasakliKodlar.Contains(urunKodu))
                                {
                                    tekNeden("Ürün bu mağazada kara listede.");
                                    continue;
                                }
                                string urunAdi = (klRdr["urun_adi"]?.ToString() ?? "").Trim();
                                // The word rule runs before the length check. A rule that cuts the
                                // name below 3 characters therefore drops the product.
                                urunAdi = Services.UrunAdiKelimeKurali.Uygula("Trendruum", magazaForDb,
                                    tedarikci?.Trim() ?? string.Empty, urunAdi, urunKodu);
                                string kategoriYolu = (klRdr["kategori_yolu"]?.ToString() ?? "").Trim();
                                string aciklama = (klRdr["aciklama"]?.ToString() ?? "").Trim();

                                if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Trim().Length < 3)
                                {
                                    tekNeden("Ürün adı boş ya da 3 karakterden kısa.");
                                    continue;
                                }
                                urunAdi = urunAdi.Trim();
                                // Names longer than 255 characters are cut to the first 255.
                                if (urunAdi.Length > 255)
                                    urunAdi = urunAdi.Substring(0, 255);

                                // Null or non-numeric stock fails TryParse and yields 0, and the
                                // stok <= 0 check then rejects the row.
                                int ParseStok() { int.TryParse(klRdr["stok"]?.ToString() ?? "0", out int s); return s; }

                                int stok = ParseStok();
                                // The threshold is used only when it is above 0, and equality also
                                // skips. For example, with a threshold of 5, stock 5 is skipped
                                // and stock 6 passes.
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

                                decimal salePrice = 0;
                                // A failed parse leaves salePrice at 0, and the check below then
                                // skips the product.
                                decimal.TryParse(klRdr["fiyat"]?.ToString() ?? "0", System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out salePrice);
                                if (salePrice <= 0)
                                {
                                    tekNeden("Ürünün fiyatı 0.");
                                    continue;
                                }

                                // The brand is read before pricing because the second step of the
                                // markup chain and the later brand mapping both need it.
                                string urunMarka = await GetProductBrandFromUrunTablosuAsync(klConn, tedarikci, urunKodu);

                                // Markup chain: category path first, then brand, then type
                                // "Aralıklı", then type "Sabit". The first non-null result wins;
                                // if all four are null, the product counts as KarYok.
                                decimal? adj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, salePrice);
                                if (!adj.HasValue)
                                    adj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, salePrice);
                                if (!adj.HasValue)
                                    adj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", salePrice);
                                if (!adj.HasValue)
                                    adj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", salePrice);

                                if (!adj.HasValue)
                                {
                                    sayac.KarYok++;
                                    tekNeden("Kâr oranı zinciri eşleşmedi (kategori → marka → tip): bu ürünü kapsayan kayıt yok (Kâr Oranları ekranı).");
                                    continue;
                                }

                                // From here on salePrice is the marked-up price. Products without
                                // variants send it as their single SKU price.
                                salePrice = adj.Value;
                                if (salePrice <= 0)
                                {
                                    tekNeden("Kâr oranı uygulandıktan sonra fiyat 0 ya da altında.");
                                    continue;
                                }

                                int kdvOrani = TrendruumKdvOrani(klRdr["kdv_orani"]);
                                decimal desi = TrendruumDesi(klRdr["desi"]);

                                // The code setting is read for each row. A random-barcode type
                                // takes precedence over the prefix and suffix settings.
                                KodDegistirAyar ayar = await GetTrendruumKodDegistirAyarAsync(klConn, magazaForDb, tedarikci);
                                bool ozelKull = ayar != null && !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
                                bool onEk = ayar != null && !string.IsNullOrWhiteSpace(ayar.OnKod);
                                bool arkaEk = ayar != null && !string.IsNullOrWhiteSpace(ayar.ArkaKod);

                                string baseCode = urunKodu;
                                try
                                {
                                    if (ozelKull)
                                    {
                                        // An already assigned new code is used first; otherwise
                                        // EksikseUret is asked for one. If both are blank, the
                                        // original product code is kept.
                                        var eslesen = await GetTrendruumYeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                                        if (string.IsNullOrWhiteSpace(eslesen))
                                            eslesen = Services.RastgeleBarkodServisi.EksikseUret("Trendruum", magazaForDb, tedarikci, urunKodu, false);
                                        baseCode = string.IsNullOrWhiteSpace(eslesen) ? urunKodu : eslesen.Trim();
                                    }
                                    else if (onEk || arkaEk)
                                    {
                                        // For example, OnKod "TR-", code "123" and ArkaKod "-X"
                                        // give "TR-123-X".
                                        baseCode = (onEk ? ayar.OnKod : "") + urunKodu + (arkaEk ? ayar.ArkaKod : "");
                                    }
                                }
                                catch (Exception exAyar)
                                {
                                    // A failure while resolving the code skips only this product;
                                    // the rest of the page carries on.
                                    UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                        $"[TRR][ATLA] {urunAdi} ({urunKodu}) → {Services.GunlukMaskesi.Maskele(exAyar.Message)}\n");
                                    continue;
                                }

                                baseCode = (baseCode ?? "").Trim();
                                if (baseCode.Length == 0)
                                {
                                    tekNeden("Ürün kodu boş.");
                                    continue;
                                }

                                // The duplicate check uses the code cut to 255 characters. Two
                                // codes that share their first 255 characters therefore count as
                                // the same group.
                                string modelKodu = baseCode.Length > 255 ? baseCode.Substring(0, 255) : baseCode;
                                if (gonderilenModeller.Contains(modelKodu))
                                {
                                    UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                        $"[TRR][ATLA] {urunAdi} → mükerrer grup kodu ({modelKodu}) - kaynak veride aynı kod birden fazla; atlandı\n");
                                    continue;
                                }

                                // Item1 is the Trendruum category id and must match
                                // TrendruumObjectIdKalibi; a blank id fails the match. Item2 is
                                // the mapping id used later to load the category attributes.
                                var catR = await GetPazaryeriKategoriIdAsync(klConn, "Trendruum", magazaForDb, tedarikci, kategoriYolu);
                                string categoryId = (catR.Item1 ?? "").Trim();
                                if (!TrendruumObjectIdKalibi.IsMatch(categoryId))
                                {
                                    sayac.KategoriYok++;
                                    tekNeden($"Kategori eşleştirmesi yok: '{kategoriYolu}'.");
                                    continue;
                                }
                                string eslesmeId = catR.Item2;

                                // The brand id must match the same id pattern, so a missing brand
                                // mapping gives an empty string and the product is skipped as
                                // MarkaYok.
                                string brandId = (await GetPazaryeriMarkaIdAsync(klConn, "Trendruum", magazaForDb, tedarikci, urunMarka) ?? "").Trim();
                                if (!TrendruumObjectIdKalibi.IsMatch(brandId))
                                {
                                    sayac.MarkaYok++;
                                    tekNeden("Marka eşleştirmesi yok (Trendruum brand_id zorunlu — Marka Eşleştirme ekranı).");
                                    continue;
                                }

                                // Trendruum açıklaması zorunlu: olmayan ürünü GÖNDERME (log'a sebep düş)
                                if (!TrendruumAciklamaGecerliMi(aciklama))
                                {
                                    sayac.AciklamaYok++;
                                    UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                        $"[TRR][ATLA] {urunAdi} ({urunKodu}) → açıklama boş; Trendruum açıklaması olmayan ürünü kabul etmiyor, gönderilmedi\n");
                                    continue;
                                }

                                // Ürün görselleri (Trendruum için uygun olanlar seçilir)
                                var productImages = TrendruumGorselleriSec(await GetProductImagesAsync(klConn, tedarikci, urunKodu));

                                // Category attributes are loaded now but only used after the
                                // variants are processed. At that point they are passed together
                                // with the variant axis slugs collected below.
                                var categoryAttributes = await GetAttributesAsync(klConn, eslesmeId);
                                var cocuklar = new JArray();
                                // eksenSluglari collects the slugs of the selections of accepted
                                // variants. urunSkulari holds this product's SKUs only; they join
                                // the run-wide set only once the product has been fully built.
                                var eksenSluglari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                var urunSkulari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                // Her varyant ayrı SKU olarak gönderilir (grup kodu = ana ürün kodu).
                                // Varyant barkodu + stok + fiyat + varyant eşleşmesi zorunlu.
                                var variantDetails = await GetVariantDetailsAsync(klConn, tedarikci, urunKodu);
                                if (variantDetails != null && variantDetails.Count > 0)
                                {
                                    // Only variants whose barcode appears in this category path's
                                    // variant mapping are kept. If there is no mapping at all, the
                                    // whole product is skipped.
                                    var mapped = await GetMappedVariantBarcodesAsync(klConn, "Trendruum", magazaForDb, tedarikci, kategoriYolu);
                                    if (mapped == null || mapped.Count == 0)
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][ATLA] {urunAdi} → varyantlı ürün ama bu kategori için varyant eşleştirmesi yok (Varyant Eşleştirme ekranından eşleştirin)\n");
                                        continue;
                                    }

                                    // Varyant eşleştirmesi, ürünün güncel kategori eşleştirmesiyle çelişmemeli.
                                    if (!await TrendruumVaryantKategorisiUyumluMuAsync(klConn, magazaForDb, tedarikci, kategoriYolu, categoryId))
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][ATLA] {urunAdi} → varyant eşleştirmesi başka bir Trendruum kategorisine ait (kategori eşleştirmesi sonradan değişmiş); Varyant Eşleştirme ekranından yeniden kaydedin\n");
                                        tekNeden("Varyant eşleştirmesi başka bir Trendruum kategorisine ait; Varyant Eşleştirme ekranından yeniden kaydedin.");
                                        continue;
                                    }

                                    // Variants with a blank or unmapped barcode are dropped here
                                    // without a log line.
                                    var filtered = new List<(string Barkod, int Stok, string Fiyat)>();
                                    foreach (var item in variantDetails)
                                    {
                                        string b = (item.Item1 ?? "").Trim();
                                        if (!string.IsNullOrWhiteSpace(b) && mapped.Contains(b))
                                            filtered.Add(item);
                                    }
                                    if (filtered.Count == 0)
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][ATLA] {urunAdi} → varyantlarının hiçbiri eşleştirilmiş değerlerle örtüşmüyor\n");
                                        continue;
                                    }

                                    // Counts variants dropped only for lack of images. After the
                                    // loop it decides whether an empty result counts as GorselYok.
                                    int gorselsizVaryant = 0;
                                    for (int vi = 0; vi < filtered.Count; vi++)
                                    {
                                        string originalVariantBarcode = (filtered[vi].Barkod ?? "").Trim();
                                        if (string.IsNullOrWhiteSpace(originalVariantBarcode))
                                        {
                                            tekNeden("Varyant barkodu boş.");
                                            continue;
                                        }
                                        // Variant barcodes are checked against the same blacklist
                                        // as main product codes.
                                        if (yasakliKodlar.Contains(originalVariantBarcode))
                                        {
                                            tekNeden($"Varyant bu mağazada kara listede: {originalVariantBarcode}");
                                            continue;
                                        }

                                        int vStock = filtered[vi].Stok;
                                        // The critical stock rule is applied again using the
                                        // variant's own stock.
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

                                        // Each variant is priced from its own raw price, using the
                                        // same four-step markup chain with the product's category
                                        // path and brand.
                                        decimal vBase = 0;
                                        decimal.TryParse(filtered[vi].Fiyat ?? "0", System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out vBase);
                                        if (vBase <= 0)
                                        {
                                            tekNeden($"Varyant fiyatı 0: {originalVariantBarcode}");
                                            continue;
                                        }

                                        decimal? vAdj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                        if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "marka", urunMarka, vBase);
                                        if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                        if (!vAdj.HasValue) vAdj = await GetAdjustedPriceAsync(klConn, "Trendruum", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                        if (!vAdj.HasValue)
                                        {
                                            tekNeden($"Varyant için kâr oranı eşleşmedi: {originalVariantBarcode} (Kâr Oranları ekranı)");
                                            continue;
                                        }
                                        if (vAdj.Value <= 0)
                                        {
                                            tekNeden($"Varyant fiyatı kâr oranı uygulandıktan sonra 0 ya da altında: {originalVariantBarcode}");
                                            continue;
                                        }

                                        string variantCode;
                                        try
                                        {
                                            // The resolver works on the variant barcode. An
                                            // exception from it skips only this variant and is
                                            // logged with a masked message.
                                            variantCode = await ResolveTrendruumProductCodeAsync(klConn, magazaForDb, tedarikci, originalVariantBarcode, true, true);
                                        }
                                        catch (Exception exv)
                                        {
                                            UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                                $"[TRR][ATLA] {urunAdi} / {originalVariantBarcode} → {Services.GunlukMaskesi.Maskele(exv.Message)}\n");
                                            continue;
                                        }
                                        if (string.IsNullOrWhiteSpace(variantCode))
                                        {
                                            tekNeden($"Varyant kodu dönüşümü boş döndü: {originalVariantBarcode}");
                                            continue;
                                        }

                                        // The variant's mapped attribute values become its
                                        // selections. A variant with no selections is not sent.
                                        var vDb = await GetVariantAttributesAsync(klConn, "Trendruum", magazaForDb, tedarikci, kategoriYolu, originalVariantBarcode);
                                        var vSecimler = BuildTrendruumSecimArray(vDb, null);
                                        if (vSecimler.Count == 0)
                                        {
                                            tekNeden($"Varyantın eşleştirilmiş varyant değeri yok: {originalVariantBarcode}");
                                            continue;
                                        }

                                        // Varyantın görseli yoksa ürün görselleri kullanılır.
                                        var variantImages = TrendruumGorselleriSec(await GetVariantImagesAsync(klConn, tedarikci, urunKodu, originalVariantBarcode));
                                        if (variantImages.Count == 0) variantImages = productImages;
                                        if (variantImages.Count == 0)
                                        {
                                            gorselsizVaryant++;
                                            tekNeden($"Varyantın ve ürünün görseli yok: {originalVariantBarcode}");
                                            continue;
                                        }
                                        // The SKU is checked against the run-wide set and against
                                        // this product's own set. Because the check comes after
                                        // every other filter, a rejected variant never reserves
                                        // its SKU.
                                        if (gonderilenSkular.Contains(variantCode) || urunSkulari.Contains(variantCode))
                                        {
                                            UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                                $"[TRR][ATLA] {urunAdi} → mükerrer varyant SKU ({variantCode}) - kaynak veride aynı barkod birden fazla; atlandı\n");
                                            continue;
                                        }
                                        // Axis slugs are collected only from variants that are
                                        // actually added as children.
                                        urunSkulari.Add(variantCode);
                                        foreach (var c in vSecimler)
                                        {
                                            string ex = TrendruumMetin(c["slug"]);
                                            if (!string.IsNullOrWhiteSpace(ex))
                                                eksenSluglari.Add(ex);
                                        }
                                        cocuklar.Add(TrendruumCocukOlustur(variantCode, vStock, vAdj.Value, kdvOrani, variantImages, vSecimler));
                                    }

                                    // No child survived. For example, with three variants where
                                    // one lacks images and two lack markup, the product is still
                                    // counted under GorselYok because gorselsizVaryant is 1.
                                    if (cocuklar.Count == 0)
                                    {
                                        if (gorselsizVaryant > 0)
                                        {
                                            sayac.GorselYok++;
                                            UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                                $"[TRR][ATLA] {urunAdi} ({urunKodu}) → görsel yok; Trendruum en az 1 görsel istiyor, gönderilmedi\n");
                                            continue;
                                        }
                                        tekNeden("Gönderilebilir varyant kalmadı.");
                                        continue;
                                    }

                                    // Some variants were sent. Those dropped for lack of images
                                    // are only reported as a warning.
                                    if (gorselsizVaryant > 0)
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][UYARI] {urunAdi} ({urunKodu}) → {gorselsizVaryant} varyantın görseli olmadığı için o varyantlar gönderilmedi\n");
                                }
                                else
                                {
                                    // Varyantsız ürün: tek SKU = ürün kodu, ürün görselleri
                                    if (productImages.Count == 0)
                                    {
                                        sayac.GorselYok++;
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][ATLA] {urunAdi} ({urunKodu}) → görsel yok; Trendruum en az 1 görsel istiyor, gönderilmedi\n");
                                        continue;
                                    }
                                    // The single SKU is the product code after TruncateCode. A
                                    // blank value or one already sent in this run skips the
                                    // product.
                                    string skuValue = TruncateCode(baseCode);
                                    if (string.IsNullOrWhiteSpace(skuValue) || gonderilenSkular.Contains(skuValue))
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbTrrLog,
                                            $"[TRR][ATLA] {urunAdi} → mükerrer SKU ({skuValue}); atlandı\n");
                                        continue;
                                    }
                                    urunSkulari.Add(skuValue);
                                    cocuklar.Add(TrendruumCocukOlustur(skuValue, stok, salePrice, kdvOrani, productImages, null));
                                }

                                // SKU'lar (ürün + varyantlar) toplu gönderim genelinde benzersiz tutulur
                                foreach (var s in urunSkulari)
                                    gonderilenSkular.Add(s);
                                gonderilenModeller.Add(modelKodu);
                                modelAdlari[modelKodu] = urunAdi;

                                // Trendruum ürünü: name, model_code, category_id, brand_id, description,
                                // [desi, attributes], children_products (SKU listesi)
                                var urunObj = new JObject
                                {
                                    ["name"] = urunAdi,
                                    ["model_code"] = modelKodu,
                                    ["category_id"] = categoryId,
                                    ["brand_id"] = brandId,
                                    ["description"] = aciklama
                                };
                                // Desi is included only when it is positive.
                                if (desi > 0)
                                    urunObj["desi"] = desi;

                                // The attributes key is left out when the selection array is
                                // empty.
                                var urunAttr = BuildTrendruumSecimArray(categoryAttributes, eksenSluglari);
                                if (urunAttr.Count > 0)
                                    urunObj["attributes"] = urunAttr;
                                urunObj["children_products"] = cocuklar;

                                // The label is added at the same index as the product and is used
                                // later for log lines about rejected packages and items.
                                batchProducts.Add(urunObj);
                                batchEtiketleri.Add($"{urunAdi} ({modelKodu})");
                                // Hazırlanan sayaçlar: ürün = hazırlanan grup kodu sayısı,
                                // varyant = toplam hazırlanan SKU sayısı.
                                sayac.HazirlananUrun++;
                                sayac.HazirlananSku += cocuklar.Count;
                            }
                        }
                    }
                }

                // In single-product mode, an empty first page means the SQL matched nothing, which
                // is a different case from a row that was filtered out.
                if (tekMod && offset == 0 && rowCount == 0)
                    tekNeden($"Ürün satırı bulunamadı: urun_tablosu içinde kaynak_adi='{tedarikci}' ve urun_kodu='{tekUrunKodu}' eşleşmedi.");

                // For example, 2500 rows give pages of 1000, 1000 and 500, and the short third
                // page ends the loop. With exactly 2000 rows, a third empty page ends it.
                if (rowCount < batchSize)
                    hasMore = false;
                else
                    offset += batchSize;

                // Nothing passed on this page, so nothing is posted and the loop moves on to the
                // next page or ends.
                if (batchProducts.Count == 0)
                    continue;

                // ≤100 ürünlük parçalara böl; her parçayı ayrı gönder.
                const int parcaLimit = 100;
                int uzunluk = batchProducts.Count;
                for (int start = 0; start < uzunluk; start += parcaLimit)
                {
                    // After an authorization failure, the remaining packages of this page are not
                    // posted.
                    if (yetkiDurdu)
                        break;
                    int tam = Math.Min(parcaLimit, uzunluk - start);
                    var parcaJsonList = new JArray();
                    for (int q = 0; q < tam; q++)
                        parcaJsonList.Add(batchProducts[start + q]);
                    // GetRange keeps the labels in the same positions as the package, so a
                    // rejected index inside the package finds its label.
                    var parcaEtiketleri = batchEtiketleri.GetRange(start, tam);

                    // Only an authorization or security failure returns false. Other failures are
                    // counted and the run continues.
                    if (!await TrendruumParcaGonderAsync(api, parcaJsonList, parcaEtiketleri, magazaAdi, tedarikci, rtbTrrLog, tekMod, sayac, izlenecekBatchler, raporlananRedler, batchIdToplayici))
                    {
                        yetkiDurdu = true;
                    }

                    // There is a one-second pause after each package, including the last one of a
                    // page.
                    await Task.Delay(1000);
                }
            }

            // Toplu gönderim sonuçları (batch_id) — SKU bazlı onaylandı/reddedildi raporu
            if (izlenecekBatchler.Count > 0)
            {
                await TrendruumTopluSonuclariIzleAsync(api, izlenecekBatchler, modelAdlari, raporlananRedler, sayac, magazaAdi, tedarikci, rtbTrrLog, tekMod);
            }

            swAll.Stop();
            // The belirsiz line and the pending-batch line are printed only when their counts are
            // above zero. The stop notice appears only when yetkiDurdu is set.
            UIThreadHelper.AppendTextSafe(rtbTrrLog,
                $"[ÖZET][TRR] {magazaAdi}/{tedarikci}" + Environment.NewLine +
                $"  Hazırlanan ürün (grup kodu): {sayac.HazirlananUrun} | varyant (SKU): {sayac.HazirlananSku}" + Environment.NewLine +
                $"  Gönderilen paket sayısı: {sayac.ParcaGonderilen} | hatalı paket: {sayac.ParcaHatali}" + Environment.NewLine +
                $"  Kuyruğa alınan ürün: {sayac.KuyrugaAlinan} | istekte reddedilen ürün: {sayac.IstekteReddedilen}" + Environment.NewLine +
                $"  Toplu sonuç → oluşturulan SKU (Trendruum onayı bekliyor): {sayac.Basarili} | başarısız SKU: {sayac.Basarisiz} | fiyat kontrolüne takılan SKU: {sayac.FiyatKontrolu}" +
                    (sayac.Belirsiz > 0 ? $" | durumu belirsiz SKU: {sayac.Belirsiz}" : "") + Environment.NewLine +
                    (sayac.SonucuBekleyen > 0 ? $"  Sonucu henüz oluşmayan toplu işlem: {sayac.SonucuBekleyen}" + Environment.NewLine : "") +
                    $"  Açıklaması olmadığı için atlanan: {sayac.AciklamaYok} | görseli olmadığı için atlanan: {sayac.GorselYok}" + Environment.NewLine +
                    $"  Kâr oranı olmadığı için atlanan: {sayac.KarYok} (Kâr Oranları) | kategori eşleştirmesi olmadığı için: {sayac.KategoriYok} (Kategori Eşleştir) | marka eşleştirmesi olmadığı için: {sayac.MarkaYok} (Marka Eşleştir)" + Environment.NewLine +
                (yetkiDurdu ? "  Gönderim yetki/güvenlik hatası nedeniyle yarıda durduruldu." + Environment.NewLine : "") +
                $"  Toplam süre: {swAll.Elapsed}" + Environment.NewLine);
        }
    

        /// <summary>
        /// The variant mapping of a category path must point at the Trendruum category the product
        /// is mapped to now. Rows without a stored category id are not counted against it.
        /// </summary>
        private static async Task<bool> TrendruumVaryantKategorisiUyumluMuAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string kategoriYolu, string categoryId)
        {
            // Counts mapping rows for this category path whose stored category id is non-blank and
            // differs from the current id. For example, stored ids A and blank against current A
            // give 0, so the result is true; a stored B gives false.
            using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM varyant_eslestirme
WHERE platform = 'Trendruum' AND magaza = @m AND tedarikci = @t AND kategori_yolu = @k
  AND TRIM(COALESCE(platform_kategori_id, '')) <> '' AND TRIM(platform_kategori_id) <> @c;", conn))
            {
                cmd.Parameters.AddWithValue("@m", magazaForDb);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@k", kategoriYolu ?? "");
                cmd.Parameters.AddWithValue("@c", (categoryId ?? "").Trim());
                return Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0;
            }
        }

        /// <summary>
        /// Posts one package (≤100 products) to products/bulk. Products refused in the request are
        /// logged and counted; the batch id of an accepted package is kept for result tracking.
        /// Returns false only on an authorization/security failure, which stops the whole send.
        /// </summary>
        private async Task<bool> TrendruumParcaGonderAsync(Services.TrendruumApiClient api, JArray parca, List<string> etiketler, string magazaAdi, string tedarikci,
            RichTextBox log, bool tekMod, TrendruumGonderimSayaci sayac, List<string> izlenecekBatchler, HashSet<string> raporlananRedler, List<string> batchIdToplayici)
        {
            JObject y;
            try
            {
                // A thrown exception counts as a failed package. The run stops only when the HTTP
                // code (taken from a TrendruumApiException, otherwise 0) or the message marks an
                // authorization failure.
                y = await api.TopluUrunOlusturAsync(parca);
            }
            catch (Exception ex)
            {
                sayac.ParcaHatali++;
                UIThreadHelper.AppendTextSafe(log, $"[TRR][ERR] {magazaAdi}/{tedarikci} paket gönderilemedi: {Services.GunlukMaskesi.Maskele(ex.Message)}\n");
                return !TrendruumYetkiHatasiMi((ex as Services.TrendruumApiException)?.HttpKodu ?? 0, ex.Message);
            }
            // A response that is not an exception can still carry a failing status. That case is
            // also counted and logged, and it too stops the run only on an authorization failure.
            int http = TrendruumHttpKodu(y);
            if (!TrendruumYanitBasariliMi(y, http))
            {
                sayac.ParcaHatali++;
                string hata = Services.TrendruumApiClient.HataMesaji(y);
                // At most three product labels are shown, followed by "..." when the package held
                // more.
                UIThreadHelper.AppendTextSafe(log, $"[TRR][ERR] {magazaAdi}/{tedarikci} paket reddedildi ({string.Join(", ", etiketler.Take(3))}{(etiketler.Count > 3 ? "..." : "")}): {hata}\n");
                return !TrendruumYetkiHatasiMi(http, hata);
            }
            sayac.ParcaGonderilen++;
            int reddedilen = 0;
            // Each rejected entry is named by its index into the package labels when the index is
            // in range. Otherwise its model_code is used, or "?" as a last resort. The reason is
            // the message, or else the joined errors.
            foreach (JToken r in (y["rejected"] as JArray) ?? new JArray())
            {
                reddedilen++;
                int idx = TrendruumSayi(r["index"], -1);
                string ad = idx >= 0 && idx < etiketler.Count ? etiketler[idx] : (TrendruumMetin(r["model_code"]) ?? "?");
                string neden = TrendruumMetin(r["message"]) ?? TrendruumDiziMetni(r["errors"], " | ");
                // The key uses the same "model|reason" form as the result poller, so an identical
                // rejection reported again in the batch result is not logged twice.
                raporlananRedler.Add((TrendruumMetin(r["model_code"]) ?? ad) + "|" + neden);
                UIThreadHelper.AppendTextSafe(log, $"[TRR][RED] {ad} → {TrendruumKisalt(Services.GunlukMaskesi.Maskele(neden), 500)}\n");
            }
            sayac.IstekteReddedilen += reddedilen;
            // Queued products are the package size minus the rejections. For example, 100 products
            // with 4 rejected give 96 queued.
            sayac.KuyrugaAlinan += parca.Count - reddedilen;
            // A batch id is kept only when the response contains one. It is also handed to the
            // optional external collector.
            string batchId = TrendruumMetin(y["batch_request_id"]);
            if (batchId != null)
            {
                izlenecekBatchler.Add(batchId);
                batchIdToplayici?.Add(batchId);
            }
            TrendruumUyarilariYaz(y["meta"] as JObject, log, "[TRR][UYARI] ");
            if (tekMod)
                UIThreadHelper.AppendTextSafe(log, $"[TRR] Paket kuyruğa alındı (batch: {batchId ?? "-"}).\n");
            return true;
        }

        /// <summary>
        /// Follows each batch id until Trendruum reports a final state, waiting along
        /// TopluSorguMerdiveni for at most TopluAzamiBekleme, and counts the SKU results.
        /// </summary>
        private async Task TrendruumTopluSonuclariIzleAsync(Services.TrendruumApiClient api, List<string> batchler, Dictionary<string, string> modelAdlari,
            HashSet<string> raporlananRedler, TrendruumGonderimSayaci sayac, string magazaAdi, string tedarikci, RichTextBox log, bool tekMod)
        {
            // Batches are polled one after another, each with its own deadline counted from the
            // moment polling of that batch starts.
            foreach (string batchId in batchler)
            {
                DateTime bitis = DateTime.Now + TopluAzamiBekleme;
                JObject sonuc = null;
                for (int adim = 0; DateTime.Now < bitis; adim++)
                {
                    // The wait comes before each query. Step 0 uses the first ladder entry, and
                    // once the index passes the end, every wait repeats the last entry. The
                    // deadline is checked only before a wait, so the last wait and query can run
                    // past it.
                    await Task.Delay(TopluSorguMerdiveni[Math.Min(adim, TopluSorguMerdiveni.Length - 1)] * 1000);
                    try
                    {
                        JObject y = await api.TopluIstekSonucuAsync(batchId);
                        string durum = (TrendruumMetin(y["status"]) ?? "").ToLowerInvariant();
                        // Only "completed" and "failed" end the polling; any other status keeps
                        // waiting until the deadline.
                        if (durum == "completed" || durum == "failed") { sonuc = y; break; }
                    }
                    catch (Exception ex) when (TrendruumHizKoduKalibi.IsMatch(ex.Message)) { }
                    catch (Exception ex)
                    {
                        UIThreadHelper.AppendTextSafe(log, $"[TRR][ERR] Toplu işlem {batchId} sorgulanamadı: {Services.GunlukMaskesi.Maskele(ex.Message)}\n");
                        break;
                    }
                }
                // A batch that timed out or hit an error leaves sonuc null and counts as
                // SonucuBekleyen.
                if (sonuc == null)
                {
                    sayac.SonucuBekleyen++;
                    continue;
                }
                // Item states: "success" counts as Basarili and is not logged, "price_review"
                // counts as FiyatKontrolu, and "failed" counts as Basarisiz. Any other state
                // counts as Belirsiz and is not logged.
                foreach (JToken it in (sonuc["items"] as JArray) ?? new JArray())
                {
                    string durum = (TrendruumMetin(it["status"]) ?? "").ToLowerInvariant();
                    string model = TrendruumMetin(it["model_code"]) ?? "";
                    string neden = TrendruumMetin(it["message"]) ?? TrendruumDiziMetni(it["errors"], " | ");
                    if (durum == "success") { sayac.Basarili++; continue; }
                    if (durum == "price_review") sayac.FiyatKontrolu++;
                    else if (durum == "failed") sayac.Basarisiz++;
                    else { sayac.Belirsiz++; continue; }
                    // A "model|reason" key already logged, whether at request time or earlier in
                    // polling, is counted but not logged again.
                    if (!raporlananRedler.Add(model + "|" + neden)) continue;
                    // The product name saved at build time is shown when the model code is known;
                    // otherwise the model code itself is shown.
                    string ad = modelAdlari.TryGetValue(model, out string a) ? a : model;
                    UIThreadHelper.AppendTextSafe(log, $"[TRR][{(durum == "failed" ? "RED" : "FİYAT KONTROLÜ")}] {ad} / {TrendruumMetin(it["barcode"]) ?? "?"} → {TrendruumKisalt(Services.GunlukMaskesi.Maskele(neden), 500)}\n");
                }
            }
        }
    }
}
