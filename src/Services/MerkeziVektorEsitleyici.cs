/*
 * Keeps one platform's category vectors in a local SQLite table in step with a central store.
 * EsitleAsync reads the central status, opens the local database and ensures its tables exist.
 * When the central set is fresh and built with the matching model, it downloads that set only if
 * the locally recorded version or row count differs, then generates vectors just for categories
 * still missing locally. Otherwise it generates vectors for the whole category tree while holding
 * a central lock. UretimDongusuAsync does the generation in groups of 32 and pushes results to the
 * central store and the local table together. A small status table keeps one row per platform with
 * version, row count, model and dimension, and on failure both lock-holding paths release the lock
 * before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Bir platformun kategori agacindaki vektorleri merkez ile yerel SQLite arasinda esitler.
    /// Yerelde eksik olan kategoriler icin uretim, merkez kilidi alinarak yapilir.
    /// </summary>
    public sealed class MerkeziVektorEsitleyici
    {
        /// <summary>
        /// Result of EsitleAsync: counts of downloaded, generated and deleted rows, the local row
        /// count with a non-empty vector after the run, whether the local table changed, and a
        /// readable explanation that is also logged.
        /// </summary>
        public sealed class Sonuc
        {
            public bool Degisti;
            public int Indirilen;
            public int Uretilen;
            public int Silinen;
            public int YerelToplam;
            public string Aciklama = string.Empty;
        }

        private readonly string _platform;
        private readonly string _dbYolu;
        /// <summary>
        /// Name of the vector table; wherever it is put into SQL text it goes through SqlAdi,
        /// because identifiers cannot be passed as parameters.
        /// </summary>
        private readonly string _tablo;
        private readonly Action<string> _log;

        public MerkeziVektorEsitleyici(string platform, string sqliteYolu, string tabloAdi, Action<string> log)
        {
            _platform = platform;
            _dbYolu = sqliteYolu;
            _tablo = tabloAdi;
            // A null logger becomes a no-op so that every _log call below can run without a null
            // check.
            _log = log ?? (a => { });
        }

        private string BaglantiMetni
        {
            // WAL journaling and a 15000 ms busy timeout make a writer wait for a locked database
            // instead of failing at once.
            get { return "Data Source=" + _dbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=15000;"; }
        }

        private static string SqlAdi(string ad)
        {
            // Quotes an identifier for SQL by wrapping it in double quotes and doubling any inner
            // quote, so a"b becomes "a""b"; null is treated as an empty name.
            return "\"" + (ad ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private string TabloSql
        {
            get { return SqlAdi(_tablo); }
        }

        /// <summary>
        /// Creates the per-platform status table, moves an incompatible vector table aside, and
        /// then creates the vector table; the rename must come before the second CREATE TABLE IF
        /// NOT EXISTS, or that statement would keep the old table.
        /// </summary>
        private void TabloyuKur(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS qwen_vektor_durum ("
                + " platform TEXT PRIMARY KEY,"
                + " surum INTEGER NOT NULL DEFAULT 0,"
                + " kayit_sayisi INTEGER NOT NULL DEFAULT 0,"
                + " model TEXT NOT NULL DEFAULT '',"
                + " boyut INTEGER NOT NULL DEFAULT 0,"
                + " guncelleme_utc TEXT NOT NULL DEFAULT '');", conn))
            { cmd.ExecuteNonQuery(); }

            // Eski (uyumsuz) semali bir tablo varsa yikilmiyor, kenara aliniyor
            // ve dogru semayla yeniden kuruluyor.
            if (TabloVarMi(conn) && !SemaUyumluMu(conn))
            {
                // The new name adds the local time down to the second, so the old data survives
                // next to the rebuilt table.
                string kenarAdi = _tablo + "_eski_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                _log("[VEKTOR TABLO GOCU] " + _tablo + " eski/uyumsuz semada; " + kenarAdi
                     + " adiyla kenara alindi, dogru semayla yeniden kuruluyor.");
                using (var gocuk = new SQLiteCommand("ALTER TABLE " + TabloSql + " RENAME TO " + SqlAdi(kenarAdi) + ";", conn))
                { gocuk.ExecuteNonQuery(); }
            }
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS " + TabloSql + " ("
                + " category_id TEXT PRIMARY KEY,"
                + " full_path TEXT,"
                + " vector_json TEXT,"
                + " updated_utc TEXT);", conn))
            { cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Looks the table up in sqlite_master by its raw name, passed as a parameter rather than
        /// quoted.
        /// </summary>
        private bool TabloVarMi(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t;", conn))
            {
                cmd.Parameters.AddWithValue("@t", _tablo);
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// The table counts as compatible when all four columns used here exist and no other column
        /// is NOT NULL without a default and outside the primary key; such a column would make the
        /// four-column INSERT OR REPLACE in YereleYaz fail. Extra nullable or defaulted columns are
        /// tolerated.
        /// </summary>
        private bool SemaUyumluMu(SQLiteConnection conn)
        {
            bool idVar = false, yolVar = false, vektorVar = false, updatedVar = false, fazlaMecburiAlan = false;
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + TabloSql + ");", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string name = Convert.ToString(rdr["name"], CultureInfo.InvariantCulture) ?? string.Empty;
                    bool mecburi = Convert.ToInt32(rdr["notnull"], CultureInfo.InvariantCulture) == 1;
                    bool varsayilanli = rdr["dflt_value"] != DBNull.Value;
                    bool pk = Convert.ToInt32(rdr["pk"], CultureInfo.InvariantCulture) > 0;
                    if (name.Equals("category_id", StringComparison.OrdinalIgnoreCase)) idVar = true;
                    else if (name.Equals("full_path", StringComparison.OrdinalIgnoreCase)) yolVar = true;
                    else if (name.Equals("vector_json", StringComparison.OrdinalIgnoreCase)) vektorVar = true;
                    else if (name.Equals("updated_utc", StringComparison.OrdinalIgnoreCase)) updatedVar = true;
                    else if (mecburi && !varsayilanli && !pk) fazlaMecburiAlan = true;
                }
            }
            return idVar && yolVar && vektorVar && updatedVar && !fazlaMecburiAlan;
        }

        /// <summary>
        /// Returns the recorded central version for this platform, or -1 when there is no row, the
        /// version is null, or the stored model name or dimension differs from the expected pair,
        /// so rows written for another model count as no local copy.
        /// </summary>
        private long YerelSurum(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT surum, model, boyut FROM qwen_vektor_durum WHERE platform=@p LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@p", _platform);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read()) return -1;
                    string model = Convert.ToString(rdr["model"], CultureInfo.InvariantCulture);
                    int boyut = rdr["boyut"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["boyut"], CultureInfo.InvariantCulture);
                    if (boyut != 2560 ||
                        !string.Equals(model, "qwen3-embedding:4b", StringComparison.OrdinalIgnoreCase))
                        return -1;
                    return rdr["surum"] == DBNull.Value ? -1 : Convert.ToInt64(rdr["surum"], CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// INSERT OR REPLACE on the platform primary key keeps a single status row per platform. It
        /// always stores the same model name and dimension that YerelSurum checks, so the version
        /// written here is accepted on the next run.
        /// </summary>
        private void YerelSurumYaz(SQLiteConnection conn, long surum, int sayi)
        {
            using (var cmd = new SQLiteCommand(
                "INSERT OR REPLACE INTO qwen_vektor_durum (platform, surum, kayit_sayisi, model, boyut, guncelleme_utc)"
                + " VALUES (@p,@s,@n,@m,@b,@t);", conn))
            {
                cmd.Parameters.AddWithValue("@p", _platform);
                cmd.Parameters.AddWithValue("@s", surum);
                cmd.Parameters.AddWithValue("@n", sayi);
                cmd.Parameters.AddWithValue("@m", "qwen3-embedding:4b");
                cmd.Parameters.AddWithValue("@b", 2560);
                cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts only rows whose vector_json is not null and not empty after trimming spaces; this
        /// is the figure compared with the central record count.
        /// </summary>
        private int YerelSayi(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM " + TabloSql + " WHERE IFNULL(TRIM(vector_json),'') <> '';", conn))
            { return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Writes all entries in one transaction with one reused command, skipping null entries and
        /// empty vectors, so the return value can be lower than the list length. Existing category
        /// ids are overwritten, and every row gets the same UTC timestamp.
        /// </summary>
        private int YereleYaz(SQLiteConnection conn, List<MerkeziVektorDeposu.MerkeziVektor> kayitlar)
        {
            int sayi = 0;
            using (var tx = conn.BeginTransaction())
            using (var cmd = new SQLiteCommand(
                "INSERT OR REPLACE INTO " + TabloSql + " (category_id, full_path, vector_json, updated_utc)"
                + " VALUES (@id,@yol,@v,@t);", conn, tx))
            {
                cmd.Parameters.Add(new SQLiteParameter("@id"));
                cmd.Parameters.Add(new SQLiteParameter("@yol"));
                cmd.Parameters.Add(new SQLiteParameter("@v"));
                cmd.Parameters.Add(new SQLiteParameter("@t"));
                string su = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                foreach (var k in kayitlar)
                {
                    if (k == null || k.Vektor == null || k.Vektor.Length == 0) continue;
                    cmd.Parameters["@id"].Value = k.KategoriId;
                    cmd.Parameters["@yol"].Value = k.KategoriYolu ?? string.Empty;
                    cmd.Parameters["@v"].Value = QwenVektorServisi.VektorKodla(k.Vektor);
                    cmd.Parameters["@t"].Value = su;
                    cmd.ExecuteNonQuery();
                    sayi++;
                }
                tx.Commit();
            }
            return sayi;
        }

        /// <summary>Merkezde artik olmayan eski kategorileri yereldan da siler (karma durumu onler).</summary>
        private int FazlalariSil(SQLiteConnection conn, HashSet<string> gecerliIdler)
        {
            // Ids are collected before any delete so the reader is closed before the table
            // changes; rows with a blank id are never deleted. Callers pass a case-insensitive
            // set, so a case-only difference does not cause a delete.
            var silinecek = new List<string>();
            using (var cmd = new SQLiteCommand("SELECT category_id FROM " + TabloSql + ";", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string id = Convert.ToString(rdr["category_id"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(id) && !gecerliIdler.Contains(id))
                        silinecek.Add(id);
                }
            }
            // Returns early so an empty transaction is not opened.
            if (silinecek.Count == 0) return 0;
            using (var tx = conn.BeginTransaction())
            using (var cmd = new SQLiteCommand("DELETE FROM " + TabloSql + " WHERE category_id=@id;", conn, tx))
            {
                cmd.Parameters.Add(new SQLiteParameter("@id"));
                foreach (var id in silinecek)
                {
                    cmd.Parameters["@id"].Value = id;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            return silinecek.Count;
        }

        /// <summary>
        /// Elindeki guncel kategori agacini (id -> yol) merkezle esitler.
        /// Merkezde taze bir kume yoksa tum kategorileri uretir; bu durumda azami
        /// <paramref name="azamiUretim"/> kadar kategori uretilir.
        /// </summary>
        public async Task<Sonuc> EsitleAsync(Func<CancellationToken, Task<Dictionary<string, string>>> kategorileriGetir,
                                             CancellationToken ct, int azamiUretim = int.MaxValue)
        {
            var sonuc = new Sonuc();
            var merkez = new MerkeziVektorDeposu(_platform);
            // The central status is read before the local connection opens; its Taze, ModelUyuyor,
            // Surum and KayitSayisi values drive every branch below.
            MerkeziVektorDeposu.VektorDurumu durum = await merkez.DurumAsync(ct);

            // Disposed in the finally block, so the connection is closed on every return and
            // exception path.
            SQLiteConnection conn = new SQLiteConnection(BaglantiMetni);
            try
            {
                await conn.OpenAsync(ct);
                TabloyuKur(conn);
                long yerelSurum = YerelSurum(conn);
                int yerelSayi = YerelSayi(conn);
                sonuc.YerelToplam = yerelSayi;

                // --- 1) Merkezde tam bir kume varsa ve surum farkliysa: indir ---
                if (durum.Taze && durum.ModelUyuyor)
                {
                    // Both version and row count must match. For example, central version 7 with
                    // 5000 records against local version 7 with 4990 vector rows still triggers a
                    // full download.
                    if (yerelSurum == durum.Surum && yerelSayi == durum.KayitSayisi)
                    {
                        sonuc.Aciklama = "Yerel kopya guncel (surum " + durum.Surum + ", " + durum.KayitSayisi + " kategori).";
                        _log("[VEKTOR] " + _platform + " | " + sonuc.Aciklama);
                    }
                    else
                    {
                        _log("[VEKTOR] " + _platform + " | merkezden indiriliyor (" + durum.KayitSayisi + " kategori)...");
                        // The progress callback logs only when the received count is a multiple of
                        // 1000.
                        var liste = await merkez.TumunuCekAsync((alinan, toplam) =>
                        {
                            if (alinan % 1000 == 0)
                                _log("[VEKTOR] " + _platform + " | " + alinan + "/" + toplam);
                        }, ct);
                        sonuc.Indirilen = YereleYaz(conn, liste);
                        // Ids come from the whole downloaded list, including entries YereleYaz
                        // skipped, so matching local rows are kept; every other local row is
                        // removed by FazlalariSil.
                        var idler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var k in liste) idler.Add(k.KategoriId);
                        sonuc.Silinen = FazlalariSil(conn, idler);
                        // The version is recorded with the count taken after the deletes, so the
                        // next run's equality check sees the real local state.
                        YerelSurumYaz(conn, durum.Surum, YerelSayi(conn));
                        sonuc.YerelToplam = YerelSayi(conn);
                        sonuc.Degisti = true;
                        sonuc.Aciklama = "Merkezden " + sonuc.Indirilen + " kategori indirildi"
                                         + (sonuc.Silinen > 0 ? ", " + sonuc.Silinen + " eski kayit silindi" : "") + ".";
                        _log("[VEKTOR] " + _platform + " | " + sonuc.Aciklama);
                    }

                    // --- 2) Yerelde eksik olan (yeni eklenen) kategoriler icin uretim ---
                    Dictionary<string, string> guncelKategoriler = null;
                    // A failure to fetch the current tree is swallowed here, and the download
                    // result is returned as it is; the full-generation path further down lets the
                    // same failure propagate.
                    try { guncelKategoriler = await kategorileriGetir(ct); } catch { }
                    if (guncelKategoriler == null || guncelKategoriler.Count == 0) return sonuc;

                    // Missing means present in the current tree but without a non-empty local
                    // vector, compared case-insensitively.
                    var eksikIdler = EksikIdler(conn, guncelKategoriler);
                    if (eksikIdler.Count == 0) return sonuc; // her sey tam

                    _log("[VEKTOR] " + _platform + " | kategori agaci vektor kumesinden yeni: "
                         + eksikIdler.Count + " yeni kategori icin uretim gerekiyor.");

                    // Without the lock nothing is generated; the note is appended to the existing
                    // explanation, which may already describe a download.
                    var kilitliMi = await merkez.KilitAlAsync(ct);
                    if (!kilitliMi)
                    {
                        sonuc.Aciklama += " (" + eksikIdler.Count + " yeni kategorinin vektoru baska kullanicida uretiliyor; bir sure sonra tekrar deneyin.)";
                        _log("[VEKTOR] " + _platform + " | yeni kategori uretimi baska kullanicida.");
                        return sonuc;
                    }

                    try
                    {
                        int uretilen = await UretimDongusuAsync(conn, merkez, guncelKategoriler, eksikIdler, ct);
                        // Completion is reported with false here and with true after a full run.
                        // The status is then read again so the local status row records the
                        // version the central store now reports.
                        await merkez.BitirAsync(false, ct);
                        var yeniDurum = await merkez.DurumAsync(ct);
                        YerelSurumYaz(conn, yeniDurum.Surum, YerelSayi(conn));
                        sonuc.Uretilen = uretilen;
                        sonuc.YerelToplam = YerelSayi(conn);
                        sonuc.Degisti = true;
                        sonuc.Aciklama = "Kategori agaci yenilenmis: " + uretilen + " yeni kategori uretilip merkeze eklendi.";
                        _log("[VEKTOR] " + _platform + " | " + sonuc.Aciklama);
                        return sonuc;
                    }
                    catch
                    {
                        // The release uses CancellationToken.None so it is still attempted after
                        // ct is cancelled; its own errors are swallowed so that throw rethrows the
                        // original exception.
                        try { await merkez.KilitBirakAsync(CancellationToken.None); } catch { }
                        throw;
                    }
                }

                // --- 3) Merkezde taze kume yok: tum kategoriler icin uretim ---
                Dictionary<string, string> kategoriler = await kategorileriGetir(ct);
                // Reached when the central set is not fresh or its model does not match. Here an
                // empty or null tree is an error, because there is nothing to generate.
                if (kategoriler == null || kategoriler.Count == 0)
                    throw new Exception(_platform + " icin kategori bulunamadi; once kategori listesini cekin.");

                // If another process holds the lock and central records for the matching model
                // exist, they are downloaded even though not fresh. No stale rows are deleted in
                // this case, and Degisti is set only when something was written.
                if (!await merkez.KilitAlAsync(ct))
                {
                    if (durum.ModelUyuyor && durum.KayitSayisi > 0)
                    {
                        _log("[VEKTOR] " + _platform + " | uretim baska kullanicida, mevcut kume indiriliyor.");
                        var mevcutListe = await merkez.TumunuCekAsync(null, ct);
                        sonuc.Indirilen = YereleYaz(conn, mevcutListe);
                        YerelSurumYaz(conn, durum.Surum, YerelSayi(conn));
                        sonuc.YerelToplam = YerelSayi(conn);
                        sonuc.Degisti = sonuc.Indirilen > 0;
                        sonuc.Aciklama = "Uretim baska kullanicida; mevcut " + sonuc.Indirilen + " kategori indirildi.";
                    }
                    else
                    {
                        sonuc.Aciklama = "Vektor uretimi su anda baska bir kullanicida. Bir sure sonra tekrar deneyin.";
                    }
                    _log("[VEKTOR] " + _platform + " | " + sonuc.Aciklama);
                    return sonuc;
                }

                _log("[VEKTOR] " + _platform + " | uretim kilidi alindi, " + kategoriler.Count + " kategori uretilecek.");

                try
                {
                    // Generation order follows the dictionary's key enumeration order.
                    var uretilecekler = new List<string>(kategoriler.Keys);
                    // A full run needs azamiUretim to cover every key; otherwise only the first
                    // Math.Max(1, azamiUretim) ids are used. For 2000 categories, 500 gives the
                    // first 500, while 0 or a negative value still gives 1.
                    bool tamKosu = azamiUretim >= uretilecekler.Count;
                    if (!tamKosu)
                    {
                        uretilecekler = uretilecekler.GetRange(0, Math.Max(1, azamiUretim));
                        _log("[VEKTOR] " + _platform + " | SINIRLI KOSU: " + uretilecekler.Count
                             + " kategori (tamamlanmis uretim sayilmaz)");
                    }

                    // Only a full run reports completion, removes local rows missing from the
                    // current tree, and records the new version; a limited run just releases the
                    // lock.
                    int uretilen = await UretimDongusuAsync(conn, merkez, kategoriler, uretilecekler, ct);
                    if (tamKosu)
                    {
                        await merkez.BitirAsync(true, ct);
                        // The current tree, not the central set, decides which local rows count as
                        // stale after a full run.
                        var gecerliIdler = new HashSet<string>(kategoriler.Keys, StringComparer.OrdinalIgnoreCase);
                        sonuc.Silinen = FazlalariSil(conn, gecerliIdler);
                        var yeniDurum = await merkez.DurumAsync(ct);
                        YerelSurumYaz(conn, yeniDurum.Surum, YerelSayi(conn));
                    }
                    else
                    {
                        await merkez.KilitBirakAsync(ct);
                    }

                    sonuc.Uretilen = uretilen;
                    sonuc.YerelToplam = YerelSayi(conn);
                    sonuc.Degisti = true;
                    sonuc.Aciklama = uretilen + " kategori uretildi ve merkeze yuklendi"
                                     + (sonuc.Silinen > 0 ? ", " + sonuc.Silinen + " eski kayit silindi" : "") + ".";
                    _log("[VEKTOR] " + _platform + " | " + sonuc.Aciklama);
                    return sonuc;
                }
                catch
                {
                    try { await merkez.KilitBirakAsync(CancellationToken.None); } catch { }
                    throw;
                }
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Generates vectors for the given ids in groups of 32, checking for cancellation before
        /// each group. Paths missing from the dictionary are sent as empty strings. Results go
        /// first to the central store and then to the local table, so a failed central write leaves
        /// that batch out of the local table too.
        /// </summary>
        private async Task<int> UretimDongusuAsync(SQLiteConnection conn,
                                                   MerkeziVektorDeposu merkez,
                                                   Dictionary<string, string> kategoriler,
                                                   List<string> idler,
                                                   CancellationToken ct)
        {
            var bekleyen = new List<MerkeziVektorDeposu.MerkeziVektor>();
            int uretilen = 0;
            for (int i = 0; i < idler.Count; i += 32)
            {
                ct.ThrowIfCancellationRequested();
                var grupId = new List<string>();
                var grupYol = new List<string>();
                for (int j = i; j < idler.Count && j < i + 32; j++)
                {
                    grupId.Add(idler[j]);
                    string yol;
                    kategoriler.TryGetValue(idler[j], out yol);
                    grupYol.Add(yol ?? string.Empty);
                }

                // Result k is read as the vector for path k of the group; null or empty results
                // are dropped from the pending batch.
                var vektorler = await QwenVektorServisi.VektorleriAlAsync(grupYol, _platform, "KATEGORI_EMBEDDING", ct, null);
                for (int k = 0; k < grupId.Count; k++)
                {
                    if (vektorler[k] != null && vektorler[k].Length != 0)
                    {
                        bekleyen.Add(new MerkeziVektorDeposu.MerkeziVektor
                        {
                            KategoriId = grupId[k],
                            KategoriYolu = grupYol[k],
                            Vektor = vektorler[k]
                        });
                    }
                }
                // The count grows by the whole group, including dropped results, so the return
                // value counts attempted ids. For 70 ids the groups are 32, 32 and 6, and the
                // result is 70.
                uretilen += grupId.Count;

                // Pending entries are flushed once at least 100 have collected; with full groups
                // that happens after the fourth group, at 128 entries.
                if (bekleyen.Count >= 100)
                {
                    await merkez.YazAsync(bekleyen, ct);
                    YereleYaz(conn, bekleyen);
                    bekleyen.Clear();
                    _log("[VEKTOR] " + _platform + " | " + uretilen + "/" + idler.Count);
                }
            }

            // The final flush writes whatever is left below the threshold, so no generated vector
            // stays unsent.
            if (bekleyen.Count > 0)
            {
                await merkez.YazAsync(bekleyen, ct);
                YereleYaz(conn, bekleyen);
                bekleyen.Clear();
            }
            return uretilen;
        }

        /// <summary>
        /// Returns the keys of guncel, in their enumeration order, that have no non-empty local
        /// vector, compared case-insensitively; local rows outside guncel are ignored.
        /// </summary>
        private List<string> EksikIdler(SQLiteConnection conn, Dictionary<string, string> guncel)
        {
            var mevcut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SQLiteCommand(
                "SELECT category_id FROM " + TabloSql + " WHERE IFNULL(TRIM(vector_json),'') <> '';", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                    mevcut.Add(Convert.ToString(rdr["category_id"], CultureInfo.InvariantCulture));
            }
            var eksik = new List<string>();
            foreach (var id in guncel.Keys)
                if (!mevcut.Contains(id)) eksik.Add(id);
            return eksik;
        }
    }
}
