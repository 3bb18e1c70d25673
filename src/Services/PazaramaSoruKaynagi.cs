/*
 * Reads pending customer questions from the Pazarama marketplace API for each store, checks a
 * single question's current state, and sends seller answers back. The store list comes from a
 * central endpoint. Every API call then goes through IstekAsync, which attaches a bearer token and
 * retries once with a fresh token on 401/403. The pending-question read pages through a search
 * endpoint and marks the result incomplete unless every page and the total count check out. A
 * static topic-name cache, filled at most once per six hours under a lock, decides whether a
 * question concerns an order.
 */
using System;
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
    /// Implements the question-source contract for one marketplace. Its only instance state is the
    /// constant identity properties, while the HTTP client and topic cache are static and shared by
    /// every instance.
    /// </summary>
    public sealed class PazaramaSoruKaynagi : IPazaryeriSoruKaynagi
    {
        private const string TabanAdres = "https://isortagimapi.pazarama.com";
        /// <summary>
        /// Central endpoint handed to the shared store loader. Its JSON rows are mapped to stores
        /// in MagazalariGetirAsync.
        /// </summary>
        private const string MagazaUcu =
            "https://www.magaza-merkezi.example/opencart_pazaryeri_entegrasyonu/pazarama/pazarama_aboneligi_bitmemis_magazalar.php";

        /// <summary>
        /// Page size for the pending-question search. It is also the page size of the single page
        /// that CevapMetniBulAsync reads.
        /// </summary>
        private const int SayfaBoyutu = 50;
        /// <summary>
        /// Together with SayfaBoyutu this caps a pending read at 20 × 50 = 1,000 questions. Asking
        /// for page 21 stops the read with an error instead.
        /// </summary>
        private const int EnFazlaSayfa = 20;     // 1.000 soru sınırı

        /// <summary>
        /// Created once with a 60-second setting and shared by all calls. Requests with no own time
        /// limit are bounded only by this client and the caller's token.
        /// </summary>
        private static readonly HttpClient _http =
            GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));

        public string Pazaryeri { get { return "pazarama"; } }
        public string GorunenAd { get { return "Pazarama"; } }
        public string KodPlatformu { get { return "Pazarama"; } }

        public async Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct)
        {
            // Loads the raw store rows. The boolean argument is passed through to the shared
            // loader unchanged.
            JArray depo = await PazaryeriSoruKaynaklari.MerkezdenMagazalarAsync(
                MagazaUcu, GorunenAd, ct, true).ConfigureAwait(false);
            var liste = new List<SoruMagazasi>();
            foreach (JToken t in depo)
            {
                string magazaId = SoruJson.Oku(t, "magaza_id");
                // Rows without magaza_id are dropped. Rows missing keys are still kept, because
                // the credential check happens later in each read or send method.
                if (magazaId == null) continue;
                liste.Add(new SoruMagazasi
                {
                    Pazaryeri = Pazaryeri,
                    MagazaId = magazaId,
                    MagazaAdi = SoruJson.Oku(t, "magaza_adi"),
                    Kimlik = SoruJson.Oku(t, "api_key"),
                    Gizli = SoruJson.Oku(t, "api_secret_key")
                });
            }
            return liste;
        }

        // Token + tek HTTP isteği. 401/403 gelirse token bir kez yenilenip tekrar denenir.
        //   Tuple(Kod, Metin)
        private static async Task<Tuple<int, string>> IstekAsync(
            HttpMethod metod, SoruMagazasi m, string yol,
            string jsonGovde, CancellationToken ct, TimeSpan? sureSiniri = null)
        {
            // The attempt counter lets only attempt 0 retry on 401/403. So a call makes at most
            // two HTTP requests, and a second rejection is returned to the caller as-is.
            for (int deneme = 0; ; deneme++)
            {
                string jetonu;
                try
                {
                    jetonu = await PazaramaTokenManager
                        .GetTokenAsync(m.Kimlik, m.Gizli).ConfigureAwait(false);
                }
                catch (Exception exTok)
                {
                    // token alınamadı: gerçek nedeni günlüğe dökelim
                    GelistiriciGunlugu.Yaz("[PZ-SORU] Pazarama token alınamadı (" + m + "): " +
                        PazaryeriSoruKaynaklari.Kisalt(GunlukMaskesi.Maskele(exTok.Message), 300));
                    // The real token error goes only to the developer log, masked and cut to 300
                    // characters. Callers get a TokenHatasi carrying the fixed, user-facing
                    // TokenHataMetni.
                    throw new TokenHatasi(TokenHataMetni);
                }
                // GetTokenAsync takes no cancellation token, so cancellation is checked here
                // before any request is built.
                ct.ThrowIfCancellationRequested();

                // A linked source lets an optional per-call limit cancel just this request while
                // the caller's token still works. It is disposed after every attempt, so each
                // retry gets a fresh limit.
                using (CancellationTokenSource sinir =
                    CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var istek = new HttpRequestMessage(metod, TabanAdres + yol))
                {
                    if (sureSiniri.HasValue) sinir.CancelAfter(sureSiniri.Value);
                    istek.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", jetonu);
                    istek.Headers.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));
                    if (jsonGovde != null)
                        istek.Content = new StringContent(jsonGovde, Encoding.UTF8,
                            "application/json");

                    using (HttpResponseMessage yanit =
                        await _http.SendAsync(istek, sinir.Token).ConfigureAwait(false))
                    {
                        int kod = (int)yanit.StatusCode;
                        // The body is read before the status is judged and is returned even for
                        // error codes, so callers can show the server's message.
                        string govde = await yanit.Content
                            .ReadAsStringAsync().ConfigureAwait(false);
                        // On the first 401/403 the cached token for these credentials is dropped
                        // and the loop fetches a new one. Without the Invalidate call the retry
                        // would reuse the same rejected token.
                        if ((kod == 401 || kod == 403) && deneme == 0)
                        {
                            PazaramaTokenManager.Invalidate(m.Kimlik, m.Gizli);
                            continue;
                        }
                        return Tuple.Create(kod, govde);
                    }
                }
            }
        }

        private const string TokenHataMetni =
            "Pazarama oturumu açılamadı; mağazanın Pazarama API bilgilerini kontrol edin (API anahtarları en fazla 1 yıl geçerli).";

        // Yanıtın başarı BAYRAĞI. Bayrak yoksa ya da true değilse işlem olmamıştır.
        // HTTP 200 başarı sayılmıyor.
        private static bool Basarili(JObject kok)
        {
            // The flag is looked up case-insensitively and must be a real JSON boolean true. A
            // string "true", a missing flag or a null body all count as failure, even with HTTP
            // 200.
            JToken t = kok?.GetValue("success", StringComparison.OrdinalIgnoreCase);
            return t != null && t.Type == JTokenType.Boolean && t.Value<bool>();
        }

        private static string SunucuMesaji(JObject kok, string govde)
        {
            // Tries four common message fields in order. If none exists, it falls back to the
            // first 200 characters of the raw body.
            return SoruJson.Oku(kok, "message") ?? SoruJson.Oku(kok, "userMessage")
                ?? SoruJson.Oku(kok, "error") ?? SoruJson.Oku(kok, "errorMessage")
                ?? PazaryeriSoruKaynaklari.Kisalt(govde, 200);
        }

        // ---- konular: kod değil AD ile oku ----
        private static readonly HashSet<string> BelgedekiSiparisKonulari =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "0ce396f6-9bb2-4a84-9448-ba0b16e3a6b8",
                "f153675f-0da8-4bef-80fb-cb0c291fb172"
            };

        /// <summary>
        /// Set once topics have loaded with at least one entry. After that KonulariHazirlaAsync
        /// returns at once for the rest of the process, so topic names are never refreshed.
        /// </summary>
        private static bool _konularHazir;
        private static readonly Dictionary<string, string> _konular =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _konuKilidi = new object();
        /// <summary>
        /// Time of the last load attempt. It is stamped before the request, so a failed or empty
        /// load also blocks the next try for six hours.
        /// </summary>
        private static DateTime _konuSonDeneme = DateTime.MinValue;

        private static async Task KonulariHazirlaAsync(SoruMagazasi m, CancellationToken ct)
        {
            // A lock cannot span an await, so the ready/throttle check and the time stamp happen
            // inside the lock and the request outside it. A concurrent caller inside the window
            // returns immediately and may see an empty map.
            lock (_konuKilidi)
            {
                if (_konularHazir) return;
                if (DateTime.Now - _konuSonDeneme < TimeSpan.FromHours(6)) return;
                _konuSonDeneme = DateTime.Now;
            }
            try
            {
                Tuple<int, string> yan = await IstekAsync(HttpMethod.Post, m,
                    "/QuestionAnswer/questionTopics", "{}", ct,
                    TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                // A non-2xx status, unparsable JSON or a missing array leaves the map as it was.
                // The next attempt is possible only after six hours.
                if (yan.Item1 < 200 || yan.Item1 > 299) return;
                JArray dizi = SoruJson.DiziBul(yan.Item2);
                if (dizi == null) return;
                lock (_konuKilidi)
                {
                    foreach (JToken t in dizi)
                    {
                        string id = SoruJson.Oku(t, "id");
                        string ad = SoruJson.Oku(t, "topic");
                        // Entries missing either id or name are skipped. A repeated id keeps the
                        // last name seen.
                        if (id != null && ad != null) _konular[id] = ad;
                    }
                    // Only a non-empty map marks the cache ready, so an empty topic list is
                    // retried after the six-hour wait.
                    if (_konular.Count > 0) _konularHazir = true;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }

        // Ad biliniyorsa ad; ad gelmediyse topicId bilinen anlamlar üzerinden.
        private static bool KonuSipariseMi(string topicId, string topicName)
        {
            // Order of checks: the given name first, then the cached name for the id, and only
            // then the fixed list of two ids. For example, if the cache maps an id to a non-order
            // name, the answer is false even when that id is in the fixed list.
            if (PazaryeriSoruKaynaklari.SiparisKonusuMu(topicName)) return true;
            if (string.IsNullOrWhiteSpace(topicId)) return false;
            string ad;
            // The id is trimmed so that padded ids from the API still match the cache keys. Reads
            // take the same lock as the writes in KonulariHazirlaAsync.
            lock (_konuKilidi) { _konular.TryGetValue(topicId.Trim(), out ad); }
            if (ad != null) return PazaryeriSoruKaynaklari.SiparisKonusuMu(ad);
            return BelgedekiSiparisKonulari.Contains(topicId.Trim());
        }

        // ================= BEKLEYEN SORULAR + SAYFALAMA =================
        public async Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(
            SoruMagazasi magaza, CancellationToken ct)
        {
            var cikti = new SoruCekimSonucu();
            // Without both credentials no request is made. The error is returned with an empty
            // question list.
            if (magaza == null || string.IsNullOrWhiteSpace(magaza.Kimlik) ||
                string.IsNullOrWhiteSpace(magaza.Gizli))
            {
                cikti.Hata = "mağazanın Pazarama API kimliği elde değil.";
                return cikti;
            }

            // Topic loading problems never stop the question read; only the caller's cancellation
            // passes through. Order detection then falls back to the fixed ids.
            try { await KonulariHazirlaAsync(magaza, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }

            // Counts distinct question ids across all pages, ignoring case. A question repeated on
            // two pages is counted once in the final completeness check.
            var okunan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int toplamSayisi = -1;
            int toplamSayfa = -1;

            for (int sayfa = 1; ; sayfa++)
            {
                ct.ThrowIfCancellationRequested();
                // The check runs before page 21 is requested. Questions from the first 20 pages
                // stay in cikti.Sorular alongside the error.
                if (sayfa > EnFazlaSayfa)
                {
                    cikti.Hata = "Bekleyen soru sayısı " + (EnFazlaSayfa * SayfaBoyutu) +
                        " sınırını aştı; liste yarım okundu.";
                    return cikti;
                }

                // Asks only for status 0, meaning open questions. The other filters are sent as
                // explicit JSON nulls and paging is 1-based.
                string istek = new JObject
                {
                    { "barcode", JValue.CreateNull() },
                    { "topicId", JValue.CreateNull() },
                    { "questionStartDate", JValue.CreateNull() },
                    { "questionEndDate", JValue.CreateNull() },
                    { "questionStatus", 0 },
                    { "pageIndex", sayfa },
                    { "pageSize", SayfaBoyutu }
                }.ToString(Newtonsoft.Json.Formatting.None);

                try
                {
                    // No per-call limit is given here, so a stall ends only through the shared
                    // client's timeout or the caller's token.
                    Tuple<int, string> yan = await IstekAsync(HttpMethod.Post, magaza,
                        "/QuestionAnswer/getApprovalAnswersByMerchantSearch", istek, ct)
                        .ConfigureAwait(false);
                    int kod = yan.Item1;
                    string govde = yan.Item2;
                    if (kod < 200 || kod > 299)
                    {
                        // For example, 429 gives "HTTP 429 (istek sınırı; …)". 401/403, which
                        // persisted after the token retry, is reported as an invalid key. Any
                        // other code, such as 500, appends up to 200 characters of the body.
                        cikti.Hata = "HTTP " + kod + ((kod == 429)
                            ? " (istek sınırı; sonraki turda yeniden denenecek)"
                            : (kod == 401 || kod == 403)
                                ? " (API anahtarı geçersiz)"
                                : ": " + PazaryeriSoruKaynaklari.Kisalt(govde, 200));
                        return cikti;
                    }

                    JObject kok;
                    try { kok = SoruJson.NesneOku(govde); }
                    catch
                    {
                        cikti.Hata = "Pazarama beklenmeyen cevap verdi: " +
                            PazaryeriSoruKaynaklari.Kisalt(govde, 200);
                        return cikti;
                    }

                    // success bayrağı yoksa liste OKUNMUŞ sayılmaz
                    if (!Basarili(kok))
                    {
                        // A 2xx response without a true success flag ends the read. Questions
                        // gathered from earlier pages are kept.
                        cikti.Hata = "Pazarama isteği reddetti: " + SunucuMesaji(kok, govde);
                        return cikti;
                    }

                    JObject data = kok.GetValue("data", StringComparison.OrdinalIgnoreCase)
                        as JObject;
                    JToken listeToken = data?.GetValue("approvalAnswersByMerchantSearchs",
                        StringComparison.OrdinalIgnoreCase);
                    JArray liste = listeToken as JArray;
                    // data yoksa ya da liste null olmayan bir dizi-dışı değerse cevap okunamamıştır
                    if (data == null || (listeToken != null &&
                        listeToken.Type != JTokenType.Null && liste == null))
                    {
                        // A missing or null list is accepted as an empty page. A list field
                        // holding a non-array value, or a missing data object, is treated as an
                        // unreadable response.
                        cikti.Hata = "Pazarama beklenmeyen cevap verdi: " +
                            PazaryeriSoruKaynaklari.Kisalt(govde, 200);
                        return cikti;
                    }

                    if (liste != null)
                        foreach (JToken t in liste)
                        {
                            // Ids are recorded before filtering. Rows that Ayikla rejects, such as
                            // answered ones, still count toward matching totalCount.
                            string id = SoruJson.Oku(t, "questionId");
                            if (id == null) continue;
                            // okunan tüm soru numaraları sayılır
                            okunan.Add(id);
                            PazaryeriSorusu s = Ayikla(t, magaza);
                            if (s != null) cikti.Sorular.Add(s);
                        }

                    JObject sayfaBilgi = data.GetValue("pageResponse",
                        StringComparison.OrdinalIgnoreCase) as JObject;
                    int ts, tp;
                    // Every page must carry integer totalCount and totalPages. Without them the
                    // read stops, because completeness could not be checked.
                    if (sayfaBilgi == null ||
                        !int.TryParse(SoruJson.Oku(sayfaBilgi, "totalCount") ?? "", out ts) ||
                        !int.TryParse(SoruJson.Oku(sayfaBilgi, "totalPages") ?? "", out tp))
                    {
                        cikti.Hata = "Pazarama sayfa bilgisi vermedi; listenin tamamı doğrulanamadı.";
                        return cikti;
                    }
                    // Overwritten on each page, so the figures from the last page read are the
                    // ones compared at the end.
                    toplamSayisi = ts;
                    toplamSayfa = tp;

                    // The loop stops on an empty page or when the page number reaches totalPages.
                    // For example, with totalPages 3 it stops after page 3, and with totalPages 0
                    // it stops after page 1.
                    if (liste == null || liste.Count == 0 || sayfa >= toplamSayfa)
                        break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException)
                {
                    // A cancellation not caused by the caller's token is the shared client's
                    // timeout, reported as a time-out rather than thrown.
                    cikti.Hata = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı).";
                    return cikti;
                }
                catch (TokenHatasi bir)
                {
                    cikti.Hata = bir.Message;
                    return cikti;
                }
                catch (Exception hata)
                {
                    cikti.Hata = hata.Message;
                    return cikti;
                }
            }

            // Okunan adet toplamın altındaysa liste EKSİK sayılır.
            if (toplamSayisi < 0 || okunan.Count < toplamSayisi)
                cikti.Hata = "Pazarama listesi eksik geldi (toplam " +
                    toplamSayisi + ", okunan " + okunan.Count + "); liste yarım sayıldı.";
            return cikti;
        }

        // status 0 şart; cevabı olan soru da elenir.
        private PazaryeriSorusu Ayikla(JToken t, SoruMagazasi magaza)
        {
            string soruId = SoruJson.Oku(t, "questionId");
            string soruMetni = SoruJson.Oku(t, "question");
            // Rows without an id or text are skipped. Rows whose status is not exactly the string
            // "0", or that already have an answer, are skipped too.
            if (soruId == null || soruMetni == null) return null;
            if (SoruJson.Oku(t, "questionStatus") != "0") return null;
            if (SoruJson.Oku(t, "answer") != null) return null;

            var soru = new PazaryeriSorusu
            {
                Pazaryeri = Pazaryeri,
                MagazaId = magaza.MagazaId,
                MagazaAdi = magaza.MagazaAdi,
                SoruId = soruId,
                SoruMetni = SoruJson.Temizle(soruMetni),
                UrunAdi = SoruJson.Temizle(SoruJson.Oku(t, "productName")),
                UrunKodu = SoruJson.Oku(t, "barcode"),
                Musteri = SoruJson.Oku(t, "maskedUserName"),
                OlusmaTarihi = SoruJson.TarihCevir(SoruJson.Oku(t, "questionDate")),
                SiparisleIlgili = KonuSipariseMi(SoruJson.Oku(t, "topicId"), null)
            };
            // Adds the row's product image, if any, to the question through the shared helper.
            PazaryeriSoruKaynaklari.GorselEkle(soru,
                SoruJson.Oku(t, "productImageUrl"));
            return soru;
        }

        // ================= TEK SORU OKUMA (QuestionId zorunlu) =================

        private static async Task<JObject> TekSoruOkuAsync(
            SoruMagazasi m, string soruId, CancellationToken ct)
        {
            // Reads one question by trimmed, URL-escaped id with a 20-second limit. This read is
            // shared by DetayDoldurAsync and SoruDurumuOkuAsync.
            Tuple<int, string> yan = await IstekAsync(HttpMethod.Get, m,
                "/QuestionAnswer/getApprovalAnswerById?questionId=" +
                Uri.EscapeDataString(soruId.Trim()), null, ct,
                TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            if (yan.Item1 < 200 || yan.Item1 > 299)
                throw new Exception("HTTP " + yan.Item1 + ": " +
                    PazaryeriSoruKaynaklari.Kisalt(GunlukMaskesi.Maskele(yan.Item2), 160));
            JObject kok = SoruJson.NesneOku(yan.Item2);
            if (!Basarili(kok))
                throw new Exception("başarısız cevap: " + SunucuMesaji(kok, yan.Item2));
            JObject data = kok.GetValue("data", StringComparison.OrdinalIgnoreCase) as JObject;
            if (data == null) throw new Exception("yanıtta data yok");
            string don = SoruJson.Oku(data, "questionId");
            // başka sorunun detayını başkasının altına YAZMAZ
            if (don != null && !string.Equals(don.Trim(), soruId.Trim(),
                StringComparison.OrdinalIgnoreCase))
                throw new Exception("yanıtta başka soru var: " + don);
            return data;
        }

        public async Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // Missing input is a silent no-op, because detail filling is optional on top of the
            // list data.
            if (magaza == null || soru == null || string.IsNullOrWhiteSpace(soru.SoruId)) return;
            try
            {
                JObject d = await TekSoruOkuAsync(magaza, soru.SoruId, ct)
                    .ConfigureAwait(false);
                // sipariş numarası (0/boş değilse) ya da sipariş konusu: siparişle ilgili
                string onum = SoruJson.Oku(d, "orderNumber");
                // An order number of "0" counts as none. The flag is only ever set to true here,
                // never cleared.
                if ((onum != null && onum != "0") ||
                    KonuSipariseMi(null, SoruJson.Oku(d, "topicName")))
                    soru.SiparisleIlgili = true;
                // Only empty fields are filled, so values already taken from the list row take
                // precedence.
                if (string.IsNullOrWhiteSpace(soru.Musteri))
                    soru.Musteri = SoruJson.Oku(d, "maskedUserName");
                if (string.IsNullOrWhiteSpace(soru.UrunKodu))
                    soru.UrunKodu = SoruJson.Oku(d, "barcode");
                if (soru.PazaryeriGorselleri.Count == 0)
                    PazaryeriSoruKaynaklari.GorselEkle(soru, SoruJson.Oku(d, "productImageUrl"));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* liste verisi elde */ }
        }

        // ================= ÜRÜN DAĞARCIĞI =================
        public Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // No request is made here. Images come from the question's own ResimUrl split by
            // SoruGorselleri.Bol, and a note is set when none result.
            PazaryeriSoruKaynaklari.GorselEkle(soru, SoruGorselleri.Bol(soru.ResimUrl));
            if (soru.PazaryeriGorselleri.Count == 0)
                soru.UrunBilgisiNotu = "Pazarama ürün görseli vermedi.";
            // Returns an already-completed task, because the work is synchronous.
            return Task.FromResult(0);
        }

        // ---------------------------------------------------------------------
        // SORUNUN DURUMU — yalnız o SORUNUN KENDİ DETAYI OKUNUR
        // ---------------------------------------------------------------------
        // questionStatus: 0 = açık; 1/2 = başka yerden cevaplanmış; 3 = kapatılmış;
        // tanınmayan ya da okunamayan durum BİLİNMİYOR kalır.

        public async Task<SoruDurumOkuma> SoruDurumuOkuAsync(
            SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            // Input and credential gaps produce an "unknown" state instead of an exception, so
            // callers can handle them like other unreadable states.
            if (magaza == null || string.IsNullOrWhiteSpace(soruId))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                    "mağaza ya da soru numarası yok");
            if (string.IsNullOrWhiteSpace(magaza.Kimlik) || string.IsNullOrWhiteSpace(magaza.Gizli))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                    "mağazanın Pazarama API kimliği elde değil");

            try
            {
                // The state is read from the question's own detail, not from the list search.
                JObject d = await TekSoruOkuAsync(magaza, soruId, ct).ConfigureAwait(false);
                string durum = SoruJson.Oku(d, "questionStatus");
                switch (durum)
                {
                    case "0":
                        return PazaryeriSoruKaynaklari.DurumAcik(durum);
                    case "1":
                    case "2":
                        // cevap metni aynı mağazanın listesinde barkod + durumla aranır;
                        // bulunmazsa boş kalır, soru yine de kapalı sayılır.
                        string cevap = await CevapMetniBulAsync(
                            magaza, soruId, SoruJson.Oku(d, "barcode"), durum, ct)
                            .ConfigureAwait(false);
                        return PazaryeriSoruKaynaklari.DurumKapali(durum, cevap,
                            "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.");
                    case "3":
                        return PazaryeriSoruKaynaklari.DurumKapali(durum, null,
                            "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.");
                    default:
                        return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                            "tanınmayan durum: " + (durum == null ? "yok" : durum));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception hata)
            {
                // A non-caller cancellation here is the 20-second limit in TekSoruOkuAsync,
                // reported as a time-out.
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                    hata is OperationCanceledException ? "zaman aşımı" : hata.Message);
            }
        }

        private static async Task<string> CevapMetniBulAsync(
            SoruMagazasi m, string soruId, string barkod, string durum, CancellationToken ct)
        {
            // Without a barcode the search cannot be narrowed, so no request is made.
            if (string.IsNullOrWhiteSpace(barkod)) return null;
            try
            {
                int t;
                string istek = new JObject
                {
                    { "barcode", barkod },
                    { "topicId", JValue.CreateNull() },
                    { "questionStartDate", JValue.CreateNull() },
                    { "questionEndDate", JValue.CreateNull() },
                    { "questionStatus", int.TryParse(durum, out t) ? (JToken)t : JValue.CreateNull() },
                    { "pageIndex", 1 },
                    { "pageSize", SayfaBoyutu }
                }.ToString(Newtonsoft.Json.Formatting.None);

                // Only the first page of 50 is read. An answer for a question further down that
                // product's list is not found and null is returned.
                Tuple<int, string> yan = await IstekAsync(HttpMethod.Post, m,
                    "/QuestionAnswer/getApprovalAnswersByMerchantSearch", istek, ct,
                    TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                if (yan.Item1 < 200 || yan.Item1 > 299) return null;
                JToken kok = SoruJson.NesneOku(yan.Item2);
                // SelectToken matches property names by exact case, unlike the case-insensitive
                // GetValue lookups in the other methods.
                JArray liste = kok.SelectToken("data.approvalAnswersByMerchantSearchs") as JArray;
                if (liste == null) return null;
                foreach (JToken t2 in liste)
                    if (string.Equals(SoruJson.Oku(t2, "questionId"), soruId.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                        return SoruJson.Temizle(SoruJson.Oku(t2, "answer"));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
            return null;
        }

        // ================= CEVAP GÖNDER =================
        // metot PUT; gövde questionId + text.
        public async Task<string> CevapGonderAsync(
            SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct)
        {
            // The answer is trimmed first, so an answer of one visible character, such as " a ",
            // is rejected as empty.
            string metin = (cevap ?? "").Trim();
            if (metin.Length < 2) return "Cevap boş.";
            if (magaza == null || string.IsNullOrWhiteSpace(magaza.Kimlik) ||
                string.IsNullOrWhiteSpace(magaza.Gizli))
                return "Mağazanın Pazarama API bilgileri bulunamadı.";

            try
            {
                string istek = new JObject
                {
                    { "questionId", (soruId ?? "").Trim() },
                    { "text", metin }
                }.ToString(Newtonsoft.Json.Formatting.None);

                // No per-call limit is set, so the shared client's timeout applies, and IstekAsync
                // has already retried once on 401/403.
                Tuple<int, string> yan = await IstekAsync(new HttpMethod("PUT"), magaza,
                    "/QuestionAnswer/sellerAnswer", istek, ct).ConfigureAwait(false);
                int kod = yan.Item1;
                string govde = yan.Item2;

                // Reaching this line means the request was still rejected after the fresh-token
                // retry in IstekAsync.
                if (kod == 401 || kod == 403)
                    return "Mağaza API bilgileri geçersiz (HTTP " + kod + ").";
                if (kod == 429)
                    return "Pazarama istek sınırı (HTTP 429); cevap gönderilemedi, yeniden onaylayın.";
                if (kod < 200 || kod > 299)
                {
                    JObject hataKok = null;
                    // Parses the error body if it is JSON, so the server's message can be shown.
                    // Otherwise the raw body is used, cut to 300 characters.
                    try { hataKok = SoruJson.NesneOku(govde); } catch { }
                    return "Pazarama kabul etmedi (HTTP " + kod + "): " +
                        PazaryeriSoruKaynaklari.Kisalt(
                            hataKok != null ? SunucuMesaji(hataKok, govde) : govde, 300);
                }
                // Gövde success bayrağı bildiriyorsa ona uyulur; tanınmayan 2xx
                // başarı sayılmaz, cevap ulaşmış olabilir.
                JObject gonderiKok;
                try { gonderiKok = SoruJson.NesneOku(govde); } catch { gonderiKok = null; }
                JToken bayrak =
                    gonderiKok?.GetValue("success", StringComparison.OrdinalIgnoreCase);
                // A null return means success. A boolean false returns the server's message.
                if (bayrak != null && bayrak.Type == JTokenType.Boolean)
                    return bayrak.Value<bool>() ? null
                        : "Pazarama kabul etmedi: " + SunucuMesaji(gonderiKok, govde);
                // A 2xx without a boolean flag is not taken as success. The message warns that the
                // answer may have arrived, to avoid double posting.
                return "Pazarama yanıtı tanınmadı (HTTP " + kod +
                    "). Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                // After a time-out the request may already have been processed, so the text asks
                // for a check before re-confirming.
                return "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. " +
                    "Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.";
            }
            catch (TokenHatasi bir)
            {
                return bir.Message;
            }
            catch (Exception hata)
            {
                return "Gönderilemedi: " + hata.Message;
            }
        }

        /// <summary>
        /// Carries only the fixed TokenHataMetni. This lets callers tell credential failures apart
        /// from other errors and show that text directly.
        /// </summary>
        private sealed class TokenHatasi : Exception
        {
            public TokenHatasi(string m) : base(m) { }
        }
    }

    /// <summary>
    /// State of one question as read from a marketplace. In this file it is produced only through
    /// the DurumAcik, DurumKapali and DurumBilinmiyor helpers.
    /// </summary>
    public sealed class SoruDurumOkuma
    {
        public bool Okundu;
        public bool Acik;
        public string Durum;
        public string CevapMetni;
        public string Aciklama;
        public int HttpKodu;
        public DateTime? CevapTarihi;
        public bool CevapReddedildi;
        public string RedSebebi;
    }
}
