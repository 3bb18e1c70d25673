/*
 * Hosts the user guide in one WebView2 window that is reused across calls. Ac creates that window
 * or brings the existing one forward and asks it to jump to a sanitized anchor. The anchor is held
 * until BaslatAsync has checked for WebView2, obtained the shared browser environment, locked down
 * settings and wired navigation filters; after that BolumeGit loads the guide page. The filters
 * keep the view on the guide address and inline pages and send user-clicked outside links to the
 * default browser with a throttle. Failures show an inline error page, or offer the system browser
 * and close the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Kullanım kılavuzu ayrı bir internet tarayıcısında değil, programın içindeki bu pencerede
    /// (WebView2 denetimiyle) gösterilir. Kılavuz internetten canlı çekilir; açılamazsa küçük bir
    /// hata sayfasıyla birlikte Yenile veya Tarayıcıda Aç kullanılır.
    /// </summary>
    internal class Kullanim_kilavuzu : Form
    {
        public static void Ac(string bolum = null)
        {
            // Sanitized once here; both the new-window path and the existing-window path use this
            // value.
            string hedef = Temizle(bolum);
            // A window that Windows reports as disabled would not take input, so instead of
            // activating it the old instance is closed and replaced.
            if (_acik != null && !_acik.IsDisposed && _acik.IsHandleCreated
                && !IsWindowEnabled(_acik.Handle))
            {
                // Devre dışı kalmış pencere kapatılır, kılavuz bir kez temiz açılır.
                _acik._kapaniyor = true;
                // _kapaniyor is set before Close so that any async setup still pending in the old
                // window stops at its next check.
                _acik.Close();
                _acik = null;
            }
            if (_acik == null || _acik.IsDisposed)
            {
                // A new window cannot navigate yet; the anchor is kept in _bolum and BaslatAsync
                // loads it once WebView2 is ready.
                _acik = new Kullanim_kilavuzu { _bolum = hedef };
                _acik.Show();
                return;
            }
            if (_acik.WindowState == FormWindowState.Minimized)
                _acik.WindowState = FormWindowState.Normal;
            _acik.Activate();
            // On an existing window the anchor is loaded at once, or only stored if setup is still
            // running.
            _acik.BolumeGit(hedef);
        }

        /// <summary>
        /// Çapa metninde yalnız küçük harf, rakam ve kısa çizgi (en fazla 80 karakter) kabul edilir;
        /// aksi halde boş döner.
        /// </summary>
        private static string Temizle(string bolum)
        {
            // Example: "  #kurulum-2 " becomes "kurulum-2" and passes; "#Kurulum" fails on the
            // capital letter and yields an empty anchor, which opens the guide without a section.
            string ham = (bolum ?? "").Trim().TrimStart('#');
            return Regex.IsMatch(ham, "^[a-z0-9-]{1,80}$") ? ham : "";
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        internal static string Adres = "https://normerex.example/kullanim-kilavuzu.php";

        /// <summary>
        /// The single open guide window; cleared on FormClosed and replaced in Ac.
        /// </summary>
        private static Kullanim_kilavuzu _acik;
        /// <summary>
        /// Environment creation is shared by all guide windows, so reopening the window reuses it
        /// instead of creating it again.
        /// </summary>
        private static Task<CoreWebView2Environment> _ortam;

        private readonly Microsoft.Web.WebView2.WinForms.WebView2 gorunum = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill
        };
        private readonly Label lblDurum = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Margin = new Padding(10, 9, 3, 3)
        };
        /// <summary>
        /// Set only after CoreWebView2 exists and the handlers are attached; the toolbar actions,
        /// Yenile and BolumeGit check it because CoreWebView2 is null before then.
        /// </summary>
        private bool _hazir;
        /// <summary>
        /// Set as soon as closing starts; steps that follow an await check it so nothing touches a
        /// form that is going away.
        /// </summary>
        private bool _kapaniyor;
        private string _bolum = "";

        private Kullanim_kilavuzu()
        {
            Text = "NormeRex Kullanım Kılavuzu";
            Font = new System.Drawing.Font("Segoe UI", 9.5F);
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new System.Drawing.Size(640, 480);
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Rectangle cal = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Example: a 1920-pixel working area gives 45% = 864, above the 760 floor, so the
            // window is 864 wide; at 1366 the floor gives 760; below 760 the width is capped at
            // the screen width.
            int gen = Math.Min(cal.Width, Math.Max(760, cal.Width * 45 / 100));
            // Placed against the right edge of the screen under the cursor, using its full working
            // height.
            Bounds = new Rectangle(cal.Right - gen, cal.Top, gen, cal.Height);

            var cubuk = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(6, 4, 6, 2)
            };
            cubuk.Controls.Add(Dugme("◀ Geri", (s, e) => { if (_hazir && gorunum.CoreWebView2.CanGoBack) gorunum.CoreWebView2.GoBack(); }));
            cubuk.Controls.Add(Dugme("İleri ▶", (s, e) => { if (_hazir && gorunum.CoreWebView2.CanGoForward) gorunum.CoreWebView2.GoForward(); }));
            cubuk.Controls.Add(Dugme("⟳ Yenile", (s, e) => Yenile()));
            cubuk.Controls.Add(Dugme("Tarayıcıda Aç", (s, e) => TarayicidaAc(_bolum)));
            cubuk.Controls.Add(lblDurum);

            // The fill control is added before the top bar, so the bar docks first and the view
            // takes the remaining space.
            Controls.Add(gorunum);
            Controls.Add(cubuk);

            // Setup starts on Load, so the form already has a handle when the message box or
            // WebView2 initialisation needs it.
            Load += async (s, e) => await BaslatAsync();
            FormClosing += (s, e) => _kapaniyor = true;
            // Ac may already have replaced _acik with a newer window, so only this instance clears
            // it.
            FormClosed += (s, e) => { if (ReferenceEquals(_acik, this)) _acik = null; };
        }

        private static Button Dugme(string metin, EventHandler tik)
        {
            var b = new Button { Text = metin, AutoSize = true, Margin = new Padding(3) };
            b.Click += tik;
            return b;
        }

        private async Task BaslatAsync()
        {
            // When the check reports WebView2 as unavailable, Basarisiz offers the system browser
            // and closes the window.
            if (!await WebView2Kurulum.GerekirseKurAsync(this, null))
            {
                Basarisiz(null);
                return;
            }
            try
            {
                CoreWebView2Environment ortam = await OrtamAsync();
                // The window may have been closed while the environment was being created.
                if (_kapaniyor || IsDisposed) return;
                await gorunum.EnsureCoreWebView2Async(ortam);
            }
            catch (Exception ex)
            {
                Basarisiz(ex.Message);
                return;
            }
            // Checked again because closing may also have started during EnsureCoreWebView2Async.
            if (_kapaniyor || IsDisposed) return;

            CoreWebView2 cekirdek = gorunum.CoreWebView2;
            // Dev tools, the status bar, host objects, web messages, autofill and password saving
            // are all turned off for the embedded view.
            cekirdek.Settings.AreDevToolsEnabled = false;
            cekirdek.Settings.IsStatusBarEnabled = false;
            cekirdek.Settings.AreHostObjectsAllowed = false;
            cekirdek.Settings.IsWebMessageEnabled = false;
            cekirdek.Settings.IsGeneralAutofillEnabled = false;
            cekirdek.Settings.IsPasswordAutosaveEnabled = false;

            // Pencere yalnız kılavuz adresini ve onun #çapa'larını gösterir;
            // dışarıdaki her şey varsayılan tarayıcıda açılır.
            cekirdek.NavigationStarting += (s, e) =>
            {
                // IzinliMi ignores query and fragment, so the guide page with ?uygulama=1 or any
                // anchor passes; inline pages pass so the error page can load.
                if (IzinliMi(e.Uri) || IcSayfaMi(e.Uri)) return;
                e.Cancel = true;
                // Only user clicks that are not redirects reach the default browser; scripted or
                // redirected navigation is just cancelled.
                if (e.IsUserInitiated && !e.IsRedirected) DisariAc(e.Uri);
            };
            // Tüm çerçeveler aynı denetimden geçer, yalnız boş (about:blank) bırakılır.
            cekirdek.FrameNavigationStarting += (s, e) =>
            {
                if (IzinliMi(e.Uri) || string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
                e.Cancel = true;
            };
            cekirdek.NewWindowRequested += (s, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own popup window;
                // guide links load in this view instead.
                e.Handled = true;
                if (!e.IsUserInitiated) return;
                if (IzinliMi(e.Uri)) cekirdek.Navigate(e.Uri);
                else DisariAc(e.Uri);
            };
            // Every permission request is denied and every download is cancelled.
            cekirdek.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            cekirdek.DownloadStarting += (s, e) => e.Cancel = true;
            cekirdek.NavigationCompleted += (s, e) =>
            {
                if (_kapaniyor || IsDisposed) return;
                if (e.IsSuccess) { lblDurum.Text = ""; return; }
                // İptal edilen gezinme hata sayılmaz.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                lblDurum.Text = "Kılavuz açılamadı.";
                // The error page replaces the failed content and its inline navigation passes
                // IcSayfaMi; an exception here is dropped so the label text stays.
                try { cekirdek.NavigateToString(HataSayfasi()); } catch { }
            };

            _hazir = true;
            // Loads whatever anchor was stored while setup ran.
            BolumeGit(_bolum);
        }

        private static System.Threading.Tasks.Task<CoreWebView2Environment> OrtamAsync()
        {
            WebView2Ortami.YukleyiciyiAyarla();
            // A faulted or cancelled task is replaced so a later window can retry; a completed or
            // still-running one is shared.
            if (_ortam == null || _ortam.IsFaulted || _ortam.IsCanceled)
            {
                string veriKlasoru = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NormeRex", "WebView2Kilavuz");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(veriKlasoru);
                _ortam = CoreWebView2Environment.CreateAsync(null, veriKlasoru);
            }
            return _ortam;
        }

        private static bool IcSayfaMi(string adres) =>
            !string.IsNullOrEmpty(adres)
            && (adres.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)
                || adres.Equals("about:blank", StringComparison.OrdinalIgnoreCase));

        // Şema, sunucu (www. öneki yok sayılarak), port ve yol kılavuz adresiyle aynı olmalıdır.
        private static bool IzinliMi(string adres)
        {
            if (string.IsNullOrEmpty(adres)) return false;
            if (!Uri.TryCreate(adres, UriKind.Absolute, out Uri istek)
                || !Uri.TryCreate(Adres, UriKind.Absolute, out Uri izinli)) return false;

            return string.Equals(istek.Scheme, izinli.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Sunucu(istek), Sunucu(izinli), StringComparison.OrdinalIgnoreCase)
                && istek.Port == izinli.Port
                && string.Equals(istek.AbsolutePath, izinli.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sunucu(Uri u)
        {
            string sunucu = u.Host ?? "";
            return sunucu.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? sunucu.Substring(4) : sunucu;
        }

        private static DateTime _sonDisariAcma = DateTime.MinValue;

        /// <summary>Yalnız http/https/mailto açılır; art arda açmalar 1,5 sn aralıkla sınırlanır.</summary>
        private static void DisariAc(string adres)
        {
            // Relative or unparsable addresses, and any scheme other than http, https or mailto,
            // are dropped.
            if (!Uri.TryCreate(adres, UriKind.Absolute, out Uri u)) return;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp
                && u.Scheme != Uri.UriSchemeMailto) return;
            // The timestamp is updated before the process starts, so a request within 1.5 seconds
            // of the previous one is ignored even if that earlier start failed.
            if ((DateTime.UtcNow - _sonDisariAcma).TotalSeconds < 1.5) return;
            _sonDisariAcma = DateTime.UtcNow;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        private void Basarisiz(string ayrinti)
        {
            if (_kapaniyor || IsDisposed) return;
            string mesaj = "Kılavuzu program içinde göstermek için Microsoft Edge WebView2 bileşeni gerekiyor ve başlatılamadı."
                + (string.IsNullOrEmpty(ayrinti) ? "" : Environment.NewLine + ayrinti)
                + Environment.NewLine + Environment.NewLine
                + "Kılavuz internet tarayıcınızda açılsın mı?";
            // Whichever answer is chosen, the window closes afterwards.
            if (MessageBox.Show(this, mesaj, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                TarayicidaAc(_bolum);
            Close();
        }

        private void BolumeGit(string bolum)
        {
            // The anchor is stored first so a call made before setup finishes is not lost.
            _bolum = bolum ?? "";
            if (!_hazir || _kapaniyor || IsDisposed) return;
            lblDurum.Text = "";
            // ?uygulama=1: kılavuzun program içinden açıldığını sunucuya bildirir.
            string hedef = Adres + "?uygulama=1" + (_bolum.Length > 0 ? "#" + _bolum : "");
            try { gorunum.CoreWebView2.Navigate(hedef); }
            catch (Exception ex) { lblDurum.Text = "Kılavuz açılamadı: " + ex.Message; }
        }

        private void Yenile()
        {
            if (!_hazir) return;
            string aktif = gorunum.CoreWebView2.Source ?? "";
            // A live guide page is reloaded in place; the error page or a blank view has no guide
            // address to reload, so the stored anchor is loaded again.
            if (IzinliMi(aktif) && aktif.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                gorunum.CoreWebView2.Reload();
            else
                BolumeGit(_bolum);
        }

        private static void TarayicidaAc(string bolum)
        {
            // The anchor is sanitized again because Basarisiz and the toolbar pass _bolum
            // directly; the browser gets the address without the in-app query.
            string hedef = Temizle(bolum);
            DisariAc(Adres + (hedef.Length > 0 ? "#" + hedef : ""));
        }

        private static string HataSayfasi()
        {
            // Fixed inline HTML with no inserted values, shown through NavigateToString when a
            // navigation fails.
            return "<html><head><meta charset='utf-8'><style>"
                 + "body{font-family:Segoe UI,Arial;background:#f5f7fb;color:#263238;margin:0;display:flex;align-items:center;justify-content:center;height:100vh}"
                 + ".k{background:#fff;border-radius:12px;box-shadow:0 2px 12px rgba(0,0,0,.12);padding:28px 36px;max-width:520px}"
                 + "h2{color:#0A246A;margin-top:0}p{font-size:15px;line-height:1.55}</style></head>"
                 + "<body><div class='k'>"
                 + "<h2>Kılavuz açılamadı</h2>"
                 + "<p>Kullanım kılavuzu internetten yüklenir. İnternet bağlantınızı kontrol edip yukarıdaki <b>Yenile</b> düğmesine basın.</p>"
                 + "<p>Sorun sürerse <b>Tarayıcıda Aç</b> düğmesiyle kılavuzu internet tarayıcınızda açabilirsiniz.</p>"
                 + "</div></body></html>";
        }
    }
}
