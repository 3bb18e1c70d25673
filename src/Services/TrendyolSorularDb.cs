/*
 * Keeps a local SQLite store of marketplace customer questions per store, along with reply
 * templates, per-store settings and general on/off flags. It decides which questions are pushed to
 * mobile, re-checked and reported closed. Every entry point that works on ty_soru first calls
 * Hazirla, which builds the file, tables and added columns and runs the one-time ek6 migration;
 * most writes go through KilideDayanikliYap so busy or locked errors are retried. The
 * mobil_gonderim column holds each question's push state: empty means pending, a timestamp means
 * sent, and 'eski' or 'kapandi' mean set aside. The Gonderilecek* methods read that state, and the
 * *Isaretle methods move it on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
   public static class TrendyolSorularDb
   {
      /// <summary>
      /// Status text written by CevabiIsaretle for an answer sent from here. The SQL in this class
      /// repeats the same text as a literal instead of using this constant, so changing the value
      /// here alone would make those queries stop matching.
      /// </summary>
      public const string
         CEVAP_GONDERILDI = "CEVAP GÖNDERİLDİ";

      /// <summary>
      /// Used by SorulariYaz to build the protection threshold. If an answer was recorded locally
      /// within the last 48 hours, an incoming 'WAITING_FOR_ANSWER' does not overwrite the local
      /// 'CEVAP GÖNDERİLDİ' status. For example, an answer recorded 30 hours ago is protected,
      /// while one recorded 50 hours ago is overwritten.
      /// </summary>
      private const int CevapSonrasiKorumaSaat = 48;

      public const int TurBasinaDogrulama = 25;

      /// <summary>
      /// Window in hours for GonderilecekEskiler. An old question that was not seen in the current
      /// round still qualifies if DogrulamaYaz stamped acik_dogrulandi within the last 6 hours.
      /// </summary>
      public const int AcikKanitSaat = 6;

      /// <summary>
      /// Becomes true only after both earlier added columns and all ek6 columns are confirmed.
      /// Until then, each Hazirla call runs TablolariHazirla again.
      /// </summary>
      private static bool _hazir;
      /// <summary>
      /// Key in ty_genel_ayar. Ek6GocunuDene treats any non-null value under this key as proof that
      /// the migration already ran, and then skips it.
      /// </summary>
      private const string Ek6GocIsareti = "ek6_eski_acma";
      /// <summary>
      /// Tells callers whether the ek6 columns exist. When it is false, methods either return early
      /// or switch to SQL that leaves those columns out. It is written by TablolariHazirla and read
      /// from any thread.
      /// </summary>
      private static volatile bool _ek6Var;
      /// <summary>
      /// Pairs of column name and SQL type text. Ek6SutunlariniEkle uses them to add missing
      /// columns, and TablolariHazirla uses them to decide _ek6Var. An entry added here becomes
      /// part of both steps, and its type text goes straight into ALTER TABLE.
      /// </summary>
      private static readonly string[][] Ek6Sutunlari = new string[][]
      {
         new string[] { "mobil_grup", "TEXT NULL" },
         new string[] { "mobil_neden", "TEXT NULL" },
         new string[] { "mobil_son_deneme", "TEXT NULL" },
         new string[] { "mobil_son_hata", "TEXT NULL" },
         new string[] { "mobil_deneme", "INTEGER NOT NULL DEFAULT 0" },
         new string[] { "acik_dogrulandi", "TEXT NULL" },
      };
      /// <summary>
      /// Serializes Ek6GocunuDene inside this process, so two threads cannot both take a backup and
      /// run the migration updates.
      /// </summary>
      private static readonly object _gocKilidi = new object();
      /// <summary>
      /// Used by Hazirla for double-checked preparation, so only one thread at a time runs
      /// TablolariHazirla through it.
      /// </summary>
      private static readonly object _hazirKilidi = new object();

      // Bekleyen ve henüz mobile gönderilmemiş sorular
      private const string DamgasizBekleyen =
          " WHERE magaza_id = @m AND durum = 'WAITING_FOR_ANSWER'   AND (mobil_gonderim IS NULL OR mobil_gonderim = '')";

      // Başarısız denemelerden sonra artan bekleme süresi (dakika)
      private const string GeriCekilme =
          "   AND (mobil_son_deneme IS NULL OR mobil_son_deneme = '' OR        datetime(mobil_son_deneme, '+' || (CASE WHEN mobil_deneme <= 1 THEN 0 WHEN mobil_deneme = 2 THEN 20           WHEN mobil_deneme = 3 THEN 40 WHEN mobil_deneme = 4 THEN 80 WHEN mobil_deneme = 5 THEN 160           ELSE 360 END) || ' minutes') <= @simdi)";

      /// <summary>
      /// The column order must match the reader indexes 0 to 12 in SinifSec. Reordering or
      /// inserting a column here shifts every field mapped there.
      /// </summary>
      private const string IslenecekSutunlari =
          "magaza_id, magaza_adi, soru_id, musteri, urun_adi, urun_kodu, soru_metni, olusma_tarihi, web_url, resim_url, mobil_grup, mobil_deneme, mobil_son_deneme";

      /// <summary>
      /// The database file sits in the application's startup folder, so every process started from
      /// that folder shares one file.
      /// </summary>
      public static string DbYolu
      {
         get
         {
            return Path.Combine(Application.StartupPath, "trendyol_sorular.sqlite");
         }
      }

      /// <summary>Ek6 göçünden hemen önce alınacak yedek dosyasının yolu.</summary>
      internal static string Ek6YedekYolu
      {
         // Builds the name from DbYolu: trendyol_sorular.sqlite becomes
         // trendyol_sorular.ek6_oncesi.sqlite in the same folder. The ?? "" handles
         // GetDirectoryName returning null.
         get
         {
            string kok = DbYolu;
            return Path.Combine(Path.GetDirectoryName(kok) ?? "",
                Path.GetFileNameWithoutExtension(kok)
                + ".ek6_oncesi" + Path.GetExtension(kok));
         }
      }

      public static string Baglanti
      {
         // WAL journal mode lets readers keep going while a write is in progress. BusyTimeout
         // makes SQLite wait up to 30000 ms on a locked database before it raises the busy error
         // that KilideDayanikliYap then retries.
         get { return "Data Source=" + DbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=30000;"; }
      }

      /// <summary>
      /// Cheap guard run before most table access. Once _hazir is true it returns at once.
      /// Otherwise it runs TablolariHazirla under _hazirKilidi and swallows any failure, so the
      /// caller goes on and the next call tries again.
      /// </summary>
      private static void Hazirla()
      {
         if (_hazir)
         {
            return;
         }
         lock (_hazirKilidi)
         {
            // Checked again inside the lock because another thread may have finished preparation
            // while this one waited.
            if (_hazir)
            {
               return;
            }
            try
            {
               TablolariHazirla();
            }
            catch
            {
               // Sonraki çağrı yeniden dener
            }
         }
      }

      /// <summary>
      /// Runs schema setup in a fixed order: create the file, then inside one retried block create
      /// ty_soru, add the older columns one by one, add the ek6 columns, read back the real column
      /// list, create the indexes and other tables, and seed templates. After the block it
      /// publishes _ek6Var and tries the migration. It is public and does not take _hazirKilidi
      /// itself, and exceptions from the block reach the caller.
      /// </summary>
      public static void TablolariHazirla()
      {
         // CreateFile only runs when no file exists, so existing data is never replaced.
         if (!File.Exists(DbYolu))
         {
            SQLiteConnection.CreateFile(DbYolu);
         }

         bool yeniSutunlarVar = false;
         bool ek6Var = false;
         // Everything in the delegate opens a new connection and uses IF NOT EXISTS or caught
         // ALTERs, so a busy retry can rerun it from the start.
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();

               Calistir(
                   conn,
                   @"
CREATE TABLE IF NOT EXISTS ty_soru
(
    magaza_id     TEXT NOT NULL,
    magaza_adi    TEXT,
    soru_id       INTEGER NOT NULL,
    musteri       TEXT,
    urun_adi      TEXT,
    urun_kodu     TEXT,          -- productMainId
    barkod        TEXT,
    soru_metni    TEXT,
    durum         TEXT,          -- WAITING_FOR_ANSWER / ANSWERED / REJECTED / REPORTED
    olusma_tarihi TEXT,          -- yyyy-MM-dd HH:mm:ss (yerel)
    cevap_metni   TEXT,
    cevap_tarihi  TEXT,
    red_sebebi    TEXT,
    web_url       TEXT,
    resim_url     TEXT,
    son_goruldu   TEXT,
    PRIMARY KEY (magaza_id, soru_id)
);");

               // Sütun ilk eklendiğinde mevcut kayıtlar 'eski' işaretlenir.
               try
               {
                  // If the column already exists, this ALTER throws and the UPDATE below is
                  // skipped. So rows are marked 'eski' only on the run that creates the column.
                  // Questions stored before that run are therefore set aside instead of being
                  // pushed as pending.
                  Calistir(conn, "ALTER TABLE ty_soru ADD COLUMN mobil_gonderim TEXT;");
                  Calistir(conn,
                      "UPDATE ty_soru SET mobil_gonderim = 'eski' WHERE mobil_gonderim IS NULL OR mobil_gonderim = '';");
               }
               catch
               {
                  // sütun zaten var
               }

               try
               {
                  // Defaults to 0, so every existing row counts as not yet reported closed.
                  Calistir(conn, "ALTER TABLE ty_soru ADD COLUMN kapanis_bildirildi INTEGER NOT NULL DEFAULT 0;");
               }
               catch
               {
                  // sütun zaten var
               }

               try
               {
                  // Left NULL on existing rows. The verification queries treat NULL as never
                  // checked.
                  Calistir(conn, "ALTER TABLE ty_soru ADD COLUMN son_dogrulama TEXT;");
               }
               catch
               {
                  // sütun zaten var
               }

               // Failures here are logged inside the method and not thrown, so the table setup
               // below still runs.
               Ek6SutunlariniEkle(conn);

               // Columns are read back after all ALTERs, so the flags reflect the table as it
               // really is, not which ALTER happened to throw.
               HashSet<string> sutunlar = SutunlariOku(conn);
               bool kapanis = sutunlar.Contains("kapanis_bildirildi");
               bool dogrulama = sutunlar.Contains("son_dogrulama");
               yeniSutunlarVar = (kapanis && dogrulama);

               // Starts true and turns false if any one of the six ek6 columns is missing.
               ek6Var = true;
               foreach (string[] ekSutun in Ek6Sutunlari)
               {
                  if (!sutunlar.Contains(ekSutun[0]))
                  {
                     ek6Var = false;
                  }
               }

               // These indexes back the filters on status plus date and on store plus date used by
               // the selection queries.
               Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_soru_durum ON ty_soru(durum, olusma_tarihi);");
               Calistir(conn, "CREATE INDEX IF NOT EXISTS ix_ty_soru_magaza ON ty_soru(magaza_id, olusma_tarihi);");

               Calistir(
                   conn,
                   @"
CREATE TABLE IF NOT EXISTS ty_urun_notu
(
    anahtar    TEXT PRIMARY KEY,   -- K:urun_kodu ya da A:urun_adi
    urun_kodu  TEXT,
    urun_adi   TEXT,
    not_metni  TEXT NOT NULL,
    guncelleme TEXT
);");

               Calistir(
                   conn,
                   @"
CREATE TABLE IF NOT EXISTS ty_magaza_ayar
(
    magaza_id            TEXT PRIMARY KEY,
    listede_yoksa_uret   INTEGER NOT NULL DEFAULT 1,  -- ürün bizde yoksa cevap üretilsin mi
    otomatik_uret        INTEGER NOT NULL DEFAULT 1,  -- soru gelince taslak kendiliğinden üretilsin mi
    otomatik_onaya_gonder INTEGER NOT NULL DEFAULT 1, -- üretilen taslak mağaza sahibine gitsin mi
    yanitsiz_bildir      INTEGER NOT NULL DEFAULT 0,  -- kullanılmıyor (eski sürüm); sütun bırakıldı
    guncelleme           TEXT
);");

               // Genel eklenti davranışı — mağazaya bağlı değil.
               Calistir(
                   conn,
                   @"
CREATE TABLE IF NOT EXISTS ty_genel_ayar
(
    ad    TEXT PRIMARY KEY,
    deger TEXT
);");

               // Hızlı cevap şablonları
               Calistir(
                   conn,
                   @"
CREATE TABLE IF NOT EXISTS ty_cevap_sablonu
(
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    baslik TEXT NOT NULL,
    metin  TEXT NOT NULL,
    sira   INTEGER NOT NULL DEFAULT 0
);");

               // Defaults are inserted only when the template table is empty. If SablonlariYaz
               // stores an empty list, the five defaults come back on a later run of
               // TablolariHazirla, such as at the next start.
               using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM ty_cevap_sablonu;", conn))
               {
                  object sonuc = cmd.ExecuteScalar();
                  // Guards against a null or DBNull scalar, so seeding still happens instead of
                  // Convert throwing.
                  int adet = (sonuc == null || sonuc == DBNull.Value) ? 0 : Convert.ToInt32(sonuc);
                  if (adet == 0)
                  {
                     VarsayilanSablonlar(conn);
                  }
               }
            }
         });

         // Reached only if the schema block succeeded. If the block threw, _ek6Var keeps its
         // earlier value and the exception goes to the caller.
         _ek6Var = ek6Var;
         // The migration writes mobil_grup, mobil_neden and the retry columns, so it runs only
         // when they all exist.
         if (ek6Var)
         {
            Ek6GocunuDene();
         }

         // Both conditions are needed. If either set of columns is incomplete, later Hazirla calls
         // keep trying.
         if (yeniSutunlarVar && ek6Var)
         {
            _hazir = true;
         }
      }

      private static HashSet<string> SutunlariOku(SQLiteConnection conn)
      {
         HashSet<string> sutunlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         using (var cmd = new SQLiteCommand("PRAGMA table_info(ty_soru);", conn))
         using (SQLiteDataReader r = cmd.ExecuteReader())
         {
            while (r.Read())
            {
               string ad = r["name"]?.ToString();
               if (!string.IsNullOrEmpty(ad))
               {
                  sutunlar.Add(ad);
               }
            }
         }
         return sutunlar;
      }

      /// <summary>
      /// ty_soru'ya eksik ek6 sütunları — tek işlem.
      /// </summary>
      private static void Ek6SutunlariniEkle(SQLiteConnection conn)
      {
         // Works out which ek6 columns are absent and adds all of them in one transaction, so a
         // failure part way leaves none of them added. The caller reads the columns again
         // afterwards, and a failure leaves _ek6Var false for this run.
         try
         {
            HashSet<string> sutunlar = SutunlariOku(conn);
            List<string[]> eksikler = new List<string[]>();
            foreach (string[] ek in Ek6Sutunlari)
            {
               if (!sutunlar.Contains(ek[0]))
               {
                  eksikler.Add(ek);
               }
            }
            // With nothing missing, no transaction is opened.
            if (eksikler.Count == 0)
            {
               return;
            }
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
               foreach (string[] ek in eksikler)
               {
                  using (var cmd = new SQLiteCommand(
                      "ALTER TABLE ty_soru ADD COLUMN " + ek[0] + " " + ek[1] + ";", conn, tx))
                  {
                     cmd.ExecuteNonQuery();
                  }
               }
               tx.Commit();
            }
         }
         catch (Exception hata)
         {
            try
            {
               // The logging call has its own try, so a failure to write the log cannot escape
               // this method.
               GelistiriciGunlugu.Yaz("[TY-SORU-DB] ek6 sütunları eklenemedi (sonraki çağrıda yeniden denenecek): " + hata.Message);
            }
            catch
            {
               // günlük yazmak uygulamayı düşürmemeli
            }
         }
      }

      /// <summary>
      /// Açık 'eski' satırları bir kez yeniden açar; gerekiyorsa önce yedek alır.
      /// Tamamlandığında ty_genel_ayar'a damga yazılır.
      /// </summary>
      private static void Ek6GocunuDene()
      {
         // Everything, including the backup, runs under the lock. A second caller waits, then
         // finds the stamp and returns.
         lock (_gocKilidi)
         {
            try
            {
               // Uses its own connection, separate from the one TablolariHazirla used.
               using (var conn = new SQLiteConnection(Baglanti))
               {
                  conn.Open();

                  using (var cmd = new SQLiteCommand("SELECT deger FROM ty_genel_ayar WHERE ad = @a LIMIT 1;", conn))
                  {
                     cmd.Parameters.AddWithValue("@a", Ek6GocIsareti);
                     object damga = cmd.ExecuteScalar();
                     // Any stored value means done. The stamp is written only in the same
                     // transaction as the updates below.
                     if (damga != null && damga != DBNull.Value)
                     {
                        return;
                     }
                  }

                  long etkilenecek;
                  using (var cmd = new SQLiteCommand(
                      @"
SELECT COUNT(*) FROM ty_soru
 WHERE mobil_gonderim = 'eski'
   AND ((durum = 'WAITING_FOR_ANSWER' AND IFNULL(mobil_neden, '') <> 'vazgecildi') OR mobil_neden IS NULL);", conn))
                  {
                     // Counts the rows either update below would touch. These are 'eski' rows
                     // still waiting whose reason is not 'vazgecildi', plus 'eski' rows with no
                     // reason. The count decides whether a backup is needed.
                     etkilenecek = Convert.ToInt64(cmd.ExecuteScalar());
                  }

                  string yedekYolu = Ek6YedekYolu;
                  // A backup is taken only when some row would change. With zero rows the stamp is
                  // written without touching the file.
                  string yedekHatasi = etkilenecek == 0 ? null : YedegiHazirla(conn, yedekYolu);
                  // If the backup fails, the method returns without the stamp, so the migration is
                  // tried again on a later start.
                  if (yedekHatasi != null)
                  {
                     GelistiriciGunlugu.Yaz("[TY-SORU-DB] ek6 göçü YAPILMADI (sonraki açılışta yeniden denenecek): yedek alınamadı — " + yedekHatasi);
                     return;
                  }

                  int yenidenAcilan;
                  int nedenYazilan;
                  // The reopen, the relabel and the stamp commit together. A failure part way
                  // rolls all three back and leaves the stamp unwritten.
                  using (SQLiteTransaction tx = conn.BeginTransaction())
                  {
                     // Clearing mobil_gonderim makes these rows pending again. Group 'birikim'
                     // sends them to GonderilecekBirikimler instead of GonderilecekYeniler.
                     // Resetting the attempt count and last attempt time lets GeriCekilme start
                     // again with no wait.
                     using (var cmd = new SQLiteCommand(
                         @"
UPDATE ty_soru SET mobil_gonderim = NULL, mobil_grup = 'birikim', mobil_neden = 'yeniden_acildi',
                   mobil_deneme = 0, mobil_son_deneme = NULL, mobil_son_hata = NULL
 WHERE mobil_gonderim = 'eski' AND durum = 'WAITING_FOR_ANSWER'
   AND IFNULL(mobil_neden, '') <> 'vazgecildi';", conn, tx))
                     {
                        yenidenAcilan = cmd.ExecuteNonQuery();
                     }
                     // Runs after the reopen. Rows reopened above no longer have mobil_gonderim
                     // 'eski', so only rows that stay set aside and have no reason get 'kurulum'.
                     using (var cmd = new SQLiteCommand(
                         "UPDATE ty_soru SET mobil_neden = 'kurulum' WHERE mobil_gonderim = 'eski' AND mobil_neden IS NULL;", conn, tx))
                     {
                        nedenYazilan = cmd.ExecuteNonQuery();
                     }
                     // Upserts the stamp with the current time in T's format. Only its presence is
                     // checked later.
                     using (var cmd = new SQLiteCommand(
                         "INSERT INTO ty_genel_ayar (ad, deger) VALUES (@a, @d) ON CONFLICT(ad) DO UPDATE SET deger = @d;", conn, tx))
                     {
                        cmd.Parameters.AddWithValue("@a", Ek6GocIsareti);
                        cmd.Parameters.AddWithValue("@d", T(DateTime.Now));
                        cmd.ExecuteNonQuery();
                     }
                     tx.Commit();
                  }

                  // The backup path appears in the log only when a backup was actually needed.
                  GelistiriciGunlugu.Yaz("[TY-SORU-DB] ek6 göçü tamam: " + yenidenAcilan.ToString()
                      + " açık 'eski' satır yeniden açıldı ('birikim' tabanıyla), " + nedenYazilan.ToString()
                      + " kapalı satıra 'kurulum' nedeni yazıldı." + (etkilenecek == 0 ? "" : " Yedek: " + yedekYolu));
               }
            }
            catch (Exception hata)
            {
               try
               {
                  GelistiriciGunlugu.Yaz("[TY-SORU-DB] ek6 göçü tamamlanamadı (sonraki açılışta yeniden denenecek): " + hata.Message);
               }
               catch
               {
                  // günlük yazmak uygulamayı düşürmemeli
               }
            }
         }
      }

      /// <summary>Yedeği alır ve doğrular; başarıda null, aksi halde hata metni döner.</summary>
      private static string YedegiHazirla(SQLiteConnection kaynak, string yedek)
      {
         // A folder at the backup path is reported as an error instead of being written into.
         if (Directory.Exists(yedek))
         {
            return "yedek yolunda bir klasör var: " + yedek;
         }
         // An existing backup file is reused if it passes the check and is never overwritten. So a
         // backup from an earlier attempt that stopped before the stamp stays the one kept.
         if (File.Exists(yedek))
         {
            if (!YedekSaglamMi(yedek))
            {
               return "yedek dosyası zaten var ama okunamıyor (üzerine yazılmadı): " + yedek;
            }
            return null;
         }
         try
         {
            // Opening a connection to a path that does not exist creates an empty database file
            // there, which BackupDatabase then fills.
            using (var hedef = new SQLiteConnection("Data Source=" + yedek + ";Version=3;"))
            {
               hedef.Open();
               // The page count -1 copies the whole main database in one step, from the live
               // connection into the new file.
               kaynak.BackupDatabase(hedef, "main", "main", -1, null, 0);
            }
         }
         catch (Exception hata)
         {
            return hata.Message;
         }
         // The fresh copy must also pass the integrity and table check before the migration is
         // allowed to continue.
         if (!YedekSaglamMi(yedek))
         {
            return "alınan yedek doğrulanamadı: " + yedek;
         }
         return null;
      }

      private static bool YedekSaglamMi(string yol)
      {
         try
         {
            // Opened read-only so the check cannot change the backup.
            using (var conn = new SQLiteConnection("Data Source=" + yol + ";Version=3;Read Only=True;"))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("PRAGMA quick_check;", conn))
               {
                  // quick_check returns the single text "ok" when it finds no problem. Any other
                  // result counts as a failed backup.
                  if (!string.Equals(Convert.ToString(cmd.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
                  {
                     return false;
                  }
               }
               using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ty_soru';", conn))
               {
                  // The copy must also contain the ty_soru table. Any exception, such as a file
                  // that is not a database, returns false.
                  return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
               }
            }
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Fixed invariant-culture format, so these texts sort in the same order as the times they
      /// hold. The SQL comparisons against thresholds depend on that.
      /// </summary>
      private static string T(DateTime t)
      {
         return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Inserts five templates with sira 0 to 4 in array order. That is the order SablonlariOku
      /// returns them.
      /// </summary>
      private static void VarsayilanSablonlar(SQLiteConnection conn)
      {
         string[][] sablonlar = new string[][]
         {
            new string[] { "Stokta var", "Merhaba, ürünümüz stoklarımızda mevcuttur. Siparişinizi verdiğinizde en kısa sürede kargoya teslim ediyoruz. İlginiz için teşekkür ederiz." },
            new string[] { "Kargo süresi", "Merhaba, siparişiniz ödemeniz onaylandıktan sonra belirtilen termin süresi içinde kargoya verilmektedir. İlginiz için teşekkür ederiz." },
            new string[] { "Stokta yok", "Merhaba, ürünümüz şu an stoklarımızda bulunmamaktadır. Tedarik edildiğinde satışa tekrar açılacaktır. İlginiz için teşekkür ederiz." },
            new string[] { "Ürün bilgisi sayfada", "Merhaba, ürünle ilgili tüm bilgiler ürün açıklamasında ve özellikler bölümünde yer almaktadır. İlginiz için teşekkür ederiz." },
            new string[] { "Baskı / yayın bilgisi", "Merhaba, ürünün baskı ve yayın bilgileri ürün sayfasındaki özellikler bölümünde belirtilmiştir. İlginiz için teşekkür ederiz." },
         };
         int sira = 0;
         foreach (string[] s in sablonlar)
         {
            using (var cmd = new SQLiteCommand("INSERT INTO ty_cevap_sablonu (baslik, metin, sira) VALUES (@b, @m, @s);", conn))
            {
               cmd.Parameters.AddWithValue("@b", s[0]);
               cmd.Parameters.AddWithValue("@m", s[1]);
               cmd.Parameters.AddWithValue("@s", sira++);
               cmd.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Runs one statement on the given connection with no transaction and no result. Errors go to
      /// the caller.
      /// </summary>
      private static void Calistir(SQLiteConnection conn, string sql)
      {
         using (var cmd = new SQLiteCommand(sql, conn))
         {
            cmd.ExecuteNonQuery();
         }
      }

      /// <summary>
      /// Input row for SorulariYaz. Null fields are stored as NULL, except MagazaId, which becomes
      /// an empty string because the column is NOT NULL. OlusmaTarihi is stored as yyyy-MM-dd
      /// HH:mm:ss text.
      /// </summary>
      public sealed class SoruSatiri
      {
         public string MagazaId;
         public string MagazaAdi;
         public long SoruId;
         public string Musteri;
         public string UrunAdi;
         public string UrunKodu;
         public string Barkod;
         public string SoruMetni;
         public string Durum;
         public DateTime? OlusmaTarihi;
         public string CevapMetni;
         public string CevapTarihi;
         public string RedSebebi;
         public string WebUrl;
         public string ResimUrl;
      }

      /// <summary>
      /// A template row. SablonlariOku fills Id from the table, while SablonlariYaz ignores Id and
      /// renumbers on save.
      /// </summary>
      public sealed class Sablon
      {
         public long Id;
         public string Baslik;
         public string Metin;

         /// <summary>
         /// Returns the title, so anything that shows the object through ToString shows the
         /// template's title.
         /// </summary>
         public override string ToString()
         {
            return Baslik;
         }
      }

      /// <summary>
      /// Row returned to the mobile push code. SinifSec fills every field, while
      /// MobileGonderilmemisler leaves MobilGrup, MobilDeneme and SonDeneme at their defaults.
      /// OlusmaTarihi and SonDeneme are the stored text, not parsed dates.
      /// </summary>
      public sealed class IslenecekSoru
      {
         public string MagazaId;
         public string MagazaAdi;
         public long SoruId;
         public string Musteri;
         public string UrunAdi;
         public string UrunKodu;
         public string SoruMetni;
         public string OlusmaTarihi;
         public string WebUrl;
         public string ResimUrl;
         public string MobilGrup;
         public int MobilDeneme;
         public string SonDeneme;
      }

      /// <summary>
      /// Row returned by DogrulanacaklariOku. MobilGonderim is the raw push-state text.
      /// </summary>
      public sealed class DogrulanacakSoru
      {
         public string MagazaId;
         public long SoruId;
         public string Durum;
         public string MobilGonderim;
         public string CevapMetni;

         public bool SahibineGitti
         {
            // The same test the SQL here uses for a sent question: a non-empty value other than
            // 'eski' or 'kapandi'. A timestamp from MobilGonderildiIsaretle counts as sent.
            get { return !string.IsNullOrWhiteSpace(MobilGonderim) && MobilGonderim != "eski" && MobilGonderim != "kapandi"; }
         }
      }

      /// <summary>
      /// Initial values match the ty_magaza_ayar column defaults: three flags on, with
      /// YanitsizBildir off. AyarOku returns them unchanged when no row exists.
      /// </summary>
      public sealed class MagazaAyar
      {
         public string MagazaId;
         public bool YanitsizBildir;
         public bool ListedeYoksaUret = true;
         public bool OtomatikUret = true;
         public bool OtomatikOnayaGonder = true;
      }

      /// <summary>
      /// Upserts a batch of fetched questions in one transaction. Thresholds are computed once for
      /// the whole batch. A failing row aborts the batch before commit, so nothing from it is kept,
      /// and a busy error reruns the whole batch.
      /// </summary>
      public static void SorulariYaz(IEnumerable<SoruSatiri> satirlar)
      {
         Hazirla();
         DateTime simdi = DateTime.Now;
         // Example: if called at 12:00, the threshold is 48 hours earlier at 12:00. A local answer
         // whose cevap_tarihi is at or after that keeps its status.
         string korumaEsigi = simdi.AddHours(-CevapSonrasiKorumaSaat).ToString("yyyy-MM-dd HH:mm:ss");
         // Reopening threshold: the row's last verification must be older than one hour.
         string yenidenAcmaEsigi = simdi.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");

         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (SQLiteTransaction tx = conn.BeginTransaction())
               {
                  foreach (SoruSatiri s in satirlar)
                  {
                     // New rows get mobil_gonderim NULL and so are pending at once. On conflict,
                     // barkod and the answer fields keep old values when the incoming value is
                     // NULL, and other fields are overwritten. mobil_gonderim is cleared only when
                     // a sent question that had moved to a closed status comes back waiting, with
                     // son_dogrulama older than an hour. For example, ANSWERED plus a timestamp
                     // becomes pending again. 'eski' or 'kapandi' rows keep their value.
                     using (var cmd = new SQLiteCommand(
                         @"
INSERT INTO ty_soru
    (magaza_id, magaza_adi, soru_id, musteri, urun_adi, urun_kodu, barkod,
     soru_metni, durum, olusma_tarihi, cevap_metni, cevap_tarihi, red_sebebi,
     web_url, resim_url, son_goruldu)
VALUES
    (@mid, @mad, @sid, @mus, @uad, @ukod, @bar,
     @soru, @durum, @olusma, @cevap, @cevapT, @red,
     @web, @resim, @gorulme)
ON CONFLICT(magaza_id, soru_id) DO UPDATE SET
     magaza_adi    = excluded.magaza_adi,
     musteri       = excluded.musteri,
     urun_adi      = excluded.urun_adi,
     urun_kodu     = excluded.urun_kodu,
     barkod        = IFNULL(excluded.barkod, barkod),
     soru_metni    = excluded.soru_metni,
     durum         = CASE WHEN ty_soru.durum = 'CEVAP GÖNDERİLDİ'
                           AND excluded.durum = 'WAITING_FOR_ANSWER'
                           AND ty_soru.cevap_tarihi >= @koruma
                          THEN ty_soru.durum ELSE excluded.durum END,
     olusma_tarihi = excluded.olusma_tarihi,
     cevap_metni   = IFNULL(excluded.cevap_metni, cevap_metni),
     cevap_tarihi  = IFNULL(excluded.cevap_tarihi, cevap_tarihi),
     red_sebebi    = excluded.red_sebebi,
     web_url       = excluded.web_url,
     resim_url     = excluded.resim_url,
     mobil_gonderim = CASE WHEN excluded.durum = 'WAITING_FOR_ANSWER'
                            AND ty_soru.durum IS NOT NULL
                            AND ty_soru.durum NOT IN ('WAITING_FOR_ANSWER', 'CEVAP GÖNDERİLDİ')
                            AND IFNULL(ty_soru.mobil_gonderim, '') NOT IN ('', 'eski', 'kapandi')
                            AND ty_soru.son_dogrulama IS NOT NULL
                            AND ty_soru.son_dogrulama < @yenidenAcma
                           THEN NULL ELSE ty_soru.mobil_gonderim END,
     son_goruldu   = excluded.son_goruldu;", conn, tx)
                         )
                     {
                        // An empty string stands in for a missing store id because magaza_id is
                        // NOT NULL and part of the key.
                        cmd.Parameters.AddWithValue("@mid", s.MagazaId ?? "");
                        cmd.Parameters.AddWithValue("@mad", s.MagazaAdi ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@sid", s.SoruId);
                        cmd.Parameters.AddWithValue("@mus", s.Musteri ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@uad", s.UrunAdi ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ukod", s.UrunKodu ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@bar", s.Barkod ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@soru", s.SoruMetni ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@durum", s.Durum ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@olusma", s.OlusmaTarihi.HasValue ? (object)s.OlusmaTarihi.Value.ToString("yyyy-MM-dd HH:mm:ss") : DBNull.Value);
                        cmd.Parameters.AddWithValue("@cevap", s.CevapMetni ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@cevapT", s.CevapTarihi ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@red", s.RedSebebi ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@web", s.WebUrl ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@resim", s.ResimUrl ?? (object)DBNull.Value);
                        // Each row gets the current time as son_goruldu. The selection queries
                        // compare it with the round start, so this is what marks a question as
                        // seen in this round.
                        cmd.Parameters.AddWithValue("@gorulme", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@koruma", korumaEsigi);
                        cmd.Parameters.AddWithValue("@yenidenAcma", yenidenAcmaEsigi);

                        cmd.ExecuteNonQuery();
                     }
                  }
                  // Commit happens only after every row succeeded. If any row throws, the
                  // transaction is disposed uncommitted.
                  tx.Commit();
               }
            }
         });
      }

      /// <summary>
      /// Records an answer sent from here: stores the text, the current time and 'CEVAP
      /// GÖNDERİLDİ'. SorulariYaz's 48-hour protection, DogrulanacaklariOku's answered branch and
      /// IzlenecekSoruVar read these fields. If no row matches, nothing changes.
      /// </summary>
      public static void CevabiIsaretle(string magazaId, long soruId, string cevap)
      {
         Hazirla();
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"
UPDATE ty_soru
   SET cevap_metni = @c,
       cevap_tarihi = @t,
       durum = 'CEVAP GÖNDERİLDİ'
 WHERE magaza_id = @m AND soru_id = @s;", conn))
               {
                  // A null answer is stored as an empty string, not NULL.
                  cmd.Parameters.AddWithValue("@c", cevap ?? "");
                  cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                  cmd.Parameters.AddWithValue("@m", magazaId ?? "");
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>Kayıtlı durum ve cevap metni; kayıt yoksa null.</summary>
      public static string[] CevapKaydiOku(string magazaId, long soruId)
      {
         // Not wrapped in KilideDayanikliYap or a try, so busy and other errors go to the caller.
         // The array holds status first, then answer text.
         Hazirla();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            using (var cmd = new SQLiteCommand("SELECT durum, cevap_metni FROM ty_soru WHERE magaza_id = @m AND soru_id = @s;", conn))
            {
               cmd.Parameters.AddWithValue("@m", magazaId ?? "");
               cmd.Parameters.AddWithValue("@s", soruId);
               using (SQLiteDataReader r = cmd.ExecuteReader())
               {
                  if (!r.Read())
                  {
                     return null;
                  }
                  return new string[]
                  {
                     r.IsDBNull(0) ? null : r.GetString(0),
                     r.IsDBNull(1) ? null : r.GetString(1)
                  };
               }
            }
         }
      }

      /// <summary>
      /// Reads templates in sira order, with id breaking ties. It does not call Hazirla, so it
      /// expects the table to exist already.
      /// </summary>
      public static List<Sablon> SablonlariOku()
      {
         List<Sablon> liste = new List<Sablon>();
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("SELECT id, baslik, metin FROM ty_cevap_sablonu ORDER BY sira, id;", conn))
               using (SQLiteDataReader r = cmd.ExecuteReader())
               {
                  while (r.Read())
                  {
                     liste.Add(new Sablon
                     {
                        Id = Convert.ToInt64(r["id"]),
                        Baslik = r["baslik"]?.ToString(),
                        Metin = r["metin"]?.ToString()
                     });
                  }
               }
            }
         });
         return liste;
      }

      /// <summary>
      /// Replaces every template in one transaction: all are deleted, then the valid ones are
      /// inserted again. Items with a blank title or text are skipped, values are trimmed, and sira
      /// is renumbered from 0 in input order. For example, A, blank, B is stored as A with sira 0
      /// and B with sira 1. Ids are assigned fresh.
      /// </summary>
      public static void SablonlariYaz(IEnumerable<Sablon> sablonlar)
      {
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (SQLiteTransaction tx = conn.BeginTransaction())
               {
                  using (var cmd = new SQLiteCommand("DELETE FROM ty_cevap_sablonu;", conn, tx))
                  {
                     cmd.ExecuteNonQuery();
                  }
                  int sira = 0;
                  foreach (Sablon s in sablonlar)
                  {
                     if (string.IsNullOrWhiteSpace(s.Baslik) || string.IsNullOrWhiteSpace(s.Metin))
                     {
                        continue;
                     }
                     using (var cmd = new SQLiteCommand("INSERT INTO ty_cevap_sablonu (baslik, metin, sira) VALUES (@b, @m, @s);", conn, tx))
                     {
                        cmd.Parameters.AddWithValue("@b", s.Baslik.Trim());
                        cmd.Parameters.AddWithValue("@m", s.Metin.Trim());
                        cmd.Parameters.AddWithValue("@s", sira++);
                        cmd.ExecuteNonQuery();
                     }
                  }
                  tx.Commit();
               }
            }
         });
      }

      /// <summary>
      /// Selects pending questions: this store, waiting, no push stamp, past the GeriCekilme wait,
      /// seen this round, group not 'birikim' or 'eski', and created within 48 hours, oldest first.
      /// GeriCekilme waits from mobil_son_deneme by attempt count: 0 for up to one attempt, then
      /// 20, 40, 80, 160 and 360 minutes. So with mobil_deneme 3 and a last attempt at 10:00, the
      /// row qualifies from 10:40.
      /// </summary>
      public static List<IslenecekSoru> GonderilecekYeniler(string magazaId, int enFazla, DateTime tur, DateTime simdi)
      {
         return SinifSec(
             DamgasizBekleyen + GeriCekilme
             + "   AND son_goruldu >= @tur"
             + "   AND (mobil_grup IS NULL OR mobil_grup NOT IN ('birikim','eski'))"
             + "   AND olusma_tarihi >= @yeniEsik"
             + " ORDER BY olusma_tarihi ASC LIMIT @n",
             magazaId, enFazla, tur, simdi);
      }

      /// <summary>
      /// Selects pending, past the wait, seen this round, created within 7 days, and either older
      /// than 48 hours or grouped 'birikim' or 'eski'. yalnizIsaretsiz also requires a NULL, empty
      /// or 'yeni' group, which leaves only rows older than 48 hours. For example, a row created 3
      /// days ago with no group qualifies either way, while a 1-day-old 'birikim' row qualifies
      /// only when yalnizIsaretsiz is false.
      /// </summary>
      public static List<IslenecekSoru> GonderilecekBirikimler(string magazaId, int enFazla, DateTime tur, DateTime simdi, bool yalnizIsaretsiz)
      {
         return SinifSec(
             DamgasizBekleyen + GeriCekilme
             + "   AND son_goruldu >= @tur AND olusma_tarihi >= @yasEsigi"
             + "   AND (olusma_tarihi < @yeniEsik OR mobil_grup IN ('birikim','eski'))"
             + (yalnizIsaretsiz ? "   AND (mobil_grup IS NULL OR mobil_grup IN ('', 'yeni'))" : "")
             + " ORDER BY olusma_tarihi ASC LIMIT @n",
             magazaId, enFazla, tur, simdi);
      }

      /// <summary>
      /// Selects pending rows past the wait that are older than 7 days or have no creation date.
      /// They must be seen this round or confirmed open in the last AcikKanitSaat hours. Newest
      /// first, so rows without a date sort last.
      /// </summary>
      public static List<IslenecekSoru> GonderilecekEskiler(string magazaId, int enFazla, DateTime tur, DateTime simdi)
      {
         return SinifSec(
             DamgasizBekleyen + GeriCekilme
             + "   AND (olusma_tarihi IS NULL OR olusma_tarihi = '' OR olusma_tarihi < @yasEsigi)"
             + "   AND (son_goruldu >= @tur OR (acik_dogrulandi IS NOT NULL AND acik_dogrulandi >= @kanit))"
             + " ORDER BY olusma_tarihi DESC LIMIT @n",
             magazaId, enFazla, tur, simdi);
      }

      /// <summary>
      /// Shared runner for the three Gonderilecek* methods. It appends the given WHERE and ORDER
      /// fragment to a fixed column list and binds every threshold derived from simdi. It returns
      /// an empty list for a blank store, a non-positive limit, or missing ek6 columns, since the
      /// fragments name those columns. Errors are logged, and rows read before a failure stay in
      /// the returned list.
      /// </summary>
      private static List<IslenecekSoru> SinifSec(string kosulVeSira, string magazaId, int enFazla, DateTime tur, DateTime simdi)
      {
         List<IslenecekSoru> liste = new List<IslenecekSoru>();
         if (string.IsNullOrWhiteSpace(magazaId) || enFazla <= 0)
         {
            return liste;
         }
         Hazirla();
         if (!_ek6Var)
         {
            return liste;
         }
         try
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("SELECT " + IslenecekSutunlari + " FROM ty_soru" + kosulVeSira + ";", conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@n", enFazla);
                  cmd.Parameters.AddWithValue("@simdi", T(simdi));
                  cmd.Parameters.AddWithValue("@tur", T(tur));
                  // The three thresholds from simdi: 48 hours for new questions, 7 days for the
                  // age limit, and AcikKanitSaat hours for the open-confirmation window.
                  cmd.Parameters.AddWithValue("@yeniEsik", T(simdi.AddHours(-48)));
                  cmd.Parameters.AddWithValue("@yasEsigi", T(simdi.AddDays(-7)));
                  cmd.Parameters.AddWithValue("@kanit", T(simdi.AddHours(-AcikKanitSaat)));
                  using (SQLiteDataReader r = cmd.ExecuteReader())
                  {
                     while (r.Read())
                     {
                        // DBNull becomes null for text fields and 0 for MobilDeneme.
                        liste.Add(new IslenecekSoru
                        {
                           MagazaId = r[0]?.ToString(),
                           MagazaAdi = r[1] == DBNull.Value ? null : r[1]?.ToString(),
                           SoruId = Convert.ToInt64(r[2]),
                           Musteri = r[3] == DBNull.Value ? null : r[3]?.ToString(),
                           UrunAdi = r[4] == DBNull.Value ? null : r[4]?.ToString(),
                           UrunKodu = r[5] == DBNull.Value ? null : r[5]?.ToString(),
                           SoruMetni = r[6] == DBNull.Value ? null : r[6]?.ToString(),
                           OlusmaTarihi = r[7] == DBNull.Value ? null : r[7]?.ToString(),
                           WebUrl = r[8] == DBNull.Value ? null : r[8]?.ToString(),
                           ResimUrl = r[9] == DBNull.Value ? null : r[9]?.ToString(),
                           MobilGrup = r[10] == DBNull.Value ? null : r[10]?.ToString(),
                           MobilDeneme = r[11] == DBNull.Value ? 0 : Convert.ToInt32(r[11]),
                           SonDeneme = r[12] == DBNull.Value ? null : r[12]?.ToString()
                        });
                     }
                  }
               }
            }
         }
         catch (Exception hata)
         {
            try
            {
               GelistiriciGunlugu.Yaz("[TY-SORU-DB] sınıf seçimi okunamadı: " + hata.Message);
            }
            catch
            {
               // günlük yazmak uygulamayı düşürmemeli
            }
         }
         return liste;
      }

      /// <summary>Soru hâlâ bekliyor ve mobile gönderilmemişse true; okunamazsa null.</summary>
      public static bool? GonderimeUygunMu(string magazaId, long soruId)
      {
         // A blank store gives false, not null. null is kept for read failures.
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return false;
         }
         try
         {
            // Hazirla sits inside the try, so a preparation failure also gives null.
            Hazirla();
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"
SELECT 1 FROM ty_soru
 WHERE magaza_id = @m AND soru_id = @s AND durum = 'WAITING_FOR_ANSWER'
   AND (mobil_gonderim IS NULL OR mobil_gonderim = '')
 LIMIT 1;", conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  object sonuc = cmd.ExecuteScalar();
                  // true only if the row is still waiting and has no push stamp. This makes it a
                  // last check just before pushing.
                  return sonuc != null && sonuc != DBNull.Value;
               }
            }
         }
         catch
         {
            return null;
         }
      }

      /// <summary>
      /// Reads pending questions without the ek6 columns and without the GeriCekilme wait, oldest
      /// first, up to enFazla. gorulmeEsigi is compared as text against son_goruldu, so it must use
      /// the stored yyyy-MM-dd HH:mm:ss format. Both optional filters are added only when given.
      /// </summary>
      public static List<IslenecekSoru> MobileGonderilmemisler(string magazaId, int enFazla = 20, string gorulmeEsigi = null, DateTime? enEskiOlusma = null)
      {
         List<IslenecekSoru> liste = new List<IslenecekSoru>();
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return liste;
         }
         Hazirla();
         try
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               string sql = @"SELECT magaza_id, magaza_adi, soru_id, musteri, urun_adi, urun_kodu,
                                 soru_metni, olusma_tarihi, web_url, resim_url
                            FROM ty_soru
                           WHERE magaza_id = @m
                             AND durum = 'WAITING_FOR_ANSWER'
                             AND (mobil_gonderim IS NULL OR mobil_gonderim = '')"
                   + (gorulmeEsigi == null ? "" : @"
                             AND son_goruldu >= @gorulme")
                   + (enEskiOlusma.HasValue ? @"
                             AND olusma_tarihi >= @olusma" : "")
                   + @"
                           ORDER BY olusma_tarihi ASC
                           LIMIT @n;";
               using (var cmd = new SQLiteCommand(sql, conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@n", enFazla);
                  if (gorulmeEsigi != null)
                  {
                     cmd.Parameters.AddWithValue("@gorulme", gorulmeEsigi);
                  }
                  if (enEskiOlusma.HasValue)
                  {
                     cmd.Parameters.AddWithValue("@olusma", enEskiOlusma.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                  }
                  using (SQLiteDataReader r = cmd.ExecuteReader())
                  {
                     while (r.Read())
                     {
                        // These reads use r[i]?.ToString() with no DBNull check.
                        // DBNull.Value.ToString() returns an empty string, so NULL columns arrive
                        // here as empty strings, unlike in SinifSec.
                        liste.Add(new IslenecekSoru
                        {
                           MagazaId = r[0]?.ToString(),
                           MagazaAdi = r[1]?.ToString(),
                           SoruId = Convert.ToInt64(r[2]),
                           Musteri = r[3]?.ToString(),
                           UrunAdi = r[4]?.ToString(),
                           UrunKodu = r[5]?.ToString(),
                           SoruMetni = r[6]?.ToString(),
                           OlusmaTarihi = r[7]?.ToString(),
                           WebUrl = r[8]?.ToString(),
                           ResimUrl = r[9]?.ToString()
                        });
                     }
                  }
               }
            }
         }
         catch
         {
            // okunamazsa boş liste
         }
         return liste;
      }

      /// <summary>
      /// Stamps the current time as the push state and resets kapanis_bildirildi, so a later
      /// closure of this question is reported again. With ek6 it also clears the reason and retry
      /// state, and sets the group only when grup is non-blank; IFNULL keeps the old group
      /// otherwise. There is no condition on the current state, so 'eski' or 'kapandi' are
      /// overwritten too.
      /// </summary>
      public static void MobilGonderildiIsaretle(string magazaId, long soruId, string grup = null)
      {
         Hazirla();
         // The flag is read once outside the delegate, so every busy retry runs the same SQL.
         bool ek6 = _ek6Var;
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               string sql = ek6
                   ? "UPDATE ty_soru SET mobil_gonderim = @t, kapanis_bildirildi = 0,        mobil_grup = IFNULL(@g, mobil_grup), mobil_neden = NULL, mobil_deneme = 0,        mobil_son_deneme = NULL, mobil_son_hata = NULL WHERE magaza_id = @m AND soru_id = @s;"
                   : "UPDATE ty_soru SET mobil_gonderim = @t, kapanis_bildirildi = 0 WHERE magaza_id = @m AND soru_id = @s;";
               using (var cmd = new SQLiteCommand(sql, conn))
               {
                  cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                  if (ek6)
                  {
                     cmd.Parameters.AddWithValue("@g", !string.IsNullOrWhiteSpace(grup) ? (object)grup.Trim() : DBNull.Value);
                  }
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Records one failed push attempt: it raises mobil_deneme, stores the time and the error
      /// text. It only applies while the row is still waiting and unstamped. The new count sets the
      /// next GeriCekilme wait; for example, the third failure means 40 minutes. It does nothing
      /// without ek6 columns or with a blank store.
      /// </summary>
      public static void MobilDenemeYaz(string magazaId, long soruId, string hata)
      {
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return;
         }
         Hazirla();
         if (!_ek6Var)
         {
            return;
         }
         // The error text goes through SoruSiniflari.Kisalt with 120 before storing. An empty
         // result is stored as NULL.
         string kisaHata = SoruSiniflari.Kisalt(hata, 120);
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"
UPDATE ty_soru SET mobil_deneme = IFNULL(mobil_deneme, 0) + 1, mobil_son_deneme = @t, mobil_son_hata = @h
 WHERE magaza_id = @m AND soru_id = @s AND durum = 'WAITING_FOR_ANSWER'
   AND (mobil_gonderim IS NULL OR mobil_gonderim = '');", conn))
               {
                  cmd.Parameters.AddWithValue("@t", T(DateTime.Now));
                  cmd.Parameters.AddWithValue("@h", !string.IsNullOrEmpty(kisaHata) ? (object)kisaHata : DBNull.Value);
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Mağazada takip edilmesi gereken (sahibine gitmiş bekleyen ya da son 7 günde
      /// cevaplanmış) soru var mı. Okunamazsa true.
      /// </summary>
      public static bool IzlenecekSoruVar(string magazaId)
      {
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return false;
         }
         try
         {
            Hazirla();
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"
SELECT 1 FROM ty_soru
 WHERE magaza_id = @m
   AND ((durum = 'WAITING_FOR_ANSWER'
         AND mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''
         AND mobil_gonderim NOT IN ('eski', 'kapandi'))
     OR (durum = 'CEVAP GÖNDERİLDİ' AND cevap_tarihi >= @alt))
 LIMIT 1;", conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  // The 7-day window for answers sent from here, in the same text format as
                  // cevap_tarihi.
                  cmd.Parameters.AddWithValue("@alt", DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss"));
                  object sonuc = cmd.ExecuteScalar();
                  return sonuc != null && sonuc != DBNull.Value;
               }
            }
         }
         catch
         {
            // A read or preparation failure gives true instead of false.
            return true;
         }
      }

      /// <summary>
      /// Picks questions to re-check. First, waiting rows not seen since turBaslangici whose last
      /// check is older than a threshold set by their class. Second, rows answered from here 10
      /// minutes to 7 days ago and not checked in the last hour. turBaslangici is compared as text.
      /// There is no try or retry, so errors go to the caller.
      /// </summary>
      public static List<DogrulanacakSoru> DogrulanacaklariOku(string magazaId, string turBaslangici, int enFazla, bool yalnizSahibineGitmis = false)
      {
         List<DogrulanacakSoru> liste = new List<DogrulanacakSoru>();
         if (string.IsNullOrWhiteSpace(magazaId) || string.IsNullOrWhiteSpace(turBaslangici) || enFazla <= 0)
         {
            return liste;
         }
         Hazirla();
         DateTime simdi = DateTime.Now;
         // Without ek6 columns, every listeDisi piece is left out of the SQL because it reads
         // mobil_grup.
         bool ek6 = _ek6Var;

         // Sahibine gitmiş ama listede artık görünmeyen bekleyen soru
         const string listeDisi =
             "(CASE WHEN durum = 'WAITING_FOR_ANSWER'           AND mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''           AND mobil_gonderim NOT IN ('eski', 'kapandi')           AND (IFNULL(mobil_grup, '') = 'eski' OR olusma_tarihi IS NULL OR olusma_tarihi = ''                OR olusma_tarihi < @listeDisiEsik)      THEN 1 ELSE 0 END)";

         // listeDisi marks a sent, waiting row that is grouped 'eski', has no date, or is older
         // than 7 days. Thresholds: listeDisi 1 hour, other sent rows 5 minutes, the rest 6 hours.
         // Example: a sent 2-day-old row checked 8 minutes ago qualifies; a 10-day-old one checked
         // 30 minutes ago does not. Order: listeDisi last, sent first, waiting first, least
         // recently checked, then oldest.
         string sql = @"
SELECT magaza_id, soru_id, durum, mobil_gonderim, cevap_metni
  FROM ty_soru
 WHERE magaza_id = @m
   AND (
        (durum = 'WAITING_FOR_ANSWER'
         AND (son_goruldu IS NULL OR son_goruldu < @tur)
         AND (son_dogrulama IS NULL OR son_dogrulama <
              CASE "
             + (ek6 ? "WHEN " + listeDisi + @" = 1 THEN @listeDisiSahipEsik
                   " : "")
             + @"WHEN mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''
                        AND mobil_gonderim NOT IN ('eski', 'kapandi')
                   THEN @sahipEsik ELSE @digerEsik END))
     OR (durum = 'CEVAP GÖNDERİLDİ'
         AND cevap_tarihi >= @cevapAlt AND cevap_tarihi < @cevapUst
         AND (son_dogrulama IS NULL OR son_dogrulama < @gonderildiEsik))
       )"
             + (yalnizSahibineGitmis
                 ? @"
   AND mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''
   AND mobil_gonderim NOT IN ('eski', 'kapandi')"
                   + (ek6 ? @"
   AND " + listeDisi + " = 0" : "")
                 : "")
             + @"
 ORDER BY "
             + (ek6 ? listeDisi + @",
          " : "")
             + @"CASE WHEN mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''
                    AND mobil_gonderim NOT IN ('eski', 'kapandi') THEN 0 ELSE 1 END,
          CASE WHEN durum = 'WAITING_FOR_ANSWER' THEN 0 ELSE 1 END,
          IFNULL(son_dogrulama, '') ASC,
          olusma_tarihi ASC
 LIMIT @n;";

         // Not inside KilideDayanikliYap, so a busy database raises here once BusyTimeout runs
         // out.
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            using (var cmd = new SQLiteCommand(sql, conn))
            {
               cmd.Parameters.AddWithValue("@m", magazaId);
               cmd.Parameters.AddWithValue("@tur", turBaslangici);
               if (ek6)
               {
                  // Bound only with ek6, because only then does the SQL contain these
                  // placeholders.
                  cmd.Parameters.AddWithValue("@listeDisiSahipEsik", simdi.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"));
                  cmd.Parameters.AddWithValue("@listeDisiEsik", simdi.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss"));
               }
               cmd.Parameters.AddWithValue("@sahipEsik", simdi.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"));
               cmd.Parameters.AddWithValue("@digerEsik", simdi.AddHours(-6).ToString("yyyy-MM-dd HH:mm:ss"));
               cmd.Parameters.AddWithValue("@cevapAlt", simdi.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss"));
               // Answers newer than 10 minutes are left out of the answered branch.
               cmd.Parameters.AddWithValue("@cevapUst", simdi.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss"));
               cmd.Parameters.AddWithValue("@gonderildiEsik", simdi.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"));
               cmd.Parameters.AddWithValue("@n", enFazla);
               using (SQLiteDataReader r = cmd.ExecuteReader())
               {
                  while (r.Read())
                  {
                     liste.Add(new DogrulanacakSoru
                     {
                        MagazaId = r[0]?.ToString(),
                        SoruId = Convert.ToInt64(r[1]),
                        Durum = r[2]?.ToString(),
                        MobilGonderim = r[3] == DBNull.Value ? null : r[3]?.ToString(),
                        CevapMetni = r[4] == DBNull.Value ? null : r[4]?.ToString()
                     });
                  }
               }
            }
         }
         return liste;
      }

      /// <summary>
      /// Stamps son_dogrulama without changing anything else. The attempt alone keeps the row out
      /// of DogrulanacaklariOku until its class threshold passes again.
      /// </summary>
      public static void DogrulamaDenendi(string magazaId, long soruId)
      {
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return;
         }
         Hazirla();
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("UPDATE ty_soru SET son_dogrulama = @t WHERE magaza_id = @m AND soru_id = @s;", conn))
               {
                  cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Applies a status read to the row and always stamps son_dogrulama; a null or unread result
      /// does nothing. If the read says open, status becomes waiting, but a local 'CEVAP
      /// GÖNDERİLDİ' is kept unless CevapReddedildi is set, and answer fields stay untouched.
      /// Otherwise status becomes d.Durum, and non-null answer fields replace stored ones. Example:
      /// a local answer read as open and not rejected keeps 'CEVAP GÖNDERİLDİ'.
      /// </summary>
      public static void DogrulamaYaz(string magazaId, long soruId, SoruDurumOkuma d)
      {
         if (d == null || !d.Okundu || string.IsNullOrWhiteSpace(magazaId))
         {
            return;
         }
         Hazirla();
         bool ek6 = _ek6Var;
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               // With ek6 and an open read, acik_dogrulandi gets the current time.
               // GonderilecekEskiler uses it as open-confirmation evidence.
               string sql = @"
UPDATE ty_soru
   SET durum = CASE WHEN @acik = 1 AND durum = 'CEVAP GÖNDERİLDİ' AND @red = 0
                    THEN durum ELSE @durum END,
       cevap_metni  = CASE WHEN @acik = 1 THEN cevap_metni ELSE IFNULL(@cevap, cevap_metni) END,
       cevap_tarihi = CASE WHEN @acik = 1 THEN cevap_tarihi ELSE IFNULL(@cevapT, cevap_tarihi) END,
       red_sebebi   = IFNULL(@redSebebi, red_sebebi),"
                   + (ek6 ? @"
       acik_dogrulandi = CASE WHEN @acik = 1 THEN @tk ELSE acik_dogrulandi END," : "")
                   + @"
       son_dogrulama = @t
 WHERE magaza_id = @m AND soru_id = @s;";
               using (var cmd = new SQLiteCommand(sql, conn))
               {
                  if (ek6)
                  {
                     cmd.Parameters.AddWithValue("@tk", T(DateTime.Now));
                  }
                  cmd.Parameters.AddWithValue("@acik", d.Acik ? 1 : 0);
                  cmd.Parameters.AddWithValue("@red", d.CevapReddedildi ? 1 : 0);
                  // An open read always passes 'WAITING_FOR_ANSWER', whatever d.Durum holds.
                  cmd.Parameters.AddWithValue("@durum", d.Acik ? "WAITING_FOR_ANSWER" : d.Durum);
                  cmd.Parameters.AddWithValue("@cevap", d.CevapMetni ?? (object)DBNull.Value);
                  cmd.Parameters.AddWithValue("@cevapT", d.CevapTarihi.HasValue ? (object)d.CevapTarihi.Value.ToString("yyyy-MM-dd HH:mm:ss") : DBNull.Value);
                  cmd.Parameters.AddWithValue("@redSebebi", d.RedSebebi ?? (object)DBNull.Value);
                  cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>Sahibine gitmiş, artık beklemeyen ve kapanışı henüz bildirilmemiş soru numaraları.</summary>
      public static List<string> KapanisBildirilecekler(string magazaId, int enFazla = 100)
      {
         // Returns ids as invariant-culture text so they can be passed straight to
         // KapanisBildirildiIsaretle. A row qualifies only with a non-null status. It is oldest
         // first, up to enFazla, and not wrapped in a retry.
         List<string> liste = new List<string>();
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return liste;
         }
         Hazirla();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            using (var cmd = new SQLiteCommand(
                @"
SELECT soru_id
  FROM ty_soru
 WHERE magaza_id = @m
   AND durum IS NOT NULL AND durum <> 'WAITING_FOR_ANSWER'
   AND mobil_gonderim IS NOT NULL AND mobil_gonderim <> ''
   AND mobil_gonderim NOT IN ('eski', 'kapandi')
   AND IFNULL(kapanis_bildirildi, 0) = 0
 ORDER BY olusma_tarihi ASC
 LIMIT @n;", conn))
            {
               cmd.Parameters.AddWithValue("@m", magazaId);
               cmd.Parameters.AddWithValue("@n", enFazla);
               using (SQLiteDataReader r = cmd.ExecuteReader())
               {
                  while (r.Read())
                  {
                     liste.Add(Convert.ToInt64(r[0]).ToString(CultureInfo.InvariantCulture));
                  }
               }
            }
         }
         return liste;
      }

      /// <summary>
      /// Marks the given ids as reported closed in one transaction. Ids are trimmed and parsed with
      /// NumberStyles.None, so only plain digits pass. For example, " 123 " is kept, while "-5",
      /// "+7" or "1,000" are dropped. If nothing parses, the database is not opened.
      /// </summary>
      public static void KapanisBildirildiIsaretle(string magazaId, IEnumerable<string> soruNumaralari)
      {
         if (string.IsNullOrWhiteSpace(magazaId) || soruNumaralari == null)
         {
            return;
         }
         List<long> sayilar = new List<long>();
         foreach (string numara in soruNumaralari)
         {
            long sayi;
            if (long.TryParse((numara ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out sayi))
            {
               sayilar.Add(sayi);
            }
         }
         if (sayilar.Count == 0)
         {
            return;
         }
         Hazirla();
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (SQLiteTransaction tx = conn.BeginTransaction())
               {
                  foreach (long soruId in sayilar)
                  {
                     using (var cmd = new SQLiteCommand("UPDATE ty_soru SET kapanis_bildirildi = 1 WHERE magaza_id = @m AND soru_id = @s;", conn, tx))
                     {
                        cmd.Parameters.AddWithValue("@m", magazaId);
                        cmd.Parameters.AddWithValue("@s", soruId);
                        cmd.ExecuteNonQuery();
                     }
                  }
                  tx.Commit();
               }
            }
         });
      }

      /// <summary>
      /// Single-id form, which goes through the same parsing as the list form.
      /// </summary>
      public static void KapanisBildirildiIsaretle(string magazaId, long soruId)
      {
         KapanisBildirildiIsaretle(magazaId, new string[] { soruId.ToString(CultureInfo.InvariantCulture) });
      }

      /// <summary>
      /// Sets a pending row aside as 'kapandi'. Rows already stamped, 'eski' or 'kapandi' are left
      /// as they are. Afterwards the row fails every pending and sent test in this class.
      /// </summary>
      public static void MobilKapandiIsaretle(string magazaId, long soruId)
      {
         Hazirla();
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   "UPDATE ty_soru SET mobil_gonderim = 'kapandi' WHERE magaza_id = @m AND soru_id = @s AND (mobil_gonderim IS NULL OR mobil_gonderim = '');", conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Sets a pending row aside as 'eski' and, with ek6, stores a trimmed reason. A blank reason
      /// keeps the existing one through IFNULL. Only pending rows change. In Ek6GocunuDene,
      /// 'vazgecildi' is the reason that keeps a waiting 'eski' row from being reopened.
      /// </summary>
      public static void EskiIsaretle(string magazaId, long soruId, string neden = null)
      {
         Hazirla();
         bool ek6 = _ek6Var;
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               string sql = ek6
                   ? "UPDATE ty_soru SET mobil_gonderim = 'eski', mobil_neden = IFNULL(@n, mobil_neden) WHERE magaza_id = @m AND soru_id = @s AND (mobil_gonderim IS NULL OR mobil_gonderim = '');"
                   : "UPDATE ty_soru SET mobil_gonderim = 'eski' WHERE magaza_id = @m AND soru_id = @s AND (mobil_gonderim IS NULL OR mobil_gonderim = '');";
               using (var cmd = new SQLiteCommand(sql, conn))
               {
                  if (ek6)
                  {
                     cmd.Parameters.AddWithValue("@n", !string.IsNullOrWhiteSpace(neden) ? (object)neden.Trim() : DBNull.Value);
                  }
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  cmd.Parameters.AddWithValue("@s", soruId);
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Only the stored text "1" reads as true, and any other value reads as false. A missing key
      /// or any error returns varsayilan. It does not call Hazirla.
      /// </summary>
      public static bool GenelAyarOku(string ad, bool varsayilan)
      {
         try
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("SELECT deger FROM ty_genel_ayar WHERE ad = @a LIMIT 1;", conn))
               {
                  cmd.Parameters.AddWithValue("@a", ad);
                  object sonuc = cmd.ExecuteScalar();
                  if (sonuc == null || sonuc == DBNull.Value)
                  {
                     return varsayilan;
                  }
                  return sonuc.ToString() == "1";
               }
            }
         }
         catch
         {
            return varsayilan;
         }
      }

      /// <summary>
      /// Upserts the flag as "1" or "0", the two values GenelAyarOku tells apart.
      /// </summary>
      public static void GenelAyarYaz(string ad, bool deger)
      {
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand("INSERT INTO ty_genel_ayar (ad, deger) VALUES (@a, @d) ON CONFLICT(ad) DO UPDATE SET deger = @d;", conn))
               {
                  cmd.Parameters.AddWithValue("@a", ad);
                  cmd.Parameters.AddWithValue("@d", deger ? "1" : "0");
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Starts from MagazaAyar's defaults and overwrites them only when a row is read. So a blank
      /// id, a missing row or an error all return the defaults with MagazaId set.
      /// </summary>
      public static MagazaAyar AyarOku(string magazaId)
      {
         MagazaAyar ayar = new MagazaAyar { MagazaId = magazaId };
         if (string.IsNullOrWhiteSpace(magazaId))
         {
            return ayar;
         }
         try
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"SELECT listede_yoksa_uret, otomatik_uret, otomatik_onaya_gonder,
                                 yanitsiz_bildir
                            FROM ty_magaza_ayar WHERE magaza_id = @m LIMIT 1;", conn))
               {
                  cmd.Parameters.AddWithValue("@m", magazaId);
                  using (SQLiteDataReader r = cmd.ExecuteReader())
                  {
                     if (r.Read())
                     {
                        ayar.ListedeYoksaUret = Convert.ToInt32(r[0]) != 0;
                        ayar.OtomatikUret = Convert.ToInt32(r[1]) != 0;
                        ayar.OtomatikOnayaGonder = Convert.ToInt32(r[2]) != 0;
                        ayar.YanitsizBildir = Convert.ToInt32(r[3]) != 0;
                     }
                  }
               }
            }
         }
         catch
         {
            // okunamazsa varsayılanlar
         }
         return ayar;
      }

      public static Dictionary<string, MagazaAyar> TumAyarlariOku()
      {
         // Keys ignore case, so ids stored twice with different case collapse to the row read
         // last. Rows with a blank id are skipped, and any error returns what was read so far.
         Dictionary<string, MagazaAyar> ayarlar = new Dictionary<string, MagazaAyar>(StringComparer.OrdinalIgnoreCase);
         try
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"SELECT magaza_id, listede_yoksa_uret, otomatik_uret,
                                 otomatik_onaya_gonder, yanitsiz_bildir
                            FROM ty_magaza_ayar;", conn))
               using (SQLiteDataReader r = cmd.ExecuteReader())
               {
                  while (r.Read())
                  {
                     string magazaId = r[0]?.ToString();
                     if (string.IsNullOrWhiteSpace(magazaId))
                     {
                        continue;
                     }
                     ayarlar[magazaId] = new MagazaAyar
                     {
                        MagazaId = magazaId,
                        ListedeYoksaUret = Convert.ToInt32(r[1]) != 0,
                        OtomatikUret = Convert.ToInt32(r[2]) != 0,
                        OtomatikOnayaGonder = Convert.ToInt32(r[3]) != 0,
                        YanitsizBildir = Convert.ToInt32(r[4]) != 0
                     };
                  }
               }
            }
         }
         catch
         {
            // okunamazsa boş sözlük
         }
         return ayarlar;
      }

      /// <summary>
      /// Upserts all four flags as 0 or 1 and stamps guncelleme. A null settings object or a blank
      /// id writes nothing.
      /// </summary>
      public static void AyarYaz(MagazaAyar ayar)
      {
         if (ayar == null || string.IsNullOrWhiteSpace(ayar.MagazaId))
         {
            return;
         }
         KilideDayanikliYap(delegate()
         {
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               using (var cmd = new SQLiteCommand(
                   @"INSERT INTO ty_magaza_ayar
                              (magaza_id, listede_yoksa_uret, otomatik_uret,
                               otomatik_onaya_gonder, yanitsiz_bildir, guncelleme)
                          VALUES (@m, @l, @o, @g, @y, @t)
                          ON CONFLICT(magaza_id) DO UPDATE SET
                              listede_yoksa_uret = @l,
                              otomatik_uret = @o,
                              otomatik_onaya_gonder = @g,
                              yanitsiz_bildir = @y,
                              guncelleme = @t;", conn))
               {
                  cmd.Parameters.AddWithValue("@m", ayar.MagazaId);
                  cmd.Parameters.AddWithValue("@l", ayar.ListedeYoksaUret ? 1 : 0);
                  cmd.Parameters.AddWithValue("@o", ayar.OtomatikUret ? 1 : 0);
                  cmd.Parameters.AddWithValue("@g", ayar.OtomatikOnayaGonder ? 1 : 0);
                  cmd.Parameters.AddWithValue("@y", ayar.YanitsizBildir ? 1 : 0);
                  cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                  cmd.ExecuteNonQuery();
               }
            }
         });
      }

      /// <summary>
      /// Veritabanı meşgul/kilitli hatasında işlemi artan beklemeyle en fazla 4 kez dener.
      /// </summary>
      private static void KilideDayanikliYap(Action islem)
      {
         // Runs the delegate up to four times. It retries only SQLite busy or locked errors, found
         // by result code or by "locked" in the message. Waits grow as 600, 1200 and 1800 ms, 3.6
         // seconds in all, on top of the connection's BusyTimeout. Other errors, and the fourth
         // failure, are rethrown. Each attempt reruns the whole delegate, so it must be safe to
         // repeat.
         for (int deneme = 1; deneme <= 4; deneme++)
         {
            try
            {
               islem();
               return;
            }
            catch (SQLiteException hata)
            {
               bool kilit = hata.ResultCode == SQLiteErrorCode.Busy
                   || hata.ResultCode == SQLiteErrorCode.Locked
                   || (hata.Message ?? "").IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0;
               if (!kilit || deneme == 4)
               {
                  throw;
               }
               // Blocks the calling thread for the wait.
               Thread.Sleep(600 * deneme);
            }
         }
      }
   }
}
