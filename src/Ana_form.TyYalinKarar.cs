/*
 * Syncs Trendyol listings for one store against the supplier catalogue in three stages. First, the
 * seller's listings are read page by page over HTTP into the ty_ilan SQLite table, and each
 * barcode is kept once. Second, targets (barcode, stock, prices) are built from each supplier's
 * products and variants and written to the ty_hedef table. Third, one joined query pairs each
 * listing with its candidate targets, and each listing gets its own decision. Runs for the same
 * store are serialized by a per-store semaphore held around the whole comparison.
 */
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.Common;
using System.ServiceModel;
using System.Xml.Linq;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Reads column i as a nullable int. DB NULL gives null; any other value goes through
        /// Convert.ToInt32 with invariant culture, so a stored text "12" also yields 12.
        /// </summary>
        private static int? TyYalinTamsayiOku(SQLiteDataReader r, int i)
        {
            return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps eight consecutive columns from offset b in a fixed order: barcode, content id, main
        /// id, stock code, sale price, list price, stock, status. Both SELECTs that use it must
        /// keep this column order. TyIlanlariOku passes 0, and TyKararVerYalin passes 1 because its
        /// column 0 is the listing sequence.
        /// </summary>
        private static TrendyolEsitlemeDb.EnvanterSatiri TyIlanSatiriOku(SQLiteDataReader r, int b)
        {
            return new TrendyolEsitlemeDb.EnvanterSatiri
            {
                Barkod = TyYalinMetin(r, b),
                ContentId = TyYalinMetin(r, b + 1),
                ProductMainId = TyYalinMetin(r, b + 2),
                StockCode = TyYalinMetin(r, b + 3),
                SatisFiyati = TyYalinOndalikOku(r, b + 4),
                ListeFiyati = TyYalinOndalikOku(r, b + 5),
                Stok = TyYalinTamsayiOku(r, b + 6),
                TyDurum = TyYalinMetin(r, b + 7)
            };
        }

        /// <summary>
        /// Iterator: the connection opens only when enumeration starts and is disposed when
        /// enumeration finishes or the enumerator is disposed. Rows come back in their stored
        /// sequence (sira), which is the order they were written.
        /// </summary>
        private static IEnumerable<TrendyolEsitlemeDb.EnvanterSatiri> TyIlanlariOku(string magaza)
        {
            using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    @"
SELECT barkod, content_id, product_main_id, stock_code, satis, liste, stok, ty_durum
FROM ty_ilan WHERE magaza = @m ORDER BY sira;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            yield return TyIlanSatiriOku(rdr, 0);
                }
            }
        }

        /// <summary>
        /// Trendyol ilan listesini akış olarak okur. İlk 100 sayfa sayfa numarasıyla istenir;
        /// sonrası için devam anahtarına (nextPageToken) geçilir. Okunan barkodlar ilan
        /// tablosuna yazılır.
        /// </summary>
        private async Task<TyAkisOkumasi> TyEnvanterAkisOkuAsync(HttpClient http, string sellerId, string magaza,
            string etiket, CancellationToken ct)
        {
            // The writer collects content keys, barcodes and seen tokens across all pages. It must
            // stay open for the whole loop and is disposed only after the row count is copied into
            // the result.
            var sonuc = new TyAkisOkumasi();
            using (var yazici = new TyIlanYazici(magaza))
            {
                // The seller id is trimmed and URL-escaped before it is put into the endpoint
                // format.
                string kok = string.Format(TyEnvanterUcu, Uri.EscapeDataString(sellerId.Trim()));
                int sayfa = 0;
                // Counts loop turns against TySayfaSiniri. It is reset once when the sorted first
                // request is retried, so the retry is again turn 1.
                int tur = 0;
                // With size=100, the 100 numbered pages cover 10,000 items. Past that, only the
                // continuation token can go further.
                int sayfaSiniri = 100;
                string token = null;
                // Adds orderByDirection=asc to every request until the first request is rejected
                // with 400. After that, sorting stays off for the rest of the read.
                bool siraliOku = true;
                // Maps page number to a response fetched ahead of time. It stays null until page 0
                // has been read and shows more than one page.
                Dictionary<int, TyGetCevabi> onYuklenen = null;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // A hard cap on requests, so a server that never ends the stream cannot loop
                    // forever. Hitting it marks the read incomplete.
                    if (++tur > TySayfaSiniri) { sonuc.Eksik = true; sonuc.Hata = "sayfa sınırı aşıldı"; break; }
                    // Switches to token mode once sayfa reaches 100. The token used then is the
                    // one saved from page 99's response.
                    bool tokenKipi = sayfa >= sayfaSiniri;
                    if (tokenKipi && string.IsNullOrEmpty(token))
                    {
                        sonuc.Eksik = true;
                        sonuc.Hata = "10.000 üstü için devam anahtarı (nextPageToken) gelmedi";
                        break;
                    }
                    // Builds the request URL. For example, sorted page 3 gives
                    // kok?size=100&orderByDirection=asc&page=3, and token mode gives
                    // kok?size=100&nextPageToken=<escaped token>.
                    string b = kok + "?size=" + 100
                        + (siraliOku ? "&orderByDirection=asc" : "")
                        + (tokenKipi ? "&nextPageToken=" + Uri.EscapeDataString(token)
                                     : "&page=" + sayfa);
                    // Bu sayfa önyüklemede alınmışsa aynı istek tekrar atılmaz.
                    TyGetCevabi c = null;
                    // A preloaded response is used only in page mode and only if it exists with a
                    // body. A missing or bodiless entry is fetched again, and token mode always
                    // fetches live.
                    if (tokenKipi || onYuklenen == null || !onYuklenen.TryGetValue(sayfa, out c) || c == null || c.Govde == null)
                        c = await TyKapiliGetAsync(http, sellerId, b, etiket, ct).ConfigureAwait(false);
                    // İlk istek 400 dönerse sıralama olmadan baştan okunur.
                    if (c.Kod == 400 && siraliOku && tur == 1)
                    {
                        // This can happen only once, because siraliOku becomes false. At this
                        // point sayfa is still 0 and no pages have been preloaded, so the read
                        // simply restarts unsorted.
                        siraliOku = false;
                        tur = 0;
                        continue;
                    }
                    // Credential errors stop the read and are flagged separately, so callers can
                    // tell them from ordinary incomplete reads.
                    if (c.Kod == 401 || c.Kod == 403)
                    {
                        sonuc.YetkiHatasi = true;
                        sonuc.Eksik = true;
                        sonuc.Hata = "HTTP " + c.Kod;
                        break;
                    }
                    // Bağlantı/zaman aşımı/bozuk yanıt — akışı yarım bırakmamak için dur
                    if (c.Govde == null)
                    {
                        // A missing body covers network, timeout and unreadable responses. The
                        // read stops rather than skipping the page and leaving a gap.
                        sonuc.Eksik = true;
                        sonuc.Hata = c.Hata ?? ("HTTP " + c.Kod);
                        break;
                    }
                    JObject jo;
                    // An unparsable body stops the read, and the error keeps the first 200
                    // characters of the body.
                    try { jo = TyJsonOku(c.Govde); }
                    catch { sonuc.Eksik = true; sonuc.Hata = "yanıt okunamadı: " + TyKisalt(c.Govde, 200); break; }
                    // Both totals may be absent. ToplamIcerik is overwritten on every page that
                    // reports totalElements.
                    int? toplam = TyTamsayi(jo["totalElements"]);
                    int? toplamSayfa = TyTamsayi(jo["totalPages"]);
                    if (toplam.HasValue) sonuc.ToplamIcerik = toplam.Value;
                    // The token is used only when the JSON value is a string. Any other type, or a
                    // missing value, counts as no token.
                    string yeniToken = jo["nextPageToken"]?.Type == JTokenType.String
                        ? (string)jo["nextPageToken"] : null;
                    var content = jo["content"] as JArray;
                    // A missing or empty content array ends the loop without marking the read
                    // incomplete here. The final total check below may still mark it.
                    if (content == null || content.Count == 0) break;
                    int satirli = 0;
                    // Each page's additions are bracketed by SayfaBasla and SayfaBitir.
                    yazici.SayfaBasla();
                    foreach (var ic in content)
                    {
                        string contentId = ic["contentId"]?.ToString();
                        string mainId = ic["productMainId"]?.ToString();
                        var variants = ic["variants"] as JArray;
                        // The content key is contentId, or else mainId and the first variant's
                        // barcode. For example, no contentId, main id M1 and first barcode B1 give
                        // "M1|B1". satirli grows only when IcerikEkle accepts the key.
                        string anahtar = !string.IsNullOrEmpty(contentId)
                            ? contentId
                            : (mainId + "|" + (variants != null && variants.Count > 0
                                ? variants[0]["barcode"]?.ToString() : ""));
                        if (yazici.IcerikEkle(anahtar)) satirli++;
                        // Content without a variants array still counts as content but adds no
                        // rows.
                        if (variants == null) continue;
                        foreach (var v in variants)
                        {
                            // Barcodes are trimmed. Empty ones, and ones already written on this
                            // or an earlier page, are skipped, so the first occurrence wins.
                            string barkod = v["barcode"]?.ToString()?.Trim();
                            if (string.IsNullOrEmpty(barkod) || yazici.BarkodVar(barkod)) continue;
                            // TyDurum is left unset here. TyIlanDurumlariniIsle fills it in later
                            // by key.
                            yazici.SatirEkle(new TrendyolEsitlemeDb.EnvanterSatiri
                            {
                                Barkod = barkod,
                                ContentId = contentId,
                                ProductMainId = mainId,
                                StockCode = v["stockCode"]?.ToString(),
                                SatisFiyati = TyOndalik(v["salePrice"]),
                                ListeFiyati = TyOndalik(v["listPrice"]),
                                Stok = TyTamsayi(v["quantity"])
                            });
                        }
                    }
                    yazici.SayfaBitir();
                    // The writer's running content count is the figure compared with
                    // totalElements.
                    sonuc.OkunanIcerik = yazici.IcerikSayisi;
                    // Example: totalElements 500 and 500 already read means a page of only known
                    // items ends normally. With 320 read, the same page means pagination is
                    // looping, so the read is marked incomplete.
                    if (satirli == 0)
                    {
                        // Sayfada yeni içerik yok: toplam bilinmiyorsa ya da okunduysa akış biter,
                        // aksi halde sayfalar tekrar ediyor demektir.
                        if (!toplam.HasValue || sonuc.OkunanIcerik >= toplam.Value) break;
                        sonuc.Eksik = true; sonuc.Hata = "sayfalar tekrar etti"; break;
                    }
                    // Uzun okumada günlük bayat kalmasın, belirli aralıkla nabız at.
                    if (tur % 25 == 0)
                        TyLog(etiket + " " + sonuc.OkunanIcerik
                            + (toplam.HasValue ? " / " + toplam.Value : "") + " ürün okundu...");
                    // Saydığımızı okuduk mu?
                    if (toplam.HasValue && sonuc.OkunanIcerik >= toplam.Value) break;
                    // Page mode advances the page number. Token mode follows tokens and refuses
                    // any token already seen.
                    if (!tokenKipi)
                    {
                        // Example: totalPages 3 stops after handling sayfa 2, because 2 + 1 >= 3.
                        if (toplamSayfa.HasValue && sayfa + 1 >= toplamSayfa.Value) break;
                        // İlk sayfadan sonra kalan sayfalar topluca önyüklenir.
                        if (sayfa == 0 && onYuklenen == null
                            && toplamSayfa.HasValue && toplamSayfa.Value > 1)
                        {
                            // Runs once, after page 0. The arguments 1 and Math.Min(totalPages,
                            // 100) − 1 (250 pages give 99, 5 pages give 4) keep the preload inside
                            // the numbered range.
                            onYuklenen = await TyEnvanterSayfalariniOnYukleAsync(
                                http, sellerId, kok, siraliOku, null, 1,
                                Math.Min(toplamSayfa.Value, sayfaSiniri) - 1, etiket, ct).ConfigureAwait(false);
                        }
                        // Drops the page just handled, so the map holds only responses not yet
                        // consumed.
                        if (onYuklenen != null) onYuklenen.Remove(sayfa);
                        sayfa++;
                        // The token is saved on every numbered page, so it is already set when
                        // sayfa reaches 100.
                        token = yeniToken;
                    }
                    else
                    {
                        // TokenEkle rejecting a token means it was seen before. Following it would
                        // repeat pages, so the read ends here, successfully only if the total has
                        // been reached.
                        if (string.IsNullOrEmpty(yeniToken) || !yazici.TokenEkle(yeniToken))
                        {
                            // Devam anahtarı gelmedi ya da daha önce görüldü.
                            if (toplam.HasValue && sonuc.OkunanIcerik >= toplam.Value) break;
                            sonuc.Eksik = true; sonuc.Hata = "devam anahtarı bitti"; break;
                        }
                        token = yeniToken;
                    }
                }
                // Copied while the writer is still open, before disposal ends it.
                sonuc.Satir = yazici.SatirSayisi;
            }
            // Toplamdan az içerik okunduysa okuma eksik sayılır
            if (sonuc.ToplamIcerik > 0 && sonuc.OkunanIcerik < sonuc.ToplamIcerik) sonuc.Eksik = true;
            return sonuc;
        }

        /// <summary>
        /// Writes each key's status onto the store's listing rows in one transaction, reusing one
        /// command and changing only its parameter values. A null or empty map returns before any
        /// connection is opened.
        /// </summary>
        private static void TyIlanDurumlariniIsle(string magaza, Dictionary<string, string> ozel)
        {
            if (ozel == null || ozel.Count == 0) return;
            using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(
                    @"UPDATE ty_ilan SET ty_durum = @d WHERE magaza = @m AND anahtar = @a;", conn, trans))
                {
                    cmd.Parameters.Add("@m", DbType.String).Value = magaza;
                    var pAnahtar = cmd.Parameters.Add("@a", DbType.String);
                    var pDurum = cmd.Parameters.Add("@d", DbType.String);
                    foreach (var e in ozel)
                    {
                        // Keys go through TyAnahtar so they match the stored anahtar column. A
                        // null status is written as SQL NULL.
                        pAnahtar.Value = TyAnahtar(e.Key);
                        pDurum.Value = (object)e.Value ?? DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                    // Nothing is committed until every update has run. An exception before this
                    // line leaves the transaction uncommitted when it is disposed.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Mağazanın geçici hedef tablosunda birden fazla hedefe sahip anahtarların sayısını döner.
        /// </summary>
        private static int TyCiftKaynakSayisi(string magaza)
        {
            // Example: keys with 3, 1 and 2 target rows give 2. Only rows for the given store are
            // grouped.
            using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    @"
SELECT COUNT(*) FROM (SELECT anahtar FROM ty_hedef WHERE magaza = @m GROUP BY anahtar HAVING COUNT(*) > 1);", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Mağazaya atanmış Trendyol tedarikçilerinin ürünlerinden hedefleri üretip geçici
        /// hedef tablosuna (ty_hedef) yazar.
        /// </summary>
        private async Task<TyYalinHedefOzeti> TyMagazaHedefleriYazAsync(string magazaAdi, string sellerId, string etiket, CancellationToken ct)
        {
            // The store name is formatted once and used both for the supplier lookup and as the
            // target table's store. Targets from all suppliers are buffered in db and written
            // together after the loop.
            string magazaForDb = FormatMagazaForDb(magazaAdi, sellerId);
            var sonuc = new TyYalinHedefOzeti();
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            using (var db = new TyGeciciHedefDb(magazaForDb))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                var tedarikciler = new List<string>();
                using (var cmd = new SQLiteCommand(
                    "SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi WHERE platform='Trendyol' AND magaza=@m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string t = rdr["tedarikci"]?.ToString();
                            if (!string.IsNullOrEmpty(t)) tedarikciler.Add(t);
                        }
                }
                // Returning here skips HedefleriYaz, so no targets are written for a store without
                // suppliers.
                if (tedarikciler.Count == 0)
                {
                    TyLog(etiket + " Bu mağazaya atanmış Trendyol tedarikçisi yok.");
                    return sonuc;
                }
                foreach (var tedarikci in tedarikciler)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each supplier's target count is logged in the summary and added to the grand
                    // total.
                    int u = await TyTedarikciHedefleriAkisAsync(conn, magazaForDb, tedarikci, etiket, ct, db).ConfigureAwait(false);
                    sonuc.Tedarikciler.Add(new KeyValuePair<string, int>(tedarikci, u));
                    sonuc.HedefSayisi += u;
                }
                // Called only after every supplier has been processed.
                db.HedefleriYaz();
            }
            // Runs after the using block, so the targets are already written and db is disposed.
            // The count then reads ty_hedef through the comparison connection.
            int coklu = TyCiftKaynakSayisi(magazaForDb);
            if (coklu > 0)
                TyLog(etiket + " " + coklu
                    + " barkod birden fazla üründen/tedarikçiden üretiliyor; her biri için Trendyol ilanının ait olduğu ana ürün esas alınacak (bulunamazsa stok sıfırlanır).");
            return sonuc;
        }

        /// <summary>
        /// Tedarikçinin ürünlerinden (varsa varyantlarından) hedef barkod, stok ve fiyatları
        /// üretip geçici hedef tablosuna ekler; üretilen hedef sayısını döner.
        /// </summary>
        private async Task<int> TyTedarikciHedefleriAkisAsync(SQLiteConnection conn, string magazaForDb,
            string tedarikci, string etiket, CancellationToken ct, TyGeciciHedefDb db)
        {
            // Code-change settings, critical stock and blacklist are loaded once per supplier and
            // shared by every product below.
            var kodAyar = await GetKodDegistirAyarAsync(conn, magazaForDb, tedarikci).ConfigureAwait(false);
            int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendyol", magazaForDb, tedarikci).ConfigureAwait(false);
            var karaListe = TyKaraListeOku(magazaForDb, tedarikci);
            bool rastgele = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
            bool onKodVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
            bool arkaKodVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
            // Variant barcodes are rewritten only when VaryantBarkodDegistir equals "evet",
            // ignoring case. A null setting counts as no.
            bool varyantDegistir = kodAyar != null
                && (kodAyar.VaryantBarkodDegistir ?? "").ToLowerInvariant() == "evet";
            // Stored replacement codes are loaded only when a random barcode type is set. Variants
            // are always loaded, and their count decides whether per-product variant lookups
            // happen at all.
            if (rastgele) db.YeniKodlariYukle(conn, magazaForDb, tedarikci);
            int varyantSayisi = db.VaryantlariYukle(conn, tedarikci);
            var fiyatOnbellek = new Dictionary<string, decimal?>(StringComparer.Ordinal);
            // Kâr oranı zinciri (kategori → marka → aralıklı → sabit); sonuç bu tedarikçi boyunca önbellekte tutulur.
            async Task<decimal?> TyKategoriFiyatiAsync(Dictionary<string, decimal?> onbellek, string kategori, string marka, decimal ham)
            {
                // Example key: "A|B|120.5". Invariant culture keeps the decimal point stable. Null
                // results are cached too, so a chain that finds no price is not queried again for
                // the same key.
                string anahtar = kategori + "|" + marka + "|" + ham.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (onbellek.TryGetValue(anahtar, out decimal? f)) return f;
                // The first non-null adjusted price wins: category rule, then brand rule, then the
                // ranged rule, then the fixed rule.
                f = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategori, ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", marka, ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", ham).ConfigureAwait(false);
                onbellek[anahtar] = f;
                return f;
            }
            // Kod değiştirme ayarı: rastgele kod varsa kayıtlı yeni kod, yoksa ön/arka ek; varyant
            // barkodu yalnız "evet" ayarında değişir.
            string TyTekBarkod(string kod, bool varyant)
            {
                // Example: OnKod "X", ArkaKod "Y" and code " 123 " give "X123Y". When rastgele is
                // set, a stored replacement code takes precedence, and the trimmed code is
                // returned if none exists. Empty codes, and variants without "evet", are returned
                // trimmed and unchanged.
                kod = (kod ?? "").Trim();
                if (kod.Length == 0 || (varyant && !varyantDegistir)) return kod;
                if (rastgele) { string y = db.YeniKod(kod); return string.IsNullOrWhiteSpace(y) ? kod : y.Trim(); }
                return (onKodVar ? kodAyar.OnKod : "") + kod + (arkaKodVar ? kodAyar.ArkaKod : "");
            }
            int uretilen = 0;
            int urunSayisi = 0;
            int gecerliFiyatli = 0;
            // A second connection reads the products, so conn stays free for the price and variant
            // queries made while this reader is open.
            using (var urunConn = new SQLiteConnection(HbOpencartBaglanti))
            {
                await urunConn.OpenAsync(ct).ConfigureAwait(false);
                using (var cmd = new SQLiteCommand(
                    @"
SELECT urun_kodu, stok, fiyat, piyasa_fiyati, kategori_yolu, marka, urun_adi
FROM urun_tablosu WHERE kaynak_adi = @t ORDER BY rowid;", urunConn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            ct.ThrowIfCancellationRequested();
                            var v = new object[]
                            {
                                rdr["urun_kodu"], rdr["stok"], rdr["fiyat"], rdr["piyasa_fiyati"],
                                rdr["kategori_yolu"], rdr["marka"], rdr["urun_adi"]
                            };
                            string urunKodu = TyMetin(v[0]);
                            // Rows without a product code are skipped and are not counted as
                            // products.
                            if (string.IsNullOrEmpty(urunKodu)) continue;
                            urunSayisi++;
                            // Stock is clamped to the range 0 to TyAzamiStok. For example, −5
                            // becomes 0.
                            int stok = Math.Min(Math.Max(TyDbTamsayi(v[1]), 0), TyAzamiStok);
                            decimal ham = TyDbOndalik(v[2]);
                            decimal k = TyDbOndalik(v[3]);
                            string kategori = TyMetin(v[4]), marka = TyMetin(v[5]), urunAdi = TyMetin(v[6]);
                            // The list base is the larger of sale and market price. For example,
                            // ham 100 and k 80 give 100.
                            decimal listeHam = k < ham ? ham : k;
                            decimal? en = await TyKategoriFiyatiAsync(fiyatOnbellek, kategori, marka, ham).ConfigureAwait(false);
                            // A zero or negative raw price gives list 0. Otherwise the adjusted
                            // price is used if it is higher. For example, ham 100, k 120 and en
                            // 150 give 150.
                            decimal urunListe = ham <= 0 ? 0m : (en.HasValue && listeHam < en.Value ? en.Value : listeHam);
                            bool urunKara = karaListe.Contains(urunKodu);
                            string anaKod = TyTekBarkod(urunKodu, false);
                            // Variant lookups are made only when the supplier has any variants at
                            // all.
                            var varyantlar = varyantSayisi > 0 ? db.Varyantlar(urunKodu) : null;
                            if (varyantlar != null && varyantlar.Count > 0)
                            {
                                foreach (var vr in varyantlar)
                                {
                                    // Each variant is priced from its own price. Its list price
                                    // starts at the product's list price and is raised to the
                                    // variant's adjusted price if that is higher.
                                    decimal? ven = await TyKategoriFiyatiAsync(fiyatOnbellek, kategori, marka, vr.Fiyat).ConfigureAwait(false);
                                    decimal vListe = urunListe;
                                    if (ven.HasValue && vListe < ven.Value) vListe = ven.Value;
                                    int vStok = Math.Min(Math.Max(vr.Stok, 0), TyAzamiStok);
                                    // Counts targets for which the price chain produced a sale
                                    // price.
                                    if (ven.HasValue) gecerliFiyatli++;
                                    // A variant is blacklisted if either the product code or the
                                    // variant's raw barcode is on the list. The check uses the
                                    // barcode before it is rewritten.
                                    bool vKara = urunKara || karaListe.Contains(vr.Barkod);
                                    var h = TyHedefUret(tedarikci, urunKodu, urunAdi,
                                        TyTekBarkod(vr.Barkod, true), vStok, ven, vListe, vr.Fiyat, vKara, kritikStok);
                                    h.AnaKod = anaKod;
                                    h.Varyant = true;
                                    db.HedefEkle(h);
                                    uretilen++;
                                }
                                // A product with variants produces targets only for its variants,
                                // never for the product itself.
                                continue;
                            }
                            if (en.HasValue) gecerliFiyatli++;
                            // A product without variants uses its rewritten main code as the
                            // barcode and its raw price.
                            var h1 = TyHedefUret(tedarikci, urunKodu, urunAdi, anaKod, stok, en, urunListe, ham, urunKara, kritikStok);
                            h1.AnaKod = anaKod;
                            db.HedefEkle(h1);
                            uretilen++;
                        }
                }
            }
            // One summary line per supplier. Critical stock and blacklist size appear only when
            // non-zero.
            TyLog(etiket + " " + tedarikci + ": " + urunSayisi + " ürün, " + uretilen + " barkod, geçerli fiyatlı "
                + gecerliFiyatli + (kritikStok > 0 ? ", kritik stok " + kritikStok : "")
                + (karaListe.Count > 0 ? ", kara listede " + karaListe.Count : "") + ".");
            return uretilen;
        }

        // ------------------------------------------------------------------ Durum kararı

        private static TyKararSonucu TyKararVerYalin(string magaza, string tek, bool sadeceKontrol,
            long kosuId, string calistirma,
            TrendyolEsitlemeDb.KosuSayaclari say,
            Action<TrendyolEsitlemeDb.SonucSatiri> kayitAlici, CancellationToken ct)
        {
            // The results of every listing decision are gathered into sonuc. harita and adaylar
            // are reused for each listing, and the current listing's row is held in onceki.
            var sonuc = new TyKararSonucu();
            var harita = new TyHedefHaritasi();
            var adaylar = new List<KeyValuePair<long, TyHedef>>();
            TrendyolEsitlemeDb.EnvanterSatiri onceki = null;
            long oncekiSira = 0;
            using (var conn = new SQLiteConnection(TyKarsilastirmaBaglanti))
            {
                conn.Open();
                // İlanlar ve eşleşen hedefler tek sorguda okunur; satırlar ilan sırasına göre
                // gruplanıp her ilan için ayrı karar verilir.
                using (var cmd = new SQLiteCommand(
                    @"
SELECT i.sira, i.barkod, i.content_id, i.product_main_id, i.stock_code, i.satis, i.liste, i.stok, i.ty_durum,
       h.sira, h.barkod, h.tedarikci, h.urun_kodu, h.hedef_stok, h.hedef_fiyat, h.hedef_liste, h.sebep, h.ana_kod, h.varyant
FROM ty_ilan i
LEFT JOIN ty_hedef h ON h.magaza = i.magaza AND h.anahtar = i.anahtar
WHERE i.magaza = @m
ORDER BY i.sira, h.sira;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            // Rows arrive sorted by listing sequence and then target sequence. A
                            // change in sequence marks the end of one listing's group.
                            long sira = Convert.ToInt64(rdr.GetValue(0), CultureInfo.InvariantCulture);
                            if (onceki == null || sira != oncekiSira)
                            {
                                if (onceki != null)
                                {
                                    // Cancellation is checked once per listing group. The previous
                                    // group is decided before the current row starts a new one.
                                    ct.ThrowIfCancellationRequested();
                                    TyKararGrubunuIsle(harita, onceki, adaylar, tek, sadeceKontrol,
                                        kosuId, calistirma, magaza, say, sonuc, kayitAlici);
                                }
                                // The listing's columns start at offset 1 because column 0 holds
                                // its sequence.
                                onceki = TyIlanSatiriOku(rdr, 1);
                                oncekiSira = sira;
                                adaylar.Clear();
                            }
                            // A NULL target sequence means the LEFT JOIN found no target for this
                            // listing. The listing is still decided, just with no candidates.
                            if (!rdr.IsDBNull(9))
                                adaylar.Add(new KeyValuePair<long, TyHedef>(
                                    Convert.ToInt64(rdr.GetValue(9), CultureInfo.InvariantCulture),
                                    new TyHedef
                                    {
                                        Barkod = TyYalinMetin(rdr, 10) ?? "",
                                        Tedarikci = TyYalinMetin(rdr, 11),
                                        UrunKodu = TyYalinMetin(rdr, 12),
                                        HedefStok = Convert.ToInt32(rdr.GetValue(13), CultureInfo.InvariantCulture),
                                        HedefFiyat = TyYalinOndalikOku(rdr, 14),
                                        HedefListe = TyYalinOndalikOku(rdr, 15),
                                        SifirlamaSebebi = TyYalinMetin(rdr, 16),
                                        AnaKod = TyYalinMetin(rdr, 17),
                                        Varyant = Convert.ToInt32(rdr.GetValue(18), CultureInfo.InvariantCulture) != 0
                                    }));
                        }
                }
            }
            // The last group has no following row to trigger it, so it is decided after the reader
            // closes.
            if (onceki != null)
            {
                ct.ThrowIfCancellationRequested();
                TyKararGrubunuIsle(harita, onceki, adaylar, tek, sadeceKontrol, kosuId, calistirma,
                    magaza, say, sonuc, kayitAlici);
            }
            return sonuc;
        }

        /// <summary>
        /// Clears the shared map, then keeps only candidates whose barcode equals the listing's
        /// barcode (ignoring case), ordered by target sequence. Example: candidates (7,"abc"),
        /// (3,"ABC") and (5,"xyz") for listing "ABC" select 3 then 7. Target 3 goes to Harita and
        /// both go to Adaylar.
        /// </summary>
        private static void TyKararGrubunuIsle(TyHedefHaritasi harita, TrendyolEsitlemeDb.EnvanterSatiri ty,
            List<KeyValuePair<long, TyHedef>> adaylar, string tek, bool sadeceKontrol, long kosuId,
            string calistirma, string magaza, TrendyolEsitlemeDb.KosuSayaclari say, TyKararSonucu sonuc,
            Action<TrendyolEsitlemeDb.SonucSatiri> kayitAlici)
        {
            // harita is shared across listings and must be emptied, so an earlier listing's match
            // cannot leak into this decision.
            harita.Harita.Clear();
            harita.Adaylar.Clear();
            if (adaylar.Count > 0)
            {
                var secilen = adaylar
                    .Where(a => string.Equals(a.Value.Barkod, ty.Barkod, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(a => a.Key)
                    .Select(a => a.Value)
                    .ToList();
                if (secilen.Count > 0)
                {
                    harita.Harita[ty.Barkod] = secilen[0];
                    if (secilen.Count > 1) harita.Adaylar[ty.Barkod] = secilen;
                }
            }
            TyKararSatiriIsle(harita, ty, tek, sadeceKontrol, kosuId, calistirma, magaza, say, sonuc, kayitAlici);
        }

        /// <summary>
        /// Bir mağazanın Trendyol karşılaştırmasını çalıştırır; aynı mağaza için eşzamanlı
        /// karşılaştırmalar sıraya alınır.
        /// </summary>
        private async Task<Tuple<int, int>> TyMagazayiEsitleYalinAsync(string calistirma, string magazaAdi,
            string sellerId, string apiKey, string apiSecret, bool sadeceKontrol,
            CancellationToken ct, string tekTedarikci = null)
        {
            // Locks are keyed by the formatted store name, so runs for the same store wait for
            // each other while different stores run in parallel. If WaitAsync is cancelled,
            // nothing is acquired and TyKarsilastirmaBasla is not called.
            string magaza = FormatMagazaForDb(magazaAdi, sellerId);
            var kilit = _tyKarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            await kilit.WaitAsync(ct).ConfigureAwait(false);
            TyKarsilastirmaBasla();
            try
            {
                return await TyMagazayiEsitleYalinIcAsync(calistirma, magaza, magazaAdi, sellerId, apiKey, apiSecret,
                    sadeceKontrol, ct, tekTedarikci).ConfigureAwait(false);
            }
            finally
            {
                // Errors from TyKarsilastirmaBirak are swallowed, so the semaphore below is still
                // released.
                try
                {
                    TyKarsilastirmaBirak(magaza);
                }
                catch
                {
                }
                // Releasing on every exit path keeps the next waiter for this store from blocking
                // forever.
                kilit.Release();
            }
        }
    }
}
