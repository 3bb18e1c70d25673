/*
 * Provides the shared plumbing for the marketplace listing jobs: it builds HTTP clients, sends
 * requests with retries, fans work out over parallel workers, removes SKUs from the local
 * inventory table and names report files. A job registers its merchant with MagazaBaslat and
 * unregisters with MagazaBitir. Each request goes through IstekAsync, which waits on a shared Hiz
 * instance before every attempt. A 429 response on any request therefore pauses every worker that
 * shares that Hiz. Callers read the returned code/body pair through Basarili, YetkiHatasiMi and
 * HataOzeti.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Hepsiburada ilan motorunun ortak altyapısı: Basic yetkili HTTP istemci, ortak hız sınırlayıcı,
    /// yeniden deneme, paralel işçi havuzu ve rapor dosyası.
    /// </summary>
    internal static class HbIlanIslem
    {
        public const string ListingKok = "https://listing-external.hepsiburada.com";
        /// <summary>
        /// Holds the merchant IDs that have a job running; the comparison ignores case, so "ABC"
        /// and "abc" count as the same merchant.
        /// </summary>
        private static readonly HashSet<string> _calisan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool MagazaBaslat(string merchantId)
        {
            // Returns false when the trimmed ID is already registered, which lets a caller refuse
            // a second concurrent job for the same merchant. A null ID is stored as the empty
            // string.
            lock (_calisan) return _calisan.Add((merchantId ?? "").Trim());
        }

        public static void MagazaBitir(string merchantId)
        {
            lock (_calisan) _calisan.Remove((merchantId ?? "").Trim());
        }

        public static bool HerhangiSuruyor()
        {
            lock (_calisan) return _calisan.Count > 0;
        }

        public static HttpClient IstemciOlustur(string merchantId, string servisAnahtari)
        {
            // Redirects are not followed, so a 3xx reaches IstekAsync, which reports its Location
            // header. When the 60-second timeout fires, the send throws an
            // OperationCanceledException even though the caller's token is not cancelled.
            var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
            // The Basic credential is the Base64 encoding of the UTF-8 bytes of the trimmed
            // merchant ID and service key, joined by a colon.
            h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes((merchantId ?? "").Trim() + ":" + (servisAnahtari ?? "").Trim())));
            h.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            h.DefaultRequestHeaders.UserAgent.ParseAdd("ornek_entegrator");
            return h;
        }

        /// <summary>
        /// Eşzamanlı istekler için ortak duraklama: 429 yanıtında tüm isteklerin gönderimini
        /// belirtilen süre boyunca bekletir.
        /// </summary>
        public sealed class Hiz
        {
            private readonly object _k = new object();
            /// <summary>
            /// MinValue makes the first BekleAsync see a negative remaining time, so it does not
            /// wait.
            /// </summary>
            private DateTime _duraklatBitis = DateTime.MinValue;

            public void Duraklat(TimeSpan sure)
            {
                lock (_k)
                {
                    var v = DateTime.UtcNow + sure;
                    // A pause can only be extended. If a 30-second pause is set and a 10-second
                    // one arrives a moment later, the pause still ends at the later time.
                    if (v > _duraklatBitis) _duraklatBitis = v;
                }
            }

            public async Task BekleAsync(CancellationToken ct)
            {
                TimeSpan kalan;
                // Only the read happens under the lock; the delay runs outside it, so waiting
                // callers do not block Duraklat.
                lock (_k) kalan = _duraklatBitis - DateTime.UtcNow;
                if (kalan > TimeSpan.Zero) await Task.Delay(kalan, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// HB isteği; hız sınırlama 429 → Retry-After kadar bekleyip (30 sn varsayılan) yeniden dene.
        /// Ağ hatası/zaman aşımı (60 sn)/5xx yeniden denenir; en fazla 4 deneme, yanıt yoksa kod 0 döner.
        /// </summary>
        public static async Task<KeyValuePair<int, string>> IstekAsync(HttpClient http, Hiz hiz, HttpMethod yontem, string url, CancellationToken ct)
        {
            string sonHata = null;
            for (int t = 1; t <= 4; t++)
            {
                // This wait runs before every attempt, including retries. That is how a 429 pause
                // set by any request delays this one too.
                await hiz.BekleAsync(ct).ConfigureAwait(false);
                try
                {
                    // A new request message is built on each attempt because HttpClient will not
                    // send the same message twice.
                    using (var mesaj = new HttpRequestMessage(yontem, url))
                    using (var resp = await http.SendAsync(mesaj, ct).ConfigureAwait(false))
                    {
                        int kod = (int)resp.StatusCode;
                        string govde = resp.Content != null ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                        // On the fourth attempt a 429 or 5xx is no longer retried and is returned
                        // to the caller as is.
                        if ((kod == 429 || kod >= 500) && t < 4)
                        {
                            // The default wait is 30 s for a 429 and 5·t s for a 5xx, which gives
                            // 5, 10 and 15 s. Only a Retry-After given as a delta overrides this;
                            // the date form is ignored.
                            int sn = kod == 429 ? 30 : 5 * t;
                            if (resp.Headers.RetryAfter?.Delta != null) sn = (int)resp.Headers.RetryAfter.Delta.Value.TotalSeconds;
                            // Clamps the wait to 2–120 s, so a Retry-After of 300 becomes 120 and
                            // a Retry-After of 0 becomes 2.
                            sn = Math.Max(2, Math.Min(sn, 120));
                            if (kod == 429) hiz.Duraklat(TimeSpan.FromSeconds(sn));
                            else await Task.Delay(sn * 1000, ct).ConfigureAwait(false);
                            continue;
                        }
                        if (kod >= 300 && kod < 400 && resp.Headers.Location != null)
                            govde = "yönlendirme: " + resp.Headers.Location;
                        return new KeyValuePair<int, string>(kod, govde);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // An OperationCanceledException that reaches this point came from the client
                    // timeout, because cancellation by the caller is rethrown by the filter above.
                    // After failures the waits are 5, 10 and 15 s, with no wait after the last
                    // try.
                    sonHata = ex is OperationCanceledException ? "zaman aşımı (60 sn)" : ex.Message;
                    if (t < 4) await Task.Delay(5000 * t, ct).ConfigureAwait(false);
                }
            }
            // Code 0 means no attempt produced an HTTP response. The body then carries the last
            // exception message.
            return new KeyValuePair<int, string>(0, sonHata ?? "yanıt alınamadı");
        }

        public static bool Basarili(KeyValuePair<int, string> r) { return r.Key >= 200 && r.Key < 300; }

        /// <summary>HB isteği yetkisiz bulursa 401/403 döner.</summary>
        public static bool YetkiHatasiMi(KeyValuePair<int, string> r) { return r.Key == 401 || r.Key == 403; }

        public static string YetkiMesaji(int kod)
        {
            return "Hepsiburada isteği reddetti (HTTP " + kod + "). HB satıcı panelinde Entegrasyon > Entegratör: " +
                   "ornek_entegrator yetkisini ve servis anahtarını kontrol edin.";
        }

        /// <summary>Kısa hata özeti (tek satır, 300 karakter) — log/rapor için.</summary>
        public static string HataOzeti(KeyValuePair<int, string> r)
        {
            string onek = r.Key == 0 ? "yanıt yok" : "HTTP " + r.Key;
            string ham = (r.Value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // A 400-character body is cut to its first 300 characters followed by "...".
            if (ham.Length > 300) ham = ham.Substring(0, 300) + "...";
            return ham.Length == 0 ? onek : onek + ": " + ham;
        }

        /// <summary>Oluşturma (HB kuralı): SKU boş olamaz; eğik çizgi, <c>\</c>, <c>?</c>, <c>#</c>, <c>%</c> veya boşluk içeremez.</summary>
        public static bool OzelKarakterVar(string sku)
        {
            // Returns true for null or empty, so an empty SKU is treated as invalid just like one
            // with a forbidden character, for example "AB 12".
            if (string.IsNullOrEmpty(sku)) return true;
            foreach (char c in sku)
            {
                if (c == '/' || c == '\\' || c == '?' || c == '#' || c == '%' || char.IsWhiteSpace(c))
                    return true;
            }
            return false;
        }

        /// <summary>Öğeleri en fazla esZamanli kadar eşzamanlı işçiyle işler; hata veren öğe atlanır.</summary>
        public static async Task ParalelAsync<T>(IList<T> ogeler, int esZamanli, Func<T, Task> is_, Action<string> log, CancellationToken ct)
        {
            var gorevler = new List<Task>();
            // A worker count of zero or less is raised to 1.
            using (var sem = new SemaphoreSlim(Math.Max(1, esZamanli)))
            {
                try
                {
                    foreach (var oge in ogeler)
                    {
                        // The slot is taken before the task starts, so no more than esZamanli
                        // items run at once. If the token is cancelled here, the loop stops and no
                        // further items start.
                        await sem.WaitAsync(ct).ConfigureAwait(false);
                        var x = oge;
                        gorevler.Add(Task.Run(async () =>
                        {
                            try { await is_(x).ConfigureAwait(false); }
                            catch (OperationCanceledException) { }
                            catch (Exception ex) { if (log != null) log("[HB] İşlem hatası (ilan atlandı): " + ex.Message); }
                            finally { sem.Release(); }
                        }));
                    }
                }
                finally
                {
                    // Waits for every started task before the semaphore is disposed, because each
                    // task calls Release on it in its finally block.
                    await Task.WhenAll(gorevler).ConfigureAwait(false);
                }
            }
            // Items that were cancelled are swallowed above, so this line is what surfaces
            // cancellation to the caller.
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>Verilen SKU'ları mağazanın envanter tablosundan siler.</summary>
        public static void EnvanterdenCikar(string magaza, IList<string> skular)
        {
            // An empty or null list returns without opening a connection.
            if (skular == null || skular.Count == 0) return;
            using (var conn = new SQLiteConnection(HepsiburadaEsitlemeDb.Baglanti))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand("DELETE FROM hb_envanter WHERE magaza = @m AND sku = @s;", conn, tx))
                {
                    cmd.Parameters.Add("@m", DbType.String).Value = magaza;
                    cmd.Parameters.Add("@s", DbType.String);
                    foreach (var s in skular)
                    {
                        cmd.Parameters["@s"].Value = s;
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        public static string RaporYolu(params string[] parcalar)
        {
            // The name is the parts joined by " - ", followed by the local time in the form
            // year-month-day hour.minute. Calls made in the same minute with the same parts
            // therefore return the same path.
            string ad = string.Join(" - ", parcalar) + " - " + DateTime.Now.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture) + ".txt";
            // This also replaces invalid characters that come from the parts themselves, such as
            // '/' in a store name.
            foreach (char c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ad);
        }
    }
}
