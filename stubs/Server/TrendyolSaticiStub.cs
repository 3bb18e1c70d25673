// Stands in for Trendyol's seller addresses (GET apigw.trendyol.com/integration/sellers/{sid}/addresses),
// which src/Trendyol_magaza_ekle.cs calls to check a store's API key before adding it and to show each
// store's "Api Kontrol". The Trendyol seller accounts (id, API key and secret, addresses) are
// "trendyol.saticilar" (key = seller id, seeded from stubs/data/trendyol_saticilar.json); a wrong key is 401.
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class TrendyolSaticiStub
{
    public static void Map(WebApplication app) =>
        app.MapGet("/integration/sellers/{sid}/addresses", (HttpContext c, string sid) =>
        {
            string a = c.Request.Headers.Authorization.ToString();
            string[] p;
            try { p = Encoding.ASCII.GetString(Convert.FromBase64String(a.StartsWith("Basic ") ? a[6..] : "")).Split(':', 2); } catch { p = new[] { "" }; }
            if (Store.Get("trendyol.saticilar", sid) is not JsonObject s || p.Length != 2 || Vendor.S(s["api_key"]) != p[0] || Vendor.S(s["api_secret"]) != p[1])
                return Results.Json(new JsonObject { ["exception"] = "ClientApiAuthenticationException", ["message"] = "Unauthorized" }, statusCode: 401);
            return Results.Json(new JsonObject { ["supplierAddresses"] = s["adresler"]?.DeepClone() ?? new JsonArray() });
        }).RequireHost("apigw.trendyol.com");
}
