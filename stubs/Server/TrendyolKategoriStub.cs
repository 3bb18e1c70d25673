// Stands in for Trendyol's catalogue endpoints the matching windows read (apigw.trendyol.com):
// the category tree (/integration/product/product-categories), a category's attributes
// (/categories/{id}/attributes), an attribute's values page by page (/attributes/{aid}/values)
// and the brand search by name (/brands/by-name). Seeded from stubs/data/trendyol_kategori.json:
// collections trendyol_kategoriler {id,name,parentId}, trendyol_ozellikler {id,name,degerler|serbest},
// trendyol_kategori_ozellikleri {ozellikler:[{id,required,varianter,slicer}]}, trendyol_markalar {id,name}.
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// Each request reads the seeded collections afresh, and no endpoint here checks credentials. Dugum
/// rebuilds the category tree recursively from parentId links, and the roots are categories whose
/// parentId is missing or 0. L parses ids and gives 0 for anything it cannot parse. Attribute
/// values are paged in the stored order, with size at least 1 (default 1000) and page at least 0.
/// </summary>
public static class TrendyolKategoriStub
{
    const string Host = "apigw.trendyol.com";

    static long L(JsonNode n) => long.TryParse(n?.ToString(), out long v) ? v : 0;

    static JsonObject Dugum(JsonObject k, List<JsonObject> hepsi)
    {
        var cocuklar = hepsi.Where(x => L(x["parentId"]) == L(k["id"])).OrderBy(x => L(x["id"])).Select(x => (JsonNode)Dugum(x, hepsi)).ToArray();
        return new JsonObject { ["id"] = L(k["id"]), ["name"] = Vendor.S(k["name"]), ["parentId"] = L(k["parentId"]) == 0 ? null : L(k["parentId"]), ["subCategories"] = new JsonArray(cocuklar) };
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/integration/product/product-categories", () =>
        {
            var hepsi = Store.Of("trendyol_kategoriler").Values.OfType<JsonObject>().ToList();
            return Results.Json(new JsonObject { ["categories"] = new JsonArray(hepsi.Where(x => L(x["parentId"]) == 0).OrderBy(x => L(x["id"])).Select(x => (JsonNode)Dugum(x, hepsi)).ToArray()) });
        }).RequireHost(Host);

        app.MapGet("/integration/product/categories/{id}/attributes", (long id) =>
        {
            var kategori = Store.Get("trendyol_kategoriler", id.ToString());
            var tanim = Store.Get("trendyol_kategori_ozellikleri", id.ToString());
            if (kategori == null) return Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "Kategori bulunamadı" }) }, statusCode: 404);
            var liste = (tanim?["ozellikler"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o =>
            {
                var oz = Store.Get("trendyol_ozellikler", Vendor.S(o["id"]));
                return (JsonNode)new JsonObject
                {
                    ["allowCustom"] = oz?["serbest"]?.GetValue<bool>() == true,
                    ["attribute"] = new JsonObject { ["id"] = L(o["id"]), ["name"] = Vendor.S(oz?["name"]) },
                    ["required"] = o["required"]?.GetValue<bool>() == true,
                    ["varianter"] = o["varianter"]?.GetValue<bool>() == true,
                    ["slicer"] = o["slicer"]?.GetValue<bool>() == true,
                    ["allowMultipleAttributeValues"] = false
                };
            }).ToArray();
            return Results.Json(new JsonObject { ["id"] = id, ["name"] = Vendor.S(kategori["name"]), ["displayName"] = Vendor.S(kategori["name"]), ["categoryAttributes"] = new JsonArray(liste) });
        }).RequireHost(Host);

        app.MapGet("/integration/product/categories/{id}/attributes/{aid}/values", (long id, long aid, int? page, int? size) =>
        {
            var degerler = (Store.Get("trendyol_ozellikler", aid.ToString())?["degerler"] as JsonObject ?? new JsonObject()).ToList();
            int s = Math.Max(1, size ?? 1000), p = Math.Max(0, page ?? 0);
            var sayfa = degerler.Skip(p * s).Take(s).Select(d => (JsonNode)new JsonObject { ["attributeValueId"] = long.Parse(d.Key), ["attributeValue"] = Vendor.S(d.Value) }).ToArray();
            return Results.Json(new JsonObject { ["content"] = new JsonArray(sayfa), ["page"] = p, ["size"] = s, ["totalElements"] = degerler.Count, ["totalPages"] = Math.Max(1, (degerler.Count + s - 1) / s) });
        }).RequireHost(Host);

        app.MapGet("/integration/product/brands/by-name", (string name) =>
        {
            string ara = (name ?? "").Trim();
            var liste = Store.Of("trendyol_markalar").Values.OfType<JsonObject>()
                .Where(m => Vendor.S(m["name"]).Contains(ara, StringComparison.CurrentCultureIgnoreCase))
                .Select(m => (JsonNode)new JsonObject { ["id"] = L(m["id"]), ["name"] = Vendor.S(m["name"]) }).ToArray();
            return Results.Json(new JsonArray(liste));
        }).RequireHost(Host);
    }
}
