/*
 * Looks up a merchant SKU's variant group code in the Hepsiburada merchant catalog, then picks the
 * local candidate whose main code fits that group. GrupKoduGetirAsync expands the SKU into several
 * casing spellings. It hands each spelling to TekSorguAsync in turn, stopping at the first found
 * row or the first inconclusive reply. TekSorguAsync makes up to three HTTP attempts and accepts
 * several JSON shapes. AdaySec uses the resulting Sonuc, and Norm is the normalisation behind
 * every SKU and group comparison.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class HepsiburadaGrupKodu
    {
        /// <summary>
        /// Compares SKUs after Norm, so " abc " and "ABC" are equal. The hash also goes through
        /// Norm, which keeps it consistent with Equals in dictionaries and sets.
        /// </summary>
        public static readonly IEqualityComparer<string> SkuKarsilastirici = new SkuKarsilastiriciSinifi();

        public sealed class Sonuc
        {
            /// <summary>
            /// True when the reply settled the question: either a matching row was found or the
            /// catalog definitively has no record. False means an error left it unknown.
            /// </summary>
            public bool Okundu;
            public bool Bulundu;
            /// <summary>
            /// Empty string when the row's group field is present but JSON null.
            /// </summary>
            public string GrupKodu;
            public string Hata;
            /// <summary>
            /// Body of the first successful response in the whole process, cut to 1500 characters
            /// plus "...". Results from other calls carry null.
            /// </summary>
            public string HamOrnek;
        }

        /// <summary>
        /// Only the call that swaps this from 0 to 1 captures HamOrnek, even across threads. It is
        /// never reset.
        /// </summary>
        private static int _hamOrnekVerildi;
        private sealed class SkuKarsilastiriciSinifi : IEqualityComparer<string>
        {
            public bool Equals(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.Ordinal);
            public int GetHashCode(string s) => Norm(s).GetHashCode();
        }
        
        /// <summary>
        /// Null becomes "", and the dotted capital İ left by invariant upper-casing becomes I. For
        /// example, " istanbul " and "İSTANBUL" both give "ISTANBUL".
        /// </summary>
        public static string Norm(string s) => (s ?? "").Trim().ToUpperInvariant().Replace('İ', 'I');

        public static async Task<Sonuc> GrupKoduGetirAsync(
            HttpClient http, string merchantId, string sku, CancellationToken ct = default,
            IEnumerable<string> ekYazimlar = null)
        {
            string temel = (sku ?? "").Trim();
            List<string> sorgular = new List<string>();
            List<string> yazimlar = new List<string> { temel };
            if (ekYazimlar != null)
                yazimlar.AddRange(ekYazimlar.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            foreach (string y in yazimlar)
            {
                // Each spelling is sent as written, in Turkish upper case and in invariant upper
                // case, with exact duplicates dropped. "abc-i" yields "abc-i", "ABC-İ" and
                // "ABC-I", while "ABC" yields only itself.
                foreach (string v in new[] { y, y.ToUpper(new System.Globalization.CultureInfo("tr-TR")), y.ToUpperInvariant() })
                    if (!sorgular.Contains(v)) sorgular.Add(v);
            }
            string hamOrnek = null;
            foreach (string q in sorgular)
            {
                // Rows are always matched against the trimmed original SKU, not the spelling sent,
                // so extra spellings only change the server-side filter.
                Sonuc s = await TekSorguAsync(http, merchantId, q, temel, ct).ConfigureAwait(false);
                if (hamOrnek == null) hamOrnek = s.HamOrnek;
                // An error ends the search instead of moving to the next spelling, because absence
                // was not established. A definite "no record" moves on to the next spelling.
                if (s.Bulundu || !s.Okundu) { s.HamOrnek = hamOrnek; return s; }
            }
            // Reached only when every spelling was answered conclusively without a match. Okundu
            // is false here, so AdaySec returns -1.
            return new Sonuc { Okundu = false, Hata = "katalogda bu SKU için kayıt bulunamadı", HamOrnek = hamOrnek };
        }

        static async Task<Sonuc> TekSorguAsync(
            HttpClient http, string merchantId, string sorguSku, string aranan, CancellationToken ct)
        {
            Sonuc sonuc = new Sonuc();
            string aranan_ = aranan;
            string url = "https://mpop.hepsiburada.com/product/api/products/all-products-of-merchant/"
                + Uri.EscapeDataString((merchantId ?? "").Trim()) + "?merchantSku=" + Uri.EscapeDataString(sorguSku) + "&page=0&size=20";

            // One result object spans all attempts, so after three failures it holds the last Hata
            // with Okundu still false.
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using (HttpResponseMessage yanit = await http.GetAsync(url, ct).ConfigureAwait(false))
                    {
                        string gelen = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int kod = (int)yanit.StatusCode;
                        if (yanit.IsSuccessStatusCode)
                        {
                            if (Interlocked.Exchange(ref _hamOrnekVerildi, 1) == 0)
                                sonuc.HamOrnek = gelen != null && gelen.Length > 1500 ? gelen.Substring(0, 1500) + "..." : gelen;
                            // A body that is not JSON throws here and is retried by the general
                            // catch like a network error.
                            JToken kok = JToken.Parse(gelen);
                            // BAŞARI ZARFI: success alanı false olan cevap hata zarfıdır.
                            // 4014 kodlu false cevap, SKU'nun merchant'ın katalogunda
                            // olmadığı anlamında "kayıt yok" olarak okunur.
                            JObject yok = kok as JObject;
                            if (yok != null && yok["success"] != null && yok["success"].Type == JTokenType.Boolean && !(bool)yok["success"])
                            {
                                if (yok["code"]?.ToString() == "4014")
                                {
                                    sonuc.Okundu = true;
                                    return sonuc; // gerçekten kayıt yok
                                }
                                sonuc.Hata = "katalog başarısız cevap verdi";
                                return sonuc;
                            }
                            // The first array found wins: the root itself, then data, content,
                            // products, data.content and data.products.
                            JArray dizi = kok as JArray
                                ?? kok["data"] as JArray
                                ?? kok["content"] as JArray
                                ?? kok["products"] as JArray
                                ?? kok.SelectToken("data.content") as JArray
                                ?? kok.SelectToken("data.products") as JArray;
                            if (dizi == null) { sonuc.Hata = "tanınmayan katalog yanıtı"; return sonuc; }
                            bool suzgecEslesen = false;
                            foreach (JToken satir in dizi)
                            {
                                // Rows whose SKU differs after Norm are skipped. Only the first
                                // matching row decides the result.
                                if (!string.Equals(Norm((string)(satir["merchantSku"] ?? satir["MerchantSku"])), Norm(aranan_), StringComparison.Ordinal))
                                { suzgecEslesen = true; continue; }
                                JToken grup = satir["variantGroupId"] ?? satir["VariantGroupId"] ?? satir["variantGroupID"]
                                            ?? satir["VaryantGroupID"] ?? satir["varyantGroupId"];
                                if (grup == null) { sonuc.Hata = "katalog satırında grup kodu alanı yok"; return sonuc; }
                                sonuc.Bulundu = true;
                                sonuc.GrupKodu = grup.Type == JTokenType.Null ? "" : grup.ToString();
                                sonuc.Okundu = true;
                                return sonuc;
                            }
                            // Rows came back but none matched, so the merchantSku filter was
                            // ignored. The absence is not trusted, and Okundu stays false.
                            if (suzgecEslesen) { sonuc.Hata = "merchantSku süzgeci uygulanmadı"; return sonuc; }
                            sonuc.Okundu = true;
                            return sonuc; // dizi boş: bu SKU merchant'ın katalogunda hiç yok
                        }
                        sonuc.Hata = "HTTP " + kod;
                        // Yalnız geçici arıza/hız sınırı yeniden denenir. Hatalı istek
                        // (4xx) gövde değişmedikçe aynı cevabı verir; üç kez yoklamak
                        // yalnız uygulama limitini harcar.
                        if (kod != 429 && kod < 500) return sonuc;
                        if (deneme < 3)
                        {
                            // Waits 5 s after the first attempt and 10 s after the second, unless
                            // Retry-After gives a delta. The wait is clamped to 3–60 s, so 120
                            // waits 60 and 0 waits 3. No wait follows the third attempt.
                            int bekle = 5 * deneme;
                            if (yanit.Headers.RetryAfter?.Delta != null)
                                bekle = (int)yanit.Headers.RetryAfter.Delta.Value.TotalSeconds;
                            await Task.Delay(Math.Max(3, Math.Min(bekle, 60)) * 1000, ct).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { sonuc.Hata = ex.Message; if (deneme < 3) await Task.Delay(3000 * deneme, ct).ConfigureAwait(false); }
            }
            // Reached only after three failed attempts.
            return sonuc;
        }
        
        // Katalog grup koduna göre aday dizinini seçer: varyant adaylarda grup kodu
        // eşleşmelidir; varyant olmayanlarda grup boşsa ya da eşleşirse uygundur.
        // Birden fazla aday eşleşirse en yüksek stoklu olanı alır. Aday yoksa -1.
        public static int AdaySec(Sonuc s, IList<string> anaKodlar, IList<bool> varyantMi, IList<int> stoklar)
        {
            // An unread or not-found lookup selects nothing, whatever the candidates.
            if (s == null || !s.Okundu || !s.Bulundu) return -1;
            string grup = Norm(s.GrupKodu);
            int idx = -1;
            for (int i = 0; i < anaKodlar.Count; i++)
            {
                // With an empty group code, no variant can match and every non-variant does.
                bool eslesme = varyantMi[i] ? (grup.Length > 0 && Norm(anaKodlar[i]) == grup)
                                            : (grup.Length == 0 || Norm(anaKodlar[i]) == grup);
                if (!eslesme) continue;
                // Strict greater-than keeps the earliest candidate among equal stocks. For
                // example, take group "G1" with candidates (variant "g1", stock 2), (non-variant
                // "X", 9) and (variant "G1 ", 5). "X" fails because the group is set and differs,
                // and index 2 beats index 0 on stock.
                if (idx < 0 || stoklar[i] > stoklar[idx]) idx = i;
            }
            return idx;
        }

    }
}
