/*
 * Keeps a local SQLite file that mirrors the Trendyol inventory per store and records each sync
 * run and its per-product outcomes. Every public method opens its own connection. TablolariHazirla
 * must run first, because it creates the file, the three tables and the archive-tracking columns
 * that later queries read. An inventory pull writes rows with EnvanterYaz, all stamped with one
 * pull time, and EskiEnvanteriTemizle then drops rows that lack that stamp. Result rows move
 * through text states: batch rows start pending, then get a final state from PartiSonucuYaz or
 * pass through the check state via PartiyiDogrulamayaCevir and DogrulamaSonucuYaz, while KDV rows
 * advance through ArsivDurumuYaz. Writes are retried on lock errors by KilideDayanikliYap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Trendyol eşitleme için SQLite önbelleği (ty_envanter.sqlite).
    /// Üç tablo:
    ///  • ty_envanter         — Trendyol envanterinin tam kopyası (her çekimde yenilenir)
    ///  • ty_esitleme_kosu    — her çalışmanın özet kaydı
    ///  • ty_esitleme_sonuc   — ürün bazlı sonuçlar (ekrana basılacak tüm veri buradan gelir)
    ///
    /// Yazma yolları <see cref="KilideDayanikliYap"/> ile sarmalanmıştır.
    /// </summary>
    public static class TrendyolEsitlemeDb
    {
        /// <summary>
        /// The file sits in the application's startup folder, so every method here uses the same
        /// file whatever the current directory is.
        /// </summary>
        private static string DbYolu => Path.Combine(Application.StartupPath, "ty_envanter.sqlite");
        /// <summary>
        /// WAL journal mode lets readers continue while one connection writes. BusyTimeout makes
        /// the provider wait on a locked database before it raises the lock error that
        /// KilideDayanikliYap then retries.
        /// </summary>
        public static string Baglanti => "Data Source=" + DbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=30000;";

        /// <summary>KDV eksikliği nedeniyle takılan ürünlerin durumu.</summary>
        public const string DurumKdvEksik = "KDV eksik";

        /// <summary>
        /// KDV eksik ürünün arşive gönderildiği, sonucu takip edilen durum; bkz. ArsivBekleyenleri.
        /// </summary>
        public const string DurumKdvArsiveGonderildi = "KDV eksik: arşive gönderildi";
        /// <summary>
        /// These two are the outcomes of an archive attempt. Unlike the two KDV states above, they
        /// are neither counted by CalistirmaBekleyenSayisi nor returned by ArsivBekleyenleri, so a
        /// row in either of them counts as settled.
        /// </summary>
        public const string DurumKdvArsiveAlindi = "KDV eksik: arşive alındı";
        public const string DurumKdvArsivlenemedi = "KDV eksik: arşivlenemedi";

        /// <summary>
        /// Toplu gönderim partisinin sonucu henüz alınmadı.
        /// </summary>
        public const string DurumBekleniyor = "Sonuç bekleniyor";

        /// <summary>
        /// Partisi doğrulamaya çevrilmiş, Trendyol'daki değerlerle karşılaştırılmayı bekleyen satırlar.
        /// </summary>
        public const string DurumKontrolBekleniyor = "Kontrol bekleniyor";

        /// <summary>
        /// Şema hazırlığının aynı anda birden çok thread tarafından çalıştırılmasını önler.
        /// </summary>
        private static readonly object _hazirlikKilidi = new object();

        /// <summary>
        /// The lock makes concurrent callers within this process run schema setup one after
        /// another; it does nothing to coordinate with other processes using the same file.
        /// </summary>
        public static void TablolariHazirla()
        {
            lock (_hazirlikKilidi) TablolariHazirlaHam();
        }

        /// <summary>
        /// Can be called on every start: each CREATE uses IF NOT EXISTS and the column step checks
        /// before adding, so an existing database and its data stay intact.
        /// </summary>
        private static void TablolariHazirlaHam()
        {
            // CreateFile makes an empty database file, which the CREATE statements below then
            // fill.
            if (!File.Exists(DbYolu)) SQLiteConnection.CreateFile(DbYolu);

            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();

                // Rows are keyed by store plus barcode, the same pair EnvanterYaz names as its ON
                // CONFLICT target, so a barcode appears at most once per store.
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS ty_envanter (
    magaza          TEXT NOT NULL,   -- ""[Ad, SellerId]""
    barkod          TEXT NOT NULL,
    content_id      TEXT,
    product_main_id TEXT,
    stock_code      TEXT,
    satis_fiyati    REAL,
    liste_fiyati    REAL,
    stok            INTEGER,
    ty_durum        TEXT,            -- locked / archived / blacklisted (yoksa boş)
    son_goruldu     TEXT,
    PRIMARY KEY (magaza, barkod)
);");
                // Matches the store plus son_goruldu filter used by EskiEnvanteriTemizle.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_env_gorulme ON ty_envanter(magaza, son_goruldu);");

                // Holds one row per store per run. calistirma groups the rows of a run that spans
                // several stores; KosuBaslat writes the start of each row and KosuBitir fills in
                // its end.
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS ty_esitleme_kosu (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    calistirma      TEXT,            -- tüm mağazaları kapsayan çalıştırmanın başlangıcı
    magaza          TEXT NOT NULL,
    baslangic       TEXT,
    bitis           TEXT,
    durum           TEXT,            -- SÜRÜYOR / TAMAMLANDI / DURDURULDU / HATA / ATLANDI
    sadece_kontrol  INTEGER DEFAULT 1,
    okunan_urun     INTEGER DEFAULT 0,
    bagli           INTEGER DEFAULT 0,
    guncel          INTEGER DEFAULT 0,
    farkli          INTEGER DEFAULT 0,
    gonderilen      INTEGER DEFAULT 0,
    sifirlanan      INTEGER DEFAULT 0,
    kilitli         INTEGER DEFAULT 0,
    bizde_yok       INTEGER DEFAULT 0,
    not_metni       TEXT
);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_kosu_magaza ON ty_esitleme_kosu(magaza, baslangic);");

                // Holds one row per product outcome. No key stops the same barcode appearing
                // several times in a run, which is why CalistirmaSonuclari keeps the row with the
                // highest id.
                Calistir(conn, @"
CREATE TABLE IF NOT EXISTS ty_esitleme_sonuc (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    kosu_id         INTEGER,
    calistirma      TEXT,
    magaza          TEXT NOT NULL,
    tedarikci       TEXT,
    barkod          TEXT NOT NULL,
    urun_kodu       TEXT,
    islem           TEXT,            -- STOK / FİYAT / STOK+FİYAT / STOK SIFIRLA
    hedef_stok      INTEGER,
    hedef_fiyat     REAL,
    hedef_liste     REAL,
    ty_stok         INTEGER,
    ty_fiyat        REAL,
    ty_liste        REAL,
    durum           TEXT,
    hata_mesaji     TEXT,
    batch_id        TEXT,
    tarih           TEXT NOT NULL
);");
                // These indexes match the lookups below: by run, by store and date, by state and
                // date, and by store plus batch id for the pending-batch queries.
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_sonuc_calistirma ON ty_esitleme_sonuc(calistirma);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_sonuc_magaza ON ty_esitleme_sonuc(magaza, tarih);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_sonuc_durum ON ty_esitleme_sonuc(durum, tarih);");
                Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_sonuc_batch ON ty_esitleme_sonuc(magaza, batch_id);");

                // Mevcut kurulumlar için: arşiv takibi sütunları yoksa eklenir.
                SutunGarantile(conn, "ty_esitleme_sonuc", "arsiv_batch_id", "TEXT");
                // The CREATE TABLE above lacks both archive columns, so a fresh file also gets
                // them only through these calls. ArsivBekleyenleri and ArsivDurumuYaz read and
                // write them.
                SutunGarantile(conn, "ty_esitleme_sonuc", "arsiv_tarih", "TEXT");
            }
        }

        /// <summary>
        /// Runs one statement that returns no rows, on the caller's already open connection.
        /// </summary>
        private static void Calistir(SQLiteConnection conn, string sql)
        {
            using (var c = new SQLiteCommand(sql, conn)) c.ExecuteNonQuery();
        }

        private static void SutunGarantile(SQLiteConnection conn, string tablo, string sutun, string tanim)
        {
            try
            {
                bool varMi = false;
                // table_info returns one row per column with its name in the "name" field; the
                // scan stops at the first match.
                using (var c = new SQLiteCommand("PRAGMA table_info(" + tablo + ");", conn))
                using (var r = c.ExecuteReader())
                    while (r.Read())
                        if (string.Equals(r["name"]?.ToString(), sutun, StringComparison.OrdinalIgnoreCase)) { varMi = true; break; }
                if (!varMi) Calistir(conn, "ALTER TABLE " + tablo + " ADD COLUMN " + sutun + " " + tanim + ";");
            }
            catch { }
        }

        /// <summary>
        /// Runs the work and retries it only on lock errors: a Busy or Locked result code, or a
        /// message containing "locked". The whole action reruns, so each action here opens a fresh
        /// connection. An uncommitted transaction is rolled back on dispose, so a retry starts
        /// clean. Any other exception passes through at once.
        /// </summary>
        private static void KilideDayanikliYap(Action is_)
        {
            // "database is locked" (SQLITE_BUSY / SQLITE_LOCKED) alınırsa artan beklemeyle
            // toplam dört kez dener; son denemede hata yukarı iletilir.
            for (int d = 0; ; d++)
            {
                // Worked example: the first failure (d=0) waits 750 ms, d=1 waits 1500 ms and d=2
                // waits 2250 ms. At d=3 the filter is false, so the fourth failure propagates
                // after 4500 ms of total waiting.
                try { is_(); return; }
                catch (SQLiteException sqle) when ((sqle.ResultCode == SQLiteErrorCode.Busy ||
                                                    sqle.ResultCode == SQLiteErrorCode.Locked ||
                                                    (sqle.Message ?? "").IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0) &&
                                                  d < 3)
                {
                    Thread.Sleep(750 * (d + 1));
                }
            }
        }

        /// <summary>
        /// These helpers turn null into DBNull.Value so SQLite stores NULL. Decimals are cast to
        /// double to match the REAL columns, so 19.99m is bound as the double 19.99.
        /// </summary>
        private static object Db(decimal? d) => d.HasValue ? (object)((double)d.Value) : DBNull.Value;
        private static object Db(int? i) => i.HasValue ? (object)i.Value : DBNull.Value;
        /// <summary>
        /// A null string becomes DBNull, while an empty string stays empty and is stored as ''.
        /// </summary>
        private static object Db(string s) => s ?? (object)DBNull.Value;

        // ---------------- Envanter ----------------

        public sealed class EnvanterSatiri
        {
            /// <summary>
            /// Barkod must be non-blank or EnvanterYaz skips the row; every other field may be null
            /// and is then stored as NULL.
            /// </summary>
            public string Barkod, ContentId, ProductMainId, StockCode, TyDurum;
            public decimal? SatisFiyati, ListeFiyati;
            public int? Stok;
        }

        /// <summary>Çekilen Trendyol envanterini yazar — varolanı günceller, yenisini ekler.</summary>
        public static void EnvanterYaz(string magaza, ICollection<EnvanterSatiri> satirlar, string cekimZamani)
        {
            // A null or empty collection returns before the database is touched.
            if (satirlar == null || satirlar.Count == 0) return;
            // All rows go in one transaction, so a failure leaves none of them written and a retry
            // rewrites the whole batch.
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
INSERT INTO ty_envanter
    (magaza, barkod, content_id, product_main_id, stock_code, satis_fiyati, liste_fiyati, stok, ty_durum, son_goruldu)
VALUES (@m, @b, @c, @p, @s, @sf, @lf, @st, @d, @g)
ON CONFLICT(magaza, barkod) DO UPDATE SET
    content_id = excluded.content_id, product_main_id = excluded.product_main_id,
    stock_code = excluded.stock_code, satis_fiyati = excluded.satis_fiyati,
    liste_fiyati = excluded.liste_fiyati, stok = excluded.stok,
    ty_durum = excluded.ty_durum, son_goruldu = excluded.son_goruldu;", conn, tx))
                    {
                        // Every row gets son_goruldu = cekimZamani, and EskiEnvanteriTemizle later
                        // deletes rows whose stamp differs. All pages of one pull must therefore
                        // be written with the same value before that cleanup runs.
                        foreach (var r in satirlar)
                        {
                            // Null rows and rows with a blank barcode are skipped without an
                            // error; the store value is bound as given.
                            if (r == null || string.IsNullOrWhiteSpace(r.Barkod)) continue;
                            // The parameters are cleared and added again for each row, so one
                            // command object serves the whole loop.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@m", magaza);
                            cmd.Parameters.AddWithValue("@b", r.Barkod);
                            cmd.Parameters.AddWithValue("@c", Db(r.ContentId));
                            cmd.Parameters.AddWithValue("@p", Db(r.ProductMainId));
                            cmd.Parameters.AddWithValue("@s", Db(r.StockCode));
                            cmd.Parameters.AddWithValue("@sf", Db(r.SatisFiyati));
                            cmd.Parameters.AddWithValue("@lf", Db(r.ListeFiyati));
                            cmd.Parameters.AddWithValue("@st", Db(r.Stok));
                            cmd.Parameters.AddWithValue("@d", Db(r.TyDurum));
                            cmd.Parameters.AddWithValue("@g", cekimZamani);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }

        /// <summary>Envanterde şu an engelli (locked/archived/blacklisted) olan barkodlar.</summary>
        public static Dictionary<string, string> EnvanterDurumlari(string magaza)
        {
            // Keys compare without regard to case, so barcodes that differ only in letter case
            // collapse into one entry holding the last value read.
            var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any read failure is swallowed, and whatever was collected so far, possibly nothing,
            // is returned.
            try
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // Only rows with a non-empty ty_durum come back, so a barcode with NULL or ''
                    // in that column is absent from the dictionary.
                    using (var cmd = new SQLiteCommand(
                        "SELECT barkod, ty_durum FROM ty_envanter WHERE magaza=@m AND ty_durum IS NOT NULL AND ty_durum <> '';", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                var b = r["barkod"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(b)) sonuc[b] = r["ty_durum"]?.ToString();
                            }
                    }
                }
            }
            catch { }
            return sonuc;
        }
   
        /// <summary>
        /// Bu çekimde görülmeyen (son_goruldu boş ya da <paramref name="cekimZamani"/>'ndan farklı)
        /// envanter satırlarını siler; silinen satır sayısını döndürür.
        /// </summary>
        public static int EskiEnvanteriTemizle(string magaza, string cekimZamani)
        {
            int silinen = 0;
            // Worked example: when cekimZamani is the current pull's value, rows still carrying an
            // earlier pull's stamp, or NULL, are deleted, while other stores' rows stay. The count
            // returned is the affected-row count of the DELETE.
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(
                        "DELETE FROM ty_envanter WHERE magaza=@m AND (son_goruldu IS NULL OR son_goruldu <> @z);", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@z", cekimZamani);
                        silinen = cmd.ExecuteNonQuery();
                    }
                }
            });
            return silinen;
        }

        /// <summary>
        /// Listede olmayan mağazaların envanter satırlarını siler. Silinen satır sayısını,
        /// <paramref name="magazaSayisi"/> ile de temizlenen mağaza sayısını döndürür.
        /// </summary>
        public static int BaskaMagazalariTemizle(ICollection<string> kalacakMagazalar, out int magazaSayisi)
        {
            // Store names match exactly, ordinal and case-sensitive. A null collection makes the
            // HashSet constructor throw.
            var tutulacak = new HashSet<string>(kalacakMagazalar, StringComparer.Ordinal);
            var silinecek = new List<string>();

            KilideDayanikliYap(() =>
            {
                // The list is cleared at the start of the action so a retry after a lock error
                // does not add the same names twice.
                silinecek.Clear();
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT DISTINCT magaza FROM ty_envanter;", conn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string ad = r.GetValue(0)?.ToString() ?? "";
                            if (!tutulacak.Contains(ad)) silinecek.Add(ad);
                        }
                }
            });

            int toplam = 0;
            // Each store is deleted with its own connection and retry, so if a later store fails,
            // the deletions already done remain.
            foreach (var magaza in silinecek)
            {
                KilideDayanikliYap(() =>
                {
                    using (var conn = new SQLiteConnection(Baglanti))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("DELETE FROM ty_envanter WHERE magaza=@m;", conn))
                        {
                            cmd.Parameters.AddWithValue("@m", magaza);
                            // Affected rows are summed across stores, and magazaSayisi counts the
                            // stores found. Two stores holding 120 and 30 rows give a return of
                            // 150 and a count of 2.
                            toplam += cmd.ExecuteNonQuery();
                        }
                    }
                });
            }
            magazaSayisi = silinecek.Count;
            return toplam;
        }

        /// <summary>
        /// Veritabanı dosyasını gerekirse sıkıştırır; iş <see cref="EnvanterVeritabani"/>'na devredilir.
        /// </summary>
        public static string GerekirseSikistir()
        {
            // Passes the file path and connection string along and returns EnvanterVeritabani's
            // text unchanged.
            return EnvanterVeritabani.GerekirseSikistir(DbYolu, Baglanti);
        }

        // ---------------- Koşular ----------------

        public sealed class KosuSayaclari
        {
            /// <summary>
            /// KosuBitir copies these one-to-one into the matching ty_esitleme_kosu columns; a new
            /// instance holds zeros.
            /// </summary>
            public int OkunanUrun, Bagli, Guncel, Farkli, Gonderilen, Sifirlanan, Kilitli, BizdeYok;
        }

        /// <summary>
        /// Inserts a run row in state SÜRÜYOR with the local start time and returns its row id, the
        /// value KosuBitir takes to close the row.
        /// </summary>
        public static long KosuBaslat(string calistirma, string magaza, bool sadeceKontrol)
        {
            long id = 0;
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
INSERT INTO ty_esitleme_kosu (calistirma, magaza, baslangic, durum, sadece_kontrol)
VALUES (@c, @m, @b, 'SÜRÜYOR', @k);", conn))
                    {
                        cmd.Parameters.AddWithValue("@c", calistirma);
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@b", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@k", sadeceKontrol ? 1 : 0);
                        cmd.ExecuteNonQuery();
                        // LastInsertRowId is read on the same connection right after the insert,
                        // so it refers to this row.
                        id = conn.LastInsertRowId;
                    }
                }
            });
            return id;
        }

        /// <summary>
        /// Writes the end time, final state, note and counters of a run row. An id of zero or less
        /// returns without writing, a null counter object writes zeros and a null state is written
        /// as "".
        /// </summary>
        public static void KosuBitir(long kosuId, string durum, KosuSayaclari s, string notMetni)
        {
            if (kosuId <= 0) return;
            s = s ?? new KosuSayaclari();
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
UPDATE ty_esitleme_kosu SET
    bitis=@bitis, durum=@durum, not_metni=@not,
    okunan_urun=@o, bagli=@b, guncel=@g, farkli=@f, gonderilen=@gn,
    sifirlanan=@s, kilitli=@k, bizde_yok=@by
WHERE id=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@bitis", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@durum", durum ?? "");
                        cmd.Parameters.AddWithValue("@not", Db(notMetni));
                        cmd.Parameters.AddWithValue("@o", s.OkunanUrun);
                        cmd.Parameters.AddWithValue("@b", s.Bagli);
                        cmd.Parameters.AddWithValue("@g", s.Guncel);
                        cmd.Parameters.AddWithValue("@f", s.Farkli);
                        cmd.Parameters.AddWithValue("@gn", s.Gonderilen);
                        cmd.Parameters.AddWithValue("@s", s.Sifirlanan);
                        cmd.Parameters.AddWithValue("@k", s.Kilitli);
                        cmd.Parameters.AddWithValue("@by", s.BizdeYok);
                        cmd.Parameters.AddWithValue("@id", kosuId);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        // ---------------- Sonuçlar ----------------

        public sealed class SonucSatiri
        {
            /// <summary>
            /// KosuId is written as given. SonucYaz binds Magaza, Barkod and Durum with ?? "", so
            /// they become "" when null, and the other text fields become NULL.
            /// </summary>
            public long KosuId;
            public string Calistirma, Magaza, Tedarikci, Barkod, UrunKodu, Islem, Durum;
            public int? HedefStok, TyStok;
            public decimal? HedefFiyat, HedefListe, TyFiyat, TyListe;
            public string HataMesaji;
            public string BatchId;   // dolu ise: gönderimin toplu iş kimliği
        }

        /// <summary>
        /// Inserts every non-null row in one transaction. All rows of a call share one tarih, so
        /// they sort together and age out together in the date-based queries and cleanup.
        /// </summary>
        public static void SonucYaz(ICollection<SonucSatiri> satirlar)
        {
            if (satirlar == null || satirlar.Count == 0) return;
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
INSERT INTO ty_esitleme_sonuc
   (kosu_id, calistirma, magaza, tedarikci, barkod, urun_kodu, islem,
    hedef_stok, hedef_fiyat, hedef_liste, ty_stok, ty_fiyat, ty_liste,
    durum, hata_mesaji, batch_id, tarih)
VALUES
   (@kosu, @cal, @m, @t, @b, @k, @i, @hs, @hf, @hl, @ts, @tf, @tl, @d, @msj, @batch, @tarih);", conn, tx))
                    {
                        // Taken once before the loop, so even a long batch gets a single timestamp
                        // in the fixed-width yyyy-MM-dd HH:mm:ss form.
                        var tarih = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        foreach (var r in satirlar)
                        {
                            if (r == null) continue;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@kosu", r.KosuId);
                            cmd.Parameters.AddWithValue("@cal", Db(r.Calistirma));
                            cmd.Parameters.AddWithValue("@m", r.Magaza ?? "");
                            cmd.Parameters.AddWithValue("@t", Db(r.Tedarikci));
                            cmd.Parameters.AddWithValue("@b", r.Barkod ?? "");
                            cmd.Parameters.AddWithValue("@k", Db(r.UrunKodu));
                            cmd.Parameters.AddWithValue("@i", Db(r.Islem));
                            cmd.Parameters.AddWithValue("@hs", Db(r.HedefStok));
                            cmd.Parameters.AddWithValue("@hf", Db(r.HedefFiyat));
                            cmd.Parameters.AddWithValue("@hl", Db(r.HedefListe));
                            cmd.Parameters.AddWithValue("@ts", Db(r.TyStok));
                            cmd.Parameters.AddWithValue("@tf", Db(r.TyFiyat));
                            cmd.Parameters.AddWithValue("@tl", Db(r.TyListe));
                            cmd.Parameters.AddWithValue("@d", r.Durum ?? "");
                            cmd.Parameters.AddWithValue("@msj", Db(r.HataMesaji));
                            cmd.Parameters.AddWithValue("@batch", Db(r.BatchId));
                            cmd.Parameters.AddWithValue("@tarih", tarih);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Trendyol'da henüz sonucu görülmemiş toplu gönderim partileri — "Sonuç bekleniyor"
        /// durumundaki satırlar, mağaza+iş kimliğine göre gruplu.
        /// </summary>
        public sealed class BekleyenParti { public string Magaza; public string BatchId; public DateTime IlkTarih; }

        /// <summary>
        /// Lists each store and batch id that still has pending rows, with the earliest tarih among
        /// them; rows with a blank batch id are left out.
        /// </summary>
        public static List<BekleyenParti> BekleyenPartiler()
        {
            var sonuc = new List<BekleyenParti>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT magaza, batch_id, MIN(tarih) AS ilk FROM ty_esitleme_sonuc
WHERE durum=@d AND batch_id IS NOT NULL AND batch_id <> ''
GROUP BY magaza, batch_id;", conn))
                {
                    cmd.Parameters.AddWithValue("@d", DurumBekleniyor);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // MIN over fixed-format text gives the earliest time. If the text does
                            // not parse, TryParse leaves the default and the current time is used
                            // instead.
                            DateTime.TryParse(r["ilk"]?.ToString(), out var ilk);
                            sonuc.Add(new BekleyenParti { Magaza = r["magaza"]?.ToString() ?? "", BatchId = r["batch_id"]?.ToString() ?? "", IlkTarih = ilk == default ? DateTime.Now : ilk });
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Returns only the barcodes of the batch that are still pending, so after some rows have
        /// moved on, only the rest come back.
        /// </summary>
        public static List<string> PartiBarkodlari(string magaza, string batchId)
        {
            var sonuc = new List<string>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT barkod FROM ty_esitleme_sonuc WHERE magaza=@m AND batch_id=@b AND durum=@d;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@b", batchId);
                    cmd.Parameters.AddWithValue("@d", DurumBekleniyor);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) { var b = r["barkod"]?.ToString(); if (!string.IsNullOrWhiteSpace(b)) sonuc.Add(b); }
                }
            }
            return sonuc;
        }

        /// <summary>Gönderim sonucu geldikten sonra 'Sonuç bekleniyor' satırlarını gerçek sonucuyla değiştirir.</summary>
        public static void PartiSonucuYaz(string magaza, string batchId,
            ICollection<KeyValuePair<string, KeyValuePair<string, string>>> barkodDurumMesaj)
        {
            // Each entry is barcode → (new state, message).
            if (barkodDurumMesaj == null || barkodDurumMesaj.Count == 0) return;
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // The update touches only rows still pending for this store, batch and
                    // barcode, so a row already moved by PartiyiDogrulamayaCevir stays as it is.
                    // Messages merge: existing "A" and new "B" become "A | B", and an empty side
                    // keeps the other.
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
UPDATE ty_esitleme_sonuc SET durum=@durum,
    hata_mesaji = CASE WHEN hata_mesaji IS NULL OR hata_mesaji = '' THEN @mesaj
                       WHEN @mesaj IS NULL OR @mesaj = '' THEN hata_mesaji
                       ELSE hata_mesaji || ' | ' || @mesaj END
WHERE magaza=@m AND batch_id=@b AND barkod=@barkod AND durum=@bekleniyor;", conn, tx))
                    {
                        // A barcode repeated in the collection changes only once, because after
                        // the first update the row is no longer pending.
                        foreach (var kv in barkodDurumMesaj)
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@durum", kv.Value.Key);
                            cmd.Parameters.AddWithValue("@mesaj", Db(kv.Value.Value));
                            cmd.Parameters.AddWithValue("@m", magaza);
                            cmd.Parameters.AddWithValue("@b", batchId);
                            cmd.Parameters.AddWithValue("@barkod", kv.Key);
                            cmd.Parameters.AddWithValue("@bekleniyor", DurumBekleniyor);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Holds one check-state row: its target values and the marketplace stock recorded with the
        /// result (ty_stok), as read by DogrulanacakSatirlar.
        /// </summary>
        public sealed class DogrulamaSatiri
        {
            public long Id; public string Magaza, Barkod, Islem; public int? HedefStok; public decimal? HedefFiyat, HedefListe;
            public int? OncekiTyStok; public DateTime Tarih;
        }

        /// <summary>
        /// Loads every row in the check state across all stores, ordered by store then id so that a
        /// caller can handle one store at a time. A NULL numeric column stays null.
        /// </summary>
        public static List<DogrulamaSatiri> DogrulanacakSatirlar()
        {
            var sonuc = new List<DogrulamaSatiri>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT id, magaza, barkod, islem, hedef_stok, hedef_fiyat, hedef_liste, ty_stok, tarih
FROM ty_esitleme_sonuc WHERE durum=@d ORDER BY magaza, id;", conn))
                {
                    cmd.Parameters.AddWithValue("@d", DurumKontrolBekleniyor);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // An unparsable tarih falls back to the current time, the same as in
                            // BekleyenPartiler.
                            DateTime.TryParse(r["tarih"]?.ToString(), out var tarih);
                            sonuc.Add(new DogrulamaSatiri
                            {
                                Id = Convert.ToInt64(r["id"]),
                                Magaza = r["magaza"]?.ToString() ?? "",
                                Barkod = r["barkod"]?.ToString() ?? "",
                                Islem = r["islem"]?.ToString(),
                                HedefStok = r["hedef_stok"] == DBNull.Value ? null : (int?)Convert.ToInt32(r["hedef_stok"]),
                                HedefFiyat = r["hedef_fiyat"] == DBNull.Value ? null : (decimal?)Convert.ToDecimal(r["hedef_fiyat"]),
                                HedefListe = r["hedef_liste"] == DBNull.Value ? null : (decimal?)Convert.ToDecimal(r["hedef_liste"]),
                                OncekiTyStok = r["ty_stok"] == DBNull.Value ? null : (int?)Convert.ToInt32(r["ty_stok"]),
                                Tarih = tarih == default ? DateTime.Now : tarih,
                            });
                        }
                }
            }
            return sonuc;
        }

        /// <summary>Partinin 'Sonuç bekleniyor' satırlarını 'Kontrol bekleniyor'a çevirir; çevrilen satır sayısını döndürür.</summary>
        public static int PartiyiDogrulamayaCevir(string magaza, string batchId)
        {
            int n = 0;
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // Only rows still pending move, so a second call on the same batch returns 0.
                    // The return is the number of rows moved.
                    using (var cmd = new SQLiteCommand(@"
UPDATE ty_esitleme_sonuc SET durum=@yeni
WHERE magaza=@m AND batch_id=@b AND durum=@eski;", conn))
                    {
                        cmd.Parameters.AddWithValue("@yeni", DurumKontrolBekleniyor);
                        cmd.Parameters.AddWithValue("@m", magaza);
                        cmd.Parameters.AddWithValue("@b", batchId);
                        cmd.Parameters.AddWithValue("@eski", DurumBekleniyor);
                        n = cmd.ExecuteNonQuery();
                    }
                }
            });
            return n;
        }

        /// <summary>'Kontrol bekleniyor' satırlarına doğrulama sonucunu (durum, mesaj) yazar.</summary>
        public static void DogrulamaSonucuYaz(ICollection<Tuple<long, string, string>> idDurumMesaj)
        {
            // Each tuple is (row id, new state, message), and hata_mesaji merges by the same rule
            // as in PartiSonucuYaz.
            if (idDurumMesaj == null || idDurumMesaj.Count == 0) return;
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
UPDATE ty_esitleme_sonuc SET durum=@durum,
    hata_mesaji = CASE WHEN hata_mesaji IS NULL OR hata_mesaji = '' THEN @mesaj
                       WHEN @mesaj IS NULL OR @mesaj = '' THEN hata_mesaji
                       ELSE hata_mesaji || ' | ' || @mesaj END
WHERE id=@id AND durum=@eski;", conn, tx))
                    {
                        // The durum=@eski guard changes only rows still in the check state. Ids
                        // already settled, or repeated in the collection, simply match nothing and
                        // raise no error.
                        foreach (var t in idDurumMesaj)
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@durum", t.Item2);
                            cmd.Parameters.AddWithValue("@mesaj", Db(t.Item3));
                            cmd.Parameters.AddWithValue("@id", t.Item1);
                            cmd.Parameters.AddWithValue("@eski", DurumKontrolBekleniyor);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Bir mağazanın belirli çalıştırmasındaki ürünlerin son durumlarını döndürür:
        /// barkod → (durum, hata mesajı).
        /// </summary>
        public static Dictionary<string, KeyValuePair<string, string>> CalistirmaSonuclari(string magaza, string calistirma)
        {
            // Keys compare without regard to case and rows are read in id order, so when a barcode
            // has several rows in a run, the newest one wins; with ids 40 and 57, the values of
            // row 57 are returned.
            var sonuc = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT barkod, durum, hata_mesaji FROM ty_esitleme_sonuc WHERE magaza=@m AND calistirma=@c ORDER BY id;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@c", calistirma);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var barkod = r["barkod"]?.ToString();
                            if (string.IsNullOrWhiteSpace(barkod)) continue;
                            sonuc[barkod] = new KeyValuePair<string, string>(r["durum"]?.ToString() ?? "", r["hata_mesaji"]?.ToString());
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Bu mağaza+çalıştırma için henüz kesinleşmemiş (sonuç/kontrol bekleyen, KDV eksik,
        /// arşive gönderilmiş) satırların sayısı.
        /// </summary>
        public static int CalistirmaBekleyenSayisi(string magaza, string calistirma)
        {
            // Counts rows in the two batch waiting states plus the two unsettled KDV states. A
            // result of 0 means every row of this store's run has reached some other state.
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT COUNT(*) FROM ty_esitleme_sonuc WHERE magaza=@m AND calistirma=@c AND durum IN (@b, @k, @kdv, @ag);", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@c", calistirma);
                    cmd.Parameters.AddWithValue("@b", DurumBekleniyor);
                    cmd.Parameters.AddWithValue("@k", DurumKontrolBekleniyor);
                    cmd.Parameters.AddWithValue("@kdv", DurumKdvEksik);
                    cmd.Parameters.AddWithValue("@ag", DurumKdvArsiveGonderildi);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>Son 7 gündeki sorunlu (güncellendi, sadece kontrol, bizde yok ve bekleyenler dışındaki) sonuçların sayısı.</summary>
        public static int SonYediGunSorunluSayisi()
        {
            // datetime('now','localtime','-7 days') yields text in the same yyyy-MM-dd HH:mm:ss
            // form as tarih, so the string comparison orders by time. Rows in any KDV state, and
            // rows with an empty durum, are counted because the exclusion list does not name them.
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT COUNT(*) FROM ty_esitleme_sonuc
WHERE durum NOT IN ('Güncellendi', 'SADECE KONTROL', 'BİZDE YOK', @b, @k)
  AND tarih >= datetime('now','localtime','-7 days');", conn))
                {
                    cmd.Parameters.AddWithValue("@b", DurumBekleniyor);
                    cmd.Parameters.AddWithValue("@k", DurumKontrolBekleniyor);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>Bu çalıştırma için durum kırılımı: "GÖNDERİLDİ → 5, HATA → 2" gibi.</summary>
        public static Dictionary<string, int> DurumSayilari(string calistirma)
        {
            // Groups all stores' rows for one run by state; a row with an empty state falls under
            // the key "".
            var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT durum, COUNT(*) FROM ty_esitleme_sonuc WHERE calistirma=@c GROUP BY durum;", conn))
                {
                    cmd.Parameters.AddWithValue("@c", calistirma);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) sonuc[r.GetValue(0)?.ToString() ?? ""] = Convert.ToInt32(r.GetValue(1));
                }
            }
            return sonuc;
        }

        /// <summary>10 günden eski eşleme sonuçlarını ve bitmiş eski koşu kayıtlarını siler.</summary>
        public static void EskiKayitlariTemizle()
        {
            // The cutoff is ten days before now, in the same text format as tarih and bitis, so
            // "<" compares times. Results are deleted by tarih, but runs only when bitis is set,
            // so runs still in progress stay however old they are.
            var sinir = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            // The two deletes share one connection but no transaction. If the second one fails and
            // is retried, the first one reruns and finds nothing left to delete.
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("DELETE FROM ty_esitleme_sonuc WHERE tarih < @s;", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", sinir);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand("DELETE FROM ty_esitleme_kosu WHERE bitis IS NOT NULL AND bitis < @s;", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", sinir);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

            /// <summary>
            /// Holds one KDV-related result row with the archive batch id and time that
            /// ArsivDurumuYaz may have set. ArsivTarih stays null when the column is NULL or its
            /// text does not parse.
            /// </summary>
            public sealed class ArsivSatiri
            {
                public long Id;
                public string Magaza, Barkod, Durum;
                public DateTime Tarih;
                public string ArsivBatchId;
                public DateTime? ArsivTarih;
            }

        /// <summary>
        /// "KDV eksik" ya da "KDV eksik: arşive gönderildi" durumundaki sonuç satırlarını döndürür.
        /// </summary>
            public static List<ArsivSatiri> ArsivBekleyenleri()
            {
                // Rows come back ordered by store then id. Both KDV eksik and arşive gönderildi
                // rows are returned, so a caller uses Durum and ArsivBatchId to tell rows not yet
                // sent from rows already sent.
                var sonuc = new List<ArsivSatiri>();
            using (var conn = new SQLiteConnection(Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT id, magaza, barkod, durum, tarih, arsiv_batch_id, arsiv_tarih
FROM ty_esitleme_sonuc WHERE durum IN (@k, @g) ORDER BY magaza, id;", conn))
                {
                    cmd.Parameters.AddWithValue("@k", DurumKdvEksik);
                    cmd.Parameters.AddWithValue("@g", DurumKdvArsiveGonderildi);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            DateTime.TryParse(r["tarih"]?.ToString(), out var tarih);
                            sonuc.Add(new ArsivSatiri
                            {
                                Id = Convert.ToInt64(r["id"]),
                                Magaza = r["magaza"]?.ToString() ?? "",
                                Barkod = r["barkod"]?.ToString() ?? "",
                                Durum = r["durum"]?.ToString() ?? "",
                                Tarih = tarih == default ? DateTime.Now : tarih,
                                ArsivBatchId = r["arsiv_batch_id"] == DBNull.Value ? null : r["arsiv_batch_id"]?.ToString(),
                                ArsivTarih = r["arsiv_tarih"] == DBNull.Value ? (DateTime?)null : (DateTime.TryParse(r["arsiv_tarih"]?.ToString(), out var at) ? at : default(DateTime?)),
                            });
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Verilen satırları, durumları hâlâ <paramref name="eskiDurum"/> ise <paramref name="yeniDurum"/>'a
        /// çevirir; mesajı mevcut hata mesajına ekler, takip kimliği verildiyse arşiv kimliğini ve tarihini yazar.
        /// </summary>
        public static void ArsivDurumuYaz(ICollection<long> idler, string eskiDurum, string yeniDurum,
            string mesaj, string arsivBatchId = null)
        {
            if (idler == null || idler.Count == 0) return;
            // One timestamp serves every id in the call, and it is written to arsiv_tarih only
            // when a tracking id is given.
            var simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            KilideDayanikliYap(() =>
            {
                using (var conn = new SQLiteConnection(Baglanti))
                {
                    conn.Open();
                    // All ids update in one transaction, and the eskiDurum guard skips any row
                    // whose state has changed since it was read. With arsivBatchId null, both
                    // archive columns keep their values; with it set, both are overwritten with
                    // that id and simdi.
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = new SQLiteCommand(@"
UPDATE ty_esitleme_sonuc SET durum=@yeni,
    hata_mesaji = CASE WHEN hata_mesaji IS NULL OR hata_mesaji = '' THEN @mesaj
                       WHEN @mesaj IS NULL OR @mesaj = '' THEN hata_mesaji
                       ELSE hata_mesaji || ' | ' || @mesaj END,
    arsiv_batch_id = CASE WHEN @takip IS NULL THEN arsiv_batch_id ELSE @takip END,
    arsiv_tarih    = CASE WHEN @takip IS NULL THEN arsiv_tarih ELSE @simdi END
WHERE id=@id AND durum=@eski;", conn, tx))
                    {
                        foreach (var id in idler)
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@yeni", yeniDurum);
                            cmd.Parameters.AddWithValue("@mesaj", Db(mesaj));
                            cmd.Parameters.AddWithValue("@takip", Db(arsivBatchId));
                            cmd.Parameters.AddWithValue("@simdi", simdi);
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.Parameters.AddWithValue("@eski", eskiDurum);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }
    }
}
