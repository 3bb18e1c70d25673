// Stands in for Pazarama's question-answer API (isortagimapi.pazarama.com /QuestionAnswer/..., called by
// src/Services/PazaramaSoruKaynagi.cs): questionTopics, getApprovalAnswersByMerchantSearch (by status,
// barcode, paged), getApprovalAnswerById and sellerAnswer (PUT {questionId, text}: the question becomes
// status 1 with that answer). The Bearer token is one /connect/token gave (PazaramaStub, "pazarama.tokenlar").
// Questions live in "pazarama.sorular" (key "<api key>/<questionId>", seeded; "yasSaat" sets questionDate).
using System.Text.Json.Nodes;

namespace StandIn;

public static class PazaramaSoruStub
{
    const string Host = "isortagimapi.pazarama.com", Kol = "pazarama.sorular", Kok = "/QuestionAnswer";

    static string Satici(HttpContext c)
    {
        string t = c.Request.Headers.Authorization.ToString();
        return t.StartsWith("Bearer ") && Store.Get("pazarama.tokenlar", t[7..]) is JsonNode k ? Vendor.S(k["satici"]) : null;
    }

    static IResult Zarf(JsonNode data, bool basarili = true, string mesaj = null, int kod = 200) =>
        Results.Json(new JsonObject { ["data"] = data, ["success"] = basarili, ["message"] = mesaj }, statusCode: kod);

    static IEnumerable<JsonObject> Sorular(string s) => Store.Of(Kol).Values.OfType<JsonObject>().Where(q => Vendor.S(q["satici"]) == s);

    public static void Map(WebApplication app)
    {
        TrendyolSoruStub.Tarihle(Kol, "questionDate", t => t.ToString("yyyy-MM-ddTHH:mm:sszzz"));

        app.MapPost(Kok + "/questionTopics", (HttpContext c) => Satici(c) == null ? Zarf(null, false, "Unauthorized", 401)
            : Zarf(new JsonArray(new JsonObject { ["id"] = "urun", ["topic"] = "Ürün hakkında" }, new JsonObject { ["id"] = "siparis", ["topic"] = "Sipariş ve kargo" }))).RequireHost(Host);

        app.MapPost(Kok + "/getApprovalAnswersByMerchantSearch", async (HttpContext c) =>
        {
            string s = Satici(c);
            if (s == null) return Zarf(null, false, "Unauthorized", 401);
            var g = JsonNode.Parse(await Store.Body(c.Request)) as JsonObject ?? new JsonObject();
            int p = Math.Max(1, (int?)g["pageIndex"] ?? 1), n = Math.Max(1, (int?)g["pageSize"] ?? 50);
            var liste = Sorular(s).Where(q => (g["questionStatus"] == null || Vendor.S(q["questionStatus"]) == Vendor.S(g["questionStatus"]))
                    && (g["barcode"] == null || Vendor.S(q["barcode"]) == Vendor.S(g["barcode"])))
                .OrderByDescending(q => Vendor.S(q["questionDate"])).ToList();
            return Zarf(new JsonObject
            {
                ["approvalAnswersByMerchantSearchs"] = new JsonArray(liste.Skip((p - 1) * n).Take(n).Select(q => q.DeepClone()).ToArray()),
                ["pageResponse"] = new JsonObject { ["totalCount"] = liste.Count, ["totalPages"] = (liste.Count + n - 1) / n, ["pageIndex"] = p }
            });
        }).RequireHost(Host);

        app.MapGet(Kok + "/getApprovalAnswerById", (HttpContext c, string questionId) =>
        {
            string s = Satici(c);
            if (s == null) return Zarf(null, false, "Unauthorized", 401);
            return Store.Get(Kol, s + "/" + questionId) is JsonObject q ? Zarf(q.DeepClone()) : Zarf(null, false, "Soru bulunamadı", 404);
        }).RequireHost(Host);

        app.MapPut(Kok + "/sellerAnswer", async (HttpContext c) =>
        {
            string s = Satici(c);
            if (s == null) return Zarf(null, false, "Unauthorized", 401);
            var g = JsonNode.Parse(await Store.Body(c.Request)) as JsonObject ?? new JsonObject();
            if (Store.Get(Kol, s + "/" + Vendor.S(g["questionId"])) is not JsonObject q) return Zarf(null, false, "Soru bulunamadı", 404);
            if (Vendor.S(q["questionStatus"]) != "0") return Zarf(null, false, "Soru cevap beklemiyor", 400);
            string metin = Vendor.S(g["text"]).Trim();
            if (metin == "") return Zarf(null, false, "Cevap boş olamaz", 400);
            q["questionStatus"] = 1; q["answer"] = metin;
            return Zarf(null);
        }).RequireHost(Host);
    }
}
