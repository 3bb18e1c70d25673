using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>Gezinme'nin sonuc ozeti.</summary>
    internal sealed class WebBotGezinme
    {
        /// <summary>
        /// Hata stays empty on success and holds a readable message on every failure path.
        /// </summary>
        public bool Basarili;
        public int HttpKodu;
        public bool ZamanAsimi;
        public string Hata = "";
    }

    /// <summary>
    /// Web Urun Botunun gezinme motoru. Sayfalari WebView2 (Chromium) ile acar - JS ile yuklenen
    /// urunler de taranabilir.
    /// <para>
    /// Iki mod: ekrandaki gorunumu kullanir ya da sessiz tarama icin GIZLI bir WebView2 penceresi acar.
    /// </para>
    /// </summary>
    internal sealed class WebBotTarayici : IDisposable
    {
        public event Action<string> MesajGeldi;

        // WebView2 ortami onbellekli ve PAYLASILIR - ortak tarayici profili ve oturum cerezleri icin.
        private static Task<CoreWebView2Environment> _ortam;
        private static string _betik;

        public readonly WebView2 Gorunum;
        private Form _gizliPencere;

        // Suren gezinme, sonuclandiginda tamamlanir.
        private TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs> _bekleyen;
        // Id of the most recently started navigation; 0 until one starts after GitAsync begins.
        private ulong _bekleyenNavId;

        public WebBotTarayici(WebView2 gorunum)
        {
            Gorunum = gorunum;
        }

        /// <summary>Sessiz tarama icin, ekran disinda duran gizli bir WebView2 penceresi.</summary>
        public static WebBotTarayici Gizli()
        {
            var pencere = new GizliPencere
            {
                // Asla ekranda parlamaz: cok uzak + gorunmez + gorev cubugunda yok.
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-4000, -4000),
                Size = new System.Drawing.Size(1280, 1000),
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                MinimizeBox = false,
                MaximizeBox = false,
                Text = "PazarApi Web Ürün Botu",
            };
            var wv = new WebView2 { Dock = DockStyle.Fill };
            pencere.Controls.Add(wv);
            pencere.Show();

            return new WebBotTarayici(wv) { _gizliPencere = pencere };
        }

        /// <summary>Sayfaya eklenen tarama betigi (ayri bir JS dosyasi, kaynak olarak gommulu).</summary>
        public static string Betik
        {
            get
            {
                if (_betik != null) return _betik;
                var asm = Assembly.GetExecutingAssembly();
                var ad = Array.Find(asm.GetManifestResourceNames(),
                    n => n.EndsWith("WebBotBetik.js", StringComparison.OrdinalIgnoreCase));
                using (var akis = asm.GetManifestResourceStream(ad))
                using (var okuyucu = new StreamReader(akis))
                    _betik = okuyucu.ReadToEnd();
                return _betik;
            }
        }

        private static Task<CoreWebView2Environment> Ortam()
        {
            // A failed or cancelled creation is retried on the next call. Otherwise every instance
            // shares the one cached task, and with it the same profile folder.
            if (_ortam == null || _ortam.IsFaulted || _ortam.IsCanceled)
            {
                // Her zaman yazilabilir bir kullanici profili - Program Files gibi yazilamaz bir
                // konumdan calissa bile profil, urunun kurulu oldugu klasorun disinda tutulur.
                var profil = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "PazarApi", "WebUrunBotu");
                Directory.CreateDirectory(profil);
                // Calisma zamaninda yuklenecek WebView2 dagitiminin yolu, yukleyicinin arastiracagi
                // yerlere konmadan once verilmeli.
                WebView2Ortami.YukleyiciyiAyarla();
                _ortam = CoreWebView2Environment.CreateAsync(null, profil);
            }
            return _ortam;
        }

        /// <summary>Ortami hazirlar, betigi kurar, iletisim kanalini baglar.</summary>
        public async Task HazirlaAsync(bool agirIcerigiEngelle)
        {
            // ConfigureAwait(true) keeps the code on the UI thread, because WebView2 objects must
            // be used on the thread that created them.
            var ortam = await Ortam().ConfigureAwait(true);
            await Gorunum.EnsureCoreWebView2Async(ortam).ConfigureAwait(true);

            var cwv = Gorunum.CoreWebView2;
            cwv.Settings.AreDevToolsEnabled = false;
            cwv.Settings.IsStatusBarEnabled = false;
            cwv.Settings.AreDefaultScriptDialogsEnabled = false;
            // Her sayfada (iframe'lerde de) tarama betigi calissin.
            await cwv.AddScriptToExecuteOnDocumentCreatedAsync(Betik).ConfigureAwait(true);

            // Handlers and the script are added on every call, so this method runs once per
            // instance.
            cwv.NavigationStarting += (s, e) => _bekleyenNavId = e.NavigationId;
            cwv.NavigationCompleted += (s, e) =>
            {
                if (e.NavigationId == _bekleyenNavId) _bekleyen?.TrySetResult(e);
            };

            // target=_blank / window.open: yeni pencere acma - ayni sekmede ac.
            cwv.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                // This load also raises NavigationCompleted, so it can complete the wait of a
                // running GitAsync call.
                try { cwv.Navigate(e.Uri); } catch { /* bozuk href */ }
            };

            // Betigin tek cikis kanali; mesajlar string olarak iletilir.
            cwv.WebMessageReceived += (s, e) =>
            {
                string metin = null;
                try { metin = e.TryGetWebMessageAsString(); } catch { /* ikili mesaj */ }
                if (metin != null) MesajGeldi?.Invoke(metin);
            };

            if (agirIcerigiEngelle)
            {
                cwv.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
                cwv.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Media);
                cwv.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Font);
                cwv.WebResourceRequested += (s, e) =>
                {
                    // Only image, media and font requests reach this handler because of the
                    // filters above. They get an empty 204 reply, so the page gets no content for
                    // them.
                    try { e.Response = ortam.CreateWebResourceResponse(null, 204, "No Content", ""); }
                    catch { /* yanit hazirlanamazsa istek oldugu gibi gider */ }
                };
                cwv.IsMuted = true;
            }
        }

        /// <summary>Sayfayi acar, yuklenmesini bekler; zaman asiminda gezinmeyi durdurur.</summary>
        public async Task<WebBotGezinme> GitAsync(string url, int zamanAsimiSn, CancellationToken ct)
        {
            var sonuc = new WebBotGezinme();
            var tcs = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
            // Only the latest call's task is completed by NavigationCompleted; an older call still
            // waiting is no longer referenced and ends by its own timeout.
            _bekleyenNavId = 0;
            _bekleyen = tcs;

            try
            {
                Gorunum.CoreWebView2.Navigate(url);
            }
            catch (Exception x)
            {
                sonuc.Hata = x.Message;
                return sonuc;
            }

            // The delay shares the token, so cancelling ends the wait at once instead of after the
            // full timeout.
            var zaman = Task.Delay(TimeSpan.FromSeconds(zamanAsimiSn), ct);
            var biten = await Task.WhenAny(tcs.Task, zaman).ConfigureAwait(true);
            // This must run before the timeout test below. Otherwise a cancelled delay would be
            // reported as a timeout instead of throwing OperationCanceledException.
            ct.ThrowIfCancellationRequested();

            if (biten != tcs.Task)
            {
                sonuc.ZamanAsimi = true;
                sonuc.Hata = "Sayfa " + zamanAsimiSn + " sn içinde yüklenmedi.";
                // Stopping keeps the late page from loading on. If its completion still arrives,
                // it is ignored because its navigation id no longer matches.
                try { Gorunum.CoreWebView2.Stop(); } catch { }
                return sonuc;
            }

            var nav = tcs.Task.Result;
            sonuc.HttpKodu = nav.HttpStatusCode;
            // IsSuccess + HTTP kodu: 4xx/5xx yanitlari ve acilamayan sayfalar basarisiz sayilir.
            sonuc.Basarili = nav.IsSuccess && (nav.HttpStatusCode == 0 || nav.HttpStatusCode < 400);
            if (!sonuc.Basarili)
                sonuc.Hata = nav.HttpStatusCode >= 400
                    ? "Site " + nav.HttpStatusCode + " yanıtı verdi."
                    : "Sayfa açılamadı (" + nav.WebErrorStatus + ").";
            return sonuc;
        }

        /// <summary>
        /// Sayfada bir ifade calistirir; JSON olarak donen sonucu string'e acarak dondurur.
        /// </summary>
        public async Task<string> CalistirAsync(string ifade)
        {
            var sarili = await Gorunum.CoreWebView2.ExecuteScriptAsync(ifade).ConfigureAwait(true);
            // ExecuteScriptAsync returns JSON text, and both undefined and null come back as
            // "null". A string result such as "\"abc\"" is unwrapped to abc. Results that cannot
            // be read as a string, such as an object, are returned as raw JSON.
            if (string.IsNullOrEmpty(sarili) || sarili == "null") return null;
            try { return JsonConvert.DeserializeObject<string>(sarili); }
            catch { return sarili; }
        }

        /// <summary>String'i JS literal'ine cevirme (URL icin).</summary>
        public static string Js(string s) => JsonConvert.SerializeObject(s ?? "");

        public void Dispose()
        {
            // The view passed to the constructor is disposed here too, so this instance owns it.
            try { Gorunum.Dispose(); } catch { }
            if (_gizliPencere != null)
            {
                try { _gizliPencere.Hide(); _gizliPencere.Dispose(); } catch { }
                _gizliPencere = null;
            }
        }

        // Gorev cubugunda gorunmeyen, odak calmayan pencere: ekran disi konum + WS_EX_NOACTIVATE +
        // ShowWithoutActivation.
        private sealed class GizliPencere : Form
        {
            protected override bool ShowWithoutActivation => true;
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x08000000;      // WS_EX_NOACTIVATE.
                    cp.ExStyle |= 0x00000080;      // WS_EX_TOOLWINDOW - alt-tab'de gorunmez.
                    return cp;
                }
            }
        }
    }
}
