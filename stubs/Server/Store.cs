// What the stand-in server keeps between calls: named collections of JSON documents, seeded
// from stubs/data/*.json (a file's top-level object: collection name -> { key -> document }).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Store
{
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonNode>> _all = Load();
    static readonly object _logLock = new();

    static ConcurrentDictionary<string, ConcurrentDictionary<string, JsonNode>> Load()
    {
        var all = new ConcurrentDictionary<string, ConcurrentDictionary<string, JsonNode>>();
        string dir = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data");
        if (!Directory.Exists(dir)) return all;
        foreach (var f in Directory.GetFiles(dir, "*.json"))
            foreach (var (name, docs) in JsonNode.Parse(File.ReadAllText(f)).AsObject())
                foreach (var (key, doc) in docs.AsObject())
                    all.GetOrAdd(name, _ => new())[key] = doc?.DeepClone();
        return all;
    }

    /// <summary>The collection's documents by key (created empty when new).</summary>
    public static ConcurrentDictionary<string, JsonNode> Of(string collection) => _all.GetOrAdd(collection, _ => new());

    public static JsonNode Get(string collection, string key) => Of(collection).TryGetValue(key, out var d) ? d : null;

    public static void Put(string collection, string key, JsonNode doc) => Of(collection)[key] = doc;

    public static bool Remove(string collection, string key) => Of(collection).TryRemove(key, out _);

    /// <summary>Request body as text (the body stays readable for the endpoint).</summary>
    public static async Task<string> Body(HttpRequest req)
    {
        req.Body.Position = 0;
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        req.Body.Position = 0;
        return text;
    }

    /// <summary>One line per request in $STANDIN_LOG (default /tmp/standin/requests.log).</summary>
    public static void Log(string line)
    {
        lock (_logLock)
            File.AppendAllText(Environment.GetEnvironmentVariable("STANDIN_LOG") ?? "/tmp/standin/requests.log", DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine);
    }
}
