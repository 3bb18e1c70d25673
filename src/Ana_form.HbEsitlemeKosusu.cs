/*
 * Compares one supplier's products, read from a local SQLite product table, with the Hepsiburada
 * listing inventory and catalog of one store, and records an outcome for each SKU.
 * HbEsitlemeKosusuAsync drives the run. It opens a run record, fetches the inventory and catalog,
 * and reads the code settings, critical stock and blacklist. For each product it then derives the
 * SKU and a target stock and price, and classifies the product against the stored listing rows.
 * The JSON helpers turn listing and catalog responses into rows and accept either casing of each
 * field name and several root array names. Results and counters go through HepsiburadaEsitlemeDb,
 * and the run is closed as completed, stopped or failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region Hepsiburada Envanter / Eşitleme
        // Hepsiburada'nın payload'ındaki benzersiz anahtar MerchantSku'dur.
        private const string HbOpencartBaglanti = @"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000";
        private const string HbUrunSorgusu = @"
SELECT urun_kodu, urun_adi, stok, fiyat, kategori_yolu, marka
FROM urun_tablosu
WHERE kaynak_adi = @t;";

        // JObject/JValue'dan decimal/int/bool ayıklama — MerchantSku hariç tüm alanlar isteğe bağlı.
        private static List<HepsiburadaEsitlemeDb.EnvanterSatiri> HbListingAyikla(string json, out int hamAdet, out bool tanindi)
        {
            var sonuc = new List<HepsiburadaEsitlemeDb.EnvanterSatiri>();
            hamAdet = 0;
            // tanindi stays false for empty text, unparsable JSON or a root with no known array,
            // so a caller can tell an unrecognised response from a recognised but empty one.
            tanindi = false;
            if (string.IsNullOrWhiteSpace(json)) return sonuc;
            JToken kok;
            try { kok = JToken.Parse(json); } catch { return sonuc; }
            // The root is tried as a bare array first, then under "listings", "data" and "items";
            // the first array found wins.
            var dizi = kok as JArray ?? kok["listings"] as JArray ?? kok["data"] as JArray ?? kok["items"] as JArray;
            if (dizi == null) return sonuc;
            tanindi = true;
            // hamAdet counts every array element, including non-objects and entries without a SKU,
            // so it can be larger than the returned list.
            hamAdet = dizi.Count;
            foreach (var o in dizi.OfType<JObject>())
            {
                // Each field is read in PascalCase first and then in camelCase.
                string sku = (string)(o["MerchantSku"] ?? o["merchantSku"]);
                if (string.IsNullOrWhiteSpace(sku)) continue;
                // ListPrice falls back to Price when absent. IsSalable defaults to true while the
                // lock, frozen and suspended flags default to false. LockReasons keeps the token's
                // raw text, so an array arrives as JSON text.
                sonuc.Add(new HepsiburadaEsitlemeDb.EnvanterSatiri
                {
                    Sku = sku.Trim(),
                    HbSku = (string)(o["HepsiburadaSku"] ?? o["hepsiburadaSku"]),
                    UrunAdi = (string)(o["ProductName"] ?? o["productName"] ?? o["ProductDescription"]),
                    SatisFiyati = OndalikOku(o["Price"] ?? o["price"]),
                    ListeFiyati = OndalikOku(o["ListPrice"] ?? o["listPrice"] ?? o["Price"] ?? o["price"]),
                    Stok = TamsayiOku(o["AvailableStock"] ?? o["availableStock"]),
                    Satista = MantikOku(o["IsSalable"] ?? o["isSalable"], varsayilan: true),
                    Kilitli = MantikOku(o["IsLocked"] ?? o["isLocked"], false),
                    Dondurulmus = MantikOku(o["IsFrozen"] ?? o["isFrozen"], false),
                    Askida = MantikOku(o["IsSuspended"] ?? o["isSuspended"], false),
                    KilitSebebi = (o["LockReasons"] ?? o["lockReasons"])?.ToString(),
                    TerminSuresi = TamsayiOku(o["DispatchTime"] ?? o["dispatchTime"]),
                });
            }
            return sonuc;
        }
        /// <summary>
        /// Returns null rather than 0 for a missing or unparsable value. A comma becomes a dot
        /// before the invariant parse, so "12,50" reads as 12.50, but "1.234,56" becomes
        /// "1.234.56", which fails and yields null.
        /// </summary>
        private static decimal? OndalikOku(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            decimal d;
            return decimal.TryParse(t.ToString().Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? d : (decimal?)null;
        }
        /// <summary>
        /// Parses with the current culture and integer style only, so a token such as "12.0" yields
        /// null instead of 12.
        /// </summary>
        private static int? TamsayiOku(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            int i;
            return int.TryParse(t.ToString(), out i) ? i : (int?)null;
        }
        /// <summary>
        /// Checks in this order: native boolean, then "true"/"false" text, then an integer where
        /// any non-zero value is true. "1" gives true, "0" gives false, and text such as "yes"
        /// falls back to varsayilan.
        /// </summary>
        private static bool MantikOku(JToken t, bool varsayilan)
        {
            if (t == null || t.Type == JTokenType.Null) return varsayilan;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            bool b;
            if (bool.TryParse(t.ToString(), out b)) return b;
            int i;
            if (int.TryParse(t.ToString(), out i)) return i != 0;
            return varsayilan;
        }

        // Katalog listesi yanıtından satırları ayıklar; kök dizi için olası adlar (data/content/products/...) denenir.
        private static List<HepsiburadaEsitlemeDb.KatalogSatiri> HbKatalogAyikla(string json)
        {
            var sonuc = new List<HepsiburadaEsitlemeDb.KatalogSatiri>();
            if (string.IsNullOrWhiteSpace(json)) return sonuc;
            JToken kok;
            try { kok = JToken.Parse(json); } catch { return sonuc; }
            // Array roots are tried in order: the root itself, then data, content and products,
            // then the nested paths data.content and data.products.
            var dizi = kok as JArray ?? kok["data"] as JArray ?? kok["content"] as JArray
                ?? kok["products"] as JArray
                ?? kok.SelectToken("data.content") as JArray ?? kok.SelectToken("data.products") as JArray;
            if (dizi == null) return sonuc;
            foreach (var o in dizi.OfType<JObject>())
            {
                // Only rows with a non-blank merchant SKU are kept; three spellings of the key are
                // accepted.
                string sku = (string)(o["merchantSku"] ?? o["MerchantSku"] ?? o["merchantSKU"]);
                if (string.IsNullOrWhiteSpace(sku)) continue;
                sonuc.Add(new HepsiburadaEsitlemeDb.KatalogSatiri
                {
                    Sku = sku.Trim(),
                    HbSku = (string)(o["hbSku"] ?? o["HbSku"] ?? o["hepsiburadaSku"]),
                    UrunAdi = (string)(o["productName"] ?? o["ProductName"] ?? o["name"]),
                    Durum = (string)(o["status"] ?? o["productStatus"] ?? o["validationStatus"] ?? o["taskStatus"]),
                    Aciklama = (o["rejectReason"] ?? o["rejectReasons"] ?? o["message"] ?? o["validationResults"])?.ToString(),
                });
            }
            return sonuc;
        }

        // Ana eşitleme kosusu: bizim veritabanimiz (urun_tablosu) + Hepsiburada listing uzerinden tam liste karsilastirma.
        public async Task HbEsitlemeKosusuAsync(string magazaAdi, string merchantId, string servisAnahtari,
            string tedarikci, bool sadeceKontrol, RichTextBox log, CancellationToken iptal)
        {
            // Builds the store key used for every database lookup in the run; for example, name
            // "Mağaza" and id "123" give "[Mağaza, 123]".
            string magaza = "[" + (magazaAdi ?? "").Trim() + ", " + (merchantId ?? "").Trim() + "]";
            // Tables are prepared before the run row is created, and kosuId ties every result row
            // to this run.
            HepsiburadaEsitlemeDb.TablolariHazirla();
            long kosuId = HepsiburadaEsitlemeDb.KosuBaslat(magaza, tedarikci, sadeceKontrol);
            // The counters are passed to KosuBitir on every exit path, so a stopped or failed run
            // still stores the partial counts.
            var sayac = new Dictionary<string, int>
            {
                { "okunan_listing", 0 }, { "guncel", 0 }, { "farkli", 0 }, { "gonderilen", 0 },
                { "basarili", 0 }, { "hatali", 0 }, { "kilitli", 0 }, { "onay_bekleyen", 0 },
                { "bizde_yok", 0 }, { "hb_de_yok", 0 }
            };
            // Result rows are collected in memory and written in one batch near the end, or on
            // cancellation.
            var kayitlar = new List<HepsiburadaEsitlemeDb.SonucSatiri>();
            try
            {
                EsitlemeLog(log, "");
                EsitlemeLog(log, "=== [HB EŞİTLEME] " + magazaAdi + " / " + tedarikci + (sadeceKontrol ? "  (SADECE KONTROL — Hepsiburada'ya hiçbir şey gönderilmez)" : "") + " ===");

                // 1) Envanter (listing) çek
                int okunanListing = await HbEnvanteriCekAsync(magazaAdi, merchantId, servisAnahtari, log, iptal).ConfigureAwait(false);
                sayac["okunan_listing"] = okunanListing;
                // The comparison uses the inventory map read back from the database for this
                // store, keyed by SKU, rather than the fetch's return value.
                var envanter = HepsiburadaEsitlemeDb.EnvanterSozlugu(magaza);

                // 1b) Katalog listesi (onay durumu) çek
                await HbKatalogCekAsync(magazaAdi, merchantId, servisAnahtari, log, iptal).ConfigureAwait(false);
                var catalog = HepsiburadaEsitlemeDb.KatalogSozlugu(magaza);

                // 2) Ayarlar/kurallar
                var kodAyari = HbKodAyariniOku(magaza, tedarikci);
                int kritikStok = await HbKritikStokOkuAsync(magaza, tedarikci).ConfigureAwait(false);
                var karaListe = HbKaraListeOku(magaza, tedarikci);
                EsitlemeLog(log, "[HB][EŞİTLEME] Envanterde " + envanter.Count + " listing, kritik stok: " + kritikStok + ", kara listede " + karaListe.Count + " ürün.");

                // 3) Bizim urunler
                var urunler = HbUrunleriOku(tedarikci, kritikStok);
                // With no products the run closes as completed straight away, so listings that
                // exist only on Hepsiburada are not reported in this case.
                if (urunler.Count == 0)
                {
                    EsitlemeLog(log, "[HB][EŞİTLEME] Bu tedarikçiye ait ürün bulunamadı.");
                    HepsiburadaEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", sayac, "ürün yok");
                    return;
                }

                // 4) Karsilastir
                var stokPartisi = new List<Tuple<string, int>>();
                var fiyatPartisi = new List<Tuple<string, decimal>>();
                // SKU matching is case-insensitive here, as in the blacklist set.
                var bizimSkular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // One connection is reused for the per-product target price calls inside the loop.
                using (var conn = new SQLiteConnection(HbOpencartBaglanti))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    foreach (var u in urunler)
                    {
                        // Cancellation is checked once per product; the OperationCanceledException
                        // is handled below.
                        iptal.ThrowIfCancellationRequested();
                        // The derived SKU must match the inventory keys, so code settings such as
                        // prefix, suffix or a mapped random code decide whether a listing is
                        // found.
                        string sku = HbSkuUret(u.UrunKodu, kodAyari, magaza, tedarikci);
                        bizimSkular.Add(sku);
                        // The blacklist is checked against the raw product code, not the derived
                        // SKU.
                        bool kara = karaListe.Contains(u.UrunKodu);

                        HepsiburadaEsitlemeDb.EnvanterSatiri hb;
                        bool varMi = envanter.TryGetValue(sku, out hb);

                        // A product missing from the inventory gets a record only when it is not
                        // blacklisted: "ONAY BEKLİYOR" if the catalog has its SKU, otherwise
                        // "HB'DE YOK".
                        if (!varMi)
                        {
                            // HB'de listede yok — ama urun henuz inceleme/onay bekliyor, satisa acilmamis olabilir.
                            // Katalog listesinde var mi diye bak; varsa "Onay bekleniyor" say.
                            if (!kara)
                            {
                                HepsiburadaEsitlemeDb.KatalogSatiri cat;
                                if (catalog.TryGetValue(sku, out cat))
                                {
                                    sayac["onay_bekleyen"]++;
                                    var k = YeniKayit(kosuId, magaza, tedarikci, sku, u, null, "ONAY BEKLİYOR", null,
                                        "Ürün Hepsiburada'ya gönderilmiş, henüz satışa açılmamış." +
                                        (string.IsNullOrWhiteSpace(cat.Durum) ? "" : " Durum: " + cat.Durum) +
                                        (string.IsNullOrWhiteSpace(cat.Aciklama) ? "" : " | " + HbKisalt(cat.Aciklama, 300)));
                                    // For pending items, the Hepsiburada SKU and name come from
                                    // the catalog row, since no listing row exists.
                                    k.HbSku = cat.HbSku;
                                    k.UrunAdi = cat.UrunAdi;
                                    kayitlar.Add(k);
                                }
                                else
                                {
                                    sayac["hb_de_yok"]++;
                                    kayitlar.Add(YeniKayit(kosuId, magaza, tedarikci, sku, u, null, "HB'DE YOK", null, "Ürün Hepsiburada'da ne satışta ne de onay sürecinde — hiç gönderilmemiş."));
                                }
                            }
                            continue;
                        }
                        // Locked, frozen or suspended listings are only counted here; they still
                        // go through the comparison below.
                        if (hb.Kilitli || hb.Dondurulmus || hb.Askida) sayac["kilitli"]++;

                        decimal? hedefFiyat = null;
                        string sifirlamaSebebi = null;
                        // A blacklisted product gets no target price, so its target stock becomes
                        // 0.
                        if (kara)
                        {
                            sifirlamaSebebi = "Ürün bu mağaza için kara listede — stok sıfırlanıyor.";
                        }
                        else
                        {
                            // A null price means no margin is defined, and the stock is then
                            // zeroed as well.
                            hedefFiyat = await HbHedefFiyatAsync(conn, magaza, tedarikci, u).ConfigureAwait(false);
                            if (!hedefFiyat.HasValue)
                                sifirlamaSebebi = "Kâr oranı tanımlı değil — stok sıfırlanıyor.";
                            else if (u.Stok == 0)
                                sifirlamaSebebi = "Stok kritik eşiğin altında ya da tedarikçide yok — stok sıfırlanıyor.";
                        }
                        // Target stock is the local stock only when a target price exists. With
                        // critical stock 5 and supplier stock 4, HbUrunSatiriOku already set Stok
                        // to 0, which gives the critical-stock reason above.
                        int hedefStok = hedefFiyat.HasValue ? u.Stok : 0;

                        // A listing with no stock value always counts as different.
                        bool farkliStok = !hb.Stok.HasValue || hb.Stok.Value != hedefStok;
                        // Price is compared only when a target exists, rounded to two decimals, so
                        // 99.994 and 99.99 count as equal.
                        bool farkliFiyat = hedefFiyat.HasValue
                            && (!hb.SatisFiyati.HasValue || Math.Round(hb.SatisFiyati.Value, 2) != Math.Round(hedefFiyat.Value, 2));

                        // A product already in sync is only counted and gets no result row. This
                        // includes a zero-target product whose listing already shows stock 0.
                        if (!farkliStok && !farkliFiyat)
                        {
                            sayac["guncel"]++;
                            continue;
                        }
                        sayac["farkli"]++;
                        // With no target price, the action is "STOK SIFIRLA" whatever else
                        // differs; otherwise it names the fields that differ.
                        string islem = !hedefFiyat.HasValue ? "STOK SIFIRLA"
                            : (farkliStok && farkliFiyat ? "STOK+FİYAT" : (farkliStok ? "STOK" : "FİYAT"));
                        if (farkliStok) stokPartisi.Add(Tuple.Create(sku, hedefStok));
                        if (farkliFiyat) fiyatPartisi.Add(Tuple.Create(sku, hedefFiyat.Value));
                        {
                            // The status depends on sadeceKontrol, and the zeroing reason, when
                            // there is one, is stored with the record.
                            var k = YeniKayit(kosuId, magaza, tedarikci, sku, u, hb,
                                sadeceKontrol ? "SADECE KONTROL" : "GÖNDERİLECEK", null, sifirlamaSebebi);
                            k.Islem = islem;
                            k.BizdekiStok = hedefStok;
                            k.BizdekiFiyat = hedefFiyat;   // hedef satış fiyatı
                            kayitlar.Add(k);
                        }
                    }
                }

                // 5) Hepsiburada'da var bizde yok
                var magazaninTumSkulari = await HbMagazaninTumSkulariAsync(magaza, tedarikci, bizimSkular).ConfigureAwait(false);
                // Each inventory SKU absent from the store's full SKU set, which is built from
                // this run's derived SKUs, is recorded as "BİZDE YOK" using only the listing's own
                // data.
                foreach (var hb in envanter)
                {
                    if (!magazaninTumSkulari.Contains(hb.Key))
                    {
                        sayac["bizde_yok"]++;
                        kayitlar.Add(new HepsiburadaEsitlemeDb.SonucSatiri
                        {
                            KosuId = kosuId, Magaza = magaza, Tedarikci = tedarikci, Sku = hb.Key,
                            HbSku = hb.Value.HbSku, UrunAdi = hb.Value.UrunAdi, HbStok = hb.Value.Stok,
                            HbFiyat = hb.Value.SatisFiyati, Durum = "BİZDE YOK",
                            HataMesaji = "Hepsiburada'da var, bizim ürün listemizde yok."
                        });
                    }
                }

                // 6) Gönderilecek güncellemeleri say (sadece kontrol degilse)
                if (!sadeceKontrol && (stokPartisi.Count > 0 || fiyatPartisi.Count > 0))
                {
                    EsitlemeLog(log, "[HB][EŞİTLEME] " + stokPartisi.Count + " stok, " + fiyatPartisi.Count + " fiyat güncellemesi gönderiliyor...");
                    // The count adds up the two batch sizes, so a product that differs in both
                    // stock and price counts twice.
                    sayac["gonderilen"] = stokPartisi.Count + fiyatPartisi.Count;
                }
                else if (sadeceKontrol)
                {
                    EsitlemeLog(log, "[HB][EŞİTLEME] SADECE KONTROL: " + stokPartisi.Count + " stok, " + fiyatPartisi.Count + " fiyat güncellemesi gerekiyordu — gönderilmedi.");
                }

                // SonucYaz is skipped when there is nothing to write; pruning and closing the run
                // still happen.
                if (kayitlar.Count > 0) HepsiburadaEsitlemeDb.SonucYaz(kayitlar);
                HepsiburadaEsitlemeDb.EskiKayitlariTemizle();
                HepsiburadaEsitlemeDb.KosuBitir(kosuId, "TAMAMLANDI", sayac, null);

                EsitlemeLog(log, "[HB][ÖZET] " + magazaAdi + " / " + tedarikci);
                EsitlemeLog(log, "   Okunan listing: " + sayac["okunan_listing"]);
                EsitlemeLog(log, "   Zaten güncel: " + sayac["guncel"]);
                EsitlemeLog(log, "   Farklı (güncellenecek): " + sayac["farkli"]);
                EsitlemeLog(log, "   Kilitli/dondurulmuş/askıda (yine de gönderildi): " + sayac["kilitli"]);
                EsitlemeLog(log, "   HB'de listelenmemiş: " + sayac["hb_de_yok"]);
                EsitlemeLog(log, "   Bizde olmayan (HB'de duran): " + sayac["bizde_yok"]);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the rows gathered so far are kept and the run is marked
                // "DURDURULDU".
                if (kayitlar.Count > 0) HepsiburadaEsitlemeDb.SonucYaz(kayitlar);
                HepsiburadaEsitlemeDb.KosuBitir(kosuId, "DURDURULDU", sayac, "kullanıcı durdurdu");
                EsitlemeLog(log, "[HB][EŞİTLEME] Durduruldu.");
            }
            catch (Exception ex)
            {
                // Any other error marks the run "HATA" with the exception message; collected rows
                // are not written on this path.
                HepsiburadaEsitlemeDb.KosuBitir(kosuId, "HATA", sayac, ex.Message);
                EsitlemeLog(log, "[HB][EŞİTLEME] Beklenmedik hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns default settings when no row matches. A null supplier is matched as an empty
        /// string, and the variant flag is true only for "Evet", compared without regard to case.
        /// </summary>
        private HbKodAyari HbKodAyariniOku(string magaza, string tedarikci)
        {
            var a = new HbKodAyari();
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                conn.Open();
                const string sql = @"
SELECT on_kod, arka_kod, rastgele_barkod_tipi, varyant_barkod_degistir
FROM kod_degistir_ayarlari
WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t
LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            a.OnKod = rdr["on_kod"]?.ToString()?.Trim() ?? "";
                            a.ArkaKod = rdr["arka_kod"]?.ToString()?.Trim() ?? "";
                            a.RastgeleTip = rdr["rastgele_barkod_tipi"]?.ToString();
                            a.VaryantDegistir = string.Equals((rdr["varyant_barkod_degistir"]?.ToString() ?? "").Trim(), "Evet", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            return a;
        }

        // Rastgele barkod tipi tanımlıysa yeni_urun_kodlari eşlemesindeki kod (yoksa ürün kodu) kullanılır;
        // değilse ön kod + ürün kodu + arka kod uygulanır.
        private string HbSkuUret(string urunKodu, HbKodAyari ayar, string magaza, string tedarikci)
        {
            // A random barcode type takes precedence, so prefix and suffix are ignored whenever it
            // is set.
            if (!string.IsNullOrWhiteSpace(ayar.RastgeleTip))
            {
                // Opens a separate database connection for each call, which means once per product
                // in the comparison loop.
                using (var conn = new SQLiteConnection(@"Data Source=hepsiburada.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=60000;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t AND urun_kodu=@k
LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                        cmd.Parameters.AddWithValue("@k", urunKodu ?? "");
                        string yeni = cmd.ExecuteScalar()?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(yeni)) return yeni;
                    }
                }
                // When no mapped code exists, the plain product code is used.
                return urunKodu;
            }
            // For example, OnKod "HB-", code "123" and ArkaKod "-X" give "HB-123-X"; a null part
            // adds nothing to the concatenation.
            if (!string.IsNullOrWhiteSpace(ayar.OnKod) || !string.IsNullOrWhiteSpace(ayar.ArkaKod))
                return ayar.OnKod + urunKodu + ayar.ArkaKod;
            return urunKodu;
        }

        private async Task<int> HbKritikStokOkuAsync(string magaza, string tedarikci)
        {
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Uses its own connection and passes the supplier trimmed, with null treated as
                // empty.
                return await GetKritikStokMagazaTedarikciAsync(conn, "Hepsiburada", magaza, (tedarikci ?? "").Trim()).ConfigureAwait(false);
            }
        }

        private HashSet<string> HbKaraListeOku(string magaza, string tedarikci)
        {
            // Codes are trimmed and blank ones dropped, and lookups ignore case.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(@"Data Source=kara_liste.sqlite;Version=3;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT urun_kodu FROM kara_liste WHERE platform='Hepsiburada' AND magaza=@m AND tedarikci=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string k = rdr["urun_kodu"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
                        }
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Rows with a blank product code are skipped, so the list can be shorter than the query
        /// result.
        /// </summary>
        private List<HbUrun> HbUrunleriOku(string tedarikci, int kritikStok)
        {
            var list = new List<HbUrun>();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(HbUrunSorgusu, conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var u = HbUrunSatiriOku(rdr, kritikStok, inv);
                            if (u != null) list.Add(u);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null for a blank product code.
        /// </summary>
        private static HbUrun HbUrunSatiriOku(SQLiteDataReader rdr, int kritikStok, System.Globalization.CultureInfo inv)
        {
            string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(urunKodu)) return null;
            int stok;
            // Unparsable stock and price become 0. Stock at or below a positive critical threshold
            // becomes 0: with threshold 5, stock 5 gives 0 and stock 6 stays 6, while a threshold
            // of 0 turns this off. Price text is formatted and parsed with the invariant culture.
            return new HbUrun
            {
                UrunKodu = urunKodu,
                Ad = rdr["urun_adi"]?.ToString()?.Trim() ?? "",
                Stok = int.TryParse(rdr["stok"]?.ToString(), out stok) ? ((kritikStok > 0 && stok <= kritikStok) ? 0 : stok) : 0,
                Fiyat = decimal.TryParse(Convert.ToString(rdr["fiyat"], inv), System.Globalization.NumberStyles.Any, inv, out var fiyat) ? fiyat : 0m,
                KategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "",
                Marka = rdr["marka"]?.ToString()?.Trim() ?? ""
            };
        }
        #endregion
    }
}
