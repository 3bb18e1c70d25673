/*
 * Handles the SQLite upkeep and data loading behind the Trendyol product matching form. It
 * migrates category vectors from JSON text to binary blobs, adds missing columns and indexes, and
 * opens connections to the target and main databases. It fills the supplier and store lists,
 * including per-supplier stocked counts and the Trendyol stores allowed for a supplier. A
 * five-second timer refreshes a stocked-versus-matched counter. A set of shared flags lets a
 * running job be paused at product boundaries. Each store's API credentials are probed
 * concurrently, and the list entries are refreshed as each result arrives.
 */
using FuzzySharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Converts rows whose vector is still JSON into blobs produced by VectorToBytes, and
        /// clears their JSON. It then runs VACUUM so the freed space is released. The connection
        /// must already be open. Any exception is logged and not rethrown.
        /// </summary>
        private void MigrateCategoryVectorsToBinary(SQLiteConnection conn)
        {
            try
            {
                // Counting first lets the usual case, with nothing left to migrate, return before
                // any rows are read or parsed.
                long noJson;
                using (var c = new SQLiteCommand(@"SELECT COUNT(*) FROM trendyol_qwen_category_vectors
                      WHERE vector_blob IS NULL AND IFNULL(vector_json,'') <> '';", conn))
                    noJson = Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (noJson == 0) return;

                // Keyed by category_id, so if a category appears twice, the last parsed vector
                // wins.
                var pending = new Dictionary<long, byte[]>();
                using (var cmd = new SQLiteCommand(@"SELECT category_id, vector_json FROM trendyol_qwen_category_vectors
                      WHERE vector_blob IS NULL AND IFNULL(vector_json,'') <> '';", conn))
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                    {
                        float[] v;
                        // Rows with unparseable JSON are skipped and keep a NULL blob, so they are
                        // counted and retried on every later call.
                        try { v = JsonConvert.DeserializeObject<float[]>(SafeString(rdr["vector_json"])); } catch { continue; }
                        var blob = VectorToBytes(v);
                        if (blob != null) pending[Convert.ToInt64(rdr["category_id"], CultureInfo.InvariantCulture)] = blob;
                    }
                // When no row could be converted, the method returns without opening a transaction
                // or running VACUUM.
                if (pending.Count == 0) return;
                // All updates share one transaction. If any update throws, the catch is reached
                // before Commit and the disposed transaction rolls back every row.
                using (var tr = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(@"UPDATE trendyol_qwen_category_vectors
                      SET vector_blob=@b, vector_json='' WHERE category_id=@id;", conn, tr))
                {
                    // The parameters are created once and only their values change per row, so the
                    // command is reused for the whole batch.
                    var pB = cmd.Parameters.Add("@b", DbType.Binary);
                    var pId = cmd.Parameters.Add("@id", DbType.Int64);
                    foreach (var kv in pending) { pB.Value = kv.Value; pId.Value = kv.Key; cmd.ExecuteNonQuery(); }
                    tr.Commit();
                }
                // JSON'daki devasa metinleri serbest bırak — dosya kendiliğinden küçülmez
                using (var vac = new SQLiteCommand("VACUUM;", conn)) vac.ExecuteNonQuery();
                // The logged count is the number of rows actually rewritten, which can be lower
                // than noJson when some JSON failed to parse.
                AppendLog("[VEKTÖR GEÇİŞİ] " + pending.Count + " kategori vektörü ikili biçime çevrildi; veritabanı sıkıştırıldı.");
            }
            catch (Exception ex) { AppendExceptionLog("VEKTÖR İKİLİ GEÇİŞİ", ex); }
        }
        private static void EnsureTargetColumn(SQLiteConnection conn, string tableName, string columnName, string sqlType)
        {
            bool exists = false;
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + tableName + ");", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (string.Equals(SafeString(r["name"]), columnName, StringComparison.OrdinalIgnoreCase))
                    { exists = true; break; }
            if (!exists)
                using (var cmd = new SQLiteCommand("ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + sqlType + ";", conn))
                    cmd.ExecuteNonQuery();
        }
        // ============================
        // DB
        // ============================

        private SQLiteConnection OpenTargetConnection()
        {
            // Returns an unopened connection; callers open and dispose it. BusyTimeout lets a
            // blocked statement wait up to 15 seconds for a lock, and foreign keys are enforced
            // only on this target database.
            return new SQLiteConnection(
                "Data Source=" + _targetDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;Foreign Keys=True;");
        }

        private SQLiteConnection OpenMainConnection()
        {
            // Same settings as the target connection except foreign key enforcement, pointed at
            // the main product database.
            return new SQLiteConnection(
                "Data Source=" + _openCartDbPath + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;");
        }

        /// <summary>
        /// Both statements use IF NOT EXISTS, so calling this at every start is harmless. The first
        /// index includes the IFNULL(kategori_yolu,'') expression, so only queries using that same
        /// expression can use it.
        /// </summary>
        private void EnsureMainPerformanceIndexes()
        {
            using (var conn = OpenMainConnection())
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    @"
CREATE INDEX IF NOT EXISTS idx_ty_urun_fetch
ON urun_tablosu(kaynak_adi, IFNULL(kategori_yolu,''), urun_id);", conn))
                    cmd.ExecuteNonQuery();
                using (var cmd = new SQLiteCommand(
                    @"
CREATE INDEX IF NOT EXISTS idx_varyant_kaynak_urun
ON urun_varyantlari(kaynak_adi, urun_kodu);", conn))
                    cmd.ExecuteNonQuery();
            }
        }

        // ============================
        // UI Load
        // ============================

        private async Task LoadKaynakAdlariIntoComboBox3Async()
        {
            // Lists active, non-blank source names, sorted, and binds them to comboBox3. The same
            // list then feeds the supplier checklist.
            var sources = new List<string>();

            using (var conn = OpenMainConnection())
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT DISTINCT kaynak_adi
FROM urun_kaynaklari
WHERE aktif_pasif='Aktif'
  AND IFNULL(TRIM(kaynak_adi),'')<>''
ORDER BY kaynak_adi;", conn))
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                        sources.Add(Convert.ToString(rdr["kaynak_adi"]));
                }
            }

            comboBox3.DataSource = sources;
            // Binding a DataSource normally selects the first item, so the index is reset to leave
            // no supplier preselected.
            comboBox3.SelectedIndex = -1;
            await TedarikciListesiniDoldurAsync(sources);
        }

        private void btnFiltreAyarlari_Click(object sender, EventArgs e)
        {
            // Each click opens a new, untracked filter window, unlike the single matching-center
            // window below.
            var f = new Pazaryeri_filtre_ayarlari(PlatformName);
            f.Show();
        }

        private void btnEslesenler_Click(object sender, EventArgs e)
        {
            // Keeps one matching-center window: a new one is created only when none exists or the
            // previous one was closed and disposed.
            if (_eslesenlerFormu == null || _eslesenlerFormu.IsDisposed)
            {
                _eslesenlerFormu = new Ty_eslestirme_merkezi();
                _eslesenlerFormu.Show();
            }
            else _eslesenlerFormu.BringToFront();
        }

        // ============================
        // SAYAÇ — eşleştirilen/toplam stoklu ürün
        // ============================
        private void SayacKur()
        {
            // Returns early on repeat calls so only one timer ever ticks. Ticks run on the UI
            // thread every 5000 ms.
            if (_sayacTimer != null) return;
            _sayacTimer = new System.Windows.Forms.Timer();
            _sayacTimer.Interval = 5000;
            _sayacTimer.Tick += async (s, e) => await SayacGuncelleAsync();
            _sayacTimer.Start();
        }
        private async Task SayacGuncelleAsync()
        {
            // The supplier is read once, so both counts and the label refer to the same name even
            // if the selection changes mid-query.
            string t = _sayacTedarikci;
            // _sayacMesgul skips a tick while the previous refresh is still running, for example
            // when a query takes longer than five seconds.
            if (string.IsNullOrWhiteSpace(t) || _sayacMesgul) return;
            _sayacMesgul = true;
            try
            {
                // The queries run on a pool thread. The await resumes on the UI thread, where
                // lblSayac is set.
                var veri = await System.Threading.Tasks.Task.Run(() =>
                {
                    int toplam = 0, bitenler = 0;
                    // Opens opencartdb.sqlite by relative path, resolved against the process
                    // working directory. In SQLite, non-numeric stok text casts to 0 and is not
                    // counted.
                    using (var m = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        m.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(
                            "SELECT COUNT(*) FROM urun_tablosu WHERE kaynak_adi=@t AND CAST(stok AS INTEGER) > 0;", m))
                        { cmd.Parameters.AddWithValue("@t", t); toplam = Convert.ToInt32(cmd.ExecuteScalar()); }
                    }
                    using (var tg = OpenTargetConnection())
                    {
                        tg.Open();
                        // DISTINCT urun_kodu makes several versions of one product count as a
                        // single matched product.
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(
                            "SELECT COUNT(DISTINCT urun_kodu) FROM trendyol_urun_eslestirme WHERE tedarikci=@t;", tg))
                        { cmd.Parameters.AddWithValue("@t", t); bitenler = Convert.ToInt32(cmd.ExecuteScalar()); }
                    }
                    return System.Tuple.Create(toplam, bitenler);
                });
                // Clamped at zero: with 1,200 stocked and 1,250 matched, kalan is 0 rather than
                // -50.
                int kalan = Math.Max(0, veri.Item1 - veri.Item2);
                lblSayac.Text = t + ":  " + veri.Item1.ToString("N0") + " stoklu  •  "
                                + veri.Item2.ToString("N0") + " eşleştirildi  •  " + kalan.ToString("N0") + " kaldı";
            }
            catch { }
            finally { _sayacMesgul = false; }
        }

        // ============================================================
        // DURAKLAT / DEVAM ET — koşuyu iptal etmeden sınırda bekletir:
        // koşu, duraklat deyince işlediği ürünü bitirir ve DURAKLATILDI'ya geçer, devam'da kaldığı yerden döner.
        // ============================
        private async Task DuraklatmaKapisiAsync()
        {
            // The running job calls this at each product boundary. Without a pause request it
            // returns at once. Otherwise it raises _kosuDuraklatildi and polls every 500 ms until
            // resumed or stopped; finally clears the flag even on an exception.
            if (!_kosuDuraklat) return;
            AppendLog("[DURAKLAT] Seçili Mağazalara Gönder çalışıyor — koşu ürün sınırında bekliyor...");
            _kosuDuraklatildi = true;
            try { while (_kosuDuraklat && !_stopRequested) await System.Threading.Tasks.Task.Delay(500); }
            finally { _kosuDuraklatildi = false; }
            // No resume message is logged when the wait ended because a stop was requested.
            if (!_stopRequested) AppendLog("[DEVAM] Gönderim bitti — koşu kaldığı yerden devam ediyor.");
        }
        private async Task KosuyuDuraklatAsync()
        {
            // Does nothing unless a run is active. After setting the request it polls every 200 ms
            // until the run is parked at the gate, finishes, or is stopped, so an awaiting caller
            // knows no product is mid-process.
            if (!_isRunning) return;
            _kosuDuraklat = true;
            AppendLog("[DURAKLAT] Koşu duraklatılıyor (işlemekte olduğu ürün bitince)...");
            while (_isRunning && !_kosuDuraklatildi && !_stopRequested) await System.Threading.Tasks.Task.Delay(200);
        }
        private void KosuyuDevamEttir()
        {
            // Only clears the request; the waiting gate notices within one 500 ms poll.
            _kosuDuraklat = false;
        }

        // ============================
        // LOAD PRODUCTS & MATCHES BY SUPPLIER
        // ============================

        // ============================
        // TEDARİKÇİ LİSTESİ — "(1234)" = mağazadaki stoklu ürün adedi, tek seferlik toplu sorgu
        // ============================
        private static string TedarikciAdi(object o) { var s = o as TedarikciSatiri; return s == null ? (o == null ? null : o.ToString()) : s.Ad; }
        /// <summary>
        /// Runs one grouped query for stocked counts of every source and adds a row per given
        /// source. Any database error is swallowed and leaves the dictionary empty, so every count
        /// shows 0.
        /// </summary>
        private async Task TedarikciListesiniDoldurAsync(IEnumerable kaynaklar)
        {
            var sayilar = await System.Threading.Tasks.Task.Run(() =>
            {
                var d = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var m = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        m.Open();
                        using (var cmd = new System.Data.SQLite.SQLiteCommand(@"
SELECT kaynak_adi, COUNT(*) FROM urun_tablosu
WHERE kaynak_adi IS NOT NULL AND CAST(stok AS INTEGER) > 0
GROUP BY kaynak_adi;", m))
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) d[r[0].ToString()] = Convert.ToInt32(r[1]);
                    }
                }
                catch { }
                return d;
            });
            chkTedarikciler.Items.Clear();
            foreach (var k in kaynaklar)
            {
                var ad = k.ToString();
                // A source with no stocked products is missing from the dictionary; TryGetValue
                // then leaves n at 0.
                int n; sayilar.TryGetValue(ad, out n);
                chkTedarikciler.Items.Add(new TedarikciSatiri { Ad = ad, Adet = n });
            }
        }

        /// <summary>
        /// The checklist selection wins; comboBox3 is the fallback. Both controls are read through
        /// Invoke when called off the UI thread. The result is never null, only possibly empty,
        /// which callers test with Length.
        /// </summary>
        private string GetSelectedSupplierSafe()
        {
            string listeSecim = null;
            Action a = delegate { listeSecim = TedarikciAdi(chkTedarikciler.SelectedItem); };
            if (chkTedarikciler.InvokeRequired)
                chkTedarikciler.Invoke(a);
            else
                a();

            if (!string.IsNullOrWhiteSpace(listeSecim))
                return listeSecim;

            string result = string.Empty;
            Action getValue = delegate
            {
                result = comboBox3.SelectedItem == null
                    ? string.Empty
                    : comboBox3.SelectedItem.ToString().Trim();
            };

            if (comboBox3.InvokeRequired)
                comboBox3.Invoke(getValue);
            else
                getValue();

            return result;
        }

        private async void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            string supplier = GetSelectedSupplierSafe();
            // An empty name means neither control has a selection, so nothing is loaded.
            if (supplier.Length == 0) return;
            await LoadMatchedProductsForSupplierAsync(supplier);
        }

        private async void button2_Click(object sender, EventArgs e)
        {
            string supplier = GetSelectedSupplierSafe();
            if (supplier.Length == 0) return;
            await LoadMatchedProductsForSupplierAsync(supplier);
        }

        /// <summary>
        /// Loads every match header for the supplier on a pool thread, newest version first within
        /// each product code. Active rows show 'ANA' as their status. Correlated subqueries count
        /// each row's attribute and variant records.
        /// </summary>
        private async Task LoadMatchedProductsForSupplierAsync(string supplier)
        {
            DataTable dt = await Task.Run(() =>
            {
                var table = new DataTable();

                using (var conn = OpenTargetConnection())
                {
                    conn.Open();

                    using (var cmd = new SQLiteCommand(@"
SELECT h.id,
       h.tedarikci,
       h.urun_kodu,
       h.versiyon,
       h.urun_adi,
       h.sizin_kategoriniz,
       h.trendyol_kategori_yolu,
       h.trendyol_kategori_id,
       CASE WHEN h.aktif=1 THEN 'ANA' ELSE h.durum END AS durum,
       h.tedavi_magaza_id,
       h.tedavi_nedeni,
       h.origin_code,
       (SELECT COUNT(*) FROM trendyol_urun_eslestirme_detay d WHERE d.eslestirme_id=h.id) AS ozellik_sayisi,
       (SELECT COUNT(*) FROM trendyol_urun_varyant_eslestirme v WHERE v.eslestirme_id=h.id) AS varyant_sayisi,
       h.guncelleme_tarihi
FROM trendyol_urun_eslestirme h
WHERE h.tedarikci=@t
ORDER BY h.urun_kodu, h.versiyon DESC;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", supplier);
                        using (var da = new SQLiteDataAdapter(cmd))
                            da.Fill(table);
                    }
                }

                return table;
            });

            // The grid is bound only if the form was not closed while the query ran.
            if (!this.IsDisposed)
                dataGridView1.DataSource = dt;
        }
        /// <summary>
        /// Stores are added unchecked and shown immediately. The API check is started without
        /// awaiting, and its results update entries later through UpdateStoreInList.
        /// </summary>
        private async Task LoadMagazalarIntoCheckedListBoxAsync()
        {
            checkedListBoxMagazalar.Items.Clear();
            checkedListBoxMagazalar.DisplayMember = "ArayuzGosterimi";

            _storeCache = await GetAllTrendyolStoresAsync();

            foreach (var store in _storeCache)
            {
                checkedListBoxMagazalar.Items.Add(store, false);
            }

            _ = CheckAllStoreApisAsync();
        }

        /// <summary>
        /// Returns the subscribed stores, optionally limited to those assigned to selectedSupplier.
        /// A supplier with no assignments, a missing token, an empty reply, success not true, or no
        /// magazalar array each yield an empty list. Invalid JSON makes JObject.Parse throw to the
        /// caller.
        /// </summary>
        private async Task<List<TrendyolStoreInfo>> GetAllTrendyolStoresAsync(string selectedSupplier = null)
        {
            var result = new List<TrendyolStoreInfo>();
            HashSet<string> allowedStores = null;

            if (!string.IsNullOrWhiteSpace(selectedSupplier))
            {
                allowedStores = await GetSupplierStoreDisplaysAsync(selectedSupplier);
                // With a supplier given but no stores assigned, the method returns before any
                // network request.
                if (allowedStores.Count == 0) return result;
            }

            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                return result;
            string json = await OturumServisi.TokenluGetirAsync("https://licensing.example/opencart_pazaryeri_entegrasyonu/trendyol_aboneligi_bitmemis_magazalar.php");
            if (string.IsNullOrWhiteSpace(json)) return result;

            var obj = JObject.Parse(json);
            if (obj["success"] == null || !obj["success"].Value<bool>())
                return result;

            var arr = obj["magazalar"] as JArray;
            if (arr == null)
                return result;

            foreach (var token in arr)
            {
                var store = new TrendyolStoreInfo
                {
                    MagazaAdi = SafeString(token["magaza_adi"]),
                    MagazaId = SafeString(token["magaza_id"]),
                    ApiKey = SafeString(token["api_key"]),
                    ApiSecretKey = SafeString(token["api_secret_key"])
                };

                // [Magaza Adı, Magaza ID] formatında
                store.MagazaDisplay = "[" + store.MagazaAdi + ", " + store.MagazaId + "]";

                // An entry lacking its id, key or secret could not authenticate against the API,
                // so it is dropped regardless of the supplier filter.
                if (string.IsNullOrWhiteSpace(store.MagazaId) ||
                    string.IsNullOrWhiteSpace(store.ApiKey) ||
                    string.IsNullOrWhiteSpace(store.ApiSecretKey))
                {
                    continue;
                }

                if (allowedStores == null || allowedStores.Contains(store.MagazaDisplay))
                    result.Add(store);
            }

            return result;
        }

        /// <summary>
        /// Supplier names are matched trimmed and case-insensitively. The set's comparer also
        /// merges entries that differ only in letter case.
        /// </summary>
        private async Task<HashSet<string>> GetSupplierStoreDisplaysAsync(string supplier)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var conn = OpenMainConnection())
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(@"
SELECT DISTINCT TRIM(magaza) AS magaza
FROM magaza_tedarikci_secimi
WHERE platform='Trendyol'
  AND TRIM(tedarikci)=@t COLLATE NOCASE
  AND IFNULL(TRIM(magaza),'')<>'';", conn))
                {
                    cmd.Parameters.AddWithValue("@t", supplier.Trim());

                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string store = SafeString(rdr["magaza"]);
                            if (!string.IsNullOrWhiteSpace(store))
                                result.Add(store.Trim());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// First tries an exact match of the store's formatted name against the supplier's assigned
        /// entries. Failing that, it accepts any entry carrying the same store id.
        /// ConfigureAwait(false) may resume off the UI thread, and nothing after it touches
        /// controls.
        /// </summary>
        private async Task<bool> TedarikciMagazayaEkliMiAsync(TrendyolStoreInfo store, string supplier)
        {
            if (store == null || string.IsNullOrWhiteSpace(supplier)) return false;

            // Ana veritabanındaki tedarikçi/mağaza atamasına tam uyuşma; tam uyuşmuyorsa iki tarafın
            // Trendyol Mağaza ID'si aynı olan ayrı kaydı kabul edilir.
            HashSet<string> allowed = await GetSupplierStoreDisplaysAsync(supplier).ConfigureAwait(false);
            if (allowed.Contains(FormatStoreForDb(store))) return true;

            string currentStoreId = (store.MagazaId ?? string.Empty).Trim();
            if (currentStoreId.Length == 0) return false;

            foreach (string raw in allowed)
            {
                // Example: "[Shop, 123]" becomes "[Shop, 123" after TrimEnd. The text after the
                // last comma, trimmed, is "123", compared ordinally. Using the last comma keeps
                // names that contain commas working.
                string trimmed = raw.Trim().TrimEnd(']');
                int comma = trimmed.LastIndexOf(',');
                if (comma < 0) continue;

                string allowedStoreId = trimmed.Substring(comma + 1).Trim();
                if (string.Equals(allowedStoreId, currentStoreId, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Probes every cached store with at most five requests in flight. The permit is taken
        /// before each task starts and released in its finally. A failing probe marks the store
        /// inactive instead of aborting the batch.
        /// </summary>
        private async Task CheckAllStoreApisAsync()
        {
            if (_storeCache == null || _storeCache.Count == 0)
                return;

            var semaphore = new SemaphoreSlim(5, 5);

            try
            {
                var tasks = new List<Task>();

                foreach (var store in _storeCache)
                {
                    // If the run token is cancelled, the wait throws OperationCanceledException
                    // and no further checks start; checks already started finish before the
                    // semaphore is disposed.
                    try { await semaphore.WaitAsync(GetRunCancellationToken()); }
                    catch (OperationCanceledException) { await Task.WhenAll(tasks); throw; }

                    var localStore = store;

                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            localStore.IsApiActive = await VerifyTrendyolApiAsync(localStore);
                        }
                        catch
                        {
                            localStore.IsApiActive = false;
                        }
                        finally
                        {
                            UpdateStoreInList(localStore);
                            semaphore.Release();
                        }
                    }));
                }

                // The semaphore is disposed only after every started task has released its permit.
                await Task.WhenAll(tasks);
            }
            finally
            {
                semaphore?.Dispose();
            }
        }

        /// <summary>
        /// Assigning the item back makes the checklist redraw its text. The check state is read
        /// before and restored after, so the user's ticks survive the refresh. A store no longer in
        /// the list, such as after a reload, is ignored.
        /// </summary>
        private void UpdateStoreInList(TrendyolStoreInfo store)
        {
            Action update = delegate
            {
                int idx = checkedListBoxMagazalar.Items.IndexOf(store);
                if (idx >= 0)
                {
                    bool isChecked = checkedListBoxMagazalar.GetItemChecked(idx);
                    checkedListBoxMagazalar.Items[idx] = store;
                    checkedListBoxMagazalar.SetItemChecked(idx, isChecked);
                }
            };

            // BeginInvoke posts without blocking, so the worker's finally can release its permit
            // without waiting for the UI thread.
            if (checkedListBoxMagazalar.InvokeRequired)
                checkedListBoxMagazalar.BeginInvoke(update);
            else
                update();
        }

        /// <summary>
        /// Probes the credentials by requesting one approved product. Any 2xx status means active.
        /// Network errors and timeouts throw and are turned into false by CheckAllStoreApisAsync.
        /// </summary>
        private async Task<bool> VerifyTrendyolApiAsync(TrendyolStoreInfo store)
        {
            string url =
                "https://apigw.trendyol.com/integration/product/sellers/" +
                Uri.EscapeDataString(store.MagazaId) +
                "/products/approved?size=1&page=0";

            using (HttpClient client = CreateTrendyolApiClient(store))
            using (HttpResponseMessage response = await client.GetAsync(url))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Builds a new client per call; the caller disposes it. A null key or secret becomes
        /// empty. Example: key "k" and secret "s" give "k:s", whose ASCII Base64 is "azpz", sent as
        /// Basic auth.
        /// </summary>
        private HttpClient CreateTrendyolApiClient(TrendyolStoreInfo store)
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(3)
            };

            string raw =
                (store.ApiKey ?? string.Empty) + ":" +
                (store.ApiSecretKey ?? string.Empty);

            string auth = Convert.ToBase64String(
                Encoding.ASCII.GetBytes(raw));

            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", auth);

            // TryAddWithoutValidation adds these headers without format checks and does not throw
            // if a value is rejected.
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent",
                "normerex_dev");

            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "storeFrontCode",
                StoreFrontCode);

            return client;
        }
    }
}
