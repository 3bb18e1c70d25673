/*
 * Compares each Trendruum store's live listings with the local supplier stock and prices, and
 * sends only the rows that differ. TrendruumKarsilastirmaliGuncelleAsync takes a per-store
 * semaphore and registers with a process-wide counter. It then pages the listing API into a
 * temporary SQLite table and runs the fine stock and price updates for each supplier. Those
 * updates query that table through TrrIlanSorgu to decide, barcode by barcode, what to send.
 * TrendruumTamStokFiyatGuncellemeAsync drives this for every subscribed store. The temporary
 * database is deleted when the first comparison starts and when the last one ends; if that delete
 * fails, only the store's rows are removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {

        private static readonly string[] _soruCevapIcOnekleri = new[]
        {
            "[TY-AI",
            "[ARAŞTIRMA]",
            "[SAYFA]",
            "[WEBVIEW2]"
        };
        private static readonly SemaphoreSlim _fileAppendLock = new SemaphoreSlim(1, 1);
        private static readonly object _hepsiburadaLogLock = new object();
        private static readonly SemaphoreSlim _pttUpdateLock = new SemaphoreSlim(1, 1);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _pazaramaSaticiKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>();
        private static readonly HttpClient _pzHttp = new HttpClient();
        private static readonly object _pzRateLock = new object();
        private static DateTime _pzNextAllowedUtc = DateTime.MinValue;
        private static readonly SemaphoreSlim _n11UpdateLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _amazonUpdateLock = new SemaphoreSlim(1, 1);
        private static readonly HttpClient _amazonEngineHttp = new HttpClient();
        private static readonly SemaphoreSlim _hbEnvanterKapiKilidi = new SemaphoreSlim(1, 1);
        private static readonly Dictionary<string, HashSet<string>> _hbEnvanterKumeOnbellek = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _hbEnvanterCekimKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _hbKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly CultureInfo _tr = new CultureInfo("tr-TR");
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _n11KarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>();
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _n11SaticiKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>();
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _pzKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>();
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _csKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _csSaticiKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly object _csKarsilastirmaSayacKilidi = new object();
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _idxKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _idxSaticiKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly object _idxKarsilastirmaSayacKilidi = new object();
        private static readonly TimeSpan TySonucSaklama = TimeSpan.FromHours(4);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _tyKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly object _tyKarsilastirmaHazirlikKilidi = new object();
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _tyOkumaKapilari = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly TimeSpan TyDogrulamaIlkBekleme = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan TyDogrulamaSonSure = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan TyKimliksizSonSure = TimeSpan.FromHours(24);
        private static readonly TimeSpan TyArsivDogrulamaSonSure = TimeSpan.FromMinutes(60);
        private static readonly SemaphoreSlim _tyArsivKilidi = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan TyKdvArsivSonSure = TimeSpan.FromHours(6);
        private static readonly AsyncLocal<RichTextBox> _tyEkGunluk = new AsyncLocal<RichTextBox>();
        private static readonly int[] TopluSorguMerdiveni = new[] { 5, 10, 15, 20, 30, 45, 60, 90, 120, 180, 240, 300 };
        private static readonly TimeSpan TopluAzamiBekleme = TimeSpan.FromMinutes(30);
        private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
        private static readonly SemaphoreSlim _idefixUpdateLock = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _ciceksepetiUpdateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Both fine update methods here hold this for their whole run, including the send, so a
        /// stock update and a price update never overlap within the process.
        /// </summary>
        private static readonly SemaphoreSlim _trendruumUpdateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Matches a string of exactly 24 hexadecimal characters and nothing else, since it is
        /// anchored at both ends.
        /// </summary>
        private static readonly Regex TrendruumObjectIdKalibi = new Regex("^[0-9a-fA-F]{24}$", RegexOptions.Compiled);
        private static readonly Regex TrendruumHtmlEtiketKalibi = new Regex("<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// The lookarounds keep 401 or 403 from matching inside a longer digit run: "HTTP 403
        /// Forbidden" matches, while "14030" does not.
        /// </summary>
        private static readonly Regex TrendruumYetkiKoduKalibi = new Regex("(?<!\\d)(401|403)(?!\\d)", RegexOptions.Compiled);
        /// <summary>
        /// Same rule for 429: "status 429" matches, while "4290" does not.
        /// </summary>
        private static readonly Regex TrendruumHizKoduKalibi = new Regex("(?<!\\d)429(?!\\d)", RegexOptions.Compiled);
        /// <summary>
        /// Keyed by the FormatMagazaForDb string, ignoring case, so two keys that differ only in
        /// case share one semaphore. Entries are added and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _trrKarsilastirmaKilitleri = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _trrKarsilastirmaAktif and the decision to delete the database file, so a count
        /// change and the delete it triggers happen as one step.
        /// </summary>
        private static readonly object _trrKarsilastirmaSayacKilidi = new object();
        // Karşılaştırma sürerken sayılan çalışan mağaza sayısı; sıfıra inince geçici dosya silinir.
        private static int _trrKarsilastirmaAktif;
        /// <summary>
        /// WAL with Synchronous=Off gives fast writes without durability, which holds up here
        /// because the file is deleted once no comparison is running. BusyTimeout is 120000 ms, so
        /// a locked database is waited on for up to two minutes before a command fails.
        /// </summary>
        private const string TrrKarsilastirmaDb =
            "Data Source=trendruum_karsilastirma.sqlite;Version=3;Journal Mode=WAL;Synchronous=Off;BusyTimeout=120000;";
        /// <summary>
        /// Appended to the trr_ilan schema in TrrKarsilastirmaDbHazirla. Rows are unique per
        /// (magaza, anahtar), and the index on (magaza, sira) serves reads in sira order within a
        /// store. In this code, trr_hedef is only created and cleared.
        /// </summary>
        private const string TrrHedefSemasi = @"
CREATE TABLE IF NOT EXISTS trr_hedef (
    magaza  TEXT NOT NULL,
    anahtar TEXT NOT NULL,
    sira    INTEGER NOT NULL,
    barkod  TEXT NOT NULL,
    stok    INTEGER,
    fiyat   TEXT,
    PRIMARY KEY (magaza, anahtar)
);
CREATE INDEX IF NOT EXISTS ix_trr_hedef_sira ON trr_hedef (magaza, sira);";
        // Trendruum rastgele ürün kodlarının (yeni_urun_kodlari) tutulduğu yerel veritabanı.
        private const string TrendruumKodBaglantisi = "Data Source=trendruum.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";
        // Trendruum'a ürün başına gönderilen en fazla görsel sayısı.
        private const int TrendruumGorselSiniri = 12;

        internal static decimal TrrOndalikOku(object val)
        {
            // Null, blank and unparseable input all give 0, so a 0 result can't tell a real zero
            // from bad input. The invariant culture is tried first, so "12.50" gives 12.50. The
            // current culture is used when that parse fails, or when the value has a comma and no dot.
            if (val == null) return 0m;

            string str = val.ToString();
            if (string.IsNullOrWhiteSpace(str))
                return 0m;

            decimal result;
            // Example: "1,5" has a comma and no dot, so the invariant parse is skipped. Under a
            // tr-TR current culture it gives 1.5, but under en-US the comma is a group separator
            // and it gives 15.
            if (!(str.Contains(",") && !str.Contains(".")) &&
                decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                return result;

            return 0m;
        }

        // Türkçe case-insensitive barkod normalize.
        internal static string TrrBarkodNormalize(string sku)
        {
            // Null or blank input comes back as given, so null stays null rather than becoming an
            // empty string.
            if (string.IsNullOrWhiteSpace(sku)) return sku;
            // Uppercasing with tr-TR maps "i" to "İ", so "abci" becomes "ABCİ". A key uppercased
            // with another culture would not match it.
            return sku.Trim().ToUpper(new CultureInfo("tr-TR"));
        }

        // Yalnız Trendruum'daki ilandan stoğu farklı olan satırları gönderir.
        private async Task trendruum_ince_stok_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, TrrIlanSorgu ilanlar)
        {
            // With no listing snapshot there is nothing to compare against, so the manual stock
            // update runs instead. It is called before this method's lock is taken.
            if (ilanlar == null)
            {
                await trendruum_manuel_stok_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey, null);
                return;
            }

            await _trendruumUpdateLock.WaitAsync();
            try
            {
                TrendruumApiClient api = new TrendruumApiClient(apiKey, apiSecretKey);
                TrrKarsilastirmaSayaci ks = new TrrKarsilastirmaSayaci();
                // Builds only the rows whose stock differs from the listing, and tallies same,
                // different and no-listing counts into ks for the summary line.
                List<JObject> satirlar = await TrrStokFarklariniBulInceAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);
                TrendruumGuncellemeSayaci sayac = new TrendruumGuncellemeSayaci();
                // An empty list means every row matched or had no listing, so no API call is made.
                if (satirlar.Count > 0)
                    await TrendruumTopluGuncellemeyiGonderAsync(api, satirlar, "[TRR-STOK]", magazaAdi, tedarikci, sayac);

                // Every row that was built is passed back to ilanlar, whether or not the send
                // counted it as applied.
                foreach (JObject satir in satirlar)
                    ilanlar.StokYaz(TrendruumMetin(satir["barcode"]), TrendruumSayi(satir["stock"], 0));

                // The comparison summary comes first, followed by the send counters kept by
                // TrendruumTopluGuncellemeyiGonderAsync.
                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[TRR-STOK] " + magazaAdi + "/" + tedarikci + " tamamlandı." + TrrKarsilastirmaOzeti(ilanlar, ks, "stoğu") +
                    " Gönderilen kayıt: " + sayac.Gonderilen + " | uygulanan: " + sayac.Uygulanan +
                    " | Trendruum'da bulunamayan: " + sayac.Bulunamayan + " | hatalı: " + sayac.Hatali + "\n");
            }
            catch (Exception ex)
            {
                // The exception message is masked before logging, and the error stays inside this
                // method, so the caller's supplier loop is not interrupted.
                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR-STOK][ERR] " + GunlukMaskesi.Maskele(ex.Message) + "\n");
            }
            finally
            {
                // Released in finally, so a failed run does not leave the other fine update
                // blocked forever.
                _trendruumUpdateLock.Release();
            }
        }

        // Yalnız Trendruum'daki ilandan fiyatı farklı olan satırları gönderir.
        private async Task trendruum_ince_fiyat_guncelleme(string magazaAdi, string magazaId, string tedarikci, string apiKey, string apiSecretKey, TrrIlanSorgu ilanlar)
        {
            // Same fallback as the stock path: without a snapshot, the manual price update runs
            // with no comparison.
            if (ilanlar == null)
            {
                await trendruum_manuel_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey, null);
                return;
            }

            await _trendruumUpdateLock.WaitAsync();
            try
            {
                TrendruumApiClient api = new TrendruumApiClient(apiKey, apiSecretKey);
                TrrKarsilastirmaSayaci ks = new TrrKarsilastirmaSayaci();
                List<JObject> satirlar = await TrrFiyatFarklariniBulInceAsync(magazaAdi, magazaId, tedarikci, ilanlar, ks);
                TrendruumGuncellemeSayaci sayac = new TrendruumGuncellemeSayaci();
                if (satirlar.Count > 0)
                    await TrendruumTopluGuncellemeyiGonderAsync(api, satirlar, "[TRR-FIYAT]", magazaAdi, tedarikci, sayac);

                foreach (JObject satir in satirlar)
                    ilanlar.FiyatYaz(TrendruumMetin(satir["barcode"]), satir["price"].Value<decimal>());

                UIThreadHelper.AppendTextSafe(richTextBox1,
                    "[TRR-FIYAT] " + magazaAdi + "/" + tedarikci + " tamamlandı." + TrrKarsilastirmaOzeti(ilanlar, ks, "fiyatı") +
                    " Gönderilen kayıt: " + sayac.Gonderilen + " | uygulanan: " + sayac.Uygulanan +
                    " | Trendruum'da bulunamayan: " + sayac.Bulunamayan + " | fiyat kontrolünde: " + sayac.Inceleme +
                    " | hatalı: " + sayac.Hatali + "\n");
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR-FIYAT][ERR] " + GunlukMaskesi.Maskele(ex.Message) + "\n");
            }
            finally
            {
                _trendruumUpdateLock.Release();
            }
        }

        // Aboneliği süren tüm Trendruum mağazalarında stok ve fiyatı karşılaştırmalı günceller.
        private async Task TrendruumTamStokFiyatGuncellemeAsync()
        {
            JArray magazalar;
            try
            {
                // If the store list cannot be fetched, the whole run stops and no store is
                // touched.
                magazalar = await FetchMagazalarAsync(TrendruumAboneliksizUrl, GlobalSettings.Token);
            }
            catch (Exception ex)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM][ERR] Mağaza listesi alınamadı: " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                return;
            }

            // A null list and an empty list are handled alike.
            if (magazalar == null || magazalar.Count == 0)
            {
                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM] Aboneliği devam eden mağaza bulunamadı.\n");
                return;
            }

            foreach (JToken magazaBilgi in magazalar)
            {
                string magazaAdi = magazaBilgi["magaza_adi"]?.ToString();
                string magazaId = magazaBilgi["magaza_id"]?.ToString();
                string apiKey = magazaBilgi["api_key"]?.ToString();
                string apiSecretKey = magazaBilgi["api_secret_key"]?.ToString();

                // All four values are needed to build the client and the store key, so a store
                // missing any of them is logged and skipped.
                if (string.IsNullOrWhiteSpace(magazaAdi) || string.IsNullOrWhiteSpace(magazaId) ||
                    string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM] Eksik mağaza bilgisi, atlandı: " + magazaAdi + " (ID=" + magazaId + ")\n");
                    continue;
                }

                // Suppliers are looked up by the same store key that the comparison tables and
                // locks use.
                List<string> tedarikciler = await PlatformMagazaTedarikcileriAsync("Trendruum", FormatMagazaForDb(magazaAdi, magazaId));
                if (tedarikciler.Count == 0)
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM] " + magazaAdi + " → bağlı tedarikçi yok, atlandı.\n");
                    continue;
                }

                UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM] " + magazaAdi + " → " + tedarikciler.Count + " tedarikçinin stok ve fiyatı Trendruum'daki ilanlarla karşılaştırılıyor...\n");
                try
                {
                    // Both stock and price are requested, so each supplier gets a stock pass and
                    // then a price pass against one shared listing snapshot.
                    await TrendruumKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, apiKey, apiSecretKey, tedarikciler, true, true, "[TRR][TAM]");
                }
                catch (Exception ex)
                {
                    // One store's failure is logged and the loop moves on to the next store.
                    UIThreadHelper.AppendTextSafe(richTextBox1, "[TRR][TAM][ERR] " + magazaAdi + ": " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                }
            }
        }

        private static bool TrrStokFarkliMi(TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks, string barkod, int stok)
        {
            // With no snapshot, every row counts as different and nothing is tallied.
            if (ilanlar == null) return true;

            int ilanStok;
            decimal ilanFiyat;
            // A barcode with no listing is counted and not sent, since there is no listing to
            // update.
            if (!ilanlar.Bul(barkod, out ilanStok, out ilanFiyat))
            {
                ks.IlaniYok++;
                return false;
            }
            // Exact integer match: a listing stock of 5 against a local 5 is skipped, while 5
            // against 4 is sent.
            if (ilanStok == stok)
            {
                ks.Ayni++;
                return false;
            }
            ks.Farkli++;
            return true;
        }

        private static bool TrrFiyatFarkliMi(TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks, string barkod, decimal fiyat)
        {
            // Same null rule as the stock check: everything is sent and nothing is tallied.
            if (ilanlar == null) return true;

            int ilanStok;
            decimal ilanFiyat;
            if (!ilanlar.Bul(barkod, out ilanStok, out ilanFiyat))
            {
                ks.IlaniYok++;
                return false;
            }
            // Both sides are rounded to 2 decimals, with midpoints rounded away from zero, before
            // comparing. Example: local 10.005 rounds to 10.01 and matches a listing price of
            // 10.01. Local 10.004 rounds to 10.00, and a difference of exactly 0.01 is not below
            // 0.01, so it counts as different.
            if (Math.Abs(Math.Round(fiyat, 2, MidpointRounding.AwayFromZero) - Math.Round(ilanFiyat, 2, MidpointRounding.AwayFromZero)) < 0.01m)
            {
                ks.Ayni++;
                return false;
            }
            ks.Farkli++;
            return true;
        }

        private static string TrrKarsilastirmaOzeti(TrrIlanSorgu ilanlar, TrrKarsilastirmaSayaci ks, string neyi)
        {
            // An empty string when there was no snapshot, so the log line shows no comparison
            // figures.
            if (ilanlar == null) return "";
            return " Karşılaştırma: " + neyi + " farklı olan " + ks.Farkli + " | aynı olduğu için atlanan " + ks.Ayni +
                   " | Trendruum'da ilanı olmadığı için atlanan " + ks.IlaniYok + " |";
        }

        private static bool TrrKarsilastirmaDosyasiniSil()
        {
            try
            {
                // The main file plus its WAL and shared-memory companions. Leaving a stale -wal
                // file could bring old pages back when the database is opened again.
                foreach (string ek in new[] { "", "-wal", "-shm" })
                {
                    if (File.Exists("trendruum_karsilastirma.sqlite" + ek))
                        File.Delete("trendruum_karsilastirma.sqlite" + ek);
                }
                return true;
            }
            catch
            {
                // Any failure, such as a file held open by another connection, gives false. Files
                // already deleted before the failure stay deleted.
                return false;
            }
        }

        // İlk karşılaştırma başlarken eski geçici dosya silinir.
        private static void TrrKarsilastirmaBasla()
        {
            lock (_trrKarsilastirmaSayacKilidi)
            {
                // Only the first concurrent comparison deletes the file. That clears leftovers
                // from an earlier run without removing the file from under a comparison that is
                // still running.
                if (_trrKarsilastirmaAktif == 0)
                    TrrKarsilastirmaDosyasiniSil();
                _trrKarsilastirmaAktif++;
            }
        }

        // Son karşılaştırma bitince dosya silinir; silinemezse yalnız mağazanın satırları temizlenir.
        private static void TrrKarsilastirmaBirak(string magaza)
        {
            lock (_trrKarsilastirmaSayacKilidi)
            {
                // The count never drops below zero, even if Birak is called more often than Basla.
                if (_trrKarsilastirmaAktif > 0)
                    _trrKarsilastirmaAktif--;
                // The file is deleted only when this was the last active comparison and the delete
                // worked. In every other case, execution falls through to clearing this store's
                // rows, outside the lock.
                if (_trrKarsilastirmaAktif == 0 && TrrKarsilastirmaDosyasiniSil())
                    return;
            }
            TrrKarsilastirmaTemizle(magaza);
        }

        private static void TrrKarsilastirmaDbHazirla()
        {
            using (SQLiteConnection baglanti = new SQLiteConnection(TrrKarsilastirmaDb))
            {
                baglanti.Open();
                using (SQLiteCommand komut = baglanti.CreateCommand())
                {
                    // Both CREATEs use IF NOT EXISTS, so this is safe to call before every fetch.
                    // Barcodes use NOCASE collation, which folds only ASCII letters. The (magaza,
                    // barkod) key means a barcode that repeats within a store keeps its
                    // last-written row.
                    komut.CommandText = @"
CREATE TABLE IF NOT EXISTS trr_ilan (
    magaza TEXT NOT NULL,
    barkod TEXT NOT NULL COLLATE NOCASE,
    stok INTEGER NOT NULL,
    fiyat REAL NOT NULL,
    PRIMARY KEY (magaza, barkod)
);" + TrrHedefSemasi;
                    komut.ExecuteNonQuery();
                }
            }
        }

        private static void TrrKarsilastirmaTemizle(string magaza)
        {
            // Each table is cleared in its own try block, so a failure on one, such as a missing
            // table, still lets the other be cleared. Errors are swallowed.
            try
            {
                using (SQLiteConnection baglanti = new SQLiteConnection(TrrKarsilastirmaDb))
                {
                    baglanti.Open();
                    using (SQLiteCommand komut = new SQLiteCommand("DELETE FROM trr_ilan WHERE magaza = @m", baglanti))
                    {
                        komut.Parameters.AddWithValue("@m", magaza);
                        komut.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (SQLiteConnection baglanti = new SQLiteConnection(TrrKarsilastirmaDb))
                {
                    baglanti.Open();
                    using (SQLiteCommand komut = new SQLiteCommand("DELETE FROM trr_hedef WHERE magaza = @m", baglanti))
                    {
                        komut.Parameters.AddWithValue("@m", magaza);
                        komut.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        // Trendruum ilanlarını sayfa sayfa okuyup geçici tabloya yazar; eksik okunursa -1 döner.
        private async Task<int> TrrIlanlariCekAsync(TrendruumApiClient api, string magaza, string etiket, string magazaAdi)
        {
            // The schema is ensured first, then this store's old rows are removed, so the snapshot
            // holds only what this fetch reads.
            TrrKarsilastirmaDbHazirla();
            TrrKarsilastirmaTemizle(magaza);

            int sayfa = 1;
            int sonSayfa = 1;
            int okunanSatir = 0;
            int beklenenToplam = -1;

            while (sayfa <= sonSayfa)
            {
                JObject cevap = null;
                string hata = null;
                int deneme = 0;

                // Up to three attempts per page, waiting 5 s after the first failure and 10 s
                // after the second. There is no wait after the third.
                while (deneme < 3 && cevap == null)
                {
                    try
                    {
                        cevap = await api.UrunListesiAsync(sayfa, 100, null, default(CancellationToken));
                    }
                    catch (Exception ex)
                    {
                        hata = GunlukMaskesi.Maskele(ex.Message);
                        if (deneme < 2)
                            await Task.Delay(5000 * (deneme + 1));
                    }
                    deneme++;
                }

                // A page that cannot be read drops the whole snapshot and returns -1, so the
                // caller never compares against a partial list.
                if (cevap == null)
                {
                    TrrKarsilastirmaTemizle(magaza);
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + " → Trendruum ilan listesi okunamadı (sayfa " + sayfa + "): " + hata + " — liste eksik kalmasın diye bu mağazada güncelleme yapılmadı.\n");
                    return -1;
                }

                JArray veri = cevap["data"] as JArray;
                JObject sayfalama = cevap["pagination"] as JObject;
                // When pagination is present, last_page and total come from the server.
                // TrendruumSayi falls back to the current page and to the previous total.
                if (sayfalama != null)
                {
                    sonSayfa = TrendruumSayi(sayfalama["last_page"], sayfa);
                    beklenenToplam = TrendruumSayi(sayfalama["total"], beklenenToplam);
                }
                else
                {
                    // Without pagination, a full page of 100 items means another page may follow.
                    // A shorter page is treated as the last.
                    sonSayfa = veri != null && veri.Count >= 100 ? sayfa + 1 : sayfa;
                }

                if (veri != null && veri.Count > 0)
                {
                    // This counts every item in data, including items skipped below for a missing
                    // barcode, so the total check compares raw item counts.
                    okunanSatir += veri.Count;
                    using (SQLiteConnection baglanti = new SQLiteConnection(TrrKarsilastirmaDb))
                    {
                        baglanti.Open();
                        // Each page is written in a single transaction, and the parameters are
                        // reused for every row on that page.
                        using (SQLiteTransaction islem = baglanti.BeginTransaction())
                        using (SQLiteCommand komut = new SQLiteCommand("INSERT OR REPLACE INTO trr_ilan (magaza, barkod, stok, fiyat) VALUES (@m, @b, @s, @f)", baglanti, islem))
                        {
                            komut.Parameters.AddWithValue("@m", magaza);
                            SQLiteParameter barkodParam = komut.Parameters.Add("@b", DbType.String);
                            SQLiteParameter stokParam = komut.Parameters.Add("@s", DbType.Int32);
                            SQLiteParameter fiyatParam = komut.Parameters.Add("@f", DbType.Double);

                            foreach (JToken oge in veri)
                            {
                                JObject satir = oge as JObject;
                                if (satir == null) continue;

                                string barkod = TrendruumMetin(satir["barcode"]);
                                if (string.IsNullOrWhiteSpace(barkod)) continue;

                                double fiyat = 0d;
                                JToken fiyatToken = satir["price"];
                                // A numeric price token is used as is. A string has its comma
                                // changed to a dot and is parsed with the invariant culture, so
                                // "12,50" gives 12.5. An unparseable string, a null or a missing
                                // price gives 0.
                                if (fiyatToken != null && (fiyatToken.Type == JTokenType.Float || fiyatToken.Type == JTokenType.Integer))
                                {
                                    fiyat = fiyatToken.Value<double>();
                                }
                                else if (fiyatToken != null && fiyatToken.Type == JTokenType.String &&
                                         !double.TryParse(((string)fiyatToken).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out fiyat))
                                {
                                    fiyat = 0d;
                                }

                                // The barcode is trimmed before storing, so surrounding spaces in
                                // the API data do not break lookups.
                                barkodParam.Value = barkod.Trim();
                                stokParam.Value = TrendruumSayi(satir["stock"], 0);
                                fiyatParam.Value = fiyat;
                                komut.ExecuteNonQuery();
                            }
                            islem.Commit();
                        }
                    }
                }
                else if (sayfalama == null)
                {
                    sonSayfa = sayfa;
                }

                sayfa++;
                // Waits 300 ms between page requests, with no wait after the last page.
                if (sayfa <= sonSayfa)
                    await Task.Delay(300);
            }

            // Example: total 250 with 200 items read gives -1 and clears the rows. When total is
            // unknown (-1) or 0, this check is skipped.
            if (beklenenToplam > 0 && okunanSatir < beklenenToplam)
            {
                TrrKarsilastirmaTemizle(magaza);
                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + " → Trendruum ilan listesi eksik geldi (" + okunanSatir + " / " + beklenenToplam + ") — bu mağazada güncelleme yapılmadı, biraz sonra yeniden deneyin.\n");
                return -1;
            }

            // Can return 0 when the store has no listings, which the caller treats as nothing to
            // compare.
            return okunanSatir;
        }

        // Mağazanın ilanlarını okur, ardından tedarikçi tedarikçi yalnız farklı olan stok/fiyatları gönderir.
        private async Task TrendruumKarsilastirmaliGuncelleAsync(string magazaAdi, string magazaId, string apiKey, string apiSecretKey, List<string> tedarikciler, bool stok, bool fiyat, string etiket)
        {
            string magaza = FormatMagazaForDb(magazaAdi, magazaId);
            // Serialises comparisons for the same store. Otherwise one run's clearing could wipe
            // rows that another run is still reading.
            SemaphoreSlim kilit = _trrKarsilastirmaKilitleri.GetOrAdd(magaza, _ => new SemaphoreSlim(1, 1));
            await kilit.WaitAsync();
            // Registered only after the lock is held. The outer finally always pairs this with
            // TrrKarsilastirmaBirak, including on the early returns.
            TrrKarsilastirmaBasla();
            try
            {
                TrendruumApiClient api = new TrendruumApiClient(apiKey, apiSecretKey);
                UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " " + magazaAdi + " → Trendruum'daki ilanlar okunuyor...\n");
                int ilanSayisi = await TrrIlanlariCekAsync(api, magaza, etiket, magazaAdi);
                // A failed or incomplete read has already been logged and cleared, so no supplier
                // is updated for this store.
                if (ilanSayisi < 0)
                    return;

                try
                {
                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + " " + magazaAdi + " → Trendruum'da " + ilanSayisi + " ilan okundu; yalnız farklı olanlar gönderilecek.\n");
                    if (ilanSayisi == 0)
                        return;

                    // One snapshot reader serves every supplier and is disposed only after all of
                    // them have finished.
                    using (TrrIlanSorgu ilanlar = new TrrIlanSorgu(magaza))
                    {
                        // Suppliers run one after another, stock before price. Each step's failure
                        // is logged and the loop continues.
                        foreach (string tedarikci in tedarikciler)
                        {
                            if (stok)
                            {
                                try
                                {
                                    await trendruum_ince_stok_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey, ilanlar);
                                }
                                catch (Exception ex)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + " / " + tedarikci + " stok: " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                                }
                            }
                            if (fiyat)
                            {
                                try
                                {
                                    await trendruum_ince_fiyat_guncelleme(magazaAdi, magazaId, tedarikci, apiKey, apiSecretKey, ilanlar);
                                }
                                catch (Exception ex)
                                {
                                    UIThreadHelper.AppendTextSafe(richTextBox1, etiket + "[ERR] " + magazaAdi + " / " + tedarikci + " fiyat: " + GunlukMaskesi.Maskele(ex.Message) + "\n");
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // This store's rows are removed even when an update throws, so the next run
                    // starts from a fresh fetch.
                    TrrKarsilastirmaTemizle(magaza);
                }
            }
            finally
            {
                // Birak is wrapped so that a failure there cannot skip releasing the store lock.
                try
                {
                    TrrKarsilastirmaBirak(magaza);
                }
                catch
                {
                }
                kilit.Release();
            }
        }
    }
}
