/*
 * Gets a seller's stores with their API credentials from a panel endpoint, then pulls each store's
 * orders from the Trendyol order API page by page and renders them as Turkish plain-text
 * summaries. MagazalariGetirAsync supplies the TrendyolMagazaItem objects (seller id, API key and
 * secret) that SiparisleriGetirAsync needs. SiparisleriGetirAsync calls SiparisSayfasiniGetirAsync
 * until the reported page count is reached, then sorts the merged list newest first. Static
 * helpers convert timestamps, translate status and canceller codes, and build the summary from the
 * JSON classes declared below. Every HTTP call goes through one static HttpClient, and non-2xx
 * replies surface as TrendyolApiException carrying the status code and raw body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Trendyol "Satıcı Entegrasyonları" tek firma entegrasyonu üzerinden
    /// siparişleri çekme servisi.
    ///
    /// Trendyol panelindeki entegrasyon bilgileri sayfasında gösterilen
    /// Supplier ID, API Key ve API Secret Key değerleri HTTP Basic Auth için kullanılır.
    /// </summary>
    internal sealed class TrendyolSiparisCek
    {
        /// <summary>
        /// Store list endpoint; it is called with the caller's bearer token, not with Trendyol
        /// credentials.
        /// </summary>
        private const string MagazaListesiUrl = "https://www.magaza-paneli.example/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza.php";
        /// <summary>
        /// {0} is filled with the URL-escaped seller id in SiparisSayfasiniGetirAsync.
        /// </summary>
        private const string SiparislerUrl = "https://apigw.trendyol.com/integration/order/sellers/{0}/orders";
        /// <summary>
        /// One client for every request of every instance. Authorization and other headers are set
        /// on each HttpRequestMessage rather than on the client, so requests for different stores
        /// never share credentials.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Posts to the store list endpoint with the token as a Bearer header and returns the
        /// stores it lists. A non-2xx status throws TrendyolApiException with the body. A 2xx reply
        /// whose JSON is null, or has success false, throws InvalidOperationException with the
        /// server's message when it has one. A successful reply with no magazalar array gives an
        /// empty list instead of null.
        /// </summary>
        public async Task<List<TrendyolMagazaItem>> MagazalariGetirAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Oturum anahtarı (token) bulunamadı.");

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, MagazaListesiUrl))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (HttpResponseMessage response = await HttpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check so an error exception can include
                    // it.
                    string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new TrendyolApiException("Trendyol mağazaları alınamadı.", response.StatusCode, responseContent);

                    TrendyolMagazaResponse data = JsonConvert.DeserializeObject<TrendyolMagazaResponse>(responseContent);
                    if (data == null || !data.Success)
                        throw new InvalidOperationException(data?.Message ?? "Mağaza bilgileri alınamadı.");

                    return data.Magazalar ?? new List<TrendyolMagazaItem>();
                }
            }
        }

        /// <summary>
        /// Tarih aralığındaki siparişleri sayfalamayla birlikte çeker.
        /// Trendyol tarih parametreleri Unix epoch milisaniye formatındadır.
        /// </summary>
        public async Task<List<TrendyolSiparisItem>> SiparisleriGetirAsync(
            TrendyolMagazaItem magaza,
            DateTimeOffset baslangicTarihi,
            DateTimeOffset bitisTarihi,
            string durumKodu = "")
        {
            // A blank SellerId is rejected because it becomes part of the request path. The 14-day
            // check below compares TotalDays, so exactly 14 days passes and 14 days plus one
            // minute throws; an end before the start gives a negative span and is not rejected.
            if (magaza == null || string.IsNullOrWhiteSpace(magaza.SellerId))
                throw new InvalidOperationException("Mağaza bilgileri eksik.");

            // Trendyol tarih aralığı en fazla 14 gün olabilir.
            if ((bitisTarihi - baslangicTarihi).TotalDays > 14)
                throw new ArgumentException("Trendyol en fazla 14 günlük tarih aralığına izin vermektedir.");

            List<TrendyolSiparisItem> tumSiparisler = new List<TrendyolSiparisItem>();

            // Pages are zero-based. totalPages starts at 1 so the do-while always fetches page 0
            // before the real count is known.
            int currentPage = 0;
            int totalPages = 1;

            do
            {
                // Both bounds are converted to Unix epoch milliseconds; the same range and status
                // filter go with every page.
                TrendyolSiparisResponse data =
                    await SiparisSayfasiniGetirAsync(
                            magaza,
                            baslangicTarihi.ToUnixTimeMilliseconds(),
                            bitisTarihi.ToUnixTimeMilliseconds(),
                            durumKodu,
                            currentPage)
                        .ConfigureAwait(false);

                if (data.Content != null)
                    tumSiparisler.AddRange(data.Content);

                // A reported count of 0 or less is treated as 1, so an empty result stops after
                // one request. Example: TotalPages 3 fetches pages 0, 1 and 2, and the loop exits
                // when currentPage reaches 3. Each page asks for up to 200 orders.
                totalPages = data.TotalPages > 0 ? data.TotalPages : 1;
                currentPage++;

            } while (currentPage < totalPages);

            // Comparing y to x sorts by OrderDate descending (larger epoch milliseconds first), so
            // the newest order comes first across page boundaries.
            tumSiparisler.Sort((x, y) => y.OrderDate.CompareTo(x.OrderDate));

            return tumSiparisler;
        }

        /// <summary>
        /// Fetches one page: builds the URL, authenticates with HTTP Basic and deserializes the
        /// JSON. It throws TrendyolApiException on a non-2xx status and InvalidOperationException
        /// when the body deserializes to null.
        /// </summary>
        private async Task<TrendyolSiparisResponse> SiparisSayfasiniGetirAsync(
            TrendyolMagazaItem magaza,
            long baslangicTarihi,
            long bitisTarihi,
            string durumKodu,
            int page)
        {
            // Only SellerId is URL-escaped; the numeric values need none. Results are requested
            // newest-created first, at 200 per page.
            string url =
                string.Format(SiparislerUrl, Uri.EscapeDataString(magaza.SellerId)) +
                "?startDate=" + baslangicTarihi +
                "&endDate=" + bitisTarihi +
                "&page=" + page +
                "&size=200" +
                "&orderByField=CreatedDate" +
                "&orderByDirection=DESC";

            // The status filter is added only when non-blank, so the empty default asks for every
            // status.
            if (!string.IsNullOrWhiteSpace(durumKodu))
                url += "&status=" + durumKodu;

            // Basic credentials are "ApiKey:ApiSecret" encoded as UTF-8 and then Base64, as HTTP
            // Basic authentication defines.
            string toplam = magaza.ApiKey + ":" + magaza.ApiSecret;
            string credentialsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(toplam));

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentialsBase64);
                // TryAddWithoutValidation sends the value exactly as built instead of having
                // HttpClient parse it as product tokens.
                request.Headers.TryAddWithoutValidation("User-Agent", magaza.SellerId + " - SelfIntegration");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (HttpResponseMessage response = await HttpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                        throw new TrendyolApiException("Trendyol siparişleri alınamadı.", response.StatusCode, responseContent);

                    // The ?? throw turns a null deserialization result into an exception, so
                    // callers never receive null.
                    return JsonConvert.DeserializeObject<TrendyolSiparisResponse>(responseContent)
                           ?? throw new InvalidOperationException("Servis cevabı geçersiz.");
                }
            }
        }

        /// <summary>
        /// Turns epoch milliseconds into an instant, moves it back three hours, then converts it to
        /// the machine's local time zone. Trace: 0 is 00:00 UTC on the epoch day, becomes 21:00 UTC
        /// the day before, and on a machine at UTC+3 it shows as 00:00 of the epoch day.
        /// </summary>
        public static DateTime SiparisTarihiniCevir(long orderDate)
        {
            DateTimeOffset trendyolTarih = DateTimeOffset.FromUnixTimeMilliseconds(orderDate);
            trendyolTarih = trendyolTarih.AddHours(-3);
            return trendyolTarih.LocalDateTime;
        }

        /// <summary>
        /// Builds one plain-text summary in fixed order: order header, customer, optional corporate
        /// invoice block, delivery and invoice addresses, then one block per product line. Amounts
        /// use "N2", which gives two decimals with the current culture's separators; for example
        /// 1234.5 shows as "1.234,50" under Turkish culture. Null strings print as nothing after
        /// their label, because string concatenation treats null as empty.
        /// </summary>
        public static string SiparisFormatla(TrendyolSiparisItem siparis)
        {
            StringBuilder sb = new StringBuilder();

            DateTime siparisTarihi = SiparisTarihiniCevir(siparis.OrderDate);

            sb.AppendLine("📦 SİPARİŞ ÖZETİ");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine("Sipariş No        : " + siparis.OrderNumber);
            sb.AppendLine("Sipariş Tarihi    : " + siparisTarihi.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine("Sipariş Durumu    : " + SiparisDurumunuTurkcelestir(siparis.Status));
            sb.AppendLine("Kargo Firması     : " + siparis.CargoProviderName);
            sb.AppendLine("Kargo Takip No    : " + siparis.CargoTrackingNumber);
            sb.AppendLine("Kargo Takip Linki : " + siparis.CargoTrackingLink);
            sb.AppendLine("Brüt Tutar        : " + siparis.GrossAmount.ToString("N2") + " TL");
            sb.AppendLine("İndirim           : " + siparis.TotalDiscount.ToString("N2") + " TL");
            sb.AppendLine("Ödenen Tutar      : " + siparis.TotalPrice.ToString("N2") + " TL");
            sb.AppendLine();

            sb.AppendLine("👤 MÜŞTERİ BİLGİLERİ");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine("Ad Soyad          : " + siparis.CustomerFirstName + " " + siparis.CustomerLastName);
            sb.AppendLine("E-Posta           : " + siparis.CustomerEmail);

            // The identity line is skipped when the value is blank rather than printed empty.
            if (!string.IsNullOrWhiteSpace(siparis.IdentityNumber))
                sb.AppendLine("TC / Vergi No     : " + siparis.IdentityNumber);

            // The corporate block needs both Commercial true and an invoice address, because it
            // reads tax fields from that address.
            if (siparis.Commercial && siparis.InvoiceAddress != null)
            {
                sb.AppendLine();
                sb.AppendLine("--- KURUMSAL FATURA BİLGİLERİ ---");
                sb.AppendLine("Vergi Dairesi     : " + siparis.InvoiceAddress.TaxOffice);
                sb.AppendLine("Vergi/TC No       : " + siparis.InvoiceAddress.TaxNumber);
            }

            sb.AppendLine();
            // Only the delivery address gets the city/district line; the invoice address is
            // printed without it.
            AdresEkle(sb, "📍 TESLİMAT ADRESİ", siparis.ShipmentAddress, true);
            AdresEkle(sb, "🧾 FATURA ADRESİ", siparis.InvoiceAddress, false);

            sb.AppendLine("🛒 SİPARİŞ İÇERİĞİ (ÜRÜNLER)");
            sb.AppendLine(new string('-', 50));

            // With null Lines the product header still prints, followed by no items.
            if (siparis.Lines != null)
            {
                foreach (TrendyolSiparisSatiri line in siparis.Lines)
                {
                    sb.AppendLine("Ürün Adı          : " + line.ProductName);
                    sb.AppendLine("Adet              : " + line.Quantity);
                    sb.AppendLine("Birim Fiyat       : " + line.LineUnitPrice.ToString("N2") + " TL");
                    sb.AppendLine("Uygulanan İndirim : " + line.LineTotalDiscount.ToString("N2") + " TL");
                    sb.AppendLine("SKU (Stok Kodu)   : " + line.MerchantSku);
                    sb.AppendLine("Barkod            : " + line.Barcode);
                    sb.AppendLine("Ürün Durumu       : " + SiparisDurumunuTurkcelestir(line.OrderLineItemStatusName));

                    // The cancellation line appears only when CancelledBy is present; CancelReason
                    // may still be empty there.
                    if (!string.IsNullOrWhiteSpace(line.CancelledBy))
                        sb.AppendLine("* İptal Sebebi    : " + line.CancelReason + " (" + IptalEdeniTurkcelestir(line.CancelledBy) + ")");

                    sb.AppendLine(new string('-', 30));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Normalizes the code by trimming, removing spaces and underscores and upper-casing
        /// invariantly, so "Ready_To_Ship", "ready to ship" and "READYTOSHIP" all map to "Kargoya
        /// Hazır". Blank input returns an empty string. Unknown codes are returned as originally
        /// given, not in normalized form.
        /// </summary>
        public static string SiparisDurumunuTurkcelestir(string durum)
        {
            if (string.IsNullOrWhiteSpace(durum))
                return string.Empty;

            switch (durum.Trim().Replace(" ", string.Empty).Replace("_", string.Empty).ToUpperInvariant())
            {
                case "AWAITING":
                    return "Onay Bekliyor";

                case "CREATED":
                    return "Yeni Sipariş";

                case "PICKING":
                    return "Hazırlanıyor";

                case "INVOICED":
                    return "Faturalandı";

                case "SHIPPED":
                    return "Kargoya Verildi";

                // Both spellings map to the same label, so either form of the code is accepted.
                case "CANCELED":
                case "CANCELLED":
                    return "İptal Edildi";

                case "DELIVERED":
                    return "Teslim Edildi";

                case "UNDELIVERED":
                    return "Teslim Edilemedi";

                case "RETURNED":
                    return "İade Edildi";

                case "ATCOLLECTIONPOINT":
                    return "Teslimat Noktasında";

                case "UNPACKED":
                    return "Paketlenmedi";

                case "UNSUPPLIED":
                    return "Tedarik Edilemedi";

                // Both forms map to the same label.
                case "REPACKED":
                case "REPACK":
                    return "Yeniden Paketleniyor";

                case "PROCESSING":
                    return "İşleniyor";

                case "READYTOSHIP":
                    return "Kargoya Hazır";

                default:
                    return durum;
            }
        }

        /// <summary>
        /// Normalizes more lightly than SiparisDurumunuTurkcelestir: it only trims and upper-cases,
        /// so "Seller" matches but "SEL LER" would not. Several seller-side codes share one label,
        /// and unknown codes come back unchanged.
        /// </summary>
        public static string IptalEdeniTurkcelestir(string iptalEden)
        {
            if (string.IsNullOrWhiteSpace(iptalEden))
                return string.Empty;

            switch (iptalEden.Trim().ToUpperInvariant())
            {
                case "CUSTOMER":
                    return "Müşteri";

                case "MERCHANT":
                case "SELLER":
                case "SUPPLIER":
                    return "Satıcı";

                case "SYSTEM":
                    return "Sistem";

                case "TRENDYOL":
                    return "Trendyol";

                default:
                    return iptalEden;
            }
        }

        /// <summary>
        /// Writes the heading and a separator, then name and full address when the address exists.
        /// A null address still prints the heading and separator, followed by a blank line.
        /// ilIlceEkle controls whether the city/district line is added.
        /// </summary>
        private static void AdresEkle(StringBuilder sb, string baslik, TrendyolAdres adres, bool ilIlceEkle)
        {
            sb.AppendLine(baslik);
            sb.AppendLine(new string('-', 50));

            if (adres != null)
            {
                sb.AppendLine("Alıcı Adı       : " + adres.FullName);
                sb.AppendLine("Açık Adres      : " + adres.FullAddress);

                if (ilIlceEkle)
                    sb.AppendLine("İl / İlçe       : " + adres.City + " / " + adres.District);
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Envelope returned by the store list endpoint; when Success is false, Message holds the
    /// server's explanation.
    /// </summary>
    internal sealed class TrendyolMagazaResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("magazalar")]
        public List<TrendyolMagazaItem> Magazalar { get; set; }
    }

    /// <summary>
    /// One store's identity and API credentials as delivered by the store list endpoint;
    /// SiparisSayfasiniGetirAsync uses all three credential fields.
    /// </summary>
    public sealed class TrendyolMagazaItem
    {
        [JsonProperty("magaza_adi")]
        public string MagazaAdi { get; set; }

        /// <summary>
        /// The JSON name is magaza_id, but the value is used as the seller id in the order URL path
        /// and the User-Agent.
        /// </summary>
        [JsonProperty("magaza_id")]
        public string SellerId { get; set; }

        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("api_secret_key")]
        public string ApiSecret { get; set; }

        /// <summary>
        /// Returns the store name, or a fixed fallback when the name is null, so an unnamed store
        /// still has text to show.
        /// </summary>
        public override string ToString()
        {
            return MagazaAdi ?? "Bilinmeyen Mağaza";
        }
    }

    /// <summary>
    /// One page of the order response; TotalPages drives the paging loop in SiparisleriGetirAsync.
    /// </summary>
    internal sealed class TrendyolSiparisResponse
    {
        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }

        [JsonProperty("content")]
        public List<TrendyolSiparisItem> Content { get; set; }
    }

    public sealed class TrendyolSiparisItem
    {
        [JsonProperty("orderNumber")]
        public string OrderNumber { get; set; }

        /// <summary>
        /// Epoch milliseconds; used for the newest-first sort and by SiparisTarihiniCevir for
        /// display.
        /// </summary>
        [JsonProperty("orderDate")]
        public long OrderDate { get; set; }

        [JsonProperty("shipmentAddress")]
        public TrendyolAdres ShipmentAddress { get; set; }

        [JsonProperty("invoiceAddress")]
        public TrendyolAdres InvoiceAddress { get; set; }

        /// <summary>
        /// Each amount is read from two JSON names, a package-level one and a plain one; the
        /// computed properties below choose between them.
        /// </summary>
        [JsonProperty("packageTotalPrice")]
        public decimal? PackageTotalPrice { get; set; }

        [JsonProperty("totalPrice")]
        public decimal? LegacyTotalPrice { get; set; }

        [JsonProperty("packageGrossAmount")]
        public decimal? PackageGrossAmount { get; set; }

        [JsonProperty("grossAmount")]
        public decimal? LegacyGrossAmount { get; set; }

        [JsonProperty("packageTotalDiscount")]
        public decimal? PackageTotalDiscount { get; set; }

        [JsonProperty("totalDiscount")]
        public decimal? LegacyTotalDiscount { get; set; }

        /// <summary>
        /// Prefers the package value, then the plain one, then 0. Example: packageTotalPrice
        /// missing and totalPrice 150 gives 150; both missing gives 0.
        /// </summary>
        [JsonIgnore]
        public decimal TotalPrice
        {
            get { return PackageTotalPrice ?? LegacyTotalPrice ?? 0; }
        }

        [JsonIgnore]
        public decimal GrossAmount
        {
            get { return PackageGrossAmount ?? LegacyGrossAmount ?? 0; }
        }

        [JsonIgnore]
        public decimal TotalDiscount
        {
            get { return PackageTotalDiscount ?? LegacyTotalDiscount ?? 0; }
        }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("cargoProviderName")]
        public string CargoProviderName { get; set; }

        [JsonProperty("cargoTrackingNumber")]
        public string CargoTrackingNumber { get; set; }

        [JsonProperty("customerFirstName")]
        public string CustomerFirstName { get; set; }

        [JsonProperty("customerLastName")]
        public string CustomerLastName { get; set; }

        [JsonProperty("customerEmail")]
        public string CustomerEmail { get; set; }

        [JsonProperty("identityNumber")]
        public string IdentityNumber { get; set; }

        [JsonProperty("lines")]
        public List<TrendyolSiparisSatiri> Lines { get; set; }

        [JsonProperty("commercial")]
        public bool Commercial { get; set; }

        [JsonProperty("giftBoxRequested")]
        public bool GiftBoxRequested { get; set; }

        [JsonProperty("micro")]
        public bool Micro { get; set; }

        [JsonProperty("cargoSenderNumber")]
        public string CargoSenderNumber { get; set; }

        [JsonProperty("cargoTrackingLink")]
        public string CargoTrackingLink { get; set; }

        [JsonProperty("agreedDeliveryDate")]
        public long AgreedDeliveryDate { get; set; }
    }

    public sealed class TrendyolAdres
    {
        [JsonProperty("fullName")]
        public string FullName { get; set; }

        [JsonProperty("fullAddress")]
        public string FullAddress { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }

        [JsonProperty("taxOffice")]
        public string TaxOffice { get; set; }

        [JsonProperty("taxNumber")]
        public string TaxNumber { get; set; }
    }

    public sealed class TrendyolSiparisSatiri
    {
        [JsonProperty("productName")]
        public string ProductName { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("lineUnitPrice")]
        public decimal LineUnitPrice { get; set; }

        [JsonProperty("lineTotalDiscount")]
        public decimal LineTotalDiscount { get; set; }

        [JsonProperty("merchantSku")]
        public string MerchantSku { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        /// <summary>
        /// Passed through SiparisDurumunuTurkcelestir when printed, so it accepts the same spacing
        /// and underscore variants as the order status.
        /// </summary>
        [JsonProperty("orderLineItemStatusName")]
        public string OrderLineItemStatusName { get; set; }

        [JsonProperty("cancelledBy")]
        public string CancelledBy { get; set; }

        [JsonProperty("cancelReason")]
        public string CancelReason { get; set; }
    }

    /// <summary>
    /// Builds its message as the given text, a newline, "HTTP " plus the numeric status (for
    /// example "HTTP 401"), another newline, and the raw body. Status and body are also kept as
    /// separate properties for callers that need to inspect them.
    /// </summary>
    public sealed class TrendyolApiException : Exception
    {
        public TrendyolApiException(string message, HttpStatusCode statusCode, string responseContent)
            : base(message + Environment.NewLine + "HTTP " + (int)statusCode + Environment.NewLine + responseContent)
        {
            StatusCode = statusCode;
            ResponseContent = responseContent;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string ResponseContent { get; private set; }
    }
}
