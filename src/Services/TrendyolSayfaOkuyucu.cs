/*
 * Reads a Trendyol product page, its Soru & Cevap tab and its /yorumlar review page as plain text
 * by loading each one in an off-screen WebView2 control, then filters that text down to product
 * content. OkuAsync holds a static one-slot semaphore for the whole read. It calls MetniAlAsync
 * once for the product page, which also clicks the Q&A tab, and optionally once more for the
 * review URL, then copies the results into a SayfaSonucu. MetniAlAsync builds and disposes its own
 * form and browser on every call and returns null on any failure other than cancellation, so
 * callers treat null as unreadable. GurultuyuAt, SoruCevaplariAyikla and YorumlariAyikla cut the
 * text between marker phrases and drop noise lines, comparing them through Sadelestir.
 * ModeleUygunKisalt trims text to a length budget and puts relevant lines first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Trendyol ürün sayfasının ve "Ürün Değerlendirmeleri" (yorumlar) sayfasının metnini
    /// ekran dışında tutulan bir WebView2 tarayıcısıyla alır.
    /// </summary>
    public static class TrendyolSayfaOkuyucu
    {
        /// <summary>
        /// Result handed to callers. Basarili becomes true once the product page text is usable,
        /// even when the Q&amp;A or review parts came back empty. Mesaj is filled only on failure.
        /// </summary>
        public sealed class SayfaSonucu
        {
            public bool Basarili;
            public string UrunSayfasiMetni;
            public string YorumSayfasiMetni;
            public string SoruCevapMetni;
            /// <summary>
            /// True only when the tab script found no element labelled Soru &amp; Cevap. False
            /// together with a null SoruCevapMetni means the tab existed but gave no usable text,
            /// or the read failed.
            /// </summary>
            public bool SoruCevapSekmesiYok;
            /// <summary>
            /// Set when the review page loaded with text but YorumlariAyikla returned nothing, for
            /// example the no-reviews notice or fewer than 30 characters left after filtering.
            /// </summary>
            public bool YorumYok;
            public string Mesaj;
        }

        /// <summary>Devam eden bir WebView2 işlemi varken ikincisi başlamasın.</summary>
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        /// <summary>
        /// All awaits use ConfigureAwait(true) so continuations return to the captured context,
        /// where the WebView2 controls created by MetniAlAsync live. bekleSaniye limits only the
        /// wait for navigation to complete, not the fixed settle delays that follow it.
        /// </summary>
        public static async Task<SayfaSonucu> OkuAsync(string webUrl, Action<string> log, CancellationToken ct,
            bool yorumlariDaAl = true, int bekleSaniye = 12)
        {
            var sonuc = new SayfaSonucu();
            // A blank address returns with Basarili false, and no browser or semaphore is touched.
            if (string.IsNullOrWhiteSpace(webUrl)) { sonuc.Mesaj = "Ürün sayfası adresi yok."; return sonuc; }

            string url = webUrl.Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = "https://www.trendyol.com" + (url.StartsWith("/") ? "" : "/") + url;

            // Aynı anda yalnız bir Trendyol okuması.
            await _kilit.WaitAsync(ct).ConfigureAwait(true);
            // The semaphore is acquired before this try, so a cancellation while waiting for it
            // never reaches the finally and never releases a slot it does not hold.
            try
            {
                // Soru & Cevap içeriği ürün sayfasının içinden, sekmesi tıklanarak alınıyor.
                log?.Invoke("[SAYFA] Tarayıcıyla açılıyor: " + url);
                SayfaCiktisi cikti = await MetniAlAsync(url, bekleSaniye, log, ct, soruCevabiDaAl: true).ConfigureAwait(true);
                string urunMetni = cikti?.Metin;

                // Only the noise-filtered text is stored; the raw length is just logged. A
                // filtered result under 30 characters counts as unreadable.
                sonuc.UrunSayfasiMetni = GurultuyuAt(urunMetni);
                sonuc.SoruCevapMetni = cikti?.SoruCevapMetni;
                sonuc.SoruCevapSekmesiYok = cikti != null ? cikti.SoruCevapSekmesiYok : false;
                if (string.IsNullOrWhiteSpace(sonuc.UrunSayfasiMetni))
                {
                    sonuc.Mesaj = "Ürün sayfası okunamadı (tarayıcı da açamadı).";
                    log?.Invoke("[SAYFA] " + sonuc.Mesaj);
                    return sonuc;
                }
                log?.Invoke("[SAYFA] Ürün sayfası okundu (" + urunMetni.Length + " karakter; gürültü ayıklandıktan sonra " + sonuc.UrunSayfasiMetni.Length + ").");

                // The three branches tell apart Q&A text found, no tab on the page, and a tab that
                // was clicked or failed without yielding text.
                if (!string.IsNullOrWhiteSpace(sonuc.SoruCevapMetni))
                    log?.Invoke("[SAYFA] Soru & Cevap sekmesi okundu (" + sonuc.SoruCevapMetni.Length + " karakter) — bu cevaplar diğer satıcılara ait.");
                else if (sonuc.SoruCevapSekmesiYok)
                    log?.Invoke("[SAYFA] Bu ürüne henüz soru sorulmamış (sayfada Soru & Cevap sekmesi yok).");
                else
                    log?.Invoke("[SAYFA] Soru & Cevap sekmesi açıldı ama içerik alınamadı.");

                if (yorumlariDaAl)
                {
                    string yorumUrl = url.Split('?')[0].TrimEnd('/') + "/yorumlar";
                    SayfaCiktisi yorumCikti = await MetniAlAsync(yorumUrl, bekleSaniye, log, ct).ConfigureAwait(true);
                    string yorumMetni = yorumCikti?.Metin;
                    string yorumlar = YorumlariAyikla(yorumMetni);
                    if (!string.IsNullOrWhiteSpace(yorumlar))
                    {
                        sonuc.YorumSayfasiMetni = yorumlar;
                        log?.Invoke("[SAYFA] Müşteri yorumu alındı (" + yorumlar.Length + " karakter).");
                    }
                    else if (!string.IsNullOrWhiteSpace(yorumMetni))
                    {
                        // Non-empty raw text with nothing extracted is read as a page without
                        // reviews.
                        sonuc.YorumYok = true;
                        log?.Invoke("[SAYFA] Bu ürüne henüz yorum yazılmamış.");
                    }
                    else
                    {
                        log?.Invoke("[SAYFA] Yorum sayfası okunamadı.");
                    }
                }

                // Success depends only on the product page. Review and Q&A outcomes are reported
                // through their own fields.
                sonuc.Basarili = true;
                return sonuc;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other exception becomes a failure message instead of propagating.
                // Cancellation is rethrown just above, so callers can tell the two apart.
                sonuc.Mesaj = "Sayfa okunamadı: " + ex.Message;
                log?.Invoke("[SAYFA] " + sonuc.Mesaj);
                return sonuc;
            }
            finally { _kilit.Release(); }
        }

        /// <summary>
        /// Raw output of one navigation in MetniAlAsync, before OkuAsync filters it for the product
        /// result.
        /// </summary>
        private sealed class SayfaCiktisi
        {
            public string Metin;
            public string SoruCevapMetni;
            public bool SoruCevapSekmesiYok;
        }

        /// <summary>Metni "Soru & Cevap" olan kısa öğelerden sonuncusunu bulup tıklar;
        /// sonuç "TIKLANDI", "YOK" ya da "HATA" olur.</summary>
        private const string SoruCevapSekmesiBetigi = @"
(function () {
  try {
    var adaylar = Array.prototype.slice.call(document.querySelectorAll('a,button,div,span,li'));
    var hedefler = adaylar.filter(function (el) {
      var t = (el.innerText || '').replace(/\s+/g, ' ').trim();
      return t.length > 0 && t.length < 40 && /Soru\s*&\s*Cevap/i.test(t);
    });
    if (hedefler.length === 0) return 'YOK';
    var n = hedefler[hedefler.length - 1];
    n.scrollIntoView({ block: 'center' });
    n.click();
    return 'TIKLANDI';
  } catch (e) { return 'HATA'; }
})()";

        /// <summary>
        /// Opens one URL in a fresh off-screen form and browser, waits for navigation, scrolls to
        /// fill lazily loaded sections and returns the whole body text. With soruCevabiDaAl it also
        /// runs the tab script and reads the page again. It returns null when the control cannot
        /// start, the load times out or any other exception occurs, and rethrows only
        /// OperationCanceledException.
        /// </summary>
        private static async Task<SayfaCiktisi> MetniAlAsync(string url, int bekleSaniye, Action<string> log, CancellationToken ct, bool soruCevabiDaAl = false)
        {
            var cikti = new SayfaCiktisi();
            Form pencere = null;
            WebView2 tarayici = null;
            try
            {
                string surum = null;
                try
                {
                    // Used only for the log line. An exception here leaves surum null and the
                    // attempt continues.
                    surum = CoreWebView2Environment.GetAvailableBrowserVersionString();
                }
                catch { }
                log?.Invoke(string.IsNullOrWhiteSpace(surum) ? "[SAYFA] WebView2 sürümü sorgulanamadı; yine de deneniyor." : "[SAYFA] WebView2 sürümü: " + surum);

                // Manual start position is what lets Location take effect. The form at
                // -4000,-4000, with no border and no taskbar entry, is shown yet stays off the
                // visible desktop.
                pencere = new Form
                {
                    // Öğelerin görünür olması gerekiyor (gizliyken render olmayabiliyor) —
                    // görünmez alanda, ekranın dışında tutuluyor.
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-4000, -4000),
                    Size = new Size(1280, 1000),
                    ShowInTaskbar = false,
                    FormBorderStyle = FormBorderStyle.None,
                    MinimizeBox = false,
                    MaximizeBox = false
                };
                tarayici = new WebView2 { Dock = DockStyle.Fill };
                pencere.Controls.Add(tarayici);
                // Shown before initialization so the control sits in a visible window while the
                // page renders.
                pencere.Show();

                // Ortam, uygulamanın yerel veri klasöründeki kullanıcı verisiyle kuruluyor.
                CoreWebView2Environment ortam = null;
                try
                {
                    // Same user data folder that WebView2Ortami.AlAsync uses. Here, however, a new
                    // environment is created on every call instead of reusing that shared task.
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PazarApi", "WebView2");
                    System.IO.Directory.CreateDirectory(dir);
                    // The loader path has to be set before the first environment creation.
                    // YukleyiciyiAyarla does its work only on its first call.
                    WebView2Ortami.YukleyiciyiAyarla();
                    ortam = await CoreWebView2Environment.CreateAsync(null, dir).ConfigureAwait(true);
                }
                catch (Exception or)
                {
                    // On failure ortam stays null, and EnsureCoreWebView2Async(null) then uses the
                    // default environment.
                    if (log != null) log("[SAYFA] WebView2 ortamı kurulamadı: " + or.Message);
                }

                try
                {
                    await tarayici.EnsureCoreWebView2Async(ortam).ConfigureAwait(true);
                }
                catch (Exception wex)
                {
                    string ic = wex.InnerException != null ? wex.InnerException.Message : "";
                    log?.Invoke("[SAYFA] Tarayıcı başlatılamadı: " + wex.Message + (ic.Length > 0 ? " | " + ic : ""));
                    // A missing runtime is recognised from a specific inner error code or a
                    // message mentioning Runtime. Only then is installation guidance logged.
                    if (ic.IndexOf("0x80070002", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        wex.Message.IndexOf("Runtime", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log?.Invoke("[SAYFA] ÇÖZÜM: bu bilgisayara \"Microsoft Edge WebView2 Runtime\" kurun (developer.microsoft.com/microsoft-edge/webview2 — Evergreen Bootstrapper, ~2 MB). Ayrıca PazarApi klasöründe WebView2Loader.dll dosyasının bulunduğundan emin olun. Kurulmadan ürün sayfası ve müşteri yorumları okunamaz; diğer kaynaklar çalışmaya devam eder.");
                    }
                    // Null lets OkuAsync report the page as unreadable. The finally still disposes
                    // the form and browser.
                    return null;
                }

                // The handler detaches itself on its first run, so only one NavigationCompleted
                // per call settles the task.
                var yuklendi = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> bitti = null;
                bitti = (s, e) =>
                {
                    tarayici.NavigationCompleted -= bitti;
                    yuklendi.TrySetResult(e.IsSuccess);
                };
                tarayici.NavigationCompleted += bitti;
                // Subscribed before Navigate so a fast completion cannot be missed.
                tarayici.CoreWebView2.Navigate(url);

                var zamanAsimi = Task.Delay(TimeSpan.FromSeconds(bekleSaniye), ct);
                // Whichever task finishes first decides. On timeout the method returns null;
                // otherwise it continues regardless of the IsSuccess value stored in the task.
                if (await Task.WhenAny(yuklendi.Task, zamanAsimi).ConfigureAwait(true) == zamanAsimi)
                {
                    log?.Invoke("[SAYFA] Sayfa " + bekleSaniye + " sn içinde yüklenmedi.");
                    return null;
                }
                // Sonradan yüklenen bölümlerin dolması için sayfa sona kaydırılıyor.
                await Task.Delay(2500, ct).ConfigureAwait(true);
                // The fixed wait after load totals 2.5 + 2 + 1.5 = 6 seconds. A script error while
                // scrolling is ignored and the text is still read.
                try
                {
                    await tarayici.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight);").ConfigureAwait(true);
                    await Task.Delay(2000, ct).ConfigureAwait(true);
                    await tarayici.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight);").ConfigureAwait(true);
                    await Task.Delay(1500, ct).ConfigureAwait(true);
                }
                catch { }

                // innerText gives the rendered text with line breaks, which the line-based filters
                // depend on. ExecuteScriptAsync returns it JSON-encoded, so it goes through
                // MetniCoz.
                string mesaj = await tarayici.CoreWebView2.ExecuteScriptAsync("document.body.innerText").ConfigureAwait(true);
                cikti.Metin = MetniCoz(mesaj);

                if (soruCevabiDaAl)
                {
                    // Sekme tıklandıktan sonra belgenin tüm metni yeniden alınıp ayıklanıyor.
                    try
                    {
                        // The script result arrives as a JSON string such as "TIKLANDI" in quotes,
                        // and MetniCoz unquotes it before the ordinal comparisons.
                        var sekmeSonucu = await tarayici.CoreWebView2.ExecuteScriptAsync(SoruCevapSekmesiBetigi).ConfigureAwait(true);
                        string sekmeDurumu = MetniCoz(sekmeSonucu);
                        if (string.Equals(sekmeDurumu, "TIKLANDI", StringComparison.Ordinal))
                        {
                            // 3 s for the tab content, an 800-pixel scroll, then 1.5 s more. The
                            // whole body is read again, so SoruCevaplariAyikla must cut out the
                            // Q&A part itself.
                            await Task.Delay(3000, ct).ConfigureAwait(true);
                            await tarayici.CoreWebView2.ExecuteScriptAsync("window.scrollBy(0, 800);").ConfigureAwait(true);
                            await Task.Delay(1500, ct).ConfigureAwait(true);
                            string tumMesaj = await tarayici.CoreWebView2.ExecuteScriptAsync("document.body.innerText").ConfigureAwait(true);
                            cikti.SoruCevapMetni = SoruCevaplariAyikla(MetniCoz(tumMesaj));
                        }
                        else if (string.Equals(sekmeDurumu, "YOK", StringComparison.Ordinal))
                        {
                            // A HATA result leaves both fields at their defaults, which OkuAsync
                            // reports as a tab opened without content.
                            cikti.SoruCevapSekmesiYok = true;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* sekme yoksa eldeki ürün sayfası metninin kendisi yeterli */ }
                }

                return cikti;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log?.Invoke("[SAYFA] Tarayıcı hatası: " + ex.Message);
                return null;
            }
            finally
            {
                // Disposal errors are swallowed so cleanup cannot replace the result. The browser
                // is disposed before its host form.
                try { tarayici?.Dispose(); } catch { }
                try { if (pencere != null) { pencere.Hide(); pencere.Dispose(); } } catch { }
            }
        }

        /// <summary>ExecuteScriptAsync sonucu, çift tırnak işaretli bir JSON dizesi döndürür.</summary>
        private static string MetniCoz(string jsonMetin)
        {
            // The literal null is what ExecuteScriptAsync returns for a null or undefined script
            // value.
            if (string.IsNullOrWhiteSpace(jsonMetin) || jsonMetin == "null") return null;
            string metin = jsonMetin;
            // If the payload is not valid JSON, the fallback strips quotes and undoes only the \n,
            // \" and \\ escapes.
            try { metin = JsonConvert.DeserializeObject<string>(jsonMetin); }
            catch { metin = metin.Trim('"').Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\"); }
            if (string.IsNullOrWhiteSpace(metin)) return null;
            // Runs of spaces and tabs become one space, and three or more line breaks become one
            // blank line: "a  \t b\n\n\n\nc" becomes "a b\n\nc".
            metin = Regex.Replace(metin, @"[ \t]+", " ");
            metin = Regex.Replace(metin, @"(\r?\n){3,}", "\n\n");
            return metin.Trim();
        }

        /// <summary>
        /// Sayfa metnindeki başlık/çerez/menü gürültüsünü ayıklar.
        /// </summary>
        public static string GurultuyuAt(string metin)
        {
            // Null for blank input, and also at the end when fewer than 30 characters survive.
            if (string.IsNullOrWhiteSpace(metin)) return null;

            // Asıl içeriğin başladığı noktadan kes (menü/logo dolgusunu atla).
            string[] baslangiclar = { "Öne Çıkan Özellikler", "Ürün Bilgileri", "Ürün Özellikleri", "Ürün Açıklaması" };
            // Markers are tried in list order and the first one found wins, not the one earliest
            // in the text. If both Ürün Bilgileri and Öne Çıkan Özellikler occur, the cut is at
            // Öne Çıkan Özellikler even when it comes later. With no marker the whole text is
            // kept.
            foreach (var b in baslangiclar)
            {
                int i = metin.IndexOf(b, StringComparison.OrdinalIgnoreCase);
                if (i >= 0) { metin = metin.Substring(i); break; }
            }

            // Ardından gelen menü/öneri/çerez bloklarından önceye gel.
            string[] bitisler =
            {
                "Popüler Marka ve Mağazalar", "Popüler Sayfalar", "Popüler Aramalar",
                "Orijinallik Takip Sistemi", "Benzer Ürünler", "Bunlar da İlginizi Çekebilir",
                "ÜRÜNÜN DİĞER SATICILARI", "Biz Kimiz", "Çerez Tercihleri",
                "Sıkça Sorulan Sorular", "Trendyol Blog"
            };
            // Each end marker's first occurrence cuts the already-shortened text when it lies
            // beyond index 100. A first occurrence at or before index 100 skips that marker
            // entirely.
            foreach (var b in bitisler)
            {
                int i = metin.IndexOf(b, StringComparison.OrdinalIgnoreCase);
                if (i > 100) metin = metin.Substring(0, i);
            }

            // Satır satır ayıkla (karşılaştırma sadeleştirilmiş metinle yapılıyor).
            string[] gurultu =
            {
                "sepete ekle", "sepete eklendi", "simdi al", "kargo bedava", "bedava",
                "takip et kazan", "magazaya git", "saticiya soru sor", "tumunu gor",
                "konum sec", "adresini sec", "odeme secenekleri", "taksit firsati",
                "sepette uygulanacak", "trendyol plus", "kupon firsati", "detaylari gor",
                "daha fazla", "hizli teslimat", "tukeniyor", "gorsel asistan",
                "yorum yayinlama kriterleri", "onerilen siralama", "bu saticidan alanlar",
                "kampanya fiyatindan satilmak uzere", "bir urun, birden fazla satici",
                "incelemis oldugunuz urunun satis fiyatini"
            };

            var satirlar = new List<string>();
            foreach (var ham in metin.Split('\n'))
            {
                string s = ham.Trim();
                // Lines of one or two characters are dropped outright.
                if (s.Length <= 2) continue;

                // Comparison uses the simplified form so the ASCII phrases match Turkish text:
                // "Sepete Ekle" becomes "sepete ekle" and the line is dropped.
                string anahtar = Sadelestir(s);
                bool at = false;
                foreach (var g in gurultu)
                    if (anahtar.Contains(g)) { at = true; break; }

                // Tek başına fiyat satırı ("564,63 TL").
                if (!at && Regex.IsMatch(s, @"^[0-9.,]+\s*(TL|₺)$", RegexOptions.IgnoreCase))
                    at = true;
                // Tek başına puan/sayfa numarası ("(392)" ya da "4.8").
                if (!at && Regex.IsMatch(s, @"^\(?[0-9]+([.,][0-9]+)?\)?$"))
                    at = true;

                if (!at) satirlar.Add(s);
            }

            // Ardışık yineleri sil.
            var tekil = new List<string>();
            string onceki = null;
            foreach (var s in satirlar)
            {
                // Only neighbouring repeats collapse, ignoring case: A, a, B, A keeps A, B, A.
                if (!string.Equals(s, onceki, StringComparison.OrdinalIgnoreCase))
                    tekil.Add(s);
                onceki = s;
            }

            string sonuc = string.Join("\n", tekil).Trim();
            if (sonuc.Length < 30) return null;
            return sonuc;
        }

        private static string Sadelestir(string s)
        {
            // Returns an empty string for null or empty input, so callers can use Contains without
            // a null check.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('İ', 'i').Replace('I', 'i')
                    .ToLowerInvariant()
                    .Replace("ı", "i").Replace("ğ", "g").Replace("ü", "u")
                    .Replace("ş", "s").Replace("ö", "o").Replace("ç", "c")
                    .Replace("̇", ""); // birleşik karakterleri temizle
        }

        /// <summary>
        /// Soru &amp; Cevap sekmesi metninden yalnız gerçek soru/cevap satırlarını ayıklar;
        /// menü, fiyat, puan ve düğme satırlarını atar.
        /// </summary>
        public static string SoruCevaplariAyikla(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;

            // Asıl içerik "Soru & Cevap" başlığından sonra başlıyor; öncesindeki tüm menü/reklam dolgusu atlanıyor.
            int baslik = metin.IndexOf("Soru & Cevap", StringComparison.OrdinalIgnoreCase);
            // Text before the first heading is discarded. If neither spelling appears there is
            // nothing to extract and null is returned.
            if (baslik < 0) baslik = metin.IndexOf("Soru ve Cevap", StringComparison.OrdinalIgnoreCase);
            if (baslik < 0) return null;
            metin = metin.Substring(baslik);

            // Sekmenin sayfa altı keşif/blog bölümlerine taşan kısmını kes.
            string[] bitis =
            {
                "TÜM SORULARI GÖSTER", "Geri Bildirim Ver", "Popüler Ürünler",
                "Ürün Açıklaması", "Ürün Özellikleri", "Ürün Bilgileri",
                "Popüler Marka ve Mağazalar", "Benzer Ürünler",
                "Bunlar da İlginizi Çekebilir", "Biz Kimiz", "Çerez Tercihleri"
            };
            // Same cutting scheme as GurultuyuAt, but a marker is honoured only beyond index 60.
            foreach (var b in bitis)
            {
                int i = metin.IndexOf(b, StringComparison.OrdinalIgnoreCase);
                if (i > 60) metin = metin.Substring(0, i);
            }

            string[] gurultu =
            {
                "soru & cevap", "soru ve cevap", "saticiya soru sor", "soru sor",
                "daha fazla goster", "tumunu gor", "tum sorulari goster",
                "geri bildirim ver", "sirala", "filtrele", "yararli buldum",
                "sikayet et", "yanitla", "yukleniyor", "en cok satilan", "sepette",
                "son 10 gunun en dusuk fiyati" // soru & cevap kartına düşebilen geçmiş fiyat segmenti
            };

            var satirlar = new List<string>();
            foreach (var ham in metin.Split('\n'))
            {
                string s = ham.Trim();
                if (s.Length <= 2) continue;
                string a = Sadelestir(s);

                // A noise phrase drops a line when it equals the whole simplified line, or when it
                // appears in a line under 30 characters. A long answer that merely contains "soru
                // sor" is kept.
                bool at = false;
                // Tam eşleşme ya da kısa satırda geçen gürültü.
                foreach (var g in gurultu)
                    if (a == g || (a.Length < 30 && a.Contains(g))) { at = true; break; }

                // Unlike GurultuyuAt, any line containing a number followed by TL or ₺ is dropped,
                // not just a bare price line, so a question quoting a price is dropped as well.
                if (!at && Regex.IsMatch(s, @"\d\s*(TL|₺)", RegexOptions.IgnoreCase)) at = true;
                if (!at && Regex.IsMatch(s, @"^\(?[0-9]+([.,][0-9]+)?\)?$")) at = true;
                if (!at && s.StartsWith("*")) at = true;
                // Tested on the simplified text, so "2 gün içinde cevaplandı" matches as "2 gun
                // icinde cevaplandi".
                if (!at && Regex.IsMatch(a, @"^[0-9]+ (dakika|saat|gun) icinde cevapland")) at = true;
                if (!at)
                {
                    // Satıcı adını taşıyan cevap başlığı tek biçime getiriliyor.
                    var mSatici = Regex.Match(s, @"^(.+?)\s+satıcısının cevabı$", RegexOptions.IgnoreCase);
                    // "ABC Mağazası satıcısının cevabı" becomes "Satıcı cevabı:", so seller names
                    // do not reach the output.
                    if (mSatici.Success)
                        satirlar.Add("Satıcı cevabı:");
                    else
                        satirlar.Add(s);
                }
            }

            string sonuc = string.Join("\n", satirlar).Trim();
            // Below 20 characters nothing useful is left and null is returned.
            if (sonuc.Length < 20) return null;
            return sonuc;
        }

        /// <summary>
        /// "Ürün Değerlendirmeleri" sayfasından yorum metnini çıkarır; sayfada
        /// "Henüz Yorum Yazılmamış" yazıyorsa null döner.
        /// </summary>
        public static string YorumlariAyikla(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            // On this notice the method returns null, and OkuAsync then sees non-empty raw text
            // and sets YorumYok.
            if (metin.IndexOf("Henüz Yorum Yazılmamış", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            int kes = metin.IndexOf("Ürün Değerlendirmeleri", StringComparison.OrdinalIgnoreCase);
            // The cut happens only when the heading is found after position 0. The remainder then
            // passes through GurultuyuAt, including its product-page start and end markers and
            // line filters.
            if (kes > 0) metin = metin.Substring(kes + "Ürün Değerlendirmeleri".Length);
            return GurultuyuAt(metin);
        }

        /// <summary>
        /// Sayfa metnini modele uygun boyuta indirger: sorunun terimlerini içeren satırlar önce,
        /// geri kalanı izin verilen sınıra kadar.
        /// </summary>
        public static string ModeleUygunKisalt(string metin, string soru, int enFazla = 4000)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            // Text already within enFazla characters is returned unchanged.
            if (metin.Length <= enFazla) return metin;

            var terimler = new List<string>();
            // Terms are question words of four or more letters: "Bu ürün su geçirmez mi?" yields
            // "ürün" and "geçirmez".
            foreach (var p in Regex.Split((soru ?? "").ToLowerInvariant(), @"[^\wçğıöşü]+"))
                if (p.Length >= 4) terimler.Add(p);

            var ilgili = new List<string>();
            var kalan = new List<string>();
            // Matching is by substring on lowercased lines, so "ürün" also matches "ürünün".
            foreach (var satir in metin.Split('\n'))
            {
                string k = satir.ToLowerInvariant();
                bool ic = false;
                foreach (var t in terimler)
                    if (k.Contains(t)) { ic = true; break; }
                if (ic) ilgili.Add(satir); else kalan.Add(satir);
            }

            var sb = new System.Text.StringBuilder();
            foreach (var s in ilgili)
            {
                // Each group stops at its first line that would pass the limit, even if later
                // lines would fit. Relevant lines keep their order and come before all others.
                if (sb.Length + s.Length > enFazla) break;
                sb.AppendLine(s);
            }
            foreach (var s in kalan)
            {
                if (sb.Length + s.Length > enFazla) break;
                sb.AppendLine(s);
            }
            return sb.ToString().Trim();
        }
    }
}
