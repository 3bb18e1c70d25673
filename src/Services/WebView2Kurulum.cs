/*
 * Detects an installed WebView2 runtime by asking for its version string and, when it is missing,
 * makes at most one install attempt per process. KurAsync prefers an installer next to the
 * executable; otherwise it downloads one to the temp folder. It runs the installer silently with
 * elevation, waits up to ten minutes, and judges success by querying the version again. Failures
 * are logged and shown in a message box owned by the given window.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// WebView2 Çalışma Zamanı yoksa kendiliğinden kurulması: yükleyici uygulamayla birlikte
    /// gelmediyse resmi bağlantıdan indirilir ve yönetici onayıyla sessiz kurulur.
    /// </summary>
    public static class WebView2Kurulum
    {
        private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // Evergreen Bootstrapper (resmi, sabit adres)

        public static string Surum()
        {
            try
            {
                string s = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Queries the runtime each time it is read; nothing is cached.
        /// </summary>
        public static bool Kurulu { get { return Surum() != null; } }

        private static bool _buOturumdaSorduk = false;

        /// <summary>Eksikse kurar; oturum başına en çok bir kez dener.</summary>
        public static async Task<bool> GerekirseKurAsync(System.Windows.Forms.IWin32Window sahip,
            Action<string> log)
        {
            if (Kurulu) return true;
            // The flag is set before the attempt, so a failed or declined install is not retried
            // until the application restarts.
            if (_buOturumdaSorduk) return false; // her ürün için tekrar denemesin
            _buOturumdaSorduk = true;
            if (log != null) log("[WEBVIEW2] Bileşen eksik; kurulum kendiliğinden başlatılıyor.");
            return await KurAsync(sahip, log).ConfigureAwait(true);
        }

        private static async Task<bool> KurAsync(System.Windows.Forms.IWin32Window sahip, Action<string> log)
        {
            // Önce uygulamayla birlikte gelen yükleyici (internetsiz çalışır); yoksa resmi bağlantıdan indir.
            string yol = Path.Combine(System.Windows.Forms.Application.StartupPath, "MicrosoftEdgeWebview2Setup.exe");
            // Files of 100000 bytes or fewer count as absent. The same size check runs again after
            // a download.
            bool paketten = File.Exists(yol) && new FileInfo(yol).Length > 100000;
            try
            {
                if (paketten)
                {
                    if (log != null) log("[WEBVIEW2] Kurulum dosyası uygulamayla birlikte geldi, kullanılıyor.");
                }
                else
                {
                    yol = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
                    if (log != null) log("[WEBVIEW2] Kurulum dosyası indiriliyor...");
                    // The blocking download runs on a worker thread. The protocol setting it
                    // changes applies to the whole process.
                    await Task.Run(() =>
                    {
                        // .NET Framework varsayılanı eski; Microsoft bağlantısı TLS 1.2 istiyor.
                        ServicePointManager.SecurityProtocol =
                            SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        using (var c = new WebClient()) c.DownloadFile(BootstrapperUrl, yol);
                    }).ConfigureAwait(true);
                }
                if (!File.Exists(yol) || new FileInfo(yol).Length < 100000)
                {
                    if (log != null) log("[WEBVIEW2] Kurulum dosyası bulunamadı/indirilemedi.");
                    return false;
                }

                if (log != null) log("[WEBVIEW2] Kuruluyor (yönetici onayı istenebilir)...");
                int cikis = await Task.Run(() =>
                {
                    var psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = yol;
                    psi.Arguments = "/silent /install";
                    // UseShellExecute must be true for the runas verb to request elevation.
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";                   // UAC onayı (Admin gerekirse)
                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                    {
                        if (p == null) return -1;
                        p.WaitForExit(600000); // en çok 10 dakika bekle
                        // -1 means no process object was returned, and -2 that the installer was
                        // still running after 600000 ms.
                        return p.HasExited ? p.ExitCode : -2;
                    }
                }).ConfigureAwait(true);

                // Success is decided by the runtime being detectable, not by the exit code, which
                // is only reported on failure.
                string surum = Surum();
                if (surum != null)
                {
                    if (log != null) log("[WEBVIEW2] Kuruldu: " + surum);
                    return true;
                }
                if (log != null) log("[WEBVIEW2] Kurulum tamamlanamadı (çıkış kodu " + cikis + ").");
                System.Windows.Forms.MessageBox.Show(sahip,
                    "Kurulum tamamlanamadı (çıkış kodu " + cikis + ")." + System.Environment.NewLine +
                    System.Environment.NewLine +
                    "Yönetici yetkisi verilmediyse ya da kurumsal ilke engelliyorsa bu olur. Kurulumu elle de yapabilirsiniz:" +
                    System.Environment.NewLine + yol + "  /silent /install",
                    "WebView2", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions end here, for example a failed download or Process.Start throwing
                // when the elevation prompt is declined.
                if (log != null) log("[WEBVIEW2] Kurulum hatası: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(sahip,
                    "WebView2 kurulamadı: " + ex.Message, "WebView2",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
