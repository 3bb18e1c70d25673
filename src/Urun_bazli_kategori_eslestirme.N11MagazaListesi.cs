/*
 * Supports N11 category matching by reading three SQLite databases: the product store
 * (urun_tablosu, urun_varyantlari), the store-supplier selection table, and the N11 category
 * vector table. It fills the supplier list with in-stock counts and works out which supplier is
 * selected. It resolves the N11 stores assigned to that supplier, caches category vectors in
 * memory, and pages through in-stock products that have no N11 mapping yet. Store API keys are
 * checked by finding a seller id, first from the product query endpoint and then from shipment
 * packages. The send button pauses a running job through _isRunning and _stopRequested, runs the
 * core send, and resumes the job only if this handler paused it.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Counts run on a thread-pool thread; the await has no ConfigureAwait(false), so the
        /// continuation returns to the caller's context, which is needed to touch chkTedarikciler.
        /// </summary>
        private async Task TedarikciListesiniDoldurAsync(IEnumerable kaynaklar)
        {
            // Ürün sayılarını arka plan thread'inde topla (UI'ı kilitlemeden)
            var sayilar = await Task.Run(() =>
            {
                // Case-insensitive keys let a source "ABC" find a count stored under "abc"; if two
                // database groups differ only in case, the later row overwrites the earlier one.
                var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // The database is opened by a relative file name, which resolves against the
                    // process working directory rather than _openCartDbPath.
                    using (var conn = new SQLiteConnection("Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000"))
                    {
                        conn.Open();
                        // Stock is cast to INTEGER, so '3.7' counts as 3 and '0.5' becomes 0 and
                        // is left out; variant stock is not considered here, unlike the batch
                        // loader.
                        using (var cmd = new SQLiteCommand(
                            "SELECT kaynak_adi, COUNT(*) FROM urun_tablosu " +
                            "WHERE kaynak_adi IS NOT NULL AND CAST(stok AS INTEGER) > 0 " +
                            "GROUP BY kaynak_adi;", conn))
                        {
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                    sonuc[rdr[0].ToString()] = Convert.ToInt32(rdr[1]);
                            }
                        }
                    }
                }
                catch { }
                // On any database error the dictionary comes back empty or partly filled, and the
                // missing suppliers show a count of 0 instead of failing the load.
                return sonuc;
            });

            // UI thread'inde sadece Items doldurulur — sayım yok, yüklenme anlık
            chkTedarikciler.Items.Clear();
            foreach (var kaynak in kaynaklar)
            {
                string ad = kaynak.ToString();
                // When the supplier has no in-stock rows, TryGetValue leaves adet at 0.
                sayilar.TryGetValue(ad, out int adet);
                chkTedarikciler.Items.Add(new TedarikciSatiri { Ad = ad, Adet = adet });
            }
        }

        /// <summary>
        /// Returns the supplier from chkTedarikciler if one is selected, otherwise from comboBox3;
        /// the result is trimmed and never null, and it is empty when neither control has a
        /// selection.
        /// </summary>
        private string GetSelectedSupplierSafe()
        {
            // Her iki kontrole thread-safe erişim
            string listeSecim = null;
            Action al = () => listeSecim = TedarikciAdi(chkTedarikciler.SelectedItem);
            // Invoke runs synchronously on the UI thread, so listeSecim is set before the check
            // below.
            if (chkTedarikciler.InvokeRequired) chkTedarikciler.Invoke(al); else al();

            if (!string.IsNullOrWhiteSpace(listeSecim)) return listeSecim;

            // Eski serbest metin çıkış — geriye dönük uyum
            string selectedSupplier = string.Empty;
            // The fallback read is marshalled the same way so the method can be called from
            // background threads.
            if (comboBox3.InvokeRequired)
                comboBox3.Invoke(new Action(() =>
                {
                    if (comboBox3.SelectedItem != null)
                        selectedSupplier = comboBox3.SelectedItem.ToString();
                }));
            else
            {
                if (comboBox3.SelectedItem != null)
                    selectedSupplier = comboBox3.SelectedItem.ToString();
            }

            return selectedSupplier?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A store counts as assigned to the supplier if a saved entry equals "[MagazaAdi,
        /// MagazaId]", equals the trimmed MagazaDisplay, or ends in the same id. For example, store
        /// "Shop"/"123" builds "[Shop, 123]", and a saved "[Old Name, 123]" still matches through
        /// the id step. Null store or blank supplier returns false without a query.
        /// </summary>
        private async Task<bool> TedarikciMagazayaEkliMiAsync(N11StoreInfo store, string supplier)
        {
            if (store == null || string.IsNullOrWhiteSpace(supplier)) return false;

            // ConfigureAwait(false) may resume on a pool thread; nothing after this touches
            // controls.
            var selectedDisplays = await GetSelectedN11StoreDisplaysForSupplierAsync(supplier).ConfigureAwait(false);

            string fullDisplay = $"[{store.MagazaAdi ?? string.Empty}, {store.MagazaId ?? string.Empty}]";
            // The set uses OrdinalIgnoreCase, so these two lookups ignore case, while the id
            // comparison below is ordinal.
            if (selectedDisplays.Contains(fullDisplay) || selectedDisplays.Contains((store.MagazaDisplay ?? string.Empty).Trim()))
            {
                return true;
            }

            string storeId = (store.MagazaId ?? string.Empty).Trim();
            // Without this guard, an entry like "[X, ]" would yield an empty id and match a store
            // that has no id.
            if (storeId.Length == 0)
            {
                return false;
            }

            foreach (string selected in selectedDisplays)
            {
                // "[Old Name, 123]" becomes "[Old Name, 123", and the text after the last comma,
                // trimmed, gives "123"; using the last comma keeps commas inside store names from
                // breaking the split.
                string normalized = selected.Trim().TrimEnd(']');
                int idx = normalized.LastIndexOf(',');
                // Entries with no comma cannot carry an id and are skipped.
                if (idx < 0) continue;
                string id = normalized.Substring(idx + 1).Trim();
                if (string.Equals(id, storeId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the distinct, trimmed, non-empty magaza values saved for this supplier on
        /// platform N11. Both sides are trimmed and compared with SQLite NOCASE, which folds only
        /// ASCII letters. A blank supplier returns an empty set without opening the database.
        /// </summary>
        private async Task<HashSet<string>> GetSelectedN11StoreDisplaysForSupplierAsync(string selectedSupplier)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(selectedSupplier)) return result;

            using (var conn = new SQLiteConnection($"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(
                    @"
SELECT DISTINCT TRIM(magaza) AS magaza
FROM magaza_tedarikci_secimi
WHERE platform = 'N11'
  AND IFNULL(TRIM(magaza), '') <> ''
  AND TRIM(tedarikci) = @tedarikci COLLATE NOCASE;",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@tedarikci", selectedSupplier.Trim());
                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            // NULL values are turned into empty strings and then dropped by the
                            // whitespace check.
                            string store = rdr["magaza"] != DBNull.Value ? rdr["magaza"].ToString() : string.Empty;
                            if (!string.IsNullOrWhiteSpace(store))
                            {
                                result.Add(store.Trim());
                            }
                        }
                    }
                }
            }

            return result;
        }

        // ────────────────────────────────────────────────────────────────────
        //  VEKTÖR CACHE YARDIMCILARI
        // ────────────────────────────────────────────────────────────────────

        private static bool VektorOnbellegiEskimis()
        {
            // The static field is read once into a local, so the checks below see a single
            // dictionary even if another thread swaps the cache.
            var mevcut = _categoryVectorCache;
            if (mevcut == null || mevcut.Count == 0) return false;

            // Only the first entry with a non-empty vector decides: a length of 1536 returns true
            // (stale), and a length of 2560 returns false.
            foreach (var kv in mevcut)
            {
                var item = kv.Value;
                float[] v = item == null ? null : item.Vector;
                if (v == null || v.Length == 0) continue;
                return v.Length != 2560; // modeli değiştirince yeni 2560-dim gider; eski 1536 ise reset
            }
            return false; // hepsi boş vektörse — DB'de problem yok, reset etme
        }

        /// <summary>
        /// Kategori vektörleri SADECE bir kez RAM'e yüklenir ve uygulama kapanana
        /// kadar buradan gönderimlerde ve diğer işlemlerde kullanılır.
        /// </summary>
        private async Task EnsureCategoryVectorsCachedAsync()
        {
            // Unlocked fast path: a filled cache with the current dimension returns at once. An
            // empty or stale cache falls through and reloads.
            if (_categoryVectorCache != null
                && _categoryVectorCache.Count > 0
                && !VektorOnbellegiEskimis())
            {
                return;
            }

            // The log line is written before the lock, so it can appear even when another thread
            // finishes loading first.
            AppendLog("Kategori vektörleri RAM'e yükleniyor (Bu işlem sadece program açıldığında bir kez yapılır)...");

            await Task.Run(() =>
            {
                // Double-checked under _vectorCacheLock so concurrent callers load the table only
                // once.
                lock (_vectorCacheLock)
                {
                    // Lock beklerken başka bir iş parçacığı zaten doldurmuş olabilir.
                    if (_categoryVectorCache != null
                        && _categoryVectorCache.Count > 0
                        && !VektorOnbellegiEskimis())
                    {
                        return;
                    }

                    // The new dictionary is filled privately and assigned in one step, so readers
                    // see either the old cache or the complete new one, never a partly loaded one.
                    var yeniCache = new Dictionary<long, VectorCacheItem>();
                    using (var conn = new SQLiteConnection($"Data Source={_n11DbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("SELECT category_id, full_path, vector_json FROM n11_category_vectors WHERE vector_json IS NOT NULL AND TRIM(vector_json) <> ''", conn))
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // This conversion is outside the try. A value it cannot convert
                                // throws out of Task.Run and the await, and the previous cache
                                // stays in place.
                                long catId = Convert.ToInt64(rdr["category_id"]);
                                string fullPath = SafeString(rdr["full_path"]);
                                string vJson = SafeString(rdr["vector_json"]);
                                try
                                {
                                    // A parse failure or an empty vector skips just that row. A
                                    // repeated category_id keeps the last row read.
                                    float[] v = QwenVektorServisi.VektorCoz(vJson);
                                    // Bozuk/boş vektörleri hiçbir zaman havuza alma.
                                    if (v != null && v.Length > 0)
                                    {
                                        yeniCache[catId] = new VectorCacheItem
                                        {
                                            FullPath = fullPath,
                                            Vector = v
                                        };
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    _categoryVectorCache = yeniCache;
                }
            });

            // If no rows loaded, Count is 0 and the next call tries to load again.
            AppendLog($"Vektörler RAM'e başarıyla yüklendi. Toplam: {_categoryVectorCache.Count} Kategori Hazır.");
        }

        // ────────────────────────────────────────────────────────────────────
        //  VERİ ÇEKME
        // ────────────────────────────────────────────────────────────────────

        private async Task<List<ProductRecord>> LoadNextProductBatchAsync(
            string selectedSupplier,
            int batchSize,
            HashSet<string> islemdekiUrunler)
        {
            var list = new List<ProductRecord>();

            // Returning early avoids opening a path that does not exist, since SQLite would
            // otherwise create an empty database file there.
            if (!File.Exists(_openCartDbPath))
            {
                return list;
            }

            if (string.IsNullOrWhiteSpace(selectedSupplier))
            {
                return list;
            }

            // A batch size of 0 or below is clamped to 1, so LIMIT is always at least 1.
            int safeBatchSize = batchSize < 1 ? 1 : batchSize;

            using (var conn = new SQLiteConnection(
                $"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync()
                          .ConfigureAwait(false);

                // Attaching the target database lets the NOT EXISTS subquery read existing
                // mappings in the same statement. The attachment lasts only for this connection.
                using (var attachCmd = new SQLiteCommand(
                    "ATTACH DATABASE @targetDb AS targetdb;",
                    conn))
                {
                    attachCmd.Parameters.AddWithValue("@targetDb", _targetDbPath);

                    await attachCmd.ExecuteNonQueryAsync()
                                   .ConfigureAwait(false);
                }

                string lockedFilter = "";
                var kilitliKodlar = new List<string>();

                if (islemdekiUrunler != null && islemdekiUrunler.Count > 0)
                {
                    // Blank codes are dropped before numbering, so parameter indices line up with
                    // kilitliKodlar. For example, {"A1","B2"} produces NOT IN (@kilit0,@kilit1).
                    kilitliKodlar = islemdekiUrunler
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToList();

                    string part = string.Join(",", kilitliKodlar.Select((x, i) => "@kilit" + i.ToString(CultureInfo.InvariantCulture)));

                    // If every code was blank, no NOT IN clause is added.
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        lockedFilter =
                            " AND u.urun_kodu NOT IN (" +
                            part +
                            ") ";
                    }
                }

                // A product qualifies if its own stock, read as REAL with '' treated as '0', is
                // positive, or if any variant with the same supplier and code has positive stock.
                // Products that already have an N11 mapping for this supplier are excluded.
                // Sorting by category path and then urun_id returns batches grouped by category in
                // a stable order.
                string sql = @"
SELECT u.*
FROM urun_tablosu u
WHERE u.kaynak_adi = @tedarikci
  AND
  (
      CAST(COALESCE(NULLIF(u.stok, ''), '0') AS REAL) > 0
      OR EXISTS
      (
          SELECT 1
          FROM urun_varyantlari uv
          WHERE uv.kaynak_adi = u.kaynak_adi
            AND uv.urun_kodu = u.urun_kodu
            AND CAST(COALESCE(NULLIF(uv.varyant_stok, ''), '0') AS REAL) > 0
      )
  )
  AND NOT EXISTS
  (
      SELECT 1
      FROM targetdb.urun_bazli_kategori_eslestirme t
      WHERE t.platform = 'N11'
        AND t.tedarikci = u.kaynak_adi
        AND t.urun_kodu = u.urun_kodu
  ) " + lockedFilter + @"
ORDER BY u.kategori_yolu ASC, u.urun_id ASC
LIMIT " + safeBatchSize.ToString(CultureInfo.InvariantCulture) + ";";
                using (var attachCmd = new SQLiteCommand(sql, conn))
                {
                    // The supplier is trimmed but compared with the default BINARY collation, so
                    // case must match exactly, unlike the NOCASE lookup of stores.
                    attachCmd.Parameters.AddWithValue("@tedarikci", selectedSupplier.Trim());
                    for (int i = 0; i < kilitliKodlar.Count; i++)
                    {
                        attachCmd.Parameters.AddWithValue("@kilit" + i.ToString(CultureInfo.InvariantCulture), kilitliKodlar[i]);
                    }

                    using (var reader = (SQLiteDataReader)await attachCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            list.Add(new ProductRecord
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
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Stores are added unchecked and shown through ArayuzGosterimi. The API checks start
        /// without being awaited, so the list is usable while they run. A null result leaves the
        /// list empty and starts no checks.
        /// </summary>
        private async Task LoadMagazalarIntoCheckedListBoxAsync()
        {
            checkedListBoxMagazalar.Items.Clear();
            checkedListBoxMagazalar.DisplayMember = "ArayuzGosterimi";
            _storeCache = await GetAllN11StoresAsync();

            if (_storeCache != null)
            {
                foreach (var magaza in _storeCache)
                {
                    checkedListBoxMagazalar.Items.Add(magaza, false);
                }

                // API kontrolünü arka planda başlat (ayarlar formu gibi)
                _ = CheckAllApis();
            }
        }

        private void UpdateStoreInList(N11StoreInfo store)
        {
            // IndexOf finds the item through Equals; a store not in the list is ignored.
            int idx = checkedListBoxMagazalar.Items.IndexOf(store);
            if (idx >= 0)
            {
                // The check state is saved first and reapplied after the item is replaced, so
                // refreshing its displayed text keeps the check mark.
                bool isChecked = checkedListBoxMagazalar.GetItemChecked(idx);
                checkedListBoxMagazalar.Items[idx] = store;
                checkedListBoxMagazalar.SetItemChecked(idx, isChecked);
            }
        }

        /// <summary>
        /// The keys count as valid only when a seller id above 0 is found from either source.
        /// Exceptions such as timeouts become a failed result carrying their message.
        /// </summary>
        private async Task<ApiCheckResult> VerifyN11ApiAsync(string appKey, string appSecret)
        {
            try
            {
                var identity = await GetSellerIdentityAsync(appKey, appSecret);

                if (identity != null && identity.SellerId > 0)
                {
                    return new ApiCheckResult(true, null);
                }

                return new ApiCheckResult(false, "SellerId alınamadı. Ürün veya sipariş bulunamadı.");
            }
            catch (Exception ex)
            {
                return new ApiCheckResult(false, ex.Message);
            }
        }

        private async Task<N11SellerIdentity> GetSellerIdentityAsync(string appKey, string appSecret)
        {
            // The product query is one request, so it is tried first; the shipment search can take
            // many requests.
            var sellerFromProduct = await GetSellerFromProductsAsync(appKey, appSecret);

            if (sellerFromProduct != null && sellerFromProduct.SellerId > 0)
            {
                return sellerFromProduct;
            }

            var sellerFromCargo = await GetSellerFromShipmentsAsync(appKey, appSecret);

            return sellerFromCargo;
        }

        private async Task<N11SellerIdentity> GetSellerFromProductsAsync(string appKey, string appSecret)
        {
            using (var client = CreateN11Client(appKey, appSecret))
            {
                // Asks for a single product (page 0, size 1), because one product is enough to
                // read the seller id and nickname.
                var response = await client.GetAsync("https://api.n11.com/ms/product-query?page=0&size=1");
                string json = await response.Content.ReadAsStringAsync();

                // A non-success status or JSON that fails to deserialize returns null, which sends
                // the caller on to the shipment search.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                N11ProductQueryResponse result = null;

                try
                {
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<N11ProductQueryResponse>(json);
                }
                catch
                {
                    return null;
                }

                if (
                    result != null &&
                    result.Content != null &&
                    result.Content.Count > 0 &&
                    result.Content[0] != null &&
                    result.Content[0].SellerId > 0
                )
                {
                    return new N11SellerIdentity
                    {
                        SellerId = result.Content[0].SellerId,
                        SellerNickname = result.Content[0].SellerNickname
                    };
                }

                return null;
            }
        }

        private async Task<N11SellerIdentity> GetSellerFromShipmentsAsync(string appKey, string appSecret)
        {
            // Each status is queried on its own in every window, so one window can cost up to
            // seven requests.
            string[] statuses = new[]
            {
                "Created",
                "Picking",
                "Shipped",
                "Cancelled",
                "Delivered",
                "UnPacked",
                "UnSupplied"
            };

            // Turkey time is taken as UTC plus a fixed 3 hours; ToUnixMilliseconds reverses this
            // offset.
            DateTime endDateTurkey = DateTime.UtcNow.AddHours(3);
            // Fixed lower bound: the search stops once the windows reach this date.
            DateTime minDate = new DateTime(2024, 11, 1, 0, 0, 0);

            using (var client = CreateN11Client(appKey, appSecret))
            {
                // En güncelden en eskiye 30 günlük parçalarla arama yapar.
                for (DateTime currentEnd = endDateTurkey; currentEnd > minDate;)
                {
                    DateTime currentStart = currentEnd.AddDays(-30);

                    if (currentStart < minDate)
                    {
                        currentStart = minDate;
                    }

                    long startTimestamp = ToUnixMilliseconds(currentStart);
                    long endTimestamp = ToUnixMilliseconds(currentEnd);

                    for (int i = 0; i < statuses.Length; i++)
                    {
                        string url =
                            "https://api.n11.com/rest/delivery/v1/shipmentPackages" +
                            "?startDate=" + startTimestamp +
                            "&endDate=" + endTimestamp +
                            "&status=" + statuses[i] +
                            "&page=0" +
                            "&size=1" +
                            "&orderByField=true" +
                            "&orderByDirection=DESC";

                        var response = await client.GetAsync(url);

                        // Non-success responses and bad JSON only skip this status, while
                        // exceptions from GetAsync, such as a timeout, propagate to
                        // VerifyN11ApiAsync.
                        if (!response.IsSuccessStatusCode)
                        {
                            continue;
                        }

                        string json = await response.Content.ReadAsStringAsync();

                        N11ShipmentPackagesResponse result = null;

                        try
                        {
                            result = Newtonsoft.Json.JsonConvert
                                .DeserializeObject<N11ShipmentPackagesResponse>(json);
                        }
                        catch
                        {
                            continue;
                        }

                        if (
                            result != null &&
                            result.Content != null &&
                            result.Content.Count > 0 &&
                            result.Content[0] != null &&
                            result.Content[0].SellerId > 0
                        )
                        {
                            // Shipment packages give no nickname here, so it is left empty.
                            return new N11SellerIdentity
                            {
                                SellerId = result.Content[0].SellerId,
                                SellerNickname = string.Empty
                            };
                        }
                    }

                    // Once currentStart has been clipped to minDate, this makes currentEnd equal
                    // minDate and the loop ends.
                    currentEnd = currentStart;
                }
            }

            return null;
        }

        /// <summary>
        /// Each call builds a new client that the caller disposes through using. Credentials go in
        /// the appkey and appsecret headers, and requests ask for JSON with a 30 second timeout.
        /// </summary>
        private HttpClient CreateN11Client(string appKey, string appSecret)
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            client.DefaultRequestHeaders.Clear();

            client.DefaultRequestHeaders.Add("appkey", appKey);
            client.DefaultRequestHeaders.Add("appsecret", appSecret);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );

            return client;
        }

        /// <summary>
        /// The DateTime Kind is ignored: the value is shifted back 3 hours and measured from the
        /// Unix epoch. For example, 03:00 Turkey time one day after the epoch gives 00:00 UTC,
        /// which is 86,400,000 ms.
        /// </summary>
        private long ToUnixMilliseconds(DateTime turkeyDateTime)
        {
            // Kullanıcının TSİ olarak düşündüğü tarihten 3 saat düşerek
            // N11'in beklediği UNIX milisaniye değerini üretiyoruz.
            DateTime utcDate = turkeyDateTime.AddHours(-3);

            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0);

            return (long)(utcDate - unixStart).TotalMilliseconds;
        }

        /// <summary>
        /// Returns the first row whose supplier and code match exactly, without trimming, or null
        /// when there is none.
        /// </summary>
        private async Task<ProductRecord> GetProductRecordByCodeAsync(string tedarikci, string urunKodu)
        {
            using (var conn = new SQLiteConnection(
                $"Data Source={_openCartDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();

                using (var cmd = new SQLiteCommand(
                    "SELECT * FROM urun_tablosu WHERE kaynak_adi = @t AND urun_kodu = @u LIMIT 1",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);

                    using (var reader = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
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
            return null;
        }

        /// <summary>
        /// The flag is set before the first await, so a second click during the pause returns at
        /// once.
        /// </summary>
        private async void btnSeciliMagazalaraGonder_Click(object sender, EventArgs e)
        {
            if (_gonderimCalisiyor) return;
            _gonderimCalisiyor = true;

            bool duraklattim = false;
            // A running job is paused so it does not run alongside the send. If a stop was
            // requested in the meantime, the flag is cleared, the job is resumed, and nothing is
            // sent.
            if (_isRunning)
            {
                await KosuyuDuraklatAsync();
                duraklattim = true;

                if (_stopRequested)
                {
                    _gonderimCalisiyor = false;
                    KosuyuDevamEttir();
                    return;
                }
            }

            _gonderimCalisiyor = true;
            try
            {
                await SeciliMagazalaraGonderCekirdekAsync();
            }
            finally
            {
                _gonderimCalisiyor = false;
                if (duraklattim) KosuyuDevamEttir();
            }
        }
    }
}
