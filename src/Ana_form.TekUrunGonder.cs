/*
 * Entry points that send one or several product codes to a marketplace by handing them to the bulk
 * supplier-level senders. Also holds a catalog flow that searches a code, links it through a
 * quick-add call and maps the reply to 1, 0 or -1. Its POST helper logs every raw request and
 * response. A lookup tries the approved list, then the unapproved list, and summarises the first
 * product it finds. The Pazarama helpers share the _pzHttp client and get a bearer token from
 * PazaramaTokenManager on each call.
 */
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region Trendyol

        /// <summary>
        /// Sends one product by passing its code as the single-code filter of the supplier-level
        /// builder, and returns whatever string that builder returns.
        /// </summary>
        public async Task<string> TekUrunKategoriBazliTrendyolaGonderAsync(
            string magazaAdi, string magazaId, string tedarikci,
            string apiKey, string apiSecretKey, string urunKodu,
            List<string> batchIdToplayici, RichTextBox logKutusu)
        {
            return await BuildJsonForTedarikciAsync(magazaAdi, magazaId, tedarikci,
                apiKey, apiSecretKey, urunKodu, batchIdToplayici, logKutusu);
        }

        /// <summary>
        /// Unlike the multi-product path below, the code is passed as given, without trimming or a
        /// blank check.
        /// </summary>
        public async Task TekUrunHepsiburadayaGonderAsync(
            string merchantId, string servisAnahtari, string magazaAdi, string tedarikci, string urunKodu,
            List<string> trackingIdToplayici, RichTextBox logKutusu)
        {
            // The single code is wrapped in a case-insensitive set to reuse the bulk sender. The
            // inventory gate is switched off.
            await HepsiburadaUrunGonder(merchantId, servisAnahtari, magazaAdi, tedarikci,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { urunKodu },
                trackingIdToplayici, logKutusu, envanterKapisi: false);
        }

        /// <summary>
        /// Passes null as the single code and the collection as the filter, along with the reason
        /// and barcode callbacks the builder uses to report back per product.
        /// </summary>
        public async Task<string> CokluUrunKategoriBazliTrendyolaGonderAsync(
            string magazaAdi, string magazaId, string tedarikci,
            string apiKey, string apiSecretKey, ICollection<string> urunKodlari,
            List<string> batchIdToplayici, Action<string, string> nedenToplayici,
            Action<string, string> barkodToplayici, RichTextBox logKutusu)
        {
            // A null collection or one holding only blank codes returns "" without calling the
            // builder, e.g. {"", "  "} → "".
            if (urunKodlari == null || !urunKodlari.Any(k => !string.IsNullOrWhiteSpace(k))) return "";

            return await BuildJsonForTedarikciAsync(magazaAdi, magazaId, tedarikci,
                apiKey, apiSecretKey, null, batchIdToplayici, logKutusu, urunKodlari, nedenToplayici, barkodToplayici);
        }

        public async Task CokluUrunHepsiburadayaGonderAsync(
            string merchantId, string servisAnahtari, string magazaAdi, string tedarikci,
            ICollection<string> urunKodlari, List<string> trackingIdToplayici,
            Action<string, string> nedenToplayici, Action<string, string> skuToplayici,
            RichTextBox logKutusu)
        {
            // Drops blank codes, trims the rest and removes duplicates regardless of case; the
            // first spelling is kept, so {" A1", "a1", "B2"} → {"A1", "B2"}.
            var tekilListe = new HashSet<string>(
                (urunKodlari ?? new List<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // With nothing left to send, the method returns before any request is made.
            if (tekilListe.Count == 0) return;

            // The caller's skuToplayici is passed on as the barkodToplayici parameter.
            await HepsiburadaUrunGonder(merchantId, servisAnahtari, magazaAdi, tedarikci,
                tekilListe, trackingIdToplayici, logKutusu, envanterKapisi: false,
                nedenToplayici: nedenToplayici, barkodToplayici: skuToplayici);
        }
        #endregion

        #region N11

        public async Task TekUrunN11eGonderAsync(
            string magazaAdi, string magazaId, string tedarikci,
            string appKey, string appSecret, string urunKodu,
            List<string> taskIdToplayici, RichTextBox logKutusu)
        {
            // Sends one product by passing its code to the supplier-level N11 sender; task IDs are
            // added to the caller's list.
            await SendN11ProductsForSupplierAsync(magazaAdi, magazaId, tedarikci,
                appKey, appSecret, urunKodu, taskIdToplayici, logKutusu);
        }

        #endregion

        #region Pazarama

        public async Task TekUrunPazaramayaGonderAsync(
            string magazaAdi, string magazaId, string tedarikci,
            string apiKey, string apiSecretKey, string urunKodu,
            List<string> batchIdToplayici, RichTextBox logKutusu)
        {
            // Sends one product by passing its code to the supplier-level sender; batch IDs are
            // added to the caller's list.
            await SendPazaramaProductsForTedarikciAsync(magazaAdi, magazaId, tedarikci,
                apiKey, apiSecretKey, urunKodu, batchIdToplayici, logKutusu);
        }

        /// <summary>
        /// Pazarama asenkron toplu istek akışında batch sonucu sorgulama adımı.
        /// </summary>
        public async Task<bool> PazaramaBatchSonucunuBekleAsync(
            string apiKey, string apiSecretKey, string batchRequestId,
            string magazaAdi, string tedarikci, RichTextBox logKutusu)
        {
            // A token is fetched before each wait, and the caller's batch ID is then polled and
            // logged by WaitAndLogPazaramaBatchResultAsync.
            string accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
            return await WaitAndLogPazaramaBatchResultAsync(accessToken, batchRequestId, magazaAdi, tedarikci, logKutusu);
        }

        /// <summary>
        /// "Katalogda Bul" + "Hızlı Ekleme" akışı:
        /// 1) /product/getProductTitleCodeSearch ile ürün kodu Pazarama kataloğunda aranır
        ///    (POST, body'de code + boş name + size + page).
        /// 2) Bulunan katalog kartına /product/addProductsWithBarcodes hızlı ekleme çağrısıyla
        ///    kendi stok kodu/stok/fiyat bilgimizle bağlanılır.
        /// Eşleşme: kodun büyük/küçük harf duyarsız tam eşleşmesi; tutmazsa katalogda yok sayılır.
        /// Dönüş: 1 bağlandı, 0 katalogda yok, -1 hata/red.
        /// </summary>
        private async Task<Tuple<int, string>> PazaramaKatalogHizliEkleAsync(
            string apiKey, string apiSecretKey, JObject urun, RichTextBox logKutusu)
        {
            // The product's "code" value serves both as the catalog search term and as the key
            // that a returned product must match.
            string kod = urun["code"]?.ToString();
            // Any exception thrown in the try block, including a JSON parse error on the search
            // reply, ends as -1 with the exception message.
            try
            {
                string accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);

                // 1) Katalog başlık araması (body: code + name + size + page)
                var aramaJson = new JObject
                {
                    ["code"] = kod,
                    ["name"] = "",
                    ["size"] = 10,
                    ["page"] = 1
                }.ToString(Formatting.Indented);
                // The search asks for page 1 with size 10, and only the products array of that
                // reply is examined below.
                var aramaSonuc = await PazaramaPostAsync("https://isortagimapi.pazarama.com/product/getProductTitleCodeSearch",
                    accessToken, aramaJson, logKutusu, "katalog sorgusu (sorgulanan id: " + kod + ")");
                // A non-2xx search reply returns -1 with the status code before its body is
                // parsed.
                if (aramaSonuc.Item1 < 200 || aramaSonuc.Item1 >= 300)
                    return new Tuple<int, string>(-1, "katalog sorgusu HTTP " + aramaSonuc.Item1);

                var aramaData = JObject.Parse(aramaSonuc.Item2);
                // If data.products is missing or is not an array, nothing is selected and the
                // result becomes 0.
                var urunler = aramaData.SelectToken("data.products") as JArray;
                JToken secilen = null;
                // Only an exact case-insensitive code match is linked. Near matches with a
                // different code are not selected.
                if (urunler != null)
                    secilen = urunler.FirstOrDefault(u => string.Equals(u["code"]?.ToString(), kod, StringComparison.OrdinalIgnoreCase));
                string productId = secilen?["productId"]?.ToString();
                // A product that matches but has a blank productId is treated as not in the
                // catalog.
                if (string.IsNullOrWhiteSpace(productId))
                    return new Tuple<int, string>(0, "ürün Pazarama kataloğunda bulunamadı");
                // The catalog name, or else displayName, is used only to decorate the success
                // message.
                string katalogAd = secilen?["name"]?.ToString() ?? secilen?["displayName"]?.ToString() ?? "";

                // 2) Hızlı ekleme: productId + kendi barkod/stok/fiyatımız → katalog kartına bağlan
                var paket = new JObject
                {
                    ["productId"] = productId,
                    ["code"] = kod,
                    ["stockCode"] = urun["stockCode"]?.ToString() ?? kod,
                    ["listPrice"] = urun["listPrice"],
                    ["stockCount"] = urun["stockCount"],
                    ["salePrice"] = urun["salePrice"],
                    ["installmentCount"] = 0
                };
                // The body links our stock code to the catalog productId, with stockCode falling
                // back to the code, prices and stock copied as they are, and installmentCount
                // fixed at 0. brandId is added only when the product has a non-null value.
                if (urun["brandId"] != null && urun["brandId"].Type != JTokenType.Null) paket["brandId"] = urun["brandId"];
                var govde = new JObject { ["product"] = paket }.ToString(Formatting.Indented);
                var ekleSonuc = await PazaramaPostAsync("https://isortagimapi.pazarama.com/product/addProductsWithBarcodes",
                    accessToken, govde, logKutusu, "katalogdan hızlı ekleme (ürün id: " + productId + ")");

                // Success needs a 2xx status and, when the body has a boolean "success", that
                // value too; for example, HTTP 200 with success:false returns -1.
                bool basarili = ekleSonuc.Item1 >= 200 && ekleSonuc.Item1 < 300;
                JObject ekleData = null;
                // A body that is not JSON leaves ekleData null, so the HTTP status alone decides
                // and no message is shown.
                try { ekleData = JObject.Parse(ekleSonuc.Item2); } catch { }
                if (ekleData != null && ekleData["success"] != null && ekleData["success"].Type == JTokenType.Boolean)
                    basarili = basarili && ekleData["success"].Value<bool>();
                // userMessage is preferred over message, and either one is appended to the result
                // text.
                string emsg = ekleData?["userMessage"]?.ToString() ?? ekleData?["message"]?.ToString();
                if (basarili)
                {
                    // e.g. (1, "katalog kartına bağlandı (Name) — msg"), with each part omitted
                    // when blank.
                    return new Tuple<int, string>(1, "katalog kartına bağlandı"
                        + (string.IsNullOrWhiteSpace(katalogAd) ? "" : " (" + katalogAd + ")")
                        + (string.IsNullOrWhiteSpace(emsg) ? "" : " — " + emsg));
                }
                return new Tuple<int, string>(-1, "hızlı ekleme reddedildi (HTTP " + ekleSonuc.Item1 + ")"
                    + (string.IsNullOrWhiteSpace(emsg) ? "" : ": " + emsg));
            }
            catch (Exception ex)
            {
                return new Tuple<int, string>(-1, ex.Message);
            }
        }

        /// <summary>Pazarama'ya POST isteği atar, isteği ve yanıtı loglayıp Tuple(status,gövde) döndürür.</summary>
        private async Task<Tuple<int, string>> PazaramaPostAsync(string url, string accessToken, string govde, RichTextBox logKutusu, string etiket)
        {
            // With a null log box, nothing is logged for either the request or the response.
            if (logKutusu != null)
                UIThreadHelper.AppendTextSafe(logKutusu, "[HAM İSTEK] POST " + url + " — " + etiket + ":\n" + govde + "\n[HAM-SON]\n");
            // The request is disposed after the response body has been read.
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                req.Headers.Accept.Clear();
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                req.Content = new StringContent(govde, Encoding.UTF8, "application/json");
                // ConfigureAwait(false) lets the rest of the method resume on a thread-pool
                // thread, and the log box is written only through UIThreadHelper.
                var yanit = await _pzHttp.SendAsync(req).ConfigureAwait(false);
                // Non-success status codes do not throw; callers receive the number and check the
                // 2xx range themselves.
                int kod = (int)yanit.StatusCode;
                string govde2 = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (logKutusu != null)
                    UIThreadHelper.AppendTextSafe(logKutusu, "[HAM YANIT] " + etiket + " HTTP " + kod + ":\n" + (string.IsNullOrWhiteSpace(govde2) ? "(boş)" : govde2) + "\n[HAM-SON]\n");
                // The body is returned as "" in place of null, so callers can concatenate it
                // directly.
                return new Tuple<int, string>(kod, govde2 ?? "");
            }
        }

        /// <summary>
        /// Ürün sorgu ucu: GET /product/products?Approved={bool}&amp;Code=[urunKodu]&amp;Page=1&amp;Size=10.
        /// Önce onaylı (true) liste, bulunmazsa onay bekleyen/onaysız (false) liste denenir.
        /// Döndürülen metin: bulunan listede ürün adı, durumu (onay/red), varsa açıklama notu, stok ve fiyat.
        /// Dönüş: 1 bulundu, 0 iki listede de yok, -1 hata veya iki sorguda da 404.
        /// </summary>
        public async Task<Tuple<int, string>> PazaramaUrunuBarkodlaSorgulaAsync(
            string apiKey, string apiSecretKey, string urunKodu, RichTextBox logKutusu)
        {
            try
            {
                string accessToken = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey);
                // Counts 404 replies over the two list queries; only two of them turn the result
                // into a route error.
                int rota404 = 0;
                // The approved list is queried first, and the unapproved list only when the first
                // query yields no product.
                foreach (bool onayli in new[] { true, false })
                {
                    // The code is URL-escaped so that characters such as & or spaces cannot break
                    // the query string.
                    string url = "https://isortagimapi.pazarama.com/product/products?Approved=" + (onayli ? "true" : "false")
                        + "&Code=" + Uri.EscapeDataString(urunKodu) + "&Page=1&Size=10";
                    if (logKutusu != null)
                        UIThreadHelper.AppendTextSafe(logKutusu, "[HAM İSTEK] GET " + url + " (sorgulanan id: " + urunKodu + ")\n[HAM-SON]\n");

                    int durumKodu;
                    string yanitGovde;
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        req.Headers.Accept.Clear();
                        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        var yanit = await _pzHttp.SendAsync(req).ConfigureAwait(false);
                        durumKodu = (int)yanit.StatusCode;
                        yanitGovde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                    if (logKutusu != null)
                        UIThreadHelper.AppendTextSafe(logKutusu, "[HAM YANIT] ürün sorgusu (" + (onayli ? "onaylı" : "onaysız")
                            + " liste, sorgulanan id: " + urunKodu + ") HTTP " + durumKodu + ":\n"
                            + (string.IsNullOrWhiteSpace(yanitGovde) ? "(boş)" : yanitGovde) + "\n[HAM-SON]\n");

                    // A 404 is counted and the next list is tried.
                    if (durumKodu == 404)
                    {
                        rota404++;
                        continue;
                    }
                    // Other non-2xx replies are skipped without being counted, so a 500 followed
                    // by a 404 ends in 0 ("in neither list"), not -1.
                    if (durumKodu < 200 || durumKodu >= 300) continue;

                    // A 2xx body that is not JSON throws here and is reported as -1 by the catch.
                    var sorguData = JObject.Parse(yanitGovde);
                    JArray liste = null;
                    // The product list is looked for at data, then data.products, then data.items,
                    // and the first array found is used.
                    foreach (string yol in new[] { "data", "data.products", "data.items" })
                    {
                        liste = sorguData.SelectToken(yol) as JArray;
                        if (liste != null) break;
                    }
                    // An empty or missing list moves on to the next query, the same as a miss.
                    if (liste == null || liste.Count == 0) continue;

                    // An exact case-insensitive match on code or stockCode is preferred, but
                    // otherwise the first entry is taken, so any non-empty list yields 1.
                    JToken bulunan = liste.FirstOrDefault(u =>
                            string.Equals(u.SelectToken("code")?.ToString(), urunKodu, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(u.SelectToken("stockCode")?.ToString(), urunKodu, StringComparison.OrdinalIgnoreCase))
                        ?? liste[0];

                    var parcalar = new List<string> { onayli ? "ONAYLI listede" : "onay bekleyen/onaysız listede" };
                    string ad = bulunan.SelectToken("name")?.ToString() ?? bulunan.SelectToken("displayName")?.ToString();
                    if (!string.IsNullOrWhiteSpace(ad)) parcalar.Add("ad: " + ad);

                    // A textual status is used when present; otherwise the numeric state is mapped
                    // to a label, an unlisted non-blank state shows as "state=N", and a blank
                    // state adds no part.
                    string durum = bulunan.SelectToken("status")?.ToString();
                    if (string.IsNullOrWhiteSpace(durum))
                    {
                        string state = bulunan.SelectToken("state")?.ToString();
                        switch (state)
                        {
                            case "1": durum = "Onay Bekliyor - İlk Onay (ürün mağazanıza yeni eklendi)"; break;
                            case "2": durum = "Onay Bekliyor - Güncelleme (ürün mağazanızda zaten vardı, gönderdiğiniz bilgiler onayda)"; break;
                            case "3": durum = "Onaylandı"; break;
                            case "6": durum = "Reddedildi - Değişiklik Bekleyen"; break;
                            case "7": durum = "Redden Dönüp Güncellenen"; break;
                            default: durum = string.IsNullOrWhiteSpace(state) ? null : "state=" + state; break;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(durum)) parcalar.Add("durum: " + durum);

                    // Each optional field is added only when non-blank, giving e.g. "ONAYLI
                    // listede, ad: X, stok: 5, fiyat: 100".
                    string aciklama = bulunan.SelectToken("waitingApproveExp")?.ToString();
                    if (!string.IsNullOrWhiteSpace(aciklama)) parcalar.Add("açıklama: " + aciklama);
                    string stok = bulunan.SelectToken("stockCount")?.ToString();
                    if (!string.IsNullOrWhiteSpace(stok)) parcalar.Add("stok: " + stok);
                    string fiyat = bulunan.SelectToken("salePrice")?.ToString();
                    if (!string.IsNullOrWhiteSpace(fiyat)) parcalar.Add("fiyat: " + fiyat);

                    return new Tuple<int, string>(1, string.Join(", ", parcalar));
                }
                // -1 is returned only when both queries got a 404; any other way of finding
                // nothing returns 0.
                if (rota404 >= 2)
                    return new Tuple<int, string>(-1, "ürün sorgu ucu 404 döndü (rota bulunamadı) — ham yanıtı kontrol edin");
                return new Tuple<int, string>(0, "ürün onaylı ve onay bekleyen listelerin ikisinde de yok");
            }
            catch (Exception ex)
            {
                // Token, network or parse failures return -1 with the exception message and are
                // not logged here.
                return new Tuple<int, string>(-1, ex.Message);
            }
        }

        #endregion
    }
}
