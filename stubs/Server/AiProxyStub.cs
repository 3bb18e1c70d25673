// Stands in for the vendor's embedding AI server (ai.entegrasyon.example, src/Services/QwenVektorServisi.cs):
// the proxy (POST /v1/proxy, "embeddings") and its GPU queue (/v1/product-turns, /v1/product-turns/{id}/finish,
// /v1/queue/status: every ticket runs at once, the tickets are kept in "ai.biletler"). A plain stand-in:
// each text gets a word-hash vector of 2560 numbers (texts sharing words come out close). Calls need a
// signed-in member's token.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class AiProxyStub
{
    const string Host = "ai.entegrasyon.example";
    const int Boyut = 2560;
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    static int Kova(string s) => (int)(Encoding.UTF8.GetBytes(s).Aggregate(2166136261u, (h, b) => (h ^ b) * 16777619u) % Boyut);

    /// <summary>Each word (and its first 5 letters, for Turkish suffixes) adds to one slot; the vector is unit length.</summary>
    public static float[] Vektor(string metin)
    {
        var v = new float[Boyut];
        foreach (var k in new string((metin ?? "").ToLower(Tr).Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray())
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            v[Kova(k)] += 1f;
            if (k.Length > 5) v[Kova(k[..5] + "*")] += 1f;
        }
        float n = MathF.Sqrt(v.Sum(x => x * x));
        if (n > 0) for (int i = 0; i < Boyut; i++) v[i] /= n;
        return v;
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/proxy", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            var yuk = g["ai_payload"] as JsonObject ?? new JsonObject();
            if (Vendor.S(g["endpoint"]) == "embeddings")
            {
                var girdiler = yuk["input"] is JsonArray a ? a.Select(Vendor.S).ToList() : new List<string> { Vendor.S(yuk["input"]) };
                return Vendor.Tamam(new JsonObject { ["ai_response"] = new JsonObject
                {
                    ["model"] = Vendor.S(yuk["model"]),
                    ["embeddings"] = new JsonArray(girdiler.Select(t => (JsonNode)new JsonArray(Vektor(t).Select(x => (JsonNode)x).ToArray())).ToArray())
                } });
            }
            return Vendor.Hata("Bilinmeyen endpoint: " + Vendor.S(g["endpoint"]));
        }).RequireHost(Host);

        app.MapPost("/v1/product-turns", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            Store.Put("ai.biletler", Vendor.S(g["product_turn_id"]), new JsonObject { ["status"] = "running", ["urun_kodu"] = Vendor.S(g["urun_kodu"]) });
            return Vendor.Tamam(new JsonObject { ["status"] = "running" });
        }).RequireHost(Host);
        app.MapPost("/v1/product-turns/{id}/finish", (string id) =>
        {
            if (Store.Get("ai.biletler", id) is JsonObject b) b["status"] = "finished";
            return Vendor.Tamam();
        }).RequireHost(Host);
        app.MapPost("/v1/queue/status", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            return Vendor.Tamam(new JsonObject { ["status"] = Vendor.S(Store.Get("ai.biletler", Vendor.S(g["referans_id"]))?["status"]), ["position"] = 0, ["active"] = 1 });
        }).RequireHost(Host);
    }
}
