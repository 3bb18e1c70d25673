// Stands in for the vendor back end's central services: the shared category vectors with the member's
// balance and fees (kategori_vektor.php, src/Services/MerkeziVektorDeposu.cs), the shared match cache
// (eslestirme_onbellek.php), the product-source report (urun_kaynaklari.php,
// src/Services/KaynakBildirici.cs) and the image converter (resim_cevir.php: fetches the image and
// keeps it under a permanent address; it does not re-encode, so a webp stays webp).
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn;

public static class VendorMerkezStub
{
    static decimal Bakiye(JsonObject u) => decimal.TryParse(Vendor.S(u["bakiye_tl"]), NumberStyles.Any, CultureInfo.InvariantCulture, out var b) ? b : 0m;
    // The program reads bakiye_tl and sonraki_bakiye_tl as text with a dot ("24.71"), not as a JSON number.
    static string Metin(decimal tl) => tl.ToString(CultureInfo.InvariantCulture);
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static void Map(WebApplication app)
    {
        Vendor.Map(app, "kategori_vektor.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string email = Vendor.S(u["email"]), platform = Vendor.S(g["platform"]), kol = "vektorler." + platform;
            lock (u)
            {
                var d = Store.Get("vektor_durum", platform) as JsonObject ?? new JsonObject { ["surum"] = 0 };
                Store.Put("vektor_durum", platform, d);
                // A lock is held for 30 minutes at most.
                bool kilitBaskasinda = Vendor.S(d["kilit"]) is string kilit && kilit != "" && kilit != email
                    && DateTime.Parse(Vendor.S(d["kilit_zaman"])).AddMinutes(30) > DateTime.Now;
                switch (Vendor.S(g["action"]))
                {
                    case "bakiye":
                        return Vendor.Tamam(new JsonObject
                        {
                            ["bakiye_tl"] = Metin(Bakiye(u)), ["fiyatlar"] = new JsonObject(Store.Of("fiyatlar").Select(f => KeyValuePair.Create(f.Key, f.Value?.DeepClone()))),
                            ["fiyat_metinleri"] = new JsonObject(Store.Of("fiyat_metinleri").Select(f => KeyValuePair.Create(f.Key, f.Value?.DeepClone())))
                        });
                    case "ucret":
                    {
                        var f = Store.Get("fiyatlar", Vendor.S(g["islem_kodu"]));
                        if (f == null) return Vendor.Hata("Tanımsız işlem: " + Vendor.S(g["islem_kodu"]));
                        decimal tutar = decimal.Parse(Vendor.S(f), CultureInfo.InvariantCulture), bakiye = Bakiye(u);
                        if (bakiye < tutar) return Vendor.Hata("Yetersiz bakiye (" + bakiye.ToString("0.00", CultureInfo.InvariantCulture) + " TL).");
                        u["bakiye_tl"] = bakiye - tutar;
                        Store.Put("ucretler", Guid.NewGuid().ToString("N"), new JsonObject
                        {
                            ["uye"] = email, ["islem_kodu"] = Vendor.S(g["islem_kodu"]), ["islem_adi"] = Vendor.S(g["islem_adi"]),
                            ["platform"] = platform, ["kod"] = Vendor.S(g["kod"]), ["tutar"] = tutar, ["tarih"] = Vendor.Simdi()
                        });
                        return Vendor.Tamam(new JsonObject { ["ucret"] = new JsonObject { ["kesildi"] = true, ["tutar"] = tutar, ["sonraki_bakiye_tl"] = Metin(bakiye - tutar) } });
                    }
                    case "durum":
                    {
                        double? yas = Vendor.S(d["son_uretim"]) == "" ? null : (DateTime.Now - DateTime.Parse(Vendor.S(d["son_uretim"]))).TotalHours;
                        return Vendor.Tamam(new JsonObject { ["durum"] = new JsonObject
                        {
                            ["taze"] = Vendor.S(d["tam"]) == "true", ["surum"] = d["surum"]?.DeepClone(), ["kayit_sayisi"] = Store.Of(kol).Count,
                            ["model"] = Vendor.S(d["model"]), ["boyut"] = int.TryParse(Vendor.S(d["boyut"]), out int b) ? b : 0,
                            ["kilitli"] = kilitBaskasinda, ["yas_saat"] = yas, ["son_uretim"] = Vendor.S(d["son_uretim"])
                        } });
                    }
                    case "cek":
                    {
                        int offset = int.Parse(Vendor.S(g["offset"])), limit = int.Parse(Vendor.S(g["limit"]));
                        var sayfa = Store.Of(kol).OrderBy(x => x.Key, StringComparer.Ordinal).Skip(offset).Take(limit).Select(x => x.Value.DeepClone()).ToArray();
                        return Vendor.Tamam(new JsonObject { ["surum"] = d["surum"]?.DeepClone(), ["toplam"] = Store.Of(kol).Count, ["kayitlar"] = new JsonArray(sayfa) });
                    }
                    case "kilit_al":
                        if (!kilitBaskasinda) { d["kilit"] = email; d["kilit_zaman"] = Vendor.Simdi(); }
                        return Vendor.Tamam(new JsonObject { ["alindi"] = !kilitBaskasinda });
                    case "kilit_birak":
                        if (!kilitBaskasinda) d.Remove("kilit");
                        return Vendor.Tamam();
                    case "yaz":
                    {
                        if (kilitBaskasinda) return Vendor.Hata("Vektör kilidi başka kullanıcıda.");
                        int yazilan = 0;
                        foreach (var k in g["kayitlar"] as JsonArray ?? new JsonArray())
                            if (Vendor.S(k?["kategori_id"]) != "" && Vendor.S(k["vektor"]) != "") { Store.Put(kol, Vendor.S(k["kategori_id"]), k.DeepClone()); yazilan++; }
                        return Vendor.Tamam(new JsonObject { ["yazilan"] = yazilan });
                    }
                    case "bitir":
                        if (kilitBaskasinda) return Vendor.Hata("Vektör kilidi başka kullanıcıda.");
                        d["surum"] = long.Parse(Vendor.S(d["surum"])) + 1;
                        d["model"] = Vendor.S(g["model"]); d["boyut"] = Vendor.S(g["boyut"]); d["son_uretim"] = Vendor.Simdi();
                        if (Vendor.S(g["tam_uretim"]) == "true") d["tam"] = "true";
                        d.Remove("kilit");
                        return Vendor.Tamam(new JsonObject { ["surum"] = d["surum"]?.DeepClone() });
                }
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        });

        // Shared match cache, one record per platform and product name: sorgula / kaydet / sil.
        Vendor.Map(app, "eslestirme_onbellek.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            string ad = Vendor.S(g["urun_adi"]).Trim().ToLowerInvariant();
            string anahtar = Vendor.S(g["platform"]) + "|" + (ad != "" ? ad : Vendor.S(g["urun_kodu"]));
            var kayit = Store.Get("eslestirme_onbellek", anahtar) as JsonObject;
            var ucret = new JsonObject { ["kesildi"] = false, ["tutar"] = 0, ["sonraki_bakiye_tl"] = Metin(Bakiye(u)) };
            switch (Vendor.S(g["action"]))
            {
                case "sorgula":
                    if (kayit == null) return Vendor.Tamam(new JsonObject { ["bulundu"] = false, ["ucret"] = ucret });
                    kayit["kullanim_adedi"] = int.Parse(Vendor.S(kayit["kullanim_adedi"])) + 1;
                    var o = kayit.DeepClone().AsObject();
                    o["bulundu"] = true; o["ucret"] = ucret;
                    return Vendor.Tamam(o);
                case "kaydet":
                    Store.Put("eslestirme_onbellek", anahtar, new JsonObject
                    {
                        ["platform"] = Vendor.S(g["platform"]), ["urun_kodu"] = Vendor.S(g["urun_kodu"]), ["urun_adi"] = Vendor.S(g["urun_adi"]),
                        ["kategori_id"] = Vendor.S(g["kategori_id"]), ["kategori_yolu"] = Vendor.S(g["kategori_yolu"]),
                        ["ozellikler_json"] = Vendor.S(g["ozellikler_json"]), ["varyantlar_json"] = Vendor.S(g["varyantlar_json"]),
                        ["kullanim_adedi"] = kayit?["kullanim_adedi"]?.DeepClone() ?? 0, ["kaydeden"] = Vendor.S(u["email"])
                    });
                    return Vendor.Tamam();
                case "sil":
                    return Vendor.Tamam(new JsonObject { ["silindi"] = Store.Remove("eslestirme_onbellek", anahtar) });
            }
            return Vendor.Hata("Bilinmeyen işlem.");
        });

        // The member's product sources (name, link, active flag), replaced on each report.
        Vendor.Map(app, "urun_kaynaklari.php", async (HttpContext c) =>
        {
            var g = await Vendor.Govde(c.Request);
            var u = Vendor.Uye(c, g);
            if (u == null) return Vendor.Red();
            if (Vendor.S(g["action"]) != "kaydet" || g["kaynaklar"] is not JsonArray liste) return Vendor.Hata("Bilinmeyen işlem.");
            Store.Put("urun_kaynaklari", Vendor.S(u["email"]), new JsonObject { ["kaynaklar"] = liste.DeepClone(), ["tarih"] = Vendor.Simdi() });
            return Vendor.Tamam(new JsonObject { ["kaydedilen"] = liste.Count });
        });

        // ?u=<image> → the image itself; ?kalici=1&u=... → {url} of a kept copy; ?id=<n> serves a kept copy.
        Vendor.Map(app, "resim_cevir.php", async (HttpContext c) =>
        {
            var q = c.Request.Query;
            if (q["id"].ToString() != "")
                return Store.Get("resimler", q["id"]) is JsonObject r
                    ? Results.Bytes(Convert.FromBase64String(Vendor.S(r["veri"])), Vendor.S(r["tur"])) : Results.NotFound();
            if (Vendor.Uye(c) == null) return Vendor.Red();
            byte[] veri; string tur;
            try
            {
                using var y = await _http.GetAsync(q["u"].ToString());
                if (!y.IsSuccessStatusCode) return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Görsel alınamadı: HTTP " + (int)y.StatusCode }, statusCode: 502);
                veri = await y.Content.ReadAsByteArrayAsync();
                tur = y.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            }
            catch (Exception ex) { return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Görsel alınamadı: " + ex.Message }, statusCode: 502); }
            if (q["kalici"] != "1") return Results.Bytes(veri, tur);
            string id = Vendor.YeniId("resimler").ToString();
            Store.Put("resimler", id, new JsonObject { ["u"] = q["u"].ToString(), ["tur"] = tur, ["veri"] = Convert.ToBase64String(veri) });
            return Vendor.Tamam(new JsonObject { ["url"] = $"https://{c.Request.Host}{c.Request.Path}?id={id}" });
        });
    }
}
