/*
 * Pulls n11 marketplace orders for stores listed by a separate store service, turns them into the
 * program's own order objects, and formats them as a readable text summary. MagazalariGetirAsync
 * fetches the stores together with their app key and secret. SiparisleriGetirAsync takes one of
 * those stores, splits the requested date range into 15-day windows, and queries each status per
 * window page by page through TarihParcasindakiPaketleriGetirAsync and N11GetAsync; it then merges
 * duplicate packages and maps each one to an N11SiparisItem. Dates cross the API boundary as Unix
 * milliseconds and are read and written as wall-clock times at a fixed +3 hour offset. All
 * requests share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Holds no per-instance state, so one instance can serve any number of stores. Each call
    /// builds its own request headers rather than setting default headers on the shared client.
    /// </summary>
    internal sealed class N11SiparisCek
    {
        /// <summary>
        /// Lower bound for every order query: ranges that end before it return nothing, and ranges
        /// that start before it are clipped to it before any request is sent.
        /// </summary>
        private static readonly DateTime EnEskiSiparisTarihi = new DateTime(2024, 11, 1, 0, 0, 0);
        /// <summary>
        /// Queried one by one when the caller passes no status, so an empty status filter sends a
        /// separate request series for each of these seven entries in every date window.
        /// </summary>
        private static readonly string[] TumSiparisDurumlari = new string[]
        {
            "Created",
            "Picking",
            "Shipped",
            "Cancelled",
            "Delivered",
            "Unpacked",
            "UnSupplied"
        };

        /// <summary>
        /// One client for the whole process. The 90-second timeout applies to each SendAsync,
        /// including every page request, and a timeout surfaces as an exception from SendAsync
        /// rather than as an empty result.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        /// <summary>
        /// Store service reached with a bearer token; its reply is read with the JSON shape of
        /// N11MagazaResponse.
        /// </summary>
        private const string MagazaListesiUrl = "https://store.example/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php";
        /// <summary>
        /// Base address for shipment package queries; SiparisUrliniOlustur appends all query
        /// parameters to it.
        /// </summary>
        private const string SiparislerUrl = "https://api.n11.com/rest/delivery/v1/shipmentPackages";

        /// <summary>
        /// Returns the stores the token gives access to, each carrying the app key and secret that
        /// SiparisleriGetirAsync needs.
        /// </summary>
        public async Task<List<N11MagazaItem>> MagazalariGetirAsync(string token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, MagazaListesiUrl))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var response = await HttpClient.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();

                    // The error text includes the raw body so the service's own message reaches
                    // the caller.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("n11 mağazaları alınamadı (" + response.StatusCode + "):\n" + body);
                    }

                    N11MagazaResponse result;
                    // Malformed JSON is rethrown with the parse exception as its inner exception,
                    // so the parse detail stays available.
                    try
                    {
                        result = JsonConvert.DeserializeObject<N11MagazaResponse>(body);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("n11 mağaza servisi geçerli JSON döndürmedi.", ex);
                    }

                    // A literal null body deserializes to null and is treated as "no stores"
                    // instead of as a failure.
                    if (result == null)
                    {
                        return new List<N11MagazaItem>();
                    }

                    // A failure flag only throws when a message comes with it. With a blank
                    // message the call falls through and returns whatever list was sent, or an
                    // empty one if none was.
                    if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
                    {
                        throw new Exception(result.Message);
                    }

                    return result.Magazalar ?? new List<N11MagazaItem>();
                }
            }
        }

        public async Task<List<N11SiparisItem>> SiparisleriGetirAsync(
            N11MagazaItem magaza,
            DateTime baslangicTarihi,
            DateTime bitisTarihi,
            string durumKodu)
        {
            // These checks run before any network call: the store must have both credentials, and
            // the end must not be earlier than the start.
            if (magaza == null) throw new ArgumentNullException("magaza");
            if (string.IsNullOrWhiteSpace(magaza.AppKey) || string.IsNullOrWhiteSpace(magaza.AppSecret))
                throw new ArgumentException("Seçilen mağazanın App Key veya App Secret bilgisi boş.");

            if (bitisTarihi < baslangicTarihi)
                throw new ArgumentException("Bitiş tarihi başlangıç tarihinden küçük olamaz.");

            // When the whole range lies before the cutoff, an empty list is returned without
            // contacting the API.
            if (bitisTarihi < EnEskiSiparisTarihi)
                return new List<N11SiparisItem>();

            DateTime gercekBaslangic = baslangicTarihi;
            if (gercekBaslangic < EnEskiSiparisTarihi)
                gercekBaslangic = EnEskiSiparisTarihi;

            // A blank or null status means every entry in TumSiparisDurumlari; any other value is
            // trimmed and sent as the only status.
            string secilenDurum = (durumKodu ?? "").Trim();
            string[] sorgulanacakDurumlar = string.IsNullOrWhiteSpace(secilenDurum)
                ? TumSiparisDurumlari
                : new string[] { secilenDurum };

            List<N11ShipmentPackageApi> tumPaketler = new List<N11ShipmentPackageApi>();

            DateTime parcaBaslangic = gercekBaslangic;
            // Walks the range in 15-day windows that touch without overlapping. For a start at day
            // 1 00:00, the first window ends at day 15 23:59:59.999, the next starts at day 16
            // 00:00, and the last window is cut at the end date. The break below stops the loop
            // once a window reaches the end, including when the end falls exactly on a window
            // boundary.
            while (parcaBaslangic <= bitisTarihi)
            {
                DateTime parcaBitis = parcaBaslangic.AddDays(15).AddMilliseconds(-1);
                if (parcaBitis > bitisTarihi)
                    parcaBitis = bitisTarihi;

                // Requests run one after another, per window and per status. An exception from any
                // request aborts the whole call, and packages already collected are lost.
                foreach (string durum in sorgulanacakDurumlar)
                {
                    List<N11ShipmentPackageApi> parcaPaketler =
                        await TarihParcasindakiPaketleriGetirAsync(magaza, parcaBaslangic, parcaBitis, durum);

                    tumPaketler.AddRange(parcaPaketler);
                }

                if (parcaBitis >= bitisTarihi)
                    break;

                parcaBaslangic = parcaBitis.AddMilliseconds(1);
            }

            // The same package can arrive from more than one window or status, so packages are
            // merged by key, ignoring case. The copy with the larger LastModifiedDate is kept. On
            // a tie, or when both dates are missing and read as zero, the first copy seen stays.
            Dictionary<string, N11ShipmentPackageApi> tekPaketler = new Dictionary<string, N11ShipmentPackageApi>(
                StringComparer.OrdinalIgnoreCase);

            foreach (N11ShipmentPackageApi paket in tumPaketler)
            {
                if (paket == null)
                    continue;

                string anahtar = PaketAnahtariniOlustur(paket);
                if (!tekPaketler.ContainsKey(anahtar))
                {
                    tekPaketler.Add(anahtar, paket);
                }
                else
                {
                    N11ShipmentPackageApi mevcut = tekPaketler[anahtar];
                    long yeniTarih = paket.LastModifiedDate.GetValueOrDefault();
                    long eskiTarih = mevcut.LastModifiedDate.GetValueOrDefault();

                    if (yeniTarih > eskiTarih)
                    {
                        tekPaketler[anahtar] = paket;
                    }
                }
            }

            // Mapping happens after merging. The filter uses the derived order date, not the
            // window a package was found in, so a package whose earliest history falls outside the
            // clipped range is dropped. A package whose date could not be found (returned as
            // DateTime.MinValue) is dropped too. Newest orders come first.
            return tekPaketler.Values
                .Select(PaketiSipariseCevir)
                .Where(x => x.OrderDate >= gercekBaslangic && x.OrderDate <= bitisTarihi)
                .OrderByDescending(x => x.OrderDate)
                .ToList();
        }

        /// <summary>
        /// Fetches every page for one window and one status. Pages start at 0 with 100 packages
        /// each. The loop stops on an empty page, on a short page, or once the page counter reaches
        /// the reported total. If no page count is reported, only an empty or short page ends the
        /// loop.
        /// </summary>
        private async Task<List<N11ShipmentPackageApi>> TarihParcasindakiPaketleriGetirAsync(
            N11MagazaItem magaza,
            DateTime baslangic,
            DateTime bitis,
            string durumKodu)
        {
            List<N11ShipmentPackageApi> sonuc = new List<N11ShipmentPackageApi>();
            int sayfa = 0;
            const int sayfaBoyutu = 100;

            while (true)
            {
                string url = SiparisUrliniOlustur(baslangic, bitis, durumKodu, sayfa, sayfaBoyutu);
                N11ShipmentPackagesResponse response =
                    await N11GetAsync<N11ShipmentPackagesResponse>(magaza, url);

                List<N11ShipmentPackageApi> sayfaPaketleri = response != null && response.Content != null
                    ? response.Content
                    : new List<N11ShipmentPackageApi>();

                if (sayfaPaketleri.Count == 0)
                    break;

                sonuc.AddRange(sayfaPaketleri);

                // TotalPages is preferred, and PageCount is used when TotalPages is zero or
                // absent. Example: with TotalPages 3, the loop stops after pages 0, 1 and 2, even
                // if page 2 is full.
                int toplamSayfa = response.TotalPages > 0 ? response.TotalPages : response.PageCount;
                sayfa++;

                if (sayfaPaketleri.Count < sayfaBoyutu)
                    break;

                if (toplamSayfa > 0 && sayfa >= toplamSayfa)
                    break;
            }

            return sonuc;
        }

        /// <summary>
        /// Dates are sent as Unix milliseconds computed from +3 hour wall-clock time. The status is
        /// escaped for the query string and omitted when blank. Page and size are appended last.
        /// </summary>
        private static string SiparisUrliniOlustur(
            DateTime baslangic,
            DateTime bitis,
            string durumKodu,
            int sayfa,
            int sayfaBoyutu)
        {
            StringBuilder sb = new StringBuilder(SiparislerUrl);
            sb.Append("?startDate=");
            sb.Append(TurkiyeSaatiniUnixMilisaniyeyeCevir(baslangic));
            sb.Append("&endDate=");
            sb.Append(TurkiyeSaatiniUnixMilisaniyeyeCevir(bitis));
            if (!string.IsNullOrWhiteSpace(durumKodu))
            {
                sb.Append("&status=");
                sb.Append(Uri.EscapeDataString(durumKodu));
            }
            sb.Append("&orderByField=false");
            sb.Append("&orderByDirection=DESC");
            sb.Append("&sender=ALL");
            sb.Append("&page=");
            sb.Append(sayfa);
            sb.Append("&size=");
            sb.Append(sayfaBoyutu);

            return sb.ToString();
        }

        /// <summary>
        /// Carries the HTTP status code of a failed n11 request alongside the message, so a handler
        /// can branch on the number.
        /// </summary>
        private sealed class N11ApiException : Exception
        {
            public int StatusCode { get; private set; }

            public N11ApiException(int statusCode, string mesaj) : base(mesaj)
            {
                this.StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Sends one GET and deserializes the body to T. Credentials go in per-request appkey and
        /// appsecret headers, added without validation so the values are passed as given.
        /// </summary>
        private async Task<T> N11GetAsync<T>(N11MagazaItem magaza, string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.TryAddWithoutValidation("appkey", magaza.AppKey);
                request.Headers.TryAddWithoutValidation("appsecret", magaza.AppSecret);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var response = await HttpClient.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new N11ApiException(
                            (int)response.StatusCode,
                            "n11 API Hatası (" + response.StatusCode + "):\n" + body + "\n\nİstek URL:\n" + url);
                    }

                    // A null result throws a plain Exception from inside the try. That exception
                    // is not a JsonException, so it passes through the catch unchanged, while
                    // parse errors are wrapped with the raw body.
                    try
                    {
                        T result = JsonConvert.DeserializeObject<T>(body);
                        if (result == null)
                            throw new Exception("n11 API boş veya geçersiz cevap döndürdü.");

                        return result;
                    }
                    catch (JsonException ex)
                    {
                        throw new Exception("n11 API cevabı okunamadı:\n" + body, ex);
                    }
                }
            }
        }

        /// <summary>
        /// A package with an Id is keyed on the Id alone. Without an Id, the key joins order
        /// number, tracking number and last-modified time. Two Id-less copies therefore merge only
        /// when all three match, and copies with different timestamps stay as separate entries.
        /// </summary>
        private static string PaketAnahtariniOlustur(N11ShipmentPackageApi paket)
        {
            if (!string.IsNullOrWhiteSpace(paket.Id))
                return "PAKET:" + paket.Id;

            return "SIPARIS:" + paket.OrderNumber
                + "|BARKOD:" + paket.CargoTrackingNumber
                + "|TARIH:" + paket.LastModifiedDate.GetValueOrDefault();
        }

        /// <summary>
        /// Builds the order object from a merged package, filling missing values from fallbacks in
        /// a fixed order. The customer name comes from the package, then the shipping address, then
        /// the billing address. Tax id, tax office and identity number come from the package, then
        /// the billing address.
        /// </summary>
        private static N11SiparisItem PaketiSipariseCevir(N11ShipmentPackageApi paket)
        {
            List<N11OrderLineApi> apiSatirlari = paket.Lines ?? new List<N11OrderLineApi>();
            DateTime orderDate = SiparisTarihiniBul(paket);

            DateTime? dueDate = UnixMilisaniyeyiTurkiyeSaatineCevirNullable(paket.AgreedDeliveryDate);

            string customerName = paket.CustomerFullName;
            if (string.IsNullOrWhiteSpace(customerName) && paket.ShippingAddress != null)
                customerName = paket.ShippingAddress.FullName;
            if (string.IsNullOrWhiteSpace(customerName) && paket.BillingAddress != null)
                customerName = paket.BillingAddress.FullName;

            N11Adres shippingAddress = AdresiCevir(paket.ShippingAddress, customerName, paket.CustomerEmail);
            N11Adres billingAddress = AdresiCevir(paket.BillingAddress, customerName, paket.CustomerEmail);

            List<N11SiparisSatiri> items = apiSatirlari.Select(SatiriCevir).ToList();

            // The order total is the sum of the line invoice amounts. Only when that sum is
            // exactly zero, including when there are no lines, does the package TotalAmount
            // replace it. Example: lines of 90 and 40 give 130 whatever TotalAmount says.
            decimal lineInvoiceTotal = items.Sum(x => x.InvoiceAmount);
            decimal totalPrice = lineInvoiceTotal;

            if (totalPrice == 0 && paket.TotalAmount.HasValue)
                totalPrice = paket.TotalAmount.Value;

            string cargoTrackingLink = KargoTakipLinkiniDogrula(paket.CargoTrackingLink);

            string taxId = paket.TaxId;
            string taxOffice = paket.TaxOffice;
            string tcId = paket.TcIdentityNumber;

            if (paket.BillingAddress != null)
            {
                if (string.IsNullOrWhiteSpace(taxId))
                    taxId = paket.BillingAddress.TaxId;
                if (string.IsNullOrWhiteSpace(taxOffice))
                    taxOffice = paket.BillingAddress.TaxHouse;
                if (string.IsNullOrWhiteSpace(tcId))
                    tcId = paket.BillingAddress.TcId;
            }

            // The cargo fields cross over: CargoTrackingNumber takes the package's sender number,
            // and CargoBarcode takes its tracking number. TotalAmount falls back to the computed
            // total when absent, and the discount falls back to the sum of line discounts.
            // Customized is true when any line has custom text options.
            return new N11SiparisItem
            {
                PackageId = paket.Id,
                OrderNumber = paket.OrderNumber,
                OrderDate = orderDate,
                DueDate = dueDate,
                Status = paket.ShipmentPackageStatus,
                CustomerEmail = paket.CustomerEmail,
                CustomerId = paket.CustomerId,
                CargoTrackingNumber = paket.CargoSenderNumber,
                CargoBarcode = paket.CargoTrackingNumber,
                CargoTrackingLink = cargoTrackingLink,
                CargoCompany = paket.CargoProviderName,
                ShipmentCompanyId = paket.ShipmentCompanyId,
                ShipmentMethod = paket.ShipmentMethod,
                Micro = paket.Micro.GetValueOrDefault(false),
                Customized = apiSatirlari.Any(x => x.CustomTextOptionValues != null && x.CustomTextOptionValues.Count > 0),
                DeliveryAddress = shippingAddress,
                InvoiceAddress = billingAddress,
                DeliveryAddressType = paket.DeliveryAddressType,
                TaxId = taxId,
                TaxOffice = taxOffice,
                TcIdentityNumber = tcId,
                TotalPrice = totalPrice,
                TotalAmount = paket.TotalAmount.GetValueOrDefault(totalPrice),
                TotalDiscountAmount = paket.TotalDiscountAmount.HasValue
                    ? paket.TotalDiscountAmount.Value
                    : items.Sum(x => x.Discount),
                Items = items
            };
        }

        /// <summary>
        /// The discount prefers the total seller discount; otherwise it is the seller discount plus
        /// the seller coupon discount, with missing values as zero. The invoice amount prefers the
        /// seller invoice amount; otherwise it is price times quantity minus discount, counting a
        /// quantity below 1 as 1. Example: price 50, quantity 2, discounts 5 and 5, and no invoice
        /// amount give 50 × 2 − 10 = 90.
        /// </summary>
        private static N11SiparisSatiri SatiriCevir(N11OrderLineApi satir)
        {
            decimal discount = 0;
            if (satir.TotalSellerDiscountPrice.HasValue)
            {
                discount = satir.TotalSellerDiscountPrice.Value;
            }
            else
            {
                discount = satir.SellerDiscount.GetValueOrDefault() + satir.SellerCouponDiscount.GetValueOrDefault();
            }
            decimal invoiceAmount;
            if (satir.SellerInvoiceAmount.HasValue)
            {
                invoiceAmount = satir.SellerInvoiceAmount.Value;
            }
            else
            {
                invoiceAmount = (satir.Price.GetValueOrDefault() * Math.Max(1, satir.Quantity)) - discount;
            }

            return new N11SiparisSatiri
            {
                OrderLineId = satir.OrderLineId,
                ProductId = satir.ProductId,
                ProductName = satir.ProductName,
                StockCode = satir.StockCode,
                Barcode = satir.Barcode,
                Quantity = satir.Quantity,
                Price = satir.Price.GetValueOrDefault(),
                Discount = discount,
                InvoiceAmount = invoiceAmount,
                Status = satir.OrderItemLineItemStatusName,
                VatRate = satir.VatRate.GetValueOrDefault(),
                Sender = satir.Sender,
                ProductOrigin = satir.ProductOrigin,
                VariantText = VaryantlariFormatla(satir.VariantAttributes),
                CustomText = OzelSecenekleriFormatla(satir.CustomTextOptionValues)
            };
        }

        /// <summary>
        /// Joins name-value pairs with commas, for example "Color: Red, Size: M". A null or empty
        /// list gives an empty string.
        /// </summary>
        private static string VaryantlariFormatla(List<N11NameValueApi> varyantlar)
        {
            if (varyantlar == null || varyantlar.Count == 0)
                return "";

            return string.Join(
                ", ",
                varyantlar.Select(x => x.Name + ": " + x.Value));
        }

        /// <summary>
        /// String tokens are written as their raw text. Any other token, such as an object, number
        /// or array, is written as compact JSON so structured options stay on one line.
        /// </summary>
        private static string OzelSecenekleriFormatla(List<JToken> secenekler)
        {
            if (secenekler == null || secenekler.Count == 0)
                return "";

            return string.Join(
                ", ",
                secenekler.Select(x => x.Type == JTokenType.String
                    ? Convert.ToString(x)
                    : x.ToString(Formatting.None)));
        }

        /// <summary>
        /// Without an API address it still returns an address holding the fallback name and the
        /// email, so this method does not return null. An address with a blank full name takes the
        /// fallback name, and the email always comes from the package, not from the address.
        /// </summary>
        private static N11Adres AdresiCevir(N11AddressApi apiAdres, string varsayilanAd, string email)
        {
            if (apiAdres == null)
            {
                return new N11Adres
                {
                    Name = varsayilanAd,
                    Email = email
                };
            }

            return new N11Adres
            {
                Name = !string.IsNullOrWhiteSpace(apiAdres.FullName)
                    ? apiAdres.FullName
                    : varsayilanAd,
                Address = apiAdres.Address,
                City = apiAdres.City,
                District = apiAdres.District,
                Neighborhood = apiAdres.Neighborhood,
                PhoneNumber = apiAdres.Gsm,
                PostalCode = apiAdres.PostalCode,
                CountryCode = apiAdres.CountryCode,
                TcId = apiAdres.TcId,
                TaxId = apiAdres.TaxId,
                TaxOffice = apiAdres.TaxHouse,
                InvoiceType = apiAdres.InvoiceType,
                Email = email
            };
        }

        /// <summary>
        /// The order date is taken from the first of these that exists: the earliest history entry
        /// with status Created (trimmed, case ignored); the earliest dated history entry of any
        /// status, if positive; the package's last-modified time, if positive. Otherwise it is
        /// DateTime.MinValue, which the caller's date filter then removes.
        /// </summary>
        private static DateTime SiparisTarihiniBul(N11ShipmentPackageApi paket)
        {
            if (paket.PackageHistories != null)
            {
                N11PackageHistoryApi created = paket.PackageHistories
                    .Where(x => string.Equals((x.Status ?? "").Trim(), "Created", StringComparison.OrdinalIgnoreCase))
                    .Where(x => x.CreatedDate.HasValue)
                    .OrderBy(x => x.CreatedDate.Value)
                    .FirstOrDefault();
                if (created != null)
                    return UnixMilisaniyeyiTurkiyeSaatineCevir(created.CreatedDate.Value);

                // FirstOrDefault on long? gives null when no entry has a date, which the HasValue
                // check below catches.
                long? firstHistory = paket.PackageHistories
                    .Where(x => x.CreatedDate.HasValue)
                    .Select(x => x.CreatedDate)
                    .OrderBy(x => x.Value)
                    .FirstOrDefault();
                if (firstHistory.HasValue && firstHistory.Value > 0)
                    return UnixMilisaniyeyiTurkiyeSaatineCevir(firstHistory.Value);
            }

            if (paket.LastModifiedDate.HasValue && paket.LastModifiedDate.Value > 0)
                return UnixMilisaniyeyiTurkiyeSaatineCevir(paket.LastModifiedDate.Value);

            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the DateTime as a wall-clock time at +03:00 whatever its Kind, by clearing the
        /// Kind first. Without that step, a Utc Kind, or a Local Kind whose offset differs, would
        /// make the DateTimeOffset constructor throw. Example: midnight becomes 21:00 UTC on the
        /// previous day.
        /// </summary>
        private static long TurkiyeSaatiniUnixMilisaniyeyeCevir(DateTime turkiyeTarihi)
        {
            DateTime unspecified = DateTime.SpecifyKind(turkiyeTarihi, DateTimeKind.Unspecified);
            DateTimeOffset trDate = new DateTimeOffset(unspecified, TimeSpan.FromHours(3));
            return trDate.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Inverse of the conversion above: the instant is shifted to +03:00 and returned as a
        /// DateTime of Unspecified kind holding that wall-clock time.
        /// </summary>
        private static DateTime UnixMilisaniyeyiTurkiyeSaatineCevir(long milisaniye)
        {
            DateTimeOffset date = DateTimeOffset.FromUnixTimeMilliseconds(milisaniye);
            date = date.ToOffset(TimeSpan.FromHours(3));
            return date.DateTime;
        }

        /// <summary>
        /// Zero or negative values count as missing and give null rather than a date in 1970.
        /// </summary>
        private static DateTime? UnixMilisaniyeyiTurkiyeSaatineCevirNullable(long? milisaniye)
        {
            if (!milisaniye.HasValue || milisaniye.Value <= 0) return null;
            return UnixMilisaniyeyiTurkiyeSaatineCevir(milisaniye.Value);
        }

        /// <summary>
        /// Keeps a link only if it parses as an absolute http or https URI, and returns it in its
        /// normalized AbsoluteUri form. Anything else, including blank input, becomes an empty
        /// string.
        /// </summary>
        private static string KargoTakipLinkiniDogrula(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
                return "";

            Uri url;
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out url))
                return "";

            if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
                return "";

            return url.AbsoluteUri;
        }

        /// <summary>
        /// Builds a plain text summary of one order, with status labels from
        /// SiparisDurumunuTurkcelestir. The delivery and invoice sections are skipped when their
        /// address is null, and a missing due date prints a dash. Amounts use the N2 format of the
        /// current culture.
        /// </summary>
        public static string SiparisFormatla(N11SiparisItem siparis)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("📦 SİPARİŞ ÖZETİ");
            sb.AppendLine(new string('-', 55));
            sb.AppendLine("Sipariş No         : " + siparis.OrderNumber);
            sb.AppendLine("Paket No           : " + siparis.PackageId);
            sb.AppendLine("Sipariş Tarihi     : " + siparis.OrderDate.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine("Sipariş Durumu     : " + SiparisDurumunuTurkcelestir(siparis.Status));
            sb.AppendLine("Kargo Firması      : " + siparis.CargoCompany);
            sb.AppendLine("Kargo Takip No     : " + siparis.CargoTrackingNumber);
            sb.AppendLine("Kargo Barkodu      : " + siparis.CargoBarcode);
            sb.AppendLine("Kargo Takip Linki  : " + siparis.CargoTrackingLink);
            sb.AppendLine("Kargoya Son Teslim : " + (siparis.DueDate.HasValue ? siparis.DueDate.Value.ToString("dd.MM.yyyy HH:mm") : "-"));
            sb.AppendLine("Fatura Tutarı      : " + siparis.TotalPrice.ToString("N2") + " TL");
            sb.AppendLine("Toplam İndirim     : " + siparis.TotalDiscountAmount.ToString("N2") + " TL");
            sb.AppendLine();

            sb.AppendLine("👤 MÜŞTERİ / TESLİMAT BİLGİLERİ");
            sb.AppendLine(new string('-', 55));
            if (siparis.DeliveryAddress != null)
            {
                sb.AppendLine("Ad Soyad           : " + siparis.DeliveryAddress.Name);
                sb.AppendLine("Telefon            : " + siparis.DeliveryAddress.PhoneNumber);
                sb.AppendLine("E-posta            : " + siparis.DeliveryAddress.Email);
                sb.AppendLine("Adres              : " + siparis.DeliveryAddress.Address);
                sb.AppendLine("Mahalle            : " + siparis.DeliveryAddress.Neighborhood);
                sb.AppendLine("İlçe / İl          : " + siparis.DeliveryAddress.District + " / " + siparis.DeliveryAddress.City);
                sb.AppendLine("Posta Kodu         : " + siparis.DeliveryAddress.PostalCode);
            }
            if (!string.IsNullOrWhiteSpace(siparis.DeliveryAddressType))
                sb.AppendLine("Teslimat Noktası   : " + siparis.DeliveryAddressType);

            sb.AppendLine();
            sb.AppendLine("🧾 FATURA BİLGİLERİ");
            sb.AppendLine(new string('-', 55));
            if (siparis.InvoiceAddress != null)
            {
                sb.AppendLine("Ad / Ünvan         : " + siparis.InvoiceAddress.Name);
                // Invoice type 2 shows the corporate label; every other value, including a missing
                // one, shows the individual label.
                sb.AppendLine("Fatura Tipi        : " + (siparis.InvoiceAddress.InvoiceType.GetValueOrDefault() == 2 ? "Kurumsal" : "Bireysel"));
                // These identity and tax fields come from the order, where billing address
                // fallbacks were already applied, not from the invoice address itself.
                sb.AppendLine("TC Kimlik No       : " + siparis.TcIdentityNumber);
                sb.AppendLine("Vergi No          : " + siparis.TaxId);
                sb.AppendLine("Vergi Dairesi      : " + siparis.TaxOffice);
                sb.AppendLine("Fatura Adresi      : " + siparis.InvoiceAddress.Address);
                sb.AppendLine("İlçe / İl          : " + siparis.InvoiceAddress.District + " / " + siparis.InvoiceAddress.City);
            }

            sb.AppendLine();
            sb.AppendLine("🛒 SİPARİŞ İÇERİĞİ");
            sb.AppendLine(new string('-', 55));

            if (siparis.Items != null)
            {
                foreach (N11SiparisSatiri satir in siparis.Items)
                {
                    sb.AppendLine("Ürün Adı          : " + satir.ProductName);
                    sb.AppendLine("Stok Kodu         : " + satir.StockCode);
                    sb.AppendLine("Ürün Barkodu      : " + satir.Barcode);
                    sb.AppendLine("Adet              : " + satir.Quantity.ToString());
                    sb.AppendLine("Birim Fiyat       : " + satir.Price.ToString("N2") + " TL");
                    sb.AppendLine("Mağaza İndirimi   : " + satir.Discount.ToString("N2") + " TL");
                    sb.AppendLine("Fatura Tutarı     : " + satir.InvoiceAmount.ToString("N2") + " TL");
                    sb.AppendLine("Ürün Durumu       : " + SiparisDurumunuTurkcelestir(satir.Status));

                    if (!string.IsNullOrWhiteSpace(satir.VariantText))
                        sb.AppendLine("Varyantlar        : " + satir.VariantText);
                    if (!string.IsNullOrWhiteSpace(satir.CustomText))
                        sb.AppendLine("Özel Seçenek      : " + satir.CustomText);

                    sb.AppendLine(new string('-', 35));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps a status code to a display label after trimming and upper-casing, so case and
        /// surrounding spaces do not matter, and both spellings of cancelled map to one label.
        /// Unknown codes come back trimmed as given, and blank ones get a placeholder label.
        /// </summary>
        public static string SiparisDurumunuTurkcelestir(string durum)
        {
            switch ((durum ?? "").Trim().ToUpperInvariant())
            {
                case "CREATED":
                    return "Yeni Sipariş";
                case "PICKING":
                    return "Hazırlanıyor";
                case "SHIPPED":
                    return "Kargoya Verildi";
                case "CANCELLED":
                case "CANCELED":
                    return "İptal Edildi";
                case "DELIVERED":
                    return "Teslim Edildi";
                case "UNPACKED":
                    return "Paket Bozuldu";
                case "UNSUPPLIED":
                    return "Tedarik Edilemedi";
                default:
                    return string.IsNullOrWhiteSpace(durum) ? "Bilinmiyor" : durum.Trim();
            }
        }
    }

    /// <summary>
    /// Shape of the store service reply. Success reads as false when the field is missing.
    /// </summary>
    public class N11MagazaResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("magazalar")]
        public List<N11MagazaItem> Magazalar { get; set; }
    }

    /// <summary>
    /// One store as returned by the store service. SiparisleriGetirAsync accepts it only when
    /// AppKey and AppSecret are both non-blank.
    /// </summary>
    public class N11MagazaItem
    {
        [JsonProperty("magaza_adi")]
        public string MagazaAdi { get; set; }

        [JsonProperty("magaza_id")]
        public string MagazaId { get; set; }

        [JsonProperty("app_key")]
        public string AppKey { get; set; }

        [JsonProperty("app_secret")]
        public string AppSecret { get; set; }

        [JsonProperty("abonelik_bitis_tarihi")]
        public string AbonelikBitisTarihi { get; set; }

        /// <summary>
        /// Returns the store name, or a fixed placeholder when the name is blank.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(MagazaAdi))
                return MagazaAdi;

            return "Bilinmeyen Mağaza";
        }
    }

    /// <summary>
    /// One page of shipment packages. Both page count fields are kept because the paging loop uses
    /// whichever is set, preferring TotalPages, and missing numbers read as zero.
    /// </summary>
    public class N11ShipmentPackagesResponse
    {
        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("content")]
        public List<N11ShipmentPackageApi> Content { get; set; }
    }
}
