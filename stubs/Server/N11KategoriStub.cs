// Stands in for N11's category endpoints (api.n11.com/cdn): the category tree (/cdn/categories) and a
// category's attributes with their values (/cdn/category/{id}/attribute), read by the product-based
// category matching window, its N11 matching centre and the N11 category fetch; and the SOAP catalogue
// search (SearchCatalogRequest on /ws/CatalogService.wsdl and /ws/catalogService/): by barcode (uscs) or
// by title words (productTitles, optionally within categoryId), over N11's catalogue (n11_katalog) and the
// products sellers have listed (n11.urunler). Seeded from stubs/data/n11_kategori.json: collections
// n11_kategoriler {id,name,parentId}, n11_ozellikler {id,name,degerler|serbest}, n11_kategori_ozellikleri
// {ozellikler:[{id,zorunlu,varyant,slicer}]}, n11_katalog {catalogId,productTitle,categoryId,usc,brandName}.
using System.Security;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

public static class N11KategoriStub
{
    const string Host = "api.n11.com";

    static long L(JsonNode n) => long.TryParse(n?.ToString(), out long v) ? v : 0;

    static bool B(JsonNode n) => n?.GetValue<bool>() == true;

    static JsonObject Dugum(JsonObject k, List<JsonObject> hepsi) => new JsonObject
    {
        ["id"] = L(k["id"]), ["name"] = Vendor.S(k["name"]),
        ["subCategories"] = new JsonArray(hepsi.Where(x => L(x["parentId"]) == L(k["id"])).OrderBy(x => L(x["id"])).Select(x => (JsonNode)Dugum(x, hepsi)).ToArray())
    };

    static IEnumerable<string> Kelimeler(string s) => (s ?? "").ToLowerInvariant().Split(new[] { ' ', '\'', '-', ',' }, StringSplitOptions.RemoveEmptyEntries).Where(k => k.Length >= 3);

    /// <summary>SearchCatalogRequest: products whose barcode is the one asked, or that share a title word (in the category, if given).</summary>
    static async Task<IResult> KatalogAra(HttpContext c)
    {
        XElement istek;
        try { istek = XDocument.Parse(await Store.Body(c.Request)).Descendants().First(e => e.Name.LocalName == "SearchCatalogRequest"); }
        catch { return Results.Content("<?xml version=\"1.0\"?><Envelope><Body><Fault><faultstring>Geçersiz istek</faultstring></Fault></Body></Envelope>", "text/xml"); }
        string D(string ad) => istek.Descendants().FirstOrDefault(e => e.Name.LocalName == ad)?.Value.Trim() ?? "";
        string usc = D("uscs"), baslik = D("productTitles");
        long kategori = L(D("categoryId"));
        var adaylar = Store.Of("n11_katalog").Values.OfType<JsonObject>()
            .Concat(Store.Of("n11.urunler").Values.OfType<JsonObject>().Select(u => new JsonObject
            {
                ["catalogId"] = u["n11ProductId"]?.DeepClone(), ["productTitle"] = Vendor.S(u["title"]), ["categoryId"] = u["categoryId"]?.DeepClone(), ["usc"] = Vendor.S(u["barcode"])
            }));
        var bulunan = adaylar.Where(k => usc != "" ? Vendor.S(k["usc"]) == usc
                : Kelimeler(baslik).Intersect(Kelimeler(Vendor.S(k["productTitle"]))).Any() && (kategori <= 0 || L(k["categoryId"]) == kategori)).ToList();
        var xml = string.Concat(bulunan.Select(k => "<product><catalogId>" + L(k["catalogId"]) + "</catalogId><productTitle>" + SecurityElement.Escape(Vendor.S(k["productTitle"]))
            + "</productTitle><categoryId>" + L(k["categoryId"]) + "</categoryId><categoryName>" + SecurityElement.Escape(Vendor.S(Store.Get("n11_kategoriler", Vendor.S(k["categoryId"]))?["name"]))
            + "</categoryName><usc>" + SecurityElement.Escape(Vendor.S(k["usc"])) + "</usc></product>"));
        return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><ns3:SearchCatalogResponse xmlns:ns3=\"http://www.n11.com/ws/schemas\"><result><status>success</status></result><products>"
            + xml + "</products><pagingData><currentPage>0</currentPage><totalCount>" + bulunan.Count + "</totalCount></pagingData></ns3:SearchCatalogResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>", "text/xml");
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/ws/CatalogService.wsdl", async (HttpContext c) => { return await KatalogAra(c); }).RequireHost(Host);
        app.MapPost("/ws/catalogService/", async (HttpContext c) => { return await KatalogAra(c); }).RequireHost(Host);

        app.MapGet("/cdn/categories", () =>
        {
            var hepsi = Store.Of("n11_kategoriler").Values.OfType<JsonObject>().ToList();
            return Results.Json(new JsonObject { ["categories"] = new JsonArray(hepsi.Where(x => L(x["parentId"]) == 0).OrderBy(x => L(x["id"])).Select(x => (JsonNode)Dugum(x, hepsi)).ToArray()) });
        }).RequireHost(Host);

        app.MapGet("/cdn/category/{id}/attribute", (long id) =>
        {
            var kategori = Store.Get("n11_kategoriler", id.ToString());
            if (kategori == null) return Results.Json(new JsonObject { ["message"] = "Kategori bulunamadı." }, statusCode: 404);
            int sira = 0;
            var liste = (Store.Get("n11_kategori_ozellikleri", id.ToString())?["ozellikler"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o =>
            {
                var oz = Store.Get("n11_ozellikler", Vendor.S(o["id"]));
                return (JsonNode)new JsonObject
                {
                    ["attributeId"] = L(o["id"]), ["attributeName"] = Vendor.S(oz?["name"]),
                    ["isMandatory"] = B(o["zorunlu"]), ["isVariant"] = B(o["varyant"]), ["isSlicer"] = B(o["slicer"]),
                    ["isCustomValue"] = B(oz?["serbest"]), ["attributeOrder"] = ++sira,
                    ["attributeValues"] = new JsonArray((oz?["degerler"] as JsonObject ?? new JsonObject()).Select(d => (JsonNode)new JsonObject { ["id"] = long.Parse(d.Key), ["value"] = Vendor.S(d.Value) }).ToArray())
                };
            }).ToArray();
            return Results.Json(new JsonObject { ["id"] = id, ["name"] = Vendor.S(kategori["name"]), ["categoryAttributes"] = new JsonArray(liste) });
        }).RequireHost(Host);
    }
}
