/*
 * Keeps the application's bearer-token session with the central server and shuts the application
 * down when that session can no longer be relied on. Every token request goes through
 * TokenluIstekAsync, which retries, times how long the server has been unreachable and checks each
 * reply for a session rejection. Either condition calls KapatmaYap, which writes a JSON note
 * beside the executable and exits. On the next start KapatmaNotunuGosterVeSil reads the note,
 * deletes it and explains it. YenidenGirisAsync rebuilds the token from DPAPI-protected stored
 * credentials. All state lives in static fields shared by every caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// PazarApi'nin sunucuyla oturum yönetimi. Token'lı istekler tek kapıdan (TokenluIstekAsync) geçer.
    /// 1) OTURUM REDDİ: sunucu oturum doğrulamasını reddederse uygulama bir kapatma notu bırakılarak kapatılır.
    /// 2) SUNUCU ULAŞILAMAMA: sunucuya SunucuUlasamamaKapatmaDakikasi dakika boyunca ulaşılamazsa uygulama
    ///    aynı şekilde kapatılır; sunucudan yanıt alındığında süre sıfırlanır.
    /// Kapatma notu sonraki açılışta KapatmaNotunuGosterVeSil ile kullanıcıya gösterilir.
    /// </summary>
    public static class OturumServisi
    {
        internal const string LoginUrl = "https://www.pazar-giris.example/opencart_pazaryeri_entegrasyonu/login.php";
        /// <summary>
        /// The clock starts at the first request whose three attempts all failed and is checked
        /// only when a later request also fails, so shutdown comes with the first failing call at
        /// or after 30 minutes.
        /// </summary>
        private const int SunucuUlasamamaKapatmaDakikasi = 30;

        /// <summary>
        /// One shared client serves token requests, the login post and the connectivity probe;
        /// gzip/deflate replies are decompressed transparently and any call running over 60 seconds
        /// is cancelled.
        /// </summary>
        private static readonly HttpClient _http = HttpKur();
        /// <summary>
        /// Starts at MinValue so the first connection warning is never throttled.
        /// </summary>
        private static DateTime _sonAgUyarisiUtc = DateTime.MinValue;
        /// <summary>
        /// Null means the server answered recently; it is set on the first fully failed request and
        /// cleared by any HTTP reply, whatever its status code.
        /// </summary>
        private static DateTime? _ulasamamaBaslangicUtc;
        /// <summary>
        /// Set when KapatmaYap starts and never reset, so later rejections or failures do not write
        /// the note or exit again.
        /// </summary>
        private static bool _kapatiliyor;

        // Gereksiz giriş denemelerini merkezde durdurur:
        private static readonly SemaphoreSlim _girisKilidi = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Updated only after a successful login; MinValue makes the first YenidenGirisAsync call
        /// always reach the server.
        /// </summary>
        private static DateTime _sonGirisUtc = DateTime.MinValue;

        private static HttpClient HttpKur()
        {
            HttpClientHandler el = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            HttpClient istemci = new HttpClient(el);
            istemci.Timeout = TimeSpan.FromSeconds(60);
            return istemci;
        }

        /// <summary>
        /// Token'lı GET — tüm çağrılar tek kapıdan geçer.
        /// </summary>
        public static Task<string> TokenluGetirAsync(string url, CancellationToken ct = default(CancellationToken))
        {
            return TokenluIstekAsync(HttpMethod.Get, url, null, ct);
        }

        /// <summary>
        /// Token'lı POST (JSON gövde).
        /// </summary>
        public static Task<string> TokenluPostAsync(string url, string jsonGovde = null, CancellationToken ct = default(CancellationToken))
        {
            return TokenluIstekAsync(HttpMethod.Post, url, jsonGovde, ct);
        }

        /// <summary>
        /// Any reply, including 4xx/5xx statuses, comes back as a raw string for the caller to
        /// parse. A session rejection starts shutdown, but the body is still returned to the
        /// caller.
        /// </summary>
        private static async Task<string> TokenluIstekAsync(HttpMethod metod, string url, string jsonGovde, CancellationToken ct)
        {
            // Geçici hatalara karşı en fazla 3 deneme yapılır.
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                // A timeout from the 60-second client limit surfaces as TaskCanceledException, an
                // OperationCanceledException, so it is rethrown at once without retry and without
                // touching the unreachability clock.
                try
                {
                    using (HttpRequestMessage istek = new HttpRequestMessage(metod, url))
                    {
                        // The token is read on every attempt, so a token replaced by
                        // YenidenGirisAsync between retries is picked up; a null token is sent as
                        // an empty Bearer value.
                        istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token ?? string.Empty);
                        if (jsonGovde != null) istek.Content = new StringContent(jsonGovde, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                        {
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);

                            // Reaching this point means the server answered, so the unreachability
                            // clock restarts.
                            _ulasamamaBaslangicUtc = null;

                            // Token varken success:false ve boş message/detail içeren yanıt oturum reddidir.
                            if (!string.IsNullOrWhiteSpace(GlobalSettings.Token) && DogrulamaBasarisizMi(govde))
                                KapatmaYap("oturum");

                            return govde;
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    // Only the last attempt touches the unreachability clock; earlier failures
                    // just back off and retry.
                    if (deneme >= 3)
                    {
                        // Ulaşılamama süresi ilk başarısızlıkta başlar; süre aşıldıysa uygulama kapatılır.
                        if (_ulasamamaBaslangicUtc == null) _ulasamamaBaslangicUtc = DateTime.UtcNow;
                        else if ((DateTime.UtcNow - _ulasamamaBaslangicUtc.Value).TotalMinutes >= SunucuUlasamamaKapatmaDakikasi)
                            KapatmaYap("sunucu");
                        throw;
                    }
                    // Backoff grows linearly: 1500 ms after attempt 1, 3000 ms after attempt 2;
                    // cancelling ct during the wait ends the loop with OperationCanceledException.
                    await Task.Delay(1500 * deneme, ct).ConfigureAwait(false);
                }
            }
            throw new Exception("İstek tamamlanamadı: " + url);
        }

        /// <summary>
        /// Gövdede success==false ise ve "message" ile "detail" alanları boşsa yanıt oturum reddi sayılır;
        /// aksi halde false döner.
        /// </summary>
        private static bool DogrulamaBasarisizMi(string govde)
        {
            if (string.IsNullOrWhiteSpace(govde)) return false;
            try
            {
                JObject j = JObject.Parse(govde);
                var s = j["success"];
                // Only a JSON boolean false goes on: {"success":false} yields true,
                // {"success":false,"message":"x"} yields false, and a missing field or the string
                // "false" yields false.
                if (s == null || s.Type != JTokenType.Boolean || s.Value<bool>()) return false;
                string mesaj = j["message"] == null ? "" : j["message"].ToString();
                string detay = j["detail"] == null ? "" : j["detail"].ToString();
                return string.IsNullOrWhiteSpace(mesaj) && string.IsNullOrWhiteSpace(detay);
            }
            catch { return false; }
        }

        /// <summary>
        /// The path is based on the executable's directory rather than the working directory, so
        /// the writer and the next start's reader use the same file.
        /// </summary>
        private static string KapatmaNotuYolu()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kapatma_notu.txt");
        }

        /// <summary>
        /// The reason is "oturum" or "sunucu"; when the note is shown, only "oturum" gets its own
        /// wording.
        /// </summary>
        private static void KapatmaYap(string neden)
        {
            if (_kapatiliyor) return;      // Kapatma yalnızca bir kez başlatılır.

            _kapatiliyor = true;
            try
            {
                JObject n = new JObject();
                n["zaman"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                n["neden"] = neden;
                // A failed write is swallowed so shutdown still proceeds; in that case the next
                // start shows no note.
                File.WriteAllText(KapatmaNotuYolu(), n.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }

            // Application.Exit gerekiyorsa açık ilk formun iş parçacığında çağrılır.
            try
            {
                // When the call comes from a request's background thread, Application.Exit is
                // marshalled to the first open form's UI thread; with no open forms it is called
                // directly.
                Form ana = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (ana != null && !ana.IsDisposed && ana.InvokeRequired)
                    ana.BeginInvoke(new Action(Application.Exit));
                else
                    Application.Exit();
            }
            catch { }

            // Kapanmayan süreç 5 saniye sonra zorla sonlandırılır.
            Task.Run(async () =>
            {
                // Runs whether or not Application.Exit has already ended the message loops, so
                // threads still running after five seconds cannot keep the process alive.
                await Task.Delay(5000).ConfigureAwait(false);
                try { Environment.Exit(0); } catch { }
            });
        }

        public static void KapatmaNotunuGosterVeSil()
        {
            try
            {
                string yol = KapatmaNotuYolu();
                if (!File.Exists(yol)) return;
                string zaman = ""; string neden = "";
                try
                {
                    JObject n = JObject.Parse(File.ReadAllText(yol));
                    zaman = n["zaman"] == null ? "" : n["zaman"].ToString();
                    neden = n["neden"] == null ? "" : n["neden"].ToString();
                }
                catch { }
                // The note is deleted before the message box, so it is shown at most once; an
                // unreadable note is still deleted, and the time then shows empty.
                File.Delete(yol);
                // Any reason other than "oturum", including an empty one from an unreadable note,
                // is reported as a lost server connection.
                string sebep = neden == "oturum"
                    ? "sunucu ile oturum doğrulaması yapılamadığı (internet bağlantınız değişmiş olabilir)"
                    : "sunucu bağlantısı uzun süre kurulamadığı";
                MessageBox.Show("PazarApi " + zaman + " itibarıyla, " + sebep
                    + " için güvenli şekilde KAPATILDI.\n\nBu, stok ve fiyat güncellemelerinin eksik ya da hatalı çalışmasını önlemek için yapılır.\n"
                    + "Şimdi giriş yaparak kaldığınız yerden devam edebilirsiniz.",
                    "PazarApi Neden Kapandı?", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Ağ hatasında bağlantı sorunu uyarısı gösterir; 5 dakikada en fazla bir kez.
        /// </summary>
        private static async Task BaglantiKoptuUyarisiGosterAsync()
        {
            // The timestamp is set before the probe runs, so any warning in the next five minutes
            // is suppressed even while this probe is still waiting.
            if ((DateTime.UtcNow - _sonAgUyarisiUtc).TotalMinutes < 5) return;
            _sonAgUyarisiUtc = DateTime.UtcNow;

            // İnternet varsa sorun sunucudadır, yoksa kullanıcının bağlantısındadır.
            bool netVar = await InternetVarMiAsync().ConfigureAwait(false);
            string mesaj = netVar
                ? "Sunucuya şu anda ulaşılamıyor. Lütfen kısa bir süre sonra işlemi tekrar deneyin."
                : "Bağlantınız koptu. İnternet bağlantınızı kontrol edip işlemi tekrar deneyin.";

            try
            {
                MessageBox.Show(mesaj, "Bağlantı Sorunu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        private static async Task<bool> InternetVarMiAsync()
        {
            try
            {
                // The probe is capped at four seconds, apart from the client's 60-second limit;
                // any reply, whatever its status, counts as internet access, and any exception,
                // the timeout included, counts as none.
                using (CancellationTokenSource zaman = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, "https://www.google.com/generate_204"))
                using (HttpResponseMessage yanit = await _http.SendAsync(istek, zaman.Token).ConfigureAwait(false))
                {
                    return true;   // Yanıt geldiyse internet var (içeriğin önemi yok).
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// login_token.txt'teki DPAPI ile korunmuş "kullanıcı|şifre" kaydını okur; okunamazsa null döner.
        /// </summary>
        public static Tuple<string, string> SakliKimlikleriOku()
        {
            try
            {
                string yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "login_token.txt");
                // Falls back to a path relative to the current working directory when the file is
                // not beside the executable.
                if (!File.Exists(yol)) yol = "login_token.txt";
                if (!File.Exists(yol)) return null;
                // The file holds base64 of DPAPI output bound to the current Windows user; another
                // user's data or bad base64 throws and ends in the catch, returning null.
                byte[] cozulmus = ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(yol)), null, DataProtectionScope.CurrentUser);
                // Splits on every '|': "a|b|c" yields ("a","b"), dropping everything after a
                // second separator.
                string[] parca = Encoding.UTF8.GetString(cozulmus).Split('|');
                if (parca.Length < 2) return null;
                if (string.IsNullOrWhiteSpace(parca[0]) || string.IsNullOrWhiteSpace(parca[1])) return null;
                return Tuple.Create(parca[0], parca[1]);
            }
            catch { return null; }
        }

        /// <summary>
        /// Saklı kimlikle yeniden giriş yapar; başarılıysa yeni token GlobalSettings.Token'a yazılır.
        /// </summary>
        public static async Task<bool> YenidenGirisAsync(CancellationToken ct = default(CancellationToken))
        {
            // Aynı anda tek giriş yapılır; son 5 dakikada başarılı giriş olduysa ve token varsa yeniden giriş yapılmaz.
            await _girisKilidi.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Callers queued on the semaphore behind a successful login return true here
                // without sending a second request.
                if ((DateTime.UtcNow - _sonGirisUtc).TotalMinutes < 5 && !string.IsNullOrWhiteSpace(GlobalSettings.Token))
                    return true;

                Tuple<string, string> kimlik = SakliKimlikleriOku();
                if (kimlik == null) return false;
                JObject giris = new JObject();
                giris["email"] = kimlik.Item1;
                giris["uye_sifre"] = kimlik.Item2;
                // Posted straight on the shared client, not through TokenluIstekAsync, so the
                // login gets no Bearer header, no retry and no session or shutdown checks.
                using (StringContent icerik = new StringContent(giris.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage yanit = await _http.PostAsync(LoginUrl, icerik, ct).ConfigureAwait(false))
                {
                    string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject jo;
                    try { jo = JObject.Parse(govde); } catch { return false; }   // login.php HTML hata sayfası döndürebilir.
                    // A success value that cannot be converted to bool throws, and the outer catch
                    // returns false.
                    if (jo["success"] != null && jo["success"].Value<bool>()
                        && jo["token"] != null && !string.IsNullOrWhiteSpace(jo["token"].ToString()))
                    {
                        GlobalSettings.Token = jo["token"].ToString();
                        _sonGirisUtc = DateTime.UtcNow;
                        return true;
                    }
                    return false;
                }
            }
            catch { return false; }
            finally { _girisKilidi.Release(); }
        }
    }
}
