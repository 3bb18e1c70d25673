// Plain stand-in for the field-filling AI proxy (ai.proxy.example, POST /v1/proxy) that
// src/Services/HbAiDoldurucu.cs (Hepsiburada missing-info fix) and AmazonAiDoldurucu.cs call: the user
// message is a JSON product with "alanlar" [{alan, baslik, secenekler?}]; the answer is
// {success, ai_response.choices[0].message.content = {"alanlar":{alan: değer}}}, each value the first
// option offered, or a short text made from the field's title when there is no option list.
using System.Text.Json.Nodes;

namespace StandIn;

public static class AiAlanDoldurmaStub
{
    public static void Map(WebApplication app) =>
        app.MapPost("/v1/proxy", async (HttpContext c) =>
        {
            var g = JsonNode.Parse(await Store.Body(c.Request)) as JsonObject ?? new JsonObject();
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            var mesaj = (g["ai_payload"]?["messages"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(m => Vendor.S(m["role"]) == "user");
            JsonObject urun;
            try { urun = JsonNode.Parse(Vendor.S(mesaj?["content"])) as JsonObject ?? new JsonObject(); } catch { urun = new JsonObject(); }
            var alanlar = new JsonObject();
            foreach (var a in (urun["alanlar"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                alanlar[Vendor.S(a["alan"])] = (a["secenekler"] as JsonArray)?.FirstOrDefault() is JsonNode ilk ? Vendor.S(ilk) : "Örnek " + (Vendor.S(a["baslik"]) is var b && b != "" ? b : Vendor.S(a["alan"]));
            string icerik = new JsonObject { ["alanlar"] = alanlar }.ToJsonString();
            return Results.Json(new JsonObject
            {
                ["success"] = true,
                ["ai_response"] = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = icerik } }) }
            });
        }).RequireHost("ai.proxy.example");
}
