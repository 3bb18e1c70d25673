// Stands in for N11's SOAP ProductService question operations (POST api.n11.com/ws/productService/,
// called by src/Services/N11SoruKaynagi.cs): GetProductQuestionListRequest (the store's questions by
// status), GetProductQuestionDetailRequest and SaveProductAnswerRequest (the answer is kept and the
// question leaves OPEN). auth appKey/appSecret must be a store's in "magazalar.n11". Questions live in
// "n11.sorular" (key "<appKey>/<id>", seeded from stubs/data/sorular.json; "yasSaat" sets questionDate).
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

public static class N11SoruStub
{
    const string Kol = "n11.sorular";

    static XElement Soru(JsonObject q) => new XElement("productQuestion",
        new[] { "id", "question", "questionSubject", "productId", "productTitle", "fullName", "questionDate", "status", "answer" }
            .Where(a => q[a] != null).Select(a => new XElement(a, Vendor.S(q[a]))));

    public static void Map(WebApplication app)
    {
        TrendyolSoruStub.Tarihle(Kol, "questionDate", t => t.ToString("yyyy-MM-dd HH:mm:ss"));

        app.MapPost("/ws/productService/", async (HttpContext c) =>
        {
            var belge = XDocument.Parse(await Store.Body(c.Request));
            string D(string ad) => belge.Descendants().FirstOrDefault(e => e.Name.LocalName == ad)?.Value ?? "";
            var istek = belge.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            XNamespace ns = "http://www.n11.com/ws/schemas", s = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement Sonuc(string durum, string hata = null) => new XElement("result", new XElement("status", durum), hata == null ? null : new XElement("errorMessage", hata));
            string key = D("appKey");
            bool gecerli = Store.Of("magazalar.n11").Values.Any(m => Vendor.S(m["app_key"]) == key && Vendor.S(m["app_secret"]) == D("appSecret"));
            var sorular = Store.Of(Kol).Values.OfType<JsonObject>().Where(q => Vendor.S(q["satici"]) == key).ToList();
            var q1 = sorular.FirstOrDefault(q => Vendor.S(q["id"]) == D("productQuestionId"));
            var icerik = new List<XElement>();
            if (!gecerli) icerik.Add(Sonuc("failure", "Yetkisiz erişim"));
            else switch (istek.Name.LocalName)
            {
                case "GetProductQuestionListRequest":
                {
                    string durum = D("status");
                    int sayfa = int.TryParse(D("currentPage"), out int p) ? p : 0, boy = int.TryParse(D("pageSize"), out int b) ? Math.Max(1, b) : 50;
                    var liste = sorular.Where(q => durum == "" || Vendor.S(q["status"]) == durum).OrderBy(q => Vendor.S(q["id"])).ToList();
                    icerik.Add(Sonuc("success"));
                    icerik.Add(new XElement("productQuestions", liste.Skip(sayfa * boy).Take(boy).Select(Soru)));
                    icerik.Add(new XElement("pagingData", new XElement("currentPage", sayfa), new XElement("pageSize", boy),
                        new XElement("totalCount", liste.Count), new XElement("pageCount", (liste.Count + boy - 1) / boy)));
                    break;
                }
                case "GetProductQuestionDetailRequest":
                    icerik.Add(q1 == null ? Sonuc("failure", "Soru bulunamadı") : Sonuc("success"));
                    if (q1 != null) icerik.Add(Soru(q1));
                    break;
                case "SaveProductAnswerRequest":
                    if (q1 == null) icerik.Add(Sonuc("failure", "Soru bulunamadı"));
                    else if (Vendor.S(q1["status"]) != "OPEN") icerik.Add(Sonuc("failure", "Soru cevap beklemiyor"));
                    else { q1["answer"] = D("answer"); q1["status"] = "ANSWERED"; icerik.Add(Sonuc("success")); }
                    break;
                default:
                    icerik.Add(Sonuc("failure", "stand-in: no such operation"));
                    break;
            }
            var zarf = new XElement(s + "Envelope", new XElement(s + "Body", new XElement(ns + istek.Name.LocalName.Replace("Request", "Response"), icerik)));
            return Results.Text(zarf.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        }).RequireHost("api.n11.com");
    }
}
