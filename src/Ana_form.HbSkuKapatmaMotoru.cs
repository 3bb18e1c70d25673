/*
 * Gathers the data needed to close Hepsiburada listings by SKU, and drives the PttAVM store menus
 * and stock/price runs. On the Hepsiburada side, local SQLite tables and per-store code settings
 * produce a map from each code sent to the marketplace back to its main product code. Paged calls
 * to the merchant product API collect SKUs by status, and a polling loop waits on a delete-process
 * tracking id. Generic JSON walkers read those responses whatever their nesting. On the PttAVM
 * side, store and supplier menus are rebuilt from the subscribed-store list, and their click
 * handlers open the update form or run every store in turn, all logging to richTextBox1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.PttavmService;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ==================================================
        // SKU BAZLI HEPSIBURADA KAPATMA / SİLME MOTORU
        // ==================================================
        private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>
            BuildLocalHepsiburadaSentSkuMapAsync(
                string sqliteConnectionString,
                string hepsiburadaConnStr,
                string compositeMagaza,
                string tedarikci,
                System.Action<string> log)
        {
            // Builds a map from the code sent to Hepsiburada to the local main product code. The
            // transform settings are loaded once before reading, so every product in the run uses
            // the same ones. Keys compare case-insensitively. When two products produce the same
            // sent code, the first one read keeps the entry and later ones are dropped.
            var result = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);

            var codeSettings = await LoadHbCodeTransformSettingsAsync(
                sqliteConnectionString,
                hepsiburadaConnStr,
                compositeMagaza,
                tedarikci).ConfigureAwait(false);

            // This connection holds the outer reader open for the whole loop. Each variant lookup
            // below opens its own separate connection, so the two queries run side by side.
            using (var conn = new System.Data.SQLite.SQLiteConnection(sqliteConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT urun_kodu
FROM urun_tablosu
WHERE kaynak_adi = @tedarikci", conn))
                {
                    // A null supplier becomes an empty string, trimmed the same way as in the
                    // settings and variant queries so all three filter on the same value.
                    cmd.Parameters.AddWithValue("@tedarikci", (tedarikci ?? string.Empty).Trim());

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string anaUrunKodu =
                                rdr["urun_kodu"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["urun_kodu"].ToString().Trim();

                            if (string.IsNullOrWhiteSpace(anaUrunKodu))
                                continue;

                            // Only variants that have a Hepsiburada match row for this store and
                            // supplier come back. Products whose variants were never matched take
                            // the else branch and are keyed by their main code instead.
                            var variantBarkodList = await LoadMappedVariantBarcodesAsync(
                                sqliteConnectionString,
                                compositeMagaza,
                                tedarikci,
                                anaUrunKodu).ConfigureAwait(false);

                            if (variantBarkodList != null && variantBarkodList.Count > 0)
                            {
                                for (int i = 0; i < variantBarkodList.Count; i++)
                                {
                                    string raw = variantBarkodList[i];
                                    if (string.IsNullOrWhiteSpace(raw))
                                        continue;

                                    // Variant barcodes go through ApplyCode only when the
                                    // variant-barcode setting is on; otherwise the raw barcode is
                                    // the key. Main codes in the else branch always go through
                                    // ApplyCode, whatever that setting says.
                                    string gonderilen = codeSettings.VaryantBarkodDegistir
                                        ? codeSettings.ApplyCode(raw)
                                        : raw;

                                    // A transform that yields a blank code is skipped, so the map
                                    // never has an empty key.
                                    if (string.IsNullOrWhiteSpace(gonderilen))
                                        continue;

                                    if (!result.ContainsKey(gonderilen))
                                        result.Add(gonderilen, anaUrunKodu);
                                }
                            }
                            else
                            {
                                string gonderilen = codeSettings.ApplyCode(anaUrunKodu);

                                if (!string.IsNullOrWhiteSpace(gonderilen) && !result.ContainsKey(gonderilen))
                                    result.Add(gonderilen, anaUrunKodu);
                            }
                        }
                    }
                }
            }

            log("[BİLGİ] BuildLocalHepsiburadaSentSkuMapAsync tamamlandı." + System.Environment.NewLine);
            return result;
        }

        /// <summary>
        /// Returns the trimmed, non-blank variant barcodes of one main product whose barcode also
        /// appears in varyant_eslestirme for platform Hepsiburada with the same store and supplier.
        /// Duplicates are kept in read order, and an empty list means the product has no matched
        /// variant. A new connection is opened on every call.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<string>>
            LoadMappedVariantBarcodesAsync(
                string sqliteConnectionString,
                string compositeMagaza,
                string tedarikci,
                string anaUrunKodu)
        {
            var result = new System.Collections.Generic.List<string>();

            using (var conn = new System.Data.SQLite.SQLiteConnection(sqliteConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT uv.varyant_barkod
FROM urun_varyantlari uv
WHERE uv.urun_kodu = @urunKodu
  AND uv.kaynak_adi = @tedarikci
  AND EXISTS
  (
      SELECT 1
      FROM varyant_eslestirme ve
      WHERE ve.platform = 'Hepsiburada'
        AND ve.magaza = @magaza
        AND ve.tedarikci = @tedarikci
        AND ve.varyant_barkod = uv.varyant_barkod
  )", conn))
                {
                    cmd.Parameters.AddWithValue("@urunKodu", anaUrunKodu);
                    cmd.Parameters.AddWithValue("@tedarikci", (tedarikci ?? string.Empty).Trim());
                    cmd.Parameters.AddWithValue("@magaza", compositeMagaza);

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string v =
                                rdr["varyant_barkod"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["varyant_barkod"].ToString().Trim();

                            if (!string.IsNullOrWhiteSpace(v))
                                result.Add(v);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the Hepsiburada code-transform row for one store and supplier into a settings
        /// object. When no row exists, the object keeps only the connection string, store and
        /// trimmed supplier, with every other field at its default. LIMIT 1 without ORDER BY takes
        /// a single row if several match.
        /// </summary>
        private async System.Threading.Tasks.Task<Opencart_Pazaryeri_Entegrasyonu.Ana_form.HbCodeTransformSettings>
            LoadHbCodeTransformSettingsAsync(
                string sqliteConnectionString,
                string hepsiburadaConnStr,
                string compositeMagaza,
                string tedarikci)
        {
            var settings = new Opencart_Pazaryeri_Entegrasyonu.Ana_form.HbCodeTransformSettings();
            settings.HepsiburadaConnStr = hepsiburadaConnStr;
            settings.Magaza = compositeMagaza;
            settings.Tedarikci = (tedarikci ?? string.Empty).Trim();

            using (var conn = new System.Data.SQLite.SQLiteConnection(sqliteConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'Hepsiburada'
  AND magaza = @magaza
  AND tedarikci = @tedarikci
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", compositeMagaza);
                    cmd.Parameters.AddWithValue("@tedarikci", (tedarikci ?? string.Empty).Trim());

                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        if (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Each text column maps DB NULL to an empty string and trims other
                            // values, so later code sees no nulls from the database.
                            settings.OnKod =
                                rdr["on_kod"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["on_kod"].ToString().Trim();

                            settings.ArkaKod =
                                rdr["arka_kod"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["arka_kod"].ToString().Trim();

                            settings.RastgeleBarkodTipi =
                                rdr["rastgele_barkod_tipi"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["rastgele_barkod_tipi"].ToString().Trim();

                            string v =
                                rdr["varyant_barkod_degistir"] == System.DBNull.Value
                                    ? string.Empty
                                    : rdr["varyant_barkod_degistir"].ToString().Trim();

                            // Only the text "Evet", ignoring case, turns variant-barcode
                            // transforming on; NULL, blank or any other value leaves it off.
                            settings.VaryantBarkodDegistir =
                                !string.IsNullOrWhiteSpace(v) &&
                                v.Equals("Evet", System.StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Pages through the merchant products of one status and returns their SKUs as a
        /// case-insensitive, de-duplicated set. It starts at page 0 with 100 per page and keeps
        /// going while a page yields at least 100 collected entries. An HTTP failure or unparseable
        /// body stops the loop and returns what earlier pages gathered. An exception thrown by the
        /// request itself is not caught here.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.HashSet<string>>
            GetMerchantSkusByStatusAsync(
                string hbBaseUrl,
                string merchantId,
                string servisAnahtari,
                string productStatus,
                bool taskStatus,
                System.Action<string> log)
        {
            var result =
                new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);

            int page = 0;

            // One client with Basic auth headers serves every page, and it is disposed when the
            // loop ends.
            using (var client = CreateHbClient(merchantId, servisAnahtari))
            {
                while (true)
                {
                    // Every query value is URL-escaped and numbers use invariant culture, so page
                    // 3 is always sent as "3" regardless of the machine's locale.
                    string url =
                        hbBaseUrl.TrimEnd('/') +
                        "/product/api/products/products-by-merchant-and-status" +
                        "?merchantId=" + System.Uri.EscapeDataString(merchantId) +
                        "&productStatus=" + System.Uri.EscapeDataString(productStatus) +
                        "&page=" + page.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "&size=" + 100.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "&taskStatus=" + (taskStatus ? "true" : "false");

                    var response = await client.GetAsync(url).ConfigureAwait(false);
                    string responseBody =
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        log(
                            "[HATA] products-by-merchant-and-status başarısız. Status=" +
                            productStatus +
                            " HTTP=" +
                            ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " Body=" +
                            TrimForLog(responseBody, 2000) +
                            System.Environment.NewLine);
                        break;
                    }

                    Newtonsoft.Json.Linq.JToken root;

                    try
                    {
                        root = Newtonsoft.Json.Linq.JToken.Parse(responseBody);
                    }
                    catch (System.Exception ex)
                    {
                        log(
                            "[HATA] Status response parse edilemedi. " +
                            ex.Message +
                            System.Environment.NewLine);
                        break;
                    }

                    var skuList = new System.Collections.Generic.List<string>();

                    // SKUs are found by name anywhere in the response, so the walk does not depend
                    // on which wrapper object or array holds the product list.
                    CollectValuesIntoList(root, skuList, new string[]
                    {
                "merchantSku",
                "MerchantSku",
                "merchantsku"
                    });

                    // All() is also true for an empty list, so barcodes are read both when no
                    // merchantSku property exists and when every one is blank. The barcodes are
                    // appended after any blank placeholders already in the list.
                    if (skuList.All(string.IsNullOrWhiteSpace))
                    {
                        CollectValuesIntoList(root, skuList, new string[]
                        {
                    "barcode",
                    "Barcode"
                        });
                    }

                    log(
                        "[BİLGİ] Status=" +
                        productStatus +
                        " page=" +
                        page.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " sayfadaki kayıt=" +
                        skuList.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        System.Environment.NewLine);

                    // Blank placeholders are skipped here and values are trimmed, so the set holds
                    // only real codes.
                    foreach (string s in skuList)
                    {
                        if (string.IsNullOrWhiteSpace(s))
                            continue;

                        result.Add(s.Trim());
                    }

                    // The count includes blank placeholders and any appended barcodes. For
                    // example, 100 entries move on to the next page, while 37 end the loop after
                    // they are added.
                    if (skuList.Count == 0 || skuList.Count < 100)
                        break;

                    page++;
                }
            }

            return result;
        }

        /// <summary>
        /// Walks a JSON tree depth-first and appends the trimmed value of every property whose name
        /// matches one of the given names, ignoring case. A matched property with a blank value
        /// adds an empty string, so the list length equals the number of matches; callers use this
        /// to tell "missing" from "blank". A non-scalar value is added as its JSON text. Scalars
        /// that are not inside an object add nothing.
        /// </summary>
        private void CollectValuesIntoList(
            Newtonsoft.Json.Linq.JToken token,
            System.Collections.Generic.List<string> target,
            string[] propertyNames)
        {
            if (token == null)
                return;

            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var obj = (Newtonsoft.Json.Linq.JObject)token;

                foreach (var prop in obj.Properties())
                {
                    for (int i = 0; i < propertyNames.Length; i++)
                    {
                        if (prop.Name.Equals(propertyNames[i], System.StringComparison.OrdinalIgnoreCase))
                        {
                            string value = prop.Value == null ? null : prop.Value.ToString().Trim();

                            if (string.IsNullOrWhiteSpace(value))
                            {
                                target.Add(string.Empty);
                                // The break stops checking further names once one matches, so a
                                // property is added at most once even if several names match it.
                                break;
                            }

                            target.Add(value);
                            break;
                        }
                    }

                    // Every property value is searched again, matched or not, so a matched
                    // object's own nested matches are also collected.
                    CollectValuesIntoList(prop.Value, target, propertyNames);
                }

                return;
            }

            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                foreach (var child in token.Children())
                {
                    CollectValuesIntoList(child, target, propertyNames);
                }
            }
        }

        /// <summary>
        /// Polls the delete-process status for one tracking id up to 10 times, waiting 2 seconds
        /// between tries (about 20 seconds plus request time). It returns true on a success signal
        /// and false on a failure signal or when all tries give no answer. The body is classified
        /// by lowercase substring checks before any JSON parsing. Those checks run in a fixed
        /// order: in-progress words first, then success, then failure.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> WaitDeleteProcessAsync(
            string hbBaseUrl,
            string merchantId,
            string servisAnahtari,
            string trackingId,
            System.Action<string> log)
        {
            string url =
                hbBaseUrl.TrimEnd('/') +
                "/product/api/products/delete-process/" +
                System.Uri.EscapeDataString(trackingId);

            using (var client = CreateHbClient(merchantId, servisAnahtari))
            {
                for (int attempt = 1; attempt <= 10; attempt++)
                {
                    var response = await client.GetAsync(url).ConfigureAwait(false);
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // A non-success HTTP status uses up an attempt but does not end polling; the
                    // loop waits and asks again.
                    if (!response.IsSuccessStatusCode)
                    {
                        log(
                            "[UYARI] Delete-process kontrol HTTP hatası. Attempt=" +
                            attempt.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " HTTP=" +
                            ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " Body=" +
                            TrimForLog(body, 1500) +
                            System.Environment.NewLine);

                        await System.Threading.Tasks.Task.Delay(
                            System.TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                        continue;
                    }

                    string lower = (body ?? string.Empty).ToLowerInvariant();

                    // In-progress words are checked first, so a body that contains both "pending"
                    // and "completed" keeps polling.
                    if (
                        lower.Contains("in_progress") ||
                        lower.Contains("processing") ||
                        lower.Contains("pending") ||
                        lower.Contains("ongoing") ||
                        lower.Contains("waiting"))
                    {
                        await System.Threading.Tasks.Task.Delay(
                            System.TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                        continue;
                    }

                    // Success is checked before failure, so a body holding "successful" and also
                    // the word "error" counts as success. The "\"success\":true" and "\"code\":0"
                    // checks match only that exact spacing; other spacings fall through to the
                    // parse below.
                    if (
                        lower.Contains("\"success\":true") ||
                        lower.Contains("\"code\":0") ||
                        lower.Contains("completed") ||
                        lower.Contains("successful") ||
                        lower.Contains("başar"))
                    {
                        log(
                            "[OK] Delete-process başarılı. TrackingId=" +
                            trackingId +
                            System.Environment.NewLine);

                        return true;
                    }

                    if (
                        lower.Contains("\"success\":false") ||
                        lower.Contains("fail") ||
                        lower.Contains("error") ||
                        lower.Contains("exception"))
                    {
                        log(
                            "[HATA] Delete-process başarısız görünüyor. TrackingId=" +
                            trackingId +
                            " Body=" +
                            TrimForLog(body, 1500) +
                            System.Environment.NewLine);

                        return false;
                    }

                    // Fallback for bodies no substring matched: the first "success" or "code"
                    // property found anywhere decides. A boolean true reads as "True", hence the
                    // case-insensitive compare. A parse error is swallowed and the attempt ends
                    // with the wait.
                    try
                    {
                        Newtonsoft.Json.Linq.JToken root =
                            Newtonsoft.Json.Linq.JToken.Parse(body);

                        string successVal =
                            FindFirstValueIgnoreCase(root, new string[] { "success" });

                        string codeVal =
                            FindFirstValueIgnoreCase(root, new string[] { "code" });

                        if (!string.IsNullOrWhiteSpace(successVal) &&
                            successVal.Equals("True", System.StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        if (!string.IsNullOrWhiteSpace(codeVal) && codeVal == "0")
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    await System.Threading.Tasks.Task.Delay(
                        System.TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
            }

            log(
                "[UYARI] Delete-process sonucu net teyit edilemedi. TrackingId=" +
                trackingId +
                System.Environment.NewLine);

            return false;
        }

        // ==================================================
        // YARDIMCI METOTLAR
        // ==================================================

        private System.Net.Http.HttpClient CreateHbClient(
             string merchantId,
             string servisAnahtari)
        {
            // Each call builds a new handler and client that decompress gzip and deflate. The
            // caller owns the client and disposes it, and with it the handler.
            var h = new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression =
                    System.Net.DecompressionMethods.GZip |
                    System.Net.DecompressionMethods.Deflate
            };

            System.Net.Http.HttpClient c = new System.Net.Http.HttpClient(h);

            // Basic credentials are the Base64 of UTF-8 "merchantId:servisAnahtari", with a null
            // part sent as empty. For example, "m1" and "k1" encode "m1:k1".
            string auth =
                System.Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(
                        (merchantId ?? string.Empty) + ":" +
                        (servisAnahtari ?? string.Empty)));

            // The headers are cleared first so only the authorization, user agent and JSON accept
            // headers set below are sent by default.
            c.DefaultRequestHeaders.Clear();
            c.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic",
                    auth);

            c.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
            c.DefaultRequestHeaders.Add("Accept", "application/json");

            return c;
        }

        // ==================================================
        // Hepsiburada GET yanıt gövdesini log/debug için okur (decode hataları gizlenmez)
        // ==================================================
        private async System.Threading.Tasks.Task<string> ReadResponseBodyForLogAsync(
            System.Net.Http.HttpResponseMessage response)
        {
            // A null response or content yields an empty string instead of an exception. If
            // decoding the body as text fails, it tries the raw bytes and returns the error
            // message with the byte length. If that also fails, it returns a fixed marker, so this
            // method never throws for a failed read.
            if (response == null || response.Content == null)
                return string.Empty;

            try
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                try
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return
                        "[Body okunamadı] " +
                        ex.Message +
                        " | ByteLength=" +
                        bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    return "[Body okunamadı]";
                }
            }
        }

        /// <summary>
        /// Same depth-first name search as CollectValuesIntoList, but blank values are dropped and
        /// the HashSet collapses repeats. The result says which values exist, not how many matches
        /// there were. A matched property's value is searched again as well.
        /// </summary>
        private void CollectValuesByPossibleNames(
            Newtonsoft.Json.Linq.JToken node,
            System.Collections.Generic.HashSet<string> target,
            string[] possiblePropertyNames)
        {
            if (node == null)
                return;

            if (node.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var obj = (Newtonsoft.Json.Linq.JObject)node;

                foreach (var prop in obj.Properties())
                {
                    bool isTarget = false;

                    for (int i = 0; i < possiblePropertyNames.Length; i++)
                    {
                        if (prop.Name.Equals(possiblePropertyNames[i], System.StringComparison.OrdinalIgnoreCase))
                        {
                            isTarget = true;
                            break;
                        }
                    }

                    if (isTarget)
                    {
                        // A non-scalar value is stored as its JSON text, trimmed.
                        string value = prop.Value == null ? null : prop.Value.ToString().Trim();

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            target.Add(value);
                        }
                    }

                    CollectValuesByPossibleNames(prop.Value, target, possiblePropertyNames);
                }

                return;
            }

            if (node.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                foreach (var child in node.Children())
                {
                    CollectValuesByPossibleNames(child, target, possiblePropertyNames);
                }
            }
        }

        /// <summary>
        /// Returns the first value of a property matching any given name, ignoring case. On each
        /// object it checks the direct properties first and only then goes down into children in
        /// order, so a match one level deep beats a deeper one found earlier. A direct match is
        /// returned as is, even if blank. Deeper results count only when non-blank, otherwise the
        /// search goes on. It returns null when nothing matches.
        /// </summary>
        private string FindFirstValueIgnoreCase(
            Newtonsoft.Json.Linq.JToken node,
            string[] possiblePropertyNames)
        {
            if (node == null)
                return null;

            if (node.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var obj = (Newtonsoft.Json.Linq.JObject)node;

                foreach (var prop in obj.Properties())
                {
                    for (int i = 0; i < possiblePropertyNames.Length; i++)
                    {
                        if (prop.Name.Equals(possiblePropertyNames[i], System.StringComparison.OrdinalIgnoreCase))
                        {
                            return prop.Value == null ? null : prop.Value.ToString();
                        }
                    }
                }

                foreach (var prop in obj.Properties())
                {
                    string found = FindFirstValueIgnoreCase(prop.Value, possiblePropertyNames);
                    if (!string.IsNullOrWhiteSpace(found))
                        return found;
                }

                return null;
            }

            if (node.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                foreach (var child in node.Children())
                {
                    string found = FindFirstValueIgnoreCase(child, possiblePropertyNames);
                    if (!string.IsNullOrWhiteSpace(found))
                        return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits the list into consecutive chunks in original order; only the last chunk may be
        /// shorter. For example, 250 items with chunk size 100 give chunks of 100, 100 and 50. A
        /// null or empty source or a chunk size of zero or less gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.List<T>> SplitList<T>(
            System.Collections.Generic.List<T> source,
            int chunkSize)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.List<T>>();

            if (source == null || source.Count == 0 || chunkSize <= 0)
                return result;

            for (int i = 0; i < source.Count; i += chunkSize)
            {
                int take = System.Math.Min(chunkSize, source.Count - i);
                var part = new System.Collections.Generic.List<T>(take);

                for (int j = 0; j < take; j++)
                {
                    part.Add(source[i + j]);
                }

                result.Add(part);
            }

            return result;
        }

        /// <summary>
        /// Cuts text to its first maxLength characters with no marker added. Null or empty text is
        /// returned unchanged.
        /// </summary>
        private string TrimForLog(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength);
        }

        /// <summary>
        /// Treats 429 and every 5xx status as retryable and everything else, 4xx included, as
        /// final. The response must not be null.
        /// </summary>
        private bool ShouldRetry(System.Net.Http.HttpResponseMessage r)
        {
            int c = (int)r.StatusCode;
            return c == 429 || c >= 500;
        }

        /// <summary>
        /// Builds a new variant record flagged as new and changed, with two attributes. Only the
        /// Beden attribute carries the price difference and its flag; Renk is always marked as
        /// having no price difference.
        /// </summary>
        private Variant CreateVariant(string anaUrunKodu, string varyantBarkod, string renk, string beden, int miktar, decimal fiyatFarki, bool fiyatFarkiMi)
        {
            Variant variant = new Variant();
            variant.AnaUrunKodu = anaUrunKodu;
            variant.VariantBarkod = varyantBarkod;
            variant.Durum = KayitDurum.Yeni;
            variant.Miktar = miktar;
            variant.KayitDegisti = 1;
            variant.Attributes = new VariantAttr[]
            {
                new VariantAttr { Tanim = "Renk", Deger = renk, FiyatFarkiMi = false },
                new VariantAttr { Tanim = "Beden", Deger = beden, FiyatFarkiMi = fiyatFarkiMi, Fiyat = fiyatFarki }
            };
            return variant;
        }

        /// <summary>
        /// Holds the single open store-add window so repeated menu clicks reuse it instead of
        /// opening copies.
        /// </summary>
        private PttAVM_Magaza_Ekle PttAVM_Magaza_Ekle;

        private void toolStripMenuItem17_Click(object sender, EventArgs e)
        {
            // A window the user has closed is disposed, so IsDisposed triggers a new instance
            // rather than bringing a dead form to the front.
            if (PttAVM_Magaza_Ekle == null || PttAVM_Magaza_Ekle.IsDisposed)
            {
                PttAVM_Magaza_Ekle = new PttAVM_Magaza_Ekle();
                PttAVM_Magaza_Ekle.Show();
            }
            else
            {
                PttAVM_Magaza_Ekle.BringToFront();
            }
        }

        /// <summary>
        /// Rebuilds both PttAVM menus from the current store list on every click: the store menu
        /// receives the loaded items, and the stock/price menu gets a parallel tree of new items
        /// with working click handlers. Clearing first keeps entries from piling up. Any exception
        /// is shown in a message box.
        /// </summary>
        private async void pictureBox12_Click(object sender, EventArgs e)
        {
            try
            {
                if (contextMenuStrip5.Visible)
                    contextMenuStrip5.Close();

                toolStripMenuItem18.DropDownItems.Clear();
                tsPttStokFiyatGuncelle.DropDownItems.Clear();

                var pttStoreItems = await LoadPttavmMagazalarAsync();
                foreach (ToolStripMenuItem item in pttStoreItems)
                {
                    toolStripMenuItem18.DropDownItems.Add(item);

                    string storeText = item.Text;
                    // Store item text is "kullanıcı, mağaza"; splitting at the first ", " into two
                    // parts rebuilds the bracketed key used for lookups. For example, "ali,
                    // Dükkan" gives "[ali, Dükkan]".
                    var parts = storeText.Split(new[] { ", " }, 2, StringSplitOptions.None);
                    string magazaKey = "[" + parts[0] + ", " + parts[1] + "]";

                    var pttStok = new ToolStripMenuItem(storeText);
                    tsPttStokFiyatGuncelle.DropDownItems.Add(pttStok);

                    // Tedarikçi alt menüleri
                    foreach (ToolStripMenuItem tedarikciItem in item.DropDownItems)
                    {
                        string supplierText = tedarikciItem.Text.Replace("Tedarikçi: ", "");

                        // The "(Tedarikçi yok)" placeholder gets no entry, so only real suppliers
                        // can start an update.
                        if (!tedarikciItem.Text.Contains("Tedarikçi yok"))
                        {
                            var pttStokTedarikci = new ToolStripMenuItem(tedarikciItem.Text);
                            // magazaKey and supplierText are declared inside the loops, so each
                            // handler captures its own store and supplier. The log writes go
                            // through Invoke when off the UI thread.
                            pttStokTedarikci.Click += (s, e2) =>
                            {
                                if (this.richTextBox1.InvokeRequired)
                                    this.richTextBox1.Invoke(new Action<string>((t) => this.richTextBox1.AppendText(t)), $"▶ {magazaKey}, {supplierText}\n");
                                else
                                    this.richTextBox1.AppendText($"▶ {magazaKey}, {supplierText}\n");

                                int istekSayisi = Match_Products_and_Update_PttAVM.BuildPttAvmSyncPlanRequestCount(magazaKey, supplierText);

                                if (this.richTextBox1.InvokeRequired)
                                    this.richTextBox1.Invoke(new Action<string>((t) => this.richTextBox1.AppendText(t)), $"[PTT-{magazaKey}-{supplierText}] Planlanan istek sayısı: {istekSayisi}\n");
                                else
                                    this.richTextBox1.AppendText($"[PTT-{magazaKey}-{supplierText}] Planlanan istek sayısı: {istekSayisi}\n");

                                PttAVM_Urun_Guncelle_Form frm = new PttAVM_Urun_Guncelle_Form();
                                frm.txtSupplier.Text = supplierText;
                                frm.Show();
                                // The key is split on every comma and only the brackets are
                                // trimmed. "[ali, Dükkan]" gives "ali" for the user and " Dükkan",
                                // with its leading space, for the store.
                                frm.txtAuthUser.Text = magazaKey.Split(',')[0].Trim('[');
                                frm.txtMagaza.Text = magazaKey.Split(',')[1].Trim(']');
                                // This call fetches the store list again and blocks the UI thread
                                // until it returns.
                                frm.txtPassword.Text = GetMagazaPassword("Ptt Avm", magazaKey);

                                // 🔹 SYNC plan özetini PttAVM_Urun_Guncelle_Form içindeki textbox'a yaz
                                frm.txtSyncOzet.Text =
                                    "[PTT-" + magazaKey + "-" + supplierText + "] Planlanan istek sayısı: " +
                                    istekSayisi + Environment.NewLine;
                            };

                            pttStok.DropDownItems.Add(pttStokTedarikci);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Disables the clicked item for the whole run so it cannot be started twice from the same
        /// menu. The finally block enables it again even when an exception is logged.
        /// </summary>
        private async void tsPttTumStokFiyatGuncelle_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mi = sender as ToolStripMenuItem;
            if (mi != null) mi.Enabled = false;
            try
            {
                bool basladi = await PttAvmTamBaslatAsync();
                // A false result is reported as a full PttAVM run already in progress.
                if (!basladi)
                {
                    TamZatenCalisiyorUyarisi("PttAVM");
                }
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(this.richTextBox1, "[PTT-GÜNCELLE][HATA] " + ex.Message + "\n");
            }
            finally
            {
                ToolStripMenuItem mi2 = sender as ToolStripMenuItem;
                if (mi2 != null) mi2.Enabled = true;
            }
        }

        /// <summary>
        /// Runs comparative stock/price updates for every subscribed store, one store at a time.
        /// Stores with no username or password are skipped silently, and stores with no supplier
        /// are skipped with a log line. An exception in one store is logged and the loop moves on.
        /// A failure fetching or parsing the store list happens before the loop and reaches the
        /// caller.
        /// </summary>
        private async System.Threading.Tasks.Task PttAvmTamStokFiyatGuncellemeAsync()
        {
            UIThreadHelper.AppendTextSafe(this.richTextBox1, "\n[PTT-GÜNCELLE] Tüm mağazalar için stok/fiyat güncelleme başlıyor...\n");

            var magazaManager = new PttavmMagazaManager(new System.Net.Http.HttpClient());
            string magazaJson = await magazaManager.FetchNonExpiredPttavmMagazaDetailsAsync();
            var root = Newtonsoft.Json.Linq.JObject.Parse(magazaJson);
            // The "magazalar" node is re-parsed from its text. A missing or blank node becomes an
            // empty array and ends the run with a message, not an exception.
            string magazalarText = root["magazalar"]?.ToString();
            Newtonsoft.Json.Linq.JArray magazalar = string.IsNullOrWhiteSpace(magazalarText)
                ? new Newtonsoft.Json.Linq.JArray()
                : Newtonsoft.Json.Linq.JArray.Parse(magazalarText);

            if (magazalar.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(this.richTextBox1, "[PTT-GÜNCELLE] Aboneliği devam eden mağaza bulunamadı.\n");
                return;
            }

            foreach (var m in magazalar)
            {
                string kul = m["kullanici_adi"]?.ToString();
                string magazaAdi = m["magaza_adi"]?.ToString();
                string sifre = m["sifre"]?.ToString();
                if (string.IsNullOrWhiteSpace(kul) || string.IsNullOrWhiteSpace(sifre)) continue;

                // Suppliers are stored under the bracketed "[kullanıcı, mağaza]" key, the same
                // form the menu handlers build.
                string magazaKey = "[" + kul + ", " + magazaAdi + "]";
                var tedarikciler = GetPttAvmTedarikcilerForMagaza("Ptt Avm", magazaKey);
                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(this.richTextBox1, "[PTT-GÜNCELLE] " + magazaAdi + ": tedarikçi yok, atlandı.\n");
                    continue;
                }

                UIThreadHelper.AppendTextSafe(this.richTextBox1,
                    "\n[PTT-GÜNCELLE] ▶ Mağaza: " + kul + ", " + magazaAdi + " | Tedarikçiler: " + string.Join(", ", tedarikciler) + "\n");

                try
                {
                    var svc = new PttavmUrunGonder(magazaKey, kul, sifre);
                    svc.OutputRichTextBox = this.richTextBox1;
                    // The update runs on the thread pool and is awaited before the next store
                    // starts, so stores never run in parallel. Its output goes to richTextBox1,
                    // set just above.
                    await System.Threading.Tasks.Task.Run(() => svc.KarsilastirmaliStokFiyatGuncelleAsync(tedarikciler));
                }
                catch (Exception exStore)
                {
                    // Hatayı sadece bu mağazada göster ve döngüye devam et; diğer mağazalar etkilenmez.
                    UIThreadHelper.AppendTextSafe(this.richTextBox1,
                        "[PTT-GÜNCELLE][KESİLDİ] " + magazaAdi + ": " + exStore.Message +
                        " — sıradaki mağazaya geçiliyor.\n");
                }
            }

            UIThreadHelper.AppendTextSafe(this.richTextBox1, "\n[PTT-GÜNCELLE] Tüm mağazaların stok/fiyat güncellemesi tamamlandı.\n");
        }

        /// <summary>
        /// Copies only the text of an item and of its direct children, each with an empty click
        /// handler. Deeper levels, images, tags and the original handlers are not copied.
        /// </summary>
        private ToolStripMenuItem ClonePttavmToolStripMenuItem(ToolStripMenuItem original)
        {
            ToolStripMenuItem clone = new ToolStripMenuItem(original.Text);

            clone.Click += (s, e) =>
            {
            };

            foreach (ToolStripItem child in original.DropDownItems)
            {
                var cloneChild = new ToolStripMenuItem(child.Text);
                cloneChild.Click += (s, e) =>
                {
                };

                clone.DropDownItems.Add(cloneChild);
            }

            return clone;
        }

        /// <summary>
        /// Builds one menu item per subscribed store, titled "kullanıcı, mağaza", with a child per
        /// supplier looked up by the bracketed key. A store with no supplier gets a single
        /// "(Tedarikçi yok)" child. The click handlers here are empty; pictureBox12_Click adds the
        /// real ones on its parallel items. On any exception a message box is shown and the items
        /// built so far are returned.
        /// </summary>
        private async System.Threading.Tasks.Task<List<ToolStripMenuItem>> LoadPttavmMagazalarAsync()
        {
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();

            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    var magazaManager = new PttavmMagazaManager(httpClient);
                    string responseBody = await magazaManager.FetchNonExpiredPttavmMagazaDetailsAsync();

                    JObject json = JObject.Parse(responseBody);
                    JArray magazalar = (JArray)json["magazalar"];

                    foreach (var magaza in magazalar)
                    {
                        string kullaniciAdi = magaza["kullanici_adi"]?.ToString();
                        string magazaAdi = magaza["magaza_adi"]?.ToString();

                        string magazaKey = $"{kullaniciAdi}, {magazaAdi}";
                        string parantezMagaza = "[" + kullaniciAdi + ", " + magazaAdi + "]";

                        ToolStripMenuItem storeItem = new ToolStripMenuItem(magazaKey);
                        storeItem.Click += (s, e) => { };

                        var tedarikciler = GetPttAvmTedarikcilerForMagaza("Ptt Avm", parantezMagaza);
                        if (tedarikciler.Count > 0)
                        {
                            foreach (var ted in tedarikciler)
                            {
                                ToolStripMenuItem suppItem = new ToolStripMenuItem("Tedarikçi: " + ted);
                                suppItem.Click += (s, e) => { };
                                storeItem.DropDownItems.Add(suppItem);
                            }
                        }
                        else
                        {
                            ToolStripMenuItem suppItem = new ToolStripMenuItem("(Tedarikçi yok)");
                            suppItem.Click += (s, e) => { };
                            storeItem.DropDownItems.Add(suppItem);
                        }

                        itemsToAdd.Add(storeItem);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PTTAVM mağazaları alınamadı: " + ex.Message);
            }

            return itemsToAdd;
        }

        // Mağazanın API şifresi, menüdeki gibi aboneliği bitmemiş mağazalardan ("[kullanıcı, mağaza]" anahtarıyla).
        private string GetMagazaPassword(string platform, string magazaKey)
        {
            // Fetches the subscribed-store list and returns the "sifre" of the store whose
            // bracketed key matches, or an empty string when none matches or the field is missing.
            // Running the fetch inside Task.Run keeps its continuations off the calling thread's
            // context, so blocking on Result from the UI thread waits instead of deadlocking. It
            // still freezes the UI until the call ends.
            string json = System.Threading.Tasks.Task.Run(() =>
                new PttavmMagazaManager(new HttpClient()).FetchNonExpiredPttavmMagazaDetailsAsync()).Result;
            foreach (JToken m in JObject.Parse(json)["magazalar"] as JArray ?? new JArray())
                if ("[" + m["kullanici_adi"] + ", " + m["magaza_adi"] + "]" == magazaKey)
                    return m["sifre"]?.ToString() ?? "";
            return "";
        }
    }
}
