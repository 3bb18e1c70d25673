/*
 * Reads unanswered product questions from İdefix stores, checks a single question's current state,
 * and posts answers. The store list and each store's key and secret come from a central server
 * through OturumServisi.TokenluPostAsync. Every İdefix call is then built by Istek, which signs it
 * with a header derived from that key pair. All calls share one static HttpClient.
 * BekleyenSorulariGetirAsync pages through the last 30 days and uses Ayikla to drop answered or
 * archived questions. SoruDurumuOkuAsync re-reads one question and reports it as waiting, closed,
 * or unknown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class IdefixSoruKaynagi : IPazaryeriSoruKaynagi
    {
        /// <summary>
        /// Created with a 60-second span, which the timeout messages below refer to, and shared by
        /// every request from this class.
        /// </summary>
        private static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));
        /// <summary>
        /// Together with EnFazlaSayfa this caps one fetch at 50 × 10 = 500 questions per store.
        /// </summary>
        private const int SayfaBoyutu = 50;
        private const int EnFazlaSayfa = 10;
        internal const int GunAraligi = 30;

        public string Pazaryeri { get { return "idefix"; } }
        public string GorunenAd { get { return "İdefix"; } }
        public string KodPlatformu { get { return "İdefix"; } }

        /// <summary>
        /// Posts with no body and expects an object holding success "true" and a "magazalar" array.
        /// Any other shape throws, using the server's "message" when there is one. Entries without
        /// magaza_id are skipped, and api_key and api_secret_key are copied into Kimlik and Gizli.
        /// </summary>
        public async Task<List<SoruMagazasi>> MagazalariGetirAsync(CancellationToken ct)
        {
            string cevap = await OturumServisi.TokenluPostAsync("https://www.merkez-sunucu.example/opencart_pazaryeri_entegrasyonu/idefix/fetch_idefix_magaza.php", null, ct).ConfigureAwait(false);
            var liste = new List<SoruMagazasi>();
            JObject kok;
            // A null reply becomes "", which fails to parse and is reported as an unreadable list.
            try { kok = JObject.Parse(cevap ?? ""); }
            catch { throw new Exception("İdefix mağaza listesi okunamadı."); }
            var magazalar = kok["magazalar"] as JArray;
            if (magazalar == null || !string.Equals(SoruJson.Oku(kok, "success"), "true", StringComparison.OrdinalIgnoreCase))
                throw new Exception("İdefix mağaza listesi alınamadı: " + (SoruJson.Oku(kok, "message") ?? "merkez başarısız cevap verdi."));
            foreach (var t in magazalar)
            {
                string id = SoruJson.Oku(t, "magaza_id");
                if (id != null) liste.Add(new SoruMagazasi { Pazaryeri = Pazaryeri, MagazaId = id, MagazaAdi = SoruJson.Oku(t, "magaza_adi"), Kimlik = SoruJson.Oku(t, "api_key"), Gizli = SoruJson.Oku(t, "api_secret_key") });
            }
            return liste;
        }

        /// <summary>
        /// Each request gets an X-API-KEY value that IdefixApiClient.TokenUret computes from the
        /// store's Kimlik and Gizli. The caller owns the returned message and disposes it.
        /// </summary>
        private static HttpRequestMessage Istek(HttpMethod metod, SoruMagazasi m, string yol)
        {
            var r = new HttpRequestMessage(metod, "https://merchantapi.idefix.com" + yol);
            r.Headers.TryAddWithoutValidation("X-API-KEY", IdefixApiClient.TokenUret(m.Kimlik, m.Gizli));
            r.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return r;
        }

        /// <summary>
        /// Errors are not thrown but put in Hata, while questions gathered from earlier pages stay
        /// in Sorular. For example, 120 questions give two full pages of 50, and page 3 returns 20,
        /// which ends the loop with all 120 collected.
        /// </summary>
        public async Task<SoruCekimSonucu> BekleyenSorulariGetirAsync(SoruMagazasi magaza, CancellationToken ct)
        {
            var cikti = new SoruCekimSonucu();
            // Computed once so that every page filters on the same start time: local now minus 30
            // days, in Unix milliseconds.
            long baslangic = DateTimeOffset.Now.AddDays(-GunAraligi).ToUnixTimeMilliseconds();
            for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
            {
                // Caller cancellation is checked before each page request.
                ct.ThrowIfCancellationRequested();
                string yol = "/pim/vendor/" + Uri.EscapeDataString(magaza.MagazaId) + "/question/filter?page=" + sayfa + "&limit=" + SayfaBoyutu + "&sort=newest&startDate=" + baslangic;
                // Cancellation by the caller is rethrown. Any other OperationCanceledException is
                // treated as the 60-second client timeout, and every other exception's message
                // becomes Hata.
                try
                {
                    using (var istek = Istek(HttpMethod.Get, magaza, yol))
                    using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        string cevap = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int kod = (int)yanit.StatusCode;
                        if (!yanit.IsSuccessStatusCode)
                        {
                            // For 401 or 403 the body is replaced with an invalid-key note. Other
                            // codes include the body shortened to 200 characters.
                            cikti.Hata = "HTTP " + kod + (kod == 401 || kod == 403 ? " (API anahtarı geçersiz)" : ": " + PazaryeriSoruKaynaklari.Kisalt(cevap, 200));
                            return cikti;
                        }
                        // DiziBul locates the question array in the reply. A null result means the
                        // reply had no recognisable list.
                        var dizi = SoruJson.DiziBul(cevap);
                        if (dizi == null) { cikti.Hata = "İdefix beklenmeyen cevap verdi: " + PazaryeriSoruKaynaklari.Kisalt(cevap, 200); return cikti; }
                        foreach (var t in dizi)
                        {
                            var soru = Ayikla(t, magaza);
                            if (soru != null) cikti.Sorular.Add(soru);
                        }
                        // A page shorter than SayfaBoyutu is the last one. A full page means
                        // another may follow.
                        if (dizi.Count < SayfaBoyutu) return cikti;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { cikti.Hata = "Pazaryeri 60 saniyede cevap vermedi (zaman aşımı)."; return cikti; }
                catch (Exception ex) { cikti.Hata = ex.Message; return cikti; }
            }
            // Reached only after ten full pages, so the list may have been cut off at 500.
            cikti.Hata = "Son " + GunAraligi + " günde " + (SayfaBoyutu * EnFazlaSayfa) + " sorudan fazlası var; liste yarım okundu.";
            return cikti;
        }

        /// <summary>
        /// Returns null when id or question text is missing, when productQuestionAnswer holds at
        /// least one answer, or when isArchived is "true". Only the remaining questions count as
        /// pending.
        /// </summary>
        private PazaryeriSorusu Ayikla(JToken t, SoruMagazasi magaza)
        {
            string id = SoruJson.Oku(t, "id"), metin = SoruJson.Oku(t, "question");
            if (id == null || metin == null) return null;
            // The key lookup ignores case. A token that is not an object yields null here, so it
            // is not filtered out as answered.
            var cevaplar = (t as JObject)?.GetValue("productQuestionAnswer", StringComparison.OrdinalIgnoreCase) as JArray;
            if (cevaplar != null && cevaplar.Count > 0) return null;
            if (string.Equals(SoruJson.Oku(t, "isArchived"), "true", StringComparison.OrdinalIgnoreCase)) return null;
            // The product may be a plain string or an object carrying name or title. The first
            // non-null form wins.
            string urun = SoruJson.Oku(t, "product") ?? SoruJson.Oku(t, "product", "name") ?? SoruJson.Oku(t, "product", "title");
            // The customer name is hidden only when showMyName is explicitly "false". A missing
            // flag counts as showing it.
            bool goster = !string.Equals(SoruJson.Oku(t, "showMyName"), "false", StringComparison.OrdinalIgnoreCase);
            return new PazaryeriSorusu { Pazaryeri = Pazaryeri, MagazaId = magaza.MagazaId, MagazaAdi = magaza.MagazaAdi, SoruId = id, SoruMetni = SoruJson.Temizle(metin), UrunAdi = SoruJson.Temizle(urun), UrunKodu = SoruJson.Oku(t, "vendorStockCode") ?? SoruJson.Oku(t, "product", "vendorStockCode"), Musteri = goster ? SoruJson.Oku(t, "customerName") : null, OlusmaTarihi = SoruJson.TarihCevir(SoruJson.Oku(t, "createdAt")) };
        }

        /// <summary>
        /// Both hooks finish at once because Ayikla already fills every field this source supports.
        /// </summary>
        public Task DetayDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct) { return Task.FromResult(0); }
        public Task UrunBilgisiDoldurAsync(SoruMagazasi magaza, PazaryeriSorusu soru, CancellationToken ct) { return Task.FromResult(0); }

        /// <summary>
        /// Returns null on success and a user-facing message otherwise. After trimming, an answer
        /// under two characters, such as "a", is rejected before any request is made. The body is
        /// {"answer_body": text}.
        /// </summary>
        public async Task<string> CevapGonderAsync(SoruMagazasi magaza, string soruId, string cevap, CancellationToken ct)
        {
            string metin = (cevap ?? "").Trim();
            if (metin.Length < 2) return "Cevap boş.";
            // A timeout here is reported as possibly delivered, because the request may have
            // reached İdefix before the wait ran out.
            try
            {
                string yol = "/pim/vendor/" + Uri.EscapeDataString(magaza.MagazaId) + "/question/" + Uri.EscapeDataString(soruId ?? "") + "/answer";
                using (var istek = Istek(HttpMethod.Post, magaza, yol))
                {
                    istek.Content = new StringContent(new JObject { { "answer_body", metin } }.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        if (yanit.IsSuccessStatusCode) return null;
                        int kod = (int)yanit.StatusCode;
                        // For authorization failures the body is not read, and the message points
                        // at the store's credentials.
                        if (kod == 401 || kod == 403) return "Mağaza API bilgileri geçersiz (HTTP " + kod + ").";
                        string yanitMetni = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return "İdefix kabul etmedi (HTTP " + kod + "): " + PazaryeriSoruKaynaklari.Kisalt(yanitMetni, 300);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { return "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin."; }
            catch (Exception ex) { return "Gönderilemedi: " + ex.Message; }
        }

        /// <summary>
        /// Empty input or missing credentials return an unknown state without any network call.
        /// </summary>
        public async Task<SoruDurumOkuma> SoruDurumuOkuAsync(SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            if (magaza == null || string.IsNullOrWhiteSpace(soruId))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "mağaza ya da soru numarası yok");
            if (string.IsNullOrWhiteSpace(magaza.Kimlik) || string.IsNullOrWhiteSpace(magaza.Gizli))
                return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "mağazanın İdefix API kimliği elde değil");
            // Caller cancellation is rethrown. The 20-second cap's cancellation becomes "zaman
            // aşımı", and any other exception becomes an unknown state carrying its message.
            try
            {
                string yol = "/pim/vendor/" + Uri.EscapeDataString(magaza.MagazaId) + "/question/" + Uri.EscapeDataString(soruId.Trim());
                int kod;
                string icerik;
                using (var sinir = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var istek = Istek(HttpMethod.Get, magaza, yol))
                {
                    // Caps this check at 20 seconds, below the client's 60, while the linked token
                    // still carries caller cancellation.
                    sinir.CancelAfter(TimeSpan.FromSeconds(20));
                    using (var yanit = await _http.SendAsync(istek, sinir.Token).ConfigureAwait(false))
                    {
                        kod = (int)yanit.StatusCode;
                        icerik = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                // The error body is masked by GunlukMaskesi before being cut to 160 characters.
                if (kod < 200 || kod > 299)
                    return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "HTTP " + kod + ": " + PazaryeriSoruKaynaklari.Kisalt(GunlukMaskesi.Maskele(icerik), 160));
                JObject kok;
                try { kok = SoruJson.NesneOku(icerik); }
                catch { return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "yanıt JSON nesnesi değil"); }
                JObject soru = null;
                // Tries the root and then its data, question and item objects, and takes the first
                // one that has a question field or a productQuestionAnswer key. For example,
                // {"data":{"question":"..."}} selects data.
                foreach (var aday in new[] { kok, (kok.GetValue("data", StringComparison.OrdinalIgnoreCase) as JObject), (kok.GetValue("question", StringComparison.OrdinalIgnoreCase) as JObject), (kok.GetValue("item", StringComparison.OrdinalIgnoreCase) as JObject) })
                {
                    if (aday == null) continue;
                    if (SoruJson.Oku(aday, "question") != null || aday.GetValue("productQuestionAnswer", StringComparison.OrdinalIgnoreCase) != null) { soru = aday; break; }
                }
                if (soru == null) return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "soru nesnesi tanınmadı");
                string dondurulenId = SoruJson.Oku(soru, "id");
                // Guards against a reply describing a different question. A reply with no id is
                // accepted.
                if (dondurulenId != null && !string.Equals(dondurulenId.Trim(), soruId.Trim(), StringComparison.OrdinalIgnoreCase))
                    return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, "yanıtta başka soru var: " + dondurulenId);
                var cevaplar = soru.GetValue("productQuestionAnswer", StringComparison.OrdinalIgnoreCase) as JArray;
                if (cevaplar != null && cevaplar.Count > 0)
                {
                    // The last array element is treated as the answer. A string element is used as
                    // is; otherwise the first present of answer_body, answerBody, answer, body or
                    // text is used.
                    var son = cevaplar[cevaplar.Count - 1];
                    string cevapMetni = son.Type == JTokenType.String ? son.ToString() : (SoruJson.Oku(son, "answer_body") ?? SoruJson.Oku(son, "answerBody") ?? SoruJson.Oku(son, "answer") ?? SoruJson.Oku(son, "body") ?? SoruJson.Oku(son, "text"));
                    return PazaryeriSoruKaynaklari.DurumKapali("ANSWERED", SoruJson.Temizle(cevapMetni), "Bu soru pazaryerinde başka yerden cevaplanmış; cevabınız gönderilmedi.");
                }
                // Archiving is checked only when there are no answers, so an answered and archived
                // question reports ANSWERED.
                if (string.Equals(SoruJson.Oku(soru, "isArchived"), "true", StringComparison.OrdinalIgnoreCase))
                    return PazaryeriSoruKaynaklari.DurumKapali("ARCHIVED", null, "Bu soru pazaryerinde kapatılmış; cevabınız gönderilmedi.");
                return PazaryeriSoruKaynaklari.DurumAcik("WAITING");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return PazaryeriSoruKaynaklari.DurumBilinmiyor(GorunenAd, soruId, ex is OperationCanceledException ? "zaman aşımı" : ex.Message); }
        }
    }
}
