/*
 * Compares a store's N11 listings with supplier products in local SQLite and sends N11 only the
 * stock and price rows that differ. N11MagazayiKarsilastirmaliGuncelleAsync takes a per-store lock
 * and clears the store's work tables. It then reads listings, writes supplier targets, lets
 * N11FarklariHesapla fill n11_fark, and has N11FarklariGonderAsync page that table into packages
 * of 1,000. Each package goes through N11FarkPaketiGonderAsync under a semaphore shared by every
 * call with the same app key, and the tables are emptied again in a finally block. The Pazarama
 * half has the same shape: it holds logging, decimal parsing, table setup, cleanup, counting and
 * cursor de-duplication helpers over its own database.
 */
using Newtonsoft.Json;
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
    // N11 mağazaları için karşılaştırmalı stok + fiyat güncellemesi:
    //   1) N11 üzerindeki ilanlar yerel SQLite'a okunur.
    //   2) Seçili tedarikçilerin ürünleri hedef tabloya yazılır.
    //   3) Aynı stok kodlu olanlar karşılaştırılır; yalnız stoğu ya da fiyatı farklı olanlar
    //      N11'e gidiyor. N11'de olup bizde olmayan ilanlara dokunulmuyor.
    // N11 gönderim sonucunu asenkron veriyor; her paketin görev sonucu ayrıca sorgulanır.
    // Gönderimler satıcı bazlı kilitle sıralanır.
    public partial class Ana_form : Form
    {
        // ------------------------------------------------------------------
        // YARDIMCILAR
        // ------------------------------------------------------------------

        // Hedefleri stok koduna göre gruplar, ilanla kıyaslar ve farklı olanları n11_fark tablosuna yazar.
        // Aynı stok koduna birden fazla ürün düşerse ilanın grup koduyla eşleşen seçilir; eşleşme yoksa stok 0 gider.
        private static N11FarkOzeti N11FarklariHesapla(string magaza)
        {
            // Collects the counters that the caller later prints in one summary line.
            var ozet = new N11FarkOzeti();
            // Separate connections let the reader stay open over the join while the inserts run
            // inside a transaction on the other connection.
            using (var okuConn = new SQLiteConnection(N11KarsilastirmaDb))
            using (var yazConn = new SQLiteConnection(N11KarsilastirmaDb))
            {
                okuConn.Open();
                yazConn.Open();
                // The inner join keeps only targets that have a listing with the same store and
                // stock code. Ordering by stock code puts all candidates for one code next to each
                // other, which the grouping loop below depends on.
                using (var oku = new SQLiteCommand(@"
SELECT h.stok_kodu, h.tedarikci, h.urun_kodu, h.varyant, h.ana_kod, h.stok, h.satis, h.liste,
       i.stok_kodu AS ilan_kodu, i.grup_kodu, i.adet, i.satis AS ilan_satis, i.liste AS ilan_liste
FROM n11_hedef h
JOIN n11_ilan i ON i.magaza = h.magaza AND i.stok_kodu = h.stok_kodu
WHERE h.magaza = @m
ORDER BY h.stok_kodu;", okuConn))
                using (var tx = yazConn.BeginTransaction())
                using (var yaz = new SQLiteCommand(@"
INSERT INTO n11_fark (magaza, stok_kodu, adet, satis, liste)
VALUES (@m, @s, @a, @sf, @lf);", yazConn, tx))
                {
                    oku.Parameters.AddWithValue("@m", magaza);
                    // The insert parameters are created once, and only their values change for
                    // each group written.
                    yaz.Parameters.Add("@m", DbType.String).Value = magaza;
                    SQLiteParameter yS = yaz.Parameters.Add("@s", DbType.String);
                    SQLiteParameter yA = yaz.Parameters.Add("@a", DbType.Int32);
                    SQLiteParameter ySf = yaz.Parameters.Add("@sf", DbType.Double);
                    SQLiteParameter yLf = yaz.Parameters.Add("@lf", DbType.Double);

                    // Holds the state of the current group. The listing values are taken from the
                    // first row of each group and stay fixed until the stock code changes.
                    string oncekiKod = null, ilanStokKodu = null, ilanGrupKodu = null;
                    int? ilanAdet = null;
                    decimal? ilanSatis = null, ilanListe = null;
                    var adaylar = new List<N11Hedef>();

                    // Closes over the group state above. It is called each time the stock code
                    // changes and once more after the reader ends, and it writes at most one
                    // n11_fark row per group.
                    Action grubuIsle = () =>
                    {
                        // The list is empty on the first call, before any row has been read, and
                        // when the join returned nothing.
                        if (adaylar.Count == 0) return;
                        ozet.Eslesen++;

                        N11Hedef secilen;
                        if (adaylar.Count == 1)
                        {
                            secilen = adaylar[0];
                        }
                        else if (adaylar.All(a => !a.Varyant))
                        {
                            secilen = adaylar.OrderByDescending(a => a.Stok).First();
                            ozet.CakismaCozulen++;
                        }
                        else
                        {
                            // For variants, a candidate's trimmed AnaKod must equal the listing's
                            // group code, ignoring case. A blank listing group code matches no
                            // candidate.
                            var grupEslesen = adaylar.Where(a => !string.IsNullOrWhiteSpace(ilanGrupKodu)
                                && string.Equals((a.AnaKod ?? "").Trim(), ilanGrupKodu, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (grupEslesen.Count > 0)
                            {
                                secilen = grupEslesen.OrderByDescending(a => a.Stok).First();
                                ozet.CakismaCozulen++;
                            }
                            else
                            {
                                // A synthetic target with stock 0 and no prices, so fiyatGonder is
                                // false and only a zero quantity is compared and sent.
                                secilen = new N11Hedef { StokKodu = adaylar[0].StokKodu, Stok = 0 };
                                ozet.CakismaSifirlanan++;
                            }
                        }

                        // A price is only sent with positive stock, a sale price above 0 and a
                        // list price present. At stock 0 only the quantity counts.
                        bool fiyatGonder = secilen.Stok > 0 && secilen.Satis.HasValue && secilen.Satis.Value > 0m && secilen.Liste.HasValue;
                        // An unknown listing quantity always counts as a stock difference.
                        bool stokFarkli = !ilanAdet.HasValue || ilanAdet.Value != secilen.Stok;
                        // The prices are compared as decimals, so 99.90 and 99.9 are equal. A
                        // missing listing price counts as different, but only when a price is
                        // being sent at all.
                        bool fiyatFarkli = fiyatGonder && (!ilanSatis.HasValue || ilanSatis.Value != secilen.Satis.Value
                            || !ilanListe.HasValue || ilanListe.Value != secilen.Liste.Value);
                        if (!stokFarkli && !fiyatFarkli)
                        {
                            ozet.Guncel++;
                            return;
                        }

                        ozet.Farkli++;
                        if (stokFarkli) ozet.StokFarki++;
                        if (fiyatFarkli) ozet.FiyatFarki++;
                        // Counts the rows whose stock drops to 0 from a non-zero or unknown
                        // listing quantity.
                        if (secilen.Stok == 0 && (!ilanAdet.HasValue || ilanAdet.Value != 0)) ozet.Sifirlanacak++;

                        // The listing's own stock code is written, not the target's, so the code
                        // sent back has N11's spelling.
                        yS.Value = ilanStokKodu;
                        yA.Value = secilen.Stok;
                        // The prices are stored as REAL doubles. NULL marks a stock-only row, and
                        // N11FarklariGonderAsync then leaves the price fields unset.
                        ySf.Value = fiyatGonder ? (object)(double)secilen.Satis.Value : DBNull.Value;
                        yLf.Value = fiyatGonder ? (object)(double)secilen.Liste.Value : DBNull.Value;
                        yaz.ExecuteNonQuery();
                    };

                    using (var dr = oku.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // A NULL code is read as an empty string.
                            string kod = dr["stok_kodu"]?.ToString() ?? "";
                            // A new group starts when the code differs as judged by
                            // N11KNocaseEsit. oncekiKod is null only before the first row.
                            if (oncekiKod == null || !N11KNocaseEsit(oncekiKod, kod))
                            {
                                // The previous group must be flushed before the listing variables
                                // are overwritten, because grubuIsle reads them.
                                grubuIsle();
                                adaylar.Clear();
                                oncekiKod = kod;
                                // If the listing code is NULL, the target code is used instead.
                                ilanStokKodu = dr["ilan_kodu"]?.ToString() ?? kod;
                                ilanGrupKodu = dr["grup_kodu"] == DBNull.Value ? null : dr["grup_kodu"]?.ToString()?.Trim();
                                // A NULL quantity stays null, which makes stokFarkli true for this
                                // group.
                                ilanAdet = dr["adet"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["adet"]);
                                ilanSatis = N11KDbOku(dr["ilan_satis"]);
                                ilanListe = N11KDbOku(dr["ilan_liste"]);
                            }
                            adaylar.Add(new N11Hedef
                            {
                                StokKodu = kod,
                                Tedarikci = dr["tedarikci"]?.ToString(),
                                UrunKodu = dr["urun_kodu"]?.ToString(),
                                Varyant = Convert.ToInt32(dr["varyant"]) == 1,
                                AnaKod = dr["ana_kod"] == DBNull.Value ? null : dr["ana_kod"]?.ToString(),
                                Stok = Convert.ToInt32(dr["stok"]),
                                Satis = N11KDbOku(dr["satis"]),
                                Liste = N11KDbOku(dr["liste"])
                            });
                        }
                    }
                    // Flushes the last group, since no later code change triggers it.
                    grubuIsle();
                    // All inserts are committed together. If an exception is thrown earlier, the
                    // transaction is disposed uncommitted and none of these n11_fark rows are
                    // kept.
                    tx.Commit();
                }
            }
            return ozet;
        }

        // Tek paketi satıcı kilidi altında gönderir ve görev sonucunu sorgular. Saatlik limitte kilit
        // bırakılır, beklenir ve aynı paket yeniden gönderilir. false dönerse kalan paketler gönderilmez.
        private async Task<bool> N11FarkPaketiGonderAsync(string magazaAdi, List<N11PriceStockSkuItem> paket, int paketNo, int toplamPaket, string appKey, string appSecret)
        {
            // Calls that use the same appKey queue on the semaphore that N11SaticiKilidi returns
            // for it, so their packages go out one at a time.
            SemaphoreSlim saticiKilidi = N11SaticiKilidi(appKey);
            await saticiKilidi.WaitAsync().ConfigureAwait(false);
            // Tracks whether this call holds the lock, so the finally block releases it only when
            // held, including after LimitBekleAsync has released it.
            bool kilitte = true;

            // Releases the lock during the wait so other senders with this key can move on, then
            // takes it again before the same package is resent.
            async Task LimitBekleAsync()
            {
                saticiKilidi.Release();
                kilitte = false;
                await Task.Delay(N11LimitBeklemeMs).ConfigureAwait(false);
                await saticiKilidi.WaitAsync().ConfigureAwait(false);
                kilitte = true;
            }

            try
            {
                // For example, "paket 2/5".
                string paketEtiketi = "paket " + paketNo + "/" + toplamPaket;
                long gorevId;
                N11TaskProcessResult sonuc;
                // The loop repeats only for the two rate-limit cases. Every other outcome leaves
                // through return or break.
                while (true)
                {
                    // The JSON is rebuilt on each attempt from the same unchanged package.
                    string json = CreateN11PriceStockUpdateJson(paket);
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → " + paketEtiketi + " gönderiliyor (" + paket.Count + " ürün).");
                    N11SendResult gonderim = await TrySendPriceStockJsonToN11Async(json, appKey, appSecret).ConfigureAwait(false);
                    if (!gonderim.IsSuccess)
                    {
                        // 401 or 403 returns false, and N11FarklariGonderAsync then stops sending
                        // the remaining packages.
                        if (gonderim.StatusCode == 401 || gonderim.StatusCode == 403)
                        {
                            N11KLog("[N11][KARŞILAŞTIRMA][İPTAL] " + magazaAdi + " → Mağaza API'si pasif veya yetkisiz! Kalan paketler gönderilmedi.");
                            return false;
                        }
                        // A response containing this error code is handled as the hourly limit:
                        // wait, then resend the same package.
                        if (!string.IsNullOrWhiteSpace(gonderim.ResponseContent) && gonderim.ResponseContent.Contains("TASK_ERR_010"))
                        {
                            N11KLog("[N11][LİMİT] " + magazaAdi + " → Saatlik limit dolmuş. 10 dakika beklenip aynı paket yeniden gönderilecek.");
                            await LimitBekleAsync().ConfigureAwait(false);
                            continue;
                        }
                        // Other failures are logged with the response cut to 400 characters.
                        // Returning true lets the next package still be sent.
                        N11KLog("[N11][KARŞILAŞTIRMA][HATA] " + magazaAdi + " → " + paketEtiketi + " gönderilemedi. HTTP " + gonderim.StatusCode
                            + (string.IsNullOrWhiteSpace(gonderim.ResponseContent) ? "" : " | " + HbKisalt(gonderim.ResponseContent, 400)));
                        return true;
                    }
                    // Without a numeric task id the result cannot be polled, and the package is
                    // treated as done.
                    if (string.IsNullOrWhiteSpace(gonderim.TaskId) || !long.TryParse(gonderim.TaskId, out gorevId))
                    {
                        N11KLog("[N11][KARŞILAŞTIRMA][UYARI] " + magazaAdi + " → " + paketEtiketi + " kabul edildi ama görev numarası dönmedi; sonucu sorulamadı.");
                        return true;
                    }
                    // A task result that reports the rate limit also leads to a wait and a resend
                    // of the same package.
                    sonuc = await WaitForN11TaskResultAsync(gorevId, appKey, appSecret).ConfigureAwait(false);
                    if (!sonuc.IsRateLimitExceeded) break;

                    N11KLog("[N11][LİMİT] " + magazaAdi + " → " + paketEtiketi + " saatlik limite takıldı. 10 dakika beklenip aynı paket yeniden gönderilecek.");
                    await LimitBekleAsync().ConfigureAwait(false);
                }

                // A task that has not completed only produces a warning, and the method still
                // returns true.
                if (!sonuc.IsCompleted)
                    N11KLog("[N11][KARŞILAŞTIRMA][UYARI] " + magazaAdi + " → " + paketEtiketi + " gönderildi (görev " + gorevId + "), sonucu 60 sn içinde gelmedi.");
                else
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → " + paketEtiketi + " işlendi (görev " + gorevId + ", durum: " + (sonuc.TaskStatus ?? "-")
                        + (string.IsNullOrWhiteSpace(sonuc.ErrorText) ? "" : ", ilk ürün: " + HbKisalt(sonuc.ErrorText, 300)) + ").");

                // Waits one second while still holding the lock, which spaces out consecutive
                // packages for this key.
                await Task.Delay(1000).ConfigureAwait(false);
                return true;
            }
            finally
            {
                if (kilitte) saticiKilidi.Release();
            }
        }

        // Bir mağazanın farklı ürünlerini yerel fark tablosundan 1.000'lik paketler halinde N11'e gönderir.
        // Bir paket gönderimi iptal ederse kalanlar gönderilmez.
        private async Task<int> N11FarklariGonderAsync(string magaza, string magazaAdi, string appKey, string appSecret, int farkSayisi)
        {
            // For example, 2,345 differences give 3 packages, and 0 gives 0.
            int toplamPaket = (int)Math.Ceiling(farkSayisi / 1000.0);
            int paketNo = 0, gonderilen = 0;
            // Keyset paging: each query starts after the last rowid read, so no row is read twice
            // and no OFFSET is needed.
            long sonRowid = 0;
            while (true)
            {
                var paket = new List<N11PriceStockSkuItem>();
                using (var conn = new SQLiteConnection(N11KarsilastirmaDb))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(
                        "SELECT rowid, stok_kodu, adet, satis, liste FROM n11_fark WHERE magaza = @m AND rowid > @r ORDER BY rowid LIMIT @n;", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@r", sonRowid);
                        cmd.Parameters.AddWithValue("@n", 1000);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The rows arrive in rowid order, so after the loop sonRowid holds
                                // the largest rowid in this page.
                                sonRowid = Convert.ToInt64(dr["rowid"]);
                                var urun = new N11PriceStockSkuItem
                                {
                                    StockCode = dr["stok_kodu"]?.ToString(),
                                    Quantity = Convert.ToInt32(dr["adet"])
                                };
                                decimal? satis = N11KDbOku(dr["satis"]), liste = N11KDbOku(dr["liste"]);
                                // Prices are attached only when both are stored and the quantity
                                // is positive. Otherwise the item carries the quantity alone.
                                if (satis.HasValue && liste.HasValue && urun.Quantity > 0)
                                {
                                    urun.SalePrice = satis.Value;
                                    urun.ListPrice = liste.Value;
                                    urun.CurrencyType = "TL";
                                }
                                paket.Add(urun);
                            }
                            // An empty page ends the outer loop, because every difference has then
                            // been read.
                            if (paket.Count == 0) break;
                        }
                    }
                }
                // Math.Max keeps the label's total at least as large as the current package number
                // if the table holds more rows than farkSayisi. A false result stops sending, and
                // that package is not added to gonderilen.
                if (!await N11FarkPaketiGonderAsync(magazaAdi, paket, ++paketNo, Math.Max(toplamPaket, paketNo),
                    appKey, appSecret).ConfigureAwait(false)) break;
                gonderilen += paket.Count;
            }
            return gonderilen;
        }

        // ------------------------------------------------------------------
        // N11'E GÜNCELLEME
        // ------------------------------------------------------------------
        private async Task N11MagazayiKarsilastirmaliGuncelleAsync(string magazaAdi, string magazaId,
            string appKey, string appSecret, List<string> tedarikciler)
        {
            // The store key built from the name and id serves as the magaza column value and as
            // the lock key.
            string magaza = FormatMagazaForDb(magazaAdi, magazaId);
            // A store with no suppliers returns before any lock is taken or any table is touched.
            if (tedarikciler == null || tedarikciler.Count == 0)
            {
                N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → bağlı tedarikçi yok; mağaza atlandı.");
                return;
            }

            // Aynı mağaza iki kez aynı anda taranmaz (manuel tetik bitmeden otomatik başlarsa ikisi de
            // aynı geçici tabloyu paylaşırdı).
            SemaphoreSlim kilit = _n11KarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            await kilit.WaitAsync().ConfigureAwait(false);
            try
            {
                // The tables are created if missing, then any leftovers for this store are removed
                // so the comparison starts from empty tables.
                N11KarsilastirmaDbHazirla();
                N11KarsilastirmaTemizle(magaza);

                N11KLog("");
                N11KLog("=== [N11][KARŞILAŞTIRMALI STOK + FİYAT] " + magazaAdi + " ("
                    + string.Join(", ", tedarikciler) + ") ===");
                N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → N11'deki ilanlar okunuyor...");
                // Item1 reports whether the read finished, and Item3 is the total N11 reported.
                // The listings themselves land in n11_ilan.
                var ilanlariCek = await N11IlanlariCekAsync(magaza, magazaAdi, appKey, appSecret).ConfigureAwait(false);
                // This early return still passes through the finally block, so the tables are
                // cleared and the lock is released.
                if (!ilanlariCek.Item1) return; // okuma tamamlanmadı; yarım liste karşılaştırması yapılmaz
                int ilanSayisi = N11IlanSayisi(magaza);
                if (ilanSayisi == 0)
                {
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → N11'de ilan yok; gönderim yapılmadı.");
                    return;
                }
                // For example, if N11 reports 1,200 listings and 1,150 are stored, the log says 50
                // will not be updated this round.
                N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → N11'de " + ilanSayisi + " ilan okundu."
                    + (ilanlariCek.Item3 > ilanSayisi ? " (N11 toplam " + ilanlariCek.Item3 + " bildirdi; okunamayan "
                        + (ilanlariCek.Item3 - ilanSayisi) + " ilan bu turda güncellenmeyecek.)" : ""));

                // Keeps up to three sample codes, gathered across all suppliers, for the no-match
                // diagnostic below.
                var ornekBizimKodlar = new List<string>();
                foreach (string tedarikci in tedarikciler)
                {
                    // Suppliers are processed one after another, and each adds its rows to the
                    // same store's targets.
                    N11HedefSayaci h = await N11HedefleriYazAsync(magaza, tedarikci).ConfigureAwait(false);
                    foreach (string k in h.OrnekKodlar) if (ornekBizimKodlar.Count < 3) ornekBizimKodlar.Add(k);
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " / " + tedarikci + " → " + h.Okunan + " ürün okundu, N11'de ilanı olan " + h.IlaniOlan + " ürün/varyant."
                        + (h.KarOraniYok > 0 ? " Kâr oranı tanımlı olmayan ya da fiyatı 0 olan " + h.KarOraniYok
                            + " ürünün stoğu 0 gidecek, fiyatı gönderilmeyecek (örnek: " + string.Join("; ", h.KarOraniYokOrnek) + ")." : ""));
                }

                N11FarkOzeti ozet = N11FarklariHesapla(magaza);
                N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → bize ait " + ozet.Eslesen + " ilan, zaten güncel " + ozet.Guncel
                    + ", farklı " + ozet.Farkli + " (stok farkı " + ozet.StokFarki + ", fiyat farkı " + ozet.FiyatFarki + ")"
                    + (ozet.Sifirlanacak > 0 ? ", stoğu sıfırlanacak " + ozet.Sifirlanacak : "")
                    + ". N11'de olup bizim listemizde olmayan " + Math.Max(0, ilanSayisi - ozet.Eslesen) + " ilana dokunulmadı.");
                // When nothing matched, the log shows sample codes from both sides so that a
                // difference in code format can be seen.
                if (ozet.Eslesen == 0)
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → N11'deki ilanların hiçbiri bizim ürünlerle eşleşmedi. N11'deki örnek stok kodları: "
                        + string.Join(", ", KarsilastirmaOrnekIlanKodlari(N11KarsilastirmaDb, "n11_ilan", "stok_kodu", magaza)) + " — bizim ürünlerden üretilen örnek kodlar: "
                        + string.Join(", ", ornekBizimKodlar) + ". Kodlar farklı biçimdeyse mağazanın kod değiştirme ayarını kontrol edin; aynıysa bu ilanlar başka bir kaynaktan açılmıştır.");
                if (ozet.CakismaCozulen > 0 || ozet.CakismaSifirlanan > 0)
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → aynı stok kodu bizde birden fazla üründen geliyor: " + ozet.CakismaCozulen
                        + " tanesinde ilanın ait olduğu ürün seçildi"
                        + (ozet.CakismaSifirlanan > 0 ? ", " + ozet.CakismaSifirlanan + " tanesinde ilanın grup kodu bizdeki ürünlerle eşleşmedi; yanlış ürün satılmasın diye stok 0 gidecek" : "") + ".");
                if (ozet.Farkli == 0)
                {
                    N11KLog("[N11][KARŞILAŞTIRMA] " + magazaAdi + " → her şey güncel; gönderim yapılmadı.");
                    return;
                }

                // The difference count is passed on only to label the package totals.
                int gonderilen = await N11FarklariGonderAsync(magaza, magazaAdi, appKey, appSecret, ozet.Farkli).ConfigureAwait(false);
                N11KLog("[N11][BİTTİ] " + magazaAdi + " → " + gonderilen + " / " + ozet.Farkli + " farklı ürün N11'e gönderildi.");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller sees a normal completion.
                N11KLog("[N11][KARŞILAŞTIRMA][HATA] " + magazaAdi + " → " + ex.Message);
            }
            finally
            {
                // Geçici tablolar her durumda temizlenir.
                try { N11KarsilastirmaTemizle(magaza); } catch { }
                // The lock is released after cleanup, so the next run for this store never sees
                // half-cleared tables.
                kilit.Release();
            }
        }

        private static List<string> KarsilastirmaOrnekIlanKodlari(string connStr, string tablo, string kolon, string magaza)
        {
            // Returns at most three values, with no ORDER BY, so which rows SQLite picks is
            // unspecified. A NULL value comes back as an empty string, because DBNull.ToString
            // returns empty.
            var l = new List<string>();
            using (var conn = new SQLiteConnection(connStr))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT " + kolon + " FROM " + tablo + " WHERE magaza = @m LIMIT 3;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    using (var dr = cmd.ExecuteReader()) while (dr.Read()) l.Add(dr[0]?.ToString());
                }
            }
            return l;
        }

        // ====================================================================
        // PAZARAMA — N11 ile aynı karşılaştırmalı mimari
        // ====================================================================
        private void PzKLog(string satir)
        {
            // Each call appends exactly one line to richTextBox1 through
            // UIThreadHelper.AppendTextSafe.
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\n");
        }

        // Ondalık okuma: önce kültürden bağımsız, olmazsa geçerli kültürle; okunamazsa 0.
        private static decimal PzKOndalikOku(object val)
        {
            // Null, DBNull and blank text all give 0, so a real zero cannot be told apart from a
            // missing value.
            if (val == null || val == DBNull.Value) return 0m;
            string zi = val.ToString();
            if (string.IsNullOrWhiteSpace(zi)) return 0m;
            decimal sonuc;
            // NumberStyles.Float allows no thousands separators, so the invariant parse rejects
            // "1,5". The current-culture try runs only for text the invariant culture rejects, and
            // anything unreadable becomes 0.
            if (decimal.TryParse(zi, NumberStyles.Float, CultureInfo.InvariantCulture, out sonuc)) return sonuc;
            // Because the invariant parse runs first, "1.500" yields 1.5, while "1.234,5" falls
            // through to the current culture and, under Turkish settings, yields 1234.5.
            if (decimal.TryParse(zi, NumberStyles.Any, CultureInfo.CurrentCulture, out sonuc)) return sonuc;
            return 0m;
        }

        private static void PzKarsilastirmaDbHazirla()
        {
            using (var conn = new SQLiteConnection(PzKarsilastirmaDb))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // auto_vacuum FULL değilse açılır ve dosya bir kez VACUUM'lanır.
                    cmd.CommandText = "PRAGMA auto_vacuum;";
                    // In SQLite, auto_vacuum value 1 means FULL. On an existing file the mode
                    // change only takes effect after VACUUM, and any failure is ignored so table
                    // setup still continues.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 1)
                        try { cmd.CommandText = "PRAGMA auto_vacuum = FULL;"; cmd.ExecuteNonQuery();
                              cmd.CommandText = "VACUUM;"; cmd.ExecuteNonQuery(); } catch { }
                    // pz_ilan allows one listing per store and code, ignoring case. pz_hedef has
                    // no key, so several candidates can share a code. pz_imlec records the cursor
                    // values already seen per store. IF NOT EXISTS lets this run before every
                    // comparison.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS pz_ilan (
    magaza    TEXT NOT NULL,
    kod       TEXT NOT NULL COLLATE NOCASE,
    grup_kodu TEXT,
    adet      INTEGER,
    satis     REAL,
    liste     REAL,
    PRIMARY KEY (magaza, kod)
);
CREATE TABLE IF NOT EXISTS pz_hedef (
    magaza    TEXT NOT NULL,
    kod       TEXT NOT NULL COLLATE NOCASE,
    tedarikci TEXT,
    urun_kodu TEXT,
    varyant   INTEGER,
    ana_kod   TEXT,
    stok      INTEGER,
    satis     REAL,
    liste     REAL
);
CREATE INDEX IF NOT EXISTS ix_pz_hedef ON pz_hedef (magaza, kod);
CREATE TABLE IF NOT EXISTS pz_fark (
    magaza    TEXT NOT NULL,
    kod       TEXT NOT NULL,
    adet      INTEGER,
    satis     REAL,
    liste     REAL
);
CREATE INDEX IF NOT EXISTS ix_pz_fark ON pz_fark (magaza);
CREATE TABLE IF NOT EXISTS pz_imlec (
    magaza    TEXT NOT NULL,
    imlec     TEXT NOT NULL,
    PRIMARY KEY (magaza, imlec)
);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void PzKarsilastirmaTemizle(string magaza)
        {
            using (var conn = new SQLiteConnection(PzKarsilastirmaDb))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    // The four deletes share one transaction, so either all of the store's rows go
                    // or none do. The single @m parameter is reused for each command text.
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.CommandText = "DELETE FROM pz_ilan WHERE magaza = @m;"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM pz_hedef WHERE magaza = @m;"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM pz_fark WHERE magaza = @m;"; cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM pz_imlec WHERE magaza = @m;"; cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            }
        }

        private static int PzIlanSayisi(string magaza)
        {
            using (var conn = new SQLiteConnection(PzKarsilastirmaDb))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM pz_ilan WHERE magaza = @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    // COUNT(*) always returns a row, so the scalar is never null here.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        private static SQLiteCommand PzImlecKomutu(SQLiteConnection conn, string sql, string magaza)
        {
            // Binds the store and leaves @i for PzImlecEkle to fill on each call. The caller owns
            // the returned command and must dispose it.
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.Add("@m", DbType.String).Value = magaza;
            cmd.Parameters.Add("@i", DbType.String);
            return cmd;
        }

        private static bool PzImlecEkle(SQLiteCommand varMi, SQLiteCommand ekle, string imlec)
        {
            // Checks first, then inserts. ExecuteScalar returns null when the lookup finds no row,
            // so the same cursor text passed twice returns true the first time and false the
            // second.
            varMi.Parameters["@i"].Value = imlec;
            if (varMi.ExecuteScalar() != null) return false;
            ekle.Parameters["@i"].Value = imlec;
            ekle.ExecuteNonQuery();
            return true;
        }
    }
}
