// Plain stand-in for Google's sign-in (OAuth 2.0 for installed apps), the endpoints that
// Google.Apis.Auth's GoogleWebAuthorizationBroker calls for src/GoogleDriveHelper.cs: the authorization
// page (accounts.google.com/o/oauth2/v2/auth), where the user approves and is sent back to the
// program's local redirect address with a code, and the token endpoint (oauth2.googleapis.com/token),
// which trades that code (with its PKCE verifier) for tokens. Only the OAuth clients in collection
// "google_istemciler" (stubs/data/google.json; src/App.config holds the same id and secret) are known.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class GoogleAuthStub
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/o/oauth2/v2/auth", (HttpRequest r) =>
        {
            string istemci = r.Query["client_id"], donus = r.Query["redirect_uri"];
            if (Store.Get("google_istemciler", istemci ?? "") == null)
                return Results.Text("Error 401: invalid_client (stand-in: unknown OAuth client)", statusCode: 401);
            // Installed apps are sent back to a loopback address only.
            if (!Uri.TryCreate(donus, UriKind.Absolute, out var u) || u.Scheme != "http" || !u.IsLoopback)
                return Results.Text("Error 400: redirect_uri_mismatch", statusCode: 400);
            string adres = donus + (donus.Contains('?') ? "&" : "?");
            if (r.Query["response_type"] != "code")
                return Results.Redirect(adres + "error=unsupported_response_type");
            // The user approves: a one-time code for this client, redirect address and scope.
            string kod = Rastgele();
            Store.Put("google_kodlar", kod, new JsonObject { ["client_id"] = istemci, ["redirect_uri"] = donus, ["scope"] = r.Query["scope"].ToString(),
                ["code_challenge"] = r.Query["code_challenge"].ToString(), ["code_challenge_method"] = r.Query["code_challenge_method"].ToString() });
            string durum = r.Query["state"];
            return Results.Redirect(adres + "code=" + Uri.EscapeDataString(kod) + "&scope=" + Uri.EscapeDataString(r.Query["scope"].ToString())
                + (string.IsNullOrEmpty(durum) ? "" : "&state=" + Uri.EscapeDataString(durum)));
        }).RequireHost("accounts.google.com");

        app.MapPost("/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var istemci = Store.Get("google_istemciler", f["client_id"].ToString()) as JsonObject;
            if (istemci == null || Vendor.S(istemci["client_secret"]) != f["client_secret"])
                return Hata("invalid_client", 401);
            if (f["grant_type"] != "authorization_code") return Hata("unsupported_grant_type", 400);
            // A code is used once, by the client and with the redirect address it was given for.
            if (!Store.Of("google_kodlar").TryRemove(f["code"].ToString(), out var kod)
                || Vendor.S(kod["client_id"]) != f["client_id"] || Vendor.S(kod["redirect_uri"]) != f["redirect_uri"])
                return Hata("invalid_grant", 400);
            // PKCE: the verifier must match the challenge the authorization request carried.
            string beklenen = Vendor.S(kod["code_challenge"]), dogrulayici = f["code_verifier"];
            if (beklenen != "" && beklenen != (Vendor.S(kod["code_challenge_method"]) == "S256"
                    ? Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(dogrulayici ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                    : dogrulayici))
                return Hata("invalid_grant", 400);
            return Results.Json(new JsonObject
            {
                ["access_token"] = "ya29." + Rastgele(),
                ["expires_in"] = 3599,
                ["refresh_token"] = "1//" + Rastgele(),
                ["scope"] = Vendor.S(kod["scope"]),
                ["token_type"] = "Bearer"
            });
        }).RequireHost("oauth2.googleapis.com");
    }

    static string Rastgele() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static IResult Hata(string hata, int durum) => Results.Json(new JsonObject { ["error"] = hata }, statusCode: durum);
}
