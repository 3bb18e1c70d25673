/*
 * Reads Trendyol's approved-product inventory page by page, and builds from local SQLite product,
 * variant, code-change and blacklist tables the stock and price each barcode should have in a
 * store. TyEnvanterOkuAsync walks the remote pages, switching from page numbers to a continuation
 * token, and collects one row per barcode. TyMagazaHedefHaritasiAsync merges the targets of the
 * suppliers assigned to the store into a barcode map that keeps clashes as candidate lists. Each
 * supplier's targets come from TyTedarikciHedefleriAsync through TyHedefUret, and TyHedefSec then
 * resolves a Trendyol row against that map. TyBekleyenleriOtomatikCozAsync polls pending batch
 * results on a fixed back-off schedule, and TyKimlikleriGetirAsync gathers store credentials.
 */
using FuzzySharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // ========================================================================
        // TRENDYOL ENVANTERİ OKU — onaylı ürünlerin stok/fiyat bilgisi sayfa sayfa okunur.
        // İlk sayfalar "page" ile, sayfa sınırından sonrası "nextPageToken" ile okunur.
        // totalElements geldiyse okunan içerik sayısı ona göre denetlenir; eksik okuma
        // sonuc.Eksik ile bildirilir.
        // ========================================================================
        private async Task<TyEnvanterOkumasi> TyEnvanterOkuAsync(
            HttpClient http, string sellerId, string durum, string etiket, CancellationToken ct)
        {
            // These sets enforce uniqueness across all pages. Barcodes and content keys ignore
            // case, while continuation tokens are compared ordinally.
            var sonuc = new TyEnvanterOkumasi();
            var gorulenBarkod = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gorulenIcerik = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gorulenToken = new HashSet<string>(StringComparer.Ordinal);
            string kok = string.Format(TyEnvanterUcu, Uri.EscapeDataString(sellerId.Trim()));

            int sayfa = 0;              // page modu (gercek "page" değeri)
            int tur = 0;
            // sayfaSiniri is used twice: as the size query value and as the page number at which
            // reading switches to token mode. With 100, pages 0 to 99 go by page number, and the
            // 101st request uses the token kept from page 99.
            int sayfaSiniri = 100;      // sayfa boyutu; bu kadar sayfadan sonra devam anahtarına geçilir
            string token = null;        // devam anahtarı (nextPageToken)
            bool siraliOku = true;      // önce sıralı okuma denenir
            Dictionary<int, TyGetCevabi> onYuklenen = null;   // önceden paralel indirilen sayfalar

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // tur counts rounds, including those served from prefetched pages. Going past
                // TySayfaSiniri marks the read incomplete instead of looping on a server that
                // keeps answering.
                if (++tur > TySayfaSiniri)
                {
                    sonuc.Eksik = true;
                    sonuc.Hata = "sayfa sınırı aşıldı";
                    break;
                }

                // Token mode without a token means the last page-mode response carried no string
                // nextPageToken, because token is copied from every page-mode response.
                bool tokenKipi = sayfa >= sayfaSiniri;
                if (tokenKipi && string.IsNullOrEmpty(token))
                {
                    sonuc.Eksik = true;
                    sonuc.Hata = "10.000 üstü için devam anahtarı (nextPageToken) gelmedi";
                    break;
                }

                // The query string is rebuilt every round. In token mode the page parameter is
                // left out entirely.
                string yol = kok + "?size=" + sayfaSiniri
                           + (siraliOku ? "&orderByDirection=asc" : "")
                           + (durum != null ? "&status=" + durum : "")
                           + (tokenKipi ? "&nextPageToken=" + Uri.EscapeDataString(token)
                                        : "&page=" + sayfa);

                TyGetCevabi cv;
                // A prefetched page is used only in page mode and only if its body arrived. A
                // prefetched page with no body is requested again here.
                if (!tokenKipi && onYuklenen != null && onYuklenen.TryGetValue(sayfa, out cv) && cv?.Govde != null)
                {
                    // Önceden indirilen sayfa kullanılır.
                }
                else
                {
                    cv = await TyKapiliGetAsync(http, sellerId, yol, etiket, ct).ConfigureAwait(false);
                }

                // A 400 on the very first request is taken as a rejection of orderByDirection.
                // Sorting is dropped and tur is reset to 0 so the retry counts as the first round
                // again; because siraliOku is now false, this retry happens at most once.
                if (cv.Kod == 400 && siraliOku && tur == 1)
                {
                    // Sıralı okuma kabul edilmedi — düz okumaya dön.
                    siraliOku = false;
                    tur = 0;
                    continue;
                }
                // Authorization failures stop the read at once and are flagged in YetkiHatasi as
                // well as in Eksik.
                if (cv.Kod == 401 || cv.Kod == 403)
                {
                    sonuc.YetkiHatasi = true;
                    sonuc.Eksik = true;
                    sonuc.Hata = "HTTP " + cv.Kod;
                    break;
                }
                // A missing body ends the read. The request's own error text is preferred over the
                // bare status code.
                if (cv.Govde == null)
                {
                    sonuc.Eksik = true;
                    sonuc.Hata = cv.Hata ?? ("HTTP " + cv.Kod);
                    break;
                }

                JObject jo;
                // Unparsable JSON ends the read, and the error keeps a shortened copy of the body
                // made by TyKisalt with 200.
                try { jo = TyJsonOku(cv.Govde); }
                catch { sonuc.Eksik = true; sonuc.Hata = "yanıt okunamadı: " + TyKisalt(cv.Govde, 200); break; }

                // Trendyol'un bildirdiği toplam içerik ve sayfa sayısı.
                int? tamToplam = TyTamsayi(jo["totalElements"]);
                int? topSayfa = TyTamsayi(jo["totalPages"]);
                // ToplamIcerik follows the latest reported totalElements. Pages without it skip
                // the total-based checks below, because tamToplam is null for them.
                if (tamToplam.HasValue)
                    sonuc.ToplamIcerik = tamToplam.Value;

                JToken tokenAlani = jo["nextPageToken"];
                // Only a JSON string counts as a token. A null or any other JSON type leaves
                // yeniToken null.
                string yeniToken = tokenAlani != null && tokenAlani.Type == JTokenType.String
                    ? (string)jo["nextPageToken"] : null;

                var icerik = jo["content"] as JArray;
                // An empty or missing content array ends the loop without setting Eksik here. Only
                // the final check against ToplamIcerik can still mark the read incomplete.
                if (icerik == null || icerik.Count == 0)
                    break;

                int satirKatkisi = 0;
                foreach (var pr in icerik)
                {
                    string contentId = pr["contentId"]?.ToString();
                    string anaKodU = pr["productMainId"]?.ToString();
                    var vrA = pr["variants"] as JArray;
                    // The content key is contentId when present. Otherwise it is productMainId
                    // plus the first variant barcode, e.g. "M1|B1"; products with neither both
                    // give "|" and collapse into one key.
                    string icerikAnahtar = !string.IsNullOrEmpty(contentId)
                        ? contentId
                        : (anaKodU + "|" + (vrA != null && vrA.Count > 0 ? vrA[0]["barcode"]?.ToString() : ""));

                    // satirKatkisi counts only contents not seen on earlier pages, and it drives
                    // the repeated-page stop below.
                    if (gorulenIcerik.Add(icerikAnahtar))
                        satirKatkisi++;
                    if (vrA != null)
                    foreach (var va in vrA)
                    {
                        string barkod = va["barcode"]?.ToString();
                        // Barcodes are trimmed before the case-insensitive duplicate check, so "
                        // B1" and "b1" count as the same barcode.
                        barkod = barkod?.Trim();
                        // Aynı barkod yalnızca ilk görüldüğü satırla eklenir.
                        if (string.IsNullOrEmpty(barkod) || !gorulenBarkod.Add(barkod))
                            continue;
                        sonuc.Satirlar.Add(new TrendyolEsitlemeDb.EnvanterSatiri
                        {
                            Barkod = barkod,
                            ContentId = contentId,
                            ProductMainId = anaKodU,
                            StockCode = va["stockCode"]?.ToString(),
                            SatisFiyati = TyOndalik(va["salePrice"]),
                            ListeFiyati = TyOndalik(va["listPrice"]),
                            Stok = TyTamsayi(va["quantity"])
                        });
                    }
                }
                // OkunanIcerik counts distinct contents, not barcodes, so it can be compared with
                // totalElements.
                sonuc.OkunanIcerik = gorulenIcerik.Count;

                // A page that brings only already-seen contents ends the loop. It is reported as
                // an error only while a reported total has not yet been reached.
                if (satirKatkisi == 0)
                {
                    // yeni içerik getirmeyen sayfa — dur
                    if (tamToplam != null && sonuc.OkunanIcerik < tamToplam.Value)
                    {
                        sonuc.Eksik = true;
                        sonuc.Hata = "sayfalar tekrar etti";
                    }
                    break;
                }

                // Progress is logged every 25th round, and only for the read without a status
                // filter.
                if (durum == null && tur % 25 == 0)
                    TyLog(etiket + " " + sonuc.OkunanIcerik + (tamToplam != null ? " / " + tamToplam.Value : "")
                        + " ürün okundu...");

                // Trendyol'un bildirdiği toplama ulaşıldıysa okuma biter.
                if (tamToplam != null && sonuc.OkunanIcerik >= sonuc.ToplamIcerik)
                    break;

                // In page mode the loop ends after the last reported page. For example, totalPages
                // 3 stops after sayfa 2, because 2 + 1 >= 3.
                if (!tokenKipi)
                {
                    // Son sayfaya gelindiyse dur.
                    if (topSayfa != null && sayfa + 1 >= topSayfa.Value)
                        break;

                    // İlk sayfadan sonra kalan sayfalar paralel olarak önceden indirilir.
                    if (sayfa == 0 && onYuklenen == null && topSayfa != null && topSayfa.Value > 1)
                        onYuklenen = await TyEnvanterSayfalariniOnYukleAsync(
                            http, sellerId, kok, siraliOku, durum, 1, Math.Min(topSayfa.Value, sayfaSiniri) - 1, etiket, ct).ConfigureAwait(false);
                    // Prefetching happens once, right after page 0. It starts at page 1 and passes
                    // Math.Min(totalPages, sayfaSiniri) - 1 as the last argument, so totalPages
                    // 250 gives 99. Each consumed page is removed, so the dictionary shrinks as
                    // the loop advances.
                    if (onYuklenen != null) onYuklenen.Remove(sayfa);

                    // Each page-mode response's token is kept, so the token from the last page
                    // before the switch is ready when token mode starts.
                    sayfa++;
                    token = yeniToken;
                }
                else
                {
                    // Devam anahtarı yoksa ya da tekrarladıysa okuma biter.
                    if (string.IsNullOrEmpty(yeniToken) || !gorulenToken.Add(yeniToken))
                    {
                        // Token mode ends when no token arrives or a token repeats. Without a
                        // reported total this is counted as incomplete, since completeness cannot
                        // be shown.
                        if (tamToplam == null || sonuc.OkunanIcerik < tamToplam.Value)
                        {
                            sonuc.Eksik = true;
                            sonuc.Hata = "devam anahtarı bitti";
                        }
                        break;
                    }
                    token = yeniToken;
                }
            }

            // Bildirilen toplamdan az okunduysa eksik sayılır.
            if (sonuc.ToplamIcerik > 0 && sonuc.OkunanIcerik < sonuc.ToplamIcerik)
                sonuc.Eksik = true;

            return sonuc;
        }

        // Trendyol satırı için hedefi seçer. Aynı barkod birden fazla üründe varsa Trendyol
        // ilanının ana koduyla eşleşen aday alınır; eşleşen yoksa stok sıfırlanır.
        private static TyHedef TyHedefSec(TyHedefHaritasi hm, TrendyolEsitlemeDb.EnvanterSatiri ty)
        {
            // Harita holds the first target for each barcode, and Adaylar holds only barcodes
            // produced more than once. An unknown barcode returns null, and a barcode without a
            // clash returns its single target.
            TyHedef bul;
            if (!hm.Harita.TryGetValue(ty.Barkod, out bul)) return null;
            List<TyHedef> tumA;
            if (!hm.Adaylar.TryGetValue(ty.Barkod, out tumA)) return bul;

            string ilanAnaKod = (ty.ProductMainId ?? "").Trim();
            TyHedef sahipli = null;
            // Among clashing candidates, the one whose AnaKod equals the listing's productMainId
            // (trimmed, case ignored) wins. Among several matches the highest HedefStok is kept,
            // and the earliest one wins a tie.
            if (ilanAnaKod.Length > 0)
                foreach (var h in tumA)
                    if (string.Equals((h.AnaKod ?? "").Trim(), ilanAnaKod, StringComparison.OrdinalIgnoreCase)
                        && (sahipli == null || h.HedefStok > sahipli.HedefStok))
                        sahipli = h;
            if (sahipli != null) return sahipli;
            // With no match, a new target is built from the first candidate with zero stock and no
            // prices. For example, 5 candidates give UrunKodu "X (+4 ürün)" and a reason naming
            // the first three, followed by ", ...".
            var ilk = tumA[0];
            return new TyHedef
            {
                Tedarikci = ilk.Tedarikci, UrunKodu = ilk.UrunKodu + (tumA.Count > 1 ? " (+" + (tumA.Count - 1) + " ürün)" : ""),
                Ad = ilk.Ad, Barkod = ty.Barkod, AnaKod = ilanAnaKod, Varyant = ilk.Varyant,
                HedefStok = 0, HedefFiyat = null, HedefListe = null,
                SifirlamaSebebi = "Bu barkod bizde " + tumA.Count + " farklı üründe var ("
                    + string.Join(", ", tumA.Take(3).Select(a => a.Tedarikci + " / " + a.UrunKodu))
                    + (tumA.Count > 3 ? ", ..." : "") + "); Trendyol ilanının ait olduğu ürün (ana kod: "
                    + (ilanAnaKod.Length > 0 ? ilanAnaKod : "?") + ") aralarında yok. Yanlış ürün satılmasın diye stok sıfırlanıyor, fiyat gönderilmiyor."
            };
        }

        // Tedarikçi adlarını büyük-küçük harf ve boşluk farkı gözetmeden karşılaştırır.
        private static bool TyAyniTedarikci(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A target missing from its barcode's candidate list, such as the zero-stock one
        /// TyHedefSec builds, counts for a supplier when any candidate comes from that supplier.
        /// Otherwise only the target's own Tedarikci is compared.
        /// </summary>
        private static bool TyHedefTedarikciyeAit(TyHedefHaritasi hm, string barkod, TyHedef h, string tedarikci)
        {
            List<TyHedef> tumA;
            if (hm.Adaylar.TryGetValue(barkod, out tumA) && !tumA.Contains(h))
                return tumA.Any(a => TyAyniTedarikci(a.Tedarikci, tedarikci));
            return TyAyniTedarikci(h.Tedarikci, tedarikci);
        }

        // Mağazaya atanmış tüm Trendyol tedarikçilerinin hedeflerini tek haritada birleştirir.
        private async Task<TyHedefHaritasi> TyMagazaHedefHaritasiAsync(
            string magazaAdi, string sellerId, string etiket, CancellationToken ct)
        {
            // The store name is combined with sellerId by FormatMagazaForDb. That form is what the
            // store-scoped queries here and in TyTedarikciHedefleriAsync filter on.
            string magazaForDb = FormatMagazaForDb(magazaAdi, sellerId);
            var sonuc = new TyHedefHaritasi();
            // ciftKaynak counts each clashing barcode once for the log, however many copies it
            // has.
            var ciftKaynak = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                // One connection is opened for the whole merge and passed to each per-supplier
                // call, which runs its own commands on it.
                await conn.OpenAsync(ct).ConfigureAwait(false);

                List<string> tedarikciler = new List<string>();
                using (var cmdT = new SQLiteCommand(
                    @"SELECT DISTINCT tedarikci FROM magaza_tedarikci_secimi
                      WHERE platform='Trendyol' AND magaza=@m;", conn))
                {
                    cmdT.Parameters.AddWithValue("@m", magazaForDb);
                    using (var tR = cmdT.ExecuteReader())
                        while (tR.Read())
                        {
                            string t = tR["tedarikci"]?.ToString();
                            if (!string.IsNullOrEmpty(t)) tedarikciler.Add(t);
                        }
                }

                // Without assigned suppliers an empty map is returned. Leaving the using block
                // still disposes the connection.
                if (tedarikciler.Count == 0)
                {
                    TyLog(etiket + " Bu mağazaya atanmış Trendyol tedarikçisi yok.");
                    return sonuc;
                }

                foreach (string t in tedarikciler)
                {
                    ct.ThrowIfCancellationRequested();
                    // Suppliers are processed in query order, so the first target produced for a
                    // barcode owns its Harita entry. Later targets for that barcode only extend
                    // the candidate list.
                    var partL = await TyTedarikciHedefleriAsync(conn, magazaForDb, t, etiket, ct).ConfigureAwait(false);
                    foreach (var h in partL)
                    {
                        sonuc.Tumu.Add(h);
                        // Çakışan barkodlar aday listesine yazılır.
                        TyHedef onceki;
                        // On a barcode's first clash, its candidate list is seeded with the
                        // earlier target. From then on Adaylar holds every target for that barcode
                        // in arrival order; two targets with the same barcode give a list of two.
                        if (sonuc.Harita.TryGetValue(h.Barkod, out onceki))
                        {
                            ciftKaynak.Add(h.Barkod);
                            List<TyHedef> aday;
                            if (!sonuc.Adaylar.TryGetValue(h.Barkod, out aday))
                                sonuc.Adaylar[h.Barkod] = aday = new List<TyHedef> { onceki };
                            aday.Add(h);
                        }
                        else
                            sonuc.Harita[h.Barkod] = h;
                    }
                }
            }

            if (ciftKaynak.Count > 0)
                TyLog(etiket + " " + ciftKaynak.Count + " barkod birden fazla üründen/tedarikçiden üretiliyor; her biri için Trendyol ilanının ait olduğu ana ürün esas alınacak (bulunamazsa stok sıfırlanır).");
            return sonuc;
        }

        // Tek tedarikçinin (kaynak_adi) ürün ve varyantlarından hedef stok/fiyat listesini üretir.
        private async Task<List<TyHedef>> TyTedarikciHedefleriAsync(
            SQLiteConnection conn, string magazaForDb, string tedarikci, string etiket,
            CancellationToken ct, string tekUrunKodu = null)
        {
            // Code settings, the critical threshold, the blacklist, the new-code map and the
            // variants are loaded once per supplier, before any product is processed.
            KodDegistirAyar kodAyar = await GetKodDegistirAyarAsync(conn, magazaForDb, tedarikci).ConfigureAwait(false);
            int kritikStok = await GetKritikStokMagazaTedarikciAsync(conn, "Trendyol", magazaForDb, tedarikci).ConfigureAwait(false);

            var karaListe = TyKaraListeOku(magazaForDb, tedarikci);
            // Random-code mode takes precedence over prefix and suffix in TyKodUret. The variant
            // switch is on only for the text "evet", with case ignored.
            bool rastgele = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
            bool onKodVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
            bool arkaKodVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
            bool varyantDegistir = kodAyar != null
                && (kodAyar.VaryantBarkodDegistir ?? "").ToLowerInvariant() == "evet";
            var yeniKodlar = rastgele ? TyYeniKodlariOku(conn, magazaForDb, tedarikci)
                                      : new Dictionary<string, string>(StringComparer.Ordinal);
            var varyantlar = TyVaryantlariOku(conn, tedarikci);
            var fiyatOnbellek = new Dictionary<string, decimal?>(StringComparer.Ordinal);
            // Kâr oranı zinciri (kategori → marka → aralıklı → sabit); sonuç bu tedarikçi boyunca önbellekte tutulur.
            async Task<decimal?> TyListeFiyat(string kategori, string marka, decimal ham)
            {
                // The cache key combines category, brand and raw price in invariant form, so
                // products sharing all three reuse one lookup. A null result is cached too, so
                // combinations without a price are not queried again.
                string anahtar = kategori + "|" + marka + "|" + ham.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (fiyatOnbellek.TryGetValue(anahtar, out decimal? f)) return f;
                // The first rule kind that yields a value wins, in the order category, brand,
                // ranged type, fixed type.
                f = await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategori, ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", marka, ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", ham).ConfigureAwait(false)
                    ?? await GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", ham).ConfigureAwait(false);
                fiyatOnbellek[anahtar] = f;
                return f;
            }
            // Kod değiştirme ayarı: rastgele kod varsa kayıtlı yeni kod, yoksa ön/arka ek; varyant
            // barkodu yalnız "evet" ayarında değişir.
            string TyKodUret(string kod, bool varyant)
            {
                kod = (kod ?? "").Trim();
                // Empty codes stay empty. Variant barcodes are only trimmed, not rewritten, unless
                // the variant switch is on.
                if (kod.Length == 0 || (varyant && !varyantDegistir)) return kod;
                // In random mode, a missing or blank new code falls back to the original trimmed
                // code.
                if (rastgele) { string y = yeniKodlar.TryGetValue(kod, out var yk) ? yk : null; return string.IsNullOrWhiteSpace(y) ? kod : y.Trim(); }
                // Otherwise the prefix and suffix wrap the code: OnKod "A", code "123" and ArkaKod
                // "B" give "A123B".
                return (onKodVar ? kodAyar.OnKod : "") + kod + (arkaKodVar ? kodAyar.ArkaKod : "");
            }

            // Rows are buffered first, so the reader is closed before the per-row price lookups
            // run their own queries on the same connection.
            var rows = new List<object[]>();
            // tekUrunKodu narrows the query to one product. ORDER BY rowid keeps stored order,
            // which decides which target comes first when barcodes clash.
            using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, stok, fiyat, piyasa_fiyati, kategori_yolu, marka, urun_adi
FROM urun_tablosu WHERE kaynak_adi = @t" + (tekUrunKodu != null ? " AND urun_kodu = @u" : "") + @" ORDER BY rowid;", conn))
            {
                cmd.Parameters.AddWithValue("@t", tedarikci);
                if (tekUrunKodu != null) cmd.Parameters.AddWithValue("@u", tekUrunKodu);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(new object[] { r["urun_kodu"], r["stok"], r["fiyat"], r["piyasa_fiyati"],
                            r["kategori_yolu"], r["marka"], r["urun_adi"] });
            }

            var liste = new List<TyHedef>();
            int urunSayisi = 0, gecerliFiyatli = 0;

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                string urunKodu = TyMetin(row[0]);
                if (string.IsNullOrEmpty(urunKodu)) continue;
                urunSayisi++;

                // Trendyol'a gönderilen stok 20.000 ile sınırlanır.
                int stok = Math.Min(Math.Max(TyDbTamsayi(row[1]), 0), TyAzamiStok);
                decimal ham = TyDbOndalik(row[2]);
                decimal piyasa = TyDbOndalik(row[3]);
                // The list-price base is the higher of the raw price and the market price.
                decimal listeHam = piyasa < ham ? ham : piyasa;
                string kategori = TyMetin(row[4]);
                string marka = TyMetin(row[5]);
                string urunAdi = TyMetin(row[6]);

                decimal? ozel = await TyListeFiyat(kategori, marka, ham).ConfigureAwait(false);
                // A raw price of 0 or less gives a list price of 0. Otherwise a higher adjusted
                // price raises the list; ham 100, piyasa 90 and ozel 130 give listeHam 100 and
                // urunListe 130.
                decimal urunListe = ham <= 0 ? 0 : ozel.HasValue && listeHam < ozel.Value ? ozel.Value : listeHam;

                bool urunKara = karaListe.Contains(urunKodu);

                // The rewritten product code is the AnaKod of every target from this product. For
                // products without variants it is also the barcode.
                string anaKod = TyKodUret(urunKodu, false);

                List<TyVaryant> vs;
                // A product with at least one variant produces one target per variant and none for
                // the product itself.
                if (varyantlar.TryGetValue(urunKodu, out vs) && vs.Count > 0)
                {
                    // VARYANT DALI: stok varyantın kendi stoku, fiyat varyant fiyatından hesaplanır.
                    foreach (var v in vs)
                    {
                        // Each variant is priced from its own raw price. Its list price is the
                        // product's list price, raised to the variant's adjusted price when that
                        // is higher.
                        decimal? vFiyat = await TyListeFiyat(kategori, marka, v.Fiyat).ConfigureAwait(false);
                        decimal vListe = urunListe;
                        if (vFiyat.HasValue && vListe < vFiyat.Value) vListe = vFiyat.Value;

                        int vStok = Math.Min(Math.Max(v.Stok, 0), TyAzamiStok);
                        // gecerliFiyatli counts targets that have an adjusted price, even ones
                        // later zeroed by the blacklist or a non-positive price.
                        if (vFiyat.HasValue) gecerliFiyatli++;

                        // A variant is blacklisted through its product code or through its own
                        // barcode as stored, before any rewriting.
                        bool vKara = urunKara || karaListe.Contains(v.Barkod);
                        string vBarkod = TyKodUret(v.Barkod, true);
                        TyHedef t = TyHedefUret(tedarikci, urunKodu, urunAdi, vBarkod, vStok, vFiyat, vListe, v.Fiyat,
                                         vKara, kritikStok);
                        t.AnaKod = anaKod;
                        t.Varyant = true;
                        liste.Add(t);
                    }
                }
                else
                {
                    if (ozel.HasValue) gecerliFiyatli++;
                    TyHedef t = TyHedefUret(tedarikci, urunKodu, urunAdi, anaKod, stok, ozel,
                                 urunListe, ham, urunKara, kritikStok);
                    t.AnaKod = anaKod;
                    liste.Add(t);
                }
            }

            // urunSayisi counts rows that have a product code, while liste.Count counts targets,
            // so variants make the second number larger.
            TyLog(etiket + " " + tedarikci + ": " + urunSayisi + " ürün, " + liste.Count + " barkod, geçerli fiyatlı "
                + gecerliFiyatli + (kritikStok > 0 ? ", kritik stok " + kritikStok : "")
                + (karaListe.Count > 0 ? ", kara listede " + karaListe.Count : "") + ".");
            return liste;
        }

        /// <summary>
        /// Only the first matching reason applies, checked in this order: blacklist, no adjusted
        /// price, price zero or below, critical stock.
        /// </summary>
        private static TyHedef TyHedefUret(string tedarikci, string urunKodu, string urunAdi, string barkod,
            int stok, decimal? fiyat, decimal liste, decimal hamFiyat, bool kara, int kritikStok)
        {
            string sebep = null;
            int hedef = stok;
            if (kara)
            {
                hedef = 0;
                sebep = "Ürün bu mağaza için kara listede — stok sıfırlanıyor.";
            }
            else if (!fiyat.HasValue)
            {
                hedef = 0;
                sebep = hamFiyat <= 0 ? "Tedarikçi fiyatı 0/boş — stok sıfırlanıyor, fiyat gönderilmiyor."
                                      : "Kâr oranı tanımlı değil — stok sıfırlanıyor, fiyat gönderilmiyor.";
            }
            else if (fiyat.Value <= 0)
            {
                hedef = 0;
                sebep = "Hesaplanan fiyat 0 ya da eksi — stok sıfırlanıyor, fiyat gönderilmiyor.";
            }
            else if (kritikStok > 0 && stok <= kritikStok)
            {
                // KRİTİK STOK EŞİĞİ: eşikte ya da altındaki stok sıfırlanır.
                hedef = 0;
                // With kritikStok 3, a stock of 3 is zeroed but 4 is kept. A threshold of 0 turns
                // the check off.
                sebep = "Stok kritik eşikte ya da altında (" + stok + " ≤ " + kritikStok + ") — stok sıfırlanıyor.";
            }

            // A price is sent whenever it is positive and the item is not blacklisted, so zeroing
            // for critical stock still updates the price. The list price is never below the sale
            // price.
            bool fiyatli = !kara && fiyat.HasValue && fiyat.Value > 0;
            return new TyHedef
            {
                Tedarikci = tedarikci, UrunKodu = urunKodu, Ad = urunAdi, Barkod = (barkod ?? "").Trim(),
                HedefStok = hedef,
                HedefFiyat = fiyatli ? fiyat : (decimal?)null,
                HedefListe = fiyatli ? Math.Max(liste, fiyat.Value) : (decimal?)null,
                SifirlamaSebebi = sebep
            };
        }

        // ÜRÜN → VARYANTLAR (urun_varyantlari tablosu). Barkodu olmayan varyant atlanır.
        private static Dictionary<string, List<TyVaryant>> TyVaryantlariOku(SQLiteConnection conn, string tedarikci)
        {
            // Variants are grouped by product code in query order, and duplicate barcodes within
            // one product are kept. Rows without a product code are skipped as well.
            var d = new Dictionary<string, List<TyVaryant>>(StringComparer.Ordinal);
            using (var cmd = new SQLiteCommand(
                @"SELECT urun_kodu, varyant_barkod, varyant_stok, varyant_fiyat
                  FROM urun_varyantlari WHERE kaynak_adi=@k;", conn))
            {
                cmd.Parameters.AddWithValue("@k", tedarikci);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string uk = TyMetin(r["urun_kodu"]), vb = TyMetin(r["varyant_barkod"]);
                        if (uk.Length == 0 || vb.Length == 0) continue;
                        List<TyVaryant> l;
                        if (!d.TryGetValue(uk, out l)) d[uk] = l = new List<TyVaryant>();
                        l.Add(new TyVaryant
                        {
                            Barkod = vb,
                            Stok = TyDbTamsayi(r["varyant_stok"]),
                            Fiyat = TyDbOndalik(r["varyant_fiyat"])
                        });
                    }
            }
            return d;
        }

        // MAĞAZA × TEDARİKÇİ × ÜRÜN KODU → YENİ ÜRÜN KODU.
        private static Dictionary<string, string> TyYeniKodlariOku(SQLiteConnection conn, string magazaForDb, string tedarikci)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t;", conn))
            {
                cmd.Parameters.AddWithValue("@m", magazaForDb);
                cmd.Parameters.AddWithValue("@t", tedarikci);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string k = TyMetin(r["urun_kodu"]);
                        // On duplicate product codes the first row wins. A blank new code is still
                        // stored, and TyKodUret later treats it as no replacement.
                        if (k.Length > 0 && !d.ContainsKey(k))
                            d[k] = TyMetin(r["yeni_urun_kodu"]);
                    }
            }
            return d;
        }

        // MAĞAZA × TEDARİKÇİ KARA LİSTESİ (kara_liste.sqlite).
        private static HashSet<string> TyKaraListeOku(string magazaForDb, string tedarikci)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The blacklist is a separate database file found by a relative path, resolved against
            // the process working directory, so it gets its own connection.
            using (var conn = new SQLiteConnection(@"Data Source=kara_liste.sqlite;Version=3;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu FROM kara_liste
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaForDb);
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string k = r["urun_kodu"]?.ToString();
                            // Entries are trimmed and matched case-insensitively. They are checked
                            // against both product codes and raw variant barcodes.
                            if (!string.IsNullOrWhiteSpace(k)) s.Add(k.Trim());
                        }
                }
            }
            return s;
        }

        // Bekleyen Trendyol toplu istek sonuçları artan aralıklarla yeniden sorulur.
        public async Task TyBekleyenleriOtomatikCozAsync(CancellationToken ct)
        {
            // The waits total 66 minutes over nine rounds, and each query runs after its wait, not
            // before.
            int[] beklemeDk = { 1, 2, 3, 5, 5, 10, 10, 15, 15 };
            for (int tur = 0; tur < beklemeDk.Length; tur++)
            {
                if (ct.IsCancellationRequested) return;

                // Cancellation during a wait throws out of the method instead of returning
                // quietly.
                await Task.Delay(TimeSpan.FromMinutes(beklemeDk[tur]), ct).ConfigureAwait(false);

                Tuple<int, int> sonuc;
                try
                {
                    // Item2 is read as the number of groups still pending. Any failure other than
                    // cancellation is logged, and the next round proceeds.
                    sonuc = await TyBekleyenleriCozAsync(ct, true).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception hata)
                {
                    TyLog("[TY] Bekleyen sonuçlar sorgulanırken hata: " + hata.Message);
                    continue;
                }

                // Zero pending ends the method early. The next wait is announced only when another
                // round remains.
                if (sonuc.Item2 == 0) { TyLog("[TY] Bekleyen sonuçların hepsi alındı."); return; }
                if (tur + 1 < beklemeDk.Length)
                    TyLog("[TY] " + sonuc.Item2 + " grup Trendyol'da hâlâ işleniyor; " + beklemeDk[tur + 1]
                        + " dk sonra tekrar sorulacak.");
            }
            // This is reached only when every round ended with groups still pending or with an
            // error.
            TyLog("[TY] Bazı sonuçlar henüz gelmedi; bir sonraki çalıştırmanın başında ya da sonuç ekranındaki düğmeyle yeniden sorulur. Parti sonucu 4 saatte silinirse sonuç Trendyol'daki değer okunarak bulunur.");
        }

        // Aboneliği süren Trendyol mağazalarının kimlik bilgileri: mağaza → [sellerId, apiKey, apiSecret].
        private async Task<Dictionary<string, string[]>> TyKimlikleriGetirAsync()
        {
            // The key is the store name as formatted by FormatMagazaForDb. A later store with the
            // same key overwrites an earlier one.
            var kimlik = new Dictionary<string, string[]>(StringComparer.Ordinal); // mağaza → [sellerId, apiKey, apiSecret]
            var magazalar = await FetchMagazalarAsync(TyMagazaListesiUrl, GlobalSettings.Token).ConfigureAwait(false);
            // A null store list yields an empty dictionary, and stores missing sellerId, key or
            // secret are skipped.
            if (magazalar != null)
                foreach (var m in magazalar)
                {
                    string ad = m["magaza_adi"]?.ToString(), sid = m["magaza_id"]?.ToString();
                    string key = m["api_key"]?.ToString(), sec = m["api_secret_key"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(sid) && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(sec))
                        kimlik[FormatMagazaForDb(ad, sid)] = new[] { sid, key, sec };
                }
            return kimlik;
        }
    }
}
