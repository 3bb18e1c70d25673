using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private ToolStripMenuItem toolStripMenuItem13;
        public RichTextBox richTextBox1;
        private static readonly HttpClient client;

        /// <summary>
        /// Builds one menu item per unexpired store. Each store's suppliers from
        /// magaza_tedarikci_secimi become subitems offering dispatch times of 0, 1 or 2 days. This
        /// method never throws; errors are logged.
        /// </summary>
        private async Task<List<ToolStripMenuItem>> LoadHepsiburadaMagazalarAndTedarikcilerForMenuItem13Async()
        {
            var mainItems = new List<ToolStripMenuItem>();

            // This local client hides the static field. It is disposed when this block ends, after
            // the store fetch has completed.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    HepsiburadaMagazaManager hepsiburadaMagazaManager = new HepsiburadaMagazaManager(client);
                    string jsonResponse = await hepsiburadaMagazaManager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();

                    // Parse the JSON
                    dynamic data = JsonConvert.DeserializeObject(jsonResponse);

                    // If the call did not report success or listed no stores, an empty list is
                    // returned, so the menu gets no store items.
                    if (data.success != true || data.magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "Aboneliği bitmemiş mağaza bilgileri alınamadı veya kayıtlı mağaza bulunamadı.");
                        return mainItems;
                    }

                    // SQLite database connection setup
                    string connectionString = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

                    // Her bir mağaza için menü item oluşturma
                    foreach (var magaza in data.magazalar)
                    {
                        // These values are copied into per-store locals so that each click handler
                        // below keeps its own store's id, key and name.
                        string merchantId = magaza.magaza_id.ToString();
                        string servisAnahtari = magaza.servis_anahtari.ToString();
                        string magazaAdi = magaza.magaza_adi.ToString();

                        // Top-level menü item: "Mağaza Adı (ID: merchantId)"
                        ToolStripMenuItem magazaItem = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");

                        // Composite key bileşimini oluştur: "[magazaAdi, merchantId]"
                        string compositeValue = $"[{magazaAdi}, {merchantId}]";

                        // magaza_tedarikci_secimi tablosundan, platform 'Hepsiburada'
                        // ve magaza sütunu composite key ile eşleşen kayıtları çek
                        List<string> tedarikciListesi = new List<string>();
                        // A connection is opened per store. With WAL journaling and
                        // BusyTimeout=15000, a locked database is waited on for up to 15 seconds
                        // before the query fails.
                        using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            string queryTedarikciMagaza = @"SELECT tedarikci 
                                     FROM magaza_tedarikci_secimi
                                     WHERE platform = 'Hepsiburada'
                                       AND magaza = @compositeValue";
                            using (SQLiteCommand cmd = new SQLiteCommand(queryTedarikciMagaza, conn))
                            {
                                cmd.Parameters.AddWithValue("@compositeValue", compositeValue);

                                using (SQLiteDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var tedarikciObj = reader["tedarikci"];
                                        if (tedarikciObj != null)
                                        {
                                            // Names are trimmed, so the menu label and the
                                            // supplier value passed to the updates carry no
                                            // surrounding spaces.
                                            tedarikciListesi.Add(tedarikciObj.ToString().Trim());
                                        }
                                    }
                                }
                            }
                        }

                        // Eğer tedarikçi bulunmadıysa, boş bir alt menü ekleyelim
                        if (tedarikciListesi.Count == 0)
                        {
                            ToolStripMenuItem noTedarikciItem = new ToolStripMenuItem("Tedarikçi bulunamadı");
                            // A disabled placeholder keeps a submenu under every store without
                            // offering a clickable action.
                            noTedarikciItem.Enabled = false;
                            magazaItem.DropDownItems.Add(noTedarikciItem);
                        }
                        else
                        {
                            // Tedarikçi listesi var ise her birini alt menü item olarak ekle
                            foreach (string tedarikci in tedarikciListesi)
                            {
                                ToolStripMenuItem tedarikciMenuItem = new ToolStripMenuItem(tedarikci);

                                // Hepsiburada Kargo 0 gün
                                ToolStripMenuItem menuItem0 = new ToolStripMenuItem("0 (Aynı Gün Kargo)");
                                // Each handler also captures the foreach variable tedarikci, which
                                // is a fresh variable per iteration in C# 5 and later, so every
                                // item updates its own supplier.
                                // HepsiburadaDispatchTimeUpdateAsync catches its own exceptions,
                                // so nothing escapes this async event handler.
                                menuItem0.Click += async (s, e) =>
                                {
                                    await HepsiburadaDispatchTimeUpdateAsync(
                                        merchantId,
                                        servisAnahtari,
                                        magazaAdi,
                                        tedarikci,
                                        0
                                    );
                                };

                                // Hepsiburada Kargo 1 gün
                                ToolStripMenuItem menuItem1 = new ToolStripMenuItem("1 Gün");
                                menuItem1.Click += async (s, e) =>
                                {
                                    await HepsiburadaDispatchTimeUpdateAsync(
                                        merchantId,
                                        servisAnahtari,
                                        magazaAdi,
                                        tedarikci,
                                        1
                                    );
                                };

                                // Hepsiburada Kargo 2 gün
                                ToolStripMenuItem menuItem2 = new ToolStripMenuItem("2 Gün");
                                menuItem2.Click += async (s, e) =>
                                {
                                    await HepsiburadaDispatchTimeUpdateAsync(
                                        merchantId,
                                        servisAnahtari,
                                        magazaAdi,
                                        tedarikci,
                                        2
                                    );
                                };

                                tedarikciMenuItem.DropDownItems.Add(menuItem0);
                                tedarikciMenuItem.DropDownItems.Add(menuItem1);
                                tedarikciMenuItem.DropDownItems.Add(menuItem2);

                                // Alt menüyü mağaza item'ına ekle
                                magazaItem.DropDownItems.Add(tedarikciMenuItem);
                            }
                        }

                        // Top-level mağaza menü item'ını ana listeye ekle
                        mainItems.Add(magazaItem);
                    }
                }
                catch (Exception ex) 
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "toolStripMenuItem13 için mağaza & tedarikçi listesi oluşturulurken hata oluştu: " + ex.Message);
                }
            }

            return mainItems;
        }

        /// <summary>
        /// Sends the chosen dispatch time (0, 1 or 2 from the menu) for the store. On success, it
        /// refreshes that store's stock data for the supplier in the local database and reports the
        /// result.
        /// </summary>
        private async Task HepsiburadaDispatchTimeUpdateAsync(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci, int dispatchTime)
        {
            try
            {
                await Task.Yield(); // Önce UI thread'e dön ve mesaj kutularını açabilmesini sağla
                // Everything inside this lambda runs on a pool thread, so every log line and
                // message box goes through UIThreadHelper.
                await Task.Run(async () => // Ardından async metodu çalıştır
                {
                    var veriNesnesi = new Hepsiburada_Kargo_Gun_API_Islemleri.KargoGunVeriNesnesi()
                {
                    dispatchTime = dispatchTime
                };

                string jsonVeri = JsonConvert.SerializeObject(veriNesnesi);

                // Stock is fetched and saved only after the dispatch POST succeeds. If the stock
                // fetch fails, the database update is skipped, but the dispatch message is still
                // logged and the success box is still shown.
                var (success, message) = await Hepsiburada_Kargo_Gun_API_Islemleri.SendPostRequestAsync(merchantId, jsonVeri, servisAnahtari);

                if (success)
                {
                    var (stokSuccess, apiResponse) = await Hepsiburada_Stok_API_İşlemleri.HepsiburadaStokGetirAsync(merchantId, servisAnahtari);
                    if (stokSuccess)
                    {
                        var (updateSucceeded, updateMessage) = await Hepsiburada_Stok_API_İşlemleri.UpdateStockDataInDatabaseAsync(merchantId, tedarikci, apiResponse);
                        UIThreadHelper.AppendTextSafe(richTextBox1, updateMessage + "\r\n");
                    }

                    UIThreadHelper.AppendTextSafe(richTextBox1, message + "\r\n");
                    UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");

                    UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                    {
                        MessageBox.Show("Hepsiburada tedarikçiniz için kargo varış gün güncellemesi tamamlandı. Güncellenen mağaza adı: " + magazaAdi,
                                        "Başarılı",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);

                        // MessageBox.Show is modal, so the form minimizes only after the user
                        // closes the box.
                        UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                        this.WindowState = FormWindowState.Minimized);
                    });
                  }
                else
                {
                    UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, message + "\r\n");
                        UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");
                        MessageBox.Show("Hepsiburada tedarikçiniz için kargo varış gün güncellemesi HATALI. Lütfen detayları logları kontrol ederek kaynağı bulup düzeltin. Güncellenen mağaza adı: " + magazaAdi + "\n" + message,
                                        "İşlem Başarısız",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                    });
                }
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the Task.Run lambda come back through the await and are
                // logged here instead of reaching the click handler.
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hepsiburada kargo günü güncellemesi sırasında hata oluştu: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Fetches the store's stock, saves it locally, and then updates the supplier's stocks,
        /// reporting each step in the log and by message box.
        /// </summary>
        private async Task hepsiburada_manuel_stok_guncelleme(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            try
            {
                // The stock fetch result is saved even when the fetch failed. Whether the save
                // worked is judged only by updateMessage containing "veritabanına eklendi" or
                // "veritabanında güncellendi", so these phrases must match the messages
                // UpdateStockDataInDatabaseAsync returns.
                await Task.Run(async () =>
                {
                    // Hepsiburada API'dan tedarikçiye ait stok bilgilerini çekme
                    var (success, apiResponse) = await Hepsiburada_Stok_API_İşlemleri.HepsiburadaStokGetirAsync(merchantId, servisAnahtari);

                    // API yanıtını veritabanına kaydet
                    var (updateSucceeded, updateMessage) = await Hepsiburada_Stok_API_İşlemleri.UpdateStockDataInDatabaseAsync(merchantId, tedarikci, (success, apiResponse));

                    // UI thread'e mesaj yazdır
                    UIThreadHelper.AppendTextSafe(richTextBox1, updateMessage + "\r\n");

                    // Eğer güncelleme başarılıysa tedarikçinin stoklarını güncelle
                    if (updateMessage.Contains("veritabanına eklendi") || updateMessage.Contains("veritabanında güncellendi"))
                    {
                        var (stockResultSuccess, stockResults) = await Hepsiburada_Stok_API_İşlemleri.stoklariTedarikciyeGoreGuncelle(tedarikci, richTextBox1, merchantId, magazaAdi);
                        UIThreadHelper.AppendTextSafe(richTextBox1, stockResults + "\r\n");

                        if (stockResultSuccess)
                        {
                            // This runs only if the supplier stock update reported success. The
                            // form is minimized after the confirmation is closed.
                            UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                            {
                                MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarıyla tamamlandı. Güncellenen mağaza adı: " + magazaAdi, "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                                this.WindowState = FormWindowState.Minimized);
                            });
                        }
                        else
                        {
                            UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                            {
                                MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup'ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example'dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                    }
                    else
                    {
                        UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                        {
                            MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi veritabanı hatasından dolayı başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup'ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example'dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                });

                // This runs only after the whole Task.Run body has finished, so the separator
                // follows all its messages. It is not written when an exception reaches the catch.
                UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hepsiburada stok güncellemesi sırasında hata oluştu: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Fetches the store's stock, saves it locally, and then updates the supplier's prices,
        /// with the same logging and message boxes as the stock update.
        /// </summary>
        private async Task hepsiburada_manuel_fiyat_guncelleme(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            try
            {
                // Same gate as the stock update. Only the follow-up call differs: it runs
                // fiyatlariTedarikciyeGoreGuncelle for this supplier and store.
                await Task.Run(async () =>
            {
                // Hepsiburada API’dan tedarikçiye ait stok bilgilerini çekme
                var (success, apiResponse) = await Hepsiburada_Stok_API_İşlemleri.HepsiburadaStokGetirAsync(merchantId, servisAnahtari);

                // API yanıtını veritabanına kaydet
                var (updateSucceeded, updateMessage) = await Hepsiburada_Stok_API_İşlemleri.UpdateStockDataInDatabaseAsync(merchantId, tedarikci, (success, apiResponse));

                // UI thread’e message yazdır
                UIThreadHelper.AppendTextSafe(richTextBox1, updateMessage + "\r\n");

                // Eğer güncelleme başarılıysa tedarikçinin fiyatlarını güncelle
                if (updateMessage.Contains("veritabanına eklendi") || updateMessage.Contains("veritabanında güncellendi"))
                {
                    var (stockResultSuccess, stockResults) = await Hepsiburada_Stok_API_İşlemleri.fiyatlariTedarikciyeGoreGuncelle(tedarikci, richTextBox1, merchantId, magazaAdi);
                    UIThreadHelper.AppendTextSafe(richTextBox1, stockResults + "\r\n");

                    if (stockResultSuccess)
                    {
                        // This marshals through the form rather than the text box. Minimizing runs
                        // in the same delegate, after the modal box is closed.
                        UIThreadHelper.InvokeIfRequired(this, () =>
                        {
                            MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarıyla tamamlandı. Güncellenen mağaza adı: " + magazaAdi, "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            this.WindowState = FormWindowState.Minimized;
                        });
                    }
                    else
                    {
                        UIThreadHelper.InvokeIfRequired(this, () =>
                        {
                            MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup’ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example’dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                }
                else
                {
                    UIThreadHelper.InvokeIfRequired(this, () =>
                    {
                        MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi veritabanı hatasından dolayı başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup’ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example’dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });

                UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hata: " + ex.Message + "\r\n");
            }
        }
    }
}
