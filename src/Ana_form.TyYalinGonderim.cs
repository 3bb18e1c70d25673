/*
 * Brings one Trendyol store's stock and prices in line with our own targets and sends only the
 * items that differ. A run record is opened first. The store's special-status lists and our target
 * summary are then fetched in parallel with the inventory read. After that the decision step fills
 * the counters and the result buffer, and the differing items are posted in batches. The side
 * tasks share a linked cancellation source, so they can be stopped without stopping the main
 * token, and they are always awaited before the HttpClient is disposed. Reads are limited per
 * seller by a shared semaphore of 6, and each page-range preload is limited to 5 more.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // =====================================================================
        // TRENDYOL STOK/FİYAT EŞİTLEME — YALIN AKIŞ
        //
        // Yalnız SORULAN mağaza etkilenir, yalnız farkı olan ürün gönderilir.
        // =====================================================================

        private async Task<Tuple<int, int>> TyMagazayiEsitleYalinIcAsync(
            string calistirma, string magaza, string magazaAdi, string sellerId,
            string apiKey, string apiSecret, bool sadeceKontrol, CancellationToken ct,
            string tekTedarikci)
        {
            string etiket = "[TY][" + magazaAdi + "]";
            // A blank or whitespace supplier filter becomes null, which means all suppliers.
            // Otherwise the value is trimmed before it is matched.
            string tek = string.IsNullOrWhiteSpace(tekTedarikci) ? null : tekTedarikci.Trim();
            // The run is opened before the try block, so both outer catch handlers can close it as
            // DURDURULDU or HATA with the counters gathered so far.
            long kosuId = TrendyolEsitlemeDb.KosuBaslat(calistirma, magaza, sadeceKontrol);
            var say = new TrendyolEsitlemeDb.KosuSayaclari();
            var tampon = new TySonucTamponu();   // parti parti toplanır; kapanışta bulk yazılır

            try
            {
                // 1) desen tablosunu hazırla ve bu mağazanın eski kayıtlarını sil
                TyKarsilastirmaDbHazirla();
                TyKarsilastirmaTemizle(magaza);

                // The linked source lets the code cancel only the side tasks through yanIs while
                // the main token stays live. A cancel on ct still reaches both side tasks.
                using (var http = TyHttpIstemcisi(sellerId, apiKey, apiSecret))
                using (var yanIs = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // These are declared outside the inner try so the finally block can see
                    // whether either task is still running.
                    Task<Dictionary<string, string>> ozelGorevi = null;
                    Task<TyYalinHedefOzeti> hedefGorevi = null;
                    try
                    {
                        // Özel durum listeleri (kilitli/arşivli/kara liste) ve hedef özeti
                        // envanter okumasıyla aynı anda çalışır.
                        ozelGorevi = TyOzelDurumlariOkuAsync(http, sellerId, magaza, etiket, yanIs.Token);

                        // Task.Run puts the target computation on the thread pool, so none of its
                        // work holds up the inventory read that starts on the next lines.
                        hedefGorevi = Task.Run(() => TyMagazaHedefleriYazAsync(
                            magazaAdi, sellerId, etiket, yanIs.Token));

                        TyLog(etiket + " Trendyol'daki stok ve fiyatlar okunuyor...");
                        TyAkisOkumasi env;
                        // The inventory read uses ct and not yanIs.Token, so cancelling the side
                        // tasks never stops it. If it throws, the side tasks are cancelled and
                        // awaited (their errors are swallowed) before the rethrow, so the outer
                        // catch can record the run.
                        try { env = await TyEnvanterAkisOkuAsync(http, sellerId, magaza, etiket, ct).ConfigureAwait(false); }
                        catch { yanIs.Cancel(); await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false); throw; }
                        // An authorization failure ends the run as ATLANDI and returns (0, 0)
                        // without comparing anything.
                        if (env.YetkiHatasi)
                        {
                            yanIs.Cancel();
                            await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                            TyLog(etiket + " API bilgileri geçersiz ya da yetki yok (" + env.Hata + "); mağaza atlandı.");
                            TrendyolEsitlemeDb.KosuBitir(kosuId, "ATLANDI", say, "yetki: " + env.Hata);
                            return Tuple.Create(0, 0);
                        }
                        // A read that returned no rows is treated the same way: the store is
                        // skipped and the side tasks are stopped first.
                        if (env.Satir == 0)
                        {
                            yanIs.Cancel();
                            await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                            TyLog(etiket + " Trendyol'dan ürün okunamadı" + (string.IsNullOrEmpty(env.Hata) ? "" : " (" + env.Hata + ")") + "; mağaza atlandı.");
                            TrendyolEsitlemeDb.KosuBitir(kosuId, "ATLANDI", say, env.Hata ?? "ürün yok");
                            return Tuple.Create(0, 0);
                        }
                        // A partial read only logs a warning. Items that were not read are left
                        // out of the comparison, so they are never changed.
                        if (env.Eksik)
                        {
                            TyLog(etiket + " UYARI: liste eksik okundu (" + env.OkunanIcerik + " / " + env.ToplamIcerik + (string.IsNullOrEmpty(env.Hata) ? "" : ", " + env.Hata) + "). Yalnız okunan ürünler karşılaştırılacak; okunamayanlara dokunulmayacak.");
                        }
                        say.OkunanUrun = env.Satir;

                        Dictionary<string, string> ozelDurum;
                        // If the status lists fail, only the target task is still outstanding, so
                        // it is the one that is cancelled and awaited before the rethrow.
                        try { ozelDurum = await ozelGorevi.ConfigureAwait(false); }
                        catch { yanIs.Cancel(); await TyGorevleriBekleAsync(hedefGorevi).ConfigureAwait(false); throw; }
                        TyIlanDurumlariniIsle(magaza, ozelDurum);
                        // The same timestamp goes to both the inventory write and the old-record
                        // cleanup.
                        var simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // Okunan envanter mağazanın yerel ilan tablosuna yazılır.
                        try
                        {
                            // A database failure here is only logged. The comparison still runs on
                            // the in-memory rows.
                            TrendyolEsitlemeDb.EnvanterYaz(magaza, new TyIlanKoleksiyonu(magaza, env.Satir), simdi);
                            // Liste eksiksiz okunduysa eski kayıtlar temizlenir.
                            if (!env.Eksik) TrendyolEsitlemeDb.EskiEnvanteriTemizle(magaza, simdi);
                        }
                        catch (Exception dbEx) { TyLog(etiket + " Envanter kaydedilemedi (karşılaştırma sürüyor): " + dbEx.Message); }

                        TyLog(etiket + " " + env.Satir + " ürün okundu (kilitli/arşiv/kara liste: " + ozelDurum.Count + "). Bizim stok ve fiyatlar hazırlanıyor...");
                        // The target summary is awaited only now, so it overlaps with the
                        // inventory read and the inventory write.
                        var hedefOzeti = await hedefGorevi.ConfigureAwait(false);
                        // No targets is a normal outcome and ends as TAMAMLANDI, not ATLANDI.
                        if (hedefOzeti.HedefSayisi == 0)
                        {
                            TyLog(etiket + " Bu mağazaya bağlı tedarikçi ürünü bulunamadı; gönderim yapılmadı.");
                            TrendyolEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", say, "bizde ürün yok");
                            return Tuple.Create(0, 0);
                        }
                        // With a supplier filter, at least one supplier in the summary must have a
                        // positive count and match the filter through TyAyniTedarikci. Otherwise
                        // nothing is sent.
                        if (tek != null && !hedefOzeti.Tedarikciler.Any(kv => kv.Value > 0 && TyAyniTedarikci(kv.Key, tek)))
                        {
                            TyLog(etiket + " " + tek + " tedarikçisinin bu mağazada Trendyol için hesaplanan ürünü yok; gönderim yapılmadı.");
                            TrendyolEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", say, "elle: " + tek + " — ürün yok");
                            return Tuple.Create(0, 0);
                        }
                        // The decision step fills the counters in say and passes each per-item
                        // record to tampon.Ekle. It returns the items that must be sent.
                        var karar = TyKararVerYalin(magaza, tek, sadeceKontrol, kosuId, calistirma, say, tampon.Ekle, ct);
                        var gidecek = karar.Gidecek;
                        // Desen artık gereksiz
                        try { TyKarsilastirmaTemizle(magaza); } catch { }

                        // The summary log reads only counters that the decision step has already
                        // filled.
                        TyLog(etiket + " Bize bağlı " + say.Bagli + " ürün" + (tek != null ? " (" + tek + ")" : "") + ": güncel " + say.Guncel + ", farklı " + say.Farkli + " (stoğu sıfırlanacak " + say.Sifirlanan + ")" + (say.Kilitli > 0 ? ", arşivde (atlandı) " + say.Kilitli : "") + ". Bizim olmayan " + say.BizdeYok + " ürüne dokunulmadı." + (tek != null && karar.BaskaTedarikci > 0 ? " Başka tedarikçilere ait " + karar.BaskaTedarikci + " ürüne dokunulmadı." : ""));
                        if (karar.AnaKodFarkli > 0)
                            TyLog(etiket + " BİLGİ: " + karar.AnaKodFarkli + " varyant ilanının Trendyol'daki ana ürün kodu bizdekinden farklı (ilan başka üründen açılmış olabilir). Örnekler: " + string.Join("; ", karar.AnaKodOrnek));

                        // 5) Gönderim
                        if (sadeceKontrol)
                        {
                            // Kontrol modu Trendyol'a dokunmaz; yalnız sonucu kaydeder.
                            tampon.Yaz();
                            // The buffer was flushed just before, so the decision records are
                            // written first. Each item that would have been sent is then re-added
                            // with the status SADECE KONTROL and flushed again.
                            foreach (var g in gidecek) { g.Kayit.Durum = "SADECE KONTROL"; tampon.Ekle(g.Kayit); }
                            tampon.Yaz();
                            TyLog(etiket + " SADECE KONTROL: " + gidecek.Count + " ürün gönderilecekti — gönderilmedi.");
                        }
                        else
                        {
                            // The decision records are written before any network call, so they
                            // survive a failed send.
                            tampon.Yaz();
                            if (gidecek.Count == 0)
                                TyLog(etiket + " Her şey güncel; gönderim yapılmadı.");
                            else
                                say.Gonderilen = await TyPartileriGonderAsync(http, sellerId, gidecek, etiket, ct).ConfigureAwait(false);
                        }

                        // Only the non-null notes are joined. For example, filter X with a partial
                        // read gives "elle: X; liste eksik okundu", and an empty result becomes
                        // null.
                        var not = string.Join("; ", new[] { tek != null ? "elle: " + tek : null, env.Eksik ? "liste eksik okundu" : null }.Where(x => x != null));
                        // The batch sender stops on cancellation without throwing, so the token is
                        // checked here to mark such runs as DURDURULDU.
                        TrendyolEsitlemeDb.KosuBitir(kosuId, ct.IsCancellationRequested ? "DURDURULDU" : "TAMAMLANDI", say, not.Length > 0 ? not : null);
                        // The pair holds the number of differing items and the number counted as
                        // transmitted.
                        return Tuple.Create(say.Farkli, say.Gonderilen);
                    }
                    finally
                    {
                        // Any side task still running is cancelled and awaited here, so none of
                        // them outlives the HttpClient disposed by the enclosing using.
                        if (TyGorevSurer(ozelGorevi) || TyGorevSurer(hedefGorevi))
                        {
                            try { yanIs.Cancel(); } catch { }
                            await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { try { tampon.Yaz(); } catch { } TrendyolEsitlemeDb.KosuBitir(kosuId, "DURDURULDU", say, "kullanıcı durdurdu"); throw; }
            catch (Exception e) { try { tampon.Yaz(); } catch { } TrendyolEsitlemeDb.KosuBitir(kosuId, "HATA", say, e.Message); throw; }
        }

        // -----------------------------------------------------------------
        // Tek ürünün hedef stok/fiyatının bizim listeyle farkı var mı?
        // -----------------------------------------------------------------
        private static void TyFarkHesapla(TyHedef h, TrendyolEsitlemeDb.EnvanterSatiri ty,
            out int hedefStok, out bool stokFarkli, out bool fiyatFarkli)
        {
            // The target stock is clamped to the range 0 to TyAzamiStok. For example, a target of
            // -3 becomes 0.
            hedefStok = Math.Min(Math.Max(h.HedefStok, 0), TyAzamiStok);
            // A missing stock value on Trendyol always counts as a difference.
            stokFarkli = !ty.Stok.HasValue || ty.Stok.Value != hedefStok;

            // Prices are compared only when the target stock is positive, the sale price is
            // positive, and the list price is at least the sale price. For example, sale 100 with
            // list 90 skips the price check.
            bool bizdeFiyatVar = hedefStok > 0 && h.HedefFiyat.HasValue && h.HedefFiyat.Value > 0
                && h.HedefListe.HasValue && h.HedefListe.Value >= h.HedefFiyat.Value;
            // Both sides pass through Y2 before they are compared. A missing sale or list price on
            // Trendyol counts as a difference.
            fiyatFarkli = bizdeFiyatVar
                && (!ty.SatisFiyati.HasValue || Y2(ty.SatisFiyati.Value) != Y2(h.HedefFiyat.Value)
                    || !ty.ListeFiyati.HasValue || Y2(ty.ListeFiyati.Value) != Y2(h.HedefListe.Value));
        }

        // -----------------------------------------------------------------
        // 4.5) FARK HESAPLANAN STOK/FİYAT TOPLU GÖNDERİM
        //
        // 1000'lik partiler halinde, aralarında 400 ms beklenerek gönderilir.
        // -----------------------------------------------------------------
        private async Task<int> TyPartileriGonderAsync(
            HttpClient http, string sellerId, List<TyGidecek> gidecek, string etiket, CancellationToken ct)
        {
            // The seller id is trimmed and escaped before it is placed into the endpoint format.
            string url = string.Format(TyStokFiyatUcu, Uri.EscapeDataString(sellerId.Trim()));
            int iletilen = 0;
            bool yetkiYok = false;

            int indeks = 0;
            while (indeks < gidecek.Count)
            {
                // Batches hold at most 1000 items. For example, 2500 items are sent as 1000, 1000
                // and 500.
                int adet = Math.Min(1000, gidecek.Count - indeks);
                var parti = gidecek.GetRange(indeks, adet);
                // The loop stops before building the next batch if an earlier batch hit an
                // authorization error or a cancel was requested.
                if (yetkiYok || ct.IsCancellationRequested) break;

                var dizi = new JArray();
                foreach (var g in parti) dizi.Add(g.Kalem);
                // The body is a compact JSON object with an items array that holds each item's
                // prepared payload.
                string govde = new JObject { ["items"] = dizi }.ToString(Formatting.None);
                // The progress count is cumulative. For example, the second of three batches logs
                // "2000 / 2500".
                TyLog(etiket + " " + (indeks + adet) + " / " + gidecek.Count + " gönderiliyor...");

                TyGonderimCevabi c;
                // A cancel during the post ends the loop without throwing. That batch's records
                // are not written.
                try { c = await TyPostAsync(http, url, govde, etiket, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // İşlem id'si dönerse sonuç çalıştırma sonunda sorulur.
                var sonuclar = new List<TrendyolEsitlemeDb.SonucSatiri>(adet);
                foreach (var g in parti)
                {
                    // A batch id means the items were accepted. The id is stored so the result can
                    // be queried at the end of the run.
                    if (!string.IsNullOrEmpty(c.BatchId))
                    {
                        g.Kayit.Durum = "Sonuç bekleniyor";
                        g.Kayit.BatchId = c.BatchId;
                    }
                    else
                    {
                        // Without a batch id, DegerleDogrula chooses between a pending check and a
                        // failure. The new error is appended to any earlier message with " | ".
                        g.Kayit.Durum = c.DegerleDogrula ? "Kontrol bekleniyor" : "Gönderilemedi";
                        g.Kayit.HataMesaji = (string.IsNullOrEmpty(g.Kayit.HataMesaji) ? "" : g.Kayit.HataMesaji + " | ") + c.Hata;
                    }
                    sonuclar.Add(g.Kayit);
                }
                // The results are written once per batch, so the batches already sent stay
                // recorded if a later batch stops the loop.
                TrendyolEsitlemeDb.SonucYaz(sonuclar);

                if (!string.IsNullOrEmpty(c.BatchId))
                {
                    iletilen += adet;
                    TyLog(etiket + " İletildi. Takip numarası: " + c.BatchId + " — sonucu çalıştırma sonunda sorulacak.");
                }
                else if (c.DegerleDogrula)
                {
                    // These items count as transmitted even though no batch id came back.
                    iletilen += adet;
                    TyLog(etiket + " Parti için takip numarası alınamadı: " + c.Hata);
                }
                else
                {
                    TyLog(etiket + " Parti gönderilemedi: " + c.Hata);
                    if (c.Yetki) yetkiYok = true; // geçersiz bilgiyle kalan partiler gönderilmez
                }

                // The 400 ms pause between batches also ends the loop on cancel.
                try { await Task.Delay(400, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // Adding 1000 matches the batch size. Only the last batch is smaller, and the loop
                // ends after it.
                indeks += 1000;
            }

            if (ct.IsCancellationRequested) TyLog(etiket + " Durduruldu: gönderilmiş partiler kayda yazıldı, kalan partiler gönderilmedi.");
            if (yetkiYok) TyLog(etiket + " Yetki hatası nedeniyle kalan partiler gönderilmedi.");
            // The count covers accepted or pending batches, not confirmed updates.
            return iletilen;
        }

        private async Task<Dictionary<string, string>> TyOzelDurumlariIsaretleAsync(
            HttpClient http, string sellerId, string magaza, string etiket,
            List<TrendyolEsitlemeDb.EnvanterSatiri> satirlar, CancellationToken ct)
        {
            // The status map comes from the same three-list read the main flow uses, and is then
            // stamped onto the given rows.
            var ozel = await TyOzelDurumlariOkuAsync(http, sellerId, magaza, etiket, ct).ConfigureAwait(false);
            TyOzelDurumlariniUygula(ozel, satirlar);
            return ozel;
        }

        private static void TyOzelDurumlariniUygula(
            Dictionary<string, string> ozel, List<TrendyolEsitlemeDb.EnvanterSatiri> satirlar)
        {
            foreach (var satir in satirlar)
            {
                string durum;
                // Only rows whose barcode appears in the map get a status. All other rows keep
                // their current TyDurum.
                if (ozel.TryGetValue(satir.Barkod, out durum)) satir.TyDurum = durum;
            }
        }

        // Tek durum listesinin barkodları okunur; eksik okunursa 5 sn sonra bir kez daha denenir.
        // İkinci deneme de eksikse liste başarısız sayılır.
        private async Task<Tuple<List<string>, bool>> TyDurumListesiOkuAsync(
            HttpClient http, string sellerId, string durum, string etiket, CancellationToken ct)
        {
            var barkodlar = new List<string>();
            // Each status list is read with the same inventory reader, filtered by status.
            var okuma = await TyEnvanterOkuAsync(http, sellerId, durum, etiket, ct).ConfigureAwait(false);
            bool basarisiz = false;
            // Barcodes from an incomplete first read are kept. The list is read again after 5
            // seconds, and only the second read decides failure.
            if (okuma.Eksik || okuma.YetkiHatasi)
            {
                barkodlar.AddRange(okuma.Satirlar.Select(s => s.Barkod));
                await Task.Delay(5000, ct).ConfigureAwait(false);
                okuma = await TyEnvanterOkuAsync(http, sellerId, durum, etiket, ct).ConfigureAwait(false);
                basarisiz = okuma.Eksik || okuma.YetkiHatasi;
            }
            // Barcodes from both reads are added, so duplicates can appear. The caller folds them
            // into dictionary keys.
            barkodlar.AddRange(okuma.Satirlar.Select(s => s.Barkod));
            return Tuple.Create(barkodlar, basarisiz);
        }

        // Üç liste AYNI ANDA okunur. Okunamayan listede son bilinen
        // durumlar (yerel envanter kaydı) kullanılır.
        private async Task<Dictionary<string, string>> TyOzelDurumlariOkuAsync(
            HttpClient http, string sellerId, string magaza, string etiket, CancellationToken ct)
        {
            // These values go straight into the status query parameter. They are also the values
            // stored in the map.
            string[] durumlar = { "locked", "archived", "blacklisted" };
            var gorevler = durumlar
                .Select(d => TyDurumListesiOkuAsync(http, sellerId, d, etiket, ct)).ToArray();
            // The three lists are read at once, and any exception from one of them propagates to
            // the caller.
            await Task.WhenAll(gorevler).ConfigureAwait(false);

            // Barcode keys ignore case. A barcode found in more than one list keeps the later one
            // in array order, so blacklisted beats archived, which beats locked.
            var ozel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var basarisiz = new HashSet<string>(StringComparer.Ordinal);
            for (int d = 0; d < durumlar.Length; d++)
            {
                foreach (var bk in gorevler[d].Result.Item1) ozel[bk] = durumlar[d];
                if (gorevler[d].Result.Item2) basarisiz.Add(durumlar[d]);
            }
            if (basarisiz.Count > 0)
            {
                int geri = 0;
                // For the failed lists only, the store's last stored statuses are filled in, and
                // only for barcodes a successful list has not set. For example, if archived
                // failed, a stored B1=archived is added but a stored B2=locked is not.
                foreach (var k in TrendyolEsitlemeDb.EnvanterDurumlari(magaza))
                {
                    if (basarisiz.Contains(k.Value) && !ozel.ContainsKey(k.Key))
                    { ozel[k.Key] = k.Value; geri++; }
                }
                TyLog(etiket + " UYARI: " + string.Join(", ", basarisiz.Select(TyDurumAdi))
                    + " listesi okunamadı; son bilinen durumlar kullanıldı (" + geri + " ürün).");
            }
            return ozel;
        }

        // Görev bekleme istisna fırlatmaz; görev hataları burada bilerek yutulur.
        private static async Task TyGorevleriBekleAsync(params Task[] gorevler)
        {
            // Null tasks are skipped. The tasks are awaited one after another, and any fault or
            // cancellation is ignored.
            foreach (var g in gorevler) if (g != null)
                try { await g.ConfigureAwait(false); }
                catch { }
        }

        // Satıcı başına en fazla 6 eşzamanlı okuma.
        private static SemaphoreSlim TyOkumaKapisi(string sellerId)
        {
            // The semaphores live in a shared static dictionary keyed by the trimmed seller id,
            // with null mapped to an empty key. All runs and stores of the same seller share the
            // limit of 6.
            return _tyOkumaKapilari.GetOrAdd((sellerId ?? "").Trim(), _ => new SemaphoreSlim(6, 6));
        }

        // Okuma isteği satıcının okuma kapısından geçer.
        private async Task<TyGetCevabi> TyKapiliGetAsync(
            HttpClient http, string sellerId, string url, string etiket, CancellationToken ct)
        {
            var kapi = TyOkumaKapisi(sellerId);
            // Waiting honors the token. The slot is released only after it has been acquired,
            // whether the GET succeeds or throws.
            await kapi.WaitAsync(ct).ConfigureAwait(false);
            try { return await TyGetAsync(http, url, etiket, ct).ConfigureAwait(false); }
            finally { kapi.Release(); }
        }

        // ----------------------------------------------------------------------
        // Verilen sayfa aralığı en çok 5 eşzamanlı görevle önceden okunur;
        // bir sayfa okunamazsa henüz başlamamış sayfalar atlanır.
        private async Task<Dictionary<int, TyGetCevabi>> TyEnvanterSayfalariniOnYukleAsync(
            HttpClient http, string sellerId, string kok, bool siraliOku, string durum,
            int ilk, int son, string etiket, CancellationToken ct)
        {
            // A concurrent dictionary is used because the page tasks write their results in
            // parallel.
            var sonuc = new ConcurrentDictionary<int, TyGetCevabi>();
            // This flag is set with Interlocked and read with Volatile, so tasks see a failure
            // raised by another task.
            int durdur = 0;
            // This gate of 5 applies on top of the per-seller limit of 6 that each GET also passes
            // through.
            var asamaKapisi = new SemaphoreSlim(5, 5);
            try
            {
                var gorevler = new List<Task>();
                // One task is started for each page from ilk to son, both ends included.
                for (int sf = ilk; sf <= son; sf++)
                {
                    // The page number is copied so each closure captures its own value.
                    int sayfaNo = sf;
                    gorevler.Add(Task.Run(async () =>
                    {
                        await asamaKapisi.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            // Pages that acquire a slot after a failure return without reading.
                            // Pages already in flight still finish.
                            if (Volatile.Read(ref durdur) != 0) return;
                            // Each page requests 100 items. The ascending order and status
                            // parameters are added only when they are asked for.
                            string url = kok + "?size=" + 100
                                       + (siraliOku ? "&orderByDirection=asc" : "")
                                       + (durum != null ? "&status=" + durum : "")
                                       + "&page=" + sayfaNo;
                            var c = await TyKapiliGetAsync(http, sellerId, url, etiket, ct).ConfigureAwait(false);
                            sonuc[sayfaNo] = c;
                            // A response with no body marks the range as failed, which stops the
                            // pages that have not started yet.
                            if (c.Govde == null) Interlocked.Exchange(ref durdur, 1);
                        }
                        finally { asamaKapisi.Release(); }
                    }));
                }
                // Cancellation is rethrown. Other task errors are ignored, so a failed page is
                // simply missing from the result.
                try { await Task.WhenAll(gorevler).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { /* tek sayfanın hatası diğerlerini etkilemesin */ }
            }
            finally { asamaKapisi.Dispose(); }
            // A page key that is missing means the page was skipped or threw. A present key may
            // still hold a response with no body.
            return new Dictionary<int, TyGetCevabi>(sonuc);
        }
    }
}
