using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// WebView2 kullanıcıları için paylaşılan ortam kaynağı; kullanıcı verisi uygulamanın
    /// yerel veri klasöründe tutulur.
    /// </summary>
    public static class WebView2Ortami
    {
        /// <summary>
        /// Cached creation task shared by callers. A faulted or cancelled task is replaced on the
        /// next call.
        /// </summary>
        private static Task<CoreWebView2Environment> _ortam;
        private static bool _yukleyiciAyarlandi;

        /// <summary>WebView2Loader.dll uygulama klasöründeki runtimes\&lt;rid&gt;\native altında varsa oradan yüklensin.
        /// İlk WebView2 çağrısından önce çağrılmalıdır.</summary>
        public static void YukleyiciyiAyarla()
        {
            // The flag is set before the attempt, so a failed attempt is not repeated.
            if (_yukleyiciAyarlandi) return;
            _yukleyiciAyarlandi = true;
            try
            {
                // Arm64 is checked first because Is64BitProcess is also true for an Arm64 process.
                string rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64"
                          : (Environment.Is64BitProcess ? "win-x64" : "win-x86");
                string dlKlasor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", rid, "native");
                if (File.Exists(Path.Combine(dlKlasor, "WebView2Loader.dll")))
                    CoreWebView2Environment.SetLoaderDllFolderPath(dlKlasor);
            }
            catch { /* yoksa Runtime'ın kendi aradığı yollarla devam edilir */ }
        }

        /// <summary>Paylaşılan WebView2 ortamını döndürür; hiç kurulmadıysa ya da hata aldıysa yeniden oluşturur.</summary>
        public static Task<CoreWebView2Environment> AlAsync()
        {
            YukleyiciyiAyarla();
            if (_ortam == null || _ortam.IsFaulted || _ortam.IsCanceled)
            {
                // This is the same folder MetniAlAsync uses, so both share one user-data profile
                // on disk.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PazarApi", "WebView2");
                Directory.CreateDirectory(dir);
                _ortam = CoreWebView2Environment.CreateAsync(null, dir);
            }
            return _ortam;
        }
    }
}
