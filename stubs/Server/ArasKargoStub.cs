// Stands in for Aras Kargo's SOAP services: the shipment service (customerws.araskargo.com.tr/arascargoservice.asmx,
// src/ArasKargoServis/ServiceSoapClient.cs: SetOrder keeps the orders per user in collection "araskargo.siparisler",
// key "<user>/<integration code>"; GetOrder / GetOrderWithIntegrationCode read them back) and the query service
// (customerservices.araskargo.com.tr/.../ArasCargoIntegrationService.svc, src/ArasCargoIntegrationService:
// GetQueryJSON / GetQueryXML answer the kept order of the IntegrationCode in queryInfo).
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

public static class ArasKargoStub
{
    static readonly XNamespace Tns = "http://tempuri.org/", S = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly string[] Alanlar = { "IntegrationCode", "TradingWaybillNumber", "InvoiceNumber", "ReceiverName", "ReceiverAddress",
        "ReceiverPhone1", "ReceiverCityName", "ReceiverTownName", "PieceCount" };

    static IResult Zarf(XElement govde) => Results.Text(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S),
        new XElement(S + "Body", govde)).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");

    static string D(XElement e, string ad) => e.Descendants().FirstOrDefault(x => x.Name.LocalName == ad)?.Value;

    static XElement Siparis(JsonNode s) => new XElement(Tns + "Order", Alanlar.Select(a => new XElement(Tns + a, s[a]?.ToString())));

    static async Task<XElement> Istek(HttpRequest r) =>
        XDocument.Parse(await Store.Body(r)).Descendants(S + "Body").Elements().First();

    // The operation is the SOAPAction's last part; the reply wrapper mirrors the request's element name.
    static string Islem(HttpRequest r, XElement istek) =>
        r.Headers["SOAPAction"].ToString().Trim('"').Split('/').LastOrDefault(p => p != "") ?? istek.Name.LocalName;

    public static void Map(WebApplication app)
    {
        app.MapPost("/arascargoservice.asmx", async (HttpContext c) =>
        {
            var istek = await Istek(c.Request);
            // Only userName is read from the request and no credentials are checked, so any user
            // name gets its own set of orders; the real service rejects wrong credentials.
            string islem = Islem(c.Request, istek), ad = istek.Name.LocalName, kullanici = D(istek, "userName") ?? "";
            var cevap = new XElement(Tns + (ad + "Response"));
            var sonuc = new XElement(Tns + (ad + "Result"));
            cevap.Add(sonuc);
            var siparisler = Store.Of("araskargo.siparisler").Where(x => x.Key.StartsWith(kullanici + "/")).Select(x => x.Value);
            switch (islem)
            {
                case "SetOrder":
                    foreach (var o in istek.Descendants(Tns + "Order"))
                    {
                        string kod = D(o, "IntegrationCode") ?? "";
                        var kayit = new JsonObject { ["tarih"] = DateTime.Today.ToString("dd.MM.yyyy") };
                        foreach (var a in Alanlar) kayit[a] = D(o, a);
                        bool tamam = kod != "" && !string.IsNullOrWhiteSpace(D(o, "ReceiverName"));
                        if (tamam) Store.Put("araskargo.siparisler", kullanici + "/" + kod, kayit);
                        sonuc.Add(new XElement(Tns + "OrderResultInfo", new XElement(Tns + "ResultCode", tamam ? "0" : "1"),
                            new XElement(Tns + "ResultMessage", tamam ? "Başarılı" : "Entegrasyon kodu ve alıcı adı zorunludur."),
                            new XElement(Tns + "InvoiceKey", kod)));
                    }
                    break;
                case "GetOrderWithIntegrationCode":
                    foreach (var s in siparisler.Where(s => s["IntegrationCode"]?.ToString() == D(istek, "integrationCode"))) sonuc.Add(Siparis(s));
                    break;
                case "GetOrder":
                    foreach (var s in siparisler.Where(s => s["tarih"]?.ToString() == D(istek, "Date"))) sonuc.Add(Siparis(s));
                    break;
                default:
                    return Results.Text("<s:Envelope xmlns:s=\"" + S + "\"><s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring>stand-in: no such operation "
                        + islem + "</faultstring></s:Fault></s:Body></s:Envelope>", "text/xml; charset=utf-8", statusCode: 500);
            }
            return Zarf(cevap);
        }).RequireHost("customerws.araskargo.com.tr");

        app.MapPost("/ArasCargoCustomerIntegrationService/ArasCargoIntegrationService.svc", async (HttpContext c) =>
        {
            var istek = await Istek(c.Request);
            string islem = Islem(c.Request, istek), ad = istek.Name.LocalName;
            // Only UserName is taken from loginInfo and nothing else in it is checked, unlike the
            // real service, which validates the login.
            string kullanici = D(XElement.Parse(D(istek, "loginInfo") ?? "<x/>"), "UserName") ?? "";
            string kod = D(XElement.Parse(D(istek, "queryInfo") ?? "<x/>"), "IntegrationCode") ?? "";
            var s = Store.Get("araskargo.siparisler", kullanici + "/" + kod);
            string metin = islem == "GetQueryXML"
                ? new XElement("QueryResult", s == null ? null : new XElement("Cargo", Alanlar.Select(a => new XElement(a, s[a]?.ToString())))).ToString()
                : new JsonObject { ["QueryResult"] = new JsonObject { ["Cargo"] = s?.DeepClone() } }.ToJsonString();
            return Zarf(new XElement(Tns + (ad + "Response"), new XElement(Tns + (ad + "Result"), metin)));
        }).RequireHost("customerservices.araskargo.com.tr");
    }
}
