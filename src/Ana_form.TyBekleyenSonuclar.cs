/*
 * Settles Trendyol updates that were sent earlier but whose outcome is still open, and returns two
 * counts: units settled and units still waiting. There are up to three stages. First, it asks
 * Trendyol for each pending batch's result and records a status per barcode. Second, for rows
 * needing verification, it reads the current value on Trendyol and compares it with what was sent.
 * Third, when enabled, it hands rows rejected for missing VAT to the archive routine. All stages
 * share one per-store credential map fetched once, and a semaphore lets only one run archive at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Counts are per unit of work, not per barcode. Each batch, each store group in
        /// verification and each store group in archiving adds one to either the first (resolved)
        /// or the second (still pending) item. Cancellation surfaces as OperationCanceledException
        /// from the checks inside both loops.
        /// </summary>
        public async Task<Tuple<int, int>> TyBekleyenleriCozAsync(CancellationToken ct, bool arsivle = true)
        {
            TrendyolEsitlemeDb.TablolariHazirla();
            List<TrendyolEsitlemeDb.BekleyenParti> partiler = TrendyolEsitlemeDb.BekleyenPartiler();
            List<TrendyolEsitlemeDb.DogrulamaSatiri> dogrulanacak = TrendyolEsitlemeDb.DogrulanacakSatirlar();
            int arsivBekleyen = 0;
            if (arsivle)
            {
                // If the archive list cannot be read, the flag is switched off so stage three is
                // skipped for this call instead of failing the whole run.
                try { arsivBekleyen = TrendyolEsitlemeDb.ArsivBekleyenleri().Count; }
                catch (Exception ex) { TyLog("[TY][ARŞİV] Arşiv bekleyenleri okunamadı: " + ex.Message); arsivle = false; }
            }
            // With nothing to do, no network call is made, not even the credential fetch.
            if (partiler.Count == 0 && dogrulanacak.Count == 0 && arsivBekleyen == 0)
                return Tuple.Create(0, 0);

            TyLog("[TY] Bekleyen sonuçlar soruluyor (" + partiler.Count + " parti" +
                (dogrulanacak.Count > 0 ? ", değerle doğrulanacak " + dogrulanacak.Count + " ürün" : "") +
                (arsivBekleyen > 0 ? ", KDV yüzünden arşive alınacak " + arsivBekleyen + " ürün" : "") + ")...");

            Dictionary<string, string[]> kimlik;
            try { kimlik = await TyKimlikleriGetirAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                TyLog("[TY] Mağaza listesi alınamadı, sonuçlar sorulamadı: " + ex.Message);
                // Without credentials nothing can be asked. Every batch counts as pending, plus
                // one for each later stage that had work. For example, 3 batches, some
                // verification rows and no archive rows give (0, 4).
                return Tuple.Create(0, partiler.Count + (dogrulanacak.Count > 0 ? 1 : 0) + (arsivBekleyen > 0 ? 1 : 0));
            }

            int cozulen = 0, bekleyen = 0;

            // 1) Parti sonuçları: her barkodun sonucu Trendyol'un parti yanıtından okunur.
            foreach (var p in partiler)
            {
                ct.ThrowIfCancellationRequested();
                List<string> barkodlar = TrendyolEsitlemeDb.PartiBarkodlari(p.Magaza, p.BatchId);
                // A batch with no recorded barcodes is neither written nor counted.
                if (barkodlar.Count == 0) continue;

                // Age is measured in local time from the batch's first timestamp. Once it exceeds
                // TySonucSaklama, barcodes without a final answer move to value verification
                // instead of waiting longer.
                bool suresiDoldu = (DateTime.Now - p.IlkTarih) > TySonucSaklama;
                var yazilacak = new List<KeyValuePair<string, KeyValuePair<string, string>>>();
                Dictionary<string, Tuple<string, string>> sonuc = null;
                string hata = null;

                string[] k;
                // If the store is missing from the map, or the request or the parse fails, sonuc
                // stays null and hata holds the reason, so every barcode falls through to the
                // expiry check below.
                if (kimlik.TryGetValue(p.Magaza, out k))
                {
                    using (HttpClient http = TyHttpIstemcisi(k[0], k[1], k[2]))
                    {
                        string url = string.Format(Ana_form.TyPartiSonucUcu,
                            Uri.EscapeDataString(k[0].Trim()), Uri.EscapeDataString(p.BatchId));
                        TyGetCevabi g = await TyGetAsync(http, url, "[TY]", ct).ConfigureAwait(false);
                        if (g.Govde != null)
                        {
                            try { sonuc = TyPartiSonucunuAyikla(g.Govde); }
                            catch (Exception ex) { hata = "yanıt okunamadı: " + ex.Message; }
                        }
                        else hata = g.Hata;
                    }
                }
                else hata = "mağaza abonelik listesinde bulunamadı";

                int guncellendi = 0, sorunlu = 0, dogrulanacakSayi = 0, suruyor = 0;
                foreach (string b in barkodlar)
                {
                    Tuple<string, string> durum;
                    // The lookup uses the trimmed barcode, while the untrimmed one is written
                    // back. A status other than SUCCESS or FAILED, or a barcode absent from the
                    // response, is treated as no answer.
                    if (sonuc != null && sonuc.TryGetValue(b.Trim(), out durum))
                    {
                        if (durum.Item1 == "SUCCESS")
                        {
                            guncellendi++;
                            yazilacak.Add(TyDurumSatiri(b, "Güncellendi", "Trendyol güncellemeyi uyguladı."));
                            continue;
                        }
                        if (durum.Item1 == "FAILED")
                        {
                            // Aynı güncelleme az önce gönderildiyse ret kesin değildir; değer okunarak doğrulanır.
                            if (TyAyniIstekReddiMi(durum.Item2))
                            {
                                dogrulanacakSayi++;
                                yazilacak.Add(TyDurumSatiri(b, "Kontrol bekleniyor",
                                    "Trendyol: " + durum.Item2 +
                                    " — aynı güncelleme az önce gönderilmiş; sonuç Trendyol'daki değer okunarak doğrulanacak."));
                                continue;
                            }
                            sorunlu++;
                            yazilacak.Add(TyDurumSatiri(b, TyDurumEtiketi(durum.Item2), string.IsNullOrWhiteSpace(durum.Item2)
                                ? "Trendyol reddetti (sebep belirtilmedi)."
                                : durum.Item2));
                            continue;
                        }
                    }
                    // Example: 10 barcodes with 7 SUCCESS, 1 ordinary FAILED and 2 unanswered
                    // before expiry give 7 updated, 1 problem and 2 still processing, and the
                    // batch counts as pending.
                    if (suresiDoldu)
                    {
                        dogrulanacakSayi++;
                        yazilacak.Add(TyDurumSatiri(b, "Kontrol bekleniyor", "Trendyol parti sonucunu " +
                            "4 saat saklıyor ve bu sürede sonuç alınamadı" +
                            (hata != null ? " (" + hata + ")" : "") + "; sonuç Trendyol'daki değer okunarak doğrulanacak."));
                    }
                    else suruyor++;
                }

                // Results are written even when nothing was decided. The batch stays pending while
                // any barcode still awaits an answer, so it is asked again on the next call.
                TrendyolEsitlemeDb.PartiSonucuYaz(p.Magaza, p.BatchId, yazilacak);
                if (suruyor > 0) bekleyen++; else cozulen++;
                // Batches that are merely still processing are not logged; a line appears only
                // when something was decided or an error occurred.
                if (guncellendi + sorunlu + dogrulanacakSayi > 0 || hata != null)
                    TyLog("[TY] " + p.Magaza + " " + p.BatchId + ": " + guncellendi + " güncellendi, " +
                        sorunlu + " sorunlu" + (dogrulanacakSayi > 0 ? ", " + dogrulanacakSayi + " değerle doğrulanacak" : "") +
                        (suruyor > 0 ? ", " + suruyor + " hâlâ işleniyor" : "") + (hata != null ? " (" + hata + ")" : "") + ".");
            }

            // 2) Değerle doğrulama: Trendyol'daki güncel değer okunup gönderilen değerle karşılaştırılır.
            dogrulanacak = TrendyolEsitlemeDb.DogrulanacakSatirlar();
            // The list was read again just above, so rows that stage one just marked for checking
            // are handled in this same call. Rows are grouped per store because credentials are
            // per store.
            foreach (var grup in dogrulanacak.GroupBy(d => d.Magaza))
            {
                ct.ThrowIfCancellationRequested();
                DateTime simdi = DateTime.Now;
                var yaz = new List<Tuple<long, string, string>>();
                int kalan = 0, guncel = 0, olmadi = 0;
                string[] k;
                // Without credentials, rows older than TyKimliksizSonSure are closed as
                // unresolved, while younger ones keep the group pending.
                if (!kimlik.TryGetValue(grup.Key, out k))
                {
                    foreach (var d in grup)
                    {
                        if ((simdi - d.Tarih) > TyKimliksizSonSure)
                            yaz.Add(Tuple.Create(d.Id, "Sonuç alınamadı", "Mağaza artık abonelik listesinde değil; Trendyol'daki değer okunamadı."));
                        else kalan++;
                    }
                    TrendyolEsitlemeDb.DogrulamaSonucuYaz(yaz);
                    if (kalan > 0) bekleyen++; else cozulen++;
                    continue;
                }

                // Rows younger than TyDogrulamaIlkBekleme are not read yet and count toward kalan.
                List<TrendyolEsitlemeDb.DogrulamaSatiri> hazir = grup.Where(d => (simdi - d.Tarih) >= TyDogrulamaIlkBekleme).ToList();
                kalan = grup.Count() - hazir.Count;
                if (hazir.Count > 0)
                {
                    Dictionary<string, TrendyolEsitlemeDb.EnvanterSatiri> okunan;
                    using (HttpClient http = TyHttpIstemcisi(k[0], k[1], k[2]))
                        okunan = await TyBarkodDegerleriniOkuAsync(http, k[0],
                            hazir.Select(d => d.Barkod).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ct).ConfigureAwait(false);

                    // A null map means the read itself failed, which differs from a product simply
                    // not being returned. Ready rows then keep waiting unless they are past
                    // TyKimliksizSonSure.
                    if (okunan == null)
                    {
                        foreach (var d in hazir)
                        {
                            if ((simdi - d.Tarih) > TyKimliksizSonSure)
                                yaz.Add(Tuple.Create(d.Id, "Sonuç alınamadı",
                                    "Trendyol'daki değer 24 saattir okunamıyor (yetki ya da bağlantı sorunu); bir sonraki çalıştırmada fark yeniden hesaplanır."));
                            else kalan++;
                        }
                    }
                    else
                    {
                        foreach (var d in hazir)
                        {
                            TrendyolEsitlemeDb.EnvanterSatiri cur;
                            // A barcode missing from the map leaves cur null. It is reported as
                            // not found only once the row reaches TyDogrulamaSonSure; until then
                            // it keeps waiting.
                            okunan.TryGetValue(d.Barkod.Trim(), out cur);
                            string tavan;
                            // A match closes the row immediately, whatever its age. A mismatch
                            // closes it as not updated only once the row is at least
                            // TyDogrulamaSonSure old.
                            if (cur != null && TyDegerTutuyor(d, cur, out tavan))
                            {
                                guncel++;
                                yaz.Add(Tuple.Create(d.Id, "Güncellendi", "Trendyol'daki güncel değer okundu; gönderilen değerle aynı."));
                            }
                            else if ((simdi - d.Tarih) >= TyDogrulamaSonSure)
                            {
                                olmadi++;
                                yaz.Add(Tuple.Create(d.Id, "Güncellenmedi",
                                    cur == null
                                        ? "Ürün Trendyol'da bulunamadı (silinmiş ya da arşivlenmiş olabilir)."
                                        : "Trendyol'daki değer hâlâ farklı (" + TyDegerFarki(d, cur) +
                                          "). Trendyol sebep bildirmedi (kampanya ya da kilit olabilir); bir sonraki çalıştırmada yeniden gönderilir."));
                            }
                            else kalan++;
                        }
                    }
                }
                // All decisions for the store group are written in one call after its rows are
                // checked.
                TrendyolEsitlemeDb.DogrulamaSonucuYaz(yaz);
                if (kalan > 0) bekleyen++; else cozulen++;
                if (guncel + olmadi > 0)
                    TyLog("[TY] " + grup.Key + " değer kontrolü: " + guncel + " güncellendi, " + olmadi +
                        " güncellenmedi" + (kalan > 0 ? ", " + kalan + " bekliyor" : "") + ".");
            }

            if (arsivle)
            {
                try
                {
                    // The archive routine returns its own resolved and pending counts, which are
                    // added to the totals.
                    Tuple<int, int> ch = await TyKdvRetleriniArsivleAsync(kimlik, ct).ConfigureAwait(false);
                    cozulen += ch.Item1;
                    bekleyen += ch.Item2;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to the caller instead of being counted as an archive
                    // failure.
                    throw;
                }
                catch (Exception ex)
                {
                    TyLog("[TY][ARŞİV] Arşiv adımında hata: " + ex.Message + " — sonraki sorguda yeniden denenecek.");
                    // Any other failure counts as one pending unit, so the caller sees that work
                    // remains.
                    bekleyen++;
                }
            }

            return Tuple.Create(cozulen, bekleyen);
        }

        private async Task<Tuple<int, int>> TyKdvRetleriniArsivleAsync(
            Dictionary<string, string[]> kimlik, CancellationToken ct)
        {
            // WaitAsync(0) does not wait. If another call holds the lock, this returns at once,
            // reporting one pending unit when archive rows exist. Release sits only in the finally
            // of the try entered after a successful acquire, so a failed attempt never releases.
            if (!await _tyArsivKilidi.WaitAsync(0).ConfigureAwait(false))
                return Tuple.Create(0, TrendyolEsitlemeDb.ArsivBekleyenleri().Count > 0 ? 1 : 0);
            try
            {
                // The list is read again inside the lock, so it reflects rows as they are after
                // any other holder finished.
                List<TrendyolEsitlemeDb.ArsivSatiri> bekleyenler = TrendyolEsitlemeDb.ArsivBekleyenleri();
                if (bekleyenler.Count == 0)
                    return Tuple.Create(0, 0);

                int cozulen = 0, bekleyen = 0;
                foreach (var grup in bekleyenler.GroupBy(x => x.Magaza))
                {
                    // Cancellation here does not throw. Each remaining store group counts as
                    // pending and is left for a later call.
                    if (ct.IsCancellationRequested) { bekleyen++; continue; }
                    string onek = "[TY][ARŞİV][" + grup.Key + "]";

                    string[] k;
                    if (!kimlik.TryGetValue(grup.Key, out k))
                    {
                        // Only rows older than TyKimliksizSonSure are closed. They are written in
                        // groups by their current Durum, which is passed to ArsivDurumuYaz as the
                        // group key, with a warning that the product may still be on sale.
                        var kalan = grup.Where(x => (DateTime.Now - x.Tarih) > TyKimliksizSonSure).ToList();
                        foreach (var gr in kalan.GroupBy(x => x.Durum))
                            TrendyolEsitlemeDb.ArsivDurumuYaz(gr.Select(x => x.Id).ToList(), gr.Key,
                                "KDV eksik: arşivlenemedi",
                                "Mağaza artık abonelik listesinde değil; arşiv işlemi tamamlanamadı. ÜRÜN TRENDYOL'DA SATIŞTA OLABİLİR — panelden kontrol edin.",
                                null);
                        // The group stays pending while any of its rows is younger than
                        // TyKimliksizSonSure.
                        if (kalan.Count < grup.Count()) bekleyen++; else cozulen++;
                        continue;
                    }

                    bool ok;
                    using (HttpClient http = TyHttpIstemcisi(k[0], k[1], k[2]))
                        ok = await TyMagazaArsivleAsync(http, k[0], grup.Key, grup.ToList(), onek, ct).ConfigureAwait(false);
                    // A store counts as resolved only when TyMagazaArsivleAsync reports success;
                    // otherwise it is left pending for a later call.
                    if (ok) cozulen++; else bekleyen++;
                }
                return Tuple.Create(cozulen, bekleyen);
            }
            finally
            {
                _tyArsivKilidi.Release();
            }
        }
    }
}
