// Stands in for N11's seller API on api.n11.com: the REST product tasks (product-create,
// price-stock-update, task-details/page-query), the product listing (ms/product-query), the order
// packages (rest/delivery/v1/shipmentPackages) and the SOAP ProductService's DeleteProductById.
// Callers: src/Ana_form.Api.N11.cs, Ana_form.N11Yardimcilari.cs, Ana_form.N11StokFiyat.cs,
// Ana_formN11KarsilastirmaModulu.cs, N11_stok_ve_fiyat_guncelleme.cs, N11_urun_listesi.cs,
// N11SiparisCek.cs. The appkey/appsecret headers (SOAP: auth element) must be a store's keys
// (stores "magazalar.n11"). Products are kept in "n11.urunler", key "<appkey>/<stockCode>"; tasks in
// "n11.gorevler"; order packages are read from "n11.siparisler" (seeded, field "appkey").
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

public static class N11Stub
{
    const string Host = "api.n11.com";

    static string Satici(HttpContext c)
    {
        string k = c.Request.Headers["appkey"].ToString(), s = c.Request.Headers["appsecret"].ToString();
        return Gecerli(k, s) ? k : null;
    }

    static bool Gecerli(string k, string s) => k != "" && Store.Of("magazalar.n11").Values
        .Any(m => Vendor.S(m["app_key"]) == k && Vendor.S(m["app_secret"]) == s);

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    static decimal Sayi(JsonNode n) => decimal.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    static IEnumerable<KeyValuePair<string, JsonNode>> Urunler(string satici) =>
        Store.Of("n11.urunler").Where(u => u.Key.StartsWith(satici + "/")).OrderBy(u => u.Key);

    // Every task is processed at once; each sku gets SUCCESS or FAIL with its reasons.
    static IResult Gorev(string satici, string tur, JsonArray skular)
    {
        long id = Vendor.YeniId("n11.gorevler");
        Store.Put("n11.gorevler", id.ToString(), new JsonObject { ["satici"] = satici, ["type"] = tur, ["status"] = "PROCESSED", ["skus"] = skular });
        return Results.Json(new JsonObject { ["id"] = id, ["type"] = tur, ["status"] = "IN_QUEUE", ["reasons"] = new JsonArray() });
    }

    static JsonObject SkuSonuc(long gorev, string kod, string hata) => new JsonObject
    {
        ["taskId"] = gorev, ["itemCode"] = kod, ["status"] = hata == null ? "SUCCESS" : "FAIL",
        ["reasons"] = hata == null ? new JsonArray() : new JsonArray(hata)
    };

    public static void Map(WebApplication app)
    {
        app.MapPost("/ms/product/tasks/product-create", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            long gorev = Vendor.YeniId("n11.gorevler");
            var sonuc = new JsonArray();
            foreach (var s in g["payload"]?["skus"] as JsonArray ?? new JsonArray())
            {
                string kod = Vendor.S(s["stockCode"]);
                string hata = kod == "" ? "stockCode zorunludur" : Vendor.S(s["title"]) == "" ? "title zorunludur"
                    : Sayi(s["salePrice"]) <= 0 ? "salePrice 0'dan büyük olmalıdır" : Sayi(s["categoryId"]) <= 0 ? "categoryId zorunludur" : null;
                if (hata == null)
                {
                    var u = s.DeepClone().AsObject();
                    long no = Vendor.YeniId("n11.urun_no");
                    Store.Put("n11.urun_no", no.ToString(), new JsonObject());
                    u["n11ProductId"] = Store.Get("n11.urunler", satici + "/" + kod)?["n11ProductId"]?.DeepClone() ?? 900000 + no;
                    u["sellerId"] = satici; u["status"] = "Active"; u["saleStatus"] = "On_Sale";
                    Store.Put("n11.urunler", satici + "/" + kod, u);
                }
                sonuc.Add(SkuSonuc(gorev, kod, hata));
            }
            return Gorev(satici, "PRODUCT_CREATE", sonuc);
        }).RequireHost(Host);

        app.MapPost("/ms/product/tasks/price-stock-update", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var sonuc = new JsonArray();
            foreach (var s in g["payload"]?["skus"] as JsonArray ?? new JsonArray())
            {
                string kod = Vendor.S(s["stockCode"]);
                var u = Store.Get("n11.urunler", satici + "/" + kod);
                if (u != null)
                    foreach (var a in new[] { "quantity", "salePrice", "listPrice" })
                        if (s[a] != null) u[a] = s[a].DeepClone();
                sonuc.Add(SkuSonuc(0, kod, u == null ? "Ürün bulunamadı" : null));
            }
            return Gorev(satici, "SKU_UPDATE", sonuc);
        }).RequireHost(Host);

        app.MapPost("/ms/product/task-details/page-query", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            string id = Vendor.S(g["taskId"]);
            var t = Store.Get("n11.gorevler", id);
            if (t == null || Vendor.S(t["satici"]) != satici) return Results.Json(new JsonObject { ["message"] = "Task bulunamadı" }, statusCode: 404);
            var skular = t["skus"].DeepClone().AsArray();
            foreach (var s in skular) s["taskId"] = long.Parse(id);
            return Results.Json(new JsonObject { ["taskId"] = long.Parse(id), ["status"] = t["status"]?.DeepClone(), ["skus"] = new JsonObject { ["content"] = skular } });
        }).RequireHost(Host);

        app.MapGet("/ms/product-query", (HttpContext c, int? page, int? size, string productStatus, string stockCode) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            var liste = Urunler(satici).Select(u => u.Value)
                .Where(u => string.IsNullOrEmpty(productStatus) || Vendor.S(u["status"]) == productStatus)
                .Where(u => string.IsNullOrEmpty(stockCode) || Vendor.S(u["stockCode"]) == stockCode).ToList();
            int n = Math.Max(1, size ?? 20), p = page ?? 0, sayfaSayisi = (liste.Count + n - 1) / n;
            return Results.Json(new JsonObject
            {
                ["content"] = new JsonArray(liste.Skip(p * n).Take(n).Select(u => u.DeepClone()).ToArray()),
                ["totalElements"] = liste.Count, ["totalPages"] = sayfaSayisi, ["number"] = p, ["size"] = n, ["last"] = p + 1 >= sayfaSayisi
            });
        }).RequireHost(Host);

        // Order packages whose "Created" history (or last change) falls in [startDate, endDate] (Unix ms).
        app.MapGet("/rest/delivery/v1/shipmentPackages", (HttpContext c, long startDate, long endDate, string status, int? page, int? size) =>
        {
            string satici = Satici(c);
            if (satici == null) return Yetkisiz();
            long Tarih(JsonNode p) => (p["packageHistories"] as JsonArray ?? new JsonArray())
                .Where(h => Vendor.S(h["status"]) == "Created").Select(h => (long)Sayi(h["createdDate"])).DefaultIfEmpty((long)Sayi(p["lastModifiedDate"])).Min();
            var liste = Store.Of("n11.siparisler").Values.Where(p => Vendor.S(p["appkey"]) == satici)
                .Where(p => Tarih(p) >= startDate && Tarih(p) <= endDate)
                .Where(p => string.IsNullOrEmpty(status) || Vendor.S(p["shipmentPackageStatus"]) == status)
                .OrderBy(p => Vendor.S(p["id"])).ToList();
            int n = Math.Max(1, size ?? 100), no = page ?? 0;
            return Results.Json(new JsonObject
            {
                ["content"] = new JsonArray(liste.Skip(no * n).Take(n).Select(p => { var k = p.DeepClone().AsObject(); k.Remove("appkey"); return (JsonNode)k; }).ToArray()),
                ["page"] = no, ["size"] = n, ["totalPages"] = (liste.Count + n - 1) / n, ["pageCount"] = (liste.Count + n - 1) / n
            });
        }).RequireHost(Host);

        // SOAP ProductService: DeleteProductById removes the product with that n11 product id.
        app.MapPost("/ws/ProductService.wsdl", async (HttpContext c) =>
        {
            var belge = XDocument.Parse(await Store.Body(c.Request));
            string D(string ad) => belge.Descendants().FirstOrDefault(e => e.Name.LocalName == ad)?.Value ?? "";
            var istek = belge.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            XNamespace ns = "http://www.n11.com/ws/schemas", s = "http://schemas.xmlsoap.org/soap/envelope/";
            string islem = istek.Name.LocalName.Replace("Request", "Response");
            XElement Sonuc(string durum, string hata = null) => new XElement("result", new XElement("status", durum),
                hata == null ? null : new XElement("errorMessage", hata));
            XElement yanit;
            if (!Gecerli(D("appKey"), D("appSecret"))) yanit = Sonuc("failure", "Yetkisiz erişim");
            else if (istek.Name.LocalName != "DeleteProductByIdRequest") yanit = Sonuc("failure", "stand-in: no such operation");
            else
            {
                var u = Urunler(D("appKey")).FirstOrDefault(x => Vendor.S(x.Value["n11ProductId"]) == D("productId"));
                if (u.Key != null) Store.Remove("n11.urunler", u.Key);
                yanit = u.Key != null ? Sonuc("success") : Sonuc("failure", "Ürün bulunamadı");
            }
            var zarf = new XElement(s + "Envelope", new XElement(s + "Body", new XElement(ns + islem, yanit)));
            return Results.Text(zarf.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        }).RequireHost(Host);
    }
}
