/*
 * Runs one background loop on the owner form's UI thread. On each pass it takes the active sources
 * in rotating order, picks the first one whose courtesy wait has passed and that has a product
 * link due, and opens that link in a hidden browser. It then runs the injected extractor script
 * and writes the parsed stock and price to the catalog. A shared per-source "next allowed" time
 * spaces out requests; 429/503 replies, a missing exchange rate and robot checks push that time
 * further out. Data access runs on thread-pool tasks, while browser work and state changes resume
 * on the UI context through ConfigureAwait(true).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
/// <summary>
/// Web kaynaklarını tarayan arka plan botu. Ürün sayfasının etiket verisinden
/// (schema.org / OpenGraph / microdata) ve site başına kaydedilen CSS seçicilerden
/// stok, fiyat ve ürün bilgisini okuyup kataloğa yazar.
/// </summary>
    internal static class WebBotMotoru
    {
        /// <summary>
        /// The owner form; its BeginInvoke gives the loop its UI thread, and its closing ends the
        /// loop and closes the browser.
        /// </summary>
        private static Form _sahip;
        /// <summary>
        /// Cached hidden browser shared by every scan; TarayiciAsync creates it lazily and
        /// TarayiciyiKapat sets it back to null.
        /// </summary>
        private static WebBotTarayici _tarayici;

        /// <summary>
        /// Time of the last finished scan; the loop closes the browser once this is more than 3
        /// minutes old.
        /// </summary>
        private static DateTime _sonIs = DateTime.Now;
        /// <summary>
        /// Pages handed out by the current browser instance; reset to 0 whenever the instance is
        /// closed.
        /// </summary>
        private static int _tarayiciSayfa;
        /// <summary>
        /// Set by the first Baslat call that has a form, so later calls do nothing.
        /// </summary>
        private static bool _basladi;
        /// <summary>
        /// Set once the loop is queued, so DonguyuBaslat can never start a second loop.
        /// </summary>
        private static bool _donguBasladi;
        /// <summary>
        /// Set when the owner form closes; the loop and its error handler stop when they see it.
        /// </summary>
        private static bool _kapaniyor;

        /// <summary>
        /// Returns a copy taken under the log lock, so callers can enumerate it while Yaz keeps
        /// adding lines.
        /// </summary>
        public static string[] Gunluk()
        {
            lock (_gunluk)
            {
                return _gunluk.ToArray();
            }
        }

        /// <summary>
        /// Source name (case-insensitive) to the earliest time the next request to that source may
        /// start; a missing entry means "allowed now". Every read and write takes this lock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _sonrakiIzin = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rolling log of timestamped lines, trimmed by Yaz to the newest 500.
        /// </summary>
        private static readonly List<string> _gunluk = new List<string>();
        /// <summary>
        /// Wake signal for BekleAsync; completing it cuts the current wait short, and a used signal
        /// is swapped for a fresh one.
        /// </summary>
        private static TaskCompletionSource<bool> _uyandir = new TaskCompletionSource<bool>();
        /// <summary>
        /// Cancelled when the form closes; navigation, courtesy waits and retry delays all observe
        /// its token.
        /// </summary>
        private static readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Rotation offset, raised once per pass. With 3 sources and _sira = 4, the pass starts at
        /// index 4 % 3 = 1, so no source always goes first.
        /// </summary>
        private static int _sira;
        /// <summary>
        /// Raised after each log line and each status change; exceptions thrown by handlers are
        /// swallowed.
        /// </summary>
        public static event Action Degisti;
        /// <summary>
        /// Current status line shown to the user; empty when there are no active sources.
        /// </summary>
        public static string SuAn { get; private set; } = "";

        /// <summary>
        /// Only the first call with a non-null form takes effect. It hooks shutdown and schedules
        /// the loop through a one-shot WinForms timer, so the loop starts on the UI thread after 90
        /// seconds unless Uyandir starts it sooner.
        /// </summary>
        public static void Baslat(Form sahip)
        {
            if (_basladi || sahip == null)
            {
                return;
            }
            _basladi = true;
            _sahip = sahip;
            _sahip.FormClosed += delegate
            {
                // The flag is set before cancelling, so the catch blocks in the loop treat the
                // resulting errors as shutdown rather than as bot errors.
                _kapaniyor = true;
                try
                {
                    _cts.Cancel();
                }
                catch
                {
                }
                TarayiciyiKapat();
            };
            System.Windows.Forms.Timer ilk = new System.Windows.Forms.Timer();
            ilk.Interval = 90000; // ~1.5 dk sonra
            ilk.Tick += delegate
            {
                // The timer stops and disposes itself inside its own tick, so it fires exactly
                // once.
                ilk.Stop();
                ilk.Dispose();
                DonguyuBaslat();
            };
            ilk.Start();
        }

/// <summary>Kaynak/link kaydında bot hemen kontrol etsin, beklemesin.</summary>
        public static void Uyandir()
        {
            // Starts the loop if it is not running yet. TrySetResult ignores a signal that is
            // already completed, so repeated calls collapse into a single wake.
            DonguyuBaslat();
            _uyandir.TrySetResult(true);
        }

/// <summary>Kaynak menüsünden "Şimdi liste tara": o kaynağın nezaket beklemesi geçerli sayılmaz.</summary>
        public static async Task HemenTaraAsync(string kaynakAdi)
        {
            // The list request is stored off the UI thread. Removing the source's permission entry
            // afterwards makes it eligible on the very next pass.
            await Task.Run(delegate
            {
                WebBotVeri.ListeIste(kaynakAdi);
            }).ConfigureAwait(true);
            lock (_sonrakiIzin)
            {
                _sonrakiIzin.Remove(kaynakAdi);
            }
            Uyandir();
        }

        public static bool Calisiyor
        {
            get
            {
                // True once the loop has been queued and the form has not started closing.
                return _donguBasladi && !_kapaniyor;
            }
        }

        private static void DonguyuBaslat()
        {
            // Returns without effect before Baslat, after the form is disposed, or when the loop
            // is already queued.
            if (_donguBasladi || _sahip == null || _sahip.IsDisposed)
            {
                return;
            }
            _donguBasladi = true;
            // The async delegate is queued on the form's thread and nothing awaits it, so the loop
            // runs as a fire-and-forget task on the UI context.
            _sahip.BeginInvoke(new Action(async delegate
            {
                await DonguAsync();
            }));
        }

        /// <summary>
        /// Appends a line stamped with the invariant HH:mm:ss time, then notifies listeners.
        /// </summary>
        private static void Yaz(string metin)
        {
            lock (_gunluk)
            {
                _gunluk.Add(DateTime.Now.ToString("HH:mm:ss", Inv) + "  " + metin);
                if (_gunluk.Count > 500)
                {
                    // Keeps only the newest 500 lines; adding the 501st removes exactly one from
                    // the front.
                    _gunluk.RemoveRange(0, _gunluk.Count - 500);
                }
            }
            try
            {
                // The handler is copied to a local so that an unsubscribe between the null check
                // and the call cannot null it out. Swallowing handler exceptions keeps logging
                // from breaking the loop.
                var _degisti = Degisti; if (_degisti != null) _degisti();
            }
            catch
            {
            }
        }

        private static void Durum(string metin)
        {
            // Updates the status without adding a log line.
            SuAn = metin;
            try
            {
                var _degisti = Degisti; if (_degisti != null) _degisti();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposal errors are ignored. The reference and the page counter are cleared so the next
        /// TarayiciAsync builds a fresh instance.
        /// </summary>
        private static void TarayiciyiKapat()
        {
            if (_tarayici == null)
            {
                return;
            }
            try
            {
                _tarayici.Dispose();
            }
            catch
            {
            }
            _tarayici = null;
            _tarayiciSayfa = 0;
        }

        /// <summary>
        /// Returns the shared browser and counts each page it serves. The count check runs before
        /// the increment, so one instance serves 251 pages and the 252nd request gets a new one.
        /// </summary>
        private static async Task<WebBotTarayici> TarayiciAsync()
        {
            if (_tarayici != null && _tarayiciSayfa > 250)
            {
                // Uzun süre açık duran WebView2 zamanla şişiyor; arada bir tertemiz bir tane kurulsun
                TarayiciyiKapat();
            }
            if (_tarayici == null)
            {
                WebBotTarayici yeni = WebBotTarayici.Gizli();
                try
                {
                    // If preparation fails, the half-made instance is disposed and the error
                    // rethrown, so a broken browser is never cached. The loop's catch logs the
                    // error and waits 30 s.
                    await yeni.HazirlaAsync(true).ConfigureAwait(true);
                }
                catch
                {
                    yeni.Dispose();
                    throw;
                }
                _tarayici = yeni;
            }
            _tarayiciSayfa++;
            return _tarayici;
        }

        /// <summary>
        /// Waits until the given time passes or a wake arrives, whichever comes first.
        /// </summary>
        private static async Task BekleAsync(TimeSpan sure)
        {
            TaskCompletionSource<bool> uyandir = _uyandir;
            // A signal that was completed before this wait began is discarded and replaced, so
            // only a wake that arrives during the wait cuts it short.
            if (uyandir.Task.IsCompleted)
            {
                uyandir = (_uyandir = new TaskCompletionSource<bool>());
            }
            // A negative span, for example when the nearest permission time has already passed,
            // becomes a zero wait.
            if (sure < TimeSpan.Zero)
            {
                sure = TimeSpan.Zero;
            }
            await Task.WhenAny(uyandir.Task, Task.Delay(sure)).ConfigureAwait(true);
            // A consumed wake is replaced right away, so the next wait does not return at once.
            if (uyandir.Task.IsCompleted)
            {
                _uyandir = new TaskCompletionSource<bool>();
            }
        }

        /// <summary>
        /// The main loop. Each pass scans at most one product; when nothing is due, it sleeps until
        /// the nearest permission time, at most 60 seconds ahead.
        /// </summary>
        private static async Task DonguAsync()
        {
            Yaz("Web ürün botu çalışıyor.");
            while (!_kapaniyor && _sahip != null && !_sahip.IsDisposed)
            {
                try
                {
                    // Active sources are read again on every pass, so newly added or disabled
                    // sources take effect without a restart.
                    List<WebBotAyar> kaynaklar = await Task.Run(new Func<List<WebBotAyar>>(delegate
                    {
                        return WebBotVeri.AktifKaynaklar();
                    })).ConfigureAwait(true);
                    bool isYapildi = false;
                    bool beklemede = false;
                    // Caps the idle wait at 60 s; sources still in their courtesy wait pull this
                    // down to their earliest permission time.
                    DateTime enYakin = DateTime.Now.AddSeconds(60);
                    if (kaynaklar.Count > 0)
                    {
                        _sira++;
                        int i = 0;
                        // The inner loop ends after the first source that produced a due link and
                        // was scanned.
                        while (i < kaynaklar.Count && !isYapildi)
                        {
                            WebBotAyar kaynak = kaynaklar[(i + _sira) % kaynaklar.Count];
                            DateTime izin;
                            lock (_sonrakiIzin)
                            {
                                if (!_sonrakiIzin.TryGetValue(kaynak.KaynakAdi, out izin))
                                {
                                    izin = DateTime.MinValue;
                                }
                            }
                            // The source is still in its courtesy wait: remember the earliest such
                            // time, and set beklemede so the idle status message below does not
                            // overwrite the current status.
                            if (izin > DateTime.Now)
                            {
                                if (izin < enYakin)
                                {
                                    enYakin = izin;
                                }
                                beklemede = true;
                            }
                            else
                            {
                                WebBotLink link = await Task.Run(new Func<WebBotLink>(delegate
                                {
                                    // Asks for the source's next link that is due under its rescan
                                    // interval in hours; null means nothing is due for this
                                    // source.
                                    return WebBotVeri.SiradakiLink(kaynak.KaynakAdi, kaynak.TaramaAraligiSaat);
                                })).ConfigureAwait(true);
                                if (link != null)
                                {
                                    await UrunTaraAsync(kaynak, link).ConfigureAwait(true);
                                    isYapildi = true;
                                }
                            }
                            i++;
                        }
                    }
                    // After a scan, the next pass begins after a 100 ms pause. The permission map
                    // still spaces out requests to the same source.
                    if (isYapildi)
                    {
                        _sonIs = DateTime.Now;
                        await Task.Delay(100).ConfigureAwait(true);
                        continue;
                    }
                    // Frees the browser after 3 minutes without a scan; TarayiciAsync creates a
                    // new one when work returns.
                    if (_tarayici != null && DateTime.Now - _sonIs > TimeSpan.FromMinutes(3))
                    {
                        // Boşta duran WebView hafızada yer kaplamasın
                        TarayiciyiKapat();
                    }
                    if (!beklemede)
                    {
                        Durum(kaynaklar.Count == 0 ? "" : "Bekliyor — şu an taranacak ürün yok, zamanı gelince yeniden taranacak.");
                    }
                    // Example: if the nearest permission time is 20 s away, the loop sleeps 20 s
                    // unless Uyandir fires first.
                    await BekleAsync(enYakin - DateTime.Now).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors during shutdown also end the loop. Otherwise the error is
                    // logged, the browser is dropped because it may be in a bad state, and the
                    // loop pauses 30 s.
                    if (_kapaniyor)
                    {
                        break;
                    }
                    Yaz("Bot hatası: " + ex.Message);
                    TarayiciyiKapat();
                    await BekleAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(true);
                }
            }
            // The browser is always released when the loop exits.
            TarayiciyiKapat();
        }

        /// <summary>
        /// Waits out whatever remains of the source's courtesy time; it does not wait when the time
        /// has passed or no entry exists.
        /// </summary>
        private static async Task NezaketBekleAsync(WebBotAyar k)
        {
            DateTime izin;
            lock (_sonrakiIzin)
            {
                if (!_sonrakiIzin.TryGetValue(k.KaynakAdi, out izin))
                {
                    izin = DateTime.MinValue;
                }
            }
            TimeSpan kalan = izin - DateTime.Now;
            if (kalan > TimeSpan.Zero)
            {
                // Uses the shutdown token, so closing the form ends the wait with
                // OperationCanceledException.
                await Task.Delay(kalan, _cts.Token).ConfigureAwait(true);
            }
        }

// Site 429/503 ile yavaşlamamızı isterse kaynağa 10 dk ara verilir
        private static void IzinVer(WebBotAyar k, WebBotGezinme g)
        {
            // Base gap between requests is the source's setting with a minimum of 2 s: 0 gives 2
            // s, 5 gives 5 s.
            TimeSpan sure = TimeSpan.FromSeconds(Math.Max(2, k.BeklemeSaniye));
            if (g != null)
            {
                if (g.HttpKodu == 429 || g.HttpKodu == 503)
                {
                    sure = TimeSpan.FromMinutes(10);
                    Yaz(k.KaynakAdi + ": site yavaşlamamızı istedi (" + g.HttpKodu.ToString() + "); 10 dk ara veriliyor.");
                }
            }
            lock (_sonrakiIzin)
            {
                // Overwrites any earlier entry. This runs right after navigation, so even a failed
                // page spaces out the next request.
                _sonrakiIzin[k.KaynakAdi] = DateTime.Now + sure;
            }
        }

        /// <summary>
        /// Forces a longer pause for the source. Callers use it after IzinVer so the longer time
        /// replaces the normal gap (15 min when no rate is available, 30 min after a robot check).
        /// </summary>
        private static void UzunAra(WebBotAyar k, TimeSpan sure)
        {
            lock (_sonrakiIzin)
            {
                _sonrakiIzin[k.KaynakAdi] = DateTime.Now + sure;
            }
        }

        /// <summary>
        /// Scans one link: courtesy wait, navigation, repeated extraction, then one of two
        /// outcomes. Either an error status is stored on the link with the catalog untouched, or
        /// the converted price and the stock are written through UrunYaz.
        /// </summary>
        private static async Task UrunTaraAsync(WebBotAyar k, WebBotLink link)
        {
            Durum(k.KaynakAdi + ": " + link.Link);
            await NezaketBekleAsync(k).ConfigureAwait(true);
            WebBotTarayici tarayici = await TarayiciAsync().ConfigureAwait(true);
            // The shutdown token is passed so closing the form aborts the navigation.
            WebBotGezinme gezinme = await tarayici.GitAsync(link.Link, 45, _cts.Token).ConfigureAwait(true);
            IzinVer(k, gezinme);
            // Only a hard failure stops here. A timeout still goes on to read whatever the page
            // has shown so far.
            if (!gezinme.Basarili && !gezinme.ZamanAsimi)
            {
                string hataMesaji = gezinme.Hata + " Stok/fiyat değiştirilmedi.";
                await Task.Run(delegate
                {
                    WebBotVeri.LinkHata(link.Id, "Açılamadı", hataMesaji);
                }).ConfigureAwait(true);
                Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | açılamadı: " + gezinme.Hata);
                return;
            }
            // The source's saved selectors are embedded as a script literal. The injected call
            // yields null when the page has no extractor object, and null is treated like a failed
            // read.
            string secJs = WebBotTarayici.Js(k.SeciciJson());
            WebBotSayfaVerisi veri = null;

// Bulunamayan alanlar için bekleyip yeniden okunuyor (en çok 4 deneme); sağlıklı ürün 1 turda çıkıyor.
            int deneme = 0;
            while (deneme < 4)
            {
                await Task.Delay((deneme == 0) ? 1200 : 2000, _cts.Token).ConfigureAwait(true);
                string json;
                try
                {
                    // Script errors count as a failed read, so one bad evaluation uses up one try
                    // instead of ending the scan.
                    json = await tarayici.CalistirAsync("window.__pzb ? __pzb.cikar(" + secJs + ") : null").ConfigureAwait(true);
                }
                catch
                {
                    json = null;
                }
                veri = Cozumle(json);
                if (veri == null)
                {
                    deneme++;
                }
                else if (veri.Liste)
                {
                    break;
                }
                else if (veri.Ad.Length == 0)
                {
                    deneme++;
                }
                else if (veri.Fiyat.HasValue)
                {
                    break;
                }
                else
                {
                    bool? stokVar = veri.StoktaVar;
                    bool isFalse = false;
                    if (stokVar.GetValueOrDefault() == isFalse & stokVar.HasValue)
                    {
                        break;
                    }
                    deneme++;
                }
            }
            // veri is null only when the last try failed to parse. Otherwise the last parsed
            // result is used even if it lacks a price.
            if (veri == null)
            {
                await Task.Run(delegate
                {
                    WebBotVeri.LinkHata(link.Id, "Açılamadı", "Sayfa okunamadı. Stok/fiyat değiştirilmedi.");
                }).ConfigureAwait(true);
                Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | sayfa okunamadı");
                return;
            }
            string fiyatKaynakVeri;

// Liste sezgisi yanılabilir: ürün adı varsa ve fiyat sayfa dışı bir kaynaktan geldiyse ürün sayfası sayılır.
            if (veri.Liste && veri.Kaynak.TryGetValue("fiyat", out fiyatKaynakVeri) && fiyatKaynakVeri != "sayfa" && veri.Ad.Length > 0)
            {
                veri.Liste = false;
            }
            if (veri.Liste)
            {
                await Task.Run(delegate
                {
                    WebBotVeri.LinkHata(link.Id, "Açılamadı", "Ürün sayfası yerine ürün listesi açıldı (ürün sitede kaldırılmış olabilir). Stok/fiyat değiştirilmedi.");
                }).ConfigureAwait(true);
                Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | ürün sayfası yerine liste açıldı; stok/fiyat değiştirilmedi");
                return;
            }
            // Cozumle only yields prices above zero or null, so a price paired with a null result
            // here means the exchange rate could not be obtained.
            decimal? tl = await TlFiyatAsync(k, veri.Fiyat).ConfigureAwait(true);
            if (veri.Fiyat.HasValue && !tl.HasValue)
            {
                string mesaj = k.ParaBirimi + " kuru alınamadı. Stok/fiyat değiştirilmedi.";
                await Task.Run(delegate
                {
                    WebBotVeri.LinkHata(link.Id, "Kur yok", mesaj);
                }).ConfigureAwait(true);
                Yaz(k.KaynakAdi + ": " + mesaj + " 15 dk sonra yeniden denenecek.");
                UzunAra(k, TimeSpan.FromMinutes(15));
                return;
            }
            // A zero or missing converted price counts as no price.
            bool fiyatVar = tl.HasValue && tl.Value > 0m;
            if (!fiyatVar)
            {
                bool? stokVarHatta = veri.StoktaVar;
                bool isFalseHatta = false;
                // Without a price, the scan goes on only when the product is explicitly out of
                // stock; it then writes stock 0 with no price. Otherwise the error status is
                // chosen by precedence: robot check, then not directly on sale, then price
                // missing.
                if (!(stokVarHatta.GetValueOrDefault() == isFalseHatta & stokVarHatta.HasValue))
                {
                    bool engelMi = veri.Engel;
                    string mesaj = engelMi ? "Site robot kontrolü gösterdi. Stok/fiyat değiştirilmedi." : (veri.SatistaDegil ? ("Sitede şu an doğrudan satışta değil (yalnız \"satın alma seçenekleri\")" + ((veri.BaslayanFiyat.Length > 0) ? ("; diğer satıcılarda " + veri.BaslayanFiyat + " TL'den başlıyor") : "") + ". Stok/fiyat değiştirilmedi.") : "Fiyat bulunamadı. Stok/fiyat değiştirilmedi.");
                    string durum = engelMi ? "Engel" : (veri.SatistaDegil ? "Satışta değil" : "Eksik");
                    await Task.Run(delegate
                    {
                        WebBotVeri.LinkHata(link.Id, durum, mesaj);
                    }).ConfigureAwait(true);
                    Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | " + mesaj);
                    if (engelMi)
                    {
                        UzunAra(k, TimeSpan.FromMinutes(30));
                    }
                    return;
                }
            }
            int? stok = StokBelirle(k, veri);
            WebBotVeri.YazmaSonucu sonuc = await Task.Run(delegate
            {
                // When there is no usable price, null is passed so only the stock changes.
                return WebBotVeri.UrunYaz(k, link, veri, (fiyatVar ? tl : null), stok);
            }).ConfigureAwait(true);
            Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | " + sonuc.Durum + ": " + sonuc.Mesaj);
        }

// Stok sayısı yoksa ve ürün tükenmiş görünmüyorsa ayardaki varsayılan adet atanır; tükendiyse 0 yazılır.

        private static int StokBelirle(WebBotAyar k, WebBotSayfaVerisi v)
        {
            bool? stokVar;
            bool isFalse;
            if (!v.StokSayi.HasValue)
            {
                stokVar = v.StoktaVar;
                isFalse = false;
                if (!(stokVar.GetValueOrDefault() == isFalse & stokVar.HasValue))
                {
                    v.StokKaynagi = "sayı bulunamadı, ayardaki " + k.VarsayilanStok.ToString();
                }
            }
            stokVar = v.StoktaVar;
            isFalse = false;
            if (!(stokVar.GetValueOrDefault() == isFalse & stokVar.HasValue))
            {
                int? sayi = v.StokSayi;
                return sayi ?? k.VarsayilanStok;
            }
            return 0;
        }

/// <summary>Botun atladığını tarayıcı üzerinden elle eklerken botun kendi dönüşüm zinciriyle yazar.</summary>
        public static async Task<WebBotVeri.YazmaSonucu> UrunEkleAsync(WebBotAyar k, string adres, WebBotSayfaVerisi v)
        {
            if (v == null || v.Ad.Length == 0 || !v.Fiyat.HasValue || v.Fiyat.Value <= 0m)
            {
                return new WebBotVeri.YazmaSonucu{Durum = "Eksik", Mesaj = "Ad ve fiyat bulunmadan ürün eklenemez."};
            }
            decimal? tl = await TlFiyatAsync(k, v.Fiyat).ConfigureAwait(true);
            if (!tl.HasValue)
            {
                return new WebBotVeri.YazmaSonucu{Durum = "Kur yok", Mesaj = k.ParaBirimi + " kuru alınamadı; biraz sonra yeniden deneyin."};
            }
            int stok = StokBelirle(k, v);
            WebBotLink link = await Task.Run(delegate
            {
                // The link record for the address is prepared first, so UrunYaz receives a link
                // like the ones the loop passes.
                return WebBotVeri.LinkHazirla(k.KaynakAdi, adres);
            }).ConfigureAwait(true);

            WebBotVeri.YazmaSonucu sonuc = await Task.Run(delegate
            {
                return WebBotVeri.UrunYaz(k, link, v, tl, stok);
            }).ConfigureAwait(true);
            Yaz(k.KaynakAdi + " | " + KisaLink(link.Link) + " | elle eklendi — " + sonuc.Durum + ": " + sonuc.Mesaj);
            return sonuc;
        }

// TL'ye çeviri: site fiyatı seçili para biriminin birim kuruyla çarpılır

        private static async Task<decimal?> TlFiyatAsync(WebBotAyar k, decimal? fiyat)
        {
            if (!fiyat.HasValue || fiyat.Value <= 0m)
            {
                return null;
            }
            // The code is trimmed and upper-cased, so "usd " and "USD" look up the same rate.
            string pb = (k.ParaBirimi ?? "TL").Trim().ToUpperInvariant();
            if (pb.Length == 0 || pb == "TL" || pb == "TRY")
            {
                return Math.Round(fiyat.Value, 2);
            }
            DovizKurlari kur = await DovizKuruServisi.GetirAsync(false).ConfigureAwait(true);
            DovizBilgisi kurBilgi;
            if (kur == null || !kur.Kurlar.TryGetValue(pb, out kurBilgi) || kurBilgi.BirimKur <= 0m)
            {
                return null;
            }
            // Example: 12.345 × 32.1 = 396.2745, which rounds to 396.27.
            return Math.Round(fiyat.Value * kurBilgi.BirimKur, 2);
        }

        /// <summary>
        /// Shortens a link for log lines to its path and query. Over 70 characters it keeps "..."
        /// plus the last 67, so the result is 70 characters long. A string that is not an absolute
        /// URI is returned unchanged.
        /// </summary>
        private static string KisaLink(string link)
        {
            try
            {
                Uri u = new Uri(link);
                string goreli = u.PathAndQuery;
                return ((goreli.Length > 70) ? ("..." + goreli.Substring(goreli.Length - 67)) : goreli);
            }
            catch
            {
                return link;
            }
        }

        /// <summary>
        /// Returns null for blank text, invalid JSON or JSON that is not an object, so callers only
        /// have to check for null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject Ayristir(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return Newtonsoft.Json.Linq.JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list for blank text, invalid JSON or a JSON null, never null.
        /// </summary>
        private static List<string> ListeAyristir(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

// -------------------------------------------------------------
// Ayıklayıcı JSON'unu okur — her site için <see cref="WebBotSayfaVerisi"/>.
// -------------------------------------------------------------
        public static WebBotSayfaVerisi Cozumle(string json)
        {
            Newtonsoft.Json.Linq.JObject o = Ayristir(json);
            if (o == null)
            {
                return null;
            }
            WebBotSayfaVerisi v = new WebBotSayfaVerisi();
            v.Ad = Temiz((string)o["ad"]);
            v.FiyatMetni = Temiz((string)o["fiyat"]);
            v.SiteParaBirimi = Temiz((string)o["para"]);
            v.Kategori = Temiz((string)o["kategori"]);
            v.Marka = MarkaTemizle(Temiz((string)o["marka"]));
            v.Sku = Temiz((string)o["sku"]);
            // Only digits are kept, so spaces or dashes inside a barcode are removed.
            v.Gtin = Regex.Replace((string)o["gtin"] ?? "", "\\D", "");
            bool engel = ((bool?)o["engel"]).GetValueOrDefault();
            v.Engel = engel;
            v.Baslik = Temiz((string)o["baslik"]);
            v.Kanonik = ((string)o["kanonik"] ?? "").Trim();
            v.StokOtoSecici = ((string)o["stokOtoSecici"] ?? "").Trim();
            v.StokOtoMetni = Temiz((string)o["stokOtoMetni"]);
            v.AdetSiniri = ((int?)o["adetSiniri"]).GetValueOrDefault();
            v.Liste = ((bool?)o["liste"]).GetValueOrDefault();
            v.UrunIsareti = ((bool?)o["urunIsareti"]).GetValueOrDefault();
            v.KartSayisi = ((int?)o["kartSayisi"]).GetValueOrDefault();
            v.SatistaDegil = ((bool?)o["satistaDegil"]).GetValueOrDefault();
            v.BaslayanFiyat = Temiz((string)o["baslayanFiyat"]);

// Hangi veri kaynağı kullanıldı
            Newtonsoft.Json.Linq.JObject kaynak = o["kaynak"] as Newtonsoft.Json.Linq.JObject;
            if (kaynak != null)
            {
                foreach (Newtonsoft.Json.Linq.JProperty kp in kaynak.Properties())
                {
                    // The source map records where each field came from; the price parse and
                    // StokCoz below both depend on it.
                    v.Kaynak[kp.Name] = (string)kp.Value;
                }
            }
            Newtonsoft.Json.Linq.JObject oto = o["otoSeciciler"] as Newtonsoft.Json.Linq.JObject;
            if (oto != null)
            {
                foreach (Newtonsoft.Json.Linq.JProperty op in oto.Properties())
                {
                    // Empty auto selectors are skipped, so only usable selectors are stored.
                    string osel = ((string)op.Value ?? "").Trim();
                    if (osel.Length > 0)
                    {
                        v.OtoSeciciler[op.Name] = osel;
                    }
                }
            }
            Newtonsoft.Json.Linq.JArray secYok = o["secicideYok"] as Newtonsoft.Json.Linq.JArray;
            if (secYok != null)
            {
                foreach (Newtonsoft.Json.Linq.JToken st in secYok)
                {
                    v.SecicideYok.Add((string)st);
                }
            }

// Ürün resimleri (en çok 10, tekrarsız)
            Newtonsoft.Json.Linq.JArray resler = o["resimler"] as Newtonsoft.Json.Linq.JArray;
            if (resler != null)
            {
                foreach (Newtonsoft.Json.Linq.JToken rt in resler)
                {
                    string ru = Temiz((string)rt);
                    // Only absolute http(s) addresses are kept, without duplicates, and at most
                    // the first 10.
                    if (ru.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !v.Resimler.Contains(ru) && v.Resimler.Count < 10)
                    {
                        v.Resimler.Add(ru);
                    }
                }
            }

// Fiyat seçiciden gelmediyse yapısal veri sayılır
            string fiyatKaynak;
            v.Kaynak.TryGetValue("fiyat", out fiyatKaynak);
            // Example: "1299.00" coming from structured data takes the plain dot-decimal path,
            // while the same text from a selector goes through the general pattern. A price whose
            // source is unknown also takes the general path.
            v.Fiyat = FiyatCoz(v.FiyatMetni, fiyatKaynak != null && fiyatKaynak != "secici");
            string aciklamaHam = (string)o["aciklama"] ?? "";
            bool aciklamaHtmlMi = ((bool?)o["aciklamaHtml"]).GetValueOrDefault();
            // Description marked as HTML is only trimmed; plain text is turned into paragraphs by
            // MetniHtmlYap.
            v.Aciklama = (aciklamaHtmlMi ? (aciklamaHam.Trim()) : MetniHtmlYap(aciklamaHam));
            StokCoz(v, (string)o["stokDurumu"], (string)o["stokMetni"], o["stokSayi"]);
            return v;
        }

/// <summary>
/// Sitenin marka yerine verdiği "Visit the ... Store" gibi metni marka adına indirger.
/// </summary>
        private static string MarkaTemizle(string m)
        {
            string marka = (m ?? "").Trim();
            Match aLink = Regex.Match(marka, "^visit the\\s+(.+?)\\s+store$", RegexOptions.IgnoreCase);
            if (aLink.Success)
            {
                return aLink.Groups[1].Value.Trim();
            }
            marka = Regex.Replace(marka, "^(marka|brand|üretici|manufacturer)\\s*:\\s*", "", RegexOptions.IgnoreCase);                        // "Marka: Orka"
            marka = Regex.Replace(marka, "\\s*(store|mağaza)['’]?(u|yı|yi|sı|si|nı|ni)?\\s+ziyaret\\s+edin\\s*$", "", RegexOptions.IgnoreCase);
            marka = Regex.Replace(marka, "\\s*mağazasını\\s+ziyaret\\s+edin\\s*$", "", RegexOptions.IgnoreCase);
            if (marka.Length <= 60)
            {
                return marka;
            }
            return marka.Substring(0, 60).Trim();
        }

        private static string Temiz(string s)
        {
            // Decodes HTML entities and collapses all whitespace runs to one space: "A&amp;B\n  C"
            // → "A&B C". Null becomes "".
            return Regex.Replace(WebUtility.HtmlDecode(s ?? ""), "\\s+", " ").Trim();
        }

// Site açıklamayı düz metin verdiyse paragraflara (<p>, <br>) çeviriyoruz. Zaten HTML geliyorsa dokunma.


        private static string MetniHtmlYap(string metin)
        {
            string t = WebUtility.HtmlDecode(metin ?? "").Trim();
            if (t.Length == 0)
            {
                return "";
            }
            // The check runs after decoding, so encoded tags such as &lt;p&gt; also count as HTML
            // and are returned as they are.
            if (Regex.IsMatch(t, "<(p|br|ul|li|div|strong|b)\\b", RegexOptions.IgnoreCase))
            {
                return t;
            }
            IEnumerable<string> parcalar = Regex.Split(t, "\\r?\\n\\s*\\r?\\n").Select((string p) => { return p.Trim(); }).Where((string p) => { return p.Length > 0; });
            return string.Join("", parcalar.Select((string p) => { return "<p>" + WebUtility.HtmlEncode(p).Replace("\r\n", "<br>").Replace("\n", "<br>") + "</p>"; }));
        }

/// <summary>
/// Fiyat metni serbest biçimli; yurt dışı sitelerde "$1,299.00", Türkiye'de "1.299,50 TL"
/// geliyor. Metinden fiyat kısmı ayıklanıp sayıya çevrilir.
/// </summary>
        public static decimal? FiyatCoz(string metin, bool yapisalVeri)
        {
            string m = (metin ?? "").Trim();
            if (m.Length == 0)
            {
                return null;
            }
            decimal yapisalSayi;
            // The structured-data fast path accepts only digits with an optional dot decimal, for
            // example "1299.5" → 1299.50.
            if (yapisalVeri && Regex.IsMatch(m, "^\\d+(\\.\\d+)?$") && decimal.TryParse(m, NumberStyles.AllowDecimalPoint, Inv, out yapisalSayi))
            {
                return ((yapisalSayi > 0m) ? new decimal?(Math.Round(yapisalSayi, 2)) : null);
            }
            // The non-breaking space is replaced first so "1 299" still matches. The first
            // alternative takes grouped thousands with an optional 1–2 digit decimal ("$1,299.00"
            // → "1,299.00", "1.299,50 TL" → "1.299,50"); the second takes a plain number. The
            // first number-like part in the text wins.
            Match fiyat = Regex.Match(m.Replace('\u00A0', ' '), "\\d{1,3}(?:[.,' ]\\d{3})+(?:[.,]\\d{1,2})?(?!\\d)|\\d+(?:[.,]\\d{1,2})?(?!\\d)");
            if (!fiyat.Success)
            {
                return null;
            }
            // Spaces and apostrophes used as thousands marks are removed before the shared number
            // parser reads the separators.
            decimal? sayi = ManuelUrunServisi.Sayi(fiyat.Value.Replace(" ", "").Replace("'", ""));
            return (sayi.HasValue && sayi.Value > 0m) ? new decimal?(Math.Round(sayi.Value, 2)) : null;
        }

// -------------------------------------------------------------
// Stok
// -------------------------------------------------------------
        private static readonly Regex TukendiDeseni = new Regex("tukendi|tukenmistir|tukenmis|stokta yok|stok yok|stokta bulunmamaktadir|stokta kalmadi|stoklarimizda yok|out of stock|sold ?out|temin edilemiyor|satista degil|satisa kapali|mevcut degil|gelince haber ver|gelince bildir|stoga girince|currently unavailable|not available|\\byok\\b", RegexOptions.Compiled);

/// <summary>Metni küçük harfe çevirip Türkçe harfleri sadeleştirir.</summary>
        private static string Sade(string s)
        {
            return (s ?? "").Replace('İ', 'i').Replace('I', 'ı').ToLowerInvariant().Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c').Replace("̇", "");
        }

// "43 adet stokta", "stok: 5", "son 5" gibi ifadelerden stok sayısını çıkarır.


        private static int? StokSayisiBul(string sadeMetin)
        {
            string m = sadeMetin ?? "";
            Match g = Regex.Match(m, "(\\d+)\\s*\\+?\\s*(adet|ad\\b|urun|tane|pcs|piece|unit|stok|stock|available|mevcut|left)");
            if (!g.Success)
            {
                // The lookahead skips labels followed by "kod", so "stok kodu: 12345" does not
                // read as a stock count.
                g = Regex.Match(m, "(?:stok|stock|mevcut|kalan|adet|miktar|quantity|qty)(?![^:\\d]*kod)[^\\d:]{0,20}:\\s*(\\d+)");
            }
            if (!g.Success)
            {
                g = Regex.Match(m, "(?:stok|stock|mevcut|available|kalan)\\w*\\s*[:\\-(]?\\s*(\\d+)");
            }
            if (!g.Success)
            {
                g = Regex.Match(m, "\\b(?:son|sadece|yalnizca|only)\\s+(\\d+)\\b");
            }
            if (!g.Success)
            {
                g = Regex.Match(m, "^\\s*(\\d+)\\s*$");
            }
            int n;
            if (g.Success && int.TryParse(g.Groups[1].Value, out n) && n < 1000000)
            {
                return n;
            }
            return null;
        }

/// <summary>Stok durumunu seçici metninden, ürün verisinden ve sepet adet sınırından çözer.</summary>
        private static void StokCoz(WebBotSayfaVerisi v, string durum, string metin, Newtonsoft.Json.Linq.JToken sayi)
        {
            string stokKaynak;
            v.Kaynak.TryGetValue("stok", out stokKaynak);
            // Selector text is used only when the extractor reports the stock field as coming from
            // a selector.
            bool stokYaziyoryaszi = stokKaynak == "secici";
            if (stokYaziyoryaszi)
            {
                string sade = Sade(metin);
                v.StokAciklama = Temiz(metin);
                if (TukendiDeseni.IsMatch(sade))
                {
                    v.StoktaVar = false;
                    v.StokSayi = 0;
                    v.StokKaynagi = "sayfada tükendi yazıyor";
                    return;
                }
                int? bulunan = StokSayisiBul(sade);
                if (bulunan.HasValue)
                {
                    v.StokSayi = bulunan;
                    v.StoktaVar = bulunan.Value > 0;
                    v.StokKaynagi = "stok yazısından";
                    return;
                }
                // Selector text with neither out-of-stock words nor a number still counts as in
                // stock, but the structured data below may override it.
                v.StoktaVar = true;
            }
            string durumCanon = Sade(durum);
            if (durumCanon.Length > 0)
            {
                if (!stokYaziyoryaszi)
                {
                    v.StokAciklama = Temiz(durum);
                }
                if (Regex.IsMatch(durumCanon, "outofstock|soldout|discontinued|out of stock|\\boos\\b"))
                {
                    v.StoktaVar = false;
                    v.StokSayi = 0;
                    v.StokKaynagi = "ürün verisinde tükendi";
                    return;
                }
                if (Regex.IsMatch(durumCanon, "instock|in stock|limitedavailability|onlineonly|instoreonly|presale|preorder|backorder"))
                {
                    v.StoktaVar = true;
                }
            }
            if (sayi != null && sayi.Type != Newtonsoft.Json.Linq.JTokenType.Null)
            {
                decimal? sayi2 = ManuelUrunServisi.Sayi(sayi.ToString());
                if (sayi2.HasValue && sayi2.Value >= 0m && sayi2.Value < 1000000m)
                {
                    // The cast truncates a fractional count, so 5.7 becomes 5.
                    v.StokSayi = (int)sayi2.Value;
                    v.StoktaVar = sayi2.Value > 0m;
                    v.StokKaynagi = "ürün verisinden";
                    return;
                }
            }
            // Auto-found text is used only when no selector supplied the stock, and only a
            // positive count is taken from it.
            if (!stokYaziyoryaszi && v.StokOtoMetni.Length > 0)
            {
                int? bulunan2 = StokSayisiBul(Sade(v.StokOtoMetni));
                if (bulunan2.HasValue && bulunan2.Value > 0)
                {
                    v.StokSayi = bulunan2;
                    v.StoktaVar = true;
                    v.StokKaynagi = "stok yazısından";
                    return;
                }
            }
            if (v.AdetSiniri > 0)
            {
                bool? v2 = v.StoktaVar;
                bool isFalse = false;
                // The cart's maximum quantity becomes the count unless the product is already
                // marked out of stock.
                if (!(v2.GetValueOrDefault() == isFalse & v2.HasValue))
                {
                    v.StokSayi = v.AdetSiniri;
                    v.StoktaVar = true;
                    v.StokKaynagi = "sepet adet kutusundan (en fazla " + v.AdetSiniri.ToString() + ")";
                }
            }
        }
    }

}
