// Stands in for the vendor's XML publishing service (xml_yayin.php on xml-yayin.example,
// src/Services/XmlYayinServisi.cs): a member creates XML feeds, uploads products in chunks
// (yukle_basla → yukle_parca … → yukle_bitir) and the feed's link then serves those products
// (GET /xml/<anahtar>.xml). Every reply that changes something carries the member's whole state
// (bakiye, yayinlar …) as the program's DurumCoz reads it. The first feed is free; later ones cost
// xml_ucreti from the balance. Feeds live in collection "xml_yayinlar" (key: id).
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorXmlYayinStub
{
    const string Host = "xml-yayin.example";
    const int UcretsizHavuz = 5000;
    const decimal XmlUcreti = 250m;
    static readonly Dictionary<int, decimal> PaketFiyatlari = new() { [1000] = 100m, [5000] = 400m };

    static IEnumerable<JsonObject> Yayinlari(string email) =>
        Store.Of("xml_yayinlar").Values.OfType<JsonObject>().Where(y => Vendor.S(y["email"]) == email).OrderBy(y => (long)y["id"]);

    static decimal Bakiye(string email) => decimal.TryParse(Vendor.S(Store.Get("xml_bakiye", email)), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : 1000m;

    static int Limit(JsonObject y) => (int)y["ucretsiz_pay"] + (y["paketler"] as JsonArray ?? new()).Sum(p => (int)p["boyut"]);

    static JsonObject Durum(string email, long yeniId = 0)
    {
        var liste = Yayinlari(email).ToList();
        return new JsonObject
        {
            ["success"] = true,
            ["aktif_magaza"] = true,
            ["bakiye"] = Bakiye(email),
            ["ucretsiz_havuz"] = UcretsizHavuz,
            ["ucretsiz_kullanilan"] = liste.Sum(y => (int)y["ucretsiz_pay"]),
            ["xml_ucreti"] = XmlUcreti,
            ["ucretsiz_xml_hakki"] = liste.Count == 0,
            ["bayat_saat"] = 24,
            ["azami_parca"] = 100,
            ["yonetici"] = false,
            ["yeni_id"] = yeniId,
            ["paketler"] = new JsonArray(PaketFiyatlari.Select(p => (JsonNode)new JsonObject { ["boyut"] = p.Key, ["fiyat"] = p.Value }).ToArray()),
            ["yayinlar"] = new JsonArray(liste.Select(y =>
            {
                int urun = (y["urunler"] as JsonArray)?.Count ?? 0;
                string link = "https://" + Host + "/xml/" + Vendor.S(y["anahtar"]) + ".xml";
                return (JsonNode)new JsonObject
                {
                    ["id"] = (long)y["id"], ["ad"] = Vendor.S(y["ad"]), ["link"] = link,
                    ["parca_sayisi"] = (int)y["parca_sayisi"], ["urun_sayisi"] = urun, ["kesilen"] = (int)(y["kesilen"] ?? 0),
                    ["limit"] = Limit(y), ["ucretsiz_pay"] = (int)y["ucretsiz_pay"], ["bitis"] = Vendor.S(y["bitis"]),
                    ["ucretsiz"] = (bool)y["ucretsiz"], ["gecerli"] = DateTime.Parse(Vendor.S(y["bitis"])) > DateTime.Now,
                    ["son_yukleme"] = y["son_yukleme"]?.DeepClone(), ["orijinal_resim"] = (bool)(y["orijinal_resim"] ?? true),
                    ["yayinda"] = urun > 0,
                    ["parca_linkleri"] = new JsonArray(Enumerable.Range(1, (int)y["parca_sayisi"]).Where(i => (int)y["parca_sayisi"] > 1)
                        .Select(i => (JsonNode)(link.Replace(".xml", "_" + i + ".xml"))).ToArray()),
                    ["paketler"] = y["paketler"]?.DeepClone() ?? new JsonArray()
                };
            }).ToArray())
        };
    }

    static string Xml(JsonObject y)
    {
        var sb = new System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<urunler>\n");
        foreach (var u in (y["urunler"] as JsonArray ?? new()).OfType<JsonObject>())
        {
            sb.Append("  <urun>");
            foreach (var (k, v) in u)
                sb.Append('<').Append(k).Append('>').Append(System.Security.SecurityElement.Escape(v is JsonValue ? v.ToString() : v?.ToJsonString() ?? "")).Append("</").Append(k).Append('>');
            sb.Append("</urun>\n");
        }
        return sb.Append("</urunler>\n").ToString();
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/xml/{dosya}", (string dosya) =>
        {
            string anahtar = dosya.Split('.', '_')[0];
            var y = Store.Of("xml_yayinlar").Values.OfType<JsonObject>().FirstOrDefault(x => Vendor.S(x["anahtar"]) == anahtar);
            return y == null ? Results.NotFound() : Results.Text(Xml(y), "application/xml; charset=utf-8");
        }).RequireHost(Host);

        app.MapPost("/xml_yayin.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string email = Vendor.S(u["email"]);
            long.TryParse(Vendor.S(g["yayin_id"]), out long yid);
            var y = Store.Get("xml_yayinlar", yid.ToString()) as JsonObject;
            if (y != null && Vendor.S(y["email"]) != email) y = null;
            string action = Vendor.S(g["action"]);
            if (action is not ("durum" or "canli" or "xml_olustur" or "yonetici_limit") && y == null)
                return Vendor.Hata("XML bulunamadı.");
            switch (action)
            {
                case "durum":
                case "canli":
                    return Results.Json(Durum(email));
                case "xml_olustur":
                {
                    string ad = Vendor.S(g["ad"]).Trim();
                    if (ad == "") return Vendor.Hata("XML'e bir ad verin.");
                    bool ucretsiz = !Yayinlari(email).Any();
                    if (!ucretsiz)
                    {
                        if (Bakiye(email) < XmlUcreti) return Vendor.Hata("Bakiyeniz yeni XML için yetersiz.");
                        Store.Put("xml_bakiye", email, JsonValue.Create(Bakiye(email) - XmlUcreti));
                    }
                    long id = Vendor.YeniId("xml_yayinlar");
                    int kalan = Math.Max(0, UcretsizHavuz - Yayinlari(email).Sum(x => (int)x["ucretsiz_pay"]));
                    Store.Put("xml_yayinlar", id.ToString(), new JsonObject
                    {
                        ["id"] = id, ["email"] = email, ["ad"] = ad, ["anahtar"] = Guid.NewGuid().ToString("N")[..16],
                        ["parca_sayisi"] = 1, ["ucretsiz"] = ucretsiz, ["ucretsiz_pay"] = kalan,
                        ["bitis"] = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss"), ["urunler"] = new JsonArray(), ["paketler"] = new JsonArray()
                    });
                    return Results.Json(Durum(email, id));
                }
                case "xml_sil":
                    Store.Remove("xml_yayinlar", yid.ToString());
                    return Results.Json(Durum(email));
                case "ayar":
                    if (g["ad"] != null && Vendor.S(g["ad"]).Trim() != "") y["ad"] = Vendor.S(g["ad"]).Trim();
                    if (int.TryParse(Vendor.S(g["parca_sayisi"]), out int parca)) y["parca_sayisi"] = Math.Clamp(parca, 1, 100);
                    if (int.TryParse(Vendor.S(g["ucretsiz_pay"]), out int pay))
                    {
                        int digerleri = Yayinlari(email).Where(x => x != y).Sum(x => (int)x["ucretsiz_pay"]);
                        y["ucretsiz_pay"] = Math.Clamp(pay, 0, UcretsizHavuz - digerleri);
                    }
                    return Results.Json(Durum(email));
                case "paket_al":
                {
                    int.TryParse(Vendor.S(g["boyut"]), out int boyut);
                    if (!PaketFiyatlari.TryGetValue(boyut, out decimal fiyat)) return Vendor.Hata("Böyle bir paket yok.");
                    if (Bakiye(email) < fiyat) return Vendor.Hata("Bakiyeniz bu paket için yetersiz.");
                    Store.Put("xml_bakiye", email, JsonValue.Create(Bakiye(email) - fiyat));
                    var paketler = y["paketler"] as JsonArray ?? new JsonArray();
                    paketler.Add(new JsonObject { ["id"] = paketler.Count + 1, ["boyut"] = boyut, ["bitis"] = Vendor.S(y["bitis"]) });
                    y["paketler"] = paketler;
                    return Results.Json(Durum(email));
                }
                case "yenile":
                    y["bitis"] = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss");
                    return Results.Json(Durum(email));
                case "anahtar_yenile":
                    y["anahtar"] = Guid.NewGuid().ToString("N")[..16];
                    return Results.Json(Durum(email));
                case "yonetici_limit":
                    return Vendor.Hata("Bu işlem için yetkiniz yok.");
                case "yukle_basla":
                    y["yukleme"] = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["urunler"] = new JsonArray(), ["orijinal_resim"] = (bool?)g["orijinal_resim"] ?? true };
                    return Vendor.Tamam(new JsonObject { ["yukleme_id"] = Vendor.S(y["yukleme"]["id"]), ["limit"] = Limit(y) });
                case "yukle_parca":
                {
                    if (Vendor.S(y["yukleme"]?["id"]) != Vendor.S(g["yukleme_id"])) return Vendor.Hata("Yükleme bulunamadı; yeniden yayınlayın.");
                    var hedef = (JsonArray)y["yukleme"]["urunler"];
                    foreach (var urun in g["urunler"] as JsonArray ?? new JsonArray()) hedef.Add(urun?.DeepClone());
                    if (hedef.Count > Limit(y)) return Vendor.Hata("XML'in ürün limiti aşıldı.");
                    return Vendor.Tamam(new JsonObject { ["alinan"] = hedef.Count });
                }
                case "yukle_bitir":
                case "uret_adim":
                    if (action == "yukle_bitir")
                    {
                        if (Vendor.S(y["yukleme"]?["id"]) != Vendor.S(g["yukleme_id"])) return Vendor.Hata("Yükleme bulunamadı; yeniden yayınlayın.");
                        y["urunler"] = y["yukleme"]["urunler"].DeepClone();
                        y["orijinal_resim"] = y["yukleme"]["orijinal_resim"]?.DeepClone();
                        y["son_yukleme"] = Vendor.Simdi();
                        y.Remove("yukleme");
                    }
                    var d = Durum(email);
                    d["uretim"] = new JsonObject { ["bitti"] = true, ["yuzde"] = 100 };
                    return Results.Json(d);
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        }).RequireHost(Host);
    }
}
