/*
 * Compares a marketplace's live listings with the store's own products so that only stock or
 * prices that differ are sent. The Pazarama routine holds a per-store semaphore while it clears
 * leftover staging rows, reads approved listings, writes per-supplier targets, computes
 * differences and sends them, then clears the rows again in its finally block. The ÇiçekSepeti
 * part shares one SQLite staging file among stores running at the same time. A counter decides
 * whether to delete that file: the first store to start removes leftovers, and the last to finish
 * removes the file, otherwise only its own rows are deleted. Listing pages are paced and retried
 * before they reach cs_ilan, and target prices come from a chain of rule lookups.
 */
using FuzzySharp;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private async Task PzMagazayiKarsilastirmaliGuncelleAsync(string magazaAdi, string magazaId, string apiKey,
            string apiSecretKey, List<string> tedarikciler, bool stokTuru)
        {
            string magaza = FormatMagazaForDb(magazaAdi, magazaId);
            string etiket = stokTuru ? "[PZ-STOK][KARŞILAŞTIRMA]" : "[PZ-FIYAT][KARŞILAŞTIRMA]";
            string alan = stokTuru ? "stok" : "fiyat";
            if (tedarikciler == null || tedarikciler.Count == 0)
            {
                PzKLog(etiket + " " + magazaAdi + " → bağlı tedarikçi yok; mağaza atlandı.");
                return;
            }

            // One semaphore per formatted store key, created on first use, so two comparisons for
            // the same store never interleave their staging rows; different stores run in
            // parallel.
            var kilit = _pzKarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            await kilit.WaitAsync().ConfigureAwait(false);
            try
            {
                // Tables are created first and any rows left for this store by an earlier run are
                // deleted, so the comparison starts from an empty set.
                PzKarsilastirmaDbHazirla();
                PzKarsilastirmaTemizle(magaza);

                PzKLog("");
                PzKLog("=== [PAZARAMA][KARŞILAŞTIRMALI " + (stokTuru ? "STOK" : "FİYAT") + "] " + magazaAdi + " (" + string.Join(", ", tedarikciler) + ") ===");

                PzKLog(etiket + " " + magazaAdi + " → Pazarama'daki onaylı ilanlar okunuyor...");
                var ilanSonucu = await PzIlanlariCekAsync(magaza, magazaAdi, apiKey, apiSecretKey, etiket).ConfigureAwait(false);
                // A false first item means the listing read failed, and the reader has already
                // logged the reason; the finally block still clears the rows and releases the
                // lock.
                if (!ilanSonucu.Item1)
                {
                    // Eksik/bozuk bir ilan listesiyle karşılaştırma yapılmaz.
                    return;
                }
                // Counted from the staging table rather than taken from the read result, so the
                // number reflects the rows actually stored.
                int ilanSayisi = PzIlanSayisi(magaza);
                if (ilanSayisi == 0)
                {
                    PzKLog(etiket + " " + magazaAdi + " → Pazarama'da onaylı ilan yok; gönderim yapılmadı.");
                    return;
                }
                PzKLog(etiket + " " + magazaAdi + " → Pazarama'da " + ilanSayisi + " onaylı ilan okundu.");

                // Collects at most three generated codes across all suppliers, in supplier order,
                // used only in the no-match log below.
                List<string> ornekBizimKodlar = new List<string>();
                foreach (var tedarikci in tedarikciler)
                {
                    var hedef = await PzHedefleriYazAsync(magaza, tedarikci).ConfigureAwait(false);
                    foreach (var kod in hedef.OrnekKodlar)
                    {
                        if (ornekBizimKodlar.Count < 3) ornekBizimKodlar.Add(kod);
                    }
                    PzKLog(etiket + " " + magazaAdi + " / " + tedarikci + " → " + hedef.Okunan + " ürün okundu, " +
                        "Pazarama'da ilanı olan " + hedef.IlaniOlan + " ürün/varyant." +
                        (hedef.FiyatYok > 0
                            ? " Kâr oranı tanımlı olmayan ya da fiyatı 0 olan " + hedef.FiyatYok + " ürünün stoğu 0 gidecek, fiyatı gönderilmeyecek" +
                              " (örnek: " + string.Join("; ", hedef.FiyatYokOrnek) + ")."
                            : ""));
                }

                var ozet = PzFarklariHesapla(magaza, stokTuru);
                PzKLog(etiket + " " + magazaAdi + " → bize ait " + ozet.Eslesen + " ilan, " +
                    alan + "ı zaten güncel " + ozet.Guncel + ", " +
                    alan + "ı farklı " + ozet.Farkli +
                    (stokTuru && ozet.Sifirlanacak > 0 ? " (stoğu sıfırlanacak " + ozet.Sifirlanacak + ")" : "") +
                    ". Pazarama'da olup bizim listemizde olmayan " + Math.Max(0, ilanSayisi - ozet.Eslesen) + " ilana dokunulmadı.");
                // With zero matches, samples from both sides are logged so a code format mismatch
                // can be spotted by eye.
                if (ozet.Eslesen == 0)
                {
                    // Eşleşme yoksa örnek kodlar karşılaştırma için loglanır.
                    var pzOrnek = KarsilastirmaOrnekIlanKodlari(PzKarsilastirmaDb, "pz_ilan", "kod", magaza);
                    PzKLog(etiket + " " + magazaAdi + " → Pazarama'daki ilanların hiçbiri bizim ürünlerle eşleşmedi." +
                        " Pazarama'daki örnek kodlar: " + string.Join(", ", pzOrnek) +
                        " — bizim ürünlerden üretilen örnek kodlar: " + string.Join(", ", ornekBizimKodlar) +
                        ". Kodlar farklı biçimdeyse mağazanın kod değiştirme ayarını kontrol edin;" +
                        " aynıysa bu ilanlar başka bir kaynaktan açılmıştır.");
                }
                if (ozet.CakismaCozulen > 0 || ozet.CakismaSifirlanan > 0)
                {
                    PzKLog(etiket + " " + magazaAdi + " → aynı kod bizde birden fazla üründen geliyor: " +
                        ozet.CakismaCozulen + " tanesinde ilanın ait olduğu ürün seçildi" +
                        (ozet.CakismaSifirlanan > 0 ? ", " + ozet.CakismaSifirlanan + " tanesinde ilanın grup kodu bizdeki" +
                            " ürünlerle eşleşmedi; yanlış ürün satılmasın diye stok 0 gidecek, fiyat gönderilmeyecek" : "") + ".");
                }
                // Nothing differs, so no send request is made; the early return still goes through
                // finally.
                if (ozet.Farkli == 0)
                {
                    PzKLog(etiket + " " + magazaAdi + " → " + alan + "lar güncel; gönderim yapılmadı.");
                    return;
                }

                // Returns how many of the differing rows were queued, which can be fewer than
                // ozet.Farkli; both numbers are logged.
                int gonderilen = await PzFarklariGonderAsync(magaza, magazaAdi, apiKey, apiSecretKey, stokTuru, ozet.Farkli, etiket).ConfigureAwait(false);
                PzKLog("[PAZARAMA][BİTTİ] " + magazaAdi + " → " + gonderilen + " / " + ozet.Farkli + " farklı " + alan + " Pazarama'da sıraya alındı.");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception is not rethrown, so a caller looping
                // over stores carries on with the next one.
                PzKLog(etiket + "[HATA] " + magazaAdi + " → " + ex.Message);
            }
            finally
            {
                // Cleanup errors are swallowed so that Release below still runs; without the
                // release, the next run for this store would wait forever.
                try { PzKarsilastirmaTemizle(magaza); }
                catch { }
                kilit.Release();
            }
        }

        /// <summary>
        /// The key is the trimmed API key, with null treated as empty, so keys differing only by
        /// surrounding spaces share one semaphore.
        /// </summary>
        private static SemaphoreSlim CsSaticiKilidi(string apiKey)
        {
            return _csSaticiKilitleri.GetOrAdd((apiKey ?? "").Trim(), _ => new SemaphoreSlim(1, 1));
        }

        private void CsKLog(string satir)
        {
            // Goes through the UI-thread helper because callers run after ConfigureAwait(false),
            // off the form's thread.
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\n");
        }

        private const string CsKarsilastirmaDosyasi = "ciceksepeti_karsilastirma.sqlite";
        /// <summary>
        /// Number of ÇiçekSepeti comparisons currently running; read and changed only under
        /// _csKarsilastirmaSayacKilidi.
        /// </summary>
        private static int _csKarsilastirmaAktif;
        /// <summary>
        /// WAL journal with a 120000 ms busy timeout makes concurrent stores' connections wait for
        /// locks instead of failing at once; Synchronous=Off trades durability for speed on data
        /// that is deleted anyway.
        /// </summary>
        private const string CsKarsilastirmaDb =
            "Data Source=" + CsKarsilastirmaDosyasi + ";Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;";
        // ÇiçekSepeti ilan listesinin sayfa boyutu.
        private const int CsIlanSayfaBoyutu = 60;

        /// <summary>
        /// Removes the database and its WAL and shared-memory side files; any IO error, such as a
        /// file still open elsewhere, yields false instead of an exception.
        /// </summary>
        private static bool CsKarsilastirmaDosyasiniSil()
        {
            try
            {
                foreach (string sonek in new[] { "", "-wal", "-shm" })
                {
                    if (File.Exists(CsKarsilastirmaDosyasi + sonek)) File.Delete(CsKarsilastirmaDosyasi + sonek);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Sayaç kilidi altında: ilk süreç dosyayı eski çalışmalardan kalma artıklara karşı temizler.
        private static void CsKarsilastirmaBasla()
        {
            lock (_csKarsilastirmaSayacKilidi)
            {
                // The delete result is ignored here; if it fails, stale rows for this store are
                // still removed later by the store-level cleanup.
                if (_csKarsilastirmaAktif == 0) CsKarsilastirmaDosyasiniSil();
                _csKarsilastirmaAktif++;
            }
        }

        // Sayaç kilidi altında: son çıkan dosyayı siler; dosya silinemezse ya da başka mağaza
        // hâlâ çalışıyorsa yalnız bu mağazanın satırları temizlenir.
        private static void CsKarsilastirmaBirak(string magaza)
        {
            bool dosyaKalkti;
            lock (_csKarsilastirmaSayacKilidi)
            {
                // Guarded so an unmatched release cannot push the counter below zero.
                if (_csKarsilastirmaAktif > 0) _csKarsilastirmaAktif--;
                dosyaKalkti = _csKarsilastirmaAktif == 0 && CsKarsilastirmaDosyasiniSil();
            }
            // Either another store is still active or the delete failed, so only this store's rows
            // go, leaving other stores' data intact.
            if (!dosyaKalkti) CsKarsilastirmaTemizle(magaza);
        }

        private static void CsKarsilastirmaDbHazirla()
        {
            // Runs under the counter lock so table creation cannot race with the file deletion in
            // Basla/Birak.
            lock (_csKarsilastirmaSayacKilidi)
            {
                using (var conn = new SQLiteConnection(CsKarsilastirmaDb))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // cs_ilan keys on (magaza, stok_kodu) with NOCASE, so codes differing only
                        // in letter case collapse into one listing; cs_hedef has no key, so one
                        // code may appear for several products and conflicts stay visible.
                        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS cs_ilan (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL COLLATE NOCASE,
    grup_kodu TEXT,
    adet      INTEGER,
    satis     REAL,
    PRIMARY KEY (magaza, stok_kodu)
);
CREATE TABLE IF NOT EXISTS cs_hedef (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL COLLATE NOCASE,
    tedarikci TEXT,
    urun_kodu TEXT,
    varyant   INTEGER,
    ana_kod   TEXT,
    stok      INTEGER,
    satis     REAL
);
CREATE INDEX IF NOT EXISTS ix_cs_hedef ON cs_hedef (magaza, stok_kodu);
CREATE TABLE IF NOT EXISTS cs_fark (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL,
    adet      INTEGER,
    satis     REAL
);
CREATE INDEX IF NOT EXISTS ix_cs_fark ON cs_fark (magaza);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private static void CsKarsilastirmaTemizle(string magaza)
        {
            using (var conn = new SQLiteConnection(CsKarsilastirmaDb))
            {
                conn.Open();
                // All three deletes share one transaction, so a store's rows disappear together or
                // not at all.
                using (var tr = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tr;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    foreach (string tablo in new[] { "cs_ilan", "cs_hedef", "cs_fark" })
                    {
                        // The table name is concatenated from the fixed array above; only the
                        // store value is passed as a parameter.
                        cmd.CommandText = "DELETE FROM " + tablo + " WHERE magaza = @m;";
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the first field, matched case-insensitively, that exists and is not JSON null,
        /// trying the names in order, so alternative field names in responses are handled; a null
        /// object gives null.
        /// </summary>
        private static JToken CsAlan(JObject o, params string[] adlar)
        {
            if (o == null) return null;
            foreach (var ad in adlar)
            {
                var t = o.GetValue(ad, StringComparison.OrdinalIgnoreCase);
                if (t != null && t.Type != JTokenType.Null) return t;
            }
            return null;
        }

        /// <summary>
        /// Page fingerprint from item count and first and last stock codes; for 60 items from "A1"
        /// to "Z9" it is "60|A1|Z9". An empty page gives "".
        /// </summary>
        private static string CsIlanImzasi(JArray urunler)
        {
            if (urunler == null || urunler.Count == 0) return "";
            return urunler.Count + "|" + CsAlan(urunler[0] as JObject, "stockCode")?.ToString()
                                  + "|" + CsAlan(urunler[urunler.Count - 1] as JObject, "stockCode")?.ToString();
        }

        // Bir satıcının canlı ilanlarını sayfa sayfa okuyup cs_ilan tablosuna yazar.
        private async Task<CsIlanSonucu> CsIlanlariCekAsync(Opencart_Pazaryeri_Entegrasyonu.Services.CiceksepetiApiClient api,
            string magaza, string magazaAdi, string etiket)
        {
            var sonuc = new CsIlanSonucu();
            var saat = Stopwatch.StartNew();
            // Starting at -5200 makes the first wait 5200 - (elapsed + 5200), which is negative,
            // so the first request goes out at once.
            long sonIstekMs = -5200;
            string oncekiImza = null;

            // Bu bağlantı çekme süresince açık kalır.
            using (var conn = new SQLiteConnection(CsKarsilastirmaDb))
            {
                conn.Open();

                int sayfa = 1;
                // Pages are 1-based; the upper bound stops an endless loop if the service never
                // returns a short or empty page.
                while (sayfa <= 100000)
                {
                JObject yanit = null;
                string sonHata = null;
                // İstekler arasında en az 5,2 sn beklenir; hata olursa en çok 3 deneme yapılır
                // (429'da 30 sn, ilk hatada 10 sn, sonra 30 sn beklenir).
                for (int deneme = 1; deneme <= 3 && yanit == null; deneme++)
                {
                    // Wait only for the remainder of the 5.2 s gap; e.g. 3000 ms since the last
                    // request gives a 2200 ms delay.
                    long d = 5200 - (saat.ElapsedMilliseconds - sonIstekMs);
                    if (d > 0) await Task.Delay((int)d).ConfigureAwait(false);
                    sonIstekMs = saat.ElapsedMilliseconds;
                    try { yanit = await api.UrunleriListeleAsync(sayfa, CsIlanSayfaBoyutu, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        sonHata = Opencart_Pazaryeri_Entegrasyonu.Services.GunlukMaskesi.Maskele(ex.Message);
                        // The message is masked before it is stored, because it is later placed in
                        // the failure reason; no delay follows the third failure, since no retry
                        // follows it.
                        if (deneme < 3) await Task.Delay(sonHata.Contains(" 429 ") ? 30000 : deneme == 1 ? 10000 : 30000).ConfigureAwait(false);
                    }
                }
                if (yanit == null)
                {
                    sonuc.Sebep = "ilan listesinin " + sayfa + ". sayfası 3 denemede okunamadı (" + HbKisalt(sonHata ?? "", 300) + ")";
                    return sonuc;
                }

                // The total is taken only while Toplam is still negative, so the first response
                // with a parsable totalCount or total fixes it for the whole read.
                if (sonuc.Toplam < 0)
                {
                    long toplam;
                    var tkn = CsAlan(yanit, "totalCount", "total");
                    if (tkn != null && long.TryParse(tkn.ToString(), out toplam)) sonuc.Toplam = toplam;
                }

                var urunler = CsAlan(yanit, "products") as JArray;
                if (urunler == null)
                {
                    sonuc.Sebep = "ilan listesinin yanıtı tanınmadı (" + HbKisalt(yanit.ToString(Formatting.None), 200) + ")";
                    return sonuc;
                }
                // An empty page ends paging normally; the completeness check after the loop still
                // compares against the total.
                if (urunler.Count == 0) break;

                string imza = CsIlanImzasi(urunler);
                // Two pages with the same fingerprint mean the service is repeating itself;
                // continuing would count the same listings twice, so the read fails.
                if (imza == oncekiImza)
                {
                    sonuc.Sebep = "ilan listesi aynı sayfayı tekrar döndürdü";
                    return sonuc;
                }
                oncekiImza = imza;

                using (var tr = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tr;
                    // INSERT OR REPLACE keeps the last row seen for a code, so a listing repeated
                    // on a later page overwrites instead of failing the primary key.
                    cmd.CommandText = @"
INSERT OR REPLACE INTO cs_ilan (magaza, stok_kodu, grup_kodu, adet, satis)
VALUES (@m, @s, @g, @a, @sf);";
                    cmd.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    var pS = cmd.Parameters.Add("@s", System.Data.DbType.String);
                    var pG = cmd.Parameters.Add("@g", System.Data.DbType.String);
                    var pA = cmd.Parameters.Add("@a", System.Data.DbType.Int32);
                    var pSf = cmd.Parameters.Add("@sf", System.Data.DbType.Double);
                    foreach (var tok in urunler)
                    {
                        var o = tok as JObject;
                        if (o == null) continue;
                        string stokKodu = CsAlan(o, "stockCode")?.ToString()?.Trim();
                        // Entries without a stock code cannot be matched and are skipped, but they
                        // still count toward Okunan below.
                        if (string.IsNullOrWhiteSpace(stokKodu)) continue;
                        int? adet = N11KTamsayi(CsAlan(o, "stockQuantity", "stock"));
                        pS.Value = stokKodu;
                        pG.Value = CsAlan(o, "mainProductCode")?.ToString()?.Trim() ?? (object)DBNull.Value;
                        pA.Value = adet.HasValue ? (object)adet.Value : DBNull.Value;
                        pSf.Value = N11KDb(N11KOndalik(CsAlan(o, "salesPrice", "totalPrice")));
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }

                // Counts every entry on the page, including skipped ones, so Okunan can be higher
                // than the stored row count.
                sonuc.Okunan += urunler.Count;
                if (sayfa % 20 == 0)
                    CsKLog(etiket + " " + magazaAdi + " → " + sonuc.Okunan + " ilan okundu" + (sonuc.Toplam > 0 ? " / " + sonuc.Toplam : "") + "...");
                // Example with a total of 130: pages of 60, 60 and 10 make Okunan 130 and stop; a
                // page shorter than 60 also ends paging when no total is known.
                if ((sonuc.Toplam > 0 && sonuc.Okunan >= sonuc.Toplam) || urunler.Count < CsIlanSayfaBoyutu) break;

                sayfa++; } // while
            } // using

            // The loop can end early through an empty page or the page cap; if the reported total
            // was not reached, the list counts as incomplete.
            if (sonuc.Toplam > 0 && sonuc.Okunan < sonuc.Toplam)
            {
                sonuc.Sebep = "ilan listesi yarım geldi (" + sonuc.Okunan + " / " + sonuc.Toplam + ")";
                return sonuc;
            }
            sonuc.Tamam = true;
            return sonuc;
        }

        private static int CsIlanSayisi(string magaza)
        {
            using (var conn = new SQLiteConnection(CsKarsilastirmaDb))
            {
                conn.Open();
                // Counts distinct codes per store, with case variants already merged by the NOCASE
                // key.
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM cs_ilan WHERE magaza = @m;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        // Taban fiyattan ÇS hedef fiyatı: önce kategori kuralı, yoksa marka, yoksa aralıklı,
        // yoksa sabit kural. Eşleşme yoksa null.
        private async Task<decimal?> CsKHedefFiyatAsync(SQLiteConnection conn, string magaza, string tedarikci,
            string kategoriYolu, string marka, decimal tabanFiyat)
        {
            // A zero or negative base price returns null before any rule lookup, so such a product
            // gets no target price; each later lookup runs only when the one before it found no
            // rule.
            if (tabanFiyat <= 0m) return null;
            decimal? f = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magaza, tedarikci, "kategori", kategoriYolu, tabanFiyat);
            if (!f.HasValue) f = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magaza, tedarikci, "marka", marka, tabanFiyat);
            if (!f.HasValue) f = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magaza, tedarikci, "tip", "Aralıklı", tabanFiyat);
            if (!f.HasValue) f = await GetAdjustedPriceAsync(conn, "ÇiçekSepeti", magaza, tedarikci, "tip", "Sabit", tabanFiyat);
            return f;
        }

        // ============================== /ÇIÇEKSEPETİ KARŞILAŞTIRMALI ==============================
    }
}
