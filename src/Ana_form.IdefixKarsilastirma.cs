/*
 * Builds İdefix stock and price updates for one shop and supplier in three steps that share
 * idefix_karsilastirma.sqlite. IdxHedefleriYazAsync reads supplier products and variants, applies
 * the blacklist, critical stock, code rewriting and price calculation, and writes a target row to
 * idx_hedef for each barcode that already has a row in idx_ilan. IdxFarklariHesapla joins those
 * targets with idx_ilan by barcode, settles barcodes that have several candidates, and writes only
 * the rows that differ to idx_fark. IdxFarklariGonderAsync pages through idx_fark by rowid and
 * sends 100-row packets through the API under a per-seller lock. None of the three creates or
 * empties these tables, so they have to be ready before the first step and run in this order.
 */
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;




namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // --- İdefix süreci: ilan karşılaştırma ---
        private const string IdxKarsilastirmaDosyasi = "idefix_karsilastirma.sqlite";
        private static int _idxKarsilastirmaAktif;
        /// <summary>
        /// WAL plus a 120000 ms busy timeout lets the separate reader and writer connections opened
        /// below wait up to two minutes for a lock instead of failing at once; Synchronous=Off
        /// skips disk syncs on commit.
        /// </summary>
        private const string IdxKarsilastirmaDb = "Data Source=" + IdxKarsilastirmaDosyasi + ";Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;";
        /// <summary>
        /// Pause in milliseconds after every packet, taken while the seller lock is still held, so
        /// calls for the same seller are spaced at least three seconds apart.
        /// </summary>
        private const int IdxPaketAraligiMs = 3000;

        // Hedef (ürün × varyant) seti: ürün-kaynak ve pazaryeri-ilan (websitesi SQLite) bilgilerinden kurulur;
        // sağlayıcı API'sine GİTMEZ. Kodlar (varyant/rastgele barkod/ana-ürün) dönüştürülür, hedefler idx_hedef tablosuna yazılır. Döner: (taranan, ilanı-olan, kâr-oranı-yok).
        private async Task<IdxHedefSayaci> IdxHedefleriYazAsync(string magaza, string tedarikci)
        {
            var sonuc = new IdxHedefSayaci();
            // Case-insensitive set of trimmed product codes. A match here forces stock to 0 and
            // skips price calculation, but the target row is still written.
            var karaListe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var klConn = new System.Data.SQLite.SQLiteConnection("Data Source=kara_liste.sqlite;Version=3;"))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                using (var klCmd = klConn.CreateCommand())
                {
                    klCmd.CommandText = "SELECT urun_kodu FROM kara_liste WHERE platform = 'İdefix' AND magaza = @m AND tedarikci = @t";
                    klCmd.Parameters.AddWithValue("@m", magaza);
                    klCmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var klRdr = await klCmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await klRdr.ReadAsync().ConfigureAwait(false))
                        {
                            string k = klRdr["urun_kodu"]?.ToString();
                            // Blank codes are dropped so they can never match a product.
                            if (!string.IsNullOrWhiteSpace(k)) karaListe.Add(k.Trim());
                        }
                }
            }
            // The product scan gets its own connection. The brand, price, critical-stock and
            // variant lookups made for each row all run on fiyatConn.
            using (var klConn = new System.Data.SQLite.SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (var fiyatConn = new System.Data.SQLite.SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=30000;"))
            using (var karsi = new System.Data.SQLite.SQLiteConnection(IdxKarsilastirmaDb))
            {
                await klConn.OpenAsync().ConfigureAwait(false);
                await fiyatConn.OpenAsync().ConfigureAwait(false);
                karsi.Open();
                // When kritikStok is above 0, any stock at or below it is sent as 0. For example,
                // with kritikStok 3 a stock of 3 becomes 0 and a stock of 4 stays 4.
                int kritikStok = await GetKritikStokMagazaTedarikciAsync(fiyatConn, "İdefix", magaza, tedarikci?.Trim() ?? "");
                KodDegistirAyar kodAyar = await GetIdefixKodDegistirAyarAsync(fiyatConn, magaza, tedarikci);
                // Prepared variant query on fiyatConn, reused for every product through
                // KVaryantlariOku. It shadows the earlier klConn-style name only by scope.
                using (var klCmd = KVaryantKomutu(fiyatConn, tedarikci))
                {
                    bool rastgeleVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.RastgeleBarkodTipi);
                    bool onVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.OnKod);
                    bool arkaVar = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.ArkaKod);
                    // Variant codes are rewritten only when VaryantBarkodDegistir reads "evet",
                    // compared case-insensitively.
                    bool varyantDegistir = kodAyar != null && !string.IsNullOrWhiteSpace(kodAyar.VaryantBarkodDegistir) &&
                                           kodAyar.VaryantBarkodDegistir.ToLowerInvariant() == "evet";

                    // Opened lazily on the first random-barcode lookup and disposed in the finally
                    // block, so runs that never need a lookup never touch idx.sqlite.
                    SQLiteConnection yeniKodConn = null; SQLiteCommand yeniKodCmd = null;
                    // Returns the mapped new code for a trimmed original code, or null when there
                    // is no mapping. Any exception, including one while opening, also yields null,
                    // so the caller keeps the original code.
                    Func<string, string> yeniKodBul = kod =>
                    {
                        try
                        {
                            if (yeniKodCmd == null)
                            {
                                yeniKodConn = new System.Data.SQLite.SQLiteConnection("Data Source=idefix.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000");
                                yeniKodConn.Open();
                                // Creating the table if it is missing lets the lookup on a fresh
                                // file return no row instead of throwing.
                                using (var oco = new System.Data.SQLite.SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS yeni_urun_kodlari (
    platform TEXT, magaza TEXT, tedarikci TEXT,
    urun_kodu TEXT, yeni_urun_kodu TEXT,
    PRIMARY KEY (platform, magaza, tedarikci, urun_kodu));", yeniKodConn))
                                    oco.ExecuteNonQuery();
                                yeniKodCmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT yeni_urun_kodu FROM yeni_urun_kodlari
WHERE platform = 'İdefix' AND magaza = @m AND urun_kodu = @u AND tedarikci = @t
LIMIT 1;", yeniKodConn);
                                yeniKodCmd.Parameters.Add("@m", DbType.String).Value = magaza;
                                yeniKodCmd.Parameters.Add("@u", DbType.String);
                                yeniKodCmd.Parameters.Add("@t", DbType.String).Value = tedarikci;
                            }
                            // Only the product code changes between calls; shop and supplier are
                            // fixed when the command is built.
                            yeniKodCmd.Parameters["@u"].Value = (kod ?? "").Trim();
                            return yeniKodCmd.ExecuteScalar()?.ToString();
                        }
                        catch { return null; }
                    };
                    // Turns a supplier code into the barcode used on the listing. For a main
                    // product, a random-barcode mapping wins over prefix and suffix. For a
                    // variant, nothing changes unless varyantDegistir is set, and then prefix and
                    // suffix win over the mapping. For example, with OnKod "AB", no ArkaKod and no
                    // random type, main code " 123 " becomes "AB123" before TruncateCode.
                    Func<string, bool, string> kodUret = (asil, varyantMi) =>
                    {
                        if (string.IsNullOrWhiteSpace(asil)) return "";
                        string gs = asil.Trim();
                        // Without settings the code is only trimmed and truncated.
                        if (kodAyar == null) return TruncateCode(gs);
                        if (!varyantMi)
                        {
                            if (rastgeleVar)
                                { string y = yeniKodBul(gs); if (!string.IsNullOrWhiteSpace(y)) gs = y.Trim(); }
                            else if (onVar || arkaVar)
                                gs = (onVar ? kodAyar.OnKod : "") + gs + (arkaVar ? kodAyar.ArkaKod : "");
                            return TruncateCode(gs);
                        }
                        if (!varyantDegistir) return TruncateCode(gs);
                        if (!rastgeleVar && (onVar || arkaVar))
                            return TruncateCode((onVar ? kodAyar.OnKod : "") + gs + (arkaVar ? kodAyar.ArkaKod : ""));
                        // When the mapping returns nothing, the trimmed original code is kept.
                        if (rastgeleVar) { string y = yeniKodBul(gs); if (!string.IsNullOrWhiteSpace(y)) gs = y.Trim(); }
                        return TruncateCode(gs);
                    };

                    try
                    {
                        // Targets are kept only for barcodes that exist in idx_ilan for this shop;
                        // the idx_hedef insert shares the same connection.
                        using (var varMi = new System.Data.SQLite.SQLiteCommand(
                            "SELECT 1 FROM idx_ilan WHERE magaza = @m AND barkod = @b LIMIT 1;", karsi))
                        using (var ekle = new System.Data.SQLite.SQLiteCommand(@"
INSERT INTO idx_hedef (magaza, barkod, tedarikci, urun_kodu, varyant, ana_kod, stok, satis)
VALUES (@m, @b, @t, @u, @v, @a, @st, @sf);", karsi))
                        {
                            varMi.Parameters.Add("@m", DbType.String).Value = magaza;
                            var vB = varMi.Parameters.Add("@b", DbType.String);
                            ekle.Parameters.Add("@m", DbType.String).Value = magaza;
                            var eB = ekle.Parameters.Add("@b", DbType.String);
                            ekle.Parameters.Add("@t", DbType.String).Value = tedarikci;
                            var eU = ekle.Parameters.Add("@u", DbType.String);
                            var eV = ekle.Parameters.Add("@v", DbType.Int32);
                            var eA = ekle.Parameters.Add("@a", DbType.String);
                            var eSt = ekle.Parameters.Add("@st", DbType.Int32);
                            var eSf = ekle.Parameters.Add("@sf", DbType.Double);

                            // Exact lookup on the produced code. A code that has no listing is not
                            // written and is not counted.
                            Func<string, bool> ilaniVar = kod => { vB.Value = kod; return varMi.ExecuteScalar() != null; };

                            // Targets are buffered and written 500 at a time inside one
                            // transaction. This avoids a commit per row on the Synchronous=Off
                            // connection.
                            var bekleyenler = new List<N11Hedef>();
                            Action yaz = () =>
                            {
                                if (bekleyenler.Count == 0) return;
                                using (var tx = karsi.BeginTransaction())
                                {
                                    // The insert command is tied to the batch transaction and
                                    // detached again after the commit, so the next batch can
                                    // attach its own.
                                    ekle.Transaction = tx;
                                    foreach (var h in bekleyenler)
                                    {
                                        eB.Value = h.StokKodu; eU.Value = h.UrunKodu;
                                        eV.Value = h.Varyant ? 1 : 0; eA.Value = (object)h.AnaKod ?? DBNull.Value;
                                        eSt.Value = h.Stok; eSf.Value = N11KDb(h.Satis);
                                        ekle.ExecuteNonQuery();
                                    }
                                    tx.Commit();
                                }
                                ekle.Transaction = null;
                                bekleyenler.Clear();
                            };
                            Action<N11Hedef> hedefEkle = h =>
                            {
                                // IlaniOlan counts queued targets, so it includes rows still
                                // waiting in the buffer.
                                bekleyenler.Add(h); sonuc.IlaniOlan++;
                                if (bekleyenler.Count >= 500) yaz();
                            };
                            Action<string> karOraniYok = metin =>
                            {
                                sonuc.KarOraniYok++;
                                // Only the first 10 descriptions are kept as examples, while the
                                // counter keeps rising.
                                if (sonuc.KarOraniYokOrnek.Count < 10) sonuc.KarOraniYokOrnek.Add(metin);
                            };

                            // ORDER BY rowid reads products in insertion order, so the sample
                            // codes and batches follow the table order.
                            using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT urun_kodu, stok, fiyat, kategori_yolu
FROM urun_tablosu
WHERE kaynak_adi = @kaynak
ORDER BY rowid", klConn))
                            {
                                cmd.Parameters.AddWithValue("@kaynak", tedarikci);
                                using (var rdr = (System.Data.SQLite.SQLiteDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                                {
                                    while (await rdr.ReadAsync().ConfigureAwait(false))
                                    {
                                        sonuc.Okunan++;
                                        string urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                                        if (string.IsNullOrWhiteSpace(urunKodu)) continue;
                                        string kategoriYolu = rdr["kategori_yolu"]?.ToString()?.Trim() ?? "";
                                        // TryParse leaves 0 on failure, so a missing or
                                        // non-numeric stock counts as 0 and a non-numeric price
                                        // counts as 0 and gets no sale price.
                                        int stok; int.TryParse(rdr["stok"]?.ToString() ?? "0", out stok);
                                        decimal fiyat; decimal.TryParse(rdr["fiyat"]?.ToString() ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out fiyat);

                                        // The main code is computed even for products with
                                        // variants, because variant targets store it as AnaKod.
                                        string anaKod = kodUret(urunKodu, false);
                                        if (sonuc.OrnekKodlar.Count < 3 && !string.IsNullOrWhiteSpace(anaKod)) sonuc.OrnekKodlar.Add(anaKod);

                                        List<(string kod, int stok, string taban)> varyantlar = KVaryantlariOku(klCmd, urunKodu);

                                        // A product without variants is matched by its main code
                                        // alone.
                                        if (varyantlar.Count == 0)
                                        {
                                            // Tek barkod: ana kod ile tam eşleşme
                                            if (!string.IsNullOrWhiteSpace(anaKod) && ilaniVar(anaKod))
                                            {
                                                bool kara = karaListe.Contains(urunKodu);
                                                // The order matters: blacklist, then negatives, then
                                                // critical stock, each of which can only lower stock
                                                // to 0.
                                                if (kara) stok = 0;
                                                if (stok < 0) stok = 0;
                                                if (kritikStok > 0 && stok <= kritikStok) stok = 0;

                                                decimal? satis = null;
                                                // Price is computed only for non-blacklisted
                                                // products with a positive source price. A
                                                // blacklisted product therefore never counts as
                                                // missing a profit rate.
                                                if (!kara && fiyat > 0)
                                                {
                                                    string urunMarka = await GetProductBrandFromUrunTablosuAsync(fiyatConn, tedarikci, urunKodu);
                                                    satis = await IdxKHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, urunMarka, fiyat);
                                                }
                                                bool satisVar = satis.HasValue && satis.Value > 0;
                                                if (!kara && !satisVar) karOraniYok($"{urunKodu} ({kategoriYolu})");
                                                // Without a positive sale price the target is still
                                                // written, with stock 0 and no price, so the
                                                // comparison step can zero the listing's stock.
                                                hedefEkle(new N11Hedef
                                                {
                                                    StokKodu = anaKod, UrunKodu = urunKodu, Varyant = false, AnaKod = anaKod,
                                                    Stok = satisVar ? stok : 0,
                                                    Satis = satisVar ? N11KYuvarla(satis.Value) : (decimal?)null
                                                });
                                            }
                                        }
                                        else
                                        {
                                            // The brand is fetched at most once per product, and
                                            // only when some variant with a listing needs a price.
                                            string urunMarka = null;
                                            foreach (var v in varyantlar)
                                            {
                                                string vKod = kodUret(v.kod, true);
                                                if (string.IsNullOrWhiteSpace(vKod) || !ilaniVar(vKod)) continue;

                                                // A variant is blacklisted when either its own code
                                                // or its parent product code is on the list.
                                                bool kara = karaListe.Contains(v.kod) || karaListe.Contains(urunKodu);
                                                int vStok = v.stok; if (kara) vStok = 0; if (vStok < 0) vStok = 0;
                                                if (kritikStok > 0 && vStok <= kritikStok) vStok = 0;

                                                // Each variant is priced from its own base price
                                                // string; an empty or unparseable value gives 0 and
                                                // no sale price.
                                                decimal vTaban; decimal.TryParse(v.taban ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out vTaban);
                                                decimal? satis = null;
                                                if (!kara && vTaban > 0)
                                                {
                                                    if (urunMarka == null) urunMarka = await GetProductBrandFromUrunTablosuAsync(fiyatConn, tedarikci, urunKodu);
                                                    satis = await IdxKHedefFiyatAsync(fiyatConn, magaza, tedarikci, kategoriYolu, urunMarka, vTaban);
                                                }
                                                bool satisVar = satis.HasValue && satis.Value > 0;
                                                if (!kara && !satisVar) karOraniYok($"{urunKodu} / {v.kod} ({kategoriYolu})");
                                                hedefEkle(new N11Hedef
                                                {
                                                    StokKodu = vKod, UrunKodu = urunKodu, Varyant = true, AnaKod = anaKod,
                                                    Stok = satisVar ? vStok : 0,
                                                    Satis = satisVar ? N11KYuvarla(satis.Value) : (decimal?)null
                                                });
                                            }
                                            urunMarka = null;
                                        }
                                    }
                                }
                            }
                            // Writes whatever is left in the buffer after the last product.
                            yaz();
                        }
                    }
                    finally
                    {
                        // Releases the lazily opened lookup command and connection even when the
                        // scan throws.
                        yeniKodCmd?.Dispose();
                        yeniKodConn?.Dispose();
                    }
                }
            }

            return sonuc;
        }

        // Hedefi ilan (son rapor) ile SQLite'ta karşılaştırır; fark kümesini idx_fark tablosuna yazar.
        private static N11FarkOzeti IdxFarklariHesapla(string magaza, KarsilastirmaTuru tur)
        {
            // Counters for matches, conflicts, stock and price differences, and rows to be zeroed.
            var ozet = new N11FarkOzeti();
            // Reading and writing use separate connections. The open reader stays on okuConn while
            // all idx_fark inserts go through one transaction on yazConn.
            using (var okuConn = new System.Data.SQLite.SQLiteConnection(IdxKarsilastirmaDb))
            using (var yazConn = new System.Data.SQLite.SQLiteConnection(IdxKarsilastirmaDb))
            {
                okuConn.Open(); yazConn.Open();
                // The inner join drops targets with no listing. Ordering by barcode keeps all
                // candidates for the same barcode on adjacent rows, so they can be grouped in one
                // pass.
                using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT h.barkod, h.tedarikci, h.urun_kodu, h.varyant, h.ana_kod, h.stok, h.satis,
       i.barkod AS ilan_kodu, i.adet, i.fiyat AS ilan_fiyat, i.piyasa AS ilan_piyasa
FROM idx_hedef h
JOIN idx_ilan i ON i.magaza = h.magaza AND i.barkod = h.barkod
WHERE h.magaza = @m
ORDER BY h.barkod, h.rowid;", okuConn))
                using (var tx = yazConn.BeginTransaction())
                using (var yaz = new System.Data.SQLite.SQLiteCommand(@"
INSERT INTO idx_fark (magaza, barkod, adet, satis)
VALUES (@m, @b, @a, @sf);", yazConn, tx))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    yaz.Parameters.Add("@m", DbType.String).Value = magaza;
                    var yB = yaz.Parameters.Add("@b", DbType.String);
                    var yA = yaz.Parameters.Add("@a", DbType.Int32);
                    var ySf = yaz.Parameters.Add("@sf", DbType.Double);

                    // State of the barcode group being collected; the listing values are taken
                    // from its first row.
                    string mevcut = null; string ilanKodu = null;
                    int? ilanAdet = null; decimal? ilanFiyat = null; decimal? ilanPiyasa = null;
                    var adaylar = new List<N11Hedef>();

                    // Settles one barcode group, compares it with the listing, and writes a row to
                    // idx_fark when it differs. An empty group, as on the first row, does nothing.
                    Action bitir = () =>
                    {
                        if (adaylar.Count == 0) return;
                        ozet.Eslesen++;
                        // Aynı barkoda birden çok aday düşerse: hepsi ana ürünse en yüksek stoklu seçilir;
                        // içlerinde varyant varsa barkod stok 0 ve fiyatsız olarak sıfırlanır.
                        N11Hedef h;
                        // Example: two main-product candidates with stock 5 and 8 resolve to the
                        // one with 8. A mix with any variant becomes a fresh target with stock 0
                        // and no price.
                        if (adaylar.Count == 1)
                            h = adaylar[0];
                        else if (adaylar.All(a => !a.Varyant))
                        { h = adaylar.OrderByDescending(a => a.Stok).First(); ozet.CakismaCozulen++; }
                        else
                        { h = new N11Hedef { StokKodu = adaylar[0].StokKodu, Stok = 0 }; ozet.CakismaSifirlanan++; }

                        // Price is compared only when the target has stock above 0 and a positive
                        // price. Zero-stock targets can differ only in stock.
                        bool iSatisDolu = h.Stok > 0 && h.Satis.HasValue && h.Satis.Value > 0;
                        bool stokDegisti = !ilanAdet.HasValue || ilanAdet.Value != h.Stok;
                        // The price counts as changed when either the listing price or its compare
                        // price (piyasa) differs. For example, a target of 100 against price 100
                        // and piyasa 120 differs.
                        bool fiyatDegisti = iSatisDolu && (!ilanFiyat.HasValue || ilanFiyat.Value != h.Satis.Value
                                                        || !ilanPiyasa.HasValue || ilanPiyasa.Value != h.Satis.Value);
                        if (stokDegisti) ozet.StokFarki++;
                        if (fiyatDegisti) ozet.FiyatFarki++;

                        // Stok compares stock only, Fiyat compares price only, and any other type
                        // compares both.
                        bool farkli = (tur == KarsilastirmaTuru.Stok) ? stokDegisti :
                                      (tur == KarsilastirmaTuru.Fiyat) ? fiyatDegisti : (stokDegisti || fiyatDegisti);
                        if (!farkli) { ozet.Guncel++; return; }
                        ozet.Farkli++;
                        // Counts differing rows whose new stock is 0, except for price-only runs.
                        if (tur != KarsilastirmaTuru.Fiyat && stokDegisti && h.Stok == 0) ozet.Sifirlanacak++;

                        yB.Value = ilanKodu;
                        // In a price-only run adet is stored as NULL, so the sender leaves
                        // inventoryQuantity out.
                        yA.Value = tur == KarsilastirmaTuru.Fiyat ? (object)DBNull.Value : h.Stok;
                        // A price is stored only when prices are compared and the price changed.
                        // In a combined run with only a stock change, satis stays NULL and the
                        // sender sends no price.
                        ySf.Value = (tur != KarsilastirmaTuru.Stok && fiyatDegisti) ? (object)(double)h.Satis.Value : DBNull.Value;
                        yaz.ExecuteNonQuery();
                    };

                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string b = r["barkod"]?.ToString() ?? "";
                            // A barcode that N11KNocaseEsit says differs from the current one
                            // closes the previous group before a new one starts.
                            if (mevcut == null || !N11KNocaseEsit(mevcut, b))
                            {
                                bitir();
                                adaylar.Clear();
                                mevcut = b;
                                // The listing barcode falls back to the target barcode when it is
                                // null.
                                ilanKodu = r["ilan_kodu"]?.ToString() ?? b;
                                ilanAdet = r["adet"] != DBNull.Value ? (int?)Convert.ToInt32(r["adet"]) : null;
                                ilanFiyat = N11KDbOku(r["ilan_fiyat"]);
                                ilanPiyasa = N11KDbOku(r["ilan_piyasa"]);
                            }
                            adaylar.Add(new N11Hedef
                            {
                                StokKodu = b,
                                Tedarikci = r["tedarikci"]?.ToString(),
                                UrunKodu = r["urun_kodu"]?.ToString(),
                                Varyant = Convert.ToInt32(r["varyant"]) == 1,
                                AnaKod = r["ana_kod"] == DBNull.Value ? null : r["ana_kod"]?.ToString(),
                                Stok = Convert.ToInt32(r["stok"]),
                                Satis = N11KDbOku(r["satis"])
                            });
                        }
                    // The last group has no following row to close it, so it is settled here. All
                    // inserts are then committed together.
                    bitir();
                    tx.Commit();
                }
            }
            return ozet;
        }

        // Hazır fark tablosundaki satırları 100'erlik paketler halinde gönderir. 429 alan paket
        // artan beklemeyle en fazla 5 kez denenir; diğer hatalarda paket atlanır.
        private async Task<int> IdxFarklariGonderAsync(
            IdefixApiClient api, string magazaId, string magaza, string magazaAdi,
            int farkSayisi, string etiket)
        {
            // Used only in log messages. For example, 250 differences give 3 packets.
            int toplamPaket = (int)Math.Ceiling(farkSayisi / 100.0);
            int paketNo = 0, gonderilen = 0;
            // Keyset paging by rowid opens a short connection per page and reads rows after the
            // last one handled.
            long sonRowid = 0;
            while (true)
            {
                var paket = new JArray();
                using (var conn = new System.Data.SQLite.SQLiteConnection(IdxKarsilastirmaDb))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT rowid, barkod, adet, satis FROM idx_fark
WHERE magaza = @m AND rowid > @r
ORDER BY rowid
LIMIT @n;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@r", sonRowid);
                        cmd.Parameters.AddWithValue("@n", 100);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                // The cursor advances as rows are read, so a packet that fails is
                                // skipped and never re-read.
                                sonRowid = Convert.ToInt64(r["rowid"]);
                                var ur = new JObject { ["barcode"] = r["barkod"]?.ToString() };
                                // A NULL adet leaves the stock field out, so price-only rows do
                                // not touch inventory.
                                if (r["adet"] != DBNull.Value) ur["inventoryQuantity"] = Convert.ToInt32(r["adet"]);
                                decimal? f = N11KDbOku(r["satis"]);
                                // Price and compare price are set to the same value, matching the
                                // comparison above that checks both against one target price.
                                if (f.HasValue) { ur["price"] = f.Value; ur["comparePrice"] = f.Value; }
                                paket.Add(ur);
                            }
                    }
                }
                // The loop ends when no rows remain after the last rowid read.
                if (paket.Count == 0) break;

                int no = ++paketNo;
                // The per-seller lock is held through all retries and the pause after the packet,
                // so only one packet per seller is in flight at a time.
                var saticiKilidi = IdxSaticiKilidi(magazaId); // paket isteği bitinceye kadar
                await saticiKilidi.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Up to 5 attempts. A success or a non-429 error ends the loop at once.
                    for (int deneme = 1; deneme <= 5; deneme++)
                    {
                        try
                        {
                            var yan = await api.StokFiyatGonderAsync(paket, CancellationToken.None).ConfigureAwait(false);
                            // Counts products in packets that the API accepted.
                            gonderilen += paket.Count;
                            // Math.Max keeps the shown total from falling below the current packet
                            // number when more rows exist than farkSayisi predicted.
                            IdxKLog($"{etiket} {magazaAdi} → paket {no}/{Math.Max(toplamPaket, no)} gönderildi ({paket.Count} ürün, takip no: {yan?["batchRequestId"]?.ToString() ?? "-"}).");
                            break;
                        }
                        catch (Exception ex)
                        {
                            string msj = Services.GunlukMaskesi.Maskele(ex.Message);
                            // A rate limit is detected by " 429 " with spaces in the masked
                            // message. The waits are 5, 10, 15 and 20 seconds, and a 429 on the
                            // fifth attempt is logged as an error.
                            if (msj.Contains(" 429 ") && deneme < 5) // İstek sınırı: artan beklemeyle yeniden dene
                                await Task.Delay(5000 * deneme).ConfigureAwait(false);
                            else
                            {
                                IdxKLog($"{etiket}[HATA] {magazaAdi} → paket {no} gönderilemedi: {HbKisalt(msj, 400)}");
                                break;
                            }
                        }
                    }
                    // The pause runs after every packet, whether it was sent or failed.
                    await Task.Delay(IdxPaketAraligiMs).ConfigureAwait(false); // paketler arası bekleme
                }
                finally { saticiKilidi.Release(); }
            }
            // Returns the number of products sent, not the number of packets.
            return gonderilen;
        }
    }
}
