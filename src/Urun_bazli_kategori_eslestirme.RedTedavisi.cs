/*
 * Sends one selected product to the checked N11 stores and keeps per-product records that steer
 * what happens after N11 rejects a catalog entry. The click handler validates the grid row and the
 * store choices, then works on a background task. For each store it waits at the pause gate,
 * checks the supplier, builds the SKU package, deletes a listing N11 marked CatalogRejected,
 * sends, and finally drains pending N11 tasks for the supplier. The rejection helpers read N11's
 * suggested category from the reject text, blacklist the current mapping and store the suggestion.
 * They also log each store's rejection against a mapping version. Every helper opens its own
 * WAL-mode SQLite connection on _targetDbPath, and some of them create their table on first use.
 */
#nullable enable

using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO.Compression;

using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Security.Cryptography;
using OfficeOpenXml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        #region 🎮 KONTROL BUTONLARI (DURDUR)

        /// <summary>
        /// Async void click handler. Everything that can throw inside the background work is
        /// awaited within the try, so an exception reaches the catch and not the message loop, and
        /// the finally always re-enables both buttons.
        /// </summary>
        private async void btnSeciliUrunuGonder_Click(object? sender, EventArgs e)
        {
            // Runs before any validation, so it happens even when the click ends at one of the
            // warnings below.
            EnsurePendingTasksTable();
            var clickedBtn = sender as Button;
            if (dataGridView1.SelectedRows.Count == 0)
            {
                MessageBox.Show("Lütfen listeden göndermek istediğiniz bir ürünü seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the first selected row is used; with several rows selected, the others are
            // ignored.
            string urunKodu = dataGridView1.SelectedRows[0].Cells["urun_kodu"].Value?.ToString();
            string tedarikci = dataGridView1.SelectedRows[0].Cells["tedarikci"].Value?.ToString();

            if (string.IsNullOrWhiteSpace(urunKodu) || string.IsNullOrWhiteSpace(tedarikci))
            {
                MessageBox.Show("Seçili ürünün kodu veya tedarikçisi okunamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var secilenMagazalar = new List<N11StoreInfo>();
            // Checked items are matched to _storeCache by their display text; a checked item with
            // no cache entry is silently dropped, so the empty-list warning below also covers the
            // case where none of them matched.
            foreach (var item in checkedListBoxMagazalar.CheckedItems)
            {
                var display = item.ToString();
                var mag = _storeCache.FirstOrDefault(s => s.MagazaDisplay == display);
                if (mag != null) secilenMagazalar.Add(mag);
            }

            if (secilenMagazalar.Count == 0)
            {
                MessageBox.Show("Lütfen gönderim yapılacak en az bir mağaza seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both the multi-store button and the clicked button are disabled for the whole run,
            // so neither can start a second send until the finally block.
            btnSeciliMagazalaraGonder.Enabled = false;
            if (clickedBtn != null) clickedBtn.Enabled = false;
            AppendLog($"[TEKİL GÖNDERİM] '{urunKodu}' kodlu ürün N11'e fırlatılmak üzere hazırlanıyor...");

            try
            {
                // The database and network work runs off the UI thread. A return inside this
                // lambda ends only the lambda, so the completion text and message below still
                // appear when the product is not found.
                await Task.Run(async () =>
                {
                    ProductRecord product = await GetProductRecordByCodeAsync(tedarikci, urunKodu);
                    if (product == null)
                    {
                        AppendLog($"[HATA] '{urunKodu}' veritabanında bulunamadı!");
                        return;
                    }

                    // The same delay value and the 600000 argument are passed both to each store
                    // send and to the pending-task pass after the loop.
                    const int ozelSayac = 1;
                    const int qItemDelayMs = 1000;

                    foreach (var store in secilenMagazalar)
                    {
                        // The pause gate is awaited before the stop flag is read, so a stop
                        // pressed while paused takes effect once the gate opens. A stop ends the
                        // store loop and also skips the pending-task pass at the end.
                        await DuraklatmaKapisiAsync();
                        if (_stopRequested) break;

                        // A supplier that this store doesn't work with skips only this store; the
                        // other selected stores are still tried.
                        if (!await TedarikciMagazayaEkliMiAsync(store, tedarikci))
                        {
                            AppendLog($"[TEDARİKÇİ EKLİ DEĞİL] {store.MagazaAdi}: '{tedarikci}' bu mağazanın çalışılacak tedarikçileri arasında yok; '{urunKodu}' gönderilmedi.");
                            continue;
                        }

                        var skus = await BuildMatchedN11SkuListAsync(store, product);
                        if (skus == null || skus.Count == 0)
                        {
                            AppendLog($"[UYARI] {store.MagazaAdi} için '{urunKodu}' gönderilebilir bir paket oluşturamadı.");
                            continue;
                        }

                        // The first SKU's main ID and stock code serve as the lookup key for the
                        // local listing state; a null becomes an empty string.
                        string pLi = skus[0].ProductMainId ?? "";
                        string gLi = skus[0].StockCode ?? "";

                        var (isInLocalDb, bState, n11Kimlik) = await CheckProductInLocalDbAsync(store.MagazaId, pLi, gLi);
                        // Only a local record whose state is CatalogRejected (any letter case) is
                        // deleted on N11 before resending; any other state, or no record, goes
                        // straight to the send.
                        if (isInLocalDb && !string.IsNullOrWhiteSpace(bState) && bState.Equals("CatalogRejected", StringComparison.OrdinalIgnoreCase))
                        {
                            AppendLog($"[FİLTRE] '{urunKodu}' N11'de reddedilmiş! Silinip baştan yüklenecek.");
                            await DeleteN11ProductSilentlyAsync(store.AppKey, store.AppSecret, n11Kimlik);
                        }

                        AppendLog($"[TEKİL VUR-GEÇ] {store.MagazaAdi} için '{urunKodu}' fırlatılıyor...");
                        await GonderimiYapAsync(skus, store, ozelSayac, 600000, qItemDelayMs);
                    }

                    // Runs once, after all stores, and only for this supplier's pending tasks.
                    if (!_stopRequested)
                        await ProcessPendingN11TasksAsync(600000, qItemDelayMs, tedarikci);
                });

                SetCurrentProductTextSafe("Tekil İşlem Tamamlandı.");
                MessageBox.Show($"'{urunKodu}' kodlu ürünün gönderim işlemi tamamlandı.", "Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSeciliMagazalaraGonder.Enabled = true;
                if (clickedBtn != null) clickedBtn.Enabled = true;
            }
        }

        #endregion

        /// <summary>
        /// Blank supplier or code, or a category ID of 0 or below, writes nothing. The three-column
        /// primary key plus INSERT OR IGNORE means blacklisting the same category twice is a no-op,
        /// and the row keeps its first timestamp.
        /// </summary>
        private async Task AddYasakliKategoriAsync(string tedarikci, string urunKodu, long categoryId)
        {
            if (string.IsNullOrWhiteSpace(urunKodu) || string.IsNullOrWhiteSpace(tedarikci) || categoryId <= 0) return;
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();

                using (var createCmd = new SQLiteCommand(
                    "CREATE TABLE IF NOT EXISTS urun_yasakli_kategoriler_v2 (tedarikci TEXT NOT NULL, urun_kodu TEXT NOT NULL, kategori_id INTEGER NOT NULL, kayit_tarihi TEXT DEFAULT (datetime('now','localtime')), PRIMARY KEY (tedarikci, urun_kodu, kategori_id));",
                    conn)) { await createCmd.ExecuteNonQueryAsync(); }

                using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO urun_yasakli_kategoriler_v2 (tedarikci, urun_kodu, kategori_id) VALUES (@t, @u, @c)", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    cmd.Parameters.AddWithValue("@c", categoryId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // N11'in red metninden kendi onerdigi kategoriyi cikarir.
        private static void N11RedKategoriOnerisiCikar(string? rejectInfo, out long kategoriId, out string kategoriAdi)
        {
            // Both outputs are reset first, so every early return leaves ID 0 and an empty name,
            // which callers read as no suggestion.
            kategoriId = 0;
            kategoriAdi = string.Empty;

            if (string.IsNullOrWhiteSpace(rejectInfo)) return;
            var eslesme = _n11KategoriOnerisiKalibi.Match(rejectInfo);
            if (!eslesme.Success) return;

            // Group 1 must parse as a positive long. Otherwise the name in group 2 is dropped too,
            // even when the pattern matched.
            if (!long.TryParse(eslesme.Groups[1].Value, out var olasiId) || olasiId <= 0) return;

            kategoriId = olasiId;
            kategoriAdi = (eslesme.Groups[2].Value ?? string.Empty).Trim();
        }

        // N11'in bir sonraki gonderimde kullanilmak uzere isaretledigi kategoriyi veritabanina yazar.
        private async Task SetN11KategoriOnerisiAsync(string tedarikci, string urunKodu, long kategoriId, string kategoriAdi)
        {
            // Input is validated the same way as for the blacklist: blank keys or a non-positive
            // ID write nothing.
            if (string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(urunKodu) || kategoriId <= 0) return;
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var createCmd = new SQLiteCommand(
                    "CREATE TABLE IF NOT EXISTS n11_kategori_onerisi (tedarikci TEXT NOT NULL, urun_kodu TEXT NOT NULL, kategori_id INTEGER NOT NULL, kategori_adi TEXT, kayit_tarihi TEXT, PRIMARY KEY (tedarikci, urun_kodu));",
                    conn)) { await createCmd.ExecuteNonQueryAsync(); }

                // One suggestion is kept per supplier and product code; a newer rejection
                // overwrites the ID, name and timestamp of the older one.
                using (var cmd = new SQLiteCommand(@"
INSERT INTO n11_kategori_onerisi (tedarikci, urun_kodu, kategori_id, kategori_adi, kayit_tarihi)
VALUES (@t, @u, @c, @a, datetime('now','localtime'))
ON CONFLICT(tedarikci, urun_kodu) DO UPDATE SET
    kategori_id = excluded.kategori_id,
    kategori_adi = excluded.kategori_adi,
    kayit_tarihi = excluded.kayit_tarihi;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    cmd.Parameters.AddWithValue("@c", kategoriId);
                    cmd.Parameters.AddWithValue("@a", kategoriAdi ?? string.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // N11'in bu urun icin daha once isaretledigi bir sonraki kategoriyi dondurur (varsa; yoksa 0).
        private async Task<long> GetN11KategoriOnerisiAsync(string tedarikci, string urunKodu)
        {
            if (string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(urunKodu)) return 0;
            // Any exception, including a missing table before the first suggestion was saved,
            // yields 0. So 0 means either no suggestion or a failed read.
            try
            {
                using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand(@"SELECT kategori_id FROM n11_kategori_onerisi WHERE tedarikci = @t AND urun_kodu = @u", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", urunKodu);
                        var result = await cmd.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value) return Convert.ToInt64(result);
                    }
                }
            }
            catch { }

            return 0L;
        }

        // Urunun en son versiyondaki N11 eslestirme kategorisini dondurur; hic yoksa 0 doner.
        private async Task<long> GetMevcutEslesmisKategoriIdAsync(string tedarikci, string urunKodu)
        {
            if (string.IsNullOrWhiteSpace(tedarikci) || string.IsNullOrWhiteSpace(urunKodu)) return 0L;
            try
            {
                using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
                {
                    await conn.OpenAsync();
                    // The highest versiyon row wins. The value is converted to text, trimmed and
                    // parsed, so an ID stored as text such as ' 1234 ' still yields 1234; anything
                    // unparsable yields 0.
                    using (var cmd = new SQLiteCommand(@"
SELECT pazaryeri_kategori_id
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11' AND tedarikci = @t AND urun_kodu = @u
ORDER BY versiyon DESC LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", urunKodu);
                        var result = await cmd.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value &&
                            long.TryParse(Convert.ToString(result).Trim(), out var id)) return id;
                    }
                }
            }
            catch { }

            return 0L;
        }

        // Red metninden N11'in onerdigi kategoriyi bulur; mevcut eslesmis kategori farkliysa kara listeye alinir,
        // N11'in onerisi sonraki tur icin saklanir. Bir degisiklik yazildiysa true doner.
        private async Task<bool> ApplyRejectionTreatmentAsync(string tedarikci, string urunKodu, string rejectInfo)
        {
            // Worked cases: current 100, suggestion 200 blacklists 100, stores 200 and returns
            // true. Current 200, suggestion 200 changes nothing and returns false. Current 100
            // with no suggestion (0) blacklists 100 only. Current 0 with suggestion 200 only
            // stores 200.
            bool degisiklikYazildi = false;
            N11RedKategoriOnerisiCikar(rejectInfo, out long oneriId, out string oneriAdi);

            long mevcutId = await GetMevcutEslesmisKategoriIdAsync(tedarikci, urunKodu);
            if (mevcutId > 0 && mevcutId != oneriId)
            {
                await AddYasakliKategoriAsync(tedarikci, urunKodu, mevcutId);
                AppendLog($"[KARA LİSTE] {urunKodu} için {mevcutId} ID'li kategori bir daha denenmeyecek.");
                degisiklikYazildi = true;
            }

            if (oneriId > 0 && oneriId != mevcutId)
            {
                await SetN11KategoriOnerisiAsync(tedarikci, urunKodu, oneriId, oneriAdi);
                AppendLog($"[N11 ÖNERİSİ] {urunKodu} -> {oneriId} ({oneriAdi}) kategorisi N11'in kendi cevabı, sonraki turda doğrudan kullanılacak.");
                degisiklikYazildi = true;
            }

            return degisiklikYazildi;
        }

        // Barkod 8, 12, 13 veya 14 haneli, yalnizca rakam, stok kodundan farkli ve tek bir rakamin tekrari degilse gecerli sayilir.
        private static bool GecerliGtinMi(string barkod, string stokKodu)
        {
            // Only the shape is checked: '12345678' passes; '1234567' (length 7), '12345ABC' and
            // '00000000' fail, and so does a barcode equal to the trimmed stock code. No check
            // digit is computed.
            if (string.IsNullOrWhiteSpace(barkod)) return false;

            string temiz = barkod.Trim();
            if (temiz.Length != 8 && temiz.Length != 12 && temiz.Length != 13 && temiz.Length != 14) return false;

            foreach (char ch in temiz)
            {
                if (ch < '0' || ch > '9') return false;
            }

            // The stock code is compared after trimming; case-insensitivity changes nothing once
            // the barcode is known to be all digits.
            if (!string.IsNullOrWhiteSpace(stokKodu) && string.Equals(temiz, stokKodu.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

            // The loop starts at index 1 and compares each character with the first; one differing
            // digit is enough to make the barcode valid.
            bool hepsiAyni = true;
            for (int i = 1; i < temiz.Length; i++)
            {
                if (temiz[i] != temiz[0])
                {
                    hepsiAyni = false;
                    break;
                }
            }

            return !hepsiAyni;
        }

        /// <summary>
        /// Sets mudahale_edildi to 2 on every rejection row for this supplier and code. The table
        /// is not created here and there is no catch, so a missing table or a database error
        /// reaches the caller.
        /// </summary>
        private async Task MarkAsUntreatableAsync(string tedarikci, string urunKodu)
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(
                    "UPDATE n11_katalog_redleri SET mudahale_edildi = 2 WHERE tedarikci = @t AND urun_kodu = @u", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        private async Task<List<long>> GetYasakliKategorilerAsync(string tedarikci, string urunKodu)
        {
            var listesi = new List<long>();
            // Blank inputs return an empty list without opening the database.
            if (string.IsNullOrWhiteSpace(urunKodu) || string.IsNullOrWhiteSpace(tedarikci)) return listesi;
            // Any error, such as the table not existing before the first blacklist entry, is
            // swallowed and returns whatever was read so far, usually an empty list.
            try
            {
                using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
                {
                    await conn.OpenAsync();
                    // Only rows stored under exactly this code match. For example, 'AB1' does
                    // not return rows stored under 'XAB12'.
                    using (var cmd = new SQLiteCommand(
                        "SELECT kategori_id FROM urun_yasakli_kategoriler_v2 WHERE tedarikci = @t AND urun_kodu = @u",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tedarikci);
                        cmd.Parameters.AddWithValue("@u", urunKodu);
                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                long id = Convert.ToInt64(rdr["kategori_id"]);
                                // Any duplicate category is skipped here.
                                if (!listesi.Contains(id)) listesi.Add(id);
                            }
                        }
                    }
                }
            }
            catch { }

            return listesi;
        }

        private async Task DeleteProductMatchAsync(string tedarikci, string urunKodu)
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                // Unlike the blacklist lookup, this matches by substring: for 'AB1' it also
                // deletes N11 mappings stored under 'XAB12'. A % or _ inside the code acts as a
                // LIKE wildcard, and SQLite's LIKE ignores ASCII letter case by default.
                using (var cmd = new SQLiteCommand(
                    "DELETE FROM urun_bazli_kategori_eslestirme WHERE tedarikci = @t AND (urun_kodu = @u OR urun_kodu LIKE '%' || @u || '%') AND platform = 'N11'",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Files one store's rejection against a mapping version, so the same product can be
        /// rejected separately by each store and for each version.
        /// </summary>
        private async Task RecordStoreRejectionAsync(string magazaId, string tedarikci, string urunKodu, string rejectInfo)
        {
            using (var conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;"))
            {
                await conn.OpenAsync();
                // Starts at 1, so a product with no N11 mapping rows is recorded against version
                // 1.
                long currentVersion = 1L;

                // Picks the highest version this store has not yet rejected. For example, with
                // versions 1, 2 and 3, where the store already rejected 3, the rejection is filed
                // under 2.
                using (var cmd = new SQLiteCommand(@"
SELECT e.versiyon
FROM urun_bazli_kategori_eslestirme e
WHERE e.platform = 'N11'
  AND e.tedarikci = @t
  AND e.urun_kodu = @u
  AND NOT EXISTS (
      SELECT 1
      FROM n11_magaza_red_gecmisi r
      WHERE r.magaza_id = @m
        AND r.tedarikci = e.tedarikci
        AND r.urun_kodu = e.urun_kodu
        AND r.versiyon = e.versiyon
  )
ORDER BY e.versiyon DESC
LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    var result = await cmd.ExecuteScalarAsync();
                    if (result != DBNull.Value && result != null)
                    {
                        currentVersion = Convert.ToInt64(result);
                    }
                    else
                    {
                        // Reached when no mapping exists or the store already rejected every
                        // version. IFNULL makes the result the highest version, or 1 when there
                        // are no rows, so the null checks only guard unexpected results.
                        using (var maxCmd = new SQLiteCommand(@"
SELECT IFNULL(MAX(versiyon), 1)
FROM urun_bazli_kategori_eslestirme
WHERE platform = 'N11' AND tedarikci = @t AND urun_kodu = @u;", conn))
                        {
                            maxCmd.Parameters.AddWithValue("@t", tedarikci);
                            maxCmd.Parameters.AddWithValue("@u", urunKodu);
                            var maxRes = await maxCmd.ExecuteScalarAsync();
                            if (maxRes != null && maxRes != DBNull.Value)
                            {
                                currentVersion = Convert.ToInt64(maxRes);
                            }
                        }
                    }
                }

                // INSERT OR IGNORE skips the row only when it clashes with a uniqueness constraint
                // on n11_magaza_red_gecmisi, so filing the same store and version twice is
                // harmless only when such a constraint covers those columns.
                using (var cmd = new SQLiteCommand(@"INSERT OR IGNORE INTO n11_magaza_red_gecmisi (magaza_id, tedarikci, urun_kodu, versiyon, reject_info) VALUES (@m, @t, @u, @v, @r)", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magazaId);
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    cmd.Parameters.AddWithValue("@u", urunKodu);
                    cmd.Parameters.AddWithValue("@v", currentVersion);
                    // A null reject text is stored as an empty string and not as NULL.
                    cmd.Parameters.AddWithValue("@r", rejectInfo ?? "");
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
