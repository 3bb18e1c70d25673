/*
 * Fills a temporary SQLite comparison database for one Pazarama store in two passes that share
 * PzKarsilastirmaDb. PzIlanlariCekAsync pages through the store's approved listings with a cursor
 * and stores code, group code, stock and prices in pz_ilan. It records each cursor in pz_imlec so
 * that a repeated cursor is caught. PzHedefleriYazAsync reads the supplier's products and variants
 * from opencartdb.sqlite and builds each Pazarama code from the store's barcode settings. It keeps
 * only codes that already have a pz_ilan row and writes their target stock and prices to pz_hedef,
 * with PzKHedefFiyatAsync choosing the price rule. The listing pass must therefore run first, or
 * every product is skipped.
 */
using FuzzySharp;
using FuzzySharp.PreProcess;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // =====================================================
        // PAZARAMA KARSILASTIRMA — Pazarama tarafi
        // =====================================================
        // Pazarama ilanlarini sayfalayarak okur (imlecle), gecici bir SQLite'a
        // (pazarama_karsilastirma.sqlite) yazar. Yalniz "pz_..." adli tablolar kullanilir.
        private async Task<Tuple<bool, int>> PzIlanlariCekAsync(string magaza, string magazaAdi, string apiKey, string apiSecretKey, string etiket)
        {
            // Counts every item on each committed page, including items later skipped for a blank
            // code. It is returned on failure too, so the caller sees how far reading got.
            int okunan = 0;
            // A null cursor means the first page, so the URL is built without a Cursor parameter.
            string cursor = null;

            // One client serves all pages of this call. A request that exceeds the 90 second
            // timeout throws, is caught below and counts as a failed attempt.
            using (var http = new System.Net.Http.HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(90);

                // A single connection is kept for the whole listing so the two cursor commands and
                // each page's transaction run on it.
                using (var conn = new SQLiteConnection(PzKarsilastirmaDb))
                {
                    conn.Open();

                    // Imlec tekrarini yakalamak icin iki hazir komut: imlec daha once goruldu mu, gorulmediyse eklenir.
                    using (var imlecVarMi = PzImlecKomutu(conn, "SELECT 1 FROM pz_imlec WHERE magaza = @m AND imlec = @i LIMIT 1;", magaza))
                    using (var imlecEkle = PzImlecKomutu(conn, "INSERT OR IGNORE INTO pz_imlec (magaza, imlec) VALUES (@m, @i);", magaza))
                    {
                        int sayfa = 0;
                        // The page cap bounds the loop even if the server keeps returning new
                        // cursors. At 100 items a page that is ten million listings, and reaching
                        // it falls through to the success return.
                        while (sayfa < 100000)
                        {
                            // The cursor is escaped so characters such as '+', '/' or '=' survive
                            // the query string unchanged.
                            string url = "https://isortagimapi.pazarama.com/product/products/approved?Size=100" +
                                         (string.IsNullOrEmpty(cursor)
                                             ? ""
                                             : "&Cursor=" + Uri.EscapeDataString(cursor));

                            // Bir sayfa en fazla 3 kez denenir; ilk denemeden sonra 5 sn, ikinciden sonra 30 sn beklenir.
                            JObject yanit = null;
                            string sonHata = null;
                            // Allows one token refresh per page, not one per attempt. It resets
                            // only when a new page starts.
                            bool yetkiYenilendi = false;
                            bool listeBos = false; // Pazarama, ilan yoksa hata dondurur — bu durumda imlec akisi duzgun biter, hata saymayalim
                            for (int deneme = 1; deneme <= 3; deneme++)
                            {
                                string token;
                                try
                                {
                                    // The token is fetched on every attempt, so the fresh token
                                    // after an Invalidate below is picked up by the retry.
                                    token = await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey).ConfigureAwait(false);
                                }
                                catch (System.Exception tokenEx)
                                {
                                    // API bilgileri hatalı/pasif: her sayfayı 3 kez boşuna deneme.
                                    // Mağaza atlanır.
                                    PzKLog(etiket + "[İPTAL] " + magazaAdi + " → Pazarama oturumu açılamadı; mağazanın Pazarama API bilgilerini kontrol edin (" +
                                           HbKisalt(tokenEx.Message ?? "", 200) + "). Mağaza atlandı.");
                                    // A token failure ends the whole store at once instead of
                                    // repeating for every page and attempt.
                                    return Tuple.Create(false, okunan);
                                }
                                try
                                {
                                    using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                                    {
                                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                                        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                                        using (var res = await http.SendAsync(req).ConfigureAwait(false))
                                        {
                                            // The body is read before the status is checked so
                                            // that error responses can be quoted in sonHata.
                                            string txt = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                                            int httpKodu = (int)res.StatusCode;
                                            if (httpKodu == 401 || httpKodu == 403)
                                            {
                                                // Yetki hatasında önce token yenilenip bir kez daha denenir;
                                                // hâlâ sürerse mağaza pasif/yetkisiz sayılıp atlanır.
                                                if (!yetkiYenilendi)
                                                {
                                                    yetkiYenilendi = true;
                                                    PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);
                                                    // Decrementing the counter before continue means the
                                                    // retry with a new token does not use up one of the
                                                    // three attempts. It also skips the delay. Example:
                                                    // attempt 1 gets 401, deneme drops to 0 and the loop
                                                    // increment brings it back to 1.
                                                    deneme--;
                                                    continue;
                                                }

                                                PzKLog(etiket + "[İPTAL] " + magazaAdi + " → Mağaza API'si pasif veya yetkisiz (HTTP " + httpKodu +
                                                       "). Mağaza atlandı.");
                                                // A second 401 or 403 on the same page, after the
                                                // refresh, aborts the store instead of only this
                                                // page.
                                                return Tuple.Create(false, okunan);
                                            }
                                            if (res.IsSuccessStatusCode)
                                            {
                                                // A body that is not JSON makes Parse throw, which
                                                // the catch below turns into a failed attempt.
                                                JObject parsed = JObject.Parse(txt);
                                                // Pazarama bazen HTTP 200 ile success=false donduruyor; bunu hata say ve yeniden dene
                                                // Fakat "Ürün bulunamadı" donduruyorsa bu aslinda ilan listesi bittigi anlamina geliyor
                                                var okund = parsed["success"];
                                                // Only an explicit boolean false counts as failure.
                                                // A missing or non-boolean success field is treated
                                                // as a good page.
                                                if (okund != null && okund.Type == JTokenType.Boolean && !okund.Value<bool>())
                                                {
                                                    // The message is taken from userMessage first, then
                                                    // message, then the body passed through HbKisalt
                                                    // with 200.
                                                    var baskaMesaj = (parsed["userMessage"])?.ToString();
                                                    if (baskaMesaj == null)
                                                    {
                                                        baskaMesaj = ((parsed["message"])?.ToString() ?? HbKisalt(txt ?? "", 200));
                                                    }
                                                    sonHata = baskaMesaj;

                                                    // The match is a case-insensitive substring search.
                                                    // Any other success=false message falls through to
                                                    // the delay and another attempt.
                                                    if (baskaMesaj.IndexOf("Ürün bulunamadı", StringComparison.OrdinalIgnoreCase) >= 0)
                                                    {
                                                        listeBos = true;
                                                        break; // imlec akisi bitti
                                                    }
                                                }
                                                else
                                                {
                                                    yanit = parsed;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // Non-success statuses other than 401 and 403 are
                                                // kept as the last error and retried.
                                                sonHata = "HTTP " + httpKodu + " " + HbKisalt(txt ?? "", 200);
                                            }
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // Network errors, timeouts and JSON parse errors all land here
                                    // and count as a failed attempt.
                                    sonHata = ex.Message;
                                }
                                if (deneme < 3)
                                {
                                    // Waits 5 seconds after attempt 1 and 30 seconds after attempt
                                    // 2, with no wait after the third. A successful or empty-list
                                    // attempt breaks out before reaching this delay.
                                    await Task.Delay(deneme == 1 ? 5000 : 30000).ConfigureAwait(false);
                                }
                            }

                            // The empty-list answer ends reading as a success, even when it comes
                            // on the very first page.
                            if (listeBos)
                            {
                                break;
                            }
                            // Reaching here with no response means all three attempts failed.
                            // Pages committed earlier stay in pz_ilan, but the store is reported
                            // as failed.
                            if (yanit == null)
                            {
                                PzKLog(etiket + "[HATA] " + magazaAdi + " → Pazarama ilan listesinin " + (sayfa + 1) +
                                       ". sayfası 3 denemede okunamadı (" + sonHata + "). Liste yarım kaldığı için bu mağaza bu turda güncellenmedi.");
                                return Tuple.Create(false, okunan);
                            }

                            JToken data = yanit["data"];
                            JArray items = data?["sellerProducts"] as JArray;
                            // A missing data object, a missing sellerProducts array or an empty
                            // array all end the listing normally.
                            if (items == null || items.Count == 0)
                            {
                                break; // artik ilan kalmadi
                            }

                            // Sayfadaki ilanlar tek islemde gecici tabloya yazilir; kodu bos olanlar atlanir.
                            using (var islem = conn.BeginTransaction())
                            {
                                // Parameters are created once per page and only their values
                                // change per item, so one prepared statement serves the whole
                                // page.
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = islem;
                                    // INSERT OR REPLACE overwrites a row that conflicts on the
                                    // table's keys, so a code seen again keeps the latest values.
                                    cmd.CommandText = @"
INSERT OR REPLACE INTO pz_ilan (magaza, kod, grup_kodu, adet, satis, liste)
VALUES (@m, @k, @g, @a, @sf, @lf);";
                                    var pM = cmd.Parameters.Add("@m", System.Data.DbType.String);
                                    var pK = cmd.Parameters.Add("@k", System.Data.DbType.String);
                                    var pG = cmd.Parameters.Add("@g", System.Data.DbType.String);
                                    var pA = cmd.Parameters.Add("@a", System.Data.DbType.Int32);
                                    var pSf = cmd.Parameters.Add("@sf", System.Data.DbType.Double);
                                    var pLf = cmd.Parameters.Add("@lf", System.Data.DbType.Double);

                                    foreach (var item in items)
                                    {
                                        string kod = (item["code"])?.ToString()?.Trim();
                                        if (string.IsNullOrWhiteSpace(kod)) continue;
                                        // A stock value that N11KTamsayi cannot turn into an
                                        // integer is stored as NULL rather than 0.
                                        int? adet = N11KTamsayi(item["stockCount"]);

                                        pM.Value = magaza;
                                        pK.Value = kod;
                                        // A missing groupCode becomes NULL. A present but blank
                                        // one is stored as an empty string after trimming.
                                        pG.Value = ((item["groupCode"])?.ToString()?.Trim()) ?? (object)DBNull.Value;
                                        pA.Value = adet.HasValue ? (object)adet.Value : DBNull.Value;
                                        pSf.Value = N11KDb(N11KOndalik(item["salePrice"]));
                                        pLf.Value = N11KDb(N11KOndalik(item["listPrice"]));
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                // Each page commits on its own, so a later failure does not roll
                                // back pages already written.
                                islem.Commit();
                            }
                            // Adds the page's item count, not the number of rows written, because
                            // blank-code items are included.
                            okunan += items.Count;

                            // nextCursor yoksa veya bos olursa da bittik.
                            string sonrakiImlec = ((data?["nextCursor"]?.Type != JTokenType.Null) ? data?["nextCursor"]?.ToString() : null);
                            if (string.IsNullOrWhiteSpace(sonrakiImlec))
                            {
                                break;
                            }
                            // Imlec daha once gorulduyse Pazarama ayni sayfayı geri veriyor demektir.
                            if (!PzImlecEkle(imlecVarMi, imlecEkle, sonrakiImlec))
                            {
                                PzKLog(etiket + "[HATA] " + magazaAdi + " → Pazarama aynı sayfa imlecini tekrar döndürdü; liste güvenilir okunamadığı için bu mağaza bu turda güncellenmedi.");
                                return Tuple.Create(false, okunan);
                            }

                            cursor = sonrakiImlec;
                            // Logs progress every 20 pages. For example, when sayfa is 19 after
                            // the 20th page, up to 2000 items have been counted.
                            if ((sayfa + 1) % 20 == 0)
                            {
                                PzKLog(etiket + " " + magazaAdi + " → " + okunan + " ilan okundu...");
                            }

                            // Clears the per-page state before moving to the next cursor.
                            yanit = null;
                            sonHata = null;
                            sayfa++;
                        }
                    }
                }
            }

            // Reached after an empty list, an empty page, a missing next cursor or the page cap.
            return Tuple.Create(true, okunan);
        }

        // Bir urunun kategori + marka bilgisine gore MAGAZA'nin hedef fiyatini hesaplar.
        // Oncelik sirasi: "Kategori" → "Marka" → "Tip Aralıklı" → "Tip Sabit".
        private async Task<decimal?> PzKHedefFiyatAsync(SQLiteConnection conn, string magaza, string tedarikci,
            string kategoriYolu, string marka, decimal tabanFiyat)
        {
            // A zero or negative base price skips all rules, and the caller then counts the
            // product as having no price.
            if (tabanFiyat <= 0) return null;

            // The first rule that returns a value wins. For example, with no category rule the
            // brand rule is tried, and only if that is also missing do the two type rules follow.
            decimal? g = await GetAdjustedPriceAsync(conn, "Pazarama", magaza, tedarikci, "kategori", kategoriYolu, tabanFiyat);
            if (!g.HasValue) g = await GetAdjustedPriceAsync(conn, "Pazarama", magaza, tedarikci, "marka", marka, tabanFiyat);
            if (!g.HasValue) g = await GetAdjustedPriceAsync(conn, "Pazarama", magaza, tedarikci, "tip", "Aralıklı", tabanFiyat);
            if (!g.HasValue) g = await GetAdjustedPriceAsync(conn, "Pazarama", magaza, tedarikci, "tip", "Sabit", tabanFiyat);
            return g;
        }

        // Gecici PZ DB'ye hedef stok ve fiyatlari yazar
        private async Task<PzHedefSayaci> PzHedefleriYazAsync(string magaza, string tedarikci)
        {
            // Collects the counts and sample lists that the caller receives. It is returned even
            // when no product matched.
            var sayac = new PzHedefSayaci();

            // Kara liste: yalnız bu mağaza ve tedarikçinin Pazarama kayıtları kullanılır.
            var karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The blacklist database is opened by relative path. Codes are trimmed and compared
            // case-insensitively.
            using (var klConn = new SQLiteConnection(@"Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'Pazarama' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magaza);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            var kod = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(kod)) karaListe.Add(kod.Trim());
                        }
                    }
                }
            }

            // opencartdb.sqlite'tan tedarikçinin ürünlerini oku
            using (var conn = new SQLiteConnection(@"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            {
                // This connection holds the product reader open for the whole loop. Brand,
                // price-rule and variant queries therefore go through the separate yardimConn.
                await conn.OpenAsync().ConfigureAwait(false);

                // ayri bir baglantı: marka, fiyat ayarları ve varyantlar buradan okunur
                using (var yardimConn = new SQLiteConnection(@"Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
                using (var karsi = new SQLiteConnection(PzKarsilastirmaDb))
                {
                    await yardimConn.OpenAsync().ConfigureAwait(false);
                    // karsi is the comparison database. pz_ilan is read and pz_hedef is written
                    // through it.
                    karsi.Open();
                    // Kritik stok: bu mağaza ve tedarikçi için okunur.
                    var kritikStok = await GetKritikStokMagazaTedarikciAsync(yardimConn, "Pazarama", magaza, tedarikci?.Trim() ?? string.Empty);

                    // Pazarama barkod değiştirme ayarı
                    KodDegistirAyar pzAyar = await GetPazaramaKodDegistirAyarAsync(yardimConn, magaza, tedarikci);
                    // Each flag is true only when the setting row exists and the field is
                    // non-blank.
                    bool pzRastgele = pzAyar != null && !string.IsNullOrWhiteSpace(pzAyar.RastgeleBarkodTipi);
                    bool pzOn = pzAyar != null && !string.IsNullOrWhiteSpace(pzAyar.OnKod);
                    bool pzArka = pzAyar != null && !string.IsNullOrWhiteSpace(pzAyar.ArkaKod);
                    // The variant setting is compared after lower-casing, so "Evet" in any letter
                    // case enables it.
                    bool pzVaryantDegistir = pzAyar != null
                        && !string.IsNullOrWhiteSpace(pzAyar.VaryantBarkodDegistir)
                        && pzAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

                    using (var klCmd = KVaryantKomutu(yardimConn, tedarikci))
                    {
                        // The pazarama.sqlite connection and command are opened only on the first
                        // random-barcode lookup, so runs without that setting never touch the
                        // file.
                        SQLiteConnection yeniKodConn = null;
                        SQLiteCommand yeniKodCmd = null;
                        Func<string, string> yeniKodBul = kod =>
                        {
                            if (yeniKodCmd == null)
                            {
                                yeniKodConn = new SQLiteConnection(@"Data Source=pazarama.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000");
                                yeniKodConn.Open();
                                yeniKodCmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu
FROM yeni_urun_kodlari
WHERE platform = 'Pazarama'
  AND magaza = @magaza
  AND urun_kodu = @urunKodu
  AND tedarikci = @tedarikci
LIMIT 1;", yeniKodConn);
                                yeniKodCmd.Parameters.Add("@magaza", System.Data.DbType.String).Value = magaza;
                                yeniKodCmd.Parameters.Add("@urunKodu", System.Data.DbType.String);
                                yeniKodCmd.Parameters.Add("@tedarikci", System.Data.DbType.String).Value = tedarikci;
                            }
                            yeniKodCmd.Parameters["@urunKodu"].Value = (kod ?? "").Trim();
                            // Returns null when no mapping row exists. Callers then keep the
                            // original code.
                            return yeniKodCmd.ExecuteScalar()?.ToString();
                        };

                        // ana ürün: rastgele barkod, yoksa ön/arka kod
                        // varyant ise "Varyant barkod" ayarina bakilir; yalniz "Evet" ise degistirilir
                        Func<string, bool, string> pzKodUret = (orijinal, varyant) =>
                        {
                            // An empty result means the product has no usable code, and callers
                            // skip it.
                            if (string.IsNullOrWhiteSpace(orijinal)) return "";
                            string uretilen = orijinal.Trim();
                            // With no settings row, the trimmed original code is used after
                            // TruncateCode.
                            if (pzAyar == null) return TruncateCode(uretilen);

                            if (!varyant)
                            {
                                // For a main product the random mapping takes priority over prefix
                                // and suffix. If no mapping is found, the original code is kept,
                                // not a prefixed one.
                                if (pzRastgele)
                                {
                                    string y = yeniKodBul(uretilen);
                                    if (!string.IsNullOrWhiteSpace(y)) uretilen = y.Trim();
                                }
                                else if (pzOn || pzArka)
                                {
                                    // Example: OnKod "A", ArkaKod "Z" and code "123" give "A123Z"
                                    // before TruncateCode. Either part may be used alone.
                                    uretilen = (pzOn ? pzAyar.OnKod : "") + uretilen + (pzArka ? pzAyar.ArkaKod : "");
                                }
                                return TruncateCode(uretilen);
                            }

                            // Variant codes are left as they are unless the variant setting is
                            // enabled.
                            if (!pzVaryantDegistir) return TruncateCode(uretilen);

                            // For variants, prefix and suffix apply only when no random barcode
                            // type is set, which matches the main-product order.
                            if (!pzRastgele && (pzOn || pzArka))
                            {
                                uretilen = (pzOn ? pzAyar.OnKod : "") + uretilen + (pzArka ? pzAyar.ArkaKod : "");
                                return TruncateCode(uretilen);
                            }

                            if (pzRastgele)
                            {
                                string y = yeniKodBul(uretilen);
                                if (!string.IsNullOrWhiteSpace(y)) uretilen = y.Trim();
                            }
                            return TruncateCode(uretilen);
                        };

                        // A target is written only for codes whose listing was stored by the
                        // listing pass for this store.
                        string varKomut = "SELECT 1 FROM pz_ilan WHERE magaza = @m AND kod = @k LIMIT 1;";

                        // Ilan varligi ve hedef yazimi icin iki hazir komut kullanilir.
                        using (var varMi = new SQLiteCommand(varKomut, karsi))
                        using (var ekle = new SQLiteCommand(@"
INSERT INTO pz_hedef (magaza, kod, tedarikci, urun_kodu, varyant, ana_kod, stok, satis, liste)
VALUES (@m, @k, @t, @u, @v, @a, @st, @sf, @lf);", karsi))
                        {
                            varMi.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                            var vK = varMi.Parameters.Add("@k", System.Data.DbType.String);

                            ekle.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                            var eK = ekle.Parameters.Add("@k", System.Data.DbType.String);
                            ekle.Parameters.Add("@t", System.Data.DbType.String).Value = tedarikci;
                            var eU = ekle.Parameters.Add("@u", System.Data.DbType.String);
                            var eV = ekle.Parameters.Add("@v", System.Data.DbType.Int32);
                            var eA = ekle.Parameters.Add("@a", System.Data.DbType.String);
                            var eSt = ekle.Parameters.Add("@st", System.Data.DbType.Int32);
                            var eSf = ekle.Parameters.Add("@sf", System.Data.DbType.Double);
                            var eLf = ekle.Parameters.Add("@lf", System.Data.DbType.Double);

                            Func<string, bool> ilaniVar = kod =>
                            {
                                vK.Value = kod;
                                return varMi.ExecuteScalar() != null;
                            };

                            // Targets are buffered and written 500 at a time, each batch in a
                            // single transaction, to avoid one commit per row.
                            var bekleyenler = new List<N11Hedef>();
                            Action yaz = () =>
                            {
                                if (bekleyenler.Count == 0) return;
                                using (var islem = karsi.BeginTransaction())
                                {
                                    // The insert command is bound to the batch transaction and
                                    // unbound after the commit so it is not left tied to a
                                    // finished transaction.
                                    ekle.Transaction = islem;
                                    foreach (var h in bekleyenler)
                                    {
                                        eK.Value = h.StokKodu;
                                        eU.Value = h.UrunKodu;
                                        eV.Value = h.Varyant ? 1 : 0;
                                        // A null AnaKod is stored as a database NULL.
                                        eA.Value = (object)h.AnaKod ?? DBNull.Value;
                                        eSt.Value = h.Stok;
                                        eSf.Value = N11KDb(h.Satis);
                                        eLf.Value = N11KDb(h.Liste);
                                        ekle.ExecuteNonQuery();
                                    }
                                    islem.Commit();
                                }
                                ekle.Transaction = null;
                                bekleyenler.Clear();
                            };
                            Action<N11Hedef> hedefEkle = h =>
                            {
                                bekleyenler.Add(h);
                                // IlaniOlan counts every queued target, which covers blacklisted
                                // and unpriced items too, because they are queued with zero stock.
                                sayac.IlaniOlan++;
                                if (bekleyenler.Count >= 500) yaz();
                            };

                            Action<string> fiyatYok = metin =>
                            {
                                sayac.FiyatYok++;
                                // Every product without a price is counted, but only the first ten
                                // descriptions are kept as samples.
                                if (sayac.FiyatYokOrnek.Count < 10) sayac.FiyatYokOrnek.Add(metin);
                            };

                            try
                            {
                                // Ordering by rowid keeps the product order stable, so the sample
                                // lists always pick the same first entries.
                                string urunSql = @"
SELECT urun_kodu, stok, fiyat, piyasa_fiyati, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid";

                                using (var cmd = new SQLiteCommand(urunSql, conn))
                                {
                                    cmd.Parameters.AddWithValue("@kaynak", tedarikci);

                                    using (SQLiteDataReader rdr = (SQLiteDataReader)(await cmd.ExecuteReaderAsync().ConfigureAwait(false)))
                                    {
                                        while (await rdr.ReadAsync().ConfigureAwait(false))
                                        {
                                            // Okunan counts every product row, including rows with
                                            // a blank code that are skipped next.
                                            sayac.Okunan++;

                                            string urunKodu = (rdr["urun_kodu"]?.ToString() ?? "").Trim();
                                            if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                            string kategoriYolu = (rdr["kategori_yolu"]?.ToString() ?? "").Trim();

                                            // The main code is built even for products with
                                            // variants, because each variant row stores it as
                                            // AnaKod.
                                            string anaKod = pzKodUret(urunKodu, false);
                                            if (sayac.OrnekKodlar.Count < 3 && !string.IsNullOrWhiteSpace(anaKod)) sayac.OrnekKodlar.Add(anaKod);

                                            // Each variant tuple gives code (Item1), stock (Item2)
                                            // and price (Item3), as used below.
                                            var varyantlar = KVaryantlariOku(klCmd, urunKodu);

                                            if (varyantlar == null || varyantlar.Count == 0)
                                            {
                                                // A product with no variants is skipped when its
                                                // code is blank or has no listing in pz_ilan.
                                                if (string.IsNullOrWhiteSpace(anaKod) || !ilaniVar(anaKod)) continue;

                                                int stok;
                                                // A stock value that cannot be parsed leaves stok at
                                                // 0.
                                                int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);

                                                bool kara = karaListe.Contains(urunKodu);
                                                if (kara || stok < 0) stok = 0;
                                                // Stock at or below the critical level is zeroed.
                                                // Example: with critical stock 5, a stock of 5
                                                // becomes 0 and a stock of 6 stays 6.
                                                if (kritikStok > 0 && stok <= kritikStok) stok = 0;

                                                decimal satisTaban = PzKOndalikOku(rdr["fiyat"]);
                                                decimal liste = PzKOndalikOku(rdr["piyasa_fiyati"]);

                                                decimal? hedef = null;
                                                // Blacklisted products skip the brand and price
                                                // lookups entirely. They are still queued, with zero
                                                // stock and null prices.
                                                if (!kara)
                                                {
                                                    var marka = await GetProductBrandFromUrunTablosuAsync(yardimConn, tedarikci, urunKodu);
                                                    hedef = await PzKHedefFiyatAsync(yardimConn, magaza, tedarikci, kategoriYolu, marka, satisTaban);
                                                    if (!hedef.HasValue) fiyatYok(urunKodu + " (" + kategoriYolu + " / " + marka + ")");
                                                }
                                                bool uygun = hedef.HasValue && hedef.Value > 0;
                                                decimal? hedefLf = null;
                                                if (uygun)
                                                {
                                                    hedef = N11KYuvarla(hedef.Value);
                                                    // The list price is never below the target. Example:
                                                    // a target of 120 with a market price of 100 gives a
                                                    // list price of 120, and both values go through
                                                    // N11KYuvarla.
                                                    hedefLf = N11KYuvarla(liste < hedef.Value ? hedef.Value : liste);
                                                }

                                                // Without a positive target price, the row gets zero
                                                // stock and NULL prices instead of being left out.
                                                hedefEkle(new N11Hedef
                                                {
                                                    StokKodu = anaKod,
                                                    UrunKodu = urunKodu,
                                                    Varyant = false,
                                                    AnaKod = anaKod,
                                                    Stok = uygun && !kara ? stok : 0,
                                                    Satis = uygun ? (decimal?)hedef : null,
                                                    Liste = uygun ? (decimal?)hedefLf : null
                                                });
                                            }
                                            else
                                            {
                                                // The brand is looked up at most once per product,
                                                // on the first variant that is not blacklisted, and
                                                // then reused for its other variants.
                                                string urunMarka = null;
                                                // Variants take their list price from the parent
                                                // product's market price, not from the variant row.
                                                decimal anaPiyasa = PzKOndalikOku(rdr["piyasa_fiyati"]);

                                                foreach (var v in varyantlar)
                                                {
                                                    string varyantKodu = pzKodUret(v.Item1, true);
                                                    if (string.IsNullOrWhiteSpace(varyantKodu) || !ilaniVar(varyantKodu)) continue;

                                                    int stok = v.Item2;
                                                    // A variant is blacklisted when either its own code
                                                    // or its parent's code is on the list.
                                                    bool kara = karaListe.Contains(v.Item1) || karaListe.Contains(urunKodu);
                                                    if (kara || stok < 0) stok = 0;
                                                    if (kritikStok > 0 && stok <= kritikStok) stok = 0;

                                                    decimal? hedef = null;
                                                    if (!kara)
                                                    {
                                                        if (urunMarka == null)
                                                        {
                                                            urunMarka = await GetProductBrandFromUrunTablosuAsync(yardimConn, tedarikci, urunKodu);
                                                        }
                                                        // A variant's target price is based on its own
                                                        // price, with the parent's category path and brand.
                                                        hedef = await PzKHedefFiyatAsync(yardimConn, magaza, tedarikci, kategoriYolu, urunMarka, PzKOndalikOku(v.Item3));
                                                        if (!hedef.HasValue) fiyatYok(urunKodu + " / " + v.Item1 + " (" + kategoriYolu + " / " + urunMarka + ")");
                                                    }
                                                    bool uygun = hedef.HasValue && hedef.Value > 0;
                                                    if (uygun) hedef = N11KYuvarla(hedef.Value);

                                                    hedefEkle(new N11Hedef
                                                    {
                                                        StokKodu = varyantKodu,
                                                        UrunKodu = urunKodu,
                                                        Varyant = true,
                                                        AnaKod = anaKod,
                                                        Stok = uygun && !kara ? stok : 0,
                                                        Satis = uygun ? (decimal?)hedef : null,
                                                        Liste = uygun ? (decimal?)N11KYuvarla(anaPiyasa < hedef.Value ? hedef.Value : anaPiyasa) : null
                                                    });
                                                }
                                                urunMarka = null;
                                            }
                                        }
                                    }
                                }

                                // Writes whatever is left in the buffer after the last full batch
                                // of 500.
                                yaz();
                            }
                            finally
                            {
                                // On an exception, unwritten buffered targets are dropped. Batches
                                // already committed stay in pz_hedef.
                                bekleyenler.Clear();
                                klCmd.Dispose();
                                yeniKodCmd?.Dispose();
                                yeniKodConn?.Dispose();
                            }
                        }
                    }
                }
            }

            // Counters reflect all products read before the method ended.
            return sayac;
        }
    }
}
