/*
 * Fetches orders for one Pazarama store and turns them into package-level order records, plus
 * plain-text summaries of those records. MagazalariGetirAsync first loads the store list, whose
 * client ID and secret pairs feed every later call. SiparisleriGetirAsync splits the date range
 * into 30-day chunks and pages through each chunk via PazaramaPostAsync. That method gets a token,
 * sends the request and retries on some failures. The merged orders are deduplicated, split into
 * one record per package, filtered back to the requested dates and sorted newest first.
 * SiparisFormatla and its helpers only read finished records and call no endpoints.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    internal sealed class PazaramaSiparisCek
    {
        /// <summary>
        /// One client shared by every call in the class, so connections are reused. A request
        /// running longer than 90 seconds surfaces as TaskCanceledException, which
        /// PazaramaPostAsync catches and retries.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        /// <summary>
        /// Store list endpoint. MagazalariGetirAsync posts to it with the bearer token passed in by
        /// the caller, not a per-store token.
        /// </summary>
        private const string MagazaListesiUrl = "https://shop.example/opencart_pazaryeri_entegrasyonu/pazarama/fetch_pazarama_magaza.php";
        /// <summary>
        /// Orders endpoint. Every page request in TarihParcasindakiSiparisleriGetirAsync goes to it
        /// through PazaramaPostAsync, which adds token handling and retries.
        /// </summary>
        private const string SiparislerUrl = "https://isortagimapi.pazarama.com/order/getOrdersForApi";

        #region Mağaza Listesi

        /// <summary>
        /// Posts an empty request to the store list endpoint and maps each entry to a
        /// PazaramaMagazaItem. Entries without both a client ID and a secret are dropped, because
        /// SiparisleriGetirAsync rejects such stores. A non-success status or unparsable JSON
        /// throws. A response with no recognisable array gives an empty list.
        /// </summary>
        public async Task<List<PazaramaMagazaItem>> MagazalariGetirAsync(string token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, MagazaListesiUrl))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                request.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using (HttpResponseMessage response = await HttpClient.SendAsync(request))
                {
                    // The body is read before the status check so that the error message can
                    // include what the server returned.
                    string responseText = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            "Pazarama mağazaları alınamadı (" + response.StatusCode + "):\n" + responseText);
                    }

                    JToken root;

                    try
                    {
                        root = JToken.Parse(responseText);
                    }
                    catch (JsonException ex)
                    {
                        throw new Exception(
                            "Pazarama mağaza servisi geçerli JSON döndürmedi.",
                            ex);
                    }

                    // An object response may carry a success flag. The call only fails here when
                    // success is explicitly false and a message is present. A false flag with no
                    // message falls through to the array search.
                    if (root.Type == JTokenType.Object)
                    {
                        bool? success = DegeriBoolOlarakBul(root, "success");
                        string message = DegeriMetinOlarakBul(root, "message", "mesaj");

                        if (success.HasValue && !success.Value && !string.IsNullOrWhiteSpace(message))
                        {
                            throw new Exception(message);
                        }
                    }

                    // MagazaDizisiniBul accepts a bare array or an array nested under one of a few
                    // property names. Anything else is treated as "no stores", not as an error.
                    JArray magazalar = MagazaDizisiniBul(root);

                    if (magazalar == null)
                    {
                        return new List<PazaramaMagazaItem>();
                    }

                    List<PazaramaMagazaItem> result = new List<PazaramaMagazaItem>();

                    foreach (JToken item in magazalar)
                    {
                        // Each field is looked up under several alternative property names,
                        // case-insensitively, so differently shaped store payloads map to the same
                        // item. A missing field becomes an empty string.
                        PazaramaMagazaItem magaza = new PazaramaMagazaItem
                        {
                            MagazaAdi = DegeriMetinOlarakBul(
                                item,
                                "magaza_adi",
                                "magazaAdi",
                                "magazaadi",
                                "storeName",
                                "sellerName",
                                "satici_adi"
                            ),

                            MagazaId = DegeriMetinOlarakBul(
                                item,
                                "magaza_id",
                                "magazaId",
                                "storeId",
                                "sellerId"
                            ),

                            ClientId = DegeriMetinOlarakBul(
                                item,
                                "client_id",
                                "clientId",
                                "clientid",
                                "api_key",
                                "apiKey"
                            ),

                            ClientSecret = DegeriMetinOlarakBul(
                                item,
                                "api_secret_key",
                                "client_secret",
                                "clientSecret",
                                "clientsecret",
                                "api_secret",
                                "apiSecret"
                            )
                        };

                        if (!string.IsNullOrWhiteSpace(magaza.ClientId) &&
                            !string.IsNullOrWhiteSpace(magaza.ClientSecret))
                        {
                            result.Add(magaza);
                        }
                    }

                    return result;
                }
            }
        }

        #endregion

        #region Ana Sipariş Çekme Metodu

        /// <summary>
        /// Returns package-level order records whose order date falls between the start day and the
        /// end of the end day. Both bounds are widened to whole days. Throws for a null store,
        /// missing credentials or an end before the start. durumKodu is forwarded as an API filter
        /// and also used to drop packages, but only when it parses as an integer.
        /// </summary>
        public async Task<List<PazaramaSiparisItem>> SiparisleriGetirAsync(
            PazaramaMagazaItem magaza,
            DateTime baslangicTarihi,
            DateTime bitisTarihi,
            string durumKodu)
        {
            if (magaza == null)
            {
                throw new ArgumentNullException("magaza");
            }

            if (string.IsNullOrWhiteSpace(magaza.ClientId) ||
                string.IsNullOrWhiteSpace(magaza.ClientSecret))
            {
                throw new ArgumentException(
                    "Seçilen mağazanın Client ID veya Client Secret bilgisi boş.");
            }

            if (bitisTarihi < baslangicTarihi)
            {
                throw new ArgumentException(
                    "Bitiş tarihi başlangıç tarihinden küçük olamaz.");
            }

            DateTime gercekBaslangic = baslangicTarihi.Date;
            // The end bound is exclusive midnight after the end day. A start and end on the same
            // day therefore still give a one-day window.
            DateTime genelBitisHaric = bitisTarihi.Date.AddDays(1);

            List<PazaramaOrderApi> tumSiparisler = new List<PazaramaOrderApi>();

            // Tarih aralığı 30 günlük parçalar halinde sorgulanır.
            for (DateTime parcaBaslangic = gercekBaslangic;
                 parcaBaslangic < genelBitisHaric;
                 parcaBaslangic = parcaBaslangic.AddDays(30))
            {
                // Each chunk is at most 30 days and the last one is cut at the exclusive end. For
                // a 45-day range, genelBitisHaric is day 46, so the chunks are [day 0, day 30) and
                // [day 30, day 46).
                DateTime parcaBitis = parcaBaslangic.AddDays(30);

                if (parcaBitis > genelBitisHaric)
                {
                    parcaBitis = genelBitisHaric;
                }

                List<PazaramaOrderApi> parcaSonuclari =
                    await TarihParcasindakiSiparisleriGetirAsync(
                        magaza,
                        parcaBaslangic,
                        parcaBitis,
                        durumKodu);

                tumSiparisler.AddRange(parcaSonuclari);
            }

            // Chunks are queried separately, so the same order can arrive more than once. For
            // example, an order near a chunk boundary may come back in both neighbouring chunks.
            // The keys are compared case-insensitively.
            Dictionary<string, PazaramaOrderApi> tekilSiparisler =
                new Dictionary<string, PazaramaOrderApi>(StringComparer.OrdinalIgnoreCase);

            foreach (PazaramaOrderApi siparis in tumSiparisler)
            {
                if (siparis == null)
                {
                    continue;
                }

                // The key is OrderId when present, otherwise the order number as invariant text.
                string anahtar = !string.IsNullOrWhiteSpace(siparis.OrderId)
                    ? siparis.OrderId
                    : Convert.ToString(siparis.OrderNumber, CultureInfo.InvariantCulture);

                if (!tekilSiparisler.ContainsKey(anahtar))
                {
                    tekilSiparisler.Add(anahtar, siparis);
                }
                else
                {
                    int yeniSieSatirSayisi =
                        siparis.Items != null ? siparis.Items.Count : 0;

                    int eskiSiparisSatirSayisi =
                        tekilSiparisler[anahtar].Items != null
                        ? tekilSiparisler[anahtar].Items.Count
                        : 0;

                    // When a duplicate arrives, the copy with more item lines is kept. On a tie,
                    // the first copy seen stays.
                    if (yeniSieSatirSayisi > eskiSiparisSatirSayisi)
                    {
                        tekilSiparisler[anahtar] = siparis;
                    }
                }
            }

            List<PazaramaSiparisItem> result = new List<PazaramaSiparisItem>();

            // One API order can yield several records, one per package group, or none when the
            // status filter removes every group.
            foreach (PazaramaOrderApi apiSiparis in tekilSiparisler.Values)
            {
                result.AddRange(SiparisiPaketlereCevir(apiSiparis, durumKodu));
            }

            // Records are filtered again by order date because the API window is wider than the
            // requested one. It runs to exclusive midnight and chunks overlap at their edges. One
            // tick before genelBitisHaric is the last instant of the end day. Records whose
            // OrderDate fell back to DateTime.MinValue are filtered out here.
            DateTime yerelBitisDahil = genelBitisHaric.AddTicks(-1);

            return result
                .Where(x => x.OrderDate >= gercekBaslangic && x.OrderDate <= yerelBitisDahil)
                .OrderByDescending(x => x.OrderDate)
                .ToList();
        }

        /// <summary>
        /// Pages through one date chunk, 100 orders per page, and concatenates the pages. Paging
        /// stops on an empty page, a page shorter than 100, a repeated page signature or after page
        /// 1000. A response without an order array, or with records that fail to deserialize,
        /// throws.
        /// </summary>
        private async Task<List<PazaramaOrderApi>> TarihParcasindakiSiparisleriGetirAsync(
            PazaramaMagazaItem magaza,
            DateTime baslangic,
            DateTime bitisHaric,
            string durumKodu)
        {
            List<PazaramaOrderApi> sonuc = new List<PazaramaOrderApi>();
            HashSet<string> gorulenSayfalar =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            int sayfaNumarasi = 1;

            while (sayfaNumarasi <= 1000)
            {
                JObject istekGovdesi = new JObject();

                istekGovdesi["pageSize"] = 100;
                istekGovdesi["pageNumber"] = sayfaNumarasi;
                // Dates are sent with minute precision only, so seconds in the bounds are dropped.
                // The chunk bounds are midnight values, so nothing is lost there.
                istekGovdesi["startDate"] = baslangic.ToString(
                    "yyyy-MM-ddTHH:mm",
                    CultureInfo.InvariantCulture);

                istekGovdesi["endDate"] = bitisHaric.ToString(
                    "yyyy-MM-ddTHH:mm",
                    CultureInfo.InvariantCulture);

                int durumDeger;

                // The orderItemStatus filter is sent only when durumKodu is an integer. Any other
                // value, including null or empty, fetches every status.
                if (int.TryParse(durumKodu, NumberStyles.Integer, CultureInfo.InvariantCulture, out durumDeger))
                {
                    istekGovdesi["orderItemStatus"] = durumDeger;
                }

                JToken cevap = await PazaramaPostAsync(magaza, SiparislerUrl, istekGovdesi);

                JArray siparisDizisi = SiparisDizisiniBul(cevap);

                if (siparisDizisi == null)
                {
                    throw new Exception(
                        "Pazarama cevabındaki sipariş dizisi bulunamadı:\n" +
                        cevap.ToString(Formatting.Indented));
                }

                if (siparisDizisi.Count == 0)
                {
                    break;
                }

                List<PazaramaOrderApi> sayfaSonucu;

                try
                {
                    sayfaSonucu = siparisDizisi.ToObject<List<PazaramaOrderApi>>()
                                  ?? new List<PazaramaOrderApi>();
                }
                catch (JsonException ex)
                {
                    throw new Exception(
                        "Pazarama sipariş cevabındaki kayıtlar okunamadı:\n" +
                        siparisDizisi.ToString(Formatting.Indented),
                        ex);
                }

                // The signature is the first ID, last ID and count of the page. If the API keeps
                // returning the same page whatever pageNumber is, the second copy matches and ends
                // the loop instead of running to page 1000. An empty signature is never recorded.
                string sayfaImzası = SayfaImzasiniOlustur(sayfaSonucu);

                if (!string.IsNullOrWhiteSpace(sayfaImzası))
                {
                    if (!gorulenSayfalar.Add(sayfaImzası))
                    {
                        break;
                    }
                }

                sonuc.AddRange(sayfaSonucu);

                // A page with fewer than 100 orders is taken as the last one, which saves a
                // request that would only return an empty array.
                if (sayfaSonucu.Count < 100)
                {
                    break;
                }

                sayfaNumarasi++;
            }

            return sonuc;
        }

        #endregion

        #region POST + Token Yenileme

        /// <summary>
        /// Sends a JSON POST with a bearer token and returns the parsed response. It allows up to 4
        /// attempts, counting the one spent on a token refresh. A single 401 triggers a token
        /// re-fetch and a resend. Statuses 408, 429 and 5xx gateway errors are retried after a
        /// delay. Network errors and timeouts are retried after 2, 4 and 6 seconds. A body whose
        /// success or isSuccess flag is false is turned into an exception.
        /// </summary>
        private async Task<JToken> PazaramaPostAsync(
            PazaramaMagazaItem magaza,
            string url,
            JToken istekGovdesi)
        {
            int deneme = 0;
            int maxDeneme = 4;

            bool tokenYenilendi = false;
            // The token is fetched once before the loop and kept across attempts. It only changes
            // after a 401.
            string accessToken = await TokenAlAsync(magaza, false);

            while (deneme < maxDeneme)
            {
                // The counter rises at the top of the loop, so every continue, including the 401
                // re-fetch, uses up an attempt.
                deneme++;

                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                        request.Headers.Accept.Add(
                            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                        request.Content = new StringContent(
                            istekGovdesi.ToString(Formatting.None),
                            Encoding.UTF8,
                            "application/json");

                        using (HttpResponseMessage response = await HttpClient.SendAsync(request))
                        {
                            string responseText = await response.Content.ReadAsStringAsync();

                            int statusCode = (int)response.StatusCode;

                            // Only the first 401 leads to a re-fetch. A second 401 falls through
                            // to the non-success handling below, and since 401 is not retryable it
                            // throws PazaramaApiException.
                            if (statusCode == 401 && !tokenYenilendi)
                            {
                                accessToken = await TokenAlAsync(magaza, true);
                                tokenYenilendi = true;
                                continue;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                // The attempt check means the fourth attempt never waits. A
                                // retryable status on that attempt throws immediately.
                                if (YenidenDenenebilirHttpDurumuMu(statusCode) && deneme < maxDeneme)
                                {
                                    await Task.Delay(YenidenDenemeBeklemesiniBul(response, deneme));
                                    continue;
                                }

                                // The status code travels with the exception. The outer catch
                                // blocks do not handle this type, so it leaves the method at once.
                                throw new PazaramaApiException(
                                    statusCode,
                                    "Pazarama API Hatası (" + response.StatusCode + "):\n" +
                                    responseText + "\n\n" +
                                    "İstek URL:\n" + url);
                            }

                            try
                            {
                                JToken parsed = JToken.Parse(responseText);

                                bool? success =
                                    DegeriBoolOlarakBul(parsed, "success", "isSuccess");

                                // An HTTP success can still report failure in the body. The
                                // message is looked up under several names, with a generic text as
                                // the fallback. This exception is not caught by the retry handlers
                                // below.
                                if (success.HasValue && !success.Value)
                                {
                                    string message = DegeriMetinOlarakBul(
                                        parsed,
                                        "message",
                                        "errorMessage",
                                        "error");

                                    throw new Exception(
                                        string.IsNullOrWhiteSpace(message)
                                            ? "Pazarama işlemi başarısız olarak işaretledi."
                                            : message);
                                }

                                return parsed;
                            }
                            catch (JsonException ex)
                            {
                                // Only JSON parse errors are wrapped here. The exception thrown
                                // for success false above passes through unchanged.
                                throw new Exception(
                                    "Pazarama API cevabı okunamadı:\n" + responseText,
                                    ex);
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Connection failures are retried with a linear delay of attempt × 2 seconds.
                    // After the fourth failure the last HttpRequestException becomes the inner
                    // exception.
                    if (deneme >= maxDeneme)
                    {
                        throw new Exception(
                            "Pazarama servisine bağlanılamadı. İstek " + maxDeneme +
                            " kez denendi.\n\nİstek URL:\n" + url,
                            ex);
                    }

                    await Task.Delay(deneme * 2000);
                }
                catch (TaskCanceledException ex)
                {
                    // Timeouts from the shared client's 90-second limit come through this catch
                    // and get the same linear delays as connection failures.
                    if (deneme >= maxDeneme)
                    {
                        throw new Exception(
                            "Pazarama servisi zamanında cevap vermedi. İstek " + maxDeneme +
                            " kez denendi.\n\nİstek URL:\n" + url,
                            ex);
                    }

                    await Task.Delay(deneme * 2000);
                }
            }

            // Reached when a continue uses up the last attempt, for example when the first 401
            // arrives on the fourth attempt.
            throw new Exception("Pazarama isteği beklenmeyen şekilde tamamlanamadı.");
        }

        /// <summary>
        /// Gets an access token from PazaramaTokenManager using the store's trimmed client ID and
        /// secret. An empty result throws so that no request goes out with a blank bearer token.
        /// The returned token is trimmed.
        /// </summary>
        private async Task<string> TokenAlAsync(
            PazaramaMagazaItem magaza,
            bool zorlaYenile)
        {
            string token = await PazaramaTokenManager.GetTokenAsync(
                magaza.ClientId.Trim(),
                magaza.ClientSecret.Trim());

            if (string.IsNullOrWhiteSpace(token))
            {
                throw new Exception("PazaramaTokenManager boş access token döndürdü.");
            }

            return token.Trim();
        }

        #endregion

        #region Paket Mantığı

        /// <summary>
        /// Groups an order's lines by PaketAnahtariniOlustur and builds one record per group. With
        /// a numeric durumKodu, a group is kept if at least one of its lines has that status. A
        /// kept group keeps all its lines, including lines in other statuses.
        /// </summary>
        private static List<PazaramaSiparisItem> SiparisiPaketlereCevir(
            PazaramaOrderApi apiSiparis,
            string durumKodu)
        {
            List<PazaramaOrderItemApi> sieSatirlari =
                apiSiparis.Items ?? new List<PazaramaOrderItemApi>();

            IEnumerable<IGrouping<string, PazaramaOrderItemApi>> paketGruplari =
                sieSatirlari.GroupBy(PaketAnahtariniOlustur, StringComparer.OrdinalIgnoreCase);

            List<PazaramaSiparisItem> result = new List<PazaramaSiparisItem>();

            foreach (IGrouping<string, PazaramaOrderItemApi> paketGrubu in paketGruplari)
            {
                List<PazaramaOrderItemApi> paketSatirlari = paketGrubu.ToList();

                int secilenDurum;

                if (int.TryParse(durumKodu, NumberStyles.Integer, CultureInfo.InvariantCulture, out secilenDurum))
                {
                    if (!paketSatirlari.Any(x => x.OrderItemStatus == secilenDurum))
                    {
                        continue;
                    }
                }

                result.Add(
                    PaketiSipariseCevir(
                        apiSiparis,
                        paketSatirlari,
                        paketGrubu.Key));
            }

            // Satırı olmayan siparişler için
            if (sieSatirlari.Count == 0)
            {
                // An order with no lines still gives one record, keyed "SIPARIS:" plus the order
                // number. This record is not checked against durumKodu.
                result.Add(
                    PaketiSipariseCevir(
                        apiSiparis,
                        sieSatirlari,
                        "SIPARIS:" + Convert.ToString(apiSiparis.OrderNumber, CultureInfo.InvariantCulture)));
            }

            return result;
        }

        /// <summary>
        /// Builds one output record from an order and the lines of one package. Customer name and
        /// email fall back to the shipment address. Status, delivery type and package ID come from
        /// the first line. The due date is the earliest estimated shipping date among the lines.
        /// With an empty line list, the order-level values are used where a fallback exists.
        /// </summary>
        private static PazaramaSiparisItem PaketiSipariseCevir(
            PazaramaOrderApi apiSiparis,
            List<PazaramaOrderItemApi> apiSatirlari,
            string paketAnahtari)
        {
            PazaramaOrderItemApi ilkSatir = apiSatirlari.FirstOrDefault();

            string musteriAdi = apiSiparis.CustomerName;

            if (string.IsNullOrWhiteSpace(musteriAdi) &&
                apiSiparis.ShipmentAddress != null)
            {
                musteriAdi = apiSiparis.ShipmentAddress.NameSurname;
            }

            PazaramaAdres teslimatAdresi = AdresiCevir(
                apiSiparis.ShipmentAddress,
                musteriAdi,
                apiSiparis.CustomerEmail);

            PazaramaAdres faturaAdresi = AdresiCevir(
                apiSiparis.BillingAddress,
                musteriAdi,
                apiSiparis.CustomerEmail);

            List<PazaramaSiparisSatiri> satirlar = apiSatirlari
                .Select(SatiriCevir)
                .ToList();

            // Totals are summed from the package's lines. If the sum is exactly zero, the
            // order-level amount is used instead. That amount covers the whole order, so a
            // multi-package order whose lines carry no prices gets the full order amount on each
            // record.
            decimal toplamTutar = satirlar.Sum(x => x.InvoiceAmount);

            if (toplamTutar == 0)
            {
                toplamTutar = ParaDegeriniBul(apiSiparis.OrderAmount);
            }

            decimal toplamIndirim = satirlar.Sum(x => x.Discount);

            if (toplamIndirim == 0)
            {
                toplamIndirim = ParaDegeriniBul(apiSiparis.DiscountAmount);
            }

            string packageId = PaketNumarasiniBul(ilkSatir, paketAnahtari);

            // Lines without any package, shipment or tracking number share the "PAKETSIZ" group.
            // That group's package ID is replaced by the order ID or number, so it does not take
            // the first line's item ID.
            if (paketAnahtari == "PAKETSIZ")
            {
                packageId = !string.IsNullOrWhiteSpace(apiSiparis.OrderId)
                    ? apiSiparis.OrderId
                    : Convert.ToString(apiSiparis.OrderNumber, CultureInfo.InvariantCulture);
            }

            string siparisDurumu = ilkSatir != null
                ? Convert.ToString(ilkSatir.OrderItemStatus, CultureInfo.InvariantCulture)
                : Convert.ToString(apiSiparis.OrderStatus, CultureInfo.InvariantCulture);

            // Only lines with an estimated shipping date take part. With none, the result is null,
            // and SiparisFormatla prints "-".
            DateTime? kargoDueDate = apiSatirlari
                .Where(x => x.EstimatedShippingDate.HasValue)
                .Select(x => x.EstimatedShippingDate)
                .OrderBy(x => x.Value)
                .FirstOrDefault();

            // The first line whose cargo object has a company, tracking number or tracking URL
            // supplies all three cargo fields. The fields are not mixed across lines.
            PazaramaCargoApi kargo = apiSatirlari
                .Where(x => x.Cargo != null)
                .Select(x => x.Cargo)
                .FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.CompanyName) ||
                    !string.IsNullOrWhiteSpace(x.TrackingNumber) ||
                    !string.IsNullOrWhiteSpace(x.TrackingUrl));

            // The barcode is the first non-blank shipment code among the package's lines, and null
            // when there is none.
            string barkod = apiSatirlari
                .Select(x => x.ShipmentCode)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            int deliveryType = ilkSatir != null
                ? ilkSatir.DeliveryType
                : 0;

            PazaramaSiparisItem siparis = new PazaramaSiparisItem
            {
                PackageId = packageId,
                OrderNumber = Convert.ToString(apiSiparis.OrderNumber, CultureInfo.InvariantCulture),
                OrderDate = apiSiparis.OrderDate ?? DateTime.MinValue,
                DueDate = kargoDueDate,

                Status = siparisDurumu,
                CustomerEmail = apiSiparis.CustomerEmail,
                CustomerId = apiSiparis.CustomerId,

                CargoTrackingNumber =
                    kargo != null ? kargo.TrackingNumber : "",

                CargoBarcode = barkod,

                CargoTrackingLink = KargoTakipLinkiniDogrula(
                    kargo != null ? kargo.TrackingUrl : ""),

                CargoCompany =
                    kargo != null ? kargo.CompanyName : "",

                DeliveryAddress = teslimatAdresi,
                InvoiceAddress = faturaAdresi,

                DeliveryAddressType =
                    TeslimatTipiniTurkcelestir(deliveryType),

                TaxId =
                    faturaAdresi != null ? faturaAdresi.TaxId : "",

                TaxOffice =
                    faturaAdresi != null ? faturaAdresi.TaxOffice : "",

                TcIdentityNumber =
                    faturaAdresi != null ? faturaAdresi.TcId : "",

                Micro = false,
                Customized = false,

                TotalPrice = toplamTutar,
                TotalDiscountAmount = toplamIndirim,

                Items = satirlar
            };

            return siparis;
        }

        /// <summary>
        /// Maps one API line to an output line. A missing product becomes an empty
        /// PazaramaProductApi, so product fields come out null instead of throwing.
        /// </summary>
        private static PazaramaSiparisSatiri SatiriCevir(
            PazaramaOrderItemApi apiSatir)
        {
            PazaramaProductApi product = apiSatir.Product
                                         ?? new PazaramaProductApi();

            decimal satirTutari = ParaDegeriniBul(apiSatir.TotalPrice);
            decimal birimFiyat = ParaDegeriniBul(apiSatir.SalePrice);

            // If no unit price came back, it is derived from the line total. For example, a total
            // of 90 and a quantity of 3 give 30. A zero or negative quantity skips the division.
            // The stored quantity is raised to at least 1, but that does not change the price
            // calculation.
            if (birimFiyat == 0 && apiSatir.Quantity > 0)
            {
                birimFiyat = satirTutari / apiSatir.Quantity;
            }

            return new PazaramaSiparisSatiri
            {
                OrderLineId = apiSatir.OrderItemId,

                ProductId = product.ProductId,
                ProductName = product.Name,
                StockCode = product.StockCode,
                Barcode = product.Code,

                Quantity = Math.Max(1, apiSatir.Quantity),
                Price = birimFiyat,
                Discount = ParaDegeriniBul(apiSatir.DiscountAmount),
                InvoiceAmount = satirTutari,

                Status = Convert.ToString(
                    apiSatir.OrderItemStatus,
                    CultureInfo.InvariantCulture),

                VatRate = product.VatRate,
                VariantText = product.VariantOptionDisplay,
                CustomText = ""
            };
        }

        /// <summary>
        /// Maps an API address to PazaramaAdres. The name and email fall back to the supplied
        /// defaults when blank. With no address at all, only the name and email are filled in. The
        /// country code is always "TR" when an address exists.
        /// </summary>
        private static PazaramaAdres AdresiCevir(
            PazaramaAddressApi apiAdres,
            string varsayilanAd,
            string varsayilanEmail)
        {
            if (apiAdres == null)
            {
                return new PazaramaAdres
                {
                    Name = varsayilanAd,
                    Email = varsayilanEmail
                };
            }

            // The display text is preferred as the address. AddressDetail is used when the display
            // text is blank.
            return new PazaramaAdres
            {
                Name = !string.IsNullOrWhiteSpace(apiAdres.NameSurname)
                    ? apiAdres.NameSurname
                    : varsayilanAd,

                Address = !string.IsNullOrWhiteSpace(apiAdres.DisplayAddressText)
                    ? apiAdres.DisplayAddressText
                    : apiAdres.AddressDetail,

                City = apiAdres.CityName,
                District = apiAdres.DistrictName,
                Neighborhood = apiAdres.NeighborhoodName,

                PhoneNumber = apiAdres.PhoneNumber,
                PostalCode = apiAdres.PostalCode,

                CountryCode = "TR",

                TcId = apiAdres.IdentityNumber,
                TaxId = apiAdres.TaxNumber,
                TaxOffice = apiAdres.TaxOffice,

                InvoiceType = apiAdres.InvoiceType,

                Email = !string.IsNullOrWhiteSpace(apiAdres.CustomerEmail)
                    ? apiAdres.CustomerEmail
                    : varsayilanEmail,

                CompanyName = apiAdres.CompanyName,
                IsEInvoiceObliged = apiAdres.IsEInvoiceObliged
            };
        }

        #endregion

        #region Yardımcı Metotlar - Paket

        /// <summary>
        /// Package key for grouping lines. The priority is package number (ignoring "0"), then
        /// shipment code, then tracking number, then "PAKETSIZ". The prefixes keep keys from
        /// different sources apart, so a shipment code that equals some package number still forms
        /// its own group.
        /// </summary>
        private static string PaketAnahtariniOlustur(PazaramaOrderItemApi satir)
        {
            if (satir == null)
            {
                return "PAKET:YOK";
            }

            if (!string.IsNullOrWhiteSpace(satir.PackageNumber) &&
                satir.PackageNumber.Trim() != "0")
            {
                return "PAKET:" + satir.PackageNumber.Trim();
            }

            if (!string.IsNullOrWhiteSpace(satir.ShipmentCode))
            {
                return "GONDERI:" + satir.ShipmentCode.Trim();
            }

            if (satir.Cargo != null &&
                !string.IsNullOrWhiteSpace(satir.Cargo.TrackingNumber))
            {
                return "TAKIP:" + satir.Cargo.TrackingNumber.Trim();
            }

            return "PAKETSIZ";
        }

        /// <summary>
        /// Uses the same source order as PaketAnahtariniOlustur, without prefixes, and adds the
        /// line's item ID as a last source. With no line, or no usable value, the package key
        /// itself is returned.
        /// </summary>
        private static string PaketNumarasiniBul(
            PazaramaOrderItemApi satir,
            string paketAnahtari)
        {
            if (satir != null)
            {
                if (!string.IsNullOrWhiteSpace(satir.PackageNumber) &&
                    satir.PackageNumber.Trim() != "0")
                {
                    return satir.PackageNumber.Trim();
                }

                if (!string.IsNullOrWhiteSpace(satir.ShipmentCode))
                {
                    return satir.ShipmentCode.Trim();
                }

                if (satir.Cargo != null &&
                    !string.IsNullOrWhiteSpace(satir.Cargo.TrackingNumber))
                {
                    return satir.Cargo.TrackingNumber.Trim();
                }

                if (!string.IsNullOrWhiteSpace(satir.OrderItemId))
                {
                    return satir.OrderItemId;
                }
            }

            return paketAnahtari;
        }

        /// <summary>
        /// Builds a "first|last|count" signature for a page. For example, a page of 100 orders from
        /// A to Z gives "A|Z|100". An order with a null OrderId uses its number instead. An empty
        /// page gives "".
        /// </summary>
        private static string SayfaImzasiniOlustur(
            List<PazaramaOrderApi> siparisler)
        {
            if (siparisler == null || siparisler.Count == 0)
            {
                return "";
            }

            PazaramaOrderApi ilk = siparisler.First();
            PazaramaOrderApi son = siparisler.Last();

            return (ilk.OrderId ?? Convert.ToString(ilk.OrderNumber, CultureInfo.InvariantCulture)) +
                   "|" +
                   (son.OrderId ?? Convert.ToString(son.OrderNumber, CultureInfo.InvariantCulture)) +
                   "|" +
                   siparisler.Count;
        }

        #endregion

        #region Yardımcı Metotlar - JSON

        /// <summary>
        /// Finds the store array in a bare array, under a top-level "magazalar", "stores" or "data"
        /// property, or one level deeper inside such an object. Any other shape returns null.
        /// </summary>
        private static JArray MagazaDizisiniBul(JToken root)
        {
            if (root == null)
            {
                return null;
            }

            if (root.Type == JTokenType.Array)
            {
                return (JArray)root;
            }

            // OzelligiBul returns the first matching property in the object's own order. If "data"
            // appears before "stores", "data" is used even when it holds no array, and the method
            // then looks inside it.
            JToken target = OzelligiBul(root, "magazalar", "stores", "data");

            if (target != null && target.Type == JTokenType.Array)
            {
                return (JArray)target;
            }

            if (target != null && target.Type == JTokenType.Object)
            {
                return OzelligiBul(
                    target,
                    "magazalar",
                    "stores",
                    "items") as JArray;
            }

            return null;
        }

        /// <summary>
        /// Like MagazaDizisiniBul, but for order payloads. It also checks a nested "content"
        /// property, for example {"data": {"content": [...]}}.
        /// </summary>
        private static JArray SiparisDizisiniBul(JToken root)
        {
            if (root == null)
            {
                return null;
            }

            if (root.Type == JTokenType.Array)
            {
                return (JArray)root;
            }

            JToken target = OzelligiBul(
                root,
                "data",
                "items",
                "orders");

            if (target != null && target.Type == JTokenType.Array)
            {
                return (JArray)target;
            }

            if (target != null && target.Type == JTokenType.Object)
            {
                return OzelligiBul(
                    target,
                    "data",
                    "items",
                    "orders",
                    "content") as JArray;
            }

            return null;
        }

        /// <summary>
        /// Looks up a property on an object by any of several names, ignoring case. The object's
        /// property order decides which match wins, not the order of the names. A non-object token
        /// or no match returns null.
        /// </summary>
        private static JToken OzelligiBul(JToken token, params string[] adlar)
        {
            JObject obj = token as JObject;

            if (obj == null)
            {
                return null;
            }

            foreach (JProperty property in obj.Properties())
            {
                foreach (string ad in adlar)
                {
                    if (string.Equals(property.Name, ad, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a property as text. A missing property or JSON null gives "". Scalars are
        /// formatted with the invariant culture, so 12.5 comes out as "12.5". Objects and arrays
        /// come back as compact JSON.
        /// </summary>
        private static string DegeriMetinOlarakBul(JToken token, params string[] adlar)
        {
            JToken value = OzelligiBul(token, adlar);

            if (value == null ||
                value.Type == JTokenType.Null ||
                value.Type == JTokenType.Undefined)
            {
                return "";
            }

            JValue jValue = value as JValue;

            if (jValue != null)
            {
                return Convert.ToString(
                    jValue.Value,
                    CultureInfo.InvariantCulture);
            }

            return value.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads a flag as a boolean. It accepts JSON booleans and strings such as "true" or
        /// "False". Numeric flags such as 1 or 0 do not parse and give null, which callers treat as
        /// "no flag".
        /// </summary>
        private static bool? DegeriBoolOlarakBul(JToken token, params string[] adlar)
        {
            JToken value = OzelligiBul(token, adlar);

            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            bool result;

            if (bool.TryParse(Convert.ToString(value), out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Reads a money value as a decimal. It accepts a number, a numeric string, or an object
        /// whose first "value", "amount" or "valueInt" property holds one. Invariant culture is
        /// tried first, then Turkish. Anything unreadable becomes 0.
        /// </summary>
        private static decimal ParaDegeriniBul(JToken para)
        {
            if (para == null ||
                para.Type == JTokenType.Null ||
                para.Type == JTokenType.Undefined)
            {
                return 0m;
            }

            JToken valueToken = para;

            if (para.Type == JTokenType.Object)
            {
                valueToken = OzelligiBul(
                    para,
                    "value",
                    "amount",
                    "valueInt");
            }

            if (valueToken == null)
            {
                return 0m;
            }

            decimal numeric;

            if (decimal.TryParse(
                Convert.ToString(valueToken, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out numeric))
            {
                return numeric;
            }

            // The Turkish fallback handles comma decimals that fail the invariant parse. For
            // example, "1.234,56" is rejected by the invariant parse and read here as 1234.56.
            if (decimal.TryParse(
                Convert.ToString(valueToken),
                NumberStyles.Any,
                CultureInfo.GetCultureInfo("tr-TR"),
                out numeric))
            {
                return numeric;
            }

            return 0m;
        }

        #endregion

        #region Yardımcı Metotlar - HTTP

        /// <summary>
        /// Thrown for non-retryable HTTP failures. It carries the numeric status so that a catch
        /// block can tell them apart from other errors.
        /// </summary>
        private sealed class PazaramaApiException : Exception
        {
            public int StatusCode { get; private set; }

            public PazaramaApiException(int statusCode, string mesaj)
                : base(mesaj)
            {
                StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Statuses treated as temporary: timeout, rate limit and the server or gateway errors
        /// listed. Any other non-success status fails immediately.
        /// </summary>
        private static bool YenidenDenenebilirHttpDurumuMu(int durumKodu)
        {
            return durumKodu == 429 ||
                   durumKodu == 500 ||
                   durumKodu == 502 ||
                   durumKodu == 503 ||
                   durumKodu == 504 ||
                   durumKodu == 408;
        }

        /// <summary>
        /// Delay before retrying an HTTP status. The default is attempt × 2000 ms, so attempt 2
        /// waits 4000 ms. A Retry-After header replaces the default and is clamped to 1–30 seconds:
        /// 120 seconds becomes 30000 ms, and a date already in the past becomes 1000 ms.
        /// </summary>
        private static int YenidenDenemeBeklemesiniBul(
            HttpResponseMessage response,
            int deneme)
        {
            int beklemeMs = deneme * 2000;

            if (response.Headers.RetryAfter == null)
            {
                return beklemeMs;
            }

            double retryAfterMs = beklemeMs;

            if (response.Headers.RetryAfter.Delta.HasValue)
            {
                retryAfterMs = response.Headers.RetryAfter.Delta.Value.TotalMilliseconds;
            }
            else if (response.Headers.RetryAfter.Date.HasValue)
            {
                retryAfterMs =
                    (response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow)
                    .TotalMilliseconds;
            }

            if (retryAfterMs < 1000)
            {
                retryAfterMs = 1000;
            }

            if (retryAfterMs > 30000)
            {
                retryAfterMs = 30000;
            }

            return (int)retryAfterMs;
        }

        #endregion

        #region Yardımcı Metotlar - Kargo

        private static string KargoTakipLinkiniDogrula(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
            {
                return "";
            }

            string cleaned = link.Trim();

            if (!cleaned.Contains("://"))
            {
                cleaned = "https://" + cleaned;
            }

            Uri uri;

            if (!Uri.TryCreate(cleaned, UriKind.Absolute, out uri))
            {
                return "";
            }

            if (uri.Scheme != Uri.UriSchemeHttp &&
                uri.Scheme != Uri.UriSchemeHttps)
            {
                return "";
            }

            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Turns a numeric delivery type into a Turkish label. Unlisted values, including the 0
        /// used when an order has no lines, give "".
        /// </summary>
        private static string TeslimatTipiniTurkcelestir(int tip)
        {
            switch (tip)
            {
                case 1:
                    return "Kargo";
                case 2:
                    return "Kurye";
                case 3:
                    return "Mağazadan Teslim";
                case 4:
                    return "Dijital Teslimat";
                case 5:
                    return "Bağış";
                case 10001:
                    return "Teslimat Noktası";
                default:
                    return "";
            }
        }
        #endregion

        #region Sipariş Çıktısı (TextBox için)

        /// <summary>
        /// Builds a multi-section text summary of one record: order header, delivery address,
        /// billing address and lines. The record must not be null. Amounts use N2 with the current
        /// culture. A null Items list leaves the line section with only its heading.
        /// </summary>
        public static string SiparisFormatla(
            PazaramaSiparisItem siparis)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("📦 SİPARİŞ ÖZETİ");
            sb.AppendLine(new string('-', 55));

            sb.AppendLine("Sipariş No         : " + siparis.OrderNumber);
            sb.AppendLine("Paket/Gönderi No   : " + siparis.PackageId);
            sb.AppendLine("Sipariş Tarihi     : " + siparis.OrderDate.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine("Sipariş Durumu     : " + SiparisDurumunuTurkcelestir(siparis.Status));
            sb.AppendLine("Teslimat Tipi      : " + siparis.DeliveryAddressType);

            sb.AppendLine("Kargo Firması      : " + siparis.CargoCompany);
            sb.AppendLine("Kargo Takip No     : " + siparis.CargoTrackingNumber);
            sb.AppendLine("Gönderi Kodu       : " + siparis.CargoBarcode);
            sb.AppendLine("Kargo Takip Linki  : " + siparis.CargoTrackingLink);
            sb.AppendLine("Kargoya Son Teslim : " + (siparis.DueDate.HasValue ? siparis.DueDate.Value.ToString("dd.MM.yyyy HH:mm") : "-"));

            sb.AppendLine("Toplam Tutar       : " + siparis.TotalPrice.ToString("N2") + " TL");
            sb.AppendLine("Toplam İndirim     : " + siparis.TotalDiscountAmount.ToString("N2") + " TL");

            sb.AppendLine();
            sb.AppendLine("👤 MÜŞTERİ / TESLİMAT BİLGİLERİ");
            sb.AppendLine(new string('-', 55));
            AdresiFormatla(sb, siparis.DeliveryAddress, false);

            sb.AppendLine();
            sb.AppendLine("🧾 FATURA BİLGİLERİ");
            sb.AppendLine(new string('-', 55));
            AdresiFormatla(sb, siparis.InvoiceAddress, true);

            sb.AppendLine();
            sb.AppendLine("🛒 SİPARİŞ İÇERİĞİ");
            sb.AppendLine(new string('-', 55));

            if (siparis.Items != null)
            {
                foreach (PazaramaSiparisSatiri satir in siparis.Items)
                {
                    sb.AppendLine("Ürün Adı          : " + satir.ProductName);
                    sb.AppendLine("Stok Kodu         : " + satir.StockCode);
                    sb.AppendLine("Ürün Kodu         : " + satir.Barcode);
                    sb.AppendLine("Adet              : " + satir.Quantity);
                    sb.AppendLine("Birim Fiyat       : " + satir.Price.ToString("N2") + " TL");
                    sb.AppendLine("İndirim           : " + satir.Discount.ToString("N2") + " TL");
                    sb.AppendLine("Toplam Tutar      : " + satir.InvoiceAmount.ToString("N2") + " TL");
                    sb.AppendLine("Ürün Durumu       : " + SiparisDurumunuTurkcelestir(satir.Status));

                    if (!string.IsNullOrWhiteSpace(satir.VariantText))
                    {
                        sb.AppendLine("Varyant           : " + satir.VariantText);
                    }

                    sb.AppendLine(new string('-', 35));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes one address block. A null address writes nothing under its heading. A company
        /// name, when present, replaces the person's name. Tax and invoice fields are written only
        /// for the billing address.
        /// </summary>
        private static void AdresiFormatla(
            StringBuilder sb,
            PazaramaAdres adres,
            bool faturaAdresiMi)
        {
            if (adres == null)
            {
                return;
            }

            sb.AppendLine("Ad Soyad / Ünvan   : " +
                          (!string.IsNullOrWhiteSpace(adres.CompanyName)
                              ? adres.CompanyName
                              : adres.Name));

            sb.AppendLine("Telefon            : " + adres.PhoneNumber);
            sb.AppendLine("E-posta            : " + adres.Email);
            sb.AppendLine("Adres              : " + adres.Address);
            sb.AppendLine("Mahalle            : " + adres.Neighborhood);
            sb.AppendLine("İlçe / İl          : " + adres.District + " / " + adres.City);
            sb.AppendLine("Posta Kodu         : " + adres.PostalCode);

            if (faturaAdresiMi)
            {
                // An invoice type of 2 is shown as corporate. Every other value, including 0, is
                // shown as individual.
                sb.AppendLine("Fatura Tipi        : " + (adres.InvoiceType == 2 ? "Kurumsal" : "Bireysel"));
                sb.AppendLine("TC Kimlik No       : " + adres.TcId);
                sb.AppendLine("Vergi No          : " + adres.TaxId);
                sb.AppendLine("Vergi Dairesi      : " + adres.TaxOffice);
                sb.AppendLine("E-Fatura Mükellefi : " + (adres.IsEInvoiceObliged ? "Evet" : "Hayır"));
            }
        }

        /// <summary>
        /// Maps status codes as text to Turkish labels after trimming. Null or blank gives
        /// "Bilinmiyor". An unknown code is returned trimmed as it is.
        /// </summary>
        public static string SiparisDurumunuTurkcelestir(
            string durum)
        {
            switch ((durum ?? "").Trim().ToUpperInvariant())
            {
                case "3":
                    return "Yeni Sipariş";
                case "6":
                    return "İptal Edildi";
                case "12":
                    return "Hazırlanıyor";
                case "18":
                    return "İptal Süreci Başlatıldı";
                case "13":
                    return "Tedarik Edilemedi";
                case "5":
                    return "Kargoya Verildi";
                case "16":
                    return "Mağazada";
                case "19":
                    return "Teslimat Noktasında";
                case "11":
                    return "Teslim Edildi";
                case "14":
                    return "Teslim Edilemedi";
                case "7":
                    return "İade Süreci Başlatıldı";
                case "8":
                    return "İade Onaylandı";
                case "9":
                    return "İade Reddedildi";
                case "10":
                    return "İade Edildi";
                default:
                    return string.IsNullOrWhiteSpace(durum)
                        ? "Bilinmiyor"
                        : durum.Trim();
            }
        }

        #endregion
    }
}
