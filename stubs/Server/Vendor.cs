// Stands in for the vendor's own back end (the *.php service under /opencart_pazaryeri_entegrasyonu/
// and /amazon/, the same service on every host name the code uses): sign-in (login.php, logout.php),
// the version file, the user manual page and the announcements. Vendor holds what the Vendor*Stub
// files share: routes matched on the file name at any folder depth, the request body, the signed-in
// member (by token) and the reply shapes the callers read.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Vendor
{
    /// <summary>Maps a vendor file on every folder depth (e.g. /x/login.php, /x/n11/fetch_n11_magaza.php).</summary>
    public static void Map(WebApplication app, string dosya, Delegate h)
    {
        foreach (var t in new[] { "/" + dosya, "/{a}/" + dosya, "/{a}/{b}/" + dosya })
            app.MapMethods(t, new[] { "GET", "POST" }, h);
    }

    /// <summary>The request as one object: JSON body, or form fields, plus the query string.</summary>
    public static async Task<JsonObject> Govde(HttpRequest r)
    {
        var o = new JsonObject();
        string metin = await Store.Body(r);
        if (r.HasFormContentType) foreach (var f in await r.ReadFormAsync()) o[f.Key] = f.Value.ToString();
        else if (metin.TrimStart().StartsWith("{")) try { o = JsonNode.Parse(metin).AsObject(); } catch { }
        foreach (var q in r.Query) o[q.Key] ??= q.Value.ToString();
        return o;
    }

    public static string S(JsonNode n) => n?.ToString() ?? "";

    /// <summary>The member whose token the request carries (Bearer header, body "token" or the X-*-Token headers); null if none.</summary>
    public static JsonObject Uye(HttpContext c, JsonObject govde = null)
    {
        string t = c.Request.Headers.Authorization.ToString();
        t = t.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? t[7..].Trim() : "";
        if (t == "") t = S(govde?["token"]);
        if (t == "") t = c.Request.Headers["X-PazarApi-Token"].ToString() + c.Request.Headers["X-NormeRex-Token"];
        var p = t.Split('.');
        if (p.Length != 3 || Store.Get("cikislar", t) != null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(p[2]), Encoding.ASCII.GetBytes(Imza(p[0] + "." + p[1]))))
            return null;
        try { return Store.Get("uyeler", Encoding.UTF8.GetString(Convert.FromHexString(p[0]))) as JsonObject; } catch { return null; }
    }

    // Tokens are signed rather than kept, so they stay valid when the server restarts (the key lives in
    // $STANDIN_DIR/token.key); a logged-out token is kept in "cikislar" until then.
    static readonly Lazy<byte[]> _anahtar = new(() =>
    {
        string yol = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DIR") ?? "/tmp/standin", "token.key");
        if (!File.Exists(yol)) File.WriteAllBytes(yol, RandomNumberGenerator.GetBytes(32));
        return File.ReadAllBytes(yol);
    });

    static string Imza(string metin) => Convert.ToHexString(HMACSHA256.HashData(_anahtar.Value, Encoding.UTF8.GetBytes(metin)));

    public static string YeniToken(string email)
    {
        string govde = Convert.ToHexString(Encoding.UTF8.GetBytes(email)) + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return govde + "." + Imza(govde);
    }

    /// <summary>Session refusal: success false with no message (OturumServisi closes the program on it).</summary>
    public static IResult Red() => Results.Json(new JsonObject { ["success"] = false }, statusCode: 401);

    public static IResult Hata(string mesaj) => Results.Json(new JsonObject { ["success"] = false, ["message"] = mesaj });

    public static IResult Tamam(JsonObject alanlar = null)
    {
        var o = new JsonObject { ["success"] = true };
        foreach (var (k, v) in alanlar ?? new JsonObject()) o[k] = v?.DeepClone();
        return Results.Json(o);
    }

    /// <summary>Marketplace key as the back end files it: "Ptt Avm" → pttavm, "ÇiçekSepeti" → ciceksepeti.</summary>
    public static string Pazaryeri(string ad)
    {
        var sb = new StringBuilder();
        foreach (char ch in (ad ?? "").Trim())
            sb.Append(ch switch { ' ' => "", 'İ' or 'I' or 'ı' => "i", 'Ç' or 'ç' => "c", 'Ş' or 'ş' => "s", 'Ğ' or 'ğ' => "g", 'Ü' or 'ü' => "u", 'Ö' or 'ö' => "o", _ => char.ToLowerInvariant(ch).ToString() });
        return sb.ToString();
    }

    /// <summary>Next number for a collection whose keys are numbers.</summary>
    public static long YeniId(string koleksiyon)
    {
        lock (Store.Of(koleksiyon)) return Store.Of(koleksiyon).Keys.Select(k => long.TryParse(k, out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
    }

    public static string Simdi() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
}

public static class VendorStub
{
    public static void Map(WebApplication app)
    {
        // login.php: {email, uye_sifre} (JSON or form) → {success, token}; a wrong pair → success false with a message.
        Vendor.Map(app, "login.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            string email = Vendor.S(g["email"]).Trim().ToLowerInvariant();
            var u = Store.Get("uyeler", email);
            if (u == null || email == "" || Vendor.S(u["uye_sifre"]) != Vendor.S(g["uye_sifre"]))
                return Vendor.Hata("E-posta adresi veya şifre hatalı.");
            string token = Vendor.YeniToken(email);
            return Vendor.Tamam(new JsonObject { ["message"] = "Giriş başarılı.", ["token"] = token, ["email"] = email, ["ad"] = Vendor.S(u["ad"]) });
        });

        Vendor.Map(app, "logout.php", (HttpContext c) =>
        {
            string t = c.Request.Headers.Authorization.ToString();
            if (!t.StartsWith("Bearer ") || Vendor.Uye(c) == null) return Vendor.Red();
            Store.Put("cikislar", t[7..].Trim(), JsonValue.Create(Vendor.Simdi()));
            return Vendor.Tamam(new JsonObject { ["message"] = "Çıkış yapıldı." });
        });

        // The running version the program compares its own with.
        app.MapGet("/{a}/version_check/version_check.txt", () => Vendor.S(Store.Get("ayarlar", "surum")));

        // Announcements for the scrolling line: {success, duyurular:[{id, metin, tarih}]}, newest first.
        Vendor.Map(app, "duyurular.php", (HttpContext c) => Vendor.Uye(c) == null ? Vendor.Red() : Vendor.Tamam(new JsonObject
        {
            ["duyurular"] = new JsonArray(Store.Of("duyurular").OrderByDescending(d => Vendor.S(d.Value["tarih"]))
                .Select(d => (JsonNode)new JsonObject { ["id"] = d.Key, ["metin"] = Vendor.S(d.Value["metin"]), ["tarih"] = Vendor.S(d.Value["tarih"]) }).ToArray())
        }));

        // The user manual: one page with a section (anchor id) per entry of stubs/data; ?uygulama=1 drops the site frame.
        Vendor.Map(app, "kullanim-kilavuzu.php", (HttpContext c) =>
        {
            bool uygulama = c.Request.Query["uygulama"] == "1";
            var sb = new StringBuilder("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Kullanım Kılavuzu</title></head><body>");
            if (!uygulama) sb.Append("<header><h1>Kullanım Kılavuzu</h1></header>");
            foreach (var (id, b) in Store.Of("kilavuz").OrderBy(k => k.Key))
                sb.Append($"<section id=\"{System.Net.WebUtility.HtmlEncode(id)}\"><h2>{System.Net.WebUtility.HtmlEncode(Vendor.S(b["baslik"]))}</h2><p>{System.Net.WebUtility.HtmlEncode(Vendor.S(b["metin"]))}</p></section>");
            return Results.Content(sb.Append("</body></html>").ToString(), "text/html; charset=utf-8");
        });
    }
}
