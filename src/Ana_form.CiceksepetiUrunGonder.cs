/*
 * Reads one supplier's products from local SQLite, filters and prices each one, builds ÇiçekSepeti
 * product JSON and uploads it in chunks. Rows are read a page at a time. Each row passes a fixed
 * sequence of checks: the blacklist, name, stock threshold, price, the profit-rule chain, images,
 * category mapping and, for variant products, variant mapping. Rows that pass become JObjects in a
 * per-page buffer. The buffer is split into chunks and each chunk is uploaded with limited
 * retries, and a summary is logged at the end. The public wrapper runs the same path for a single
 * product code, which also turns on per-row skip reasons and raw request and response logging.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
        public partial class Ana_form : Form
    {
        #region ÇiçekSepeti - Product Sender

        /// <summary>
        /// Sends every eligible product of supplier tedarikci to the store. A non-blank tekUrunKodu
        /// restricts the query to that code and enables detailed logging. batchIdToplayici, when
        /// given, collects the batch ids returned by the API. The run ends early with a log line if
        /// any required input is blank or the API client cannot be built.
        /// </summary>
        private async Task SendCiceksepetiProductsForTedarikciAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string tekUrunKodu = null,
            List<string> batchIdToplayici = null,
            RichTextBox logKutusu = null)
        {
            // Log output goes to the caller's box when one is given, otherwise to richTextBox1.
            var rtbCsLog = logKutusu ?? richTextBox1;
            bool tekMod = !string.IsNullOrWhiteSpace(tekUrunKodu);
            // tekNeden writes skip reasons only in single-product mode, so bulk runs do not log
            // every skipped row. The check on the same line stops before any database or network
            // work if any of the four required inputs is blank.
            Action<string> tekNeden = (string neden) => { if (tekMod) UIThreadHelper.AppendTextSafe(rtbCsLog, "[NEDEN][CS] " + neden + "\n"); }; if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(apiKey))
            {
                UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS] Eksik mağaza/tedarikçi bilgisi.\n");
                return;
            }

            CiceksepetiApiClient api;
            // A constructor exception ends the run after logging its message, so no product rows
            // are read without a usable client.
            try { api = new CiceksepetiApiClient(apiKey, magazaId); }
            catch (Exception ex3)
            {
                UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS] API istemcisi kurulamadı: " + ex3.Message + "\n");
                return;
            }

            // A new connection with this string is opened for each page, and WAL mode and the busy
            // timeout are passed to the SQLite provider.
            string connStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

            // magazaForDb is the store key for every per-store lookup below: blacklist, critical
            // stock, name rules, pricing, code change, category and variant mapping.
            string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

            // --- Kara listeden yasak kodları al ---
            var yasakliKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The blacklist is loaded once before paging starts. Codes are trimmed and compared
            // case-insensitively, and the set is checked against both product codes and variant
            // barcodes.
            using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync();
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = @p AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@p", "ÇiçekSepeti");
                    klCmd.Parameters.AddWithValue("@m", magazaForDb);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync())
                    {
                        while (await klRdr.ReadAsync())
                        {
                            string kk = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(kk)) yasakliKodlar.Add(kk.Trim());
                        }
                    }
                }
            }

            // offset and hasMore drive paging. The counters feed only the final summary line.
            int    batchSize  = 1000;
            int    offset     = 0;
            bool   hasMore    = true;
            int    sentCount  = 0;
            int    bufferedCount = 0;
            int    chunkSent  = 0;
            int    chunkErr   = 0;
            var    swAll      = System.Diagnostics.Stopwatch.StartNew();

            // This set outlives every page, so a SKU already buffered on an earlier page is still
            // rejected later. Comparison ignores case.
            var gonderilenSkular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (hasMore)
            {
                var batchProducts = new List<JObject>();
                int rowCount   = 0;

                // The connection is disposed before the page's products are uploaded, so it is not
                // held open during uploads and delays.
                using (var conn = new SQLiteConnection(connStr))
                {
                    await conn.OpenAsync();

                    string tekKodKosulu = string.IsNullOrWhiteSpace(tekUrunKodu) ? "" : " AND urun_kodu = @tekKod";
                    // ORDER BY rowid keeps LIMIT/OFFSET pages stable. For example, the second page
                    // (offset 1000) reads rows 1001–2000. Both numbers are inlined as integers,
                    // while the supplier and the single code are bound as parameters.
                    string sql = @"
SELECT urun_kodu, urun_adi, kategori_yolu, stok, fiyat, aciklama
FROM urun_tablosu
WHERE kaynak_adi = @kaynak" + tekKodKosulu + @"
ORDER BY rowid
LIMIT " + batchSize + " OFFSET " + offset;

                    // The critical stock threshold is read once per page and applied to both
                    // products and variants.
                    int kritikStok = await GetKritikStokMagazaTedarikciAsync(
                        conn, "ÇiçekSepeti", magazaForDb, (tedarikci?.Trim() ?? string.Empty));

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                        if (!string.IsNullOrWhiteSpace(tekUrunKodu))
                            cmd.Parameters.AddWithValue("@tekKod", tekUrunKodu);

                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                rowCount++;
                                // The trimmed code is the key used for the blacklist and all later
                                // lookups.
                                string urunKodu = (rdr["urun_kodu"]  != null ? rdr["urun_kodu"].ToString()  : "").Trim();

                                if (yasakliKodlar.Contains(urunKodu)) { tekNeden("Ürün bu mağazada kara listede."); continue; }

                                string urunAdi  = (rdr["urun_adi"]   != null ? rdr["urun_adi"].ToString()   : "").Trim();
                                // Name rules run before the length check, so a rule that shortens
                                // the name can cause the row to be skipped.
                                urunAdi = UrunAdiKelimeKurali.Uygula("ÇiçekSepeti", magazaForDb, tedarikci?.Trim() ?? string.Empty, urunAdi, urunKodu);
                                string kategoriYolu = (rdr["kategori_yolu"] != null ? rdr["kategori_yolu"].ToString() : "").Trim();
                                string aciklama = (rdr["aciklama"] != null ? rdr["aciklama"].ToString() : "").Trim();

                                if (string.IsNullOrWhiteSpace(urunAdi) || urunAdi.Length < 3)
                                { tekNeden("Ürün adı boş ya da 3 karakterden kısa."); continue; }
                                // Names over 100 characters are cut to the first 100.
                                if (urunAdi.Length > 100) urunAdi = urunAdi.Substring(0, 100);

                                int stok = 0;
                                // An unparsable stock value leaves stok at 0, which the next
                                // checks reject.
                                int.TryParse(rdr["stok"] != null ? rdr["stok"].ToString() : "0", out stok);
                                // With a threshold set, stock equal to the threshold is also
                                // rejected: with kritikStok 5, a stock of 5 is skipped and 6
                                // passes. With no threshold, only stock of 0 or less is rejected.
                                if (kritikStok > 0 && stok <= kritikStok) { tekNeden("Stok kritik eşiğin altında (stok=" + stok + ", eşik=" + kritikStok + ")."); continue; }
                                else if (stok <= 0) { tekNeden("Ürün stoğu 0."); continue; }

                                decimal salePrice = 0m;
                                // The price is parsed with the invariant culture, so "12.50"
                                // yields 12.5. A failed parse leaves 0, which is skipped.
                                decimal.TryParse(
                                    (rdr["fiyat"] != null ? rdr["fiyat"].ToString() : "0"),
                                    NumberStyles.Any, CultureInfo.InvariantCulture,
                                    out salePrice);
                                if (salePrice <= 0m) { tekNeden("Ürünün fiyatı 0."); continue; }

                                // The brand is read even when the category rule matches, because
                                // the variant price chain below also uses it.
                                string ciceksepetiMarka = await GetProductBrandFromUrunTablosuAsync(conn, tedarikci, urunKodu);
                                // Pricing rules are tried in the order category, brand, "Aralıklı"
                                // type, then "Sabit" type, and the first non-null result wins. If
                                // all four return null, the product is skipped.
                                decimal? ayarliFiyat = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "kategori", kategoriYolu, salePrice);
                                if (!ayarliFiyat.HasValue)
                                    ayarliFiyat = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "marka", ciceksepetiMarka, salePrice);
                                if (!ayarliFiyat.HasValue)
                                    ayarliFiyat = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "tip", "Aralıklı", salePrice);
                                if (!ayarliFiyat.HasValue)
                                    ayarliFiyat = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "tip", "Sabit", salePrice);
                                // 🔧 Kâr oranı zinciri (kategori → marka → tip): ürünü kapsayan kayıt yoksa ürün atlanır
                                if (!ayarliFiyat.HasValue)
                                {
                                    tekNeden("Kâr oranı zinciri eşleşmedi (kategori → marka → tip): bu ürünü kapsayan kayıt yok (Kâr Oranları ekranı).");
                                    continue;
                                }
                                // From here on, salePrice holds the adjusted price, which is what
                                // a product without variants is sent with.
                                salePrice = ayarliFiyat.Value;

                                // A random barcode type takes precedence over prefix/suffix. With
                                // no settings row, all three flags are false and the code stays
                                // unchanged.
                                KodDegistirAyar ciceksepetiKdAyar = await GetCiceksepetiKodDegistirAyarAsync(conn, magazaForDb, tedarikci);
                                bool ciceksepetiRastgele = ciceksepetiKdAyar != null && !string.IsNullOrWhiteSpace(ciceksepetiKdAyar.RastgeleBarkodTipi);
                                bool ciceksepetiBasa = ciceksepetiKdAyar != null && !string.IsNullOrWhiteSpace(ciceksepetiKdAyar.OnKod);
                                bool ciceksepetiArkaya = ciceksepetiKdAyar != null && !string.IsNullOrWhiteSpace(ciceksepetiKdAyar.ArkaKod);
                                string baseCode = urunKodu;
                                if (ciceksepetiRastgele)
                                {
                                    // A stored replacement code is preferred, and a new one is
                                    // generated only when none exists. If both are blank, the
                                    // original code is kept.
                                    String rastgeleKod = await GetCiceksepetiYeniUrunKoduAsync(magazaForDb, urunKodu, tedarikci);
                                    if (string.IsNullOrWhiteSpace(rastgeleKod))
                                        rastgeleKod = RastgeleBarkodServisi.EksikseUret("ÇiçekSepeti", magazaForDb, tedarikci, urunKodu, false);
                                    baseCode = string.IsNullOrWhiteSpace(rastgeleKod) ? urunKodu : rastgeleKod.Trim();
                                }
                                else if (ciceksepetiBasa || ciceksepetiArkaya)
                                {
                                    // For example, OnKod "AB", ArkaKod "X" and product code "123"
                                    // give "AB123X".
                                    baseCode = (ciceksepetiBasa ? ciceksepetiKdAyar.OnKod : "") + urunKodu + (ciceksepetiArkaya ? ciceksepetiKdAyar.ArkaKod : "");
                                }
                                // The derived code is capped at 500 characters.
                                if (baseCode.Length > 500) baseCode = baseCode.Substring(0, 500);

                                // mainProductCode is captured by the local builder below, so every
                                // variant of this product shares it.
                                string mainProductCode = baseCode;
                                bool imgOk = false;
                                string imgNeden = "Bilinmiyor.";
                                JArray imageArr = null;
                                var images = await GetProductImagesAsync(conn, tedarikci, urunKodu);

                                // The list returned by this helper, not the raw list, is what gets
                                // validated and sent.
                                images = await AmazonGonderimYardimcisi.GorselleriUygunlaAsync(
                                    images,
                                    500,
                                    2000,
                                    false,
                                    null);

                                if (images == null || images.Count == 0)
                                    imgNeden = "Ürünün hiç görseli yok.";
                                else
                                {
                                    bool tumuHttps = true;
                                    for (int gi = 0; gi < images.Count; gi++)
                                        if (!images[gi].StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { tumuHttps = false; break; }
                                    if (!tumuHttps) imgNeden = "Görsellerden en az biri https değil.";
                                    else
                                    {
                                        imageArr = new JArray();
                                        for (int gi = 0; gi < images.Count; gi++)
                                            imageArr.Add(images[gi]);
                                        imgOk = true;
                                    }
                                }
                                // An empty image list or a non-https URL skips the product, with
                                // imgNeden giving the reason.
                                if (!imgOk) { tekNeden(imgNeden); continue; }

                                // Kategori eşleştirme
                                var (pazaryeriKat, pazaryeriKategoriAdi) = await GetPazaryeriKategoriIdAsync(
                                    conn, "ÇiçekSepeti", magazaForDb, tedarikci, kategoriYolu);

                                // A missing mapping and a mapped id that is not an integer are
                                // reported with the same reason.
                                if (string.IsNullOrWhiteSpace(pazaryeriKat))
                                {
                                    tekNeden("Kategori eşleştirmesi yok: '" + kategoriYolu + "'.");
                                    continue;
                                }
                                if (!long.TryParse(pazaryeriKat.Trim(), out long categoryId))
                                {
                                    tekNeden("Kategori eşleştirmesi yok: '" + kategoriYolu + "'.");
                                    continue;
                                }

                                // Category attributes are looked up by the mapped category name,
                                // not by the local category path.
                                List<object> categoryAttributes = await GetAttributesAsync(conn, pazaryeriKategoriAdi);

                                string aciklamaSon = CiceksepetiAciklamaHazirla(aciklama, urunAdi);

                                // Only the stock code, quantity, price and attributes vary per
                                // call. The other fields come from the current product, and the
                                // list price is set equal to the sale price.
                                JObject CiceksepetiUrunOlustur(string stokKodu, int stokAdedi, decimal fiyat, JArray ozellikler)
                                {
                                    return new JObject
                                    {
                                        ["mainProductCode"] = mainProductCode,
                                        ["productName"] = urunAdi,
                                        ["imageUrl"]    = imageArr,
                                        ["description"] = aciklamaSon,
                                        ["categoryId"]  = categoryId,
                                        ["stockCode"]   = stokKodu,
                                        ["brandId"]     = 31000,
                                        ["preparationDay"] = 1,
                                        ["warrantyPeriod"] = 90,
                                        ["stockInformationDetailDto"] = new JObject
                                        {
                                            ["stockCode"] = stokAdedi,
                                            ["salePrice"] = fiyat,
                                            ["listPrice"] = fiyat
                                        },
                                        ["attributes"] = ozellikler,
                                        ["campaignDescription"] = ""
                                    };
                                }

                                // Varyantları eşleştirilmiş varyant değerlerine göre filtrele.
                                var variantDetails = await GetVariantDetailsAsync(conn, tedarikci, urunKodu);

                                // Products with variant rows send one entry per accepted variant.
                                // Otherwise the product itself is sent once.
                                if (variantDetails != null && variantDetails.Count > 0)
                                {
                                    // Eşleştirilmiş varyant değerleri kümesi.
                                    var eslestirilmisVaryantlar = await GetMappedVariantBarcodesAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, kategoriYolu);

                                    // Eşleşme yoksa ürün atlanır
                                    if (eslestirilmisVaryantlar == null || eslestirilmisVaryantlar.Count == 0)
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS][ATLA] " + urunAdi + " → varyantlı ürün ama bu kategori için varyant eşleştirmesi yok (Varyant Eşleştirme ekranından eşleştirin)\n");
                                        continue;
                                    }

                                    // Yalnızca eşleştirilmiş varyantlar
                                    var filtered = new List<(string Barkod, int Stok, string Fiyat)>();
                                    // Only variants whose trimmed barcode appears in the mapped
                                    // set are kept.
                                    for (int v = 0; v < variantDetails.Count; v++)
                                    {
                                        string vb = (variantDetails[v].Item1 ?? "").Trim();
                                        if (!string.IsNullOrWhiteSpace(vb) && eslestirilmisVaryantlar.Contains(vb))
                                            filtered.Add(variantDetails[v]);
                                    }

                                    // Tüm varyantlar eşleşmemişse ürünü atla (gönderilecek varyant yok)
                                    if (filtered.Count == 0)
                                    {
                                        UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS][ATLA] " + urunAdi + " → varyantlarının hiçbiri eşleştirilmiş değerlerle örtüşmüyor\n");
                                        continue;
                                    }

                                    for (int v = 0; v < filtered.Count; v++)
                                    {
                                        string originalVariantBarcode = (filtered[v].Barkod ?? "").Trim();
                                        // Each variant repeats the product-level checks
                                        // (blacklist, threshold, zero stock, zero price) using its
                                        // own barcode, stock and price.
                                        if (string.IsNullOrWhiteSpace(originalVariantBarcode)) { tekNeden("Varyant barkodu boş."); continue; }

                                        if (yasakliKodlar.Contains(originalVariantBarcode)) { tekNeden("Varyant bu mağazada kara listede: " + originalVariantBarcode); continue; }

                                        string variantCode = null;
                                        int vStock = filtered[v].Stok;
                                        if (kritikStok > 0 && vStock <= kritikStok) { tekNeden("Varyant stoğu kritik eşiğin altında (stok=" + vStock + ", eşik=" + kritikStok + "): " + originalVariantBarcode); continue; }
                                        if (vStock <= 0) { tekNeden("Varyant stoğu 0: " + originalVariantBarcode); continue; }

                                        decimal vBase = 0m;
                                        decimal.TryParse(filtered[v].Fiyat ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out vBase);
                                        if (vBase <= 0m) { tekNeden("Varyant fiyatı 0: " + originalVariantBarcode); continue; }

                                        // The variant's own base price goes through the same
                                        // four-step rule chain, reusing the parent product's
                                        // category and brand.
                                        decimal? vAdjusted = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "kategori", kategoriYolu, vBase);
                                        if (!vAdjusted.HasValue)
                                            vAdjusted = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "marka", ciceksepetiMarka, vBase);
                                        if (!vAdjusted.HasValue)
                                            vAdjusted = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "tip", "Aralıklı", vBase);
                                        if (!vAdjusted.HasValue)
                                            vAdjusted = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, "tip", "Sabit", vBase);
                                        if (!vAdjusted.HasValue) { tekNeden("Varyant için kâr oranı eşleşmedi: " + originalVariantBarcode + " (Kâr Oranları ekranı)"); continue; }

                                        // Varyant kodu dönüşümü
                                        variantCode = await ResolveCiceksepetiProductCodeAsync(
                                            conn, magazaForDb, tedarikci, originalVariantBarcode,
                                            true, true);
                                        if (string.IsNullOrWhiteSpace(variantCode)) { tekNeden("Varyant kodu dönüşümü boş döndü: " + originalVariantBarcode); continue; }

                                        // Varyant için kategori matris attribute'ları + variant matris attribute'ları
                                        var catMatrixAttrs = await GetVariantAttributesAsync(conn, "ÇiçekSepeti", magazaForDb, tedarikci, kategoriYolu, originalVariantBarcode);

                                        // Variant matrix attributes are added first. A category
                                        // attribute is added only if its attributeId is not
                                        // already present. For example, matrix id A1 plus category
                                        // ids A1 and B2 give matrix A1 and category B2. Matrix
                                        // entries without a readable id are still kept, but such
                                        // category entries are dropped.
                                        var attrsList = new List<object>();
                                        var baseAttrIds = new HashSet<string>(StringComparer.Ordinal);
                                        if (catMatrixAttrs != null)
                                        {
                                            foreach (var cm in catMatrixAttrs)
                                            {
                                                attrsList.Add(cm);
                                                try { string aid = ((dynamic)cm).attributeId; if (!string.IsNullOrWhiteSpace(aid)) baseAttrIds.Add(aid); } catch { }
                                            }
                                        }
                                        if (categoryAttributes != null)
                                        {
                                            foreach (var va in categoryAttributes)
                                            {
                                                string vaid = null;
                                                try { vaid = ((dynamic)va).attributeId; } catch { vaid = null; }
                                                if (!string.IsNullOrWhiteSpace(vaid) && !baseAttrIds.Contains(vaid))
                                                    attrsList.Add(va);
                                            }
                                        }
                                        // The merged list is converted to the API attribute shape.
                                        JArray attrsArr = BuildCiceksepetiAttributesArray(attrsList);

                                        // Aynı SKU iki kez gönderilmez.
                                        if (!gonderilenSkular.Add(variantCode)) { UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS][ATLA] " + urunAdi + " → mükerrer varyant SKU (" + variantCode + ") - kaynak veride aynı barkod birden fazla; atlandı\n"); continue; }

                                        // Each variant entry uses the variant's stock and adjusted
                                        // price, and shares the parent's name, images and
                                        // category.
                                        batchProducts.Add(CiceksepetiUrunOlustur(variantCode, vStock, vAdjusted.Value, attrsArr));
                                    }
                                }
                                else
                                {
                                    // Varyantsız ürün — SKU tekilleştirme
                                    if (!gonderilenSkular.Add(baseCode)) { UIThreadHelper.AppendTextSafe(rtbCsLog, "[CS][ATLA] " + urunAdi + " → mükerrer SKU (" + baseCode + "); atlandı\n"); continue; }

                                    // rowCount counts every row read, skipped ones included, so
                                    // the paging decision below does not depend on the filters.
                                    batchProducts.Add(CiceksepetiUrunOlustur(baseCode, stok, salePrice, BuildCiceksepetiAttributesArray(categoryAttributes)));
                                }
                            }
                        }
                    }
                }

                // The "no row found" reason is logged only in single-product mode, and only when
                // the very first page is empty.
                if (tekMod && offset == 0 && rowCount == 0)
                    tekNeden("Ürün satırı bulunamadı: urun_tablosu içinde kaynak_adi='" + tedarikci + "' ve urun_kodu='" + tekUrunKodu + "' eşleşmedi.");
                // A short page ends paging and a full page advances the offset. A page of exactly
                // 1000 rows triggers one more query, which may return nothing.
                if (rowCount < batchSize) hasMore = false; else offset += batchSize;

                // A page where every row was skipped uploads nothing but still continues with the
                // next page, if any.
                if (batchProducts.Count == 0) continue;

                bufferedCount += batchProducts.Count;
                var chunks = new List<List<JObject>>();
                // For example, if CsFarkPaketBoyutu were 50, 120 products would become chunks of
                // 50, 50 and 20.
                for (int i = 0; i < batchProducts.Count; i += CsFarkPaketBoyutu)
                    chunks.Add(batchProducts.GetRange(i, Math.Min(CsFarkPaketBoyutu, batchProducts.Count - i)));

                for (int ci = 0; ci < chunks.Count; ci++)
                {
                    var products = new JArray();
                    foreach (var p in chunks[ci]) products.Add(p);

                    bool ok = false;
                    string lastErr = null;

                    // Each chunk gets at most three attempts, and a successful upload breaks out
                    // at once.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            // The raw request and response are dumped only in single-product mode.
                            if (tekMod) UIThreadHelper.AppendTextSafe(rtbCsLog, "[HAM İSTEK] products (create):\n" + products.ToString(Newtonsoft.Json.Formatting.Indented) + "\n[HAM-SON]\n");
                            var response = await api.UrunYukleAsync(products, System.Threading.CancellationToken.None);
                            if (tekMod) UIThreadHelper.AppendTextSafe(rtbCsLog, "[HAM YANIT] " + (response == null ? "(boş)" : response.ToString(Newtonsoft.Json.Formatting.Indented)) + "\n[HAM-SON]\n");
                            ok = true;
                            chunkSent++;
                            sentCount += chunks[ci].Count;

                            // Batch ID takibi — yanıt '{batchId:...}' veya '{data:{batchId:...}}' biçiminde olabiliyor.
                            string bId = response?["batchId"]?.ToString();
                            if (bId == null) bId = response?.SelectToken("data.batchId")?.ToString();
                            if (!string.IsNullOrWhiteSpace(bId) && batchIdToplayici != null && !batchIdToplayici.Contains(bId))
                                batchIdToplayici.Add(bId);

                            UIThreadHelper.AppendTextSafe(rtbCsLog, "[OK][CS] " + magazaAdi + "/" + tedarikci + " → chunk size: " + chunks[ci].Count + " batch=" + (string.IsNullOrWhiteSpace(bId) ? "(null)" : bId) + "\n");
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastErr = ex.Message;
                            // Fatal: kimlik doğrulama hatası,
                            if (lastErr != null && lastErr.Contains("401")) break;
                            if (lastErr != null && lastErr.Contains("429") && attempt < 2)
                            {
                                // The backoff doubles per attempt and is capped at 15000 ms. If
                                // CsPaketAraligiMs were 4000, the waits would be 4000 and 8000.
                                int wait = CsPaketAraligiMs * (int)Math.Pow(2, attempt);
                                if (wait > 15000) wait = 15000;
                                await Task.Delay(wait);
                                continue;
                            }
                            break;
                        }
                    }

                    // A failed chunk is counted and logged, and the remaining chunks still go out.
                    if (!ok)
                    {
                        chunkErr++;
                        UIThreadHelper.AppendTextSafe(rtbCsLog, "[ERR][CS] " + magazaAdi + "/" + tedarikci + " → " + (lastErr ?? "bilinmeyen hata") + "\n");
                    }

                    // This pause follows every chunk, whether it succeeded or failed, including
                    // the last one.
                    await Task.Delay(15000);
                }
            }
            // bufferedCount minus sentCount is the number of products in chunks that failed.
            swAll.Stop();
            UIThreadHelper.AppendTextSafe(rtbCsLog,
                "[ÖZET][CS] " + magazaAdi + "/" + tedarikci + Environment.NewLine +
                "  Buffer'a eklenen toplam ürün: " + bufferedCount + Environment.NewLine +
                "  Gönderilen chunk sayısı: " + chunkSent + Environment.NewLine +
                "  Hatalı chunk sayısı: " + chunkErr + Environment.NewLine +
                "  Toplam gönderilen ürün: " + sentCount + Environment.NewLine +
                "  Toplam süre: " + swAll.Elapsed + Environment.NewLine);
        }
        #endregion

        #region ÇiçekSepeti — Tekli Test Gönderimi

        /// <summary>
        /// Uploads a single product code through the bulk path, which turns on skip reasons and raw
        /// request logging, and writes to the given log box.
        /// </summary>
        public Task TekUrunCiceksepetineGonderAsync(
            string magazaAdi,
            string magazaId,
            string tedarikci,
            string apiKey,
            string urunKodu,
            List<string> batchIdToplayici,
            RichTextBox logKutusu)
        {
            return SendCiceksepetiProductsForTedarikciAsync(
                magazaAdi, magazaId, tedarikci, apiKey,
                tekUrunKodu: urunKodu,
                batchIdToplayici: batchIdToplayici,
                logKutusu: logKutusu);
        }

        // GetAttributesAsync / GetVariantAttributesAsync satırlarını ÇiçekSepeti özellik dizisine çevirir.
        private static JArray BuildCiceksepetiAttributesArray(IEnumerable<object> ozellikler)
        {
            // A null input yields an empty array. An attributeId or attributeValueId that does not
            // parse becomes 0, and TextLength is always 0.
            var dizi = new JArray();
            foreach (var o in ozellikler ?? new List<object>())
            {
                var j = JObject.FromObject(o);
                long.TryParse(j["attributeId"]?.ToString(), out long id);
                long.TryParse(j["attributeValueId"]?.ToString(), out long degerId);
                dizi.Add(new JObject { ["id"] = id, ["ValueId"] = degerId, ["TextLength"] = 0 });
            }
            return dizi;
        }

        #endregion
    }
}
