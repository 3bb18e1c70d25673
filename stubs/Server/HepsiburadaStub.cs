// Stands in for Hepsiburada's merchant APIs that the product, stock/price, dispatch-time, close/delete,
// synchronisation, AI-fix and order jobs call:
//  - mpop.hepsiburada.com: product import (multipart file) and its status by trackingId, the merchant's
//    products (all-products-of-merchant, products-by-merchant-and-status), delete-process, category
//    attributes and attribute values;
//  - listing-external.hepsiburada.com: listings, stock/price/shipping-info uploads and their results,
//    deactivate and delete of a listing;
//  - oms-external.hepsiburada.com: orders, packages, order detail and package cargo info.
// A product sent is kept in "hepsiburada.urunler" (key "<merchant>/<merchantSku>"); a product whose
// category's mandatory attributes (seeded "hepsiburada.kategori_ozellikleri") are all given becomes a
// listing in "hepsiburada.ilanlar", otherwise it waits as MISSING_INFO. Uploads change the listings
// and are kept in "hepsiburada.yuklemeler"; imports in "hepsiburada.importlar". Orders are the seeded
// order lines in "hepsiburada.siparisler" (stubs/data/trendyol_hepsiburada.json).
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class HepsiburadaStub
{
    const string Mpop = "mpop.hepsiburada.com", Listing = "listing-external.hepsiburada.com", Oms = "oms-external.hepsiburada.com";

    /// <summary>The merchant id of the Basic credential, or null when there is none.</summary>
    static string Satici(HttpContext c)
    {
        string a = c.Request.Headers.Authorization.ToString();
        if (!a.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        // Only the merchant id before the colon is read. The password is never compared, so any
        // well-formed Basic credential passes in this stub, unlike Hepsiburada, which rejects a
        // wrong key.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(a[6..].Trim())).Split(':')[0]; } catch { return null; }
    }

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["success"] = false, ["message"] = "Unauthorized" }, statusCode: 401);

    static IEnumerable<KeyValuePair<string, JsonNode>> Ait(string koleksiyon, string mid) =>
        Store.Of(koleksiyon).Where(x => x.Key.StartsWith(mid + "/"));

    static JsonArray Dizi(IEnumerable<JsonNode> l) => new JsonArray(l.Select(x => x?.DeepClone()).ToArray());

    /// <summary>Missing mandatory attributes of the product's category, as HB's validation results.</summary>
    static JsonArray Eksikler(JsonObject u)
    {
        var sonuc = new JsonArray();
        var oz = Store.Get("hepsiburada.kategori_ozellikleri", Vendor.S(u["categoryId"]))?["ozellikler"] as JsonArray;
        var a = u["attributes"] as JsonObject ?? new JsonObject();
        foreach (var o in (oz ?? new JsonArray()).OfType<JsonObject>())
            if (o["mandatory"]?.GetValue<bool>() == true && Vendor.S(a[Vendor.S(o["id"])]).Trim() == "")
                sonuc.Add(new JsonObject { ["attributeName"] = "fields." + Vendor.S(o["id"]), ["message"] = Vendor.S(o["name"]) + " boş bırakılamaz" });
        return sonuc;
    }

    static IResult Yukle(string mid, string uc, JsonArray kalemler)
    {
        string id = Guid.NewGuid().ToString();
        var hatalar = new JsonArray();
        foreach (var k in kalemler.OfType<JsonObject>())
        {
            // Stock and price uploads name the listing by merchantSku, shipping info by hepsiburadaSku.
            string sku = Vendor.S(k["merchantSku"]).Trim(), hbSku = Vendor.S(k["hepsiburadaSku"]).Trim();
            var ilan = (sku != "" ? Store.Get("hepsiburada.ilanlar", mid + "/" + sku)
                : Ait("hepsiburada.ilanlar", mid).Select(x => x.Value).FirstOrDefault(i => Vendor.S(i["hepsiburadaSku"]) == hbSku)) as JsonObject;
            if (ilan == null)
            {
                hatalar.Add(new JsonObject { ["merchantSku"] = sku != "" ? sku : hbSku, ["errors"] = new JsonArray("Listing bulunamadı") });
                continue;
            }
            if (k["availableStock"] != null) ilan["availableStock"] = k["availableStock"].DeepClone();
            if (k["price"] != null) ilan["price"] = decimal.Parse(Vendor.S(k["price"]).Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
            if (k["dispatchTime"] != null) ilan["dispatchTime"] = k["dispatchTime"].DeepClone();
        }
        Store.Put("hepsiburada.yuklemeler", id, new JsonObject { ["id"] = id, ["merchantId"] = mid, ["uc"] = uc, ["status"] = "Done", ["errors"] = hatalar });
        return Results.Json(new JsonObject { ["id"] = id });
    }

    static List<JsonObject> Satirlar(string mid) =>
        Store.Of("hepsiburada.siparisler").Values.OfType<JsonObject>().Where(s => Vendor.S(s["merchantId"]) == mid).ToList();

    static DateTime Tarih(string s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t : DateTime.MinValue;

    public static void Map(WebApplication app)
    {
        // ---------------- mpop ----------------
        app.MapGet("/product/api/products", (HttpContext c) =>
            Satici(c) is string mid ? Results.Json(new JsonObject { ["success"] = true, ["data"] = Dizi(Ait("hepsiburada.urunler", mid).Select(x => x.Value)) }) : Yetkisiz()).RequireHost(Mpop);

        app.MapPost("/product/api/products/import", async (HttpContext c) =>
        {
            if (!(Satici(c) is string mid)) return Yetkisiz();
            var form = await c.Request.ReadFormAsync();
            var dosya = form.Files.FirstOrDefault();
            if (dosya == null) return Results.Json(new JsonObject { ["success"] = false, ["message"] = "file yok" }, statusCode: 400);
            using var okuyucu = new StreamReader(dosya.OpenReadStream());
            var urunler = JsonNode.Parse(await okuyucu.ReadToEndAsync()) as JsonArray ?? new JsonArray();
            string tid = Guid.NewGuid().ToString();
            var sonuc = new JsonArray();
            foreach (var u in urunler.OfType<JsonObject>())
            {
                var a = u["attributes"] as JsonObject ?? new JsonObject();
                string sku = Vendor.S(a["merchantSku"]).Trim();
                var eksik = Eksikler(u);
                string durum = eksik.Count > 0 ? "MISSING_INFO" : "MATCHED";
                var kayit = new JsonObject
                {
                    ["merchantSku"] = sku, ["categoryId"] = u["categoryId"]?.DeepClone(), ["productName"] = Vendor.S(a["UrunAdi"]),
                    ["attributes"] = a.DeepClone(), ["productStatus"] = durum, ["validationResults"] = eksik.DeepClone(), ["trackingId"] = tid
                };
                Store.Put("hepsiburada.urunler", mid + "/" + sku, kayit);
                if (eksik.Count == 0)
                    Store.Put("hepsiburada.ilanlar", mid + "/" + sku, new JsonObject
                    {
                        ["merchantSku"] = sku, ["hepsiburadaSku"] = "HB" + sku, ["productName"] = Vendor.S(a["UrunAdi"]),
                        ["price"] = decimal.TryParse(Vendor.S(a["price"]).Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0,
                        ["availableStock"] = int.TryParse(Vendor.S(a["stock"]), out int st) ? st : 0, ["dispatchTime"] = 2, ["isSalable"] = true
                    });
                sonuc.Add(new JsonObject { ["merchantSku"] = sku, ["importStatus"] = "SUCCESS", ["productStatus"] = durum, ["validationResults"] = eksik });
            }
            Store.Put("hepsiburada.importlar", tid, new JsonObject { ["merchantId"] = mid, ["data"] = sonuc });
            return Results.Json(new JsonObject { ["success"] = true, ["code"] = 0, ["data"] = new JsonObject { ["trackingId"] = tid } });
        }).RequireHost(Mpop);

        app.MapGet("/product/api/products/status/{tid}", (HttpContext c, string tid) =>
            Satici(c) == null ? Yetkisiz()
            : Store.Get("hepsiburada.importlar", tid) is JsonObject i ? Results.Json(new JsonObject { ["success"] = true, ["totalPages"] = 1, ["data"] = i["data"]?.DeepClone() })
            : Results.Json(new JsonObject { ["success"] = false, ["message"] = "trackingId bulunamadı" }, statusCode: 404)).RequireHost(Mpop);

        app.MapGet("/product/api/products/all-products-of-merchant/{mid}", (HttpContext c, string mid, string merchantSku, int? page, int? size) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var l = Ait("hepsiburada.urunler", mid).Select(x => x.Value).OfType<JsonObject>()
                .Where(u => string.IsNullOrEmpty(merchantSku) || Vendor.S(u["merchantSku"]).Equals(merchantSku, StringComparison.OrdinalIgnoreCase))
                .Select(u => (JsonNode)new JsonObject
                {
                    ["merchantSku"] = Vendor.S(u["merchantSku"]), ["hbSku"] = "HB" + Vendor.S(u["merchantSku"]), ["productName"] = Vendor.S(u["productName"]),
                    ["status"] = Vendor.S(u["productStatus"]), ["variantGroupId"] = Vendor.S(u["attributes"]?["VaryantGroupID"])
                }).ToList();
            if (!string.IsNullOrEmpty(merchantSku) && l.Count == 0)
                return Results.Json(new JsonObject { ["success"] = false, ["code"] = 4014, ["message"] = "Kayıt bulunamadı" });
            int s = Math.Max(1, size ?? 100), p = Math.Max(0, page ?? 0);
            return Results.Json(new JsonObject { ["success"] = true, ["totalElements"] = l.Count, ["data"] = Dizi(l.Skip(p * s).Take(s)) });
        }).RequireHost(Mpop);

        app.MapGet("/product/api/products/products-by-merchant-and-status", (HttpContext c, string merchantId, string productStatus, int? page, int? size) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var l = Ait("hepsiburada.urunler", merchantId).Select(x => x.Value)
                .Where(u => Vendor.S(u["productStatus"]).Equals(productStatus ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            int s = Math.Max(1, size ?? 100), p = Math.Max(0, page ?? 0);
            return Results.Json(new JsonObject { ["success"] = true, ["data"] = Dizi(l.Skip(p * s).Take(s)) });
        }).RequireHost(Mpop);

        app.MapPost("/product/api/products/delete-process", async (HttpContext c) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var liste = JsonNode.Parse(await Store.Body(c.Request)) as JsonArray ?? new JsonArray();
            foreach (var d in liste.OfType<JsonObject>())
                Store.Remove("hepsiburada.urunler", Vendor.S(d["merchantId"]) + "/" + Vendor.S(d["merchantSku"]));
            string tid = Guid.NewGuid().ToString();
            Store.Put("hepsiburada.silmeler", tid, new JsonObject { ["adet"] = liste.Count });
            return Results.Json(new JsonObject { ["success"] = true, ["code"] = 0, ["data"] = new JsonObject { ["trackingId"] = tid } });
        }).RequireHost(Mpop);

        app.MapGet("/product/api/products/delete-process/{tid}", (HttpContext c, string tid) =>
            Satici(c) == null ? Yetkisiz()
            : Store.Get("hepsiburada.silmeler", tid) != null ? Results.Json(new JsonObject { ["success"] = true, ["status"] = "COMPLETED" })
            : Results.Json(new JsonObject { ["success"] = false, ["message"] = "trackingId bulunamadı" }, statusCode: 404)).RequireHost(Mpop);

        app.MapGet("/product/api/categories/{kid}/attributes", (HttpContext c, string kid) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var oz = Store.Get("hepsiburada.kategori_ozellikleri", kid)?["ozellikler"] as JsonArray ?? new JsonArray();
            return Results.Json(new JsonObject
            {
                ["success"] = true,
                ["data"] = new JsonObject
                {
                    ["baseAttributes"] = new JsonArray(), ["variantAttributes"] = new JsonArray(),
                    ["attributes"] = Dizi(oz.OfType<JsonObject>().Select(o => (JsonNode)new JsonObject { ["id"] = Vendor.S(o["id"]), ["name"] = Vendor.S(o["name"]), ["mandatory"] = o["mandatory"]?.GetValue<bool>() == true, ["type"] = Vendor.S(o["type"]) }))
                }
            });
        }).RequireHost(Mpop);

        app.MapGet("/product/api/categories/{kid}/attribute/{aid}/values", (HttpContext c, string kid, string aid, int? page) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var o = (Store.Get("hepsiburada.kategori_ozellikleri", kid)?["ozellikler"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => Vendor.S(x["id"]) == aid);
            var d = (page ?? 0) > 0 ? new JsonArray() : Dizi((o?["degerler"] as JsonArray ?? new JsonArray()).Select(v => (JsonNode)new JsonObject { ["value"] = Vendor.S(v) }));
            return Results.Json(new JsonObject { ["success"] = true, ["data"] = d });
        }).RequireHost(Mpop);

        // ---------------- listing-external ----------------
        app.MapGet("/listings/merchantid/{mid}", (HttpContext c, string mid, int? offset, int? limit) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var l = Ait("hepsiburada.ilanlar", mid).OrderBy(x => x.Key).Select(x => x.Value).ToList();
            return Results.Json(new JsonObject { ["totalCount"] = l.Count, ["listings"] = Dizi(l.Skip(offset ?? 0).Take(Math.Max(1, limit ?? 100))) });
        }).RequireHost(Listing);

        app.MapPost("/listings/merchantid/{mid}/{uc}", async (HttpContext c, string mid, string uc) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            if (uc != "stock-uploads" && uc != "price-uploads" && uc != "shipping-info-uploads") return Results.NotFound();
            return Yukle(mid, uc, JsonNode.Parse(await Store.Body(c.Request)) as JsonArray ?? new JsonArray());
        }).RequireHost(Listing);

        app.MapGet("/listings/merchantid/{mid}/{uc}/id/{id}", (HttpContext c, string id) =>
            Satici(c) == null ? Yetkisiz() : Store.Get("hepsiburada.yuklemeler", id) is JsonNode y ? Results.Json(y) : Results.NotFound()).RequireHost(Listing);

        app.MapPost("/listings/merchantid/{mid}/sku/{hbsku}/deactivate", (HttpContext c, string mid, string hbsku) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var ilan = Ait("hepsiburada.ilanlar", mid).Select(x => x.Value).OfType<JsonObject>().FirstOrDefault(i => Vendor.S(i["hepsiburadaSku"]) == hbsku);
            if (ilan == null) return Results.NotFound();
            ilan["isSalable"] = false;
            return Results.Json(new JsonObject { ["success"] = true });
        }).RequireHost(Listing);

        app.MapDelete("/listings/merchantid/{mid}/sku/{hbsku}/merchantsku/{sku}", (HttpContext c, string mid, string sku) =>
            Satici(c) == null ? Yetkisiz() : Store.Remove("hepsiburada.ilanlar", mid + "/" + sku) ? Results.Json(new JsonObject { ["success"] = true }) : Results.NotFound()).RequireHost(Listing);

        // ---------------- oms-external (orders) ----------------
        app.MapGet("/orders/merchantid/{mid}", (HttpContext c, string mid, string begindate, string enddate, int? offset, int? limit) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            DateTime bas = Tarih(begindate), bit = string.IsNullOrEmpty(enddate) ? DateTime.MaxValue : Tarih(enddate).AddMinutes(1);
            var l = Satirlar(mid).Where(s => Vendor.S(s["status"]) is "Open" or "Unpacked" && Tarih(Vendor.S(s["orderDate"])) >= bas && Tarih(Vendor.S(s["orderDate"])) < bit).Cast<JsonNode>().ToList();
            return Results.Json(new JsonObject { ["totalCount"] = l.Count, ["items"] = Dizi(l.Skip(offset ?? 0).Take(Math.Max(1, limit ?? 10))) });
        }).RequireHost(Oms);

        app.MapGet("/packages/merchantid/{mid}", (HttpContext c, string mid, string begindate, string enddate, int? offset) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            DateTime bas = Tarih(begindate), bit = string.IsNullOrEmpty(enddate) ? DateTime.MaxValue : Tarih(enddate).AddMinutes(1);
            var paketler = Satirlar(mid).Where(s => Vendor.S(s["status"]) == "Packaged" && Tarih(Vendor.S(s["orderDate"])) >= bas && Tarih(Vendor.S(s["orderDate"])) < bit)
                .GroupBy(s => Vendor.S(s["packageNumber"])).Select(g => (JsonNode)new JsonObject
                {
                    ["id"] = g.Key, ["packageNumber"] = g.Key, ["barcode"] = Vendor.S(g.First()["barcode"]), ["orderDate"] = Vendor.S(g.First()["orderDate"]),
                    ["recipientName"] = Vendor.S(g.First()["customerName"]), ["cargoCompany"] = Vendor.S(g.First()["cargoCompany"]),
                    ["items"] = Dizi(g.Select(s => (JsonNode)new JsonObject
                    {
                        ["lineItemId"] = Vendor.S(s["id"]), ["orderNumber"] = Vendor.S(s["orderNumber"]), ["orderDate"] = Vendor.S(s["orderDate"]),
                        ["quantity"] = s["quantity"]?.DeepClone(), ["price"] = s["unitPrice"]?.DeepClone(), ["totalPrice"] = s["totalPrice"]?.DeepClone(),
                        ["productName"] = Vendor.S(s["productName"]), ["merchantSku"] = Vendor.S(s["merchantSku"])
                    }))
                }).Skip(offset ?? 0).ToList();
            return Results.Json(new JsonObject { ["items"] = Dizi(paketler) });
        }).RequireHost(Oms);

        // Status lists: order summaries of the lines in that state.
        foreach (var (yol, durumlar) in new[] { ("/packages/merchantid/{mid}/shipped", new[] { "Shipped", "InTransit" }), ("/packages/merchantid/{mid}/delivered", new[] { "Delivered" }), ("/orders/merchantid/{mid}/cancelled", new[] { "Cancelled" }) })
            app.MapGet(yol, (HttpContext c, string mid, int? offset) => Satici(c) == null ? Yetkisiz() : Results.Json(new JsonObject
            {
                ["items"] = Dizi(Satirlar(mid).Where(s => durumlar.Contains(Vendor.S(s["status"]))).Skip(offset ?? 0)
                    .Select(s => (JsonNode)new JsonObject { ["orderNumber"] = Vendor.S(s["orderNumber"]), ["packageNumber"] = Vendor.S(s["packageNumber"]), ["barcode"] = Vendor.S(s["barcode"]) }))
            })).RequireHost(Oms);

        app.MapGet("/orders/merchantid/{mid}/ordernumber/{no}", (HttpContext c, string mid, string no) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var l = Satirlar(mid).Where(s => Vendor.S(s["orderNumber"]) == no).ToList();
            if (l.Count == 0) return Results.NotFound();
            return Results.Json(new JsonObject
            {
                ["orderId"] = Vendor.S(l[0]["id"]), ["orderNumber"] = no, ["orderDate"] = Vendor.S(l[0]["orderDate"]),
                ["customer"] = new JsonObject { ["name"] = Vendor.S(l[0]["customerName"]) }, ["deliveryAddress"] = l[0]["shippingAddress"]?.DeepClone(),
                ["items"] = Dizi(l)
            });
        }).RequireHost(Oms);

        app.MapGet("/packages/merchantid/{mid}/packagenumber/{pn}", (HttpContext c, string mid, string pn) =>
        {
            if (Satici(c) == null) return Yetkisiz();
            var s = Satirlar(mid).FirstOrDefault(x => Vendor.S(x["packageNumber"]) == pn);
            return s == null ? Results.NotFound() : Results.Json(new JsonObject
            {
                ["packageNumber"] = pn, ["barcode"] = Vendor.S(s["barcode"]), ["cargoCompany"] = Vendor.S(s["cargoCompany"]),
                ["trackingInfoCode"] = Vendor.S(s["trackingInfoCode"]), ["trackingInfoUrl"] = Vendor.S(s["trackingInfoUrl"])
            });
        }).RequireHost(Oms);
    }
}
