/*
 * Runs every marketplace's automatic stock and price updater one after another, in the fixed order
 * of the list below, with the main form's log box as the shared output. Each updater is created
 * inside its own delegate and awaited to completion before the next starts. Its exception becomes
 * one log line tagged with the marketplace name.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Ana formun 20 dakikalık zamanlayıcısıyla (ve açılışta bir kez) çalışan otomatik stok/fiyat
    /// güncellemesi: her pazaryerinin otomatik güncelleyicisini sırayla çalıştırır; çıktılar ana
    /// formun günlük kutusuna yazılır. Bir pazaryerindeki hata diğerlerini durdurmaz.
    /// </summary>
    public class OtoStokFiyat
    {
        /// <summary>
        /// Log box handed to every updater and also used for the per-marketplace error lines.
        /// </summary>
        private readonly RichTextBox _log;

        public OtoStokFiyat(RichTextBox log)
        {
            _log = log;
        }

        public async Task ProcessTimer4TaskAsync(object state)
        {
            // The delegates defer construction. An updater whose constructor throws is therefore
            // caught by the same try as one that fails while running.
            var isler = new (string Ad, Func<Task> Is)[]
            {
                ("Trendyol", () => new Trendyol_stok_ve_fiyat_guncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("Hepsiburada", () => new HepsiburadaOtomatikStokVeFiyatGuncelleme(new HepsiburadaMagazaManager(new HttpClient())) { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("N11", () => new N11_stok_ve_fiyat_guncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("Pazarama", () => new PazaramaOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("İdefix", () => new IdefixOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("Amazon", () => new AmazonOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
                ("Trendruum", () => new TrendruumOtomatikStokVeFiyatGuncelleme { OutputRichTextBox = _log }.ProcessUpdatesAsync()),
            };
            foreach (var (ad, is_) in isler)
            {
                try
                {
                    // Awaiting inside the loop keeps the runs sequential: each one finishes before
                    // the next is created.
                    await is_();
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the loop moves on to the next marketplace.
                    UIThreadHelper.AppendTextSafe(_log, $"[{ad}] Otomatik stok/fiyat güncellemesi hatası: {ex.Message}\n");
                }
            }
        }
    }
}
