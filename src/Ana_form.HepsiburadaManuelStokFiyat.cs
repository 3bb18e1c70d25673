// Left out of the build (README: "Files left out of the build"). First-commit members of Ana_form.HbKargoSuresiMenusu.cs, kept
// unchanged: the three methods call Hepsiburada_Stok_API_İşlemleri and Hepsiburada_Kargo_Gun_API_Islemleri, which
// no file holds; the three fields repeat richTextBox1, toolStripMenuItem13 (Ana_form.Designer.cs) and client (Ana_form.TrendyolJsonGonder.cs).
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
        /// <summary>
        /// The log box that all three methods below write to; every write goes through
        /// UIThreadHelper because the work runs off the UI thread.
        /// </summary>
        public RichTextBox richTextBox1;
        private static readonly HttpClient client;

        /// <summary>
        /// Sends the new dispatch time for a merchant. If that succeeds, it fetches the merchant's
        /// stock, stores it, logs the messages, and shows a result box. Errors end only in the log.
        /// </summary>
        private async Task HepsiburadaDispatchTimeUpdateAsync(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci, int dispatchTime)
        {
            try
            {
                await Task.Yield(); // Önce UI thread'e dön ve mesaj kutularını açabilmesini sağla
                // All the work runs on a thread-pool thread; every UI touch below is therefore
                // marshalled through UIThreadHelper.
                await Task.Run(async () => // Ardından async metodu çalıştır
                {
                    // Only dispatchTime is set; the object is serialized to JSON and sent as the
                    // request body.
                    var veriNesnesi = new Hepsiburada_Kargo_Gun_API_Islemleri.KargoGunVeriNesnesi()
                {
                    dispatchTime = dispatchTime
                };

                string jsonVeri = JsonConvert.SerializeObject(veriNesnesi);

                // The call reports a success flag and a message; the message is logged on both
                // branches.
                var (success, message) = await Hepsiburada_Kargo_Gun_API_Islemleri.SendPostRequestAsync(merchantId, jsonVeri, servisAnahtari);

                if (success)
                {
                    // Stock is fetched only after an accepted dispatch update. A failed fetch is
                    // skipped without any log line, and the dispatch message is still written
                    // below.
                    var (stokSuccess, apiResponse) = await Hepsiburada_Stok_API_İşlemleri.HepsiburadaStokGetirAsync(merchantId, servisAnahtari);
                    if (stokSuccess)
                    {
                        var (updateSucceeded, updateMessage) = await Hepsiburada_Stok_API_İşlemleri.UpdateStockDataInDatabaseAsync(merchantId, tedarikci, apiResponse);
                        // When the stock is stored, its message is logged before the dispatch
                        // message.
                        UIThreadHelper.AppendTextSafe(richTextBox1, updateMessage + "\r\n");
                    }

                    UIThreadHelper.AppendTextSafe(richTextBox1, message + "\r\n");
                    UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");

                    // The box is shown on the UI thread; MessageBox.Show blocks until it is
                    // closed, so the window is minimized only after the user dismisses it.
                    UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                    {
                        MessageBox.Show("Hepsiburada tedarikçiniz için kargo varış gün güncellemesi tamamlandı. Güncellenen mağaza adı: " + magazaAdi,
                                        "Başarılı",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);

                        UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                        this.WindowState = FormWindowState.Minimized);
                    });
                  }
                else
                {
                    // On failure the API message is both logged and repeated inside the error box.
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
                // Exceptions thrown inside Task.Run surface at the await and are only logged here,
                // with no message box.
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hepsiburada kargo günü güncellemesi sırasında hata oluştu: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Fetches the merchant's stock, stores it, and, when storing succeeded, pushes stock for
        /// the supplier. Each outcome is reported with a message box.
        /// </summary>
        private async Task hepsiburada_manuel_stok_guncelleme(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            try
            {
                // The whole sequence runs on a thread-pool thread, keeping the window responsive
                // while the API calls run.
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
                        // This branch is reached only when the stored message contains one of the
                        // two phrases checked above. Success is recognised from that text, so
                        // rewording those messages changes which branch runs.
                        var (stockResultSuccess, stockResults) = await Hepsiburada_Stok_API_İşlemleri.stoklariTedarikciyeGoreGuncelle(tedarikci, richTextBox1, merchantId, magazaAdi);
                        // The per-supplier result text is logged whether or not it succeeded.
                        UIThreadHelper.AppendTextSafe(richTextBox1, stockResults + "\r\n");

                        if (stockResultSuccess)
                        {
                            UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                            {
                                // After a successful update the user is told which store was
                                // updated, then the window is minimized once the box closes.
                                MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarıyla tamamlandı. Güncellenen mağaza adı: " + magazaAdi, "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                                this.WindowState = FormWindowState.Minimized);
                            });
                        }
                        else
                        {
                            // The stock push itself failed; only an error box follows, and the
                            // window stays as it is.
                            UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                            {
                                MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup'ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example'dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                    }
                    else
                    {
                        // Storing the fetched data failed, so no stock was pushed.
                        UIThreadHelper.InvokeIfRequired(richTextBox1, () =>
                        {
                            MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi veritabanı hatasından dolayı başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup'ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example'dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                });

                // The separator is written only when the Task.Run part finishes; on an exception
                // the catch below logs instead.
                UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hepsiburada stok güncellemesi sırasında hata oluştu: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Follows the same fetch-and-store steps as the stock method, but the final update pushes
        /// prices per supplier.
        /// </summary>
        private async Task hepsiburada_manuel_fiyat_guncelleme(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            try
            {
                // Runs on a thread-pool thread like the stock method.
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
                    // The price result is held in variables reused from the stock method's naming;
                    // success decides which box is shown.
                    var (stockResultSuccess, stockResults) = await Hepsiburada_Stok_API_İşlemleri.fiyatlariTedarikciyeGoreGuncelle(tedarikci, richTextBox1, merchantId, magazaAdi);
                    UIThreadHelper.AppendTextSafe(richTextBox1, stockResults + "\r\n");

                    if (stockResultSuccess)
                    {
                        // Here the call is marshalled through the form itself rather than the log
                        // box, and the box and the minimize happen in one call.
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
                    // Storing the fetched data failed, so no price update was attempted.
                    UIThreadHelper.InvokeIfRequired(this, () =>
                    {
                        MessageBox.Show("Hepsiburada tedarikçiniz stok güncellemesi veritabanı hatasından dolayı başarısız oldu, elinizde var ise 15 gün içerisind son çalışılan backup’ı geri yükleyin ve tekrardan deneyin, çözülmüyor ise destek@support.example’dan bize dosyaları ve video kanıtlar ile ulaşın kısa sürede destek verelim", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });

                // The separator is written only after the Task.Run part finishes without an
                // exception.
                UIThreadHelper.AppendTextSafe(richTextBox1, "-----------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                // Any exception from the fetch, store, or price calls ends here as a single log
                // line.
                UIThreadHelper.AppendTextSafe(richTextBox1, "Hata: " + ex.Message + "\r\n");
            }
        }
    }
}
