/*
 * Works out, for one question row, why it has or has not reached the store owner's phone, and
 * returns a short label, a longer hint and a stable code in a Sonuc. Hesapla takes the row's own
 * fields in a Girdi and the screen-wide state in a Baglam, normalizes them with Kucuk and
 * TarihOku, then walks a fixed chain of checks that stops at the first match. The chain runs from
 * already sent, through closed, dropped, expired and blocked cases, down to the queued states. Age
 * class, retry timing and store health come from SoruSiniflari and from optional callbacks in
 * Baglam. Sar wraps the resulting text into lines for display.
 */
using System;
using System.Globalization;
using System.Text;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Bir soru mağaza sahibinin telefonuna neden gitmedi (ya da ne zaman gitti)?
    // Eldeki alanlar sırayla dolaşılır; ilk uyan durum kısa metin, ipucu ve kod olarak verilir.
    internal static class SahibineNedeni
    {
        /// <summary>
        /// Appended to the hints of blocking cases that the user can bypass by sending the row by
        /// hand.
        /// </summary>
        private const string SahibeGonderOnerisi = "Beklemek istemezseniz satırı seçip 'Mağaza Sahibine Gönder'e basın.";

        private static Sonuc S(string kisa, string ipucu, string kod)
        {
            return new Sonuc { Kisa = kisa, Ipucu = ipucu, Kod = kod };
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture, so every status comparison below
        /// ignores case and padding; null or blank input becomes an empty string, never null.
        /// </summary>
        private static string Kucuk(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? "" : s.Trim().ToLowerInvariant();
        }

        private static string Saat(DateTime t)
        {
            return t.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        // Üç biçim denenir: "2026-07-11 23:30:47", değişmez kültür, Türkçe kültür.
        internal static bool TarihOku(string s, out DateTime t)
        {
            // t is reset first, so a blank input returns false with MinValue; a failed parse also
            // leaves the default value.
            t = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string ham = s.Trim();
            // The exact pattern is tried first so that form never depends on a culture; after it,
            // invariant is tried before Turkish, so a string both cultures accept gets the
            // invariant reading.
            if (DateTime.TryParseExact(ham, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out t)) return true;
            if (DateTime.TryParse(ham, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return true;
            return DateTime.TryParse(ham, Tr, DateTimeStyles.None, out t);
        }

        // Örnek: "gönderildi 11.07 00:53"; başka yıldaysa yıl da yazılır.
        internal static string GonderildiMetni(DateTime zaman, string grup, DateTime simdi)
        {
            // The year is shown only when it differs from the current one: zaman 2025-07-11 00:53
            // with simdi in 2026 gives "gönderildi 11.07.2025 00:53", while the same time in 2026
            // gives "gönderildi 11.07 00:53".
            string tarih = zaman.Year == simdi.Year
                ? zaman.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
                : zaman.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            return "gönderildi " + tarih + (Kucuk(grup) == "eski" ? " · eski sorular" : "");
        }

        private static string SureIpucu(DateTime sonCevap)
        {
            // Shared by the already-expired case and the under-60-minutes case, which differ only
            // in label and code.
            return "Pazaryerinin cevap süresi (" + sonCevap.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
                + ") doldu ya da dolmak üzere; telefona gönderilmedi."
                + " Gerekirse buradan doğrudan cevaplayın.";
        }

        /// <summary>
        /// Checks run in priority order and the first match returns, so moving a block changes
        /// which reason wins when several hold; a row with a sent stamp is reported as sent even if
        /// it has since closed.
        /// </summary>
        internal static Sonuc Hesapla(Girdi g, Baglam b)
        {
            // Null arguments are replaced with empty objects so the field reads below need no null
            // checks; an unset Simdi falls back to the local clock.
            if (g == null) g = new Girdi();
            if (b == null) b = new Baglam { Simdi = DateTime.Now };
            DateTime simdi = b.Simdi == default(DateTime) ? DateTime.Now : b.Simdi;

            string pz = Kucuk(g.Pazaryeri);
            // A row with no marketplace is treated as the "trendyol" one, and ty gates every check
            // specific to that marketplace.
            if (pz.Length == 0) pz = "trendyol";
            bool ty = pz == "trendyol";
            string magaza = (g.MagazaId ?? "").Trim();

            string damga = (g.Damga ?? "").Trim();
            string grup = Kucuk(g.Grup);
            string neden = Kucuk(g.Neden);

            // ── 1. Soru zaten telefona gitmiş ──
            bool gitmis = !string.IsNullOrEmpty(damga) && damga != "eski" && damga != "kapandi";
            // Any stamp other than empty, "eski" or "kapandi" counts as sent, even text that is
            // not a date.
            if (gitmis)
            {
                DateTime t;
                // A stamp that doesn't parse is still shown, cut to 30 characters by Kisalt,
                // rather than dropped.
                string zaman = TarihOku(damga, out t) ? GonderildiMetni(t, grup, simdi)
                    : "gönderildi " + SoruSiniflari.Kisalt(damga, 30);
                string ipucu = "Soru bu tarihte mağaza sahibinin telefonuna iletildi.";
                if (grup == "birikim")
                {
                    ipucu += " Önceden gelmiş soru olarak bildirimsiz eklendi; mağaza sahibine"
                        + " mağaza başına tek özet bildirimi gider.";
                }
                else if (grup == "eski")
                {
                    ipucu += " Telefonda 'Eski sorular' bölümünde. 7 günden eski olduğu için"
                        + " cevap önerisi hazırlanmadı; mağaza sahibi cevabı kendisi yazacak.";
                }

                return S(zaman, ipucu, "gonderildi");
            }

            // ── 1b. Gönderimden hemen önce soru kapanmış ──
            if (damga == "kapandi")
                return S("gönderilmedi (soru kapanmıştı)",
                    "NormeRex soruyu mağaza sahibine göndermeden hemen önce pazaryerinde kapandığını gördü; "
                    + "telefona gönderilmedi.", "kapandi");

            // ── 2. Soru artık cevap beklemiyor ──
            if (!g.Acik)
            {

                // Closed rows are split by raw status only for "trendyol"; other marketplaces and
                // any other raw status fall through to the generic closed message at the end of
                // this block.
                if (ty && Kucuk(g.HamDurum) == "unanswered")
                    return S("gönderilmedi (süresi doldu)",
                        "Pazaryerinin cevap süresi doldu; soru artık cevaplanamaz ve telefona gönderilmez.",
                        "kapali");

                if (ty && Kucuk(g.HamDurum) == "rejected")
                    return S("gönderilmedi (cevap reddedildi)",
                        "Pazaryeri verilen cevabı reddetti; otomatik akış bu soruyu"
                        + " telefona göndermez. Yeni cevabı buradan yazıp 'Cevabı Gönder'"
                        + " ile gönderin.", "kapali");

                return S("gönderilmedi (soru kapandı)",
                    "Soru pazaryerinde artık cevap beklemiyor (cevaplanmış ya da kapanmış);"
                    + " telefona gönderilmez.", "kapali");
            }

            // ── 3. Otomatik akışın bıraktığı soru ──
            if (damga == "eski")
            {
                // An "eski" stamp marks a row the automatic flow left; Neden picks the
                // explanation, and an unknown or empty reason gets a text naming both
                // possibilities.
                if (neden == "vazgecildi")
                    return S("eski — merkez 3 kez kaydedemedi",
                        "Merkez bu soruyu 3 denemede kaydedemedi (soru başka bir üyeliğe kayıtlı olabilir,"
                        + " örneğin mağaza devrinden sonra). Otomatik akış bu soruyu bıraktı. Buradan"
                        + " 'Cevabı Gönder' ile cevaplayın ya da 'Mağaza Sahibine Gönder' ile yeniden deneyin.", "eski");

                if (neden == "kurulum")
                    return S("eski — kurulumda birikmişti",
                        "Bu soru, telefona gönderim ilk kurulduğunda zaten bekliyordu; otomatik akış kurulumda"
                        + " birikmiş soruları göndermez. Buradan 'Cevabı Gönder' ile cevaplayın ya da"
                        + " 'Mağaza Sahibine Gönder' ile gönderin.", "eski");

                return S("eski (atlandı)",
                    "Otomatik akış bu soruyu bıraktı (kurulumda birikmişti ya da merkez art arda kaydedemedi)."
                    + " Buradan 'Cevabı Gönder' ile cevaplayın ya da 'Mağaza Sahibine Gönder' ile gönderin.", "eski");
            }

            // A deadline at or before now blocks the row whatever the switches, keys or class,
            // because those checks come later.
            if (g.SonCevap.HasValue && g.SonCevap.Value <= simdi)
                return S("gönderilmedi — cevap süresi doldu", SureIpucu(g.SonCevap.Value), "suresi_doldu");

            // ── 4. Otomatik soru-cevap ana düğmesi kapalı ──
            if (!b.AnaDugme)
                return S("gönderilmedi — otomatik soru-cevap kapalı",
                    "Bu ekrandaki 'Otomatik soru-cevap' kutusu kapalı; hiçbir soru kendiliğinden gitmez.", "ana_dugme");

            // Without the key list, coverage can't be judged, so the result says unknown instead
            // of guessing; the later reads of b.Liste rely on this return.
            if (b.Liste == null)
                return S("gönderilmedi — neden bilinmiyor",
                    "Anahtar listesi henüz alınamadı, neden şu an hesaplanamıyor."
                    + " Bağlantıyı kontrol edin; ekran kendini yeniler.", "bilinmiyor");

            if (!MobilKopruServisi.KapsamdaMi(b.Liste.Anahtarlar, pz, magaza))
                return S("gönderilmedi — anahtar yok",
                    "Bu mağazanın mağaza sahibi için erişim anahtarı yok, soru telefona gitmez."
                    + " 'Mağaza Ayarları'ndan anahtar üretin. Bütün mağazaların sahibi aynıysa"
                    + " 'Erişim Anahtarları'ndaki tüm mağazalar anahtarı da olur.", "anahtar_yok");

            // The per-store toggle is optional: with no callback, or if the callback throws, the
            // row counts as enabled and evaluation continues.
            if (b.TelefonaGonderAcik != null)
            {
                bool acik = true;
                try { acik = b.TelefonaGonderAcik(pz, magaza); } catch { }
                if (!acik)
                    return S("gönderilmedi — telefona gönderim kapalı",
                        "'Mağaza Ayarları'nda bu mağazanın 'Soruyu mağaza sahibinin telefonuna gönder' kutusu kapalı."
                        + " Açarsanız sonraki turda gider."
                        + " " + SahibeGonderOnerisi, "telefona_kapali");
            }

            if (ty && b.TrendyolSinifsiz)
                return S("gönderilmedi — yerel kayıt güncellenemedi",
                    "Bu bilgisayardaki Trendyol soru kaydı yeni sürüme güncellenemedi (dosya"
                    + " kilitli ya da salt okunur olabilir); NormeRex bu yüzden Trendyol"
                    + " sorularını telefona gönderemiyor. NormeRex'yi kapatıp yeniden açın."
                    + " " + SahibeGonderOnerisi, "ty_sinifsiz");

            // Everything from here depends on the row's age class; uyumlukla and yenisi feed the
            // server-support check further down.
            var sinif = SoruSiniflari.Siniflandir(g.Olusma, g.TarihBilinmiyor, grup, simdi);
            bool yeni = sinif == SoruSiniflari.Sinif.Yeni;
            bool uyumlukla = SoruSiniflari.UyumlulukKipindeGider(sinif, grup, g.TarihBilinmiyor);

            // yenisi holds when the key list reports no support for old questions or SessizKesildi
            // is set; with a non-new, non-compatible class it yields "sunucu_eski", and with the
            // Birikim class it moves the row into the normal queue.
            bool yenisi = !b.Liste.EskiSorularBilir || b.SessizKesildi;


            // Yeni olmayan soruda cevap süresi 60 dakikadan az kaldıysa gönderilmez.
            if (!yeni && g.SonCevap.HasValue && g.SonCevap.Value <= simdi.AddMinutes(60))
                return S("gönderilmedi — cevap süresi dolmak üzere", SureIpucu(g.SonCevap.Value), "sure_yakin");

            // Any earlier failed attempt decides the message. The label carries the attempt time
            // and up to 40 characters of the error. The hint carries the full error with one
            // trailing period, plus the retry time when SonrakiDeneme gives one later than now,
            // otherwise the next round.
            if (g.Deneme > 0)
            {
                string hata = (g.SonHata ?? "").Trim();
                DateTime dSon;
                bool sonVar = TarihOku(g.SonDeneme, out dSon);
                string kisa = "gönderilmedi — son deneme başarısız"
                    + (sonVar ? " (" + Saat(dSon) + ")" : "")
                    + (hata.Length > 0 ? ": " + SoruSiniflari.Kisalt(hata, 40) : "");
                DateTime? sonraki = SoruSiniflari.SonrakiDeneme(g.SonDeneme, g.Deneme);
                string sonrasi = sonraki.HasValue && sonraki.Value > simdi
                    ? " NormeRex yaklaşık " + Saat(sonraki.Value) + " sonrasında yeniden deneyecek."
                    : " NormeRex sıradaki turda yeniden deneyecek.";
                string ipucu = "Son deneme" + (sonVar ? " (" + Saat(dSon) + ")" : "")
                    + " başarısız oldu" + (hata.Length > 0 ? ": " + hata.TrimEnd('.') + "." : ".")
                    + sonrasi;
                // Matched ignoring case anywhere in the error text.
                if (hata.IndexOf("anahtar bulunamadı", StringComparison.OrdinalIgnoreCase) >= 0)
                    ipucu += " Anahtar iptal edilmiş ya da yenilenmiş olabilir.";
                return S(kisa, ipucu, "son_deneme");
            }

            SoruSiniflari.MagazaDurumu md = null;
            // Store status is optional; a missing callback or an exception leaves md null, which
            // skips both store checks below and the listing check further on.
            try { if (b.MagazaDurumu != null) md = b.MagazaDurumu(pz, magaza); } catch { }

            // Store problems count only if recorded in the last 30 minutes: with simdi 12:00,
            // son30 is 11:30, so a missing-key report at 11:45 is shown and one at 11:20 is
            // ignored.
            var son30 = simdi.AddMinutes(-30);

            if (md != null && md.AnahtarsizDondu.HasValue && md.AnahtarsizDondu.Value >= son30)
                return S("gönderilmedi — merkez anahtarı bulamadı (" + Saat(md.AnahtarsizDondu.Value) + ")",
                    "Merkez " + Saat(md.AnahtarsizDondu.Value) + " sırasında bu mağazanın erişim anahtarını bulamadı"
                    + " (anahtar iptal edilmiş ya da yenilenmiş olabilir)."
                    + " 'Mağaza Ayarları'nda anahtarı kontrol edin.", "merkez_anahtarsiz");

            // A failed listing read shows its error with trailing periods trimmed, or a plain
            // sentence when there is no error text.
            if (md != null && md.ListeTam == false && md.Zaman >= son30)
            {
                string hata = (md.Hata ?? "").Trim();
                return S("gönderilmedi — soru listesi okunamadı (" + Saat(md.Zaman) + ")",
                    (hata.Length > 0 ? "Soru listesi okunamadı: " + hata.TrimEnd('.') + "." : "Soru listesi okunamadı.")
                    + " 'Mağaza Ayarları'nda API bilgilerini kontrol edin.", "liste_okunamadi");
            }

            if (!yeni && !uyumlukla && yenisi)
                return S("gönderilmedi — sunucu güncellemesi bekleniyor",
                    "Önceden gelmiş sorular bildirimsiz gönderilir; merkez bunu henüz desteklemiyor."
                    + " Sunucu dosyaları güncellenince kendiliğinden gider. Acilse 'Mağaza Sahibine Gönder'e basın.",
                    "sunucu_eski");

            if (sinif == SoruSiniflari.Sinif.TarihOgreniliyor)
                return S("gönderilmedi — sırada: tarihi okunuyor",
                    "Sorunun tarihi pazaryerinden okunuyor. Tarih öğrenilince yaşına göre sıraya girer;"
                    + " 7 günden eskiyse telefonda 'Eski sorular' bölümüne gider.", "tarih_okunuyor");

            // The last round time is picked per marketplace: the "trendyol" value for those rows,
            // the shared value for all others.
            DateTime? sonTur = ty ? b.SonTurTy : b.SonTurPz;
            if (!yeni && sonTur.HasValue)
            {
                // A row seen in the listing at or after the last round is not held back; neither
                // is an old-class "trendyol" row whose openness was confirmed in the past six
                // hours.
                bool goruldu = g.SonGorulme.HasValue && g.SonGorulme.Value >= sonTur.Value;
                // Son 6 saatte açıklığı doğrulanmış eski Trendyol sorusu bekletilmez.
                bool tyKapanmis = ty && sinif == SoruSiniflari.Sinif.Eski
                                  && g.AcikDogrulandi.HasValue
                                  && g.AcikDogrulandi.Value >= simdi.AddHours(-6);
                if (!goruldu && !tyKapanmis)
                {
                    int pencere = 0;
                    // The window length in days comes from a callback; 0, a missing callback or an
                    // exception means no window, so pencereDisi stays false. Example: pencere 14
                    // with simdi 20 July puts any row created before 6 July outside it.
                    try { if (b.ListePenceresiGun != null) pencere = b.ListePenceresiGun(pz); } catch { }
                    bool pencereDisi = pencere > 0 && g.Olusma.HasValue
                                       && g.Olusma.Value < simdi.AddDays(-pencere);
                    // The hold depends on marketplace: old "trendyol" rows and out-of-window
                    // "idefix" rows wait for a single-item check, out-of-window "ciceksepeti" rows
                    // can't be checked at all, and other rows go on to the listing test.
                    if ((ty && sinif == SoruSiniflari.Sinif.Eski) || (pz == "idefix" && pencereDisi))
                        return S("gönderilmedi — sırada: açıklığı doğrulanınca",
                            "Tekil okuma soruyu açık görürse taslaksız gönderilecek.", "dogrulama_bekliyor");
                    if (pz == "ciceksepeti" && pencereDisi)
                        return S("gönderilmedi — pazaryeri listesinde yok (" + pencere + " günden eski)",
                            "Pazaryeri bu kadar eski soruyu vermiyor, açıklığı"
                            + " doğrulanamıyor.", "pencere_disi");
                    // The not-in-listing message needs a complete listing taken at or after the
                    // last round and, when VeriZamani is set, not after it; otherwise the row goes
                    // on to the queue states.
                    if (md != null && md.ListeTam == true && md.Zaman >= sonTur.Value
                        && (!b.VeriZamani.HasValue || md.Zaman <= b.VeriZamani.Value))
                        return S("gönderilmedi — son turda listede görülmedi",
                            "Soru son turda pazaryeri listesinde görülmedi, kapanmış olabilir.", "gorulmedi");
                }
            }

            // New rows, and Birikim rows when yenisi holds, join the normal queue; the next round
            // time is shown only when it lies in the future.
            if (yeni || (sinif == SoruSiniflari.Sinif.Birikim && yenisi))
            {
                DateTime? sonraki = ty ? b.SonrakiTy : b.SonrakiPz;
                return S("gönderilmedi — sırada" + (sonraki.HasValue && sonraki.Value > simdi
                            ? " (~" + Saat(sonraki.Value) + ")" : ""),
                    "Koşullar tamam. NormeRex 10 dakikada bir en fazla 5 soru hazırlayıp gönderir;"
                    + " yeni sorular önce gider."
                    + " " + SahibeGonderOnerisi, "sirada");
            }

            // Birikim rows that reach here go as silent background items; every other class falls
            // to the old-bulk text.
            if (sinif == SoruSiniflari.Sinif.Birikim)
                return S("gönderilmedi — sırada: önceden gelmiş, bildirimsiz",
                    "48 saatten önce gelmiş. Yeni sorulardan sonra, cevap önerisiyle ve bildirim çalmadan gönderilecek.",
                    "sirada_birikim");

            return S("gönderilmedi — sırada: eski soru, toplu",
                "7 günden eski. Cevap önerisi hazırlanmadan toplu gönderilecek,"
                + " telefonda 'Eski sorular' bölümünde görünecek.", "sirada_eski");
        }

        // Metni kelime sınırlarından verilen genişlikte satırlara böler.
        internal static string Sar(string metin, int genislik)
        {
            // The text comes back unchanged when it is blank, already fits, or when the width is
            // under 20.
            if (string.IsNullOrWhiteSpace(metin) || genislik < 20 || metin.Length <= genislik) return metin;
            var sb = new StringBuilder();
            int satir = 0;
            // Splitting on single spaces and skipping empty parts collapses runs of spaces, and a
            // word longer than the width still gets its own unbroken line. With width 20, "alpha
            // beta gamma delta epsilon" becomes "alpha beta gamma" and "delta epsilon", because
            // adding "delta" to the 16-character first line would make 22.
            foreach (string parca in metin.Split(' '))
            {
                if (parca.Length == 0) continue;
                if (satir > 0 && satir + 1 + parca.Length > genislik)
                {
                    sb.Append(Environment.NewLine);
                    satir = 0;
                }
                else if (satir > 0)
                {
                    sb.Append(' ');
                    satir++;
                }

                sb.Append(parca);
                satir += parca.Length;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Used by TarihOku as its last parse attempt.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Per-row input; the string fields are normalized inside Hesapla, so null, padded or
        /// mixed-case values are accepted.
        /// </summary>
        internal sealed class Girdi
        {
            public string Pazaryeri, MagazaId, HamDurum, Damga, Grup, Neden, SonDeneme, SonHata;
            public bool Acik;
            public int Deneme;
            public int TarihBilinmiyor;
            public DateTime? Olusma, SonCevap, SonGorulme, AcikDogrulandi;
        }

        /// <summary>
        /// Screen-wide state shared by all rows; the Func members are optional callbacks keyed by
        /// marketplace and store id, and Hesapla treats a null callback or an exception from one as
        /// no information.
        /// </summary>
        internal sealed class Baglam
        {
            public DateTime Simdi;
            public bool AnaDugme;
            public MobilKopruServisi.AnahtarListesi Liste;
            public bool SessizKesildi;
            public Func<string, string, bool> TelefonaGonderAcik;   // (pazaryeri, magazaId)
            public DateTime? SonTurTy, SonTurPz, SonrakiTy, SonrakiPz;
            public Func<string, string, SoruSiniflari.MagazaDurumu> MagazaDurumu;
            public Func<string, int> ListePenceresiGun;
            public bool TrendyolSinifsiz;   // yerel kayıt yeni sürüme güncellenemedi
            public DateTime? VeriZamani;
            public DateTime ListeZamani;
        }

        /// <summary>
        /// Kod is the stable identifier a caller can branch on; Kisa and Ipucu are display texts.
        /// </summary>
        internal sealed class Sonuc
        {
            public string Kisa, Ipucu, Kod;
        }
    }
}
