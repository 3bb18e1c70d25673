/*
 * Sends a batch of supplier products to every Amazon store that has the supplier selected.
 * MagazaBaglamlariKurAsync runs first and builds one context per store, with an API client and the
 * store's local SQLite settings; PartiGonderAsync then takes each product through blacklist,
 * stock, category, brand and profit-rule filters and resolves its SKU. An existing ASIN gets an
 * offer-only PUT. Otherwise a new product body is built, its required schema fields are filled
 * (optionally with AI suggestions), and variants are linked to a parent listing. A successful send
 * records the SKU's listing type so later batches skip it, and a failed new card is kept as a
 * draft. A static image-conversion cache and one shared HttpClient are used by all calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public static class AmazonGonderimYardimcisi
    {
        /// <summary>
        /// Each method opens its own short-lived connection with this string. The busy timeout
        /// makes a locked database wait up to 15000 ms instead of failing at once.
        /// </summary>
        private const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        /// <summary>
        /// Pause in milliseconds after every listing PUT, including parent-card PUTs and repair
        /// resends, so consecutive requests to the listing API are spaced out.
        /// </summary>
        private const int IstekArasiMs = 350;

        // Webp çeviricinin merkezdeki adresi
        private const string ResimCeviriciUrl = "https://merkez.example/opencart_pazaryeri_entegrasyonu/resim_cevir.php";

        // Aynı görselin oturum boyunca yeniden çevrilmemesi için bellek içi önbellek
        // (başarısız çevrimler null olarak tutulur).
        private static readonly Dictionary<string, string> _kaliciGorselOnbellek = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by the image converter and the new-card notice. Each request gets its own timeout
        /// through a CancellationTokenSource, so the client's own Timeout is never relied on.
        /// </summary>
        private static readonly HttpClient _merkezHttp = new HttpClient();

        // Yeni Kart açıldığında kaydın bildirildiği merkez
        private const string MerkezUrl = "https://merkez.example/opencart_pazaryeri_entegrasyonu/eslestirme_onbellek.php";

        /// <summary>Saf marka kararı: 'genel' → Genel; 'sabit' → ayarlı marka (boşsa ürün markası);
        /// diğer tüm durumlar (urun / belirsiz) → ürün markası. İstek başına DB okuması yapmaz.</summary>
        public static string EfektifMarkaHesapla(string mod, string deger, string urunMarka)
        {
            // Mode comparisons ignore case. Examples: ("SABIT", " X ", "Y") gives "X"; ("sabit",
            // "", "Y") falls through and gives "Y"; ("urun", _, "  ") gives "Genel".
            if (string.Equals(mod, "genel", StringComparison.OrdinalIgnoreCase))
                return "Genel";
            if (string.Equals(mod, "sabit", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(deger))
                return deger.Trim();
            return string.IsNullOrWhiteSpace(urunMarka) ? "Genel" : urunMarka.Trim();
        }

        /// <summary>Mağaza + tedarikçi için kayıtlı marka ayarını okur; yoksa ("urun", "").</summary>
        public static async Task<(string mod, string deger)> MarkaAyariOkuAsync(string magazaId, string tedarikci)
        {
            try
            {
                // The key combines store and supplier as "marka_ayari::{store}::{supplier}". The
                // default "" makes a missing setting fall through to ("urun", "").
                string json = await AmazonYerelDb.GenelAyarOkuAsync("marka_ayari::" + magazaId + "::" + tedarikci, "").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    JObject ayar = JObject.Parse(json);
                    // Missing fields fall back one by one. For example {"mod":"sabit"} gives
                    // ("sabit", ""), which EfektifMarkaHesapla then treats as "use the product
                    // brand".
                    return (ayar["mod"]?.ToString() ?? "urun", ayar["deger"]?.ToString() ?? "");
                }
            }
            catch { }
            // Reached when the setting is empty or when reading or parsing it threw; those
            // exceptions are swallowed.
            return ("urun", "");
        }

        /// <summary>Süresi geçmemiş Amazon mağazalarından, bu tedarikçinin seçili olduğu her biri için
        /// API istemcisi ve ayarlarıyla bir bağlam kurar.</summary>
        public static async Task<List<MagazaBaglami>> MagazaBaglamlariKurAsync(HttpClient http, string tedarikci, CancellationToken ct)
        {
            // Returned empty, never null, when the store list can't be fetched or parsed.
            var sonuc = new List<MagazaBaglami>();
            AmazonMagazaManager mgr = new AmazonMagazaManager(http);
            string cevap = await mgr.FetchNonExpiredAmazonMagazaDetailsAsync().ConfigureAwait(false);

            JObject bagJson;
            // An unparsable store-list response yields an empty list rather than an exception.
            try { bagJson = JObject.Parse(cevap); }
            catch { return sonuc; }
            if (bagJson["success"] == null || !bagJson["success"].Value<bool>()) return sonuc;
            // Without a "magazalar" array there is nothing to build, so the empty list is
            // returned.
            JArray magazalar = bagJson["magazalar"] as JArray;
            if (magazalar == null) return sonuc;

            foreach (JToken mag in magazalar)
            {
                // Cancellation is checked once per store, before its database lookup and token
                // request.
                ct.ThrowIfCancellationRequested();
                string magazaId = mag["magaza_id"]?.ToString();
                string magazaAdi = mag["magaza_adi"]?.ToString();
                if (string.IsNullOrWhiteSpace(magazaId)) continue;

                // Store key used by every local table, in the form "[name, id]"; for example name
                // "Shop" and id "12" give "[Shop, 12]". VaryantliAnaKayitMiAsync builds the same
                // string, and both must match what the settings screens stored.
                string magazaForDb = "[" + magazaAdi + ", " + magazaId + "]";
                bool secili;
                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SQLiteCommand(@"
SELECT 1 FROM magaza_tedarikci_secimi
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaForDb);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        // ExecuteScalar returns null when no row matches, so any returned row
                        // means the supplier is selected for this store.
                        secili = await cmd.ExecuteScalarAsync().ConfigureAwait(false) != null;
                    }
                }
                // Stores that don't have this supplier selected are skipped before any token is
                // requested.
                if (!secili) continue;

                var baglam = new MagazaBaglami { MagazaId = magazaId, MagazaAdi = magazaAdi, MagazaForDb = magazaForDb };
                try
                {
                    // The first token is fetched with false. The client also gets a callback for
                    // this store that calls the same method with true; the callback ignores its
                    // token argument.
                    string accessToken = await AmazonMagazaManager.AccessTokenAlAsync(http, magazaId, false).ConfigureAwait(false);
                    string mid = magazaId;
                    baglam.Api = new AmazonApiClient(accessToken, magazaId, ct2 => AmazonMagazaManager.AccessTokenAlAsync(http, mid, true));
                }
                catch
                {
                    // A store whose token can't be obtained is dropped silently, and the rest of
                    // the batch continues without it.
                    continue;
                }
                // Settings are loaded before the context is added, so every returned context has
                // its filters and brand mode filled in.
                await BaglamAyarlariniTazeleAsync(baglam, tedarikci).ConfigureAwait(false);
                sonuc.Add(baglam);
            }
            return sonuc;
        }

        /// <summary>Kara liste, kritik stok, izinli kategori/marka, yeni kart açma ve marka ayarlarını yeniden okur.</summary>
        public static async Task BaglamAyarlariniTazeleAsync(MagazaBaglami b, string tedarikci)
        {
            // A fresh set on every refresh. If the blacklist database can't be read, the catch
            // below leaves it empty and nothing is blacklisted.
            b.KaraListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The blacklist lives in its own database file, separate from the main connection
                // string.
                using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
                {
                    await klConn.OpenAsync().ConfigureAwait(false);
                    using (var klCmd = new SQLiteCommand("SELECT urun_kodu FROM kara_liste WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t;", klConn))
                    {
                        klCmd.Parameters.AddWithValue("@m", b.MagazaForDb);
                        klCmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        using (var rdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await rdr.ReadAsync().ConfigureAwait(false))
                            {
                                string kod = rdr["urun_kodu"]?.ToString();
                                // Codes are trimmed, and the set ignores case, so " ab1 " in the
                                // table blocks product code "AB1".
                                if (!string.IsNullOrWhiteSpace(kod)) b.KaraListe.Add(kod.Trim());
                            }
                        }
                    }
                }
            }
            catch { }

            // Unlike the blacklist read, failures here are not caught and propagate to the caller.
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(@"
SELECT kritik_stok_magaza_tedarikci FROM magaza_tedarikci_secimi
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", b.MagazaForDb);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    object kritik = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // Null, DBNull or a non-integer becomes 0. PartiGonderAsync applies the
                    // threshold only when it is above 0, so 0 means no critical-stock limit.
                    b.KritikStok = kritik != null && kritik != DBNull.Value && int.TryParse(kritik.ToString(), out int kritikDeger) ? kritikDeger : 0;
                }
            }

            // Empty category and brand sets mean "no restriction": PartiGonderAsync checks an
            // allow list only when its Count is greater than 0.
            b.IzinliKategoriler = await AmazonYerelDb.SatisKategorileriGetirAsync(b.MagazaId, tedarikci).ConfigureAwait(false);
            b.IzinliMarkalar = await AmazonYerelDb.SatisMarkalariGetirAsync(b.MagazaId, tedarikci).ConfigureAwait(false);
            b.YeniKartAcma = await AmazonYerelDb.YeniKartAcmaGetirAsync(b.MagazaId).ConfigureAwait(false);
            // The brand mode is copied onto the context so EfektifMarka decides per product
            // without another database read.
            var marka = await MarkaAyariOkuAsync(b.MagazaId, tedarikci).ConfigureAwait(false);
            b.MarkaMod = marka.mod;
            b.MarkaDeger = marka.deger;
        }

        /// <summary>Partideki ürünleri her mağazaya süzgeçlerden geçirerek gönderir: mevcut ASIN'e teklif
        /// ya da (izin varsa) yeni kart. Başarısız yeni kartlar taslak olarak saklanır.</summary>
        public static async Task<(int gonderilen, int fark, int filtre, int hatali, int yenikart)> PartiGonderAsync(
            List<MagazaBaglami> magazalar, string tedarikci, List<GonderilecekUrun> parti, Action<string> log, CancellationToken ct, bool ayrintiliLog = false)
        {
            // Each (store, product) pair that finishes processing increments exactly one of
            // gonderilen, fark, filtre or hatali. yenikart counts the new cards among gonderilen.
            int gonderilen = 0, fark = 0, filtre = 0, hatali = 0, yenikart = 0;
            // New-card data is cached by product key for this call, so the description and images
            // are read once even when several stores open the same card.
            var kartVerileri = new Dictionary<string, (string aciklama, List<string> gorseller, string renk, string beden)>(StringComparer.Ordinal);
            // First-round AI suggestions cached by product key. The cached dictionary is later
            // extended by the extra rounds, so later stores start from the accumulated
            // suggestions.
            var aiOneriler = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

            bool aiAcik = false;
            // The default "1" turns AI on when the setting is missing; a read failure leaves it
            // off.
            try { aiAcik = await AmazonYerelDb.GenelAyarOkuAsync("__ai_teyit", "1").ConfigureAwait(false) == "1"; }
            catch { }

            // Stores form the outer loop, so the whole batch is tried against one store before the
            // next store starts.
            foreach (MagazaBaglami mb in magazalar)
            {
                foreach (GonderilecekUrun u in parti)
                {
                    ct.ThrowIfCancellationRequested();
                    // Filter reasons are logged only for new-card items or in verbose mode;
                    // filtered plain offers are otherwise only counted.
                    bool filtreLogu = u.YeniKart || ayrintiliLog;

                    // For a variant, the part of the key before '|' is the main product code. For
                    // example "ABC|123" also checks "ABC", so blacklisting a parent blocks all of
                    // its variants.
                    if (mb.KaraListe.Contains(u.OrijinalKod) || (u.VaryantMi && mb.KaraListe.Contains(u.Anahtar.Split('|')[0])))
                    {
                        filtre++;
                        if (filtreLogu) log?.Invoke("[FİLTRE] " + u.Ad + " → kara listede (" + mb.MagazaAdi + ")");
                        continue;
                    }

                    int stok = u.Stok;
                    // Stock must be positive and, when a threshold is set, strictly above it. For
                    // example stock 3 with threshold 5 is filtered; with threshold 0 only stock ≤
                    // 0 is filtered.
                    if (stok <= 0 || (mb.KritikStok > 0 && stok <= mb.KritikStok))
                    {
                        filtre++;
                        if (filtreLogu) log?.Invoke("[FİLTRE] " + u.Ad + " → stok/kritik stok engeli (stok " + stok + ", kritik eşik " + mb.KritikStok + ")");
                        continue;
                    }

                    // The full category path must appear in the allow list exactly; a null path is
                    // compared as "".
                    if (mb.IzinliKategoriler.Count > 0 && !mb.IzinliKategoriler.Contains(u.KategoriYolu ?? ""))
                    {
                        filtre++;
                        if (filtreLogu) log?.Invoke("[FİLTRE] " + u.Ad + " → kategori izin listesinde değil (Ayarlar): " + u.KategoriYolu);
                        continue;
                    }

                    // The product brand is trimmed before the lookup, and a null brand is compared
                    // as "".
                    if (mb.IzinliMarkalar.Count > 0 && !mb.IzinliMarkalar.Contains((u.Marka ?? "").Trim()))
                    {
                        filtre++;
                        if (filtreLogu) log?.Invoke("[FİLTRE] " + u.Ad + " → marka izin listesinde değil (Ayarlar): " + u.Marka);
                        continue;
                    }

                    // One connection per product that passed the filters. Pricing, SKU resolution,
                    // new-card data and variant queries all share it.
                    using (var conn = new SQLiteConnection(OpenCartConnStr))
                    {
                        await conn.OpenAsync().ConfigureAwait(false);

                        // The result is the final sale price, not a ratio. Null means no profit
                        // rule covers this base price, which is counted as a filter.
                        decimal? adj = await KarOrani4AdimAsync(conn, mb.MagazaForDb, tedarikci, u.KategoriYolu ?? "", u.Marka ?? "", u.BazFiyat).ConfigureAwait(false);
                        if (!adj.HasValue)
                        {
                            filtre++;
                            if (filtreLogu) log?.Invoke("[FİLTRE] " + u.Ad + " → kâr oranı zinciri eşleşmedi: fiyatı " + u.BazFiyat + " olan ürünü kapsayan kayıt yok (Kâr Oranları ekranı)");
                            continue;
                        }

                        // SkuCozAsync returns "" when the random-code lookup throws. That is
                        // counted as an error, not as a filter.
                        string sku = await SkuCozAsync(conn, mb.MagazaForDb, tedarikci, u.OrijinalKod, u.VaryantMi).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(sku))
                        {
                            hatali++;
                            if (ayrintiliLog) log?.Invoke("[NEDEN] " + u.Ad + " → SKU çözülemedi (kod değiştirme ayarı sonrası boş).");
                            continue;
                        }

                        // Any listing type recorded for this store and SKU means an earlier send
                        // succeeded, since success is what records it below. The pair is counted
                        // as fark and no request is made.
                        string mevcutTip = await AmazonYerelDb.ListingTipiGetirAsync(mb.MagazaId, sku).ConfigureAwait(false);
                        if (mevcutTip != null)
                        {
                            fark++;
                            if (ayrintiliLog) log?.Invoke("[FARK] " + u.Ad + " → bu mağazaya ZATEN gönderilmiş (SKU " + sku + ", tip " + mevcutTip + "); tekrar istek atılmadı.");
                            continue;
                        }

                        // Declared outside the try so the repair step can reuse it. It stays null
                        // if the try fails before the assignment, and the repair then builds a
                        // minimal replacement.
                        AmazonSemaDoldurucu.YerelVeri yeniKartYerel = null;
                        JObject govde;
                        string kayitTipi;

                        if (u.YeniKart)
                        {
                            // Unlike the other filters, a disabled new-card setting is always
                            // logged, verbose mode or not.
                            if (!mb.YeniKartAcma)
                            {
                                filtre++;
                                log?.Invoke("[FİLTRE] " + u.Ad + " → Yeni Kart Açma KAPALI (" + mb.MagazaAdi + " - Ayarlar'dan açın)");
                                continue;
                            }

                            // Description and images for a new card come from the main product
                            // row, even for a variant.
                            string anaKod = (u.Anahtar ?? "").Split('|')[0];
                            if (!kartVerileri.TryGetValue(u.Anahtar, out var veri))
                            {
                                veri = await YeniKartVerisiAlAsync(conn, tedarikci, anaKod).ConfigureAwait(false);
                                kartVerileri[u.Anahtar] = veri;
                            }

                            // Webp images are converted through the central converter. The card is
                            // skipped when none remain or when any image is not https.
                            List<string> gorseller = await GorselleriAmazonaUygunlaAsync(veri.gorseller, log).ConfigureAwait(false);
                            if (gorseller.Count == 0 || gorseller.Exists(g => !g.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                            {
                                filtre++;
                                log?.Invoke("[AMZ-PARTI][ATLA] " + u.Ad + " → yeni kart için geçerli (https/jpeg) görsel yok");
                                continue;
                            }

                            // Brand follows the store's brand mode ("genel", "sabit" or product
                            // brand).
                            string marka = mb.EfektifMarka(u.Marka);
                            string urunAdi = u.VaryantMi
                                ? UrunAdiKelimeKurali.UygulaVaryantli("Amazon", mb.MagazaForDb, tedarikci, u.Ad, anaKod)
                                : UrunAdiKelimeKurali.Uygula("Amazon", mb.MagazaForDb, tedarikci, u.Ad, anaKod);
                            govde = Ana_form.AmazonYeniKartGovdesi(u.TipOnerisi, urunAdi, marka, veri.aciklama, u.Barkod, gorseller, adj.Value, stok, null, null);
                            kayitTipi = u.TipOnerisi;

                            try
                            {
                                // Local values for schema filling. The price is written in
                                // invariant form, so 129.90m becomes "129.90".
                                var yerelVeri = new AmazonSemaDoldurucu.YerelVeri
                                {
                                    Renk = veri.renk,
                                    Beden = veri.beden,
                                    Marka = marka,
                                    UrunKodu = u.OrijinalKod,
                                    Fiyat = adj.Value.ToString(CultureInfo.InvariantCulture)
                                };
                                yeniKartYerel = yerelVeri;

                                // From its use here, Item1 is the number of fields filled and
                                // Item2 the names still missing after the pass.
                                var sd = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(mb.Api, u.TipOnerisi, govde, yerelVeri, ct, null).ConfigureAwait(false);
                                int aiDoldurulan = 0;

                                // AI is consulted only when required fields are still missing and
                                // the AI setting is on.
                                if (sd.Item2.Count > 0 && aiAcik)
                                {
                                    // Only the first store asks the AI for this product; later
                                    // stores reuse the cached suggestions.
                                    if (!aiOneriler.TryGetValue(u.Anahtar, out var ai))
                                    {
                                        var istekler = await AmazonSemaDoldurucu.EksikZorunluAlanlarAsync(mb.Api, u.TipOnerisi, govde, ct).ConfigureAwait(false);
                                        ai = await AmazonAiDoldurucu.OnerAlAsync(u.Ad, u.TipOnerisi, istekler, log, ct, veri.aciklama).ConfigureAwait(false);
                                        aiOneriler[u.Anahtar] = ai;
                                    }
                                    if (ai.Count > 0)
                                    {
                                        var aiSonuc = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(mb.Api, u.TipOnerisi, govde, yerelVeri, ct, ai).ConfigureAwait(false);
                                        aiDoldurulan = aiSonuc.Item1;
                                        // Counts are added up, while the missing list is replaced
                                        // by the latest pass's result.
                                        sd = (sd.Item1 + aiSonuc.Item1, aiSonuc.Item2);
                                    }

                                    // Hâlâ eksik kalan ve daha önce sorulmamış alanlar için en fazla iki ek tur
                                    var sorulanlar = new HashSet<string>(ai.Keys, StringComparer.Ordinal);
                                    // At most two extra rounds; the loop also stops as soon as
                                    // nothing required is missing.
                                    for (int aiTur = 0; aiTur < 2 && sd.Item2.Count > 0; aiTur++)
                                    {
                                        var yeniIstekler = (await AmazonSemaDoldurucu.EksikZorunluAlanlarAsync(mb.Api, u.TipOnerisi, govde, ct).ConfigureAwait(false))
                                            .Where(i => !sorulanlar.Contains(i.Ad)).ToList();
                                        // Stop when every missing field has already been asked;
                                        // asking again would repeat the same question.
                                        if (yeniIstekler.Count == 0) break;
                                        foreach (var istek in yeniIstekler) sorulanlar.Add(istek.Ad);

                                        var ekOneriler = await AmazonAiDoldurucu.OnerAlAsync(u.Ad, u.TipOnerisi, yeniIstekler, log, ct, veri.aciklama).ConfigureAwait(false);
                                        if (ekOneriler.Count == 0) break;
                                        // Merged into the cached dictionary itself, so these
                                        // answers also reach later stores and the final passes
                                        // below.
                                        foreach (var kv in ekOneriler) ai[kv.Key] = kv.Value;

                                        var turSonuc = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(mb.Api, u.TipOnerisi, govde, yerelVeri, ct, ai).ConfigureAwait(false);
                                        aiDoldurulan += turSonuc.Item1;
                                        sd = (sd.Item1 + turSonuc.Item1, turSonuc.Item2);
                                    }

                                    // After the rounds, TamamlaAsync runs and one more fill pass
                                    // applies all suggestions; its missing list becomes the final
                                    // one shown in the log.
                                    await AmazonSemaDoldurucu.TamamlaAsync(mb.Api, u.TipOnerisi, govde, yerelVeri, u.Ad, veri.aciklama, ai, log, ct, 2).ConfigureAwait(false);
                                    var sonDoldurma = await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(mb.Api, u.TipOnerisi, govde, yerelVeri, ct, ai).ConfigureAwait(false);
                                    sd = (sd.Item1 + sonDoldurma.Item1, sonDoldurma.Item2);
                                }

                                // Nothing is logged when the schema pass neither filled nor left
                                // any field.
                                if (sd.Item1 > 0 || sd.Item2.Count > 0)
                                {
                                    log?.Invoke("[YENİ KART][ŞEMA] " + u.Ad + " → " + sd.Item1 + " zorunlu alan dolduruldu"
                                        + (aiDoldurulan > 0 ? " (" + aiDoldurulan + " AI)" : "")
                                        + (sd.Item2.Count > 0 ? " | VERİ GEREKEN: " + string.Join(", ", sd.Item2) : ""));
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch { }

                            // A failed family link is ignored, and the variant is then sent as a
                            // standalone card.
                            if (u.VaryantMi)
                            {
                                try { await AileyeBaglaAsync(conn, mb, tedarikci, u, govde, log, ct).ConfigureAwait(false); }
                                catch (OperationCanceledException) { throw; }
                                catch { }
                            }
                        }
                        else
                        {
                            // An existing ASIN gets only an offer body carrying price, stock and
                            // condition.
                            govde = TeklifGovdesi(u.Asin, u.ProductType, adj.Value, stok);
                            kayitTipi = u.ProductType;
                        }

                        // The pause follows every PUT, whether or not it succeeded.
                        var putSonuc = await PutSonucAsync(mb.Api, sku, govde, log, ct, ayrintiliLog).ConfigureAwait(false);
                        await Task.Delay(IstekArasiMs, ct).ConfigureAwait(false);

                        bool basarili = putSonuc.Item1;
                        // Repair runs only for new cards whose rejection came with an issues
                        // array. Auth and transport failures return null issues and skip repair.
                        if (!basarili && u.YeniKart && putSonuc.Item2 != null)
                            basarili = await EksikAlanTedavisiAsync(mb.Api, u, sku, govde, putSonuc.Item2, aiAcik, yeniKartYerel, log, ct).ConfigureAwait(false);

                        if (basarili)
                        {
                            gonderilen++;
                            if (u.YeniKart)
                            {
                                yenikart++;
                                log?.Invoke("[AMZ-PARTI][YENİ KART] " + mb.MagazaAdi + " → " + u.Ad + " (" + u.TipOnerisi + ")");
                                // Not awaited, so a slow notice never holds up the batch; the
                                // method swallows its own errors.
                                _ = YeniKartMerkezIslemleriAsync(mb.MagazaId, sku, u.Anahtar, u.Ad, kayitTipi, u.Barkod);
                            }
                            // Recording the type, or "PRODUCT" when empty, is what makes later
                            // batches treat this SKU as already sent.
                            await AmazonYerelDb.ListingTipiKaydetAsync(mb.MagazaId, sku, string.IsNullOrWhiteSpace(kayitTipi) ? "PRODUCT" : kayitTipi).ConfigureAwait(false);
                            // Removes any draft left by an earlier failed attempt for this store
                            // and SKU; a failure here is ignored.
                            try { await AmazonYerelDb.YeniKartTaslakSilAsync(mb.MagazaId, sku).ConfigureAwait(false); }
                            catch { }
                        }
                        else
                        {
                            hatali++;
                            if (u.YeniKart)
                            {
                                try
                                {
                                    // The draft stores the body as it was last sent, including any
                                    // changes the repair step made to it in place.
                                    await AmazonYerelDb.YeniKartTaslakKaydetAsync(mb.MagazaId, mb.MagazaAdi, sku, tedarikci, u.Ad, kayitTipi, govde.ToString(Formatting.None)).ConfigureAwait(false);
                                    log?.Invoke("[YENİ KART][TASLAK] " + u.Ad + " → Özellik Düzenleme ekranına kaydedildi (elle tamamlanabilir)");
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            return (gonderilen, fark, filtre, hatali, yenikart);
        }

        /// <summary>Yeni kart için ürün tablosundan açıklama, renk, beden ve en fazla 10 görseli okur.</summary>
        internal static async Task<(string aciklama, List<string> gorseller, string renk, string beden)> YeniKartVerisiAlAsync(SQLiteConnection conn, string tedarikci, string anaKod)
        {
            // All values stay empty when no product row matches.
            string aciklama = "";
            string renk = "";
            string beden = "";
            var gorseller = new List<string>();

            // When several rows share the code and supplier, the newest one (highest rowid) is
            // used.
            using (var cmd = new SQLiteCommand(@"
SELECT aciklama, renk, beden,
       resim_1, resim_2, resim_3, resim_4, resim_5,
       resim_6, resim_7, resim_8, resim_9, resim_10
FROM urun_tablosu
WHERE urun_kodu = @k AND kaynak_adi = @t
ORDER BY rowid DESC LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@k", anaKod ?? "");
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        aciklama = rdr["aciklama"]?.ToString()?.Trim() ?? "";
                        renk = rdr["renk"]?.ToString()?.Trim() ?? "";
                        beden = rdr["beden"]?.ToString()?.Trim() ?? "";
                        // Reads resim_1 through resim_10 in order and skips blank ones, so the
                        // list keeps column order but may be shorter than 10.
                        for (int i = 1; i <= 10; i++)
                        {
                            string resim = rdr["resim_" + i]?.ToString();
                            if (!string.IsNullOrWhiteSpace(resim)) gorseller.Add(resim.Trim());
                        }
                    }
                }
            }

            return (aciklama, gorseller, renk, beden);
        }

        /// <summary>Varyantlı yeni kartı bir ana karta (gerekirse önce açarak) bağlar ve varyant
        /// değerleri ile görsellerini gövdeye yazar.</summary>
        private static async Task AileyeBaglaAsync(SQLiteConnection conn, MagazaBaglami mb, string tedarikci, GonderilecekUrun u, JObject govde, Action<string> log, CancellationToken ct)
        {
            string anaKod = (u.Anahtar ?? "").Split('|')[0];
            // The variant row is matched by the item's OrijinalKod used as the variant barcode. No
            // row means nothing to link.
            VaryantVerisi vv = await VaryantVerisiAlAsync(conn, tedarikci, anaKod, u.OrijinalKod).ConfigureAwait(false);
            if (vv == null) return;

            string parca1 = TemaParcasi(vv.Baslik1);
            string parca2 = TemaParcasi(vv.Baslik2);
            // Every non-empty heading must map to COLOR or SIZE. "Renk"/"Beden" gives COLOR and
            // SIZE; "Renk"/"Malzeme" aborts; "Renk"/"" gives COLOR alone.
            if (parca1 == null && !string.IsNullOrWhiteSpace(vv.Baslik1)) return;
            if (parca2 == null && !string.IsNullOrWhiteSpace(vv.Baslik2)) return;
            if (parca1 == null && parca2 == null) return;

            // A null or empty theme means the schema had no theme covering these parts, so the
            // variant stays unlinked.
            string tema = await TemaSecAsync(mb.Api, u.TipOnerisi, parca1, parca2, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(tema)) return;

            // The parent SKU is the main code resolved as a non-variant plus "-PRT". For example
            // main SKU "PRE-ABC" gives "PRE-ABC-PRT".
            string anaSku = await SkuCozAsync(conn, mb.MagazaForDb, tedarikci, anaKod, false).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(anaSku)) return;
            string parentSku = anaSku + "-PRT";

            // The parent is opened only when no listing type is recorded for its SKU, so the first
            // variant sent to a store creates it and later variants reuse it.
            if (await AmazonYerelDb.ListingTipiGetirAsync(mb.MagazaId, parentSku).ConfigureAwait(false) == null)
            {
                // The parent takes the main product's name and falls back to the variant's own
                // name when that is blank.
                string anaAd = string.IsNullOrWhiteSpace(vv.AnaAd) ? u.Ad : vv.AnaAd;
                var pAttrs = new JObject();
                pAttrs["item_name"] = MetinAttr(UrunAdiKelimeKurali.Uygula("Amazon", mb.MagazaForDb, tedarikci, anaAd, anaKod));
                pAttrs["brand"] = MetinAttr(mb.EfektifMarka(u.Marka));
                pAttrs["parentage_level"] = TekAttr("parent");
                pAttrs["variation_theme"] = new JArray(new JObject { ["name"] = tema, ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                // The parent is declared exempt from a product identifier.
                pAttrs["supplier_declared_has_product_identifier_exemption"] = TekAttr(true);
                var pGovde = new JObject { ["productType"] = u.TipOnerisi, ["attributes"] = pAttrs };

                try
                {
                    // Required fields for the parent are filled with only brand and main code. A
                    // failure here is ignored, and the PUT below decides.
                    await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(mb.Api, u.TipOnerisi, pGovde, new AmazonSemaDoldurucu.YerelVeri { Marka = u.Marka, UrunKodu = anaKod }, ct, null).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                bool pOk = await PutDeneAsync(mb.Api, parentSku, pGovde, log, ct).ConfigureAwait(false);
                await Task.Delay(IstekArasiMs, ct).ConfigureAwait(false);
                // If the parent PUT fails, the method returns before touching the child, so the
                // child is sent unlinked.
                if (!pOk) return;

                await AmazonYerelDb.ListingTipiKaydetAsync(mb.MagazaId, parentSku, string.IsNullOrWhiteSpace(u.TipOnerisi) ? "PRODUCT" : u.TipOnerisi).ConfigureAwait(false);
                log?.Invoke("[AMZ-PARTI][AİLE] " + mb.MagazaAdi + " → ana kart açıldı: " + anaAd + " (" + tema + ", SKU " + parentSku + ")");
            }

            // The child's attributes are edited in place, so the caller's PUT sends them.
            JObject attrs = govde["attributes"] as JObject;
            if (attrs == null) return;

            // Marks the body as a child and points it at the parent SKU under the same variation
            // theme.
            attrs["parentage_level"] = TekAttr("child");
            attrs["child_parent_sku_relationship"] = new JArray(new JObject { ["child_relationship_type"] = "variation", ["parent_sku"] = parentSku, ["marketplace_id"] = "A33AVAJ2PDY3EV" });
            attrs["variation_theme"] = new JArray(new JObject { ["name"] = tema, ["marketplace_id"] = "A33AVAJ2PDY3EV" });

            // The first heading's value is always written. The second writes only a slot that is
            // still empty, which can include one the schema pass already filled.
            if (parca1 == "COLOR") attrs["color"] = MetinAttr(vv.Deger1);
            else if (parca1 == "SIZE") attrs["size"] = MetinAttr(vv.Deger1);

            if (parca2 == "COLOR" && attrs["color"] == null) attrs["color"] = MetinAttr(vv.Deger2);
            else if (parca2 == "SIZE" && attrs["size"] == null) attrs["size"] = MetinAttr(vv.Deger2);

            // Variant images replace the body's images only when at least one converted image
            // exists and all are https; otherwise the main product's images stay.
            List<string> gorseller = await GorselleriAmazonaUygunlaAsync(vv.Gorseller, log).ConfigureAwait(false);
            if (gorseller.Count > 0 && !gorseller.Exists(g => !g.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                // Existing other_product_image_locator_* keys are removed first, so slots beyond
                // the new image count don't keep the main product's pictures.
                var silinecekler = new List<string>();
                foreach (JProperty p in attrs.Properties())
                {
                    if (p.Name.StartsWith("other_product_image_locator_", StringComparison.Ordinal)) silinecekler.Add(p.Name);
                }
                foreach (string ad in silinecekler) attrs.Remove(ad);

                attrs["main_product_image_locator"] = new JArray(new JObject { ["media_location"] = gorseller[0], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                // At most one main image plus 8 others. For example 10 images give main plus
                // others 1–8, and the last image is dropped.
                int ekSayisi = Math.Min(gorseller.Count - 1, 8);
                for (int i = 1; i <= ekSayisi; i++)
                {
                    attrs["other_product_image_locator_" + i] = new JArray(new JObject { ["media_location"] = gorseller[i], ["marketplace_id"] = "A33AVAJ2PDY3EV" });
                }
            }
        }

        private static async Task<VaryantVerisi> VaryantVerisiAlAsync(SQLiteConnection conn, string tedarikci, string anaKod, string varyantBarkod)
        {
            using (var cmd = new SQLiteCommand(@"
SELECT v.varyant_basligi_1, v.varyant_degeri_1, v.varyant_basligi_2, v.varyant_degeri_2,
       v.varyant_resim_1, v.varyant_resim_2, v.varyant_resim_3, v.varyant_resim_4, v.varyant_resim_5,
       v.varyant_resim_6, v.varyant_resim_7, v.varyant_resim_8, v.varyant_resim_9, v.varyant_resim_10,
       u.urun_adi
FROM urun_varyantlari v
JOIN urun_tablosu u ON u.urun_kodu = v.urun_kodu AND u.kaynak_adi = v.kaynak_adi
WHERE v.kaynak_adi = @t AND v.urun_kodu = @k AND v.varyant_barkod = @b
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@k", anaKod ?? "");
                cmd.Parameters.AddWithValue("@b", varyantBarkod ?? "");
                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await rdr.ReadAsync().ConfigureAwait(false)) return null;

                    var vv = new VaryantVerisi
                    {
                        AnaAd = rdr["urun_adi"]?.ToString()?.Trim() ?? "",
                        Baslik1 = rdr["varyant_basligi_1"]?.ToString()?.Trim() ?? "",
                        Deger1 = rdr["varyant_degeri_1"]?.ToString()?.Trim() ?? "",
                        Baslik2 = rdr["varyant_basligi_2"]?.ToString()?.Trim() ?? "",
                        Deger2 = rdr["varyant_degeri_2"]?.ToString()?.Trim() ?? ""
                    };
                    for (int i = 1; i <= 10; i++)
                    {
                        string resim = rdr["varyant_resim_" + i]?.ToString();
                        if (!string.IsNullOrWhiteSpace(resim)) vv.Gorseller.Add(resim.Trim());
                    }
                    return vv;
                }
            }
        }

        /// <summary>
        /// Amazon variant: converts only webp images and passes no size bounds (0, 0).
        /// </summary>
        public static Task<List<string>> GorselleriAmazonaUygunlaAsync(List<string> gorseller, Action<string> log)
        {
            return GorselleriUygunlaAsync(gorseller, 0, 0, true, log);
        }

        /// <summary>Webp (veya yalnizWebp=false iken tüm) görselleri merkezdeki çeviriciyle dönüştürür;
        /// çevrilemeyenler atlanır.</summary>
        public static async Task<List<string>> GorselleriUygunlaAsync(List<string> gorseller, int minPx, int maxPx, bool yalnizWebp, Action<string> log)
        {
            var sonuc = new List<string>();
            // A null list yields an empty list; blank entries are skipped below.
            if (gorseller == null) return sonuc;

            foreach (string g in gorseller)
            {
                if (string.IsNullOrWhiteSpace(g)) continue;

                string yol = g;
                // The query string is cut only for the extension test. For example "a.webp?v=2" is
                // tested as "a.webp", while the full URL is what gets converted or passed on.
                int soru = yol.IndexOf('?');
                if (soru > 0) yol = yol.Substring(0, soru);
                // When only webp is converted, any other image is passed through unchanged.
                if (yalnizWebp && !yol.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                {
                    sonuc.Add(g);
                    continue;
                }

                // Size bounds are part of the key, so one source image converted with different
                // bounds is cached separately; for example "x.webp|0|0".
                string onbellekAnahtari = g + "|" + minPx + "|" + maxPx;
                // A cached null marks an earlier failed conversion. The image is skipped without
                // calling the converter or logging again.
                if (_kaliciGorselOnbellek.TryGetValue(onbellekAnahtari, out string onbellekte))
                {
                    if (onbellekte != null) sonuc.Add(onbellekte);
                    continue;
                }

                try
                {
                    // The source URL is escaped, and min and max are sent only when positive.
                    string url = ResimCeviriciUrl + "?kalici=1&u=" + Uri.EscapeDataString(g)
                        + (minPx > 0 ? "&min=" + minPx : "")
                        + (maxPx > 0 ? "&max=" + maxPx : "");
                    using (var istek = new HttpRequestMessage(HttpMethod.Get, url))
                    using (var zamanAsimi = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    {
                        // The token header is sent as "" when no token is set.
                        istek.Headers.Add("X-PazarApi-Token", GlobalSettings.Token ?? "");
                        using (var yanit = await _merkezHttp.SendAsync(istek, zamanAsimi.Token).ConfigureAwait(false))
                        {
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string cevrilen = null;
                            // A non-success status, or a success body without "url", caches null,
                            // so the image isn't retried for the rest of the session.
                            if (yanit.IsSuccessStatusCode)
                                cevrilen = JObject.Parse(govde)["url"]?.ToString();
                            _kaliciGorselOnbellek[onbellekAnahtari] = cevrilen;

                            if (!string.IsNullOrWhiteSpace(cevrilen))
                                sonuc.Add(cevrilen);
                            else
                                log?.Invoke("[GÖRSEL] webp çevrilemedi, atlandı: " + g);
                        }
                    }
                }
                catch
                {
                    log?.Invoke("[GÖRSEL] webp çevirici ulaşılamadı, görsel atlandı: " + g);
                }
            }
            return sonuc;
        }

        /// <summary>Açılan yeni kartı merkeze bildirir; hatalar yutulur.</summary>
        public static async Task YeniKartMerkezIslemleriAsync(string magazaId, string sku, string urunKodu, string urunAdi, string productType, string barkod)
        {
            try
            {
                // The details are serialised to a string and nested as ozellikler_json inside the
                // request body.
                var ozellikler = new JObject
                {
                    ["durum"] = "kart_acildi",
                    ["product_type"] = productType ?? "",
                    ["sku"] = sku ?? "",
                    ["barkod"] = barkod ?? "",
                    ["magaza"] = magazaId ?? ""
                };
                var istekGovdesi = new JObject
                {
                    ["action"] = "kaydet",
                    ["token"] = GlobalSettings.Token ?? string.Empty,
                    ["platform"] = "Amazon",
                    ["urun_kodu"] = urunKodu ?? string.Empty,
                    ["urun_adi"] = urunAdi ?? string.Empty,
                    ["kategori_id"] = "0",
                    ["kategori_yolu"] = "YENI KART: " + productType,
                    ["ozellikler_json"] = ozellikler.ToString(Formatting.None),
                    ["varyantlar_json"] = "[]"
                };

                using (var istek = new HttpRequestMessage(HttpMethod.Post, MerkezUrl))
                using (var zamanAsimi = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    istek.Content = new StringContent(istekGovdesi.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    // The response is disposed unread; its status is not checked.
                    using (await _merkezHttp.SendAsync(istek, zamanAsimi.Token).ConfigureAwait(false)) { }
                }
            }
            catch { }
        }

        private static string TemaParcasi(string baslik)
        {
            // Matching is by substring after lowercasing. For example "Ayakkabı Numarası" gives
            // SIZE, "Renk Seçimi" gives COLOR, and "Malzeme" gives null.
            string b = (baslik ?? "").Trim().ToLowerInvariant();
            if (b.Length == 0) return null;
            if (b.Contains("renk") || b.Contains("color")) return "COLOR";
            if (b.Contains("beden") || b.Contains("numara") || b.Contains("ebat") || b.Contains("boyut") || b.Contains("size")) return "SIZE";
            return null;
        }

        /// <summary>Şemadaki variation_theme listesinden parçaların hepsini içeren en kısa temayı seçer;
        /// şema okunamazsa parçaları sıralayıp birleştirir.</summary>
        private static async Task<string> TemaSecAsync(AmazonApiClient api, string productType, string parca1, string parca2, CancellationToken ct)
        {
            var parcalar = new List<string>();
            if (parca1 != null) parcalar.Add(parca1);
            // Equal parts collapse to one, so COLOR/COLOR asks only for COLOR.
            if (parca2 != null && parca2 != parca1) parcalar.Add(parca2);
            if (parcalar.Count == 0) return null;

            JArray enumListe = null;
            try
            {
                JObject sema = await AmazonSemaDoldurucu.SemaGetirPublicAsync(api, productType, ct).ConfigureAwait(false);
                // The allowed theme names are read from the product-type schema's variation_theme
                // enum; a failed read leaves the list null.
                enumListe = sema?.SelectToken("properties.variation_theme.items.properties.name.enum") as JArray;
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Picks the shortest theme whose '/'-separated tokens include every part. For parts
            // {COLOR, SIZE} and enum ["COLOR", "SIZE/COLOR"] it picks "SIZE/COLOR". Ties keep the
            // first, and no match returns null.
            if (enumListe != null && enumListe.Count > 0)
            {
                string secilen = null;
                foreach (JToken t in enumListe)
                {
                    string ad = t?.ToString() ?? "";
                    var kume = new HashSet<string>(ad.Split('/'), StringComparer.OrdinalIgnoreCase);
                    bool hepsi = true;
                    foreach (string p in parcalar)
                    {
                        if (!kume.Contains(p)) { hepsi = false; break; }
                    }
                    if (hepsi && (secilen == null || ad.Length < secilen.Length)) secilen = ad;
                }
                return secilen;
            }

            // Used only without a schema enum: the parts are sorted ordinally and joined, so SIZE
            // and COLOR give "COLOR/SIZE".
            parcalar.Sort(StringComparer.Ordinal);
            return string.Join("/", parcalar);
        }

        private static JArray MetinAttr(string deger)
        {
            // Text attributes carry a value, the tr_TR language tag and the marketplace id used
            // throughout this class; a null value becomes "".
            return new JArray(new JObject { ["value"] = deger ?? "", ["language_tag"] = "tr_TR", ["marketplace_id"] = "A33AVAJ2PDY3EV" });
        }

        private static JArray TekAttr(JToken deger)
        {
            // The value keeps its JSON type, so true stays a boolean and "parent" a string.
            return new JArray(new JObject { ["value"] = deger, ["marketplace_id"] = "A33AVAJ2PDY3EV" });
        }

        /// <summary>Mevcut ASIN'e yalnız teklif (fiyat/stok) gövdesi.</summary>
        public static JObject TeklifGovdesi(string asin, string productType, decimal fiyat, int stok)
        {
            var attrs = new JObject();
            // The price goes in as the tax-inclusive value of a single schedule entry, in TRY.
            attrs["purchasable_offer"] = new JArray(new JObject
            {
                ["marketplace_id"] = "A33AVAJ2PDY3EV",
                ["currency"] = "TRY",
                ["our_price"] = new JArray(new JObject { ["schedule"] = new JArray(new JObject { ["value_with_tax"] = fiyat }) })
            });
            // Quantity is the stock that already passed the critical-stock filter, on the DEFAULT
            // fulfillment channel.
            attrs["fulfillment_availability"] = new JArray(new JObject { ["fulfillment_channel_code"] = "DEFAULT", ["quantity"] = stok });
            attrs["merchant_suggested_asin"] = new JArray(new JObject { ["value"] = asin ?? "", ["marketplace_id"] = "A33AVAJ2PDY3EV" });
            attrs["condition_type"] = new JArray(new JObject { ["value"] = "new_new", ["marketplace_id"] = "A33AVAJ2PDY3EV" });
            return new JObject
            {
                ["productType"] = string.IsNullOrWhiteSpace(productType) ? "PRODUCT" : productType,
                ["requirements"] = "LISTING_OFFER_ONLY",
                ["attributes"] = attrs
            };
        }

        private static async Task<bool> PutDeneAsync(AmazonApiClient api, string sku, JObject govde, Action<string> log, CancellationToken ct)
        {
            // Used where only success matters, for parent cards; issues are dropped and raw
            // logging is off.
            return (await PutSonucAsync(api, sku, govde, log, ct, false).ConfigureAwait(false)).Item1;
        }

        /// <summary>Listing PUT; ACCEPTED → (true, null), red → (false, issues). 429 ve geçici
        /// hatalarda en fazla 3 deneme yapar.</summary>
        internal static async Task<(bool basarili, JArray issues)> PutSonucAsync(AmazonApiClient api, string sku, JObject govde, Action<string> log, CancellationToken ct, bool hamLog = false)
        {
            // In verbose mode the full request and response are logged between markers.
            if (hamLog)
                log?.Invoke("[HAM İSTEK] PUT listings/items SKU=" + sku + Environment.NewLine + govde.ToString(Formatting.Indented) + Environment.NewLine + "[HAM-SON]");

            // Retries happen only on exceptions. Any parsed response, accepted or not, returns on
            // the first attempt.
            for (int deneme = 0; deneme < 3; deneme++)
            {
                try
                {
                    JObject yanit = await api.ListingGonderAsync(sku, govde, ct).ConfigureAwait(false);
                    if (hamLog)
                        log?.Invoke("[HAM YANIT] SKU=" + sku + Environment.NewLine + (yanit == null ? "(boş yanıt)" : yanit.ToString(Formatting.Indented)) + Environment.NewLine + "[HAM-SON]");

                    // Only status ACCEPTED (any case) counts as success. A null response falls
                    // through as a rejection with null issues.
                    if (string.Equals(yanit?["status"]?.ToString() ?? "", "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                        return (true, null);

                    JArray issues = yanit?["issues"] as JArray;
                    string mesaj = "reddedildi";
                    if (issues != null && issues.Count > 0)
                    {
                        var parcalar = new List<string>();
                        // At most the first three issues are summarised. With 5 issues the log
                        // shows three messages plus "+2 sorun daha".
                        for (int i = 0; i < issues.Count && i < 3; i++)
                        {
                            string m = issues[i]?["message"]?.ToString();
                            JArray alanlar = issues[i]?["attributeNames"] as JArray;
                            if (alanlar != null && alanlar.Count > 0)
                                m = m + " [" + string.Join(",", alanlar) + "]";
                            if (!string.IsNullOrWhiteSpace(m)) parcalar.Add(m);
                        }
                        if (issues.Count > 3) parcalar.Add("+" + (issues.Count - 3) + " sorun daha");
                        if (parcalar.Count > 0) mesaj = string.Join(" | ", parcalar);
                    }
                    log?.Invoke("[AMZ-PARTI][ERR] " + sku + " → " + mesaj);
                    return (false, issues);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Auth failures are recognised by "401" or "403" in the exception message and
                    // are not retried.
                    if (ex.Message.Contains("401") || ex.Message.Contains("403"))
                    {
                        log?.Invoke("[AMZ-PARTI][ERR] " + sku + " → yetki hatası");
                        return (false, null);
                    }
                    // 429 backs off 2000 ms after the first attempt and 4000 ms after the second.
                    // The third attempt doesn't wait; it logs and ends the loop.
                    if (ex.Message.Contains("429") && deneme < 2)
                    {
                        int gecikme = 2000 * (int)Math.Pow(2, deneme);
                        if (gecikme > 300000) gecikme = 300000;
                        await Task.Delay(gecikme, ct).ConfigureAwait(false);
                    }
                    else if (deneme < 2)
                    {
                        // Any other exception waits 1.5 s before the next attempt.
                        await Task.Delay(1500, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        log?.Invoke("[AMZ-PARTI][ERR] " + sku + " → " + ex.Message);
                    }
                }
            }
            // Reached only after three failed attempts; null issues tell the caller that no repair
            // is possible.
            return (false, null);
        }

        /// <summary>Amazon'un eksik bildirdiği alanları şema/AI ile doldurup en fazla 6 tur yeniden gönderir.</summary>
        internal static async Task<bool> EksikAlanTedavisiAsync(AmazonApiClient api, GonderilecekUrun u, string sku, JObject govde, JArray issues, bool aiAcik, AmazonSemaDoldurucu.YerelVeri yerel, Action<string> log, CancellationToken ct)
        {
            try
            {
                // The attributes object is edited in place, so the caller's govde, and the draft
                // saved from it, reflect every change.
                JObject attrs = govde["attributes"] as JObject;
                if (attrs == null) return false;

                // The schema is fetched once and reused in every round.
                JObject sema = await AmazonSemaDoldurucu.SemaGetirPublicAsync(api, u.TipOnerisi, ct).ConfigureAwait(false);
                // When the first schema pass never built local data, a minimal set with only brand
                // and code is used.
                AmazonSemaDoldurucu.YerelVeri veriKaynak = yerel ?? new AmazonSemaDoldurucu.YerelVeri { Marka = u.Marka, UrunKodu = u.OrijinalKod };

                // At most six resend rounds, each driven by the issues of the previous response.
                for (int tur = 1; tur <= 6; tur++)
                {
                    // Existing values of the fields Amazon names are removed first, so they are
                    // refilled rather than kept. An empty field list ends the repair as failed.
                    List<string> eksikler = AmazonSemaDoldurucu.IstenenAlanlar(issues);
                    foreach (string alan in eksikler)
                    {
                        if (attrs[alan] != null) attrs.Remove(alan);
                    }
                    if (eksikler.Count == 0) return false;

                    // The named fields are stored for this product type.
                    await AmazonSemaDoldurucu.OgrenilmisAlanlariKaydetAsync(u.TipOnerisi, eksikler).ConfigureAwait(false);

                    var oneriler = new Dictionary<string, string>(StringComparer.Ordinal);
                    // The first product description value, if any, is given to the AI as context.
                    string aciklamaOzet = attrs.SelectToken("product_description[0].value")?.ToString();
                    if (aiAcik)
                    {
                        var istekler = AmazonSemaDoldurucu.AlanIstekleriKur(sema, eksikler, attrs);
                        // Amazon's issue messages are attached to the field requests before the AI
                        // is asked.
                        AmazonSemaDoldurucu.AmazonUyarisiEkle(istekler, issues);
                        oneriler = await AmazonAiDoldurucu.OnerAlAsync(u.Ad, u.TipOnerisi, istekler, log, ct, aciklamaOzet).ConfigureAwait(false);
                    }

                    // From its use, Item1 counts filled fields and Item2 lists the ones that could
                    // not be filled.
                    var uygulama = AmazonSemaDoldurucu.DegerUygula(sema, attrs, eksikler, oneriler, veriKaynak);
                    // With AI on, TamamlaAsync does the completion pass; otherwise a plain
                    // required-field pass applies the empty suggestions.
                    if (aiAcik)
                        await AmazonSemaDoldurucu.TamamlaAsync(api, u.TipOnerisi, govde, veriKaynak, u.Ad, aciklamaOzet, oneriler, log, ct, 2).ConfigureAwait(false);
                    else
                        await AmazonSemaDoldurucu.ZorunlulariDoldurAsync(api, u.TipOnerisi, govde, veriKaynak, ct, oneriler).ConfigureAwait(false);
                    // KabuklariAyikla runs after filling and before the check below, so the check
                    // sees its result.
                    AmazonSemaDoldurucu.KabuklariAyikla(attrs);

                    // Gives up only when none of the named fields got a value; partial progress
                    // still leads to a resend.
                    if (!eksikler.Any(a => attrs[a] != null))
                    {
                        log?.Invoke("[YENİ KART][TEDAVİ] " + u.Ad + " → eksik alanların hiçbiri doldurulamadı" + (aiAcik ? "" : " (AI Doğrulama KAPALI)") + ".");
                        return false;
                    }

                    log?.Invoke("[YENİ KART][TEDAVİ " + tur + "/6] " + u.Ad + " → Amazon " + eksikler.Count + " eksik bildirdi; "
                        + uygulama.Item1 + " dolduruldu"
                        + (uygulama.Item2.Count > 0 ? " | DOLDURULAMAYAN: " + string.Join(", ", uygulama.Item2) : "")
                        + " → yeniden deneniyor...");
                    foreach (string alan in eksikler)
                        log?.Invoke("[YENİ KART][TEDAVİ " + tur + "/6] gönderilen " + alan + " = " + (attrs[alan]?.ToString(Formatting.None) ?? "(boş)"));

                    var yeniden = await PutSonucAsync(api, sku, govde, log, ct, false).ConfigureAwait(false);
                    await Task.Delay(IstekArasiMs, ct).ConfigureAwait(false);
                    if (yeniden.basarili) return true;
                    // Null issues mean an auth or transport failure rather than a rejection, so
                    // another round can't help.
                    if (yeniden.issues == null) return false;
                    // The next round works from the fields named in the new rejection.
                    issues = yeniden.issues;
                }
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Non-cancellation failures are logged and reported as failure; cancellation is
                // rethrown above.
                log?.Invoke("[YENİ KART][TEDAVİ][ERR] " + u.Ad + " → " + ex.Message);
                return false;
            }
        }

        /// <summary>SKU'nun (yeni ürün kodu ya da ön/arka ekli hâli çözülerek) varyantları olan bir ana ürüne ait olup olmadığı.</summary>
        public static async Task<bool> VaryantliAnaKayitMiAsync(string magazaId, string magazaAdi, string tedarikci, string sku)
        {
            try
            {
                // An empty SKU or supplier returns false at once.
                string kod = (sku ?? "").Trim();
                if (kod.Length == 0 || string.IsNullOrWhiteSpace(tedarikci)) return false;

                string magazaForDb = "[" + magazaAdi + ", " + magazaId + "]";
                // Candidates: the SKU itself, the original code mapped to it when it is a
                // generated code, and the SKU with its prefix and suffix removed.
                var adaylar = new List<string> { kod };

                // A failed lookup of the generated-code mapping is ignored, and the other
                // candidates are still checked.
                try
                {
                    using (var amz = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        await amz.OpenAsync().ConfigureAwait(false);
                        using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu FROM yeni_urun_kodlari
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t AND yeni_urun_kodu=@s LIMIT 1;", amz))
                        {
                            cmd.Parameters.AddWithValue("@m", magazaForDb);
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@s", kod);
                            string orijinal = (await cmd.ExecuteScalarAsync().ConfigureAwait(false))?.ToString();
                            if (!string.IsNullOrWhiteSpace(orijinal)) adaylar.Add(orijinal.Trim());
                        }
                    }
                }
                catch { }

                using (var conn = new SQLiteConnection(OpenCartConnStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    string onKod = "";
                    string arkaKod = "";
                    using (var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod FROM kod_degistir_ayarlari
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magazaForDb);
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await rdr.ReadAsync().ConfigureAwait(false))
                            {
                                onKod = (rdr["on_kod"]?.ToString() ?? "").Trim();
                                arkaKod = (rdr["arka_kod"]?.ToString() ?? "").Trim();
                            }
                        }
                    }

                    // Prefix and suffix are removed only when present. For example prefix "PRE-",
                    // suffix "-X" and SKU "PRE-ABC-X" give "ABC".
                    string sade = kod;
                    if (onKod.Length > 0 && sade.StartsWith(onKod, StringComparison.Ordinal)) sade = sade.Substring(onKod.Length);
                    if (arkaKod.Length > 0 && sade.EndsWith(arkaKod, StringComparison.Ordinal)) sade = sade.Substring(0, sade.Length - arkaKod.Length);
                    adaylar.Add(sade);

                    // Duplicate candidates are checked once; the first one with any variant row
                    // returns true.
                    foreach (string aday in adaylar.Distinct(StringComparer.Ordinal))
                    {
                        if (string.IsNullOrWhiteSpace(aday)) continue;
                        using (var cmd = new SQLiteCommand(@"
SELECT 1 FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@k LIMIT 1;", conn))
                        {
                            cmd.Parameters.AddWithValue("@t", tedarikci);
                            cmd.Parameters.AddWithValue("@k", aday);
                            if (await cmd.ExecuteScalarAsync().ConfigureAwait(false) != null) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>Kod değiştirme ayarına göre Amazon'a gidecek SKU: rastgele barkod tipi varsa kayıtlı/üretilen
        /// yeni kod (hata → ""), yoksa ön/arka ekli kod. Varyantlarda yalnız "evet" ayarında değiştirilir.</summary>
        public static async Task<string> SkuCozAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string kod, bool varyantMi)
        {
            // An empty or null code returns "" without reading settings.
            string baseCode = (kod ?? "").Trim();
            if (baseCode.Length == 0) return baseCode;

            string onKod = "";
            string arkaKod = "";
            string rastgeleTip = "";
            string varyantDegistir = "";
            using (var cmd = new SQLiteCommand(@"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@m", magazaForDb);
                cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // Without a settings row for this store and supplier, the trimmed code is used
                    // unchanged.
                    if (!await rdr.ReadAsync().ConfigureAwait(false)) return baseCode;
                    onKod = rdr["on_kod"]?.ToString() ?? "";
                    arkaKod = rdr["arka_kod"]?.ToString() ?? "";
                    rastgeleTip = rdr["rastgele_barkod_tipi"]?.ToString() ?? "";
                    varyantDegistir = rdr["varyant_barkod_degistir"]?.ToString() ?? "";
                }
            }

            // Variant codes change only when the setting is "evet" (any case, trimmed).
            bool varyantDegistirilir = string.Equals(varyantDegistir.Trim(), "evet", StringComparison.OrdinalIgnoreCase);
            if (varyantMi && !varyantDegistirilir) return baseCode;

            // With a random barcode type set, the stored mapping wins, then a generated code, then
            // the base code. Prefix and suffix are not applied in this branch.
            if (!string.IsNullOrWhiteSpace(rastgeleTip))
            {
                try
                {
                    using (var amzConn = new SQLiteConnection(AmazonYerelDb.Baglanti()))
                    {
                        await amzConn.OpenAsync().ConfigureAwait(false);
                        using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform='Amazon' AND magaza=@m AND tedarikci=@t AND urun_kodu=@u LIMIT 1;", amzConn))
                        {
                            cmd.Parameters.AddWithValue("@m", magazaForDb);
                            cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                            cmd.Parameters.AddWithValue("@u", baseCode);
                            string yeniKod = (await cmd.ExecuteScalarAsync().ConfigureAwait(false))?.ToString();
                            if (string.IsNullOrWhiteSpace(yeniKod))
                                yeniKod = RastgeleBarkodServisi.EksikseUret("Amazon", magazaForDb, tedarikci ?? "", baseCode, varyantMi);
                            return string.IsNullOrWhiteSpace(yeniKod) ? baseCode : yeniKod.Trim();
                        }
                    }
                }
                catch
                {
                    // Any failure returns "", which PartiGonderAsync counts as an error and
                    // doesn't send.
                    return "";
                }
            }

            // Prefix and suffix are trimmed before joining. For example " A-", "-Z" and code "123"
            // give "A-123-Z".
            bool onVar = !string.IsNullOrWhiteSpace(onKod);
            bool arkaVar = !string.IsNullOrWhiteSpace(arkaKod);
            if (onVar || arkaVar)
                return (onVar ? onKod.Trim() : "") + baseCode + (arkaVar ? arkaKod.Trim() : "");
            return baseCode;
        }

        /// <summary>Kâr oranı zinciri: kategori → marka → aralıklı → sabit. Eşleşme yoksa null.</summary>
        public static async Task<decimal?> KarOrani4AdimAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string kategoriYolu, string marka, decimal bazFiyat)
        {
            // Rules are tried in order — category, brand, ranged, fixed — and the first match
            // decides the price.
            decimal? fiyat = await KarOraniAsync(conn, magazaForDb, tedarikci, "kategori", kategoriYolu, bazFiyat).ConfigureAwait(false);
            if (fiyat.HasValue) return fiyat;
            fiyat = await KarOraniAsync(conn, magazaForDb, tedarikci, "marka", marka, bazFiyat).ConfigureAwait(false);
            if (fiyat.HasValue) return fiyat;
            fiyat = await KarOraniAsync(conn, magazaForDb, tedarikci, "tip", "Aralıklı", bazFiyat).ConfigureAwait(false);
            if (fiyat.HasValue) return fiyat;
            return await KarOraniAsync(conn, magazaForDb, tedarikci, "tip", "Sabit", bazFiyat).ConfigureAwait(false);
        }

        private static async Task<decimal?> KarOraniAsync(SQLiteConnection conn, string magazaForDb, string tedarikci, string filterColumn, string filterValue, decimal basePrice)
        {
            string aralikSarti = "";
            // Every lookup except tip = "Sabit" also requires the base price to fall inside the
            // row's start–end range; fixed rows match any price.
            if (!string.Equals(filterColumn, "tip", StringComparison.OrdinalIgnoreCase) || !string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase))
            {
                aralikSarti = @"AND @basePrice >= CAST(baslangic_fiyati AS REAL)
                                   AND @basePrice <= CAST(bitis_fiyati AS REAL)";
            }

            // filterColumn is inserted into the SQL text; its only caller passes "kategori",
            // "marka" or "tip".
            string sql = $@"
SELECT artis_orani, ek_tutar
FROM karoranlari
WHERE platform='Amazon'
  AND magaza=@magaza
  AND tedarikci=@tedarikci
  AND {filterColumn}=@filterValue
  {aralikSarti}
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1;";

            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@magaza", magazaForDb);
                cmd.Parameters.AddWithValue("@tedarikci", tedarikci ?? "");
                cmd.Parameters.AddWithValue("@filterValue", filterValue ?? "");
                cmd.Parameters.AddWithValue("@basePrice", basePrice);
                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        decimal artisOrani = SayiOku(rdr["artis_orani"]);
                        decimal ekTutar = SayiOku(rdr["ek_tutar"]);
                        // Percentage increase plus a fixed amount. Base 100, ratio 20, extra 5
                        // give 100 × 1.2 + 5 = 125.00; base 99.99, ratio 15 give 114.9885, rounded
                        // to 114.99.
                        decimal sonuc = basePrice * (1m + artisOrani / 100m) + ekTutar;
                        return Math.Round(sonuc, 2, MidpointRounding.AwayFromZero);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries invariant parsing first, then again with commas turned into dots. "12.5" and
        /// "12,5" both give 12.5; null or unparsable text gives 0.
        /// </summary>
        private static decimal SayiOku(object val)
        {
            if (val == null) return 0m;
            string s = val.ToString();
            if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)) return d;
            if (decimal.TryParse(s.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return 0m;
        }

        /// <summary>
        /// One batch item. YeniKart selects the new-card path using TipOnerisi, Ad and Barkod;
        /// otherwise Asin and ProductType build an offer.
        /// </summary>
        public sealed class GonderilecekUrun
        {
            /// <summary>
            /// The part before the first '|' is the main product code; new-card and AI caches use
            /// the full key.
            /// </summary>
            public string Anahtar;
            /// <summary>
            /// Checked against the blacklist, resolved into the SKU and, for variants, matched as
            /// the variant barcode.
            /// </summary>
            public string OrijinalKod;
            public bool VaryantMi;
            public string Ad;
            public string Marka;
            public string KategoriYolu;
            public string Asin;
            public string ProductType;
            /// <summary>
            /// Input to the profit-rule chain, which turns it into the final sale price.
            /// </summary>
            public decimal BazFiyat;
            /// <summary>
            /// Must be positive and above the store's critical threshold, if one is set, to be
            /// sent.
            /// </summary>
            public int Stok;
            public bool YeniKart;
            public string TipOnerisi;
            public string Barkod;
        }

        /// <summary>
        /// Per-store context: built by MagazaBaglamlariKurAsync, filled by
        /// BaglamAyarlariniTazeleAsync and read by PartiGonderAsync.
        /// </summary>
        public sealed class MagazaBaglami
        {
            public string MagazaId;
            public string MagazaAdi;
            /// <summary>
            /// The "[name, id]" string that local tables use as the store key.
            /// </summary>
            public string MagazaForDb;
            public AmazonApiClient Api;
            public HashSet<string> KaraListe;
            /// <summary>
            /// 0 means no critical-stock threshold.
            /// </summary>
            public int KritikStok;
            /// <summary>
            /// An empty set allows every category; IzinliMarkalar works the same way for brands.
            /// </summary>
            public HashSet<string> IzinliKategoriler;
            public HashSet<string> IzinliMarkalar;
            public bool YeniKartAcma;
            public string MarkaMod;
            public string MarkaDeger;

            /// <summary>
            /// Resolves the brand from the stored mode without touching the database.
            /// </summary>
            public string EfektifMarka(string urunMarka)
            {
                return EfektifMarkaHesapla(MarkaMod, MarkaDeger, urunMarka);
            }
        }

        /// <summary>
        /// One variant row joined with its parent's name: up to two heading/value pairs and up to
        /// ten non-blank images.
        /// </summary>
        private sealed class VaryantVerisi
        {
            public string AnaAd;
            public string Baslik1;
            public string Deger1;
            public string Baslik2;
            public string Deger2;
            public List<string> Gorseller = new List<string>();
        }
    }
}
