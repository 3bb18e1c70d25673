/*
 * Handles one single-field AI edit. It sends the request, retrying once without the image, and
 * parses the JSON reply. When asked, it collects brand names to strip, then cleans the text and
 * shapes it either as a product name or as a description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static partial class YapayZekaUrunUretici
    {
        /// <summary>
        /// Tek alanlık düzenleme isteğini gönderir ve cevabın "metin" alanını temizleyip döndürür.
        /// Resimli istek başarısız olursa (ör. resim adresine ulaşılamadı) resimsiz tekrar denenir.
        /// Ad için tür, hedef kitle ve uyumluluk tamamlanır; açıklamadan kargo/iade satırları atılır.
        /// </summary>
        private static async Task<string> DuzenlemeCevabiAsync(Func<bool, JObject> govde, bool resimli,
            DuzenlemeKaynagi kaynak, string kaynakAd, List<string> markalar, bool markaCikar, bool ad, CancellationToken ct)
        {
            string icerik;
            // The first try honours resimli. A cancellation the caller requested is rethrown, and
            // any other failure of an image request is retried once with govde(false); a failure
            // of that retry, or of a text-only request, propagates.
            try { icerik = await DenemeliIstekAsync(govde(resimli), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch when (resimli) { icerik = await DenemeliIstekAsync(govde(false), ct).ConfigureAwait(false); }

            if (string.IsNullOrWhiteSpace(icerik)) throw new InvalidOperationException("Yapay zekâ boş cevap verdi.");
            JObject cevap;
            try { cevap = JObject.Parse(icerik); }
            catch { throw new InvalidOperationException("Yapay zekâ cevabı okunamadı."); }

            // The compatibility value is taken only through KaynaktaGecenUyumluluk, which checks
            // it against the source name plus the plain-text description.
            var uyum = KaynaktaGecenUyumluluk(cevap["uyumluluk"]?.ToString(), kaynakAd + " " + YapayZekaUrunServisi.DuzMetin(kaynak.Aciklama));
            var tur = UrunTuru(kaynakAd);
            // The caller's markalar list grows in place, so names added here are also visible to
            // the caller.
            if (markaCikar)
            {
                var markaAlani = (kaynak.Marka ?? "").Trim();
                // The store's brand field is added when MarkaSilinebilir allows it and the list
                // does not already hold it, compared case-insensitively.
                if (MarkaSilinebilir(markaAlani, uyum, tur) && !markalar.Contains(markaAlani, StringComparer.OrdinalIgnoreCase))
                    markalar.Add(markaAlani);
                var adda = (cevap["marka"]?.ToString() ?? "").Trim();
                // The brand the AI reports is added only if it actually occurs in the source name.
                if (MarkaSilinebilir(adda, uyum, tur) && kaynakAd.IndexOf(adda, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    !markalar.Contains(adda, StringComparer.OrdinalIgnoreCase))
                    markalar.Add(adda);
            }

            // Temizle gets the updated list, so brands found above are removed from this text as
            // well.
            var metin = Temizle(cevap["metin"]?.ToString(), markalar);
            if (metin.Length == 0) throw new InvalidOperationException("Yapay zekâ metin üretmedi.");
            // A name is cut to 300 characters, case-corrected and completed; a description loses
            // its shipping/return lines and is trimmed.
            return ad
                ? AdiTamamla(BuyukHarfDuzelt(AdiKisalt(metin, 300)), kaynakAd, tur, uyum)
                : KargoIadeSatirlariniAt(metin).Trim();
        }
    }
}
