// Not an outside service: lets a test or a person read what the stand-in server keeps,
// GET /__standin/<collection> on any host name (e.g. urun_kaynaklari after KaynakBildirici reported).
using System.Text.Json.Nodes;

namespace StandIn;

public static class StandInInfoStub
{
    public static void Map(WebApplication app) =>
        app.MapGet("/__standin/{koleksiyon}", (string koleksiyon) =>
            Results.Json(new JsonObject(Store.Of(koleksiyon).Select(d => KeyValuePair.Create(d.Key, d.Value?.DeepClone())))));
}
