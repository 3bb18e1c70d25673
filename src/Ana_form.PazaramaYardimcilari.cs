/*
 * Holds helper code for the main form's Pazarama and N11 workflows. The Pazarama side turns HTTP
 * error bodies into short log text and polls batch results until they reach status 2 or 3. It also
 * saves outgoing JSON to disk and reads per-store, per-supplier settings from SQLite. A supplier
 * menu click reads store credentials from the clicked item's Tag and starts a send. The N11 side
 * rebuilds a context menu from a remote store list and a per-store supplier list, tagging each
 * supplier item with the data its click handler needs. Log output goes through
 * UIThreadHelper.AppendTextSafe, usually into richTextBox1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI.Chat;
using Icon = System.Drawing.Icon;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Builds one log line from an HTTP response body: the API message plus validation errors
        /// when the body is JSON, otherwise the trimmed raw text.
        /// </summary>
        private static string BuildPazaramaErrorDetail(int statusCode, string body)
        {
            // Null, empty or whitespace-only bodies return a fixed placeholder, so callers can
            // always log the result.
            if (string.IsNullOrWhiteSpace(body))
                return "(boş response body)";

            // Trimming here means leading whitespace cannot hide a JSON body from the
            // first-character check further down.
            string raw = body.Trim();

            // aşırı uzun response’larda log şişmesin
            if (raw.Length > 2500)
                raw = raw.Substring(0, 2500) + "...(kırpıldı)";

            // JSON gibi duruyorsa (object/array) message + validation errors çıkar
            string firstChar = raw.Length > 0 ? raw.Substring(0, 1) : "";
            // A body that had to be cut to 2500 characters is no longer valid JSON, because the
            // suffix breaks it, so it lands in the catch block and is returned flattened. For
            // example, a 3000-character JSON error comes back as its first 2500 characters plus
            // the marker, all on one line.
            if (firstChar == "{" || firstChar == "[")
            {
                try
                {
                    // JToken.Parse accepts both objects and arrays. The dotted SelectToken paths
                    // below only match when the root is an object.
                    JToken root = JToken.Parse(raw);

                    // en yaygın alanlar
                    string msg =
                        root.SelectToken("message")?.ToString() ??
                        root.SelectToken("error.message")?.ToString() ??
                        root.SelectToken("data.message")?.ToString() ??
                        root.SelectToken("data.errorMessage")?.ToString();

                    // validation alanları
                    JToken err =
                        root.SelectToken("errors") ??
                        root.SelectToken("error.errors") ??
                        root.SelectToken("data.errors") ??
                        root.SelectToken("validationErrors") ??
                        root.SelectToken("data.validationErrors");

                    // The error text stays null when none of the five candidate paths exists. A
                    // string token is used as is, and arrays and objects are serialized compactly
                    // onto one line.
                    string errTxt = null;
                    if (err != null)
                    {
                        errTxt = err.Type == JTokenType.String
                            ? err.ToString()
                            : err.ToString(Newtonsoft.Json.Formatting.None);

                        // A separate 1200-character cap keeps a long errors array from swamping
                        // the message in the combined line.
                        if (!string.IsNullOrWhiteSpace(errTxt) && errTxt.Length > 1200)
                            errTxt = errTxt.Substring(0, 1200) + "...(kırpıldı)";
                    }

                    // The output is in the form "msg=... | errors=...". It falls back to just one
                    // part when only one was found, and to the flattened raw JSON when neither was
                    // found.
                    if (!string.IsNullOrWhiteSpace(msg) && !string.IsNullOrWhiteSpace(errTxt))
                        return "msg=" + msg + " | errors=" + errTxt;

                    if (!string.IsNullOrWhiteSpace(msg))
                        return "msg=" + msg;

                    if (!string.IsNullOrWhiteSpace(errTxt))
                        return "errors=" + errTxt;

                    // alan bulunamadıysa ham JSON’u tek satır göster
                    return raw.Replace("\r", " ").Replace("\n", " ");
                }
                catch
                {
                    // JSON parse edilemedi → ham body (temizlenmiş) dön
                    return raw.Replace("\r", " ").Replace("\n", " ");
                }
            }

            // JSON değilse ham metin
            return raw;
        }

        /// <summary>
        /// Reads the critical-stock value stored for a platform, store and supplier combination,
        /// using the caller's open connection.
        /// </summary>
        private async Task<int> GetKritikStokMagazaTedarikciAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci)
        {
            // LIMIT 1 means that if duplicate rows exist, one of them is used and the others are
            // ignored.
            const string sql = @"
SELECT kritik_stok_magaza_tedarikci
FROM magaza_tedarikci_secimi
WHERE platform = @platform
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                // Returns 0 when there is no row, when the column is NULL, or when the text is not
                // an integer. For example, a stored 5 gives 5, while "5.0" fails int.TryParse and
                // gives 0.
                object o = await cmd.ExecuteScalarAsync();
                if (o == null || o == DBNull.Value) return 0;

                int val;
                return int.TryParse(o.ToString(), out val) ? val : 0;
            }
        }

        /// <summary>
        /// Cuts a list into consecutive pieces of at most chunkSize items. Each piece is a new list
        /// made by GetRange.
        /// </summary>
        private List<List<object>> SplitList(List<object> source, int chunkSize)
        {
            var result = new List<List<object>>();
            // A null or empty source gives an empty result rather than an exception.
            if (source == null || source.Count == 0)
                return result;

            // A zero or negative chunk size falls back to 100 so the loop always advances.
            if (chunkSize <= 0) chunkSize = 100;
            for (int i = 0; i < source.Count; i += chunkSize)
            {
                // The last piece takes whatever is left. For example, 250 items with size 100 give
                // pieces of 100, 100 and 50, starting at 0, 100 and 200.
                int count = Math.Min(chunkSize, source.Count - i);
                var chunk = source.GetRange(i, count);
                result.Add(chunk);
            }

            return result;
        }

        // "SEND" menüsündeki tedarikçi alt-menüsüne tıklanınca tetiklenecek handler:
        private async void PazaramaTedarikciItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Only menu items that carry a Tag are handled, and any other sender returns
                // silently.
                var tsmi = sender as ToolStripMenuItem;
                if (tsmi == null || tsmi.Tag == null)
                    return;

                // The Tag is read by property name through reflection, so any object exposing
                // these property names works, including an anonymous type. Properties with other
                // names are skipped, and a missing property leaves its variable null.
                object tuple = tsmi.Tag;

                // Tag içindeki alanlar property adlarıyla reflection üzerinden okunur
                string magazaAdi = null;
                string magazaId = null;
                string tedarikci = null;
                string apiKey = null;
                string apiSecret = null;

                try
                {
                    var props = tuple.GetType().GetProperties();
                    foreach (var pi in props)
                    {
                        switch (pi.Name)
                        {
                            case "MagazaAdi":
                                magazaAdi = pi.GetValue(tuple, null)?.ToString();
                                break;
                            case "MagazaId":
                                magazaId = pi.GetValue(tuple, null)?.ToString();
                                break;
                            case "Tedarikci":
                                tedarikci = pi.GetValue(tuple, null)?.ToString();
                                break;
                            case "ApiKey":
                                apiKey = pi.GetValue(tuple, null)?.ToString();
                                break;
                            case "ApiSecretKey":
                                apiSecret = pi.GetValue(tuple, null)?.ToString();
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A reflection failure is logged and ends the click without sending anything.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ] Tag okuma hatası: " + ex.Message + "\n");
                    return;
                }

                // All five values must be non-blank before a send starts. The check covers both
                // absent properties and empty values.
                if (string.IsNullOrWhiteSpace(magazaAdi) ||
                    string.IsNullOrWhiteSpace(magazaId) ||
                    string.IsNullOrWhiteSpace(tedarikci) ||
                    string.IsNullOrWhiteSpace(apiKey) ||
                    string.IsNullOrWhiteSpace(apiSecret))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ] Eksik mağaza/tedarikçi bilgisi.\n");
                    return;
                }

                // Logla
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    $"Pazarama gönderim başlatıldı → Mağaza: {magazaAdi} (ID: {magazaId}) - Tedarikçi: {tedarikci}\n");

                // The last three arguments are passed as null. The click path supplies only store,
                // supplier and credentials.
                await SendPazaramaProductsForTedarikciAsync(
                    magazaAdi,
                    magazaId,
                    tedarikci,
                    apiKey,
                    apiSecret,
                    null,
                    null,
                    null);
            }
            catch (Exception ex)
            {
                // This outer catch matters because the handler is async void. An exception
                // escaping it could not be awaited by the caller, so failures here are logged to
                // richTextBox1 instead.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[PZ] Genel hata: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Fetches the raw batch result JSON for one batch request id, authenticating with a bearer
        /// token.
        /// </summary>
        private async Task<string> GetPazaramaBatchResultRawAsync(string accessToken, string batchRequestId)
        {
            // A new HttpClient is created and disposed for each call.
            using (HttpClient http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                // The batch id is appended to the query string exactly as given.
                string url = "https://isortagimapi.pazarama.com/product/getProductBatchResult?BatchRequestId=" + batchRequestId;

                HttpResponseMessage res = await http.GetAsync(url);
                string body = await res.Content.ReadAsStringAsync();

                // A non-success status throws, with the numeric code, status name and body in the
                // message. The polling loop below does not catch this, so the exception reaches
                // its caller.
                if (!res.IsSuccessStatusCode)
                    throw new Exception("[PZ] BatchResult alınamadı HTTP=" + ((int)res.StatusCode) + " " + res.StatusCode + " Body=" + body);

                return body;
            }
        }

        /// <summary>
        /// Polls the batch result until it reports status 2 or 3, or until the attempt limit runs
        /// out. It returns true when polling reached a final status and false when it gave up
        /// waiting.
        /// </summary>
        private async Task<bool> WaitAndLogPazaramaBatchResultAsync(
           string accessToken,
           string batchRequestId,
           string magazaAdi,
           string tedarikci,
           RichTextBox logKutusu = null)
        {
            var rtbPzLog = logKutusu ?? richTextBox1;   // caller verirse onu kullan
            // There are 30 attempts with a 2-second pause after each unfinished one, which adds up
            // to about 60 seconds of waiting plus request time.
            const int maxTry = 30;
            for (int i = 0; i < maxTry; i++)
            {
                string body = await GetPazaramaBatchResultRawAsync(accessToken, batchRequestId);

                // JObject.Parse throws if the body is not a JSON object, and that exception also
                // propagates out of the loop.
                JObject root = JObject.Parse(body);

                // Missing data.status, data.totalCount or data.failedCount fields count as 0, and
                // status 0 is treated as not finished yet.
                int status = root.SelectToken("data.status") != null ? (int)root.SelectToken("data.status") : 0;
                int total = root.SelectToken("data.totalCount") != null ? (int)root.SelectToken("data.totalCount") : 0;
                int failed = root.SelectToken("data.failedCount") != null ? (int)root.SelectToken("data.failedCount") : 0;

                // Status 2 logs totals. When failedCount is above zero, the whole response body is
                // logged as the failure detail.
                if (status == 2)
                {
                    UIThreadHelper.AppendTextSafe(rtbPzLog,
                        "[PZ][DONE] " + magazaAdi + "/" + tedarikci + " batch=" + batchRequestId +
                        " total=" + total + " failed=" + failed + "\n");
                    if (failed > 0)
                    {
                        string failDetail = body;
                        UIThreadHelper.AppendTextSafe(rtbPzLog,
                            "[PZ][FAIL-DETAIL] " + failDetail + "\n");
                    }
                    return true;
                }
                // Status 3 logs at most the first 1200 characters of the body. It also returns
                // true, so callers must read the log to tell an error apart from success.
                if (status == 3)
                {
                    UIThreadHelper.AppendTextSafe(rtbPzLog,
                        "[PZ][ERROR] " + magazaAdi + "/" + tedarikci + " batch=" + batchRequestId +
                        " Body: " + (body.Length > 1200 ? body.Substring(0, 1200) : body) + "\n");
                    return true;
                }

                await Task.Delay(2000);
            }
            // Reaching this point means no final status arrived within 30 tries. The batch was
            // already submitted, so false here means the result is still pending, not that the
            // submission failed.
            UIThreadHelper.AppendTextSafe(rtbPzLog,
                "[PZ] Batch " + batchRequestId + " Pazarama'ya İLETİLDİ, sonuç henüz oluşmadı — sorgulanmaya devam edilecek.\n");
            return false;  // >>> TAMAMLANMADI ama Pazarama'ya iletilmiş
        }

        /// <summary>
        /// Saves an outgoing create payload to a timestamped file under pazarama_logs next to the
        /// executable, then logs the path, the length and the first 500 characters.
        /// </summary>
        private void LogPazaramaJson(string magazaAdi, string tedarikci, string json)
        {
            try
            {
                string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pazarama_logs");
                if (!Directory.Exists(baseDir))
                    Directory.CreateDirectory(baseDir);

                // Only spaces are replaced, and null names fall back to fixed words.
                string safeM = (magazaAdi ?? "magaza").Replace(" ", "_");
                string safeT = (tedarikci ?? "tedarikci").Replace(" ", "_");

                // The timestamp has one-second resolution, so the same store and supplier written
                // twice in one second map to the same file name.
                string fileName = "create_" + safeM + "_" + safeT + "_" +
                                  DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";

                string fullPath = Path.Combine(baseDir, fileName);

                File.WriteAllText(fullPath, json, Encoding.UTF8);

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[PZ][JSON] Kaydedildi: " + fullPath + " (len=" + (json == null ? 0 : json.Length) + ")\n");

                if (!string.IsNullOrEmpty(json))
                {
                    // The log preview is capped at 500 characters. For example, a 12000-character
                    // payload shows only its first 500.
                    int take = Math.Min(500, json.Length);
                    string head = json.Substring(0, take);
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        "[PZ][JSON-HEAD] " + head + "\n");
                }
            }
            catch (Exception ex)
            {
                // Any I/O error is logged and swallowed, so saving the log file cannot interrupt
                // the caller's send.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[PZ][JSON] Log hatası: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Loads the code-rewrite settings for Pazarama for a store and supplier from the caller's
        /// connection. The platform value is fixed in the SQL.
        /// </summary>
        private async Task<KodDegistirAyar> GetPazaramaKodDegistirAyarAsync(SQLiteConnection conn,string magazaForDb,string tedarikci)
        {
            const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'Pazarama'
  AND magaza   = @magaza
  AND tedarikci= @tedarikci
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        // Each NULL column becomes an empty string, so a returned object has no
                        // null fields.
                        return new KodDegistirAyar
                        {
                            OnKod = rdr["on_kod"] != DBNull.Value ? rdr["on_kod"].ToString() : "",
                            ArkaKod = rdr["arka_kod"] != DBNull.Value ? rdr["arka_kod"].ToString() : "",
                            RastgeleBarkodTipi = rdr["rastgele_barkod_tipi"] != DBNull.Value ? rdr["rastgele_barkod_tipi"].ToString() : "",
                            VaryantBarkodDegistir = rdr["varyant_barkod_degistir"] != DBNull.Value ? rdr["varyant_barkod_degistir"].ToString() : ""
                        };
                    }
                }
            }

            // Returns null when no settings row exists, so callers must check for null before
            // using the settings.
            return null;
        }

        /// <summary>
        /// Looks up the replacement product code for a store, product code and supplier on the
        /// Pazarama platform.
        /// </summary>
        private async Task<string> GetPazaramaYeniUrunKoduAsync(
            string magazaForDb,
            string urunKodu,
            string tedarikci)
        {
            const string sql = @"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'Pazarama'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;";

            // This method opens its own connection to pazarama.sqlite, a relative path resolved
            // against the process working directory. It uses WAL journaling and waits up to 15
            // seconds when the database is locked.
            using (var pzConn = new SQLiteConnection("Data Source=pazarama.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await pzConn.OpenAsync();
                using (var cmd = new SQLiteCommand(sql, pzConn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    // The product code is trimmed, and null becomes an empty string, before
                    // matching, so " ABC " finds a row stored as "ABC".
                    cmd.Parameters.AddWithValue("@urunKodu", (urunKodu ?? "").Trim());
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                    object obj = await cmd.ExecuteScalarAsync();
                    // Returns null when there is no matching row. A NULL column comes back from
                    // ExecuteScalar as DBNull, and its ToString gives an empty string.
                    return obj?.ToString();
                }
            }
        }

        /// <summary>
        /// Collects the variant barcodes for one platform, store, supplier and category path that
        /// have at least one non-blank mapped variant id.
        /// </summary>
        private async Task<HashSet<string>> GetMappedVariantBarcodesAsync(
            SQLiteConnection conn,
            string platform,
            string magazaForDb,
            string tedarikci,
            string kategoriYolu)
        {
            // The set ignores case, so "abc" and "ABC" count as the same barcode.
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Blank barcodes and rows with neither mapped id filled are filtered out in SQL. The
            // loop below still re-checks blanks before adding.
            const string sql = @"
SELECT varyant_barkod
FROM varyant_eslestirme
WHERE platform = @platform
  AND magaza = @magaza
  AND tedarikci = @tedarikci
  AND kategori_yolu = @kategoriYolu
  AND varyant_barkod IS NOT NULL
  AND TRIM(varyant_barkod) <> ''
  AND (
        (eslestirilen_varyant_1_id IS NOT NULL AND TRIM(eslestirilen_varyant_1_id) <> '')
     OR (eslestirilen_varyant_2_id IS NOT NULL AND TRIM(eslestirilen_varyant_2_id) <> '')
  );";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@platform", platform);
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                cmd.Parameters.AddWithValue("@kategoriYolu", kategoriYolu);

                using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string barkod = rdr["varyant_barkod"] != DBNull.Value
                            ? rdr["varyant_barkod"].ToString()
                            : null;

                        // Barcodes are trimmed before adding, so "abc " and "ABC" collapse to a
                        // single entry.
                        if (!string.IsNullOrWhiteSpace(barkod))
                            result.Add(barkod.Trim());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds at most one live product-list window, which is reused across clicks.
        /// </summary>
        private Urun_listesi Urun_listesi;

        private void pictureBox17_Click(object sender, EventArgs e)
        {

            // A closed form is disposed and cannot be shown again, so a new instance replaces it.
            if (Urun_listesi == null || Urun_listesi.IsDisposed) // Eğer form daha önce açılmamışsa veya kapatılmışsa yeni bir örnek oluştur
            {
                Urun_listesi = new Urun_listesi();
                Urun_listesi.Show();
            }
            else
            {
                Urun_listesi.BringToFront(); // Eğer form zaten açıksa, öne getir
            }
        }

        private void pictureBox21_Click(object sender, EventArgs e)
        {
            // Opens the user guide through Kullanim_kilavuzu.Ac with a null argument.
            Kullanim_kilavuzu.Ac(null);
        }

        /// <summary>
        /// Rebuilds the three N11 submenus of contextMenuStrip6 each time it is clicked: the send
        /// menu, the price and stock update menu, and the product query menu.
        /// </summary>
        private async void pictureBox18_Click(object sender, EventArgs e)
        {
            try
            {
                // 1) Eğer menü şu an açık ise kapat
                if (contextMenuStrip6.Visible)
                {
                    if (contextMenuStrip6.InvokeRequired)
                        await Task.Run(() => contextMenuStrip6.Invoke((Action)(() => contextMenuStrip6.Close())));
                    else
                        contextMenuStrip6.Close();
                    // The short delay gives the menu time to close before its items are cleared.
                    await Task.Delay(100);
                }

                // 2) Menü öğelerini temizle
                if (contextMenuStrip6.InvokeRequired)
                    await Task.Run(() => contextMenuStrip6.Invoke((Action)(() =>
                    {
                        // Clearing first keeps items from a previous click from stacking up with
                        // the newly loaded ones.
                        toolStripMenuItem23.DropDownItems.Clear();
                        toolStripMenuItem26.DropDownItems.Clear();
                        toolStripMenuItem31.DropDownItems.Clear();
                    })));
                else
                {
                    toolStripMenuItem23.DropDownItems.Clear();
                    toolStripMenuItem26.DropDownItems.Clear();
                    toolStripMenuItem31.DropDownItems.Clear();
                }

                // 3) Asenkron olarak mağaza/tedarikçi listelerini çek
                List<ToolStripMenuItem> sendItems = await LoadN11MagazalarAndTedarikcilerAsync();
                // The three loads run one after another, so the menu fills only after all of them
                // finish.
                List<ToolStripMenuItem> updateItems = await LoadN11MagazalarAndTedarikcilerForPriceStockAsync();
                List<ToolStripMenuItem> listItems = await LoadN11MagazalarForProductQueryAsync();

                // 4) Yüklenen ToolStripMenuItem’lerin eklenmesi:
                if (contextMenuStrip6.InvokeRequired)
                    await Task.Run(() => contextMenuStrip6.Invoke((Action)(() =>
                    {
                        foreach (ToolStripMenuItem item in sendItems)
                            toolStripMenuItem23.DropDownItems.Add(item);

                        foreach (ToolStripMenuItem item in updateItems)
                            toolStripMenuItem26.DropDownItems.Add(item);

                        foreach (ToolStripMenuItem item in listItems)
                            toolStripMenuItem31.DropDownItems.Add(item);
                    })));
                else
                {
                    foreach (ToolStripMenuItem item in sendItems)
                        toolStripMenuItem23.DropDownItems.Add(item);

                    foreach (ToolStripMenuItem item in updateItems)
                        toolStripMenuItem26.DropDownItems.Add(item);

                    foreach (ToolStripMenuItem item in listItems)
                        toolStripMenuItem31.DropDownItems.Add(item);
                }

                if (contextMenuStrip6.InvokeRequired)
                    await Task.Run(() => contextMenuStrip6.Invoke((Action)(() => { })));
            }
            catch (Exception ex)
            {
                // An exception from any load or menu step is shown to the user in a message box
                // rather than left to escape the async void handler.
                MessageBox.Show("N11 menüsü yüklenirken hata oluştu: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one menu item per N11 store returned by the remote service, with a sub-item for
        /// each of the store's suppliers that opens the price and stock update.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadN11MagazalarAndTedarikcilerForPriceStockAsync()
        {
            List<ToolStripMenuItem> itemsToAdd = new List<ToolStripMenuItem>();
            string url = "https://www.magaza-servisi.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
            string bearerToken = GlobalSettings.Token;

            JArray magazalarArray = await Task.Run(async () =>
            {
                // Any fetch failure becomes null and then an empty list, so the menu simply shows
                // no stores.
                try { return await FetchMagazalarAsync(url, bearerToken); }
                catch { return null; }
            });

            if (magazalarArray == null || magazalarArray.Count == 0)
                return itemsToAdd;

            await Task.Run(async () =>
            {
                foreach (JToken mg in magazalarArray)
                {
                    string magazaAdi = mg["magaza_adi"]?.ToString();
                    string magazaId = mg["magaza_id"]?.ToString();
                    string appKey = mg["app_key"]?.ToString();
                    string appSecret = mg["app_secret"]?.ToString();

                    // The store name and id are combined by FormatMagazaForDb into the key used
                    // for the local supplier lookup.
                    string magazaForDb = FormatMagazaForDb(magazaAdi, magazaId);

                    ToolStripMenuItem magazaItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + magazaId + ")");
                    string tedarikcilerStr = await GetTedarikcilerListAsync(magazaForDb);

                    // The supplier text is split into lines. Only lines starting with three
                    // spaces, a dash and a space are treated as suppliers, so "   - ABC " becomes
                    // "ABC" after Substring(5) and Trim.
                    var tedarikciler = tedarikcilerStr.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    bool hasAny = false;

                    foreach (var line in tedarikciler)
                    {
                        if (line.StartsWith("   - "))
                        {
                            hasAny = true;
                            string tedarikciAdi = line.Substring(5).Trim();
                            ToolStripMenuItem tedarikciItem = new ToolStripMenuItem("Tedarikçi: " + tedarikciAdi);

                            // The anonymous Tag carries the platform, store identity, supplier and
                            // app credentials for N11PriceStockTedarikciItem_Click.
                            tedarikciItem.Tag = new
                            {
                                Platform = "N11",
                                MagazaAdi = magazaAdi,
                                MagazaId = magazaId,
                                Tedarikci = tedarikciAdi,
                                AppKey = appKey,
                                AppSecret = appSecret
                            };

                            tedarikciItem.Click += N11PriceStockTedarikciItem_Click;

                            magazaItem.DropDownItems.Add(tedarikciItem);
                        }
                    }

                    // A store with no supplier lines still appears, with one disabled placeholder
                    // entry.
                    if (!hasAny)
                    {
                        ToolStripMenuItem sahteItem = new ToolStripMenuItem("(Herhangi bir tedarikçi kaydı yok)");
                        sahteItem.Enabled = false;
                        magazaItem.DropDownItems.Add(sahteItem);
                    }

                    itemsToAdd.Add(magazaItem);
                }
            });
            return itemsToAdd;
        }
    }
}
