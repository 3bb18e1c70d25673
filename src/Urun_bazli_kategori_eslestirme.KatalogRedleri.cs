/*
 * Resolves an N11 stock code to a local product record and uses that lookup to collect and process
 * N11 catalog rejections. GetProductRecordByCodeAndStoreAsync reads mapping tables from the N11
 * database and product tables from the OpenCart database, trying several match strategies in a
 * fixed order and returning the first hit. ReadProductFromReader turns whichever row matched into
 * a ProductRecord. ScanAndLogKatalogRejectionsAsync pages rejected products from the N11 REST API
 * per store and upserts them into n11_katalog_redleri. HealKatalogRejectionsAsync then reads rows
 * where mudahale_edildi = 0 and runs delete, record, treat and mark steps on each one.
 * TryGetCategoryFromN11CatalogAsync separately asks the N11 SOAP catalog service for a category
 * id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // =========================================================================
    // BÖLÜM 1: ÜRÜN BAZLI KATEGORİ EŞLEŞTİRME (Gelişmiş N11 Toplu Yayın Paneli)
    // =========================================================================
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Tries five lookups in order and returns the first product found: the yeni_urun_kodlari
        /// mapping, prefix/suffix stripping from kod_degistir_ayarlari, a direct product-code
        /// match, a variant barcode match, and a longest-contained-code match. The last three are
        /// limited to suppliers that magaza_tedarikci_secimi links to this store on N11. Returns
        /// null when the code is blank or no step matches. A null store is bound as an empty
        /// string.
        /// </summary>
        private async Task<ProductRecord> GetProductRecordByCodeAndStoreAsync(string n11Code, string magazaForDb)
        {
            // A blank code returns null before any connection is opened.
            if (string.IsNullOrWhiteSpace(n11Code))
            {
                return null;
            }

            // Every later step compares against the trimmed code, so surrounding spaces in the
            // input never affect a match.
            string cleanN11Code = n11Code.Trim();

            // This connection holds urun_tablosu and urun_varyantlari and stays open across all
            // steps. The mapping tables are read through separate connections to _n11DbPath.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();

                // ADIM 0: Yeni ürün kodu kaydı üzerinden kesin eşleşme
                try
                {
                    // Any exception in this step is swallowed by the empty catch, and lookup then
                    // falls through to the stripping step.
                    using (SQLiteConnection connN11 = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;"))
                    {
                        await connN11.OpenAsync();
                        // The stored new code is trimmed and compared case-insensitively against
                        // the input, and the store must match exactly. The row gives the original
                        // product code and its supplier.
                        using (SQLiteCommand cmdN11 = new SQLiteCommand("SELECT urun_kodu, tedarikci FROM yeni_urun_kodlari WHERE TRIM(yeni_urun_kodu) = @nk COLLATE NOCASE AND magaza = @m LIMIT 1", connN11))
                        {
                            cmdN11.Parameters.AddWithValue("@nk", cleanN11Code);
                            cmdN11.Parameters.AddWithValue("@m", magazaForDb ?? "");
                            using (System.Data.Common.DbDataReader rdrN11 = await cmdN11.ExecuteReaderAsync())
                            {
                                if (await rdrN11.ReadAsync())
                                {
                                    string original = rdrN11["urun_kodu"]?.ToString();
                                    string ted = rdrN11["tedarikci"]?.ToString();
                                    // Both values must be non-blank, because each follow-up query
                                    // filters on code and supplier together.
                                    if (!string.IsNullOrWhiteSpace(original) && !string.IsNullOrWhiteSpace(ted))
                                    {
                                        // The original code is tried first as a main product code
                                        // of that supplier.
                                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = TRIM(@u) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                        {
                                            cmd.Parameters.AddWithValue("@u", original);
                                            cmd.Parameters.AddWithValue("@t", ted);
                                            using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                                            {
                                                if (await rdr.ReadAsync())
                                                {
                                                    return ReadProductFromReader(rdr);
                                                }
                                            }
                                        }

                                        // If that fails, the original code is treated as a variant
                                        // barcode. Its parent urun_kodu is then loaded from
                                        // urun_tablosu with the same supplier.
                                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_kodu FROM urun_varyantlari WHERE TRIM(varyant_barkod) = TRIM(@u) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                        {
                                            cmd.Parameters.AddWithValue("@u", original);
                                            cmd.Parameters.AddWithValue("@t", ted);
                                            object f = await cmd.ExecuteScalarAsync();
                                            if (f != null)
                                            {
                                                using (SQLiteCommand cmd2 = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = TRIM(@pu) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                                {
                                                    cmd2.Parameters.AddWithValue("@pu", f.ToString());
                                                    cmd2.Parameters.AddWithValue("@t", ted);
                                                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd2.ExecuteReaderAsync())
                                                    {
                                                        if (await rdr.ReadAsync())
                                                        {
                                                            return ReadProductFromReader(rdr);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Reverse strip from kod_degistir_ayarlari
                try
                {
                    // This step is also wrapped in an empty catch, so an error here moves on to
                    // the store-supplier queries below.
                    using (SQLiteConnection connN11 = new SQLiteConnection("Data Source=" + _n11DbPath + ";Version=3;Journal Mode=WAL;"))
                    {
                        await connN11.OpenAsync();
                        // Reads every N11 prefix/suffix rule for the store, one row per supplier.
                        // Each rule is tried in turn until one yields a product.
                        using (SQLiteCommand cmdN11 = new SQLiteCommand("SELECT tedarikci, on_kod, arka_kod FROM kod_degistir_ayarlari WHERE platform = 'N11' AND magaza = @m", connN11))
                        {
                            cmdN11.Parameters.AddWithValue("@m", magazaForDb ?? "");
                            using (System.Data.Common.DbDataReader rdrN11 = await cmdN11.ExecuteReaderAsync())
                            {
                                while (await rdrN11.ReadAsync())
                                {
                                    string ted = rdrN11["tedarikci"]?.ToString() ?? "";
                                    string onK = rdrN11["on_kod"]?.ToString()?.Trim() ?? "";
                                    string arkaK = rdrN11["arka_kod"]?.ToString()?.Trim() ?? "";
                                    // A rule with neither prefix nor suffix could not change any
                                    // code, so it is skipped.
                                    if (string.IsNullOrWhiteSpace(onK) && string.IsNullOrWhiteSpace(arkaK)) continue;

                                    // An empty prefix or suffix always matches, so a rule with
                                    // only one side set still applies.
                                    if (cleanN11Code.StartsWith(onK, StringComparison.OrdinalIgnoreCase) && cleanN11Code.EndsWith(arkaK, StringComparison.OrdinalIgnoreCase))
                                    {
                                        int startIdx = onK.Length;
                                        // Example: with prefix "AB", suffix "X" and code "AB123X",
                                        // startIdx is 2 and lenRemove is 6 - 2 - 1 = 3, giving
                                        // "123". A code of "ABX" gives 0 and is skipped, so an
                                        // empty original is never searched.
                                        int lenRemove = cleanN11Code.Length - onK.Length - arkaK.Length;
                                        if (lenRemove > 0)
                                        {
                                            // The stripped code is looked up like step 0: first as
                                            // a product code and then as a variant barcode, using
                                            // this rule's supplier.
                                            string original = cleanN11Code.Substring(startIdx, lenRemove).Trim();
                                            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = TRIM(@u) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                            {
                                                cmd.Parameters.AddWithValue("@u", original);
                                                cmd.Parameters.AddWithValue("@t", ted);
                                                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                                                {
                                                    if (await rdr.ReadAsync())
                                                    {
                                                        return ReadProductFromReader(rdr);
                                                    }
                                                }
                                            }
                                            
                                            using (SQLiteCommand cmd = new SQLiteCommand("SELECT urun_kodu FROM urun_varyantlari WHERE TRIM(varyant_barkod) = TRIM(@u) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                            {
                                                cmd.Parameters.AddWithValue("@u", original);
                                                cmd.Parameters.AddWithValue("@t", ted);
                                                object f = await cmd.ExecuteScalarAsync();
                                                if (f != null)
                                                {
                                                    using (SQLiteCommand cmd2 = new SQLiteCommand("SELECT * FROM urun_tablosu WHERE TRIM(urun_kodu) = TRIM(@pu) COLLATE NOCASE AND TRIM(kaynak_adi) = TRIM(@t) COLLATE NOCASE LIMIT 1", conn))
                                                    {
                                                        cmd2.Parameters.AddWithValue("@pu", f.ToString());
                                                        cmd2.Parameters.AddWithValue("@t", ted);
                                                        using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd2.ExecuteReaderAsync())
                                                        {
                                                            if (await rdr.ReadAsync())
                                                            {
                                                                return ReadProductFromReader(rdr);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // ADIM A: MAĞAZA/PLATFORM KAYNAĞINA ÖZEL KESİN EŞLEŞME
                using (SQLiteCommand cmdN11 = new SQLiteCommand("SELECT u.* FROM urun_tablosu u INNER JOIN magaza_tedarikci_secimi mts ON TRIM(u.kaynak_adi) = TRIM(mts.tedarikci) COLLATE NOCASE WHERE TRIM(u.urun_kodu) = @u COLLATE NOCASE AND mts.platform = 'N11'  AND mts.magaza = @m LIMIT 1", conn))
                {
                    // Step A matches the trimmed code directly against product codes. Only
                    // suppliers linked to this store on the N11 platform are considered.
                    cmdN11.Parameters.AddWithValue("@u", cleanN11Code);
                    cmdN11.Parameters.AddWithValue("@m", magazaForDb ?? "");
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmdN11.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync()) return ReadProductFromReader(rdr);
                    }
                }

                // ADIM B: VARYANT/BARKOD ÜZERİNDEN KESİN EŞLEŞME
                using (SQLiteCommand cmdN11 = new SQLiteCommand("SELECT u.* FROM urun_tablosu u INNER JOIN urun_varyantlari v ON TRIM(u.urun_kodu) = TRIM(v.urun_kodu) COLLATE NOCASE AND TRIM(u.kaynak_adi) = TRIM(v.kaynak_adi) COLLATE NOCASE INNER JOIN magaza_tedarikci_secimi mts ON TRIM(u.kaynak_adi) = TRIM(mts.tedarikci) COLLATE NOCASE WHERE TRIM(v.varyant_barkod) = @v COLLATE NOCASE AND mts.platform = 'N11'  AND mts.magaza = @m LIMIT 1", conn))
                {
                    // Step B matches the code against variant barcodes. It returns the parent
                    // product row through joins on both code and supplier, still limited to
                    // suppliers selected for the store.
                    cmdN11.Parameters.AddWithValue("@v", cleanN11Code);
                    cmdN11.Parameters.AddWithValue("@m", magazaForDb ?? "");
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmdN11.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync()) return ReadProductFromReader(rdr);
                    }
                }

                // ADIM C: EN ÖZGÜL ÇAPRAZ İÇERİR EŞLEŞME
                using (SQLiteCommand cmdN11 = new SQLiteCommand("SELECT u.* FROM urun_tablosu u INNER JOIN magaza_tedarikci_secimi mts ON TRIM(u.kaynak_adi) = TRIM(mts.tedarikci) COLLATE NOCASE WHERE IFNULL(TRIM(u.urun_kodu), '') <> '' AND @n11Code LIKE '%' || TRIM(u.urun_kodu) || '%' AND mts.platform = 'N11'  AND mts.magaza = @m ORDER BY LENGTH(u.urun_kodu) DESC LIMIT 1", conn))
                {
                    // Step C accepts any non-blank local product code that appears inside the N11
                    // code, and the longest such code wins. Example: for "PRE-12345-S", the
                    // candidates "123" and "12345" both match and "12345" is returned. SQLite LIKE
                    // ignores ASCII case here.
                    cmdN11.Parameters.AddWithValue("@n11Code", cleanN11Code);
                    cmdN11.Parameters.AddWithValue("@m", magazaForDb ?? "");
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmdN11.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync()) return ReadProductFromReader(rdr);
                    }
                }
            }
            // Reached only when all five steps found nothing.
            return null;
        }

        /// <summary>
        /// Maps one row to a ProductRecord by column name. The reader must come from a query
        /// returning all urun_tablosu columns, which is why every lookup above selects * or u.*.
        /// The ToInt and ToStr helpers handle each value.
        /// </summary>
        private ProductRecord ReadProductFromReader(SQLiteDataReader reader)
        {
            return new ProductRecord
            {
                UrunId = ToInt(reader["urun_id"]),
                KaynakAdi = ToStr(reader["kaynak_adi"]),
                UrunKodu = ToStr(reader["urun_kodu"]),
                KdvOrani = ToStr(reader["kdv_orani"]),
                UrunAdi = ToStr(reader["urun_adi"]),
                Aciklama = ToStr(reader["aciklama"]),
                KategoriYolu = ToStr(reader["kategori_yolu"]),
                Fiyat = ToStr(reader["fiyat"]),
                Stok = ToStr(reader["stok"]),
                Resim1 = ToStr(reader["resim_1"]),
                Resim2 = ToStr(reader["resim_2"]),
                Resim3 = ToStr(reader["resim_3"]),
                Resim4 = ToStr(reader["resim_4"]),
                Marka = ToStr(reader["marka"]),
                Renk = ToStr(reader["renk"]),
                Beden = ToStr(reader["beden"]),
                En = ToStr(reader["en"]),
                Boy = ToStr(reader["boy"]),
                Yukseklik = ToStr(reader["yukseklik"])
            };
        }


        /// <summary>
        /// Sends a SOAP SearchCatalogRequest for the keyword within the given category and returns
        /// the categoryId of the first product in the response. Returns 0 for invalid input, a
        /// short keyword, no match, or any exception.
        /// </summary>
        private async Task<long> TryGetCategoryFromN11CatalogAsync(List<N11StoreInfo> stores, string keyword, long categoryId)
        {
            // A blank keyword, no stores, or a non-positive category returns 0 without logging.
            if (string.IsNullOrWhiteSpace(keyword) || stores == null || stores.Count == 0 || categoryId <= 0)
            {
                return 0;
            }

            // Credentials always come from the first store in the list, whatever the other entries
            // contain.
            string appKey = stores[0].AppKey;
            string appSecret = stores[0].AppSecret;
            // The 10-character check below applies to this cleaned text, which LimitText caps at
            // 80, not to the raw keyword.
            string cleanKeyword = LimitText(CleanText(keyword), 80);

            // Titles shorter than 10 return 0 without any request.
            if (cleanKeyword.Length < 10)
            {
                AppendLog("[KATALOG ATLANDI] Urun adi 10 karakterden kisa: " + cleanKeyword);
                return 0;
            }

            // XML-escapes characters such as < and & so the title cannot break the envelope's
            // structure.
            string escapedKeyword = System.Security.SecurityElement.Escape(cleanKeyword);
            // The auth values and category id are inserted without escaping. currentPage is fixed
            // at 0, so only the first result page is read.
            string soapBody = string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:sch=\"http://www.n11.com/ws/schemas\">\n" +
                "   <soapenv:Header/>\n" +
                "   <soapenv:Body>\n" +
                "      <sch:SearchCatalogRequest>\n" +
                "         <auth>\n" +
                "            <appKey>{0}</appKey>\n" +
                "            <appSecret>{1}</appSecret>\n" +
                "         </auth>\n" +
                "         <productTitles>{2}</productTitles>\n" +
                "         <categoryId>{3}</categoryId>\n" +
                "         <uscs></uscs>\n" +
                "         <brandName></brandName>\n" +
                "         <catalogIds></catalogIds>\n" +
                "         <currentPage>0</currentPage>\n" +
                "      </sch:SearchCatalogRequest>\n" +
                "   </soapenv:Body>\n" +
                "</soapenv:Envelope>",
                appKey, appSecret, escapedKeyword, categoryId);

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // A new client is created per call with a 10-second limit. A timeout surfaces
                    // as an exception and goes to the catch below, returning 0.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    using (StringContent catalogContent = new StringContent(soapBody, Encoding.UTF8, "text/xml"))
                    {
                        // The header is rebuilt so that it ends up as text/xml with the charset
                        // set to utf-8.
                        catalogContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                        catalogContent.Headers.ContentType.CharSet = "utf-8";

                        HttpRequestMessage catalogRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.n11.com/ws/CatalogService.wsdl")
                        {
                            Content = catalogContent
                        };
                        // The request carries a SOAPAction header whose value is an empty quoted
                        // string.
                        catalogRequest.Headers.Add("SOAPAction", "\"\"");

                        // The status code is not checked before parsing. An error response simply
                        // fails the regex and is logged with its status.
                        HttpResponseMessage catalogResponse = await httpClient.SendAsync(catalogRequest);
                        string catalogXml = await catalogResponse.Content.ReadAsStringAsync();
                        // Takes only the first product element, with any namespace prefix allowed.
                        // Singleline lets the lazy body span line breaks.
                        Match catalogProductMatch = Regex.Match(
                            catalogXml,
                            "<(?:[\\w\\-]+:)?product>(.*?)</(?:[\\w\\-]+:)?product>",
                            RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        // The categoryId is searched only inside that first product's body, so ids
                        // elsewhere in the response are ignored.
                        Match catalogCategoryMatch = catalogProductMatch.Success
                            ? Regex.Match(
                                catalogProductMatch.Groups[1].Value,
                                "<(?:[\\w\\-]+:)?categoryId>(\\d+)</(?:[\\w\\-]+:)?categoryId>",
                                RegexOptions.IgnoreCase)
                            : Match.Empty;

                        if (catalogCategoryMatch.Success)
                        {
                            // An overlong digit run would throw OverflowException here, which the
                            // catch turns into a return value of 0.
                            return Convert.ToInt64(catalogCategoryMatch.Groups[1].Value);
                        }

                        // For the log, line breaks are flattened and the body is cut to 400
                        // characters plus "...".
                        string catalogPreview = (catalogXml ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
                        if (catalogPreview.Length > 400)
                        {
                            catalogPreview = catalogPreview.Substring(0, 400) + "...";
                        }

                        AppendLog(
                            "[KATALOG YANIT] HTTP=" + ((int)catalogResponse.StatusCode).ToString() +
                            " | aranan=" + cleanKeyword +
                            " | kategori=" + categoryId.ToString() +
                            " | yanit=" + catalogPreview);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged, and the method then returns 0.
                AppendLog("[KATALOG HATA] " + ex.GetType().Name + " | " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// For each store, collects products in CatalogRejected or Rejected status from the N11
        /// product-query API. Each one is resolved to a local product and upserted into
        /// n11_katalog_redleri in the _targetDbPath database. The tedarikci argument is passed only
        /// to the product lookup.
        /// </summary>
        private async Task ScanAndLogKatalogRejectionsAsync(List<N11StoreInfo> targetStores, string tedarikci)
        {
            AppendLog("[HASTANE] N11 Katalog Red Tarayıcısı seçili mağazalar için çalıştırılıyor...");
            
            // Each status is paged separately, and items from both lists go into one collection
            // per store.
            string[] redStatuleri = new string[] { "CatalogRejected", "Rejected" };
            int yeniHastaSayisi = 0;

            if (targetStores == null || targetStores.Count == 0)
            {
                return;
            }

            foreach (N11StoreInfo store in targetStores)
            {
                // The pause gate and stop flag are checked before each store, each page and each
                // item. Setting _stopRequested ends the current loop at its next check.
                await DuraklatmaKapisiAsync();
                if (_stopRequested) break;

                List<JToken> rawRejects = new List<JToken>();
                // A new client per store carries that store's appkey and appsecret as default
                // headers on every page request.
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("appkey", store.AppKey);
                    httpClient.DefaultRequestHeaders.Add("appsecret", store.AppSecret);

                    foreach (string statu in redStatuleri)
                    {
                        // Paging starts at 0 with 100 items per page. It ends on a non-success
                        // status, an empty or missing content array, or a last flag that is true
                        // or absent.
                        int page = 0;
                        while (true)
                        {
                            await DuraklatmaKapisiAsync();
                            if (_stopRequested) break;

                            string url = $"https://api.n11.com/ms/product-query?page={page}&size=100&productStatus={Uri.EscapeDataString(statu)}";
                            AppendLog($"[HASTANE-API] {store.MagazaAdi} - '{statu}' listesi çekiliyor (Sayfa: {page})...");
                            
                            HttpResponseMessage response = await httpClient.GetAsync(url);
                            if (!response.IsSuccessStatusCode) break;

                            string json = await response.Content.ReadAsStringAsync();
                            // A body that is not valid JSON throws here. There is no catch in this
                            // method, so the exception leaves the whole scan.
                            JObject root = JObject.Parse(json);
                            JArray contentArr = root["content"] as JArray;

                            if (contentArr == null || contentArr.Count == 0) break;

                            rawRejects.AddRange(contentArr);

                            bool isLast = root["last"]?.Value<bool>() ?? true;
                            if (isLast) break;

                            page++;
                        }
                    }
                }

                // A store with no rejected items is logged and skipped before any database
                // connection is opened.
                if (rawRejects.Count == 0)
                {
                    AppendLog("[HASTANE-BİLGİ] " + store.MagazaAdi + " mağazasında reddedilen ürün bulunamadı.");
                    continue;
                }

                AppendLog($"[HASTANE-ÇÖZÜMLEME] N11'den {rawRejects.Count} reddedilen ürün başarıyla çekildi. Şimdi yerel DB ile eşleştiriliyor...");

                // BusyTimeout lets each write wait up to 15000 ms for a lock held by another
                // connection.
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    await conn.OpenAsync();
                    int count = 0;

                    foreach (JToken item in rawRejects)
                    {
                        await DuraklatmaKapisiAsync();
                        if (_stopRequested) break;

                        // Each field falls back to an alternate JSON name. Only the reason gets a
                        // text default; the code and id may remain null.
                        string rejectInfo = item["rejectReason"]?.ToString() ?? item["rejectInfo"]?.ToString() ?? "Bilinmeyen Sebep";
                        // Items with no seller or stock code are skipped silently and are not
                        // counted.
                        string stockCode = item["productSellerCode"]?.ToString() ?? item["stockCode"]?.ToString();
                        string n11Id = item["id"]?.ToString() ?? item["n11ProductId"]?.ToString();

                        if (!string.IsNullOrWhiteSpace(stockCode))
                        {
                            // The store's display name and the supplier filter drive this lookup.
                            // An unresolved code is logged and skipped.
                            ProductRecord urun = await GetProductRecordByCodeStoreAndSupplierAsync(stockCode, store.MagazaDisplay, tedarikci);
                            if (urun == null)
                            {
                                AppendLog($"[HASTANE-KAYIP] N11 '{stockCode}' kodlu ürünü reddetmiş AMA bu ürün mağazada bulunamadı!");
                                continue;
                            }

                            // New rows start with mudahale_edildi = 0. An existing row for the
                            // same store, supplier and code is refreshed and reset to 0 only if it
                            // was already 1; a row still at 0 is left unchanged. The ON CONFLICT
                            // target needs a uniqueness constraint on those three columns.
                            string sql = @"
                            INSERT INTO n11_katalog_redleri (magaza_id, magaza_adi, tedarikci, urun_kodu, n11_product_id, reject_info, mudahale_edildi)
                            VALUES (@mid, @madi, @t, @uk, @n11id, @ri, 0)
                            ON CONFLICT(magaza_id, tedarikci, urun_kodu) 
                            DO UPDATE SET reject_info = excluded.reject_info, n11_product_id = excluded.n11_product_id, mudahale_edildi = 0 WHERE mudahale_edildi = 1;";

                            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                            {
                                cmd.Parameters.AddWithValue("@mid", store.MagazaId);
                                cmd.Parameters.AddWithValue("@madi", store.MagazaAdi);
                                // The supplier and code saved are the local product's values, not
                                // the N11 code, so later steps work with local identifiers.
                                cmd.Parameters.AddWithValue("@t", urun.KaynakAdi);
                                cmd.Parameters.AddWithValue("@uk", urun.UrunKodu);
                                cmd.Parameters.AddWithValue("@n11id", n11Id ?? "");
                                cmd.Parameters.AddWithValue("@ri", rejectInfo);
                                try
                                {
                                    await cmd.ExecuteNonQueryAsync();
                                    // This counts every statement that ran without throwing, even
                                    // when the conflict clause changed no row. A failing insert is
                                    // swallowed and not counted.
                                    yeniHastaSayisi++;
                                }
                                catch { }
                            }

                            count++;
                            // Progress is logged every 10 matched items and
                            // once at the end.
                            if (count % 10 == 0 || count == rawRejects.Count)
                            {
                                // count advances only for items that reached the insert. Example:
                                // with 25 items all matched, progress is logged at 10, 20 and 25.
                                AppendLog($"[HASTANE-KAYIT] Eşleştirme yapılıyor... ({count}/{rawRejects.Count})");
                            }
                        }
                    }
                }
            }

            // The total spans all scanned stores.
            AppendLog($"[HASTANE] Tüm mağazaların taraması bitti. Tedavi edilmek üzere {yeniHastaSayisi} kayıt işlendi.");
        }

        /// <summary>
        /// Processes every pending rejection row, where mudahale_edildi = 0. Each row goes through
        /// deletion, the store record, and a treatment attempt, and is then marked healed or
        /// untreatable. The marking step moves the row out of the pending set.
        /// </summary>
        private async Task HealKatalogRejectionsAsync()
        {
            AppendLog("[TEDAVİ] Bekleyen Katalog Redleri Sicil'e ekleniyor...");
            
            DataTable hastalar = new DataTable();
            // All pending rows are loaded into a DataTable and the connection is closed before the
            // loop. No reader stays open while the per-row steps run.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
                    SELECT tedarikci, urun_kodu, magaza_id, magaza_adi, reject_info 
                    FROM n11_katalog_redleri 
                    WHERE mudahale_edildi = 0", conn))
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    da.Fill(hastalar);
                }
            }

            // An empty queue ends the method without further logging.
            if (hastalar.Rows.Count == 0) return;

            foreach (DataRow row in hastalar.Rows)
            {
                await DuraklatmaKapisiAsync();
                if (_stopRequested) break;

                // magaza_adi is used only in the log message below. Supplier and code identify the
                // product for every step.
                string tedarikci = row["tedarikci"].ToString();
                string urunKodu = row["urun_kodu"].ToString();
                string rejectInfoHam = row["reject_info"].ToString(); // Orijinal N11 Log (Matching için Ham Kaynak)
                string rejectInfo = rejectInfoHam.ToLowerInvariant(); // Case-insensitive detection keywords için lower kopya
                string magazaId = row["magaza_id"].ToString();

                // 1. HAMLE: Reddedilen ürünün kopyaları silinir.
                await DeleteRejectedCopiesFromN11Async(tedarikci, urunKodu);

                // 2. HAMLE (KATALOG SİCİLİ): Katalog reddi mağaza siciline işlenir.
                await RecordStoreRejectionAsync(magazaId, tedarikci, urunKodu, rejectInfo);
                AppendLog($"[SİCİL] {urunKodu} için {row["magaza_adi"]} mağazasına katalog red sicili işlendi.");

                // 3. HAMLE (TEDAVİ): N11'in red nedenine göre düzeltme uygulanır.
                bool treatmentApplied = await ApplyRejectionTreatmentAsync(tedarikci, urunKodu, rejectInfoHam);

                // The result of the treatment step alone decides which marking call is made.
                if (treatmentApplied)
                {
                    // 4. HAMLE: Ürün tedavi edildi olarak işaretlenir.
                    await MarkAsHealedAsync(tedarikci, urunKodu);
                }
                else
                {
                    // Uygulanabilir bir düzeltme yoksa ürün tedavi edilemez olarak işaretlenir.
                    await MarkAsUntreatableAsync(tedarikci, urunKodu);
                    AppendLog($"[TEDAVİ YOK] {urunKodu} için uygulanabilir bir düzeltme bulunamadı, tekrar gönderilmeyecek.");
                }
            }
        }
    }
}
