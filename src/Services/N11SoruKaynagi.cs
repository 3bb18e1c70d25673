/*
 * Reads open product questions from the N11 marketplace for each store, fills in asker, date and
 * product data, reads a question's current state and posts answers. Store records come as a JSON
 * array from a central endpoint. Each store's appKey and appSecret then go into every SOAP
 * envelope that Zarf builds and CagirAsync sends. CagirAsync turns each reply into either the root
 * element or an error text. BekleyenSorulariGetirAsync produces the questions that
 * DetayDoldurAsync and UrunBilgisiDoldurAsync later complete. Failures are reported as text or
 * notes rather than thrown, except cancellation through the caller's token, which is rethrown
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// N11 <c>GetProductQuestionListRequest</c> / <c>SaveProductAnswerRequest</c>.
    /// SOAP/XML, uç nokta <c>https://api.n11.com/ws/productService/</c>, SOAPAction boş.
    /// Kimlik <c>auth.appKey</c> + <c>auth.appSecret</c>.
    /// </summary>
    public sealed class N11SoruKaynagi : IPazaryeriSoruKaynagi
    {
        /// <summary>
        /// Single SOAP endpoint shared by the list, detail and answer operations.
        /// </summary>
        private const string Uc = "https://api.n11.com/ws/productService/";
        /// <summary>
        /// Namespace bound to the "sch" prefix that wraps every operation element.
        /// </summary>
        private const string Sema = "http://www.n11.com/ws/schemas";
        /// <summary>
        /// With 50 questions per page and at most 10 pages, one fetch reads at most 500 open
        /// questions.
        /// </summary>
        private const int SayfaBoyutu = 50;
        private const int EnFazlaSayfa = 10;
        /// <summary>
        /// One static client serves every request from this class; the 60-second span given here
        /// matches the wording of the timeout messages below.
        /// </summary>
        private static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));

        public string Pazaryeri { get { return "n11"; } }
        public string GorunenAd { get { return "N11"; } }
        public string KodPlatformu { get { return "N11"; } }

        /// <summary>
        /// Entries without magaza_id are skipped; app_key and app_secret may stay null, which later
        /// methods check before calling N11.
        /// </summary>
        public async Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct)
        {
            JArray veri = await PazaryeriSoruKaynaklari.MerkezdenMagazalarAsync(
                "https://merkez.example/opencart_pazaryeri_entegrasyonu/n11/fetch_n11_magaza.php",
                GorunenAd, ct).ConfigureAwait(false);
            var liste = new List<SoruMagazasi>();
            foreach (JToken t in veri)
            {
                string id = SoruJson.Oku(t, "magaza_id");
                if (id == null) continue;
                liste.Add(new SoruMagazasi
                {
                    Pazaryeri = Pazaryeri,
                    MagazaId = id,
                    MagazaAdi = SoruJson.Oku(t, "magaza_adi"),
                    Kimlik = SoruJson.Oku(t, "app_key"),
                    Gizli = SoruJson.Oku(t, "app_secret"),
                });
            }
            return liste;
        }

        /// <summary>
        /// Escapes XML special characters so credentials, ids and answer text cannot break the
        /// envelope; null becomes an empty string.
        /// </summary>
        private static string Kacis(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }

        /// <summary>SOAP zarfı: <c>&lt;sch:...&gt;</c> altına auth + gövde.</summary>
        private static string Zarf(SoruMagazasi m, string islem, string icerik)
        {
            // The operation name goes in unescaped as both the opening and closing tag, and icerik
            // is inserted verbatim, so callers must escape any values they put into it.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                   "xmlns:sch=\"" + Sema + "\"><soapenv:Header/><soapenv:Body>" +
                   "<sch:" + islem + ">" +
                   "<auth><appKey>" + Kacis(m.Kimlik) + "</appKey><appSecret>" + Kacis(m.Gizli) + "</appSecret></auth>" +
                   icerik +
                   "</sch:" + islem + ">" +
                   "</soapenv:Body></soapenv:Envelope>";
        }

        /// <summary>Çağrı cevabı: cevap kök elementi + hata metni. Üç hata durumu ayrılır:
        /// SOAPFault, iş reddi (<c>result/status</c> başarısız) ve beklenmeyen cevap.</summary>
        private static async Task<Tuple<XElement, string>> CagirAsync(string zarf, CancellationToken ct)
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, Uc))
            {
                // Posted as text/xml with an empty quoted SOAPAction header, the SOAP 1.1
                // convention.
                istek.Content = new StringContent(zarf, Encoding.UTF8, "text/xml");
                istek.Headers.TryAddWithoutValidation("SOAPAction", "\"\"");
                using (HttpResponseMessage yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // The body is read whatever the status is, so fault text or the raw reply can
                    // be quoted in the error.
                    string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    XElement kok;
                    // A body that is not XML yields an error carrying the HTTP code and the first
                    // 200 characters of the reply.
                    try { kok = XDocument.Parse(govde).Root; }
                    catch
                    {
                        return Tuple.Create<XElement, string>(null,
                            "N11 beklenmeyen cevap verdi (HTTP " + (int)yanit.StatusCode + "): " +
                            PazaryeriSoruKaynaklari.Kisalt(govde, 200));
                    }

                    // The fault is checked before the HTTP status because SOAP 1.1 faults arrive
                    // with HTTP 500; checking the status first would hide the faultstring.
                    XElement hata = Ilk(kok, "Fault");
                    if (hata != null)
                        return Tuple.Create<XElement, string>(null,
                            "N11 isteği reddetti: " + PazaryeriSoruKaynaklari.Kisalt(Deger(hata, "faultstring") ?? hata.Value, 200));

                    if (!yanit.IsSuccessStatusCode)
                        return Tuple.Create<XElement, string>(null,
                            "N11 beklenmeyen cevap verdi (HTTP " + (int)yanit.StatusCode + "): " +
                            PazaryeriSoruKaynaklari.Kisalt(govde, 200));

                    // Durum taşımayan cevap başarılı sayılmaz; beklenmeyen sayılır.
                    XElement sonuc = Ilk(kok, "result");
                    string durum = Deger(sonuc, "status");
                    if (durum == null)
                        return Tuple.Create<XElement, string>(null,
                            "N11 beklenmeyen cevap verdi (HTTP " + (int)yanit.StatusCode + "): " +
                            PazaryeriSoruKaynaklari.Kisalt(govde, 200));
                    // The status comparison ignores case; on rejection errorMessage is shown, or
                    // the status value itself when there is none.
                    if (!durum.Equals("success", StringComparison.OrdinalIgnoreCase))
                        return Tuple.Create<XElement, string>(null,
                            "N11: " + (Deger(sonuc, "errorMessage") ?? durum));
                    // On success the whole root is returned and callers search it again with Ilk.
                    return Tuple.Create(kok, (string)null);
                }
            }
        }

        /// <summary>Ad alanından bağımsız, yerel adı eşleşen ilk eleman (kendisi dahil).</summary>
        private static XElement Ilk(XElement kok, string yerelAd)
        {
            // Walks the element and its descendants in document order, so the outermost and
            // earliest match wins; prefix and namespace are ignored.
            if (kok == null) return null;
            foreach (XElement e in kok.DescendantsAndSelf())
                if (e.Name.LocalName == yerelAd) return e;
            return null;
        }
        private static string Deger(XElement ust, string yerelAd)
        {
            // Looks only at direct children and returns the first trimmed value; an empty or
            // whitespace value is null, so callers treat null as absent.
            if (ust == null) return null;
            foreach (XElement e in ust.Elements())
                if (e.Name.LocalName == yerelAd)
                    return string.IsNullOrWhiteSpace(e.Value) ? null : e.Value.Trim();
            return null;
        }

        // ------------------------------------------------------------------
        public async Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(SoruMagazasi magaza, CancellationToken ct)
        {
            // Pages are zero-based; any error ends the loop and returns the questions gathered so
            // far together with Hata.
            var cikti = new SoruCekimSonucu();
            for (int sayfa = 0; sayfa < EnFazlaSayfa; sayfa++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    string icerik = "<productQuestionSearch><status>OPEN</status></productQuestionSearch>" +
                                    "<pagingData><currentPage>" + sayfa + "</currentPage><pageSize>" + SayfaBoyutu + "</pageSize></pagingData>";
                    Tuple<XElement, string> cevap = await CagirAsync(Zarf(magaza, "GetProductQuestionListRequest", icerik), ct).ConfigureAwait(false);
                    if (cevap.Item2 != null) { cikti.Hata = cevap.Item2; return cikti; }

                    // Counts every productQuestion element, skipped ones included, so the paging
                    // checks below compare against the true page size rather than the kept count.
                    int mesabeOlan = 0;
                    foreach (XElement soru in cevap.Item1.Descendants())
                    {
                        if (soru.Name.LocalName != "productQuestion") continue;
                        mesabeOlan++;
                        string id = Deger(soru, "id");
                        string metin0 = Deger(soru, "question");
                        // Questions without id or text are skipped, as are those that already
                        // carry an answer.
                        if (id == null || metin0 == null) continue;
                        if (Deger(soru, "answer") != null) continue;       // cevaplanmış olan elendi
                        string urunNo = Deger(soru, "productId");
                        string konu = Deger(soru, "questionSubject");
                        // The subject is prefixed unless the text already starts with it: subject
                        // "Kargo" and text "Ne zaman gelir?" give "Kargo: Ne zaman gelir?", while
                        // text "Kargo nerede?" stays as it is.
                        cikti.Sorular.Add(new PazaryeriSorusu
                        {
                            Pazaryeri = Pazaryeri, MagazaId = magaza.MagazaId, MagazaAdi = magaza.MagazaAdi,
                            SoruId = id,
                            SoruMetni = SoruJson.Temizle((konu != null && !metin0.StartsWith(konu, StringComparison.OrdinalIgnoreCase)
                                                         ? konu + ": " : "") + metin0),
                            SiparisleIlgili = PazaryeriSoruKaynaklari.SiparisKonusuMu(konu),
                            UrunAdi = SoruJson.Temizle(Deger(soru, "productTitle")),
                            UrunKodu = null,
                            WebUrl = urunNo == null ? null : "https://urun.n11.com/-P" + urunNo,
                        });
                    }
                    int sayfaToplami;
                    // Total pages come from pageCount under the first pagingData element in the
                    // reply.
                    string toplamTxt = Deger(Ilk(cevap.Item1, "pagingData"), "pageCount");
                    // pageCount yoksa yalnız eksik sayfa gelince durulur; varsa son sayfada durulur.
                    if (!int.TryParse(toplamTxt ?? "", out sayfaToplami))
                    {
                        // Without pageCount, a full page of 50 leads to the next page and a page
                        // of 37 ends the fetch.
                        if (mesabeOlan < SayfaBoyutu) return cikti;
                        continue;
                    }
                    // With pageCount 3, pages 0, 1 and 2 are read and the loop stops after page 2;
                    // an empty page stops it even when pageCount claims more.
                    if (mesabeOlan == 0 || sayfa + 1 >= sayfaToplami) return cikti;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { cikti.Hata = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı)."; return cikti; }
                catch (Exception ex) { cikti.Hata = ex.Message; return cikti; }
            }
            // Reached only after ten pages all continued; the 500 questions read so far are still
            // returned alongside this message.
            cikti.Hata = "Bekleyen soru sayısı " + EnFazlaSayfa * SayfaBoyutu + " sınırını aştı; liste yarım okundu.";
            return cikti;
        }

        // ------------------------------------------------------------------
        /// <summary>Soru detayından müşteri adı ve soru günü.</summary>
        public async Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // Best effort: any failure, rejection or missing element leaves the question
            // unchanged, and only the caller's cancellation escapes.
            try
            {
                var cevap = await CagirAsync(Zarf(magaza, "GetProductQuestionDetailRequest",
                    "<productQuestionId>" + Kacis(soru.SoruId) + "</productQuestionId>"), ct).ConfigureAwait(false);
                if (cevap.Item2 != null) return;
                XElement kok = Ilk(cevap.Item1, "productQuestion");
                if (kok == null) return;

                soru.Musteri = Deger(kok, "fullName");
                string tarih = Deger(kok, "questionDate");
                // Yalnız ilk 10 hane (gün) alınır.
                DateTime gun;
                // Only the first ten characters are parsed, exactly as yyyy-MM-dd, so any time or
                // zone part is dropped.
                if (tarih != null && tarih.Length >= 10 && DateTime.TryParseExact(tarih.Substring(0, 10), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out gun))
                {
                    soru.SoruGunu = gun.Date;
                    // For a question from an earlier day, the creation time is set to noon of that
                    // day; a question dated today keeps its existing OlusmaTarihi.
                    if (gun.Date < DateTime.Today)
                        soru.OlusmaTarihi = gun.Date.AddHours(12);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }

        /// <summary>Ürün adresinin sonundaki <c>-P</c> ekinden ürün numarası.</summary>
        private static string UrunNumarasi(string webUrl)
        {
            // Takes the digits after the last "-P": an address ending "-P12345" gives "12345", one
            // ending "-P12a" gives null, and one ending in "-P" alone gives null.
            if (string.IsNullOrWhiteSpace(webUrl)) return null;
            int konum = webUrl.LastIndexOf("-P", StringComparison.Ordinal);
            if (konum < 0 || konum + 2 >= webUrl.Length) return null;
            string no = webUrl.Substring(konum + 2).Trim();
            foreach (char c in no)
                if (c < '0' || c > '9') return null;
            return no;
        }

        /// <summary>Ürün bilgisi (stok kodu, görseller) N11 ürün sorgusundan; istek başlığında
        /// appkey/appsecret gönderilir, uygun ürün yoksa not düşülür.</summary>
        public async Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct)
        {
            // Images already in ResimUrl are added first; when both an image and a stock code are
            // present, no request is made.
            PazaryeriSoruKaynaklari.GorselEkle(soru, SoruGorselleri.Bol(soru.ResimUrl));
            if (!string.IsNullOrWhiteSpace(soru.ResimUrl) && !string.IsNullOrWhiteSpace(soru.UrunKodu))
                return;
            // Clears any note from an earlier attempt so only this attempt's outcome remains.
            soru.UrunBilgisiNotu = null;
            string urunNo = UrunNumarasi(soru.WebUrl);
            if (urunNo == null) { soru.UrunBilgisiNotu = "N11 ürün numarası bilinmiyor."; return; }
            if (string.IsNullOrWhiteSpace(magaza.Kimlik) || string.IsNullOrWhiteSpace(magaza.Gizli))
            { soru.UrunBilgisiNotu = "mağazanın N11 API kimliği elde değil."; return; }
            try
            {
                string url = "https://api.n11.com/ms/product-query?id=" + urunNo + "&sender=ALL&page=0&size=1";
                int httpKodu; string gvd;
                // The linked source cancels after 15 seconds or when ct is cancelled; a
                // cancellation not caused by ct is reported in the catch as a late reply.
                using (var sinir = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    sinir.CancelAfter(TimeSpan.FromSeconds(15));
                    // This query sends the credentials as headers rather than inside a SOAP
                    // envelope.
                    istek.Headers.TryAddWithoutValidation("appkey", magaza.Kimlik ?? "");
                    istek.Headers.TryAddWithoutValidation("appsecret", magaza.Gizli ?? "");
                    using (var yanit = await _http.SendAsync(istek, sinir.Token).ConfigureAwait(false))
                    { httpKodu = (int)yanit.StatusCode; gvd = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false); }
                }
                // A non-2xx reply becomes a note quoting the HTTP code and the first 160
                // characters of the body.
                if (httpKodu < 200 || httpKodu > 299)
                { soru.UrunBilgisiNotu = "ürün " + urunNo + " okunamadı — HTTP " + httpKodu + ": " + PazaryeriSoruKaynaklari.Kisalt(gvd, 160); return; }

                // Looks for the item in content whose n11ProductId equals the number exactly;
                // malformed JSON is treated the same as no match.
                JToken eslesen = null;
                try
                {
                    var kok = Newtonsoft.Json.Linq.JObject.Parse(gvd);
                    if (kok["content"] is JArray dizi)
                        foreach (JToken u in dizi)
                        {
                            string nid = SoruJson.Oku(u, "n11ProductId");
                            if (string.Equals(nid, urunNo, StringComparison.Ordinal)) { eslesen = u; break; }
                        }
                }
                catch (Newtonsoft.Json.JsonException) { }
                if (eslesen == null) { soru.UrunBilgisiNotu = "ürün " + urunNo + ": N11 yanıtında ürün yok."; return; }
                // Only missing fields are filled, so a stock code or images that are already known
                // are kept.
                if (string.IsNullOrWhiteSpace(soru.UrunKodu))
                    soru.UrunKodu = SoruJson.Oku(eslesen, "stockCode");
                if (string.IsNullOrWhiteSpace(soru.ResimUrl))
                {
                    var resimler = new List<string>();
                    if (eslesen["imageUrls"] is JArray resimDizi)
                        foreach (JToken r in resimDizi)
                        {
                            // Null entries and blank strings are skipped.
                            string s = r == null || r.Type == JTokenType.Null ? "" : r.ToString().Trim();
                            if (s.Length > 0) resimler.Add(s);
                        }
                    PazaryeriSoruKaynaklari.GorselEkle(soru, resimler);
                    // The note is set only if, after adding, the question still has no marketplace
                    // images.
                    if (soru.PazaryeriGorselleri.Count == 0) soru.UrunBilgisiNotu = "ürün " + urunNo + ": N11 görsel vermedi.";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { soru.UrunBilgisiNotu = "ürün " + urunNo + " okunamadı — " + (ex is OperationCanceledException ? "N11 zamanında yanıt vermedi." : ex.Message); }
        }

        // ------------------------------------------------------------------
        /// <summary>Soruya cevabı gönderir; başarıda null, aksi halde hata metni döner.</summary>
        public async Task<string> CevapGonderAsync(SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct)
        {
            // A trimmed answer shorter than two characters is rejected without a request, so a
            // single character counts as empty.
            string govde = (cevap ?? "").Trim();
            if (govde.Length < 2) return "Cevap boş.";
            try
            {
                string icerik = "<productQuestionId>" + Kacis(soruId) + "</productQuestionId>" +
                                "<answer>" + Kacis(govde) + "</answer>";
                Tuple<XElement, string> cevapT = await CagirAsync(Zarf(magaza, "SaveProductAnswerRequest", icerik), ct).ConfigureAwait(false);
                // Null means N11 accepted the answer; otherwise this is the fault, rejection or
                // unexpected-reply text from CagirAsync.
                return cevapT.Item2;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                // The timeout may have struck after N11 already stored the answer, so sending
                // again could post it twice.
                return "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.";
            }
            catch (Exception ex) { return "Gönderilemedi: " + ex.Message; }
        }

        /// <summary>Gönderimden önce soru durumu okunur: <c>answer</c> doluysa ya da
        /// <c>status=CLOSED</c> ise soru kapalı sayılır; <c>OPEN</c> ise açık.</summary>
        public async Task<SoruDurumOkuma> SoruDurumuOkuAsync(SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            // Missing store, question id or credentials give an unknown state without any request.
            if (magaza == null || string.IsNullOrWhiteSpace(soruId)) return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "mağaza ya da soru numarası yok");
            if (string.IsNullOrWhiteSpace(magaza.Kimlik) || string.IsNullOrWhiteSpace(magaza.Gizli))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "mağazanın N11 API kimliği elde değil");
            try
            {
                Tuple<XElement, string> cevap;
                using (var sinir = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The detail call is capped at 20 seconds, tighter than the client's own 60
                    // seconds.
                    sinir.CancelAfter(TimeSpan.FromSeconds(20));
                    cevap = await CagirAsync(Zarf(magaza, "GetProductQuestionDetailRequest",
                        "<productQuestionId>" + Kacis(soruId.Trim()) + "</productQuestionId>"), sinir.Token).ConfigureAwait(false);
                }
                if (cevap.Item2 != null) return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, cevap.Item2);
                XElement soru = Ilk(cevap.Item1, "productQuestion");
                if (soru == null) return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "yanıtta productQuestion yok");
                string yanitli = Deger(soru, "answer");
                string durum = Deger(soru, "status");
                // The answer is checked before the status, so an answered question counts as
                // closed whatever its status says, and its state is reported as ANSWERED when the
                // status is missing.
                if (yanitli != null) return PazaryeriSoruKaynaklari.DurumKapali(durum ?? "ANSWERED", SoruJson.Temizle(yanitli), "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.");
                if (durum != null && durum.Equals("CLOSED", StringComparison.OrdinalIgnoreCase)) return PazaryeriSoruKaynaklari.DurumKapali(durum, null, "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.");
                if (durum != null && durum.Equals("OPEN", StringComparison.OrdinalIgnoreCase)) return PazaryeriSoruKaynaklari.DurumAcik(durum);
                // Any status other than OPEN or CLOSED, or none at all, gives an unknown state
                // that names the value it saw.
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "durum belirsiz (status=" + (durum ?? "yok") + ", cevap yok)");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, ex is OperationCanceledException ? "zaman aşımı" : ex.Message); }
        }
    }
}
