/*
 * Builds the ÇiçekSepeti comparison in two stages over SQLite files. The first stage reads one
 * supplier's products from urun_tablosu and derives each listing code from the store's code-change
 * settings. It keeps only codes that already have a row in cs_ilan and writes their target stock
 * and sale price into cs_hedef in batches. The second stage joins cs_hedef with cs_ilan and
 * resolves rows that share a stock code into one target. It then writes a row to cs_fark wherever
 * the listing's stock or price differs, so it expects cs_hedef to be filled first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.ServiceModel;
using FuzzySharp;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Net.WebSockets;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using DriveFile = Google.Apis.Drive.v3.Data.File;


namespace Opencart_Pazaryeri_Entegrasyonu

{
    public partial class Ana_form : Form

    {
        // ==================================================================
        //  ÇiçekSepeti — Aşama 1: seçili "mağaza + tedarikçi" için hedef
        //  listesini cs_hedef'e yazar. Hiçbir pazaryeri isteği atmaz.
        // ==================================================================
        private async Task<CsHedefSayaci> CsHedefleriYazAsync(string magaza, string tedarikci)
        {
            // Counters and sample lists filled as rows are processed; the caller receives this
            // object unchanged when the method ends.
            var sayac = new CsHedefSayaci();
            // The set ignores case, so a blacklist entry "ab12" also matches product or variant
            // code "AB12".
            var karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Kara liste: ÇiçekSepeti / mağaza / tedarikçi için
            using (var klConn = new SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText =
                        @"SELECT urun_kodu FROM kara_liste
                          WHERE platform = 'ÇiçekSepeti' AND magaza = @m AND tedarikci = @t";
                    // Only blacklist rows for this store and this supplier on ÇiçekSepeti are
                    // loaded; other platforms' entries have no effect here.
                    klCmd.Parameters.AddWithValue("@m", magaza);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Null or blank codes are dropped and the rest are trimmed before
                            // being added, so stray whitespace in the table does not stop a match.
                            var kk = klRdr["urun_kodu"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(kk)) karaListe.Add(kk.Trim());
                        }
                }
            }

            // Yeni-kod haritası — ilk ihtiyaçta bağlanır, sonda kapatılır
            SQLiteConnection yeniKodConn = null;
            // The lambda yeniKodBul creates these lazily and the finally block disposes them, so
            // no connection to ciceksepeti.sqlite is opened unless a random-barcode lookup
            // actually happens.
            SQLiteCommand yeniKodCmd = null;

            // opencartdb: ürün & fiyat verisi — okuma için WAL
            using (var klConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (var fiyatConn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (var karsi = new SQLiteConnection(CsKarsilastirmaDb))
            {
                // klConn streams the product rows while fiyatConn serves variant, brand, price and
                // threshold lookups, so the two kinds of query use separate connections to the
                // same file.
                await klConn.OpenAsync().ConfigureAwait(false);
                await fiyatConn.OpenAsync().ConfigureAwait(false);
                // The comparison database holds cs_ilan, which is read, and cs_hedef, which is
                // written.
                karsi.Open();

                // Aggressive-stock-control threshold (0 = disabled)
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(fiyatConn, "ÇiçekSepeti", magaza, tedarikci?.Trim() ?? string.Empty);

                // ÇiçekSepeti'ye özgü kod değiştirme ayarları
                var kodAyar = await GetCiceksepetiKodDegistirAyarAsync(fiyatConn, magaza, tedarikci);
                // The variant command is created once on fiyatConn and handed to KVaryantlariOku
                // for every product row.
                using (var klCmd = KVaryantKomutu(fiyatConn, tedarikci))
                {
                    // Each flag is false when kodAyar is null, so when no settings exist none of
                    // the code changes below can apply.
                    var rastgeleVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                    var onVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                    var arkaVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
                    // Variant codes are rewritten only when this setting reads "evet", compared
                    // case-insensitively; any other value leaves variant codes as they are apart
                    // from trimming and truncation.
                    var varyantDegistir = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) &&
                        kodAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

                    // Rastgele barkodda: aktarımda üretilmiş yeni kod yeni_urun_kodlari'ndan okunur
                    Func<string, string> yeniKodBul = kod =>
                    {
                        // Any failure, including a failed open, returns null so the caller keeps
                        // the original code; because yeniKodCmd stays null after a failed open,
                        // the next call tries again.
                        try
                        {
                            // The table is created first if it is missing, so the SELECT below
                            // cannot fail on a fresh file.
                            if (yeniKodCmd == null)
                            {
                                yeniKodConn = new SQLiteConnection("Data Source=ciceksepeti.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000");
                                yeniKodConn.Open();
                                using (var t = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", yeniKodConn)) t.ExecuteNonQuery();
                                // Store and supplier are bound once; only @u changes between
                                // calls.
                                yeniKodCmd = new SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform = 'ÇiçekSepeti' AND magaza = @m AND urun_kodu = @u AND tedarikci = @t
LIMIT 1;", yeniKodConn);
                                yeniKodCmd.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                                yeniKodCmd.Parameters.Add("@u", System.Data.DbType.String);
                                yeniKodCmd.Parameters.Add("@t", System.Data.DbType.String).Value = tedarikci;
                            }
                            yeniKodCmd.Parameters["@u"].Value = (kod ?? "").Trim();
                            // No matching row gives null, which leaves the caller's code
                            // unchanged.
                            return yeniKodCmd.ExecuteScalar()?.ToString();
                        }
                        catch { return null; }
                    };

                    // Ana ve varyant kodu üreticisi
                    Func<string, bool, string> kodUret = (asil, varyantMi) =>
                    {
                        // An empty result tells callers to skip the row, because a blank code
                        // never passes their checks.
                        if (string.IsNullOrWhiteSpace(asil)) return "";
                        var kodLocal = asil.Trim();
                        // Without settings the code is only trimmed and truncated.
                        if (kodAyar == null) return TruncateCode(kodLocal); // CS ayarları yoksa değişiklik yapma
                        if (!varyantMi)
                        {
                            // Random barcode takes precedence over prefix and suffix; when no
                            // mapping exists, the trimmed original is used. Example: OnKod "CS-",
                            // ArkaKod "-X" and code "A1" give "CS-A1-X" when random barcode is
                            // off.
                            if (rastgeleVar)
                            {
                                var eslesen = yeniKodBul(kodLocal);
                                if (!string.IsNullOrWhiteSpace(eslesen)) kodLocal = eslesen.Trim();
                            }
                            else if (onVar || arkaVar)
                            {
                                kodLocal = (onVar ? kodAyar.OnKod : "") + kodLocal + (arkaVar ? kodAyar.ArkaKod : "");
                            }
                            return TruncateCode(kodLocal);
                        }
                        // Varyant kodu — yalnızca varyant barkod değiştirme açıksa
                        if (!varyantDegistir) return TruncateCode(kodLocal);
                        // For variants the same precedence holds: prefix and suffix only when
                        // random barcode is off, otherwise the stored new code if one exists.
                        if (!rastgeleVar && (onVar || arkaVar))
                            return TruncateCode((onVar ? kodAyar.OnKod : "") + kodLocal + (arkaVar ? kodAyar.ArkaKod : ""));
                        if (rastgeleVar)
                        {
                            var eslesen = yeniKodBul(kodLocal);
                            if (!string.IsNullOrWhiteSpace(eslesen)) kodLocal = eslesen.Trim();
                        }
                        return TruncateCode(kodLocal);
                    };

                    // The finally block releases the lazily opened yeni_urun_kodlari connection
                    // even when reading or writing throws.
                    try
                    {
                        // Yalnız ilanı olan stok kodları hedefe yazılır
                        using (var varMi = new SQLiteCommand(
                            "SELECT 1 FROM cs_ilan WHERE magaza = @m AND stok_kodu = @s LIMIT 1;", karsi))
                        using (var ekle = new SQLiteCommand(
                            @"INSERT INTO cs_hedef (magaza, stok_kodu, tedarikci, urun_kodu, varyant, ana_kod, stok, satis)
VALUES (@m, @s, @t, @u, @v, @a, @st, @sf);", karsi))
                        {
                            // Parameters are added once and only their values change per row, so
                            // the two commands are reused for every product.
                            varMi.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                            var vS = varMi.Parameters.Add("@s", System.Data.DbType.String);

                            ekle.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                            var eS = ekle.Parameters.Add("@s", System.Data.DbType.String);
                            ekle.Parameters.Add("@t", System.Data.DbType.String).Value = tedarikci;
                            var eU = ekle.Parameters.Add("@u", System.Data.DbType.String);
                            var eV = ekle.Parameters.Add("@v", System.Data.DbType.Int32);
                            var eA = ekle.Parameters.Add("@a", System.Data.DbType.String);
                            var eSt = ekle.Parameters.Add("@st", System.Data.DbType.Int32);
                            var eSf = ekle.Parameters.Add("@sf", System.Data.DbType.Double);

                            // Exact match on store and generated code; a code with no listing is
                            // never written to cs_hedef.
                            Func<string, bool> ilaniVar = kod =>
                            {
                                vS.Value = kod;
                                return varMi.ExecuteScalar() != null;
                            };

                            // Targets are buffered and flushed in one transaction per batch, which
                            // keeps inserts fast on SQLite.
                            var bekleyenler = new List<N11Hedef>();
                            Action yaz = () =>
                            {
                                if (bekleyenler.Count == 0) return;
                                using (var trx = karsi.BeginTransaction())
                                {
                                    // The command is tied to the batch transaction and detached
                                    // again after commit, so it is never bound to a transaction
                                    // that has already finished.
                                    ekle.Transaction = trx;
                                    foreach (var h in bekleyenler)
                                    {
                                        eS.Value = h.StokKodu;
                                        eU.Value = h.UrunKodu;
                                        eV.Value = h.Varyant ? 1 : 0;
                                        // A null parent code is stored as SQL NULL.
                                        eA.Value = h.AnaKod ?? (object)DBNull.Value;
                                        eSt.Value = h.Stok;
                                        // The price goes through N11KDb before it is bound.
                                        eSf.Value = N11KDb(h.Satis);
                                        ekle.ExecuteNonQuery();
                                    }
                                    trx.Commit();
                                }
                                ekle.Transaction = null;
                                bekleyenler.Clear();
                            };
                            // IlaniOlan counts every target that is queued, and each one has
                            // already passed the listing check; the buffer is flushed when it
                            // reaches 500.
                            Action<N11Hedef> hedefEkle = h =>
                            {
                                bekleyenler.Add(h);
                                sayac.IlaniOlan++;
                                if (bekleyenler.Count >= 500) yaz();
                            };
                            // Every product without a price is counted, but only the first 10 are
                            // kept as samples.
                            Action<string> karOraniYok = metin =>
                            {
                                sayac.KarOraniYok++;
                                if (sayac.KarOraniYokOrnek.Count < 10) sayac.KarOraniYokOrnek.Add(metin);
                            };

                            // Ordering by rowid keeps the read order stable, and stage 2 relies on
                            // that order when it breaks ties.
                            using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu, stok, fiyat, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid", klConn))
                            {
                                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                                {
                                    while (await rdr.ReadAsync().ConfigureAwait(false))
                                    {
                                        // Rows are counted before the blank-code check, so Okunan
                                        // also includes rows that are skipped.
                                        sayac.Okunan++;
                                        var urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                        if (string.IsNullOrWhiteSpace(urunKodu)) continue;

                                        var kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                        // A failed parse leaves 0. Price parses with the invariant
                                        // culture, so "12.50" becomes 12.50.
                                        int.TryParse(rdr["stok"]?.ToString() ?? "0", out int stok);
                                        decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any,
                                            CultureInfo.InvariantCulture, out decimal fiyat);

                                        // Ana stok kodu ürünün KENDİSİNDEN (varyanttan bağımsız)
                                        var anaKod = kodUret(urunKodu, false);
                                        // Up to three generated main codes are kept as samples to
                                        // show the code settings in effect.
                                        if (sayac.OrnekKodlar.Count < 3 && !string.IsNullOrWhiteSpace(anaKod))
                                            sayac.OrnekKodlar.Add(anaKod);

                                        // Varyantlar (kod, stok, fiyat)
                                        List<(string Kod, int Stok, string Fiyat)> vlar = KVaryantlariOku(klCmd, urunKodu);

                                        // A product without variants is treated as one listing
                                        // under its own generated code.
                                        if (vlar.Count == 0)
                                        {
                                            // Varyant değilse: anaKod ilanda kayıtlı olmalı
                                            if (string.IsNullOrWhiteSpace(anaKod) || !ilaniVar(anaKod)) continue;

                                            // A blacklisted product keeps its listing but gets
                                            // stock 0 and no price lookup.
                                            bool kara = karaListe.Contains(urunKodu);
                                            if (kara) stok = 0;
                                            if (stok < 0) stok = 0;
                                            // Aggressive-stock-control threshold
                                            if (kritikStok > 0 && stok <= kritikStok)
                                                stok = 0;

                                            decimal? satisF = null;
                                            // The brand and target price are looked up only for a
                                            // product that is not blacklisted and has a positive
                                            // base price.
                                            if (!kara && fiyat > 0)
                                            {
                                                var urunMarka = await GetProductBrandFromUrunTablosuAsync(fiyatConn, tedarikci, urunKodu);
                                                satisF = await CsKHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, urunMarka, fiyat);
                                            }
                                            // Kar oranı yoksa stok sıfır
                                            bool karOrani = satisF.HasValue && satisF.Value > 0;
                                            // Blacklisted products are not reported as missing a
                                            // profit rate, since their zero stock is intentional.
                                            // With no positive price, the target gets stock 0 and
                                            // a null price.
                                            if (!kara && !karOrani) karOraniYok(urunKodu + " (" + kategoriYolu + ")");
                                            // For a simple product the stock code and the parent
                                            // code are the same generated value.
                                            hedefEkle(new N11Hedef
                                            {
                                                StokKodu = anaKod,
                                                UrunKodu = urunKodu,
                                                Varyant = false,
                                                AnaKod = anaKod,
                                                Stok = karOrani ? stok : 0,
                                                Satis = karOrani ? (decimal?)N11KYuvarla(satisF.Value) : null
                                            });
                                        }
                                        else
                                        {
                                            // Varyant ürünü — her varyant ayrı bir kod/stok/fiyat, her biri denetlenir
                                            string urunMarka = null;
                                            // Only variants are written in this branch; the parent
                                            // code itself is not queued even if it has a listing.
                                            foreach (var vl in vlar)
                                            {
                                                var vKod = kodUret(vl.Kod, true);
                                                // The variant code is generated with the variant
                                                // rules and must have its own listing.
                                                if (string.IsNullOrWhiteSpace(vKod) || !ilaniVar(vKod)) continue;

                                                // varyant veya ana kod kara listede ise stok sıfırlanır
                                                bool kara = karaListe.Contains(vl.Kod) || karaListe.Contains(urunKodu);
                                                // A blacklist hit on either the variant code or the
                                                // parent code forces stock 0.
                                                var vStok = vl.Stok;
                                                if (kara) vStok = 0;
                                                if (vStok < 0) vStok = 0;
                                                // Aggressive-stock-control threshold
                                                if (kritikStok > 0 && vStok <= kritikStok)
                                                    vStok = 0;

                                                // The variant's price is a string; if it is
                                                // unparseable or not positive, no price is looked up
                                                // and stock ends up 0.
                                                decimal.TryParse((vl.Fiyat ?? "0"), NumberStyles.Any,
                                                    CultureInfo.InvariantCulture, out decimal vTaban);
                                                decimal? satisF = null;
                                                if (!kara && vTaban > 0)
                                                {
                                                    // The brand is fetched at most once per product, on
                                                    // the first variant that needs a price.
                                                    if (urunMarka == null) urunMarka = await GetProductBrandFromUrunTablosuAsync(fiyatConn, tedarikci, urunKodu);
                                                    satisF = await CsKHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, urunMarka, vTaban);
                                                }
                                                bool karOrani = satisF.HasValue && satisF.Value > 0;
                                                if (!kara && !karOrani) karOraniYok(urunKodu + " / " + vl.Kod + " (" + kategoriYolu + ")");

                                                // AnaKod holds the parent's generated code, which
                                                // stage 2 compares with the listing's group code.
                                                hedefEkle(new N11Hedef
                                                {
                                                    StokKodu = vKod,
                                                    UrunKodu = urunKodu,
                                                    Varyant = true,
                                                    AnaKod = anaKod,
                                                    Stok = karOrani ? vStok : 0,
                                                    Satis = karOrani ? (decimal?)N11KYuvarla(satisF.Value) : null
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                            // Flushes the last partial batch of fewer than 500 targets.
                            yaz();
                        }
                    }
                    finally
                    {
                        // Disposal is null-conditional because the lazy connection may never have
                        // been opened.
                        yeniKodCmd?.Dispose();
                        yeniKodConn?.Dispose();
                    }
                }
            }

            // The counters are returned after every connection has been closed.
            return sayac;
        }

        // ==================================================================
        //  ÇiçekSepeti — Aşama 2: cs_ilan ile cs_hedef'i karşılaştırır, farkları
        //  cs_fark'a yazar. Aynı stok kodunun (büyük/küçük harf duyarsız)
        //  adayları birlikte çözülür: hepsi ana ürünse en büyük stok kazanır;
        //  varyant varsa ana kodu ilanın grup koduna uyanlar arasında en büyük
        //  stok kazanır, uyan yoksa ilan sıfırlanır.
        // ==================================================================
        private static N11FarkOzeti CsFarklariHesapla(string magaza, KarsilastirmaTuru tur)
        {
            // Summary counters for matched, conflicting, differing and up-to-date listings.
            var ozet = new N11FarkOzeti();

            // One connection keeps the reader open while the other inserts inside its own
            // transaction.
            using (var oku = new SQLiteConnection(CsKarsilastirmaDb))
            using (var yaz = new SQLiteConnection(CsKarsilastirmaDb))
            {
                oku.Open();
                yaz.Open();

                // The inner join keeps only targets that have a listing, and the ordering places
                // equal stock codes next to each other in rowid order.
                using (var cmd = new SQLiteCommand(@"
SELECT h.stok_kodu, h.tedarikci, h.urun_kodu, h.varyant, h.ana_kod, h.stok, h.satis,
       i.stok_kodu AS ilan_kodu, i.grup_kodu, i.adet, i.satis AS ilan_satis
FROM cs_hedef h
JOIN cs_ilan i ON i.magaza = h.magaza AND i.stok_kodu = h.stok_kodu
WHERE h.magaza = @m
ORDER BY h.stok_kodu, h.rowid;", oku))
                using (var trx = yaz.BeginTransaction())
                using (var ekle = new SQLiteCommand(
                    @"INSERT INTO cs_fark (magaza, stok_kodu, adet, satis)
VALUES (@m, @s, @a, @sf);", yaz, trx))
                {
                    // As in stage 1, insert parameters are created once and only their values
                    // change.
                    cmd.Parameters.AddWithValue("@m", magaza);
                    ekle.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    var pS = ekle.Parameters.Add("@s", System.Data.DbType.String);
                    var pA = ekle.Parameters.Add("@a", System.Data.DbType.Int32);
                    var pSf = ekle.Parameters.Add("@sf", System.Data.DbType.Double);

                    // These hold the listing data for the group being gathered, taken from its
                    // first row.
                    string grupKey = null;
                    string ilanKodu = null;        // ilandaki asıl kod (büyük/küçük dahil)
                    string ilanGrupKodu = null;
                    int? ilanAdet = null;
                    decimal? ilanSatis = null;
                    var aday = new List<N11Hedef>();

                    // Resolves the candidates gathered so far; it is called at each group boundary
                    // and once more after the last row.
                    Action kararVer = () =>
                    {
                        if (aday.Count == 0) return;
                        ozet.Eslesen++;

                        N11Hedef cozumlenen;
                        // A single candidate is used directly and is not counted as a conflict.
                        if (aday.Count == 1)
                        {
                            // Tek aday: doğrudan kullanılır
                            cozumlenen = aday[0];
                        }
                        else if (aday.All(a => !a.Varyant))
                        {
                            // OrderByDescending is stable, so equal stocks are won by the earliest
                            // row. Example: stocks 5 and 8 give 8.
                            cozumlenen = aday.OrderByDescending(a => a.Stok).First();
                            ozet.CakismaCozulen++;
                        }
                        else
                        {
                            // Ana kodu ilanın grup koduna uyan adaylar arasında stok büyüğü kazanır
                            var once = aday.Where(a => !string.IsNullOrWhiteSpace(ilanGrupKodu)
                                && string.Equals((a.AnaKod ?? "").Trim(), ilanGrupKodu, StringComparison.OrdinalIgnoreCase)).ToList();
                            // Only candidates whose trimmed parent code equals the listing's group
                            // code, ignoring case, are eligible; a blank group code leaves none.
                            if (once.Count > 0)
                            {
                                cozumlenen = once.OrderByDescending(a => a.Stok).First();
                                ozet.CakismaCozulen++;
                            }
                            else
                            {
                                // Uyan aday yoksa ilan sıfırlanır
                                cozumlenen = new N11Hedef { StokKodu = aday[0].StokKodu, Stok = 0 };
                                // The replacement target has stock 0 and no price, so only a stock
                                // difference can result.
                                ozet.CakismaSifirlanan++;
                            }
                        }

                        // A price is compared only when the resolved target has positive stock and
                        // a positive price, so a zero-stock target never causes a price
                        // difference.
                        var hedefKarOrani = cozumlenen.Stok > 0 && cozumlenen.Satis.HasValue && cozumlenen.Satis.Value > 0;
                        // A listing with no stored quantity always counts as a stock difference.
                        // Example: listing 4 and target 0 is a difference.
                        bool stokFarki = !ilanAdet.HasValue || ilanAdet.Value != cozumlenen.Stok;
                        bool fiyatFarki = hedefKarOrani && (!ilanSatis.HasValue || ilanSatis.Value != cozumlenen.Satis.Value);
                        if (stokFarki) ozet.StokFarki++;
                        if (fiyatFarki) ozet.FiyatFarki++;

                        // The comparison type decides which differences count; any other type uses
                        // either one.
                        bool farkli = tur == KarsilastirmaTuru.Stok ? stokFarki
                            : tur == KarsilastirmaTuru.Fiyat ? fiyatFarki
                            : (stokFarki || fiyatFarki);
                        if (!farkli)
                        {
                            ozet.Guncel++;
                            return;
                        }

                        ozet.Farkli++;
                        // Counts listings whose stock is about to be set to 0, except in
                        // price-only mode.
                        if (tur != KarsilastirmaTuru.Fiyat && stokFarki && cozumlenen.Stok == 0) ozet.Sifirlanacak++;

                        // The listing's own spelling of the code is written, not the target's.
                        pS.Value = ilanKodu;
                        // Price-only mode leaves the quantity NULL; the price is written only when
                        // it differs and the mode is not stock-only.
                        pA.Value = tur == KarsilastirmaTuru.Fiyat ? (object)DBNull.Value : cozumlenen.Stok;
                        pSf.Value = tur != KarsilastirmaTuru.Stok && fiyatFarki ? (double)cozumlenen.Satis.Value : (object)DBNull.Value;
                        ekle.ExecuteNonQuery();
                    };

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var yeniKey = rdr["stok_kodu"]?.ToString() ?? "";
                            // The first row always opens a group; after that N11KNocaseEsit
                            // decides whether the code still belongs to the current group.
                            bool yeniGrup = grupKey == null || !N11KNocaseEsit(grupKey, yeniKey);
                            if (yeniGrup)
                            {
                                // The previous group is resolved before its state is replaced.
                                kararVer();
                                aday.Clear();
                                grupKey = yeniKey;
                                // Falls back to the target's code if the listing code reads as
                                // null.
                                ilanKodu = rdr["ilan_kodu"]?.ToString() ?? yeniKey;
                                // A NULL group code stays null, which blocks the group-code match
                                // in kararVer.
                                ilanGrupKodu = rdr["grup_kodu"] == DBNull.Value ? null : rdr["grup_kodu"]?.ToString()?.Trim();
                                ilanAdet = rdr["adet"] != DBNull.Value ? Convert.ToInt32(rdr["adet"]) : (int?)null;
                                // N11KDbOku converts the listing price, and the target price
                                // below, back to nullable decimals.
                                ilanSatis = N11KDbOku(rdr["ilan_satis"]);
                            }
                            aday.Add(new N11Hedef
                            {
                                StokKodu = yeniKey,
                                Tedarikci = rdr["tedarikci"]?.ToString(),
                                UrunKodu = rdr["urun_kodu"]?.ToString(),
                                Varyant = Convert.ToInt32(rdr["varyant"]) == 1,
                                AnaKod = rdr["ana_kod"] == DBNull.Value ? null : rdr["ana_kod"]?.ToString(),
                                Stok = Convert.ToInt32(rdr["stok"]),
                                Satis = N11KDbOku(rdr["satis"])
                            });
                        }
                    }
                    // Resolves the last group, which no boundary would otherwise trigger.
                    kararVer();
                    // All cs_fark rows are committed together; an exception before this point
                    // leaves none of them written.
                    trx.Commit();
                }
            }
            return ozet;
        }
    }
}
