/*
 * Reads a store's pending customer questions from the marketplace's ask-the-seller API, checks the
 * live status of a single question, posts seller answers, and fills in product images from the
 * merchant catalog. Store records come from a central list, and every call authenticates with
 * Basic credentials built from the store's Kimlik and Gizli. BekleyenSorulariGetirAsync pages
 * through the list and turns each JSON item into a PazaryeriSorusu through Ayikla, which also
 * stores a search link built from the SKU. UrunBilgisiDoldurAsync later parses that link back with
 * SkuWebUrldan to look the product up. Failures come back as text rather than exceptions, except
 * cancellation through the caller's token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Holds no instance state, only constants and two shared static clients, so one instance can
    /// serve every store; store credentials are attached to each request, not to the clients.
    /// </summary>
    public sealed class HepsiburadaSoruKaynagi : IPazaryeriSoruKaynagi
    {
        // Hepsiburada mağazaya bakan resmi API.
        private const string Kok = "https://api-asktoseller-merchant.hepsiburada.com/api/v1.0/issues";
        /// <summary>
        /// The store's merchant code is appended to this base as a path segment, followed by the
        /// lookup field and the paging query.
        /// </summary>
        private const string KatalogKok = "https://mpop.hepsiburada.com/product/api/products/all-products-of-merchant/";
        /// <summary>
        /// Shared client for the question endpoints, created with a 60-second span. A cancellation
        /// not caused by the caller's token is reported as the 60-second timeout in the paging and
        /// answer methods.
        /// </summary>
        private static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));

        /// <summary>
        /// Separate client with a 15-second span, so a slow catalog lookup for images gives up
        /// sooner than the question calls.
        /// </summary>
        private static readonly HttpClient _katalogHttp = GuvenliHttp.Olustur(TimeSpan.FromSeconds(15));

        /// <summary>
        /// Together with EnFazlaSayfa this caps one fetch at 50 × 10 = 500 questions.
        /// </summary>
        private const int SayfaBoyutu = 50;
        /// <summary>
        /// If all ten pages come back full, the loop ends and an over-limit message is set
        /// alongside the questions already read.
        /// </summary>
        private const int EnFazlaSayfa = 10; // ≤ 500 bekleyen soru

        /// <summary>
        /// Pazaryeri is copied into every store and question record built here; GorunenAd is the
        /// label used in status messages and in the central store lookup.
        /// </summary>
        public string Pazaryeri { get { return "hepsiburada"; } }
        public string GorunenAd { get { return "Hepsiburada"; } }
        public string KodPlatformu { get { return "Hepsiburada"; } }

        // ================= Mağaza listesi =================

        public async Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct)
        {
            // The central list is a JSON array; the merchant code in magaza_id also serves as the
            // API identity in Kimlik.
            JArray dizi = await PazaryeriSoruKaynaklari
                .MerkezdenMagazalarAsync("https://magaza-merkezi.example/opencart_pazaryeri_entegrasyonu/fetch_hepsiburada_magaza.php", GorunenAd, ct)
                .ConfigureAwait(false);

            List<SoruMagazasi> donus = new List<SoruMagazasi>();
            foreach (JToken t in dizi)
            {
                // Elements without magaza_id are skipped rather than failing the whole list; name
                // and key may stay null, and a missing key later stops UrunBilgisiDoldurAsync
                // early.
                string magaza = SoruJson.Oku(t, "magaza_id");
                if (magaza == null) continue;
                donus.Add(new SoruMagazasi
                {
                    Pazaryeri = Pazaryeri,
                    MagazaId = magaza,
                    MagazaAdi = SoruJson.Oku(t, "magaza_adi"),
                    Kimlik = magaza, // Hepsiburada: kimlik = merchant kodu
                    Gizli = SoruJson.Oku(t, "servis_anahtari")
                });
            }
            return donus;
        }

        // ================= Başlıklar =================

        // Basic = base64(merchantId:secretKey). merchantId ayrıca gider.
        private static void BasliklariKoy(HttpRequestMessage istek, SoruMagazasi m)
        {
            // Null parts become empty strings. Example: Kimlik "M1" and Gizli "k" give "M1:k",
            // which is UTF-8 encoded and then Base64 encoded.
            string kimlik = (m.Kimlik ?? "") + ":" + (m.Gizli ?? "");
            istek.Headers.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(kimlik)));
            // Headers go onto a fresh request message on every call, so nothing accumulates on the
            // shared client; the merchant code is also sent on its own in merchantId.
            istek.Headers.TryAddWithoutValidation("merchantId", m.Kimlik ?? "");
            istek.Headers.TryAddWithoutValidation("User-Agent", "pazarapi_dev");
            istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        // ================= Bekleyen sorular =================

        public async Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(SoruMagazasi magaza, CancellationToken ct)
        {
            // One result collects questions across all pages; when a later page fails, the
            // questions already read stay in it next to Hata.
            SoruCekimSonucu cikti = new SoruCekimSonucu();

            // Question pages are numbered from 1, while the catalog call asks for page=0.
            for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
            {
                // Checked before each page, so a cancellation between pages stops the loop without
                // sending another request.
                ct.ThrowIfCancellationRequested();
                // Cancellation through the caller's token is rethrown. Any other
                // OperationCanceledException, such as HttpClient's own timeout, becomes the
                // timeout message, and any other exception ends the fetch with its message.
                try
                {
                    // Example: page 3 requests ?status=1&page=3&size=50; the status value 1 is the
                    // same one SoruDurumuOkuAsync treats as open.
                    string url = Kok + "?status=1&page=" + sayfa + "&size=" + SayfaBoyutu;
                    using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        BasliklariKoy(istek, magaza);
                        using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                        {
                            // The body is read before the status check so a failure message can
                            // quote it.
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            int kod = (int)yanit.StatusCode;
                            if (!yanit.IsSuccessStatusCode)
                            {
                                // For 401 and 403 a fixed explanation about the key or permission
                                // is shown; any other code appends the first 200 characters of the
                                // body.
                                cikti.Hata = "HTTP " + kod +
                                    (kod == 401 || kod == 403
                                        ? " (servis anahtarı geçersiz ya da entegratöre \"Satıcıya Sor\" yetkisi açılmamış)"
                                        : ": " + PazaryeriSoruKaynaklari.Kisalt(govde, 200));
                                return cikti;
                            }

                            // A null result means no question array was found, which ends the
                            // fetch with an error instead of being treated as an empty page.
                            JArray dizi = SoruDizisiniBul(govde);
                            if (dizi == null)
                            {
                                cikti.Hata = "Hepsiburada beklenmeyen cevap verdi: " +
                                             PazaryeriSoruKaynaklari.Kisalt(govde, 200);
                                return cikti;
                            }
                            foreach (JToken t in dizi)
                            {
                                // Ayikla returns null for items without an issue number or any
                                // text, and those items are dropped silently.
                                PazaryeriSorusu soru = Ayikla(t, magaza);
                                if (soru != null) cikti.Sorular.Add(soru);
                            }
                            // A short page marks the end. Example: 120 pending questions arrive as
                            // 50, 50 and 20, and the third page stops the loop; exactly 100
                            // questions end on an empty third page.
                            if (dizi.Count < SayfaBoyutu) return cikti; // son sayfa
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { cikti.Hata = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı)."; return cikti; }
                catch (Exception ex) { cikti.Hata = ex.Message; return cikti; }
            }
            // Reached only when all ten pages were full; the 500 questions already read are
            // returned together with this warning.
            cikti.Hata = "Bekleyen soru sayısı " + (SayfaBoyutu * EnFazlaSayfa) + " sınırını aştı; liste yarım okundu.";
            return cikti;
        }

        private static JArray SoruDizisiniBul(string govde)
        {
            return SoruJson.DiziBul(govde);
        }

        private static string Oku(JToken t, params string[] yol)
        {
            return SoruJson.Oku(t, yol);
        }

        /// <summary>
        /// Delegates to SoruJson.TarihCevir; here it converts createdAt and expireDate.
        /// </summary>
        internal static DateTime? TarihCevir(string s)
        {
            return SoruJson.TarihCevir(s);
        }

        private PazaryeriSorusu Ayikla(JToken t, SoruMagazasi magaza)
        {
            // issueNumber becomes SoruId, which later goes into the status and answer URLs.
            string soruId = Oku(t, "issueNumber");
            if (soruId == null) return null;

            // Müşterinin ilk mesajı; yoksa son içerik.
            string metin = null;
            // conversations is looked up case-insensitively. The first message whose sender is
            // Customer or missing and whose content is not null supplies the question text.
            JArray conversations = (t as JObject)?.GetValue("conversations", StringComparison.OrdinalIgnoreCase) as JArray;
            if (conversations != null)
            {
                foreach (JToken c in conversations)
                {
                    string gonderen = Oku(c, "from");
                    if (gonderen == null || gonderen.Equals("Customer", StringComparison.OrdinalIgnoreCase))
                    {
                        metin = Oku(c, "content");
                        if (metin != null) break;
                    }
                }
            }
            // Falls back to lastContent; without any text the item is dropped.
            if (metin == null) metin = Oku(t, "lastContent");
            if (metin == null) return null;

            // sku is the fallback product code when stockCode is absent, and the search term of
            // WebUrl. Example: "AB 12" gives ara?q=AB%2012.
            string sku = Oku(t, "product", "sku");
            // A question counts as order-related when it has an orderNumber or when
            // SiparisKonusuMu accepts the subject description; expireDate becomes the answer
            // deadline that SoruDurumuOkuAsync also checks.
            PazaryeriSorusu soru = new PazaryeriSorusu
            {
                Pazaryeri = Pazaryeri,
                MagazaId = magaza.MagazaId,
                MagazaAdi = magaza.MagazaAdi,
                SoruId = soruId,
                SoruMetni = SoruJson.Temizle(metin),
                UrunAdi = SoruJson.Temizle(Oku(t, "product", "name")),
                UrunKodu = Oku(t, "product", "stockCode") ?? sku,
                WebUrl = sku == null ? null : "https://www.hepsiburada.com/ara?q=" + Uri.EscapeDataString(sku),
                OlusmaTarihi = TarihCevir(Oku(t, "createdAt")),
                SonCevapTarihi = TarihCevir(Oku(t, "expireDate")),
                SiparisleIlgili = Oku(t, "orderNumber") != null || PazaryeriSoruKaynaklari.SiparisKonusuMu(Oku(t, "subject", "description"))
            };
            // The product image is added after the object is built, through the shared helper.
            PazaryeriSoruKaynaklari.GorselEkle(soru, Oku(t, "product", "imageUrl"));
            return soru;
        }

        /// <summary>
        /// Reverses the link built in Ayikla. Example: "...ara?q=AB%2012&amp;x=1" is cut to
        /// "AB%2012" and unescaped to "AB 12". It returns null when the link is blank, has no ?q=,
        /// fails to unescape or leaves an empty code.
        /// </summary>
        private static string SkuWebUrldan(string webUrl)
        {
            if (string.IsNullOrWhiteSpace(webUrl)) return null;
            // Eklenen bağlantı: https://www.hepsiburada.com/ara?q=<sku>
            int ep = webUrl.IndexOf("?q=", StringComparison.OrdinalIgnoreCase);
            if (ep < 0) return null;
            string kod = webUrl.Substring(ep + 3);
            int amp = kod.IndexOf('&');
            if (amp >= 0) kod = kod.Substring(0, amp);
            // Any exception while unescaping yields null instead of propagating.
            try { kod = Uri.UnescapeDataString(kod).Trim(); } catch { return null; }
            return kod.Length == 0 ? null : kod;
        }

        /// <summary>
        /// Returns an already completed task; nothing is fetched for a question beyond what Ayikla
        /// read.
        /// </summary>
        public Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            return Task.FromResult(0);
        }

        public async Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // First merges the images split out of ResimUrl. If at least one exists and none
            // contains '{', the catalog is not queried at all.
            PazaryeriSoruKaynaklari.GorselEkle(soru, SoruGorselleri.Bol(soru.ResimUrl));
            if (soru.PazaryeriGorselleri.Count > 0 &&
                soru.PazaryeriGorselleri.TrueForAll(a => a.IndexOf('{') < 0))
                return; // gerçek görseller var

            // The note is cleared so a message from an earlier run does not remain; the catalog
            // needs both the merchant code and the key.
            soru.UrunBilgisiNotu = null;
            if (magaza == null || string.IsNullOrWhiteSpace(magaza.Kimlik) || string.IsNullOrWhiteSpace(magaza.Gizli))
            { soru.UrunBilgisiNotu = "mağazanın Hepsiburada API kimliği elde değil."; return; }

            // Aday kodlar: önce sorudaki ürün kodu (merchantSku), sonra ürün
            // bağlantısındaki "?q=<hbSku>" değeri.
            List<KeyValuePair<string, string>> adaylar = new List<KeyValuePair<string, string>>();
            // Candidates are tried in order: UrunKodu as merchantSku, then the code parsed from
            // WebUrl as hbSku. Because Ayikla may fill UrunKodu from sku, both can carry the same
            // value under different field names.
            if (!string.IsNullOrWhiteSpace(soru.UrunKodu))
                adaylar.Add(new KeyValuePair<string, string>("merchantSku", soru.UrunKodu.Trim()));
            string hbSku = SkuWebUrldan(soru.WebUrl);
            if (!string.IsNullOrWhiteSpace(hbSku))
                adaylar.Add(new KeyValuePair<string, string>("hbSku", hbSku));
            if (adaylar.Count == 0)
            { soru.UrunBilgisiNotu = "ürünün Hepsiburada kodu bilinmiyor."; return; }

            // Görsel bulan ilk aday kullanılır.
            string sonNot = null;
            // Each candidate gets a fresh list. The first one that yields images ends the method;
            // otherwise the note from the last attempt, or the default text, is kept.
            foreach (KeyValuePair<string, string> aday in adaylar)
            {
                ct.ThrowIfCancellationRequested();
                List<string> bulunan = new List<string>();
                sonNot = await KatalogGorselleriAsync(magaza, aday.Key, aday.Value, bulunan, ct).ConfigureAwait(false);
                if (bulunan.Count > 0)
                {
                    // Entries containing '{' are removed only once replacements are found, so they
                    // stay when the catalog gives nothing.
                    soru.PazaryeriGorselleri.RemoveAll(a => a.IndexOf('{') >= 0);
                    PazaryeriSoruKaynaklari.GorselEkle(soru, bulunan);
                    return;
                }
            }
            soru.UrunBilgisiNotu = sonNot ?? "Hepsiburada ürün görseli vermedi.";
        }

        /// <summary>
        /// Returns null when images were added to bulunan, otherwise a note that says why not.
        /// </summary>
        private static async Task<string> KatalogGorselleriAsync(
            SoruMagazasi m, string alan, string deger, List<string> bulunan, CancellationToken ct)
        {
            // Example: Kimlik " M1 ", field merchantSku and value "A/B" give
            // .../M1?merchantSku=A%2FB&page=0&size=20; only the first 20 rows are examined.
            string adres = KatalogKok + Uri.EscapeDataString((m.Kimlik ?? "").Trim()) +
                   "?" + alan + "=" + Uri.EscapeDataString(deger) + "&page=0&size=20";
            // Caller cancellation is rethrown; a client timeout or any other exception becomes a
            // note, so the caller can move on to the next candidate.
            try
            {
                using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, adres))
                {
                    // Unlike BasliklariKoy, both parts are trimmed here and no merchantId header
                    // is sent.
                    string kimlik = (m.Kimlik ?? "").Trim() + ":" + (m.Gizli ?? "").Trim();
                    istek.Headers.Authorization =
                        new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(kimlik)));
                    istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    istek.Headers.TryAddWithoutValidation("User-Agent", "pazarapi_dev");
                    using (HttpResponseMessage yanit = await _katalogHttp.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        int kod = (int)yanit.StatusCode;
                        string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (kod < 200 || kod > 299) return "katalog okunamadı (" + alan + ") — HTTP " + kod;

                        JToken yanitJ;
                        try { yanitJ = JToken.Parse(govde); } catch { return "katalog yanıtı okunamadı (" + alan + ")"; }

                        JObject yanitObj = yanitJ as JObject;
                        // Only an explicit boolean false in success counts as failure; a missing
                        // or non-boolean flag lets the body through.
                        if (yanitObj != null && yanitObj["success"] != null && yanitObj["success"].Type == JTokenType.Boolean && !(bool)yanitObj["success"])
                            return "katalog başarısız cevap verdi (" + alan + ")";

                        // The row array is accepted in several shapes, checked in this order: the
                        // root itself, then data, content, products, data.content and
                        // data.products.
                        JArray satirlar = (yanitJ as JArray)
                            ?? yanitJ["data"] as JArray ?? yanitJ["content"] as JArray ?? yanitJ["products"] as JArray
                            ?? yanitJ.SelectToken("data.content") as JArray
                            ?? yanitJ.SelectToken("data.products") as JArray;
                        if (satirlar == null) return "tanınmayan katalog yanıtı (" + alan + ")";
                        if (satirlar.Count == 0) return "ürün katalogda bulunamadı (" + alan + ")";

                        // Süzgeç uygulanmamış olabilir; satırın kodu doğrulanır.
                        string istenen = HepsiburadaGrupKodu.Norm(deger);
                        foreach (JToken satir in satirlar)
                        {
                            string gelen;
                            // For hbSku three field names are tried in order; for merchantSku only
                            // merchantSku is read.
                            if (alan == "hbSku") gelen = SoruJson.Oku(satir, "hbSku") ?? SoruJson.Oku(satir, "hepsiburadaSku") ?? SoruJson.Oku(satir, "sku");
                            else gelen = SoruJson.Oku(satir, "merchantSku");
                            if (!string.Equals(HepsiburadaGrupKodu.Norm(gelen), istenen, StringComparison.Ordinal)) continue;

                            GorselleriTopla(satir, bulunan);
                            return bulunan.Count > 0 ? null
                                 : "katalog satırında görsel alanı bulunamadı (" + alan + ")";
                        }
                        return "katalog yanıtında aranan ürün yok, süzgeç uygulanmamış olabilir (" + alan + ")";
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return "katalog okunamadı (" + alan + ") — " + (ex is OperationCanceledException ? "Hepsiburada zamanında yanıt vermedi." : ex.Message); }
        }

        // ================= Ürün görselleri (katalog) =================
        // Satır nesnesindeki görselleri bulur: görsel adlı alanlar, görsel uzantılı
        // "url" alanları ve name/key/attributeName + value çiftleri.
        private static void GorselleriTopla(JToken satir, List<string> bulunan)
        {
            // A row that is not an object or array yields nothing.
            JContainer kabuk = satir as JContainer;
            if (kabuk == null) return;

            // Declared as null first so the anonymous delegate can call itself for nested arrays
            // and objects.
            Action<JToken> degerAl = null;
            degerAl = delegate(JToken v)
            {
                if (v == null) return;
                if (v.Type == JTokenType.String)
                {
                    string s = v.ToString().Trim();
                    // Only strings starting with http or // are kept; duplicates are skipped and
                    // the order of discovery is preserved.
                    if ((s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("//", StringComparison.Ordinal))
                        && !bulunan.Contains(s)) bulunan.Add(s);
                }
                else if (v.Type == JTokenType.Array)
                {
                    foreach (JToken x in (JArray)v) degerAl(x);
                }
                else if (v.Type == JTokenType.Object)
                {
                    // For an object value, the first of url, imageUrl, link and value that is
                    // present is followed.
                    degerAl(v["url"] ?? v["imageUrl"] ?? v["link"] ?? v["value"]);
                }
            };

            // Walks the row and all its descendants. Properties whose names match GorselAdi give
            // their value, and a url property gives its value only when the string matches
            // GorselUzantisi. Nested values can be reached more than once, and the Contains check
            // keeps the list unique.
            foreach (JToken k in kabuk.DescendantsAndSelf())
            {
                JProperty p = k as JProperty;
                if (p != null)
                {
                    if (GorselAdi.IsMatch(p.Name)) degerAl(p.Value);
                    else if (string.Equals(p.Name, "url", StringComparison.OrdinalIgnoreCase) && p.Value.Type == JTokenType.String && GorselUzantisi.IsMatch(p.Value.ToString()))
                        degerAl(p.Value);
                    continue;
                }
                JObject uclu = k as JObject;
                if (uclu == null) continue;

                // Handles name/value pairs such as {"attributeName":"image1","value":...}; a name
                // that is not a plain value counts as empty and matches nothing.
                JValue ad = (uclu["name"] ?? uclu["key"] ?? uclu["attributeName"]) as JValue;
                string adi = ad == null || ad.Value == null ? "" : ad.Value.ToString();
                if (GorselAdi.IsMatch(adi.Trim()))
                    degerAl(uclu["value"]);
            }
        }

        /// <summary>
        /// Every outcome goes through DurumBilinmiyor, DurumAcik or DurumKapali; a missing or
        /// unrecognised status is never treated as closed.
        /// </summary>
        public async Task<SoruDurumOkuma> SoruDurumuOkuAsync(SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            if (magaza == null || string.IsNullOrWhiteSpace(soruId))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "mağaza ya da soru numarası yok");
            try
            {
                // The linked source adds a 20-second limit on top of the caller's token. When only
                // that limit fires, ct is not cancelled, so the general catch reports a timeout.
                using (CancellationTokenSource sinir = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    sinir.CancelAfter(TimeSpan.FromSeconds(20));
                    using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get,
                        Kok + "/" + Uri.EscapeDataString(soruId.Trim())))
                    {
                        BasliklariKoy(istek, magaza);
                        using (HttpResponseMessage yanit = await _http.SendAsync(istek, sinir.Token).ConfigureAwait(false))
                        {
                            int kod = (int)yanit.StatusCode;
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);

                            // The body is masked with GunlukMaskesi.Maskele before being cut to
                            // 160 characters.
                            if (kod < 200 || kod > 299)
                                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                                    "HTTP " + kod + ": " + PazaryeriSoruKaynaklari.Kisalt(GunlukMaskesi.Maskele(govde), 160));

                            JObject cevap;
                            try { cevap = SoruJson.NesneOku(govde); }
                            catch { return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "yanıt JSON nesnesi değil"); }

                            // When the top level has no status, a data object, if present, is used
                            // as the question.
                            JObject soru = cevap;
                            if (cevap.GetValue("status", StringComparison.OrdinalIgnoreCase) == null)
                            {
                                if (cevap.GetValue("data", StringComparison.OrdinalIgnoreCase) is JObject zarf) soru = zarf;
                            }
                            // Guards against a response about a different question; both numbers
                            // are trimmed and compared case-insensitively, and a missing number is
                            // accepted.
                            string sorunoOku = Oku(soru, "issueNumber") ?? Oku(soru, "number");
                            if (sorunoOku != null && !string.Equals(sorunoOku.Trim(), soruId.Trim(), StringComparison.OrdinalIgnoreCase))
                                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "yanıtta başka soru numarası var: " + sorunoOku);

                            // "status" düz değer ya da nesne ({id,value,name}) olabilir.
                            JToken durumToken = soru.GetValue("status", StringComparison.OrdinalIgnoreCase);
                            // For a status object, id, value and name are tried in that order.
                            string durum = durumToken == null || durumToken.Type == JTokenType.Null
                                ? null
                                : (durumToken is JObject ? Oku(durumToken, "id") ?? Oku(durumToken, "value") ?? Oku(durumToken, "name")
                                                          : durumToken.ToString().Trim());
                            if (string.IsNullOrWhiteSpace(durum)) return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "durum alanı yok");
                            // The last seller message goes into the answered, rejected and expired
                            // results; the expiry-based close passes null.
                            string sonCevap = SonSaticiMesaji(soru);
                            DateTime? sureSonu = TarihCevir(Oku(soru, "expireDate"));

                            // Normalises spelling before matching. Example: "Waiting_For_Answer"
                            // becomes "waitingforanswer".
                            string d = durum.Replace("_", "").Replace(" ", "").ToLowerInvariant();
                            // Açık görünen soruda expireDate geçmişse kapalı sayılır.
                            if (d == "1" || d == "waitingforanswer" || d == "waiting" || d == "open")
                            {
                                // expireDate is compared with local DateTime.Now.
                                if (sureSonu.HasValue && sureSonu.Value < DateTime.Now)
                                    return PazaryeriSoruKaynaklari.DurumKapali(durum + " (süre doldu)", null,
                                        "Bu sorunun cevap süresi dolmuş; cevabınız gönderilmedi.");

                                return PazaryeriSoruKaynaklari.DurumAcik(durum);
                            }
                            if (d == "2" || d == "answered")
                                return PazaryeriSoruKaynaklari.DurumKapali(durum, sonCevap,
                                    "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.");
                            if (d == "3" || d == "rejected")
                                return PazaryeriSoruKaynaklari.DurumKapali(durum, sonCevap,
                                    "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.");
                            if (d == "4" || d == "autoclosed" || d == "expired")
                                return PazaryeriSoruKaynaklari.DurumKapali(durum, sonCevap,
                                    "Bu sorunun cevap süresi dolmuş; cevabınız gönderilmedi.");
                            // Tanınmayan durum kapalı sayılmaz: bilinmiyor denir.
                            return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "tanınmayan durum: " + durum);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any failure other than caller cancellation becomes unknown, and the 20-second
                // limit or a client timeout reads as zaman aşımı.
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId,
                    ex is OperationCanceledException ? "zaman aşımı" : ex.Message);
            }
        }

        // Soru nesnesindeki conversations dizisinde satıcıya ait (from != Customer)
        // son mesaj.
        private static string SonSaticiMesaji(JObject soru)
        {
            // Unlike Ayikla, a message with no sender is skipped here, so only explicit
            // non-Customer senders count; the last non-null content wins.
            JArray mesajlar = soru.GetValue("conversations", StringComparison.OrdinalIgnoreCase) as JArray;
            if (mesajlar == null) return null;
            string son = null;
            foreach (JToken m in mesajlar)
            {
                string gonderen = Oku(m, "from");
                if (gonderen == null || gonderen.Equals("Customer", StringComparison.OrdinalIgnoreCase)) continue;
                string metin = Oku(m, "content");
                if (metin != null) son = SoruJson.Temizle(metin);
            }
            return son;
        }

        // ================= Cevap gönderme =================

        public async Task<string> CevapGonderAsync(SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct)
        {
            // The length is checked after trimming: 1 character is rejected, 2000 are accepted and
            // 2001 are rejected. A null soruId becomes empty in the URL.
            string metin = (cevap ?? "").Trim();
            if (metin.Length < 2) return "Cevap boş.";
            if (metin.Length > 2000) return "Cevap 2000 karakteri aşıyor.";

            try
            {
                // Example: soruId "A B" gives .../issues/A%20B/answer.
                string url = Kok + "/" + Uri.EscapeDataString(soruId ?? "") + "/answer";
                using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Post, url))
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    BasliklariKoy(istek, magaza);
                    // Çok-parçalı form; alan adı "Answer".
                    form.Add(new StringContent(metin, Encoding.UTF8), "Answer");
                    // The answer goes as a single multipart field, UTF-8 encoded.
                    istek.Content = form;

                    // A timeout does not show whether the answer arrived, which is why that
                    // message asks the user to check the panel before retrying.
                    using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        // Null means success; any string is the message to show. For 401 and 403
                        // the method returns without reading the body.
                        if (yanit.IsSuccessStatusCode) return null;
                        int kod = (int)yanit.StatusCode;
                        if (kod == 401 || kod == 403)
                            return "Mağaza API bilgileri geçersiz ya da \"Satıcıya Sor\" yetkisi kapalı (HTTP " + kod + ").";
                        string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return "Hepsiburada kabul etmedi (HTTP " + kod + "): " + PazaryeriSoruKaynaklari.Kisalt(govde, 300);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { return "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin."; }
            catch (Exception ex) { return "Gönderilemedi: " + ex.Message; }
        }

        /// <summary>
        /// Whole-name, case-insensitive match. Example: "images", "Image2" and "productImageLarge"
        /// match, "thumbnailImage" does not.
        /// </summary>
        private static readonly Regex GorselAdi = new Regex(@"^(image\d*|imageurl|imageurls|images|productimage\w*)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches .jpg, .jpeg, .png, .webp or .gif at the end or just before a query, or
        /// "productimages." anywhere in the string.
        /// </summary>
        private static readonly Regex GorselUzantisi = new Regex(@"\.(jpe?g|png|webp|gif)(\?|$)|productimages\.", RegexOptions.IgnoreCase);
    }
}
