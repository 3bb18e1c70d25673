// Stands in for Trendyol's seller integration API (apigw.trendyol.com) that the product, stock/price,
// archive/delete, inventory and order jobs call: product create/update (POST /v2/products, POST|PUT
// /products), price and inventory, archive-state, delete (DELETE /products), the batch result
// (/products/batch-requests/{id}), the approved and unapproved product lists and the order list.
// Products sent are kept in "trendyol.urunler" (key "<seller>/<barcode>"), each request's per-item
// result in "trendyol.partiler" (key = batchRequestId); orders are read from "trendyol.siparisler"
// (seeded from stubs/data/trendyol_hepsiburada.json, field "saticiId" = seller id).
using System.Text.Json.Nodes;

namespace StandIn;

public static class TrendyolStub
{
    const string Host = "apigw.trendyol.com";
    const string Kok = "/integration/product/sellers/{sid}";

    /// <summary>
    /// Only the scheme is checked, so any Basic credentials pass here, unlike Trendyol, which
    /// answers a wrong API key or secret with 401.
    /// </summary>
    static bool Yetkili(HttpContext c) => c.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "Unauthorized" }) }, statusCode: 401);

    // The archive/delete menu sends its list under "products", the other callers under "items".
    static JsonArray Ogeler(JsonNode govde) => govde?["items"] as JsonArray ?? govde?["products"] as JsonArray ?? new JsonArray();

    /// <summary>Runs f on every item of the request, records the batch and answers with its id.</summary>
    static IResult Parti(string sid, JsonArray ogeler, Func<JsonObject, string> f)
    {
        string id = Guid.NewGuid().ToString();
        var sonuc = new JsonArray();
        foreach (var o in ogeler.OfType<JsonObject>())
        {
            string hata = f(o);
            sonuc.Add(new JsonObject
            {
                ["requestItem"] = o.DeepClone(),
                ["status"] = hata == null ? "SUCCESS" : "FAILED",
                ["failureReasons"] = hata == null ? new JsonArray() : new JsonArray(hata)
            });
        }
        // The batch is stored already COMPLETED with every item's result, so the first poll of
        // batch-requests/{id} gets the final outcome. Trendyol processes batches asynchronously
        // and can report them as still in progress.
        Store.Put("trendyol.partiler", id, new JsonObject
        {
            ["batchRequestId"] = id, ["saticiId"] = sid, ["status"] = "COMPLETED", ["itemCount"] = sonuc.Count,
            ["failedItemCount"] = sonuc.Count(x => Vendor.S(x["status"]) != "SUCCESS"), ["items"] = sonuc
        });
        return Results.Json(new JsonObject { ["batchRequestId"] = id });
    }

    static async Task<IResult> UrunKaydet(HttpContext c, string sid)
    {
        if (!Yetkili(c)) return Yetkisiz();
        var govde = JsonNode.Parse(await Store.Body(c.Request));
        return Parti(sid, Ogeler(govde), o =>
        {
            string barkod = Vendor.S(o["barcode"]).Trim();
            if (barkod == "") return "barcode boş olamaz";
            var kayit = (Store.Get("trendyol.urunler", sid + "/" + barkod) as JsonObject)?.DeepClone().AsObject() ?? new JsonObject { ["archived"] = false };
            foreach (var (k, v) in o) kayit[k] = v?.DeepClone();
            kayit["approved"] = true;
            Store.Put("trendyol.urunler", sid + "/" + barkod, kayit);
            return null;
        });
    }

    static IEnumerable<JsonObject> Urunler(string sid) =>
        Store.Of("trendyol.urunler").Where(x => x.Key.StartsWith(sid + "/")).Select(x => x.Value).OfType<JsonObject>();

    static IResult Sayfa(List<JsonNode> hepsi, int? page, int? size)
    {
        int s = Math.Max(1, size ?? 50), p = Math.Max(0, page ?? 0);
        return Results.Json(new JsonObject
        {
            ["content"] = new JsonArray(hepsi.Skip(p * s).Take(s).Select(x => x.DeepClone()).ToArray()),
            ["page"] = p, ["size"] = s, ["totalElements"] = hepsi.Count, ["totalPages"] = (hepsi.Count + s - 1) / s
        });
    }

    public static void Map(WebApplication app)
    {
        app.MapPost(Kok + "/v2/products", (HttpContext c, string sid) => UrunKaydet(c, sid)).RequireHost(Host);
        app.MapMethods(Kok + "/products", new[] { "POST", "PUT" }, (HttpContext c, string sid) => UrunKaydet(c, sid)).RequireHost(Host);

        app.MapDelete(Kok + "/products", async (HttpContext c, string sid) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var govde = JsonNode.Parse(await Store.Body(c.Request));
            return Parti(sid, Ogeler(govde), o => Store.Remove("trendyol.urunler", sid + "/" + Vendor.S(o["barcode"]).Trim()) ? null : "Ürün bulunamadı");
        }).RequireHost(Host);

        app.MapPut(Kok + "/products/archive-state", async (HttpContext c, string sid) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var govde = JsonNode.Parse(await Store.Body(c.Request));
            return Parti(sid, Ogeler(govde), o =>
            {
                if (!(Store.Get("trendyol.urunler", sid + "/" + Vendor.S(o["barcode"]).Trim()) is JsonObject u)) return "Ürün bulunamadı";
                u["archived"] = o["archived"]?.GetValue<bool>() ?? true;
                return null;
            });
        }).RequireHost(Host);

        app.MapPost("/integration/inventory/sellers/{sid}/products/price-and-inventory", async (HttpContext c, string sid) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var govde = JsonNode.Parse(await Store.Body(c.Request));
            return Parti(sid, Ogeler(govde), o =>
            {
                if (!(Store.Get("trendyol.urunler", sid + "/" + Vendor.S(o["barcode"]).Trim()) is JsonObject u)) return "Ürün bulunamadı";
                foreach (var alan in new[] { "quantity", "salePrice", "listPrice" })
                    if (o[alan] != null) u[alan] = o[alan].DeepClone();
                return null;
            });
        }).RequireHost(Host);

        app.MapGet(Kok + "/products/batch-requests/{id}", (HttpContext c, string sid, string id) =>
            !Yetkili(c) ? Yetkisiz()
            : Store.Get("trendyol.partiler", id) is JsonNode p ? Results.Json(p)
            : Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "batchRequestId bulunamadı" }) }, statusCode: 404)).RequireHost(Host);

        // Approved products grouped by productMainId, each with its variants; status=archived lists the archived ones.
        app.MapGet(Kok + "/products/approved", (HttpContext c, string sid, int? page, int? size, string barcode, string status) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var barkodlar = new HashSet<string>(c.Request.Query["barcodes"].Select(x => x ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(barcode)) barkodlar.Add(barcode);
            // status=archived lists the archived products; other states (locked, blacklisted, ...) never occur here.
            bool arsiv = string.Equals(status, "archived", StringComparison.OrdinalIgnoreCase);
            var urunler = Urunler(sid).Where(u => (string.IsNullOrEmpty(status) || arsiv) && (u["archived"]?.GetValue<bool>() == true) == arsiv
                && (barkodlar.Count == 0 || barkodlar.Contains(Vendor.S(u["barcode"])))).ToList();
            var gruplar = urunler.GroupBy(u => Vendor.S(u["productMainId"]) is var m && m != "" ? m : Vendor.S(u["barcode"]))
                .OrderBy(g => g.Key).Select(g => (JsonNode)new JsonObject
                {
                    ["contentId"] = "c-" + g.Key, ["productMainId"] = g.Key, ["title"] = Vendor.S(g.First()["title"]),
                    ["variants"] = new JsonArray(g.Select(u => (JsonNode)new JsonObject
                    {
                        ["barcode"] = Vendor.S(u["barcode"]), ["stockCode"] = Vendor.S(u["stockCode"]),
                        ["quantity"] = u["quantity"]?.DeepClone(), ["salePrice"] = u["salePrice"]?.DeepClone(),
                        ["listPrice"] = u["listPrice"]?.DeepClone(), ["archived"] = u["archived"]?.GetValue<bool>() == true
                    }).ToArray())
                }).ToList();
            return Sayfa(gruplar, page, size);
        }).RequireHost(Host);

        // The flat product list (one row per barcode, archived ones included) of the product list window.
        app.MapGet(Kok + "/products", (HttpContext c, string sid, int? page, int? size) => !Yetkili(c) ? Yetkisiz()
            : Sayfa(Urunler(sid).OrderBy(u => Vendor.S(u["barcode"])).Select(u => (JsonNode)u).ToList(), page, size)).RequireHost(Host);

        // Every product sent is approved at once, so nothing waits for approval.
        app.MapGet(Kok + "/products/unapproved", (HttpContext c) => !Yetkili(c) ? Yetkisiz() : Sayfa(new List<JsonNode>(), 0, 1000)).RequireHost(Host);

        app.MapGet("/integration/order/sellers/{sid}/orders", (HttpContext c, string sid, long? startDate, long? endDate, int? page, int? size, string status) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var liste = Store.Of("trendyol.siparisler").Values.OfType<JsonObject>()
                .Where(o => Vendor.S(o["saticiId"]) == sid
                    && (!startDate.HasValue || (long)o["orderDate"] >= startDate) && (!endDate.HasValue || (long)o["orderDate"] <= endDate)
                    && (string.IsNullOrEmpty(status) || Vendor.S(o["status"]) == status))
                .OrderByDescending(o => (long)o["orderDate"]).Select(o => (JsonNode)o).ToList();
            return Sayfa(liste, page, size);
        }).RequireHost(Host);
    }
}
