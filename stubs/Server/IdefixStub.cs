// Stands in for İdefix's merchant API (merchantapi.idefix.com, called by src/Services/IdefixApiClient.cs
// and src/IdefixOtomatikStokVeFiyatGuncelleme.cs). X-API-KEY is base64("key:secret") of a store
// (stores "magazalar.idefix") and the vendor id in the path is that store's magaza_id.
// pool/create puts products in the pool ("idefix.havuz", key "<vendor>/<barcode>") waiting for the
// vendor's approval of the catalogue match; approve-item moves them to the inventory
// ("idefix.envanter"), decline-item drops them; fast-listing puts items straight in the inventory;
// inventory-upload changes stock/price of inventory items. Each write answers with a batch id
// whose result ("idefix.batchler") lists every item.
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class IdefixStub
{
    const string Host = "merchantapi.idefix.com";

    // The vendor id the key belongs to, or null.
    static string Satici(HttpContext c)
    {
        try
        {
            var p = Encoding.UTF8.GetString(Convert.FromBase64String(c.Request.Headers["X-API-KEY"].ToString())).Split(':', 2);
            var m = Store.Of("magazalar.idefix").Values.FirstOrDefault(x => Vendor.S(x["api_key"]) == p[0] && Vendor.S(x["api_secret_key"]) == p[1]);
            return m == null ? null : Vendor.S(m["magaza_id"]);
        }
        catch { return null; }
    }

    static bool Yetkili(HttpContext c, string vendor) => Satici(c) is string s && s == vendor;

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    static decimal Sayi(JsonNode n) => decimal.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    static IResult Batch(string vendor, JsonArray kalemler)
    {
        string id = Guid.NewGuid().ToString();
        Store.Put("idefix.batchler", id, new JsonObject { ["vendor"] = vendor, ["status"] = "COMPLETED", ["items"] = kalemler });
        return Results.Json(new JsonObject { ["batchRequestId"] = id });
    }

    static JsonObject Kalem(string barkod, string hata) => new JsonObject
    {
        ["barcode"] = barkod, ["status"] = hata == null ? "SUCCESS" : "FAILED",
        ["failureReasons"] = hata == null ? new JsonArray() : new JsonArray(hata)
    };

    static IEnumerable<JsonNode> Kayitlar(string koleksiyon, string vendor) =>
        Store.Of(koleksiyon).Where(u => u.Key.StartsWith(vendor + "/")).OrderBy(u => u.Key).Select(u => u.Value);

    static JsonObject Envanter(JsonNode u) => new JsonObject
    {
        ["barcode"] = u["barcode"]?.DeepClone(), ["title"] = u["title"]?.DeepClone(), ["vendorStockCode"] = u["vendorStockCode"]?.DeepClone(),
        ["inventoryQuantity"] = u["inventoryQuantity"]?.DeepClone(), ["price"] = u["price"]?.DeepClone(), ["comparePrice"] = u["comparePrice"]?.DeepClone()
    };

    // approve-item / decline-item: {items:[{barcode}]}
    static async Task<IResult> Karar(HttpContext c, string vendor, bool onay)
    {
        if (!Yetkili(c, vendor)) return Yetkisiz();
        var g = JsonNode.Parse(await Store.Body(c.Request));
        var kalemler = new JsonArray();
        foreach (var i in g["items"] as JsonArray ?? new JsonArray())
        {
            string barkod = Vendor.S(i["barcode"]), anahtar = vendor + "/" + barkod;
            var u = Store.Get("idefix.havuz", anahtar);
            if (u != null)
            {
                Store.Remove("idefix.havuz", anahtar);
                if (onay) Store.Put("idefix.envanter", anahtar, Envanter(u));
            }
            kalemler.Add(Kalem(barkod, u == null ? "Ürün havuzda bulunamadı" : null));
        }
        return Batch(vendor, kalemler);
    }

    public static void Map(WebApplication app)
    {
        // This stub always answers an empty category list, whatever the caller asks, unlike
        // İdefix, which returns its category tree.
        app.MapGet("/pim/product-category", (HttpContext c) => Satici(c) == null ? Yetkisiz() : Results.Json(new JsonArray())).RequireHost(Host);

        // {products:[{barcode, title, brandId, categoryId, inventoryQuantity, price, comparePrice, images, ...}]}
        app.MapPost("/pim/pool/{vendor}/create", async (HttpContext c, string vendor) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var kalemler = new JsonArray();
            foreach (var p in g["products"] as JsonArray ?? new JsonArray())
            {
                string barkod = Vendor.S(p["barcode"]);
                string hata = barkod == "" ? "barcode zorunludur" : Vendor.S(p["title"]) == "" ? "title zorunludur"
                    : Sayi(p["price"]) <= 0 ? "price geçersiz" : null;
                if (hata == null)
                {
                    var u = p.DeepClone().AsObject();
                    var gorsel = (p["images"] as JsonArray)?.FirstOrDefault()?["url"]?.DeepClone();
                    u["state"] = "waiting_vendor_approve";
                    u["matchedProduct"] = new JsonObject
                    {
                        ["name"] = p["title"]?.DeepClone(), ["brand"] = Vendor.S(p["brandId"]), ["slug"] = barkod,
                        ["images"] = gorsel == null ? new JsonArray() : new JsonArray(gorsel)
                    };
                    Store.Put("idefix.havuz", vendor + "/" + barkod, u);
                }
                kalemler.Add(Kalem(barkod, hata));
            }
            return Batch(vendor, kalemler);
        }).RequireHost(Host);

        app.MapGet("/pim/pool/{vendor}/list", (HttpContext c, string vendor, int? page, int? limit, string state, string barcode) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            var liste = Kayitlar("idefix.havuz", vendor)
                .Where(u => string.IsNullOrEmpty(state) || Vendor.S(u["state"]) == state)
                .Where(u => string.IsNullOrEmpty(barcode) || Vendor.S(u["barcode"]) == barcode).ToList();
            int n = Math.Max(1, limit ?? 50), p = page ?? 0;
            return Results.Json(new JsonObject { ["totalCount"] = liste.Count, ["products"] = new JsonArray(liste.Skip(p * n).Take(n).Select(u => u.DeepClone()).ToArray()) });
        }).RequireHost(Host);

        app.MapPost("/pim/pool/{vendor}/approve-item", (HttpContext c, string vendor) => Karar(c, vendor, true)).RequireHost(Host);
        app.MapPost("/pim/pool/{vendor}/decline-item", (HttpContext c, string vendor) => Karar(c, vendor, false)).RequireHost(Host);

        app.MapGet("/pim/pool/{vendor}/batch-result/{id}", (HttpContext c, string vendor, string id) => Sonuc(c, vendor, id)).RequireHost(Host);
        app.MapGet("/pim/catalog/{vendor}/fast-listing-result/{id}", (HttpContext c, string vendor, string id) => Sonuc(c, vendor, id)).RequireHost(Host);

        // {items:[{title, barcode, price, comparePrice, inventoryQuantity, vendorStockCode}]}
        app.MapPost("/pim/catalog/{vendor}/fast-listing", async (HttpContext c, string vendor) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var kalemler = new JsonArray();
            foreach (var i in g["items"] as JsonArray ?? new JsonArray())
            {
                string barkod = Vendor.S(i["barcode"]);
                string hata = barkod == "" ? "barcode zorunludur" : Sayi(i["price"]) <= 0 ? "price geçersiz" : null;
                if (hata == null) Store.Put("idefix.envanter", vendor + "/" + barkod, Envanter(i));
                kalemler.Add(Kalem(barkod, hata));
            }
            return Batch(vendor, kalemler);
        }).RequireHost(Host);

        // {items:[{barcode, inventoryQuantity?, price?, comparePrice?}]}
        app.MapPost("/pim/catalog/{vendor}/inventory-upload", async (HttpContext c, string vendor) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var kalemler = new JsonArray();
            foreach (var i in g["items"] as JsonArray ?? new JsonArray())
            {
                string barkod = Vendor.S(i["barcode"]);
                var u = Store.Get("idefix.envanter", vendor + "/" + barkod);
                if (u != null)
                    foreach (var a in new[] { "inventoryQuantity", "price", "comparePrice" })
                        if (i[a] != null) u[a] = i[a].DeepClone();
                kalemler.Add(Kalem(barkod, u == null ? "Ürün envanterde bulunamadı" : null));
            }
            return Batch(vendor, kalemler);
        }).RequireHost(Host);

        app.MapGet("/pim/catalog/{vendor}/inventory/list", (HttpContext c, string vendor, int? page, int? limit) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            var liste = Kayitlar("idefix.envanter", vendor).ToList();
            int n = Math.Max(1, limit ?? 100), p = page ?? 0;
            return Results.Json(new JsonObject { ["totalCount"] = liste.Count, ["items"] = new JsonArray(liste.Skip(p * n).Take(n).Select(u => u.DeepClone()).ToArray()) });
        }).RequireHost(Host);
    }

    static IResult Sonuc(HttpContext c, string vendor, string id)
    {
        if (!Yetkili(c, vendor)) return Yetkisiz();
        var b = Store.Get("idefix.batchler", id);
        if (b == null || Vendor.S(b["vendor"]) != vendor) return Results.Json(new JsonObject { ["message"] = "Batch bulunamadı" }, statusCode: 404);
        return Results.Json(new JsonObject { ["batchRequestId"] = id, ["status"] = b["status"]?.DeepClone(), ["items"] = b["items"].DeepClone() });
    }
}
