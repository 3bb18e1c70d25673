// Stand-in server for every outside service the program calls (vendor back end, marketplaces,
// SOAP services, rates, AI). stubs/start.sh points the services' host names at 127.0.0.1 and
// starts this on 127.0.0.1:443 with a certificate naming them all. Each *Stub class maps its
// own service's endpoints; they are found here by reflection.
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
string certPath = Environment.GetEnvironmentVariable("STANDIN_CERT") ?? "/tmp/standin/server.pfx";
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.Listen(System.Net.IPAddress.Loopback, 443, o => o.UseHttps(X509CertificateLoader.LoadPkcs12FromFile(certPath, "standin")));
    k.Listen(System.Net.IPAddress.Loopback, 80);
});
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    ctx.Request.EnableBuffering();
    Store.Log($"{ctx.Request.Method} {ctx.Request.Host}{ctx.Request.Path}{ctx.Request.QueryString}");
    await next();
});
foreach (var t in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.Name.EndsWith("Stub")))
    t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { app });
app.MapFallback((HttpContext ctx) => Results.NotFound(new { success = false, message = "stand-in: no such endpoint " + ctx.Request.Path }));
app.Run();
