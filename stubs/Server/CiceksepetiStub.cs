// Stands in for ÇiçekSepeti's seller API (apis.ciceksepeti.com/api/v1, called by
// src/Services/CiceksepetiApiClient.cs from the Ana_form ÇiçekSepeti files and src/SfCiceksepeti.cs).
// The x-api-key header must be a store's key (stores "magazalar.ciceksepeti"). Products are kept per
// key in "ciceksepeti.urunler", key "<api key>/<stockCode>"; product create and price-and-stock
// answer with a batch id whose status (collection "ciceksepeti.batchler") lists each item.
using System.Text.Json.Nodes;

namespace StandIn;

public static class CiceksepetiStub
{
    const string Host = "apis.ciceksepeti.com";
    const string Taban = "/api/v1";

    static string Satici(HttpContext c)
    {
        string k = c.Request.Headers["x-api-key"].ToString();
        return k != "" && Store.Of("magazalar.ciceksepeti").Values.Any(m => Vendor.S(m["api_key"]) == k) ? k : null;
    }

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    static decimal Sayi(JsonNode n) => decimal.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    static IResult Batch(string satici, JsonArray kalemler)
    {
        string id = Guid.NewGuid().ToString();
        Store.Put("ciceksepeti.batchler", id, new JsonObject { ["satici"] = satici, ["items"] = kalemler });
        return Results.Json(new JsonObject { ["batchId"] = id });
    }

    static JsonObject Kalem(string kod, string hata) => new JsonObject
    {
        ["data"] = new JsonObject { ["stockCode"] = kod }, ["status"] = hata == null ? "Success" : "Failed",
        ["failureReasons"] = hata == null ? new JsonArray() : new JsonArray(new JsonObject { ["message"] = hata })
    };

    public static void Map(WebApplication app)
    {
        // The category list is always empty; the real service returns its category tree.
        app.MapGet(Taban + "/Categories", (HttpContext c) =>
            Satici(c) == null ? Yetkisiz() : Results.Json(new JsonObject { ["categories"] = new JsonArray() })).RequireHost(Host);

        // {products:[{stockCode, productName, mainProductCode, stockInformationDetailDto{stockCode=qty, salePrice, listPrice}}]}
        app.MapPost(Taban + "/Products", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var kalemler = new JsonArray();
            foreach (var p in g["products"] as JsonArray ?? new JsonArray())
            {
                string kod = Vendor.S(p["stockCode"]);
                var d = p["stockInformationDetailDto"];
                string hata = kod == "" ? "stockCode zorunludur" : Vendor.S(p["productName"]) == "" ? "productName zorunludur"
                    : Sayi(d?["salePrice"]) <= 0 ? "salePrice geçersiz" : null;
                if (hata == null)
                    Store.Put("ciceksepeti.urunler", satici + "/" + kod, new JsonObject
                    {
                        ["stockCode"] = kod, ["productName"] = p["productName"]?.DeepClone(), ["mainProductCode"] = p["mainProductCode"]?.DeepClone(),
                        ["categoryId"] = p["categoryId"]?.DeepClone(), ["stockQuantity"] = d?["stockCode"]?.DeepClone(),
                        ["salesPrice"] = d?["salePrice"]?.DeepClone(), ["listPrice"] = d?["listPrice"]?.DeepClone(),
                        ["productStatusType"] = "YAYINDA", ["isActive"] = true
                    });
                kalemler.Add(Kalem(kod, hata));
            }
            return Batch(satici, kalemler);
        }).RequireHost(Host);

        // {items:[{stockCode, stockQuantity?, salesPrice?, listPrice?}]}
        app.MapPut(Taban + "/Products/price-and-stock", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var kalemler = new JsonArray();
            foreach (var i in g["items"] as JsonArray ?? new JsonArray())
            {
                string kod = Vendor.S(i["stockCode"]);
                var u = Store.Get("ciceksepeti.urunler", satici + "/" + kod);
                if (u != null)
                    foreach (var a in new[] { "stockQuantity", "salesPrice", "listPrice" })
                        if (i[a] != null) u[a] = i[a].DeepClone();
                kalemler.Add(Kalem(kod, u == null ? "Ürün bulunamadı" : null));
            }
            return Batch(satici, kalemler);
        }).RequireHost(Host);

        app.MapGet(Taban + "/Products/batch-status/{id}", (HttpContext c, string id) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var b = Store.Get("ciceksepeti.batchler", id);
            if (b == null || Vendor.S(b["satici"]) != satici) return Results.Json(new JsonObject { ["message"] = "Batch bulunamadı" }, statusCode: 404);
            return Results.Json(new JsonObject { ["batchId"] = id, ["itemCount"] = b["items"].AsArray().Count, ["items"] = b["items"].DeepClone() });
        }).RequireHost(Host);

        app.MapGet(Taban + "/Products", (HttpContext c, int? page, int? pageSize, string stockCode) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var liste = Store.Of("ciceksepeti.urunler").Where(u => u.Key.StartsWith(satici + "/")).OrderBy(u => u.Key).Select(u => u.Value)
                .Where(u => string.IsNullOrEmpty(stockCode) || Vendor.S(u["stockCode"]) == stockCode).ToList();
            int n = Math.Clamp(pageSize ?? 60, 1, 60), p = Math.Max(1, page ?? 1);
            return Results.Json(new JsonObject
            {
                ["totalCount"] = liste.Count, ["products"] = new JsonArray(liste.Skip((p - 1) * n).Take(n).Select(u => u.DeepClone()).ToArray())
            });
        }).RequireHost(Host);
    }
}
