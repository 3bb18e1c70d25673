// Plain stand-in for the customer-question AI (ai.normerex.example POST /v1/soru-cevap, called by
// src/Services/TrendyolSoruCevapAi.cs in the proxy's shape: {islem_tipi, ai_payload{messages}} →
// {success, ai_response.choices[0].message.content}). No model runs: the draft answer is built from the
// question and product in the user message; the image and web-research steps report nothing found.
using System.Text.Json.Nodes;

namespace StandIn;

public static class AiSoruCevapStub
{
    static JsonObject Json(string s) { try { return JsonNode.Parse(s) as JsonObject ?? new(); } catch { return new(); } }

    static JsonObject Cevap(string islem, JsonObject g)
    {
        switch (islem)
        {
            case "SORU_CEVAP_TASLAK":
            {
                string soru = Vendor.S(g["soru"]), urun = Vendor.S(g["urun"]?["ad"]);
                if (urun == "") urun = Vendor.S(g["pazaryeri_urun_adi"]);
                string not = Vendor.S(g["satici_notu"]);
                string kucuk = soru.ToLowerInvariant();
                bool marka = kucuk.Contains("orijinal") || kucuk.Contains("marka");
                string sinif = kucuk.Contains("kargo") || kucuk.Contains("sipariş") ? "kargo" : kucuk.Contains("iade") ? "iade" : "urun";
                return new JsonObject
                {
                    ["cevap"] = "Merhaba, " + (urun == "" ? "ürünümüz" : urun) + " hakkındaki \"" + soru.Trim() + "\" sorunuz için teşekkür ederiz. "
                        + (not != "" ? not.Trim() + " " : "") + "İyi alışverişler dileriz.",
                    ["sinif"] = sinif, ["emin"] = not != "", ["elle_kontrol"] = marka
                };
            }
            case "SORU_GORSEL": return new JsonObject { ["gozlem"] = "" };
            case "SORU_ARASTIRMA": return new JsonObject { ["bulundu"] = false, ["ozet"] = "", ["kaynaklar"] = new JsonArray() };
            default: return new JsonObject();
        }
    }

    public static void Map(WebApplication app) =>
        app.MapPost("/v1/soru-cevap", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            var mesaj = (g["ai_payload"]?["messages"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(m => Vendor.S(m["role"]) == "user");
            var icerik = mesaj?["content"];
            string metin = icerik is JsonArray parcalar
                ? string.Join(" ", parcalar.OfType<JsonObject>().Where(p => Vendor.S(p["type"]) == "text").Select(p => Vendor.S(p["text"])))
                : Vendor.S(icerik);
            string yanit = Cevap(Vendor.S(g["islem_tipi"]), Json(metin)).ToJsonString();
            return Vendor.Tamam(new JsonObject
            {
                ["ai_response"] = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = yanit } }) }
            });
        }).RequireHost("ai.normerex.example");
}
