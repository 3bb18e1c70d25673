// Plain stand-in for the product-text and image AI: the chat proxy of ai.resim-servisi.example
// (POST /v1/proxy, OpenAI-style body in "ai_payload") answers in the shape the callers parse, {success,
// ai_response.choices[0].message.content}, with content derived from the prompt (no model runs);
// Cevap also serves the product-text operations on ai.normerex.example (AiEslestirmeStub's default). And the image jobs of
// ai.resim-servisi.example (src/Services/YapayZekaResimServisi.cs): a job is started, reports done,
// gives a PNG preview made from the instruction, and on approval the image is kept under
// /uploads/resimler/<id>.png. Jobs live in collection "ai_resim_isleri".
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class AiStub
{
    const string ResimHost = "ai.resim-servisi.example";

    /// <summary>The user message's text (content may be a string or [{type:text}, {type:image_url}]).</summary>
    static string KullaniciMetni(JsonObject payload)
    {
        var mesaj = (payload?["messages"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(m => Vendor.S(m["role"]) == "user");
        var icerik = mesaj?["content"];
        if (icerik is JsonArray parcalar)
            return string.Join(" ", parcalar.OfType<JsonObject>().Where(p => Vendor.S(p["type"]) == "text").Select(p => Vendor.S(p["text"])));
        return Vendor.S(icerik);
    }

    static JsonObject Json(string s) { try { return JsonNode.Parse(s) as JsonObject ?? new(); } catch { return new(); } }

    /// <summary>Same words in another order: keeps every word the caller checks for, differs from the source.</summary>
    static string YeniAd(string ad)
    {
        var k = ad.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return k.Length > 1 ? string.Join(" ", k.Skip(1).Append(k[0])) : ad + " Modeli";
    }

    /// <summary>The chat answer (as JSON) for the product-text and image-instruction operations; {} for others.</summary>
    public static JsonObject Cevap(string islem, JsonObject girdi) => islem switch
    {
        "URUN_METIN_YENIDEN" => new JsonObject
        {
            ["marka"] = "", ["uyumluluk"] = "", ["tur"] = "",
            ["ad"] = YeniAd(Vendor.S(girdi["ad"])),
            ["aciklama"] = "Bu ürün " + Vendor.S(girdi["ad"]) + " olarak sunulur.\n- Kategori: " + Vendor.S(girdi["kategori"])
        },
        "URUN_METIN_DUZENLE" => new JsonObject
        {
            ["marka"] = "", ["uyumluluk"] = "",
            ["metin"] = Vendor.S(girdi["istenen"]) == "ürün adı"
                ? YeniAd(Vendor.S(girdi["urun"]?["ad"]))
                : "Bu ürün " + Vendor.S(girdi["urun"]?["ad"]) + " olarak sunulur.\n- Kategori: " + Vendor.S(girdi["urun"]?["kategori"])
                  + (girdi["kullanici_istegi"] != null ? "\n- İstek: " + Vendor.S(girdi["kullanici_istegi"]) : "")
        },
        "RESIM_TALIMAT_CEVIRI" => new JsonObject
        {
            ["uygun"] = Vendor.S(girdi["talimat"]).Trim() != "", ["neden"] = "",
            ["ingilizce"] = "Apply this change to the photo: " + Vendor.S(girdi["talimat"])
        },
        _ => new JsonObject()
    };

    static uint Crc(byte[] veri)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte v in veri) { c ^= v; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
        return ~c;
    }

    /// <summary>A solid-colour PNG whose colour comes from the text (no image model here).</summary>
    static byte[] Png(string metin, int boyut = 256)
    {
        int h = metin.Aggregate(17, (a, ch) => a * 31 + ch);
        byte r = (byte)(h & 0xFF), g = (byte)((h >> 8) & 0xFF), b = (byte)((h >> 16) & 0xFF);
        var ham = new MemoryStream();
        for (int y = 0; y < boyut; y++) { ham.WriteByte(0); for (int x = 0; x < boyut; x++) { ham.WriteByte(r); ham.WriteByte(g); ham.WriteByte(b); } }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) ham.WriteTo(zs);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Parca(string tur, byte[] veri)
        {
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(veri.Length)));
            var tv = Encoding.ASCII.GetBytes(tur).Concat(veri).ToArray();
            png.Write(tv);
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Crc(tv))));
        }
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, boyut);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), boyut);
        ihdr[8] = 8; ihdr[9] = 2;
        Parca("IHDR", ihdr);
        Parca("IDAT", z.ToArray());
        Parca("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/proxy", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            var payload = g["ai_payload"] as JsonObject;
            string metin = KullaniciMetni(payload);
            string icerik = Cevap(Vendor.S(g["islem_tipi"]), Json(metin)).ToJsonString();
            return Results.Json(new JsonObject
            {
                ["success"] = true,
                ["ai_response"] = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = icerik } }) }
            });
        }).RequireHost(ResimHost);

        app.MapPost("/v1/resim/jobs", async (HttpContext c) =>
        {
            var g = Json(await Store.Body(c.Request));
            if (Vendor.Uye(c, g) == null) return Vendor.Red();
            string id = Guid.NewGuid().ToString("N")[..12];
            g["durum"] = "bitti";
            Store.Put("ai_resim_isleri", id, g);
            return Vendor.Tamam(new JsonObject { ["is_id"] = id });
        }).RequireHost(ResimHost);

        app.MapGet("/v1/resim/jobs/{id}", (HttpContext c, string id) =>
        {
            if (Vendor.Uye(c) == null) return Vendor.Red();
            var j = Store.Get("ai_resim_isleri", id);
            if (j == null) return Vendor.Hata("İş bulunamadı.");
            return Vendor.Tamam(new JsonObject
            {
                ["durum"] = Vendor.S(j["durum"]), ["sure_sn"] = 1, ["fark"] = Vendor.S(j["mod"]) == "yeniden" ? 25 : null,
                ["kontrol_adresi"] = "https://" + ResimHost + "/v1/resim/jobs/" + id + "/onizleme"
            });
        }).RequireHost(ResimHost);

        app.MapGet("/v1/resim/jobs/{id}/onizleme", (string id) =>
        {
            var j = Store.Get("ai_resim_isleri", id);
            return j == null ? Results.NotFound() : Results.Bytes(Png(Vendor.S(j["talimat"]) + Vendor.S(j["sahne"])), "image/png");
        }).RequireHost(ResimHost);

        app.MapPost("/v1/resim/jobs/{id}/onayla", (HttpContext c, string id) =>
        {
            if (Vendor.Uye(c) == null) return Vendor.Red();
            var j = Store.Get("ai_resim_isleri", id);
            if (j == null || Vendor.S(j["durum"]) != "bitti") return Vendor.Hata("Onaylanacak sonuç yok.");
            j["onaylandi"] = true;
            return Vendor.Tamam(new JsonObject { ["url"] = "https://" + ResimHost + "/uploads/resimler/" + id + ".png" });
        }).RequireHost(ResimHost);

        app.MapGet("/uploads/resimler/{dosya}", (string dosya) =>
        {
            var j = Store.Get("ai_resim_isleri", Path.GetFileNameWithoutExtension(dosya));
            return j == null || j["onaylandi"] == null ? Results.NotFound() : Results.Bytes(Png(Vendor.S(j["talimat"]) + Vendor.S(j["sahne"])), "image/png");
        }).RequireHost(ResimHost);
    }
}
