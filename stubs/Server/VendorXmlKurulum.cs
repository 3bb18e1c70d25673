// Stands in for the vendor back end's XML set-up requests (xml_kurulum.php, src/Services/XmlKurulumServisi.cs):
// a member asks for a source's set-up (talep_olustur), a manager (rol 2) lists the requests and sends a
// set-up or cancels; the member's program collects ready set-ups (kurulumlarimi_al) and reports back.
// States: bekliyor → hazir → yuklendi / atlandi; musteri_kurdu (talep_kapat), iptal.
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorXmlKurulumStub
{
    static IEnumerable<JsonObject> Talepler() => Store.Of("xml_talepler").Values.OfType<JsonObject>().OrderBy(t => (long)t["id"]);

    static JsonNode Satir(JsonObject t)
    {
        var o = t.DeepClone().AsObject();
        o.Remove("kurulum");
        o["link_degisti"] = Vendor.S(t["yeni_link"]) != "" && Vendor.S(t["yeni_link"]) != Vendor.S(t["kaynak_linki"]);
        return o;
    }

    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "xml_kurulum.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string email = Vendor.S(u["email"]);
            bool yonetici = int.TryParse(Vendor.S(u["rol"]), out int rol) && rol >= 2;
            var t = Store.Get("xml_talepler", Vendor.S(g["id"])) as JsonObject;
            string ad = Vendor.S(g["kaynak_adi"]).Trim(), link = Vendor.S(g["kaynak_linki"]).Trim();
            switch (Vendor.S(g["action"]))
            {
                case "rol":
                    return Vendor.Tamam(new JsonObject { ["yonetici"] = yonetici });
                case "talep_olustur":
                {
                    if (ad == "" || link == "") return Vendor.Hata("Kaynak adı ve XML linki zorunludur.");
                    if (Talepler().Any(x => Vendor.S(x["email"]) == email && Vendor.S(x["kaynak_linki"]) == link && Vendor.S(x["durum"]) is "bekliyor" or "hazir"))
                        return Vendor.Hata("Bu XML için açık bir talebiniz zaten var.");
                    long id = Vendor.YeniId("xml_talepler");
                    var yeni = new JsonObject { ["id"] = id, ["email"] = email, ["durum"] = "bekliyor", ["olusturma"] = Vendor.Simdi(), ["guncelleme"] = Vendor.Simdi() };
                    foreach (var k in new[] { "kaynak_adi", "kaynak_linki", "fiyat_alani", "kdv_dahil", "telefon", "musteri_notu" }) yeni[k] = Vendor.S(g[k]).Trim();
                    Store.Put("xml_talepler", id.ToString(), yeni);
                    return Vendor.Tamam(new JsonObject { ["id"] = id });
                }
                case "talep_kapat":
                    foreach (var x in Talepler().Where(x => Vendor.S(x["email"]) == email && Vendor.S(x["durum"]) == "bekliyor"
                                 && (Vendor.S(x["kaynak_linki"]) == link || Vendor.S(x["kaynak_adi"]) == ad)))
                    { x["durum"] = "musteri_kurdu"; x["guncelleme"] = Vendor.Simdi(); }
                    return Vendor.Tamam();
                case "taleplerim":
                    return Vendor.Tamam(new JsonObject { ["talepler"] = new JsonArray(Talepler().Where(x => Vendor.S(x["email"]) == email).Select(Satir).ToArray()) });
                case "talepleri_listele":
                {
                    if (!yonetici) return Vendor.Hata("Bu işlem için yetkiniz yok.");
                    string durum = Vendor.S(g["durum"]);
                    var liste = Talepler().Where(x => durum == "hepsi" || (durum == "acik" ? Vendor.S(x["durum"]) is "bekliyor" or "hazir" : Vendor.S(x["durum"]) == durum));
                    return Vendor.Tamam(new JsonObject { ["talepler"] = new JsonArray(liste.Select(Satir).ToArray()) });
                }
                case "kurulum_gonder":
                case "talep_iptal":
                    if (!yonetici) return Vendor.Hata("Bu işlem için yetkiniz yok.");
                    if (t == null || Vendor.S(t["durum"]) is not ("bekliyor" or "hazir")) return Vendor.Hata("Açık talep bulunamadı.");
                    bool gonder = Vendor.S(g["action"]) == "kurulum_gonder";
                    if (gonder) { t["kurulum"] = g["kurulum"]?.DeepClone(); t["yeni_link"] = Vendor.S(g["yeni_link"]); }
                    t["not_metni"] = Vendor.S(g["not"]);
                    t["durum"] = gonder ? "hazir" : "iptal";
                    t["guncelleme"] = Vendor.Simdi();
                    return Vendor.Tamam();
                case "kurulumlarimi_al":
                    return Vendor.Tamam(new JsonObject { ["kurulumlar"] = new JsonArray(Talepler().Where(x => Vendor.S(x["email"]) == email && Vendor.S(x["durum"]) == "hazir")
                        .Select(x => (JsonNode)new JsonObject
                        {
                            ["id"] = (long)x["id"], ["kaynak_adi"] = Vendor.S(x["kaynak_adi"]), ["kaynak_linki"] = Vendor.S(x["kaynak_linki"]),
                            ["yeni_link"] = Vendor.S(x["yeni_link"]), ["not"] = Vendor.S(x["not_metni"]), ["kurulum"] = x["kurulum"]?.DeepClone()
                        }).ToArray()) });
                case "kurulum_sonucu":
                    if (t == null || Vendor.S(t["email"]) != email || Vendor.S(t["durum"]) != "hazir") return Vendor.Hata("Kurulum bulunamadı.");
                    t["durum"] = Vendor.S(g["sonuc"]) == "yuklendi" ? "yuklendi" : "atlandi";
                    t["guncelleme"] = Vendor.Simdi();
                    return Vendor.Tamam();
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        });
    }
}
