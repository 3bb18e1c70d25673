/*
 * Helpers for the N11 side of the product-based category matching form. The first group builds N11
 * product codes: it reads per-store, per-supplier code-change settings and then replaces the
 * product or variant code with a stored generated code or wraps it in a prefix and suffix. A
 * second group builds, validates and posts product-create JSON, and includes small number parsers.
 * A third group relays OpenAI-style requests through the account's AI proxy under a turn ticket
 * that is begun, renewed on conflict and always ended, and it reshapes embedding replies. The last
 * helpers check that category vectors are ready and rewrite the saved variant matches inside the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        // ============================================
        // N11 KOD DEGISTIR YARDIMCILARI
        // ============================================

        private async Task<KodDegistirAyar> GetN11KodDegistirAyarAsync(
            SQLiteConnection conn,
            string magazaForDb,
            string tedarikci)
        {
            // Reads the first N11 code-change settings row for the store and supplier on the
            // caller's open connection, and returns null when there is none, which callers treat
            // as no code change.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
LIMIT 1;", conn))
            {
                // Null store or supplier is sent as an empty string, so it matches rows saved with
                // '' rather than matching nothing as a SQL NULL would.
                cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? "");
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");

                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        // Each NULL column becomes "", so callers only need IsNullOrWhiteSpace
                        // checks and never see null fields on a returned object.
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

        /// <summary>
        /// Looks up a previously generated replacement code for a product or variant code, on its
        /// own short-lived connection to _n11DbPath rather than on a caller's connection.
        /// </summary>
        private async Task<string> GetN11YeniUrunKoduAsync(
            string magazaForDb,
            string urunKodu,
            string tedarikci)
        {
            // WAL journal mode and a 15-second busy timeout let this read wait out other writers
            // on the same file instead of failing straight away with a busy error.
            using (var conn = new SQLiteConnection($"Data Source={_n11DbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb ?? "");
                    cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? "");
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");

                    // ExecuteScalar gives null when no row matches, so a missing mapping comes
                    // back as an empty string, and callers then keep their original code.
                    object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    return v != null ? Convert.ToString(v) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Produces the ProductMainId, StockCode and Barcode for a product without variants. All
        /// three start from the trimmed product code, except the barcode, which comes from the
        /// product table when one is stored.
        /// </summary>
        private async Task<N11CodeTriplet> BuildSimpleN11CodesAsync(
            SQLiteConnection conn,
            string magazaForDb,
            ProductRecord product)
        {
            string urunKodu = product != null ? (product.UrunKodu ?? "").Trim() : "";
            string baseBarkod = "";
            if (product != null)
            {
                baseBarkod = await GetProductBarcodeAsync(conn, product.KaynakAdi, urunKodu).ConfigureAwait(false);
            }
            var baseTriplet = new N11CodeTriplet();
            baseTriplet.ProductMainId = urunKodu;
            baseTriplet.StockCode = urunKodu;
            baseTriplet.Barcode = string.IsNullOrWhiteSpace(baseBarkod) ? urunKodu : baseBarkod;

            // The product's source name is used as the supplier key for the settings lookup.
            KodDegistirAyar ayar = await GetN11KodDegistirAyarAsync(
                conn,
                magazaForDb,
                product != null ? product.KaynakAdi : ""
            ).ConfigureAwait(false);

            bool rastgeleTipDolu = !string.IsNullOrWhiteSpace(ayar != null ? ayar.RastgeleBarkodTipi : null);
            bool onKodDolu = !string.IsNullOrWhiteSpace(ayar != null ? ayar.OnKod : null);
            bool arkaKodDolu = !string.IsNullOrWhiteSpace(ayar != null ? ayar.ArkaKod : null);

            // A non-empty random-barcode type takes precedence. In that branch prefix and suffix
            // are ignored, even when no stored replacement code exists, and the base codes are
            // then kept unchanged.
            if (rastgeleTipDolu)
            {
                string yeniKod = await GetN11YeniUrunKoduAsync(
                    magazaForDb,
                    urunKodu,
                    product != null ? product.KaynakAdi : ""
                ).ConfigureAwait(false);

                // The stored code replaces all three fields, so the product's real barcode is no
                // longer sent in this case.
                if (!string.IsNullOrWhiteSpace(yeniKod))
                {
                    baseTriplet.ProductMainId = yeniKod.Trim();
                    baseTriplet.StockCode = yeniKod.Trim();
                    baseTriplet.Barcode = yeniKod.Trim();
                }
            }
            else if (onKodDolu || arkaKodDolu)
            {
                // Example: OnKod "AB", ArkaKod "-X" and product code "123" give "AB123-X" for
                // ProductMainId, StockCode and Barcode. If only a suffix is set, the result is
                // "123-X".
                string kod = (onKodDolu ? ayar.OnKod : "") + urunKodu + (arkaKodDolu ? ayar.ArkaKod : "");
                baseTriplet.ProductMainId = kod;
                baseTriplet.StockCode = kod;
                baseTriplet.Barcode = kod;
            }

            return baseTriplet;
        }

        /// <summary>
        /// Produces codes for one variant. ProductMainId always stays the parent's value passed in,
        /// so every variant stays grouped under the parent, and only StockCode and Barcode may
        /// change.
        /// </summary>
        private async Task<N11CodeTriplet> BuildVariantN11CodesAsync(
            SQLiteConnection conn,
            string magazaForDb,
            ProductRecord product,
            string parentProductMainId,
            string variantBarcode)
        {
            // By default both codes are the variant's own barcode. They change only when the
            // settings row exists and explicitly allows variant changes.
            string stockCode = variantBarcode;
            string finalBarcode = variantBarcode;

            KodDegistirAyar ayar = await GetN11KodDegistirAyarAsync(
                conn,
                magazaForDb,
                product != null ? product.KaynakAdi : ""
            ).ConfigureAwait(false);

            if (ayar != null)
            {
                // Variant codes change only when VaryantBarkodDegistir is "evet" in any letter
                // case. Any other value, including blank, leaves the variant barcode untouched
                // even if prefix, suffix or a random type is set.
                bool varyantDegistirAcik =
                    !string.IsNullOrWhiteSpace(ayar.VaryantBarkodDegistir) &&
                    ayar.VaryantBarkodDegistir.Equals("evet", StringComparison.OrdinalIgnoreCase);

                bool rastgeleTipDolu = !string.IsNullOrWhiteSpace(ayar.RastgeleBarkodTipi);
                bool onKodDolu = !string.IsNullOrWhiteSpace(ayar.OnKod);
                bool arkaKodDolu = !string.IsNullOrWhiteSpace(ayar.ArkaKod);

                if (varyantDegistirAcik)
                {
                    if (rastgeleTipDolu)
                    {
                        // The replacement code is looked up with the variant barcode in place of
                        // the product code, so each variant needs its own row in
                        // yeni_urun_kodlari.
                        string yeniKod = await GetN11YeniUrunKoduAsync(
                            magazaForDb,
                            variantBarcode,
                            product != null ? product.KaynakAdi : ""
                        ).ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(yeniKod))
                        {
                            stockCode = yeniKod.Trim();
                            finalBarcode = yeniKod.Trim();
                        }
                    }
                    else if (onKodDolu || arkaKodDolu)
                    {
                        // Same wrapping as for simple products, but around the variant barcode.
                        // For example "AB" + "8690001" + "-X" gives "AB8690001-X".
                        string kod = (onKodDolu ? ayar.OnKod : "") + variantBarcode + (arkaKodDolu ? ayar.ArkaKod : "");
                        stockCode = kod;
                        finalBarcode = kod;
                    }
                }
            }

            return new N11CodeTriplet
            {
                ProductMainId = parentProductMainId,
                StockCode = stockCode,
                Barcode = finalBarcode
            };
        }

        /// <summary>
        /// Returns the barcode of the matching product-table row, or "" when none exists.
        /// </summary>
        private async Task<string> GetProductBarcodeAsync(
            SQLiteConnection conn,
            string kaynakAdi,
            string urunKodu)
        {
            // When several rows share the source and code, ordering by rowid descending picks the
            // one inserted last.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT barkod
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
  AND urun_kodu = @urunKodu
ORDER BY rowid DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@kaynak", kaynakAdi ?? "");
                cmd.Parameters.AddWithValue("@urunKodu", urunKodu ?? "");

                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return v != null ? Convert.ToString(v) : "";
            }
        }

        /// <summary>
        /// Wraps the SKU list in the request and payload envelope with a fixed integrator name, and
        /// serializes it without indentation as the POST body.
        /// </summary>
        private string CreateN11ProductCreateJson(List<N11SkuItem> skus)
        {
            var requestModel = new N11CreateProductRequest
            {
                Payload = new N11CreateProductPayload
                {
                    Integrator = "NormeRex",
                    Skus = skus
                }
            };

            return JsonConvert.SerializeObject(requestModel, Formatting.None);
        }

        /// <summary>
        /// Posts the product-create JSON once, authenticating with the appkey and appsecret
        /// headers. The result reports HTTP success separately from the task id, so a caller can
        /// log the raw body either way.
        /// </summary>
        private async Task<N11SendResult> TrySendJsonToN11Async(string jsonPayload, string appKey, string appSecret)
        {
            using (var httpClient = new HttpClient())
            using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("appkey", appKey);
                httpClient.DefaultRequestHeaders.Add("appsecret", appSecret);

                var response = await httpClient.PostAsync(
                    "https://api.n11.com/ms/product/tasks/product-create",
                    content
                ).ConfigureAwait(false);

                // The body is read whatever the status code, so error responses from N11 are kept
                // in ResponseContent for logging.
                string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                string taskId = null;

                try
                {
                    // The task id is taken only from a top-level "id" on a JSON object. A body
                    // that is not JSON, or is an array, leaves TaskId null without failing the
                    // call.
                    JObject obj = JObject.Parse(responseContent);
                    taskId = obj["id"] != null ? obj["id"].ToString() : null;
                }
                catch
                {
                }

                return new N11SendResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    ResponseContent = responseContent,
                    TaskId = taskId
                };
            }
        }
        /// <summary>
        /// Maps any VAT rate onto the four values this code sends: rates at or below 0 give 0, 1
        /// and 10 pass through, and all other rates give 20. For example 8 gives 20 and 18 gives
        /// 20.
        /// </summary>
        private int NormalizeN11VatRate(int vatRate)
        {
            if (vatRate <= 0)
                return 0;
            if (vatRate == 1)
                return 1;
            if (vatRate == 10)
                return 10;
            return 20;
        }

        /// <summary>
        /// Checks a SKU against local limits before it is sent, logs only the first failing rule
        /// with the given code, and returns false. On success it can also change the SKU, raising
        /// ListPrice to SalePrice.
        /// </summary>
        private bool IsN11SkuValid(N11SkuItem sku, string logCode)
        {
            if (sku == null)
                return false;

            if (sku.CategoryId <= 0)
            {
                AppendLog("Kategori ID boş olduğu için atlandı: " + logCode);
                return false;
            }

            // The minimum length is checked on the trimmed title but the maximum on the raw title.
            // So "ab " fails at 2 characters, and 256 characters fail even if some of them are
            // spaces.
            if (string.IsNullOrWhiteSpace(sku.Title) || sku.Title.Trim().Length < 3 || sku.Title.Length > 255)
            {
                AppendLog("Başlık geçersiz olduğu için atlandı: " + logCode);
                return false;
            }

            // An empty description is allowed. Only one longer than 30000 characters rejects the
            // SKU.
            if (!string.IsNullOrWhiteSpace(sku.Description) && sku.Description.Length > 30000)
            {
                AppendLog("Açıklama çok uzun olduğu için atlandı: " + logCode);
                return false;
            }

            if (string.IsNullOrWhiteSpace(sku.ProductMainId) || sku.ProductMainId.Length > 255)
            {
                AppendLog("productMainId geçersiz olduğu için atlandı: " + logCode);
                return false;
            }

            if (string.IsNullOrWhiteSpace(sku.StockCode) || sku.StockCode.Length > 255)
            {
                AppendLog("stockCode geçersiz olduğu için atlandı: " + logCode);
                return false;
            }

            if (sku.Images == null || sku.Images.Count == 0)
            {
                AppendLog("Resim olmadığı için atlandı: " + logCode);
                return false;
            }

            if (sku.SalePrice <= 0)
            {
                AppendLog("Satış fiyatı 0 olduğu için atlandı: " + logCode);
                return false;
            }

            // A list price below the sale price is raised to match it. For example list 80 and
            // sale 100 become list 100, so the SKU is kept rather than rejected.
            if (sku.ListPrice < sku.SalePrice)
                sku.ListPrice = sku.SalePrice;

            return true;
        }
        /// <summary>
        /// Returns 0 for null or unparsable text, using the current culture's integer rules, so 0
        /// can mean either "zero" or "bad input".
        /// </summary>
        private int ToIntSafe(string text)
        {
            int v;
            return int.TryParse(text ?? "", out v) ? v : 0;
        }

        private decimal ToDecimalSafe(string text)
        {
            decimal v;
            // NumberStyles.Any with the invariant culture takes '.' as the decimal point and ','
            // as a group separator, so "1,234.5" parses to 1234.5. Null or unparsable text gives
            // 0.
            return decimal.TryParse(text ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out v)
                ? v
                : 0m;
        }

        /// <summary>
        /// Builds an HttpClient for AI calls with gzip and deflate decompression turned on and a
        /// 30-minute timeout, so long model responses are not cut off by the default timeout.
        /// </summary>
        private static HttpClient CreateAiHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        /// OpenAI uyumlu istek gövdesindeki model adını, proxy'nin modeliyle eşler.
        private static void AiModelAdiniUyarla(JObject aiPayload)
        {
            // Changes the payload in place. A missing model field becomes an empty string, which
            // matches neither rule and leaves the payload unchanged.
            if (aiPayload == null) return;
            string model = aiPayload["model"] != null ? aiPayload["model"].ToString() : string.Empty;
            if (model.StartsWith("gpt", StringComparison.OrdinalIgnoreCase))
                aiPayload["model"] = "qwen3.5:9b";
            else if (model.IndexOf("embedding", StringComparison.OrdinalIgnoreCase) >= 0)
                aiPayload["model"] = "qwen3-embedding:4b";
        }

        /// Sunucu gorsel alanina yalnizca genel (http) URL kabul ediyor; kullanicinin kendi makinasindaki base64 gorselini ayikla, mesaji gorselsiz goster.
        private static int Base64GorselleriAyikla(JObject aiPayload)
        {
            // Returns how many image parts were removed, so the caller can warn. Payloads with no
            // messages array, or with string-typed message content, are left as they are.
            if (aiPayload == null) return 0;
            JArray messages = aiPayload["messages"] as JArray;
            if (messages == null) return 0;
            int n = 0;
            foreach (JToken msg in messages)
            {
                JArray content = msg["content"] as JArray;
                if (content == null) continue;
                // Walks backwards so RemoveAt does not shift the indexes of parts that have not
                // been checked yet.
                for (int i = content.Count - 1; i >= 0; i--)
                {
                    JObject part = content[i] as JObject;
                    if (part == null || part["type"] == null) continue;
                    if (!string.Equals(part["type"].ToString(), "image_url", StringComparison.OrdinalIgnoreCase)) continue;
                    JObject img = part["image_url"] as JObject;
                    string url = img != null && img["url"] != null ? img["url"].ToString() : string.Empty;
                    // Image parts with no url also count as non-http and are removed.
                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        content.RemoveAt(i);
                        n++;
                    }
                }
            }
            return n;
        }

        /// `embeddings` yanitini OpenAI `embedding` (data[]) bicimine cevirir.
        private static void EmbeddingYanitiniOpenAiBicimineCevir(JObject aiResponse)
        {
            // Returns early when "data" is already present, so a reply that is already in OpenAI
            // form is never wrapped twice.
            if (aiResponse == null) return;
            if (aiResponse["data"] != null) return; // zaten OpenAI biciminde
            JArray emb = aiResponse["embeddings"] as JArray;
            if (emb == null || emb.Count == 0) return;
            JArray data = new JArray();
            // The index stays the original position in "embeddings", so skipping a non-array entry
            // leaves a gap in the numbering instead of renumbering. For example, [v0, null, v2]
            // gives indexes 0 and 2.
            for (int i = 0; i < emb.Count; i++)
            {
                JArray vec = emb[i] as JArray;
                if (vec == null) continue;
                data.Add(new JObject
                {
                    { "object", "embedding" },
                    { "index", i },
                    { "embedding", vec }
                });
            }
            if (data.Count > 0)
                aiResponse["data"] = data;
        }

        /// <summary>
        /// Sends an OpenAI-style payload through the account's AI proxy and returns the inner
        /// ai_response. It requires a user token, changes the payload in place, logs the cost and
        /// balance, and sets _stopRequested when the failure message suggests the balance or quota
        /// has run out.
        /// </summary>
        private async Task<JObject> CallOpenAiViaServerAsync(
            string endpoint,
            string islemTipi,
            JObject openAiPayload,
            string urunKodu,
            string aciklama)
        {
            // Without a bearer token the proxy cannot bill the call, so it fails before any turn
            // ticket is taken.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new Exception("Kullanici token bulunamadi.");

            AiModelAdiniUyarla(openAiPayload);

            // Sunucu gorsel alaninin yalnizca genel (http) URL'leri kabul etmesi nedeniyle
            // Base64/gomulu gorsel iceriklerini cikar ve kullaniciya bildir
            int b64 = Base64GorselleriAyikla(openAiPayload);
            if (b64 > 0)
                AppendLog("[GORSEL UYARI] " + (urunKodu ?? "GENEL") + " / " + b64 + " adet gomulu gorsel cikarildi; sunucumuz gorselleri adresinden kendisi indiriyor. Bu istek gorselsiz gonderiliyor.");

            // Her AI cagrisi icin benzersiz referans kimligi
            string referansId = islemTipi + "_" + (string.IsNullOrWhiteSpace(urunKodu) ? "GENEL" : urunKodu) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // A turn ticket is taken before sending. The finally block ends it whether the call
            // returns or throws, so one call cannot leave a turn open.
            string productTurnId = await BeginAiCallTurnAsync().ConfigureAwait(false);
            try
            {
                // At most two attempts. Only a 409 on the first attempt, with a non-empty ticket,
                // leads to a second one under a new ticket. A 409 on the second attempt falls
                // through to normal response handling.
                for (int biletDeneme = 1; biletDeneme <= 2; biletDeneme++)
                {
                    // The envelope is rebuilt on each attempt so the renewed productTurnId is the
                    // one sent.
                    JObject requestObj = new JObject
                    {
                        { "endpoint", endpoint },
                        { "islem_tipi", islemTipi },
                        { "platform", "N11" },
                        { "urun_kodu", urunKodu ?? "" },
                        { "aciklama", aciklama ?? "" },
                        { "referans_id", referansId },
                        { "product_turn_id", productTurnId ?? "" },
                        { "ai_payload", openAiPayload }
                    };

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, AiSunucuProxyUrl))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                        string body = requestObj.ToString(Formatting.None);
                        using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
                        {
                            request.Content = content;
                            using (HttpResponseMessage response = await _aiHttpClient.SendAsync(request).ConfigureAwait(false))
                            {
                                string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (response.StatusCode == System.Net.HttpStatusCode.Conflict && biletDeneme == 1 && !string.IsNullOrWhiteSpace(productTurnId))
                                {
                                    AppendLog("[ÜRÜN AI BİLETİ DÜŞTÜ] " + (urunKodu ?? "GENEL") + " / sunucu 409 döndü; yeni bilet alınıp tekrar denenecek.");
                                    productTurnId = await RestartAiCallTurnAsync().ConfigureAwait(false);
                                    continue;
                                }

                                JObject serverResponse;
                                try
                                {
                                    // A body that cannot be parsed is reported with its HTTP
                                    // status and at most the first 300 characters, so a proxy
                                    // error page shows up in the message without flooding the log.
                                    serverResponse = JObject.Parse(raw);
                                }
                                catch
                                {
                                    string ham = (raw ?? string.Empty).Trim();
                                    if (ham.Length == 0) ham = "(bos govde)";
                                    else if (ham.Length > 300) ham = ham.Substring(0, 300) + "...";
                                    throw new Exception("AI sunucusu gecersiz yanit dondurdu. HTTP=" + ((int)response.StatusCode).ToString() + " | yanit=" + ham);
                                }

                                // A missing "success" field counts as failure.
                                bool success = serverResponse["success"] != null && serverResponse["success"].Value<bool>();
                                if (!success)
                                {
                                    // The error text is taken from message first, then detail,
                                    // then a generic default. The raw body is appended to the
                                    // exception so the full server reply is kept.
                                    string msg = serverResponse["message"] != null
                                        ? serverResponse["message"].ToString()
                                        : (serverResponse["detail"] != null ? serverResponse["detail"].ToString() : "Sunucu AI islemi basarisiz.");
                                    string lowerMsg = msg.ToLowerInvariant();
                                    // The lowercased text is matched against balance and quota
                                    // words in Turkish and English. A match sets _stopRequested so
                                    // that further processing halts as well as this call, before
                                    // the exception is thrown.
                                    if (lowerMsg.Contains("bakiye") || lowerMsg.Contains("yetersiz") || lowerMsg.Contains("limit")
                                        || lowerMsg.Contains("quota") || lowerMsg.Contains("insufficient"))
                                    {
                                        _stopRequested = true;
                                        AppendLog("DIKKAT: Bakiye veya limit tukendi! Islemler otomatik olarak durduruluyor...");
                                    }
                                    throw new Exception(msg + " | " + raw);
                                }

                                JObject billed = serverResponse["billed"] as JObject;
                                if (billed != null)
                                {
                                    // The new balance is written with the invariant culture so the
                                    // label shows '.' decimals whatever the machine locale is. A
                                    // missing field is shown as "0".
                                    string yeniBakiye = billed["sonraki_bakiye_tl"] != null
                                        ? (billed["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        : "0";
                                    AppendLog("[SUNUCU MALIYET] " + islemTipi + " | tl=" + (billed["tl_tutar"] != null ? billed["tl_tutar"].ToString() : "0") + " | bakiye=" + yeniBakiye);
                                    // The balance label is updated only when the form still has
                                    // one, and the per-product price suffix text is passed along.
                                    if (lblBakiye != null)
                                        Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.YazHamMetin(lblBakiye, yeniBakiye, "", 2, Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.SonEkGetir(lblBakiye, "  |  Ürün başına: 1 kuruş"));
                                }
                                JObject aiResponse = serverResponse["ai_response"] as JObject;
                                if (aiResponse == null)
                                    throw new Exception("Sunucu AI yaniti donmedi. | " + (raw.Length > 300 ? raw.Substring(0, 300) : raw));

                                // Embedding replies are converted to the OpenAI data[] form before
                                // returning, so callers read chat and embedding replies the same
                                // way.
                                EmbeddingYanitiniOpenAiBicimineCevir(aiResponse);
                                return aiResponse;
                            }
                        }
                    }
                }
                throw new Exception("AI çağrısı bilet yenilemesine rağmen tamamlanamadı.");
            }
            finally
            {
                await EndAiCallTurnAsync().ConfigureAwait(false);
            }
        }

        /// n11 vektor hazirliginin eksiksiz oldugunu (her yaprak kategorinin vektoru var mi) dogrular.
        /// Veritabanini yalniz okur.
        private async Task<bool> CheckN11VectorPreparationBeforeStartAsync()
        {
            // Runs the synchronous SQLite work on a thread-pool thread, and turns every failure,
            // including a missing database file, into false so the caller simply refuses to start.
            return await Task.Run(() =>
            {
                try
                {
                    if (!System.IO.File.Exists(_n11DbPath))
                        return false;

                    using (SQLiteConnection conn = new SQLiteConnection($"Data Source={_n11DbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                    {
                        conn.Open();
                        long totalLeaf = 0;
                        long vector = 0;
                        long missing = 0;

                        // Counts active leaf categories, the set that must each have a vector
                        // before matching can start.
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT COUNT(*)
FROM categories
WHERE is_active = 1
  AND is_leaf = 1;", conn))
                        {
                            object obj = cmd.ExecuteScalar();
                            if (obj != null && obj != DBNull.Value)
                                totalLeaf = Convert.ToInt64(obj);
                        }

                        // Counts vector rows that actually hold data, whatever category they
                        // belong to, so this figure only proves that some vectors exist.
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT COUNT(*)
FROM n11_category_vectors
WHERE vector_json IS NOT NULL AND LENGTH(vector_json) > 0;", conn))
                        {
                            object obj = cmd.ExecuteScalar();
                            if (obj != null && obj != DBNull.Value)
                                vector = Convert.ToInt64(obj);
                        }

                        // Counts active leaves with no vector row at all. category_id is cast to
                        // text because the vector table stores it as text and the join has to
                        // compare like with like.
                        using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT COUNT(*)
FROM categories c
WHERE c.is_active = 1
  AND c.is_leaf = 1
  AND NOT EXISTS
  (
      SELECT 1
      FROM n11_category_vectors v
      WHERE v.category_id = CAST(c.category_id AS TEXT)
  );", conn))
                        {
                            object obj = cmd.ExecuteScalar();
                            if (obj != null && obj != DBNull.Value)
                                missing = Convert.ToInt64(obj);
                        }

                        // All three conditions must hold. For example, 500 leaves with 498 vector
                        // rows and 2 leaves missing gives false, and an empty category table also
                        // gives false.
                        return totalLeaf > 0 && vector > 0 && missing == 0;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Replaces every saved variant match for one matching id, using the caller's connection
        /// and transaction, so the delete and the inserts commit or roll back together with the
        /// caller's other writes.
        /// </summary>
        private async Task SaveProductBasedVariantMatchesAsync(
            SQLiteConnection conn,
            SQLiteTransaction tx,
            long eslestirmeId,
            List<ProductBasedVariantMatchRow> variantRows)
        {
            // The old rows are always deleted first, so passing an empty or null list clears the
            // variant matches for that id rather than leaving stale ones.
            using (SQLiteCommand delCmd = new SQLiteCommand(
                "DELETE FROM urun_bazli_varyant_eslestirme WHERE eslestirme_id = @id;",
                conn, tx))
            {
                delCmd.Parameters.AddWithValue("@id", eslestirmeId);
                await delCmd.ExecuteNonQueryAsync();
            }

            if (variantRows == null || variantRows.Count == 0)
                return;

            foreach (ProductBasedVariantMatchRow row in variantRows)
            {
                // Rows without a variant barcode are skipped, because the barcode is what
                // identifies the variant.
                if (row == null || string.IsNullOrWhiteSpace(row.VaryantBarkod))
                    continue;

                // Both timestamps are set to local time now. Because rows are deleted and
                // reinserted, kayit_tarihi is reset on each save as well.
                using (SQLiteCommand ins = new SQLiteCommand(@"
INSERT INTO urun_bazli_varyant_eslestirme
(
    eslestirme_id,
    varyant_barkod,
    sizin_varyant_1,
    sizin_varyant_2,
    eslestirilen_varyant_1,
    eslestirilen_varyant_1_id,
    eslestirilen_varyant_2,
    eslestirilen_varyant_2_id,
    platform_varyant_1_name,
    platform_varyant_1_name_id,
    platform_varyant_2_name,
    platform_varyant_2_name_id,
    kayit_tarihi,
    guncelleme_tarihi
)
VALUES
(
    @eid,
    @vb,
    @sv1,
    @sv2,
    @ev1,
    @ev1id,
    @ev2,
    @ev2id,
    @pvn1,
    @pvn1id,
    @pvn2,
    @pvn2id,
    datetime('now','localtime'),
    datetime('now','localtime')
);", conn, tx))
                {
                    // Null fields are stored as empty strings, so readers of this table see ''
                    // instead of NULL for unmatched variant values.
                    ins.Parameters.AddWithValue("@eid", eslestirmeId);
                    ins.Parameters.AddWithValue("@vb", row.VaryantBarkod ?? "");
                    ins.Parameters.AddWithValue("@sv1", row.SizinVaryant1 ?? "");
                    ins.Parameters.AddWithValue("@sv2", row.SizinVaryant2 ?? "");
                    ins.Parameters.AddWithValue("@ev1", row.EslestirilenVaryant1 ?? "");
                    ins.Parameters.AddWithValue("@ev1id", row.EslestirilenVaryant1Id ?? "");
                    ins.Parameters.AddWithValue("@ev2", row.EslestirilenVaryant2 ?? "");
                    ins.Parameters.AddWithValue("@ev2id", row.EslestirilenVaryant2Id ?? "");
                    ins.Parameters.AddWithValue("@pvn1", row.PlatformVaryant1Name ?? "");
                    ins.Parameters.AddWithValue("@pvn1id", row.PlatformVaryant1NameId ?? "");
                    ins.Parameters.AddWithValue("@pvn2", row.PlatformVaryant2Name ?? "");
                    ins.Parameters.AddWithValue("@pvn2id", row.PlatformVaryant2NameId ?? "");

                    await ins.ExecuteNonQueryAsync();
                }
            }
        }

    }
}
