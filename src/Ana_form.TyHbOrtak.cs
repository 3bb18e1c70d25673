/*
 * Fields, constants and helpers that Ana_form's Trendyol and Hepsiburada sections share. For
 * Hepsiburada, listings and the catalogue are paged from the API and written through
 * HepsiburadaEsitlemeDb, and each fetch is stamped with a time so older rows can be purged once a
 * list is read to the end. In the comparison database (karsi), target rows in hb_hedef and
 * listings in hb_ilan are matched on nkey. Barcodes claimed by several targets are first resolved
 * into hb_grup, and HbFarklariKarsilastirmadanOku then reads the joined rows to fill a decision's
 * stock and price lists. HbTumMagazalariEsitleAsync drives the full run store by store, guarded by
 * _hbTamGuncellemeCalisiyor.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // Trendyol ve Hepsiburada bölümlerinin kullandığı, başka hiçbir dosyada tanımı olmayan alanlar,
    // sabitler ve yardımcılar.
    public partial class Ana_form
    {
        // ---- Pencereler ----
        private Trendyol_musteri_sorulari _tySoruFormu;
        private Ty_esitleme_sonuclari _tySonucFormu;
        private Ty_envanter_merkezi _tyEnvanterFormu;
        private Hb_termin_guncelle _hbTerminFormu;
        private Hb_esitleme_merkezi _hbEsitlemeFormu;
        private Hb_gonderim_sonuclari _hbSonucFormu;
        private UrunListesiPazaryeri Pazaryeri_urunler;
        private Magaza_tedarikci_secimi Magaza_tedarikci_secimi;
        private Karoranlari Karoranlari;
        private Urun_bazli_kategori_eslestirme Kategori_eslestirme;
        private Kod_ekle_degistir Kod_ekle_degistir;
        private Marka_eslestirme Marka_eslestirme;
        private Kargo_sec Kargo_sec;
        private Varyant_eslestirme Varyant_eslestirme;
        private Sure_ekle_uzat Sure_ekle_uzat;
        private Hepsiburada_magaza_ekle Hepsiburada_magaza_ekle;

        // ---- Disk satırı ----
        private Label _lblDiskDurumu;
        private ToolTip _diskIpucu;
        private System.Windows.Forms.Timer _diskZamanlayici;
        private bool _diskYenilemeSuruyor;
        /// <summary>
        /// The 1L keeps the arithmetic in long: 1*1024*1024*1024 is 1,073,741,824 bytes.
        /// </summary>
        private const long KritikBayt = 1L * 1024 * 1024 * 1024;
        /// <summary>
        /// 5*1024^3 is 5,368,709,120, which is above int.MaxValue (2,147,483,647); without the long
        /// literal this constant would not compile.
        /// </summary>
        private const long UyariBayt = 5L * 1024 * 1024 * 1024;

        // ---- Hepsiburada menüleri ve çalışma bayrakları ----
        private ToolStripMenuItem _hbDuzenlenecekKaydetMenu;
        private ToolStripMenuItem _hbYzDuzeltMenu;
        private int _hbDuzenlenecekCalisiyor;
        private DateTime _hbDuzenlenecekBaslangic;
        private int _hbYzCalisiyor;
        /// <summary>
        /// volatile makes a write on one thread visible to reads on others. This flag is set and
        /// cleared in HbTumMagazalariEsitleAsync.
        /// </summary>
        private volatile bool _hbTamGuncellemeCalisiyor;
        private volatile bool _tamFiyatGuncellemeParalelCalisiyor;

        // ---- Trendyol tam güncelleme ----
        private volatile bool _tyTamGuncellemeCalisiyor;
        private DateTime _tyBaslangic;
        private CancellationTokenSource _tyTamGuncellemeIptal;
        /// <summary>
        /// Static, so every Ana_form instance shares this one value.
        /// </summary>
        private static int _tyKarsilastirmaAktif;

        // ---- Uç noktalar ve sınırlar ----
        private const string HbListingKok = "https://listing-external.hepsiburada.com";
        private const string HbTerminUcu = "shipping-info-uploads";
        private const int HbKapatSilOturmaSn = 45;
        private const int TySayfaSiniri = 5000;
        /// <summary>
        /// Format placeholders fill the path segments after sellers and after batch-requests.
        /// </summary>
        internal const string TyPartiSonucUcu = "https://apigw.trendyol.com/integration/product/sellers/{0}/products/batch-requests/{1}";
        private const string TyArsivUcu = "https://apigw.trendyol.com/integration/product/sellers/{0}/products/archive-state";
        /// <summary>
        /// {1} is placed into the query string exactly as given, with no escaping applied by the
        /// format.
        /// </summary>
        private const string TyOnayliUrunUcu = "https://apigw.trendyol.com/integration/product/sellers/{0}/products/approved?barcode={1}";

        // ---- Sorgular ----
        private const string HbYeniKodSorgusu = @"
SELECT urun_kodu, yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t;";
        private const string HbVaryantSorgusu = @"
SELECT urun_kodu, varyant_barkod, varyant_stok, varyant_fiyat
FROM urun_varyantlari WHERE kaynak_adi = @t ORDER BY rowid;";

        // ---- Sonuç metinleri ----
        private const string SfGuncellendi = "GÜNCELLENDİ";
        private const string SfReddedildi = "REDDEDİLDİ";
        private const string SfBekleniyor = "SONUÇ BEKLENİYOR";
        private const string SfZatenGuncel = "ZATEN GÜNCEL";
        private const string SfGonderilmedi = "GÖNDERİLMEDİ";
        private const string TopluDurumGonderildi = "Gönderildi";
        private const string TopluDurumUyari = "Gönderildi (uyarılı)";
        private const string TopluDurumBekliyor = "Sonuç bekleniyor";
        private const string TopluDurumKismen = "Kısmen gönderildi";
        private const string TopluDurumReddedildi = "Reddedildi";
        private const string TopluDurumGonderilmedi = "Gönderilmedi";

        /// <summary>
        /// A database NULL becomes null. Other values are converted with the invariant culture, so
        /// a stored 12.5 reads as "12.5" whatever the system's regional setting.
        /// </summary>
        private static string HbMetin(SQLiteDataReader r, int i)
        {
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SKU haritasına ürünü ekler; aynı SKU'yu ikinci bir ürün de üretiyorsa SKU haritadan
        /// adaylar listesine taşınır (ortak barkod, sonra çözülür).
        /// </summary>
        private static void HbHaritaEkle(Dictionary<string, HbBizimUrun> harita,
            Dictionary<string, List<HbBizimUrun>> adaylar, HbBizimUrun urun)
        {
            // Products with a blank SKU are never mapped.
            if (string.IsNullOrWhiteSpace(urun.Sku)) return;
            // Once a SKU is known to be shared, every later product with it joins the candidate
            // list.
            if (adaylar.TryGetValue(urun.Sku, out var liste)) { liste.Add(urun); return; }
            if (harita.TryGetValue(urun.Sku, out var ilk))
            {
                // Example: A with SKU X goes into harita. When B also has X, candidates[X] becomes
                // {A, B} and X leaves harita; a later C is appended at the line above. A SKU is
                // therefore never in both dictionaries at once.
                adaylar[urun.Sku] = new List<HbBizimUrun> { ilk, urun };
                harita.Remove(urun.Sku);
                return;
            }
            harita[urun.Sku] = urun;
        }

        /// <summary>403 alan partideki ürünleri tek tek gönderip yine 403 alanları ayıklar.</summary>
        private async Task<List<object>> DebugAndExtractBadProductsAsync(List<object> urunler, string apiUrl,
            string apiKey, string apiSecretKey, string magazaAdi, string tedarikci)
        {
            var kotu = new List<object>();
            foreach (var urun in urunler)
            {
                // Each product is wrapped in its own one-item items array and sent as a real
                // request. Products that do not get a 403 are therefore submitted by this call.
                string json = JsonConvert.SerializeObject(new { items = new List<object> { urun } });
                var cevap = await TrySendJsonToTrendyolAsync(apiUrl, json, apiKey, apiSecretKey);
                // Only HTTP 403 marks a product as bad; other failures are neither collected nor
                // logged here.
                if (cevap.StatusCode != 403) continue;
                kotu.Add(urun);
                // The product JSON is masked before it goes into the log.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[WARN][TY] " + magazaAdi + "/" + tedarikci + " → 403 veren ürün ayıklandı: "
                    + GunlukMaskesi.Maskele(JsonConvert.SerializeObject(urun)) + "\n");
            }
            return kotu;
        }

        /// <summary>Rastgele kod seçiliyse tedarikçinin yeni kodlarını karşılaştırma dosyasına yazar.</summary>
        private static void HbYeniKodlariKarsilastirmayaYaz(SQLiteConnection karsi, string magaza, string tedarikci, CancellationToken ct)
        {
            // The store's rows are replaced in one transaction: existing rows are deleted first,
            // so codes that no longer exist disappear.
            var kodlar = HbYeniKodlariOku(magaza, tedarikci);
            using (var tr = karsi.BeginTransaction())
            using (var sil = new SQLiteCommand("DELETE FROM hb_yenikod WHERE magaza = @m;", karsi, tr))
            using (var ekle = new SQLiteCommand("INSERT OR REPLACE INTO hb_yenikod (magaza, kod, yeni) VALUES (@m, @k, @y);", karsi, tr))
            {
                sil.Parameters.AddWithValue("@m", magaza);
                sil.ExecuteNonQuery();
                foreach (var kv in kodlar)
                {
                    // A cancellation throws before Commit. Disposing the uncommitted transaction
                    // rolls it back, so the previous rows survive intact.
                    ct.ThrowIfCancellationRequested();
                    ekle.Parameters.Clear();
                    ekle.Parameters.AddWithValue("@m", magaza);
                    ekle.Parameters.AddWithValue("@k", kv.Key);
                    // A null new code is stored as NULL rather than as an empty string.
                    ekle.Parameters.AddWithValue("@y", (object)kv.Value ?? DBNull.Value);
                    ekle.ExecuteNonQuery();
                }
                tr.Commit();
            }
        }

        /// <summary>Karşılaştırma dosyasındaki hedef satırını okur.</summary>
        private static HbBizimUrun HbHedefOku(SQLiteDataReader r, int b)
        {
            // Reads nine consecutive columns starting at b, in this fixed order: tedarikci,
            // urun_kodu, sku, ad, hedef_stok, hedef_fiyat, varyant, ana_kod, varyant_barkodu. The
            // shared-barcode query starts them at 1 and the difference query at 15. hedef_stok and
            // varyant are expected to be non-null. The price is parsed with the invariant culture,
            // so "149.90" reads as 149.90.
            return new HbBizimUrun
            {
                Tedarikci = HbMetin(r, b), UrunKodu = HbMetin(r, b + 1), Sku = HbMetin(r, b + 2), Ad = HbMetin(r, b + 3),
                HedefStok = Convert.ToInt32(r.GetValue(b + 4), CultureInfo.InvariantCulture),
                HedefFiyat = r.IsDBNull(b + 5) ? (decimal?)null : decimal.Parse(r.GetValue(b + 5).ToString(), NumberStyles.Number, CultureInfo.InvariantCulture),
                Varyant = Convert.ToInt32(r.GetValue(b + 6), CultureInfo.InvariantCulture) != 0,
                AnaKod = HbMetin(r, b + 7), VaryantBarkodu = HbMetin(r, b + 8)
            };
        }

        /// <summary>
        /// İlanı olan ve birden çok hedefin ürettiği barkodları (ortak barkod) çözer. Eski yoldaki
        /// HbMagazaUrunHaritasiAsync'in kuralları uygulanır; seçilen hedefin sırası hb_grup.secilen'e,
        /// sahibi kesinleşmeyen barkod için stoğu sıfırlayan satır (sentinel) s_* alanlarına yazılır.
        /// </summary>
        private async Task HbOrtakBarkodlariKarsilastirmadaCozAsync(SQLiteConnection karsi, string magazaAdi, string merchantId,
            string magaza, string servisAnahtari, string tek, CancellationToken ct)
        {
            // gruplar groups target rows by nkey. siralar records each target object's sira, so a
            // chosen object can be mapped back to its row. ilanSku holds the group's listing SKU.
            var gruplar = new Dictionary<string, List<HbBizimUrun>>(StringComparer.Ordinal);
            var siralar = new Dictionary<HbBizimUrun, long>();
            var ilanSku = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only nkeys with more than one target row in this store are read. The subquery
            // returns the store's first listing SKU for the nkey by sira, or NULL when there is no
            // listing. Ordering by nkey and then sira keeps each group in sira order, so l[0] has
            // the lowest sira.
            using (var cmd = new SQLiteCommand(@"
SELECT h.nkey, h.tedarikci, h.urun_kodu, h.sku, h.ad, h.hedef_stok, h.hedef_fiyat, h.varyant, h.ana_kod, h.varyant_barkodu,
       (SELECT i.sku FROM hb_ilan i WHERE i.magaza = h.magaza AND i.nkey = h.nkey ORDER BY i.sira LIMIT 1), h.sira
FROM hb_hedef h
WHERE h.magaza = @m AND h.nkey IN (SELECT nkey FROM hb_hedef WHERE magaza = @m GROUP BY nkey HAVING COUNT(*) > 1)
ORDER BY h.nkey, h.sira;", karsi))
            {
                cmd.Parameters.AddWithValue("@m", magaza);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string nkey = r.GetString(0);
                        if (!gruplar.TryGetValue(nkey, out var l)) gruplar[nkey] = l = new List<HbBizimUrun>();
                        var u = HbHedefOku(r, 1);
                        l.Add(u);
                        siralar[u] = r.GetInt64(11);
                        // Every row of a group carries the same listing SKU, so overwriting it
                        // once per row is harmless.
                        ilanSku[nkey] = HbMetin(r, 10);
                    }
            }
            // With no shared barcodes, the method returns before any resolution work or writes.
            if (gruplar.Count == 0) return;

            int yerel = 0, ilanYok = 0;
            var secilenler = new List<KeyValuePair<string, HbBizimUrun>>();
            using (var durum = new HbOrtakBarkodDurumu())
            {
                // Only groups that have a listing are counted; this total is passed to the
                // resolver.
                int sorulacak = gruplar.Count(g => ilanSku[g.Key] != null);
                foreach (var g in gruplar)
                {
                    ct.ThrowIfCancellationRequested();
                    var l = g.Value;
                    // İlanı olmayan barkod yalnız sayılır; gönderilecek bir şey yoktur.
                    if (ilanSku[g.Key] == null) { ilanYok++; continue; }
                    HbBizimUrun secilen;
                    // When no member is a variant, the choice is made locally. OrderByDescending
                    // is stable, so with stocks 3, 7, 7 the first 7 (lower sira) wins.
                    if (l.All(x => !x.Varyant))
                    {
                        // Aynı ürün, farklı varyantsız ilanlar: stoğu en yüksek olan alınır.
                        secilen = l.OrderByDescending(x => x.HedefStok).First();
                        yerel++;
                    }
                    else
                        secilen = await HbOrtakBarkoduCozAsync(durum, l[0].Sku, ilanSku[g.Key], l, merchantId,
                            servisAnahtari, null, sorulacak, ct).ConfigureAwait(false);
                    secilenler.Add(new KeyValuePair<string, HbBizimUrun>(g.Key, secilen));
                }
                // The summary is logged while the shared state still exists; it is disposed right
                // after.
                HbOrtakBarkodOzetiYaz(magazaAdi, gruplar.Count, yerel, ilanYok, durum);
            }

            // All chosen groups are written in one transaction. ikinci and ilanda are always 1 and
            // tek_aday always 0, and @v fills both varyantli and s_varyant.
            using (var tr = karsi.BeginTransaction())
            using (var ekle = new SQLiteCommand(@"
INSERT OR REPLACE INTO hb_grup (magaza, nkey, ikinci, ilanda, varyantli, secilen, sentinel, tek_aday,
    s_tedarikci, s_urun_kodu, s_sku, s_ad, s_varyant, s_ana_kod, s_not)
VALUES (@m, @n, 1, 1, @v, @sec, @sen, 0, @t, @u, @k, @a, @v, @ak, @not);", karsi, tr))
            {
                foreach (var s in secilenler)
                {
                    var u = s.Value;
                    // A chosen object missing from siralar is a sentinel. Its secilen is stored as
                    // NULL and only its s_* fields describe it.
                    bool sentinel = !siralar.TryGetValue(u, out long sira);
                    ekle.Parameters.Clear();
                    ekle.Parameters.AddWithValue("@m", magaza);
                    ekle.Parameters.AddWithValue("@n", s.Key);
                    ekle.Parameters.AddWithValue("@v", u.Varyant ? 1 : 0);
                    ekle.Parameters.AddWithValue("@sec", sentinel ? (object)DBNull.Value : sira);
                    ekle.Parameters.AddWithValue("@sen", sentinel ? 1 : 0);
                    ekle.Parameters.AddWithValue("@t", (object)u.Tedarikci ?? DBNull.Value);
                    ekle.Parameters.AddWithValue("@u", (object)u.UrunKodu ?? DBNull.Value);
                    ekle.Parameters.AddWithValue("@k", (object)u.Sku ?? DBNull.Value);
                    ekle.Parameters.AddWithValue("@a", (object)u.Ad ?? DBNull.Value);
                    ekle.Parameters.AddWithValue("@ak", (object)u.AnaKod ?? DBNull.Value);
                    ekle.Parameters.AddWithValue("@not", (object)u.Not ?? DBNull.Value);
                    ekle.ExecuteNonQuery();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// İlanları hedefleriyle karşılaştırıp gönderilecek stok ve fiyatları karara yazar. Kurallar
        /// eski yoldaki HbEsitlemeKarariEskiAsync ile aynıdır.
        /// </summary>
        private static void HbFarklariKarsilastirmadanOku(SQLiteConnection karsi, string magaza, string tek,
            bool stokGonder, bool fiyatGonder, HbEsitlemeKarari karar, CancellationToken ct)
        {
            // Each listing joins its group, if any, and one target row: the group's selected sira,
            // or else the lowest sira for that nkey. Column 14 counts this nkey's target rows from
            // supplier @t, ignoring case; the sentinel check below uses it.
            using (var cmd = new SQLiteCommand(@"
SELECT i.sku, i.stok, i.satis, i.kilitli, i.dondurulmus, i.askida,
       g.sentinel, g.s_tedarikci, g.s_urun_kodu, g.s_sku, g.s_ad, g.s_varyant, g.s_ana_kod, g.s_not,
       (SELECT COUNT(*) FROM hb_hedef y WHERE y.magaza = i.magaza AND y.nkey = i.nkey AND y.tedarikci = @t COLLATE NOCASE),
       h.tedarikci, h.urun_kodu, h.sku, h.ad, h.hedef_stok, h.hedef_fiyat, h.varyant, h.ana_kod, h.varyant_barkodu
FROM hb_ilan i
LEFT JOIN hb_grup g ON g.magaza = i.magaza AND g.nkey = i.nkey
LEFT JOIN hb_hedef h ON h.magaza = i.magaza AND h.sira = COALESCE(g.secilen,
     (SELECT MIN(x.sira) FROM hb_hedef x WHERE x.magaza = i.magaza AND x.nkey = i.nkey))
WHERE i.magaza = @m
ORDER BY i.sira;", karsi))
            {
                cmd.Parameters.AddWithValue("@m", magaza);
                // With tek null the parameter is an empty string, but the supplier filter below
                // runs only when tek is non-null.
                cmd.Parameters.AddWithValue("@t", tek ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        string sku = r.GetString(0);
                        HbBizimUrun urun;
                        // A sentinel target is built from the s_* fields with stock 0 and no
                        // price. So its listing's stock is driven to zero and no price is ever
                        // sent.
                        bool sentinel = !r.IsDBNull(6) && Convert.ToInt32(r.GetValue(6)) != 0;
                        if (sentinel)
                            urun = new HbBizimUrun
                            {
                                Tedarikci = HbMetin(r, 7), UrunKodu = HbMetin(r, 8), Sku = HbMetin(r, 9), Ad = HbMetin(r, 10),
                                Varyant = !r.IsDBNull(11) && Convert.ToInt32(r.GetValue(11)) != 0, AnaKod = HbMetin(r, 12),
                                Not = HbMetin(r, 13), HedefStok = 0, HedefFiyat = null
                            };
                        else if (!r.IsDBNull(19))
                            urun = HbHedefOku(r, 15);
                        else
                            continue; // bizim olmayan ilan
                        // Every listing that is ours is recorded in Hedefler, even one that the
                        // supplier filter below then skips.
                        karar.Hedefler[sku] = urun;

                        if (tek != null)
                        {
                            // Sahibi kesinleşmeyen barkod, tedarikçi onu üretiyorsa bizimdir.
                            bool bize = sentinel ? Convert.ToInt64(r.GetValue(14)) > 0
                                : string.Equals((urun.Tedarikci ?? "").Trim(), tek, StringComparison.OrdinalIgnoreCase);
                            // For a single-supplier run, a sentinel listing counts as ours if that
                            // supplier has any target row for the nkey. Otherwise the chosen
                            // target's trimmed supplier must equal tek, ignoring case.
                            if (!bize) { karar.BaskaTedarikci++; continue; }
                        }
                        karar.Bagli++;
                        int? stok = r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1));
                        decimal? satis = r.IsDBNull(2) ? (decimal?)null : decimal.Parse(r.GetValue(2).ToString(), NumberStyles.Number, CultureInfo.InvariantCulture);
                        // A locked, frozen or suspended listing is only counted here; it still
                        // goes through the stock and price checks below.
                        if (Convert.ToInt32(r.GetValue(3)) != 0 || Convert.ToInt32(r.GetValue(4)) != 0 || Convert.ToInt32(r.GetValue(5)) != 0)
                            karar.KilitliAtlanan++;
                        if (urun.HedefStok <= 0) karar.Sifirlanacak++;
                        // Stock is sent when it differs or when the listing's stock is unknown.
                        // Listing 5 with target 5 is skipped; a NULL listing stock is sent.
                        if (stokGonder && (!stok.HasValue || stok.Value != urun.HedefStok))
                            karar.StokListesi.Add(new KeyValuePair<string, int>(sku, urun.HedefStok));
                        // A price is sent only when target stock and target price are both
                        // positive and the two prices differ after rounding to two decimals.
                        // 149.899 against 149.90 rounds to equal, so nothing is sent.
                        if (fiyatGonder && urun.HedefStok > 0 && urun.HedefFiyat.HasValue && urun.HedefFiyat.Value > 0m
                            && (!satis.HasValue || Math.Round(satis.Value, 2) != Math.Round(urun.HedefFiyat.Value, 2)))
                            karar.FiyatListesi.Add(new KeyValuePair<string, decimal>(sku, urun.HedefFiyat.Value));
                    }
            }
        }

        // HbEnvanterCekici.SayfaCek'in kullandığı çekim bağlamı.
        private sealed partial class HbEnvanterCekici
        {
            /// <summary>
            /// Filled once at the start of a fetch and read by SayfaCek for every page.
            /// </summary>
            internal Ana_form form;
            internal HttpClient http;
            internal string magazaAdi, merchantId;
            internal RichTextBox log;
            internal CancellationToken iptal;
        }

        /// <summary>
        /// Mağazanın Hepsiburada listing'ini 1000'lik sayfalarla okuyup hb_envanter'e yazar. Liste
        /// sonuna kadar okunduysa bu çekimde görülmeyen eski satırlar silinir ve tamGeldi true olur.
        /// Dönüş: okunan listing sayısı.
        /// </summary>
        private async Task<int> HbEnvanteriCekIcAsync(string magazaAdi, string merchantId, string servisAnahtari,
            RichTextBox log, CancellationToken iptal, StrongBox<bool> tamGeldi)
        {
            // The store key has the form "[name, id]", for example "[Shop, M1]". Inventory rows
            // are written and purged under this key.
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            // This fetch's stamp, down to milliseconds, is written with every row. The cleanup
            // uses it to tell this fetch's rows from older ones.
            string cekim = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            HepsiburadaEsitlemeDb.TablolariHazirla();
            int toplam = 0;
            bool tam = false;
            // Each fetch uses its own client with a 90-second timeout. Basic auth carries the
            // trimmed merchantId:servisAnahtari in base64.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes((merchantId ?? "").Trim() + ":" + (servisAnahtari ?? "").Trim())));
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");
                var cekici = new HbEnvanterCekici { form = this, http = http, magazaAdi = magazaAdi, merchantId = (merchantId ?? "").Trim(), log = log, iptal = iptal };
                for (int off = 0; ; )
                {
                    var sayfa = await cekici.SayfaCek(off).ConfigureAwait(false);
                    // A failed page stops the loop with tam still false, so older rows are kept.
                    if (!sayfa.Item1) { EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] " + sayfa.Item3); break; }
                    var satirlar = HbListingAyikla(sayfa.Item2, out int ham, out bool tanindi);
                    // A null body or a page with zero raw items means the end was reached. This is
                    // checked before recognition, so an empty page also counts as complete.
                    if (sayfa.Item2 == null || ham == 0) { tam = true; break; }
                    if (!tanindi) { EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Liste yanıtı tanınmadı."); break; }
                    HepsiburadaEsitlemeDb.EnvanterYaz(magaza, satirlar, cekim);
                    toplam += satirlar.Count;
                    // The offset advances by the raw item count, not the parsed count. 1000 raw
                    // items with 990 parsed still moves the offset by 1000, so no page is read
                    // twice.
                    off += ham;
                    // Fewer than 1000 raw items means this was the last page.
                    if (ham < 1000) { tam = true; break; }
                }
            }
            // Stale rows are removed only after a complete read; a partial fetch never deletes
            // anything.
            if (tam) HepsiburadaEsitlemeDb.EskiEnvanteriTemizle(magaza, cekim);
            // Async methods cannot have out parameters, so completeness is reported through this
            // StrongBox when the caller supplies one.
            if (tamGeldi != null) tamGeldi.Value = tam;
            EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] " + toplam + " listing okundu" + (tam ? "." : " (liste eksik)."));
            return toplam;
        }

        /// <summary>
        /// Mağazanın Hepsiburada kataloğunu (onay sürecindekiler dahil) sayfa sayfa okuyup hb_katalog'a
        /// yazar. Tamamı okunduysa eski satırlar silinir ve tamGeldi true olur.
        /// </summary>
        public async Task<int> HbKatalogCekAsync(string magazaAdi, string merchantId, string servisAnahtari,
            RichTextBox log, CancellationToken iptal, StrongBox<bool> tamGeldi = null)
        {
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            string cekim = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            const int boyut = 100;
            int toplam = 0;
            bool tam = false;
            HepsiburadaEsitlemeDb.TablolariHazirla();
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes((merchantId ?? "").Trim() + ":" + (servisAnahtari ?? "").Trim())));
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("normerex_dev");
                // At most 2000 pages of 100, i.e. 200,000 records. Reaching the cap leaves tam
                // false, so nothing is purged.
                for (int sayfa = 0; sayfa < 2000; sayfa++)
                {
                    iptal.ThrowIfCancellationRequested();
                    // The merchant id is URL-escaped because it forms a path segment; page and
                    // size are query values.
                    string url = "https://mpop.hepsiburada.com/product/api/products/all-products-of-merchant/"
                        + Uri.EscapeDataString((merchantId ?? "").Trim()) + "?page=" + sayfa + "&size=" + boyut;
                    try
                    {
                        using (var yanit = await http.GetAsync(url, iptal).ConfigureAwait(false))
                        {
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A non-success status stops paging with tam false; pages already
                            // written are kept.
                            if (!yanit.IsSuccessStatusCode)
                            {
                                EsitlemeLog(log, "[HB][KATALOG][" + magazaAdi + "] Katalog okunamadı — HTTP " + (int)yanit.StatusCode + ".");
                                break;
                            }
                            var satirlar = HbKatalogAyikla(govde);
                            HepsiburadaEsitlemeDb.KatalogYaz(magaza, satirlar, cekim);
                            toplam += satirlar.Count;
                            // Completion here compares the parsed row count with the page size. A
                            // last page yielding 37 rows ends the loop as complete.
                            if (satirlar.Count < boyut) { tam = true; break; }
                        }
                    }
                    catch (OperationCanceledException) when (iptal.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Only a cancellation the caller requested is rethrown. Any other
                        // exception, including an HttpClient timeout, ends up here, is logged, and
                        // stops paging with tam false.
                        EsitlemeLog(log, "[HB][KATALOG][" + magazaAdi + "] Bağlantı hatası: " + ex.Message);
                        break;
                    }
                }
            }
            // As with the inventory, old catalogue rows are removed only after the whole list was
            // read.
            if (tam) HepsiburadaEsitlemeDb.EskiKatalogTemizle(magaza, cekim);
            if (tamGeldi != null) tamGeldi.Value = tam;
            EsitlemeLog(log, "[HB][KATALOG][" + magazaAdi + "] " + toplam + " katalog kaydı okundu.");
            return toplam;
        }

        /// <summary>
        /// Hepsiburada Tam Stok + Fiyat Güncelleme (karşılaştırmalı): aboneliği süren her mağaza sırayla
        /// eşitlenir, ardından bekleyen parti sonuçları sorulur. topluCalisma'da onay sorulmaz.
        /// Dönüş: koşu başladıysa true, zaten sürüyorsa ya da vazgeçildiyse false.
        /// </summary>
        private async Task<bool> HbTumMagazalariEsitleAsync(bool topluCalisma)
        {
            // A second request while a run is active returns false. In bulk mode it does so
            // without a dialog.
            if (_hbTamGuncellemeCalisiyor)
            {
                if (!topluCalisma)
                    MessageBox.Show(this, "Hepsiburada Tam Stok + Fiyat Güncelleme zaten sürüyor" + (string.IsNullOrWhiteSpace(_hbIlerleme) ? "" : " (" + _hbIlerleme + ")") + ".",
                        "Hepsiburada Stok + Fiyat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Interactive runs need a Yes answer; bulk runs skip the question.
            if (!topluCalisma && MessageBox.Show(this, "Tüm Hepsiburada mağazaları tek tek dolaşılacak; Hepsiburada'daki stok ve fiyatlar bizim değerlerle karşılaştırılıp YALNIZ farklı olanlar gönderilecek." + Environment.NewLine + Environment.NewLine + "Devam edilsin mi?",
                    "Hepsiburada Stok + Fiyat", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
            _hbTamGuncellemeCalisiyor = true;
            try
            {
                // The whole run happens on a thread-pool thread, so every log line goes through
                // UIThreadHelper.
                await Task.Run(async () =>
                {
                    string json;
                    using (var http = new HttpClient())
                        json = await new HepsiburadaMagazaManager(http).FetchNonExpiredHepsiburadaMagazaDetailsAsync().ConfigureAwait(false);
                    var j = Newtonsoft.Json.Linq.JObject.Parse(json);
                    // Stores are used only when success is true and magazalar is an array;
                    // anything else is reported as no stores.
                    var magazalar = j["success"]?.ToObject<bool>() == true ? j["magazalar"] as Newtonsoft.Json.Linq.JArray : null;
                    if (magazalar == null || magazalar.Count == 0)
                    {
                        UIThreadHelper.AppendTextSafe(richTextBox1, "[HB] Aboneliği bitmemiş Hepsiburada mağazası bulunamadı.\r\n");
                        return;
                    }
                    UIThreadHelper.AppendTextSafe(richTextBox1, "\r\n=== [HB] TAM STOK + FİYAT GÜNCELLEME (karşılaştırmalı) BAŞLADI ===\r\n");
                    int sira = 0;
                    foreach (var m in magazalar)
                    {
                        sira++;
                        string ad = m["magaza_adi"]?.ToString(), id = m["magaza_id"]?.ToString(), anahtar = m["servis_anahtari"]?.ToString();
                        // This progress text appears in the "already running" message shown to a
                        // second interactive request.
                        _hbIlerleme = sira + ". mağaza / " + magazalar.Count + " — " + ad;
                        try
                        {
                            // Each store has its own catch, so one failing store is logged and the
                            // loop moves on. Item1, Item2 and Item3 are logged as updated,
                            // in-campaign and error counts.
                            var sonuc = await HbMagazayiEsitleAsync(ad, id, anahtar, CancellationToken.None).ConfigureAwait(false);
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][" + ad + "] " + sonuc.Item1 + " güncellendi, " + sonuc.Item2 + " kampanyada, " + sonuc.Item3 + " hata.\r\n");
                        }
                        catch (Exception ex)
                        {
                            UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][HATA] " + ad + ": " + GunlukMaskesi.Maskele(ex.Message) + " — sıradaki mağazaya geçiliyor.\r\n");
                        }
                    }
                    // Pending batch results are checked once, after every store has been
                    // processed.
                    await HbBekleyenleriOtomatikCozAsync(CancellationToken.None).ConfigureAwait(false);
                    UIThreadHelper.AppendTextSafe(richTextBox1, "=== [HB] TAM STOK + FİYAT GÜNCELLEME BİTTİ ===\r\n");
                });
            }
            catch (Exception ex)
            {
                // This outer catch covers failures outside the per-store loop, such as an
                // unparseable store list.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[HB][HATA] Beklenmedik hata: " + GunlukMaskesi.Maskele(ex.Message) + "\r\n");
            }
            finally
            {
                // The flag and progress text are reset in finally, so a crashed run does not block
                // later ones.
                _hbTamGuncellemeCalisiyor = false;
                _hbIlerleme = "";
            }
            // Once started, the run reports true even if it found no stores or ended with an
            // error.
            return true;
        }
    }
}
