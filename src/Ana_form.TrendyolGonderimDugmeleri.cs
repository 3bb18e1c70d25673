/*
 * Handles the main form's marketplace actions. Popup menu items carrying store, supplier and API
 * key data start Trendyol jobs, and picture-box buttons open child windows, one instance each. The
 * Hepsiburada popup menu's submenus are rebuilt from loaded store lists on each click.
 * TedarikciItem_Click reads the clicked item's Tag by reflection and picks an operation by
 * comparing the item's grandparent menu with known menu fields. Before sending products, it checks
 * that a local SQLite database holds profit ratios for that store and supplier. Helper methods
 * post JSON with Basic authentication to Trendyol and Hepsiburada, and progress and errors are
 * written to richTextBox1 through UIThreadHelper.AppendTextSafe.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.CSharp.RuntimeBinder;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Batch;
using OpenAI.Chat;
using OpenAI.Embeddings;
using OpenAI.Files;
using OpenAI.Images;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Posts jsonPayload to endpointUrl and returns the batchRequestId field of the JSON reply.
        /// On a non-success status it first logs the status and body to richTextBox1 and then
        /// throws, so a caller gets both the log line and the exception. A new HttpClient is
        /// created and disposed on every call.
        /// </summary>
        private async Task<string> SendJsonToTrendyolAsync(string endpointUrl, string jsonPayload, string apiKey, string apiSecretKey)
        {
            using (HttpClient client = new HttpClient())
            {
                // API Anahtarı ve Sırrı Base64 Encode edilmeli
                string authInfo = apiKey + ":" + apiSecretKey;
                // Encoding.ASCII turns any non-ASCII character of the key or secret into '?'
                // before Base64 encoding. So the header only reproduces the exact credentials when
                // both are plain ASCII.
                string authInfoB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(authInfo));

                // Header'lara ekle
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authInfoB64);

                // JSON içeriği
                StringContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                // POST isteği gönder
                HttpResponseMessage response = await client.PostAsync(endpointUrl, content);
                // The body is read before the status check so that it can go into both the log
                // line and the exception message on failure.
                string responseContent = await response.Content.ReadAsStringAsync();

                // Cevap kontrolü
                if (!response.IsSuccessStatusCode)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, $"Trendyol API Hatası: HTTP {(int)response.StatusCode} - {response.ReasonPhrase}\nYanıt İçeriği: {responseContent}\n");
                    throw new Exception($"Trendyol API Hatası: HTTP {(int)response.StatusCode} - {response.ReasonPhrase}. Yanıt: {responseContent}");
                }

                // The reply is parsed without a fixed type, and batchRequestId is bound at
                // runtime. A reply of an unexpected shape therefore fails here, at runtime, rather
                // than at compile time.
                dynamic result = JsonConvert.DeserializeObject(responseContent);
                return result.batchRequestId;
            }
        }
        /// <summary>
        /// Inserts one row into urun_gonder_kontrol in trendyol_kontrol.sqlite that ties a store,
        /// its supplier and a batch request id together. It opens and closes its own connection for
        /// each call.
        /// </summary>
        private async Task SaveBatchRequestIdToDbAsync(string magazaId, string magazaAdi, string tedarikciName, string batchRequestId)
        {
            // BusyTimeout=15000 makes the connection wait up to 15 seconds for a lock held by
            // another connection before failing. WAL mode lets readers continue while a write is
            // in progress.
            string connectionString = "Data Source=trendyol_kontrol.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                await conn.OpenAsync();
                string insertSql = "INSERT INTO urun_gonder_kontrol (magaza_id, magaza_adi, tedarikci, batchRequestId) VALUES (@magazaId, @magazaAdi, @tedarikci, @batchRequestId)";
                using (SQLiteCommand cmd = new SQLiteCommand(insertSql, conn))
                {
                    // Values are bound as parameters, so names containing quotes or other SQL
                    // characters are stored as plain text.
                    cmd.Parameters.AddWithValue("@magazaId", magazaId);
                    cmd.Parameters.AddWithValue("@magazaAdi", magazaAdi);
                    cmd.Parameters.AddWithValue("@tedarikci", tedarikciName);
                    cmd.Parameters.AddWithValue("@batchRequestId", batchRequestId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Shows the product list window once and reuses it. A live instance is brought to the
        /// front, and a null or disposed one, for example after the user closed it, is replaced by
        /// a new window.
        /// </summary>
        private void pictureBox3_Click(object sender, EventArgs e)
        {
            if (Pazaryeri_urunler == null || Pazaryeri_urunler.IsDisposed)
            {
                Pazaryeri_urunler = new UrunListesiPazaryeri();
                Pazaryeri_urunler.Show();
            }
            else
            {
                Pazaryeri_urunler.BringToFront();
            }
        }

        /// <summary>
        /// Runs the operation chosen through a supplier item of a popup menu. Because the method is
        /// async void, exceptions would otherwise reach the UI thread, so the outer try catches and
        /// logs anything the inner handlers miss.
        /// </summary>
        private async void TedarikciItem_Click(object sender, EventArgs e)
        {
            try
            {
                var clickedItem = sender as ToolStripMenuItem;
                if (clickedItem == null || clickedItem.Tag == null)
                    return;

                // Tag olarak atanan new { MagazaAdi = "...", MagazaId = "...", Tedarikci = "..." } nesnesi için
                object selectedData = clickedItem.Tag;

                string magazaAdi = null;
                string magazaId = null;
                string tedarikciName = null;
                string apiKey = null;
                string apiSecretKey = null;

                try
                {
                    // Properties are matched by exact name. A missing property, or one whose value
                    // is null, leaves its variable null, and properties with other names are
                    // ignored.
                    foreach (var prop in selectedData.GetType().GetProperties())
                    {
                        switch (prop.Name)
                        {
                            case "MagazaAdi":
                                magazaAdi = prop.GetValue(selectedData)?.ToString();
                                break;
                            case "MagazaId":
                                magazaId = prop.GetValue(selectedData)?.ToString();
                                break;
                            case "Tedarikci":
                                tedarikciName = prop.GetValue(selectedData)?.ToString();
                                break;
                            case "ApiKey":
                                apiKey = prop.GetValue(selectedData)?.ToString();
                                break;
                            case "ApiSecretKey":
                                apiSecretKey = prop.GetValue(selectedData)?.ToString();
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "Reflection hatası: " + ex.Message);
                    return;
                }

                // Geçerli bir tedarikçi bilgisi yoksa işlemi durdur.
                if (string.IsNullOrEmpty(tedarikciName))
                    return;

                // Üst menü kontrolü: Ürün Bilgisi Güncelleme, Hepsiburada/Trendyol Gönder, Stok Fiyat Gönder, Arşivle/Sil
                try
                {
                    // The operation is identified by the menu two levels above the clicked item,
                    // its parent's parent. If the item is not nested that deep,
                    // grandParentMenuItem is null and the handler stops below.
                    var parentMenuItem = clickedItem.OwnerItem as ToolStripMenuItem;
                    var grandParentMenuItem = parentMenuItem?.OwnerItem as ToolStripMenuItem;

                    // Log mesajları
                    if (!string.IsNullOrEmpty(magazaAdi))
                    {
                        // Null magazaId or tedarikciName values appear as empty text here, because
                        // string concatenation treats null as empty.
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Gönderim yapılacak Mağaza: " + magazaAdi + " (ID: " + magazaId + ") - Tedarikçi: " + tedarikciName);
                    }

                    if (grandParentMenuItem == null)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Üst menü belirlenemedi, işlem yapılmıyor.");
                        return;
                    }

                    // Each branch compares references with a menu field of the form and returns
                    // after its work. Only the first matching branch runs, and anything unmatched
                    // falls through to the final log line.
                    if (grandParentMenuItem == ürünGüncelleToolStripMenuItem)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Ürün bilgisi güncelleme (fiyat/stok gönderilmeyecek) başlatıldı.");
                        // Task.Run runs the job on a pool thread with a scope object that holds
                        // the form and credentials. Awaiting it keeps the handler going until the
                        // job ends, and any exception it throws arrives in the inner catch below.
                        await Task.Run(new TrendyolGorevKapsami { form1 = this, magazaAdi = magazaAdi, magazaId = magazaId, tedarikciName = tedarikciName, apiKey = apiKey, apiSecretKey = apiSecretKey }.UrunGuncelleAsync);
                        return;
                    }

                    if (grandParentMenuItem == toolStripMenuItem9)
                    {
                        // Unlike the other branches, this call is awaited directly, so it starts
                        // on the UI thread rather than on a pool thread.
                        await TyElleKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, tedarikciName, apiKey, apiSecretKey);
                        return;
                    }

                    if (grandParentMenuItem == trendyolaGönderToolStripMenuItem)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Trendyol ürün gönderme işlemi başlatıldı.");

                        // Profit ratios are keyed by this exact text. For example, store "A" with
                        // id "5" gives "[A, 5]", and rows written in any other format are not
                        // counted.
                        string magazaTag = $"[{magazaAdi}, {magazaId}]";

                        // This check opens opencartdb.sqlite synchronously on the UI thread. It is
                        // a different file from the one SaveBatchRequestIdToDbAsync writes to.
                        using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                        {
                            conn.Open();
                            using (var cmd = new SQLiteCommand(@"
                        SELECT COUNT(*) 
                        FROM karoranlari
                        WHERE platform='Trendyol'
                          AND magaza=@magaza
                          AND tedarikci=@tedarikci", conn))
                            {
                                cmd.Parameters.AddWithValue("@magaza", magazaTag);
                                cmd.Parameters.AddWithValue("@tedarikci", tedarikciName);
                                // SQLite returns COUNT(*) as a 64-bit value, which Convert.ToInt32
                                // narrows. A count of zero means no Trendyol profit ratio exists
                                // for this store and supplier, so the JSON job below never starts.
                                int count = Convert.ToInt32(cmd.ExecuteScalar());
                                if (count == 0)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, $"Trendyol {magazaTag} - {tedarikciName} için hiçbir kar oranı ayarlanmamış. İşlem sonlandırılıyor.");
                                    return;
                                }
                            }
                        }

                        // Runs only after at least one profit ratio row was found.
                        await Task.Run(new TrendyolGorevKapsami { form1 = this, magazaAdi = magazaAdi, magazaId = magazaId, tedarikciName = tedarikciName, apiKey = apiKey, apiSecretKey = apiSecretKey }.JsonOlusturAsync);

                        return;
                    }

                    if (grandParentMenuItem == arşivleSilToolStripMenuItem)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Arşivleme / Silme işlemi başlatıldı.");
                        // Runs with the same scope fields as the other Trendyol jobs.
                        await Task.Run(new TrendyolGorevKapsami { form1 = this, magazaAdi = magazaAdi, magazaId = magazaId, tedarikciName = tedarikciName, apiKey = apiKey, apiSecretKey = apiSecretKey }.ArsivleVeSilAsync);
                        return;
                    }

                    // Reached when the grandparent menu exists but is none of the menus checked
                    // above.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "Uygun üst menü bulunamadı, işlem yapılmıyor.");
                }
                catch (Exception innerEx)
                {
                    // Catches failures from the database check and the awaited jobs, so the outer
                    // catch only sees errors raised outside this block.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "İşlem hatası: " + innerEx.Message);
                }
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "Genel hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a second copy of the running executable and then asks this one to exit. The
        /// effect is a restart, and the two processes may overlap briefly while this one closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(Application.ExecutablePath);
            Application.Exit();
        }

        /// <summary>
        /// Sends Hepsiburada dispatch-time updates and always returns a readable message instead of
        /// throwing on HTTP or transport errors. The message holds the body on success, the status
        /// and body on failure, and the exception text on errors. A null products list throws in
        /// Select before the try block, so that case is not turned into a message.
        /// </summary>
        public async Task<string> GonderimSuresiGuncelleme(string merchantId, string servisAnahtari, List<ShippingInfoProduct> products)
        {
            string url = $"https://listing-external.hepsiburada.com/listings/merchantid/{merchantId}/shipping-info-uploads";
            // A dispatchTime that does not parse as an integer falls back to 2. For example, "3"
            // gives 3, while "", "abc" and null all give 2.
            var payload = products.Select(p => new
            {
                merchantSku = p.merchantSku,
                dispatchTime = int.TryParse(p.dispatchTime, out int dt) ? dt : 2
            }).ToList();

            // The body is a JSON array of merchantSku and dispatchTime pairs, sent with the media
            // type given here. The Accept header below asks for a JSON reply.
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/*+json");

            using (HttpClient client = new HttpClient())
            {
                // When the 30-second limit is reached, SendAsync throws a cancellation exception,
                // which the catch below turns into the error message.
                client.Timeout = TimeSpan.FromSeconds(30);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                string credentials = $"{merchantId}:{servisAnahtari}";
                // Unlike the Trendyol helper, the merchant id and service key are encoded as UTF-8
                // before Base64.
                string base64Auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64Auth);
                request.Headers.Add("User-Agent", "normerex_dev");

                try
                {
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseString = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        return $"API çağrısı başarısız oldu.\nStatus Code: {response.StatusCode}\nReason: {response.ReasonPhrase}\nYanıt: {responseString}";
                    }
                    else
                    {
                        return "API Yanıtı:\n" + responseString;
                    }
                }
                catch (Exception ex)
                {
                    return "İstek sırasında hata oluştu: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Same single-window pattern for the store and supplier selection screen: reuse a live
        /// instance, recreate a disposed one.
        /// </summary>
        private void pictureBox4_Click(object sender, EventArgs e)
        {
            if (Magaza_tedarikci_secimi == null || Magaza_tedarikci_secimi.IsDisposed)
            {
                Magaza_tedarikci_secimi = new Magaza_tedarikci_secimi();
                Magaza_tedarikci_secimi.Show();
            }
            else
            {
                Magaza_tedarikci_secimi.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the profit ratio window, whose entries the Trendyol send branch counts
        /// before starting.
        /// </summary>
        private void pictureBox5_Click(object sender, EventArgs e)
        {
            if (Karoranlari == null || Karoranlari.IsDisposed)
            {
                Karoranlari = new Karoranlari();
                Karoranlari.Show();
            }
            else
            {
                Karoranlari.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the per-product category matching window.
        /// </summary>
        private void pictureBox6_Click(object sender, EventArgs e)
        {
            if (Kategori_eslestirme == null || Kategori_eslestirme.IsDisposed)
            {
                Kategori_eslestirme = new Urun_bazli_kategori_eslestirme();
                Kategori_eslestirme.Show();
            }
            else
            {
                Kategori_eslestirme.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the code add and edit window.
        /// </summary>
        private void pictureBox7_Click(object sender, EventArgs e)
        {
            if (Kod_ekle_degistir == null || Kod_ekle_degistir.IsDisposed)
            {
                Kod_ekle_degistir = new Kod_ekle_degistir();
                Kod_ekle_degistir.Show();
            }
            else
            {
                Kod_ekle_degistir.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the brand matching window.
        /// </summary>
        private void pictureBox8_Click(object sender, EventArgs e)
        {
            if (Marka_eslestirme == null || Marka_eslestirme.IsDisposed)
            {
                Marka_eslestirme = new Marka_eslestirme();
                Marka_eslestirme.Show();
            }
            else
            {
                Marka_eslestirme.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the cargo selection window.
        /// </summary>
        private void pictureBox11_Click(object sender, EventArgs e)
        {
            if (Kargo_sec == null || Kargo_sec.IsDisposed)
            {
                Kargo_sec = new Kargo_sec();
                Kargo_sec.Show();
            }
            else
            {
                Kargo_sec.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the variant matching window.
        /// </summary>
        private void pictureBox13_Click(object sender, EventArgs e)
        {
            if (Varyant_eslestirme == null || Varyant_eslestirme.IsDisposed)
            {
                Varyant_eslestirme = new Varyant_eslestirme();
                Varyant_eslestirme.Show();
            }
            else
            {
                Varyant_eslestirme.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the duration window.
        /// </summary>
        private void pictureBox14_Click(object sender, EventArgs e)
        {
            if (Sure_ekle_uzat == null || Sure_ekle_uzat.IsDisposed)
            {
                Sure_ekle_uzat = new Sure_ekle_uzat();
                Sure_ekle_uzat.Show();
            }
            else
            {
                Sure_ekle_uzat.BringToFront();
            }
        }

        /// <summary>
        /// Same pattern for the Hepsiburada store add window.
        /// </summary>
        private void toolStripMenuItem10_Click(object sender, EventArgs e)
        {
            if (Hepsiburada_magaza_ekle == null || Hepsiburada_magaza_ekle.IsDisposed)
            {
                Hepsiburada_magaza_ekle = new Hepsiburada_magaza_ekle();
                Hepsiburada_magaza_ekle.Show();
            }
            else
            {
                Hepsiburada_magaza_ekle.BringToFront();
            }
        }

        /// <summary>
        /// Refills the Hepsiburada popup submenus from freshly loaded store and supplier items on
        /// every click, so the menus reflect current data. Because it is async void, all failures
        /// are caught and logged here.
        /// </summary>
        private async void pictureBox9_Click(object sender, EventArgs e)
        {
            try
            {
                // 1) Menü zaten açıksa kapat ve sonra yeni değerleri yükle
                if (contextMenuStrip3.Visible)
                {
                    contextMenuStrip3.Close();
                    // Waits 100 ms after closing the visible menu before its item lists are
                    // cleared and refilled below.
                    await Task.Delay(100);
                }

                // 2) Dinamik Hepsiburada menülerini oluştur
                // Menü 11
                toolStripMenuItem11.DropDownItems.Clear();
                // Each submenu is cleared before its loader is awaited. If a loader throws, that
                // submenu stays empty, and the catch skips every submenu after it, which keeps its
                // earlier items.
                var hbMenuItems = await LoadHepsiburadaMagazalarAndTedarikcilerAsync();
                foreach (var item in hbMenuItems)
                {
                    toolStripMenuItem11.DropDownItems.Add(item);
                }

                // Menü 12
                toolStripMenuItem12.DropDownItems.Clear();
                var menu12Items = await LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem12Async();
                foreach (var item in menu12Items)
                {
                    toolStripMenuItem12.DropDownItems.Add(item);
                }

                // Menü 13
                toolStripMenuItem13.DropDownItems.Clear();
                var menu13Items = await LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem13Async();
                foreach (var item in menu13Items)
                {
                    toolStripMenuItem13.DropDownItems.Add(item);
                }

                // Menü 14 ve Arşivleme/Silme
                toolStripMenuItem14.DropDownItems.Clear();
                satışaKapatSilToolStripMenuItem.DropDownItems.Clear();
                // Both menus are emptied here, but the loaded items go only into
                // satışaKapatSilToolStripMenuItem. toolStripMenuItem14 is left empty after this
                // handler.
                var menu14Items = await LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem14Async();
                foreach (var item in menu14Items)
                {
                    satışaKapatSilToolStripMenuItem.DropDownItems.Add(item);
                }

                // Menü 32
                toolStripMenuItem32.DropDownItems.Clear();
                var menu32Items = await LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem32Async();
                foreach (var item in menu32Items)
                {
                    toolStripMenuItem32.DropDownItems.Add(item);
                }

                // These two menu fields can be null, and each is refilled only when it exists.
                if (_hbDuzenlenecekKaydetMenu != null)
                {
                    _hbDuzenlenecekKaydetMenu.DropDownItems.Clear();
                    var payloadOMenuItems = await HbDuzenlenecekMagazaMenuleriAsync();
                    foreach (var payloadOMenu in payloadOMenuItems)
                    {
                        _hbDuzenlenecekKaydetMenu.DropDownItems.Add(payloadOMenu);
                    }
                }

                if (_hbYzDuzeltMenu != null)
                {
                    _hbYzDuzeltMenu.DropDownItems.Clear();
                    var yzOMenuItems = await HbYzMagazaMenuleriAsync();
                    foreach (var yzMenu in yzOMenuItems)
                    {
                        _hbYzDuzeltMenu.DropDownItems.Add(yzMenu);
                    }
                }
            }
            catch (Exception ex)
            {
                // One log line covers a failure in any loader. Submenus already filled before the
                // failure keep their new items.
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hepsiburada menüsü oluşturulurken hata oluştu: " + ex.Message);
            }
        }

    }
}
