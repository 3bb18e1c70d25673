/*
 * Takes answers approved on the mobile side from a central bridge, posts each one to its
 * marketplace from this machine, and reports one outcome per answer back to the bridge.
 * TurCalistirAsync drives a round: it fetches up to 50 pending answers, loads store lists at most
 * once per marketplace, and routes each answer either to the Trendyol path
 * (TrendyolBildirimiAsync, TrendyolaGonderAsync, TrendyolKapaliSinifla) or to the generic source
 * path (DigerPazaryerineGonderAsync, DigerKapaliSinifla). Before posting, both paths check the
 * local record and the marketplace's current question state, so an answer that is already live is
 * reported as sent and a retry whose earlier outcome is unknown is not posted again. Outcomes that
 * fail to reach the bridge are kept in a process-wide dictionary for two hours and replayed on
 * later rounds without contacting the marketplace again. A single-slot semaphore stops rounds from
 * overlapping.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Avuçta'dan gelen onaylı cevapları pazaryerine yollar (Trendyol) ve sonucu merkeze bildirir.
    /// Cevap pazaryerine giden yol HER DURUMDA bu bilgisayardan çıkar; merkez sadece bekleyen
    /// cevabı verir ve sonucu alır — güvenlik anahtarları bilgisayardan dışarı çıkmaz.
    /// </summary>
    public static class MobilCevapGondericisi
    {
        /// <summary>
        /// TrendyolaGonderAsync builds the answer endpoint by appending the seller id,
        /// "/questions/", the question id and "/answers" to this base.
        /// </summary>
        private const string QnaKok = "https://apigw.trendyol.com/integration/qna/sellers/";

        /// <summary>Tur özeti akıcı günlüğe de düşsün diye (isteğe bağlı, teşhis için).</summary>
        public static Action<string> Gunluk;

        // Merkeze giden sonuç değerleri: hangi pazaryeri dalından gelirse gelsin,
        // merkeze anlaşılan tek bir dilde gider.
        const string SONUC_GONDERILDI = "gonderildi";
        const string SONUC_HATA = "hata";
        const string SONUC_KAPANDI = "kapandi";
        /// <summary>
        /// "birakildi" means no attempt was made this round; such outcomes are never stored in
        /// _bildirilemeyenler, so the answer comes back as pending and is tried again.
        /// </summary>
        const string SONUC_BIRAKILDI = "birakildi";
        /// <summary>
        /// Used whenever a closed question carries no explanation of its own, on both the Trendyol
        /// path and the generic path.
        /// </summary>
        const string VarsayilanKapanisMetni = "Bu soru pazaryerinde başka yerden cevaplanmış ya da süresi dolmuş; cevabınız gönderilmedi.";

        /// <summary>Sonucu bilinmeyen bir gönderim için en çok bu kadar deneme beklenir.</summary>
        private const int DenemeSiniri = 5;

        /// <summary>
        /// Shared client with a 60-second limit. A timeout here raises OperationCanceledException
        /// while the caller's token is still uncancelled, and TrendyolaGonderAsync treats that as
        /// an unknown outcome.
        /// </summary>
        static readonly HttpClient _http = GuvenliHttp.Olustur(TimeSpan.FromSeconds(60));
        /// <summary>
        /// Initial and maximum count are both 1. WaitAsync(0) below does not wait: it returns false
        /// at once while another round holds the slot.
        /// </summary>
        static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Sonucu merkeze bildirilemeyen gönderimler (bu oturumda). Anahtar: cevap kimliği.
        /// Bilgisayar yeniden başlarsa kaybolur.
        /// </summary>
        private sealed class BildirilemeyenSonuc
        {
            /// <summary>
            /// The outcome exactly as built for the bridge; OncekiSonuc returns this same object
            /// unchanged on replay.
            /// </summary>
            public MobilKopruServisi.GonderimBildirimi Bildirim;
            /// <summary>O denemede pazaryerine gönderilen cevap metni.</summary>
            public string Cevap;
            /// <summary>
            /// Local time when the outcome was stored. OncekiSonuc compares it against
            /// BildirilemeyenOmru, and each failed report resets it.
            /// </summary>
            public DateTime Zaman;
        }

        /// <summary>Bildirilemeyen sonuçlar; erişim lock ile yapılır.</summary>
        private static readonly Dictionary<int, BildirilemeyenSonuc> _bildirilemeyenler = new Dictionary<int, BildirilemeyenSonuc>();

        /// <summary>Bu kaydın ömrü: 2 saat.</summary>
        private static readonly TimeSpan BildirilemeyenOmru = TimeSpan.FromHours(2);

        private static void Yaz(string m)
        {
            // Exceptions thrown by the log sink are swallowed, so a failing logger cannot break a
            // round.
            try { Gunluk?.Invoke("[MOBİL] " + m); } catch { }
        }

        /// <summary>Bir tur: bekleyen cevap varsa pazaryerine gönder, sonucu bildir. Hata fırlatmaz.</summary>
        public static async Task TurCalistirAsync(CancellationToken ct = default)
        {
            // With no global token there is nothing to fetch, so the round ends before the
            // semaphore is taken.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                return;

            // Üst üste binen turlar çift gönderim yapar; aynı anda tek tur.
            if (!await _kilit.WaitAsync(0).ConfigureAwait(false))
                return;

            try
            {
                List<MobilKopruServisi.BekleyenCevap> bekleyenler;
                try
                {
                    // At most 50 answers are handled per round; any others stay pending on the
                    // bridge.
                    bekleyenler = await MobilKopruServisi.BekleyenleriAlAsync(50, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Yaz("Onaylanan cevaplar alınamadı: " + ex.Message);
                    // A failed fetch ends the round before any marketplace call. The finally block
                    // still releases the semaphore.
                    return;
                }

                if (bekleyenler.Count == 0)
                    return;

                Yaz(bekleyenler.Count + " onaylanmış cevap alındı, gönderiliyor.");

                // Trendyol mağazaları bir kez çekilir, hepsi için yeterli.
                List<TrendyolMagazaItem> magazalar = null;
                // The Trendyol store list is fetched only when at least one pending answer is for
                // Trendyol (case-insensitive match).
                bool trendyolVar = bekleyenler.Exists(x =>
                    string.Equals(x.Pazaryeri, "trendyol", StringComparison.OrdinalIgnoreCase));

                if (trendyolVar)
                {
                    try
                    {
                        var motor = new TrendyolSiparisCek();
                        magazalar = await motor.MagazalariGetirAsync(GlobalSettings.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Null means the list is unavailable. Trendyol answers then go through
                        // Birakildi: "birakildi" on a first attempt, and nothing reported
                        // otherwise.
                        magazalar = null;
                        Yaz("Trendyol mağaza bilgileri alınamadı, Trendyol cevapları sonraki tura kaldı: " + ex.Message);
                    }
                }

                var sonuclar = new List<MobilKopruServisi.GonderimBildirimi>();

                // Per-round cache of generic-source store lists, keyed case-insensitively by the
                // source's Pazaryeri. DigerPazaryerineGonderAsync also stores null here, so a
                // failed fetch is not repeated within the same round.
                var digerMagazalar = new Dictionary<string, List<SoruMagazasi>>(StringComparer.OrdinalIgnoreCase);
                foreach (var b in bekleyenler)
                {
                    // The replay check runs first. An answer whose earlier outcome never reached
                    // the bridge is reported again without touching the marketplace.
                    var once = OncekiSonuc(b);
                    if (once != null)
                    {
                        Yaz($"{b.Pazaryeri} / {b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId}: önceki turun sonucu merkeze ulaşmamıştı; yeniden bildiriliyor (pazaryerine yeniden gidilmedi).");
                        sonuclar.Add(once);
                        continue;
                    }

                    // Once cancellation is requested, the remaining answers are not sent. Only
                    // first attempts are reported (as "birakildi"), and the Find check keeps one
                    // entry per id.
                    if (ct.IsCancellationRequested)
                    {
                        var cikar = Birakildi(b);
                        if (cikar != null && sonuclar.Find(s => s.Id == b.Id) == null)
                            sonuclar.Add(cikar);
                        continue;
                    }

                    try
                    {
                        // Any value other than "trendyol" (case-insensitive) goes to the generic
                        // path, which returns null when nothing should be reported this round.
                        if (!string.Equals(b.Pazaryeri, "trendyol", StringComparison.OrdinalIgnoreCase))
                        {
                            var diger = await DigerPazaryerineGonderAsync(b, digerMagazalar, ct).ConfigureAwait(false);
                            if (diger != null)
                                sonuclar.Add(diger);
                            continue;
                        }

                        // Trendyol mağazaları alınamadıysa bu cevap bırakılır; sonraki turda yeniden denenir.
                        if (magazalar == null)
                        {
                            // Birakildi returns null unless this is attempt 1, so later attempts
                            // are simply left pending.
                            var b2 = Birakildi(b);
                            if (b2 != null) sonuclar.Add(b2);
                            continue;
                        }

                        // The answer's MagazaId is matched to SellerId case-insensitively. With no
                        // match, an error is reported and the marketplace is not contacted.
                        var magaza = magazalar.Find(x =>
                            string.Equals(x.SellerId, b.MagazaId, StringComparison.OrdinalIgnoreCase));

                        if (magaza == null)
                        {
                            sonuclar.Add(Bildirim(b.Id, SONUC_HATA, "Mağaza NormeRex'de bulunamadı (kaldırılmış olabilir)."));
                            continue;
                        }

                        // A null result means the helper chose to wait: nothing is reported, and
                        // the answer stays pending for a later round.
                        var sonuc = await TrendyolBildirimiAsync(magaza, b, ct).ConfigureAwait(false);
                        if (sonuc != null)
                            sonuclar.Add(sonuc);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        // An OperationCanceledException that reaches here did not come from the
                        // round's token, so it is treated as a timeout. Both messages warn that
                        // the answer may still have arrived.
                        var hataMesaji = ex is OperationCanceledException
                            ? "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin."
                            : $"Gönderilemedi: {ex.Message} Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.";

                        // Ensures at most one outcome per id if an earlier step in this iteration
                        // already added one.
                        if (!sonuclar.Exists(x => x.Id == b.Id))
                            sonuclar.Add(Bildirim(b.Id, SONUC_HATA, hataMesaji));
                        Yaz($"HATA — {b.Pazaryeri} / {b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId} → {hataMesaji}");
                    }
                }

                if (sonuclar.Count > 0)
                {
                    // Id-to-answer-text map used to record which text each stored outcome belongs
                    // to. If an id appears twice, the later entry wins.
                    var cevapMetni = new Dictionary<int, string>();
                    foreach (var b in bekleyenler)
                        cevapMetni[b.Id] = b.Cevap;

                    try
                    {
                        // Uses CancellationToken.None so outcomes gathered in a cancelled round
                        // are still delivered.
                        await MobilKopruServisi.SonuclariBildirAsync(sonuclar, CancellationToken.None).ConfigureAwait(false);

                        // Bildirilen sonuçlar bekleyen listeden düşer.
                        lock (_bildirilemeyenler)
                        {
                            // On success every reported id leaves the replay store, including
                            // outcomes that were replayed this round.
                            foreach (var s in sonuclar)
                                _bildirilemeyenler.Remove(s.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (_bildirilemeyenler)
                        {
                            foreach (var s in sonuclar)
                            {
                                // Bırakılanlar saklanmaz; sonraki turda yeniden denenir.
                                if (s.Sonuc == SONUC_BIRAKILDI)
                                    continue;

                                // An id missing from the map leaves cevap as null; OncekiSonuc
                                // then compares it as an empty string.
                                cevapMetni.TryGetValue(s.Id, out var cevap);
                                // The entry is overwritten with a fresh timestamp. A replayed
                                // outcome whose report fails again therefore gets a new two-hour
                                // window.
                                _bildirilemeyenler[s.Id] = new BildirilemeyenSonuc
                                {
                                    Bildirim = s,
                                    Cevap = cevap,
                                    Zaman = DateTime.Now
                                };
                            }
                        }
                        Yaz("Sonuçlar merkeze bildirilemedi: " + ex.Message);
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns after a
                // failed fetch or an empty list.
                _kilit.Release();
            }
        }

        /// <summary>
        /// Bu cevabın önceki turdaki sonucu merkeze bildirilemediyse o sonucu döndürür;
        /// pazaryerine yeniden gidilmez. Süresi geçmiş ya da uymayan kayıt silinir.
        /// </summary>
        private static MobilKopruServisi.GonderimBildirimi OncekiSonuc(MobilKopruServisi.BekleyenCevap b)
        {
            // The store is shared across rounds and guarded by locking the dictionary itself;
            // every access in this class uses the same lock.
            lock (_bildirilemeyenler)
            {
                if (!_bildirilemeyenler.TryGetValue(b.Id, out var onceki))
                    return null;

                var tazeMi = DateTime.Now - onceki.Zaman < BildirilemeyenOmru;
                // Answer texts are trimmed and compared ordinally; null counts as an empty string.
                var algiliMi = string.Equals((onceki.Cevap ?? "").Trim(), (b.Cevap ?? "").Trim(), StringComparison.Ordinal);

                // A stored outcome is reused only if it is under two hours old and either the
                // bridge reports a retry (Deneme above 1) or Deneme is 0 and the text is
                // unchanged. Example: a 30-minute-old entry with Deneme 2 is replayed; the same
                // entry with Deneme 1, or one that is 3 hours old, is deleted and null is
                // returned.
                if (!(tazeMi && (b.Deneme > 1 || (b.Deneme == 0 && algiliMi))))
                {
                    // A stale or mismatched entry is removed, so the answer is processed from
                    // scratch this round.
                    _bildirilemeyenler.Remove(b.Id);
                    return null;
                }

                return onceki.Bildirim;
            }
        }

        /// <summary>
        /// Önceki gönderim denemesinin sonucu doğrulanamadı; çift cevap olmasın diye cevap
        /// ikinci kez gönderilmez, hata olarak bildirilir.
        /// </summary>
        private static MobilKopruServisi.GonderimBildirimi DogrulanamadiBildir(MobilKopruServisi.BekleyenCevap b, string etiket)
        {
            Yaz($"HATA — {etiket} → önceki gönderim denemesinin sonucu doğrulanamadı; cevap ikinci kez gönderilmedi.");
            // Reported as an error rather than posted. The message asks the user to check the
            // marketplace and re-approve if the question is still unanswered.
            return Bildirim(b.Id, SONUC_HATA, "Önceki gönderim denemesinin sonucu doğrulanamadı. Çift cevap olmasın diye yeniden gönderilmedi; lütfen pazaryeri panelinden kontrol edin, cevaplanmamışsa yeniden onaylayın.");
        }

        /// <summary>
        /// Bu turda gönderim yapılmadı. Yalnız ilk denemede "birakildi" bildirilir; diğerlerinde sonuç yoktur.
        /// </summary>
        private static MobilKopruServisi.GonderimBildirimi Birakildi(MobilKopruServisi.BekleyenCevap b)
        {
            // Only attempt 1 yields an outcome; a null answer or any other attempt number yields
            // null, so nothing is reported.
            if (b == null || b.Deneme != 1)
                return null;
            return new MobilKopruServisi.GonderimBildirimi
            {
                Id = b.Id,
                Sonuc = SONUC_BIRAKILDI,
                Basarili = false,
                Hata = null
            };
        }

        /// <summary>
        /// Basarili is true only for "gonderildi", and the error text is dropped for that result
        /// even if one was passed in.
        /// </summary>
        private static MobilKopruServisi.GonderimBildirimi Bildirim(int id, string sonuc, string hata)
            => new MobilKopruServisi.GonderimBildirimi
            {
                Id = id,
                Sonuc = sonuc,
                Basarili = sonuc == SONUC_GONDERILDI,
                Hata = sonuc == SONUC_GONDERILDI ? null : hata
            };

        /// <summary>
        /// Trendyol için gönderim akışı: yerel kayıt ve pazaryerindeki güncel durum kontrol edilir,
        /// cevap gerekirse gönderilir ve tek bir sonuç döner.
        /// </summary>
        private static async Task<MobilKopruServisi.GonderimBildirimi> TrendyolBildirimiAsync(
            TrendyolMagazaItem magaza, MobilKopruServisi.BekleyenCevap b, CancellationToken ct)
        {
            // Label used in every log line for this answer; falls back to the store id when the
            // store name is null.
            var etiket = $"{b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId}";

            long soruNo;
            // NumberStyles.None accepts digits only, so input such as "-5" or "1 234" fails. When
            // parsing fails, noGecerli is false, soruNo stays 0, and every local database read and
            // write below is skipped.
            bool noGecerli = long.TryParse(b.SoruId?.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out soruNo);

            string[] cevapKaydi = null;
            if (noGecerli)
            {
                // A failed local read is logged but not fatal; cevapKaydi stays null and the
                // decision relies on the marketplace state.
                try { cevapKaydi = TrendyolSorularDb.CevapKaydiOku(magaza.SellerId, soruNo); }
                catch (Exception ok) { Yaz($"{etiket}: yerel kayıt okunamadı — {ok.Message}"); }
            }
            // As used here, element 0 of the record is the local status and element 1 is the
            // answer text last sent.
            var yerelDurum = cevapKaydi?[0];
            var yerelCevap = cevapKaydi?[1];

            // Kept for later checks in which the marketplace shows the question closed but returns
            // no answer text of its own.
            bool bizGonderdikAyniMetin = yerelDurum == "CEVAP GÖNDERİLDİ"
                && TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap);

            // The current state is read before any post, so a closed question is never answered.
            var d = await TrendyolSoruDurumu.OkuAsync(magaza.SellerId, magaza.ApiKey, magaza.ApiSecret, b.SoruId, ct)
                .ConfigureAwait(false);
            // A question the marketplace confirms as closed is only classified, never posted to.
            if (d.Okundu && !d.Acik)
                return TrendyolKapaliSinifla(magaza, b, d, noGecerli, soruNo, bizGonderdikAyniMetin);

            // The local record says an answer was already sent from this machine. Unless the
            // marketplace explicitly reports that answer as rejected, nothing is posted again: the
            // same text counts as sent, and a different text counts as closed.
            if (yerelDurum == "CEVAP GÖNDERİLDİ" && !string.IsNullOrWhiteSpace(yerelCevap)
                && (!d.Okundu || !d.CevapReddedildi))
            {
                if (TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap))
                {
                    // Errors while setting the closing flag are ignored; the outcome is reported
                    // regardless.
                    try { TrendyolSorularDb.KapanisBildirildiIsaretle(magaza.SellerId, soruNo); }
                    catch { }
                    Yaz($"Gönderildi — {etiket} (bu cevap NormeRex'den zaten gönderilmiş; ikinci kez gönderilmedi)");
                    return Bildirim(b.Id, SONUC_GONDERILDI, null);
                }

                Yaz($"KAPANDI — {etiket} → NormeRex ekranından zaten cevaplanmış; cevap gönderilmedi.");
                return Bildirim(b.Id, SONUC_KAPANDI, "Bu soru NormeRex ekranından zaten cevaplandı; cevabınız gönderilmedi.");
            }

            // A local status other than waiting or sent, with the marketplace not confirming the
            // question as open, is treated as closed. Only a matching text counts as sent.
            if (!string.IsNullOrWhiteSpace(yerelDurum)
                && yerelDurum != "WAITING_FOR_ANSWER" && yerelDurum != "CEVAP GÖNDERİLDİ"
                && (!d.Okundu || !d.Acik))
            {
                if (TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap))
                {
                    try { TrendyolSorularDb.KapanisBildirildiIsaretle(magaza.SellerId, soruNo); }
                    catch { }
                    Yaz($"Gönderildi — {etiket} (bu cevap pazaryerinde zaten yayında; ikinci kez gönderilmedi)");
                    return Bildirim(b.Id, SONUC_GONDERILDI, null);
                }

                Yaz($"KAPANDI — {etiket} ({yerelDurum}) → cevap gönderilmedi.");
                return Bildirim(b.Id, SONUC_KAPANDI, TrendyolSoruDurumu.NotrAciklama(yerelDurum));
            }

            if (!d.Okundu)
            {
                // Authorization failures on the state read are reported at once, without trying to
                // post.
                if (d.HttpKodu == 401 || d.HttpKodu == 403)
                {
                    var mesaj = $"Mağaza API bilgileri geçersiz (HTTP {d.HttpKodu}).";
                    Yaz($"HATA — {etiket} → {mesaj}");
                    return Bildirim(b.Id, SONUC_HATA, mesaj);
                }
            }

            // Önceki denemenin sonucu bilinmiyor: durum okunamıyorsa bekle, değilse ikinci kez gönderme.
            if (b.Deneme > 1)
            {
                // For retries (Deneme above 1): attempts 2 to 4 with an unreadable state return
                // null and wait for a later round. From attempt 5 on, or whenever the state was
                // read and is open, an error is reported without posting. Example: Deneme 3 with a
                // failed read waits; Deneme 5 gives an error.
                if (!d.Okundu && b.Deneme < DenemeSiniri)
                {
                    Yaz($"{etiket}: önceki gönderim denemesinin sonucu bilinmiyor ve güncel durum okunamadı; bu tur gönderilmedi, sonra yeniden denenecek.");
                    return null;
                }
                return DogrulanamadiBildir(b, etiket);
            }

            // Only attempts 0 and 1 reach the actual post.
            var yanit = await TrendyolaGonderAsync(magaza, b, ct).ConfigureAwait(false);

            if (yanit.Basarili)
            {
                // Local bookkeeping needs a numeric question id. A failure to write is logged, but
                // the answer still counts as sent.
                if (noGecerli)
                {
                    try
                    {
                        TrendyolSorularDb.CevabiIsaretle(magaza.SellerId, soruNo, (b.Cevap ?? "").Trim());
                        TrendyolSorularDb.KapanisBildirildiIsaretle(magaza.SellerId, soruNo);
                    }
                    catch (Exception ok)
                    {
                        Yaz($"{etiket}: cevap gönderildi ama yerel kayda yazılamadı — {ok.Message}");
                    }
                }
                Yaz($"Gönderildi — {etiket}");
                return Bildirim(b.Id, SONUC_GONDERILDI, null);
            }

            // After an uncertain failure, the state is read again. If the question is now closed
            // and shows answer text, or the local record held this same text, it is classified
            // instead of reported as an error.
            if (yanit.DurumOkunmali)
            {
                var sonraki = await TrendyolSoruDurumu.OkuAsync(magaza.SellerId, magaza.ApiKey, magaza.ApiSecret, b.SoruId, ct)
                    .ConfigureAwait(false);
                if (sonraki.Okundu && !sonraki.Acik && (!string.IsNullOrWhiteSpace(sonraki.CevapMetni) || bizGonderdikAyniMetin))
                    return TrendyolKapaliSinifla(magaza, b, sonraki, noGecerli, soruNo, bizGonderdikAyniMetin);
            }

            // Every other failure becomes an error carrying the message from TrendyolaGonderAsync.
            Yaz($"HATA — {etiket} → {yanit.Hata}");
            return Bildirim(b.Id, SONUC_HATA, yanit.Hata);
        }

        /// <summary>Pazaryerinde kapalı görünen soruyu sınıflar: cevabımız yayındaysa gönderildi, değilse kapandı.</summary>
        private static MobilKopruServisi.GonderimBildirimi TrendyolKapaliSinifla(
            TrendyolMagazaItem magaza, MobilKopruServisi.BekleyenCevap b, SoruDurumOkuma d,
            bool noGecerli, long soruNo, bool bizGonderdikAyniMetin)
        {
            var etiket = $"{b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId}";

            // Counts as sent when the live answer text matches ours, or when the marketplace
            // returns no text but the local record shows we sent this same text.
            if (TrendyolSoruDurumu.AyniCevap(d.CevapMetni, b.Cevap) || (string.IsNullOrWhiteSpace(d.CevapMetni) && bizGonderdikAyniMetin))
            {
                if (noGecerli)
                {
                    try
                    {
                        TrendyolSorularDb.CevabiIsaretle(magaza.SellerId, soruNo, (b.Cevap ?? "").Trim());
                        // Stores the state that was read next to the marked answer; all three
                        // writes sit in one try, so one failure skips the writes after it.
                        TrendyolSorularDb.DogrulamaYaz(magaza.SellerId, soruNo, d);
                        TrendyolSorularDb.KapanisBildirildiIsaretle(magaza.SellerId, soruNo);
                    }
                    catch (Exception ok)
                    {
                        Yaz($"{etiket}: yerel kayıt güncellenemedi — {ok.Message}");
                    }
                }
                Yaz($"Gönderildi — {etiket} (bu cevap pazaryerinde zaten yayında; ikinci kez gönderilmedi)");
                return Bildirim(b.Id, SONUC_GONDERILDI, null);
            }

            if (noGecerli)
            {
                // The question is closed with someone else's answer or none: the read state is
                // stored locally, but our answer text is not.
                try { TrendyolSorularDb.DogrulamaYaz(magaza.SellerId, soruNo, d); }
                catch (Exception ok) { Yaz($"{etiket}: yerel kayıt güncellenemedi — {ok.Message}"); }
            }

            // Uses the marketplace's own explanation when there is one, otherwise the default
            // closing text.
            var aciklama = string.IsNullOrWhiteSpace(d.Aciklama) ? VarsayilanKapanisMetni : d.Aciklama;
            Yaz($"KAPANDI — {etiket} ({d.Durum}) → cevap gönderilmedi.");
            return Bildirim(b.Id, SONUC_KAPANDI, aciklama);
        }

        /// <summary>
        /// Result of a single post attempt. Basarili defaults to false and Hata is null only on
        /// success.
        /// </summary>
        private sealed class GonderimYaniti
        {
            public bool Basarili;
            public string Hata;
            /// <summary>Gönderimin sonucu belirsiz; soru durumu yeniden okunmalı.</summary>
            public bool DurumOkunmali;
        }

        private static async Task<GonderimYaniti> TrendyolaGonderAsync(
            TrendyolMagazaItem magaza, MobilKopruServisi.BekleyenCevap b, CancellationToken ct)
        {
            // Length rules apply to the trimmed text; 10 to 2000 characters inclusive pass.
            // Example: a 9-character reply is rejected before any HTTP call, while exactly 2000
            // characters is allowed.
            var cevap = (b.Cevap ?? "").Trim();

            if (cevap.Length < 10)
                return new GonderimYaniti { Hata = "Cevap çok kısa." };
            if (cevap.Length > 2000)
                return new GonderimYaniti { Hata = "Cevap 2000 karakteri aşıyor." };

            try
            {
                // SoruId is inserted exactly as received, without the trimming used for the
                // numeric parse.
                var cevapUrl = QnaKok + magaza.SellerId + "/questions/" + b.SoruId + "/answers";

                // The body is a JSON object with a single "text" property; JObject handles
                // escaping of quotes and newlines.
                var govde = new JObject { ["text"] = cevap }.ToString();

                using (var istek = new HttpRequestMessage(HttpMethod.Post, cevapUrl))
                {
                    // Basic authentication from "key:secret", encoded as ASCII and then Base64.
                    var auth = magaza.ApiKey + ":" + magaza.ApiSecret;
                    istek.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(auth)));
                    istek.Headers.TryAddWithoutValidation("User-Agent", "normerex_dev");
                    istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");

                    using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                    {
                        // Any 2xx status counts as a successful post.
                        if (yanit.IsSuccessStatusCode)
                            return new GonderimYaniti { Basarili = true };

                        var icerik = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var kod = (int)yanit.StatusCode;

                        // The raw rejection body goes only to the developer log, cut to 1000
                        // characters.
                        GelistiriciGunlugu.Yaz($"[MOBİL] Trendyol cevap reddi {magaza.SellerId}/{b.SoruId} HTTP {kod}: {Kisalt(icerik, 1000)}");

                        // Authorization and rate-limit rejections leave DurumOkunmali false, so
                        // the caller does not re-read the question state.
                        if (kod == 401 || kod == 403)
                            return new GonderimYaniti { Hata = $"Mağaza API bilgileri geçersiz (HTTP {kod})." };
                        if (kod == 429)
                            return new GonderimYaniti { Hata = "Trendyol şu an yoğun olduğu için cevabı almadı (HTTP 429). Biraz sonra yeniden onaylayabilirsiniz." };

                        // Any other rejection is treated as uncertain, and the caller re-reads the
                        // state before reporting an error.
                        return new GonderimYaniti
                        {
                            Hata = $"Trendyol cevabı kabul etmedi (HTTP {kod}): {OkunurHata(icerik)}",
                            DurumOkunmali = true
                        };
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller is rethrown; the round's filtered catch then adds no
                // outcome for this answer.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation without the caller's token means the client's 60-second limit was
                // hit; the answer may still have arrived, so the state is re-read.
                return new GonderimYaniti
                {
                    Hata = "Gönderilemedi: Trendyol 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce Trendyol panelinden kontrol edin.",
                    DurumOkunmali = true
                };
            }
            catch (Exception ex)
            {
                // Ağ hatası: sonucu bilinmiyor.
                return new GonderimYaniti { Hata = "Gönderilemedi: " + ex.Message, DurumOkunmali = true };
            }
        }

        /// <summary>Pazaryerinin hata gövdesinden okunur bir mesaj çıkarır.</summary>
        private static string OkunurHata(string govde)
        {
            // An empty or whitespace-only body gives a fixed "no details" text.
            if (string.IsNullOrWhiteSpace(govde))
                return "ayrıntı verilmedi.";

            try
            {
                // Preference order: the first entry of "errors" (its "message" or "key" if it is
                // an object, otherwise its text), then "message", "detail", "title", "error". The
                // result is trimmed and limited to 200 characters.
                if (JToken.Parse(govde) is JObject obj)
                {
                    string mesaj = null;

                    var errors = obj["errors"] as JArray;
                    if (errors != null && errors.Count > 0)
                        mesaj = errors[0].Type == JTokenType.Object
                            ? (errors[0]["message"] ?? errors[0]["key"])?.ToString()
                            : errors[0].ToString();

                    if (string.IsNullOrWhiteSpace(mesaj))
                        mesaj = (obj["message"] ?? obj["detail"] ?? obj["title"] ?? obj["error"])?.ToString();

                    if (!string.IsNullOrWhiteSpace(mesaj))
                        return Kisalt(mesaj.Trim(), 200);
                }
            }
            catch { }

            var duz = govde.Trim();
            // A body that is not JSON but starts with "<" is treated as markup and replaced with
            // the fixed text; anything else is returned raw, cut to 200 characters.
            if (duz.StartsWith("<"))
                return "ayrıntı verilmedi.";
            return Kisalt(duz, 200);
        }

        private static string Kisalt(string s, int enFazla)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // Line breaks become spaces before measuring. Example: a 250-character text with a
            // limit of 200 returns the first 200 characters plus "…".
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= enFazla ? s : s.Substring(0, enFazla) + "…";
        }

        /// <summary>
        /// Trendyol dışındaki pazaryerine cevabı gönderir. Yerel kayıt ve pazaryerindeki güncel durum
        /// kontrol edilir; ağ hatası gönderildi sayılmaz.
        /// </summary>
        private static async Task<MobilKopruServisi.GonderimBildirimi> DigerPazaryerineGonderAsync(
            MobilKopruServisi.BekleyenCevap b, Dictionary<string, List<SoruMagazasi>> magazaOnbellegi, CancellationToken ct)
        {
            // An unregistered marketplace name produces an error outcome without any network call.
            var kaynak = PazaryeriSoruKaynaklari.Bul(b.Pazaryeri);
            if (kaynak == null)
                return Bildirim(b.Id, SONUC_HATA, "Bu pazaryeri için gönderim henüz desteklenmiyor: " + b.Pazaryeri);

            // Mağazalar her pazaryeri için tur başına bir kez çekilir.
            if (!magazaOnbellegi.TryGetValue(kaynak.Pazaryeri, out var magazalar))
            {
                try { magazalar = await kaynak.MagazalariGetirAsync(ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    magazalar = null;
                    Yaz($"{kaynak.GorunenAd} mağaza bilgileri alınamadı, cevaplar sonraki tura kaldı: " + ex.Message);
                }
                // Null is cached as well, so other answers for this source in the same round skip
                // the fetch and are left pending.
                magazaOnbellegi[kaynak.Pazaryeri] = magazalar;
            }

            // Returns "birakildi" on attempt 1 and null otherwise.
            if (magazalar == null)
                return Birakildi(b);

            var magaza = magazalar.Find(x => string.Equals(x.MagazaId, b.MagazaId, StringComparison.OrdinalIgnoreCase));
            if (magaza == null)
                return Bildirim(b.Id, SONUC_HATA, "Mağaza NormeRex'de bulunamadı (kaldırılmış olabilir).");

            var etiket = $"{kaynak.GorunenAd} / {b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId}";

            var yerelKapali = false;
            var ekrandanCevaplandi = false;
            var sureDoldu = false;
            // This read is outside the try below, so an exception here reaches the round's catch
            // and becomes an error outcome.
            var yerelCevap = PazaryeriSorularDb.GonderilenCevapOku(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId);
            try
            {
                var satir = PazaryeriSorularDb.SoruOku(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId);
                if (satir != null)
                {
                    // Counts as answered from the screen only when a sent answer is recorded and
                    // the local status is KAPANDI.
                    ekrandanCevaplandi = !string.IsNullOrWhiteSpace(satir.CevapGonderildi)
                        && string.Equals(satir.Durum, "KAPANDI", StringComparison.OrdinalIgnoreCase);
                    // The deadline is compared with local time; a deadline already in the past
                    // counts as expired.
                    sureDoldu = satir.Soru != null && satir.Soru.SonCevapTarihi.HasValue
                        && satir.Soru.SonCevapTarihi.Value < DateTime.Now;
                    yerelKapali = ekrandanCevaplandi || sureDoldu
                        || string.Equals(satir.Durum, "KAPANDI", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) { Yaz($"{etiket}: yerel kayıt okunamadı — {ex.Message}"); }

            // Failures other than caller cancellation come back as an empty state instead of an
            // exception.
            var kapali = await KaynaktanDurumOkuAsync(kaynak, magaza, b.SoruId, ct).ConfigureAwait(false);
            // A question the source confirms as closed is only classified; the flag and the
            // recorded text let the classifier tell our own answer from another one.
            if (kapali.Okundu && !kapali.Acik)
                return DigerKapaliSinifla(kaynak, magaza, b, kapali, ekrandanCevaplandi, yerelCevap);

            // Answered locally: the same text counts as sent. A retry with no recorded text, or a
            // different text, is closed without posting.
            if (ekrandanCevaplandi)
            {
                if (TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap))
                {
                    Yaz($"Gönderildi — {etiket} (bu cevap NormeRex'den zaten gönderilmiş; ikinci kez gönderilmedi)");
                    return Bildirim(b.Id, SONUC_GONDERILDI, null);
                }

                if (string.IsNullOrWhiteSpace(yerelCevap) && b.Deneme > 1)
                {
                    Yaz($"KAPANDI — {etiket} → NormeRex'den zaten cevaplanmış (önceki deneme ya da ekran); ikinci cevap gönderilmedi.");
                    return Bildirim(b.Id, SONUC_KAPANDI, "Bu soru NormeRex'den zaten cevaplanmış görünüyor; ikinci bir cevap gönderilmedi.");
                }

                Yaz($"KAPANDI — {etiket} → NormeRex ekranından zaten cevaplanmış; cevap gönderilmedi.");
                return Bildirim(b.Id, SONUC_KAPANDI, "Bu soru NormeRex ekranından zaten cevaplandı; cevabınız gönderilmedi.");
            }

            if (yerelKapali)
            {
                // The local record says closed and the source does not confirm the question as
                // open: it is marked closed and reported with an expiry or closing message. A
                // confirmed open state falls through to posting.
                if (!kapali.Okundu || !kapali.Acik)
                {
                    try { PazaryeriSorularDb.KapandiIsaretle(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId, false); }
                    catch (Exception ex) { Yaz($"{etiket}: yerel kayıt güncellenemedi — {ex.Message}"); }

                    var veri = sureDoldu ? "Bu sorunun cevap süresi dolmuş; cevabınız gönderilmedi." : VarsayilanKapanisMetni;
                    Yaz($"KAPANDI — {etiket} → {(sureDoldu ? "süresi dolmuş" : "pazaryerinde kapanmış")}; cevap gönderilmedi.");
                    return Bildirim(b.Id, SONUC_KAPANDI, veri);
                }
            }

            // A source reporting DESTEKLENMIYOR cannot show question state, so retries for it do
            // not wait for a readable state and go straight to the unverified error.
            var desteklenmiyor = string.Equals(kapali.Durum, "DESTEKLENMIYOR", StringComparison.Ordinal);

            // Önceki denemenin sonucu bilinmiyor: durum okunamıyorsa bekle, değilse ikinci kez gönderme.
            if (b.Deneme > 1)
            {
                // Same retry rule as the Trendyol path: attempts 2 to 4 with an unreadable state
                // wait, and the others report an error without posting.
                if (!kapali.Okundu && !desteklenmiyor && b.Deneme < DenemeSiniri)
                {
                    Yaz($"{etiket}: önceki gönderim denemesinin sonucu bilinmiyor ve güncel durum okunamadı; bu tur gönderilmedi, sonra yeniden denenecek.");
                    return null;
                }
                return DogrulanamadiBildir(b, etiket);
            }

            // The source returns null on success and an error text otherwise; that text also
            // decides whether to re-read the state.
            var hata = await kaynak.CevapGonderAsync(magaza, b.SoruId, b.Cevap, ct).ConfigureAwait(false);

            if (hata == null)
            {
                // Records the untrimmed answer text; a write failure is logged, but the answer
                // still counts as sent.
                try { PazaryeriSorularDb.CevaplandiIsaretle(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId, false, b.Cevap); }
                catch (Exception ex) { Yaz($"{etiket}: cevap gönderildi ama yerel kayda yazılamadı — {ex.Message}"); }

                Yaz($"Gönderildi — {etiket}");
                return Bildirim(b.Id, SONUC_GONDERILDI, null);
            }

            if (HatadanSonraOkunmali(hata))
            {
                var sonraki = await KaynaktanDurumOkuAsync(kaynak, magaza, b.SoruId, ct).ConfigureAwait(false);
                // Mirrors the Trendyol re-check: a now-closed question with answer text, or with
                // our own text recorded locally, is classified instead of reported as an error.
                if (sonraki.Okundu && !sonraki.Acik && (!string.IsNullOrWhiteSpace(sonraki.CevapMetni) || TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap)))
                    return DigerKapaliSinifla(kaynak, magaza, b, sonraki, false, yerelCevap);
            }

            Yaz($"HATA — {etiket} → {hata}");
            return Bildirim(b.Id, SONUC_HATA, hata);
        }

        /// <summary>Kaynağın soru durumunu okur; okunamazsa boş bir durum döner.</summary>
        private static async Task<SoruDurumOkuma> KaynaktanDurumOkuAsync(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, string soruId, CancellationToken ct)
        {
            // A null result from the source is replaced with a fresh SoruDurumOkuma, so callers
            // never receive null.
            try { return await kaynak.SoruDurumuOkuAsync(magaza, soruId, ct).ConfigureAwait(false) ?? new SoruDurumOkuma(); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation propagates; any other failure, including a timeout, is
                // logged for developers and returns an empty state.
                throw;
            }
            catch (Exception ex) { GelistiriciGunlugu.Yaz($"[MOBİL] {kaynak.GorunenAd} soru {soruId} durumu okunamadı: {(ex is OperationCanceledException ? "zaman aşımı" : ex.Message)}"); return new SoruDurumOkuma(); }
        }

        /// <summary>Trendyol dışındaki pazaryerinde kapalı görünen soruyu sınıflar: cevabımız yayındaysa gönderildi, değilse kapandı.</summary>
        private static MobilKopruServisi.GonderimBildirimi DigerKapaliSinifla(IPazaryeriSoruKaynagi kaynak, SoruMagazasi magaza, MobilKopruServisi.BekleyenCevap b,
            SoruDurumOkuma d, bool ekrandanCevaplandi, string yerelCevap)
        {
            var etiket = $"{kaynak.GorunenAd} / {b.MagazaAdi ?? b.MagazaId} / soru {b.SoruId}";

            // Counts as sent when the live text matches ours, or when the source shows no text but
            // the locally recorded answer matches.
            if (TrendyolSoruDurumu.AyniCevap(d.CevapMetni, b.Cevap) || (string.IsNullOrWhiteSpace(d.CevapMetni) && TrendyolSoruDurumu.AyniCevap(yerelCevap, b.Cevap)))
            {
                try { PazaryeriSorularDb.CevaplandiIsaretle(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId, false, b.Cevap); }
                catch (Exception ex) { Yaz($"{etiket}: yerel kayıt güncellenemedi — {ex.Message}"); }

                Yaz($"Gönderildi — {etiket} (bu cevap pazaryerinde zaten yayında; ikinci kez gönderilmedi)");
                return Bildirim(b.Id, SONUC_GONDERILDI, null);
            }

            // When the question was answered from the screen, the local record is left as it is;
            // otherwise it is marked closed.
            if (!ekrandanCevaplandi)
            {
                try { PazaryeriSorularDb.KapandiIsaretle(kaynak.Pazaryeri, magaza.MagazaId, b.SoruId, false); }
                catch (Exception ex) { Yaz($"{etiket}: yerel kayıt güncellenemedi — {ex.Message}"); }
            }

            // Answered from the screen gets a fixed message; otherwise the source's explanation is
            // used, or the default closing text.
            var aciklama = ekrandanCevaplandi
                ? "Bu soru NormeRex ekranından zaten cevaplandı; cevabınız gönderilmedi."
                : (string.IsNullOrWhiteSpace(d.Aciklama) ? VarsayilanKapanisMetni : d.Aciklama);
            Yaz($"KAPANDI — {etiket} ({d.Durum ?? "kapalı"}) → cevap gönderilmedi.");
            return Bildirim(b.Id, SONUC_KAPANDI, aciklama);
        }

        /// <summary>
        /// Başarısız gönderimden sonra soru durumunun yeniden okunup okunmayacağı. Zaman aşımı,
        /// yetki (401/403) ve yoğunluk (429) hatalarında okunmaz.
        /// </summary>
        private static bool HatadanSonraOkunmali(string hata)
        {
            if (string.IsNullOrWhiteSpace(hata))
                return false;

            // Exact match with the timeout message built in TurCalistirAsync's catch.
            if (hata == "Gönderilemedi: pazaryeri 60 saniyede cevap vermedi. Cevap ulaşmış olabilir; tekrar onaylamadan önce pazaryeri panelinden kontrol edin.")
                return false;

            if (hata.IndexOf("zaman aşımı", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            // Substring checks on the error text. Example: "…(HTTP 429)…" returns false, while
            // "Trendyol… (HTTP 500)…" reaches the final line and returns true, so any unrecognised
            // error leads to a re-read.
            if (hata.IndexOf("HTTP 401", StringComparison.OrdinalIgnoreCase) >= 0
                || hata.IndexOf("HTTP 403", StringComparison.OrdinalIgnoreCase) >= 0
                || hata.IndexOf("HTTP 429", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return true;
        }

    }
}
