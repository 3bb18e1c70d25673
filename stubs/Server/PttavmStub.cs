// Stands in for PttAVM's SOAP service (ws.pttavm.com/service.svc, src/PttavmService/ServiceClient.cs,
// called by src/PttavmUrunGonder.cs): stock/price and product updates are kept per user (collection
// "pttavm.urunler", key "<user>/<barcode>") and answered with a tracking id whose result (collection
// "pttavm.takip") lists what was processed; barcode checks and the listing read what was kept.
// The user comes by HTTP Basic, checked against PttAVM's own seller accounts ("pttavm.saticilar",
// key = user name, seeded from stubs/data/pttavm_saticilar.json), apart from the vendor's store list.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

/// <summary>
/// Answers every SOAP operation through one POST handler on ws.pttavm.com. A request without a
/// Basic header gets a 401 challenge. Otherwise the body is parsed, the operation is taken from the
/// local name of the first element inside Body, and the user is checked before the switch runs.
/// Replies are wrapped by Cevap into an envelope whose result element is renamed to the operation
/// name plus Result, with members sorted by Nesne. A wrong password or an unknown operation gets a
/// SOAP fault with status 500. Update operations write into the shared Store, so later barcode
/// checks, listings and tracking reads see them.
/// </summary>
public static class PttavmStub
{
    static readonly XNamespace Tns = "http://tempuri.org/", A = "http://schemas.datacontract.org/2004/07/ePttAVMService",
        I = "http://www.w3.org/2001/XMLSchema-instance";

    static string Kullanici(HttpContext c)
    {
        var p = Encoding.UTF8.GetString(Convert.FromBase64String(c.Request.Headers.Authorization.ToString()[6..])).Split(':', 2);
        string ad = p[0], sifre = p.Length > 1 ? p[1] : "";
        bool gecerli = Store.Get("pttavm.saticilar", ad)?["sifre"]?.ToString() == sifre;
        return gecerli ? ad : null;
    }

    // The supplier number PttAVM gives the user (stable per user name).
    static int TedarikciId(string kullanici) => 10000 + kullanici.Aggregate(0, (h, ch) => (h * 31 + ch) % 89999);

    static XElement Uye(string ad, object deger) => deger == null
        ? new XElement(A + ad, new XAttribute(I + "nil", true)) : new XElement(A + ad, deger is bool b ? (b ? "true" : "false") : deger);

    // Data members in the order the DataContractSerializer reads them (ordinal by name).
    static XElement Nesne(XName ad, params (string, object)[] uyeler) =>
        new XElement(ad, uyeler.OrderBy(u => u.Item1, StringComparer.Ordinal).Select(u => u.Item2 is XElement x ? x : Uye(u.Item1, u.Item2)));

    static XElement Detay(XName ad, string kullanici, JsonNode u) => Nesne(ad, ("Aktif", true), ("Barkod", u["barkod"]?.ToString()),
        ("KDVli", u["fiyat"]?.ToString() ?? "0"), ("Miktar", u["miktar"]?.ToString() ?? "0"), ("ShopId", TedarikciId(kullanici)),
        ("UrunAdi", u["ad"]?.ToString()));

    static IResult Cevap(string islem, XElement sonuc)
    {
        sonuc.Name = Tns + (islem + "Result");
        var govde = new XElement(Tns + (islem + "Response"), sonuc);
        XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
        var zarf = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute(XNamespace.Xmlns + "a", A),
            new XAttribute(XNamespace.Xmlns + "i", I), new XElement(s + "Body", govde));
        return Results.Text(zarf.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
    }

    static IResult Hata(string mesaj) => Results.Text(
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring>"
        + System.Security.SecurityElement.Escape(mesaj) + "</faultstring></s:Fault></s:Body></s:Envelope>", "text/xml; charset=utf-8", statusCode: 500);

    static string D(XElement e, string ad) => e.Elements().FirstOrDefault(x => x.Name.LocalName == ad && x.Attribute(I + "nil") == null)?.Value;

    public static void Map(WebApplication app)
    {
        app.MapPost("/service.svc", async (HttpContext c) =>
        {
            // HTTP Basic: a request without credentials gets the challenge, as from the service.
            if (!c.Request.Headers.Authorization.ToString().StartsWith("Basic "))
            {
                c.Response.Headers.WWWAuthenticate = "Basic realm=\"ws.pttavm.com\"";
                return Results.StatusCode(401);
            }
            var belge = XDocument.Parse(await Store.Body(c.Request));
            var istek = belge.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            string islem = istek.Name.LocalName, kullanici = Kullanici(c);
            if (kullanici == null) return Hata("Kullanıcı adı veya şifre hatalı.");
            var urunler = Store.Of("pttavm.urunler");
            JsonNode Urun(string barkod) => Store.Get("pttavm.urunler", kullanici + "/" + barkod);
            var dizi = new XElement("x");
            switch (islem)
            {
                case "KullaniciTedarikciBilgisiGetir":
                    return Cevap(islem, Nesne("x", ("TedarikciAdi", kullanici), ("TedarikciId", TedarikciId(kullanici))));
                case "BarkodKontrol":
                    var u = Urun(D(istek, "barkod"));
                    return Cevap(islem, u == null ? new XElement("x", new XAttribute(I + "nil", true)) : Detay("x", kullanici, u));
                case "BarkodKontrolBulk":
                    foreach (var b in istek.Descendants().Where(e => e.Name.LocalName == "string").Select(e => e.Value))
                        if (Urun(b) is JsonNode ub) dizi.Add(Detay(A + "StokKontrolDetay", kullanici, ub));
                    return Cevap(islem, dizi);
                case "StokKontrolListesi":
                    int sayfa = int.TryParse(D(istek, "SearchPage"), out var s) ? s : 0;
                    foreach (var (_, ul) in urunler.Where(x => x.Key.StartsWith(kullanici + "/")).OrderBy(x => x.Key).Skip(sayfa * 100).Take(100))
                        dizi.Add(Detay(A + "StokKontrolDetay", kullanici, ul));
                    return Cevap(islem, dizi);
                case "UpdateProductsStockPrice":
                case "UpdateProductsV3":
                    var islenen = new JsonArray();
                    foreach (var p in istek.Descendants().Where(e => e.Name.LocalName is "ProductStockPriceRequest" or "ProductV3Request"))
                    {
                        string barkod = D(p, "Barcode");
                        if (string.IsNullOrWhiteSpace(barkod)) continue;
                        var kayit = (Urun(barkod) ?? new JsonObject { ["barkod"] = barkod }).AsObject();
                        if (D(p, "Quantity") is string q) kayit["miktar"] = q;
                        if ((D(p, "PriceWithVAT") ?? D(p, "PriceWithVat")) is string f) kayit["fiyat"] = f;
                        if (D(p, "Name") is string n) kayit["ad"] = n;
                        Store.Put("pttavm.urunler", kullanici + "/" + barkod, kayit);
                        islenen.Add(barkod);
                    }
                    string takip = Guid.NewGuid().ToString("N");
                    Store.Put("pttavm.takip", takip, new JsonObject { ["kullanici"] = kullanici, ["barkodlar"] = islenen });
                    return Cevap(islem, Nesne("x", ("CountOfProductsToBeProcessed", islenen.Count), ("Message", islenen.Count > 0 ? null : "İşlenecek ürün yok."),
                        ("Success", islenen.Count > 0), ("TrackingId", takip)));
                case "GetProductsTrackingResult":
                    var t = Store.Get("pttavm.takip", D(istek, "trackingId") ?? "");
                    if (t == null || t["kullanici"]?.ToString() != kullanici) return Cevap(islem, Nesne("x", ("Status", "NotFound")));
                    var bilgiler = new XElement(A + "ProductBasedInfos", t["barkodlar"]!.AsArray().Select(b =>
                        Nesne(A + "ProductBasedInfo", ("Barcode", b!.ToString()), ("Status", "Completed"))));
                    int adet = t["barkodlar"]!.AsArray().Count;
                    return Cevap(islem, Nesne("x", ("Status", "Completed"), ("ProductsSubTrackingResult", Nesne(A + "ProductsSubTrackingResult",
                        ("CountOfCancelledProducts", 0), ("CountOfCompletedProducts", adet), ("CountOfInProgressProducts", 0),
                        ("CountOfTotalProducts", adet), ("CountOfWaitingProducts", 0), ("ProductBasedInfos", bilgiler)))));
            }
            return Hata("stand-in: no such operation " + islem);
        }).RequireHost("ws.pttavm.com");
    }
}
