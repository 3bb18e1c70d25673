// Stands in for Amazon's Selling Partner API, Europe (sellingpartnerapi-eu.amazon.com, called by
// src/Services/AmazonApiClient.cs): catalog search (collection "amazon.katalog", seeded from
// stubs/data/amazon.json; new cards add to it), product type definitions ("amazon.urun_tipleri") with a
// plain JSON schema, listings per seller ("amazon.listingler", key "<seller>/<sku>": PUT keeps, PATCH
// changes, GET reads, DELETE drops) and JSON_LISTINGS_FEED feeds whose PATCH messages are applied to
// the kept listings, with a result document. Callers carry x-amz-access-token from VendorAmazon.
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class AmazonStub
{
    const string Host = "sellingpartnerapi-eu.amazon.com";

    static string Satici(HttpContext c) => Vendor.S(Store.Get("amazon.tokenlar", c.Request.Headers["x-amz-access-token"].ToString())?["satici"]);

    static IResult Yetkisiz() => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = "Unauthorized", ["message"] = "Access to requested resource is denied." }) }, statusCode: 403);

    /// <summary>
    /// Every card carries identifiers, summaries, productTypes and an empty images list for one
    /// fixed marketplace, whatever includedData asks for; the real API returns only the requested
    /// data sets, summaries by default.
    /// </summary>
    static JsonObject Kart(JsonNode k) => new JsonObject
    {
        ["asin"] = Vendor.S(k["asin"]),
        ["identifiers"] = new JsonArray(new JsonObject { ["marketplaceId"] = "A33AVAJ2PDY3EV", ["identifiers"] = new JsonArray(new JsonObject { ["identifierType"] = "EAN", ["identifier"] = Vendor.S(k["ean"]) }) }),
        ["summaries"] = new JsonArray(new JsonObject { ["marketplaceId"] = "A33AVAJ2PDY3EV", ["itemName"] = Vendor.S(k["itemName"]), ["brand"] = Vendor.S(k["brand"]) }),
        ["productTypes"] = new JsonArray(new JsonObject { ["marketplaceId"] = "A33AVAJ2PDY3EV", ["productType"] = Vendor.S(k["productType"]) }),
        ["images"] = new JsonArray()
    };

    static string Deger(JsonNode attrs, string ad) => Vendor.S(attrs?[ad]?[0]?["value"]);

    static JsonObject Issue(string kod, string mesaj, string alan) => new JsonObject
    {
        ["code"] = kod, ["message"] = mesaj, ["severity"] = "ERROR", ["attributeNames"] = new JsonArray(alan)
    };

    // A listing PUT: an offer on a known ASIN, or a new card (name, brand and a GTIN or the exemption).
    static JsonObject ListingKoy(string satici, string sku, JsonObject govde)
    {
        var attrs = govde["attributes"] as JsonObject ?? new JsonObject();
        var sorunlar = new JsonArray();
        string asin = Deger(attrs, "merchant_suggested_asin");
        if (asin != "")
        {
            if (Store.Get("amazon.katalog", asin) == null) sorunlar.Add(Issue("8541", "ASIN " + asin + " katalogda yok.", "merchant_suggested_asin"));
        }
        else
        {
            foreach (var ad in new[] { "item_name", "brand", "product_description" })
                if (Deger(attrs, ad) == "") sorunlar.Add(Issue("90220", "'" + ad + "' zorunludur.", ad));
            string ean = Vendor.S(attrs["externally_assigned_product_identifier"]?[0]?["value"]);
            if (ean == "" && attrs["supplier_declared_has_product_identifier_exemption"] == null)
                sorunlar.Add(Issue("90220", "Ürün kimliği (GTIN) ya da muafiyet zorunludur.", "externally_assigned_product_identifier"));
            if (sorunlar.Count == 0)
            {
                asin = "B0" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(satici + "/" + sku)))[..8];
                Store.Put("amazon.katalog", asin, new JsonObject { ["asin"] = asin, ["ean"] = ean, ["itemName"] = Deger(attrs, "item_name"), ["brand"] = Deger(attrs, "brand"), ["productType"] = Vendor.S(govde["productType"]) });
            }
        }
        // The listing is stored at once; on the real API ACCEPTED only means the submission was
        // taken in for processing, which happens later.
        if (sorunlar.Count == 0)
            Store.Put("amazon.listingler", satici + "/" + sku, new JsonObject { ["sku"] = sku, ["asin"] = asin, ["productType"] = Vendor.S(govde["productType"]), ["attributes"] = attrs.DeepClone() });
        return new JsonObject { ["sku"] = sku, ["status"] = sorunlar.Count == 0 ? "ACCEPTED" : "INVALID", ["submissionId"] = Guid.NewGuid().ToString("N"), ["issues"] = sorunlar };
    }

    // PATCH: each {op, path: "/attributes/<name>", value} replaces (or deletes) one attribute.
    static JsonObject ListingYamala(string satici, string sku, JsonNode yamalar)
    {
        var l = Store.Get("amazon.listingler", satici + "/" + sku);
        if (l == null) return null;
        var attrs = l["attributes"] as JsonObject;
        foreach (var y in yamalar as JsonArray ?? new JsonArray())
        {
            string ad = Vendor.S(y["path"]).Replace("/attributes/", "");
            if (Vendor.S(y["op"]) == "delete") attrs.Remove(ad); else attrs[ad] = y["value"]?.DeepClone();
        }
        return new JsonObject { ["sku"] = sku, ["status"] = "ACCEPTED", ["submissionId"] = Guid.NewGuid().ToString("N"), ["issues"] = new JsonArray() };
    }

    /// <summary>
    /// The same small schema is served for every product type; the real definition links to a full
    /// JSON Schema written for that type.
    /// </summary>
    static JsonObject Sema() => new JsonObject
    {
        ["required"] = new JsonArray("item_name", "brand", "product_description", "bullet_point"),
        ["properties"] = new JsonObject
        {
            ["item_name"] = Alan("Ürün Adı"), ["brand"] = Alan("Marka"), ["product_description"] = Alan("Açıklama"),
            ["bullet_point"] = Alan("Madde İşareti"), ["color"] = Alan("Renk"), ["size"] = Alan("Beden")
        }
    };

    static JsonObject Alan(string baslik) => new JsonObject
    {
        ["title"] = baslik, ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "object", ["required"] = new JsonArray("value"), ["properties"] = new JsonObject { ["value"] = new JsonObject { ["type"] = "string", ["title"] = baslik } } }
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/catalog/2022-04-01/items", (HttpContext c) =>
        {
            if (Satici(c) == "") return Yetkisiz();
            var kimlikler = c.Request.Query["identifiers"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            var kelimeler = c.Request.Query["keywords"].ToString().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every identifier is compared with the stored EAN, and identifiersType and
            // marketplaceIds are not read; the real search requires marketplaceIds and matches
            // identifiers by the type named in identifiersType.
            var bulunan = Store.Of("amazon.katalog").Values.Where(k => kimlikler.Length > 0
                ? kimlikler.Contains(Vendor.S(k["ean"]))
                : kelimeler.Length > 0 && kelimeler.All(w => (Vendor.S(k["itemName"]) + " " + Vendor.S(k["brand"])).ToLowerInvariant().Contains(w)));
            // At most 20 cards come back, with no paging, and pageSize and pageToken are ignored;
            // the real API pages its results, 10 per page by default.
            var items = new JsonArray(bulunan.Take(20).Select(k => (JsonNode)Kart(k)).ToArray());
            return Results.Json(new JsonObject { ["numberOfResults"] = items.Count, ["items"] = items });
        }).RequireHost(Host);

        app.MapGet("/catalog/2022-04-01/items/{asin}", (HttpContext c, string asin) =>
        {
            if (Satici(c) == "") return Yetkisiz();
            var k = Store.Get("amazon.katalog", asin);
            return k == null ? Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = "NotFound", ["message"] = asin }) }, statusCode: 404) : Results.Json(Kart(k));
        }).RequireHost(Host);

        app.MapGet("/definitions/2020-09-01/productTypes", (HttpContext c) =>
        {
            if (Satici(c) == "") return Yetkisiz();
            string ara = c.Request.Query["itemName"].ToString().ToLowerInvariant();
            var tipler = Store.Of("amazon.urun_tipleri").Where(t => ara == "" || ara.Split(' ').Any(w => w.Length > 2 && (t.Key + " " + Vendor.S(t.Value["displayName"])).ToLowerInvariant().Contains(w)))
                .Select(t => (JsonNode)new JsonObject { ["name"] = t.Key, ["displayName"] = Vendor.S(t.Value["displayName"]), ["marketplaceIds"] = new JsonArray("A33AVAJ2PDY3EV") });
            return Results.Json(new JsonObject { ["productTypes"] = new JsonArray(tipler.ToArray()) });
        }).RequireHost(Host);

        app.MapGet("/definitions/2020-09-01/productTypes/{tip}", (HttpContext c, string tip) =>
        {
            if (Satici(c) == "") return Yetkisiz();
            return Results.Json(new JsonObject
            {
                ["productType"] = tip, ["requirements"] = "LISTING", ["locale"] = "tr_TR",
                ["schema"] = new JsonObject { ["link"] = new JsonObject { ["resource"] = "https://" + Host + "/stand-in/schema/" + tip, ["verb"] = "GET" } }
            });
        }).RequireHost(Host);

        app.MapGet("/stand-in/schema/{tip}", () => Results.Json(Sema())).RequireHost(Host);

        app.MapMethods("/listings/2021-08-01/items/{satici}/{sku}", new[] { "GET", "PUT", "PATCH", "DELETE" }, async (HttpContext c, string satici, string sku) =>
        {
            if (Satici(c) != satici) return Yetkisiz();
            var l = Store.Get("amazon.listingler", satici + "/" + sku);
            var yok = Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = "NOT_FOUND", ["message"] = "SKU " + sku + " bulunamadı." }) }, statusCode: 404);
            switch (c.Request.Method)
            {
                case "PUT":
                    return Results.Json(ListingKoy(satici, sku, JsonNode.Parse(await Store.Body(c.Request)).AsObject()));
                case "PATCH":
                    var sonuc = ListingYamala(satici, sku, JsonNode.Parse(await Store.Body(c.Request))["patches"]);
                    return sonuc == null ? yok : Results.Json(sonuc);
                case "DELETE":
                    if (!Store.Remove("amazon.listingler", satici + "/" + sku)) return yok;
                    return Results.Json(new JsonObject { ["sku"] = sku, ["status"] = "ACCEPTED", ["submissionId"] = Guid.NewGuid().ToString("N"), ["issues"] = new JsonArray() });
                default:
                    if (l == null) return yok;
                    var a = l["attributes"];
                    // Summaries, offers and fulfillment availability always come back together,
                    // with a fixed BUYABLE and DISCOVERABLE status; the real API returns only the
                    // includedData sets asked for, summaries by default.
                    return Results.Json(new JsonObject
                    {
                        ["sku"] = sku,
                        ["summaries"] = new JsonArray(new JsonObject { ["asin"] = Vendor.S(l["asin"]), ["productType"] = Vendor.S(l["productType"]), ["itemName"] = Deger(a, "item_name"), ["status"] = new JsonArray("BUYABLE", "DISCOVERABLE") }),
                        ["offers"] = new JsonArray(new JsonObject { ["offerType"] = "B2C", ["price"] = new JsonObject { ["currencyCode"] = "TRY", ["amount"] = a?["purchasable_offer"]?[0]?["our_price"]?[0]?["schedule"]?[0]?["value_with_tax"]?.DeepClone() } }),
                        ["fulfillmentAvailability"] = new JsonArray(new JsonObject { ["fulfillmentChannelCode"] = "DEFAULT", ["quantity"] = a?["fulfillment_availability"]?[0]?["quantity"]?.DeepClone() })
                    });
            }
        }).RequireHost(Host);

        // Feeds: the document is uploaded to our own address, the feed is processed at once.
        app.MapPost("/feeds/2021-06-30/documents", (HttpContext c) =>
        {
            if (Satici(c) == "") return Yetkisiz();
            string id = "amzn1.tortuga." + Guid.NewGuid().ToString("N");
            Store.Put("amazon.feed_belgeleri", id, new JsonObject { ["icerik"] = "" });
            // The upload address points at this stub's own host; the real service hands out a
            // presigned storage URL.
            return Results.Json(new JsonObject { ["feedDocumentId"] = id, ["url"] = "https://" + Host + "/stand-in/feed-docs/" + id });
        }).RequireHost(Host);

        app.MapMethods("/stand-in/feed-docs/{id}", new[] { "GET", "PUT" }, async (HttpContext c, string id) =>
        {
            var b = Store.Get("amazon.feed_belgeleri", id);
            if (b == null) return Results.NotFound();
            if (c.Request.Method == "GET") return Results.Text(Vendor.S(b["icerik"]), "application/json");
            b["icerik"] = await Store.Body(c.Request);
            return Results.Ok();
        }).RequireHost(Host);

        app.MapPost("/feeds/2021-06-30/feeds", async (HttpContext c) =>
        {
            string satici = Satici(c);
            if (satici == "") return Yetkisiz();
            var g = JsonNode.Parse(await Store.Body(c.Request));
            var zarf = JsonNode.Parse(Vendor.S(Store.Get("amazon.feed_belgeleri", Vendor.S(g["inputFeedDocumentId"]))?["icerik"]) is { Length: > 0 } s ? s : "{}");
            var sorunlar = new JsonArray();
            int kabul = 0, gecersiz = 0;
            // Each message is applied as a PATCH whatever its operationType, and feedType is never
            // checked; in a real JSON_LISTINGS_FEED the operationType decides whether a message
            // updates, patches or deletes.
            foreach (var m in zarf["messages"] as JsonArray ?? new JsonArray())
            {
                if (ListingYamala(satici, Vendor.S(m["sku"]), m["patches"]) != null) { kabul++; continue; }
                gecersiz++;
                sorunlar.Add(new JsonObject { ["messageId"] = m["messageId"]?.DeepClone(), ["code"] = "NOT_FOUND", ["severity"] = "ERROR", ["message"] = "SKU " + Vendor.S(m["sku"]) + " bulunamadı." });
            }
            string sonucId = "amzn1.tortuga." + Guid.NewGuid().ToString("N");
            Store.Put("amazon.feed_belgeleri", sonucId, new JsonObject
            {
                ["icerik"] = new JsonObject
                {
                    ["header"] = new JsonObject { ["sellerId"] = satici, ["version"] = "2.0", ["feedId"] = sonucId },
                    ["issues"] = sorunlar,
                    ["summary"] = new JsonObject { ["errors"] = gecersiz, ["warnings"] = 0, ["messagesProcessed"] = kabul + gecersiz, ["messagesAccepted"] = kabul, ["messagesInvalid"] = gecersiz }
                }.ToJsonString()
            });
            string feedId = Vendor.YeniId("amazon.feedler").ToString();
            // The feed is marked DONE within the same request; the real service queues it, and it
            // passes through IN_QUEUE and IN_PROGRESS first.
            Store.Put("amazon.feedler", feedId, new JsonObject { ["feedId"] = feedId, ["feedType"] = Vendor.S(g["feedType"]), ["processingStatus"] = "DONE", ["resultFeedDocumentId"] = sonucId });
            return Results.Json(new JsonObject { ["feedId"] = feedId }, statusCode: 202);
        }).RequireHost(Host);

        app.MapGet("/feeds/2021-06-30/feeds/{id}", (HttpContext c, string id) =>
            Satici(c) == "" ? Yetkisiz() : Store.Get("amazon.feedler", id) is JsonNode f ? Results.Json(f) : Results.NotFound()).RequireHost(Host);

        app.MapGet("/feeds/2021-06-30/documents/{id}", (HttpContext c, string id) =>
            Satici(c) == "" ? Yetkisiz() : Store.Get("amazon.feed_belgeleri", id) == null ? Results.NotFound()
                : Results.Json(new JsonObject { ["feedDocumentId"] = id, ["url"] = "https://" + Host + "/stand-in/feed-docs/" + id })).RequireHost(Host);
    }
}
