// Stands in for ÇiçekSepeti's seller questions API (apis.ciceksepeti.com /api/v1/sellerquestions, called
// by src/Services/CiceksepetiSoruKaynagi.cs): the list (Answered, CreateStartDate/CreateEndDate as Unix ms,
// Page → {items, hasNextPage}) and the answer (PUT sellerquestions/{id} {answer}: the question becomes
// answered). x-api-key must be a store's key in "magazalar.ciceksepeti". Questions live in
// "ciceksepeti.sorular" (key "<api key>/CS-<id>", seeded; "yasSaat" sets questionDate).
using System.Text.Json.Nodes;

namespace StandIn;

public static class CiceksepetiSoruStub
{
    const string Host = "apis.ciceksepeti.com", Kol = "ciceksepeti.sorular", Kok = "/api/v1/sellerquestions";

    static string Satici(HttpContext c)
    {
        string k = c.Request.Headers["x-api-key"].ToString();
        return k != "" && Store.Of("magazalar.ciceksepeti").Values.Any(m => Vendor.S(m["api_key"]) == k) ? k : null;
    }

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    public static void Map(WebApplication app)
    {
        TrendyolSoruStub.Tarihle(Kol, "questionDate", t => t.ToString("yyyy-MM-ddTHH:mm:sszzz"));

        app.MapGet(Kok, (HttpContext c, bool? Answered, long? CreateStartDate, long? CreateEndDate, int? Page) =>
        {
            string s = Satici(c);
            if (s == null) return Yetkisiz();
            long T(JsonObject q) => DateTimeOffset.Parse(Vendor.S(q["questionDate"])).ToUnixTimeMilliseconds();
            var liste = Store.Of(Kol).Values.OfType<JsonObject>().Where(q => Vendor.S(q["satici"]) == s
                    && (!Answered.HasValue || ((bool?)q["answered"] ?? false) == Answered)
                    && (!CreateStartDate.HasValue || T(q) >= CreateStartDate) && (!CreateEndDate.HasValue || T(q) <= CreateEndDate))
                .OrderByDescending(T).ToList();
            int p = Math.Max(1, Page ?? 1), n = 20;
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray(liste.Skip((p - 1) * n).Take(n).Select(q => q.DeepClone()).ToArray()),
                ["hasNextPage"] = liste.Count > p * n
            });
        }).RequireHost(Host);

        app.MapPut(Kok + "/{id}", async (HttpContext c, string id) =>
        {
            string s = Satici(c);
            if (s == null) return Yetkisiz();
            if (Store.Get(Kol, s + "/CS-" + id) is not JsonObject q) return Results.Json(new JsonObject { ["message"] = "Soru bulunamadı" }, statusCode: 404);
            string metin = "";
            try { metin = Vendor.S(JsonNode.Parse(await Store.Body(c.Request))?["answer"]).Trim(); } catch { }
            if (metin == "") return Results.Json(new JsonObject { ["message"] = "answer boş olamaz" }, statusCode: 400);
            if ((bool?)q["answered"] == true) return Results.Json(new JsonObject { ["message"] = "Soru zaten cevaplanmış" }, statusCode: 400);
            q["answered"] = true; q["answer"] = metin;
            return Results.Ok();
        }).RequireHost(Host);
    }
}
