// Stands in for N11's category endpoints (api.n11.com/cdn): the category tree (/cdn/categories) and a
// category's attributes with their values (/cdn/category/{id}/attribute), read by the product-based
// category matching window, its N11 matching centre and the N11 category fetch. Seeded from
// stubs/data/n11_kategori.json: collections n11_kategoriler {id,name,parentId}, n11_ozellikler
// {id,name,degerler|serbest}, n11_kategori_ozellikleri {ozellikler:[{id,zorunlu,varyant,slicer}]}.
using System.Text.Json.Nodes;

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

    public static void Map(WebApplication app)
    {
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
