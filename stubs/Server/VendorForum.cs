// Stands in for the vendor back end's question-and-answer forum (soru_cevap.php, src/Soru_cevap.cs and
// the counts in Ana_form.Baslangic.cs): JSON {action, ...} with the member's Bearer token. Roles come from the
// member's "rol" (0 member, 1 moderator, 2 manager); members may post 5 questions and 10 answers a day.
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorForumStub
{
    static IEnumerable<JsonObject> Hepsi(string kol) => Store.Of(kol).Values.OfType<JsonObject>();
    static IEnumerable<JsonObject> Cevaplari(string soruId) => Hepsi("forum_cevaplar").Where(c => Vendor.S(c["soru_id"]) == soruId);
    static int Bugun(string kol, string email) => Hepsi(kol).Count(x => Vendor.S(x["uye"]) == email && Vendor.S(x["tarih"]).StartsWith(DateTime.Today.ToString("yyyy-MM-dd")));

    static JsonObject SoruSatiri(JsonObject s)
    {
        var cevaplar = Cevaplari(Vendor.S(s["id"])).ToList();
        return new JsonObject
        {
            ["id"] = (long)s["id"], ["baslik"] = Vendor.S(s["baslik"]), ["metin"] = Vendor.S(s["metin"]), ["takma_ad"] = Vendor.S(s["takma_ad"]),
            ["tarih"] = Vendor.S(s["tarih"]), ["rol"] = (int)s["rol"], ["cevap_sayisi"] = cevaplar.Count,
            ["onayli_var"] = cevaplar.Any(c => (int)c["onayli"] == 1) ? 1 : 0
        };
    }

    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "soru_cevap.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string email = Vendor.S(u["email"]), takmaAd = Vendor.S(u["takma_ad"]);
            int rol = int.TryParse(Vendor.S(u["rol"]), out int r) ? r : 0;
            var soru = Store.Get("forum_sorular", Vendor.S(g["soru_id"])) as JsonObject;
            var cevap = Store.Get("forum_cevaplar", Vendor.S(g["cevap_id"])) as JsonObject;
            switch (Vendor.S(g["action"]))
            {
                case "sayilar":
                {
                    var satirlar = Hepsi("forum_sorular").Select(SoruSatiri).ToList();
                    int cevapli = satirlar.Count(s => (int)s["cevap_sayisi"] > 0);
                    return Vendor.Tamam(new JsonObject
                    {
                        ["toplam"] = satirlar.Count, ["cevaplanmis"] = cevapli, ["onaylanan"] = satirlar.Count(s => (int)s["onayli_var"] == 1),
                        ["bekleyen"] = satirlar.Count - cevapli
                    });
                }
                case "takma_ad_al":
                    return Vendor.Tamam(new JsonObject { ["takma_ad"] = takmaAd, ["moderator"] = rol >= 1, ["yonetici"] = rol >= 2 });
                case "takma_ad_kaydet":
                {
                    string yeni = Vendor.S(g["takma_ad"]).Trim();
                    if (yeni.Length < 3 || yeni.Length > 50) return Vendor.Hata("Takma ad 3-50 karakter olmalı.");
                    if (Store.Of("uyeler").Values.Any(x => Vendor.S(x["email"]) != email && string.Equals(Vendor.S(x["takma_ad"]), yeni, StringComparison.OrdinalIgnoreCase)))
                        return Vendor.Hata("Bu takma ad başka bir üye tarafından kullanılıyor.");
                    u["takma_ad"] = yeni;
                    return Vendor.Tamam();
                }
                case "sorular":
                {
                    string filtre = Vendor.S(g["filtre"]), ara = Vendor.S(g["ara"]).Trim();
                    var liste = Hepsi("forum_sorular").Select(SoruSatiri)
                        .Where(s => filtre == "cevapsiz" ? (int)s["cevap_sayisi"] == 0 : filtre != "onayli" || (int)s["onayli_var"] == 1)
                        .Where(s => ara == "" || (Vendor.S(s["baslik"]) + " " + Vendor.S(s["metin"])).Contains(ara, StringComparison.CurrentCultureIgnoreCase))
                        .OrderByDescending(s => Vendor.S(s["tarih"])).ToArray();
                    var o = new JsonObject { ["sorular"] = new JsonArray(liste) };
                    if (rol == 0) { o["kalan_soru"] = Math.Max(0, 5 - Bugun("forum_sorular", email)); o["kalan_cevap"] = Math.Max(0, 10 - Bugun("forum_cevaplar", email)); }
                    return Vendor.Tamam(o);
                }
                case "cevaplar":
                    if (soru == null) return Vendor.Hata("Soru bulunamadı.");
                    return Vendor.Tamam(new JsonObject { ["cevaplar"] = new JsonArray(Cevaplari(Vendor.S(soru["id"])).OrderBy(x => Vendor.S(x["tarih"]))
                        .Select(x => (JsonNode)new JsonObject { ["id"] = (long)x["id"], ["metin"] = Vendor.S(x["metin"]), ["takma_ad"] = Vendor.S(x["takma_ad"]),
                            ["tarih"] = Vendor.S(x["tarih"]), ["onayli"] = (int)x["onayli"], ["rol"] = (int)x["rol"] }).ToArray()) });
                case "soru_ekle":
                case "cevap_ekle":
                {
                    bool soruMu = Vendor.S(g["action"]) == "soru_ekle";
                    string metin = Vendor.S(g["metin"]).Trim(), baslik = Vendor.S(g["baslik"]).Trim();
                    if (takmaAd == "") return Vendor.Hata("Önce bir takma ad seçin.");
                    if (!soruMu && soru == null) return Vendor.Hata("Soru bulunamadı.");
                    if (soruMu ? baslik.Length < 5 || metin.Length < 10 : metin.Length < 10) return Vendor.Hata("Metin çok kısa.");
                    if (rol == 0 && Bugun(soruMu ? "forum_sorular" : "forum_cevaplar", email) >= (soruMu ? 5 : 10))
                        return Vendor.Hata(soruMu ? "Bugünkü soru hakkınız doldu." : "Bugünkü cevap hakkınız doldu.");
                    string kol = soruMu ? "forum_sorular" : "forum_cevaplar";
                    long id = Vendor.YeniId(kol);
                    var kayit = new JsonObject { ["id"] = id, ["metin"] = metin, ["takma_ad"] = takmaAd, ["uye"] = email, ["tarih"] = Vendor.Simdi(), ["rol"] = rol };
                    if (soruMu) kayit["baslik"] = baslik; else { kayit["soru_id"] = Vendor.S(soru["id"]); kayit["onayli"] = 0; }
                    Store.Put(kol, id.ToString(), kayit);
                    return Vendor.Tamam(new JsonObject { ["id"] = id });
                }
                case "onayla":
                    if (rol < 1) return Vendor.Hata("Bu işlem için yetkiniz yok.");
                    if (cevap == null) return Vendor.Hata("Cevap bulunamadı.");
                    cevap["onayli"] = 1;
                    return Vendor.Tamam();
                case "soru_sil":
                    if (rol < 2) return Vendor.Hata("Bu işlem için yetkiniz yok.");
                    if (soru == null) return Vendor.Hata("Soru bulunamadı.");
                    foreach (var x in Cevaplari(Vendor.S(soru["id"])).ToList()) Store.Remove("forum_cevaplar", Vendor.S(x["id"]));
                    Store.Remove("forum_sorular", Vendor.S(soru["id"]));
                    return Vendor.Tamam();
                case "cevap_sil":
                    if (rol < 2) return Vendor.Hata("Bu işlem için yetkiniz yok.");
                    if (cevap == null) return Vendor.Hata("Cevap bulunamadı.");
                    Store.Remove("forum_cevaplar", Vendor.S(cevap["id"]));
                    return Vendor.Tamam();
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        });
    }
}
