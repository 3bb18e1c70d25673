// Stands in for Trendyol's customer questions API (apigw.trendyol.com /integration/qna/sellers/{sid}/...)
// that src/Trendyol_musteri_sorulari*.cs, Services/TrendyolOtomatikSoruCevap.cs, TrendyolSoruDurumu.cs and
// MobilCevapGondericisi.cs call: the question list (questions/filter, by creationDate window and status),
// one question (questions/{id}) and the answer (POST questions/{id}/answers {text}: the question becomes
// ANSWERED with that text). Questions live in "trendyol.sorular" (key "<seller>/<id>", seeded from
// stubs/data/sorular.json; a seed's "yasSaat" sets creationDate that many hours before the server started).
// Also the customers' side for tests and tries: POST /__standin/ekle/<collection>/<key> adds a question
// (or a Trendyol seller account, "trendyol.saticilar").
using System.Text.Json.Nodes;

namespace StandIn;

public static class TrendyolSoruStub
{
    const string Host = "apigw.trendyol.com";
    const string Kok = "/integration/qna/sellers/{sid}/questions";
    const string Kol = "trendyol.sorular";

    static bool Yetkili(HttpContext c) => c.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);
    static IResult Yetkisiz() => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "Unauthorized" }) }, statusCode: 401);
    static IResult Hata(int kod, string m) => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = m }) }, statusCode: kod);

    /// <summary>Seeds with "yasSaat" get a creationDate relative to now (also used by the other question stubs).</summary>
    public static void Tarihle(string koleksiyon, string alan, Func<DateTimeOffset, JsonNode> deger)
    {
        foreach (var d in Store.Of(koleksiyon).Values.OfType<JsonObject>())
            if (d["yasSaat"] != null && d[alan] == null)
                d[alan] = deger(DateTimeOffset.Now.AddHours(-(double)d["yasSaat"]));
    }

    public static void Map(WebApplication app)
    {
        Tarihle(Kol, "creationDate", t => t.ToUnixTimeMilliseconds());

        // The customers' side (not a Trendyol endpoint): a test or a person asks a question of a store (or
        // opens a Trendyol seller account), POST /__standin/ekle/<collection>/<key> with the document in
        // the marketplace's shape.
        app.MapPost("/__standin/ekle/{koleksiyon}/{*anahtar}", async (HttpContext c, string koleksiyon, string anahtar) =>
        {
            if (!koleksiyon.EndsWith(".sorular") && koleksiyon != "trendyol.saticilar") return Results.NotFound();
            Store.Put(koleksiyon, anahtar, JsonNode.Parse(await Store.Body(c.Request)));
            foreach (var (alan, tarih) in new (string, Func<DateTimeOffset, JsonNode>)[] { ("creationDate", t => t.ToUnixTimeMilliseconds()),
                ("createdAt", t => t.ToString("yyyy-MM-ddTHH:mm:sszzz")), ("questionDate", t => t.ToString(koleksiyon.StartsWith("n11") ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:sszzz")) })
                Tarihle(koleksiyon, alan, tarih);
            return Results.Ok();
        });

        app.MapGet(Kok + "/filter", (HttpContext c, string sid, int? page, int? size, long? startDate, long? endDate, string status) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            var liste = Store.Of(Kol).Values.OfType<JsonObject>()
                .Where(q => Vendor.S(q["saticiId"]) == sid
                    && (!startDate.HasValue || (long)q["creationDate"] >= startDate) && (!endDate.HasValue || (long)q["creationDate"] <= endDate)
                    && (string.IsNullOrEmpty(status) || Vendor.S(q["status"]) == status))
                .OrderByDescending(q => (long)q["creationDate"]).ToList();
            int s = Math.Max(1, size ?? 50), p = Math.Max(0, page ?? 0);
            return Results.Json(new JsonObject
            {
                ["content"] = new JsonArray(liste.Skip(p * s).Take(s).Select(q => q.DeepClone()).ToArray()),
                ["page"] = p, ["size"] = s, ["totalElements"] = liste.Count, ["totalPages"] = (liste.Count + s - 1) / s
            });
        }).RequireHost(Host);

        app.MapGet(Kok + "/{id}", (HttpContext c, string sid, string id) =>
            !Yetkili(c) ? Yetkisiz() : Store.Get(Kol, sid + "/" + id) is JsonObject q ? Results.Json(q) : Hata(404, "Soru bulunamadı")).RequireHost(Host);

        app.MapPost(Kok + "/{id}/answers", async (HttpContext c, string sid, string id) =>
        {
            if (!Yetkili(c)) return Yetkisiz();
            if (Store.Get(Kol, sid + "/" + id) is not JsonObject q) return Hata(404, "Soru bulunamadı");
            string metin = "";
            try { metin = Vendor.S(JsonNode.Parse(await Store.Body(c.Request))?["text"]).Trim(); } catch { }
            if (metin.Length < 10 || metin.Length > 2000) return Hata(400, "Cevap 10 ile 2000 karakter arasında olmalı");
            if (Vendor.S(q["status"]) != "WAITING_FOR_ANSWER") return Hata(400, "Soru cevap beklemiyor");
            q["status"] = "ANSWERED";
            q["answer"] = new JsonObject { ["text"] = metin, ["creationDate"] = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            return Results.Ok();
        }).RequireHost(Host);
    }
}
