// Stands in for the vendor back end's store hand-over (magaza_devir.php, src/Services/MagazaDevirServisi.cs):
// the giver creates a transfer (olustur), uploads the package in parts (parca_yukle) and seals it
// (paket_tamam); the taker looks the code up (bilgi), downloads the parts (parca_indir) and completes
// it (tamamla), which moves the store to the taker's list; the giver then sees it in tamamlananlar and
// confirms its clean-up (temizlik_ok). bekleyenler / iptal list and cancel the giver's open transfers.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorDevirStub
{
    static JsonNode Ozet(JsonObject d) => new JsonObject
    {
        ["pazaryeri"] = Vendor.S(d["pazaryeri"]), ["magaza_adi"] = Vendor.S(d["magaza_adi"]), ["magaza_id"] = Vendor.S(d["magaza_id"]),
        ["devir_token"] = Vendor.S(d["devir_token"]), ["durum"] = Vendor.S(d["durum"])
    };

    static JsonArray Liste(string email, params string[] durumlar) => new JsonArray(Store.Of("devirler").Values.OfType<JsonObject>()
        .Where(d => Vendor.S(d["sahip"]) == email && durumlar.Contains(Vendor.S(d["durum"]))).Select(Ozet).ToArray());

    static void ParcalariSil(string token)
    {
        foreach (var k in Store.Of("devir_parcalari").Keys.Where(k => k.StartsWith(token + "/"))) Store.Remove("devir_parcalari", k);
    }

    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "magaza_devir.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string email = Vendor.S(u["email"]), token = Vendor.S(g["devir_token"]).Trim().ToUpperInvariant();
            var d = Store.Get("devirler", token) as JsonObject;
            bool benim = d != null && Vendor.S(d["sahip"]) == email;
            // A sealed transfer stays open for 72 hours.
            bool acik = d != null && Vendor.S(d["durum"]) == "bekliyor" && DateTime.Parse(Vendor.S(d["olusturma"])).AddHours(72) > DateTime.Now;
            switch (Vendor.S(g["action"]))
            {
                case "olustur":
                {
                    string pazaryeri = Vendor.S(g["pazaryeri"]), id = Vendor.S(g["magaza_id"]), mp = Vendor.Pazaryeri(pazaryeri);
                    if (Store.Get("magazalar." + mp, email + "/" + id) == null) return Vendor.Hata("Mağaza üyeliğinizde bulunamadı.");
                    if (Store.Of("devirler").Values.Any(x => Vendor.S(x["sahip"]) == email && Vendor.S(x["magaza_id"]) == id
                            && Vendor.Pazaryeri(Vendor.S(x["pazaryeri"])) == mp && Vendor.S(x["durum"]) is "paket_bekliyor" or "bekliyor"))
                        return Vendor.Hata("Bu mağaza için bekleyen bir devir var.");
                    token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                    Store.Put("devirler", token, new JsonObject
                    {
                        ["devir_token"] = token, ["pazaryeri"] = pazaryeri, ["magaza_id"] = id, ["magaza_adi"] = Vendor.S(g["magaza_adi"]),
                        ["sahip"] = email, ["durum"] = "paket_bekliyor", ["olusturma"] = Vendor.Simdi()
                    });
                    return Vendor.Tamam(new JsonObject { ["devir_token"] = token });
                }
                case "parca_yukle":
                    if (!benim || Vendor.S(d["durum"]) != "paket_bekliyor") return Vendor.Hata("Devir bulunamadı.");
                    Store.Put("devir_parcalari", token + "/" + Vendor.S(g["sira"]), JsonValue.Create(Vendor.S(g["veri"])));
                    return Vendor.Tamam();
                case "paket_tamam":
                {
                    if (!benim || Vendor.S(d["durum"]) != "paket_bekliyor") return Vendor.Hata("Devir bulunamadı.");
                    var parcalar = Store.Of("devir_parcalari").Where(p => p.Key.StartsWith(token + "/")).ToList();
                    if (Vendor.S(g["parca_sayisi"]) != parcalar.Count.ToString()) return Vendor.Hata("Paket eksik: " + parcalar.Count + " parça geldi.");
                    d["parca_sayisi"] = parcalar.Count;
                    d["toplam_bayt"] = parcalar.Sum(p => (long)Convert.FromBase64String(Vendor.S(p.Value)).Length);
                    d["ozet"] = g["ozet"]?.DeepClone();
                    d["durum"] = "bekliyor";
                    return Vendor.Tamam();
                }
                case "bekleyenler":
                    return Vendor.Tamam(new JsonObject { ["devirler"] = Liste(email, "paket_bekliyor", "bekliyor") });
                case "iptal":
                    if (!benim || Vendor.S(d["durum"]) is not ("paket_bekliyor" or "bekliyor")) return Vendor.Hata("İptal edilecek devir bulunamadı.");
                    Store.Remove("devirler", token);
                    ParcalariSil(token);
                    return Vendor.Tamam(new JsonObject { ["message"] = "Devir iptal edildi." });
                case "bilgi":
                {
                    if (!acik) return Vendor.Hata("Devir kodu geçersiz, süresi dolmuş ya da kullanılmış.");
                    var sizde = Store.Get("magazalar." + Vendor.Pazaryeri(Vendor.S(d["pazaryeri"])), email + "/" + Vendor.S(d["magaza_id"]));
                    return Vendor.Tamam(new JsonObject
                    {
                        ["pazaryeri"] = Vendor.S(d["pazaryeri"]), ["magaza_id"] = Vendor.S(d["magaza_id"]), ["magaza_adi"] = Vendor.S(d["magaza_adi"]),
                        ["kaynak_gorunen_ad"] = Vendor.S(d["magaza_adi"]), ["parca_sayisi"] = d["parca_sayisi"]?.DeepClone(),
                        ["toplam_bayt"] = d["toplam_bayt"]?.DeepClone(), ["sizde_kayitli"] = sizde != null, ["sizdeki_ad"] = Vendor.S(sizde?["magaza_adi"])
                    });
                }
                case "parca_indir":
                {
                    var p = acik ? Store.Get("devir_parcalari", token + "/" + Vendor.S(g["sira"])) : null;
                    return p == null ? Vendor.Hata("Parça bulunamadı.") : Vendor.Tamam(new JsonObject { ["veri"] = Vendor.S(p) });
                }
                case "tamamla":
                {
                    if (!acik) return Vendor.Hata("Devir kodu geçersiz, süresi dolmuş ya da kullanılmış.");
                    string kol = "magazalar." + Vendor.Pazaryeri(Vendor.S(d["pazaryeri"])), id = Vendor.S(d["magaza_id"]);
                    string kaynakAnahtar = Vendor.S(d["sahip"]) + "/" + id;
                    var kaynak = Store.Get(kol, kaynakAnahtar);
                    if (kaynak != null && Store.Get(kol, email + "/" + id) == null)
                    {
                        var yeni = kaynak.DeepClone().AsObject();
                        yeni["uye"] = email;
                        Store.Put(kol, email + "/" + id, yeni);
                    }
                    // The giver's record is archived (when the taker already had the store, the taker's own record stays).
                    if (kaynak != null && Vendor.S(d["sahip"]) != email)
                    {
                        Store.Remove(kol, kaynakAnahtar);
                        Store.Put("arsiv_magazalar", kol + "/" + kaynakAnahtar, kaynak);
                    }
                    d["durum"] = "tamamlandi";
                    d["alan"] = email;
                    return Vendor.Tamam(new JsonObject { ["message"] = "Mağaza üyeliğinize alındı." });
                }
                case "tamamlananlar":
                    return Vendor.Tamam(new JsonObject { ["devirler"] = Liste(email, "tamamlandi") });
                case "temizlik_ok":
                    if (!benim || Vendor.S(d["durum"]) != "tamamlandi") return Vendor.Hata("Devir bulunamadı.");
                    d["durum"] = "temizlendi";
                    ParcalariSil(token);
                    return Vendor.Tamam();
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        });
    }
}
