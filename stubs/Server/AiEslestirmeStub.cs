// Plain stand-in for the product-matching AI server (ai.normerex.example: Trendyol product matching;
// ai.queue-host.example: the other marketplaces' matching): the proxy (POST /v1/proxy, "embeddings" and
// "chat/completions"), the long-job path (/v1/jobs), the per-product GPU turns (/v1/product-turns,
// /v1/queue/status) and the per-product charge (/v1/billing/charge, 1 kuruş from the member's balance).
// No model runs: embeddings are AiProxyStub's hashed word vectors of the text, and a chat answer is built from the
// JSON input in the user message by word overlap with the product's name, category and description
// (free-text prompts: from the product lines of the prompt).
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class AiEslestirmeStub
{
    static readonly string[] Hostlar = { "ai.normerex.example", "ai.queue-host.example" };

    static string Katla(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in (s ?? "").ToLowerInvariant())
            sb.Append(ch switch { 'ı' or 'i' or 'İ' => 'i', 'ğ' => 'g', 'ü' => 'u', 'ş' => 's', 'ö' => 'o', 'ç' => 'c', _ => char.IsLetterOrDigit(ch) ? ch : ' ' });
        return sb.ToString();
    }

    /// <summary>Words of 3+ letters, each cut to its first 5 letters so that inflected forms meet.</summary>
    static List<string> Kokler(string s) =>
        Katla(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(k => k.Length >= 3).Select(k => k.Length > 5 ? k[..5] : k).ToList();

    static int Ortak(string a, string b)
    {
        var x = Kokler(a).ToHashSet();
        return Kokler(b).Distinct().Count(x.Contains);
    }

    /// <summary>The same word-hash vectors as the vendor's embedding server stand-in (AiProxyStub), so that vectors from both compare.</summary>
    static JsonArray Vektor(string metin) => new JsonArray(AiProxyStub.Vektor(metin).Select(x => (JsonNode)x).ToArray());

    static JsonObject Json(string s) { try { return JsonNode.Parse(s) as JsonObject ?? new(); } catch { return new(); } }

    /// <summary>The text of the last user message (text parts, or the whole string).</summary>
    static string Metin(JsonObject payload)
    {
        var mesaj = (payload?["messages"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(m => Vendor.S(m["role"]) == "user");
        var icerik = mesaj?["content"];
        string metin = icerik is JsonArray p
            ? string.Join(" ", p.OfType<JsonObject>().Where(x => Vendor.S(x["type"]) == "text").Select(x => Vendor.S(x["text"])))
            : Vendor.S(icerik);
        return metin;
    }

    /// <summary>The JSON input the caller put in the user message.</summary>
    static JsonObject Girdi(string metin)
    {
        int i = metin.IndexOf('{');
        return i < 0 ? new JsonObject() : Json(metin[i..]);
    }

    /// <summary>
    /// Free-text attribute prompt ("- Renk | Zorunlu ..." lines and "Renk: Beyaz" product lines): each listed
    /// attribute gets the product line of the same name, else a value from the text that the prompt allows.
    /// </summary>
    static JsonObject MetinOzellikleri(string metin)
    {
        var satirlar = metin.Split('\n').Select(x => x.Trim()).ToList();
        var alanlar = satirlar.Where(x => !x.StartsWith("-") && x.Contains(':'))
            .Select(x => (ad: x[..x.IndexOf(':')].Trim(), deger: x[(x.IndexOf(':') + 1)..].Trim()))
            .Where(x => x.deger != "").GroupBy(x => Katla(x.ad)).ToDictionary(g => g.Key, g => g.First().deger);
        var cevap = new JsonObject();
        foreach (string s in satirlar.Where(x => x.StartsWith("- ")))
        {
            string ad = s[2..].Split('|')[0].Trim();
            if (alanlar.TryGetValue(Katla(ad), out string deger)) cevap[ad] = deger;
        }
        return cevap;
    }

    static string Urun(JsonObject g) => string.Join(" ", new[] { "productName", "urun_adi", "sourceCategory", "kaynak_kategori", "description", "aciklama" }.Select(k => Vendor.S(g[k])));

    static long L(string s) => long.TryParse(s, out long n) ? n : 0;

    static string Yaprak(string yol) => yol.Split('>').Last().Trim();

    /// <summary>Options ranked by overlap of their path (leaf counted twice) with the product's name and description.</summary>
    static List<(int id, int puan)> Sirala(JsonObject g, JsonArray secenekler)
    {
        string urun = Urun(g);
        return (secenekler ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => { string yol = Vendor.S(o["categoryPath"] ?? o["path"] ?? o["name"]); return (id: (int)(long.TryParse(Vendor.S(o["optionId"] ?? o["id"]), out long n) ? n : 0), puan: Ortak(urun, yol) + Ortak(urun, Yaprak(yol))); })
            .OrderByDescending(x => x.puan).ThenBy(x => x.id).ToList();
    }

    static JsonObject Ozellikler(JsonObject g, bool onarim)
    {
        string urun = Urun(g) + " " + Vendor.S(g["sourceColor"]) + " " + Vendor.S(g["sourceSize"]);
        var secimler = new JsonArray();
        foreach (var a in (g["attributes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var adaylar = (a["candidateValues"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var bulunan = adaylar.FirstOrDefault(v => Vendor.S(v["value"]).Length > 0 && Kokler(Vendor.S(v["value"])).All(k => Kokler(urun).Contains(k)));
            if (bulunan != null)
                secimler.Add(new JsonObject { ["attributeId"] = a["attributeId"]?.DeepClone(), ["valueId"] = bulunan["id"]?.DeepClone(), ["confidence"] = 90, ["evidenceSource"] = "text", ["evidence"] = Vendor.S(bulunan["value"]) });
            else if (a["allowCustom"]?.GetValue<bool>() == true && Katla(Vendor.S(a["name"])).Contains("renk") && Vendor.S(g["sourceColor"]) != "")
                secimler.Add(new JsonObject { ["attributeId"] = a["attributeId"]?.DeepClone(), ["valueId"] = 0, ["customValue"] = Vendor.S(g["sourceColor"]), ["confidence"] = 90, ["evidenceSource"] = "source_field", ["evidence"] = Vendor.S(g["sourceColor"]) });
            else if (onarim && a["required"]?.GetValue<bool>() == true)
            {
                var genel = adaylar.FirstOrDefault(v => new[] { "belirtilmemis", "diger", "standart", "yok", "tek ebat" }.Contains(Katla(Vendor.S(v["value"])).Trim()));
                if (genel != null)
                    secimler.Add(new JsonObject { ["attributeId"] = a["attributeId"]?.DeepClone(), ["valueId"] = genel["id"]?.DeepClone(), ["confidence"] = 80, ["evidenceSource"] = "required_general", ["evidence"] = "" });
            }
        }
        return new JsonObject { ["selections"] = secimler };
    }

    /// <summary>The chat answer for one operation, built from its JSON input.</summary>
    static JsonObject Cevap(string islem, JsonObject g, string metin)
    {
        switch (islem)
        {
            case "ATTRIBUTE": return MetinOzellikleri(metin);
            case "CATEGORY_SELECT":
            {
                // "ID: 12 | Yol: A > B" lines against the "Ad:", "Kaynak Kategori:" and "Açıklama:" lines.
                var satirlar = metin.Split('\n').Select(x => x.Trim()).ToList();
                string urun = string.Join(" ", satirlar.Where(x => x.StartsWith("Ad:") || x.StartsWith("Kaynak Kategori:") || x.StartsWith("Açıklama:")));
                var secim = satirlar.Where(x => x.StartsWith("ID:") && x.Contains("| Yol:"))
                    .Select(x => (id: L(x[3..x.IndexOf('|')].Trim()), yol: x[(x.IndexOf("Yol:") + 4)..].Trim()))
                    .Select(x => (x.id, x.yol, puan: Ortak(urun, x.yol) + Ortak(urun, Yaprak(x.yol)))).OrderByDescending(x => x.puan).FirstOrDefault();
                return new JsonObject { ["CategoryId"] = secim.id, ["CategoryPath"] = secim.yol, ["Confidence"] = secim.puan > 0 ? 85 : 40, ["Reason"] = "Ürün adıyla ortak sözcükler" };
            }
            case "TY_CATEGORY_FINAL":
            {
                var s = Sirala(g, g["candidates"] as JsonArray).FirstOrDefault();
                return new JsonObject { ["optionId"] = s.id, ["confidence"] = s.puan > 0 ? 90 : 40 };
            }
            case "TY_CATEGORY_AUDIT":
            {
                int onerilen = (int)(long.TryParse(Vendor.S(g["proposedOptionId"]), out long n) ? n : 0);
                bool uygun = Ortak(Urun(g), Yaprak(Vendor.S(g["proposedCategoryName"]))) > 0;
                return new JsonObject { ["optionId"] = uygun ? onerilen : 0, ["confidence"] = uygun ? 90 : 30 };
            }
            case "TY_CATEGORY_TREE":
            {
                var s = Sirala(g, g["options"] as JsonArray);
                var iyi = s.Where(x => x.puan > 0).Select(x => (JsonNode)x.id).ToArray();
                return new JsonObject { ["optionIds"] = new JsonArray(iyi.Length > 0 ? iyi : s.Take(1).Select(x => (JsonNode)x.id).ToArray()) };
            }
            case "TY_PRODUCT_FINGERPRINT":
            {
                var kelimeler = Vendor.S(g["productName"]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string tur = string.Join(" ", kelimeler.Skip(Math.Max(0, kelimeler.Length - 2)));
                return new JsonObject { ["productType"] = tur, ["categoryKeywords"] = new JsonArray(kelimeler.Reverse().Take(3).Select(x => (JsonNode)x).ToArray()), ["confidence"] = 80 };
            }
            case "TY_ATTRIBUTES": return Ozellikler(g, false);
            case "TY_REQUIRED_REPAIR": return Ozellikler(g, true);
            case "TY_FINAL_AUDIT": return new JsonObject { ["corrections"] = new JsonArray() };
            case "TY_VARIANT_COLUMNS": return new JsonObject { ["mappings"] = new JsonArray() };
            default: return AiStub.Cevap(islem, g);
        }
    }

    /// <summary>The ai_response for one request of the proxy or the job path.</summary>
    static JsonObject AiYaniti(JsonObject istek)
    {
        var payload = istek["ai_payload"] as JsonObject ?? new JsonObject();
        if (Vendor.S(istek["endpoint"]) == "embeddings")
        {
            var girdiler = payload["input"] is JsonArray a ? a.Select(Vendor.S).ToList() : new List<string> { Vendor.S(payload["input"]) };
            return new JsonObject
            {
                ["object"] = "list",
                ["model"] = Vendor.S(payload["model"]),
                ["data"] = new JsonArray(girdiler.Select((t, i) => (JsonNode)new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = Vektor(t) }).ToArray())
            };
        }
        string metin = Metin(payload), islem = Vendor.S(istek["islem_tipi"]);
        // TEXT_ENHANCE asks for plain text: the product name and description lines of the prompt, cleaned.
        string icerik = islem == "TEXT_ENHANCE"
            ? string.Join(" ", metin.Split('\n').Where(x => x.StartsWith("Ürün Adı:") || x.StartsWith("Eski Açıklama:")).Select(x => x[(x.IndexOf(':') + 1)..].Trim()))
            : Cevap(islem, Girdi(metin), metin).ToJsonString();
        return new JsonObject
        {
            ["model"] = Vendor.S(payload["model"]),
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = icerik }, ["finish_reason"] = "stop" }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = 0, ["completion_tokens"] = 0, ["total_tokens"] = 0 }
        };
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/proxy", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            return Vendor.Tamam(new JsonObject { ["ai_response"] = AiYaniti(g) });
        }).RequireHost(Hostlar);

        app.MapPost("/v1/jobs", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            string id = Guid.NewGuid().ToString("N")[..16];
            Store.Put("ai_isleri", id, new JsonObject { ["status"] = "completed", ["ai_response"] = AiYaniti(g) });
            return Vendor.Tamam(new JsonObject { ["job_id"] = id, ["status"] = "queued", ["reused"] = false });
        }).RequireHost(Hostlar);

        app.MapGet("/v1/jobs/{id}", (HttpContext c, string id) =>
        {
            if (Vendor.Uye(c) == null) return Vendor.Red();
            var j = Store.Get("ai_isleri", id);
            return j == null ? Results.Json(new JsonObject { ["success"] = false, ["status"] = "failed", ["message"] = "İş bulunamadı." }, statusCode: 404) : Results.Json(j);
        }).RequireHost(Hostlar);

        app.MapPost("/v1/jobs/{id}/cancel", (HttpContext c, string id) =>
        {
            var j = Store.Get("ai_isleri", id);
            if (j != null && Vendor.S(j["status"]) != "completed") j["status"] = "cancelled";
            return Vendor.Tamam();
        }).RequireHost(Hostlar);

        // A product turn runs at once (no other GPU work here); the queue reports it until it is finished.
        app.MapPost("/v1/product-turns", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            Store.Put("ai_urun_siralari", Vendor.S(g["product_turn_id"]), new JsonObject { ["urun_kodu"] = Vendor.S(g["urun_kodu"]), ["status"] = "running" });
            return Vendor.Tamam(new JsonObject { ["status"] = "running", ["position"] = 0 });
        }).RequireHost(Hostlar);

        app.MapPost("/v1/product-turns/{id}/finish", (HttpContext c, string id) =>
        {
            if (Vendor.Uye(c) == null) return Vendor.Red();
            Store.Remove("ai_urun_siralari", id);
            return Vendor.Tamam();
        }).RequireHost(Hostlar);

        app.MapPost("/v1/queue/status", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            var s = Store.Get("ai_urun_siralari", Vendor.S(g["referans_id"]));
            return Vendor.Tamam(new JsonObject { ["status"] = s == null ? "not_found" : Vendor.S(s["status"]), ["position"] = 0 });
        }).RequireHost(Hostlar);

        // One charge per reference_id: 0.01 TL from the member's balance; refused (402) when it does not cover it.
        app.MapPost("/v1/billing/charge", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            lock (u)
            {
                decimal bakiye = decimal.TryParse(Vendor.S(u["bakiye_tl"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal b) ? b : 0;
                string referans = Vendor.S(u["email"]) + "|" + Vendor.S(g["reference_id"]);
                if (Store.Get("ai_ucretler", referans) == null)
                {
                    if (bakiye < 0.01m) return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Yetersiz bakiye." }, statusCode: 402);
                    bakiye -= 0.01m;
                    u["bakiye_tl"] = bakiye;
                    Store.Put("ai_ucretler", referans, g);
                }
                return Vendor.Tamam(new JsonObject { ["billed"] = new JsonObject { ["enabled"] = true, ["tl_tutar"] = "0.01", ["sonraki_bakiye_tl"] = bakiye.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) } });
            }
        }).RequireHost(Hostlar);
    }
}
