/*
 * Fetches orders for each marketplace store and turns them into one merged, display-ready order
 * model. The store list and its credentials come from a separate endpoint called with a bearer
 * token. SiparisleriGetirAsync then gathers orders from up to five status sources. New and
 * packaged orders come from date-ranged list endpoints queried one day at a time. Shipped,
 * delivered and cancelled orders come from status summary endpoints followed by a per-order detail
 * call. Results are merged by order number, filtered to the requested range, and then enriched
 * with per-package cargo data, with SiparisFormatla rendering one order as a text summary.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Stateless apart from the shared HttpClient, so one instance can serve several stores; every
    /// API call receives the store object and builds its own credentials from it.
    /// </summary>
    internal sealed class HepsiburadaSiparisCek
    {
        private const string MagazaListesiUrl = "https://www.shop.example/opencart_pazaryeri_entegrasyonu/fetch_hepsiburada_magaza.php";
        private const string ApiBaseUrl = "https://oms-external.hepsiburada.com";
        /// <summary>
        /// The list templates take merchant id, begin date, end date, offset and limit, in that
        /// order. SayfaliListeGetirAsync supplies offset and limit; dates must already be escaped
        /// by HepsiburadaApiTarihiOlustur.
        /// </summary>
        private const string YeniSiparislerUrl = ApiBaseUrl + "/orders/merchantid/{0}?begindate={1}&enddate={2}&offset={3}&limit={4}";
        private const string PaketlerUrl = ApiBaseUrl + "/packages/merchantid/{0}?begindate={1}&enddate={2}&offset={3}&limit={4}";
        private const string SiparisDetayUrl = ApiBaseUrl + "/orders/merchantid/{0}/ordernumber/{1}";
        private const string PaketKargoBilgisiUrl = ApiBaseUrl + "/packages/merchantid/{0}/packagenumber/{1}";

        /// <summary>
        /// Each status array lists alternative path templates with a single merchant-id slot.
        /// DurumOzetleriniGetirAsync tries them in order and uses the first that does not answer
        /// 404 or 405.
        /// </summary>
        private static readonly string[] KargodakiSiparisYollari = new[]
        {
            "/packages/merchantid/{0}/shipped",
            "/packages/merchantid/{0}/status/shipped"
        };

        private static readonly string[] TeslimEdilenSiparisYollari = new[]
        {
            "/packages/merchantid/{0}/delivered",
            "/packages/merchantid/{0}/status/delivered"
        };

        private static readonly string[] IptalEdilenSiparisYollari = new[]
        {
            "/orders/merchantid/{0}/cancelled",
            "/orders/merchantid/{0}/status/cancelled",
            "/lineitems/merchantid/{0}/cancelled"
        };

        /// <summary>
        /// One client is shared by all calls. Authorization is set on each HttpRequestMessage
        /// instead of default headers because every store sends different credentials.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Posts to the store-list endpoint with the given bearer token. A non-success status
        /// throws a plain Exception with no status code. A missing or null "magazalar" array yields
        /// an empty list instead of null.
        /// </summary>
        public async Task<List<HepsiburadaMagazaItem>> MagazalariGetirAsync(string token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, MagazaListesiUrl))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using (var response = await HttpClient.SendAsync(request))
                {
                    // The body is read before the status check, but on failure it is not included
                    // in the thrown message.
                    string json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("Hepsiburada mağazaları alınamadı.");
                    }

                    var magazaResponse = JsonConvert.DeserializeObject<HepsiburadaMagazaResponse>(json);
                    return magazaResponse?.Magazalar ?? new List<HepsiburadaMagazaItem>();
                }
            }
        }

        /// <summary>
        /// Main entry point. The status filter is case-insensitive and accepts synonyms; an empty
        /// or null filter fetches all five groups. Any other value matches no group, so nothing is
        /// fetched and an empty list is returned. The result is sorted newest first and its cargo
        /// fields are completed before it is returned.
        /// </summary>
        public async Task<List<HepsiburadaSiparisItem>> SiparisleriGetirAsync(HepsiburadaMagazaItem magaza, DateTime baslangicTarihi, DateTime bitisTarihi, string durumKodu = "")
        {
            if (magaza == null)
            {
            throw new ArgumentNullException("magaza");
            }

            if (bitisTarihi < baslangicTarihi)
            {
                throw new ArgumentException("Bitiş tarihi başlangıç tarihinden küçük olamaz.");
            }

            // Normalising here lets callers pass "packed", " Packed " or null; for example,
            // "intransit" becomes "INTRANSIT" and selects the shipped group.
            string secilenDurum = (durumKodu ?? "").Trim().ToUpperInvariant();
            var tumSiparisler = new List<HepsiburadaSiparisItem>();

            // Groups are appended in a fixed order: new, packaged, in transit, delivered,
            // cancelled. When the same order appears twice, this order decides which copy is
            // "birinci" during merging, and therefore which one wins on equal status priority.
            if (string.IsNullOrWhiteSpace(secilenDurum) || secilenDurum == "OPEN" || secilenDurum == "UNPACKED")
            {
                tumSiparisler.AddRange(await YeniSiparisleriGetirAsync(magaza, baslangicTarihi, bitisTarihi));
            }

            if (string.IsNullOrWhiteSpace(secilenDurum) || secilenDurum == "PACKED" || secilenDurum == "PACKAGED")
            {
                tumSiparisler.AddRange(await PaketlenmisSiparisleriGetirAsync(magaza, baslangicTarihi, bitisTarihi));
            }

            if (string.IsNullOrWhiteSpace(secilenDurum) || secilenDurum == "SHIPPED" || secilenDurum == "INTRANSIT")
            {
                // The status-based groups ignore the caller's dates when querying and always look
                // back one month from now. Only the final OrderDate filter below ties them to the
                // requested range.
                tumSiparisler.AddRange(await DurumdakiSiparisleriGetirAsync(magaza, KargodakiSiparisYollari, "InTransit"));
            }

            if (string.IsNullOrWhiteSpace(secilenDurum) || secilenDurum == "DELIVERED")
            {
                tumSiparisler.AddRange(await DurumdakiSiparisleriGetirAsync(magaza, TeslimEdilenSiparisYollari, "Delivered"));
            }

            if (string.IsNullOrWhiteSpace(secilenDurum) || secilenDurum == "CANCELLED" || secilenDurum == "CANCELED")
            {
                tumSiparisler.AddRange(await DurumdakiSiparisleriGetirAsync(magaza, IptalEdilenSiparisYollari, "Cancelled"));
            }

            // Case-insensitive keys make order numbers that differ only in letter case collapse
            // into one entry. Entries without an order number are dropped rather than merged.
            var birlesikSiparisler = new Dictionary<string, HepsiburadaSiparisItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var siparis in tumSiparisler)
            {
                if (siparis == null || string.IsNullOrWhiteSpace(siparis.OrderNumber))
                {
                    continue;
                }

                HepsiburadaSiparisItem mevcutSiparis;
                if (!birlesikSiparisler.TryGetValue(siparis.OrderNumber, out mevcutSiparis))
                {
                    birlesikSiparisler.Add(siparis.OrderNumber, siparis);
                    continue;
                }

                // SiparisleriBirlestir returns one of its two arguments after changing it in
                // place, so the stored object is always one of the originals, never a copy.
                birlesikSiparisler[siparis.OrderNumber] = SiparisleriBirlestir(mevcutSiparis, siparis);
            }

            // The range filter runs after merging because status endpoints and whole-day chunks
            // can return orders outside the requested window. Both ends are inclusive. An order
            // whose date never arrived keeps DateTime's default value and is filtered out.
            var sonuc = birlesikSiparisler.Values
                .Where(x => x.OrderDate >= baslangicTarihi && x.OrderDate <= bitisTarihi)
                .OrderByDescending(x => x.OrderDate)
                .ToList();

            // Cargo enrichment runs only on the filtered list, so package lookups are not spent on
            // orders that would be discarded.
            await KargoTakipBilgileriniTamamlaAsync(magaza, sonuc);
            return sonuc;
        }

        /// <summary>
        /// Queries new order lines one calendar day at a time and then groups the lines into
        /// orders. Each day is fully paged, ten lines per request, before the next day starts.
        /// </summary>
        private async Task<List<HepsiburadaSiparisItem>> YeniSiparisleriGetirAsync(HepsiburadaMagazaItem magaza, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            var tumSatirlar = new List<HepsiburadaSiparisSatiriApi>();
            // Chunking starts at midnight of the start day, so the first chunk can begin before
            // the requested time. Example: start at 14:30 on day one, end at 09:00 on day three.
            // The chunks are day one 00:00–23:59:59, day two 00:00–23:59:59 and day three
            // 00:00–09:00, after which the loop stops at day four 00:00.
            DateTime parcaBaslangic = baslangicTarihi.Date;

            while (parcaBaslangic <= bitisTarihi)
            {
                // The end is one second before the next midnight. The API date text only carries
                // minutes, so it is sent as 23:59.
                DateTime parcaBitis = parcaBaslangic.AddDays(1).AddSeconds(-1);
                if (parcaBitis > bitisTarihi)
                {
                    parcaBitis = bitisTarihi;
                }

                // Per-iteration copies give the URL lambda fixed values for this chunk,
                // independent of the loop variable that is advanced below.
                DateTime sorguBaslangici = parcaBaslangic;
                DateTime sorguBitisi = parcaBitis;

                var satirlar = await SayfaliListeGetirAsync<HepsiburadaSiparisSatiriApi>(
                    magaza,
                    10,
                    (offset, limit) => string.Format(
                        YeniSiparislerUrl,
                        magaza.MerchantId,
                        HepsiburadaApiTarihiOlustur(sorguBaslangici),
                        HepsiburadaApiTarihiOlustur(sorguBitisi),
                        offset,
                        limit));
                tumSatirlar.AddRange(satirlar);

                // Advancing from the midnight-aligned start keeps every later chunk on a day
                // boundary, whatever time of day the caller passed.
                parcaBaslangic = parcaBaslangic.AddDays(1);
            }

            return SiparisSatirlariniSipariseCevir(tumSatirlar);
        }

        /// <summary>
        /// Same day-by-day paging as YeniSiparisleriGetirAsync, but against the package list. Each
        /// package is then split into orders by PaketleriSipariseCevir.
        /// </summary>
        private async Task<List<HepsiburadaSiparisItem>> PaketlenmisSiparisleriGetirAsync(HepsiburadaMagazaItem magaza, DateTime baslangicTarihi, DateTime bitisTarihi)
        {
            var tumPaketler = new List<HepsiburadaPaketApi>();
            DateTime parcaBaslangic = baslangicTarihi.Date;

            while (parcaBaslangic <= bitisTarihi)
            {
                DateTime parcaBitis = parcaBaslangic.AddDays(1).AddSeconds(-1);
                if (parcaBitis > bitisTarihi)
                {
                    parcaBitis = bitisTarihi;
                }

                DateTime sorguBaslangici = parcaBaslangic;
                DateTime sorguBitisi = parcaBitis;

                var paketler = await SayfaliListeGetirAsync<HepsiburadaPaketApi>(
                    magaza,
                    10,
                    (offset, limit) => string.Format(
                        PaketlerUrl,
                        magaza.MerchantId,
                        HepsiburadaApiTarihiOlustur(sorguBaslangici),
                        HepsiburadaApiTarihiOlustur(sorguBitisi),
                        offset,
                        limit));
                tumPaketler.AddRange(paketler);

                parcaBaslangic = parcaBaslangic.AddDays(1);
            }

            // One package can produce several orders, and one order spread over several packages
            // produces several entries. The caller merges those entries by order number.
            return PaketleriSipariseCevir(tumPaketler);
        }

        /// <summary>
        /// Reads status summaries for the last month, then fetches full details once per distinct
        /// order number. The fixed status name is stamped on each result. Orders whose detail
        /// request answers 404 are skipped; any other API error propagates and aborts the whole
        /// fetch.
        /// </summary>
        private async Task<List<HepsiburadaSiparisItem>> DurumdakiSiparisleriGetirAsync(HepsiburadaMagazaItem magaza, string[] endpointYollari, string zorunluDurum)
        {
            DateTime bitis = DateTime.Now;
            DateTime baslangic = bitis.AddMonths(-1);
            var ozetler = await DurumOzetleriniGetirAsync(magaza, endpointYollari, baslangic, bitis);
            var siparisler = new List<HepsiburadaSiparisItem>();

            // Summaries are grouped because one order can appear once per package or line.
            // Grouping ensures only one detail call is made per order.
            var ozetGruplari = ozetler
                .Where(x => !string.IsNullOrWhiteSpace(x.OrderNumber))
                .GroupBy(x => x.OrderNumber, StringComparer.OrdinalIgnoreCase);

            foreach (var ozetGrubu in ozetGruplari)
            {
                try
                {
                    string siparisNo = ozetGrubu.Key;
                    var siparis = await SiparisDetayiniGetirAsync(magaza, siparisNo, zorunluDurum);
                    if (siparis == null)
                    {
                        continue;
                    }

                    // Barcode and package number are taken from the summaries only when the detail
                    // response lacks them. The first non-blank value in the group is used.
                    if (string.IsNullOrWhiteSpace(siparis.CargoBarcode))
                    {
                        siparis.CargoBarcode = ozetGrubu.Where(x => !string.IsNullOrWhiteSpace(x.Barcode)).Select(x => x.Barcode).FirstOrDefault() ?? "";
                    }

                    if (string.IsNullOrWhiteSpace(siparis.PackageNumber))
                    {
                        siparis.PackageNumber = ozetGrubu.Where(x => !string.IsNullOrWhiteSpace(x.PackageNumber)).Select(x => x.PackageNumber).FirstOrDefault() ?? "";
                    }

                    siparisler.Add(siparis);
                }
                catch (HepsiburadaApiException ex) when (ex.StatusCode == 404)
                {
                    // Sipariş detayı bulunamazsa bu sipariş atlanır.
                }
            }

            return siparisler;
        }

        /// <summary>
        /// Tries each path template in turn, paging 50 records per request, and returns the first
        /// complete result. 404 and 405 both move on to the next path and are remembered. Any other
        /// status is rethrown at once.
        /// </summary>
        private async Task<List<HepsiburadaSiparisDurumOzetiApi>> DurumOzetleriniGetirAsync(HepsiburadaMagazaItem magaza, string[] endpointYollari, DateTime baslangic, DateTime bitis)
        {
            HepsiburadaApiException son404 = null;

            foreach (string endpointYolu in endpointYollari)
            {
                try
                {
                    return await SayfaliListeGetirAsync<HepsiburadaSiparisDurumOzetiApi>(
                        magaza,
                        50,
                        (offset, limit) =>
                        {
                            string endpointUrl = ApiBaseUrl + string.Format(endpointYolu, magaza.MerchantId);
                            return endpointUrl +
                                "?begindate=" + HepsiburadaApiTarihiOlustur(baslangic) +
                                "&enddate=" + HepsiburadaApiTarihiOlustur(bitis) +
                                "&offset=" + offset.ToString() +
                                "&limit=" + limit.ToString();
                        });
                }
                catch (HepsiburadaApiException ex)
                {
                    // If a later path fails with another status after earlier ones answered 404 or
                    // 405, that later error is the one that surfaces.
                    if (ex.StatusCode != 404 && ex.StatusCode != 405)
                    {
                        throw;
                    }

                    son404 = ex;
                }
            }

            // Reached only when every path answered 404 or 405. The last such error is rethrown,
            // so callers see a failure rather than an empty list.
            if (son404 != null)
            {
                throw son404;
            }

            // Only reachable with an empty path array, because every loop pass either returns or
            // records an error.
            return new List<HepsiburadaSiparisDurumOzetiApi>();
        }

        /// <summary>
        /// For each order, looks up cargo data per package number and chooses one package's data
        /// for the order-level fields. The chosen package also supplies the resolved tracking link.
        /// It also copies each package's barcode onto the line items belonging to that package.
        /// </summary>
        private async Task KargoTakipBilgileriniTamamlaAsync(HepsiburadaMagazaItem magaza, List<HepsiburadaSiparisItem> siparisler)
        {
            // Per-call cache keyed by package number, case-insensitively. It holds null for
            // packages that answered 404, so a missing package is requested only once even when
            // several orders share it.
            var pakerKargoOnbellegi = new Dictionary<string, HepsiburadaPaketKargoBilgisiApi>(StringComparer.OrdinalIgnoreCase);

            foreach (HepsiburadaSiparisItem siparis in siparisler)
            {
                if (siparis == null)
                {
                    continue;
                }

                // With no package number on the order or its items, only the tracking link is
                // rebuilt from the data already on the order.
                var paketNumaralari = SiparisPaketNumaralariniBul(siparis);
                if (paketNumaralari.Count == 0)
                {
                    siparis.CargoTrackingLink = KargoTakipLinkiniOlustur(siparis.CargoTrackingNumber, siparis.CargoTrackingUrlTemplate);
                    continue;
                }

                // Choice rule: the first non-null package info is taken, and a later one replaces
                // it only if the current choice has neither a tracking code nor a URL and the
                // later one has either. Example: if package A has no tracking data and B has a
                // code, B wins; if A had a URL, A would stay.
                HepsiburadaPaketKargoBilgisiApi uygunKargoBilgisi = null;
                foreach (string paketNumarasi in paketNumaralari)
                {
                    HepsiburadaPaketKargoBilgisiApi kargoBilgisi;
                    if (!pakerKargoOnbellegi.TryGetValue(paketNumarasi, out kargoBilgisi))
                    {
                        try
                        {
                            kargoBilgisi = await PaketKargoBilgisiniGetirAsync(magaza, paketNumarasi);
                        }
                        catch (HepsiburadaApiException ex) when (ex.StatusCode == 404)
                        {
                        // Kargo takip bilgisi gelmezse ürünün akışını bozmuyoruz, null geçiyoruz.
                        kargoBilgisi = null;
                        }

                        // Cached even when null so the 404 is not repeated for the next order that
                        // uses the same package.
                        pakerKargoOnbellegi[paketNumarasi] = kargoBilgisi;
                    }

                    if (kargoBilgisi == null)
                    {
                        continue;
                    }

                    bool uygunTakipLinkiVar = uygunKargoBilgisi != null && (!string.IsNullOrWhiteSpace(uygunKargoBilgisi.TrackingInfoCode) || !string.IsNullOrWhiteSpace(uygunKargoBilgisi.TrackingInfoUrl));
                    bool yeniTakipLinkiVar = !string.IsNullOrWhiteSpace(kargoBilgisi.TrackingInfoCode) || !string.IsNullOrWhiteSpace(kargoBilgisi.TrackingInfoUrl);
                    if (uygunKargoBilgisi == null || (!uygunTakipLinkiVar && yeniTakipLinkiVar))
                    {
                        uygunKargoBilgisi = kargoBilgisi;
                    }

                    if (string.IsNullOrWhiteSpace(kargoBilgisi.Barcode) || siparis.Items == null)
                    {
                        continue;
                    }

                    // Lines are matched to packages by package number, ignoring case. Lines of
                    // other packages keep their own barcode.
                    foreach (HepsiburadaSiparisSatiri satir in siparis.Items)
                    {
                        if (string.Equals(satir.PackageNumber, paketNumarasi, StringComparison.OrdinalIgnoreCase))
                        {
                            satir.CargoBarcode = kargoBilgisi.Barcode;
                        }
                    }
                }

                // None of the order's packages returned data, so the order keeps its existing
                // cargo fields and only its link is rebuilt.
                if (uygunKargoBilgisi == null)
                {
                    siparis.CargoTrackingLink = KargoTakipLinkiniOlustur(siparis.CargoTrackingNumber, siparis.CargoTrackingUrlTemplate);
                    continue;
                }

                // Each field is overwritten only when the package data has a non-blank value, so
                // values already on the order survive gaps in the package response.
                if (!string.IsNullOrWhiteSpace(uygunKargoBilgisi.PackageNumber))
                {
                    siparis.PackageNumber = uygunKargoBilgisi.PackageNumber;
                }

                if (!string.IsNullOrWhiteSpace(uygunKargoBilgisi.Barcode))
                {
                    siparis.CargoBarcode = uygunKargoBilgisi.Barcode;
                }

                if (!string.IsNullOrWhiteSpace(uygunKargoBilgisi.CargoCompany))
                {
                    siparis.CargoCompany = uygunKargoBilgisi.CargoCompany;
                }

                if (!string.IsNullOrWhiteSpace(uygunKargoBilgisi.TrackingInfoCode))
                {
                    siparis.CargoTrackingNumber = uygunKargoBilgisi.TrackingInfoCode;
                }

                // The API's tracking URL takes precedence over the stored template. Either one
                // passes through KargoTakipLinkiniOlustur, which fills placeholders with the
                // tracking number and may return an empty string.
                string apiTakipLinki = !string.IsNullOrWhiteSpace(uygunKargoBilgisi.TrackingInfoUrl)
                    ? uygunKargoBilgisi.TrackingInfoUrl
                    : siparis.CargoTrackingUrlTemplate;

                siparis.CargoTrackingLink = KargoTakipLinkiniOlustur(siparis.CargoTrackingNumber, apiTakipLinki);
            }
        }

        /// <summary>
        /// Fetches cargo data for one package and accepts several response shapes. A bare array or
        /// "data" array yields its first element, and a "data" object is used as is. Otherwise an
        /// "items" array yields its first element, and any other object is read as the record
        /// itself. Returns null when no JSON object is found, such as for an empty array.
        /// </summary>
        private async Task<HepsiburadaPaketKargoBilgisiApi> PaketKargoBilgisiniGetirAsync(HepsiburadaMagazaItem magaza, string paketNumarasi)
        {
            string url = string.Format(PaketKargoBilgisiUrl, magaza.MerchantId, Uri.EscapeDataString(paketNumarasi));
            string json = await ApiJsonGetirAsync(magaza, url);

            var obje = JToken.Parse(json);
            JToken kargoToken = null;

            if (obje.Type == JTokenType.Array)
            {
                kargoToken = ((JArray)obje).FirstOrDefault();
            }
            else if (obje.Type == JTokenType.Object)
            {
                var objeNesnesi = (JObject)obje;
                var dataToken = objeNesnesi["data"];
                var itemsToken = objeNesnesi["items"];

                // "data" is checked before "items", so a response carrying both uses "data".
                if (dataToken != null && dataToken.Type == JTokenType.Array)
                {
                    kargoToken = ((JArray)dataToken).FirstOrDefault();
                }
                else if (dataToken != null && dataToken.Type == JTokenType.Object)
                {
                    kargoToken = dataToken;
                }
                else if (itemsToken != null && itemsToken.Type == JTokenType.Array)
                {
                    kargoToken = ((JArray)itemsToken).FirstOrDefault();
                }
                else
                {
                    kargoToken = obje;
                }
            }

            // Covers an empty array, a first element that is not an object, and a root that is
            // neither array nor object.
            if (kargoToken == null || kargoToken.Type != JTokenType.Object)
            {
                return null;
            }

            return kargoToken.ToObject<HepsiburadaPaketKargoBilgisiApi>();
        }

        /// <summary>
        /// Collects the order's own package number first and then each line's, trimmed. Duplicates
        /// are removed ignoring case, keeping the first spelling. Example: "P1", " p1", "P2"
        /// becomes "P1", "P2".
        /// </summary>
        private static List<string> SiparisPaketNumaralariniBul(HepsiburadaSiparisItem siparis)
        {
            var paketNumaralari = new List<string>();

            if (!string.IsNullOrWhiteSpace(siparis.PackageNumber))
            {
                paketNumaralari.Add(siparis.PackageNumber.Trim());
            }

            if (siparis.Items != null)
            {
                paketNumaralari.AddRange(
                    siparis.Items
                        .Where(x => !string.IsNullOrWhiteSpace(x.PackageNumber))
                        .Select(x => x.PackageNumber.Trim()));
            }

            return paketNumaralari
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fetches one order's detail and builds an order from it. A root array is reduced to its
        /// first element, and a "data" object is unwrapped. Null is returned when no JSON object
        /// remains. Most cargo fields come from the first shipment and fall back to the first line
        /// that has a value.
        /// </summary>
        private async Task<HepsiburadaSiparisItem> SiparisDetayiniGetirAsync(HepsiburadaMagazaItem magaza, string siparisNo, string zorunluDurum)
        {
            string url = string.Format(SiparisDetayUrl, magaza.MerchantId, Uri.EscapeDataString(siparisNo));
            string json = await ApiJsonGetirAsync(magaza, url);

            var obje = JToken.Parse(json);
            if (obje.Type == JTokenType.Array)
            {
                obje = ((JArray)obje).FirstOrDefault();
            }
            else if (obje.Type == JTokenType.Object)
            {
                var objeNesnesi = (JObject)obje;
                if (objeNesnesi["data"] != null && objeNesnesi["data"].Type == JTokenType.Object)
                {
                    obje = objeNesnesi["data"];
                }
            }

            if (obje == null || obje.Type != JTokenType.Object)
            {
                return null;
            }

            var detay = obje.ToObject<HepsiburadaSiparisDetayApi>();
            if (detay == null)
            {
                return null;
            }

            var satirlar = detay.Items ?? new List<HepsiburadaSiparisSatiriApi>();
            var ilkSatir = satirlar.FirstOrDefault();
            // The delivery address falls back to the first line's shipping address. The name falls
            // back to the customer name, then to the first line's customer name, then to an empty
            // string.
            var adres = AdresiDuzenle(detay.DeliveryAddress ?? (ilkSatir != null ? ilkSatir.ShippingAddress : null), detay.Customer != null ? detay.Customer.Name : ilkSatir != null ? ilkSatir.CustomerName : "");

            // A missing order date deserialises as DateTime's default value, which is treated as
            // absent and replaced by the first line's date when one exists.
            DateTime siparisTarihi = detay.OrderDate;
            if (siparisTarihi == default(DateTime) && ilkSatir != null)
            {
                siparisTarihi = ilkSatir.OrderDate;
            }

            string siparisNumarasi = detay.OrderNumber;
            if (string.IsNullOrWhiteSpace(siparisNumarasi))
            {
                siparisNumarasi = siparisNo;
            }

            // Only the first shipment is read. Further shipments contribute nothing here, though
            // their packages may still be found later through the line items.
            var sevkiyat = detay.Shipments != null ? detay.Shipments.FirstOrDefault() : null;
            string kargoBarkodu = sevkiyat != null ? sevkiyat.Barcode : "";
            if (string.IsNullOrWhiteSpace(kargoBarkodu))
            {
                kargoBarkodu = satirlar.Where(x => !string.IsNullOrWhiteSpace(x.Barcode)).Select(x => x.Barcode).FirstOrDefault() ?? "";
            }

            string paketNumarasi = sevkiyat != null ? sevkiyat.PackageNumber : "";
            if (string.IsNullOrWhiteSpace(paketNumarasi))
            {
                paketNumarasi = satirlar.Where(x => !string.IsNullOrWhiteSpace(x.PackageNumber)).Select(x => x.PackageNumber).FirstOrDefault() ?? "";
            }

            string kargoFirmasi = sevkiyat != null ? sevkiyat.CargoCompany : "";
            if (string.IsNullOrWhiteSpace(kargoFirmasi) && ilkSatir != null)
            {
                kargoFirmasi = !string.IsNullOrWhiteSpace(ilkSatir.CargoCompany) ? ilkSatir.CargoCompany : ilkSatir.CargoCompanyModel != null ? ilkSatir.CargoCompanyModel.Name : "";
            }

            string kargoTakipNumarasi = sevkiyat != null ? sevkiyat.TrackingInfoCode : "";
            if (string.IsNullOrWhiteSpace(kargoTakipNumarasi))
            {
                kargoTakipNumarasi = satirlar.Where(x => !string.IsNullOrWhiteSpace(x.TrackingInfoCode)).Select(x => x.TrackingInfoCode).FirstOrDefault() ?? "";
            }

            // Link source order is shipment TrackingInfoUrl, then TrackingUrl, then
            // CargoTrackingLink. After that come the first line's TrackingInfoUrl and finally a
            // cargo company tracking URL from any line. The raw value is kept as the template, and
            // a resolved copy becomes the link.
            string kargoTakipLinki = sevkiyat != null ? !string.IsNullOrWhiteSpace(sevkiyat.TrackingInfoUrl) ? sevkiyat.TrackingInfoUrl : !string.IsNullOrWhiteSpace(sevkiyat.TrackingUrl) ? sevkiyat.TrackingUrl : sevkiyat.CargoTrackingLink : "";
            if (string.IsNullOrWhiteSpace(kargoTakipLinki))
            {
                kargoTakipLinki = satirlar.Where(x => !string.IsNullOrWhiteSpace(x.TrackingInfoUrl)).Select(x => x.TrackingInfoUrl).FirstOrDefault() ?? "";
            }

            if (string.IsNullOrWhiteSpace(kargoTakipLinki))
            {
                kargoTakipLinki = satirlar.Where(x => x.CargoCompanyModel != null && !string.IsNullOrWhiteSpace(x.CargoCompanyModel.TrackingUrl)).Select(x => x.CargoCompanyModel.TrackingUrl).FirstOrDefault() ?? "";
            }

            // Status comes from the endpoint group that found the order, not from the response, so
            // merging ranks these entries by that group. The total sums SatirToplamTutariniBul
            // over all lines.
            return new HepsiburadaSiparisItem
            {
                Id = !string.IsNullOrWhiteSpace(detay.OrderId) ? detay.OrderId : ilkSatir != null ? ilkSatir.Id : "",
                OrderNumber = siparisNumarasi,
                OrderDate = siparisTarihi,
                DueDate = ilkSatir != null ? ilkSatir.DueDate : null,
                Status = zorunluDurum,
                CargoCompany = kargoFirmasi,
                PackageNumber = paketNumarasi,
                CargoBarcode = kargoBarkodu,
                CargoTrackingNumber = kargoTakipNumarasi,
                CargoTrackingUrlTemplate = kargoTakipLinki,
                CargoTrackingLink = KargoTakipLinkiniOlustur(kargoTakipNumarasi, kargoTakipLinki),
                DeliveryAddress = adres,
                InvoiceAddress = detay.Invoice != null && detay.Invoice.Address != null ? AdresiDuzenle(detay.Invoice.Address, "") : null,
                Micro = satirlar.Any(x => x.IsMicroExport),
                Customized = satirlar.Any(x => x.IsCustomized),
                TotalPrice = satirlar.Sum(SatirToplamTutariniBul),
                Items = satirlar.Select(SiparisSatiriniCevir).ToList()
            };
        }

        /// <summary>
        /// Generic offset paging. Each page is unwrapped by CevapDizisiniBul and appended. The
        /// offset grows by the rows actually received, and paging stops on an empty page or a page
        /// shorter than the limit. Example with limit 10: pages of 10, 10 and 3 rows give offsets
        /// 0, 10 and 20, and 23 rows in total.
        /// </summary>
        private async Task<List<T>> SayfaliListeGetirAsync<T>(HepsiburadaMagazaItem magaza, int limit, Func<int, int, string> urlOlustur)
        {
            var sonuc = new List<T>();
            int offset = 0;

            while (true)
            {
                string url = urlOlustur(offset, limit);
                string json = await ApiJsonGetirAsync(magaza, url);
                var dizi = CevapDizisiniBul(json);
                // A page whose array deserialises to null is treated as empty and ends paging.
                var parca = dizi.ToObject<List<T>>() ?? new List<T>();

                if (parca.Count == 0)
                {
                    break;
                }

                sonuc.AddRange(parca);
                offset += parca.Count;

                // A full page always triggers another request, so an exact multiple of the limit
                // costs one extra call that returns an empty page.
                if (parca.Count < limit)
                {
                    break;
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Performs one authenticated GET and returns the raw body text. Any non-success status
        /// becomes a HepsiburadaApiException carrying the numeric code, the body and the URL.
        /// Callers rely on that code to treat 404 or 405 specially.
        /// </summary>
        private async Task<string> ApiJsonGetirAsync(HepsiburadaMagazaItem magaza, string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Basic authentication: merchant id and API secret joined by a colon, UTF-8
                // encoded, then Base64 encoded.
                string ham = magaza.MerchantId + ":" + magaza.ApiSecret;
                string authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(ham));
                
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.UserAgent.ParseAdd("YOUR_HEPSIBURADA_USER_AGENT");

                using (var response = await HttpClient.SendAsync(request))
                {
                    string json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HepsiburadaApiException((int)response.StatusCode, "Hepsiburada API Hatası (" + response.StatusCode.ToString() + "):\n" + json + "\n\nİstek URL:\n" + url);
                    }

                    return json;
                }
            }
        }

        /// <summary>
        /// Finds the record array in a response. A root array is used directly. For an object, the
        /// first of "items", "data", "content" and "results" that is an array is used, with names
        /// matched ignoring case. Any other shape throws with the full body in the message.
        /// </summary>
        private static JArray CevapDizisiniBul(string json)
        {
            var kok = JToken.Parse(json);
            var dizi = kok as JArray;

            if (dizi == null && kok.Type == JTokenType.Object)
            {
                var nesne = (JObject)kok;
                // The order matters: with both "items" and "data" present, "items" wins if it is
                // an array.
                string[] olasiAlanlar = new[] { "items", "data", "content", "results" };

                foreach (string alan in olasiAlanlar)
                {
                    JToken alanToken;
                    if (nesne.TryGetValue(alan, StringComparison.OrdinalIgnoreCase, out alanToken))
                    {
                        dizi = alanToken as JArray;
                        // A field present with a JSON null counts as an empty page. A field
                        // holding an object or a number is skipped and the next name is tried.
                        if (dizi == null && (alanToken == null || alanToken.Type == JTokenType.Null))
                        {
                            dizi = new JArray();
                        }

                        if (dizi != null)
                        {
                            break;
                        }
                    }
                }

                // An object with no usable array but a "totalCount" of integer zero is also read
                // as an empty result, so empty searches do not throw.
                if (dizi == null && nesne["totalCount"] != null && nesne["totalCount"].Type == JTokenType.Integer && nesne["totalCount"].ToObject<int>() == 0)
                {
                    dizi = new JArray();
                }
            }

            if (dizi == null)
            {
                throw new Exception("Hepsiburada cevabındaki kayıt dizisi bulunamadı:\n" + json);
            }

            return dizi;
        }

        /// <summary>
        /// Groups new order lines by order number, ignoring case, and builds one order per group.
        /// Identity, dates, status and shipping address come from the group's first line. Cargo and
        /// invoice values are the first non-blank ones found anywhere in the group, and the total
        /// sums all lines.
        /// </summary>
        private static List<HepsiburadaSiparisItem> SiparisSatirlariniSipariseCevir(List<HepsiburadaSiparisSatiriApi> satirlar)
        {
            return satirlar
                .Where(x => !string.IsNullOrWhiteSpace(x.OrderNumber))
                .GroupBy(x => x.OrderNumber, StringComparer.OrdinalIgnoreCase)
                .Select(grup =>
                {
                    var ilkSatir = grup.First();
                    var adres = AdresiDuzenle(ilkSatir.ShippingAddress, ilkSatir.CustomerName);
                    var faturaAdresi = grup.Where(x => x.Invoice != null && x.Invoice.Address != null).Select(x => x.Invoice.Address).FirstOrDefault();
                    string kargoBarkodu = grup.Where(x => !string.IsNullOrWhiteSpace(x.Barcode)).Select(x => x.Barcode).FirstOrDefault() ?? "";
                    string paketNumarasi = grup.Where(x => !string.IsNullOrWhiteSpace(x.PackageNumber)).Select(x => x.PackageNumber).FirstOrDefault() ?? "";
                    // The cargo company prefers the plain text field on any line, then the name in
                    // a cargo company model, then an empty string.
                    string kargoFirmasi = grup.Where(x => !string.IsNullOrWhiteSpace(x.CargoCompany)).Select(x => x.CargoCompany).FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(kargoFirmasi))
                    {
                        kargoFirmasi = grup.Where(x => x.CargoCompanyModel != null && !string.IsNullOrWhiteSpace(x.CargoCompanyModel.Name)).Select(x => x.CargoCompanyModel.Name).FirstOrDefault() ?? "";
                    }

                    string kargoTakipNumarasi = grup.Where(x => !string.IsNullOrWhiteSpace(x.TrackingInfoCode)).Select(x => x.TrackingInfoCode).FirstOrDefault() ?? "";
                    string kargoTakipLinki = grup.Where(x => !string.IsNullOrWhiteSpace(x.TrackingInfoUrl)).Select(x => x.TrackingInfoUrl).FirstOrDefault() ?? "";
                    if (string.IsNullOrWhiteSpace(kargoTakipLinki))
                    {
                        kargoTakipLinki = grup.Where(x => x.CargoCompanyModel != null && !string.IsNullOrWhiteSpace(x.CargoCompanyModel.TrackingUrl)).Select(x => x.CargoCompanyModel.TrackingUrl).FirstOrDefault() ?? "";
                    }

                    return new HepsiburadaSiparisItem
                    {
                        Id = ilkSatir.Id,
                        OrderNumber = grup.Key,
                        OrderDate = ilkSatir.OrderDate,
                        DueDate = ilkSatir.DueDate,
                        Status = ilkSatir.Status,
                        CargoCompany = kargoFirmasi,
                        PackageNumber = paketNumarasi,
                        CargoBarcode = kargoBarkodu,
                        CargoTrackingNumber = kargoTakipNumarasi,
                        CargoTrackingUrlTemplate = kargoTakipLinki,
                        CargoTrackingLink = KargoTakipLinkiniOlustur(kargoTakipNumarasi, kargoTakipLinki),
                        DeliveryAddress = adres,
                        InvoiceAddress = faturaAdresi != null ? AdresiDuzenle(faturaAdresi, "") : null,
                        Micro = grup.Any(x => x.IsMicroExport),
                        Customized = grup.Any(x => x.IsCustomized),
                        TotalPrice = grup.Sum(SatirToplamTutariniBul),
                        Items = grup.Select(SiparisSatiriniCevir).ToList()
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Splits each package into one order per order number among its lines. Address, cargo and
        /// tracking fields come from the package itself. Every item is stamped with the package's
        /// number and barcode and with the "Packaged" status. The same order found in two packages
        /// yields two entries here.
        /// </summary>
        private static List<HepsiburadaSiparisItem> PaketleriSipariseCevir(List<HepsiburadaPaketApi> paketler)
        {
            var sonuc = new List<HepsiburadaSiparisItem>();

            foreach (var paket in paketler)
            {
                var satirlar = paket.Items ?? new List<HepsiburadaPaketSatiriApi>();
                var grups = satirlar
                    .Where(x => !string.IsNullOrWhiteSpace(x.OrderNumber))
                    .GroupBy(x => x.OrderNumber, StringComparer.OrdinalIgnoreCase);

                foreach (var grup in grups)
                {
                    var ilkSatir = grup.First();
                    // The package has a single address line, which fills both Address and
                    // AddressDetail. Town is also passed so AdresiDuzenle can use it when District
                    // is blank.
                    var adres = AdresiDuzenle(new HepsiburadaAdres
                    {
                        Name = paket.RecipientName,
                        Address = paket.ShippingAddressDetail,
                        AddressDetail = paket.ShippingAddressDetail,
                        District = paket.ShippingDistrict,
                        Town = paket.ShippingTown,
                        City = paket.ShippingCity
                    }, paket.RecipientName);

                    // The order date prefers the first line's date and falls back to the package
                    // date. Item price is the line price, or the line total divided by max(1,
                    // quantity). Example: total 90 for quantity 3 gives 30, and total 90 for
                    // quantity 0 gives 90.
                    sonuc.Add(new HepsiburadaSiparisItem
                    {
                        Id = paket.Id,
                        OrderNumber = grup.Key,
                        OrderDate = ilkSatir.OrderDate != default(DateTime) ? ilkSatir.OrderDate : paket.OrderDate,
                        DueDate = paket.DueDate,
                        Status = "Packaged",
                        CargoCompany = paket.CargoCompany,
                        PackageNumber = paket.PackageNumber,
                        CargoBarcode = paket.Barcode,
                        CargoTrackingNumber = paket.TrackingInfoCode,
                        CargoTrackingUrlTemplate = !string.IsNullOrWhiteSpace(paket.TrackingInfoUrl) ? paket.TrackingInfoUrl : !string.IsNullOrWhiteSpace(paket.TrackingUrl) ? paket.TrackingUrl : paket.CargoTrackingLink,
                        CargoTrackingLink = KargoTakipLinkiniOlustur(paket.TrackingInfoCode, !string.IsNullOrWhiteSpace(paket.TrackingInfoUrl) ? paket.TrackingInfoUrl : !string.IsNullOrWhiteSpace(paket.TrackingUrl) ? paket.TrackingUrl : paket.CargoTrackingLink),
                        DeliveryAddress = adres,
                        Micro = grup.Any(x => x.IsMicroExport),
                        Customized = grup.Any(x => x.IsCustomized),
                        TotalPrice = grup.Sum(PaketSatiriToplamTutariniBul),
                        Items = grup.Select(x => new HepsiburadaSiparisSatiri
                        {
                            LineItemId = x.LineItemId,
                            ProductName = x.ProductName,
                            Quantity = x.Quantity,
                            Price = x.Price != null ? x.Price.Amount : x.TotalPrice != null ? x.TotalPrice.Amount / Math.Max(1, x.Quantity) : 0m,
                            Discount = PaketSatiriIndiriminiBul(x),
                            MerchantSku = x.MerchantSku,
                            PackageNumber = paket.PackageNumber,
                            CargoBarcode = paket.Barcode,
                            ProductBarcode = x.ProductBarcode,
                            ProductImageUrlFormat = x.ProductImageUrlFormat,
                            Status = "Packaged"
                        }).ToList()
                    });
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Maps one API line to the display model. ProductName falls back to
        /// AlternativeProductName. Price uses the unit price, or the total divided by max(1,
        /// quantity), or 0 when neither amount exists.
        /// </summary>
        private static HepsiburadaSiparisSatiri SiparisSatiriniCevir(HepsiburadaSiparisSatiriApi satir)
        {
            return new HepsiburadaSiparisSatiri
            {
                LineItemId = satir.Id,
                ProductName = !string.IsNullOrWhiteSpace(satir.ProductName) ? satir.ProductName : satir.AlternativeProductName,
                Quantity = satir.Quantity,
                MerchantSku = satir.MerchantSku,
                PackageNumber = satir.PackageNumber,
                CargoBarcode = satir.Barcode,
                ProductBarcode = satir.ProductBarcode,
                ProductImageUrlFormat = satir.ProductImageUrlFormat,
                Status = satir.Status,
                Discount = SatirIndiriminiBul(satir),
                Price = satir.UnitPrice != null ? satir.UnitPrice.Amount : satir.TotalPrice != null ? satir.TotalPrice.Amount / Math.Max(1, satir.Quantity) : 0m
            };
        }

        /// <summary>
        /// Line total: the API total when present, otherwise unit price times max(1, quantity).
        /// Example: unit 25 with quantity 0 counts as 25, and with no amounts at all the result is
        /// 0.
        /// </summary>
        private static decimal SatirToplamTutariniBul(HepsiburadaSiparisSatiriApi satir)
        {
            if (satir.TotalPrice != null)
            {
                return satir.TotalPrice.Amount;
            }

            if (satir.UnitPrice != null)
            {
                return satir.UnitPrice.Amount * Math.Max(1, satir.Quantity);
            }

            return 0m;
        }

        private static decimal PaketSatiriToplamTutariniBul(HepsiburadaPaketSatiriApi satir)
        {
            if (satir.TotalPrice != null)
            {
                return satir.TotalPrice.Amount;
            }

            if (satir.Price != null)
            {
                return satir.Price.Amount * Math.Max(1, satir.Quantity);
            }

            return 0m;
        }

        /// <summary>
        /// Sums the marketplace and merchant discount totals; a missing part counts as 0, so a line
        /// with neither returns 0.
        /// </summary>
        private static decimal SatirIndiriminiBul(HepsiburadaSiparisSatiriApi satir)
        {
            decimal hbIndirimi = satir.HbDiscount != null && satir.HbDiscount.TotalPrice != null ? satir.HbDiscount.TotalPrice.Amount : 0m;
            decimal merchantIndirimi = satir.MerchantDiscount != null && satir.MerchantDiscount.TotalPrice != null ? satir.MerchantDiscount.TotalPrice.Amount : 0m;
            return hbIndirimi + merchantIndirimi;
        }

        private static decimal PaketSatiriIndiriminiBul(HepsiburadaPaketSatiriApi satir)
        {
            decimal hbIndirimi = satir.HbDiscount != null && satir.HbDiscount.TotalPrice != null ? satir.HbDiscount.TotalPrice.Amount : 0m;
            decimal merchantIndirimi = satir.MerchantDiscount != null && satir.MerchantDiscount.TotalPrice != null ? satir.MerchantDiscount.TotalPrice.Amount : 0m;
            return hbIndirimi + merchantIndirimi;
        }

        /// <summary>
        /// Turns a tracking URL template into a usable link, or returns an empty string.
        /// Placeholders are filled with the escaped tracking number. Any leftover placeholder, a
        /// string that is not an absolute URI, or a scheme other than http or https gives an empty
        /// result.
        /// </summary>
        private static string KargoTakipLinkiniOlustur(string kargoTakipNumarasi, string apiTakipLinki)
        {
            if (string.IsNullOrWhiteSpace(apiTakipLinki))
            {
                return "";
            }

            string takipLinki = apiTakipLinki.Trim();
            string barkod = (kargoTakipNumarasi ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(barkod))
            {
                string barkodKodlu = Uri.EscapeDataString(barkod);
                // "{{barcode}}" must be replaced before "{barcode}"; otherwise the inner match
                // would leave stray outer braces and the link would be rejected below. Example: a
                // template ending "?no={0}" with tracking number "AB 12" ends "?no=AB%2012".
                takipLinki = takipLinki
                    .Replace("{{barcode}}", barkodKodlu)
                    .Replace("{barcode}", barkodKodlu)
                    .Replace("{trackingNumber}", barkodKodlu)
                    .Replace("{trackingNo}", barkodKodlu)
                    .Replace("{0}", barkodKodlu)
                    .Replace("%s", barkodKodlu);
            }

            // A template that still holds braces or "%s" after substitution, including every
            // template when the tracking number is blank, yields no link rather than a half-filled
            // one.
            if (takipLinki.Contains("{") || takipLinki.Contains("}") || takipLinki.Contains("%s"))
            {
                return "";
            }

            Uri uriSonucu;
            if (!Uri.TryCreate(takipLinki, UriKind.Absolute, out uriSonucu))
            {
                return "";
            }

            if (uriSonucu.Scheme != Uri.UriSchemeHttp && uriSonucu.Scheme != Uri.UriSchemeHttps)
            {
                return "";
            }

            // AbsoluteUri returns the normalised form that Uri parsed, which may differ slightly
            // in escaping or casing from the input text.
            return uriSonucu.AbsoluteUri;
        }

        /// <summary>
        /// Fills gaps in an address in place and returns the same object, or a new empty one for
        /// null. A blank Name takes the customer name, a blank Address takes AddressDetail, and a
        /// blank District takes Town. The change is visible to every other holder of that address
        /// object.
        /// </summary>
        private static HepsiburadaAdres AdresiDuzenle(HepsiburadaAdres adres, string musteriAdi)
        {
            if (adres == null)
            {
                adres = new HepsiburadaAdres();
            }

            if (string.IsNullOrWhiteSpace(adres.Name))
            {
                adres.Name = musteriAdi;
            }

            if (string.IsNullOrWhiteSpace(adres.Address))
            {
                adres.Address = adres.AddressDetail;
            }

            if (string.IsNullOrWhiteSpace(adres.District))
            {
                adres.District = adres.Town;
            }

            return adres;
        }

        /// <summary>
        /// Merges two entries for the same order. The one with the higher DurumOnceligi rank
        /// becomes the result, and on a tie the first argument wins. Its blank fields are filled
        /// from the other, its items become the union of both by KalemBirlesimAnahtari, and the
        /// result object itself is changed and returned.
        /// </summary>
        private static HepsiburadaSiparisItem SiparisleriBirlestir(HepsiburadaSiparisItem birinci, HepsiburadaSiparisItem ikinci)
        {
            int birinciDurumOnceligi = DurumOnceligi(birinci.Status);
            int ikinciDurumOnceligi = DurumOnceligi(ikinci.Status);

            HepsiburadaSiparisItem daha_guncel = ikinciDurumOnceligi > birinciDurumOnceligi ? ikinci : birinci;
            HepsiburadaSiparisItem diger = daha_guncel == birinci ? ikinci : birinci;

            // Item keys are captured before the item lists are combined. This lets the total rule
            // below tell apart two copies of the same lines and two separate parts of one order.
            var daha_guncelAnahtarlari = new HashSet<string>((daha_guncel.Items ?? new List<HepsiburadaSiparisSatiri>()).Select(KalemBirlesimAnahtari), StringComparer.OrdinalIgnoreCase);
            var digerAnahtarlari = new HashSet<string>((diger.Items ?? new List<HepsiburadaSiparisSatiri>()).Select(KalemBirlesimAnahtari), StringComparer.OrdinalIgnoreCase);
            bool ayniKalemleriIcerir = daha_guncelAnahtarlari.Overlaps(digerAnahtarlari);

            var kalemler = new List<HepsiburadaSiparisSatiri>();
            if (daha_guncel.Items != null) kalemler.AddRange(daha_guncel.Items);
            if (diger.Items != null) kalemler.AddRange(diger.Items);

            // Duplicates keep the first occurrence, and the winner's items come first, so a shared
            // line keeps the winner's version with its package and status.
            daha_guncel.Items = kalemler
                .GroupBy(KalemBirlesimAnahtari)
                .Select(x => x.First())
                .ToList();

            if (string.IsNullOrWhiteSpace(daha_guncel.Id)) daha_guncel.Id = diger.Id;
            if (daha_guncel.OrderDate == default(DateTime)) daha_guncel.OrderDate = diger.OrderDate;
            if (!daha_guncel.DueDate.HasValue) daha_guncel.DueDate = diger.DueDate;
            if (string.IsNullOrWhiteSpace(daha_guncel.CargoCompany)) daha_guncel.CargoCompany = diger.CargoCompany;
            if (string.IsNullOrWhiteSpace(daha_guncel.PackageNumber)) daha_guncel.PackageNumber = diger.PackageNumber;
            if (string.IsNullOrWhiteSpace(daha_guncel.CargoBarcode)) daha_guncel.CargoBarcode = diger.CargoBarcode;
            if (string.IsNullOrWhiteSpace(daha_guncel.CargoTrackingNumber)) daha_guncel.CargoTrackingNumber = diger.CargoTrackingNumber;
            
            if (string.IsNullOrWhiteSpace(daha_guncel.CargoTrackingUrlTemplate)) daha_guncel.CargoTrackingUrlTemplate = diger.CargoTrackingUrlTemplate;
            if (string.IsNullOrWhiteSpace(daha_guncel.CargoTrackingLink)) daha_guncel.CargoTrackingLink = diger.CargoTrackingLink;
            
            // The link is rebuilt after the blank fields are filled, so a tracking number from one
            // entry can complete a template from the other. Passing an already resolved link
            // through again leaves it unchanged unless it still holds placeholders.
            daha_guncel.CargoTrackingLink = KargoTakipLinkiniOlustur(daha_guncel.CargoTrackingNumber, !string.IsNullOrWhiteSpace(daha_guncel.CargoTrackingLink) ? daha_guncel.CargoTrackingLink : daha_guncel.CargoTrackingUrlTemplate);

            if (daha_guncel.DeliveryAddress == null) daha_guncel.DeliveryAddress = diger.DeliveryAddress;
            if (daha_guncel.InvoiceAddress == null) daha_guncel.InvoiceAddress = diger.InvoiceAddress;

            daha_guncel.Micro = daha_guncel.Micro || diger.Micro;
            daha_guncel.Customized = daha_guncel.Customized || diger.Customized;

            // Equal rank with disjoint, non-empty item sets means two parts of one order, so the
            // totals are added: packages worth 100 and 50 give 150. In every other case the larger
            // total is kept, so the same lines seen twice are not counted twice.
            if (birinciDurumOnceligi == ikinciDurumOnceligi && !ayniKalemleriIcerir && daha_guncelAnahtarlari.Count > 0 && digerAnahtarlari.Count > 0)
            {
                daha_guncel.TotalPrice += diger.TotalPrice;
            }
            else
            {
                daha_guncel.TotalPrice = Math.Max(daha_guncel.TotalPrice, diger.TotalPrice);
            }

            return daha_guncel;
        }

        /// <summary>
        /// Line identity for merging: the line id when present, otherwise SKU, name, quantity and
        /// price joined. Two id-less lines with identical values therefore collapse into one.
        /// </summary>
        private static string KalemBirlesimAnahtari(HepsiburadaSiparisSatiri satir)
        {
            if (!string.IsNullOrWhiteSpace(satir.LineItemId))
            {
                return "ID:" + satir.LineItemId;
            }

            // The price is appended with the current culture's number format, so the key text can
            // vary by culture within one process only if the culture changes.
            return "SKU:" + satir.MerchantSku + "|AD:" + satir.ProductName + "|ADET:" + satir.Quantity + "|FIYAT:" + satir.Price;
        }

        /// <summary>
        /// Ranks statuses for merging: cancelled 50, delivered 40, shipped or in transit 30, packed
        /// or packaged 20, open or unpacked 10, anything else 0. A higher rank means the entry
        /// describes a later stage, so it is preferred as the merge base. The check ignores case
        /// and surrounding spaces.
        /// </summary>
        private static int DurumOnceligi(string durum)
        {
            string deger = (durum ?? "").Trim().ToUpperInvariant();
            switch (deger)
            {
                case "CANCELLED":
                case "CANCELED":
                case "CANCELLEDBYMERCHANT":
                case "CANCELLEDBYCUSTOMER":
                case "CANCELEDBYMERCHANT":
                case "CANCELEDBYCUSTOMER":
                case "CANCELLEDBYSAP":
                case "CANCELEDBYSAP":
                    return 50;
                case "DELIVERED":
                    return 40;
                case "INTRANSIT":
                case "SHIPPED":
                    return 30;
                case "PACKAGED":
                case "PACKED":
                    return 20;
                case "UNPACKED":
                case "OPEN":
                    return 10;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Maps status codes to display labels, ignoring case and surrounding spaces. Null or blank
        /// gives an empty string, and unknown codes are returned unchanged, including their
        /// original spacing.
        /// </summary>
        public static string SiparisDurumunuTurkcelestir(string durum)
        {
            if (string.IsNullOrWhiteSpace(durum))
            {
                return "";
            }

            switch (durum.Trim().ToUpperInvariant())
            {
                case "UNPACKED": return "Yeni Sipariş";
                case "PACKED": return "Hazırlanıyor";
                case "PACKAGED": return "Paketlendi / Hazır";
                case "SHIPPED": return "Kargoya Verildi";
                case "INTRANSIT": return "Kargoya Verildi";
                case "DELIVERED": return "Teslim Edildi";
                case "CANCELLED": return "İptal Edildi";
                case "CANCELED": return "İptal Edildi";
                case "CANCELLEDBYMERCHANT": return "Satıcı Tarafından İptal";
                case "CANCELEDBYMERCHANT": return "Satıcı Tarafından İptal";
                case "CANCELLEDBYCUSTOMER": return "Müşteri Tarafından İptal";
                case "CANCELEDBYCUSTOMER": return "Müşteri Tarafından İptal";
                case "CANCELLEDBYSAP": return "Hepsiburada Tarafından İptal";
                case "CANCELEDBYSAP": return "Hepsiburada Tarafından İptal";
                case "OPEN": return "Yeni Sipariş";
                default: return durum;
            }
        }

        /// <summary>
        /// Renders one order as a multi-line text block covering its summary, customer, delivery
        /// and invoice addresses, and each item. Amounts use "N2" in the current culture followed
        /// by "TL". A null address prints only its header, and null items print no item blocks.
        /// </summary>
        public static string SiparisFormatla(HepsiburadaSiparisItem siparis)
        {
            var sb = new StringBuilder();

            // The gross amount is rebuilt as TotalPrice plus the sum of line discounts. Example:
            // TotalPrice 90 with line discounts 4 and 6 prints a gross of 100, a discount of 10
            // and a paid amount of 90.
            decimal brutTutar = siparis.TotalPrice + siparis.TotalDiscount;

            sb.AppendLine("📦 SİPARİŞ ÖZETİ");
            sb.AppendLine(new string('-', 50));
            sb.AppendLine("Sipariş No        : " + siparis.OrderNumber);
            sb.AppendLine("Sipariş Tarihi    : " + siparis.OrderDate.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine("Sipariş Durumu    : " + SiparisDurumunuTurkcelestir(siparis.Status));
            sb.AppendLine("Kargo Firması     : " + siparis.CargoCompany);
            sb.AppendLine("Kargo Barkodu     : " + siparis.CargoBarcode);
            sb.AppendLine("Kargo Takip No    : " + siparis.CargoTrackingNumber);
            sb.AppendLine("Kargo Takip Linki : " + siparis.CargoTrackingLink);
            sb.AppendLine("Paket No          : " + siparis.PackageNumber);
            sb.AppendLine("Brüt Tutar        : " + brutTutar.ToString("N2") + " TL");
            sb.AppendLine("İndirim           : " + siparis.TotalDiscount.ToString("N2") + " TL");
            sb.AppendLine("Ödenen Tutar      : " + siparis.TotalPrice.ToString("N2") + " TL");
            sb.AppendLine();

            sb.AppendLine("👤 MÜŞTERİ BİLGİLERİ");
            sb.AppendLine(new string('-', 50));
            if (siparis.DeliveryAddress != null)
            {
                sb.AppendLine("Ad Soyad          : " + siparis.DeliveryAddress.Name);
                sb.AppendLine("E-Posta           : " + siparis.DeliveryAddress.Email);
                sb.AppendLine("Telefon           : " + siparis.DeliveryAddress.PhoneNumber);
            }
            sb.AppendLine();

            AdresEkle(sb, "📍 TESLİMAT ADRESİ", siparis.DeliveryAddress);
            AdresEkle(sb, "🧾 FATURA ADRESİ", siparis.InvoiceAddress);

            sb.AppendLine("🛒 SİPARİŞ İÇERİĞİ (ÜRÜNLER)");
            sb.AppendLine(new string('-', 50));
            if (siparis.Items != null)
            {
                foreach (HepsiburadaSiparisSatiri urun in siparis.Items)
                {
                    sb.AppendLine("Ürün Adı          : " + urun.ProductName);
                    sb.AppendLine("Adet              : " + urun.Quantity.ToString());
                    sb.AppendLine("Birim Fiyat       : " + urun.Price.ToString("N2") + " TL");
                    sb.AppendLine("Uygulanan İndirim : " + urun.Discount.ToString("N2") + " TL");
                    sb.AppendLine("SKU (Stok Kodu)   : " + urun.MerchantSku);
                    sb.AppendLine("Barkod            : " + urun.ProductBarcode);
                    sb.AppendLine("Paket No          : " + urun.PackageNumber);
                    sb.AppendLine("Kargo Barkodu     : " + urun.CargoBarcode);
                    sb.AppendLine("Ürün Durumu       : " + SiparisDurumunuTurkcelestir(urun.Status));
                    sb.AppendLine(new string('-', 30));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends one titled address block followed by a blank line; for a null address only the
        /// title, divider and blank line are written.
        /// </summary>
        private static void AdresEkle(StringBuilder sb, string baslik, HepsiburadaAdres adres)
        {
            sb.AppendLine(baslik);
            sb.AppendLine(new string('-', 50));
            if (adres != null)
            {
                sb.AppendLine("Alıcı Adı         : " + adres.Name);
                sb.AppendLine("Açık Adres        : " + adres.Address);
                sb.AppendLine("İl / İlçe         : " + adres.City + " / " + adres.District);
                sb.AppendLine("Semt / İlçe       : " + adres.Town);
                sb.AppendLine("Posta Kodu        : " + adres.PostalCode);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Dates are sent in invariant culture at minute precision, with the space escaped. Seconds
        /// are dropped, so a chunk end of 23:59:59 is sent as 23:59.
        /// </summary>
        private static string HepsiburadaApiTarihiOlustur(DateTime tarih)
        {
            return Uri.EscapeDataString(tarih.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// Carries the HTTP status code so callers can filter with exception filters. Only 404 and
        /// 405 are handled specially, and all other codes propagate.
        /// </summary>
        private sealed class HepsiburadaApiException : Exception
        {
            public int StatusCode { get; private set; }

            public HepsiburadaApiException(int statusCode, string message) : base(message)
            {
                StatusCode = statusCode;
            }
        }
    }

    /// <summary>
    /// Response of the store-list endpoint; the JsonProperty names bind the snake_case JSON fields.
    /// </summary>
    internal sealed class HepsiburadaMagazaResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("magazalar")]
        public List<HepsiburadaMagazaItem> Magazalar { get; set; }
    }

    /// <summary>
    /// Credentials and display name for one store. MerchantId and ApiSecret form the Basic
    /// authentication header, and MerchantId fills every URL template.
    /// </summary>
    public sealed class HepsiburadaMagazaItem
    {
        [JsonProperty("magaza_adi")]
        public string MagazaAdi { get; set; }

        [JsonProperty("magaza_id")]
        public string MerchantId { get; set; }

        [JsonProperty("servis_anahtari")]
        public string ApiSecret { get; set; }

        /// <summary>
        /// Used where a store is shown as text, with a fixed placeholder when the name is null.
        /// </summary>
        public override string ToString()
        {
            return MagazaAdi ?? "Bilinmeyen Mağaza";
        }
    }

    /// <summary>
    /// Unified order model produced by every fetch path and by merging. CargoTrackingUrlTemplate
    /// keeps the raw template, and CargoTrackingLink holds the resolved link, which is empty when
    /// it could not be built.
    /// </summary>
    public sealed class HepsiburadaSiparisItem
    {
        public string Id { get; set; }
        public string OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Status { get; set; }
        public string CargoCompany { get; set; }
        public string PackageNumber { get; set; }
        public string CargoBarcode { get; set; }
        public string CargoTrackingNumber { get; set; }
        public string CargoTrackingUrlTemplate { get; set; }
        public string CargoTrackingLink { get; set; }
        public HepsiburadaAdres DeliveryAddress { get; set; }
        public HepsiburadaAdres InvoiceAddress { get; set; }
        public bool Micro { get; set; }
        public bool Customized { get; set; }
        /// <summary>
        /// Filled from line totals when built, then either summed or maximised during merging;
        /// TotalDiscount below is computed from the items on each access.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public List<HepsiburadaSiparisSatiri> Items { get; set; }

        /// <summary>Satır indirimlerinin toplamı.</summary>
        public decimal TotalDiscount
        {
            get { return Items == null ? 0m : Items.Sum(x => x.Discount); }
        }
    }

    /// <summary>
    /// One item in the unified model. Price is a unit price, and Discount is the combined discount
    /// total for the line.
    /// </summary>
    public sealed class HepsiburadaSiparisSatiri
    {
        public string LineItemId { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        public string MerchantSku { get; set; }
        public string PackageNumber { get; set; }
        public string CargoBarcode { get; set; }
        public string ProductBarcode { get; set; }
        public string ProductImageUrlFormat { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Shared by API responses and display. AdresiDuzenle changes instances in place, so one
    /// address object can be filled in while another entry still holds a reference to it.
    /// </summary>
    public sealed class HepsiburadaAdres
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string AddressDetail { get; set; }
        public string District { get; set; }
        public string Town { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// Amount and currency pair from the API; Currency is never read here, so all amounts are
    /// summed and printed as TL.
    /// </summary>
    internal sealed class HepsiburadaTutarApi
    {
        public decimal Amount { get; set; }
        public string Currency { get; set; }
    }

    internal sealed class HepsiburadaIndirimApi
    {
        public HepsiburadaTutarApi TotalPrice { get; set; }
    }

    internal sealed class HepsiburadaKargoFirmasiApi
    {
        public string Name { get; set; }
        public string TrackingUrl { get; set; }
    }

    internal sealed class HepsiburadaFaturaApi
    {
        public HepsiburadaAdres Address { get; set; }
    }

    internal sealed class HepsiburadaMusteriApi
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// One line from the new-order list and from order detail items. Json.NET binds these
    /// properties by matching names case-insensitively, so no attributes are needed.
    /// </summary>
    internal sealed class HepsiburadaSiparisSatiriApi
    {
        public string Id { get; set; }
        public string OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Status { get; set; }
        public string CustomerName { get; set; }
        public HepsiburadaAdres ShippingAddress { get; set; }
        public HepsiburadaFaturaApi Invoice { get; set; }
        public string Barcode { get; set; }
        public string PackageNumber { get; set; }
        public string CargoCompany { get; set; }
        public HepsiburadaKargoFirmasiApi CargoCompanyModel { get; set; }
        public string TrackingInfoCode { get; set; }
        public string TrackingInfoUrl { get; set; }
        public bool IsMicroExport { get; set; }
        public bool IsCustomized { get; set; }
        public int Quantity { get; set; }
        public HepsiburadaTutarApi UnitPrice { get; set; }
        public HepsiburadaTutarApi TotalPrice { get; set; }
        public HepsiburadaIndirimApi HbDiscount { get; set; }
        public HepsiburadaIndirimApi MerchantDiscount { get; set; }
        public string ProductName { get; set; }
        public string AlternativeProductName { get; set; }
        public string MerchantSku { get; set; }
        public string ProductBarcode { get; set; }
        public string ProductImageUrlFormat { get; set; }
    }

    /// <summary>
    /// One line inside a package. Its price field is Price rather than UnitPrice, which is why
    /// separate total and discount helpers exist for package lines.
    /// </summary>
    internal sealed class HepsiburadaPaketSatiriApi
    {
        public string LineItemId { get; set; }
        public string OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public bool IsMicroExport { get; set; }
        public bool IsCustomized { get; set; }
        public int Quantity { get; set; }
        public HepsiburadaTutarApi Price { get; set; }
        public HepsiburadaTutarApi TotalPrice { get; set; }
        public HepsiburadaIndirimApi HbDiscount { get; set; }
        public HepsiburadaIndirimApi MerchantDiscount { get; set; }
        public string ProductName { get; set; }
        public string MerchantSku { get; set; }
        public string ProductBarcode { get; set; }
        public string ProductImageUrlFormat { get; set; }
    }

    /// <summary>
    /// One package from the package list. It carries the address and cargo data for all its lines,
    /// and its lines may belong to several orders.
    /// </summary>
    internal sealed class HepsiburadaPaketApi
    {
        public string Id { get; set; }
        public string PackageNumber { get; set; }
        public string Barcode { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string RecipientName { get; set; }
        public string ShippingAddressDetail { get; set; }
        public string ShippingDistrict { get; set; }
        public string ShippingTown { get; set; }
        public string ShippingCity { get; set; }
        public string CargoCompany { get; set; }
        public string TrackingInfoCode { get; set; }
        public string TrackingInfoUrl { get; set; }
        public string TrackingUrl { get; set; }
        public string CargoTrackingLink { get; set; }
        public List<HepsiburadaPaketSatiriApi> Items { get; set; }
    }

    /// <summary>
    /// Minimal record from the status summary endpoints. Only the order number is required, and the
    /// other fields fill gaps left by the detail call.
    /// </summary>
    internal sealed class HepsiburadaSiparisDurumOzetiApi
    {
        public string OrderNumber { get; set; }
        public string PackageNumber { get; set; }
        public string Barcode { get; set; }
    }

    /// <summary>
    /// Cargo data for one package, read from the package-number endpoint during enrichment.
    /// </summary>
    internal sealed class HepsiburadaPaketKargoBilgisiApi
    {
        public string PackageNumber { get; set; }
        public string Barcode { get; set; }
        public string CargoCompany { get; set; }
        public string TrackingInfoCode { get; set; }
        public string TrackingInfoUrl { get; set; }
    }

    internal sealed class HepsiburadaSevkiyatApi
    {
        public string PackageNumber { get; set; }
        public string Barcode { get; set; }
        public string CargoCompany { get; set; }
        public string TrackingInfoCode { get; set; }
        public string TrackingInfoUrl { get; set; }
        public string TrackingUrl { get; set; }
        public string CargoTrackingLink { get; set; }
    }

    /// <summary>
    /// Order detail response. The first shipment and the first item supply most fallbacks in
    /// SiparisDetayiniGetirAsync.
    /// </summary>
    internal sealed class HepsiburadaSiparisDetayApi
    {
        public string OrderId { get; set; }
        public string OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public HepsiburadaMusteriApi Customer { get; set; }
        public HepsiburadaAdres DeliveryAddress { get; set; }
        public HepsiburadaFaturaApi Invoice { get; set; }
        public List<HepsiburadaSevkiyatApi> Shipments { get; set; }
        public List<HepsiburadaSiparisSatiriApi> Items { get; set; }
    }
}
