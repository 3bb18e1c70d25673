/*
 * Sends a JSON body to a Hepsiburada listing endpoint for one store, holding back while that store
 * already has too many tracked uploads in progress. GonderAsync takes the store's semaphore and
 * waits in YerAcAsync until fewer than AzamiBekleyen uploads are tracked. It then posts through
 * TekGonderimAsync and, on success, records the returned id in the store's list. Tracked entries
 * leave that list when Bitti is called, when EnEskisiBittiMiAsync sees the oldest one finished, or
 * when Say drops them after Unutma. One deadline, fixed at the start of each call, bounds capacity
 * waits, 429 waits and retries alike.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Hepsiburada'ya yükleme gönderimlerini mağaza başına sıraya koyar ve bekleyen yükleme sınırını gözetir.
    /// Gönderilen her yükleme takip edilir; durumu "Done"/"Failed" olan ya da uç noktası 404 veren yükleme bitmiş sayılır.
    /// 429 alınırsa önceki yüklemelerden birinin bitmesi beklenir; bağlantı ve sunucu hatalarında artan beklemeyle tekrar denenir.
    /// </summary>
    public static class HbYuklemeKapisi
    {
        private const string Kok = "https://listing-external.hepsiburada.com";
        /// <summary>
        /// When the store has this many tracked uploads or more, YerAcAsync blocks a new send.
        /// </summary>
        private const int AzamiBekleyen = 4;
        /// <summary>
        /// Polling interval for status checks, and the step of the linear retry back-off.
        /// </summary>
        private const int YoklamaSaniye = 15;
        // Yer açılması ve 429 sonrası bekleme için toplam süre.
        private static readonly TimeSpan Sabir = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan Unutma = TimeSpan.FromMinutes(30); // bu süreden eski gönderim sayılmaz; kayıt şişmesin
        /// <summary>
        /// Per-store state keyed by the trimmed merchant id and compared case-insensitively, so
        /// "ABC" and "abc " share one queue and one list.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MagazaDurumu> _magazalar = new ConcurrentDictionary<string, MagazaDurumu>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Result of one send: Kod is the HTTP status, or 0 when no response arrived. Basarili is
        /// true only when the status was successful and the body carried an upload id.
        /// </summary>
        public sealed class Cevap
        {
            public bool Basarili;
            public int Kod;
            public string Govde;
            public string UploadId;
            public string Hata;
        }

        /// <summary>
        /// One tracked upload. Uc and Id build its status URL, and Auth is kept so the status check
        /// uses the credentials of the send that created it.
        /// </summary>
        private sealed class Bekleyen { public string Uc, Id, Auth; public DateTime GonderimUtc; }

        private sealed class MagazaDurumu
        {
            public readonly List<Bekleyen> Liste = new List<Bekleyen>();
            /// <summary>
            /// Held for a whole GonderAsync call, including its waits, so a second send for the
            /// same store waits until the first one returns.
            /// </summary>
            public readonly SemaphoreSlim Sira = new SemaphoreSlim(1, 1);
        }

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        public static async Task<Cevap> GonderAsync(string merchantId, string servisAnahtari, string uc, byte[] govde, Action<string> log, CancellationToken ct = default)
        {
            string mid = (merchantId ?? string.Empty).Trim();
            // Basic authentication value: Base64 of "merchantId:serviceKey", with both parts
            // trimmed.
            string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(mid + ":" + (servisAnahtari ?? string.Empty).Trim()));

            // Yer açma ve 429 beklemesi aynı süreyle sınırlı
            MagazaDurumu durum = _magazalar.GetOrAdd(mid, _ => new MagazaDurumu());
            // This is computed before waiting on the semaphore, so time spent queued behind
            // another send counts against this call's deadline.
            DateTime sonUtc = DateTime.UtcNow + Sabir;
            // Sıra: aynı mağazaya aynı anda tek gönderim
            await durum.Sira.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Counts responses with Kod 0 or 500 and above; the fourth such failure ends the
                // call.
                int baglantiHatasi = 0; // 429 ayrı sayılır
            bool sinirYazildi = false; // sınır uyarısı bir kez yazılır
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // YerAcAsync returns false only when the deadline passes while the store is still
                // full; this turns that into a 429 result without sending.
                if (!await YerAcAsync(durum, mid, sonUtc, log, ct).ConfigureAwait(false))
                    return new Cevap { Kod = 429, Hata = "Hepsiburada'daki önceki yüklemeler " + (int)Sabir.TotalMinutes + " dakika içinde bitmedi; mağazanın bekleyen yükleme sınırı dolu kaldı" };

                Cevap c = await TekGonderimAsync(mid, auth, uc, govde, ct).ConfigureAwait(false);
                if (c.Basarili)
                {
                    // The lock is needed because Bitti and Say can touch the same list from other
                    // threads without holding Sira.
                    lock (durum.Liste)
                        durum.Liste.Add(new Bekleyen { Uc = uc, Id = c.UploadId, Auth = auth, GonderimUtc = DateTime.UtcNow });
                    return c;
                }

                if (c.Kod == 429)
                {
                    // After the deadline, a 429 is returned as received instead of waiting again.
                    if (DateTime.UtcNow >= sonUtc) return c;
                    if (!sinirYazildi) { log?.Invoke("Hepsiburada bu mağaza için aynı anda en fazla 5 bekleyen yüklemeye izin veriyor; önceki yüklemelerin bitmesi bekleniyor (en fazla " + (int)Sabir.TotalMinutes + " dk)..."); sinirYazildi = true; }
                    // After this wait, the loop re-enters YerAcAsync and sends again.
                    await BirininBitmesiniBekleAsync(durum, mid, sonUtc, ct).ConfigureAwait(false);
                    continue;
                }
                // Any response below 500 other than 429 is returned at once, including a success
                // without an id. Only Kod 0 and 5xx reach the increment, because the short-circuit
                // skips it for the others.
                if ((c.Kod != 0 && c.Kod < 500) || ++baglantiHatasi >= 4 || DateTime.UtcNow >= sonUtc) return c;
                // The back-off grows linearly: 15 s after the first failure, 30 s after the second
                // and 45 s after the third; the fourth failure returns.
                int bekle = YoklamaSaniye * baglantiHatasi;
                log?.Invoke(c.Hata + "; " + bekle + " sn sonra tekrar denenecek (" + baglantiHatasi + "/4).");
                await Task.Delay(bekle * 1000, ct).ConfigureAwait(false);
            }
            }
            finally { durum.Sira.Release(); }
        }

        /// <summary>Biten yüklemeyi mağazanın bekleyenler listesinden çıkarır.</summary>
        public static void Bitti(string merchantId, string uploadId)
        {
            // Blank arguments or an unknown store leave everything unchanged.
            if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(uploadId)) return;
            if (!_magazalar.TryGetValue(merchantId.Trim(), out MagazaDurumu d)) return;
            // Matching trims uploadId and ignores case, and every entry with that id is removed.
            lock (d.Liste) d.Liste.RemoveAll(b => string.Equals(b.Id, uploadId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the tracked count after dropping uploads sent more than Unutma ago, so an upload
        /// whose end was never observed stops blocking after 30 minutes.
        /// </summary>
        private static int Say(MagazaDurumu durum)
        {
            lock (durum.Liste)
            {
                // Bitişi bildirilmeyen eski kayıtlar düşülür
                DateTime sinir = DateTime.UtcNow - Unutma;
                durum.Liste.RemoveAll(b => b.GonderimUtc < sinir);
                return durum.Liste.Count;
            }
        }

        /// <summary>
        /// When the oldest upload is found finished, it is removed and the count is checked again
        /// immediately. Otherwise this sleeps 15 s between checks and gives up at the deadline.
        /// </summary>
        private static async Task<bool> YerAcAsync(MagazaDurumu durum, string mid, DateTime sonUtc, Action<string> log, CancellationToken ct)
        {
            bool yazildi = false;
            while (Say(durum) >= AzamiBekleyen)
            {
                if (await EnEskisiBittiMiAsync(durum, mid, ct).ConfigureAwait(false)) continue;
                if (DateTime.UtcNow >= sonUtc) return false;
                if (!yazildi) { log?.Invoke("Hepsiburada'da bu mağazanın " + AzamiBekleyen + " yüklemesi hâlâ işleniyor; biri bitince sıradaki parti gönderilecek..."); yazildi = true; }
                await Task.Delay((int)TimeSpan.FromSeconds(15).TotalMilliseconds, ct).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Used after a 429. It returns once the count drops below its value at entry (for example
        /// through Bitti or expiry), once the oldest upload reports finished, or at the deadline,
        /// polling every YoklamaSaniye; the caller then retries.
        /// </summary>
        private static async Task BirininBitmesiniBekleAsync(MagazaDurumu durum, string mid, DateTime sonUtc, CancellationToken ct)
        {
            int taban = Say(durum);
            if (taban == 0)
            {
                // Bizde bekleyen yükleme yok: sınırı başka gönderimler doldurmuş; en fazla bir dakika beklenir.
                TimeSpan kalan = sonUtc - DateTime.UtcNow;
                // The pause is the smaller of 60 s and the time left; with 40 s left, it waits 40
                // s. Nothing is awaited once the deadline has passed.
                TimeSpan on = kalan < TimeSpan.FromSeconds(60) ? kalan : TimeSpan.FromSeconds(60);
                if (on > TimeSpan.Zero) await Task.Delay(on, ct).ConfigureAwait(false);
                return;
            }
            while (DateTime.UtcNow < sonUtc)
            {
                if (Say(durum) < taban) return;
                if (await EnEskisiBittiMiAsync(durum, mid, ct).ConfigureAwait(false)) return;
                await Task.Delay((int)TimeSpan.FromSeconds(YoklamaSaniye).TotalMilliseconds, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks only the entry with the earliest send time. An empty list counts as finished so
        /// callers stop waiting.
        /// </summary>
        private static async Task<bool> EnEskisiBittiMiAsync(MagazaDurumu durum, string mid, CancellationToken ct)
        {
            // En eski gönderimin durumu sorulur; bittiyse listeden çıkarılır.
            Bekleyen enEski;
            lock (durum.Liste)
            {
                if (durum.Liste.Count == 0) return true;
                enEski = durum.Liste[0];
                foreach (Bekleyen x in durum.Liste) if (x.GonderimUtc < enEski.GonderimUtc) enEski = x;
            }

            bool bitti = false;
            try
            {
                // Status URL has the form listings/merchantid/{mid}/{uc}/id/{id} and reuses the
                // endpoint segment of the original send.
                using (var req = new HttpRequestMessage(HttpMethod.Get, Kok + "/listings/merchantid/" + mid + "/" + enEski.Uc + "/id/" + enEski.Id))
                {
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic", enEski.Auth);
                    req.Headers.TryAddWithoutValidation("User-Agent", "normerex_dev");
                    using (HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        string t = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (resp.StatusCode == HttpStatusCode.NotFound)
                            // Bitmiş işin uç noktası 404 veriyor
                            bitti = true;
                        else if (resp.IsSuccessStatusCode)
                        {
                            var o = JObject.Parse(t);
                            string d = (o["status"] ?? o["Status"])?.ToString() ?? string.Empty;
                            // The status is read from "status" or "Status". Because this is a
                            // substring match, any value containing Done or Failed counts as
                            // finished.
                            bitti = d.IndexOf("Done", StringComparison.OrdinalIgnoreCase) >= 0
                                 || d.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { bitti = false; /* ölçülemedi; zaman aşımı yine de sınırlıyor */ }
            // Only a finished entry is removed; after an error or any other status, it stays and
            // is checked again on the next poll.
            if (bitti)
                lock (durum.Liste) durum.Liste.Remove(enEski);
            return bitti;
        }

        private static async Task<Cevap> TekGonderimAsync(string mid, string auth, string uc, byte[] govde, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, Kok + "/listings/merchantid/" + mid + "/" + uc))
            {
                using (var icerik = new ByteArrayContent(govde))
                {
                    icerik.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    req.Content = icerik;
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
                    req.Headers.TryAddWithoutValidation("User-Agent", "normerex_dev");

                    // Caller cancellation is rethrown. Any other exception, including the 120 s
                    // HttpClient timeout surfacing as OperationCanceledException, becomes a Kod 0
                    // result that GonderAsync retries.
                    try
                    {
                        using (HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            string t = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var ce = new Cevap { Kod = (int)resp.StatusCode, Govde = t };
                            if (resp.IsSuccessStatusCode)
                            {
                                // The id is read from "id" or "Id". An unparsable body leaves
                                // UploadId null, which makes the result unsuccessful.
                                try { var o = JObject.Parse(t); ce.UploadId = (o["id"] ?? o["Id"])?.ToString(); } catch { }
                                ce.Basarili = !string.IsNullOrWhiteSpace(ce.UploadId);
                                if (!ce.Basarili) ce.Hata = "yanıtta takip numarası yok: " + Kisalt(t, 200);
                            }
                            else ce.Hata = "HTTP " + ce.Kod + " — " + Kisalt(t, 200);
                            return ce;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception x) { return new Cevap { Kod = 0, Hata = "bağlantı hatası: " + (x is OperationCanceledException ? "zaman aşımı (120 sn)" : x.Message) }; }
                }
            }
        }

        /// <summary>
        /// Flattens line breaks and trims, then cuts to azami characters plus "..."; a
        /// 250-character body at azami 200 becomes 200 characters followed by "...".
        /// </summary>
        private static string Kisalt(string metin, int azami) { string s = (metin ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length <= azami ? s : s.Substring(0, azami) + "..."; }
    }
}
