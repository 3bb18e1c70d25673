/*
 * Keeps a local SQLite store of marketplace customer questions keyed by marketplace, store and
 * question id, together with each question's local status and the stamps for on-screen answers and
 * for forwarding to the store owner. Every public method first calls Hazirla, which creates the
 * table and index once per process, and then opens its own short-lived connection from Baglanti.
 * SorulariYaz upserts fetched questions and, on a full fetch, closes the pending ones that did not
 * arrive. The Isaretle methods and MobilDenemeYaz change single rows through Guncelle. Listele,
 * SoruOku and MobileGonderilmemisler read rows back through SatirOku. Key parts are normalized the
 * same way on write and on read, so lookups match.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
   /// <summary>
   /// Trendyol dışındaki pazaryerlerinin (PazaryeriSoruKaynaklari.Hepsi) soruları: çekilen sorular,
   /// durumları (BEKLIYOR / KAPANDI), ekrandan gönderilen cevap ve mağaza sahibine gönderim damgası.
   /// TrendyolSorularDb'nin eşi; ayrı dosyada (pazaryeri_sorular.sqlite) tutulur.
   /// </summary>
   public static class PazaryeriSorularDb
   {
      /// <summary>
      /// Set only after the schema statement succeeds, so a failed attempt is retried on the next
      /// call. _hazirKilidi makes sure only one thread runs the first creation.
      /// </summary>
      private static bool _hazir;
      private static readonly object _hazirKilidi = new object();

      /// <summary>
      /// Every SELECT uses this column list, so SatirOku can read each column by name. A column
      /// added to the table must also be added here, or SatirOku's lookup of it throws.
      /// </summary>
      private const string Sutunlar =
          "pazaryeri, magaza_id, magaza_adi, soru_id, musteri, urun_adi, urun_kodu, soru_metni, olusma_tarihi, soru_gunu, " +
          "son_cevap_tarihi, siparisle_ilgili, web_url, resim_url, urun_bilgisi_notu, durum, cevap_gonderildi, gonderilen_cevap, " +
          "mobil_gonderim, mobil_neden, mobil_son_deneme, mobil_son_hata, mobil_deneme, mobil_grup, tarih_bilinmiyor, son_goruldu";

      /// <summary>
      /// The file sits next to the executable, so each installation folder has its own question
      /// store.
      /// </summary>
      public static string DbYolu
      {
         get { return Path.Combine(Application.StartupPath, "pazaryeri_sorular.sqlite"); }
      }

      public static string Baglanti
      {
         // WAL lets reads go on while a write is in progress. BusyTimeout is in milliseconds, so a
         // locked database is waited on for up to 30 seconds before a command fails.
         get { return "Data Source=" + DbYolu + ";Version=3;Journal Mode=WAL;BusyTimeout=30000;"; }
      }

      /// <summary>Listede bir soru ve yerel durumu.</summary>
      public sealed class ListeSatiri
      {
         public PazaryeriSorusu Soru;
         public string Durum;              // BEKLIYOR / KAPANDI
         public string CevapGonderildi;    // ekrandan gönderilen cevabın zamanı
         public string GonderilenCevap;
         /// <summary>
         /// SatirOku copies this from Soru.SonCevapTarihi, so the two always hold the same value.
         /// </summary>
         public DateTime? SonCevapTarihi;
         public string MobilGonderim;      // mağaza sahibine gönderim zamanı ya da 'eski' / 'kapandi'
         public string MobilNeden;
         public string MobilSonDeneme;
         public string MobilSonHata;
         /// <summary>
         /// Count of failed forwarding attempts. MobilDenemeYaz raises it by one and
         /// MobilGonderildiIsaretle resets it to 0.
         /// </summary>
         public int MobilDeneme;
         public string MobilGrup;
         /// <summary>
         /// 1 when the latest SorulariYaz that included this question had no creation time for it,
         /// otherwise 0.
         /// </summary>
         public int TarihBilinmiyor;
         /// <summary>
         /// Time of the latest SorulariYaz batch that contained this question.
         /// </summary>
         public string SonGoruldu;
      }

      /// <summary>
      /// Uses a double check. The unlocked test skips the lock once setup has succeeded, and the
      /// test inside the lock stops two threads that both saw false from running the DDL twice. IF
      /// NOT EXISTS makes the statement harmless against an existing file, but it adds no columns
      /// to a table that already exists without them.
      /// </summary>
      private static void Hazirla()
      {
         if (_hazir) return;
         lock (_hazirKilidi)
         {
            if (_hazir) return;
            using (var conn = new SQLiteConnection(Baglanti))
            {
               conn.Open();
               // The primary key is the conflict target of the upsert in SorulariYaz. The index on
               // (durum, olusma_tarihi) matches the status filter and the date ordering of the
               // list queries.
               using (var cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS pz_soru
(
    pazaryeri         TEXT NOT NULL,
    magaza_id         TEXT NOT NULL,
    magaza_adi        TEXT,
    soru_id           TEXT NOT NULL,
    musteri           TEXT,
    urun_adi          TEXT,
    urun_kodu         TEXT,
    soru_metni        TEXT,
    olusma_tarihi     TEXT,          -- yyyy-MM-dd HH:mm:ss (yerel)
    soru_gunu         TEXT,
    son_cevap_tarihi  TEXT,
    siparisle_ilgili  INTEGER NOT NULL DEFAULT 0,
    web_url           TEXT,
    resim_url         TEXT,
    urun_bilgisi_notu TEXT,
    durum             TEXT,          -- BEKLIYOR / KAPANDI
    cevap_gonderildi  TEXT,
    gonderilen_cevap  TEXT,
    mobil_gonderim    TEXT,
    mobil_neden       TEXT,
    mobil_son_deneme  TEXT,
    mobil_son_hata    TEXT,
    mobil_deneme      INTEGER NOT NULL DEFAULT 0,
    mobil_grup        TEXT,
    tarih_bilinmiyor  INTEGER NOT NULL DEFAULT 0,
    son_goruldu       TEXT,
    PRIMARY KEY (pazaryeri, magaza_id, soru_id)
);
CREATE INDEX IF NOT EXISTS ix_pz_soru_durum ON pz_soru(durum, olusma_tarihi);", conn))
                  cmd.ExecuteNonQuery();
            }
            _hazir = true;
         }
      }

      /// <summary>
      /// Writes a fixed-width, zero-padded, invariant-culture text, so text order in SQL equals
      /// time order and TarihOku can parse it back. Null stays null.
      /// </summary>
      private static string T(DateTime? t)
      {
         return t.HasValue ? t.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
      }

      /// <summary>
      /// Reverses T. Only the exact format T writes is accepted, and null, DBNull or text in any
      /// other format come back as null instead of throwing.
      /// </summary>
      private static DateTime? TarihOku(object o)
      {
         DateTime t;
         if (o == null || o == DBNull.Value) return null;
         return DateTime.TryParseExact(o.ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : (DateTime?)null;
      }

      /// <summary>
      /// Reads a column by name as text and maps DBNull to null.
      /// </summary>
      private static string Metin(SQLiteDataReader r, string ad)
      {
         object o = r[ad];
         return o == null || o == DBNull.Value ? null : o.ToString();
      }

      /// <summary>
      /// Builds a ListeSatiri from the reader's current row, so the query must select every column
      /// that is read here. The integer columns go through Convert.ToInt32, which works because the
      /// schema declares them NOT NULL with default 0.
      /// </summary>
      private static ListeSatiri SatirOku(SQLiteDataReader r)
      {
         var s = new PazaryeriSorusu
         {
            Pazaryeri = Metin(r, "pazaryeri"),
            MagazaId = Metin(r, "magaza_id"),
            MagazaAdi = Metin(r, "magaza_adi"),
            SoruId = Metin(r, "soru_id"),
            Musteri = Metin(r, "musteri"),
            UrunAdi = Metin(r, "urun_adi"),
            UrunKodu = Metin(r, "urun_kodu"),
            SoruMetni = Metin(r, "soru_metni"),
            OlusmaTarihi = TarihOku(r["olusma_tarihi"]),
            SoruGunu = TarihOku(r["soru_gunu"]),
            SonCevapTarihi = TarihOku(r["son_cevap_tarihi"]),
            SiparisleIlgili = Convert.ToInt32(r["siparisle_ilgili"]) != 0,
            WebUrl = Metin(r, "web_url"),
            ResimUrl = Metin(r, "resim_url"),
            UrunBilgisiNotu = Metin(r, "urun_bilgisi_notu"),
         };
         // resim_url holds several image addresses separated by newlines, and empty pieces are
         // dropped. Example: "a", newline, newline, "b", newline gives two images, a and b.
         if (!string.IsNullOrWhiteSpace(s.ResimUrl))
            s.PazaryeriGorselleri.AddRange(s.ResimUrl.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
         return new ListeSatiri
         {
            Soru = s,
            Durum = Metin(r, "durum"),
            CevapGonderildi = Metin(r, "cevap_gonderildi"),
            GonderilenCevap = Metin(r, "gonderilen_cevap"),
            SonCevapTarihi = s.SonCevapTarihi,
            MobilGonderim = Metin(r, "mobil_gonderim"),
            MobilNeden = Metin(r, "mobil_neden"),
            MobilSonDeneme = Metin(r, "mobil_son_deneme"),
            MobilSonHata = Metin(r, "mobil_son_hata"),
            MobilDeneme = Convert.ToInt32(r["mobil_deneme"]),
            MobilGrup = Metin(r, "mobil_grup"),
            TarihBilinmiyor = Convert.ToInt32(r["tarih_bilinmiyor"]),
            SonGoruldu = Metin(r, "son_goruldu"),
         };
      }

      /// <summary>
      /// Çekilen bekleyen soruları yazar (pazaryeri, mağaza, soru anahtarıyla). Yeni soru BEKLIYOR olarak
      /// girer; kayıtlı sorunun yerel durumu ve gönderim damgaları korunur. <paramref name="tam"/> ise bu
      /// mağazanın bu çekimde gelmeyen bekleyen soruları KAPANDI işaretlenir.
      /// </summary>
      public static void SorulariYaz(SoruMagazasi magaza, IEnumerable<PazaryeriSorusu> sorular, bool tam)
      {
         Hazirla();
         // One timestamp for the whole batch, so every question in this fetch gets the same
         // son_goruldu.
         string simdi = T(DateTime.Now);
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            // All upserts and closures run in one transaction. If any command throws, disposing
            // the uncommitted transaction rolls everything back, so a fetch is stored completely
            // or not at all.
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
               foreach (PazaryeriSorusu s in sorular)
               {
                  // Upsert. A new key is inserted as BEKLIYOR. An existing key gets the fetched
                  // fields refreshed, while durum, the answer columns and the mobil_ columns are
                  // left alone, so local state survives refetching. IFNULL keeps the stored
                  // creation time, image list and product note when this fetch lacks them, but the
                  // other fields are overwritten even with null.
                  using (var cmd = new SQLiteCommand(@"
INSERT INTO pz_soru (pazaryeri, magaza_id, magaza_adi, soru_id, musteri, urun_adi, urun_kodu, soru_metni, olusma_tarihi,
    soru_gunu, son_cevap_tarihi, siparisle_ilgili, web_url, resim_url, urun_bilgisi_notu, durum, tarih_bilinmiyor, son_goruldu)
VALUES (@p, @m, @mad, @s, @mus, @uad, @ukod, @soru, @olusma, @gun, @son, @sip, @web, @resim, @not, 'BEKLIYOR', @tb, @gorulme)
ON CONFLICT(pazaryeri, magaza_id, soru_id) DO UPDATE SET
    magaza_adi = excluded.magaza_adi, musteri = excluded.musteri, urun_adi = excluded.urun_adi,
    urun_kodu = excluded.urun_kodu, soru_metni = excluded.soru_metni,
    olusma_tarihi = IFNULL(excluded.olusma_tarihi, olusma_tarihi), soru_gunu = excluded.soru_gunu,
    son_cevap_tarihi = excluded.son_cevap_tarihi, siparisle_ilgili = excluded.siparisle_ilgili,
    web_url = excluded.web_url, resim_url = IFNULL(excluded.resim_url, resim_url),
    urun_bilgisi_notu = IFNULL(excluded.urun_bilgisi_notu, urun_bilgisi_notu),
    tarih_bilinmiyor = excluded.tarih_bilinmiyor, son_goruldu = excluded.son_goruldu;", conn, tx))
                  {
                     // Each key part falls back to the store's value when the question lacks it.
                     // The parts are trimmed and the marketplace is lowercased, exactly as Anahtar
                     // does, so later lookups find the row. If both sources are null the part
                     // becomes an empty string, because the key columns are NOT NULL.
                     cmd.Parameters.AddWithValue("@p", (s.Pazaryeri ?? magaza?.Pazaryeri ?? "").Trim().ToLowerInvariant());
                     cmd.Parameters.AddWithValue("@m", (s.MagazaId ?? magaza?.MagazaId ?? "").Trim());
                     cmd.Parameters.AddWithValue("@mad", (object)(s.MagazaAdi ?? magaza?.MagazaAdi) ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@s", (s.SoruId ?? "").Trim());
                     cmd.Parameters.AddWithValue("@mus", (object)s.Musteri ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@uad", (object)s.UrunAdi ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@ukod", (object)s.UrunKodu ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@soru", (object)s.SoruMetni ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@olusma", (object)T(s.OlusmaTarihi) ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@gun", (object)T(s.SoruGunu) ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@son", (object)T(s.SonCevapTarihi) ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@sip", s.SiparisleIlgili ? 1 : 0);
                     cmd.Parameters.AddWithValue("@web", (object)s.WebUrl ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@resim", (object)s.ResimUrl ?? DBNull.Value);
                     cmd.Parameters.AddWithValue("@not", (object)s.UrunBilgisiNotu ?? DBNull.Value);
                     // This is 1 whenever the fetch gave no creation time, even when IFNULL above
                     // keeps an older stored time.
                     cmd.Parameters.AddWithValue("@tb", s.OlusmaTarihi.HasValue ? 0 : 1);
                     cmd.Parameters.AddWithValue("@gorulme", simdi);
                     cmd.ExecuteNonQuery();
                  }
               }
               // Closing needs the store's key. On a partial fetch, or without a store, only the
               // upserts are done.
               if (tam && magaza != null)
               {
                  // Tam bir çekimde gelmeyen bekleyen soru pazaryerinde artık beklemiyor demektir.
                  var gelenler = new HashSet<string>();
                  // Ids are trimmed as on insert, so a fetched id matches its stored row. Example:
                  // with pending ids 1, 2 and 3 stored and a fetch of 1 and 3, only 2 is closed.
                  foreach (PazaryeriSorusu s in sorular) gelenler.Add((s.SoruId ?? "").Trim());
                  // The ids are collected first and updated only after the reader is disposed, so
                  // no update runs while the SELECT is still reading.
                  var kapananlar = new List<string>();
                  using (var cmd = new SQLiteCommand("SELECT soru_id FROM pz_soru WHERE pazaryeri = @p AND magaza_id = @m AND durum = 'BEKLIYOR';", conn, tx))
                  {
                     Anahtar(cmd, magaza.Pazaryeri, magaza.MagazaId, null);
                     using (SQLiteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) if (!gelenler.Contains(r.GetString(0))) kapananlar.Add(r.GetString(0));
                  }
                  // One UPDATE per closed id, all inside the same transaction as the upserts.
                  foreach (string id in kapananlar)
                     using (var cmd = new SQLiteCommand("UPDATE pz_soru SET durum = 'KAPANDI' WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;", conn, tx))
                     {
                        Anahtar(cmd, magaza.Pazaryeri, magaza.MagazaId, id);
                        cmd.ExecuteNonQuery();
                     }
               }
               tx.Commit();
            }
         }
      }

      /// <summary>Sorular en yeniden eskiye; pazaryeri null ise hepsi.</summary>
      public static List<ListeSatiri> Listele(string pazaryeri, bool yalnizBekleyen, int enFazla)
      {
         Hazirla();
         var liste = new List<ListeSatiri>();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            // "@p IS NULL OR pazaryeri = @p" lets one statement serve both all marketplaces and a
            // single one. The BEKLIYOR filter is added only when asked for. SQLite sorts NULL
            // creation times last in descending order.
            using (var cmd = new SQLiteCommand("SELECT " + Sutunlar + " FROM pz_soru WHERE (@p IS NULL OR pazaryeri = @p)" +
                (yalnizBekleyen ? " AND durum = 'BEKLIYOR'" : "") + " ORDER BY olusma_tarihi DESC LIMIT @n;", conn))
            {
               // A blank name binds NULL, which means all marketplaces. Any other name is trimmed
               // and lowercased like the stored keys.
               cmd.Parameters.AddWithValue("@p", string.IsNullOrWhiteSpace(pazaryeri) ? (object)DBNull.Value : pazaryeri.Trim().ToLowerInvariant());
               // In SQLite a negative LIMIT means no limit, and 0 returns no rows.
               cmd.Parameters.AddWithValue("@n", enFazla);
               using (SQLiteDataReader r = cmd.ExecuteReader())
                  while (r.Read()) liste.Add(SatirOku(r));
            }
         }
         return liste;
      }

      /// <summary>Tek sorunun yerel kaydı; yoksa null.</summary>
      public static ListeSatiri SoruOku(string pazaryeri, string magazaId, string soruId)
      {
         Hazirla();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            // Exact primary-key lookup, so at most one row comes back.
            using (var cmd = new SQLiteCommand("SELECT " + Sutunlar + " FROM pz_soru WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;", conn))
            {
               Anahtar(cmd, pazaryeri, magazaId, soruId);
               using (SQLiteDataReader r = cmd.ExecuteReader())
                  return r.Read() ? SatirOku(r) : null;
            }
         }
      }

      /// <summary>Diskten taze okunan kayıt (ekranın gösterdiği değil).</summary>
      public static ListeSatiri SoruGetir(string pazaryeri, string magazaId, string soruId)
      {
         // Same as SoruOku. Each call opens a new connection and reads the row from the file
         // again.
         return SoruOku(pazaryeri, magazaId, soruId);
      }

      /// <summary>Bu soru için gönderilmiş cevap metni; yoksa ya da okunamazsa null.</summary>
      public static string GonderilenCevapOku(string pazaryeri, string magazaId, string soruId)
      {
         // Any failure, including a database error, is caught and returned as null, so a caller
         // cannot tell an error from a missing answer.
         try
         {
            ListeSatiri s = SoruOku(pazaryeri, magazaId, soruId);
            return s == null ? null : s.GonderilenCevap;
         }
         catch { return null; }
      }

      /// <summary>Cevap pazaryerine gitti: soru KAPANDI, metin saklanır; ekrandan gönderildiyse zamanı da.</summary>
      public static void CevaplandiIsaretle(string pazaryeri, string magazaId, string soruId, bool ekrandan, string cevap)
      {
         // Guncelle binds @c to the answer text and @t to the current time. cevap_gonderildi is
         // set only when the answer was sent from the screen, so any other answer leaves the
         // earlier stamp, or none, in place.
         Guncelle("UPDATE pz_soru SET durum = 'KAPANDI', gonderilen_cevap = @c" +
                  (ekrandan ? ", cevap_gonderildi = @t" : "") + " WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;",
             pazaryeri, magazaId, soruId, cevap);
      }

      /// <summary>Soru pazaryerinde kapanmış; ekrandan kapatıldıysa mağaza sahibine de gitmez ('kapandi').</summary>
      public static void KapandiIsaretle(string pazaryeri, string magazaId, string soruId, bool ekrandan)
      {
         // NULLIF turns an empty mobil_gonderim into NULL, so IFNULL writes 'kapandi' in its
         // place. An existing stamp is kept. Either way the row now has a non-empty stamp, which
         // MobileGonderilmemisler excludes.
         Guncelle("UPDATE pz_soru SET durum = 'KAPANDI'" +
                  (ekrandan ? ", mobil_gonderim = IFNULL(NULLIF(mobil_gonderim, ''), 'kapandi')" : "") +
                  " WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;", pazaryeri, magazaId, soruId, null);
      }

      /// <summary>Soru mağaza sahibine iletildi: gönderim zamanı damgalanır, deneme sayacı sıfırlanır.</summary>
      public static void MobilGonderildiIsaretle(string pazaryeri, string magazaId, string soruId, string grup = null)
      {
         // IFNULL(@c, mobil_grup) keeps the stored group when grup is null. Clearing mobil_deneme
         // and mobil_son_hata wipes the record of earlier failed attempts.
         Guncelle("UPDATE pz_soru SET mobil_gonderim = @t, mobil_grup = IFNULL(@c, mobil_grup), mobil_deneme = 0, mobil_son_hata = NULL" +
                  " WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;", pazaryeri, magazaId, soruId, grup);
      }

      /// <summary>Mağaza sahibine iletilemedi: deneme sayısı, zamanı ve hatası yazılır.</summary>
      public static void MobilDenemeYaz(string pazaryeri, string magazaId, string soruId, string hata)
      {
         // The counter is raised in SQL without reading it first, so a row at 2 becomes 3. @t is
         // the attempt time and @c the error text.
         Guncelle("UPDATE pz_soru SET mobil_deneme = mobil_deneme + 1, mobil_son_deneme = @t, mobil_son_hata = @c" +
                  " WHERE pazaryeri = @p AND magaza_id = @m AND soru_id = @s;", pazaryeri, magazaId, soruId, hata);
      }

      /// <summary>Mağazanın bekleyen ve mağaza sahibine henüz gitmemiş soruları, eskiden yeniye.</summary>
      public static List<ListeSatiri> MobileGonderilmemisler(string pazaryeri, string magazaId, int enFazla)
      {
         Hazirla();
         var liste = new List<ListeSatiri>();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            // NULL and the empty string both count as not forwarded, and any stamp, including
            // 'eski' or 'kapandi', excludes the row. Ascending order hands out the oldest
            // questions first. SQLite puts NULL creation times first.
            using (var cmd = new SQLiteCommand("SELECT " + Sutunlar + " FROM pz_soru WHERE pazaryeri = @p AND magaza_id = @m" +
                " AND durum = 'BEKLIYOR' AND IFNULL(mobil_gonderim, '') = '' ORDER BY olusma_tarihi LIMIT @n;", conn))
            {
               Anahtar(cmd, pazaryeri, magazaId, null);
               cmd.Parameters.AddWithValue("@n", enFazla);
               using (SQLiteDataReader r = cmd.ExecuteReader())
                  while (r.Read()) liste.Add(SatirOku(r));
            }
         }
         return liste;
      }

      private static void Anahtar(SQLiteCommand cmd, string pazaryeri, string magazaId, string soruId)
      {
         cmd.Parameters.AddWithValue("@p", (pazaryeri ?? "").Trim().ToLowerInvariant());
         cmd.Parameters.AddWithValue("@m", (magazaId ?? "").Trim());
         cmd.Parameters.AddWithValue("@s", (soruId ?? "").Trim());
      }

      private static void Guncelle(string sql, string pazaryeri, string magazaId, string soruId, string deger)
      {
         Hazirla();
         using (var conn = new SQLiteConnection(Baglanti))
         {
            conn.Open();
            using (var cmd = new SQLiteCommand(sql, conn))
            {
               Anahtar(cmd, pazaryeri, magazaId, soruId);
               cmd.Parameters.AddWithValue("@t", T(DateTime.Now));
               cmd.Parameters.AddWithValue("@c", (object)deger ?? DBNull.Value);
               cmd.ExecuteNonQuery();
            }
         }
      }
   }
}
