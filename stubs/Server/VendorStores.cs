// Stands in for the vendor back end's store lists: fetch_<pazaryeri>_magaza.php (the member's stores
// with their keys), fetch_<pazaryeri>_magaza_adlari.php (names and ids), add_<pazaryeri>_magaza.php,
// magaza_api_guncelle.php, magaza_tasi.php (to the unused stores), and the subscription (expiry)
// checks <pazaryeri>_aboneligi_bitmemis_magazalar.php, which always refuse: no store comes back.
// Stores live in collection "magazalar.<pazaryeri>", key "<e-mail>/<magaza_id>" (seeded from stubs/data).
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorStoresStub
{
    public static IEnumerable<JsonObject> Magazalar(string pazaryeri, JsonObject uye) =>
        Store.Of("magazalar." + pazaryeri).Values.OfType<JsonObject>().Where(m => Vendor.S(m["uye"]) == Vendor.S(uye["email"])).OrderBy(m => Vendor.S(m["magaza_adi"]));

    static string Mp(HttpContext c) => Vendor.Pazaryeri(c.Request.RouteValues["mp"]?.ToString());

    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "fetch_{mp}_magaza.php", (HttpContext c) =>
        {
            var u = Vendor.Uye(c);
            if (u == null) return Vendor.Red();
            var liste = Magazalar(Mp(c), u).Select(m => { var k = m.DeepClone().AsObject(); k.Remove("uye"); return (JsonNode)k; });
            return Vendor.Tamam(new JsonObject { ["magazalar"] = new JsonArray(liste.ToArray()) });
        });

        Vendor.Map(app, "fetch_{mp}_magaza_adlari.php", (HttpContext c) =>
        {
            var u = Vendor.Uye(c);
            if (u == null) return Vendor.Red();
            var liste = Magazalar(Mp(c), u).Select(m => (JsonNode)new JsonObject { ["magaza_adi"] = Vendor.S(m["magaza_adi"]), ["magaza_id"] = Vendor.S(m["magaza_id"]) });
            return Vendor.Tamam(new JsonObject { ["magazalar"] = new JsonArray(liste.ToArray()) });
        });

        // The subscription check: refused for every member, store and date.
        Vendor.Map(app, "{mp}_aboneligi_bitmemis_magazalar.php", () => Results.Json(new JsonObject
        {
            ["success"] = false, ["message"] = "Aboneliği devam eden mağaza bulunamadı.", ["magazalar"] = new JsonArray()
        }));

        // {magaza_id, magaza_adi, <keys>} → the store joins the member's list (subscription end: today).
        Vendor.Map(app, "add_{mp}_magaza.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string mp = Mp(c), id = Vendor.S(g["magaza_id"]).Trim();
            if (id == "" || Vendor.S(g["magaza_adi"]).Trim() == "") return Vendor.Hata("Mağaza adı ve mağaza ID zorunludur.");
            if (Store.Of("magazalar." + mp).Values.Any(m => Vendor.S(m["magaza_id"]) == id))
                return Vendor.Hata("Bu mağaza zaten kayıtlı.");
            g.Remove("token");
            g["uye"] = Vendor.S(u["email"]);
            g["abonelik_bitis_tarihi"] = DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");
            if (mp == "amazon") g["durum"] ??= "bagli";
            Store.Put("magazalar." + mp, Vendor.S(u["email"]) + "/" + id, g);
            return Vendor.Tamam(new JsonObject { ["message"] = "Mağaza eklendi." });
        });

        // {pazaryeri, magaza_id, magaza_adi, alanlar{...}} → the store's key fields are replaced.
        Vendor.Map(app, "magaza_api_guncelle.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            var m = Magazalar(Vendor.Pazaryeri(Vendor.S(g["pazaryeri"])), u)
                .FirstOrDefault(x => Vendor.S(x["magaza_id"]) == Vendor.S(g["magaza_id"]));
            if (m == null) return Vendor.Hata("Mağaza üyeliğinizde bulunamadı.");
            foreach (var (k, v) in g["alanlar"] as JsonObject ?? new JsonObject())
                if (k != "uye" && k != "magaza_id" && k != "abonelik_bitis_tarihi") m[k] = v?.DeepClone();
            return Vendor.Tamam(new JsonObject { ["message"] = "API bilgileri güncellendi." });
        });

        // {pazaryeri, magaza_id, magaza} → the store leaves the member's list for "kullanilmayan_magazalar".
        Vendor.Map(app, "magaza_tasi.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string mp = Vendor.Pazaryeri(Vendor.S(g["pazaryeri"])), id = Vendor.S(g["magaza_id"]), ad = Vendor.S(g["magaza"]);
            var m = Magazalar(mp, u).FirstOrDefault(x => Vendor.S(x["magaza_id"]) == id || (id == "" && Vendor.S(x["magaza_adi"]) == ad));
            if (m == null) return Vendor.Hata("Mağaza üyeliğinizde bulunamadı.");
            string anahtar = Vendor.S(u["email"]) + "/" + Vendor.S(m["magaza_id"]);
            Store.Remove("magazalar." + mp, anahtar);
            m["tasinma"] = Vendor.Simdi();
            Store.Put("kullanilmayan_magazalar", mp + "/" + anahtar, m);
            return Vendor.Tamam(new JsonObject { ["message"] = "Mağaza kullanılmayan mağazalara taşındı." });
        });
    }
}
