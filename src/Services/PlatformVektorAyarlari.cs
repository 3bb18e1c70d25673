/*
 * Maps a marketplace name to an Ayar holding the canonical platform name, the SQLite file and
 * table where that platform's category vectors live, and a delegate that loads its category paths
 * as an id-to-path dictionary. All database files are resolved next to the application executable
 * and opened with WAL journaling and a 15-second busy timeout. Most loaders build a node map
 * through a per-platform path service and keep only leaf categories with a non-blank path. Ptt Avm
 * walks parents itself, and Amazon reads names as ready paths. Nothing is cached: each delegate
 * call reopens its database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // Veritabanı dosyaları uygulamanın başlangıç klasöründe aranır.
    public static class PlatformVektorAyarlari
    {
        private static string Yol(string dosya) => Path.Combine(System.Windows.Forms.Application.StartupPath, dosya);
        /// <summary>
        /// BusyTimeout=15000 lets a connection wait up to 15 seconds for another connection's lock
        /// instead of failing at once. WAL lets readers proceed while a write is in progress.
        /// </summary>
        private static string Baglanti(string dosya) => $"Data Source={Yol(dosya)};Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// The nine canonical names that Getir returns in Ayar.Platform. Getir also accepts the
        /// spelling variants PttAvm, Idefix and Ciceksepeti.
        /// </summary>
        public static readonly string[] Platformlar = { "Trendyol", "Hepsiburada", "Ptt Avm", "Pazarama", "N11", "İdefix", "ÇiçekSepeti", "Amazon", "Trendruum" };

        /// <summary>
        /// The input is trimmed and matched in a fixed order, and most names ignore case. "İdefix"
        /// and "ÇiçekSepeti" must match exactly; otherwise only their ASCII spellings are accepted,
        /// ignoring case. Null or unmatched input throws, with the untrimmed input in the message.
        /// </summary>
        public static Ayar Getir(string platform)
        {
            var p = (platform ?? string.Empty).Trim();

            // Trendyol, Hepsiburada, Ptt Avm and Pazarama share opencartdb.sqlite for vectors,
            // each with its own table. Only Trendyol also reads its categories from that file; the
            // other three load categories from their own databases.
            if (string.Equals(p, "Trendyol", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Trendyol",
                    VektorDbYolu = Yol("opencartdb.sqlite"),
                    VektorTablosu = "trendyol_category_vectors",
                    KategorileriGetir = TrendyolKategorileri
                };

            if (string.Equals(p, "Hepsiburada", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Hepsiburada",
                    VektorDbYolu = Yol("opencartdb.sqlite"),
                    VektorTablosu = "hepsiburada_category_vectors",
                    KategorileriGetir = HepsiburadaKategorileri
                };

            if (string.Equals(p, "Ptt Avm", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "PttAvm", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Ptt Avm",
                    VektorDbYolu = Yol("opencartdb.sqlite"),
                    VektorTablosu = "pttavm_category_vectors",
                    KategorileriGetir = PttAvmKategorileri
                };

            if (string.Equals(p, "Pazarama", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Pazarama",
                    VektorDbYolu = Yol("opencartdb.sqlite"),
                    VektorTablosu = "pazarama_category_vectors",
                    KategorileriGetir = PazaramaKategorileri
                };

            // From N11 on, each platform keeps its vector table and its category source in the
            // same database file.
            if (string.Equals(p, "N11", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "N11",
                    VektorDbYolu = Yol("n11.sqlite"),
                    VektorTablosu = "n11_category_vectors",
                    KategorileriGetir = N11Kategorileri
                };

            if (string.Equals(p, "İdefix", StringComparison.Ordinal) || string.Equals(p, "Idefix", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "İdefix",
                    VektorDbYolu = Yol("idefix.sqlite"),
                    VektorTablosu = "idefix_category_vectors",
                    KategorileriGetir = IdefixKategorileri
                };

            if (string.Equals(p, "ÇiçekSepeti", StringComparison.Ordinal) || string.Equals(p, "Ciceksepeti", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "ÇiçekSepeti",
                    VektorDbYolu = Yol("ciceksepeti.sqlite"),
                    VektorTablosu = "ciceksepeti_category_vectors",
                    KategorileriGetir = CiceksepetiKategorileri
                };

            if (string.Equals(p, "Amazon", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Amazon",
                    VektorDbYolu = Yol("amazon.sqlite"),
                    VektorTablosu = "amazon_category_vectors",
                    KategorileriGetir = AmazonKategorileri
                };

            // A new TrendruumCategoryPathService is built on each call of the delegate, so every
            // load reads trendruum.sqlite afresh. That service also creates kategori_listesi if it
            // is missing.
            if (string.Equals(p, "Trendruum", StringComparison.OrdinalIgnoreCase))
                return new Ayar
                {
                    Platform = "Trendruum",
                    VektorDbYolu = Yol("trendruum.sqlite"),
                    VektorTablosu = "trendruum_category_vectors",
                    KategorileriGetir = ct => new TrendruumCategoryPathService(Baglanti("trendruum.sqlite")).YaprakYollariAsync(ct)
                };

            throw new Exception("Bilinmeyen platform: " + platform);
        }

        /// <summary>
        /// Keeps leaf nodes only, and leaves out a leaf whose built path is null or blank. Result
        /// keys compare ordinally, so id case matters for later lookups.
        /// </summary>
        private static async Task<Dictionary<string, string>> TrendyolKategorileri(CancellationToken ct)
        {
            var svc = new TrendyolCategoryPathService(Baglanti("opencartdb.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf) continue;
                var yol = TrendyolCategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        /// <summary>
        /// Works like the Trendyol loader but reads hepsiburada.sqlite and also drops inactive
        /// leaves.
        /// </summary>
        private static async Task<Dictionary<string, string>> HepsiburadaKategorileri(CancellationToken ct)
        {
            var svc = new HbCategoryPathService(Baglanti("hepsiburada.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf || !kv.Value.IsActive) continue;
                var yol = HbCategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        /// <summary>
        /// Reads pazarama.sqlite and keeps every leaf with a non-blank path; no activity filter is
        /// applied here.
        /// </summary>
        private static async Task<Dictionary<string, string>> PazaramaKategorileri(CancellationToken ct)
        {
            var svc = new PazaramaCategoryPathService(Baglanti("pazarama.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf) continue;
                var yol = PazaramaCategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        /// <summary>
        /// Reads n11.sqlite and, like Hepsiburada, requires both IsLeaf and IsActive.
        /// </summary>
        private static async Task<Dictionary<string, string>> N11Kategorileri(CancellationToken ct)
        {
            var svc = new N11CategoryPathService(Baglanti("n11.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf || !kv.Value.IsActive) continue;
                var yol = N11CategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        // Aktif yapraklar için parent_id zincirinden "a > b > yaprak" yolu üretir.
        private static async Task<Dictionary<string, string>> PttAvmKategorileri(CancellationToken ct)
        {
            // Loads every row's name and parent into maps first, because a leaf's ancestors may be
            // inactive or non-leaf rows that the second query filters out.
            var adlar = new Dictionary<int, string>();
            var ebeveynler = new Dictionary<int, int?>();
            var yapraklar = new List<int>();
            using (var conn = new SQLiteConnection(Baglanti("pttavm.sqlite")))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SQLiteCommand("SELECT category_id, name, parent_id FROM categories;", conn))
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync(ct))
                    while (await rdr.ReadAsync(ct))
                    {
                        int id = rdr.GetInt32(0);
                        adlar[id] = rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1);
                        ebeveynler[id] = rdr.IsDBNull(2) ? (int?)null : rdr.GetInt32(2);
                    }
                // Only active leaves become result keys; their ancestors need not be active.
                using (var cmd = new SQLiteCommand("SELECT category_id FROM categories WHERE is_leaf=1 AND is_active=1;", conn))
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync(ct))
                    while (await rdr.ReadAsync(ct)) yapraklar.Add(rdr.GetInt32(0));
            }
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var yaprak in yapraklar)
            {
                var yol = new List<string>();
                int? s = yaprak;
                int guard = 0;
                // Each step prepends the current name, so no reverse is needed. The walk stops at
                // a null parent, at an id missing from the names map (such as a parent of 0 with
                // no row), or after 50 steps. Example: leaf 12 "Kupa" with parent 5 "Mutfak",
                // whose parent is null, yields "Mutfak > Kupa".
                while (s.HasValue && guard++ < 50)
                {
                    if (!adlar.TryGetValue(s.Value, out var ad)) break;
                    if (!string.IsNullOrWhiteSpace(ad)) yol.Insert(0, ad);
                    if (!ebeveynler.TryGetValue(s.Value, out var mpId)) break;
                    s = mpId;
                }
                // The id is formatted with the invariant culture, so the key text does not depend
                // on the current culture.
                if (yol.Count > 0) sonuc[yaprak.ToString(System.Globalization.CultureInfo.InvariantCulture)] = string.Join(" > ", yol);
            }
            return sonuc;
        }

        private static async Task<Dictionary<string, string>> IdefixKategorileri(CancellationToken ct)
        {
            var svc = new IdefixCategoryPathService(Baglanti("idefix.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf) continue;
                var yol = IdefixCategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        // Amazon: aktif kategorilerin category_name alanı doğrudan yol olarak kullanılır.
        private static async Task<Dictionary<string, string>> AmazonKategorileri(CancellationToken ct)
        {
            // Reads kategori_listesi in amazon.sqlite directly, counting only rows with platform
            // 'Amazon' and aktif_pasif '1'; no is_leaf filter applies. Rows with a blank id or
            // name are skipped, and a repeated id keeps the last row read.
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var conn = new SQLiteConnection(Baglanti("amazon.sqlite")))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SQLiteCommand(@"
SELECT category_id, category_name
FROM kategori_listesi
WHERE platform='Amazon' AND aktif_pasif='1';", conn))
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync(ct))
                {
                    while (await rdr.ReadAsync(ct))
                    {
                        var cid = rdr["category_id"] == DBNull.Value ? null : rdr["category_id"].ToString();
                        var p = rdr["category_name"] == DBNull.Value ? "" : rdr["category_name"].ToString();
                        if (string.IsNullOrWhiteSpace(cid) || string.IsNullOrWhiteSpace(p)) continue;
                        sonuc[cid] = p;
                    }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Reads ciceksepeti.sqlite and keeps leaves only, with no activity check here.
        /// </summary>
        private static async Task<Dictionary<string, string>> CiceksepetiKategorileri(CancellationToken ct)
        {
            var svc = new CiceksepetiCategoryPathService(Baglanti("ciceksepeti.sqlite"));
            var nodes = await svc.LoadAllAsync(ct);
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in nodes)
            {
                if (!kv.Value.IsLeaf) continue;
                var yol = CiceksepetiCategoryPathService.BuildFullPath(kv.Key, nodes);
                if (!string.IsNullOrWhiteSpace(yol)) sonuc[kv.Key] = yol;
            }
            return sonuc;
        }

        /// <summary>
        /// Plain settings holder filled by Getir. KategorileriGetir runs its database load anew
        /// every time it is invoked.
        /// </summary>
        public sealed class Ayar
        {
            public string Platform;
            public string VektorDbYolu;
            public string VektorTablosu;
            public Func<CancellationToken, Task<Dictionary<string, string>>> KategorileriGetir;

            public Ayar()
            {
            }
        }
    }
}
