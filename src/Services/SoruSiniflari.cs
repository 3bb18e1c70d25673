using System;
using System.Collections.Generic;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class SoruSiniflari
    {
        /// <summary>Bu süreden daha taze soru "bugün gelmiş" sayılır, çift olsa bile 1. kez görülür.</summary>
        public const int YeniSayilanSaat = 48;

        /// <summary>Bir sorunun tekrar denenebileceği en eski zaman. Bundan eski görünürse "Birikim" mi "Eski" mi ayıramayız.</summary>
        public const int BirikimEnFazlaGun = 7;

        /// <summary>Tur başına sorulan cevabı verene yetiştirmek için ayrılan pay. Üretim, listeleme ve birleştirme süresini karşılamalı.</summary>
        public const int SonCevapMarjiDakika = 60;

        public enum Sinif
        {
            /// <summary>Bugün gelen soru. Mobil çift gelirse bu geçerli; dokunulmaz, 1. kez gösterilir.</summary>
            Yeni,

            /// <summary>Sahte tarih taşıyan eski soru. Bir daha üretilmez; gönderim yalnız mobilin yapamadığı sayıda ve yalnız otomatik gönderim açıkken.</summary>
            Birikim,

            /// <summary>Hiç denenmemiş ama çok eski. Bu sefer denenmez (ilk açılışta hepsini birden salabilirdik); tarih düzelirse tekrar görünür ve Birikim olur.</summary>
            Eski,

            /// <summary>CreatedDate okunmadı. Eski bilinmiyor; üretmeden önce denenir. Birkaç kez denenip hâlâ okunmazsa listede yazılı sayacağız, yoksa her tur aynı başarısız denemeyi tekrarlardık.</summary>
            TarihOgreniliyor
        }

        /// <summary>
        /// Checks run in order, so a tarihBilinmiyor of 1 wins over any date, and 2 or a null date
        /// gives Eski. With simdi at 12:00 on day 10, a question from day 9 is Yeni unless
        /// mobilGrup is "birikim" or "eski", one from day 5 is Birikim, and one from day 2 is Eski.
        /// The mobilGrup match is case-sensitive.
        /// </summary>
        public static Sinif Siniflandir(DateTime? olusma, int tarihBilinmiyor, string mobilGrup, DateTime simdi)
        {
            if (tarihBilinmiyor == 1) return Sinif.TarihOgreniliyor;
            if (tarihBilinmiyor == 2 || olusma == null) return Sinif.Eski;
            // A question exactly 7 days old is not below the cutoff, so it reaches the Birikim
            // check.
            if (olusma.Value < simdi.AddDays(-BirikimEnFazlaGun)) return Sinif.Eski;
            if (olusma.Value < simdi.AddHours(-YeniSayilanSaat) || mobilGrup == "birikim" || mobilGrup == "eski")
                return Sinif.Birikim;
            return Sinif.Yeni;
        }

        /// <summary>
        /// This is true only for a Birikim question whose mobile group is null, empty or "yeni" and
        /// whose date was read (tarihBilinmiyor 0).
        /// </summary>
        public static bool UyumlulukKipindeGider(Sinif s, string mobilGrup, int tarihBilinmiyor)
        {
            if (s == Sinif.Birikim && (string.IsNullOrEmpty(mobilGrup) || mobilGrup == "yeni"))
                return tarihBilinmiyor == 0;
            return false;
        }

        public static int GeriCekilmeDakika(int deneme)
        {
            // İlk deneme hata değildir. Reddedilen sıradaki turda denenir; ikinciden sonra bekleme artar, en fazla altı saat geri çekilir.
            if (deneme <= 1) return 0;
            // Attempts 2 to 5 give 20, 40, 80 and 160 minutes, and every later attempt gives 360.
            switch (deneme)
            {
                case 2: return 20;
                case 3: return 40;
                case 4: return 80;
                case 5: return 160;
                default: return 6 * 60;
            }
        }

        /// <summary>
        /// Null means there is no wait: either the attempt is 1 or less, or sonDeneme is not
        /// exactly "yyyy-MM-dd HH:mm:ss". A last attempt at 10:00:00 with deneme 3 gives 10:40:00.
        /// </summary>
        public static DateTime? SonrakiDeneme(string sonDeneme, int deneme)
        {
            int bekleme = GeriCekilmeDakika(deneme);
            if (bekleme <= 0) return null;
            if (!string.IsNullOrWhiteSpace(sonDeneme)
                && DateTime.TryParseExact(sonDeneme.Trim(), "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var son))
                return son.AddMinutes(bekleme);
            return null;
        }

        private static readonly object _kilit = new object();
        /// <summary>
        /// The key is "marketplace|storeId", compared case-insensitively. _kilit also guards the
        /// round times.
        /// </summary>
        private static readonly Dictionary<string, MagazaDurumu> _magazaDurumlari =
            new Dictionary<string, MagazaDurumu>(StringComparer.OrdinalIgnoreCase);

        public sealed class MagazaDurumu
        {
            public DateTime Zaman;
            public bool? ListeTam;
            public string Hata;
            public DateTime? AnahtarsizDondu;
        }

        private static string MagazaAnahtari(string pazaryeri, string magazaId)
        {
            // A blank marketplace becomes "trendyol", so blank and "Trendyol" share one entry.
            string pz = string.IsNullOrWhiteSpace(pazaryeri) ? "trendyol" : pazaryeri.Trim().ToLowerInvariant();
            return pz + "|" + (magazaId ?? "").Trim();
        }

        /// <summary>
        /// listeTam null: o tur bu mağazaya sorulmadı — önceki bilgi durur.
        /// </summary>
        public static void MagazaDurumuYaz(string pazaryeri, string magazaId, bool? listeTam, string hata, bool anahtarsizDondu)
        {
            string k = MagazaAnahtari(pazaryeri, magazaId);
            var an = DateTime.Now;
            lock (_kilit)
            {
                // The first write creates the entry even when listeTam is null, so a store can
                // exist with ListeTam still null.
                if (!_magazaDurumlari.TryGetValue(k, out var d)) { d = new MagazaDurumu { Zaman = an }; _magazaDurumlari[k] = d; }
                if (listeTam != null)
                {
                    d.ListeTam = listeTam;
                    // A complete list clears the old error. A failed one keeps at most 300
                    // characters of it.
                    d.Hata = listeTam == true ? null : Kisalt(hata, 300);
                    d.Zaman = an;
                }
                // This is only ever set here and never cleared.
                if (anahtarsizDondu) d.AnahtarsizDondu = an;
            }
        }

        /// <summary>
        /// This returns a copy so callers can read the fields outside the lock.
        /// </summary>
        public static MagazaDurumu MagazaDurumuOku(string pazaryeri, string magazaId)
        {
            string k = MagazaAnahtari(pazaryeri, magazaId);
            lock (_kilit)
                return _magazaDurumlari.TryGetValue(k, out var d)
                    ? new MagazaDurumu { Zaman = d.Zaman, ListeTam = d.ListeTam, Hata = d.Hata, AnahtarsizDondu = d.AnahtarsizDondu }
                    : null; // henüz turu bulunmayan mağaza, bilinmiyor gösterilir
        }

        private static DateTime? _turBasTy, _turBasPz, _sonrakiTy, _sonrakiPz;

        public static void TurZamaniYaz(bool trendyol, DateTime baslangic, DateTime sonraki)
        {
            lock (_kilit)
            {
                if (trendyol) { _turBasTy = baslangic; _sonrakiTy = sonraki; }
                else { _turBasPz = baslangic; _sonrakiPz = sonraki; }
            }
        }

        public static DateTime? SonTurBaslangici(bool trendyol) { lock (_kilit) return trendyol ? _turBasTy : _turBasPz; }
        public static DateTime? SonrakiTur(bool trendyol) { lock (_kilit) return trendyol ? _sonrakiTy : _sonrakiPz; }

        /// <summary>Metni tek satıra indirip n karakterle sınırlar; kesilirse sona "…" eklenir.</summary>
        public static string Kisalt(string s, int n)
        {
            if (string.IsNullOrEmpty(s) || n <= 0) return "";
            string t = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (t.Length <= n) return t;
            if (n == 1) return "…";
            int cut = n - 1;
            // The cut never splits a surrogate pair. With n=5 and a 10-character text, 4
            // characters plus "…" are returned.
            if (char.IsHighSurrogate(t[cut - 1])) cut--;
            return t.Substring(0, cut).TrimEnd() + "…";
        }
    }
}
