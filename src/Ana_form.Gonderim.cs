/*
 * Sends a store's missing products to Trendyol or Hepsiburada in bulk and returns one result per
 * product code. The sending methods report back through two callbacks. One collects failure
 * reasons per code. The other maps each accepted barcode or SKU to its product code, and may run
 * on other threads, which is why both maps are concurrent. The batch or tracking ids collected are
 * then polled for item-level rows. Those rows are mapped back to product codes through the barcode
 * or SKU map and merged into one result per code.
 */
using FuzzySharp;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Opencart_Pazaryeri_Entegrasyonu.Trendyol_urun_bazli_eslestirmecs;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Toplu Gönder için Trendyol'a iletilecek eksikleri gönderir: ürün bazlı eşleştirmesi olan
        /// ürünler ürün bazlı motorla, diğerleri kategori eşleştirmesiyle en fazla 400'lük partiler
        /// halinde gönderilir; parti sonuçları Batch Requests ucundan okunur. Her ürün için sonuç döndürür.
        /// </summary>
        public async Task<Dictionary<string, TopluGonderimSonucu>> TyEksikleriGonderAsync(
            TyMagazaKaydi m,
            string tedarikci,
            List<string> kodlar,
            RichTextBox log,
            IProgress<string> ilerleme,
            CancellationToken ct)
        {
            // Set before any logging or sending step in this method runs.
            _tyEkGunluk.Value = log;
            // Ordinal keys, so codes that differ only in letter case get separate results.
            var sonuclar = new Dictionary<string, TopluGonderimSonucu>(StringComparer.Ordinal);
            var etiket = "[TY][" + m.Adi + "][Toplu Gönderim]";
            // Blank codes are dropped and duplicates removed ordinally, without trimming. For
            // example, ["A", " ", "A", "a"] becomes ["A", "a"].
            var hepsi = kodlar.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).ToList();
            // Empty input returns an empty dictionary before the supplier check is made.
            if (hepsi.Count == 0)
                return sonuclar;

            // If the supplier is not linked to this Trendyol store, nothing is sent and every code
            // gets the same not-sent result.
            if (!await global::Opencart_Pazaryeri_Entegrasyonu.Services.MagazaTedarikciBagi.EkliMiAsync(
                    "Trendyol", m.Adi, m.SellerId, tedarikci))
            {
                // Each code gets the identical reason naming the supplier.
                foreach (var k in hepsi)
                    sonuclar[k] = TopluGonderilmedi(k, null, "'" + tedarikci + "' bu mağazanın çalışılacak tedarikçileri arasında yok.");
                return sonuclar;
            }

            // Each code falls into exactly one of the two lists below, and input order is kept in
            // both.
            var urunBazli = TyAktifUrunBazliKodlar(tedarikci, hepsi);
            var urunBazliKodlar = hepsi.Where(k => urunBazli.Contains(k)).ToList();
            var kategoriKodlar = hepsi.Where(k => !urunBazli.Contains(k)).ToList();
            TyLog(etiket + " " + hepsi.Count + " ürün: " + urunBazliKodlar.Count + " tanesi ürün bazlı eşleştirmeyle, " + kategoriKodlar.Count + " tanesi kategori eşleştirmesiyle gönderilecek.");

            if (urunBazliKodlar.Count > 0)
            {
                ilerleme?.Report("Ürün bazlı eşleştirmesi olan " + urunBazliKodlar.Count + " ürün hazırlanıyor ve gönderiliyor...");
                // The last history id is captured before the engine runs, so that the read below
                // picks up only records the engine writes during this call.
                var ilkId = TyGonderimGecmisiSonId();
                var motor = new Trendyol_urun_bazli_eslestirmecs();
                // Log relay failures are swallowed so that a UI append error cannot interrupt the
                // engine.
                Action<string> yayin = satir => { try { UIThreadHelper.AppendTextSafe(log, satir + "\n"); } catch { } };
                motor.TekUrunLogYayini += yayin;
                try
                {
                    List<Trendyol_urun_bazli_eslestirmecs.CokluUrunHazirlikSonucu> hazirlanan;
                    // Cancelling the token asks the engine to stop. The registration is disposed
                    // once the engine call returns, so a later cancel does not reach the engine.
                    using (ct.Register(() => { try { motor.TekUrunDurdur(); } catch { } }))
                    {
                        // Runs the engine through Task.Run rather than directly on the calling
                        // context.
                        hazirlanan = await Task.Run(() =>
                            motor.CokluUrunuGonderAsync(
                                m.Adi, m.SellerId, m.ApiKey, m.ApiSecret, tedarikci, urunBazliKodlar));
                    }

                    // Results are taken from the send history the engine wrote, grouped by product
                    // code.
                    var yeniKayitlar = TyGonderimGecmisiOku(ilkId, m.SellerId, tedarikci);
                    foreach (var kod in urunBazliKodlar)
                    {
                        // Takes the first preparation entry for the code, if any.
                        var hazir = hazirlanan.FirstOrDefault(x => x.UrunKodu == kod);
                        // Priority is history rows first, then the engine's preparation failure
                        // reason, then a generic message that depends on whether cancellation was
                        // requested.
                        if (yeniKayitlar.TryGetValue(kod, out var kalemler) && kalemler.Count > 0)
                            sonuclar[kod] = TopluSonucBirlestir(kod, kalemler);
                        else if (hazir != null && !string.IsNullOrWhiteSpace(hazir.HazirlanamamaNedeni))
                            sonuclar[kod] = TopluGonderilmedi(kod, new[] { hazir.HazirlanamamaNedeni });
                        else
                            sonuclar[kod] = TopluGonderilmedi(kod, null, ct.IsCancellationRequested
                                ? "Gönderim durduruldu."
                                : "Trendyol'a iletilemedi; ayrıntı aşağıdaki günlükte.");
                    }
                }
                finally
                {
                    // Runs even if the engine throws, so the log handler is always detached and
                    // the engine disposed; dispose errors are ignored.
                    motor.TekUrunLogYayini -= yayin;
                    try { motor.Dispose(); } catch { }
                }
            }

            // Skipped entirely when cancellation was already requested; these codes are then
            // filled in by the final loop as stopped.
            if (kategoriKodlar.Count > 0 && !ct.IsCancellationRequested)
            {
                // Reasons are keyed ordinally by product code. Barcodes are matched
                // case-insensitively, so result rows map back regardless of barcode letter case.
                var nedenler = new ConcurrentDictionary<string, List<string>>(StringComparer.Ordinal);
                var barkodKod = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var batchIdler = new List<string>();

                Action<string, string> nedenAl = (kod, neden) =>
                {
                    var liste = nedenler.GetOrAdd(kod, _ => new List<string>());
                    // Each list is locked on its own, and a reason already present is not added
                    // again.
                    lock (liste) { if (!liste.Contains(neden)) liste.Add(neden); }
                };
                Action<string, string> barkodAl = (barkod, kod) =>
                {
                    // Blank barcodes are ignored. A barcode reported again overwrites its earlier
                    // product code.
                    if (!string.IsNullOrWhiteSpace(barkod)) barkodKod[barkod.Trim()] = kod;
                };

                // Sends in chunks of TopluKodParcasi codes. With a chunk size of 400 and 950
                // codes, chunks start at 0, 400 and 800, and progress reads 400/950, 800/950 and
                // 950/950.
                for (int i = 0; i < kategoriKodlar.Count && !ct.IsCancellationRequested; i += TopluKodParcasi)
                {
                    var parca = kategoriKodlar.Skip(i).Take(TopluKodParcasi).ToList();
                    ilerleme?.Report("Kategori eşleştirmesiyle gönderiliyor: " + Math.Min(i + parca.Count, kategoriKodlar.Count) + " / " + kategoriKodlar.Count + "...");
                    var parcaIdleri = new List<string>();
                    // The category sender fills parcaIdleri with the ids for this chunk and
                    // reports reasons and barcodes through the callbacks.
                    await Task.Run(() => CokluUrunKategoriBazliTrendyolaGonderAsync(
                        m.Adi, m.SellerId, tedarikci, m.ApiKey, m.ApiSecret, parca,
                        parcaIdleri, nedenAl, barkodAl, log));
                    lock (batchIdler) batchIdler.AddRange(parcaIdleri);
                }

                // Ids starting with "ok-" carry no pollable batch and are left out of polling.
                // Blank ids and duplicates are also removed.
                var gercekIdler = batchIdler
                    .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("ok-", StringComparison.OrdinalIgnoreCase))
                    .Distinct()
                    .ToList();
                // Records that at least one request was accepted without a real batch id, which
                // changes the message for codes with no result rows.
                var sahteVar = batchIdler.Any(x => x != null && x.StartsWith("ok-", StringComparison.OrdinalIgnoreCase));

                var kalemlerKod = new Dictionary<string, List<TopluKalem>>(StringComparer.Ordinal);
                var bekleyenParti = new HashSet<string>(StringComparer.Ordinal);
                if (gercekIdler.Count > 0)
                {
                    TyLog(etiket + " " + gercekIdler.Count + " parti Trendyol'a iletildi; sonuçları sorgulanıyor...");
                    using (var http = TyHttpIstemcisi(m.SellerId, m.ApiKey, m.ApiSecret))
                    {
                        int sira = 0;
                        foreach (var batchId in gercekIdler)
                        {
                            sira++;
                            ilerleme?.Report("Trendyol'un sonucu bekleniyor: parti " + sira + " / " + gercekIdler.Count + "...");
                            // A cancellation while waiting surfaces as an
                            // OperationCanceledException from the poll, which leaves this method
                            // without returning results.
                            var idler = await TyTopluPartiSonucuBekleAsync(http, m.SellerId, batchId, etiket, ct)
                                              .ConfigureAwait(false);
                            // A batch that timed out is remembered so that codes without rows can
                            // be reported as pending instead of failed.
                            if (idler == null)
                            {
                                bekleyenParti.Add(batchId);
                                continue;
                            }
                            foreach (var k in idler)
                            {
                                // Rows whose barcode was never reported through barkodAl cannot be
                                // tied to a product and are skipped.
                                if (!barkodKod.TryGetValue(k.Kod ?? "", out var urunKodu)) continue;
                                if (!kalemlerKod.TryGetValue(urunKodu, out var liste))
                                    kalemlerKod[urunKodu] = liste = new List<TopluKalem>();
                                // A later row for the same barcode replaces the earlier one, so
                                // each barcode contributes at most one row per product.
                                liste.RemoveAll(x => string.Equals(x.Kod, k.Kod, StringComparison.OrdinalIgnoreCase));
                                liste.Add(k);
                            }
                        }
                    }
                }

                // Product codes for which at least one barcode was accepted by the sender.
                var kabulEdilenKodlar = new HashSet<string>(barkodKod.Values, StringComparer.Ordinal);
                foreach (var kod in kategoriKodlar)
                {
                    nedenler.TryGetValue(kod, out var otomatikNedenler);
                    if (kalemlerKod.TryGetValue(kod, out var liste) && liste.Count > 0)
                    {
                        // If some barcodes got no row and a batch is still pending, placeholder
                        // IN_PROGRESS rows fill the gap. For example, 3 barcodes, 2 rows and one
                        // pending batch gives one added "?" row.
                        var eksikSayisi = barkodKod.Count(x => x.Value == kod);
                        if (liste.Count < eksikSayisi && bekleyenParti.Count > 0)
                            for (int j = liste.Count; j < eksikSayisi; j++)
                                liste.Add(new TopluKalem { Kod = "?", Durum = "IN_PROGRESS" });
                        sonuclar[kod] = TopluSonucBirlestir(kod, liste);
                        continue;
                    }
                    // Accepted but without any result rows: pending if a batch timed out or an
                    // untracked id exists, otherwise not sent.
                    if (kabulEdilenKodlar.Contains(kod))
                    {
                        if (bekleyenParti.Count > 0 || sahteVar)
                            sonuclar[kod] = new TopluGonderimSonucu
                            {
                                UrunKodu = kod,
                                Durum = TopluDurumBekliyor,
                                Mesaj = sahteVar && bekleyenParti.Count == 0
                                    ? "Trendyol isteği kabul etti ama takip numarası vermedi; ürün birkaç dakika içinde mağazada görünmeli."
                                    : "Trendyol'un sonucu " + (int)TopluAzamiBekleme.TotalMinutes + " dakikada gelmedi; panelden ya da envanteri yeniden çekerek kontrol edin.",
                                Bekliyor = true
                            };
                        else
                            sonuclar[kod] = TopluGonderilmedi(kod, otomatikNedenler,
                                ct.IsCancellationRequested ? "Gönderim durduruldu."
                                : "Trendyol bu ürünü içeren isteği kabul etmedi (ürün bilgileri güvenlik filtresine takılmış olabilir); ayrıntı günlükte.");
                        continue;
                    }
                    // No barcode for this code was ever accepted, so it counts as not prepared.
                    sonuclar[kod] = TopluGonderilmedi(kod, otomatikNedenler,
                        ct.IsCancellationRequested ? "Gönderim durduruldu." : "Ürün gönderime hazırlanamadı; ayrıntı günlükte.");
                }
            }

            // Ensures every distinct input code has an entry, which covers codes skipped after
            // cancellation.
            foreach (var kod in hepsi)
                if (!sonuclar.ContainsKey(kod)) sonuclar[kod] = TopluGonderilmedi(kod, null, "Gönderim durduruldu.");
            TyLog(etiket + " Bitti: " + TopluOzet(sonuclar.Values));
            return sonuclar;
        }

        /// <summary>
        /// Bir parti için Trendyol'un işleyiş sonucunu giderek uzayan aralıklarla sorar. <c>null</c>,
        /// parti sonuçlanmadan bekleme süresinin dolduğu anlamına gelir.
        /// </summary>
        private async Task<List<TopluKalem>> TyTopluPartiSonucuBekleAsync(HttpClient http, string sellerId, string batchId, string etiket, CancellationToken ct)
        {
            // The endpoint template is filled with the trimmed seller id and the batch id, both
            // URI-escaped.
            var url = string.Format(TyPartiSonucUcu, Uri.EscapeDataString(sellerId.Trim()), Uri.EscapeDataString(batchId));
            // The deadline uses local wall-clock time from the first call onward.
            var bitis = DateTime.Now + TopluAzamiBekleme;
            int adim = 0;
            while (true)
            {
                // Cancellation throws here instead of returning null, so callers see it as an
                // exception.
                ct.ThrowIfCancellationRequested();
                // A response without a body skips parsing and goes straight to the deadline check.
                var cevap = await TyKapiliGetAsync(http, sellerId, url, etiket, ct).ConfigureAwait(false);
                if (cevap.Govde != null)
                {
                    JObject kok = null;
                    // Unparseable bodies are treated like unfinished ones and polled again.
                    try { kok = TyJsonOku(cevap.Govde); } catch { }
                    var durum = kok?["status"]?.ToString() ?? "";
                    var ogeler = kok?["items"] as JArray;
                    // A batch counts as finished only when it has at least one item and its status
                    // is neither IN_PROGRESS nor PROCESSING, compared case-insensitively. An empty
                    // item list keeps polling until the deadline.
                    if (ogeler != null && ogeler.Count > 0 &&
                        !string.Equals(durum, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(durum, "PROCESSING", StringComparison.OrdinalIgnoreCase))
                    {
                        var liste = new List<TopluKalem>();
                        foreach (var oge in ogeler)
                        {
                            // The barcode is read from requestItem first, then from the item
                            // itself, and otherwise left empty, so the row matches no product.
                            var kod = oge?["requestItem"]?["barcode"]?.ToString() ?? oge?["barcode"]?.ToString() ?? "";
                            var nedenler = oge?["failureReasons"] as JArray;
                            liste.Add(new TopluKalem
                            {
                                Kod = kod.Trim(),
                                Durum = oge?["status"]?.ToString() ?? "",
                                Sebep = nedenler != null && nedenler.Count > 0 ? string.Join(" | ", nedenler.Select(x => x.ToString())) : ""
                            });
                        }
                        TyLog(etiket + " Parti " + batchId + " sonuçlandı: " + liste.Count(x => TopluBasariliMi(x.Durum)) + " başarılı, " + liste.Count(x => !TopluBasariliMi(x.Durum)) + " hatalı satır.");
                        return liste;
                    }
                }
                // Checked only after an unfinished response, so at least one request is always
                // made.
                if (DateTime.Now >= bitis)
                {
                    TyLog(etiket + " Parti " + batchId + " için Trendyol'un sonucu " + (int)TopluAzamiBekleme.TotalMinutes + " dakikada gelmedi.");
                    return null;
                }
                // The step index is capped at the ladder's last entry. A ladder of {5, 10, 30}
                // gives waits of 5, 10, 30, 30 and so on, in seconds, since each value is
                // multiplied by 1000 for milliseconds.
                var bekleme = TopluSorguMerdiveni[Math.Min(adim, TopluSorguMerdiveni.Length - 1)];
                adim++;
                await Task.Delay(bekleme * 1000, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Toplu Gönder için Hepsiburada'ya iletilecek eksikleri en fazla 400'lük partiler halinde
        /// gönderir; ardından her partinin takip numarasını sorgulayıp her SKU için ayrı sonuç okur.
        /// </summary>
        public async Task<Dictionary<string, TopluGonderimSonucu>> HbEksikleriGonderAsync(
            string magazaAdi,
            string merchantId,
            string servisAnahtari,
            string tedarikci,
            List<string> kodlar,
            RichTextBox log,
            IProgress<string> ilerleme,
            CancellationToken ct)
        {
            var sonuclar = new Dictionary<string, TopluGonderimSonucu>(StringComparer.Ordinal);
            var etiket = "[HB][" + magazaAdi + "][Toplu Gönderim]";
            // Codes are trimmed before deduplication here, so " A " and "A" become one code.
            var hepsi = kodlar.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(StringComparer.Ordinal).ToList();
            if (hepsi.Count == 0)
                return sonuclar;

            if (!await global::Opencart_Pazaryeri_Entegrasyonu.Services.MagazaTedarikciBagi.EkliMiAsync(
                    "Hepsiburada", magazaAdi, merchantId, tedarikci))
            {
                foreach (var k in hepsi)
                    sonuclar[k] = TopluGonderilmedi(k, null, "'" + tedarikci + "' bu mağazanın çalışılacak tedarikçileri arasında yok.");
                return sonuclar;
            }

            // Reasons use case-insensitive keys here. SKUs are matched with the comparer supplied
            // by HepsiburadaGrupKodu.
            var nedenler = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Filled by skuAl; it decides which result rows belong to which product code.
            var skuKod = new ConcurrentDictionary<string, string>(global::Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaGrupKodu.SkuKarsilastirici);
            var takipIdleri = new List<string>();
            Action<string, string> nedenAl = (kod, neden) =>
            {
                var liste = nedenler.GetOrAdd(kod, _ => new List<string>());
                lock (liste) { if (!liste.Contains(neden)) liste.Add(neden); }
            };
            Action<string, string> skuAl = (sku, kod) =>
            {
                if (!string.IsNullOrWhiteSpace(sku)) skuKod[sku.Trim()] = kod;
            };

            // All codes go through the chunked sender; this path has no separate product-based
            // route.
            for (int i = 0; i < hepsi.Count && !ct.IsCancellationRequested; i += TopluKodParcasi)
            {
                var parca = hepsi.Skip(i).Take(TopluKodParcasi).ToList();
                ilerleme?.Report("Hepsiburada'ya gönderiliyor: " + Math.Min(i + parca.Count, hepsi.Count) + " / " + hepsi.Count + "...");
                var parcaIdleri = new List<string>();
                // Each chunk's tracking ids are collected in parcaIdleri and merged under a lock.
                await Task.Run(() =>
                    CokluUrunHepsiburadayaGonderAsync(merchantId, servisAnahtari, magazaAdi, tedarikci, parca, parcaIdleri, nedenAl, skuAl, log));
                lock (takipIdleri) takipIdleri.AddRange(parcaIdleri);
            }

            // Every non-blank distinct tracking id is polled; no id is treated as untracked here.
            var idler = takipIdleri.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            var kalemlerKod = new Dictionary<string, List<TopluKalem>>(StringComparer.OrdinalIgnoreCase);
            var bekleyenTakip = new HashSet<string>(StringComparer.Ordinal);
            if (idler.Count > 0)
            {
                EsitlemeLog(log, etiket + " " + idler.Count + " parti Hepsiburada'ya iletildi; sonuçları sorgulanıyor...");
                // Each request is limited to 60 seconds. The credentials are sent as Basic
                // authentication built from the trimmed merchant id and key.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId.Trim() + ":" + servisAnahtari.Trim())));
                    http.DefaultRequestHeaders.Add("User-Agent", "normerex_dev");
                    http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    int sira = 0;
                    foreach (var tid in idler)
                    {
                        sira++;
                        ilerleme?.Report("Hepsiburada'nın sonucu bekleniyor: parti " + sira + " / " + idler.Count + "...");
                        // A null result means the report was not ready in time, so the tracking id
                        // is kept as pending.
                        var sonuc = await HbTopluDurumBekleAsync(http, tid, etiket, log, ct).ConfigureAwait(false);
                        if (sonuc == null)
                        {
                            bekleyenTakip.Add(tid);
                            continue;
                        }
                        foreach (var k in sonuc)
                        {
                            // SKUs that skuAl never registered are skipped.
                            if (!skuKod.TryGetValue(k.Kod ?? "", out var urunKodu)) continue;
                            if (!kalemlerKod.TryGetValue(urunKodu, out var liste))
                                kalemlerKod[urunKodu] = liste = new List<TopluKalem>();
                            // A later row for the same SKU replaces the earlier one.
                            liste.RemoveAll(x => string.Equals(x.Kod, k.Kod, StringComparison.OrdinalIgnoreCase));
                            liste.Add(k);
                        }
                    }
                }
            }

            var kabulEdilenKodlar = new HashSet<string>(skuKod.Values, StringComparer.OrdinalIgnoreCase);
            // Every code in the input gets an entry here, so no separate fill loop is needed.
            foreach (var kod in hepsi)
            {
                nedenler.TryGetValue(kod, out var otomatikNedenler);
                // Result rows win. An accepted SKU without rows is pending only if some tracking
                // id timed out, otherwise not sent. A code with no accepted SKU counts as not
                // prepared.
                if (kalemlerKod.TryGetValue(kod, out var liste) && liste.Count > 0)
                    sonuclar[kod] = TopluSonucBirlestir(kod, liste);
                else if (kabulEdilenKodlar.Contains(kod))
                    sonuclar[kod] = bekleyenTakip.Count > 0
                        ? new TopluGonderimSonucu
                        {
                            UrunKodu = kod,
                            Durum = TopluDurumBekliyor,
                            Mesaj = "Hepsiburada'nın raporu " + (int)TopluAzamiBekleme.TotalMinutes + " dakikada hazır olmadı; panelden ya da envanteri yeniden çekerek kontrol edin.",
                            Bekliyor = true
                        }
                        : TopluGonderilmedi(kod, otomatikNedenler,
                            ct.IsCancellationRequested ? "Gönderim durduruldu."
                            : "Hepsiburada isteği kabul etmedi ya da rapor bu ürünü içermiyor; ayrıntı günlükte.");
                else
                    sonuclar[kod] = TopluGonderilmedi(kod, otomatikNedenler,
                        ct.IsCancellationRequested ? "Gönderim durduruldu." : "Ürün gönderime hazırlanamadı; ayrıntı günlükte.");
            }

            EsitlemeLog(log, etiket + " Bitti: " + TopluOzet(sonuclar.Values));
            return sonuclar;
        }

    }
}
