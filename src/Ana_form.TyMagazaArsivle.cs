/*
 * Sends a store's pending "KDV eksik" rows to Trendyol for archiving, then confirms what Trendyol
 * actually did. Stale rows are closed without a request. Fresh rows are deduplicated by barcode
 * and posted in chunks of 100 through TyArsivIstegiAsync, and a chunk rejected definitively as a
 * whole is retried one barcode at a time. Each outcome is written back through
 * TrendyolEsitlemeDb.ArsivDurumuYaz as a status transition, and batch IDs from accepted requests
 * are collected so a short polling phase can read their batch results. Rows without a usable batch
 * result are confirmed against the product record instead, and the returned flag is computed from
 * the database state afterwards.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;
using System.Reflection.Emit;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region Trendyol KDV reddi otomatik arşiv

        /// <summary>
        /// Returns true when the store has no row left in the "sent" state and, unless an
        /// authorization error occurred, none still waiting as "KDV eksik". With an authorization
        /// error, rows still waiting do not block a true result.
        /// </summary>
        private async Task<bool> TyMagazaArsivleAsync(
            HttpClient http, string sellerId, string magaza,
            List<TrendyolEsitlemeDb.ArsivSatiri> satirlar, string etiket, CancellationToken ct)
        {
            // A single timestamp feeds both filters below. One uses > and the other <= against the
            // same limit, so every "KDV eksik" row falls into exactly one of them.
            var baslangic = DateTime.Now;

            // 1 — Eski "KDV eksik" kayıtları arşive gönderme: eski bilgiyle arşive alınmaz.
            var fazlaEski = satirlar
                .Where(x => x.Durum == "KDV eksik" && baslangic - x.Tarih > TyKdvArsivSonSure)
                .ToList();
            if (fazlaEski.Count > 0)
            {
                // These rows move straight from "KDV eksik" to "arşivlenemedi" without any
                // request, so the second filter never picks them up.
                TrendyolEsitlemeDb.ArsivDurumuYaz(fazlaEski.Select(x => x.Id).ToList(),
                    "KDV eksik", "KDV eksik: arşivlenemedi",
                    $"Stok/fiyat gönderiminin üzerinden {(int)TyKdvArsivSonSure.TotalHours} saatten fazla geçti; eski bilgiyle arşiv yapılmadı. " +
                    "Ürün hâlâ reddediliyorsa bir sonraki güncellemede yeniden işaretlenip arşive alınır — " +
                    "ÜRÜN TRENDYOL'DA SATIŞTA OLABİLİR; panelden kontrol edin.");
                TyLog($"{etiket} {fazlaEski.Count} satır {(int)TyKdvArsivSonSure.TotalHours} saatten eski olduğu için arşive gönderilmeden kapatıldı (sonraki güncellemede yeniden yakalanır).");
            }

            // 2 — Arşive gönderilecekler, barkod başına tekilleştirilmiş.
            var gidecek = satirlar
                .Where(x => x.Durum == "KDV eksik" && baslangic.Subtract(x.Tarih) <= TyKdvArsivSonSure)
                .GroupBy(x => x.Barkod.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Collects batch IDs returned during this call. Later polling rounds are narrowed to
            // these, and the waits only happen when the set is non-empty.
            var yeniPartiler = new HashSet<string>(StringComparer.Ordinal);
            // Set only by non-definitive failures. It relaxes the "KDV eksik" condition in the
            // return value and triggers the API key warning.
            var yetkiSorunu = false;
            // These count barcode groups, not database rows, because one group can hold several
            // rows with the same barcode.
            int gonderilen = 0, reddedilen = 0, ertelenen = 0;

            // Bir arşiv isteğinin kabul edildiği grubu kaydet.
            void KabulEdildi(IEnumerable<IGrouping<string, TrendyolEsitlemeDb.ArsivSatiri>> gruplar, TyArsivCevabi c)
            {
                // Materialized once because the groups are enumerated twice, once for the row IDs
                // and once for the count.
                var ch = gruplar.ToList();
                // When the response carried no tracking number, the rows are stored with an empty
                // batch ID. Step 3 later confirms those from the product record once two minutes
                // have passed.
                TrendyolEsitlemeDb.ArsivDurumuYaz(
                    ch.SelectMany(cn => cn.Select(x => x.Id)).ToList(),
                    "KDV eksik", "KDV eksik: arşive gönderildi",
                    c.BatchId != null
                    ? "Satışta kalmasın diye arşive alma isteği gönderildi (takip no " + c.BatchId + ")."
                    : "Arşive alma isteği gönderildi; takip numarası alınamadı (" + c.Hata + "), sonuç Trendyol'daki ürün kaydı okunarak doğrulanacak.",
                    c.BatchId ?? "");
                // Only real batch IDs enter yeniPartiler, so rows with an empty batch ID never
                // qualify for the later polling rounds.
                if (c.BatchId != null)
                    yeniPartiler.Add(c.BatchId);
                gonderilen += ch.Count;
            }

            // Counts barcodes whose request was rejected but which were found already archived.
            // These are reported separately from gonderilen.
            int zatenArsivde = 0;

            // İstek reddedildiğinde ÖNCE ürün kaydından doğrulanır: ilan zaten arşivdeyse
            // kayıtlar yanlışlıkla "arşivlenemedi" görünmesin.
            async Task Reddedildi(IGrouping<string, TrendyolEsitlemeDb.ArsivSatiri> hm, string hata, bool belirsiz)
            {
                var idler = hm.Select(x => x.Id).ToList();
                // Only a confirmed true counts as archived. A false or unknown result falls
                // through to the uncertain or rejected branches.
                if (await TyArsivdeMiAsync(http, sellerId, hm.Key, etiket, ct).ConfigureAwait(false) == true)
                {
                    TrendyolEsitlemeDb.ArsivDurumuYaz(
                        idler, "KDV eksik", "KDV eksik: arşive alındı",
                        $"Arşiv isteği reddedildi ({hata}) ama Trendyol'daki ürün kaydı okundu: ilan zaten arşivde, satışta değil.");
                    zatenArsivde++;
                }
                else if (belirsiz)
                {
                    // Önceki denemelerden biri Trendyol'a ulaşmış olabilir; gönderildi sayılır,
                    // gerçek sonuç ürün kaydından teyit edilir.
                    TrendyolEsitlemeDb.ArsivDurumuYaz(
                        idler, "KDV eksik", "KDV eksik: arşive gönderildi",
                        $"Arşiv isteği reddedildi ({hata}) ama önceki deneme Trendyol'a ulaşmış olabilir; sonuç ürün kaydı okunarak doğrulanacak.",
                        "");
                    // The rows are written with an empty batch ID here as well, so step 3 treats
                    // them like an accepted request without a tracking number.
                    gonderilen++;
                }
                else
                {
                    TrendyolEsitlemeDb.ArsivDurumuYaz(
                        idler, "KDV eksik", "KDV eksik: arşivlenemedi",
                        $"Trendyol arşive alma isteğini reddetti: {hata} — " +
                        "ÜRÜN TRENDYOL'DA SATIŞTA KALDI; panelden elle kapatın.");
                    reddedilen++;
                }
            }

            // Example: 250 barcode groups give chunks starting at 0, 100 and 200, and the last
            // chunk holds 50 barcodes.
            for (int i = 0; i < gidecek.Count; i += 100)
            {
                // Everything from this chunk onward is deferred. With 250 groups and i = 200,
                // ertelenen grows by 50.
                if (ct.IsCancellationRequested) { ertelenen += gidecek.Count - i; break; }
                var parca = gidecek.Skip(i).Take(100).ToList();
                var cevap = await TyArsivIstegiAsync(http, sellerId,
                    parca.Select(g => g.Key).ToList(), etiket, ct).ConfigureAwait(false);
                // TakipYok marks an accepted request without a tracking number, and KabulEdildi
                // then records an empty batch ID.
                if (cevap.BatchId != null || cevap.TakipYok)
                {
                    KabulEdildi(parca, cevap);
                    continue;
                }
                // Parti bütünüyle reddedildiyse her barkod tek başına denenir ki
                // kabul edilebilenler kaçırılmasın.
                if (cevap.Kesin && parca.Count > 1)
                {
                    TyLog($"{etiket} Arşiv isteği bütünüyle reddedildi ({cevap.Hata}); {parca.Count} barkod tek tek deneniyor.");
                    // Set when the single-barcode loop stops early, so the outer chunk loop stops
                    // too instead of moving on to the next chunk.
                    bool belirsizDurdu = false;
                    for (int j = 0; j < parca.Count; j++)
                    {
                        var g = parca[j];
                        // The deferred count starts at the current barcode. With i = 100 and j =
                        // 30 out of 250 groups, 120 are deferred.
                        if (ct.IsCancellationRequested) { ertelenen += gidecek.Count - (i + j); belirsizDurdu = true; break; }
                        var tek = await TyArsivIstegiAsync(http, sellerId, new List<string> { g.Key }, etiket, ct).ConfigureAwait(false);
                        // The chunk's own uncertainty flag is passed along because the whole-chunk
                        // attempt may already have reached Trendyol for this barcode.
                        if (tek.BatchId != null || tek.TakipYok) KabulEdildi(new[] { g }, tek);
                        else if (tek.Kesin) await Reddedildi(g, tek.Hata, cevap.OncekiBelirsiz || tek.OncekiBelirsiz).ConfigureAwait(false);
                        else
                        {
                            // A non-definitive failure, such as a network or authorization error,
                            // stops all further sending. The remaining barcodes stay "KDV eksik"
                            // for a later run.
                            yetkiSorunu |= tek.Yetki;
                            ertelenen += gidecek.Count - (i + j);
                            TyLog($"{etiket} Arşiv isteği gönderilemedi ({tek.Hata}); kalan {gidecek.Count - (i + j)} ürün bir sonraki sorguda yeniden denenecek.");
                            belirsizDurdu = true;
                            break;
                        }
                    }
                    // If nothing stopped the single-barcode loop, sending continues with the next
                    // chunk.
                    if (belirsizDurdu) break;
                    continue;
                }
                // Kesin red kaydedilir; belirsiz red/ağ hatası ise sonraki sorguda yeniden denenir.
                if (cevap.Kesin) await Reddedildi(parca[0], cevap.Hata, cevap.OncekiBelirsiz).ConfigureAwait(false);
                else
                {
                    // The deferral covers the whole remainder from this chunk on. The loop then
                    // ends, so no later chunk is tried after a non-definitive failure.
                    yetkiSorunu = yetkiSorunu || cevap.Yetki;
                    ertelenen += gidecek.Count - i;
                    TyLog($"{etiket} Arşiv isteği gönderilemedi ({cevap.Hata}); kalan {gidecek.Count - i} ürün bir sonraki sorguda yeniden denenecek.");
                    break;
                }
            }
            // The summary is written only when at least one barcode was eligible to send.
            if (gidecek.Count > 0)
                TyLog($"{etiket} KDV reddi alan {gidecek.Count} ürün için arşiv: {gonderilen} gönderildi"
                      + (zatenArsivde > 0 ? $", {zatenArsivde} zaten arşivdeydi" : "")
                      + (reddedilen > 0 ? $", {reddedilen} reddedildi (SATIŞTA KALDI)" : "")
                      + (ertelenen > 0 ? $", {ertelenen} sonra yeniden denenecek" : "") + ".");
            // ertelenen here includes deferrals caused by cancellation as well as those caused by
            // the failure.
            if (yetkiSorunu)
                TyLog($"{etiket} UYARI: Trendyol arşiv isteğini yetki hatasıyla (HTTP 401/403) reddetti. {ertelenen} ürün arşive ALINAMADI ve SATIŞTA — mağazanın API anahtarını kontrol edin. Sonraki sorgularda {(int)TyKdvArsivSonSure.TotalHours} saat boyunca yeniden denenir.");

            // 3 — Sonuçları parti sonucundan oku; okunamayanları ürün kaydından doğrula.
            int[] beklemeSn = yeniPartiler.Count > 0 ? new[] { 5, 10, 15 } : new int[0];
            // Her barkod bu çağrıda bir kez doğrulanır.
            var dogrulananBarkodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // There are at most four rounds: round 0 runs immediately, then waits of 5, 10 and 15
            // seconds come before rounds 1 to 3. With no new batch IDs the wait array is empty and
            // only round 0 runs.
            for (int i = 0; ; i++)
            {
                // Rows are reread from the database every round, so rows whose status changed in
                // step 2 or in an earlier round drop out automatically.
                var gonderilmis = TrendyolEsitlemeDb.ArsivBekleyenleri()
                    .Where(x => x.Magaza == magaza && x.Durum == "KDV eksik: arşive gönderildi")
                    .ToList();
                // Round 0 also picks up rows sent in earlier runs. Later rounds follow only the
                // batches created in this call.
                if (i > 0)
                    gonderilmis = gonderilmis.Where(x => x.ArsivBatchId != null && yeniPartiler.Contains(x.ArsivBatchId)).ToList();
                if (gonderilmis.Count == 0) break;
                int onaylandi = 0, olmadi = 0;
                var simdi = DateTime.Now;
                var kayitla = new List<TrendyolEsitlemeDb.ArsivSatiri>();
                // Rows with an empty batch ID are skipped here because they have no batch to read.
                // They are handled by the product-record check further down.
                foreach (var g in gonderilmis.Where(x => !string.IsNullOrEmpty(x.ArsivBatchId)).GroupBy(x => x.ArsivBatchId))
                {
                    if (ct.IsCancellationRequested) break;
                    Dictionary<string, Tuple<string, string>> sonuc = null;
                    // TyPartiSonucUcu is a format string filled with the trimmed seller ID and the
                    // batch ID, both URL-escaped.
                    string yol = string.Format(TyPartiSonucUcu, Uri.EscapeDataString(sellerId.Trim()), Uri.EscapeDataString(g.Key));
                    var yan = await TyGetAsync(http, yol, etiket, ct).ConfigureAwait(false);
                    if (yan.Govde != null)
                    {
                        // A parse error leaves sonuc null, so every row of this batch is treated
                        // as absent from the result.
                        try { sonuc = TyPartiSonucunuAyikla(yan.Govde); }
                        catch (Exception exSonucOku) { TyLog($"{etiket} Arşiv sonucu okunamadı: {exSonucOku.Message}"); }
                    }
                    var basarili = new List<long>();
                    var reddedenler = new List<Tuple<TrendyolEsitlemeDb.ArsivSatiri, string>>();
                    foreach (var s in g)
                    {
                        // Barcodes absent from the result, and statuses other than SUCCESS or
                        // FAILED, fall through to the age check below.
                        if (sonuc != null && sonuc.TryGetValue(s.Barkod.Trim(), out var b))
                        {
                            if (b.Item1 == "SUCCESS") { basarili.Add(s.Id); continue; }
                            if (b.Item1 == "FAILED")
                            {
                                // When TyAyniIstekReddiMi accepts the failure reason, the row goes
                                // to product-record confirmation instead of being marked failed.
                                if (TyAyniIstekReddiMi(b.Item2))
                                {
                                    // A barcode already checked during this call is skipped and
                                    // keeps its current status.
                                    if (dogrulananBarkodlar.Contains(s.Barkod.Trim())) continue;
                                    kayitla.Add(s); // ürün kaydıyla teyit edilir
                                    continue;
                                }
                                reddedenler.Add(Tuple.Create(s, string.IsNullOrWhiteSpace(b.Item2) ? "sebep belirtilmedi" : b.Item2));
                                continue;
                            }
                        }
                        // Parti sonucunda kayıt yoksa ilk turda 10 dakikadan eski satırlar
                        // ürün kaydından doğrulanır.
                        if (i == 0 && simdi - (s.ArsivTarih ?? s.Tarih) >= TimeSpan.FromMinutes(10))
                            kayitla.Add(s);
                    }
                    // Rows the batch result marks SUCCESS move from "sent" to "archived".
                    if (basarili.Count > 0)
                        TrendyolEsitlemeDb.ArsivDurumuYaz(basarili,
                            "KDV eksik: arşive gönderildi", "KDV eksik: arşive alındı",
                            "Trendyol ilanı arşive aldı; ürün satışta değil. KDV Trendyol'da düzeltilince panelden arşivden çıkarılabilir.");
                    onaylandi += basarili.Count;
                    // Parti sonucunda reddedilenler ürün kaydından doğrulanır.
                    foreach (var grp in reddedenler.GroupBy(t => t.Item1.Barkod.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        if (ct.IsCancellationRequested) break;
                        var arsivde = await TyArsivdeMiAsync(http, sellerId, grp.Key, etiket, ct).ConfigureAwait(false);
                        // The barcode is recorded before its outcome is known, so the
                        // product-record pass and later rounds do not check it again.
                        dogrulananBarkodlar.Add(grp.Key);
                        var ids = grp.Select(t => t.Item1.Id).ToList();
                        // Only a confirmed true counts as archived. A false or unknown result
                        // marks the rows as failed, and counters advance once per barcode.
                        if (arsivde == true)
                        {
                            TrendyolEsitlemeDb.ArsivDurumuYaz(ids,
                                "KDV eksik: arşive gönderildi", "KDV eksik: arşive alındı",
                                "Trendyol parti sonucunda reddetti (" + grp.First().Item2 + ") ama ürün kaydı okundu: ilan arşivde, satışta değil.");
                            onaylandi++;
                        }
                        else
                        {
                            TrendyolEsitlemeDb.ArsivDurumuYaz(ids,
                                "KDV eksik: arşive gönderildi", "KDV eksik: arşivlenemedi",
                                "Trendyol arşive almadı: " + grp.First().Item2 +
                                " — ÜRÜN TRENDYOL'DA SATIŞTA KALDI; panelden elle kapatın.");
                            olmadi++;
                        }
                    }
                    sonuc = null;
                }
                // Takip numarası olmayan gönderimler ilk turda, 2 dakika geçtiyse ürün kaydından doğrulanır.
                if (i == 0)
                    kayitla.AddRange(gonderilmis.Where(x => x.ArsivBatchId != null && x.ArsivBatchId.Length == 0 &&
                        simdi - (x.ArsivTarih ?? x.Tarih) >= TimeSpan.FromMinutes(2)));
                // Drops barcodes already checked during this call, including those just checked
                // from FAILED results.
                kayitla = kayitla.Where(x => !dogrulananBarkodlar.Contains(x.Barkod.Trim())).ToList();
                if (kayitla.Count > 0 && !ct.IsCancellationRequested)
                {
                    // The helper returns a pair of counts, confirmed then failed, and both are
                    // added to this round's totals.
                    var y = await TyArsivKaydiylaDogrulaAsync(http, sellerId, kayitla, etiket, ct).ConfigureAwait(false);
                    onaylandi += y.Item1; olmadi += y.Item2;
                    // Every barcode passed in is marked as checked whatever its outcome, so it is
                    // not queried again in later rounds.
                    foreach (var k in kayitla) dogrulananBarkodlar.Add(k.Barkod.Trim());
                }
                if (onaylandi + olmadi > 0)
                    TyLog($"{etiket} Arşiv sonucu: " + onaylandi + " ürün arşive alındı" +
                          (olmadi > 0 ? ", " + olmadi + " ürün arşivlenemedi (SATIŞTA KALDI — panelden kapatın)" : "") + ".");
                // Polling exits after round 3 or on cancellation. With an empty wait array, this
                // exit fires right after round 0.
                if (i >= beklemeSn.Length || ct.IsCancellationRequested) break;
                // Yeni partilerden bekleyen kalmadıysa beklemeye gerek yok.
                if (!TrendyolEsitlemeDb.ArsivBekleyenleri().Any(x => x.Magaza == magaza &&
                        x.Durum == "KDV eksik: arşive gönderildi" &&
                        x.ArsivBatchId != null && yeniPartiler.Contains(x.ArsivBatchId))) break;
                // Cancellation during the wait ends polling quietly instead of throwing.
                try { await Task.Delay(beklemeSn[i] * 1000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            // A row still in the "sent" state, such as one from a batch that stayed pending
            // through all rounds, makes the result false.
            return !TrendyolEsitlemeDb.ArsivBekleyenleri()
                .Any(x => x.Magaza == magaza && (x.Durum == "KDV eksik: arşive gönderildi" ||
                          (!yetkiSorunu && x.Durum == "KDV eksik")));
        }

        #endregion Trendyol KDV reddi otomatik arşiv
    }
}
