// Stands in for Pazarama's seller API (isortagimgiris.pazarama.com/connect/token and
// isortagimapi.pazarama.com, called by src/PazaramaTokenManager.cs, the Ana_form Pazarama files,
// src/PazaramaOtomatikStokVeFiyatGuncelleme.cs, src/SfPazarama.cs and src/PazaramaSiparisCek.cs).
// The token is given for a store's client id/secret (stores "magazalar.pazarama"). Products are kept
// per seller in "pazarama.urunler", key "<client id>/<code>"; product/create stores them (approved)
// and answers with a batch (collection "pazarama.batchler") whose result lists what failed;
// stock/price updates change the kept products; orders are read from "pazarama.siparisler"
// (seeded from stubs/data; field "satici" is the client id).
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class PazaramaStub
{
    const string Api = "isortagimapi.pazarama.com";

    static IResult Zarf(JsonNode data, bool basarili = true, string mesaj = null, int kod = 200) => Results.Json(new JsonObject
    {
        ["data"] = data, ["success"] = basarili, ["messageCode"] = null, ["message"] = mesaj, ["userMessage"] = mesaj
    }, statusCode: kod);

    static string Satici(HttpContext c)
    {
        string t = c.Request.Headers.Authorization.ToString();
        return t.StartsWith("Bearer ") ? Vendor.S(Store.Get("pazarama.tokenlar", t[7..])?["satici"]) : "";
    }

    static JsonObject Urun(string satici, string kod) => Store.Get("pazarama.urunler", satici + "/" + kod) as JsonObject;

    static IEnumerable<JsonObject> Urunler(string satici) => Store.Of("pazarama.urunler")
        .Where(u => u.Key.StartsWith(satici + "/")).OrderBy(u => u.Key).Select(u => u.Value.AsObject());

    static decimal Sayi(JsonNode n) => decimal.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    // updateStock-v2 / updatePrice-v2: {items:[{code, stockCount | listPrice, salePrice}]}. The callers
    // name the code also productCode or barcode, and the stock also quantity.
    static async Task<IResult> Guncelle(HttpContext c, params string[] alanlar)
    {
        string satici = Satici(c);
        if (satici == "") return Zarf(null, false, "Unauthorized", 401);
        var g = JsonNode.Parse(await Store.Body(c.Request));
        var hatalar = new JsonArray();
        foreach (var i in g["items"] as JsonArray ?? new JsonArray())
        {
            string kod = Vendor.S(i["code"] ?? i["productCode"] ?? i["barcode"]);
            var u = Urun(satici, kod);
            if (u == null) { hatalar.Add(kod + ": Ürün bulunamadı"); continue; }
            foreach (var a in alanlar) if ((i[a] ?? (a == "stockCount" ? i["quantity"] : null)) is JsonNode d) u[a] = d.DeepClone();
        }
        return Zarf(new JsonObject { ["batchRequestId"] = Guid.NewGuid().ToString(), ["errors"] = hatalar });
    }

    public static void Map(WebApplication app)
    {
        // The request body, grant_type included, is never read here: only the Basic credentials
        // decide. A standard OAuth2 client-credentials endpoint also requires
        // grant_type=client_credentials and refuses a request without it.
        app.MapPost("/connect/token", (HttpContext c) =>
        {
            string a = c.Request.Headers.Authorization.ToString();
            var p = a.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(a[6..])).Split(':', 2) : new[] { "" };
            bool gecerli = p.Length == 2 && Store.Of("magazalar.pazarama").Values
                .Any(m => Vendor.S(m["api_key"]) == p[0] && Vendor.S(m["api_secret_key"]) == p[1]);
            if (!gecerli) return Results.Json(new JsonObject { ["error"] = "invalid_client" }, statusCode: 400);
            // Tokens are stored with no expiry time, and Satici never checks a token's age, so a
            // token keeps working past the advertised expiresIn of 3600 seconds. Under standard
            // OAuth2, an access token is no longer valid once expiresIn has passed.
            string token = "pz-" + Guid.NewGuid().ToString("N");
            Store.Put("pazarama.tokenlar", token, new JsonObject { ["satici"] = p[0] });
            return Zarf(new JsonObject { ["accessToken"] = token, ["expiresIn"] = 3600, ["tokenType"] = "Bearer" });
        }).RequireHost("isortagimgiris.pazarama.com");

        // {products:[...]} → kept and approved; a product without code, name or price fails in the batch.
        app.MapPost("/product/create", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, false, "Unauthorized", 401);
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var sonuclar = new JsonArray();
            int hatali = 0;
            foreach (var p in g["products"] as JsonArray ?? new JsonArray())
            {
                string kod = Vendor.S(p["code"]);
                string hata = kod == "" ? "Code boş" : Vendor.S(p["name"]) == "" ? "Name boş" : Sayi(p["salePrice"]) <= 0 ? "SalePrice geçersiz" : null;
                if (hata == null)
                {
                    var u = p.DeepClone().AsObject();
                    u["approved"] = true;
                    Store.Put("pazarama.urunler", satici + "/" + kod, u);
                }
                else hatali++;
                sonuclar.Add(new JsonObject { ["code"] = kod, ["status"] = hata == null ? 2 : 3, ["failureReasons"] = hata == null ? new JsonArray() : new JsonArray(hata) });
            }
            string id = Guid.NewGuid().ToString();
            Store.Put("pazarama.batchler", id, new JsonObject
            {
                ["satici"] = satici, ["status"] = 2, ["totalCount"] = sonuclar.Count, ["failedCount"] = hatali, ["batchResult"] = sonuclar
            });
            return Zarf(new JsonObject { ["batchRequestId"] = id });
        }).RequireHost(Api);

        app.MapGet("/product/getProductBatchResult", (HttpContext c, string batchRequestId) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, false, "Unauthorized", 401);
            var b = Store.Get("pazarama.batchler", batchRequestId ?? "");
            if (b == null || Vendor.S(b["satici"]) != satici) return Zarf(null, false, "Batch bulunamadı", 404);
            var d = b.DeepClone().AsObject();
            d.Remove("satici");
            return Zarf(d);
        }).RequireHost(Api);

        // Approved listings, 'Size' per page; the cursor is the index of the next listing.
        app.MapGet("/product/products/approved", (HttpContext c, int? size, string cursor) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, false, "Unauthorized", 401);
            int n = size ?? 100, bas = int.TryParse(cursor, out int k) ? k : 0;
            var liste = Urunler(satici).Where(u => u["approved"]?.GetValue<bool>() == true).ToList();
            var sayfa = liste.Skip(bas).Take(n).Select(u => (JsonNode)new JsonObject
            {
                ["code"] = u["code"]?.DeepClone(), ["groupCode"] = u["groupCode"]?.DeepClone(), ["stockCount"] = u["stockCount"]?.DeepClone(),
                ["salePrice"] = u["salePrice"]?.DeepClone(), ["listPrice"] = u["listPrice"]?.DeepClone()
            }).ToArray();
            return Zarf(new JsonObject { ["sellerProducts"] = new JsonArray(sayfa), ["nextCursor"] = bas + n < liste.Count ? (bas + n).ToString() : null });
        }).RequireHost(Api);

        app.MapGet("/product/products", (HttpContext c, bool? approved, string code, int? page, int? size) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, false, "Unauthorized", 401);
            var liste = Urunler(satici).Where(u => (u["approved"]?.GetValue<bool>() == true) == (approved ?? true)
                && (string.IsNullOrEmpty(code) || Vendor.S(u["code"]) == code)).ToList();
            int n = size ?? 100, p = Math.Max(1, page ?? 1);
            return Zarf(new JsonArray(liste.Skip((p - 1) * n).Take(n).Select(u => u.DeepClone()).ToArray()));
        }).RequireHost(Api);

        app.MapPost("/product/updateStock-v2", (HttpContext c) => Guncelle(c, "stockCount")).RequireHost(Api);
        app.MapPost("/product/updatePrice-v2", (HttpContext c) => Guncelle(c, "listPrice", "salePrice")).RequireHost(Api);

        // {pageSize, pageNumber, startDate, endDate, orderItemStatus?} → the seller's orders in the range.
        app.MapPost("/order/getOrdersForApi", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == "") return Zarf(null, false, "Unauthorized", 401);
            var g = JsonNode.Parse(await Store.Body(c.Request));
            DateTime bas = DateTime.Parse(Vendor.S(g["startDate"])), bit = DateTime.Parse(Vendor.S(g["endDate"]));
            int boyut = (int)Sayi(g["pageSize"]), no = Math.Max(1, (int)Sayi(g["pageNumber"]));
            string durum = Vendor.S(g["orderItemStatus"]);
            var liste = Store.Of("pazarama.siparisler").Values.Where(s => Vendor.S(s["satici"]) == satici)
                .Where(s => DateTime.Parse(Vendor.S(s["orderDate"])) is var t && t >= bas && t < bit)
                .Where(s => durum == "" || (s["items"] as JsonArray ?? new JsonArray()).Any(i => Vendor.S(i["orderItemStatus"]) == durum))
                .OrderBy(s => Vendor.S(s["orderNumber"])).Skip((no - 1) * boyut).Take(boyut)
                .Select(s => { var k = s.DeepClone().AsObject(); k.Remove("satici"); return (JsonNode)k; });
            return Zarf(new JsonArray(liste.ToArray()));
        }).RequireHost(Api);
    }
}
