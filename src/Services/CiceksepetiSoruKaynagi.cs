/*
 * Reads seller questions from the ÇiçekSepeti seller API for each store and sends answers back.
 * The store list and API keys come from a central service, and every marketplace request is built
 * by Istek with the store's key. AraliktakileriGetirAsync walks the question pages for a date
 * range and turns unanswered items into PazaryeriSorusu through Ayikla. CevapGonderAsync sends
 * each answer by PUT. Paging pauses between requests, and answers to the same store are spaced
 * through a static timestamp table that all instances share under one lock. Fetching and answering
 * report failures as messages rather than throwing, except when the caller cancels.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>ÇiçekSepeti Satıcı Soruları (seller-api). Kimlik mağazanın kendi satıcı API anahtarıyla
    /// yapılır: magaza.Gizli; magaza.Kimlik de user-agent olarak yollanır.
    /// • Tarih biçimi: önce epoch milisaniye ile istenir; HTTP 400 gelirse bir kez "yyyy-MM-dd" biçimine geçilir.
    /// • Cevap, answer alanında düz metin olarak PUT ile gönderilir.</summary>
    public sealed class CiceksepetiSoruKaynagi : IPazaryeriSoruKaynagi
    {
        /// <summary>
        /// Pause between consecutive page requests, and also the minimum gap
        /// CevapSirasiniBekleAsync keeps between answers to one store.
        /// </summary>
        private static readonly TimeSpan IstekArasi = TimeSpan.FromSeconds(5.5);
        /// <summary>
        /// Extra wait before an answer that got HTTP 429 is retried.
        /// </summary>
        private static readonly TimeSpan AyniIstekArasi = TimeSpan.FromSeconds(11);
        /// <summary>
        /// One client is shared by all instances; its 60-second timeout is the timeout the error
        /// messages below refer to.
        /// </summary>
        private static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));
        private static readonly object _cevapZamanKilidi = new object();
        /// <summary>
        /// Time of the last answer response per store id, matched case-insensitively; it is read
        /// and written only under _cevapZamanKilidi.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _sonCevapUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Waits until IstekArasi has passed since the store's last recorded answer, and returns at
        /// once if the store has no entry. Example: a last answer 2 seconds ago gives a 5.5 − 2 =
        /// 3.5 second delay, while one 6 seconds ago gives a negative gap and no wait.
        /// </summary>
        private static async Task CevapSirasiniBekleAsync(string zamanAnahtari, CancellationToken ct)
        {
            DateTime onceki;
            lock (_cevapZamanKilidi)
            {
                if (!_sonCevapUtc.TryGetValue(zamanAnahtari, out onceki)) return;
            }
            TimeSpan gecen = IstekArasi - (DateTime.UtcNow - onceki);
            if (gecen > TimeSpan.Zero) await Task.Delay(gecen, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Page cap for one range fetch; reaching it ends the loop with a partial-list error.
        /// </summary>
        private const int EnFazlaSayfa = 10;

        /// <summary>
        /// Number of days back from now that pending-question fetches cover; the page-cap message
        /// also quotes it.
        /// </summary>
        internal const int GunAraligi = 30;

        public string Pazaryeri { get { return "ciceksepeti"; } }
        public string GorunenAd { get { return "ÇiçekSepeti"; } }
        public string KodPlatformu { get { return "ÇiçekSepeti"; } }

        /// <summary>
        /// Throws if the reply can't be parsed, has no magazalar array, or its success field isn't
        /// "true". Entries without magaza_id are skipped, and the store id doubles as Kimlik, which
        /// Istek sends as the user-agent.
        /// </summary>
        public async Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct)
        {
            string yanit = await OturumServisi.TokenluPostAsync("https://www.privafen.com/opencart_pazaryeri_entegrasyonu/ciceksepeti/fetch_ciceksepeti_magaza.php", null, ct).ConfigureAwait(false);
            List<SoruMagazasi> cikti = new List<SoruMagazasi>();
            JObject r;
            try { r = JObject.Parse(yanit ?? ""); }
            catch { throw new Exception("ÇiçekSepeti mağaza listesi okunamadı."); }
            JArray liste = r["magazalar"] as JArray;
            if (liste == null || !string.Equals(SoruJson.Oku(r, "success"), "true", StringComparison.OrdinalIgnoreCase))
                throw new Exception("ÇiçekSepeti mağaza listesi alınamadı: " + (SoruJson.Oku(r, "message") ?? "merkez başarısız cevap verdi."));
            foreach (JToken t in liste)
            {
                string mid = SoruJson.Oku(t, "magaza_id");
                if (mid == null) continue;
                cikti.Add(new SoruMagazasi { Pazaryeri = Pazaryeri, MagazaId = mid, MagazaAdi = SoruJson.Oku(t, "magaza_adi"), Kimlik = mid, Gizli = SoruJson.Oku(t, "api_key") });
            }
            return cikti;
        }

        // Tüm istekler magaza.Gizli (mağazanın kendi satıcı API anahtarı) ile gider.
        private static HttpRequestMessage Istek(HttpMethod metod, SoruMagazasi m, string yol)
        {
            // Every path is appended to the same API base. A missing key is sent as an empty
            // header, and a blank Kimlik falls back to a fixed user-agent.
            var istek = new HttpRequestMessage(metod, "https://apis.ciceksepeti.com/api/v1" + yol);
            istek.Headers.TryAddWithoutValidation("x-api-key", m.Gizli ?? "");
            istek.Headers.TryAddWithoutValidation("user-agent", string.IsNullOrWhiteSpace(m.Kimlik) ? "PazarApi" : m.Kimlik);
            istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return istek;
        }

        /// <summary>
        /// Pending questions are the unanswered ones created in the last GunAraligi days, up to
        /// now.
        /// </summary>
        public Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(SoruMagazasi magaza, CancellationToken ct)
        {
            DateTimeOffset simdi = DateTimeOffset.Now;
            return AraliktakileriGetirAsync(magaza, simdi.AddDays(-GunAraligi), simdi, cevaplanmis: false, ct);
        }

        /// <summary>Verilen tarih aralığındaki soruları TAM SAYFALARIYLA çeker. cevaplanmis=false →
        /// bekleyenler; true → cevaplanmış olanlar (yalnız ID ve tarih alınır).
        ///
        /// İlk 400'de tarih biçimi değiştirilip sayfa yeniden denenir; diğer biçim de 400 verirse
        /// HTTP hatası olarak raporlanır. Dur koşulu: hasNextPage "true" değilse son sayfadır.
        /// Üst sınır: EnFazlaSayfa; dolunca hata yazılıp sonuç yarım gösterilir.</summary>
        internal async Task<SoruCekimSonucu> AraliktakileriGetirAsync(
            SoruMagazasi magaza, DateTimeOffset once, DateTimeOffset simdi, bool cevaplanmis, CancellationToken ct)
        {
            SoruCekimSonucu cikti = new SoruCekimSonucu();
            bool gunBicimi = false;   // false: epoch milisaniye, true: yyyy-MM-dd
            // Set when the first 400 switches the format; any later 400 in this call is then
            // reported as an ordinary HTTP error.
            bool bicimDenendi = false;
            for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Epoch mode sends both ends as milliseconds; day mode sends dates only and
                    // moves the end one day past now.
                    string bas = gunBicimi ? once.ToString("yyyy-MM-dd") : once.ToUnixTimeMilliseconds().ToString();
                    string bit = gunBicimi ? simdi.AddDays(1).ToString("yyyy-MM-dd") : simdi.ToUnixTimeMilliseconds().ToString();
                    string yol = "/sellerquestions?Answered=" + (cevaplanmis ? "true" : "false")
                               + "&CreateStartDate=" + bas + "&CreateEndDate=" + bit + "&Page=" + sayfa;
                    string gövde; int kod;
                    using (HttpRequestMessage istek = Istek(HttpMethod.Get, magaza, yol))
                    using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        gövde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        kod = (int)yanit.StatusCode;
                        if (kod == 400 && !bicimDenendi)
                        {
                            // Biçim bir kere denenir; diğer biçimle de 400 gelirse HTTP hatası olarak raporlanır.
                            bicimDenendi = true;
                            gunBicimi = !gunBicimi;
                            // Undoes the loop increment so the same page is fetched again, in the
                            // other format, after the pause.
                            sayfa--;
                            await Task.Delay(IstekArasi, ct).ConfigureAwait(false);
                            continue;
                        }
                        if (!yanit.IsSuccessStatusCode)
                        {
                            // 429 and auth failures get fixed notes; other statuses carry up to
                            // 200 characters of the response body.
                            cikti.Hata = "HTTP " + kod + (kod == 429 ? " (istek sınırı; sonraki turda yeniden denenecek)"
                                      : (kod == 401 || kod == 403) ? " (API anahtarı geçersiz)"
                                      : ": " + PazaryeriSoruKaynaklari.Kisalt(gövde, 200));
                            return cikti;
                        }
                    }
                    JObject kök;
                    try { kök = SoruJson.NesneOku(gövde); }
                    catch { cikti.Hata = "ÇiçekSepeti beklenmeyen cevap verdi: " + PazaryeriSoruKaynaklari.Kisalt(gövde, 200); return cikti; }
                    JToken items = kök.GetValue("items", StringComparison.OrdinalIgnoreCase);
                    JArray dizi = items as JArray;
                    // A page counts as well-formed if items is an array, items is an explicit
                    // null, or hasNextPage is present; anything else stops with an error. A page
                    // with null items adds no questions but can still continue through
                    // hasNextPage.
                    bool sayfaTam = dizi != null || items?.Type == JTokenType.Null || kök.GetValue("hasNextPage", StringComparison.OrdinalIgnoreCase) != null;
                    if (!sayfaTam)
                    {
                        cikti.Hata = "ÇiçekSepeti beklenmeyen cevap verdi: " + PazaryeriSoruKaynaklari.Kisalt(gövde, 200);
                        return cikti;
                    }
                    if (dizi != null)
                    {
                        foreach (JToken t in dizi)
                        {
                            // Answered mode keeps only the id and the date, and only for items
                            // marked answered or carrying an answer.
                            if (cevaplanmis)
                            {
                                string id = SoruJson.Oku(t, "id");
                                bool answered = string.Equals(SoruJson.Oku(t, "answered"), "true", StringComparison.OrdinalIgnoreCase) || SoruJson.Oku(t, "answer") != null;
                                if (id != null && answered)
                                    cikti.Sorular.Add(new PazaryeriSorusu { Pazaryeri = Pazaryeri, MagazaId = magaza.MagazaId, SoruId = id, OlusmaTarihi = SoruJson.TarihCevir(SoruJson.Oku(t, "questionDate")) });
                            }
                            else
                            {
                                PazaryeriSorusu soru = Ayikla(t, magaza);
                                if (soru != null) cikti.Sorular.Add(soru);
                            }
                        }
                    }
                    // Any value other than "true", including a missing field, ends paging without
                    // an error.
                    if (!string.Equals(SoruJson.Oku(kök, "hasNextPage"), "true", StringComparison.OrdinalIgnoreCase))
                        return cikti;  // hasNextPage yok → son sayfa
                    // Pause before the next page, to space requests to the API.
                    await Task.Delay(IstekArasi, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { cikti.Hata = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı)."; return cikti; }
                catch (Exception ex) { cikti.Hata = ex.Message; return cikti; }
            }
            // Sayfa üst sınırı doldu: daha fazla sayfa olabilirdi — yarım liste olduğu söylenir.
            cikti.Hata = "Son " + GunAraligi + " günde " + EnFazlaSayfa + " sayfadan fazla cevapsız soru var; liste yarım okundu.";
            return cikti;
        }

        /// <summary>
        /// Returns null for items without an id or text and for items already answered, so only
        /// pending questions are listed.
        /// </summary>
        private PazaryeriSorusu Ayikla(JToken t, SoruMagazasi magaza)
        {
            string kimlik = SoruJson.Oku(t, "id");
            string metin = SoruJson.Oku(t, "question");
            if (kimlik == null || metin == null) return null;
            if (string.Equals(SoruJson.Oku(t, "answered"), "true", StringComparison.OrdinalIgnoreCase)
                || SoruJson.Oku(t, "answer") != null) return null;   // cevaplanmış olan bekleyenlere girmez
            // A product url that doesn't start with http is treated as a site-relative path and
            // joined to the site root after its leading slashes are trimmed.
            string urunWeb = SoruJson.Oku(t, "product", "url");
            var soru = new PazaryeriSorusu
            {
                Pazaryeri = Pazaryeri, MagazaId = magaza.MagazaId, MagazaAdi = magaza.MagazaAdi, SoruId = kimlik,
                SoruMetni = SoruJson.Temizle(metin), UrunAdi = SoruJson.Temizle(SoruJson.Oku(t, "product", "name")),
                UrunKodu = SoruJson.Oku(t, "product", "code"),
                WebUrl = urunWeb == null ? null : (urunWeb.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? urunWeb : "https://www.ciceksepeti.com/" + urunWeb.TrimStart('/')),
                OlusmaTarihi = SoruJson.TarihCevir(SoruJson.Oku(t, "questionDate"))
            };
            // The item's image url is attached to the question here, so UrunBilgisiDoldurAsync can
            // later split it.
            PazaryeriSoruKaynaklari.GorselEkle(soru, SoruJson.Oku(t, "product", "imageUrl"));
            return soru;
        }

        /// <summary>
        /// There is nothing to fill in; the method completes at once.
        /// </summary>
        public Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct) { return Task.FromResult(0); }

        public Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // Splits the stored image url value into separate images; if none result, a note
            // records that the marketplace gave no image.
            PazaryeriSoruKaynaklari.GorselEkle(soru, SoruGorselleri.Bol(soru.ResimUrl));
            if (soru.PazaryeriGorselleri.Count == 0) soru.UrunBilgisiNotu = "ÇiçekSepeti ürün görseli vermedi.";
            return Task.FromResult(0);
        }

        public Task<SoruDurumOkuma> SoruDurumuOkuAsync(SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            // Reading a single question's status isn't supported, so the result is always unread
            // with DESTEKLENMIYOR.
            return Task.FromResult(new SoruDurumOkuma { Okundu = false, Durum = "DESTEKLENMIYOR" });
        }

        /// <summary>
        /// Returns null on success and a user-facing message otherwise. Trimmed text shorter than
        /// two characters is rejected as empty without sending any request.
        /// </summary>
        public async Task<string> CevapGonderAsync(SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct)
        {
            string metin = (cevap ?? "").Trim();
            if (metin.Length < 2) return "Cevap boş.";
            string govdeJson = new JObject { ["answer"] = metin, ["branchActionId"] = 1 }.ToString(Formatting.None);
            // The spacing key is the store id; a null store uses the empty key.
            string zamanAnahtari = magaza?.MagazaId ?? "";
            try
            {
                for (int deneme = 0; ; deneme++)
                {
                    // Each attempt, retries included, first waits out the store's answer spacing.
                    await CevapSirasiniBekleAsync(zamanAnahtari, ct).ConfigureAwait(false);
                    using (HttpRequestMessage istek = Istek(new HttpMethod("PUT"), magaza, "/sellerquestions/" + Uri.EscapeDataString(soruId ?? "")))
                    {
                        istek.Content = new StringContent(govdeJson, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                        {
                            // The time is recorded after every response, success or not, so the
                            // next answer to this store is spaced from this moment.
                            lock (_cevapZamanKilidi) _sonCevapUtc[zamanAnahtari] = DateTime.UtcNow;
                            if (yanit.IsSuccessStatusCode) return null;
                            int kod = (int)yanit.StatusCode;
                            if (kod == 401 || kod == 403) return "Mağaza API bilgileri geçersiz (HTTP " + kod + ").";
                            // A 429 is retried while deneme is 0 or 1, so there are at most three
                            // PUTs. Each retry waits 11 seconds and then the store spacing.
                            if (kod == 429 && deneme < 2) { await Task.Delay(AyniIstekArasi, ct).ConfigureAwait(false); continue; }
                            if (kod == 429) return "ÇiçekSepeti istek sınırı (HTTP 429); cevap gönderilemedi, yeniden onaylayın.";
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Any other failure status reports up to 300 characters of the
                            // response body.
                            return "ÇiçekSepeti kabul etmedi (HTTP " + kod + "): " + PazaryeriSoruKaynaklari.Kisalt(govde, 300);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { return "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin."; }
            catch (Exception ex) { return "Gönderilemedi: " + ex.Message; }
        }
    }
}
