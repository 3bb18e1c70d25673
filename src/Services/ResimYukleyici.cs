/*
 * Downloads product images over HTTP and turns the bytes into Bitmaps that no longer depend on the
 * stream they were read from. IndirAsync fetches with one shared client and passes the bytes to
 * Coz, and a failed decode becomes an exception there.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>Ürün resimlerini adresten indirip ekranda gösterilecek resme çevirir.</summary>
    public static class ResimYukleyici
    {
        /// <summary>
        /// One shared client reuses connections across downloads, and a download taking longer than
        /// 60 seconds is cancelled.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Resim baytlarını akıştan bağımsız bir Bitmap'e çevirir; çözülemezse null.</summary>
        public static Image Coz(byte[] baytlar)
        {
            if (baytlar == null || baytlar.Length == 0) return null;
            // GDI+ raises ArgumentException for bytes it cannot read as an image, and that case
            // becomes null.
            try
            {
                // Image.FromStream needs its stream for as long as the image lives, so the image
                // is copied into a new Bitmap before the stream and the original are disposed.
                using (var ms = new MemoryStream(baytlar))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>http(s) adresindeki resmi indirir; açılamazsa hata fırlatır.</summary>
        public static async Task<Image> IndirAsync(string adres, CancellationToken iptal)
        {
            using (var yanit = await _http.GetAsync(adres, iptal).ConfigureAwait(false))
            {
                yanit.EnsureSuccessStatusCode();
                var resim = Coz(await yanit.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                if (resim == null) throw new InvalidOperationException("Resim açılamadı: " + adres);
                return resim;
            }
        }
    }
}
