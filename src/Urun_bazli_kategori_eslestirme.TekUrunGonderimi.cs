/*
 * Sends one product, identified by supplier and product code, from the local SQLite product table
 * to a single N11 store and returns a result object describing the outcome. The public entry point
 * first runs one-time database preparation and loads the newest matching row. It then passes that
 * row to the shared sending routine. During the send, a collector subscribed to the log broadcast
 * event gathers warning and error lines, which become the failure reason if no Task ID comes back.
 * The class also holds static shared state: HTTP clients, per-id semaphores, cache locks, a
 * catalog read timestamp, AI pricing rates and a category-suggestion pattern.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        // Tek ürün gönderimi sırasında log satırlarının dinlenebilmesi için yayın olayı.
        public event Action<string> TekUrunLogYayini;

        // Tek ürünü (tedarikçi + ürün kodu) verilen mağazaya yerel DB'den gönderir.
        // Geri dönüş: mağazanın Task ID'si; yalnızca Task ID dolu ise gönderim başarılıdır.
        // Motor gönderim yapamazsa Task ID boş döner; gönderim sırasında log akışına yazılan
        // "⚠"/"❌" satırları TekUrunLogYayini üzerinden toplanıp HazirlanamamaNedeni olarak eklenir.
        public async Task<N11TekUrunGonderimSonucu> TekUrunuGonderAsync(string magazaAdi, string magazaId, string appKey, string appSecret, string tedarikci, string urunKodu)
        {
            var sonuc = new N11TekUrunGonderimSonucu();
            // Preparation runs on thread-pool threads and is skipped once it has completed for
            // this form instance; if either call throws, the flag stays false and the next call
            // retries it.
            if (!_tekUrunHazirliklariTamam)
            {
                await Task.Run(() => EnsureTargetDatabase());
                await Task.Run(() => EnsureN11CategoryAttributeCacheTable());
                _tekUrunHazirliklariTamam = true;
            }
            // MagazaDisplay is built as, for example, "[Shop, 123]" for name "Shop" and id "123".
            var store = new N11StoreInfo
            {
                MagazaAdi = magazaAdi,
                MagazaId = magazaId,
                AppKey = appKey,
                AppSecret = appSecret,
                MagazaDisplay = "[" + magazaAdi + ", " + magazaId + "]"
            };
            var urun = await TekUrunKaydiniGetirAsync(tedarikci, urunKodu);
            if (urun == null)
            {
                // In this case UrunBulundu stays false and TaskId stays null, so callers can tell
                // a missing product from a failed send.
                sonuc.HazirlanamamaNedeni = "Ürün yerel veritabanında bulunamadı (" + tedarikci + " / " + urunKodu + ").";
                return sonuc;
            }
            sonuc.UrunBulundu = true;
            var yakalananNedenler = new List<string>();
            // Keeps only trimmed lines that start with ⚠ or ❌, drops duplicates and stops adding
            // after six. The lock guards the list in case the event is raised from concurrent
            // work.
            Action<string> nedenToplayici = (satir) =>
            {
                if (string.IsNullOrWhiteSpace(satir)) return;
                string temiz = satir.Trim();
                if (!temiz.StartsWith("⚠") && !temiz.StartsWith("❌")) return;
                lock (yakalananNedenler)
                {
                    if (yakalananNedenler.Count < 6 && !yakalananNedenler.Contains(temiz))
                        yakalananNedenler.Add(temiz);
                }
            };
            // Subscribing before the send and removing the handler in finally means an exception
            // from the send cannot leave this collector attached to later sends.
            TekUrunLogYayini += nedenToplayici;
            try
            {
                sonuc.TaskId = await SendMatchedProductToSingleN11StoreAsync(store, urun);
            }
            finally
            {
                TekUrunLogYayini -= nedenToplayici;
            }
            // An empty or whitespace Task ID is normalised to null. Collected reasons are joined
            // with "  |  ", so "⚠ A" and "❌ B" become "⚠ A  |  ❌ B".
            if (string.IsNullOrWhiteSpace(sonuc.TaskId))
            {
                sonuc.TaskId = null;
                lock (yakalananNedenler)
                {
                    sonuc.HazirlanamamaNedeni = yakalananNedenler.Count > 0
                        ? string.Join("  |  ", yakalananNedenler)
                        : "Gönderim yapılamadı; motor neden satırı üretmedi (beklenmedik durum).";
                }
            }
            return sonuc;
        }
        private async Task<ProductRecord> TekUrunKaydiniGetirAsync(string tedarikci, string urunKodu)
        {
            // WAL journal mode plus a 15-second busy timeout lets this read wait for a concurrent
            // writer instead of failing at once.
            using (var conn = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();
                // When several rows share the supplier and code, ordering by rowid descending with
                // LIMIT 1 picks the most recently inserted one.
                using (var cmd = new SQLiteCommand(
                    @"
SELECT * FROM urun_tablosu
WHERE kaynak_adi=@t AND urun_kodu=@u
ORDER BY rowid DESC LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (!await reader.ReadAsync())
                        {
                            // No matching row yields null, which the caller turns into a "not
                            // found" reason.
                            return null;
                        }
                        return new ProductRecord
                        {
                            UrunId = ToInt(reader["urun_id"]),
                            KaynakAdi = ToStr(reader["kaynak_adi"]),
                            UrunKodu = ToStr(reader["urun_kodu"]),
                            KdvOrani = ToStr(reader["kdv_orani"]),
                            UrunAdi = ToStr(reader["urun_adi"]),
                            Aciklama = ToStr(reader["aciklama"]),
                            KategoriYolu = ToStr(reader["kategori_yolu"]),
                            Fiyat = ToStr(reader["fiyat"]),
                            Stok = ToStr(reader["stok"]),
                            Resim1 = ToStr(reader["resim_1"]),
                            Resim2 = ToStr(reader["resim_2"]),
                            Resim3 = ToStr(reader["resim_3"]),
                            Resim4 = ToStr(reader["resim_4"]),
                            Marka = ToStr(reader["marka"]),
                            Renk = ToStr(reader["renk"]),
                            Beden = ToStr(reader["beden"]),
                            En = ToStr(reader["en"]),
                            Boy = ToStr(reader["boy"]),
                            Yukseklik = ToStr(reader["yukseklik"])
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Only raises the shared stop flag; it does not cancel an in-flight await by itself.
        /// </summary>
        public void TekUrunDurdur()
        {
            _stopRequested = true;
        }

        private static readonly Random _onbellekHissiRnd = new Random();
        private static readonly HttpClient _httpClient = CreateHttpClient();
        /// <summary>
        /// One semaphore per long id, created on demand, so fetches for the same id can be
        /// serialised while different ids proceed independently.
        /// </summary>
        private static readonly ConcurrentDictionary<long, SemaphoreSlim> _categoryFetchLocks = new ConcurrentDictionary<long, SemaphoreSlim>();
        /// <summary>
        /// Pricing rates are expressed per one million tokens and kept as decimal to avoid
        /// floating-point rounding in cost sums.
        /// </summary>
        private const decimal Gpt4oMiniInputPer1M = 0.15m;
        private const decimal Gpt4oMiniOutputPer1M = 0.60m;
        private const decimal Embedding3SmallInputPer1M = 0.02m;
        /// <summary>
        /// Cached category attributes older than seven days count as stale.
        /// </summary>
        private static readonly TimeSpan N11CategoryAttributeCacheTtl = TimeSpan.FromDays(7);
        private static readonly object _attrCacheLock = new object();
        private static readonly object _txtLogLock = new object();
        private static readonly object _n11KatalogKilidi = new object();
        /// <summary>
        /// DateTime.MinValue marks that the catalog has not been read yet.
        /// </summary>
        private static DateTime _n11KatalogOkunma = DateTime.MinValue;
        private static readonly HttpClient _aiHttpClient = CreateAiHttpClient();
        /// <summary>
        /// Stays null until first built; access goes through _vectorCacheLock.
        /// </summary>
        private static Dictionary<long, VectorCacheItem> _categoryVectorCache = null;
        private static readonly object _vectorCacheLock = new object();
        /// <summary>
        /// Captures a run of at least four digits followed by "idli", then lazily the text up to "
        /// kategorisinde". For example, "12345 idli Ev Tekstili kategorisinde" gives group 1
        /// "12345" and group 2 "Ev Tekstili".
        /// </summary>
        private static readonly Regex _n11KategoriOnerisiKalibi = new Regex(@"(\d{4,})\s*idli\s+(.+?)\s+kategorisinde", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private sealed class AiQueueUiState
        {
            public string Status;
            public int Position;
        }

        private sealed partial class AiTurnLease
        {
            public int ActiveCalls;
            public DateTime HeldSinceUtc;
            public double TotalHeldSeconds;
            public int AcquireCount;
            public int ReleaseCount;
        }
    }
}
