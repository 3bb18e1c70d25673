/*
 * Loads a store's N11 listings into a local SQLite file and then builds per-code stock and price
 * targets for one supplier's catalog against those listings. N11IlanlariCekAsync reads the N11
 * product query page by page and writes each listing into n11_ilan, committing one transaction per
 * page. N11IlanSayisi counts the stored listings of a store. N11HedefleriYazAsync walks the
 * supplier's rows in urun_tablosu, turns each product or variant code into the code used on N11,
 * and writes a row to n11_hedef in batches only when that code is found in n11_ilan. Target prices
 * come from N11KHedefFiyatAsync. Listings for the store should therefore be loaded before targets
 * are built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // =====================================================================
        //  N11 KARŞILAŞTIRMA
        //
        //  Mağazanın N11 ilanları n11_ilan tablosuna okunur; ardından tedarikçi
        //  kataloğundaki her ürün (ve varyantı) için, mağazada ilanı varsa,
        //  hedef fiyat/liste fiyatı/stok hesaplanıp n11_hedef tablosuna yazılır.
        //  İlanı olmayan ürün için fiyat hiç hesaplanmaz.
        //    • Kara liste (kara_liste, platform = 'N11') ürünlerinin stoğu 0,
        //      fiyatı boş yazılır.
        //    • Kritik stok altındaki stoklar 0 yazılır.
        //    • Kod değiştirme ayarı (rastgele / ön-arka kod) ana koda, "evet"
        //      ise varyant barkodlarına da uygulanır.
        // =====================================================================

        private const string N11KarsilastirmaDb =
            "Data Source=n11_karsilastirma.sqlite;Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;";
        // N11 saatlik limiti (TASK_ERR_010) dolduğunda beklenen süre: 10 dakika.
        private const int N11LimitBeklemeMs = 600000;

        /// <summary>
        /// Returns (completed, listings read, total reported by N11 or -1). The flag is false when
        /// the store answers 401/403 or when a page still fails after three attempts. Pages
        /// committed before such a stop stay in n11_ilan, and this method deletes no older rows.
        /// </summary>
        private async Task<Tuple<bool, int, long>> N11IlanlariCekAsync(string magaza, string magazaAdi,
                                                                       string appKey, string appSecret)
        {
            int okunan = 0;
            // -1 means the API has not yet reported totalElements. The progress log hides the
            // total while it stays at -1.
            long toplam = -1;
            using (HttpClient http = new HttpClient())
            {
                // Each request may take up to 90 seconds before it counts as a failed attempt.
                http.Timeout = TimeSpan.FromSeconds(90);
                using (SQLiteConnection conn = new SQLiteConnection(N11KarsilastirmaDb))
                {
                    // The credentials go into the default headers, so every page request carries
                    // them.
                    http.DefaultRequestHeaders.Add("appkey", appKey);
                    http.DefaultRequestHeaders.Add("appsecret", appSecret);
                    conn.Open();
                    // Pages are zero-based. The 100000 cap only ends the loop if no stop signal
                    // ever arrives.
                    int sayfa = 0;

                    while (sayfa < 100000)
                    {
                        string url = "https://api.n11.com/ms/product-query?page=" + sayfa + "&size=" + 100;
                        JObject yanit = null;
                        string sonHata = null;
                        // Each page gets up to three attempts. A non-success status or any
                        // exception, including a JSON parse error, records sonHata and leads to
                        // another attempt.
                        for (int deneme = 1; deneme <= 3; deneme++)
                        {
                            try
                            {
                                using (HttpResponseMessage res = await http.GetAsync(url).ConfigureAwait(false))
                                {
                                    string gelen = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                                    int yetkiKod = (int)res.StatusCode;
                                    // Authorization failures are not retried, because a disabled
                                    // or unauthorized store would fail the same way on every
                                    // attempt.
                                    if (yetkiKod == 401 || yetkiKod == 403)
                                    {
                                        N11KLog("[N11][KARŞILAŞTIRMA][İPTAL] " + magazaAdi + " → Mağaza API'si pasif veya yetkisiz (HTTP " + yetkiKod + "). Mağaza atlandı.");
                                        return Tuple.Create(false, okunan, toplam);
                                    }
                                    if (res.IsSuccessStatusCode)
                                    {
                                        yanit = JObject.Parse(gelen);
                                        break;
                                    }
                                    // Only the first 200 characters or so of the body are kept,
                                    // and only the last attempt's error reaches the log.
                                    sonHata = "HTTP " + yetkiKod + " " + HbKisalt(gelen ?? "", 200);
                                }
                            }
                            catch (Exception ex)
                            {
                                sonHata = ex.Message;
                            }
                            if (deneme < 3)
                            {
                                // The wait is 5 s after the first failure and 30 s after the
                                // second, with no wait after the third. A failing page therefore
                                // costs at least 35 s of delay plus any timeouts.
                                await Task.Delay(deneme == 1 ? 5000 : 30000).ConfigureAwait(false);
                            }
                        }
                        if (yanit == null)
                        {
                            N11KLog("[N11][KARŞILAŞTIRMA][HATA] " + magazaAdi + " → N11 ilan listesinin " + (sayfa + 1) + ". sayfası 3 denemede okunamadı (" + sonHata + "). Liste yarım kaldığı için bu mağaza bu turda güncellenmedi.");
                            return Tuple.Create(false, okunan, toplam);
                        }
                        // The total is taken only from the first response that carries a parseable
                        // totalElements. Later pages cannot change it.
                        if (toplam < 0 && long.TryParse((yanit["totalElements"]) == null ? null : yanit["totalElements"].ToString(), out long toplamOku))
                        {
                            toplam = toplamOku;
                        }
                        JArray icerik = (yanit["content"]) as JArray;
                        // A missing or empty content array is treated as the end of the list.
                        if (icerik == null || icerik.Count == 0) break;

                        // Committing per page means a later failure keeps every page already read.
                        // The command and its parameters are reused for each listing in the page.
                        using (SQLiteTransaction tr = conn.BeginTransaction())
                        {
                            using (SQLiteCommand komut = conn.CreateCommand())
                            {
                                komut.Transaction = tr;
                                // INSERT OR REPLACE replaces an existing row only when the new row
                                // conflicts with a uniqueness constraint on n11_ilan. Otherwise it
                                // adds a row.
                                komut.CommandText = @"
INSERT OR REPLACE INTO n11_ilan (magaza, stok_kodu, grup_kodu, adet, satis, liste)
VALUES (@m, @s, @g, @a, @sf, @lf);";
                                SQLiteParameter pM = komut.Parameters.Add("@m", DbType.String);
                                SQLiteParameter pS = komut.Parameters.Add("@s", DbType.String);
                                SQLiteParameter pG = komut.Parameters.Add("@g", DbType.String);
                                SQLiteParameter pA = komut.Parameters.Add("@a", DbType.Int32);
                                SQLiteParameter pSf = komut.Parameters.Add("@sf", DbType.Double);
                                SQLiteParameter pLf = komut.Parameters.Add("@lf", DbType.Double);

                                foreach (JToken ilan in icerik)
                                {
                                    string stokKodu = ilan["stockCode"] == null ? null : ilan["stockCode"].ToString();
                                    // Listings without a stock code cannot be matched to a catalog
                                    // code, so they are skipped. They are still counted in okunan,
                                    // which adds the whole page size.
                                    if (string.IsNullOrWhiteSpace(stokKodu)) continue;
                                    int? adet = N11KTamsayi(ilan["quantity"]);

                                    pM.Value = magaza;
                                    pS.Value = stokKodu.Trim();
                                    // An absent productMainId is stored as NULL rather than an
                                    // empty string.
                                    pG.Value = (object)(ilan["productMainId"] == null ? null : ilan["productMainId"].ToString().Trim()) ?? DBNull.Value;
                                    pA.Value = adet.HasValue ? (object)adet.Value : DBNull.Value;
                                    pSf.Value = N11KDb(N11KOndalik(ilan["salePrice"]));
                                    pLf.Value = N11KDb(N11KOndalik(ilan["listPrice"]));
                                    komut.ExecuteNonQuery();
                                }
                                tr.Commit();
                            }
                        }
                        okunan += icerik.Count;

                        JToken son = yanit["last"];
                        // Stops only when last is a real JSON boolean true. A string "true" is
                        // ignored, and the totalPages check below then decides.
                        if (son != null && son.Type == JTokenType.Boolean && son.Value<bool>()) break;
                        int toplamSayfa;
                        // For example, with totalPages = 3 the loop stops after reading sayfa 2. A
                        // missing or zero totalPages leaves the decision to the empty-page and
                        // last checks.
                        if (int.TryParse(yanit["totalPages"] == null ? null : yanit["totalPages"].ToString(), out toplamSayfa)
                            && toplamSayfa > 0 && sayfa + 1 >= toplamSayfa)
                        {
                            break;
                        }
                        // A progress line is written every 20 pages.
                        if ((sayfa + 1) % 20 == 0)
                        {
                            N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → " + okunan + " ilan okundu" + (toplam > 0 ? " / " + toplam : "") + "...");
                        }
                        sayfa++;
                    }
                }
            }
            return Tuple.Create(true, okunan, toplam);
        }

        /// <summary>
        /// Counts the n11_ilan rows for one store on a fresh connection to the comparison file.
        /// </summary>
        private static int N11IlanSayisi(string magaza)
        {
            using (SQLiteConnection conn = new SQLiteConnection(N11KarsilastirmaDb))
            {
                conn.Open();
                using (SQLiteCommand komut = new SQLiteCommand("SELECT COUNT(*) FROM n11_ilan WHERE magaza = @m;", conn))
                {
                    komut.Parameters.AddWithValue("@m", magaza);
                    return Convert.ToInt32(komut.ExecuteScalar());
                }
            }
        }

        // Fiyat kuralı sırası: kategori → marka → tip Aralıklı → tip Sabit.
        private async Task<decimal?> N11KHedefFiyatAsync(SQLiteConnection conn, string magaza, string tedarikci,
                                                        string kategoriYolu, string marka, decimal tabanFiyat)
        {
            // A base price of zero or less, including an unparsed price that became 0, gives no
            // target price. Callers then count it as missing a profit rate.
            if (tabanFiyat <= 0) return null;
            // The first rule source that yields a value wins. If only a brand rule matches, the
            // two type rules are never queried.
            decimal? hedefFiyat = await GetAdjustedPriceAsync(conn, "N11", magaza, tedarikci, "kategori", kategoriYolu, tabanFiyat);
            if (!hedefFiyat.HasValue) hedefFiyat = await GetAdjustedPriceAsync(conn, "N11", magaza, tedarikci, "marka", marka, tabanFiyat);
            if (!hedefFiyat.HasValue) hedefFiyat = await GetAdjustedPriceAsync(conn, "N11", magaza, tedarikci, "tip", "Aralıklı", tabanFiyat);
            if (!hedefFiyat.HasValue) hedefFiyat = await GetAdjustedPriceAsync(conn, "N11", magaza, tedarikci, "tip", "Sabit", tabanFiyat);
            return hedefFiyat;
        }

        /// <summary>
        /// Builds n11_hedef rows for one store and supplier and returns counters: rows read, rows
        /// queued with a listing, rows lacking a price rule with up to 10 examples, and up to 3
        /// sample main codes.
        /// </summary>
        private async Task<N11HedefSayaci> N11HedefleriYazAsync(string magaza, string tedarikci)
        {
            N11HedefSayaci sayac = new N11HedefSayaci();
            // The blacklist is matched case-insensitively on trimmed codes. Blank codes are
            // dropped, so a blank product code can never be blacklisted.
            HashSet<string> karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (SQLiteCommand klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'N11' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magaza);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (System.Data.Common.DbDataReader klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            string urunKoduKara = klRdr["urun_kodu"] == null ? null : klRdr["urun_kodu"].ToString();
                            if (!string.IsNullOrWhiteSpace(urunKoduKara)) karaListe.Add(urunKoduKara.Trim());
                        }
                    }
                }
            }

            // Declared outside the using blocks because the lookup lambda creates them lazily on
            // first use. The finally block below disposes them only if they were created.
            SQLiteConnection yeniKodConn = null;
            SQLiteCommand yeniKodCmd = null;
            // Two connections to the same catalog file let the catalog reader on klConn stay open
            // while price-rule, critical-stock, settings and variant queries run on fiyatConn.
            using (SQLiteConnection klConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (SQLiteConnection fiyatConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (SQLiteConnection karsi = new SQLiteConnection(N11KarsilastirmaDb))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                await fiyatConn.OpenAsync().ConfigureAwait(false);
                karsi.Open();

                // A critical stock of 0 or less disables the threshold check below.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(fiyatConn, "N11", magaza, tedarikci);
                KodDegistirAyar kodAyar = await GetN11KodDegistirAyarAsync(fiyatConn, magaza, tedarikci);
                using (SQLiteCommand klCmd = KVaryantKomutu(fiyatConn, tedarikci))
                {
                    // A setting counts as present only when non-blank. Variant barcodes are
                    // rewritten only when VaryantBarkodDegistir is "evet" in any letter case.
                    bool rastgeleVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                    bool onVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                    bool arkaVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
                    bool varyantDegistir = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir)
                                           && kodAyar.VaryantBarkodDegistir.Equals("evet", StringComparison.OrdinalIgnoreCase);

                    // Looks up the stored replacement code for a code in n11.sqlite. The
                    // connection and prepared command are created once and reused. Any error or
                    // missing row yields null, and callers then keep the original code.
                    Func<string, string> yeniKodBul = kod =>
                    {
                        try
                        {
                            if (yeniKodCmd == null)
                            {
                                yeniKodConn = new SQLiteConnection("Data Source=n11.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000");
                                yeniKodConn.Open();
                                yeniKodCmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform = 'N11' AND magaza = @m AND urun_kodu = @u AND tedarikci = @t
LIMIT 1;", yeniKodConn);
                                yeniKodCmd.Parameters.Add("@m", DbType.String).Value = magaza;
                                yeniKodCmd.Parameters.Add("@u", DbType.String);
                                yeniKodCmd.Parameters.Add("@t", DbType.String).Value = tedarikci;
                            }
                            yeniKodCmd.Parameters["@u"].Value = kod;
                            object sonuc = yeniKodCmd.ExecuteScalar();
                            return sonuc == null ? null : sonuc.ToString();
                        }
                        catch
                        {
                            return null;
                        }
                    };

                    // The random-code mapping takes precedence over the prefix and suffix
                    // settings, which are then ignored. For example, with OnKod "AB", ArkaKod "X"
                    // and no random type, code "123" becomes "AB123X".
                    Func<string, string> anaKodUret = kod =>
                    {
                        if (rastgeleVar)
                        {
                            string yeni = yeniKodBul(kod);
                            return !string.IsNullOrWhiteSpace(yeni) ? yeni : kod;
                        }
                        if (onVar || arkaVar)
                        {
                            return (onVar ? kodAyar.OnKod : "") + kod + (arkaVar ? kodAyar.ArkaKod : "");
                        }
                        return kod;
                    };

                    // Same rules as the main code, but applied only when variant rewriting is
                    // enabled. Otherwise the supplier barcode is used unchanged.
                    Func<string, string> varyantKodUret = barkod =>
                    {
                        if (!varyantDegistir)
                        {
                            return barkod;
                        }
                        if (rastgeleVar)
                        {
                            string yeni = yeniKodBul(barkod);
                            return !string.IsNullOrWhiteSpace(yeni) ? yeni : barkod;
                        }
                        if (onVar || arkaVar)
                        {
                            return (onVar ? kodAyar.OnKod : "") + barkod + (arkaVar ? kodAyar.ArkaKod : "");
                        }
                        return barkod;
                    };

                    string ilanVarMiSql = @"SELECT 1 FROM n11_ilan WHERE magaza = @m AND stok_kodu = @s LIMIT 1;";
                    string hedefEkleSql = @"
INSERT INTO n11_hedef (magaza, stok_kodu, tedarikci, urun_kodu, varyant, ana_kod, stok, satis, liste)
VALUES (@m, @s, @t, @u, @v, @a, @st, @sf, @lf);";
                    using (SQLiteCommand varMi = new SQLiteCommand(ilanVarMiSql, karsi))
                    using (SQLiteCommand ekle = new SQLiteCommand(hedefEkleSql, karsi))
                    {
                        varMi.Parameters.Add("@m", DbType.String).Value = magaza;
                        SQLiteParameter vS = varMi.Parameters.Add("@s", DbType.String);
                        ekle.Parameters.Add("@m", DbType.String).Value = magaza;
                        SQLiteParameter eS = ekle.Parameters.Add("@s", DbType.String);
                        ekle.Parameters.Add("@t", DbType.String).Value = tedarikci;
                        SQLiteParameter eU = ekle.Parameters.Add("@u", DbType.String);
                        SQLiteParameter eV = ekle.Parameters.Add("@v", DbType.Int32);
                        SQLiteParameter eA = ekle.Parameters.Add("@a", DbType.String);
                        SQLiteParameter eSt = ekle.Parameters.Add("@st", DbType.Int32);
                        SQLiteParameter eSf = ekle.Parameters.Add("@sf", DbType.Double);
                        SQLiteParameter eLf = ekle.Parameters.Add("@lf", DbType.Double);

                        // A code has a listing when the store has an n11_ilan row with exactly
                        // that stock code. The comparison uses the rewritten code, not the
                        // supplier code.
                        Func<string, bool> ilaniVar = kod =>
                        {
                            vS.Value = kod;
                            return varMi.ExecuteScalar() != null;
                        };

                        // Targets are buffered and written 500 at a time, each batch in its own
                        // transaction on the comparison connection.
                        List<N11Hedef> bekleyenler = new List<N11Hedef>();
                        Action yaz = () =>
                        {
                            if (bekleyenler.Count == 0) return;
                            using (SQLiteTransaction tr = karsi.BeginTransaction())
                            {
                                ekle.Transaction = tr;
                                foreach (N11Hedef h in bekleyenler)
                                {
                                    eS.Value = h.StokKodu;
                                    eU.Value = h.UrunKodu;
                                    eV.Value = h.Varyant ? 1 : 0;
                                    eA.Value = (object)h.AnaKod ?? DBNull.Value;
                                    eSt.Value = h.Stok;
                                    eSf.Value = N11KDb(h.Satis);
                                    eLf.Value = N11KDb(h.Liste);
                                    ekle.ExecuteNonQuery();
                                }
                                tr.Commit();
                            }
                            // The transaction is detached after commit so the next batch can
                            // attach a new one.
                            ekle.Transaction = null;
                            bekleyenler.Clear();
                        };

                        // IlaniOlan is counted when a target is queued, so rows still buffered
                        // when an exception occurs are already counted but never written.
                        Action<N11Hedef> hedefEkle = hedef =>
                        {
                            bekleyenler.Add(hedef);
                            sayac.IlaniOlan++;
                            if (bekleyenler.Count >= 500) yaz();
                        };

                        // Every missing price is counted, but only the first 10 descriptions are
                        // kept as examples.
                        Action<string> karOraniYok = metin =>
                        {
                            sayac.KarOraniYok++;
                            if (sayac.KarOraniYokOrnek.Count < 10)
                            {
                                sayac.KarOraniYokOrnek.Add(metin);
                            }
                        };

                        try
                        {
                            // Ordering by rowid keeps the catalog walk, and so the sample codes,
                            // in insertion order.
                            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT urun_kodu, kategori_yolu, marka, fiyat, piyasa_fiyati, stok
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid", klConn))
                            {
                                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                                using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                                {
                                    while (await rdr.ReadAsync().ConfigureAwait(false))
                                    {
                                        // Okunan counts every catalog row, including those skipped
                                        // for a blank product code.
                                        sayac.Okunan++;
                                        string urunKodu = rdr["urun_kodu"] == null ? "" : rdr["urun_kodu"].ToString();
                                        if (string.IsNullOrWhiteSpace(urunKodu)) continue;
                                        string kategoriYolu = rdr["kategori_yolu"] == null ? "" : rdr["kategori_yolu"].ToString();
                                        string marka = rdr["marka"] == null ? "" : rdr["marka"].ToString();
                                        decimal tabanFiyat;
                                        // Unparseable or missing prices and stock leave the out
                                        // values at 0, which then means no target price or zero
                                        // stock.
                                        decimal.TryParse(rdr["fiyat"] == null ? null : rdr["fiyat"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out tabanFiyat);
                                        decimal piyasaFiyat;
                                        decimal.TryParse(rdr["piyasa_fiyati"] == null ? null : rdr["piyasa_fiyati"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out piyasaFiyat);
                                        int stok;
                                        int.TryParse(rdr["stok"] == null ? null : rdr["stok"].ToString(), out stok);

                                        string anaKod = anaKodUret(urunKodu);
                                        if (sayac.OrnekKodlar.Count < 3 && !string.IsNullOrWhiteSpace(anaKod))
                                        {
                                            sayac.OrnekKodlar.Add(anaKod);
                                        }

                                        // Each variant is read as (barcode, stock, price text). An
                                        // empty list means the product is handled as a simple
                                        // product under its main code.
                                        List<ValueTuple<string, int, string>> varyantlar = KVaryantlariOku(klCmd, urunKodu);
                                        if (varyantlar.Count == 0)
                                        {
                                            // Basit ürün: yalnızca ana kodun ilanı varsa hedef yazılır.
                                            if (!string.IsNullOrWhiteSpace(anaKod) && ilaniVar(anaKod))
                                            {
                                                // Stock is clamped to 0..999999, and stock at or
                                                // below a positive critical level becomes 0. For
                                                // example, with kritikStok 5, a stock of 5 is
                                                // written as 0 and a stock of 6 stays 6.
                                                if (stok > 999999) stok = 999999;
                                                if (stok < 0) stok = 0;
                                                if (kritikStok > 0 && stok <= kritikStok) stok = 0;
                                                bool kara = karaListe.Contains(urunKodu);
                                                // Blacklisted products skip the price lookup
                                                // entirely and are not counted as missing a rule.
                                                decimal? fAna = kara ? (decimal?)null : await N11KHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, marka, tabanFiyat);
                                                if (!kara && !fAna.HasValue) karOraniYok(urunKodu + " (" + kategoriYolu + " / " + marka + ")");
                                                bool fAnaVar = fAna.HasValue && fAna.Value > 0;
                                                decimal? lAna = null;
                                                if (fAnaVar)
                                                {
                                                    fAna = N11KYuvarla(fAna.Value);
                                                    // List price is the larger of the market price and
                                                    // the target, rounded. With a target of 120 and a
                                                    // market price of 100, both are written as the
                                                    // rounded 120.
                                                    lAna = N11KYuvarla(piyasaFiyat < fAna.Value ? fAna.Value : piyasaFiyat);
                                                }
                                                // Without a positive target price the row is still
                                                // written, but with zero stock and null prices.
                                                // Blacklisted rows are also written with zero stock.
                                                hedefEkle(new N11Hedef
                                                {
                                                    StokKodu = anaKod,
                                                    UrunKodu = urunKodu,
                                                    Varyant = false,
                                                    AnaKod = anaKod,
                                                    Stok = fAnaVar && !kara ? stok : 0,
                                                    Satis = fAnaVar ? fAna : (decimal?)null,
                                                    Liste = fAnaVar ? lAna : (decimal?)null
                                                });
                                            }
                                        }
                                        else
                                        {
                                            // Varyantlı ürün: yalnızca ilanı bulunan varyantlar için hedef yazılır.
                                            List<Tuple<string, string, int, string>> ilanliVaryantlar = new List<Tuple<string, string, int, string>>();
                                            foreach (ValueTuple<string, int, string> varyant in varyantlar)
                                            {
                                                // A variant with a null barcode is treated as an
                                                // empty code, which never matches a listing and is
                                                // skipped.
                                                string nihaiBarkod = varyantKodUret(varyant.Item1 ?? "");
                                                if (!string.IsNullOrWhiteSpace(nihaiBarkod) && ilaniVar(nihaiBarkod))
                                                {
                                                    ilanliVaryantlar.Add(Tuple.Create(varyant.Item1 ?? "", nihaiBarkod, varyant.Item2, varyant.Item3));
                                                }
                                            }
                                            // The main product's target is computed only when at
                                            // least one variant has a listing.
                                            if (ilanliVaryantlar.Count != 0)
                                            {
                                                // When the main base price is 0 or has no rule,
                                                // anaSatis keeps the raw base price, so the list
                                                // floor falls back to that price or the market
                                                // price.
                                                decimal anaSatis = tabanFiyat;
                                                if (tabanFiyat > 0)
                                                {
                                                    decimal? anaHedef = await N11KHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, marka, tabanFiyat);
                                                    if (anaHedef.HasValue) anaSatis = anaHedef.Value;
                                                }
                                                // Each variant's list price is floored by this
                                                // product-level value, while its sale price comes
                                                // from its own base price.
                                                decimal anaListe = piyasaFiyat < anaSatis ? anaSatis : piyasaFiyat;
                                                foreach (Tuple<string, string, int, string> v in ilanliVaryantlar)
                                                {
                                                    string hamBarkod = v.Item1;
                                                    int vStok = v.Item3;
                                                    if (vStok > 999999) vStok = 999999;
                                                    if (vStok < 0) vStok = 0;
                                                    if (kritikStok > 0 && vStok <= kritikStok) vStok = 0;
                                                    // A variant is blacklisted when either the product
                                                    // code or its raw supplier barcode is listed, not
                                                    // the rewritten barcode.
                                                    bool kara = karaListe.Contains(urunKodu) || karaListe.Contains(hamBarkod);
                                                    decimal varyantTaban;
                                                    // A missing or unparsable variant price becomes 0,
                                                    // so that variant gets no target and is counted as
                                                    // lacking a rule.
                                                    decimal.TryParse(v.Item4, NumberStyles.Any, CultureInfo.InvariantCulture, out varyantTaban);
                                                    decimal? fVar = kara ? (decimal?)null : await N11KHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, marka, varyantTaban);
                                                    if (!kara && !fVar.HasValue) karOraniYok(urunKodu + " / " + hamBarkod + " (" + kategoriYolu + " / " + marka + ")");
                                                    bool fVarVar = fVar.HasValue && fVar.Value > 0;
                                                    decimal? lVar = null;
                                                    if (fVarVar)
                                                    {
                                                        fVar = N11KYuvarla(fVar.Value);
                                                        // For example, with anaListe 150 and a variant
                                                        // target of 130, the list price is 150 rounded. With
                                                        // a variant target of 170, both values are 170
                                                        // rounded.
                                                        lVar = N11KYuvarla(anaListe < fVar.Value ? fVar.Value : anaListe);
                                                    }
                                                    hedefEkle(new N11Hedef
                                                    {
                                                        StokKodu = v.Item2,
                                                        UrunKodu = urunKodu,
                                                        Varyant = true,
                                                        AnaKod = anaKod,
                                                        Stok = fVarVar && !kara ? vStok : 0,
                                                        Satis = fVarVar ? fVar : (decimal?)null,
                                                        Liste = fVarVar ? lVar : (decimal?)null
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Flushes the final partial batch of fewer than 500 targets.
                            yaz();
                        }
                        finally
                        {
                            // Releases the variant command and any lazily created code-lookup
                            // resources whether the walk finished or threw.
                            klCmd.Dispose();
                            if (yeniKodCmd != null) yeniKodCmd.Dispose();
                            if (yeniKodConn != null) yeniKodConn.Dispose();
                        }
                    }
                }
            }
            // The counters are returned even when no listing matched, in which case IlaniOlan is
            // 0.
            return sayac;
        }
    }
}
