/*
 * Picks a value for each required attribute of a marketplace category so that the value fits every
 * product in that category. Fixed rules come first: free-text attributes get set text, origin
 * becomes Turkey, gender is read from the category words, and neutral values are looked up by
 * name. The remaining attributes are packed into groups by how many values they have. Each group
 * goes as one chat-completion request through a proxy, and the model's numbered answers are mapped
 * back to real values. A group that fails with a transient error is tried once more, and any
 * attribute still unanswered falls back to a wider neutral-name list, so some attributes may end
 * up with no selection at all.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Pazaryerine gönderilen ürünlerde, pazaryerinin "zorunlu" işaretlediği özelliklerin değerini seçer.
    /// Önce kurallar; kuralların bakmadığı özelliklerde, yapay zekâya her özellik için
    /// kategorinin tamamını düşünerek EN GENEL ama en güvenli değeri (en temkinli değeri) seçtirilir.
    /// Bu servis yalnız hazırlar; hiçbir pazaryerine gönderim yapmaz.
    /// </summary>
    public static class KategoriOzellikYapayZeka
    {
        /// <summary>
        /// One HttpClient is shared by every request; creating it through YeniHttp also turns on
        /// TLS 1.2 for the whole process.
        /// </summary>
        private static readonly HttpClient _http = YeniHttp();
        /// <summary>
        /// Normal lowercases with this culture, so "I" becomes "ı" and "İ" becomes "i", which keeps
        /// Turkish value names comparable with the lists below.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        private const string ProxyUrl = "https://ai.normerex.example/v1/proxy";
        /// <summary>
        /// Sent as islem_tipi in the proxy body of every request.
        /// </summary>
        private const string IslemTipi = "KATEGORI_OZELLIK_GENEL";
        /// <summary>
        /// Sent as the seed in every request, together with temperature 0.
        /// </summary>
        private const int Seed = 20260816;

        /// <summary>Bir özellik için isteğe giden en çok değer.</summary>
        private const int OzellikBasinaDegerTavani = 400;
        /// <summary>Bir yapay zekâ isteğine giden en çok ilgili değer.</summary>
        private const int IstekBasinaDegerTavani = 1200;

        // Seçim gerektirmeyen ("serbest metin") zorunlu alanlar.
        private const string SerbestGenel = "Belirtilmemiş";
        /// <summary>
        /// Used for free-text attributes whose name contains a color word; every other free-text
        /// attribute gets SerbestGenel.
        /// </summary>
        private const string SerbestRenk = "Çok Renkli";
        /// <summary>
        /// KuralDegeri considers KisaListeNotr only when the attribute has this many values or
        /// fewer.
        /// </summary>
        private const int KisaListeSiniri = 6;

        // Kural tarafı.
        private static readonly string[] GenelNotr = { "belirtilmemiş", "belirtilmemis", "belirtilmedi", "diğer", "diger" };
        /// <summary>
        /// These lists are compared for exact equality with Normal output, so entries must be
        /// lowercase with single spaces; both Turkish-letter and ASCII spellings are listed.
        /// IlkEslesen returns a match for the earliest entry in the list, not the earliest value of
        /// the attribute.
        /// </summary>
        private static readonly string[] RenkNotr = { "çok renkli", "cok renkli", "karışık", "karisik", "karışık renkli", "renkli", "multicolor", "multi color" };
        private static readonly string[] BedenNotr = { "standart", "tek ebat", "standart beden", "tek beden", "one size" };
        private static readonly string[] KisaListeNotr = { "hayır", "hayir", "yok" };
        /// <summary>Yapay zekâ cevap vermediğinde son çare olarak aranan genel değerler.</summary>
        private static readonly string[] YedekNotr = {
            "belirtilmemiş", "belirtilmemis", "belirtilmedi", "diğer", "diger",
            "yok", "hayır", "hayir", "standart", "karışık", "karisik",
            "çok renkli", "cok renkli", "unisex", "garantisiz", "other", "none", "no" };
        /// <summary>Uzun listelerde, örnekleme başlamadan tavan içinde tutulan genel değerler.</summary>
        private static readonly string[] UzunListedeOnce = {
            "belirtilmemiş", "belirtilmemis", "belirtilmedi", "diğer", "diger",
            "yok", "hayır", "hayir", "standart", "karışık", "karisik",
            "çok renkli", "cok renkli", "unisex", "yetişkin", "genel", "universal", "üniversal",
            "tek ebat", "tek beden", "standart beden", "bilinmiyor", "garantisiz", "garanti yok" };
        /// <summary>
        /// Matched exactly against normalized value names, both in the origin rule and when long
        /// lists are trimmed.
        /// </summary>
        private static readonly string[] TurkiyeDegerleri = { "tr", "türkiye", "turkiye", "turkey", "türkiye (tr)", "tr - türkiye" };
        /// <summary>
        /// This list and the next three are matched as substrings of the normalized attribute name,
        /// so "renk" also matches an attribute named "Ana Renk".
        /// </summary>
        private static readonly string[] MenseiAdlari = { "menşe", "mense", "üretim yeri", "uretim yeri", "üretildiği ülke", "origin" };
        private static readonly string[] RenkAdlari = { "renk", "color", "colour" };
        private static readonly string[] BedenAdlari = { "beden", "size", "numara", "ebat" };
        private static readonly string[] CinsiyetAdlari = { "cinsiyet", "gender" };

        /// <summary>
        /// Asks for the number of a listed value under each code, wrapped in a "secimler" object;
        /// CevabiCoz reads exactly this shape, so the two must change together.
        /// </summary>
        private const string Sistem =
            "Sen bir pazaryeri kategori eşleştirme uzmanısın. Bir tedarikçi kategorisi pazaryerindeki bir kategoriye eşleştiriliyor. " +
            "Seçeceğin özellik değerleri o kategorideki TÜM ürünlere aynı şekilde uygulanacak. Kategoride birbirinden çok farklı ürünler olabilir; bu yüzden tek bir ürüne göre değil, hepsi için doğru olacak en genel değeri seç. Amaç iade ve müşteri memnuniyetsizliği riskini en aza indirmek.\n" +
            "KURALLAR:\n" +
            "1) Her özellik için YALNIZCA verilen listeden bir değer seç ve o değerin NUMARASINI yaz.\n" +
            "2) Kategorinin kendisinin kesinleştirdiği bilgiyi kullanabilirsin (örneğin 'Erkek > T-Shirt' kategorisinde cinsiyet erkek, 'Gümüş Kolye' kategorisinde malzeme gümüş, bebek giyiminde yaş grubu bebek).\n" +
            "3) Kategorinin kesinleştirmediği konularda EN TEMKİNLİ değeri seç: ürüne bir özellik, sertifika, garanti, kalite, malzeme, desen, renk ya da performans vaat eden değerleri seçme; müşterinin beklentisini en az yükselten, en kötü durumu karşılayan değeri seç (örneğin garanti için en kısa süre, gürültü önleme, su geçirmezlik, mikrofon gibi özellikler için yok/hayır, yaş grubu için yetişkin, cinsiyet kesin değilse unisex).\n" +
            "4) Örnek ürün adları yalnızca kategoriyi tanıman içindir; seçimini birkaç örneğe göre daraltma.\n" +
            "5) Her özellik için mutlaka bir seçim yap.\n" +
            "SADECE şu biçimde JSON döndür: {\"secimler\":{\"o1\":3,\"o2\":1}}";

        /// <summary>
        /// Yazıyı harf ve sayılardan oluşan kelimelere ayırır.
        /// </summary>
        private static List<string> Kelimeler(string s)
        {
            // Splits normalized text on every run of characters that are not letters or digits;
            // for example "Kadın > T-Shirt" gives "kadın", "t" and "shirt".
            return Regex.Split(Normal(s), @"[^\p{L}\p{N}]+").Where(k => k.Length > 0).ToList();
        }

        private static bool KadinKelimesi(string k)
        {
            // Prefix matching also catches forms such as "kadınlar"; the "kız" forms must match
            // the whole word, so a word like "kızıl" is not taken as female.
            return k.StartsWith("kadın") || k.StartsWith("kadin") || k.StartsWith("bayan")
                || k == "kız" || k == "kiz" || k == "kızlar" || k == "kizlar";
        }

        private static bool ErkekKelimesi(string k)
        {
            // Prefix match, so "erkekler" also counts.
            return k.StartsWith("erkek");
        }
        private static bool CocukKelimesi(string k)
        {
            return k.StartsWith("çocuk") || k.StartsWith("cocuk");
        }

        private static bool BebekKelimesi(string k)
        {
            return k.StartsWith("bebek");
        }

        /// <summary>
        /// Ürün ya da kategori adındaki insan türüne bakar:
        /// 1 = kadın/kız, 2 = erkek, 0 = ikisi birden, -1 = belli değil.
        /// </summary>
        private static int CinsiyetYonu(List<string> kelimeler)
        {
            // When both genders appear the result is 0, and callers treat it like "unknown"
            // because only positive values lead to a gendered choice.
            bool kadin = kelimeler.Any(KadinKelimesi);
            bool erkek = kelimeler.Any(ErkekKelimesi);
            if (kadin && erkek)
                return 0;
            if (kadin)
                return 1;
            if (erkek)
                return 2;
            return -1;
        }

        /// <summary>Cinsiyet özelliğinin değeri kural olarak seçilebiliyorsa onu döndürür; yoksa unisex değerini arar.</summary>
        private static Deger CinsiyetDegeri(Ozellik o, IList<string> bizimKategoriler, string pazaryeriKategorisi)
        {
            List<string> ekstraKelimeler = Kelimeler(string.Join(" ", bizimKategoriler ?? new List<string>()));
            List<string> pazaryeriKelimeler = Kelimeler(pazaryeriKategorisi);

            // Supplier categories win. The marketplace category is read only when they give -1, so
            // a supplier result of 0 (both genders) does not fall through to it.
            int yon = CinsiyetYonu(ekstraKelimeler);
            if (yon == -1)
                yon = CinsiyetYonu(pazaryeriKelimeler);

            if (yon > 0)
            {
                List<string> hepsiKelimeler = ekstraKelimeler.Concat(pazaryeriKelimeler).ToList();
                bool bebek = hepsiKelimeler.Any(BebekKelimesi);
                // A child is also assumed for female categories that say "kız" without any
                // adult-woman word; for example "Kız Elbise" counts as children's wear.
                bool cocuk = hepsiKelimeler.Any(CocukKelimesi)
                    || (yon == 1 && hepsiKelimeler.Any(k => k == "kız" || k == "kiz") && !hepsiKelimeler.Any(k => k.StartsWith("kadın") || k.StartsWith("kadin") || k.StartsWith("bayan")));

                // A candidate must name the target gender and not the other one, so a value such
                // as "Kadın Erkek" is left out.
                List<Deger> adaylar = o.Degerler
                    .Where(d =>
                    {
                        List<string> kelimeler = Kelimeler(d.Ad);
                        return yon == 1
                            ? kelimeler.Any(KadinKelimesi) && !kelimeler.Any(ErkekKelimesi)
                            : kelimeler.Any(ErkekKelimesi) && !kelimeler.Any(KadinKelimesi);
                    })
                    .ToList();

                if (adaylar.Count > 0)
                {
                    // Ranks candidates by age group. With baby words in the categories a baby
                    // value scores 3, a child value 2 and a girl value 1; with child words a child
                    // value scores 3. Otherwise only an adult value (no baby or child word) scores
                    // 1. Example: categories "Erkek Çocuk Giyim" with values "Erkek" and "Erkek
                    // Çocuk" give scores 0 and 3.
                    Func<Deger, int> puan = d =>
                    {
                        List<string> kelimeler = Kelimeler(d.Ad);
                        bool bebekDegeri = kelimeler.Any(BebekKelimesi);
                        bool cocukDegeri = kelimeler.Any(CocukKelimesi);

                        if (bebek)
                        {
                            if (bebekDegeri) return 3;
                            if (cocukDegeri) return 2;
                            if (kelimeler.Contains("kız") || kelimeler.Contains("kiz")) return 1;
                            return 0;
                        }

                        if (cocuk)
                        {
                            if (cocukDegeri) return 3;
                            if (bebekDegeri) return 2;
                            if (kelimeler.Contains("kız") || kelimeler.Contains("kiz")) return 1;
                            return 0;
                        }

                        return !bebekDegeri && !cocukDegeri ? 1 : 0;
                    };

                    // Ties go to the value that comes first in the attribute's own order, because
                    // First scans in order.
                    int enIyi = adaylar.Max(puan);
                    return adaylar.First(d => puan(d) == enIyi);
                }
            }

            // Reached when the gender is unknown or no gendered value fits. An exact "unisex" is
            // preferred to a name that only contains it, and null lets KuralDegeri try the neutral
            // lists.
            Deger unisex = o.Degerler.FirstOrDefault(d => Normal(d.Ad) == "unisex");
            if (unisex == null)
            {
                unisex = o.Degerler.FirstOrDefault(d => Normal(d.Ad).Contains("unisex"));
            }

            return unisex;
        }

        // ===================================================================
        // TLS 1.2 ile HTTP istemcisi
        // ===================================================================
        private static HttpClient YeniHttp()
        {
            // The OR adds TLS 1.2 without switching off the protocols already enabled, and the
            // setting applies process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // When this timeout fires, HttpClient throws an OperationCanceledException while the
            // caller's token is not cancelled, and SecAsync treats that as a transient error.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        }

        // ===================================================================
        // KURAL TARAFI
        // ===================================================================

        /// <summary>Değer adını eşleştirilebilir hâle getirir: küçük harf ve tek boşluk.</summary>
        public static string Normal(string s)
        {
            // Null or blank input gives "", which never equals any entry in the name lists.
            if (string.IsNullOrWhiteSpace(s))
                return "";
            // Trims, lowercases and collapses spaces and tabs; for example "  Çok \t Renkli "
            // becomes "çok renkli".
            return string.Join(" ", s.Trim().ToLower(Tr).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static bool AdIceriyor(string ad, string[] parcalar)
        {
            string n = Normal(ad);
            // Substring test on the normalized name, so the entries in parcalar must already be
            // lowercase.
            return parcalar.Any(p => n.Contains(p));
        }

        private static Deger IlkEslesen(List<Deger> degerler, IEnumerable<string> adaylar)
        {
            // Walks the candidate names first, so the priority comes from the candidate order and
            // not from the order of the values.
            foreach (string a in adaylar)
            {
                // If several values normalize to the same name, the first one is returned.
                Deger d = degerler.FirstOrDefault(x => Normal(x.Ad) == a);
                if (d != null)
                    return d;
            }
            return null;
        }

        /// <summary>Kurallarla kesin seçilebilen ilk değer (yoksa null döner).</summary>
        private static Deger KuralDegeri(Ozellik o, IList<string> bizimKategoriler, string pazaryeriKategorisi)
        {
            // Menşei: her zaman Türkiye.
            if (AdIceriyor(o.Ad, MenseiAdlari))
            {
                // If no Turkey value exists, the later rules still get a chance.
                Deger t = IlkEslesen(o.Degerler, TurkiyeDegerleri);
                if (t != null)
                    return t;
            }

            // Cinsiyet: kategoriler kesinleştiriyorsa onu kullan.
            if (AdIceriyor(o.Ad, CinsiyetAdlari))
            {
                // Null means there is neither a gendered nor a unisex value, so the neutral lists
                // are tried next.
                Deger c = CinsiyetDegeri(o, bizimKategoriler, pazaryeriKategorisi);
                if (c != null)
                    return c;
            }

            // Sıra: özel → genel → kısa liste.
            var adaylar = new List<string>();
            // Specific lists go before the generic ones. Example: a "Renk" attribute with values
            // "Kırmızı", "Çok Renkli" and "Diğer" gets "Çok Renkli", because RenkNotr is searched
            // before GenelNotr.
            if (AdIceriyor(o.Ad, RenkAdlari)) adaylar.AddRange(RenkNotr);
            if (AdIceriyor(o.Ad, BedenAdlari)) adaylar.AddRange(BedenNotr);
            adaylar.AddRange(GenelNotr);
            // With more than six values, "yok" and "hayır" are skipped here; only the final
            // fallback in SecAsync can still pick them.
            if (o.Degerler.Count <= KisaListeSiniri) adaylar.AddRange(KisaListeNotr);

            return IlkEslesen(o.Degerler, adaylar);
        }

        // ===================================================================
        // YAPAY ZEKÂ TARAFI
        // ===================================================================
        public sealed class Deger
        {
            /// <summary>
            /// Matching and the prompt use only Ad; Id is just carried along inside the chosen
            /// Deger.
            /// </summary>
            public string Id;
            public string Ad;
        }

        public sealed class Ozellik
        {
            public string AttributeId;
            public string Ad;
            /// <summary>
            /// When true, no value is chosen and SecAsync writes fixed text into the Secim instead.
            /// </summary>
            public bool SerbestMetin;
            /// <summary>
            /// The numbers sent to the model are positions in the list Adaylar builds from this
            /// one, so its order matters.
            /// </summary>
            public List<Deger> Degerler = new List<Deger>();
        }

        public sealed class Secim
        {
            public string AttributeId;
            public Deger Deger;          // null ise serbest metin
            public string SerbestMetin;  // Deger null iken
            public string Kaynak;        // "kural" ya da "yz"
        }

        public sealed class Sonuc
        {
            public List<Secim> Secimler = new List<Secim>();
            /// <summary>
            /// Set when any group returned parsable content, even if none of its answers resolved
            /// to a value.
            /// </summary>
            public bool YapayZekaCevapVerdi;
            /// <summary>
            /// Holds the message of the latest failure and is not cleared when a retry or a later
            /// group succeeds.
            /// </summary>
            public string Hata;
            /// <summary>Kural tarafında karşılanamayıp yapay zekâya sorulan özellik sayısı.</summary>
            public int YapayZekayaSorulan;
        }

        /// <summary>Uzun listelerde isteğe girecek değerleri tavan içinde seçer; genel değerler önce alınır.</summary>
        private static List<Deger> Adaylar(Ozellik o)
        {
            // Lists up to the ceiling are returned as they are, as the same list instance.
            if (o.Degerler.Count <= OzellikBasinaDegerTavani)
                return o.Degerler;

            // Genel değerler hep dâhil; geri kalana tavan dolana kadar sırayla.
            HashSet<int> secili = new HashSet<int>();
            // The first pass reserves slots for generic and Turkey values wherever they sit in the
            // list.
            for (int i = 0; i < o.Degerler.Count && secili.Count < OzellikBasinaDegerTavani; i++)
            {
                string n = Normal(o.Degerler[i].Ad);
                if (UzunListedeOnce.Contains(n) || TurkiyeDegerleri.Contains(n))
                    secili.Add(i);
            }
            // The second pass fills the remaining slots from the start of the list; the HashSet
            // skips indexes already taken.
            for (int i = 0; i < o.Degerler.Count && secili.Count < OzellikBasinaDegerTavani; i++)
                secili.Add(i);

            // Sorting the indexes restores the original order. Example: 500 values with three
            // generic ones at 450, 460 and 470 give values 0–396 plus those three, 400 in all.
            return secili.OrderBy(i => i).Select(i => o.Degerler[i]).ToList();
        }

        /// <summary>
        /// Bir pazaryerinin zorunlu özellikleri için seçimleri üretir. Yapay zekâya sorulan
        /// özellikler isteğe giren değer sayısına göre gruplara bölünür.
        /// </summary>
        public static async Task<Sonuc> SecAsync(string platform, string pazaryeriKategorisi, IList<string> bizimKategoriler, List<Ozellik> ozellikler, CancellationToken ct)
        {
            Sonuc sonuc = new Sonuc();
            // Null or empty input returns an empty result without contacting the server.
            if (ozellikler == null || ozellikler.Count == 0)
                return sonuc;

            // 1) Seçim gerektirmeyenler ve kesin bilinenler kurallardan geçer.
            var yzye = new List<Ozellik>();
            foreach (Ozellik o in ozellikler)
            {
                if (o.SerbestMetin)
                {
                    // Free-text attributes never go to the model; a color-named one gets "Çok
                    // Renkli" and any other gets "Belirtilmemiş".
                    sonuc.Secimler.Add(new Secim { AttributeId = o.AttributeId, SerbestMetin = AdIceriyor(o.Ad, RenkAdlari) ? SerbestRenk : SerbestGenel, Kaynak = "kural" });
                    continue;
                }
                Deger k = KuralDegeri(o, bizimKategoriler, pazaryeriKategorisi);
                if (k != null)
                    sonuc.Secimler.Add(new Secim { AttributeId = o.AttributeId, Deger = k, Kaynak = "kural" });
                else
                    yzye.Add(o);
            }
            // Counted before any request, so it includes attributes whose requests later fail.
            sonuc.YapayZekayaSorulan = yzye.Count;

            // 2) Kalanlar, değer sayısına göre gruplara bölünüp yapay zekâya sorulur.
            var gruplar = new List<List<Ozellik>>();
            var grup = new List<Ozellik>();
            int grupToplam = 0;
            foreach (Ozellik o in yzye)
            {
                // Each attribute counts at most 400 values, matching the limit Adaylar sends.
                int deger = Math.Min(o.Degerler.Count, OzellikBasinaDegerTavani);
                // Greedy packing: a new group starts when adding the next attribute would pass
                // 1200, and a single attribute is never split. Example: sizes 400, 400, 400 and 50
                // give groups of 1200 and 50.
                if (grup.Count > 0 && grupToplam + deger > IstekBasinaDegerTavani)
                {
                    gruplar.Add(grup);
                    grup = new List<Ozellik>();
                    grupToplam = 0;
                }
                grup.Add(o);
                grupToplam += deger;
            }
            if (grup.Count > 0)
                gruplar.Add(grup);

            // Ordinal set of the attribute ids the model answered; those are skipped by the
            // fallback.
            HashSet<string> cevaplanan = new HashSet<string>(StringComparer.Ordinal);
            foreach (List<Ozellik> g in gruplar)
            {
                // Each group gets at most two attempts.
                for (int deneme = 1; deneme <= 2; deneme++)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // A null result means the content was empty or unreadable; the loop still
                        // breaks, so only exceptions lead to a second attempt.
                        List<Secim> gelen = await GrupSecAsync(platform, pazaryeriKategorisi, bizimKategoriler, g, ct).ConfigureAwait(false);
                        if (gelen != null)
                        {
                            sonuc.YapayZekaCevapVerdi = true;
                            foreach (Secim s in gelen)
                            {
                                sonuc.Secimler.Add(s);
                                cevaplanan.Add(s.AttributeId);
                            }
                        }
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation by the caller propagates unchanged; an HttpClient timeout,
                        // where the token is not cancelled, goes to the next catch.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Transient means a 5xx reply (GeciciHata), a network error or a timeout.
                        // A missing token, a rejected request or an unreadable body ends the group
                        // at once.
                        bool gecici = ex is GeciciHata || ex is HttpRequestException || ex is OperationCanceledException;
                        sonuc.Hata = ex is OperationCanceledException ? "Yapay zekâ sunucusu zamanında cevap vermedi." : ex.Message;
                        if (!gecici || deneme == 2)
                            break;
                        // Waits three seconds before the second attempt; the delay also stops when
                        // the token is cancelled.
                        await Task.Delay(3000, ct).ConfigureAwait(false);
                    }
                }
            }

            // Yapay zekâ cevap veremediyse, kural tarafı son çare olarak nötr bir seçeneği bulur;
            // o da yoksa özellik seçimsiz kalır.
            foreach (Ozellik o in yzye)
            {
                // Covers attributes from failed groups, from null content and from answers that
                // could not be resolved.
                if (cevaplanan.Contains(o.AttributeId))
                    continue;
                // YedekNotr is wider than the rule lists (it adds "unisex", "garantisiz", "other",
                // "none" and "no"), and it has no short-list limit.
                Deger k = IlkEslesen(o.Degerler, YedekNotr);
                if (k != null)
                    sonuc.Secimler.Add(new Secim { AttributeId = o.AttributeId, Deger = k, Kaynak = "kural" });
            }

            // Attributes that matched nothing have no entry in Secimler.
            return sonuc;
        }

        /// <summary>Verilen özellikler tek yapay zekâ çağrısında seçtirilir.</summary>
        private static async Task<List<Secim>> GrupSecAsync(string platform, string pazaryeriKategorisi, IList<string> bizimKategoriler, List<Ozellik> grup, CancellationToken ct)
        {
            // Thrown before anything is built; this exception is not transient, so it is not
            // retried.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new InvalidOperationException("Oturum bulunamadı.");

            // Kod → özellik/değer eşlemesi burada kurulur; yapay zekâ kod döndürür, biz gerçek değeri buluruz.
            var kodlar = new Dictionary<string, Tuple<Ozellik, List<Deger>>>(StringComparer.Ordinal);
            var ozellikListesi = new JArray();
            int sira = 0;
            foreach (Ozellik o in grup)
            {
                // Codes restart at "o1" in every group, so kodlar is valid only for this one call.
                string kod = "o" + (++sira).ToString(CultureInfo.InvariantCulture);
                var adaylar = Adaylar(o);
                kodlar[kod] = Tuple.Create(o, adaylar);

                JArray degerler = new JArray();
                for (int i = 0; i < adaylar.Count; i++)
                    degerler.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ": " + adaylar[i].Ad);

                JObject ozellik = new JObject { ["kod"] = kod, ["ozellik"] = o.Ad ?? "", ["degerler"] = degerler };
                // Tells the model that it sees only part of the value list.
                if (adaylar.Count < o.Degerler.Count)
                    ozellik["liste_kisaltildi"] = true;
                ozellikListesi.Add(ozellik);
            }

            JObject istek = new JObject
            {
                ["pazaryeri"] = platform ?? "",
                ["pazaryeri_kategorisi"] = pazaryeriKategorisi ?? "",
                ["tedarikci_kategorileri"] = new JArray(
                    (bizimKategoriler ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Take(5)),
                ["zorunlu_ozellikler"] = ozellikListesi
            };

            // Chat-completion payload: the system rules plus one user message holding istek as
            // compact JSON.
            JObject aiPayload = new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = Math.Min(2000, 300 + grup.Count * 40),
                ["temperature"] = 0,
                ["seed"] = Seed,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = Sistem },
                    new JObject { ["role"] = "user", ["content"] = istek.ToString(Formatting.None) }
                }
            };

            // İstek arka uçtaki vekil sunucu üzerinden gider.
            JObject body = new JObject
            {
                ["endpoint"] = "chat/completions",
                ["islem_tipi"] = IslemTipi,
                ["platform"] = platform ?? "",
                ["urun_kodu"] = pazaryeriKategorisi ?? "",
                ["aciklama"] = "Kategori bazlı zorunlu özellik doldurma",
                ["referans_id"] = Guid.NewGuid().ToString("N"),
                ["product_turn_id"] = "",
                ["ai_payload"] = aiPayload
            };

            using (HttpRequestMessage talep = new HttpRequestMessage(HttpMethod.Post, ProxyUrl))
            {
                // The token is read from GlobalSettings on every call.
                talep.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                talep.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                using (HttpResponseMessage yanit = await _http.SendAsync(talep, ct).ConfigureAwait(false))
                {
                    // The body is read before the status is checked, so its error message can
                    // still be reported.
                    string ham = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 5xx status becomes GeciciHata before any parsing, so non-JSON error pages
                    // are still retried once.
                    if ((int)yanit.StatusCode >= 500)
                        throw new GeciciHata("Yapay zekâ sunucusu meşgul ya da zamanında cevap vermedi (HTTP " + (int)yanit.StatusCode + ").");

                    JObject sonuc;
                    try
                    {
                        sonuc = JObject.Parse(ham);
                    }
                    catch
                    {
                        // A body that is not JSON with a status below 500 is not retried.
                        throw new InvalidOperationException("Yapay zekâ sunucusundan okunamayan cevap (HTTP " + (int)yanit.StatusCode + ").");
                    }

                    // Success needs a 2xx status and a "success" field that is the boolean true;
                    // the string "true" does not count. "message" and then "detail" supply the
                    // error text.
                    if (!yanit.IsSuccessStatusCode || sonuc["success"] == null || sonuc["success"].Type != JTokenType.Boolean || !sonuc["success"].Value<bool>())
                    {
                        string mesaj = sonuc["message"]?.ToString() ?? sonuc["detail"]?.ToString() ?? "Yapay zekâ isteği reddedildi.";
                        throw new InvalidOperationException(mesaj);
                    }

                    JToken faturalanan = sonuc["billed"];
                    // If billing data carries the next balance, it is passed to
                    // BakiyeGosterimi.Guncelle as an invariant-culture string, or as null when it
                    // is not a plain value.
                    if (faturalanan != null && faturalanan["sonraki_bakiye_tl"] != null)
                        BakiyeGosterimi.Guncelle((faturalanan["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    // Takes the text of the first choice; when it is empty, null is returned, so
                    // the group falls back without a retry.
                    string icerik = sonuc.SelectToken("ai_response.choices[0].message.content")?.ToString();
                    if (string.IsNullOrWhiteSpace(icerik))
                        return null;

                    JObject cevap;
                    try
                    {
                        cevap = JObject.Parse(icerik);
                    }
                    catch
                    {
                        return null;
                    }

                    // Accepts either {"secimler":{...}} or codes placed directly at the top level.
                    return CevabiCoz(cevap["secimler"] as JObject ?? cevap, kodlar);
                }
            }
        }

        /// <summary>Yapay zekânın döndürdüğü numara/adı gerçek değere çevirir; çözülemeyenler bırakılır.</summary>
        private static List<Secim> CevabiCoz(JObject secimler, Dictionary<string, Tuple<Ozellik, List<Deger>>> kodlar)
        {
            var liste = new List<Secim>();
            foreach (KeyValuePair<string, Tuple<Ozellik, List<Deger>>> kayit in kodlar)
            {
                // A missing key returns null from the JObject indexer, and both missing and
                // JSON-null answers are skipped.
                JToken cevap = secimler[kayit.Key];
                if (cevap == null || cevap.Type == JTokenType.Null)
                    continue;
                Ozellik o = kayit.Value.Item1;
                List<Deger> adaylar = kayit.Value.Item2;
                string metin = cevap.ToString().Trim();

                Deger bulunan = null;
                // Önce istendiği gibi sayı.
                int no;
                // Accepts "3" or "3: Name" by reading the text before the first colon, and ignores
                // numbers out of range. Example: "2: Yok" picks adaylar[1].
                if (int.TryParse(metin.Split(':')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out no) && no >= 1 && no <= adaylar.Count)
                    bulunan = adaylar[no - 1];
                // Olmadıysa değerin adı.
                if (bulunan == null)
                {
                    // If no number works, the name after the colon (or the whole text) is matched
                    // against the full value list, not only the values that were sent.
                    string ad = Normal(metin.Contains(':') ? metin.Substring(metin.IndexOf(':') + 1) : metin);
                    bulunan = o.Degerler.FirstOrDefault(d => Normal(d.Ad) == ad);
                }

                // Answers that cannot be resolved are dropped and left to the fallback in
                // SecAsync.
                if (bulunan != null)
                    liste.Add(new Secim { AttributeId = o.AttributeId, Deger = bulunan, Kaynak = "yz" });
            }
            return liste;
        }

        // Yeniden denenebilecek geçici hata.
        private sealed class GeciciHata : Exception
        {
            /// <summary>
            /// Thrown only for 5xx replies, and SecAsync retries a group once on it.
            /// </summary>
            public GeciciHata(string mesaj) : base(mesaj) { }
        }
    }
}
