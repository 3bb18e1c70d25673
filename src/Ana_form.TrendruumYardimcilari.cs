/*
 * Helpers that turn product data into Trendruum request JSON and read Trendruum responses back. On
 * the request side, image URLs are filtered, VAT and desi values are normalised, and attribute
 * selections are read by reflection. These pieces are then put together by TrendruumCocukOlustur
 * into one child object. On the response side, token readers feed the HTTP-code, success and
 * authorisation checks. Warnings from the response meta are written to a RichTextBox after masking
 * and truncation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
    private static List<string> TrendruumGorselleriSec(List<string> kaynak)
    {
        var sonuc = new List<string>();
        if (kaynak == null)
        {
            return sonuc;
        }

        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hamUrl in kaynak)
        {
            // The limit is checked before each URL is added, so the result never exceeds
            // TrendruumGorselSiniri; a limit of zero or less yields an empty list.
            if (sonuc.Count >= TrendruumGorselSiniri)
            {
                break;
            }

            var url = (hamUrl ?? "").Trim();
            if (url.Length == 0)
            {
                continue;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                continue;
            }

            // Relative paths fail TryCreate above; this line drops absolute URLs with other
            // schemes, such as file: or ftp: URIs.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                continue;
            }

            if (gorulen.Add(url))
            {
                sonuc.Add(url);
            }
        }

        return sonuc;
    }

    /// <summary>
    /// Only the rates 0, 1, 10 and 20 pass through; empty, unparseable, fractional or other values
    /// become 20. For example, "%10" becomes 10, "10,0" becomes 10, and "18" becomes 20. Negative
    /// input has no AllowLeadingSign, so it fails to parse and also gives 20.
    /// </summary>
    private static int TrendruumKdvOrani(object deger)
    {
        string ham = deger == null || deger == DBNull.Value ? "" : deger.ToString().Replace("%", "").Trim();
        if (ham.Length == 0)
        {
            return 20;
        }

        decimal sayi;
        if (!decimal.TryParse(ham.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sayi))
        {
            return 20;
        }

        if (sayi == decimal.Truncate(sayi))
        {
            int tam = (int)sayi;
            if (tam == 0 || tam == 1 || tam == 10 || tam == 20)
            {
                return tam;
            }
        }

        return 20;
    }

    /// <summary>
    /// Parses a desi value with a comma or a dot as the decimal mark and rounds it to two places,
    /// so "3,455" becomes 3.46. Blank, non-numeric, negative or zero input gives 0. Input with
    /// thousands grouping, such as "1.234,5", becomes "1.234.5", which fails to parse.
    /// </summary>
    private static decimal TrendruumDesi(object deger)
    {
        string ham = deger == null || deger == DBNull.Value ? "" : deger.ToString().Trim().Replace(',', '.');
        if (ham.Length == 0)
        {
            return 0m;
        }

        decimal sayi;
        if (!decimal.TryParse(ham, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sayi))
        {
            return 0m;
        }

        if (sayi <= 0m)
        {
            return 0m;
        }

        return Math.Round(sayi, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Reads a public instance property by its exact, case-sensitive name. A missing property, a
    /// null value or any exception thrown by the getter all yield null.
    /// </summary>
    private static string TrendruumOzellikAlani(object o, string ad)
    {
        if (o == null)
        {
            return null;
        }

        try
        {
            PropertyInfo pi = o.GetType().GetProperty(ad);
            if (pi == null)
            {
                return null;
            }

            object v = pi.GetValue(o, null);
            return v != null ? v.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds [{slug, selected}] entries. attributeValueId is preferred over customAttributeValue,
    /// and ids in haric are skipped.
    /// </summary>
    private static JArray BuildTrendruumSecimArray(IEnumerable<object> kaynaklar, HashSet<string> haric)
    {
        var dizi = new JArray();
        if (kaynaklar == null)
        {
            return dizi;
        }

        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in kaynaklar)
        {
            if (k == null)
            {
                continue;
            }

            string attrId = TrendruumOzellikAlani(k, "attributeId");
            string valId = TrendruumOzellikAlani(k, "attributeValueId");
            string custom = TrendruumOzellikAlani(k, "customAttributeValue");
            attrId = (attrId ?? "").Trim();
            if (attrId.Length == 0)
            {
                continue;
            }
            if (haric != null && haric.Contains(attrId))
            {
                continue;
            }

            string selected = !string.IsNullOrWhiteSpace(valId)
                ? valId.Trim()
                : ((custom ?? "").Trim());
            if (selected.Length == 0)
            {
                continue;
            }
            // Deduplication runs only after an entry has a usable value, so an empty first entry
            // for an id does not block a later filled one. After that, the first filled entry
            // wins, ignoring case.
            if (!gorulen.Add(attrId))
            {
                continue;
            }

            dizi.Add(new JObject
            {
                ["slug"] = attrId,
                ["selected"] = selected
            });
        }

        return dizi;
    }

    /// <summary>
    /// kod fills both barcode and stock_code. gorseller must not be null, or the foreach throws.
    /// The variants key is added only when there is at least one selection.
    /// </summary>
    private static JObject TrendruumCocukOlustur(string kod, int adet, decimal fiyat, int kdv, List<string> gorseller, JArray secimler)
    {
        var urlDizi = new JArray();
        foreach (var url in gorseller)
        {
            urlDizi.Add(url);
        }

        var cocuk = new JObject
        {
            ["barcode"] = kod,
            ["stock_code"] = kod,
            ["price"] = fiyat,
            ["stock"] = adet,
            ["tax"] = kdv,
            ["images"] = urlDizi
        };

        if (secimler != null && secimler.Count > 0)
        {
            cocuk["variants"] = secimler;
        }

        return cocuk;
    }

    private static string TrendruumMetin(JToken t)
    {
        if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
        {
            return null;
        }

        // Strings are taken as they are; other tokens are serialised compactly, so the number 5
        // becomes "5" and an object becomes its JSON text. Whitespace-only results become null.
        string s = t.Type == JTokenType.String
            ? (string)t
            : t.ToString(Formatting.None);
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static int TrendruumSayi(JToken t, int varsayilan = 0)
    {
        string s = TrendruumMetin(t);
        int v;
        // Only plain integers parse; a float token 12.0 gives "12.0", which fails, so the default
        // is returned.
        return s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : varsayilan;
    }

    private static string TrendruumDiziMetni(JToken t, string ayrac)
    {
        var d = t as JArray;
        if (d == null)
        {
            // A non-array token falls back to its own text, or "" if it has none.
            return TrendruumMetin(t) ?? "";
        }

        var parca = new List<string>();
        foreach (var o in d)
        {
            var m = TrendruumMetin(o);
            if (m != null) parca.Add(m);
        }

        return string.Join(ayrac, parca);
    }

    private static int TrendruumHttpKodu(JObject y)
    {
        if (y == null) return 0;
        // A positive "__http" value at the root takes priority over meta.code. The result is 0
        // when neither holds a positive integer.
        int kok = TrendruumSayi(y["__http"], 0);
        if (kok > 0) return kok;
        var meta = y["meta"] as JObject;
        return meta == null ? 0 : TrendruumSayi(meta["code"], 0);
    }

    private static string TrendruumMetaMesaji(JObject y)
    {
        var meta = y == null ? null : y["meta"] as JObject;
        if (meta == null)
        {
            return "";
        }

        return TrendruumMetin(meta["message"]) ?? "";
    }

    private static bool TrendruumYanitBasariliMi(JObject y, int http)
    {
        if (y == null) return false;
        var meta = y["meta"] as JObject;
        string durum = meta == null ? null : TrendruumMetin(meta["status"]);
        // A meta.status of "error" fails the response even when the HTTP code is 2xx.
        if (string.Equals(durum, "error", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (http >= 200 && http < 300)
        {
            return true;
        }

        // Without a known HTTP code, success needs an explicit meta.status of "success". A code
        // such as 500 fails even when the status says success.
        return http == 0 && string.Equals(durum, "success", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TrendruumYetkiHatasiMi(int http, string hata)
    {
        if (http == 401 || http == 403)
        {
            return true;
        }
        if (string.IsNullOrEmpty(hata))
        {
            return false;
        }

        // When the code is not 401 or 403, the error text is checked against
        // TrendruumYetkiKoduKalibi or a fixed Turkish phrase fragment.
        return TrendruumYetkiKoduKalibi.IsMatch(hata)
            || hata.IndexOf("üvenlik katman", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string TrendruumKisalt(string s, int n)
    {
        if (s == null) return "";
        // When the string is cut, the ellipsis is added after n characters, so the result has n +
        // 1 characters.
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }

    private static void TrendruumUyarilariYaz(JObject meta, RichTextBox log, string onEk)
    {
        var w = meta == null ? null : meta["warnings"] as JArray;
        if (w == null || w.Count == 0) return;
        // Blank warnings count toward neither the 20 that are shown nor the summary count of the
        // rest.
        int goster = 0, kalan = 0;
        foreach (var t in w)
        {
            string url = TrendruumMetin(t);
            if (string.IsNullOrWhiteSpace(url)) continue;
            if (goster >= 20)
            {
                kalan++;
                continue;
            }

            // Each warning is masked before it is cut to 500 characters, so the masking sees the
            // full text.
            UIThreadHelper.AppendTextSafe(log, onEk + TrendruumKisalt(GunlukMaskesi.Maskele(url), 500) + "\n");
            goster++;
        }

        if (kalan > 0)
        {
            UIThreadHelper.AppendTextSafe(log, onEk + "... ve " + kalan + " uyarı daha\n");
        }
    }
    }
}
