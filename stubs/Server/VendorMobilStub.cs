// Stands in for the vendor back end's mobile bridge (pazarapi_mobil.php, src/Services/MobilKopruServisi.cs):
// JSON {action, ...} with the member's Bearer token. Owner access keys (anahtar_uret / anahtar_liste /
// anahtar_iptal; a key covers one store, or every store with kapsam "uyelik") live in "mobil.anahtarlar"
// (key = id); questions sent to the owner's phone (soru_gonder, soru_kapat) in "mobil.sorular" (key
// "<e-mail>|<pazaryeri>|<magaza_id>|<soru_id>"). The phone's side is the owner: a question answered there
// carries "cevap" and is handed back by bekleyenler until sonuc_bildir; a draft it asks for ("taslak_iste")
// is handed out by taslak_isteyenler and kept by taslak_yaz.
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorMobilStub
{
    const string Anahtarlar = "mobil.anahtarlar", Sorular = "mobil.sorular";
    static readonly JsonArray Yetenekler = new("sessiz", "eski_grup", "soru_sonuclari");

    static IEnumerable<JsonObject> Hepsi(string kol, JsonObject u) =>
        Store.Of(kol).Values.OfType<JsonObject>().Where(x => Vendor.S(x["uye"]) == Vendor.S(u["email"]));

    static string Pz(JsonNode n) { string p = Vendor.S(n).Trim().ToLowerInvariant(); return p == "" ? "trendyol" : p; }

    static bool Kapsamda(JsonObject u, string pz, string mg) => Hepsi(Anahtarlar, u).Any(a => (bool?)a["aktif"] == true
        && (Vendor.S(a["kapsam"]) == "uyelik" || (Pz(a["pazaryeri"]) == pz && Vendor.S(a["magaza_id"]) == mg)));

    static JsonObject Kapat(JsonObject u, JsonObject g)
    {
        var kapananlar = new JsonArray();
        foreach (var s in (g["sorular"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (Store.Get(Sorular, Vendor.S(u["email"]) + "|" + Pz(s["pazaryeri"]) + "|" + Vendor.S(s["magaza_id"]) + "|" + Vendor.S(s["soru_id"])) is JsonObject q)
            {
                q["durum"] = "kapandi";
                kapananlar.Add(Vendor.S(s["soru_id"]));
            }
        return new JsonObject { ["kapanan"] = kapananlar.Count, ["kapananlar"] = kapananlar, ["yoldakiler"] = new JsonArray() };
    }

    public static void Map(WebApplication app) => Vendor.Map(app, "pazarapi_mobil.php", async (HttpContext c) =>
    {
        var g = await Vendor.Govde(c.Request);
        var u = Vendor.Uye(c, g);
        if (u == null) return Vendor.Red();
        string email = Vendor.S(u["email"]);
        switch (Vendor.S(g["action"]))
        {
            case "anahtar_uret":
            {
                bool uyelik = Vendor.S(g["kapsam"]) == "uyelik";
                string pz = uyelik ? "*" : Pz(g["pazaryeri"]), mg = uyelik ? "*" : Vendor.S(g["magaza_id"]).Trim();
                if (mg == "") return Vendor.Hata("Mağaza seçilmedi.");
                var eski = Hepsi(Anahtarlar, u).Where(a => (bool?)a["aktif"] == true && Vendor.S(a["pazaryeri"]) == pz && Vendor.S(a["magaza_id"]) == mg).ToList();
                if (eski.Count > 0 && (bool?)g["yenile"] != true) return Vendor.Hata("Bu mağazanın zaten etkin bir anahtarı var.");
                foreach (var a in eski) a["aktif"] = false;
                string id = Vendor.YeniId(Anahtarlar).ToString();
                var k = new JsonObject
                {
                    ["id"] = long.Parse(id), ["uye"] = email, ["pazaryeri"] = pz, ["magaza_id"] = mg, ["magaza_adi"] = Vendor.S(g["magaza_adi"]),
                    ["sahip_adi"] = Vendor.S(g["sahip_adi"]), ["aciklama"] = Vendor.S(g["aciklama"]), ["kapsam"] = uyelik ? "uyelik" : "magaza",
                    ["api_key"] = "mk_" + Guid.NewGuid().ToString("N")[..16], ["api_secret"] = "ms_" + Guid.NewGuid().ToString("N"),
                    ["aktif"] = true, ["olusturma"] = Vendor.Simdi(), ["cihaz_sayisi"] = 0
                };
                Store.Put(Anahtarlar, id, k);
                return Vendor.Tamam(new JsonObject { ["id"] = k["id"]!.DeepClone(), ["api_key"] = Vendor.S(k["api_key"]), ["api_secret"] = Vendor.S(k["api_secret"]), ["kapsam"] = Vendor.S(k["kapsam"]) });
            }
            case "anahtar_liste":
                return Vendor.Tamam(new JsonObject
                {
                    ["anahtarlar"] = new JsonArray(Hepsi(Anahtarlar, u).OrderBy(a => (long)a["id"]).Select(a =>
                    {
                        var k = a.DeepClone().AsObject(); k.Remove("uye");
                        k["bekleyen"] = Hepsi(Sorular, u).Count(q => Vendor.S(q["durum"]) == "bekliyor" && (Vendor.S(a["kapsam"]) == "uyelik"
                            || (Pz(q["pazaryeri"]) == Pz(a["pazaryeri"]) && Vendor.S(q["magaza_id"]) == Vendor.S(a["magaza_id"]))));
                        return (JsonNode)k;
                    }).ToArray()),
                    ["oto_onay"] = new JsonArray(), ["yetenekler"] = Yetenekler.DeepClone()
                });
            case "anahtar_iptal":
            {
                var a = Hepsi(Anahtarlar, u).FirstOrDefault(x => Vendor.S(x["id"]) == Vendor.S(g["id"]));
                if (a == null) return Vendor.Hata("Anahtar bulunamadı.");
                a["aktif"] = false;
                return Vendor.Tamam(new JsonObject { ["message"] = "Anahtar iptal edildi." });
            }
            case "soru_gonder":
            {
                int yazilan = 0, atlanan = 0;
                var anahtarsiz = new JsonArray(); var sonuclar = new JsonArray();
                foreach (var s in (g["sorular"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string pz = Pz(s["pazaryeri"]), mg = Vendor.S(s["magaza_id"]), sid = Vendor.S(s["soru_id"]), sonuc;
                    if (mg == "" || sid == "") { sonuc = "gecersiz"; atlanan++; }
                    else if (!Kapsamda(u, pz, mg)) { sonuc = "anahtarsiz"; atlanan++; if (!anahtarsiz.Any(x => Vendor.S(x) == pz + "|" + mg)) anahtarsiz.Add(pz + "|" + mg); }
                    else
                    {
                        string key = email + "|" + pz + "|" + mg + "|" + sid;
                        var q = s.DeepClone().AsObject();
                        var eski = Store.Get(Sorular, key) as JsonObject;
                        q["uye"] = email; q["pazaryeri"] = pz; q["durum"] = "bekliyor"; q["gonderim"] = Vendor.Simdi();
                        q["id"] = eski?["id"]?.DeepClone() ?? Vendor.YeniId(Sorular + ".id");
                        Store.Put(Sorular + ".id", Vendor.S(q["id"]), JsonValue.Create(key));
                        Store.Put(Sorular, key, q);
                        sonuc = eski == null ? "yeni" : "guncellendi"; yazilan++;
                    }
                    sonuclar.Add(new JsonObject { ["pazaryeri"] = pz, ["magaza_id"] = mg, ["soru_id"] = sid, ["sonuc"] = sonuc });
                }
                return Vendor.Tamam(new JsonObject
                {
                    ["message"] = yazilan + " soru iletildi.", ["yazilan"] = yazilan, ["atlanan"] = atlanan,
                    ["anahtarsiz_magazalar"] = anahtarsiz, ["soru_sonuclari"] = sonuclar, ["yetenekler"] = Yetenekler.DeepClone()
                });
            }
            case "soru_kapat":
                return Vendor.Tamam(Kapat(u, g));
            case "bekleyenler":
                return Vendor.Tamam(new JsonObject
                {
                    ["cevaplar"] = new JsonArray(Hepsi(Sorular, u).Where(q => Vendor.S(q["cevap"]) != "" && Vendor.S(q["durum"]) == "bekliyor")
                        .Take((int?)g["adet"] ?? 50).Select(q => (JsonNode)new JsonObject
                        {
                            ["id"] = q["id"]!.DeepClone(), ["pazaryeri"] = Vendor.S(q["pazaryeri"]), ["magaza_id"] = Vendor.S(q["magaza_id"]),
                            ["magaza_adi"] = Vendor.S(q["magaza_adi"]), ["soru_id"] = Vendor.S(q["soru_id"]), ["cevap"] = Vendor.S(q["cevap"]),
                            ["deneme"] = (int?)q["deneme"] ?? 1
                        }).ToArray())
                });
            case "sonuc_bildir":
                foreach (var s in (g["sonuclar"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (Store.Get(Sorular, Vendor.S(Store.Get(Sorular + ".id", Vendor.S(s["id"])))) is JsonObject q && Vendor.S(q["uye"]) == email)
                    {
                        q["deneme"] = ((int?)q["deneme"] ?? 1) + 1;
                        if ((bool?)s["basarili"] == true || Vendor.S(s["sonuc"]) == "kapandi") q["durum"] = Vendor.S(s["sonuc"]) == "kapandi" ? "kapandi" : "cevaplandi";
                        q["son_hata"] = Vendor.S(s["hata"]);
                    }
                return Vendor.Tamam();
            case "taslak_isteyenler":
                return Vendor.Tamam(new JsonObject
                {
                    ["istekler"] = new JsonArray(Hepsi(Sorular, u).Where(q => (bool?)q["taslak_iste"] == true).Take((int?)g["adet"] ?? 10)
                        .Select(q => (JsonNode)new JsonObject
                        {
                            ["id"] = q["id"]!.DeepClone(), ["pazaryeri"] = Vendor.S(q["pazaryeri"]), ["magaza_id"] = Vendor.S(q["magaza_id"]),
                            ["magaza_adi"] = Vendor.S(q["magaza_adi"]), ["soru_id"] = Vendor.S(q["soru_id"]), ["soru"] = Vendor.S(q["soru"]),
                            ["urun_kodu"] = Vendor.S(q["urun_kodu"]), ["urun_adi"] = Vendor.S(q["urun_adi"]), ["sahip_notu"] = Vendor.S(q["sahip_notu"]),
                            ["sahip_talimat"] = Vendor.S(q["sahip_talimat"])
                        }).ToArray())
                });
            case "taslak_yaz":
                foreach (var s in (g["sonuclar"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (Store.Get(Sorular, Vendor.S(Store.Get(Sorular + ".id", Vendor.S(s["id"])))) is JsonObject q && Vendor.S(q["uye"]) == email)
                    {
                        q["taslak_iste"] = false;
                        if (Vendor.S(s["taslak"]) != "") q["taslak"] = Vendor.S(s["taslak"]);
                        q["taslak_hata"] = Vendor.S(s["hata"]);
                    }
                return Vendor.Tamam();
            default:
                return Vendor.Hata("Bilinmeyen işlem.");
        }
    });
}
