/*
 * Brings marketplace listings up to date by comparing them with local product targets and sending
 * only the differences, for ÇiçekSepeti and İdefix. For ÇiçekSepeti, the per-store entry method
 * first takes a store lock and prepares the comparison database. It then reads the marketplace
 * inventory, writes local targets for each supplier and computes differences into cs_fark, which
 * CsFarklariGonderAsync pages through by rowid and sends in batches under a per-seller lock. If
 * the inventory cannot be fully read, it clears the store's rows and falls back to sending every
 * product the old way. The İdefix part shares one SQLite comparison file between concurrent runs
 * through a locked usage counter, reads the inventory page by page into idx_ilan with repeat-page
 * and total-count checks, and picks a target price by trying ratio rules in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        // ========================================================
        // ÇiçekSepeti — KARŞILAŞTIRMALI GÜNCELLEME
        //
        // Önce ÇiçekSepeti'nden ilan envanteri okunur, yerel hedeflerle stok kodu
        // bazında karşılaştırılır, yalnızca farkı olanlar /v1/products/batch ile
        // gönderilir. Envanter okunamazsa mağaza eski yönteme döner (stoklar güncel
        // kalsın diye).
        // ========================================================

        // Bir pakette gönderilen en fazla ürün.
        private const int CsFarkPaketBoyutu = 200;
        // Paketler arasında beklenen süre; 429 geri çekilmesinin de tabanı.
        private const int CsPaketAraligiMs = 2000;

        /// <summary>Farklı ürünleri paketler hâlinde ÇiçekSepeti'ne gönderir.</summary>
        private async Task<int> CsFarklariGonderAsync(
            CiceksepetiApiClient api, string apiKey, string magaza, string magazaAdi,
            int farkSayisi, string etiket)
        {
            // Used only for the progress log. For example, 450 differences give ceiling(450 / 200)
            // = 3 packets; the log shows Math.Max(toplamPaket, paketNo) so the denominator never
            // drops below the current packet number.
            int toplamPaket = (int)Math.Ceiling(farkSayisi / (double)CsFarkPaketBoyutu);
            int paketNo = 0;
            int gonderilen = 0;
            // Keyset cursor: each query resumes after the last rowid read. The loop ends when a
            // query returns no rows, and a zero-difference store returns 0 on the first pass.
            long sonRowid = 0;

            while (true)
            {
                JArray paket = new JArray();
                // A fresh connection is opened per packet and disposed before the network call, so
                // the database is not held open across the awaits.
                using (SQLiteConnection conn = new SQLiteConnection(CsKarsilastirmaDb))
                {
                    conn.Open();
                    // Yalnız rowid'si büyük kayıtlar çekilir: sonsuz döngüye karşı.
                    string sql = @"
SELECT rowid, stok_kodu, adet, satis FROM cs_fark
WHERE magaza = @m AND rowid > @r
ORDER BY rowid
LIMIT @n;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@r", sonRowid);
                        cmd.Parameters.AddWithValue("@n", CsFarkPaketBoyutu);
                        using (SQLiteDataReader rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                sonRowid = Convert.ToInt64(rd["rowid"]);
                                // stockCode is always set; stockQuantity and salesPrice are added
                                // only when the row carries them, so a price-only difference sends
                                // no quantity field and vice versa.
                                JObject urun = new JObject { ["stockCode"] = rd["stok_kodu"]?.ToString() };
                                if (rd["adet"] != DBNull.Value)
                                    urun["stockQuantity"] = Convert.ToInt32(rd["adet"]);
                                decimal? satis = N11KDbOku(rd["satis"]);
                                if (satis.HasValue) urun["salesPrice"] = satis.Value;
                                paket.Add(urun);
                            }
                        }
                    }
                }
                // Reaching an empty read is the only normal exit from the loop.
                if (paket.Count == 0) break;

                paketNo++;
                // The lock is keyed by API key, so stores sharing one key send strictly one packet
                // at a time. It is held through the retries and the 2 s pause that follows.
                SemaphoreSlim saticiKilidi = CsSaticiKilidi(apiKey);
                await saticiKilidi.WaitAsync().ConfigureAwait(false);
                try
                {
                    // At most 5 attempts. Only masked messages containing " 429 " are retried,
                    // waiting 15 s × attempt (15, 30, 45, 60 s). Any other error, or a 429 on the
                    // fifth attempt, logs and abandons this packet, and the outer loop moves on to
                    // the next one.
                    for (int deneme = 1; deneme <= 5; deneme++)
                    {
                        try
                        {
                            JObject cevap = await api.StokFiyatGuncelleAsync(paket, CancellationToken.None).ConfigureAwait(false);
                            // Counted only after the call returns without throwing, so failed
                            // packets are not included in the returned total.
                            gonderilen += paket.Count;
                            CsKLog($"{etiket} {magazaAdi} → paket {paketNo}/{Math.Max(toplamPaket, paketNo)} gönderildi ({paket.Count} ürün, takip no: {(cevap?["batchId"]?.ToString() ?? "-")}).");
                            break;
                        }
                        catch (Exception ex)
                        {
                            string hata = GunlukMaskesi.Maskele(ex.Message);
                            if (hata.Contains(" 429 ") && deneme < 5)
                                await Task.Delay(15000 * deneme).ConfigureAwait(false);
                            else
                            {
                                CsKLog($"{etiket}[HATA] {magazaAdi} → paket {paketNo} gönderilemedi: {HbKisalt(hata, 400)}");
                                break;
                            }
                        }
                    }
                    // The pause sits inside the locked section and also runs after a failed
                    // packet, so the next packet on the same key always waits at least
                    // CsPaketAraligiMs.
                    await Task.Delay(CsPaketAraligiMs).ConfigureAwait(false);
                }
                finally
                {
                    saticiKilidi.Release();
                }
            }
            // Number of products in packets that were accepted; it can be lower than farkSayisi.
            return gonderilen;
        }

        /// <summary>
        /// İlan listesi okunamadığında eski toplu yolu çalıştırır — stoklar güncel kalsın diye.
        /// </summary>
        private async Task CsEskiYolaDonAsync(string magazaAdi, string magazaId, string apiKey,
            List<string> tedarikciler, KarsilastirmaTuru tur)
        {
            // Each supplier and each kind of update has its own try, so one failure is logged and
            // the remaining suppliers still run. Stok runs only stock, Fiyat runs only price, and
            // any other value runs both.
            foreach (string tedarikci in tedarikciler)
            {
                if (tur != KarsilastirmaTuru.Fiyat)
                {
                    try { await ciceksepeti_manuel_stok_guncelleme(magazaAdi, magazaId, tedarikci, apiKey).ConfigureAwait(false); }
                    catch (Exception ex) { CsKLog($"[ÇS][ESKİ YOL][HATA] {magazaAdi} / {tedarikci} stok: {GunlukMaskesi.Maskele(ex.Message)}"); }
                }

                if (tur != KarsilastirmaTuru.Stok)
                {
                    try { await ciceksepeti_manuel_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, apiKey).ConfigureAwait(false); }
                    catch (Exception ex) { CsKLog($"[ÇS][ESKİ YOL][HATA] {magazaAdi} / {tedarikci} fiyat: {GunlukMaskesi.Maskele(ex.Message)}"); }
                }
            }
        }

        /// <summary>Çiçeksepeti ürünlerini karşılaştırmalı olarak günceller (stok veya fiyat).</summary>
        private async Task CsMagazayiKarsilastirmaliGuncelleAsync(
            string magazaAdi, string magazaId, string apiKey,
            List<string> tedarikciler, KarsilastirmaTuru tur)
        {
            string etiket = tur == KarsilastirmaTuru.Stok ? "[ÇS-STOK][KARŞILAŞTIRMA]"
                          : tur == KarsilastirmaTuru.Fiyat ? "[ÇS-FİYAT][KARŞILAŞTIRMA]"
                          : "[ÇS][KARŞILAŞTIRMA]";
            // This formatted key is used for every comparison-table row and for the per-store
            // lock.
            string magaza = FormatMagazaForDb(magazaAdi, magazaId);

            // These checks return before any lock is taken, so there is nothing to release.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                CsKLog($"{etiket} {magazaAdi} → API bilgisi eksik; mağaza atlandı.");
                return;
            }
            if (tedarikciler == null || tedarikciler.Count == 0)
            {
                CsKLog($"{etiket} {magazaAdi} → bağlı tedarikçi yok; mağaza atlandı.");
                return;
            }

            // Mağaza başına tek karşılaştırma.
            SemaphoreSlim kilit = _csKarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            // A second run for the same store waits here until the first finishes.
            // CsKarsilastirmaBasla registers use of the comparison database and is matched by
            // CsKarsilastirmaBirak in the finally block.
            await kilit.WaitAsync().ConfigureAwait(false);
            CsKarsilastirmaBasla();
            try
            {
                // Ensures the tables exist, then removes this store's leftover rows so old
                // listings or differences cannot leak into this run.
                CsKarsilastirmaDbHazirla();
                CsKarsilastirmaTemizle(magaza);
                string turEtiketi = tur == KarsilastirmaTuru.Stok ? "STOK"
                                  : tur == KarsilastirmaTuru.Fiyat ? "FİYAT" : "STOK + FİYAT";
                CsKLog("");
                CsKLog($"=== [ÇİÇEKSEPETİ][KARŞILAŞTIRMALI {turEtiketi}] {magazaAdi} ({string.Join(", ", tedarikciler)}) ===");
                CsKLog($"{etiket} {magazaAdi} → ÇiçekSepeti'ndeki ilanlar okunuyor (ÇiçekSepeti dakikada en çok ~700 ilan veriyor)...");

                CiceksepetiApiClient api = new CiceksepetiApiClient(apiKey, magazaId);
                CsIlanSonucu ilanlar = await CsIlanlariCekAsync(api, magaza, magazaAdi, etiket).ConfigureAwait(false);
                if (!ilanlar.Tamam)
                {
                    CsKLog($"{etiket}[UYARI] {magazaAdi} → {ilanlar.Sebep}. Stoklar güncel kalsın diye bu mağazada eski yöntemle tedarikçinin tüm ürünleri gönderiliyor.");
                    // Yarım okunmuş envanterle karşılaştırma yapılmasın.
                    try { CsKarsilastirmaTemizle(magaza); } catch { }
                    // The return still passes through finally, so the counter and the lock are
                    // released.
                    await CsEskiYolaDonAsync(magazaAdi, magazaId, apiKey, tedarikciler, tur).ConfigureAwait(false);
                    return;
                }

                // Counted from the database rather than from the read result, so it reflects the
                // distinct listing rows actually stored.
                int ilanSayisi = CsIlanSayisi(magaza);
                if (ilanSayisi == 0)
                {
                    CsKLog($"{etiket} {magazaAdi} → ÇiçekSepeti'nde ilan yok; gönderim yapılmadı.");
                    return;
                }
                CsKLog($"{etiket} {magazaAdi} → ÇiçekSepeti'nde {ilanSayisi} ilan okundu.");

                // Yerel hedefler okunur.
                List<string> ornekBizimKodlar = new List<string>();
                // Targets for every supplier go into the same store key before differences are
                // computed. Up to 3 sample codes are kept for the mismatch diagnostic below.
                foreach (string tedarikci in tedarikciler)
                {
                    CsHedefSayaci hedef = await CsHedefleriYazAsync(magaza, tedarikci).ConfigureAwait(false);
                    foreach (string kod in hedef.OrnekKodlar)
                        if (ornekBizimKodlar.Count < 3) ornekBizimKodlar.Add(kod);
                    CsKLog($"{etiket} {magazaAdi} / {tedarikci} → {hedef.Okunan} ürün okundu, ÇiçekSepeti'nde ilanı olan {hedef.IlaniOlan} ürün/varyant." +
                        (hedef.KarOraniYok > 0 ? $" Kâr oranı tanımlı olmayan ya da fiyatı 0 olan {hedef.KarOraniYok} ürünün stoğu 0 gidecek, fiyatı gönderilmeyecek (örnek: {string.Join("; ", hedef.KarOraniYokOrnek)})." : ""));
                }

                // Farklar hesaplanır.
                N11FarkOzeti ozet = CsFarklariHesapla(magaza, tur);

                // Untouched listings are the stored listings minus matched ones, clamped at 0. For
                // example, 1000 read and 800 matched reports 200 untouched.
                CsKLog($"{etiket} {magazaAdi} → bize ait {ozet.Eslesen} ilan, zaten güncel {ozet.Guncel}, gönderilecek {ozet.Farkli} (stok farkı {ozet.StokFarki}, fiyat farkı {ozet.FiyatFarki})" +
                    (ozet.Sifirlanacak > 0 ? $", stoğu sıfırlanacak {ozet.Sifirlanacak}" : "") +
                    $". ÇiçekSepeti'nde olup bizim listemizde olmayan {Math.Max(0, ilanSayisi - ozet.Eslesen)} ilana dokunulmadı.");

                // Zero matches usually means the code formats differ, so sample codes from both
                // sides are logged side by side.
                if (ozet.Eslesen == 0)
                {
                    CsKLog($"{etiket} {magazaAdi} → ÇiçekSepeti'ndeki ilanların hiçbiri bizim ürünlerle eşleşmedi. ÇiçekSepeti'ndeki örnek stok kodları: {string.Join(", ", KarsilastirmaOrnekIlanKodlari(CsKarsilastirmaDb, "cs_ilan", "stok_kodu", magaza))} — bizim ürünlerden üretilen örnek kodlar: {string.Join(", ", ornekBizimKodlar)}. Kodlar farklı biçimdeyse mağazanın kod değiştirme ayarını kontrol edin; aynıysa bu ilanlar başka bir kaynaktan açılmıştır.");
                }
                if (ozet.CakismaCozulen > 0 || ozet.CakismaSifirlanan > 0)
                {
                    CsKLog($"{etiket} {magazaAdi} → aynı stok kodu bizde birden fazla üründen geliyor: {ozet.CakismaCozulen} tanesinde ilanın ait olduğu ürün seçildi" +
                        (ozet.CakismaSifirlanan > 0 ? $", {ozet.CakismaSifirlanan} tanesinde ilanın ana ürün kodu bizdeki ürünlerle eşleşmedi; yanlış ürün satılmasın diye stok 0 gidecek" : "") + ".");
                }

                // Skips the send step entirely, which also avoids taking the seller lock.
                if (ozet.Farkli == 0)
                {
                    CsKLog($"{etiket} {magazaAdi} → her şey güncel; gönderim yapılmadı.");
                    return;
                }

                // Farklar paketler hâlinde gönderilir.
                int basarili = await CsFarklariGonderAsync(api, apiKey, magaza, magazaAdi, ozet.Farkli, etiket).ConfigureAwait(false);

                CsKLog($"[ÇS][BİTTİ] {magazaAdi} → {basarili} / {ozet.Farkli} farklı ürün ÇiçekSepeti'ne gönderildi. ÇiçekSepeti işlemleri sırayla uygular (en çok 4 saat).");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a caller looping over stores continues
                // with the next one.
                CsKLog($"{etiket}[HATA] {magazaAdi} → {GunlukMaskesi.Maskele(ex.Message)}");
            }
            finally
            {
                // Any failure while releasing is swallowed so that the semaphore release below is
                // always reached.
                try
                {
                    CsKarsilastirmaBirak(magaza);
                }
                catch { }
                kilit.Release();
            }
        }

        // ========================================================
        // İDEFİX — KARŞILAŞTIRMALI GÜNCELLEME
        // ========================================================

        private static SemaphoreSlim IdxSaticiKilidi(string magazaId)
        {
            // Trims the store id and maps null to an empty string, so all null or blank ids share
            // one lock.
            return _idxSaticiKilitleri.GetOrAdd((magazaId ?? "").Trim(), _ => new SemaphoreSlim(1, 1));
        }

        private void IdxKLog(string satir)
        {
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\n");
        }


        /// <summary>
        /// Deletes the database file together with its -wal and -shm SQLite sidecars. Returns true
        /// when nothing existed, and false on any exception such as a file still in use.
        /// </summary>
        private static bool IdxKarsilastirmaDosyasiniSil()
        {
            try
            {
                foreach (string ek in new[] { "", "-wal", "-shm" })
                    if (File.Exists(IdxKarsilastirmaDosyasi + ek)) File.Delete(IdxKarsilastirmaDosyasi + ek);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Usage counter under a lock: only the first concurrent run starts from a deleted file,
        /// and later runs keep the shared file.
        /// </summary>
        private static void IdxKarsilastirmaBasla()
        {
            lock (_idxKarsilastirmaSayacKilidi)
            {
                if (_idxKarsilastirmaAktif == 0) IdxKarsilastirmaDosyasiniSil();
                _idxKarsilastirmaAktif++;
            }
        }

        /// <summary>
        /// The counter never goes below zero. The last run deletes the whole file; otherwise only
        /// this store's rows are removed.
        /// </summary>
        private static void IdxKarsilastirmaBirak(string magaza)
        {
            lock (_idxKarsilastirmaSayacKilidi)
            {
                if (_idxKarsilastirmaAktif > 0) _idxKarsilastirmaAktif--;
                if (_idxKarsilastirmaAktif == 0 && IdxKarsilastirmaDosyasiniSil()) return;
            }
            // Başka çalışan varsa ya da dosya silinemediyse yalnız bu mağazanın
            // satırları silinir.
            IdxKarsilastirmaTemizle(magaza);
        }

        /// <summary>Karşılaştırma tablolarını yoksa oluşturur.</summary>
        private static void IdxKarsilastirmaDbHazirla()
        {
            // Uses the counter lock so table creation cannot interleave with the file deletion in
            // Basla or Birak.
            lock (_idxKarsilastirmaSayacKilidi)
            {
                using (SQLiteConnection conn = new SQLiteConnection(IdxKarsilastirmaDb))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // idx_ilan keys on (magaza, barkod) with NOCASE, so barcodes differing
                        // only in letter case share one row. idx_hedef has no key, so one barcode
                        // may come from several local products.
                        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS idx_ilan (
    magaza    TEXT NOT NULL,
    barkod    TEXT NOT NULL COLLATE NOCASE,
    adet      INTEGER,
    fiyat     REAL,
    piyasa    REAL,
    PRIMARY KEY (magaza, barkod)
);
CREATE TABLE IF NOT EXISTS idx_hedef (
    magaza    TEXT NOT NULL,
    barkod    TEXT NOT NULL COLLATE NOCASE,
    tedarikci TEXT,
    urun_kodu TEXT,
    varyant   INTEGER,
    ana_kod   TEXT,
    stok      INTEGER,
    satis     REAL
);
CREATE INDEX IF NOT EXISTS ix_idx_hedef ON idx_hedef (magaza, barkod);
CREATE TABLE IF NOT EXISTS idx_fark (
    magaza    TEXT NOT NULL,
    barkod    TEXT NOT NULL,
    adet      INTEGER,
    satis     REAL
);
CREATE INDEX IF NOT EXISTS ix_idx_fark ON idx_fark (magaza);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private static void IdxKarsilastirmaTemizle(string magaza)
        {
            using (SQLiteConnection conn = new SQLiteConnection(IdxKarsilastirmaDb))
            {
                conn.Open();
                // The three deletes run in one transaction, so they are applied together or not at
                // all.
                using (SQLiteTransaction tx = conn.BeginTransaction())
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    // Yalnız bu mağazanın satırları: paralel bir çalıştırma varsa onun
                    // devam eden verisine dokunmaz.
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    foreach (string tablo in new[] { "idx_ilan", "idx_hedef", "idx_fark" })
                    {
                        // The table name comes only from the fixed array above, and the store
                        // stays a parameter.
                        cmd.CommandText = $"DELETE FROM {tablo} WHERE magaza = @m;";
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Olası alan adlarından ilk dolu olanı döndürür (büyük/küçük harf duyarsız).
        /// </summary>
        private static JToken IdxAlan(JObject o, params string[] adlar)
        {
            // JSON null values are skipped and the next name is tried; empty strings are returned
            // as found.
            if (o == null) return null;
            foreach (string ad in adlar)
            {
                JToken t = o.GetValue(ad, StringComparison.OrdinalIgnoreCase);
                if (t != null && t.Type != JTokenType.Null) return t;
            }
            return null;
        }

        private static JArray IdxIlanDizisi(JToken yanit)
        {
            // Accepts a bare array, or an object holding the array under items, products, content
            // or data, checked in that order.
            if (yanit is JArray dizi) return dizi;
            JObject o = yanit as JObject;
            if (o == null) return null;
            foreach (string ad in new[] { "items", "products", "content", "data" })
                if (IdxAlan(o, ad) is JArray d) return d;
            return null;
        }

        /// <summary>Aynı sayfanın tekrar gelip gelmediğini anlamak için sayfa imzası.</summary>
        private static string IdxIlanImzasi(JArray ilanlar)
        {
            // For example, a page of 100 from barcode A to barcode Z gives "100|A|Z". An empty
            // page gives "".
            if (ilanlar == null || ilanlar.Count == 0) return "";
            return ilanlar.Count + "|"
                + IdxAlan(ilanlar[0] as JObject, "barcode")?.ToString()
                + "|" + IdxAlan(ilanlar[ilanlar.Count - 1] as JObject, "barcode")?.ToString();
        }

        /// <summary>
        /// İdefix envanterini 100'lük sayfalarla okuyup SQLite'a yazar.
        /// Tüm envanter bellekte tutulmaz.
        /// </summary>
        private async Task<IdxIlanSonucu> IdxIlanlariCekAsync(
            IdefixApiClient api, string magaza, string magazaAdi, string etiket)
        {
            IdxIlanSonucu sonuc = new IdxIlanSonucu();
            string oncekiImza = null;

            using (SQLiteConnection conn = new SQLiteConnection(IdxKarsilastirmaDb))
            {
                conn.Open();
                // Hard cap of 100000 pages; normal exits are the break conditions below.
                for (int sayfa = 0; sayfa < 100000; sayfa++)
                {
                    JToken yanit = null;
                    string sonHata = null;
                    // Three attempts. After a 429 the waits are 5 s then 10 s; after other errors
                    // 10 s then 30 s. There is no wait after the third attempt.
                    for (int deneme = 1; deneme <= 3 && yanit == null; deneme++)
                    {
                        try
                        {
                            yanit = await api.EnvanterListesiAsync(sayfa, 100, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            sonHata = GunlukMaskesi.Maskele(ex.Message);
                            if (deneme < 3) await Task.Delay(sonHata.Contains(" 429 ")
                                ? 5000 * deneme : (deneme == 1 ? 10000 : 30000)).ConfigureAwait(false);
                        }
                    }
                    // Returning here leaves Tamam false, so the caller treats the inventory as
                    // unusable.
                    if (yanit == null) { sonuc.Sebep = $"envanter listesinin {sayfa + 1}. sayfası 3 denemede okunamadı ({HbKisalt(sonHata ?? "", 300)})"; return sonuc; }

                    // Üst bilgi: toplam ilan sayısı — doğrulama hedefi.
                    if (sonuc.Toplam < 0 && yanit is JObject uO)
                    {
                        JToken topT = IdxAlan(uO, "totalCount", "total", "totalElements", "totalItems");
                        if (topT != null && long.TryParse(topT.ToString(), out long t)) sonuc.Toplam = t;
                    }

                    JArray ilanlar = IdxIlanDizisi(yanit);
                    if (ilanlar == null) { sonuc.Sebep = $"envanter listesinin yanıtı tanınmadı ({HbKisalt(yanit.ToString(Formatting.None), 200)})"; return sonuc; }
                    // An empty page ends reading normally; completeness is checked after the loop.
                    if (ilanlar.Count == 0) break;

                    string imza = IdxIlanImzasi(ilanlar);
                    // Only consecutive pages are compared, which catches a server that ignores the
                    // page index and keeps returning the same page.
                    if (imza == oncekiImza)
                    {
                        sonuc.Sebep = $"envanter listesi sayfa sayfa okunamadı (her sayfada aynı ilanlar geldi)";
                        return sonuc;
                    }
                    oncekiImza = imza;

                    // Each page is written in its own transaction, so stored rows never contain
                    // half a page.
                    using (SQLiteTransaction tx = conn.BeginTransaction())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"
INSERT OR REPLACE INTO idx_ilan (magaza, barkod, adet, fiyat, piyasa)
VALUES (@m, @b, @a, @f, @p);";
                        cmd.Parameters.Add("@m", DbType.String).Value = magaza;
                        SQLiteParameter pB = cmd.Parameters.Add("@b", DbType.String);
                        SQLiteParameter pA = cmd.Parameters.Add("@a", DbType.Int32);
                        SQLiteParameter pF = cmd.Parameters.Add("@f", DbType.Double);
                        SQLiteParameter pP = cmd.Parameters.Add("@p", DbType.Double);
                        foreach (JToken jt in ilanlar)
                        {
                            if (!(jt is JObject io)) continue;
                            string kod = IdxAlan(io, "barcode")?.ToString()?.Trim();
                            if (string.IsNullOrWhiteSpace(kod)) continue;
                            pB.Value = kod;
                            // A missing or non-integer quantity is stored as NULL rather than 0.
                            pA.Value = N11KTamsayi(IdxAlan(io, "inventoryQuantity", "quantity")) is int adV
                                ? (object)adV : DBNull.Value;
                            pF.Value = N11KDb(N11KOndalik(IdxAlan(io, "price")));
                            pP.Value = N11KDb(N11KOndalik(IdxAlan(io, "comparePrice")));
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }

                    // Counts every item on the page, including skipped items without a barcode, so
                    // it matches the server's total. Progress is logged every 20 pages, about
                    // every 2000 listings.
                    sonuc.Okunan += ilanlar.Count;
                    if ((sayfa + 1) % 20 == 0) IdxKLog($"{etiket} {magazaAdi} → {sonuc.Okunan} ilan okundu" + (sonuc.Toplam > 0 ? $" / {sonuc.Toplam}" : "") + "...");

                    // Kısa sayfa son sayfadır; toplam okunduysa da durulur.
                    if ((sayfa == 0 && ilanlar.Count > 100) // sunucu üst sınırı 100'ü yok saymış
                        || ilanlar.Count < 100 || (sonuc.Toplam > 0 && sonuc.Okunan >= sonuc.Toplam)) break;

                    // Half-second pause between page requests.
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }

            // For example, a total of 250 with 200 read fails here, because a partial list could
            // hide real differences.
            if (sonuc.Toplam > 0 && sonuc.Okunan < sonuc.Toplam)
            {
                // Yarım okunan listeyle "fark yok" kararı verilemez.
                sonuc.Sebep = $"envanter listesi yarım geldi ({sonuc.Okunan} / {sonuc.Toplam})";
                return sonuc;
            }
            sonuc.Tamam = true;
            return sonuc;
        }

        /// <summary>
        /// Counts all stored listing rows for this store, one per case-insensitive barcode.
        /// </summary>
        private static int IdxIlanSayisi(string magaza)
        {
            using (SQLiteConnection conn = new SQLiteConnection(IdxKarsilastirmaDb))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(
                    "SELECT COUNT(*) FROM idx_ilan WHERE magaza = @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>Kâr oranına göre hedef fiyat: kategori, marka, aralıklı, sabit sırasıyla.</summary>
        private async Task<decimal?> IdxKHedefFiyatAsync(
            SQLiteConnection conn, string magaza, string tedarikci,
            string kategoriYolu, string marka, decimal tabanFiyat)
        {
            // A zero or negative base price yields no target price.
            if (tabanFiyat <= 0m) return null;

            // Rules are tried in order — category path, brand, range type, fixed type — and the
            // first non-null result wins. If none applies, null is returned.
            decimal? oran = await GetAdjustedPriceAsync(conn, "İdefix", magaza, tedarikci, "kategori", kategoriYolu, tabanFiyat);
            if (!oran.HasValue)
                oran = await GetAdjustedPriceAsync(conn, "İdefix", magaza, tedarikci, "marka", marka, tabanFiyat);
            if (!oran.HasValue)
                oran = await GetAdjustedPriceAsync(conn, "İdefix", magaza, tedarikci, "tip", "Aralıklı", tabanFiyat);
            if (!oran.HasValue)
                oran = await GetAdjustedPriceAsync(conn, "İdefix", magaza, tedarikci, "tip", "Sabit", tabanFiyat);

            return oran;
        }
    }
}
