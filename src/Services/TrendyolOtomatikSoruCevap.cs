/*
 * Fetches Trendyol questions that are waiting for an answer, for every store covered by a
 * mobile-bridge key, and saves them locally. It then re-checks saved questions against the
 * marketplace, reports closed ones to the central bridge, and forwards new, backlog and
 * older-than-seven-day questions to the store owner, optionally with an AI-generated draft.
 * TurCalistirAsync is the public entry point: it throttles rounds to one per ten minutes and uses
 * a one-slot semaphore so rounds never overlap. TurAsync then runs a fixed sequence: keys, stores,
 * per-store fetch, verification, closure reporting, and sending within per-round budgets. Static
 * state carried between rounds holds per-question retry traces keyed "store|question" (cached
 * draft, failed-write count, generation-failed flag), draft check flags keyed by draft text, and a
 * last-message map so repeated outcomes are logged once. OtoOnayEngeli and ModerasyonSorunu are
 * public gates that decide whether a draft may be auto-approved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Trendyol mağazalarının cevap bekleyen sorularını çekip mobil köprü üzerinden mağaza sahibine
    /// ileten otomatik akış: soru çekme, taslak üretme (web/ürün/görsel araştırması dahil), merkeze
    /// gönderim, gönderim damgaları ve kapanış bildirimi.
    /// </summary>
    public static class TrendyolOtomatikSoruCevap
    {
        /// <summary>
        /// SorulariGetirAsync appends the seller id and the "/questions/filter" query string to
        /// this base.
        /// </summary>
        private const string QnaKok = "https://apigw.trendyol.com/integration/qna/sellers/";

        // Sayfa başına istenen soru sayısı; daha büyük değerler uç noktada reddedilebiliyor.
        private const int SayfaBoyutu = 50;
        // Tek tur bu pencereyi (gün) tarar.
        private const int GunAraligi = 7;
        /// <summary>
        /// Per-round cap shared by all stores and by every sending pass: new, backlog and
        /// compatibility. It counts attempted questions, so failed sends and questions found closed
        /// also use up the budget.
        /// </summary>
        private const int TurBasinaEnFazlaSoru = 5;
        /// <summary>
        /// A question is given up after this many rounds in which the center answered but did not
        /// write it. The count lives in TekrarIzi.Yazilamadi, so it exists only in memory for the
        /// life of the process.
        /// </summary>
        private const int EnFazlaYazmaDenemesi = 3;
        // 7 günden eski soruların bir turda gönderilebilecek toplamı ve tek partinin boyutu.
        private const int EskiTurButcesi = 60;
        /// <summary>
        /// Each store's batch is limited to Math.Min(EskiPartiBoyutu, remaining budget). With the
        /// 60 budget, the first two stores with candidates can take up to 30 each, and any later
        /// store gets nothing that round.
        /// </summary>
        private const int EskiPartiBoyutu = 30;
        /// <summary>
        /// Measured by the stopwatch started in EskiPartiGonderAsync. Once 20 seconds have passed,
        /// the remaining candidates in that batch are built with no product lookup.
        /// </summary>
        private static readonly TimeSpan UrunZenginlestirmeSuresi = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Keyed by TekrarAnahtari ("storeId|questionId") and compared case-insensitively. Every
        /// access goes through the helper methods below under _tekrarKilidi. Entries are removed
        /// after a send, a close or a give-up, and during IzAl when they are older than eight days.
        /// </summary>
        private static readonly Dictionary<string, TekrarIzi> _tekrarIzleri = new Dictionary<string, TekrarIzi>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _tekrarIzleri and every TekrarIzi in it; IzAl relies on its caller already
        /// holding this lock.
        /// </summary>
        private static readonly object _tekrarKilidi = new object();
        /// <summary>
        /// Per-question memory that survives between rounds, so a retry can reuse earlier work and
        /// count repeated write failures.
        /// </summary>
        private sealed class TekrarIzi
        {
            /// <summary>
            /// Last non-blank draft generated for the question. It is reused on the next attempt so
            /// the same question is not generated twice.
            /// </summary>
            public string Taslak;
            /// <summary>
            /// Number of times the center replied without writing this question; compared with
            /// EnFazlaYazmaDenemesi.
            /// </summary>
            public int Yazilamadi;
            // True ise bu soru için cevap üretimi başarısız sonuçlandı — sonraki turlarda
            // üretim yeniden denenmez (token harcamamak için).
            public bool UretimBasarisiz;
            /// <summary>
            /// Set only when the trace is created, so IzAl's eight-day cleanup measures age from
            /// the first failure or draft, not from the latest one.
            /// </summary>
            public DateTime Olusturuldu;
        }
        /// <summary>
        /// One client is shared by every fetch. When its 90-second timeout expires it throws
        /// OperationCanceledException while ct is not cancelled, and the catch blocks in this class
        /// tell the two apart with ct.IsCancellationRequested.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        // Tek tur kuralı: zamanlayıcı ve elle tetik aynı anda tur yürütmez.
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        /// <summary>Akışın günlük satırlarını alan dinleyici.</summary>
        public static Action<string> Gunluk;

        /// <summary>
        /// Denetim kapısı: false ise yeni soru iletilmez; kapsamdaki mağazaların kapanan soruları
        /// izlenmeye devam eder.
        /// </summary>
        public static bool Acik = true;

        // Tur en az bu aralıkla çekilir.
        private static DateTime _sonCekim = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between round starts. It is also the window passed to
        /// SoruSiniflari.TurZamaniYaz and the interval shown in the first-round message.
        /// </summary>
        private static readonly TimeSpan CekimAralik = TimeSpan.FromMinutes(10);
        /// <summary>Test/elle müdahale için bekleme penceresini sıfırlar.</summary>
        public static void AraligiSifirla() { _sonCekim = DateTime.MinValue; }

        // Aynı sonucun her turda yeniden yazılmaması: son durum satırı bu.
        private static readonly Dictionary<string, string> _sonUyari = new Dictionary<string, string>(
            StringComparer.Ordinal);

        // Canlı durum satırı; her turun bitiş noktasında nihai sonuçla damgalanır.
        public static string Durum = "henüz tur çalışmadı";
        /// <summary>
        /// Summary built by TurAsync and copied into Durum in TurCalistirAsync's finally block.
        /// While a round runs, Durum shows live progress. If a round returns before assigning this
        /// field, the previous summary is shown again.
        /// </summary>
        private static string _sonOzet = "henüz tur çalışmadı";

        /// <summary>
        /// Set by whichever startup message is written first (no keys, or the store distribution),
        /// so only one of them appears per process.
        /// </summary>
        private static bool _ilkTurYazildi;
        /// <summary>Sessiz gönderimin son bilinen durumu (değişince bir kez günlüğe yazılır).</summary>
        private static bool? _sonSessizAcik;

        // Üretilen taslakların kontrol işaretleri; otomatik onay kararında kullanılır.
        private static readonly Dictionary<string, TaslakIsareti> _taslakIsaretleri = new Dictionary<string, TaslakIsareti>(
            StringComparer.Ordinal);
        /// <summary>
        /// Records the insertion order of keys in _taslakIsaretleri so the oldest can be evicted
        /// past the limit. Both collections are only touched under lock(_taslakIsaretleri).
        /// </summary>
        private static readonly Queue<string> _taslakSirasi = new Queue<string>();
        private const int TaslakIsaretiSiniri = 500;

        /// <summary>
        /// Adds the "[OTO-SORU]" prefix and passes the line to Gunluk. With no listener nothing
        /// happens, and exceptions thrown by the listener are swallowed so logging cannot abort a
        /// round.
        /// </summary>
        private static void Yaz(string m)
        {
            try { Gunluk?.Invoke("[OTO-SORU] " + m); } catch {}
        }

        // Aynı sonuç bir kez yazılır; sonuç değişirse yine bir kez.
        private static void BirKezYaz(string anahtar, string mesaj)
        {
            // A null message clears the key, so the next failure is logged again even if its text
            // matches the earlier one. Example: a store fails with "HTTP 500" in two rounds and is
            // logged once; it then succeeds, which clears the key; if it fails again it is logged
            // again.
            lock (_sonUyari)
            {
                _sonUyari.TryGetValue(anahtar, out string onceki);
                if (mesaj == null) { _sonUyari.Remove(anahtar); return; }
                if (mesaj == onceki) return;
                _sonUyari[anahtar] = mesaj;
            }
            // Called outside the lock so the listener never runs while _sonUyari is held.
            Yaz(mesaj);
        }

        /// <summary>
        /// Tek tur: kapsamdaki mağazaların sorularını çek → merkeze aktar → kapanan soruları düşür.
        /// </summary>
        public static async Task TurCalistirAsync(CancellationToken ct = default)
        {
            // With no token the call returns before the throttle stamp, so a round can start as
            // soon as a token appears.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token)) return; // tarayıcı oturumu yok

            // The throttle is checked before the semaphore. Any call within ten minutes of the
            // last round start returns at once; AraligiSifirla clears the stamp to allow an
            // immediate round.
            if (DateTime.Now - _sonCekim < CekimAralik) return;

            // Aynı anda iki tur olmaz (zamanlayıcı + elle tetik).
            if (!await _kilit.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                // The stamp is written before the round runs, so a round that fails still counts
                // toward the ten-minute gap.
                _sonCekim = DateTime.Now;
                // The gate is read once here. Changing Acik during a round has no effect until the
                // next round.
                await TurAsync(Acik, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation through the token ends quietly. Every other exception, including an
                // HTTP timeout, is logged below.
                return;
            }
            catch (Exception ex)
            {
                Yaz("Tur tamamlanamadı: " + (ex is OperationCanceledException ? "bir ağ çağrısı zaman aşımına uğradı" : ex.Message));
            }
            finally
            {
                // Runs on every path, including cancellation and errors, so the summary is
                // published and the slot is released.
                Durum = _sonOzet;
                _kilit.Release();
            }
        }
        /// <summary>
        /// Carries out one round in order: read keys, read stores, fetch each store, verify, report
        /// closures, then send new, older and backlog questions. ucretliAcik decides whether
        /// anything is forwarded at all. A failure to read the key list or the store list skips the
        /// rest of the round.
        /// </summary>
        private static async Task TurAsync(bool ucretliAcik, CancellationToken ct)
        {
            // Turun damgası: saniyeye yuvarlanmış başlangıç zamanı.
            DateTime tur = DateTime.Now; tur = tur.AddTicks(-(tur.Ticks % TimeSpan.TicksPerSecond));
            string turBaslangici = tur.ToString("yyyy-MM-dd HH:mm:ss");
            Durum = "Anahtarlar okunuyor";

            List<MobilKopruServisi.Anahtar> anahtarlar;
            MobilKopruServisi.AnahtarListesi anahtarlarCevap;
            try
            {
                // A null response gives an empty key list, which leads to the "no store has a key"
                // path below.
                anahtarlarCevap = await MobilKopruServisi.AnahtarListesiGetirAsync(ct).ConfigureAwait(false);
                anahtarlar = anahtarlarCevap?.Anahtarlar ?? new List<MobilKopruServisi.Anahtar>();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Real cancellation propagates to TurCalistirAsync. Any other failure, including a
                // bridge timeout, is logged and skips this round.
                throw;
            }
            catch (Exception ex)
            {
                Yaz("Anahtar listesi alınamadı, tur atlandı: " + (ex is OperationCanceledException ? "merkez zamanında yanıt vermedi (zaman aşımı)" : ex.Message));
                return;
            }

            // Silent sending needs both the gate and the bridge reporting support. It selects
            // silent older batches plus backlog below; otherwise the compatibility branch runs.
            bool sessizAcik = ucretliAcik && MobilKopruServisi.SessizGonderimAcik(anahtarlarCevap);
            // True when an active key is either membership-scoped ("uyelik") or names a store id
            // with no marketplace or with "trendyol". This only decides whether to go on;
            // per-store scope is checked later with KapsamdaMi.
            bool anahtarVar = anahtarlar.Any(a => a != null && a.Aktif
                && (string.Equals((a.Kapsam ?? "").Trim(), "uyelik", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(a.MagazaId)
                        && (string.IsNullOrWhiteSpace(a.Pazaryeri) || a.Pazaryeri.Trim().Equals("trendyol", StringComparison.OrdinalIgnoreCase)))));
            if (!anahtarVar)
            {
                // The hint is written only if no startup message has been written yet. The summary
                // is updated on every such round.
                if (!_ilkTurYazildi) { _ilkTurYazildi = true; Yaz("Otomatik akış açık ama hiçbir mağazanın mobil anahtarı yok. Mağaza Ayarları ekranından anahtar üretin."); }
                _sonOzet = "anahtarı olan mağaza yok"; return;
            }
            Durum = "Mağazalar okunuyor";
            List<TrendyolMagazaItem> magazalar;
            try
            {
                // The store list, including each store's API credentials, is read again every
                // round with the global token.
                TrendyolSiparisCek istemci = new TrendyolSiparisCek();
                magazalar = await istemci.MagazalariGetirAsync(GlobalSettings.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure here is logged and ends the round before any store is fetched.
                Yaz("Mağaza listesi alınamadı, tur atlandı: " + ex.Message);
                return;
            }

            var kapsamdakiler = new List<TrendyolMagazaItem>(); // anahtarı olanlar
            var hedefler = new List<TrendyolMagazaItem>();       // + otomatik onaya gönderim açık (iletim adayı)
            foreach (TrendyolMagazaItem m in magazalar ?? new List<TrendyolMagazaItem>())
            {
                if (m == null || string.IsNullOrWhiteSpace(m.SellerId)) continue;
                if (!MobilKopruServisi.KapsamdaMi(anahtarlar, "trendyol", m.SellerId.Trim())) continue;
                // Every store in key scope is fetched and monitored. Only stores with the
                // owner-approval setting on, and only while the gate is open, are added to
                // hedefler as send candidates; with the gate closed hedefler stays empty and only
                // fetch, verification and closure reporting run.
                kapsamdakiler.Add(m);
                // Kapalı mağazanın soruları çekilir ve izlenir, yalnız iletilmez.
                if (ucretliAcik && TrendyolSorularDb.AyarOku(m.SellerId).OtomatikOnayaGonder)
                    hedefler.Add(m);
            }

            // Reused to receive the count returned by each awaited step.
            int v;
            if (!_ilkTurYazildi)
            {
                _ilkTurYazildi = true;
                // The wording depends on the gate. With it off, the count is of monitored stores;
                // with it on, the count is of send candidates.
                string dagilim = !ucretliAcik
                    ? "Otomatik soru-cevap kapalı: yeni soru iletilmiyor; yalnız kapanan sorular " + kapsamdakiler.Count.ToString() + " mağazada izleniyor."
                    : "Otomatik akış açık — kapsamdaki mağaza: " + hedefler.Count.ToString()
                      + " (anahtarı olan ve mobil onayı açık olanlar). Sorular " + CekimAralik.TotalMinutes.ToString() + " dakikada bir kontrol ediliyor.";
                Yaz(dagilim);
            }
            // With no store in scope the round ends here, before the round time is recorded.
            if (kapsamdakiler.Count == 0) { _sonOzet = "kapsamda mağaza yok (anahtarı olan Trendyol mağazası yok)"; return; }
            // Records this round's start and the expected next round, tur plus ten minutes.
            SoruSiniflari.TurZamaniYaz(true, tur, tur + CekimAralik);
            int okunan = 0;
            // Tam (hatasız) çekilmiş mağazalar: doğrulama ve iletim yalnız bunlar üzerinde yapılır.
            HashSet<string> tamMagazalar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Trimmed seller ids of the send candidates, for the per-store check in the fetch
            // loop.
            HashSet<string> hedefNumaralari = new HashSet<string>(hedefler.Select(h => h.SellerId.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (TrendyolMagazaItem m in kapsamdakiler)
            {
                if (ct.IsCancellationRequested) return;
                // Gönderilecek işi ya da izlenecek sorusu olmayan mağaza sorgulanmaz.
                if (hedefNumaralari.Contains(m.SellerId.Trim()) || TrendyolSorularDb.IzlenecekSoruVar(m.SellerId))
                {
                    // A store is fetched only if it is a send candidate or the database still has
                    // questions to watch for it; otherwise no request is made for it.
                    Durum = m.MagazaAdi + ": sorular çekiliyor";
                    // SorulariGetirAsync reports failure through Hata rather than throwing; only
                    // real cancellation escapes it.
                    var cekim = await SorulariGetirAsync(m, ct).ConfigureAwait(false);
                    bool aktarildi = true;
                    string aktarimHatasi = null;
                    // Rows are saved even when the fetch ended early with an error, so pages read
                    // before the failure are kept. The store is then not counted as complete.
                    if (cekim.Satirlar.Count > 0)
                    {
                        try { TrendyolSorularDb.SorulariYaz(cekim.Satirlar); okunan += cekim.Satirlar.Count; }
                        catch (Exception dbEx)
                        {
                            aktarildi = false;
                            aktarimHatasi = "sorular kaydedilemedi — " + dbEx.Message;
                            Yaz(m.MagazaAdi + ": " + aktarimHatasi);
                        }
                    }
                    // A store is complete only if the fetch had no error and the save succeeded.
                    // The status message prefers the fetch error and falls back to the save error.
                    bool tam = cekim.Tam && aktarildi;
                    SoruSiniflari.MagazaDurumuYaz("trendyol", m.SellerId.Trim(), tam,
                        tam ? null : (string.IsNullOrWhiteSpace(cekim.Hata) ? aktarimHatasi : cekim.Hata), false);
                    // Fetch errors go through BirKezYaz; save errors were already logged every
                    // time above. A clean fetch clears the key and, if the save worked, adds the
                    // store to tamMagazalar, which gates verification and sending.
                    if (!string.IsNullOrWhiteSpace(cekim.Hata))
                    {
                        BirKezYaz("cekim|" + m.SellerId, m.MagazaAdi + ": " + cekim.Hata);
                    }
                    else
                    {
                        BirKezYaz("cekim|" + m.SellerId, null);
                        if (aktarildi) tamMagazalar.Add(m.SellerId.Trim());
                    }
                }
            }
            // Doğrulama turu: tam çekilmiş mağazaların açık sorularının pazaryeri durumu tek tek okunur.
            v = await DogrulamaTuruAsync(kapsamdakiler, tamMagazalar, turBaslangici, ct).ConfigureAwait(false);
            // Questions that the marketplace no longer lists as waiting, found by the per-question
            // verification pass.
            int kapanan = v;
            // Kapanan sorular merkeze bildirilir, mağaza sahibinin listesinden düşürülür.
            v = await KapanislariBildirAsync(kapsamdakiler, ct).ConfigureAwait(false);
            // Count of closures the center confirmed, which are dropped from the owner's list.
            int dusurulen = v;

            // Contexts are built only for send candidates whose fetch was complete. Settings are
            // read again here, and each context collects the counters used in the summary.
            List<MagazaBaglami> baglamlar = new List<MagazaBaglami>();
            foreach (TrendyolMagazaItem m in hedefler)
            {
                if (!tamMagazalar.Contains(m.SellerId.Trim())) continue; // hatalı çekilmiş mağaza bu turda iletilmez
                baglamlar.Add(new MagazaBaglami { Magaza = m, Ayar = TrendyolSorularDb.AyarOku(m.SellerId) });
            }
            if (ucretliAcik)
            {
                // The log fires on the first round with the gate open, because null differs from
                // either value, and again only when silent support changes.
                bool? aktarimSonAcik = _sonSessizAcik;
                if (aktarimSonAcik != sessizAcik)
                {
                    _sonSessizAcik = sessizAcik;
                    GelistiriciGunlugu.Yaz("[OTO-SORU] Trendyol: önceden gelmiş ve 7 günden eski sorular " + (sessizAcik
                        ? "bildirimsiz gönderiliyor (sunucu destekliyor)."
                        : "için UYUMLULUK KİPİ: işaretsiz önceden gelmiş sorular bildirimle gidiyor; göçle açılanlar ve 7 günden eskiler sunucu güncellenene dek bekliyor."));
                }
            }
            // Shared across all three passes below, so backlog can only use what new questions
            // left of the budget of five.
            int islenen = 0;

            // Stores are visited in list order, so earlier stores can use up the budget. Example:
            // store A has 4 new questions and store B has 3; A takes 4, B takes 1.
            foreach (var b in baglamlar)
            {
                if (ct.IsCancellationRequested) return;
                if (islenen >= TurBasinaEnFazlaSoru) break;
                // Anahtarı bulunamayan mağaza bu turda atlanır; kalan kotayla diğerinden devam.
                if (b.Anahtarsiz) continue;
                try
                {
                    int once = islenen;
                    // The remaining budget limits both the database query and the loop inside
                    // SiradakileriIsleAsync.
                    v = await SiradakileriIsleAsync(b, TrendyolSorularDb.GonderilecekYeniler(b.Magaza.SellerId, TurBasinaEnFazlaSoru - islenen, tur, DateTime.Now), "yeni", TurBasinaEnFazlaSoru - islenen, ct).ConfigureAwait(false);
                    islenen = once + v;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // A failure in one store is logged and the loop moves on to the next store
                    // with the same remaining budget.
                    Yaz(b.Magaza.MagazaAdi + ": yeni sorular işlenemedi — " + HataMetni(ex));
                }
            }

            if (sessizAcik)
            {
                // Eski soru bütçesi turda bir kez, tüm mağazalar arasında paylaşılır.
                int eskiButce = EskiTurButcesi;
                foreach (var b in baglamlar)
                {
                    if (ct.IsCancellationRequested) return;
                    // Stops when the budget is spent or when the bridge reports that silent
                    // sending was cut off.
                    if (eskiButce <= 0 || MobilKopruServisi.SessizKesildi) break;
                    if (b.Anahtarsiz) continue;
                    try
                    {
                        // Asks for at most the batch size or the remaining budget, whichever is
                        // smaller.
                        List<TrendyolSorularDb.IslenecekSoru> adaylar = TrendyolSorularDb.GonderilecekEskiler(b.Magaza.SellerId, Math.Min(EskiPartiBoyutu, eskiButce), tur, DateTime.Now);
                        if (adaylar.Count == 0) continue;
                        // The budget is reduced by the candidate count before sending, so
                        // candidates later skipped as ineligible or failed still count against the
                        // 60.
                        eskiButce -= adaylar.Count;
                        await EskiPartiGonderAsync(b, adaylar, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        Yaz(b.Magaza.MagazaAdi + ": eski sorular gönderilemedi — " + HataMetni(ex));
                    }
                }
                // Backlog questions go out with group "birikim", which makes them silent and never
                // auto-approved. The flag false is passed to GonderilecekBirikimler, unlike the
                // compatibility branch.
                foreach (var b in baglamlar)
                {
                    if (ct.IsCancellationRequested) return;
                    if (islenen >= TurBasinaEnFazlaSoru || MobilKopruServisi.SessizKesildi) break;
                    if (b.Anahtarsiz) continue;
                    try
                    {
                        int once = islenen;
                        // The new total is recomputed from the value before the call plus the
                        // count returned.
                        v = await SiradakileriIsleAsync(b, TrendyolSorularDb.GonderilecekBirikimler(b.Magaza.SellerId, TurBasinaEnFazlaSoru - islenen, tur, DateTime.Now, false), "birikim", TurBasinaEnFazlaSoru - islenen, ct).ConfigureAwait(false);
                        islenen = once + v;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Logged per store; the loop continues with the remaining budget.
                        Yaz(b.Magaza.MagazaAdi + ": önceden gelmiş sorular işlenemedi — " + HataMetni(ex));
                    }
                }
            }
            else
            {
                // Uyumluluk kipi: önceden gelmiş sorular bildirimle, yeni sorular gibi gider.
                foreach (var b in baglamlar)
                {
                    // Compatibility branch: older-than-seven-day batches are not sent here.
                    // Backlog goes as "yeni_uyumlu", which is notified (not silent), is not
                    // evaluated for auto-approval, and is stamped as "yeni" through GrupYerel.
                    if (ct.IsCancellationRequested) return;
                    if (islenen >= TurBasinaEnFazlaSoru) break;
                    if (b.Anahtarsiz) continue;
                    try
                    {
                        int once = islenen;
                        v = await SiradakileriIsleAsync(b, TrendyolSorularDb.GonderilecekBirikimler(b.Magaza.SellerId, TurBasinaEnFazlaSoru - islenen, tur, DateTime.Now, true), "yeni_uyumlu", TurBasinaEnFazlaSoru - islenen, ct).ConfigureAwait(false);
                        islenen = once + v;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        Yaz(b.Magaza.MagazaAdi + ": önceden gelmiş sorular işlenemedi — " + HataMetni(ex));
                    }
                }
            }

            // Tur özeti.
            int gonderildi = baglamlar.Sum(x => x.Gonderilen);
            // Silent totals join single silent backlog sends and silent older batches; iletilen
            // adds the notified sends.
            int sessizToplam = baglamlar.Sum(x => x.SessizTek + x.SessizParti);
            int iletilen = gonderildi + sessizToplam;
            int kapaniyor = baglamlar.Sum(x => x.KapaliCikan);
            int vaz = baglamlar.Sum(x => x.Vazgecilen);
            int ilt = baglamlar.Sum(x => x.Iletilemeyen);
            // Example: "son tur 14:10: 3 mağaza, 12 soru okundu, 4 iletildi (1 bildirimsiz), 2
            // kapanan soru". Closed counts join verification closures and closures found at send
            // time.
            _sonOzet = "son tur " + DateTime.Now.ToString("HH:mm") + ": " + kapsamdakiler.Count.ToString() + " mağaza, " + okunan.ToString() + " soru okundu, " + iletilen.ToString() + " iletildi"
                        + (sessizToplam > 0 ? " (" + sessizToplam.ToString() + " bildirimsiz)" : "")
                        + (kapanan + kapaniyor > 0 ? ", " + (kapanan + kapaniyor).ToString() + " kapanan soru" : "")
                        + (ucretliAcik ? "" : " (otomatik iletim kapalı)");
            // The line is written only when something was read, attempted, sent silently or
            // failed; a quiet round adds nothing to the log.
            if (okunan > 0 || islenen > 0 || sessizToplam > 0 || ilt > 0)
            {
                Yaz(okunan.ToString() + " soru okundu, " + iletilen.ToString()
                    + " soru mağaza sahibine iletildi" + (sessizToplam > 0 ? " (" + sessizToplam.ToString() + " tanesi önceden gelmiş ya da 7 günden eski soru olarak bildirimsiz eklendi; mağaza sahibine mağaza başına tek özet bildirimi gider)" : "") + "." + (ilt > 0 ? " " + ilt.ToString() + " tanesi iletilemedi, sonraki turlarda yeniden denenecek." : "") + (vaz > 0 ? " " + vaz.ToString() + " tanesi art arda iletilemediği için otomatik akıştan çıkarıldı." : ""));
            }
            // Dropped closures are logged on their own line, apart from the read/send line.
            if (dusurulen > 0)
            {
                Yaz(dusurulen.ToString() + " kapanan soru mağaza sahibinin listesinden düşürüldü.");
            }
        }
        /// <summary>
        /// Turns an exception into a short message. A timeout from the shared client arrives as
        /// OperationCanceledException and is shown as a timeout text instead of its own message.
        /// </summary>
        private static string HataMetni(Exception ex)
        {
            // Zaman aşımı OperationCanceledException olarak gelir.
            return ex is OperationCanceledException ? "zaman aşımı (karşı taraf süresinde cevap vermedi)" : ex.Message;
        }

        /// <summary>
        /// Sıradaki soruları işler; dönüş = bu mağazada işlenen soru sayısı.
        /// </summary>
        private static async Task<int> SiradakileriIsleAsync(MagazaBaglami b,
            List<TrendyolSorularDb.IslenecekSoru> satirlar, string grup, int butce,
            CancellationToken ct)
        {
            // Counts attempted questions, not successes. The caller adds the returned count to its
            // per-round total.
            int gonderilen = 0;
            if (satirlar == null) return 0;
            foreach (var s in satirlar)
            {
                ct.ThrowIfCancellationRequested();
                // b.Anahtarsiz can be set by SonucuIsle partway through the loop, and that stops
                // the rest of this store's list.
                if (gonderilen >= butce || b.Anahtarsiz) break;
                // Three states: null when the current state could not be read, false when the
                // question is no longer eligible, true when it may be sent.
                bool? uygun = TrendyolSorularDb.GonderimeUygunMu(b.Magaza.SellerId, s.SoruId);
                // Okunamayan soru kapanmış sayılmaz, sonraki tura kalır.
                if (!uygun.HasValue)
                {
                    Yaz("Soru " + s.SoruId.ToString() + " güncel durumu okunamadı, sonraki tura kaldı.");
                    continue;
                }
                // Ineligible questions are skipped without using any of the budget.
                if (uygun == false) continue;
                IslemSonucu sonuc;
                // Counted before processing, so a send that fails or finds the question closed
                // still uses one slot.
                gonderilen++;
                sonuc = await BirSoruyuIsleAsync(b.Magaza, s, b.Ayar, grup, ct).ConfigureAwait(false);
                // SonucuIsle turns the outcome into counters and database stamps.
                SonucuIsle(b, s, sonuc, grup);
            }
            return gonderilen;
        }

        /// <summary>
        /// Maps one question's outcome onto the store's counters, the database stamps and the retry
        /// trace. Exceptions from the stamp calls are logged and not rethrown, so one failed stamp
        /// does not stop the loop.
        /// </summary>
        private static void SonucuIsle(MagazaBaglami b, TrendyolSorularDb.IslenecekSoru s, IslemSonucu r, string grup)
        {
            string saticiNo = b.Magaza.SellerId;
            string tekrarAnahtari = TekrarAnahtari(s.MagazaId, s.SoruId);
            try
            {
                switch (r.Durum)
                {
                    case IslemDurumu.Gonderildi:
                        // "birikim" counts as a silent single send; "yeni" and "yeni_uyumlu" count
                        // as notified sends and are both stamped as "yeni".
                        string yerelGrup = GrupYerel(grup);
                        if (yerelGrup == "birikim") b.SessizTek++;
                        else b.Gonderilen++;
                        TrendyolSorularDb.MobilGonderildiIsaretle(saticiNo, s.SoruId, yerelGrup);
                        // On a send, the trace is removed, which also drops any cached draft and
                        // write counter.
                        TekrarIziniSil(tekrarAnahtari);
                        break;
                    case IslemDurumu.Kapandi:
                        b.KapaliCikan++;
                        TrendyolSorularDb.MobilKapandiIsaretle(saticiNo, s.SoruId);
                        TekrarIziniSil(tekrarAnahtari);
                        break;
                    // On give-up, the short error is recorded when present and the question is
                    // marked with EskiIsaretle and "vazgecildi".
                    case IslemDurumu.Vazgecildi:
                        b.Vazgecilen++;
                        if (!string.IsNullOrWhiteSpace(r.KisaHata))
                            TrendyolSorularDb.MobilDenemeYaz(saticiNo, s.SoruId, r.KisaHata);
                        TrendyolSorularDb.EskiIsaretle(saticiNo, s.SoruId, "vazgecildi");
                        TekrarIziniSil(tekrarAnahtari);
                        break;
                    // For a send failure the trace is kept, so the cached draft and the write
                    // counter carry over to the next attempt.
                    default:
                        b.Iletilemeyen++;
                        if (r.AnahtarsizMagaza)
                        {
                            // The store's keyless status is written only the first time in this
                            // context. After that b.Anahtarsiz makes every later pass skip the
                            // store this round.
                            if (!b.Anahtarsiz)
                                SoruSiniflari.MagazaDurumuYaz("trendyol", saticiNo.Trim(), null, null, true);
                            b.Anahtarsiz = true;
                        }
                        if (!string.IsNullOrWhiteSpace(r.KisaHata))
                            TrendyolSorularDb.MobilDenemeYaz(saticiNo, s.SoruId, r.KisaHata);
                        break;
                }
            }
            catch (Exception ex)
            {
                Yaz("Damga yazılamadı (" + s.SoruId.ToString() + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the send group to the group used for stamps: "yeni_uyumlu" gives "yeni", null or
        /// blank gives "yeni", and any other value, such as "birikim", is returned unchanged.
        /// </summary>
        private static string GrupYerel(string grup)
        {
            if (string.Equals(grup, "yeni_uyumlu", StringComparison.Ordinal)) return "yeni";
            return string.IsNullOrWhiteSpace(grup) ? "yeni" : grup;
        }

        /// <summary>
        /// 7 günden eski soruları taslaksız ve bildirimsiz olarak tek parti halinde gönderir.
        /// </summary>
        private static async Task EskiPartiGonderAsync(MagazaBaglami b, List<TrendyolSorularDb.IslenecekSoru> adaylar, CancellationToken ct)
        {
            // An empty batch returns before the stopwatch starts or any state is touched.
            if (adaylar == null || adaylar.Count == 0) return;
            string satici = b.Magaza.SellerId;
            string saticiNo = satici.Trim();
            // The log label falls back to the trimmed seller id when the store has no name.
            string etiket = b.Magaza.MagazaAdi ?? saticiNo;
            Stopwatch sure = Stopwatch.StartNew();
            var satirlar = new List<TrendyolSorularDb.IslenecekSoru>();
            var sorular = new List<MobilKopruServisi.MobilSoru>();
            foreach (var s in adaylar)
            {
                ct.ThrowIfCancellationRequested();
                // Only an explicit true passes. Null (unreadable) and false are both skipped here
                // without a log line, unlike SiradakileriIsleAsync.
                if (TrendyolSorularDb.GonderimeUygunMu(satici, s.SoruId) != true) continue;
                TrendyolSoruCevapAi.UrunBilgisi urun = null;
                // Ürün bilgisiyle zenginleştirme süre sınırlıdır; sınır aşılınca kalanlar ürün bilgisiz gider.
                if (sure.Elapsed < UrunZenginlestirmeSuresi)
                {
                    // A failed product lookup is ignored and the question goes without product
                    // data.
                    try { urun = TrendyolSoruCevapAi.UrunuBulKesin(s.UrunKodu, s.UrunAdi, "Trendyol", saticiNo); } catch { }
                }
                // eskiGrup true makes MobilSoruKur drop any draft, mark it silent and turn
                // auto-approval off.
                sorular.Add(MobilSoruKur(b.Magaza, s, urun, null, false, true, true));
                satirlar.Add(s);
            }
            // If every candidate was filtered out, no call is made, although the caller has
            // already taken them from the budget.
            if (satirlar.Count == 0) return;

            Durum = etiket + ": eski sorular gönderiliyor";
            MobilKopruServisi.GonderimSonucu sonuc;
            try
            {
                // The whole batch goes in a single bridge call.
                sonuc = await MobilKopruServisi.SorulariGonderAsync(sorular, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failure of the whole batch records an attempt on every row and counts all of
                // them as failed. Write counters are not increased, so transport errors never lead
                // to a give-up.
                string hata = ex is OperationCanceledException ? "merkez yanıt vermedi (zaman aşımı)" : SoruSiniflari.Kisalt(ex.Message, 100);
                foreach (var s in satirlar) DenemeYazSessiz(satici, s.SoruId, hata);
                b.Iletilemeyen += satirlar.Count;
                Yaz(etiket + ": " + satirlar.Count.ToString() + " eski soru mağaza sahibine iletilemedi: " + hata);
                return;
            }
            // A null response or one the center marked as unsuccessful is handled like a transport
            // failure: attempts are recorded and no counter increases.
            if (sonuc == null || !sonuc.Basarili)
            {
                string hata = sonuc == null ? "merkez yanıt vermedi" : "merkez hatası: " + SoruSiniflari.Kisalt(sonuc.Mesaj, 80);
                foreach (var s in satirlar) DenemeYazSessiz(satici, s.SoruId, hata);
                b.Iletilemeyen += satirlar.Count;
                Yaz(etiket + ": " + satirlar.Count.ToString() + " eski soru mağaza sahibine iletilemedi: " + (sonuc == null ? "merkezden cevap alınamadı" : sonuc.Mesaj));
                return;
            }
            // The response is passed on with the silent flag set to true before the rows are
            // evaluated.
            MobilKopruServisi.SessizYanitiDenetle(sonuc, true);

            int eklenen = 0, yazilamayan = 0, vazgecilen = 0;
            foreach (var s in satirlar)
            {
                string soruNo = s.SoruId.ToString(CultureInfo.InvariantCulture);
                string tekrarAnahtari = TekrarAnahtari(s.MagazaId, s.SoruId);
                // Finds this question's result inside the batch response; the batch size is passed
                // along with the store and question number.
                MobilKopruServisi.SoruSonucTuru sonucTuru = MobilKopruServisi.SoruSonucunuBul(sonuc, "trendyol", saticiNo, soruNo, satirlar.Count);
                try
                {
                    // Written: counted as a silent batch send, stamped with group "eski", and its
                    // trace removed.
                    if (sonucTuru == MobilKopruServisi.SoruSonucTuru.Yazildi)
                    {
                        eklenen++;
                        b.SessizParti++;
                        TrendyolSorularDb.MobilGonderildiIsaretle(satici, s.SoruId, "eski");
                        TekrarIziniSil(tekrarAnahtari);
                        continue;
                    }
                    // Keyless: counted as not written without touching the write counter, and the
                    // context is marked so later passes skip this store.
                    if (sonucTuru == MobilKopruServisi.SoruSonucTuru.Anahtarsiz)
                    {
                        yazilamayan++;
                        if (!b.Anahtarsiz)
                            SoruSiniflari.MagazaDurumuYaz("trendyol", saticiNo, null, null, true);
                        b.Anahtarsiz = true;
                        TrendyolSorularDb.MobilDenemeYaz(satici, s.SoruId, "anahtar bulunamadı");
                        continue;
                    }
                    // Any other result increases the write counter. Example: the first time
                    // records "(1/3)", the second "(2/3)", and the third gives up; Math.Min keeps
                    // the shown count at 3 or below.
                    int denemeSayisi = YazilamadiArtir(tekrarAnahtari);
                    string yazilamadiMetni = (sonucTuru == MobilKopruServisi.SoruSonucTuru.BaskaUyelik ? "başka üyeliğe kayıtlı (" : "merkez kaydedemedi (") + Math.Min(denemeSayisi, EnFazlaYazmaDenemesi).ToString() + "/" + EnFazlaYazmaDenemesi.ToString() + ")";
                    TrendyolSorularDb.MobilDenemeYaz(satici, s.SoruId, yazilamadiMetni);
                    if (denemeSayisi >= EnFazlaYazmaDenemesi)
                    {
                        vazgecilen++;
                        TrendyolSorularDb.EskiIsaretle(satici, s.SoruId, "vazgecildi");
                        TekrarIziniSil(tekrarAnahtari);
                        continue;
                    }
                    yazilamayan++;
                }
                catch (Exception ex)
                {
                    // A stamp failure is logged. Counters already changed for that row stay
                    // changed.
                    Yaz("Damga yazılamadı (" + soruNo + "): " + ex.Message);
                }
            }
            // The batch counts are added to the store context once, after all rows are handled.
            b.Iletilemeyen += yazilamayan;
            b.Vazgecilen += vazgecilen;
            if (eklenen > 0)
                Yaz(etiket + ": 7 günden eski " + eklenen.ToString() + " soru mağaza sahibinin listesine bildirimsiz eklendi (\"Eski sorular\" bölümü; cevap önerisi hazırlanmadı).");
            if (yazilamayan > 0)
                Yaz(etiket + ": " + yazilamayan.ToString() + " eski soru merkeze yazılamadı; sonraki turlarda yeniden denenecek.");
            if (vazgecilen > 0)
                Yaz(etiket + ": " + vazgecilen.ToString() + " eski soru " + EnFazlaYazmaDenemesi.ToString() + " denemede merkeze yazılamadı; mağaza sahibine ULAŞMADI, otomatik akış bıraktı. Soru ekranından cevaplayın.");
        }

        /// <summary>
        /// Records a failed attempt. A database error here is logged instead of thrown so the rest
        /// of the batch is still recorded.
        /// </summary>
        private static void DenemeYazSessiz(string magazaId, long soruId, string hata)
        {
            try { TrendyolSorularDb.MobilDenemeYaz(magazaId, soruId, hata); }
            catch (Exception ex) { Yaz("Deneme kaydı yazılamadı (" + soruId.ToString() + "): " + ex.Message); }
        }

        /// <summary>
        /// Tam çekilmiş mağazalardan en fazla 25 sorunun pazaryeri durumunu tek tek okur;
        /// dönüş = artık cevap beklemeyen (kapanmış) soru sayısı.
        /// </summary>
        private static async Task<int> DogrulamaTuruAsync(List<TrendyolMagazaItem> kapsamdakiler, HashSet<string> tamMagazalar, string turBaslangici, CancellationToken ct)
        {
            // Reads at most 25 questions per round in total, across all stores and both passes.
            // The first pass calls DogrulanacaklariOku with true and the second with false, so the
            // second pass only uses capacity the first left unused.
            int okunan = 0;
            int kapanan = 0;
            // Stores whose credentials were rejected (401/403) during this call. They are skipped
            // for the rest of both passes.
            var anahtariOlu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int gecis = 0; gecis < 2; gecis++)
            {
                foreach (TrendyolMagazaItem m in kapsamdakiler)
                {
                    if (ct.IsCancellationRequested || okunan >= 25) break;
                    string saticiNo = m.SellerId.Trim();
                    // Only stores fetched cleanly this round are verified.
                    if (!tamMagazalar.Contains(saticiNo) || anahtariOlu.Contains(saticiNo)) continue;
                    List<TrendyolSorularDb.DogrulanacakSoru> sorular;
                    try
                    {
                        // Asks for no more rows than the remaining capacity, 25 minus what has
                        // been read.
                        sorular = TrendyolSorularDb.DogrulanacaklariOku(m.SellerId, turBaslangici, 25 - okunan, gecis == 0);
                    }
                    catch (Exception ex)
                    {
                        Yaz(m.MagazaAdi + ": doğrulanacak sorular okunamadı — " + ex.Message);
                        continue;
                    }
                    foreach (var soru in sorular)
                    {
                        if (ct.IsCancellationRequested || okunan >= 25) break;
                        // Counted before the read, so failed reads also use up the 25.
                        okunan++;
                        Durum = m.MagazaAdi + ": soru durumları kontrol ediliyor";
                        // Reads the live status of a single question with the store's own
                        // credentials.
                        var durum = await TrendyolSoruDurumu.OkuAsync(m.SellerId, m.ApiKey, m.ApiSecret, soru.SoruId.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
                        if (!durum.Okundu)
                        {
                            // Yetkisiz anahtar: bu mağaza doğrulamadan çıkarılır.
                            if (durum.HttpKodu == 401 || durum.HttpKodu == 403)
                            {
                                anahtariOlu.Add(saticiNo);
                                // Leaves this store's list right away; the outer loop moves on to
                                // the next store.
                                break;
                            }
                            // Other read failures record an attempt, ignoring any error, and the
                            // question is left for a later round.
                            try { TrendyolSorularDb.DogrulamaDenendi(m.SellerId, soru.SoruId); } catch { }
                            continue;
                        }
                        try
                        {
                            // The fetched status is saved before any decision. If saving fails,
                            // the question is skipped without a warning or count.
                            TrendyolSorularDb.DogrulamaYaz(m.SellerId, soru.SoruId, durum);
                        }
                        catch (Exception ex)
                        {
                            Yaz("Soru " + soru.SoruId.ToString() + " durumu kaydedilemedi: " + ex.Message);
                            continue;
                        }
                        // True when the locally saved status was still waiting for an answer.
                        bool bekliyordu = soru.Durum == "WAITING_FOR_ANSWER";
                        // Three cases. A question that was waiting and is now closed is counted. A
                        // question that was not waiting, was forwarded, and is now REJECTED or
                        // REPORTED gets a warning. A question that is still open, was not waiting,
                        // and had its answer rejected gets a warning.
                        if (!durum.Acik)
                        {
                            if (bekliyordu)
                            {
                                kapanan++;
                                Yaz("Soru " + soru.SoruId.ToString() + " (" + (m.MagazaAdi ?? m.SellerId) + ") pazaryerinde artık cevap beklemiyor (" + durum.Durum + ")" + (soru.SahibineGitti ? "; mağaza sahibinin listesinden düşürülecek." : "."));
                            }
                            else if (soru.SahibineGitti && (durum.Durum == "REJECTED" || durum.Durum == "REPORTED"))
                            {
                                Yaz("UYARI: soru " + soru.SoruId.ToString() + " (" + (m.MagazaAdi ?? m.SellerId) + ") için gönderilen cevap pazaryerinde yayınlanmadı (" + durum.Durum + (string.IsNullOrWhiteSpace(durum.RedSebebi) ? "" : ": " + durum.RedSebebi) + "). Mağaza sahibinin telefonunda \"gönderildi\" görünüyor; pazaryeri panelinden kontrol edin.");
                            }
                        }
                        else if (!bekliyordu && durum.CevapReddedildi)
                        {
                            Yaz("UYARI: soru " + soru.SoruId.ToString() + " (" + (m.MagazaAdi ?? m.SellerId) + ") için gönderilen cevap reddedildi" + (string.IsNullOrWhiteSpace(durum.RedSebebi) ? "" : " (" + durum.RedSebebi + ")") + "; soru yeniden cevap bekliyor." + (soru.SahibineGitti ? " Mağaza sahibinin telefonunda \"gönderildi\" görünüyor." : ""));
                        }
                    }
                }
            }
            // Written to the developer log only when at least one question was read.
            if (okunan > 0)
                GelistiriciGunlugu.Yaz("[OTO-SORU] Tekil doğrulama: " + okunan.ToString() + " soru okundu, " + kapanan.ToString() + " kapanmış.");
            return kapanan;
        }

        /// <summary>
        /// Kapanan soruları merkeze bildirir; dönüş = mağaza sahibinin listesinden düşürülen soru sayısı.
        /// </summary>
        private static async Task<int> KapanislariBildirAsync(List<TrendyolMagazaItem> kapsamdakiler, CancellationToken ct)
        {
            // For each store in scope, reports up to 100 queued closures to the center and marks
            // the ones it confirmed. A store whose queue cannot be read, or whose report is not
            // processed, is retried next round.
            int dusurulen = 0;
            foreach (TrendyolMagazaItem m in kapsamdakiler)
            {
                if (ct.IsCancellationRequested) break;
                List<string> numaralar;
                try
                {
                    numaralar = TrendyolSorularDb.KapanisBildirilecekler(m.SellerId, 100);
                }
                catch (Exception ex)
                {
                    // Logged once per store until the queue reads successfully again.
                    BirKezYaz("kapanis|" + m.SellerId, m.MagazaAdi + ": kapanış kuyruğu okunamadı — " + ex.Message);
                    continue;
                }
                if (numaralar.Count == 0) continue;

                MobilKopruServisi.KapanisSonucu sonuc = await MobilKopruServisi.SorulariKapatDetayliAsync("trendyol", m.SellerId, numaralar, ct).ConfigureAwait(false);
                // When the center did not process the report, nothing is marked and the same
                // numbers are sent again next round.
                if (!sonuc.Islendi)
                {
                    BirKezYaz("kapanis|" + m.SellerId, m.MagazaAdi + ": " + numaralar.Count.ToString() + " kapanan soru merkeze bildirilemedi; sonraki turda yeniden denenecek.");
                    continue;
                }
                BirKezYaz("kapanis|" + m.SellerId, null);
                // Only numbers the center listed as closed are marked. They are compared trimmed
                // and case-insensitively, while the original strings are kept for marking.
                var kapananlar = new HashSet<string>(sonuc.Kapananlar, StringComparer.OrdinalIgnoreCase);
                var isaretlenecek = new List<string>();
                foreach (string no in numaralar)
                {
                    if (no != null && kapananlar.Contains(no.Trim())) isaretlenecek.Add(no);
                }
                try
                {
                    TrendyolSorularDb.KapanisBildirildiIsaretle(m.SellerId, isaretlenecek);
                }
                catch (Exception ex)
                {
                    Yaz(m.MagazaAdi + ": kapanış işareti yazılamadı — " + ex.Message);
                }
                // Counts what the center reported closed, not how many local marks were written.
                dusurulen += sonuc.Kapananlar.Count;
                // Questions whose answer is still on its way are reported once per store until
                // none remain.
                if (sonuc.Yoldakiler.Count > 0)
                    BirKezYaz("yolda|" + m.SellerId, m.MagazaAdi + ": " + sonuc.Yoldakiler.Count.ToString() + " soru mağaza sahibinin onayıyla gönderim yolunda; kapanış sonraki turda yeniden denenecek.");
                else
                    BirKezYaz("yolda|" + m.SellerId, null);
            }
            return dusurulen;
        }

        /// <summary>
        /// Builds the outcome record passed from BirSoruyuIsleAsync and GonderimSonucunuDegerlendir
        /// to SonucuIsle.
        /// </summary>
        private static IslemSonucu Islem(IslemDurumu durum, string kisaHata = null, bool anahtarsizMagaza = false)
        {
            return new IslemSonucu { Durum = durum, KisaHata = kisaHata, AnahtarsizMagaza = anahtarsizMagaza };
        }

        /// <summary>
        /// Example: store " 123 " and question 456 give "123|456"; a null store id gives "|456".
        /// </summary>
        private static string TekrarAnahtari(string magazaId, long soruId)
        {
            return (magazaId ?? "").Trim() + "|" + soruId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the cached draft, or null when no trace exists.
        /// </summary>
        private static string HazirTaslakOku(string anahtar)
        {
            lock (_tekrarKilidi)
            {
                return _tekrarIzleri.TryGetValue(anahtar, out TekrarIzi iz) ? iz.Taslak : null;
            }
        }

        /// <summary>
        /// Blank drafts are not stored, so a failed generation creates no trace here; the failure
        /// flag is set separately.
        /// </summary>
        private static void HazirTaslakSakla(string anahtar, string taslak)
        {
            if (string.IsNullOrWhiteSpace(taslak)) return;
            lock (_tekrarKilidi)
            {
                IzAl(anahtar).Taslak = taslak;
            }
        }

        /// <summary>
        /// Creates the trace if needed and returns the new count, which is 1 after the first
        /// failure.
        /// </summary>
        private static int YazilamadiArtir(string anahtar)
        {
            lock (_tekrarKilidi)
            {
                TekrarIzi iz = IzAl(anahtar);
                iz.Yazilamadi++;
                return iz.Yazilamadi;
            }
        }

        /// <summary>
        /// After this, later attempts at the same question skip generation and go without a draft.
        /// </summary>
        private static void UretimBasarisizIsaretle(string anahtar)
        {
            lock (_tekrarKilidi)
            {
                IzAl(anahtar).UretimBasarisiz = true;
            }
        }

        /// <summary>
        /// False when no trace exists, so a question with no history is generated normally.
        /// </summary>
        private static bool UretimBasarisizMi(string anahtar)
        {
            lock (_tekrarKilidi)
            {
                return _tekrarIzleri.TryGetValue(anahtar, out TekrarIzi iz) && iz.UretimBasarisiz;
            }
        }

        /// <summary>
        /// Drops the draft, the counter and the failure flag together.
        /// </summary>
        private static void TekrarIziniSil(string anahtar)
        {
            lock (_tekrarKilidi)
            {
                _tekrarIzleri.Remove(anahtar);
            }
        }

        // Çağıran _tekrarKilidi'ni tutar; 8 günden eski izler bu sırada temizlenir.
        private static TekrarIzi IzAl(string anahtar)
        {
            // Cleanup runs only when a new trace is created, not when an existing one is found.
            // Example: a trace created nine days ago is removed the next time any new trace is
            // added.
            if (_tekrarIzleri.TryGetValue(anahtar, out TekrarIzi iz)) return iz;
            DateTime esik = DateTime.Now.AddDays(-8);
            var silinecekler = new List<string>();
            foreach (var kv in _tekrarIzleri)
            {
                if (kv.Value.Olusturuldu < esik) silinecekler.Add(kv.Key);
            }
            foreach (string k in silinecekler) _tekrarIzleri.Remove(k);
            // The timestamp is set only here, on creation.
            iz = new TekrarIzi { Olusturuldu = DateTime.Now };
            _tekrarIzleri[anahtar] = iz;
            return iz;
        }

        /// <summary>
        /// Handles one question: match the product, get a draft (reused, skipped or generated),
        /// check its live status, build the message, send it, and evaluate the reply. Cancellation
        /// of ct during generation or sending is rethrown; send failures come back as an
        /// IslemSonucu.
        /// </summary>
        private static async Task<IslemSonucu> BirSoruyuIsleAsync(TrendyolMagazaItem magaza, TrendyolSorularDb.IslenecekSoru s, TrendyolSorularDb.MagazaAyar ayar, string grup, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(grup)) grup = "yeni";
            // 1. Ürün eşleştirmesi.
            TrendyolSoruCevapAi.UrunBilgisi urun = null;
            // Uses the row's store id, falling back to the context store's seller id; lookup
            // errors are ignored.
            try { urun = TrendyolSoruCevapAi.UrunuBulKesin(s.UrunKodu, s.UrunAdi, "Trendyol", !string.IsNullOrWhiteSpace(s.MagazaId) ? s.MagazaId : magaza?.SellerId); }            catch { }
            bool urunTam = urun != null && urun.Bulundu && urun.KesinEslesme;
            string soruNo = s.SoruId.ToString(CultureInfo.InvariantCulture);

            // 2. Taslak üretilecek mi: otomatik üretim açıksa ve ürün eşleştiyse (ya da listede yoksa da üret ayarı varsa).
            bool uret = ayar.OtomatikUret && (urunTam || ayar.ListedeYoksaUret);
            // Önceki denemede hazırlanan taslak yeniden kullanılır; üretim başarısız olduysa bir daha üretilmez.
            string tekrarAnahtari = TekrarAnahtari(s.MagazaId, s.SoruId);
            string taslak = null;
            // Set when an earlier attempt failed to generate, so this attempt sends without a
            // draft instead of generating again.
            bool uretimBasarisiz = false;
            // Generation needs OtomatikUret plus either an exact product match or
            // ListedeYoksaUret. Example: no match and ListedeYoksaUret off means no draft is made
            // and the question is sent without one.
            if (uret)
            {
                taslak = HazirTaslakOku(tekrarAnahtari);
                if (!string.IsNullOrWhiteSpace(taslak))
                {
                    GelistiriciGunlugu.Yaz("[OTO-SORU] Soru " + s.SoruId.ToString() + ": önceki denemede hazırlanan taslak yeniden kullanılıyor (yeni üretim yok).");
                }
                else if (UretimBasarisizMi(tekrarAnahtari))
                {
                    uretimBasarisiz = true;
                    GelistiriciGunlugu.Yaz("[OTO-SORU] Soru " + s.SoruId.ToString() + ": önceki denemede taslak hazırlanamamıştı; yeniden üretilmiyor, taslaksız iletiliyor.");
                }
            }
            // Generates only when generation is wanted, no draft is cached, and no earlier failure
            // is recorded.
            if (uret && string.IsNullOrWhiteSpace(taslak) && !uretimBasarisiz)
            {
                Durum = magaza.MagazaAdi + ": cevap hazırlanıyor (" + s.SoruId.ToString() + ")";
                try { taslak = await TaslakUretAsync(urun, s, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // iptal, üretim hatası değil
                catch (Exception ex)
                {
                    GelistiriciGunlugu.Yaz("[OTO-SORU] Soru " + s.SoruId.ToString() + " taslak hatası: " + (ex is OperationCanceledException ? "zaman aşımı" : ex.Message));
                    Yaz("Soru " + s.SoruId.ToString() + " için cevap hazırlanamadı, taslaksız iletiliyor.");
                    taslak = null;
                    // Recording the failure makes every later retry of this question skip
                    // generation.
                    UretimBasarisizIsaretle(tekrarAnahtari);
                }
                // A successful draft is cached for retries; a null draft after a failure is not
                // stored.
                HazirTaslakSakla(tekrarAnahtari, taslak);
            }

            // İletim anında doğrulama: soru bu arada pazaryerinde kapanmışsa iletilmez.
            Durum = magaza.MagazaAdi + ": soru durumu kontrol ediliyor";
            // If the status cannot be read, the question is still sent. Only a confirmed closed
            // status stops it.
            var iletimAni = await TrendyolSoruDurumu.OkuAsync(magaza.SellerId, magaza.ApiKey, magaza.ApiSecret, soruNo, ct).ConfigureAwait(false);
            if (iletimAni.Okundu && !iletimAni.Acik)
            {
                try { TrendyolSorularDb.DogrulamaYaz(s.MagazaId, s.SoruId, iletimAni); }
                catch (Exception ex)
                {
                    Yaz("Soru " + s.SoruId.ToString() + " durumu kaydedilemedi: " + ex.Message);
                }
                Yaz("Soru " + s.SoruId.ToString() + " bu arada pazaryerinde kapanmış (" + iletimAni.Durum + "); mağaza sahibine gönderilmedi.");
                // Returns Kapandi so SonucuIsle stamps the question as closed and removes its
                // trace.
                return Islem(IslemDurumu.Kapandi);
            }

            // Otomatik onay yalnız yeni gruptaki sorularda değerlendirilir.
            bool sessiz = grup == "birikim";
            // Non-"yeni" groups get a fixed reason, which keeps auto-approval off. The check is
            // made with siparisleIlgili set to false.
            string otoOnayRet = grup == "yeni" ? OtoOnayEngeli(taslak, urun, false, s.SoruMetni, "trendyol", s.UrunAdi) : "önceden gelmiş soru";
            // The block reason is logged only when a draft exists; with no draft the reason would
            // just be "taslak yok".
            if (grup == "yeni" && !string.IsNullOrWhiteSpace(taslak) && otoOnayRet != null)
            {
                GelistiriciGunlugu.Yaz("[OTO-SORU] Soru " + s.SoruId.ToString() + " otomatik onaya uygun değil: " + otoOnayRet);
            }
            // Auto-approval is requested only for group "yeni" with no block reason; "birikim" is
            // sent silently.
            var soru = MobilSoruKur(magaza, s, urun, taslak, grup == "yeni" && otoOnayRet == null, sessiz, false);

            Durum = magaza.MagazaAdi + ": sahibine gönderiliyor";
            try
            {
                // Sends the single question as a one-element list to the same bridge call used for
                // batches.
                MobilKopruServisi.GonderimSonucu sonuc = await MobilKopruServisi.SorulariGonderAsync(new List<MobilKopruServisi.MobilSoru> { soru }, ct).ConfigureAwait(false);
                return GonderimSonucunuDegerlendir(sonuc, tekrarAnahtari, s.SoruId, magaza.MagazaAdi, magaza.SellerId, !string.IsNullOrWhiteSpace(taslak), sessiz);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A timeout is shown as the center not answering in time; other errors show their
                // message, shortened in the returned record.
                Yaz("Soru " + s.SoruId.ToString() + " gönderilemedi: " + (ex is OperationCanceledException ? "merkez zamanında yanıt vermedi (zaman aşımı)" : ex.Message));
                return Islem(IslemDurumu.Gonderilemedi, ex is OperationCanceledException ? "merkez yanıt vermedi (zaman aşımı)" : SoruSiniflari.Kisalt(ex.Message, 100));
            }
        }
        /// <summary>
        /// Builds the bridge message for one question. eskiGrup overrides draft, silence and
        /// auto-approval; silence alone turns auto-approval off; and the final flag also needs a
        /// non-blank draft.
        /// </summary>
        private static MobilKopruServisi.MobilSoru MobilSoruKur(TrendyolMagazaItem magaza, TrendyolSorularDb.IslenecekSoru s, TrendyolSoruCevapAi.UrunBilgisi urun, string taslak, bool otoOnayUygun, bool sessiz, bool eskiGrup)
        {
            // Eski grup taslaksız ve bildirimsiz gider.
            if (eskiGrup)
            {
                taslak = null;
                otoOnayUygun = false;
                sessiz = true;
            }
            // Sessiz gönderimde otomatik onay yok.
            if (sessiz) otoOnayUygun = false;
            bool urunTam = urun != null && urun.Bulundu && urun.KesinEslesme;
            string b2, b3;
            // The question image(s), split from ResimUrl, are merged with the product images. The
            // first output fills UrunResim and the second PazaryeriResim, and the exact-match flag
            // is passed along.
            SoruGorselleri.Birlestir(SoruGorselleri.Bol(s.ResimUrl), urun == null ? null : urun.Resimler, urunTam, out b2, out b3);
            // Product name, code, description, category and stock come from the matched product
            // only on an exact match; otherwise the question's own fields are used or left null.
            // Stock 3 gives "3 adet", and 0 or less gives "stokta yok".
            return new MobilKopruServisi.MobilSoru
            {
                Pazaryeri = "trendyol",
                MagazaId = s.MagazaId,
                MagazaAdi = string.IsNullOrWhiteSpace(s.MagazaAdi) ? magaza.MagazaAdi : s.MagazaAdi,
                SoruId = s.SoruId.ToString(CultureInfo.InvariantCulture),
                Soru = s.SoruMetni,
                SoruTarihi = s.OlusmaTarihi,
                MusteriAdi = s.Musteri,
                UrunAdi = urunTam && !string.IsNullOrWhiteSpace(urun.UrunAdi) ? urun.UrunAdi : s.UrunAdi,
                UrunKodu = urunTam ? urun.UrunKodu : s.UrunKodu,
                UrunResim = b2,
                PazaryeriResim = b3,
                UrunLink = s.WebUrl,
                UrunAciklama = urunTam ? urun.Aciklama : null,
                UrunKategori = urunTam ? urun.KategoriYolu : null,
                UrunStok = urunTam ? (urun.Stok > 0 ? urun.Stok.ToString() + " adet" : "stokta yok") : null,
                Taslak = taslak,
                PazarApiUrunu = urunTam,
                OtoOnayUygun = otoOnayUygun && !string.IsNullOrWhiteSpace(taslak),
                Sessiz = sessiz,
                EskiGrup = eskiGrup,
            };
        }
        /// <summary>
        /// Merkezin gönderim yanıtını bu soru için değerlendirir: iletildi, geçici hata ya da
        /// (art arda yazılamadıysa) vazgeçildi.
        /// </summary>
        private static IslemSonucu GonderimSonucunuDegerlendir(MobilKopruServisi.GonderimSonucu sonuc, string tekrarAnahtari, long soruId, string magazaAdi, string saticiNo, bool taslakVar, bool sessiz = false)
        {
            // Checks in order: a null response is a send failure. An unsuccessful response with
            // keyless stores means a keyless store; any other unsuccessful response is a center
            // error. A successful response is resolved per question.
            string satir = (saticiNo ?? "").Trim();
            if (sonuc == null)
            {
                Yaz("Soru " + soruId.ToString() + " gönderilemedi: merkezden cevap alınamadı.");
                return Islem(IslemDurumu.Gonderilemedi, "merkez yanıt vermedi");
            }
            if (!sonuc.Basarili)
            {
                // A keyless failure sets AnahtarsizMagaza, which makes SonucuIsle stop the store
                // for the rest of the round.
                if (sonuc.AnahtarsizMagazalar != null && sonuc.AnahtarsizMagazalar.Count > 0)
                {
                    Yaz((magazaAdi ?? satir) + ": anahtar bulunamadı, soru " + soruId.ToString() + " iletilmedi.");
                    return Islem(IslemDurumu.Gonderilemedi, "anahtar bulunamadı", true);
                }
                Yaz("Soru " + soruId.ToString() + " gönderilemedi: " + sonuc.Mesaj);
                return Islem(IslemDurumu.Gonderilemedi, "merkez hatası: " + SoruSiniflari.Kisalt(sonuc.Mesaj, 80));
            }
            // The response is passed on with this question's silent flag before its result is
            // resolved.
            MobilKopruServisi.SessizYanitiDenetle(sonuc, sessiz);
            // The expected batch size is 1, because this path always sends a single question.
            var sonuc02 = MobilKopruServisi.SoruSonucunuBul(sonuc, "trendyol", satir, soruId.ToString(CultureInfo.InvariantCulture), 1);
            if (sonuc02 == MobilKopruServisi.SoruSonucTuru.Anahtarsiz)
            {
                Yaz((magazaAdi ?? satir) + ": anahtar bulunamadı, soru " + soruId.ToString() + " iletilmedi.");
                return Islem(IslemDurumu.Gonderilemedi, "anahtar bulunamadı", true);
            }
            if (sonuc02 != MobilKopruServisi.SoruSonucTuru.Yazildi)
            {
                bool baskaUye = sonuc02 == MobilKopruServisi.SoruSonucTuru.BaskaUyelik;
                int denemeSayisi = YazilamadiArtir(tekrarAnahtari);
                string yazilamadiMetni = (baskaUye ? "başka üyeliğe kayıtlı (" : "merkez kaydedemedi (") + Math.Min(denemeSayisi, EnFazlaYazmaDenemesi).ToString() + "/" + EnFazlaYazmaDenemesi.ToString() + ")";
                GelistiriciGunlugu.Yaz("[OTO-SORU] Soru " + soruId.ToString() + " (" + (magazaAdi ?? saticiNo) + ") merkeze yazılmadı: sonuç " + sonuc02.ToString() + ", yazılan " + sonuc.Yazilan.ToString() + ", atlanan " + sonuc.Atlanan.ToString() + ", deneme " + denemeSayisi.ToString() + "/" + EnFazlaYazmaDenemesi.ToString() + (taslakVar ? ", taslak bellekte tutuluyor" : "") + ". Merkez: " + sonuc.Mesaj);
                if (denemeSayisi < EnFazlaYazmaDenemesi)
                {
                    Yaz("Soru " + soruId.ToString() + " gönderilemedi: merkez soruyu kaydetmedi (" + yazilamadiMetni + "); sonraki turda yeniden denenecek.");
                    return Islem(IslemDurumu.Gonderilemedi, yazilamadiMetni);
                }
                Yaz("Soru " + soruId.ToString() + " " + denemeSayisi.ToString() + " denemede merkeze kaydedilemedi; mağaza sahibine ULAŞMADI, otomatik akış bu soruyu bıraktı" + (baskaUye ? " (soru başka bir üyeliğe kayıtlı olabilir, örneğin mağaza devrinden sonra)" : "") + ". Soru ekranından \"Cevabı Gönder\" ile cevaplayın ya da \"Mağaza Sahibine Gönder\" ile yeniden deneyin.");
                return Islem(IslemDurumu.Vazgecildi, yazilamadiMetni);
            }
            // Reports whether a draft was sent and whether it went silently as a backlog question.
            Yaz("Soru " + soruId.ToString() + " → " + (magazaAdi ?? saticiNo) + (taslakVar ? " (taslakla iletildi" : " (taslaksız iletildi") + (sessiz ? ", önceden gelmiş soru olarak bildirimsiz)" : ")"));
            return Islem(IslemDurumu.Gonderildi);
        }

        /// <summary>Soru metni + ürün bilgisinden cevap taslağı.</summary>
        private static Task<string> TaslakUretAsync(TrendyolSoruCevapAi.UrunBilgisi urun, TrendyolSorularDb.IslenecekSoru s, CancellationToken ct)
        {
            // Passes the question's own text, product name and code, with "Trendyol" as the
            // marketplace name.
            return TaslakUretOrtakAsync(urun, s.SoruMetni, s.UrunAdi, s.UrunKodu, ct, "Trendyol");
        }
        /// <summary>
        /// Otomatik taslak üretim çekirdeği: ürün notu, önceki cevaplar, ürün görselleri ve web
        /// araştırmasıyla taslak üretir; üretilemezse istisna fırlatır.
        /// </summary>
        /// <param name="pazaryeriAdi">Bu talep hangi pazaryerinden (Hepsiburada/Trendyol/...).</param>
        internal static async Task<string> TaslakUretOrtakAsync(TrendyolSoruCevapAi.UrunBilgisi urun, string soruMetni, string urunAdi, string urunKodu, CancellationToken ct, string pazaryeriAdi = null)
        {
            // Wraps the separate parameters so the rest of the method reads them like a question
            // row.
            var s = new { SoruMetni = soruMetni, UrunAdi = urunAdi, UrunKodu = urunKodu };
            Action<string> log = GelistiriciGunlugu.Log;
            // urun is replaced by the result of TaslakIcinUrun before any of the lookups below.
            urun = TrendyolSoruCevapAi.TaslakIcinUrun(urun);
            // Ürün notu: mağazanın ürün bazlı daimi yönlendirmesi taslağa notla girer.
            string urunNotu = null;
            // A product note is read only for a product that was found; read errors leave it null.
            if (urun != null && urun.Bulundu)
            {
                try { urunNotu = TrendyolSoruCevapAi.UrunNotuOku(urun.UrunKodu, urun.UrunAdi); } catch { }
            }
            var oncekiler = new List<string>();
            // Up to five earlier answers for the product code (or the given code when there is no
            // product); errors leave the list empty.
            try { oncekiler = TrendyolSoruCevapAi.OncekiCevaplar(urun != null ? urun.UrunKodu : s.UrunKodu, s.UrunAdi, 5); } catch { }
            string gorselGozlemi = null;
            try
            {
                var resimler = new List<string>();
                if (urun != null && urun.Resimler != null) resimler.AddRange(urun.Resimler);
                // Images are inspected only when the product has any; the last argument passed is
                // 2.
                if (resimler.Count > 0)
                    gorselGozlemi = await TrendyolSoruCevapAi.GorselleriIncelemeAsync(resimler, s.SoruMetni, s.UrunAdi, log, ct, 2).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { GelistiriciGunlugu.Yaz("[OTO-SORU] Görseller incelenemedi: " + ex.Message); }
            // Like image inspection, any OperationCanceledException from research is rethrown, so
            // a timeout inside either step also escapes this method. Other errors are logged and
            // research is left null.
            TrendyolSoruCevapAi.ArastirmaSonucu arastirma = null;
            try
            {
                arastirma = await TrendyolSoruCevapAi.WebArastirmasiAsync(urun, s.UrunAdi, s.UrunKodu, s.SoruMetni, log, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { GelistiriciGunlugu.Yaz("[OTO-SORU] Araştırma yapılamadı: " + ex.Message); }

            // Combines question, product, earlier answers, research, image notes and product note
            // in a single generation call.
            var sonuc = await TrendyolSoruCevapAi.TaslakUretAsync(s.SoruMetni, urun, oncekiler, new List<string>(), arastirma, gorselGozlemi, urunNotu, null, null, log, ct, pazaryeriAdi, s.UrunAdi).ConfigureAwait(false);
            // A missing, unsuccessful or blank result becomes an exception. BirSoruyuIsleAsync
            // catches it and marks generation as failed for the question.
            if (sonuc == null || !sonuc.Basarili || string.IsNullOrWhiteSpace(sonuc.Metin))
                throw new Exception(sonuc != null && !string.IsNullOrWhiteSpace(sonuc.Mesaj) ? sonuc.Mesaj : "Cevap şu an hazırlanamadı.");
            // The model's flags are saved under the draft text, so OtoOnayEngeli can find them
            // later by the same trimmed text.
            TaslakIsaretiniSakla(sonuc);
            return sonuc.Metin;
        }

        /// <summary>
        /// Taslak işaretlerini sakla, en fazla son 500 kaydı tut.
        /// </summary>
        private static void TaslakIsaretiniSakla(TrendyolSoruCevapAi.TaslakSonucu sonuc)
        {
            // Results with no text are ignored, because the text is the lookup key.
            if (sonuc == null || string.IsNullOrWhiteSpace(sonuc.Metin)) return;
            string anahtar = sonuc.Metin.Trim();
            lock (_taslakIsaretleri)
            {
                // Re-adding an existing text updates its flags without changing its place in the
                // eviction order.
                if (!_taslakIsaretleri.ContainsKey(anahtar)) _taslakSirasi.Enqueue(anahtar);
                _taslakIsaretleri[anahtar] = new TaslakIsareti { ElleKontrol = sonuc.ElleKontrol, Emin = sonuc.Emin, Sinif = sonuc.Sinif };
                // Keeps at most 500 entries; for example, the 501st distinct draft evicts the
                // first one.
                while (_taslakSirasi.Count > TaslakIsaretiSiniri)
                {
                    _taslakIsaretleri.Remove(_taslakSirasi.Dequeue());
                }
            }
        }
        /// <summary>
        /// Otomatik onaya uygun mu? Engel yoksa true.
        /// </summary>
        public static bool OtoOnayaUygunMu(string taslak, TrendyolSoruCevapAi.UrunBilgisi urun, bool siparisleIlgili, string soruMetni = null, string pazaryeri = null, string pazaryeriUrunAdi = null)
            => OtoOnayEngeli(taslak, urun, siparisleIlgili, soruMetni, pazaryeri, pazaryeriUrunAdi) == null;
        /// <summary>
        /// Otomatik onayın engelini döner (null = engel yok): taslak uzunluğu, kesin ürün eşleşmesi,
        /// soru/taslak içeriği, modelin kontrol işaretleri ve moderasyon kuralları.
        /// </summary>
        public static string OtoOnayEngeli(string taslak, TrendyolSoruCevapAi.UrunBilgisi urun, bool siparisleIlgili, string soruMetni = null, string pazaryeri = null, string pazaryeriUrunAdi = null)
        {
            // Checks run in order and the first reason found is returned. Length, product match
            // and question content come first, then draft content, then the model's stored flags,
            // then moderation.
            string t = (taslak ?? "").Trim();
            if (t.Length == 0) return "taslak yok";
            // Example: a 9-character draft is rejected, while one of exactly 2000 characters
            // passes.
            if (t.Length < 10 || t.Length > 2000) return "taslak uzunluğu sınır dışında";
            if (urun == null || !urun.Bulundu || !urun.KesinEslesme) return "ürün kesin eşleşmedi";
            // Even an exact match is blocked when its kind is not suitable for auto-approval; the
            // match kind is included in the reason.
            if (!urun.OtoOnayaUygunEslesme) return "ürün yalnız adıyla eşleşti (" + urun.EslesmeTuru.ToString() + ")";
            if (siparisleIlgili) return "sipariş sorusu";
            if (!string.IsNullOrWhiteSpace(soruMetni))
            {
                if (PazaryeriSoruKaynaklari.SiparisKonusuMu(soruMetni))
                    return "soru sipariş/kargo ile ilgili";
                // Keywords are matched as substrings of the simplified question, so accents and
                // case do not matter.
                string ms = Sadelestir(soruMetni);
                foreach (string k in ElleKontrolSozcukleri) { if (ms.Contains(k)) return "soru elle kontrol istiyor (" + k + ")"; }
                // The pattern runs on the simplified text; for example "urun kirik geldi" or
                // "param iade" matches.
                if (IadeSikayetiDeseni.IsMatch(ms)) return "soru iade/değişim şikâyeti";
                // Names belonging to the product are passed in so they are not taken as another
                // marketplace.
                string nav2 = PazaryeriAdiKapisi.YabanciAd(soruMetni, pazaryeri, new[] { urun.UrunAdi, pazaryeriUrunAdi });
                if (nav2 != null) return "soru başka pazaryerini anıyor (" + nav2 + ")";
            }
            // Modelin cevabında başka pazaryerinin adı varsa elle.
            string nav = PazaryeriAdiKapisi.YabanciAd(t, pazaryeri, new[] { urun.UrunAdi, pazaryeriUrunAdi });
            if (nav != null) return "taslakta başka pazaryeri adı (" + nav + ")";
            if (PazaryeriSoruKaynaklari.SiparisKonusuMu(t) || IadeYonlendirmesiDeseni.IsMatch(Sadelestir(t)))
                return "taslak sipariş/kargo/iade yönlendirmesi içeriyor";
            // Modelin işaretleri bilinmiyorsa taslak otomatik onaya gitmez.
            TaslakIsareti isaret;
            bool bilinen;
            lock (_taslakIsaretleri)
            {
                // The lookup uses the exact trimmed text. A draft edited afterwards, or flags
                // evicted past 500, leaves it unknown and therefore blocked.
                bilinen = _taslakIsaretleri.TryGetValue(t, out isaret);
            }
            if (!bilinen) return "taslağın kontrol işaretleri bilinmiyor";
            if (isaret.ElleKontrol) return "elle kontrol işaretli (" + (isaret.Sinif ?? "?") + ")";
            string sinif = Sadelestir(isaret.Sinif ?? "");
            // An empty, "?", or order/return/exchange/cancel class blocks approval even when the
            // model did not ask for a manual check.
            if (sinif == "kargo" || sinif == "iade") return "sipariş/kargo sınıfı (" + isaret.Sinif + ")";
            if (sinif.Length == 0 || sinif == "?" || sinif.Contains("kargo") || sinif.Contains("iade") || sinif.Contains("degisim") || sinif.Contains("siparis") || sinif.Contains("iptal"))
                return "sınıf belirsiz ya da sipariş/iade (" + (isaret.Sinif ?? "?") + ")";
            // The last gate before moderation: the model must have marked itself sure.
            if (!isaret.Emin) return "model emin değil (genel cevap)";
            string model = ModerasyonSorunu(t);
            if (model != null) return model;
            return null;
        }
        /// <summary>
        /// Otomatik gönderilen cevapta telefon/e-posta/link/başka iletişim kanalı/marka iddiası/kaynak
        /// ifadesi olmaz. Sorun yoksa null döner.
        /// </summary>
        public static string ModerasyonSorunu(string metin)
        {
            // Returns the first problem found, or null. The phone patterns run on the original
            // text and the other checks on lowercased or simplified text.
            if (string.IsNullOrWhiteSpace(metin)) return null;
            string ham = metin.ToLowerInvariant();
            // The first pattern covers mobile numbers written as "5xx xxx xx xx" with an optional
            // country or trunk prefix; the second covers landline-style "0 xxx xxx xx xx".
            if (System.Text.RegularExpressions.Regex.IsMatch(metin,
                    @"(\+?90[\s\-]?)?0?[\s\-]?\(?5\d{2}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}")
                || System.Text.RegularExpressions.Regex.IsMatch(metin,
                    @"\b0\s*\(?\d{3}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}\b"))
                return "telefon numarası";
            // Any text containing both "@" and "." anywhere is treated as containing an e-mail
            // address.
            if (ham.Contains("@") && ham.Contains("."))
                return "e-posta adresi";
            // Plain substring checks, so words that merely contain these fragments are also
            // caught.
            if (ham.Contains("http") || ham.Contains("www.") || ham.Contains(".com") || ham.Contains(".net"))
                return "site adresi/link";
            // Names of outside messaging and social channels block the draft.
            if (ham.Contains("whatsapp") || ham.Contains("telegram") || ham.Contains("instagram"))
                return "başka iletişim kanalı";
            // Brand claims and source phrases are matched on the simplified text, in accent-free
            // form.
            string duz = Sadelestir(metin);
            foreach (string m in MarkaIddialari)
                if (duz.Contains(m)) return "marka/orijinallik iddiası (" + m + ")";
            foreach (string k in KaynakIfadeleri)
                if (duz.Contains(k)) return "bilginin kaynağını anıyor (" + k + ")";
            return null;
        }
        /// <summary>
        /// Example: "İADE Değişim" becomes "iade degisim". The last Replace removes a standalone
        /// combining dot character if one is present.
        /// </summary>
        private static string Sadelestir(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Türkçe harfler ASCII karşılıklarına indirilir; büyük İ/I önce küçük i olur.
            return s.Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant().Replace("ı", "i").Replace("ğ", "g").Replace("ü", "u").Replace("ş", "s").Replace("ö", "o").Replace("ç", "c").Replace("̇", "");
        }

        /// <summary>
        /// Tek mağazanın cevap bekleyenlerini Trendyol'dan çeker (son 7 gün, tüm sayfalar).
        /// Başarısızlık istisna değil, Hata alanıdır.
        /// </summary>
        private static async Task<CekimSonucu> SorulariGetirAsync(TrendyolMagazaItem magaza, CancellationToken ct)
        {
            // Fetches every page of waiting questions for one store within the last seven days.
            // Errors come back in Hata with whatever rows were read before the error.
            var cikti = new CekimSonucu();
            if (magaza == null || string.IsNullOrWhiteSpace(magaza.SellerId))
            {
                cikti.Hata = "mağaza bilgisi eksik";
                return cikti;
            }

            // The window is fixed once, from now minus seven days to now in Unix milliseconds, and
            // reused for every page.
            long bitis = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            long baslangic = DateTimeOffset.Now.AddDays(-GunAraligi).ToUnixTimeMilliseconds();
            // toplam starts at 1 so at least one page is requested; each page updates it from
            // totalPages.
            int sayfa = 0, toplam = 1;
            // Toplam kayıt sayısı: çekilen satır bundan azsa liste eksik sayılır.
            long toplamKayit = -1;

            do
            {
                ct.ThrowIfCancellationRequested();
                string url = QnaKok + magaza.SellerId
                    + "/questions/filter?page=" + sayfa + "&size=" + SayfaBoyutu
                    + "&startDate=" + baslangic + "&endDate=" + bitis
                    + "&status=WAITING_FOR_ANSWER";

                try
                {
                    using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Basic authentication from "key:secret", Base64-encoded as ASCII.
                        string ham = magaza.ApiKey + ":" + magaza.ApiSecret;
                        istek.Headers.Authorization = new AuthenticationHeaderValue(
                            "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(ham)));
                        istek.Headers.TryAddWithoutValidation("User-Agent", "pazarapi_dev");
                        istek.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                        {
                            // The body is read before the status check so an error page is
                            // consumed as well.
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!yanit.IsSuccessStatusCode)
                            {
                                // Example: a 403 gives "HTTP 403 (API anahtarı pasif ya da
                                // yetkisiz) — bu mağaza atlandı".
                                cikti.Hata = "HTTP " + (int)yanit.StatusCode + (
                                    yanit.StatusCode == HttpStatusCode.Unauthorized || yanit.StatusCode == HttpStatusCode.Forbidden
                                    ? " (API anahtarı pasif ya da yetkisiz) — bu mağaza atlandı" : "");
                                return cikti;
                            }
                            var kok = Newtonsoft.Json.Linq.JObject.Parse(govde);
                            var icerik = kok["content"] as Newtonsoft.Json.Linq.JArray;
                            if (icerik == null)
                            {
                                // İçerik yoksa çekim tam sayılmaz.
                                cikti.Hata = "Trendyol beklenmeyen biçimde yanıt verdi — bu mağaza bu tur atlandı";
                                return cikti;
                            }
                            // A missing or null totalPages means one page, and 0 is raised to 1.
                            toplam = kok["totalPages"] == null || kok["totalPages"].Type == Newtonsoft.Json.Linq.JTokenType.Null
                                ? 1 : Math.Max(1, (int)kok["totalPages"]);
                            long te;
                            // totalElements is kept only when it parses as an integer; otherwise
                            // the completeness check below is skipped.
                            if (kok["totalElements"] != null
                                && long.TryParse(kok["totalElements"].ToString(),
                                    NumberStyles.Integer, CultureInfo.InvariantCulture, out te))
                                toplamKayit = te;

                            // Rows are appended page by page, so rows from earlier pages stay when
                            // a later page fails.
                            foreach (Newtonsoft.Json.Linq.JToken parca in icerik)
                                cikti.Satirlar.Add(SoruyuAyikla(parca, magaza));
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // kapama iptali dışta ele alınır
                }
                catch (Exception ex)
                {
                    // A client timeout is reported as a timeout; other errors, including JSON
                    // parse errors, report their own message.
                    cikti.Hata = ex is OperationCanceledException ? "Trendyol zamanında yanıt vermedi (zaman aşımı) — bu mağaza bu tur atlandı" : ex.Message;
                    return cikti;
                }

                // The loop also stops if the token is cancelled between pages, which the check
                // below reports as an interrupted fetch.
                sayfa++;
            } while (sayfa < toplam && !ct.IsCancellationRequested);

            // Completeness check. Example: totalElements 120 with 100 rows read gives "liste eksik
            // geldi (100/120)", so the store is not complete.
            if (sayfa < toplam)
                cikti.Hata = "çekim yarıda kesildi";
            else if (toplamKayit >= 0 && cikti.Satirlar.Count < toplamKayit)
                cikti.Hata = "liste eksik geldi (" + cikti.Satirlar.Count.ToString() + "/" + toplamKayit.ToString() + ")";
            return cikti;
        }

        /// <summary>
        /// Maps one JSON question to a database row. A missing id gives 0; creationDate becomes
        /// local time only when it is a positive millisecond value; an answer may be an object with
        /// "text" or a plain value.
        /// </summary>
        private static TrendyolSorularDb.SoruSatiri SoruyuAyikla(Newtonsoft.Json.Linq.JToken s, TrendyolMagazaItem magaza)
        {
            var satir = new TrendyolSorularDb.SoruSatiri
            {
                MagazaId = magaza.SellerId,
                MagazaAdi = magaza.MagazaAdi,
                SoruId = s["id"] == null ? 0 : (long)s["id"],
                Musteri = Metin(s["userName"]),
                UrunAdi = Metin(s["productName"]),
                UrunKodu = Metin(s["productMainId"]),
                SoruMetni = Metin(s["text"]),
                Durum = Metin(s["status"]),
                WebUrl = Metin(s["webUrl"]),
                ResimUrl = Metin(s["imageUrl"]),
                RedSebebi = Metin(s["reason"]),
            };
            if (s["creationDate"] != null && s["creationDate"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                && long.TryParse(s["creationDate"].ToString(), NumberStyles.Any,
                                 CultureInfo.InvariantCulture, out long milisaniye) && milisaniye > 0)
                satir.OlusmaTarihi = DateTimeOffset.FromUnixTimeMilliseconds(milisaniye).LocalDateTime;
            Newtonsoft.Json.Linq.JToken cevap = s["answer"];
            if (cevap != null && cevap.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                satir.CevapMetni = cevap.Type == Newtonsoft.Json.Linq.JTokenType.Object
                    ? Metin(cevap["text"]) : Metin(cevap);
            return satir;
        }

        /// <summary>
        /// Returns the trimmed token text, or null for a missing, null or blank token.
        /// </summary>
        private static string Metin(Newtonsoft.Json.Linq.JToken t)
        {
            if (t == null || t.Type == Newtonsoft.Json.Linq.JTokenType.Null) return null;
            string v = t.ToString();
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
        /// <summary>
        /// Merges the marketplace image with the product images in the same way as MobilSoruKur,
        /// but returns only the primary image.
        /// </summary>
        internal static string GorselleriBirlestir(TrendyolSoruCevapAi.UrunBilgisi urun, string trendyolResmi)
        {
            string birincil, tumu;
            SoruGorselleri.Birlestir(SoruGorselleri.Bol(trendyolResmi), urun?.Resimler,
                urun != null && urun.Bulundu && urun.KesinEslesme, out birincil, out tumu);
            return birincil;
        }
        /// <summary>
        /// Matched as substrings of the simplified question text; any hit blocks auto-approval.
        /// </summary>
        private static readonly string[] ElleKontrolSozcukleri = new[]
        {
            "marka", "orijinal", "orjinal", "sahte", "taklit", "cakma", "replika", "muadil", "garanti"
        };

        // Soruda iade/değişim şikâyeti kalıpları (sadeleştirilmiş metin üzerinde).
        private static readonly System.Text.RegularExpressions.Regex IadeSikayetiDeseni =
            new System.Text.RegularExpressions.Regex(
                @"(?<![a-z0-9])(?:farkli|yanlis|eksik|kirik|hasarli|bozuk|defolu|yirtik|lekeli|kusurlu|arizali|ezik|cizik|kullanilmis)\s+(?:geldi|gelmis|gonderil|gonderdi|cikti|ulasti)|(?<![a-z0-9])geri\s+(?:gonder|yolla|iade)|(?<![a-z0-9])degistir\w*\s+(?:istiyorum|istiyoruz|isterim|istedim)|(?<![a-z0-9])renk\w*\s+(?:\S+\s+){0,2}farkli|(?<![a-z0-9])para\w*\s+(?:iade|geri)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Taslakta iade/talep/müşteri hizmetleri yönlendirmesi kalıpları.
        private static readonly System.Text.RegularExpressions.Regex IadeYonlendirmesiDeseni =
            new System.Text.RegularExpressions.Regex(
                @"(?<![a-z0-9])(?:tale[pb]\w*\s+(?:olustur|ac)|talebiniz|geri\s+(?:gonder|yolla|iade)|siparislerim|basvur\w*|iletisime\s+gec\w*|musteri\s+hizmet\w*)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Matched against the simplified draft in ModerasyonSorunu; any hit blocks auto-approval
        /// as a brand or authenticity claim.
        /// </summary>
        private static readonly string[] MarkaIddialari = new[] { "orijinal", "orjinal", "garanti", "muadil", "replika", "sahte" };
        // Cevapta bilginin kaynağını anan ifadeler.
        private static readonly string[] KaynakIfadeleri = new[] { "internet", "yorumlara gore", "yorumlarda", "yorumlardan", "musteri yorum", "kullanici yorum", "arastirma", "yapay zeka", "gorselde", "gorsellerde", "gorselden", "gorsellerden", "diger satici", "arama sonuc", "kaynaklara gore", "web sitesi" };

        /// <summary>
        /// The model's check flags for one draft, stored by TaslakIsaretiniSakla and read by
        /// OtoOnayEngeli.
        /// </summary>
        private sealed class TaslakIsareti
        {
            public bool ElleKontrol;
            public bool Emin;
            public string Sinif;
        }
        /// <summary>
        /// Outcome of one question attempt. Gonderilemedi keeps the retry trace, and the other
        /// three outcomes remove it.
        /// </summary>
        private enum IslemDurumu { Gonderildi, Gonderilemedi, Kapandi, Vazgecildi }
        /// <summary>
        /// Returned by BirSoruyuIsleAsync and read by SonucuIsle.
        /// </summary>
        private sealed class IslemSonucu
        {
            public IslemDurumu Durum;
            public string KisaHata;     // deneme kaydına yazılır
            /// <summary>
            /// Set when the bridge found no key for the store, so SonucuIsle stops that store for
            /// the rest of the round.
            /// </summary>
            public bool AnahtarsizMagaza;
        }
        /// <summary>
        /// Per-store state for one round's sending passes, rebuilt every round.
        /// </summary>
        private sealed class MagazaBaglami
        {
            public TrendyolMagazaItem Magaza;
            public TrendyolSorularDb.MagazaAyar Ayar;
            /// <summary>
            /// Once set, every later pass and loop skips this store until the round ends.
            /// </summary>
            public bool Anahtarsiz;
            // Turun mağaza bazlı sayaçları (özet için).
            public int Gonderilen, SessizTek, SessizParti, KapaliCikan, Vazgecilen, Iletilemeyen;
        }
        /// <summary>Tek mağazanın bir turluk çekim sonucu.</summary>
        private sealed class CekimSonucu
        {
            /// <summary>
            /// Null or blank means the fetch was complete.
            /// </summary>
            public string Hata;
            public bool Tam => string.IsNullOrWhiteSpace(Hata);
            /// <summary>
            /// Holds parsed rows even when Hata is set, so the caller can save partial pages.
            /// </summary>
            public List<TrendyolSorularDb.SoruSatiri> Satirlar = new List<TrendyolSorularDb.SoruSatiri>();
        }
    }
}
