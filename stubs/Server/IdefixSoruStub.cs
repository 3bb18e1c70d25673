// Stands in for İdefix's product questions API (merchantapi.idefix.com /pim/vendor/{vendor}/question...,
// called by src/Services/IdefixSoruKaynagi.cs): the list (question/filter, newest first, from startDate),
// one question (question/{id}) and the answer (POST question/{id}/answer {answer_body}: added to
// productQuestionAnswer). X-API-KEY is base64("key:secret") of the store in "magazalar.idefix".
// Questions live in "idefix.sorular" (key "<vendor>/<id>", seeded; "yasSaat" sets createdAt).
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class IdefixSoruStub
{
    const string Host = "merchantapi.idefix.com", Kol = "idefix.sorular";

    static bool Yetkili(HttpContext c, string vendor)
    {
        try
        {
            var p = Encoding.UTF8.GetString(Convert.FromBase64String(c.Request.Headers["X-API-KEY"].ToString())).Split(':', 2);
            return Store.Of("magazalar.idefix").Values.Any(m => Vendor.S(m["magaza_id"]) == vendor && Vendor.S(m["api_key"]) == p[0] && Vendor.S(m["api_secret_key"]) == p[1]);
        }
        catch { return false; }
    }

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401);

    public static void Map(WebApplication app)
    {
        TrendyolSoruStub.Tarihle(Kol, "createdAt", t => t.ToString("yyyy-MM-ddTHH:mm:sszzz"));

        app.MapGet("/pim/vendor/{vendor}/question/filter", (HttpContext c, string vendor, int? page, int? limit, long? startDate) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            int n = Math.Max(1, limit ?? 50), p = Math.Max(1, page ?? 1);
            var liste = Store.Of(Kol).Values.OfType<JsonObject>().Where(q => Vendor.S(q["satici"]) == vendor
                    && (!startDate.HasValue || DateTimeOffset.Parse(Vendor.S(q["createdAt"])).ToUnixTimeMilliseconds() >= startDate))
                .OrderByDescending(q => Vendor.S(q["createdAt"])).Skip((p - 1) * n).Take(n).Select(q => q.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["items"] = new JsonArray(liste) });
        }).RequireHost(Host);

        app.MapGet("/pim/vendor/{vendor}/question/{id}", (HttpContext c, string vendor, string id) =>
            !Yetkili(c, vendor) ? Yetkisiz() : Store.Get(Kol, vendor + "/" + id) is JsonObject q ? Results.Json(q)
            : Results.Json(new JsonObject { ["message"] = "Not found" }, statusCode: 404)).RequireHost(Host);

        app.MapPost("/pim/vendor/{vendor}/question/{id}/answer", async (HttpContext c, string vendor, string id) =>
        {
            if (!Yetkili(c, vendor)) return Yetkisiz();
            if (Store.Get(Kol, vendor + "/" + id) is not JsonObject q) return Results.Json(new JsonObject { ["message"] = "Not found" }, statusCode: 404);
            string metin = "";
            try { metin = Vendor.S(JsonNode.Parse(await Store.Body(c.Request))?["answer_body"]).Trim(); } catch { }
            if (metin == "") return Results.Json(new JsonObject { ["message"] = "answer_body is required" }, statusCode: 400);
            if ((q["productQuestionAnswer"] as JsonArray)?.Count > 0) return Results.Json(new JsonObject { ["message"] = "Already answered" }, statusCode: 400);
            q["productQuestionAnswer"] = new JsonArray(new JsonObject { ["answer_body"] = metin, ["createdAt"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") });
            return Results.Ok();
        }).RequireHost(Host);
    }
}
