// Stands in for Hepsiburada's "Satıcıya Sor" API (api-asktoseller-merchant.hepsiburada.com, called by
// src/Services/HepsiburadaSoruKaynagi.cs): the waiting issues (GET /api/v1.0/issues?status=1), one issue
// (GET /api/v1.0/issues/{no}) and the answer (POST .../{no}/answer, multipart "Answer": the merchant's
// message is added and the issue becomes status 2). Basic merchantId:service key of a store in
// "magazalar.hepsiburada". Issues live in "hepsiburada.sorular" (key "<merchantId>/<issueNumber>", seeded
// from stubs/data/sorular.json; "yasSaat" sets createdAt and a 48-hour expireDate).
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class HepsiburadaSoruStub
{
    const string Host = "api-asktoseller-merchant.hepsiburada.com", Kol = "hepsiburada.sorular", Kok = "/api/v1.0/issues";

    static string Satici(HttpContext c)
    {
        try
        {
            string a = c.Request.Headers.Authorization.ToString();
            var p = Encoding.UTF8.GetString(Convert.FromBase64String(a[6..])).Split(':', 2);
            return Store.Of("magazalar.hepsiburada").Values.Any(m => Vendor.S(m["magaza_id"]) == p[0] && Vendor.S(m["servis_anahtari"]) == p[1]) ? p[0] : null;
        }
        catch { return null; }
    }

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    public static void Map(WebApplication app)
    {
        TrendyolSoruStub.Tarihle(Kol, "createdAt", t => t.ToString("yyyy-MM-ddTHH:mm:sszzz"));
        TrendyolSoruStub.Tarihle(Kol, "expireDate", t => t.AddHours(48).ToString("yyyy-MM-ddTHH:mm:sszzz"));

        app.MapGet(Kok, (HttpContext c, int? status, int? page, int? size) =>
        {
            string s = Satici(c);
            if (s == null) return Yetkisiz();
            int n = Math.Max(1, size ?? 50), p = Math.Max(1, page ?? 1);
            var liste = Store.Of(Kol).Values.OfType<JsonObject>()
                .Where(q => Vendor.S(q["satici"]) == s && (!status.HasValue || (int)q["status"] == status))
                .OrderByDescending(q => Vendor.S(q["createdAt"])).Skip((p - 1) * n).Take(n).Select(q => q.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["data"] = new JsonArray(liste) });
        }).RequireHost(Host);

        app.MapGet(Kok + "/{no}", (HttpContext c, string no) =>
        {
            string s = Satici(c);
            if (s == null) return Yetkisiz();
            return Store.Get(Kol, s + "/" + no) is JsonObject q ? Results.Json(q) : Results.Json(new JsonObject { ["message"] = "Not found" }, statusCode: 404);
        }).RequireHost(Host);

        app.MapPost(Kok + "/{no}/answer", async (HttpContext c, string no) =>
        {
            string s = Satici(c);
            if (s == null) return Yetkisiz();
            if (Store.Get(Kol, s + "/" + no) is not JsonObject q) return Results.Json(new JsonObject { ["message"] = "Not found" }, statusCode: 404);
            string cevap = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync())["Answer"].ToString().Trim() : "";
            if (cevap == "") return Results.Json(new JsonObject { ["message"] = "Answer is required" }, statusCode: 400);
            if ((int)q["status"] != 1) return Results.Json(new JsonObject { ["message"] = "Issue is not waiting for an answer" }, statusCode: 400);
            (q["conversations"] as JsonArray)?.Add(new JsonObject { ["from"] = "Merchant", ["content"] = cevap });
            q["status"] = 2;
            return Results.Ok();
        }).RequireHost(Host);
    }
}
