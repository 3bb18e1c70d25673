/*
 * Fetches store subscription lists from two remote endpoints, works out the days left for each
 * store, sorts the stores by that count and renders them as an HTML table in the embedded
 * WebView2. It also builds a one-line ticker string exposed through MarqueeText. The constructor
 * hooks initialization so that, once the core is ready, a DOMContentLoaded handler is attached.
 * After each page load that handler measures the table with a script and resizes both the WebView
 * and this control to fit it. The fetch method creates the core itself on first use, so callers
 * need no separate setup step.
 */
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI.Images;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class MagazaWebViewControl : UserControl
    {
        /// <summary>
        /// One client is reused by every fetch on this control, and its default headers are reset
        /// at the start of each fetch.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Set only when a fetch completes without error; after a failure it keeps its previous
        /// value, which starts out empty.
        /// </summary>
        public string MarqueeText { get; private set; } = string.Empty;

        public MagazaWebViewControl()
        {
            InitializeComponent();

            // WebView2 başlatılırken event bağla
            webView21.CoreWebView2InitializationCompleted += WebView21_CoreWebView2InitializationCompleted;
        }

        public async Task FetchAndDisplayMagazaDetailsInWebView2()
        {
            try
            {
                // Later refreshes reuse the existing core instead of initializing again.
                if (webView21.CoreWebView2 == null)
                {
                    await webView21.EnsureCoreWebView2Async(await WebView2Ortami.AlAsync());
                }

                var allMagazalar = new List<(string Platform, string MagazaAdi, int KalanGun)>();

                string fetchHepsiburadaUrl = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/fetch_hepsiburada_magaza.php";
                string fetchTrendyolUrl = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/fetch_trendyol_magaza.php";

                // Clearing first drops headers from the previous call, so a changed
                // GlobalSettings.Token takes effect on the next refresh.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);

                // Hepsiburada verileri
                HttpResponseMessage hbResponse = await client.PostAsync(fetchHepsiburadaUrl, null);
                // The status code is not checked, so a non-JSON error body makes deserialization
                // or the dynamic member access throw, which lands in the catch.
                string hbResponseBody = await hbResponse.Content.ReadAsStringAsync();
                dynamic resultHb = JsonConvert.DeserializeObject(hbResponseBody);

                // If success is false, this source adds no rows and the second source is still
                // fetched.
                if (resultHb.success == true)
                {
                    foreach (var magaza in resultHb.magazalar)
                    {
                        DateTime abonelikBitisTarihi = DateTime.Parse(magaza.abonelik_bitis_tarihi.ToString());
                        // TimeSpan.Days truncates toward zero, so an end date 36 hours away gives
                        // 1. A date already passed gives zero or less, which the next line clamps
                        // to 0.
                        int kalanGun = (abonelikBitisTarihi - DateTime.Now).Days;
                        if (kalanGun < 0) kalanGun = 0;

                        allMagazalar.Add(("Hepsiburada", magaza.magaza_adi.ToString(), kalanGun));
                    }
                }

                // Trendyol verileri
                HttpResponseMessage tyResponse = await client.PostAsync(fetchTrendyolUrl, null);
                string tyResponseBody = await tyResponse.Content.ReadAsStringAsync();
                dynamic resultTy = JsonConvert.DeserializeObject(tyResponseBody);

                if (resultTy.success == true)
                {
                    foreach (var magaza in resultTy.magazalar)
                    {
                        DateTime abonelikBitisTarihi = DateTime.Parse(magaza.abonelik_bitis_tarihi.ToString());
                        int kalanGun = (abonelikBitisTarihi - DateTime.Now).Days;
                        if (kalanGun < 0) kalanGun = 0;

                        allMagazalar.Add(("Trendyol", magaza.magaza_adi.ToString(), kalanGun));
                    }
                }

                // Sıralama (kalan gün küçükten büyüğe)
                allMagazalar = allMagazalar.OrderBy(m => m.KalanGun).ToList();

                // HTML oluştur
                var sb = new StringBuilder();
                // Everything, including the CSS, is inline in one string; nowrap keeps each row on
                // one line, so the width the script later measures follows the longest content.
                sb.Append("<html><head>");
                sb.Append("<meta charset='utf-8' />");
                sb.Append("<style>");
                sb.Append("body { margin:0; padding:0; font-family:'Segoe UI'; font-size:12px; }");
                sb.Append("table { border-collapse: collapse; margin:0; padding:0; }");
                sb.Append("th, td { border:1px solid #ddd; padding:5px; text-align:left; white-space: nowrap; }");
                sb.Append("th { background-color:#f2f2f2; }");
                sb.Append("</style>");
                sb.Append("</head><body>");
                sb.Append("<table>");
                sb.Append("<tr><th>Platform</th><th>Mağaza Adı</th><th>Kalan Gün</th></tr>");

                // Marquee text
                var marqueeSb = new StringBuilder();

                foreach (var magaza in allMagazalar)
                {
                    // Rows with fewer than 10 days, including clamped expired ones, are red: 9 is
                    // highlighted and 10 is not.
                    if (magaza.KalanGun < 10)
                        sb.Append("<tr style='background-color:red;'>");
                    else
                        sb.Append("<tr>");

                    // Text cells are HTML-encoded; the day count is an int and needs no encoding.
                    sb.AppendFormat("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(magaza.Platform));
                    sb.AppendFormat("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(magaza.MagazaAdi));
                    sb.AppendFormat("<td>{0}</td>", magaza.KalanGun);
                    sb.Append("</tr>");

                    // The ticker uses the raw names without encoding, and each entry is followed
                    // by four spaces, as in "Platform: Name (5 gün)    ".
                    marqueeSb.AppendFormat("{0}: {1} ({2} gün)    ", magaza.Platform, magaza.MagazaAdi, magaza.KalanGun);
                }

                sb.Append("</table>");
                sb.Append("</body></html>");

                // WebView2’ye yükle
                webView21.NavigateToString(sb.ToString());

                this.MarqueeText = marqueeSb.ToString();
            }
            catch (Exception ex)
            {
                // Only the exception message goes on the error page, and it is encoded because it
                // may contain markup characters.
                string hataHtml = "<html><body><h3>Hata Oluştu</h3><p>" + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p></body></html>";
                webView21.NavigateToString(hataHtml);
            }
        }


        /// <summary>
        /// On failure the DOMContentLoaded handler is never attached, so pages are shown but the
        /// control is not resized.
        /// </summary>
        private void WebView21_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Removing before adding keeps exactly one subscription if this event is raised
                // again.
                webView21.CoreWebView2.DOMContentLoaded -= WebView21_DOMContentLoaded;
                webView21.CoreWebView2.DOMContentLoaded += WebView21_DOMContentLoaded;
            }
            else
            {
                MessageBox.Show("WebView2 başlatılamadı: " + e.InitializationException?.Message);
            }
        }

        /// <summary>
        /// Runs after every navigation, including the error page; as an async void handler it must
        /// catch its own exceptions.
        /// </summary>
        private async void WebView21_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            try
            {
                string script = @"(function() {
                    var table = document.querySelector('table');
                    if (!table) return '0|0';
                    var rect = table.getBoundingClientRect();
                    return Math.ceil(rect.width) + '|' + Math.ceil(rect.height);
                })();";

                // ExecuteScriptAsync returns the script's value JSON-encoded, so the string comes
                // back wrapped in quotes, for example "640|120", which the trim strips.
                string result = await webView21.CoreWebView2.ExecuteScriptAsync(script);
                string cleanResult = result.Trim('"');

                string[] parts = cleanResult.Split('|');

                // A page with no table (such as the error page) returns 0|0, which fails this
                // check and keeps the current sizes.
                if (parts.Length == 2 && int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height) && width > 0 && height > 0)
                {
                    // 1) WebView2 boyutunu eşitle
                    webView21.Left = 0;
                    // The table size, rounded up by Math.ceil in the script, becomes the WebView
                    // bounds, and the control gets the same size. A result of 640|120 makes both
                    // 640 by 120.
                    webView21.Top = 0;
                    webView21.Width = width;
                    webView21.Height = height;

                    // 2) UserControl’ü boyutlandır (AutoSize değil, manuel)
                    this.Width = width;
                    this.Height = height;
                }
            }
            catch (Exception ex)
            {
                // Script or sizing errors are shown to the user instead of escaping the async void
                // handler.
                MessageBox.Show("Hata: " + ex.Message);
            }
        }

    }
}
