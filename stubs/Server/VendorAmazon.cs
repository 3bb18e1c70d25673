// Stands in for the vendor back end's Amazon token service, amazon_access_token.php: the back end keeps
// each connected store's LWA refresh token and hands the program a short-lived SP-API access token
// for {magaza_id}. Tokens are kept in collection "amazon.tokenlar" (token → seller id); AmazonStub
// accepts only those. The store must be one of the member's stores ("magazalar.amazon").
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorAmazonStub
{
    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "amazon_access_token.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string id = Vendor.S(g["magaza_id"]).Trim();
            var m = VendorStoresStub.Magazalar("amazon", u).FirstOrDefault(x => Vendor.S(x["magaza_id"]) == id);
            if (m == null) return Vendor.Hata("Amazon mağazası üyeliğinizde bulunamadı.");
            if (Vendor.S(m["refresh_token"]) == "" || Vendor.S(m["durum"]) is not ("" or "bagli"))
                return Vendor.Hata("Amazon mağazası bağlı değil (yetkilendirme yok).");
            string token = "Atza|" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Store.Put("amazon.tokenlar", token, new JsonObject { ["satici"] = id, ["tarih"] = Vendor.Simdi() });
            return Vendor.Tamam(new JsonObject { ["access_token"] = token, ["expires_in"] = 3600 });
        });
    }
}
