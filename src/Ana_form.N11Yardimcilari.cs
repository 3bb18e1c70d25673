/*
 * Gathers the N11 helpers used by the main form. Per-store shipping and code-change settings come
 * from a caller-supplied SQLite connection, and new product codes come from a connection the
 * helper opens itself. Product-create payloads are posted to the N11 API with the store's
 * appkey/appsecret headers, and the returned task id is then polled through the task-details
 * endpoint until it ends, fails or times out, with every outcome written to richTextBox1. Store
 * lists fetched from a remote endpoint become menu items whose Tag carries the store's
 * credentials, and their click handlers open N11_urun_listesi for the chosen store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OpenAI.Chat;


using Color = System.Drawing.Color;

namespace Opencart_Pazaryeri_Entegrasyonu
{
	public partial class Ana_form : Form
	{
		// N11 kargo seçimindeki kargo_adi değerini çekmek için method.
        // Burada 'conn' zaten açık bırakılacak, method içinde Open/Close yapılmayacak.
        private async Task<string> GetN11ShipmentTemplateAsync(
    SQLiteConnection conn,
    string magazaForDb
)
        {
            // Bu method içinde HİÇBİR ŞEKİLDE conn.Open(), Close(), Using vs. bulunmamalı!
            // conn zaten dışarıda açılıp dışarıda kapatılmalı!
            string sql = @"
SELECT kargo_adi
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                // ExecuteScalar yields the first column of the first row, or null when no row
                // matches this platform and store.
                object val = await cmd.ExecuteScalarAsync();
                // A blank or whitespace-only kargo_adi counts as unset and falls through to the
                // empty-string result.
                if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                {
                    return val.ToString().Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the kargo_id column of the store's N11 shipping row and uses it as a number of
        /// preparing days; the caller's open connection is used as is, the same as in the
        /// shipment-template lookup.
        /// </summary>
        private async Task<int> GetN11PreparingDayAsync(SQLiteConnection conn, string magazaForDb)
        {
            string sql = @"
SELECT kargo_id
FROM kargo_secim
WHERE platform = 'N11'
  AND magaza = @magaza
LIMIT 1";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                object val = await cmd.ExecuteScalarAsync();
                // Only an integer text is accepted: "5" gives 5, while "abc", an empty value or a
                // missing row all fall back to 3.
                if (val != null && int.TryParse(val.ToString(), out int days))
                    return days;
            }
            return 3;
        }

        /// <summary>
        /// Maps any rate onto the set N11 accepts, so 0 or -5 gives 0, 1, 10 and 20 pass through,
        /// and 8 or 18 become 20.
        /// </summary>
        private int NormalizeN11VatRate(int vatRate)
        {
            if (vatRate <= 0)
                return 0;

            switch (vatRate)
            {
                case 1: return 1;
                case 10: return 10;
                case 20: return 20;
                default:
                    return 20; // N11'de bu değerler dışında değer istenmiyor
            }
        }


        /// <summary>
        /// Posts one product-create payload and reports the HTTP outcome without throwing on a
        /// non-success status; a transport failure from PostAsync still propagates to the caller.
        /// </summary>
        private async Task<N11SendResult> TrySendJsonToN11Async(string jsonPayload, string appKey, string appSecret)
        {
            using (var client = new HttpClient())
            using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
            {
                // The headers are cleared before the store's credentials are added to this client
                // instance.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("appkey", appKey);
                client.DefaultRequestHeaders.Add("appsecret", appSecret);

                HttpResponseMessage response = await client.PostAsync("https://api.n11.com/ms/product/tasks/product-create", content);
                string responseContent = await response.Content.ReadAsStringAsync();

                // taskId stays null when the body is not JSON or has no "id" field, so callers
                // must check it before polling.
                string taskId = null;
                try
                {
                    JObject obj = JObject.Parse(responseContent);
                    taskId = obj["id"]?.ToString();
                }
                catch
                {
                    // Response JSON değilse task id parse edilemez
                }

                // IsSuccess reflects only the HTTP status code; the raw body is returned alongside
                // it for logging business-level errors.
                return new N11SendResult
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    ResponseContent = responseContent,
                    TaskId = taskId
                };
            }
        }


        /// <summary>
        /// Queries the detail page for one task and returns the status and raw body untouched,
        /// leaving parsing to WaitAndLogN11TaskResultAsync.
        /// </summary>
        private async Task<(bool IsSuccess, int StatusCode, string Content)> GetN11TaskDetailsRawAsync(long taskId, string appKey, string appSecret)
        {
            // Only page 0 with up to 1000 entries is requested, so SKU results beyond that first
            // page are not fetched.
            var requestModel = new N11TaskDetailPageRequest
            {
                TaskId = taskId,
                Pageable = new N11TaskPageable
                {
                    Page = 0,
                    Size = 1000
                }
            };

            string jsonPayload = JsonConvert.SerializeObject(requestModel);

            using (var client = new HttpClient())
            using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("appkey", appKey);
                client.DefaultRequestHeaders.Add("appsecret", appSecret);

                HttpResponseMessage response = await client.PostAsync("https://api.n11.com/ms/product/task-details/page-query", content);
                string rawContent = await response.Content.ReadAsStringAsync();

                return (response.IsSuccessStatusCode, (int)response.StatusCode, rawContent);
            }
        }

        /// <summary>
        /// Polls the task until N11 reports PROCESSED or REJECT, logging each step; an HTTP error
        /// or unparsable body ends polling at once instead of retrying.
        /// </summary>
        private async Task WaitAndLogN11TaskResultAsync(long taskId, string magazaAdi, string tedarikci, string appKey, string appSecret)
        {
            // With 30 attempts and a 2000 ms wait after each pending answer, the loop waits about
            // 60 seconds plus request time before logging a timeout.
            const int pollMaxAttempts = 30;
            const int pollDelayMs = 2000;

            for (int attempt = 1; attempt <= pollMaxAttempts; attempt++)
            {
                var (isSuccess, statusCode, rawContent) = await GetN11TaskDetailsRawAsync(taskId, appKey, appSecret);
                if (!isSuccess)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[N11][TASK-DETAIL-HATA] HTTP {statusCode}\n{rawContent}\n");
                    return;
                }

                // A body of literal null deserializes to null, which the status line below turns
                // into an empty status and treats as still pending.
                N11TaskDetailsResponse detailsResponse = null;
                try
                {
                    detailsResponse = JsonConvert.DeserializeObject<N11TaskDetailsResponse>(rawContent);
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        "[N11][TASK-DETAIL-PARSE-HATA] " + ex.Message + "\n" + rawContent + "\n");
                    return;
                }

                string status = detailsResponse?.Status ?? string.Empty;

                // The status comparison ignores case, so "processed" also ends polling.
                if (string.Equals(status, "PROCESSED", StringComparison.OrdinalIgnoreCase))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[N11][TASK-DONE] {magazaAdi}/{tedarikci} taskId={taskId} PROCESSED\n");

                    // Each SKU result is logged on its own line; a PROCESSED task without SKU
                    // content still logs that the detail came back empty.
                    if (detailsResponse?.Skus?.Content != null && detailsResponse.Skus.Content.Count > 0)
                    {
                        foreach (var item in detailsResponse.Skus.Content)
                        {
                            string reasonText = "";
                            // Reasons on the item itself take precedence, and the nested Sku
                            // reasons are used only when the item has none.
                            if (item.Reasons != null && item.Reasons.Count > 0)
                                reasonText = string.Join(" | ", item.Reasons);
                            else if (item.Sku?.Reasons != null && item.Sku.Reasons.Count > 0)
                                reasonText = string.Join(" | ", item.Sku.Reasons);

                            UIThreadHelper.AppendTextSafe(richTextBox1,
                                "[N11][SKU-SONUÇ] itemCode=" + item.ItemCode + " status=" + item.Status + " reasons=" + reasonText + "\n");
                        }
                    }
                    else
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1,
                            "[N11][TASK-DONE] Detay boş döndü.\n");
                    }
                    return;
                }
                else if (string.Equals(status, "REJECT", StringComparison.OrdinalIgnoreCase))
                {
                    // A REJECT ends polling immediately and logs the full raw body so the
                    // rejection details are visible.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[N11][TASK-REJECT] {magazaAdi}/{tedarikci} taskId={taskId}\n{rawContent}\n");
                    return;
                }
                else
                {
                    // Any other status, including an empty one, is logged as waiting, and the loop
                    // sleeps before the next query; on the last attempt this delay still runs
                    // before the timeout message.
                    UIThreadHelper.AppendTextSafe(richTextBox1,
                        $"[N11][TASK-BEKLİYOR] {magazaAdi}/{tedarikci} taskId={taskId} status={status}\n");
                    await Task.Delay(pollDelayMs);
                }
            }

            // Reached only when all 30 attempts returned a non-terminal status.
            UIThreadHelper.AppendTextSafe(richTextBox1,
                $"[N11][TASK-TIMEOUT] taskId={taskId} uzun süre PROCESSED olmadı.\n");
        }


        /// <summary>
        /// Loads the code-change settings for one store and supplier pair from the caller's open
        /// connection.
        /// </summary>
        private async Task<KodDegistirAyar> GetN11KodDegistirAyarAsync(
    SQLiteConnection conn,
    string magazaForDb,
    string tedarikci
)
        {
            string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform = 'N11'
  AND magaza   = @magaza
  AND tedarikci = @tedarikci
LIMIT 1";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci);

                // The reader is cast to SQLiteDataReader because ExecuteReaderAsync is declared to
                // return the base DbDataReader type.
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    if (await rdr.ReadAsync())
                    {
                        // Only the first matching row is read, and a NULL column becomes an empty
                        // string, so the properties of a returned object are non-null.
                        return new KodDegistirAyar
                        {
                            OnKod = (rdr["on_kod"] != DBNull.Value) ? rdr["on_kod"].ToString() : "",
                            ArkaKod = (rdr["arka_kod"] != DBNull.Value) ? rdr["arka_kod"].ToString() : "",
                            RastgeleBarkodTipi = (rdr["rastgele_barkod_tipi"] != DBNull.Value) ? rdr["rastgele_barkod_tipi"].ToString() : "",
                            VaryantBarkodDegistir = (rdr["varyant_barkod_degistir"] != DBNull.Value) ? rdr["varyant_barkod_degistir"].ToString() : ""
                        };
                    }
                }
            }

            // No matching row yields null, which callers must distinguish from a row whose fields
            // are all empty.
            return null;
        }
        /// <summary>
        /// Unlike the helpers above, this one opens and disposes its own connection to n11.sqlite.
        /// </summary>
        private async Task<string> GetN11YeniUrunKoduAsync(string magazaForDb, string urunKodu, string tedarikci)
        {
            // WAL journaling and a 15000 ms busy timeout let this read wait on other writers
            // instead of failing at once with a locked-database error.
            using (var conn = new SQLiteConnection("Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'N11'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                    cmd.Parameters.AddWithValue("@urunKodu", urunKodu);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikci);
                    var val = await cmd.ExecuteScalarAsync();
                    // No row gives null, while a row whose yeni_urun_kodu is NULL gives
                    // DBNull.Value, whose ToString is an empty string.
                    return val?.ToString();
                }
            }
        }

        /// <summary>
        /// Builds one menu item per store returned by the remote store list, with an anonymous
        /// object holding name, id and credentials as its Tag.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadN11MagazalarForUrunListesiAsync()
        {
            var itemsToAdd = new List<ToolStripMenuItem>();
            string url = "https://api.pazar-entegrasyon.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
            string bearerToken = GlobalSettings.Token;

            // The fetch runs on the thread pool, and any exception is swallowed into null, so a
            // network failure yields an empty menu rather than an error.
            JArray magazaArray = await Task.Run(async () =>
            {
                try { return await FetchMagazalarAsync(url, bearerToken); }
                catch { return null; }
            });

            if (magazaArray == null || magazaArray.Count == 0)
                return itemsToAdd;

            foreach (JToken mg in magazaArray)
            {
                string magazaAdi = mg["magaza_adi"]?.ToString();
                string id = mg["magaza_id"]?.ToString();
                string appKey = mg["app_key"]?.ToString();
                string appSecret = mg["app_secret"]?.ToString();

                var toolItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + id + ")");
                // The Tag is an anonymous type, which is why the click handler below has to read
                // its properties by reflection.
                toolItem.Tag = new { MagazaAdi = magazaAdi, MagazaId = id, AppKey = appKey, AppSecret = appSecret };
                toolItem.Click += N11MagazaUrunListesiItem_Click;
                itemsToAdd.Add(toolItem);
            }

            return itemsToAdd;
        }

        /// <summary>
        /// Opens the product list window for the clicked store, passing only the store name and id.
        /// </summary>
        private void N11MagazaUrunListesiItem_Click(object sender, EventArgs e)
        {
            try
            {
                var item = sender as ToolStripMenuItem;
                if (item == null || item.Tag == null) return;

                var info = item.Tag;
                // If the Tag is of another type lacking MagazaAdi, GetProperty returns null and
                // the resulting exception is shown by the catch block below.
                string magazaAdi = info.GetType().GetProperty("MagazaAdi").GetValue(info, null) as string;
                string magazaId = info.GetType().GetProperty("MagazaId").GetValue(info, null) as string;

                var frm = new N11_urun_listesi
                {
                    SelectedMagazaAdi = magazaAdi,
                    SelectedMagazaId = magazaId
                };
                frm.Show();
                frm.BringToFront();
            }
            catch (Exception ex)
            {
                MessageBox.Show("N11 ürün listesi açılırken hata oluştu: " + ex.Message,
                    "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

	/// N11 mağaza listesini yükleyen yardımcı methodumuz
	private async Task<List<ToolStripMenuItem>> LoadN11MagazalarForMenuItem31Async()
	{
		// Same fetch and menu building as the product-list loader, but the Tag is a typed
		// N11MagazaInfo, so the handler can read credentials without reflection.
		var itemsToAdd = new List<ToolStripMenuItem>();
		string url = "https://api.pazar-entegrasyon.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
		string bearerToken = GlobalSettings.Token;

		JArray magazaArray = await Task.Run(async () =>
		{
			try { return await FetchMagazalarAsync(url, bearerToken); }
			catch { return null; }
		});

		if (magazaArray == null || magazaArray.Count == 0)
			return itemsToAdd;

		foreach (JToken mg in magazaArray)
		{
			string magazaAdi = mg["magaza_adi"]?.ToString();
			string id = mg["magaza_id"]?.ToString();
			string appKey = mg["app_key"]?.ToString();
			string appSecret = mg["app_secret"]?.ToString();

			var toolItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + id + ")");
			toolItem.Tag = new N11MagazaInfo
			{
				MagazaAdi = magazaAdi,
				MagazaId = id,
				AppKey = appKey,
				AppSecret = appSecret
			};
			toolItem.Click += toolStripMenuItem31_Click;
			itemsToAdd.Add(toolItem);
		}

		return itemsToAdd;
	}

	/// <summary>
	/// Opens N11_urun_listesi with the clicked store's name, id and credentials, then starts
	/// loading its products.
	/// </summary>
	private void toolStripMenuItem31_Click(object sender, EventArgs e)
	{
		try
		{
			ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
			if (menuItem == null)
				return;

			// Items whose Tag is not an N11MagazaInfo are silently ignored.
			N11MagazaInfo info = menuItem.Tag as N11MagazaInfo;
			if (info == null)
				return;

			N11_urun_listesi frm = new N11_urun_listesi()
			{
				SelectedMagazaAdi = info.MagazaAdi,
				SelectedMagazaId = info.MagazaId,
				SelectedAppKey = info.AppKey,
				SelectedAppSecret = info.AppSecret
			};

			frm.Show();
			// Loading starts after Show, so the window is already visible while products arrive.
			frm.BeginLoadProducts();
		}
		catch (Exception ex)
		{
			MessageBox.Show("N11 ürün listesi açılırken hata oluştu: " + ex.Message);
		}
	}

	/// N11 - Mağaza listesini yükleyen yardımcı method
	private async Task<List<ToolStripMenuItem>> LoadN11MagazalarForProductQueryAsync()
	{
		// Builds the same menu items and Tag as LoadN11MagazalarForMenuItem31Async, and each item
		// is wired to toolStripMenuItem31_Click as well.
		var itemsToAdd = new List<ToolStripMenuItem>();
		string url = "https://api.pazar-entegrasyon.example/opencart_pazaryeri_entegrasyonu/n11/n11_aboneligi_bitmemis_magazalar.php";
		string bearerToken = GlobalSettings.Token;

		// Any fetch exception becomes null here, so the caller receives an empty list rather than
		// an error.
		JArray magazaArray = await Task.Run(async () =>
		{
			try
			{
				return await FetchMagazalarAsync(url, bearerToken);
			}
			catch
			{
				return null;
			}
		});

		if (magazaArray == null || magazaArray.Count == 0)
			return itemsToAdd;

		foreach (JToken mg in magazaArray)
		{
			string magazaAdi = mg["magaza_adi"]?.ToString();
			string id = mg["magaza_id"]?.ToString();
			string appKey = mg["app_key"]?.ToString();
			string appSecret = mg["app_secret"]?.ToString();

			ToolStripMenuItem toolItem = new ToolStripMenuItem("Mağaza: " + magazaAdi + " (ID=" + id + ")");
			toolItem.Tag = new N11MagazaInfo
			{
				MagazaAdi = magazaAdi,
				MagazaId = id,
				AppKey = appKey,
				AppSecret = appSecret
			};
			toolItem.Click += toolStripMenuItem31_Click;
			itemsToAdd.Add(toolItem);
		}

		return itemsToAdd;
	}

	/// <summary>
	/// Holds the single instance of the product-based category matching window, letting the menu
	/// reuse it while it stays open.
	/// </summary>
	private Urun_bazli_kategori_eslestirme Urun_bazli_kategori_eslestirme;

	private void yapayZekaİleÜrünBazlıEşleştirmeToolStripMenuItem_Click(object sender, EventArgs e)
	{
		// Eğer daha önce hiç oluşturulmadıysa ya da kapatılmışsa, yenisini oluştur
		if (Urun_bazli_kategori_eslestirme == null || Urun_bazli_kategori_eslestirme.IsDisposed)
		{
			// A new window is created only when none exists or the previous one was closed and
			// disposed; otherwise the open one is brought forward.
			Urun_bazli_kategori_eslestirme = new Urun_bazli_kategori_eslestirme();
			Urun_bazli_kategori_eslestirme.Show();
		}
		else
		{
			// Zaten açık, sadece ön plana getir
			Urun_bazli_kategori_eslestirme.BringToFront();
		}

	}

	/// <summary>
	/// An async void event handler, so exceptions must be caught here; anything escaping would not
	/// reach a caller.
	/// </summary>
	private async void toolStripMenuItem28_Click(object sender, EventArgs e)
	{
		try
		{
			// A false result means the run could not start, which the code treats as one already
			// in progress and answers with a warning instead of an error.
			bool baslatildi = await N11TamBaslatAsync();
			if (!baslatildi)
			{
				TamZatenCalisiyorUyarisi("N11");
			}
		}
		catch (Exception ex)
		{
			// Failures are only logged to the form's log box, and the menu stays usable.
			UIThreadHelper.AppendTextSafe(richTextBox1, "[N11][HATA] " + ex.Message + "\n");
		}
	}
    }
}
