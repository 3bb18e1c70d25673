/*
 * Works out which supplier products are missing from a marketplace store, reads Trendyol's
 * unapproved product codes page by page, and merges bulk-submission row statuses into one result
 * per product. Store supplier choices and Trendyol submission history come from local SQLite
 * files, and the product-level matching rules come from one of them. The Trendyol and Hb
 * missing-product calculations share one shape: group rows by supplier and product code, skip any
 * group with a code already present in the store, then total stock and take the lowest positive
 * price. Codes from TyOnaysizBarkodlariOkuAsync can be added to the present set, and
 * TyGonderimGecmisiOku returns lists that TopluSonucBirlestir folds into a status and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // Mağaza için seçilmiş tedarikçileri, büyük/küçük harf ayrımı yapmadan tekilleştirerek okur.
        public static List<string> MagazaTedarikcileriniOku(string platform, string magazaForDb)
        {
            // SQL DISTINCT compares case-sensitively while ORDER BY uses NOCASE, so "Abc" and
            // "ABC" can both arrive; the Contains check keeps only the first one in sorted order.
            var l = new List<string>();
            using (var baglanti = new SQLiteConnection(HbOpencartBaglanti))
            {
                baglanti.Open();
                using (var komut = new SQLiteCommand("SELECT DISTINCT TRIM(tedarikci) AS t FROM magaza_tedarikci_secimi WHERE platform=@p AND magaza=@m ORDER BY t COLLATE NOCASE;", baglanti))
                {
                    komut.Parameters.AddWithValue("@p", platform);
                    komut.Parameters.AddWithValue("@m", magazaForDb);
                    using (var r = komut.ExecuteReader())
                        while (r.Read())
                        {
                            var t = r["t"]?.ToString();
                            if (string.IsNullOrWhiteSpace(t)) continue;
                            if (l.Contains(t, StringComparer.OrdinalIgnoreCase)) continue;
                            l.Add(t);
                        }
                }
            }
            return l;
        }

        // Sebep metninden " — " ile başlayan ek atılır; sondaki nokta ve boşluklar tek noktaya indirilir.
        private static string TopluSebepSadelestir(string sebep)
        {
            // Blank input gives "" with no period. For example, "Stok yok — kaynak kapalı.."
            // becomes "Stok yok." and "Fiyat 0 . " becomes "Fiyat 0."; input made only of dots
            // gives ".".
            if (string.IsNullOrWhiteSpace(sebep)) return "";
            var s = sebep.Trim();
            int tire = s.IndexOf(" — ", StringComparison.Ordinal);
            if (tire > 0) s = s.Substring(0, tire);
            s = s.TrimEnd('.', ' ');
            return s + ".";
        }

        /// Trendyol hedeflerinden eksik ürünü hesaplar. Bir stok kodu birden çok
        /// satırla görünse bile tek ürün sayılır; barkodlarından herhangi biri mağazada
        /// varsa gösterilmez.
        private static List<EksikUrun> TyEksikUrunleriHesapla(TyHedefHaritasi hedefler, HashSet<string> mevcut)
        {
            var eksik = new List<EksikUrun>();
            foreach (var grup in hedefler.Tumu
                .Where(h => !string.IsNullOrWhiteSpace(h.Barkod))
                .GroupBy(h => h.Tedarikci + "\u0001" + h.UrunKodu, StringComparer.OrdinalIgnoreCase))
            {
                var h1 = grup.ToList();
                // One trimmed barcode found in mevcut hides the whole product; whether that lookup
                // ignores case depends on the comparer mevcut was built with.
                if (h1.Any(h => mevcut.Contains(h.Barkod.Trim()))) continue;
                var ilk = h1[0];
                // Negative targets count as zero, so targets 3, -2 and 0 give a stock of 3.
                int stok = h1.Sum(h => Math.Max(0, h.HedefStok));
                // Only positive prices count; Fiyat is their minimum, or null when there are none.
                var fiyatlar = h1.Where(h => h.HedefFiyat.HasValue && h.HedefFiyat.Value > 0)
                    .Select(h => h.HedefFiyat.Value).ToList();
                string not = "";
                if (stok == 0)
                {
                    // Takes the first non-blank zeroing reason in row order and ignores any later
                    // ones.
                    string nedenler = h1.Select(h => h.SifirlamaSebebi)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                    not = "Gönderilemez: " + (string.IsNullOrWhiteSpace(nedenler) ? "stok yok." : TopluSebepSadelestir(nedenler));
                }
                eksik.Add(new EksikUrun
                {
                    Tedarikci = ilk.Tedarikci,
                    UrunKodu = ilk.UrunKodu,
                    Ad = ilk.Ad,
                    VaryantSayisi = h1.Count(h => h.Varyant),
                    Stok = stok,
                    Fiyat = fiyatlar.Count > 0 ? fiyatlar.Min() : (decimal?)null,
                    Not = not,
                    Kodlar = h1.Select(h => h.Barkod.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                });
            }
            // Ordered by supplier, then product code, both without regard to case.
            return eksik.OrderBy(e => e.Tedarikci, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.UrunKodu, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Same grouping, skip and total rules as the Trendyol version, keyed on Sku. A null tumu
        /// returns an empty list, but mevcut must be non-null once any row has an Sku.
        /// </summary>
        public static List<EksikUrun> HbEksikUrunleriHesapla(List<HbBizimUrun> tumu, ICollection<string> mevcut)
        {
            var eksik = new List<EksikUrun>();
            if (tumu == null) return eksik;
            foreach (var grup in tumu
                .Where(b => !string.IsNullOrWhiteSpace(b.Sku))
                .GroupBy(b => b.Tedarikci + "\u0001" + b.UrunKodu, StringComparer.OrdinalIgnoreCase))
            {
                var satirlar = grup.ToList();
                if (satirlar.Any(b => mevcut.Contains(b.Sku.Trim()))) continue;
                var ilk = satirlar[0];
                int stok = satirlar.Sum(b => Math.Max(0, b.HedefStok));
                var fiyatlar = satirlar.Where(b => b.HedefFiyat.HasValue && b.HedefFiyat.Value > 0)
                    .Select(b => b.HedefFiyat.Value).ToList();
                string not = "";
                // The note does not use stored reasons here; it is picked only from whether any
                // positive price exists.
                if (stok == 0)
                {
                    // Hiç geçerli fiyat yoksa fiyat sorunu, varsa stok sorunu gösterilir.
                    not = fiyatlar.Count == 0
                        ? "Gönderilemez: kâr oranı yok, fiyat 0 ya da kara listede."
                        : "Gönderilemez: stok yok ya da kritik stok altında.";
                }
                eksik.Add(new EksikUrun
                {
                    Tedarikci = ilk.Tedarikci,
                    UrunKodu = ilk.UrunKodu,
                    Ad = ilk.Ad,
                    VaryantSayisi = satirlar.Count(b => b.Varyant),
                    Stok = stok,
                    Fiyat = fiyatlar.Count > 0 ? fiyatlar.Min() : (decimal?)null,
                    Not = not,
                    Kodlar = satirlar.Select(b => b.Sku.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                });
            }
            return eksik.OrderBy(e => e.Tedarikci, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.UrunKodu, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Satıcı-alanındaki onay bekleyen / reddedilen ürünlerin TÜM barcode + stockCode'lerini okur.
        // Endpoint GET /integration/product/sellers/{sellerId}/products/unapproved.
        // Yanıt: { "content" (ya da "items"): [ { barcode, stockCode, variants: [ {barcode, stockCode} ] } ] }
        // Sayfa sayfa 1000'er kayıt okunur; 10000 kayda varınca nextPageToken ile devam edilir. Hata olursa null döner.
        private async Task<HashSet<string>> TyOnaysizBarkodlariOkuAsync(HttpClient http, string sellerId, string etiket, CancellationToken ct)
        {
            // Codes are gathered case-insensitively. A null return means the read failed, which is
            // different from an empty set meaning nothing is unapproved.
            var kume = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // sellerId is trimmed and escaped into the path, so a null sellerId throws here.
            var kok = "https://apigw.trendyol.com/integration/product/sellers/" + Uri.EscapeDataString(sellerId.Trim()) + "/products/unapproved";
            int sayfa = 0;
            string token = null;
            bool tokenKipi = false;
            var gorulenToken = new HashSet<string>(StringComparer.Ordinal);
            // Capped at 5000 rounds; if the cap is reached, the codes collected so far are
            // returned.
            for (int tur = 0; tur < 5000; tur++)
            {
                ct.ThrowIfCancellationRequested();
                // Page mode sends page=N, token mode sends the continuation token, and both ask
                // for 1000 records.
                string adres = kok + "?size=1000"
                    + (tokenKipi ? "&nextPageToken=" + Uri.EscapeDataString(token) : "&page=" + sayfa);
                var tk = await TyKapiliGetAsync(http, sellerId, adres, etiket, ct).ConfigureAwait(false);
                // Any failed request or unparsable body throws away everything collected so far
                // and returns null.
                if (tk.Govde == null)
                {
                    TyLog(etiket + " Onay bekleyen / reddedilen ürünler okunamadı (" + (tk.Hata ?? "HTTP " + tk.Kod) + ").");
                    return null;
                }
                JObject govde;
                try { govde = TyJsonOku(tk.Govde); }
                catch
                {
                    TyLog(etiket + " Onay bekleyen / reddedilen ürün listesi çözülemedi.");
                    return null;
                }
                // The list is read from "content" and falls back to "items"; a missing or empty
                // list ends paging normally.
                var kayitlar = (govde["content"] as JArray) ?? (govde["items"] as JArray);
                if (kayitlar == null || kayitlar.Count == 0) break;
                foreach (var k in kayitlar)
                {
                    // Each record adds its own barcode and stockCode, and so does each of its
                    // variants.
                    TyOnaysizKoduEkle(k, kume);
                    var varyantlar = k["variants"] as JArray;
                    if (varyantlar != null)
                        foreach (var v in varyantlar) TyOnaysizKoduEkle(v, kume);
                }
                int? toplamSayfa = TyTamsayi(govde["totalPages"]);
                string enSon = govde["nextPageToken"]?.Type == JTokenType.String ? (string)govde["nextPageToken"] : null;
                if (tokenKipi)
                {
                    // Token mode stops when no token comes back or when a token repeats, which
                    // stops the loop from cycling.
                    if (string.IsNullOrEmpty(enSon) || !gorulenToken.Add(enSon)) break;
                    token = enSon;
                }
                else if (toplamSayfa.HasValue ? sayfa + 1 < toplamSayfa.Value : kayitlar.Count >= 1000)
                {
                    // Numbered pages stop before record 10000. With sayfa=9, (9+1)*1000 = 10000
                    // meets the limit, so page 10 is never requested; the token from page 9's
                    // response is used instead.
                    if ((sayfa + 1) * 1000L >= 10000L)
                    {
                        if (string.IsNullOrEmpty(enSon))
                        {
                            TyLog(etiket + " Onay bekleyen / reddedilen ürünlerin tamamı okunamadı (devam anahtarı gelmedi).");
                            return null;
                        }
                        // After the switch, sayfa no longer changes and only the token moves
                        // paging forward.
                        tokenKipi = true;
                        token = enSon;
                        gorulenToken.Add(enSon);
                    }
                    else sayfa++;
                }
                else break;
            }
            return kume;
        }

        private static void TyOnaysizKoduEkle(JToken t, HashSet<string> kume)
        {
            // Null and non-object tokens, such as strings inside a variants array, add nothing.
            if (t == null || t.Type != JTokenType.Object) return;
            string bc = t["barcode"]?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(bc)) kume.Add(bc);
            string sc = t["stockCode"]?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(sc)) kume.Add(sc);
        }

        // Toplu işlem satır durumları: başarılı sayılanlar ve henüz sonuçlanmamış (boş durum dahil) olanlar.
        private static bool TopluBasariliMi(string d)
        {
            // Matching is upper-case and partly by substring, so any status containing SUCCESS
            // counts. TopluSonucBirlestir checks pending first, so a blank status is pending and
            // never reaches this check.
            if (string.IsNullOrWhiteSpace(d)) return false;
            string t = d.ToUpperInvariant();
            return t.Contains("SUCCESS") || t == "DONE" || t == "COMPLETED" || t == "CREATED"
                || t == "MATCHED" || t == "PRE_MATCHED" || t == "MATCHED_WITH_STAGED" || t == "WAITING";
        }

        private static bool TopluBekliyorMu(string d)
        {
            // Blank or missing status means no result yet. Substring checks make any status
            // containing these words count as pending.
            if (string.IsNullOrWhiteSpace(d)) return true;
            string t = d.ToUpperInvariant();
            return t.Contains("IN_PROGRESS") || t.Contains("PROCESS") || t.Contains("QUEUE")
                || t.Contains("PENDING") || t == "BEKLENIYOR";
        }

        // Bir ürünün satır sonuçlarını tek gönderim sonucunda birleştirir.
        private static TopluGonderimSonucu TopluSonucBirlestir(string urunKodu, List<TopluKalem> kalemler)
        {
            var sonuc = new TopluGonderimSonucu { UrunKodu = urunKodu };
            int basarili = 0, basarisiz = 0, bekleyen = 0;
            var sebepler = new List<string>();
            var sorunlar = new List<string>();
            foreach (var k in kalemler)
            {
                string sebep = (k.Sebep ?? "").Trim();
                // Each row counts once: the pending check is first, then success, and anything
                // else is a failure.
                if (TopluBekliyorMu(k.Durum)) bekleyen++;
                else if (TopluBasariliMi(k.Durum))
                {
                    basarili++;
                    if (sebep.Length > 0 && !sebepler.Contains(sebep)) sebepler.Add(sebep);
                }
                else
                {
                    basarisiz++;
                    // The barcode prefix is added only when there are several rows. When no reason
                    // is given, the raw status stands in for it.
                    string parca = (kalemler.Count > 1 ? k.Kod + ": " : "") + (sebep.Length > 0 ? sebep : k.Durum);
                    if (!sorunlar.Contains(parca)) sorunlar.Add(parca);
                }
            }
            // Empty kalemler leaves all counters at zero and comes out as a success. Example: 2
            // succeeded and 1 failed gives TopluDurumKismen with "2 satır oluştu, 1 satır kabul
            // edilmedi: …"; only pending rows give TopluDurumBekliyor.
            if (basarisiz == 0 && bekleyen == 0)
            {
                sonuc.Basarili = true;
                sonuc.Durum = sebepler.Count > 0 ? TopluDurumUyari : TopluDurumGonderildi;
                // At most 3 distinct warnings are shown here, and at most 4 problems in the
                // branches below.
                sonuc.Mesaj = sebepler.Count > 0 ? "Ürün oluştu. Pazaryeri uyarısı: " + string.Join(" | ", sebepler.Take(3)) : "";
            }
            else if (basarisiz == 0)
            {
                sonuc.Bekliyor = true;
                sonuc.Durum = TopluDurumBekliyor;
                sonuc.Mesaj = bekleyen + " satırın sonucu henüz gelmedi.";
            }
            else if (basarili > 0 || bekleyen > 0)
            {
                sonuc.Durum = TopluDurumKismen;
                sonuc.Mesaj = basarili + " satır oluştu, " + basarisiz + " satır kabul edilmedi"
                    + (bekleyen > 0 ? ", " + bekleyen + " satır bekleniyor" : "") + ": " + string.Join(" | ", sorunlar.Take(4));
            }
            else
            {
                sonuc.Durum = TopluDurumReddedildi;
                sonuc.Mesaj = string.Join(" | ", sorunlar.Take(4));
            }
            return sonuc;
        }

        private static TopluGonderimSonucu TopluGonderilmedi(string urunKodu, IEnumerable<string> sebepler, string varsayilan = null)
        {
            // A null list is treated as empty; blank entries are dropped and duplicates are
            // removed case-sensitively. With nothing left, Mesaj becomes varsayilan, which may be
            // null.
            var sebep = (sebepler ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(4).ToList();
            return new TopluGonderimSonucu
            {
                UrunKodu = urunKodu,
                Durum = TopluDurumGonderilmedi,
                Mesaj = sebep.Count > 0 ? string.Join(" | ", sebep) : varsayilan
            };
        }

        // Tedarikçinin verilen kodlarından ürün bazlı eşleştirmede aktif kuralı olanları döndürür.
        // Sorgu, parametre sayısı sınırlı kalsın diye TopluKodParcasi'lik parçalarla yapılır.
        private static HashSet<string> TyAktifUrunBazliKodlar(string tedarikci, IEnumerable<string> kodlar)
        {
            // A missing database file returns an empty set without opening a connection.
            var aktif = new HashSet<string>(StringComparer.Ordinal);
            string yol = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
            if (!File.Exists(yol)) return aktif;
            // Codes are de-duplicated case-sensitively; a null kodlar throws. An empty list runs
            // no query, which also avoids an empty IN ().
            var liste = kodlar.Distinct(StringComparer.Ordinal).ToList();
            using (var baglanti = new SQLiteConnection("Data Source=" + yol + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                baglanti.Open();
                // One query per chunk. For example, a chunk size of N with 2N+1 codes gives three
                // queries, and the last one has a single code.
                for (int i = 0; i < liste.Count; i += TopluKodParcasi)
                {
                    var parca = liste.Skip(i).Take(TopluKodParcasi).ToList();
                    using (var komut = new SQLiteCommand(
                        "SELECT DISTINCT urun_kodu FROM trendyol_urun_eslestirme WHERE tedarikci=@t AND aktif=1 AND urun_kodu IN ("
                        + string.Join(",", parca.Select((k, j) => "@k" + j)) + ");", baglanti))
                    {
                        komut.Parameters.AddWithValue("@t", tedarikci);
                        for (int j = 0; j < parca.Count; j++) komut.Parameters.AddWithValue("@k" + j, parca[j]);
                        using (var r = komut.ExecuteReader())
                            while (r.Read())
                            {
                                var k = r["urun_kodu"]?.ToString();
                                if (!string.IsNullOrEmpty(k)) aktif.Add(k);
                            }
                    }
                }
            }
            return aktif;
        }

        /// <summary>
        /// Returns the highest history id, or 0 when the file is missing or any error occurs, such
        /// as a missing table. A value read before a submission can be passed to
        /// TyGonderimGecmisiOku to get only rows written after it.
        /// </summary>
        private static long TyGonderimGecmisiSonId()
        {
            string yol = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
            if (!File.Exists(yol)) return 0;
            try
            {
                using (var baglanti = new SQLiteConnection("Data Source=" + yol + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                {
                    baglanti.Open();
                    using (var komut = new SQLiteCommand("SELECT IFNULL(MAX(id),0) FROM trendyol_magaza_gonderim_gecmisi;", baglanti))
                        return Convert.ToInt64(komut.ExecuteScalar());
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Unlike TyGonderimGecmisiSonId, this has no error handling, so database errors reach the
        /// caller.
        /// </summary>
        private static Dictionary<string, List<TopluKalem>> TyGonderimGecmisiOku(long sonrakiId, string magazaId, string tedarikci)
        {
            var sonuc = new Dictionary<string, List<TopluKalem>>(StringComparer.Ordinal);
            string yol = Path.Combine(Application.StartupPath, "trendyol_urun_bazli_eslestirme.sqlite");
            if (!File.Exists(yol)) return sonuc;
            using (var baglanti = new SQLiteConnection("Data Source=" + yol + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                baglanti.Open();
                using (var komut = new SQLiteCommand(@"
SELECT urun_kodu, barkod, status, failure_reasons FROM trendyol_magaza_gonderim_gecmisi
WHERE id > @id AND magaza_id=@m AND tedarikci=@t ORDER BY id;", baglanti))
                {
                    komut.Parameters.AddWithValue("@id", sonrakiId);
                    komut.Parameters.AddWithValue("@m", magazaId);
                    komut.Parameters.AddWithValue("@t", tedarikci);
                    using (var r = komut.ExecuteReader())
                        while (r.Read())
                        {
                            string kod = r["urun_kodu"]?.ToString() ?? "";
                            // Rows are grouped by product code, and a null code is grouped under
                            // "".
                            if (!sonuc.TryGetValue(kod, out var k)) sonuc[kod] = k = new List<TopluKalem>();
                            string barkod = r["barkod"]?.ToString() ?? "";
                            // Rows come in id order, so a later row for the same barcode replaces
                            // the earlier one. For example, PENDING followed by SUCCESS for
                            // barcode X leaves only SUCCESS.
                            k.RemoveAll(x => string.Equals(x.Kod, barkod, StringComparison.OrdinalIgnoreCase));
                            k.Add(new TopluKalem
                            {
                                Kod = barkod,
                                Durum = r["status"]?.ToString() ?? "",
                                Sebep = r["failure_reasons"]?.ToString() ?? ""
                            });
                        }
                }
            }
            return sonuc;
        }
    }
}
