/*
 * Builds, for one Hepsiburada store, the map from marketplace SKU to the stock and price the
 * program should send, reading suppliers, products, variants, code settings and blacklists from
 * local SQLite databases. HbMagazaUrunHaritasiAsync drives it: for each supplier it derives SKUs
 * (prefix/suffix or replacement codes), computes target prices through a per-supplier cache, and
 * emits entries for each product or variant through HbUrunHedefleriniUretAsync. SKUs produced by
 * more than one product are settled afterwards, either locally or by asking the Hepsiburada
 * catalog through HbOrtakBarkoduCozAsync. That method shares one HbOrtakBarkodDurumu holding the
 * HTTP client, counters and the consecutive-failure count. The remaining members build
 * context-menu entries and let only one "save items needing edits" run proceed at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using FuzzySharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Text.Json;
using System.Threading;
using System.Globalization;
using System.ServiceModel.Channels;
using static Opencart_Pazaryeri_Entegrasyonu.Program;
using OpenAI.Chat;
using Microsoft.Web.WebView2.Core.Raw;
using OfficeOpenXml;
using System.Windows.Documents;
using Newtonsoft.Json.Linq;
using Google.Apis.Util;
using System.Data.SQLite;
using MySql.Data.Types;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private static Dictionary<string, string> HbYeniKodlariOku(string magaza, string tedarikci)
        {
            // Maps each source product code to its replacement code. Ordinal comparison means
            // codes differing only in case are separate keys.
            var harita = new Dictionary<string, string>(StringComparer.Ordinal);
            // Opens hepsiburada.sqlite in WAL mode with a 60 s busy timeout, so a read waits out a
            // concurrent writer instead of failing at once.
            using (var conn = new SQLiteConnection("Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(HbYeniKodSorgusu, conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    // A null supplier is bound as an empty string rather than DB null, so the
                    // query's equality test still has a value to compare.
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string kaynak = rdr["urun_kodu"]?.ToString() ?? "";
                            // Rows with an empty source code are dropped, and for duplicate codes
                            // the first row read wins. The stored value may be null when the
                            // column is null.
                            if (kaynak.Length > 0 && !harita.ContainsKey(kaynak))
                                harita[kaynak] = rdr["yeni_urun_kodu"]?.ToString()?.Trim();
                        }
                    }
                }
            }
            return harita;
        }

        /// <summary>
        /// Used with a map loaded in advance. It follows the same rules as HbSkuUretAkis, which
        /// looks codes up through a delegate instead.
        /// </summary>
        private static string HbSkuUretHizli(string kod, HbKodAyari ayar,
            Dictionary<string, string> yeniKodlar)
        {
            // When a random-code type is set, prefix and suffix are ignored. The replacement code
            // is used if one exists and is not blank; otherwise the raw code is kept.
            if (!string.IsNullOrWhiteSpace(ayar.RastgeleTip))
            {
                return (yeniKodlar != null && yeniKodlar.TryGetValue(kod ?? "", out string yk)
                        && !string.IsNullOrWhiteSpace(yk))
                    ? yk
                    : kod;
            }
            // Concatenation treats a null part as empty. OnKod "A", ArkaKod null and kod "123"
            // give "A123"; with both blank the code is returned unchanged.
            return (string.IsNullOrWhiteSpace(ayar.OnKod) && string.IsNullOrWhiteSpace(ayar.ArkaKod))
                ? kod
                : ayar.OnKod + kod + ayar.ArkaKod;
        }

        private static string HbSkuUretAkis(string kod, HbKodAyari ayar,
            Func<string, string> yeniKodBul)
        {
            if (!string.IsNullOrWhiteSpace(ayar.RastgeleTip))
            {
                // A null lookup delegate yields null here, which falls back to the raw code.
                string yk = yeniKodBul?.Invoke(kod ?? "");
                return string.IsNullOrWhiteSpace(yk) ? kod : yk;
            }
            return (string.IsNullOrWhiteSpace(ayar.OnKod) && string.IsNullOrWhiteSpace(ayar.ArkaKod))
                ? kod
                : ayar.OnKod + kod + ayar.ArkaKod;
        }

        /// <summary>
        /// The magaza argument is the bracketed "[name, id]" key built by
        /// HbMagazaUrunHaritasiAsync. Blank supplier names are skipped, and an optional filter
        /// keeps only the supplier matching it case-insensitively.
        /// </summary>
        private static async Task<List<string>> HbHaritaTedarikcileriAsync(string magaza, string tedarikciFiltresi)
        {
            var tedarikciler = new List<string>();
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform='Hepsiburada' AND magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string td = rdr["tedarikci"]?.ToString()?.Trim();
                            if (string.IsNullOrWhiteSpace(td)) continue;
                            if (!string.IsNullOrWhiteSpace(tedarikciFiltresi)
                                && !string.Equals(td, tedarikciFiltresi, StringComparison.OrdinalIgnoreCase)) continue;
                            tedarikciler.Add(td);
                        }
                }
            }
            return tedarikciler;
        }

        /// <summary>
        /// Returns a closure that memoises HbHedefFiyatAsync per supplier, so products sharing
        /// category path, brand and source price trigger one price calculation.
        /// </summary>
        private Func<HbUrun, Task<decimal?>> HbHedefFiyatHesaplayicisi(
            SQLiteConnection fiyatConn, string magaza, string tedarikci)
        {
            var fiyatOnbellek = new Dictionary<string, decimal?>(StringComparer.Ordinal);
            return async (kaynak) =>
            {
                string anahtar = kaynak.KategoriYolu + "\u0001" + kaynak.Marka + "\u0001"
                    + kaynak.Fiyat.ToString(CultureInfo.InvariantCulture);
                if (fiyatOnbellek.TryGetValue(anahtar, out decimal? onbellekli)) return onbellekli;
                decimal? hesaplanan = await HbHedefFiyatAsync(fiyatConn, magaza, tedarikci, kaynak)
                    .ConfigureAwait(false);
                // Null results are cached too, so a price that could not be computed is not
                // retried for the same key.
                fiyatOnbellek[anahtar] = hesaplanan;
                return hesaplanan;
            };
        }

        /// <summary>
        /// Emits entries for one source product through ekle. It returns how many variant entries
        /// were emitted, which is 0 for a product without variants.
        /// </summary>
        private static async Task<int> HbUrunHedefleriniUretAsync(
            HbUrun u, string t, HbKodAyari ayar, int kritik, HashSet<string> karaListe,
            Func<string, string> skuUret, List<HbVaryant> vler,
            Func<HbUrun, Task<decimal?>> hedefFiyat,
            Action<HbBizimUrun> ekle)
        {
            int varyantSayisi = 0;
            // The parent code always goes through skuUret, whether or not VaryantDegistir is set.
            // It is stored as AnaKod on every entry and is later used to match catalog group
            // codes.
            string anaKod = skuUret(u.UrunKodu);
            if (vler != null && vler.Count > 0)
            {
                foreach (var v in vler)
                {
                    // A variant without a barcode falls back to the product code, so it shares the
                    // product's key.
                    string vb = string.IsNullOrWhiteSpace(v.Barkod) ? u.UrunKodu : v.Barkod;
                    string sku = ayar.VaryantDegistir ? skuUret(vb) : vb;
                    int vStok = v.Stok < 0 ? 0 : v.Stok;
                    // Stock at or below the critical level is zeroed. With kritik 3, stock 3
                    // becomes 0 and stock 4 stays 4; kritik 0 disables this.
                    if (kritik > 0 && vStok <= kritik) vStok = 0;
                    // A blacklisted variant barcode or product code gives no price. Otherwise the
                    // price is computed from the variant's price with the parent's category and
                    // brand, so variants share cache entries with equal-priced siblings.
                    decimal? vFiyat = (karaListe.Contains(vb) || karaListe.Contains(u.UrunKodu))
                        ? (decimal?)null
                        : await hedefFiyat(new HbUrun
                        {
                            UrunKodu = u.UrunKodu, Ad = u.Ad, Fiyat = v.Fiyat,
                            KategoriYolu = u.KategoriYolu, Marka = u.Marka
                        }).ConfigureAwait(false);
                    varyantSayisi++;
                    ekle(new HbBizimUrun
                    {
                        Tedarikci = t, UrunKodu = u.UrunKodu, Sku = sku, Ad = u.Ad,
                        Varyant = true, AnaKod = anaKod, VaryantBarkodu = vb,
                        HedefStok = vFiyat.HasValue && vFiyat.Value > 0 ? vStok : 0,
                        HedefFiyat = vFiyat
                    });
                }
            }
            else
            {
                decimal? hedefFiyat2 = karaListe.Contains(u.UrunKodu)
                    ? (decimal?)null
                    : await hedefFiyat(u).ConfigureAwait(false);
                ekle(new HbBizimUrun
                {
                    Tedarikci = t, UrunKodu = u.UrunKodu, Sku = anaKod, Ad = u.Ad,
                    Varyant = false, AnaKod = anaKod,
                    HedefStok = hedefFiyat2.HasValue && hedefFiyat2.Value > 0 ? Math.Max(0, u.Stok) : 0,
                    HedefFiyat = hedefFiyat2
                });
            }
            return varyantSayisi;
        }

        /// <summary>
        /// Decides which of several local products owns a SKU shared on Hepsiburada. The state d is
        /// shared across all calls in one map build and carries the client, request counter and
        /// outcome tallies.
        /// </summary>
        private async Task<HbBizimUrun> HbOrtakBarkoduCozAsync(HbOrtakBarkodDurumu d, string sku, string sorguSku,
            List<HbBizimUrun> l, string merchantId, string servisAnahtari, IProgress<string> ilerleme,
            int sorulacak, CancellationToken ct)
        {
            HepsiburadaGrupKodu.Sonuc sonuc = null;
            string hata = null;
            if (string.IsNullOrWhiteSpace(servisAnahtari))
            {
                hata = "servis anahtarı yok";
            }
            else if (d.ArdArdaHata >= 3)
            {
                // After three consecutive unreadable replies, the remaining shared SKUs in this
                // run are not queried. Each is then returned as an unresolved placeholder.
                hata = "katalog servisi art arda cevap vermedi; bu turda sorulmadı";
            }
            else
            {
                // The client is created once per run and reused. The Basic credentials are base64
                // of "merchantId:key", with both parts trimmed.
                if (d.Http == null)
                {
                    d.Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    string kimlik = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes((merchantId ?? "").Trim() + ":" + servisAnahtari.Trim()));
                    d.Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", kimlik);
                    d.Http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    d.Http.DefaultRequestHeaders.UserAgent.ParseAdd("YOUR_USER_AGENT");
                }
                // The post-increment lets the first request go at once. Every later one waits
                // 400 ms first, and the wait ends early on cancellation.
                if (d.Sorulan++ > 0)
                    await Task.Delay(400, ct).ConfigureAwait(false);
                // Sorulan is already incremented, so progress is reported on requests 1, 11, 21
                // and so on.
                if (ilerleme != null && d.Sorulan % 10 == 1)
                    ilerleme.Report("Ortak barkodlar Hepsiburada'ya soruluyor: " + d.Sorulan + " / " + sorulacak);
                // The service receives the SKU being resolved plus every candidate's SKU, which
                // lets it recognise any of them in the reply.
                sonuc = await HepsiburadaGrupKodu.GrupKoduGetirAsync(d.Http, merchantId, sorguSku, ct,
                    new[] { sku }.Concat(l.Select(x => x.Sku))).ConfigureAwait(false);
                // Any raw sample the service returns is logged, cut to 600 characters by HbKisalt.
                if (sonuc.HamOrnek != null)
                    EsitlemeLog(null, "[HB][KATALOG] İlk grup kodu cevabı (alan adları doğrulaması için): "
                        + HbKisalt(sonuc.HamOrnek, 600));
                if (sonuc.Okundu)
                {
                    // A readable reply resets the failure streak, so only uninterrupted failures
                    // trip the three-failure stop.
                    d.ArdArdaHata = 0;
                }
                else
                {
                    d.ArdArdaHata++;
                    hata = sonuc.Hata;
                }
            }

            // Covers a missing key, the tripped stop and an unreadable reply. The SKU gets zero
            // stock and no price, with the reason in Not.
            if (sonuc == null || !sonuc.Okundu)
            {
                d.Dokunulmayan++;
                return new HbBizimUrun
                {
                    Tedarikci = l[0].Tedarikci,
                    UrunKodu = l[0].UrunKodu + " (+" + (l.Count - 1) + " ürün)",
                    Sku = sku, Ad = l[0].Ad, Varyant = l[0].Varyant,
                    HedefStok = 0, HedefFiyat = null,
                    Not = "Bu barkod bizde " + l.Count
                        + " üründe var; ilanın ait olduğu ürün Hepsiburada'dan kesinleştirilemedi ("
                        + (hata ?? "bilinmiyor")
                        + "). Yanlış ürün satılmasın diye stok sıfırlanıyor, fiyat gönderilmiyor."
                };
            }

            // AdaySec receives the candidates' parent codes, variant flags and stocks as parallel
            // lists. The index it returns points back into l.
            int secilen = HepsiburadaGrupKodu.AdaySec(sonuc,
                l.Select(x => x.AnaKod).ToList(),
                l.Select(x => x.Varyant).ToList(),
                l.Select(x => x.HedefStok).ToList());
            if (secilen >= 0)
            {
                d.Cozulen++;
                return l[secilen];
            }

            // The catalog answered but no candidate matched its group code. The placeholder
            // records that group code, and Not lists at most three candidates followed by "...".
            d.Sifirlanan++;
            return new HbBizimUrun
            {
                Tedarikci = l[0].Tedarikci,
                UrunKodu = l[0].UrunKodu + (l.Count <= 1 ? "" : " (+" + (l.Count - 1) + " ürün)"),
                Sku = sku, Ad = l[0].Ad, Varyant = l[0].Varyant, AnaKod = sonuc.GrupKodu,
                HedefStok = 0, HedefFiyat = null,
                Not = "Bu barkod bizde " + l.Count + " farklı üründe var ("
                    + string.Join(", ", l.Take(3).Select(x => x.Tedarikci + " / " + x.UrunKodu))
                    + (l.Count > 3 ? ", ..." : "")
                    + "); Hepsiburada ilanının ait olduğu ürün (grup kodu: "
                    + (string.IsNullOrWhiteSpace(sonuc.GrupKodu)
                        ? (sonuc.Bulundu ? "boş" : "katalogda yok")
                        : sonuc.GrupKodu)
                    + ") aralarında yok. Yanlış ürün satılmasın diye stok sıfırlanıyor, fiyat gönderilmiyor."
            };
        }

        /// <summary>
        /// Writes one summary line and omits each optional clause whose count is zero. The
        /// local-choice count, resolved count and the total always come from the caller and d.
        /// </summary>
        private void HbOrtakBarkodOzetiYaz(string magazaAdi, int toplam, int yerel, int ilanYok, HbOrtakBarkodDurumu d)
        {
            EsitlemeLog(null, "[HB][" + magazaAdi + "] " + toplam + " barkod birden fazla üründen üretiliyor: "
                + (yerel > 0 ? yerel + " tanesi aynı ürün (varyantsız, stoğu fazla olan alındı), " : "")
                + d.Cozulen + " tanesinde ilanın ait olduğu ürün Hepsiburada'dan bulundu"
                + (d.Sifirlanan > 0 ? ", " + d.Sifirlanan + " tanesinde bulunamadı (stok sıfırlanacak)" : "")
                + (d.Dokunulmayan > 0 ? ", " + d.Dokunulmayan + " tanesinin sahibi kesinleşmedi (stok sıfırlanacak)" : "")
                + (ilanYok > 0 ? ", " + ilanYok + " tanesinin Hepsiburada'da ilanı yok" : "")
                + ".");
        }

        /// <summary>
        /// Builds the SKU-to-target map for one store. The optional tumu list receives every
        /// generated entry, including those whose SKU collides with another.
        /// </summary>
        public async Task<Dictionary<string, HbBizimUrun>> HbMagazaUrunHaritasiAsync(
            string magazaAdi, string merchantId, string tedarikciFiltresi = null,
            string servisAnahtari = null, ICollection<string> envanterSkulari = null,
            CancellationToken ct = default, IProgress<string> ilerleme = null,
            List<HbBizimUrun> tumu = null, string tekUrunKodu = null)
        {
            // This bracketed "[name, id]" string is the key all per-store settings tables are read
            // with.
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            // Both dictionaries use the catalog helper's SKU comparer, so SKUs it treats as equal
            // collide here too.
            var harita = new Dictionary<string, HbBizimUrun>(HepsiburadaGrupKodu.SkuKarsilastirici);
            var adaylar = new Dictionary<string, List<HbBizimUrun>>(HepsiburadaGrupKodu.SkuKarsilastirici);
            int varyantSayisi = 0;

            var tedarikciler = await HbHaritaTedarikcileriAsync(magaza, tedarikciFiltresi).ConfigureAwait(false);

            // One price connection stays open across every supplier. Each supplier still gets its
            // own price cache.
            using (var fiyatConn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await fiyatConn.OpenAsync().ConfigureAwait(false);

                foreach (string t in tedarikciler)
                {
                    ct.ThrowIfCancellationRequested();
                    var ayar = HbKodAyariniOku(magaza, t);
                    int kritik = await HbKritikStokOkuAsync(magaza, t).ConfigureAwait(false);
                    var karaListe = HbKaraListeOku(magaza, t);
                    // Replacement codes are loaded only when the supplier's settings ask for
                    // random codes. Otherwise the lookup map stays null and is never consulted.
                    var yeniKodlar = !string.IsNullOrWhiteSpace(ayar.RastgeleTip)
                        ? HbYeniKodlariOku(magaza, t) : null;

                    var varyantlar = HbVaryantlariOku(t);
                    var hedefFiyat = HbHedefFiyatHesaplayicisi(fiyatConn, magaza, t);
                    Func<string, string> skuUret = kod => HbSkuUretHizli(kod, ayar, yeniKodlar);
                    foreach (var u in HbUrunleriOku(t, kritik))
                    {
                        ct.ThrowIfCancellationRequested();
                        // When tekUrunKodu is given, only that product (ordinal match) is
                        // processed. Settings and lists are still read for every supplier.
                        if (tekUrunKodu != null && !string.Equals(u.UrunKodu, tekUrunKodu, StringComparison.Ordinal))
                            continue;
                        varyantlar.TryGetValue(u.UrunKodu, out List<HbVaryant> vler);
                        varyantSayisi += await HbUrunHedefleriniUretAsync(
                            u, t, ayar, kritik, karaListe, skuUret, vler, hedefFiyat,
                            ekle: (urun) =>
                            {
                                tumu?.Add(urun);
                                // Every entry, unique or colliding, is handed to HbHaritaEkle with
                                // both dictionaries.
                                HbHaritaEkle(harita, adaylar, urun);
                            }).ConfigureAwait(false);
                    }
                }
            }

            if (adaylar.Count > 0)
            {
                int yerel = 0, ilanYok = 0;
                // HashSet.TryGetValue returns the element the set holds that equals sku under the
                // set's comparer, so the catalog is queried with the inventory's own spelling. If
                // envanterSkulari is not a HashSet, sku is used unchanged.
                var karaListe = envanterSkulari as HashSet<string>;
                // The progress denominator counts only shared SKUs that have a listing in the
                // inventory, or all of them when no inventory was passed.
                int sorulacak = adaylar.Count(a =>
                    envanterSkulari == null || envanterSkulari.Contains(a.Key));
                var durum = new HbOrtakBarkodDurumu();
                try
                {
                    foreach (var cift in adaylar)
                    {
                        ct.ThrowIfCancellationRequested();
                        string sku = cift.Key;
                        var l = cift.Value;
                        // A shared SKU with no Hepsiburada listing is counted and left as
                        // HbHaritaEkle placed it.
                        if (envanterSkulari != null && !envanterSkulari.Contains(sku))
                        {
                            ilanYok++;
                            continue;
                        }
                        if (l.All(x => !x.Varyant))
                        {
                            // Aynı ürün, farklı varyantsız ilanlar: stoğu en yüksek olan alınır.
                            harita[sku] = l.OrderByDescending(x => x.HedefStok).First();
                            yerel++;
                            continue;
                        }
                        string testSku = (karaListe != null && karaListe.TryGetValue(sku, out var y)) ? y : sku;
                        harita[sku] = await HbOrtakBarkoduCozAsync(durum, sku, testSku, l, merchantId,
                            servisAnahtari, ilerleme, sorulacak, ct).ConfigureAwait(false);
                    }
                    // The summary is written only when the loop finishes. Cancellation or an error
                    // skips it, while finally still disposes the shared state.
                    HbOrtakBarkodOzetiYaz(magazaAdi, adaylar.Count, yerel, ilanYok, durum);
                }
                finally { durum.Dispose(); }
            }

            if (varyantSayisi > 0)
                EsitlemeLog(null, $"[HB][{magazaAdi}] Hedeflere {varyantSayisi} varyant dahil.");
            return harita;
        }

        /// <summary>
        /// Returns the given SKUs plus the SKUs of every other supplier of the same store, in a
        /// case-insensitive set. The run's own supplier is excluded by a case-insensitive name
        /// match.
        /// </summary>
        private async Task<HashSet<string>> HbMagazaninTumSkulariAsync(string magaza,
            string kosuTedarikcisi, HashSet<string> hazirSkular)
        {
            // The set is copied, so the caller's set is left unchanged; a null hazirSkular makes
            // the HashSet constructor throw.
            var kume = new HashSet<string>(hazirSkular, StringComparer.OrdinalIgnoreCase);
            var digerTedarikciler = new List<string>();
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform='Hepsiburada' AND magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            string dt = rdr["tedarikci"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(dt) &&
                                !string.Equals(dt, kosuTedarikcisi, StringComparison.OrdinalIgnoreCase))
                                digerTedarikciler.Add(dt);
                        }
                }
            }
            foreach (string dt in digerTedarikciler)
            {
                var ayar = HbKodAyariniOku(magaza, dt);
                // Critical stock 0 is passed because only codes are needed here. SKUs come from
                // HbSkuUret, not from the fast variant used when building the map.
                foreach (var u in HbUrunleriOku(dt, 0))
                    kume.Add(HbSkuUret(u.UrunKodu, ayar, magaza, dt));
            }
            return kume;
        }

        private static string HbKisalt(string metin, int uzunluk)
        {
            if (string.IsNullOrEmpty(metin)) return metin;
            // The result can be three characters longer than the limit: "abcdefghij" with limit 4
            // gives "abcd...". Null and empty input are returned unchanged.
            return metin.Length <= uzunluk ? metin : metin.Substring(0, uzunluk) + "...";
        }

        /// <summary>Eşitleme bölümünün kendi kutusuna yazar; verilmezse ana kutuya düşer.</summary>
        private void EsitlemeLog(RichTextBox kutu, string satir)
        {
            UIThreadHelper.AppendTextSafe(kutu ?? richTextBox1, satir + "\r\n");
        }

        private void HbDuzenlenecekMenusunuKur()
        {
            // The menu is built once; later calls return early. If the context menu does not
            // exist, nothing is built.
            if (contextMenuStrip3 == null || _hbDuzenlenecekKaydetMenu != null) return;
            _hbDuzenlenecekKaydetMenu = new ToolStripMenuItem("Düzenlenmesi Gerekenleri Kaydet (İnceleme)");
            int cizgi = contextMenuStrip3.Items.IndexOf(toolStripMenuItem32);
            // The new item goes right after toolStripMenuItem32, or at the end when that item is
            // not in the menu.
            if (cizgi < 0)
                contextMenuStrip3.Items.Add(_hbDuzenlenecekKaydetMenu);
            else
                contextMenuStrip3.Items.Insert(cizgi + 1, _hbDuzenlenecekKaydetMenu);
            // Runs only on the first build, together with the item above.
            HbYzDuzeltMenusunuKur();
        }

        private async Task<List<ToolStripMenuItem>> HbDuzenlenecekMagazaMenuleriAsync()
        {
            var sonuc = new List<ToolStripMenuItem>();
            try
            {
                string magazalarJson;
                using (var httpClient = new HttpClient())
                {
                    var manager = new HepsiburadaMagazaManager(httpClient);
                    magazalarJson = await manager.FetchNonExpiredHepsiburadaMagazaDetailsAsync();
                }
                var obj = JObject.Parse(magazalarJson);
                // A reply without success=true yields an empty list instead of an error.
                if (obj["success"]?.Value<bool>() != true) return sonuc;
                foreach (JToken m in (obj["magazalar"] as JArray) ?? new JArray())
                {
                    string merchantId = m["magaza_id"]?.ToString();
                    string servisAnahtari = m["servis_anahtari"]?.ToString();
                    string magazaAdi = m["magaza_adi"]?.ToString();
                    // Stores without an ID get no menu item. Each click handler captures that
                    // iteration's own ID, key and name.
                    if (string.IsNullOrWhiteSpace(merchantId)) continue;
                    var item = new ToolStripMenuItem($"{magazaAdi} (ID: {merchantId})");
                    item.Click += async (s, e) => await HbDuzenlenecekleriKaydetAsync(merchantId, servisAnahtari, magazaAdi);
                    sonuc.Add(item);
                }
            }
            catch (Exception ex)
            {
                // The exception text is masked before logging. Items built before the failure are
                // still returned.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[HB][DÜZENLENECEK] Mağaza listesi alınamadı: " + GunlukMaskesi.Maskele(ex.Message) + "\n");
            }
            return sonuc;
        }

        private async Task HbDuzenlenecekleriKaydetAsync(string merchantId, string servisAnahtari, string magazaAdi)
        {
            // Exchange sets the flag and returns its old value in one step, so two clicks cannot
            // both start a run. A rejected click reports the current stage and elapsed whole
            // minutes.
            if (Interlocked.Exchange(ref _hbDuzenlenecekCalisiyor, 1) == 1)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[HB][DÜZENLENECEK] Önceki kayıt işlemi sürüyor (" + _hbDuzenlenecekAsama + ", " +
                    ((int)(DateTime.Now - _hbDuzenlenecekBaslangic).TotalMinutes).ToString(CultureInfo.InvariantCulture) +
                    " dk); bitince yeniden deneyin.\n");
                return;
            }
            _hbDuzenlenecekBaslangic = DateTime.Now;
            _hbDuzenlenecekAsama = "başlıyor";
            try
            {
                // The work runs on the thread pool so the form stays responsive.
                await Task.Run(() => HbDuzenlenecekleriKaydetIcAsync(merchantId, servisAnahtari, magazaAdi))
                    .ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared even when the run throws, so a failed run does not block
                // later ones.
                Interlocked.Exchange(ref _hbDuzenlenecekCalisiyor, 0);
            }
        }
    }
}
