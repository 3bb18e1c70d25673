/*
 * Handles requests from the mobile bridge to prepare answers, running one round per call of
 * TurCalistirAsync. A round takes up to 10 pending requests from the center and builds a draft for
 * each, one after another. It then sends all the results back in a single batch. For each request,
 * TaslakUretAsync finds the product through IstekUrunu and YerelUrunBilgisi, which read only this
 * computer's SQLite records. It then gathers the product note, earlier answers, an image
 * observation and web research, and passes them all to the AI draft generator. The static
 * semaphore and the first-round flag are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Mobil köprüden gelen cevap hazırlama isteklerini bu bilgisayarda
    /// TrendyolSoruCevapAi ile sonuçlandırıp merkeze geri bildirir.
    /// Akış: merkezden istek listesi → taslak (+ görsel + ürün notu) → sonuçlar merkeze.
    /// </summary>
    public static class MobilTaslakUretici
    {
        /// <summary>
        /// Optional log sink. Messages reach it only through Yaz, which adds a prefix.
        /// </summary>
        public static Action<string> Gunluk;

        /// <summary>
        /// The center only ever receives this neutral text on failure. The real error text goes to
        /// the developer log.
        /// </summary>
        private const string NotrHata = "Yeni cevap hazırlanamadı.";

        /// <summary>
        /// Lets exactly one status line be written on the first round, whether it reports no
        /// session or an open bridge. Nothing resets it afterwards.
        /// </summary>
        private static bool _ilkTurYazildi;

        /// <summary>
        /// Count of 1, so at most one round runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        private static void Yaz(string m)
        {
            // Exceptions thrown by the log handler are swallowed, so logging can never abort a
            // round.
            try
            {
                Gunluk?.Invoke("[MOBİL-TASLAK] " + m);
            }
            catch
            {
            }
        }

        public static async Task TurCalistirAsync(CancellationToken ct = default)
        {
            // Oturum yoksa merkeze hiç dokunma.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
            {
                if (!_ilkTurYazildi)
                {
                    _ilkTurYazildi = true;
                    Yaz("Oturum yok, mobil köprü beklemede.");
                }
                return;
            }
            // A zero timeout makes an overlapping call return at once, skipping its round rather
            // than queueing it. Because this return comes before the try, Release only runs after
            // a successful acquire.
            if (!await _kilit.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                List<MobilKopruServisi.TaslakIstegi> istekler;
                try
                {
                    // Asks for at most 10 requests. If the fetch fails, the round ends with only a
                    // log line and nothing is reported.
                    istekler = await MobilKopruServisi.TaslakIsteyenleriAlAsync(10, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Yaz("Taslak istekleri alınamadı: " + ex.Message);
                    return;
                }

                if (!_ilkTurYazildi)
                {
                    _ilkTurYazildi = true;
                    Yaz("Mobil köprü açık — mağaza sahibinin istekleri 2 dakikada bir kontrol ediliyor. Şu an bekleyen istek: " + istekler.Count);
                }
                if (istekler.Count == 0) return;

                Yaz(istekler.Count + " yeni cevap isteği alındı.");

                var sonuclar = new List<MobilKopruServisi.TaslakSonucuBildirimi>();
                foreach (var istek in istekler)
                {
                    // Cancellation stops processing further requests. Results collected so far are
                    // still handed to TaslaklariYazAsync below.
                    if (ct.IsCancellationRequested) break;

                    string hata = null, taslak = null;
                    try
                    {
                        taslak = await TaslakUretAsync(istek, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation requested by the caller propagates and abandons the whole
                        // round. Any other OperationCanceledException, such as an internal
                        // timeout, falls to the next catch and is recorded as "zaman aşımı".
                        throw;
                    }
                    catch (Exception ex)
                    {
                        hata = ex is OperationCanceledException ? "zaman aşımı" : ex.Message;
                    }

                    // A draft that is blank but raised no error still counts as a failure.
                    if (string.IsNullOrWhiteSpace(taslak) && hata == null) hata = "boş taslak";

                    bool basarili = hata == null;
                    if (!basarili) GelistiriciGunlugu.Yaz($"[MOBİL-TASLAK] Soru {istek.SoruId} taslak hatası: {hata}");
                    // Each result carries either the draft or the neutral error, never both, and
                    // is keyed by the request Id.
                    sonuclar.Add(new MobilKopruServisi.TaslakSonucuBildirimi
                    {
                        Id = istek.Id,
                        Taslak = basarili ? taslak : null,
                        Hata = basarili ? null : NotrHata
                    });
                    Yaz("Soru " + istek.SoruId + (basarili ? " için yeni cevap hazırlandı." : " için yeni cevap hazırlanamadı; mağaza sahibine bildirildi."));
                    hata = null; taslak = null;
                }

                if (sonuclar.Count > 0)
                {
                    try
                    {
                        // All results go out in one call. If it fails, the error is logged and the
                        // results of this round are not kept for a retry.
                        await MobilKopruServisi.TaslaklariYazAsync(sonuclar, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Yaz("Taslaklar merkeze yazılamadı: " + ex.Message);
                    }
                }
            }
            finally
            {
                _kilit.Release();
            }
        }

        /// <summary>
        /// Tek bir istek için taslak üretir: görseller + ürün notu + web araştırması
        /// + önceki cevaplar.
        /// </summary>
        private static async Task<string> TaslakUretAsync(MobilKopruServisi.TaslakIstegi istek, CancellationToken ct)
        {
            // Hangi pazaryerine ait soru?
            var kaynak = PazaryeriSoruKaynaklari.Bul(istek.Pazaryeri);

            // Ürün yerel kayıttan okunur.
            string aramaKodu;
            string aramaAdi;
            // The code and name in the request are not trusted directly. aramaKodu and aramaAdi
            // come only from the local question record and stay null when it is missing.
            var urun = IstekUrunu(istek, out aramaKodu, out aramaAdi);
            string urunNotu = null;

            // Only an exact product match may read or update the persistent product note.
            if (urun != null && urun.Bulundu && urun.KesinEslesme)
            {
                // Önceki notu oku, mağaza sahibinin notunu sona ekle, geri yaz.
                urunNotu = TrendyolSoruCevapAi.UrunNotuOku(urun.UrunKodu, urun.UrunAdi);
                if (!string.IsNullOrWhiteSpace(istek.SahipNotu))
                {
                    string yeni = string.IsNullOrWhiteSpace(urunNotu)
                        ? istek.SahipNotu.Trim()
                        : urunNotu.Trim() + Environment.NewLine + istek.SahipNotu.Trim();
                    // Keeps the last 2000 characters, so the oldest text is dropped. For example,
                    // a 2300-character combined note loses its first 300 characters.
                    if (yeni.Length > 2000)
                        yeni = yeni.Substring(yeni.Length - 2000);
                    TrendyolSoruCevapAi.UrunNotuYaz(urun.UrunKodu, urun.UrunAdi, yeni);
                    urunNotu = yeni;
                    Yaz("Ürün notu güncellendi: " + (urun.UrunKodu ?? istek.UrunKodu));
                }
            }
            else
            {
                // Ürün kesin eşleşmezse taslağa hiçbir ürünün kalıcı notu
                // aktarılmaz; yalnız bu isteğin notu kullanılır.
                urun = null;
                if (!string.IsNullOrWhiteSpace(istek.SahipNotu))
                    urunNotu = istek.SahipNotu.Trim();
            }

            // Önceki cevaplar (varsa) örnek olarak taslağa katılır.
            List<string> oncekiler = new List<string>();
            // Fetches up to 5 earlier answers, keyed by the matched product code or else the local
            // search code. Any error leaves the list empty.
            try { oncekiler = TrendyolSoruCevapAi.OncekiCevaplar(urun != null ? urun.UrunKodu : aramaKodu, aramaAdi, 5); }
            catch { }

            Action<string> log = GelistiriciGunlugu.Log;

            // Ürün görselleri incelenir; gözlem taslağa katılır.
            string gorselGozlemi = null;
            try
            {
                var gorseller = new List<string>();
                if (urun != null && urun.Resimler != null) gorseller.AddRange(urun.Resimler);
                // Images are examined only when an exact-match product has pictures.
                if (gorseller.Count > 0)
                    gorselGozlemi = await TrendyolSoruCevapAi.GorselleriIncelemeAsync(
                        gorseller, istek.Soru, aramaAdi, log, ct, 2).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Every cancellation is rethrown. Other image errors are only logged, and the
                // draft continues without an observation.
                throw;
            }
            catch (Exception ex)
            {
                GelistiriciGunlugu.Yaz("[MOBİL-TASLAK] Görseller incelenemedi: " + ex.Message);
            }

            // İnternette bilgi araştırması; bulunamazsa taslak yine de üretilir.
            TrendyolSoruCevapAi.ArastirmaSonucu arastirma = null;
            try
            {
                arastirma = await TrendyolSoruCevapAi.WebArastirmasiAsync(urun, aramaAdi, aramaKodu, istek.Soru, log, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // As with images, cancellation propagates while other research errors leave
                // arastirma null.
                throw;
            }
            catch (Exception ex)
            {
                GelistiriciGunlugu.Yaz("[MOBİL-TASLAK] Araştırma yapılamadı: " + ex.Message);
            }

            // Mağaza sahibinin bu cevap için talimatı varsa ürün notunun sonuna eklenir.
            string urunNotuParametre = urunNotu;
            // The instruction is added only to the note passed to the generator. It is never
            // written into the stored product note, which was already saved above.
            if (!string.IsNullOrWhiteSpace(istek.SahipTalimat))
            {
                string talimatSatiri = "SATICININ BU CEVAP İÇİN TALİMATI: " + istek.SahipTalimat.Trim();
                urunNotuParametre = string.IsNullOrWhiteSpace(urunNotuParametre)
                    ? talimatSatiri
                    : urunNotuParametre.Trim() + Environment.NewLine + talimatSatiri;
                string penceresi = istek.SahipTalimat.Trim();
                // Only the log preview is shortened: a 100-character instruction shows as its
                // first 80 characters followed by an ellipsis.
                if (penceresi.Length > 80) penceresi = penceresi.Substring(0, 80) + "…";
                Yaz("Talimat uygulanıyor: " + penceresi);
            }

            // The display name comes from the registered source, or from PazaryeriAdiKapisi when
            // no source is found.
            var sonuc = await TrendyolSoruCevapAi.TaslakUretAsync(
                istek.Soru,
                urun,
                oncekiler,
                new List<string>(),
                arastirma,
                gorselGozlemi,
                urunNotuParametre,
                null, null,
                log, ct,
                kaynak != null ? kaynak.GorunenAd : PazaryeriAdiKapisi.GorunenAd(istek.Pazaryeri),
                aramaAdi).ConfigureAwait(false);

            // A missing, failed or empty result becomes an exception carrying the generator's
            // message. TurCalistirAsync catches it and reports NotrHata.
            if (sonuc == null || !sonuc.Basarili || string.IsNullOrWhiteSpace(sonuc.Metin))
                throw new Exception(sonuc != null && !string.IsNullOrWhiteSpace(sonuc.Mesaj) ? sonuc.Mesaj : "Cevap şu an hazırlanamadı.");

            return sonuc.Metin;
        }

        /// <summary>
        /// İstekteki ürünü bu bilgisayarın SQLite kayıtlarından bulur ve kesin
        /// eşleşmeyle arar. Yerel kayıt hiç yoksa ürün merkezdeki verilerle aranmaz.
        /// </summary>
        internal static TrendyolSoruCevapAi.UrunBilgisi IstekUrunu(MobilKopruServisi.TaslakIstegi istek, out string aramaKodu, out string aramaAdi)
        {
            aramaKodu = null;
            aramaAdi = null;
            // A null request yields an empty UrunBilgisi rather than null.
            if (istek == null) return new TrendyolSoruCevapAi.UrunBilgisi();

            var kaynak = PazaryeriSoruKaynaklari.Bul(istek.Pazaryeri);
            // Without a registered source, the platform for the exact search defaults to
            // "Trendyol".
            string platform = kaynak != null ? kaynak.KodPlatformu : "Trendyol";

            string yerelKod, yerelAd;
            // Search keys come only from the local record. Without one, the product is not looked
            // up at all.
            if (YerelUrunBilgisi(istek, kaynak, out yerelKod, out yerelAd))
            {
                aramaKodu = yerelKod;
                aramaAdi = yerelAd;
                return TrendyolSoruCevapAi.UrunuBulKesin(aramaKodu, aramaAdi, platform, istek.MagazaId);
            }

            GelistiriciGunlugu.Yaz($"[MOBİL-TASLAK] Soru {istek.SoruId}: yerel soru kaydı yok; merkezdeki ürün kodu/adı güvenilmez, ürün aranmadı (taslak ürün bilgisi olmadan, not kalıcı ürün notuna yazılmaz).");
            return new TrendyolSoruCevapAi.UrunBilgisi();
        }

        /// <summary>
        /// Soruyu/ürünü bu bilgisayarın SQLite kaydından okur. Hiç yerel kayıt
        /// yoksa false döner.
        /// </summary>
        private static bool YerelUrunBilgisi(MobilKopruServisi.TaslakIstegi istek, IPazaryeriSoruKaynagi kaynak, out string kod, out string ad)
        {
            kod = null;
            ad = null;
            // A store id and a question id are both required. Without them, no lookup is
            // attempted.
            if (istek == null || string.IsNullOrWhiteSpace(istek.MagazaId) || string.IsNullOrWhiteSpace(istek.SoruId)) return false;

            try
            {
                // A registered source reads through PazaryeriSorularDb. Otherwise the ty_soru
                // table is used, but only when the marketplace is empty or "trendyol".
                if (kaynak != null)
                {
                    var satir = PazaryeriSorularDb.SoruOku(kaynak.Pazaryeri, istek.MagazaId, istek.SoruId);
                    if (satir == null || satir.Soru == null) return false;
                    kod = satir.Soru.UrunKodu;
                    ad = satir.Soru.UrunAdi;
                }
                else
                {
                    string pf = (istek.Pazaryeri ?? "").Trim();
                    if (pf.Length > 0 && !pf.Equals("trendyol", StringComparison.OrdinalIgnoreCase)) return false;
                    long soruInt;
                    // The question id must parse as an invariant integer after trimming: " 123 "
                    // gives 123, while "abc" returns false.
                    if (!long.TryParse(istek.SoruId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out soruInt)) return false;
                    using (var c = new SQLiteConnection(TrendyolSorularDb.Baglanti))
                    {
                        c.Open();
                        using (var cmd = new SQLiteCommand("SELECT urun_kodu, urun_adi FROM ty_soru WHERE magaza_id = @m AND soru_id = @s LIMIT 1;", c))
                        {
                            cmd.Parameters.AddWithValue("@m", istek.MagazaId.Trim());
                            cmd.Parameters.AddWithValue("@s", soruInt);
                            using (var rd = cmd.ExecuteReader())
                            {
                                if (!rd.Read()) return false;
                                // Columns are converted with ToString, whatever type SQLite
                                // stored. NULL columns stay null.
                                kod = rd.IsDBNull(0) ? null : rd.GetValue(0).ToString();
                                ad = rd.IsDBNull(1) ? null : rd.GetValue(1).ToString();
                            }
                        }
                    }
                }
                // Succeeds if either the code or the name is non-blank.
                return !string.IsNullOrWhiteSpace(kod) || !string.IsNullOrWhiteSpace(ad);
            }
            catch
            {
                // Any exception clears both outputs and reports no local record.
                kod = null;
                ad = null;
                return false;
            }
        }
    }
}
