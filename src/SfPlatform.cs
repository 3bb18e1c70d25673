using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Bir SKU'nun pazaryerindeki durumu.</summary>
    public sealed class SfPyDeger
    {
        public bool Okundu;     // platform bu tedarikçiyi okuyabildi mi (hata da olsa true olabilir)
        public bool Bulundu;    // SKU pazaryerinde var mı
        public int? Stok;
        public decimal? Fiyat;
        public decimal? Liste;
        public string Durum;    // "onaylandı", "yayında", "pasif"... (ham)
        public string Hata;     // okunamadıysa neden
    }

    /// <summary>Bir SKU'ya verilen tek durum kaydının sonucu (Success/Fail).</summary>
    public sealed class SfIslemSonucu
    {
        public bool? Basarili; // null: bu çalıştırmada bu SKU gönderilmedi
        public string Mesaj;
    }

    /// <summary>
    /// Bir pazaryeriyle arayüz. Her platform (PTTAVM, Ciceksepeti, Amazon, Trendyol...) kendi
    /// dosyasında bunu yazar; arayüz hepsini ortak çalıştırır.
    /// </summary>
    public abstract class SfPlatform
    {
        public string MagazaAdi;
        public string MagazaId;
        public string K1;
        public string K2;
        public string Tedarikci;
        public string UrunKodu; // boşsa tüm ürünler

        /// <summary>
        /// One client is shared by every platform, so the 60 s timeout applies to all requests.
        /// HttpClient rejects changing Timeout after its first request.
        /// </summary>
        protected static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Platform adı — raporda göründüğü gibi ("PttAVM", "Amazon").</summary>
        public abstract string Ad { get; }

        /// <summary>Bu ürün bu pazaryerine bu tedarikçiyle açılmış mı — aynı kurallar, her yerde.</summary>
        public virtual async Task<bool> TedarikciEkliMiAsync()
            => await MagazaTedarikciBagi.EkliMiAsync(Ad, MagazaAdi, MagazaId, Tedarikci);

        /// <summary>Platformu çalıştırır. <paramref name="kanca"/> platformun GERÇEKTEN ne
        /// gönderdiğinin bildirildiği yerdir.</summary>
        public abstract Task CalistirAsync(TekUrunKancasi kanca, bool stok, bool fiyat, RichTextBox log);

        /// <summary>Bu çalıştırmada gönderilen SKU'ların pazaryerindeki işlem sonucu.
        /// Varsayılan hiç sunucu çağrısı yapmaz ve null döner.</summary>
        public virtual Task<Dictionary<string, SfIslemSonucu>> SonucSorgulaAsync(
            TekUrunKancasi kanca, CancellationToken ct)
            => Task.FromResult<Dictionary<string, SfIslemSonucu>>(null);

        /// <summary>Platformun yanıtlarını işler. Varsayılan hiçbir şey yapmaz.</summary>
        public virtual void YanitlariIsle(TekUrunKancasi kanca) { }

        public abstract Task<Dictionary<string, SfPyDeger>> OkuAsync(List<string> kodlar, System.Threading.CancellationToken ct);

        // --- HepsiBirlikte ---

        public virtual bool HepsiBirlikte => false;

        public virtual string Notu => null;

        /// <summary>
        /// Compared case-insensitively.
        /// </summary>
        public HashSet<string> AnaKodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected static JObject JsonOku(string s)
        {
            try
            {
                // Returns null for null, empty or invalid text, and also for a top-level JSON
                // array, because JObject.Parse only accepts objects.
                return JObject.Parse(s ?? "");
            }
            catch
            {
                return null;
            }
        }

        protected static decimal? Ondalik(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
                return t.Value<decimal>();
            decimal d;
            // Text is parsed with invariant culture and NumberStyles.Any, so "1,234.5" gives
            // 1234.5. The comma is read as a thousands separator, so "12,5" gives 125.
            if (!decimal.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return null;
            return d;
        }

        protected static int? Tam(JToken t)
        {
            decimal? d = Ondalik(t);
            if (!d.HasValue)
                return null;
            // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. Values
            // outside the int range throw OverflowException on the cast.
            return (int)Math.Round(d.Value);
        }

        protected static JToken Ilk(JToken o, params string[] adlar)
        {
            if (o == null)
                return null;
            foreach (string ad in adlar)
            {
                // Paths are tried in the given order, and the first non-null match wins.
                JToken t = o.SelectToken(ad);
                if (t != null && t.Type != JTokenType.Null)
                    return t;
            }
            return null;
        }

        protected static JArray Dizi(JToken o, params string[] yollar)
        {
            // An array passed in is returned as is, and the paths are ignored.
            if (o is JArray)
                return (JArray)o;
            if (o == null)
                return null;
            foreach (string yol in yollar)
            {
                // A path that exists but isn't an array is skipped.
                JArray dizi = o.SelectToken(yol) as JArray;
                if (dizi != null)
                    return dizi;
            }
            return null;
        }

        protected static string Kisa(string s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // The result can be up to max + 3 characters because of the "...". Line breaks are
            // turned into spaces before measuring.
            if (s.Length > max)
                return s.Substring(0, max) + "...";
            return s;
        }

        /// <summary>
        /// Any label containing "STOK" counts as stock. Every other label, including an empty one,
        /// counts as price.
        /// </summary>
        protected static string AlanBul(string etiket)
            => (etiket ?? "").ToUpperInvariant().Contains("STOK") ? TekUrunKancasi.AlanStok : TekUrunKancasi.AlanFiyat;

        /// <summary>
        /// Any value other than AlanStok is shown as AlanFiyat.
        /// </summary>
        protected static string AlanAdi(string alan)
            => alan == TekUrunKancasi.AlanStok ? TekUrunKancasi.AlanStok : TekUrunKancasi.AlanFiyat;

        /// <summary>Bu alanda gönderilen her kodu verilen mesajla reddedilmiş olarak işaretler.</summary>
        protected static void AlanReddet(TekUrunKancasi k, string alan, string mesaj)
        {
            // Loops over a copy of Kalemler. Only codes that actually claimed a send are marked,
            // so nothing is rejected in a dry run.
            foreach (TekUrunKalemi b in k.Kalemler.ToList())
            {
                if (b.Alan == alan && k.GonderildiMi(b.Kod, b.Alan))
                    k.Red(b.Kod, AlanAdi(alan) + ": " + mesaj);
            }
        }

        /// <summary>Gönderilen kalemlere (alan null ise hepsine) sonucu yazar.</summary>
        protected static void GidenlereYaz(TekUrunKancasi k, string alan, Dictionary<string, SfIslemSonucu> d, bool? basarili, string mesaj)
        {
            foreach (TekUrunKalemi b in k.Kalemler.ToList())
            {
                if (alan != null && b.Alan != alan)
                    continue;
                if (k.GonderildiMi(b.Kod, b.Alan))
                    Birlestir(d, b.Kod, basarili, mesaj);
            }
        }

        /// <summary>Bir koda sonuç ekler; başarısızlık başarıyı ezer, mesajlar birleştirilir.</summary>
        protected static void Birlestir(Dictionary<string, SfIslemSonucu> d, string kod, bool? basarili, string mesaj)
        {
            if (string.IsNullOrWhiteSpace(kod))
                return;
            SfIslemSonucu mevcut;
            if (!d.TryGetValue(kod.Trim(), out mevcut))
            {
                d[kod.Trim()] = new SfIslemSonucu { Basarili = basarili, Mesaj = mesaj };
                return;
            }
            // Once a code has failed it stays failed, and only further failure messages are
            // appended.
            if (mevcut.Basarili == false)
            {
                if (basarili == false && !string.IsNullOrWhiteSpace(mesaj))
                    mevcut.Mesaj = mevcut.Mesaj + " | " + mesaj;
                return;
            }
            // A failure replaces an earlier success or null, and its message replaces the old one.
            if (basarili == false)
            {
                mevcut.Basarili = false;
                mevcut.Mesaj = mesaj;
                return;
            }
            // Null (not sent) downgrades a success. For example, true "ok" then null "x" gives
            // null with "ok | x".
            if (!basarili.HasValue)
                mevcut.Basarili = null;
            if (!string.IsNullOrWhiteSpace(mesaj) && mesaj != mevcut.Mesaj)
                mevcut.Mesaj = string.IsNullOrWhiteSpace(mevcut.Mesaj) ? mesaj : mevcut.Mesaj + " | " + mesaj;
        }
    }
}
