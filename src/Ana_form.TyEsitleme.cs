/*
 * Synchronises stock and prices between Trendyol stores and the targets computed from each store's
 * suppliers. The all-stores pass first resolves results still pending from earlier sends. It then
 * drops local records of stores that are no longer listed or have no supplier, and runs the
 * single-store sync for each remaining store under one shared run timestamp. The single-store sync
 * reads the Trendyol inventory, builds the target map in parallel, decides row by row through
 * TyKararVerEski and TyKararSatiriIsle, writes result rows and sends differences in batches. Each
 * run is opened and closed in TrendyolEsitlemeDb. The remaining helpers manage a shared temporary
 * SQLite comparison file by reference count and convert decimals to and from invariant text.
 */
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // [TY] TÜM mağazalar tek seferde: önce önceki gönderimlerin bekleyen sonuçları çözülür, sonra aboneliği
        // bitmemiş mağazalar sırayla eşitlenir. Aboneliği bitmiş ya da tedarikçisi olmayan mağazaların eski
        // yerel kayıtları temizlenir.
        // sadeceKontrol: Trendyol'a hiçbir şey gönderilmez, sonuçlar SADECE KONTROL olarak işaretlenir.
        private async System.Threading.Tasks.Task TyTumMagazalariEsitleAsync(bool sadeceKontrol, CancellationToken ct)
        {
            // Tables are prepared before any run, result or cleanup call below writes to them.
            Services.TrendyolEsitlemeDb.TablolariHazirla();

            // One timestamp identifies the whole pass: every store run gets it, and
            // DurumSayilari(calistirma) at the end counts result statuses for exactly this pass.
            string calistirma = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            TyLog("");
            TyLog("=== [TY] TAM STOK + FİYAT GÜNCELLEME (karşılaştırmalı) BAŞLADI"
                + (sadeceKontrol ? " — SADECE KONTROL: Trendyol'a hiçbir şey gönderilmez" : "") + " ===");

            // [TY] Mağaza listesi alınmadan önce önceki gönderimlerin bekleyen sonuçları Trendyol'dan sorulur.
            try { await TyBekleyenleriCozAsync(ct, !sadeceKontrol).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { TyLog("[TY] Önceki bekleyen sonuçlar sorgulanamadı: " + ex.Message); }

            JArray magazalar;
            // If the store list cannot be fetched, the pass ends with only a log line: no store is
            // synced, cleaned or summarised, although the pending-result step above has already
            // run.
            try { magazalar = await FetchMagazalarAsync(TyMagazaListesiUrl, GlobalSettings.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                TyLog("[TY] Mağaza listesi alınamadı: " + ex.Message);
                return;
            }

            if (magazalar == null || magazalar.Count == 0)
            {
                TyLog("[TY] Aboneliği bitmemiş Trendyol mağazası bulunamadı.");
                return;
            }

            // Keys of local stores that have a Trendyol supplier; when this is null, both the
            // stale-record cleanup and the per-store supplier check below are skipped.
            var yerelMagazalar = TedarikcisiOlanMagazalar("Trendyol");
            if (yerelMagazalar != null)
            {
                // Collects keys that are both returned by the API and have a local supplier; every
                // other store's records are removed. Example: the API returns A and B but only A
                // has a supplier, so api is [A] and B's old rows are deleted.
                var api = new List<string>();
                foreach (var magaza in magazalar)
                {
                    var ad = magaza["magaza_adi"]?.ToString();
                    var id = magaza["magaza_id"]?.ToString();
                    var magazaAnahtari = FormatMagazaForDb(ad, id);
                    if (yerelMagazalar.Contains(magazaAnahtari)) api.Add(magazaAnahtari);
                }

                try
                {
                    // The return value is the number of deleted rows and istemciKayitlari is the
                    // number of stores they belonged to; the log line appears only when something
                    // was deleted.
                    var temizlenen = Services.TrendyolEsitlemeDb.BaskaMagazalariTemizle(api, out int istemciKayitlari);
                    if (temizlenen > 0)
                        TyLog("[TY] Aboneliği bitmiş ya da tedarikçisi olmayan " + istemciKayitlari
                            + " mağazanın " + temizlenen + " eski kaydı ürün listesi veritabanından silindi.");
                }
                catch (Exception ex)
                {
                    TyLog("[TY] Eski mağaza kayıtları temizlenemedi: " + ex.Message);
                }
            }

            // sira is the 1-based position used in logs and progress text; the two totals are
            // summed from each store's returned tuple.
            int sira = 0, toplamGonderilen = 0, toplamFarkli = 0;

            foreach (var magaza in magazalar)
            {
                // Cancellation is checked before each store starts, so stores not yet reached are
                // left untouched.
                if (ct.IsCancellationRequested) break;

                sira++;
                var magazaAdi = magaza["magaza_adi"]?.ToString();
                var sellerId = magaza["magaza_id"]?.ToString();
                var apiKey = magaza["api_key"]?.ToString();
                var apiSecret = magaza["api_secret_key"]?.ToString();

                TyLog("");
                TyLog("--- [TY] (" + sira + "/" + magazalar.Count + ") " + magazaAdi + " ---");
                // Progress text shown while the pass runs, for example "2. mağaza / 5 — name",
                // with a check-only suffix when nothing is sent.
                _tyIlerleme = $"{sira}. mağaza / {magazalar.Count} — {magazaAdi}" + (sadeceKontrol ? " (sadece kontrol)" : "");

                // A store missing its seller id, key or secret is skipped without opening a run
                // record.
                if (string.IsNullOrWhiteSpace(sellerId) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
                {
                    TyLog("[TY][" + magazaAdi + "] API bilgileri eksik; mağaza atlandı.");
                    continue;
                }

                // Uses the same key format as the cleanup list above, so a store whose records
                // were just cleaned is also never synced.
                if (yerelMagazalar != null
                    && !yerelMagazalar.Contains(FormatMagazaForDb(magazaAdi, sellerId)))
                {
                    TyLog("[TY][" + magazaAdi + "] Bu mağazaya bağlı tedarikçi yok; ürün listesi indirilmedi, mağaza atlandı.");
                    continue;
                }

                try
                {
                    // Item1 is the number of rows found different and Item2 the number of items
                    // sent to Trendyol for this store.
                    var sonuc = await TyMagazayiEsitleYalinAsync(
                        calistirma, magazaAdi, sellerId, apiKey, apiSecret, sadeceKontrol, ct, null).ConfigureAwait(false);
                    toplamFarkli += sonuc.Item1;
                    toplamGonderilen += sonuc.Item2;
                }
                catch (OperationCanceledException)
                {
                    break; // gönderilmiş partilerin sonucu bir sonraki çalıştırmanın başında (TyBekleyenleriCozAsync) sorulacak
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop continues, so one store's error
                    // does not stop the others.
                    TyLog("[TY][HATA] " + magazaAdi + ": " + ex.Message + " — sıradaki mağazaya geçiliyor.");
                }
            }

            // After cancellation the method returns here, so result collection, the summary,
            // old-record cleanup and compaction are all skipped.
            if (ct.IsCancellationRequested)
            {
                TyLog("[TY] Durduruldu. Gönderilmiş partilerin sonucu bir sonraki çalıştırmanın başında sorulacak.");
                return;
            }

            // [TY] Bütün mağazaların gönderimi bitince Trendyol'un sonuçları tüm partiler için bir seferde toplanır.
            if (!sadeceKontrol && toplamGonderilen > 0)
            {
                // Results are gathered once for all stores after every send has finished; this is
                // skipped in check-only mode and when nothing was sent.
                TyLog("");
                _tyIlerleme = "tüm mağazalar gönderildi; Trendyol'un sonuçları toplanıyor";
                TyLog("[TY] Tüm mağazaların gönderimi bitti (" + toplamGonderilen
                    + " ürün iletildi). Trendyol'un sonuçları toplanıyor...");
                await TyBekleyenleriOtomatikCozAsync(ct).ConfigureAwait(false);
            }

            Dictionary<string, int> sayilar;
            // A failing count query falls back to an empty dictionary, so the summary is still
            // printed without per-status lines.
            try { sayilar = Services.TrendyolEsitlemeDb.DurumSayilari(calistirma); }
            catch { sayilar = new Dictionary<string, int>(); }

            TyLog("");
            TyLog("=== [TY] TAM STOK + FİYAT GÜNCELLEME BİTTİ"
                + (sadeceKontrol ? " (SADECE KONTROL)" : "") + " ===");
            TyLog("   Farklı bulunan ürün: " + toplamFarkli);
            if (!sadeceKontrol) TyLog("   Trendyol'a iletilen: " + toplamGonderilen);
            // Status counts are listed from largest to smallest.
            foreach (var d in sayilar.OrderByDescending(x => x.Value))
                TyLog("   " + d.Key + ": " + d.Value);
            TyLog("   Ayrıntı: Trendyol menüsü > Envanter (Trendyol ile karşılaştır) > \"Güncelleme Sonuçları\" düğmesi");

            // Cleanup failures are ignored so the pass still reaches the compaction step.
            try { Services.TrendyolEsitlemeDb.EskiKayitlariTemizle(); } catch { }

            // [TY] Gerekirse veritabanı işlem sonunda sıkıştırılır.
            if (!ct.IsCancellationRequested)
            {
                // GerekirseSikistir returns a message to log, or null when there is nothing to
                // report.
                var sonuc = Services.TrendyolEsitlemeDb.GerekirseSikistir();
                if (sonuc != null) TyLog("[TY] " + sonuc);
            }
        }

        /// <summary>
        /// [TY] Tek mağazayı eşitle: Trendyol'daki stok ve fiyatlar bizim hedeflerimizle karşılaştırılır,
        /// farklı bulunanlar partiler halinde gönderilir. tekTedarikci: yalnız o tedarikçinin ürünleri.
        /// Dönüş: (farklı bulunan ürün, iletilen ürün).
        /// </summary>
        private async System.Threading.Tasks.Task<Tuple<int, int>> TyMagazayiEsitleAsync(
            string calistirma, string magazaAdi, string sellerId, string apiKey, string apiSecret,
            bool sadeceKontrol, CancellationToken ct, string tekTedarikci = null)
        {
            // Builds the store key in the same format that the all-stores pass uses for its
            // supplier check and cleanup.
            string magaza = FormatMagazaForDb(magazaAdi, sellerId);
            string etiket = "[TY][" + magazaAdi + "]";
            // A blank tekTedarikci means all suppliers; otherwise only the trimmed name is
            // compared against targets.
            string tek = string.IsNullOrWhiteSpace(tekTedarikci) ? null : tekTedarikci.Trim();
            // Opens the run record. Each return below and both catch blocks close it with
            // KosuBitir and a status: ATLANDI, TAMAMLANDI, DURDURULDU or HATA.
            long kosuId = Services.TrendyolEsitlemeDb.KosuBaslat(calistirma, magaza, sadeceKontrol);

            // Result rows collected through the decision callback; they are written in one batch,
            // and the catch blocks also flush whatever is still buffered.
            var kayitlar = new List<Services.TrendyolEsitlemeDb.SonucSatiri>();
            var say = new Services.TrendyolEsitlemeDb.KosuSayaclari();
            try
            {
                // The HTTP client lives only for this store. yanIs is linked to ct, so a user stop
                // reaches the side tasks, yet yanIs can also be cancelled alone to stop just those
                // tasks.
                using (var http = TyHttpIstemcisi(sellerId, apiKey, apiSecret))
                using (var yanIs = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // [TY] Trendyol'daki stok/fiyatlar okunurken özel durumlar ve bizim hedef haritamız paralel hazırlanır.
                    var ozelGorevi = TyOzelDurumlariOkuAsync(http, sellerId, magaza, etiket, yanIs.Token);
                    // Task.Run builds the target map on the thread pool while the inventory is
                    // being read.
                    var hedefGorevi = System.Threading.Tasks.Task.Run(() => TyMagazaHedefHaritasiAsync(magazaAdi, sellerId, etiket, yanIs.Token));

                    TyLog(etiket + " Trendyol'daki stok ve fiyatlar okunuyor...");
                    TyEnvanterOkumasi env;
                    try
                    {
                        // The inventory read is tied to ct itself, not to yanIs, so cancelling the
                        // side tasks never stops it.
                        env = await TyEnvanterOkuAsync(http, sellerId, null, etiket, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // İptal/hata: yarım kalan paralel çekimler durdurulur.
                        yanIs.Cancel();
                        // Side tasks are cancelled and awaited before rethrowing, so none is still
                        // running when the using blocks dispose the client and token source.
                        await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                        throw;
                    }

                    // An authorisation failure closes the run as ATLANDI with the error text and
                    // reports (0, 0), so the store adds nothing to the totals.
                    if (env.YetkiHatasi)
                    {
                        yanIs.Cancel();
                        await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                        // Trendyol'a erişilemiyor (abonelik bitmiş / API bilgileri değişmiş): mağaza atlanır.
                        TyLog(etiket + " API bilgileri geçersiz ya da yetki yok (" + env.Hata + "); mağaza atlandı.");
                        Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "ATLANDI", say, "yetki: " + env.Hata);
                        return Tuple.Create(0, 0);
                    }

                    // An empty inventory is also ATLANDI; the note is the read error, or "ürün
                    // yok" when there is none.
                    if (env.Satirlar.Count == 0)
                    {
                        yanIs.Cancel();
                        await TyGorevleriBekleAsync(ozelGorevi, hedefGorevi).ConfigureAwait(false);
                        TyLog(etiket + " Trendyol'dan ürün okunamadı" + (string.IsNullOrEmpty(env.Hata) ? "" : " (" + env.Hata + ")") + "; mağaza atlandı.");
                        Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "ATLANDI", say, env.Hata ?? "ürün yok");
                        return Tuple.Create(0, 0);
                    }

                    // An incomplete read still continues; only the rows actually read are
                    // compared, and the completion note later records it.
                    if (env.Eksik)
                    {
                        TyLog(etiket + " UYARI: liste eksik okundu ("
                            + env.OkunanIcerik + " / " + env.ToplamIcerik
                            + (string.IsNullOrEmpty(env.Hata) ? "" : ", " + env.Hata)
                            + "). Yalnız okunan ürünler karşılaştırılacak; okunamayanlara dokunulmayacak.");
                    }

                    // Counts every row read, before any decision is made.
                    say.OkunanUrun = env.Satirlar.Count;

                    Dictionary<string, string> ozelDurum;
                    // If reading the special statuses fails, the target task is cancelled and
                    // awaited before the error propagates to the run-level catch blocks.
                    try { ozelDurum = await ozelGorevi.ConfigureAwait(false); }
                    catch { yanIs.Cancel(); await TyGorevleriBekleAsync(hedefGorevi).ConfigureAwait(false); throw; }
                    // Special statuses are applied to the rows before the rows are saved and
                    // before decisions are made on them.
                    TyOzelDurumlariniUygula(ozelDurum, env.Satirlar);
                    string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    try
                    {
                        // A storage failure is only logged; the comparison works from the
                        // in-memory rows.
                        Services.TrendyolEsitlemeDb.EnvanterYaz(magaza, env.Satirlar, simdi);
                        // [TY] Eksik okumada o anki tam snapshot elimizde olmadığı için eski kayıt tablosu
                        // silinmez (aksi halde okunamayan ürünlerin geçmiş kayıtları yanlışlıkla kaybolurdu).
                        if (!env.Eksik)
                            Services.TrendyolEsitlemeDb.EskiEnvanteriTemizle(magaza, simdi);
                    }
                    catch (Exception ex)
                    {
                        TyLog(etiket + " Envanter kaydedilemedi (karşılaştırma sürüyor): " + ex.Message);
                    }

                    // [TY][PERF] Envanter okuma devam ederken arka planda oluşturulan bizim hedef haritamız
                    // beklenir, sonra eşleştirme başlar.
                    TyLog(etiket + " " + env.Satirlar.Count + " ürün okundu (kilitli/arşiv/kara liste: " + ozelDurum.Count + "). Bizim stok ve fiyatlar hazırlanıyor...");
                    // Waits for the target map that has been building since the start of the read.
                    var hedefler = await hedefGorevi.ConfigureAwait(false);
                    // With no targets the run counts as TAMAMLANDI, not skipped; nothing is
                    // compared or sent.
                    if (hedefler.Harita.Count == 0)
                    {
                        TyLog(etiket + " Bu mağazaya bağlı tedarikçi ürünü bulunamadı; gönderim yapılmadı.");
                        Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", say, "bizde ürün yok");
                        return Tuple.Create(0, 0);
                    }

                    // [TY] Tek tedarikçi seçildiyse ve o tedarikçinin hesaplanan ürünü yoksa gönderim yapılmaz.
                    if (tek != null && !hedefler.Tumu.Any(t => TyAyniTedarikci(t.Tedarikci, tek)))
                    {
                        TyLog(etiket + " " + tek + " tedarikçisinin bu mağazada Trendyol için hesaplanan ürünü yok; gönderim yapılmadı.");
                        Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", say, "elle: " + tek + " — ürün yok");
                        return Tuple.Create(0, 0);
                    }

                    // Rows are decided one by one; records that need no sending, such as skipped
                    // locked listings, go straight into kayitlar through the callback.
                    var sonuc = TyKararVerEski(hedefler, env.Satirlar, tek, sadeceKontrol, kosuId, calistirma, magaza, say, o => kayitlar.Add(o), ct);
                    var gidecek = sonuc.Gidecek;
                    int anaKodFarkli = sonuc.AnaKodFarkli, baskaTedarikci = sonuc.BaskaTedarikci;

                    var anaKodOrnek = sonuc.AnaKodOrnek;
                    TyLog(etiket + " Bize bağlı " + say.Bagli + " ürün" + (tek != null ? " (" + tek + ")" : "")
                        + ": güncel " + say.Guncel + ", farklı " + say.Farkli + " (stoğu sıfırlanacak " + say.Sifirlanan + ")"
                        + (say.Kilitli > 0 ? ", arşivde (atlandı) " + say.Kilitli : "")
                        + ". Bizim olmayan " + say.BizdeYok + " ürüne dokunulmadı."
                        + (tek != null && baskaTedarikci > 0 ? " Başka tedarikçilere ait " + baskaTedarikci + " ürüne dokunulmadı." : ""));
                    // At most five examples are collected, so the log line stays short even when
                    // many variants differ.
                    if (anaKodFarkli > 0)
                        TyLog(etiket + " BİLGİ: " + anaKodFarkli + " varyant ilanının Trendyol'daki ana ürün kodu bizdekinden farklı (ilan başka üründen açılmış olabilir). Örnekler: " + String.Join("; ", anaKodOrnek));

                    // In check-only mode the planned items are recorded with the status "SADECE
                    // KONTROL" instead of being sent.
                    if (sadeceKontrol)
                    {
                        foreach (var g in gidecek)
                        {
                            g.Kayit.Durum = "SADECE KONTROL";
                            kayitlar.Add(g.Kayit);
                        }
                        Services.TrendyolEsitlemeDb.SonucYaz(kayitlar);
                        // Cleared after writing so that a later failure does not write the same
                        // rows a second time from the catch blocks.
                        kayitlar.Clear();
                        TyLog(etiket + " SADECE KONTROL: " + gidecek.Count + " ürün gönderilecekti — gönderilmedi.");
                    }
                    else
                    {
                        // [TY] Önce toplanan kayıtlar yazılır, sonra farklı bulunanlar partiler halinde gönderilir.
                        Services.TrendyolEsitlemeDb.SonucYaz(kayitlar);
                        // Cleared for the same reason: the catch blocks below flush kayitlar
                        // again.
                        kayitlar.Clear();
                        if (gidecek.Count == 0)
                        {
                            TyLog(etiket + " Her şey güncel; gönderim yapılmadı.");
                        }
                        else
                        {
                            // The sent count comes from the batch sender, not from the number of
                            // planned items.
                            say.Gonderilen = await TyPartileriGonderAsync(http, sellerId, gidecek, etiket, ct).ConfigureAwait(false);
                        }
                    }

                    // Joins only the non-null notes. With tek "X" and an incomplete read this
                    // gives "elle: X; liste eksik okundu"; with neither it is empty and stored as
                    // null.
                    string ozet = String.Join("; ", new[] { tek != null ? "elle: " + tek : null, env.Eksik ? "liste eksik okundu" : null }.Where(x => x != null));
                    // A stop that arrives while sending still closes the run as DURDURULDU, even
                    // though the method returns normally.
                    Services.TrendyolEsitlemeDb.KosuBitir(kosuId,
                        ct.IsCancellationRequested ? "DURDURULDU" : "TAMAMLANDI",
                        say, ozet.Length > 0 ? ozet : null);
                    return Tuple.Create(say.Farkli, say.Gonderilen);
                }
            }
            catch (OperationCanceledException)
            {
                // On a stop, buffered records are saved as far as possible, the run is closed, and
                // the exception is rethrown so the all-stores loop breaks.
                try { Services.TrendyolEsitlemeDb.SonucYaz(kayitlar); } catch { /* yoksay */ }
                Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "DURDURULDU", say, "kullanıcı durdurdu");
                throw;
            }
            catch (Exception ex)
            {
                // Any other error closes the run as HATA with its message and is rethrown, so the
                // caller logs it and moves on to the next store.
                try { Services.TrendyolEsitlemeDb.SonucYaz(kayitlar); } catch { /* yoksay */ }
                Services.TrendyolEsitlemeDb.KosuBitir(kosuId, "HATA", say, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// [TY] Trendyol envanteri × bizim hedef haritamız → her satır için karar verilir; fark bulunanlar
        /// gönderilecekler listesine eklenir.
        /// </summary>
        private static TyKararSonucu TyKararVerEski(TyHedefHaritasi hedefler, List<Services.TrendyolEsitlemeDb.EnvanterSatiri> satirlar,
            string tek, bool sadeceKontrol, long kosuId, string calistirma, string magaza,
            Services.TrendyolEsitlemeDb.KosuSayaclari say, Action<Services.TrendyolEsitlemeDb.SonucSatiri> kayitAlici, CancellationToken ct)
        {
            // Cancellation is checked before every row. The resulting OperationCanceledException
            // reaches the caller's catch block, which saves the records collected so far.
            var sonuc = new TyKararSonucu();
            foreach (var ty in satirlar)
            {
                ct.ThrowIfCancellationRequested();
                TyKararSatiriIsle(hedefler, ty, tek, sadeceKontrol, kosuId, calistirma, magaza, say, sonuc, kayitAlici);
            }
            return sonuc;
        }

        /// <summary>[TY] Tek envanter satırı için hedef eşleştirme ve karar (sayaçları günceller, gidecek kaydı toplar).</summary>
        private static void TyKararSatiriIsle(TyHedefHaritasi hedefler,
            Services.TrendyolEsitlemeDb.EnvanterSatiri ty, string tek, bool sadeceKontrol, long kosuId, string calistirma, string magaza,
            Services.TrendyolEsitlemeDb.KosuSayaclari say,
            TyKararSonucu sonuc, Action<Services.TrendyolEsitlemeDb.SonucSatiri> kayitAlici)
        {
            // TyHedefSec picks our target for this Trendyol row; null means no supplier of this
            // store produces the barcode.
            var h = TyHedefSec(hedefler, ty);
            if (h == null)
            {
                say.BizdeYok++;
                // Rows with no target are written only in check-only mode, so a normal run stores
                // no result row for listings that are not ours.
                if (sadeceKontrol)
                    kayitAlici(TyKayit(kosuId, calistirma, magaza, null, ty, "BİZDE YOK",
                        "Trendyol'da var, bu mağazanın tedarikçilerinden üretilen barkodlar arasında yok — dokunulmadı.", null));
                return;
            }

            // In single-supplier mode, rows belonging to other suppliers are counted in
            // BaskaTedarikci and leave Bagli and every later counter untouched.
            if (tek != null && !TyHedefTedarikciyeAit(hedefler, ty.Barkod, h, tek))
            {
                sonuc.BaskaTedarikci++;
                return;
            }

            // Renames the target's supplier so that the report shows the chosen supplier name.
            if (tek != null && !TyAyniTedarikci(h.Tedarikci, tek))
                h.Tedarikci = tek; // rapor için seçilen tedarikçi yazılır

            say.Bagli++;

            // Main-code differences are only counted for variants that have a Trendyol main id.
            // The comparison trims and ignores case, so " ab1 " and "AB1" match, and it never
            // changes the decision.
            if (h.Varyant && !String.IsNullOrEmpty(ty.ProductMainId))
            {
                if (!String.Equals((h.AnaKod ?? "").Trim(), ty.ProductMainId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    sonuc.AnaKodFarkli++;
                    if (sonuc.AnaKodOrnek.Count < 5)
                        sonuc.AnaKodOrnek.Add(ty.Barkod + " (Trendyol: " + ty.ProductMainId + ", bizde: " + h.AnaKod + ")");
                }
            }

            // Works out whether stock and price differ and which stock value would be sent.
            TyFarkHesapla(h, ty, out int gonderilecekStok, out bool stokFarkli, out bool fiyatFarkli);

            // Rows with no difference are counted as current and produce no result record.
            if (!stokFarkli && !fiyatFarkli)
            {
                say.Guncel++;
                return;
            }

            // Closed listings are checked only after a difference is found, so an unchanged closed
            // listing counts as current, not locked.
            if (TyGonderimeKapali(ty.TyDurum))
            {
                say.Kilitli++; // gönderime kapalı ilan: atlanır
                kayitAlici(TyKayit(kosuId, calistirma, magaza, h, ty, "Atlandı: " + TyDurumAdi(ty.TyDurum),
                    "Ürün Trendyol'da " + TyDurumAdi(ty.TyDurum).ToLower(new CultureInfo("tr-TR"))
                    + "; güncelleme gönderilmedi.", null));
                return;
            }

            // Sifirlanan is a subset of Farkli: rows whose stock differs and would be set to zero.
            say.Farkli++;
            if (stokFarkli && gonderilecekStok == 0) say.Sifirlanan++;

            // A stock reset takes precedence. Stock changing to 0 with a price difference is
            // labelled "STOK SIFIRLA"; stock 5 to 3 with a price difference is "STOK+FİYAT"; a
            // price difference alone is "FİYAT".
            string durum = stokFarkli && gonderilecekStok == 0 ? "STOK SIFIRLA"
                : stokFarkli && fiyatFarkli ? "STOK+FİYAT" : stokFarkli ? "STOK" : "FİYAT";

            // The payload carries the barcode plus only the fields that differ: quantity for
            // stock, and sale and list price together for price.
            var kalem = new JObject { ["barcode"] = ty.Barkod };
            if (stokFarkli) kalem["quantity"] = gonderilecekStok;
            if (fiyatFarkli)
            {
                kalem["salePrice"] = Y2(h.HedefFiyat.Value);
                kalem["listPrice"] = Y2(h.HedefListe.Value);
            }

            sonuc.Gidecek.Add(new TyGidecek { Kalem = kalem, Kayit = TyKayit(kosuId, calistirma, magaza, h, ty, null, h.SifirlamaSebebi, durum) });
        }

        // ---------------------------------------------------------------------
        // [TY] Geçici karşılaştırma dosyası: tüm Trendyol mağazaları ty_* tablolarını tek bir ortak
        // dosyada kullanır (her satırda magaza sütunu var).
        // ---------------------------------------------------------------------
        private static string TyKarsilastirmaBaglanti
        {
            get
            {
                // A single file beside the executable. WAL mode lets readers and a writer work at
                // once, BusyTimeout waits up to 120000 ms (two minutes) on locks, and
                // Synchronous=Off skips disk syncs for this temporary data.
                return "Data Source=" + Path.Combine(Application.StartupPath, "ty_karsilastirma.sqlite")
                    + ";Version=3;Journal Mode=WAL;BusyTimeout=120000;Synchronous=Off;";
            }
        }

        private static string TyAnahtar(string s)
        {
            // Case-insensitive key: "ab" and "AB" both become "AB", and null becomes an empty
            // string.
            return (s ?? "").ToUpperInvariant();
        }

        private static bool TyKarsilastirmaDosyasiniSil()
        {
            string yol = Path.Combine(Application.StartupPath, "ty_karsilastirma.sqlite");
            try
            {
                // WAL mode keeps "-wal" and "-shm" side files next to the main file, so all three
                // are removed. Any failure returns false, and files deleted before it stay
                // deleted.
                foreach (string sonek in new[] { "", "-wal", "-shm" })
                    if (File.Exists(yol + sonek)) File.Delete(yol + sonek);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reference count of active comparisons. Only the first user deletes any leftover file, so
        /// the file is never removed under a comparison that is already running; the delete result
        /// is ignored here.
        /// </summary>
        private static void TyKarsilastirmaBasla()
        {
            lock (_tyKarsilastirmaHazirlikKilidi)
            {
                if (_tyKarsilastirmaAktif == 0)
                    TyKarsilastirmaDosyasiniSil();
                _tyKarsilastirmaAktif++;
            }
        }

        /// <summary>
        /// Releases one reference. The count never goes below zero.
        /// </summary>
        private static void TyKarsilastirmaBirak(string magaza)
        {
            lock (_tyKarsilastirmaHazirlikKilidi)
            {
                if (_tyKarsilastirmaAktif > 0) _tyKarsilastirmaAktif--;
                // The whole file is deleted only when the last user leaves; if that succeeds,
                // per-store cleanup is unnecessary.
                if (_tyKarsilastirmaAktif == 0 && TyKarsilastirmaDosyasiniSil())
                    return;
            }
            // Runs outside the lock when other comparisons are still active or deletion failed, so
            // only this store's rows are removed.
            TyKarsilastirmaTemizle(magaza);
        }

        private static void TyKarsilastirmaDbHazirla()
        {
            // Shares the lock with Basla and Birak, so tables are never created while the file is
            // being deleted.
            lock (_tyKarsilastirmaHazirlikKilidi)
            {
                using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Every table carries the store column. ty_ilan is unique per store by
                        // both key and position; ty_hedef may hold several rows per key, read in
                        // position order through its index. Price columns are TEXT, the form that
                        // TyYalinDb writes and TyYalinOndalikOku reads.
                        cmd.CommandText =
                            "\n" +
                            "CREATE TABLE IF NOT EXISTS ty_ilan (\n" +
                            "    magaza          TEXT NOT NULL,\n" +
                            "    anahtar         TEXT NOT NULL,\n" +
                            "    sira            INTEGER NOT NULL,\n" +
                            "    barkod          TEXT NOT NULL,\n" +
                            "    content_id      TEXT,\n" +
                            "    product_main_id TEXT,\n" +
                            "    stock_code      TEXT,\n" +
                            "    satis           TEXT,\n" +
                            "    liste           TEXT,\n" +
                            "    stok            INTEGER,\n" +
                            "    ty_durum        TEXT,\n" +
                            "    PRIMARY KEY (magaza, anahtar)\n" +
                            ");\n" +
                            "CREATE UNIQUE INDEX IF NOT EXISTS ix_ty_ilan_sira ON ty_ilan (magaza, sira);\n" +
                            "CREATE TABLE IF NOT EXISTS ty_icerik (\n" +
                            "    magaza  TEXT NOT NULL,\n" +
                            "    anahtar TEXT NOT NULL,\n" +
                            "    PRIMARY KEY (magaza, anahtar)\n" +
                            ");\n" +
                            "CREATE TABLE IF NOT EXISTS ty_token (\n" +
                            "    magaza TEXT NOT NULL,\n" +
                            "    token  TEXT NOT NULL,\n" +
                            "    PRIMARY KEY (magaza, token)\n" +
                            ");\n" +
                            "CREATE TABLE IF NOT EXISTS ty_hedef (\n" +
                            "    magaza      TEXT NOT NULL,\n" +
                            "    sira        INTEGER NOT NULL,\n" +
                            "    anahtar     TEXT NOT NULL,\n" +
                            "    barkod      TEXT NOT NULL,\n" +
                            "    tedarikci   TEXT,\n" +
                            "    urun_kodu   TEXT,\n" +
                            "    hedef_stok  INTEGER NOT NULL,\n" +
                            "    hedef_fiyat TEXT,\n" +
                            "    hedef_liste TEXT,\n" +
                            "    sebep       TEXT,\n" +
                            "    ana_kod     TEXT,\n" +
                            "    varyant     INTEGER NOT NULL\n" +
                            ");\n" +
                            "CREATE INDEX IF NOT EXISTS ix_ty_hedef ON ty_hedef (magaza, anahtar, sira);\n" +
                            "CREATE TABLE IF NOT EXISTS ty_varyant (\n" +
                            "    magaza    TEXT NOT NULL,\n" +
                            "    vsira     INTEGER NOT NULL,\n" +
                            "    urun_kodu TEXT NOT NULL,\n" +
                            "    barkod    TEXT NOT NULL,\n" +
                            "    stok      INTEGER NOT NULL,\n" +
                            "    fiyat     TEXT NOT NULL\n" +
                            ");\n" +
                            "CREATE INDEX IF NOT EXISTS ix_ty_varyant ON ty_varyant (magaza, urun_kodu, vsira);\n" +
                            "CREATE TABLE IF NOT EXISTS ty_yenikod (\n" +
                            "    magaza TEXT NOT NULL,\n" +
                            "    kod    TEXT NOT NULL,\n" +
                            "    yeni   TEXT,\n" +
                            "    PRIMARY KEY (magaza, kod)\n" +
                            ");";
                        // The whole script runs in one call; IF NOT EXISTS lets repeated
                        // preparation leave existing tables and data as they are.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private static void TyKarsilastirmaTemizle(string magaza)
        {
            using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // One parameter serves every table; the table names come from the fixed list,
                    // not from input.
                    cmd.Parameters.AddWithValue("@m", magaza);
                    foreach (string tablo in new[] { "ty_ilan", "ty_icerik", "ty_token", "ty_hedef", "ty_varyant", "ty_yenikod" })
                    {
                        cmd.CommandText = "DELETE FROM " + tablo + " WHERE magaza = @m;";
                        cmd.ExecuteNonQuery();
                    }
                    // A single transaction removes the store's rows from all six tables together
                    // or not at all.
                    tx.Commit();
                }

                // The WAL truncation is skipped while any other store's entry has CurrentCount 0,
                // so a comparison that is in progress is not made to wait on the checkpoint.
                if (_tyKarsilastirmaKilitleri.Any(kv => !String.Equals(kv.Key, magaza, StringComparison.Ordinal) && kv.Value.CurrentCount == 0))
                    return;

                try
                {
                    // TRUNCATE copies the WAL into the main file and shrinks the log; the store's
                    // rows have already been committed above.
                    using (var cmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", conn))
                        cmd.ExecuteNonQuery();
                }
                catch { /* mağaza silinebildi, checkpoint başarısız sayılmaz */ }
            }
        }

        /// <summary>Görev henüz bitmemişse true döner.</summary>
        private static bool TyGorevSurer(Task g)
        {
            // A null task counts as not running, so callers can pass tasks that were never
            // started.
            return g != null && !g.IsCompleted;
        }

        /// <summary>
        /// Ondalık değerler veritabanında değişmez kültürde metin olarak, boş değer NULL olarak tutulur.
        /// </summary>
        private static object TyYalinDb(decimal? d)
        {
            // 12.5m is stored as "12.5" under any current culture (under tr-TR it would otherwise
            // be "12,5"); null becomes DBNull.
            return d.HasValue ? (object)d.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value;
        }

        private static string TyYalinMetin(SQLiteDataReader r, int i)
        {
            // DBNull becomes null; any other stored value is converted to invariant text.
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static decimal? TyYalinOndalikOku(SQLiteDataReader r, int i)
        {
            // Reverses TyYalinDb: "12.5" parses to 12.5m under any culture, NumberStyles.Number
            // also accepts a sign and thousands separators, and DBNull gives null.
            return r.IsDBNull(i)
                ? (decimal?)null
                : Decimal.Parse(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
}
