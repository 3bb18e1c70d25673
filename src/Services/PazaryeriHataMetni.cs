using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Pazaryerlerinden gelen ham hata yanıtlarını (JSON zarfları, HTML sayfaları) okunabilir tek satır metne indirger.
    /// Ör: { "errors": [{ "key": "supplier.level.limit.exceeded", "message": "..." }] } → anlamlı Türkçe mesaj.
    /// </summary>
    public static class PazaryeriHataMetni
    {
        /// <summary>
        /// Ham hata metnini sadeleştirir: JSON zarflarından insan-okunur mesajları çıkarır,
        /// HTML sayfalarını kısa bir açıklamaya çevirir, çoklu boşlukları tek boşluğa indirir.
        /// </summary>
        public static string Sadelestir(string ham)
        {
            // Null and whitespace-only input both return an empty string.
            string metin = (ham ?? string.Empty).Trim();
            if (metin.Length == 0) return string.Empty;

            // HTML sayfası (Cloudflare engeli/500) → kısa açıklama, sayfa dökümü yok
            if (metin.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                metin.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
            {
                // Any HTML page that contains "cloudflare" anywhere, in any case, gets the block
                // message.
                if (metin.IndexOf("cloudflare", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Pazaryeri erişimi geçici olarak engelledi (Cloudflare güvenlik sayfası); ürün hatası değildir, yeniden denenir.";
                }
                return "Pazaryeri beklenmeyen bir web sayfası döndü (geçici erişim sorunu); ürün hatası değildir.";
            }

            // JSON zarfı: errors / errors[].message / failureReasons
            if (metin.StartsWith("{") || metin.StartsWith("["))
            {
                // JSON is detected only by the first character. If parsing fails or finds no
                // message, the raw text carries on unchanged.
                string jsonMesaj = JsonMesajlari(metin);
                if (!string.IsNullOrWhiteSpace(jsonMesaj))
                {
                    metin = jsonMesaj;
                }
            }

            // Bilinen hata kalıpları → anlamlı Türkçe açıklama
            if (metin.IndexOf("Marketplace bu mağaza için açık değildir", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // This check also runs on the message taken from JSON, so a wrapped message still
                // matches.
                return "Trendyol bu mağazada satışı kapatmış (\"Marketplace bu mağaza için açık değildir\"); " +
                       "mağaza hesabını Trendyol satıcı panelinden kontrol edin. Ürün hatası değildir.";
            }

            // Every run of whitespace, line breaks included, becomes one space, e.g. "a\n\n  b"
            // becomes "a b".
            return Regex.Replace(metin, @"\s+", " ");
        }

        /// <summary>
        /// JSON zarfındaki errors/failureReasons dizilerinden insan-okunur mesajları çıkarır.
        /// Her kaydın message alanını (yoksa bilinen reason/errorMessage alanını) ayıklar; yinelenenleri eler.
        /// Bilinen anahtarlar (supplier.level.limit.exceeded, batchRequest.recurring...) Türkçe açıklamaya çevrilir.
        /// </summary>
        private static string JsonMesajlari(string m)
        {
            JToken kok;
            // A parse failure returns null so that the caller keeps the raw text.
            try { kok = JToken.Parse(m); }
            catch { return null; }   // JSON değilse ham metin kullanılır

            var mesajlar = new List<string>();

            // Zarfın içindeki hata dizisi: { "errors": [...] } veya doğrudan [...] veya failureReasons
            JArray dizi = kok as JArray
                          ?? kok["errors"] as JArray
                          ?? kok["failureReasons"] as JArray;

            // The array is looked up in this order: the root itself, then "errors", then
            // "failureReasons". If "errors" is not an array, "failureReasons" is tried next.
            if (dizi != null)
            {
                foreach (var kayit in dizi)
                {
                    // failureReasons gibi düz string dizilerinde doğrudan al
                    if (kayit.Type == JTokenType.String)
                    {
                        mesajlar.Add(kayit.ToString());
                        continue;
                    }

                    // Önce bilinen anahtar → bilinen çeviri; yoksa ham message/reason/errorMessage
                    var anahtar = kayit["key"]?.ToString();
                    // The key is trimmed and matched without regard to case. A known key wins over
                    // the record's own message.
                    if (!string.IsNullOrWhiteSpace(anahtar) &&
                        AnahtarCevirileri.TryGetValue(anahtar.Trim(), out var ceviri))
                    {
                        mesajlar.Add(ceviri);
                        continue;
                    }

                    // An empty "message" string is not null, so it stops the chain and the record
                    // is skipped.
                    var msg = kayit["message"]?.ToString()
                              ?? kayit["reason"]?.ToString()
                              ?? kayit["errorMessage"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        mesajlar.Add(msg);
                    }
                }
            }

            // Dizi yoksa kökteki message / errorMessage / detail alanına düş
            if (mesajlar.Count == 0 && kok is JObject)
            {
                // Root fields are used only when the array gave nothing, e.g.
                // {"message":"x","errors":[]} gives "x".
                var kokMesaj = kok["message"]?.ToString()
                               ?? kok["errorMessage"]?.ToString()
                               ?? kok["detail"]?.ToString();
                if (!string.IsNullOrWhiteSpace(kokMesaj))
                {
                    mesajlar.Add(kokMesaj);
                }
            }

            // Duplicates are removed after whitespace cleanup, so "a  b" and "a b" count as one.
            // Two different messages give "x | y".
            if (mesajlar.Count > 0)
            {
                // Yinelenenleri ele, satır sonlarını boşluğa çevir, " | " ile birleştir
                return string.Join(" | ", mesajlar
                    .Select(x => Regex.Replace(x.Trim(), @"\s+", " "))
                    .Distinct());
            }

            return null;
        }

        /// <summary>
        /// Bilinen pazaryeri hata anahtarları → kullanıcıya gösterilecek anlamlı Türkçe açıklama.
        /// </summary>
        private static readonly Dictionary<string, string> AnahtarCevirileri =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "supplier.level.limit.exceeded",
                  "Mağazanın Trendyol ürün yükleme limiti dolmuş; aktif satış yapmadığınız ürünleri silerek yer açabilirsiniz." },
                { "batchRequest.recurring.product.create.not.allowed",
                  "Trendyol kısa sürede tekrarlanan ürün oluşturma isteğini kabul etmedi; bir sonraki turda yeniden denenecek." }
            };
    }
}
