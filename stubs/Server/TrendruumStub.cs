// Stands in for Trendruum's seller integration API (api.trendruum.com/api/v1/integration, called by
// src/Services/TrendruumApiClient.cs): login with the store's Client ID/Secret (stores
// "magazalar.trendruum"), the seller summary, categories and brands (seeded from
// stubs/data/trendruum.json), bulk product create with a batch result, stock/price updates and the
// product list. Products are kept per seller in collection "trendruum.urunler", key
// "<seller>/<barcode>"; batches in "trendruum.batchler". Replies use the data/meta envelope.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// Every endpoint except login finds the seller from a Bearer token that login stores in
/// "trendruum.tokenlar". The stored token never expires, although login reports 86400 seconds. Most
/// replies go through Zarf's data/meta envelope, while the category and product lists build their
/// own with pagination. Bulk create checks each product's fields in a fixed order and stores only
/// children that have a barcode, an image and a positive price, and it saves the batch as completed
/// at once. Stock, price and bulk updates share Guncelle, which copies only the named fields onto
/// stored products.
/// </summary>
public static class TrendruumStub
{
    const string Host = "api.trendruum.com";
    const string Taban = "/api/v1/integration";

    static IResult Zarf(JsonNode data, int kod = 200, string mesaj = "") => Results.Json(new JsonObject
    {
        ["data"] = data, ["meta"] = new JsonObject { ["status"] = kod < 300 ? "success" : "error", ["code"] = kod, ["message"] = mesaj }
    }, statusCode: kod);

    static string Satici(HttpContext c)
    {
        string t = c.Request.Headers.Authorization.ToString();
        return t.StartsWith("Bearer ") ? Vendor.S(Store.Get("trendruum.tokenlar", t[7..])?["satici"]) : "";
    }

    static IEnumerable<JsonNode> Urunler(string satici) =>
        Store.Of("trendruum.urunler").Where(u => u.Key.StartsWith(satici + "/")).Select(u => u.Value);

    // Stock/price update: {products:[{barcode, stock|price}]}; unknown barcodes come back in errors.
    static async Task<IResult> Guncelle(HttpContext c, string alan)
    {
        string satici = Satici(c);
        if (satici == "") return Zarf(null, 401, "Unauthenticated.");
        var g = JsonNode.Parse(await Store.Body(c.Request));
        var hatalar = new JsonArray();
        int i = 0, guncellenen = 0;
        foreach (var s in g["products"] as JsonArray ?? new JsonArray())
        {
            var u = Store.Get("trendruum.urunler", satici + "/" + Vendor.S(s["barcode"]));
            if (u == null)
                hatalar.Add(new JsonObject { ["index"] = i, ["barcode"] = Vendor.S(s["barcode"]), ["message"] = "Ürün bulunamadı.", ["codes"] = new JsonArray("NOT_FOUND") });
            else
            {
                foreach (var a in alan.Split(',')) if (s[a] != null) u[a] = s[a].DeepClone();
                guncellenen++;
            }
            i++;
        }
        return Zarf(new JsonObject { ["updated"] = guncellenen, ["errors"] = hatalar });
    }

    public static void Map(WebApplication app)
    {
        app.MapPost(Taban + "/auth/login", async (HttpContext c) =>
        {
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var m = Store.Of("magazalar.trendruum").Values.FirstOrDefault(x => Vendor.S(x["api_key"]) == Vendor.S(g["client_id"]) && Vendor.S(x["api_secret_key"]) == Vendor.S(g["client_secret"]));
            if (m == null) return Zarf(null, 401, "Geçersiz istemci bilgileri.");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
            Store.Put("trendruum.tokenlar", token, new JsonObject { ["satici"] = Vendor.S(m["magaza_id"]) });
            return Zarf(new JsonObject { ["token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 86400 });
        }).RequireHost(Host);

        app.MapGet(Taban + "/auth/me", (HttpContext c) =>
        {
            string satici = Satici(c);
            return satici == "" ? Zarf(null, 401, "Unauthenticated.") : Zarf(new JsonObject { ["seller_id"] = satici });
        }).RequireHost(Host);

        app.MapGet(Taban + "/categories", (HttpContext c) =>
        {
            if (Satici(c) == "") return Zarf(null, 401, "Unauthenticated.");
            var liste = new JsonArray(Store.Of("trendruum.kategoriler").Values.Select(k => k.DeepClone()).ToArray());
            return Results.Json(new JsonObject { ["data"] = liste, ["pagination"] = new JsonObject { ["current_page"] = 1, ["last_page"] = 1, ["total"] = liste.Count }, ["meta"] = new JsonObject { ["status"] = "success", ["code"] = 200 } });
        }).RequireHost(Host);

        app.MapGet(Taban + "/brands", (HttpContext c) =>
        {
            if (Satici(c) == "") return Zarf(null, 401, "Unauthenticated.");
            string ara = c.Request.Query["search"].ToString().ToLowerInvariant();
            return Zarf(new JsonArray(Store.Of("trendruum.markalar").Values.Where(b => Vendor.S(b["name"]).ToLowerInvariant().Contains(ara)).Select(b => b.DeepClone()).ToArray()));
        }).RequireHost(Host);

        // Bulk create: each product needs name, model_code, a known category and brand id, a description
        // and children with barcode, price, stock and an image; accepted children are kept as products.
        app.MapPost(Taban + "/products/bulk", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, 401, "Unauthenticated.");
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var reddedilen = new JsonArray();
            var sonuclar = new JsonArray();
            int i = 0;
            foreach (var p in g["products"] as JsonArray ?? new JsonArray())
            {
                string eksik = new[] { "name", "model_code", "description" }.FirstOrDefault(a => Vendor.S(p[a]).Trim() == "")
                    ?? (Store.Get("trendruum.kategoriler", Vendor.S(p["category_id"])) == null ? "category_id"
                    : Store.Get("trendruum.markalar", Vendor.S(p["brand_id"])) == null ? "brand_id"
                    : (p["children_products"] as JsonArray)?.Count > 0 ? null : "children_products");
                if (eksik != null)
                {
                    reddedilen.Add(new JsonObject { ["index"] = i++, ["model_code"] = Vendor.S(p["model_code"]), ["message"] = "'" + eksik + "' alanı eksik ya da geçersiz." });
                    continue;
                }
                i++;
                foreach (var k in p["children_products"].AsArray())
                {
                    string barkod = Vendor.S(k["barcode"]);
                    bool iyi = barkod != "" && (k["images"] as JsonArray)?.Count > 0 && decimal.TryParse(Vendor.S(k["price"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal f) && f > 0;
                    sonuclar.Add(new JsonObject { ["model_code"] = Vendor.S(p["model_code"]), ["barcode"] = barkod, ["status"] = iyi ? "success" : "failed", ["message"] = iyi ? "" : "Barkod, fiyat ya da görsel eksik." });
                    if (iyi)
                        Store.Put("trendruum.urunler", satici + "/" + barkod, new JsonObject
                        {
                            ["barcode"] = barkod, ["stock_code"] = Vendor.S(k["stock_code"]), ["name"] = Vendor.S(p["name"]), ["model_code"] = Vendor.S(p["model_code"]),
                            ["category_id"] = Vendor.S(p["category_id"]), ["brand_id"] = Vendor.S(p["brand_id"]), ["price"] = k["price"]?.DeepClone(), ["stock"] = k["stock"]?.DeepClone(), ["status"] = "pending"
                        });
                }
            }
            string batchId = Guid.NewGuid().ToString("N");
            Store.Put("trendruum.batchler", batchId, new JsonObject { ["batch_request_id"] = batchId, ["satici"] = satici, ["status"] = "completed", ["items"] = sonuclar });
            return Zarf(new JsonObject { ["batch_request_id"] = batchId, ["accepted"] = i - reddedilen.Count, ["rejected"] = reddedilen });
        }).RequireHost(Host);

        app.MapGet(Taban + "/products/batch-requests/{id}", (HttpContext c, string id) =>
        {
            var b = Store.Get("trendruum.batchler", id);
            if (b == null || Vendor.S(b["satici"]) != Satici(c)) return Zarf(null, 404, "Toplu istek bulunamadı.");
            var d = b.DeepClone().AsObject();
            d.Remove("satici");
            return Zarf(d);
        }).RequireHost(Host);

        app.MapPost(Taban + "/products/stock-update", (HttpContext c) => Guncelle(c, "stock")).RequireHost(Host);
        app.MapPost(Taban + "/products/price-update", (HttpContext c) => Guncelle(c, "price")).RequireHost(Host);
        app.MapPost(Taban + "/products/bulk-update", (HttpContext c) => Guncelle(c, "name,description,price,stock,images")).RequireHost(Host);

        app.MapGet(Taban + "/products", (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, 401, "Unauthenticated.");
            int sayfa = int.TryParse(c.Request.Query["page"], out int s) && s > 0 ? s : 1;
            int adet = int.TryParse(c.Request.Query["per_page"], out int a) && a > 0 ? a : 100;
            string barkod = c.Request.Query["barcode"].ToString();
            var hepsi = Urunler(satici).Where(u => barkod == "" || Vendor.S(u["barcode"]) == barkod).OrderBy(u => Vendor.S(u["barcode"])).ToList();
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonArray(hepsi.Skip((sayfa - 1) * adet).Take(adet).Select(u => u.DeepClone()).ToArray()),
                ["pagination"] = new JsonObject { ["current_page"] = sayfa, ["per_page"] = adet, ["total"] = hepsi.Count, ["last_page"] = Math.Max(1, (hepsi.Count + adet - 1) / adet) },
                ["meta"] = new JsonObject { ["status"] = "success", ["code"] = 200 }
            });
        }).RequireHost(Host);
    }
}
